/*
 * Asks the Desktop Window Manager to draw rounded corners on a window by setting its
 * corner-preference attribute through a P/Invoke into dwmapi.dll. Round returns early when the
 * window has no native handle yet, and it swallows any exception, so a system without the
 * attribute keeps square corners.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelraNia.Ui
{
    internal static class DwmCorner
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// 让一个无边框（WindowChrome）窗口在 Windows 11 上拥有像样的圆角。
        /// 需要在句柄创建之后调用（Loaded 之后即可）。
        /// </summary>
        public static void Round(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;
                int pref = DWMWCP_ROUND;
                // The size argument is 4 because the value passed by reference is a 32-bit int.
                // The returned HRESULT is not checked.
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4);
            }
            catch
            {
                // Windows 10 / 无 DWM：忽略，直角也不影响功能
            }
        }
    }
}
