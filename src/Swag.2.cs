using HarmonyLib;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// Pieces carrying <see cref="Steady" /> ignore damage that comes without any hit data.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    static class SwagWear
    {
        /// <summary>
        /// Running first lets a null-hit call on a marked piece be swallowed before any other
        /// prefix sees it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
        {
            if (hitData == null && __instance != null && __instance.GetComponent<Steady>() != null)
            {
                // False tells the caller that no damage was applied.
                __result = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Pieces carrying <see cref="Steady" /> never wear for lack of support.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    static class SupportOff
    {
        /// <summary>
        /// Running last means the flag is cleared after any other prefix that sets it. The flag is
        /// changed on the instance itself, so it stays off after the first update.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(WearNTear __instance)
        {
            if (__instance != null && __instance.m_noSupportWear && __instance.GetComponent<Steady>() != null)
            {
                __instance.m_noSupportWear = false;
            }
        }
    }

    /// <summary>Marks a piece that is spared sourceless damage and support wear.</summary>
    public sealed class Steady : MonoBehaviour
    {
    }
}
