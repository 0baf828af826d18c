using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LormeLio;

/// <summary>
/// WPF maximize/fit is driven by the <em>primary</em> monitor work area.
/// On Windows the real drawable rectangle is the working area of the screen
/// that actually contains the window, while WPF positions/sizes in DIPs
/// through that monitor's own DPI. Using only <c>SystemParameters.WorkArea</c>
/// extends the window past the bottom taskbar on displays that are not the
/// primary monitor. This helper resolves the containing monitor, converts its
/// device-pixel working area to DIPs, and installs the native maximize hint so
/// the maximized result never crosses the taskbar.
/// </summary>
internal static class WorkAreaFit
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const double MinimizedSentinel = -10000;

    /// <summary>
    /// Working area of the monitor holding the window, in DIPs. Without a handle, the monitor under
    /// the window's centre is used. Example: a 1920×1040 device area at scale 1.5 gives 1280×693.3
    /// DIPs.
    /// </summary>
    public static Rect DipWorkArea(Window win)
    {
        try
        {
            var hwnd = new WindowInteropHelper(win).Handle;
            var screen = hwnd != IntPtr.Zero
                ? System.Windows.Forms.Screen.FromHandle(hwnd)
                : System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
                    (int)(win.Left + win.Width / 2),
                    (int)(win.Top + win.Height / 2)));

            var device = screen.WorkingArea;
            var source = System.Windows.PresentationSource.FromVisual(win);
            var transform = source?.CompositionTarget?.TransformToDevice;
            // A missing or non-positive scale counts as 1, so device pixels are used unchanged.
            var scaleX = transform is { M11: > 0 } t ? t.M11 : 1;
            var scaleY = transform is { M22: > 0 } m ? m.M22 : 1;
            return new Rect(
                device.Left / scaleX,
                device.Top / scaleY,
                device.Width / scaleX,
                device.Height / scaleY);
        }
        catch
        {
            // Falls back to the primary monitor's work area.
            return SystemParameters.WorkArea;
        }
    }

    public static void Hook(Window win)
    {
        try
        {
            // Returns quietly until the window has a source. Clamp calls this every time, so a
            // later call can still install the hook.
            var source = (HwndSource?)PresentationSource.FromVisual(win);
            if (source is null) return;
            // Removing first means repeated Hook calls leave exactly one hook installed.
            source.RemoveHook(MinMaxHook);
            source.AddHook(MinMaxHook);
        }
        catch
        {
            // The DIP clamp below remains the fallback if the native hint fails.
        }
    }

    private static IntPtr MinMaxHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returns without setting handled, so the message still goes through normal processing
        // with the edited structure.
        if (msg != WmGetMinMaxInfo || lParam == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            // Stays in device pixels, the units the native structure uses. The maximize position is
            // relative to the monitor's own origin, not the virtual desktop.
            var work = screen.WorkingArea;
            var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            info.MaxPosition.X = work.Left - screen.Bounds.Left;
            info.MaxPosition.Y = work.Top - screen.Bounds.Top;
            info.MaxSize.X = work.Width;
            info.MaxSize.Y = work.Height;
            // MaxTrackSize is capped too, so dragging an edge cannot grow the window past the work
            // area.
            info.MaxTrackSize.X = work.Width;
            info.MaxTrackSize.Y = work.Height;
            Marshal.StructureToPtr(info, lParam, true);
        }
        catch
        {
            // Keep default min/max data if monitor lookup or marshalling fails.
        }
        return IntPtr.Zero;
    }

    /// Reject bogus or minimized-style bounds.
    public static bool IsUsableBounds(Rect r)
    {
        if (double.IsNaN(r.X) || double.IsNaN(r.Y) || double.IsNaN(r.Width) || double.IsNaN(r.Height))
            return false;
        if (double.IsInfinity(r.X) || double.IsInfinity(r.Y) || double.IsInfinity(r.Width) || double.IsInfinity(r.Height))
            return false;
        // Anything under 200 DIPs in either dimension is treated as placeholder geometry.
        if (r.Width < 200 || r.Height < 200) return false;
        // Windows marks minimized/invalid windows with a huge negative offset.
        if (r.Left <= MinimizedSentinel || r.Top <= MinimizedSentinel) return false;
        return true;
    }

    public static void Clamp(Window win)
    {
        // Switch to manual placement first; some displays sit at negative
        // virtual-desktop coordinates and need DPI-aware clamping.
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        Hook(win);
        if (win.WindowState == WindowState.Maximized ||
            win.WindowState == WindowState.Minimized)
        {
            // Never store minimized geometry. The native WM_GETMINMAXINFO hook
            // keeps maximization inside the containing monitor's working area.
            return;
        }

        var work = DipWorkArea(win);
        // Skips clamping when the reported work area is implausibly small.
        if (work.Width < 200 || work.Height < 200) return;

        win.MaxWidth = work.Width;
        win.MaxHeight = work.Height;

        var rect = new Rect(win.Left, win.Top, win.Width, win.Height);
        if (!IsUsableBounds(rect))
        {
            // Defensive fallback when WPF reports placeholder values after a
            // restore/activation edge: use the last good restore rectangle.
            try
            {
                var restore = win.RestoreBounds;
                if (IsUsableBounds(restore))
                {
                    rect = restore;
                }
            }
            catch
            {
                // RestoreBounds throws on some non-normal window states.
            }
        }

        if (!IsUsableBounds(rect)) return;

        var width = Math.Min(rect.Width, work.Width);
        var height = Math.Min(rect.Height, work.Height);
        if (width < 200 || height < 200) return;

        // The 0.5 DIP tolerance avoids reassigning size for rounding noise.
        if (Math.Abs(win.Width - width) > 0.5) win.Width = width;
        if (Math.Abs(win.Height - height) > 0.5) win.Height = height;

        var left = rect.Left;
        var top = rect.Top;
        // Example: work spans 0 to 1280 and the window is 600 wide at left 1000, so left becomes
        // 680. Since width never exceeds the work width, the last two checks keep the top-left
        // corner inside.
        if (left < work.Left) left = work.Left;
        if (top < work.Top) top = work.Top;
        if (left + width > work.Right) left = Math.Max(work.Left, work.Right - width);
        if (top + height > work.Bottom) top = Math.Max(work.Top, work.Bottom - height);
        if (top < work.Top) top = work.Top;
        if (left < work.Left) left = work.Left;

        if (Math.Abs(win.Left - left) > 0.5) win.Left = left;
        if (Math.Abs(win.Top - top) > 0.5) win.Top = top;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        /// <summary>
        /// Field order must follow the native layout of five point pairs, because the structure is
        /// marshalled in place.
        /// </summary>
        public Point32 Reserved;
        public Point32 MaxSize;
        public Point32 MaxPosition;
        public Point32 MinTrackSize;
        public Point32 MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32
    {
        public int X;
        public int Y;
    }
}
