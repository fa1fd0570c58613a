/*
 * Exercises the two-end hanging pieces through the World helpers. Each test posts its ends,
 * selects a piece and hits once to set the first end, then aims and hits again to build, and reads
 * back the message, placement status and the built Swag. All tests share the one static
 * World.Player and the SwagPlacing state, so a test either finishes, loses or cancels its chosen
 * first end. Each test works at its own x (100, 200 and on to 700) so posts and pieces from other
 * tests are not under its aim, and Time.Advance runs the frames that deferred destroys and
 * periodic checks need.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class SwagTests
{
    /// <summary>
    /// Reads the Piece component of a registered prefab by its name.
    /// </summary>
    static Piece Prefab(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<Piece>();

    [Fact]
    public void CreateRegistersRopeChainsAndBridgeWithCostsDrawnIconsAndBareShells()
    {
        // Reading World.Player runs World's static constructor, which touches Host.Plugin and
        // builds the ground, camera and player, so the prefabs exist before they are read.
        _ = World.Player;
        Piece rope = Prefab("SolteDor_SwagRope"), iron = Prefab("SolteDor_SwagChainIron"), bridge = Prefab("SolteDor_RopeBridge");
        Assert.Equal("Rope", Localization.instance.Localize(rope.m_name));
        // Single() also requires the rope to have exactly one resource entry.
        Assert.Equal(("LeatherScraps", 2), (rope.m_resources.Single().m_resItem.name, rope.m_resources.Single().m_amount));
        // The sequence comparison is ordered, so the wood entry must come before the leather
        // scraps.
        Assert.Equal(new[] { ("Wood", 24), ("LeatherScraps", 8) }, bridge.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal("SolteDor_SwagRope_icon", rope.m_icon.name);
        // At least one pixel over half opaque shows the icon was drawn and not left blank.
        Assert.Contains(rope.m_icon.texture.GetPixels(), p => p.a > 0.5f);
        Assert.Equal("SolteDor_RopeBridge_icon", bridge.m_icon.name);
        Assert.Equal((1, true), (iron.GetComponent<Swag>().m_kind, iron.GetComponent<Swag>().m_links));
        Assert.Equal(WearNTear.MaterialType.Iron, iron.GetComponent<WearNTear>().m_materialType);
        Assert.Equal(4, bridge.GetComponent<Swag>().m_kind);
        Assert.NotNull(bridge.GetComponent<Steady>());
        // The bridge prefab has no colliders and a single child, its end snap point; the last test
        // checks the colliders it gets once placed.
        Assert.Empty(bridge.GetComponents<Collider>());
        Assert.Equal("$hud_snappoint_end", Assert.Single(bridge.transform.Cast<Transform>()).name);
    }

    [Fact]
    public void TwoHitsHangARopeFromTheFirstEndToTheSecondWithTheWheelsSag()
    {
        // b is 8 m off in x, 6 m in z and 1 m up from a, about 10 m away, which the sag message
        // reports as 10.0 m.
        Vector3 a = new(100f, 3f, 0f), b = new(108f, 4f, 6f);
        World.Post(a);
        World.Post(b);
        World.FirstEnd("SolteDor_SwagRope", a);
        Assert.Equal("First end set. Wheel: sag. Click the second end.", World.Player.m_message);
        World.Aim(b);
        // The zoom is saved so the test can show that scrolling while a first end is set changes
        // sag and leaves the camera's zoom as it was.
        float zoom = GameCamera.instance.m_distance;
        // Two scroll frames, a large one and then a small one, must end at 6% sag; the preview
        // mesh is taken after the first so its replacement can be checked.
        ZInput.s_scroll = 100f;
        World.Player.UpdatePlacement(true, 0.02f);
        // The preview mesh from the first scroll frame, kept to see that the rebuild on the second
        // frame destroys it.
        Mesh aimed = World.Player.m_placementGhost.GetComponentInChildren<MeshFilter>(true).sharedMesh;
        ZInput.s_scroll = -0.35f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = 0f;
        Assert.Equal("Sag 6%  10.0 m", World.Player.m_message);
        // Unity destroys objects at the end of a frame, so a frame must pass before the old mesh
        // compares equal to null.
        Time.Advance(0.02f);
        Assert.True(aimed == null, "a rebuilt preview destroys its old meshes");
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        Assert.True(World.Hit());

        // The placed Swag sits at the first end, and its End is local to it, so
        // TransformPoint(End) must give back b.
        Swag swag = Resources.FindObjectsOfTypeAll<Swag>().Single(s => s.Placed && Vector3.Distance(s.transform.position, a) < 0.01f);
        Assert.Equal(0.06f, swag.Sag, 4);
        Assert.True(Vector3.Distance(b, swag.transform.TransformPoint(swag.End)) < 0.01f);
        // The 1 m rise to b is kept: the second end's height matches b's.
        Assert.Equal(0f, swag.transform.TransformPoint(swag.End).y - b.y, 3);
        // A snap point is added at the second end, at b.
        Assert.Contains(swag.GetComponentsInChildren<Transform>(true), t => t.name == "$hud_snappoint_end2" && Vector3.Distance(t.position, b) < 0.01f);
        // Every box collider of the rope is on the piece_nonsolid layer.
        Assert.All(swag.GetComponentsInChildren<BoxCollider>(), c => Assert.Equal("piece_nonsolid", LayerMask.LayerToName(c.gameObject.layer)));
        // The building hit clears the chosen first end.
        Assert.False(SwagPlacing.Choosing);

        // Loading a new object from the same ZDO must rebuild the same End, Sag and collider
        // count, so the shape comes from the saved data and not only the live object.
        GameObject loaded = ZNetScene.instance.Load(swag.GetComponent<ZNetView>().GetZDO());
        Swag again = loaded.GetComponent<Swag>();
        Assert.Equal((swag.End, swag.Sag), (again.End, again.Sag));
        Assert.Equal(swag.GetComponentsInChildren<BoxCollider>().Length, again.GetComponentsInChildren<BoxCollider>().Length);
        // The loaded copy is destroyed so it is not left beside the original.
        Object.Destroy(loaded);
    }

    [Fact]
    public void SecondHitIsRefusedPastTheLengthLimitsUnlessTheLongestEntryIsOnAndTheFirstEndStays()
    {
        // The posts give a 0.3 m span, below the minimum, and a 56 m span, over the iron chain's
        // 48 m limit.
        Vector3 a = new(200f, 3f, 0f);
        World.Post(a);
        World.Post(a + new Vector3(0.3f, 0f, 0f));
        World.Post(a + new Vector3(0f, 0f, 56f));
        // Place returns null because the second hit built nothing, while the first end stays
        // chosen.
        Assert.Null(World.Place<Swag>("SolteDor_SwagChainIron", a, a + new Vector3(0f, 0f, 56f)));
        Assert.Equal("Too long: up to 48 m", World.Player.m_message);
        Assert.Equal(Player.PlacementStatus.Invalid, World.Player.m_placementStatus);
        Assert.True(SwagPlacing.Choosing);
        World.Aim(a + new Vector3(0.3f, 0f, 0f));
        // From the same first end, the 0.3 m post is refused as too short.
        Assert.False(World.Hit());
        Assert.Equal("Too short", World.Player.m_message);

        // Longest is a shared config entry, so finally sets it back off for the other tests.
        SwagPieces.Longest.Value = true;
        try
        {
            World.Aim(a + new Vector3(0f, 0f, 56f));
            // With the entry on, the 56 m span refused above builds from the first end still
            // chosen.
            Assert.True(World.Hit());
        }
        finally { SwagPieces.Longest.Value = false; }
    }

    [Fact]
    public void BothEndsMustShareAShipTheFirstEndFollowsItAndIsDroppedWhenItGoes()
    {
        // A bare ship: a Ship on the vehicle layer with a 4 by 1 by 12 deck box centred at (300,
        // 2, 0), so onDeck (z 4, y 2.5 on its top) is on it and the post at z 10 is off it.
        var ship = new GameObject("ship") { layer = LayerMask.NameToLayer("vehicle") };
        ship.AddComponent<Ship>();
        ship.transform.position = new Vector3(300f, 2f, 0f);
        BoxCollider deck = ship.AddComponent<BoxCollider>();
        deck.size = new Vector3(4f, 1f, 12f);
        Vector3 onDeck = new(300f, 2.5f, 4f);
        Vector3 land = World.Post(new Vector3(300f, 3f, 10f)).transform.position;

        // One end on the deck and one on land is refused, which leaves the first end chosen on the
        // deck.
        Assert.Null(World.Place<Swag>("SolteDor_SwagRope", onDeck, land));
        Assert.Equal("Both ends on the same ship, or both off it", World.Player.m_message);
        Assert.False(World.Player.m_placementGhostValid);

        // The aim stays on the deck at z -2 while the ship moves 1 m back; the ghost, placed at
        // the first end, must move with it.
        World.Aim(onDeck + new Vector3(0f, 0f, -6f));
        ship.transform.position += new Vector3(0f, 0f, -1f);
        World.Player.UpdatePlacement(true, 0.02f);
        Assert.True(Vector3.Distance(onDeck + new Vector3(0f, 0f, -1f), World.Player.m_placementGhost.transform.position) < 0.01f);

        // Destroy takes effect at frame end, so a frame passes before the placement update finds
        // the ship gone and drops the end.
        Object.Destroy(ship);
        Time.Advance(0.02f);
        World.Player.UpdatePlacement(true, 0.02f);
        Assert.False(SwagPlacing.Choosing);
        Assert.Equal("First end dropped", World.Player.m_message);
    }

    [Fact]
    public void TheGhostIsJudgedFromTheFirstEndInsideAWard()
    {
        // b is 6 m from a, so with the ward below centred on a at radius 3 only a is inside it.
        Vector3 a = new(400f, 3f, 0f), b = new(400f, 3f, 6f);
        World.Post(a);
        World.Post(b);
        World.FirstEnd("SolteDor_SwagRope", a);
        // PrivateZone while aiming at b, outside the ward, shows the status is judged from the
        // ghost at the first end.
        var ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = a;
        ward.m_radius = 3f;
        // finally cancels the chosen first end so the shared placing state does not carry into
        // later tests.
        try
        {
            World.Aim(b);
            World.Player.UpdatePlacement(true, 0.02f);
            Assert.Equal(Player.PlacementStatus.PrivateZone, World.Player.m_placementStatus);
            Assert.True(Vector3.Distance(a, World.Player.m_placementGhost.transform.position) < 0.01f);
        }
        finally { Object.Destroy(ward); SwagPlacing.Cancel(World.Player, false); }
    }

    [Fact]
    public void ARopeFallsOnTheSecondCheckInARowThatFindsAnEndHoldingNothingUnlessItsShipIsNotLoaded()
    {
        // The rope must outlast 30 s with both posts, then still exist 3 s after the far post goes
        // and be gone 3 s later.
        Vector3 a = new(500f, 3f, 0f), b = new(500f, 3f, 8f);
        World.Post(a);
        GameObject far = World.Post(b);
        Swag swag = World.Place<Swag>("SolteDor_SwagRope", a, b);
        for (int s = 0; s < 30; s++) { Time.Advance(1f); }
        // A destroyed Unity object converts to false, so Assert.True(swag) checks the rope still
        // exists.
        Assert.True(swag);
        Object.Destroy(far);
        Time.Advance(3f);
        Assert.True(swag);
        Time.Advance(3f);
        Assert.False(swag);

        far = World.Post(b);
        Swag onShip = World.Place<Swag>("SolteDor_SwagRope", a, b);
        // With a value under this ZDO key, the rope survives 30 s with its far post destroyed.
        onShip.GetComponent<ZNetView>().GetZDO().Set("ShipBuild_ParentUUID".GetStableHashCode(), "ship-1");
        Object.Destroy(far);
        for (int s = 0; s < 30; s++) { Time.Advance(1f); }
        Assert.True(onShip);
    }

    [Fact]
    public void SteadyPiecesAndShipSteadyOnesOnAShipTakeOnlyDamageThatComesWithAHitAndNoSupportWear()
    {
        // ApplyDamage without a HitData is refused and leaves 100 health; with one, 30 is taken,
        // so 100 becomes 70.
        Vector3 a = new(600f, 3f, 0f), b = new(600f, 3f, 8f);
        World.Post(a);
        World.Post(b);
        WearNTear wear = World.Place<Swag>("SolteDor_SwagChainBronze", a, b).GetComponent<WearNTear>();
        Assert.False(wear.ApplyDamage(30f));
        Assert.Equal(100f, wear.GetHealth());
        Assert.True(wear.ApplyDamage(30f, new HitData()));
        Assert.Equal(70f, wear.GetHealth());
        // UpdateWear clears the no-support flag and takes no health.
        wear.m_noSupportWear = true;
        wear.UpdateWear();
        Assert.False(wear.m_noSupportWear);
        Assert.Equal(70f, wear.GetHealth());

        // The pillar takes 10 damage on land, but refuses the next 10 once parented under a Ship,
        // so it stays at 90.
        WearNTear pillar = Object.Instantiate(PrefabManager.Instance.GetPrefab(PortcullisPiece.PillarName), a + Vector3.right * 3f, Quaternion.identity).GetComponent<WearNTear>();
        Assert.True(pillar.ApplyDamage(10f));
        pillar.transform.SetParent(new GameObject("ship").AddComponent<Ship>().transform, true);
        Assert.False(pillar.ApplyDamage(10f));
        Assert.Equal(90f, pillar.GetHealth());
    }

    [Fact]
    public void TheBridgeKeepsToAShallowSagGetsDeckAndRailCollidersAndFallsWhenAPostGoes()
    {
        // A large scroll must leave the bridge's sag at exactly BridgeSagMax.
        Vector3 a = new(700f, 3f, 0f), b = new(700f, 3f, 10f);
        World.Post(a);
        GameObject far = World.Post(b);
        World.FirstEnd("SolteDor_RopeBridge", a);
        World.Aim(b);
        ZInput.s_scroll = -100f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = 0f;
        Assert.True(World.Hit());
        Swag bridge = Resources.FindObjectsOfTypeAll<Swag>().Single(s => s.Placed && s.m_kind == SwagPieces.Bridge);
        Assert.Equal(SwagPieces.BridgeSagMax, bridge.Sag);
        BoxCollider[] boxes = bridge.GetComponentsInChildren<BoxCollider>();
        // There are two rail boxes for every deck box.
        Assert.Equal(2 * boxes.Count(c => c.name == "deck_collider"), boxes.Count(c => c.name == "rail_collider"));
        // Unlike the rope's boxes, every bridge collider uses the bridge's own layer.
        Assert.All(boxes, c => Assert.Equal(bridge.gameObject.layer, c.gameObject.layer));
        Assert.Contains(bridge.GetComponentsInChildren<MeshRenderer>(), r => r.sharedMaterial == SwagPieces.PlankWood);

        // Losing one post brings the bridge down within 30 s.
        Object.Destroy(far);
        for (int s = 0; s < 30; s++) { Time.Advance(1f); }
        Assert.False(bridge);
    }
}
