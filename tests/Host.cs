// Starts the plug-in once for all tests, as BepInEx does: a config file in a temporary folder, a
// logger that keeps what it is told, Info.Location set, then Awake; then loads the game's scene and
// raises the vanilla-prefabs event, as the game does. Tests share this world, so they run one by one.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolteDor.Tests;

static class Host
{
    public static readonly List<LogEventArgs> Log = [];
    public static readonly Plugin Plugin = Start();

    static Plugin Start()
    {
        string dir = Directory.CreateTempSubdirectory("soltedor").FullName;
        var manager = new GameObject("BepInEx_Manager");
        manager.SetActive(false);
        Plugin plugin = manager.AddComponent<Plugin>();
        plugin.Config = new ConfigFile(Path.Combine(dir, Plugin.Id + ".cfg"), true);
        plugin.Logger = new ManualLogSource("SolteDor");
        plugin.Logger.LogEvent += (_, e) => { lock (Log) { Log.Add(e); } };
        plugin.Info = new PluginInfo { Location = typeof(Plugin).Assembly.Location };
        manager.SetActive(true);
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_Game").AddComponent<Game>();
        new GameObject("_Menu").AddComponent<Menu>();
        var hud = new GameObject("hud", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)hud.transform).sizeDelta = new Vector2(1920f, 1080f);
        hud.AddComponent<Hud>();
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Jotunn.Managers.PieceManager.Instance.RegisterInPieceTables();
        return plugin;
    }
}
