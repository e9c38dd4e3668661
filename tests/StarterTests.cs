/*
 * Tests the built starter executable by running it as a child process and checking its standard
 * output and the satin-sync-v2 processes it leaves behind. RunStarter launches it with the stubs
 * directory first on PATH, and WaitForWorker polls for the single worker it should produce. The
 * constructor and Dispose kill all workers, so each test begins and ends with none running. The
 * tests cover passing arguments through, keeping a healthy worker, replacing an old one, staying
 * silent while the starter's named mutex is held, and rejecting a non-numeric process value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SatinSyncStartV2.Tests
{
    // Every test shares the machine-wide worker name and mutex, so all stay in this one class and
    // run one after another, each killing every worker before and after it.
    public class StarterTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output directory; GetFullPath resolves the ".." segments
        /// into an absolute path.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        public StarterTests() => KillWorkers();

        public void Dispose() => KillWorkers();

        private static Process[] Workers() => Process.GetProcessesByName("satin-sync-v2");

        private static void KillWorkers()
        {
            foreach (var w in Workers())
            {
                w.Kill();
                // Waits up to five seconds so a later Workers() lookup is unlikely to still find
                // the killed process.
                w.WaitForExit(5000);
            }
        }

        // The stand-in launcher starts the worker just after the starter has returned.
        private static int WaitForWorker()
        {
            // Polls up to 50 times at 100 ms, about five seconds; Assert.Single then fails on zero
            // or several workers.
            for (int i = 0; i < 50 && Workers().Length == 0; i++)
                Thread.Sleep(100);
            return Assert.Single(Workers()).Id;
        }

        // Runs the built starter as the README's start command does, with stubs/ first on PATH.
        private static string RunStarter(params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "satin-sync-start-v2"))
            {
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            // Joined with ":", the Unix PATH separator, so the stubs directory is searched first.
            psi.Environment["PATH"] = Stubs + ":" + psi.Environment["PATH"];
            using (var p = Process.Start(psi))
            {
                // Reads all output before WaitForExit so a full pipe cannot block the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void StartsWorkerWithItsArguments()
        {
            // The path argument holds a quote and a trailing backslash; the check expects the
            // worker to receive it with the quote gone and the backslash kept.
            Assert.Equal("Started satin-sync-v2.\n", RunStarter("path=/tmp/d\"x\\", "process=7"));
            string cmdline = File.ReadAllText($"/proc/{WaitForWorker()}/cmdline");
            // /proc cmdline separates arguments with NUL, so this matches the last two arguments
            // exactly.
            Assert.EndsWith("\0path=/tmp/dx\\\0process=7\0", cmdline);
        }

        [Fact]
        public void LeavesHealthyWorkerAlone()
        {
            RunStarter("path=/tmp/data", "process=1");
            int worker = WaitForWorker();
            Assert.Equal("satin-sync-v2 already running and healthy.\n", RunStarter("path=/tmp/data", "process=1"));
            Assert.Equal(worker, WaitForWorker());
        }

        [Fact]
        public void ReplacesLockedUpWorker()
        {
            RunStarter("path=/tmp/data", "process=1");
            int worker = WaitForWorker();
            // Lets the worker run just over five minutes before the second start.
            Thread.Sleep(TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(5));
            Assert.Equal("Terminated locked-up satin-sync-v2.\nStarted satin-sync-v2.\n", RunStarter("path=/tmp/data", "process=1"));
            Assert.NotEqual(worker, WaitForWorker());
        }

        [Fact]
        public void DoesNothingWhileAnotherStarterRuns()
        {
            // Takes the starter's machine-wide mutex first; createdNew confirms that no other
            // process already held it.
            using (var mtx = new Mutex(true, "Global\\satin-sync-start-v2", out bool createdNew))
            {
                Assert.True(createdNew);
                Assert.Equal("", RunStarter("path=/tmp/data", "process=1"));
                mtx.ReleaseMutex();
            }
            Assert.Empty(Workers());
        }

        [Fact]
        public void NonNumericProcessStartsNoWorker()
        {
            Assert.Contains("'abc'", RunStarter("path=/tmp/data", "process=abc"));
            Assert.Empty(Workers());
        }
    }
}
