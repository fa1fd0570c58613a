/*
 * Adds a colour card beside the build menu for picking the mannequin's hue, saturation and
 * brightness. A Harmony postfix on Hud.Update shows it only while a mannequin piece is selected,
 * builds it lazily, and rebuilds it when the Hud instance changes. Slider edits are written to
 * MannequinColor and saved right away. Refresh then redraws the labels, the swatch, the hex code
 * and the three gradient strips. Show pushes the stored colour into the sliders. If building
 * fails, the card is switched off for the rest of the session.
 */
using System;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;

namespace SolteDor
{
    // Colour card for the mannequin piece in the build menu.  The slider strips are textures generated
    // at runtime.
    [HarmonyPatch]
    public static class MannequinPanel
    {
        /// <summary>
        /// Pixel count of each gradient strip. Pixel x shows the colour at x/63, so pixel 0 is the
        /// slider's minimum and pixel 63 its maximum.
        /// </summary>
        private const int StripWidth = 64;

        /// <summary>
        /// The widgets of one slider row. Strip is the runtime texture drawn behind the slider;
        /// Paint rewrites it on each Refresh.
        /// </summary>
        private sealed class Row
        {
            public TMP_Text Label;
            public TMP_Text Value;
            public Slider Slider;
            public Texture2D Strip;
        }

        /// <summary>
        /// Index 0 is hue, 1 saturation and 2 brightness. Show, Changed and Refresh all rely on
        /// this order.
        /// </summary>
        private static readonly Row[] s_rows = new Row[3];
        /// <summary>
        /// The card's root object; null until Build runs and again after a failure.
        /// </summary>
        private static GameObject s_panel;
        /// <summary>
        /// The Hud the card was built for. If Update arrives from a different Hud, the card is
        /// rebuilt under that one's build menu.
        /// </summary>
        private static Hud s_owner;
        private static Image s_swatch;
        private static TMP_Text s_hex;
        private static TMP_Text s_baseText;
        private static readonly Color ButtonNormal = new Color(0.824f, 0.824f, 0.824f);
        /// <summary>
        /// Set while Show writes slider values. Those writes raise onValueChanged, and without this
        /// flag Changed would save a half-updated colour: setting the hue slider would read the old
        /// saturation and brightness.
        /// </summary>
        private static bool s_syncing;
        /// <summary>
        /// Once set, the postfix never tries to build or show the card again.
        /// </summary>
        private static bool s_failed;

        // Shown only while the hammer's build menu is up.  Building the card never fails the rest of the
        // mod; the mannequin colour itself is applied separately.
        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        [HarmonyPostfix]
        private static void Hud_Update_Postfix(Hud __instance)
        {
            // Runs after every Hud.Update, so each early exit must stay cheap.
            var player = Player.m_localPlayer;
            if (player == null) return;
            MannequinColor.EnsureLoaded(player);
            if (Hud.IsPieceSelectionVisible()) MannequinPieces.EnsureEmoteIcons();

            bool want = !s_failed && player.InPlaceMode() && Hud.IsPieceSelectionVisible()
                        && SelectedIsMannequin(player);
            if (!want)
            {
                // Hides the card without destroying it, so it can be shown again without a
                // rebuild.
                if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
                return;
            }

            try
            {
                // A card built for an older Hud is discarded and rebuilt here.
                if (s_panel == null || s_owner != __instance) { Build(__instance); }
                if (s_panel != null && !s_panel.activeSelf)
                {
                    // Show and Fit run only when the card goes from hidden to visible. The sliders
                    // then pick up values changed elsewhere, and the card returns to its default
                    // spot each time it appears.
                    s_panel.SetActive(true);
                    Show();
                    Fit();
                }
            }
            catch (Exception e)
            {
                // Any exception from Build, Show or Fit lands here, including the explicit throw
                // when the build menu is missing.
                s_failed = true;
                UnityEngine.Debug.LogWarning("[SolteDor] Mannequin color panel is off this session: " + e);
                if (s_panel != null) UnityEngine.Object.Destroy(s_panel);
                s_panel = null;
            }
        }

        private static bool SelectedIsMannequin(Player player)
        {
            var piece = player.GetSelectedPiece();
            // A piece counts as a mannequin when its prefab carries a MannequinTint component.
            return piece != null && piece.GetComponent<MannequinTint>() != null;
        }

