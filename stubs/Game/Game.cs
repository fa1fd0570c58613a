// Stand-in for the survival game the plug-in is loaded into: its network objects and saved
// values, a scene of a few of its prefabs as plain data, pieces with wear and support, the build
// hammer's ghost and placement, camera, input, texts, no-build places and wards. Only the members
// the plug-in calls, doing the work with plain data and the Unity stand-in's physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every machine and every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) { hash = (hash ^ c) * 16777619; }
        return unchecked((int)hash);
    }
}

public interface IPlaced
{
    void OnPlaced();
}

public enum GlobalKeys { NoBuildCost, NoPortals, NoBossPortals, activeBosses }

public static partial class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
}

/// <summary>A network object's id: the peer that made it and its number there.</summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;
}

/// <summary>A network object's saved values, by hashed key.</summary>
public class ZDO
{
    static uint made;
    readonly Dictionary<int, object> values = new();
    /// <summary>Made on this one peer, numbered in order.</summary>
    public ZDOID m_uid = new() { UserID = 1, ID = ++made };
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    /// <summary>The object's prefab and where it stands, kept when its view wakes.</summary>
    internal void Place(string name, Transform t)
    {
        prefab = (name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name).GetStableHashCode();
        position = t.position;
        rotation = t.rotation;
    }

    /// <summary>Raised by every change of a value.</summary>
    public uint DataRevision { get; private set; }
    void Put(int key, object value) { values[key] = value; DataRevision++; }
    T Get<T>(int key, T fallback) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    public Vector3 GetVec3(int key, Vector3 fallback) => Get(key, fallback);
    public float GetFloat(int key, float fallback = 0f) => Get(key, fallback);
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public void Set(int key, int value, bool okForNotOwner = false) => Put(key, value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, bool value) => Set(key, value ? 1 : 0);
    public bool GetBool(int key, bool fallback = false) => GetInt(key, fallback ? 1 : 0) != 0;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while ghosts are made, so they get no saved values.</summary>
    public static bool m_forceDisableInit;
    /// <summary>Set while a saved object is loaded, so its view takes the saved values.</summary>
    public static ZDO m_initZDO;
    ZDO zdo;

    void Awake()
    {
        zdo = m_initZDO ?? (m_forceDisableInit ? null : new ZDO());
        m_initZDO = null;
        if (zdo == null) { return; }
        zdo.Place(name, transform);
        ZDOMan.instance.Add(zdo);
    }

    /// <summary>The object is gone, and its ZDO with it.</summary>
    void OnDestroy()
    {
        if (zdo != null) { ZDOMan.instance.Remove(zdo); }
    }

    readonly Dictionary<string, Delegate> rpcs = new();

    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = handler;

    public const long Everybody = 0L;

    /// <summary>There is one peer here, so a call reaches this object's own handler at once.</summary>
    public void InvokeRPC(long target, string name, params object[] parameters) => InvokeRPC(name, parameters);
    public void InvokeRPC(string name, params object[] parameters)
    {
        if (rpcs.TryGetValue(name, out Delegate handler)) { handler.DynamicInvoke([0L, .. parameters]); }
    }

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    /// <summary>There is one machine here, so it owns every object.</summary>
    public bool IsOwner() => zdo != null;
}

