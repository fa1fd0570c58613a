using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor;

internal static class HangPieces {
  #region Kinds

  /// <summary>
  /// These kind numbers are stored in Hanging.m_kind, and the lantern switch below matches the
  /// three lantern kinds to them.
  /// </summary>
  internal const int Lantern = 0, Fish = 1, Herbs = 2, Bunting = 3, Rope = 4,
      LanternHooded = 5, LanternDeepNorth = 6, Brazier = 9;

  private const float Chain = 0.16f; // the chain between the nail and the lantern

  private static Material[] s_plain, s_cloth; // flag materials

  #endregion

  #region Flags

  // Bunting looks: plain colours over a banner's weave, or the game's banner cloths, each
  // with or without runes.
  internal const int Looks = 20;
  /// <summary>
  /// There is one column per Futhark rune plus a last blank column. Column 24 is the cloth without
  /// a rune, which BuntingMesh picks when a look has no runes.
  /// </summary>
  const int SheetColumns = 25;

  // A look's name for the hammer.
  internal static string LookName(int look) {
    Look(look, out bool cloth, out bool runes, out int colour);
    return (cloth ? "banner cloth" : colour >= 0 ? ColourNames[colour]
      : "many colours") + (runes ? ", runes" : "");
  }

  // The names the hammer shows, one per look.
  internal static Dictionary<string, string> LookTranslations() {
    var t = new Dictionary<string, string>();
    for (int look = 0; look < Looks; look++) t["soltedor_flags_" + look] =
      "Flags: " + LookName(look);
    return t;
  }
  const int FlagCell = 64;

  // The flag materials for a look: the cloth sheet or the plain one.
  internal static Material[] BuntingMaterials(int look) {
    Look(look, out bool cloth, out _, out _);
    return cloth ? s_cloth : s_plain;
  }

  internal const float FlagSpacing = .34f, FlagHalf = .12f, FlagLength = .3f; // metres
  internal const float RuneHalf = .055f;
  internal const float RuneDepth = 0.095f;
  // What a look is: cloth for 1 and 3; runes below 2 and from 4 to 11; one colour from 4 on,
  // else many.
  static void Look(int look, out bool cloth,
      out bool runes, out int colour) {
    // Any look outside 0 to 19 is read as look 0. An unknown stored look therefore still draws
    // plain many-coloured flags with runes.
    if (look < 0 || look >= Looks) look = 0;
    cloth = look == 1 || look == 3;
    runes = look < 2 || look >= 4 && look < 12;
    // Looks 4 to 11 and 12 to 19 both map onto the eight palette rows. For example, look 6 is blue
    // with runes and look 13 is yellow without.
    colour = look >= 12 ? look - 12 : look >= 4 ? look - 4 : -1;
  }

  #endregion

  #region Pieces

  // Register the pieces; the flag sheets first, for the bunting's icon.
  internal static void Create() {
    // Headless, no sheets are made. s_plain and s_cloth stay null, BuntingMaterials returns null
    // and the bunting gets no icon.
    if (!GUIManager.IsHeadless()) Flags();
    AddSpot("SolteDor_HangLantern", "piece_soltedor_hang_lantern", Lantern, "forge",
      new[] { new RequirementConfig("Bronze", 1, 0), new RequirementConfig("Resin", 2, 0) });
    AddCopied("SolteDor_HangLanternHooded", "piece_soltedor_hang_lantern_hooded",
      LanternHooded, "piece_hoodedlantern");
    AddSpot("SolteDor_HangLanternDeepNorth", "piece_soltedor_hang_lantern_deepnorth",
      LanternDeepNorth, "forge",
      new[] { new RequirementConfig("Lantern_DN", 1, 0), new RequirementConfig("Chain", 1, 0) });
    AddBrazier();
    AddSpot("SolteDor_HangHerbs", "piece_soltedor_hang_herbs", Herbs, "piece_workbench",
      new[] { new RequirementConfig("Thistle", 1, 0), new RequirementConfig("Dandelion", 2, 0) });
    AddSpot("SolteDor_HangBunting", "piece_soltedor_bunting", Bunting,
      "piece_workbench", new[] { new RequirementConfig("LeatherScraps", 2, 0),
      new RequirementConfig("Raspberry", 2, 0) });
  }

