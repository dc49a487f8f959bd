// Stand-in for the Unity engine and the game's own settings: only what PerfKit calls, with the game's
// starting values, plus Engine, which runs the frames that the real engine runs. Not the real engine.
using System.Collections.Generic;
using System.Reflection;
using Unity.Jobs.LowLevel.Unsafe;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum StackTraceLogType { None, ScriptOnly, Full }

    public class MonoBehaviour
    {
        public MonoBehaviour(System.IntPtr pointer)
        {
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> _stackTraces = new();

        static Application() => Reset();

        /// <summary>
        /// On desktop, Unity ignores targetFrameRate while vSyncCount is not zero. This stub only
        /// stores the value.
        /// </summary>
        public static int targetFrameRate { get; set; }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) =>
            _stackTraces[logType] = stackTraceType;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => _stackTraces[logType];

        internal static void Reset()
        {
            targetFrameRate = -1;
            foreach (LogType type in System.Enum.GetValues(typeof(LogType)))
                _stackTraces[type] = StackTraceLogType.ScriptOnly;
        }
    }

    public static class QualitySettings
    {
        static QualitySettings() => Reset();

        public static int vSyncCount { get; set; }
        public static float shadowDistance { get; set; }
        public static int masterTextureLimit { get; set; }
        public static int asyncUploadBufferSize { get; set; }
        public static int asyncUploadTimeSlice { get; set; }
        public static bool asyncUploadPersistentBuffer { get; set; }

        internal static void Reset()
        {
            vSyncCount = 1;
            shadowDistance = 150f;
            masterTextureLimit = 0;
            asyncUploadBufferSize = 4;
            asyncUploadTimeSlice = 2;
            asyncUploadPersistentBuffer = true;
        }
    }

    /// <summary>The engine's part: runs the frames of the live components and starts a fresh game.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Components = new();

        /// <summary>One frame of the given length: Update on every live component, found by name as Unity does.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var component in Components.ToArray())
                component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }

        /// <summary>No component left, every setting back at the game's starting value.</summary>
        public static void NewGame()
        {
            Components.Clear();
            Application.Reset();
            QualitySettings.Reset();
            JobsUtility.JobWorkerCount = JobsUtility.JobWorkerMaximumCount;
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        // An 8-thread CPU: one main thread, seven workers
        public static int JobWorkerMaximumCount => 7;
        public static int JobWorkerCount { get; set; } = JobWorkerMaximumCount;
    }
}