/// <summary>The game's prefabs and the area around the player that is loaded.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Zones of 64 m around the player's zone that are loaded.</summary>
    public int m_activeArea = 2;
    /// <summary>The game's prefabs by name, and those that mods register.</summary>
    internal readonly Dictionary<string, GameObject> prefabs = new();
    readonly List<Material> materials = new();

    void Awake()
    {
        instance = this;
        var holder = new GameObject("_prefabs");
        holder.SetActive(false);
        foreach (string name in new[] { "ironchest", "GrapplingHookWire", "cauldron_chain", "BlackMetalChest_mat", "wood", "stone", "DvergrTownLantern_mat" })
        {
            Mat(name, Color.white);
        }
        foreach (string name in new[] { "forge", "piece_workbench", "piece_stonecutter" }) { Add(holder, name).AddComponent<CraftingStation>(); }
        foreach (string item in new[] { "Chain", "LeatherScraps", "Iron", "Bronze", "BlackMetal", "Wood", "Stone", "FineWood", "Resin", "Lantern_DN", "Thistle", "Dandelion", "Raspberry", "Lantern", "BronzeNails", "Tar", "GreydwarfEye", "SurtlingCore" })
        {
            GameObject go = Add(holder, item);
            var icon = new Texture2D(32, 32) { name = item };
            go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + item.ToLowerInvariant(), m_icons = [Sprite.Create(icon, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f))] };
        }
        AddPiece(holder, "wood_pole", new Vector3(0.2f, 1f, 0.2f), WearNTear.MaterialType.Wood);
        Model(AddPiece(holder, "wood_pole2", new Vector3(0.2f, 2f, 0.2f), WearNTear.MaterialType.Wood), "New", materials[4], new Vector3(0.2f, 2f, 0.2f));
        AddPiece(holder, "iron_grate", new Vector3(1f, 1f, 0.1f), WearNTear.MaterialType.Iron);
        Model(AddPiece(holder, "wood_floor", new Vector3(2f, 0.1f, 2f), WearNTear.MaterialType.Wood), "New/_Combined Mesh [high]", materials[4], new Vector3(2f, 0.1f, 2f));
        GameObject ladder = AddPiece(holder, "wood_stepladder", new Vector3(1f, 2f, 1f), WearNTear.MaterialType.Wood);
        Model(ladder, "New", materials[4], new Vector3(0.8f, 2f, 0.1f));
        foreach (float y in new[] { 0f, 2f }) { Model(ladder, "$hud_snappoint_" + y, null, Vector3.zero).tag = "snappoint"; }
        AddPiece(holder, "stone_wall_4x2", new Vector3(4f, 2f, 1f), WearNTear.MaterialType.Stone);
        Model(AddPiece(holder, "stone_wall_1x1", Vector3.one, WearNTear.MaterialType.Stone), "New", materials[5], Vector3.one);
        Add(holder, "sfx_metalgate_open");
        Add(holder, "sfx_metalgate_close");

        // Banners whose cloth is a plain texture of its own colour; lanterns with their lights; a
        // ceiling brazier; plants.
        for (int n = 1; n <= 11; n++)
        {
            var cloth = new Texture2D(16, 16) { name = "banner" + n };
            cloth.SetPixels(Array.ConvertAll(new Color[256], _ => Color.HSVToRGB(n / 11f, 0.6f, 0.7f)));
            Model(AddPiece(holder, "piece_banner" + n.ToString("00"), new Vector3(1f, 2f, 0.1f), WearNTear.MaterialType.Wood), "default", Mat("Banner" + n + "_mat", Color.white, cloth), new Vector3(1f, 2f, 0.05f));
        }
        Model(prefabs["Lantern"], "default", materials[6], new Vector3(0.2f, 0.3f, 0.2f));
        GameObject dvergr = AddPiece(holder, "piece_dvergr_lantern", new Vector3(0.3f, 0.5f, 0.3f), WearNTear.MaterialType.Iron);
        Model(dvergr, "New/Point Light", null, Vector3.zero).AddComponent<Light>();
        Model(dvergr, "New/flare", null, Vector3.zero);
        GameObject hooded = Cost(AddPiece(holder, "piece_hoodedlantern", new Vector3(0.3f, 0.5f, 0.3f), WearNTear.MaterialType.Iron), "forge", ("Bronze", 1), ("Resin", 1));
        Model(hooded, "default", materials[6], new Vector3(0.3f, 0.5f, 0.3f)).AddComponent<BoxCollider>();
        Model(hooded, "default/Point Light", null, Vector3.zero).AddComponent<Light>();
        Model(hooded, "default/Spot Light", null, Vector3.zero).AddComponent<Light>().type = LightType.Spot;
        Model(prefabs["Lantern_DN"], "attach_back/default", materials[6], new Vector3(0.2f, 0.3f, 0.2f));
        Model(prefabs["Lantern_DN"], "attach_back/default/SFX", null, Vector3.zero);
        GameObject dnLight = Model(prefabs["Lantern_DN"], "attach_back/default/Point Light", null, Vector3.zero);
        dnLight.AddComponent<Light>();
        dnLight.SetActive(false);
        Model(prefabs["Lantern_DN"], "attach_back/default/flare", null, Vector3.zero).SetActive(false);
        GameObject brazier = Cost(AddPiece(holder, "piece_brazierceiling01", new Vector3(0.8f, 1.2f, 0.8f), WearNTear.MaterialType.Iron), "forge", ("Bronze", 2), ("Chain", 1));
        Model(brazier, "chains", materials[2], new Vector3(0.05f, 1.2f, 0.05f)).transform.localPosition = new Vector3(0f, -1.2f, 0f);
        Model(Add(holder, "Thistle"), "model", Mat("thistle", new Color(0.6f, 0.2f, 0.7f)), new Vector3(0.1f, 0.5f, 0.1f));
        Model(Add(holder, "Pickable_Dandelion"), "model", Mat("dandelion", new Color(0.9f, 0.8f, 0.1f)), new Vector3(0.1f, 0.3f, 0.1f));
        Figures(holder);
        Model(AddPiece(holder, "stone_pillar", new Vector3(1f, 2f, 1f), WearNTear.MaterialType.Stone), "New", materials[5], new Vector3(1f, 2f, 1f));
        // The portal's burst: eight sparks in a ring, a tinted material, a light.
        GameObject burst = Add(holder, "fx_portal_stone_connected");
        ParticleSystem sparks = burst.AddComponent<ParticleSystem>();
        sparks.m_particles = Enumerable.Range(0, 8).Select(i => new ParticleSystem.Particle { position = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, startColor = new Color32(255, 128, 51, 200) }).ToArray();
        Material spark = Mat("portal_spark", Color.white);
        spark.SetColor("_TintColor", new Color(1f, 0.5f, 0.2f, 1f));
        burst.AddComponent<ParticleSystemRenderer>().sharedMaterial = spark;
        burst.AddComponent<Light>().range = 4f;
    }

    Material Mat(string name, Color color, Texture2D texture = null)
    {
        var m = new Material(Shader.Find("Custom/Piece")) { name = name };
        m.SetColor("_Color", color);
        m.SetColor("_MetalColor", Color.white);
        m.SetFloat("_Metallic", 0.5f);
        m.SetTexture("_MainTex", texture ?? Texture2D.whiteTexture);
        materials.Add(m);
        return m;
    }

    /// <summary>The child at the path, made as needed; given a material, a box of that size drawn with it.</summary>
    static GameObject Model(GameObject root, string path, Material material, Vector3 size)
    {
        Transform at = root.transform;
        foreach (string part in path.Split('/'))
        {
            Transform next = at.Find(part);
            if (!next) { next = new GameObject(part).transform; next.SetParent(at, false); }
            at = next;
        }
        if (material)
        {
            at.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(size);
            at.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return at.gameObject;
    }

    GameObject Cost(GameObject piece, string station, params (string item, int amount)[] cost)
    {
        Piece p = piece.GetComponent<Piece>();
        p.m_craftingStation = prefabs[station].GetComponent<CraftingStation>();
        p.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = prefabs[c.item].GetComponent<ItemDrop>(), m_amount = c.amount }).ToArray();
        return piece;
    }

    GameObject Add(GameObject holder, string name)
    {
        if (prefabs.TryGetValue(name, out GameObject known)) { return known; }
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        prefabs[name] = go;
        return go;
    }

    GameObject AddPiece(GameObject holder, string name, Vector3 size, WearNTear.MaterialType material)
    {
        GameObject go = Add(holder, name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_" + name;
        go.AddComponent<WearNTear>().m_materialType = material;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return go;
    }

    static Mesh Box(Vector3 size)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) { v.Add(new Vector3((i & 1) == 0 ? -size.x / 2 : size.x / 2, (i & 2) == 0 ? 0 : size.y, (i & 4) == 0 ? -size.z / 2 : size.z / 2)); }
        var mesh = new Mesh { name = "box" };
        mesh.SetVertices(v);
        mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Creates the object of a saved ZDO from the prefab its hash names, as when its area loads again.</summary>
    public GameObject Load(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation());
    }

    public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject go) ? go : null;
    public GameObject GetPrefab(int hash) => prefabs.Values.FirstOrDefault(p => p.name.GetStableHashCode() == hash);

    /// <summary>Whether the point's zone lies beyond the active area around the player.</summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        if (!Player.m_localPlayer) { return false; }
        Vector2s a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        return Math.Max(Math.Abs(a.x - b.x), Math.Abs(a.y - b.y)) > m_activeArea;
    }

    /// <summary>Zones in the active area are loaded at once here.</summary>
    public bool IsAreaReady(Vector3 point) => !OutsideActiveArea(point);
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new();
    void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

