// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour and
// MonoBehaviour. A destroyed object compares equal to null; the lifecycle messages are sent by the
// stand-in's player loop (EngineHost).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Objects count as null once destroyed. A game object keeps its transform in component slot 0
    /// and swaps it in place for a RectTransform. Object creation, activation, enabling,
    /// destruction and the static finds go through EngineHost.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// The object goes at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => EngineHost.ScheduleDestroy(obj);

        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy assets unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineHost.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target) => EngineHost.KeepAcrossLoads(target);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            EngineHost.FindAll<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            EngineHost.FindAll<T>(includeInactive).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene sceneOf;
        private bool activeSelfFlag = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            sceneOf = EngineHost.SceneForNewObjects;
            components.Add(new Transform { gameObjectOf = this });
            EngineHost.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public Scene scene => sceneOf;
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) EngineHost.OnActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }

            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                RectTransform rect = new RectTransform { gameObjectOf = this };
                rect.TakeOver(transform);
                components[0] = rect;
                return rect;
            }

            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObjectOf = this;
            components.Add(component);
            EngineHost.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                // Inactive parents are searched too, unlike Unity's GetComponentInParent(), which
                // skips components on inactive game objects.
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Only active objects are found.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineHost.FindAll<GameObject>(false).FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        internal GameObject gameObjectOf;

        public GameObject gameObject => gameObjectOf;
        public Transform transform => gameObjectOf.transform;

        public override string name
        {
            get => gameObjectOf.name;
            set => gameObjectOf.name = value;
        }

        public T GetComponent<T>() => gameObjectOf.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectOf.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObjectOf.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                EngineHost.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool onEnableSent;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopAllCoroutines() => EngineHost.StopCoroutines(this);

        public void Invoke(string methodName, float time) => EngineHost.ScheduleInvoke(this, methodName, time);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int resumeFrame;
        internal bool done;
    }

    public class AsyncOperation
    {
        public virtual bool isDone => true;
    }

    public static class Resources
    {
        /// <summary>
        /// Every loaded object of the type, active or not.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.FindAll<T>(true).ToArray();
    }
}
