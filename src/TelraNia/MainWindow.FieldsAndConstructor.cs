/*
 * Holds much of the main window's state and its startup sequence, along with helpers for
 * canvas-to-page scaling, undo entries for PDF color edits, panel default snapshots, keyboard
 * focus recovery and two Win32 message hooks. The constructor first builds the undo, selection and
 * page-render helpers. They get lambdas, so they read window state only when they use it. It then
 * loads localization and the XAML, registers input, focus, render and lifecycle handlers, and
 * loads default styles. Panel defaults are captured last, so RestorePanelDefaults returns controls
 * to that loaded state. The hooks and click handlers keep keyboard focus inside the window, and a
 * stray Ctrl+V still pastes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Redaction;
using Editing;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gets the factor that turns canvas units into PDF points for the current page: rx is page
        /// width in points over canvas width, ry is page height over canvas height. For example, a
        /// 612×792 pt page on a 1224×1584 canvas gives 0.5 for both. Returns false when the canvas
        /// size is invalid, no PDF is loaded, or the page size is not positive.
        /// </summary>
        private bool TryGetCanvasScale(out double rxS, out double ryS)
        {
            // Out parameters must be set on every return path, so callers get 1 for both factors
            // whenever the method returns false.
            rxS = ryS = 1;
            double cw,
                ch;
            if (!TryGetValidCanvasSize(out cw, out ch))
                return false;
            if (_pdfManager == null || !_pdfManager.IsLoaded)
                return false;
            var size = _pdfManager.GetPageSizePt(_currentPage);
            double pw = size.Item1,
                ph = size.Item2;
            // A zero or negative page size would give a zero or negative scale, so it is treated
            // as failure instead.
            if (pw <= 0 || ph <= 0)
                return false;
            rxS = pw / cw;
            ryS = ph / ch;
            return true;
        }

        /// <summary>
        /// Turns a debounced batch of PDF element color edits into a single undo entry. It compares
        /// each captured before-snapshot with the element's current snapshot and records a
        /// PdfColorChangeCommand only if something changed and the document generation still
        /// matches the one seen at capture. Except for the early return during undo/redo, every
        /// path clears the pending flag and the snapshot list.
        /// </summary>
        private void CommitPendingPdfColorUndo(bool triggerRefresh = true)
        {
            // The debounce timer is stopped even when nothing gets recorded, so calling this early
            // ends the wait.
            if (_pdfColorDebounceTimer != null && _pdfColorDebounceTimer.IsEnabled)
                _pdfColorDebounceTimer.Stop();
            // While an undo or redo is being applied, the pending snapshots are kept and nothing
            // is recorded or cleared.
            if (_inUndoRedo)
                return;
            if (!_pdfColorUndoPending || _pdfColorBeforeSnapshots == null || _pdfColorBeforeSnapshots.Count == 0)
            {
                _pdfColorUndoPending = false;
                _pdfColorBeforeSnapshots = null;
                return;
            }
            var before = _pdfColorBeforeSnapshots;
            // The after-snapshots are built in the same order as the before list, so index i in
            // both lists refers to the same element. The comparison loop depends on that pairing.
            var after = before.Select(b => b.el.GetSnapshot()).ToList();
            bool changed = false;
            for (int i = 0; i < before.Count; i++)
            {
                // Opacity is compared with a 0.001 tolerance, so 0.5 against 0.5004 is not a
                // change. Stroke, fill and the two visibility flags must match exactly.
                if (
                    before[i].strokeBefore != after[i].stroke
                    || before[i].fillBefore != after[i].fill
                    || Math.Abs(before[i].opBefore - after[i].op) > 0.001
                    || before[i].strokeVisBefore != after[i].strokeVisible
                    || before[i].fillVisBefore != after[i].fillVisible
                )
                {
                    changed = true;
                    break;
                }
            }
            if (changed)
            {
                // A missing manager counts as generation 0. If the generation differs from the
                // captured one, the snapshots describe an older document state, so they are
                // dropped instead of recorded.
                if ((_pdfManager?.Generation ?? 0) != _pdfColorCaptureGeneration)
                {
                    _pdfColorUndoPending = false;
                    _pdfColorBeforeSnapshots = null;
                    return;
                }
                // The command gets the page captured when the edit began, not the current page,
                // and a callback it can use to redraw the PDF background.
                PdfRecord(
                    new PdfColorChangeCommand(
                        before,
                        after,
                        _pdfManager,
                        _pdfColorCapturePage,
                        () => RefreshPdfBackground()
                    )
                );
                // Passing false records the entry without an immediate background refresh.
                if (triggerRefresh)
                    RefreshPdfBackground();
            }
            _pdfColorUndoPending = false;
            _pdfColorBeforeSnapshots = null;
        }

        /// <summary>
        /// Captures the current value of every text box, combo box, toggle button and ColorAlphaRow
        /// in the window's logical tree as restore actions. It also saves the three dimension
        /// settings, so RestorePanelDefaults can bring all of them back. The constructor calls it
        /// after styles and erase defaults are loaded.
        /// </summary>
        private void CapturePanelDefaults()
        {
            _panelDefaults = new List<(DependencyObject, Action)>();
            CapturePanelDefaultsRecursive(this, _panelDefaults);
            _dimScaleFactorDefault = _dimScaleFactor;
            _dimUnitDefault = _dimUnit;
            _dimPrefixDefault = _dimPrefix;
        }

        /// <summary>
        /// Depth-first walk of the logical tree. Each control that matches adds one closure holding
        /// its value at this moment. Types are tested in order, so a node matching an earlier
        /// branch is never tested against a later one. Children of matched controls are still
        /// visited.
        /// </summary>
        private static void CapturePanelDefaultsRecursive(DependencyObject node, List<(DependencyObject, Action)> list)
        {
            if (node == null)
                return;
            var tb = node as TextBox;
            var combo = node as ComboBox;
            var toggle = node as ToggleButton;
            var colorAlpha = node as ColorAlphaRow;
            if (tb != null)
            {
                // The text is copied into a local so the closure restores this captured value, not
                // whatever the box holds later.
                string val = tb.Text;
                list.Add((tb, () => tb.Text = val));
            }
            else if (combo != null)
            {
                int idx = combo.SelectedIndex;
                list.Add((combo, () => combo.SelectedIndex = idx));
            }
            else if (toggle != null)
            {
                bool? chk = toggle.IsChecked;
                list.Add((toggle, () => toggle.IsChecked = chk));
            }
            else if (colorAlpha != null)
            {
                var col = colorAlpha.GetColor();
                list.Add((colorAlpha, () => colorAlpha.SetColor(col)));
            }
            // Logical children can include non-DependencyObject items such as plain strings. Those
            // are skipped.
            foreach (var child in LogicalTreeHelper.GetChildren(node))
            {
                var dep = child as DependencyObject;
                if (dep != null)
                    CapturePanelDefaultsRecursive(dep, list);
            }
        }

        /// <summary>
        /// Replays the captured actions in capture order while _supProp is true, then restores the
        /// dimension settings. Does nothing if no capture was ever taken.
        /// </summary>
        private void RestorePanelDefaults()
        {
            if (_panelDefaults == null)
                return;
            // The previous flag value is restored in finally, not simply set to false, so an outer
            // suppression stays in force even if a restore throws.
            bool old = _supProp;
            _supProp = true;
            try
            {
                foreach (var (_, act) in _panelDefaults)
                {
                    // Each action has its own try block, so a control that rejects its old value
                    // does not stop the rest from being restored.
                    try
                    {
                        act();
                    }
                    catch { }
                }
                _dimScaleFactor = _dimScaleFactorDefault;
                _dimUnit = _dimUnitDefault;
                _dimPrefix = _dimPrefixDefault;
            }
            finally
            {
                _supProp = old;
            }
        }

        /// <summary>
        /// Maps a type name to the key its stored defaults are kept under. Two names share one
        /// group key, two other names share a second group key, and one name maps to itself. Any
        /// other name, including an unknown or empty one, is returned unchanged.
        /// </summary>
        private static string DefKey(string type)
        {
            switch (type)
            {
                case "圆形(线)":
                case "矩形(线)":
                    return "线型组";
                case "横线文本":
                    return "横线文本";
                case "圆形(水滴)":
                case "矩形(水滴)":
                    return "水滴组";
                default:
                    return type;
            }
        }

        /// <summary>
        /// Redaction search state: the search text, the page lists for OCR work and OCR failures
        /// with the failure reason, the erase visuals paired with int keys, and int/int pairs of
        /// hit data.
        /// </summary>
        private string _redactNeedle = "";
        private readonly List<int> _redactOcrPages = new List<int>();
        private readonly List<int> _redactOcrFailed = new List<int>();
        private string _redactOcrFailReason = "";
        private readonly List<KeyValuePair<int, EraseVisual>> _redactVisuals = new List<KeyValuePair<int, EraseVisual>>();
        private readonly List<KeyValuePair<int, int>> _redactHitsByPage = new List<KeyValuePair<int, int>>();
        private Dictionary<DiffItem, int> _cmpReportNo = new Dictionary<DiffItem, int>();
        private ReportSettings _cmpBrand = new ReportSettings();
        private double _cmpSplitPct = 50;
        private double _cmpOnionPct = 50;
        private Color _cmpOverlayTint = Color.FromRgb(0xE5, 0x48, 0x4D);
        private string _cmpOverlayKey = "";
        /// <summary>
        /// Uses ordinal comparison, so keys must match character for character, with no culture or
        /// case folding.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _factoryDefaults =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);

        private List<BaseVisual> _ctxTargets = new List<BaseVisual>();
        private string _multiSig = "";
        private Rect _lastBandCanvas = Rect.Empty;
        private string _cmpKindA = "",
            _cmpKindB = "";
        private List<BaseVisual> _cmpVecB = new List<BaseVisual>();
        private int _cmpCrossBPage = -1;
        private string _mdFlowFamily = "Segoe UI";
        private double _mdFlowRefitAnchorFrac = double.NaN;
        private double _mdFlowFontPx = 14;
        private double _mdFlowZoom = 1;
        private Rect _mdCodeCopyBandRect = Rect.Empty;
        private string _readerDeskId = "default",
            _readerPaperId = "white";
        private int _ocrShotPage = -1,
            _ocrShotEpoch = -1;
        private readonly List<Rect> _ocrSearchBoxes = new List<Rect>();
        private readonly List<Rectangle> _ocrSearchHi = new List<Rectangle>();
        private int _ocrSearchPage = -1,
            _ocrSearchEpoch = -1;
        private string _ocrSearchFor = "";
        private List<OutlineNode> _outlineNodes = new List<OutlineNode>();
        private readonly Dictionary<OutlineNode, OutlineRow> _outlineRows = new Dictionary<
            OutlineNode,
            OutlineRow
        >();
        private int _autoOutlineEpoch = -1;
        private readonly List<int> _autoOutlineFailed = new List<int>();
        private readonly List<int> _autoOutlineOversize = new List<int>();
        private readonly Dictionary<int, List<PdfAnnotEntry>> _annotScanByPage = new Dictionary<int, List<PdfAnnotEntry>>();
        private readonly Dictionary<int, int> _annotAnyByPage = new Dictionary<int, int>();
        private readonly HashSet<int> _annotImportAttempted = new HashSet<int>();
        private readonly HashSet<int> _annotConvertApprovedPages = new HashSet<int>();
        private readonly Dictionary<int, List<PdfAnnotEntry>> _annotConvertedByPage = new Dictionary<int, List<PdfAnnotEntry>>();
        private readonly Dictionary<BaseVisual, PdfAnnotSource> _annotSrcByVisual = new Dictionary<BaseVisual, PdfAnnotSource>();
        private readonly HashSet<int> _annotSuppressedPages = new HashSet<int>();
        private readonly HashSet<int> _annotPanelDismissedPages = new HashSet<int>();
        private string _annotProtectedPath = "";
        private string _cmpFileB = "";
        private List<BaseVisual> _cmpDxfVisualsB = new List<BaseVisual>();
        private readonly List<DiffItem> _cmpItems = new List<DiffItem>();
        private readonly List<int> _cmpVisible = new List<int>();
        /// <summary>
        /// Two parallel four-slot arrays of counts and show flags. Only the second show flag starts
        /// off.
        /// </summary>
        private readonly int[] _cmpCounts = new int[4];
        private readonly bool[] _cmpShow = new[] { true, false, true, true };
        private readonly List<int> _cmpPages = new List<int>();
        private int _cmpCur = -1,
            _cmpCurItem = -1;
        /// <summary>
        /// Tuple element names are not part of the tuple type, so the unnamed (int, int) list
        /// initializer converts to this named-element list.
        /// </summary>
        private System.Collections.Generic.List<(int oldPage, int newPage)> _cmpAlignMoved =
            new System.Collections.Generic.List<(int, int)>();
        private readonly List<int> _cmpFailedPages = new List<int>();
        private readonly List<int> _cmpGeomMismatchPages = new List<int>();
        private int _cmpBodyPage = -1;
        private readonly Dictionary<int, CompareGeometryEntry> _cmpGeomCache = new Dictionary<int, CompareGeometryEntry>();
        private readonly Dictionary<int, BitmapSource> _cmpTextCache = new Dictionary<int, BitmapSource>();
        /// <summary>
        /// Two-slot arrays, one int slot and one long slot for each index.
        /// </summary>
        private readonly int[] _cmpTextBodies = new int[2];
        private readonly long[] _cmpTextPixels = new long[2];
        private int _cmpBaseBPage = -1;
        private double _cmpBaseBW = -1;
        private int _txtModelPage = -1,
            _txtModelEpoch = -1;
        private bool _caretVisible = true;
        private readonly List<SearchHit> _searchHits = new List<SearchHit>();
        private int _searchCur = -1;
        private string _searchNeedle = "";
        private bool _searchStale = true;
        private int _selTextPinnedPage = -1;
        private int _hlReselectLo = -1,
            _hlReselectHi = -1;
        private double _leftPanelW = 245;
        private readonly List<MatchResult> _rrCands = new List<MatchResult>();
        private readonly List<string> _rrNotes = new List<string>();
        private string _rrPath = "";
        private readonly List<string> _rbFiles = new List<string>();
        private readonly List<PdfJob> _rbJobs = new List<PdfJob>();
        private readonly List<string> _rbReviewFails = new List<string>();
        private readonly List<AuditRecord> _rbReviewAudits = new List<AuditRecord>();
        private readonly Dictionary<string, StdAnnotBaseline> _stdAnnotBaselines =
            new Dictionary<string, StdAnnotBaseline>();
        private readonly Dictionary<BaseVisual, string> _stdAnnotIdsByVisual =
            new Dictionary<BaseVisual, string>();
        private string _tallyGroupName = "";
        private int _txtExportEpoch = -1;
        private string _vectorKind = "";
        private string _mode = "Select";
        private string _editGroup = "None";
        private int _txtSelAnchor = -1,
            _txtSelFocus = -1;
        private int _readAutoEpoch = -1;
        private readonly List<Point> _erasePolyPts = new List<Point>();
        private string _eraseStyle = "马赛克";
        private Color _eraseCover = EraseVisual.MosaicColor;
        private double _eraseOpacity = 1;
        private double _eraseBlock = 10;
        /// <summary>
        /// These three dimension values are also copied to their *Default fields by
        /// CapturePanelDefaults and copied back by RestorePanelDefaults.
        /// </summary>
        private double _dimScaleFactor = 1;
        private string _dimUnit = "";
        private string _dimPrefix = "";
        private readonly List<BaseVisual> _selection = new List<BaseVisual>();
        private int _lastRenderFailWarnPage = -1;
        private string _openedFilePath = "";
        private string _mdSourcePath = "";
        private int _imgFrameCount = 1;
        private string _openStampPath = "",
            _openStampValue = "";
        private readonly List<string> _pdfSnapshotTmpFiles = new List<string>();
        /// <summary>
        /// Visual lists grouped by an int key.
        /// </summary>
        private readonly Dictionary<int, List<BaseVisual>> _pages =
            new Dictionary<int, List<BaseVisual>>();
        private Vector _smartBodyGrabOffset = new Vector(0, 0);
        private string _pdfPassword = "";
        private PdfSecurityOptions _pdfSecurity = new PdfSecurityOptions();
        private List<PdfElementVisual> _pdfElems = new List<PdfElementVisual>();
        private readonly HashSet<PdfElementVisual> _pdfOnCanvas =
            new HashSet<PdfElementVisual>();
        private readonly ClipboardTracker _clip = new ClipboardTracker();
        private List<BaseVisual> _pasteVisuals = new List<BaseVisual>();
        /// <summary>
        /// These probe markers start at int.MinValue or -1, so they begin with no probe result
        /// stored.
        /// </summary>
        private int _readSelProbeEpoch = int.MinValue,
            _readSelProbePage = -1,
            _readSelProbeGenSeen = -1;
        private int _pdfColorCapturePage = -1;
        private readonly Dictionary<string, Dictionary<string, object>> _defs =
            new Dictionary<string, Dictionary<string, object>>();
        private double _thinLineWidth = 1.0;
        private int _thinLineProbeEpoch = int.MinValue,
            _thinLineProbePage = -1;
        private readonly Dictionary<string, string> _defFontMem =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private string _memProbeAddrText = "";
        private int _memProbeAddrTick = int.MinValue;
        private string _privCommitPeakAt = "—";
        private readonly List<MemoryPhase> _memPhases = new List<MemoryPhase>();
        private int _memPhaseEpoch = -1;
        private string _lohReclaimNote = "";
        /// <summary>
        /// Case-insensitive keys, so names that differ only in letter case share one entry.
        /// </summary>
        private Dictionary<string, int> _dxfLayers = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase
        );
        private bool _updAuto = true;
        private readonly HashSet<StampVisual> _seamDeclinedStamps = new HashSet<StampVisual>();
        private List<(BaseVisual v, PdfElementVisual pdf)> _pdfElemPastePairs =
            new List<(BaseVisual v, PdfElementVisual pdf)>();
        private string _pillSig = "";
        private int _bendMenuIndex = -1;
        /// <summary>
        /// The startup order matters. The helpers are created before InitializeComponent, the named
        /// elements are used only after it, and panel defaults are captured after every style and
        /// default source has loaded.
        /// </summary>
        public MainWindow()
        {
            // The helpers get lambdas, not values, because fields such as MainCanvas or BgImage
            // stay null until InitializeComponent runs below. Each lambda reads the field when it
            // is called.
            _undoCoord = new UndoManager(() => _pdfManager, () => _currentPage);
            _pdfInteract = new SelectionController(() => MainCanvas);
            _bgRender = new PageRenderer(
                () => _pdfManager,
                () => _openedPdfBytes,
                () => _currentPage,
                () => ZoomBase,
                this,
                () => CanvasBorder,
                () => CanvasScale,
                () => BgImage,
                () => BgViewportLayer,
                () => TileLayer,
                () => ViewportScroll,
                () => PageGrid
            );
            // Localization is set up before the XAML loads. A failure while loading settings is
            // swallowed so the window still opens.
            try
            {
                Localizer.Init(AppSettings.Load());
            }
            catch { }
            InitializeComponent();
            ConnectLayoutEvents();
            // The toolbar drop-down menus are found by key (TryFindResource in the Btn*_Click handlers).
            foreach (ContextMenu menu in new[] { PageManageMenu, SaveMenu, OpenMenu, ToolsMenu }) Resources[menu.Name] = menu;
            // Flushes merged canvas drawing once per rendered frame. This is a static event, so
            // the handler stays attached as long as the window object is referenced by it.
            System.Windows.Media.CompositionTarget.Rendering += (s, e) =>
            {
                MainCanvas.FlushMerged();
            };
            InitFontCombos();
            RestoreWindowGeometry();
            RestoreLeftPanelWidth();
            ApplyReaderAppearance();
            RestoreSelectionMode();
            // When a startup file path exists, the empty-state panel is hidden right away, before
            // that file opens in a ContentRendered handler below.
            _startupFilePending = !string.IsNullOrEmpty(
                (System.Windows.Application.Current as App)?.StartupFilePath
            );
            if (_startupFilePending && EmptyStatePanel != null)
                EmptyStatePanel.Visibility = Visibility.Collapsed;
            if (ViewportBorder != null)
                ViewportBorder.PreviewMouseDown += Viewport_PreviewPickDown;
            // Window-wide preview handler. A click outside the thin-line popup closes it. If a
            // screen color pick is active, a click outside the viewport ends the pick. Clicks
            // inside the viewport are left to Viewport_PreviewPickDown.
            PreviewMouseDown += (s, ev) =>
            {
                if (
                    ThinLinePopup != null
                    && ThinLinePopup.IsOpen
                    && !IsThinLinePopupHit(ev.OriginalSource as DependencyObject)
                )
                    ThinLinePopup.IsOpen = false;

                if (_pickRow == null)
                    return;
                if (IsInsideViewport(ev.OriginalSource as DependencyObject))
                    return;
                EndScreenColorPick();
            };
            // When the window loses activation, the popup is closed. A running thin-line rerender
            // timer is stopped and marked pending, so that rerender is flagged rather than
            // dropped.
            Deactivated += (s, ev) =>
            {
                if (ThinLinePopup != null && ThinLinePopup.IsOpen)
                    ThinLinePopup.IsOpen = false;
                if (_thinLineRerenderTimer != null && _thinLineRerenderTimer.IsEnabled)
                {
                    _thinLineRerenderTimer.Stop();
                    _thinLineRerenderPending = true;
                }
            };
            SourceInitialized += delegate
            {
                Ui.DwmCorner.Round(this);
            };
            // Any failure while loading the icon is swallowed, and the title bar keeps no icon.
            // The right margin is half the title font size, for example 7 for a 14 px font.
            try
            {
                var winIcon = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(
                        new Uri("pack://application:,,,/TelraNia.ico", UriKind.Absolute)
                    ),
                    Width = 16,
                    Height = 16,
                };
                winIcon.Margin = new Thickness(
                    0,
                    0,
                    TitleBarMain.FontSize * 0.5,
                    0
                );
                TitleBarMain.Icon = winIcon;
            }
            catch { }
            // Defaults are set up in this order: definitions, factory defaults, active styles and
            // erase defaults. Only after that is the panel snapshot taken, so it includes
            // everything these calls set.
            InitDefs();
            CollectFactoryDefaults();
            LoadActiveStyles();
            ApplyEraseDefaultsFromDefs();
            CapturePanelDefaults();
            Loaded += delegate
            {
                BtnOpen?.Focus();
            };
            // The last argument is true, so this handler also runs for clicks another handler
            // already marked as handled. Only mouse-driven clicks count. Clicks inside a combo box
            // or on the search button are skipped, as are all clicks while a click-opened menu is
            // still open. For the rest, focus is returned to the window later, at Input priority.
            AddHandler(
                ButtonBase.ClickEvent,
                new RoutedEventHandler(
                    (object s, RoutedEventArgs e) => {
                        if (
                            !(InputManager.Current.MostRecentInputDevice is MouseDevice)
                        )
                            return;

                        if (
                            IsWithinComboBox(e.OriginalSource as DependencyObject)
                        )
                            return;

                        if (_menuOpenedByClick != null && _menuOpenedByClick.IsOpen)
                            return;

                        if (
                            IsWithinSearchButton(e.OriginalSource as DependencyObject)
                        )
                            return;

                        Dispatcher.BeginInvoke(
                            DispatcherPriority.Input,
                            new Action(() => ReclaimKeyboardFocus())
                        );
                    }
                ),
                true
            );
            // Registered with handledEventsToo true, so Window_ContextMenuOpening sees every
            // context menu opening in the window, even ones already handled.
            AddHandler(
                FrameworkElement.ContextMenuOpeningEvent,
                new ContextMenuEventHandler(Window_ContextMenuOpening),
                true
            );
            AttachUndoFocusTracking();
            // Any zoom change updates the vector render scale and schedules a thin-line rerender.
            // DpiChangedFilter does the same pair of calls.
            CanvasScale.Changed += (s, e) =>
            {
                UpdateVectorRenderScale();
                ScheduleThinVectorRerender();
            };
            Loaded += OnLoaded;
            // Multicast handlers run in the order they were added: update check, startup file,
            // document icon sync, then the PdfSharp warm-up.
            ContentRendered += (s, e) =>
            {
                StartupUpdateCheck();
            };
            ContentRendered += (s, e) =>
            {
                OpenStartupFile();
            };
            ContentRendered += (s, e) =>
            {
                StartupDocIconSync();
            };
            ContentRendered += (s, e) =>
            {
                StartupPdfSharpWarmup();
            };
            // Runs on the thread pool without being awaited, so any exception from it goes
            // unobserved.
            Task.Run(() => Ui.MetadataWarmup.Run());
        }

        /// <summary>
        /// Walks up from d, including d itself, using the visual parent for Visual and Visual3D
        /// nodes and the logical parent otherwise (for example content elements such as Run).
        /// Returns true at the first ComboBox found.
        /// </summary>
        private static bool IsWithinComboBox(DependencyObject d)
        {
            while (d != null)
            {
                if (d is ComboBox)
                    return true;
                if (d is Visual || d is Visual3D)
                    d = VisualTreeHelper.GetParent(d);
                else
                    d = LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Same upward walk as IsWithinComboBox, but it matches BtnSearchText by reference.
        /// </summary>
        private bool IsWithinSearchButton(DependencyObject d)
        {
            while (d != null)
            {
                if (d == BtnSearchText)
                    return true;
                if (d is Visual || d is Visual3D)
                    d = VisualTreeHelper.GetParent(d);
                else
                    d = LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Tries to move keyboard focus back into the window in steps, each in its own try block:
        /// Keyboard.Focus checked by re-reading the focused element, then Window.Focus, then
        /// Keyboard.Focus again, then the viewport border. The last step succeeds if any element
        /// ends up focused. If every step fails, focus is cleared and the method returns false.
        /// </summary>
        private bool ReclaimKeyboardFocus()
        {
            try
            {
                Keyboard.Focus(this);
                if (Keyboard.FocusedElement == this)
                    return true;
            }
            catch { }
            try
            {
                if (Focus())
                    return true;
            }
            catch { }
            try
            {
                Keyboard.Focus(this);
                if (Keyboard.FocusedElement == this)
                    return true;
            }
            catch { }
            try
            {
                if (ViewportBorder != null && ViewportBorder.Focus() && Keyboard.FocusedElement != null)
                    return true;
            }
            catch { }
            try
            {
                Keyboard.ClearFocus();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The hooks need the native window handle, so they are added here, after the handle
        /// exists. A failure is swallowed, and the window then runs without the key guard or DPI
        /// refresh.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (src != null)
                {
                    src.AddHook(KeyGuardFilter);
                    src.AddHook(DpiChangedFilter);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reacts only to WM_DPICHANGED. It refreshes the base layer and the vector render scale,
        /// but never sets handled, so WPF still does its own DPI processing.
        /// </summary>
        private IntPtr DpiChangedFilter(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled
        )
        {
            if (msg != WM_DPICHANGED)
                return IntPtr.Zero;
            try
            {
                RequestBaseLayerBRefresh();
            }
            catch { }
            try
            {
                UpdateVectorRenderScale();
                ScheduleThinVectorRerender();
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Handles WM_KEYDOWN messages that arrive while keyboard focus is outside this window's
        /// element tree. It first tries to pull focus back, and if that works the message goes on
        /// normally. Otherwise, only V with Ctrl held is handled here: the message is marked
        /// handled and the paste runs directly.
        /// </summary>
        private IntPtr KeyGuardFilter(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled
        )
        {
            if (msg != WM_KEYDOWN || IsKeyboardFocusWithin)
                return IntPtr.Zero;
            if (ReclaimKeyboardFocus())
                return IntPtr.Zero;
            // The virtual-key code sits in the low 16 bits of wParam. It is converted to a WPF Key
            // for comparison.
            var key = KeyInterop.KeyFromVirtualKey((int)((long)wParam & 0xFFFF));
            // Ctrl counts as held if WPF reports either Ctrl key down, or if the raw asynchronous
            // key state has its high bit (0x8000) set. That raw check can report the key when
            // WPF's keyboard state does not, as happens when focus is elsewhere.
            if (
                key != Key.V
                || !(
                    Keyboard.IsKeyDown(Key.LeftCtrl)
                    || Keyboard.IsKeyDown(Key.RightCtrl)
                    || (GetAsyncKeyState(0x11) & 0x8000) != 0
                )
            )
                return IntPtr.Zero;
            handled = true;
            try
            {
                ExecutePaste();
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reapplies localized text to the window after a language switch and refreshes the labels
        /// and states that depend on language. The language button shows the name of the other
        /// language.
        /// </summary>
        private void ApplyLanguage()
        {
            BindLanguageSlots();
            UpdateOcrPluginStatus();
            Localizer.Attach(this);
            TitleBarMain.ApplyLanguage();
            if (BtnLanguage != null)
                BtnLanguage.Content = Localizer.IsEnglish ? "中文" : "English";
            UpdatePdfStatusLabel();
            UpdateThinLineWidthLabel();
            UpdateCompareLegend();
            if (_compareMode)
                UpdateCompareLabel();
            SyncCompareViewControls();
            RequestChromeNarrow();
            bool? fontWorkspaceEn = _fontCombosEnglish;
            // Comparing bool? with bool is true when the stored value is null. So the font combos
            // are rebuilt both when they were built for the other language and when no language
            // was ever stored.
            if (fontWorkspaceEn != Localizer.IsEnglish)
                InitFontCombos();
            RefreshLanguageDefaultFonts();
            UpdateAnnotToolButtons();
            UpdateButtonStates();
            UpdateVersionLabel();
            RefreshRecentFilesUI();
        }

        /// <summary>
        /// Reselects the language-specific default fonts, only in the annotation edit group with
        /// nothing selected and a drawing tool chosen (RbSelect unchecked). Propagation is
        /// suppressed and the boot-default-font flag is set while the combos change. Both flags are
        /// put back in finally.
        /// </summary>
        private void RefreshLanguageDefaultFonts()
        {
            if (!IsLoaded || _editGroup != "Anno" || _selection.Count > 0)
                return;
            if (RbSelect == null || RbSelect.IsChecked == true)
                return;
            bool old = _supProp,
                oldDef = _bootDefFont;
            _supProp = true;
            SetBootDefFont(true);
            try
            {
                SelectDefaultFont(CmbAnnFont, "def_font_ann");
                SelectDefaultFont(CmbAnnFontWater, "def_font_ann_water");
                SelectDefaultFont(CmbTextFont, "def_font_text");
                SelectDefaultFont(CmbDimFont, "def_font_dim");
                // This combo shares the dimension font key, so it gets the same default as
                // CmbDimFont.
                SelectDefaultFont(CmbPlmFont, "def_font_dim");
                // Stamp and tally fonts go through the Heavy variant of the selection helper,
                // unlike the combos above.
                SelectDefaultFontHeavy(CmbStampFont, "def_font_stamp");
                SelectDefaultFontHeavy(CmbTallyFont, "def_font_tally");
            }
            finally
            {
                SetBootDefFont(oldDef);
                _supProp = old;
            }
        }
    }
}
