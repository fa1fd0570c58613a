using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace SolteDor
{
    /// <summary>
    /// Every player and the server must run the add-on, and their versions must match in major and
    /// minor number.
    /// </summary>
    [BepInPlugin(Id, "SolteDor", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(
        CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the config file after this id and Harmony uses it for the patches, so
        /// changing it drops saved settings.
        /// </summary>
        public const string Id = "potato.wright";
        /// <summary>
        /// With minor-version strictness, a change to the major or minor number makes players on
        /// the older build incompatible.
        /// </summary>
        public const string Version = "1.1.0";
        internal const bool TestBuild = false;
        internal const string Tag = "[SolteDor]";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // Admin-only, so the server's value is the one that applies to every player.
            // SwagPieces reads it when building ropes and chains.
            SwagPieces.Longest = Config.Bind("1 - Ropes and chains",
                "Ropes and chains: longest", false,
                new ConfigDescription(
                    "Ropes and chains reach up to 64 m instead of 48 m. 64 m is " +
                    "the longest that still shows for every player at either end, " +
                    "whatever their simulation distance (the game only creates a " +
                    "rope while the area of its first end is loaded around the player).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // These supply the text for the $ keys that the pieces below use in their names and
            // descriptions.
            AddTranslations();
            // The pieces copy prefabs, meshes and materials from the game, so they can only be
            // built once the game's prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            new Harmony(Id).PatchAll(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Does nothing: messages passed here are discarded.
        /// </summary>
        internal static void Debug(string message) { }

        private static void AddPieces()
        {
            // Unsubscribe first so the pieces are added only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            // Each family has its own try block, so one that throws is logged and the others are
            // still added.
            try { MannequinPieces.Create(); }
            catch (Exception e) { Log.LogError("Mannequins not added: " + e); }
            try { SwagPieces.Create(); }
            catch (Exception e) { Log.LogError("Ropes and chains not added: " + e); }
            try { ScaffoldPiece.Create(); }
            catch (Exception e) { Log.LogError("Scaffold not added: " + e); }
            try { HangPieces.Create(); }
            catch (Exception e) { Log.LogError("Hangings not added: " + e); }
        }

        private static void AddTranslations()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                {"soltedor_mannequin_male", "Ask"},
                {"soltedor_mannequin_female", "Embla"},
                {"soltedor_emote", "emote"},
                {"soltedor_mannequin_description",
                    "A wooden mannequin to dress in armor and weapons. Its color, and " +
                    "whether it stands on its wooden base, are set in the panel beside " +
                    "this menu; place it on a mannequin to recolor that one."},
                {"soltedor_mannequin_color", "Mannequin color"},
                {"soltedor_hue", "Hue"},
                {"soltedor_saturation", "Saturation"},
                {"soltedor_brightness", "Brightness"},
                {"soltedor_natural_wood", "Natural wood"},
                {"soltedor_recolor", "Recolor"},
                {"soltedor_base", "Base"},
                {"soltedor_base_on", "On"},
                {"soltedor_base_off", "Off"},
                {"soltedor_menu_mannequins", "Mannequins"},
                {"soltedor_menu_ask_poses", "Ask: Poses"},
                {"soltedor_menu_ask_emotes", "Ask: Emotes"},
                {"soltedor_menu_embla_poses", "Embla: Poses"},
                {"soltedor_menu_embla_emotes", "Embla: Emotes"},
                {"piece_soltedor_swag_rope", "Rope"},
                {"piece_soltedor_swag_iron", "Iron chain"},
                {"piece_soltedor_swag_bronze", "Bronze chain"},
                {"piece_soltedor_swag_blackmetal", "Black metal chain"},
                {"piece_soltedor_swag_description",
                    "Hangs between two points. Click the first end, roll the mouse " +
                    "wheel to set the sag, then click the second end (up to 48 m, or " +
                    "64 m when the server allows it). It falls if either end loses " +
                    "what it hangs from."},
                {"soltedor_swag_first", "First end set. Wheel: sag. Click the second end."},
                {"soltedor_swag_cancel", "First end dropped"},
                {"soltedor_swag_toolong", "Too long: up to"},
                {"soltedor_swag_tooshort", "Too short"},
                {"soltedor_swag_sag", "Sag"},
                {"piece_soltedor_scaffold", "Scaffold"},
                {"piece_soltedor_scaffold_description",
                    "A wooden frame to build from: a ladder on one side, a plank " +
                    "deck on the other. Frames stack and step up as stairs, line up " +
                    "at their corners and open into each other where they meet; the " +
                    "top one has a guard rail, and every third step up a stair " +
                    "stands on long legs. A frame falls when what it stands on is " +
                    "removed and nothing else holds it."},
                {"piece_soltedor_hang_lantern", "Hanging lantern: Dvergr"},
                {"piece_soltedor_hang_lantern_description",
                    "Aim at a rope or chain and click: it hangs there and lights " +
                    "up like the game's lanterns. It falls when its rope or chain " +
                    "goes."},
                {"piece_soltedor_hang_lantern_hooded", "Hanging lantern: hooded"},
                {"piece_soltedor_hang_lantern_hooded_description",
                    "A hooded lantern that throws its beam out and down. Aim at a " +
                    "rope or chain, turn it with the mouse wheel and click. It " +
                    "falls when its rope or chain goes."},
                {"piece_soltedor_hang_lantern_deepnorth", "Hanging lantern: Deep North"},
                {"piece_soltedor_hang_lantern_deepnorth_description",
                    "The Deep North's iron lamp. Aim at a rope or chain and click. " +
                    "It falls when its rope or chain goes."},
                {"piece_soltedor_hang_brazier", "Hanging brazier"},
                {"piece_soltedor_hang_brazier_description",
                    "The game's hanging brazier, hung from a rope or chain by the " +
                    "top of its chains: aim at it and click. Burns coal and warms " +
                    "like the game's. It falls when its rope or chain goes."},
                {"piece_soltedor_hang_herbs", "Drying herbs"},
                {"piece_soltedor_hang_herbs_description",
                    "Thistles and dandelions hung heads down. Aim at a rope or " +
                    "chain and click: they hang there. They fall when their rope " +
                    "or chain goes."},
                {"piece_soltedor_bunting", "Pennant bunting"},
                {"piece_soltedor_bunting_description",
                    "Flags along a whole rope or chain: aim at it and click. Mouse " +
                    "wheel: many colours, banner cloth or one colour, with or " +
                    "without runes. It falls when its rope or chain goes."},
                {"soltedor_hang_aim",
                    "Aim at a rope or chain"}
            });

            // The hanging pieces' texts come from HangPieces and are added to English in a second
            // call.
            CustomLocalization lanternLoc = LocalizationManager.Instance.GetLocalization();
            string lanternEnglish = "English";
            lanternLoc.AddTranslation(ref lanternEnglish, HangPieces.LookTranslations());
        }
    }
}
