/*
 * Keeps the bitmap behind the current PDF page on a WPF canvas up to date. It chooses between one
 * full-page render and a viewport mode, which lays a low-resolution whole-page base under either
 * TileCache tiles or a single WriteableBitmap patch of the visible region. Window state is read
 * through the constructor's delegates on every property access, so each read reflects the window
 * at that moment. Rerenders are debounced by a DispatcherTimer and deferred while the host is
 * inactive or the batch lease is held; an idle timer later asks the PDF manager to drop clean page
 * caches. Retiring a large bitmap feeds a static reclaim pipeline: an idle dispatcher slot starts
 * a background loop of forced compacting collections and working-set trims, guarded by one lock
 * shared by every instance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelraNia;
using App.Redaction;

namespace Rendering;

/// <summary>
/// PDF 背景页图的渲染位图管理：整页 bg 与视口模式（低分辨率底图 + 视口 patch / 瓦片）。
/// 窗口状态经构造参数的 Func 读取。
/// </summary>
internal sealed class PageRenderer
{
 /// <summary>
 /// Each accessor below re-invokes its delegate, so two reads inside one method can differ if the
 /// window changes between them.
 /// </summary>
 private readonly Func<PdfElementManager?> _pdfMgr;
 private readonly Func<byte[]?> _openedPdfBytes;
 private readonly Func<int> _currentPage;
 private readonly Func<double> _zoomBase;
 private readonly Window? _host;
 private readonly Func<FrameworkElement> _canvasBorder;
 private readonly Func<ScaleTransform> _canvasScale;
 private readonly Func<Image> _bgImage;
 private readonly Func<DrawingCanvas> _bgViewportLayer;
 private readonly Func<DrawingCanvas> _tileLayer;
 private readonly Func<ScrollViewer> _viewportScroll;
 private readonly Func<FrameworkElement> _pageGrid;
 private PdfElementManager? PdfMgr => _pdfMgr();
 private byte[]? OpenedPdfBytes => _openedPdfBytes();
 private int CurrentPage => _currentPage();
 private double ZoomBase => _zoomBase();
 private FrameworkElement? CanvasBorder => _canvasBorder();
 private ScaleTransform? CanvasScale => _canvasScale();
 private Image? BgImage => _bgImage();
 private DrawingCanvas? BgViewportLayer => _bgViewportLayer();
 private ScrollViewer? ViewportScroll => _viewportScroll();
 private FrameworkElement? PageGrid => _pageGrid();
 /// <summary>
 /// Overwritten with the rounded render DPI after each successful full-page, tile or patch render;
 /// 150 only holds before the first render.
 /// </summary>
 public int Dpi { get; set; } = 150;
 private System.Windows.Threading.DispatcherTimer? _bgRerenderTimer;
 /// <summary>
 /// Set when a debounced tick was skipped because a batch held the lease or the host was inactive;
 /// HandleAppActivatedLocal and ResumePdfiumTimers clear it and reschedule.
 /// </summary>
 private bool _bgRerenderPending;
 #region 背景页图渲染分辨率上限
 /// <summary>
 /// A full-page bitmap with any edge above FullPageMaxEdge, or an area above the budget (reduced
 /// for busy pages by ExceedsFullPageBudget), sends rendering to viewport mode.
 /// </summary>
 private const int FullPageMaxEdge = 12000;
 private const long FullPagePixelBudget = 8_000_000L;
 /// <summary>
 /// The patch limits cap each edge and the total pixels of the single viewport patch; VpBaseMaxEdge
 /// caps the longer edge of the low-resolution base.
 /// </summary>
 private const int VpMaxPatchEdge = 12000;
 private const long VpMaxPatchPixels = 20_000_000L;
 private const int VpBaseMaxEdge = 1280;
 /// <summary>
 /// The margin ratio pads each side of the visible area by a quarter of its size; the quantum
 /// aligns the patch origin and size to multiples of 128 px.
 /// </summary>
 private const double VpMarginRatio = 0.25;
 private const int VpRegionQuantum = 128;
 /// <summary>
 /// Retired bitmaps with fewer pixels than this do not start a reclaim.
 /// </summary>
 private const long ReclaimThresholdPixels = 8_000_000L;
 /// <summary>
 /// Reclaim state: _reclaimQueued means an idle callback is posted, _reclaimRunning means the
 /// background loop is active, _reclaimAgain asks for one more pass; the remaining counters feed
 /// ReclaimStatsText.
 /// </summary>
 private static readonly object _reclaimGate = new();
 private static bool _reclaimQueued;
 private static bool _reclaimRunning;
 private static bool _reclaimAgain;
 private static int _reclaimRegTick;
 private static int _reclaimDelayCount;
 private static int _reclaimDelayTotalMs;
 private static int _reclaimDelayMaxMs;
 private static int _reclaimPasses;
 // vp 差分 patch（视口模式下对 bg 底图的精修层）状态。
 private int _vpFullW, _vpFullH;                 // vp patch 对应的整页虚拟渲染尺寸
 private WriteableBitmap? _vpPatchBmp;           // 最近一次 patch 的 WriteableBitmap（供状态栏读尺寸）
 /// <summary>
 /// Canvas-coordinate area the current patch covers; Empty when there is no patch or tiles are in
 /// use.
 /// </summary>
 private System.Windows.Rect _vpPatchCanvasRect = Rect.Empty;
 private int _vpBaseForPage = -1;                // vp 底色（整页低分辨率渲染）所在的页，换页/失效时变更
 private int _vpBasePxW, _vpBasePxH;             // 该底色的像素尺寸
 #endregion
 /// <summary>
 /// Passing -1 for both sizes asks Windows to trim the process working set.
 /// </summary>
 [System.Runtime.InteropServices.DllImport("kernel32.dll")]
 private static extern bool SetProcessWorkingSetSize(IntPtr hProcess,IntPtr dwMinimumWorkingSetSize,IntPtr dwMaximumWorkingSetSize);
 // 批次租约：批任务进行中时跳过内存回收。
 private static readonly SemaphoreSlim _batchLease = new(1, 1);
 /// <summary>
 /// Non-blocking; only a caller that got true may call ReleaseBatchLease, because releasing the
 /// count-1 semaphore past its maximum throws.
 /// </summary>
 internal static bool TryAcquireBatch() =>
          _batchLease.Wait(0);
 internal static void ReleaseBatchLease() =>
          _batchLease.Release();
 internal static bool IsBatchBusy()
 {
  // Probes by taking the slot for an instant and handing it back; true means another caller
  // already holds it.
  if (!_batchLease.Wait(0)) return true;
  _batchLease.Release();
  return false;
 }
 /// <summary>
 /// Canvas pixel width of the last full-page render, or the base bitmap width in viewport mode;
 /// zero makes the next RenderBackground skip its "size unchanged" shortcut.
 /// </summary>
 public int PixelWidth { get; set; }
 public double LastCanvasW { get; set; }
 public double LastCanvasH { get; set; }
 /// <param name="host">宿主窗口；其 Activated 时补做失焦期间挂起的重画。</param>
 public PageRenderer(
  Func<PdfElementManager?> pdfMgr, Func<byte[]?> openedPdfBytes,
  Func<int> currentPage, Func<double> zoomBase,
  Window? host,
  Func<FrameworkElement> canvasBorder, Func<ScaleTransform> canvasScale,
  Func<Image> bgImage, Func<DrawingCanvas> bgViewportLayer,
  Func<DrawingCanvas> tileLayer, Func<ScrollViewer> viewportScroll,
  Func<FrameworkElement> pageGrid)
 {
  _pdfMgr = pdfMgr;
  _openedPdfBytes = openedPdfBytes;
  _currentPage = currentPage;
  _zoomBase = zoomBase;
  _host = host;
  _canvasBorder = canvasBorder;
  _canvasScale = canvasScale;
  _bgImage = bgImage;
  _bgViewportLayer = bgViewportLayer;
  _tileLayer = tileLayer;
  _viewportScroll = viewportScroll;
  _pageGrid = pageGrid;
  // The tile cache receives the PDF manager and tile layer delegates, so it also reads them
  // lazily.
  _tiles = new(pdfMgr, _tileLayer);
  // Activation replays a rerender that was skipped while the window was inactive.
  if (_host is not null) _host.Activated += HandleAppActivatedLocal;
 }
 /// <summary>宿主窗口是否处于激活状态（无宿主或查询失败时视为激活）。</summary>
 private bool IsHostActive()
 {
  // An exception from IsActive counts as active, so rendering is not held back by a failed query.
  try { return _host is null || _host.IsActive; }
  catch { return true; }
 }
 internal static void ReleaseImage(ref ImageSource? source)
 {
  // Example: a 4000×3000 bitmap gives 12,000,000 px, above the 8,000,000 threshold, so reclaim is
  // requested; 2000×2000 is ignored, and a non-BitmapSource counts as 0.
  long retiredArea = source is BitmapSource bs ? (long)bs.PixelWidth * bs.PixelHeight : 0;
  // The caller's reference is cleared before the request, so that slot no longer keeps the bitmap
  // reachable when the collection runs.
  source = null;
  RequestMemoryReclaim(retiredArea);
 }
 internal static void ReclaimImage(ImageSource? source)
 {
  long retiredArea = source is BitmapSource bs ? (long)bs.PixelWidth * bs.PixelHeight : 0;
  RequestMemoryReclaim(retiredArea);
 }
 internal static void RequestMemoryReclaim(long retiredArea)
 {
  // While a batch holds the lease the request is dropped, not remembered.
  if (IsBatchBusy()) return;
  if (retiredArea < ReclaimThresholdPixels) return;
  var app = Application.Current;
  var dispatcher = app?.Dispatcher;
  lock (_reclaimGate)
  {
   // Requests arriving while a callback is queued or a loop is running collapse into one follow-up
   // pass.
   if (_reclaimQueued || _reclaimRunning)
   {
    _reclaimAgain = true;
    return;
   }
   // Without a dispatcher (no Application), the loop starts at once and no registration time is
   // stamped.
   if (dispatcher is null)
   {
    // 无 Dispatcher 可用：直接转入后台回收，不登记排队时刻。
    _reclaimRunning = true;
    _reclaimAgain = false;
   }
   else
   {
    _reclaimQueued = true;
    // The tick stamp lets ReclaimOnIdle measure how long the request waited for idle.
    _reclaimRegTick = Environment.TickCount;
   }
  }
  if (dispatcher is null)
  {
   Task.Run(ReclaimBackground);
   return;
  }
  // ApplicationIdle priority makes the callback wait until the dispatcher has no higher-priority
  // work.
  dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ReclaimOnIdle);
 }
 private static void ReclaimOnIdle()
 {
  // 主窗口失焦时放弃本次回收，等下一次释放事件再登记。
  Window? w = Application.Current?.MainWindow;
  // An inactive main window cancels the queued request entirely, including any pending follow-up.
  if (w != null && !w.IsActive)
  {
   lock (_reclaimGate)
   {
    _reclaimQueued = false;
    _reclaimAgain = false;
   }
   return;
  }
  lock (_reclaimGate)
  {
   _reclaimQueued = false;
   // Environment.TickCount wraps around, so a negative difference is clamped to zero instead of
   // skewing the stats.
   int d = Environment.TickCount - _reclaimRegTick;
   if (d < 0) d = 0;
   _reclaimDelayCount++;
   _reclaimDelayTotalMs += d;
   if (d > _reclaimDelayMaxMs) _reclaimDelayMaxMs = d;
   // A loop may already be running from a no-dispatcher request; it is asked for another pass
   // instead of starting a second loop.
   if (_reclaimRunning)
   {
    _reclaimAgain = true;
    return;
   }
   _reclaimRunning = true;
   _reclaimAgain = false;
  }
  Task.Run(ReclaimBackground);
 }
 // 任一批任务进行中即停止回收。
 private static void ReclaimBackground()
 {
  // The loop runs passes until no new request arrived during the last one, and rechecks the batch
  // lease before each pass.
  try
  {
   for (;;)
   {
    if (IsBatchBusy())
    {
     lock (_reclaimGate)
     {
      _reclaimRunning = false;
      _reclaimAgain = false;
     }
     return;
    }
    ReclaimPassCore();
    lock (_reclaimGate)
    {
     _reclaimPasses++;
     // A request that came in during the pass gets its own pass, because the pass may have begun
     // before that bitmap became unreachable.
     if (_reclaimAgain) { _reclaimAgain = false; continue; }
     _reclaimRunning = false;
     return;
    }
   }
  }
  catch
  {
   // An exception resets both flags, so later requests can start a new loop.
   lock (_reclaimGate) { _reclaimRunning = false; _reclaimAgain = false; }
  }
 }
 private static void ReclaimPassCore()
 {
  // Collecting, waiting for finalizers, then collecting again also frees the objects that were
  // kept alive only until their finalizers ran.
  GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
  GC.WaitForPendingFinalizers();
  GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
  try
  {
   using var p = Process.GetCurrentProcess();
   // Trim failures are ignored, since the collections have already done the main work.
   SetProcessWorkingSetSize(p.Handle, (IntPtr)(-1), (IntPtr)(-1));
  }
  catch
  {
  }
 }
 internal static string ReclaimStatsText
 {
  get
  {
   lock (_reclaimGate)
   {
    // Integer average in milliseconds; the state shown follows the order running, queued,
    // follow-up pending, idle.
    int avg = _reclaimDelayCount > 0 ? _reclaimDelayTotalMs / _reclaimDelayCount : 0;
    string state = _reclaimRunning ? Localizer.T("后台回收中") : _reclaimQueued ? Localizer.T("已登记待空闲") : _reclaimAgain ? Localizer.T("有请求待补做") : Localizer.T("空闲");
    return Localizer.Tf("登记 {0} 次 / 实做 {1} 趟   延迟 avg {2}ms  max {3}ms   {4}", _reclaimDelayCount, _reclaimPasses, avg, _reclaimDelayMaxMs, state);
   }
  }
 }
 /// <summary>
 ///  当前页是否处于「虚拟画布 + 视口差分」模式。
 ///  进入条件：整页渲染会突破边长上限或像素预算。
 ///  为真时背景层只放「整页低分辨率 bg + 当前视口 patch 或瓦片」。
 /// </summary>
 public bool ViewportMode { get; private set; }
 /// <summary>
 ///  视口模式下是否走「瓦片」渲染路线；否则回落到视口 patch 路线。
 ///  非视口模式恒假。
 /// </summary>
 public bool UsingTiles => ViewportMode && _tileMode;
 /// <summary>
 /// Set only by RenderViewport when the tile cache accepts the viewport; cleared on the patch route
 /// and by ResetViewport.
 /// </summary>
 private bool _tileMode;
 /// <summary>虚拟画布整页宽 px。</summary>
 public int VpVirtualW => _vpFullW;
 /// <summary>虚拟画布整页高 px。</summary>
 public int VpVirtualH => _vpFullH;
 /// <summary>最近一张 vp patch 的像素尺寸（无则 —），供状态栏实时展示。</summary>
 public string VpPatchSizeText => _vpPatchBmp is null ? "—" : $"{_vpPatchBmp.PixelWidth}×{_vpPatchBmp.PixelHeight}";
 public TileCache Tiles => _tiles;
 private readonly TileCache _tiles;
 /// <summary>当前设备显示倍率（画布缩放 × 显示器倍率）。</summary>
 public double DeviceScaleNow => GetDeviceScaleForPdf();
 #region 背景页位图上限
 public long FullPagePixelBudgetPx => FullPagePixelBudget;
 public int FullPageMaxEdgePx => FullPageMaxEdge;
 public int ViewportBaseMaxEdgePx => VpBaseMaxEdge;
 /// <summary>
 /// Each read queries the native page object count, with no caching.
 /// </summary>
 public int CurrentPageObjectCount => GetCurrentPageObjectCount();
 #endregion
 /// <summary>
 /// 按当前倍率与模式设置 bg 图的位图缩放策略。
 /// </summary>
 public void ApplyBitmapScaling()
 {
  var img = BgImage;
  if (img is null) return;
  BitmapScalingMode mode = BitmapScalingMode.NearestNeighbor;
  // PDF renders are sized to device pixels by RenderBackground, so nearest-neighbour stays unless
  // viewport mode applies.
  if (OpenedPdfBytes is null)
  {
   // 非 PDF 背景：位图被缩小显示时改用高质量缩放。
   if (img.Source is BitmapSource bmp && bmp.PixelWidth > 0 && CanvasBorder!.Width > 0)
   {
    double logicalScale = CanvasScale?.ScaleX ?? 1.0;
    double dpiScale = 1.0;
    try
    {
     var dpi = VisualTreeHelper.GetDpi(_host!);
     dpiScale = Math.Max(1.0, Math.Max(dpi.DpiScaleX, dpi.DpiScaleY));
    }
    catch { }
    // Example: canvas width 800 at zoom 1 on a 1.25 monitor is 1000 device px; a 2000 px wide
    // image gives 0.5 < 0.999, so HighQuality is chosen.
    if (CanvasBorder!.Width * logicalScale * dpiScale / bmp.PixelWidth < 0.999)
     mode = BitmapScalingMode.HighQuality;
   }
  }
  // 视口模式下整页 bg 是低分辨率底图，放大显示。
  if (ViewportMode) mode = BitmapScalingMode.LowQuality;
  // The property is written only when it changes, which avoids needless invalidation.
  if (RenderOptions.GetBitmapScalingMode(img) != mode)
   RenderOptions.SetBitmapScalingMode(img, mode);
 }
 /// <summary>
 /// 延迟 150ms 重画背景；失焦或批任务进行中时记为挂起，回焦后补做。
 /// </summary>
 public void ScheduleBgRerender()
 {
  // Scaling is updated at once, even for non-PDF backgrounds that never reach the timer.
  ApplyBitmapScaling();
  if (OpenedPdfBytes is null || PdfMgr is null) return;
  // Every scheduling also pushes back the idle cache release.
  ScheduleIdleRelease();
  // Stopping and restarting resets the 150 ms countdown, so a burst of calls leads to one render
  // after the last.
  _bgRerenderTimer?.Stop();
  if (_bgRerenderTimer is null)
  {
   _bgRerenderTimer = new System.Windows.Threading.DispatcherTimer
   {
    Interval = TimeSpan.FromMilliseconds(150)
   };
   // The handler is attached once and stops the timer first, so each Start yields at most one
   // render.
   _bgRerenderTimer.Tick += (_, _) =>
   {
    _bgRerenderTimer.Stop();
    if (IsBatchBusy())
    {
     _bgRerenderPending = true;
     return;
    }
    if (!IsHostActive())
    {
     _bgRerenderPending = true;
     return;
    }
    RenderBackground(false);
   };
  }
  _bgRerenderTimer.Start();
 }
 /// <summary>换文档前：停计时器并取消瓦片的待办工作。</summary>
 public void StopTimers()
 {
  // The idle release timer is stopped too, so caches are not released against a document being
  // replaced.
  _bgRerenderTimer?.Stop();
  _idleReleaseTimer?.Stop();
  _tiles.CancelPendingWork();
 }
 /// <summary>换新的底图来源前：停计时器、取消瓦片待办，并退出视口模式。</summary>
 public void ResetForNewSource()
 {
  StopTimers();
  ResetViewport();
 }
 /// <summary>关闭文档：停计时器并关闭瓦片缓存。</summary>
 public void ShutDownRendering()
 {
  StopTimers();
  _tiles.Shutdown();
 }
 // pdfium 相关计时器的暂停状态；只在 UI 线程访问。
 private bool _pdfiumTimersPaused;
 private bool _bgRerenderPausedEnabled;
 private bool _idleReleasePausedEnabled;
 /// <summary>
 /// 暂停 pdfium 相关计时器，记下各自的运行状态以便恢复。
 /// </summary>
 internal void PausePdfiumTimers()
 {
  // The guard makes pausing idempotent, so a second pause cannot overwrite the saved running
  // states with false.
  if (_pdfiumTimersPaused) return;
  _pdfiumTimersPaused = true;
  // The states are saved before stopping, so ResumePdfiumTimers restarts only timers that were
  // actually running.
  _bgRerenderPausedEnabled = _bgRerenderTimer is not null && _bgRerenderTimer.IsEnabled;
  _idleReleasePausedEnabled = _idleReleaseTimer is not null && _idleReleaseTimer.IsEnabled;
  _bgRerenderTimer?.Stop();
  _idleReleaseTimer?.Stop();
  _tiles.PauseRendering();
 }
 /// <summary>
 /// 按暂停前的状态恢复计时器，并补做暂停期间挂起的重画。
 /// </summary>
 internal void ResumePdfiumTimers()
 {
  if (!_pdfiumTimersPaused) return;
  _pdfiumTimersPaused = false;
  // Tiles resume first, so a rerender scheduled below can use them.
  _tiles.ResumeRendering();
  if (_idleReleasePausedEnabled && PdfMgr is not null && PdfMgr.IsLoaded)
   ScheduleIdleRelease();                                  // 空闲释放从零计时
  // The rerender restarts only if it was pending at pause time and a document is still open.
  if (_bgRerenderPausedEnabled && OpenedPdfBytes is not null && PdfMgr is not null)
   _bgRerenderTimer?.Start();                                    // 重画从零计时
  if (_bgRerenderPending)
  {
   _bgRerenderPending = false;
   ScheduleBgRerender();                                   // 补做挂起的重画
  }
 }
 /// <summary>
 /// 从任意线程请求在 UI 线程暂停 pdfium 计时器；在超时内完成才返回 true。
 /// </summary>
 internal bool TryPauseOnUiThread(int timeoutMs = 5000)
 {
  // The host's dispatcher is preferred; without host or application there is nowhere to marshal,
  // so it fails.
  var disp = _host?.Dispatcher ?? Application.Current?.Dispatcher;
  if (disp is null) return false;
  // On the UI thread the pause runs synchronously and always succeeds.
  if (disp.CheckAccess()) { PausePdfiumTimers(); return true; }
  // Handshake: the callback swaps 0→1 and pauses; a caller that times out swaps 0→2, so a late
  // callback skips the pause.
  int gateState = 0; // 0 待判，1 已暂停，2 调用方已放弃
  var done = new System.Threading.ManualResetEventSlim(false);
  disp.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
  {
   try { if (System.Threading.Interlocked.CompareExchange(ref gateState, 1, 0) == 0) PausePdfiumTimers(); }
   finally { done.Set(); }
  });
  // If the callback finished within the timeout, its swap from 0 succeeded, so the state is 1.
  if (done.Wait(timeoutMs)) return System.Threading.Volatile.Read(ref gateState) == 1;
  // A result of 1 means the callback paused after the wait expired but before this swap; the
  // caller still reports false, so a resume is posted.
  if (System.Threading.Interlocked.CompareExchange(ref gateState, 2, 0) == 1)
   disp.BeginInvoke(DispatcherPriority.Normal, ResumePdfiumTimers); // 超时后暂停才落地：补一次恢复，免计时器一直停着
  return false;
 }
 /// <summary>
 /// 空闲释放计时器：每次活动都重新计时，静止 3 秒后释放当前页之外的干净页缓存。
 /// </summary>
 private const int IdleReleaseMs = 3000;
 private System.Windows.Threading.DispatcherTimer? _idleReleaseTimer;
 private void ScheduleIdleRelease()
 {
  // The timer is created lazily; later calls only restart the 3-second countdown.
  if (_idleReleaseTimer is null)
  {
   _idleReleaseTimer = new System.Windows.Threading.DispatcherTimer
   {
    Interval = TimeSpan.FromMilliseconds(IdleReleaseMs)
   };
   _idleReleaseTimer.Tick += IdleReleaseFreeze;
  }
  _idleReleaseTimer.Stop();
  _idleReleaseTimer.Start();
 }
 private void IdleReleaseFreeze(object? sender, EventArgs e)
 {
  // Stopped first, so the release fires once per quiet period unless IdleReleaseFreezeCore
  // reschedules.
  _idleReleaseTimer!.Stop();
  IdleReleaseFreezeCore();
 }
 private void IdleReleaseFreezeCore()
 {
  if (PdfMgr is null || !PdfMgr.IsLoaded) return;
  // Each deferral below waits another full 3 seconds and checks again.
  if (IsBatchBusy()) { ScheduleIdleRelease(); return; }
  if (!IsHostActive()) { ScheduleIdleRelease(); return; }
  if (_tiles.HasPending) { ScheduleIdleRelease(); return; } // 瓦片仍有待办，推迟释放
  // In tile mode, caches stay until the visible area is fully covered by tiles.
  if (ViewportMode && _tileMode && !IsPatchCoveringView()) { ScheduleIdleRelease(); return; } // 当前视口尚未覆盖，推迟释放
  // The current page index is passed so its caches survive the release.
  PdfMgr.ReleaseCleanPageCaches(CurrentPage);
 }
 private void HandleAppActivatedLocal(object? sender, EventArgs e)
 {
  // Only a rerender skipped while inactive is replayed; otherwise activation does nothing.
  if (!_bgRerenderPending) return;
  _bgRerenderPending = false;
  ScheduleBgRerender();
 }
 /// <summary>
 /// 立即重画背景页图；nowait 时若现有位图已与画布尺寸一致则跳过。
 /// </summary>
 public void InvalidateAndRender(bool nowait = false)
 {
  if (OpenedPdfBytes is null || PdfMgr is null || !PdfMgr.IsLoaded) return;
  _bgRerenderTimer?.Stop();
  // With nowait, the render is skipped when the full-page bitmap already matches the canvas pixels
  // and is within budget; viewport mode always renders.
  if (nowait && !ViewportMode)
  {
   var cur = BgImage!.Source as BitmapSource;
   if (cur != null && TryGetCurrentCanvasPixelSize(out var cw, out var ch)
    && cur.PixelWidth == cw && cur.PixelHeight == ch
    && !ExceedsFullPageBudget(cw, ch)) return;
  }
  // Zeroing PixelWidth defeats the "width within 3%" shortcut in RenderBackground.
  PixelWidth = 0;
  RenderBackground(false);
 }
 /// <summary>指定页内容变更：关闭其瓦片；若为当前页则强制重画。</summary>
 public void OnCurrentPageChanged(int pageIndex)
 {
  // Tiles are closed for any changed page, but only the current page is re-rendered, with force so
  // base and patch are redone.
  _tiles.ClosePage(pageIndex);
  if (pageIndex != CurrentPage) return;
  if (OpenedPdfBytes is null || PdfMgr is null || !PdfMgr.IsLoaded) return;
  _bgRerenderTimer?.Stop();
  PixelWidth = 0;
  RenderBackground(true);
 }

 #region 页面渲染路线
 // 画布缩放 × 显示器倍率（显示器倍率不低于 1）。
 private double GetDeviceScaleForPdf()
 {
  double cs = CanvasScale?.ScaleX ?? 1.0;
  double monitorScale = 1.0;
  try
  {
   var dpi = VisualTreeHelper.GetDpi(_host!);
   // The monitor factor is floored at 1, and a failed DPI query leaves it at 1. Example: zoom 2 on
   // a 1.5 monitor gives 3.
   monitorScale = Math.Max(dpi.DpiScaleX, dpi.DpiScaleY);
   if (monitorScale < 1.0) monitorScale = 1.0;
  }
  catch
  {
  }
  return cs * monitorScale;
 }
 // canvasBorder 在当前设备倍率下的像素尺寸。
 private bool TryGetCurrentCanvasPixelSize(out int w, out int h)
 {
  w = h = 0;
  if (OpenedPdfBytes is null || PdfMgr is null || !PdfMgr.IsLoaded) return false;
  // An element without an explicit size reports NaN width, which would poison the pixel math
  // below.
  if (CanvasBorder!.Width <= 0 || CanvasBorder.Height <= 0
   || double.IsNaN(CanvasBorder.Width) || double.IsNaN(CanvasBorder.Height)) return false;
  double device = GetDeviceScaleForPdf();
  // Example: width 612 at device scale 1.5 gives 918 px; each edge is at least 1.
  w = Math.Max(1, (int)Math.Round(CanvasBorder.Width * device));
  h = Math.Max(1, (int)Math.Round(CanvasBorder.Height * device));
  return true;
 }
 /// <summary>
 /// 渲染当前页背景：超出整页预算时转入视口模式，否则渲染整页位图。
 /// </summary>
 public void RenderBackground(bool force = false)
 {
  if (!TryGetCurrentCanvasPixelSize(out int targetW, out int targetH)) return;
  // Any render attempt pushes back the idle cache release.
  ScheduleIdleRelease();
  // Above budget, rendering goes to viewport mode at the same virtual size, with the force flag
  // passed through.
  if (ExceedsFullPageBudget(targetW, targetH))
  {
   RenderViewport(CurrentPage, targetW, targetH, force, true);
   return;
  }
  // PixelWidth 0 becomes 1, so the ratio is large and the shortcut below never applies.
  double widthRatio = (double)targetW / Math.Max(1, PixelWidth);
  bool atBaseZoom = Math.Abs((CanvasScale?.ScaleX ?? 1.0) / ZoomBase - 1.0) < 0.05;
  // Example: zoomed, not forced, PixelWidth 1000, target 1020 → ratio 1.02, skipped; at base zoom
  // (within 5% of ZoomBase) it always re-renders.
  if (!force && !atBaseZoom && !ViewportMode && widthRatio > 0.97 && widthRatio < 1.03) return;
  double pageWidthPt = PdfMgr!.GetPageSizePt(CurrentPage).Item1;
  // The render DPI comes from the target pixel width and the page width in points.
  float renderDpi = (float)DpiCalculator.ComputeEdgeDpi(targetW, pageWidthPt);
  BitmapSource? rendered = PdfNativeApi.RenderPageToBitmap(PdfMgr.DocHandle, CurrentPage, renderDpi, true, PdfMgr.GetCleanPageHandle(CurrentPage));
  if (rendered is null)
  {
   // A failed render keeps the old image but zeroes PixelWidth, so the next call retries.
   PixelWidth = 0;
   return;
  }
  var previous = BgImage!.Source as BitmapSource;
  long retiredArea = previous is not null ? (long)previous.PixelWidth * previous.PixelHeight : 0;
  // Clearing Source before assigning drops the previous bitmap's reference first.
  BgImage.Source = null;
  BgImage.Source = rendered;
  // A successful full-page render leaves viewport mode and discards patch and tile state.
  ResetViewport();
  PixelWidth = targetW;
  LastCanvasW = CanvasBorder!.Width;
  LastCanvasH = CanvasBorder.Height;
  Dpi = (int)Math.Round(renderDpi);
  // The retired area is measured before replacement, so reclaim sees the old bitmap's size.
  RequestMemoryReclaim(retiredArea);
 }
 private int GetCurrentPageObjectCount()
 {
  try
  {
   // A missing manager or page handle, or any exception, reports zero objects.
   IntPtr page = PdfMgr?.GetPageHandle(CurrentPage) ?? IntPtr.Zero;
   return page == IntPtr.Zero ? 0 : Math.Max(0, PdfNativeApi.FPDFPage_CountObjects(page));
  }
  catch
  {
   return 0;
  }
 }
 /// <summary>
 /// 整页位图是否超出边长上限或像素预算；页面对象越多，预算越小。
 /// </summary>
 public bool ExceedsFullPageBudget(int width, int height)
 {
  // Example: 3000×3000 = 9,000,000 exceeds 8,000,000; with 6000 objects the budget is 8,000,000/3
  // = 2,666,666, so 2000×2000 exceeds it too.
  if (width > FullPageMaxEdge || height > FullPageMaxEdge) return true;
  long budget = FullPagePixelBudget;
  int objectCount = GetCurrentPageObjectCount();
  if (objectCount > 20000) budget /= 6;
  else if (objectCount > 5000) budget /= 3;
  else if (objectCount > 1500) budget /= 2;
  return (long)width * height > budget;
 }
 /// <summary>退出视口模式，清除 patch 与视口层。</summary>
 public void ResetViewport()
 {
  ViewportMode = false;
  _tileMode = false;
  _vpFullW = _vpFullH = 0;
  _vpPatchCanvasRect = Rect.Empty;
  // The patch bitmap is dropped and its area reported for reclaim.
  if (_vpPatchBmp is not null)
  {
   long patchArea = (long)_vpPatchBmp.PixelWidth * _vpPatchBmp.PixelHeight;
   _vpPatchBmp = null;
   RequestMemoryReclaim(patchArea);
  }
  // Forgetting the base page forces EnsureViewportBase to re-render it when viewport mode is next
  // entered.
  _vpBaseForPage = -1;
  _vpBasePxW = _vpBasePxH = 0;
  if (BgViewportLayer is not null)
  {
   BgViewportLayer.Clear();
   BgViewportLayer.Visibility = Visibility.Collapsed;
  }
  _tiles.ResetPumpFailures();
  // Reapplied because leaving viewport mode changes the scaling choice.
  ApplyBitmapScaling();
 }
 /// <summary>位图对应的逻辑像素尺寸；视口模式下为整页虚拟尺寸。</summary>
 public void GetSourceSize(BitmapSource source, out int width, out int height)
 {
  // In viewport mode BgImage holds the low-resolution base, so callers get the virtual page size
  // instead of the bitmap's own size.
  if (ViewportMode && _vpFullW > 0 && _vpFullH > 0)
  {
   width = _vpFullW;
   height = _vpFullH;
   return;
  }
  width = source.PixelWidth;
  height = source.PixelHeight;
 }
 // 当前可见区域在画布坐标中的矩形；取不到时按缩放估一个左上角区域。
 private Rect GetVisibleCanvasRect(double canvasW, double canvasH)
 {
  var canvasRect = new Rect(0, 0, canvasW, canvasH);
  try
  {
   double viewW = ViewportScroll!.ViewportWidth;
   double viewH = ViewportScroll.ViewportHeight;
   if (viewW > 0 && viewH > 0 && PageGrid!.IsVisible)
   {
    // The scroll viewer's viewport is mapped into PageGrid coordinates and clipped to the canvas.
    Rect visible = ViewportScroll.TransformToDescendant(PageGrid).TransformBounds(new Rect(0, 0, viewW, viewH));
    visible.Intersect(canvasRect);
    if (!visible.IsEmpty && visible.Width > 0 && visible.Height > 0) return visible;
   }
  }
  catch (InvalidOperationException)
  {
  }
  // Fallback estimate: 2000×1200 device-independent units divided by zoom; example: zoom 2 gives
  // up to 1000×600 canvas units from the top-left.
  double scale = CanvasScale is not null ? Math.Max(0.01, CanvasScale.ScaleX) : 1.0;
  return new Rect(0, 0, Math.Min(canvasW, 2000 / scale), Math.Min(canvasH, 1200 / scale));
 }
 // 视口模式下当前可见区域是否已被瓦片或 patch 覆盖。
 private bool IsPatchCoveringView()
 {
  if (!ViewportMode) return false;
  double canvasW = CanvasBorder!.Width;
  double canvasH = CanvasBorder.Height;
  if (!(canvasW > 0) || !(canvasH > 0)) return false;
  if (!TryGetCurrentCanvasPixelSize(out int fullW, out int fullH)) return false;
  // Tile mode asks the cache about coverage at the current full pixel size; patch mode compares
  // rectangles.
  if (_tileMode)
   return _tiles.IsViewportCovered(CurrentPage, fullW, fullH, fullW / canvasW, fullH / canvasH, GetVisibleCanvasRect(canvasW, canvasH));
  if (_vpPatchCanvasRect.IsEmpty) return false;
  Rect covered = _vpPatchCanvasRect;
  // The small inflation absorbs floating-point rounding between the patch rect and the visible
  // rect.
  covered.Inflate(0.01, 0.01);
  return covered.Contains(GetVisibleCanvasRect(canvasW, canvasH));
 }
 // 区间超过 maxLength 时，以 center 为中心截取并限制在 [0, limit] 内。
 private static void FitSpan(ref int start, ref int end, int maxLength, double center, int limit)
 {
  // Example: start 100, end 15000, max 12000, center 7000, limit 20000 → new start 1000 (not over
  // 8000), span 1000–13000.
  if (end - start <= maxLength) return;
  int newStart = (int)Math.Round(center - maxLength / 2.0);
  newStart = Math.Max(0, Math.Min(newStart, limit - maxLength));
  start = newStart;
  end = newStart + maxLength;
 }
 private static int RoundUpToQuantum(int value, int quantum)
 {
  // Example: 300 with quantum 128 → 384; negative values count as 0.
  if (quantum > 1) return (Math.Max(0, value) + quantum - 1) / quantum * quantum;
  return Math.Max(0, value);
 }
 private static int RoundDownToQuantum(int value, int quantum)
 {
  // Example: 300 with quantum 128 → 256.
  if (quantum > 1) return Math.Max(0, value) / quantum * quantum;
  return Math.Max(0, value);
 }
 // 确保视口模式的整页低分辨率底图已就绪。
 private bool EnsureViewportBase(int page, int fullW, int fullH, bool force)
 {
  // Example: full 20000×15000 → scale 0.064 → base 1280×960; smaller pages are never upscaled.
  double baseScale = Math.Min(1.0, (double)VpBaseMaxEdge / Math.Max(fullW, fullH));
  int baseW = Math.Max(1, (int)Math.Round(fullW * baseScale));
  int baseH = Math.Max(1, (int)Math.Round(fullH * baseScale));
  // The base is re-rendered when forced, entering viewport mode, missing, for another page, or
  // more than 1 px off the wanted size.
  bool needsRender = force || !ViewportMode || !(BgImage!.Source is BitmapSource) || _vpBaseForPage != page
   || Math.Abs(_vpBasePxW - baseW) > 1 || Math.Abs(_vpBasePxH - baseH) > 1;
  if (!needsRender) return true;
  double pageWidthPt = PdfMgr!.GetPageSizePt(page).Item1;
  float baseDpi = (float)DpiCalculator.ComputeEdgeDpi(baseW, pageWidthPt);
  BitmapSource? rendered = PdfNativeApi.RenderPageToBitmap(PdfMgr.DocHandle, page, baseDpi, false, PdfMgr.GetCleanPageHandle(page));
  // On failure the base counts as ready only when not forced and an older base of the same page is
  // still shown.
  if (rendered is null) return !force && _vpBaseForPage == page;
  var previous = BgImage!.Source as BitmapSource;
  long retiredArea = previous is not null ? (long)previous.PixelWidth * previous.PixelHeight : 0;
  BgImage.Source = null;
  BgImage.Source = rendered;
  _vpBaseForPage = page;
  _vpBasePxW = baseW;
  _vpBasePxH = baseH;
  RequestMemoryReclaim(retiredArea);
  return true;
 }
 /// <summary>
 /// 视口模式渲染：先备好低分辨率底图，再优先用瓦片覆盖可见区域，否则渲染一张视口 patch。
 /// </summary>
 public bool RenderViewport(int page, int fullW, int fullH, bool force, bool allowSyncFill = true)
 {
  if (PdfMgr is null || !PdfMgr.IsLoaded || page < 0) return false;
  double canvasW = CanvasBorder!.Width;
  double canvasH = CanvasBorder.Height;
  if (!(canvasW > 0) || !(canvasH > 0) || double.IsNaN(canvasW) || double.IsNaN(canvasH)) return false;
  if (fullW < 1 || fullH < 1) return false;
  // Factors that turn canvas units into full virtual pixels.
  double scaleX = fullW / canvasW;
  double scaleY = fullH / canvasH;
  Rect visible = GetVisibleCanvasRect(canvasW, canvasH);
  // Fast path: skip when the existing patch still covers the visible area and the virtual width
  // changed by under 3%.
  if (ViewportMode && !_tileMode && !force && _vpFullW > 0 && !_vpPatchCanvasRect.IsEmpty)
  {
   double sizeRatio = (double)fullW / _vpFullW;
   Rect covered = _vpPatchCanvasRect;
   covered.Inflate(0.01, 0.01);
   if (sizeRatio > 0.97 && sizeRatio < 1.03 && covered.Contains(visible)) return true;
  }
  // Forcing closes the page's tiles, so stale tiles are not reused.
  if (force) _tiles.ClosePage(page);
  bool baseReady = EnsureViewportBase(page, fullW, fullH, force);
  // Tiles are tried first and need a ready base; false from UpdateViewport drops through to the
  // patch route.
  if (baseReady && _tiles.UpdateViewport(page, fullW, fullH, scaleX, scaleY, GetDeviceScaleForPdf(), visible, allowSyncFill))
  {
   // Coming from the patch route, the patch layer is cleared and hidden so it does not cover the
   // tiles.
   if (!_tileMode && BgViewportLayer is not null)
   {
    BgViewportLayer.Clear();
    BgViewportLayer.Visibility = Visibility.Collapsed;
   }
   _tileMode = true;
   _vpPatchCanvasRect = Rect.Empty;
   if (_vpPatchBmp is not null)
   {
    long patchArea = (long)_vpPatchBmp.PixelWidth * _vpPatchBmp.PixelHeight;
    _vpPatchBmp = null;
    RequestMemoryReclaim(patchArea);
   }
   bool entering = !ViewportMode;
   _vpFullW = fullW;
   _vpFullH = fullH;
   ViewportMode = true;
   // Scaling is updated only on entry, since later tile updates do not change the mode.
   if (entering) ApplyBitmapScaling();
   PixelWidth = (BgImage!.Source as BitmapSource)?.PixelWidth ?? 0;
   LastCanvasW = canvasW;
   LastCanvasH = canvasH;
   Dpi = (int)Math.Round(DpiCalculator.ComputeEdgeDpi(fullW, PdfMgr.GetPageSizePt(page).Item1));
   return true;
  }
  // The tile route declined; tiles are still pumped, and this render falls back to a single patch.
  _tiles.Pump();
  _tileMode = false;
  // 可见区域四周各留 VpMarginRatio 的余量。
  double marginX = visible.Width * scaleX * VpMarginRatio;
  double marginY = visible.Height * scaleY * VpMarginRatio;
  int left = (int)Math.Max(0, Math.Floor(visible.Left * scaleX - marginX));
  int top = (int)Math.Max(0, Math.Floor(visible.Top * scaleY - marginY));
  int right = (int)Math.Min((double)fullW, Math.Ceiling(visible.Right * scaleX + marginX));
  int bottom = (int)Math.Min((double)fullH, Math.Ceiling(visible.Bottom * scaleY + marginY));
  double centerX = (visible.Left + visible.Right) / 2 * scaleX;
  double centerY = (visible.Top + visible.Bottom) / 2 * scaleY;
  // Each axis is first cut to the per-edge cap around the visible center.
  FitSpan(ref left, ref right, VpMaxPatchEdge, centerX, fullW);
  FitSpan(ref top, ref bottom, VpMaxPatchEdge, centerY, fullH);
  long spanArea = (long)(right - left) * (bottom - top);
  // Example: 12000×12000 = 144,000,000 > 20,000,000 → shrink √(20M/144M) ≈ 0.3727 → about
  // 4472×4472.
  if (spanArea > VpMaxPatchPixels)
  {
   double shrink = Math.Sqrt((double)VpMaxPatchPixels / spanArea);
   FitSpan(ref left, ref right, Math.Max(1, (int)((right - left) * shrink)), centerX, fullW);
   FitSpan(ref top, ref bottom, Math.Max(1, (int)((bottom - top) * shrink)), centerY, fullH);
  }
  if (right <= left || bottom <= top) return false;
  double pageWidthPt = PdfMgr.GetPageSizePt(page).Item1;
  // patch 尺寸按 VpRegionQuantum 对齐，便于复用同尺寸的位图。
  int patchW = RoundUpToQuantum(right - left, VpRegionQuantum);
  int patchH = RoundUpToQuantum(bottom - top, VpRegionQuantum);
  if (patchW > VpMaxPatchEdge) patchW = RoundDownToQuantum(VpMaxPatchEdge, VpRegionQuantum);
  if (patchH > VpMaxPatchEdge) patchH = RoundDownToQuantum(VpMaxPatchEdge, VpRegionQuantum);
  long patchPixels = (long)patchW * patchH;
  // Example: 4480×4480 = 20,070,400 > 20,000,000 → shrink ≈ 0.99825 → 4472 → rounded down to 4352
  // per edge.
  if (patchPixels > VpMaxPatchPixels)
  {
   double shrink = Math.Sqrt((double)VpMaxPatchPixels / patchPixels);
   patchW = Math.Max(VpRegionQuantum, RoundDownToQuantum((int)(patchW * shrink), VpRegionQuantum));
   patchH = Math.Max(VpRegionQuantum, RoundDownToQuantum((int)(patchH * shrink), VpRegionQuantum));
  }
  if (patchW > fullW) patchW = fullW;
  if (patchH > fullH) patchH = fullH;
  if (patchW < 1 || patchH < 1) return false;
  // The origin is aligned down to the quantum, then clamped so the patch stays inside the page.
  int patchX = Math.Max(0, Math.Min(RoundDownToQuantum(left, VpRegionQuantum), fullW - patchW));
  int patchY = Math.Max(0, Math.Min(RoundDownToQuantum(top, VpRegionQuantum), fullH - patchH));
  var region = new Int32Rect(patchX, patchY, patchW, patchH);
  // The base is checked only after the geometry; without it no patch is drawn.
  if (!baseReady) return false;
  // A bitmap of the same size is reused; any other size replaces it, and the old area is reported
  // for reclaim.
  if (_vpPatchBmp is null || _vpPatchBmp.PixelWidth != patchW || _vpPatchBmp.PixelHeight != patchH)
  {
   long oldArea = _vpPatchBmp is not null ? (long)_vpPatchBmp.PixelWidth * _vpPatchBmp.PixelHeight : 0;
   if (oldArea > 0)
   {
    // The old visual is cleared before the bitmap is dropped, so the layer stops drawing it.
    BgViewportLayer!.Clear();
    _vpPatchBmp = null;
    _vpPatchCanvasRect = Rect.Empty;
   }
   _vpPatchBmp = new WriteableBitmap(patchW, patchH, 96, 96, PixelFormats.Bgr32, null);
   RequestMemoryReclaim(oldArea);
  }
  // On render failure the earlier patch rect and layer remain as they were.
  if (!PdfNativeApi.RenderPageViewportIntoBitmap(_vpPatchBmp, PdfMgr.DocHandle, page, fullW, fullH, region, true, PdfMgr.GetCleanPageHandle(page))) return false;
  WriteableBitmap patch = _vpPatchBmp;
  _vpFullW = fullW;
  _vpFullH = fullH;
  // The patch pixel rect divided by the scale factors gives its place on the canvas.
  _vpPatchCanvasRect = new Rect(patchX / scaleX, patchY / scaleY, patchW / scaleX, patchH / scaleY);
  var visual = new DrawingVisual();
  // Nearest-neighbour with aliased edges keeps patch pixels unsmoothed on top of the base.
  RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
  RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
  using (DrawingContext dc = visual.RenderOpen())
  {
   dc.DrawImage(patch, _vpPatchCanvasRect);
  }
  BgViewportLayer!.Clear();
  BgViewportLayer.AddVisual(visual);
  BgViewportLayer.Visibility = Visibility.Visible;
  ViewportMode = true;
  ApplyBitmapScaling();
  PixelWidth = (BgImage!.Source as BitmapSource)?.PixelWidth ?? 0;
  LastCanvasW = canvasW;
  LastCanvasH = canvasH;
  Dpi = (int)Math.Round(DpiCalculator.ComputeEdgeDpi(fullW, pageWidthPt));
  return true;
 }
 /// <summary>视口滚动：刷新瓦片；可见区域未被覆盖时安排重画。</summary>
 public void OnViewportScrolled(object sender, ScrollChangedEventArgs e)
 {
  if (!ViewportMode) return;
  // Events with no change in offset, extent or viewport are ignored.
  if (e.HorizontalChange == 0 && e.VerticalChange == 0 && e.ExtentWidthChange == 0
   && e.ExtentHeightChange == 0 && e.ViewportWidthChange == 0 && e.ViewportHeightChange == 0) return;
  ScheduleIdleRelease();
  if (_tileMode)
  {
   // In tile mode, tiles are refreshed at once; the coverage check then decides whether a
   // debounced rerender is still needed.
   _tiles.MarkScrolled();
   RefreshTiles();
  }
  if (IsPatchCoveringView()) return;
  ScheduleBgRerender();
 }
 /// <summary>瓦片模式下按当前视口更新瓦片（不同步填充）。</summary>
 public void RefreshTiles()
 {
  if (!ViewportMode || !_tileMode) return;
  if (!TryGetCurrentCanvasPixelSize(out int fullW, out int fullH)) return;
  // allowSyncFill false lets the tile cache update without filling tiles synchronously during
  // scrolling.
  RenderViewport(CurrentPage, fullW, fullH, false, false);
 }
 /// <summary>布局变化后：整页模式仅在有待办重画时立即重画；视口模式在未覆盖可见区域时重画。</summary>
 public void RefreshAfterLayout()
 {
  // Whether a debounced rerender was pending is captured before stopping the timer, since the
  // pending state is lost on Stop.
  bool rerenderPending = _bgRerenderTimer is not null && _bgRerenderTimer.IsEnabled;
  _bgRerenderTimer?.Stop();
  if (!ViewportMode)
  {
   // In full-page mode, a layout pass renders only if a rerender was already waiting.
   if (rerenderPending) RenderBackground(false);
   return;
  }
  // In viewport mode, rendering happens only when the visible area is no longer covered.
  if (IsPatchCoveringView()) return;
  RenderBackground(false);
 }
 #endregion
}
