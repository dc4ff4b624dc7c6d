using System;
using System.Windows;

namespace Rendering
{
    // 把水印 / 图章画进 PDF 的每一页（批处理用；界面里画在画布上，保存时同一条路径写进文件）。
    internal static partial class PdfOverlay
    {
        public sealed class OverlayResult
        {
            public byte[] Bytes;
            public int PagesApplied;
            // Pages the rule matched but where nothing could be drawn (unreadable size or image).
            public int PagesMissed;
        }

        // Nine spots; "bottom-right", "bottom_right" and "bottomright" name the same one.
        static bool TryParseAnchor(string anchor, out double fx, out double fy)
        {
            fx = fy = 0;
            string a = (anchor ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            switch (a)
            {
                case "topleft": fx = 0; fy = 0; return true;
                case "topcenter": fx = 0.5; fy = 0; return true;
                case "topright": fx = 1; fy = 0; return true;
                case "middleleft": fx = 0; fy = 0.5; return true;
                case "center": fx = 0.5; fy = 0.5; return true;
                case "middleright": fx = 1; fy = 0.5; return true;
                case "bottomleft": fx = 0; fy = 1; return true;
                case "bottomcenter": fx = 0.5; fy = 1; return true;
                case "bottomright": fx = 1; fy = 1; return true;
                default: return false;
            }
        }

        // The anchor spot on a page (top-left origin, y down), kept margin away from the edges it
        // touches. Returns null for a known anchor, otherwise the reason.
        public static string ComputeAnchorPoint(string anchor, double pageW, double pageH, double margin, out Point point)
        {
            point = new Point(0, 0);
            double fx, fy;
            if (!TryParseAnchor(anchor, out fx, out fy))
                return "Unknown anchor \"" + anchor + "\" (nine spots: topleft / topcenter / topright / middleleft / center / middleright / bottomleft / bottomcenter / bottomright).";
            double x = fx == 0 ? margin : fx == 1 ? pageW - margin : pageW / 2;
            double y = fy == 0 ? margin : fy == 1 ? pageH - margin : pageH / 2;
            point = new Point(x, y);
            return null;
        }
    }
}
