/*
 * Defines the desk and paper color presets with helpers that turn a preset id into a canonical id,
 * a Color or a packed ARGB value, plus a fit-to-viewport scale calculation. It also defines plain
 * layout records (runs, lines, headings, table regions, color bands, strokes, math issues) that a
 * PageLayout gathers per page. Every color lookup first normalizes the id through FindDeskPreset
 * or FindPaperPreset. Normalization is case-insensitive, and unknown or null ids fall back to
 * "default" (desk) or "white" (paper). PageLayout's own logic is limited to clamping an X
 * coordinate to a decor edge and keeping a de-duplicated list of math issues.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace Licensing
{
// =====================================================================
//  主题：桌面底色 + 纸面底色预设
// =====================================================================
internal static class PagePresets
{
    /// <summary>
    /// DeskWhite and PaperWhite share the string "white", so the same id names a different preset
    /// depending on which lookup it goes through.
    /// </summary>
    public const string DeskDefault  = "default";
    public const string DeskWhite    = "white";
    public const string DeskWarm     = "warm";
    public const string DeskGreen    = "green";

    public const string PaperWhite   = "white";
    public const string PaperCream   = "cream";
    public const string PaperTan     = "tan";
    public const string PaperCool    = "cool";

    public const double MaxContentColumnDip = 880d;

    /// <summary>预览层续排时的正文字号（px），与流式阅读的基准字号相同。</summary>
    public const double PreviewExtendPx = 14d;

    /// <summary>预设项（桌面/纸面共用）。</summary>
    internal sealed class PresetEntry
    {
        public string Id;
        public string Label;
        public Color  Color;
        /// <summary>
        /// Hex is recomputed from Color on every read, so it follows any later change to Color.
        /// </summary>
        public string Hex { get { return PagePresets.ToHex(Color); } }
    }

    /// <summary>
    /// Order matters: the first desk entry is the fallback color in GetDeskColor, and its Id equals
    /// DeskDefault, the fallback id.
    /// </summary>
    private static readonly PresetEntry[] _deskPresets = new PresetEntry[]
    {
        new PresetEntry { Id = DeskDefault, Label = "默认灰蓝", Color = Color.FromRgb(213, 218, 227) },
        new PresetEntry { Id = DeskWhite,   Label = "纯白",     Color = Color.FromRgb(255, 255, 255) },
        new PresetEntry { Id = DeskWarm,    Label = "暖灰",     Color = Color.FromRgb(231, 224, 210) },
        new PresetEntry { Id = DeskGreen,   Label = "浅绿",     Color = Color.FromRgb(232, 243, 232) },
    };

    /// <summary>
    /// The first paper entry is the fallback color in GetPaperColor, and its Id equals PaperWhite,
    /// the fallback id.
    /// </summary>
    private static readonly PresetEntry[] _paperPresets = new PresetEntry[]
    {
        new PresetEntry { Id = PaperWhite, Label = "纸白",   Color = Color.FromRgb(255, 255, 255) },
        new PresetEntry { Id = PaperCream, Label = "米黄",   Color = Color.FromRgb(250, 243, 224) },
        new PresetEntry { Id = PaperTan,   Label = "浅驼",   Color = Color.FromRgb(243, 234, 216) },
        new PresetEntry { Id = PaperCool,  Label = "冷灰",   Color = Color.FromRgb(238, 242, 245) },
    };

    /// <summary>
    /// These return the shared arrays themselves rather than copies, so changing an entry changes
    /// it for every lookup.
    /// </summary>
    internal static PresetEntry[] DeskPresets  { get { return _deskPresets;  } }
    internal static PresetEntry[] PaperPresets { get { return _paperPresets; } }

    /// <summary>规范化"桌面"预设 id：默认桌面状态为 "default"，未知值回落到默认。</summary>
    public static string FindDeskPreset(string id)
    {
        // The comparison is ordinal and ignores case, and the stored Id is returned, so "WARM"
        // becomes "warm". A null id matches nothing and drops to DeskDefault.
        for (int i = 0; i < _deskPresets.Length; i++)
        {
            if (string.Equals(_deskPresets[i].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return _deskPresets[i].Id;
            }
        }
        return DeskDefault;
    }

    /// <summary>规范化"纸面"预设 id，默认 "white"。</summary>
    public static string FindPaperPreset(string id)
    {
        for (int i = 0; i < _paperPresets.Length; i++)
        {
            if (string.Equals(_paperPresets[i].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return _paperPresets[i].Id;
            }
        }
        return PaperWhite;
    }

    /// <summary>"桌面"预设 id 解析为颜色。</summary>
    public static Color GetDeskColor(string id)
    {
        // n is always a stored Id, either a match or DeskDefault, which is entry 0. With these
        // arrays the loop always returns, and the final return is only a backstop.
        var n = FindDeskPreset(id);
        for (int i = 0; i < _deskPresets.Length; i++)
        {
            if (_deskPresets[i].Id == n) return _deskPresets[i].Color;
        }
        return _deskPresets[0].Color;
    }

    /// <summary>纸面底色 ARGB 打包。</summary>
    public static uint GetPaperArgb(string id)
    {
        Color c = GetPaperColor(id);
        // Alpha is forced to 0xFF, then R, G and B are packed into the lower three bytes. For
        // example, cream (250, 243, 224) gives 0xFFFAF3E0.
        return 0xFF000000u | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
    }

    /// <summary>纸面预设 id 解析为颜色。</summary>
    public static Color GetPaperColor(string id)
    {
        var n = FindPaperPreset(id);
        for (int i = 0; i < _paperPresets.Length; i++)
        {
            if (_paperPresets[i].Id == n) return _paperPresets[i].Color;
        }
        return _paperPresets[0].Color;
    }

    /// <summary>是否为非白色纸面。</summary>
    public static bool IsColoredPaper(string id)
    {
        // Compares the normalized id, so unknown, null or empty ids count as white and return
        // false.
        return FindPaperPreset(id) != PaperWhite;
    }

    /// <summary>默认纸面宽度占比。</summary>
    public static double ContentWidthRatio { get { return 0.8185727724768176; } }

    /// <summary>颜色转 #RRGGBB（大写）。</summary>
    public static string ToHex(Color c)
    {
        // Alpha is dropped. For example, (250, 243, 224) gives "#FAF3E0".
        return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
    }

    /// <summary>按宽度与高度两向可用空间取较小的缩放比；参数无效时返回 0。</summary>
    public static double ComputeScale(double pageWidth, double aspect, double viewportWidth, double padding, double viewportHeight)
    {
        // The checks are written as !(x > 0) so that NaN inputs also fail. padding is not checked
        // here.
        if (!(pageWidth > 0) || !(aspect > 0) || !(viewportWidth > 0)
            || !(viewportHeight > 0))
        {
            return 0d;
        }
        // padding only reduces the width. For example, pageWidth 800, aspect 1.5, viewportWidth
        // 1000, padding 40 and viewportHeight 900 give scaleWidth 1.2, pageHeight 1200,
        // scaleHeight 0.75, so the result is 0.75.
        double scaleWidth = (viewportWidth - padding) / pageWidth;
        double pageHeight = pageWidth * aspect;
        double scaleHeight = viewportHeight / pageHeight;
        double scale = Math.Min(scaleWidth, scaleHeight);
        // If padding is at least viewportWidth, scaleWidth is zero or negative and 0 is returned.
        // NaN and infinity are also mapped to 0.
        if (!(scale > 0) || double.IsNaN(scale) || double.IsInfinity(scale)) return 0d;
        return scale;
    }
}

// =====================================================================
//  文档布局元信息（供命中测试/大纲/标尺）
// =====================================================================
internal sealed class TextRun
{
    /// <summary>
    /// A run is one horizontal piece of a line, spanning Left to Right. Besides text it can carry a
    /// math geometry or image bytes with their own heights and top offsets.
    /// </summary>
    public string Text = "";
    public double Left, Width;
    public double Size;
    public bool Bold, Italic, Code, Strike;
    public Ink Ink;
    public string Family;
    public Geometry Math;          // 数学公式：矢量几何（内容坐标）
    public double MathH, MathBaseline;
    public double MathTop;         // 行内数学顶边（相对块顶），供统一行高基线对齐
    public string Link;
    public byte[] ImageBytes;      // 嵌入图片：原始字节
    public double ImgH;            // 图片区域高度（DIP）
    public double ImgTop;          // 图片区域顶边（相对块顶，内容区 X=0），供统一行高基线对齐
    public BitmapSource ImageWpf;  // 解码缓存
    /// <summary>
    /// Right is derived from Left and Width on each read rather than stored.
    /// </summary>
    public double Right { get { return Left + Width; } }
}

internal sealed class TextLine
{
    public double Left, Top, Height, Baseline, Right;
    public RichBlockKind Kind;
    public int BlockId;
    public int HeadingLevel;
    public bool KeepEmptyHeight;   // 数学公式前/后的空行保留自然高度
    /// <summary>
    /// Empty depends only on Runs, not on Height. KeepEmptyHeight is kept as a separate flag.
    /// </summary>
    public bool Empty { get { return Runs.Count == 0; } }
    public readonly List<TextRun> Runs = new List<TextRun>();
    public int TableId = -1;       // 属于的表格块 id；-1 = 非表格行
    public int TableRowIndex = -1; // 表格行在该表格中的行序号（0 = 表头行）
}

internal sealed class Heading      // 标题锚点（大纲/标尺用）
{
    public int Level;
    public double Top, Height;
    public string Text = "";
    public int PageIndex = -1;         // 条目所属页索引（双页模式下用于拼接全局大纲）
}

internal sealed class TableRegion      // 表格块边界（标尺/大纲跳过用）
{
    public int Id;
    public double Top;            // 本页可见段顶
    public double Bottom;         // 本页可见段底
    public double HeaderTop;      // 表头行顶（本页可见段，未切则 = Top）
    public double HeaderBottom;   // 表头行底（= Top + 首行高）
    /// <summary>
    /// Clamped at zero, so a HeaderBottom above HeaderTop yields 0 instead of a negative height.
    /// </summary>
    public double HeaderHeight { get { return Math.Max(0.0, HeaderBottom - HeaderTop); } }
}

internal sealed class ColorBlock         // 各色块的纸面矩形（标尺色段用）
{
    public double Left, Top, Width, Height;
    public System.Windows.Media.Color Color;
    public string Text = "";
}

internal sealed class LineStroke       // 分割线（标尺色段用）
{
    public double StartX, StartY, EndX, EndY, Thickness;
    public System.Windows.Media.Color Color;
}

internal sealed class MathIssue
{
    public bool Degraded;
    public string Source = "";
}

internal sealed class PageLayout
{
    public double Width, Height;
    public readonly List<TextLine> Lines = new List<TextLine>();
    public readonly List<ColorBlock> Bands = new List<ColorBlock>();
    public readonly List<LineStroke> Strokes = new List<LineStroke>();
    public readonly List<Heading> Headings = new List<Heading>();
    public readonly List<TableRegion> Tables = new List<TableRegion>();
    public readonly List<MathIssue> MathIssues = new List<MathIssue>();

    // 装饰条右缘（DIP）；不大于 0 时不夹取。
    // 取 X 时可经 ClampToDecor 夹取到该右缘以内。
    public double DecorRight = 0d;
    /// <summary>
    /// For example, with DecorRight 600, x = 650 gives 600 and x = 500 gives 500. With DecorRight
    /// 0, x is returned unchanged.
    /// </summary>
    internal double ClampToDecor(double x)
    {
        return DecorRight > 0.0 && x > DecorRight ? DecorRight : x;
    }

    internal void AddMathIssue(string source, bool degraded)
    {
        // Null or empty sources are ignored. A duplicate means the same Source with the same
        // Degraded flag, so one formula can appear twice, once degraded and once not. The check is
        // a linear scan of the list.
        if (string.IsNullOrEmpty(source)) return;
        for (int i = 0; i < MathIssues.Count; i++)
        {
            if (MathIssues[i].Degraded == degraded && MathIssues[i].Source == source) return;
        }
        MathIssues.Add(new MathIssue { Source = source, Degraded = degraded });
    }
}
}
