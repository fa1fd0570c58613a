using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SolteDor;

/// <summary>
/// The mannequin's wood tint: recolored copies of the wood texture, one shared copy per color so
/// every mannequin showing one draws from the same texture.
/// </summary>
public static class WoodTint
{
    /// <summary>
    /// The wood's own color: the mean pixel of the wood texture once it was read, a fixed brown
    /// before that.
    /// </summary>
    public static Color NaturalColor
    {
        get
        {
            // Reading the wood texture sets s_natural as a side effect.
            if (s_natural == null && MannequinPieces.WoodTexture != null) Base(MannequinPieces.WoodTexture);
            // Until the wood is read, natural means this brown. A color stored against it may stop
            // counting as natural afterwards.
            return s_natural != null ? (Color)s_natural : new Color(92f / 255f, 69f / 255f, 42f / 255f, 1f);
        }
    }

    /// <summary>
    /// Whether a color is the natural wood, within one step per channel.
    /// </summary>
    public static bool IsNatural(Color c)
    {
        // Converting to Color32 rounds to bytes. With natural (92,69,42), (93,68,42) still counts
        // as natural.
        Color32 a = c, n = NaturalColor;
        return Mathf.Abs(a.r - n.r) <= 1 && Mathf.Abs(a.g - n.g) <= 1 && Mathf.Abs(a.b - n.b) <= 1;
    }

    private sealed class Entry
    {
        public Texture2D Texture;
        public int Refs;
    }

    private static UnityEngine.Color32[] s_work;
    private static Color32? s_natural;
    private static readonly Dictionary<int, Color32[]> s_base = [];
    private static readonly Dictionary<string, Entry> s_copies = [];

    /// <summary>
    /// One tinted copy, shared, with the key to release it by. For a mannequin staying on one color.
    /// </summary>
    public static Texture2D Acquire(Texture source, Color c, out string key)
    {
        Color32 c32 = c;
        // Alpha is not in the key, so colors that round to the same RGB bytes share one copy.
        key = source.GetInstanceID() + ":" + c32.r + "," + c32.g + "," + c32.b;
        if (s_copies.TryGetValue(key, out Entry e) && e.Texture != null)
        {
            e.Refs++;
            return e.Texture;
        }
        Texture2D t = Make(source, "SolteDor wood " + ColorUtility.ToHtmlStringRGB(c));
        if (t == null || !Fill(t, source, c32, false)) { key = null; return null; }
        s_copies[key] = new Entry { Texture = t, Refs = 1 };
        return t;
    }

    public static void Release(string key)
    {
        if (key == null || !s_copies.TryGetValue(key, out Entry e)) return;
        if (--e.Refs <= 0)
        {
            s_copies.Remove(key);
            if (e.Texture != null) UnityEngine.Object.Destroy(e.Texture);
        }
    }

    /// <summary>
    /// One readable copy per source, updated in place when the picked color changes.
    /// </summary>
    public static Texture2D Live(Texture source, Color c)
    {
        // Live copies are keyed per source without counting. They are shared by every display
        // mannequin and never released.
        int key = source.GetInstanceID();
        Color32 c32 = c;
        if (!s_live.TryGetValue(key, out Texture2D t) || t == null)
        {
            t = Make(source, "SolteDor wood (panel)");
            if (t == null) return null;
            s_live[key] = t;
            // A new texture has no fill yet, so the stale color is forgotten to force one.
            s_liveColor.Remove(key);
        }
        if (!s_liveColor.TryGetValue(key, out Color32 prev) || prev.r != c32.r || prev.g != c32.g || prev.b != c32.b)
        {
            // The copy stays readable so later colors can refill it.
            if (!Fill(t, source, c32, true)) return null;
            s_liveColor[key] = c32;
        }
        return t;
    }

    private static readonly Dictionary<int, Texture2D> s_live = [];
    private static readonly Dictionary<int, Color32> s_liveColor = [];

