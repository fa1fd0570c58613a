using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// Gives a mannequin a wood color. A wood layer beside the body is tinted: a placed mannequin takes
/// its color from its ZDO, any other one follows the current pick. The body's texture is replaced by
/// a mask of the worn chest and leg paint, and the block base and pose can be hidden.
/// </summary>
public sealed class MannequinTint : MonoBehaviour
{
    /// <summary>
    /// Init runs its lookups once. Later calls only report whether the wood layer was found, so a
    /// failed setup is never retried.
    /// </summary>
    private bool m_init;
    private Renderer m_body, m_layer;            // the body, and the wood layer
    private Renderer[] m_base;                   // block base and block pose
    private bool? m_baseShown;
    private ZNetView m_nview;
    private Texture m_wood, m_cutOut;            // the wood texture, and the body's own texture

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int ChestTex = Shader.PropertyToID("_ChestTex");
    private static readonly int LegsTex = Shader.PropertyToID("_LegsTex");

    private static readonly string[] BaseParts = ["Blocks & Switches/block base", "Blocks & Switches/block pose"];

    /// <summary>
    /// Turns the base parts on or off, only when that changes.
    /// </summary>
    private void ShowBase(bool show)
    {
        // m_baseShown starts out null, so the first call always sets the renderers.
        if (m_base == null || m_baseShown == show) return;
        m_baseShown = show;
        foreach (Renderer r in m_base)
            if (r != null) r.enabled = show;
    }

    private Color m_color = Color.white;
    private bool m_placed;
    /// <summary>
    /// No revision equals uint.MaxValue at first, so the first tick reads the ZDO. RPC_Tint sets it
    /// back to force another read.
    /// </summary>
    private uint m_revision = uint.MaxValue;
    private bool m_applied;
    private bool m_live;
    private string m_key;
    private string m_maskKey;
    /// <summary>
    /// -1 never matches a version, so the first unforced refresh still applies the pick.
    /// </summary>
    private int m_version = -1;

    /// <summary>
    /// A previewed color; overrides the stored color until cleared, sent nowhere. No value shows the
    /// stored or natural wood again.
    /// </summary>
    private Color? m_preview;

    /// <summary>
    /// A received recolor, shown for a few seconds so the stored color can catch up in between.
    /// </summary>
    private Color m_held;
    /// <summary>
    /// Zero means no hold, until a recolor arrives.
    /// </summary>
    private float m_holdUntil;

    /// <summary>
    /// The mannequin is placed with a valid network view. Only a placed one sends a colour away.
    /// </summary>
    public bool IsPlaced => m_placed && m_nview != null && m_nview.IsValid();

    private bool Init()
    {
        if (m_init) return m_layer != null;
        m_init = true;
        ArmorStand stand = GetComponent<ArmorStand>();
        VisEquipment vis = stand != null ? stand.m_visEquipment : null;
        m_body = vis != null ? vis.m_bodyModel : null;
        Transform layer = m_body != null ? m_body.transform.parent.Find("SolteDorWoodLayer") : null;
        m_layer = layer != null ? layer.GetComponent<Renderer>() : null;
        Material mat = m_layer != null ? m_layer.sharedMaterial : null;
        m_wood = mat != null && mat.HasProperty(MainTex) ? mat.GetTexture(MainTex) : null;
        Material body = m_body != null ? m_body.sharedMaterial : null;
        m_cutOut = body != null && body.HasProperty(MainTex) ? body.GetTexture(MainTex) : null;
        // With no layer, Apply does nothing and MarkPaintDirty leaves the body alone.
        if (m_layer == null || m_wood == null) { m_layer = null; return false; }

        // stand is non-null here because finding the layer needed its body model.
        m_nview = stand.m_netViewOverride != null ? stand.m_netViewOverride : GetComponent<ZNetView>();
        List<Renderer> bases = [];
        foreach (string path in BaseParts)
        {
            Transform t = transform.Find(path);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            if (r != null) bases.Add(r);
        }
        m_base = bases.ToArray();
        return true;
    }

