// Stand-in for Unity's Time (simulated, never the wall clock), Input (fed by the host), Debug (printed to
// standard output), Application and the attributes that src/ uses.
using System;

namespace UnityEngine
{
    public static class Time
    {
        // As Unity's Time.maximumDeltaTime: a frame never moves game time on by more than this.
        private const double MaximumDeltaTime = 1.0 / 3.0;
        private static double now;
        private static double realNow;

        public static float timeScale { get; set; } = 1f;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Fixed at the host's 60 frames a second and read-only here, unlike Unity, where
        /// fixedDeltaTime can be set and defaults to 0.02 seconds.
        /// </summary>
        public static float fixedDeltaTime => EngineHost.FrameTime;

        public static float time => (float)now;

        public static int frameCount => EngineHost.frame;

        public static float realtimeSinceStartup => (float)realNow;

        internal static double timeAsDouble => now;

        internal static double realtimeAsDouble => realNow;

        internal static void Advance(float frameTime)
        {
            unscaledDeltaTime = frameTime;
            realNow += frameTime;
            deltaTime = (float)Math.Min(frameTime * timeScale, MaximumDeltaTime);
            now += deltaTime;
        }

        internal static void Reset()
        {
            now = 0;
            realNow = 0;
            timeScale = 1f;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97,
        D = 100,
        E = 101,
        W = 119,
        RightArrow = 275,
        LeftArrow = 276,
        F5 = 286,
        F9 = 290
    }

    public static class Input
    {
        private static readonly System.Collections.Generic.HashSet<KeyCode> held = new System.Collections.Generic.HashSet<KeyCode>();
        private static readonly System.Collections.Generic.HashSet<KeyCode> down = new System.Collections.Generic.HashSet<KeyCode>();
        internal static bool mouseDown;

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            // Only the left button (0) can ever report a press here, while Unity also reports the
            // right and middle buttons.
            return button == 0 && mouseDown;
        }

        internal static void Press(KeyCode key, bool firstFrame)
        {
            held.Add(key);
            if (firstFrame)
            {
                down.Add(key);
            }
        }

        internal static void EndFrame()
        {
            held.Clear();
            down.Clear();
            mouseDown = false;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        internal static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = "";

        public static void Quit()
        {
            // Only raises a flag that makes Frames and Hold stop stepping; unlike Unity, nothing
            // shuts down and no script gets OnApplicationQuit.
            EngineHost.QuitRequested = true;
        }
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }
}
