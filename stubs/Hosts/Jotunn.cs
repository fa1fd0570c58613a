// Stand-in for Jötunn, the modding library the plug-in is built on: its id, the network
// compatibility attribute, the vanilla-prefabs event, the text manager, custom pieces cloned from
// the game's prefabs, prefab lookup and a flat-shaded icon renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = [];
    }
}

namespace Jotunn.Entities
{
    /// <summary>A prefab of the mod's own that is not in a piece menu.</summary>
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// fixReference is ignored in this stub; Jötunn, when it is true, replaces the prefab's
        /// mock references with the game's real objects once the prefab is registered.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    /// <summary>A piece cloned from a game prefab into an inactive holder, with the config's name, text and cost.</summary>
    public class CustomPiece
    {
        static GameObject holder;
        public GameObject PiecePrefab { get; }
        public Piece Piece => PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
        public PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config;
            GameObject source = PrefabManager.Instance.GetPrefab(baseName);
            if (!source) { return; }
            if (!holder) { holder = new GameObject("PrefabContainer"); holder.SetActive(false); }
            PiecePrefab = UnityEngine.Object.Instantiate(source, holder.transform);
            PiecePrefab.name = name;
            Piece piece = Piece;
            if (!piece) { return; }
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation ?? "")?.GetComponent<CraftingStation>();
            piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray();
        }
    }

    /// <summary>One mod's texts: per language, the keys (without "$") and their text.</summary>
    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> languages = new();

        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (!languages.TryGetValue(language, out var known)) { languages[language] = known = new(); }
            foreach (var pair in tokens) { known[pair.Key] = pair.Value; }
            if (language == "English") { foreach (var pair in tokens) { Localization.instance.AddWord(pair.Key, pair.Value); } }
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            languages.TryGetValue(language, out var known) ? known : new Dictionary<string, string>();
    }
}

namespace Jotunn.Extensions
{
    public static class ObjectExtensions { }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        internal readonly Dictionary<string, GameObject> prefabs = new();

        public void AddPrefab(Jotunn.Entities.CustomPrefab prefab) => Register(prefab.Prefab);

        /// <summary>Known by name here and to the game's scene, which creates saved objects from it.</summary>
        internal void Register(GameObject prefab)
        {
            prefabs[prefab.name] = prefab;
            if (ZNetScene.instance) { ZNetScene.instance.prefabs[prefab.name] = prefab; }
        }

        /// <summary>A prefab added through Jötunn, else the game's own of that name.</summary>
        public GameObject GetPrefab(string name) =>
            prefabs.TryGetValue(name, out var prefab) && prefab ? prefab : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

        public static class Cache
        {
            /// <summary>Any loaded object of the type with that name.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }

        /// <summary>Raised once the game's own prefabs can be looked up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host's part: the game has loaded its prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly Jotunn.Entities.CustomLocalization localization = new();

        /// <summary>The calling mod's texts; every call returns the same one.</summary>
        public Jotunn.Entities.CustomLocalization GetLocalization() => localization;
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        readonly Dictionary<string, List<Jotunn.Entities.CustomPiece>> tables = new();

        /// <summary>Puts the piece in its table's menu and makes its prefab known by name, to the game's scene too.</summary>
        public void AddPiece(Jotunn.Entities.CustomPiece piece)
        {
            if (!tables.TryGetValue(piece.Config.PieceTable, out var table)) { tables[piece.Config.PieceTable] = table = new(); }
            table.Add(piece);
            PrefabManager.Instance.Register(piece.PiecePrefab);
        }

        public static event Action OnPiecesRegistered;

        /// <summary>The host's part, once the game's tools exist: each table's pieces go into its PieceTable, then the event is raised.</summary>
        public void RegisterInPieceTables()
        {
            foreach (var pair in tables)
            {
                PieceTable table = Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.name == pair.Key) ?? new GameObject(pair.Key).AddComponent<PieceTable>();
                foreach (var piece in pair.Value) { if (!table.m_pieces.Contains(piece.PiecePrefab)) { table.m_pieces.Add(piece.PiecePrefab); } }
                table.UpdateAvailable();
            }
            OnPiecesRegistered?.Invoke();
        }

