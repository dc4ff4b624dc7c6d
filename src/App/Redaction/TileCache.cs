/*
 * Keeps a cache of fixed-size rendered bitmap tiles for one PDF page at one virtual pixel
 * resolution, called a level, and attaches the tiles covering the visible canvas rectangle to a
 * drawing layer. UpdateViewport, or PlanTiles called directly, maps the visible rectangle into
 * level pixels and records the visible tiles as desired. It queues missing tiles from the visible
 * range plus a prefetch margin, visible ones first and then nearest to the centre. Queued tiles
 * are rendered either at once in SyncFill or in time-budgeted slices driven by the WPF
 * CompositionTarget.Rendering event, which stays hooked only while work is queued. Tiles from an
 * earlier level of the same page stay as stale placeholders until no visible tile waits, a byte
 * budget evicts undesired tiles oldest first into a size-keyed bitmap pool, and a failed visible
 * render is turned by Pump into a full reset, with three in a row blocking UpdateViewport until
 * ResetPumpFailures or ClosePage.
 */
namespace App.Redaction;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia;
using Rendering;

internal sealed class TileCache {

    /// <summary>
    /// Tiles are squares of this many level pixels; tiles on the right and bottom edges are cropped
    /// to whatever remains of the level.
    /// </summary>
    public const int TileEdge = 256;
    /// <summary>
    /// A full tile at 4 bytes per pixel is 256*256*4 = 262,144 bytes; this constant feeds only the
    /// budget estimate, while real accounting uses each tile's cropped size.
    /// </summary>
    private const long TileBytes = TileEdge * TileEdge * 4L;
    /// <summary>
    /// TileBudget multiplies the working-set tile count by TileBytes and the slack, then clamps the
    /// product to this range; 35 tiles give about 10.9 MiB, which is raised to the 16 MiB floor.
    /// </summary>
    private const long TileBudgetMinBytes = 16L * 1024 * 1024;
    private const long TileBudgetMaxBytes = 64L * 1024 * 1024;
    private const double TileBudgetSlack = 1.25;
    /// <summary>
    /// Margin in level pixels added around the visible area when choosing prefetch tiles, so
    /// usually one extra ring of tiles.
    /// </summary>
    private const int PrefetchPx = 256;
    /// <summary>
    /// Per-frame render budgets used by GetSliceBudgetMs: the busy value applies within
    /// BusyWindowMs of the last MarkScrolled, the idle value otherwise.
    /// </summary>
    private const int SliceBusyMs = 8;
    private const int SliceIdleMs = 24;
    private const int SliceDirtyMs = 100;
    private const int BusyWindowMs = 150;
    /// <summary>
    /// RenderSlice checks the time and count limits only after its first tile, so each slice
    /// renders at least one tile even when the budget is already spent.
    /// </summary>
    private const int MaxTilesPerSlice = 64;
    /// <summary>
    /// Limits for SyncFill, which renders only required (visible) tiles before returning.
    /// </summary>
    private const int SyncBudgetMs = 60;
    private const int MaxSyncTiles = 64;
    private const double LevelHysteresis = 0.03;
    /// <summary>
    /// Cap on the total bytes held across every pool stack; PoolMaxPerSize separately caps the
    /// bitmaps kept for any one width and height.
    /// </summary>
    public const long PoolMaxBytes = 20L * 1024 * 1024;
    private const int PoolMaxPerSize = 96;

    /// <summary>
    /// A reusable pair of pixel buffer and visual that draws it; Bytes, Width and Height are fixed
    /// at creation so pooling and accounting do not reread the bitmap.
    /// </summary>
    private sealed class TileBitmap {
        public WriteableBitmap Bmp;
        public DrawingVisual Visual;
        public long Bytes;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Stamp holds the _stamp of the last plan whose working set included the tile and orders
    /// eviction; Stale marks tiles from an earlier level; Attached mirrors membership in _attached.
    /// </summary>
    private sealed class CachedTile {
        public long Key;
        public int Level;
        public long Bytes;
        public Rect Rect;
        public TileBitmap Surface;
        public long Stamp;
        public bool Stale;
        public bool Attached;
    }

    /// <summary>
    /// Dist is the squared distance in level pixels from the tile centre to the visible centre;
    /// only the ordering matters, so no square root is taken.
    /// </summary>
    private struct TileRequest {
        public int Tx;
        public int Ty;
        public bool Required;
        public double Dist;
    }

    /// <summary>
    /// Required requests sort before prefetch ones, then nearer before farther, so the queue head
    /// is required whenever any required request remains, which RenderSlice and PurgeStale rely on.
    /// </summary>
    private static readonly Comparison<TileRequest> ByPriority =
        delegate (TileRequest a, TileRequest b)
        {
            if (a.Required != b.Required)
            {
                return a.Required ? -1 : 1;
            }
            return a.Dist.CompareTo(b.Dist);
        };

    /// <summary>
    /// These factories are called on each use and may return null, so every caller checks the
    /// result.
    /// </summary>
    private readonly Func<PdfElementManager> _pdfMgr;
    private readonly Func<DrawingCanvas> _layer;
    /// <summary>
    /// Every rendered tile, of the current level and stale ones from the previous level, keyed by
    /// TileKey.
    /// </summary>
    private readonly Dictionary<long, CachedTile> _tiles = new Dictionary<long, CachedTile>();
    /// <summary>
    /// Keys whose render failed: PlanTiles skips them as prefetch but retries them once they become
    /// visible; BeginLevel and ClosePage clear the set.
    /// </summary>
    private readonly HashSet<long> _failed = new HashSet<long>();
    /// <summary>
    /// Spare bitmaps keyed by PoolKey, so a bitmap is reused only for a tile of exactly the same
    /// size.
    /// </summary>
    private readonly Dictionary<long, Stack<TileBitmap>> _pool =
        new Dictionary<long, Stack<TileBitmap>>();
    /// <summary>
    /// Keys of current-level tiles inside the visible range, rebuilt on each PlanTiles; EvictTile
    /// and ClearTiles also remove from it.
    /// </summary>
    private readonly HashSet<long> _desired = new HashSet<long>();
    /// <summary>
    /// Keys whose visuals are currently added to the layer.
    /// </summary>
    private readonly HashSet<long> _attached = new HashSet<long>();
    /// <summary>
    /// Render queue consumed from index _head instead of removing from the front; entries before
    /// _head are done or skipped.
    /// </summary>
    private readonly List<TileRequest> _pending = new List<TileRequest>();
    /// <summary>
    /// The Rendering event can fire more than once with the same rendering time; OnRendering
    /// compares against this value to act once per frame.
    /// </summary>
    private TimeSpan _lastRenderingTime = TimeSpan.MinValue;

