// Stand-in for the Unity player (UnityEngine): the object registry, the lifecycle messages sent by
// reflection, coroutines, Invoke, deferred Destroy and scene loading. Its public members are the
// host surface that example/ and the tests drive: register and load scenes, advance frames, and
// deliver the input a user gives (held axes, keys and mouse buttons, clicks, typing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Every frame advances time by this fixed step scaled by Time.timeScale, so at a timeScale
        /// of 1 sixty Step calls add one second; Unity instead measures deltaTime from the real
        /// length of each frame.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        public const int ScreenWidth = 1920;
        public const int ScreenHeight = 1080;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<string, (int index, Action build)> scenes = new Dictionary<string, (int, Action)>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly List<Action> frameActions = new List<Action>();
        private static readonly Dictionary<string, (float value, int frames)> heldAxes = new Dictionary<string, (float, int)>();
        private static readonly Dictionary<KeyCode, int> heldKeys = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> freshKeys = new HashSet<KeyCode>();
        private static readonly Dictionary<int, int> heldButtons = new Dictionary<int, int>();
        private static readonly HashSet<int> freshButtons = new HashSet<int>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<System.Type, int> executionOrders = new Dictionary<System.Type, int>();
        private static readonly Scene keptScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad", index = -1 };
        private static Scene activeScene;
        private static int nextSceneHandle = 1;
        private static bool loading;
        private static bool inFrame;
        private static string pendingLoad;
        private static int frameCount;

        public static bool QuitRequested { get; internal set; }
        public static Scene ActiveScene => activeScene;

        internal static Scene SceneForNewObjects => activeScene;

        /* ========================= scenes ========================= */

        /// <summary>
        /// The build callback creates the scene's objects and sets their fields, as a scene file
        /// would; Awake and OnEnable run only after it returns.
        /// </summary>
        public static void RegisterScene(string name, int buildIndex, Action build) => scenes[name] = (buildIndex, build);

        /// <summary>
        /// Outside a frame the scene is built at once; during a frame it is built after that
        /// frame's LateUpdate and destroy pass. Unity's LoadScene instead completes in the next
        /// frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            RequestLoad(name, -1);
            if (!inFrame && pendingLoad != null) PerformLoad();
        }

        internal static void RequestLoad(string name, int index)
        {
            string found = name != null
                ? (scenes.ContainsKey(name) ? name : null)
                : scenes.FirstOrDefault(s => s.Value.index == index).Key;
            if (found == null)
            {
                Debug.LogError($"Scene '{name ?? index.ToString()}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pendingLoad = found;
        }

        private static void PerformLoad()
        {
            string name = pendingLoad;
            pendingLoad = null;
            foreach (GameObject g in objects.ToList())
            {
                if (!g.destroyed && g.sceneOf.handle != keptScene.handle && g.transform.parent == null) DestroyNow(g);
            }

            activeScene = new Scene { handle = nextSceneHandle++, sceneName = name, index = scenes[name].index };
            loading = true;
            try
            {
                scenes[name].build();
            }
            finally
            {
                loading = false;
            }

            foreach (MonoBehaviour mb in Behaviours(g => g.sceneOf.handle == activeScene.handle))
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.awoken) Awake(mb);
                if (mb.enabled && !mb.onEnableSent && mb.gameObject.activeInHierarchy) Enable(mb);
            }
            ProcessDestroyQueue();
        }

        /* ========================= frames ========================= */

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                StepOne();
            }
        }

        private static void StepOne()
        {
            inFrame = true;
            try
            {
                frameCount++;
                Time.deltaTime = FrameTime * Time.timeScale;
                Time.time += Time.deltaTime;
                ApplyHeldInput();

                // Pending Start calls come first: the input reaches the UI in the EventSystem's
                // update, after the objects of a scene loaded last frame have started.
                StartPass();
                List<Action> actions = frameActions.ToList();
                frameActions.Clear();
                foreach (Action action in actions) Guard(action);

                StartPass();
                MessagePass("Update");
                CoroutinePass();
                InvokePass();
                MessagePass("LateUpdate");
                ProcessDestroyQueue();
                if (pendingLoad != null) PerformLoad();
                ReleaseHeldInput();
            }
            finally
            {
                inFrame = false;
            }
        }

        /// <summary>
        /// Ends the session: every behaviour gets OnApplicationQuit.
        /// </summary>
        public static void Shutdown()
        {
            // Only OnApplicationQuit is sent and no object is destroyed here, so the OnDisable and
            // OnDestroy calls that follow it when Unity quits do not happen.
            foreach (MonoBehaviour mb in Behaviours(g => true)) Send(mb, "OnApplicationQuit");
            QuitRequested = true;
        }

        /// <summary>
        /// Destroys every object and clears time, input and PlayerPrefs, so that a test starts as a
        /// fresh player would.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.ToList())
            {
                if (!g.destroyed && g.transform.parent == null) DestroyNow(g);
            }
            destroyQueue.Clear();
            coroutines.Clear();
            invokes.Clear();
            frameActions.Clear();
            heldAxes.Clear();
            heldKeys.Clear();
            heldButtons.Clear();
            freshKeys.Clear();
            freshButtons.Clear();
            ApplyHeldInput();
            PlayerPrefs.values.Clear();
            Time.time = 0f;
            Time.timeScale = 1f;
            pendingLoad = null;
            QuitRequested = false;
        }

        private static void StartPass()
        {
            for (int round = 0; round < 100; round++)
            {
                List<MonoBehaviour> pending = Behaviours(g => g.activeInHierarchy).Where(mb => mb.awoken && !mb.started && mb.enabled).ToList();
                if (pending.Count == 0) return;
                foreach (MonoBehaviour mb in pending)
                {
                    if (mb.destroyed || mb.started || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
        }

        private static void MessagePass(string message)
        {
            foreach (MonoBehaviour mb in Behaviours(g => g.activeInHierarchy).Where(mb => mb.started && FindMessage(mb.GetType(), message) != null))
            {
                if (!mb.destroyed && mb.isActiveAndEnabled) Send(mb, message);
            }
        }

        /* ========================= input ========================= */

        public static void HoldAxis(string axisName, float value, int frames) => heldAxes[axisName] = (value, frames);

        public static void HoldKey(KeyCode key, int frames)
        {
            if (!heldKeys.ContainsKey(key)) freshKeys.Add(key);
            heldKeys[key] = frames;
        }

        public static void HoldMouseButton(int button, int frames)
        {
            if (!heldButtons.ContainsKey(button)) freshButtons.Add(button);
            heldButtons[button] = frames;
        }

        /// <summary>
        /// A left click in the game view on the object's place on screen, delivered in the next
        /// frame: a UI object gets the pointer events itself; otherwise the main camera's ray picks
        /// the collider it hits, which gets OnMouseDown and the pointer events. Returns the object
        /// that receives the click, or null when the ray hits nothing.
        /// </summary>
        public static GameObject Click(GameObject target)
        {
            Vector3 screen = ScreenPointOf(target);
            Input.mousePosition = screen;
            HoldMouseButton(0, 1);

            GameObject receiver = target;
            if (!IsUiObject(target))
            {
                Camera cam = Camera.main;
                receiver = cam != null && Physics.Raycast(cam.ScreenPointToRay(screen), out RaycastHit hit) ? hit.collider.gameObject : null;
                if (receiver == null) return null;
            }

            GameObject clicked = receiver;
            frameActions.Add(() =>
            {
                if (!IsUiObject(clicked))
                {
                    // Only OnMouseDown is sent; Unity also sends OnMouseUp and OnMouseUpAsButton
                    // when the button is released over the collider.
                    foreach (MonoBehaviour mb in clicked.components.OfType<MonoBehaviour>().ToList())
                    {
                        if (mb.isActiveAndEnabled) Send(mb, "OnMouseDown");
                    }
                }
                // Pointer events reach a collider's object whenever an EventSystem exists, while
                // Unity would also need a PhysicsRaycaster on the camera; down, up and click also
                // all arrive in this one frame rather than up waiting for the release.
                if (EventSystem.current == null) return;
                PointerEventData data = Pointer(screen);
                ExecuteEvents.ExecuteHierarchy(clicked, data, ExecuteEvents.pointerDownHandler);
                ExecuteEvents.ExecuteHierarchy(clicked, data, ExecuteEvents.pointerUpHandler);
                ExecuteEvents.ExecuteHierarchy(clicked, data, ExecuteEvents.pointerClickHandler);
            });
            return receiver;
        }

        /// <summary>
        /// Presses the object's Button, as a click on it does.
        /// </summary>
        public static void Press(GameObject target)
        {
            frameActions.Add(() => ExecuteEvents.Execute(target, Pointer(ScreenPointOf(target)), ExecuteEvents.pointerClickHandler));
        }

        /// <summary>
        /// Replaces the text of the object's TMP_InputField, as typing into it does.
        /// </summary>
        public static void Type(GameObject target, string text)
        {
            frameActions.Add(() =>
            {
                TMP_InputField field = target.GetComponent<TMP_InputField>();
                if (field != null && field.isActiveAndEnabled && field.interactable && !field.readOnly) field.text = text;
            });
        }

        /// <summary>
        /// Picks the option at index in the object's TMP_Dropdown, as clicking it in the opened
        /// list does.
        /// </summary>
        public static void Choose(GameObject target, int index)
        {
            frameActions.Add(() =>
            {
                TMP_Dropdown dropdown = target.GetComponent<TMP_Dropdown>();
                if (dropdown != null && dropdown.isActiveAndEnabled && dropdown.interactable) dropdown.value = index;
            });
        }

        /// <summary>
        /// Enter in the object's TMP_InputField: the key is down for one frame while the field
        /// sends onSubmit and onEndEdit.
        /// </summary>
        public static void Enter(GameObject target)
        {
            HoldKey(KeyCode.Return, 1);
            frameActions.Add(() =>
            {
                TMP_InputField field = target.GetComponent<TMP_InputField>();
                if (field == null || !field.isActiveAndEnabled || !field.interactable) return;
                field.onSubmit.Invoke(field.text);
                field.onEndEdit.Invoke(field.text);
            });
        }

        /// <summary>
        /// Drags the object by (dx, dy) screen pixels in one frame.
        /// </summary>
        public static void Drag(GameObject target, float dx, float dy)
        {
            // Only beginDrag and drag are sent, together and with no drag threshold; Unity's
            // EventSystem would also send initializePotentialDrag first and endDrag and drop on
            // release, and no mouse button is held here.
            Vector3 start = ScreenPointOf(target);
            Input.mousePosition = start + new Vector3(dx, dy, 0f);
            frameActions.Add(() =>
            {
                ExecuteEvents.ExecuteHierarchy(target, Pointer(start), ExecuteEvents.beginDragHandler);
                ExecuteEvents.ExecuteHierarchy(target, Pointer(start + new Vector3(dx, dy, 0f)), ExecuteEvents.dragHandler);
            });
        }

        private static PointerEventData Pointer(Vector3 screen) =>
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = screen, clickCount = 1 };

        private static bool IsUiObject(GameObject g) => g.transform is RectTransform && g.GetComponent<Collider>() == null;

        private static Vector3 ScreenPointOf(GameObject target)
        {
            if (target.transform is RectTransform rect && IsUiObject(target))
            {
                // The UI object's world point is used directly as screen pixels, which matches
                // Unity only for a canvas in Screen Space - Overlay, where world units equal
                // pixels.
                Vector3 p = rect.TransformPoint(rect.rect.center);
                return new Vector3(p.x, p.y, 0f);
            }
            Collider collider = target.GetComponentInChildren<Collider>(true);
            Vector3 world = collider is BoxCollider box ? box.transform.TransformPoint(box.center) : target.transform.position;
            Camera cam = Camera.main;
            return cam != null ? cam.WorldToScreenPoint(world) : Vector3.zero;
        }

        private static void ApplyHeldInput()
        {
            Input.axes.Clear();
            foreach (var held in heldAxes) Input.axes[held.Key] = held.Value.value;
            Input.keys.Clear();
            Input.keys.UnionWith(heldKeys.Keys);
            Input.keysDown.Clear();
            Input.keysDown.UnionWith(freshKeys);
            freshKeys.Clear();
            Input.mouseButtons.Clear();
            Input.mouseButtons.UnionWith(heldButtons.Keys);
            Input.mouseButtonsDown.Clear();
            Input.mouseButtonsDown.UnionWith(freshButtons);
            freshButtons.Clear();
        }

        private static void ReleaseHeldInput()
        {
            foreach (string axis in heldAxes.Keys.ToList())
            {
                var held = heldAxes[axis];
                if (held.frames <= 1) heldAxes.Remove(axis); else heldAxes[axis] = (held.value, held.frames - 1);
            }
            foreach (KeyCode key in heldKeys.Keys.ToList())
            {
                if (heldKeys[key] <= 1) heldKeys.Remove(key); else heldKeys[key]--;
            }
            foreach (int button in heldButtons.Keys.ToList())
            {
                if (heldButtons[button] <= 1) heldButtons.Remove(button); else heldButtons[button]--;
            }
        }

        /* ========================= registry and lifecycle ========================= */

        internal static void Register(GameObject g) => objects.Add(g);

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject g in objects.ToList())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (g is T asT)
                {
                    yield return asT;
                    continue;
                }
                foreach (Component c in g.components.ToList())
                {
                    if (c is T found && !c.destroyed) yield return found;
                }
            }
        }

        private static List<MonoBehaviour> Behaviours(Func<GameObject, bool> filter) =>
            objects.Where(g => !g.destroyed && filter(g))
                .SelectMany(g => g.components.OfType<MonoBehaviour>())
                .OrderBy(ExecutionOrder)
                .ToList();

        private static int ExecutionOrder(MonoBehaviour mb)
        {
            System.Type type = mb.GetType();
            if (!executionOrders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                executionOrders[type] = order;
            }
            return order;
        }

        internal static void OnComponentAdded(Component component)
        {
            if (loading || !(component is MonoBehaviour mb) || !mb.gameObject.activeInHierarchy) return;
            Awake(mb);
            if (mb.enabled && !mb.destroyed) Enable(mb);
        }

        internal static void OnActivationChanged(GameObject g, bool nowActive)
        {
            if (loading) return;
            foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.destroyed) continue;
                if (nowActive)
                {
                    if (!mb.awoken) Awake(mb);
                    if (mb.enabled && !mb.onEnableSent && g.activeInHierarchy) Enable(mb);
                }
                else
                {
                    StopCoroutines(mb);
                    if (mb.onEnableSent) Disable(mb);
                }
            }
            foreach (Transform child in g.transform.children.ToList())
            {
                if (child.gameObject.activeSelf) OnActivationChanged(child.gameObject, nowActive);
            }
        }

        internal static void OnEnabledChanged(Behaviour behaviour)
        {
            if (loading || !(behaviour is MonoBehaviour mb) || !mb.awoken) return;
            if (mb.enabled && mb.gameObject.activeInHierarchy && !mb.onEnableSent) Enable(mb);
            else if (!mb.enabled && mb.onEnableSent) Disable(mb);
        }

        private static void Awake(MonoBehaviour mb)
        {
            mb.awoken = true;
            Send(mb, "Awake");
        }

        private static void Enable(MonoBehaviour mb)
        {
            mb.onEnableSent = true;
            Send(mb, "OnEnable");
        }

        private static void Disable(MonoBehaviour mb)
        {
            mb.onEnableSent = false;
            Send(mb, "OnDisable");
        }

        internal static void KeepAcrossLoads(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g == null) return;
            if (g.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            MoveToScene(g, keptScene);
        }

        private static void MoveToScene(GameObject g, Scene scene)
        {
            g.sceneOf = scene;
            foreach (Transform child in g.transform.children) MoveToScene(child.gameObject, scene);
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!(obj is null) && !destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        private static void ProcessDestroyQueue()
        {
            List<Object> queued = destroyQueue.ToList();
            destroyQueue.Clear();
            foreach (Object obj in queued) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToList()) EndComponent(c);
                g.destroyed = true;
                if (g.transform.parentOf != null) g.transform.parentOf.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (obj is Component component)
            {
                EndComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void EndComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                if (mb.onEnableSent) Disable(mb);
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        /* ========================= messages, coroutines, Invoke ========================= */

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (messageCache.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            }
            messageCache[(type, name)] = found;
            return found;
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = FindMessage(mb.GetType(), message);
            if (method != null) Guard(() => method.Invoke(mb, null));
        }

        /// <summary>
        /// A script's exception is logged and the player goes on, as in Unity.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("[exception] " + inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner) => coroutines.RemoveAll(co => co.owner == owner);

        private static void Advance(Coroutine co)
        {
            try
            {
                while (co.stack.Count > 0)
                {
                    IEnumerator top = co.stack.Peek();
                    if (!top.MoveNext())
                    {
                        co.stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        co.stack.Push(nested);
                        continue;
                    }
                    co.waitingOn = top.Current;
                    co.resumeFrame = frameCount + 1;
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[exception] " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }
            co.done = true;
        }

        private static void CoroutinePass()
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || !coroutines.Contains(co)) continue;
                if (co.waitingOn is AsyncOperation op && !op.isDone) continue;
                if (co.waitingOn is Coroutine other && !other.done) continue;
                if (co.waitingOn == null && frameCount < co.resumeFrame) continue;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void ScheduleInvoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));

        private static void InvokePass()
        {
            foreach (var entry in invokes.Where(i => i.due <= Time.time).ToList())
            {
                invokes.Remove(entry);
                if (entry.owner.destroyed) continue;
                MethodInfo method = FindMessage(entry.owner.GetType(), entry.method);
                if (method == null)
                {
                    Debug.LogError($"Trying to Invoke method: {entry.owner.GetType().Name}.{entry.method} couldn't be called.");
                    continue;
                }
                Guard(() => method.Invoke(entry.owner, null));
            }
        }
    }
}
