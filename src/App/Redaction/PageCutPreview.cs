/*
 * Draws one source page of a split plan as a scaled preview, with each cell outlined and numbered
 * and a dashed red cut line, and lets the user drag that line. OnRender finds the page's record by
 * PageIndex, fits the page into the control and stores the fitted rectangle in _pageRect, which
 * the mouse handlers then use for hit testing and for mapping the pointer. Pressing inside the
 * page starts a drag and captures the mouse, each move reports a ratio along the cut axis through
 * OnCut, and releasing ends the drag. The control writes nothing to Plan, so the line only moves
 * once the record changes and the control renders again.
 */
using Markdig;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using TelraNia;
using PdfTools;

namespace App.Redaction
{
    internal sealed class PageCutPreview : FrameworkElement
    {
        public SplitResult Plan;
        public int PageIndex;
        public int Mode; // 0 垂直切线, 1 水平切线
        public ImageSource Thumb;
        public Action<double> OnCut;
        public double CutRatio = 0.5;

        /// <summary>
        /// Set only in OnRender, so it stays empty until the first render; the mouse code checks
        /// its width for that reason.
        /// </summary>
        private Rect _pageRect;
        private bool _dragging;

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill over the whole control makes WPF hit-test empty areas too, so
            // mouse events arrive even outside the page.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var rec = GetPageRecord();
            // Math.Max(1) keeps the scale division below from dividing by zero; the fixed size is
            // used only when there is no record, so a blank frame still draws.
            double dw = rec != null ? Math.Max(1, rec.DisplayW) : 595;
            double dh = rec != null ? Math.Max(1, rec.DisplayH) : 842;
            double pad = 12;
            double availableW = Math.Max(10, ActualWidth - pad * 2);
            double availableH = Math.Max(10, ActualHeight - pad * 2);
            // Uniform fit: a 400x300 control and a 595x842 page give 376/595 ≈ 0.632 and 276/842 ≈
            // 0.328, so the scale is 0.328, the page is about 195x276, and it is centred at left
            // 102.5.
            double scale = Math.Min(availableW / dw, availableH / dh);
            double pw = dw * scale;
            double ph = dh * scale;
            _pageRect = new Rect((ActualWidth - pw) / 2, (ActualHeight - ph) / 2, pw, ph);
            dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(154, 154, 154)), 1), _pageRect);
            if (Thumb != null)
            {
                // A failing image is skipped so the frame and overlays still draw.
                try { dc.DrawImage(Thumb, _pageRect); } catch { }
            }
            if (rec == null) return;
            // Unselected pages get a gray wash and a label instead of cells and a cut line.
            if (!rec.Selected)
            {
                var gray = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));
                dc.DrawRectangle(gray, null, _pageRect);
                DrawNumberBadge(dc, new Point(_pageRect.Left + pw / 2, _pageRect.Top + ph / 2), Localizer.T("原样"), 12);
                return;
            }
            var blue = new Pen(new SolidColorBrush(Color.FromArgb(144, 51, 102, 204)), 1);
            foreach (var cell in rec.Cells)
            {
                var r = DisplayRectInPage(cell, scale);
                dc.DrawRectangle(null, blue, r);
                // Badges show the cell index counted from 1.
                DrawNumberBadge(dc, new Point(r.Left + r.Width / 2, r.Top + r.Height / 2), (cell.IndexInPage + 1).ToString(CultureInfo.InvariantCulture), 15);
            }

            var red = new Pen(new SolidColorBrush(Color.FromRgb(208, 48, 48)), 1.6);
            red.DashStyle = DashStyles.Dash;
            if (Mode == 0)
            {
                // CutDisplay is in the page's display units, so it is scaled the same way as the
                // cells.
                double x = _pageRect.Left + rec.CutDisplay * scale;
                dc.DrawLine(red, new Point(x, _pageRect.Top - 4), new Point(x, _pageRect.Bottom + 4));
            }
            else
            {
                double y = _pageRect.Top + rec.CutDisplay * scale;
                dc.DrawLine(red, new Point(_pageRect.Left - 4, y), new Point(_pageRect.Right + 4, y));
            }
        }

        private SplitPage GetPageRecord()
        {
            if (Plan == null) return null;
            foreach (var r in Plan.Pages)
                if (r.SourcePage == PageIndex) return r;
            return null;
        }

        private Rect DisplayRectInPage(PageCell cell, double scale)
        {
            return new Rect(
                _pageRect.Left + cell.DisplayX * scale,
                _pageRect.Top + cell.DisplayY * scale,
                Math.Max(1, cell.DisplayW * scale),
                Math.Max(1, cell.DisplayH * scale));
        }

        /// <summary>
        /// Draws a filled circle of radius 0.75 × size with the text centred on it; an empty string
        /// draws nothing.
        /// </summary>
        private void DrawNumberBadge(DrawingContext dc, Point c, string s, double size)
        {
            if (string.IsNullOrEmpty(s)) return;
            var bg = new SolidColorBrush(Color.FromArgb(192, 37, 76, 140));
            double d = size * 0.75;
            dc.DrawEllipse(bg, null, c, d, d);
            // PixelsPerDip comes from the element's DPI so the text scales correctly on high-DPI
            // screens.
            var ft = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                size * 0.95, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Clicks before a plan exists, before the first render, or outside the page are
            // ignored.
            if (Plan == null || _pageRect.Width <= 0) return;
            var p = e.GetPosition(this);
            if (!_pageRect.Contains(p)) return;
            _dragging = true;
            // Capture keeps move and release events coming when the pointer leaves the control
            // mid-drag.
            CaptureMouse();
            // A click anywhere on the page jumps the cut there, not only a click near the line.
            SetCutFromPoint(p);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                SetCutFromPoint(e.GetPosition(this));
                return;
            }
            // The resize cursor shows only when not dragging and within 10 units of the line.
            if (IsNearCutLine(e.GetPosition(this)))
                Cursor = Mode == 0 ? Cursors.SizeWE : Cursors.SizeNS;
            else
                Cursor = Cursors.Arrow;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
        }

        private bool IsNearCutLine(Point p)
        {
            var rec = GetPageRecord();
            if (rec == null || !rec.Selected || _pageRect.Width <= 0) return false;
            if (!_pageRect.Contains(p)) return false;
            double dw = Math.Max(1, rec.DisplayW);
            double dh = Math.Max(1, rec.DisplayH);
            // Width and height are scaled separately, but both equal the render scale because
            // _pageRect keeps the page's proportions.
            double scale = _pageRect.Width / dw;
            if (Mode == 0)
            {
                double x = _pageRect.Left + rec.CutDisplay * scale;
                return Math.Abs(p.X - x) <= 10;
            }
            else
            {
                double scaleY = _pageRect.Height / dh;
                double y = _pageRect.Top + rec.CutDisplay * scaleY;
                return Math.Abs(p.Y - y) <= 10;
            }
        }

        private void SetCutFromPoint(Point p)
        {
            var rec = GetPageRecord();
            if (rec == null || OnCut == null || _pageRect.Width <= 0) return;
            double ratio;
            if (Mode == 0)
                ratio = (p.X - _pageRect.Left) / _pageRect.Width;
            else
                ratio = (p.Y - _pageRect.Top) / _pageRect.Height;
            // The ratio is a fraction of the page's width or height. Clamping keeps the cut off
            // the edges and bounds drags past the page: a pointer 1 unit inside a 195-wide page
            // gives about 0.005, which becomes 0.02.
            ratio = Math.Min(0.98, Math.Max(0.02, ratio));
            OnCut(ratio);
        }
    }
}
