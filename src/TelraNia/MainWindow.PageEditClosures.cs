/*
 * Small nested state holders for the main window: each keeps the values it needs, such as the
 * window, an index, a path or a scale, so that its methods can be passed around as event handlers,
 * delegates, undo and redo steps, predicates or hit-test callbacks. They fall into a few groups:
 * remapping page indices after a delete, move or insert; undo and redo pairs that replay action
 * lists and rebuild stamp seam or page copies on the canvas; writers for DXF, bitmap and PDF
 * output; page rendering for printing and export; and validation for the blank-page size dialog.
 * Many of them change shared window state through their owner reference, such as MainCanvas,
 * _dimScaleFactor or the fit-width guard flag. Their fields must be filled in before any method
 * runs, because none of the methods checks for missing fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using Rendering;
using PdfTools;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Lets one menu or command rotate either way from a single captured direction:
        /// RotateCurrent keeps clockwise2 and RotateOpposite inverts it.
        /// </summary>
        private sealed class RotateCommandState
        {
            public MainWindow owner;
            public bool clockwise2;

            internal void RotateOpposite()
            {
                owner.DoRotateCore(!clockwise2);
            }

            internal void RotateCurrent()
            {
                owner.DoRotateCore(clockwise2);
            }
        }

        /// <summary>
        /// Holds a source DXF path so that a save can be done as a plain file copy; the true
        /// argument lets the copy overwrite an existing target.
        /// </summary>
        private sealed class DxfSaveContext
        {
            public string path;

            internal void CopyToPath(string target)
            {
                File.Copy(path, target, true);
            }
        }

        /// <summary>
        /// Holds DXF text that is already built; it is written with code page 936 instead of the
        /// default UTF-8, so the target file holds bytes in that encoding.
        /// </summary>
        private sealed class DxfWriteBuffer
        {
            public string text;

            internal void WriteTextToPath(string target)
            {
                File.WriteAllText(target, text, Encoding.GetEncoding(936));
            }
        }

        /// <summary>
        /// Shared by every layer menu entry: the window to act on and the set of layer names that
        /// are hidden right now.
        /// </summary>
        private sealed class DxfLayerContext
        {
            public MainWindow window;
            public HashSet<string> hidden;
        }

        /// <summary>
        /// One instance per layer menu, tied to the layer name in captured; its handlers act on
        /// that layer and, apart from ShowOnlyLayer, rebuild the layer list afterward so the list
        /// matches the new state.
        /// </summary>
        private sealed class DxfLayerMenuActions
        {
            public string captured;
            public DxfLayerContext context;

            /// <summary>
            /// Passes "is hidden now" as the new visibility, so a hidden layer becomes visible and
            /// a visible layer becomes hidden.
            /// </summary>
            internal void ToggleLayerVisibility(object sender, RoutedEventArgs e)
            {
                context.window.SetDxfLayerVisible(captured, context.hidden.Contains(captured));
                context.window.RefreshDxfLayerList();
            }

            internal void DeleteLayerAndRefresh(object sender, RoutedEventArgs e)
            {
                context.window.DeleteDxfLayer(captured);
                context.window.RefreshDxfLayerList();
            }

            internal void ShowOnlyLayer(object sender, RoutedEventArgs e)
            {
                context.window.ShowOnlyDxfLayer(captured);
            }

            internal void DeleteLayerFromMenu(object sender, RoutedEventArgs e)
            {
                context.window.DeleteDxfLayer(captured);
                context.window.RefreshDxfLayerList();
            }
        }

        /// <summary>
        /// Loads a DXF file in two timed steps, reading and then parsing, and the parse can be
        /// stopped through the cancellation token held in cts.
        /// </summary>
        private sealed class DxfLoader
        {
            public string path;
            public CancellationTokenSource cts;

            internal DxfDocument LoadDxfDocument()
            {
                string text;
                DxfDocument document;
                // Each scope is disposed in a finally block so that its timing is closed even when
                // reading or parsing throws; a cancelled parse therefore still logs how long it
                // ran.
                PerfLog.PerfScope scope = PerfLog.BeginScope("read");
                try
                {
                    text = ReadDxfText(path);
                }
                finally
                {
                    scope.Dispose();
                }
                scope = PerfLog.BeginScope("parse");
                try
                {
                    document = DxfParser.ParseCancellable(text, cts.Token);
                }
                finally
                {
                    scope.Dispose();
                }
                // The character count is logged only after both steps succeed, and it comes from
                // the raw text, not from the parsed document.
                PerfLog.AppendField("chars", text.Length);
                return document;
            }
        }

        /// <summary>
        /// Measures the interval between rendering frames while a timer runs; last holds the
        /// previous timestamp and frames counts the callbacks.
        /// </summary>
        private sealed class FrameRateMonitor
        {
            public long last;
            public int frames;
            public DispatcherTimer timer;
            public EventHandler hook;

            internal void OnRenderingFrame(object sender, EventArgs e)
            {
                long now = Stopwatch.GetTimestamp();
                // Turns the difference in Stopwatch ticks into milliseconds; for example, 166,667
                // ticks at a frequency of 10,000,000 gives about 16.7 ms.
                double frameMs = (now - last) * 1000.0 / Stopwatch.Frequency;
                last = now;
                frames++;
                // Because frames is raised before this check, the first two callbacks are not
                // recorded and recording begins with the third.
                if (frames > 2)
                {
                    PerfLog.RecordFrame(frameMs);
                }
            }

            /// <summary>
            /// Timer handler that stops the measurement: it unhooks the rendering handler kept in
            /// hook and writes the summary, so hook must be the same delegate that was subscribed.
            /// </summary>
            internal void StopFrameMonitor(object sender, EventArgs e)
            {
                timer.Stop();
                CompositionTarget.Rendering -= hook;
                PerfLog.WriteWatchSummary();
            }
        }

        /// <summary>
        /// Steps run after a page loads: zoom to a relative level, render the background, and
        /// refresh the PDF edit elements when that mode is on.
        /// </summary>
        private sealed class PageLoadContext
        {
            public MainWindow owner;
            public double relZoom;

            internal void ApplyZoomWithFitGuard()
            {
                // Sets the fit-width flag while ApplyZoom runs and then restores the earlier value
                // instead of clearing it, so a call made while the flag is already set leaves it
                // set.
                bool wasApplying = owner._mdFitWidthApplying;
                owner._mdFitWidthApplying = true;
                try
                {
                    owner.ApplyZoom(relZoom);
                }
                finally
                {
                    owner._mdFitWidthApplying = wasApplying;
                }
            }

            internal void RenderBackground()
            {
                owner._bgRender.RenderBackground(true);
            }

            /// <summary>
            /// Only reloads and rechecks the page's PDF elements when PDF edit mode is on;
            /// otherwise it does nothing.
            /// </summary>
            internal void RejudgePdfEditIfActive()
            {
                if (!owner._pdfEditModeActive)
                {
                    return;
                }
                owner.LoadPdfElementsForCurrentPage();
                owner.RejudgePdfEditContent();
            }
        }

        /// <summary>
        /// Maps an old page index to its index after the page at deletedIdx is removed, and returns
        /// null for the removed page; for example, with deletedIdx 2, index 1 stays 1, index 2
        /// gives null and index 5 becomes 4. Both methods give the same results.
        /// </summary>
        private sealed class DeleteIndexMapper
        {
            public int deletedIdx;

            internal int? MapIndexAfterDelete(int index)
            {
                if (index == deletedIdx)
                {
                    return null;
                }
                return index > deletedIdx ? index - 1 : index;
            }

            internal int? MapIndexAfterRemoval(int index)
            {
                if (index == deletedIdx)
                {
                    return null;
                }
                return index > deletedIdx ? index - 1 : index;
            }
        }

        /// <summary>
        /// Maps an old page index to its index after one page moves from fromIdx to toIdx; the
        /// pages between the two positions shift by one to fill the gap. Both methods give the same
        /// results and never return null.
        /// </summary>
        private sealed class MoveIndexMapper
        {
            public int fromIdx;
            public int toIdx;

            internal int? MapIndexAfterMove(int index)
            {
                if (index == fromIdx)
                {
                    return toIdx;
                }
                // Moving forward, for example from 1 to 4: index 1 becomes 4, indices 2 to 4
                // become 1 to 3, and index 5 stays 5.
                if (fromIdx < toIdx && index > fromIdx && index <= toIdx)
                {
                    return index - 1;
                }
                // Moving backward, for example from 4 to 1: index 4 becomes 1, indices 1 to 3
                // become 2 to 4, and index 0 stays 0.
                if (fromIdx > toIdx && index >= toIdx && index < fromIdx)
                {
                    return index + 1;
                }
                return index;
            }

            internal int? MapIndexForMove(int index)
            {
                if (index == fromIdx)
                {
                    return toIdx;
                }
                if (fromIdx < toIdx && index > fromIdx && index <= toIdx)
                {
                    return index - 1;
                }
                if (fromIdx > toIdx && index >= toIdx && index < fromIdx)
                {
                    return index + 1;
                }
                return index;
            }
        }

        /// <summary>
        /// Backing state for the blank-page dialog: a size combo box with a custom entry, width and
        /// height boxes in millimetres, and the action buttons, which are disabled while the custom
        /// size cannot be read.
        /// </summary>
        private sealed class BlankPageDialogState
        {
            public ComboBox cmb;
            public List<Button> actionButtons;
            public Dictionary<Button, object> baseTips;
            public StackPanel customPanel;
            public PageSizeOption[] sizes;
            public TextBox tbW;
            public TextBox tbH;
            public MainWindow owner;
            /// <summary>
            /// Stays null until a size is committed; then it holds the width and height in points
            /// plus the flag the chosen button passed.
            /// </summary>
            public (double, double, bool)? result;
            public Window win;

            /// <summary>
            /// With a custom size that cannot be read, every action button is disabled and shows
            /// the error as its tooltip; otherwise the button is enabled and gets back the tooltip
            /// stored for it in baseTips.
            /// </summary>
            internal void UpdateOkButtons()
            {
                string tip = null;
                if (cmb.SelectedIndex == PageSizes.CustomIndex && !TryReadSize(out _, out _))
                {
                    tip = "请输入有效的宽高数值（毫米）。";
                }
                foreach (Button button in actionButtons)
                {
                    button.IsEnabled = tip == null;
                    button.ToolTip = tip ?? baseTips[button];
                    // Tooltips are hidden on disabled controls by default, so this turns them on
                    // only while the error tip is shown.
                    ToolTipService.SetShowOnDisabled(button, tip != null);
                }
            }

            /// <summary>
            /// A button must be registered here before UpdateOkButtons runs, because that method
            /// looks up baseTips[button] and a button missing from the dictionary would throw.
            /// </summary>
            internal void RegisterActionButton(Button button)
            {
                actionButtons.Add(button);
                baseTips[button] = button.ToolTip;
            }

            internal void OnSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                customPanel.Visibility = cmb.SelectedIndex == PageSizes.CustomIndex ? Visibility.Visible : Visibility.Collapsed;
                UpdateOkButtons();
            }

            /// <summary>
            /// A preset size is read from sizes at the combo box index, so sizes must line up with
            /// the combo box items. A custom size needs both boxes to parse as finite numbers
            /// greater than zero; zero, negative or empty input fails.
            /// </summary>
            internal bool TryReadSize(out double widthMm, out double heightMm)
            {
                widthMm = heightMm = 0.0;
                if (cmb.SelectedIndex != PageSizes.CustomIndex)
                {
                    PageSizeOption option = sizes[cmb.SelectedIndex];
                    widthMm = option.WidthMm;
                    heightMm = option.HeightMm;
                    return true;
                }
                return NumberText.TryParseFinite(tbW.Text, out widthMm) && widthMm > 0.0
                    && NumberText.TryParseFinite(tbH.Text, out heightMm) && heightMm > 0.0;
            }

            internal bool TryCommitSize(bool flag)
            {
                if (!TryReadSize(out double widthMm, out double heightMm))
                {
                    UiMessageBox.Show(owner, "请输入有效的宽高数值（毫米）。", "提示", MessageBoxButton.OK, (MessageBoxImage)ComparePixelPairsPerPage, null, null, null, null, null);
                    return false;
                }
                // Converts millimetres to points at 72/25.4 points per millimetre; for example,
                // 210 × 297 mm gives about 595.3 × 841.9 points.
                result = (widthMm * 2.834645669291339, heightMm * 2.834645669291339, flag);
                return true;
            }

            internal void OnOkClicked(object sender, RoutedEventArgs e)
            {
                if (TryCommitSize(true))
                {
                    win.DialogResult = true;
                }
            }

            internal void OnConfirmClicked(object sender, RoutedEventArgs e)
            {
                if (TryCommitSize(true))
                {
                    win.DialogResult = true;
                }
            }

            /// <summary>
            /// Commits the size with the flag set to false and then closes the dialog with
            /// DialogResult true, the same way the other two buttons close it.
            /// </summary>
            internal void OnCancelClicked(object sender, RoutedEventArgs e)
            {
                if (TryCommitSize(false))
                {
                    win.DialogResult = true;
                }
            }

            /// <summary>
            /// The width and height handlers both recheck the buttons as the user types, so a
            /// custom size that cannot be read disables them at once.
            /// </summary>
            internal void OnWidthChanged(object sender, TextChangedEventArgs e)
            {
                UpdateOkButtons();
            }

            internal void OnHeightChanged(object sender, TextChangedEventArgs e)
            {
                UpdateOkButtons();
            }
        }

        /// <summary>
        /// Maps an old page index to its index after a page is inserted at insertIdx: indices
        /// before it stay the same and the rest move up by one. For example, with insertIdx 3,
        /// index 2 stays 2 and index 3 becomes 4. It never returns null.
        /// </summary>
        private sealed class InsertIndexMapper2
        {
            public int insertIdx;

            internal int? MapIndexAfterInsert(int index)
            {
                if (index < insertIdx)
                {
                    return index;
                }
                return index + 1;
            }

            internal int? MapIndexForInsert(int index)
            {
                if (index < insertIdx)
                {
                    return index;
                }
                return index + 1;
            }
        }

        private sealed class UpdateCheckSettings
        {
            public bool yes;

            /// <summary>
            /// Marks the update question as answered and stores the user's choice as "1" or "0";
            /// the caller owns the dictionary and saves it.
            /// </summary>
            internal void WriteUpdateSettings(Dictionary<string, string> settings)
            {
                settings["update_asked"] = "1";
                settings["auto_check"] = yes ? "1" : "0";
            }
        }

        /// <summary>
        /// Gives the bitmap for each print sheet and reuses the last rendered page when several
        /// sheets in a row come from the same page, such as tiles of one large page.
        /// </summary>
        private sealed class PrintPageRenderer
        {
            public MainWindow owner;
            public int rangeFrom;
            public BitmapSource lastBmp;
            public int lastPage;

            internal BitmapSource RenderSheetBitmap(PrintSheet sheet)
            {
                // A page is rendered again only when the cached page differs; a failed render sets
                // lastPage to -1, so the next request for any page tries again.
                if (lastBmp == null || lastPage != sheet.PageIndex)
                {
                    int dpi = PrintLayout.BitmapDpiFor(sheet.Scale, PdfDisplayDpi, sheet.PageSizeDip);
                    // sheet.PageIndex is counted from the start of the print range, and rangeFrom
                    // - 1 turns it into a document index; for example, rangeFrom 3 with PageIndex
                    // 0 renders page index 2.
                    lastBmp = owner.RenderPageForPrint(rangeFrom - 1 + sheet.PageIndex, dpi);
                    lastPage = lastBmp == null ? -1 : sheet.PageIndex;
                }
                if (lastBmp == null)
                {
                    return null;
                }
                Rect source = PrintLayout.SourceRectPixels(sheet, lastBmp.PixelWidth, lastBmp.PixelHeight);
                // An empty source rectangle means the sheet uses the whole page, so the full
                // bitmap is returned without cropping.
                if (source.IsEmpty)
                {
                    return lastBmp;
                }
                int x = (int)Math.Round(source.X);
                int y = (int)Math.Round(source.Y);
                int width = (int)Math.Round(source.Width);
                int height = (int)Math.Round(source.Height);
                // Rounds and then clamps the crop inside the bitmap and keeps it at least one
                // pixel in size, because CroppedBitmap throws when the rectangle goes past the
                // source. For example, on a bitmap 1000 pixels wide, x 995.4 and width 20 give x
                // 995 and width 5.
                x = Math.Max(0, Math.Min(lastBmp.PixelWidth - 1, x));
                y = Math.Max(0, Math.Min(lastBmp.PixelHeight - 1, y));
                width = Math.Max(1, Math.Min(lastBmp.PixelWidth - x, width));
                height = Math.Max(1, Math.Min(lastBmp.PixelHeight - y, height));
                return new CroppedBitmap(lastBmp, new Int32Rect(x, y, width, height));
            }
        }

        /// <summary>
        /// Renders one page at the export resolution in exportDpiX for image export; the page index
        /// is captured when the object is filled in.
        /// </summary>
        private sealed class SelectedPageExporter
        {
            public MainWindow owner;
            public int pageIndex;
            public float exportDpiX;

            internal BitmapSource RenderSelectedPage()
            {
                return PdfNativeApi.RenderPageToBitmap(owner._pdfManager.DocHandle, pageIndex, exportDpiX, true, 0);
            }
        }

        /// <summary>
        /// Same as the exporter above, but the captured pageNumber is passed straight to the
        /// renderer as its page argument.
        /// </summary>
        private sealed class PageNumberExporter
        {
            public int pageNumber;
            public float exportDpiX;
            public MainWindow owner;

            internal BitmapSource RenderPageNumber()
            {
                return PdfNativeApi.RenderPageToBitmap(owner._pdfManager.DocHandle, pageNumber, exportDpiX, true, 0);
            }
        }

        /// <summary>
        /// Reads _currentPage when it runs, not when it is created, so it renders whatever page is
        /// current at that moment.
        /// </summary>
        private sealed class CurrentPageRenderer
        {
            public float exportDpiX;
            public MainWindow owner;

            internal BitmapSource RenderCurrentPage()
            {
                return PdfNativeApi.RenderPageToBitmap(owner._pdfManager.DocHandle, owner._currentPage, exportDpiX, true, 0);
            }
        }

        private sealed class BitmapFileWriter
        {
            public BitmapEncoder encoder;

            /// <summary>
            /// FileMode.Create replaces any existing file, and the using block closes the stream
            /// even if encoding fails.
            /// </summary>
            internal void SaveToFile(string target)
            {
                using (FileStream stream = new FileStream(target, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
        }

        /// <summary>
        /// Saves the document and, when a security plan is given, checks the written file against
        /// that plan.
        /// </summary>
        private sealed class PdfSaveAction
        {
            public PdfSecurityPlan preservation;
            public PdfDocument dstDoc;

            internal void SaveWithPreservedSecurity(string target)
            {
                dstDoc.Save(target);
                string error;
                // A failed check throws with the verifier's error inside the message, so the
                // caller must treat it as a failed save.
                if (preservation != null && !PdfSecurityReader.VerifyOutputFile(target, preservation, out error))
                {
                    throw new InvalidOperationException(Localizer.T("保留源文件的加密与权限位失败，本次没有写出文件（原文件未被改动）。") + "\n" + error + "\n\n" + Localizer.T("可以改用「另存为」并选择「不保留」导出一份无保护副本。"));
                }
            }
        }

        private sealed class PdfDocumentSaver
        {
            public PdfDocument doc;

            internal void SaveDocument(string target)
            {
                doc.Save(target);
            }
        }

        /// <summary>
        /// Turns a plain Action into a RoutedEventArgs handler so it can be hooked to a click
        /// event.
        /// </summary>
        private sealed class ActionInvoker
        {
            public Action act;

            internal void InvokeAction(object sender, RoutedEventArgs e)
            {
                act();
            }
        }

        /// <summary>
        /// Measures text for dimension labels, keeping results in a cache keyed by size and text.
        /// </summary>
        private sealed class DimTextMeasurer
        {
            public Dictionary<string, XSize> cache;
            public XGraphics gfx;
            public bool bold;
            public string family;

            internal XSize MeasureTextCached(string text, double size)
            {
                // The "R" format keeps sizes that differ only in late digits from sharing a key.
                // The key does not include the bold flag or the font family, so a cache must be
                // used with only one set of these fields.
                string key = size.ToString("R") + "|" + text;
                XSize measured;
                if (cache.TryGetValue(key, out measured))
                {
                    return measured;
                }
                // The font size is raised to at least 0.1 when the font is built, but the key
                // still uses the size passed in, so sizes of 0 and 0.05 get separate entries with
                // the same measurement.
                measured = gfx.MeasureString(text, PickXFont(text, Math.Max(0.1, size), bold, family));
                cache[key] = measured;
                return measured;
            }

            internal double MeasureTextWidth(string text, double size)
            {
                return MeasureTextCached(text, size).Width;
            }

            internal double MeasureTextHeight(string text, double size)
            {
                return MeasureTextCached(text, size).Height;
            }

            /// <summary>
            /// The ascent is estimated as 80% of the measured line height, not read from font
            /// metrics.
            /// </summary>
            internal double MeasureTextAscent(string text, double size)
            {
                return MeasureTextCached(text, size).Height * 0.8;
            }
        }

        /// <summary>
        /// Binds one area dimension to its add-hole and clear-holes commands.
        /// </summary>
        private sealed class AreaHoleActions
        {
            public AreaDimensionVisual areaTarget;
            public MainWindow owner;

            internal void AddHoleForArea()
            {
                owner.BeginAddHole(areaTarget);
            }

            internal void ClearAreaHoles()
            {
                owner.ClearHoles(areaTarget);
            }
        }

        /// <summary>
        /// Binds one alignment tag to a menu command.
        /// </summary>
        private sealed class AlignEntryContext
        {
            public string tag;
            public MainWindow owner;

            internal void ApplyTagAlignment()
            {
                owner.ApplyAlignment(tag);
            }
        }

        /// <summary>
        /// Each of these point converters scales a canvas point by sx and sy through the shared
        /// static ToXPoint.
        /// </summary>
        private sealed class PointScaler
        {
            public double sx;
            public double sy;

            internal XPoint ToXPoint(Point point)
            {
                return MainWindow.ToXPoint(point, sx, sy);
            }
        }

        private sealed class PointTransformerPair
        {
            public double sx;
            public double sy;
            public Func<Point, XPoint> firstTransform;
            public Func<Point, XPoint> secondTransform;

            internal XPoint ToXPoint(Point point)
            {
                return MainWindow.ToXPoint(point, sx, sy);
            }

            /// <summary>
            /// Gives the same result as ToXPoint above; both exist so two delegates can be created
            /// from one state.
            /// </summary>
            internal XPoint ToXPointAlt(Point point)
            {
                return MainWindow.ToXPoint(point, sx, sy);
            }
        }

        private sealed class PointToXConverter
        {
            public double sx;
            public double sy;

            internal XPoint ConvertPoint(Point point)
            {
                return MainWindow.ToXPoint(point, sx, sy);
            }
        }

        /// <summary>
        /// Turns a menu percentage into a zoom factor; for example, 150 becomes 1.5.
        /// </summary>
        private sealed class ZoomMenuContext
        {
            public int pct;
            public MainWindow owner;

            internal void ApplyZoomPercent()
            {
                owner.ApplyZoom(pct / 100.0);
            }
        }

        /// <summary>
        /// Filters callout shapes by the allowed set; a null set allows every shape.
        /// </summary>
        private sealed class CalloutChoiceFilter
        {
            public HashSet<string> allowed;

            /// <summary>
            /// AllowsShape is called only after allowed is known to be non-null, so AllowsShape on
            /// its own needs a non-null set.
            /// </summary>
            internal bool AllowsAnyShape(params string[] shapes)
            {
                return allowed == null || shapes.Any(AllowsShape);
            }

            internal bool AllowsShape(string shape)
            {
                return allowed.Contains(shape);
            }
        }

        private sealed class ClipboardActions
        {
            public TextBox t;
            public System.Windows.Controls.Primitives.TextBoxBase tb;

            /// <summary>
            /// Copies only when text is selected, so an empty selection leaves the clipboard
            /// unchanged.
            /// </summary>
            internal void CopySelection2()
            {
                if (t.SelectionLength > 0)
                {
                    Clipboard.SetText(t.SelectedText);
                }
            }

            internal void CutText()
            {
                tb.Cut();
            }

            internal void SelectAllText()
            {
                tb.SelectAll();
            }

            internal void PasteText()
            {
                tb.Paste();
            }
        }

        /// <summary>
        /// Undo and redo for turning a stamp's seam on or off: seamBefore holds the state before
        /// the change, and seamIdAfter names the copies to remove.
        /// </summary>
        private sealed class SeamUndoAction
        {
            public bool seamBefore;
            public MainWindow owner;
            public StampVisual sv;
            public Guid seamIdAfter;

            internal void UndoSeam()
            {
                // Undoing goes back to the earlier state: if the seam was on, its copies are
                // rebuilt; if it was off, the copies created under seamIdAfter are removed.
                if (seamBefore)
                {
                    owner.RebuildSeamCopies(sv);
                    return;
                }
                owner.RemoveSeamCopies(seamIdAfter);
            }

            /// <summary>
            /// Redoing follows the stamp's current SeamEnabled value rather than a saved value.
            /// </summary>
            internal void ApplySeamState()
            {
                if (sv.SeamEnabled)
                {
                    owner.RebuildSeamCopies(sv);
                    return;
                }
                owner.RemoveSeamCopies(seamIdAfter);
            }
        }

        /// <summary>
        /// Runs undo steps (befores) or redo steps (afters) in list order.
        /// </summary>
        private sealed class ActionSequence
        {
            public List<Action> befores;
            public List<Action> afters;

            internal void RunBefores()
            {
                foreach (Action action in befores)
                {
                    action();
                }
            }

            internal void RunAfters()
            {
                foreach (Action action in afters)
                {
                    action();
                }
            }
        }

        /// <summary>
        /// Undo and redo for a z-order change: list holds the moved visuals, and before and after
        /// hold their canvas indices, matched by position, before and after the change.
        /// </summary>
        private sealed class VisualReorderAction
        {
            public MainWindow owner;
            public List<BaseVisual> list;
            public List<int> before;
            public List<int> after;
            public Func<int, int> beforeSortKey;
            public Func<int, int> afterSortKey;

            /// <summary>
            /// The IndexOf helpers report -1 for visuals not on the canvas; only IsInCanvas also
            /// accepts null.
            /// </summary>
            internal bool IsInCanvas(BaseVisual visual)
            {
                return visual != null && owner.MainCanvas.IndexOf(visual) >= 0;
            }

            internal int IndexOfVisual(BaseVisual visual)
            {
                return owner.MainCanvas.IndexOf(visual);
            }

            internal int CanvasIndexOf(BaseVisual visual)
            {
                return owner.MainCanvas.IndexOf(visual);
            }

            internal int VisualZOrder(BaseVisual visual)
            {
                return owner.MainCanvas.IndexOf(visual);
            }

            internal void ReorderToBefore()
            {
                // Every visual is taken off first, and then they are inserted in ascending order
                // of their target index, so an insert does not shift an index already placed. For
                // example, with before [5, 2], list[1] goes in at 2 first and then list[0] goes in
                // at 5.
                foreach (BaseVisual visual in list)
                {
                    owner.MainCanvas.RemoveVisual(visual);
                }
                // The sort key delegate is created on first use and kept in its field for later
                // calls.
                foreach (int i in Enumerable.Range(0, list.Count).OrderBy(beforeSortKey ?? (beforeSortKey = BeforeIndexAt)).ToList())
                {
                    owner.MainCanvas.InsertVisual(before[i], list[i]);
                }
            }

            internal int BeforeIndexAt(int i)
            {
                return before[i];
            }

            /// <summary>
            /// Mirrors ReorderToBefore using the after indices.
            /// </summary>
            internal void ReorderToAfter()
            {
                foreach (BaseVisual visual in list)
                {
                    owner.MainCanvas.RemoveVisual(visual);
                }
                foreach (int i in Enumerable.Range(0, list.Count).OrderBy(afterSortKey ?? (afterSortKey = AfterIndexAt)).ToList())
                {
                    owner.MainCanvas.InsertVisual(after[i], list[i]);
                }
            }

            internal int AfterIndexAt(int i)
            {
                return after[i];
            }
        }

        /// <summary>
        /// Used as a filter to leave out visuals that follow another during an alignment.
        /// </summary>
        private sealed class AlignmentGroup
        {
            public HashSet<BaseVisual> followers;

            internal bool IsNotFollower(BaseVisual visual)
            {
                return !followers.Contains(visual);
            }
        }

        /// <summary>
        /// Undo and redo lists for an alignment, run in list order.
        /// </summary>
        private sealed class AlignUndoBatch
        {
            public List<Action> befores;
            public List<Action> afters;

            internal void RunPendingBefores()
            {
                foreach (Action action in befores)
                {
                    action();
                }
            }

            internal void RunPendingAfters()
            {
                foreach (Action action in afters)
                {
                    action();
                }
            }
        }

        private sealed class AnnotationFilter
        {
            public List<BaseVisual> annItems;

            /// <summary>
            /// Membership test on a list, so its cost grows with the number of annotation items.
            /// </summary>
            internal bool IsAnnotationItem(BaseVisual visual)
            {
                return annItems.Contains(visual);
            }
        }

        private sealed class SameKindFilter
        {
            public MainWindow owner;
            public string key;

            /// <summary>
            /// Matches visuals that the user can select and that have the same kind key, leaving
            /// out PDF element visuals and the pending paste visuals.
            /// </summary>
            internal bool MatchesSameKind(BaseVisual visual)
            {
                return !(visual is PdfElementVisual) && !owner._pasteVisuals.Contains(visual) && owner.CanSelectVisual(visual) && SameKindKey(visual) == key;
            }
        }

        /// <summary>
        /// Undo and redo for a move: the actions run first and then the seam copies of the listed
        /// stamps are rebuilt, so the copies follow the restored positions.
        /// </summary>
        private sealed class MoveUndoContext
        {
            public List<Action> befores;
            public List<StampVisual> seamUndo;
            public List<Action> afters;
            public MainWindow owner;

            internal void RunBeforesAndRebuild()
            {
                foreach (Action action in befores)
                {
                    action();
                }
                foreach (StampVisual stamp in seamUndo)
                {
                    owner.RebuildSeamCopies(stamp);
                }
            }

            internal void RunAftersAndRebuild()
            {
                foreach (Action action in afters)
                {
                    action();
                }
                foreach (StampVisual stamp in seamUndo)
                {
                    owner.RebuildSeamCopies(stamp);
                }
            }
        }

        /// <summary>
        /// Compares values with a 0.1% tolerance around cur; for example, with cur 2, only values
        /// above 2.002 count as above and only values below 1.998 count as below.
        /// </summary>
        private sealed class ScaleThresholdChecker
        {
            public double cur;

            internal bool IsAboveScale(double value)
            {
                return value > cur * 1.001;
            }

            internal bool IsBelowScale(double value)
            {
                return value < cur * 0.999;
            }
        }

        /// <summary>
        /// The apply and restore pairs below set the window's dimension scale and its text box
        /// together, so the two always match; each restore class reaches the window through the
        /// apply object it holds.
        /// </summary>
        private sealed class DimEditState
        {
            public double newScale4;
            public MainWindow owner;

            internal void ApplyDimScale()
            {
                owner._dimScaleFactor = newScale4;
                owner.SetDimScaleBoxText(newScale4);
            }
        }

        private sealed class DimEditUndo
        {
            public double oldGlobal4;
            public DimEditState context;

            internal void RestoreDimScale()
            {
                context.owner._dimScaleFactor = oldGlobal4;
                context.owner.SetDimScaleBoxText(oldGlobal4);
            }
        }

        private sealed class DimScaleApplyAlt
        {
            public double newScale4;
            public MainWindow owner;

            internal void ApplyDimScaleAlt()
            {
                owner._dimScaleFactor = newScale4;
                owner.SetDimScaleBoxText(newScale4);
            }
        }

        private sealed class DimScaleRevertAlt
        {
            public double oldGlobal4;
            public DimScaleApplyAlt context;

            internal void RestoreDimScaleAlt()
            {
                context.owner._dimScaleFactor = oldGlobal4;
                context.owner.SetDimScaleBoxText(oldGlobal4);
            }
        }

        private sealed class AreaDimEditState
        {
            public double newScale4;
            public MainWindow owner;

            internal void ApplyDimScaleThird()
            {
                owner._dimScaleFactor = newScale4;
                owner.SetDimScaleBoxText(newScale4);
            }
        }

        private sealed class AreaDimEditUndo
        {
            public double oldGlobal4;
            public AreaDimEditState context;

            internal void RestoreDimScaleThird()
            {
                context.owner._dimScaleFactor = oldGlobal4;
                context.owner.SetDimScaleBoxText(oldGlobal4);
            }
        }

        /// <summary>
        /// Hit-test callback that keeps the first hit that is a selectable BaseVisual other than a
        /// PDF element visual, and stops the test there.
        /// </summary>
        private sealed class HitTestState
        {
            public MainWindow owner;
            public BaseVisual found;

            internal HitTestResultBehavior FindSelectableHit(HitTestResult hit)
            {
                BaseVisual visual = hit.VisualHit as BaseVisual;
                if (visual != null && !(visual is PdfElementVisual) && owner.CanSelectVisual(visual))
                {
                    found = visual;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }
        }

        /// <summary>
        /// Hit-test callback that keeps the first stamp hit that is visible and is not a seam copy.
        /// </summary>
        private sealed class HitTestStampFinder
        {
            public StampVisual found;

            internal HitTestResultBehavior FindStampHit(HitTestResult hit)
            {
                StampVisual stamp = hit.VisualHit as StampVisual;
                if (stamp != null && !stamp.IsHidden && !stamp.SeamCopy)
                {
                    found = stamp;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }
        }

        /// <summary>
        /// Undo and redo for adding a stamp: removing it also removes its page copies and seam
        /// copies, and restoring it adds it back and rebuilds them.
        /// </summary>
        private sealed class StampRecordState
        {
            public MainWindow owner;
            public StampVisual sv;
            public List<int> pageList;

            internal void RemoveStampFromCanvas()
            {
                // The canvas check before removing or adding keeps a repeated undo or redo from
                // removing a visual that is gone or adding one twice.
                if (owner.MainCanvas.Visuals.Contains(sv))
                {
                    owner.MainCanvas.RemoveVisual(sv);
                }
                owner.RemoveStampCopies(sv.StampId);
                owner.RemoveSeamCopies(sv.SeamId);
            }

            internal void RestoreStampToCanvas()
            {
                if (!owner.MainCanvas.Visuals.Contains(sv))
                {
                    owner.MainCanvas.AddVisual(sv);
                }
                sv.Render();
                // Page copies are rebuilt only when the stamp spans more than one page.
                if (pageList.Count > 1)
                {
                    owner.AddStampCopies(sv, pageList);
                }
                if (sv.SeamEnabled)
                {
                    owner.RebuildSeamCopies(sv);
                }
            }
        }

        /// <summary>
        /// Matches the seam copies that belong to one seam ID.
        /// </summary>
        private sealed class SeamCopyPredicate
        {
            public Guid seamId;
            public Predicate<BaseVisual> matchSeamCopy;

            internal bool MatchesSeamCopy(BaseVisual visual)
            {
                StampVisual stamp = visual as StampVisual;
                return stamp != null && stamp.SeamCopy && stamp.SeamId == seamId;
            }
        }

        /// <summary>
        /// Matches the page copies that belong to one stamp ID.
        /// </summary>
        private sealed class PageCopyPredicate
        {
            public Guid stampId;
            public Predicate<BaseVisual> matchPageCopy;

            internal bool MatchesPageCopy(BaseVisual visual)
            {
                StampVisual stamp = visual as StampVisual;
                return stamp != null && stamp.PageCopy && stamp.StampId == stampId;
            }
        }

        /// <summary>
        /// Paired steps for deleting visuals along with their stamp copies: sources are the visuals
        /// on the canvas, plan is a tally plan that may be null, and copies pairs a page index with
        /// a stamp copy on that page.
        /// </summary>
        private sealed class DeleteWithCopiesState
        {
            public List<BaseVisual> sources;
            public MainWindow owner;
            public TallyDeletePlan plan;
            public List<(int, StampVisual)> copies;

            /// <summary>
            /// Puts the sources back on the canvas and renders them again, then applies the plan
            /// and adds each copy back to its page.
            /// </summary>
            internal void ReinsertSources()
            {
                foreach (BaseVisual visual in sources)
                {
                    if (!owner.MainCanvas.Visuals.Contains(visual))
                    {
                        owner.MainCanvas.AddVisual(visual);
                    }
                    visual.Render();
                }
                plan?.Apply();
                foreach ((int, StampVisual) copy in copies)
                {
                    owner.AddVisualToPage(copy.Item1, copy.Item2);
                }
            }

            /// <summary>
            /// Takes the sources off the canvas, reverts the plan and removes each copy from the
            /// pages, in the reverse of ReinsertSources.
            /// </summary>
            internal void RemoveSources()
            {
                foreach (BaseVisual visual in sources)
                {
                    if (owner.MainCanvas.Visuals.Contains(visual))
                    {
                        owner.MainCanvas.RemoveVisual(visual);
                    }
                }
                plan?.Revert();
                foreach ((int, StampVisual) copy in copies)
                {
                    owner.RemoveVisualFromPages(copy.Item2);
                }
            }
        }

        private sealed class ScrollIntoViewAction
        {
            public MainWindow owner;
            public Point target;

            internal void ScrollTargetIntoView()
            {
                owner.ScrollCanvasPointIntoView(target);
            }
        }

        /// <summary>
        /// Sorts page edges by how far the bounds overflow them on a page of size pw by ph.
        /// </summary>
        private sealed class SeamCrossContext
        {
            public Rect bounds;
            public double pw;
            public double ph;

            internal int CompareOverflow(int first, int second)
            {
                // The comparison is reversed (second against first), so the edge with the greatest
                // overflow comes first.
                return SeamEdgeOverflow(bounds, second, pw, ph).CompareTo(SeamEdgeOverflow(bounds, first, pw, ph));
            }
        }

        /// <summary>
        /// Finds stamps that may need a seam: those that cross a page edge and are not seamed, not
        /// a seam or page copy, not locked, and not declined earlier.
        /// </summary>
        private sealed class SeamOverhangContext
        {
            public MainWindow owner;
            public double w;
            public double h;
            public int endPage;

            internal bool CrossesPageEdge(StampVisual stamp)
            {
                return !stamp.SeamEnabled && !stamp.SeamCopy && !stamp.PageCopy && !stamp.IsLocked && !owner._seamDeclinedStamps.Contains(stamp) && StampCrossesPageEdge(stamp, w, h);
            }
        }
    }
}
