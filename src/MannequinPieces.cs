using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// Mannequins (ask and embla) holding a pose or an emote, and wearing a
/// paintable skin over their wood. The stand's private cloth colliders, its
/// net view and its pose are reached where nothing public will do.
/// </summary>
[HarmonyPatch]
public static class MannequinPieces
{
    /// <summary>Stores the emote a mannequin plays.</summary>
    public static readonly int EmoteKey = "SolteDor_emote".GetStableHashCode();

    /// <summary>Says the stand has its pose, so it isn't set again when it's loaded.</summary>
    private static readonly int InitKey = "SolteDor_mannequinInit".GetStableHashCode();

    /// <summary>Valheim's two body models.</summary>
    private static readonly string[] BodyPrefabs = { "ArmorStand_Male", "ArmorStand_Female" };
    /// <summary>
    /// Indexed in step with BodyPrefabs, 0 male and 1 female. Labels go into prefab names and log
    /// lines, and names are the display fallback when there is no localization.
    /// </summary>
    private static readonly string[] BodyLabels = { "Male", "Female" };
    private static readonly string[] BodyNames = { "Ask", "Embla" };

    /// <summary>Paintable copies of the armour stand's skin, one per body.</summary>
    private static readonly Material[] s_paintable = new Material[2];

    /// <summary>
    /// The poses a stand can keep, in line with its Pose animator parameter.
    /// </summary>
    private static readonly string[] StandPoses =
    {
        "A-Pose", "T-Pose", "Upright", "Wave", "Forge", "Cooking",
        "Equip (back)", "Equip (middle)", "Equip (loop)", "Hold the mast",
        "Kickstep", "Thumbs up", "Roar", "Warrior idle", "Sitting"
    };

    /// <summary>Name of the wood layer cloned over the body.</summary>
    public const string WoodLayerName = "SolteDorWoodLayer";

    /// <summary>The stand's own wood texture, taken from the first body made paintable.</summary>
    public static Texture? WoodTexture;

    /// <summary>VisEquipment's private list of cloth colliders.</summary>
    private static readonly FieldInfo ClothColliders = AccessTools.Field(typeof(VisEquipment), "m_clothColliders");

    /// <summary>Set once the cape collider entries have been logged.</summary>
    private static bool s_clothLogged;

    /// <summary>
    /// Empties the cloth collider list of the stand's equipment, logging its
    /// entries the first time, and returns how many entries there were.
    /// </summary>
    public static int CleanClothColliders(VisEquipment? vis)
    {
        // When the reflected field isn't found, nothing is cleared and 0 comes back.
        IList? colliders = vis != null && ClothColliders != null
            ? ClothColliders.GetValue(vis) as IList
            : null;
        // An empty or missing list returns early, so the one-time log waits for a stand that has
        // entries.
        if (colliders == null || colliders.Count == 0)
        {
            return 0;
        }
        // This logs once per run, for the first piece with entries, not once per body.
        if (!s_clothLogged)
        {
            s_clothLogged = true;
            StringBuilder text = new StringBuilder();
            foreach (object? entry in colliders)
            {
                // Unity's == reports a destroyed object as null while the reference is still held,
                // and the middle case below relies on that.
                UnityEngine.Object? unity = entry as UnityEngine.Object;
                text.Append(' ').Append(entry == null ? "null"
                    : unity == null ? entry.GetType().Name + "(destroyed)"
                    : entry.GetType().Name + " " + unity.name);
            }
            // vis is set here, because colliders is only read when vis isn't null.
            Plugin.Debug("Mannequin " + vis!.name + " cape collider entries at run time:" + text);
        }
        // The count is read before Clear, so the caller gets the number removed.
        int count = colliders.Count;
        colliders.Clear();
        return count;
    }

