using System;
using System.Collections.Generic;
using System.IO;
using PdfTools;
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

        static BatchItem TrimOne(string file, int mode, double ratio, string range)
        {
            BatchItem row = new BatchItem { Path = file };
            byte[] bytes = File.ReadAllBytes(file);

            PdfSecurityReader security;
            string securityError;
            PdfSecurityPlan protection = PdfSecurityReader.PlanFromSource(bytes, out security, out securityError);
            if (securityError != null)
                return Skip(row, security != null && security.NeedsPasswordToOpen
                    ? Localizer.T("这份 PDF 是加密的，需要先输入打开口令才能裁剪。")
                    : Localizer.T("无法保留源文件的权限位"));

            SplitResult plan = PdfSplitter.BuildSplitPlan(bytes, mode, ratio, range, null);
            if (plan.Error == PdfSplitter.ErrEncrypted || plan.Error == PdfSplitter.ErrAcroForm)
                return Skip(row, ErrorText(plan.Error));
            if (plan.Error != null) return Fail(row, ErrorText(plan.Error));
            if (plan.Signed)
                return Skip(row, Localizer.T("这份 PDF 带电子签名；批量不做确认，原件与签名都不动。"));

            ExportResult res = PdfSplitter.ExecuteSplit(bytes, plan, null, protection);
            if (res.Error != null || res.Bytes == null)
                return Fail(row, ErrorText(res.Error) + (string.IsNullOrEmpty(res.ErrorDetail) ? "" : "  " + Localizer.Key(res.ErrorDetail)));

            string dir = System.IO.Path.GetDirectoryName(file) ?? "";
            string stem = System.IO.Path.GetFileNameWithoutExtension(file);
            string target = PdfSplitter.GetAvailableFilePath(System.IO.Path.Combine(dir, stem + Localizer.T(OutputSuffix) + ".pdf"));
            if (File.Exists(target))
                return Fail(row, Localizer.T("同名文件太多，找不到可用的输出名；没有写出。"));
            AtomicFile.WriteAtomic(target, tmp => File.WriteAllBytes(tmp, res.Bytes));
            row.Message = Localizer.Tf("{0}（共 {1} 页，其中 {2} 页各切成 2 格）", System.IO.Path.GetFileName(target), res.OutputPageCount, res.SplitPageCount)
                + (string.IsNullOrEmpty(res.MigrationNote) ? "" : " " + res.MigrationNote)
                + (security != null && security.IsEncrypted ? " " + PdfSecurityReader.Aes256DowngradeWarning(security) : "");
            row.Message = row.Message.TrimEnd();
            return row;
        }

        static BatchItem Skip(BatchItem row, string why) { row.Status = "skip"; row.Message = why; return row; }

        static BatchItem Fail(BatchItem row, string why) { row.Status = "fail"; row.Message = why; return row; }

        // The same wording as the single-file crop window.
        static string ErrorText(string code)
        {
            if (code == PdfSplitter.ErrAcroForm) return Localizer.T("这份 PDF 含表单字段（/AcroForm），无法安全按页框裁开。请先用别的工具处理表单后再裁剪。");
            if (code == PdfSplitter.ErrEncrypted) return Localizer.T("这份 PDF 是加密的，需要先输入打开口令才能裁剪。");
            if (code == PdfSplitter.ErrRange) return Localizer.T("页码范围写得不对（写法例如 1-3,5）。");
            if (code == PdfSplitter.ErrEmptyRange) return Localizer.T("这个范围里没有一页落在这份文件里。");
            if (code == PdfSplitter.ErrTooSmall) return Localizer.T("页面太小，无法按这个位置切开。");
            if (code == PdfSplitter.ErrProtect) return Localizer.T("导出件没有保住源文件的加密与权限位，本次没有写出文件。");
            return Localizer.T("这份 PDF 打不开或已损坏，没法裁剪。");
        }

        public static string BuildSummary(BatchReport report)
        {
            if (report == null || report.Rows.Count == 0) return Localizer.T("目录里没有可处理的 PDF 文件。");
            return Localizer.Tf("共 {0} 份：成功 {1} 份，跳过 {2} 份，失败 {3} 份。", report.Rows.Count,
                report.Count("ok"), report.Count("skip"), report.Rows.Count - report.Count("ok") - report.Count("skip"));
        }
    }
}
