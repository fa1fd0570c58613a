// The host's part, as BepInEx and the game do it: create the plug-in on an inactive object with a
// config file in a temporary folder, a logger that prints and Info.Location at the built DLL,
// activate the object (Unity runs Awake), raise the vanilla-prefabs event once its scene is loaded,
// run a few frames of Update, then print what the plug-in registered.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using SolteDor;
using UnityEngine;

string dir = Directory.CreateTempSubdirectory("soltedor").FullName;
var manager = new GameObject("BepInEx_Manager");
manager.SetActive(false);
Plugin plugin = manager.AddComponent<Plugin>();
plugin.Config = new ConfigFile(Path.Combine(dir, Plugin.Id + ".cfg"), true);
plugin.Logger = new ManualLogSource("SolteDor");
plugin.Logger.LogEvent += (_, e) => Console.WriteLine(e);
plugin.Info = new PluginInfo { Location = typeof(Plugin).Assembly.Location };
manager.SetActive(true);

// The game loads its scene, then tells the mods its prefabs are there.
new GameObject("_NetScene").AddComponent<ZNetScene>();
new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
new GameObject("_ZNet").AddComponent<ZNet>();
new GameObject("_Game").AddComponent<Game>();
new GameObject("_Menu").AddComponent<Menu>();
PrefabManager.RaiseVanillaPrefabsAvailable();
PieceManager.Instance.RegisterInPieceTables();
for (int frame = 0; frame < 3; frame++) { Time.Advance(0.02f); }

Console.WriteLine("Config entries:");
foreach (var entry in plugin.Config) { Console.WriteLine($"  [{entry.Key.Section}] {entry.Key.Key} = {entry.Value.BoxedValue}"); }
Console.WriteLine("English translations:");
foreach (var text in LocalizationManager.Instance.GetLocalization().GetTranslations("English")) { Console.WriteLine($"  {text.Key} = {text.Value}"); }
Console.WriteLine("Hammer pieces:");
foreach (var piece in PieceManager.Instance.GetPieces("Hammer"))
{
    Console.WriteLine($"  {piece.PiecePrefab.name}: {Localization.instance.Localize(piece.Piece.m_name)}, " + string.Join(", ", Array.ConvertAll(piece.Piece.m_resources, r => $"{r.m_resItem?.name} x{r.m_amount}")));
}
Console.WriteLine("Harmony patches:");
foreach (var method in Harmony.GetAllPatchedMethods()) { Console.WriteLine($"  {method.DeclaringType?.Name}.{method.Name}"); }