    /// <summary>
    /// Gives the body a paintable copy of the armour stand's skin, and lays a
    /// clone of the body over it that keeps the original wood.
    /// </summary>
    private static void MakePaintable(GameObject piece, int body)
    {
        // Without a stand or a body model, the piece keeps its own material and gets no layer.
        ArmorStand? stand = piece.GetComponent<ArmorStand>();
        VisEquipment? vis = stand != null ? stand.m_visEquipment : null;
        if (vis == null || vis.m_bodyModel == null)
        {
            return;
        }
        // This is the body's wood, kept for the layer below.
        Material natural = vis.m_bodyModel.sharedMaterial;

        // One paintable copy per body, shared by all of that body's stance and emote pieces.
        if (s_paintable[body] == null)
        {
            GameObject? walker = PrefabManager.Instance.GetPrefab("ArmorStand");
            ArmorStand? stock = walker != null ? walker.GetComponent<ArmorStand>() : null;
            Material? skin = stock != null && stock.m_visEquipment != null && stock.m_visEquipment.m_bodyModel != null
                ? stock.m_visEquipment.m_bodyModel.sharedMaterial : null;
            // The fallback stores the wood itself, so the check further down skips the layer. It
            // also stops later pieces of this body from searching again, as long as the wood
            // exists.
            if (skin == null || natural == null || !skin.HasProperty("_ChestTex") || !skin.HasProperty("_MainTex"))
            {
                Debug.LogWarning($"[SolteDor] Mannequin {BodyLabels[body].ToLowerInvariant()}: no paintable body material (ArmorStand skin {(skin != null ? skin.shader.name : "missing")}); painted armor will not show.");
                s_paintable[body] = natural;
            }
            else
            {
                Material copy = new Material(skin);
                copy.name = "SolteDorMannequinPaint_" + BodyLabels[body];
                copy.renderQueue = 2450;
                s_paintable[body] = copy;
                Plugin.Debug($"Mannequin {BodyLabels[body].ToLowerInvariant()}: wood {natural.name} ({natural.shader.name}) under paint {copy.name} ({copy.shader.name}, main texture {(copy.GetTexture("_MainTex") != null ? copy.GetTexture("_MainTex").name : "none")}), models {vis.m_models.Length}");
            }
        }

        Material paintable = s_paintable[body];
        // Taken from whichever body gets here first, even on the fallback path.
        if (WoodTexture == null && natural != null && natural.HasProperty("_MainTex"))
        {
            WoodTexture = natural.GetTexture("_MainTex");
        }

        if (paintable == natural)
        {
            return;
        }

        // worldPositionStays is false, so the clone keeps the body's local placement under the
        // same parent.
        GameObject layer = UnityEngine.Object.Instantiate(vis.m_bodyModel.gameObject, vis.m_bodyModel.transform.parent, false);
        layer.name = WoodLayerName;
        // Only the skinned renderer is kept. Its bone references point outside the clone, so the
        // layer follows the same skeleton. DestroyImmediate removes the rest before the piece is
        // registered.
        foreach (Component leftover in layer.GetComponents<Component>())
        {
            if (!(leftover is Transform) && !(leftover is Renderer))
            {
                UnityEngine.Object.DestroyImmediate(leftover);
            }
        }
        // The children are listed first, since destroying one while walking the transform skips
        // the next.
        foreach (Transform cloned in layer.transform.Cast<Transform>().ToArray())
        {
            UnityEngine.Object.DestroyImmediate(cloned.gameObject);
        }
        Renderer renderer = layer.GetComponent<Renderer>();
        // One wood slot per submesh of the body.
        Material[] woodSlots = new Material[vis.m_bodyModel.sharedMaterials.Length];
        for (int slot = 0; slot < woodSlots.Length; slot++)
        {
            woodSlots[slot] = natural;
        }
        renderer.sharedMaterials = woodSlots;

        // The wood layer joins every level of detail that holds the body.
        LODGroup? lods = piece.GetComponentInChildren<LODGroup>(true);
        if (lods != null)
        {
            // GetLODs returns a copy, so the changes only take effect through SetLODs below.
            LOD[] levels = lods.GetLODs();
            for (int l = 0; l < levels.Length; l++)
            {
                // A level with no renderers counts as empty.
                Renderer[] members = levels[l].renderers ?? Array.Empty<Renderer>();
                // The layer only joins levels that hold the body, so both hide at the same
                // distance.
                if (Array.IndexOf(members, vis.m_bodyModel) >= 0)
                {
                    Renderer[] grown = new Renderer[members.Length + 1];
                    members.CopyTo(grown, 0);
                    grown[members.Length] = renderer;
                    levels[l].renderers = grown;
                }
            }
            lods.SetLODs(levels);
        }

        // sharedMaterials returns a copy, so the copy is written back whole.
        Material[] slots = vis.m_bodyModel.sharedMaterials;
        for (int slot = 0; slot < slots.Length; slot++)
        {
            slots[slot] = paintable;
        }
        vis.m_bodyModel.sharedMaterials = slots;

        // m_models is the skin the stand rebuilds itself from, so it takes the
        // paintable material too.
        for (int m = 0; m < vis.m_models.Length; m++)
        {
            VisEquipment.PlayerModel model = vis.m_models[m];
            // A missing model falls back to the body's own mesh, so every entry ends up with a
            // mesh and the paintable material.
            vis.m_models[m] = new VisEquipment.PlayerModel
            {
                m_mesh = model != null ? model.m_mesh : vis.m_bodyModel.sharedMesh,
                m_baseMaterial = paintable
            };
        }
    }

