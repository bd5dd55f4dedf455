// Stand-in for Unity's events (UnityEngine.Events) and its event system (UnityEngine.EventSystems): listeners that
// run on Invoke, the selected object with its select and deselect calls, and ExecuteEvents delivering an event to
// the handlers on an object.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] protected List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() { calls.Clear(); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public bool used;
        /// <summary>
        /// The event system argument is dropped, so the data has no link to it, while Unity's
        /// BaseEventData keeps it and reads the current input module and the selected object
        /// through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public void Use() { used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button;
        public Vector2 scrollDelta;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { current = this; }
        private void OnDestroy() { if (current == this) current = null; }

        /// <summary>Selects the object: the one selected before is told it is deselected, the new one that it is selected.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute(previous, data, ExecuteEvents.deselectHandler);
            ExecuteEvents.Execute(selected, data, ExecuteEvents.selectHandler);
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (handler, data) => handler.OnPointerClick((PointerEventData)data);
        public static readonly EventFunction<ISelectHandler> selectHandler = (handler, data) => handler.OnSelect(data);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (handler, data) => handler.OnDeselect(data);

        /// <summary>Calls the function on each active handler of type T on the target; true when one was there.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handled = false;
            // If a handler throws, the loop stops and the exception reaches the caller, unlike
            // Unity's ExecuteEvents, which catches and logs each handler's exception and goes on
            // to the next handler.
            foreach (var handler in target.GetComponents<T>())
                if (!(handler is Behaviour behaviour) || behaviour.isActiveAndEnabled) { functor(handler, eventData); handled = true; }
            return handled;
        }
    }
}
