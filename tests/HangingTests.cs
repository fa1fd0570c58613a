/*
 * Checks the hanging pieces, which are lanterns, a brazier, herbs and bunting hung on ropes. The
 * first test reads the registered prefabs for their kind, icon, cost, station, light and chain
 * offset. The other two place a rope between two posts, aim the build ghost at its middle, turn
 * the piece with a mouse-wheel step and build it. Each test finds the new object as the set
 * difference of all Hanging objects before and after the build.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class HangingTests
{
    /// <summary>
    /// Reads the Piece on the registered prefab, so these checks see the template and not a built
    /// copy.
    /// </summary>
    static Piece Prefab(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<Piece>();

    /// <summary>A rope from a to b, hung between two posts.</summary>
    static Swag Rope(Vector3 a, Vector3 b)
    {
        // Both posts go down before the rope, so each rope end has a post to hang from.
        World.Post(a);
        World.Post(b);
        return World.Place<Swag>("SolteDor_SwagRope", a, b);
    }

    [Fact]
    public void CreateRegistersEveryHangingKindWithCostsIconsLightsAndTexts()
    {
        // Reads World.Player only for what reading it sets up; the value is thrown away.
        _ = World.Player;
        string[] names = { "SolteDor_HangLantern", "SolteDor_HangLanternHooded", "SolteDor_HangLanternDeepNorth", "SolteDor_HangBrazier", "SolteDor_HangHerbs", "SolteDor_HangBunting" };
        // The kinds are compared in the same order as the names, so a kind on the wrong prefab
        // fails even when the set of kinds is right.
        Assert.Equal(new[] { HangPieces.Lantern, HangPieces.LanternHooded, HangPieces.LanternDeepNorth, HangPieces.Brazier, HangPieces.Herbs, HangPieces.Bunting },
            names.Select(n => Prefab(n).GetComponent<Hanging>().m_kind));
        Assert.All(names, n => Assert.Equal(n + "_icon", Prefab(n).m_icon.name));
        Piece hooded = Prefab("SolteDor_HangLanternHooded");
        // The hooded lantern must cost the same items, in the same order, as the game's
        // piece_hoodedlantern; items are compared by name.
        Assert.Equal(Prefab("piece_hoodedlantern").m_resources.Select(r => r.m_resItem.name), hooded.m_resources.Select(r => r.m_resItem.name));
        Assert.Equal("forge", hooded.m_craftingStation.name);
        // Single, with inactive children included, requires exactly one Light in the whole prefab.
        Light light = Prefab("SolteDor_HangLanternDeepNorth").GetComponentsInChildren<Light>(true).Single();
        Assert.True(light.gameObject.activeSelf);
        Assert.Equal(40f, light.GetComponent<LightLod>().m_lightDistance);
        Assert.Equal("Flags: banner cloth, runes", Localization.instance.Localize("$soltedor_flags_1"));
        // This holds only when the chains sit 1.2 straight below the brazier's origin, at local
        // position (0, -1.2, 0).
        Assert.Equal(Vector3.zero, Prefab("SolteDor_HangBrazier").transform.Find("chains").localPosition + Vector3.up * 1.2f);
    }

    [Fact]
    public void ALanternHangsAtTheRopePointNearestTheAimTurnedByTheWheelAndNotWithoutARope()
    {
        Vector3 a = new(0f, 3f, 1100f), b = new(0f, 3f, 1108f);
        Swag rope = Rope(a, b);
        World.Select("SolteDor_HangLantern");
        // This point is 3 m to the side of the rope and at ground level, so the build must be
        // refused with a message and an Invalid status.
        World.Aim(new Vector3(3f, 0f, 1104f));
        Assert.False(World.Hit());
        Assert.Equal("Aim at a rope or chain", World.Player.m_message);
        Assert.Equal(Player.PlacementStatus.Invalid, World.Player.m_placementStatus);

        // With three samples, index 1 is the middle of the sagging curve. It is given in the
        // rope's local space and turned into a world point.
        Vector3 middle = rope.transform.TransformPoint(Swag.Points(Vector3.zero, rope.End, Vector3.down, rope.Sag, 3)[1]);
        World.Aim(middle + Vector3.down * 0.05f);
        // The scroll is set for exactly one placement update and then cleared, so later updates do
        // not keep turning the ghost.
        ZInput.s_scroll = 1f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = 0f;
        Hanging[] before = Resources.FindObjectsOfTypeAll<Hanging>();
        Assert.True(World.Hit());
        Hanging placed = Resources.FindObjectsOfTypeAll<Hanging>().Except(before).Single();
        Assert.True(Vector3.Distance(middle, placed.transform.position) < 0.05f);
        // One wheel step turns the lantern 22.5° about the vertical, so forward.x is sin 22.5°,
        // about 0.383, compared to three decimals.
        Assert.Equal(Mathf.Sin(22.5f * Mathf.Deg2Rad), placed.transform.forward.x, 3);

        Object.Destroy(rope.gameObject);
        for (int s = 0; s < 40; s++) { Time.Advance(1f); }
        // Unity's bool conversion is false for a destroyed object, so this passes only if the
        // lantern went away after its rope did.
        Assert.False(placed);
    }

    [Fact]
    public void BuntingIsBuiltAlongTheWholeRopeInTheLookTheWheelPicks()
    {
        Vector3 a = new(0f, 3f, 1200f), b = new(6f, 3f, 1200f);
        Swag rope = Rope(a, b);
        World.Select("SolteDor_HangBunting");
        // Aims 5 cm under the middle sample of the rope, as the lantern test does.
        World.Aim(rope.transform.TransformPoint(Swag.Points(Vector3.zero, rope.End, Vector3.down, rope.Sag, 3)[1]) + Vector3.down * 0.05f);
        World.Player.UpdatePlacementGhost(false);
        ZInput.s_scroll = 1f;
        World.Player.UpdatePlacement(true, 0.02f);
        ZInput.s_scroll = 0f;
        // After one wheel step the message shows the bunting look that was picked.
        Assert.Equal("Flags: many colours", World.Player.m_message);
        Hanging[] before = Resources.FindObjectsOfTypeAll<Hanging>();
        Assert.True(World.Hit());
        Hanging placed = Resources.FindObjectsOfTypeAll<Hanging>().Except(before).Single();
        // Bunting is built at the rope's origin, not at the aim point, because it covers the whole
        // rope.
        Assert.Equal(rope.transform.position, placed.transform.position);
        Assert.Equal(2, placed.GetComponent<ZNetView>().GetZDO().GetInt(Hanging.StyleKey));
        MeshRenderer flags = placed.transform.Find("string/flags").GetComponent<MeshRenderer>();
        // The mesh is built again here from 48 samples along the same curve with style 2, only to
        // get the flag count; each flag takes 4 vertices.
        HangPieces.BuntingMesh(Swag.Points(Vector3.zero, rope.End, Vector3.down, rope.Sag, 48), 2, out int count);
        Assert.Equal(4 * count, flags.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        Assert.Same(HangPieces.BuntingMaterials(2)[0], flags.sharedMaterial);
        Assert.NotEmpty(placed.GetComponentsInChildren<BoxCollider>());
    }
}
