using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    // Swag pieces: a hemp rope built at the workbench and three chains (iron, bronze,
    // black metal) built at the forge, all from the hammer menu.

    // Shared: lengths from the config, the swag materials and the pieces.
    internal static class SwagPieces
    {
        internal const float MinLength = 0.5f;
        internal const float DefaultMax = 48f;
        internal const float LongestMax = 64f;

        internal static ConfigEntry<bool> Longest;
        /// <summary>
        /// A null config entry gives the default 48; only a true Longest gives 64.
        /// </summary>
        internal static float MaxLength => Longest != null && Longest.Value ? LongestMax : DefaultMax;

        internal static Material Rope;
        internal static Material Wire;
        internal static Material Links;

        // A hemp rope for the swag: three tones in a diagonal twist, with light fibres.
        static Material RopeLook()
        {
            Material build = PrefabManager.Cache.GetPrefab<Material>("ironchest");
            if (!build) return null;
            Material rope = new Material(build) { name = "soltedor_rope" };
            // Point filtering keeps the 12×12 pixels crisp when stretched.
            Texture2D tex = new Texture2D(12, 12, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "soltedor_rope_d" };
            Color fibre = new Color(0.82f, 0.70f, 0.48f), shade = new Color(0.66f, 0.54f, 0.35f), deep = new Color(0.36f, 0.27f, 0.17f);
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 12; x++)
                {
                    // Three diagonal turns across x against one down y, both whole numbers per 12
                    // pixels, so the Repeat wrap tiles with no seam. At (0,0), spiral is 1/12 ≈
                    // 0.083, below 0.12, so the pixel is deep.
                    float spiral = 3f * (x + 0.5f) / 12f - (y + 0.5f) / 12f;
                    float band = spiral - Mathf.Floor(spiral);
                    Color c = band < 0.12f || band > 0.9f ? deep : band < 0.3f || band > 0.75f ? shade : fibre;
                    // Fibre pixels where (7x + 3y) % 5 == 0 are lightened a quarter toward white,
                    // for a speckle.
                    if (c == fibre && (x * 7 + y * 3) % 5 == 0) c = Color.Lerp(fibre, Color.white, 0.25f);
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            rope.SetTexture("_MainTex", tex);
            if (rope.HasProperty("_Color")) rope.SetColor("_Color", Color.white);
            // A 1×1 all-zero map turns off the chest's metallic and gloss, so the rope doesn't
            // shine like metal.
            var off = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            off.SetPixel(0, 0, new Color(0, 0, 0, 0));
            off.Apply();
            if (rope.HasProperty("_MetallicTex")) rope.SetTexture("_MetallicTex", off);
            if (rope.HasProperty("_MetallicGlossMap")) rope.SetTexture("_MetallicGlossMap", off);
            // Drops the chest's normal map, which would not fit the rope pattern.
            if (rope.HasProperty("_BumpMap")) rope.SetTexture("_BumpMap", (Texture2D)null);
            if (rope.HasProperty("_Metallic")) rope.SetFloat("_Metallic", 0f);
            return rope;
        }
        // The flat chain tints by kind (Iron white, Bronze copper, BlackMetal dark), and the link tints.
        internal static readonly Color[] FlatTint = { Color.white, new Color(1f, 1f, 1f), new Color(1.6f, 1.1f, 0.6f), new Color(0.55f, 0.60f, 0.55f) };
        internal static readonly Color[] LinkTint = { Color.white, new Color(0.52f, 0.52f, 0.52f), new Color(0.8f, 0.52f, 0.28f), new Color(0.20f, 0.22f, 0.20f) };

        // Per-kind materials: flat chains and links tinted pewter / bronze / iron-black.
        internal static readonly Material[] FlatChain = new Material[4];
        internal static readonly Material[] LinkMetal = new Material[4];

        internal static void Create()
        {
            // A headless server builds no materials, but the pieces below are still registered.
            if (!GUIManager.IsHeadless())
            {
                Rope = RopeLook();
                Wire = PrefabManager.Cache.GetPrefab<Material>("GrapplingHookWire");
                Links = PrefabManager.Cache.GetPrefab<Material>("cauldron_chain");
                if (!Rope || !Wire || !Links)
                    Debug.LogWarning("[SolteDor] Rope/chain materials missing: cart_rope " + (bool)Rope + ", GrapplingHookWire " + (bool)Wire + ", cauldron_chain " + (bool)Links + ".");
                // A flat chain per kind, and links tinted pewter / bronze / iron-black.
                Material black = PrefabManager.Cache.GetPrefab<Material>("BlackMetalChest_mat");
                // Index 0 is the rope, which takes no chain material, so slot 0 stays null in both
                // arrays.
                for (int k = 1; k < 4; k++)   // 1 Iron, 2 Bronze, 3 BlackMetal
                {
                    if (Wire)
                    {
                        FlatChain[k] = new Material(Wire) { name = "soltedor_flatchain_" + k };
                        if (FlatChain[k].HasProperty("_Color")) FlatChain[k].SetColor("_Color", FlatTint[k]);
                        // The wire texture repeats 25/3 ≈ 8.33 times along U.
                        if (FlatChain[k].HasProperty("_MainTex")) FlatChain[k].SetTextureScale("_MainTex", new Vector2(25f / 3f, 1f));
                    }
                    if (Links)
                    {
                        LinkMetal[k] = new Material(Links) { name = "soltedor_links_" + k };
                        if (LinkMetal[k].HasProperty("_Color")) LinkMetal[k].SetColor("_Color", LinkTint[k]);
                        // Only black metal copies the chest's metal colour, and only when both
                        // materials have that property.
                        if (k == 3 && black && black.HasProperty("_MetalColor") && LinkMetal[k].HasProperty("_MetalColor"))
                        { LinkMetal[k].SetColor("_MetalColor", black.GetColor("_MetalColor")); Plugin.Debug("Black metal links: metal colour " + black.GetColor("_MetalColor") + " from BlackMetalChest_mat"); }
                    }
                }
            }

            // Each icon falls back to an item icon. If that is null too, Add keeps the base
            // piece's icon.
            Sprite chainIcon = ItemIcon("Chain"), ropeIcon = SwagIcons.Rope() ?? ItemIcon("LeatherScraps");
            Sprite chainIron = SwagIcons.Chain(1) ?? chainIcon, chainBronze = SwagIcons.Chain(2) ?? chainIcon, chainBlack = SwagIcons.Chain(3) ?? chainIcon;
            Add("SolteDor_SwagRope", "piece_soltedor_swag_rope", 0, false, "wood_pole", "piece_workbench", "LeatherScraps", 2, ropeIcon);
            Add("SolteDor_SwagChainIron", "piece_soltedor_swag_iron", 1, true, "iron_grate", "forge", "Iron", 1, chainIron);
            Add("SolteDor_SwagChainBronze", "piece_soltedor_swag_bronze", 2, true, "iron_grate", "forge", "Bronze", 1, chainBronze);
            Add("SolteDor_SwagChainBlackMetal", "piece_soltedor_swag_blackmetal", 3, true, "iron_grate", "forge", "BlackMetal", 1, chainBlack);
        }

        // The icon of an item prefab, for piece icons (null if the item isn't there).
        static Sprite ItemIcon(string item)
        {
            GameObject obj = PrefabManager.Instance.GetPrefab(item);
            ItemDrop drop = obj ? obj.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        // Built on a copy of a vanilla piece, stripped down to its Piece and WearNTear.
        // Hammer menu, with the given station and recipe.
        static void Add(string name, string token, int kind, bool links, string baseName, string station,
            string item, int amount, Sprite icon)
        {
            // Amount per level is 0, and the cost is refunded when the piece is removed.
            CustomPiece cp = new CustomPiece(name, baseName, new PieceConfig
            {
                Name = "$" + token, Description = "$piece_soltedor_swag_description",
                PieceTable = "Hammer", Category = "Furniture", CraftingStation = station,
                Requirements = new[] { new RequirementConfig(item, amount, 0, true) }
            });
            GameObject prefab = cp.PiecePrefab;
            if (!prefab) { Debug.LogWarning("[SolteDor] " + baseName + " not found; no " + name + "."); return; }

            // ToList snapshots the children first, so destroying them does not disturb the
            // enumeration.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
                Object.DestroyImmediate(child.gameObject);
            // This runs before Steady and Swag are added, so they are never stripped. ZNetView is
            // kept for networking, and Piece and WearNTear for building.
            foreach (Component c in prefab.GetComponents<Component>())
                if (!(c is Transform) && !(c is ZNetView) && !(c is Piece) && !(c is WearNTear))
                    Object.DestroyImmediate(c);

            // The base prefabs are expected to carry a Piece; this is not null-checked.
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_canRotate = false;
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            if (icon) piece.m_icon = icon;    // hammer-menu / build-bar icon

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt)
            {
                wnt.m_noSupportWear = false;
                wnt.m_supports = false;
                // The wear states pointed into the destroyed children, so they are cleared rather
                // than left dangling.
                wnt.m_new = wnt.m_worn = wnt.m_broken = null;
                wnt.m_fragmentRoots = null;
                wnt.m_autoCreateFragments = false;
                // Rope (kind 0) counts as wood, and chains as iron.
                wnt.m_materialType = kind == 0 ? WearNTear.MaterialType.Wood : WearNTear.MaterialType.Iron;
            }

            // A hidden snap point for the far end.
            GameObject wand = new GameObject("$hud_snappoint_end");
            wand.transform.SetParent(prefab.transform, false);
            wand.tag = "snappoint";
            wand.SetActive(false);

            prefab.AddComponent<Steady>();
            Swag swag = prefab.AddComponent<Swag>();
            swag.m_kind = kind;
            swag.m_links = links;
            PieceManager.Instance.AddPiece(cp);
            Plugin.Debug("Swag piece " + name + " (" + baseName + " copy, " + item + " x" + amount + " at " + station + ")");
        }
    }
}
