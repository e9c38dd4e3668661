/*
 * Keeps a single satin-sync-v2 worker alive. It starts one when none is running and kills any that
 * has run longer than five minutes, then checks again. A named global mutex stops a second copy of
 * this starter from acting. ParseArgs must run before StartWorker, because StartWorker forwards
 * the path and process values that ParseArgs sets.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace SatinSyncStartV2
{
    internal class Program
    {
        // values set by args
        private static string _Path { get; set; }
        private static int _Process { get; set; }
        private static readonly TimeSpan MaxRuntime = TimeSpan.FromMinutes(5);

        private static void Main(string[] args)
        {
            bool createdNew;
            // When createdNew is false, another holder already owns this mutex name.
            using (var mtx = new System.Threading.Mutex(true, "Global\\satin-sync-start-v2", out createdNew))
            {
                if (!createdNew)
                {
                    // another instance of the starter is already running
                    return;
                }

                try
                {
                    ParseArgs(args);

                    var workers = Process.GetProcessesByName("satin-sync-v2");

                    if (workers.Length == 0)
                    {
                        StartWorker();
                    }
                    else
                    {
                        // Workers younger than MaxRuntime are left running.
                        KillIfLockedUp(workers);

                        // maybe we just killed one, so re-check before starting a new one
                        if (Process.GetProcessesByName("satin-sync-v2").Length == 0)
                            StartWorker();
                        else
                            Console.WriteLine("satin-sync-v2 already running and healthy.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void ParseArgs(string[] args)
        {
            var map = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                // An argument with more than one '=' is dropped, so "path=a=b" splits into three
                // parts and is ignored. A repeated key keeps its last value.
                var split = args[i].Split('=');
                if (split.Length == 2)
                    map[split[0]] = split[1];
            }
            _Path = map.ContainsKey("path") ? map["path"] : "";
            // A non-numeric process value makes int.Parse throw; Main catches it and prints the
            // message, so no worker starts.
            _Process = map.ContainsKey("process") ? int.Parse(map["process"]) : 0;
        }

        private static void StartWorker()
        {
            var p = new Process();
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = true;
            psi.FileName = "satin-sync-v2.exe";
            string pathArg = "path=" + (_Path ?? "").Replace("\"", "");
            // Counts the trailing backslashes so they can be doubled, which stops the closing
            // quote from being read as escaped. For example, path=C:\data\ becomes
            // "path=C:\data\\".
            int trailing = pathArg.Length - pathArg.TrimEnd('\\').Length;
            psi.Arguments = $"\"{pathArg}{new string('\\', trailing)}\" process={_Process}";
            p.StartInfo = psi;
            p.Start();
            Console.WriteLine("Started satin-sync-v2.");
        }

        private static void KillIfLockedUp(Process[] workers)
        {
            foreach (var w in workers)
            {
                try
                {
                    // Reading StartTime or calling Kill can throw, for example if the worker has
                    // already exited. The catch swallows this so the remaining workers are still
                    // checked.
                    var uptime = DateTime.Now - w.StartTime;
                    if (uptime > MaxRuntime)
                    {
                        w.Kill();
                        // Waits up to five seconds so the re-check in Main is more likely to see
                        // the worker gone.
                        w.WaitForExit(5000);
                        Console.WriteLine("Terminated locked-up satin-sync-v2.");
                    }
                }
                catch { /* best effort */ }
            }
        }
    }
}