    /// <summary>Set once the emote icons have been handed out, or failed.</summary>
    private static bool s_iconsSet;

    /// <summary>The earliest time the emote icons are tried again.</summary>
    private static float s_nextIconTry;

    /// <summary>Keeps each emote's icon with that emote in the build menu.</summary>
    public static void EnsureEmoteIcons()
    {
        // Safe to call every frame. It waits for pieces to exist and tries at most once a second.
        if (s_iconsSet || s_pieces.Count == 0 || Time.time < s_nextIconTry)
        {
            return;
        }
        // The next try is set before any work, so a missing mapping is retried a second later, not
        // every frame.
        s_nextIconTry = Time.time + 1f;
        try
        {
            Valheim.UI.EmoteMappings? mappings = Valheim.UI.RadialData.SO != null
                ? Valheim.UI.RadialData.SO.EmoteMappings
                : null;
            if (mappings == null)
            {
                // The fallback is any loaded EmoteMappings asset.
                Valheim.UI.EmoteMappings[] all = Resources.FindObjectsOfTypeAll<Valheim.UI.EmoteMappings>();
                mappings = all.Length != 0 ? all[0] : null;
            }
            if (mappings == null)
            {
                // This returns without marking done, so it is tried again.
                return;
            }
            int set = 0;
            int wanted = 0;
            foreach (GameObject piece in s_pieces)
            {
                MannequinPose? pose = piece != null ? piece.GetComponent<MannequinPose>() : null;
                // Stance pieces keep the icons drawn for them.
                if (pose == null || pose.m_emote < 0)
                {
                    continue;
                }
                wanted++;
                Sprite picture = mappings.GetMapping((Emotes)pose.m_emote).Sprite;
                // Without a sprite the piece keeps the icon it already has.
                if (picture != null)
                {
                    piece.GetComponent<Piece>().m_icon = picture;
                    set++;
                }
            }
            // Done once the mappings are found, even when some sprites were missing, so those
            // aren't retried.
            s_iconsSet = true;
            Plugin.Debug($"Mannequin emote icons: {set} of {wanted}");
        }
        catch (Exception e)
        {
            // A failure also counts as done, so the warning isn't repeated each second.
            s_iconsSet = true;
            Debug.LogWarning("[SolteDor] Mannequin emote icons not set: " + e.Message);
        }
    }

    /// <summary>
    /// Puts each body up as a set of buildable pieces: one per stance, then one
    /// per emote, male and female, built and placed like any piece. A pose
    /// holds from the moment it's set up; an emote plays once (MannequinPose)
    /// and holds until the stand's pose changes.
    /// </summary>
    public static void Create()
    {
        for (int body = 0; body < BodyPrefabs.Length; body++)
        {
            GameObject? body_original = PrefabManager.Instance.GetPrefab(BodyPrefabs[body]);
            // A missing body model skips all of that body's pieces.
            if (body_original == null || body_original.GetComponent<ArmorStand>() == null || body_original.GetComponent<Piece>() == null)
            {
                Debug.LogWarning($"[SolteDor] {BodyPrefabs[body]} not found; no {BodyLabels[body].ToLowerInvariant()} mannequins.");
                continue;
            }
            for (int p = 0; p < StandPoses.Length; p++)
            {
                // p is the Pose animator value, so StandPoses must stay in the animator's order.
                Make(body, "Pose_" + Key(StandPoses[p]), StandPoses[p], p, -1);
            }
            foreach (Emotes emote in Enum.GetValues(typeof(Emotes)))
            {
                // The value equal to EmoteLimit gets no piece.
                if ((int)emote == MannequinPose.EmoteLimit)
                {
                    continue;
                }
                // Emote pieces carry stance 0. The emote value goes to MannequinPose instead.
                Make(body, "Emote_" + emote.ToString(), Spaced(emote.ToString()), 0, (int)emote);
            }
        }
        Plugin.Debug("Mannequin pieces: " + s_pieces.Count);
        // ClearUsage runs when Jotunn raises the event, after the pieces above are added.
        PieceManager.OnPiecesRegistered += ClearUsage;
    }

