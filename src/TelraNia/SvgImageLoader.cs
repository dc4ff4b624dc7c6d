/*
 * Turns a local SVG file, plain or gzip-compressed, into a frozen BitmapSource with transparency.
 * TryLoad checks the file size, decodes the bytes to text and parses it with
 * SvgConverter.LoadXmlDocument. It then sizes the output from viewBox and width/height and walks
 * the element tree into a DrawingVisual, which RenderTargetBitmap rasterizes. During the walk,
 * each element gets a cloned SvgStyle carrying inherited presentation attributes and a Matrix
 * holding the accumulated transform. A gradient map built once by ParseDefs resolves url(#id)
 * paints, and one RenderGuard shared by the whole render limits depth, use cycles and total
 * visits. Most helper parsers return a default, null or a skipped element on input they cannot
 * read, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using App.Redaction;

namespace TelraNia
{
    /// <summary>
    /// SVG 光栅化加载器：把本地 SVG 文件画成 BitmapSource，供封面和缩略图共用。
    ///
    /// 渲染管线：
    /// XML 解析 → viewBox/宽高换算等比缩放 → DrawingVisual（DrawingContext）
    /// → RenderTargetBitmap 光栅化 → BitmapSource（带透明通道）。
    /// </summary>
    public static class SvgImageLoader
    {
        /// <summary>
        /// 光栅化最大边长（像素）。封面/缩略图不需要更大，再大只会多吃内存，所以统一卡死。
        /// </summary>
        private const int MaxEdge = 2048;

        // 本地 SVG 文件体积上限。
        // SVG 输入可能来自不可信来源，XML 解析前必须先卡住原始体积和解压后体积，
        // 避免 DTD/实体/图片素材制造内存放大。
        internal const long MaxSvgBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Applied by DecompressGzipToText to the inflated output, separately from MaxSvgBytes,
        /// which only limits the compressed file on disk.
        /// </summary>
        internal const long MaxSvgUncompressedBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Checks only the on-disk length before anything is read; the InvalidDataException reaches
        /// TryLoad's catch and becomes err. FileInfo.Length throws for a missing file, which is why
        /// TryLoad tests File.Exists first.
        /// </summary>
        internal static void ValidateFileSize(string path)
        {
            if (new FileInfo(path).Length > MaxSvgBytes)
                throw new InvalidDataException("SVG 文件太大（超过 64 MB），没有读取。");
        }

        /// <summary>
        /// Inflates .svgz data in 64 KB chunks and checks the running total before each write, so
        /// the buffered output never grows past MaxSvgUncompressedBytes. With 64 MB = 1024 × 65536,
        /// exactly 1024 full chunks are still accepted, and any further byte throws.
        /// </summary>
        internal static string DecompressGzipToText(byte[] bytes)
        {
            using (var input = new MemoryStream(bytes))
            using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > MaxSvgUncompressedBytes)
                        throw new InvalidDataException("SVG 解压后太大（超过 64 MB），没有读取。");
                    output.Write(buffer, 0, read);
                }
                // Inflated bytes go through the same charset rule as uncompressed files.
                return DecodeSvgBytesForXml(output.ToArray());
            }
        }

        /// <summary>
        /// Returns the SVG text for XML parsing by trying strict UTF-8 first and falling back only
        /// when the bytes are not valid UTF-8.
        /// </summary>
        private static string DecodeSvgBytesForXml(byte[] data)
        {
            // SVG/XML 默认按 UTF-8 读。中文 Windows 的 ANSI 代码页常是 GBK，按它读会把
            // UTF-8 中文字符拆成错误字符。这里先严格按 UTF-8 解码，只有字节真不是 UTF-8 时才兜底本地代码页。
            try
            {
                // The second constructor argument makes invalid byte sequences throw
                // DecoderFallbackException instead of silently becoming replacement characters.
                // That exception is the signal for the fallback below.
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                // Reached only after strict UTF-8 decoding fails. Whatever Encoding.Default
                // produces is returned unchecked, so a wrong guess shows up as garbled text rather
                // than as an error.
                return System.Text.Encoding.Default.GetString(data);
            }
        }

        /// <summary>
        /// 从本地 SVG 文件读出 BitmapSource。失败时 img=null 并给出原因。
        /// </summary>
        public static bool TryLoad(string path, out BitmapSource img, out string err)
        {
            // Both outs are cleared first, so every early return and the catch leave img null.
            img = null;
            err = null;
            try
            {
                // The existence check comes before ReadSvgText so that FileInfo.Length in
                // ValidateFileSize is not asked about a missing file.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { err = "文件不存在"; return false; }
                // Size-limit and decoding exceptions from ReadSvgText, as well as XML parse
                // errors, fall through to the catch below and come back as err.
                var xdoc = SvgConverter.LoadXmlDocument(ReadSvgText(path));
                var svgEl = xdoc.Root;
                // Compares only the local name, ignoring case, so an svg root is accepted with or
                // without the SVG namespace.
                if (svgEl == null || svgEl.Name.LocalName.ToLowerInvariant() != "svg")
                { err = "这不是一个 SVG 文件"; return false; }

                // viewBox（minX minY w h）与 width/height（可能带单位 px/pt/mm 或 %）。
                // 取舍：相对单位（%）一律按 viewBox 比例对待。
                double vbMinX = 0, vbMinY = 0, vbW = 0, vbH = 0;
                string vb = GetAttributeValue(svgEl, "viewBox");
                if (!string.IsNullOrWhiteSpace(vb))
                {
                    // The viewBox is used only with at least four numbers and positive width and
                    // height. For example, "0 0 0 100" is ignored and the width/height fallback
                    // below applies.
                    var nums = ParseNumberList(vb);
                    if (nums.Count >= 4 && nums[2] > 0 && nums[3] > 0)
                    { vbMinX = nums[0]; vbMinY = nums[1]; vbW = nums[2]; vbH = nums[3]; }
                }
                // ParseLength returns 0 for missing, percentage or unparseable values, so 0 here
                // means "not given".
                double wAttr = ParseLength(GetAttributeValue(svgEl, "width"));
                double hAttr = ParseLength(GetAttributeValue(svgEl, "height"));
                // With no usable viewBox, the user-space box comes from width/height, defaulting
                // to 300 by 150. For example, width="200" alone gives a 200×150 box at origin 0,0.
                if (vbW <= 0 || vbH <= 0)
                {
                    vbW = wAttr > 0 ? wAttr : 300;
                    vbH = hAttr > 0 ? hAttr : 150;
                    vbMinX = vbMinY = 0;
                }
                // Explicit width/height decide the output aspect ratio over the viewBox. For
                // example, width="100mm" gives svgW ≈ 377.95 px even if the viewBox is 0 0 10 10.
                double svgW = wAttr > 0 ? wAttr : vbW;
                double svgH = hAttr > 0 ? hAttr : vbH;

                // 光栅化尺寸：按 SVG 自身长宽比，长边卡到 MaxEdge；非正数兜底 1。
                double scale = Math.Min(MaxEdge / Math.Max(svgW, svgH), 4.0);
                // The scale grows the longer side toward MaxEdge but never enlarges more than 4×.
                // A 100×50 SVG gets min(20.48, 4) = 4, so 400×200; a 4000×1000 SVG gets 0.512, so
                // 2048×512. A NaN, infinite or non-positive result falls back to 1:1.
                if (!(scale > 0) || double.IsInfinity(scale)) scale = 1;
                int renderW = Math.Max(1, (int)Math.Round(svgW * scale));
                int renderH = Math.Max(1, (int)Math.Round(svgH * scale));
                // Second pass for cases where the pixel size still exceeds MaxEdge, for example
                // after the 1:1 fallback. A 5000×2500 result gets fit = 0.4096 and becomes
                // 2048×1024.
                if (renderW > MaxEdge || renderH > MaxEdge)
                {
                    double fit = Math.Min(MaxEdge / (double)renderW, MaxEdge / (double)renderH);
                    renderW = Math.Max(1, (int)Math.Round(renderW * fit));
                    renderH = Math.Max(1, (int)Math.Round(renderH * fit));
                }

                // viewBox → 输出画布的等比变换（contain），居中留白。
                double s = Math.Min(renderW / vbW, renderH / vbH);
                // s fits the whole viewBox inside the canvas (contain), and dx/dy split the
                // leftover space equally. A viewBox of 100×50 on a 400×400 canvas gives s = 4,
                // drawn size 400×200, dx = 0, dy = 100.
                double dx = (renderW - vbW * s) / 2.0, dy = (renderH - vbH * s) / 2.0;
                // With WPF's row-vector points, x' = s·(x − vbMinX) + dx, so the viewBox corner
                // (vbMinX, vbMinY) lands at (dx, dy).
                var baseMatrix = new Matrix(s, 0, 0, s, dx - vbMinX * s, dy - vbMinY * s);

                var drawing = new DrawingVisual();
                using (var dc = drawing.RenderOpen())
                {
                    // Every draw call in the traversal is clipped to the output rectangle; the
                    // clip is popped before the context closes.
                    dc.PushClip(new RectangleGeometry(new Rect(0, 0, renderW, renderH)));
                    // The root's own presentation attributes are layered over the SVG defaults to
                    // form the starting style.
                    var defaults = InheritableStyle(svgEl, new SvgStyle());
                    // Gradients are parsed once per load. A fresh RenderGuard gives each load its
                    // own node budget, and the same guard instance is passed down the whole
                    // recursion.
                    RenderElement(dc, svgEl, defaults, baseMatrix, xdoc, ParseDefs(xdoc), new RenderGuard());
                    dc.Pop();
                }

                // At 96 DPI one drawing unit is one pixel. Pbgra32 keeps a premultiplied alpha
                // channel, so undrawn areas stay transparent.
                var target = new RenderTargetBitmap(renderW, renderH, 96.0, 96.0, PixelFormats.Pbgra32);
                target.Render(drawing);
                // Freezing makes the bitmap read-only, so it can be handed to other threads.
                target.Freeze();
                img = target;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, rendering or size checks ends here, and its message
                // is reported instead of being thrown to the caller.
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the file's SVG text; a leading 0x1F 0x8B gzip signature routes the bytes through
        /// decompression first.
        /// </summary>
        private static string ReadSvgText(string path)
        {
            // The size limit is enforced before ReadAllBytes loads the whole file into memory.
            ValidateFileSize(path);
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                return DecompressGzipToText(bytes);

            return DecodeSvgBytesForXml(bytes);
        }

        // ---------- 样式继承（presentation attributes 的子集） ----------

        internal sealed class SvgStyle
        {
            /// <summary>
            /// Paints stay as raw strings and are resolved only at draw time, so currentColor and
            /// url(#id) are interpreted with the element's final style.
            /// </summary>
            public string Fill = "black";           // SVG 属性默认值
            public string Stroke = "none";
            public double StrokeWidth = 1;
            /// <summary>
            /// Opacity is multiplied down the tree in InheritableStyle, while FillOpacity and
            /// StrokeOpacity are replaced by each element that sets them.
            /// </summary>
            public double Opacity = 1;
            public double FillOpacity = 1;
            public double StrokeOpacity = 1;
            public string Color = "black";
            public double FontSize = 16;
            public string FontFamily = "Segoe UI";
            public bool Bold;
            public string TextAnchor = "start";
            public string DashArray = "";           // none 或空 = 实线
            /// <summary>
            /// A shallow copy is enough because every field is a value type or an immutable string.
            /// </summary>
            public SvgStyle Clone() { return (SvgStyle)MemberwiseClone(); }
        }

        /// <summary>
        /// One parsed linearGradient. Its coordinates are fractions of the bounding box unless
        /// UserSpace is set. Stops are kept in document order as offset plus color, with
        /// stop-opacity already folded into alpha.
        /// </summary>
        private sealed class GradientDefinition
        {
            public double X1, Y1, X2, Y2;
            public bool UserSpace;                  // gradientUnits 默认 objectBoundingBox
            public readonly List<KeyValuePair<double, System.Windows.Media.Color>> Stops
                = new List<KeyValuePair<double, System.Windows.Media.Color>>();
        }

        /// <summary>
        /// Scans the whole document, not only defs, for linearGradient elements with an id. Ids
        /// compare case-insensitively, and the first definition of an id wins. No other gradient
        /// kind is added, so a url() pointing to a radialGradient resolves to no paint.
        /// </summary>
        private static Dictionary<string, GradientDefinition> ParseDefs(XDocument doc)
        {
            var map = new Dictionary<string, GradientDefinition>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return map;
            foreach (var e in doc.Descendants())
            {
                if (e.Name.LocalName.ToLowerInvariant() != "lineargradient") continue;
                string id = GetAttributeValue(e, "id");
                if (string.IsNullOrEmpty(id) || map.ContainsKey(id)) continue;
                var g = new GradientDefinition();
                // Compares the gradientUnits attribute against userSpaceOnUse without regard to
                // case.
                g.UserSpace = string.Equals(GetAttributeValue(e, "gradientUnits"), "userSpaceOnUse", StringComparison.OrdinalIgnoreCase);
                // Missing coordinates give x1=0, y1=0, x2=1, y2=0, i.e. a left-to-right horizontal
                // gradient.
                g.X1 = ParseGradientCoord(GetAttributeValue(e, "x1"), 0);
                g.Y1 = ParseGradientCoord(GetAttributeValue(e, "y1"), 0);
                g.X2 = ParseGradientCoord(GetAttributeValue(e, "x2"), 1);
                g.Y2 = ParseGradientCoord(GetAttributeValue(e, "y2"), 0);
                foreach (var st in e.Elements())
                {
                    if (st.Name.LocalName.ToLowerInvariant() != "stop") continue;
                    // Declarations in the stop's style attribute take precedence over the
                    // stop-color and stop-opacity attributes.
                    var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string styleStr = GetAttributeValue(st, "style");
                    if (!string.IsNullOrEmpty(styleStr))
                    {
                        foreach (var part in styleStr.Split(';'))
                        {
                            int ci = part.IndexOf(':');
                            if (ci > 0) props[part.Substring(0, ci).Trim()] = part.Substring(ci + 1).Trim();
                        }
                    }
                    string sc = props.ContainsKey("stop-color") ? props["stop-color"] : GetAttributeValue(st, "stop-color");
                    string so = props.ContainsKey("stop-opacity") ? props["stop-opacity"] : GetAttributeValue(st, "stop-opacity");
                    var color = Colors.Black;
                    // A color that fails to parse leaves black, because TryParseColor sets its out
                    // value to black on every failure path.
                    if (!string.IsNullOrWhiteSpace(sc)) TryParseColor(sc, "black", out color);
                    // Missing stop-opacity means 1; other values are clamped to 0..1.
                    double sOp = string.IsNullOrWhiteSpace(so) ? 1.0 : Clamp01(ParseFirstNumber(so, 1.0));
                    // A missing offset becomes 0 for the first stop and 1 for later ones. With
                    // offset "50%" and stop-opacity 0.5 on an opaque color, the stop gets offset
                    // 0.5 and alpha round(127.5) = 128.
                    g.Stops.Add(new KeyValuePair<double, System.Windows.Media.Color>(
                        ParseGradientCoord(GetAttributeValue(st, "offset"), g.Stops.Count == 0 ? 0 : 1),
                        System.Windows.Media.Color.FromArgb((byte)Math.Round(color.A * sOp), color.R, color.G, color.B)));
                }
                // Reached only for the first gradient with a given id, because duplicates were
                // skipped above.
                map[id] = g;
            }
            return map;
        }

        /// <summary>
        /// Reads one gradient number, where a trailing % means a fraction. "25%" and "0.25" both
        /// give 0.25, and an empty or non-numeric value gives the fallback.
        /// </summary>
        private static double ParseGradientCoord(string raw, double fallback)
        {
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            string t = raw.Trim();
            bool percent = t.EndsWith("%", StringComparison.Ordinal);
            double n = ParseFirstNumber(percent ? t.Substring(0, t.Length - 1) : t, fallback);
            return percent ? n / 100.0 : n;
        }

        /// <summary>
        /// Turns a fill value into a frozen brush, or null meaning "do not fill". Null comes back
        /// for none, an unknown gradient id, an unparseable color or zero resulting alpha. bounds
        /// matters only for user-space gradients.
        /// </summary>
        private static Brush ResolvePaint(string raw, SvgStyle st, Dictionary<string, GradientDefinition> defs, Rect bounds)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            string t = raw.Trim();
            if (t.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            {
                int hash = t.IndexOf('#');
                // The closing parenthesis is searched for after the '#', so the id is the text
                // between them. For example, url(#g1) gives g1.
                int close = t.IndexOf(')', hash < 0 ? 0 : hash);
                if (hash < 0 || close <= hash) return null;
                string id = t.Substring(hash + 1, close - hash - 1).Trim();
                GradientDefinition gs;
                return defs.TryGetValue(id, out gs) ? ToGradientBrush(gs, st, bounds) : null;
            }
            System.Windows.Media.Color col;
            // currentColor is resolved against the inherited color property.
            if (!TryParseColor(t, st.Color, out col)) return null;
            // fill-opacity / opacity 烘进颜色 alpha（不用 Brush.Opacity，保证可 Freeze）。
            byte a = (byte)Math.Round(col.A * Clamp01(st.Opacity) * Clamp01(st.FillOpacity));
            // A fully transparent fill yields null so that, together with a null pen, the element
            // is skipped entirely.
            if (a <= 0) return null;
            var sb = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, col.R, col.G, col.B));
            sb.Freeze();
            return sb;
        }

        /// <summary>
        /// Builds a frozen bounding-box-relative brush from a gradient definition, or null when
        /// there are no stops or every stop ends up transparent.
        /// </summary>
        private static LinearGradientBrush ToGradientBrush(GradientDefinition gs, SvgStyle st, Rect bounds)
        {
            if (gs == null || gs.Stops.Count == 0) return null;
            double x1 = gs.X1, y1 = gs.Y1, x2 = gs.X2, y2 = gs.Y2;
            if (gs.UserSpace)
            {
                // 坐标在用户空间：按包围盒换算成相对坐标。
                double w = Math.Abs(bounds.Width) < 1e-6 ? 1 : bounds.Width;
                // User-space coordinates are converted into fractions of the geometry's bounds. A
                // zero width or height counts as 1 to avoid dividing by zero. Example: x1=50,
                // x2=150 with bounds X=50 and Width=200 gives 0 and 0.5.
                double h = Math.Abs(bounds.Height) < 1e-6 ? 1 : bounds.Height;
                x1 = (x1 - bounds.X) / w; y1 = (y1 - bounds.Y) / h;
                x2 = (x2 - bounds.X) / w; y2 = (y2 - bounds.Y) / h;
            }
            // Element opacity and fill-opacity are combined into one factor that is applied to
            // every stop below.
            double opacity = Clamp01(st.Opacity) * Clamp01(st.FillOpacity);
            // 颜色和 opacity 一起烘进 alpha（与 SolidColorBrush 同一原则），不用 Brush.Opacity；
            // stop-opacity 在解析时已经算进每个颜色停。
            var final = new LinearGradientBrush
            {
                StartPoint = new Point(x1, y1),
                EndPoint = new Point(x2, y2),
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                SpreadMethod = GradientSpreadMethod.Pad,
            };
            // The largest stop alpha is tracked so that an all-transparent gradient returns null,
            // the same rule ResolvePaint applies to solid colors.
            byte maxA = 0;
            foreach (var kv in gs.Stops)
            {
                // Example: a stop with alpha 255 and combined opacity 0.4 becomes alpha 102.
                byte ta = (byte)Math.Round(kv.Value.A * opacity);
                if (ta > maxA) maxA = ta;
                final.GradientStops.Add(new GradientStop(
                    System.Windows.Media.Color.FromArgb(ta, kv.Value.R, kv.Value.G, kv.Value.B), kv.Key));
            }
            if (maxA == 0) return null;
            final.Freeze();
            return final;
        }

        /// <summary>
        /// Builds the stroke pen, or null when stroke is none, unparseable, fully transparent or
        /// has no positive width. Caps and joins are always round.
        /// </summary>
        private static System.Windows.Media.Pen ResolveStroke(SvgStyle st)
        {
            if (string.IsNullOrWhiteSpace(st.Stroke) || st.Stroke.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            System.Windows.Media.Color col;
            if (!TryParseColor(st.Stroke, st.Color, out col)) return null;
            byte a = (byte)Math.Round(col.A * Clamp01(st.Opacity) * Clamp01(st.StrokeOpacity));
            // A stroke-width of zero or less disables the stroke just as transparency does.
            if (a <= 0 || st.StrokeWidth <= 0) return null;
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, col.R, col.G, col.B));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, st.StrokeWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            // An empty array, and "none", which contains no numbers, give a solid line.
            var dashes = ParseNumberList(st.DashArray);
            // WPF dash lengths are multiples of the pen thickness, so SVG user-unit dashes are
            // divided by the width. Example: "6 3" at width 2 becomes 3 and 1.5. An array of only
            // zeros stays solid.
            if (dashes.Count > 0 && dashes.Any(d => d > 0))
                pen.DashStyle = new DashStyle(dashes.Select(d => d / Math.Max(0.001, st.StrokeWidth)).ToList(), 0);
            return pen;
        }

        // 颜色解析：#RGB/#RGBA/#RRGGBB/#RRGGBBAA、rgb()/rgba()、CSS 颜色名。
        internal static bool TryParseColor(string s, string currentColor, out System.Windows.Media.Color result)
        {
            // Every false return leaves result as opaque black, which callers rely on as their
            // fallback color.
            result = Colors.Black;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            // currentColor is replaced by the caller's color string before the format checks, so
            // that string can itself be hex, rgb() or a name.
            if (t.Equals("currentColor", StringComparison.OrdinalIgnoreCase)) t = currentColor ?? "black";
            if (t.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return false;  // 渐变引用不在这里解析，交给调用方兜底
            if (t.StartsWith("#", StringComparison.Ordinal))
            {
                string h = t.Substring(1);
                try
                {
                    // Short forms double each digit, so "#f80" gives (255, 136, 0). In the 4- and
                    // 8-digit forms the alpha comes last, as in CSS, and is moved to the first
                    // argument of FromArgb.
                    if (h.Length == 3)
                        result = System.Windows.Media.Color.FromRgb(HexPair(h[0]), HexPair(h[1]), HexPair(h[2]));
                    else if (h.Length == 4)
                        result = System.Windows.Media.Color.FromArgb(HexPair(h[3]), HexPair(h[0]), HexPair(h[1]), HexPair(h[2]));
                    else if (h.Length == 6)
                        result = System.Windows.Media.Color.FromRgb(
                            Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
                    else if (h.Length == 8)
                        result = System.Windows.Media.Color.FromArgb(
                            Convert.ToByte(h.Substring(6, 2), 16), Convert.ToByte(h.Substring(0, 2), 16),
                            Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
                    else return false;
                    return true;
                }
                catch { return false; }
            }
            // Uses only the first three numbers found, each rounded and clamped to 0..255, so
            // rgb(300, -5, 127.5) gives (255, 0, 128).
            if (t.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                var n = ParseNumberList(t);
                if (n.Count >= 3) { result = System.Windows.Media.Color.FromRgb(ByteClamp(n[0]), ByteClamp(n[1]), ByteClamp(n[2])); return true; }
                return false;
            }
            try
            {
                // 颜色名交给 WPF ColorConverter；认不出的字符串回退到调用方 fallback。
                object cObj = System.Windows.Media.ColorConverter.ConvertFromString(t);
                // Named colors such as "red" are resolved by ColorConverter; anything it rejects
                // falls through to false.
                if (cObj is System.Windows.Media.Color) { var cc = (System.Windows.Media.Color)cObj; result = cc; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Expands one hex digit to a full byte by multiplying by 17, so 'a' (10) becomes 170 =
        /// 0xAA. A non-hex character throws, which the caller's try turns into false.
        /// </summary>
        private static byte HexPair(char c) { return (byte)(Convert.ToInt32(c.ToString(), 16) * 17); }
        /// <summary>
        /// Rounds and clamps to 0..255, e.g. 300 → 255 and −5 → 0.
        /// </summary>
        private static byte ByteClamp(double v) { return (byte)Math.Max(0, Math.Min(255, Math.Round(v))); }

        // ---------- 变换：完整矩阵（translate/scale/rotate/matrix/skewX/skewY 取积） ----------

        internal static Matrix ParseTransform(XElement e)
        {
            // Each transform function is read left to right and prepended to the result. With
            // WPF's row-vector points, the last listed function is applied to the point first.
            // Example: "translate(10,0) scale(2)" maps (1,0) to (2,0) and then to (12,0). Unknown
            // names or too few arguments contribute the identity matrix.
            var result = Matrix.Identity;
            string t = GetAttributeValue(e, "transform");
            if (string.IsNullOrWhiteSpace(t)) return result;
            foreach (Match m in Regex.Matches(t, @"([a-zA-Z]+)\s*\(([^)]*)\)"))
            {
                string op = m.Groups[1].Value.ToLowerInvariant();
                var args = ParseNumberList(m.Groups[2].Value);
                Matrix m2 = Matrix.Identity;
                switch (op)
                {
                    case "translate":
                        if (args.Count >= 1) m2 = new Matrix(1, 0, 0, 1, args[0], args.Count > 1 ? args[1] : 0);
                        break;
                    case "scale":
                        if (args.Count >= 1) m2 = new Matrix(args[0], 0, 0, args.Count > 1 ? args[1] : args[0], 0, 0);
                        break;
                    case "rotate":
                        if (args.Count >= 1)
                        {
                            double rad = args[0] * Math.PI / 180.0;
                            // Maps x' = x·cos − y·sin and y' = x·sin + y·cos, so a positive angle
                            // turns clockwise on the y-down canvas.
                            var rot = new Matrix(Math.Cos(rad), Math.Sin(rad), -Math.Sin(rad), Math.Cos(rad), 0, 0);
                            if (args.Count >= 3)
                            {
                                var toOrigin = new Matrix(1, 0, 0, 1, -args[1], -args[2]);
                                var back = new Matrix(1, 0, 0, 1, args[1], args[2]);
                                // rotate(a, cx, cy): the point is moved so (cx, cy) is at the
                                // origin, rotated, and moved back, in that order.
                                m2 = Matrix.Multiply(Matrix.Multiply(toOrigin, rot), back);
                            }
                            else m2 = rot;
                        }
                        break;
                    case "matrix":
                        if (args.Count >= 6) m2 = new Matrix(args[0], args[1], args[2], args[3], args[4], args[5]);
                        break;
                    case "skewx":
                        // skewX shifts x by y·tan(angle); skewY below shifts y by x·tan(angle).
                        if (args.Count >= 1) m2 = new Matrix(1, 0, Math.Tan(args[0] * Math.PI / 180.0), 1, 0, 0);
                        break;
                    case "skewy":
                        if (args.Count >= 1) m2 = new Matrix(1, Math.Tan(args[0] * Math.PI / 180.0), 0, 1, 0, 0);
                        break;
                }
                result = Matrix.Multiply(m2, result);
            }
            return result;
        }

        // ---------- path `d` 解析（H V C S Q T A 全支持） ----------

        internal static PathGeometry ParsePathData(string d)
        {
            // Builds WPF geometry from SVG path data. cur is the current point, figStart is where
            // Z returns to, lastCtrl is the control point S and T reflect, and cmd stays set so
            // extra argument groups repeat it. For example, "L 1 1 2 2" draws two lines.
            var geo = new PathGeometry();
            PathFigure fig = null;
            Point cur = default(Point), figStart = default(Point);
            Point lastCtrl = default(Point);
            char lastCmd = '\0';
            char cmd = '\0';
            int i = 0;

            while (i < d.Length)
            {
                char ch = d[i];
                // A letter selects the command. Numbers without a new letter reuse the previous
                // one, and anything before the first command is skipped.
                if (char.IsLetter(ch)) { cmd = ch; i++; }
                else if (char.IsWhiteSpace(ch) || ch == ',') { i++; continue; }
                else if (cmd == 0) { i++; continue; }

                // Lower-case commands take coordinates relative to cur; the upper-case form
                // selects the case below.
                char C = char.ToUpperInvariant(cmd);
                bool rel = char.IsLower(cmd);

                // Z marks the current figure closed and returns cur to its start. It clears cmd,
                // so stray numbers after Z are skipped until the next letter.
                if (C == 'Z')
                {
                    if (fig != null) { fig.IsClosed = true; cur = figStart; }
                    lastCmd = cmd; cmd = '\0';
                    continue;
                }

                // Argument count per group, for example 7 for A: rx ry rotation large-arc sweep x
                // y.
                int need = C == 'M' || C == 'L' || C == 'T' ? 2
                    : C == 'H' || C == 'V' ? 1
                    : C == 'S' || C == 'Q' ? 4
                    : C == 'C' ? 6
                    : C == 'A' ? 7 : 0;
                // Unknown letters are skipped. Because cmd still holds the unknown letter, the
                // numbers after it are skipped one character at a time.
                if (!"MLHVCSQTA".Contains(C.ToString())) { i++; continue; }

                var p = new List<double>();
                // Remembers where this argument group began, so a failed read can restart the skip
                // from there.
                int save = i;
                bool ok = true;
                for (int k = 0; k < need; k++)
                {
                    SkipSep(d, ref i);
                    double v;
                    if (!ParseDouble(d, ref i, out v)) { ok = false; break; }
                    p.Add(v);
                }
                // An incomplete group drops the whole command and skips to the next letter, so "L
                // 10" with no second number draws nothing.
                if (!ok)
                {
                    i = save; cmd = '\0';
                    // fail-soft：跳到下一个命令字母
                    while (i < d.Length && !char.IsLetter(d[i])) i++;
                    continue;
                }

                switch (C)
                {
                    case 'M':
                    {
                        // The move target is absolute for M and relative to cur for m; either way
                        // it starts a new figure.
                        Point np = new Point(p[0], p[1]);
                        if (rel) np = new Point(cur.X + p[0], cur.Y + p[1]);
                        fig = new PathFigure { StartPoint = np, IsClosed = false, IsFilled = true };
                        geo.Figures.Add(fig);
                        cur = figStart = np;
                        // Extra coordinate pairs after a moveto are implicit lineto commands of
                        // the same relativity.
                        cmd = rel ? 'l' : 'L';
                        break;
                    }
                    default:
                        // A path that starts with a drawing command gets a figure starting at cur,
                        // which is (0,0) if nothing has been drawn yet.
                        if (fig == null) { fig = new PathFigure { StartPoint = cur, IsClosed = false, IsFilled = true }; geo.Figures.Add(fig); }
                        switch (C)
                        {
                            case 'L':
                            {
                                Point np = new Point(p[0], p[1]);
                                if (rel) np = new Point(cur.X + p[0], cur.Y + p[1]);
                                fig.Segments.Add(new LineSegment(np, true));
                                cur = np;
                                break;
                            }
                            case 'H':
                            {
                                double x = rel ? cur.X + p[0] : p[0];
                                Point np = new Point(x, cur.Y);
                                fig.Segments.Add(new LineSegment(np, true));
                                cur = np;
                                break;
                            }
                            case 'V':
                            {
                                double y = rel ? cur.Y + p[0] : p[0];
                                Point np = new Point(cur.X, y);
                                fig.Segments.Add(new LineSegment(np, true));
                                cur = np;
                                break;
                            }
                            case 'C':
                            {
                                Point c1 = new Point(p[0], p[1]), c2 = new Point(p[2], p[3]), ep = new Point(p[4], p[5]);
                                if (rel) { c1 = new Point(cur.X + c1.X, cur.Y + c1.Y); c2 = new Point(cur.X + c2.X, cur.Y + c2.Y); ep = new Point(cur.X + ep.X, cur.Y + ep.Y); }
                                fig.Segments.Add(new BezierSegment(c1, c2, ep, true));
                                // The second control point is kept so that a following S can
                                // mirror it.
                                lastCtrl = c2; cur = ep;
                                break;
                            }
                            case 'S':
                            {
                                // The first control point is the reflection of the previous one
                                // through cur. For example, cur (10,10) and lastCtrl (8,6) give
                                // (12,14). After a command that is not C or S, it is cur itself.
                                Point first = (lastCmd == 'C' || lastCmd == 'c' || lastCmd == 'S' || lastCmd == 's')
                                    ? new Point(2 * cur.X - lastCtrl.X, 2 * cur.Y - lastCtrl.Y) : cur;
                                Point c2 = new Point(p[0], p[1]), ep = new Point(p[2], p[3]);
                                if (rel) { c2 = new Point(cur.X + c2.X, cur.Y + c2.Y); ep = new Point(cur.X + ep.X, cur.Y + ep.Y); }
                                fig.Segments.Add(new BezierSegment(first, c2, ep, true));
                                lastCtrl = c2; cur = ep;
                                break;
                            }
                            case 'Q':
                            {
                                Point c = new Point(p[0], p[1]), ep = new Point(p[2], p[3]);
                                if (rel) { c = new Point(cur.X + c.X, cur.Y + c.Y); ep = new Point(cur.X + ep.X, cur.Y + ep.Y); }
                                fig.Segments.Add(new QuadraticBezierSegment(c, ep, true));
                                lastCtrl = c; cur = ep;
                                break;
                            }
                            case 'T':
                            {
                                // Same reflection as S, but only after Q or T; otherwise the
                                // control point equals cur.
                                Point c = (lastCmd == 'Q' || lastCmd == 'q' || lastCmd == 'T' || lastCmd == 't')
                                    ? new Point(2 * cur.X - lastCtrl.X, 2 * cur.Y - lastCtrl.Y) : cur;
                                Point ep = new Point(p[0], p[1]);
                                if (rel) ep = new Point(cur.X + ep.X, cur.Y + ep.Y);
                                fig.Segments.Add(new QuadraticBezierSegment(c, ep, true));
                                lastCtrl = c; cur = ep;
                                break;
                            }
                            case 'A':
                            {
                                // Radii are made non-negative, and a zero radius draws a straight
                                // line to the endpoint. Any nonzero flag counts as set, and
                                // sweep=1 becomes Clockwise on the y-down canvas.
                                double rx = Math.Abs(p[0]), ry = Math.Abs(p[1]);
                                double rot = p[2];
                                bool large = p[3] != 0, sweep = p[4] != 0;
                                Point ep = new Point(p[5], p[6]);
                                if (rel) ep = new Point(cur.X + ep.X, cur.Y + ep.Y);
                                if (rx <= 0 || ry <= 0) fig.Segments.Add(new LineSegment(ep, true));
                                else fig.Segments.Add(new ArcSegment(ep, new Size(rx, ry), rot, large,
                                    sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
                                cur = ep;
                                break;
                            }
                        }
                        break;
                }
                // 记录「上一条命令」，下一轮 S/T 据此决定是否镜像控制点
                lastCmd = cmd;
            }
            // May contain no figures when d had no usable commands; callers still draw it, which
            // then produces nothing.
            return geo;
        }

        /// <summary>
        /// Advances past whitespace and commas, the only separators path data uses between numbers.
        /// </summary>
        private static void SkipSep(string d, ref int i)
        {
            while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
        }

        /// <summary>
        /// Scans one number in SVG's compact syntax without separators. "10-5" reads as 10 then −5,
        /// and ".5.5" as .5 then .5, because a second dot ends the number. At least one digit is
        /// required. An exponent is consumed only when digits follow it, so for "1e" only "1" is
        /// taken.
        /// </summary>
        private static bool ParseDouble(string d, ref int i, out double value)
        {
            value = 0;
            SkipSep(d, ref i);
            int start = i;
            if (i < d.Length && (d[i] == '+' || d[i] == '-')) i++;
            bool any = false;
            while (i < d.Length && char.IsDigit(d[i])) { i++; any = true; }
            if (i < d.Length && d[i] == '.')
            {
                i++;
                while (i < d.Length && char.IsDigit(d[i])) { i++; any = true; }
            }
            if (!any) { i = start; return false; }
            if (i < d.Length && (d[i] == 'e' || d[i] == 'E'))
            {
                int save = i; i++;
                if (i < d.Length && (d[i] == '+' || d[i] == '-')) i++;
                bool ed = false;
                while (i < d.Length && char.IsDigit(d[i])) { i++; ed = true; }
                if (!ed) i = save;
            }
            // The invariant culture keeps "." as the decimal separator whatever the user's locale
            // is.
            return double.TryParse(d.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // ---------- 数值 / 长度 / 属性小工具 ----------

        internal static List<double> ParseNumberList(string s)
        {
            // Pulls every number out of arbitrary text and ignores everything else. "45 10,20"
            // gives [45, 10, 20], "1e3" gives 1000, "10px" gives 10, and "1.2.3" gives 1.2 and .3.
            // Null or empty input gives an empty list.
            var list = new List<double>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (Match m in Regex.Matches(s, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?"))
            {
                double v;
                if (double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// Returns the first number in the text, ignoring any suffix, so "50%" gives 50. The
        /// default is returned when there is no number.
        /// </summary>
        internal static double ParseFirstNumber(string s, double dflt)
        {
            if (string.IsNullOrWhiteSpace(s)) return dflt;
            var nums = ParseNumberList(s);
            return nums.Count > 0 ? nums[0] : dflt;
        }

        // 长度：支持 px/pt/pc/mm/cm/in/% 与裸数字（裸数字按 CSS px 语义=1）。
        // 百分比在顶层 width/height 上无意义，按 0 处理（调用方用 viewBox 兜底）。
        internal static double ParseLength(string s)
        {
            // Converts to CSS pixels at 96 per inch. "12pt" gives 16, "2in" gives 192, "10mm" ≈
            // 37.8, and any percentage gives 0. Units match without regard to case. Other suffixes
            // such as em are not in the list, so their number is taken as pixels.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();
            double factor = 1;
            foreach (var unit in new[] { "px", "pt", "pc", "mm", "cm", "in", "%" })
            {
                if (!s.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) continue;
                s = s.Substring(0, s.Length - unit.Length).Trim();
                // 1pc = 12pt = 16px.
                if (unit == "pt") factor = 96.0 / 72.0;
                else if (unit == "pc") factor = 16.0;
                else if (unit == "mm") factor = 96.0 / 25.4;
                else if (unit == "cm") factor = 96.0 / 2.54;
                else if (unit == "in") factor = 96.0;
                else if (unit == "%") return 0;
                break;
            }
            return ParseFirstNumber(s, 0) * factor;
        }

        /// <summary>
        /// Keeps only the first family in a CSS list and strips quotes, so "'Noto Sans', Arial"
        /// gives Noto Sans. Empty input falls back to Segoe UI.
        /// </summary>
        private static string FirstFontFamily(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Segoe UI";
            string first = raw.Split(',')[0].Trim().Trim('\'', '"');
            return first.Length > 0 ? first : "Segoe UI";
        }

        /// <summary>
        /// NaN counts as 0, so a bad opacity hides paint instead of passing NaN into alpha
        /// arithmetic.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v)) return 0;
            return Math.Max(0, Math.Min(1, v));
        }

        /// <summary>
        /// Matches the local name without regard to case or namespace, so "href" also finds
        /// xlink:href. If several match, the first in document order wins; null means absent.
        /// </summary>
        internal static string GetAttributeValue(XElement e, string name)
        {
            var a = e.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a.Value;
        }

        /// <summary>
        /// 文档内元素按 id 建索引，供 use 的 href="#id" 解引用；按 XDocument 弱引用缓存。
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<XDocument, Dictionary<string, XElement>> UseIdMap
            = new System.Runtime.CompilerServices.ConditionalWeakTable<XDocument, Dictionary<string, XElement>>();

        /// <summary>
        /// Unlike ParseDefs, ids here are case-sensitive; for duplicate ids the first element in
        /// document order is kept.
        /// </summary>
        private static Dictionary<string, XElement> BuildIdMap(XDocument doc)
        {
            var map = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var el in doc.Descendants())
            {
                string id = GetAttributeValue(el, "id");
                if (string.IsNullOrEmpty(id) || map.ContainsKey(id)) continue;
                map[id] = el;
            }
            return map;
        }

        /// <summary>
        /// The id map is built on the first lookup for a document and cached against it. The cache
        /// entry does not keep the XDocument alive once nothing else references it.
        /// </summary>
        internal static XElement FindElementById(XDocument doc, string id)
        {
            if (doc == null || string.IsNullOrEmpty(id)) return null;
            XElement el;
            return UseIdMap.GetValue(doc, BuildIdMap).TryGetValue(id, out el) ? el : null;
        }

        /// <summary>
        /// 渲染遍历的预算：限制嵌套深度、use 引用环和访问元素总数。
        /// 仅靠 use 环和嵌套深度不足以防 billion laughs 的扇出：x 个引用各出现 y 次，
        /// 渲染次数是指数级，所以再加一个整次渲染共享的节点总量硬上限。
        /// </summary>
        internal sealed class RenderGuard
        {
            public const int MaxDepth = 128;
            public const int MaxNodes = 200000;   // 单次渲染遍历访问的元素总数上限
            /// <summary>
            /// budget is decremented on each entry and never restored on Exit, so it counts every
            /// visit in the render. depth and chain unwind with the recursion. Ten nested levels of
            /// groups that each use the next level ten times would need 10^6 visits, and drawing
            /// stops after 200000.
            /// </summary>
            int budget = MaxNodes;
            int depth;
            readonly HashSet<XElement> chain = new HashSet<XElement>();

            public bool TryEnter(XElement el)
            {
                // Refuses an element that is already on the current ancestor chain, which breaks
                // use cycles. The same element can still be drawn again in separate branches, and
                // each time it consumes budget.
                if (el == null || budget <= 0 || depth >= MaxDepth || chain.Contains(el)) return false;
                budget--;
                depth++;
                chain.Add(el);
                return true;
            }

            public void Exit(XElement el)
            {
                if (el == null) return;
                chain.Remove(el);
                if (depth > 0) depth--;
            }

            /// <summary>
            /// Turns true once MaxNodes visits are spent; from then on every TryEnter fails.
            /// </summary>
            public bool OutOfBudget { get { return budget <= 0; } }
        }

        // ---------- 渲染遍历 ----------
        private static void RenderElement(DrawingContext dc, XElement e, SvgStyle inherited, Matrix parentMatrix,
                                          XDocument doc, Dictionary<string, GradientDefinition> defs, RenderGuard guard)
        {
            // An element the guard refuses is silently skipped together with its subtree; finally
            // keeps depth and chain balanced even if drawing throws.
            if (guard == null || !guard.TryEnter(e)) return;
            try { RenderElementCore(dc, e, inherited, parentMatrix, doc, defs, guard); }
            finally { guard.Exit(e); }
        }

        // 渲染预算与环检查在 RenderElement 里做，这里按元素类型分派。
        private static void RenderElementCore(DrawingContext dc, XElement e, SvgStyle inherited, Matrix parentMatrix,
                                              XDocument doc, Dictionary<string, GradientDefinition> defs, RenderGuard guard)
        {
            // Dispatches on the lower-cased local name, so the namespace and the case of the tag
            // do not matter.
            string ln = e.Name.LocalName.ToLowerInvariant();
            // 定义区与纯元数据：整段跳过，不渲染也不继承。
            if (ln == "defs" || ln == "metadata" || ln == "title" || ln == "desc" ||
                ln == "clippath" || ln == "mask" || ln == "lineargradient" || ln == "radialgradient" ||
                ln == "pattern" || ln == "filter" || ln == "style" || ln == "script") return;

            // Each element gets its own style, derived from its parent's, before any drawing or
            // recursion.
            var st = InheritableStyle(e, inherited);

            // 容器类：继续遍历子元素
            if (ln == "g" || ln == "svg" || ln == "symbol" || ln == "a")
            {
                string display = GetAttributeValue(e, "display");
                // display="none" on a container drops its whole subtree.
                if (!string.IsNullOrEmpty(display) && display.Equals("none", StringComparison.OrdinalIgnoreCase)) return;
                // The container's transform applies before the parent's, and children inherit the
                // product.
                var m = Matrix.Multiply(ParseTransform(e), parentMatrix);
                foreach (var child in e.Elements()) RenderElement(dc, child, st, m, doc, defs, guard);
                return;
            }

            // use 引用
            if (ln == "use")
            {
                string href = GetAttributeValue(e, "href") ?? GetAttributeValue(e, "xlink:href");
                // Only same-document fragment references like "#id" are followed.
                if (string.IsNullOrEmpty(href) || !href.StartsWith("#")) return;
                string id = href.Substring(1);
                // The target is drawn with the use element's style as parent style, not the style
                // of its original position in the tree.
                var target = FindElementById(doc, id);
                if (target == null) return;  // fail-soft：引用不到就跳过
                var um = ParseTransform(e);
                // Matrix.TranslatePrepend puts the x/y offset before the use element's own transform
                // in the product.
                um.TranslatePrepend(ParseLength(GetAttributeValue(e, "x")), ParseLength(GetAttributeValue(e, "y")));
                // Going through RenderElement makes the guard count the referenced element, and
                // refuse it when it is already an ancestor, which cuts self-referencing use
                // chains.
                RenderElement(dc, target, st, Matrix.Multiply(um, parentMatrix), doc, defs, guard);
                return;
            }

            // 位图：<image href="data:..."> 或本地绝对路径。
            if (ln == "image")
            {
                string href = GetAttributeValue(e, "href") ?? GetAttributeValue(e, "xlink:href");
                var src = LoadImageSource(href, null);
                if (src == null) return;
                double x = ParseLength(GetAttributeValue(e, "x")), y = ParseLength(GetAttributeValue(e, "y"));
                double iw = ParseLength(GetAttributeValue(e, "width")), ih = ParseLength(GetAttributeValue(e, "height"));
                // Both width and height must be positive; no size is taken from the bitmap itself.
                if (!(iw > 0) || !(ih > 0)) return;
                dc.PushTransform(new MatrixTransform(Matrix.Multiply(ParseTransform(e), parentMatrix)));
                // DrawImage stretches the bitmap to fill the rectangle exactly.
                dc.DrawImage(src, new Rect(x, y, iw, ih));
                dc.Pop();
                return;
            }

            Geometry geom = null;
            // Set to false for shapes whose fill should never be drawn.
            bool geomFillable = true;
            switch (ln)
            {
                case "path":
                {
                    string d = GetAttributeValue(e, "d");
                    if (!string.IsNullOrWhiteSpace(d)) geom = ParsePathData(d);
                    break;
                }
                case "rect":
                {
                    double x = ParseLength(GetAttributeValue(e, "x")), y = ParseLength(GetAttributeValue(e, "y"));
                    double w = ParseLength(GetAttributeValue(e, "width")), h = ParseLength(GetAttributeValue(e, "height"));
                    double rx = ParseLength(GetAttributeValue(e, "rx")), ry = ParseLength(GetAttributeValue(e, "ry"));
                    // A missing corner radius copies the other one, so rx=5 alone gives 5 by 5.
                    if (rx <= 0) rx = ry; if (ry <= 0) ry = rx;
                    // Negative sizes and radii are clamped to 0 instead of being rejected.
                    geom = new RectangleGeometry(new Rect(x, y, Math.Max(0, w), Math.Max(0, h)), Math.Max(0, rx), Math.Max(0, ry));
                    break;
                }
                case "circle":
                {
                    double cx = ParseLength(GetAttributeValue(e, "cx")), cy = ParseLength(GetAttributeValue(e, "cy")), r = ParseLength(GetAttributeValue(e, "r"));
                    geom = new EllipseGeometry(new Point(cx, cy), Math.Max(0, r), Math.Max(0, r));
                    break;
                }
                case "ellipse":
                {
                    double cx = ParseLength(GetAttributeValue(e, "cx")), cy = ParseLength(GetAttributeValue(e, "cy"));
                    double rx = ParseLength(GetAttributeValue(e, "rx")), ry = ParseLength(GetAttributeValue(e, "ry"));
                    geom = new EllipseGeometry(new Point(cx, cy), Math.Max(0, rx), Math.Max(0, ry));
                    break;
                }
                case "line":
                {
                    var sg = new StreamGeometry();
                    using (var ctx = sg.Open())
                    {
                        // The figure is neither filled nor closed; a line can only be stroked.
                        ctx.BeginFigure(new Point(ParseLength(GetAttributeValue(e, "x1")), ParseLength(GetAttributeValue(e, "y1"))), false, false);
                        ctx.LineTo(new Point(ParseLength(GetAttributeValue(e, "x2")), ParseLength(GetAttributeValue(e, "y2"))), true, false);
                    }
                    geom = sg; geomFillable = false;  // line 无有效填充域
                    break;
                }
                case "polygon":
                case "polyline":
                {
                    var pts = ParseNumberList(GetAttributeValue(e, "points"));
                    if (pts.Count >= 2)
                    {
                        var sg = new StreamGeometry();
                        using (var ctx = sg.Open())
                        {
                            // Only polygon figures are filled, so a polyline shows its stroke
                            // only. An odd trailing coordinate is ignored.
                            ctx.BeginFigure(new Point(pts[0], pts[1]), ln == "polygon", false);
                            for (int k = 2; k + 1 < pts.Count; k += 2) ctx.LineTo(new Point(pts[k], pts[k + 1]), true, false);
                            // An explicit segment back to the first point makes the polygon's
                            // stroke close too.
                            if (ln == "polygon") ctx.LineTo(new Point(pts[0], pts[1]), true, false);
                        }
                        geom = sg;
                    }
                    break;
                }
                case "text":
                {
                    // Text applies its own transform here, because it returns before the shared
                    // geometry drawing below.
                    var tm = Matrix.Multiply(ParseTransform(e), parentMatrix);
                    RenderText(dc, e, st, tm, defs);
                    return;
                }
                default:
                    return; // 其余元素不支持，安全跳过
            }

            if (geom == null) return;
            // The element's own transform applies before the inherited one.
            var geomMatrix = Matrix.Multiply(ParseTransform(e), parentMatrix);

            // geom.Bounds is in the element's untransformed space, which is the space user-space
            // gradient coordinates are converted against.
            var brush = geomFillable ? ResolvePaint(st.Fill, st, defs, geom.Bounds) : null;
            var pen = ResolveStroke(st);
            // Nothing is pushed or drawn when neither fill nor stroke is visible.
            if (brush == null && pen == null) return;
            dc.PushTransform(new MatrixTransform(geomMatrix));
            dc.DrawGeometry(brush, pen, geom);
            dc.Pop();
        }

        /// <summary>
        /// Draws the text as one line positioned only by the text element's own x and y; the fill
        /// paints it and no stroke is drawn.
        /// </summary>
        private static void RenderText(DrawingContext dc, XElement e, SvgStyle st, Matrix tm, Dictionary<string, GradientDefinition> defs)
        {
            // 文本取 <text> 下所有文字节点（含 tspan 等子元素里的文字）。
            string text = string.Concat(e.DescendantNodes().OfType<XText>().Select(x => x.Value));
            if (string.IsNullOrEmpty(text)) return;
            // Line breaks become spaces so the text stays on a single line.
            text = text.Replace("\r", "").Replace("\n", " ").Trim();
            if (text.Length == 0) return;
            // Text has no geometry bounds yet, so Rect.Empty is passed in.
            var brush = ResolvePaint(st.Fill, st, defs, Rect.Empty);
            if (brush == null) return;
            double x = ParseLength(GetAttributeValue(e, "x")), y = ParseLength(GetAttributeValue(e, "y"));
            // A font size of 0, for example from a percentage, falls back to 16.
            double fs = st.FontSize > 0 ? st.FontSize : 16;
            var typeface = new Typeface(new System.Windows.Media.FontFamily(st.FontFamily),
                System.Windows.FontStyles.Normal, st.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                typeface, fs, brush, 1.0);
            // The anchor comparison is exact and case-sensitive. With width 40, "middle" moves x
            // left by 20 and "end" by 40.
            if (st.TextAnchor == "middle") x -= ft.Width / 2;
            else if (st.TextAnchor == "end") x -= ft.Width;
            // SVG 文本 y 是基线，WPF 用的是上边缘：平移一个基线高度。
            dc.PushTransform(new MatrixTransform(tm));
            // Subtracting the baseline offset puts the SVG y coordinate on the text baseline.
            dc.DrawText(ft, new Point(x, y - ft.Baseline));
            dc.Pop();
        }

        /// <summary>
        /// presentation attribute 继承：style 里的声明优先于同名属性，只处理可继承的外观属性，
        /// transform、x、y、width、height 这类几何定位属性不在这里继承。
        /// </summary>
        internal static SvgStyle InheritableStyle(XElement e, SvgStyle inherited)
        {
            // The inherited style is cloned so changes here never reach the parent or sibling
            // elements.
            var st = inherited == null ? new SvgStyle() : inherited.Clone();
            var local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string style = GetAttributeValue(e, "style");
            if (!string.IsNullOrEmpty(style))
            {
                // Parses "name: value" pairs from the style attribute, so "fill:red; stroke :
                // blue" gives both. Parts without a colon are ignored, and a repeated name keeps
                // the last value.
                foreach (var part in style.Split(';'))
                {
                    int c = part.IndexOf(':');
                    if (c > 0) local[part.Substring(0, c).Trim()] = part.Substring(c + 1).Trim();
                }
            }
            foreach (var prop in new[] { "fill", "stroke", "stroke-width", "opacity", "fill-opacity", "stroke-opacity",
                "color", "font-size", "font-family", "font-weight", "text-anchor", "stroke-dasharray" })
            {
                // A presentation attribute is used only when the style attribute did not set the
                // same property.
                if (local.ContainsKey(prop)) continue;
                string v = GetAttributeValue(e, prop);
                if (v != null) local[prop] = v;
            }
            string val;
            // Empty values are ignored, so the inherited value stays.
            if (local.TryGetValue("fill", out val) && val.Length > 0) st.Fill = val;
            if (local.TryGetValue("stroke", out val) && val.Length > 0) st.Stroke = val;
            if (local.TryGetValue("stroke-width", out val) && val.Length > 0) st.StrokeWidth = ParseFirstNumber(val, st.StrokeWidth);
            // Opacity multiplies: 0.5 on a group and 0.5 on a child gives 0.25. fill-opacity and
            // stroke-opacity replace the inherited value instead.
            if (local.TryGetValue("opacity", out val) && val.Length > 0) st.Opacity *= Clamp01(ParseFirstNumber(val, 1));
            if (local.TryGetValue("fill-opacity", out val) && val.Length > 0) st.FillOpacity = Clamp01(ParseFirstNumber(val, 1));
            if (local.TryGetValue("stroke-opacity", out val) && val.Length > 0) st.StrokeOpacity = Clamp01(ParseFirstNumber(val, 1));
            if (local.TryGetValue("color", out val) && val.Length > 0) st.Color = val;
            // Uses ParseLength, so "12pt" becomes 16 and a percentage becomes 0, which RenderText
            // then treats as 16.
            if (local.TryGetValue("font-size", out val) && val.Length > 0) st.FontSize = ParseLength(val);
            if (local.TryGetValue("font-family", out val) && val.Length > 0) st.FontFamily = FirstFontFamily(val);
            // "bold" or "bolder" and numbers of 600 or more count as bold. Text without a number,
            // such as "normal", uses 400, so it is not bold.
            if (local.TryGetValue("font-weight", out val) && val.Length > 0)
                st.Bold = val.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0 || ParseFirstNumber(val, 400) >= 600;
            if (local.TryGetValue("text-anchor", out val) && val.Length > 0) st.TextAnchor = val;
            if (local.TryGetValue("stroke-dasharray", out val) && val.Length > 0) st.DashArray = val;
            return st;
        }

        // ============================================================
        // 图片 href 解码：data: base64 与本地文件走同一个入口，
        // 解成 WPF 能直接画的 BitmapImage。
        // ============================================================
        internal static BitmapSource LoadImageSource(string href, string basePath)
        {
            // Returns a frozen bitmap from a base64 data URI or a local file, or null for anything
            // it cannot load; it never throws.
            if (string.IsNullOrWhiteSpace(href)) return null;
            try
            {
                href = href.Trim();
                byte[] data;
                if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // The part between "data:" and the first comma must end with ;base64, as in
                    // data:image/png;base64,<payload>. Other data URIs return null.
                    int comma = href.IndexOf(',');
                    if (comma < 0) return null;
                    string meta = href.Substring(5, comma - 5);
                    if (!meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
                    // Malformed base64 throws FormatException, which the catch below turns into
                    // null.
                    data = Convert.FromBase64String(href.Substring(comma + 1));
                }
                else
                {
                    string p = href;
                    if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                        p = new Uri(p).LocalPath;
                    // Percent escapes are decoded afterwards, so %20 becomes a space.
                    p = Uri.UnescapeDataString(p);
                    if (!Path.IsPathRooted(p))
                    {
                        // 相对路径相对 basePath 解析，没有 basePath 就不解析。
                        if (string.IsNullOrEmpty(basePath)) return null;
                        p = Path.Combine(basePath, p);
                    }
                    // 只读本机路径；网络共享（UNC）路径不读取。
                    p = Path.GetFullPath(p);
                    // GetFullPath has already resolved ".." segments, so a path that leads to a
                    // network share such as \\server\share\a.png is caught here and not read.
                    if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal)) return null;
                    if (!File.Exists(p)) return null;
                    data = File.ReadAllBytes(p);
                }
                if (data == null || data.Length == 0) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // The data comes from an in-memory stream, so no file handle stays open after
                // loading.
                bi.StreamSource = new MemoryStream(data);
                bi.CacheOption = BitmapCacheOption.OnLoad;   // 读完即关流
                // Embedded color profiles are ignored, and pixel values are used as they are
                // stored.
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bi.EndInit();
                // Freezing lets the bitmap be drawn into the render target and shared across
                // threads.
                bi.Freeze();
                return bi;
            }
            catch
            {
                // Any failure while locating or decoding the image returns null, and the image
                // element is then skipped.
                return null;
            }
        }
    }
}
