/*
 * Turns a single emoji code point, optionally followed by variation selectors, into a fixed list
 * of shapes on a unit box, then paints them to either a WPF DrawingContext or a PDFsharp
 * XGraphics. Parse is the common entry for HasGlyph and both draw methods: it reduces the text to
 * one code point and looks it up in the table GlyphTable builds once. Both draw methods scale unit
 * coordinates by width and height separately, but scale stroke widths by the smaller side. The WPF
 * path caches frozen brushes and pens in concurrent dictionaries, while the PDF path builds a new
 * brush or pen for each shape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace Licensing;

/// <summary>
/// Fixed vector shapes for a small set of status emoji, as plain geometry on
/// a 0..1 unit box, identical on WPF and PDFsharp. Each glyph is a short list
/// of primitives below.
/// </summary>
internal static class GlyphRenderer
{
    /// <summary>Uniform advance for a vector glyph, in em.</summary>
    internal const double AdvanceRatio = 1.0;

    /// <summary>
    /// Shape kinds read by both draw switches. A kind that neither switch handles would simply draw
    /// nothing.
    /// </summary>
    private const byte OpDisc = 0, OpRing = 1, OpStroke = 2, OpPoly = 3, OpRRect = 4,
                      OpDot = 5; // dot: filled ellipse, drawn like a disc

    /// <summary>
    /// One drawing primitive. A glyph is an ordered array of these, painted first to last, so later
    /// shapes sit on top.
    /// </summary>
    private sealed class GlyphShape
    {
        /// <summary>
        /// One of the Op constants.
        /// </summary>
        public byte Kind;
        /// <summary>
        /// Layout depends on Kind. Disc, dot and ring use centre x, centre y and radius. Stroke and
        /// poly use x,y pairs. A rounded rectangle uses left, top, width, height and corner radius.
        /// </summary>
        public double[] Points;   // unit coordinates; disc/ring: cx, cy, r
        /// <summary>
        /// Four bytes in A, R, G, B order, as read by BColor, XC and Pack. Null when the shape is
        /// only stroked.
        /// </summary>
        public byte[] Fill;       // per-shape mini-palette below (ARGB)
        /// <summary>
        /// Outline color in the same A, R, G, B layout. Ignored when Ink is set.
        /// </summary>
        public byte[] Stroke;
        /// <summary>
        /// When true, the caller's ink color replaces Stroke, which lets the arrows follow the
        /// surrounding text color.
        /// </summary>
        public bool Ink;          // stroke takes the glyph's ink color
        /// <summary>
        /// Multiplied by min(w, h) at draw time. For example, .12 on a 20×10 area gives a 1.2 unit
        /// pen.
        /// </summary>
        public double StrokeWidth; // stroke width, fraction of the glyph side
    }

    // Mini-palette for the glyphs below.
    private static readonly byte[] Green = { 255, 24, 160, 69 };
    private static readonly byte[] Red = { 255, 232, 17, 35 };
    private static readonly byte[] Amber = { 255, 255, 185, 0 };
    private static readonly byte[] WarnYellow = { 255, 255, 200, 50 };
    private static readonly byte[] Sand = { 255, 232, 163, 61 };
    private static readonly byte[] Dark = { 255, 63, 68, 76 };
    private static readonly byte[] Slate = { 255, 138, 146, 160 };
    private static readonly byte[] Border = { 255, 195, 202, 212 };
    private static readonly byte[] Frame = { 255, 91, 100, 112 };
    private static readonly byte[] White = { 255, 255, 255, 255 };
    private static readonly byte[] OffWhite = { 255, 247, 248, 250 };

    /// <summary>
    /// Positional shorthand so each table entry fits on one line. The arguments map one-to-one onto
    /// the fields.
    /// </summary>
    private static GlyphShape S(byte kind, double[] p, byte[] fill, byte[] stroke, bool ink,
        double sw) =>
        new GlyphShape
        {
            Kind = kind,
            Points = p,
            Fill = fill,
            Stroke = stroke,
            Ink = ink,
            StrokeWidth = sw
        };

    /// <summary>
    /// Keys are Unicode scalar values, so the supplementary-plane circles (0x1F534 and similar)
    /// work alongside BMP symbols. Every key is at least 0x2139, which the early 0x2100 cut in
    /// Parse relies on.
    /// </summary>
    private static Dictionary<uint, GlyphShape[]> GlyphTable()
    {
        // Shape arrays are stored by reference, so a key pair that is assigned one array shares
        // those exact GlyphShape instances.
        var d = new Dictionary<uint, GlyphShape[]>();

        // ✅ green box with a white stroked tick
        d[0x2705] = new[]
        {
            S(OpPoly, new[] { .04, .04, .96, .04, .96, .96, .04, .96 }, Green, null, false, 0),
            S(OpStroke, new[] { .26, .52, .44, .7, .76, .3 }, null, White, false, .14)
        };

        // ❌ red stroked ×
        d[0x274C] = new[]
        {
            S(OpStroke, new[] { .24, .24, .76, .76 }, null, Red, false, .16),
            S(OpStroke, new[] { .76, .24, .24, .76 }, null, Red, false, .16)
        };

        // ⚠️ yellow warning triangle, dark ! stem + dot
        d[0x26A0] = new[]
        {
            S(OpPoly, new[] { .50, .10, .95, .86, .05, .86 }, WarnYellow, Dark, false, .05),
            S(OpStroke, new[] { .50, .38, .50, .60 }, null, Dark, false, .10),
            S(OpDot, new[] { .50, .74, .055 }, Dark, null, false, 0)
        };

        // ⏳ ⌛ hourglass: sand heap inside a stroked frame (both share one shape)
        d[0x23F3] = d[0x231B] = new[]
        {
            S(OpPoly, new[] { .50, .52, .82, .88, .18, .88 }, Sand, null, false, 0),
            S(OpStroke, new[] { .16, .08, .50, .52, .84, .92 }, null, Frame, false, .07),
            S(OpStroke, new[] { .84, .08, .50, .52, .16, .92 }, null, Frame, false, .07),
            S(OpStroke, new[] { .16, .08, .84, .08 }, null, Frame, false, .07),
            S(OpStroke, new[] { .16, .92, .84, .92 }, null, Frame, false, .07)
        };

        // 🔴 red circle
        d[0x1F534] = new[] { S(OpDisc, new[] { .5, .5, .44 }, Red, null, false, 0) };
        // 🟡 amber circle
        d[0x1F7E1] = new[] { S(OpDisc, new[] { .5, .5, .44 }, Amber, null, false, 0) };
        // 🟢 green circle
        d[0x1F7E2] = new[] { S(OpDisc, new[] { .5, .5, .44 }, Green, null, false, 0) };
        // ⚪ white circle with thin border ring
        d[0x26AA] = new[]
        {
            S(OpDisc, new[] { .5, .5, .44 }, OffWhite, null, false, 0),
            S(OpRing, new[] { .5, .5, .44 }, null, Border, false, .05)
        };

        // ⬜ slate outlined square
        d[0x2B1C] = new[] { S(OpRRect, new[] { .16, .16, .68, .68, .12 }, null, Slate, false, .08) };
        // ☑ slate square with a tick
        d[0x2611] = new[]
        {
            S(OpRRect, new[] { .16, .16, .68, .68, .12 }, null, Slate, false, .08),
            S(OpStroke, new[] { .30, .50, .45, .65, .72, .34 }, null, Dark, false, .11)
        };

        // ℹ️ white i in a blue disc
        d[0x2139] = new[]
        {
            S(OpDisc, new[] { .5, .5, .46 }, new byte[] { 255, 31, 111, 235 }, null, false, 0),
            S(OpDot, new[] { .5, .30, .06 }, White, null, false, 0),
            S(OpStroke, new[] { .5, .46, .5, .74 }, null, White, false, .12)
        };

        // 🚫 red ring with a diagonal bar
        d[0x1F6AB] = new[]
        {
            S(OpRing, new[] { .5, .5, .4 }, null, Red, false, .11),
            S(OpStroke, new[] { .22, .22, .78, .78 }, null, Red, false, .11)
        };

        // ➡ ⬅ ⬆ ⬇ stroked arrows in the glyph's ink color
        d[0x27A1] = new[]
        {
            S(OpStroke, new[] { .14, .5, .82, .5 }, null, null, true, .12),
            S(OpStroke, new[] { .55, .24, .82, .5, .55, .76 }, null, null, true, .12)
        };
        // Left arrow: the right-to-left shaft and head mirror the right arrow around x = .5.
        d[0x2B05] = new[]
        {
            S(OpStroke, new[] { .86, .5, .18, .5 }, null, null, true, .12),
            S(OpStroke, new[] { .45, .24, .18, .5, .45, .76 }, null, null, true, .12)
        };
        // Up arrow: the shaft runs from bottom to top, with the head's apex at y = .18.
        d[0x2B06] = new[]
        {
            S(OpStroke, new[] { .5, .86, .5, .18 }, null, null, true, .12),
            S(OpStroke, new[] { .24, .45, .5, .18, .76, .45 }, null, null, true, .12)
        };
        // Down arrow: the same as up, mirrored around y = .5.
        d[0x2B07] = new[]
        {
            S(OpStroke, new[] { .5, .14, .5, .82 }, null, null, true, .12),
            S(OpStroke, new[] { .24, .55, .5, .82, .76, .55 }, null, null, true, .12)
        };

        // The dictionary is built once per process through the static initializer below.
        return d;
    }

    /// <summary>
    /// The table is only read after this point, so lookups from several render threads need no
    /// lock.
    /// </summary>
    private static readonly Dictionary<uint, GlyphShape[]> Glyphs = GlyphTable();

    /// <summary>Whether <paramref name="text"/> is exactly one vector glyph
    /// (with optional trailing variation selectors).</summary>
    internal static bool HasGlyph(string text) => Parse(text) is not null;

    private static GlyphShape[] Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        char c0 = text[0];
        // A cheap rejection of ordinary text. No table key lies below U+2100, and high surrogates
        // must still pass through to reach the supplementary-plane keys.
        if (c0 < 0x2100 && !char.IsHighSurrogate(c0))
            return null;
        uint cp;
        int start;
        // A surrogate pair is combined into one code point only when the low half is really
        // present.
        if (char.IsHighSurrogate(c0) && text.Length >= 2 && char.IsLowSurrogate(text[1]))
        {
            cp = (uint)char.ConvertToUtf32(c0, text[1]);
            start = 2;
        }
        else
        {
            // A lone high surrogate also lands here, and its value then simply fails the table
            // lookup.
            cp = c0;
            start = 1;
        }

        while (start < text.Length && text[start] is >= '\uFE00' and <= '\uFE0F')
            start++; // tolerate variation selectors after a glyph

        // Any other trailing character, including a second emoji, rejects the whole string.
        if (start != text.Length)
            return null;

        return Glyphs.TryGetValue(cp, out var s) ? s : null;
    }

    // ------------------------------------------------------------------
    // WPF
    // ------------------------------------------------------------------

    // Brushes keyed by color and pens by color+width are pure functions of
    // their inputs, so they are built once, frozen and shared across threads.
    private static readonly ConcurrentDictionary<uint, Brush> _brushes = new();
    /// <summary>
    /// The key is the color packed as ARGB plus the exact bit pattern of the width. Widths that
    /// differ in the last bit therefore get separate pens.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint, long), Pen> _pens = new();

    /// <summary>Paint the glyph into <c>area</c>, keeping the shapes' own
    /// colors. <c>ink</c> only feeds shapes flagged for inking (the stroked
    /// arrows).</summary>
    public static void DrawGlyph(DrawingContext dc, string text, double x, double y,
        double w, double h, Color ink)
    {
        // Null text, unknown text and an empty or negative area all draw nothing.
        var shapes = Parse(text);
        if (shapes is null || w <= 0 || h <= 0)
            return;
        // Stroke widths use the smaller side so lines keep their weight in a non-square area,
        // while positions still stretch along both axes.
        var s = Math.Min(w, h);
        foreach (var sh in shapes)
        {
            switch (sh.Kind)
            {
                case OpDisc:
                case OpDot:
                    // The radius is scaled per axis, so a wide area draws an ellipse rather than a
                    // circle. Any Stroke on these kinds is not used.
                    dc.DrawEllipse(BrushOf(sh.Fill), null,
                        new WpfPoint(x + sh.Points[0] * w, y + sh.Points[1] * h), sh.Points[2] * w, sh.Points[2] * h);
                    break;
                case OpRing:
                    // A ring is an unfilled ellipse outlined by the pen, centred on its stroke
                    // line.
                    dc.DrawEllipse(null, PenOf(sh.Ink ? ink : BColor(sh.Stroke), sh.StrokeWidth * s),
                        new WpfPoint(x + sh.Points[0] * w, y + sh.Points[1] * h), sh.Points[2] * w, sh.Points[2] * h);
                    break;
                case OpStroke:
                    // An open polyline. The round caps and joins from PenOf give the tick and
                    // arrow heads their rounded ends.
                    dc.DrawGeometry(null, PenOf(sh.Ink ? ink : BColor(sh.Stroke), sh.StrokeWidth * s),
                        Poly(sh.Points, x, y, w, h, false));
                    break;
                case OpPoly:
                    // A pen is attached only when the shape has an outline color or is inked. For
                    // example, the ✅ box and the hourglass sand are fill-only, while the warning
                    // triangle gets a Dark outline .05·s wide.
                    dc.DrawGeometry(BrushOf(sh.Fill),
                        sh.Stroke is null && !sh.Ink
                            ? null
                            : PenOf(sh.Ink ? ink : BColor(sh.Stroke), sh.StrokeWidth * s),
                        Poly(sh.Points, x, y, w, h, true));
                    break;
                case OpRRect:
                    // Points[4] is the corner radius in unit space, scaled per axis like the other
                    // coordinates.
                    dc.DrawRoundedRectangle(null, PenOf(BColor(sh.Stroke), sh.StrokeWidth * s),
                        new WpfRect(x + sh.Points[0] * w, y + sh.Points[1] * h, sh.Points[2] * w, sh.Points[3] * h),
                        sh.Points[4] * w, sh.Points[4] * h);
                    break;
            }
        }
    }

    /// <summary>
    /// Builds one figure from coordinate pairs. Filled and closed are set together, so polygons
    /// fill and close while strokes stay open. A trailing unpaired value is ignored by the i + 1
    /// bound.
    /// </summary>
    private static StreamGeometry Poly(double[] p, double x, double y, double w, double h, bool closed)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new WpfPoint(x + p[0] * w, y + p[1] * h), closed, closed);
            for (int i = 2; i + 1 < p.Length; i += 2)
                c.LineTo(new WpfPoint(x + p[i] * w, y + p[i + 1] * h), true, false);
        }

        // Freezing makes the geometry immutable, so a DrawingContext can hold it without it
        // changing later.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Packs the four bytes into the same A,R,G,B bit layout PenOf uses, so brushes and pens of one
    /// color share a key scheme.
    /// </summary>
    private static uint Pack(byte[] c) => ((uint)c[0] << 24) | ((uint)c[1] << 16) | ((uint)c[2] << 8) | c[3];

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one brush is stored.
    /// The extra frozen brushes are just discarded.
    /// </summary>
    private static Brush BrushOf(byte[] rgba) =>
        _brushes.GetOrAdd(Pack(rgba), _ =>
        {
            var brush = new SolidColorBrush(BColor(rgba));
            brush.Freeze(); // safe on any thread, and the dictionary is shared across threads
            return brush;
        });

    private static Pen PenOf(Color c, double th) =>
        _pens.GetOrAdd((((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B, BitConverter.DoubleToInt64Bits(th)), _ =>
        {
            // The pen owns its own brush rather than reusing BrushOf, so it can be frozen as a
            // whole here.
            var pen = new Pen(new SolidColorBrush(c), th)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze(); // safe on any thread, and the dictionary is shared across threads
            return pen;
        });

    private static Color BColor(byte[] c) => Color.FromArgb(c[0], c[1], c[2], c[3]);

    // ------------------------------------------------------------------
    // PDFsharp
    // ------------------------------------------------------------------

    /// <summary>Same shapes, same palette, on XGraphics.</summary>
    public static void DrawGlyphPdf(XGraphics gfx, string text, double x, double y,
        double w, double h, XColor ink)
    {
        // Mirrors DrawGlyph step for step, so the same text and area give the same layout in the
        // PDF.
        var shapes = Parse(text);
        if (shapes is null || w <= 0 || h <= 0)
            return;
        var s = Math.Min(w, h);
        foreach (var sh in shapes)
        {
            switch (sh.Kind)
            {
                case OpDisc:
                case OpDot:
                    // XGraphics wants a bounding box rather than a centre and radii, so Rect
                    // converts the shape's centre and radius into one.
                    gfx.DrawEllipse(null, XB(sh.Fill), Rect(sh.Points, x, y, w, h));
                    break;
                case OpRing:
                    gfx.DrawEllipse(XP(sh.Ink ? ink : XC(sh.Stroke), sh.StrokeWidth * s), null,
                        Rect(sh.Points, x, y, w, h));
                    break;
                case OpStroke:
                    // DrawLines draws the points as one open polyline, like the unclosed
                    // StreamGeometry on the WPF side.
                    gfx.DrawLines(XP(sh.Ink ? ink : XC(sh.Stroke), sh.StrokeWidth * s), Pts(sh.Points, x, y, w, h));
                    break;
                case OpPoly:
                    // The same pen rule as the WPF OpPoly case. Winding fill matters only for
                    // self-crossing outlines, which the current triangles and boxes are not.
                    if (sh.Stroke is not null || sh.Ink)
                        gfx.DrawPolygon(XP(sh.Ink ? ink : XC(sh.Stroke), sh.StrokeWidth * s),
                            XB(sh.Fill), Pts(sh.Points, x, y, w, h), XFillMode.Winding);
                    else
                        gfx.DrawPolygon(XB(sh.Fill), Pts(sh.Points, x, y, w, h), XFillMode.Winding);
                    break;
                case OpRRect:
                    // PDFsharp takes the corner ellipse's full width and height, so the unit
                    // radius is doubled to match WPF's radius arguments.
                    gfx.DrawRoundedRectangle(XP(XC(sh.Stroke), sh.StrokeWidth * s), null,
                        x + sh.Points[0] * w, y + sh.Points[1] * h, sh.Points[2] * w, sh.Points[3] * h,
                        sh.Points[4] * w * 2, sh.Points[4] * h * 2);
                    break;
            }
        }
    }

    /// <summary>
    /// Centre and radius become a box. For example, (.5, .5, .44) in a 20×20 area at the origin
    /// gives left 10 − 8.8 = 1.2 and width 17.6.
    /// </summary>
    private static XRect Rect(double[] p, double x, double y, double w, double h)
    {
        var r = p[2];
        return new XRect(x + p[0] * w - r * w, y + p[1] * h - r * h, r * 2 * w, r * 2 * h);
    }

    private static XPoint[] Pts(double[] p, double x, double y, double w, double h)
    {
        // Integer division drops a trailing unpaired coordinate, which matches the loop bound
        // below.
        var r = new XPoint[p.Length / 2];
        for (int i = 0; i + 1 < p.Length; i += 2)
            r[i / 2] = new XPoint(x + p[i] * w, y + p[i + 1] * h);
        return r;
    }

    /// <summary>
    /// A new brush is created on each call. The PDF side keeps no cache.
    /// </summary>
    private static XBrush XB(byte[] c) => new XSolidBrush(XC(c));
    private static XColor XC(byte[] c) => XColor.FromArgb(c[0], c[1], c[2], c[3]);

    /// <summary>
    /// Round caps and joins match the WPF pens, so strokes end the same way in both outputs.
    /// </summary>
    private static XPen XP(XColor color, double width) =>
        new(color, width) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
}