    /// <summary>
    /// -1 means no page; _levelId grows with each BeginLevel and ClosePage so keys of older levels
    /// never match the current one.
    /// </summary>
    private int _page = -1;
    private int _levelId;
    private int _levelW;
    private int _levelH;
    private double _canvasW;
    private double _canvasH;
    /// <summary>
    /// Level pixels per canvas unit on each axis; a level 3000 wide over a 600-unit canvas gives 5.
    /// </summary>
    private double _kx;
    private double _ky;
    /// <summary>
    /// Draw scale used by TileRect to snap tile edges to device pixels.
    /// </summary>
    private double _ds;
    /// <summary>
    /// Sum of Bytes of all tiles in _tiles, stale ones included.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Bumped each time PlanTiles requeues a new range; tiles in that plan's working set receive
    /// the new value.
    /// </summary>
    private long _stamp;
    private int _staleCount;
    private long _poolBytes;
    private int _poolHits;
    private int _poolMisses;
    private int _head;
    /// <summary>
    /// The last planned visible (r) and prefetch (p) tile ranges; an unchanged pair lets PlanTiles
    /// skip requeueing.
    /// </summary>
    private bool _rangeValid;
    private int _workingSetTiles;
    private int _rx0;
    private int _rx1;
    private int _ry0;
    private int _ry1;
    private int _px0;
    private int _px1;
    private int _py0;
    private int _py1;
    /// <summary>
    /// _hooked prevents subscribing twice; _stopped, set by Shutdown and never cleared here, blocks
    /// any later hook.
    /// </summary>
    private bool _hooked;
    private bool _stopped;
    private bool _hasScrolled;
    private int _lastScrollTick;
    /// <summary>
    /// _syncFailed reports the last SyncFill; _pumpFailed is raised on a render failure and
    /// consumed by Pump, which counts consecutive failures in the streak.
    /// </summary>
    private bool _syncFailed;
    private bool _pumpFailed;
    private int _pumpFailStreak;
    private const int PumpFailStreakLimit = 3;
    /// <summary>
    /// Timing statistics reported through GetStats; Reset leaves them untouched.
    /// </summary>
    private int _tileCount;
    private double _tileMsAvg;
    private double _tileMsMax;
    private bool _tileLastDirty;

    public TileCache(Func<PdfElementManager> pdfMgr, Func<DrawingCanvas> layer)
    {
        _pdfMgr = pdfMgr;
        _layer = layer;
    }

    public int Page => _page;
    public bool HasLevel => _levelId > 0 && _levelW > 0 && _levelH > 0 && _page >= 0;
    public bool HasPending => _head < _pending.Count;

    /// <summary>
    /// Reuse test for the current level: same page, canvas size within half a unit, and requested
    /// pixel size within 3% of the level; a level 2000 wide matches a request of 2050 (1.025) but
    /// not 2080 (1.04).
    /// </summary>
    public bool MatchesLevel(int page, int imgW, int imgH, double canvasW, double canvasH)
    {
        if (!HasLevel || page != _page)
        {
            return false;
        }
        if (Math.Abs(canvasW - _canvasW) > 0.5 || Math.Abs(canvasH - _canvasH) > 0.5)
        {
            return false;
        }
        double kx = (double)imgW / _levelW;
        double ky = (double)imgH / _levelH;
        return kx > 0.97 && kx < 1.03 && ky > 0.97 && ky < 1.03;
    }

    /// <summary>
    /// With purgeOld every tile is dropped; otherwise existing tiles are kept as stale
    /// placeholders, and the level id is bumped so new keys never collide with theirs.
    /// </summary>
    public void BeginLevel(int page, int imgW, int imgH, double canvasW, double canvasH, double drawScale, bool purgeOld)
    {
        if (purgeOld)
        {
            ClearTiles();
        }
        else
        {
            MarkStale();
        }
        _levelId++;
        _page = page;
        _levelW = imgW;
        _levelH = imgH;
        _canvasW = canvasW;
        _canvasH = canvasH;
        _kx = (double)imgW / canvasW;
        _ky = (double)imgH / canvasH;
        // A non-positive draw scale falls back to 1.
        _ds = drawScale > 0 ? drawScale : 1;
        // A new level starts with no queue, no failures and no desired set; clearing _rangeValid
        // forces the next PlanTiles to requeue.
        _failed.Clear();
        _pending.Clear();
        _head = 0;
        _rangeValid = false;
        _desired.Clear();
        if (TraceLog.Enabled)
        {
            TraceLog.Log("BeginLevel: page=" + page + " virtual=" + imgW + "x" + imgH
                + " (" + ((long)imgW * imgH / 1e6).ToString("F1") + "MP) canvas="
                + canvasW.ToString("F0") + "x" + canvasH.ToString("F0")
                + " ds=" + _ds.ToString("F2") + " purgeOld=" + purgeOld
                + " staleKept=" + _staleCount + "  " + TraceLog.DescribeMemory());
        }
    }