    /// <summary>
    /// An empty copy the same size as the source, with its wrap, filter and aniso settings.
    /// </summary>
    private static Texture2D Make(Texture source, string name)
    {
        // Base also caches the texels, so the Fill after this reads nothing again.
        if (Base(source) == null) return null;
        var t = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, false) { name = name, wrapMode = source.wrapMode };
        t.filterMode = source.filterMode;
        t.anisoLevel = source.anisoLevel;
        return t;
    }

    /// <summary>
    /// The copy's texels: each source texel's hue shifted by the color's hue against the natural
    /// wood, its saturation and value scaled by the same ratios, so the grain keeps its contrast.
    /// </summary>
    private static bool Fill(Texture2D texture, Texture source, Color32 c, bool readable)
    {
        Color32[] basePx = Base(source);
        if (basePx == null) return false;
        // One work buffer is reused for every fill and reallocated only when the texel count
        // changes.
        if (s_work == null || s_work.Length != basePx.Length) s_work = new Color32[basePx.Length];
        Color.RGBToHSV(NaturalColor, out float h0, out float s0, out float v0);
        Color.RGBToHSV(c, out float h1, out float s1, out float v1);
        // For example, natural value 0.36 and picked value 0.18 give vRatio 0.5, halving every
        // texel's value.
        float dh = h1 - h0, sRatio = s0 > 0.001f ? s1 / s0 : 0f, vRatio = v0 > 0.001f ? v1 / v0 : 0f;

        for (int i = 0; i < basePx.Length; i++)
        {
            Color32 p = basePx[i];
            Color.RGBToHSV(p, out float h, out float s, out float v);
            h += dh;
            // The hue wraps into [0,1): 0.9 + 0.2 = 1.1 becomes 0.1.
            h -= Mathf.Floor(h);
            s *= sRatio;
            // Otherwise sRatio 0 would turn every texel grey.
            if (s0 <= 0.001f) s = s1;   // the natural wood is grey, the color's saturation is taken as is
            v *= vRatio;
            Color32 q = (Color32)Color.HSVToRGB(h, Mathf.Clamp01(s), Mathf.Clamp01(v));
            // The source alpha is kept, so cut-outs in the wood stay cut out.
            q.a = p.a;
            s_work[i] = q;
        }
        texture.SetPixels32(s_work);
        // A copy that is never refilled gives up its CPU memory.
        texture.Apply(true, makeNoLongerReadable: !readable);
        return true;
    }

    /// <summary>
    /// The source's texels, read back once each through a readable full color copy.
    /// The source itself may be unreadable.
    /// </summary>
    private static Color32[] Base(Texture source)
    {
        int id = source.GetInstanceID();
        // A texture that failed earlier is cached as null and returns null here without a retry.
        if (s_base.TryGetValue(id, out Color32[] cached)) return cached;
        RenderTexture prev = RenderTexture.active;
        RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D tmp = null;
        try
        {
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            tmp = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
            tmp.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, recalculateMipMaps: false);
            tmp.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            cached = tmp.GetPixels32();
            s_base[id] = cached;
            // The mean color, only of the wood texture itself.
            if (source == MannequinPieces.WoodTexture && cached.Length > 0)
            {
                long r = 0, g = 0, b = 0;
                foreach (Color32 p in cached) { r += p.r; g += p.g; b += p.b; }
                // Each channel is the byte mean over all texels. The long sums cannot overflow for
                // any texture size Unity allows.
                s_natural = new Color32((byte)(r / cached.Length), (byte)(g / cached.Length), (byte)(b / cached.Length), 255);
                Plugin.Debug("Mannequin wood average #" + ColorUtility.ToHtmlStringRGB(s_natural.Value));
            }
            Plugin.Debug("Mannequin wood " + source.name + " read: " + source.width + "x" + source.height);
            return cached;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SolteDor] Mannequin wood texture not read, colors stay off: {e.Message}");
            s_base[id] = null;   // this texture is known bad, the copies never try again
            return null;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            if (tmp != null) UnityEngine.Object.Destroy(tmp);
        }
    }
}
