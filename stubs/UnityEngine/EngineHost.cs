// Stand-in for the Unity player: the host (example/ or a test) boots it, registers the scene builders and
// steps frames. A frame runs, in order: Start, FixedUpdate and physics, pointer and UI clicks, Update,
// coroutines, LateUpdate, end-of-frame coroutines, audio and video clocks, destroys, scene load, input reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.Video;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal const float FrameTime = 1f / 60f;

        private static readonly HashSet<Assembly> initialized = new HashSet<Assembly>();
        private static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> destroys = new List<KeyValuePair<Object, double>>();
        private static readonly List<GameObject> builtObjects = new List<GameObject>();
        private static readonly Queue<Action> uiActions = new Queue<Action>();
        private static bool loading;
        private static bool inEndOfFrame;
        internal static int frame;
        private static double fixedTime;
        private static string pendingScene;

        internal static string ActiveSceneName { get; private set; } = "";

        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Starts the player afresh: every object of an earlier run is gone, time, input, audio and
        /// PlayerPrefs start over, and the game's [RuntimeInitializeOnLoadMethod] methods run once per process.
        /// </summary>
        public static void Boot(string persistentDataPath, IEnumerable<string> resourceFolders, Assembly game)
        {
            foreach (Object obj in Object.live)
            {
                obj.destroyed = true;
            }
            Object.live.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroys.Clear();
            sceneBuilders.Clear();
            uiActions.Clear();
            pendingScene = null;
            loading = false;
            QuitRequested = false;
            frame = 0;
            fixedTime = 0;
            Time.Reset();
            Input.EndFrame();
            Input.mousePosition = Vector3.zero;
            AudioListener.pause = false;
            AudioListener.volume = 1f;
            // Unity's Random starts from a seed that differs between runs; here every Boot reseeds
            // with 0, so the same calls give the same values after each boot.
            Random.generator = new System.Random(0);
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Unload();
            Resources.SetFolders(resourceFolders);

            if (initialized.Add(game))
            {
                foreach (MethodInfo method in game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        public static void RegisterScene(string name, Action build)
        {
            sceneBuilders[name] = build;
        }

        /// <summary>
        /// Destroys every object not kept with DontDestroyOnLoad and runs the scene's builder; Awake and
        /// OnEnable run once the whole scene is built, as when Unity loads a scene file.
        /// </summary>
        public static void LoadScene(string name)
        {
            // Unlike Unity, where an unknown scene name only logs the error and leaves the current
            // scene loaded, these roots are destroyed and ActiveSceneName is changed before the
            // builder lookup can fail.
            foreach (GameObject root in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToList())
            {
                DestroyNow(root);
            }
            destroys.RemoveAll(d => d.Key.destroyed);
            ActiveSceneName = name;
            if (!sceneBuilders.TryGetValue(name, out Action build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            builtObjects.Clear();
            loading = true;
            try
            {
                build();
            }
            finally
            {
                loading = false;
            }
            foreach (GameObject go in builtObjects.ToList())
            {
                if (go.transform.parent == null && go.activeSelf && !go.destroyed)
                {
                    Activate(go);
                }
            }
        }

        internal static void RequestScene(string name)
        {
            pendingScene = name;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++)
            {
                Frame();
            }
        }

        public static void Hold(KeyCode key, int frames)
        {
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                Input.Press(key, i == 0);
                Frame();
            }
        }

        public static void Click(Vector3 screenPoint)
        {
            Input.mousePosition = screenPoint;
            Input.mouseDown = true;
            Frame();
        }

        /// <summary>
        /// Runs a UI action (a button click, a slider move) in the next frame's pointer phase.
        /// </summary>
        public static void Press(Action uiAction)
        {
            uiActions.Enqueue(uiAction);
            Frame();
        }

        /// <summary>
        /// What Unity does when the player quits: PlayerPrefs are written to disk.
        /// </summary>
        public static void Shutdown()
        {
            // Only saves PlayerPrefs; unlike Unity, no script receives OnApplicationQuit.
            PlayerPrefs.Save();
        }

        public static void Frame()
        {
            frame++;
            Time.Advance(FrameTime);
            RunStarts();

            fixedTime += Time.deltaTime;
            while (fixedTime >= Time.fixedDeltaTime * 0.999)
            {
                fixedTime -= Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics2D.Step(Time.fixedDeltaTime);
            }

            while (uiActions.Count > 0)
            {
                Guard(uiActions.Dequeue());
            }
            if (Input.mouseDown)
            {
                // Unity walks up from the object under the pointer to the nearest parent with a
                // click handler and needs a press and a release; here only handlers on the hit
                // object itself get the click, in the single frame Click sets mouseDown.
                GameObject target = EventSystem.PointerTarget();
                foreach (IPointerClickHandler handler in target != null ? target.GetComponents<IPointerClickHandler>() : new IPointerClickHandler[0])
                {
                    Guard(() => handler.OnPointerClick(new PointerEventData()));
                }
            }

            Broadcast("Update");
            RunCoroutines(false);
            Broadcast("LateUpdate");
            inEndOfFrame = true;
            RunCoroutines(true);
            inEndOfFrame = false;

            foreach (AudioSource source in Object.live.OfType<AudioSource>().ToList())
            {
                source.Tick(FrameTime);
            }
            foreach (VideoPlayer player in Object.live.OfType<VideoPlayer>().ToList())
            {
                player.Tick(FrameTime);
            }

            List<KeyValuePair<Object, double>> due = destroys.Where(d => d.Value <= Time.timeAsDouble).ToList();
            destroys.RemoveAll(d => d.Value <= Time.timeAsDouble);
            foreach (KeyValuePair<Object, double> d in due)
            {
                DestroyNow(d.Key);
            }

            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadScene(scene);
            }
            Input.EndFrame();
        }

        internal static void OnGameObjectCreated(GameObject go)
        {
            if (loading)
            {
                builtObjects.Add(go);
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
            if (!loading && component is Behaviour b && component.gameObject.activeInHierarchy)
            {
                Awaken(b);
            }
        }

        internal static void OnActiveChanged(GameObject go, bool nowActive)
        {
            if (loading)
            {
                return;
            }
            if (nowActive)
            {
                Activate(go);
            }
            else
            {
                Deactivate(go);
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!loading && b.awakened && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                Call(b, b.enabled ? "OnEnable" : "OnDisable");
            }
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (!go.activeInHierarchy)
                {
                    return;
                }
                if (c is Behaviour b && !b.destroyed)
                {
                    Awaken(b);
                }
            }
            foreach (Transform child in go.transform)
            {
                if (child.gameObject.activeSelf && go.activeInHierarchy)
                {
                    Activate(child.gameObject);
                }
            }
        }

        private static void Awaken(Behaviour b)
        {
            if (!b.awakened)
            {
                b.awakened = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                Call(b, "OnEnable");
            }
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (c is Behaviour b && b.awakened && b.enabled && !b.destroyed)
                {
                    Call(b, "OnDisable");
                }
                if (c is MonoBehaviour mb)
                {
                    StopCoroutines(mb);
                }
            }
            foreach (Transform child in go.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    Deactivate(child.gameObject);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (!mb.started && mb.awakened && mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            }
        }

        private static void Broadcast(string method)
        {
            foreach (MonoBehaviour mb in behaviours.ToList())
            {
                if (mb.started && mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
                {
                    Call(mb, method);
                }
            }
        }

        /// <summary>
        /// Calls a message method (public or not) on a MonoBehaviour, passing arg when the method takes
        /// one parameter; false when the script has no such method.
        /// </summary>
        internal static bool Call(Component target, string method, object arg = null)
        {
            if (!(target is MonoBehaviour))
            {
                return false;
            }
            Type type = target.GetType();
            if (!messages.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != typeof(MonoBehaviour) && info == null; t = t.BaseType)
                {
                    info = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == method && m.GetParameters().Length <= 1);
                }
                messages[(type, method)] = info;
            }
            if (info == null)
            {
                return false;
            }
            try
            {
                // Unity runs a message such as Start that is declared to return IEnumerator as a
                // coroutine; here the returned enumerator is dropped, so the body of such a method
                // never runs.
                info.Invoke(target, info.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Unity logs an error and runs nothing when the owner's GameObject is inactive; here the
        /// coroutine is still created and stepped to its first yield, and only the next
        /// RunCoroutines pass marks it done.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
            {
                if (ReferenceEquals(co.owner, owner))
                {
                    co.done = true;
                }
            }
        }

        /// <summary>
        /// Runs a coroutine to its next yield; a yielded IEnumerator runs nested in the same coroutine.
        /// </summary>
        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    // As in Unity, a coroutine that waits for this one goes on at once.
                    co.done = true;
                    foreach (Coroutine waiter in coroutines.Where(c => c.waitingOn == co && !c.done).ToList())
                    {
                        Step(waiter);
                    }
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingOn = yielded;
                co.resumeFrame = yielded is WaitForEndOfFrame && !inEndOfFrame ? frame : frame + 1;
                if (yielded is WaitForSeconds seconds)
                {
                    co.resumeAt = Time.timeAsDouble + seconds.seconds;
                }
                else if (yielded is WaitForSecondsRealtime realtime)
                {
                    co.resumeAt = Time.realtimeAsDouble + realtime.seconds;
                }
                return;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.resumeFrame > frame)
            {
                return false;
            }
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.timeAsDouble >= co.resumeAt;
                case WaitForSecondsRealtime _:
                    return !endOfFrame && Time.realtimeAsDouble >= co.resumeAt;
                case WaitUntil until:
                    return !endOfFrame && until.predicate();
                case Coroutine other:
                    return !endOfFrame && other.done;
                default:
                    return !endOfFrame;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                bool ready;
                try
                {
                    ready = Ready(co, endOfFrame);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    continue;
                }
                if (ready)
                {
                    Step(co);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (!(obj is null) && !obj.destroyed)
            {
                destroys.Add(new KeyValuePair<Object, double>(obj, t > 0f ? Time.timeAsDouble + t : double.MinValue));
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is Transform t)
            {
                obj = t.gameObject;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform)
                {
                    DestroyNow(child.gameObject);
                }
                bool active = go.activeInHierarchy;
                foreach (Component c in go.components.ToList())
                {
                    DestroyComponent(c, active);
                }
                go.transform.Detach();
            }
            else if (obj is Component component)
            {
                DestroyComponent(component, component.gameObject.activeInHierarchy);
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            Object.live.Remove(obj);
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is Behaviour b && b.awakened)
            {
                if (active && b.enabled)
                {
                    Call(b, "OnDisable");
                }
                Call(b, "OnDestroy");
            }
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                behaviours.Remove(mb);
            }
            c.destroyed = true;
            Object.live.Remove(c);
        }
    }
}
