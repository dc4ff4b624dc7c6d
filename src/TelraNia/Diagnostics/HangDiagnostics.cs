using System.Diagnostics;
using System.Threading.Tasks;

namespace TelraNia.Diagnostics
{
    /// <summary>
    /// Times awaited I/O on the UI path and writes a line to error.log for any that takes long
    /// enough to make the window look hung, so a slow disk or network share shows up in a report.
    /// </summary>
    public static class HangDiagnostics
    {
        /// <summary>Waits longer than this are reported.</summary>
        public const int SlowMs = 2000;

        /// <summary>Awaits <paramref name="task"/> and reports it when it was slow; the result and any exception pass through.</summary>
        public static async Task<T> Ioa<T>(string operation, Task<T> task)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return await task;
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds >= SlowMs)
                    App.TryWriteLogLine("慢 I/O：" + operation + " 用了 " + sw.ElapsedMilliseconds + " ms");
            }
        }
    }
}
