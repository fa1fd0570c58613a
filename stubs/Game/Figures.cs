// Stand-in for the game's figures: the armour stand with its posed body and equipment, the
// player's animator, the emote list and its icons, and effect lists. The prefabs are plain boxes
// and textures made in ZNetScene; equipping writes the worn item's textures onto the body's
// material, as the game's equipment does.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public enum Emotes
{
    Wave, Sit, Challenge, Cheer, NoNoNo, ThumbsUp, Point, BlowKiss, Bow, Cower, Cry, Despair, Flex,
    ComeHere, Headbang, Kneel, Laugh, Roar, Shrug, Dance, Relax, Toast, Rest, Clap, Stretch, Count,
}

public static partial class ZDOVars
{
    public static readonly int s_pose = "pose".GetStableHashCode();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = [];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

/// <summary>What a figure wears, drawn on its body model.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = [];
    public bool m_isPlayer, m_isArmorStand;
    int m_currentChestItemHash, m_currentLegItemHash;

    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    bool SetChestEquipped(int hash) => Wear(ref m_currentChestItemHash, hash, "_ChestTex");
    bool SetLegEquipped(int hash) => Wear(ref m_currentLegItemHash, hash, "_LegsTex");

    /// <summary>The item of that hash puts its armour texture on the body; false when it is already worn.</summary>
    bool Wear(ref int current, int hash, string slot)
    {
        if (current == hash) { return false; }
        current = hash;
        GameObject item = hash == 0 ? null : ZNetScene.instance.GetPrefab(hash);
        Material armor = item ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial : null;
        if (m_bodyModel) { m_bodyModel.material.SetTexture(slot, armor ? armor.GetTexture(slot) : null); }
        return true;
    }

    /// <summary>The host's part: puts on the chest and legs items of these names, or none for "".</summary>
    public void Dress(string chest, string legs)
    {
        SetChestEquipped(chest == "" ? 0 : chest.GetStableHashCode());
        SetLegEquipped(legs == "" ? 0 : legs.GetStableHashCode());
    }
}

/// <summary>The game's item stand, whose figure takes poses from its animator.</summary>
public class ArmorStand : MonoBehaviour
{
    public Animator m_poseAnimator;
    public VisEquipment m_visEquipment;
    public ZNetView m_netViewOverride;
    public EffectList m_effects = new();
    [NonSerialized] public ZNetView m_nview;

    void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_poseAnimator) { m_poseAnimator.SetInteger("Pose", m_nview.GetZDO().GetInt(ZDOVars.s_pose)); }
    }

    /// <summary>Stores the pose and shows it.</summary>
    public void SetPose(int index, bool effect)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_pose, index); }
        if (m_poseAnimator) { m_poseAnimator.SetInteger("Pose", index); }
    }
}

namespace Valheim.UI
{
    /// <summary>Each emote's icon.</summary>
    public class EmoteMappings : Object
    {
        public List<Mapping> m_mappings = new();

        public struct Mapping
        {
            public Emotes Emote;
            public Sprite Sprite;
        }

        public Mapping GetMapping(Emotes emote) => m_mappings.Find(m => m.Emote == emote);
    }

    /// <summary>The radial menu's data, with the emote icons.</summary>
    public class RadialData : Object
    {
        public static RadialData SO;
        public EmoteMappings EmoteMappings;
    }
}

public partial class ZNetScene
{
    /// <summary>The armour stands' bodies, the player's animator, and the emote icons.</summary>
    void Figures(GameObject holder)
    {
        Texture2D wood = Tex("ArmorStandWood", 8, (x, y) => new Color(0.36f + 0.02f * (x % 3), 0.27f, 0.16f, 1f));
        var skin = new Material(Shader.Find("Custom/Player")) { name = "ArmorStandSkin" };
        skin.SetTexture("_MainTex", wood);
        skin.SetTexture("_ChestTex", null);
        skin.SetTexture("_LegsTex", null);
        Stand(holder, "ArmorStand", skin);
        foreach (string body in new[] { "ArmorStand_Male", "ArmorStand_Female" })
        {
            var natural = new Material(Shader.Find("Custom/Piece")) { name = body + "_wood" };
            natural.SetTexture("_MainTex", wood);
            Stand(holder, body, natural);
        }
        GameObject player = Add(holder, "Player");
        Model(player, "Visual", null, Vector3.zero).AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "player" };
        // Worn armour: its texture's alpha is where the cloth covers the body.
        foreach ((string name, string slot, int from, int to) in new[] { ("ArmorLeatherChest", "_ChestTex", 5, 8), ("ArmorLeatherLegs", "_LegsTex", 0, 3) })
        {
            var armor = new Material(Shader.Find("Custom/Piece")) { name = name };
            armor.SetTexture(slot, Tex(name, 8, (x, y) => new Color(0.5f, 0.3f, 0.2f, y >= from && y < to ? 1f : 0f)));
            Add(holder, name).AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_armorMaterial = armor };
        }
        var mappings = new Valheim.UI.EmoteMappings { name = "EmoteMappings" };
        foreach (Emotes e in Enum.GetValues(typeof(Emotes)))
        {
            mappings.m_mappings.Add(new Valheim.UI.EmoteMappings.Mapping { Emote = e, Sprite = Sprite.Create(Tex("emote_" + e, 4, (x, y) => Color.white), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)) });
        }
        Valheim.UI.RadialData.SO = new Valheim.UI.RadialData { EmoteMappings = mappings };
    }

    static Texture2D Tex(string name, int size, Func<int, int, Color> at)
    {
        var t = new Texture2D(size, size) { name = name };
        for (int y = 0; y < size; y++) { for (int x = 0; x < size; x++) { t.SetPixel(x, y, at(x, y)); } }
        return t;
    }

    /// <summary>A stand: a block base and pose switch, and a posed body drawn with the material.</summary>
    void Stand(GameObject holder, string name, Material material)
    {
        GameObject go = AddPiece(holder, name, new Vector3(0.8f, 2f, 0.8f), WearNTear.MaterialType.Wood);
        ArmorStand stand = go.AddComponent<ArmorStand>();
        Model(go, "Blocks & Switches/block base", materials[4], new Vector3(0.8f, 0.2f, 0.8f));
        Model(go, "Blocks & Switches/block pose", materials[4], new Vector3(0.2f, 0.2f, 0.2f));
        GameObject visual = Model(go, "Visual", null, Vector3.zero);
        stand.m_poseAnimator = visual.AddComponent<Animator>();
        stand.m_poseAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "armorstand" };
        Model(visual, "Armature/Hips", null, Vector3.zero).transform.localPosition = new Vector3(0f, 1f, 0f);
        GameObject body = Model(visual, "body", null, Vector3.zero);
        var skinned = body.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = Box(new Vector3(0.4f, 1.8f, 0.3f));
        skinned.sharedMaterial = material;
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = skinned;
        vis.m_isArmorStand = true;
        vis.m_models = [new VisEquipment.PlayerModel { m_mesh = skinned.sharedMesh, m_baseMaterial = material }, new VisEquipment.PlayerModel { m_mesh = skinned.sharedMesh, m_baseMaterial = material }];
        stand.m_visEquipment = vis;
        stand.m_effects.m_effectPrefabs = [new EffectList.EffectData(), new EffectList.EffectData { m_prefab = prefabs["sfx_metalgate_open"] }];
        go.AddComponent<LODGroup>().SetLODs([new LOD(0.1f, [skinned, go.transform.Find("Blocks & Switches/block base").GetComponent<Renderer>()])]);
    }
}
