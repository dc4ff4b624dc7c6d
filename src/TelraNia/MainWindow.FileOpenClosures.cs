/*
 * Small state objects that carry captured values into deferred or repeated work on the main
 * window. Snapshot and updater classes copy saved settings back onto one visual of a
 * ShapeVisualSet and re-render it, and setter classes push a single value into a shared set of
 * panel controls. The Markdown open path links its objects through Owner fields (decode context,
 * open state, build context, build state, preview callback, showers), so each reaches the window
 * by walking up that chain; work meant for the UI is posted through the dispatcher and dropped
 * when the window's current build cancellation source is no longer the captured one. Other classes
 * compare a captured epoch, write sequence or manager against the window's current value so stale
 * callbacks do nothing, and the config helpers rebuild a settings dictionary while keeping its
 * existing license_code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelraNia.Widgets;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        private sealed partial class EraseShapeUpdater
        {
            /// <summary>
            /// Writes every captured erase setting onto Owner.Erase and then renders it. Render
            /// comes last so the visual draws once with the full, consistent set of values rather
            /// than after each property change.
            /// </summary>
            internal void Apply()
            {
                Owner.Erase.StartPoint = P1;
                Owner.Erase.EndPoint = EndPoint;
                Owner.Erase.Shape = Shape4;
                Owner.Erase.EraseStyle = EraseStyle;
                Owner.Erase.CoverColor = ColorCode;
                Owner.Erase.CoverOpacity = CoverOpacity;
                Owner.Erase.Block = Block;
                // The polygon is copied into a new list, so later edits to the captured list do
                // not reach the live visual. A null polygon stays null instead of becoming an
                // empty list.
                Owner.Erase.Poly = Poly == null ? null : new List<Point>(Poly);
                Owner.Erase.RemovedPdfObjects = RemovedPdfObjects;
                Owner.Erase.RemovedOwnObjects = RemovedOwnObjects;
                Owner.Erase.CoveredOnlyImage = CoveredOnlyImage;
                Owner.Erase.CutPdfObjects = CutPdfObjects;
                Owner.Erase.DegradedPdfObjects = DegradedPdfObjects;
                Owner.Erase.RewrittenImage = RewrittenImage;
                Owner.Erase.SkippedPdfObjects = SkippedPdfObjects;
                Owner.Erase.MainColor = MainColor;
                Owner.Erase.LineWidth = LineWidth;
                Owner.Erase.IsLocked = IsLocked;
                Owner.Erase.IsHidden = IsHidden;
                Owner.Erase.Render();
            }
        }

        /// <summary>
        /// Captured state of a linear dimension; Apply copies it back onto Owner.Dimension.
        /// </summary>
        private sealed class DimensionSnapshot2
        {
            public Point StartPoint;
            public Point EndPoint;
            /// <summary>
            /// Third point that sets how far the dimension line sits from the two measured points.
            /// </summary>
            public Point HeightPoint;
            public Color MainColor;
            public Color ExtLineColor;
            public Color TextColor3;
            public Color TextBgColor;
            public Color TextBorderColor;
            public double TextBorderWidth;
            public double LineWidth;
            public double TailWidth;
            public double FontSize5;
            public string FontFamily;
            public bool FontBold;
            public double ArrowSize;
            public double ArrowRatio;
            public double TextDistance;
            public string TextContent;
            public double Overshoot;
            public double TextShift;
            /// <summary>
            /// Scale factor, prefix and unit are restored together, so an automatic label is
            /// rebuilt with the same scale it had when captured.
            /// </summary>
            public double ScaleFactor;
            public string ScalePrefix;
            public string ScaleUnit;
            public bool IsAutoText;
            public string StartStyle;
            public string EndStyle;
            public ShapeVisualSet Owner;

            /// <summary>
            /// Assigns every field to the dimension visual and then calls Render, so the redraw
            /// sees all restored values together.
            /// </summary>
            internal void Apply()
            {
                Owner.Dimension.P1 = StartPoint;
                Owner.Dimension.P2 = EndPoint;
                Owner.Dimension.HeightPt = HeightPoint;
                Owner.Dimension.MainColor = MainColor;
                Owner.Dimension.ExtLineColor = ExtLineColor;
                Owner.Dimension.TextColor = TextColor3;
                Owner.Dimension.TextBgColor = TextBgColor;
                Owner.Dimension.TextBorderColor = TextBorderColor;
                Owner.Dimension.TextBorderWidth = TextBorderWidth;
                Owner.Dimension.LineWidth = LineWidth;
                Owner.Dimension.TailWidth = TailWidth;
                Owner.Dimension.FontSize = FontSize5;
                Owner.Dimension.FontFamily = FontFamily;
                Owner.Dimension.FontBold = FontBold;
                Owner.Dimension.ArrowSize = ArrowSize;
                Owner.Dimension.ArrowRatio = ArrowRatio;
                Owner.Dimension.TextDistance = TextDistance;
                Owner.Dimension.TextContent = TextContent;
                Owner.Dimension.Overshoot = Overshoot;
                Owner.Dimension.TextShift = TextShift;
                Owner.Dimension.ScaleFactor = ScaleFactor;
                Owner.Dimension.ScalePrefix = ScalePrefix;
                Owner.Dimension.ScaleUnit = ScaleUnit;
                Owner.Dimension.IsAutoText = IsAutoText;
                Owner.Dimension.StartStyle = StartStyle;
                Owner.Dimension.EndStyle = EndStyle;
                Owner.Dimension.Render();
            }
        }

        /// <summary>
        /// Captured state of an angle dimension: two ray end points around a vertex plus a point on
        /// the arc.
        /// </summary>
        private sealed class AngleDimensionSnapshot2
        {
            public Point StartPoint;
            public Point Vertex;
            public Point EndPoint;
            public Point ArcPoint;
            public Color MainColor;
            public Color ExtLineColor;
            public Color TextColor5;
            public Color TextBgColor;
            public Color TextBorderColor;
            public double TextBorderWidth;
            public double LineWidth;
            public double TailWidth;
            public double FontSize7;
            public string FontFamily;
            public bool FontBold;
            public double ArrowSize;
            public double ArrowRatio;
            public double TextDistance;
            public double Overshoot;
            public string TextContent;
            public bool IsAutoText;
            public string StartStyle;
            public string EndStyle;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                // StartPoint and EndPoint map to RayStart and RayEnd, and Vertex is the shared
                // corner of the two rays.
                Owner.AngleDimension.RayStart = StartPoint;
                Owner.AngleDimension.Vertex = Vertex;
                Owner.AngleDimension.RayEnd = EndPoint;
                Owner.AngleDimension.ArcPoint = ArcPoint;
                Owner.AngleDimension.MainColor = MainColor;
                Owner.AngleDimension.ExtLineColor = ExtLineColor;
                Owner.AngleDimension.TextColor = TextColor5;
                Owner.AngleDimension.TextBgColor = TextBgColor;
                Owner.AngleDimension.TextBorderColor = TextBorderColor;
                Owner.AngleDimension.TextBorderWidth = TextBorderWidth;
                Owner.AngleDimension.LineWidth = LineWidth;
                Owner.AngleDimension.TailWidth = TailWidth;
                Owner.AngleDimension.FontSize = FontSize7;
                Owner.AngleDimension.FontFamily = FontFamily;
                Owner.AngleDimension.FontBold = FontBold;
                Owner.AngleDimension.ArrowSize = ArrowSize;
                Owner.AngleDimension.ArrowRatio = ArrowRatio;
                Owner.AngleDimension.TextDistance = TextDistance;
                Owner.AngleDimension.Overshoot = Overshoot;
                Owner.AngleDimension.TextContent = TextContent;
                Owner.AngleDimension.IsAutoText = IsAutoText;
                Owner.AngleDimension.StartStyle = StartStyle;
                Owner.AngleDimension.EndStyle = EndStyle;
                Owner.AngleDimension.Render();
            }
        }

        /// <summary>
        /// Captured state of an area dimension with its vertex list and label placement.
        /// </summary>
        private sealed class AreaDimensionSnapshot2
        {
            public List<Point> Points;
            public Color MainColor;
            public Color ExtLineColor;
            public Color TextColor4;
            public Color TextBgColor;
            public Color TextBorderColor;
            public double TextBorderWidth;
            public double LineWidth;
            public double TailWidth;
            public double FontSize6;
            public string FontFamily;
            public bool FontBold;
            public double TextDistance;
            public string TextContent;
            public bool IsAutoText;
            public double ScaleFactor;
            public string ScalePrefix;
            public string ScaleUnit;
            public Point LabelPosition;
            public bool LabelPlaced;
            public double PerimeterShift;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                // ToList hands the visual its own copy of the points. Unlike the null checks used
                // for Poly, Bands and Bends, a null Points list throws here.
                Owner.AreaDimension.Pts = Points.ToList();
                Owner.AreaDimension.MainColor = MainColor;
                Owner.AreaDimension.ExtLineColor = ExtLineColor;
                Owner.AreaDimension.TextColor = TextColor4;
                Owner.AreaDimension.TextBgColor = TextBgColor;
                Owner.AreaDimension.TextBorderColor = TextBorderColor;
                Owner.AreaDimension.TextBorderWidth = TextBorderWidth;
                Owner.AreaDimension.LineWidth = LineWidth;
                Owner.AreaDimension.TailWidth = TailWidth;
                Owner.AreaDimension.FontSize = FontSize6;
                Owner.AreaDimension.FontFamily = FontFamily;
                Owner.AreaDimension.FontBold = FontBold;
                Owner.AreaDimension.TextDistance = TextDistance;
                Owner.AreaDimension.TextContent = TextContent;
                Owner.AreaDimension.IsAutoText = IsAutoText;
                Owner.AreaDimension.ScaleFactor = ScaleFactor;
                Owner.AreaDimension.ScalePrefix = ScalePrefix;
                Owner.AreaDimension.ScaleUnit = ScaleUnit;
                // LabelPosition is restored together with LabelPlaced, so a label the user had
                // moved goes back to that spot.
                Owner.AreaDimension.LabelPos = LabelPosition;
                Owner.AreaDimension.LabelPlaced = LabelPlaced;
                Owner.AreaDimension.PerimShift = PerimeterShift;
                Owner.AreaDimension.Render();
            }
        }

        /// <summary>
        /// Captured state of a polyline measurement: points, text styling, scale and label
        /// placement.
        /// </summary>
        private sealed class PolylineMeasureSnapshot2
        {
            public List<Point> Points;
            public Color MainColor;
            public Color TextColor6;
            public Color TextBgColor;
            public Color TextBorderColor;
            public double TextBorderWidth;
            public double LineWidth;
            public double FontSize8;
            public string FontFamily;
            public bool FontBold;
            public string TextContent;
            public bool IsAutoText;
            public double ScaleFactor;
            public string ScalePrefix;
            public string ScaleUnit;
            public Point LabelPosition;
            public bool LabelPlaced;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                // Copies the point list, so the snapshot and the visual never share one list; a
                // null Points list throws.
                Owner.PolylineMeasure.Pts = Points.ToList();
                Owner.PolylineMeasure.MainColor = MainColor;
                Owner.PolylineMeasure.TextColor = TextColor6;
                Owner.PolylineMeasure.TextBgColor = TextBgColor;
                Owner.PolylineMeasure.TextBorderColor = TextBorderColor;
                Owner.PolylineMeasure.TextBorderWidth = TextBorderWidth;
                Owner.PolylineMeasure.LineWidth = LineWidth;
                Owner.PolylineMeasure.FontSize = FontSize8;
                Owner.PolylineMeasure.FontFamily = FontFamily;
                Owner.PolylineMeasure.FontBold = FontBold;
                Owner.PolylineMeasure.TextContent = TextContent;
                Owner.PolylineMeasure.IsAutoText = IsAutoText;
                Owner.PolylineMeasure.ScaleFactor = ScaleFactor;
                Owner.PolylineMeasure.ScalePrefix = ScalePrefix;
                Owner.PolylineMeasure.ScaleUnit = ScaleUnit;
                Owner.PolylineMeasure.LabelPos = LabelPosition;
                Owner.PolylineMeasure.LabelPlaced = LabelPlaced;
                Owner.PolylineMeasure.Render();
            }
        }

        /// <summary>
        /// Captured state of a basic two-point shape; Apply writes it back to Owner.Shape3.
        /// </summary>
        private sealed class ShapeSnapshot2
        {
            public Point StartPoint;
            public Point EndPoint;
            public Color MainColor;
            public Color FillColor;
            public double LineWidth;
            public string ShapeType;
            public string StrokeKind;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                Owner.Shape3.P1 = StartPoint;
                Owner.Shape3.P2 = EndPoint;
                Owner.Shape3.MainColor = MainColor;
                Owner.Shape3.FillColor = FillColor;
                Owner.Shape3.LineWidth = LineWidth;
                Owner.Shape3.ShapeType = ShapeType;
                Owner.Shape3.StrokeKind = StrokeKind;
                Owner.Shape3.Render();
            }
        }

        /// <summary>
        /// Captured highlight state; Apply restores it to Owner.Highlight.
        /// </summary>
        private sealed class HatchAreaUpdater
        {
            public Point StartPoint;
            public Point EndPoint;
            public Color FillColor;
            public bool IsHidden;
            /// <summary>
            /// Band rectangles of the highlight; may be null, which is passed on as null.
            /// </summary>
            public List<Rect> Bands;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                Owner.Highlight.P1 = StartPoint;
                Owner.Highlight.P2 = EndPoint;
                Owner.Highlight.FillColor = FillColor;
                Owner.Highlight.IsHidden = IsHidden;
                // A non-null band list is copied, so later changes to the captured list do not
                // alter the shown highlight.
                Owner.Highlight.Bands = Bands == null ? null : new List<Rect>(Bands);
                Owner.Highlight.Render();
            }
        }

        /// <summary>
        /// Captured state of a line visual, including arrow styling and intermediate bend points.
        /// </summary>
        private sealed class LeaderLineUpdater
        {
            public Point StartPoint;
            public Point EndPoint;
            public Color MainColor;
            public double LineWidth;
            public string StartStyle;
            public string EndStyle;
            public double ArrowSize;
            public double ArrowRatio;
            public string StrokeKind;
            public List<Point> Bends;
            public ShapeVisualSet Owner;

            internal void Apply()
            {
                Owner.Line.P1 = StartPoint;
                Owner.Line.P2 = EndPoint;
                Owner.Line.MainColor = MainColor;
                Owner.Line.LineWidth = LineWidth;
                Owner.Line.StartStyle = StartStyle;
                Owner.Line.EndStyle = EndStyle;
                Owner.Line.ArrowSize = ArrowSize;
                Owner.Line.ArrowRatio = ArrowRatio;
                Owner.Line.StrokeKind = StrokeKind;
                // Bend points are copied into a new list when present, and a null list stays null.
                Owner.Line.Bends = Bends == null ? null : new List<Point>(Bends);
                Owner.Line.Render();
            }
        }

        /// <summary>
        /// Captured pasted-image state: both the current and the original bitmap plus the
        /// accumulated rotation in degrees.
        /// </summary>
        private sealed class ImageVisualUpdater
        {
            public Point StartPoint;
            public Point EndPoint;
            public BitmapSource img;
            public BitmapSource origImg;
            public double totalRot;
            public ShapeVisualSet Owner;

            /// <summary>
            /// Restores corners, both bitmaps and the rotation together, so the shown image and the
            /// value kept in TotalRotationDeg stay in step.
            /// </summary>
            internal void Apply()
            {
                Owner.PastedImage.P1 = StartPoint;
                Owner.PastedImage.P2 = EndPoint;
                Owner.PastedImage.Image = img;
                Owner.PastedImage.OriginalImage = origImg;
                Owner.PastedImage.TotalRotationDeg = totalRot;
                Owner.PastedImage.Render();
            }
        }

        /// <summary>
        /// Shared references to four panel controls; each setter class below writes one value into
        /// one of them.
        /// </summary>
        private sealed class PanelControlState
        {
            public TextBox NameInput;
            public ComboBox LanguageCombo;
            public ToggleButton ToggleSwitch;
            public ColorAlphaRow ColorRowPanel;
        }

        private sealed class TextBoxSetter
        {
            public string Text2;
            public PanelControlState Owner;

            /// <summary>
            /// Writes the captured text into the shared name box.
            /// </summary>
            internal void ApplyText()
            {
                Owner.NameInput.Text = Text2;
            }
        }

        private sealed class SelectedIndexSetter
        {
            public int Index5;
            public PanelControlState Owner;

            /// <summary>
            /// Selects the captured index in the language combo box.
            /// </summary>
            internal void ApplyIndex()
            {
                Owner.LanguageCombo.SelectedIndex = Index5;
            }
        }

        private sealed class CheckedSetter
        {
            /// <summary>
            /// Nullable so that the third, indeterminate state of the toggle can be restored as
            /// well.
            /// </summary>
            public bool? Checked;
            public PanelControlState Owner;

            internal void ApplyChecked()
            {
                Owner.ToggleSwitch.IsChecked = Checked;
            }
        }

        private sealed class ColorRowSetter
        {
            public Color Color;
            public PanelControlState Owner;

            /// <summary>
            /// Hands the color to the color row through SetColor rather than assigning a property.
            /// </summary>
            internal void ApplyColor()
            {
                Owner.ColorRowPanel.SetColor(Color);
            }
        }

        /// <summary>
        /// Carries the window and its property tab control into event handlers hooked up at load
        /// time.
        /// </summary>
        private sealed class LoadedHandlers
        {
            public MainWindow Owner;
            public TabControl propTabs;

            /// <summary>
            /// On load, refreshes the OCR status and resumes a thin-line PDF re-render that may
            /// still be pending.
            /// </summary>
            internal void OnLoadedRefresh(object sender, EventArgs e)
            {
                Owner.UpdateOcrPluginStatus();
                Owner.ResumeThinLinePdfRerenderIfPending();
            }

            /// <summary>
            /// Rebuilds the OCR status tooltip each time it is about to open, with the status line
            /// and diagnostics separated by a blank line.
            /// </summary>
            internal void UpdateOcrToolTip(object sender, ToolTipEventArgs e)
            {
                try
                {
                    Owner.LblStatusOcr.ToolTip = OcrHost.StatusLine() + "\n\n" + OcrHost.BuildDiagnostics();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Scrolling changes what is visible, so the read button's state is recomputed.
            /// </summary>
            internal void OnScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                Owner.UpdateReadButtonState();
            }

            /// <summary>
            /// A size change affects both the read button and the zoom buttons, so both are
            /// refreshed.
            /// </summary>
            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                Owner.UpdateReadButtonState();
                Owner.UpdateZoomButtons();
            }

            /// <summary>
            /// Records a memory phase under the startup label.
            /// </summary>
            internal void ReportStartupMemory()
            {
                Owner.MarkMemoryPhase("启动");
            }
        }

        /// <summary>
        /// Tracks which property tabs have already been localized so each tab is processed only
        /// once.
        /// </summary>
        private sealed class PropTabTracker
        {
            public HashSet<object> seenTabs;
            public Action refreshTab;
            public LoadedHandlers Owner;

            /// <summary>
            /// Localizes the selected tab on its first selection only: HashSet.Add returns false
            /// for a tab seen before, so repeat selections post nothing. The work is posted at
            /// Loaded priority, so it runs after higher-priority dispatcher work such as layout and
            /// rendering of the newly shown tab.
            /// </summary>
            internal void RefreshPropertyTab()
            {
                var context = new TabLoadContext();
                context.Owner = this;
                context.Tab = Owner.propTabs.SelectedItem as TabItem;
                if (context.Tab != null && seenTabs.Add(context.Tab))
                {
                    Owner.Owner.Dispatcher.BeginInvoke(new Action(context.ApplyTabLocalization), DispatcherPriority.Loaded);
                }
            }

            /// <summary>
            /// Forwards to the refreshTab delegate rather than calling RefreshPropertyTab directly.
            /// </summary>
            internal void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                refreshTab();
            }
        }

        private sealed class TabLoadContext
        {
            public TabItem Tab;
            public PropTabTracker Owner;

            /// <summary>
            /// Applies localized text to the tab first and then rebinds the window's language
            /// slots, reaching the window through tracker, handlers and window.
            /// </summary>
            internal void ApplyTabLocalization()
            {
                Localizer.Apply(Tab);
                Owner.Owner.Owner.BindLanguageSlots();
            }
        }

        /// <summary>
        /// Captures what a clear-all removed (canvas order, the removed set, every page's visual
        /// list and the hidden flag) so it can be put back or made final.
        /// </summary>
        private sealed class ClearAllSnapshot
        {
            public MainWindow Owner;
            public int pageAtClear;
            public List<Visual> canvasOrder;
            public HashSet<BaseVisual> @set;
            public Dictionary<int, List<BaseVisual>> pageOrders;
            public bool hiddenBefore;
            public Func<Visual, bool> VisualFilter;
            public Func<BaseVisual, bool> BaseVisualFilter;
            public Predicate<BaseVisual> BaseVisualPredicate;

            /// <summary>
            /// Undoes a clear. If the user is still on the page that was cleared, the canvas gets
            /// back the removed visuals in their earlier order, each is re-rendered and the page is
            /// saved. Otherwise that page's stored list is rebuilt from the captured canvas order.
            /// Every other page gets a fresh copy of its saved list, then the hidden flag and
            /// button states are restored.
            /// </summary>
            internal void RestorePageState()
            {
                if (Owner._currentPage == pageAtClear)
                {
                    // The filter delegate is created on first use and cached in the field, so
                    // later calls reuse it.
                    IEnumerable<Visual> restored = canvasOrder.Where(VisualFilter ?? (VisualFilter = IsSetVisual));
                    Owner.MainCanvas.RestoreVisuals(canvasOrder, restored);
                    foreach (BaseVisual visual in @set)
                    {
                        visual.Render();
                    }
                    Owner.SavePageData();
                }
                else
                {
                    // Off-page restore keeps only visuals that IsRemovableVisual accepts: PDF
                    // element visuals, pasted visuals and the preview visual are left out of the
                    // rebuilt list.
                    Owner._pages[pageAtClear] = canvasOrder.OfType<BaseVisual>().Where(BaseVisualFilter ?? (BaseVisualFilter = IsRemovableVisual)).ToList();
                }
                foreach (KeyValuePair<int, List<BaseVisual>> order in pageOrders)
                {
                    // The cleared page was already handled above, so its saved order is skipped
                    // here.
                    if (order.Key != pageAtClear)
                    {
                        // A new list is stored, so later edits to a page do not change the
                        // captured order and the snapshot can be applied again.
                        Owner._pages[order.Key] = new List<BaseVisual>(order.Value);
                    }
                }
                Owner._objsHidden = hiddenBefore;
                Owner.UpdateButtonStates();
            }

            /// <summary>
            /// True only for canvas children that are BaseVisual instances contained in the removed
            /// set.
            /// </summary>
            internal bool IsSetVisual(Visual visual)
            {
                return visual is BaseVisual baseVisual && @set.Contains(baseVisual);
            }

            /// <summary>
            /// True for visuals that belong in a page list: not a PDF element visual, not a pasted
            /// visual and not the current preview visual.
            /// </summary>
            internal bool IsRemovableVisual(BaseVisual visual)
            {
                return !(visual is PdfElementVisual) && !Owner._pasteVisuals.Contains(visual) && !ReferenceEquals(visual, Owner._previewVisual);
            }

            /// <summary>
            /// Makes a clear permanent: removes every visual in the set from the canvas and from
            /// all page lists, then clears the hidden flag.
            /// </summary>
            internal void RemoveHiddenVisuals()
            {
                if (Owner.MainCanvas != null)
                {
                    // ToList takes a copy first, because RemoveVisual changes the canvas
                    // collection while the loop runs.
                    foreach (BaseVisual visual in Owner.MainCanvas.AllVisuals.OfType<BaseVisual>().ToList())
                    {
                        if (@set.Contains(visual))
                        {
                            Owner.MainCanvas.RemoveVisual(visual);
                        }
                    }
                }
                foreach (List<BaseVisual> list in Owner._pages.Values)
                {
                    // Null page entries are skipped instead of throwing.
                    if (list != null)
                    {
                        // The removal predicate is cached on first use, like the filters in
                        // RestorePageState.
                        list.RemoveAll(BaseVisualPredicate ?? (BaseVisualPredicate = IsInSet));
                    }
                }
                Owner._objsHidden = false;
                Owner.UpdateButtonStates();
            }

            internal bool IsInSet(BaseVisual visual)
            {
                return @set.Contains(visual);
            }
        }

        /// <summary>
        /// Carries the epoch captured when a thin-vector step was queued.
        /// </summary>
        private sealed class ThinVectorPump
        {
            public MainWindow Owner;
            public int epoch;

            internal void PumpStep()
            {
                // Passes that captured epoch to the window, so the step can be matched against the
                // current one.
                Owner.PumpThinVectorStep(epoch);
            }
        }

        /// <summary>
        /// Holds the manager and epoch current when a file was opened, for the first-frame memory
        /// mark.
        /// </summary>
        private sealed class FileUiRefresh
        {
            public MainWindow Owner;
            public PdfElementManager mgrFirst;
            public int epFirst;

            internal void MarkFirstFrame()
            {
                // Marks the first-frame phase only when both manager and epoch still match; if
                // another file has been opened since, they differ and nothing is recorded.
                if (Owner._memPhaseMgr == mgrFirst && Owner._memPhaseEpoch == epFirst)
                {
                    Owner.MarkMemoryPhase("首帧");
                }
            }
        }

        private sealed class CalloutDictWriter
        {
            public string leader;
            public string box;
            public string content;

            /// <summary>
            /// Writes the three callout entries, overwriting any values already stored under those
            /// keys.
            /// </summary>
            internal void WriteCalloutEntries(Dictionary<string, string> values)
            {
                values["callout_leader"] = leader;
                values["callout_box"] = box;
                values["callout_content"] = content;
            }
        }

        private sealed class DefFontChoice
        {
            public string key;
            public string ChineseText;

            /// <summary>
            /// Stores the captured text under the captured key, replacing any existing entry.
            /// </summary>
            internal void WriteEntry(Dictionary<string, string> values)
            {
                values[key] = ChineseText;
            }
        }

        private sealed class OpenDecodeContext
        {
            public MainWindow Owner;
            public string fileName;

            /// <summary>
            /// Reads the chosen file through the static ReadPdfOpenBytes and returns its pair of
            /// byte arrays as is.
            /// </summary>
            internal (byte[], byte[]) ReadOpenBytes()
            {
                return ReadPdfOpenBytes(fileName);
            }
        }

        /// <summary>
        /// Holds the cancellation source of one Markdown open; objects below compare it with the
        /// window's current source to tell whether their build is still current.
        /// </summary>
        private sealed class MarkdownOpenState
        {
            public CancellationTokenSource BuildCancellation;
            public OpenDecodeContext Owner;

            /// <summary>
            /// Posts a progress update with the given percent to the UI thread; it does not start a
            /// build itself.
            /// </summary>
            internal void StartPreviewBuild(int percent)
            {
                var updater = new ProgressStatusUpdater();
                updater.Owner = this;
                updater.Percent = percent;
                Owner.Owner.Dispatcher.BeginInvoke(new Action(updater.UpdateProgressStatus));
            }
        }

        /// <summary>
        /// Inputs for one Markdown build: preview column width and view height, preview font size,
        /// preview stop height, a progress callback and page setup.
        /// </summary>
        private sealed class MarkdownBuildContext
        {
            public double mdPreviewColW;
            public double mdPreviewViewH;
            public double pvFontPx;
            public double mdPreviewTarget;
            public Action<int> mdProgress;
            public PageSetup mdSetup;
            public MarkdownOpenState Owner;

            /// <summary>
            /// Reads the Markdown text and uses the file's folder for images. When a preview column
            /// width is set, it lays out a quick preview up to the target height and posts it to
            /// the UI, and it also passes a callback that may show the full layout once the PDF
            /// build reports it. It then renders the full PDF under the build's cancellation token
            /// and returns text, bytes, links, layout, height and font family together.
            /// </summary>
            internal MarkdownBuildResult<string, byte[], List<MarkdownPdfBuilder.LinkArea>, PageLayout, double, string> BuildMarkdownDocument()
            {
                var state = new MarkdownBuildState();
                state.Owner = this;
                state.text = MarkdownPdfBuilder.ReadTextDecoded(Owner.Owner.fileName);
                state.pvImageDir = Path.GetDirectoryName(Owner.Owner.fileName);
                Action<PageLayout, double, string> onLayout = null;
                // A column width of zero or less means no preview, so onLayout stays null and only
                // the PDF is built.
                if (mdPreviewColW > 0d)
                {
                    var callback = new MarkdownPreviewCallback
                    {
                        Owner = state,
                        pvColW = mdPreviewColW,
                        ViewHeight = mdPreviewViewH,
                        BuildCancellation = Owner.BuildCancellation
                    };
                    onLayout = callback.OnPreviewLayoutReady;
                }
                // Preview failures are swallowed, so a layout error in the quick preview never
                // stops the PDF build below.
                try
                {
                    if (mdPreviewColW > 0d)
                    {
                        var shower = new MarkdownOpenPreviewShower();
                        shower.Owner = state;
                        // Picks a CJK-capable family when the text needs one, with Arial as the
                        // base family.
                        shower.pvFamily = SystemFontResolver.ChooseCjkFamily("Arial", MarkdownRenderer.NeedsCjkFont(state.text));
                        shower.pvLayout = MarkdownRenderer.LayoutMarkdownWithStopHeight(state.text, pvFontPx, shower.pvFamily, false, mdPreviewColW, state.pvImageDir, mdPreviewTarget);
                        shower.ViewHeight = mdPreviewViewH;
                        shower.BuildCancellation = Owner.BuildCancellation;
                        shower.pvTarget = mdPreviewTarget;
                        Owner.Owner.Owner.Dispatcher.BeginInvoke(new Action(shower.ShowPreviewOnUi));
                    }
                }
                catch
                {
                }
                // Filled by RenderMarkdownToPdf with link areas and returned with the result.
                var links = new List<MarkdownPdfBuilder.LinkArea>();
                byte[] pdfBytes = MarkdownPdfBuilder.RenderMarkdownToPdf(state.text, Path.GetFileNameWithoutExtension(Owner.Owner.fileName), state.pvImageDir, links, Owner.BuildCancellation.Token, mdProgress, mdSetup, out PageLayout layout, out double height, out string family, onLayout);
                return new MarkdownBuildResult<string, byte[], List<MarkdownPdfBuilder.LinkArea>, PageLayout, double, string>(state.text, pdfBytes, links, layout, height, family);
            }
        }

        private sealed class ProgressStatusUpdater
        {
            public int Percent;
            public MarkdownOpenState Owner;

            /// <summary>
            /// Shows the build progress in the status bar, but only while the window is loaded and
            /// this build is still the window's current one.
            /// </summary>
            internal void UpdateProgressStatus()
            {
                MainWindow window = Owner.Owner.Owner;
                if (!window.IsLoaded)
                {
                    return;
                }
                // Reference comparison of cancellation sources: a newer open replaces
                // _mdBuildCancel, so progress from an older build is not shown.
                if (window.LblStatusSel != null && window._mdBuildCancel == Owner.BuildCancellation)
                {
                    window.LblStatusSel.Text = Localizer.Tf("正在排版 Markdown…{0}%（按 Esc 取消）", new object[] { Percent });
                }
            }
        }

        /// <summary>
        /// Text and image folder shared by the preview objects of one build, with a link back to
        /// the build context.
        /// </summary>
        private sealed class MarkdownBuildState
        {
            public string text;
            public string pvImageDir;
            public MarkdownBuildContext Owner;
        }

        private sealed class MarkdownPreviewCallback
        {
            public double pvColW;
            public CancellationTokenSource BuildCancellation;
            public double ViewHeight;
            public MarkdownBuildState Owner;

            /// <summary>
            /// Layout callback from the PDF build. It drops the layout if it is null, the width is
            /// not positive (a NaN also fails), the preview font size differs from MdFlowBasePx by
            /// more than 0.01, or the width differs from the preview column by more than 0.5; with
            /// a 600 column, 600.3 passes and 601 is dropped. Otherwise it posts the preview to the
            /// UI thread.
            /// </summary>
            internal void OnPreviewLayoutReady(PageLayout layout, double width, string family)
            {
                var shower = new MarkdownPreviewShower();
                shower.Owner = this;
                shower.Layout = layout;
                shower.FamilyName = family;
                if (shower.Layout == null || !(width > 0d) || Math.Abs(Owner.Owner.pvFontPx - MdFlowBasePx) > 0.01 || Math.Abs(width - pvColW) > 0.5)
                {
                    return;
                }
                Owner.Owner.Owner.Owner.Owner.Dispatcher.BeginInvoke(new Action(shower.ShowPreviewIfCurrent));
            }
        }

        private sealed class MarkdownPreviewShower
        {
            public PageLayout Layout;
            public string FamilyName;
            public MarkdownPreviewCallback Owner;

            /// <summary>
            /// Shows the full-build layout only if this build is still current and a Markdown
            /// preview is still active, using the layout's own height as the target and passing
            /// true for the last argument.
            /// </summary>
            internal void ShowPreviewIfCurrent()
            {
                MainWindow window = Owner.Owner.Owner.Owner.Owner.Owner;
                if (window._mdBuildCancel != Owner.BuildCancellation || !window._mdPreviewActive)
                {
                    return;
                }
                window.ShowMarkdownOpenPreview(Layout, FamilyName, Owner.ViewHeight, Owner.pvColW, Owner.Owner.text, Owner.Owner.pvImageDir, Layout.Height, true);
            }
        }

        private sealed class MarkdownOpenPreviewShower
        {
            public CancellationTokenSource BuildCancellation;
            public PageLayout pvLayout;
            public string pvFamily;
            public double ViewHeight;
            public double pvTarget;
            public MarkdownBuildState Owner;

            /// <summary>
            /// Shows the quick preview laid out in BuildMarkdownDocument if this build is still
            /// current; unlike ShowPreviewIfCurrent it does not check _mdPreviewActive, and it
            /// passes the stop-height target with false.
            /// </summary>
            internal void ShowPreviewOnUi()
            {
                MainWindow window = Owner.Owner.Owner.Owner.Owner;
                if (window._mdBuildCancel != BuildCancellation)
                {
                    return;
                }
                window.ShowMarkdownOpenPreview(pvLayout, pvFamily, ViewHeight, Owner.Owner.mdPreviewColW, Owner.text, Owner.pvImageDir, pvTarget, false);
            }
        }

        private sealed class OpenDirectoryHolder
        {
            public string openDir;

            /// <summary>
            /// Runs AtomicFile.CleanupOrphans on the captured directory.
            /// </summary>
            internal void LaunchDirectory()
            {
                AtomicFile.CleanupOrphans(openDir);
            }
        }

        private sealed class RecentFilesWriter
        {
            public List<string> list;

            /// <summary>
            /// Writes at most the first eight entries of the list, one per line; a shorter list is
            /// written in full.
            /// </summary>
            internal void WriteTopLines(string path)
            {
                File.WriteAllLines(path, list.Take(8));
            }
        }

        private sealed class BackgroundSaveState
        {
            public int seq;
            public List<string> snapshot;

            /// <summary>
            /// Saves the snapshot only if no newer save was requested. The sequence is read inside
            /// the lock, so a write already superseded by a later request returns without touching
            /// the file.
            /// </summary>
            internal void PersistSnapshot()
            {
                lock (_recentWriteGate)
                {
                    if (seq != Volatile.Read(ref _recentWriteSeq))
                    {
                        return;
                    }
                    SaveRecentFiles(snapshot);
                }
            }
        }

        private sealed class AddRecentContext
        {
            public string path;

            /// <summary>
            /// Compares paths ordinal and case-insensitively, so "C:\A.pdf" and "c:\a.pdf" count as
            /// the same path.
            /// </summary>
            internal bool MatchesPath(string candidate)
            {
                return string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RecentPathChecker
        {
            public string path;

            /// <summary>
            /// Same case-insensitive ordinal comparison as AddRecentContext, against its own
            /// captured path.
            /// </summary>
            internal bool MatchesPath(string candidate)
            {
                return string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Per-row state of the recent-files list: the delete button, the row border, its hover
        /// brush and the paths used for open and delete.
        /// </summary>
        private sealed class RecentFileRow
        {
            public string delPath;
            public Button del;
            public Border rowBorder;
            public Brush hoverOn;
            public string path;
            public MainWindow Owner;

            internal void OnDeleteClicked(object sender, RoutedEventArgs e)
            {
                // Removes the entry by delPath, which is captured apart from the path used for
                // opening.
                Owner.RemoveRecentFile(delPath);
            }

            internal void OnDeleteHoverEnter(object sender, MouseEventArgs e)
            {
                del.Foreground = ThemeBrushes.BrushDanger;
            }

            internal void OnDeleteHoverLeave(object sender, MouseEventArgs e)
            {
                del.Foreground = ThemeBrushes.BrushTextFaint;
            }

            /// <summary>
            /// The delete button is shown (opacity 1) only while the pointer is over the row and
            /// hidden again on leave.
            /// </summary>
            internal void OnRowHoverEnter(object sender, MouseEventArgs e)
            {
                rowBorder.Background = hoverOn;
                del.Opacity = 1d;
            }

            internal void OnRowHoverLeave(object sender, MouseEventArgs e)
            {
                rowBorder.Background = Brushes.Transparent;
                del.Opacity = 0d;
            }

            /// <summary>
            /// Opens the file only after PromptSave agrees; if it returns false the open is
            /// cancelled and the current document stays.
            /// </summary>
            internal void OnRowOpen(object sender, MouseButtonEventArgs e)
            {
                if (!Owner.PromptSave())
                {
                    return;
                }
                Owner.OpenFile(path);
            }
        }

        private sealed class ConfigApplyContext
        {
            public Dictionary<string, string> after;
            public Dictionary<string, string> before;

            /// <summary>
            /// Replaces the contents of values with the after settings but keeps the license code.
            /// An existing non-empty license_code is saved first, every license_code key in after
            /// is skipped (any letter case), and the saved code is put back. If values had no
            /// license code or an empty one, none is written.
            /// </summary>
            internal void RestoreLicenseCode(Dictionary<string, string> values)
            {
                string licenseCode;
                bool hasLicense = values.TryGetValue("license_code", out licenseCode) && !string.IsNullOrEmpty(licenseCode);
                // Cleared before copying, so keys that exist only in values are dropped and values
                // ends up matching after.
                values.Clear();
                foreach (KeyValuePair<string, string> entry in after)
                {
                    if (!string.Equals(entry.Key, "license_code", StringComparison.OrdinalIgnoreCase))
                    {
                        values[entry.Key] = entry.Value;
                    }
                }
                if (hasLicense)
                {
                    values["license_code"] = licenseCode;
                }
            }

            /// <summary>
            /// True for keys absent from before, such as a key the new settings added.
            /// </summary>
            internal bool IsNewKey(string key)
            {
                return !before.ContainsKey(key);
            }

            /// <summary>
            /// True for keys absent from after, such as a key the new settings removed.
            /// </summary>
            internal bool IsMissingKey(string key)
            {
                return !after.ContainsKey(key);
            }
        }

        private sealed class DiskKeyFilter
        {
            public Dictionary<string, string> onDisk;

            /// <summary>
            /// True for keys that are not present in the on-disk dictionary.
            /// </summary>
            internal bool IsNotOnDisk(string key)
            {
                return !onDisk.ContainsKey(key);
            }
        }

        private sealed class InsertIndexMapper
        {
            public int insertIndex;
            public int importedCount;

            /// <summary>
            /// Maps an index from before an insert to after it: indexes below insertIndex stay, and
            /// the rest move up by importedCount. With insertIndex 3 and importedCount 2, index 1
            /// stays 1 and index 3 becomes 5.
            /// </summary>
            internal int? MapIndex(int index)
            {
                if (index < insertIndex)
                {
                    return index;
                }
                return index + importedCount;
            }

            /// <summary>
            /// Uses the same mapping as MapIndex.
            /// </summary>
            internal int? MapIndexForward(int index)
            {
                if (index < insertIndex)
                {
                    return index;
                }
                return index + importedCount;
            }
        }

        private sealed class LicenseRestorer
        {
            public Dictionary<string, string> before;

            /// <summary>
            /// Rebuilds values from the before settings while keeping the current license code,
            /// following the same steps as ConfigApplyContext.RestoreLicenseCode but with before as
            /// the source.
            /// </summary>
            internal void RestoreLicenseCode(Dictionary<string, string> values)
            {
                string licenseCode;
                bool hasLicense = values.TryGetValue("license_code", out licenseCode) && !string.IsNullOrEmpty(licenseCode);
                values.Clear();
                foreach (KeyValuePair<string, string> entry in before)
                {
                    if (!string.Equals(entry.Key, "license_code", StringComparison.OrdinalIgnoreCase))
                    {
                        values[entry.Key] = entry.Value;
                    }
                }
                if (hasLicense)
                {
                    values["license_code"] = licenseCode;
                }
            }
        }
    }
}