/// <summary>Switches a light, and its shadows, off beyond their distances from the camera.</summary>
public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true, m_shadowLod = true;
    public float m_lightDistance = 40f, m_shadowDistance = 20f;
}

public class CraftingStation : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class HitData
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = [];
            public Material m_armorMaterial;
            public bool m_teleportable = true;
        }

        public int m_stack = 1;
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public string m_name = "", m_description = "";
    public bool m_canRotate = true, m_clipEverything, m_noClipping, m_groundPiece, m_groundOnly;
    public bool m_inCeilingOnly, m_notOnFloor, m_notOnWood, m_notOnTiltingSurface;
    public int m_comfort;
    /// <summary>The build menu's tags the piece is listed under, one bit per tag.</summary>
    public int m_usage = 1;
    public bool m_repairPiece, m_removePiece;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = [];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    /// <summary>The snap points (children tagged snappoint) of every piece with a collider within radius of the point.</summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Collider c in Physics.OverlapSphere(point, radius, LayerMask.GetMask("piece", "piece_nonsolid")))
        {
            Piece piece = c.GetComponentInParent<Piece>();
            if (!piece || pieces.Contains(piece)) { continue; }
            pieces.Add(piece);
            points.AddRange(piece.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.CompareTag("snappoint")));
        }
    }
}

