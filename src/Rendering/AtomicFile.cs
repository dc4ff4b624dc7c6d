/*
 * Writes files through a sibling temp file named as the target plus .tmp~ plus this process's id,
 * then flushes it and swaps it over the target, so the target is never left half written.
 * WriteAtomic runs the caller's writer, FlushToDisk and ReplaceFile in that order and deletes the
 * temp on failure. The pid in the name lets TryDeleteTemp touch only this process's temps, and
 * lets CleanupOrphans remove temps whose owning process is gone.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Rendering
{
    /// <summary>
    /// 落盘原子写与临时档维护。
    /// </summary>
    internal static class AtomicFile
    {
        /// <summary>
        /// 临时档带统一后缀。清扫只认带此后缀的文件，绝不盲删。
        /// </summary>
        public const string TmpInfix = ".tmp~";

        private static readonly int _selfPid = Process.GetCurrentProcess().Id;

        public static int SelfPid
        {
            get { return _selfPid; }
        }

        /// <summary>
        /// 构造同目录临时档路径。路径中带宿主 PID，便于识别无主临时档。
        /// </summary>
        public static string TempPathFor(string target)
        {
            return TempPathFor(target, _selfPid);
        }

        public static string TempPathFor(string target, int pid)
        {
            if (string.IsNullOrEmpty(target)) throw new ArgumentException("目标路径为空", "target");
            if (pid <= 0) throw new ArgumentOutOfRangeException("pid");
            // Example: target C:\data\a.json with pid 1234 gives C:\data\a.json.tmp~1234, in the
            // same folder as the target so the final swap is a rename there.
            return target + TmpInfix + pid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 判断给定路径是否为本进程的临时档。
        /// </summary>
        public static bool IsTempPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Only the exact suffix for this process matches, so a temp file belonging to another
            // running process is reported as not ours.
            return path.EndsWith(TmpInfix + _selfPid.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// 将临时档搬到目标上，覆写已有目标。
        /// </summary>
        public static void ReplaceFile(string tmpPath, string target)
        {
            // File.Replace needs an existing destination, so the first write of a target falls
            // back to File.Move; the null argument keeps no backup copy.
            if (File.Exists(target))
                File.Replace(tmpPath, target, null);
            else
                File.Move(tmpPath, target);
        }

        /// <summary>
        /// 删除本进程的临时档，不抛异常。不是本进程临时档的路径不动，视为成功。
        /// </summary>
        public static bool TryDeleteTemp(string path)
        {
            // Paths that are not this process's temps, including null, count as success and are
            // never deleted here.
            if (!IsTempPath(path)) return true;
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 判断某文件名形似本助手临时档、且宿主 PID 已不存在（即无主临时档）。
        /// </summary>
        public static bool IsOrphanedTemp(string path, out int ownerPid)
        {
            ownerPid = 0;
            if (string.IsNullOrEmpty(path)) return false;
            string name;
            try { name = Path.GetFileName(path); }
            catch { return false; }
            // LastIndexOf takes the final infix; i <= 0 also rejects names that begin with the
            // infix and have no target part.
            int i = name.LastIndexOf(TmpInfix, StringComparison.Ordinal);
            if (i <= 0) return false;
            string pid = name.Substring(i + TmpInfix.Length);
            if (pid.Length == 0 || pid.Length > 10) return false;
            foreach (char ch in pid) if (ch < '0' || ch > '9') return false;
            if (!int.TryParse(pid, NumberStyles.None, CultureInfo.InvariantCulture, out ownerPid)) return false;
            if (ownerPid <= 0 || ownerPid == _selfPid) return false;
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as orphaned; a process that exists but has exited also reaches true. Any
                // other failure keeps the file, and so does an unrelated live process now using
                // the same id.
                using (var p = Process.GetProcessById(ownerPid))
                {
                    if (!p.HasExited) return false;
                }
            }
            catch (ArgumentException) { /* 进程已不存在：无主临时档 */ }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// 清除某目录下宿主进程已不存在的临时档。
        /// </summary>
        public static void CleanupOrphans(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            string[] all;
            try
            {
                if (!Directory.Exists(dir)) return;
                all = Directory.GetFiles(dir, "*" + TmpInfix + "*");
            }
            catch { return; }
            foreach (var f in all)
            {
                int pid;
                if (IsOrphanedTemp(f, out pid))
                {
                    try { File.Delete(f); } catch { /* 删不动，算了 */ }
                }
            }
        }

        /// <summary>
        /// 「写到临时档 → 刷盘 → 改名替位」一条龙。
        /// </summary>
        public static void WriteAtomic(string target, Action<string> writer)
        {
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = TempPathFor(target);
            try
            {
                // The writer gets the temp path, not the target, and must close its handle before
                // returning, because FlushToDisk reopens the file with only read sharing.
                writer(tmp);
                FlushToDisk(tmp);
                ReplaceFile(tmp, target);
            }
            catch
            {
                TryDeleteTemp(tmp);
                throw;
            }
        }

        /// <summary>
        /// 将临时档刷盘。
        /// </summary>
        internal static void FlushToDisk(string path)
        {
            // FileMode.Open requires the file to exist already; Flush(true) pushes buffered data
            // to the device before the rename makes the file visible.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
                fs.Flush(true);
        }
    }
}
