using System;
using System.Diagnostics;
using System.IO;

namespace TelraNia
{
    /// <summary>
    /// 渲染诊断日志：环境变量 ANNO_TRACE=1 时打开（进程启动时读一次），每行追加到临时目录的 anno_trace.log。
    /// 写失败一律吞掉，不打断渲染。
    /// </summary>
    internal static class TraceLog
    {
        public static readonly bool Enabled = Environment.GetEnvironmentVariable("ANNO_TRACE") == "1";
        private const string LogName = "anno_trace.log";
        private static readonly object Gate = new object();
        private static long _lastMemoryTicks;

        public static void Log(string text)
        {
            if (!Enabled) return;
            try
            {
                lock (Gate)
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), LogName),
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + text + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>托管堆与进程工作集（MB）。</summary>
        public static string DescribeMemory()
        {
            long managed = GC.GetTotalMemory(false) / (1024 * 1024);
            long ws = 0;
            try { using (var p = Process.GetCurrentProcess()) ws = p.WorkingSet64 / (1024 * 1024); } catch { }
            return "mem managed=" + managed + "MB ws=" + ws + "MB";
        }

        /// <summary>同 DescribeMemory，但一秒内最多给一次（其余回空串），供频繁的日志行用。</summary>
        public static string DescribeMemoryThrottled()
        {
            long now = Stopwatch.GetTimestamp();
            if (now - _lastMemoryTicks < Stopwatch.Frequency) return "";
            _lastMemoryTicks = now;
            return "  " + DescribeMemory();
        }
    }
}
