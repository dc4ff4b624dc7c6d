/*
 * Declares the state, tuning constants and Win32 imports that the partial MainWindow class shares
 * across its features. The fields are grouped by name prefix: redaction, page comparison and
 * compare reports, keyword highlighting, the Markdown flow view, OCR, the outline, text export,
 * vector formats, memory probing and canvas editing. No methods are defined here, and no field has
 * an initializer, so each one holds its default (false, zero or null) unless the class assigns it
 * elsewhere. The constants set caps and tolerances, such as render DPIs, byte limits, pixel
 * budgets and item counts. The extern declarations bind user32, shell32 and kernel32 functions for
 * polling keys and the cursor, selecting a file in its folder, and querying or trimming process
 * memory.
 */
using App.Redaction;
using Licensing;
using PdfSharp.Drawing;
using PdfTools;
using Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace TelraNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is the only field with a nullable annotation, so the compiler expects null checks
    /// before it is used.
    /// </summary>
    DispatcherTimer? _activeStylesTimer;

    /// <summary>
    /// The value is 4/3, the ratio of 96 device-independent units per inch to 72 PDF points per
    /// inch. For example, 72 points become 96 units.
    /// </summary>
    const double RedactUnitsPerPoint = 1.3333333333333333;
    bool _redactRunning;
    int _redactGen;
    List<int> _redactPages;
    byte[] _redactBytes;
    byte[] _redactBefore;
    int _redactHitTotal;
    int _redactRemoved;
    int _redactRewritten;
    int _redactSkipped;
    int _redactFailedPages;
    int _redactOcrPagesDone;
    int _redactOcrHits;
    /// <summary>
    /// The rule-run group further down declares its own strip-metadata, drop-attachments and
    /// clear-outline flags. The two sets are separate fields, so setting one set does not set the
    /// other.
    /// </summary>
    bool _redactStripMetadata;
    bool _redactDropAttachments;
    bool _redactClearOutline;

    /// <summary>
    /// These report caps are fixed at compile time. At 30 pages with 6 crops each, a report could
    /// hold up to 180 crops.
    /// </summary>
    const int CmpReportMaxRows = 400;
    const int CmpReportMaxPages = 30;
    const int CmpReportImagePx = 1000;
    bool _reportBusy;
    int _cmpReportTruncatedPages;
    byte[] _cmpBrandLogoPng;
    int _cmpBrandLogoW;
    int _cmpBrandLogoH;
    XImage _cmpBrandLogoImage;
    MemoryStream _cmpBrandLogoStream;
    bool _cmpBrandLogoDrawFailed;
    /// <summary>
    /// Each crop is 215 by 120 in the crop units and is rendered at 200 DPI, which is lower than
    /// the 220 DPI used for OCR.
    /// </summary>
    const int CmpReportCropsPerPage = 6;
    const double CmpReportCropW = 215d;
    const double CmpReportCropH = 120d;
    const double CmpReportCropDpi = 200d;

    CompareView _cmpView;
    Rectangle _cmpSplitLine;
    bool _cmpSplitDragging;
    bool _cmpViewFilling;
    bool _cmpShowBatching;
    bool _cmpSwipeOnlySaved;
    bool _cmpSwipeOnlyA;
    bool _cmpSwipeOnlyB;
    BitmapSource _cmpOverlayCache;
    bool _cmpOverlayApplied;
    ImageSource _cmpRestoreSource;
    bool _collectingFactoryDefaults;
    Point _ctxPoint;
    bool _ctxArmed;
    bool _pasteAtCtxPoint;
    bool _multiFilling;
    bool _cmpCross;
    double _cmpVecBW;
    double _cmpVecBH;
    BitmapSource _cmpCrossB;
    BitmapSource _cmpImgB;
    double _cmpUserOffX;
    double _cmpUserOffY;
    bool _cmpAutoAligned;
    /// <summary>
    /// This edge cap is 1400, the same value as CmpTextBodyMaxEdgePx below, so cross-compare images
    /// and text-body images share one edge limit.
    /// </summary>
    const int CrossCompareMaxEdge = 1400;
    /// <summary>
    /// The budget is a double, 4,000,000 pixels, which is for example 2000 by 2000. The crop scale
    /// is also capped, at 12.
    /// </summary>
    const double CmpCropMaxPixels = 4e6;
    const double CmpCropMaxScale = 12d;
    /// <summary>
    /// This face cap is 4000, the same as CmpVectorBodyMaxFaces further down.
    /// </summary>
    const int CmpDxfBodyMaxFaces = 4000;
    bool _cmpDxfBodyTruncated;
    int _cmpDxfUnsupported;

    bool _kwhlRunning;
    int _kwhlGen;
    List<SearchPattern> _kwhlRules;
    Color _kwhlColor;
    List<PageMatches> _kwhlResults;
    byte[] _kwhlDocBytes;
    /// <summary>
    /// Native handles are held as nint, which matches the pointer width of the running process.
    /// </summary>
    nint _kwhlDocHandle;
    int _kwhlOpenSeq;
    int _kwhlFailedPages;

    List<MarkdownPdfBuilder.LinkArea> _mdLinks;
    CancellationTokenSource _mdBuildCancel;
    bool _mdFlowActive;
    bool _mdFlowSup;
    string _mdFlowText;
    string _mdFlowBaseDir;
    PageLayout _mdFlowSeedLayout;
    double _mdFlowSeedWidth;
    string _mdFlowSeedFamily;
    bool _mdPreviewActive;
    bool _mdFlowPreviewShown;
    double _mdFlowPreviewOffsetToRestore;
    string _mdPreviewText;
    string _mdPreviewFamily;
    string _mdPreviewImageDir;
    double _mdPreviewColW;
    double _mdPreviewViewH;
    double _mdPreviewTarget;
    bool _mdPreviewFinal;
    bool _mdPreviewExtendBusy;
    int _mdPreviewGen;
    string _mdKeepPagedForPath;
    DispatcherTimer _mdFlowRefitTimer;
    /// <summary>
    /// The public base size of 14 px lies inside the internal range of 12 to 22 px. A 1 px step
    /// gives 11 selectable sizes, and the base is two steps above the minimum.
    /// </summary>
    public const double MdFlowBasePx = 14d;
    internal const double MdFlowFontMinPx = 12d;
    internal const double MdFlowFontMaxPx = 22d;
    const double MdFlowFontStepPx = 1d;
    const double MdFlowTopShowOffset = 240d;
    string _mdCodeCopyText;
    DispatcherTimer _mdCodeCopyCopiedTimer;
    bool _mdFlowDragging;
    Point _mdFlowDragStart;
    double _mdFlowStartH;
    double _mdFlowStartV;
    bool _mdSelDragging;
    MdFlowView.TextPosition _mdSelAnchor;
    bool _mdFitWidthActive;
    bool _mdFitWidthApplying;
    bool _readerAppearanceLoaded;

    /// <summary>
    /// 64 MiB is 67,108,864 bytes. The internal hard limit below is four times larger, at 256 MiB
    /// (268,435,456 bytes).
    /// </summary>
    const long ExchangeMaxReadBytes = 64L * 1024 * 1024;
    internal const long ExchangeHardMaxReadBytes = 256L * 1024 * 1024;

    /// <summary>
    /// OCR renders at 220 DPI. For example, an 8.5-inch-wide page comes out 1870 pixels across.
    /// </summary>
    const float OcrRenderDpi = 220f;
    OcrPageShot _ocrShot;
    bool _ocrBusy;
    int _ocrGen;
    CancellationTokenSource _ocrCts;
    object _ocrDocRef;
    object _ocrReplyDocRef;
    string _ocrFormatNote;
    int _ocrSearchGen;
    CancellationTokenSource _ocrSearchCts;
    bool _ocrSearchPending;
    bool _searchDeferredNoResult;
    bool _ocrSnipArmed;
    bool _ocrSnipBand;
    Point _ocrSnipStart;
    Canvas _ocrSnipLayer;
    Rectangle _ocrSnipRect;
    bool _ocrStatusClickable;
    string _ocrStatusText;
    bool _ocrStatusWired;
    string _ocrRegionText;
    string _ocrRegionEngine;
    long _ocrRegionMs;
    int _ocrRegionPage;
    string _ocrRegionFile;
    bool _ocrRegionHadTextModel;
    bool _ocrRegionCopied;
    bool _ocrSnipGlobalWired;

    bool _outlineLoaded;
    bool _outlineReadFailed;
    bool _outlineEditedByUser;
    int _outlineSaveDropped;
    int _outlineSaveDroppedTarget;
    int _outlineReadDropped;
    int _outlineReadExternal;
    bool _outlineOpen;
    OutlineNode _outlineRenaming;
    bool _outlineTreeRetryPending;
    bool _autoOutlineRunning;
    int _autoOutlineGen;
    List<OutlineTextLine> _autoOutlineLines;
    PdfElementManager _autoOutlineMgr;
    long _autoOutlineGarbled;
    long _autoOutlineChars;
    /// <summary>
    /// This is the minimum character count per page used by the preflight check. Its value is 4.
    /// </summary>
    const int PreflightMinCharsPerPage = 4;

    PageSetup _mdPageSetupCache;
    bool _mdPageSetupLoaded;

    byte[] _annotScanBytes;
    bool _annotScanTried;
    int _annotScanRetryNotBefore;
    bool _annotVectorStampConverted;
    bool _annotNeedsSaveAs;
    bool _annotDocHasSignature;
    int _annotLastImportCount;
    int _annotLastRemovedCount;

    bool _compareMode;
    bool _compareRunning;
    int _compareGen;
    int _compareDone;
    int _compareTotal;
    PdfElementManager _cmpDocB;
    CompareOptions _cmpOpt;
    bool _cmpIsDxf;
    double _cmpDxfOffX;
    double _cmpDxfOffY;
    bool _cmpTruncated;
    int _cmpCountA;
    int _cmpCountB;
    int _cmpExtraB;
    int[] _cmpMapB;
    List<int> _cmpUnmappedB;
    int _cmpUnmappedBOutOfRange;
    bool _cmpAlignLowConf;
    bool _cmpAlignFailed;
    PageAligner.PageElement[] _cmpFeatA;
    PageAligner.PageElement[] _cmpFeatB;
    bool _cmpAligning;
    bool _cmpPageSpecIgnored;
    List<(int, int)> _cmpPageSpecDropped;
    int _cmpTextUnreadable;
    int _cmpFormDepthSkipped;
    int _cmpPathSegTruncated;
    int _cmpPathBudgetSkipped;
    int _cmpPixelPairsSkipped;
    int _cmpObjTypeSkipped;
    List<UIElement> _cmpHi;
    SolidColorBrush[] _fill;
    BitmapSource _cmpBaseB;
    UIElement _cmpBaseBEl;
    DispatcherTimer _cmpBaseBTick;
    /// <summary>
    /// The public default position tolerance is 6 pt. The geometry pairing tolerance on the next
    /// line is four times that, at 24 pt.
    /// </summary>
    public const double ComparePosTolPtDefault = 6d;
    const double CompareGeomPairTolPt = 24d;
    const double CompareGeomPairIouMin = 0.5;
    /// <summary>
    /// This is 0.08, which is 8 percent if it is applied as a relative size difference.
    /// </summary>
    const double CompareImageSizeTol = 0.08;
    const double CompareGridCellPt = 64d;
    /// <summary>
    /// These are hard budgets for one comparison: 60,000 items, 4096 path segments, 256 MiB of path
    /// data per page and 48 pixel pairs per page.
    /// </summary>
    const int CompareMaxItems = 60000;
    const int ComparePathSegCap = 4096;
    const long ComparePathBytesPerPage = 256L * 1024 * 1024;
    const int ComparePixelPairsPerPage = 48;
    const double ComparePathTolPt = 0.35;
    /// <summary>
    /// Form nesting depth is capped at 3 here and in MaxFormDepth, which is used for text export.
    /// </summary>
    const int CompareFormMaxDepth = 3;
    /// <summary>
    /// These are four distinct layer indices, 0 through 3. Base A and base B come before only-B and
    /// only-A.
    /// </summary>
    const int CmpLayerBaseA = 0;
    const int CmpLayerBaseB = 1;
    const int CmpLayerOnlyB = 2;
    const int CmpLayerOnlyA = 3;
    /// <summary>
    /// The base layers are drawn at half opacity. Changed bodies use 0.68, and the current body
    /// uses 0.92 so it stands out from the others.
    /// </summary>
    const double CmpBaseLayerOpacity = 0.5;
    const double CmpBodyOpacity = 0.68;
    const double CmpBodyOpacityCurrent = 0.92;
    /// <summary>
    /// These sizes are in device-independent units. The cloud's minimum side of 24 is much larger
    /// than its 1.8 stroke and 4 padding.
    /// </summary>
    const double FocusCloudStrokeDip = 1.8;
    const double FocusCloudMinSideDip = 24d;
    const double FocusCloudPadDip = 4d;
    const int CmpTextBodyCapPerSide = 1000;
    /// <summary>
    /// 6,000,000 pixels per side is roughly 2449 by 2449 when square. The edge is also capped at
    /// 1400 px.
    /// </summary>
    const long CmpTextBodyMaxPixelsPerSide = 6000000L;
    const double CmpTextBodyMaxEdgePx = 1400d;
    const int CmpVectorBodyMaxFaces = 4000;
    const double BoxFaceStrokePx = 1.4;
    /// <summary>
    /// This base-layer pixel budget is 4,000,000, the same as the crop budget above.
    /// </summary>
    const double CmpBaseLayerMaxPixels = 4e6;
    string _comparePresetB;
    const int CmpNameMax = 22;

    PdfTextPage _txtModel;
    List<Rectangle> _txtSelHi;
    List<Rectangle> _txtSearchHi;
    Rectangle _txtCaretRect;
    DispatcherTimer _caretBlink;
    bool _searchMode;
    bool _searchRunning;
    bool _searchPendingJump;
    int _searchGen;
    nint _selTextPage;
    HighlightVisual _hlReselect;
    string _hlReselectWhich;
    List<Rect> _hlReselectBandsBefore;

    const double MinLeftPanelW = 240d;
    const double MaxLeftPanelW = 380d;

    bool _rrRunning;
    RuleStore.RuleLibrary _rrLib;
    RuleCatalog _rrSet;
    List<SensitiveRule> _rrActive;
    int _rrPage;
    int _rrPageCount;
    bool _rrIsBatch;
    PdfElementManager _batchManager;
    byte[] _rrBytes;
    int _rbIndex;
    bool _rrStripMetadata;
    bool _rrDropAttachments;
    bool _rrClearOutline;
    /// <summary>
    /// Unlike the other flags, this one is volatile, so a read on one thread does not use a stale
    /// cached value written on another thread.
    /// </summary>
    volatile bool _rbCancel;
    int _rrScanGen;
    int _rrOcrInFlight;
    bool _rrRelayDone;
    bool _rbHidePaths;
    bool _rbNoSidecar;

    List<GroupEntry> _tallyGroups;
    bool _tallyGroupsLoaded;

    /// <summary>
    /// These per-page caps apply to text export: 2,000,000 glyphs, 20,000 rule segments and 6000
    /// path objects.
    /// </summary>
    const int MaxTextExportGlyphsPerPage = 2000000;
    const int MaxRuleSegmentsPerPage = 20000;
    const int MaxPathObjectsPerPage = 6000;
    const int MaxFormDepth = 3;
    /// <summary>
    /// This minimum image coverage of 0.6 is internal, so it is visible to other types in the same
    /// assembly.
    /// </summary>
    internal const double OcrPageImageMinCoverage = 0.6;
    bool _txtExportRunning;
    int _txtExportGen;
    int _txtExportTotal;
    nint _txtExportDoc;
    string _txtExportSrcPath;
    PdfElementManager _txtExportMgr;
    bool _txtExportPendingEdits;
    List<TextExporter.PageContent> _txtExportPages;
    int _txtExportOversizePages;
    int _txtExportOversizeRules;
    int _txtExportFailedPages;
    bool _txtExportOcr;
    int _txtExportOcrPages;
    int _txtExportOcrTriedPages;
    int _txtExportOcrFailedPages;
    int _txtExportOcrNoTextPages;
    int _txtExportOcrBlankPages;
    string _txtExportOcrFirstError;
    const double FillRuleThickPt = 1.5;

    TextBoxBase _undoFocusEditor;

    const string VectorKindDxf = "dxf";
    const string VectorKindHpgl = "plt";
    const string VectorKindSvg = "svg";
    CancellationTokenSource _vectorParseCancel;
    PlotDocument _hpglDoc;
    SvgDocument _svgModel;

    bool _versionLookupBusy;

    int _wmVecMissedPages;
    int _imgVecMissed;
    bool _wmRasterBlank;
    bool _wmCleanBusy;

    bool _isPanning;
    Point _lastPan;
    bool _isPanningView;
    Point _lastPanView;
    double _wheelPageAcc;
    bool _pdfEditApplied;
    bool _isSelectingText;
    PdfElementManager _readAutoMgr;
    bool _isRubberBanding;
    Point _rubberBandStart;
    Rectangle _rubberBandRect;
    bool _isEraseBand;
    Point _eraseBandStart;
    bool _isErasePoly;
    Path _eraseBandPath;
    EraseShapeKind _eraseShape;
    bool _openedPdfSigned;
    bool _pdfSignatureNoticeShown;
    PdfSecurityReader _sourceProtection;
    ProtectionChoice _srcProtChoice;
    PdfSecurityPlan _saveProtectionPlan;
    bool _srcProtSupersededNotified;
    int _drawStep;
    Point firstPoint;
    BaseVisual _previewVisual;
    AreaDimensionVisual _holeTarget;
    string _dragHandle;
    Point _dragStart;
    PdfElementVisual _pdfPendingCycle;
    Point _pdfPendingCycleStart;
    byte[] _openedPdfBytes;
    int _currentPage;
    string _pendingTmpFile;
    List<int> _stampTargetPages;
    /// <summary>
    /// This field is readonly, so only a constructor or an initializer can assign it. The undo
    /// coordinator reference then stays fixed for the life of the window.
    /// </summary>
    readonly UndoManager _undoCoord;
    List<Action> _dragSnapshots;
    List<Rect> _dragBoundsBefore;
    Dictionary<BaseVisual, Action> _propSnapshots;
    bool _inUndoRedo;
    List<Action> _propExtraUndo;
    List<Action> _propExtraRedo;
    SmartAnnotationVisual _smartBodyArm;
    bool _dirty;
    PdfElementManager _pdfManager;
    PdfLoadError _lastPdfLoadError;
    /// <summary>
    /// The background renderer is readonly in the same way.
    /// </summary>
    readonly PageRenderer _bgRender;
    bool _supPdfProp;
    /// <summary>
    /// The selection controller is also readonly and is bound once per window.
    /// </summary>
    readonly SelectionController _pdfInteract;
    bool _pasteMode;
    Point _pasteCursorPos;
    bool _readSelProbeResult;
    PdfElementManager _readSelProbeMgr;
    int _contentGen;
    /// <summary>
    /// WPF uses 96 units per inch. A page rendered at PdfDisplayDpi (150) therefore has 150/96 =
    /// 1.5625 pixels per unit.
    /// </summary>
    const double MonitorDpi = 96d;
    double _zoomBase;
    bool _pdfColorUndoPending;
    /// <summary>
    /// Each tuple holds an element's stroke colour, fill colour, opacity and the two visibility
    /// flags as they were before a colour edit.
    /// </summary>
    List<(PdfElementVisual el, Color strokeBefore, Color fillBefore, double opBefore, bool strokeVisBefore, bool fillVisBefore)> _pdfColorBeforeSnapshots;
    DispatcherTimer _pdfColorDebounceTimer;
    DispatcherTimer _pdfLineWTimer;
    List<PdfElementVisual> _pdfLineWPendingSel;
    int _pdfColorCaptureGeneration;
    List<(DependencyObject, Action)> _panelDefaults;
    double _dimScaleFactorDefault;
    string _dimUnitDefault;
    string _dimPrefixDefault;
    bool _supProp;
    bool _selContainOnly;
    ContextMenu _menuOpenedByClick;
    /// <summary>
    /// These are the standard Win32 message IDs for a key press and a DPI change.
    /// </summary>
    const int WM_KEYDOWN = 0x0100;
    const int WM_DPICHANGED = 0x02E0;
    bool _objsHidden;
    bool _thinLines;
    /// <summary>
    /// This is a float constant, 0.85, used as the default opacity for thin diagonals.
    /// </summary>
    const float ThinDiagonalOpacityDefault = 0.85f;
    bool _thinLineProbeResult;
    DispatcherTimer _thinLineRerenderTimer;
    DispatcherTimer _thinVectorTimer;
    int _thinVectorEpoch;
    int _thinVectorCursor;
    List<BaseVisual> _thinVectorQueue;
    bool _thinLineRerenderPending;
    ColorAlphaRow _pickRow;

    /// <summary>
    /// The callout tile tag and the leader and box style names are fixed Chinese literals, so any
    /// match against them must use these exact characters.
    /// </summary>
    const string CalloutTileTag = "引线标注";
    const string CalloutLeaderLine = "折线引线";
    const string CalloutLeaderWater = "水滴引线";
    const string CalloutBoxCircle = "圆形";
    const string CalloutBoxRect = "矩形";
    const string CalloutBoxHLine = "仅横线";
    /// <summary>
    /// The callout step (80) and the polygon measure step (90) are distinct values.
    /// </summary>
    const int CalloutDrawStep = 80;
    Point _calloutTip;
    const string CalloutPreviewGlyph = "T";
    const int PolyMeasureDrawStep = 90;

    bool _bootDefFont;
    bool _openBusy;
    int _openSeq;
    /// <summary>
    /// 4 MiB is 4,194,304 bytes.
    /// </summary>
    const long PdfReadOffThreadMinBytes = 4L * 1024 * 1024;
    /// <summary>
    /// This field is static, so the recent-file list and its write sequence are shared by every
    /// MainWindow in the process.
    /// </summary>
    static List<string> _recentCache;
    static int _recentWriteSeq;

    DispatcherTimer _memProbeTimer;
    bool _memProbeOn;
    Process _memProbeProc;
    /// <summary>
    /// These are byte offsets of RegionSize, State and Type in the 64-bit MEMORY_BASIC_INFORMATION
    /// layout. They are read from the raw buffer that VirtualQuery fills.
    /// </summary>
    const int MbiOffRegionSize = 24;
    const int MbiOffState = 32;
    const int MbiOffType = 40;
    /// <summary>
    /// These are the standard Win32 values for committed memory and for private, mapped and image
    /// region types.
    /// </summary>
    const uint MEM_COMMIT = 0x1000;
    const uint MEM_PRIVATE = 0x20000;
    const uint MEM_MAPPED = 0x40000;
    const uint MEM_IMAGE = 0x1000000;
    /// <summary>
    /// 2 MiB is 2,097,152 bytes.
    /// </summary>
    const long MemProbeBigBlock = 2L * 1024 * 1024;
    long _privCommitPeak;
    int _privCommitPeakSamples;
    PdfElementManager _memPhaseMgr;

    bool _rotateCoreFailed;
    bool _dxfLayersOpen;
    CanvasTransform _dxfGeom;
    int _dxfInsUnits;
    int _dxfSkippedEntities;
    /// <summary>
    /// Display images are capped at 4096 pixels.
    /// </summary>
    const int MaxDisplayPx = 4096;
    bool _annotSaveAsExplained;
    bool _annotFlushFailExplained;

    string _updUrl;
    bool _updLoaded;
    bool _updStartupDone;
    UpdateInfo _srvInfo;
    bool _updNoticeAcked;
    bool _startupFileTried;
    bool _startupFilePending;
    bool _docIconLoopStarted;
    bool _pdfSharpWarmStarted;

    /// <summary>
    /// Display rendering uses 150 DPI, and loading uses 300 DPI, which is twice the display
    /// resolution.
    /// </summary>
    internal const int PdfDisplayDpi = 150;
    const int PdfLoadDpi = 300;
    internal const string AlignLeft = "L";
    internal const string AlignRight = "R";
    internal const string AlignTop = "T";
    internal const string AlignBottom = "B";
    internal const string AlignHCenter = "HC";
    internal const string AlignVCenter = "VC";
    internal const string AlignCenter = "C";
    const double HighlightVerticalPad = 2d;
    bool _pdfElemPasteMode;
    /// <summary>
    /// Because this is a const bool, any branch on it is resolved at compile time.
    /// </summary>
    const bool UseIsolatedDragPreview = true;
    /// <summary>
    /// A region 8192 pixels wide can be at most about 488 pixels tall under the 4,000,000-pixel cap
    /// (4,000,000 / 8192 ≈ 488.3).
    /// </summary>
    const long MaxDragRegionPixels = 4000000L;
    const int MaxDragRegionEdge = 8192;
    bool _supPdfScaleSync;
    bool _supImgScaleSync;

    const string AppName = "TelraNia";
    double _pillWText;
    double _pillWIcon;
    bool _chromeNarrowQueued;
    /// <summary>
    /// This field is static and is shared by all windows, as is the font choice template.
    /// </summary>
    static string _pdfCjkFamily;
    byte[] _pdfSharpCompatSrc;
    byte[] _pdfSharpCompatOut;
    /// <summary>
    /// The minimum erase band side is 4, and a polygon closes within a radius of 8.
    /// </summary>
    const double MinEraseBandSide = 4d;
    const double ErasePolyCloseRadius = 8d;
    bool? _fontCombosEnglish;
    static DataTemplate _fontChoiceTemplate;
    Vector? _pendingBodySnapDelta;
    /// <summary>
    /// Polyline, polygon-measure and erase-polygon menus each need 3 points. Area dimensions need
    /// 4.
    /// </summary>
    const int PolylineMenuMinPoints = 3;
    const int PolyMeasureMenuMinPoints = 3;
    const int ErasePolyMenuMinPoints = 3;
    const int AreaDimMenuMinPoints = 4;
    bool _vertexMenuArmed;
    ContextMenu _vertexMenu;
    bool _bendClickArmed;
    Point _bendClickStart;
    BaseVisual _bendClickVisual;
    bool _bendMenuArmed;
    BaseVisual _bendMenuVisual;
    ContextMenu _bendMenu;
    string _pdfEditTipDefault;
    string _eraseTipDefault;

    /// <summary>
    /// The high-order bit of the returned short is set while the key is held down.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out CursorPosition p);

    /// <summary>
    /// The item list this function returns must be released with ILFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint ILCreateFromPathW(string pszPath);

    [DllImport("shell32.dll")]
    static extern void ILFree(nint pidl);

    /// <summary>
    /// This returns an HRESULT. Zero means success.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern int SHOpenFolderAndSelectItems(nint pidlFolder, uint cidl, nint[] apidl, uint dwFlags);

    [DllImport("kernel32.dll")]
    static extern void GetSystemInfo(out SystemInfo si);

    /// <summary>
    /// SetLastError lets a failure be read with Marshal.GetLastWin32Error. The function returns the
    /// number of bytes written, and zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualQuery(nint lpAddress, nint lpBuffer, nuint dwLength);

    /// <summary>
    /// Passing -1 for both sizes asks Windows to trim the process working set.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(nint hProcess, nint dwMinimumWorkingSetSize, nint dwMaximumWorkingSetSize);
}
