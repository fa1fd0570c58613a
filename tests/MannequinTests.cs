/*
 * Checks the mannequin pieces, which are armour stands that take a stance or play an emote, and
 * their wood colour. The tests cover the prefabs, pose and emote playback with its freeze, its
 * return after loading and its end on a pose change. They also cover recolouring by aiming the
 * ghost at a stand, storing the picked colour in the ZDO, and the body mask. The last two tests
 * cover the expandable Mannequins tag in the build menu and the colour card with its sliders. The
 * static MannequinColor values are shared between tests, so each test sets the fields it relies
 * on.
 */
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolteDor.Tests;

public class MannequinTests
{
    /// <summary>
    /// The ZDO key for the emote, hashed the same way the game hashes ZDO keys.
    /// </summary>
    static readonly int Emote = "SolteDor_emote".GetStableHashCode();

    static Animator Pose(GameObject stand) => stand.GetComponent<ArmorStand>().m_poseAnimator;

    /// <summary>
    /// The wood layer renderer sits under the stand's Visual child and carries the wood colour
    /// texture.
    /// </summary>
    static Renderer Layer(GameObject stand) => stand.transform.Find("Visual/" + MannequinPieces.WoodLayerName).GetComponent<Renderer>();

    [Fact]
    public void CreateMakesAStancePieceAndAnEmotePieceBelowTheLimitForEachBody()
    {
        // Reads World.Player only for what reading it sets up; the value is discarded.
        _ = World.Player;
        // 80 pieces in all, which is two bodies with 15 plus 25 pieces each.
        Assert.Equal(2 * (15 + 25), MannequinPieces.Pieces.Count());
        GameObject stance = PrefabManager.Instance.GetPrefab("SolteDor_MannequinMale_Pose_TPose");
        Assert.Equal(1, stance.GetComponent<MannequinPose>().m_standPose);
        Assert.Equal("Ask: T-Pose", stance.GetComponent<Piece>().m_name);
        Assert.Equal("SolteDor_MannequinMale_Pose_TPose_icon", stance.GetComponent<Piece>().m_icon.name);
        Assert.Equal("Embla, emote: Thumbs Up", PrefabManager.Instance.GetPrefab("SolteDor_MannequinFemale_Emote_ThumbsUp").GetComponent<Piece>().m_name);
        // No piece is made under this name.
        Assert.Null(PrefabManager.Instance.GetPrefab("SolteDor_MannequinMale_Emote_Count"));
        Assert.Equal("SolteDorMannequinPaint_Male", stance.GetComponent<ArmorStand>().m_visEquipment.m_bodyModel.sharedMaterial.name);
        // The material name is compared with any "ArmorStand_" text removed, so both naming forms
        // pass.
        Assert.Equal("Male_wood", Layer(stance).sharedMaterial.name.Replace("ArmorStand_", ""));
    }

    [Fact]
    public void AStanceSetsItsPoseAndAnEmoteHoldsFreezesComesBackOnLoadAndEndsOnAPoseChange()
    {
        GameObject stance = World.Build("SolteDor_MannequinMale_Pose_Kickstep", new Vector3(0f, 0f, 2000f));
        // The Kickstep stance sets the animator's Pose integer to 10 once it is built.
        Assert.Equal(10, Pose(stance).GetInteger("Pose"));

        GameObject prefab = PrefabManager.Instance.GetPrefab("SolteDor_MannequinFemale_Emote_Sit");
        GameObject sitting = World.Build(prefab.name, new Vector3(3f, 0f, 2000f));
        // Within 0.1 s the emote starts and the animator runs the "player" controller.
        Time.Advance(0.1f);
        Assert.True(Pose(sitting).GetBool("emote_sit"));
        Assert.Equal("player", Pose(sitting).runtimeAnimatorController.name);
        // Once the emote has run for more than 6 s, the animator is switched off, which holds the
        // stand still in its last frame.
        Time.Advance(6f);
        Time.Advance(0.1f);
        Assert.False(Pose(sitting).enabled);

        ZDO zdo = sitting.GetComponent<ZNetView>().GetZDO();
        // Loading a second object from the same ZDO must start the emote again from the stored
        // data.
        GameObject loaded = ZNetScene.instance.Load(zdo);
        Time.Advance(0.1f);
        Assert.True(Pose(loaded).GetBool("emote_sit"));
        // Choosing a pose switches back to the "armorstand" controller and writes -1 under the
        // emote key.
        loaded.GetComponent<ArmorStand>().SetPose(3, true);
        Assert.Equal("armorstand", Pose(loaded).runtimeAnimatorController.name);
        Assert.Equal(-1, zdo.GetInt(Emote));
    }

