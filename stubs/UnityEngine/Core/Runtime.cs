// Stand-in for UnityEngine Time, Input, KeyCode, Application, Debug, ILogger, LogType and LayerMask (Unity engine core).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>Game time advanced by the host's step; realtimeSinceStartup is the real clock.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double m_time;

        public static float deltaTime { get; private set; } = Host.DefaultStep;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            m_time += dt;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = Host.DefaultStep;
            m_time = 0;
            frameCount = 0;
        }
    }

    /// <summary>Unity's key codes (names and numbers) for the keys the program checks.</summary>
    public enum KeyCode
    {
        Space = 32,
        F3 = 284, F4 = 285, F6 = 287, F8 = 289,
    }

    /// <summary>Answers from what the host delivered for the current frame.</summary>
    public static class Input
    {
        static readonly object gate = new object();
        static HashSet<KeyCode> pending = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>True only in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) { lock (gate) return down.Contains(key); }

        public static Vector3 mousePosition { get; internal set; }

        internal static void Press(KeyCode key) { lock (gate) pending.Add(key); }

        internal static void BeginFrame()
        {
            lock (gate) { down = pending; pending = new HashSet<KeyCode>(); }
        }

        internal static void Reset()
        {
            lock (gate) { pending.Clear(); down.Clear(); }
            mousePosition = new Vector3(0f, 0f, 0f);
        }
    }

    /// <summary>Player settings; data folders come from UNITY_PERSISTENT_DATA_PATH / UNITY_STREAMING_ASSETS_PATH.</summary>
    public static class Application
    {
        public static string persistentDataPath => Folder("UNITY_PERSISTENT_DATA_PATH", "PersistentData");
        public static string streamingAssetsPath => Folder("UNITY_STREAMING_ASSETS_PATH", "StreamingAssets");
        /// <summary>
        /// Fixed here; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0.0";
        /// <summary>
        /// Always true here; in Unity it is false outside Play mode in the editor.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Stored but never read, so frames are not paced by it, unlike Unity.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        static string Folder(string setting, string fallback)
        {
            var env = Environment.GetEnvironmentVariable(setting);
            var path = Path.GetFullPath(string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), fallback) : env);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    /// <summary>One line per message on standard output, from any thread.</summary>
    public static class Debug
    {
        sealed class Logger : ILogger { public bool logEnabled { get; set; } = true; }

        static readonly object gate = new object();
        public static ILogger unityLogger { get; } = new Logger();
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            if (!unityLogger.logEnabled) return;
            string text = message == null ? "Null" : message.ToString();
            text = text.Replace("\r\n", "\\n").Replace("\n", "\\n");
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
            lock (gate)
            {
                Console.Out.WriteLine(prefix + text);
                Console.Out.Flush();
            }
            Host.OnLog?.Invoke(type, text);
        }
    }

    /// <summary>Layer names: Unity's built-ins plus user layers (Player 8, Tip 9).</summary>
    public struct LayerMask
    {
        internal static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "Player", 8 }, { "Tip", 9 },
        };

        public static int NameToLayer(string layerName)
        {
            lock (layers) return layerName != null && layers.TryGetValue(layerName, out var l) ? l : -1;
        }
    }
}
