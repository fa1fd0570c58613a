/*
 * A piece's own material: a copy of one of the game's materials with the piece's texture from the
 * assets folder, its tone and its metal and gloss settings.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor;

internal sealed class PieceLook
{
    /// <summary>
    /// The copy, named "soltedor_" plus name, or null when the base material isn't loaded.
    /// </summary>
    internal readonly Material? Material;

    /// <summary>
    /// Copies baseMaterial. The texture is Assets.Dir/name_d.png when that file exists; tone
    /// scales the colour; metal and gloss replace the base's values unless below zero; a bump map
    /// is put in only when given.
    /// </summary>
    internal PieceLook(string name, float tone = 1f, float metal = 0f, string baseMaterial = "ironchest", Texture2D? bump = null, float gloss = 0f)
    {
        Material? source = PrefabManager.Cache.GetPrefab<Material>(baseMaterial);
        if (!source) { return; }
        Material = new Material(source) { name = "soltedor_" + name };

        string path = Path.Combine(Assets.Dir, name + "_d.png");
        if (File.Exists(path))
        {
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, true) { name = name + "_d", wrapMode = TextureWrapMode.Repeat };
            if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) { Material.SetTexture("_MainTex", texture); }
        }
        Color color = Material.HasProperty("_Color") ? Material.GetColor("_Color") : Color.white;
        Material.SetColor("_Color", new Color(color.r * tone, color.g * tone, color.b * tone, color.a));
        if (metal >= 0f) { Material.SetFloat("_Metallic", metal); }
        if (gloss >= 0f) { Material.SetFloat("_Glossiness", gloss); }
        if (bump != null) { Material.SetTexture("_BumpMap", bump); }
    }
}
