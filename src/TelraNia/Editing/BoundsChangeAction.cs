using System;
using System.Collections.Generic;
using System.Windows;
using History;
using TelraNia;

namespace Editing
{
    /// <summary>
    /// PDF 对象缩放（改包围盒）的撤销记录：记下改前与改后的画布包围盒，撤销/重做时把对象从一个盒子变换到另一个。
    /// </summary>
    public sealed class BoundsChangeAction : PdfUndoCommand
    {
        private readonly List<PdfElementVisual> _items;
        private readonly List<Rect> _before, _after;
        private readonly double _scaleX, _scaleY, _canvasH, _originX, _originY;
        private readonly PdfElementManager _manager;

        /// <param name="before">canvas bounds before the change, one per item; the items' current BoundsRect is the state after it.</param>
        public BoundsChangeAction(List<PdfElementVisual> items, List<Rect> before, double scaleX, double scaleY, double canvasH,
            PdfElementManager manager, int page, double originX, double originY)
        {
            _items = new List<PdfElementVisual>(items ?? new List<PdfElementVisual>());
            _before = new List<Rect>(before ?? new List<Rect>());
            _after = new List<Rect>();
            foreach (var v in _items) _after.Add(v.BoundsRect);
            _scaleX = scaleX;
            _scaleY = scaleY;
            _canvasH = canvasH;
            _manager = manager;
            _originX = originX;
            _originY = originY;
            Page = page;
        }

        public override bool IsHandleDependent => true;
        public override IEnumerable<PdfElementVisual> Touched => _items;

        public override void Undo() => Apply(_after, _before);
        public override void Redo() => Apply(_before, _after);

        private void Apply(List<Rect> from, List<Rect> to)
        {
            int rot = _manager?.GetPageRotation(Page) ?? 0;
            double pdfW, pdfH;
            if (_manager != null) (pdfW, pdfH) = _manager.GetPageSizePt(Page);
            else { pdfW = 0; pdfH = _scaleY > 0 ? _canvasH / _scaleY : _canvasH; }
            for (int i = 0; i < _items.Count && i < from.Count && i < to.Count; i++)
            {
                var v = _items[i];
                Rect a = from[i], b = to[i];
                if (v.PdfHandle == IntPtr.Zero || a.IsEmpty || b.IsEmpty || a.Width <= 0 || a.Height <= 0) continue;
                // Three corners of each box in PDF space. Page rotations are quarter turns, so the box edges stay
                // on the PDF axes and the map between the boxes is a scale plus a shift on each axis.
                Point p0 = ToPdf(rot, a.TopLeft, pdfW, pdfH), p1 = ToPdf(rot, a.TopRight, pdfW, pdfH), p2 = ToPdf(rot, a.BottomLeft, pdfW, pdfH);
                Point q0 = ToPdf(rot, b.TopLeft, pdfW, pdfH), q1 = ToPdf(rot, b.TopRight, pdfW, pdfH), q2 = ToPdf(rot, b.BottomLeft, pdfW, pdfH);
                double sx = Ratio(q1.X - q0.X, p1.X - p0.X, q2.X - q0.X, p2.X - p0.X);
                double sy = Ratio(q1.Y - q0.Y, p1.Y - p0.Y, q2.Y - q0.Y, p2.Y - p0.Y);
                double tx = q0.X - sx * p0.X, ty = q0.Y - sy * p0.Y;
                PdfElementVisual.TransformPreservingStroke(v, sx, sy, tx, ty);
                PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);
                v.BoundsRect = b;
                v.Render();
            }
            _manager?.MarkPageDirty(Page);
        }

        private Point ToPdf(int rot, Point c, double pdfW, double pdfH)
        {
            PdfElementManager.MapCanvasPointToPdfPoint(rot, c.X, c.Y, pdfW, pdfH, _scaleX, _scaleY, _originX, _originY, out double px, out double py);
            return new Point(px, py);
        }

        // Scale along one PDF axis, taken from whichever of the two box edges runs along it.
        private static double Ratio(double dq1, double dp1, double dq2, double dp2)
            => Math.Abs(dp1) > Math.Abs(dp2) ? dq1 / dp1 : (Math.Abs(dp2) > 1e-9 ? dq2 / dp2 : 1.0);
    }
}
