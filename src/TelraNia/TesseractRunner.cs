using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// 离线扩展包（Tesseract）识别一张位图：位图写成临时 PNG，运行 OcrHost.TesseractExe（语言包在
    /// TessDataDir，输出用 tessdata\configs\tsv），再把 TSV 读成 OcrPageText（词与位置、按行拼好的文字）。
    /// </summary>
    public static class TesseractRunner
    {
        /// <summary>一次识别最多等这么久，超时就结束进程。</summary>
        public const int TimeoutMs = 180000;

        // Windows: STATUS_DLL_NOT_FOUND as a process exit code.
        const int ExitDllNotFound = unchecked((int)0xC0000135);

        public static bool TryRecognizeCancellable(BitmapSource bmp, CancellationToken ct,
            out OcrPageText res, out string error, out bool cancelled)
        {
            res = null;
            error = null;
            cancelled = false;
            if (bmp == null) { error = Localizer.T("没有可识别的图像"); return false; }
            string exe = OcrHost.TesseractExe;
            if (!File.Exists(exe)) { error = OcrHost.GetMissingMessage(); return false; }
            string lang = OcrHost.BuildLanguageArg(OcrHost.ListLanguages());
            if (lang.Length == 0) { error = OcrHost.GetMissingMessage(); return false; }

            string work = Path.Combine(Path.GetTempPath(), "TelraNia-ocr-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string input = Path.Combine(work, "page.png");
                string outBase = Path.Combine(work, "page");
                using (FileStream fs = File.Create(input))
                {
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    enc.Save(fs);
                }
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add(input);
                psi.ArgumentList.Add(outBase);
                psi.ArgumentList.Add("--tessdata-dir");
                psi.ArgumentList.Add(OcrHost.TessDataDir);
                psi.ArgumentList.Add("-l");
                psi.ArgumentList.Add(lang);
                psi.ArgumentList.Add("--psm");
                psi.ArgumentList.Add("3");
                psi.ArgumentList.Add(OcrHost.TsvConfig);
                int exit;
                string stderr;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) { error = Localizer.T("离线扩展包没能启动"); return false; }
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    Stopwatch sw = Stopwatch.StartNew();
                    while (!p.WaitForExit(100))
                    {
                        if (ct.IsCancellationRequested || sw.ElapsedMilliseconds > TimeoutMs)
                        {
                            try { p.Kill(true); } catch { }
                            try { p.WaitForExit(2000); } catch { }
                            if (ct.IsCancellationRequested) { cancelled = true; error = Localizer.T("已取消"); }
                            else error = Localizer.T("离线扩展包识别超时");
                            return false;
                        }
                    }
                    exit = p.ExitCode;
                    try { stderr = errTask.GetAwaiter().GetResult(); } catch { stderr = ""; }
                    try { outTask.GetAwaiter().GetResult(); } catch { }
                }
                string tsvPath = outBase + ".tsv";
                if (exit == ExitDllNotFound)
                {
                    OcrHost.MarkDllMissing();
                    error = Localizer.T("离线扩展包缺少运行库（tesseract.exe 旁边的 DLL 不全）");
                    return false;
                }
                if (exit != 0 || !File.Exists(tsvPath))
                {
                    string first = FirstLine(stderr);
                    error = Localizer.Tf("离线扩展包识别失败（退出码 {0}）", exit) + (first.Length > 0 ? "：" + first : "");
                    return false;
                }
                res = ParseTsv(File.ReadAllText(tsvPath, Encoding.UTF8));
                return true;
            }
            catch (Exception ex)
            {
                error = Localizer.T("离线扩展包识别失败：") + ex.Message;
                return false;
            }
            finally
            {
                try { Directory.Delete(work, true); } catch { }
            }
        }

        static string FirstLine(string text)
        {
            foreach (string line in (text ?? "").Split('\n'))
                if (line.Trim().Length > 0) return line.Trim();
            return "";
        }

        /// <summary>TSV 的一个词（level 5 行）：所在块 / 段 / 行号、像素框、文字。</summary>
        internal sealed class TsvWord
        {
            public int Block, Paragraph, Line;
            public int Left, Top, Width, Height;
            public string Text;
        }

        /// <summary>
        /// 读出 TSV 里的词（level 5、文字非空、置信度不为 -1）；表头和读不懂的行跳过。
        /// 列：level page_num block_num par_num line_num word_num left top width height conf text。
        /// </summary>
        internal static List<TsvWord> ReadTsvWords(string tsv)
        {
            List<TsvWord> words = new List<TsvWord>();
            if (string.IsNullOrEmpty(tsv)) return words;
            foreach (string raw in tsv.Split('\n'))
            {
                string row = raw.TrimEnd('\r');
                string[] c = row.Split('\t');
                if (c.Length < 12) continue;
                int level;
                if (!int.TryParse(c[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out level) || level != 5) continue;
                double conf;
                if (!double.TryParse(c[10], NumberStyles.Float, CultureInfo.InvariantCulture, out conf) || conf < 0) continue;
                string text = string.Join("\t", c, 11, c.Length - 11).Trim();
                if (text.Length == 0) continue;
                TsvWord w = new TsvWord { Text = text };
                if (!int.TryParse(c[2], out w.Block) || !int.TryParse(c[3], out w.Paragraph) || !int.TryParse(c[4], out w.Line)
                    || !int.TryParse(c[6], out w.Left) || !int.TryParse(c[7], out w.Top)
                    || !int.TryParse(c[8], out w.Width) || !int.TryParse(c[9], out w.Height)) continue;
                words.Add(w);
            }
            return words;
        }

        /// <summary>
        /// 按 (块, 段, 行) 把词拼成行，行之间换行。两个词之间只在两边都是西文字母或数字时加空格，
        /// 中文逐字输出的词就直接连起来。
        /// </summary>
        internal static string JoinLines(List<TsvWord> words, out int lineCount)
        {
            lineCount = 0;
            StringBuilder sb = new StringBuilder();
            TsvWord prev = null;
            foreach (TsvWord w in words)
            {
                bool newLine = prev == null || w.Block != prev.Block || w.Paragraph != prev.Paragraph || w.Line != prev.Line;
                if (newLine)
                {
                    if (prev != null) sb.Append('\n');
                    lineCount++;
                }
                else if (NeedsSpace(prev.Text[prev.Text.Length - 1], w.Text[0]))
                    sb.Append(' ');
                sb.Append(w.Text);
                prev = w;
            }
            return sb.ToString();
        }

        // Latin words are separated by a space; CJK text (one word per character) is not.
        static bool NeedsSpace(char a, char b)
        {
            return a < 0x2E80 && b < 0x2E80 && !char.IsWhiteSpace(a) && !char.IsWhiteSpace(b);
        }

        /// <summary>TSV → OcrPageText：词带像素框（位图坐标），文字按行拼好。</summary>
        internal static OcrPageText ParseTsv(string tsv)
        {
            List<TsvWord> words = ReadTsvWords(tsv);
            OcrPageText page = new OcrPageText { Engine = "Tesseract" };
            int lines;
            page.Text = JoinLines(words, out lines);
            page.Lines = lines;
            foreach (TsvWord w in words)
                page.Words.Add(new OcrWord { Text = w.Text, Box = new Rect(w.Left, w.Top, Math.Max(0, w.Width), Math.Max(0, w.Height)) });
            return page;
        }
    }
}
