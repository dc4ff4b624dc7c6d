/*
 * Small state classes that MainWindow uses as callbacks. Each one holds the values a drawing step,
 * OCR or markdown job, page stepper, undo/redo action, predicate or file writer needs, and exposes
 * the method that gets passed as the delegate. The OCR and markdown workers run their job, put the
 * result into a separate completion object and post its method to the window's Dispatcher with
 * BeginInvoke. Each completion first compares its captured gen with the matching generation field
 * on the owner, such as _redactGen, _ocrGen, _ocrSearchGen or _mdPreviewGen, and drops replies
 * from older runs. The stepper classes continue a chained pass by calling an owner step method
 * with the next index and the same gen. The undo/redo classes move visuals through MainCanvas for
 * the page on screen and through the _pages lists for other pages.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow
    {
        private sealed partial class ImageCropPainter
        {
            /// <summary>
            /// Places src so that its origin lands at (OriginX - cropPt.X, OriginY - cropPt.Y) in
            /// crop space, then scales both position and size by Context.Scale. The size is pixel
            /// size times BaseScale times Context.Scale. For example, OriginX 100, cropPt.X 40 and
            /// Scale 2 put the left edge at 120.
            /// </summary>
            internal void Draw(DrawingContext drawingContext)
            {
                drawingContext.DrawImage(src, new Rect((OriginX - Context.cropPt.X) * Context.Scale, (OriginY - Context.cropPt.Y) * Context.Scale,
                    src.PixelWidth * BaseScale * Context.Scale, src.PixelHeight * BaseScale * Context.Scale));
            }
        }

        /// <summary>
        /// Draws the owner's _cmpVecB visuals into a cropped view, using the same crop-relative
        /// translation as ImageCropPainter so the vector layer lines up with the cropped image.
        /// </summary>
        private sealed class TransformedVisualsDrawer
        {
            /// <summary>
            /// Uniform scale applied to the visuals themselves. The translation is scaled
            /// separately by View.Scale.
            /// </summary>
            public double Scale;
            public double OriginX;
            public double OriginY;
            /// <summary>
            /// Supplies the crop origin, the crop scale and the owning window whose _cmpVecB list
            /// is drawn.
            /// </summary>
            public CropBitmapRequest View;

            internal void Draw(DrawingContext drawingContext)
            {
                // The matrix scales x and y equally and puts the translation in the offset terms,
                // so every visual drawn before Pop is scaled first and then shifted.
                drawingContext.PushTransform(new MatrixTransform(Scale, 0, 0, Scale,
                    (OriginX - View.cropPt.X) * View.Scale, (OriginY - View.cropPt.Y) * View.Scale));
                MainWindow.DrawVisualsInto(drawingContext, View.Owner._cmpVecB);
                // Pops the pushed transform so later drawing on the same context is not scaled or
                // shifted.
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// Holds the diff-cloud visuals added to the window, so that they can be detached and
        /// re-attached as a group, for example by undo and redo.
        /// </summary>
        private sealed class CloudContext
        {
            public MainWindow Owner;
            /// <summary>
            /// Each pair is handed as (key, visual) to DetachDiffCloud and AttachDiffCloud
            /// unchanged.
            /// </summary>
            public List<KeyValuePair<int, BaseVisual>> added;

            internal DiffItem GetItem(int index) => Owner._cmpItems[index];

            /// <summary>
            /// MarkDirty runs once after the whole loop, not once per cloud.
            /// </summary>
            internal void DetachAll() { foreach (var entry in added) Owner.DetachDiffCloud(entry.Key, entry.Value); Owner.MarkDirty(); }
            internal void AttachAll() { foreach (var entry in added) Owner.AttachDiffCloud(entry.Key, entry.Value); Owner.MarkDirty(); }

            /// <summary>
            /// Compares the cloud's page with the owner's current page at call time, so the answer
            /// changes after the page changes.
            /// </summary>
            internal bool IsOnCurrentPage(CloudLayout.Cloud cloud) => cloud.Page == Owner._currentPage;
        }

        /// <summary>
        /// Turns a run of polygon vertices into a compact relative path string in which each step
        /// is an X,Y delta.
        /// </summary>
        private sealed class EdgePathBuilder
        {
            /// <summary>
            /// Maximum number of steps BuildPath emits.
            /// </summary>
            public int edges;
            /// <summary>
            /// Number of vertices in XCoords and YCoords. It is the modulus used for wrapping.
            /// </summary>
            public int Count;
            /// <summary>
            /// When false, walking past either end stops the path instead of wrapping.
            /// </summary>
            public bool closed;
            public double[] XCoords;
            public double[] YCoords;

            /// <summary>
            /// Walks edges steps from start, emitting each step's X and Y delta as "dx,dy;".
            /// Indices wrap by a single add or subtract of Count, so step must lie strictly between
            /// -Count and Count. For example, Count 5, start 4 and step 1 gives next 5, which wraps
            /// to 0 on a closed path. An open path stops there instead, so it can emit fewer than
            /// edges entries.
            /// </summary>
            internal string BuildPath(int start, int step)
            {
                // edges * 14 is only an initial capacity. The builder still grows if the deltas
                // need more characters.
                var sb = new StringBuilder(edges * 14);
                int current = start;
                for (int i = 0; i < edges; i++)
                {
                    int next = current + step;
                    // Open paths are checked before wrapping, so they never jump from the last
                    // vertex back to the first.
                    if (!closed && (next < 0 || next >= Count))
                        break;
                    // Only one add or subtract of Count happens here, which is why the step size
                    // is limited.
                    if (next >= Count)
                        next -= Count;
                    else if (next < 0)
                        next += Count;
                    // Each delta goes through ToTenthsRounded before it is appended, so the output
                    // carries rounded values rather than raw doubles.
                    sb.Append(MainWindow.ToTenthsRounded(XCoords[next] - XCoords[current])).Append(',')
                      .Append(MainWindow.ToTenthsRounded(YCoords[next] - YCoords[current])).Append(';');
                    current = next;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds one page image and its page size in points for PdfExporter. The pdf flag picks
        /// between rendering a page of the loaded PDF and rendering the canvas content.
        /// </summary>
        private sealed class FlattenContext
        {
            public bool pdf;
            public MainWindow Owner;

            internal PdfExporter.PdfPageImage GetExportPage(int pageIndex)
            {
                double widthPt;
                double heightPt;
                BitmapSource bitmap;
                if (pdf)
                {
                    // For PDFs the page size comes from the document itself and the bitmap is
                    // rendered at PdfDisplayDpi.
                    ValueTuple<double, double> pageSizePt = Owner._pdfManager.GetPageSizePt(pageIndex);
                    widthPt = pageSizePt.Item1;
                    heightPt = pageSizePt.Item2;
                    bitmap = Owner.RenderPageForPrint(pageIndex, PdfDisplayDpi);
                }
                else
                {
                    // The using block ends the thin-line suspension right after the render,
                    // including when RenderPageForExport throws.
                    using (Owner.SuspendThinLineForRendering())
                    {
                        bitmap = Owner.RenderPageForExport(PdfDisplayDpi, 1.0);
                    }
                    // DXF documents take the canvas border size directly as the page size in
                    // points, with no DPI conversion.
                    if (Owner.IsDxfDocument)
                    {
                        widthPt = Owner.CanvasBorder.Width;
                        heightPt = Owner.CanvasBorder.Height;
                    }
                    else
                    {
                        // Image documents size the page from the background bitmap. If there is
                        // none, there is nothing to bake, so the method throws.
                        BitmapSource background = Owner.BgImage.Source as BitmapSource;
                        if (background == null)
                        {
                            throw new InvalidOperationException("当前没有可用的图像内容（背景图未加载），无法烘焙。");
                        }
                        // Converts pixels to points as pixels * 72 / MonitorDpi. For example, 1920
                        // pixels at a MonitorDpi of 96 give 1440 pt.
                        widthPt = background.PixelWidth * 72.0 / MonitorDpi;
                        heightPt = background.PixelHeight * 72.0 / MonitorDpi;
                    }
                }
                // Catches a null bitmap from either render path. The message reports the page as
                // 1-based, so pageIndex 0 appears as page 1.
                if (bitmap == null)
                {
                    throw new InvalidOperationException("第 " + (pageIndex + 1).ToString() + " 页渲染失败");
                }
                return new PdfExporter.PdfPageImage(bitmap, widthPt, heightPt);
            }
        }

        private sealed class CompareContext
        {
            public int pagesA;

            /// <summary>
            /// Negative pages are always out of range, but the upper bound only applies when pagesA
            /// &gt; 0. With pagesA 3, page 3 is out and page 2 is in. With pagesA 0, no upper bound
            /// is checked.
            /// </summary>
            internal bool IsOutOfRange(int page) => page < 0 || (pagesA > 0 && page >= pagesA);
        }

        private sealed class KeywordScanContext
        {
            public MainWindow Owner;
            public int Index3;
            public int gen;
            public int total;

            internal void Run()
            {
                // Continues the keyword scan at the page after Index3, keeping the same gen and
                // total so the owner can tell whether this pass is still current.
                Owner.KeywordHighlightScanStep(Index3 + 1, gen, total);
            }
        }

        /// <summary>
        /// Removes or restores a snapshot of highlight visuals across pages, in two different ways.
        /// Highlights on the current page go through the live MainCanvas. Highlights on other pages
        /// are edited only in their stored _pages list.
        /// </summary>
        private sealed class HighlightPageSwapper
        {
            /// <summary>
            /// Pairs of page index and the highlights on that page.
            /// </summary>
            public List<KeyValuePair<int, List<HighlightVisual>>> snapshot;
            public MainWindow Owner;

            internal void RemoveHighlights()
            {
                foreach (KeyValuePair<int, List<HighlightVisual>> entry in snapshot)
                {
                    // The current page's visuals live on the canvas, so they are removed there
                    // rather than from _pages.
                    if (entry.Key == Owner._currentPage)
                    {
                        foreach (HighlightVisual highlight in entry.Value)
                        {
                            Owner.MainCanvas.RemoveVisual(highlight);
                        }
                        continue;
                    }
                    List<BaseVisual> pageVisuals;
                    // Pages with no entry in _pages are skipped silently.
                    if (Owner._pages.TryGetValue(entry.Key, out pageVisuals))
                    {
                        foreach (HighlightVisual highlight in entry.Value)
                        {
                            pageVisuals.Remove(highlight);
                        }
                    }
                }
            }

            internal void AddHighlights()
            {
                foreach (KeyValuePair<int, List<HighlightVisual>> entry in snapshot)
                {
                    if (entry.Key == Owner._currentPage)
                    {
                        foreach (HighlightVisual highlight in entry.Value)
                        {
                            Owner.MainCanvas.AddVisual(highlight);
                            // Only visuals put back on the live canvas are rendered again. Visuals
                            // for stored pages are simply added back to their list.
                            highlight.Render();
                        }
                        continue;
                    }
                    List<BaseVisual> pageVisuals;
                    if (Owner._pages.TryGetValue(entry.Key, out pageVisuals))
                    {
                        foreach (HighlightVisual highlight in entry.Value)
                        {
                            pageVisuals.Add(highlight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-page state for one step of a batch redaction, shared by the OCR worker and its
        /// completion.
        /// </summary>
        private sealed class PageHitFilter
        {
            public int PageIndex;
            public MainWindow Owner;
            public int gen;
            /// <summary>
            /// Index4, hits, regions and rects are passed unchanged to RedactPageStepTail once OCR
            /// for this page finishes.
            /// </summary>
            public int Index4;
            public List<SearchHit> hits;
            public List<EraseRegion> regions;
            public List<Rect> rects;

            /// <summary>
            /// Predicate that keeps the search hits belonging to PageIndex.
            /// </summary>
            internal bool IsOnPage(SearchHit hit)
            {
                return hit.Page == PageIndex;
            }
        }

        private sealed class OcrPageWorker
        {
            public OcrPageRender render;
            public PageHitFilter Context;

            /// <summary>
            /// Runs page recognition and always posts Complete, even after an exception, so the
            /// redaction chain goes on to the next step.
            /// </summary>
            internal void RunOcr()
            {
                var completion = new OcrPageCompletion();
                completion.Parent = this;
                completion.shot = null;
                completion.recErr = null;
                // The status starts as Failed, so a thrown exception leaves it Failed even before
                // the catch block sets it again.
                completion.Status = OcrPageRunner.OcrPageStatus.Failed;
                try
                {
                    completion.Status = OcrPageRunner.RecognizeRenderPage(render, out completion.shot, out completion.recErr);
                }
                catch (Exception ex)
                {
                    completion.Status = OcrPageRunner.OcrPageStatus.Failed;
                    completion.shot = null;
                    // Only the exception message is kept. Complete can then record it as the
                    // failure reason.
                    completion.recErr = ex.Message;
                }
                Context.Owner.Dispatcher.BeginInvoke(new Action(completion.Complete));
            }
        }

        private sealed class OcrPageCompletion
        {
            public OcrPageRunner.OcrPageStatus Status;
            public string recErr;
            public OcrPageShot shot;
            public OcrPageWorker Parent;

            /// <summary>
            /// Runs on the dispatcher after recognition and hands the page result back to the batch
            /// redaction step.
            /// </summary>
            internal void Complete()
            {
                PageHitFilter context = Parent.Context;
                MainWindow owner = context.Owner;
                // A reply from an older run, or one arriving after the batch has stopped, is
                // dropped without touching any state.
                if (context.gen != owner._redactGen || !owner._redactRunning)
                {
                    return;
                }
                // If the document closed while OCR ran, the batch is ended with a message instead
                // of redacting a page that no longer exists.
                if (!owner.HasOpenDocument || owner._pdfManager == null || !owner._pdfManager.IsLoaded)
                {
                    owner.EndBatchRedact(context.gen, Localizer.T("文档已关闭，批量拭除已中止。"));
                    return;
                }
                if (Status == OcrPageRunner.OcrPageStatus.Failed)
                {
                    owner._redactOcrFailed.Add(context.PageIndex);
                    // Only the first non-empty failure reason is kept. Later failures add their
                    // page to _redactOcrFailed but keep the earlier reason.
                    if (owner._redactOcrFailReason.Length == 0 && !string.IsNullOrEmpty(recErr))
                    {
                        owner._redactOcrFailReason = recErr;
                    }
                }
                // Only a Recognized status passes the shot on. Failed and any other status pass
                // null, so the tail step runs without OCR data.
                owner.RedactPageStepTail(context.Index4, context.gen, context.PageIndex, context.hits, context.regions, context.rects,
                    Status == OcrPageRunner.OcrPageStatus.Recognized ? shot : null);
            }
        }

        private sealed class RedactPageStepper
        {
            public MainWindow Owner;
            public int Index2;
            public int gen;

            internal void Step()
            {
                // Moves on to the page after Index2 with the same gen.
                Owner.RedactPageStep(Index2 + 1, gen);
            }
        }

        private sealed class FlowRestoreState
        {
            public MainWindow Owner;
            public double restore;

            /// <summary>
            /// Reapplies a saved vertical offset to the markdown flow view if that view is still
            /// active and set up.
            /// </summary>
            internal void Restore()
            {
                if (!Owner._mdFlowActive || !Owner.IsMarkdownDocumentOpen() || Owner.MdFlowScroll == null)
                {
                    return;
                }
                // MdFlowSetViewport runs after the scroll, so it sees the restored offset.
                Owner.MdFlowScroll.ScrollToVerticalOffset(restore);
                Owner.MdFlowSetViewport();
            }
        }

        /// <summary>
        /// Lays out markdown text until the layout reaches the target stop height, then posts the
        /// layout to Apply.
        /// </summary>
        private sealed class MarkdownExtendWorker
        {
            public string text;
            public MainWindow Owner;
            public string family;
            public double colW;
            public string imageDir;
            /// <summary>
            /// Stop height for the layout. Apply also stores it as the new preview target.
            /// </summary>
            public double target;
            /// <summary>
            /// Preview generation at the time the job was started. Apply compares it with
            /// _mdPreviewGen.
            /// </summary>
            public int gen;
            public double viewH;

            internal void Extend()
            {
                var completion = new MarkdownExtendCompletion();
                completion.Parent = this;
                completion.Layout = null;
                try
                {
                    // Any layout exception is swallowed and leaves Layout null. Apply then clears
                    // the busy flag and stops without changing the preview.
                    completion.Layout = MarkdownRenderer.LayoutMarkdownWithStopHeight(text, Owner._mdFlowFontPx, family, false, colW, imageDir, target);
                }
                catch
                {
                }
                Owner.Dispatcher.BeginInvoke(new Action(completion.Apply));
            }
        }

        private sealed class MarkdownExtendCompletion
        {
            public PageLayout Layout;
            public MarkdownExtendWorker Parent;

            /// <summary>
            /// Installs a taller preview layout, or marks the preview final when the layout stops
            /// growing.
            /// </summary>
            internal void Apply()
            {
                MainWindow owner = Parent.Owner;
                // The gen check comes before the busy flag is cleared, so a stale reply cannot
                // clear the flag of a newer extend job.
                if (Parent.gen != owner._mdPreviewGen)
                {
                    return;
                }
                owner._mdPreviewExtendBusy = false;
                if (!owner._mdPreviewActive || owner._mdPreviewFinal || Layout == null)
                {
                    return;
                }
                if (owner.MdPreviewScroll == null || owner.MdPreviewHost == null)
                {
                    return;
                }
                // A layout that is at most 1 px taller than what is shown counts as not growing.
                // For example, 2000.8 against 2000 sets _mdPreviewFinal, and further extends stop.
                if (Layout.Height <= owner.MdPreviewCurrentHeight() + 1.0)
                {
                    owner._mdPreviewFinal = true;
                    return;
                }
                owner._mdPreviewTarget = Parent.target;
                // Width is set to colW only when colW is positive, but DecorRight always takes
                // colW.
                if (Parent.colW > 0.0)
                {
                    Layout.Width = Parent.colW;
                }
                Layout.DecorRight = Parent.colW;
                // The scroll offset is read before SetLayout, and SetViewport reapplies it, so the
                // reader stays at the same place after the layout is replaced.
                double offset = owner.MdPreviewScroll.VerticalOffset;
                owner.MdPreviewHost.SetLayout(Layout, Parent.family, Colors.Black, PagePresets.GetPaperColor(owner._readerPaperId));
                owner.MdPreviewHost.SetViewport(offset, Parent.viewH);
            }
        }

        private sealed class MarkdownFlowScrollSetter
        {
            public double frac;
            public MainWindow Owner;

            /// <summary>
            /// Scrolls the flow view to a fraction of its content height. Negative fractions are
            /// clamped to 0 and there is no upper clamp here. For example, frac 0.25 with
            /// ContentHeight 8000 scrolls to 2000.
            /// </summary>
            internal void ScrollToFraction()
            {
                if (!Owner._mdFlowActive || Owner.MdFlowScroll == null)
                {
                    return;
                }
                Owner.MdFlowScroll.ScrollToVerticalOffset(Math.Max(0.0, frac) * Owner.MdFlowHost.ContentHeight);
                Owner.MdFlowSetViewport();
            }
        }

        private sealed class ZoomStepFinder
        {
            public double cur;

            /// <summary>
            /// Uses a 0.1% tolerance so a zoom level equal to cur within rounding is neither above
            /// nor below it. With cur 1.0, 1.0005 is neither and 1.002 is above.
            /// </summary>
            internal bool IsAbove(double zoom) => zoom > cur * 1.001;

            internal bool IsBelow(double zoom) => zoom < cur * 0.999;
        }

        private sealed class MarkdownFlowOffsetRestorer
        {
            public MainWindow Owner;
            public double topElem;
            public double leftElem;

            /// <summary>
            /// topElem and leftElem are offsets at zoom 1, so they are multiplied by the current
            /// _mdFlowZoom. For example, topElem 500 at zoom 1.5 scrolls to 750.
            /// </summary>
            internal void Restore()
            {
                if (!Owner._mdFlowActive || Owner.MdFlowScroll == null)
                {
                    return;
                }
                Owner.MdFlowScroll.ScrollToVerticalOffset(topElem * Owner._mdFlowZoom);
                Owner.MdFlowScroll.ScrollToHorizontalOffset(leftElem * Owner._mdFlowZoom);
            }
        }

        /// <summary>
        /// Undo/redo action for an erase. Document bytes from before and after are kept next to the
        /// EraseVisual objects the erase created on each page.
        /// </summary>
        private sealed class EraseUndoRedo
        {
            public MainWindow Owner;
            public byte[] before;
            /// <summary>
            /// Page whose visuals live on MainCanvas. Visuals keyed to any other page are edited in
            /// _pages.
            /// </summary>
            public int Page2;
            public List<KeyValuePair<int, EraseVisual>> made;
            public byte[] after;

            internal void Undo()
            {
                // Passes a clone so that whatever ReinitFromBytes does with the array, the stored
                // snapshot stays unchanged for later undos and redos.
                Owner.ReinitFromBytes((byte[])before.Clone(), Page2, true);
                // Undo reloads the before state first and then removes the erase visuals.
                foreach (KeyValuePair<int, EraseVisual> entry in made)
                {
                    if (entry.Key == Page2)
                    {
                        Owner.MainCanvas.RemoveVisual(entry.Value);
                    }
                    else
                    {
                        List<BaseVisual> pageVisuals;
                        if (Owner._pages.TryGetValue(entry.Key, out pageVisuals))
                        {
                            pageVisuals.Remove(entry.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Mirrors Undo in reverse order: visuals are put back first and the after state is
            /// reloaded last.
            /// </summary>
            internal void Redo()
            {
                foreach (KeyValuePair<int, EraseVisual> entry in made)
                {
                    if (entry.Key == Page2)
                    {
                        Owner.MainCanvas.AddVisual(entry.Value);
                        // Only visuals added to the live canvas are rendered. Visuals for stored
                        // pages wait in their list.
                        entry.Value.Render();
                    }
                    else
                    {
                        List<BaseVisual> pageVisuals;
                        if (Owner._pages.TryGetValue(entry.Key, out pageVisuals))
                        {
                            pageVisuals.Add(entry.Value);
                        }
                    }
                }
                Owner.ReinitFromBytes((byte[])after.Clone(), Page2, true);
            }
        }

        private sealed class OutlineClickHandler
        {
            public Action<string> onClick;
            public string Id;

            /// <summary>
            /// Adapts a routed event to the onClick callback by passing the captured Id and
            /// ignoring sender and args.
            /// </summary>
            internal void Invoke(object sender, RoutedEventArgs e)
            {
                onClick(Id);
            }
        }

        private sealed class DictionaryEntrySetter
        {
            public string key;
            public string value;

            internal void Apply(Dictionary<string, string> values)
            {
                // The indexer overwrites an existing key or adds a new one, so repeated calls
                // never throw for a duplicate key.
                values[key] = value;
            }
        }

        private sealed class ExchangeTextWriter
        {
            public string body;

            internal void Save2(string path)
            {
                // Writes body using the ExchangeUtf8 encoding and replaces any existing file.
                File.WriteAllText(path, body, MainWindow.ExchangeUtf8);
            }
        }

        private sealed class ByteFileWriter
        {
            public byte[] body;

            internal void Save3(string path)
            {
                // Replaces any existing file at path with body.
                File.WriteAllBytes(path, body);
            }
        }

        private sealed class ImportContext
        {
            public int pageCount;
            public MainWindow Owner;

            /// <summary>
            /// Valid pages run from 0 to pageCount - 1. With pageCount 0, every record is out of
            /// range.
            /// </summary>
            internal bool IsOutOfRange(DocumentPackage.ObjectRecord record)
            {
                return record.Page < 0 || record.Page >= pageCount;
            }
        }

        /// <summary>
        /// Undo/redo action for an import. Both directions edit each (page, visual) pair through
        /// the owner and then call SavePageData once at the end.
        /// </summary>
        private sealed class ImportUndoAction
        {
            public List<KeyValuePair<int, BaseVisual>> snap;
            public ImportContext Parent;

            internal void Remove()
            {
                foreach (KeyValuePair<int, BaseVisual> entry in snap)
                {
                    // RemoveOwnedFromPage is called with the page from the snapshot, not the
                    // current page, so visuals on any page are handled.
                    Parent.Owner.RemoveOwnedFromPage(entry.Key, entry.Value);
                }
                Parent.Owner.SavePageData();
            }

            internal void Add2()
            {
                foreach (KeyValuePair<int, BaseVisual> entry in snap)
                {
                    Parent.Owner.AddOwnedToPage(entry.Key, entry.Value);
                }
                Parent.Owner.SavePageData();
            }
        }

        private sealed class RegionOcrContext
        {
            public bool vector;
            public MainWindow Owner;
            public bool docHasText;
            public int ocrPage;
            public string ocrFile;
            public bool ocrHadTextModel;

            /// <summary>
            /// In vector mode, a shot without text is reported through ReportVectorEmpty instead of
            /// as an OCR result. Otherwise the shot is reported with fromRegion true.
            /// </summary>
            internal void Report(OcrPageShot shot, long elapsedMs)
            {
                if (vector && !MainWindow.ShotHasText(shot))
                {
                    Owner.ReportVectorEmpty(false, docHasText);
                    return;
                }
                Owner.ReportOcr(shot, true, elapsedMs, ocrPage, ocrFile, ocrHadTextModel);
            }
        }

        /// <summary>
        /// Reports a full OCR result. When an exact shot already exists, it is merged with the
        /// newly recognized shot before reporting.
        /// </summary>
        private sealed class OcrResultReporter
        {
            public OcrPageShot exact;
            public bool vector;
            public MainWindow Owner;
            public bool docHasText;
            public bool fromRegion;
            public int ocrPage;
            public string ocrFile;
            public bool ocrHadTextModel;

            internal void Report(OcrPageShot shot, long elapsedMs)
            {
                // With no exact shot, the recognized shot is reported as it is.
                OcrPageShot merged = exact != null ? MainWindow.MergeExactOcr(exact, shot) : shot;
                if (vector && !MainWindow.ShotHasText(merged))
                {
                    Owner.ReportVectorEmpty(true, docHasText);
                    return;
                }
                Owner.ReportOcr(merged, fromRegion, elapsedMs, ocrPage, ocrFile, ocrHadTextModel);
            }

            /// <summary>
            /// If an exact shot exists, a recognition error still reports that shot, with 0 elapsed
            /// ms. The error is shown only when there is nothing to report.
            /// </summary>
            internal void ReportError(string message)
            {
                if (exact != null)
                {
                    Owner.ReportOcr(exact, fromRegion, 0L, ocrPage, ocrFile, ocrHadTextModel);
                    return;
                }
                Owner.ShowOcrError(message);
            }
        }

        /// <summary>
        /// Runs cancellable page recognition, times it, and posts the result with its callbacks to
        /// the dispatcher.
        /// </summary>
        private sealed class OcrCancellableWorker
        {
            public OcrPageRender Render2;
            public CancellationTokenSource Cancellation;
            public MainWindow Owner;
            public int gen;
            public PdfElementManager Manager;
            public int Epoch;
            public Action<string> onFail;
            /// <summary>
            /// When true, a successful result for the page still on screen is also stored in the
            /// owner's OCR shot cache.
            /// </summary>
            public bool keepInPageCache;
            public Action<OcrPageShot, long> onDone;

            internal void Run()
            {
                var completion = new OcrCancellableCompletion();
                completion.Parent = this;
                completion.cancelled = false;
                OcrPageShot shot;
                string error;
                // The stopwatch starts before recognition, so ElapsedMs covers the recognizer call
                // and any exception handling.
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    completion.Ok2 = OcrPageRunner.TryRecognizeRenderCancellable(Render2, Cancellation.Token, out shot, out error, out completion.cancelled);
                }
                catch (Exception ex)
                {
                    completion.Ok2 = false;
                    shot = null;
                    error = ex.Message;
                    // An exception counts as a failure, not a cancellation, so Complete calls
                    // onFail with the exception message.
                    completion.cancelled = false;
                }
                completion.ElapsedMs = stopwatch.ElapsedMilliseconds;
                completion.Result = shot;
                completion.Error = error;
                Owner.Dispatcher.BeginInvoke(new Action(completion.Complete));
            }
        }

        private sealed class OcrCancellableCompletion
        {
            public bool cancelled;
            public bool Ok2;
            public OcrPageShot Result;
            public string Error;
            public long ElapsedMs;
            public OcrCancellableWorker Parent;

            /// <summary>
            /// Cleanup comes first, then the staleness checks, then exactly one of: nothing on
            /// cancel, onFail, or onDone.
            /// </summary>
            internal void Complete()
            {
                MainWindow owner = Parent.Owner;
                // Busy state, cursor and token source are reset only when this reply belongs to
                // the newest OCR run. A newer run keeps its own state.
                if (Parent.gen == owner._ocrGen)
                {
                    owner._ocrBusy = false;
                    // Reference comparison, so _ocrCts is cleared only if it still holds this
                    // worker's token source and not one started later.
                    if ((object)owner._ocrCts == Parent.Cancellation)
                    {
                        owner._ocrCts = null;
                    }
                    Mouse.OverrideCursor = null;
                    try
                    {
                        // Dispose is wrapped so that an exception from it cannot stop the rest of
                        // the completion.
                        Parent.Cancellation.Dispose();
                    }
                    catch
                    {
                    }
                }
                // The busy flags are already released, but a reply for another gen, manager or
                // document epoch must not report anything.
                if (!owner.OcrReplyStillCurrent(Parent.gen, Parent.Manager, Parent.Epoch))
                {
                    return;
                }
                if (cancelled)
                {
                    return;
                }
                if (!Ok2 || Result == null)
                {
                    Parent.onFail(Error);
                    return;
                }
                // The cache is filled only when asked for and only if the recognized page is still
                // the current page, with the epoch this shot belongs to.
                if (Parent.keepInPageCache && Result.Page == owner._currentPage)
                {
                    owner._ocrShot = Result;
                    owner._ocrShotPage = Result.Page;
                    owner._ocrShotEpoch = Parent.Epoch;
                }
                Parent.onDone(Result, ElapsedMs);
            }
        }

        /// <summary>
        /// Runs cancellable OCR for a search on one page and posts a completion that draws the
        /// matching boxes.
        /// </summary>
        private sealed class OcrSearchJob
        {
            public OcrPageRender Render3;
            public CancellationTokenSource Cancellation;
            public MainWindow Owner;
            public int gen;
            public string needle;
            public PdfElementManager Manager;
            public int Epoch;
            public int PageIndex;

            internal void Run()
            {
                var completion = new OcrSearchCompletion();
                completion.Parent = this;
                completion.shot = null;
                string error = null;
                completion.cancelled = false;
                completion.Ok3 = false;
                try
                {
                    completion.Ok3 = OcrPageRunner.TryRecognizeRenderCancellable(Render3, Cancellation.Token, out completion.shot, out error, out completion.cancelled);
                }
                catch (Exception ex)
                {
                    completion.Ok3 = false;
                    completion.shot = null;
                    error = ex.Message;
                }
                // A failure to post the completion is swallowed. In that case _ocrSearchPending
                // stays as it was.
                try
                {
                    Owner.Dispatcher.BeginInvoke(new Action(completion.Complete));
                }
                catch
                {
                }
            }
        }

        private sealed class OcrSearchCompletion
        {
            public bool cancelled;
            public bool Ok3;
            public OcrPageShot shot;
            public OcrSearchJob Parent;

            /// <summary>
            /// Runs on the dispatcher. It clears the pending flag for the current search gen and
            /// turns the OCR result into search boxes.
            /// </summary>
            internal void Complete()
            {
                MainWindow owner = Parent.Owner;
                if (Parent.gen != owner._ocrSearchGen)
                {
                    return;
                }
                owner._ocrSearchPending = false;
                // Cancellation, failure and a null shot all reset _ocrSearchPage to -1 and fall
                // back to the deferred no-result message.
                if (cancelled || !Ok3 || shot == null)
                {
                    owner._ocrSearchPage = -1;
                    owner.ShowDeferredNoResultIfNeeded(Parent.needle);
                    return;
                }
                // If the document, epoch, page or search text changed while OCR ran, the result is
                // dropped. The pending flag is already cleared at this point.
                if (owner._pdfManager == null || (object)Parent.Manager != owner._pdfManager || owner._pdfManager.DocumentEpoch != Parent.Epoch
                    || Parent.PageIndex != owner._currentPage || !string.Equals(Parent.needle, owner._searchNeedle, StringComparison.Ordinal))
                {
                    return;
                }
                // The shot fills the page cache only if no ready shot exists for this page, so an
                // existing cached shot is kept.
                if (!owner.OcrShotReady(Parent.PageIndex))
                {
                    owner._ocrShot = shot;
                    owner._ocrShotPage = Parent.PageIndex;
                    owner._ocrShotEpoch = Parent.Epoch;
                }
                owner.FillOcrSearchBoxes(shot, Parent.needle);
                owner.DrawOcrSearchBoxes();
                // No boxes after filling means no hits on this page, so the deferred no-result
                // message may show. Otherwise the deferred state is cleared.
                if (owner._ocrSearchBoxes.Count == 0)
                {
                    owner.ShowDeferredNoResultIfNeeded(Parent.needle);
                    return;
                }
                owner._searchDeferredNoResult = false;
            }
        }

        private sealed class OutlineItemContext
        {
            public TreeViewItem item;
            public OutlineNode node;

            /// <summary>
            /// Selects the tree item on mouse down, before the normal click handling runs. The
            /// check skips the assignment when the item is already selected.
            /// </summary>
            internal void SelectOnMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (!item.IsSelected)
                {
                    item.IsSelected = true;
                }
            }

            internal void Expand(object sender, RoutedEventArgs e)
            {
                // Keeps the node's Opened flag in step with the tree item's expanded state.
                node.Opened = true;
            }

            internal void Collapse(object sender, RoutedEventArgs e)
            {
                node.Opened = false;
            }
        }

        private sealed class OutlineHeaderContext
        {
            public MainWindow Owner;
            public OutlineNode node;

            /// <summary>
            /// Reacts only while this node is the one being renamed. Enter commits and Escape
            /// cancels, and both mark the key as handled so it goes no further.
            /// </summary>
            internal void HandleKeyDown(object sender, KeyEventArgs e)
            {
                if ((object)Owner._outlineRenaming != node)
                {
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    Owner.CommitOutlineRename();
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Owner.CancelOutlineRename();
                }
            }

            internal void HandleLostFocus(object sender, RoutedEventArgs e)
            {
                // Leaving the edit box commits the rename rather than cancelling it.
                if ((object)Owner._outlineRenaming == node)
                {
                    Owner.CommitOutlineRename();
                }
            }
        }

        private sealed class CompareModeChecker
        {
            public MainWindow Owner;
            public int gen;

            internal bool IsCompareActive()
            {
                // True only while compare mode is on and this checker's gen is still the current
                // compare generation.
                return Owner._compareMode && gen == Owner._compareGen;
            }

            internal bool HasItemOnPage(int page)
            {
                var predicate = new PageMatchPredicate();
                predicate.Page3 = page;
                // True if any item in _cmpItems is on the given page.
                return Enumerable.Any<DiffItem>(Owner._cmpItems, predicate.MatchesPage);
            }
        }

        private sealed class PageMatchPredicate
        {
            public int Page3;

            internal bool MatchesPage(DiffItem item)
            {
                return item.Page == Page3;
            }
        }

        private sealed class PageItemPredicate
        {
            public int PageIndex;

            internal bool IsOnPage(DiffItem item)
            {
                return item.Page == PageIndex;
            }
        }

        private sealed class OutlineJumpContext
        {
            public MainWindow Owner;
            public double? Left;
            public double? Top;

            internal void ScrollToPoint()
            {
                // Left and Top are passed on as they are, including null values.
                Owner.ScrollViewportToPdfPoint(Left, Top);
            }
        }

        private sealed class OutlineSnapshotRestorer
        {
            public MainWindow Owner;
            public List<OutlineNode> before;
            public List<OutlineNode> after;

            internal void RestoreBefore()
            {
                // Both directions restore a whole snapshot list rather than applying a delta.
                Owner.RestoreOutlineSnapshot(before);
            }

            internal void RestoreAfter()
            {
                Owner.RestoreOutlineSnapshot(after);
            }
        }

        private sealed class ActiveStylesDocument
        {
            public Dictionary<string, object> root;

            internal void Save5(string path)
            {
                // Writes root as formatted JSON with the ExchangeUtf8 encoding and replaces any
                // existing file.
                File.WriteAllText(path, JsonCodec.SerializeFormatted(root, true), MainWindow.ExchangeUtf8);
            }
        }

        private sealed class PageRemapState
        {
            public Dictionary<int, int> map;

            /// <summary>
            /// Returns null for a page that is not in map, and its mapped position otherwise.
            /// </summary>
            internal int? TryGetPosition(int page)
            {
                int position;
                if (!map.TryGetValue(page, out position))
                {
                    return null;
                }
                return position;
            }
        }

        private sealed class AutoOutlineStepState
        {
            public MainWindow Owner;
            public int PageIndex;
            public int total;
            public int gen;

            internal void Step()
            {
                // Continues the auto-outline pass at the page after PageIndex, with the same total
                // and gen.
                Owner.AutoOutlineStep(PageIndex + 1, total, gen);
            }
        }

        private sealed class PageOrderState
        {
            public int count;
            public int[] pos;

            internal bool IsOutOfRange(int index)
            {
                // Valid indices run from 0 to count - 1.
                return index < 0 || index >= count;
            }

            /// <summary>
            /// Indices outside 0..count-1 come back unchanged rather than as null, so the nullable
            /// result is never null. With count 3, index 5 returns 5 and index 1 returns pos[1].
            /// </summary>
            internal int? GetMappedIndex(int index)
            {
                if (index < 0 || index >= count)
                {
                    return index;
                }
                return pos[index];
            }

            /// <summary>
            /// Same mapping as GetMappedIndex: out-of-range indices return unchanged, in-range ones
            /// return pos[index].
            /// </summary>
            internal int? TryMapIndex(int index)
            {
                if (index < 0 || index >= count)
                {
                    return index;
                }
                return pos[index];
            }
        }

        private sealed class AnnotationPdfExporter
        {
            public MainWindow Owner;
            public byte[] outBytes;

            internal void DrawAnnotations(PdfSharp.Pdf.PdfDocument document, PdfSharp.Pdf.PdfPage page, int pageIndex, List<IDisposable> disposables)
            {
                // Draws the annotation layer for pageIndex onto the PDF page. Disposables created
                // for drawing are added to the caller's list.
                Owner.DrawAnnotationLayerOnto(document, page, pageIndex, disposables);
            }

            internal void SaveOutput(string path)
            {
                // Writes the bytes of the finished PDF to path and replaces any existing file.
                File.WriteAllBytes(path, outBytes);
            }
        }

        private sealed class BytesFileSaver
        {
            public byte[] outBytes;

            internal void Save4(string path)
            {
                File.WriteAllBytes(path, outBytes);
            }
        }

        private sealed class PdfPageRenderer
        {
            public MainWindow Owner;
            public int pageIndex;

            internal BitmapSource Render4()
            {
                // Renders pageIndex from the currently loaded document handle with the fixed
                // arguments shown. It reads _pdfManager at call time, not when the renderer was
                // created.
                return PdfNativeApi.RenderPageToBitmap(Owner._pdfManager.DocHandle, pageIndex, 300f, true, 0);
            }
        }

        private sealed class CompareAlignStepper
        {
            public MainWindow Owner;
            public int Index6;
            public int gen;

            internal void Step()
            {
                // Unlike the other steppers, this one passes Index6 unchanged rather than Index6 +
                // 1.
                Owner.CompareAlignStep(Index6, gen);
            }
        }

        private sealed class PageBoundsChecker
        {
            public int pagesA;

            internal bool IsBeyondPages(int page)
            {
                // Checks only the upper bound. Negative pages are not reported here.
                return page >= pagesA;
            }
        }

        private sealed class CompareScanState
        {
            public MainWindow Owner;
            public int Index7;
            public int gen;

            internal void Step()
            {
                // Continues the compare scan at the index after Index7 with the same gen.
                Owner.CompareScanStep(Index7 + 1, gen);
            }
        }

        private sealed class WindowGeometryState
        {
            public MainWindow Owner;
            public Rect Bounds;

            /// <summary>
            /// Stores the captured Bounds rather than the live window position, plus whether the
            /// window is currently maximized.
            /// </summary>
            internal void SaveWindowState(Dictionary<string, string> settings)
            {
                // The format "0.#" keeps at most one decimal, and the invariant culture always
                // uses a dot separator. For example, 1280.46 is stored as "1280.5" and 1280.0 as
                // "1280".
                settings["win_w"] = Bounds.Width.ToString("0.#", CultureInfo.InvariantCulture);
                settings["win_h"] = Bounds.Height.ToString("0.#", CultureInfo.InvariantCulture);
                settings["win_l"] = Bounds.Left.ToString("0.#", CultureInfo.InvariantCulture);
                settings["win_t"] = Bounds.Top.ToString("0.#", CultureInfo.InvariantCulture);
                // The maximized state is stored as "1" or "0".
                settings["win_max"] = Owner.WindowState == WindowState.Maximized ? "1" : "0";
            }
        }

        private sealed class ContentFilter
        {
            public ContentKind kind;

            /// <summary>
            /// MatchesKind and IsSameKind apply the same test: the item's Content equals kind.
            /// </summary>
            internal bool MatchesKind(PageItem item)
            {
                return item.Content == kind;
            }

            internal bool IsSameKind(PageItem item)
            {
                return item.Content == kind;
            }
        }

        private sealed partial class CoordinateReader
        {
            public List<PageItem> poolA;
        }
    }
}
