// Stand-in for Unity's player loop, Time, Input, Screen, Application and Debug. The start
// (example/) calls Frames.Step once a frame: Start, Update, FixedUpdate, coroutines, LateUpdate,
// rigidbody motion and the end-of-frame destroys run as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Frames
    {
        private static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        /// <summary>Queues a destroy; an object already queued keeps the earlier of the two times.</summary>
        internal static void QueueDestroy(Object obj, float at)
        {
            int i = Pending.FindIndex(p => ReferenceEquals(p.obj, obj));
            if (i < 0) Pending.Add((obj, at)); else if (at < Pending[i].at) Pending[i] = (obj, at);
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.Advance(dt);
            var behaviours = Live().ToList();
            foreach (var b in behaviours) if (!b._started && b.isActiveAndEnabled) { b._started = true; Messages.Send(b, "Start"); }
            // FixedUpdate runs exactly once per Step, whatever dt is. Unity runs it as many times
            // as fixedDeltaTime fits into the elapsed time, which can be zero or several.
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Messages.Send(b, "FixedUpdate");
            // Bodies only drift by their velocity times dt, with no gravity, drag or collisions,
            // unlike Unity's physics step.
            foreach (var body in GameObject.All.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Rigidbody>().ToList())
                if (!body.isKinematic && !body.destroyed) body.position += body.linearVelocity * dt;
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (var b in behaviours.OfType<MonoBehaviour>()) if (b.isActiveAndEnabled) foreach (var c in b.Routines.ToList()) c.Step();
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            EndFrame();
        }

        /// <summary>The end of a frame: destroys that are due, keys pressed for one frame released.</summary>
        public static void EndFrame()
        {
            foreach (var p in Pending.Where(p => p.at <= Time.time + 1e-4f).ToList()) { Pending.Remove(p); p.obj.DestroyNow(); }
            Input.EndFrame();
        }

        private static IEnumerable<Behaviour> Live() =>
            GameObject.All.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.ToList()).OfType<Behaviour>().Where(b => !b.destroyed);
    }

    public static class Time
    {
        private static float _time;
        private static int _frames;
        internal static void Advance(float dt) { _time += dt; deltaTime = dt; _frames++; }
        public static float time => _time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => _time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This is the game clock, advanced only by Step. In Unity it is the real time since
        /// startup.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => _time;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Keys come from the start: Press makes a key down for one frame, Hold keeps it held until Release.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>(), Tapped = new HashSet<KeyCode>();
        public static void Press(KeyCode key) { Down.Add(key); Tapped.Add(key); }
        public static void Hold(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }
        internal static void EndFrame() { Up.Clear(); Up.UnionWith(Tapped); Tapped.Clear(); Down.Clear(); }
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Tapped.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// A fixed string here, where Unity returns the application's version.
        /// </summary>
        public static string version => "stand-in";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }
}
