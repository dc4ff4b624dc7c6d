/*
 * Handles character-level text selection on the rendered PDF page, the blinking caret that marks
 * an empty selection, and creating or resizing highlights from that selection. GetCurrentTextModel
 * caches a PdfTextPage built by BuildTextModel, keyed by document epoch, page index and
 * canvas-to-point scale, and the selection methods read that cached _txtModel. A plain drag runs
 * TryBeginCharSelect, UpdateCharSelection and EndCharSelection. Dragging an existing highlight's
 * end runs BeginHighlightReselect, UpdateHighlightReselect and EndHighlightReselect instead. Each
 * begin step opens a native text page and pins its page, which CloseSelTextPage must release.
 * Selection lives in _txtSelAnchor and _txtSelFocus: -1 means none, and equal values mean a caret.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelraNia.Widgets;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// A real selection needs both ends set (not -1) and different from each other. Equal
        /// anchor and focus is only a caret, which UpdateCharSelectionVisual draws instead of
        /// selection rectangles.
        /// </summary>
        private bool HasCharSelection => _txtModel != null && _txtSelAnchor >= 0 && _txtSelFocus >= 0 && _txtSelFocus != _txtSelAnchor;

        /// <summary>取当前页的字符索引模型；无文本返回 null。</summary>
        private PdfTextPage GetCurrentTextModel()
        {
            // Returns null rather than throwing when no document is loaded, the canvas is hidden,
            // the page has no positive size, or no valid canvas size is available.
            if (!HasOpenDocument || _pdfManager == null || !_pdfManager.IsLoaded)
                return null;
            if (_currentPage < 0 || CanvasBorder?.Visibility != Visibility.Visible)
                return null;

            var (ptW, ptH) = _pdfManager.GetPageSizePt(_currentPage);
            if (ptW <= 0 || ptH <= 0)
                return null;

            // 用同一个有效帧的画布尺寸参与缓存键。
            if (!TryGetValidCanvasSize(out var canvasW, out var canvasH))
                return null;

            // Scale is canvas pixels per PDF point. For example, a 612 pt wide page on a 1224 px
            // canvas gives sx = 2.0, so any zoom change misses the cache below.
            var sx = canvasW / ptW;
            var sy = canvasH / ptH;
            var epoch = _pdfManager.DocumentEpoch;

            // 命中条件：同文档代号 + 同页码 + 同渲染缩放（误差 1e-6）
            if (_txtModel != null
                && _txtModelPage == _currentPage
                && _txtModelEpoch == epoch
                && Math.Abs(_txtModel.ScaleX - sx) < 1e-6
                && Math.Abs(_txtModel.ScaleY - sy) < 1e-6)
                return _txtModel;

            // On a miss the model is rebuilt and stored. A failed build stores null with page -1,
            // so the next call tries again rather than reusing the failure.
            var m = BuildTextModel(_currentPage, epoch, sx, sy);
            _txtModel = m;
            _txtModelPage = m != null ? _currentPage : -1;
            _txtModelEpoch = epoch;
            return m;
        }

        /// <summary>单页文本模型构建：加载该页文本句柄，按可见框原点直接组装模型。</summary>
        private PdfTextPage BuildTextModel(int pageIndex, int epoch, double sx, double sy)
        {
            // The native text page handle lives only for the FromNativePage call. It is closed in
            // finally whether the build succeeds, returns null or throws, and any exception yields
            // null.
            if (_pdfManager == null || !_pdfManager.IsLoaded) return null;
            var handle = _pdfManager.GetPageHandle(pageIndex);
            if (handle == IntPtr.Zero) return null;
            var (ptW, ptH) = _pdfManager.GetPageSizePt(pageIndex);
            var rot = _pdfManager.GetPageRotation(pageIndex);
            nint tp = IntPtr.Zero;
            try
            {
                tp = PdfNativeApi.FPDFText_LoadPage(handle);
                if (tp == IntPtr.Zero) return null;
                _pdfManager.GetVisibleBoxOrigin(pageIndex, out var originX, out var originY);
                return PdfTextPage.FromNativePage(tp, pageIndex, epoch, rot, ptW, ptH, sx, sy, originX, originY);
            }
            catch { return null; }
            finally { if (tp != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(tp); }
        }

        /// <summary>
        /// Forces the next GetCurrentTextModel call to rebuild. The null model alone guarantees a
        /// miss, and -1 cannot equal a valid page index.
        /// </summary>
        private void InvalidateTextModel()
        {
            _txtModel = null;
            _txtModelPage = -1;
            _txtModelEpoch = -1;
        }



        /// <summary>
        /// Starts a character drag only in text-hover mode, outside both paste modes, with the left
        /// button down and a non-empty model. Returning false lets the caller handle the click
        /// another way. Any previous text page is closed before a new one is opened for hit-testing
        /// during the drag.
        /// </summary>
        private bool TryBeginCharSelect(MouseButtonEventArgs e)
        {
            if (!TextHoverModeActive()) return false;
            if (_pasteMode || _pdfElemPasteMode) return false;
            if (e.LeftButton != MouseButtonState.Pressed) return false;
            if (CanvasBorder?.Visibility != Visibility.Visible) return false;
            var m = GetCurrentTextModel();
            if (m == null || m.Count == 0) return false;

            var p = e.GetPosition(MainCanvas);
            CloseSelTextPage();
            _selTextPage = OpenTextPageForCurrentPage();
            var i = m.GetInsertionIndex(p, _selTextPage);
            // A miss releases the page that was just opened, so no pin is left behind when
            // selection does not start.
            if (i < 0)
            {
                CloseSelTextPage();
                return false;
            }

            // In Highlight mode the object selection is cleared so the text drag does not also act
            // on selected objects.
            if (_mode == "Highlight" && _selection.Count > 0) ClearSel(false);
            _isSelectingText = true;
            // Anchor and focus start equal, which renders as a caret. Capturing the mouse on
            // ViewportBorder keeps move and up events arriving even when the pointer leaves the
            // viewport.
            _txtSelAnchor = i;
            _txtSelFocus = i;
            ViewportBorder.CaptureMouse();
            Cursor = Cursors.IBeam;
            UpdateCharSelectionVisual();
            return true;
        }

        /// <summary>
        /// Returns a native text page for the current page, pins that page in the manager and
        /// records it in _selTextPinnedPage. Every non-zero result must be released with
        /// CloseSelTextPage. On any failure it returns IntPtr.Zero and pins nothing.
        /// </summary>
        private nint OpenTextPageForCurrentPage()
        {
            if (_pdfManager == null || !_pdfManager.IsLoaded || _currentPage < 0)
                return IntPtr.Zero;
            var h = _pdfManager.GetPageHandle(_currentPage);
            if (h == IntPtr.Zero)
                return IntPtr.Zero;
            IntPtr tp;
            try { tp = PdfNativeApi.FPDFText_LoadPage(h); }
            catch { return IntPtr.Zero; }
            if (tp == IntPtr.Zero)
                return IntPtr.Zero;
            _pdfManager.PinPage(_currentPage);
            _selTextPinnedPage = _currentPage;
            return tp;
        }

        /// <summary>
        /// Can be called repeatedly, because each part is skipped once its field is back at
        /// IntPtr.Zero or -1. A failure in the native close is ignored so the unpin still runs.
        /// </summary>
        private void CloseSelTextPage()
        {
            if (_selTextPage != IntPtr.Zero)
            {
                try { PdfNativeApi.FPDFText_ClosePage(_selTextPage); } catch { }
                _selTextPage = IntPtr.Zero;
            }
            if (_selTextPinnedPage >= 0)
            {
                _pdfManager?.UnpinPage(_selTextPinnedPage);
                _selTextPinnedPage = -1;
            }
        }

        /// <summary>
        /// Works on the cached _txtModel without rebuilding it and returns at once if none is
        /// cached. A hit-test miss or an unchanged focus skips the redraw.
        /// </summary>
        private void UpdateCharSelection(Point canvasPt)
        {
            var m = _txtModel;
            if (m == null) return;
            var idx = m.GetInsertionIndex(canvasPt, _selTextPage);
            if (idx < 0) return;
            if (idx == _txtSelFocus) return;
            _txtSelFocus = idx;
            UpdateCharSelectionVisual();
        }


        private void EndCharSelection()
        {
            _isSelectingText = false;
            // The native text page and its pin are released as soon as the drag ends.
            CloseSelTextPage();
            Cursor = Cursors.Arrow;

            // 高亮工具：有选中文本就直接生成高亮 + Select 走入正常编辑路径
            if (_mode == "Highlight")
            {
                // In Highlight mode a non-empty selection becomes a highlight immediately. An
                // empty one stays as a caret, with a hint in the status bar.
                if (HasCharSelection)
                    CreateHighlightFromSelection();
                else
                {
                    UpdateCharSelectionVisual();
                    if (_txtSelAnchor >= 0 && LblStatusSel != null)
                        LblStatusSel.Text = Localizer.T("已插入文本光标，拖动可选字");
                }
                return;
            }
            UpdateCharSelectionVisual();
            if (HasCharSelection)
            {
                UpdateStatusTextForSelection();
            }
            else if (_txtSelAnchor >= 0 && LblStatusSel != null)
            {
                LblStatusSel.Text = Localizer.T("已插入文本光标，拖动可选字");
            }
        }

        // ===== 文本选区 → 高亮 =====
        private void CreateHighlightFromSelection()
        {
            // lo, hi and the fill colour are all read before ClearTextSelection resets anchor and
            // focus to -1.
            var m = _txtModel;
            if (m == null)
            {
                ClearTextSelection();
                return;
            }

            m.NormalizeRange(_txtSelAnchor, _txtSelFocus, out var lo, out var hi);
            var charCount = hi - lo;
            var bands = m.GetHighlightRects(lo, hi, 2);
            var hlColor = CarHlFill.GetColor();
            // 先收起选区高亮和插入光标
            ClearTextSelection();

            // An empty band list means the range covers no drawable characters.
            // NoteHighlightWithoutText receives it, and no highlight is added.
            if (bands.Count == 0)
            {
                NoteHighlightWithoutText(bands);
                return;
            }

            // Rect is a value type, so Union grows only this local copy and bands[0] is untouched.
            // Example: bands (10,10,50,12) and (10,24,30,12) give a union from (10,10) to (60,36),
            // which become P1 and P2.
            var union = bands[0];
            for (var i = 1; i < bands.Count; i++)
                union.Union(bands[i]);
            var hv = new HighlightVisual
            {
                P1 = union.TopLeft,
                P2 = union.BottomRight,
                Bands = bands,
                FillColor = hlColor
            };
            MainCanvas.AddVisual(hv);
            hv.Render();
            // The new highlight goes through Record and MarkDirty like any other addition, then
            // Select gives it the selected state of a hand-drawn highlight.
            Record("add", hv);
            MarkDirty();
            Select(hv, false);  // 等同于拖出新高亮后的选中状态

            // charCount is hi minus lo; for example, a range from 5 to 12 reports 7 characters.
            if (LblStatusSel != null)
                LblStatusSel.Text = Localizer.Tf("已高亮 {0} 个字符", charCount);
        }

        // ===== 拖拽重选已有高亮的端点 =====
        private bool BeginHighlightReselect(HighlightVisual hv, string which)
        {
            // which names the dragged end: "TL" moves the start of the character range and "BR"
            // moves its end. Any other value is refused.
            if (hv == null || (which != "TL" && which != "BR"))
                return false;
            // The highlight's bands are mapped back to a character range through FindFirstOverlap.
            // A highlight whose bands overlap no characters cannot be reselected.
            var m = GetCurrentTextModel();
            if (m == null || m.Count == 0)
                return false;

            // 反算高亮对应的字符下标区间
            if (!m.FindFirstOverlap(hv.GetBands(), out var lo, out var hi))
                return false;

            // 拖拽期间持有当前页的文本句柄
            CloseSelTextPage();
            // The text page is held for the whole drag. Reselection still starts if this returns
            // IntPtr.Zero.
            _selTextPage = OpenTextPageForCurrentPage();

            _hlReselect = hv;
            _hlReselectWhich = which;
            _hlReselectLo = lo;
            _hlReselectHi = hi;
            // Stores a copy of the bands as they were at drag start, so replacing hv.Bands during
            // the drag leaves this snapshot intact.
            _hlReselectBandsBefore = new List<Rect>(hv.GetBands());
            return true;
        }

        private void UpdateHighlightReselect(Point canvasPt)
        {
            var hv = _hlReselect;
            var m = _txtModel;
            if (hv == null || m == null) return;

            var idx = m.GetInsertionIndex(canvasPt, _selTextPage);
            if (idx < 0) return;

            // TL moves lo but never past hi, and BR moves hi but never below lo. Example: with
            // range 10..20, dragging TL to index 25 gives lo = 20, so hi <= lo and the move is
            // ignored. A highlight therefore never shrinks to zero characters. Dragging BR to 15
            // gives 10..15.
            var lo = _hlReselectLo;
            var hi = _hlReselectHi;
            if (_hlReselectWhich == "TL")
                lo = Math.Min(idx, hi);
            else
                hi = Math.Max(idx, lo);

            if (hi <= lo) return;
            if (lo == _hlReselectLo && hi == _hlReselectHi) return;

            // lo and hi are stored only after bands exist, so a range with no drawable characters
            // keeps the last good state.
            var bands = m.GetHighlightRects(lo, hi, 2);
            if (bands.Count == 0) return;
            _hlReselectLo = lo;
            _hlReselectHi = hi;

            // 全量更新高亮几何，不经历 Record/MarkDirty
            var union = bands[0];
            for (var i = 1; i < bands.Count; i++)
                union.Union(bands[i]);
            // Geometry is replaced in place on every move, without Record or MarkDirty.
            hv.Bands = bands;
            hv.P1 = union.TopLeft;
            hv.P2 = union.BottomRight;
            hv.Render();
        }

        private void EndHighlightReselect()
        {
            // Releases the text page and resets every reselect field to null or -1. The highlight
            // keeps the geometry last set during the drag.
            if (_hlReselect == null)
                return;
            CloseSelTextPage();
            _hlReselect = null;
            _hlReselectWhich = null;
            _hlReselectLo = _hlReselectHi = -1;
            _hlReselectBandsBefore = null;
        }

        /// <summary>
        /// Compares band lists element by element, in order, with a 0.01 tolerance on position and
        /// size. Two nulls are equal, a single null differs, and different counts differ.
        /// </summary>
        private static bool HighlightBandsDiffer(IList<Rect> a, IList<Rect> b)
        {
            if (a == null || b == null)
                return !ReferenceEquals(a, b);
            if (a.Count != b.Count)
                return true;
            const double eps = 0.01;
            for (var i = 0; i < a.Count; i++)
            {
                if (Math.Abs(a[i].X - b[i].X) > eps
                    || Math.Abs(a[i].Y - b[i].Y) > eps
                    || Math.Abs(a[i].Width - b[i].Width) > eps
                    || Math.Abs(a[i].Height - b[i].Height) > eps)
                    return true;
            }
            return false;
        }

        // ===== Selection rendering =====
        private void UpdateCharSelectionVisual()
        {
            // Rebuilds the selection rectangles on every call: old ones are removed from the layer
            // first, then either the caret or new rectangles are drawn. The copy button state is
            // refreshed on every path.
            if (TextHighlightLayer == null) return;
            if (_txtSelHi == null) _txtSelHi = new List<Rectangle>();
            foreach (var r in _txtSelHi)
                TextHighlightLayer.Children.Remove(r);
            _txtSelHi.Clear();

            var m = _txtModel;
            if (m == null || _txtSelAnchor < 0 || _txtSelFocus < 0)
            {
                HideCaret();
                UpdateCopyButtonEnabled();
                return;
            }

            m.NormalizeRange(_txtSelAnchor, _txtSelFocus, out var lo, out var hi);
            // An empty normalized range means anchor equals focus, so the caret is shown at the
            // anchor instead of rectangles.
            if (hi <= lo)
            {
                ShowCaret(_txtSelAnchor);
                UpdateCopyButtonEnabled();
                return;
            }
            HideCaret();

            var bands = m.GetCharRects(lo, hi);
            foreach (var b in bands)
            {
                // Fill is the accent colour at alpha 102 of 255 (40 %). IsHitTestVisible false
                // lets mouse input reach the canvas beneath. The 1-pixel minimum keeps zero-width
                // boxes visible.
                var r = new Rectangle
                {
                    Width = Math.Max(1, b.Width),
                    Height = Math.Max(1, b.Height),
                    Fill = new SolidColorBrush(ThemeBrushes.WithAlpha(102, ThemeBrushes.Accent)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(r, b.Left);
                Canvas.SetTop(r, b.Top);
                TextHighlightLayer.Children.Add(r);
                _txtSelHi.Add(r);
            }
            UpdateCopyButtonEnabled();
        }

        /// <summary>
        /// b is a character index. No caret is shown when the model gives no rectangle for it.
        /// </summary>
        private void ShowCaret(int b)
        {
            var m = _txtModel;
            if (TextHighlightLayer == null || m == null)
                return;
            var rect = m.GetCaretRect(b);
            if (!rect.HasValue)
            {
                HideCaret();
                return;
            }
            // One Rectangle is created lazily and reused, and it is only repositioned on later
            // calls.
            if (_txtCaretRect == null)
            {
                _txtCaretRect = new Rectangle
                {
                    Fill = ThemeBrushes.BrushAccent,
                    IsHitTestVisible = false
                };
            }
            _txtCaretRect.Width = Math.Max(1, rect.Value.Width);
            _txtCaretRect.Height = Math.Max(1, rect.Value.Height);
            Canvas.SetLeft(_txtCaretRect, rect.Value.X);
            Canvas.SetTop(_txtCaretRect, rect.Value.Y);
            if (!TextHighlightLayer.Children.Contains(_txtCaretRect))
                TextHighlightLayer.Children.Add(_txtCaretRect);
            // Resetting _caretVisible makes the caret appear solid right after each move, before
            // the blink resumes.
            _caretVisible = true;
            _txtCaretRect.Visibility = Visibility.Visible;
            EnsureCaretBlink();
        }

        private void HideCaret()
        {
            // The rectangle is detached but kept so ShowCaret can reuse it.
            _caretBlink?.Stop();
            if (_txtCaretRect != null && TextHighlightLayer != null)
                TextHighlightLayer.Children.Remove(_txtCaretRect);
        }

        /// <summary>
        /// The timer is created once and only restarted afterwards. Each 530 ms tick toggles
        /// visibility, and the timer stops itself once the caret is no longer on the layer.
        /// </summary>
        private void EnsureCaretBlink()
        {
            if (_caretBlink != null)
            {
                _caretBlink.Start();
                return;
            }
            _caretBlink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
            _caretBlink.Tick += (_, __) =>
            {
                if (_txtCaretRect == null || TextHighlightLayer == null
                    || !TextHighlightLayer.Children.Contains(_txtCaretRect))
                {
                    _caretBlink.Stop();
                    return;
                }
                _caretVisible = !_caretVisible;
                _txtCaretRect.Visibility = _caretVisible ? Visibility.Visible : Visibility.Hidden;
            };
            _caretBlink.Start();
        }

        private void UpdateCopyButtonEnabled()
        {
            // The button is looked up by name on each call, and nothing happens if it is absent.
            // It is enabled by either an object selection or a character selection.
            var btn = FindName("BtnCopyObjs") as Button;
            if (btn != null)
            {
                btn.IsEnabled = _selection.Count > 0 || HasCharSelection;
            }
        }

        // 兜底：选区被其他流程清掉时同步收 Caret，避免悬挂残像
        private void ClearTextSelection()
        {
            // Resets all text-selection state: both ends go to -1, the drag flag turns off, the
            // native page is released, and the caret and rectangles are removed.
            _txtSelAnchor = -1;
            _txtSelFocus = -1;
            _isSelectingText = false;
            CloseSelTextPage();
            HideCaret();
            if (TextHighlightLayer != null && _txtSelHi != null)
            {
                foreach (var r in _txtSelHi)
                    TextHighlightLayer.Children.Remove(r);
                _txtSelHi.Clear();
            }
            UpdateCopyButtonEnabled();
        }

        private bool CopyCharSelectionToClipboard()
        {
            if (!HasCharSelection) return false;
            _txtModel.NormalizeRange(_txtSelAnchor, _txtSelFocus, out var lo, out var hi);
            var text = _txtModel.GetText(lo, hi) ?? "";
            // Whitespace-only text returns false without touching the clipboard.
            if (text.Trim().Length == 0) return false;
            try
            {
                // 剪贴板可能被其他进程占用：SetDataObject 失败时最多重试 3 次
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, text);
                // SetDataObject with copy true keeps the data on the clipboard after the
                // application exits. COMException derives from ExternalException, so the second
                // catch takes the remaining external failures. Both wait 50 ms, and the third
                // failure is rethrown to the outer catch, which warns and returns false. In the
                // worst case the UI thread sleeps 150 ms.
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        Clipboard.SetDataObject(data, true);
                        break;
                    }
                    catch (COMException)
                    {
                        Thread.Sleep(50);
                        if (i == 2) throw;
                    }
                    catch (ExternalException)
                    {
                        Thread.Sleep(50);
                        if (i == 2) throw;
                    }
                }
                _clip.InvalidateTextCheck();
                if (LblStatusSel != null)
                    LblStatusSel.Text = $"已复制 {text.Length} 个字符（可直接 Ctrl+V 粘贴为文本标注）";
                return true;
            }
            catch
            {
                UiMessageBox.Show(this, "复制文本到剪贴板失败。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void UpdateStatusTextForSelection()
        {
            if (!HasCharSelection || LblStatusSel == null)
                return;
            _txtModel.NormalizeRange(_txtSelAnchor, _txtSelFocus, out var lo, out var hi);
            // The status count is hi minus lo after normalization, the same number
            // CreateHighlightFromSelection reports.
            var n = hi - lo;
            LblStatusSel.Text = $"选中 {n} 个字符（Ctrl+C 复制）";
        }

        private void BtnSearchText_Click(object sender, RoutedEventArgs e)
        {
            // The same button enters search mode or leaves it, depending on _searchMode.
            if (_searchMode) ExitSearchMode();
            else EnterSearchMode();
        }



    }
}
