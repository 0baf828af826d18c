using System;
using System.Diagnostics;
using System.Threading;

namespace LormeLio
{
    /// <summary>Ends the process if a shutdown step hangs.</summary>
    internal static class ExitGuard
    {
        public static Action? Cleanup { get; set; }

        /// <summary>
        /// If the process still runs ms after this call, logs the reason, runs Cleanup (errors
        /// ignored) and kills the process. The background thread never keeps the process alive.
        /// </summary>
        public static void Arm(string reason, int ms)
        {
            var guard = new Thread(() =>
            {
                Thread.Sleep(ms);
                HostLog.Write("exit-guard: " + reason + " - proces dziala nadal po " + ms + " ms, koncze");
                try { Cleanup?.Invoke(); }
                catch { }
                Process.GetCurrentProcess().Kill();
            });
            guard.IsBackground = true;
            guard.Name = "exit-guard";
            guard.Start();
        }
    }
}
