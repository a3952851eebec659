using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZendaZa.Tests
{
    /// <summary>
    /// Starts the built ZendaZa.exe as the README does: under Mono, with Mono's registry in a scratch copy
    /// of the keys in stubs/registry, and camera events on standard input. DISPLAY comes from xvfb-run.
    /// </summary>
    public class StartTests
    {
        const string Boost = "EvritraProcessManagement: control code 156";

        static readonly string LogFile = Path.Combine(@"C:\ProgramData\Evritra\EvritraDispatcher\Logs", "ZendaZa.txt");

        readonly string dir = Path.Combine(Path.GetTempPath(), "zendaza-" + Guid.NewGuid().ToString("N"));
        readonly List<string> reported = new List<string>();

        /// <summary>
        /// Starts the program with the log flag and the camera events, waits for the lines that the events
        /// ask for and a while more to see nothing else come, sees it still running, checks it and ends it.
        /// Without the camera library it starts a copy of ZendaZa.exe with no libEvritraCamera.so beside it.
        /// </summary>
        void Run(int logFlag, string cameraEvents, int lines, Action check, bool cameraLibrary = true)
        {
            string registry = Path.Combine(dir, "registry");
            string stubKeys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
            foreach (string file in Directory.GetFiles(stubKeys, "*", SearchOption.AllDirectories))
            {
                string copy = registry + file.Substring(stubKeys.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // The shipped key holds Policy_DynamicPLxLog = 1; the copy holds logFlag.
                File.WriteAllText(copy, File.ReadAllText(file).Replace(">1<", ">" + logFlag + "<"));
            }

            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZendaZa.exe");
            string exe = cameraLibrary ? built : Path.Combine(dir, "ZendaZa.exe");
            if (!cameraLibrary)
                File.Copy(built, exe);

            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(info))
            {
                try
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (reported) reported.Add(e.Data); };
                    process.BeginOutputReadLine();
                    process.StandardInput.Write(cameraEvents);
                    process.StandardInput.Close();
                    for (int i = 0; i < 300 && Lines() < lines && !process.HasExited; i++)
                        Thread.Sleep(100);
                    Thread.Sleep(2000);
                    Assert.False(process.HasExited);
                    check();
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                    process.WaitForExit();
                    Directory.Delete(dir, true);
                }
            }
        }

        int Lines()
        {
            lock (reported) return reported.Count;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void StartKeepsRunningAndLogsOnlyWhenTheFlagIsSet(int logFlag)
        {
            // The boost comes after InitLog, so the log is written by then if it ever is.
            Run(logFlag, "1 Teams\n", 1, () =>
            {
                lock (reported) Assert.Equal(new[] { Boost }, reported);
                string log = Path.Combine(dir, LogFile);
                Assert.Equal(logFlag != 0, File.Exists(log));
                if (logFlag != 0)
                    Assert.Equal("ZendaZa start...", File.ReadAllText(log).Trim());
            });
        }

        [Fact]
        public void CameraEventsSendTheBoostOnlyForArg1()
        {
            Run(1, "1 Teams\n0 Teams\n1 Zoom\n", 2, () =>
            {
                lock (reported) Assert.Equal(new[] { Boost, Boost }, reported);
            });
        }

        [Fact]
        public void WithoutTheCameraLibraryStartKeepsRunningAndSendsRestore()
        {
            Run(1, "", 1, () =>
            {
                lock (reported) Assert.Equal(new[] { "EvritraProcessManagement: control code 144" }, reported);
            }, false);
        }
    }
}
