using System;
using System.Collections.Generic;
using System.IO;
using Rendering;
using TelraNia;

namespace App.Redaction
{
    /// <summary>批量打印用裁剪的一份结果：Status 为 "ok"、"skip" 或 "fail"。</summary>
    internal sealed class BatchItem
    {
        public string Path = "";
        public string Status = "ok";
        public string Message;
    }

    internal sealed class BatchReport
    {
        public readonly List<BatchItem> Rows = new List<BatchItem>();

        public int Count(string status)
        {
            int n = 0;
            foreach (BatchItem r in Rows) if (r.Status == status) n++;
            return n;
        }
    }

    /// <summary>
    /// 批量打印用裁剪：目录里的每份 PDF 按同一种切法（左右 / 上下、切线位置、页范围）裁成新文件，
    /// 写在原件旁边（名字加「_打印用裁剪」，不覆盖已有文件）。原件的加密与权限位照样保留；
    /// 需要打开口令、带表单或带电子签名的文件跳过（批量不问口令、不做确认）。
    /// </summary>
    internal static class PdfBatchTrimmer
    {
        const string OutputSuffix = "_打印用裁剪";

        /// <summary>目录（不含子目录）里的 PDF，按文件名排序；以前批量裁出来的文件不算。</summary>
        public static List<string> ListSourceFiles(string dir)
        {
            List<string> files = new List<string>();
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*.pdf"))
                {
                    if (!f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                    string stem = System.IO.Path.GetFileNameWithoutExtension(f);
                    if (IsOutputName(stem)) continue;
                    files.Add(f);
                }
            }
            catch { }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        // "x_打印用裁剪", "x_打印用裁剪 (2)" and the localized suffix are outputs of an earlier run.
        static bool IsOutputName(string stem)
        {
            int paren = stem.LastIndexOf(" (", StringComparison.Ordinal);
            if (paren > 0 && stem.EndsWith(")", StringComparison.Ordinal)) stem = stem.Substring(0, paren);
            return stem.EndsWith(OutputSuffix, StringComparison.Ordinal)
                || stem.EndsWith(Localizer.T(OutputSuffix), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>逐份处理；每份做完调一次 onItem。isCancelled 在每份开始前检查，正在做的一份会做完。</summary>
        public static BatchReport RunBatch(string inputDir, List<string> files, int mode, double ratio, string range,
            Action<BatchItem> onItem, Func<bool> isCancelled)
        {
            BatchReport report = new BatchReport();
            if (files == null) return report;
            foreach (string file in files)
            {
                if (isCancelled != null && isCancelled()) break;
                BatchItem row;
                try { row = TrimOne(file, mode, ratio, range); }
                catch (Exception ex) { row = new BatchItem { Path = file, Status = "fail", Message = ex.Message }; }
                report.Rows.Add(row);
                if (onItem != null) onItem(row);
            }
            return report;
        }

        // One file runs as a split job of the batch runner, its output named beside the original;
        // a row the runner marks "Skipped:" is a skip.
        static BatchItem TrimOne(string file, int mode, double ratio, string range)
        {
            string target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file) ?? "",
                System.IO.Path.GetFileNameWithoutExtension(file) + Localizer.T(OutputSuffix) + ".pdf");
            JobResult r = JobRunner.RunJobs(new[] { new PdfJob { Op = BatchOperation.Split, InPath = file, OutPath = target,
                SplitMode = mode, CutRatio = ratio, Pages = range } }, null).Rows[0];
            return new BatchItem { Path = file, Message = r.Message,
                Status = r.Ok ? "ok" : r.Message.StartsWith("Skipped:", StringComparison.Ordinal) ? "skip" : "fail" };
        }

        public static string BuildSummary(BatchReport report)
        {
            if (report == null || report.Rows.Count == 0) return Localizer.T("目录里没有可处理的 PDF 文件。");
            return Localizer.Tf("共 {0} 份：成功 {1} 份，跳过 {2} 份，失败 {3} 份。", report.Rows.Count,
                report.Count("ok"), report.Count("skip"), report.Rows.Count - report.Count("ok") - report.Count("skip"));
        }
    }
}
