/*
 * Runs the catalogue server as a child process on a loopback port. Launch starts it, then polls
 * the health URL until it answers, exits or runs out of time. Each failure path stops the process
 * before throwing. Restart stops the server and relaunches it, reusing the port when it can. _gate
 * guards _process and _port, because HostProcessId may be read from other threads while Launch or
 * Stop change them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LormeLio.Packaging;

namespace LormeLio
{
    /// <summary>
    /// The catalogue server (serwer/kartoteka-serwer under the pack root) in a process of its own,
    /// listening on a loopback port: http://127.0.0.1:&lt;port&gt;/.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        private readonly string _root;
        private readonly object _gate = new();
        private Process? _process;
        private int _port;

        public ServerHost(string root)
        {
            _root = root;
        }

        /// <summary>Pid of the running server, 0 when none.</summary>
        public int HostProcessId
        {
            get
            {
                lock (_gate)
                {
                    // Any exception while reading the process counts as no running server.
                    try { return _process != null && !_process.HasExited ? _process.Id : 0; }
                    catch { return 0; }
                }
            }
        }

        public bool IsAlive
        {
            get { return HostProcessId != 0; }
        }

        /// <summary>Starts the server on a free port and returns its URL once it answers.</summary>
        public string Start()
        {
            return Launch(FreePort());
        }

        /// <summary>
        /// Stops the server and starts it again, on the same port when that is free so the open
        /// page stays valid, else on a new one.
        /// </summary>
        public string Restart()
        {
            // Read before Stop. Stop leaves _port untouched, but old is 0 when the server was
            // never started, and that case goes to FreePort.
            int old = _port;
            HostLog.Write("server restart port=" + old);
            Stop();
            // Example: port 5123 is still free after the stop, so the server relaunches on 5123
            // and the URL is unchanged. If another program holds it, a new port is chosen.
            return Launch(old > 0 && PortFree(old) ? old : FreePort());
        }

        public void Dispose()
        {
            Stop();
        }

        private string Launch(int port)
        {
            string url = "http://127.0.0.1:" + port + "/";
            // No extension: Windows runs kartoteka-serwer.exe, Linux the apphost of that name.
            string exe = Path.Combine(_root, "serwer", "kartoteka-serwer");
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.Combine(_root, "serwer"),
            };
            // ArgumentList passes each item as a separate argument, so a dane path with spaces
            // reaches the server whole.
            psi.ArgumentList.Add("--urls");
            psi.ArgumentList.Add(url);
            psi.ArgumentList.Add("--dane");
            psi.ArgumentList.Add(PackRoot.DaneDir(_root));
            HostLog.Write("server start " + exe + " url=" + url);
            Process p;
            try
            {
                p = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start zwrocil null");
            }
            catch (Exception ex)
            {
                HostLog.Write("server start " + ex.Message);
                throw new InvalidOperationException("Nie można uruchomić serwera kartoteki " + exe + ": " + ex.Message, ex);
            }
            // Stored before polling so the failure paths' Stop call can kill this process and
            // HostProcessId already reports it.
            lock (_gate)
            {
                _process = p;
                _port = port;
            }

            // Exit is checked first so that a crash reports its exit code. Each round is a probe
            // of up to 1 s plus 200 ms of sleep, and the deadline is checked after the probe, so
            // the wait can pass 30 s by about one round.
            DateTime until = DateTime.UtcNow + StartTimeout;
            while (true)
            {
                if (p.HasExited)
                {
                    string why = "Serwer kartoteki zakończył pracę przy starcie (kod " + p.ExitCode + ").";
                    HostLog.Write("server start " + why);
                    Stop();
                    throw new InvalidOperationException(why);
                }
                if (Net.Healthy(url, 1000))
                {
                    HostLog.Write("server ready pid=" + p.Id + " url=" + url);
                    return url;
                }
                if (DateTime.UtcNow > until)
                {
                    string why = "Serwer kartoteki nie odpowiedział w ciągu " + (int)StartTimeout.TotalSeconds + " s (" + url + ").";
                    HostLog.Write("server start " + why);
                    Stop();
                    throw new TimeoutException(why);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>Kills the server's process tree; safe to call more than once.</summary>
        private void Stop()
        {
            Process? p;
            lock (_gate)
            {
                // Taken and cleared under the lock, then killed outside it, so HostProcessId is
                // not blocked during the wait of up to 5 s. A second call finds null and returns.
                p = _process;
                _process = null;
            }
            if (p == null) return;
            try
            {
                int pid = p.Id;
                if (!p.HasExited)
                {
                    // Kills the whole tree so that processes the server started also end. The wait
                    // is bounded, and the log line is written either way.
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                }
                HostLog.Write("server stop pid=" + pid);
            }
            catch (Exception ex)
            {
                HostLog.Write("server stop " + ex.Message);
            }
            finally
            {
                p.Dispose();
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port. The listener is
            // stopped again so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool PortFree(int port)
        {
            try
            {
                // Binding succeeds only when nothing holds the port. SocketException means it is
                // taken, and other exceptions propagate.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