    /// <summary>
    /// Records when scrolling happened so GetSliceBudgetMs can choose the shorter busy slice for
    /// the next BusyWindowMs.
    /// </summary>
    public void MarkScrolled()
    {
        _hasScrolled = true;
        _lastScrollTick = Environment.TickCount;
    }

    /// <summary>
    /// Returns false without work when the layer or document is missing, when a scale is not
    /// positive (the negated comparisons also reject NaN), when the viewport is empty, or while a
    /// failure awaits Pump or the streak limit is reached.
    /// </summary>
    public bool UpdateViewport(int page, int pvW, int pvH, double scaleX, double scaleY,
        double drawScale, Rect visible, bool fillSync)
    {
        DrawingCanvas layer = _layer();
        PdfElementManager pdf = _pdfMgr();
        if (layer == null || pdf == null || !pdf.IsLoaded || pdf.DocHandle == IntPtr.Zero)
        {
            return false;
        }
        if (!(scaleX > 0) || !(scaleY > 0) || !(drawScale > 0))
        {
            return false;
        }
        if (pvW < 1 || pvH < 1)
        {
            return false;
        }
        if (_pumpFailed)
        {
            return false;
        }
        if (_pumpFailStreak >= PumpFailStreakLimit)
        {
            return false;
        }
        // Canvas size is pixel size divided by scale: 3000 pixels at scale 5 give 600 canvas
        // units.
        double canvasW = (double)pvW / scaleX;
        double canvasH = (double)pvH / scaleY;
        if (!(canvasW > 0) || !(canvasH > 0))
        {
            return false;
        }
        if (!MatchesLevel(page, pvW, pvH, canvasW, canvasH))
        {
            // Switching pages purges old tiles; a new resolution on the same page keeps them as
            // stale placeholders.
            bool purgeOld = _page >= 0 && _page != page;
            BeginLevel(page, pvW, pvH, canvasW, canvasH, drawScale, purgeOld);
        }
        else if (Math.Abs(drawScale - _ds) > 1e-6)
        {
            // A draw-scale change alone keeps the level; only tiles rendered afterwards use the
            // new value in TileRect.
            _ds = drawScale;
        }

        // SyncFill calls PlanTiles again, but that second call sees an unchanged range and only
        // resyncs attachment.
        PlanTiles(visible);
        if (fillSync)
        {
            SyncFill(visible);
        }
        // A failure during SyncFill is reported as false here; Pump later turns it into a reset.
        if (_pumpFailed)
        {
            return false;
        }
        if (HasPending)
        {
            HookRendering();
        }
        else
        {
            UnhookRendering();
        }
        return true;
    }

