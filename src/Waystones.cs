/*
 * Registers two hammer pieces cloned from the stone pillar, a hub and a smaller stone, and joins
 * them into networks that the server works out from world objects on each request. A press on a
 * stone is timed in Waystone.Update, then Ask sends the stone's position and a mode to the server.
 * RPC_Ask gathers the nearest hub within reach and every stone whose nearest hub it is, and sends
 * that list back to the asking peer only. RPC_List drops any answer whose echoed position differs
 * from the latest ask in s_askedAt, then either travels to the hub or opens the list window.
 * Travel applies the portal blocks, then snaps the player beside a nearby loaded stone or
 * teleports, marking both ends with a half-size portal burst that RainbowFx recolours; Bind must
 * run before any network is listed, since Network reads Reach.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// <para>Each Bautasteinn joins the network of the nearest Bifröst Stone within reach.
/// A short press at a Bautasteinn goes to its Bifröst Stone; a hold, or a press at the
/// Bifröst Stone, lists the whole network. Unnamed Bautasteinns are called by their
/// direction and distance from the Bifröst Stone.</para>
/// </summary>
internal static class Waystones
{
    // One stone of a network, as sent from the server to the client.
    internal struct Entry
    {
        /// <summary>
        /// Set by the server from the object's prefab hash, not from the stone's own component.
        /// </summary>
        internal bool Hub;
        internal Vector3 Position;
        internal Quaternion Rotation;
        /// <summary>
        /// Cleaned on both sides and may be empty, in which case DisplayName builds a name.
        /// </summary>
        internal string Name;
    }

    /// <summary>
    /// The hashes below are made from these same strings, and Network sorts world objects by
    /// comparing their prefab hash with them.
    /// </summary>
    internal const string HubName = "SolteDor_BifrostStone";
    internal const string StoneName = "SolteDor_Bautasteinn";
    internal static readonly int HubHash = HubName.GetStableHashCode();
    internal static readonly int StoneHash = StoneName.GetStableHashCode();
    /// <summary>
    /// ZDO key for a stone's name, read by the server's list and by the hover text.
    /// </summary>
    internal static readonly int NameKey = "SolteDor_wayName".GetStableHashCode();

    /// <summary>
    /// Seconds a press must last before Update treats it as a hold.
    /// </summary>
    internal const float HoldTime = 0.4f;
    /// <summary>
    /// RegisterRpcs must bind both routes before Ask is of any use.
    /// </summary>
    private const string AskRpc = "SolteDor_WayAsk";
    private const string ListRpc = "SolteDor_WayList";

    /// <summary>
    /// Both stay null until Bind runs.
    /// </summary>
    internal static ConfigEntry<float> Reach;
    internal static ConfigEntry<bool> CarryAll;

    /// <summary>
    /// Target heights in metres: Make scales each mesh to span this height and puts the centre of
    /// mass at half of it.
    /// </summary>
    internal const float HubHeight = 2.6f;
    internal const float StoneHeight = 1.3f;

    /// <summary>
    /// Position of this client's latest ask, checked against each answer's echoed position.
    /// </summary>
    private static Vector3 s_askedAt;

    internal static void Bind(ConfigFile config)
    {
        // Admin-only and clamped to 20–500 m.
        Reach = config.Bind("2 - Stones", "Stones: reach", 200f,
            new ConfigDescription(
                "How far (metres) a Bautasteinn may stand from its Bifröst Stone. Each Bautasteinn joins the nearest Bifröst Stone within this reach.",
                new AcceptableValueRange<float>(20f, 500f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Passed to IsTeleportable in Travel.Go.
        CarryAll = config.Bind("2 - Stones", "Stones: carry anything", true,
            new ConfigDescription(
                "Players may travel by the stones carrying ore and other items that portals refuse.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Both pieces sit on the hammer's Misc tab and need a workbench; only the hub needs Surtling
    /// cores.
    /// </summary>
    internal static void Create()
    {
        Make(HubName, "$piece_soltedor_bifrost", "$piece_soltedor_bifrost_description", true,
            new RequirementConfig("Stone", 20, 0, true),
            new RequirementConfig("GreydwarfEye", 10, 0, true),
            new RequirementConfig("SurtlingCore", 2, 0, true));
        Make(StoneName, "$piece_soltedor_bauta", "$piece_soltedor_bauta_description", false,
            new RequirementConfig("Stone", 8, 0, true),
            new RequirementConfig("GreydwarfEye", 2, 0, true));
    }

    /// <summary>One stone piece cloned from the stone pillar, wearing its own model when it loads.</summary>
    private static void Make(string name, string title, string description, bool hub, params RequirementConfig[] cost)
    {
        // The clone keeps whatever components the pillar has, and the steps below look them up and
        // edit them if present.
        CustomPiece custom = new(name, "stone_pillar", new PieceConfig
        {
            Name = title,
            Description = description,
            PieceTable = "Hammer",
            Category = "Misc",
            CraftingStation = "piece_workbench",
            Requirements = cost
        });
        GameObject prefab = custom.PiecePrefab;
        // With no source prefab the piece is never added.
        if (!prefab)
        {
            Debug.LogWarning("[SolteDor] stone_pillar not found; no " + name + ".");
            return;
        }

        string head = hub ? "bifrost" : "bautasteinn";
        float height = hub ? HubHeight : StoneHeight;
        // A null mesh leaves the pillar's look untouched below.
        Mesh headMesh = Assets.LoadMesh(head, 1.0f);
        PieceLook headLook = headMesh
            ? new PieceLook(head, 1.0f, 0.0f, "ironchest", null, 0f)
            : null;

        // Remove the pillar's model and colliders and put the stone's own mesh in,
        // scaled to the stone's height.
        if (headMesh && headLook != null)
        {
            // The children are first copied into a list, so destroying them does not change the
            // set being walked; destruction is immediate, so the model and collider added below
            // are the only ones present.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
            {
                Object.DestroyImmediate(child.gameObject);
            }
            foreach (Collider own in prefab.GetComponents<Collider>())
            {
                Object.DestroyImmediate(own);
            }

            // Makes the mesh's height equal the target: a mesh 5.2 units tall for the hub gives
            // 2.6 / 5.2 = 0.5. The 0.01 floor keeps a flat mesh from dividing by zero.
            float scale = height / Mathf.Max(0.01f, headMesh.bounds.size.y);

            // An outer holder with the scaled mesh beneath it; the wear states below all point at
            // this holder.
            GameObject model = new("New") { layer = prefab.layer };
            model.transform.SetParent(prefab.transform, false);
            GameObject mesh = new("model") { layer = prefab.layer };
            mesh.transform.SetParent(model.transform, false);
            mesh.transform.localScale = Vector3.one * scale;
            mesh.AddComponent<MeshFilter>().sharedMesh = headMesh;
            mesh.AddComponent<MeshRenderer>().sharedMaterial = headLook.Material;
            // A convex collider built from the same mesh takes the place of the removed pillar
            // colliders.
            MeshCollider remesh = mesh.AddComponent<MeshCollider>();
            remesh.sharedMesh = headMesh;
            remesh.convex = true;

            // Every wear state shows the new model.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                // Clears the wet model and fragment roots, which could refer to the pillar's
                // removed children.
                wear.m_wet = null;
                wear.m_fragmentRoots = null;
                // Half the target height, e.g. 1.3 m up for the hub.
                wear.m_comOffset = new Vector3(0f, height / 2f, 0f);
                wear.m_materialType = WearNTear.MaterialType.Iron;
            }
        }
        else
        {
            Debug.LogWarning("[SolteDor] The " + head + " model is missing; " + name + " keeps the stone pillar's look.");
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece)
        {
            // No comfort, and the piece may also be placed off the ground.
            piece.m_comfort = 0;
            piece.m_groundOnly = false;
        }

        // StoneGlow is added only when the custom mesh loaded, keyed by the mesh's name.
        prefab.AddComponent<Waystone>().Hub = hub;
        prefab.AddComponent<ShipSteady>();
        if (headMesh)
        {
            prefab.AddComponent<StoneGlow>().Kind = head;
        }

        // The icon is rendered from the piece's own meshes.
        if (headMesh && piece)
        {
            // Rendered at a slight tilt; a failed render keeps the pillar's icon.
            Sprite icon = PieceIcons.FromRenderers(name, prefab, Quaternion.Euler(8f, 20f, 0f));
            if (icon)
            {
                piece.m_icon = icon;
            }
            Plugin.Debug("Stones: icon for " + name + " " + (icon != null));
        }
        // Registered even when the custom model failed, so the piece still exists with the
        // pillar's look.
        PieceManager.Instance.AddPiece(custom);
    }

    // --- listing a network ----------------------------------------------

    internal static void RegisterRpcs()
    {
        // Without a routed RPC instance nothing is registered, and Ask likewise does nothing.
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.Register<Vector3, int>(AskRpc, RPC_Ask);
        ZRoutedRpc.instance.Register<ZPackage>(ListRpc, RPC_List);
    }

    private static void RPC_Ask(long sender, Vector3 at, int what)
    {
        // Only the server answers an ask.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        // Layout: mode, the asked position echoed back, count, then per entry the hub flag,
        // position, rotation and name, the order RPC_List reads them in.
        ZPackage answer = new();
        answer.Write(what);
        answer.Write(at);
        List<Entry> entries = Network(at);
        answer.Write(entries.Count);
        foreach (Entry entry in entries)
        {
            answer.Write(entry.Hub);
            answer.Write(entry.Position);
            answer.Write(entry.Rotation);
            // A null name goes out as an empty string.
            answer.Write(entry.Name ?? "");
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, answer);
    }

    /// <summary>
    /// The Bifröst Stone nearest to <paramref name="at"/> within reach, and every
    /// Bautasteinn nearest to <i>that</i> Bifröst Stone within reach of it, nearest first.
    /// </summary>
    internal static List<Entry> Network(Vector3 at)
    {
        // The search covers three times reach: a hub's stones lie up to 2 × reach from the spot,
        // and a rival hub for such a stone lies up to one more reach beyond. With reach 200 the
        // search radius is 600 m.
        float reach = Reach.Value;
        List<ZDO> found = Find(at, reach * 3f);
        List<ZDO> hubs = new();
        List<ZDO> stones = new();
        foreach (ZDO z in found)
        {
            int hash = z.GetPrefab();
            if (hash == HubHash) hubs.Add(z);
            else if (hash == StoneHash) stones.Add(z);
        }

        List<Entry> list = new();
        // No hub within reach gives an empty list, which the client reports as no hub.
        ZDO hub = Nearest(hubs, at, reach);
        if (hub == null)
        {
            return list;
        }
        list.Add(ToEntry(hub, true));

        List<Entry> stonesOfHub = new();
        foreach (ZDO z in stones)
        {
            // A stone belongs here only if this hub is its nearest within reach; a stone between
            // two hubs goes to the closer one.
            if (Nearest(hubs, z.GetPosition(), reach) == hub)
            {
                stonesOfHub.Add(ToEntry(z, false));
            }
        }
        // Nearest to the hub first; entry 0 stays the hub itself.
        stonesOfHub.Sort((a, b) => Vector3.Distance(a.Position, hub.GetPosition())
            .CompareTo(Vector3.Distance(b.Position, hub.GetPosition())));
        list.AddRange(stonesOfHub);
        return list;
    }

    private static Entry ToEntry(ZDO z, bool hub)
    {
        return new Entry
        {
            Hub = hub,
            Position = z.GetPosition(),
            Rotation = z.GetRotation(),
            Name = Clean(z.GetString(NameKey, ""))
        };
    }

    /// <summary>
    /// Starting from reach means nothing farther counts; with &lt;= a stone exactly at reach
    /// qualifies, and of several at equal distance the last in the list wins.
    /// </summary>
    private static ZDO Nearest(List<ZDO> list, Vector3 at, float reach)
    {
        ZDO best = null;
        float bestDist = reach;
        foreach (ZDO z in list)
        {
            float d = Vector3.Distance(z.GetPosition(), at);
            if (d <= bestDist)
            {
                bestDist = d;
                best = z;
            }
        }
        return best;
    }

    /// <summary>
    /// Zones are 64 m wide, so a 600 m radius gives 10 rings, a 21 × 21 block of zones; that square
    /// reaches past the radius, and objects are not filtered by distance here.
    /// </summary>
    private static List<ZDO> Find(Vector3 at, float radius)
    {
        List<ZDO> list = new();
        HashSet<ZoneSystem.SectorIndex> sectors = new();
        Vector2s zone = ZoneSystem.GetZone(at);
        int rings = Mathf.CeilToInt(radius / 64f);
        for (int dx = -rings; dx <= rings; dx++)
        {
            for (int dy = -rings; dy <= rings; dy++)
            {
                ZDOMan.instance.FindObjects(new Vector2s((short)(zone.x + dx), (short)(zone.y + dy)), list, sectors);
            }
        }
        return list;
    }

    /// <summary>
    /// Strips angle brackets so a name cannot carry rich-text tags, and trims spaces; null gives an
    /// empty string.
    /// </summary>
    internal static string Clean(string text)
    {
        return string.IsNullOrEmpty(text) ? "" : text.Replace("<", "").Replace(">", "").Trim();
    }

    /// <summary>Asks the server which network this spot is in, and everything in it.</summary>
    internal static void Ask(Vector3 at, int what)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        // Only the answer to this ask will be acted on.
        s_askedAt = at;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, at, what);
    }

    private static void RPC_List(long sender, ZPackage pkg)
    {
        // The answer is ignored without a local player.
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return;
        }
        int what = pkg.ReadInt();
        Vector3 from = pkg.ReadVector3();
        int count = pkg.ReadInt();
        // Each entry takes at least a bool, a Vector3, a Quaternion and a string length.
        if (count < 0 || count > (pkg.Size() - pkg.GetPos()) / 30)
        {
            return;
        }
        List<Entry> entries = new(count);
        for (int i = 0; i < count; i++)
        {
            Entry entry = new();
            entry.Hub = pkg.ReadBool();
            entry.Position = pkg.ReadVector3();
            entry.Rotation = pkg.ReadQuaternion();
            // Cleaned again here, whatever the server sent.
            entry.Name = Clean(pkg.ReadString());
            entries.Add(entry);
        }
        Plugin.Debug("Stones: answer " + what + " from " + from + ", " + count + " in the network.");

        // An answer to a question already overtaken is dropped.
        if (Vector3.Distance(from, s_askedAt) > 0.5f)
        {
            return;
        }
        if (entries.Count == 0)
        {
            me.Message(MessageHud.MessageType.Center, "$soltedor_way_nohub");
            return;
        }

        // The Bifröst Stone is the first entry, whatever it is named.
        if (what == 0)
        {
            Travel.Go(me, entries[0]);
            return;
        }
        WayWindow.Open(entries, from);
    }

    /// <summary>The stone's own name; else its piece name, and for a Bautasteinn its direction and distance from the Bifröst Stone.</summary>
    internal static string DisplayName(Entry e, Entry hub)
    {
        // A stored name always wins.
        if (!string.IsNullOrEmpty(e.Name))
        {
            return e.Name;
        }
        if (e.Hub)
        {
            return Localization.instance.Localize("$piece_soltedor_bifrost");
        }
        // Flat offset from the hub; Atan2(x, z) gives the bearing with +z as N and +x as E. E.g.
        // 100 m east and 100 m south gives 135°, 135 / 45 = 3, so SE and 141 m; the final % 8
        // folds bearings of 337.5° and up back to N.
        Vector3 delta = e.Position - hub.Position;
        delta.y = 0f;
        string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        int sector = Mathf.RoundToInt((Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg + 360f) % 360f / 45f) % 8;
        return Localization.instance.Localize("$piece_soltedor_bauta") + " " + points[sector] + " "
            + Mathf.RoundToInt(delta.magnitude).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
    }
}

/// <summary>
/// <para>A stone's hover text, use and naming. A press is timed in Update: held long
/// enough it lists the network, released sooner it goes to the Bifröst Stone (or lists
/// the network at the Bifröst Stone itself). Alt-use opens the naming box where the
/// player may build.</para>
/// </summary>
public sealed class Waystone : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    /// <summary>
    /// Set on the prefab by Make; it chooses the hover wording and whether a short press travels or
    /// lists.
    /// </summary>
    public bool Hub;

    private ZNetView m_nview;

    /// <summary>
    /// Static, so only one press across all stones is timed at a time, and a new press on any stone
    /// replaces the last.
    /// </summary>
    private static Waystone s_pressed;
    private static float s_pressTime;
    /// <summary>
    /// Set when a hold fires; s_pressed is cleared at the same moment, so Update stops for this
    /// press.
    /// </summary>
    private static bool s_held;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Without a network view or object the component turns itself off, so Update and the name
        // RPC never run.
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        m_nview.Register<string>("SolteDor_SetWayName", RPC_SetName);
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverName()
    {
        return Hub ? "$piece_soltedor_bifrost" : "$piece_soltedor_bauta";
    }

    public string GetHoverText()
    {
        // The name is added in quotes only when one is set.
        string name = GetText();
        string head = Localization.instance.Localize(GetHoverName())
            + (string.IsNullOrEmpty(name) ? "" : " \"" + name + "\"");
        string use = Hub
            ? "[<color=yellow><b>$KEY_Use</b></color>] $soltedor_way_list"
            : "[<color=yellow><b>$KEY_Use</b></color>] $soltedor_way_tohub\n"
              + "[$soltedor_way_hold <color=yellow><b>$KEY_Use</b></color>] $soltedor_way_list";
        use += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $soltedor_way_name";
        return head + "\n" + Localization.instance.Localize(use);
    }

    /// <summary>
    /// Starts timing a press; <see cref="Update"/> decides between a press and a hold.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Key repeats and any user but the local player are ignored.
        if (hold || !(user is Player me) || me != Player.m_localPlayer)
        {
            return false;
        }
        if (alt)
        {
            // Where a ward denies access, naming is refused but the press is still consumed.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }
            // The name is capped at 20 characters; the box hands its result to SetText.
            TextInput.instance.RequestText(this, "$soltedor_way_name", 20);
            return true;
        }
        // Only the press is recorded; Update on this stone decides what it was.
        s_pressed = this;
        s_pressTime = Time.time;
        s_held = false;
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Update()
    {
        if (s_pressed != this)
        {
            return;
        }
        // Either the keyboard or the gamepad use button counts as still down.
        bool down = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        float held = Time.time - s_pressTime;
        // The time test comes first, so a press lasting 0.4 s or more lists the network even on a
        // Bautasteinn, and the later release goes unseen. Released at 0.2 s, a Bautasteinn asks
        // mode 0 while the hub asks mode 1.
        if (!s_held && held >= Waystones.HoldTime)
        {
            s_held = true;
            s_pressed = null;
            Waystones.Ask(transform.position, 1);
        }
        else if (!down)
        {
            s_pressed = null;
            Waystones.Ask(transform.position, Hub ? 1 : 0);
        }
    }

    public string GetText()
    {
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return "";
        }
        // Cleaned on read as well.
        return Waystones.Clean(m_nview.GetZDO().GetString(Waystones.NameKey, ""));
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            // Sent to the object's owner, who alone writes the name.
            m_nview.InvokeRPC("SolteDor_SetWayName", Waystones.Clean(text));
        }
    }

    private void RPC_SetName(long sender, string text)
    {
        // Only the owner writes the ZDO, so the name syncs from one place.
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(Waystones.NameKey, Waystones.Clean(text));
        }
    }
}

/// <summary>
/// <para>Takes the player to a stone, under the same blocks a portal has. A loaded stone
/// close by sets the player down on free ground beside it at once; otherwise the player
/// is teleported in front of it.</para>
/// <para>The portal's burst, shrunk half, marks where you leave and where you arrive.</para>
/// </summary>
internal static class Travel
{
    /// <summary>
    /// Starting at -10 lets the first trip through; trips less than a second apart are dropped.
    /// </summary>
    private static float s_last = -10f;
    internal const float EffectScale = 0.5f;

    internal static void Go(Player player, Waystones.Entry target)
    {
        // These cases return with no message.
        if (Time.time - s_last < 1.0f || player.IsTeleporting() || player.IsDead() || player.InCutscene())
        {
            return;
        }
        if (player.IsAttached())
        {
            player.Message(MessageHud.MessageType.Center, "$soltedor_way_attached");
            return;
        }

        ZoneSystem sys = ZoneSystem.instance;
        // World settings that block portals block the stones too, with the portal's own messages;
        // the boss rule applies while a boss event runs or an active boss is recorded.
        if (sys != null && sys.GetGlobalKey(GlobalKeys.NoPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return;
        }
        if (sys != null && sys.GetGlobalKey(GlobalKeys.NoBossPortals)
            && (RandEventSystem.instance.GetBossEvent() != null
                || (sys.GetGlobalKey(GlobalKeys.activeBosses, out float boss) && boss > 0f)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
            return;
        }

        // CarryAll lets players carry what portals refuse.
        if (!player.IsTeleportable(Waystones.CarryAll.Value))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        // The cooldown starts only once every block has passed.
        s_last = Time.time;

        // Out in front of the stone.
        Vector3 dir = target.Rotation * Vector3.forward;

        // A loaded area close by: set the player down beside the stone at once.
        if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target.Position)
            && Vector3.Distance(player.transform.position, target.Position) < 300f)
        {
            Vector3 spot = FreeSpot(target.Position, target.Rotation, out Vector3 look);
            Effect(player.transform.position);
            // Transform and rigidbody are both moved and velocity zeroed, so no momentum carries
            // over; the air altitude is reset so the jump is not taken as a fall.
            player.transform.position = spot;
            player.m_body.position = spot;
            player.m_body.linearVelocity = Vector3.zero;
            player.m_maxAirAltitude = spot.y;
            player.SetLookDir(look, 0f);
            Effect(spot);
            Plugin.Debug("Stones: snapped to " + spot);
            return;
        }

        // 1.4 m in front and 0.5 m up, facing the way the stone faces.
        player.TeleportTo(target.Position + dir * 1.4f + Vector3.up * 0.5f, target.Rotation, true);
        Plugin.Debug("Stones: teleport to " + target.Position);
    }

    /// <summary>A patch of ground with nothing in it, beside the stone; falls back to before it.</summary>
    private static Vector3 FreeSpot(Vector3 stone, Quaternion rotation, out Vector3 look)
    {
        // Tried front, back, right, left in the stone's frame, each flattened onto the ground
        // plane.
        Vector3[] offsets = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        int ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        foreach (Vector3 offset in offsets)
        {
            Vector3 dir = rotation * offset;
            dir.y = 0f;
            dir.Normalize();
            // Casts 4 m down from 2.2 m above a point 1.4 m out, so ground from 2.2 m above to 1.8
            // m below the stone's base is found.
            if (Physics.Raycast(stone + dir * 1.4f + Vector3.up * 2.2f, Vector3.down, out RaycastHit hit, 4f, ground))
            {
                Vector3 point = hit.point + Vector3.up * 0.05f;
                // Free if a 0.35 m capsule with sphere centres 0.45 and 1.6 m up, spanning 0.1 to
                // 1.95 m, touches nothing on these layers.
                if (!Physics.CheckCapsule(point + Vector3.up * 0.45f, point + Vector3.up * 1.6f, 0.35f, ground))
                {
                    look = dir;
                    return point;
                }
            }
        }
        // With no free spot, the player goes 1.4 m before the stone and 0.5 m up; a stone tipped
        // so far that its forward is near vertical falls back to world forward.
        Vector3 same = rotation * Vector3.forward;
        same.y = 0f;
        look = same.sqrMagnitude > 0.01f ? same.normalized : Vector3.forward;
        return stone + look * 1.4f + Vector3.up * 0.5f;
    }

    private static void Effect(Vector3 at)
    {
        // Looked up in the scene, then in Jotunn's prefabs; without a scene no burst is spawned.
        GameObject prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("fx_portal_stone_connected")
              ?? PrefabManager.Instance.GetPrefab("fx_portal_stone_connected")
            : null;
        if (prefab == null)
        {
            return;
        }
        // The portal's burst, shrunk half, its particles scaled with it.
        GameObject fx = Object.Instantiate(prefab, at, Quaternion.identity);
        fx.transform.localScale = Vector3.one * EffectScale;
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        foreach (Light light in fx.GetComponentsInChildren<Light>(true))
        {
            // A light's range does not follow its transform's scale, so it is halved by hand.
            light.range *= EffectScale;
        }
        // RainbowFx recolours this burst from its next frame on.
        fx.AddComponent<RainbowFx>();
    }
}

/// <summary>
/// <para>Colours the travel burst's particles by their angle around its middle, the
/// wheel turning once every three seconds; its lights take the turning hue too.</para>
/// </summary>
internal sealed class RainbowFx : MonoBehaviour
{
    /// <summary>
    /// One full turn of the hue wheel every 3 s.
    /// </summary>
    private const float TurnSeconds = 3f;

    /// <summary>
    /// Reused between frames and grown only when a system holds more particles than it fits.
    /// </summary>
    private ParticleSystem.Particle[] m_buffer = new ParticleSystem.Particle[256];
    private ParticleSystem[] m_systems;
    /// <summary>
    /// The renderers' own material copies, which go with the burst.
    /// </summary>
    private readonly List<Material> m_copies = new List<Material>();
    private Light[] m_lights;
    private float m_start;

    /// <summary>
    /// Particles only; the lights use 0.6.
    /// </summary>
    private const float Saturation = 0.75f;

    private void Awake()
    {
        m_start = Time.time;
        m_systems = GetComponentsInChildren<ParticleSystem>(true);

        // The materials' tints are made grey at their own brightness, so only the
        // particles' assigned colour shows.
        foreach (ParticleSystem ps in m_systems)
        {
            // Reading r.material gives this renderer its own copy, so the shared portal material
            // is left as it was.
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null || r.material == null)
            {
                continue;
            }
            m_copies.Add(r.material);
            foreach (string prop in new[] { "_TintColor", "_Color", "_EmissionColor" })
            {
                if (!r.material.HasProperty(prop))
                {
                    continue;
                }
                Color c = r.material.GetColor(prop);

                // E.g. a tint of (1, 0.5, 0.2) becomes (1, 1, 1), keeping its alpha.
                float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                r.material.SetColor(prop, new Color(v, v, v, c.a));
            }
        }
        m_lights = GetComponentsInChildren<Light>(true);
    }

    private void OnDestroy()
    {
        foreach (Material copy in m_copies)
        {
            Destroy(copy);
        }
    }

    private void LateUpdate()
    {
        // Grows without bound; each use wraps it into 0–1.
        float hue = (Time.time - m_start) / TurnSeconds;
        Vector3 origin = transform.position;
        foreach (ParticleSystem ps in m_systems)
        {
            if (ps == null)
            {
                continue;
            }
            int n = ps.particleCount;
            if (n == 0)
            {
                continue;
            }
            if (m_buffer.Length < n)
            {
                m_buffer = new ParticleSystem.Particle[n];
            }
            // Only as many particles as GetParticles returns are recoloured and written back.
            n = ps.GetParticles(m_buffer, n);

            // Particle positions are in world space or in the system's local space.
            bool world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < n; i++)
            {
                // Each position is taken relative to the burst's centre.
                Vector3 pos = world
                    ? m_buffer[i].position - origin
                    : ps.transform.TransformPoint(m_buffer[i].position) - origin;
                // The particle's angle in the x–z plane as a fraction of a turn, plus the turns
                // elapsed, wrapped to 0–1. E.g. a particle on the +x side at 1.5 s gets 0 + 0.5 =
                // 0.5.
                float h = Mathf.Repeat(Mathf.Atan2(pos.z, pos.x) / (Mathf.PI * 2f) + hue, 1f);
                Color32 old = m_buffer[i].startColor;
                Color c = Color.HSVToRGB(h, Saturation, 1f);
                // Each particle keeps its own alpha, so its fading still shows.
                m_buffer[i].startColor = new Color32(
                    (byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), old.a);
            }
            ps.SetParticles(m_buffer, n);
        }

        foreach (Light l in m_lights)
        {
            if (l != null)
            {
                // The lights take the plain turning hue, less saturated than the particles.
                l.color = Color.HSVToRGB(Mathf.Repeat(hue, 1f), 0.6f, 1f);
            }
        }
    }
}
