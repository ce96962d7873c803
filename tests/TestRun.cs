using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The run folder shared by all tests: working folder, Mono's registry and event log, the
    /// C:\alrinorBatches folders (MONO_IOMAP=all maps the services' paths into it).
    /// </summary>
    static class TestRun
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "svc-tests-" + Guid.NewGuid().ToString("N"));

        static TestRun()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "C:", "alrinorBatches", "EFIService"));
            Directory.CreateDirectory(Path.Combine(Folder, "C:", "alrinorBatches", "ProcmanHelper"));
            Environment.CurrentDirectory = Folder;
            Run("ln", "-s C: c:");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
        }

        public static void Init() { }

        public static string BinFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Folder }))
                process.WaitForExit();
        }

        /// <summary>
        /// Reads a log that a service appends to, through another process: under Mono a handle open
        /// here would keep its share mode on the file, and the service's next File.AppendText would
        /// fail and lose its line. A missing file reads as "".
        /// </summary>
        public static string ReadLog(string path)
        {
            using (var cat = Process.Start(new ProcessStartInfo("cat", path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string text = cat.StandardOutput.ReadToEnd();
                cat.WaitForExit();
                return text;
            }
        }

        public static Process Start(string program, string arguments, Action<string> onOutput)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) onOutput(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }
    }
}
