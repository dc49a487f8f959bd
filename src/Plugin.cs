/*
 * Applies Unity performance settings from BepInEx config entries: stack-trace logging, shadow
 * distance, texture mip limit, job workers, async texture upload, VSync and a frame cap. Load
 * binds every entry into static fields and then adds an Applier component, whose Update reads
 * those fields each frame, so binding must happen before the component is added. Applier waits
 * about one second of frame time, applies everything once and records the game's shadow distance
 * and texture limit as baselines. After that, and only while ReapplySeconds is positive, it
 * periodically re-applies the shadow, log and frame-rate values but never the texture limit.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace PerfKit
{
    [BepInPlugin(GUID, "PerfKit", "1.1.0")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "local.perfkit";

        /// <summary>
        /// Set at the start of Load so that Applier's static methods can log through the plugin's
        /// source; it is null until Load runs.
        /// </summary>
        internal static ManualLogSource L = null!;

        // ---- 日志 ----
        internal static ConfigEntry<bool> StripLogStackTrace = null!;
        internal static ConfigEntry<bool> StripExceptionStackTrace = null!;

        // ---- 阴影 ----
        internal static ConfigEntry<bool> ShadowEnabled = null!;
        /// <summary>
        /// Percentage of the baseline Applier records on its first shadow pass, not of the current
        /// value, so repeated passes never compound the reduction.
        /// </summary>
        internal static ConfigEntry<int> ShadowDistancePercent = null!;

        // ---- 纹理 ----
        internal static ConfigEntry<bool> TextureEnabled = null!;
        /// <summary>
        /// Added to the baseline texture limit and clamped to 0..8 in ApplyTextures.
        /// </summary>
        internal static ConfigEntry<int> TextureMipOffset = null!;

        // ---- 线程 / 上传 ----
        internal static ConfigEntry<int> JobWorkerCount = null!;
        internal static ConfigEntry<int> AsyncUploadBufferMB = null!;
        internal static ConfigEntry<int> AsyncUploadTimeSliceMs = null!;
        internal static ConfigEntry<bool> AsyncUploadPersistent = null!;

        // ---- 杂项 ----
        internal static ConfigEntry<int> TargetFrameRate = null!;
        /// <summary>
        /// -1 is a sentinel meaning the game's own value is left alone; ApplyMisc writes only
        /// values of 0 or more.
        /// </summary>
        internal static ConfigEntry<int> VSyncCount = null!;
        internal static ConfigEntry<bool> DisableVSyncWhenCapping = null!;

        // ---- 持续复查 ----
        internal static ConfigEntry<int> ReapplySeconds = null!;

        /// <summary>
        /// Binds every setting, each description holding both languages via T, then starts the
        /// Applier that acts on them.
        /// </summary>
        public override void Load()
        {
            L = Log;

            StripLogStackTrace = Config.Bind("1-Log", "StripLogStackTrace", true,
                T("把 Log/Warning/Assert 的堆栈追踪关掉，减少日志开销。纯收益，肉眼无变化。",
                  "Disables stack traces for Log/Warning/Assert to cut logging overhead. No visual change."));
            StripExceptionStackTrace = Config.Bind("1-Log", "StripExceptionStackTrace", false,
                T("连 Exception/Error 的堆栈也关。更省，但出错时排查会变难。",
                  "Also strips stack traces for Exception/Error. Cheaper, but harder to debug."));

            ShadowEnabled = Config.Bind("2-Shadows", "Enabled", true,
                T("是否调整阴影距离。", "Whether to scale shadow distance."));
            // AcceptableValueRange keeps the stored percentage within 10-100, so the scaled
            // distance never reaches zero.
            ShadowDistancePercent = Config.Bind("2-Shadows", "DistancePercent", 65,
                new ConfigDescription(
                    T("阴影距离缩放到原来的百分之几（10-100）。65 = 只留近处阴影，远处投影消失。",
                      "Shadow distance as a percentage of the original (10-100). 65 keeps near shadows only."),
                    new AcceptableValueRange<int>(10, 100)));

            TextureEnabled = Config.Bind("3-Textures", "Enabled", true,
                T("是否降低纹理 mip 上限。注意：运行时改动会触发纹理重新上传，所以只在启动时应用一次。",
                  "Whether to lower the texture mip limit. Note: changing it re-uploads textures, so it is applied once at startup only."));
            TextureMipOffset = Config.Bind("3-Textures", "MipOffset", 1,
                new ConfigDescription(
                    T("相对于【启动时游戏自己的设定】：+1=再降一档（更糊、更快），0=不动，-1=提一档。\n" +
                      "这类改动对隐形敌人（Shadow）的可辨识度可能有轻微影响。",
                      "Offset relative to the value the game sets at startup: +1 = one step lower (blurrier, faster), 0 = unchanged, -1 = one step higher.\n" +
                      "May slightly affect how easily Shadow (invisible) enemies can be spotted."),
                    new AcceptableValueRange<int>(-4, 4)));

            JobWorkerCount = Config.Bind("4-Threads", "JobWorkerCount", 0,
                T("Job 工作线程数。0=不修改。Unity 只允许在 1..最大值 之间调整，默认已是最大值，所以通常没有收益。",
                  "Job worker thread count. 0 = untouched. Unity only allows 1..maximum and defaults to the maximum, so this rarely helps."));
            AsyncUploadBufferMB = Config.Bind("4-Threads", "AsyncUploadBufferMB", 0,
                T("异步纹理上传环形缓冲大小(MB)。0=不修改。调大减少上传卡顿，但多占内存。",
                  "Async texture upload ring buffer size in MB. 0 = untouched. Larger reduces upload hitching but uses more memory."));
            AsyncUploadTimeSliceMs = Config.Bind("4-Threads", "AsyncUploadTimeSliceMs", 0,
                T("每帧用于异步上传的时间片(毫秒)。0=不修改。调大上传更积极，但每帧多花时间。",
                  "Per-frame time slice for async upload in milliseconds. 0 = untouched. Larger uploads faster but costs frame time."));
            AsyncUploadPersistent = Config.Bind("4-Threads", "AsyncUploadPersistentBuffer", false,
                T("启用持久上传缓冲。只有 BufferMB 不为 0 时才有意义。",
                  "Enables the persistent upload buffer. Only meaningful when BufferMB is not 0."));

            TargetFrameRate = Config.Bind("5-Misc", "TargetFrameRate", 0,
                T("帧率上限。0=不修改，60=锁 60 帧。\n★ Unity 规则：垂直同步开启时本项会被忽略，必须同时关掉 VSync 才能生效。",
                  "Frame rate cap. 0 = untouched, 60 = cap at 60.\n★ Unity rule: ignored while VSync is on. VSync must be disabled for this to work."));
            VSyncCount = Config.Bind("5-Misc", "VSyncCount", -1,
                T("垂直同步。-1=不修改（跟随游戏内设置），0=关闭，1=开启。\n不建议强关：部分玩家会出现画面撕裂。",
                  "VSync. -1 = untouched (follow in-game setting), 0 = off, 1 = on.\nNot recommended to force off: some players get screen tearing."));
            DisableVSyncWhenCapping = Config.Bind("5-Misc", "DisableVSyncWhenCapping", false,
                T("当 TargetFrameRate > 0 时自动关闭垂直同步，否则锁帧不生效。默认关（不动玩家的 VSync）。",
                  "Automatically disables VSync when TargetFrameRate > 0, otherwise the cap does nothing. Default off."));

            // A value of 0 stops Update right after the first application; the range caps the
            // interval at two minutes.
            ReapplySeconds = Config.Bind("5-Misc", "ReapplySeconds", 0,
                new ConfigDescription(
                    T("每隔几秒复查一次设置有没有被游戏改回去。0=只在启动时应用一次（默认，零额外开销）。\n" +
                      "★ 复查只处理阴影/日志/帧率这些廉价项，绝不会再改纹理（改纹理会触发贴图重传，造成卡顿）。",
                      "How often to re-check settings in seconds. 0 = apply once at startup (default, zero overhead).\n" +
                      "★ The periodic check only touches cheap values (shadows/log/fps); it never re-applies the texture limit, which would re-upload textures and hitch."),
                    new AcceptableValueRange<int>(0, 120)));

            L.LogInfo("[PerfKit] v1.1.0 已载入。");
            // Added last, so every ConfigEntry field is bound before Applier's first Update
            // dereferences it.
            AddComponent<Applier>();
        }

        /// <summary>
        /// Joins the two texts with a newline, e.g. T("a", "b") gives "a\nb".
        /// </summary>
        internal static string T(string zh, string en) => zh + "\n" + en;
    }

    /// <summary>
    /// 常驻后台 MonoBehaviour。
    /// 默认（ReapplySeconds=0）：启动约 1 秒后应用一次就结束，零额外开销。
    /// </summary>
    public class Applier : MonoBehaviour
    {
        /// <summary>
        /// Sums Time.deltaTime; it first counts the startup delay, then the interval between
        /// re-checks, and is reset to 0 after each.
        /// </summary>
        private float _timer;
        /// <summary>
        /// A negative value marks the baseline as not yet captured; ApplyShadows stores the game's
        /// distance on its first enabled call.
        /// </summary>
        private float _baseShadowDistance = -1f;
        /// <summary>
        /// Same sentinel for the texture baseline, captured once by ApplyTextures.
        /// </summary>
        private int _baseTextureLimit = -1;
        private bool _appliedOnce;

        // IL2CPP 注入类型必须有这个构造函数
        public Applier(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>
        /// With ReapplySeconds = 10, ApplyAll runs once about 1 s in, then KeepAlive at roughly 11
        /// s, 21 s and so on, because the timer restarts after each step.
        /// </summary>
        private void Update()
        {
            _timer += Time.deltaTime;

            if (!_appliedOnce)
            {
                if (_timer < 1.0f) return; // 留 1s 让游戏先把自己的设置定下来
                _timer = 0f;
                ApplyAll();
                _appliedOnce = true;
                return;
            }

            // Read every frame, so editing ReapplySeconds at runtime changes the interval without
            // a restart.
            int every = Plugin.ReapplySeconds.Value;
            if (every <= 0) return; // 默认：只启动应用一次，之后零开销
            if (_timer < every) return;
            _timer = 0f;
            KeepAlive();
        }

        /// <summary>
        /// Runs each category once; the two snapshots bracket the changes so the log shows the
        /// before and after values.
        /// </summary>
        private void ApplyAll()
        {
            LogSnapshot("启动时");
            ApplyLogSettings();
            ApplyShadows();
            ApplyTextures();
            ApplyThreads();
            ApplyMisc();
            LogSnapshot("应用后");
            Plugin.L.LogInfo("[PerfKit] 完成。");
        }

        private static void LogSnapshot(string tag)
        {
            Plugin.L.LogInfo(string.Format(
                "[PerfKit] {0}：VSync={1} targetFrameRate={2} shadowDistance={3:0.#} masterTextureLimit={4}",
                tag,
                QualitySettings.vSyncCount,
                Application.targetFrameRate,
                QualitySettings.shadowDistance,
                QualitySettings.masterTextureLimit));
        }

        // ---------------- 日志 ----------------
        private static void ApplyLogSettings()
        {
            // Only Log, Warning and Assert are covered here; Error and Exception have their own
            // flag. A false flag leaves the current types unchanged rather than restoring stack
            // traces.
            if (Plugin.StripLogStackTrace.Value)
            {
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Assert, StackTraceLogType.None);
            }
            if (Plugin.StripExceptionStackTrace.Value)
            {
                Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.None);
            }
        }

        // ---------------- 阴影 ----------------
        private void ApplyShadows(bool verbose = true)
        {
            // Example: a baseline of 150 m at 65 percent gives a target of 97.5 m; any later pass
            // compares against that same target.
            if (!Plugin.ShadowEnabled.Value) return;
            if (_baseShadowDistance < 0f)
                _baseShadowDistance = QualitySettings.shadowDistance;

            float target = _baseShadowDistance * (Plugin.ShadowDistancePercent.Value / 100f);
            // 已经是目标值就不写，避免 KeepAlive 反复写造成无谓开销
            if (Math.Abs(QualitySettings.shadowDistance - target) < 0.05f) return;

            float old = QualitySettings.shadowDistance;
            QualitySettings.shadowDistance = target;
            // Startup passes verbose = true and logs at Info; KeepAlive passes false, so repeated
            // corrections go only to Debug.
            if (verbose)
                Plugin.L.LogInfo(string.Format(
                    "[PerfKit] 阴影距离 {0:0.#} -> {1:0.#} m", old, QualitySettings.shadowDistance));
            else
                Plugin.L.LogDebug(string.Format(
                    "[PerfKit] 阴影距离被改回，重新应用 {0:0.#} -> {1:0.#} m", old, target));
        }

        // ---------------- 纹理（只在启动时应用一次！）----------------
        private void ApplyTextures()
        {
            if (!Plugin.TextureEnabled.Value) return;
            if (_baseTextureLimit < 0)
            {
                _baseTextureLimit = QualitySettings.masterTextureLimit;
                Plugin.L.LogInfo("[PerfKit] 纹理基准 = " + _baseTextureLimit);
            }
            // Example: baseline 0 with offset -1 gives -1, clamped to 0; baseline 2 with offset +1
            // gives 3.
            int target = _baseTextureLimit + Plugin.TextureMipOffset.Value;
            if (target < 0) target = 0;
            if (target > 8) target = 8;

            // 已经是目标值就不写！
            if (QualitySettings.masterTextureLimit == target) return;

            int old = QualitySettings.masterTextureLimit;
            QualitySettings.masterTextureLimit = target;
            Plugin.L.LogInfo(string.Format(
                "[PerfKit] 纹理 mip 上限 {0} -> {1}", old, QualitySettings.masterTextureLimit));
        }

        // ---------------- 线程 ----------------
        private static void ApplyThreads()
        {
            // Zero or a negative count leaves the job system untouched.
            int wc = Plugin.JobWorkerCount.Value;
            if (wc > 0)
            {
                int max = Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerMaximumCount;
                // Example: with a maximum of 7, a configured 12 becomes 7.
                int val = Math.Min(wc, max);
                // Only reachable if the reported maximum is below 1.
                if (val < 1) val = 1;
                // Unity 默认就等于 MaximumCount，所以拉不下来，这是 Unity 的限制不是 bug
                if (Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount != val)
                {
                    Plugin.L.LogInfo(string.Format(
                        "[PerfKit] JobWorkers {0} -> {1}（上限 {2}）",
                        Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount, val, max));
                    Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount = val;
                }
            }

            // Both values are written unchanged, as MB and milliseconds; 0 or less keeps the
            // game's setting.
            if (Plugin.AsyncUploadBufferMB.Value > 0)
                QualitySettings.asyncUploadBufferSize = Plugin.AsyncUploadBufferMB.Value;
            if (Plugin.AsyncUploadTimeSliceMs.Value > 0)
                QualitySettings.asyncUploadTimeSlice = Plugin.AsyncUploadTimeSliceMs.Value;
            // Only ever set to true, and only when a buffer size is configured; the flag alone
            // does nothing.
            if (Plugin.AsyncUploadPersistent.Value && Plugin.AsyncUploadBufferMB.Value > 0)
                QualitySettings.asyncUploadPersistentBuffer = true;
        }

        // ---------------- 杂项 ----------------
        private static void ApplyMisc()
        {
            // 顺序很重要：先管 VSync，再看帧率能不能生效
            if (Plugin.VSyncCount.Value >= 0)
                QualitySettings.vSyncCount = Plugin.VSyncCount.Value;

            // The frame cap is applied only for positive values; 0 leaves the game's target frame
            // rate alone.
            if (Plugin.TargetFrameRate.Value > 0)
            {
                Application.targetFrameRate = Plugin.TargetFrameRate.Value;

                // Reads vSyncCount after the optional override above, so configuring VSyncCount =
                // 0 avoids both the warning and the forced change.
                if (QualitySettings.vSyncCount > 0)
                {
                    if (Plugin.DisableVSyncWhenCapping.Value)
                    {
                        QualitySettings.vSyncCount = 0;
                        Plugin.L.LogInfo("[PerfKit] 为了让锁帧生效，已关闭垂直同步。");
                    }
                    else
                    {
                        Plugin.L.LogWarning("[PerfKit] 锁帧未生效：当前垂直同步是开的，Unity 会忽略 targetFrameRate。" +
                            "要把 [5-Misc] DisableVSyncWhenCapping 设成 true，或在游戏内关掉垂直同步。");
                    }
                }
            }
        }

        // ---------------- 持续复查（默认关闭）----------------
        private void KeepAlive()
        {
            // 注意：这里只做廉价项，绝不重新应用纹理！
            ApplyShadows(false);
            // Only the Log type is checked as the sign of a reset; if it was reset, the whole log
            // routine runs again, including the exception flag.
            if (Plugin.StripLogStackTrace.Value &&
                Application.GetStackTraceLogType(LogType.Log) != StackTraceLogType.None)
                ApplyLogSettings();
            // Re-applies only the frame cap; VSync is not re-checked here, so a cap can stay
            // ignored if the game turns VSync back on.
            if (Plugin.TargetFrameRate.Value > 0 &&
                Application.targetFrameRate != Plugin.TargetFrameRate.Value)
            {
                Application.targetFrameRate = Plugin.TargetFrameRate.Value;
                Plugin.L.LogDebug("[PerfKit] targetFrameRate 被改回，已重新应用。");
            }
        }
    }
}
