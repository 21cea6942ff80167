// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.EventSystems: the components
// hold what the code sets, a Button's onClick calls its listeners when clicked, Toggle/Slider/
// Scrollbar/ScrollRect report value changes, and EventSystem tracks the selected object and sends
// pointer and select events to the handler interfaces. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        /// <summary>
        /// This always returns 0 because the stub keeps no serialized inspector listeners, unlike
        /// UnityEvent, which counts them.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (UnityAction listener in _listeners.ToArray()) listener(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> listener in _listeners.ToArray()) listener(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public GameObject selectedObject { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera { get; set; }
        public Camera enterEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        public static EventSystem current => Systems.LastOrDefault(s => s != null && s.isActiveAndEnabled);
        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() => Systems.Add(this);
        private void OnDisable() => Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null) foreach (IDeselectHandler h in previous.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData(this));
            if (selected != null) foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData(this));
        }
    }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag }

    /// <summary>Calls the entries registered for a pointer event when that event reaches this object.</summary>
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
        public List<Entry> triggers { get; set; } = new List<Entry>();
        private void Execute(EventTriggerType id, BaseEventData data) { foreach (Entry e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(data); }
        public void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
    }

    public sealed class StandaloneInputModule : UIBehaviour { }
    public sealed class GraphicRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// The dirty calls and CrossFadeColor do nothing, so color keeps its old value after a
        /// cross-fade. Unity tweens the color over the duration.
        /// </summary>
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        public void SetMaterialDirty() { }
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool IsInteractable() => interactable && isActiveAndEnabled;
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click as the player makes it: only an active, interactable button reacts.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Any pointer button clicks the button here; Unity's Button reacts only to the left
            // button. This Button also has no OnSubmit, while Unity's implements ISubmitHandler.
            if (!IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        /// <summary>
        /// This toggles on any pointer button, with no left-button check and no ToggleGroup, unlike
        /// Unity's Toggle.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue or maxValue does not re-clamp the current value here. Unity's Slider
        /// re-applies the range at once.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (_value == v) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
        /// <summary>
        /// This path clamps but does not round when wholeNumbers is set, so 2.6 stays 2.6. Unity's
        /// SetValueWithoutNotify rounds it to 3.
        /// </summary>
        public void SetValueWithoutNotify(float v) => _value = Mathf.Clamp(v, minValue, maxValue);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        private float _value;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        /// <summary>
        /// numberOfSteps is ignored and any value from 0 to 1 is kept. Unity's Scrollbar snaps the
        /// value to the steps.
        /// </summary>
        public float value { get => _value; set { float v = Mathf.Clamp01(value); if (_value == v) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) => _value = Mathf.Clamp01(v);
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        private float _vertical = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;

        /// <summary>1 is the top and 0 the bottom; moving it shifts the content and reports.</summary>
        public float verticalNormalizedPosition
        {
            get => _vertical;
            set
            {
                float v = Mathf.Clamp01(value);
                if (_vertical == v) return;
                _vertical = v;
                if (content != null && viewport != null)
                {
                    float hidden = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                    // With content 500 high and viewport 200, hidden is 300, so v = 0.25 puts the
                    // content at y 225. The value is reported at once with x fixed at 0 and no
                    // scrollbar update. Unity reports from LateUpdate with the real horizontal
                    // position.
                    content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - v) * hidden);
                }
                onValueChanged.Invoke(new Vector2(0f, v));
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (content == null || viewport == null) return;
            float hidden = content.rect.height - viewport.rect.height;
            // Wheel input is read from delta, because this PointerEventData has no scrollDelta,
            // and the vertical flag and movementType are ignored. With hidden 300, delta.y 30 and
            // sensitivity 1, the position drops by 0.1.
            if (hidden > 0f) verticalNormalizedPosition -= eventData.delta.y * scrollSensitivity / hidden;
        }
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public sealed class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public sealed class RectMask2D : UIBehaviour { }

    public sealed class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public bool ignoreLayout { get; set; }
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This does nothing, and no layout group or fitter here moves or sizes children. Rect
        /// sizes come only from anchors and sizeDelta.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour { }

    public sealed class CanvasRenderer : Component { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Maps a screen point into the rect's local space (overlay canvas, no camera).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            // The camera, scale and rotation are ignored and the call always returns true. Unity's
            // version returns false when the screen ray misses the rect's plane.
            Vector3 origin = rect.position;
            localPoint = new Vector2(screenPoint.x - origin.x, screenPoint.y - origin.y);
            return true;
        }
    }
}
