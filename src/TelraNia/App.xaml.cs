using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// Application entry point. Adds the x64 folder next to the executable to the
    /// Windows DLL search path via SetDllDirectory so the bundled pdfium.dll is found,
    /// then initializes pdfium and installs the global exception logging.
    /// </summary>
    public partial class App : Application
    {
        private bool _pdfiumInitialized;
        private bool _showingError; // prevents the error dialog from cascading recursively

        internal string StartupFilePath;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        /// <summary>
        /// The handlers are attached first so that startup failures are logged too. The DLL
        /// directory has to be set before the first call into pdfium, because the native library is
        /// loaded on that call. It is also set before the batch branch, so batch runs use the same
        /// lookup.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Global unhandled-exception handlers: write full Exception.ToString() (including stack traces) to error.log,
            // and show the real exception type/message to the user in a dialog.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // Code page 936 (DXF text, GBK exports) is served by the code-pages provider, which
            // .NET does not register by itself; this also covers the batch path below.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Place this fork's private pdfium next to TelraNia.exe. Setting the
            // DLL directory here is deterministic; ordinary App Paths is not.
            var exeLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var exeDir = !string.IsNullOrEmpty(exeLocation)
                ? System.IO.Path.GetDirectoryName(exeLocation) ?? AppDomain.CurrentDomain.BaseDirectory
                : AppDomain.CurrentDomain.BaseDirectory;
            var localPdfDir = System.IO.Path.Combine(exeDir, "x64");
            // Without an x64 folder the search path is left as is, and the default Windows lookup
            // decides which pdfium.dll is loaded.
            if (System.IO.Directory.Exists(localPdfDir))
            {
                SetDllDirectory(localPdfDir);
            }

            // Batch mode ends the process with the command-line exit code before pdfium is
            // initialised here and before any window exists. An exception from the run is logged
            // and reported as code 4.
            if (Rendering.CommandLine.WantsBatchMode(e.Args))
            {
                int cliCode;
                try { cliCode = Rendering.CommandLine.Run(e.Args); }
                catch (Exception ex) { TryWriteErrorLog(ex); cliCode = 4; }
                System.Environment.Exit(cliCode);
                return;
            }

            // Pick up the PDF path passed by file-association / drag-to-exe.
            StartupFilePath = global::App.Redaction.CommandLineFiles.FirstSupportedPath(e.Args);

            // Only a missing or wrong-architecture DLL is handled here. Any other exception goes
            // to the unhandled-exception handlers.
            try
            {
                PdfNativeApi.FPDF_InitLibrary();
                // Set only after a successful init, so OnExit never tears down a library that was
                // not initialised.
                _pdfiumInitialized = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is BadImageFormatException)
            {
                MessageBox.Show(
                    Localizer.T("未能加载内置的 pdfium.dll（64 位）。") + "\n\n" +
                    Localizer.T("可能原因：") + "\n" +
                    Localizer.T("① 安全软件拦截了程序把它释放到临时目录（%TEMP%\\Costura）；") + "\n" +
                    Localizer.T("② 当前系统不是 64 位 Windows；") + "\n" +
                    Localizer.T("③ 临时目录不可写。") + "\n\n" +
                    Localizer.T("详细信息：") + ex.Message,
                    Localizer.T("启动失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here skips the version log and base.OnStartup.
                Shutdown();
                return;
            }

            LogPdfiumDllVersion();
            base.OnStartup(e);
        }

        // pdfium.dll FileVersion, written into error.log on every launch
        // (and thus included by the bug report). fork private
        // behaviour depends on a specific build - if a bug report arrives
        // without this line, re-verify the SHA256 against
        // third-party/licenses/README.md first.
        private static string FindLoadedPdfiumPath()
        {
            try
            {
                // GetModuleHandle only finds a module already loaded in this process, so this path
                // is the DLL actually in use.
                IntPtr pdfiumModule = GetModuleHandle("pdfium.dll");
                if (pdfiumModule != IntPtr.Zero)
                {
                    StringBuilder loadedPath = new StringBuilder(1024);
                    uint len = GetModuleFileName(pdfiumModule, loadedPath, loadedPath.Capacity);
                    // A return equal to the buffer size means the path was truncated, so only
                    // shorter results are used.
                    if (len > 0 && len < loadedPath.Capacity)
                    {
                        return loadedPath.ToString(0, (int)len);
                    }
                }
            }
            catch
            {
                // Probe only.
            }

            // Fallback when the module is not loaded or its path could not be read. This looks on
            // disk in the same order as the search path set at startup: the x64 folder first, then
            // the executable's folder.
            try
            {
                var exeLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var exeDir = !string.IsNullOrEmpty(exeLocation)
                    ? System.IO.Path.GetDirectoryName(exeLocation) ?? AppDomain.CurrentDomain.BaseDirectory
                    : AppDomain.CurrentDomain.BaseDirectory;
                var localPdfium = System.IO.Path.Combine(exeDir, "x64", "pdfium.dll");
                if (System.IO.File.Exists(localPdfium)) return localPdfium;
                localPdfium = System.IO.Path.Combine(exeDir, "pdfium.dll");
                if (System.IO.File.Exists(localPdfium)) return localPdfium;
            }
            catch
            {
                // Probe only.
            }

            return null;
        }

        private static void LogPdfiumDllVersion()
        {
            try
            {
                string path = FindLoadedPdfiumPath();
                string where = path != null ? Localizer.Tf("（{0}）", path) : "";
                string version = null;
                string product = null;
                if (path != null)
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    if (!string.IsNullOrEmpty(info.FileVersion)) version = info.FileVersion;
                    if (!string.IsNullOrEmpty(info.ProductVersion)) product = info.ProductVersion;
                }
                // A missing version resource is logged as a warning, so a log without a version
                // line stands out.
                if (version == null && product == null)
                {
                    TryWriteLogLine("警告：读不到 pdfium.dll 的版本信息" + where +
                        "——fork 私有功能依赖特定构建，请按 third-party/licenses/README.md 复验 SHA256。");
                }
                else
                {
                    TryWriteLogLine("pdfium FileVersion=" + (version ?? "(空)") +
                        " ProductVersion=" + (product ?? "(空)") + where);
                }
            }
            catch
            {
                // Logging must never block startup.
            }
        }

        /// <summary>
        /// Append a single line to %APPDATA%\TelraNia\error.log. Same size rule
        /// as the exception path (the file is deleted once it exceeds 1 MB).
        /// Returns the log file path, or null when the write fails.
        /// </summary>
        internal static string TryWriteLogLine(string line)
        {
            try
            {
                var appData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TelraNia");
                Directory.CreateDirectory(appData);
                var logPath = System.IO.Path.Combine(appData, "error.log");
                var info = new FileInfo(logPath);
                // Above 1,048,576 bytes (1024 * 1024) the whole log is deleted, not rotated. The
                // check runs before appending, so the file can exceed the limit by one entry.
                if (info.Exists && info.Length > 1024 * 1024)
                {
                    info.Delete();
                }
                File.AppendAllText(logPath,
                    "[" + NowStamp() + "] " + line + System.Environment.NewLine);
                return logPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Invariant culture keeps the stamp format fixed whatever the user's locale. zzz writes
        /// the offset including minutes, e.g. +05:45.
        /// </summary>
        private static string NowStamp()
        {
            // 本地时间 + UTC 偏移（含分钟：某些地区是 +5:45）。
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Mark as handled so one UI-thread exception doesn't kill the whole app.
            e.Handled = true;
            // Logged before the re-entry check, so repeated exceptions are still recorded while a
            // dialog is open.
            string logPath = TryWriteErrorLog(e.Exception);

            // Avoid popping up dozens of dialogs in a tight loop if the same exception repeats.
            if (_showingError)
            {
                return;
            }
            // The message box pumps messages, so another dispatcher exception can arrive while it
            // is shown. That one is only logged.
            _showingError = true;
            try
            {
                var choice = MessageBox.Show(
                    Localizer.T("程序遇到未处理的错误：") + "\n\n" + e.Exception.Message +
                    (logPath != null ? "\n\n" + Localizer.T("详细信息已记录到：") + "\n" + logPath : "") +
                    "\n\n" + Localizer.T("点击\"是\"尝试继续运行（强烈建议立即保存当前文件后重启程序）；点击\"否\"直接退出程序。"),
                    Localizer.T("发生错误"), MessageBoxButton.YesNo, MessageBoxImage.Error);

                // Choosing Yes keeps running, with the exception already marked handled.
                if (choice == MessageBoxResult.No)
                {
                    Shutdown();
                }
            }
            finally
            {
                _showingError = false;
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // 后台线程 / 非 UI 线程上的未处理异常，走到这里时 CLR 已把进程标记为即将终止：
            // 没法继续运行，只能把详细信息落盘并弹错误框，给用户一个机会看到具体异常类型/消息。
            Exception ex = e.ExceptionObject as Exception;
            // A thrown object that is not an Exception is neither logged nor shown.
            if (ex == null) return;
            string logPath = TryWriteErrorLog(ex);

            if (_showingError) return;
            _showingError = true;
            try
            {
                MessageBox.Show(
                    Localizer.T("后台线程遇到未处理的错误，程序即将终止。") + "\n\n" + ex.Message +
                    (logPath != null ? "\n\n" + Localizer.T("详细信息已记录到：") + "\n" + logPath : "") +
                    "\n\n" + Localizer.T("如果当前文档还有未保存的修改，请重新打开程序后重试该操作。"),
                    Localizer.T("发生错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // 进程随后本来就会终止，弹框失败也无所谓。
            }
            finally
            {
                _showingError = false;
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // 只记日志：弹窗会在任意后台线程挑时机打断用户，反而更糟；效果等同已经处理完。
            TryWriteErrorLog(e.Exception);
            // Marking it observed keeps it from being escalated when unobserved-task escalation is
            // enabled in configuration.
            e.SetObserved();
        }

        /// <summary>把异常详情写到 %APPDATA%\TelraNia\error.log。即使日志目录不可写也不抛异常。</summary>
        private static string TryWriteErrorLog(Exception ex)
        {
            try
            {
                string appData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TelraNia");
                Directory.CreateDirectory(appData);
                string logPath = System.IO.Path.Combine(appData, "error.log");
                // Size guard: delete the file once it exceeds 1 MB.
                var info = new FileInfo(logPath);
                if (info.Exists && info.Length > 1024 * 1024)
                {
                    info.Delete();
                }
                // ex.ToString() includes inner exceptions and stack traces. The blank line
                // separates entries.
                File.AppendAllText(logPath, "[" + NowStamp() + "] " + ex + System.Environment.NewLine + System.Environment.NewLine);
                return logPath;
            }
            catch
            {
                return null;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Only a library that was initialised is torn down, and any failure during exit is
            // ignored.
            if (_pdfiumInitialized)
            {
                try { PdfNativeApi.FPDF_DestroyLibrary(); } catch { }
            }
            base.OnExit(e);
        }
    }
}
