/*
 * Drives placement of hanging pieces for the local player. The ghost postfix casts a ray from the
 * camera and looks for a placed Swag. On a hit it either lays a string ghost along the whole rope
 * or snaps a single-point piece to the nearest sample of the rope, and then it settles the game's
 * placement status. The aim it finds sits in shared static fields (target, end, sag, look, turn).
 * The scroll postfix changes the look and turn, and the place prefix reads the target, end and
 * sag. The place prefix reruns the ghost update before it checks the target, so it works from a
 * fresh aim. For strings it hands end, sag and look to Hanging's pending fields, which the placed
 * piece takes and the place postfix clears.
 */
using System.Collections.Generic;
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
    /// Aims a hanging piece's placement ghost along a placed rope and places it there. Without a rope in aim the
    /// ghost stays invalid.
    /// </summary>
    [HarmonyPatch]
    internal static class HangPlacing
    {
        /// <summary>
        /// The rope the ghost was last snapped to. It is cleared at the start of every ghost update
        /// for a hanging ghost, so it is non-null only while the latest update found a placed rope.
        /// </summary>
        private static Swag s_target;
        /// <summary>
        /// Rope end, in the rope's local space, copied from the aimed rope for a string ghost. The
        /// place prefix hands it on to the placed piece.
        /// </summary>
        private static Vector3 s_end;
        private static float s_sag;
        /// <summary>
        /// The look id taken from HangPieces.LookOrder at index s_step. It stays at 0 until the
        /// wheel first moves.
        /// </summary>
        private static int s_style;
        private static int s_step;
        /// <summary>
        /// Turn count, kept in 0..15 and multiplied by TurnStep, so 16 steps make a full circle.
        /// </summary>
        private static int s_turn;
        private const float TurnStep = 22.5f;
        /// <summary>
        /// Scroll input summed across frames until it passes the player's scroll threshold.
        /// </summary>
        private static float s_wheel;
        /// <summary>
        /// Last status written to the debug log. It is seeded with -1 cast to the enum, so the log
        /// line fires only when the status changes.
        /// </summary>
        private static Player.PlacementStatus s_lastStatus = (Player.PlacementStatus)(-1);
        internal static bool Locked => s_target != null;

        /// <summary>The Hanging on the player's placement ghost, or null.</summary>
        private static Hanging GhostHanging(Player player)
        {
            return player != null && player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Hanging>() : null;
        }

        /// <summary>
        /// Runs after the game has placed the ghost and set its status, and overwrites the
        /// position, rotation and status so that the rope aim replaces the game's own surface
        /// placement.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Hanging hang = GhostHanging(__instance);
            if (hang == null) return;
            GameObject ghost = __instance.m_placementGhost;
            // Cleared before the early returns below, so an inactive ghost or a missing camera
            // leaves no target and placing is refused.
            s_target = null;
            if (!ghost.activeSelf || GameCamera.instance == null) return;
            if (__instance.m_placementStatus != s_lastStatus)
            {
                s_lastStatus = __instance.m_placementStatus;
                Plugin.Debug("Hanging ghost: the game's placement status " + s_lastStatus);
            }
            Transform cam = GameCamera.instance.transform;
            Swag hit = null;
            RaycastHit rayHit = default;
            // A 50 m ray using the game's placement mask. The Swag is searched for on the
            // collider's parents, so a collider on a child of the rope still counts.
            if (Physics.Raycast(cam.position, cam.forward, out rayHit, 50f, __instance.m_placeRayMask))
            {
                hit = rayHit.collider.GetComponentInParent<Swag>();
            }
            if (hit == null || !hit.Placed)
            {
                // With no rope, a string ghost shows a default 1.6 m stretch with 0.15 sag, the
                // same shape Awake gives a string without a ZDO.
                if (hang.IsString) hang.Preview(new Vector3(0f, 0f, 1.6f), 0.15f, s_style);
                // Only a Valid status is downgraded. Other statuses the game chose stay as they
                // are.
                if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                }
                __instance.SetPlacementGhostValid(false);
                if (hang.IsString) hang.SetInvalid(true);
                return;
            }
            Transform anchor = hit.transform;
            Vector3 up = anchor.up;
            if (hang.IsString)
            {
                // Bunting and rope follow the whole rope, from its start to its end with its sag.
                ghost.transform.position = anchor.position;
                ghost.transform.rotation = anchor.rotation;
                // Kept so the place prefix can hand this exact rope shape to the placed piece.
                s_end = hit.End;
                s_sag = hit.Sag;
                hang.Preview(s_end, s_sag, s_style);
            }
            else
            {
                // Snap to the point of the rope nearest the aim point, facing along the rope.
                List<Vector3> railPoints = Swag.Points(Vector3.zero, hit.End, Vector3.down, hit.Sag,
                    Mathf.Clamp(Mathf.CeilToInt(hit.End.magnitude * 20f), 16, 1300));
                // The rope was sampled at 20 points per metre of its straight span, clamped to
                // 16..1300 (a 10 m span gives 200 samples, a 0.5 m span gives 16). The aim point
                // is moved into the rope's local space to be compared with those samples.
                Vector3 aim = anchor.InverseTransformPoint(rayHit.point);
                // Brute-force nearest sample by squared distance; on a tie the first sample wins.
                int nearest = 0;
                float nearestDist = float.MaxValue;
                for (int i = 0; i < railPoints.Count; i++)
                {
                    float dist = (railPoints[i] - aim).sqrMagnitude;
                    if (dist < nearestDist) { nearestDist = dist; nearest = i; }
                }
                // The direction of the rope at the chosen sample comes from its two neighbours,
                // clamped at the ends, so with nearest 0 it is points[1] minus points[0].
                Vector3 raw = railPoints[Mathf.Min(nearest + 1, railPoints.Count - 1)] - railPoints[Mathf.Max(nearest - 1, 0)];
                // Flattened onto the plane of the rope's up axis so the piece stays upright. If
                // that leaves a near-zero vector, the rope's own rotation is used instead.
                Vector3 along = Vector3.ProjectOnPlane(anchor.TransformDirection(raw), up);
                ghost.transform.position = anchor.TransformPoint(railPoints[nearest]);
                ghost.transform.rotation = (along.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(along, up) : anchor.rotation)
                    * Quaternion.Euler(0f, s_turn * TurnStep, 0f);
            }
            // Set only once the ghost has actually been snapped to this rope.
            s_target = hit;
            // The game judged its own position, so a Valid status is checked again at the snapped
            // spot for no-build locations and private areas.
            if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
            {
                Vector3 at = ghost.transform.position;
                if (Location.IsInsideNoBuildLocation(at))
                {
                    __instance.m_placementStatus = Player.PlacementStatus.NoBuildZone;
                }
                else if (!PrivateArea.CheckAccess(at, 0f, false, false))
                {
                    __instance.m_placementStatus = Player.PlacementStatus.PrivateZone;
                }
            }
            // Ghost validity follows the final status, and a string ghost is also tinted red when
            // that status is not Valid.
            __instance.SetPlacementGhostValid(__instance.m_placementStatus == Player.PlacementStatus.Valid);
            if (hang.IsString) hang.SetInvalid(__instance.m_placementStatus != Player.PlacementStatus.Valid);
        }

        // While a hanging piece is aimed at a rope, the scroll wheel turns it in steps, or for bunting picks
        // the next look.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        [HarmonyPostfix]
        private static void UpdatePlacement_Postfix(Player __instance, bool takeInput)
        {
            if (__instance != Player.m_localPlayer || !takeInput) return;
            Hanging hang = GhostHanging(__instance);
            // No wheel input while the piece menu is open. A rope string (a string that is not
            // bunting) has no turn or look to cycle.
            if (hang == null || Hud.IsPieceSelectionVisible() || (hang.IsString && hang.m_kind != HangPieces.Bunting)) return;
            // Resetting the sum here keeps scrolling done away from a rope from carrying over.
            if (s_target == null) { s_wheel = 0f; return; }

            s_wheel += ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(s_wheel) < __instance.m_scrollAmountThreshold) return;
            // One step per threshold crossing, however far the wheel moved, and the sum then
            // starts again from zero.
            int step = s_wheel > 0f ? 1 : -1;
            s_wheel = 0f;
            if (hang.m_kind != HangPieces.Bunting)
            {
                // A hanging piece turns 22.5 degrees per notch, carrying on from its last turn.
                s_turn = ((s_turn + step) % 16 + 16) % 16;
                Plugin.Debug("Hanging turn " + (s_turn * TurnStep) + " degrees");
                return;
            }
            int looks = HangPieces.LookOrder.Length;
            // The double modulo wraps both ways. With 5 looks, stepping -1 from index 0 gives (-1
            // % 5 + 5) % 5 = 4.
            s_step = ((s_step + step) % looks + looks) % looks;
            s_style = HangPieces.LookOrder[s_step];
            // The centre message key is built from the look id itself.
            __instance.Message(MessageHud.MessageType.Center, "$soltedor_flags_" + s_style);
            Plugin.Debug("Bunting look " + s_style + " (" + HangPieces.LookName(s_style) + ")");
        }

        // A hanging piece is only placed while aimed at a rope; a string takes the rope's end, sag and look
        // over to the piece the game places.
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        private static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Only the local player placing a hanging piece is handled; everything else goes
            // through unchanged.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            Hanging hang = piece.GetComponent<Hanging>();
            if (hang == null) return true;
            // Refreshing the ghost here makes s_target, s_end and s_sag match the aim at the
            // moment of placing.
            __instance.UpdatePlacementGhost(false);
            if (s_target == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "$soltedor_hang_aim");
                Plugin.Debug("Hanging " + piece.name + ": not aimed at a rope or chain");
                // Returning false with a false result skips the game's placement entirely.
                __result = false;
                return false;
            }
            if (hang.IsString)
            {
                // The game runs next and its placed piece picks up these values in
                // Hanging.OnPlaced.
                Hanging.s_pending = true;
                Hanging.s_pendingEnd = s_end;
                Hanging.s_pendingSag = s_sag;
                // Only bunting carries a look; a rope string is always stored with style 0.
                Hanging.s_pendingStyle = hang.m_kind == HangPieces.Bunting ? s_style : 0;
            }
            Plugin.Debug("Hanging " + piece.name + ": placing on " + s_target.name + " at " + __instance.m_placementGhost.transform.position + " (status " + __instance.m_placementStatus + ")");
            return true;
        }

        /// <summary>
        /// Clears the handover whether or not the game placed anything, so leftover values cannot
        /// reach a later piece.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPostfix]
        private static void TryPlacePiece_Postfix(Piece piece)
        {
            if (piece != null && piece.GetComponent<Hanging>() != null)
            {
                Hanging.s_pending = false;
            }
        }
    }
}