/// <summary>A piece's health, its wear from lack of support and its removal.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron }

    static readonly int HealthKey = "health".GetStableHashCode();
    public bool m_noSupportWear = true, m_noRoofWear = true, m_supports = true, m_autoCreateFragments = true;
    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots;
    public MaterialType m_materialType;
    public Vector3 m_comOffset;
    public List<Collider> m_colliders;
    public List<Bounds> m_bounds;
    public float m_health = 100f;
    [NonSerialized] public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) { InvokeRepeating("UpdateWear", 1f, 1f); }
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(HealthKey, m_health) : m_health;

    /// <summary>Takes the damage off the saved health; at none left the piece is removed.</summary>
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (!m_nview || !m_nview.IsValid() || damage <= 0f) { return false; }
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(HealthKey, health);
        if (health <= 0f) { Remove(); }
        return true;
    }

    /// <summary>A piece that wears without support loses a tenth of its health each update while nothing outside it touches it.</summary>
    public void UpdateWear()
    {
        if (!m_nview || !m_nview.IsValid() || !m_noSupportWear) { return; }
        bool supported = Physics.OverlapSphere(transform.position, 0.5f, LayerMask.GetMask("piece", "terrain", "static_solid", "Default"))
            .Any(c => !c.transform.IsChildOf(transform));
        if (!supported) { ApplyDamage(m_health / 10f); }
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid()) { Destroy(blockDrop); }
    }

    /// <summary>The piece is gone from the world.</summary>
    void Destroy(bool blockDrop)
    {
        Object.Destroy(gameObject);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>How far behind the player the camera sits; the wheel moves it.</summary>
    public float m_distance = 4f;
    void Awake() => instance = this;
}

/// <summary>Input as the host sets it: buttons held and the wheel's movement this frame.</summary>
public static class ZInput
{
    public static readonly HashSet<string> s_held = new();
    public static float s_scroll;
    public static bool GetButton(string name) => s_held.Contains(name);
    /// <summary>Buttons and keys (by KeyCode name) pressed this frame.</summary>
    public static readonly HashSet<string> s_down = new();
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key.ToString());
    public static float GetMouseScrollWheel() => s_scroll;
}

public static class MessageHud
{
    public enum MessageType { Center }
}