    /// <summary>
    /// True only when every tile in the visible range exists for the current level; stale tiles
    /// from an earlier level do not count.
    /// </summary>
    public bool IsViewportCovered(int page, int pvW, int pvH, double scaleX, double scaleY, Rect visible)
    {
        if (!HasLevel || _page != page)
        {
            return false;
        }
        if (!(scaleX > 0) || !(scaleY > 0))
        {
            return false;
        }
        if (visible.IsEmpty || !(visible.Width > 0) || !(visible.Height > 0))
        {
            return false;
        }
        if (!MatchesLevel(page, pvW, pvH, pvW / scaleX, pvH / scaleY))
        {
            return false;
        }
        int tilesX = (_levelW + TileEdge - 1) / TileEdge;
        int tilesY = (_levelH + TileEdge - 1) / TileEdge;
        if (tilesX < 1 || tilesY < 1)
        {
            return false;
        }
        int tx0 = Clamp(Fx(visible.Left * _kx) / TileEdge, tilesX);
        int ty0 = Clamp(Fx(visible.Top * _ky) / TileEdge, tilesY);
        // Subtracting 1 keeps an edge exactly on a tile boundary from pulling in the next tile:
        // Right*kx = 512 gives 511/256 = tile 1.
        int tx1 = Clamp(Fx(visible.Right * _kx - 1) / TileEdge, tilesX);
        int ty1 = Clamp(Fx(visible.Bottom * _ky - 1) / TileEdge, tilesY);
        for (int ty = ty0; ty <= ty1; ty++)
        {
            for (int tx = tx0; tx <= tx1; tx++)
            {
                if (!_tiles.ContainsKey(TileKey(_levelId, tx, ty)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Acts only for the current page; failure state is cleared even when nothing is cached.
    /// </summary>
    public void ClosePage(int page)
    {
        if (_page != page)
        {
            return;
        }
        _pumpFailed = false;
        _pumpFailStreak = 0;
        _failed.Clear();
        if (_tiles.Count == 0 && !HasPending)
        {
            return;
        }
        // The byte total is captured before ClearTiles zeroes it, so ReclaimMemory gets the amount
        // just released.
        long budget = _bytes;
        ClearTiles();
        _levelId++;
        _page = -1;
        _levelW = 0;
        _levelH = 0;
        _rangeValid = false;
        _pending.Clear();
        _head = 0;
        ReclaimMemory(budget);
    }


    public void ResetPumpFailures()
    {
        _pumpFailStreak = 0;
        ResetAndReclaim();
    }

    /// <summary>
    /// The budget is read before Reset zeroes both counters, covering tiles and pooled bitmaps.
    /// </summary>
    private void ResetAndReclaim()
    {
        long budget = _bytes + _poolBytes;
        Reset();
        ReclaimMemory(budget);
    }

    /// <summary>
    /// Consumes the failure flag: a failure bumps the streak and resets the whole cache including
    /// the pool; otherwise every tile is detached and the hook removed while tiles stay cached, so
    /// a later UpdateViewport is needed to show them again.
    /// </summary>
    public void Pump()
    {
        bool failed = _pumpFailed;
        _pumpFailed = false;
        if (failed)
        {
            _pumpFailStreak++;
            ResetAndReclaim();
            return;
        }
        DetachAll();
    }

    private void DetachAll()
    {
        UnhookRendering();
        DrawingCanvas layer = _layer();
        if (layer == null)
        {
            return;
        }
        if (_attached.Count > 0)
        {
            // Iterates a copy because Detach removes keys from _attached; keys with no cached tile
            // are simply dropped.
            foreach (long key in new List<long>(_attached))
            {
                CachedTile tile;
                if (_tiles.TryGetValue(key, out tile))
                {
                    Detach(layer, tile);
                }
                else
                {
                    _attached.Remove(key);
                }
            }
        }
        UpdateLayerVisibility(layer);
    }

    public void CancelPendingWork()
    {
        this.ClearPending();
    }

    public void GetStats(
        out int tileCount,
        out int attachedCount,
        out int desiredCount,
        out int pendingCount,
        out long tileBytes,
        out long budgetBytes,
        out int renderedTiles,
        out double avgTileMs,
        out double maxTileMs,
        out bool lastTileDirty,
        out int poolFreeCount,
        out long poolBytes,
        out int poolHits,
        out int poolMisses)
    {
        tileCount = _tiles.Count;
        attachedCount = _attached.Count;
        desiredCount = _desired.Count;
        // Pending counts only requests after _head.
        pendingCount = _pending.Count - _head;
        tileBytes = _bytes;
        budgetBytes = TileBudget();
        renderedTiles = _tileCount;
        avgTileMs = _tileMsAvg;
        maxTileMs = _tileMsMax;
        lastTileDirty = _tileLastDirty;
        int poolFree = 0;
        foreach (KeyValuePair<long, Stack<TileBitmap>> kv in _pool)
        {
            poolFree = poolFree + kv.Value.Count;
        }
        poolFreeCount = poolFree;
        poolBytes = _poolBytes;
        poolHits = _poolHits;
        poolMisses = _poolMisses;
    }

    /// <summary>
    /// Visible Left 10, Right 110 with kx 5 give level x 50 to 551, tiles 0..2; the prefetch range
    /// extends to x 807, tiles 0..3 when the level is at least that wide.
    /// </summary>
    public void PlanTiles(Rect visible)
    {
        if (!HasLevel || visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0)
        {
            return;
        }
        int x0 = (int)Math.Max(0, Fx(visible.Left * _kx));
        int y0 = (int)Math.Max(0, Fx(visible.Top * _ky));
        int x1 = (int)Math.Min(_levelW, Fx(visible.Right * _kx) + 1);
        int y1 = (int)Math.Min(_levelH, Fx(visible.Bottom * _ky) + 1);
        if (x1 <= x0 || y1 <= y0)
        {
            return;
        }
        int tilesX = (_levelW + TileEdge - 1) / TileEdge;
        int tilesY = (_levelH + TileEdge - 1) / TileEdge;
        int tx0 = Clamp(x0 / TileEdge, tilesX);
        int tx1 = Clamp((x1 - 1) / TileEdge, tilesX);
        int ty0 = Clamp(y0 / TileEdge, tilesY);
        int ty1 = Clamp((y1 - 1) / TileEdge, tilesY);

        int px0 = Clamp(Math.Max(0, x0 - PrefetchPx) / TileEdge, tilesX);
        int px1 = Clamp((Math.Min(_levelW, x1 + PrefetchPx) - 1) / TileEdge, tilesX);
        int py0 = Clamp(Math.Max(0, y0 - PrefetchPx) / TileEdge, tilesY);
        int py1 = Clamp((Math.Min(_levelH, y1 + PrefetchPx) - 1) / TileEdge, tilesY);

        // The desired set is rebuilt on every call, even when the range is unchanged.
        _desired.Clear();
        for (int ty = ty0; ty <= ty1; ty++)
        {
            for (int tx = tx0; tx <= tx1; tx++)
            {
                _desired.Add(TileKey(_levelId, tx, ty));
            }
        }

        // same range as before: only re-sync what is attached.
        if (_rangeValid && tx0 == _rx0 && tx1 == _rx1 && ty0 == _ry0 && ty1 == _ry1
            && px0 == _px0 && px1 == _px1 && py0 == _py0 && py1 == _py1)
        {
            SyncAttachment();
            if (HasPending)
            {
                HookRendering();
            }
            return;
        }

        _rangeValid = true;
        _rx0 = tx0; _rx1 = tx1; _ry0 = ty0; _ry1 = ty1;
        _px0 = px0; _px1 = px1; _py0 = py0; _py1 = py1;
        // The working-set size drives TileBudget.
        _workingSetTiles = (px1 - px0 + 1) * (py1 - py0 + 1);

        // Tiles in the new prefetch range receive this stamp; tiles outside keep older stamps and
        // become eviction candidates.
        _stamp++;
        _pending.Clear();
        _head = 0;
        double centerX = (x0 + x1) / 2.0;
        double centerY = (y0 + y1) / 2.0;
        for (int ty = py0; ty <= py1; ty++)
        {
            for (int tx = px0; tx <= px1; tx++)
            {
                long key = TileKey(_levelId, tx, ty);
                CachedTile t;
                if (_tiles.TryGetValue(key, out t))
                {
                    // Already cached: only refresh its stamp so EnforceBudget keeps it.
                    t.Stamp = _stamp;
                    continue;
                }
                bool required = tx >= tx0 && tx <= tx1 && ty >= ty0 && ty <= ty1;
                // A failed key is retried only when it is visible; as prefetch it stays skipped.
                if (_failed.Contains(key))
                {
                    if (!required)
                    {
                        continue;
                    }
                    _failed.Remove(key);
                }
                // Tile (1,0) has its centre at (384,128); with a visible centre of (300.5,128),
                // Dist is 83.5² = 6972.25.
                double dx = tx * TileEdge + TileEdge / 2.0 - centerX;
                double dy = ty * TileEdge + TileEdge / 2.0 - centerY;
                _pending.Add(new TileRequest {
                    Tx = tx,
                    Ty = ty,
                    Required = required,
                    Dist = dx * dx + dy * dy
                });
            }
        }
        _pending.Sort(ByPriority);
        if (TraceLog.Enabled && _pending.Count > 0)
        {
            int vis = 0;
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Required)
                {
                    vis++;
                }
            }
            TraceLog.Log("update: queued " + _pending.Count + " (visible " + vis + ", prefetch "
                + (_pending.Count - vis) + "), visible px "
                + x0 + "," + y0 + "-" + x1 + "," + y1 + ", " + DebugStats);
        }

        // Attachment runs before eviction, and EnforceBudget never evicts desired tiles, so the
        // visible set survives the budget check.
        SyncAttachment();
        EnforceBudget();
        // Stale placeholders are purged only when no visible tile heads the queue.
        PurgeStale();
        if (HasPending)
        {
            HookRendering();
        }
        else
        {
            UnhookRendering();
        }
    }

    /// <summary>
    /// Renders only required tiles, up to SyncBudgetMs and MaxSyncTiles, leaving prefetch to frame
    /// slices; returns false when a visible tile or the page itself failed to render.
    /// </summary>
    public bool SyncFill(Rect visible)
    {
        PlanTiles(visible);
        _syncFailed = false;
        long swStart = Stopwatch.GetTimestamp();
        RenderSlice(SyncBudgetMs, MaxSyncTiles, true);
        SyncAttachment();
        if (HasPending)
        {
            HookRendering();
        }
        else
        {
            UnhookRendering();
        }
        if (TraceLog.Enabled)
        {
            long syncTicks = Stopwatch.GetTimestamp() - swStart;
            TraceLog.Log("sync fill of visible tiles: " + (syncTicks * 1000 / Stopwatch.Frequency)
                + "ms, ok=" + !_syncFailed + ", prefetch left=" + (_pending.Count - _head)
                + "  " + TraceLog.DescribeMemory());
        }
        if (_syncFailed)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// No-op after Shutdown or when already subscribed, so the handler is never added twice.
    /// </summary>
    private void HookRendering()
    {
        if (_stopped)
        {
            return;
        }
        if (_hooked)
        {
            return;
        }
        _hooked = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void UnhookRendering()
    {
        if (!_hooked)
        {
            return;
        }
        _hooked = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Skips repeated events for the same frame and frames where PageRenderer reports a busy batch,
    /// then renders one slice, attaches results and unhooks once the queue is empty.
    /// </summary>
    private void OnRendering(object sender, EventArgs e)
    {
        if (e is RenderingEventArgs r)
        {
            if (r.RenderingTime == _lastRenderingTime)
            {
                return;
            }
            _lastRenderingTime = r.RenderingTime;
        }
        if (PageRenderer.IsBatchBusy())
        {
            return;
        }
        int budgetMs = GetSliceBudgetMs();
        RenderSlice(budgetMs, MaxTilesPerSlice, false);
        SyncAttachment();
        if (!HasPending)
        {
            UnhookRendering();
        }
    }

    /// <summary>
    /// A dirty page gets a 100 ms slice, recent scrolling gets SliceBusyMs, otherwise SliceIdleMs.
    /// </summary>
    private int GetSliceBudgetMs()
    {
        PdfElementManager pdf = _pdfMgr();
        if (pdf != null && _page >= 0 && pdf.IsPageDirty(_page))
        {
            return 100;
        }
        if (_hasScrolled && Environment.TickCount - _lastScrollTick < BusyWindowMs)
        {
            return SliceBusyMs;
        }
        return SliceIdleMs;
    }

    /// <summary>
    /// Without a document or level the queue is dropped; in requiredOnly mode nothing happens when
    /// a prefetch request already heads the queue.
    /// </summary>
    private void RenderSlice(int budgetMs, int maxTiles, bool requiredOnly)
    {
        PdfElementManager pdf = _pdfMgr();
        if (pdf == null || !pdf.IsLoaded || !HasLevel)
        {
            _pending.Clear();
            _head = 0;
            return;
        }
        if (!HasPending)
        {
            return;
        }
        if (requiredOnly && !_pending[_head].Required)
        {
            return;
        }
        // A clean page handle from the manager is preferred; otherwise the page is loaded here and
        // closed in the finally block.
        IntPtr src = pdf.GetCleanPageHandle(_page);
        bool temp = false;
        if (src == IntPtr.Zero)
        {
            src = PdfNativeApi.FPDF_LoadPage(pdf.DocHandle, _page);
            if (src == IntPtr.Zero)
            {
                // Both flags are raised so SyncFill reports failure and Pump resets.
                _syncFailed = true;
                // vanished page / damaged doc: queued tiles can never render now.
                _pumpFailed = true;
                _pending.Clear();
                _head = 0;
                UnhookRendering();
                return;
            }
            temp = true;
        }
        Stopwatch sw = Stopwatch.StartNew();
        int tiles = 0;
        // The render scope is disposed in the finally block even if a tile render throws.
        IDisposable scope = PdfNativeApi.BeginThinLineRender(src, _levelW, _levelH, pdf.DocHandle, _page);
        try
        {
            while (_head < _pending.Count)
            {
                TileRequest req = _pending[_head];
                if (requiredOnly && !req.Required)
                {
                    break;
                }
                if (tiles > 0 && (tiles >= maxTiles || sw.ElapsedMilliseconds >= budgetMs))
                {
                    break;
                }
                // The head advances before rendering, so a failing request is not retried by this
                // loop.
                _head++;
                long key = TileKey(_levelId, req.Tx, req.Ty);
                // Already rendered by an earlier slice: skipped without counting against the
                // limits.
                if (_tiles.ContainsKey(key))
                {
                    continue;
                }
                if (!RenderTile(pdf, src, req.Tx, req.Ty, key, temp))
                {
                    // A failed prefetch tile is recorded and the loop moves on; a failed visible
                    // tile stops the slice and raises the failure flags.
                    _failed.Add(key);
                    if (req.Required)
                    {
                        _syncFailed = true;
                        _pumpFailed = true;
                        break;
                    }
                    continue;
                }
                tiles++;
            }
        }
        finally
        {
            scope?.Dispose();
            if (temp)
            {
                PdfNativeApi.FPDF_ClosePage(src);
            }
        }
        // Each slice ends by enforcing the byte budget and purging stale tiles if no visible tile
        // still waits.
        EnforceBudget();
        PurgeStale();
        if (tiles > 0 && TraceLog.Enabled)
        {
            long ms = sw.ElapsedMilliseconds;
            TraceLog.Log("slice: " + tiles + " tiles in " + ms + "ms (" + ((double)ms / tiles).ToString("F1")
                + "ms/tile, budget " + budgetMs + "ms/" + maxTiles + " tiles"
                + (temp ? ", temp LoadPage" : "") + "), pending " + (_pending.Count - _head) + ", " + DebugStats + TraceLog.DescribeMemoryThrottled());
        }
    }

    /// <summary>
    /// Edge tiles are cropped: a level 1000 wide gives tile 3 x0 = 768 and width 232; a bitmap of
    /// exactly that size is taken from the pool or allocated as Bgr32.
    /// </summary>
    private bool RenderTile(PdfElementManager pdf, IntPtr src, int tx, int ty, long key, bool temp)
    {
        DrawingCanvas layer = _layer();
        if (layer == null)
        {
            return false;
        }
        int x0 = tx * TileEdge;
        int y0 = ty * TileEdge;
        int w = Math.Min(TileEdge, _levelW - x0);
        int h = Math.Min(TileEdge, _levelH - y0);
        if (w < 1 || h < 1)
        {
            return false;
        }

        TileBitmap car = TakeFromPool(w, h);
        if (car == null)
        {
            car = new TileBitmap {
                Bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null),
                Visual = new DrawingVisual(),
                Bytes = (long)w * h * 4,
                Width = w,
                Height = h
            };
        }

        Stopwatch sw = Stopwatch.StartNew();
        bool ok = PdfNativeApi.RenderPageViewportIntoBitmap(car.Bmp, pdf.DocHandle, _page, _levelW,
            _levelH, new Int32Rect(x0, y0, w, h), true, src);
        sw.Stop();
        if (!ok)
        {
            // On a failed render the bitmap goes back to the pool instead of being discarded.
            ReturnToPool(car);
            return false;
        }
        // Timing is marked clean when a manager-provided page handle was used instead of a
        // temporarily loaded page.
        RecordTileTiming(sw.Elapsed.TotalMilliseconds, !temp);

        Rect rect = TileRect(x0, y0, w, h);
        // Nearest-neighbour scaling and aliased edges keep tile pixels sharp and avoid seams
        // between adjacent tiles.
        RenderOptions.SetBitmapScalingMode(car.Visual, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetEdgeMode(car.Visual, EdgeMode.Aliased);
        using (DrawingContext dc = car.Visual.RenderOpen())
        {
            dc.DrawImage(car.Bmp, rect);
        }

        CachedTile tile = new CachedTile
        {
            Key = key,
            Level = _levelId,
            Bytes = (long)w * h * 4,
            Rect = rect,
            Surface = car,
            Stamp = _stamp,
            Stale = false,
            Attached = false
        };
        _tiles[key] = tile;
        _bytes += tile.Bytes;
        // Only visible tiles are attached right away; prefetched tiles stay cached but detached
        // until they become desired.
        if (_desired.Contains(key))
        {
            Attach(layer, tile);
        }
        return true;
    }

    /// <summary>
    /// Converts a level-pixel rectangle into canvas units, rounding edges to whole device pixels at
    /// the draw scale so neighbours share an edge: with ds 1.25 and kx 3, x 512 maps to 213.33,
    /// rounded to 213, the right edge of tile 0 and the left edge of tile 1 alike.
    /// </summary>
    private Rect TileRect(int x0, int y0, int w, int h)
    {
        if (!(_ds > 0) || !(_kx > 0) || !(_ky > 0))
        {
            // Without usable factors the rectangle is converted without snapping.
            return new Rect(x0 / _kx, y0 / _ky, w / _kx, h / _ky);
        }
        double sx = _ds / _kx;
        double sy = _ds / _ky;
        double left = Math.Round(x0 * sx);
        double right = Math.Round((x0 + w) * sx);
        double top = Math.Round(y0 * sy);
        double bottom = Math.Round((y0 + h) * sy);
        // Width and height are at least one device pixel.
        return new Rect(left / _ds, top / _ds, Math.Max(1.0, right - left) / _ds,
            Math.Max(1.0, bottom - top) / _ds);
    }

    /// <summary>
    /// Average is an exponential moving average with weight 0.25: average 10 and a new 20 ms tile
    /// give 12.5; the maximum only grows.
    /// </summary>
    private void RecordTileTiming(double tileMs, bool clean)
    {
        _tileLastDirty = !clean;
        if (_tileCount == 0)
        {
            _tileMsAvg = tileMs;
        }
        else
        {
            _tileMsAvg += (tileMs - _tileMsAvg) * 0.25;
        }
        if (tileMs > _tileMsMax)
        {
            _tileMsMax = tileMs;
        }
        _tileCount++;
    }

    /// <summary>
    /// Detaches attached tiles no longer desired, except stale ones kept as placeholders, then
    /// attaches every desired tile that is cached; keys without a cached tile are dropped.
    /// </summary>
    private void SyncAttachment()
    {
        DrawingCanvas layer = _layer();
        if (layer == null)
        {
            return;
        }
        if (_attached.Count > 0)
        {
            var drop = new List<long>(_attached.Count);
            foreach (long key in _attached)
            {
                if (_desired.Contains(key))
                {
                    continue;
                }
                CachedTile tile;
                if (_tiles.TryGetValue(key, out tile) && tile.Stale)
                {
                    continue;
                }
                drop.Add(key);
            }
            foreach (long key in drop)
            {
                CachedTile tile;
                if (_tiles.TryGetValue(key, out tile))
                {
                    Detach(layer, tile);
                }
                else
                {
                    _attached.Remove(key);
                }
            }
        }
        foreach (long key in _desired)
        {
            CachedTile tile;
            if (_attached.Contains(key) || !_tiles.TryGetValue(key, out tile))
            {
                continue;
            }
            Attach(layer, tile);
        }
        UpdateLayerVisibility(layer);
    }

    /// <summary>
    /// Attach and Detach are idempotent through the tile's flag and keep _attached in step with it.
    /// </summary>
    private void Attach(DrawingCanvas layer, CachedTile tile)
    {
        if (tile.Attached)
        {
            return;
        }
        tile.Attached = true;
        _attached.Add(tile.Key);
        layer.AddVisual(tile.Surface.Visual);
    }

    private void Detach(DrawingCanvas layer, CachedTile tile)
    {
        if (!tile.Attached)
        {
            return;
        }
        tile.Attached = false;
        _attached.Remove(tile.Key);
        if (layer != null)
        {
            layer.RemoveVisual(tile.Surface.Visual);
        }
    }

    /// <summary>
    /// Collapses the layer when nothing is attached and writes Visibility only when it changes.
    /// </summary>
    private void UpdateLayerVisibility(DrawingCanvas layer)
    {
        Visibility want = _attached.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (layer.Visibility != want)
        {
            layer.Visibility = want;
        }
    }

    /// <summary>
    /// Level in bits 40 and up, ty from bit 20, tx in the low bits; the uint cast stops a negative
    /// tx from sign-extending. Level 2, tx 3, ty 1 give (2&lt;&lt;40)|(1&lt;&lt;20)|3.
    /// </summary>
    private static long TileKey(int level, int tx, int ty)
    {
        return ((long)level << 40) | ((long)ty << 20) | (long)(uint)tx;
    }

    /// <summary>
    /// Clamps to 0..max-1.
    /// </summary>
    private static int Clamp(int v, int max)
    {
        return v < 0 ? 0 : (v > max - 1 ? max - 1 : v);
    }

    /// <summary>
    /// Floors to int, maps NaN and infinity to 0 and saturates out-of-range values; -0.5 becomes
    /// -1, which callers then clamp.
    /// </summary>
    private static int Fx(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            return 0;
        }
        if (v > int.MaxValue)
        {
            return int.MaxValue;
        }
        if (v < int.MinValue)
        {
            return int.MinValue;
        }
        return (int)Math.Floor(v);
    }

    /// <summary>
    /// Width in the high 32 bits, height in the low 32.
    /// </summary>
    private static long PoolKey(int w, int h)
    {
        return ((long)(uint)w << 32) | (uint)h;
    }

    /// <summary>
    /// A miss returns null, and the caller allocates a new bitmap.
    /// </summary>
    private TileBitmap TakeFromPool(int w, int h)
    {
        long k = PoolKey(w, h);
        Stack<TileBitmap> list;
        if (_pool.TryGetValue(k, out list) && list.Count > 0)
        {
            TileBitmap hit = list.Pop();
            _poolBytes -= hit.Bytes;
            _poolHits++;
            return hit;
        }
        _poolMisses++;
        return null;
    }

    /// <summary>
    /// The bitmap is dropped instead of pooled when parts are missing, its size no longer matches,
    /// the pool would exceed PoolMaxBytes, or its size already holds PoolMaxPerSize bitmaps.
    /// </summary>
    private void ReturnToPool(TileBitmap car)
    {
        if (car == null || car.Bmp == null || car.Visual == null)
        {
            return;
        }
        int w = car.Width;
        int h = car.Height;
        if (car.Bmp.PixelWidth != w || car.Bmp.PixelHeight != h)
        {
            return;
        }
        long b = car.Bytes;
        if (b <= 0 || _poolBytes + b > PoolMaxBytes)
        {
            return; // empty or over budget: simply dropped
        }
        long k = PoolKey(w, h);
        Stack<TileBitmap> list;
        if (!_pool.TryGetValue(k, out list))
        {
            list = new Stack<TileBitmap>();
            _pool[k] = list;
        }
        if (list.Count >= PoolMaxPerSize)
        {
            return;
        }
        list.Push(car);
        _poolBytes += b;
    }

    /// <summary>
    /// Removes the tile from every set and counter before pooling its bitmap; the pooled visual is
    /// redrawn by RenderTile when reused.
    /// </summary>
    private void EvictTile(CachedTile tile)
    {
        DrawingCanvas layer = _layer();
        if (layer != null && tile.Attached)
        {
            Detach(layer, tile);
        }
        _tiles.Remove(tile.Key);
        _attached.Remove(tile.Key);
        _desired.Remove(tile.Key);
        _bytes -= tile.Bytes;
        if (tile.Stale)
        {
            _staleCount--;
        }
        TileBitmap car = tile.Surface;
        tile.Surface = null;
        ReturnToPool(car);
    }

    private long TileBudget()
    {
        long byResidency = (long)(_workingSetTiles * (double)TileBytes * TileBudgetSlack);
        return Math.Max(TileBudgetMinBytes, Math.Min(TileBudgetMaxBytes, byResidency));
    }

    /// <summary>
    /// Candidates are tiles that are not desired and either stale or stamped before the current
    /// plan, so working-set tiles are never evicted and _bytes can stay above budget; stale first,
    /// then oldest, until under budget.
    /// </summary>
    private void EnforceBudget()
    {
        long budget = TileBudget();
        if (_bytes <= budget)
        {
            return;
        }
        List<CachedTile> candidates = null;
        foreach (CachedTile tile in _tiles.Values)
        {
            if (_desired.Contains(tile.Key))
            {
                continue;
            }
            if (!tile.Stale && tile.Stamp >= _stamp)
            {
                continue;
            }
            if (candidates == null)
            {
                candidates = new List<CachedTile>();
            }
            candidates.Add(tile);
        }
        if (candidates == null)
        {
            return;
        }
        candidates.Sort(ByStale);
        foreach (CachedTile tile in candidates)
        {
            if (_bytes <= budget)
            {
                break;
            }
            EvictTile(tile);
        }
    }

    private static readonly Comparison<CachedTile> ByStale = delegate (CachedTile a, CachedTile b)
    {
        if (a.Stale != b.Stale)
        {
            return a.Stale ? -1 : 1;
        }
        return a.Stamp.CompareTo(b.Stamp);
    };

    /// <summary>
    /// Unlike Reset, this pools each surface and keeps the pool, level, queue and failure state.
    /// </summary>
    private void ClearTiles()
    {
        DrawingCanvas layer = _layer();
        if (layer != null)
        {
            layer.Clear();
            layer.Visibility = Visibility.Collapsed;
        }
        foreach (CachedTile tile in _tiles.Values)
        {
            tile.Attached = false;
            ReturnToPool(tile.Surface);
            tile.Surface = null;
        }
        _tiles.Clear();
        _attached.Clear();
        _desired.Clear();
        _bytes = 0;
        _staleCount = 0;
    }

    /// <summary>
    /// Each tile is counted once; its visual is redrawn with linear scaling at the same rectangle
    /// and left attached as it was.
    /// </summary>
    private void MarkStale()
    {
        foreach (CachedTile tile in _tiles.Values)
        {
            if (tile.Stale)
            {
                continue;
            }
            tile.Stale = true;
            _staleCount++;
            if (tile.Surface == null || tile.Surface.Visual == null)
            {
                continue;
            }
            RenderOptions.SetBitmapScalingMode(tile.Surface.Visual, BitmapScalingMode.Linear);
            using (DrawingContext dc = tile.Surface.Visual.RenderOpen())
            {
                dc.DrawImage(tile.Surface.Bmp, tile.Rect);
            }
        }
    }

    /// <summary>
    /// Deferred while a visible tile heads the queue so placeholders keep covering the view;
    /// afterwards every stale tile is evicted.
    /// </summary>
    private void PurgeStale()
    {
        if (_staleCount == 0)
        {
            return;
        }
        if (HasPending && _pending[_head].Required)
        {
            return;
        }
        List<CachedTile> stale = null;
        foreach (CachedTile tile in _tiles.Values)
        {
            if (!tile.Stale)
            {
                continue;
            }
            if (stale == null)
            {
                stale = new List<CachedTile>();
            }
            stale.Add(tile);
        }
        if (stale == null)
        {
            // The count said stale tiles exist but none were found, so it is resynced to zero.
            _staleCount = 0;
            return;
        }
        foreach (CachedTile tile in stale)
        {
            EvictTile(tile);
        }
        DrawingCanvas layer = _layer();
        if (layer != null)
        {
            this.UpdateLayerVisibility(layer);
        }
    }

    /// <summary>
    /// Passes a quarter of the released byte count to PageRenderer; zero or negative amounts
    /// request nothing.
    /// </summary>
    private static void ReclaimMemory(long bytes)
    {
        if (bytes <= 0)
        {
            return;
        }
        PageRenderer.RequestMemoryReclaim(bytes / 4);
    }

    /// <summary>
    /// Drops queued work and the hook; cached and attached tiles stay as they are.
    /// </summary>
    public void ClearPending()
    {
        UnhookRendering();
        _pending.Clear();
        _head = 0;
    }

    public void PauseRendering()
    {
        UnhookRendering();
    }

    /// <summary>
    /// Hooks again only when work is queued.
    /// </summary>
    public void ResumeRendering()
    {
        if (HasPending)
        {
            HookRendering();
        }
    }

    /// <summary>
    /// After this HookRendering never subscribes again, since nothing here clears _stopped.
    /// </summary>
    public void Shutdown()
    {
        _stopped = true;
        ClearPending();
    }

    /// <summary>
    /// Drops every tile and the pool without pooling surfaces and sets the level id back to 0; the
    /// fail streak, timing statistics and _stopped are kept.
    /// </summary>
    public void Reset()
    {
        UnhookRendering();
        DrawingCanvas layer = _layer();
        if (layer != null)
        {
            layer.Clear();
            layer.Visibility = Visibility.Collapsed;
        }
        foreach (CachedTile tile in _tiles.Values)
        {
            tile.Attached = false;
            tile.Surface = null;
        }
        _tiles.Clear();
        _attached.Clear();
        _desired.Clear();
        _pending.Clear();
        _head = 0;
        _failed.Clear();
        _pool.Clear();
        _poolBytes = 0;
        _bytes = 0;
        _staleCount = 0;
        _page = -1;
        _levelW = 0;
        _levelH = 0;
        _levelId = 0;
        _rangeValid = false;
        _pumpFailed = false;
        _syncFailed = false;
        _workingSetTiles = 0;
        _hasScrolled = false;
        _lastRenderingTime = TimeSpan.MinValue;
    }

    public string DebugStats
    {
        get
        {
            // The budget is shown in whole MiB through a right shift by 20.
            return "tiles=" + _tiles.Count
                 + " " + (_bytes / 1048576.0).ToString("F1") + "/" + (TileBudget() >> 20) + "MB"
                 + " stale=" + _staleCount
                 + " attached=" + _attached.Count
                 + " pool=" + (_poolBytes / 1048576.0).ToString("F1") + "MB"
                 + " level=" + _levelW + "x" + _levelH;
        }
    }
}
