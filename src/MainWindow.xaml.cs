/*
 * Hosts a WinForms WebBrowser inside a WPF window and points it at a local server's pulpit page.
 * Navigations are filtered so that only loopback and javascript: URLs pass, and reloads of the
 * pulpit are cancelled once the catalog is showing. OnLoaded wires up everything: registry
 * emulation, the stamp file, stray-window sweeping through GhostHwnd, the server watchdog and the
 * resume and heartbeat watchers. The watchdog probes the server on a pool task, hands the result
 * back to the dispatcher and restarts the server within a rate limit. A background thread confirms
 * the dispatcher still answers and ends the process when HeartbeatPolicy decides it has hung.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Win32;
using LormeLio.Packaging;
using Forms = System.Windows.Forms;

namespace LormeLio
{
    // Okno: WPF + jeden WebBrowser (kontrolka .NET = mshtml.dll, Trident engine).
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These three values are written into egzemplarz.txt by WriteStamp, and WindowStamp also
        /// appears in its log line.
        /// </summary>
        public const string WindowStamp = "window=mshtml";
        public const string ControlType = "WebBrowser";
        public const string Engine = "trident";

        /// <summary>
        /// Always ends with "/" (see the constructor), so pages are built as _url + "pulpit/".
        /// RecoverServer may replace it when a restarted server comes back on a different address.
        /// </summary>
        private string _url;
        private readonly string _root;
        private readonly ServerHost _server;
        private Forms.WebBrowser? _browser;
        /// <summary>
        /// Set when a /pulpit page finishes loading. From then on the Navigating filter cancels
        /// reloads of the same pulpit. EnsureCatalogLoaded clears it before it re-navigates.
        /// </summary>
        private bool _catalogShown;
        /// <summary>
        /// Invoked at most once, either on the first pulpit load or when OnLoaded fails, and then
        /// set to null.
        /// </summary>
        private Action? _onPulpitReady;
        /// <summary>
        /// A 16 ms burst timer. _ghostTicks stops it after 160 ticks, about 2.56 s. _ghostWatch is
        /// a steady 250 ms sweep that runs until the window closes.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _ghostSweep;
        private System.Windows.Threading.DispatcherTimer? _ghostWatch;
        private int _ghostTicks;

        public MainWindow(string url, string root, ServerHost server)
            : this(url, root, server, null)
        {
        }

        public MainWindow(string url, string root, ServerHost server, Action? onPulpitReady)
        {
            _url = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            _root = root;
            _server = server;
            _onPulpitReady = onPulpitReady;
            InitializeComponent();
            Title = "LormeLio";
            // Stamps the base URL before the window is shown. OnLoaded rewrites the stamp with the
            // full pulpit page URL.
            WriteStamp(_url);
            // The window is clamped to the work area at three points: when its handle is created,
            // when it loads and after its first render.
            SourceInitialized += (_, _) => WorkAreaFit.Clamp(this);
            Loaded += OnLoaded;
            ContentRendered += (_, _) => WorkAreaFit.Clamp(this);
            StateChanged += OnWindowStateChanged;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WorkAreaFit.Clamp(this);
            try
            {
                // Runs before the WebBrowser is created below, so the emulation values are already
                // in the registry when the control starts.
                IeEmulation.EnableTrident11();

                string dane = PackRoot.DaneDir(_root);
                Directory.CreateDirectory(dane);
                HostLog.Write("engine=trident control=WebBrowser window=mshtml dane=" + dane + " url=" + _url);

                if (_server.HostProcessId > 0)
                    GhostHwnd.AllowPid((uint)_server.HostProcessId);
                // Gives GhostHwnd callbacks into this window, so that it can request either a
                // timed burst of sweeps or a single sweep.
                GhostHwnd.RequestSweep = ArmGhostSweep;
                GhostHwnd.RequestSweepOnce = SweepGhosts;
                try
                {
                    // Handle lookups are wrapped in an empty catch so a failure cannot abort
                    // loading. The stray count is only logged.
                    nint myWin = new WindowInteropHelper(this).Handle;
                    GhostHwnd.WatchShows(myWin);
                    HostLog.Write("hwnd-stray-before-browser n=" + GhostHwnd.CountStrays(myWin));
                }
                catch
                { }
                StartGhostWatchdog();
                StartServerWatchdog();
                StartResumeWatch();
                // The "launch" quiet period starts here. DocumentCompleted ends it with
                // ScheduleEndQuiet("launch") once the pulpit page has loaded.
                GhostHwnd.BeginQuiet("launch");

                var browser = new Forms.WebBrowser
                {
                    Dock = Forms.DockStyle.Fill,
                    Visible = true,
                    BackColor = System.Drawing.Color.FromArgb(243, 239, 228),
                    ScriptErrorsSuppressed = true,
                    IsWebBrowserContextMenuEnabled = true,
                    AllowWebBrowserDrop = false,
                    WebBrowserShortcutsEnabled = true,
                    ScrollBarsEnabled = true,
                };
                // The WinForms WebBrowser exposes ObjectForScripting to page script as
                // window.external, so page code can call HostBridge.
                browser.ObjectForScripting = new HostBridge(_url);
                // Every request to open a new window is cancelled, so page links can never open a
                // separate browser window.
                browser.NewWindow += (_, ev) => { ev.Cancel = true; };
                browser.Navigating += (_, ev) =>
                {
                    string u = ev.Url?.ToString() ?? "";
                    if (IsAboutBlank(u))
                    {
                        ev.Cancel = true;
                        HostLog.Write("suppress-about-blank " + u);
                        return;
                    }

                    if (IsInPlaceHashNav(u))
                    {
                        if (_catalogShown)
                        {
                            GhostHwnd.BeginQuiet("save");
                            ev.Cancel = true;
                            HostLog.Write("suppress-hash-nav " + u);
                            ArmGhostSweep();
                            GhostHwnd.ScheduleEndQuiet("save");
                        }
                        return;
                    }

                    // A full navigation to the pulpit that is already displayed is cancelled, so
                    // the page is not reloaded. A quiet "save" period and a sweep burst cover any
                    // windows that appear meanwhile.
                    if (_catalogShown && IsSamePulpit(u))
                    {
                        GhostHwnd.BeginQuiet("save");
                        ev.Cancel = true;
                        HostLog.Write("suppress-nav-flash " + u);
                        ArmGhostSweep();
                        GhostHwnd.ScheduleEndQuiet("save");
                        return;
                    }

                    // Blokuj wszystko poza lokalnym serwerem kartoteki.
                    if (!u.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                        !u.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) &&
                        !u.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                    {
                        ev.Cancel = true;
                        HostLog.Write("blocked navigate " + u);
                    }
                };
                // Any completed URL containing "/pulpit" counts as ready. The callback runs only
                // on the first such completion, while later completions still reveal windows and
                // sweep.
                browser.DocumentCompleted += (_, ev) =>
                {
                    string u = ev.Url?.ToString() ?? "";
                    HostLog.Write("nav-complete " + u);
                    if (!IsAboutBlank(u) && IsPulpitReady(u))
                    {
                        _catalogShown = true;
                        // Exceptions from the callback are swallowed and the callback is cleared,
                        // so it runs at most once.
                        try { _onPulpitReady?.Invoke(); }
                        catch { }
                        _onPulpitReady = null;
                        int straysAfter = 0;
                        try { straysAfter = GhostHwnd.CountStrays(new WindowInteropHelper(this).Handle); }
                        catch { }
                        HostLog.Write("pulpit-ready hwnd-stray-after n=" + straysAfter);
                        try { GhostHwnd.RevealHosted(new WindowInteropHelper(this).Handle); }
                        catch { }
                        ArmGhostSweep();
                        GhostHwnd.ScheduleEndQuiet("launch");
                    }
                };

                _browser = browser;
                // Attaching the control to BrowserHost is what places it inside this WPF window.
                // The reveal below runs once the control is hosted.
                BrowserHost.Child = browser;
                try { GhostHwnd.RevealHosted(new WindowInteropHelper(this).Handle); }
                catch { }

                string page = _url + "pulpit/";
                WriteStamp(page);
                browser.Navigate(page);
                HostLog.Write("navigate " + page + " via MSHTML (no WebView2, no Chromium)");
                StartupSound.QueuePlay(Dispatcher, _root);
            }
            catch (Exception ex)
            {
                // The ready callback is still invoked on failure so the caller is not left
                // waiting. The dialog then points the user to the data folder and log file.
                try { _onPulpitReady?.Invoke(); }
                catch { }
                _onPulpitReady = null;
                HostLog.Write("window " + ex);
                string dane = PackRoot.DaneDir(_root);
                System.Windows.MessageBox.Show(
                    "Nie udało się wczytać katalogu w oknie programu (MSHTML).\n\n" + ex.Message +
                    "\n\nFolder kartoteki: " + dane + "\nLog: " + System.IO.Path.Combine(dane, "host-error.log"),
                    "LormeLio",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void StartGhostWatchdog()
        {
            // Creating the timer is guarded, so repeated calls never start a second 250 ms sweep.
            if (_ghostWatch != null) return;
            _ghostWatch = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            _ghostWatch.Tick += (_, _) => SweepGhosts();
            _ghostWatch.Start();
            HostLog.Write("ghost-watchdog 250ms");
        }

        /// <summary>
        /// Sweeps at once, re-registers this window's handle with GhostHwnd and then starts a 16 ms
        /// burst. Each call resets _ghostTicks to 0, so the burst always runs about 2.56 s from the
        /// latest call. The timer object is created only once.
        /// </summary>
        private void ArmGhostSweep()
        {
            SweepGhosts();
            try
            {
                nint mine = new WindowInteropHelper(this).Handle;
                GhostHwnd.NoteHosted(mine);
                GhostHwnd.WatchShows(mine);
            }
            catch
            { }
            if (_ghostSweep == null)
            {
                _ghostSweep = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(16),
                };
                _ghostSweep.Tick += (_, _) =>
                {
                    SweepGhosts();
                    _ghostTicks++;
                    if (_ghostTicks >= 160)
                        _ghostSweep.Stop();
                };
            }
            _ghostTicks = 0;
            _ghostSweep.Start();
        }

        private void SweepGhosts()
        {
            // Before the window's HWND exists the handle is zero, and the sweep is skipped.
            nint mine = IntPtr.Zero;
            try { mine = new WindowInteropHelper(this).Handle; }
            catch { }
            if (mine != IntPtr.Zero)
                GhostHwnd.HideStrays(mine);
        }

        private bool IsPulpitReady(string url)
        {
            if (IsAboutBlank(url)) return false;
            // A substring match anywhere in the URL, so "/pulpit/", "/pulpit/x" and "/Pulpit" all
            // count as ready.
            return url.IndexOf("/pulpit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsAboutBlank(string url)
        {
            return url.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsInPlaceHashNav(string url)
        {
            // Only the part before '#' is compared. For example, ".../pulpit/#a" is an in-place
            // hash navigation, while ".../inne#a" is not.
            int hash = url.IndexOf('#');
            if (hash < 0) return false;
            return IsSamePulpit(url.Substring(0, hash));
        }

        private bool IsSamePulpit(string url)
        {
            // Strips any fragment and then accepts the pulpit URL or anything below it by prefix.
            // The slash-trimmed comparison also accepts ".../pulpit" with no trailing slash. Both
            // comparisons ignore case.
            string page = _url + "pulpit/";
            int hash = url.IndexOf('#');
            if (hash >= 0) url = url.Substring(0, hash);
            if (url.StartsWith(page, StringComparison.OrdinalIgnoreCase)) return true;
            return url.TrimEnd('/').Equals(page.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        private void WriteStamp(string hostUrl)
        {
            string dane = PackRoot.DaneDir(_root);
            Directory.CreateDirectory(dane);
            string exe = Environment.ProcessPath ?? "";
            string stampPath = System.IO.Path.Combine(dane, "egzemplarz.txt");
            string edition = "pack";
            // Keeps the edition from the first "edition=" line of the existing file. For example,
            // "edition= full " gives "full". When there is no file or no such line, the edition is
            // "pack".
            if (File.Exists(stampPath))
            {
                foreach (string raw in File.ReadAllLines(stampPath))
                {
                    if (raw.StartsWith("edition=", StringComparison.Ordinal))
                    {
                        edition = raw["edition=".Length..].Trim();
                        break;
                    }
                }
            }
            string txt =
                "exe=" + exe + "\n" +
                "root=" + _root + "\n" +
                "edition=" + edition + "\n" +
                "host=" + hostUrl + "\n" +
                // Tożsamość engine (Trident = WebBrowser/MSHTML).
                WindowStamp + "\n" +
                "engine=" + Engine + "\n" +
                "control=" + ControlType + "\n" +
                "no_webview2=1\nno_msedgewebview2=1\nno_chromium=1\nno_chrome_widget_win=1\n" +
                "composition=0\nwpf_composition_control=0\nno_composition_capture=1\nno_hwnd_jail=1\n" +
                "no_app=1\nno_go_dcomp=1\nno_shell_execute=1\nno_browser_tab=1\n" +
                "no_electron=1\nno_ultralight=1\n" +
                "exit_on_close=1\n";
            // The whole file is overwritten each time. Exceptions are not caught here; when called
            // from OnLoaded they reach its catch block.
            File.WriteAllText(stampPath, txt);
            HostLog.Write("stamp " + WindowStamp + " edition=" + edition + " exe=" + exe);
        }

        // ============ Watchdog serwera ============
        // Co WdIntervalSec s (domyslnie 3, CODEX_WATCHDOG_SEC) probka serwera z timeoutem 2,5 s.
        // 4 kolejne chybne probki -> restart serwera. Po restarcie 5 s karencji bez liczenia.
        // Limit szybkiego restartu: 3 restarty / 10 min - potem okno sie zamyka.
        private static readonly int WdIntervalSec = EnvInt("CODEX_WATCHDOG_SEC", 3, 1, 60);
        private const int WdFailsToRestart = 4;                                  // 4 x 3 s = 12 s
        /// <summary>
        /// Set by GiveUp and OnClosed. It stops watchdog ticks, pending probe results, resume
        /// handling and the heartbeat thread's loop.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// True while a probe or restart is in flight, so ticks do not overlap. Every exit path of
        /// OnServerProbe and the restart continuation must clear it, or the watchdog stalls.
        /// </summary>
        private bool _wdBusy;
        private int _wdFails;
        /// <summary>
        /// Advanced only on normal ticks and by HandleResume. A large gap since this value is
        /// treated as a sleep or time jump.
        /// </summary>
        private DateTime _wdLastTick = DateTime.UtcNow;
        /// <summary>
        /// Probes are skipped until this time: 5 s after a restart, or ResumeGraceSec after a
        /// resume.
        /// </summary>
        private DateTime _wdGraceUntil = DateTime.MinValue;
        /// <summary>
        /// When the restart was first deferred because a save was running. MinValue means no
        /// deferral is in progress.
        /// </summary>
        private DateTime _wdDeferSince = DateTime.MinValue;
        /// <summary>
        /// Times of restarts within the last 10 minutes, oldest first. RecoverServer uses it as a
        /// sliding-window limit.
        /// </summary>
        private readonly System.Collections.Generic.Queue<DateTime> _wdRestarts = new();
        private System.Windows.Threading.DispatcherTimer? _serverWatch;

        private static int EnvInt(string name, int def, int min, int max)
        {
            try
            {
                // Falls back to def when the variable is unset, not an integer or outside [min,
                // max]. For example, CODEX_WATCHDOG_SEC=90 gives 3.
                if (int.TryParse(Environment.GetEnvironmentVariable(name), out int v) && v >= min && v <= max) return v;
            }
            catch { }
            return def;
        }

        private void StartServerWatchdog()
        {
            if (_serverWatch != null) return;
            _wdLastTick = DateTime.UtcNow;
            _serverWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(WdIntervalSec) };
            // Exceptions from a tick are logged and _wdBusy is cleared, so one bad tick cannot
            // stop later probes.
            _serverWatch.Tick += (_, _) =>
            {
                try { ServerWatchTick(); }
                catch (Exception ex) { HostLog.Write("watchdog tick " + ex.Message); _wdBusy = false; }
            };
            _serverWatch.Start();
            HostLog.Write("server-watchdog start interval=" + WdIntervalSec + "s url=" + _url);
        }

        private void ServerWatchTick()
        {
            if (_closing || _wdBusy) return;
            // The jump threshold below is max(15, 4 × interval) seconds: 15 s for the default 3 s
            // interval and 40 s for a 10 s interval. This path does not update _wdLastTick itself;
            // HandleResume does that.
            DateTime now = DateTime.UtcNow;
            // Duza przerwa w tykaniu timera = skok czasu (uspienie/wznowienie, debugger):
            // bez naliczania porazek, dajemy serwerowi dojsc do siebie po wybudzeniu.
            if ((now - _wdLastTick) > TimeSpan.FromSeconds(Math.Max(15, WdIntervalSec * 4)))
            {
                HostLog.Write("server-watchdog: przerwa " + (int)((now - _wdLastTick).TotalSeconds) + " s (uspienie/wznowienie?) - krotka karencja " + ResumeGraceSec + " s");
                HandleResume();
                return;
            }
            _wdLastTick = now;
            // Normalna karencja po starcie/restarcie serwera to 5 s; resume ma krotsze
            // okno, zeby sprawdzic okno/katalog zaraz po wybudzeniu.
            if (now < _wdGraceUntil) return;

            // Read on the UI thread. When the process is already dead, the && means the task
            // returns false without any network call.
            bool procAlive = _server.IsAlive;
            string url = _url;
            _wdBusy = true;
            // Runs the health check on a pool thread with a 2500 ms timeout. A faulted or
            // cancelled task counts as a failure, and the result is posted back to the dispatcher.
            System.Threading.Tasks.Task.Run(() => procAlive && Net.Healthy(url, 2500)).ContinueWith(t =>
            {
                bool ok = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result;
                Dispatcher.BeginInvoke(new Action(() => OnServerProbe(ok, procAlive)));
            });
        }

        /// <summary>
        /// Counts consecutive failures. At the default 3 s interval, four failures take about 12 s.
        /// A dead process jumps straight to the limit, so the restart happens on the same probe.
        /// </summary>
        private void OnServerProbe(bool ok, bool procAlive)
        {
            if (_closing)
            {
                _wdBusy = false;
                return;
            }
            if (ok)
            {
                if (_wdFails > 0) HostLog.Write("server-watchdog: serwer odpowiada znowu (po " + _wdFails + " nieudanych probach)");
                _wdFails = 0;
                _wdDeferSince = DateTime.MinValue;
                _wdBusy = false;
                return;
            }
            _wdFails++;
            // Proces sam juz wyszedl -> nie ma na co czekac, limit od razu.
            if (!procAlive) _wdFails = WdFailsToRestart;
            HostLog.Write("server-watchdog: serwer nie odpowiada (proces zyje=" + procAlive + ", proba " + _wdFails + "/" + WdFailsToRestart + ")");
            if (_wdFails < WdFailsToRestart)
            {
                _wdBusy = false;
                return;
            }
            // Serwer zawieszony (nie padl) w trakcie zapisu -> zaczekaj chwile, nie przerywaj transakcji.
            if (procAlive && SaveGuard.SaveInProgress(_root))
            {
                if (_wdDeferSince == DateTime.MinValue) _wdDeferSince = DateTime.UtcNow;
                if ((DateTime.UtcNow - _wdDeferSince) < TimeSpan.FromSeconds(30))
                {
                    HostLog.Write("server-watchdog: zapis w toku - odkladam restart serwera");
                    _wdBusy = false;
                    return;
                }
            }
            _wdDeferSince = DateTime.MinValue;
            RecoverServer(procAlive ? "serwer zawieszony" : "proces serwera zakonczony");
        }

        /// <summary>
        /// Drops restart times older than 10 minutes and gives up if three remain. For example,
        /// with restarts at minutes 0, 4 and 8, a failure at minute 9 closes the window, but at
        /// minute 11 the first entry has expired and a fourth restart is allowed. _wdBusy stays
        /// true until the restart finishes.
        /// </summary>
        private void RecoverServer(string reason)
        {
            DateTime now = DateTime.UtcNow;
            while (_wdRestarts.Count > 0 && (now - _wdRestarts.Peek()) > TimeSpan.FromMinutes(10))
                _wdRestarts.Dequeue();
            if (_wdRestarts.Count >= 3)
            {
                HostLog.Write("server-watchdog: limit restartow (3 / 10 min) wyczerpany - poddaje sie, zamykam okno");
                GiveUp();
                return;
            }
            _wdRestarts.Enqueue(now);
            HostLog.Write("server-watchdog: " + reason + " -> restart serwera (" + _wdRestarts.Count + "/3)");
            string oldTitle = "LormeLio";
            Title = oldTitle + " — przywracanie serwera…";
            // The restart runs off the UI thread and its result is the server's new base URL. The
            // continuation applies it on the dispatcher.
            System.Threading.Tasks.Task.Run(() => _server.Restart()).ContinueWith(t =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _wdBusy = false;
                    if (_closing) return;
                    if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        string why = t.Exception?.GetBaseException().Message ?? "?";
                        HostLog.Write("server-watchdog: restart nieudany: " + why);
                        // Leaves the count one below the limit, so the next failed probe triggers
                        // another restart at once.
                        _wdFails = WdFailsToRestart - 1;
                        Title = oldTitle;
                        return;
                    }
                    string newUrl = t.Result;
                    bool changed = !string.Equals(newUrl, _url, StringComparison.OrdinalIgnoreCase);
                    _wdFails = 0;
                    // Five seconds of grace before the restarted server is probed again.
                    _wdGraceUntil = DateTime.UtcNow.AddSeconds(5);
                    try
                    {
                        if (_server.HostProcessId > 0)
                            GhostHwnd.AllowPid((uint)_server.HostProcessId);
                    }
                    catch { }
                    HostLog.Write("server-watchdog: serwer przywrocony url=" + newUrl + " pid=" + _server.HostProcessId + " zmiana-adresu=" + changed);
                    Title = oldTitle;
                    // Re-navigates only if the address changed or the catalog was never shown.
                    // Otherwise the current page stays loaded.
                    if (_browser != null && (changed || !_catalogShown))
                    {
                        _url = newUrl;
                        try
                        {
                            _browser.Navigate(_url + "pulpit/");
                            HostLog.Write("server-watchdog: nawigacja " + _url + "pulpit/");
                        }
                        catch (Exception nex) { HostLog.Write("server-watchdog: nawigacja " + nex.Message); }
                    }
                }));
            });
        }

        // Serwer bez odpowiedzi i bez mozliwosci przywrocenia - host jest bezuzyteczny,
        // informujemy uzytkownika i zamykamy okno.
        private void GiveUp()
        {
            // Setting _closing and _wdBusy first makes every later tick and pending probe result
            // do nothing. Close then raises OnClosed, which does the rest of the teardown.
            _closing = true;
            _wdBusy = true;
            try { _serverWatch?.Stop(); }
            catch { }
            try
            {
                System.Windows.MessageBox.Show(
                    "Serwer kartoteki przestał odpowiadać i nie udało się go uruchomić ponownie.\n\n" +
                    "Dane są zapisane w folderze: " + PackRoot.DaneDir(_root) + "\n" +
                    "Program zostanie zamknięty - uruchom go ponownie.\n" +
                    "Log: " + System.IO.Path.Combine(PackRoot.DaneDir(_root), "host-error.log"),
                    "LormeLio",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch { }
            Close();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _closing = true;
            StopResumeWatch();
            // ExitGuard receives the server's Dispose as its cleanup and is armed with 6000 before
            // the teardown steps below run.
            ExitGuard.Cleanup = _server.Dispose;
            ExitGuard.Arm("zamkniecie okna", 6000);
            try { _serverWatch?.Stop(); }
            catch { }
            try
            {
                _ghostSweep?.Stop();
                _ghostWatch?.Stop();
                GhostHwnd.StopWatch();
                if (_browser != null)
                {
                    _browser.Dispose();
                    _browser = null;
                }
            }
            catch { }
            _server.Dispose();
            try
            {
                // Shutdown is posted rather than called directly, so it runs after this Closed
                // handler has returned.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => System.Windows.Application.Current?.Shutdown()));
            }
            catch { }
        }

        // Powrot do stanu normalnego: dopasowanie do obszaru roboczego i odswiezenie
        // ukladu kontrolki MSHTML.
        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            // Acts only on a return to Normal. The work is deferred to ApplicationIdle so it runs
            // after the restore layout. The state is checked again because it may change before
            // then.
            if (WindowState != WindowState.Normal)
                return;
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_closing || WindowState != WindowState.Normal) return;
                    WorkAreaFit.Clamp(this);
                    RelayoutBrowser("restore");
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch
            {
                // If posting to the dispatcher fails, the window is clamped immediately without
                // relaying out the browser.
                WorkAreaFit.Clamp(this);
            }
        }

        /// <summary>
        /// Invalidates and synchronously updates both the WPF host and the WinForms control, then
        /// logs the window bounds. Errors are only logged.
        /// </summary>
        private void RelayoutBrowser(string why)
        {
            try
            {
                if (BrowserHost != null)
                {
                    BrowserHost.InvalidateVisual();
                    BrowserHost.UpdateLayout();
                }
                if (_browser != null)
                {
                    _browser.Invalidate(true);
                    _browser.Update();
                }
                HostLog.Write("restore-layout: " + why + " state=" + WindowState +
                    " bounds=" + (int)Left + "," + (int)Top + " " + (int)Width + "x" + (int)Height);
            }
            catch (Exception ex)
            {
                HostLog.Write("restore-layout: " + ex.Message);
            }
        }

        // ============ Wznowienie z uspienia ============
        // Po uspieniu/wybudzeniu okno moze byc nieodmalowane, a katalog niezaladowany.
        //  1) PowerModeChanged (Resume/Suspend) z SystemEvents + wykrycie skoku czasu w watchdogu;
        //  2) heartbeat watku UI (osobny watek) <-> Dispatcher - dlugie zawieszenie watku okna
        //     konczy proces.
        // Karencja resume: bez falszywej porazki watchdoga, gdy serwer sie budzi.
        private static readonly int ResumeGraceSec = EnvInt("CODEX_RESUME_GRACE_SEC", 3, 0, 30);
        /// <summary>
        /// Guards against subscribing to PowerModeChanged twice. StopResumeWatch also checks it
        /// before unsubscribing.
        /// </summary>
        private bool _resumeHooked;
        private Thread? _uiBeat;
        private long _uiAckSeq;           // seq odpowiedzianych przez Dispatcher (Interlocked)
        private int _powerSignal;         // 0/1: sygnal uspienia/wybudzenia system-side

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern bool RedrawWindow(nint hWnd, nint lprcUpdate, nint hrgnUpdate, uint flags);

        /// <summary>
        /// Flag values for the Win32 RedrawWindow call that RepaintNow combines.
        /// </summary>
        private const uint RdwInvalidate = 0x0001;
        private const uint RdwAllChildren = 0x0080;
        private const uint RdwUpdateNow = 0x0100;
        private const uint RdwFrame = 0x0400;
        private const uint RdwErase = 0x0004;

        /// <summary>
        /// The heartbeat thread starts even when subscribing to PowerModeChanged fails.
        /// </summary>
        private void StartResumeWatch()
        {
            if (_resumeHooked) return;
            _resumeHooked = true;
            try
            {
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                HostLog.Write("resume-watch: nasluch PowerModeChanged wlaczony");
            }
            catch (Exception ex)
            {
                HostLog.Write("resume-watch: brak PowerModeChanged " + ex.Message);
            }
            StartUiHeartbeat();
        }

        private void StopResumeWatch()
        {
            // SystemEvents events are static, so this unsubscribe is what releases the handler's
            // reference to this window.
            try { if (_resumeHooked) SystemEvents.PowerModeChanged -= OnPowerModeChanged; }
            catch { }
        }

        /// <summary>
        /// Both Suspend and Resume set _powerSignal, so the heartbeat treats its next long gap as
        /// sleep. Only Resume schedules HandleResume on the dispatcher, and other modes are
        /// ignored.
        /// </summary>
        private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                Interlocked.Exchange(ref _powerSignal, 1);
                HostLog.Write("resume-watch: uspienie systemu");
                return;
            }
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            Interlocked.Exchange(ref _powerSignal, 1);
            HostLog.Write("resume-watch: wznowienie systemu");
            try { Dispatcher.BeginInvoke(new Action(HandleResume)); }
            catch (Exception ex) { HostLog.Write("resume-watch: dispatcher " + ex.Message); }
        }

        // Wspolny handler wznowienia: zdarzenie Resume (z UI) i skok czasu w watchdogu.
        internal void HandleResume()
        {
            // Can run twice for a single wake, once from the Resume event and once from the
            // watchdog's time-jump check. Each run schedules its own delayed check.
            if (_closing) return;
            Interlocked.Exchange(ref _powerSignal, 1);
            DateTime now = DateTime.UtcNow;
            _wdLastTick = now;
            // ResumeGraceSec defaults to 3 s and is limited to 0–30 s.
            _wdGraceUntil = now.AddSeconds(ResumeGraceSec);
            // Raises the failure count to at least 2. With a limit of 4, two failed probes after
            // the grace period are then enough to restart the server.
            _wdFails = Math.Max(_wdFails, 2);
            RepaintNow("wznowienie");
            // A one-shot timer that stops on its first tick. Its tick checks the catalog and
            // repaints 1.5 s after the resume.
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500),
            };
            t.Tick += (_, _) =>
            {
                t.Stop();
                try
                {
                    EnsureCatalogLoaded("wznowienie");
                    RepaintNow("wznowienie+1.5s");
                }
                catch (Exception ex)
                {
                    HostLog.Write("resume-watch: " + ex.Message);
                }
            };
            t.Start();
        }

        // Twarde odmalowanie okna: RedrawWindow(UPDATENOW|ALLCHILDREN)
        // + Invalidate/Update na kontrolce MSHTML.
        private void RepaintNow(string why)
        {
            try
            {
                nint h = new WindowInteropHelper(this).Handle;
                // The redraw is skipped while the window has no HWND, but the browser control is
                // still invalidated.
                if (h != IntPtr.Zero)
                    RedrawWindow(h, 0, 0, RdwInvalidate | RdwAllChildren | RdwUpdateNow | RdwFrame | RdwErase);
                _browser?.Invalidate(true);
                _browser?.Update();
                HostLog.Write("resume-watch: odmalowanie okna (" + why + ")");
            }
            catch (Exception ex)
            {
                HostLog.Write("resume-watch: odmalowanie " + ex.Message);
            }
        }

        // Katalog niewyswietlony -> ponowna nawigacja (ten sam adres localhost).
        // Wyswietlony normalnie -> bez przeladowania.
        private void EnsureCatalogLoaded(string why)
        {
            if (_browser == null || _closing) return;
            bool blank;
            try
            {
                // Any exception while reading the document counts as blank, and the page is
                // reloaded.
                blank = !_catalogShown
                    || _browser.Document == null
                    || _browser.Document.Body == null
                    || _browser.Url == null
                    || _browser.Url.ToString().StartsWith("about:", StringComparison.OrdinalIgnoreCase);
            }
            catch { blank = true; }
            if (blank)
            {
                HostLog.Write("resume-watch: katalog nie jest wyswietlony (" + why + ") -> ponowne wczytanie " + _url + "pulpit/");
                // Must be cleared before navigating. Otherwise the Navigating filter would cancel
                // this reload as a navigation to the pulpit already shown.
                _catalogShown = false;
                _browser.Navigate(_url + "pulpit/");
            }
            else
                HostLog.Write("resume-watch: katalog wyswietlony - bez przeladowania (" + why + ")");
        }

        // Watek heartbeat UI: co 5 s zleca potwierdzenie na Dispatcherze i ocenia odpowiedz.
        private void StartUiHeartbeat()
        {
            if (_uiBeat != null) return;
            _uiBeat = new Thread(() =>
            {
                // A single policy instance lives for the whole thread, so it can track hang
                // duration across beats.
                var policy = new HeartbeatPolicy();
                long seq = 0;
                DateTime now = DateTime.UtcNow;
                while (!_closing)
                {
                    DateTime preSleep = DateTime.UtcNow;
                    // The time from the previous wake to this beat. It is passed to the policy
                    // along with the sleep gap.
                    double gapBefore = (preSleep - now).TotalSeconds;
                    long thisBeat = ++seq;
                    try
                    {
                        // Posts an acknowledgement of this beat number. If the UI thread is hung,
                        // _uiAckSeq stops advancing. The compare-exchange loop only ever raises
                        // the value, so acknowledgements that run out of order cannot lower it.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Lock-free publikacja na Dispatcherze: najwyzsze seq wygrywa.
                            long cur;
                            do
                            {
                                cur = Interlocked.Read(ref _uiAckSeq);
                            }
                            while (thisBeat > cur && Interlocked.CompareExchange(ref _uiAckSeq, thisBeat, cur) != cur);
                        }));
                    }
                    catch { }
                    Thread.Sleep(5000);
                    if (_closing) return;
                    DateTime post = DateTime.UtcNow;
                    now = post;
                    double gapAfter = (post - preSleep).TotalSeconds;
                    // Consumes the power signal by resetting it to 0, so each suspend or resume
                    // event affects only one evaluation.
                    bool powerSignal = Interlocked.Exchange(ref _powerSignal, 0) != 0;
                    long acked = Interlocked.Read(ref _uiAckSeq);
                    HeartbeatDecision decision = policy.Evaluate(
                        gapBefore, gapAfter, powerSignal, thisBeat, acked);

                    switch (decision.Action)
                    {
                        case HeartbeatAction.SleepReset:
                            HostLog.Write("ui-heartbeat: przerwa " + decision.GapSeconds +
                                " s (uspienie/standby) - sprawdzam odpowiedz watku okna po wybudzeniu");
                            break;

                        case HeartbeatAction.Ok:
                            // In the Ok case, a negative HungSeconds marks recovery after an
                            // earlier hang, and it is the only case that is logged.
                            if (decision.HungSeconds < 0)
                                HostLog.Write("ui-heartbeat: watek okna znowu odpowiada");
                            break;

                        case HeartbeatAction.WarnHang:
                            HostLog.Write("ui-heartbeat: watek okna nie odpowiada od " +
                                decision.HungSeconds + " s" + (decision.PostWake ? " (po wybudzeniu)" : ""));
                            break;

                        case HeartbeatAction.KillHung:
                            string why = decision.PostWake
                                ? "po wybudzeniu watek okna nie odpowiada od " + decision.HungSeconds + " s"
                                : "watek okna nie odpowiada ponad " + decision.HungSeconds + " s";
                            HostLog.Write("ui-heartbeat: " + why + " - koncze proces, zeby skrot mogl uruchomic nowy");
                            // Zapis kartoteki w toku -> zaczekamy max 6 s.
                            for (int w = 0; w < 6 && SaveGuard.SaveInProgress(_root); w++)
                            {
                                HostLog.Write("ui-heartbeat: zapis kartoteki w toku - czekam");
                                Thread.Sleep(1000);
                            }
                            ExitGuard.Cleanup = _server.Dispose;
                            // Before killing the process, server disposal is registered with
                            // ExitGuard and armed with 2000. The server is then disposed directly.
                            ExitGuard.Arm("ui-heartbeat " + why, 2000);
                            try { _server.Dispose(); }
                            catch { }
                            try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
                            catch { }
                            break;
                    }
                }
            });
            // A background thread does not keep the process alive after the UI shuts down.
            _uiBeat.IsBackground = true;
            _uiBeat.Name = "ui-heartbeat";
            _uiBeat.Start();
        }
    }
}
