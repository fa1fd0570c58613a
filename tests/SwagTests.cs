using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class SwagTests
{
    static Piece Prefab(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<Piece>();

    [Fact]
    public void CreateRegistersRopeChainsAndBridgeWithCostsDrawnIconsAndBareShells()
    {
        _ = World.Player;
        Piece rope = Prefab("SolteDor_SwagRope"), iron = Prefab("SolteDor_SwagChainIron"), bridge = Prefab("SolteDor_RopeBridge");
        Assert.Equal("Rope", Localization.instance.Localize(rope.m_name));
        Assert.Equal(("LeatherScraps", 2), (rope.m_resources.Single().m_resItem.name, rope.m_resources.Single().m_amount));
        Assert.Equal(new[] { ("Wood", 24), ("LeatherScraps", 8) }, bridge.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal("SolteDor_SwagRope_icon", rope.m_icon.name);
        Assert.Contains(rope.m_icon.texture.GetPixels(), p => p.a > 0.5f);
        Assert.Equal("SolteDor_RopeBridge_icon", bridge.m_icon.name);
        Assert.Equal((1, true), (iron.GetComponent<Swag>().m_kind, iron.GetComponent<Swag>().m_links));
        Assert.Equal(WearNTear.MaterialType.Iron, iron.GetComponent<WearNTear>().m_materialType);
        Assert.Equal(4, bridge.GetComponent<Swag>().m_kind);
        Assert.NotNull(bridge.GetComponent<Steady>());
        Assert.Empty(bridge.GetComponents<Collider>());
        Assert.Equal("$hud_snappoint_end", Assert.Single(bridge.transform.Cast<Transform>()).name);
    }

    [Fact]
    public void TwoHitsHangARopeFromTheFirstEndToTheSecondWithTheWheelsSag()
    {
        Vector3 a = new(100f, 3f, 0f), b = new(108f, 4f, 6f);
        World.Post(a);
        World.Post(b);
        Piece piece = World.Select("SolteDor_SwagRope");
        World.Aim(a);
        World.Player.transform.position = a;
        Assert.False(World.Player.TryPlacePiece(piece));
        Assert.Equal("First end set. Wheel: sag. Click the second end.", World.Player.m_message);
        World.Aim(b);
        ZInput.s_scroll = 100f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = -0.35f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = 0f;
        Assert.Equal("Sag 6%  10.0 m", World.Player.m_message);
        Assert.True(World.Player.TryPlacePiece(piece));

        Swag swag = Resources.FindObjectsOfTypeAll<Swag>().Single(s => s.Placed && Vector3.Distance(s.transform.position, a) < 0.01f);
        Assert.Equal(0.06f, swag.Sag, 4);
        Assert.True(Vector3.Distance(b, swag.transform.TransformPoint(swag.End)) < 0.01f);
        Assert.Equal(0f, swag.transform.TransformPoint(swag.End).y - b.y, 3);
        Assert.Contains(swag.GetComponentsInChildren<Transform>(true), t => t.name == "$hud_snappoint_end2" && Vector3.Distance(t.position, b) < 0.01f);
        Assert.All(swag.GetComponentsInChildren<BoxCollider>(), c => Assert.Equal("piece_nonsolid", LayerMask.LayerToName(c.gameObject.layer)));
        Assert.False(SwagPlacing.Choosing);
    }
}
