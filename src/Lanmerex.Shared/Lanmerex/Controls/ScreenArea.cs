/*
 * Converts the Win32 work area of the monitor nearest a window into WPF device-independent units,
 * and measures how far a maximized window's rectangle extends past that work area. Both public
 * methods need an existing window handle and a composition target. Without them, they fall back to
 * SystemParameters.WorkArea or a zero thickness. Pixel rectangles come from user32 through
 * P/Invoke and are scaled with the window's TransformFromDevice matrix.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lanmerex.Controls
{
    /// <summary>Экранная геометрия окна: не перекрывать панель задач.</summary>
    public static class ScreenArea
    {
        /// <summary>Рабочая область монитора окна в единицах WPF.</summary>
        public static Rect GetWorkArea(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var source = PresentationSource.FromVisual(window);
            // Before the HWND exists or the visual joins a presentation source, there is no device
            // transform, so the primary work area from SystemParameters is returned instead.
            if (hwnd == IntPtr.Zero || source?.CompositionTarget == null)
                return SystemParameters.WorkArea;

            // GetMonitorInfo requires cbSize to hold the struct size. MONITOR_DEFAULTTONEAREST
            // makes MonitorFromWindow return a monitor even when the window lies off every screen.
            var monitor = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref monitor))
                return SystemParameters.WorkArea;

            // Transforming both corners applies DPI scaling. For example, at 150% a work area of
            // 0,0–2560,1400 px becomes 0,0–1706.67,933.33 units.
            var fromDevice = source.CompositionTarget.TransformFromDevice;
            var topLeft = fromDevice.Transform(new Point(monitor.rcWork.Left, monitor.rcWork.Top));
            var bottomRight = fromDevice.Transform(new Point(monitor.rcWork.Right, monitor.rcWork.Bottom));
            return new Rect(topLeft, bottomRight);
        }

        /// <summary>Свес развёрнутого окна за рабочую область монитора в единицах WPF.</summary>
        public static Thickness GetMaximizedOverhang(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var source = PresentationSource.FromVisual(window);
            if (hwnd == IntPtr.Zero || source?.CompositionTarget == null) return new Thickness(0);

            var monitor = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetWindowRect(hwnd, out var rect)
                || !GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref monitor))
                return new Thickness(0);

            var toDip = source.CompositionTarget.TransformFromDevice;
            // Only the scale terms are used because these are distances, not positions. A negative
            // difference means the window is inside the work area on that side, so it is clamped
            // to 0. For example, at 96 DPI a window left of -8 against a work-area left of 0 gives
            // a left overhang of 8.
            double X(int px) => Math.Max(0, px * toDip.M11);
            double Y(int px) => Math.Max(0, px * toDip.M22);
            return new Thickness(
                X(monitor.rcWork.Left - rect.Left), Y(monitor.rcWork.Top - rect.Top),
                X(rect.Right - monitor.rcWork.Right), Y(rect.Bottom - monitor.rcWork.Bottom));
        }

        /// <summary>
        /// The field order follows the Win32 RECT and MONITORINFO layouts, which are marshalled by
        /// value.
        /// </summary>
        private struct RECT { public int Left, Top, Right, Bottom; }
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }

        private const int MONITOR_DEFAULTTONEAREST = 0x00000002;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    }
}
