// Stand-in for Unity's events (UnityEngine.Events) and pointer event system
// (UnityEngine.EventSystems). Persistent calls are the ones a scene wires in the Inspector; the
// host adds them with AddPersistentCall.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    /// <summary>
    /// Runs the calls wired in a scene by reflection and then the runtime listeners, and sends
    /// pointer events to handler components up the transform chain. Both listener loops run over
    /// copies, so a handler can add or remove listeners while an invoke is running.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private readonly List<(Object target, string method, object argument)> persistent = new List<(Object, string, object)>();

        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;

        /// <summary>
        /// Host surface: a call wired in the scene, to a public method of target taking no
        /// argument, the given fixed argument, or the event's own argument.
        /// </summary>
        public void AddPersistentCall(Object target, string methodName, object argument = null) =>
            persistent.Add((target, methodName, argument));

        protected void InvokePersistent(object[] eventArgs)
        {
            foreach (var call in persistent.ToList())
            {
                MethodInfo method = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == call.method && m.GetParameters().Length == (call.argument != null ? 1 : eventArgs.Length))
                    ?? call.target.GetType().GetMethod(call.method, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (method == null) throw new MissingMethodException(call.target.GetType().Name, call.method);
                object[] args = method.GetParameters().Length == 0 ? null : call.argument != null ? new[] { call.argument } : eventArgs;
                method.Invoke(call.target, args);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> call in listeners.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// This only stores the object, while Unity's EventSystem also sends deselect and select
        /// events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            // This clears current outright, while in Unity another enabled EventSystem then
            // becomes current.
            if (current == this) current = null;
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The argument is dropped, unlike Unity, which keeps it on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int clickCount { get; set; }
        /// <summary>
        /// This is always null, while Unity reports the camera that handled the press.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, d) => h.OnPointerUp((PointerEventData)d);
        internal static EventFunction<IBeginDragHandler> beginDragHandler => (h, d) => h.OnBeginDrag((PointerEventData)d);
        internal static EventFunction<IDragHandler> dragHandler => (h, d) => h.OnDrag((PointerEventData)d);

        /// <summary>
        /// Every active and enabled handler on the object gets the event.
        /// </summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            List<T> handlers = target.components.OfType<T>()
                .Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            foreach (T handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }

        /// <summary>
        /// Walks up from the object to the first one that handles the event.
        /// </summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            }
            return null;
        }
    }
}
