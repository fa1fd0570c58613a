/*
 * Keeps the mannequin wood colour as static HSV values plus a base flag, loaded from and saved to
 * the player's custom data. It also hooks the placement loop for recolouring. Each ghost update
 * uses the game's piece ray test. When a placed MannequinTint is aimed at, it becomes the target,
 * shows the current colour as a preview, and the ghost's renderers are hidden; a change of target
 * first undoes the last one. While a target is held, the requirement check passes for the selected
 * mannequin, and the place prefix sends the colour instead of letting the game build. Version
 * rises on every load, reset and save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// The mannequin's wood color, kept per player. Aiming the mannequin ghost at a placed mannequin previews
    /// the color on it, and placing sends the color to it instead of building a new one.
    /// </summary>
    [HarmonyPatch]
    public static class MannequinColor
    {
        public const string RpcName = "SolteDor_Tint";
        private const string SaveKey = "SolteDor.MannequinWood";
        public static readonly int ColorKey = "SolteDor_woodColor".GetStableHashCode();
        public static readonly int NoBaseKey = "SolteDor_noBase".GetStableHashCode();

        /// <summary>
        /// Hue, saturation and value, each clamped to 0..1 when loaded.
        /// </summary>
        public static float H;
        public static float S;
        public static float V;
        public static bool ShowBase = true;
        public static int Version;
        /// <summary>
        /// The player whose data was last loaded; a different Player object makes EnsureLoaded read
        /// again.
        /// </summary>
        private static Player s_loadedFor;
        private static MannequinTint s_target;
        /// <summary>
        /// Renderers that this class switched off, so ClearTarget turns back on only those and
        /// leaves others that were already off.
        /// </summary>
        private static readonly List<Renderer> s_hidden = new List<Renderer>();
        private static readonly List<Renderer> s_renderers = new List<Renderer>();

        public static Color Current
        {
            get
            {
                // Built from HSV with alpha forced to 1; H 0, S 0, V 1 gives white.
                Color color = Color.HSVToRGB(H, S, V);
                color.a = 1f;
                return color;
            }
        }

        public static Vector3 ToVector(Color c) => new Vector3(c.r, c.g, c.b);

        /// <summary>
        /// Each channel is clamped, so (1.2, -0.1, 0.5) becomes (1, 0, 0.5, 1).
        /// </summary>
        public static Color ToColor(Vector3 v) =>
            new Color(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), Mathf.Clamp01(v.z), 1f);

        public static void Natural()
        {
            Color.RGBToHSV(WoodTint.NaturalColor, out H, out S, out V);
            Version++;
        }

        /// <summary>Loads the player's saved color once per player, starting from the natural wood.</summary>
        public static void EnsureLoaded(Player player)
        {
            if (player == null || player == s_loadedFor) return;
            s_loadedFor = player;
            // Defaults are set first, so a missing or bad entry leaves natural wood with the base
            // shown.
            Natural();
            ShowBase = true;
            string saved;
            if (!player.m_customData.TryGetValue(SaveKey, out saved) || string.IsNullOrEmpty(saved)) return;
            // Parses "h=..;s=..;v=..;base=.." as written by Save, in the invariant culture. An
            // entry with no key before '=' or with an unparsable value is skipped, unknown keys
            // are ignored, and "h=1.5" becomes H = 1.
            foreach (string entry in saved.Split(';'))
            {
                int eq = entry.IndexOf('=');
                float value;
                if (eq <= 0 || !float.TryParse(entry.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) continue;
                switch (entry.Substring(0, eq))
                {
                    case "h": H = Mathf.Clamp01(value); break;
                    case "s": S = Mathf.Clamp01(value); break;
                    case "v": V = Mathf.Clamp01(value); break;
                    case "base": ShowBase = value != 0f; break;
                }
            }
            Version++;
        }

        public static void Save(Player player)
        {
            // Version rises even when there is no player to save to.
            Version++;
            if (player == null) return;
            // At most four decimals: 0.123456 is stored as "0.1235".
            player.m_customData[SaveKey] =
                "h=" + H.ToString("0.####", CultureInfo.InvariantCulture) +
                ";s=" + S.ToString("0.####", CultureInfo.InvariantCulture) +
                ";v=" + V.ToString("0.####", CultureInfo.InvariantCulture) +
                ";base=" + (ShowBase ? "1" : "0");
        }

        private static bool IsMannequinGhost(Player player)
        {
            GameObject ghost = player != null ? player.m_placementGhost : null;
            return ghost != null && ghost.GetComponent<MannequinTint>() != null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                MannequinTint aimed = null;
                Vector3 point;
                Vector3 normal;
                Piece piece;
                Heightmap heightmap;
                Collider waterSurface;
                // Only in place mode with a mannequin ghost, and only when the ray hits a piece.
                if (IsMannequinGhost(__instance) && __instance.InPlaceMode()
                    && __instance.PieceRayTest(out point, out normal, out piece, out heightmap, out waterSurface, false)
                    && piece != null)
                {
                    MannequinTint tint = piece.GetComponentInParent<MannequinTint>();
                    if (tint != null && tint.IsPlaced)
                    {
                        aimed = tint;
                    }
                }
                // On a change of target the old preview is removed and the hidden renderers are
                // restored before the new one is taken.
                if (aimed != s_target)
                {
                    ClearTarget();
                    if (aimed != null)
                    {
                        s_target = aimed;
                        __instance.Message(MessageHud.MessageType.Center, Text("soltedor_recolor", "Recolor"));
                    }
                }
                if (s_target != null)
                {
                    // Reapplied every update, so a colour change shows at once. HideGhost only
                    // records renderers not already off, so repeating it adds no duplicates.
                    s_target.SetPreview(Current);
                    HideGhost(__instance.m_placementGhost);
                }
            }
            catch (Exception e)
            {
                // Any failure drops the target, which undoes the preview and shows the ghost
                // again.
                ClearTarget();
                Debug.LogWarning("[SolteDor] Mannequin recolor check failed: " + e.Message);
            }
        }

        private static void HideGhost(GameObject ghost)
        {
            s_renderers.Clear();
            ghost.GetComponentsInChildren(s_renderers);
            foreach (Renderer renderer in s_renderers)
            {
                if (!renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    s_hidden.Add(renderer);
                }
            }
            s_renderers.Clear();
        }

        private static void ClearTarget()
        {
            if (s_target != null)
            {
                s_target.SetPreview(null);
            }
            s_target = null;
            foreach (Renderer renderer in s_hidden)
            {
                // Renderers destroyed meanwhile compare equal to null and are skipped.
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            s_hidden.Clear();
        }

        /// <summary>
        /// Recoloring an aimed mannequin needs none of the mannequin's building requirements.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        private static bool HaveRequirements_Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // The bypass holds only for CanBuild checks by the local player on the selected piece,
            // and only if that piece is a mannequin.
            if (s_target == null || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer
                || piece == null || piece != __instance.GetSelectedPiece() || piece.GetComponent<MannequinTint>() == null)
            {
                return true;
            }
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        private static bool TryPlacePiece_Prefix(Player __instance, ref bool __result)
        {
            try
            {
                if (s_target == null || __instance != Player.m_localPlayer || !IsMannequinGhost(__instance)) return true;
                // From here on every path returns false with a false result, so the game never
                // builds a new mannequin while one is targeted.
                __result = false;
                // Access is checked at the targeted mannequin, not at the ghost.
                if (!PrivateArea.CheckAccess(s_target.transform.position, 0f, true, false))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
                s_target.Send(Current);
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SolteDor] Mannequin recolor failed: " + e.Message);
                __result = false;
                return false;
            }
        }

        public static string Text(string key, string fallback)
        {
            string text = Localization.instance.Localize("$" + key);
            // A result that is empty or still contains the key counts as untranslated, and the
            // fallback is returned.
            return !string.IsNullOrEmpty(text) && !text.Contains(key) ? text : fallback;
        }
    }
}
