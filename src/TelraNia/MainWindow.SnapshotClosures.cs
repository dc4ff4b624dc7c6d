/*
 * These nested classes hold the captured state behind small delegates that MainWindow passes
 * around. Most are snapshot pairs: one method writes stored values back onto a visual or a list of
 * visuals and calls Render, and a mirror method writes the other set, so one can serve as undo and
 * the other as redo. A few are workers: they do slow work such as OCR, file parsing or version
 * lookup, then post a result object to the window's Dispatcher, where it checks that the document
 * and run it belongs to are still current before touching window state. Callers must fill every
 * field before binding a method, since no method checks its fields for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

using System.Threading;
using System.Windows.Threading;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds two name/code pairs per tally. ApplyPrimaryGroups writes the sn/sc pair and
        /// ApplySecondaryGroups writes the dn/dc pair, so the two form a reversible pair. hits must
        /// be set first; a null list makes the foreach throw.
        /// </summary>
        private sealed class RenameSyncContext {

            /// <summary>
            /// Which pair each method writes depends only on tuple position: sn/sc are read by
            /// ApplyPrimaryGroups and dn/dc by ApplySecondaryGroups.
            /// </summary>
            public List<(TallyVisual h, string sn, string sc, string dn, string dc)> hits;

            public RenameSyncContext() {
            }

            internal void ApplyPrimaryGroups() {
                foreach (var (h, sn, sc, _, _) in hits) {
                    // Render runs per tally after both fields are set, so each tally redraws once
                    // with its full new label.
                    h.GroupName = sn; h.GroupCode = sc; h.Render();
                }
            }

            internal void ApplySecondaryGroups() {
                foreach (var (h, _, _, dn, dc) in hits) {
                    h.GroupName = dn; h.GroupCode = dc; h.Render();
                }
            }
        }

        /// <summary>
        /// marks and before are parallel by index: before[i] is the number to restore onto
        /// marks[i].h. RestorePreviousNumbers writes those saved numbers back. RenumberSequentially
        /// ignores old numbers and assigns positions in list order.
        /// </summary>
        private sealed class TallyNumberSwap {

            public List<(int num, TallyVisual h)> marks;

            /// <summary>
            /// Must hold at least marks.Count entries, or RestorePreviousNumbers throws
            /// ArgumentOutOfRangeException when it indexes past the end.
            /// </summary>
            public List<int> before;
            public TallyNumberSwap() {
            }

            internal void RestorePreviousNumbers() {
                for (int i = 0; i < marks.Count; i++) { marks[i].h.Number = before[i]; marks[i].h.Render(); }
            }

            internal void RenumberSequentially() {
                // Numbering starts at 1. Three marks become 1, 2 and 3 in list order, whatever
                // numbers they had before.
                for (int i = 0; i < marks.Count; i++) { marks[i].h.Number = i + 1; marks[i].h.Render(); }
            }
        }

        /// <summary>
        /// A predicate that compares an index with the captured tally's Number. With Number 3 it
        /// accepts 0, 1 and 2 and rejects 3. With Number 0 or less it rejects every non-negative
        /// index.
        /// </summary>
        private sealed class TallyNumberLimit {

            public TallyVisual Tally;
            public TallyNumberLimit() {
            }

            internal bool IsBelowTallyCount(int i) {
                return i < Tally.Number;
            }
        }

        /// <summary>
        /// Renames tally groups. BuildGroupState turns each tally into an after-entry.
        /// RestorePreviousGroups and ApplyNewGroups then write the before or after list and
        /// re-render each tally. A null newName or newCode means that part of the group keeps its
        /// current value.
        /// </summary>
        private sealed class GroupRenameState {

            public string newName;

            public string newCode;

            public List<(TallyVisual h, string sn, string sc)> before;

            public List<(TallyVisual h, string sn, string sc)> after;
            public GroupRenameState() {
            }

            internal (TallyVisual, string, string) BuildGroupState(TallyVisual h) {
                // Example: with newName "A", newCode null and a tally whose code is "X", the
                // result is (h, "A", "X"). Only the name changes.
                return (h, newName ?? h.GroupName, newCode ?? h.GroupCode);
            }

            internal void RestorePreviousGroups() {
                foreach (var (h, sn, sc) in before) { h.GroupName = sn; h.GroupCode = sc; h.Render(); }
            }

            internal void ApplyNewGroups() {
                foreach (var (h, sn, sc) in after) { h.GroupName = sn; h.GroupCode = sc; h.Render(); }
            }
        }

        /// <summary>
        /// Filters out exactly one record instance. The test uses reference identity, so a distinct
        /// record with equal contents still passes. Only the object stored in hit is rejected.
        /// </summary>
        private sealed class ExcludeHitFilter {

            public global::App.Redaction.DocumentRecord hit;
            public ExcludeHitFilter() {
            }

            internal bool IsNotExcluded(global::App.Redaction.DocumentRecord h) {
                return !ReferenceEquals(h, hit);
            }
        }

        /// <summary>
        /// Runs the captured actions in list order. An exception from one action stops the rest,
        /// because nothing here catches it.
        /// </summary>
        private sealed class BeforeActionRunner {

            public List<Action> befores;
            public BeforeActionRunner() {
            }

            internal void RunBeforeActions() {
                foreach (var d in befores) { d(); }
            }
        }

        /// <summary>
        /// Runs the captured actions in list order. There is no catch, so a throwing action skips
        /// every later one.
        /// </summary>
        private sealed class AfterActionRunner {

            public List<Action> afters;
            public AfterActionRunner() {
            }

            internal void RunAfterActions() {
                foreach (var d in afters) { d(); }
            }
        }

        /// <summary>
        /// Schedules the next text-export page. It passes PageIndex + 1 together with gen, the
        /// export run's generation. OcrPageResultApplier compares the same kind of value against
        /// _txtExportGen to drop results from an older run.
        /// </summary>
        private sealed class TextExportStepState {

            public MainWindow Owner;

            public int PageIndex;

            public int gen;
            public TextExportStepState() {
            }

            internal void AdvanceTextExport() {
                Owner.TextExportStep(PageIndex + 1, gen);
            }
        }

        /// <summary>
        /// Worker state for OCR of one page during text export. PdfManager and DocumentEpoch are
        /// captured when the page is queued. The result applier compares them with the window's
        /// current values to detect a document that was closed, swapped or reloaded in the
        /// meantime.
        /// </summary>
        private sealed class OcrPageState {

            public OcrPageRender render;

            public MainWindow Window;

            public int gen;

            public PdfElementManager PdfManager;

            public int DocumentEpoch;

            public global::App.Redaction.TextExporter.PageContent pageText;

            public int PageIndex;

            /// <summary>
            /// Starts null. ApplyOcrPageResult fills it on first use and reuses it, so only one
            /// AdvanceTextExport delegate is created per OcrPageState.
            /// </summary>
            public Action ResultCallback;

            public OcrPageState() {
            }

            /// <summary>
            /// The result object is created up front as Failed with no shot or error. Whatever
            /// happens below, the dispatcher then receives a defined status.
            /// </summary>
            internal void RunOcrPage() {
                var result = new OcrPageResultApplier();
                result.Worker = this;
                result.shot = null;
                result.ocrError = null;
                result.status = OcrPageRunner.OcrPageStatus.Failed;
                try {
                    result.status = OcrPageRunner.RecognizeRenderPage(render, out result.shot, out result.ocrError);
                } catch (Exception ex) {
                    // All three fields are reset because a throw can leave the out targets partly
                    // written. The exception message becomes the page's error text.
                    result.status = OcrPageRunner.OcrPageStatus.Failed;
                    result.shot = null;
                    result.ocrError = ex.Message;
                }
                // Any exception from posting is swallowed. In that case the result is never
                // applied, and the export does not advance past this page.
                try {
                    Window.Dispatcher.BeginInvoke(new Action(result.ApplyOcrPageResult));
                } catch { }
            }

            /// <summary>
            /// Same step as TextExportStepState: it asks the window for the page after this one,
            /// under the same generation.
            /// </summary>
            internal void AdvanceTextExport() {
                Window.TextExportStep(PageIndex + 1, gen);
            }
        }

        private sealed class OcrPageResultApplier {

            public OcrPageRunner.OcrPageStatus status;

            public OcrPageShot shot;

            public string ocrError;

            public OcrPageState Worker;

            public OcrPageResultApplier() {
            }

            /// <summary>
            /// Runs on the dispatcher thread. The first guard silently drops a result whose
            /// generation is stale or whose run has stopped. The second guard aborts the whole run
            /// if the document manager is gone, replaced or has a new epoch. Past both guards, the
            /// status is tallied into the window's OCR counters, the page text is stored and the
            /// next page is scheduled.
            /// </summary>
            internal void ApplyOcrPageResult() {
                if (Worker.gen != Worker.Window._txtExportGen || !Worker.Window._txtExportRunning) return;
                if (Worker.Window._pdfManager == null || !ReferenceEquals(Worker.Window._pdfManager, Worker.PdfManager) || Worker.Window._pdfManager.DocumentEpoch != Worker.DocumentEpoch) { Worker.Window.AbortTextExportRun(); return; }
                // Only a Recognized status that also carries a shot reaches the glyph path.
                // Recognized with a null shot falls through to the final else and counts as
                // failed.
                if (status == OcrPageRunner.OcrPageStatus.Recognized && shot != null) {
                    var gl = new List<global::App.Redaction.TextExporter.Glyph>();
                    // Only a positive glyph count goes on to the duplicate check. Zero boxes, or a
                    // list that ends up empty after DropSuspectGlyphs, is counted as a no-text page, not
                    // a failure.
                    if (OcrPageRunner.AppendGlyphBoxes(shot, gl) > 0) {
                        // Filters gl in place against the glyphs the page text already has. The
                        // count check that follows sees only what remains.
                        global::App.Redaction.TextExporter.DropSuspectGlyphs(gl, Worker.pageText.Glyphs);
                        if (gl.Count > 0) {
                            Worker.pageText.AddGlyphs(gl);
                            // Called after AddGlyphs so that it works on the page's glyphs
                            // including the ones just added.
                            Worker.pageText.EnsureLines();
                            // A page counts as OCR'd only when at least one recognized glyph
                            // survives the filter.
                            Worker.Window._txtExportOcrPages++;
                        } else {
                            Worker.Window._txtExportOcrNoTextPages++;
                        }
                    } else {
                        Worker.Window._txtExportOcrNoTextPages++;
                    }
                } else if (status == OcrPageRunner.OcrPageStatus.Blank) {
                    // Blank pages get their own counter, separate from pages where OCR found no
                    // text.
                    Worker.Window._txtExportOcrBlankPages++;
                } else if (status == OcrPageRunner.OcrPageStatus.NoText) {
                    Worker.Window._txtExportOcrNoTextPages++;
                } else {
                    // Every status other than Recognized-with-shot, Blank or NoText is counted as
                    // failed.
                    Worker.Window._txtExportOcrFailedPages++;
                    // Only the first non-empty error message is kept. Later failures raise the
                    // count but leave the message alone.
                    if (Worker.Window._txtExportOcrFirstError == null && !string.IsNullOrEmpty(ocrError))
                        Worker.Window._txtExportOcrFirstError = ocrError;
                }
                // Reached for every status past the guards, so a page with no OCR text is still
                // added to the export with whatever text it already had.
                Worker.Window._txtExportPages.Add(Worker.pageText);
                // Posted at Background priority, which WPF runs after input and rendering work, so
                // the window stays responsive between pages. The ??= pattern creates the callback
                // once and reuses it.
                Worker.Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, Worker.ResultCallback ?? (Worker.ResultCallback = new Action(Worker.AdvanceTextExport))); // cached stable action
            }
        }

        /// <summary>
        /// Background loader: reads the file text through MainWindow's ReadDxfText and parses it.
        /// The token is read from CancellationSource when the load runs, so cancelling that source
        /// stops the parse.
        /// </summary>
        private sealed class DxfLoader2 {

            public string path;

            public CancellationTokenSource CancellationSource;
            public DxfLoader2() {
            }

            internal global::Licensing.PlotDocument LoadDxfDocument() {
                return global::Licensing.PltParser.Parse(ReadDxfText(path), CancellationSource.Token);
            }
        }

        /// <summary>
        /// Background loader that hands the path and the current cancellation token to
        /// SvgConverter.LoadFile and returns its document.
        /// </summary>
        private sealed class PdfDocumentLoader {

            public string path;

            public CancellationTokenSource CancellationSource;
            public PdfDocumentLoader() {
            }

            internal global::App.Redaction.SvgDocument LoadPdfDocument() {
                return global::App.Redaction.SvgConverter.LoadFile(path, CancellationSource.Token);
            }
        }

        /// <summary>
        /// Handler for an accept button. Setting DialogResult on a window shown with ShowDialog
        /// closes it and makes ShowDialog return true.
        /// </summary>
        private sealed class DialogCloser {

            public Window win;
            public DialogCloser() {
            }

            internal void CloseDialogAsAccepted(object s, RoutedEventArgs ev) {
                win.DialogResult = true;
            }
        }

        /// <summary>
        /// LookupPreviousVersion runs the version lookup for path0 and posts a
        /// VersionCompareHandler to the window's dispatcher. path0 is captured when the lookup
        /// starts, so the handler can tell whether the same file is still open.
        /// </summary>
        private sealed class VersionCompareState {

            public string path0;

            public MainWindow Window;
            public VersionCompareState() {
            }

            internal void LookupPreviousVersion() {
                var handler = new VersionCompareHandler();
                handler.Worker = this;
                handler.prev = global::App.Redaction.VersionStore.FindPreviousVersion(path0);
                Window.Dispatcher.BeginInvoke(new Action(handler.ApplyVersionCompare));
            }
        }

        private sealed class VersionCompareHandler {

            public global::App.Redaction.VersionStore.VersionLookup prev;

            public VersionCompareState Worker;
            public VersionCompareHandler() {
            }

            internal void ApplyVersionCompare() {
                // Cleared before any early return, so a stale or empty lookup never leaves the
                // busy flag set.
                Worker.Window._versionLookupBusy = false;
                // Drops the result if the document was closed or a different file was opened
                // during the lookup.
                if (!Worker.Window.HasOpenDocument || Worker.Window._openedFilePath != Worker.path0) return;
                if (prev.Path == null) {
                    // prev.Reason is shown when present; the fixed text is the fallback when the
                    // store gives no reason.
                    UiMessageBox.Show(Worker.Window, prev.Reason ?? "当前文件没有上一版可对比。", "上一版快照",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // An active comparison is closed first, so StartCompare begins from normal mode.
                if (Worker.Window._compareMode) Worker.Window.ExitCompareMode();
                Worker.Window._comparePresetB = prev.Path;
                // _comparePresetB is set only for the duration of StartCompare. The finally clears
                // it even if StartCompare throws, so a later comparison does not pick up this
                // path.
                try { Worker.Window.StartCompare(); } finally { Worker.Window._comparePresetB = null; }
            }
        }

        /// <summary>
        /// Holds a watermark change as two entry lists. ApplyWatermarkDiff detaches the entries in
        /// added and reattaches those in replaced at their stored indexes. UndoWatermarkDiff does
        /// the mirror image. IsNotKeptBack is a filter predicate over keptBack.
        /// </summary>
        private sealed class WatermarkApplyState {

            public HashSet<MainWindow.WatermarkEntry> keptBack;

            public List<MainWindow.WatermarkEntry> added;

            public MainWindow Window;

            public List<MainWindow.WatermarkEntry> replaced;
            public WatermarkApplyState() {
            }

            internal bool IsNotKeptBack(MainWindow.WatermarkEntry e) {
                return !keptBack.Contains(e);
            }

            internal void ApplyWatermarkDiff() {
                foreach (var e in added) Window.DetachWatermark(e.Page, e.Vis);
                foreach (var e in replaced) Window.AttachWatermark(e.Page, e.Vis, e.Index);
            }

            internal void UndoWatermarkDiff() {
                foreach (var e in replaced) Window.DetachWatermark(e.Page, e.Vis);
                foreach (var e in added) Window.AttachWatermark(e.Page, e.Vis, e.Index);
            }
        }

        /// <summary>
        /// Reversible watermark removal: RemoveWatermarks detaches each stored entry, and
        /// RestoreRemovedWatermarks reattaches each at its saved Page and Index.
        /// </summary>
        private sealed class WatermarkRemovalApplier {

            public List<MainWindow.WatermarkEntry> removed;

            public MainWindow Window;
            public WatermarkRemovalApplier() {
            }

            internal void RestoreRemovedWatermarks() {
                foreach (var e in removed) Window.AttachWatermark(e.Page, e.Vis, e.Index);
            }

            internal void RemoveWatermarks() {
                foreach (var e in removed) Window.DetachWatermark(e.Page, e.Vis);
            }
        }

        /// <summary>
        /// Wraps spec.WriteTo as a method taking a string dictionary, so it can be passed wherever
        /// such a writer delegate is expected.
        /// </summary>
        private sealed class WatermarkSaveState {

            public WatermarkSpec spec;
            public WatermarkSaveState() {
            }

            internal void WriteSpec(Dictionary<string, string> d) {
                spec.WriteTo(d);
            }
        }

        /// <summary>
        /// Captures the document manager, its epoch, the source path and the source bytes when a
        /// watermark cleanup starts. IsCleanupStillValid decides whether the result may still be
        /// written. ScanWatermarks works on the captured bytes, not on the file as it is now.
        /// </summary>
        private sealed class CleanRequest {

            public MainWindow Window;

            public PdfElementManager PdfManager;

            public int epoch;

            public string srcPath;

            public byte[] src;
            public CleanRequest() {
            }

            /// <summary>
            /// Fails if the manager is gone, replaced or re-epoched. Otherwise it compares paths.
            /// An empty srcPath means the document had no path, and it matches only a current empty
            /// or null path; "" against a null _openedFilePath gives "" == "", so it is valid.
            /// </summary>
            internal bool IsCleanupStillValid() {
                if (Window._pdfManager == null || !ReferenceEquals(Window._pdfManager, PdfManager) || Window._pdfManager.DocumentEpoch != epoch) return false;
                string cur = Window._openedFilePath ?? "";
                return srcPath.Length == 0 ? cur.Length == 0 : SamePath(cur, srcPath);
            }

            internal void ShowCleanupAborted() {
                UiMessageBox.Show(Window, Localizer.T("文档已切换或关闭，本次清理没有落盘。"), Localizer.T("清理独立水印对象"), MessageBoxButton.OK, MessageBoxImage.Information);
            }

            internal global::PdfTools.AuditReport ScanWatermarks() {
                return global::PdfTools.WatermarkCleaner.ScanWatermarks(src);
            }

            /// <summary>
            /// Renders page i from the window's current manager, not the captured one. It returns
            /// null when no document is loaded, when i is outside 0..count-1, or when rendering
            /// throws.
            /// </summary>
            internal BitmapSource RenderPreviewBitmap(int i) {
                try {
                    if (Window._pdfManager == null || !Window._pdfManager.IsLoaded) return null;
                    if (i < 0 || i >= Window._pdfManager.GetPageCount()) return null;
                    return PdfNativeApi.RenderPageToBitmap(Window._pdfManager.DocHandle, i, 110f, false, 0);
                } catch { return null; }
            }
        }

        /// <summary>
        /// Second cleanup stage over a CleanRequest. CleanWatermarks applies the chosen keys to the
        /// original bytes using the earlier scan. CopyBackup copies target over tmp, replacing any
        /// existing file. SaveCleanedFile writes clean.Bytes, so clean must be assigned before it
        /// runs.
        /// </summary>
        private sealed class ViewLoadContext {

            public global::PdfTools.AuditReport scan;

            public string[] keys;

            public string target;

            public global::PdfTools.SanitizeResult clean;

            public CleanRequest Context;
            public ViewLoadContext() {
            }

            internal global::PdfTools.SanitizeResult CleanWatermarks() {
                return global::PdfTools.WatermarkCleaner.CleanWatermarks(Context.src, scan, keys);
            }

            internal void CopyBackup(string tmp) {
                File.Copy(target, tmp, overwrite: true);
            }

            internal void SaveCleanedFile(string tmp) {
                File.WriteAllBytes(tmp, clean.Bytes);
            }
        }

        /// <summary>
        /// Shared holder for one visual of each annotation kind. Each geometry snapshot below reads
        /// only its own field, so the other fields can stay null.
        /// </summary>
        private sealed class AnnotationVisualSet {

            public SmartAnnotationVisual SmartAnnotation;

            public LineVisual Line;

            public ShapeVisual Shape2;

            public HighlightVisual hvPos;

            public DimensionVisual Dimension;

            public AngleDimensionVisual AngleDimension;

            public AreaDimensionVisual AreaDimension;

            public PolylineMeasureVisual plmPos;

            public PastedImageVisual PastedImage;

            public FreehandVisual fvPos;

            public PolylineVisual plPos;

            public RegularPolygonVisual rpvPos;

            public MarkVisualBase Mark;

            public EraseVisual evPos;
            public AnnotationVisualSet() {
            }
        }

        private sealed class SmartAnnotationPoseUpdater {

            public Point Center;

            public Point TipOffset;

            public List<Point> LeaderBends;

            public AnnotationVisualSet Visuals;
            public SmartAnnotationPoseUpdater() {
            }

            /// <summary>
            /// LeaderBends is copied into a new list, so later edits to the visual's bends cannot
            /// change this snapshot. A null list stays null.
            /// </summary>
            internal void ApplyPose() {
                Visuals.SmartAnnotation.Center = Center; Visuals.SmartAnnotation.TipOffset = TipOffset;
                Visuals.SmartAnnotation.LeaderBends = LeaderBends == null ? null : new List<Point>(LeaderBends);
                Visuals.SmartAnnotation.Render();
            }
        }

        private sealed class FreehandSnapshot {

            public List<Point> Points;

            public AnnotationVisualSet Visuals;
            public FreehandSnapshot() {
            }

            internal void ApplyFreehand() {
                // ToList gives the visual its own copy of the points. Points must not be null,
                // because ToList throws on a null source.
                Visuals.fvPos.Points = Points.ToList(); Visuals.fvPos.Render();
            }
        }

        private sealed class PolylineSnapshot2 {

            public List<Point> Points;

            public string PathData;

            public bool PathEvenOdd;

            public bool IsClosed;

            public AnnotationVisualSet Visuals;
            public PolylineSnapshot2() {
            }

            internal void ApplyPolyline() {
                // Points are copied and the path data, fill rule and closed flag are restored
                // together before one Render.
                Visuals.plPos.Points = Points.ToList(); Visuals.plPos.PathData = PathData; Visuals.plPos.PathEvenOdd = PathEvenOdd; Visuals.plPos.IsClosed = IsClosed; Visuals.plPos.Render();
            }
        }

        private sealed class RegularPolygonSnapshot {

            public Point Center;

            public double Radius;

            public AnnotationVisualSet Visuals;
            public RegularPolygonSnapshot() {
            }

            internal void ApplyRegularPolygon() {
                // Restores only position and size; sides, rotation and style are left as they are.
                Visuals.rpvPos.Center = Center; Visuals.rpvPos.Radius = Radius; Visuals.rpvPos.Render();
            }
        }

        private sealed class MarkSnapshot {

            public Point Center;

            public double Scale;

            public double RotationDeg;

            public AnnotationVisualSet Visuals;
            public MarkSnapshot() {
            }

            internal void ApplyMark() {
                // Restores placement only: centre, scale and rotation, then redraws.
                Visuals.Mark.Center = Center; Visuals.Mark.Scale = Scale; Visuals.Mark.RotationDeg = RotationDeg; Visuals.Mark.Render();
            }
        }

        private sealed class EraseSnapshot {

            public Point P1;

            public Point P2;

            public List<Point> pole;

            public AnnotationVisualSet Visuals;
            public EraseSnapshot() {
            }

            internal void ApplyErase2() {
                Visuals.evPos.StartPoint = P1; Visuals.evPos.EndPoint = P2;
                // pole is copied into a new list, or left null, so the snapshot and the visual
                // never share one list.
                Visuals.evPos.Poly = pole == null ? null : new List<Point>(pole);
                Visuals.evPos.Render();
            }
        }

        private sealed class LineSnapshot {

            public Point P1;

            public Point P2;

            public List<Point> Bends;

            public AnnotationVisualSet Visuals;
            public LineSnapshot() {
            }

            internal void ApplyLine() {
                Visuals.Line.P1 = P1; Visuals.Line.P2 = P2;
                // Bends are copied so that later bend edits on the line do not alter the stored
                // snapshot.
                Visuals.Line.Bends = Bends == null ? null : new List<Point>(Bends);
                Visuals.Line.Render();
            }
        }

        private sealed class ShapeSnapshot {

            public Point P1;

            public Point P2;

            public AnnotationVisualSet Visuals;
            public ShapeSnapshot() {
            }

            internal void ApplyShape() {
                // Restores the two defining corners and redraws.
                Visuals.Shape2.P1 = P1; Visuals.Shape2.P2 = P2; Visuals.Shape2.Render();
            }
        }

        private sealed class HighlightSnapshot {

            public Point P1;

            public Point P2;

            public List<Rect> Bands;

            public AnnotationVisualSet Visuals;
            public HighlightSnapshot() {
            }

            internal void ApplyHighlight() {
                Visuals.hvPos.P1 = P1; Visuals.hvPos.P2 = P2;
                // Bands are copied into a new list; null stays null.
                Visuals.hvPos.Bands = Bands == null ? null : new List<Rect>(Bands);
                Visuals.hvPos.Render();
            }
        }

        private sealed class DimensionSnapshot {

            public Point P1;

            public Point P2;

            public Point HeightPoint;

            public AnnotationVisualSet Visuals;
            public DimensionSnapshot() {
            }

            internal void ApplyDimension() {
                // HeightPoint maps to the visual's HeightPt; both end points are set before
                // Render.
                Visuals.Dimension.P1 = P1; Visuals.Dimension.P2 = P2; Visuals.Dimension.HeightPt = HeightPoint; Visuals.Dimension.Render();
            }
        }

        private sealed class AngleDimensionSnapshot {

            public Point P1;

            public Point Vertex;

            public Point P2;

            public Point ArcPoint;

            public double TextDistance;

            public AnnotationVisualSet Visuals;
            public AngleDimensionSnapshot() {
            }

            internal void ApplyAngleDimension() {
                // P1 and P2 map to RayStart and RayEnd around Vertex; ArcPoint and TextDistance
                // restore the label placement.
                Visuals.AngleDimension.RayStart = P1; Visuals.AngleDimension.Vertex = Vertex; Visuals.AngleDimension.RayEnd = P2; Visuals.AngleDimension.ArcPoint = ArcPoint; Visuals.AngleDimension.TextDistance = TextDistance; Visuals.AngleDimension.Render();
            }
        }

        private sealed class AreaDimensionSnapshot {

            public List<Point> Points;

            public Point LabelPos;

            public bool LabelPlaced;

            public double PerimShift;

            public double TextDistance;

            public AnnotationVisualSet Visuals;
            public AreaDimensionSnapshot() {
            }

            internal void ApplyAreaDimension() {
                // Pts gets a copy of Points, so Points must be non-null; label position, placement
                // flag, PerimShift and TextDistance are restored with it.
                Visuals.AreaDimension.Pts = Points.ToList(); Visuals.AreaDimension.LabelPos = LabelPos; Visuals.AreaDimension.LabelPlaced = LabelPlaced; Visuals.AreaDimension.PerimShift = PerimShift; Visuals.AreaDimension.TextDistance = TextDistance; Visuals.AreaDimension.Render();
            }
        }

        private sealed class PolylineMeasureSnapshot {

            public List<Point> Points;

            public Point LabelPos;

            public bool LabelPlaced;

            public AnnotationVisualSet Visuals;
            public PolylineMeasureSnapshot() {
            }

            internal void ApplyPolylineMeasure() {
                // Restores the measured points (as a copy) and the label state, then redraws.
                Visuals.plmPos.Pts = Points.ToList(); Visuals.plmPos.LabelPos = LabelPos; Visuals.plmPos.LabelPlaced = LabelPlaced; Visuals.plmPos.Render();
            }
        }

        private sealed class PastedImageSnapshot {

            public Point P1;

            public Point P2;

            public AnnotationVisualSet Visuals;
            public PastedImageSnapshot() {
            }

            internal void ApplyPastedImage() {
                // Restores the image's two corner points and redraws.
                Visuals.PastedImage.P1 = P1; Visuals.PastedImage.P2 = P2; Visuals.PastedImage.Render();
            }
        }

        /// <summary>
        /// Shared holder for the style snapshots below. Each snapshot writes to exactly one field,
        /// and the others may be null.
        /// </summary>
        private sealed class ShapeVisualSet {

            public SmartAnnotationVisual SmartAnnotation;

            public DimensionVisual Dimension;

            public AngleDimensionVisual AngleDimension;

            public AreaDimensionVisual AreaDimension;

            public PolylineMeasureVisual PolylineMeasure;

            public ShapeVisual Shape3;

            public HighlightVisual Highlight;

            public LineVisual Line;

            public PastedImageVisual PastedImage;

            public FreehandVisual Freehand;

            public PolylineVisual Polyline;

            public RegularPolygonVisual RegularPolygon;

            public StampVisual Stamp;

            public SymbolVisual Symbol;

            public TallyVisual Tally;

            public EraseVisual Erase;
            public ShapeVisualSet() {
            }
        }

        /// <summary>
        /// Full state of a smart annotation: pose, colours, text styling, arrow ends, content and
        /// leader bends. ApplySmartAnnotationState writes it all back.
        /// </summary>
        private sealed class AnnotationSnapshot {

            public Point Center;

            public Point TipOffset;

            public Color MainColor;

            public Color FillColor;

            public Color TextColor2;

            public Color TextBgColor;

            public Color TextBorderColor;

            public double TextBorderWidth;

            public double LineWidth;

            public double TailWidth;

            public double FontSize2;

            public string FontFamily;

            public bool FontBold;

            public string EndStyle;

            public double EndSize;

            public double ArrowRatio;

            public string txt;

            public bool TextMarkdown;

            public string ShapeType;

            public double TextDirection;

            public List<Point> LeaderBends;

            public ShapeVisualSet Visuals;
            public AnnotationSnapshot() {
            }

            /// <summary>
            /// Every property is assigned before the single Render, so the annotation redraws once
            /// in its fully restored state. TextColor2, FontSize2 and txt map to TextColor,
            /// FontSize and TextContent.
            /// </summary>
            internal void ApplySmartAnnotationState() {
                Visuals.SmartAnnotation.Center = Center; Visuals.SmartAnnotation.TipOffset = TipOffset;
                Visuals.SmartAnnotation.MainColor = MainColor; Visuals.SmartAnnotation.FillColor = FillColor;
                Visuals.SmartAnnotation.TextColor = TextColor2; Visuals.SmartAnnotation.TextBgColor = TextBgColor; Visuals.SmartAnnotation.TextBorderColor = TextBorderColor; Visuals.SmartAnnotation.TextBorderWidth = TextBorderWidth;
                Visuals.SmartAnnotation.LineWidth = LineWidth; Visuals.SmartAnnotation.TailWidth = TailWidth; Visuals.SmartAnnotation.FontSize = FontSize2; Visuals.SmartAnnotation.FontFamily = FontFamily; Visuals.SmartAnnotation.FontBold = FontBold;
                Visuals.SmartAnnotation.EndStyle = EndStyle; Visuals.SmartAnnotation.EndSize = EndSize; Visuals.SmartAnnotation.ArrowRatio = ArrowRatio; Visuals.SmartAnnotation.TextContent = txt; Visuals.SmartAnnotation.ShapeType = ShapeType;
                Visuals.SmartAnnotation.TextMarkdown = TextMarkdown;
                Visuals.SmartAnnotation.TextDirection = TextDirection;
                Visuals.SmartAnnotation.LeaderBends = LeaderBends == null ? null : new List<Point>(LeaderBends);
                Visuals.SmartAnnotation.Render();
            }
        }

        private sealed class FreehandSnapshot2 {

            public List<Point> Points;

            public Color MainColor;

            public double LineWidth;

            public string StrokeKind;

            public ShapeVisualSet Visuals;
            public FreehandSnapshot2() {
            }

            internal void ApplyFreehandStyle() {
                // Points are copied with ToList; colour, width and stroke kind are restored in the
                // same pass before Render.
                Visuals.Freehand.Points = Points.ToList(); Visuals.Freehand.MainColor = MainColor; Visuals.Freehand.LineWidth = LineWidth; Visuals.Freehand.StrokeKind = StrokeKind; Visuals.Freehand.Render();
            }
        }

        private sealed class PolylineSnapshot {

            public List<Point> Points;

            public Color MainColor;

            public double LineWidth;

            public string StrokeKind;

            public Color FillColor;

            public string PathData;

            public bool PathEvenOdd;

            public bool IsClosed;

            public ShapeVisualSet Visuals;
            public PolylineSnapshot() {
            }

            internal void ApplyPolylineStyle() {
                // Geometry and style are restored together, and the copied point list keeps the
                // snapshot separate from later edits.
                Visuals.Polyline.Points = Points.ToList(); Visuals.Polyline.MainColor = MainColor; Visuals.Polyline.LineWidth = LineWidth; Visuals.Polyline.StrokeKind = StrokeKind;
                Visuals.Polyline.FillColor = FillColor; Visuals.Polyline.PathData = PathData; Visuals.Polyline.PathEvenOdd = PathEvenOdd; Visuals.Polyline.IsClosed = IsClosed; Visuals.Polyline.Render();
            }
        }

        private sealed class RegularPolygonSnapshot2 {

            public Point Center;

            public double Radius;

            public int sides;

            public double rot;

            public Color MainColor;

            public Color FillColor;

            public double LineWidth;

            public string StrokeKind;

            public ShapeVisualSet Visuals;
            public RegularPolygonSnapshot2() {
            }

            internal void ApplyRegularPolygonStyle() {
                // sides and rot map to Sides and RotationDeg.
                Visuals.RegularPolygon.Center = Center; Visuals.RegularPolygon.Radius = Radius; Visuals.RegularPolygon.Sides = sides; Visuals.RegularPolygon.RotationDeg = rot;
                Visuals.RegularPolygon.MainColor = MainColor; Visuals.RegularPolygon.FillColor = FillColor; Visuals.RegularPolygon.LineWidth = LineWidth; Visuals.RegularPolygon.StrokeKind = StrokeKind; Visuals.RegularPolygon.Render();
            }
        }

        /// <summary>
        /// Full state of a stamp, including date and signature text, image signature and image
        /// stamp, and seam settings. Short field names map to the visual's properties in
        /// ApplyStampStyle, for example shwD to ShowDate and frm to StampForm.
        /// </summary>
        private sealed class StampSnapshot {

            public Point Center;

            public double Scale;

            public double RotationDeg;

            public Color MainColor;

            public Color FillColor;

            public double LineWidth;

            public double FontSize3;

            public string txt;

            public string dtx;

            public string sgn;

            public bool shwD;

            public bool shwS;

            public string frm;

            public string dp;

            public string ff;

            public bool fb;

            public bool hid;

            public bool useImg;

            public BitmapSource img;

            public string imgPath;

            public bool useStamp;

            public BitmapSource stampImg;

            public string stampPath;

            public bool seamOn;

            public int seamEnd;

            public Guid seamId;

            public bool seamCopy;

            public Rect seamClip;

            public Guid stampId;

            public ShapeVisualSet Visuals;
            public StampSnapshot() {
            }

            /// <summary>
            /// The bitmap fields are assigned by reference, so the snapshot and the visual hold the
            /// same image objects. Render runs once after all fields are set.
            /// </summary>
            internal void ApplyStampStyle() {
                Visuals.Stamp.Center = Center; Visuals.Stamp.Scale = Scale; Visuals.Stamp.RotationDeg = RotationDeg;
                Visuals.Stamp.MainColor = MainColor; Visuals.Stamp.FillColor = FillColor; Visuals.Stamp.LineWidth = LineWidth; Visuals.Stamp.FontSize = FontSize3;
                Visuals.Stamp.TextContent = txt; Visuals.Stamp.DateText = dtx; Visuals.Stamp.SignText = sgn; Visuals.Stamp.ShowDate = shwD; Visuals.Stamp.ShowSign = shwS;
                Visuals.Stamp.StampForm = frm; Visuals.Stamp.DatePlacement = dp; Visuals.Stamp.FontFamily = ff; Visuals.Stamp.FontBold = fb; Visuals.Stamp.IsHidden = hid;
                Visuals.Stamp.UseImageSign = useImg; Visuals.Stamp.SignImage = img; Visuals.Stamp.SignImagePath = imgPath;
                Visuals.Stamp.UseImageStamp = useStamp; Visuals.Stamp.StampImage = stampImg; Visuals.Stamp.StampImagePath = stampPath;
                Visuals.Stamp.SeamEnabled = seamOn; Visuals.Stamp.SeamEndPage = seamEnd; Visuals.Stamp.SeamId = seamId;
                Visuals.Stamp.SeamCopy = seamCopy; Visuals.Stamp.SeamClip = seamClip;
                Visuals.Stamp.StampId = stampId;
                Visuals.Stamp.Render();
            }
        }

        private sealed class SymbolSnapshot {

            public Point Center;

            public double Scale;

            public double RotationDeg;

            public Color MainColor;

            public Color FillColor;

            public double LineWidth;

            public string kind;

            public bool IsHidden;

            public ShapeVisualSet Visuals;
            public SymbolSnapshot() {
            }

            internal void ApplySymbolStyle() {
                Visuals.Symbol.Center = Center; Visuals.Symbol.Scale = Scale; Visuals.Symbol.RotationDeg = RotationDeg;
                // kind maps to SymbolKind; visibility is restored along with placement and style.
                Visuals.Symbol.MainColor = MainColor; Visuals.Symbol.FillColor = FillColor; Visuals.Symbol.LineWidth = LineWidth; Visuals.Symbol.SymbolKind = kind; Visuals.Symbol.IsHidden = IsHidden; Visuals.Symbol.Render();
            }
        }

        private sealed class TallySnapshot {

            public Point Center;

            public double Scale;

            public double RotationDeg;

            public Color MainColor;

            public Color FillColor;

            public double LineWidth;

            public double FontSize4;

            public string GroupName;

            public string GroupCode;

            public int Number;

            public bool flip;

            public string FontFamily;

            public bool FontBold;

            public bool IsHidden;

            public ShapeVisualSet Visuals;
            public TallySnapshot() {
            }

            /// <summary>
            /// flip maps to FlipLayout. Group name, code and number are restored with the style, so
            /// the tally label is redrawn as captured.
            /// </summary>
            internal void ApplyTallyStyle() {
                Visuals.Tally.Center = Center; Visuals.Tally.Scale = Scale; Visuals.Tally.RotationDeg = RotationDeg;
                Visuals.Tally.MainColor = MainColor; Visuals.Tally.FillColor = FillColor; Visuals.Tally.LineWidth = LineWidth; Visuals.Tally.FontSize = FontSize4;
                Visuals.Tally.GroupName = GroupName; Visuals.Tally.GroupCode = GroupCode; Visuals.Tally.Number = Number; Visuals.Tally.FlipLayout = flip;
                Visuals.Tally.FontFamily = FontFamily; Visuals.Tally.FontBold = FontBold; Visuals.Tally.IsHidden = IsHidden; Visuals.Tally.Render();
            }
        }

        private sealed partial class EraseShapeUpdater {

            /// <summary>
            /// Erase snapshot data: geometry (P1, EndPoint, Shape4, Poly), cover style, the object
            /// counters and lock and visibility flags. Owner points to the shared visual set.
            /// </summary>
            public Point P1;

            public Point EndPoint;

            public EraseShapeKind Shape4;

            public string EraseStyle;

            public Color ColorCode;

            public double CoverOpacity;

            public double Block;

            /// <summary>
            /// A list reference held as is; this holder makes no copy of its own.
            /// </summary>
            public List<Point> Poly;

            public int RemovedPdfObjects;

            public int RemovedOwnObjects;

            public int CoveredOnlyImage;

            public int CutPdfObjects;

            public int DegradedPdfObjects;

            public int RewrittenImage;

            public int SkippedPdfObjects;

            public Color MainColor;

            public double LineWidth;

            public bool IsLocked;

            public bool IsHidden;

            public ShapeVisualSet Owner;
            public EraseShapeUpdater() {
            }
        }
    }
}
