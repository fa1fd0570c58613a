/*
 * Registers the mod with BepInEx, binds its settings, adds its English text and, once the game's
 * own prefabs can be looked up, builds every piece family. Awake runs first: it stores the logger,
 * binds the rope length setting and the stone network's settings, records the assets folder, adds
 * translations, subscribes AddPieces and applies the assembly's Harmony patches. AddPieces runs
 * when the vanilla-prefabs event is raised, removes itself and creates each family inside its own
 * try block, so a failure in one is logged and the rest still load. Update forwards every frame to
 * WayWindow.Tick.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SolteDor;

/// <summary>
/// Jötunn refuses a connection unless both sides have the mod and their versions agree in major and
/// minor number; only the last part of the version may differ.
/// </summary>
[BepInPlugin(Id, "SolteDor", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake, so the patches
    /// are registered under the same name as the plugin.
    /// </summary>
    public const string Id = "potato.wright";
    /// <summary>
    /// Feeds the plugin attribute, and through it the network version check above: 1.2.3 and 1.2.9
    /// connect, 1.2.3 and 1.3.0 do not.
    /// </summary>
    public const string Version = "1.2.3";

    internal const bool TestBuild = false;

    internal const string Tag = "[SolteDor]";

    /// <summary>
    /// Set from the plugin's own logger at the start of Awake; other classes log through it, so it
    /// holds nothing usable until Awake has run.
    /// </summary>
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;

        // IsAdminOnly marks the entry for Jötunn, which keeps it to server admins and hands the
        // server's value to clients. The default, false, keeps the 48 m limit. The entry is kept
        // on SwagPieces, the class that owns the ropes and chains.
        SwagPieces.Longest = Config.Bind("1 - Ropes and chains", "Ropes and chains: longest", false,
                new ConfigDescription("Ropes and chains reach up to 64 m instead of 48 m. 64 m is the longest that still shows for every player at either end, whatever their simulation distance " +
                    "(the game only creates a rope while the area of its first end is loaded around the player).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // The stone network binds its own entries into the same configuration file.
        Waystones.Bind(Config);

        // Info.Location is the plugin DLL, so assets are read from an assets folder beside it.
        // This is set before AddPieces can run, because builders such as PortcullisPiece load
        // their meshes through Assets.
        Assets.Dir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");

        // The piece configs refer to these keys as "$" plus the key, so the text is added before
        // any piece exists.
        AddTranslations();
        // Pieces clone or borrow game prefabs, such as stone_wall_4x2 for the portcullis parts and
        // the game's gate sounds, so they can only be built once those prefabs are available.
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;

        // PatchAll applies every Harmony patch class found in this assembly.
        new Harmony(Id).PatchAll(Assembly.GetExecutingAssembly());
    }

    private void Update()
    {
        // Runs every frame for the plugin's whole life, whether or not any stone of the network
        // has been built.
        WayWindow.Tick();
    }

    internal static void Debug(string message) { }

    private static void AddPieces()
    {
        // Unsubscribed before any building, so the pieces are added at most once even if the event
        // is raised again later.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
        // Each family is built in its own try block, in this fixed order. An exception is logged
        // with the family's name, and the families after it are still built.
        try { MannequinPieces.Create(); }
        catch (Exception e) { Log.LogError($"Mannequins not added: {e}"); }

        try { SwagPieces.Create(); }
        catch (Exception e) { Log.LogError($"Ropes and chains not added: {e}"); }

        try { ScaffoldPiece.Create(); }
        catch (Exception e) { Log.LogError($"Scaffold not added: {e}"); }

        try { HangPieces.Create(); }
        catch (Exception e) { Log.LogError($"Hangings not added: {e}"); }

        try { PortcullisPiece.Create(); }
        catch (Exception e) { Log.LogError($"Portcullis not added: {e}"); }

        try { Waystones.Create(); }
        catch (Exception e) { Log.LogError($"Stones not added: {e}"); }
    }

    private static void AddTranslations()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        // Held in a variable because AddTranslation takes the language name by ref.
        string english = "English";

        // Keys carry no leading $. PortcullisPiece.Start, for example, turns a title into "$" +
        // title and "$" + title + "_description".
        localization.AddTranslation(ref english, new()
        {
            { "soltedor_mannequin_male", "Ask" },
            { "soltedor_mannequin_female", "Embla" },
            { "soltedor_emote", "emote" },

            { "soltedor_mannequin_description", "A wooden mannequin to dress in armor and weapons. Its color, and " +
                "whether it stands on its wooden base, are set in the panel beside this menu; place it on a mannequin to recolor that one." },
            { "soltedor_mannequin_color", "Mannequin color" },
            { "soltedor_hue", "Hue" },
            { "soltedor_saturation", "Saturation" },
            { "soltedor_brightness", "Brightness" },
            { "soltedor_natural_wood", "Natural wood" },
            { "soltedor_recolor", "Recolor" },
            { "soltedor_base", "Base" },
            { "soltedor_base_on", "On" },
            { "soltedor_base_off", "Off" },

            { "soltedor_menu_mannequins", "Mannequins" },
            { "soltedor_menu_ask_poses", "Ask: Poses" },
            { "soltedor_menu_ask_emotes", "Ask: Emotes" },
            { "soltedor_menu_embla_poses", "Embla: Poses" },
            { "soltedor_menu_embla_emotes", "Embla: Emotes" },

            { "piece_soltedor_swag_rope", "Rope" },
            { "piece_soltedor_swag_iron", "Iron chain" },
            { "piece_soltedor_swag_bronze", "Bronze chain" },
            { "piece_soltedor_swag_blackmetal", "Black metal chain" },
            { "piece_soltedor_swag_description", "Hangs between two points. Click the first end, roll the " +
                "mouse wheel to set the sag, then click the second end (up to 48 m, or 64 m when the server allows it). " +
                "It falls if either end loses what it hangs from." },
            { "soltedor_swag_first", "First end set. Wheel: sag. Click the second end." },
            { "soltedor_swag_cancel", "First end dropped" },
            { "soltedor_swag_toolong", "Too long: up to" },
            { "soltedor_swag_tooshort", "Too short" },
            { "soltedor_swag_oneship", "Both ends on the same ship, or both off it" },
            { "soltedor_swag_sag", "Sag" },

            { "piece_soltedor_scaffold", "Scaffold" },
            { "piece_soltedor_scaffold_description", "A wooden frame to build from: a ladder on one " +
                "side, a plank deck on the other. Frames stack and step up as stairs, line up at their corners and " +
                "open into each other where they meet; the top one has a guard rail, and every third step up a stair " +
                "stands on long legs. A frame falls when what it stands on is removed and nothing else holds it." },

            { "piece_soltedor_hang_lantern", "Hanging lantern: Dvergr" },
            { "piece_soltedor_hang_lantern_description", "Aim at a rope or chain and click: it hangs there and " +
                "lights up like the game's lanterns. It falls when its rope or chain goes." },
            { "piece_soltedor_hang_lantern_hooded", "Hanging lantern: hooded" },
            { "piece_soltedor_hang_lantern_hooded_description", "A hooded lantern that throws its beam out and down. " +
                "Aim at a rope or chain, turn it with the mouse wheel and click. It falls when its rope or chain goes." },
            { "piece_soltedor_hang_lantern_deepnorth", "Hanging lantern: Deep North" },
            { "piece_soltedor_hang_lantern_deepnorth_description", "The Deep North's iron lamp. Aim at a rope or " +
                "chain and click. It falls when its rope or chain goes." },
            { "piece_soltedor_hang_brazier", "Hanging brazier" },
            { "piece_soltedor_hang_brazier_description", "The game's hanging brazier, hung from a rope or chain by " +
                "the top of its chains: aim at it and click. Burns coal and warms like the game's. It falls when its rope or chain goes." },
            { "piece_soltedor_hang_herbs", "Drying herbs" },
            { "piece_soltedor_hang_herbs_description", "Thistles and dandelions hung heads down. Aim at a rope or " +
                "chain and click: they hang there. They fall when their rope or chain goes." },
            { "piece_soltedor_bunting", "Pennant bunting" },
            { "piece_soltedor_bunting_description", "Flags along a whole rope or chain: aim at it and click. " +
                "Mouse wheel: many colours, banner cloth or one colour, with or without runes. It falls when its rope or chain goes." },
            { "soltedor_hang_aim", "Aim at a rope or chain" },

            { "piece_soltedor_bridge", "Gjallarbrú (rope bridge)" },
            { "piece_soltedor_bridge_description", "A plank bridge on hand ropes between two points. " +
                "Click the first end, roll the mouse wheel to set the sag, then click the second end (up to 32 m). " +
                "It falls if either end loses what it rests on." },

            { "piece_soltedor_valgrind", "Valgrind (portcullis)" },
            { "piece_soltedor_valgrind_description", "A 2 m section of oak and iron portcullis. Snap sections side by " +
                "side between two Valgrind pillars for any width, under Valgrind lintels. E (here or on a pillar's lever) raises " +
                "the whole row into the lintel, or drops it." },
            { "piece_soltedor_valgrind_pillar", "Valgrind pillar" },
            { "piece_soltedor_valgrind_pillar_description", "A stone pillar with a lever in its slit. Put one " +
                "on each side of a row of Valgrind portcullis sections; its lever works the row beside it." },
            { "piece_soltedor_valgrind_span", "Valgrind lintel" },
            { "piece_soltedor_valgrind_span_description", "One stone lintel from pillar to pillar, any length " +
                "up to 12 m. Click the top of one Valgrind pillar, then the top of the other: the raised portcullis hides inside." },
            { "soltedor_span_first", "First end set. Click the top of the other pillar." },
            { "soltedor_valgrind_raise", "Raise" },
            { "soltedor_valgrind_lower", "Lower" },
            { "soltedor_valgrind_nogate", "No portcullis next to this pillar" },

            { "piece_soltedor_bifrost", "Gjallarbrú (bifrost stone)" },
            { "piece_soltedor_bifrost_description", "The hub of a stone network. Every stone within reach joins it; " +
                "the nearest to the stone you build from becomes your home. E: the network list." },
            { "piece_soltedor_bauta", "Stabil" },
            { "piece_soltedor_bauta_description", "A stone that joins the nearest stone of the network. " +
                "E: go to the hub. Hold E: the network list. Name it in that list to keep the name." },
            { "soltedor_way_tohub", "Go to the network's hub" },
            { "soltedor_way_list", "Stone network: names and distances" },
            { "soltedor_way_hold", "Hold E" },
            { "soltedor_way_name", "Name this stone" },
            { "soltedor_way_title", "Stone network" },
            { "soltedor_way_here", "(you are here)" },
            { "soltedor_way_more", "more stones not shown" },
            { "soltedor_way_nohub", "No network hub within reach" },
            { "soltedor_way_attached", "Can't travel while seated or holding on" },
        });

        // the pieces that share the hang menu's look buttons
        CustomLocalization piece = LocalizationManager.Instance.GetLocalization();
        // Reset before the second call: the first call received the variable by ref, and the
        // second must again be given the language name.
        english = "English";
        // HangPieces supplies the keys for its look buttons as a ready dictionary, added here as a
        // second English batch.
        piece.AddTranslation(ref english, HangPieces.LookTranslations());
    }
}
