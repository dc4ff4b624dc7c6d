/*
 * Converts the program's own drawn objects into a versioned JSON package and builds live objects
 * back from one. Export reads each object's writable members through reflection (EnumerateMembers,
 * filtered and cached per type by BuildMembers) and turns them into JSON-ready values with
 * ToJsonValue. SerializePackage then groups the resulting records by page, splits each one into
 * geometry, style, content, props and asset sections, and stamps it with a SHA-256 id. Import runs
 * the other way: ReadPackage checks kind and format, ReadRecordFields flattens the sections back
 * to member names, ScaleMeasures can rescale the values for a page of another size, and
 * CreateVisualFromRecord converts and sets each value. The type whitelist gates both directions,
 * and the unit tables decide which numbers follow the page size.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia;
using Rendering;

namespace Licensing
{
    /// <summary>
    /// 对象包（.annox）的读写：每个自有对象按类型把可写成员写成 JSON，读回时再按类型建出对象。
    ///
    /// 格式长这样：
    /// <code>
    /// {
    ///   "kind": "TelraNia.Objects",
    ///   "format": 1,
    ///   "version": "1.0.0",
    ///   "app": "TelraNia",
    ///   "app_version": "...",
    ///   "source_file": "文件名",
    ///   "doc_type": "PDF",
    ///   "doc_pages": 12,
    ///   "export_time": "...",
    ///   "pages": [
    ///     {
    ///       "page_index": 0,
    ///       "unit": "pt",
    ///       "page_size":   { "width": 612, "height": 792 },
    ///       "canvas_size": { "width": 612, "height": 792 },
    ///       "count": 3,
    ///       "objects": [
    ///         {
    ///           "type": "类型代号",
    ///           "id": "sha256 十六进制",
    ///           "geometry": { ... },
    ///           "style":    { ... },
    ///           "content":  "文字",
    ///           "props":    { ... },
    ///           "asset_data": { ... }
    ///         }
    ///       ]
    ///     }
    ///   ]
    /// }
    /// </code>
    /// </summary>
    internal static class DocumentPackage
    {
        // ---- 格式常量 ----

        public const string KindToken = "TelraNia.Objects";
        /// <summary>
        /// ReadPackage accepts a package only when its format lies between MinFormatVersion and
        /// FormatVersion; a package with no format key is read as 1.
        /// </summary>
        public const int FormatVersion = 1;
        public const int MinFormatVersion = 1;
        public const string Extension = ".annox";
        public const string SemVer = "1.0.0";


        // ---- 根 / 页 / 对象 的键名 ----
        public const string KeyKind = "kind";
        public const string KeyFormat = "format";
        public const string KeyVersion = "version";
        public const string KeyApp = "app";
        public const string KeyAppVersion = "app_version";
        public const string KeyExportedAt = "export_time";
        public const string KeySourceFile = "source_file";
        public const string KeyDocType = "doc_type";
        public const string KeyDocPages = "doc_pages";
        public const string KeyPages = "pages";
        public const string KeyObjects = "objects";
        public const string KeyPageIndex = "page_index";
        public const string KeyUnit = "unit";
        public const string KeyPageSize = "page_size";
        public const string KeyCanvasSize = "canvas_size";
        public const string KeyCount = "count";
        public const string KeyType = "type";
        public const string KeyId = "id";
        public const string KeyGeometry = "geometry";
        public const string KeyStyle = "style";
        public const string KeyContent = "content";
        public const string KeyProps = "props";
        public const string KeyAssetData = "asset_data";

        /// <summary>
        /// 可以写进对象包的类型名；不在表里的类型导出时跳过，导入时不认。
        /// </summary>
        public static readonly string[] TypeNames = new string[]
        {
            "SmartAnnotationVisual",
            "DimensionVisual",
            "AngleDimensionVisual",
            "AreaDimensionVisual",
            "LineVisual",
            "ShapeVisual",
            "PastedImageVisual",
            "FreehandVisual",
            "PolylineVisual",
            "RegularPolygonVisual",
            "StampVisual",
            "SymbolVisual",
            "EraseVisual",
            "TallyVisual",
            "HighlightVisual",
            "PolylineMeasureVisual"
        };

        /// <summary>
        /// 不落盘的成员名。
        /// </summary>
        public static readonly HashSet<string> SkipFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "IsSelected","IsHidden","IsLocked","HideTail",
            "ParentNode","ParentDir","ChildrenNodes","SnapHost","SnapFollowers",
            "StampWidth","Size",
            "RemovedPdfObjects","RemovedOwnObjects","CutPdfObjects",
            "DegradedPdfObjects","CoveredOnlyImage","RewrittenImage","SkippedPdfObjects",
        };

        /// <summary>
        /// 按类型额外导出的非公开属性。
        /// </summary>
        private static readonly Dictionary<string, string[]> ExtraMembers = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "DimensionVisual", new string[] { "Mode" } },
        };

        // 数值成员的单位分类：CommonPx/PxByType 随画布缩放，InverseByType 反向缩放，UnitlessByType 不缩放。
        private static readonly HashSet<string> CommonPx = new HashSet<string>(StringComparer.Ordinal) { "LineWidth", "FontSize" };
        /// <summary>
        /// Members listed here for a type are multiplied by the page ratio in ScaleMeasures, and
        /// CreateVisualFromRecord refuses them beyond ±1e6.
        /// </summary>
        private static readonly Dictionary<string, string[]> PxByType = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "SmartAnnotationVisual", new string[] { "EndSize", "TailWidth", "TextBorderWidth" } },
            { "DimensionVisual", new string[] { "ArrowSize", "TailWidth", "Overshoot", "TextDistance", "TextShift", "TextBorderWidth" } },
            { "AngleDimensionVisual", new string[] { "ArrowSize", "TailWidth", "Overshoot", "TextDistance", "TextBorderWidth" } },
            { "AreaDimensionVisual", new string[] { "TailWidth", "TextDistance", "TextBorderWidth" } },
            { "PolylineMeasureVisual", new string[] { "TextBorderWidth" } },
            { "LineVisual", new string[] { "ArrowSize" } },
            { "RegularPolygonVisual", new string[] { "Radius" } },
            { "StampVisual", new string[] { "Scale" } },
            { "SymbolVisual", new string[] { "Scale" } },
            { "TallyVisual", new string[] { "Scale" } },
            { "EraseVisual", new string[] { "Block" } },
        };
        /// <summary>
        /// Listing a number here keeps it out of the Unknown class that ListUnknownUnitMembers
        /// reports; ScaleMeasures leaves these values unchanged.
        /// </summary>
        private static readonly Dictionary<string, string[]> UnitlessByType = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "SmartAnnotationVisual", new string[] { "ArrowRatio", "TextDirection" } },
            { "DimensionVisual", new string[] { "ArrowRatio" } },
            { "AngleDimensionVisual", new string[] { "ArrowRatio" } },
            { "AreaDimensionVisual", new string[] { "PerimShift" } },
            { "LineVisual", new string[] { "ArrowRatio" } },
            { "PastedImageVisual", new string[] { "TotalRotationDeg" } },
            { "RegularPolygonVisual", new string[] { "Sides", "RotationDeg" } },
            { "StampVisual", new string[] { "RotationDeg", "SeamEndPage" } },
            { "SymbolVisual", new string[] { "RotationDeg" } },
            { "TallyVisual", new string[] { "RotationDeg", "Number" } },
            { "EraseVisual", new string[] { "CoverOpacity", "Shape" } },
        };
        /// <summary>
        /// ClassifyUnit checks this table before PxByType, so a name listed in both counts as
        /// inverse. ScaleMeasures divides these values by the ratio: with a ratio of 2, a
        /// ScaleFactor of 0.5 becomes 0.25, and a zero stays zero.
        /// </summary>
        private static readonly Dictionary<string, string[]> InverseByType = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "DimensionVisual", new string[] { "ScaleFactor" } },
            { "AreaDimensionVisual", new string[] { "ScaleFactor" } },
            { "PolylineMeasureVisual", new string[] { "ScaleFactor" } },
        };

        /// <summary>
        /// DeclaredOnly makes each type level report only its own members. That is why
        /// EnumerateMembers walks the base chain itself, and why later lookups go through the Owner
        /// type recorded for each member.
        /// </summary>
        private const BindingFlags MemFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// NonNumeric covers every non-number, including points and point lists; ScaleMeasures
        /// scales those by their geometry type rather than by this class.
        /// </summary>
        internal enum UnitKind { Px = 0, Unitless = 1, Inverse = 2, NonNumeric = 3, Unknown = 4 }

        public static Type ResolveVisualType(string name)
        {
            // Both checks must pass. A name outside TypeNames gives null even if such a class
            // exists, and a listed name is looked up only as TelraNia.<name> in this assembly and
            // must derive from BaseVisual.
            if (string.IsNullOrEmpty(name) || Array.IndexOf(TypeNames, name) < 0) return null;
            Type type = typeof(DocumentPackage).Assembly.GetType("TelraNia." + name);
            if (type == null || !typeof(BaseVisual).IsAssignableFrom(type)) return null;
            return type;
        }

        /// <summary>
        /// Maps each whitelisted type name to the short code written in a record's type key. Any
        /// other name gives null, and BuildRecordObject then writes the plain type name instead.
        /// </summary>
        public static string KindNameOf(string typeName)
        {
            switch (typeName)
            {
                case "SmartAnnotationVisual": return OptionCodec.GetCode(VisualKind.Annotation);
                case "DimensionVisual": return OptionCodec.GetCode(VisualKind.DimLinear);
                case "AngleDimensionVisual": return OptionCodec.GetCode(VisualKind.DimAngle);
                case "AreaDimensionVisual": return OptionCodec.GetCode(VisualKind.DimArea);
                case "LineVisual": return OptionCodec.GetCode(VisualKind.Line);
                case "ShapeVisual": return OptionCodec.GetCode(VisualKind.Shape);
                case "PastedImageVisual": return OptionCodec.GetCode(VisualKind.Image);
                case "FreehandVisual": return OptionCodec.GetCode(VisualKind.Freehand);
                case "PolylineVisual": return OptionCodec.GetCode(VisualKind.Polyline);
                case "RegularPolygonVisual": return OptionCodec.GetCode(VisualKind.Polygon);
                case "StampVisual": return OptionCodec.GetCode(VisualKind.Stamp);
                case "SymbolVisual": return OptionCodec.GetCode(VisualKind.Symbol);
                case "EraseVisual": return OptionCodec.GetCode(VisualKind.Erase);
                case "TallyVisual": return OptionCodec.GetCode(VisualKind.Tally);
                case "HighlightVisual": return OptionCodec.GetCode(VisualKind.Highlight);
                case "PolylineMeasureVisual": return OptionCodec.GetCode(VisualKind.PolyMeasure);
                default: return null;
            }
        }

        /// <summary>把包里的类型代号（或类型名）换回类型名；认不出返回 null。</summary>
        public static string NormalizeTypeName(string name)
        {
            // Codes are tried first, through KindNameOf over the whitelist. Failing that, a raw
            // type name is accepted when ResolveVisualType knows it, so packages that store plain
            // type names still load.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string typeName in TypeNames)
            {
                if (string.Equals(KindNameOf(typeName), name, StringComparison.Ordinal)) return typeName;
            }
            if (ResolveVisualType(name) == null) return null;
            return name;
        }

        private static bool IsNumericType(Type t)
        {
            return t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(decimal);
        }

        /// <summary>
        /// The order of the checks decides ties: CommonPx wins for LineWidth and FontSize on every
        /// type, then come the inverse, px and unitless tables. For example, ("DimensionVisual",
        /// "ScaleFactor", double) is Inverse. An int named Sides on DimensionVisual is Unknown,
        /// because Sides is registered only under RegularPolygonVisual.
        /// </summary>
        internal static UnitKind ClassifyUnit(string type, string f, Type memberType)
        {
            if (!IsNumericType(memberType)) return UnitKind.NonNumeric;
            if (CommonPx.Contains(f)) return UnitKind.Px;
            if (Member(InverseByType, type, f)) return UnitKind.Inverse;
            if (Member(PxByType, type, f)) return UnitKind.Px;
            if (Member(UnitlessByType, type, f)) return UnitKind.Unitless;
            return UnitKind.Unknown;
        }

        /// <summary>
        /// Returns false when the type has no entry at all, so an unregistered type falls through
        /// to Unknown.
        /// </summary>
        private static bool Member(Dictionary<string, string[]> byType, string t, string f)
        {
            string[] xs;
            if (!byType.TryGetValue(t, out xs)) return false;
            return Array.IndexOf(xs, f) >= 0;
        }

        /// <summary>
        /// 列出类型从自身到 BaseVisual 的可读成员：派生类的属性与非私有字段、BaseVisual 的属性，再加上 ExtraMembers 里登记的属性。
        /// </summary>
        private static IEnumerable<(string Name, Type MemberType, bool IsField, bool Writable, Type Owner)> EnumerateMembers(Type type)
        {
            // seen keeps the first occurrence of each name. Because the walk starts at the most
            // derived class, a derived member hides a base member with the same name, and no name
            // is yielded twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The loop stops before BaseVisual, and it doesn't run at all for a type that isn't
            // derived from it; such a type yields only BaseVisual's properties and the extras.
            for (Type t = type; t != null && t != typeof(BaseVisual) && t.IsSubclassOf(typeof(BaseVisual)); t = t.BaseType)
            {
                foreach (PropertyInfo pi in t.GetProperties(MemFlags))
                {
                    // Indexers, compiler-generated names and write-only properties are skipped.
                    // Writable records whether a setter exists, and BuildMembers later drops the
                    // read-only ones.
                    if (pi.GetIndexParameters().Length != 0 || IsCompilerName(pi.Name) || !seen.Add(pi.Name) || pi.GetMethod == null) continue;
                    yield return (pi.Name, pi.PropertyType, false, pi.SetMethod != null, t);
                }
                foreach (FieldInfo fi in t.GetFields(MemFlags))
                {
                    // Private fields are left out here; ListPrivateFields lists them separately so
                    // that each can get a verdict. Readonly fields are marked not writable.
                    if (IsCompilerName(fi.Name) || fi.IsPrivate || !seen.Add(fi.Name)) continue;
                    yield return (fi.Name, fi.FieldType, true, !fi.IsInitOnly, t);
                }
            }
            // BaseVisual contributes properties only, so its fields are never exported.
            foreach (PropertyInfo pi in typeof(BaseVisual).GetProperties(MemFlags))
            {
                if (IsCompilerName(pi.Name) || !seen.Add(pi.Name) || pi.GetMethod == null) continue;
                yield return (pi.Name, pi.PropertyType, false, pi.SetMethod != null, typeof(BaseVisual));
            }
            string[] extras;
            if (!ExtraMembers.TryGetValue(type.Name, out extras)) extras = new string[0];
            foreach (string name in extras)
            {
                if (!seen.Add(name)) continue;
                // Extras are found by name without DeclaredOnly, so they can be non-public or
                // inherited. One is yielded only when it has both a getter and a setter.
                PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi == null || pi.GetMethod == null || pi.SetMethod == null) continue;
                // Owner is the declaring type because GetMemberValue and SetMemberValue look the
                // member up on Owner with DeclaredOnly flags. That lookup would miss an inherited
                // property if the concrete type were recorded instead.
                yield return (pi.Name, pi.PropertyType, false, true, pi.DeclaringType ?? type);
            }
        }

        private static bool IsCompilerName(string name)
        {
            // Names starting with '<' are compiler-generated, such as auto-property backing
            // fields.
            return !string.IsNullOrEmpty(name) && name[0] == '<';
        }

        /// <summary>
        /// 列出类型链上（含 BaseVisual）全部私有实例字段，形如「类型名.字段名」。
        /// </summary>
        internal static List<string> ListPrivateFields(Type baseT)
        {
            // Each name is the declaring level's type name, a dot and the field name, the same
            // shape as the PrivateFieldVerdicts keys. A field declared on MarkVisualBase therefore
            // appears as MarkVisualBase._scale even when the walk starts at StampVisual.
            var names = new List<string>();
            if (baseT == null) return names;
            for (Type t = baseT; t != null && t != typeof(TelraNia.BaseVisual) && t.IsSubclassOf(typeof(TelraNia.BaseVisual)); t = t.BaseType)
            {
                foreach (FieldInfo fi in t.GetFields(MemFlags))
                {
                    if (fi.IsStatic) continue;
                    if (!fi.IsPrivate) continue;
                    if (IsCompilerName(fi.Name)) continue;
                    names.Add(t.Name + "." + fi.Name);
                }
            }
            // BaseVisual's private fields are listed as well, under the BaseVisual prefix.
            foreach (FieldInfo fi in typeof(TelraNia.BaseVisual).GetFields(MemFlags))
            {
                if (fi.IsStatic) continue;
                if (!fi.IsPrivate) continue;
                if (IsCompilerName(fi.Name)) continue;
                names.Add("BaseVisual." + fi.Name);
            }
            return names;
        }

        internal static List<string> ListUnverdictedPrivateFields(Type baseT)
        {
            // Keeps only the private fields that have no entry in PrivateFieldVerdicts, meaning
            // their state is neither exported nor explained.
            return ListPrivateFields(baseT).Where(f => !PrivateFieldVerdicts.ContainsKey(f)).ToList();
        }

        /// <summary>
        /// 已确认不必落盘的私有字段及理由。
        /// </summary>
        public static readonly Dictionary<string, string> PrivateFieldVerdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "SmartAnnotationVisual._gsValid", "缓存：GetGeomSize 的结果有效位，输入属性一到就重算" },
            { "SmartAnnotationVisual._gsText", "缓存：输入 = TextContent" },
            { "SmartAnnotationVisual._gsFont", "缓存：输入 = FontFamily" },
            { "SmartAnnotationVisual._gsShape", "缓存：输入 = ShapeType" },
            { "SmartAnnotationVisual._gsFs", "缓存：输入 = FontSize" },
            { "SmartAnnotationVisual._gsTd", "缓存：输入 = TextDirection" },
            { "SmartAnnotationVisual._gsBold", "缓存：输入 = FontBold" },
            { "SmartAnnotationVisual._gsMd", "缓存：输入 = TextMarkdown（R118）" },
            { "SmartAnnotationVisual._gsSize", "缓存：上面那几项量出来的形状尺寸" },
            { "SmartAnnotationVisual._mdLayout", "缓存：Markdown 排版结果，输入一变即重排" },
            { "SmartAnnotationVisual._mdKeyText", "缓存键：TextContent" },
            { "SmartAnnotationVisual._mdKeyFont", "缓存键：FontFamily" },
            { "SmartAnnotationVisual._mdKeyFs", "缓存键：FontSize" },
            { "SmartAnnotationVisual._mdKeyW", "缓存键：折行宽度（FontSize 派生）" },
            { "SmartAnnotationVisual._mdKeyBold", "缓存键：FontBold" },

            { "DimensionVisual._mode", "via Mode：internal 属性，已在 ExtraMembers 的导出清单里" },
            { "DimensionVisual._toScene", "缓存：Calc 每帧重推的场景↔本地变换" },
            { "DimensionVisual._toLocal", "缓存：同上，反方向" },
            { "DimensionVisual._L", "缓存：Calc 算出的尺寸线长" },
            { "DimensionVisual._dimY", "缓存：Calc 算出的尺寸线偏移" },
            { "DimensionVisual._txtScene", "缓存：文本场景中心，只服务 HitTest" },
            { "AngleDimensionVisual._txtScene", "缓存：文本场景中心，只服务 HitTest" },
            { "AngleDimensionVisual._txtSize", "缓存：上一次 Render 量到的文字块尺寸" },
            { "AreaDimensionVisual._areaTxtSize", "缓存：面积读数块尺寸" },
            { "AreaDimensionVisual._perimTxtSize", "缓存：周长读数块尺寸" },
            { "MarkVisualBase._scale", "via Scale：属性 setter 夹在 [0.12,8]，直接写字段会绕过夹紧" },
            { "MarkVisualBase._rot", "via RotationDeg：属性 setter 归一到 (-180,180]，直接写字段会绕过归一" },
            { "TallyVisual._autoDia", "缓存：AutoDiameter 的结果，输入属性一变就重算" },
            { "TallyVisual._adFs", "缓存键：FontSize" },
            { "TallyVisual._adNum", "缓存键：NumberText" },
            { "TallyVisual._adCode", "缓存键：CodeText" },
            { "RegularPolygonVisual._sides", "via Sides：属性 setter 夹上界 MaxSides=360（本体是 new Point[Sides]，不夹的读数能一次开满内存），导出走的仍是 Sides 这条属性" },
            { "EraseVisual._coverBrush", "缓存：CoverColor/CoverOpacity 派生的画刷" },
            { "EraseVisual._coverBrushCache", "缓存：造上面那把刷子时用的颜色指纹" },
            { "EraseVisual._coverBrushReady", "缓存：上面那把刷子建过没" },
            { "FreehandVisual._smoothFilter", "缓存：AutoSmooth 打开时的 One Euro 状态，换一局重 Seed，重建即得" },
            { "FreehandVisual._smoothStamp", "缓存：上一采样点的时间戳，只用于算 dt" },
            { "FreehandVisual._smoothBaked", "缓存：这一笔是否已经摊过曲线（成形只做一次）" },
            { "PolylineVisual._loopsSrc", "缓存键：PathData——解出来的回路表按这串比对，不等就重解" },
            { "PolylineVisual._loopsCache", "缓存：PathData 解出的回路表，整串重解即得" },
            { "PolylineMeasureVisual._txtSize", "缓存：折线测量读数块尺寸" },
        };

        /// <summary>
        /// Holds the member list for each type, built on first use by BuildMembers. Under
        /// concurrent first access GetOrAdd may run BuildMembers more than once, but the result
        /// depends only on the type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, List<PropertyMeta>> _fieldsCache = new ConcurrentDictionary<Type, List<PropertyMeta>>();
        /// <summary>
        /// This shared list is returned for a null type, so callers such as ScaleMeasures iterate
        /// over nothing; callers must not modify it.
        /// </summary>
        private static readonly List<PropertyMeta> _emptyFields = new List<PropertyMeta>();

        /// <summary>算 id 时，超过这个长度的字符串先摘要。</summary>
        private const int BigStringThreshold = 8192;

        internal static List<PropertyMeta> GetCachedMembers(Type type)
        {
            if (type == null) return _emptyFields;
            return _fieldsCache.GetOrAdd(type, BuildMembers);
        }

        private static List<PropertyMeta> BuildMembers(Type type)
        {
            var list = new List<PropertyMeta>();
            foreach (var m in EnumerateMembers(type))
            {
                // A member is exported only when all three hold: it is writable, so import can set
                // it; it isn't in SkipFields; and ToJsonValue and FromJsonValue both handle its
                // type.
                if (m.Writable && !SkipFields.Contains(m.Name) && IsSupportedType(m.MemberType))
                {
                    // Class is computed here from the concrete type's name, so the unit tables are
                    // looked up per exported type and not per declaring base class.
                    list.Add(new PropertyMeta
                    {
                        Name = m.Name,
                        MemberType = m.MemberType,
                        Class = ClassifyUnit(type.Name, m.Name, m.MemberType),
                        IsField = m.IsField,
                        Owner = m.Owner
                    });
                }
            }
            // Ordinal name order fixes the order in which ExportVisualProperties writes members
            // and CreateVisualFromRecord sets them. A setter that reads another member sees that
            // member's imported value only if its name sorts earlier.
            return list.OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>可写但类型不受支持、因而不导出的成员，形如「类型名.成员名:成员类型」。</summary>
        internal static List<string> ListComplexMembers(Type type)
        {
            // Uses the same filter as BuildMembers with the type test inverted, so every writable,
            // non-skipped member ends up either exported or in this list.
            var names = new List<string>();
            if (type == null) return names;
            foreach (var m in EnumerateMembers(type))
            {
                if (m.Writable && !SkipFields.Contains(m.Name) && !IsSupportedType(m.MemberType))
                    names.Add(type.Name + "." + m.Name + ":" + m.MemberType.Name);
            }
            return names;
        }

        /// <summary>没有登记单位分类的数值成员。</summary>
        internal static List<string> ListUnknownUnitMembers(Type type)
        {
            // Reports numeric members that would be exported with the Unknown class. ScaleMeasures
            // leaves those untouched, so a size-like number missing from every table keeps its
            // value when moved between pages.
            var names = new List<string>();
            if (type == null) return names;
            foreach (var m in EnumerateMembers(type))
            {
                if (m.Writable && !SkipFields.Contains(m.Name) && IsNumericType(m.MemberType) && ClassifyUnit(type.Name, m.Name, m.MemberType) == UnitKind.Unknown)
                    names.Add(type.Name + "." + m.Name);
            }
            return names;
        }

        private static bool IsSupportedType(Type t)
        {
            // Only these shapes survive a round trip: scalars, the listed WPF structs, three list
            // forms, enums and any BitmapSource subtype. Arrays and other generic lists go to
            // ListComplexMembers instead.
            return t == typeof(string) || t == typeof(bool) || t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(decimal)
                || t == typeof(Point) || t == typeof(Vector) || t == typeof(Size) || t == typeof(Color) || t == typeof(Rect) || t == typeof(Guid)
                || t == typeof(List<Point>) || t == typeof(List<List<Point>>) || t == typeof(List<Rect>)
                || t.IsEnum || typeof(BitmapSource).IsAssignableFrom(t);
        }

        // ===== 导出 =====

        internal static Dictionary<string, object> ExportVisualProperties(BaseVisual visual, bool includeImages = true)
        {
            // With includeImages false, bitmap members are written as null so the caller can
            // encode images itself; ExportVisuals does this for pasted images.
            Type type = visual.GetType();
            var result = new Dictionary<string, object>();
            foreach (PropertyMeta meta in GetCachedMembers(type).OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                if (!includeImages && typeof(BitmapSource).IsAssignableFrom(meta.MemberType))
                    result[meta.Name] = null;
                else
                    result[meta.Name] = ToJsonValue(meta, GetMemberValue(meta, visual));
            }
            return result;
        }

        private static object GetMemberValue(PropertyMeta meta, object target)
        {
            // Looks the member up by name on Owner on every call; IsField and Owner both come from
            // EnumerateMembers.
            if (meta.IsField)
                return meta.Owner.GetField(meta.Name, MemFlags).GetValue(target);
            return meta.Owner.GetProperty(meta.Name, MemFlags).GetValue(target);
        }

        private static void SetMemberValue(PropertyMeta meta, object target, object value)
        {
            if (meta.IsField)
            {
                meta.Owner.GetField(meta.Name, MemFlags).SetValue(target, value);
                return;
            }
            meta.Owner.GetProperty(meta.Name, MemFlags).SetValue(target, value);
        }

        private static object ToJsonValue(PropertyMeta meta, object value)
        {
            return ToJsonValue(meta.MemberType, value, meta.Name);
        }

        private static object ToJsonValue(Type type, object value)
        {
            return ToJsonValue(type, value, null);
        }

        private static object ToJsonValue(Type type, object value, string name)
        {
            if (type == typeof(string))
            {
                // A null string is written as empty text. Option-style names go through
                // OptionCodec.ToCode, so the package stores codes, which ReadRecordFields maps
                // back with ToBuiltIn.
                string text = (string)value ?? "";
                if (!IsOptionField(name)) return text;
                return OptionCodec.ToCode(text);
            }
            if (type == typeof(bool)) return (bool)value;
            if (IsNumericType(type))
                return value == null ? 0d : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (type == typeof(Point)) return PointToDictionary((Point)value);
            if (type == typeof(Vector)) return VectorToDictionary((Vector)value);
            if (type == typeof(Size)) return SizeToDictionary((Size)value);
            if (type == typeof(Color)) return ColorToHex((Color)value);
            if (type == typeof(Rect)) return RectToDictionary((Rect)value);
            // The D format is 32 hex digits in hyphenated groups, which Guid.TryParse reads back.
            if (type == typeof(Guid)) return ((Guid)value).ToString("D");
            if (type == typeof(List<Point>)) return PointsToList(value as List<Point>);
            // Empty rectangles are dropped from rect lists rather than written as null.
            // FromJsonValue also skips null items, so either form reads back without them.
            if (type == typeof(List<Rect>))
            {
                var rects = new List<object>();
                foreach (Rect r in value as List<Rect> ?? new List<Rect>())
                {
                    if (!r.IsEmpty) rects.Add(RectToDictionary(r));
                }
                return rects;
            }
            if (type == typeof(List<List<Point>>))
            {
                var loops = new List<object>();
                foreach (List<Point> loop in value as List<List<Point>> ?? new List<List<Point>>())
                    loops.Add(PointsToList(loop));
                return loops;
            }
            // Enums are written as OptionCodec codes; FromJsonValue accepts either such a code or
            // a plain number.
            if (type.IsEnum) return OptionCodec.GetCode(value);
            // Bitmaps become PNG data URIs; FromJsonValue also accepts a table with a png entry.
            if (typeof(BitmapSource).IsAssignableFrom(type)) return ImageScaler.ToPngDataUri(value as BitmapSource);
            // Types outside IsSupportedType give null.
            return null;
        }

        private static bool IsOptionField(string name)
        {
            // These string members hold option names that OptionCodec translates between built-in
            // names and package codes. Adding a name here changes how that member is written, read
            // back and checked in CreateVisualFromRecord.
            return name == "EndStyle" || name == "StartStyle" || name == "StrokeKind" || name == "ShapeType" || name == "SymbolKey" || name == "TextShape";
        }

        internal static object PointToDictionary(Point p)
        {
            return new Dictionary<string, object> { { "x", p.X }, { "y", p.Y } };
        }

        internal static object VectorToDictionary(Vector v)
        {
            return new Dictionary<string, object> { { "x", v.X }, { "y", v.Y } };
        }

        internal static object SizeToDictionary(Size s)
        {
            // Sizes use the keys w and h, which ScaleGeometry recognises as a size.
            return new Dictionary<string, object> { { "w", s.Width }, { "h", s.Height } };
        }

        internal static object RectToDictionary(Rect r)
        {
            // An empty Rect has no finite bounds to write, so it becomes null.
            if (r.IsEmpty) return null;
            return new Dictionary<string, object> { { "x", r.X }, { "y", r.Y }, { "w", r.Width }, { "h", r.Height } };
        }

        internal static object ColorToHex(Color c)
        {
            // Writes #AARRGGBB in upper-case hex, so opaque pure red gives #FFFF0000;
            // TryParseHexColor reads this back.
            return "#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        private static object PointsToList(List<Point> points)
        {
            var list = new List<object>();
            foreach (Point p in points ?? new List<Point>())
                list.Add(PointToDictionary(p));
            return list;
        }

        // ===== 导入时的值转换 =====

        private static object FromJsonValue(Type type, object raw, out object value, out string error)
        {
            // Converts one raw JSON value to the member type and returns it through value. Any
            // FormatErr or other exception becomes error with value left null, so callers check
            // error instead of catching.
            value = null;
            error = null;
            try
            {
                if (type == typeof(string))
                {
                    value = JsonCodec.AsText(raw, "这一格", "");
                    return raw;
                }
                if (type == typeof(bool))
                {
                    value = JsonCodec.AsBool(raw, "", false);
                    return raw;
                }
                if (IsNumericType(type))
                {
                    double number = JsonCodec.AsNumber(raw, "这一格", 0d);
                    // Integer targets go through RoundToInteger, which rounds half away from zero
                    // and refuses values out of range: 2.5 becomes 3, and 300 fails for a byte.
                    if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                    {
                        double rounded = RoundToInteger(number, type);
                        value = type == typeof(int) ? (object)(int)rounded
                              : type == typeof(long) ? (object)(long)rounded
                              : type == typeof(short) ? (object)(short)rounded
                              : (object)(byte)rounded;
                        return value;
                    }
                    // Floating targets must be finite; integer targets already had this check
                    // inside RoundToInteger.
                    if (double.IsNaN(number) || double.IsInfinity(number))
                        throw new JsonCodec.FormatErr("这一格不是有限的数（NaN 或无穷）。");
                    if (type == typeof(decimal))
                    {
                        // The bound is the decimal limit named in the message; a double beyond it
                        // would make the decimal cast throw.
                        if (number > 7.922816251426434e+28 || number < -7.922816251426434e+28)
                            throw new JsonCodec.FormatErr("这一格超出了小数可用的范围。");
                    }
                    // A float target narrows the double with rounding; a double target keeps it as
                    // read.
                    value = type == typeof(float) ? (object)(float)number
                          : type == typeof(decimal) ? (object)(decimal)number
                          : (object)number;
                    return value;
                }
                if (type.IsEnum)
                {
                    // A string is looked up as an OptionCodec code for this enum and must be
                    // known. A number is rounded to int and cast with Enum.ToObject.
                    string code = raw as string;
                    if (code != null)
                    {
                        object option;
                        if (!OptionCodec.TryGetCode(type, code, out option))
                            throw new JsonCodec.FormatErr("这一格的选项代号不认识：" + code);
                        value = option;
                        return value;
                    }
                    value = Enum.ToObject(type, (int)RoundToInteger(JsonCodec.AsNumber(raw, "这一格", 0d), typeof(int)));
                    return value;
                }
                if (type == typeof(Point))
                {
                    // Point and Vector both go through ParseVectorLike, which requires finite x
                    // and y.
                    value = ParseVectorLike(raw, type);
                    return value;
                }
                if (type == typeof(Vector))
                {
                    value = ParseVectorLike(raw, type);
                    return value;
                }
                if (type == typeof(Size))
                {
                    // Size and Rect read their numbers without a finite check, passing 0 as the
                    // default to JsonCodec.AsNumber. A negative width or height makes the WPF
                    // constructor throw, which the catch below turns into error.
                    Dictionary<string, object> d = JsonCodec.AsObject(raw, "");
                    value = new Size(JsonCodec.AsNumber(JsonCodec.GetValue(d, "w"), "w", 0d), JsonCodec.AsNumber(JsonCodec.GetValue(d, "h"), "h", 0d));
                    return value;
                }
                if (type == typeof(Rect))
                {
                    Dictionary<string, object> d = JsonCodec.AsObject(raw, "");
                    value = new Rect(JsonCodec.AsNumber(JsonCodec.GetValue(d, "x"), "x", 0d), JsonCodec.AsNumber(JsonCodec.GetValue(d, "y"), "y", 0d),
                                     JsonCodec.AsNumber(JsonCodec.GetValue(d, "w"), "w", 0d), JsonCodec.AsNumber(JsonCodec.GetValue(d, "h"), "h", 0d));
                    return value;
                }
                if (type == typeof(Guid))
                {
                    Guid guid;
                    // raw as string yields null for a non-string, and TryParse rejects that.
                    if (!Guid.TryParse(raw as string, out guid))
                        throw new JsonCodec.FormatErr("GUID 写法不对。");
                    value = guid;
                    return value;
                }
                if (type == typeof(Color))
                {
                    Color color;
                    if (!TryParseHexColor(raw as string, out color))
                        throw new JsonCodec.FormatErr("颜色写法不是 #RRGGBB / #AARRGGBB。");
                    value = color;
                    return value;
                }
                if (type == typeof(List<Point>))
                {
                    var points = new List<Point>();
                    // Every item must be an x/y table; one bad point fails the whole member.
                    foreach (object item in JsonCodec.AsArray(raw, "点列表"))
                        points.Add((Point)ParseVectorLike(item, typeof(Point)));
                    value = points;
                    return value;
                }
                if (type == typeof(List<List<Point>>))
                {
                    // A list of point lists, each one converted like a single point list.
                    var loops = new List<List<Point>>();
                    foreach (object loopRaw in JsonCodec.AsArray(raw, "镂空环列表"))
                    {
                        var loop = new List<Point>();
                        foreach (object item in JsonCodec.AsArray(loopRaw, "点列表"))
                            loop.Add((Point)ParseVectorLike(item, typeof(Point)));
                        loops.Add(loop);
                    }
                    value = loops;
                    return value;
                }
                if (type == typeof(List<Rect>))
                {
                    var rects = new List<Rect>();
                    foreach (object item in JsonCodec.AsArray(raw, "矩形列表"))
                    {
                        // Null items are skipped, matching export, which drops empty rectangles.
                        if (item == null) continue;
                        Dictionary<string, object> d = JsonCodec.AsObject(item, "");
                        rects.Add(new Rect(JsonCodec.AsNumber(JsonCodec.GetValue(d, "x"), "x", 0d), JsonCodec.AsNumber(JsonCodec.GetValue(d, "y"), "y", 0d),
                                           JsonCodec.AsNumber(JsonCodec.GetValue(d, "w"), "w", 0d), JsonCodec.AsNumber(JsonCodec.GetValue(d, "h"), "h", 0d)));
                    }
                    value = rects;
                    return value;
                }
                if (typeof(BitmapSource).IsAssignableFrom(type))
                {
                    // A string is decoded as a data URI and a table is read for its png entry.
                    // Anything else, or an empty png, gives null without an error.
                    string uri = raw as string;
                    if (uri != null)
                    {
                        value = ImageScaler.FromDataUri(uri);
                        return value;
                    }
                    var table = raw as Dictionary<string, object>;
                    string png = table == null ? null : JsonCodec.AsText(JsonCodec.GetValue(table, "png"), "png", "");
                    value = string.IsNullOrEmpty(png) ? null : ImageScaler.FromDataUri(png);
                    return value;
                }
            }
            catch (JsonCodec.FormatErr ex)
            {
                error = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            // Reached only for a type that no branch above handles, leaving both value and error
            // null.
            return null;
        }

        /// <summary>
        /// Rounds half away from zero, then checks the range of the target type; any type other
        /// than int, long or short is treated as byte, 0 to 255. For example, -2.5 becomes -3, and
        /// 255.4 fits a byte while 255.5 does not.
        /// </summary>
        private static double RoundToInteger(double value, Type type)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new JsonCodec.FormatErr("这一格不是有限的数（NaN 或无穷）。");
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            double min, max;
            if (type == typeof(int))
            {
                min = int.MinValue;
                max = int.MaxValue;
            }
            else if (type == typeof(long))
            {
                min = long.MinValue;
                max = long.MaxValue;
            }
            else if (type == typeof(short))
            {
                min = short.MinValue;
                max = short.MaxValue;
            }
            else
            {
                min = 0d;
                max = 255d;
            }
            // (double)long.MaxValue is 2^63, one past the largest long, so a value equal to it
            // must also be refused before the cast.
            if (rounded < min || rounded > max || (type == typeof(long) && rounded >= (double)long.MaxValue))
                throw new JsonCodec.FormatErr("这一格超出了可用范围（" + min.ToString() + " ~ " + max.ToString() + "）。");
            return rounded;
        }

        private static object ParseVectorLike(object raw, Type type)
        {
            // Reads x and y from a table, requires both to be finite, and builds a Vector, Size or
            // Point according to the requested type.
            Dictionary<string, object> d = JsonCodec.AsObject(raw, "");
            double x = JsonCodec.AsNumber(JsonCodec.GetValue(d, "x"), "x", 0d);
            double y = JsonCodec.AsNumber(JsonCodec.GetValue(d, "y"), "y", 0d);
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                throw new JsonCodec.FormatErr("坐标必须是有限的数。");
            if (type == typeof(Vector)) return new Vector(x, y);
            if (type == typeof(Size)) return new Size(x, y);
            return new Point(x, y);
        }

        internal static bool TryParseHexColor(string text, out Color color)
        {
            // Black is what color holds when parsing fails.
            color = Colors.Black;
            if (string.IsNullOrEmpty(text) || text[0] != '#') return false;
            string hex = text.Substring(1);
            try
            {
                // Six digits mean RRGGBB with full alpha, and eight mean AARRGGBB, so #80FF0000 is
                // half-transparent red. Any other length, such as #FFF, is refused, as are non-hex
                // digits, through the caught exceptions.
                if (hex.Length == 6)
                {
                    color = Color.FromArgb(255, Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
                    return true;
                }
                if (hex.Length == 8)
                {
                    color = Color.FromArgb(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16), Convert.ToByte(hex.Substring(6, 2), 16));
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        internal static string EncodeBitmapToBase64(BitmapSource bitmap)
        {
            // Returns bare base64 of the PNG bytes, with no data-URI prefix.
            if (bitmap == null) return null;
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch
            {
                // If the direct encode throws, the pixels are copied into a new, frozen Bgra32
                // bitmap at four bytes per pixel and that copy is encoded. Any exception in this
                // path too gives null.
                try
                {
                    int width = bitmap.PixelWidth;
                    int height = bitmap.PixelHeight;
                    // A bitmap with no pixels can't be encoded and gives null.
                    if (width <= 0 || height <= 0) return null;
                    int stride = width * 4;
                    byte[] pixels = new byte[stride * height];
                    bitmap.CopyPixels(pixels, stride, 0);
                    BitmapSource copy = BitmapSource.Create(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, pixels, stride);
                    copy.Freeze();
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(copy));
                    using (var ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Accepts only boxed numeric CLR types, so strings and JSON tables return false and
        /// ScaleMeasures leaves them alone.
        /// </summary>
        internal static bool TryGetNumber(object value, out double number)
        {
            if (value is double) { number = (double)value; return true; }
            if (value is float) { number = (float)value; return true; }
            if (value is decimal) { number = (double)(decimal)value; return true; }
            if (value is int) { number = (int)value; return true; }
            if (value is long) { number = (long)value; return true; }
            if (value is short) { number = (short)value; return true; }
            if (value is byte) { number = (byte)value; return true; }
            number = 0d;
            return false;
        }

        // ===== 跨页换算 =====

        /// <summary>按页面比值换算一条记录：几何与像素量乘比值，倒数量除比值，其余不动。</summary>
        internal static void ScaleMeasures(string typeName, Dictionary<string, object> fields, double factor)
        {
            // Does nothing when the factor is within 1e-12 of 1, or is not a finite positive
            // number. The negated comparison also catches NaN, because every comparison with NaN
            // is false.
            if (fields == null || !(Math.Abs(factor - 1d) > 1e-12)) return;
            if (!(factor > 0d) || double.IsNaN(factor) || double.IsInfinity(factor)) return;
            // An unknown type name resolves to null, which gives the shared empty list, so the
            // fields stay as they are.
            foreach (PropertyMeta meta in GetCachedMembers(ResolveVisualType(typeName)))
            {
                object value;
                if (!fields.TryGetValue(meta.Name, out value) || value == null) continue;
                // Geometry values at this point are the JSON tables and lists that export
                // produced, so they are scaled as tables and not as Point or Rect structs.
                if (IsGeometryType(meta.MemberType))
                {
                    fields[meta.Name] = ScaleGeometry(value, factor);
                    continue;
                }
                double number;
                if (!TryGetNumber(value, out number)) continue;
                // Example with factor 2: LineWidth 1.5 becomes 3, ScaleFactor 10 becomes 5, and
                // RotationDeg 45, which is Unitless, stays 45. Unknown numbers are left unchanged.
                switch (meta.Class)
                {
                    case UnitKind.Px:
                        fields[meta.Name] = number * factor;
                        break;
                    case UnitKind.Inverse:
                        // A zero inverse value is kept as it is.
                        if (Math.Abs(number) > 1e-12)
                            fields[meta.Name] = number / factor;
                        break;
                }
            }
        }

        private static bool IsGeometryType(Type t)
        {
            return t == typeof(Point) || t == typeof(Vector) || t == typeof(Size) || t == typeof(Rect)
                || t == typeof(List<Point>) || t == typeof(List<List<Point>>) || t == typeof(List<Rect>);
        }

        /// <summary>
        /// Recognises a table by its keys, checked from widest to narrowest: x/y/w/h is a rect, x/y
        /// is a point or vector, and w/h is a size. Every number in it is multiplied, so a rect at
        /// (10,20) sized 30×40 becomes (20,40) sized 60×80 with factor 2. Lists are scaled item by
        /// item, recursing into point lists and loops.
        /// </summary>
        private static object ScaleGeometry(object value, double factor)
        {
            var d = value as Dictionary<string, object>;
            if (d != null)
            {
                if (d.ContainsKey("x") && d.ContainsKey("y") && d.ContainsKey("w") && d.ContainsKey("h"))
                {
                    return new Dictionary<string, object>
                    {
                        { "x", JsonCodec.AsNumber(d["x"], "x", 0d) * factor },
                        { "y", JsonCodec.AsNumber(d["y"], "y", 0d) * factor },
                        { "w", JsonCodec.AsNumber(d["w"], "w", 0d) * factor },
                        { "h", JsonCodec.AsNumber(d["h"], "h", 0d) * factor }
                    };
                }
                if (d.ContainsKey("x") && d.ContainsKey("y"))
                {
                    return new Dictionary<string, object>
                    {
                        { "x", JsonCodec.AsNumber(d["x"], "x", 0d) * factor },
                        { "y", JsonCodec.AsNumber(d["y"], "y", 0d) * factor }
                    };
                }
                if (d.ContainsKey("w") && d.ContainsKey("h"))
                {
                    return new Dictionary<string, object>
                    {
                        { "w", JsonCodec.AsNumber(d["w"], "w", 0d) * factor },
                        { "h", JsonCodec.AsNumber(d["h"], "h", 0d) * factor }
                    };
                }
                // A table with none of these key sets is returned unchanged.
                return value;
            }
            var list = value as List<object>;
            if (list != null)
            {
                var scaled = new List<object>(list.Count);
                foreach (object item in list)
                    scaled.Add(ScaleGeometry(item, factor));
                return scaled;
            }
            return value;
        }

        /// <summary>
        /// Canvas units per page unit, from the widths only. A missing page, or a width that is not
        /// positive or not finite, gives 1. A 612-wide page drawn 1224 wide gives 2.
        /// </summary>
        internal static double CanvasPerPdfScale(PageInfo page)
        {
            if (page == null) return 1d;
            if (!(page.PdfW > 0d) || !(page.CanvasW > 0d) || double.IsNaN(page.PdfW) || double.IsNaN(page.CanvasW) || double.IsInfinity(page.PdfW) || double.IsInfinity(page.CanvasW))
                return 1d;
            double scale = page.CanvasW / page.PdfW;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || !(scale > 0d)) return 1d;
            return scale;
        }

        internal static bool HasValidPageSize(PageInfo page)
        {
            return page != null && page.PdfW > 0d && page.CanvasW > 0d
                && !double.IsNaN(page.PdfW) && !double.IsInfinity(page.PdfW)
                && !double.IsNaN(page.CanvasW) && !double.IsInfinity(page.CanvasW);
        }

        /// <summary>
        /// Divides the target's canvas scale by the source's to get the ScaleMeasures factor. A
        /// source at scale 2 and a target at scale 1 give 0.5, so sizes halve. Any invalid page
        /// gives 1, which ScaleMeasures treats as no change.
        /// </summary>
        internal static double GetPageScaleRatio(PageInfo source, PageInfo target)
        {
            if (!HasValidPageSize(source) || !HasValidPageSize(target)) return 1d;
            double sourceScale = CanvasPerPdfScale(source);
            double targetScale = CanvasPerPdfScale(target);
            if (!(sourceScale > 0d) || !(targetScale > 0d) || double.IsNaN(sourceScale) || double.IsNaN(targetScale)) return 1d;
            double ratio = targetScale / sourceScale;
            if (double.IsNaN(ratio) || double.IsInfinity(ratio)) return 1d;
            return ratio;
        }

        // ===== 建对象 =====

        internal static BaseVisual CreateVisualFromRecord(string typeName, Dictionary<string, object> fields, out string error)
        {
            // Builds the object with its parameterless constructor, then sets each cached member
            // that the record holds. The first member that fails stops the build with an error
            // naming the type and member, and the method then returns null rather than a partly
            // filled object.
            error = null;
            Type type = ResolveVisualType(typeName);
            if (type == null)
            {
                error = "不认识的对象类型：" + typeName;
                return null;
            }
            object instance;
            try
            {
                instance = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                error = type.Name + " 建不出来：" + ex.Message;
                return null;
            }
            BaseVisual visual = instance as BaseVisual;
            if (visual == null)
            {
                error = type.Name + " 不是自有对象。";
                return null;
            }
            foreach (PropertyMeta meta in GetCachedMembers(type))
            {
                object raw;
                // A member that is absent from the record, or null in it, keeps the constructor's
                // default.
                if (!fields.TryGetValue(meta.Name, out raw) || raw == null) continue;
                if (meta.MemberType == typeof(string) && IsOptionField(meta.Name))
                {
                    string option = raw as string;
                    // Option strings must be known to OptionCodec; ReadRecordFields has already
                    // mapped package codes back to built-in names.
                    if (!string.IsNullOrEmpty(option) && !OptionCodec.IsKnownOption(option))
                    {
                        error = type.Name + "." + meta.Name + "：档位「" + option + "」本软件不认识。";
                        return null;
                    }
                }
                object value;
                string valueError;
                FromJsonValue(meta.MemberType, raw, out value, out valueError);
                if (valueError != null)
                {
                    error = type.Name + "." + meta.Name + "：" + valueError;
                    return null;
                }
                double number;
                // Pixel-class numbers beyond ±1e6 are refused before they reach a setter; Unitless
                // and Inverse numbers are not bounded here.
                if (meta.Class == UnitKind.Px && TryGetNumber(value, out number))
                {
                    if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e6)
                    {
                        error = type.Name + "." + meta.Name + "：数值超出合理量级（±1e6）。";
                        return null;
                    }
                }
                try
                {
                    SetMemberValue(meta, visual, value);
                }
                catch (Exception ex)
                {
                    error = type.Name + "." + meta.Name + " 写不进去：" + ex.Message;
                    return null;
                }
            }

            // A non-text callout with no tip offset gets a default leader: length 50 for the drop
            // shape and 110 otherwise, at a fixed angle, with its bends cleared. This runs after
            // every member is set, so it sees the imported ShapeType and TipOffset.
            var smart = visual as SmartAnnotationVisual;
            if (smart != null && !smart.ShapeType.StartsWith("文本"))
            {
                if (smart.TipOffset.X == 0d && smart.TipOffset.Y == 0d)
                {
                    double angle = 2.356194490192345;
                    double length = smart.ShapeType == "圆形(水滴)" ? 50d : 110d;
                    smart.TipOffset = new Point(length * Math.Cos(angle), length * Math.Sin(angle));
                    smart.LeaderBends = new List<Point>();
                }
            }

            var image = visual as PastedImageVisual;
            // Export omits OriginalImage when the image isn't rotated, so the displayed image
            // fills it in here.
            if (image != null && image.OriginalImage == null)
                image.OriginalImage = image.Image;

            var stamp = visual as StampVisual;
            if (stamp != null)
            {
                // An image mode without its image is switched off, because images may be missing
                // from a package.
                if (stamp.UseImageStamp && stamp.StampImage == null) stamp.UseImageStamp = false;
                if (stamp.UseImageSign && stamp.SignImage == null) stamp.UseImageSign = false;
                string form = stamp.StampForm ?? "";
                // A single-digit form from 1 to 5 fixes which of date and signature show: 1 both,
                // 2 neither, 3 date only, 4 signature only. Form 5 shows the signature, uses the
                // image signature only when one was loaded, and leaves ShowDate as read; any other
                // form leaves the flags as imported.
                if (form.Length == 1 && form[0] >= '1' && form[0] <= '5')
                {
                    if (form == "2")
                    {
                        stamp.ShowDate = false;
                        stamp.ShowSign = false;
                    }
                    else if (form == "3")
                    {
                        stamp.ShowDate = true;
                        stamp.ShowSign = false;
                    }
                    else if (form == "1")
                    {
                        stamp.ShowDate = true;
                        stamp.ShowSign = true;
                    }
                    else if (form == "4")
                    {
                        stamp.ShowDate = false;
                        stamp.ShowSign = true;
                    }
                    else
                    {
                        stamp.ShowSign = true;
                        stamp.UseImageSign = stamp.SignImage != null;
                    }
                }
            }
            return visual;
        }

        // ===== 写包 =====

        internal static string SerializePackage(PackageMeta meta, Dictionary<int, PageInfo> pages, List<ObjectRecord> records)
        {
            // Groups the records by page, skipping nulls and keeping their order within each page.
            var byPage = new Dictionary<int, List<ObjectRecord>>();
            foreach (ObjectRecord record in records ?? new List<ObjectRecord>())
            {
                if (record == null) continue;
                List<ObjectRecord> list;
                if (!byPage.TryGetValue(record.Page, out list))
                    byPage[record.Page] = list = new List<ObjectRecord>();
                list.Add(record);
            }
            // Pages come from both the page table and the records, in ascending order. A page with
            // info but no objects is still written, and a record on a page without info gets a
            // default entry with zero sizes and unit pt.
            var pageNumbers = new SortedSet<int>();
            if (pages != null)
            {
                foreach (int page in pages.Keys) pageNumbers.Add(page);
            }
            foreach (int page in byPage.Keys) pageNumbers.Add(page);

            var pageList = new List<object>();
            foreach (int page in pageNumbers)
            {
                PageInfo info;
                if (pages == null || !pages.TryGetValue(page, out info) || info == null)
                    info = new PageInfo { Page = page };
                List<ObjectRecord> items;
                if (!byPage.TryGetValue(page, out items))
                    items = new List<ObjectRecord>();
                // Numbers are written as doubles. count is the number of records written here, not
                // PageInfo.Count.
                pageList.Add(new Dictionary<string, object>
                {
                    { KeyPageIndex, (double)page },
                    { KeyUnit, info.Unit ?? "pt" },
                    { KeyPageSize, new Dictionary<string, object> { { "width", info.PdfW }, { "height", info.PdfH } } },
                    { KeyCanvasSize, new Dictionary<string, object> { { "width", info.CanvasW }, { "height", info.CanvasH } } },
                    { KeyCount, (double)items.Count },
                    { KeyObjects, new List<object>(items.Select(r => (object)BuildRecordObject(r))) }
                });
            }

            var root = new Dictionary<string, object>
            {
                { KeyKind, KindToken },
                { KeyFormat, (double)FormatVersion },
                { KeyVersion, SemVer },
                { KeyApp, "TelraNia" }
            };
            // A null meta writes empty strings and 0 pages, so every root key is present either
            // way.
            root.Add(KeyAppVersion, meta == null ? "" : meta.AppVersion ?? "");
            root.Add(KeySourceFile, meta == null ? "" : meta.DocName ?? "");
            root.Add(KeyDocType, meta == null ? "" : meta.DocType ?? "");
            root.Add(KeyDocPages, (double)(meta != null ? meta.PageCount : 0));
            root.Add(KeyExportedAt, meta == null ? "" : meta.ExportedAt ?? "");
            root.Add(KeyPages, pageList);
            return JsonCodec.SerializeFormatted(root, true);
        }

        /// <summary>
        /// Splits a record's fields into sections by member type. TextContent goes to content,
        /// bitmaps to asset_data, geometry types to geometry, and colors, enums and numbers to
        /// style; strings, bools and GUIDs go to props. Keys become snake_case, and
        /// ReadRecordFields maps them back through the same conversion.
        /// </summary>
        private static Dictionary<string, object> BuildRecordObject(ObjectRecord record)
        {
            var geometry = new Dictionary<string, object>();
            var style = new Dictionary<string, object>();
            var props = new Dictionary<string, object>();
            var assets = new Dictionary<string, object>();
            string content = null;
            Type type = ResolveVisualType(record.TypeName);
            // handled tracks the fields placed by member type; anything left over, including every
            // field of an unknown type, still goes to props.
            var handled = new HashSet<string>(StringComparer.Ordinal);
            if (type != null)
            {
                foreach (PropertyMeta meta in GetCachedMembers(type))
                {
                    object value;
                    if (!record.Fields.TryGetValue(meta.Name, out value) || value == null) continue;
                    handled.Add(meta.Name);
                    string key = OptionCodec.ToSnakeCase(meta.Name);
                    if (meta.MemberType == typeof(string) && meta.Name == "TextContent")
                    {
                        content = (string)value;
                    }
                    else if (typeof(BitmapSource).IsAssignableFrom(meta.MemberType))
                    {
                        string data = value as string;
                        // Empty or null image data is not written, so a failed encode leaves no
                        // asset_data entry.
                        if (!string.IsNullOrEmpty(data)) assets[key] = data;
                    }
                    else if (IsGeometryType(meta.MemberType))
                    {
                        geometry[key] = value;
                    }
                    else if (meta.MemberType == typeof(Color) || meta.MemberType.IsEnum || IsNumericType(meta.MemberType))
                    {
                        style[key] = value;
                    }
                    else
                    {
                        props[key] = value;
                    }
                }
            }
            foreach (var kv in record.Fields)
            {
                if (kv.Value != null && !handled.Contains(kv.Key))
                    props[OptionCodec.ToSnakeCase(kv.Key)] = kv.Value;
            }

            // The id is computed from the flat field values before they are split into sections,
            // so moving a member to another section doesn't change it.
            var result = new Dictionary<string, object>
            {
                { KeyType, KindNameOf(record.TypeName) ?? record.TypeName },
                { KeyId, CanonicalId(record.TypeName, record.Fields) }
            };
            // An empty section is left out entirely; ReadRecordFields treats a missing section as
            // nothing to merge.
            if (geometry.Count > 0) result[KeyGeometry] = Sorted(geometry);
            if (style.Count > 0) result[KeyStyle] = Sorted(style);
            if (content != null) result[KeyContent] = content;
            if (props.Count > 0) result[KeyProps] = Sorted(props);
            if (assets.Count > 0) result[KeyAssetData] = Sorted(assets);
            return result;
        }

        /// <summary>
        /// SHA-256 over the type name, a bar, and the compact JSON of the fields in ordinal key
        /// order, written as 64 lower-case hex digits. The same content gives the same id whatever
        /// order the fields were added in. Strings longer than BigStringThreshold, such as image
        /// data URIs, are replaced by their BigDigest first; any failure gives an empty id.
        /// </summary>
        private static string CanonicalId(string type, Dictionary<string, object> fields)
        {
            try
            {
                var pairs = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in Sorted(fields))
                {
                    var s = kv.Value as string;
                    pairs[kv.Key] = (s != null && s.Length > BigStringThreshold) ? BigDigest(s) : kv.Value;
                }
                string payload = type + "|" + JsonCodec.SerializeFormatted(pairs, false);
                using (var sha = new SHA256CryptoServiceProvider())
                {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    var sb = new StringBuilder(bytes.Length * 2);
                    foreach (byte b in bytes)
                        sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Hashes the string's UTF-8 bytes in pieces rather than encoding it whole. The result is
        /// $big$, the character count, $, and the first 8 hash bytes as 16 hex digits, so a
        /// 10000-character string gives $big$10000$ followed by 16 hex digits.
        /// </summary>
        private static string BigDigest(string s)
        {
            var ch = new char[4096]; var by = new byte[BigStringThreshold];
            using (var sha = new SHA256CryptoServiceProvider())
            {
                var enc = Encoding.UTF8.GetEncoder();
                for (int off = 0; off < s.Length;)
                {
                    int n = Math.Min(ch.Length, s.Length - off);
                    s.CopyTo(off, ch, 0, n);
                    // Up to 4096 characters go in per step, but the 8192-byte buffer can't always
                    // take them all, so the encoder reports how many it used and off advances by
                    // that count. Flush false keeps a surrogate pair split across steps pending
                    // until the next step.
                    enc.Convert(ch, 0, n, by, 0, by.Length, false, out var used, out var bo, out var _);
                    // Stops if the encoder consumed nothing, so the loop can't spin without
                    // progress.
                    if (used <= 0) break;
                    sha.TransformBlock(by, 0, bo, null, 0); off += used;
                }
                sha.TransformFinalBlock(by, 0, 0);
                byte[] bytes = sha.Hash;
                var sb = new StringBuilder(40);
                sb.Append("$big$").Append(s.Length.ToString(CultureInfo.InvariantCulture)).Append('$');
                for (int i = 0; i < 8 && i < bytes.Length; i++)
                    sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }


        // ===== 读包 =====

        private static int PageIndex(object p)
        {
            // A missing or negative index gives -1, which ReadPackage skips with a note. Other
            // values are rounded like an int member, so 2.6 is page 3, and an index too large for
            // int throws FormatErr out of ReadPackage.
            if (p == null) return -1;
            double d = JsonCodec.AsNumber(p, KeyPageIndex, -1.0);
            if (d < 0) return -1;
            return (int)RoundToInteger(d, typeof(int));
        }

        private static Dictionary<string, object> Sorted(Dictionary<string, object> src)
        {
            // Copies the table, inserting the keys in ordinal order; the written sections and the
            // id payload are built from this copy. A null source gives an empty table.
            var bw = new Dictionary<string, object>();
            if (src == null) return bw;
            foreach (var kv in src.OrderBy(d => d.Key, StringComparer.Ordinal)) bw[kv.Key] = kv.Value;
            return bw;
        }

        internal static PackageData ReadPackage(string json)
        {
            // Throws FormatErr when the root isn't a table, when kind is wrong or missing, or when
            // the format lies outside the accepted range. After that, unknown types, bad page
            // indexes and objects with no usable fields are skipped with Notes, while malformed
            // structure still throws.
            Dictionary<string, object> root = JsonCodec.AsObject(JsonCodec.Parse(json), "对象包的根");
            string kind = JsonCodec.AsText(JsonCodec.GetValue(root, KeyKind), KeyKind, "");
            if (kind != KindToken)
            {
                throw new JsonCodec.FormatErr(string.IsNullOrEmpty(kind)
                    ? Localizer.T("这不是 TelraNia 的对象包（这一份没有写 kind）。")
                    : Localizer.Tf("这不是 TelraNia 的对象包（kind 是「{0}」）。", new object[] { kind }));
            }
            // A missing format is read as 1; format 2 is refused as too new, and 0.5 as too old.
            double format = JsonCodec.AsNumber(JsonCodec.GetValue(root, KeyFormat), KeyFormat, 1d);
            if (format > FormatVersion)
            {
                throw new JsonCodec.FormatErr(Localizer.Tf("这一份文件由更新的 TelraNia 写出（格式 {0}，本软件只认到 {1}），请升级后再导入。",
                    new object[] { format.ToString("0", CultureInfo.InvariantCulture), FormatVersion }));
            }
            if (format < MinFormatVersion)
            {
                throw new JsonCodec.FormatErr(Localizer.Tf("这一份文件的格式版本是 {0}，低于本软件受理的下限 {1}，请重新导出后再导入。",
                    new object[] { format.ToString("0.##", CultureInfo.InvariantCulture), MinFormatVersion }));
            }

            var data = new PackageData();
            data.Meta.AppVersion = JsonCodec.AsText(JsonCodec.GetValue(root, KeyAppVersion), KeyAppVersion, "");
            data.Meta.ExportedAt = JsonCodec.AsText(JsonCodec.GetValue(root, KeyExportedAt), KeyExportedAt, "");
            data.Meta.DocType = JsonCodec.AsText(JsonCodec.GetValue(root, KeyDocType), KeyDocType, "");
            data.Meta.DocName = JsonCodec.AsText(JsonCodec.GetValue(root, KeySourceFile), KeySourceFile, "");
            data.Meta.PageCount = JsonCodec.AsInt(JsonCodec.GetValue(root, KeyDocPages), KeyDocPages, 0);

            // Size tables that are absent give zero sizes, which later make GetPageScaleRatio fall
            // back to 1.
            foreach (object pageRaw in GetList(root, KeyPages))
            {
                Dictionary<string, object> page = JsonCodec.AsObject(pageRaw, "");
                Dictionary<string, object> pageSize = GetTable(page, KeyPageSize);
                Dictionary<string, object> canvasSize = GetTable(page, KeyCanvasSize);
                var info = new PageInfo
                {
                    Page = PageIndex(JsonCodec.GetValue(page, KeyPageIndex)),
                    Unit = JsonCodec.AsText(JsonCodec.GetValue(page, KeyUnit), KeyUnit, "pt"),
                    PdfW = pageSize == null ? 0d : JsonCodec.AsNumber(JsonCodec.GetValue(pageSize, "width"), "page_size.width", 0d),
                    PdfH = pageSize == null ? 0d : JsonCodec.AsNumber(JsonCodec.GetValue(pageSize, "height"), "page_size.height", 0d),
                    CanvasW = canvasSize == null ? 0d : JsonCodec.AsNumber(JsonCodec.GetValue(canvasSize, "width"), "canvas_size.width", 0d),
                    CanvasH = canvasSize == null ? 0d : JsonCodec.AsNumber(JsonCodec.GetValue(canvasSize, "height"), "canvas_size.height", 0d),
                    Count = JsonCodec.AsInt(JsonCodec.GetValue(page, KeyCount), KeyCount, 0)
                };
                if (info.Page < 0)
                {
                    data.Notes.Add(Localizer.Tf("跳过页号无效的页面（页号：{0}）", new object[] { info.Page }));
                    continue;
                }
                // When two pages share an index, the first page's info is kept but the objects of
                // both pages are read.
                if (!data.Frames.ContainsKey(info.Page))
                    data.Frames[info.Page] = info;
                foreach (object objRaw in GetList(page, KeyObjects))
                {
                    Dictionary<string, object> obj = JsonCodec.AsObject(objRaw, "");
                    string kindName = JsonCodec.AsText(JsonCodec.GetValue(obj, KeyType), KeyType, "");
                    string typeName = NormalizeTypeName(kindName);
                    if (typeName == null)
                    {
                        data.Notes.Add(Localizer.Tf("跳过不认识的类型：{0}", new object[] { kindName }));
                        continue;
                    }
                    Dictionary<string, object> fields = ReadRecordFields(typeName, obj);
                    // An object whose keys match no exported member is dropped with a note rather
                    // than built as a default object.
                    if (fields.Count == 0)
                    {
                        data.Notes.Add(Localizer.Tf("跳过没有读到任何字段的对象：{0}", new object[] { typeName }));
                        continue;
                    }
                    data.Records.Add(new ObjectRecord { Page = info.Page, TypeName = typeName, Fields = fields });
                }
            }

            // Also reads a flat objects list at the root. Each entry there has a type, a page
            // number and a fields table keyed by member name, and a missing page defaults to 0.
            foreach (object objRaw in GetList(root, KeyObjects))
            {
                Dictionary<string, object> obj = JsonCodec.AsObject(objRaw, "");
                string kindName = JsonCodec.AsText(JsonCodec.GetValue(obj, KeyType), KeyType, "");
                string typeName = NormalizeTypeName(kindName);
                if (typeName == null)
                {
                    data.Notes.Add(Localizer.Tf("跳过不认识的类型：{0}", new object[] { kindName }));
                    continue;
                }
                Dictionary<string, object> fields = ReadLegacyFields(typeName, GetTable(obj, "fields"));
                if (fields.Count == 0)
                {
                    data.Notes.Add(Localizer.Tf("跳过没有读到任何字段的对象：{0}", new object[] { typeName }));
                    continue;
                }
                data.Records.Add(new ObjectRecord { Page = JsonCodec.AsInt(JsonCodec.GetValue(obj, "page"), "page", 0), TypeName = typeName, Fields = fields });
            }
            return data;
        }

        /// <summary>
        /// Flattens the sections back to member-name keys by matching each snake_case key against
        /// the type's exported members; unknown keys and nulls are dropped. Sections merge in the
        /// order geometry, style, props, asset_data, so a key repeated in a later section wins, and
        /// content is applied last.
        /// </summary>
        private static Dictionary<string, object> ReadRecordFields(string typeName, Dictionary<string, object> obj)
        {
            var fields = new Dictionary<string, object>(StringComparer.Ordinal);
            Type type = ResolveVisualType(typeName);
            if (type == null) return fields;
            var byKey = new Dictionary<string, PropertyMeta>(StringComparer.Ordinal);
            foreach (PropertyMeta meta in GetCachedMembers(type))
                byKey[OptionCodec.ToSnakeCase(meta.Name)] = meta;

            Action<Dictionary<string, object>, bool> merge = (section, decodeOptions) =>
            {
                if (section == null) return;
                foreach (var kv in section)
                {
                    PropertyMeta meta;
                    if (!byKey.TryGetValue(kv.Key, out meta) || kv.Value == null) continue;
                    object value = kv.Value;
                    // Only props are decoded, since BuildRecordObject puts strings there. Codes of
                    // built-in options become their built-in names, and other strings pass through
                    // for CreateVisualFromRecord to check.
                    if (decodeOptions)
                    {
                        string text = value as string;
                        if (text != null && IsOptionField(meta.Name) && OptionCodec.IsBuiltInCode(text))
                            value = OptionCodec.ToBuiltIn(text);
                    }
                    fields[meta.Name] = value;
                }
            };
            merge(GetTable(obj, KeyGeometry), false);
            merge(GetTable(obj, KeyStyle), false);
            merge(GetTable(obj, KeyProps), true);
            merge(GetTable(obj, KeyAssetData), false);

            string content = JsonCodec.GetValue(obj, KeyContent) as string;
            PropertyMeta contentMeta;
            // content maps to TextContent only when the type exports that member.
            if (content != null && byKey.TryGetValue(OptionCodec.ToSnakeCase("TextContent"), out contentMeta))
                fields[contentMeta.Name] = content;
            return fields;
        }

        /// <summary>
        /// Works like ReadRecordFields for the flat form: keys are already member names, and option
        /// codes are decoded wherever they appear. A null table gives no fields.
        /// </summary>
        private static Dictionary<string, object> ReadLegacyFields(string typeName, Dictionary<string, object> source)
        {
            var fields = new Dictionary<string, object>(StringComparer.Ordinal);
            Type type = ResolveVisualType(typeName);
            if (type == null) return fields;
            var byName = new Dictionary<string, PropertyMeta>(StringComparer.Ordinal);
            foreach (PropertyMeta meta in GetCachedMembers(type))
                byName[meta.Name] = meta;
            if (source == null) return fields;
            foreach (var kv in source)
            {
                PropertyMeta meta;
                if (!byName.TryGetValue(kv.Key, out meta) || kv.Value == null) continue;
                object value = kv.Value;
                string text = value as string;
                if (text != null && IsOptionField(meta.Name) && OptionCodec.IsBuiltInCode(text))
                    value = OptionCodec.ToBuiltIn(text);
                fields[meta.Name] = value;
            }
            return fields;
        }

        private static List<object> GetList(Dictionary<string, object> table, string key)
        {
            // A missing key means an empty list; a present value of the wrong kind throws instead
            // of being ignored.
            if (!JsonCodec.HasKey(table, key)) return new List<object>();
            var list = JsonCodec.GetValue(table, key) as List<object>;
            if (list != null) return list;
            throw new JsonCodec.FormatErr(Localizer.Tf("对象包里的 {0} 不是一组列表。", new object[] { key }));
        }

        private static Dictionary<string, object> GetTable(Dictionary<string, object> table, string key)
        {
            // A missing key gives null, which callers treat as an absent section; a present value
            // that isn't a table throws.
            if (!JsonCodec.HasKey(table, key)) return null;
            var inner = JsonCodec.GetValue(table, key) as Dictionary<string, object>;
            if (inner != null) return inner;
            throw new JsonCodec.FormatErr(Localizer.Tf("对象包里的 {0} 不是一张表。", new object[] { key }));
        }

        /// <summary>
        /// Keeps only the file name, so no folder part is written. A path that Path.GetFileName
        /// rejects gives an empty name.
        /// </summary>
        private static string FileNameOnly(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                return Path.GetFileName(path) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns (page, object) pairs into records and counts what was left out: watermarks, types
        /// outside the whitelist, and pasted images that failed to encode. For every record whose
        /// page is in pages, that page's Count goes up by one in place, so the caller's PageInfo
        /// objects change.
        /// </summary>
        internal static ExportResult ExportVisuals(IEnumerable<KeyValuePair<int, BaseVisual>> visuals, Dictionary<int, PageInfo> pages)
        {
            var result = new ExportResult();
            if (visuals == null) return result;
            foreach (var kv in visuals)
            {
                BaseVisual visual = kv.Value;
                if (visual == null) continue;
                if (visual is WatermarkVisual)
                {
                    result.SkippedWatermark++;
                    continue;
                }
                string typeName = visual.GetType().Name;
                if (ResolveVisualType(typeName) == null)
                {
                    result.SkippedUnknownType++;
                    continue;
                }
                var image = visual as PastedImageVisual;
                // Pasted images are exported with their bitmaps nulled and then encoded below;
                // other types encode their bitmaps inside ExportVisualProperties.
                Dictionary<string, object> fields = ExportVisualProperties(visual, image == null);
                if (image != null)
                {
                    int width, height;
                    string data = image.Image == null ? null : ImageScaler.ToPngDataUri(image.Image, out width, out height);
                    if (data == null)
                    {
                        fields["Image"] = null;
                        fields["OriginalImage"] = null;
                        // Both images are cleared and counted, but the record is still exported.
                        result.ImageEncodeFailed++;
                    }
                    else
                    {
                        fields["Image"] = data;
                        // OriginalImage is written only when the image is rotated. Otherwise
                        // CreateVisualFromRecord restores it from Image, so an unrotated image
                        // isn't stored twice.
                        fields["OriginalImage"] = Math.Abs(image.TotalRotationDeg) > 1e-9 && image.OriginalImage != null
                            ? ImageScaler.ToPngDataUri(image.OriginalImage, out width, out height)
                            : null;
                    }
                }
                var stamp = visual as StampVisual;
                if (stamp != null)
                {
                    fields["StampImagePath"] = FileNameOnly(stamp.StampImagePath);
                    fields["SignImagePath"] = FileNameOnly(stamp.SignImagePath);
                }
                result.Records.Add(new ObjectRecord { Page = kv.Key, TypeName = typeName, Fields = fields });
                PageInfo info;
                if (pages != null && pages.TryGetValue(kv.Key, out info))
                    info.Count++;
            }
            return result;
        }

        // ===== 数据类 =====

        internal sealed class PropertyMeta
        {
            public string Name;
            public Type MemberType;
            /// <summary>
            /// Unit class from ClassifyUnit for the concrete type; ScaleMeasures and
            /// CreateVisualFromRecord read it.
            /// </summary>
            public UnitKind Class;
            public bool IsField;
            /// <summary>
            /// The type whose DeclaredOnly members include this one; GetMemberValue and
            /// SetMemberValue look it up there.
            /// </summary>
            public Type Owner;
        }

        internal sealed class PackageMeta
        {
            public int PageCount;
            public string AppVersion = "";
            public string ExportedAt = "";
            public string DocType = "";
            public string DocName = "";
        }

        internal sealed class PageInfo
        {
            public int Page;
            /// <summary>
            /// PdfW and PdfH are the page size in Unit, and CanvasW and CanvasH are the drawn size.
            /// Only the widths feed CanvasPerPdfScale.
            /// </summary>
            public double PdfW;
            public double PdfH;
            public double CanvasW;
            public double CanvasH;
            /// <summary>
            /// ExportVisuals increments this; on import it is read back from count.
            /// </summary>
            public int Count;
            public string Unit = "pt";
        }

        internal sealed class ObjectRecord
        {
            /// <summary>
            /// Page is the key records are grouped by. Fields maps member names to JSON-ready
            /// values on export and to raw parsed values on import.
            /// </summary>
            public int Page;
            public string TypeName = "";
            public Dictionary<string, object> Fields = new Dictionary<string, object>();
        }

        internal sealed class PackageData
        {
            public PackageMeta Meta = new PackageMeta();
            /// <summary>
            /// Holds the first page info read for each page index.
            /// </summary>
            public Dictionary<int, PageInfo> Frames = new Dictionary<int, PageInfo>();
            public List<ObjectRecord> Records = new List<ObjectRecord>();
            /// <summary>
            /// Collects messages about skipped pages and objects.
            /// </summary>
            public List<string> Notes = new List<string>();
        }

        internal sealed class ExportResult
        {
            /// <summary>
            /// Counters for objects left out of Records. A failed image encode is counted, but its
            /// record is still produced.
            /// </summary>
            public int SkippedUnknownType;
            public int ImageEncodeFailed;
            public int SkippedWatermark;
            public List<ObjectRecord> Records = new List<ObjectRecord>();
        }
    }
}