        private static void Show()
        {
            s_syncing = true;
            s_rows[0].Slider.value = MannequinColor.H;
            s_rows[1].Slider.value = MannequinColor.S;
            s_rows[2].Slider.value = MannequinColor.V;
            s_syncing = false;
            // Refresh still runs after the flag is cleared, because the text and strips must match
            // the new values.
            Refresh();
        }

        private static void Changed()
        {
            if (s_syncing) return;
            MannequinColor.H = s_rows[0].Slider.value;
            MannequinColor.S = s_rows[1].Slider.value;
            MannequinColor.V = s_rows[2].Slider.value;
            // Every slider move is saved at once; there is no separate confirm step.
            MannequinColor.Save(Player.m_localPlayer);
            Refresh();
        }

        private static void NaturalWood()
        {
            MannequinColor.Natural();
            MannequinColor.Save(Player.m_localPlayer);
            // Show rather than Refresh, because the slider handles must jump to the reset values
            // too.
            Show();
        }

        private static void Refresh()
        {
            float h = MannequinColor.H, s = MannequinColor.S, v = MannequinColor.V;
            // Hue runs 0–1 and is shown in degrees, so 0.5 reads as 180°. Saturation and
            // brightness show as percentages, so 0.25 reads as 25%.
            s_rows[0].Value.text = Mathf.RoundToInt(h * 360f).ToString(CultureInfo.InvariantCulture) + "°";
            s_rows[1].Value.text = Mathf.RoundToInt(s * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            s_rows[2].Value.text = Mathf.RoundToInt(v * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            s_swatch.color = MannequinColor.Current;
            s_hex.text = "#" + ColorUtility.ToHtmlStringRGB(MannequinColor.Current);
            // Null when no card has been built yet.
            if (s_baseText != null)
                s_baseText.text = MannequinColor.ShowBase
                    ? MannequinColor.Text("soltedor_base_on", "On")
                    : MannequinColor.Text("soltedor_base_off", "Off");
            // The hue strip always shows full saturation and brightness, so the whole hue range
            // stays visible whatever the other sliders say.
            Paint(s_rows[0], x => Color.HSVToRGB(x, 1f, 1f));
            // Brightness is held at 0.35 or more here, so the saturation strip never fades to
            // black. With v = 0.1, the strip is drawn at 0.35.
            Paint(s_rows[1], x => Color.HSVToRGB(h, x, Mathf.Max(v, 0.35f)));
            Paint(s_rows[2], x => Color.HSVToRGB(h, s, x));
        }

        private static void Paint(Row row, Func<float, Color> at)
        {
            // Divides by 63, not 64, so the last pixel reaches exactly 1.
            for (int x = 0; x < StripWidth; x++) row.Strip.SetPixel(x, 0, at(x / (float)(StripWidth - 1)));
            // Uploads the pixel changes to the GPU; without it the strip keeps its old colours.
            row.Strip.Apply(false);
        }

        private static void Build(Hud hud)
        {
            // Destroying the card object does not free the textures and sprites made by Texture2D
            // and Sprite.Create, so they are found by the strip name and destroyed first.
            if (s_panel != null)
            {
                // The strips' textures and sprites are made in code, so they go with the old card.
                foreach (var image in s_panel.GetComponentsInChildren<Image>(true))
                {
                    if (image.name != "SolteDor_Strip") continue;
                    UnityEngine.Object.Destroy(image.sprite.texture);
                    UnityEngine.Object.Destroy(image.sprite);
                }
                UnityEngine.Object.Destroy(s_panel);
            }
            // Cleared before anything can throw, so a failed build leaves no stale card reference.
            s_panel = null;
            s_owner = hud;
            var ui = hud.m_buildUi != null ? hud.m_buildUi.transform as RectTransform : null;
            var original = hud.m_pieceDescription;
            if (ui == null || original == null)
                throw new InvalidOperationException("the build menu or its description text is missing");
            var canvas = ui.GetComponentInParent<Canvas>();
            canvas = canvas != null ? canvas.rootCanvas : null;

            // The largest sprite image in the build menu that is not part of a control is its frame;
            // the card copies its look.
            Image background = null;
            // Sprite images inside a Selectable, such as buttons or sliders, are skipped, so a
            // large control cannot be taken for the frame.
            float best = 0f;
            foreach (var image in ui.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null) continue;
                if (image.GetComponentInParent<Selectable>() != null) continue;
                var r = ((RectTransform)image.transform).rect;
                if (r.width * r.height > best) { best = r.width * r.height; background = image; }
            }

            // A frame narrower than most of the screen becomes the card's parent, so the card moves
            // with it; otherwise the card hangs off the build menu itself.
            var anchor = ui;
            // With a 1920-wide canvas, a frame under 1536 units wide becomes the parent. A frame
            // spanning nearly the whole screen would push the card off the edge, so the build menu
            // is used instead.
            if (background != null && canvas != null && ((RectTransform)background.transform).rect.width
                < ((RectTransform)canvas.transform).rect.width * 0.8f)
                anchor = (RectTransform)background.transform;

            float height = 262f;
            s_panel = new GameObject("SolteDor_MannequinColor", typeof(RectTransform));
            s_panel.layer = ui.gameObject.layer;
            var root = (RectTransform)s_panel.transform;
            root.SetParent(anchor, false);
            // Anchored at the parent's top-right corner with the pivot at the card's top-left, so
            // the card's left edge starts at the parent's right edge.
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0f, 1f);
            // Aligned with the parent's top and outer edge, floated outward just enough to clear it.
            root.anchoredPosition = new Vector2(12f, 0f);
            // The 262 height fits the last row, which ends 242 units down.
            root.sizeDelta = new Vector2(340f, height);

            var card = s_panel.AddComponent<Image>();
            if (background != null)
            {
                // Copies the frame's sprite, slicing mode, tint and material, so the card looks
                // like the build menu. Without a frame, a translucent black box is used.
                card.sprite = background.sprite;
                card.type = background.type;
                card.color = background.color;
                card.material = background.material;
                card.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
            }
            else card.color = new Color(0f, 0f, 0f, 0.75f);
            // Blocks clicks on the card from reaching whatever lies behind it.
            card.raycastTarget = true;

            // If the atlas or its sprites are missing, the default controls are created with null
            // sprites.
            var atlas = FindAtlas("UIAtlas");
            var resources = new DefaultControls.Resources
            {
                knob = atlas != null ? atlas.GetSprite("checkbox_marker") : null,
                standard = atlas != null ? atlas.GetSprite("button") : null
            };
            // y is the distance down from the card's top, in Place's coordinates. Each slider row
            // takes 34 units, starting at 50.
            float y = 16f;
            TMP_Text title = Text(original, "Title", 16f, y, 308f, 30f);
            title.alignment = TextAlignmentOptions.Center;
            // The title is 20% larger than the description text it is cloned from.
            title.fontSize = original.fontSize * 1.2f;
            title.text = MannequinColor.Text("soltedor_mannequin_color", "Mannequin color");

            y += 34f;
            string[] labels = {
                MannequinColor.Text("soltedor_hue", "Hue"),
                MannequinColor.Text("soltedor_saturation", "Saturation"),
                MannequinColor.Text("soltedor_brightness", "Brightness") };
            for (int i = 0; i < 3; i++)
            {
                var row = new Row();
                row.Label = Text(original, "Label" + i, 16f, y, 104f, 26f);
                row.Label.alignment = TextAlignmentOptions.Left;
                row.Label.text = labels[i];

                // A plain horizontal slider with a 40x10 white handle kept 5 units inside the bar's ends;
                // the value text sits to the right of the bar.
                var gameObject = DefaultControls.CreateSlider(resources);
                gameObject.name = "SolteDor_Slider" + i;
                foreach (var transform in gameObject.GetComponentsInChildren<Transform>(true))
                    transform.gameObject.layer = s_panel.layer;
                gameObject.transform.SetParent(root, false);
                var slider = gameObject.GetComponent<Slider>();
                slider.minValue = 0f;
                slider.maxValue = 1f;
                slider.wholeNumbers = false;
                if (slider.handleRect != null)
                {
                    slider.handleRect.sizeDelta = new Vector2(40f, 10f);
                    var handleImage = slider.handleRect.GetComponent<Image>();
                    if (handleImage != null) handleImage.color = Color.white;
                    if (slider.handleRect.parent is RectTransform area)
                    {
                        // Insets the handle's travel area by 5 units on each side.
                        area.offsetMin = new Vector2(5f, area.offsetMin.y);
                        area.offsetMax = new Vector2(-5f, area.offsetMax.y);
                    }
                }
                Place((RectTransform)gameObject.transform, 124f, y + 4f, 142f, 18f);

                row.Slider = slider;
                // Strip needs row.Slider to be set first.
                Strip(row);
                // The new value is ignored; Changed reads all three sliders itself.
                slider.onValueChanged.AddListener(value => Changed());

                row.Value = Text(original, "Value" + i, 270f, y, 54f, 26f);
                row.Value.alignment = TextAlignmentOptions.Right;
                s_rows[i] = row;
                y += 34f;
            }

            // The swatch is its own child object with a plain image.
            var swatchObject = new GameObject("SolteDor_Swatch", typeof(RectTransform))
                { layer = s_panel.layer };
            swatchObject.transform.SetParent(root, false);
            Place((RectTransform)swatchObject.transform, 16f, y + 8f, 40f, 30f);
            s_swatch = swatchObject.AddComponent<Image>();
            s_swatch.raycastTarget = false;
            s_hex = Text(original, "Hex", 64f, y + 10f, 104f, 26f);
            s_hex.alignment = TextAlignmentOptions.Left;

            var natural = MakeButton(ui, root, resources, original, "SolteDor_NaturalWood", 174f, y + 6f,
                150f, NaturalWood);
            natural.text = MannequinColor.Text("soltedor_natural_wood", "Natural wood");
            // Moves down to the Base row, at 202.
            y += 50f;
            var baseLabel = Text(original, "BaseLabel", 16f, y + 8f, 104f, 26f);
            baseLabel.alignment = TextAlignmentOptions.Left;
            baseLabel.text = MannequinColor.Text("soltedor_base", "Base");
            // The returned label is kept so Refresh can switch it between On and Off.
            s_baseText = MakeButton(ui, root, resources, original, "SolteDor_Base", 174f, y + 4f,
                150f, ToggleBase);

            // Off until the build menu is up; Fit pulls it into the screen when it is shown.
            s_panel.SetActive(false);
        }

