using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Licensing;
using TelraNia;

namespace Rendering
{
    /// <summary>
    /// 批处理命令行：<c>TelraNia.exe 作业文件.annojobs</c>。App.OnStartup 在任何窗口之前调用；
    /// 读作业文件（JobFile），逐个执行（JobRunner），把每个作业的结果行和汇总行打印到控制台，
    /// 返回退出码。批处理与 CLI 属于 Pro 功能（位 4）：没有激活时拒绝运行。
    /// </summary>
    internal static class CommandLine
    {
        public const int ExitOk = 0;
        /// <summary>作业跑完了，但至少一个没有成功（含被取消的）。</summary>
        public const int ExitJobsFailed = 1;
        /// <summary>参数不对，或作业文件本身不合格（JSON 错、键错、路径冲突……）。</summary>
        public const int ExitBadJobFile = 2;
        /// <summary>作业文件读不出来。</summary>
        public const int ExitUnreadable = 3;
        // 4: an exception escaped Run (App.OnStartup maps it), or pdfium could not be loaded.
        public const int ExitEngine = 4;
        /// <summary>当前授权不含批处理（Pro 位 4）。</summary>
        public const int ExitNotLicensed = 5;

        const int FeatureBatch = 4;

        /// <summary>有一个参数是作业文件（扩展名 <see cref="JobFile.Extension"/>）时走批处理，不开窗口。</summary>
        public static bool WantsBatchMode(string[] args)
        {
            return FindJobFiles(args).Count > 0;
        }

        static List<string> FindJobFiles(string[] args)
        {
            List<string> found = new List<string>();
            if (args == null) return found;
            foreach (string raw in args)
            {
                string t = Unquote(raw);
                if (t.EndsWith(JobFile.Extension, StringComparison.OrdinalIgnoreCase)) found.Add(t);
            }
            return found;
        }

        static string Unquote(string arg)
        {
            string t = (arg ?? "").Trim();
            if (t.Length >= 2 && ((t[0] == '"' && t[t.Length - 1] == '"') || (t[0] == '\'' && t[t.Length - 1] == '\'')))
                t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }

        public static int Run(string[] args)
        {
            AttachParentConsole();
            return Run(args, Console.Out);
        }

        internal static int Run(string[] args, TextWriter output)
        {
            List<string> jobFiles = FindJobFiles(args);
            if (jobFiles.Count != 1 || args.Length != 1)
            {
                output.WriteLine("Usage: TelraNia.exe <jobs" + JobFile.Extension + ">  (exactly one job file, no other arguments)");
                return ExitBadJobFile;
            }

            // The licence check comes before anything is read or written.
            if (!FeatureGate.IsLicensed(FeatureBatch))
            {
                // The console output is English, like JobRunner's lines; the text is the batch gate's
                // own "批处理是 Pro 功能（需要含该功能的激活码）".
                output.WriteLine("Batch processing is a Pro feature (it needs an activation code that includes it); nothing was run.");
                return ExitNotLicensed;
            }

            string path;
            string text;
            try
            {
                path = Path.GetFullPath(jobFiles[0]);
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                output.WriteLine("Could not read the job file " + jobFiles[0] + ": " + ex.Message);
                return ExitUnreadable;
            }

            List<PdfJob> jobs;
            try
            {
                jobs = JobFile.LoadJobs(text, Path.GetDirectoryName(path));
            }
            catch (BatchJobError ex)
            {
                output.WriteLine("Job file " + path + " is not valid: " + ex.Message);
                return ExitBadJobFile;
            }
            catch (JsonCodec.FormatErr ex)
            {
                output.WriteLine("Job file " + path + " is not valid: " + ex.Message);
                return ExitBadJobFile;
            }

            // App.OnStartup initialises pdfium only after the batch branch.
            try
            {
                PdfNativeApi.FPDF_InitLibrary();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is BadImageFormatException || ex is EntryPointNotFoundException)
            {
                output.WriteLine("Could not load pdfium (x64\\pdfium.dll beside TelraNia.exe): " + ex.Message);
                return ExitEngine;
            }
            bool cancelled = false;
            ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; cancelled = true; };
            Console.CancelKeyPress += onCancel;
            try
            {
                output.WriteLine("Running " + jobs.Count + " job(s) from " + path);
                JobBatch batch = JobRunner.RunJobs(jobs, line => output.WriteLine(line), () => cancelled);
                return batch.AllOk ? ExitOk : ExitJobsFailed;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                output.Flush();
                PdfNativeApi.FPDF_DestroyLibrary();
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int processId);

        // A WinExe has no console of its own; lines go to the console it was started from.
        static void AttachParentConsole()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                if (AttachConsole(-1))
                {
                    StreamWriter w = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                    Console.SetOut(w);
                }
            }
            catch { }
        }
    }
}
