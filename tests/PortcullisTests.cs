/*
 * Checks the portcullis set, which is a pillar, a lintel and a gate. The first test reads the
 * registered prefabs built from the stone wall. The others build gates and pillars at set points
 * and check how the gates raise and drop together, the lever on the pillar, how the gate ghost
 * snaps and the length rule for the lintel. Run moves time in 0.1 s steps so the gates' motion can
 * be read partway.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class PortcullisTests
{
    /// <summary>
    /// Compares two rotations by where they send the forward and up axes. This treats q and -q as
    /// the same rotation, which a direct comparison of the four components would not.
    /// </summary>
    static void Same(Quaternion expected, Quaternion actual) =>
        Assert.True(Vector3.Distance(expected * Vector3.forward, actual * Vector3.forward) + Vector3.Distance(expected * Vector3.up, actual * Vector3.up) < 1e-3f);

    static void Run(float seconds)
    {
        // Steps time by 0.1 s until the running total reaches the given seconds.
        for (float t = 0f; t < seconds; t += 0.1f) { Time.Advance(0.1f); }
    }

    [Fact]
    public void CreateRegistersPillarLintelAndGateFromTheStoneWallWithBodiesLeavesLeversAndSnapPoints()
    {
        _ = World.Player;
        GameObject pillar = PrefabManager.Instance.GetPrefab(PortcullisPiece.PillarName);
        GameObject gate = PrefabManager.Instance.GetPrefab(PortcullisPiece.Name);
        Assert.NotNull(PrefabManager.Instance.GetPrefab(PortcullisPiece.SpanName).GetComponent<ShipSteady>());
        Assert.Equal(new[] { ("Stone", 12) }, pillar.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        // The pillar has 14 snap points, inactive children included.
        Assert.Equal(14, pillar.GetComponentsInChildren<Transform>(true).Count(t => t.gameObject.CompareTag("snappoint")));
        Assert.NotNull(pillar.transform.Find("handle/model"));
        Assert.NotNull(pillar.transform.Find("handle_back/model"));
        Assert.NotNull(pillar.GetComponent<ValgrindLever>());
        WearNTear wear = gate.GetComponent<WearNTear>();
        Assert.Same(wear.m_new, gate.transform.Find("New").gameObject);
        // The intact and broken looks are the same child, and the gate does not hold up other
        // pieces.
        Assert.Same(wear.m_new, wear.m_broken);
        Assert.False(wear.m_supports);
        // The gate root has no collider of its own, and its lower leaf uses a kinematic body.
        Assert.Empty(gate.GetComponents<Collider>());
        Assert.True(gate.transform.Find("gate_low").GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(PortcullisPiece.LeafHeight, gate.transform.Find("gate_high").localPosition.y);
        Assert.Equal("sfx_metalgate_open", gate.GetComponent<Valgrind>().m_raiseSound.name);
        Assert.Equal("SolteDor_Valgrind_icon", gate.GetComponent<Piece>().m_icon.name);
    }

    [Fact]
    public void UsingAGateRaisesAndDropsTheWholeRowButNotInsideAWard()
    {
        Vector3 at = new(0f, 0f, 900f);
        Valgrind a = World.Build(PortcullisPiece.Name, at).GetComponent<Valgrind>();
        // b is 2 m from a and turned 180°, and c is stacked 4 m above b; both count as the same
        // row. apart is 7 m from a and does not.
        Valgrind b = World.Build(PortcullisPiece.Name, at + new Vector3(2f, 0f, 0f), 180f).GetComponent<Valgrind>();
        Valgrind c = World.Build(PortcullisPiece.Name, at + new Vector3(2f, 4f, 0f)).GetComponent<Valgrind>();
        Valgrind apart = World.Build(PortcullisPiece.Name, at + new Vector3(7f, 0f, 0f)).GetComponent<Valgrind>();
        // Open-sound clones are counted before use, so the later check can require exactly one
        // more.
        int sounds = Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "sfx_metalgate_open(Clone)");

        Assert.True(a.Interact(World.Player, false, false));
        Assert.Equal((true, true, true, false), (a.Up, b.Up, c.Up, apart.Up));
        Run(2f);
        // About halfway up after 2 s and fully up by 4.5 s.
        Assert.Equal(0.5f, a.Open, 1);
        Run(2.5f);
        Assert.Equal(1f, a.Open, 3);
        // When fully up, the upper leaf sits at RaisedBottom height and HighZ depth in the gate's
        // local space.
        Assert.True(Vector3.Distance(new Vector3(0f, PortcullisPiece.RaisedBottom, PortcullisPiece.HighZ), a.transform.Find("gate_high").localPosition) < 0.001f);
        Assert.Equal(sounds + 1, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "sfx_metalgate_open(Clone)"));

        Assert.True(b.Interact(World.Player, false, false));
        Run(1f);
        // Using any gate in a raised row drops the whole row, and it is fully closed within 1 s.
        Assert.Equal((0f, 0f), (a.Open, c.Open));

        var ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = at;
        // Inside a ward, using the gate does not raise it.
        a.Interact(World.Player, false, false);
        Object.Destroy(ward);
        Assert.False(a.Up);
    }

    [Fact]
    public void ThePillarsLeverDrivesTheNearestGateAndFollowsItWithItsHandle()
    {
        Vector3 at = new(0f, 0f, 950f);
        GameObject lone = World.Build(PortcullisPiece.PillarName, at + new Vector3(-20f, 0f, 0f));
        Assert.True(lone.GetComponent<ValgrindLever>().Interact(World.Player, false, false));
        // A pillar 20 m from any gate reports that no gate is next to it.
        Assert.Equal("No portcullis next to this pillar", World.Player.m_message);

        GameObject pillar = World.Build(PortcullisPiece.PillarName, at);
        Valgrind gate = World.Build(PortcullisPiece.Name, at + new Vector3(1.5f, 0f, 0f)).GetComponent<Valgrind>();
        // Time passes before the lever is used.
        Run(1.1f);
        pillar.GetComponent<ValgrindLever>().Interact(World.Player, false, false);
        Assert.True(gate.Up);
        Run(4.5f);
        // After the gate is up, the front handle and the back handle sit at the LeverDown turn for
        // their own side.
        Same(ValgrindLever.Turn(false, PortcullisPiece.LeverDown), pillar.transform.Find("handle").localRotation);
        Same(ValgrindLever.Turn(true, PortcullisPiece.LeverDown), pillar.transform.Find("handle_back").localRotation);
    }

    [Fact]
    public void AGateGhostSnapsIntoTheNearestSlotBesideAPillar()
    {
        Vector3 at = new(30f, 0f, 1000f);
        World.Build(PortcullisPiece.PillarName, at, 90f);
        World.Select(PortcullisPiece.Name);
        // The aim is a little off a slot, so the ghost must be pulled into the nearest one.
        World.Aim(at + new Vector3(0.3f, 0f, -3.9f));
        World.Player.UpdatePlacementGhost(false);
        Transform ghost = World.Player.m_placementGhost.transform;
        // The slot is 3.5 m along the pillar's side, and the ghost takes the pillar's 90° turn.
        Assert.True(Vector3.Distance(at + new Vector3(0f, 0f, -3.5f), ghost.position) < 0.01f);
        Same(Quaternion.Euler(0f, 90f, 0f), ghost.rotation);
    }

    [Fact]
    public void TheLintelLiesLevelFromPillarTopToPillarTopWithinItsLengthRule()
    {
        Vector3 a = new(60f, 0f, 1000f), b = new(66f, 0f, 1000f);
        World.Build(PortcullisPiece.PillarName, a);
        World.Build(PortcullisPiece.PillarName, b);
        // A third pillar 14 m away serves the length test that follows.
        World.Build(PortcullisPiece.PillarName, a + new Vector3(0f, 0f, 14f));
        Swag lintel = World.Place<Swag>(PortcullisPiece.SpanName, a + new Vector3(0.2f, 4f, 0.1f), b + new Vector3(-0.2f, 4f, 0f));
        // Endpoints a little off the pillar tops are moved to the tops, so the lintel starts on
        // a's top.
        Assert.Equal(a + Vector3.up * 4f, lintel.transform.position);
        // It lies level: End is 6 m along the span and Sag is 0.
        Assert.Equal((new Vector3(0f, 0f, 6f), 0f), (lintel.End, lintel.Sag));
        // The centre of mass is set halfway along the 6 m span, 1 m up.
        Assert.Equal(new Vector3(0f, 1f, 3f), lintel.GetComponent<WearNTear>().m_comOffset);
        // A 14 m span is refused with a message because the limit is 12 m.
        Assert.Null(World.Place<Swag>(PortcullisPiece.SpanName, a + new Vector3(0f, 4f, 0f), a + new Vector3(0f, 4f, 14f)));
        Assert.Equal("Too long: up to 12 m", World.Player.m_message);
        // Cancels the unfinished placement so the next test starts without it.
        SwagPlacing.Cancel(World.Player, false);
    }
}
