/*
 * Hooks the waystone feature into the game with Harmony. Stone RPCs are registered after
 * Game.Start, and Escape or JoyMenu closes the network window instead of reaching the menu.
 */
using HarmonyLib;
using UnityEngine;

namespace SolteDor
{
    [HarmonyPatch]
    internal static class WaystoneHooks
    {
        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        private static void Game_Start() { Waystones.RegisterRpcs(); }

        [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
        private static bool Menu_Update()
        {
            if (WayWindow.IsOpen && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu")))
            {
                WayWindow.Close();
                // Returning false skips the original Menu.Update for this frame, so the same key
                // press does not also open the menu.
                return false;
            }
            return true;
        }
    }

    // Lets the wheel rotate swag (except kind 5) while choosing, and locked hanging pieces
    // (non-string ones, or kind 3), instead of zooming.
    [HarmonyPatch(typeof(Player), "CanRotatePiece")]
    internal static class WheelNoZoom
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // The result is only widened from false to true, and only for the local player in
            // place mode while a ghost exists.
            if (__result || __instance != Player.m_localPlayer || !__instance.InPlaceMode() ||
                __instance.m_placementGhost == null) return;
            if (SwagPlacing.Choosing)
            {
                Swag sw = __instance.m_placementGhost.GetComponent<Swag>();
                // ReferenceEquals compares the plain reference and avoids Unity's overloaded null
                // comparison.
                if (!ReferenceEquals(sw, null) && sw.m_kind != SwagPieces.Lintel) { __result = true; return; }
            }
            Hanging h = __instance.m_placementGhost.GetComponent<Hanging>();
            if (h != null && HangPlacing.Locked && (!h.IsString || h.m_kind == HangPieces.Bunting)) __result = true;
        }
    }
}
