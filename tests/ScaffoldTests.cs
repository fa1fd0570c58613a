/*
 * Checks the scaffold frame built from the stepladder. The first test reads its snap points, posts
 * and settings. The others build frames above a floor, stacked on each other and side by side.
 * They check that a frame falls, grows long legs, gains posts or shows guard posts from what lies
 * around it, each after a short tick.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class ScaffoldTests
{
    [Fact]
    public void CreateBuildsTheFrameFromTheStepladderWithCornerSnapPointsShiftedByOrigin()
    {
        _ = World.Player;
        GameObject prefab = PrefabManager.Instance.GetPrefab(ScaffoldPiece.Name);
        Vector3[] snaps = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.CompareTag("snappoint")).Select(t => t.localPosition).ToArray();
        // Eight snap points, shifted by the frame's origin, so their x values are only -1.5 and
        // 0.5.
        Assert.Equal(8, snaps.Length);
        Assert.Equal(new[] { -1.5f, 0.5f }, snaps.Select(p => p.x).Distinct().OrderBy(x => x));
        Assert.NotNull(prefab.transform.Find("frame/deck_collider"));
        // post_0's position relative to the prefab root is the frame's offset plus the post's own
        // offset.
        Assert.Equal(new Vector3(0.43f, 1f, 0.93f), prefab.transform.Find("frame/post_0").localPosition + prefab.transform.Find("frame").localPosition);
        Assert.False(prefab.GetComponent<WearNTear>().m_supports);
        Assert.NotNull(prefab.GetComponent<Steady>());
        Assert.Equal("SolteDor_Scaffold_icon", prefab.GetComponent<Piece>().m_icon.name);
    }

    [Fact]
    public void AFrameFallsWhenTheFloorUnderItGoesAndNoLegReachesTheGround()
    {
        GameObject floor = World.Build("wood_floor", new Vector3(20f, 39.9f, 0f));
        // The frame stands on a floor 40 m above the ground, so no leg can reach the ground once
        // the floor is gone.
        GameObject frame = World.Build(ScaffoldPiece.Name, new Vector3(20.5f, 40f, 0f));
        Time.Advance(0.1f);
        floor.GetComponent<WearNTear>().Remove();
        for (int i = 0; i < 10; i++) { Time.Advance(0.1f); }
        // Within one second of removing the floor the frame is destroyed; Unity's == null reports
        // that.
        Assert.True(frame == null);
    }

    [Fact]
    public void TheThirdLevelGrowsLongLegsToTheGroundAndKeepsItsStep()
    {
        GameObject bottom = World.Build(ScaffoldPiece.Name, new Vector3(40.5f, 0f, 0f));
        GameObject middle = World.Build(ScaffoldPiece.Name, new Vector3(40.5f, 2f, 0f));
        // The top frame sits 2 m to the side, stacked over the other two. After time passes it is
        // stored as step 3.
        GameObject top = World.Build(ScaffoldPiece.Name, new Vector3(42.5f, 4f, 0f));
        Time.Advance(0.1f);
        Time.Advance(2.5f);
        Assert.Equal(3, top.GetComponent<ZNetView>().GetZDO().GetInt("SolteDor_scaffoldStep".GetStableHashCode()));
        Transform leg = top.transform.Find("frame/long_leg_0");
        Assert.True(leg.gameObject.activeSelf);
        // Its long leg reaches the ground from 4 m up, so the collider is 4 m tall.
        Assert.Equal(4f, leg.GetComponent<BoxCollider>().size.y, 3);

        middle.GetComponent<WearNTear>().Remove();
        bottom.GetComponent<WearNTear>().Remove();
        for (int i = 0; i < 10; i++) { Time.Advance(0.1f); }
        // Once the two frames below are gone, the long leg alone keeps the top frame standing.
        Assert.True(top && leg.gameObject.activeSelf);
    }

    [Fact]
    public void APieceBuiltUnderAFrameGivesItsPostsFooting()
    {
        GameObject frame = World.Build(ScaffoldPiece.Name, new Vector3(60.5f, 40f, 0f));
        Time.Advance(0.1f);
        // With nothing under it, post_0 stays hidden until a floor is built below the frame.
        Assert.False(frame.transform.Find("frame/post_0").gameObject.activeSelf);
        World.Build("wood_floor", new Vector3(60f, 39.9f, 0f));
        Time.Advance(0.5f);
        Assert.True(frame.transform.Find("frame/post_0").gameObject.activeSelf);
    }

    [Fact]
    public void FramesSideBySideShowAGuardPostAtEveryShownGuardRailEnd()
    {
        GameObject[] frames =
        {
            World.Build(ScaffoldPiece.Name, new Vector3(80.5f, 0f, 0f)), World.Build(ScaffoldPiece.Name, new Vector3(82.5f, 0f, 0f)),
            World.Build(ScaffoldPiece.Name, new Vector3(80.5f, 0f, 2f)), World.Build(ScaffoldPiece.Name, new Vector3(79.5f, 0f, -2f), 180f),
        };
        Time.Advance(0.1f);
        Vector3[] posts = frames.SelectMany(f => Enumerable.Range(0, 4).Select(i => f.transform.Find("frame/guard_post_" + i)))
            .Where(t => t.gameObject.activeSelf).Select(t => t.position).ToArray();
        (string rail, int a, int b)[] ends = { ("guard_side", 0, 1), ("guard_back", 1, 2), ("guard_front", 0, 3) };
        foreach (GameObject f in frames)
        {
            foreach (var (rail, a, b) in ends.Where(e => f.transform.Find("frame/" + e.rail).gameObject.activeSelf))
            {
                foreach (int i in new[] { a, b })
                {
                    Vector3 end = f.transform.Find("frame/guard_post_" + i).position;
                    // Every end of a shown rail needs an active guard post within 0.25 m; the post
                    // may belong to a neighbouring frame.
                    Assert.Contains(posts, p => Vector3.Distance(p, end) < 0.25f);
                }
            }
        }
    }
}