    /// <summary>
    /// Clears the usage tags of the mannequin pieces once Jotunn has
    /// registered them.
    /// </summary>
    private static void ClearUsage()
    {
        foreach (GameObject go in s_pieces)
        {
            Piece? piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_usage = 0;
            }
        }
    }

    /// <summary>
    /// A read-only view of the pieces made so far.
    /// </summary>
    internal static IEnumerable<GameObject> Pieces => s_pieces;

    private static readonly List<GameObject> s_pieces = new List<GameObject>();

    /// <summary>
    /// One buildable piece that puts the body into a pose or plays an emote,
    /// cloned from the body's armour stand.
    /// </summary>
    private static void Make(int body, string key, string label, int standPose, int emote)
    {
        // The name is unique per body and key, for example SolteDor_MannequinMale_Pose_TPose.
        string name = "SolteDor_Mannequin" + BodyLabels[body] + "_" + key;
        string display = Text("soltedor_mannequin_" + BodyLabels[body].ToLowerInvariant(), BodyNames[body]);
        PieceConfig piece = new PieceConfig();
        // Without localization, a stance reads "Ask: T-Pose" and an emote reads "Embla, emote: "
        // followed by its spaced name.
        piece.Name = emote < 0 ? display + ": " + label : display + ", " + Text("soltedor_emote", "emote") + ": " + label;
        piece.Description = "$soltedor_mannequin_description";
        piece.PieceTable = "Hammer";
        piece.Category = "Misc";
        piece.CraftingStation = "piece_workbench";
        // Per mannequin: 8 fine wood, 2 bronze nails and 4 tar, all marked to be recovered.
        piece.Requirements = new[]
        {
            new RequirementConfig("FineWood", 8, 0, true),
            new RequirementConfig("BronzeNails", 2, 0, true),
            new RequirementConfig("Tar", 4, 0, true)
        };
        CustomPiece custom = new CustomPiece(name, BodyPrefabs[body], piece);
        GameObject prefab = custom.PiecePrefab;
        if (prefab == null)
        {
            Debug.LogWarning($"[SolteDor] Mannequin {name} not made.");
            return;
        }
        MannequinPieces.MakePaintable(prefab, body);
        ArmorStand? priced = prefab.GetComponent<ArmorStand>();
        int closed = MannequinPieces.CleanClothColliders(priced != null ? priced.m_visEquipment : null);
        // Logged for the A-Pose piece only, so each body gives one line rather than one per piece.
        // "Pose_APose" comes from Key("A-Pose").
        if (key == "Pose_APose" && closed > 0)
        {
            Plugin.Debug($"Mannequin {BodyPrefabs[body]}: {closed} cape collider entries without a cloth collider left out of its pieces");
        }
        // Each piece is its own clone, so the cleaning is repeated for every piece.
        string dropped = CleanEffects(prefab);
        if (key == "Pose_APose" && dropped.Length > 0)
        {
            Plugin.Debug($"Mannequin {BodyPrefabs[body]} effect entries without a prefab, left out of its pieces:{dropped}");
        }
        // These public fields are serialized, so every placed instance carries them.
        MannequinPose pose = prefab.AddComponent<MannequinPose>();
        pose.m_standPose = standPose;
        pose.m_body = body;
        pose.m_emote = emote;
        prefab.AddComponent<MannequinTint>();
        // Only stance pieces draw an icon. Emote pieces get theirs from EnsureEmoteIcons. A failed
        // drawing leaves the icon cloned from the body.
        if (emote < 0 && !MannequinIcons.Make(prefab, standPose, name))
        {
            Plugin.Debug($"Stance icon for {name} not made");
        }
        PieceManager.Instance.AddPiece(custom);
        // Only pieces with a prefab are listed.
        s_pieces.Add(prefab);
    }

    /// <summary>
    /// Drops the entries without a prefab from every EffectList on the piece's
    /// scripts, and names the lists that lost some.
    /// </summary>
    private static string CleanEffects(GameObject piece)
    {
        StringBuilder text = new StringBuilder();
        // Inactive children are searched too.
        foreach (MonoBehaviour script in piece.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // A missing script shows up as a null entry.
            if (script == null)
            {
                continue;
            }
            foreach (FieldInfo field in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(EffectList))
                {
                    continue;
                }
                if (!(field.GetValue(script) is EffectList list) || list.m_effectPrefabs == null)
                {
                    continue;
                }
                List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
                foreach (EffectList.EffectData data in list.m_effectPrefabs)
                {
                    if (data != null && data.m_prefab != null)
                    {
                        kept.Add(data);
                    }
                }
                // The array is only replaced when something was dropped.
                if (kept.Count != list.m_effectPrefabs.Length)
                {
                    // Each affected list adds " Type.field dropped of total", for example " X.m_y
                    // 1 of 3".
                    text.Append(' ').Append(script.GetType().Name).Append('.').Append(field.Name)
                        .Append(' ').Append(list.m_effectPrefabs.Length - kept.Count)
                        .Append(" of ").Append(list.m_effectPrefabs.Length);
                    list.m_effectPrefabs = kept.ToArray();
                }
            }
        }
        return text.ToString();
    }

    /// <summary>A label reduced to the letters a prefab name will take.</summary>
    private static string Key(string label)
    {
        StringBuilder key = new StringBuilder();
        foreach (char c in label)
        {
            // "Equip (back)" gives "Equipback", and "A-Pose" gives "APose".
            if (char.IsLetterOrDigit(c))
            {
                key.Append(c);
            }
        }
        return key.ToString();
    }

    /// <summary>An enum name with a space before each capital.</summary>
    private static string Spaced(string name)
    {
        StringBuilder spaced = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            // No space goes before the first letter, and each capital gets its own, so "AbcDef"
            // gives "Abc Def" and "ABc" gives "A Bc".
            if (i > 0 && char.IsUpper(name[i]))
            {
                spaced.Append(' ');
            }
            spaced.Append(name[i]);
        }
        return spaced.ToString();
    }

    /// <summary>The localized text for a key, or the fallback where it has none.</summary>
    private static string Text(string key, string fallback)
    {
        if (Localization.instance == null)
        {
            return fallback;
        }
        string localized = Localization.instance.Localize("$" + key);
        // Output that still contains the key is taken as untranslated.
        if (!string.IsNullOrEmpty(localized) && !localized.Contains(key))
        {
            return localized;
        }
        return fallback;
    }

    /// <summary>
    /// On a mannequin's first load by its owner, stores its stance and emote,
    /// and the colour the player has chosen when it is being placed.
    /// </summary>
    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    [HarmonyPrefix]
    private static void ArmorStand_Awake_Prefix(ArmorStand __instance)
    {
        // This prefix runs before the stand's own Awake.
        try
        {
            MannequinPose? pose = __instance.GetComponent<MannequinPose>();
            if (pose == null)
            {
                return;
            }
            ZNetView? view = __instance.m_netViewOverride != null ? __instance.m_netViewOverride : __instance.GetComponent<ZNetView>();
            ZDO? zdo = view != null ? view.GetZDO() : null;
            // Only the owner writes, and only on the first load, so a pose changed later survives
            // reloads.
            if (zdo == null || !view!.IsOwner() || zdo.GetInt(InitKey, 0) != 0)
            {
                return;
            }
            zdo.Set(InitKey, 1);
            // Max keeps the default -1 out of the stored pose.
            zdo.Set(ZDOVars.s_pose, Mathf.Max(pose.m_standPose, 0));
            // Stances store -1, which Start reads as "no emote".
            zdo.Set(EmoteKey, pose.m_emote);
            Player player = Player.m_localPlayer;
            // The colour is only copied while the local player is placing a mannequin.
            if (player != null && player.m_placementGhost != null && player.m_placementGhost.GetComponent<MannequinTint>() != null)
            {
                // The natural colour isn't stored, so unpainted stands have no colour key.
                if (!WoodTint.IsNatural(MannequinColor.Current))
                {
                    zdo.Set(MannequinColor.ColorKey, MannequinColor.ToVector(MannequinColor.Current));
                }
                if (!MannequinColor.ShowBase)
                {
                    zdo.Set(MannequinColor.NoBaseKey, true);
                }
            }
        }
        catch (Exception e)
        {
            // Caught so a failure can't break the stand's own Awake.
            Debug.LogWarning("[SolteDor] Mannequin pose not set: " + e);
        }
    }

    /// <summary>Ends a mannequin's emote when its pose is changed with effect.</summary>
    [HarmonyPatch(typeof(ArmorStand), "SetPose")]
    [HarmonyPrefix]
    private static void ArmorStand_SetPose_Prefix(ArmorStand __instance, bool effect)
    {
        // Pose calls without effect leave a playing emote alone.
        if (!effect)
        {
            return;
        }
        MannequinPose? pose = __instance.GetComponent<MannequinPose>();
        if (pose != null)
        {
            pose.EndEmote();
        }
    }
}
