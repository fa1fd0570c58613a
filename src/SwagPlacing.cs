/*
 * Turns placing a swag piece into two hammer hits, joined by static state. The TryPlacePiece
 * prefix stores the first end, and also its ship-space position when it sits on a ship. On each
 * ghost update, the UpdatePlacementGhost postfix moves the ghost to that end, turns it toward the
 * aim, works out the end offset and length, and marks the ghost invalid when a check fails. The
 * UpdatePlacement postfix makes the end follow its ship, reads the wheel for sag and cancels the
 * choice. The second hit passes the end and sag through Swag's pending fields.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolteDor;

// Two-click placement of a swag piece: the first hammer hit chooses the first end, the second
// builds the piece from there to the ghost's position. On a ship the first end is kept in the
// ship's own frame so it follows the vessel; the mouse wheel sets the sag in between.
[HarmonyPatch]
internal static class SwagPlacing
{
    private static bool s_hasFirst;
    /// <summary>
    /// First end in world space; for a ship end it is recomputed from s_firstLocal on each update
    /// so it moves with the hull.
    /// </summary>
    private static Vector3 s_first;
    /// <summary>
    /// Sag fraction shared by every placement; it keeps its last value between pieces, changed only
    /// by the wheel and the bridge cap.
    /// </summary>
    private static float s_sag = 0.15f;
    /// <summary>
    /// s_firstOnShip stays true after the ship object is destroyed, while s_firstShip then compares
    /// equal to null; UpdatePlacement uses that difference to notice a lost ship.
    /// </summary>
    private static Ship s_firstShip;
    private static bool s_firstOnShip;
    private static Vector3 s_firstLocal;  // the first end in the ship's own frame
    /// <summary>
    /// Name of the piece whose first end is held; picking a piece with another name drops the end.
    /// </summary>
    private static string s_firstPiece;
    private static float s_wheel;
    /// <summary>
    /// End offset in the ghost's rotated frame and its length, written by the ghost update and read
    /// by the second hit and the sag message.
    /// </summary>
    private static Vector3 s_end;
    private static float s_length;
    private const float SagStep = 0.02f;
    private const float SagMax = 0.6f;
    private const int BridgeKind = SwagPieces.Bridge;
    private const int SpanKind = SwagPieces.Lintel;

    internal static bool Choosing => s_hasFirst;

    /// <summary>
    /// Does nothing when no end is held; with tell set and a non-null player, a centre message is
    /// shown.
    /// </summary>
    internal static void Cancel(Player player, bool tell)
    {
        if (!s_hasFirst)
        {
            return;
        }
        s_hasFirst = false;
        s_firstShip = null;
        s_firstOnShip = false;
        if (tell && player != null)
        {
            player.Message(MessageHud.MessageType.Center, "$soltedor_swag_cancel");
        }
        Plugin.Debug("Swag: first end dropped");
    }

    /// <summary>
    /// Returns the Ship above whatever a 50 m camera ray hits, or null on land, on a miss or
    /// without a camera; callers compare it with s_firstShip, so two land ends (null and null)
    /// pass.
    /// </summary>
    private static Ship ShipUnderAim(Player player)
    {
        if (GameCamera.instance == null)
        {
            return null;
        }
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask))
        {
            return null;
        }
        return hit.collider.GetComponentInParent<Ship>();
    }

    private static Swag GhostSwag(Player player)
    {
        if (!(player != null && player.m_placementGhost != null))
        {
            return null;
        }
        return player.m_placementGhost.GetComponent<Swag>();
    }

    // Snapping for the bridge: besides the snap points near the aim, the midpoint of any two
    // points at the same height and within 2.1 m of one another is offered too, and the candidate
    // nearest the aim (within a metre) is used.
    private static Vector3 BridgeSnap(Player player, Vector3 placed)
    {
        // Holding the alternate place button, or lacking an active marker, leaves the game's
        // position as it is.
        if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")
            || player.m_placementMarkerInstance == null
            || !player.m_placementMarkerInstance.activeSelf)
        {
            return placed;
        }
        Vector3 aim = player.m_placementMarkerInstance.transform.position;
        s_snapPieces.Clear();
        s_snapPoints.Clear();
        Piece.GetSnapPoints(aim, 3f, s_snapPoints, s_snapPieces);
        Vector3 best = placed;
        // Starting at 1 m means a candidate must lie nearer than a metre to the marker; with none,
        // placed is returned unchanged.
        float bestDistance = 1f;
        for (int a = 0; a < s_snapPoints.Count; a++)
        {
            Vector3 first = s_snapPoints[a].position;
            Consider(first, aim, ref best, ref bestDistance);
            // Starting b at a + 1 visits each pair once. Example: points at (0,1,0) and (2,1,0)
            // are level and 4 apart squared (under 4.41), so (1,1,0) is considered.
            for (int b = a + 1; b < s_snapPoints.Count; b++)
            {
                Vector3 second = s_snapPoints[b].position;
                if (Mathf.Abs(first.y - second.y) < 0.05f
                    && (first - second).sqrMagnitude < 4.4099994f)
                {
                    Consider((first + second) / 2f, aim, ref best, ref bestDistance);
                }
            }
        }
        if (best != placed && best != s_lastSnap)
        {
            s_lastSnap = best;
            Plugin.Debug("Bridge snap: aim " + aim.ToString("F2") + ", game " + placed.ToString("F2")
                + " -> " + best.ToString("F2") + " (" + s_snapPoints.Count + " snap points near)");
        }
        return best;
    }

    // Snapping for the lintel: where the camera ray lands on a pillar, the lintel end goes to
    // the top of that pillar, four metres up along its own axis.
    private static Vector3 PillarSnap(Player player, Vector3 placed)
    {
        if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")
            || GameCamera.instance == null)
        {
            return placed;
        }
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask))
        {
            return placed;
        }
        // Only a piece whose name starts with the pillar prefix counts; any other hit keeps the
        // game's position.
        Piece pillar = hit.collider.GetComponentInParent<Piece>();
        if (pillar == null || !pillar.name.StartsWith("SolteDor_ValgrindPillar"))
        {
            return placed;
        }
        // Using the pillar's own up axis keeps the top correct on a tilted pillar.
        Vector3 top = pillar.transform.position + pillar.transform.up * 4f;
        if (top != s_lastPillar)
        {
            s_lastPillar = top;
            Plugin.Debug("Lintel snap: pillar " + pillar.name + " top " + top.ToString("F2")
                + " (aim hit " + hit.point.ToString("F2") + ")");
        }
        return top;
    }

    private static Vector3 s_lastSnap;
    private static Vector3 s_lastPillar;
    private static readonly List<Piece> s_snapPieces = new List<Piece>();
    private static readonly List<Transform> s_snapPoints = new List<Transform>();

    private static void Consider(Vector3 candidate, Vector3 aim, ref Vector3 best, ref float bestDistance)
    {
        float distance = Vector3.Distance(candidate, aim);
        if (distance < bestDistance)
        {
            bestDistance = distance;
            best = candidate;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost)), HarmonyPostfix]
    private static void UpdatePlacementGhost_Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        Swag swag = GhostSwag(__instance);
        if (swag == null)
        {
            return;
        }
        GameObject ghost = __instance.m_placementGhost;
        // Snapping also runs before any end is held, so it moves the first end as well.
        if (swag.m_kind == BridgeKind && ghost.activeSelf)
        {
            ghost.transform.position = BridgeSnap(__instance, ghost.transform.position);
        }
        if (swag.m_kind == SpanKind && ghost.activeSelf)
        {
            ghost.transform.position = PillarSnap(__instance, ghost.transform.position);
        }
        // With no end held, the preview is a 0.3 m drop with no sag at the aim point.
        if (!s_hasFirst || !ghost.activeSelf)
        {
            swag.Preview(new Vector3(0f, -0.3f, 0f), 0f);
            return;
        }
        if (s_firstShip != null)
        {
            s_first = s_firstShip.transform.TransformPoint(s_firstLocal);
        }
        // Up comes from the aimed ship, else the first end's ship, else world up, so the piece
        // lies relative to a tilted deck.
        Ship under = ShipUnderAim(__instance) ?? s_firstShip;
        Vector3 up = under != null ? under.transform.up : Vector3.up;
        Vector3 raw = ghost.transform.position;
        Vector3 toTarget = Vector3.ProjectOnPlane(raw - s_first, up);
        // Under 1 cm of horizontal offset LookRotation has no direction, so the ship's rotation or
        // identity is used instead.
        Quaternion lay = toTarget.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(toTarget, up)
            : (under != null ? under.transform.rotation : Quaternion.identity);
        ghost.transform.position = s_first;
        ghost.transform.rotation = lay;
        // Example: first end at the origin, aim at (3,4,0), world up: the ghost faces +x, s_end is
        // (0,4,3) and s_length 5; for the lintel s_end becomes (0,0,3), length 3.
        s_end = Quaternion.Inverse(lay) * (raw - s_first);
        if (swag.m_kind == SpanKind)
        {
            // the lintel lies level, its length the horizontal span out to the aim point
            s_end = new Vector3(0f, 0f, toTarget.magnitude);
        }
        s_length = s_end.magnitude;
        swag.Preview(s_end, s_sag);

        // The ghost now stands at the first end, so judge the placement from there: build zones,
        // private areas, the allowed length and staying on the first end's ship.
        if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
        {
            if (Location.IsInsideNoBuildLocation(s_first))
            {
                __instance.m_placementStatus = Player.PlacementStatus.NoBuildZone;
            }
            else if (!PrivateArea.CheckAccess(s_first, 0f, false, false))
            {
                __instance.m_placementStatus = Player.PlacementStatus.PrivateZone;
            }
            else if (s_length > SwagPieces.MaxFor(swag.m_kind) || s_length < SwagPieces.MinFor(swag.m_kind)
                || ShipUnderAim(__instance) != s_firstShip)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            }
            // These checks only run when the game already found the spot valid; a status the game
            // marked invalid is left as it is.
            __instance.SetPlacementGhostValid(__instance.m_placementStatus == Player.PlacementStatus.Valid);
        }
        swag.SetInvalid(__instance.m_placementStatus != Player.PlacementStatus.Valid);
    }

    // While the first end waits, it follows its ship; the choice is dropped when the ship is gone,
    // another piece is chosen, the piece menu opens or the player walks too far away. The mouse
    // wheel sets the sag, except for the lintel.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement)), HarmonyPostfix]
    private static void UpdatePlacement_Postfix(Player __instance, bool takeInput)
    {
        if (__instance != Player.m_localPlayer || !s_hasFirst)
        {
            return;
        }
        // If the ship is still there the end follows it; if a ship was recorded but is now
        // destroyed, the end is dropped with a message.
        if (s_firstShip != null)
        {
            s_first = s_firstShip.transform.TransformPoint(s_firstLocal);
        }
        else if (s_firstOnShip)
        {
            Cancel(__instance, true);
            return;
        }
        Piece selected = __instance.InPlaceMode() ? __instance.GetSelectedPiece() : null;
        // Leaving place mode, picking another piece, opening the piece menu or moving more than 74
        // m from the first end all cancel.
        if (selected == null || selected.name != s_firstPiece || Hud.IsPieceSelectionVisible()
            || Vector3.Distance(__instance.transform.position, s_first) > 74f)
        {
            Cancel(__instance, true);
            return;
        }
        if (!takeInput)
        {
            return;
        }
        Swag ghostSwag = GhostSwag(__instance);
        if ((object)ghostSwag != null && ghostSwag.m_kind == SpanKind)
        {
            return;
        }
        s_wheel += ZInput.GetMouseScrollWheel();
        int notches = 0;
        // Each full threshold of scroll is one notch; scrolling up lowers sag and scrolling down
        // raises it.
        while (s_wheel > __instance.m_scrollAmountThreshold)
        {
            s_wheel -= __instance.m_scrollAmountThreshold;
            notches--;
        }
        while (s_wheel < -__instance.m_scrollAmountThreshold)
        {
            s_wheel += __instance.m_scrollAmountThreshold;
            notches++;
        }
        if (notches != 0)
        {
            // Leftover fractions are discarded once a notch fires, so one flick does not spill
            // into the next update.
            s_wheel = 0f;
            Swag live = GhostSwag(__instance);
            // Example: sag 0.15 and one notch down gives 0.17, shown as 17%; the cap is 0.3 for a
            // bridge and 0.6 otherwise, the floor 0.
            s_sag = Mathf.Clamp(s_sag + notches * SagStep, 0f,
                live != null && live.m_kind == BridgeKind ? SwagPieces.BridgeSagMax : SagMax);
            __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$soltedor_swag_sag")
                + " " + Mathf.RoundToInt(s_sag * 100f) + "%  " + s_length.ToString("0.0") + " m");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPrefix]
    private static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || piece == null
            || piece.GetComponent<Swag>() == null)
        {
            return true;
        }
        if (!s_hasFirst)
        {
            __instance.UpdatePlacementGhost(true);
            if (__instance.m_placementStatus != Player.PlacementStatus.Valid
                || __instance.m_placementGhost == null)
            {
                return true; // the game explains what is wrong with the aim point
            }
            // First hit: the ghost's position becomes the first end, plus the ship and its local
            // position when aiming at a ship.
            s_hasFirst = true;
            s_first = __instance.m_placementGhost.transform.position;
            s_firstShip = ShipUnderAim(__instance);
            s_firstOnShip = s_firstShip != null;
            s_firstLocal = s_firstOnShip ? s_firstShip.transform.InverseTransformPoint(s_first) : Vector3.zero;
            s_firstPiece = piece.name;
            s_wheel = 0f;
            // a bridge keeps to a shallower sag
            Swag first = piece.GetComponent<Swag>();
            if (first.m_kind == BridgeKind)
            {
                s_sag = Mathf.Min(s_sag, SwagPieces.BridgeSagMax);
            }
            __instance.Message(MessageHud.MessageType.Center,
                first.m_kind == SpanKind ? "$soltedor_span_first" : "$soltedor_swag_first");
            Plugin.Debug("Swag " + piece.name + ": first end at " + s_first + (s_firstOnShip
                ? " on the ship " + s_firstShip.name + " at " + s_firstLocal : ""));
            // A false result with the original skipped means nothing is built on the first hit.
            __result = false;
            return false;
        }
        // This call runs the ghost postfix again, so s_end and s_length match the aim at the
        // moment of the hit; each refusal below keeps the first end.
        __instance.UpdatePlacementGhost(true);
        float max = SwagPieces.MaxFor(piece.GetComponent<Swag>().m_kind);
        if (s_length > max)
        {
            __instance.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$soltedor_swag_toolong") + " " + max.ToString("0") + " m");
            __result = false;
            return false;
        }
        if (s_length < SwagPieces.MinFor(piece.GetComponent<Swag>().m_kind))
        {
            __instance.Message(MessageHud.MessageType.Center, "$soltedor_swag_tooshort");
            __result = false;
            return false;
        }
        if (ShipUnderAim(__instance) != s_firstShip)
        {
            __instance.Message(MessageHud.MessageType.Center, "$soltedor_swag_oneship");
            __result = false;
            return false;
        }
        // let the placement proceed, carrying the chosen end and sag with it
        Swag.s_pending = true;
        Swag.s_pendingEnd = s_end;
        Swag.s_pendingSag = piece.GetComponent<Swag>().m_kind == SpanKind ? 0f : s_sag;
        return true;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPostfix]
    private static void TryPlacePiece_Postfix(Player __instance, Piece piece, bool __result)
    {
        if (__instance != Player.m_localPlayer || piece == null
            || piece.GetComponent<Swag>() == null)
        {
            return;
        }
        // Only a successful placement ends the cycle; after a failure the first end stays for
        // another try.
        if (__result)
        {
            s_hasFirst = false;
            s_firstShip = null;
            s_firstOnShip = false;
        }
        Swag.s_pending = false;
    }
}
