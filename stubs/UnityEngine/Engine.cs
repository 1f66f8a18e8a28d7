// Stand-in for the Unity engine's player loop (StandInEngine steps frames; not Unity API), Time, Application, Screen and immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInEngine
    {
        public static float frameTime = 1f / 60f;
        // The last frame's GUI draws: DrawTexture records GUI.color and no text; Label records its text colour.
        public static readonly List<(Rect rect, Color color, string text)> Drawn = new List<(Rect rect, Color color, string text)>();
        // Exceptions thrown by engine callbacks; like Unity, the frame logs them and carries on.
        public static readonly List<Exception> Errors = new List<Exception>();
        public static event Action onReset;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, float due)> pending = new List<(Object obj, float due)>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static double now;
        static long fixedSteps;

        public static void Reset()
        {
            foreach (var go in objects) { go.destroyed = true; foreach (var c in go.components) c.destroyed = true; }
            objects.Clear(); behaviours.Clear(); pending.Clear(); Drawn.Clear(); Errors.Clear();
            now = 0; fixedSteps = 0;
            Time.time = Time.deltaTime = Time.fixedTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            GUI.color = Color.white;
            Camera.current = null;
            Random.source = new System.Random(0);
            onReset?.Invoke();
        }

        public static void Advance(float seconds)
        {
            double end = now + seconds;
            while (now < end - 1e-6) Step();
        }

        public static void Step()
        {
            now += frameTime;
            SetFrameTime();
            foreach (var m in behaviours.ToArray()) if (m.live && !m.started && !m.destroyed) Begin(m);
            while ((fixedSteps + 1) * (double)Time.fixedDeltaTime <= now + 1e-7)
            {
                fixedSteps++;
                Time.time = Time.fixedTime = (float)(fixedSteps * (double)Time.fixedDeltaTime);
                Time.deltaTime = Time.fixedDeltaTime;
                Run("FixedUpdate");
            }
            SetFrameTime();
            Run("Update");
            Run("LateUpdate");
            Drawn.Clear();
            // OnGUI runs once per frame in this stub. Unity calls it at least twice per frame, for
            // the layout and repaint events, and again for each input event.
            Run("OnGUI");
            Camera.current = Camera.main;
            // Only the main camera is used here, and a behaviour is called whenever its renderer
            // is enabled. Unity calls OnWillRenderObject once for each camera that will render the
            // object, so visibility matters there.
            if (Camera.current) Run("OnWillRenderObject", m => m.go.GetComponent<Renderer>() is Renderer r && r.enabled);
            Camera.current = null;
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].due <= Time.time + 1e-5f) { var obj = pending[i].obj; pending.RemoveAt(i--); Kill(obj); }
        }

        static void SetFrameTime()
        {
            Time.time = Time.unscaledTime = (float)now;
            Time.deltaTime = Time.unscaledDeltaTime = frameTime;
        }

        static void Run(string method, Func<MonoBehaviour, bool> filter = null)
        {
            foreach (var m in behaviours.ToArray())
            {
                if (!m.live || m.destroyed || filter != null && !filter(m)) continue;
                if (!m.started) Begin(m);
                if (m.live && !m.destroyed) Call(m, method);
            }
        }

        static void Begin(MonoBehaviour m) { m.started = true; Call(m, "Start"); }

        // Lifecycle methods are found by name, any visibility, most derived first.
        static void Call(MonoBehaviour m, string name)
        {
            var type = m.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            if (method == null) return;
            try { method.Invoke(m, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.Error.WriteLine("[engine] " + type.Name + "." + name + ": " + e.InnerException);
            }
        }

        // Keeps behaviours sorted by [DefaultExecutionOrder], then by creation.
        internal static void Register(MonoBehaviour m)
        {
            int order = Order(m.GetType()), i = behaviours.Count;
            while (i > 0 && Order(behaviours[i - 1].GetType()) > order) i--;
            behaviours.Insert(i, m);
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        internal static void Activate(MonoBehaviour m)
        {
            if (!m.awoken) { m.awoken = true; Call(m, "Awake"); }
            if (m && m.enabled && !m.live && m.go.activeInHierarchy) { m.live = true; Call(m, "OnEnable"); }
        }

        static void Deactivate(MonoBehaviour m) { if (m.live) { m.live = false; Call(m, "OnDisable"); } }

        internal static void EnabledChanged(MonoBehaviour m)
        {
            if (m.destroyed || !m.awoken || !m.go.activeInHierarchy) return;
            if (m.enabled) Activate(m); else Deactivate(m);
        }

        // Runs a change to activity or parenting, then wakes or disables what it switched.
        internal static void ChangeActivity(GameObject root, Action change)
        {
            var tree = root.Tree();
            var before = tree.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                bool after = tree[i].activeInHierarchy;
                if (after == before[i]) continue;
                foreach (var m in tree[i].components.OfType<MonoBehaviour>().ToArray())
                    if (!m.destroyed) { if (after) Activate(m); else Deactivate(m); }
            }
        }

        /// <summary>
        /// Destroying a Transform is silently ignored in this stub, whereas Unity logs an error and
        /// leaves it in place.
        /// </summary>
        internal static void Kill(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var tree = go.Tree();
                var all = tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
                foreach (var m in all) if (!m.destroyed) Deactivate(m);
                foreach (var m in all) if (!m.destroyed && m.awoken) Call(m, "OnDestroy");
                go.transform.Attach(null);
                foreach (var g in tree) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
                objects.RemoveAll(g => g.destroyed);
                behaviours.RemoveAll(m => m.destroyed);
            }
            else if (obj is Transform) return;
            else if (obj is Component c)
            {
                if (c is MonoBehaviour m)
                {
                    Deactivate(m);
                    if (m.awoken) Call(m, "OnDestroy");
                    behaviours.Remove(m);
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// There is no time scale in this stub, so unscaled time and delta always equal the scaled
        /// ones.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        /// <summary>
        /// This is fixed in the stub, while Unity reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isBatchMode { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in the stub, unlike Unity, which reports the current window or
        /// screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture image) => StandInEngine.Drawn.Add((position, color, null));
        public static void Label(Rect position, string text, GUIStyle style) => StandInEngine.Drawn.Add((position, style.normal.textColor * color, text));
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }
}
