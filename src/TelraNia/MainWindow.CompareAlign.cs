/*
 * Builds one feature per page for both PDFs of a comparison, spread over dispatcher turns, and
 * then turns those features into a page mapping from A to B. StartAlignRelay sizes the feature
 * arrays, sets up the progress counters and takes a new generation number. CompareAlignStep then
 * fills up to four slots per turn and queues itself at Background priority. When every slot is
 * filled, it computes the mapping, stores the result or a failure fallback, and hands control to
 * ContinueCompareScanAfterMap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelraNia
{
    // 「文档对比」的页面配准：两份 PDF 页数或页序不同时，逐页建特征
    // （有文本层取规整后的文本与二元组，否则取低分辨率灰度缩略图），
    // 再算出 A 页到 B 页的映射。建特征分帧进行，界面不卡。
    public partial class MainWindow
    {
        // 开始配准：为两边每页留一格特征，从第 0 步起分帧建。
        private void StartAlignRelay()
        {
            // There is one slot per page, and negative counts are clamped to an empty array. A
            // slot stays null when BuildPageFeat cannot read that page.
            _cmpFeatA = new global::PdfTools.PageAligner.PageElement[Math.Max(0, _cmpCountA)];
            _cmpFeatB = new global::PdfTools.PageAligner.PageElement[Math.Max(0, _cmpCountB)];
            _cmpAligning = true;
            _compareDone = 0;
            // Progress counts A and B pages together. It is kept at least 1, so two empty
            // documents still give a total of 1.
            _compareTotal = Math.Max(1, _cmpFeatA.Length + _cmpFeatB.Length);
            _compareRunning = true;
            UpdateCompareLabel();

            // Any later increment of _compareGen, from a new scan or from leaving compare mode,
            // makes queued steps holding this value return at once.
            int gen = ++_compareGen;
            CompareAlignStep(0, gen);
        }

        // 每步最多建 4 页特征，然后让出消息循环再接着建；全部建完后算映射并继续扫描。
        private void CompareAlignStep(int k, int gen)
        {
            // This stops the relay when compare mode has been left or a newer run has started, and
            // it leaves the arrays untouched.
            if (!_compareMode || gen != _compareGen) {
                return;
            }

            // k walks the A slots first and then the B slots. With 3 A pages and 5 B pages the
            // total is 8, k=3 means B page 0, and k=7 means B page 4.
            int total = _cmpFeatA.Length + _cmpFeatB.Length;

            // 特征都建好了：算映射
            if (k >= total) {
                global::PdfTools.PageAligner.AlignmentResult mapping = null;
                try {
                    // An exception leaves mapping null, so it takes the failure branch below.
                    mapping = global::PdfTools.PageAligner.ComputeMapping(_cmpFeatA, _cmpFeatB);
                } catch (Exception) {
                    // 出错按配准失败处理
                }

                // A usable map must have exactly one entry per A page. On failure there is no map,
                // and the extra B pages fall back to the plain count difference: 3 A pages and 5 B
                // pages give 2.
                if (mapping == null || mapping.MapB == null || mapping.MapB.Length != Math.Max(0, _cmpCountA)) {
                    _cmpAlignFailed = true;
                    _cmpMapB = null;
                    _cmpUnmappedB = null;
                    _cmpAlignLowConf = false;
                    _cmpAlignMoved = new List<(int, int)>();
                    _cmpExtraB = Math.Max(0, _cmpCountB - _cmpCountA);
                } else {
                    // On success, RecomputeExtraBFromMap derives the extra B count from the
                    // mapping itself.
                    _cmpMapB = mapping.MapB;
                    _cmpAlignLowConf = mapping.LowConfidence;
                    _cmpAlignMoved = mapping.Moved ?? new List<(int, int)>();
                    RecomputeExtraBFromMap(mapping);
                }

                // 正常结束
                _cmpFeatA = null;
                // The features are only needed for the mapping, so they are released before the
                // page scan starts.
                _cmpFeatB = null;
                _cmpAligning = false;
                ContinueCompareScanAfterMap();
                return;
            }

            int budget = 0;
            // Each turn builds at most four pages. With 10 pages in total, calls start at k=0, 4
            // and 8, and a fourth call with k=10 computes the mapping.
            while (budget < 4 && k < total) {
                if (k < _cmpFeatA.Length) {
                    _cmpFeatA[k] = BuildPageFeat(_pdfManager, k);
                } else {
                    _cmpFeatB[k - _cmpFeatA.Length] = BuildPageFeat(_cmpDocB, k - _cmpFeatA.Length);
                }

                // k+1 is the number of slots finished so far, A and B together.
                _compareDone = k + 1;
                budget++;
                k++;
            }

            UpdateCompareLabel();

            // 让出消息循环后接着建
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => CompareAlignStep(k, gen)));
        }

        /// <summary>构造一页的特征：文本层足够时取规整后的文本与二元组，否则取灰度缩略图。</summary>
        private static global::PdfTools.PageAligner.PageElement BuildPageFeat(PdfElementManager mgr, int page)
        {
            // Returns null for a missing or unloaded document or an out-of-range page, so that
            // slot stays empty.
            if (mgr == null || !mgr.IsLoaded || page < 0 || page >= mgr.GetPageCount()) {
                return null;
            }

            IntPtr pg = IntPtr.Zero;
            IntPtr textPage = IntPtr.Zero;
            try {
                pg = PdfNativeApi.FPDF_LoadPage(mgr.DocHandle, page);
                if (pg == IntPtr.Zero) {
                    return null;
                }

                var feat = new global::PdfTools.PageAligner.PageElement {
                    Width = PdfNativeApi.FPDF_GetPageWidth(pg),
                    Height = PdfNativeApi.FPDF_GetPageHeight(pg)
                };

                textPage = PdfNativeApi.FPDFText_LoadPage(pg);
                // If the text page failed to load, the character count is 0 and the page falls
                // through to the thumbnail path.
                int n = textPage != IntPtr.Zero ? PdfNativeApi.FPDFText_CountChars(textPage) : 0;
                string txt = "";
                // Text is read only when the page has at least 8 characters. After normalising it
                // must still have 8, or the page is treated as image-only.
                if (n >= 8) {
                    txt = global::PdfTools.PageAligner.NormalizeText(new string(global::PdfTools.PdfTextPage.ReadChars(textPage, n)));
                }
                if (txt.Length >= 8) {
                    feat.Text = txt;
                    feat.Bigrams = global::PdfTools.PageAligner.ComputeBigrams(txt);
                } else {
                    // 文本太少：低分辨率渲染后取灰度缩略图
                    BitmapSource bmp;
                    // The page is rendered small inside StableRenderScope. Its BGRA pixels are
                    // then reduced to a grey thumbnail.
                    using (PdfNativeApi.StableRenderScope()) {
                        bmp = PdfNativeApi.RenderPageToBitmapWithHandle(pg, 24f, false);
                    }

                    // If rendering or the pixel read fails, Gray stays unset and the feature
                    // carries only the page size.
                    if (bmp != null && (TryGetBgra(bmp, out int iw, out int ih, out byte[] bgra))) {
                        feat.Gray = global::PdfTools.ImageDiffAnalyzer.ToThumbnail(bgra, iw, ih);
                    }
                }

                return feat;
            } catch (Exception) {
                return null;
            } finally {
                // The text page is closed before the page it was loaded from. Both are closed on
                // every exit path, including the early return and exceptions.
                if (textPage != IntPtr.Zero) {
                    PdfNativeApi.FPDFText_ClosePage(textPage);
                }

                if (pg != IntPtr.Zero) {
                    PdfNativeApi.FPDF_ClosePage(pg);
                }
            }
        }
    }
}