  // A game piece's cost, from its own prefab, and its crafting station.
  static RequirementConfig[] GameCost(string piece, out string station) {
    station = null;
    Piece p = PrefabManager.Instance.GetPrefab(piece)?.GetComponent<Piece>();
    if (!p || p.m_resources == null || p.m_resources.Length == 0) return null;
    station = p.m_craftingStation ? p.m_craftingStation.name : null;
    // Entries without an item are dropped.
    return p.m_resources.Where(r => r.m_resItem)
      .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, 0)).ToArray();
  }

  // A cost as text, for the log.
  static string CostText(RequirementConfig[] cost) =>
    string.Join(", ", cost.Select(r => r.Item + " x" + r.Amount));

  // A hook with a game piece's cost, or bronze and resin at the forge when none is found.
  static void AddCopied(string name, string token, int kind, string piece) {
    RequirementConfig[] cost = GameCost(piece, out string station);
    if (cost == null || cost.Length == 0) {
      cost = new[] { new RequirementConfig("Bronze", 1, 0), new RequirementConfig("Resin", 2, 0) };
      station = "forge";
      Debug.LogWarning("[SolteDor] No game cost found for " + piece + "; " + name +
        " costs " + CostText(cost) + ".");
    }
    // An empty station name falls back to the forge.
    AddSpot(name, token, kind, string.IsNullOrEmpty(station) ? "forge" : station, cost);
  }

  // The flag sheets: the plain colours over a banner's weave and the game's banner cloths,
  // each with the bundled rune drawings; materials of the banners' own.
  static void Flags() {
    // The banners' cloth materials, in ClothOrder.
    var mats = new List<Material>();
    foreach (int model in ClothOrder) {
      Material material = PrefabManager.Instance.GetPrefab("piece_banner" + model.ToString("00"))
        ?.transform.Find("default")?.GetComponent<MeshRenderer>()?.sharedMaterial;
      if (material) mats.Add(material);
    }
    // Every cloth is needed. Sheet rows and ClothDark are indexed by position in ClothOrder, so a
    // gap would shift the rest.
    if (mats.Count != ClothOrder.Length) {
      Debug.LogWarning("[SolteDor] Banner cloth missing (" + mats.Count + " of " +
        ClothOrder.Length + "); no bunting.");
      return;
    }
    Texture2D[] runes = LoadRunes();
    if (runes == null) return;
    var pictures = new List<Picture>();
    foreach (Material material in mats) {
      Texture source = material.GetTexture("_MainTex");
      Picture picture = source ? Read(source) : null;
      if (picture == null) {
        Debug.LogWarning("[SolteDor] Banner picture of " + material.name + " not read; no bunting.");
        return;
      }
      pictures.Add(picture);
    }
    // The weave comes from the third cloth in ClothOrder, banner 02. The logged cloth colour and
    // kept count come from this call.
    Picture weave = Weave(pictures[2], out Color main, out int kept);
    Texture2D plain = Sheet("soltedor_flags_plain", SheetColumns, Palette.Length, FlagCell,
      SheetColumns * Palette.Length, (cell, s, t) => {
      int colour = cell / SheetColumns, style = cell % SheetColumns;
      // The colour darkened and lightened by the weave.
      Color c = Palette[colour];
      // Only part of the strip's height, from .2 to .7, is used, stretched over the flag cell.
      float v = weave.Sample(s, 0.2f + t * 0.5f).r;
      Color glow = new Color(c.r * v, c.g * v, c.b * v, 1f);
      return style >= Futhark.Length ? glow
        : Rune(glow, runes[style], Luminance(Palette[colour]) < .45f, s, t);
    });
    Texture2D cloth = Sheet("soltedor_flags_cloth", SheetColumns, ClothOrder.Length,
      FlagCell, SheetColumns * ClothOrder.Length, (cell, s, t) => {
      int colour = cell / SheetColumns, style = cell % SheetColumns;
      // The banner's cloth strip, reaching furthest in at the flag's middle.
      float half = .057f + (1 - Mathf.Abs(2 * s - 1)) * .189f, top = .46f + t * .46f;
      Color v = pictures[colour].Sample(half, top);
      v.a = 1;
      return style >= Futhark.Length ? v
        : Rune(v, runes[style], ClothDark[colour], s, t);
    });
    // The runes are destroyed only after both sheets are painted, since the paint callbacks read
    // them.
    foreach (Texture2D rune in runes) UnityEngine.Object.Destroy(rune);
    s_plain = new[] { FlagMaterial(mats[0], plain) };
    s_cloth = new[] { FlagMaterial(mats[0], cloth) };
    Plugin.Debug("Bunting: plain sheet " + plain.width + "x" + plain.height +
      " (weave from " + mats[2].name + ", cloth colour #" + ColorUtility.ToHtmlStringRGB(main) + ", " +
      kept + " cloth pixels of " + weave.Count +
      "), cloth sheet " + cloth.width + "x" + cloth.height + " (" + mats.Count +
      " banners), runes " + runes.Length + ", shader " + mats[0].shader.name);
  }

  // A copy of a game material with the sheet in and no normal map.
  static Material FlagMaterial(Material template, Texture2D sheet) {
    var m = new Material(template) { name = sheet.name };
    m.SetTexture("_MainTex", sheet);
    if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
    // The colour is set to white so the template's tint doesn't colour the sheet.
    m.SetColor("_Color", Color.white);
    return m;
  }

  // A texture's pixels, read back through a temporary render texture.
  static Picture Read(Texture source) {
    RenderTexture old = RenderTexture.active;
    RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0,
      RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
    Texture2D scratch = null;
    try {
      // Blitting copies through the GPU, so the source texture needn't be readable on the CPU.
      Graphics.Blit(source, target);
      RenderTexture.active = target;
      scratch = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
      scratch.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
      scratch.Apply(false, false);
      return new Picture {
        Width = source.width, Height = source.height, Pixels = scratch.GetPixels()
      };
    } catch (Exception e) {
      Debug.LogWarning("[SolteDor] Couldn't read " + source.name + ": " + e.Message);
      return null;
    } finally {
      // This restores the caller's active render texture and frees the temporaries on success and
      // failure alike.
      RenderTexture.active = old;
      RenderTexture.ReleaseTemporary(target);
      if (scratch) UnityEngine.Object.Destroy(scratch);
    }
  }

  // The weave: the banner's left strip, its most common colour taken as the cloth, each
  // pixel's brightness against the cloth's mean; charge pixels take the nearest cloth pixel's.
  static Picture Weave(Picture banner, out Color main, out int kept) {
    // The strip spans 6% to 24.5% of the width and 5% to 95% of the height. For a 512 wide banner
    // that is columns 31 to 125, 94 wide. A strip with no pixels leaves counts empty, and First
    // throws.
    int left = Mathf.RoundToInt(6 / 100f * banner.Width),
      right = Mathf.RoundToInt(245 / 1000f * banner.Width),
      bottom = Mathf.RoundToInt(5 / 100f * banner.Height),
      top = Mathf.RoundToInt(95 / 100f * banner.Height),
      w = right - left, h = top - bottom;
    var counts = new Dictionary<int, int>();
    for (int y = bottom; y < top; y++) for (int x = left; x < right; x++) {
      Color c = banner.Pixels[y * banner.Width + x];
      // Each channel is rounded to eight levels and packed into nine bits, giving 0 to 511.
      // Example: pure red (1, 0, 0) gives 7 * 64 = 448.
      int key = Mathf.RoundToInt(c.r * 7) * 64 + Mathf.RoundToInt(c.g * 7) * 8 +
        Mathf.RoundToInt(c.b * 7);
      counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
    }
    int most = counts.OrderByDescending(p => p.Value).First().Key;
    // This unpacks the most common key, so 448 gives 7/7, 0, 0.
    main = new Color(most / 64 / 7f, most / 8 % 8 / 7f, most % 8 / 7f);
    var brightness = new float[w * h];
    var on = new bool[w * h];
    float sum = 0;
    kept = 0;
    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
      Color c = banner.Pixels[(bottom + y) * banner.Width + left + x];
      float distance = Mathf.Abs(c.r - main.r) + Mathf.Abs(c.g - main.g) + Mathf.Abs(c.b - main.b);
      int i = y * w + x;
      brightness[i] = .299f * c.r + .587f * c.g + .114f * c.b;
      // A cloth pixel is opaque and within .45 of the main colour, summing the three channel
      // differences. Everything else counts as a charge.
      on[i] = c.a > .5f && distance < .45f;
      if (on[i]) { sum += brightness[i]; kept++; }
    }
    // With no cloth pixel the mean is 1. No pixel is then on, and the whole weave comes out flat
    // at 1.
    float mean = kept > 0 ? sum / kept : 1;
    var px = new Color[w * h];
    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
      int i = y * w + x;
      // i moves to the first cloth pixel found, which ends the loop; at equal distance the left
      // one wins. A row with no cloth pixel keeps v at 1.
      for (int d = 1; !on[i] && d < w; d++) { // the nearest cloth pixel, left then right
        if (x - d >= 0 && on[y * w + x - d]) i = y * w + x - d;
        else if (x + d < w && on[y * w + x + d]) i = y * w + x + d;
      }
      // Brightness is taken relative to the cloth's mean and held to 0.7 to 1.3, so the weave
      // shades the colour without losing it.
      float v = on[i] && mean > 0 ? Mathf.Clamp(brightness[i] / mean, .7f, 1.3f) : 1;
      px[y * w + x] = new Color(v, v, v, 1);
    }
    return new Picture { Width = w, Height = h, Pixels = px };
  }

  sealed class Picture {
    internal int Width, Height;
    internal Color[] Pixels;
    internal int Count => Pixels.Length;
    // A bilinear sample at (u, v), v from the bottom; u and v wrap, the edges clamp.
    internal Color Sample(float u, float v) {
      // The half-texel shift lines samples up with texel centres. For Width 4 and u = .5, fx = 1.5
      // blends texels 1 and 2 equally.
      float fx = Mathf.Repeat(u, 1) * Width - .5f, fy = Mathf.Repeat(v, 1) * Height - .5f;
      int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
      float cx = fx - x, cy = fy - y;
      Color a = At(x, y), b = At(x + 1, y), c = At(x, y + 1), d = At(x + 1, y + 1);
      return Color.Lerp(Color.Lerp(a, b, cx), Color.Lerp(c, d, cx), cy);
    }
    Color At(int x, int y) {
      x = Mathf.Clamp(x, 0, Width - 1);
      y = Mathf.Clamp(y, 0, Height - 1);
      return Pixels[y * Width + x];
    }
  }

  // A sheet: columns by rows of cells, the first cell at the top left, each painted at its
  // cell coordinates; with mips.
  static Texture2D Sheet(string name, int columns, int rows, int cellSize, int cells,
      Func<int, float, float, Color> paint) {
    var sheet = new Texture2D(columns * cellSize, rows * cellSize, TextureFormat.RGBA32, true, false) {
      name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
    };
    Color[] px = new Color[sheet.width * sheet.height];
    for (int c = 0; c < cells; c++) {
      // Texture rows start at the bottom, so rows are flipped to put cell 0 at the top left.
      // Example: with 25 columns and 8 rows, cell 26 sits at x0 = 64, row 6, y0 = 384.
      int x0 = (c % columns) * cellSize, row = rows - 1 - c / columns, y0 = row * cellSize;
      for (int y = 0; y < cellSize; y++)
        for (int x = 0; x < cellSize; x++)
          px[(y0 + y) * sheet.width + x0 + x] =
            paint(c, (x + .5f) / cellSize, (y + .5f) / cellSize);
    }
    sheet.SetPixels(px);
    // Mips are built before compressing. The last Apply also drops the CPU copy, so the sheet
    // can't be painted again after this.
    sheet.Apply(true);
    sheet.Compress(true);
    sheet.Apply(true, true);
    return sheet;
  }

  // A rune over a cloth pixel: light on dark cloth, dark on light.
  static Color Rune(Color cloth, Texture2D rune, bool darkCloth, float s, float t) {
    // This is the rune's box on the flag: s from about .271 to .729 and t from .5 to about .867,
    // mapped onto the drawing's 0 to 1. Outside it the cloth is returned unchanged.
    float u = (s - .2708333f) / .45833334f, v = (t - .5f) / .36666664f;
    if (u < 0 || u > 1 || v < 0 || v > 1) return cloth;
    // Only the drawing's alpha is used, as the strength of the mark.
    float mark = rune.GetPixelBilinear(u, v).a;
    return Color.Lerp(cloth, darkCloth ? RuneLightColor : RuneDarkColor, mark);
  }

  // The bundled rune drawings, or null when one is missing.
  static Texture2D[] LoadRunes() {
    Assembly mod = typeof(HangPieces).Assembly;
    var runes = new Texture2D[Futhark.Length];
    for (int i = 0; i < Futhark.Length; i++) {
      using Stream stream = mod.GetManifestResourceStream("SolteDor.runes.elder_" + Futhark[i] + ".png");
      // A missing drawing stops the loop. Its slot and the later ones stay null and are caught
      // below.
      if (stream == null) break;
      var buffer = new byte[stream.Length];
      stream.Read(buffer, 0, buffer.Length);
      // This is a placeholder size; LoadImage replaces it with the image's own.
      var rune = new Texture2D(2, 2, TextureFormat.RGBA32, false);
      if (ImageConversion.LoadImage(rune, buffer)) runes[i] = rune;
    }
    if (runes.Any(x => x == null)) {
      Debug.LogWarning("[SolteDor] Rune drawings missing; no bunting.");
      return null;
    }
    return runes;
  }

  // The flags along a curve: two triangles per flag, evenly spaced and centred, each with
  // its cell of the look's sheet.
  internal static Mesh BuntingMesh(List<Vector3> curve, int look,
      out int flags) { // flag count
    const float Spacing = FlagSpacing, Half = FlagHalf, Length = FlagLength;
    var fine = Swag.Resample(curve, .01f);
    float range = 0;
    for (int i = 1; i < fine.Count; i++) range += Vector3.Distance(fine[i - 1], fine[i]);
    // The resampled points are taken as evenly spaced, and At divides arc length by this step to
    // find a point's index. The curve needs at least two points.
    float step = range / (fine.Count - 1);
    // There is always at least one flag. The .24 is two flag halves, so the end flags' corners
    // stay on the curve. Example: 1 m of curve gives floor(.76 / .34) + 1 = 3 flags.
    flags = Mathf.Max(1, Mathf.FloorToInt((range - .24f) / Spacing) + 1);
    // The leftover length is split between both ends. For 1 m and 3 flags, the first centre sits
    // at (1 - .68) / 2 = .16 m.
    float first = (range - (flags - 1) * Spacing) / 2;
    Look(look, out bool cloth, out bool runes, out int colour);
    int columns = SheetColumns, rows = cloth ? ClothOrder.Length : Palette.Length;
    float dx = 1f / columns, dy = 1f / rows, nudge = .5f / (columns * FlagCell), nudgeV = .5f / (rows * FlagCell);
    var verts = new List<Vector3>();
    var norms = new List<Vector3>();
    var uvs = new List<Vector2>();
    var tris = new List<int>();
    for (int f = 0; f < flags; f++) {
      float s = first + f * Spacing;
      Vector3 left = At(fine, step, s - Half), mid = At(fine, step, s), right = At(fine, step, s + Half);
      Vector3 tip = mid + Vector3.down * Length;
      // The normal is perpendicular to the flag's span and to straight down.
      Vector3 normal = Vector3.Cross(right - left, Vector3.down).normalized;
      int pick = (cloth ? f % ClothOrder.Length : colour >= 0 ? colour : f % Palette.Length)
        * columns + (runes ? f % Futhark.Length : Futhark.Length);
      // Sheet puts cell 0 in the top row, so v counts down from 1. The half-texel nudges, .5 / (25
      // * 64) = .0003125 across and .5 / (rows * 64) down, keep bilinear filtering from pulling in
      // the neighbouring cell. Example: a cloth look with runes draws flag 13 from cell 2 * 25 +
      // 13 = 63, so u starts at 13/25 and v runs from 1 - 2/11 down to 1 - 3/11.
      float u0 = (pick % columns) * dx + nudge, u1 = (pick % columns + 1) * dx - nudge,
        v0 = 1 - (pick / columns) * dy - nudgeV, v1 = 1 - (pick / columns + 1) * dy + nudgeV;
      int b = verts.Count;
      verts.Add(left); verts.Add(mid); verts.Add(right); verts.Add(tip);
      for (int i = 0; i < 4; i++) norms.Add(normal);
      uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2((u0 + u1) / 2, v0)); uvs.Add(new Vector2(u1, v0)); uvs.Add(new Vector2((u0 + u1) / 2, v1));
      // The triangles are left, middle, tip and middle, right, tip: the flag is two triangles
      // meeting on the centre line.
      tris.Add(b); tris.Add(b + 1); tris.Add(b + 3); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
    }
    var mesh = new Mesh { name = "soltedor_bunting" };
    mesh.SetVertices(verts);
    mesh.SetNormals(norms);
    mesh.SetUVs(0, uvs);
    mesh.SetTriangles(tris, 0);
    mesh.RecalculateBounds();
    mesh.RecalculateTangents();
    return mesh;
  }

  static float Luminance(Color32 c) => (.299f * c.r + .587f * c.g + .114f * c.b) / 255;
  // A point of a resampled curve at arc length s.
  static Vector3 At(List<Vector3> fine, float step, float s) {
    float i = Mathf.Clamp(s / step, 0, fine.Count - 1);
    // Capping at Count - 2 keeps a + 1 inside the list. At the far end the blend weight becomes 1
    // and the last point is returned.
    int a = Mathf.Min(Mathf.FloorToInt(i), fine.Count - 2);
    return Vector3.Lerp(fine[a], fine[a + 1], i - a);
  }

  // A custom piece hanging from a nail: wood_pole stripped of its children and of every
  // component but the transform, net view, piece and wear, with the kind's visual, the
  // hanging and steady behaviours and an icon.
  static void AddSpot(string name, string token, int kind, string station,
      RequirementConfig[] cost, Sprite borrowedIcon = null, bool menu = true) {
    var config = new PieceConfig {
      Name = "$" + token, Description = "$" + token + "_description",
      PieceTable = "Hammer", Category = "Furniture", CraftingStation = station, Requirements = cost
    };
    var piece = new CustomPiece(name, "wood_pole", config);
    GameObject prefab = piece.PiecePrefab;
    if (!prefab) { Debug.LogWarning("[SolteDor] wood_pole not found; no " + name + "."); return; }
    // The children are copied into a list before destroying, so the loop doesn't walk a changing
    // hierarchy.
    foreach (Transform child in prefab.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(child.gameObject);
    // Only Transform, ZNetView, Piece and WearNTear survive. The visual, collider, Steady and
    // Hanging are added afresh.
    foreach (Component c in prefab.GetComponents<Component>())
      if (c is not (Transform or ZNetView or Piece or WearNTear))
        UnityEngine.Object.DestroyImmediate(c);
    Piece placement = prefab.GetComponent<Piece>();
    placement.m_canRotate = false;
    placement.m_clipEverything = true;
    placement.m_noClipping = false;
    placement.m_groundPiece = false;
    placement.m_groundOnly = false;
    WearNTear wear = prefab.GetComponent<WearNTear>();
    if (wear) {
      NoWear(wear);
      wear.m_new = null;
      wear.m_worn = null;
      wear.m_broken = null;
      wear.m_fragmentRoots = null;
      wear.m_autoCreateFragments = false;
      // Wood is used for the herb and cloth kinds, iron for the rest.
      wear.m_materialType = kind == Herbs || kind == Bunting || kind == Fish || kind == Rope
        ? WearNTear.MaterialType.Wood
        : WearNTear.MaterialType.Iron;
    }
    prefab.AddComponent<Steady>();
    Hanging hanging = prefab.AddComponent<Hanging>();
    hanging.m_kind = kind;
    Sprite icon = borrowedIcon;
    if (!GUIManager.IsHeadless()) {
      if (!hanging.IsString) {
        GameObject visual = SpotVisual(prefab, kind);
        if (visual && menu)
          icon = PieceIcons.FromRenderers(name, visual,
            Quaternion.Euler(10, kind == Herbs || kind == Fish ? 60 : 30, 0)) ?? icon;
      } else if (kind == Bunting) icon = BuntingIcon(name) ?? icon;
    }
    if (icon) placement.m_icon = icon;
    if (menu) PieceManager.Instance.AddPiece(piece);
    else PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
    Plugin.Debug("Hanging piece " + name + " (kind " + kind + ", " + CostText(cost) +
      " at " + station + ", icon " + (icon != null) + (menu ? "" : ", not in the hammer") + ")");
  }

  // No support or roof wear, and no support given.
  static void NoWear(WearNTear wear) {
    wear.m_noSupportWear = false;
    wear.m_noRoofWear = false;
    wear.m_supports = false;
  }

  // The hanging visual, its loose renderers in one LOD group, and a non-solid box collider
  // around it for hovering.
  static GameObject SpotVisual(GameObject prefab, int kind) {
    var visual = new GameObject("visual");
    visual.transform.SetParent(prefab.transform, false);
    var renderers = new List<Renderer>();
    Vector3 center, size;
    if (kind == Herbs) {
      HerbsVisual(visual, renderers);
      center = new Vector3(0, -.28f, 0); size = new Vector3(.35f, .5f, .35f);
    } else {
      float depth = LanternVisual(visual, kind, renderers);
      // depth is below zero, so the box spans from the nail down to it.
      center = new Vector3(0, depth / 2, 0); size = new Vector3(.4f, -depth, .4f);
    }
    // Null entries come from MeshPart skipping missing meshes. Renderers already under a LODGroup
    // of a copied game part are left to that group.
    renderers.RemoveAll(r => r == null || r.GetComponentInParent<LODGroup>(true));
    if (renderers.Count > 0) {
      var group = visual.AddComponent<LODGroup>();
      // There is one LOD level, culled once the visual is under 0.8% of screen height.
      group.SetLODs(new[] { new LOD(.008f, renderers.ToArray()) });
      group.RecalculateBounds();
    }
    var col = new GameObject("collider") { layer = LayerMask.NameToLayer("piece_nonsolid") };
    col.transform.SetParent(prefab.transform, false);
    col.transform.localPosition = center;
    col.AddComponent<BoxCollider>().size = size;
    return visual;
  }

  // The lantern kinds' body under a short chain; returns the lantern's offset below the nail.
  static float LanternVisual(GameObject visual, int kind,
      List<Renderer> renderers) { // into the LOD
    if (SwagPieces.LinkMetal[1]) renderers.Add(MeshPart(visual, "chain",
      Swag.LinkMesh(new List<Vector3> { Vector3.zero, new Vector3(0, -Chain, 0) }, false),
      SwagPieces.LinkMetal[1], Vector3.zero, Quaternion.identity, Vector3.one));
    var piece = new GameObject("lantern");
    piece.transform.SetParent(visual.transform, false);
    // This is the lantern's scale; the Deep North lantern keeps its own size.
    float scale = .85f;
    Light vanillaLight = null;
    switch (kind) {
      case Lantern: { // the game's lantern body in the dvergr lantern's material, with that lantern's light and flare
        GameObject source = PrefabManager.Instance.GetPrefab("Lantern");
        MeshFilter body = source ? source.transform.Find("default")?.GetComponent<MeshFilter>() : null;
        Material cage = PrefabManager.Cache.GetPrefab<Material>("DvergrTownLantern_mat");
        if (body && cage)
          MeshPart(piece, "body", body.sharedMesh, cage, Vector3.zero, Quaternion.identity, Vector3.one);
        GameObject lamp = Copy("piece_dvergr_lantern", "New/Point Light", piece.transform);
        if (lamp) lamp.transform.localPosition = new Vector3(0, .253f, 0);
        GameObject flare = Copy("piece_dvergr_lantern", "New/flare", piece.transform);
        if (flare) flare.transform.localPosition = new Vector3(0, .223f, 0);
        vanillaLight = lamp ? lamp.GetComponent<Light>() : null;
        break;
      }
      case LanternHooded: { // the game's hooded lantern without its colliders and point light; its spot
        // light tilted and kept.
        GameObject source = Copy("piece_hoodedlantern", "default", piece.transform);
        if (source) {
          foreach (Collider c in source.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
          source.transform.localRotation = Quaternion.Euler(0, 90, 0);
          Transform pointLight = source.transform.Find("Point Light");
          if (pointLight) UnityEngine.Object.DestroyImmediate(pointLight.gameObject);
          Transform spot = source.transform.Find("Spot Light");
          if (spot) {
            spot.localRotation = Quaternion.Euler(30, 0, 0);
            vanillaLight = spot.GetComponent<Light>();
          }
        }
        break;
      }
      case LanternDeepNorth: { // Deep North's lantern: the game's Lantern_DN model without its sound, its
        // light and flare switched on.
        scale = 1;
        GameObject source = Copy("Lantern_DN", "attach_back/default", piece.transform);
        if (source) {
          Transform idle = source.transform.Find("SFX");
          if (idle) UnityEngine.Object.DestroyImmediate(idle.gameObject);
          vanillaLight = source.GetComponentInChildren<Light>(true);
          if (vanillaLight) vanillaLight.gameObject.SetActive(true);
          Transform flare = source.transform.Find("flare");
          if (flare) flare.gameObject.SetActive(true);
        }
        break;
      }
    }
    foreach (MeshRenderer r in piece.GetComponentsInChildren<MeshRenderer>(true))
      renderers.Add(r);
    // top is measured at scale 1, before the scale below, hence top * scale. Example: top .3 and scale
    // .85 put the body at -.16 - .255 = -.415, its top meeting the chain's end.
    float top = TopOf(piece.transform);
    piece.transform.localScale = Vector3.one * scale;
    piece.transform.localPosition = new Vector3(0, -Chain - top * scale, 0);
    float depth = -Chain - top * scale;
    int lightCount = piece.GetComponentsInChildren<Light>(true).Length;
    if (vanillaLight) EnsureLightLod(vanillaLight);
    Plugin.Debug("Lantern kind " + kind + ": top " + top.ToString("0.000") + ", scale " + scale +
      ", lights " + lightCount + (vanillaLight
        ? ", light " + vanillaLight.type + " range " + vanillaLight.range + " intensity " +
          vanillaLight.intensity + " shadows " + vanillaLight.shadows + ", components " +
          string.Join(", ", vanillaLight.GetComponents<Component>().Select(x => x.GetType().Name))
        : ", no light"));
    if (!vanillaLight) Debug.LogWarning("[SolteDor] Hanging lantern kind " + kind +
      ": the game's lantern or its light wasn't found.");
    return depth;
  }

  // A LightLod on a light without one.
  static void EnsureLightLod(Light light) {
    if (light.GetComponent<LightLod>()) return;
    var lod = light.gameObject.AddComponent<LightLod>();
    lod.m_lightLod = true;
    // The light is switched off beyond 40 and its shadows beyond 20, shadows only if the light
    // casts them.
    lod.m_lightDistance = 40;
    lod.m_shadowLod = light.shadows != LightShadows.None;
    lod.m_shadowDistance = 20;
  }

  // The highest mesh bounds corner in the root's space, tilted or scaled parts included;
  // .6 without meshes.
  static float TopOf(Transform root) {
    float top = 0;
    bool any = false;
    // Corners go into the root's own space, so the root's transform doesn't count but its
    // children's tilt and scale do.
    Matrix4x4 toRoot = root.worldToLocalMatrix;
    foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true)) {
      if (!f.sharedMesh) continue;
      Bounds b = f.sharedMesh.bounds;
      Matrix4x4 m = toRoot * f.transform.localToWorldMatrix;
      for (int i = 0; i < 8; i++) {
        Vector3 corner = b.center + Vector3.Scale(b.extents,
          new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        float y = m.MultiplyPoint3x4(corner).y;
        // The first corner sets top even when it is below zero.
        if (!any || y > top) top = y;
        any = true;
      }
    }
    return any ? top : .6f;
  }

  // A copy of a prefab's child at the parent's origin, or null with a warning.
  static GameObject Copy(string prefab, string path, Transform parent) {
    GameObject o = PrefabManager.Instance.GetPrefab(prefab);
    Transform child = o ? o.transform.Find(path) : null;
    if (!child) {
      Debug.LogWarning("[SolteDor] " + prefab + "/" + path + " not found.");
      return null;
    }
    // The copy is reset after instantiating, so the part sits at the parent's origin whatever its
    // place in the game prefab.
    var copy = UnityEngine.Object.Instantiate(child.gameObject, parent, false);
    copy.name = child.name;
    copy.transform.localPosition = Vector3.zero;
    copy.transform.localRotation = Quaternion.identity;
    copy.transform.localScale = Vector3.one;
    return copy;
  }

  // The herbs' body: a cord down to the knot, three thistles upside down spread 120 degrees
  // under it, two dandelions, each copy tilted off its axis.
  static void HerbsVisual(
      GameObject visual, List<Renderer> renderers) { // into the LOD
    if (SwagPieces.Rope) renderers.Add(MeshPart(visual, "cord",
      Swag.Tube(new List<Vector3> { new Vector3(0, .01f, 0), new Vector3(0, -.08f, 0) },
        6, false, .008f), SwagPieces.Rope, Vector3.zero, Quaternion.identity, Vector3.one));
    MeshRenderer thistle = PlantRenderer("Thistle"), bloom = PlantRenderer("Pickable_Dandelion");
    if (thistle) {
      Mesh mesh = thistle.GetComponent<MeshFilter>().sharedMesh;
      for (int i = 0; i < 3; i++) {
        // Read right to left: each thistle is flipped upside down, tilted 12 degrees, then turned
        // to 20, 140 and 260 degrees around the cord.
        Quaternion rotation = Quaternion.AngleAxis(i * 120 + 20, Vector3.up) *
          Quaternion.AngleAxis(12, Vector3.right) * Quaternion.Euler(0, 0, 180);
        renderers.Add(MeshPart(visual, "thistle",
          mesh, thistle.sharedMaterial,
          new Vector3(0, -.05f, 0), rotation, Vector3.one * .14f));
      }
    }
    if (bloom) {
      Mesh mesh = bloom.GetComponent<MeshFilter>().sharedMesh;
      for (int i = 0; i < 2; i++) {
        // The dandelions are turned to 80 and 260 degrees.
        Quaternion rotation = Quaternion.AngleAxis(i * 180 + 80, Vector3.up) *
          Quaternion.AngleAxis(8, Vector3.right) * Quaternion.Euler(0, 0, 180);
        renderers.Add(MeshPart(visual, "dandelion",
          mesh, bloom.sharedMaterial,
          new Vector3(0, -.05f, 0), rotation, new Vector3(.45f, .7f, .45f)));
      }
    }
    if (!thistle || !bloom) Debug.LogWarning("[SolteDor] Herb models missing: thistle " +
      (thistle != null) + ", dandelion " + (bloom != null) + ".");
  }

  static MeshRenderer PlantRenderer(string prefab) {
    GameObject o = PrefabManager.Instance.GetPrefab(prefab);
    return o
      ? o.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.GetComponent<MeshFilter>())
      : null;
  }

  // A render-only mesh child; the mesh and its material the caller's, left shared.
  internal static Renderer MeshPart(GameObject parent, string name, Mesh mesh, Material material,
      Vector3 position, Quaternion rotation, Vector3 scale) {
    // A null mesh gives a null renderer, which the LOD lists drop later.
    if (!mesh) return null;
    var part = new GameObject(name) { layer = parent.layer };
    part.transform.SetParent(parent.transform, false);
    part.transform.localPosition = position;
    part.transform.localRotation = rotation;
    part.transform.localScale = scale;
    part.AddComponent<MeshFilter>().sharedMesh = mesh;
    var renderer = part.AddComponent<MeshRenderer>();
    if (material) renderer.sharedMaterial = material;
    return renderer;
  }

  // The bunting's hammer icon, drawn from a short swag of plain flags on a rope.
  static Sprite BuntingIcon(string name) {
    // s_plain is null when Flags never ran or returned early.
    if (s_plain == null) return null;
    var canvas = new GameObject(name + "_icon");
    try {
      var curve = Swag.Points(new Vector3(0, 0, -.55f), new Vector3(0, 0, .55f),
        Vector3.down, .12f, 24);
      ((MeshRenderer)MeshPart(canvas, "flags", BuntingMesh(curve, 0, out _), null,
        Vector3.zero, Quaternion.identity, Vector3.one)).sharedMaterials = s_plain;
      if (SwagPieces.Rope) MeshPart(canvas, "rope", Swag.Tube(Swag.Resample(curve, .02f), 8, false, .028f),
        SwagPieces.Rope, Vector3.zero, Quaternion.identity, Vector3.one);
      return PieceIcons.Draw(name, canvas, Quaternion.Euler(0, 90, 0));
    } finally {
      // The canvas is destroyed even when drawing throws.
      UnityEngine.Object.DestroyImmediate(canvas);
    }
  }

  #endregion

  #region Brazier

  // The hanging brazier: a copy of the game's ceiling brazier, its chains' top moved down to
  // the nail, with the game's own cost.
  static void AddBrazier() {
    RequirementConfig[] cost = GameCost("piece_brazierceiling01", out string station);
    // Without the game's cost the brazier isn't registered at all, unlike AddCopied, which falls
    // back.
    if (cost == null || cost.Length == 0) {
      Debug.LogWarning("[SolteDor] piece_brazierceiling01 not found; no hanging brazier.");
      return;
    }
    var config = new PieceConfig {
      Name = "$piece_soltedor_hang_brazier",
      Description = "$piece_soltedor_hang_brazier_description",
      PieceTable = "Hammer", Category = "Furniture",
      CraftingStation = string.IsNullOrEmpty(station) ? "forge" : station, Requirements = cost
    };
    var piece = new CustomPiece("SolteDor_HangBrazier", "piece_brazierceiling01", config);
    GameObject prefab = piece.PiecePrefab;
    if (!prefab) return;
    // top is the copy's highest mesh point, and lowering every child by it puts that point at the
    // prefab's origin. Example: top 1.2 moves every child 1.2 m down.
    float top = TopOf(prefab.transform);
    foreach (Transform child in prefab.transform)
      child.localPosition += Vector3.down * top; // chains' top at the nail
    Piece placement = prefab.GetComponent<Piece>();
    placement.m_canRotate = false;
    placement.m_inCeilingOnly = false; // Hanging enforces the nail
    placement.m_notOnFloor = false;
    placement.m_notOnWood = false;
    placement.m_notOnTiltingSurface = false;
    placement.m_groundPiece = false;
    placement.m_groundOnly = false;
    WearNTear wear = prefab.GetComponent<WearNTear>();
    if (wear) NoWear(wear);
    prefab.AddComponent<Steady>();
    prefab.AddComponent<Hanging>().m_kind = Brazier;
    Sprite icon = GUIManager.IsHeadless() ? null
      : PieceIcons.FromRenderers("SolteDor_HangBrazier", prefab, Quaternion.Euler(10, 30, 0));
    if (icon) placement.m_icon = icon;
    PieceManager.Instance.AddPiece(piece);
    Plugin.Debug("Hanging piece SolteDor_HangBrazier (piece_brazierceiling01 copy, chains' top " +
      top.ToString("0.000") + " m above the bowl, " + CostText(cost) + " at " + station +
      ", components " + string.Join(", ", prefab.GetComponents<Component>().Select(x => x.GetType().Name)) +
      ", icon " + (icon != null) + ")");
  }

  #endregion

  #region Flags: geometry and art

  // The plain sheet's eight colours, one per row.
  static readonly Color32[] Palette = {
    new Color32(171, 12, 1, 255),
    new Color32(186, 146, 0, 255),
    new Color32(5, 68, 151, 255),
    new Color32(210, 210, 210, 255),
    new Color32(33, 112, 16, 255),
    new Color32(209, 110, 8, 255),
    new Color32(138, 67, 188, 255),
    new Color32(45, 45, 45, 255)
  };
  // The eleven banner cloths, by their prefab numbers, each marked dark or light for its runes.
  static readonly int[] ClothOrder = { 4, 8, 2, 11, 5, 10, 9, 1, 3, 6, 7 };
  /// <summary>
  /// This is parallel to ClothOrder and of the same length; a true entry gets light runes.
  /// </summary>
  static readonly bool[] ClothDark = { true, false, true, false, true, false, true, true, false, true, false };
  static readonly string[] Futhark = {
    "fehu", "uruz", "thurisaz", "ansuz", "raido", "kauna", "gebo", "wunjo",
    "hagalaz", "naudiz", "isaz", "jera", "ihwaz", "pertho", "algiz", "sowilo",
    "tiwaz", "berkanan", "ehwaz", "mannaz", "laguz", "ingwaz", "dagaz", "othala"
  };
  static readonly Color RuneDarkColor = new Color(.16f, .12f, .09f),
    RuneLightColor = new Color(.93f, .88f, .78f);

  // The looks in the order they are offered.
  internal static readonly int[] LookOrder = { 0,
    2, 1, 3, 4, 12, 5, 13, 6, 14, 7, 15, 8, 16, 9, 17, 10, 18, 11, 19 };
  static readonly string[] ColourNames =
    { "red", "yellow", "blue", "white", "green", "orange", "purple", "black" };
  #endregion
}
