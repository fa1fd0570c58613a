/*
 * Keeps marked pieces from losing health except to hits. A prefix on ApplyDamage refuses damage
 * arriving without HitData on pieces that Steady.On accepts. A prefix on UpdateWear clears
 * m_noSupportWear on such pieces first. A Steady component always counts; ShipSteady counts only
 * under a Ship or with a non-empty ship parent string in its ZDO.
 */
using HarmonyLib;
using UnityEngine;

namespace SolteDor;

// Steady pieces take no damage that comes without a hit, such as wear and lack of support;
// damage from attacks still reaches them.
[HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
internal static class SwagWear
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
    {
        if (hitData != null || __instance == null || !Steady.On(__instance))
        {
            return true;
        }
        __result = false;
        return false;
    }
}

// Steady pieces do not wear for want of support.
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
internal static class SupportOff
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(WearNTear __instance)
    {
        // The flag is cleared on the instance itself, so later calls find it false.
        if (__instance != null && __instance.m_noSupportWear && Steady.On(__instance))
        {
            __instance.m_noSupportWear = false;
        }
    }
}

// Marks a piece as steady. A piece marked ShipSteady counts only while it is on a ship, either
// as a child of one or recorded with a ship parent.
public sealed class Steady : MonoBehaviour
{
    private static readonly int ShipParentKey = "ShipBuild_ParentUUID".GetStableHashCode();

    internal static bool On(WearNTear wear)
    {
        if (wear.GetComponent<Steady>() != null)
        {
            return true;
        }
        if (wear.GetComponent<ShipSteady>() == null)
        {
            return false;
        }
        if (wear.GetComponentInParent<Ship>() != null)
        {
            return true;
        }
        ZNetView view = wear.GetComponent<ZNetView>();
        return view != null && view.IsValid()
            && !string.IsNullOrEmpty(view.GetZDO().GetString(ShipParentKey, ""));
    }
}

public sealed class ShipSteady : MonoBehaviour
{
}
