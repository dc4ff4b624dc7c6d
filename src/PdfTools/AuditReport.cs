/*
 * Holds plain data containers for image and annotation occurrences, report items,
 * unsupported-feature counts, an audit report and a sanitize result, plus PerfLog, a diagnostic
 * timer that does nothing unless an environment variable enables it. PerfLog builds one static log
 * line per run: BeginRun resets the baselines and writes the header, MarkTag, AppendField and
 * disposed scopes add fields in call order, and EndRun appends tag timings and totals and writes
 * the line to a file in the temp folder. RecordFrame and WriteWatchSummary keep a separate frame
 * counter that BeginRun also resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using PdfSharp.Pdf;

namespace PdfTools
{
    internal sealed class ImageOccurrence
    {
        public int Page;
        public int ObjNum, StreamObjNum;
        public int StreamIndex, NameStart, DoEnd;
        public double A, B, C, D, E, F, W, H;
        public double Angle;
        public int Depth;
        public double MinX, MinY, MaxX, MaxY;
        public double PageW, PageH;
        public int Rot;
        public double PageVX0, PageVY1;
    }

    internal sealed class AnnotOccurrence
    {
        public int Page, ObjNum;
        public PdfDictionary Dict;
        public double PageW, PageH;
        public int Rot;
        public double PageVX0, PageVY1;
    }

    internal sealed class ReportItem
    {
        public string Key, Kind, KindText, PagesText, PositionText, SizeText, Detail;
        public int PageIndex, PageCount;
        public double RectX, RectY, RectW, RectH;
        public double PageWidth, PageHeight;
        public int Rotation;
        public double PageVX0, PageVY1;
        public int OccurrenceCount;
        public string PagesCsv;
        public int ObjectNumber, TotalPages;
        /// <summary>
        /// Both occurrence lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        internal List<ImageOccurrence> ImageOccs = new List<ImageOccurrence>();
        internal List<AnnotOccurrence> AnnotOccs = new List<AnnotOccurrence>();
    }

    internal sealed class UnsupportedItem
    {
        public string Code;
        public int Count;
        public string Detail;
    }

    internal sealed class AuditReport
    {
        public int PageCount;
        public List<ReportItem> Items = new List<ReportItem>();
        public List<UnsupportedItem> Unsupported = new List<UnsupportedItem>();
        public string Error;
        public string SourceHash;
        public string ThresholdsText;
    }

    internal sealed class SanitizeResult
    {
        public byte[] Bytes;
        public string Error;
        public int RemovedImageOps, RemovedAnnots, PagesTouched;
        public List<string> Notes = new List<string>();
    }

    internal static class PerfLog
    {
        /// <summary>
        /// Read once when the type initializes and true only for the exact value "1"; every public
        /// PerfLog method returns at once when it is false, so no timing, allocation counting or
        /// file writes happen.
        /// </summary>
        public static readonly bool On =
            Environment.GetEnvironmentVariable ("ANNO_PERF_DXF") == "1" ;
        public static readonly bool SplitText =
            Environment.GetEnvironmentVariable ("ANNO_PERF_SPLIT") == "1" ;
        private const string LogName = "anno_perf_dxf.log" ;

        private static readonly Stopwatch Run = new Stopwatch ();
        /// <summary>
        /// Baselines captured by BeginRun; EndRun reports allocation, working-set and
        /// per-generation GC deltas against them.
        /// </summary>
        private static long _alloc0;
        private static long _ws0;
        private static long _lastTag;
        private static int _g0, _g1, _g2;
        private static int _runNo;
        /// <summary>
        /// Line collects the run's whole log line and TagText the tag timings; EndRun joins TagText
        /// onto the end of Line, so tags always follow fields and scopes whatever the call order.
        /// </summary>
        private static readonly StringBuilder Line = new StringBuilder (512);
        private static readonly StringBuilder TagText = new StringBuilder (128);

        private static long Alloc {
            // Falls back to 0 when the monitoring property throws, so allocation deltas read as 0
            // instead of failing the caller.
            get { try { return AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize ; } catch { return 0 ; } }
        }
        /// <summary>
        /// Truncates to whole milliseconds; with a Frequency of 10,000,000, 25,000,000 ticks gives
        /// 2500.
        /// </summary>
        private static long TicksToMs (long ticks) { return (long)(ticks * 1000.0 / Stopwatch.Frequency) ; }
        private static void AppendLog (string text)
        {
            // Each call appends one line to a fixed file name in the temp folder; any I/O
            // exception is swallowed so logging cannot interrupt the caller.
            try {
                File.AppendAllText (Path.Combine (Path.GetTempPath (), LogName), text + Environment.NewLine);
            } catch
            {
            }
        }

        /// <summary>
        /// Starts a run: clears both buffers, the tag clock and the frame counters, records file
        /// size (0 if unreadable), working set and GC counts as baselines, and writes run number,
        /// file name and size as the head of the line. Call it before the other methods so their
        /// output lands under this header.
        /// </summary>
        public static void BeginRun (string path)
        {
            if (!On) return ;
            try { AppDomain.MonitoringIsEnabled = true ; } catch { }
            Run.Restart ();
            Line.Length = 0;
            TagText.Length = 0;
            _lastTag = 0;
            _frames = 0;
            _maxGapMs = 0;
            long bytes = 0;
            try { bytes = new FileInfo (path).Length ; } catch { }
            long ws = 0;
            try {
                Process p = Process.GetCurrentProcess ();
                p.Refresh ();
                ws = p.WorkingSet64 ;
            } catch { }
            _alloc0 = Alloc;
            _ws0 = ws;
            _g0 = GC.CollectionCount (0) ;
            _g1 = GC.CollectionCount (1) ;
            _g2 = GC.CollectionCount (2) ;
            Line.Append ("run=").Append (++_runNo)
                .Append (" file=").Append (Path.GetFileName (path))
                .Append (" bytes=").Append (bytes);
        }

        public static void MarkTag (string tag)
        {
            if (!On) return ;
            long now = Run.ElapsedTicks ;
            // The first tag after BeginRun records 0 and only starts the interval clock; each
            // later tag records milliseconds since the previous one, e.g. tags at 100 ms and 350
            // ms give " a=0 b=250".
            if (_lastTag == 0) _lastTag = now ;
            TagText.Append (' ').Append (tag).Append ('=').Append (TicksToMs (now - _lastTag)) ;
            _lastTag = now ;
        }

        public static void AppendField (string name, object value)
        {
            if (!On) return ;
            Line.Append (' ').Append (name).Append ('=').Append (value) ;
        }

        /// <summary>
        /// Captures elapsed ticks, allocation and GC counts when created and, on Dispose, appends
        /// name=ms/MB/g counts to the line; the default value BeginScope returns while logging is
        /// off has a null name, so its Dispose does nothing.
        /// </summary>
        public readonly struct PerfScope : IDisposable
        {
            private readonly string _name;
            private readonly long _t0, _a0;
            private readonly int _g0, _g1, _g2;
            internal PerfScope (string name)
            {
                _name = name ;
                _t0 = Run.ElapsedTicks ;
                _a0 = Alloc ;
                _g0 = GC.CollectionCount (0) ;
                _g1 = GC.CollectionCount (1) ;
                _g2 = GC.CollectionCount (2) ;
            }
            public void Dispose ()
            {
                if (_name == null) return ;
                // Shifting by 20 converts bytes to whole mebibytes, truncating: 3,500,000 bytes
                // gives 3.
                Line.Append (' ').Append (_name).Append ('=')
                    .Append (TicksToMs (Run.ElapsedTicks - _t0)).Append ("ms/")
                    .Append ((Alloc - _a0) >> 20).Append ("MB/g")
                    .Append (GC.CollectionCount (0) - _g0).Append (',')
                    .Append (GC.CollectionCount (1) - _g1).Append (',')
                    .Append (GC.CollectionCount (2) - _g2);
            }
        }

        public static PerfScope BeginScope (string name)
        {
            if (!On) return default (PerfScope);
            return new PerfScope (name) ;
        }

        /// <summary>
        /// Appends tag timings, total time, deltas against the BeginRun baselines, peak working set
        /// and the calling thread's id, then writes the line; the buffers are cleared only by the
        /// next BeginRun.
        /// </summary>
        public static void EndRun ()
        {
            if (!On) return ;
            long ws = 0, peak = 0;
            try {
                Process p = Process.GetCurrentProcess ();
                p.Refresh ();
                ws = p.WorkingSet64 ;
                peak = p.PeakWorkingSet64 ;
            } catch { }
            Line.Append (TagText.ToString ())
                .Append (" total=").Append (Run.ElapsedMilliseconds).Append ("ms")
                .Append (" alloc=").Append ((Alloc - _alloc0) >> 20).Append ("MB")
                .Append (" gc=").Append (GC.CollectionCount (0) - _g0).Append (',')
                .Append (GC.CollectionCount (1) - _g1).Append (',')
                .Append (GC.CollectionCount (2) - _g2)
                .Append (" wsDelta=").Append ((ws - _ws0) >> 20).Append ("MB")
                .Append (" peakWs=").Append (peak >> 20).Append ("MB")
                .Append (" uiThread=").Append (System.Threading.Thread.CurrentThread.ManagedThreadId);
            AppendLog (Line.ToString ());
        }

        /// <summary>
        /// Frame statistics reset by BeginRun; RecordFrame counts calls and keeps the largest gap,
        /// and WriteWatchSummary writes them on their own line with the gap truncated to whole
        /// milliseconds.
        /// </summary>
        private static int _frames;
        private static double _maxGapMs;

        public static void RecordFrame (double gapMs)
        {
            if (!On) return ;
            _frames++;
            if (gapMs > _maxGapMs) _maxGapMs = gapMs ;
        }

        public static void WriteWatchSummary ()
        {
            if (!On) return ;
            AppendLog ("watch frames=" + _frames + " maxGapMs=" + (long)_maxGapMs + " sinceBegin=" + Run.ElapsedMilliseconds + "ms");
        }
    }
}
