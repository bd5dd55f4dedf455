// Stand-in for Unity's UI layout and controls (UnityEngine.UI). A RectTransform computes its rect and its place in
// the world from its parent's rect, its anchors, pivot, anchored position and size, with no rotation or scale; a
// ScrollRect's normalized position follows its content and viewport; a Button's click runs its listeners.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Sprite : Object { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta;

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The rectangle around the pivot, sized by the anchors' span of the parent's rect plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var span = Vector2.Scale(ParentRect().size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * span.x, -pivot.y * span.y, span.x, span.y);
            }
        }

        private Rect ParentRect() { return parent is RectTransform owner ? owner.rect : new Rect(); }

        /// <summary>The pivot in the parent's space: the anchors' reference point in the parent's rect plus anchoredPosition.</summary>
        internal override void Place(Vector3 value)
        {
            if (parent is RectTransform) anchoredPosition = anchoredPosition + (Vector2)(value - Origin());
            else base.Place(value);
        }

        internal override Vector3 Origin()
        {
            if (!(parent is RectTransform owner)) return base.Origin();
            var area = owner.rect;
            var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return owner.Origin() + (Vector3)(area.min + Vector2.Scale(area.size, anchor) + anchoredPosition);
        }

        /// <summary>The corners in the world: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.x, area.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(area.x, area.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(area.x + area.width, area.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(area.x + area.width, area.y, 0f));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() { return isActiveAndEnabled; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Mask : UIBehaviour
    {
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition = Transition.ColorTint;
        public bool interactable = true;
        public Navigation navigation;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive()) onClick.Invoke();
        }
    }

    public class InputField : Selectable { }

    public class Scrollbar : Selectable
    {
        public int numberOfSteps;
    }

    /// <summary>Scrolls its content inside its viewport (or itself); the wheel moves the content by scrollSensitivity.</summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float scrollSensitivity = 1f;
        public Vector2 velocity;

        private RectTransform View { get { return viewport != null ? viewport : (RectTransform)transform; } }

        public void StopMovement() { velocity = Vector2.zero; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            content.anchoredPosition = content.anchoredPosition - new Vector2(0f, data.scrollDelta.y * scrollSensitivity);
            if (movementType == MovementType.Clamped) verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition);
        }

        /// <summary>0 with the content's bottom at the viewport's bottom, 1 with its top at the viewport's top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                ContentBounds(out float bottom, out float height);
                var view = View.rect;
                float hidden = height - view.height;
                if (hidden <= 0f) return view.y > bottom ? 1f : 0f;
                return (view.y - bottom) / hidden;
            }
            set
            {
                ContentBounds(out float bottom, out float height);
                var view = View.rect;
                float wanted = view.y - value * (height - view.height);
                content.anchoredPosition = content.anchoredPosition + new Vector2(0f, wanted - bottom);
            }
        }

        private void ContentBounds(out float bottom, out float height)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            bottom = View.InverseTransformPoint(corners[0]).y;
            height = View.InverseTransformPoint(corners[1]).y - bottom;
        }
    }
}
