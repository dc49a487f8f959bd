/*
 * Drives the plug-in end to end through the engine: each test writes config lines, loads the
 * plug-in, runs simulated frames and checks engine settings and the captured console output. Start
 * resets the static engine state, moves into a new temporary folder so the relative config path
 * lands there, and redirects the console before Load. Most tests run 1.1 s, because settings are
 * first applied about one second in. xUnit builds a new class instance per test, so each test has
 * its own log writer, but repeated Starts within one test share it and Logged counts add up across
 * them.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using Xunit;

// The engine's state is static: one game at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerfKit.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Relative to the working directory that Start sets; it matches BasePlugin's
        /// "BepInEx/config/&lt;GUID&gt;.cfg" only while the plug-in's GUID is local.perfkit.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/local.perfkit.cfg";
        private readonly StringWriter _log = new();

        // A fresh game in a fresh folder with these config lines, PerfKit loaded as the chainloader does
        private void Start(string config)
        {
            // Clears the previous plug-in's components so Frame no longer updates them, and puts
            // every setting back to the game's starting value.
            Engine.NewGame();
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(ConfigPath, config);
            // Redirected before Load so that warnings raised while binding the config are captured
            // too.
            Console.SetOut(_log);
            new Plugin().Load();
        }

        // Frames at 60 per second, as example/ runs them
        private static void Run(float seconds)
        {
            // The float product bounds the loop, so 1.1 s gives about 66 frames of 1/60 s.
            for (int frame = 0; frame < seconds * 60; frame++)
                Engine.Frame(1f / 60);
        }

        /// <summary>
        /// The text is a regex pattern, so callers escape brackets.
        /// </summary>
        private int Logged(string text) => Regex.Matches(_log.ToString(), text).Count;

        /// <summary>
        /// In enum order: Error, Assert, Warning, Log, Exception.
        /// </summary>
        private static StackTraceLogType[] StackTraces() =>
            Array.ConvertAll(Enum.GetValues<LogType>(), Application.GetStackTraceLogType);

        [Fact]
        public void SettingsComeFromTheConfigFileWhichHoldsThemAll()
        {
            // 500 is out of range and is clamped to 100, so the shadow distance stays at 150 ×
            // 100% = 150. "abc" does not parse, so the default offset of 1 applies to a starting
            // limit of 0.
            Start("[2-Shadows]\nDistancePercent = 500\n[3-Textures]\nMipOffset = abc\n[5-Misc]\nTargetFrameRate = 45\n");
            Run(1.1f);
            string file = File.ReadAllText(ConfigPath);
            // All 14 settings are written, including those absent from the input.
            Assert.Equal(14, Regex.Matches(file, "# Default value: ").Count);
            Assert.Contains("## Shadow distance as a percentage of the original (10-100). 65 keeps near shadows only.\n" +
                "# Default value: 65\nDistancePercent = 100\n", file);
            Assert.Contains("# Default value: 0\nTargetFrameRate = 45\n", file);
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.Equal(45, Application.targetFrameRate);
            // A value that does not parse keeps the default, with a warning
            Assert.Equal(1, QualitySettings.masterTextureLimit);
            Assert.Equal(1, Logged(@"\[Warning:PerfKit\] \[3-Textures\] MipOffset = abc"));
        }

        [Fact]
        public void AppliesOnceAboutOneSecondIn()
        {
            Start("");
            // 0.9 s is too early to apply anything, so the game's 150 is still in place.
            Run(0.9f);
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.Equal(0, Logged("启动时"));
            Run(5);
            // Default 65% of 150 gives 97.5; each log marker appears once over the extra five
            // seconds.
            Assert.Equal(97.5f, QualitySettings.shadowDistance);
            Assert.Equal(1, Logged("启动时"));
            Assert.Equal(1, Logged("应用后"));
            Assert.Equal(1, Logged("完成"));
        }

        [Fact]
        public void StripsStackTraces()
        {
            var none = StackTraceLogType.None;
            var script = StackTraceLogType.ScriptOnly;
            Start("");
            Run(1.1f);
            // By default Error and Exception keep ScriptOnly, and the other three types are set to
            // None.
            Assert.Equal(new[] { script, none, none, none, script }, StackTraces()); // Error, Assert, Warning, Log, Exception
            Start("[1-Log]\nStripExceptionStackTrace = true\n");
            Run(1.1f);
            Assert.Equal(new[] { none, none, none, none, none }, StackTraces());
            Start("[1-Log]\nStripLogStackTrace = false\n");
            Run(1.1f);
            Assert.Equal(new[] { script, script, script, script, script }, StackTraces());
        }

        [Fact]
        public void ScalesShadowDistance()
        {
            Start("[2-Shadows]\nDistancePercent = 40\n");
            Run(1.1f);
            // 40% of 150 is 60; with Enabled = false the percentage is ignored.
            Assert.Equal(60f, QualitySettings.shadowDistance);
            Start("[2-Shadows]\nEnabled = false\nDistancePercent = 40\n");
            Run(1.1f);
            Assert.Equal(150f, QualitySettings.shadowDistance);
        }

        [Fact]
        public void OffsetsTextureLimitWithinZeroToEight()
        {
            // The cases are: 6 + 4 = 10, capped to 8; 1 − 3 = −2, raised to 0; and disabled, which
            // leaves 1. The start value is set after Load but before the first second, so it is
            // what the plug-in offsets.
            foreach (var (start, offset, enabled, expected) in new[] { (6, 4, true, 8), (1, -3, true, 0), (1, 2, false, 1) })
            {
                Start($"[3-Textures]\nEnabled = {enabled}\nMipOffset = {offset}\n");
                QualitySettings.masterTextureLimit = start;
                Run(1.1f);
                Assert.Equal(expected, QualitySettings.masterTextureLimit);
            }
        }

        [Fact]
        public void SetsJobWorkersAndAsyncUpload()
        {
            Start("[4-Threads]\nJobWorkerCount = 3\nAsyncUploadBufferMB = 16\nAsyncUploadTimeSliceMs = 5\nAsyncUploadPersistentBuffer = true\n");
            // The game's default is true, so starting from false shows that the plug-in wrote the
            // flag in this case.
            QualitySettings.asyncUploadPersistentBuffer = false;
            Run(1.1f);
            Assert.Equal(3, JobsUtility.JobWorkerCount);
            Assert.Equal((16, 5, true), (QualitySettings.asyncUploadBufferSize, QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadPersistentBuffer));

            Start("[4-Threads]\nJobWorkerCount = 99\nAsyncUploadPersistentBuffer = true\n");
            QualitySettings.asyncUploadPersistentBuffer = false;
            JobsUtility.JobWorkerCount = 2;
            Run(1.1f);
            // A request of 99 is cut to the maximum of 7.
            Assert.Equal(JobsUtility.JobWorkerMaximumCount, JobsUtility.JobWorkerCount);
            // With no buffer or slice lines, all three async values stay as the game had them, the
            // persistent flag included.
            Assert.Equal((4, 2, false), (QualitySettings.asyncUploadBufferSize, QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadPersistentBuffer));

            Start("");
            JobsUtility.JobWorkerCount = 2;
            Run(1.1f);
            // An empty config leaves the worker count the game set.
            Assert.Equal(2, JobsUtility.JobWorkerCount);
        }

        [Fact]
        public void CapsFrameRateAndVSync()
        {
            Start("[5-Misc]\nTargetFrameRate = 60\nVSyncCount = 0\n");
            Run(1.1f);
            Assert.Equal((60, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
            Assert.Equal(0, Logged("锁帧未生效"));

            Start("[5-Misc]\nTargetFrameRate = 60\n");
            Run(1.1f);
            Assert.Equal((60, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
            // Capping while vsync stays at 1 logs a warning, and the cap is still set.
            Assert.Equal(1, Logged(@"\[Warning:PerfKit\] \[PerfKit\] 锁帧未生效"));

            Start("[5-Misc]\nTargetFrameRate = 60\nDisableVSyncWhenCapping = true\n");
            Run(1.1f);
            Assert.Equal((60, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
            Assert.Equal(1, Logged("已关闭垂直同步"));
        }

        [Fact]
        public void RechecksCheapSettingsEveryReapplySeconds()
        {
            // With 5, settings are rechecked every five seconds; 0 turns rechecking off.
            foreach (int every in new[] { 5, 0 })
            {
                Start($"[5-Misc]\nTargetFrameRate = 60\nReapplySeconds = {every}\n");
                Run(1.1f);
                // The game puts its own values back
                QualitySettings.shadowDistance = 150f;
                Application.targetFrameRate = 30;
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.Full);
                QualitySettings.masterTextureLimit = 3;
                Run(4.5f);
                // Reverted at 1.1 s, the values are still reverted 4.5 s later, before any
                // recheck.
                Assert.Equal(150f, QualitySettings.shadowDistance);
                Run(1);
                bool again = every > 0;
                Assert.Equal(again ? 97.5f : 150f, QualitySettings.shadowDistance);
                Assert.Equal(again ? 60 : 30, Application.targetFrameRate);
                Assert.Equal(again ? StackTraceLogType.None : StackTraceLogType.Full, Application.GetStackTraceLogType(LogType.Log));
                // The texture limit stays 3 in both runs: the recheck does not reapply it.
                Assert.Equal(3, QualitySettings.masterTextureLimit);
            }
        }
    }
}