    [Fact]
    public void TheMannequinGhostAimedAtAPlacedOnePreviewsAndSendsTheColourWithoutItsCostInsteadOfBuilding()
    {
        Vector3 at = new(0f, 0f, 2100f);
        GameObject placed = World.Build("SolteDor_MannequinMale_Pose_Upright", at);
        GameObject twin = World.Build("SolteDor_MannequinMale_Pose_Upright", at + new Vector3(6f, 0f, 0f));
        Time.Advance(0.1f);
        World.Select("SolteDor_MannequinMale_Pose_Upright");
        // The inventory is emptied so the later build elsewhere fails for cost, which shows that
        // recolouring needs no materials.
        World.Player.m_inventory.Clear();
        MannequinColor.H = 0.6f; MannequinColor.S = 0.5f; MannequinColor.V = 0.4f;
        // Aiming at the chest height of a placed stand of the same kind turns the ghost into a
        // recolour preview instead of a new piece.
        World.Aim(at + new Vector3(0f, 1.5f, 0f));
        World.Player.UpdatePlacement(true, 0.02f);
        Assert.Equal("Recolor", World.Player.m_message);
        // While aimed, the placed stand shows the preview texture and all the ghost's own
        // renderers are forced off.
        Assert.Equal("SolteDor wood (panel)", Layer(placed).sharedMaterial.GetTexture("_MainTex").name);
        Assert.True(World.Player.m_placementGhost.GetComponentsInChildren<Renderer>().All(r => r.forceRenderingOff));

        int stands = Resources.FindObjectsOfTypeAll<ArmorStand>().Length;
        Assert.False(World.Hit());
        // The hit recolours and builds nothing, so the count of stands stays the same.
        Assert.Equal(stands, Resources.FindObjectsOfTypeAll<ArmorStand>().Length);
        twin.GetComponent<MannequinTint>().Send(MannequinColor.Current);
        World.Aim(at + new Vector3(3f, 0f, 0f));
        Assert.False(World.Hit());
        // Away from any stand, the same selection builds as normal and fails for the missing cost.
        Assert.Equal("$msg_missingrequirement", World.Player.m_message);
        World.Player.SetSelectedPiece(null);
        World.Player.UpdatePlacement(true, 0.02f);
        // Five one-second steps let the colour sent to the placed stand take effect.
        for (int i = 0; i < 5; i++) { Time.Advance(1f); }
        Texture tinted = Layer(placed).sharedMaterial.GetTexture("_MainTex");
        Assert.Equal("SolteDor wood " + ColorUtility.ToHtmlStringRGB(MannequinColor.Current), tinted.name);
        // Stands with the same colour share one texture object.
        Assert.Same(tinted, Layer(twin).sharedMaterial.GetTexture("_MainTex"));
    }

