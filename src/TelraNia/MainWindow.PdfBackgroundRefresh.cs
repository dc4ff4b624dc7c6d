/*
 * Rebuilds the current PDF page's background after pending edits, then resyncs the element visuals
 * on the canvas with the reloaded document. Edits are applied first, the document is reloaded from
 * the stored bytes, the page is re-rendered at a pixel size derived from the canvas, zoom and
 * monitor DPI, and element bounds are re-mapped from page points to canvas units. A swap flag
 * separates failures before the reload point, which leave elements alone, from failures after it,
 * which strip every PDF element and handle-dependent undo entry. A small color picker bridges WPF
 * colors to the WinForms dialog.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Rendering;
using WinForms = System.Windows.Forms;

namespace TelraNia;

public partial class MainWindow : Window
{
    private RefreshResult RefreshPdfBackground()
    {
        if (_pdfManager == null || !_pdfManager.IsLoaded)
        {
            return RefreshResult.NoOp;
        }

        // Without pending edits nothing is reloaded, so callers get NoOp and the canvas stays
        // untouched.
        if (!_pdfManager.HasPendingEdits)
        {
            return RefreshResult.NoOp;
        }

        InvalidatePdfThinLineProbe();

        bool swapCommitted = false;
        try
        {
            // A null result from applying edits ends the refresh right here with FailedAfterSwap,
            // bypassing the catch block's cleanup and messages.
            if (ApplyPdfEditsOrRollback(true) == null)
            {
                return RefreshResult.FailedAfterSwap;
            }

            if (!_pdfManager.Load(_openedPdfBytes, NormalizePdfPassword(_pdfPassword)))
            {
                // The flag is set before throwing so the catch block treats a failed reload like a
                // committed swap and clears the element visuals.
                swapCommitted = true;
                throw new InvalidOperationException("重新加载 PDF 文档失败（数据可能已损坏）。");
            }

            swapCommitted = true;
            _clip.ClearPdfElementClips();

            if (CanvasBorder.Width <= 0 || CanvasBorder.Height <= 0
                || double.IsNaN(CanvasBorder.Width) || double.IsNaN(CanvasBorder.Height))
            {
                throw new InvalidOperationException("CanvasBorder 尺寸尚未就绪（NaN 或 0）。");
            }
            (double wPt, double hPt) = _pdfManager.GetPageSizePt(_currentPage);
            double rawPageW = wPt;
            double userScaleForRender = CanvasScale != null ? CanvasScale.ScaleX : 1.0;
            double monitorDpiScale = 1.0;
            // If the DPI query throws, the scale stays at 1.0; a reported scale below 1.0 is also
            // raised to 1.0.
            try
            {
                DpiScale renderDpi = VisualTreeHelper.GetDpi(this);
                monitorDpiScale = Math.Max(renderDpi.DpiScaleX, renderDpi.DpiScaleY);
                if (monitorDpiScale < 1.0) monitorDpiScale = 1.0;
            }
            catch
            {
            }

            // Pixel size is canvas size times zoom times monitor scale, e.g. width 800, zoom 1.5,
            // scale 1.25 gives 1500 px; Max keeps it at least 1.
            int pxW = Math.Max(
                1,
                (int)Math.Round(CanvasBorder.Width * userScaleForRender * monitorDpiScale)
            );
            int pxH = Math.Max(
                1,
                (int)Math.Round(CanvasBorder.Height * userScaleForRender * monitorDpiScale)
            );
            // When this returns true the full-page bitmap render below is skipped and a viewport
            // render is tried instead; its result decides whether a null bitmap is acceptable.
            bool bgCacheHit = _bgRender.ExceedsFullPageBudget(pxW, pxH);
            bool thumbPreview =
                bgCacheHit && _bgRender.RenderViewport(_currentPage, pxW, pxH, true, true);
            if (pxW > 12000 || pxH > 12000)
            {
                // Both sides shrink by the same factor so the aspect ratio holds, e.g. 15000x9000
                // gives factor min(0.8, 1.33) = 0.8 and 12000x7200.
                double ds = Math.Min(12000.0 / pxW, 12000.0 / pxH);
                pxW = Math.Max(1, (int)(pxW * ds));
                pxH = Math.Max(1, (int)(pxH * ds));
            }

            float dpiF = (float)DpiCalculator.ComputeEdgeDpi(pxW, rawPageW);
            var newBmp = bgCacheHit
                ? null
                : PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, _currentPage, dpiF, true, 0);
            if (newBmp == null && !thumbPreview)
            {
                throw new InvalidOperationException($"第 {_currentPage + 1:D} 页渲染返回 null。");
            }

            if (newBmp != null)
            {
                System.Windows.Media.ImageSource oldBgSource = BgImage.Source;
                // The old source is kept and released only after the new bitmap is assigned and
                // the viewport state is updated.
                BgImage.Source = null;
                BgImage.Source = newBmp;
                _bgRender.ResetViewport();
                _bgRender.Dpi = (int)Math.Round(dpiF);
                _bgRender.PixelWidth = pxW;
                _bgRender.LastCanvasW = CanvasBorder.Width;
                _bgRender.LastCanvasH = CanvasBorder.Height;
                PageRenderer.ReleaseImage(ref oldBgSource);
            }

            _pdfInteract.ClearHover();
            // ToList snapshots the modified elements because the loop removes them from _pdfElems
            // while iterating; each is also dropped from the canvas, the on-canvas set and the
            // selection.
            foreach (var stale in _pdfElems.Where(e => e.IsModified).ToList())
            {
                MainCanvas.RemoveVisual(stale);
                _pdfOnCanvas.Remove(stale);
                _pdfElems.Remove(stale);
                _selection.Remove(stale);
            }

            foreach (PdfElementVisual d2 in _pdfElems.Where((PdfElementVisual e) => !e.IsModified))
            {
                d2.Render();
            }

            double rcW = CanvasBorder.Width;
            double rcH = CanvasBorder.Height;
            if (rcW > 0 && rcH > 0 && _pdfElems.Count > 0)
            {
                // The scale maps page points to canvas units per axis, e.g. a 612 pt page on a
                // 612-unit canvas gives 1.0; a zero page size falls back to 1.0.
                _pdfManager.RebindHandles(_currentPage, _pdfElems, rcW, rcH);
                (double pgPtW, double pgPtH) = _pdfManager.GetPageSizePt(_currentPage);
                double rebindScX = pgPtW > 0 ? rcW / pgPtW : 1.0;
                double rebindScY = pgPtH > 0 ? rcH / pgPtH : 1.0;
                int rebindRot = _pdfManager.GetPageRotation(_currentPage);
                _pdfManager.GetVisibleBoxOrigin(_currentPage, out double boxOriginXPt, out double boxOriginYPt);
                foreach (PdfElementVisual pdfEl in _pdfElems.Where((PdfElementVisual e) => !e.IsModified))
                {
                    if (PdfNativeApi.FPDFPageObj_GetBounds(pdfEl.PdfHandle, out var bl,
                            out var bb, out var br, out var bt))
                    {
                        Rect mapped = PdfElementManager.MapBoundsUserToCanvas(
                            rebindRot, bl, bb, br, bt, pgPtW, pgPtH, rebindScX, rebindScY,
                            boxOriginXPt, boxOriginYPt);
                        // A mapped rectangle with no width or height is ignored, so the element
                        // keeps its previous BoundsRect.
                        if (mapped.Width > 0 && mapped.Height > 0)
                        {
                            pdfEl.BoundsRect = mapped;
                        }
                    }
                    // Selected elements are drawn again so their rendering follows the BoundsRect
                    // just assigned.
                    if (pdfEl.IsSelected) pdfEl.Render();
                }
            }

            // The first selected PDF element, or null when none is selected, drives the properties
            // panel.
            PdfElementVisual firstPdf = _selection.OfType<PdfElementVisual>().FirstOrDefault();
            UpdatePdfElemPanel(firstPdf);
            UpdatePdfStatusLabel();
            UpdateSelectionStatus();
            MarkDirty();
            UpdateButtonStates();
            return RefreshResult.Success;
        }
        catch (Exception refreshEx)
        {
            if (swapCommitted)
            {
                // Iterates a copy since elements leave the canvas inside the loop; only elements
                // still on the canvas are removed from it, then the list and selection are
                // cleared.
                foreach (PdfElementVisual pdfEl in _pdfElems.ToList())
                {
                    pdfEl.IsSelected = false;
                    if (_pdfOnCanvas.Contains(pdfEl))
                    {
                        MainCanvas.RemoveVisual(pdfEl);
                        _pdfOnCanvas.Remove(pdfEl);
                    }
                }
                _pdfElems.Clear();
                _selection.RemoveAll((BaseVisual s) => s is PdfElementVisual);
                // Undo entries that depend on element handles are purged together with the
                // elements.
                _undoCoord.PurgeHandleDependent();
                UpdatePdfElemPanel(null);
                UpdateSelectionStatus();
                UpdateButtonStates();

                UiMessageBox.Show(
                    this,
                    "刷新 PDF 背景时出错：" + refreshEx.Message + "\n文档已重新加载，但页面元素状态未能完全恢复，画布上的 PDF 元素已被清空以避免继续操作导致程序崩溃，请重新点击\"内容编辑\"进入编辑模式。",
                    "背景刷新失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return RefreshResult.FailedAfterSwap;
            }

            // Before the swap point the elements remain on the canvas, so the user is only warned.
            UiMessageBox.Show(this, "刷新 PDF 背景时出错：" + refreshEx.Message + "\n建议撤销后重试。",
                            "背景刷新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return RefreshResult.FailedBeforeSwap;
        }
    }

    /// <summary>
    /// Returns the chosen color with its alpha channel carried both ways, or null when the dialog
    /// is not confirmed with OK.
    /// </summary>
    private static System.Windows.Media.Color? PickColor(System.Windows.Media.Color init)
    {
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            Color = System.Drawing.Color.FromArgb(init.A, init.R, init.G, init.B),
            FullOpen = true
        };

        // The dialog is owned by the application's main window when one exists and has a window
        // handle; otherwise it opens without an owner.
        var owner = System.Windows.Application.Current?.MainWindow;
        var hwnd = System.IntPtr.Zero;
        if (owner != null)
            hwnd = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        var res = owner != null && hwnd != System.IntPtr.Zero
            ? dlg.ShowDialog(new ColorAlphaRow.WindowHandleWrapper(hwnd))
            : dlg.ShowDialog();

        return res == System.Windows.Forms.DialogResult.OK
            ? (System.Windows.Media.Color?)System.Windows.Media.Color.FromArgb(
                dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B)
            : (System.Windows.Media.Color?)null;
    }
}
