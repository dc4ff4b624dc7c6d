/*
 * Holds the PDF-side helpers of the main window: choosing fonts for PdfSharp text, keeping large
 * undo snapshots in temp files and sweeping leftover temp files, opening documents with PdfSharp
 * behind a password and PDFium-rewrite fallback, rubber-band selection, and the erase tool. The
 * rectangle or circle erase runs UpdateEraseBand on each mouse move and FinishEraseBand on
 * release. The polygon erase runs ErasePolyClick on each click, UpdateErasePolyPreview on moves
 * and FinishErasePoly to close. Both erase paths share _erasePolyPts, _eraseBandPath and the
 * CanvasBorder size. They turn a canvas-space region into page user space, plus a solid or mosaic
 * fill pattern.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace TelraNia
{
    public partial class MainWindow
    {
        #region PDF

        /// <summary>
        /// Keeps the requested family if it covers the text. Otherwise it tries a CJK family (for
        /// text with CJK) or Arial, and switches only if that fallback covers the text; if neither
        /// covers it, the requested family stays. With no family given, the fallback is used
        /// without a coverage check.
        /// </summary>
        private static PdfSharp.Drawing.XFont PickXFont(string text, double fs, bool bold, string? familyName)
        {
            string useFamily = familyName;
            if (!string.IsNullOrEmpty(useFamily) && !FontCoversText(useFamily, text))
            {
                string fallback = HasCjk(text) ? PdfCjkFamily() : "Arial";
                if (FontCoversText(fallback, text)) useFamily = fallback;
            }
            if (string.IsNullOrEmpty(useFamily))
                useFamily = HasCjk(text) ? PdfCjkFamily() : "Arial";
            return new PdfSharp.Drawing.XFont(useFamily!, fs,
                bold ? PdfSharp.Drawing.XFontStyleEx.Bold : PdfSharp.Drawing.XFontStyleEx.Regular);
        }

        /// <summary>
        /// The pending path is forgotten only when TryDeleteTemp reports success, so a failed
        /// delete keeps the path for another attempt.
        /// </summary>
        private void CleanupTmpFile()
        {
            if (global::Rendering.AtomicFile.TryDeleteTemp(_pendingTmpFile))
                _pendingTmpFile = null;
        }

        // 小于 10 MB 的快照直接留在内存；更大的写进临时文件，需要时再读回（写盘失败则仍留在内存）。
        private Func<byte[]> MakeSnapshotGetter(byte[] bytes)
        {
            // The threshold is 10,485,760 bytes, so a buffer of exactly 10 MB stays in memory; a
            // null buffer yields a getter that returns null.
            if (bytes == null || bytes.Length <= 10L * 1024 * 1024)
                return () => bytes;
            try
            {
                // The name is anno_snap_<pid>_<guid>.tmp. The "N" GUID format has no underscores,
                // so splitting on '_' gives exactly four parts, which CleanStaleSnapshotTmpFiles
                // relies on to read the owner pid.
                string path = Path.Combine(Path.GetTempPath(),
                    "anno_snap_" + _selfPid.ToString() + "_" + Guid.NewGuid().ToString("N") + ".tmp");
                var snap = SnapshotFile.Create(path, bytes);
                // Recorded so CleanupPdfSnapshotTmpFiles can delete it when this process drops its
                // snapshots.
                _pdfSnapshotTmpFiles.Add(path);
                return () => snap.ReadAllBytes();
            }
            catch
            {
                // If the file cannot be written, the snapshot stays in memory and the getter
                // behaves as for a small buffer.
                return () => bytes;
            }
        }

        // 清理以前残留的快照临时文件：所属进程已不在的直接删；认不出所属进程的，超过 1 小时才删。
        private static void CleanStaleSnapshotTmpFiles()
        {
            try
            {
                foreach (string path in Directory.GetFiles(Path.GetTempPath(), "anno_snap_*.tmp"))
                {
                    try
                    {
                        // Splits a name such as anno_snap_1234_<guid> into "anno", "snap", "1234"
                        // and the guid; parts[2] is the owner pid.
                        string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
                        if (parts.Length == 4 && int.TryParse(parts[2], out int pid))
                        {
                            // This process's own files are left to CleanupPdfSnapshotTmpFiles.
                            if (pid == _selfPid) continue;
                            bool alive;
                            try
                            {
                                // GetProcessById throws ArgumentException when no process has that
                                // id, which marks the owner as gone. Any other failure counts as
                                // alive, so the file is kept.
                                using (var proc = Process.GetProcessById(pid))
                                    alive = !proc.HasExited;
                            }
                            catch (ArgumentException) { alive = false; }
                            catch { alive = true; }
                            if (alive) continue;
                        }
                        else if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromHours(1))
                        {
                            continue;
                        }
                        File.Delete(path);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 最近文件所在的每个目录各扫一遍，清掉原子写入留下的孤立临时文件。
        private static void SweepStaleTmpNearRecentFiles()
        {
            try
            {
                // Case-insensitive, so a directory reached through differently cased paths is
                // cleaned only once.
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in ReadRecentFilesFromDisk())
                {
                    string? dir = null;
                    // A malformed recent-file entry can make GetDirectoryName throw; such entries
                    // are skipped, as are root paths that give no directory.
                    try { dir = Path.GetDirectoryName(file); } catch { }
                    if (!string.IsNullOrEmpty(dir) && dirs.Add(dir!))
                        global::Rendering.AtomicFile.CleanupOrphans(dir!);
                }
            }
            catch { }
        }

        /// <summary>
        /// Passing -1 as both the minimum and maximum working-set size asks Windows to trim this
        /// process's working set as far as it can.
        /// </summary>
        private static void TrimWorkingSet()
        {
            try
            {
                using (var proc = Process.GetCurrentProcess())
                    SetProcessWorkingSetSize(proc.Handle, new IntPtr(-1), new IntPtr(-1));
            }
            catch { }
        }

        // PdfSharp 打开失败时：先带密码重试，再用 PDFium 重写出的副本重试（同一份字节只转换一次）；
        // 仍失败则抛出最初的异常。
        private PdfSharp.Pdf.PdfDocument OpenPdfSharpDoc(byte[] bytes, PdfDocumentOpenMode mode)
        {
            try
            {
                // First attempt: open directly with no password.
                return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), mode);
            }
            catch (Exception openEx)
            {
                // The password retry runs only when one is stored; its failure falls through to
                // the PDFium rewrite.
                if (!string.IsNullOrEmpty(_pdfPassword))
                {
                    try
                    {
                        return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), _pdfPassword!, mode);
                    }
                    catch
                    {
                    }
                }

                // Cached by array reference, so the same byte array is converted by PDFium only
                // once and later opens reuse the rewritten copy.
                byte[]? prev = bytes == _pdfSharpCompatSrc && _pdfSharpCompatOut != null
                    ? _pdfSharpCompatOut
                    : TryNormalizePdfViaPdfium(bytes);
                // No usable copy, so the original PdfSharp exception is rethrown.
                if (prev == null)
                    throw;
                _pdfSharpCompatSrc = bytes;
                _pdfSharpCompatOut = prev;
                try
                {
                    return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(prev), mode);
                }
                catch
                {
                    // Rethrows the first PdfSharp failure with its stack trace intact, so callers
                    // see why the real file failed rather than why the copy did.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(openEx).Throw();
                    throw;
                }
            }
        }

        // The copy is written without encryption (PdfSharp's Modify mode needs the owner password);
        // what is finally saved gets its protection from the save path (_sourceProtection).
        private byte[]? TryNormalizePdfViaPdfium(byte[] bytes)
        {
            try
            {
                using var tmp = new PdfElementManager();
                // The stored password is passed through NormalizePdfPassword; a load failure
                // returns null, and OpenPdfSharpDoc then rethrows its original error.
                if (!tmp.Load(bytes, NormalizePdfPassword(_pdfPassword)))
                    return null;
                return PdfNativeApi.SaveToBytes(tmp.DocHandle, PdfNativeApi.FPDF_REMOVE_SECURITY);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes every recorded snapshot file and ignores failures, then clears the list either
        /// way. A file that could not be deleted still carries this pid, so
        /// CleanStaleSnapshotTmpFiles removes it in a later run once this process is gone.
        /// </summary>
        private void CleanupPdfSnapshotTmpFiles()
        {
            if (_pdfSnapshotTmpFiles.Count == 0)
                return;
            foreach (string dst in _pdfSnapshotTmpFiles)
            {
                try
                {
                    if (File.Exists(dst))
                        File.Delete(dst);
                }
                catch { }
            }
            _pdfSnapshotTmpFiles.Clear();
        }

        /// <summary>
        /// Cancels a band drag without selecting anything: clears the flag, hides the rectangle and
        /// releases the viewport's mouse capture.
        /// </summary>
        private void AbortRubberBand()
        {
            _isRubberBanding = false;
            if (_rubberBandRect != null) _rubberBandRect.Visibility = Visibility.Collapsed;
            try { ViewportBorder.ReleaseMouseCapture(); } catch { }
        }

        private void UpdateRubberBand(Point cur)
        {
            if (_rubberBandRect == null) return;
            // Normalises the drag so it works in any direction. Start (100,50) and cursor (40,80)
            // give left 40, top 50, width 60, height 30.
            double x = Math.Min(_rubberBandStart.X, cur.X);
            double y = Math.Min(_rubberBandStart.Y, cur.Y);
            Canvas.SetLeft(_rubberBandRect, x);
            Canvas.SetTop(_rubberBandRect, y);
            _rubberBandRect.Width = Math.Max(0, Math.Abs(cur.X - _rubberBandStart.X));
            _rubberBandRect.Height = Math.Max(0, Math.Abs(cur.Y - _rubberBandStart.Y));
        }

        private void FinishRubberBand(Point endPt)
        {
            double x = Math.Min(_rubberBandStart.X, endPt.X);
            double y = Math.Min(_rubberBandStart.Y, endPt.Y);
            double x2 = Math.Max(_rubberBandStart.X, endPt.X);
            double y2 = Math.Max(_rubberBandStart.Y, endPt.Y);
            var band = new Rect(x, y, x2 - x, y2 - y);

            // A band under 3 DIP in both directions is treated as a click and selects nothing. A
            // 2×100 band still proceeds.
            if (band.Width < 3 && band.Height < 3) return;
            NoteBandRect(band);

            // PDF page elements are band-selected only in Select mode and only when any exist; the
            // loop below handles annotations.
            if (_mode == "Select" && _pdfElems.Count > 0)
                HandlePdfElemRubberBandSelect(band);

            foreach (var bv in MainCanvas.AllVisuals.OfType<BaseVisual>())
            {
                // PDF element visuals were already handled above, so they are skipped here.
                if (bv is PdfElementVisual) continue;
                if (!CanSelectVisual(bv)) continue;
                var vb = bv.GetBounds();
                if (vb.IsEmpty || !band.IntersectsWith(vb)) continue;
                // With _selContainOnly, an annotation must lie wholly inside the band; otherwise
                // touching it is enough.
                if (_selContainOnly && !band.Contains(vb)) continue;
                // Already-selected visuals are skipped, so the band adds to the existing
                // selection.
                if (_selection.Contains(bv)) continue;
                _selection.Add(bv);
                bv.IsSelected = true;
                bv.Render();
            }

            var pdfVisuals = _selection.OfType<PdfElementVisual>().ToList();
            var actVisuals = _selection.Where(s => s is not PdfElementVisual).ToList();
            // A selection never mixes PDF elements and annotations: the larger group wins and a
            // tie goes to PDF elements. For example, 3 elements and 2 annotations deselects the
            // annotations, while 1 element and 2 annotations clears the element selection.
            if (pdfVisuals.Count > 0 && actVisuals.Count > 0)
            {
                if (pdfVisuals.Count >= actVisuals.Count)
                {
                    foreach (var ann in actVisuals) { ann.IsSelected = false; ann.Render(); }
                    _selection.RemoveAll(s => s is not PdfElementVisual);
                }
                else
                {
                    ClearPdfElemSelection();
                }
            }

            if (_selection.Count == 0) return;

            // With mixed types the property panel goes back to its first page; otherwise it is
            // filled from the most recently added item.
            if (!AreAllSameType(_selection)) PropStack.SelectedIndex = 0;
            else FillPanel(_selection[_selection.Count - 1]);
            UpdateLockSectionVisibility();
            UpdateDeleteSelBtnVisibility();
            UpdateSelectionStatus();
        }

        #region 拭除

        // 模态弹窗，警告图标。
        private void EraseAbortNotice(string msg)
            => UiMessageBox.Show(this, msg, "拭除", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Resets both erase modes at once and empties the collected polygon vertices. The preview
        /// path is hidden, not cleared.
        /// </summary>
        private void AbortEraseBand()
        {
            _isEraseBand = false;
            _isErasePoly = false;
            _erasePolyPts.Clear();
            if (_eraseBandPath != null) _eraseBandPath.Visibility = Visibility.Collapsed;
            try { ViewportBorder.ReleaseMouseCapture(); } catch { }
        }

        // 矩形：起点任意一角，终点是鼠标当前位置，归一成左上角 + 正的宽 / 高。
        // 圆形：以起点为圆心、到鼠标当前位置的距离为半径，取其外切正方形。
        private Rect EraseBandBox(Point cur)
        {
            Rect box;
            if (_eraseShape == EraseShapeKind.Circle)
            {
                // Example: start (100,100) with cursor (130,140) gives d = 50 and box
                // (50,50,100,100).
                double d = (cur - _eraseBandStart).Length;
                box = new Rect(_eraseBandStart.X - d, _eraseBandStart.Y - d, 2 * d, 2 * d);
            }
            else
            {
                double x = Math.Min(_eraseBandStart.X, cur.X);
                double y = Math.Min(_eraseBandStart.Y, cur.Y);
                double x2 = Math.Max(_eraseBandStart.X, cur.X);
                double y2 = Math.Max(_eraseBandStart.Y, cur.Y);
                box = new Rect(x, y, x2 - x, y2 - y);
            }
            // 把这一帧的框掐进页面范围（上面负责“外切”的那步即便越界，拭除范围也只在页面内生效）。
            double canvasW = CanvasBorder.Width;
            double canvasH = CanvasBorder.Height;
            // Clipping is skipped while the page size is zero or not yet measured (NaN).
            if (canvasW > 0 && canvasH > 0 && !double.IsNaN(canvasW) && !double.IsNaN(canvasH))
            {
                box.Intersect(new Rect(0, 0, canvasW, canvasH));
                // A box lying wholly off the page becomes Rect.Empty, which EraseBandRegion turns
                // into null.
                if (box.IsEmpty) return Rect.Empty;
            }
            return box;
        }

        // 把一个点（屏幕点击 / 鼠标当前位置）钳回页面范围内，与拭除框裁进页面那步同一条准绳。
        // 已在页内的点原封不动；尺寸还没量到手时照旧原样返回。
        private Point ClampToCanvas(Point p)
        {
            double cw = CanvasBorder.Width, ch = CanvasBorder.Height;
            if (cw <= 0 || ch <= 0 || double.IsNaN(cw) || double.IsNaN(ch)) return p;
            // Example: on a 600×800 page, (-5,700) becomes (0,700).
            return new Point(Math.Max(0, Math.Min(cw, p.X)), Math.Max(0, Math.Min(ch, p.Y)));
        }

        private EraseRegion? EraseBandRegion(Point cur)
        {
            Rect box = EraseBandBox(cur);
            if (box.IsEmpty) return null;
            return EraseRegion.MakeBox(box, _eraseShape);
        }

        // 多边形面积不足 16 DIP²，或矩形 / 圆的宽高不足 4 DIP，都算太小。
        private static bool EraseRegionTooSmall(EraseRegion? region)
        {
            if (region == null || !region.IsValid) return true;
            if (region.Kind == EraseShapeKind.Polygon)
                return Math.Abs(EraseCut.SignedArea(region.Poly)) < 16;
            Rect b = region.Bounds;
            double w = b.Width;
            double h = b.Height;
            // Clipping can make a circle's bounds non-square, so its shorter side decides. Bounds
            // of 10×3 count as 3×3 and are too small.
            if (region.Kind == EraseShapeKind.Circle)
                w = h = Math.Min(b.Width, b.Height);
            // Written as !(w >= 4) so a NaN size also counts as too small.
            return !(w >= 4) || !(h >= 4);
        }

        // 用拭除图形自己的几何画预览虚线。
        private void PaveEraseBandPath(EraseRegion? region)
        {
            if (_eraseBandPath == null) return;
            if (region == null || !region.IsValid)
            {
                _eraseBandPath.Visibility = Visibility.Collapsed;
                return;
            }
            Rect b = region.Bounds;
            // A throwaway EraseVisual is built only to reuse its geometry code, so the preview
            // matches the final erase shape. Polygon vertices are copied into a new list.
            Geometry? geo = new EraseVisual
            {
                StartPoint = b.TopLeft,
                EndPoint = new Point(b.Right, b.Bottom),
                Shape = region.Kind,
                Poly = region.Kind == EraseShapeKind.Polygon && region.Poly != null ? new List<Point>(region.Poly) : null,
            }.BuildGeometry();
            if (geo == null)
            {
                _eraseBandPath.Visibility = Visibility.Collapsed;
                return;
            }
            _eraseBandPath.Data = geo;
            _eraseBandPath.Visibility = Visibility.Visible;
        }

        private void UpdateEraseBand(Point cur)
            => PaveEraseBandPath(EraseBandRegion(cur));

        /// <summary>
        /// A too-small rectangle or circle is dropped silently; only the polygon path shows a
        /// notice.
        /// </summary>
        private void FinishEraseBand(Point endPt)
        {
            var region = EraseBandRegion(endPt);
            if (EraseRegionTooSmall(region)) return;
            ApplyErase(region);
        }

        // 已有三个以上顶点时，双击或点回第一个顶点附近（8 DIP 内）即结账；
        // 否则把点击点吸附到附近的图形线条上、钳进页面，作为新的顶点。
        private void ErasePolyClick(Point pt, int clickCount)
        {
            // Closes the polygon once it has at least 3 vertices and the user double-clicks or
            // clicks within 8 DIP of the first vertex. With vertices (0,0),(50,0),(50,50), a click
            // at (5,5) is about 7.07 away and closes the polygon without being added.
            if (_erasePolyPts.Count >= 3
                && (clickCount >= 2 || (pt - _erasePolyPts[0]).Length <= 8))
            {
                FinishErasePoly();
                return;
            }
            // Snapping runs before clamping, so a vertex snapped onto a nearby shape line still
            // cannot leave the page.
            Point snapped = ClampToCanvas(SnapToShapeGroup(pt, null, 8, _erasePolyPts));
            _erasePolyPts.Add(snapped);
            _isErasePoly = true;
            // The first polygon click also ends any rectangle or circle band in progress.
            _isEraseBand = false;
            if (_eraseBandPath != null) _eraseBandPath.Visibility = Visibility.Visible;
            UpdateErasePolyPreview(snapped);
        }

        // 钉好的顶点 + 一个跟着鼠标走的顶点；两个点之间显示直线，三个点往后显示多边形。
        // 复用 EraseBandPath 来画。
        private void UpdateErasePolyPreview(Point cur)
        {
            if (_erasePolyPts.Count == 0) return;
            cur = ClampToCanvas(cur);
            if (_erasePolyPts.Count == 1)
            {
                if (_eraseBandPath != null)
                {
                    _eraseBandPath.Data = new LineGeometry(_erasePolyPts[0], cur);
                    _eraseBandPath.Visibility = Visibility.Visible;
                }
                return;
            }
            // The cursor is appended only to this preview list; _erasePolyPts still holds just the
            // committed vertices.
            var preview = new List<Point>(_erasePolyPts) { cur };
            PaveEraseBandPath(EraseRegion.MakePolygon(preview));
        }

        private void FinishErasePoly()
        {
            // Copied first because AbortEraseBand empties _erasePolyPts.
            var pts = new List<Point>(_erasePolyPts);
            AbortEraseBand();            // 复位预览 / 状态（不涉及页面像素）——点数不够也照样全部撤干净
            if (pts.Count < 3) return;   // 没摆下三个顶点 → 视为没拭除

            var region = EraseRegion.MakePolygon(pts);
            if (EraseRegionTooSmall(region))
            {
                // 16d.ToString("F0") prints "16", matching the area threshold in
                // EraseRegionTooSmall.
                EraseAbortNotice("这几个点没能围出足够大的区域（三点共线或面积不足 " + 16d.ToString("F0") + " DIP²），这一刀已取消，文档与标注都没有改动。");
                return;
            }
            ApplyErase(region);
        }

        // 把画布坐标下的拭除区域逐点换算成页面用户空间的多边形。
        private bool TryCanvasRegionToUserRegion(int page, EraseRegion canvasRegion, out EraseRegion? userRegion)
        {
            userRegion = null;
            if (_pdfManager == null || !_pdfManager.IsLoaded) return false;
            if (canvasRegion == null || !canvasRegion.IsValid) return false;
            double canvasW = CanvasBorder.Width;
            double canvasH = CanvasBorder.Height;
            // The !(x > 1) form also rejects NaN, so any unmeasured canvas, page size or scale
            // makes the conversion fail instead of producing bad coordinates.
            if (!(canvasW > 1) || !(canvasH > 1) || double.IsNaN(canvasW) || double.IsNaN(canvasH)) return false;
            var (pdfW, pdfH) = _pdfManager.GetPageSizePt(page);
            if (!(pdfW > 1) || !(pdfH > 1)) return false;
            var (sx, sy) = _pdfManager.GetPageScaleFor(page, canvasW, canvasH);
            if (!(sx > 1e-9) || !(sy > 1e-9) || double.IsNaN(sx) || double.IsNaN(sy)) return false;
            int rot = _pdfManager.GetPageRotation(page);
            _pdfManager.GetVisibleBoxOrigin(page, out double ox, out double oy);

            // Every shape is reduced to its outline points and mapped point by point, so the
            // user-space result is always a polygon, even for rectangles and circles.
            var outline = canvasRegion.Outline();
            if (outline.Count < 3) return false;
            var userPts = new List<Point>(outline.Count);
            foreach (Point p in outline)
            {
                PdfElementManager.MapCanvasPointToPdfPoint(rot, p.X, p.Y, pdfW, pdfH, sx, sy, ox, oy, out double ux, out double uy);
                if (double.IsNaN(ux) || double.IsNaN(uy)) return false;
                userPts.Add(new Point(ux, uy));
            }
            var region = EraseRegion.MakePolygon(userPts);
            Rect b = region.Bounds;
            // Rejects outlines that collapse to a line or a point after mapping.
            if (!(b.Width > 0) || !(b.Height > 0)) return false;
            userRegion = region;
            return true;
        }

        // 画布坐标下的填充样式：纯色，或按格子切好的马赛克。
        private static bool TryBuildCanvasErasePattern(EraseRegion canvasRegion, string style, Color cover, double block, out ErasePattern? pat)
        {
            pat = null;
            if (canvasRegion == null || !canvasRegion.IsValid) return false;
            // Non-mosaic styles become a plain fill in the cover colour, with no cells.
            if (!EraseVisual.IsMosaic(style))
            {
                pat = ErasePattern.Blank(cover);
                return true;
            }
            Rect b = canvasRegion.Bounds;
            if (!(b.Width > 0) || !(b.Height > 0)) return false;
            // The block size is clamped first, then CellPlan splits the region's bounds into cols
            // × rows cells; the cells are built row by row.
            EraseVisual.CellPlan(b, EraseVisual.ClampBlock(block), out double cellW, out double cellH, out int cols, out int rows);
            if (cols < 1 || rows < 1) return false;
            var cells = new List<Rect>(cols * rows);
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    cells.Add(EraseVisual.CellRect(b, cellW, cellH, col, row));
            if (cells.Count == 0) return false;
            pat = ErasePattern.MosaicOf(cover, EraseVisual.BlankColor, cells);
            return true;
        }

        // 同上，但马赛克格子换算到页面用户空间。
        private bool TryBuildErasePattern(int page, EraseRegion canvasRegion, string style, Color cover, double block, out ErasePattern? pat)
        {
            pat = null;
            if (_pdfManager == null || !_pdfManager.IsLoaded) return false;
            if (canvasRegion == null || !canvasRegion.IsValid) return false;
            double canvasW = CanvasBorder.Width;
            double canvasH = CanvasBorder.Height;
            // These size and scale checks also run for the plain style, so even a solid fill fails
            // while the page is unmeasured.
            if (!(canvasW > 1) || !(canvasH > 1) || double.IsNaN(canvasW) || double.IsNaN(canvasH)) return false;
            var (pdfW, pdfH) = _pdfManager.GetPageSizePt(page);
            if (!(pdfW > 1) || !(pdfH > 1)) return false;
            var (sx, sy) = _pdfManager.GetPageScaleFor(page, canvasW, canvasH);
            if (!(sx > 1e-9) || !(sy > 1e-9) || double.IsNaN(sx) || double.IsNaN(sy)) return false;
            int rot = _pdfManager.GetPageRotation(page);
            _pdfManager.GetVisibleBoxOrigin(page, out double ox, out double oy);

            if (!EraseVisual.IsMosaic(style))
            {
                pat = ErasePattern.Blank(cover);
                return true;
            }
            Rect b = canvasRegion.Bounds;
            if (!(b.Width > 0) || !(b.Height > 0)) return false;
            EraseVisual.CellPlan(b, EraseVisual.ClampBlock(block), out double cellW, out double cellH, out int cols, out int rows);
            if (cols < 1 || rows < 1) return false;
            var cells = new List<Rect>(cols * rows);
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    Rect cell = EraseVisual.CellRect(b, cellW, cellH, col, row);
                    // One cell that fails to map cancels the whole pattern rather than leaving a
                    // partial mosaic.
                    if (!TryMapDipRectToUser(rot, cell, pdfW, pdfH, sx, sy, ox, oy, out Rect userCell))
                        return false;
                    cells.Add(userCell);
                }
            }
            if (cells.Count == 0) return false;
            pat = ErasePattern.MosaicOf(cover, EraseVisual.BlankColor, cells);
            return true;
        }

        // 把画布上的矩形四角换算到用户空间，取其外包矩形。
        private static bool TryMapDipRectToUser(int rot, Rect r, double pdfW, double pdfH, double sx, double sy, double ox, double oy, out Rect user)
        {
            user = Rect.Empty;
            // On a rotated page the mapped corners can come out in any order, so the min/max over
            // all four gives the axis-aligned user-space box.
            Point[] corners = { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (Point p in corners)
            {
                PdfElementManager.MapCanvasPointToPdfPoint(rot, p.X, p.Y, pdfW, pdfH, sx, sy, ox, oy, out double ux, out double uy);
                if (double.IsNaN(ux) || double.IsNaN(uy) || double.IsInfinity(ux) || double.IsInfinity(uy))
                    return false;
                if (ux < minX) minX = ux;
                if (ux > maxX) maxX = ux;
                if (uy < minY) minY = uy;
                if (uy > maxY) maxY = uy;
            }
            // A cell that maps to zero width or height is rejected.
            if (!(maxX > minX) || !(maxY > minY)) return false;
            user = new Rect(minX, minY, maxX - minX, maxY - minY);
            return true;
        }
        #endregion

        #endregion
    }
}
