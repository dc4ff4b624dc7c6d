/*
 * Runs the built-in Windows OCR engine over a WPF bitmap and returns the recognized text, with
 * word boxes in the bitmap's own pixel coordinates. TryRecognizePageCancellable picks an engine
 * and shrinks the image if it exceeds the engine's maximum dimension. It then converts the image
 * to BGRA bytes, starts recognition and polls the async operation on the calling thread until it
 * completes, is cancelled or runs out of polls. Word rectangles are scaled back by the shrink
 * ratio. COM wrappers are released in a finally block, and the first call registers a one-time
 * garbage-collection sweep at application and process exit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Imaging;
using TelraNia;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Licensing
{
    /// <summary>
    /// Windows 内置 OCR 引擎（Windows.Media.Ocr），完全离线。
    /// 把一页图像识别成"文本 + 每个词的坐标"。
    /// 引擎优先用用户配置语言（TryCreateFromUserProfileLanguages），不行则逐个试可用识别语言；都没有则返回失败。
    /// RecognizeAsync 返回的 IAsyncOperation 不用 await，直接轮询 Status 等完成。
    /// </summary>
    internal static class SystemOcr
    {
        /// <summary>系统 OCR 有没有可用的识别语言。</summary>
        public static bool IsOcrAvailable()
        {
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; } catch { return false; }
        }

        /// <summary>系统 OCR 引擎是否可用（MaxImageDimension 非 0）。</summary>
        public static bool IsOcrSupported()
        {
            // Unlike IsOcrAvailable, this has no try/catch, so an exception from the property
            // reaches the caller.
            return OcrEngine.MaxImageDimension != 0;
        }

        /// <summary>系统 OCR 的可用识别语言（LanguageTag，逗号连接；出错返回空串）。</summary>
        public static string GetAvailableLanguageTags()
        {
            try
            {
                var langs = new System.Collections.Generic.List<string>();
                foreach (var l in OcrEngine.AvailableRecognizerLanguages)
                    langs.Add(l.LanguageTag);
                return string.Join(",", langs);
            }
            catch { return ""; }
        }

        /// <summary>OCR 进度：等引擎完成的轮询间隔（毫秒）。</summary>
        private const int OcrPollIntervalMs = 5;
        /// <summary>OCR 进度超时护栏：小图用基础次数；大图按像素放宽。</summary>
        private const long OcrAreaTier1Pixels = 25000000;
        private const long OcrAreaTier2Pixels = 64000000;
        private const int OcrPollsBase = 6000;
        private const int OcrPollsTier2 = 12000;
        private const int OcrPollsCap = 18000;
        /// <summary>
        /// Sets the poll budget by pixel area. Up to 25,000,000 pixels gets 6000 polls, a nominal
        /// 30 s at 5 ms each; up to 64,000,000 gets 12000; anything larger gets 18000.
        /// </summary>
        private static int OcrPollsMaxFor(long area)
        {
            if (area <= OcrAreaTier1Pixels) return OcrPollsBase;
            if (area <= OcrAreaTier2Pixels) return OcrPollsTier2;
            return OcrPollsCap;
        }

        /// <summary>退出时做一次 GC 回收的钩子是否已挂上（进程内只挂一次）。</summary>
        private static int _exitSweepHooked;

        /// <summary>优先用"用户配置语言"建引擎；不行则逐个试 AvailableRecognizerLanguages。</summary>
        private static OcrEngine BestEngine()
        {
            try
            {
                // Covers the case where the user's profile languages yield no engine: null falls
                // through to the per-language loop, and the catch covers exceptions.
                OcrEngine eng = OcrEngine.TryCreateFromUserProfileLanguages();
                if (eng != null) return eng;
            }
            catch { }
            try
            {
                // Falls back to the first available language, in enumeration order, that yields an
                // engine.
                foreach (Language l in OcrEngine.AvailableRecognizerLanguages)
                    try { OcrEngine eng = OcrEngine.TryCreateFromLanguage(l); if (eng != null) return eng; }
                    catch { }
            }
            catch { }
            return null;
        }

        /// <summary>对一页图像跑 Windows OCR。把图缩到引擎上限，把引擎返回的词坐标换算回原始图像像素坐标。</summary>
        public static bool TryRecognizePage(System.Windows.Media.Imaging.BitmapSource source, out OcrPageText text, out string error)
        {
            bool cancelled;
            return TryRecognizePageCancellable(source, CancellationToken.None, out text, out error, out cancelled);
        }

        /// <summary>同 <see cref="TryRecognizePage"/>，可取消。
        /// <para>轮询 RecognizeAsync 返回的 IAsyncOperation 的 Status，总轮询次数有上限防死等。</para>
        /// <para>用 BitmapSource.CopyPixels 拿 32bpp BGRA 字节，经 CryptographicBuffer.CreateFromByteArray 建 SoftwareBitmap。</para></summary>
        public static bool TryRecognizePageCancellable(System.Windows.Media.Imaging.BitmapSource source, CancellationToken ct, out OcrPageText text, out string error, out bool cancelled)
        {
            text = null; error = null; cancelled = false;
            // Called before any other work, so even a first call that fails installs the exit
            // sweep.
            HookExitSweep();
            OcrEngine engine = null;
            IAsyncOperation<OcrResult> op = null;
            OcrResult result = null;
            IBuffer buf = null;
            try
            {
                engine = BestEngine();
                if (engine == null) { error = Localizer.T("系统 OCR 没有可用的识别语言（请在 Windows 设置里添加语言包）"); return false; }

                // 把图规范化到引擎支持的上限内，保留比例，再取 BGRA 字节
                double maxEdge = 10000.0;
                // The engine's limit is floored at 256; the 10000 default is kept only if reading
                // the property throws.
                try { maxEdge = Math.Max(256.0, OcrEngine.MaxImageDimension); } catch { }
                BitmapSource nb = source;
                if (source.PixelWidth > maxEdge || source.PixelHeight > maxEdge)
                {
                    // The tighter axis sets the scale so both edges fit and the aspect ratio is
                    // kept: 20000×5000 with a limit of 10000 gives 0.5, so 10000×2500.
                    double sc = Math.Min(maxEdge / source.PixelWidth, maxEdge / source.PixelHeight);
                    nb = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(sc, sc));
                }
                var fmt = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                // Bgra32 gives 4 bytes per pixel to match the Bgra8 buffer below, hence a stride
                // of w·4 with no padding.
                fmt.BeginInit(); fmt.Source = nb; fmt.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32; fmt.EndInit();
                int w = fmt.PixelWidth, h = fmt.PixelHeight;
                int stride = w * 4;
                long bytes = (long)stride * h;
                // Keeps the pixel array within the int size a byte array allows.
                if (bytes <= 0 || bytes > int.MaxValue) { error = Localizer.T("图像过大，无法识别"); return false; }
                var pixels = new byte[(int)bytes];
                fmt.CopyPixels(pixels, stride, 0);

                // Ratios that map engine coordinates back to the source; in the example above both
                // are 2, so a word at x 100 is reported at 200. They are 1 when no shrinking
                // happened.
                double sx = source.PixelWidth / (double)w, sy = source.PixelHeight / (double)h;

                buf = CryptographicBuffer.CreateFromByteArray(pixels);
                using (SoftwareBitmap sb = SoftwareBitmap.CreateCopyFromBuffer(buf, BitmapPixelFormat.Bgra8, w, h, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied))
                {
                    op = engine.RecognizeAsync(sb);
                    if (op == null) { error = Localizer.T("系统 OCR 没有返回结果（可能是图像格式不受支持）"); return false; }

                    // 轮询等完成
                    int i = 0, maxPolls = OcrPollsMaxFor((long)w * h);
                    // The loop ends as soon as the status leaves Started. Because i++ < maxPolls
                    // compares before incrementing, it sleeps at most maxPolls times.
                    while (op.Status == AsyncStatus.Started && i++ < maxPolls)
                    {
                        // Cancellation is noticed only between polls, so it can lag by up to one
                        // interval.
                        if (ct.IsCancellationRequested)
                        {
                            try { op.Cancel(); } catch { }
                            cancelled = true;
                            error = Localizer.T("已取消");
                            return false;
                        }
                        System.Threading.Thread.Sleep(OcrPollIntervalMs);
                    }
                    // Reached on timeout (still Started) or on an error or canceled status, whose
                    // numeric value goes into the message.
                    if (op.Status != AsyncStatus.Completed)
                    {
                        try { op.Cancel(); } catch { }
                        error = Localizer.Tf("系统 OCR 超时或失败（状态 {0}）", new object[] { (int)op.Status }); return false;
                    }
                    result = op.GetResults();

                    var pt = new OcrPageText { Engine = "Windows OCR" };
                    var sb2 = new System.Text.StringBuilder();
                    foreach (Windows.Media.Ocr.OcrLine line in result.Lines)
                    {
                        // Lines are joined with newlines and get no trailing newline.
                        if (sb2.Length > 0) sb2.Append('\n');
                        sb2.Append(line.Text);
                        pt.Lines++;
                        foreach (Windows.Media.Ocr.OcrWord wd in line.Words)
                        {
                            var b = wd.BoundingRect; // left, top, width, height（像素）
                            pt.Words.Add(new TelraNia.OcrWord
                            {
                                Text = wd.Text,
                                Box = RectScaling.Scale(new System.Windows.Rect(b.X, b.Y, b.Width, b.Height), sx, sy)
                            });
                        }
                    }
                    pt.Text = sb2.ToString();
                    // text is set only here; every failure path leaves it null.
                    text = pt;
                    return true;
                }
            }
            catch (Exception ex) { error = Localizer.Tf("系统 OCR 调用失败：{0}", new object[] { ex.Message }); return false; }
            finally
            {
                // 显式释放 COM 包装，不等 GC 何时跑
                SafeFinalRelease(result);
                // Released in reverse order of creation; the SoftwareBitmap is disposed by its
                // using block instead.
                SafeFinalRelease(op);
                SafeFinalRelease(buf);
                SafeFinalRelease(engine);
            }
        }

        /// <summary>安全释放一个 WinRT COM 包装，吞掉异常（非 COM 对象等）。</summary>
        private static void SafeFinalRelease(object o)
        {
            // Null is skipped; an object that is not a COM wrapper makes FinalReleaseComObject
            // throw, and that exception is swallowed.
            if (o == null) return;
            try { Marshal.FinalReleaseComObject(o); } catch { }
        }

        /// <summary>只挂一次：应用退出和进程退出时各做一次 GC 回收并等终结器跑完。</summary>
        private static void HookExitSweep()
        {
            // Exchange returns the previous value, so only the first caller, on whatever thread,
            // sees 0 and installs the handlers.
            if (Interlocked.Exchange(ref _exitSweepHooked, 1) != 0) return;
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                // Application.Current is null outside a WPF application, and then only the
                // process-exit handler is added.
                if (app != null)
                {
                    app.Exit += (s, e) =>
                    {
                        try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                    };
                }
            }
            catch { }
            try
            {
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                };
            }
            catch { }
        }
    }
}
