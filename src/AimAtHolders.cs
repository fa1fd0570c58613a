/*
 * Temporarily sets m_supports on the piece the camera aims at while the local player updates a
 * hanging or scaffold placement ghost. Prefix raycasts, flags a matching piece and stores it in
 * s_opened, and Restore clears it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SolteDor;

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class AimAtHolders
{
    private static WearNTear s_opened;

    [HarmonyPriority(Priority.First)]
    private static void Prefix(Player __instance)
    {
        // Clear any flag left by the previous call first, so at most one piece is ever flagged.
        Restore();

        if (__instance != Player.m_localPlayer ||
            __instance.m_placementGhost == null ||
            GameCamera.instance == null)
            return;

        GameObject ghost = __instance.m_placementGhost;
        bool hanging = ghost.GetComponent<Hanging>() != null;
        bool scaffold = !hanging && ghost.GetComponent<ScaffoldMark>() != null;
        if (!hanging && !scaffold)
            return;

        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, __instance.m_placeRayMask))
            return;

        WearNTear wnt = hit.collider.GetComponentInParent<WearNTear>();
        // Pieces that already support are skipped, so Restore never clears a flag this code did
        // not set.
        if (wnt == null || wnt.m_supports)
            return;

        // A hanging ghost needs a Swag target. A scaffold ghost needs another ScaffoldMark.
        if (hanging ? wnt.GetComponent<Swag>() == null : wnt.GetComponent<ScaffoldMark>() == null)
            return;

        wnt.m_supports = true;
        s_opened = wnt;
    }

    private static Exception Finalizer(Exception __exception)
    {
        // This runs even when the original method throws, so the flag does not outlive the update.
        Restore();
        return __exception;
    }

    private static void Restore()
    {
        if (s_opened != null)
            s_opened.m_supports = false;
        s_opened = null;
    }
}
