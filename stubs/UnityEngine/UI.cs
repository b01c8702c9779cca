// Stand-in for the Unity UI layer (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events)
// and RectTransform layout. Not the engine's UI: layout is computed for screen-space overlay
// canvases without rotation, and nothing is drawn; the host reads the hierarchy instead.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        private bool IsRootCanvas => gameObject.GetComponent<Canvas>() != null && !(parent is RectTransform);

        /// <summary>The rect in local units, relative to the pivot; a root canvas spans the screen over its scale factor.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvas)
                {
                    float scale = gameObject.GetComponent<Canvas>().scaleFactor;
                    size = new Vector2(Screen.width / scale, Screen.height / scale);
                    return new Rect(-size.x * 0.5f, -size.y * 0.5f, size.x, size.y);
                }
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Screen position of the pivot and the scale from local units to screen pixels.</summary>
        public Vector2 ScreenPivot(out float scale)
        {
            if (IsRootCanvas || !(parent is RectTransform p))
            {
                Canvas canvas = gameObject.GetComponent<Canvas>();
                scale = (canvas != null ? canvas.scaleFactor : 1f) * (canvas != null ? 1f : localScale.x);
                return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
            Vector2 parentPivot = p.ScreenPivot(out float parentScale);
            Rect pr = p.rect;
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            Vector2 local = pr.min + Vector2.Scale(pr.size, anchor) + anchoredPosition;
            scale = parentScale * localScale.x;
            return parentPivot + local * parentScale;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        public float scaleFactor
        {
            get
            {
                var scaler = gameObject.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScale() : _scaleFactor;
            }
            set => _scaleFactor = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and true is always returned. Unity projects through the
        /// camera for camera-space canvases, and returns false when the point cannot reach the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 pivot = rect.ScreenPivot(out float scale);
            localPoint = (screenPoint - pivot) / (scale <= 0f ? 1f : scale);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        private void OnEnable() { if (current == null) current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is discarded here. Unity's BaseEventData keeps it, to reach
        /// the current input module and the selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float ComputeScale()
        {
            // ConstantPhysicalSize also returns the plain scaleFactor in this stub, whereas Unity
            // derives it from the screen DPI. For ScaleWithScreenSize only the
            // match-width-or-height blend is modelled, not Unity's expand and shrink modes.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float logW = (float)Math.Log(Screen.width / referenceResolution.x, 2);
            float logH = (float)Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, logW + (logH - logW) * Mathf.Clamp01(matchWidthOrHeight));
        }
    }

    public class GraphicRaycaster : UIBehaviour { }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : Events.UnityEvent<float> { }

        private float _min, _max = 1f, _value;
        /// <summary>
        /// fillRect and handleRect are only stored and never moved, while Unity repositions them
        /// whenever the slider value changes.
        /// </summary>
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public float minValue { get => _min; set { _min = value; _value = Mathf.Clamp(_value, _min, _max); } }
        public float maxValue { get => _max; set { _max = value; _value = Mathf.Clamp(_value, _min, _max); } }

        /// <summary>Clamped to min..max; raises onValueChanged when the value changes.</summary>
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, _min, _max);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp(input, _min, _max);
    }
}
