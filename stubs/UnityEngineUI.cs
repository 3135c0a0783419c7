// Stand-in for Unity's user interface: uGUI (UnityEngine.UI, UnityEngine.EventSystems), UnityEvent
// (UnityEngine.Events), the scene manager (UnityEngine.SceneManagement) and the UI parts of the
// UnityEngine namespace (RectTransform, RectTransformUtility, Canvas, Screen, Font, text enums).
// Nothing is drawn and nothing lays out: a RectTransform keeps real anchors, pivot and size, so
// positions and rects read back as Unity works them out; controls keep their state and fire their
// events when it changes. The host's mouse reaches them through the event-system interfaces.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>The screen the overlay canvas covers, in pixels.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    /// <summary>
    /// A Transform with a rectangle. anchoredPosition is the pivot's offset from the anchor point in
    /// the parent's rect; changing anchors, pivot or size keeps it (and the children's) where it is,
    /// as Unity does, so the rect moves or grows around it.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => Reshape(() => m_anchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => Reshape(() => m_anchorMax = value);
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => Reshape(() => m_pivot = value);
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set
            {
                Vector2 at = AnchorPoint() + value;
                localPosition = new Vector3(at.x, at.y, localPosition.z);
            }
        }

        /// <summary>The rectangle in this transform's own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect().size;
            Reshape(() =>
            {
                if (axis == Axis.Horizontal)
                    m_sizeDelta.x = size - parentSize.x * (m_anchorMax.x - m_anchorMin.x);
                else
                    m_sizeDelta.y = size - parentSize.y * (m_anchorMax.y - m_anchorMin.y);
            });
        }

        private Rect ParentRect() => parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 Size()
        {
            Vector2 parentSize = ParentRect().size;
            return new Vector2(
                parentSize.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x,
                parentSize.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
        }

        // The point of the parent's rect that anchoredPosition is measured from: between the two
        // anchors, at the pivot's fraction.
        private Vector2 AnchorPoint()
        {
            Rect p = ParentRect();
            float x = m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x;
            float y = m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y;
            return new Vector2(p.x + p.width * x, p.y + p.height * y);
        }

        // Runs a change of the rect, keeping the anchored position of this transform and of every
        // RectTransform below it, so the children follow their anchors.
        private void Reshape(System.Action change)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Keep(this, kept);
            change();
            foreach ((RectTransform rect, Vector2 at) in kept)
                rect.anchoredPosition = at;
        }

        private static void Keep(Transform transform, List<(RectTransform, Vector2)> kept)
        {
            if (transform is RectTransform rect)
                kept.Add((rect, rect.anchoredPosition));
            for (int i = 0; i < transform.childCount; i++)
                Keep(transform.GetChild(i), kept);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether the screen point falls in the rect. The stand-in's canvas is a screen-space overlay,
        /// whose world space is screen pixels, so the point is taken into the rect's space directly.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
                return false;
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            Rect area = rect.rect;
            return local.x >= area.xMin && local.x <= area.xMax && local.y >= area.yMin && local.y <= area.yMax;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        /// <summary>The stand-in game runs in Valheim's game scene.</summary>
        public static Scene GetActiveScene() => new Scene("main");
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>What the host's mouse hands a control: how far it moved since the last event.</summary>
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>
        /// The width the text takes on one line. With no font to measure, every character shown
        /// is half the font size wide; rich-text tags take no room.
        /// </summary>
        public float preferredWidth
        {
            get
            {
                int shown = 0;
                bool inTag = false;
                foreach (char c in text ?? string.Empty)
                {
                    if (supportRichText && c == '<')
                        inTag = true;
                    else if (inTag && c == '>')
                        inTag = false;
                    else if (!inTag)
                        shown++;
                }
                return shown * fontSize * 0.5f;
            }
        }
    }

    public struct Navigation
    {
        public enum Mode { Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        // A control takes the mouse only while it is active, enabled and interactable.
        protected bool Usable => isActiveAndEnabled && interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Usable)
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        private bool m_isOn;

        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        /// <summary>Setting a different value fires onValueChanged.</summary>
        public bool isOn
        {
            get => m_isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Usable)
                isOn = !isOn;
        }

        private void Set(bool value, bool notify)
        {
            if (m_isOn == value)
                return;
            m_isOn = value;
            if (notify)
                onValueChanged.Invoke(value);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard }

        private string m_text = string.Empty;
        private bool m_focused;

        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();

        /// <summary>Setting a different text shows it and fires onValueChanged.</summary>
        public string text
        {
            get => m_text;
            set => Set(value, true);
        }

        public bool isFocused => m_focused;

        public void SetTextWithoutNotify(string input) => Set(input, false);

        /// <summary>The field takes the keyboard, as a click on it does.</summary>
        public void ActivateInputField() => m_focused = Usable;

        public void DeactivateInputField() => m_focused = false;

        private void Set(string value, bool notify)
        {
            value ??= string.Empty;
            if (m_text == value)
                return;
            m_text = value;
            if (textComponent != null)
                textComponent.text = value;
            if (placeholder != null)
                placeholder.enabled = value.Length == 0;
            if (notify)
                onValueChanged.Invoke(value);
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        private int m_value;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; set; } = new UnityEvent<int>();

        /// <summary>The chosen row, kept within the options; a different row fires onValueChanged.</summary>
        public int value
        {
            get => m_value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void ClearOptions()
        {
            options.Clear();
            m_value = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                this.options.Add(new OptionData(option));
            RefreshShownValue();
        }

        /// <summary>The caption shows the chosen row.</summary>
        public void RefreshShownValue()
        {
            if (captionText != null)
                captionText.text = m_value >= 0 && m_value < options.Count ? options[m_value].text : string.Empty;
        }

        private void Set(int input, bool notify)
        {
            int row = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (row == m_value)
                return;
            m_value = row;
            RefreshShownValue();
            if (notify)
                onValueChanged.Invoke(row);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>
        /// 1 is the top of the content, 0 its bottom: the content (pinned by its top edge) is moved
        /// up by that share of the height it has beyond the viewport.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = Hidden();
                return content == null || hidden <= 0f ? 1f : 1f - content.anchoredPosition.y / hidden;
            }
            set
            {
                if (content == null)
                    return;
                Vector2 at = content.anchoredPosition;
                at.y = (1f - value) * Mathf.Max(0f, Hidden());
                content.anchoredPosition = at;
            }
        }

        private float Hidden()
        {
            if (content == null || viewport == null)
                return 0f;
            return content.rect.height - viewport.rect.height;
        }
    }

    /// <summary>Arranges its children in a column in Unity; here it keeps the settings only.</summary>
    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
}
