using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TelraNia.Widgets
{
    /// <summary>
    /// Gives a window the app palette: text colour, and through DWM (Windows 11) the caption,
    /// caption text and border colours of the native frame. Older systems keep their own frame
    /// colours, which changes nothing but looks.
    /// </summary>
    public static class WindowStyler
    {
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Apply(Window w)
        {
            if (w == null) return;
            w.Foreground = ThemeBrushes.BrushText;
            // The frame exists only once the handle does; a window already shown is coloured now.
            if (new WindowInteropHelper(w).Handle != IntPtr.Zero) ColourFrame(w);
            else w.SourceInitialized += (_, __) => ColourFrame(w);
        }

        private static void ColourFrame(Window w)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                Set(hwnd, DWMWA_CAPTION_COLOR, ThemeBrushes.SurfaceAlt);
                Set(hwnd, DWMWA_TEXT_COLOR, ThemeBrushes.Text);
                Set(hwnd, DWMWA_BORDER_COLOR, ThemeBrushes.BorderStrong);
            }
            catch
            {
                // No DWM or an older Windows: the system frame colours stay.
            }
        }

        private static void Set(IntPtr hwnd, int attr, Color c)
        {
            // COLORREF is 0x00BBGGRR.
            int v = c.R | (c.G << 8) | (c.B << 16);
            DwmSetWindowAttribute(hwnd, attr, ref v, 4);
        }
    }
}