/// <summary>The texts by key; Localize replaces each $key that has one.</summary>
public class Localization
{
    public static Localization instance { get; } = new();
    readonly Dictionary<string, string> words = new();
    public void AddWord(string key, string text) => words[key] = text;
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

/// <summary>A place of the world; one marked no-build allows no building within its radius.</summary>
public class Location : MonoBehaviour
{
    static readonly List<Location> all = new();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    void Awake() => all.Add(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        all.Any(l => l && l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

/// <summary>A ward: within its radius only players it permits may build.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> all = new();
    public float m_radius = 32f;
    public bool m_enabled = true, m_permitsLocalPlayer;
    void Awake() => all.Add(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !all.Any(a => a && a.m_enabled && !a.m_permitsLocalPlayer && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
    /// <summary>The last message shown to this character, with its keys replaced.</summary>
    public string m_message = "";

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_message = Localization.instance.Localize(msg);
}

/// <summary>The builder: a chosen piece, its ghost at the camera's aim, and placing it.</summary>
public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone, NoRayHits }
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;
    public GameObject m_placementGhost, m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRayMask;
    public float m_scrollAmountThreshold = 0.1f;
    public bool m_placementGhostValid;
    public int m_placeRotation;
    public Dictionary<string, string> m_customData = new();
    public List<ItemDrop.ItemData> m_inventory = new();
    public Rigidbody m_body;
    public float m_maxAirAltitude;
    public bool m_dead, m_attached, m_inCutscene;
    public Vector3 m_lookDir = Vector3.forward;

    public bool IsDead() => m_dead;
    public bool IsAttached() => m_attached;
    public bool InCutscene() => m_inCutscene;
    /// <summary>Teleporting here is done at once, so it is never under way.</summary>
    public bool IsTeleporting() => false;
    /// <summary>Whether portals let the player through with what is carried, or with anything when allowed.</summary>
    public bool IsTeleportable(bool anything) => anything || m_inventory.TrueForAll(i => i.m_shared.m_teleportable);
    public void SetLookDir(Vector3 dir, float transitionTime) { m_lookDir = dir; transform.rotation = Quaternion.LookRotation(dir); }
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
    Piece selected;

    void Awake()
    {
        m_localPlayer = this;
        m_body = gameObject.AddComponent<Rigidbody>();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placementMarkerInstance = new GameObject("placementmarker");
        m_placementMarkerInstance.SetActive(false);
    }

    /// <summary>The host's part: the piece chosen from the hammer's menu, or null to put the hammer away.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        selected = piece;
        if (m_placementGhost) { Destroy(m_placementGhost); }
        m_placementGhost = null;
    }

    public Piece GetSelectedPiece() => selected;
    public bool InPlaceMode() => selected != null;

    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>Whether the player carries what the piece costs; every piece is known here, so only CanBuild asks.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => mode != RequirementMode.CanBuild
        || piece.m_resources.All(r => m_inventory.Where(i => i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name).Sum(i => i.m_stack) >= r.m_amount);

    /// <summary>What the camera's ray meets first: the point, and the piece and ground it belongs to.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
        bool hit = Physics.Raycast(cam ? cam.position : Vector3.zero, cam ? cam.forward : Vector3.down, out RaycastHit at, 50f, m_placeRayMask) && cam;
        point = at.point;
        normal = at.normal;
        piece = hit ? at.collider.GetComponentInParent<Piece>() : null;
        heightmap = hit ? at.collider.GetComponentInParent<Heightmap>() : null;
        waterSurface = null;
        return hit;
    }

    /// <summary>Puts the ghost where the camera's ray meets something and judges the spot: not on a piece that gives no support, nor in a no-build place or a ward.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!selected) { return; }
        if (!m_placementGhost)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = selected.name;
            // On the ghost layer, which the placement ray does not hit.
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = LayerMask.NameToLayer("ghost"); }
        }
        Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
        if (!cam || !Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask))
        {
            m_placementGhost.SetActive(false);
            m_placementMarkerInstance.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementMarkerInstance.SetActive(true);
        m_placementMarkerInstance.transform.position = hit.point;
        WearNTear under = hit.collider.GetComponentInParent<WearNTear>();
        m_placementStatus = under && !under.m_supports ? PlacementStatus.Invalid
            : Location.IsInsideNoBuildLocation(hit.point) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(hit.point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>One frame of build mode: the ghost follows the aim, and a hit builds the piece when the player has what it costs.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { return; }
        float scroll = takeInput ? ZInput.GetMouseScrollWheel() : 0f;
        if (scroll != 0f && CanRotatePiece(selected)) { m_placeRotation += Math.Sign(scroll); }
        else if (scroll != 0f && GameCamera.instance) { GameCamera.instance.m_distance = Mathf.Clamp(GameCamera.instance.m_distance - scroll, 1f, 6f); }
        UpdatePlacementGhost(false);
        if (!takeInput || !ZInput.GetButtonDown("Attack") || !m_placementGhost) { return; }
        if (HaveRequirements(selected, RequirementMode.CanBuild)) { TryPlacePiece(selected); }
        else { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); }
    }

    /// <summary>Whether the wheel turns the piece; where it may not, the wheel zooms the camera.</summary>
    bool CanRotatePiece(Piece piece) => piece && piece.m_canRotate;

    /// <summary>Builds the piece where its ghost stands, when the spot is valid.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid || !m_placementGhost)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        foreach (IPlaced p in placed.GetComponentsInChildren<IPlaced>()) { p.OnPlaced(); }
        return true;
    }
}