        /// <summary>The pieces in a table's menu, in the order they were added.</summary>
        public IReadOnlyList<Jotunn.Entities.CustomPiece> GetPieces(string table) =>
            tables.TryGetValue(table, out var list) ? list : [];
    }

    /// <summary>Jötunn's UI helpers: a front canvas, and wooden panels, texts and buttons on it, as plain UI data.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        static GameObject front;
        static int blocks;

        /// <summary>This stand-in always draws, with RenderManager below.</summary>
        public static bool IsHeadless() => false;

        /// <summary>The canvas in front of the game's own UI, 1920 by 1080.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!front)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    ((RectTransform)front.transform).sizeDelta = new Vector2(1920f, 1080f);
                }
                return front;
            }
        }

        /// <summary>Whether some window keeps the game's input from the player.</summary>
        public static bool InputBlocked => blocks > 0;
        public static void BlockInput(bool block) => blocks = Math.Max(0, blocks + (block ? 1 : -1));

        public Font AveriaSerif { get; } = new() { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new(0.988f, 0.929f, 0.8f, 1f);

        static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] types)
        {
            var go = new GameObject(name, [typeof(RectTransform), .. types]);
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// draggable is ignored and the panel gets only a plain Image in this stub, unlike Jötunn,
        /// which gives it the game's wood panel sprite and adds a drag handler when draggable is
        /// true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored in this stub; Jötunn adds an
        /// Outline in that colour and a ContentSizeFitter when they are set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text t = go.GetComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false);
            return go;
        }
    }

    /// <summary>Draws a flat silhouette: each mesh's triangles, turned and scaled to fit, filled with the material's colour.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128, Height = 128;
            public bool UseCache = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>
        /// request.UseCache is never read here, so every call draws the sprite anew, unlike Jötunn,
        /// which renders through a camera and can keep rendered icons in a cache.
        /// </summary>
        public Sprite Render(RenderRequest request)
        {
            var triangles = new List<(Vector3 a, Vector3 b, Vector3 c, Color color)>();
            Matrix4x4 toRoot = request.Target.transform.worldToLocalMatrix;
            foreach (Renderer renderer in request.Target.GetComponentsInChildren<Renderer>())
            {
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh || !renderer.enabled) { continue; }
                Matrix4x4 local = toRoot * renderer.transform.localToWorldMatrix;
                Material material = renderer.sharedMaterial;
                Color color = material && material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                Vector3[] v = mesh.vertices.Select(p => request.Rotation * local.MultiplyPoint(p)).ToArray();
                int[] t = mesh.triangles;
                for (int i = 0; i + 2 < t.Length; i += 3) { triangles.Add((v[t[i]], v[t[i + 1]], v[t[i + 2]], new Color(color.r, color.g, color.b, 1f))); }
            }
            if (triangles.Count == 0) { return null; }
            var points = triangles.SelectMany(t => new[] { t.a, t.b, t.c }).ToList();
            float minX = points.Min(p => p.x), minY = points.Min(p => p.y);
            float scale = Mathf.Min(request.Width / Mathf.Max(1e-4f, points.Max(p => p.x) - minX), request.Height / Mathf.Max(1e-4f, points.Max(p => p.y) - minY)) * 0.999f;
            var pixels = new Color[request.Width * request.Height];
            foreach (var (a, b, c, color) in triangles)
            {
                Vector2 p0 = new((a.x - minX) * scale, (a.y - minY) * scale), p1 = new((b.x - minX) * scale, (b.y - minY) * scale), p2 = new((c.x - minX) * scale, (c.y - minY) * scale);
                float area = (p1.x - p0.x) * (p2.y - p0.y) - (p2.x - p0.x) * (p1.y - p0.y);
                if (Mathf.Abs(area) < 1e-6f) { continue; }
                for (int y = Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))); y <= Mathf.Min(request.Height - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)))); y++)
                    for (int x = Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))); x <= Mathf.Min(request.Width - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)))); x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float w0 = ((p1.x - px) * (p2.y - py) - (p2.x - px) * (p1.y - py)) / area;
                        float w1 = ((p2.x - px) * (p0.y - py) - (p0.x - px) * (p2.y - py)) / area;
                        if (x >= 0 && y >= 0 && w0 >= 0 && w1 >= 0 && w0 + w1 <= 1) { pixels[y * request.Width + x] = color; }
                    }
            }
            var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false) { name = request.Target.name };
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }
    }
}
