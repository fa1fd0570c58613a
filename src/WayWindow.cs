/*
 * Shows a modal wooden panel with a title and one button for each of the first 14 network entries,
 * followed by a "+N more" line when the list is longer. Clicking a button closes the panel and
 * sends the local player to that entry through Travel.Go. Open and Close pair their
 * GUIManager.BlockInput calls around the single static window. Tick has to be called regularly: it
 * closes the panel when the player is gone or dead, or when Use is pressed again.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SolteDor
{
    // Stone network picker.
    internal static class WayWindow
    {
        private static GameObject s_window;
        private static float s_openedAt;

        internal static bool IsOpen { get { return s_window != null && s_window.activeSelf; } }

        internal static void Open(List<Waystones.Entry> network, Vector3 here)
        {
            // Only one window exists at a time, and closing the old one first keeps the input
            // block from being applied twice.
            Close();
            if (GUIManager.CustomGUIFront == null) return;

            const int Max = 14;
            int rows = Mathf.Min(network.Count, Max);
            // The height is the header, plus 44 per row, plus room for the overflow line, plus a
            // bottom margin. Three entries give 64 + 132 + 0 + 20 = 216.
            float height = 64f + rows * 44f + (network.Count > Max ? 30f : 0f) + 20f;

            s_window = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 420f, height, false);
            s_window.name = "SolteDor_StoneNetwork";

            Text title = GUIManager.Instance.CreateText(
                Localization.instance.Localize("$soltedor_way_title"), s_window.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -36f),
                GUIManager.Instance.AveriaSerifBold, 24, GUIManager.Instance.ValheimOrange, true, Color.black, 380f, 34f, false)
                .GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;

            // The network must not be empty, since the first entry is read here. Every label is
            // built relative to this first entry.
            Waystones.Entry from = network[0];
            for (int i = 0; i < rows; i++)
            {
                Waystones.Entry entry = network[i];
                // An entry within 0.5 units of the given position counts as the stone the player
                // is at.
                bool isHere = Vector3.Distance(entry.Position, here) < 0.5f;
                string label = Waystones.DisplayName(entry, from) + (isHere ? "  " + Localization.instance.Localize("$soltedor_way_here") : "");
                GameObject btnGo = GUIManager.Instance.CreateButton(
                    label, s_window.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -64f - i * 44f - 22f), 380f, 38f);
                Button button = btnGo.GetComponent<Button>();
                button.interactable = !isHere; // the stone the player stands at cannot be chosen
                Waystones.Entry target = entry;
                button.onClick.AddListener(() => { Close(); if (Player.m_localPlayer != null) Travel.Go(Player.m_localPlayer, target); });
            }

            if (network.Count > Max)
            {
                Text more = GUIManager.Instance.CreateText(
                    "+" + (network.Count - Max) + " " + Localization.instance.Localize("$soltedor_way_more"),
                    s_window.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 32f),
                    GUIManager.Instance.AveriaSerif, 16, GUIManager.Instance.ValheimBeige, true, Color.black, 380f, 24f, false)
                    .GetComponent<Text>();
                more.alignment = TextAnchor.MiddleCenter;
            }

            GUIManager.BlockInput(true);
            // The opening time lets Tick ignore Use for 0.3 s, so a press right after opening does
            // not close the window.
            s_openedAt = Time.time;
        }

        internal static void Close()
        {
            // BlockInput(false) is called only when a window existed, so each block set by Open is
            // released exactly once.
            if (s_window != null) { UnityEngine.Object.Destroy(s_window); s_window = null; GUIManager.BlockInput(false); }
        }

        // Close when the player is gone or dead, or on pressing use again.
        internal static void Tick()
        {
            if (s_window == null) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) Close();
            else if (Time.time - s_openedAt > 0.3f && ZInput.GetButtonDown("Use")) Close();
        }
    }
}
