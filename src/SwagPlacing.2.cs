using HarmonyLib;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// Two placements for the swag, driven from <c>Player.UpdatePlacement</c>: the first
    /// click takes its first end, the wheel sets the sag, the second click lays it.
    /// </summary>
    [HarmonyPatch]
    static class SwagPlacing
    {
        /// <summary>
        /// Each wheel click moves the sag by 0.02. From the starting 0.15, eight clicks down reach
        /// 0, since 0.15 - 0.16 clamps to 0.
        /// </summary>
        const float SagStep = 0.02f;
        const float SagMax = 0.6f;

        static bool s_hasFirst;
        static Vector3 s_first;
        /// <summary>The ship the first end was placed on, if any.</summary>
        static Ship s_firstShip;
        /// <summary>
        /// Kept apart from s_firstShip because a destroyed ship compares equal to null. This flag
        /// tells a sunk ship from never having had one.
        /// </summary>
        static bool s_firstOnShip;
        /// <summary>Where the first end sits in the ship's own frame.</summary>
        static Vector3 s_firstLocal;
        static string s_firstPiece;
        /// <summary>
        /// Neither Cancel nor the first click resets this, so the next swag starts with the last
        /// sag chosen.
        /// </summary>
        static float s_sag = 0.15f;
        /// <summary>
        /// Scroll below one click's worth is kept between frames.
        /// </summary>
        static float s_wheel;
        /// <summary>
        /// s_end and s_length are in the ghost's turned frame. They are refreshed on every ghost
        /// update and read by the second click.
        /// </summary>
        static Vector3 s_end;
        static float s_length;

        internal static bool Choosing { get { return s_hasFirst; } }

        internal static void Cancel(Player player, bool tell)
        {
            // With no first end there is nothing to drop and no message is shown.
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

        static Ship ShipUnderAim(Player player)
        {
            if (GameCamera.instance == null)
            {
                return null;
            }

            Transform cam = GameCamera.instance.transform;
            // Uses the placement ray mask, so it hits what placement would, out to 50 m.
            return Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_placeRayMask)
                ? hit.collider.GetComponentInParent<Ship>() : null;
        }

        static Swag GhostSwag(Player player)
        {
            return player != null && player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Swag>() : null;
        }

        /// <summary>The first end follows the ship's own frame, so walking the deck or steering does not move it.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        static void UpdatePlacementGhost_Postfix(Player __instance)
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
            if (!s_hasFirst || !ghost.activeSelf)
            {
                // Without a first end the preview is a short stub hanging 0.3 below the ghost.
                swag.Preview(new Vector3(0f, -0.3f, 0f), 0f);
                return;
            }

            if (s_firstShip != null)
            {
                // Refreshed here as well, so the preview uses the ship's current pose.
                s_first = s_firstShip.transform.TransformPoint(s_firstLocal);
            }

            // Aiming at another ship overrides the first ship's up direction.
            Ship ship = ShipUnderAim(__instance) ?? s_firstShip;
            Vector3 up = ship != null ? ship.transform.up : Vector3.up;
            // Measured before the ghost is moved, while it still sits where the cursor landed.
            Vector3 toReal = ghost.transform.position - s_first;

            // Turned to the second end so the preview leans over, and shown AT the first end so it
            // never swings a long way round the point it rotates about.
            Vector3 flat = Vector3.ProjectOnPlane(toReal, up);
            // A near-vertical pull leaves almost no flat part, less than 1 cm (1e-4 squared).
            // LookRotation has no direction to face then, so the ship's or world rotation is used.
            Quaternion rotation = flat.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(flat, up)
                : ship != null ? ship.transform.rotation : Quaternion.identity;

            ghost.transform.position = s_first;
            ghost.transform.rotation = rotation;

            // The second end in the ghost's frame. A point 3 m ahead and 1 m below gives (0, -1,
            // 3), length about 3.16.
            s_end = Quaternion.Inverse(rotation) * toReal;
            s_length = s_end.magnitude;
            swag.Preview(s_end, s_sag);

            // vanilla has already called its own checks by the time we look at the status
            if (__instance.m_placementStatus == Player.PlacementStatus.Valid)
            {
                // Vanilla checked the cursor spot; these checks add the first end, where the ghost
                // now stands.
                if (Location.IsInsideNoBuildLocation(s_first))
                {
                    __instance.m_placementStatus = Player.PlacementStatus.NoBuildZone;
                }
                else if (!PrivateArea.CheckAccess(s_first, 0f, false, false))
                {
                    __instance.m_placementStatus = Player.PlacementStatus.PrivateZone;
                }
                else if (s_length > SwagPieces.MaxLength || s_length < 0.5f)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                }

                __instance.SetPlacementGhostValid(__instance.m_placementStatus == Player.PlacementStatus.Valid);
            }

            swag.SetInvalid(__instance.m_placementStatus != Player.PlacementStatus.Valid);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        [HarmonyPostfix]
        static void UpdatePlacement_Postfix(Player __instance, bool takeInput)
        {
            if (__instance != Player.m_localPlayer || !s_hasFirst)
            {
                return;
            }

            // carry the first end with the ship while it sails
            if (s_firstShip != null)
            {
                s_first = s_firstShip.transform.TransformPoint(s_firstLocal);
            }
            else if (s_firstOnShip)
            {
                // s_firstShip reads null once the ship is destroyed.
                Cancel(__instance, tell: true); // the ship is gone
                return;
            }

            Piece selected = __instance.InPlaceMode() ? __instance.GetSelectedPiece() : null;
            // Switching piece, opening the build menu, or walking more than MaxLength + 10 m away
            // drops the first end.
            if (selected == null || selected.name != s_firstPiece || Hud.IsPieceSelectionVisible()
                || Vector3.Distance(__instance.transform.position, s_first) > SwagPieces.MaxLength + 10f)
            {
                Cancel(__instance, tell: true);
                return;
            }

            // The checks above run even on frames without input.
            if (!takeInput)
            {
                return;
            }

            // the same wheel that rotates normally sets the sag here
            s_wheel += ZInput.GetMouseScrollWheel();
            // Scrolling up gives negative clicks and so less sag.
            int clicks = 0;
            while (s_wheel > __instance.m_scrollAmountThreshold)
            {
                s_wheel -= __instance.m_scrollAmountThreshold;
                clicks--;
            }
            while (s_wheel < -__instance.m_scrollAmountThreshold)
            {
                s_wheel += __instance.m_scrollAmountThreshold;
                clicks++;
            }

            if (clicks != 0)
            {
                // Leftover scroll is dropped once a click lands, so one flick does not carry into
                // the next frame.
                s_wheel = 0f;
                s_sag = Mathf.Clamp(s_sag + clicks * SagStep, 0f, SagMax);
                __instance.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$soltedor_swag_sag") + " "
                    + Mathf.RoundToInt(s_sag * 100f) + "%  " + s_length.ToString("0.0") + " m");
            }
        }

        /// <returns>False to take the first click or refuse the second, true to let vanilla place the real rope.</returns>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<Swag>() == null)
            {
                return true;
            }

            if (!s_hasFirst)
            {
                // Refreshes the status for this click before deciding.
                __instance.UpdatePlacementGhost(true);
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid || __instance.m_placementGhost == null)
                {
                    // On an invalid spot vanilla handles and refuses the click as usual.
                    return true;
                }

                s_hasFirst = true;
                s_first = __instance.m_placementGhost.transform.position;
                s_firstShip = ShipUnderAim(__instance);
                s_firstOnShip = s_firstShip != null;
                s_firstLocal = s_firstOnShip ? s_firstShip.transform.InverseTransformPoint(s_first) : Vector3.zero;
                s_firstPiece = piece.name;
                s_wheel = 0f;
                __instance.Message(MessageHud.MessageType.Center, "$soltedor_swag_first");
                Plugin.Debug("Swag " + piece.name + ": first end at " + s_first
                    + (s_firstOnShip ? " on the ship " + s_firstShip.name + " at " + s_firstLocal : ""));
                // The first click builds nothing; it only records the first end.
                __result = false;
                return false;
            }

            // Refreshes s_end and s_length at the moment of the click.
            __instance.UpdatePlacementGhost(true);
            if (s_length > SwagPieces.MaxLength)
            {
                __instance.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$soltedor_swag_toolong") + " " + SwagPieces.MaxLength.ToString("0") + " m");
                __result = false;
                return false;
            }

            if (s_length < 0.5f)
            {
                __instance.Message(MessageHud.MessageType.Center, "$soltedor_swag_tooshort");
                __result = false;
                return false;
            }

            // Set just before vanilla builds. The postfix clears s_pending whatever the outcome.
            Swag.s_pending = true;
            Swag.s_pendingEnd = s_end;
            Swag.s_pendingSag = s_sag;
            return true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPostfix]
        static void TryPlacePiece_Postfix(Player __instance, Piece piece, bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<Swag>() == null)
            {
                return;
            }

            if (__result)
            {
                // Only a successful placement ends the two steps. A refused one keeps the first
                // end for another try.
                s_hasFirst = false;
                s_firstShip = null;
                s_firstOnShip = false;
            }

            Swag.s_pending = false;
        }
    }

    /// <summary>Lets the wheel through to placement while a swag's second end is chosen or a locked hanging piece is placed.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CanRotatePiece))]
    static class WheelNoZoom
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Only turns a refusal into an allowance; a true result is left alone.
            if (__result || __instance != Player.m_localPlayer || !__instance.InPlaceMode()
                || __instance.m_placementGhost == null)
            {
                return;
            }

            if (SwagPlacing.Choosing && __instance.m_placementGhost.GetComponent<Swag>() != null)
            {
                __result = true;
                return;
            }

            Hanging hanging = __instance.m_placementGhost.GetComponent<Hanging>();
            if (hanging != null && HangPlacing.Locked && (!hanging.IsString || hanging.m_kind == 3))
            {
                __result = true;
            }
        }
    }
}