        // A button on the card with its own ColorBlock and the build menu's click sound.
        private static TMP_Text MakeButton(RectTransform ui, RectTransform parent, DefaultControls.Resources resources,
            TMP_Text textSource, string name, float x, float y, float w, UnityEngine.Events.UnityAction onClick)
        {
            // The default button carries a legacy Text child. It is destroyed and replaced with a
            // TextMeshPro label cloned from textSource, so the button matches the game's fonts.
            var gameObject = DefaultControls.CreateButton(resources);
            gameObject.name = name;
            foreach (var transform in gameObject.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = s_panel.layer;
            foreach (var text in gameObject.GetComponentsInChildren<Text>(true))
                UnityEngine.Object.Destroy(text.gameObject);
            gameObject.transform.SetParent(parent, false);
            // Every button is 36 units tall.
            Place((RectTransform)gameObject.transform, x, y, w, 36f);

            var button = gameObject.GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = ButtonNormal;
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
            colors.pressedColor = new Color(0.537f, 0.556f, 0.556f, 1f);
            colors.selectedColor = ButtonNormal;
            colors.disabledColor = new Color(0.566f, 0.566f, 0.566f, 0.502f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.1f;
            button.colors = colors;
            // Reuses the click sound from the first ButtonSfx found under the build menu. With
            // none found, the button is silent.
            var sfx = ui.GetComponentInChildren<ButtonSfx>(true);
            if (sfx != null && sfx.m_sfxPrefab != null) gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx.m_sfxPrefab;
            button.onClick.AddListener(onClick);

            var label = Text(textSource, name + "Label", 0f, 0f, w, 36f);
            label.transform.SetParent(gameObject.transform, false);
            var rect = (RectTransform)label.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Stretches the label over the whole button.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.Center;
            return label;
        }

        private static void ToggleBase()
        {
            // Refresh alone is enough here, because no slider value changes.
            MannequinColor.ShowBase = !MannequinColor.ShowBase;
            MannequinColor.Save(Player.m_localPlayer);
            Refresh();
        }

        // The game's own sprite atlas, looked up by name.
        private static SpriteAtlas FindAtlas(string name)
        {
            // Returns the first loaded atlas with a matching name, or null when none is loaded.
            foreach (var atlas in Resources.FindObjectsOfTypeAll<SpriteAtlas>())
                if (atlas != null && atlas.name == name) return atlas;
            return null;
        }

        // The strip is the value preview itself: every pixel is the colour at that position.  Every
        // slider image outside the handle is turned off, and the strip fills the middle of the bar
        // behind the handle.
        private static void Strip(Row row)
        {
            var slider = row.Slider;
            var handle = slider.handleRect;
            foreach (var image in slider.GetComponentsInChildren<Image>(true))
                if (handle == null || !image.transform.IsChildOf(handle)) image.enabled = false;
            row.Strip = new Texture2D(StripWidth, 1, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "SolteDor strip" };
            var stripObject = new GameObject("SolteDor_Strip", typeof(RectTransform))
                { layer = s_panel.layer };
            var strip = (RectTransform)stripObject.transform;
            strip.SetParent(slider.transform, false);
            // First sibling, so it draws beneath the handle.
            strip.SetAsFirstSibling();
            // The strip covers the middle 60% of the bar's height and its full width.
            strip.anchorMin = new Vector2(0f, .2f);
            strip.anchorMax = new Vector2(1f, .8f);
            strip.offsetMin = strip.offsetMax = Vector2.zero;
            var stripImage = stripObject.AddComponent<Image>();
            // The sprite is the whole 64×1 texture; Refresh paints it before the card is first
            // seen.
            stripImage.sprite = Sprite.Create(row.Strip, new Rect(0f, 0f, StripWidth, 1f), new Vector2(.5f, .5f));
            stripImage.raycastTarget = true;
        }

        // Puts the card back at its default place, then nudges it just enough that nothing leaves the
        // screen; it is not moved where it already fits.
        private static void Fit()
        {
            var rect = (RectTransform)s_panel.transform;
            // Resetting first means an earlier nudge never carries over.
            rect.anchoredPosition = new Vector2(12f, 0f);
            var canvas = rect.GetComponentInParent<Canvas>();
            canvas = canvas != null ? canvas.rootCanvas : null;
            if (canvas == null) return;
            // Forces a layout pass, so GetWorldCorners reflects the card's newly set position.
            Canvas.ForceUpdateCanvases();
            var space = (RectTransform)canvas.transform;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
            foreach (var corner in corners)
            {
                // Corners are measured in the root canvas's local space, where its rect is the
                // visible screen.
                var local = space.InverseTransformPoint(corner);
                left = Mathf.Min(left, local.x);
                right = Mathf.Max(right, local.x);
                bottom = Mathf.Min(bottom, local.y);
                top = Mathf.Max(top, local.y);
            }
            var screen = space.rect;
            float dx = 0f, dy = 0f;
            // For a right edge at 1000 and a screen edge at 960, dx is -40. The left-edge check
            // runs second, so if the card is wider than the screen, its left edge is kept on
            // screen.
            if (right > screen.xMax) dx = screen.xMax - right;
            if (left + dx < screen.xMin) dx = screen.xMin - left;
            if (bottom < screen.yMin) dy = screen.yMin - bottom;
            // Same for height: the top edge wins over the bottom.
            if (top + dy > screen.yMax) dy = screen.yMax - top;
            if (dx != 0f || dy != 0f)
            {
                // Converts the shift from canvas space to the parent's space, since
                // anchoredPosition is in parent units and the two scales can differ.
                var moved = rect.parent.InverseTransformVector(space.TransformVector(new Vector3(dx, dy, 0f)));
                rect.anchoredPosition += new Vector2(moved.x, moved.y);
            }
        }

        private static TMP_Text Text(TMP_Text source, string name, float x, float y, float w, float h)
        {
            // Clones the build menu's description text, so every label inherits its font, material
            // and colour.
            var gameObject = UnityEngine.Object.Instantiate(source.gameObject, s_panel.transform, false);
            gameObject.name = "SolteDor_" + name;
            foreach (var localize in gameObject.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.Destroy(localize);
            foreach (var layout in gameObject.GetComponents<LayoutElement>())
                UnityEngine.Object.Destroy(layout);
            foreach (var fitter in gameObject.GetComponents<ContentSizeFitter>())
                UnityEngine.Object.Destroy(fitter);
            // Destroy is deferred until the end of the frame, so removing children while iterating
            // them does not disturb the loop.
            foreach (Transform child in gameObject.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            var text = gameObject.GetComponent<TMP_Text>();
            text.text = "";
            // Text that does not fit is cut with an ellipsis instead of wrapping into the next
            // row.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            Place((RectTransform)gameObject.transform, x, y, w, h);
            return text;
        }

        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Anchored at the parent's top-left, so y counts downward from the top edge; Place(…,
            // 16, 50, …) puts the top-left corner 16 right and 50 down.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }
    }
}
