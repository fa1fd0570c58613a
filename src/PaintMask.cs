using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// The body's mask so only the clothes show: a white texture whose alpha is the larger of the worn
/// chest and legs alpha. One per pair of textures, shared between every mannequin wearing this pair,
/// dropped when the last lets go.
/// </summary>
public static class PaintMask
{
    private sealed class Entry
    {
        public Texture2D Texture;
        public int Refs;
    }

    private static readonly Dictionary<string, Entry> s_masks = [];

    /// <summary>
    /// The shared mask for these textures, keyed by the textures, with the key to release it by.
    /// Null when it could not be made, then the body keeps its own texture.
    /// </summary>
    public static Texture2D Acquire(Texture chest, Texture legs, out string key)
    {
        // The key uses instance IDs, with 0 for a missing texture. A chest with ID 123 and no legs
        // gives "123:0". Each pair of textures gets its own mask.
        key = (chest != null ? chest.GetInstanceID() : 0) + ":" + (legs != null ? legs.GetInstanceID() : 0);
        if (s_masks.TryGetValue(key, out Entry e) && e.Texture != null)
        {
            e.Refs++;
            return e.Texture;
        }
        Texture2D t = Make(chest, legs);
        if (t == null)
        {
            // Nothing is remembered, the next call tries again.
            key = null;
            return null;
        }
        s_masks[key] = new Entry { Texture = t, Refs = 1 };
        return t;
    }

    public static void Release(string key)
    {
        if (key == null || !s_masks.TryGetValue(key, out Entry e)) return;
        // At zero the entry goes and its texture is destroyed, so an acquired key must be released
        // exactly once.
        if (--e.Refs <= 0)
        {
            s_masks.Remove(key);
            if (e.Texture != null) UnityEngine.Object.Destroy(e.Texture);
        }
    }

    /// <summary>
    /// As big as the larger worn texture, at least 64 and at most 512.
    /// </summary>
    private static Texture2D Make(Texture chest, Texture legs)
    {
        // For example, a chest of 1024x512 and legs of 256 give 1024, which is cut to 512. A lone
        // 32x32 chest gives 64.
        int size = 64;
        if (chest != null) size = Mathf.Max(size, Mathf.Max(chest.width, chest.height));
        if (legs != null) size = Mathf.Max(size, Mathf.Max(legs.width, legs.height));
        size = Mathf.Min(size, 512);
        try
        {
            Color32[] a = ReadAlpha(chest, size);
            Color32[] b = ReadAlpha(legs, size);
            // Both reads were blitted to size x size, so index i is the same texel in a, b and px.
            Color32[] px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = 0;
                if (a != null && a[i].a > v) v = a[i].a;
                if (b != null && b[i].a > v) v = b[i].a;
                px[i] = new Color32(255, 255, 255, v);
            }
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, false) { name = "SolteDor paint mask" };
            t.SetPixels32(px);
            // The mask is never written again, so its CPU copy can go.
            t.Apply(true, true);   // mips updated, then no longer readable
            return t;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SolteDor] Mannequin paint mask not made: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Every pixel at size x size, read back through a GPU copy so unreadable textures work too.
    /// </summary>
    private static Color32[] ReadAlpha(Texture source, int size)
    {
        if (source == null) return null;
        RenderTexture prev = RenderTexture.active;
        // The blit scales any source to size x size.
        RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var tmp = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
        try
        {
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            tmp.ReadPixels(new Rect(0, 0, size, size), 0, 0, recalculateMipMaps: false);
            tmp.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tmp.GetPixels32();
        }
        finally
        {
            // These run even when reading fails, so the active target is restored and no temporary
            // is leaked.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            UnityEngine.Object.Destroy(tmp);
        }
    }
}