    private void Start()
    {
        if (!Init()) return;
        // This is decided once at Start. A view that becomes valid later does not make the
        // mannequin placed.
        m_placed = m_nview != null && m_nview.IsValid();
        if (m_placed)
        {
            m_nview.Register<Vector3>("SolteDor_Tint", RPC_Tint);
        }
        MarkPaintDirty();
        Refresh(force: true);
        // A random first delay keeps mannequins from ticking together. Display ones poll ten times
        // a second to follow the pick. Placed ones poll once a second.
        InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.2f, 1f), m_placed ? 1f : 0.1f);
    }

    [UsedImplicitly]
    private void WeaponCrateStandPaintChanged()
    {
        MarkPaintDirty();
    }

    /// <summary>
    /// Rebuilds the mask over the paint the mannequin has on, from the chest and legs textures of
    /// the body's own material. Without paint the body gets its own texture back.
    /// </summary>
    public void MarkPaintDirty()
    {
        if (!Init() || m_body == null) return;
        // Reading .material gives this renderer its own instance, so the shared body material is
        // untouched. OnDestroy destroys that instance.
        Material mat = m_body.material;   // the instance the renderer uses
        if (mat == null || !mat.HasProperty(MainTex)) return;
        Texture chest = mat.HasProperty(ChestTex) ? mat.GetTexture(ChestTex) : null;
        Texture legs = mat.HasProperty(LegsTex) ? mat.GetTexture(LegsTex) : null;
        // The new mask is acquired before the old one is released. When the key is unchanged, the
        // count goes 1→2→1 instead of reaching 0 and destroying a texture still in use.
        Texture mask = PaintMask.Acquire(chest, legs, out string key);
        if (m_maskKey != null) PaintMask.Release(m_maskKey);
        m_maskKey = key;
        mat.SetTexture(MainTex, mask != null ? mask : m_cutOut);
    }

    /// <summary>
    /// A changed chest or legs piece rebuilds the mask of the mannequin it belongs to.
    /// </summary>
    [UsedImplicitly, HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
    private static class SetChestEquipped_Patch
    {
        [UsedImplicitly]
        private static void Postfix(VisEquipment __instance, bool __result)
        {
            PaintChanged(__instance, __result);
        }
    }

    [UsedImplicitly, HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
    private static class SetLegEquipped_Patch
    {
        [UsedImplicitly]
        private static void Postfix(VisEquipment __instance, bool __result)
        {
            PaintChanged(__instance, __result);
        }
    }

    private static void PaintChanged(VisEquipment vis, bool changed)
    {
        // Players are skipped, but a VisEquipment flagged as an armor stand passes. Exceptions are
        // caught so a failed mask never breaks equipping.
        if (!changed || vis == null || (vis.m_isPlayer && !vis.m_isArmorStand)) return;
        try
        {
            MannequinTint tint = vis.GetComponentInParent<MannequinTint>();
            if (tint != null) tint.MarkPaintDirty();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SolteDor] Mannequin paint mask not updated: {e.Message}");
        }
    }

    private void Tick() => Refresh(force: false);

    private void Refresh(bool force)
    {
        // A preview wins over the hold, the ZDO and the pick.
        if (m_preview != null) { Apply((Color)m_preview, live: true); return; }
        if (!m_placed)
        {
            int version = MannequinColor.Version;
            if (!force && version == m_version) return;        // nothing changed since last time
            m_version = version;
            Apply(MannequinColor.Current, live: true);
            ShowBase(MannequinColor.ShowBase);
            return;
        }
        if (m_nview == null || !m_nview.IsValid()) return;
        // During the hold the ZDO may still carry the old color, so it is not read.
        if (Time.time < m_holdUntil) { Apply(m_held, live: false); return; }
        ZDO zdo = m_nview.GetZDO();
        // An unchanged ZDO needs no reads.
        if (!force && zdo.DataRevision == m_revision) return;
        m_revision = zdo.DataRevision;
        // A missing key shows the base.
        ShowBase(!zdo.GetBool(MannequinColor.NoBaseKey, false));
        Apply(MannequinColor.ToColor(zdo.GetVec3(MannequinColor.ColorKey, MannequinColor.ToVector(WoodTint.NaturalColor))), live: false);
    }

    private void Apply(Color c, bool live)
    {
        if (m_layer == null) return;
        // Nothing to do when the same color is already shown the same way.
        if (m_applied && live == m_live && c == m_color && (live || m_key != null || WoodTint.IsNatural(c))) return;
        string key = null;
        Texture texture;
        if (WoodTint.IsNatural(c)) texture = m_wood;                                    // natural wood
        else if (live) texture = WoodTint.Live(m_wood, c);                              // one updated copy
        else texture = WoodTint.Acquire(m_wood, c, out key);
        if (texture == null) { texture = m_wood; key = null; }                          // copy not made
        if (m_key != null) WoodTint.Release(m_key);
        m_key = key;
        // Reading .materials makes renderer instances, which OnDestroy destroys.
        foreach (Material mat in m_layer.materials)
            if (mat != null && mat.HasProperty(MainTex)) mat.SetTexture(MainTex, texture);
        m_color = c;
        m_live = live;
        m_applied = true;
    }

    /// <summary>
    /// Previewed tint, or null to go back to the stored or natural wood.
    /// </summary>
    public void SetPreview(Color? c)
    {
        m_preview = c;
        Refresh(force: true);
    }

    /// <summary>
    /// Sends a colour to everyone, for a placed mannequin only. The stored ZDO color catches up
    /// when the owner writes it.
    /// </summary>
    public void Send(Color c)
    {
        if (IsPlaced)
        {
            Plugin.Debug("Mannequin " + name + " recolored to " + ColorUtility.ToHtmlStringRGB(c));
            // Everybody includes this client, so the sender also runs RPC_Tint and holds the color
            // locally.
            m_nview.InvokeRPC(ZNetView.Everybody, "SolteDor_Tint", MannequinColor.ToVector(c));
        }
    }

    private void RPC_Tint(long sender, Vector3 v)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Only the owner writes the ZDO.
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(MannequinColor.ColorKey, v);
        m_held = MannequinColor.ToColor(v);
        // For 3 s the received color is shown, while the owner's write reaches this client's ZDO.
        m_holdUntil = Time.time + 3f;
        m_revision = uint.MaxValue;   // read again once the hold ends
        // With a preview active the hold is still recorded, and it shows once the preview is
        // cleared.
        if (m_preview == null) Refresh(force: true);
    }

    private void OnDestroy()
    {
        if (m_key != null) { WoodTint.Release(m_key); m_key = null; }
        if (m_maskKey != null) { PaintMask.Release(m_maskKey); m_maskKey = null; }
        DestroyInstances(m_layer);
        DestroyInstances(m_body);
    }

    private static void DestroyInstances(Renderer r)
    {
        if (r == null) return;
        foreach (Material m in r.sharedMaterials)
            if (m != null && m.name.EndsWith(" (Instance)", StringComparison.Ordinal)) UnityEngine.Object.Destroy(m);
    }
}
