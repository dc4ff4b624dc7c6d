/*
 * Turns SVG text into flat drawing data for a page measured in points with Y pointing down:
 * polylines, text anchors and placed bitmaps, plus counters for what was skipped, clipped or not
 * loaded. LoadFile decodes the file bytes and hands the string to ParseSvg. ParseSvg rejects
 * internal DTDs through LoadXmlDocument, builds the root matrix from width, height, viewBox and
 * preserveAspectRatio, and starts Walk at the root. Walk brackets each element with the shared
 * RenderGuard and calls WalkElement, which recurses through groups, nested svg and use references,
 * carrying the combined matrix, inherited style, group name and hidden flag. Leaf shapes go to
 * Emit, text to EmitText and images to Image, and all of them append to the one SvgDocument passed
 * down the whole walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using TelraNia;

namespace App.Redaction
{
    /// <summary>SVG 里的一条路径折线（顶点已变换到图纸坐标，单位：pt，Y 轴向下）。</summary>
    internal sealed class PathShape
    {
        /// <summary>
        /// Copied from the flattened figure's IsClosed; when true and the figure had at least three
        /// points, Points ends with a repeat of its first point.
        /// </summary>
        public bool Closed;
        /// <summary>纯填充（只有 fill、没有 stroke）。</summary>
        public bool Filled;
        /// <summary>
        /// Vertices in drawing order, already multiplied by the full element matrix; Emit only
        /// keeps lists with at least two points and a total length of at least 1e-6.
        /// </summary>
        public readonly List<Point> Points = new List<Point>();
        /// <summary>颜色：有 stroke 取 stroke，否则取 fill；解析不了时为 black。</summary>
        public Color Color = Colors.Black;
        /// <summary>线条粗细（pt）。</summary>
        public double WidthPt = 1.0;
        /// <summary>所属分组的标识（label，缺省回落到 id）。</summary>
        public string Layer = "";
    }

    /// <summary>SVG 里的一行文字（锚点已变换到图纸坐标）。</summary>
    internal sealed class TextItem
    {
        /// <summary>文字锚点（图纸坐标，Y 轴向下）。</summary>
        public Point Anchor;
        /// <summary>font-weight 是否加粗。</summary>
        public bool Bold;
        /// <summary>文字内容（前后空白已剥掉）。</summary>
        public string Text = "";
        /// <summary>字高（pt）。</summary>
        public double FontSizePt = 12;
        /// <summary>CSS font-family。</summary>
        public string FontFamily = "Segoe UI";
        /// <summary>所属分组标识，与 <see cref="PathShape.Layer"/> 同一语义。</summary>
        public string Layer = "";
    }

    /// <summary>解析结果：图纸区尺寸 + 折线列表 + 文字列表 + 位图列表。</summary>
    internal sealed class SvgDocument
    {
        /// <summary>遇到却无法载入的 image 元素条数。</summary>
        public int UnsupportedImages;
        /// <summary>跳过的不支持图元条数。</summary>
        public int Skipped;
        /// <summary>含 clip-path 的元素数（裁剪被忽略）。</summary>
        public int ClippedElements;
        /// <summary>按 fill 折出的 path 条数。</summary>
        public int FilledPaths;

        /// <summary>
        /// Sums the three output lists only, so the counters such as Skipped are not included, and
        /// a file whose every element was skipped still reports IsEmpty.
        /// </summary>
        public int ItemCount => Shapes.Count + Texts.Count + Images.Count;
        public bool IsEmpty => ItemCount == 0;

        /// <summary>图纸宽（pt，缺省 595）。</summary>
        public double WidthPt = 595;
        /// <summary>图纸高（pt，缺省 842）。</summary>
        public double HeightPt = 842;
        /// <summary>平均缩放，用来把字号 / 线宽折到 pt 口径（缺省 0.75）。</summary>
        public double Scale = 0.75;
        /// <summary>
        /// Filled by Emit with one entry per flattened figure, so a single path with several
        /// subpaths adds several shapes.
        /// </summary>
        public readonly List<PathShape> Shapes = new List<PathShape>();
        public readonly List<TextItem> Texts = new List<TextItem>();
        /// <summary>
        /// Filled by Image only when the bitmap loaded and the placement box is at least 0.5 pt on
        /// each side.
        /// </summary>
        public readonly List<ImageItem> Images = new List<ImageItem>();
        /// <summary>解析外部图像 href 的基准目录。</summary>
        internal string BaseDir = "";
        /// <summary>被 display:none / visibility:hidden 隐藏的分组名。</summary>
        public readonly List<string> HiddenLayers = new List<string>();
    }

    /// <summary>SVG 里的一幅位图，放置框已换算到图纸坐标（单位：pt，Y 轴向下）。</summary>
    internal sealed class ImageItem
    {
        /// <summary>
        /// For items added by Image this is never null, because a null bitmap is counted in
        /// UnsupportedImages instead.
        /// </summary>
        public BitmapSource Bitmap;
        /// <summary>放置框（图纸 pt，Y 轴向下）。</summary>
        public Rect Dest;
        /// <summary>所属分组标识。</summary>
        public string Layer = "";
    }

    /// <summary>
    /// 把 SVG 解析成折线、文字与位图：
    ///   ① g / svg / a：变换 + 样式继承，组级 display:none / visibility:hidden 整体判不可见
    ///   ② 图元：path / rect / circle / ellipse / line / polygon / polyline
    ///   ③ 文字 text
    ///   ④ image
    ///   ⑤ use 引用
    /// 带内部 DTD 的文件一律拒绝。
    /// </summary>
    internal static class SvgConverter
    {
        // ---------- 对外入口 ----------

        /// <summary>读 SVG 文件 → SvgDocument。</summary>
        public static SvgDocument LoadFile(string filePath)
        {
            // Delegates with a token that is never cancelled.
            return LoadFile(filePath, default(CancellationToken));
        }

        /// <summary>LoadFile 的可取消版本。</summary>
        public static SvgDocument LoadFile(string filePath, CancellationToken cancellationToken)
        {
            // Cancellation is checked before each costly stage: before the size check, after
            // reading, after decoding, and again inside parsing.
            cancellationToken.ThrowIfCancellationRequested();
            // The size check happens before the whole file is read into memory.
            SvgImageLoader.ValidateFileSize(filePath);

            byte[] raw = File.ReadAllBytes(filePath);
            cancellationToken.ThrowIfCancellationRequested();

            // 带 BOM 的 UTF-8 按 BOM 解码；没有 BOM 先试 UTF-8 严格解码，失败才退回系统 ANSI 代码页
            string svg;
            // EF BB BF is the UTF-8 byte order mark; decoding starts after it so the string does
            // not begin with U+FEFF ahead of the XML declaration.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            {
                svg = System.Text.Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            }
            else
            {
                try
                {
                    // With throwOnInvalidBytes set, a malformed sequence raises
                    // DecoderFallbackException instead of being replaced, which is what lets the
                    // catch below choose the fallback encoding.
                    var enc = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                    svg = enc.GetString(raw);
                }
                catch (System.Text.DecoderFallbackException)
                {
                    // Reached only when strict UTF-8 decoding fails; the result then depends on
                    // the machine's default encoding.
                    svg = System.Text.Encoding.Default.GetString(raw);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // The file's directory becomes BaseDir so relative image hrefs resolve next to the
            // SVG; GetDirectoryName returns null for a root path, hence the empty-string fallback.
            return ParseSvg(svg, Path.GetDirectoryName(filePath) ?? "", cancellationToken);
        }

        /// <summary>解析一段 SVG 文本（无基准目录）。</summary>
        public static SvgDocument ParseSvg(string svgText)
        {
            return ParseSvg(svgText, (string)null);
        }

        /// <summary>解析一段 SVG 文本。<paramref name="baseDirectory"/> 是解析外部图像 href 的基准目录，可为 null。</summary>
        public static SvgDocument ParseSvg(string svgText, string baseDirectory)
        {
            return ParseSvg(svgText, baseDirectory, default(CancellationToken));
        }

        private static SvgDocument ParseSvg(string svgText, string baseDirectory,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = new SvgDocument { BaseDir = baseDirectory ?? "" };
            // Empty or whitespace-only input yields an empty document with the default 595 x 842
            // pt page and scale 0.75 rather than an error.
            if (string.IsNullOrWhiteSpace(svgText)) return result;

            // Throws InvalidDataException for an internal DTD; errors from malformed XML pass
            // through to the caller.
            XDocument doc = LoadXmlDocument(svgText);
            cancellationToken.ThrowIfCancellationRequested();
            XElement root = doc.Root;
            // The root is matched by local name without case, so both namespaced and plain svg
            // roots are accepted.
            if (root == null || !string.Equals(root.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("这不是一个 SVG 文件");

            double vx = 0, vy = 0, vw = 0, vh = 0;
            var vb = SvgImageLoader.ParseNumberList(SvgImageLoader.GetAttributeValue(root, "viewBox"));
            // A viewBox counts only with four numbers and positive width and height; otherwise it
            // is treated as absent and the zeros stay.
            if (vb.Count >= 4 && vb[2] > 0 && vb[3] > 0)
            {
                vx = vb[0]; vy = vb[1]; vw = vb[2]; vh = vb[3];
            }

            // <svg width height> 外部尺寸；viewBox 缺省时从 width/height 读，再缺省退 300x150
            double wPx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(root, "width"));
            double hPx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(root, "height"));
            // Without a usable viewBox the user space equals the outer size at origin 0,0; e.g.
            // width=200 with no height gives a 200 x 150 box.
            if (vw <= 0 || vh <= 0)
            {
                vw = wPx > 0 ? wPx : 300.0;
                vh = hPx > 0 ? hPx : 150.0;
                vx = vy = 0;
            }

            // The 0.75 factor converts CSS pixels to points (96 px against 72 pt per inch); e.g.
            // width=800 gives a 600 pt page, and a missing outer size falls back to the viewBox
            // size.
            double W = (wPx > 0 ? wPx : vw) * 0.75;
            double H = (hPx > 0 ? hPx : vh) * 0.75;
            // The negated comparison also catches NaN, which fails every comparison, and
            // re-derives the size from the viewBox dimensions.
            if (!(W > 0)) W = vw * 0.75;
            if (!(H > 0)) H = vh * 0.75;

            // preserveAspectRatio="none" 时 X / Y 各自缩放，否则按对齐方式等比缩放
            double flatRatio = 0, fullRatio = 0;
            double sx, sy, scale = 0;
            // The attribute is split on whitespace into an alignment token and an optional meet or
            // slice token; e.g. "xMaxYMin slice" gives two tokens.
            string par = (SvgImageLoader.GetAttributeValue(root, "preserveAspectRatio") ?? "").Trim();
            var locks = new List<string>();
            foreach (string p in par.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                locks.Add(p);
            // Only a single "none" token counts as non-uniform; "none slice" has two tokens and
            // falls into the aligned branch, where it centres.
            bool none = locks.Count == 1 && string.Equals(locks[0], "none", StringComparison.OrdinalIgnoreCase);
            // ax and ay are page points per user unit on each axis; finiteAspects guards against
            // zero, infinite or NaN ratios before they reach the matrix.
            double ax = W / vw, ay = H / vh;
            bool finiteAspects = ax > 0 && ay > 0 && !double.IsInfinity(ax) && !double.IsInfinity(ay)
                                           && !double.IsNaN(ax) && !double.IsNaN(ay);
            if (none && finiteAspects)
            {
                // Each axis keeps its own ratio, and Scale becomes their geometric mean so stroke
                // widths and font sizes get one average factor; e.g. ratios 0.375 and 0.75 give
                // about 0.53.
                flatRatio = ax; fullRatio = ay;
                scale = Math.Sqrt(flatRatio * fullRatio);
                if (!(scale > 0) || double.IsInfinity(scale) || double.IsNaN(scale)) scale = 0.75;
                sx = -vx * flatRatio; sy = -vy * fullRatio;
            }
            else
            {
                // The alignment token is accepted only with at least eight characters, a leading x
                // and a y after the first character, like xMidYMax; anything else centres on both
                // axes.
                string align = locks.Count >= 1 && locks[0].Length >= 8
                               && locks[0].StartsWith("x", StringComparison.OrdinalIgnoreCase)
                               && locks[0].ToLowerInvariant().IndexOf('y') > 0
                    ? locks[0].ToLowerInvariant() : "";
                // 0, 0.5 or 1 is the share of the leftover space placed before the content on that
                // axis.
                double minX = align.StartsWith("xmin") ? 0d : align.StartsWith("xmax") ? 1d : 0.5;
                double minY = align.EndsWith("ymin") ? 0d : align.EndsWith("ymax") ? 1d : 0.5;
                // meet takes the smaller ratio so the whole viewBox fits, slice the larger so the
                // page is covered; e.g. width=200 height=100 viewBox="0 0 400 100" gives ratios
                // 0.375 and 0.75, and meet picks 0.375.
                double m = locks.Count >= 2 && string.Equals(locks[1], "slice",
                    StringComparison.OrdinalIgnoreCase) ? Math.Max(ax, ay) : Math.Min(ax, ay);
                scale = finiteAspects ? m : 0.75;
                if (!(scale > 0) || double.IsInfinity(scale) || double.IsNaN(scale)) scale = 0.75;
                // Continuing that example, the page is 150 x 75 pt and the content 150 x 37.5 pt,
                // so sizeX is 0 and sizeY is 37.5, and centring gives a translation of 0, 18.75.
                double sizeX = W - vw * scale, sizeY = H - vh * scale;
                sx = sizeX * minX - vx * scale; sy = sizeY * minY - vy * scale;
            }

            result.WidthPt = W;
            result.HeightPt = H;
            result.Scale = scale;
            // The root matrix maps user units straight to page points; each child matrix is built
            // by multiplying its own transform in front of this one.
            Matrix m0 = (none && finiteAspects) ? new Matrix(flatRatio, 0, 0, fullRatio, sx, sy) : new Matrix(scale, 0, 0, scale, sx, sy);

            // Root presentation attributes are folded into a default style first, so every child
            // inherits them through WalkElement.
            SvgImageLoader.SvgStyle inherit = SvgImageLoader.InheritableStyle(root, new SvgImageLoader.SvgStyle());
            // The root is walked with an empty layer name and isRoot set, so its viewBox, already
            // in m0, is not applied twice, and one fresh RenderGuard is shared by the whole
            // traversal.
            Walk(root, m0, inherit, "", false, true, vw, vh, result, doc, new SvgImageLoader.RenderGuard(),
                cancellationToken);
            return result;
        }

        // ---------- XML 读取 ----------

        /// <summary>把 SVG 文本读成 XDocument：带内部 DTD 的直接拒绝，外部实体不解析。</summary>
        internal static XDocument LoadXmlDocument(string svg)
        {
            // The text check runs before XmlReader sees the input, because with
            // DtdProcessing.Ignore the reader would skip the DTD rather than reject it.
            if (HasInternalDtd(svg))
                throw new InvalidDataException("这份 SVG 带内部 DTD 定义，没有读取。");
            // Ignore together with a null resolver means no DTD or external entity is fetched or
            // expanded while loading.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,                     // 阻断外部实体解析
                CloseInput = true
            };

            // Both readers are disposed on return, and CloseInput also closes the StringReader
            // when the XmlReader is disposed.
            using (var sr = new StringReader(svg))
            using (XmlReader xr = XmlReader.Create(sr, settings))
                return XDocument.Load(xr, LoadOptions.None);
        }

        /// <summary>检测输入文本有没有内部 DTD 子集。</summary>
        internal static bool HasInternalDtd(string svg)
        {
            // Only the first DOCTYPE occurrence is examined, matched without case.
            int i = svg.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;

            // Scanning starts just past the nine characters of "<!DOCTYPE", and text inside double
            // quotes is skipped so a bracket in an identifier does not count; e.g. `<!DOCTYPE svg
            // PUBLIC "a[b">` reaches the > and returns false, while `<!DOCTYPE svg [ ... ]>`
            // returns true at the [.
            bool inLit = false;
            for (int k = i + 9; k < svg.Length; k++)
            {
                char c = svg[k];
                if (inLit)
                {
                    if (c == '"') inLit = false;
                    continue;
                }
                if (c == '"') { inLit = true; continue; }
                if (c == '[') return true;   // 找到 internal subset 的左方括号
                if (c == '>') return false;  // 外部 DTD 引用——不视为内部 DTD
            }
            // Neither bracket nor closing > was found, so the result is false and the XML parser
            // handles the unterminated doctype.
            return false;
        }

        // ---------- 遍历 ----------

        /// <summary>遍历元素；经 <paramref name="hash"/> 防止 use 引用造成的循环。</summary>
        private static void Walk(XElement e, Matrix m, SvgImageLoader.SvgStyle paint, string layer,
            bool hidden, bool isRoot, double vw, double vh, SvgDocument res, XDocument html,
            SvgImageLoader.RenderGuard hash, CancellationToken cancellationToken)
        {
            // Without a guard nothing is walked at all, so callers must pass the shared
            // RenderGuard.
            if (hash == null)
                return;
            // When the guard refuses entry, the element and its whole subtree are dropped and
            // counted once as skipped.
            if (!hash.TryEnter(e))
            {
                res.Skipped++;
                return;
            }
            try
            {
                // Exit runs in finally so the guard stays balanced even when cancellation or a
                // parse error throws partway through a subtree.
                WalkElement(e, m, paint, layer, hidden, isRoot, vw, vh, res, html, hash, cancellationToken);
            }
            finally
            {
                hash.Exit(e);
            }
        }

        /// <summary>按 viewBox 与 preserveAspectRatio 把内容映射进 width × height 的视口；无效时返回单位矩阵。</summary>
        private static Matrix ViewBoxMatrix(XElement e, double width, double height)
        {
            // Mirrors the root computation but returns Identity on any invalid input and never
            // falls back to 0.75; e.g. viewBox="0 0 10 10" in a 100 x 50 viewport gives ratios 10
            // and 5, meet uses 5, and half of the 50 leftover width gives a translation of 25, 0.
            var vb = SvgImageLoader.ParseNumberList(SvgImageLoader.GetAttributeValue(e, "viewBox"));
            if (vb.Count < 4 || !(vb[2] > 0) || !(vb[3] > 0) || !(width > 0) || !(height > 0)
                || double.IsInfinity(width) || double.IsInfinity(height) || double.IsNaN(width) || double.IsNaN(height))
                return Matrix.Identity;

            double vx = vb[0], vy = vb[1], vw = vb[2], vh = vb[3];
            double ax = width / vw, ay = height / vh;
            if (!(ax > 0) || !(ay > 0) || double.IsInfinity(ax) || double.IsInfinity(ay) || double.IsNaN(ax) || double.IsNaN(ay))
                return Matrix.Identity;

            string par = (SvgImageLoader.GetAttributeValue(e, "preserveAspectRatio") ?? "").Trim();
            var locks = new List<string>();
            foreach (string p in par.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                locks.Add(p);
            if (locks.Count == 1 && string.Equals(locks[0], "none", StringComparison.OrdinalIgnoreCase))
                return new Matrix(ax, 0, 0, ay, -vx * ax, -vy * ay);

            string align = locks.Count >= 1 && locks[0].Length >= 8
                           && locks[0].StartsWith("x", StringComparison.OrdinalIgnoreCase)
                           && locks[0].ToLowerInvariant().IndexOf('y') > 0
                ? locks[0].ToLowerInvariant() : "";
            double minX = align.StartsWith("xmin") ? 0d : align.StartsWith("xmax") ? 1d : 0.5;
            double minY = align.EndsWith("ymin") ? 0d : align.EndsWith("ymax") ? 1d : 0.5;
            double s = locks.Count >= 2 && string.Equals(locks[1], "slice",
                StringComparison.OrdinalIgnoreCase) ? Math.Max(ax, ay) : Math.Min(ax, ay);
            if (!(s > 0) || double.IsInfinity(s) || double.IsNaN(s))
                return Matrix.Identity;

            double sizeX = width - vw * s, sizeY = height - vh * s;
            return new Matrix(s, 0, 0, s, sizeX * minX - vx * s, sizeY * minY - vy * s);
        }

        /// <summary>读一个正的长度属性；缺省或非正时返回 <paramref name="fallback"/>。</summary>
        private static double Attr(XElement e, string name, double fallback)
        {
            // Used for nested svg and use viewports, where a missing or non-positive width or
            // height means the current viewport size.
            double v = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, name));
            if (!(v > 0)) return fallback;
            return v;
        }

        private static void WalkElement(XElement e, Matrix m, SvgImageLoader.SvgStyle paint, string layer,
            bool hidden, bool isRoot, double vw, double vh, SvgDocument res, XDocument html,
            SvgImageLoader.RenderGuard hash, CancellationToken cancellationToken)
        {
            // Checked once per element, so a cancel stops even a large document between elements.
            cancellationToken.ThrowIfCancellationRequested();
            // Lower-casing lets names such as clipPath and linearGradient match the lower-case
            // names below.
            string el = e.Name.LocalName.ToLowerInvariant();

            // defs/metadata/title/desc/clipPath/linearGradient/style/… 不直接渲染
            if (el == "defs" || el == "metadata" || el == "title" ||
                el == "desc" || el == "clippath" || el == "mask" ||
                el == "lineargradient" || el == "radialgradient" || el == "pattern" ||
                el == "filter" || el == "style" || el == "script" || el == "namedview")
                return;

            // 继承 + 当前元素的样式
            SvgImageLoader.SvgStyle p = SvgImageLoader.InheritableStyle(e, paint);

            // clip-path——不真裁剪，只计数
            if (SvgImageLoader.GetAttributeValue(e, "clip-path") != null) res.ClippedElements++;

            // Containers pass their transform and style to every child; once hidden becomes true
            // it stays true for the whole subtree, and leaf elements check it before emitting
            // anything.
            if (el == "g" || el == "svg" || el == "a")
            {
                if (IsInvisible(e)) hidden = true;
                // The group name is label, else id, else the parent's layer, so children of
                // unnamed groups stay in the enclosing layer.
                string grp = SvgImageLoader.GetAttributeValue(e, "label") ?? SvgImageLoader.GetAttributeValue(e, "id");
                string gname = string.IsNullOrWhiteSpace(grp) ? layer : grp.Trim();
                // HasLayer returns true for an empty name, so unnamed hidden groups are never
                // listed, and a name already listed is not added again.
                if (hidden && !HasLayer(res, gname))
                    res.HiddenLayers.Add(gname);
                double bw = vw, bh = vh;
                Matrix gm;
                // The root svg already got its viewBox through m0, so only nested svg elements
                // build a viewport here.
                if (el == "svg" && !isRoot)
                {
                    // 嵌套 <svg> 按 viewBox 映射进自己的视口
                    double bwIn = Attr(e, "width", vw);
                    double bhIn = Attr(e, "height", vh);
                    double bx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x"));
                    double by = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y"));
                    var viewport = new Matrix(1, 0, 0, 1, bx, by);
                    // Applied in this order: viewBox mapping, the element's own transform, the x/y
                    // offset, then the parent matrix; e.g. x=10 shifts the whole nested drawing 10
                    // parent units to the right.
                    gm = Matrix.Multiply(Matrix.Multiply(ViewBoxMatrix(e, bwIn, bhIn), SvgImageLoader.ParseTransform(e)),
                        Matrix.Multiply(viewport, m));
                    // Children of a nested svg use its width and height as the viewport for any
                    // deeper svg or use.
                    bw = bwIn; bh = bhIn;
                }
                else
                {
                    gm = Matrix.Multiply(SvgImageLoader.ParseTransform(e), m);
                }
                // 遍历子元素
                foreach (XElement child in e.Elements())
                    Walk(child, gm, p, gname, hidden, false, bw, bh, res, html, hash, cancellationToken);
                return;
            }
            // A symbol reached directly in the tree produces nothing; it is drawn only when a use
            // points at it.
            if (el == "symbol") return;   // symbol 不渲染本体，要靠 <use>。

            // display:none / visibility:hidden 的图元直接略过
            if (hidden || IsInvisible(e)) return;

            // Only same-document fragment references such as "#icon" are followed; an empty or
            // external href is counted as skipped.
            if (el == "use")
            {
                string href = SvgImageLoader.GetAttributeValue(e, "href") ?? SvgImageLoader.GetAttributeValue(e, "xlink:href");
                if (string.IsNullOrEmpty(href) || href[0] != '#') { res.Skipped++; return; }
                // The lookup is given the whole XDocument, so a target may sit anywhere, including
                // inside defs, which the walk itself never enters.
                XElement target = SvgImageLoader.FindElementById(html, href.Substring(1));
                if (target == null) { res.Skipped++; return; }
                string tgt = target.Name.LocalName.ToLowerInvariant();
                // svg and symbol targets act as new viewports: their viewBox is fitted into the
                // use element's width and height, which fall back to the current viewport size.
                if (tgt == "svg" || tgt == "symbol")
                {
                    double uw = Attr(e, "width", vw);
                    double uh = Attr(e, "height", vh);
                    var viewport = new Matrix(1, 0, 0, 1, SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x")),
                        SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y")));
                    // Symbol or svg targets go through their viewBox and transform first, then the
                    // use element's x/y offset, then its transform, then the parent matrix.
                    Matrix gm = Matrix.Multiply(
                        Matrix.Multiply(ViewBoxMatrix(target, uw, uh), SvgImageLoader.ParseTransform(target)),
                        Matrix.Multiply(viewport, Matrix.Multiply(SvgImageLoader.ParseTransform(e), m)));
                    // A hidden target suppresses this use only; the use element's own visibility
                    // was already checked above.
                    if (IsInvisible(target)) return;
                    // Children land in the target's label or id rather than the use element's,
                    // falling back to the current layer.
                    string gn = SvgImageLoader.GetAttributeValue(target, "label") ?? SvgImageLoader.GetAttributeValue(target, "id");
                    string gname = string.IsNullOrWhiteSpace(gn) ? layer : gn.Trim();
                    if (hidden && !HasLayer(res, gname)) res.HiddenLayers.Add(gname);
                    // Style flows from the use element's resolved style through the target's
                    // attributes down to the target's children.
                    SvgImageLoader.SvgStyle ip = SvgImageLoader.InheritableStyle(target, p);
                    foreach (XElement child in target.Elements())
                        Walk(child, gm, ip, gname, hidden, false, uw, uh, res, html, hash, cancellationToken);
                    return;
                }
                // Other targets, such as a path or a g, are walked as if they sat at the use
                // position; WalkElement applies the target's own transform and style again on top
                // of this matrix.
                Matrix tm = SvgImageLoader.ParseTransform(e);
                // Matrix.TranslatePrepend puts x/y inside the use element's transform.
                // With transform="scale(2)" and x=10, a point at 0 ends up at 20.
                tm.TranslatePrepend(SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x")),
                    SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y")));
                // Going through Walk puts the target under the RenderGuard, the mechanism the Walk
                // summary gives for stopping use cycles.
                Walk(target, Matrix.Multiply(tm, m), p, layer, hidden, false, vw, vh, res, html, hash, cancellationToken);
                return;
            }
            if (el == "text")
            {
                // Text gets its own transform on top of the parent; its tspan children are not
                // walked separately, because EmitText folds them into one item.
                EmitText(e, Matrix.Multiply(SvgImageLoader.ParseTransform(e), m), p, layer, res);
                return;
            }
            if (el == "image")
            {
                Image(e, Matrix.Multiply(SvgImageLoader.ParseTransform(e), m), layer, res);
                return;
            }
            // These are counted as skipped but not drawn.
            if (el == "foreignobject" || el == "switch")
            {
                res.Skipped++;
                return;
            }

            // d 属性（path） / 形状属性（rect circle ellipse polygon polyline line）
            string dAttr = el == "path" ? SvgImageLoader.GetAttributeValue(e, "d") : null;
            // geom stays null when an element lacks usable geometry, e.g. an empty d, a circle
            // with r=0 or a polygon with fewer than two points, and it is then counted as skipped.
            Geometry geom = null;
            switch (el)
            {
                case "path":
                    if (!string.IsNullOrWhiteSpace(dAttr))
                        geom = SvgImageLoader.ParsePathData(dAttr);
                    break;
                case "rect":
                    double rx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x"));
                    double ry = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y"));
                    double rw = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "width"));
                    double rh = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "height"));
                    double rrx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "rx"));
                    double rry = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "ry"));
                    // Each corner radius falls back to the other, so rx=5 alone gives 5 x 5
                    // corners; negative sizes and radii are clamped to 0.
                    if (rrx <= 0) rrx = rry;
                    if (rry <= 0) rry = rrx;
                    geom = new RectangleGeometry(new Rect(rx, ry, Math.Max(0, rw), Math.Max(0, rh)),
                        Math.Max(0, rrx), Math.Max(0, rry));
                    break;
                case "circle":
                    double cx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "cx"));
                    double cy = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "cy"));
                    double rad = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "r"));
                    if (rad > 0)
                        geom = new EllipseGeometry(new Point(cx, cy), rad, rad);
                    break;
                case "ellipse":
                    double ex = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "cx"));
                    double ey = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "cy"));
                    // The rx value becomes the X radius and ry the Y radius; an ellipse is built
                    // only when both are positive.
                    double ery = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "rx"));
                    double erx = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "ry"));
                    if (ery > 0 && erx > 0)
                        geom = new EllipseGeometry(new Point(ex, ey), ery, erx);
                    break;
                case "line":
                    var linePts = new List<Point>();
                    linePts.Add(new Point(SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x1")),
                        SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y1"))));
                    linePts.Add(new Point(SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x2")),
                        SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y2"))));
                    // A line is built as an open two-point figure, so it goes through the same
                    // flatten-and-transform path as the other shapes.
                    var lineFig = new PathFigure { StartPoint = linePts[0], IsClosed = false, IsFilled = true };
                    lineFig.Segments.Add(new LineSegment(linePts[1], true));
                    var lineGeom = new PathGeometry();
                    lineGeom.Figures.Add(lineFig);
                    geom = lineGeom;
                    break;
                case "polygon":
                case "polyline":
                    var nums = SvgImageLoader.ParseNumberList(SvgImageLoader.GetAttributeValue(e, "points"));
                    // Numbers are read as x,y pairs: fewer than four means fewer than two points,
                    // and a trailing odd number is ignored; e.g. "0,0 10,0 10,10" gives a start
                    // point and two segments, and a polygon is then closed.
                    if (nums.Count < 4) break;
                    bool closed = el == "polygon";
                    var pfig = new PathFigure { StartPoint = new Point(nums[0], nums[1]), IsClosed = closed, IsFilled = true };
                    for (int i = 2; i + 1 < nums.Count; i += 2)
                        pfig.Segments.Add(new LineSegment(new Point(nums[i], nums[i + 1]), true));
                    var pgeom = new PathGeometry();
                    pgeom.Figures.Add(pfig);
                    geom = pgeom;
                    break;
                // Unknown elements return without touching Skipped, unlike elements whose geometry
                // came out null.
                default:
                    // 余下未知元素略过
                    return;
            }
            if (geom == null) { res.Skipped++; return; }
            // The element's own transform goes in front of the inherited matrix, so it acts in the
            // element's local units.
            var mat = Matrix.Multiply(SvgImageLoader.ParseTransform(e), m);

            Emit(geom, mat, p, layer, el, res);
        }

        /// <summary>
        /// Returns true for a null or empty name, so callers treat it as already listed and never
        /// add it; otherwise it does a case-sensitive search of HiddenLayers.
        /// </summary>
        private static bool HasLayer(SvgDocument res, string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            return res.HiddenLayers.Contains(name);
        }

        /// <summary>display / visibility / opacity 判不可见；style="…" 里的声明优先于同名属性。</summary>
        private static bool IsInvisible(XElement e)
        {
            // Checks only this element; hiding inherited from a group arrives through the hidden
            // flag. opacity at or below 0.001, e.g. "0", also hides, and an unreadable opacity is
            // parsed with a fallback of 1.
            string display = ReadStyleProperty(e, "display");
            if (!string.IsNullOrEmpty(display) && display.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
            string visibility = ReadStyleProperty(e, "visibility");
            if (!string.IsNullOrEmpty(visibility))
            {
                if (visibility.Equals("hidden", StringComparison.OrdinalIgnoreCase)
                    || visibility.Equals("collapse", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            string opacity = ReadStyleProperty(e, "opacity");
            if (!string.IsNullOrWhiteSpace(opacity) && SvgImageLoader.ParseFirstNumber(opacity, 1) <= 0.001)
                return true;
            return false;
        }

        private static string ReadStyleProperty(XElement e, string prop)
        {
            // The first matching declaration in style wins, with names compared without case; e.g.
            // style="display:none" with display="inline" reads "none", and without a match the
            // plain attribute value is returned.
            string style = SvgImageLoader.GetAttributeValue(e, "style");
            if (!string.IsNullOrEmpty(style))
            {
                foreach (string decl in style.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon > 0 && string.Equals(decl.Substring(0, colon).Trim(), prop, StringComparison.OrdinalIgnoreCase))
                        return decl.Substring(colon + 1).Trim();
                }
            }
            return SvgImageLoader.GetAttributeValue(e, prop);
        }

        /// <summary>把几何折平成多段折线并变换到图纸坐标；无 stroke 也无 fill 的不画，总长近乎为零的丢掉。</summary>
        private static void Emit(Geometry geom, Matrix m, SvgImageLoader.SvgStyle paint, string layer,
            string kind, SvgDocument res)
        {
            // A paint that is missing or set to "none", in any case and with surrounding spaces,
            // counts as absent; with neither stroke nor fill nothing is emitted.
            bool hasStroke = !string.IsNullOrEmpty(paint.Stroke) && !paint.Stroke.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
            bool hasFill = !string.IsNullOrEmpty(paint.Fill) && !paint.Fill.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
            if (!hasStroke && !hasFill) return;

            // 有 stroke 取 stroke 色，否则取 fill 色
            Color fillColor = Colors.Black;
            // Stroke wins the colour when both are set, and the shape is then treated as an
            // outline, not a fill.
            if (hasStroke)
            {
                if (!SvgImageLoader.TryParseColor(paint.Stroke, paint.Color, out fillColor)) fillColor = Colors.Black;
            }
            else
            {
                if (!SvgImageLoader.TryParseColor(paint.Fill, paint.Color, out fillColor)) fillColor = Colors.Black;
                // Counted once per fill-only element before flattening, so it also counts fills
                // whose figures are all dropped later.
                res.FilledPaths++;
            }

            // Stroke width is scaled to points and clamped to 0.3..6; e.g. stroke-width 2 at scale
            // 0.75 gives 1.5, stroke-width 20 gives 15 and is cut to 6, and zero or NaN becomes 1.
            double wPt = paint.StrokeWidth * res.Scale;
            if (!(wPt > 0) || double.IsNaN(wPt)) wPt = 1.0;
            wPt = Math.Max(0.3, Math.Min(6.0, wPt));

            // Flattening works in user units with an absolute tolerance of 0.05 before the matrix
            // is applied, so the error on the page grows with the scale.
            PathGeometry handle = geom.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
            foreach (PathFigure fig in handle.Figures)
            {
                var pts = new List<Point>();
                pts.Add(m.Transform(fig.StartPoint));
                foreach (PathSegment seg in fig.Segments)
                {
                    var poly = seg as PolyLineSegment;
                    // Any Bezier segments that remain contribute their control and end points as
                    // plain vertices.
                    if (poly != null) { foreach (Point p in poly.Points) pts.Add(m.Transform(p)); continue; }
                    var line = seg as LineSegment;
                    if (line != null) { pts.Add(m.Transform(line.Point)); continue; }
                    var bez = seg as BezierSegment;
                    if (bez != null) { pts.Add(m.Transform(bez.Point1)); pts.Add(m.Transform(bez.Point2)); pts.Add(m.Transform(bez.Point3)); continue; }
                    var quad = seg as QuadraticBezierSegment;
                    if (quad != null) { pts.Add(m.Transform(quad.Point1)); pts.Add(m.Transform(quad.Point2)); }
                }
                // A closed figure is closed explicitly by repeating its first point, so the list
                // can be drawn as a plain polyline.
                if (fig.IsClosed && pts.Count >= 3) pts.Add(pts[0]);   // 显式收合
                // A lone start point cannot form a line and is dropped.
                if (pts.Count < 2) continue;

                double length = 0;
                for (int i = 1; i < pts.Count; i++)
                    length += (pts[i] - pts[i - 1]).Length;
                // Figures whose summed segment length is under 1e-6, such as a line from a point
                // to itself, are dropped.
                if (length < 1e-6) continue;

                // Filled is true only for fill-only paint, matching the colour choice above.
                var shape = new PathShape
                {
                    Closed = fig.IsClosed,
                    Color = fillColor,
                    WidthPt = wPt,
                    Layer = layer ?? "",
                    Filled = !hasStroke && hasFill
                };
                shape.Points.AddRange(pts);
                res.Shapes.Add(shape);
            }
        }

        /// <summary>位图折出为一片 <see cref="ImageItem"/>：放置框 = width/height（缺省取位图像素尺寸）
        /// 经变换投影后两角的包围框。href 解不出或放置框过小时只计数。</summary>
        private static void Image(XElement e, Matrix m, string layer, SvgDocument res)
        {
            // href is read before xlink:href, and LoadImageSource resolves it against BaseDir.
            string href = SvgImageLoader.GetAttributeValue(e, "href") ?? SvgImageLoader.GetAttributeValue(e, "xlink:href");
            BitmapSource bmp = SvgImageLoader.LoadImageSource(href, res.BaseDir);

            double w = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "width"));
            double h = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "height"));
            // The pixel size stands in only when both width and height are missing or
            // non-positive; if only one is given, the other stays non-positive and the image is
            // counted as unsupported.
            if (bmp != null && !(w > 0) && !(h > 0)) { w = bmp.PixelWidth; h = bmp.PixelHeight; }
            if (bmp == null || !(w > 0) || !(h > 0)) { res.UnsupportedImages++; return; }

            double x = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "x"));
            double y = SvgImageLoader.ParseLength(SvgImageLoader.GetAttributeValue(e, "y"));
            // Only the top-left and bottom-right corners are transformed and Rect normalises them,
            // so a flip still gives a positive box, while a rotation reduces to the box spanned by
            // those two corners.
            Point p1 = m.Transform(new Point(x, y));
            Point p2 = m.Transform(new Point(x + w, y + h));
            var dest = new Rect(p1, p2);
            // Boxes under half a point on either side are counted as unsupported instead of
            // placed.
            if (dest.Width < 0.5 || dest.Height < 0.5) { res.UnsupportedImages++; return; }

            res.Images.Add(new ImageItem
            {
                Bitmap = bmp,
                Dest = dest,
                Layer = layer ?? ""
            });
        }

        // ---------- 文字（text）----------

        private static void EmitText(XElement e, Matrix m, SvgImageLoader.SvgStyle paint, string layer, SvgDocument res)
        {
            // e.Value joins the text of all descendants, so every tspan's content merges into one
            // string with no separators added, and only the outer whitespace is trimmed.
            string content = (e.Value ?? "").Trim();

            // 锚点：text 自身的 x / y；缺了就从第一个 tspan 取
            double ax = SvgImageLoader.ParseFirstNumber(SvgImageLoader.GetAttributeValue(e, "x"), double.NaN);
            double ay = SvgImageLoader.ParseFirstNumber(SvgImageLoader.GetAttributeValue(e, "y"), double.NaN);
            // x and y may be lists, and only the first number is used; when one is missing, the
            // first tspan anywhere below supplies it, then 0. E.g. text with a tspan at x=5 y=20
            // anchors at 5, 20.
            if (double.IsNaN(ax) || double.IsNaN(ay))
            {
                XElement tspan = e.Descendants().FirstOrDefault(a => string.Equals(a.Name.LocalName, "tspan", StringComparison.OrdinalIgnoreCase));
                if (tspan != null)
                {
                    if (double.IsNaN(ax)) ax = SvgImageLoader.ParseFirstNumber(SvgImageLoader.GetAttributeValue(tspan, "x"), 0);
                    if (double.IsNaN(ay)) ay = SvgImageLoader.ParseFirstNumber(SvgImageLoader.GetAttributeValue(tspan, "y"), 0);
                }
                if (double.IsNaN(ax)) ax = 0;
                if (double.IsNaN(ay)) ay = 0;
            }
            // Only the anchor point is transformed; TextItem keeps no rotation or skew from the
            // matrix.
            Point p = m.Transform(new Point(ax, ay));

            // 字号：SVG 口径的字号 × 缩放 = pt 口径
            double fs = paint.FontSize * res.Scale;
            // Font size is scaled to points like stroke width: 16 at scale 0.75 gives 12, zero or
            // NaN falls back to 12, and the result is clamped to 4..400.
            if (!(fs > 0) || double.IsNaN(fs)) fs = 12;
            fs = Math.Max(4, Math.Min(400, fs));

            res.Texts.Add(new TextItem
            {
                Text = content,
                Anchor = p,
                FontSizePt = fs,
                FontFamily = string.IsNullOrWhiteSpace(paint.FontFamily) ? "Segoe UI" : paint.FontFamily,
                Bold = paint.Bold,
                Layer = layer ?? ""
            });
        }
    }
}
