/*
 * Registers up to six hammer pieces, each made from a stripped copy of a base game prefab: four
 * hanging drapes of kinds 0 to 3, a rope bridge (kind 4) and a stone lintel (kind 5). Create runs
 * first. When graphics are present it builds a generated rope material and tinted copies of the
 * wire and chain-link materials. It then reads the plank mesh, resolves icons, calls Add for five
 * pieces and finally renders the bridge icon from a temporary span. ValgrindLintel adds the lintel
 * the same way, with its own stone material and icon.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace SolteDor
{
    internal static class SwagPieces
    {
        internal const float MinLength = 0.5f;
        internal const float DefaultMax = 48f;
        internal const float LongestMax = 64f;
        /// <summary>
        /// When this is null or false, drapes cap at DefaultMax; when true, the cap rises to
        /// LongestMax.
        /// </summary>
        internal static ConfigEntry<bool> Longest;

        // Extra kinds, past Swag.m_kind's 0..3.
        internal const int Bridge = 4;
        internal const float BridgeMax = 32f;

        internal const float BridgeSagMax = 0.3f; 

        internal const float BridgeSagStart = 0.08f;
        internal const int Lintel = 5;
        internal const float LintelMax = 12f;

        internal const float LintelMin = 1f;
        internal static Material LintelStone;

        internal static float MaxLength => Longest != null && Longest.Value ? LongestMax : DefaultMax;

        /// <summary>
        /// Picks a kind's upper length. MaxFor(5) is 12 and MaxFor(4) is 32, while kinds 0 to 3 get
        /// MaxLength: 48 normally, or 64 with Longest on.
        /// </summary>
        internal static float MaxFor(int kind)
        {
            return kind == Lintel ? LintelMax : kind == Bridge ? BridgeMax : MaxLength;
        }

        /// <summary>
        /// Only the lintel has a larger floor: MinFor(5) is 1, and every other kind gets 0.5.
        /// </summary>
        internal static float MinFor(int kind)
        {
            return kind == Lintel ? LintelMin : MinLength;
        }

        /// <summary>
        /// Slot 0 belongs to the rope and is never used for a material, because Create's loop
        /// starts at 1.
        /// </summary>
        internal static readonly Color[] FlatTint = { Color.white, new Color(1f, 1f, 1f, 1f), new Color(1.6f, 1.1f, 0.6f, 1f), new Color(0.55f, 0.6f, 0.55f, 1f) };
        internal static readonly Color[] LinkTint = { Color.white, new Color(0.52f, 0.52f, 0.52f, 1f), new Color(0.8f, 0.52f, 0.28f, 1f), new Color(0.2f, 0.22f, 0.2f, 1f) };
        /// <summary>
        /// Slot 0 stays null. Slots 1 to 3 are filled in Create only when graphics are present and
        /// the source material was found.
        /// </summary>
        internal static readonly Material[] FlatChain = new Material[4];
        internal static readonly Material[] LinkMetal = new Material[4];

        /// <summary>
        /// Both stay null when wood_pole2 or its child named New is missing.
        /// </summary>
        internal static Mesh PlankMesh;
        internal static Material PlankWood;
        internal static Material Rope;
        internal static Material Wire, Links; // the game's grapple & chain-link metals

        /// <summary>
        /// Copies the ironchest material and swaps in a generated 12x12 texture of diagonal
        /// strands; returns null when that material isn't cached.
        /// </summary>
        private static Material RopeLook()
        {
            var src = PrefabManager.Cache.GetPrefab<Material>("ironchest");
            if (!src) return null;
            var mat = new Material(src) { name = "soltedor_rope" };

            // Point filtering keeps the hard pixel bands, and Repeat wraps the tile. Across x the
            // strand coordinate grows by exactly 3, and down y it falls by exactly 1, so opposite
            // edges meet without a seam.
            var tex = new Texture2D(12, 12, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "soltedor_rope_d" };
            var gold = new Color(0.82f, 0.7f, 0.48f);
            var dip = new Color(0.66f, 0.54f, 0.35f);
            var shade = new Color(0.36f, 0.27f, 0.17f);
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 12; x++)
                {
                    float v = 3f * (x + 0.5f) / 12f - (y + 0.5f) / 12f; // the strand's own coordinates
                    float s = v - Mathf.Floor(v);
                    // The fractional part s picks a band: shade at the strand edges, the dip
                    // colour a little inside, and gold in the middle. For x=0, y=0, v is 0.125 -
                    // 0.042 = 0.083, which is below 0.12, so the pixel is shade. For x=1, y=0, s
                    // is 0.333, so the pixel is gold.
                    var c = s < 0.12f || s > 0.9f ? shade : s < 0.3f || s > 0.75f ? dip : gold;
                    // Scatters lighter flecks over some gold pixels. For x=5, y=0, s is 0.333
                    // (gold) and 35 % 5 = 0, so the pixel is lightened 25% toward white.
                    if (c == gold && (x * 7 + y * 3) % 5 == 0) c = Color.Lerp(gold, Color.white, 0.25f); 
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // A 1x1 all-zero texture fills the metallic map slots. Together with the removed bump
            // map and _Metallic set to 0, the copy stops using the chest's metallic and normal
            // detail.
            var zero = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            zero.SetPixel(0, 0, new Color(0, 0, 0, 0));
            zero.Apply();
            if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", zero);
            if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", zero);
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        internal static void Create()
        {
            // Material and icon work needs graphics, so a headless run skips it and those fields
            // stay null.
            if (!GUIManager.IsHeadless())
            {
                Rope = RopeLook();
                Wire = PrefabManager.Cache.GetPrefab<Material>("GrapplingHookWire");
                Links = PrefabManager.Cache.GetPrefab<Material>("cauldron_chain");
                if (!Rope || !Wire || !Links) Debug.LogWarning("[SolteDor] Rope/chain materials missing: cart_rope " + (bool)Rope + ", GrapplingHookWire " + (bool)Wire + ", cauldron_chain " + (bool)Links + ".");
                var darkMetal = PrefabManager.Cache.GetPrefab<Material>("BlackMetalChest_mat");
                // Kinds 1 to 3 are the chains. Each gets its own copy, so tinting it leaves the
                // game's shared material unchanged.
                for (int k = 1; k < 4; k++)
                {
                    if (Wire)
                    {
                        FlatChain[k] = new Material(Wire) { name = "soltedor_flatchain_" + k };
                        if (FlatChain[k].HasProperty("_Color")) FlatChain[k].SetColor("_Color", FlatTint[k]);
                        // Tiles the wire texture about 8.33 times (100/12) along U.
                        if (FlatChain[k].HasProperty("_MainTex")) FlatChain[k].SetTextureScale("_MainTex", new Vector2(100f / 12f, 1f));
                    }
                    if (Links)
                    {
                        LinkMetal[k] = new Material(Links) { name = "soltedor_links_" + k };
                        if (LinkMetal[k].HasProperty("_Color")) LinkMetal[k].SetColor("_Color", LinkTint[k]);
                        // Black metal links also take the metal colour of the black metal chest
                        // material, but only when both materials have that property.
                        if (k == 3 && darkMetal && darkMetal.HasProperty("_MetalColor") && LinkMetal[k].HasProperty("_MetalColor"))
                        {
                            LinkMetal[k].SetColor("_MetalColor", darkMetal.GetColor("_MetalColor"));
                            Plugin.Debug("Black metal links: metal colour " + darkMetal.GetColor("_MetalColor") + " from BlackMetalChest_mat");
                        }
                    }
                }
            }
            // Runs even when headless; the plank mesh and wood material come from the pole
            // prefab's child named New.
            var pole = PrefabManager.Instance.GetPrefab("wood_pole2");
            var plankChild = pole ? pole.transform.Find("New") : null;
            PlankMesh = plankChild ? plankChild.GetComponent<MeshFilter>()?.sharedMesh : null;
            PlankWood = plankChild ? plankChild.GetComponent<MeshRenderer>()?.sharedMaterial : null;

            // Each generated icon falls back to an item icon when it is null. ItemIcon may also
            // return null, in which case Add keeps the base piece's icon.
            var chainIcon = ItemIcon("Chain");
            var ropeIcon = SwagIcons.Rope() ?? ItemIcon("LeatherScraps");
            var ironIcon = SwagIcons.Chain(1) ?? chainIcon;
            var bronzeIcon = SwagIcons.Chain(2) ?? chainIcon;
            var blackIcon = SwagIcons.Chain(3) ?? chainIcon;
            // Rope costs 2 LeatherScraps at the workbench, and each chain costs 1 of its metal at
            // the forge; only the chains pass links as true.
            Add("SolteDor_SwagRope", "piece_soltedor_swag_rope", 0, false, "wood_pole", "piece_workbench", "LeatherScraps", 2, ropeIcon);
            Add("SolteDor_SwagChainIron", "piece_soltedor_swag_iron", 1, true, "iron_grate", "forge", "Iron", 1, ironIcon);
            Add("SolteDor_SwagChainBronze", "piece_soltedor_swag_bronze", 2, true, "iron_grate", "forge", "Bronze", 1, bronzeIcon);
            Add("SolteDor_SwagChainBlackMetal", "piece_soltedor_swag_blackmetal", 3, true, "iron_grate", "forge", "BlackMetal", 1, blackIcon);
            // The bridge passes a null icon because BridgeIcon renders one afterwards, and it adds
            // 8 LeatherScraps on top of 24 Wood.
            Add("SolteDor_RopeBridge", "piece_soltedor_bridge", Bridge, false, "wood_floor", "piece_workbench", "Wood", 24, null,
                "piece_soltedor_bridge_description", "Building", new RequirementConfig("LeatherScraps", 8, 0, true));

            // Must follow the Add call above, since it finds the bridge prefab by name and returns
            // quietly if Add produced nothing.
            BridgeIcon();
        }

        private static void BridgeIcon()
        {
            if (GUIManager.IsHeadless()) return;
            var bridge = PrefabManager.Instance.GetPrefab("SolteDor_RopeBridge");
            var piece = bridge ? bridge.GetComponent<Piece>() : null;
            if (piece == null) return;
            // The span object exists only to be rendered. The finally block destroys it even if
            // building or rendering throws, so no stray object stays in the scene.
            var span = new GameObject("SolteDor_RopeBridge_iconspan");
            try
            {
                Swag.BridgeLook(span, new Vector3(5f, 0f, 0), Vector3.down, 0.12f, false);
                var icon = PieceIcons.FromRenderers("SolteDor_RopeBridge", span, Quaternion.Euler(22f, 35f, 0));
                // If rendering yields no sprite, the piece keeps whatever icon the copied base
                // piece carried.
                if (icon) piece.m_icon = icon;
                Plugin.Debug("Rope bridge icon " + (bool)icon);
            }
            finally { Object.DestroyImmediate(span); }
        }

        /// <summary>
        /// Follows the same order as Create: material first, then Add, then an icon rendered from a
        /// temporary span. A headless run stops after registering the piece.
        /// </summary>
        internal static void ValgrindLintel()
        {
            LintelStone = new PieceLook("valgrind_beam").Material;
            // Kind 5 is built at the stonecutter for 16 Stone and is copied from the 4x2 stone
            // wall.
            Add("SolteDor_ValgrindSpan", "piece_soltedor_valgrind_span", Lintel, false, "stone_wall_4x2", "piece_stonecutter", "Stone", 16, null, "piece_soltedor_valgrind_span_description", "Building");
            if (GUIManager.IsHeadless()) return;
            var prefab = PrefabManager.Instance.GetPrefab("SolteDor_ValgrindSpan");
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            var span = new GameObject("SolteDor_ValgrindSpan_iconspan");
            try
            {
                Swag.LintelLook(span, 2f, false);
                var icon = PieceIcons.FromRenderers("SolteDor_ValgrindSpan", span, Quaternion.Euler(10f, 30f, 0f));
                if (icon) piece.m_icon = icon;
            }
            finally { Object.DestroyImmediate(span); }
        }

        /// <summary>
        /// Returns the first icon in the item's shared data, or null when the prefab, its ItemDrop
        /// or any icon is missing.
        /// </summary>
        private static Sprite ItemIcon(string item)
        {
            var prefab = PrefabManager.Instance.GetPrefab(item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var icons = drop ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Clones baseName into a new piece, strips it to a bare shell and attaches a Swag of the
        /// given kind before registering it. If the base prefab isn't found, it only logs a warning
        /// and registers nothing.
        /// </summary>
        private static void Add(string name, string token, int kind, bool links, string baseName, string station, string item, int amount, Sprite icon,
            string description = "piece_soltedor_swag_description", string category = "Furniture", RequirementConfig extra = null)
        {
            // The $ prefixes make these localization tokens. When extra is given, it becomes a
            // second requirement after item x amount.
            var cfg = new PieceConfig { Name = "$" + token, Description = "$" + description, PieceTable = "Hammer", Category = category, CraftingStation = station,
                Requirements = extra == null ? new[] { new RequirementConfig(item, amount, 0, true) } : new[] { new RequirementConfig(item, amount, 0, true), extra } };
            var custom = new CustomPiece(name, baseName, cfg);
            var prefab = custom.PiecePrefab;
            if (!prefab)
            {
                Debug.LogWarning("[SolteDor] " + baseName + " not found; no " + name + ".");
                return;
            }
            // The children are copied into a list first, because destroying them while walking the
            // transform would change the collection underneath the loop.
            foreach (var child in prefab.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(child.gameObject);
            // Only the Transform, ZNetView, Piece and WearNTear survive, so none of the base's
            // colliders or renderers remain on the root.
            foreach (var comp in prefab.GetComponents<Component>())
                if (!(comp is Transform) && !(comp is ZNetView) && !(comp is Piece) && !(comp is WearNTear)) Object.DestroyImmediate(comp);

            var piece = prefab.GetComponent<Piece>();
            // These flags are set to fixed values instead of being inherited from whichever base
            // was copied.
            piece.m_canRotate = false;
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            if (icon) piece.m_icon = icon;

            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt)
            {
                wnt.m_noSupportWear = false;
                wnt.m_supports = false;
                wnt.m_new = null;
                wnt.m_worn = null;
                wnt.m_broken = null;
                wnt.m_fragmentRoots = null;
                wnt.m_autoCreateFragments = false;
                // Rope and bridge count as wood and the chains as iron. The lintel then also
                // becomes a support that doesn't wear without support.
                wnt.m_materialType = (kind == 0 || kind == Bridge) ? WearNTear.MaterialType.Wood : WearNTear.MaterialType.Iron;
                if (kind == Lintel) { wnt.m_supports = true; wnt.m_noSupportWear = true; wnt.m_materialType = WearNTear.MaterialType.Iron; }
            }
 
            // This inactive child tagged snappoint gives the piece one snap point. Because it is
            // parented without keeping world position, it sits at the piece's origin.
            var snapEnd = new GameObject("$hud_snappoint_end");
            snapEnd.transform.SetParent(prefab.transform, false);
            snapEnd.tag = "snappoint";
            snapEnd.SetActive(false);
            if (kind != Lintel) prefab.AddComponent<Steady>(); else prefab.AddComponent<ShipSteady>();
            // Kind and links are set on the prefab itself, so every placed instance starts with
            // these values.
            var swag = prefab.AddComponent<Swag>();
            swag.m_kind = kind;
            swag.m_links = links;
            PieceManager.Instance.AddPiece(custom);
            Plugin.Debug("Swag piece " + name + " (" + baseName + " copy, " + item + " x" + amount + " at " + station + ")");
        }
    }
}
