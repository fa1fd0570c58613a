/*
 * Drives the stone and hub pieces through World.Build and a Press helper that interacts and then
 * holds Use. A short press travels to the nearest hub, a hold opens a list window under the GUI
 * front whose buttons travel on click, and interacting with the text flag opens a box that names
 * the stone. Each test builds at x -2000 with its own z so other tests' hubs and stones stay out
 * of reach. Results are read from the player's message and position and from the window after
 * Time.Advance runs frames, and the global key and config entry changed in one test are set back
 * straight after.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolteDor.Tests;

public class WaystoneTests
{
    /// <summary>
    /// turn rotates the piece about y, which also turns where a traveller is set down beside it
    /// (see the far stone turned 90°).
    /// </summary>
    static Waystone Stone(string name, Vector3 at, float turn = 0f) => World.Build(name, at, turn).GetComponent<Waystone>();

    /// <summary>A press of Use on the stone, held for the seconds given, then one frame more.</summary>
    static void Press(Waystone stone, float seconds)
    {
        // 1.1 s passes before each interact, so presses made one after another within a test are
        // spaced apart.
        Time.Advance(1.1f);
        stone.Interact(World.Player, false, false);
        // Use is held in ZInput for the given time: the tests use 0.1 s as a short press and 0.5 s
        // as a hold that opens the list.
        ZInput.s_held.Add("Use");
        Time.Advance(seconds);
        ZInput.s_held.Remove("Use");
        // One frame after the release lets the stone act on the press.
        Time.Advance(0.02f);
    }

    /// <summary>
    /// Null whenever no list window is open, since Transform.Find returns null when no child has
    /// the name.
    /// </summary>
    static Transform Window => GuiFront().Find("SolteDor_StoneNetwork");

    static Transform GuiFront() => GUIManager.CustomGUIFront.transform;

    [Fact]
    public void CreateClonesTheHubAndTheStoneFromTheStonePillarWithTheirHeadsAndGlowAfterBind()
    {
        // Reading World.Player first builds the world and loads the plugin, so the prefabs are
        // registered.
        _ = World.Player;
        GameObject hub = PrefabManager.Instance.GetPrefab(Waystones.HubName);
        Assert.True(hub.GetComponent<Waystone>().Hub);
        Assert.Equal("bifrost", hub.transform.Find("New/model").GetComponent<MeshFilter>().sharedMesh.name);
        // The worn object is the "New" child, the one that holds the model.
        Assert.Same(hub.transform.Find("New").gameObject, hub.GetComponent<WearNTear>().m_worn);
        Assert.Equal("bautasteinn", PrefabManager.Instance.GetPrefab(Waystones.StoneName).GetComponent<StoneGlow>().Kind);
        Assert.False(PrefabManager.Instance.GetPrefab(Waystones.StoneName).GetComponent<Waystone>().Hub);
    }

    [Fact]
    public void AStoneIsNamedThroughTheTextBoxOutsideAWardAndShowsItOnHover()
    {
        Waystone stone = Stone(Waystones.StoneName, new Vector3(-2000f, 0f, -2000f));
        Assert.True(stone.Interact(World.Player, false, true));
        // The entry has outer spaces and angle brackets, yet Home is stored, so the name is
        // trimmed and the brackets stripped.
        TextInput.instance.OnEnter(" <Home> ");
        Assert.Equal("Home", stone.GetComponent<ZNetView>().GetZDO().GetString(Waystones.NameKey));
        Assert.StartsWith("Stabil \"Home\"\n", stone.GetHoverText());
        // No hub stands near this stone, so a press reports none within reach.
        Press(stone, 0.1f);
        Assert.Equal("No network hub within reach", World.Player.m_message);

        // A hand-built SolteDor_WayList reply for a position 1 m off the stone must be ignored,
        // leaving the cleared message empty.
        var stale = new ZPackage();
        stale.Write(0);
        stale.Write(stone.transform.position + Vector3.right);
        stale.Write(0);
        World.Player.m_message = "";
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SolteDor_WayList", stale);
        Assert.Equal("", World.Player.m_message);

        // Inside a ward the interact still returns true, but no text box opens.
        var ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = stone.transform.position;
        Assert.True(stone.Interact(World.Player, false, true));
        Assert.False(TextInput.instance.IsVisible());
        Object.Destroy(ward.gameObject);
    }

    [Fact]
    public void AShortPressAtAStoneGoesToItsNearestHubBesideItWithTheRainbowBurst()
    {
        // Hubs at 0 and 300 m in x with the stone at 120, so the first hub is nearer (120 m
        // against 180 m).
        Vector3 hubAt = new(-2000f, 0f, -1000f);
        Stone(Waystones.HubName, hubAt);
        Stone(Waystones.HubName, hubAt + new Vector3(300f, 0f, 0f));
        Waystone stone = Stone(Waystones.StoneName, hubAt + new Vector3(120f, 0f, 0f));
        World.Player.transform.position = stone.transform.position + new Vector3(0f, 0f, 2f);
        Press(stone, 0.1f);
        // The player lands 1.4 m along z from the unturned hub and 0.05 m up, and m_maxAirAltitude
        // is set to that landing height.
        Assert.Equal(hubAt + new Vector3(0f, 0.05f, 1.4f), World.Player.transform.position);
        Assert.Equal(hubAt.y + 0.05f, World.Player.m_maxAirAltitude);

        Time.Advance(0.02f);
        // Last() takes the most recent burst.
        RainbowFx burst = Resources.FindObjectsOfTypeAll<RainbowFx>().Last();
        ParticleSystem sparks = burst.GetComponent<ParticleSystem>();
        Assert.Equal(0.5f, burst.transform.localScale.x);
        Assert.Equal(ParticleSystemScalingMode.Hierarchy, sparks.main.scalingMode);
        // Particles get differing colours, each with alpha 200 out of 255.
        Assert.NotEqual((Color)sparks.m_particles[0].startColor, (Color)sparks.m_particles[4].startColor);
        Assert.Equal(200, sparks.m_particles[0].startColor.a);
    }

    [Fact]
    public void AHoldListsTheHubAndItsStonesNearestFirstAndAClickTravelsThere()
    {
        // Stones at 100 m north, 150 m east and 250 m north; the list shows the hub, then the
        // stones nearest first, and leaves out the 250 m one.
        Vector3 hubAt = new(-2000f, 0f, 0f);
        Stone(Waystones.HubName, hubAt);
        Waystone near = Stone(Waystones.StoneName, hubAt + new Vector3(0f, 0f, 100f));
        Stone(Waystones.StoneName, hubAt + new Vector3(150f, 0f, 0f));
        Stone(Waystones.StoneName, hubAt + new Vector3(0f, 0f, 250f));
        World.Player.transform.position = near.transform.position + new Vector3(2f, 0f, 0f);
        Press(near, 0.5f);
        Assert.Equal(new[] { "Gjallarbrú (bifrost stone)", "Stabil N 100 m  (you are here)", "Stabil E 150 m" },
            Window.GetComponentsInChildren<Button>().Select(b => b.name));
        // The stone the player stands at is listed but cannot be clicked.
        Assert.False(Window.GetComponentsInChildren<Button>()[1].interactable);

        Window.GetComponentsInChildren<Button>()[2].Press();
        Time.Advance(0.02f);
        // The click closes the window and moves the player 150 m east, to the east stone.
        Assert.Null(Window);
        Assert.Equal(150f, World.Player.transform.position.x - hubAt.x, 0);
    }

    [Fact]
    public void TheListShowsFourteenThenHowManyMoreAndClosesOnUseEscapeOrDeathButNotTheMenu()
    {
        Vector3 hubAt = new(-2000f, 0f, 1000f);
        Waystone hub = Stone(Waystones.HubName, hubAt);
        // Fifteen stones at 10 m steps plus the hub make 16 entries; 14 buttons show with 2
        // counted as more, so the hub row counts toward the 14.
        for (int i = 1; i <= 15; i++) { Stone(Waystones.StoneName, hubAt + new Vector3(i * 10f, 0f, 0f)); }
        World.Player.transform.position = hubAt + new Vector3(0f, 0f, -3f);
        Press(hub, 0.1f);
        Assert.Equal(14, Window.GetComponentsInChildren<Button>().Length);
        Assert.Contains(Window.GetComponentsInChildren<Text>(), t => t.text == "+2 more stones not shown");
        // Input is blocked while the list is open and freed when it closes.
        Assert.True(GUIManager.InputBlocked);

        // Escape closes the list without opening the game menu.
        ZInput.s_down.Add("Escape");
        Time.Advance(0.02f);
        ZInput.s_down.Clear();
        Assert.Null(Window);
        Assert.False(Menu.IsVisible());
        Assert.False(GUIManager.InputBlocked);

        Press(hub, 0.1f);
        // A new press of Use while the list is open closes it.
        ZInput.s_down.Add("Use");
        Time.Advance(0.5f);
        ZInput.s_down.Clear();
        Assert.Null(Window);

        Press(hub, 0.1f);
        // Death closes it; m_dead is reset so later tests keep a live player.
        World.Player.m_dead = true;
        Time.Advance(0.02f);
        World.Player.m_dead = false;
        Assert.Null(Window);
    }

    [Fact]
    public void PortalBlocksStopTheTripAndAFarStoneIsReachedByTeleport()
    {
        Vector3 hubAt = new(-2000f, 0f, 2000f);
        Stone(Waystones.HubName, hubAt);
        // Stones 190 m either side of the hub, both listed; the far one is turned 90°.
        Waystone here = Stone(Waystones.StoneName, hubAt + new Vector3(-190f, 0f, 0f));
        Waystone far = Stone(Waystones.StoneName, hubAt + new Vector3(190f, 0f, 0f), 90f);
        World.Player.transform.position = here.transform.position + new Vector3(0f, 0f, 2f);
        // With NoPortals set the trip is blocked; the key is removed straight after so later
        // presses travel.
        ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoPortals);
        Press(here, 0.1f);
        ZoneSystem.instance.m_globalKeys.Remove(GlobalKeys.NoPortals);
        Assert.Equal("$msg_blocked", World.Player.m_message);

        // A non-teleportable item with CarryAll off stops the trip; CarryAll is set back on before
        // the hold below.
        var bound = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_teleportable = false } };
        World.Player.m_inventory.Add(bound);
        Waystones.CarryAll.Value = false;
        Press(here, 0.1f);
        Waystones.CarryAll.Value = true;
        Assert.Equal("$msg_noteleport", World.Player.m_message);

        // With CarryAll on, the same item no longer blocks the 380 m trip to the far stone.
        Press(here, 0.5f);
        Window.GetComponentsInChildren<Button>().Single(b => b.name == "Stabil E 190 m").Press();
        Time.Advance(0.02f);
        // The item is removed only after the trip, so it was in the inventory during the teleport.
        World.Player.m_inventory.Remove(bound);
        Assert.Equal(far.transform.position + new Vector3(1.4f, 0.5f, 0f), World.Player.transform.position);
    }

    [Fact]
    public void TheGlowShellAndLightTurnTheirHueEachFrame()
    {
        // The glow tint and light colour are read one frame after building, then must both differ
        // 3 s later.
        Waystone hub = Stone(Waystones.HubName, new Vector3(-2000f, 0f, -1500f));
        Time.Advance(0.02f);
        Transform glow = hub.transform.Find("New/model/glow");
        Color before = glow.GetComponent<Renderer>().sharedMaterial.GetColor("_TintColor");
        Color light = hub.transform.Find("New/model/glow_light").GetComponent<Light>().color;
        Time.Advance(3f);
        Assert.NotEqual(before, glow.GetComponent<Renderer>().sharedMaterial.GetColor("_TintColor"));
        Assert.NotEqual(light, hub.transform.Find("New/model/glow_light").GetComponent<Light>().color);
    }
}
