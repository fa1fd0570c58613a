// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.U2D) and TextMeshPro
// (TMPro): rect transforms laid out by their anchors, canvases, images, buttons, sliders and texts
// as plain data. Nothing is drawn; clicks and drags are the host's calls to Invoke and value.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>A transform placed in its parent's rectangle by anchors, pivot, offset and size.</summary>
    public class RectTransform : Transform
    {
        Vector2 min = new(0.5f, 0.5f), max = new(0.5f, 0.5f), pivotAt = new(0.5f, 0.5f), offset, size = new(100f, 100f);

        public Vector2 anchorMin { get => min; set { min = value; Layout(); } }
        public Vector2 anchorMax { get => max; set { max = value; Layout(); } }
        public Vector2 pivot { get => pivotAt; set { pivotAt = value; Layout(); } }
        public Vector2 anchoredPosition { get => offset; set { offset = value; Layout(); } }
        public Vector2 sizeDelta { get => size; set { size = value; Layout(); } }

        /// <summary>The lower left corner's offset from the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new(offset.x - size.x * pivotAt.x, offset.y - size.y * pivotAt.y);
            set { Vector2 d = value - offsetMin; size -= d; offset += new Vector2(d.x * (1f - pivotAt.x), d.y * (1f - pivotAt.y)); Layout(); }
        }
        /// <summary>The upper right corner's offset from the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new(offset.x + size.x * (1f - pivotAt.x), offset.y + size.y * (1f - pivotAt.y));
            set { Vector2 d = value - offsetMax; size += d; offset += new Vector2(d.x * pivotAt.x, d.y * pivotAt.y); Layout(); }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (max.x - min.x) + size.x, h = p.height * (max.y - min.y) + size.y;
                return new Rect(-pivotAt.x * w, -pivotAt.y * h, w, h);
            }
        }

        /// <summary>Places the pivot: the anchors' point in the parent's rectangle, moved by the offset.</summary>
        void Layout()
        {
            Rect p = ParentRect;
            float ax = Mathf.Lerp(min.x, max.x, pivotAt.x), ay = Mathf.Lerp(min.y, max.y, pivotAt.y);
            localPosition = new Vector3(p.x + p.width * ax + offset.x, p.y + p.height * ay + offset.y, localPosition.z);
        }

        internal override void OnParentChanged() => Layout();

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        internal void CopyTo(RectTransform t) { t.min = min; t.max = max; t.pivotAt = pivotAt; t.offset = offset; t.size = size; }
    }

    public enum KeyCode { None, Escape }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class Font : Object { }

    /// <summary>The root of a UI; layout here is kept current as values change.</summary>
    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c) { top = c; } }
                return top;
            }
        }
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction c in calls.ToArray()) { c(); } }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> c in calls.ToArray()) { c(arg); } }
    }
}

namespace UnityEngine.U2D
{
    /// <summary>Sprites packed together, found by name.</summary>
    public class SpriteAtlas : Object
    {
        public Sprite[] m_sprites = [];
        public Sprite GetSprite(string name) => Array.Find(m_sprites, s => s.name == name);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    /// <summary>The legacy text.</summary>
    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public static Selectable current;
        public ColorBlock colors;
        public bool interactable = true;
        public void Select() => current = this;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();

        /// <summary>The host's part: a click, which a button that is not interactable ignores.</summary>
        public void Press() { if (interactable && isActiveAndEnabled) { onClick.Invoke(); } }
    }

    /// <summary>
    /// Slider state is plain data; the commented members below mark where it departs from Unity's
    /// Slider.
    /// </summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new();
        public RectTransform handleRect;
        /// <summary>
        /// These are plain fields, so changing the ends or wholeNumbers does not re-clamp the
        /// current value as Unity's properties do; nor does a new value move handleRect.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        [SerializeField] float m_value;

        /// <summary>Kept between the ends, and rounded for whole numbers; a change is announced.</summary>
        public float value
        {
            get => m_value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) { v = Mathf.Round(v); }
                if (v == m_value) { return; }
                m_value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class LayoutElement : MonoBehaviour { }
    public class ContentSizeFitter : MonoBehaviour { }

    /// <summary>The UI's stock controls, built as the editor's menu builds them.</summary>
    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, knob;
        }

        static GameObject Element(string name, Transform parent, params System.Type[] types)
        {
            var go = new GameObject(name, [typeof(RectTransform), .. types]);
            if (parent != null) { go.transform.SetParent(parent, false); }
            return go;
        }

        static RectTransform Stretch(GameObject go, Vector2 min, Vector2 max)
        {
            var r = (RectTransform)go.transform;
            r.anchorMin = min; r.anchorMax = max; r.sizeDelta = Vector2.zero;
            return r;
        }

        public static GameObject CreateSlider(Resources resources)
        {
            GameObject root = Element("Slider", null, typeof(Slider));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            Stretch(Element("Background", root.transform, typeof(Image)), new Vector2(0f, 0.25f), new Vector2(1f, 0.75f)).GetComponent<Image>().sprite = resources.background;
            GameObject fillArea = Element("Fill Area", root.transform);
            Stretch(fillArea, new Vector2(0f, 0.25f), new Vector2(1f, 0.75f));
            Stretch(Element("Fill", fillArea.transform, typeof(Image)), Vector2.zero, new Vector2(0f, 1f)).GetComponent<Image>().sprite = resources.standard;
            GameObject area = Element("Handle Slide Area", root.transform);
            Stretch(area, Vector2.zero, Vector2.one);
            GameObject handle = Element("Handle", area.transform, typeof(Image));
            handle.GetComponent<Image>().sprite = resources.knob;
            RectTransform handleRect = Stretch(handle, Vector2.zero, new Vector2(0f, 1f));
            handleRect.sizeDelta = new Vector2(20f, 0f);
            // Only handleRect is wired up; Unity's CreateSlider also sets the slider's fillRect
            // and targetGraphic.
            root.GetComponent<Slider>().handleRect = handleRect;
            return root;
        }

        public static GameObject CreateButton(Resources resources)
        {
            GameObject root = Element("Button", null, typeof(Image), typeof(Button));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);
            root.GetComponent<Image>().sprite = resources.standard;
            Stretch(Element("Text", root.transform, typeof(Text)), Vector2.zero, Vector2.one).GetComponent<Text>().text = "Button";
            return root;
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
