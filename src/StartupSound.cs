/*
 * Plays a startup MP3 once unless the settings file turns it off. The file comes from the first of
 * several folders that holds a non-empty startup.mp3; if none does, it comes from an embedded
 * resource copied to the temp folder. A MediaPlayer plays the clip at full volume, and a 40 ms
 * DispatcherTimer fades it out near the end. The static player field lets a newer call take over
 * from an older one. QueuePlay defers TryPlay to the dispatcher, and every failure is logged
 * rather than thrown.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Threading;
using LormeLio.Packaging;

namespace LormeLio;

internal static class StartupSound
{
    /// <summary>
    /// Holds the most recently started player. Fade ticks and the end and failure handlers compare
    /// against it, so a superseded player stops its own fade, and a handler clears the field only
    /// while it still refers to that handler's player.
    /// </summary>
    private static MediaPlayer? _player;

    public static void TryPlay(string root)
    {
        try
        {
            if (!Enabled(root))
            {
                HostLog.Write("startup-sound skip disabled");
                return;
            }
            var file = ResolveFile(root);
            if (file is null)
            {
                HostLog.Write("startup-sound skip missing");
                return;
            }
            var player = new MediaPlayer();
            _player = player;
            // Declared before Stop so the local function can capture it; it is assigned only once
            // the media has opened.
            DispatcherTimer? fade = null;
            player.MediaOpened += (_, _) =>
            {
                try
                {
                    // Falls back to 3.6 s when the clip reports no duration.
                    var duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : TimeSpan.FromSeconds(3.6);
                    // The fade lasts 40% of the clip, clamped to 1200–1500 ms: 3.6 s gives 1440
                    // ms, 2 s gives 1200 ms, and 10 s gives 1500 ms.
                    var fadeFor = TimeSpan.FromMilliseconds(Math.Min(1500, Math.Max(1200, duration.TotalMilliseconds * .4)));
                    var startFadeAt = duration - fadeFor;
                    // Clips shorter than the fade, such as a 1 s clip with a 1200 ms fade, start
                    // fading immediately.
                    if (startFadeAt < TimeSpan.Zero) startFadeAt = TimeSpan.Zero;
                    fade = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
                    fade.Tick += (_, _) =>
                    {
                        try
                        {
                            // A timer whose player was replaced by a later TryPlay shuts itself
                            // down.
                            if (!ReferenceEquals(_player, player)) { Stop(); return; }
                            var position = player.Position;
                            if (position < startFadeAt) return;
                            // This is the elapsed share of the fade: for a 3.6 s clip, a position
                            // of 2880 ms gives 720 / 1440 = 0.5.
                            var progress = fadeFor.TotalMilliseconds <= 0
                                ? 1
                                : (position - startFadeAt).TotalMilliseconds / fadeFor.TotalMilliseconds;
                            progress = Math.Clamp(progress, 0, 1);
                            // The 2.2 exponent drops the volume quickly at first: progress 0.5
                            // gives about 0.22.
                            player.Volume = Math.Pow(1 - progress, 2.2);
                            if (progress >= 1) Stop();
                        }
                        catch { Stop(); }
                    };
                    fade.Start();
                    HostLog.Write("startup-sound fade " + (int)fadeFor.TotalMilliseconds + "ms wyciszenie");
                }
                catch (Exception ex) { HostLog.Write("startup-sound fade " + ex.Message); }
            };
            // Stops only the fade timer, not playback.
            void Stop()
            {
                try { fade?.Stop(); } catch { }
                fade = null;
            }
            player.MediaEnded += (_, _) =>
            {
                Stop();
                try { player.Close(); } catch { }
                if (ReferenceEquals(_player, player)) _player = null;
            };
            player.MediaFailed += (_, e) =>
            {
                HostLog.Write("startup-sound fail " + e.ErrorException);
                Stop();
                try { player.Close(); } catch { }
                if (ReferenceEquals(_player, player)) _player = null;
            };
            // Open is asynchronous, so the handlers are attached first and the fade is set up
            // later, in MediaOpened.
            player.Open(new Uri(file, UriKind.Absolute));
            player.Volume = 1.0;
            player.Play();
            HostLog.Write("startup-sound play " + file);
        }
        catch (Exception ex)
        {
            HostLog.Write("startup-sound " + ex.Message);
        }
    }

    public static void QueuePlay(Dispatcher dispatcher, string root)
    {
        try
        {
            // Background priority runs the sound after higher-priority dispatcher work is done.
            dispatcher.BeginInvoke(DispatcherPriority.Background, () => TryPlay(root));
        }
        catch (Exception ex) { HostLog.Write("startup-sound queue " + ex.Message); }
    }

    /// <summary>
    /// Only false, integer 0, or the string "false" or "0" disables the sound. A missing file,
    /// property or unrecognised value, and any read or parse error, leave it enabled.
    /// </summary>
    private static bool Enabled(string root)
    {
        try
        {
            var path = Path.Combine(PackRoot.DaneDir(root), "kartoteka.json");
            if (!File.Exists(path)) return true;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("meta", out var meta)) return true;
            if (!meta.TryGetProperty("startupSound", out var value)) return true;
            if (value.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            if (value.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            // Numbers that are not Int32, such as 1.5, fall through to enabled.
            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var n)) return n != 0;
            if (value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = value.GetString();
                if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            }
            return true;
        }
        catch { return true; }
    }

    private static string? ResolveFile(string root)
    {
        foreach (var dir in CandidateDirs(root))
        {
            var mp3 = Path.Combine(dir, "startup.mp3");
            if (File.Exists(mp3) && new FileInfo(mp3).Length > 0) return Path.GetFullPath(mp3);
        }
        return ExtractEmbedded();
    }

    /// <summary>
    /// Yields the root, the executable's folder, then the application base directory. The same
    /// folder may appear more than once; it is then simply checked again.
    /// </summary>
    private static IEnumerable<string> CandidateDirs(string root)
    {
        if (!string.IsNullOrWhiteSpace(root)) yield return Path.GetFullPath(root);
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            var d = Path.GetDirectoryName(exe);
            if (!string.IsNullOrEmpty(d)) yield return Path.GetFullPath(d);
        }
        var baseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir)) yield return Path.GetFullPath(baseDir);
    }

    /// <summary>
    /// Copies the first non-empty resource whose name ends in startup.mp3 to a fixed temp file,
    /// replacing any earlier copy.
    /// </summary>
    private static string? ExtractEmbedded()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith("startup.mp3", StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = asm.GetManifestResourceStream(name);
                if (stream is null || stream.Length == 0) continue;
                var target = Path.Combine(Path.GetTempPath(), "kartoteka-startup.mp3");
                using var outFile = File.Create(target);
                stream.CopyTo(outFile);
                return target;
            }
        }
        catch (Exception ex) { HostLog.Write("startup-sound extract " + ex.Message); }
        return null;
    }
}
