// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and
// TextMeshPro (TMPro): graphics, buttons, input fields, events and the event system's selection.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem? current { get; private set; }
        public GameObject? currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject? selected) => currentSelectedGameObject = selected;
        private void Awake() => current = this;
        private void OnDestroy() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material? material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public sealed class Image : Graphic
    {
        public enum Type
        {
            Simple
        }

        public Sprite? sprite { get; set; }
        public Sprite? overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RawImage : Graphic
    {
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>A click reaches onClick while the button is interactable and active.</summary>
    public sealed class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>
        /// Does not check enabled, so a disabled Button still invokes onClick here; Unity's Button
        /// also requires the component to be active and enabled.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }

    public sealed class InputField : Selectable
    {
        public bool isFocused { get; set; }
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class GraphicRaycaster : Behaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight
    }

    public enum TextWrappingModes
    {
        Normal
    }

    public enum TextOverflowModes
    {
        Ellipsis
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 14f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>An input field whose text setter raises onValueChanged when the text changes.</summary>
    public sealed class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public enum LineType
        {
            SingleLine
        }

        public enum ContentType
        {
            Standard
        }

        private string value = "";

        public string text
        {
            get => value;
            // characterLimit is not applied here, while TMP_InputField cuts set text to the limit
            // when the limit is above zero.
            set { string next = value ?? ""; if (next == this.value) return; this.value = next; onValueChanged.Invoke(next); }
        }

        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public Graphic? placeholder { get; set; }
        public bool isFocused { get; set; }
    }
}
