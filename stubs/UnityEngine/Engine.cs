// Stand-in for the Unity player loop. Engine is the stand-in's own class: the host (example, tests)
// registers the build's scenes, loads the first, runs frames, sets input and reads what the scripts
// threw through it. Also here: the coroutine types (YieldInstruction, Coroutine, WaitForSeconds,
// WaitForEndOfFrame), Time, KeyCode, Input, RuntimePlatform, Application, Debug, and
// SceneManagement's Scene, SceneManager and SceneUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const float FrameTime = 1f / 60f;
        const float FixedStep = 0.02f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object target, float time)> destroys = new List<(Object, float)>();
        static readonly List<Exception> thrown = new List<Exception>();
        static List<Component> pendingAwake;
        static int queuedScene = -1;
        static long counter;
        static float fixedTime;
        static bool endOfFrame;

        internal static int activeScene = -1;
        internal static int frame;
        internal static bool quit;
        internal static readonly HashSet<string> keys = new HashSet<string>(), nextKeys = new HashSet<string>();
        internal static readonly HashSet<string> buttons = new HashSet<string>(), nextButtons = new HashSet<string>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Registers the next scene of the build with the builder that makes its objects.</summary>
        public static void AddScene(string name, Action build) { scenes.Add((name, build)); }

        /// <summary>Loads scene 0 as the player does at launch.</summary>
        public static void LoadFirstScene() { queuedScene = 0; LoadQueuedScene(); }

        /// <summary>What the scripts threw, oldest first: logged, and the loop went on.</summary>
        public static IReadOnlyList<Exception> Thrown { get { return thrown; } }

        internal static void Threw(Exception e) { thrown.Add(e); Debug.LogError(e); }

        /// <summary>True once a script called Application.Quit.</summary>
        public static bool HasQuit { get { return quit; } }

        public static void PressKey(string key) { nextKeys.Add(key.ToLowerInvariant()); }
        public static void PressButton(string name) { nextButtons.Add(name); }
        public static void SetAxis(string name, float value) { axes[name] = value; }

        /// <summary>Runs frames for the given seconds of unscaled time.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / FrameTime - 0.001f);
            for (int i = 0; i < frames && !quit; i++) Frame();
        }

        /// <summary>Clears every object, scene, queue, input and the time, for the next test.</summary>
        public static void Reset()
        {
            objects.Clear(); scenes.Clear(); coroutines.Clear(); invokes.Clear(); destroys.Clear(); thrown.Clear();
            keys.Clear(); nextKeys.Clear(); buttons.Clear(); nextButtons.Clear(); axes.Clear();
            pendingAwake = null; queuedScene = -1; activeScene = -1; frame = 0; fixedTime = 0; quit = false; endOfFrame = false;
            Time.time = 0; Time.deltaTime = 0; Time.timeScale = 1;
            NDream.AirConsole.AirConsole.instance = null;
        }

        public static void Frame()
        {
            frame++;
            // Every frame lasts exactly 1/60 s times timeScale here, unlike Unity, where deltaTime
            // is the measured length of the last frame.
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Swap(keys, nextKeys); Swap(buttons, nextButtons);

            foreach (MonoBehaviour mb in Behaviours())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Messages.Call(mb, "Start"); }

            fixedTime += Time.deltaTime;
            while (fixedTime >= FixedStep - 1e-5f)
            {
                fixedTime -= FixedStep;
                Broadcast("FixedUpdate");
            }
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(false);
            Broadcast("LateUpdate");
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled && mb.GetComponent<Camera>() != null) Messages.Call(mb, "OnPostRender");
            endOfFrame = true;
            RunCoroutines(true);
            endOfFrame = false;
            foreach (var d in destroys.ToList())
                if (d.time <= Time.time) { destroys.Remove(d); DestroyNow(d.target); }
            objects.RemoveAll(o => o.destroyed);
            LoadQueuedScene();
        }

        static void Swap<T>(HashSet<T> now, HashSet<T> next) { now.Clear(); now.UnionWith(next); next.Clear(); }

        internal static IEnumerable<GameObject> Objects() { return objects.Where(o => !o.destroyed).ToList(); }

        static List<MonoBehaviour> Behaviours()
        {
            return Objects().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(mb => mb.awoken && !mb.destroyed).ToList();
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Messages.Call(mb, message);
        }

        internal static long NextOrder() { return counter++; }
        internal static void Register(GameObject go) { objects.Add(go); }

        // ---- life cycle ----

        internal static void Awaken(Component c)
        {
            if (pendingAwake != null) { if (!pendingAwake.Contains(c)) pendingAwake.Add(c); }
            else AwakeComponent(c);
        }

        static void AwakeComponent(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (c.awoken)
            {
                if (c is MonoBehaviour m && m.enabled) Messages.Call(m, "OnEnable");
                return;
            }
            c.awoken = true;
            if (!(c is MonoBehaviour mb)) return;
            Messages.Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Messages.Call(mb, "OnEnable");
        }

        /// <summary>An object became active: its scripts wake (first time) or are enabled again.</summary>
        internal static void Activate(GameObject go, bool withChildren = false)
        {
            var targets = withChildren ? go.transform.SelfAndDescendants().Select(t => t.gameObject).ToList() : new List<GameObject> { go };
            foreach (GameObject g in targets)
                foreach (Component c in g.components.ToList()) Awaken(c);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.awoken && mb.enabled) Messages.Call(mb, "OnDisable");
                StopCoroutines(mb);
            }
        }

        internal static void QueueDestroy(Object target, float delay) { destroys.Add((target, Time.time + delay)); }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform t in go.transform.SelfAndDescendants().Reverse().ToList())
                {
                    foreach (Component c in t.gameObject.components.ToList()) DestroyComponent(c);
                    t.gameObject.destroyed = true;
                }
                go.transform.SetParent(null, false);
            }
            else if (target is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else target.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (mb.isActiveAndEnabled) Messages.Call(mb, "OnDisable");
                Messages.Call(mb, "OnDestroy");
                StopCoroutines(mb);
            }
            c.destroyed = true;
        }

        // ---- scenes ----

        internal static void QueueScene(int index) { queuedScene = index; }
        internal static int SceneIndex(string name) { return scenes.FindIndex(s => s.name == name); }
        internal static int SceneCount { get { return scenes.Count; } }
        internal static string SceneName(int index) { return index >= 0 && index < scenes.Count ? scenes[index].name : ""; }

        static void LoadQueuedScene()
        {
            if (queuedScene < 0) return;
            int index = queuedScene;
            queuedScene = -1;
            foreach (GameObject go in Objects())
                if (go.transform.parent == null && !go.keep) DestroyNow(go);
            objects.RemoveAll(o => o.destroyed);
            activeScene = index;
            pendingAwake = new List<Component>();
            scenes[index].build();
            var woken = pendingAwake;
            pendingAwake = null;
            foreach (Component c in woken) AwakeComponent(c);
        }

        // ---- coroutines and Invoke ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            // On an inactive object the coroutine comes back already finished and nothing is
            // logged, whereas Unity logs an error that it couldn't be started.
            if (owner.gameObject.activeInHierarchy)
            {
                coroutines.Add(co);
                Step(co);
            }
            else co.done = true;
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == (object)owner)) co.done = true;
            coroutines.RemoveAll(c => c.done);
        }

        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Threw(e); break; }
                if (!more) { co.stack.Pop(); continue; }
                object current = top.Current;
                co.wait = current;
                co.frame = frame;
                co.endFrame = endOfFrame ? frame + 1 : frame;
                if (current is WaitForSeconds w) co.resumeTime = Time.time + w.seconds;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                return;
            }
            co.done = true;
        }

        static void RunCoroutines(bool atEndOfFrame)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                switch (co.wait)
                {
                    case WaitForEndOfFrame _: ready = atEndOfFrame && co.endFrame <= frame; break;
                    case WaitForSeconds _: ready = !atEndOfFrame && co.frame < frame && Time.time >= co.resumeTime; break;
                    case Coroutine other: ready = !atEndOfFrame && other.done; break;
                    default: ready = !atEndOfFrame && co.frame < frame; break;
                }
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay) { invokes.Add((owner, method, Time.time + delay)); }

        static void RunInvokes()
        {
            foreach (var call in invokes.ToList())
            {
                if (call.time > Time.time) continue;
                invokes.Remove(call);
                if (!call.owner.destroyed) Messages.Call(call.owner, call.method);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame, endFrame;
        internal float resumeTime;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }

    public enum KeyCode { Comma, Period, F1 }

    public static class Input
    {
        static string Name(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                default: return key.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Any name is accepted here and an unknown one is simply never down, unlike Unity, which
        /// throws an ArgumentException for a key name it doesn't know.
        /// </summary>
        public static bool GetKeyDown(string name) { return Engine.keys.Contains(name.ToLowerInvariant()); }
        public static bool GetKeyDown(KeyCode key) { return GetKeyDown(Name(key)); }
        public static bool anyKeyDown { get { return Engine.keys.Count > 0 || Engine.buttons.Count > 0; } }
        /// <summary>
        /// Any button name is accepted here, while Unity throws when the button isn't set up in the
        /// input settings.
        /// </summary>
        public static bool GetButtonDown(string buttonName) { return Engine.buttons.Contains(buttonName); }
        // The player here has no mouse: no button is ever pressed.
        public static bool GetMouseButtonDown(int button) { return false; }
        public static float GetAxisRaw(string axisName) { return Engine.axes.TryGetValue(axisName, out float v) ? v : 0; }
    }

    public enum RuntimePlatform { LinuxPlayer, Android, WebGLPlayer }

    public static class Application
    {
        /// <summary>
        /// Always LinuxPlayer here, whatever machine runs it.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        /// <summary>
        /// Always true here, whereas Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        /// <summary>
        /// Nothing is shut down here: it only sets the flag behind Engine.HasQuit, which Run checks
        /// between frames.
        /// </summary>
        public static void Quit() { Engine.quit = true; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        /// <summary>
        /// Draws nothing here, unlike Unity, which shows the line in the scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        /// <summary>
        /// Always built from the name under Assets/Scenes here, wherever the scene asset lives in a
        /// Unity project.
        /// </summary>
        public string path { get { return "Assets/Scenes/" + name + ".unity"; } }
    }

    public static class SceneManager
    {
        public static int sceneCountInBuildSettings { get { return Engine.SceneCount; } }
        public static Scene GetActiveScene() { return new Scene { name = Engine.SceneName(Engine.activeScene) }; }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= Engine.SceneCount)
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it is not in the build settings");
            else Engine.QueueScene(sceneBuildIndex);
        }

        public static void LoadScene(string sceneName)
        {
            int index = Engine.SceneIndex(sceneName);
            if (index < 0) Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
            else Engine.QueueScene(index);
        }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath)
        {
            for (int i = 0; i < Engine.SceneCount; i++)
                if (new Scene { name = Engine.SceneName(i) }.path == scenePath) return i;
            return -1;
        }
    }
}
