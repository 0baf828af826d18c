/*
 * Keeps stray top-level windows of allowed processes hidden so they do not stand beside the main
 * window. Strays finds them by walking top-level windows through IsStray, and HideStrays hides
 * them, recording each in Hidden so RevealHosted can show it again once it sits inside the main
 * window. WatchShows installs a show-event hook, and OnShow hides a stray at once while any quiet
 * reason is open or in its tail, and otherwise only asks for a sweep through the callbacks. Pids,
 * Hosted and Quiet decide which windows count as strays and when a show is suppressed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LormeLio
{
    /// <summary>
    /// Hides "ghost" windows: windows of this process or of the server that would stand beside the
    /// main window as a second one while the browser is created or a save in the page is
    /// suppressed. Every member runs on the window's thread; the WinEvent hook is out of context,
    /// so it is delivered there as well.
    /// </summary>
    internal static class GhostHwnd
    {
        private const uint EventObjectShow = 0x8002;
        /// <summary>
        /// WINEVENT_OUTOFCONTEXT: the callback runs in this process and is not injected into the
        /// process that raised the event.
        /// </summary>
        private const uint WinEventOutOfContext = 0x0000;
        private const int ObjIdWindow = 0;
        private const int SwHide = 0;
        /// <summary>
        /// SW_SHOWNA shows the window without activating it, so revealing does not take focus.
        /// </summary>
        private const int SwShowNa = 8;
        private const uint GwOwner = 4;
        private const uint GaRoot = 2;
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;
        /// <summary>
        /// Tail after ScheduleEndQuiet: a reason ended at time t still suppresses shows until t + 3
        /// s.
        /// </summary>
        private static readonly TimeSpan QuietTail = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Starts with this process's own pid, and AllowPid adds more. Only windows of these pids
        /// can be strays.
        /// </summary>
        private static readonly HashSet<uint> Pids = new() { (uint)Environment.ProcessId };
        private static readonly HashSet<nint> Hidden = new();
        /// <summary>
        /// Filled by NoteHosted and never cleared here, so a handle once recorded never counts as a
        /// stray.
        /// </summary>
        private static readonly HashSet<nint> Hosted = new();
        // Reason -> end of its quiet period; MaxValue while the reason is open.
        private static readonly Dictionary<string, DateTime> Quiet = new();
        // Kept referenced while the hook is installed, so the delegate is not collected.
        private static WinEventProc? _onShow;
        private static nint _hook;
        private static nint _mine;

        public static Action? RequestSweep { get; set; }
        public static Action? RequestSweepOnce { get; set; }

        public static void AllowPid(uint pid)
        {
            if (Pids.Add(pid)) HostLog.Write("hwnd-allow pid=" + pid);
        }

        public static int CountStrays(nint mine)
        {
            return Strays(mine).Count;
        }

        public static void HideStrays(nint mine)
        {
            foreach (nint h in Strays(mine))
                Hide(h, "sweep");
        }

        /// <summary>Records the windows now hosted inside mine, so they are never strays.</summary>
        public static void NoteHosted(nint mine)
        {
            EnumChildWindows(mine, (h, _) => { Hosted.Add(h); return true; }, 0);
        }

        /// <summary>Shows again each window a sweep hid that now sits inside mine.</summary>
        public static void RevealHosted(nint mine)
        {
            // Iterates over a copy because entries are removed from Hidden inside the loop.
            foreach (nint h in new List<nint>(Hidden))
            {
                if (!IsWindow(h))
                {
                    Hidden.Remove(h);
                    continue;
                }
                // Only a window now under mine is shown. Hidden windows that are still top-level
                // stay hidden and stay in Hidden.
                if (!IsChild(mine, h)) continue;
                ShowWindow(h, SwShowNa);
                Hidden.Remove(h);
                HostLog.Write("hwnd-reveal " + Describe(h));
            }
        }

        public static void WatchShows(nint mine)
        {
            // Updated on every call, even when the hook already exists, so OnShow always tests
            // against the latest main window.
            _mine = mine;
            if (_hook != 0) return;
            _onShow = OnShow;
            // Process and thread ids of 0 ask for show events from every process. IsStray then
            // filters them by Pids.
            _hook = SetWinEventHook(EventObjectShow, EventObjectShow, 0, _onShow, 0, 0, WinEventOutOfContext);
            HostLog.Write("hwnd-watch " + (_hook != 0 ? "on" : "failed"));
        }

        public static void StopWatch()
        {
            if (_hook == 0) return;
            UnhookWinEvent(_hook);
            _hook = 0;
            HostLog.Write("hwnd-watch off");
        }

        public static void BeginQuiet(string reason)
        {
            // MaxValue keeps the reason open until ScheduleEndQuiet. Calling this again for a
            // reason in its tail reopens it.
            Quiet[reason] = DateTime.MaxValue;
            HostLog.Write("hwnd-quiet begin " + reason);
        }

        public static void ScheduleEndQuiet(string reason)
        {
            if (Quiet.ContainsKey(reason))
                Quiet[reason] = DateTime.UtcNow + QuietTail;
        }

        private static bool IsQuiet()
        {
            DateTime now = DateTime.UtcNow;
            // Expired entries stay in the dictionary but no longer count. Quiet holds while any
            // one reason is open or within its tail.
            foreach (DateTime end in Quiet.Values)
            {
                if (end > now) return true;
            }
            return false;
        }

        private static void OnShow(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
        {
            try
            {
                if (idObject != ObjIdWindow || hwnd == 0 || !IsStray(hwnd, _mine)) return;
                // During quiet the window is hidden before it can be seen and a sweep is
                // requested. Otherwise nothing is hidden here.
                if (IsQuiet())
                {
                    Hide(hwnd, "show");
                    RequestSweep?.Invoke();
                }
                else
                    RequestSweepOnce?.Invoke();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so none leaves the native callback.
                HostLog.Write("hwnd-watch " + ex.Message);
            }
        }

        private static List<nint> Strays(nint mine)
        {
            var found = new List<nint>();
            EnumWindows((h, _) =>
            {
                if (IsStray(h, mine)) found.Add(h);
                return true;
            }, 0);
            return found;
        }

        // Visible, top-level, unowned, not a tool window, of an allowed pid, not mine, not a
        // message box (#32770) and not a window recorded as hosted.
        private static bool IsStray(nint h, nint mine)
        {
            if (h == mine || Hosted.Contains(h) || !IsWindowVisible(h)) return false;
            // A window whose root ancestor is not itself is a child, and a window with an owner is
            // owned. Both are skipped.
            if (GetAncestor(h, GaRoot) != h || GetWindow(h, GwOwner) != 0) return false;
            if ((GetWindowLong(h, GwlExStyle) & WsExToolWindow) != 0) return false;
            GetWindowThreadProcessId(h, out uint pid);
            // ClassName gives an empty string when the name cannot be read, so the class check
            // does not exclude such a window.
            return Pids.Contains(pid) && ClassName(h) != "#32770";
        }

        private static void Hide(nint h, string why)
        {
            // ShowWindow runs on every call, but Hidden.Add is true only the first time, so each
            // window is logged once.
            ShowWindow(h, SwHide);
            if (Hidden.Add(h)) HostLog.Write("hwnd-hide " + why + " " + Describe(h));
        }

        private static string Describe(nint h)
        {
            return "0x" + h.ToString("X") + " class=" + ClassName(h);
        }

        private static string ClassName(nint h)
        {
            var sb = new StringBuilder(256);
            return GetClassName(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        private delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(nint hWndParent, EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsChild(nint hWndParent, nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern nint GetWindow(nint hWnd, uint uCmd);

        [DllImport("user32.dll")]
        private static extern nint GetAncestor(nint hWnd, uint gaFlags);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(nint hWinEventHook);
    }
}
