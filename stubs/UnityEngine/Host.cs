// Stand-in for the Unity player loop and its devices: the frame (messages, coroutines, OnGUI,
// destruction), Time, Application, Screen, Input, Debug and JsonUtility. Host is not the engine's:
// it is the hook through which stubs/Player and the tests run frames and play the input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly HashSet<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly HashSet<Collider> colliders = new();
        internal static readonly List<Object> doomed = new();
        sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public int frame; public double time; public bool done; }
        static readonly List<Routine> routines = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static List<string> drawn = new(), drawing = new();
        static readonly List<string> logs = new();
        static string click;
        public static bool Quitting { get; private set; }
        public static int ExitCode { get; private set; }
        /// <summary>The texts that the last OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<string> Texts => drawn;
        public static IReadOnlyList<string> Logs => logs;
        public static IEnumerable<GameObject> Objects => objects;

        /// <summary>
        /// One frame: Start before a behaviour's first Update, Update, the coroutines, OnGUI, then
        /// the objects destroyed during the frame go.
        /// </summary>
        public static void Frame()
        {
            Time.Advance(); Input.Latch();
            behaviours.RemoveAll(b => b.destroyed);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
                Send(behaviour, "Update");
            }
            foreach (Routine routine in routines.ToArray())
                if (!routine.owner || !routine.owner.gameObject.activeInHierarchy) routine.done = true;
                else if (Time.frameCount >= routine.frame && Time.now >= routine.time) Step(routine);
            routines.RemoveAll(r => r.done);
            drawing.Clear();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (!behaviour.destroyed && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnGUI");
            (drawn, drawing) = (drawing, drawn); click = null;
            foreach (Object doomedObject in doomed.ToArray()) if (!doomedObject.destroyed) doomedObject.Dispose();
            doomed.Clear();
        }
        /// <summary>Destroys every object at once and resets time, input and the quit request.</summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in new List<GameObject>(objects)) if (!gameObject.destroyed) gameObject.Dispose();
            behaviours.Clear(); colliders.Clear(); doomed.Clear(); routines.Clear(); drawn.Clear(); logs.Clear();
            Quitting = false; ExitCode = 0; click = null; Time.frameCount = 0; Time.now = 0;
            Application.targetFrameRate = -1; Input.Reset();
        }
        // What the next frame's input holds: the pointer in pixels from the bottom left, the held
        // buttons (0 left, 1 right, 2 middle) and keys, this frame's axes and wheel.
        public static void Pointer(float x, float y) => Input.next.pointer = new Vector3(x, y, 0);
        public static void Button(int button, bool held) { if (held) Input.next.buttons.Add(button); else Input.next.buttons.Remove(button); }
        public static void Key(KeyCode key, bool held) { if (held) Input.next.keys.Add(key); else Input.next.keys.Remove(key); }
        public static void Axis(string name, float value) => Input.next.axes[name] = value;
        public static void Wheel(float y) => Input.next.wheel = y;
        /// <summary>The next OnGUI pass clicks the button that shows this text.</summary>
        public static void Click(string text) => click = text;

        internal static void Draw(string text) { if (!string.IsNullOrEmpty(text)) drawing.Add(text); }
        internal static bool Clicked(string text)
        {
            if (click != text) return false;
            click = null; return true;
        }
        internal static void Quit(int code) { Quitting = true; ExitCode = code; }
        internal static void Log(string line) => logs.Add(line);
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
                messages[key] = method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException failure) { Debug.LogException(failure.InnerException); }
        }
        // Runs the coroutine up to its first yield at once, as the engine does.
        internal static void Run(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            Step(routine);
            if (!routine.done) routines.Add(routine);
        }
        static void Step(Routine routine)
        {
            try
            {
                if (!routine.body.MoveNext()) { routine.done = true; return; }
                // null waits one frame; WaitForSeconds until that much game time has passed.
                routine.frame = Time.frameCount + 1;
                routine.time = routine.body.Current is WaitForSeconds wait ? Time.now + wait.seconds - 1e-6 : 0;
            }
            catch (Exception failure) { Debug.LogException(failure); routine.done = true; }
        }
    }

    public static class Time
    {
        internal static int frameCount;
        internal static double now;
        public static float deltaTime => 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
        public static float unscaledTime => (float)now;
        internal static void Advance() { if (frameCount++ > 0) now += deltaTime; }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        // $XDG_CONFIG_HOME/unity3d/<company>/<product>, with ~/.config when it is unset; the engine
        // makes the folder when the player starts.
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Directory.CreateDirectory(Path.Combine(config, "unity3d", "DefaultCompany", "Brickwork")).FullName;
            }
        }
        /// <summary>Ends the player after this frame with the exit code.</summary>
        public static void Quit(int exitCode) => Host.Quit(exitCode);
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 800;
    }

    public enum KeyCode { Delete, Escape, Home, G, M, Z, F5, F9, LeftShift, RightShift, LeftControl, RightControl }

    public static class Input
    {
        internal sealed class State
        {
            public Vector3 pointer; public float wheel;
            public HashSet<int> buttons = new(); public HashSet<KeyCode> keys = new(); public Dictionary<string, float> axes = new();
        }
        internal static State next = new();
        static State now = new(), before = new();
        // The next frame takes over what the host set; axes and wheel count for that frame alone.
        internal static void Latch()
        {
            before = now;
            now = new State { pointer = next.pointer, wheel = next.wheel, buttons = new(next.buttons), keys = new(next.keys), axes = new(next.axes) };
            next.axes.Clear(); next.wheel = 0;
        }
        internal static void Reset() { next = new(); now = new(); before = new(); }
        public static Vector3 mousePosition => now.pointer;
        public static Vector2 mouseScrollDelta => new(0, now.wheel);
        public static bool GetMouseButton(int button) => now.buttons.Contains(button);
        // Down is true only in the frame the button or key went down.
        public static bool GetMouseButtonDown(int button) => now.buttons.Contains(button) && !before.buttons.Contains(button);
        public static bool GetKey(KeyCode key) => now.keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.keys.Contains(key) && !before.keys.Contains(key);
        public static float GetAxisRaw(string axisName) => now.axes.TryGetValue(axisName, out float value) ? value : 0;
    }

    public static class Debug
    {
        public static void Log(object message) { Host.Log(message?.ToString()); Console.WriteLine(message); }
        public static void LogException(Exception exception) { Host.Log(exception.ToString()); Console.Error.WriteLine(exception); }
    }

    /// <summary>Public fields of serialisable classes, lists as arrays, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = new() { IncludeFields = true }, pretty = new() { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, compact);
    }
}
