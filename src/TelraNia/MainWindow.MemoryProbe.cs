/*
 * Routes window-level keystrokes and builds a diagnostic memory panel that can be toggled on and
 * off. While the panel is on, a 500 ms DispatcherTimer rebuilds its text from renderer state, tile
 * statistics, drag-bitmap counters, process counters and a VirtualQuery walk of the process
 * address space. The address-space part is throttled: its text is cached in _memProbeAddrText and
 * rebuilt at most every 2.5 s. MarkMemoryPhase and ForceLohReclaim set _memProbeAddrTick to
 * int.MinValue, which forces a rescan on the next refresh. Closing a document clears its state and
 * then schedules a compacting collection for when the application is idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps;
using Markdig;
using Microsoft.Win32;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        #region 事件处理
        /// <summary>
        /// The checks run in a fixed order, and each matching branch marks the event handled and
        /// returns, so earlier keys take priority. For Ctrl+Shift+C, a focused TextBoxBase makes
        /// the OCR branch fall through, so the text box still sees the keystroke. Otherwise Handled
        /// takes whatever TryOcrSnip returns.
        /// </summary>
        private void Window_PreviewKeyDown(object s, KeyEventArgs e)
        {
            // Escape only cancels when a color pick is in progress (_pickRow non-null); in every
            // other state it falls through to the checks below.
            if (e.Key == Key.Escape && _pickRow != null) { EndScreenColorPick(); e.Handled = true; return; }
            // 内存探针切换：Ctrl+Shift+M
            if (e.Key == Key.M && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) { ToggleMemoryProbe(); e.Handled = true; return; }
            // 试压工具：Ctrl+Shift+G —— 强制一次 LOH 回收 + 扫描前后对比（见 ForceLohReclaim）
            if (e.Key == Key.G && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) { ForceLohReclaim(); e.Handled = true; return; }
            // OCR 截图：Ctrl+Shift+C
            if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            { if (!(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)) { e.Handled = TryOcrSnip(true); return; } }
            // The view shortcuts only require Ctrl. Because they are tested after the Ctrl+Shift
            // combos, those combos are never seen here.
            if (TryHandleViewShortcuts(e.Key)) { e.Handled = true; return; }
            if (e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // Ctrl+V is swallowed only when TryRoutePasteShortcut claims it; otherwise the
                // event keeps routing, so a focused control can still do its normal paste.
                if (TryRoutePasteShortcut()) { e.Handled = true; return; }
            }
            // 撤销/重做：Ctrl+Z / Ctrl+Y
            if ((e.Key == Key.Z || e.Key == Key.Y) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                { ExecuteUndoEntry(e.Key == Key.Y); e.Handled = true; return; }
            // Any other key that reaches this point is left unhandled for normal WPF routing.
            if (e.Key != Key.PageUp && e.Key != Key.PageDown) return;
            // An open combo box dropdown uses PageUp/PageDown to move through its list, so the
            // page flip is skipped and the event stays unhandled.
            if (IsDropDownOpenComboBox(Keyboard.FocusedElement as DependencyObject)) return;
            HandlePageFlipKey(e.Key);
            // The event is marked handled even when HandlePageFlipKey ignores the key (one page, a
            // drawing step, or paste mode), so the key does not also scroll another control.
            e.Handled = true;
        }
        #endregion

        #region 样式事件
        /// <summary>
        /// Walks upward from the focused element. It uses VisualTreeHelper for Visual/Visual3D
        /// nodes and LogicalTreeHelper for everything else, such as text content elements that are
        /// not visuals, so the walk does not stop early. Returns true at the first ancestor
        /// ComboBox whose dropdown is open, and false when it reaches the root or is given null.
        /// </summary>
        private static bool IsDropDownOpenComboBox(DependencyObject d)
        { while (d != null) { if (d is ComboBox cx && cx.IsDropDownOpen) return true; d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d); } return false; }
        #endregion

        #region 内存探针（Ctrl+Shift+M）
        // 查内存的工具：默认关闭；面板打开时 500ms 刷新一次，关掉面板即停（_memProbeTimer 停止）。

        private void ToggleMemoryProbe()
        {
            // The flag flips before the controls are checked, so if the panel controls are missing
            // the state still alternates on every press.
            _memProbeOn = !_memProbeOn;
            if (MemProbeBox == null || MemProbeText == null) return;
            // Turning the panel off hides it and stops the timer. The timer object and the cached
            // Process are kept and reused by the next toggle.
            if (!_memProbeOn) { MemProbeBox.Visibility = Visibility.Collapsed; _memProbeTimer?.Stop(); return; }
            if (_memProbeTimer == null)
            {
                // The timer is created once, and its Tick handler is attached only inside this
                // branch, so repeated toggles never stack duplicate handlers.
                _memProbeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _memProbeTimer.Tick += (a, b2) => { if (MemProbeText != null) MemProbeText.Text = BuildMemoryProbeText(); };
            }
            // A single Process object is cached. Its counters are snapshots, so
            // BuildMemoryProbeText calls Refresh on it before every read.
            _memProbeProc ??= Process.GetCurrentProcess();
            MemProbeBox.Visibility = Visibility.Visible;
            // The text is filled immediately, so the panel does not sit empty for the first 500 ms
            // tick.
            MemProbeText.Text = BuildMemoryProbeText();
            // Calling Stop and then Start restarts the interval from now instead of continuing an
            // earlier countdown.
            _memProbeTimer.Stop(); _memProbeTimer.Start();
        }

        /// <summary>字节转 MB 字符串（1 位小数）；内存面板专用。</summary>
        private static string MB(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("F1") + "MB";

        /// <summary>
        /// Assembles the panel text section by section. The document, drag-bitmap, file and process
        /// sections each sit in their own try block. If one fails, it prints a dash line and the
        /// remaining sections still render.
        /// </summary>
        private string BuildMemoryProbeText()
        {
            var sb = new System.Text.StringBuilder();
            var rc = _bgRender;
            double dpr = CanvasScale != null ? CanvasScale.ScaleX : 1;
            // The zoom percentage is the canvas scale relative to ZoomBase. For example, ScaleX
            // 1.5 with ZoomBase 0.75 gives 1.5 / 0.75 × 100 = 200%. A ZoomBase of zero or less
            // falls back to ScaleX × 100.
            double viewZoom = ZoomBase > 0 ? dpr / ZoomBase * 100.0 : dpr * 100.0; // 视图大小 %（100=整页匹配窗口）
            string path = "—";
            // In viewport mode the label depends on whether tiles are used or a single patch;
            // outside viewport mode it reports one whole-page bitmap. The label stays a dash when
            // there is no renderer.
            if (rc != null) path = rc.ViewportMode
                ? (rc.UsingTiles ? Localizer.T("视口·瓦片") : Localizer.T("视口·单块补丁"))
                : Localizer.T("整页一张位图");
            sb.AppendLine(Localizer.T("Ctrl+Shift+M 关闭") + "   " + DateTime.Now.ToString("HH:mm:ss"));
            sb.AppendLine(Localizer.Tf("渲染路径 : {0}  视图 {1}%  设备 {2}px/DIP", path, viewZoom.ToString("F0"), (rc?.DeviceScaleNow ?? 1).ToString("F2")));
            var bs = BgImage?.Source as System.Windows.Media.Imaging.BitmapSource;
            // The byte figure assumes 4 bytes per pixel. For example, 2480×3508 gives 8,699,840
            // pixels, or 34,799,360 bytes, shown as 33.2MB.
            if (bs != null) sb.AppendLine(Localizer.Tf("BgImage  : {0}×{1}  {2}", bs.PixelWidth, bs.PixelHeight, MB((long)bs.PixelWidth * bs.PixelHeight * 4)));
            else sb.AppendLine("BgImage  : —");
            if (rc != null && rc.ViewportMode)
            {
                // The product is computed in long so large virtual grids cannot overflow int. The
                // megapixel figure keeps one decimal, while the threshold is integer-divided by
                // 1,000,000, which drops its fraction.
                long vp = (long)rc.VpVirtualW * rc.VpVirtualH;
                sb.AppendLine(Localizer.Tf("虚拟网格 : {0}×{1}（{2}MP，整页阈值 {3}MP）", rc.VpVirtualW, rc.VpVirtualH, (vp / 1e6).ToString("F1"), rc.FullPagePixelBudgetPx / 1_000_000));
                if (!rc.UsingTiles) sb.AppendLine(Localizer.Tf("补丁缓冲 : {0}", rc.VpPatchSizeText));
            }
            if (rc?.Tiles != null)
            {
                // One call returns all tile, timing and carrier-pool counters through out
                // parameters. The pool upper bound printed two lines below is a fixed 20 MB
                // literal, not one of these stats.
                rc.Tiles.GetStats(out int tn, out int tv, out int tp, out int tq, out long tb, out long vb, out int snCount, out double scAvgMs, out double scMaxMs, out bool slowThisRaster, out int poolCount, out long poolBytes, out int poolReuse, out int poolNew);
                sb.AppendLine(Localizer.Tf("瓦片     : 缓存 {0} 块 / {1}（预算 {2}）  可见 {3}  上屏 {4}  排队 {5}", tn, MB(tb), MB(vb), tp, tv, tq));
                sb.AppendLine(Localizer.Tf("单块耗时 : avg {0}ms  max {1}ms  共 {2} 块  {3}", scAvgMs.ToString("F2"), scMaxMs.ToString("F2"), snCount, slowThisRaster ? Localizer.T("最近走脏页慢路径(每切片临时LoadPage一次)") : Localizer.T("常驻页句柄")));
                sb.AppendLine(Localizer.Tf("载体池   : {0} 份 / {1}（上限 {2}）  复用 {3}  新建 {4}  共渲 {5} 块", poolCount, MB(poolBytes), MB(20L * 1024 * 1024), poolReuse, poolNew, snCount));
            }
            try
            {
                // The dirty check runs only with a loaded manager. An object count of -1 on the
                // next line means there is no renderer.
                bool dirty = _pdfManager != null && _pdfManager.IsLoaded && _pdfManager.IsPageDirty(_currentPage);
                sb.AppendLine(Localizer.Tf("当前页   : 第 {0} 页  对象 {1}  {2}", _currentPage + 1, rc?.CurrentPageObjectCount ?? -1, dirty ? Localizer.T("脏页(未落盘)") : Localizer.T("干净")));
                if (_pdfManager != null && _pdfManager.IsLoaded)
                    sb.AppendLine(Localizer.Tf("常驻页句柄: {0} 个  租约 {1} 页（静止态应为 0；探针实测本页解码大图 ≈51MB 随页句柄常驻）", _pdfManager.ResidentPageHandleCount, _pdfManager.PinnedPageCount));
            }
            catch { sb.AppendLine(Localizer.T("当前页   : —")); }
            // 拖拽位图：PDF 元素拖动时两张 BGRA32 上下文位图（预览裁块 + 底图补丁）的长宽与字节数。
            // 静止态应为 0 张。
            try
            {
                // Sums pixel counts over every PdfElementVisual to get totals, and keeps the
                // dimensions of the single largest preview and the single largest backdrop. dn
                // counts how many of these bitmaps are currently held.
                long dragPx = 0, backPx = 0;
                int dpW = 0, dpH = 0, dbW = 0, dbH = 0, dn = 0;
                foreach (var pv in MainCanvas.Visuals.OfType<PdfElementVisual>())
                {
                    var prv = pv.DragPreviewImage;
                    // The largest-image comparison multiplies width and height as int, while the
                    // running totals are accumulated as long.
                    if (prv != null) { dn++; dragPx += (long)prv.PixelWidth * prv.PixelHeight; if (prv.PixelWidth * prv.PixelHeight > dpW * dpH) { dpW = prv.PixelWidth; dpH = prv.PixelHeight; } }
                    var db = pv.OrigBackdropImage;
                    if (db != null) { dn++; backPx += (long)db.PixelWidth * db.PixelHeight; if (db.PixelWidth * db.PixelHeight > dbW * dbH) { dbW = db.PixelWidth; dbH = db.PixelHeight; } }
                }
                // The measured totals and largest sizes are passed to PdfElementVisual before the
                // peak and last-drag lines below read its static counters.
                PdfElementVisual.NoteDragCarriersHeld(dragPx, dpW, dpH, backPx, dbW, dbH);
                // Byte figures are pixel counts × 4 (BGRA32). The per-image budget shown is
                // MB(16,000,000), which prints as 15.3MB.
                sb.AppendLine(Localizer.Tf("拖拽位图 : 预览 {0}×{1} {2}  补丁 {3}×{4} {5}  单张预算 {6}{7}",
                    dpW, dpH, MB(dragPx * 4), dbW, dbH, MB(backPx * 4), MB(16000000L), dn > 0 ? "  " + Localizer.T("← 非静止态") : ""));
                // A peak of zero is read as "nothing recorded yet", which prints a hint line in
                // place of the peak breakdown.
                long dpeakAll = PdfElementVisual.DragPeakTotalPx;
                long dlastAll = PdfElementVisual.DragLastTotalPx;
                if (dpeakAll == 0) sb.AppendLine(Localizer.T("拖拽峰值 : 还没记到账（在页面上拖一次元素/图片再看这一行）"));
                else
                {
                    sb.AppendLine(Localizer.Tf("拖拽峰值 : 最大 {0} @ {1}（预览 {2} {3}×{4} + 补丁 {5} {6}×{7}）",
                        MB(dpeakAll * 4), PdfElementVisual.DragPeakAt,
                        MB(PdfElementVisual.DragPeakPrevPx * 4), PdfElementVisual.DragPeakPrevW, PdfElementVisual.DragPeakPrevH,
                        MB(PdfElementVisual.DragPeakBackPx * 4), PdfElementVisual.DragPeakBackW, PdfElementVisual.DragPeakBackH));
                    // The budget check takes the larger of the peak preview and peak backdrop
                    // pixel counts and compares it to MaxDragRegionPixels. It tests one image at a
                    // time, not their sum.
                    sb.AppendLine(Localizer.Tf("           最近一次 {0} @ {1}  记账 {2} 次  单张上限校验 {3}",
                        MB(dlastAll * 4), PdfElementVisual.DragLastAt, PdfElementVisual.DragNoteCount,
                        (Math.Max(PdfElementVisual.DragPeakPrevPx, PdfElementVisual.DragPeakBackPx) <= MaxDragRegionPixels) ? Localizer.T("未超预算") : Localizer.T("超预算!")));
                }
                // 文本预览诊断：元素参考盒/预览包围盒/横纵拉伸系数/em/行盒/盒顶降幅/预览时刻
                if (PdfElementVisual.TxtPrevNatH > 0)
                {
                    // The text-preview diagnostics appear only once TxtPrevNatH is positive. Empty
                    // note strings on the following lines are replaced by a "not generated yet"
                    // placeholder.
                    sb.AppendLine(Localizer.Tf("文本预览 : 参考盒 {0}×{1} → 包围盒 {2}×{3}  kx {4} ky {5}  em {6} 行盒 {7} 盒顶降 {8} @{9}",
                        PdfElementVisual.TxtPrevNatW.ToString("F1"), PdfElementVisual.TxtPrevNatH.ToString("F1"),
                        PdfElementVisual.TxtPrevBoxW.ToString("F1"), PdfElementVisual.TxtPrevBoxH.ToString("F1"),
                        PdfElementVisual.TxtPrevKx.ToString("F3"), PdfElementVisual.TxtPrevKy.ToString("F3"),
                        PdfElementVisual.TxtPrevEm.ToString("F1"), PdfElementVisual.TxtPrevLineBoxH.ToString("F1"),
                        PdfElementVisual.TxtPrevRefTop.ToString("F2"), PdfElementVisual.TxtPrevAt));
                    sb.AppendLine(Localizer.Tf("           松量 {0}（目标盒 = 包围盒×它）  纵向锚 {1} {2}  来历 {3}",
                        PdfElementVisual.TxtPrevLoose.ToString("F4"), PdfElementVisual.TxtPrevAnchorMode, string.IsNullOrEmpty(PdfElementVisual.TxtPrevAnchorNote) ? Localizer.T("尚未生成过文本预览") : PdfElementVisual.TxtPrevAnchorNote, string.IsNullOrEmpty(PdfElementVisual.TxtPrevLooseNote) ? Localizer.T("尚未生成过文本预览") : PdfElementVisual.TxtPrevLooseNote));
                    sb.AppendLine("           " + (string.IsNullOrEmpty(PdfElementVisual.TxtPrevInkNote) ? Localizer.T("尚未生成过文本预览") : PdfElementVisual.TxtPrevInkNote));
                }
            }
            catch { sb.AppendLine(Localizer.T("拖拽位图 : —")); }
            try
            {
                // The page count is 0 when no document is loaded. The byte size is a dash when
                // _openedPdfBytes is null.
                int pcnt = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageCount() : 0;
                sb.AppendLine(Localizer.Tf("文档     : 字节 {0}  页数 {1}", _openedPdfBytes != null ? MB(_openedPdfBytes.Length) : "—", pcnt));
                // Shows what one full-page BGRA bitmap of the virtual grid would cost. For
                // example, a 6000×8000 grid is 192,000,000 bytes, shown as 183.1MB.
                if (rc != null && rc.ViewportMode && rc.VpVirtualW > 0)
                    sb.AppendLine(Localizer.Tf("整页对照 : 整页一张位图 ≈{0}（已改为按区域+预算出图）", MB((long)rc.VpVirtualW * rc.VpVirtualH * 4)));
            }
            catch { sb.AppendLine(Localizer.T("文档     : —")); }
            // The address-space lines come from the throttled cache. The reclaim-stats line is
            // appended fresh on every call.
            RefreshAddressSpaceProbe(sb); // 内含「换档回收」行
            try
            {
                // The Process is created here as well, in case this text is built before
                // ToggleMemoryProbe has cached one.
                _memProbeProc ??= Process.GetCurrentProcess();
                // Process caches its values after the first read, so without Refresh the
                // working-set figures would freeze.
                _memProbeProc.Refresh();
                sb.AppendLine(Localizer.Tf("进程     : 工作集 {0}  私有 {1}", MB(_memProbeProc.WorkingSet64), MB(_memProbeProc.PrivateMemorySize64)));
                // GetTotalMemory(false) reads the managed heap without forcing a collection, so
                // the figure can include unreachable objects.
                sb.AppendLine(Localizer.Tf("           峰值工作集 {0}  托管堆 {1}", MB(_memProbeProc.PeakWorkingSet64), MB(GC.GetTotalMemory(false))));
                // Collection counts are listed for generations 0, 1 and 2, in that order.
                sb.AppendLine(Localizer.Tf("           虚拟内存 {0}  GC 次数 {1}/{2}/{3}", MB(_memProbeProc.VirtualMemorySize64), GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2)));
            }
            catch { sb.AppendLine(Localizer.T("进程     : —")); }
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// 原生地址空间扫描：遍历本进程虚拟地址空间，汇总私有已提交/映射/映像/私有保留字节，并列出 ≥ MemProbeBigBlock 的私有大块。
        /// 纯 VirtualQuery，只读，不碰其他进程。
        /// </summary>
        private static bool ScanAddressSpace(out AddressSpaceScan o)
        {
            // The result is allocated up front, so a failed scan still returns a non-null object
            // with zero totals. Callers must check the bool before trusting it.
            o = new AddressSpaceScan { BigAllocations = new List<long>(16) };
            try
            {
                // The walk is bounded by the lowest and highest application addresses reported by
                // GetSystemInfo.
                GetSystemInfo(out var sysInfo);
                // A 128-byte buffer is larger than the structure VirtualQuery fills. The same size
                // is passed to the call, so the write stays inside the buffer, and fields are read
                // at the MbiOff* offsets.
                int sz = 128;
                IntPtr mbi = Marshal.AllocHGlobal(sz);
                long privCommit = 0, mapCommit = 0, imgCommit = 0, privReserve = 0, bigBytes = 0;
                long b32 = 0, b8 = 0, b2 = 0;
                int regions = 0, n32 = 0, n8 = 0, n2 = 0, guard = 0;
                try
                {
                    long addr = sysInfo.lpMinimumApplicationAddress.ToInt64();
                    long maxApp = sysInfo.lpMaximumApplicationAddress.ToInt64();
                    // Walks region by region: VirtualQuery describes the region containing addr,
                    // and addr then advances by its size. guard caps the walk at 200,000 regions.
                    while (addr <= maxApp && guard < 200000)
                    {
                        // A zero return means the query failed or ran past valid addresses, so the
                        // walk stops there.
                        if (VirtualQuery(new IntPtr(addr), mbi, (UIntPtr)sz) == IntPtr.Zero) break;
                        long region = Marshal.ReadInt64(IntPtr.Add(mbi, MbiOffRegionSize));
                        uint state = (uint)Marshal.ReadInt32(IntPtr.Add(mbi, MbiOffState));
                        uint type = (uint)Marshal.ReadInt32(IntPtr.Add(mbi, MbiOffType));
                        // A non-positive size would never advance addr, so the walk stops instead
                        // of looping forever.
                        if (region <= 0) break;
                        regions++;
                        // For committed private regions, the size is added to private commit.
                        // Regions of at least MemProbeBigBlock are also recorded and binned:
                        // ≥32MB, else ≥8MB, else the lowest bin, which the panel labels 2–8MB. For
                        // example, a 12MB region goes to the 8–32MB bin. Non-committed regions
                        // whose type reads as private are counted as private reserve.
                        if (state == MEM_COMMIT)
                        {
                            if (type == MEM_PRIVATE)
                            {
                                privCommit += region;
                                if (region >= MemProbeBigBlock) { o.BigAllocations.Add(region); bigBytes += region; if (region >= 32L * 1024 * 1024) { n32++; b32 += region; } else if (region >= 8L * 1024 * 1024) { n8++; b8 += region; } else { n2++; b2 += region; } }
                            }
                            else if (type == MEM_MAPPED) mapCommit += region;
                            else if (type == MEM_IMAGE) imgCommit += region;
                        }
                        else if (type == MEM_PRIVATE) privReserve += region;
                        addr += region;
                        guard++;
                    }
                    // 循环在走完地址空间之前停下则记为截断
                    if (addr <= maxApp) o.Truncated = 1; else o.Truncated = 0;
                }
                finally { Marshal.FreeHGlobal(mbi); }
                // Sorting in descending order lets the panel list the largest blocks first.
                o.BigAllocations.Sort((a, b) => b.CompareTo(a));
                o.PrivCommit = privCommit; o.MapCommit = mapCommit; o.ImgCommit = imgCommit; o.PrivReserve = privReserve;
                o.BigBytes = bigBytes; o.Regions = regions;
                o.Count32 = n32; o.Count8To32 = n8; o.Count2To8 = n2; o.Bytes32 = b32; o.Bytes8To32 = b8; o.Bytes2To8 = b2;
                return true;
            }
            catch { return false; }
        }

        /// <summary>阶段标记（探针记账）：记下当前私有已提交；「打开」同时重置私有峰值基线。</summary>
        private void MarkMemoryPhase(string label) { if (!ScanAddressSpace(out var s)) return; if (label == "打开") { _memPhases.RemoveAll(p => p.Label == "打开"); _privCommitPeak = s.PrivCommit; _privCommitPeakAt = DateTime.Now.ToString("HH:mm:ss") + Localizer.T("(建基线)"); _privCommitPeakSamples = 0; } _memPhases.Add(new MemoryPhase { Label = label, PrivCommit = s.PrivCommit, Location = DateTime.Now.ToString("HH:mm:ss") }); _memProbeAddrTick = int.MinValue; }

        /// <summary>试压工具：强制一次带 LOH 压缩的全回收，回收后再扫描地址空间做前后对比。</summary>
        private void ForceLohReclaim()
        {
            // If the first scan fails, nothing is collected and no note is written.
            if (!ScanAddressSpace(out var before)) return;
            var sw = Stopwatch.StartNew();
            try
            {
                // CompactOnce applies to the next blocking full collection and then resets itself.
                // The parameterless GC.Collect is such a collection, so the large object heap is
                // compacted in the first call.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect(); // 第一轮终结器释放的对象要到第二轮才可回收
            }
            catch { }
            sw.Stop();
            // The working set is trimmed after the stopwatch stops, so the reported time covers
            // only the collections.
            TrimWorkingSet();
            bool scanOk = ScanAddressSpace(out var after);
            // The note is shown by RebuildAddressSpaceText. The "reclaimed" figure is clamped to
            // zero if private commit grew between the two scans.
            _lohReclaimNote = !scanOk
                ? Localizer.Tf("前 {0}，回收后扫描失败  耗时 {1}ms @ {2}", MB(before.PrivCommit), sw.ElapsedMilliseconds, DateTime.Now.ToString("HH:mm:ss"))
                : Localizer.Tf("私有已提交 {0} → {1}（要回 {2}）  ≥2MB 大块 {3}→{4} 个 {5}→{6}  托管堆 {7}  耗时 {8}ms @ {9}",
                    MB(before.PrivCommit), MB(after.PrivCommit), MB(Math.Max(0, before.PrivCommit - after.PrivCommit)),
                    before.BigAllocations.Count, after.BigAllocations.Count, MB(before.BigBytes), MB(after.BigBytes), MB(GC.GetTotalMemory(false)),
                    sw.ElapsedMilliseconds, DateTime.Now.ToString("HH:mm:ss"));
            _memProbeAddrTick = int.MinValue; // 下次面板刷新强制重扫
        }

        /// <summary>内存探针面板里的地址空间部分：私有已提交、大块清单、分档行。扫描结果缓存在 _memProbeAddrText，无重扫时原样回吐。</summary>
        private void RefreshAddressSpaceProbe(StringBuilder sb)
        {
            // This throttle keeps the address-space walk from running on every 500 ms panel tick.
            const int refreshMs = 2500;
            // TickCount is an int that wraps, but the subtraction below also wraps, so the elapsed
            // difference stays correct. int.MinValue is tested separately as the force-rescan
            // sentinel.
            int now = Environment.TickCount;
            if (string.IsNullOrEmpty(_memProbeAddrText)) _memProbeAddrText = Localizer.T("大块扫描 : 待扫描（面板打开后 2.5s 节流跑一次）") + "\n";
            if (_memProbeAddrTick == int.MinValue || now - _memProbeAddrTick >= refreshMs || string.IsNullOrEmpty(_memProbeAddrText)) RebuildAddressSpaceText(now);
            sb.Append(_memProbeAddrText);
            // The reclaim line is appended outside the cache, so it stays current between rescans.
            sb.AppendLine(Localizer.T("换档回收 : ") + global::Rendering.PageRenderer.ReclaimStatsText);
        }

        /// <summary>
        /// Rescans and rebuilds the cached text. On a failed scan it caches a failure line but
        /// leaves the tick unchanged, so the next refresh tries again.
        /// </summary>
        private void RebuildAddressSpaceText(int now)
        {
            var sw = Stopwatch.StartNew();
            var sb = new StringBuilder();
            if (!ScanAddressSpace(out var s)) { _memProbeAddrText = Localizer.T("大块扫描 : 失败（VirtualQuery）") + "\n"; return; }
            // Each successful rescan counts as one sample. The peak is the maximum since the last
            // "open" baseline from MarkMemoryPhase, or since startup if none.
            _privCommitPeakSamples++;
            if (s.PrivCommit > _privCommitPeak) { _privCommitPeak = s.PrivCommit; _privCommitPeakAt = DateTime.Now.ToString("HH:mm:ss"); }
            // The stopwatch starts before ScanAddressSpace, so the reported time includes the scan
            // itself.
            sb.AppendLine(Localizer.Tf("大块扫描 : 私有已提交 {0}（{1} 个区域，本次耗时 {2}ms{3}）", MB(s.PrivCommit), s.Regions, sw.ElapsedMilliseconds, s.Truncated > 0 ? Localizer.T("，已截断") : ""));
            int show = Math.Min(s.BigAllocations.Count, 12);
            // The percentage uses integer division. For example, 300MB of big blocks out of 1200MB
            // of private commit gives 25. It reports 0 when private commit is 0.
            sb.AppendLine(Localizer.Tf("           ≥2MB 私有块 {0} 个 / 合计 {1}（占私有 {2}%）", s.BigAllocations.Count, MB(s.BigBytes), s.PrivCommit > 0 ? (int)(s.BigBytes * 100 / s.PrivCommit) : 0));
            // Lists up to the 12 largest blocks, six per line. Each line starts with "#n" and the
            // following entries are joined with " + ". For example, 8 blocks give one line for 1–6
            // and one for 7–8.
            for (int i = 0; i * 6 < show; i++) { var line = new StringBuilder("             "); for (int j = i * 6; j < s.BigAllocations.Count && j < (i + 1) * 6 && j < 12; j++) { line.Append(j > i * 6 ? " + " : "#").Append(j + 1).Append(' ').Append(MB(s.BigAllocations[j])); } sb.AppendLine(line.ToString()); }
            sb.AppendLine(Localizer.T("           分档   : ") + Localizer.Tf("≥32MB {0} 块 {1}", s.Count32, MB(s.Bytes32)) + " | " + Localizer.Tf("8–32MB {0} 块 {1}", s.Count8To32, MB(s.Bytes8To32)) + " | " + Localizer.Tf("2–8MB {0} 块 {1}", s.Count2To8, MB(s.Bytes2To8)));
            sb.AppendLine(Localizer.Tf("           其余   : 映射 {0}  映像 {1}  私有保留 {2}", MB(s.MapCommit), MB(s.ImgCommit), MB(s.PrivReserve)));
            // The "since" label reads "open" once any phase has been recorded, and "startup"
            // otherwise.
            sb.AppendLine(Localizer.Tf("私有峰值 : {0} @ {1}（本档自 {2} 起，采样 {3} 次）", MB(_privCommitPeak), _privCommitPeakAt, _memPhases.Count > 0 ? Localizer.T("打开") : Localizer.T("启动"), _privCommitPeakSamples));
            // Phases are printed in the order they were added, each with its private commit in MB
            // to one decimal.
            if (_memPhases.Count > 0) { var line = new StringBuilder(Localizer.T("分阶段   : ")); for (int i = 0; i < _memPhases.Count; i++) { if (i > 0) line.Append(" → "); line.Append(Localizer.T(_memPhases[i].Label)).Append(' ').Append((_memPhases[i].PrivCommit / (1024.0 * 1024.0)).ToString("F1")); } line.Append(Localizer.T(" MB（私有已提交，每档一次 7ms 扫描，只读不锁）")); sb.AppendLine(line.ToString()); }
            sb.AppendLine(string.IsNullOrEmpty(_lohReclaimNote) ? Localizer.T("试压 G   : 未做（Ctrl+Shift+G = 一次压缩式全回收，看上面那些 ≥2MB 大块能不能要回来）") : Localizer.T("试压 G   : ") + _lohReclaimNote);
            _memProbeAddrText = sb.ToString();
            // The tick is stored only after a successful rebuild, which starts the next 2.5 s
            // throttle window.
            _memProbeAddrTick = now;
        }

        #region 视图与快捷键
        /// <summary>Ctrl 组合的视图快捷键：缩放、适应窗口、细线切换、打印。</summary>
        private bool TryHandleViewShortcuts(Key key)
        {
            // Only Ctrl is checked, not Shift, so a Ctrl+Shift press with one of these keys also
            // matches here.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)) return false;
            // In Markdown flow, Ctrl+1 and Ctrl+0 both reset the flow zoom. In page view, Ctrl+1
            // sets zoom to 1.0 and Ctrl+0 fits the page to the window.
            if (key == Key.D1 || key == Key.NumPad1) { if (_mdFlowActive) ResetMdFlowZoom(); else ApplyZoom(1.0); return true; }
            if (key == Key.D0 || key == Key.NumPad0) { if (_mdFlowActive) ResetMdFlowZoom(); else FitToWindow(); return true; }
            if (key == Key.D5 || key == Key.NumPad5) { ToggleThinLinesByShortcut(); return true; }
            if (key == Key.OemPlus || key == Key.Add) { StepZoom(+1); return true; }
            if (key == Key.OemMinus || key == Key.Subtract) { StepZoom(-1); return true; }
            if (key == Key.P)
            {
                // Ctrl+P = 打印
                if (BtnPrint != null && BtnPrint.IsEnabled) BtnPrint_Click(null, null);
                // Ctrl+P is reported as handled even when the print button is missing or disabled,
                // so the keystroke goes no further.
                return true;
            }
            return false;
        }
        #endregion

        #region 页面导航
        private void HandlePageFlipKey(Key key)
        {
            // The page count is read before the Markdown branch, but only the single-page path
            // uses it.
            int pcnt = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageCount() : 0;
            // Markdown 流式：PageUp/PageDown 滚文档，与单页翻页分流
            if (_mdFlowActive)
            {
                if (MdFlowScroll != null)
                {
                    if (key == Key.PageUp) MdFlowScroll.PageUp();
                    else if (key == Key.PageDown) MdFlowScroll.PageDown();
                }
                return;
            }
            // With zero or one page there is nothing to flip to.
            if (pcnt <= 1) return;
            // Page flips are blocked during a drawing step or paste mode, which keeps an
            // unfinished operation on its current page.
            if (_drawStep != 0 || _pasteMode) return;
            int np = key == Key.PageUp ? _currentPage - 1 : _currentPage + 1;
            // Targets outside 0..pcnt-1 are ignored, so there is no wrap-around at the first or
            // last page.
            if (np >= 0 && np < pcnt) LoadPage(np, false);
        }
        #endregion

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing does nothing when there is neither an open document nor loaded PDF bytes.
            if (!HasOpenDocument && _openedPdfBytes == null) return;
            // A false return from PromptSave aborts the close and leaves the document open.
            if (!PromptSave()) return;
            CloseDocumentCore();
        }

        /// <summary>关闭文档本体：清空文档状态与界面，空闲时压缩回收内存。</summary>
        private void CloseDocumentCore()
        {
            _openSeq++;
            CleanupTmpFile();
            CleanupPdfSnapshotTmpFiles();
            DisposePdfElementManager();
            ClearAll();
            _openedFilePath = ""; RememberOpenStamp(""); _openedPdfBytes = null;
            // Drops the page bitmap and resets the renderer's viewport, so the idle check below
            // sees an empty source.
            BgImage.Source = null; _bgRender.ResetViewport();
            CanvasBorder.Visibility = Visibility.Collapsed;
            _currentPage = 0; PanelNav.Visibility = Visibility.Collapsed; 
            // 关闭时总是重置为一级分组选择器
            SetEditGroup("None", true);
            UIElement subSel = FindName("PanelShapeSubSelector") as UIElement;
            if (subSel != null) subSel.Visibility = Visibility.Collapsed;
            if (PropStack != null) PropStack.SelectedIndex = 0;
            ClearSel(false);
            UpdatePdfElemPanel(null);
            UpdateSelectionStatus();
            UpdateDeleteSelBtnVisibility();
            UpdateLockSectionVisibility();
            // Dirty is cleared only after the UI has been reset.
            Cursor = Cursors.Arrow; UpdateWindowTitle(); UpdateFileUI(false); Dirty = false;

            // Deferred to ApplicationIdle so the UI finishes updating first. The guard skips the
            // work if a new document was opened before idle arrived.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (_openedPdfBytes != null || BgImage.Source != null) return;
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // A forced, blocking, compacting gen-2 collection runs, then pending finalizers,
                // then a second pass. Objects released by finalizers can only be reclaimed in that
                // second pass.
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                TrimWorkingSet();
            }));
        }

        /// <summary>
        /// Maps the center of ViewportBorder into MainCanvas coordinates. It falls back to the
        /// canvas's own center when the viewport has no size yet or the transform throws.
        /// </summary>
        private Point GetVisibleCanvasCenter()
        {
            try
            {
                double vw = ViewportBorder.ActualWidth;
                double vh = ViewportBorder.ActualHeight;
                if (vw <= 0 || vh <= 0) return new Point(MainCanvas.ActualWidth / 2.0, MainCanvas.ActualHeight / 2.0);
                Point screenCenter = new Point(vw / 2.0, vh / 2.0);
                Point canvasCenter = ViewportBorder.TransformToVisual(MainCanvas).Transform(screenCenter);
                return canvasCenter;
            }
            catch { return new Point(MainCanvas.ActualWidth / 2.0, MainCanvas.ActualHeight / 2.0); }
        }
    }
}
