using System;
using System.Collections.Generic;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// Smoothing for hand-drawn strokes: a One Euro filter while the pointer moves (little lag
    /// when fast, little jitter when slow) and a corner-cutting refit of the finished stroke.
    /// </summary>
    public static class CurveSmoother
    {
        /// <summary>Points closer than this (px) to the last kept one are dropped before the refit.</summary>
        private const double MinStep = 1.5;
        /// <summary>Corner-cutting passes of the refit.</summary>
        private const int Passes = 2;

        /// <summary>
        /// Refits a stroke: near-duplicate points are dropped, then each pass replaces every
        /// segment by points at 1/4 and 3/4 of it (Chaikin), keeping both ends where they were.
        /// Fewer than three points come back unchanged.
        /// </summary>
        public static List<Point> Smooth(IReadOnlyList<Point> pts)
        {
            var cur = new List<Point>();
            if (pts == null) return cur;
            foreach (Point p in pts)
            {
                if (cur.Count > 0 && (p - cur[cur.Count - 1]).Length < MinStep) continue;
                cur.Add(p);
            }
            // The true end point stays even when it fell within MinStep of the one before.
            if (pts.Count > 0 && cur.Count > 0 && cur[cur.Count - 1] != pts[pts.Count - 1])
            {
                if (cur.Count > 1) cur[cur.Count - 1] = pts[pts.Count - 1];
                else cur.Add(pts[pts.Count - 1]);
            }
            if (cur.Count < 3) return cur;
            for (int pass = 0; pass < Passes; pass++)
            {
                var next = new List<Point>(cur.Count * 2) { cur[0] };
                for (int i = 0; i < cur.Count - 1; i++)
                {
                    Point a = cur[i], b = cur[i + 1];
                    if (i > 0) next.Add(new Point(0.75 * a.X + 0.25 * b.X, 0.75 * a.Y + 0.25 * b.Y));
                    if (i < cur.Count - 2) next.Add(new Point(0.25 * a.X + 0.75 * b.X, 0.25 * a.Y + 0.75 * b.Y));
                }
                next.Add(cur[cur.Count - 1]);
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// One Euro filter on 2-D points: a low-pass filter whose cut-off rises with the speed
        /// (minCutoff + beta·speed), the speed itself low-passed at dCutoff.
        /// </summary>
        public sealed class OneEuroFilter
        {
            private readonly double _minCutoff, _beta, _dCutoff;
            private bool _has;
            private Point _x;
            private Vector _dx;

            public OneEuroFilter(double minCutoff, double beta, double dCutoff)
            {
                _minCutoff = minCutoff;
                _beta = beta;
                _dCutoff = dCutoff;
            }

            /// <summary>Starts over at <paramref name="p"/> with no speed.</summary>
            public void Reset(Point p)
            {
                _x = p;
                _dx = new Vector(0, 0);
                _has = true;
            }

            /// <summary>Filters the next sample, <paramref name="dtSeconds"/> after the previous one (60 Hz assumed when not positive).</summary>
            public Point Filter(Point p, double dtSeconds)
            {
                if (!_has) { Reset(p); return p; }
                double dt = dtSeconds > 0 && !double.IsInfinity(dtSeconds) ? dtSeconds : 1.0 / 60.0;
                Vector rawSpeed = (p - _x) / dt;
                _dx = _dx + Alpha(_dCutoff, dt) * (rawSpeed - _dx);
                double cutoff = _minCutoff + _beta * _dx.Length;
                double a = Alpha(cutoff, dt);
                _x = new Point(_x.X + a * (p.X - _x.X), _x.Y + a * (p.Y - _x.Y));
                return _x;
            }

            private static double Alpha(double cutoff, double dt)
            {
                double tau = 1.0 / (2 * Math.PI * Math.Max(cutoff, 1e-6));
                return 1.0 / (1.0 + tau / dt);
            }
        }
    }
}
