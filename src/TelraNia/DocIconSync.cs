using System;
using System.Runtime.InteropServices;

namespace TelraNia
{
    /// <summary>
    /// Keeps the icons of documents opened with this program current: tells the shell once per
    /// start that file associations may have changed, so Explorer redraws document icons from the
    /// program as it is now installed. Runs on a background thread; failures are ignored.
    /// </summary>
    internal static class DocIconSync
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        public static void Ping()
        {
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
            catch { /* not on Windows, or no shell: icons are left as they are */ }
        }
    }
}