    [Fact]
    public void AMannequinPlacedNewKeepsThePickedColourAndHiddenBaseInItsZdo()
    {
        World.Select("SolteDor_MannequinFemale_Pose_Forge");
        MannequinColor.H = 0.3f; MannequinColor.S = 0.6f; MannequinColor.V = 0.5f;
        // ShowBase is set back to true after the build, so the later checks can only pass by
        // reading the ZDO.
        MannequinColor.ShowBase = false;
        World.Aim(new Vector3(0f, 0f, 2300f));
        World.Player.UpdatePlacement(true, 0.02f);
        ArmorStand[] before = Resources.FindObjectsOfTypeAll<ArmorStand>();
        Assert.True(World.Hit());
        MannequinColor.ShowBase = true;
        World.Player.SetSelectedPiece(null);
        GameObject placed = Resources.FindObjectsOfTypeAll<ArmorStand>().Except(before).Single().gameObject;
        ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
        // The colour is stored as a Vector3 from ToVector, and the hidden base is stored as a
        // bool.
        Assert.Equal(MannequinColor.ToVector(MannequinColor.Current), zdo.GetVec3("SolteDor_woodColor".GetStableHashCode(), Vector3.zero));
        Assert.True(zdo.GetBool("SolteDor_noBase".GetStableHashCode()));

        // Checks that after one tick the wood layer has a material whose texture is named from the
        // hex form of the current colour.
        void DrawnInThePick(GameObject stand)
        {
            Time.Advance(0.1f);
            Assert.True(Layer(stand).sharedMaterial);
            Assert.Equal("SolteDor wood " + ColorUtility.ToHtmlStringRGB(MannequinColor.Current), Layer(stand).sharedMaterial.GetTexture("_MainTex").name);
        }
        DrawnInThePick(placed);
        Object.Destroy(placed);
        // The placed stand is destroyed first, so the loaded copy must get its colour and base
        // state from the ZDO alone.
        GameObject loaded = ZNetScene.instance.Load(zdo);
        DrawnInThePick(loaded);
        Assert.False(loaded.transform.Find("Blocks & Switches/block base").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void TheBodyMaskIsTheLargerOfChestAndLegsAlphaSharedPerPairAndTheBaseCanBeHidden()
    {
        GameObject a = World.Build("SolteDor_MannequinMale_Pose_APose", new Vector3(0f, 0f, 2200f));
        GameObject b = World.Build("SolteDor_MannequinMale_Pose_APose", new Vector3(3f, 0f, 2200f));
        // The no-base flag is written before the first tick, so b starts with its base hidden.
        b.GetComponent<ZNetView>().GetZDO().Set("SolteDor_noBase".GetStableHashCode(), true);
        Time.Advance(0.1f);
        a.GetComponent<ArmorStand>().m_visEquipment.Dress("ArmorLeatherChest", "ArmorLeatherLegs");
        b.GetComponent<ArmorStand>().m_visEquipment.Dress("ArmorLeatherChest", "ArmorLeatherLegs");
        var mask = (Texture2D)a.GetComponent<ArmorStand>().m_visEquipment.m_bodyModel.material.GetTexture("_MainTex");
        Assert.Equal("SolteDor paint mask", mask.name);
        // Alpha is sampled in column 10 at heights 4, 32 and 60. The chest and leg bands give 1
        // and the gap between them gives 0, because each pixel keeps the larger of the two items'
        // alpha.
        Assert.Equal(new[] { 1f, 0f, 1f }, new[] { 4, 32, 60 }.Select(y => Mathf.Round(mask.GetPixel(10, y).a)));
        // Two stands dressed alike share one mask texture.
        Assert.Same(mask, b.GetComponent<ArmorStand>().m_visEquipment.m_bodyModel.material.GetTexture("_MainTex"));

        a.GetComponent<ArmorStand>().m_visEquipment.Dress("", "");
        b.GetComponent<ArmorStand>().m_visEquipment.Dress("", "");
        Time.Advance(1f);
        // Once both stands are undressed and one second has passed, the shared mask is destroyed;
        // Unity's == null reports that.
        Assert.True(mask == null);
        Assert.True(a.transform.Find("Blocks & Switches/block base").GetComponent<Renderer>().enabled);
        Assert.False(b.transform.Find("Blocks & Switches/block base").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void TheMannequinsHeaderOpensIntoItsEntriesAndTakesTheMannequinsOutOfOtherTags()
    {
        _ = World.Player;
        BuildUi menu = Hud.instance.m_buildUi;
        menu.m_pieceTable = Resources.FindObjectsOfTypeAll<PieceTable>().Single(t => t.name == "Hammer");
        menu.gameObject.SetActive(true);
        // When closed, the Mannequins header is the single tag 1000 next to tag 0.
        Assert.Equal(new[] { 0, 1000 }, menu.m_pieceList.m_availableTags);
        Assert.Equal("<b>+ Mannequins</b>", menu.m_pieceList.GetTagDisplayName(1));
        Assert.Equal("emote_Wave", PrefabManager.Instance.GetPrefab("SolteDor_MannequinMale_Emote_Wave").GetComponent<Piece>().m_icon.name);

        menu.OnSelectTag(1000);
        Time.Advance(0.02f);
        // Opening tag 1000 adds tags 1001 to 1004 and keeps the header button selected.
        Assert.Equal(new[] { 0, 1000, 1001, 1002, 1003, 1004 }, menu.m_pieceList.m_availableTags);
        Assert.True(menu.TryGetTagButtonById(1000, out BuildUiTagButton button) && Selectable.current == button.GetComponent<Selectable>());
        var listed = new System.Collections.Generic.List<Piece>();
        menu.m_pieceList.GetAvailablePiecesWithTag(1004, menu.m_pieceTable, listed);
        // Tag 1004 lists 25 pieces, each with m_body 1.
        Assert.Equal(25, listed.Count);
        Assert.All(listed, p => Assert.Equal(1, p.GetComponent<MannequinPose>().m_body));
        listed.Clear();
        menu.m_pieceList.GetAvailablePiecesWithTag(0, menu.m_pieceTable, listed);
        // Tag 0 keeps no piece that has a MannequinPose component.
        Assert.DoesNotContain(listed, p => p.GetComponent<MannequinPose>());
        menu.OnSelectTag(0);
        Time.Advance(0.02f);
        // Choosing another tag closes the header again.
        Assert.Equal(new[] { 0, 1000 }, menu.m_pieceList.m_availableTags);
        menu.gameObject.SetActive(false);
    }

    [Fact]
    public void TheColourCardShowsBesideTheBuildMenuAndItsSlidersChangeAndSaveThePick()
    {
        _ = World.Player;
        BuildUi menu = Hud.instance.m_buildUi;
        menu.gameObject.SetActive(true);
        World.Select("SolteDor_MannequinFemale_Pose_Wave");
        // One tick after a mannequin piece is selected, the colour card shows beside the build
        // menu.
        Time.Advance(0.02f);
        Transform card = menu.transform.Find("SolteDor_MannequinColor");
        Assert.True(card.gameObject.activeSelf);

        Slider hue = card.Find("SolteDor_Slider0").GetComponent<Slider>();
        hue.value = 0.25f;
        Assert.Equal(0.25f, MannequinColor.H);
        // A hue of 0.25 is shown in degrees: 0.25 × 360 = 90°.
        Assert.Equal("90°", card.Find("SolteDor_Value0").GetComponent<TMP_Text>().text);
        // Each slider change is saved at once into the player's custom data, which begins with the
        // hue.
        Assert.StartsWith("h=0.25;", World.Player.m_customData["SolteDor.MannequinWood"]);
        Texture2D strip = (Texture2D)card.Find("SolteDor_Slider0/SolteDor_Strip").GetComponent<Image>().sprite.texture;
        // The hue strip is checked at pixel 32, whose green matches hue 0.5 at full saturation and
        // value, to one decimal place.
        Assert.Equal(Color.HSVToRGB(0.5f, 1f, 1f).g, strip.GetPixel(32, 0).g, 1);
        World.Player.SetSelectedPiece(null);
        Time.Advance(0.02f);
        Assert.False(card.gameObject.activeSelf);
        menu.gameObject.SetActive(false);

        Player other = new GameObject("new player").AddComponent<Player>();
        // This stored value has an empty s, a v of 2 that lies outside the range and base=0. After
        // one tick the values are read back as shown in the next line.
        other.m_customData["SolteDor.MannequinWood"] = "h=0.5;s=;v=2;base=0";
        Time.Advance(0.02f);
        Color.RGBToHSV(WoodTint.NaturalColor, out _, out float s, out _);
        // An empty s falls back to the saturation of WoodTint.NaturalColor, v is clamped to 1 and
        // base=0 hides the base.
        Assert.Equal((0.5f, s, 1f, false), (MannequinColor.H, MannequinColor.S, MannequinColor.V, MannequinColor.ShowBase));
        Object.Destroy(other.gameObject);
        // Putting the test's player back as the local player reloads that player's saved hue of
        // 0.25.
        Player.m_localPlayer = World.Player;
        Time.Advance(0.02f);
        Assert.Equal(0.25f, MannequinColor.H);
    }
}
