/*
 * Converts option values to stable lower_snake_case codes and display labels, and converts
 * built-in Chinese option names to codes and back. The first time GetCode, GetLabel or TryGetCode
 * sees a type, it builds that type's lookup tables by reflection. The tables come from the type's
 * public static fields and any CodeLabelAttribute on them, and they are kept in three concurrent
 * dictionaries for the rest of the process. The Chinese-name tables are fixed when the class is
 * initialized. ToSnakeCase supplies the naming rule used during registration and as the fallback
 * for unknown values, and ToPascalCase turns an unmatched code back into a name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Rendering
{
    /// <summary>为字段指定稳定代码与显示标签。</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class CodeLabelAttribute : Attribute
    {
        /// <summary>
        /// A non-empty Code replaces the snake_case form of the field name; a null or empty Label
        /// leaves the value with no label entry, so GetLabel falls back to ToString().
        /// </summary>
        public readonly string Code;
        public readonly string Label;

        public CodeLabelAttribute(string code, string label = null)
        {
            Code = code;
            Label = label;
        }
    }

    /// <summary>为字段指定键名。</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class KeyAttribute : Attribute
    {
        public readonly string Key;

        public KeyAttribute(string key)
        {
            Key = key;
        }
    }

    /// <summary>选项值与稳定代码（lower_snake_case）之间的转换，
    /// 以及内置中文选项名与代码之间的转换。</summary>
    internal static class OptionCodec
    {
        /// <summary>
        /// The three maps for a type are built together under _enumLock, and _codeToValue is
        /// written last, so it acts as the marker that a type is registered.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<string, object>> _codeToValue
            = new ConcurrentDictionary<Type, Dictionary<string, object>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _valueToCode
            = new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly ConcurrentDictionary<Type, Dictionary<object, string>> _valueToLabel
            = new ConcurrentDictionary<Type, Dictionary<object, string>>();
        private static readonly object _enumLock = new object();

        /// <summary>内置中文选项名到代码的映射。</summary>
        private static readonly Dictionary<string, string> _builtInToCode
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "无", "none" },
            { "实心箭头", "filled_arrow" },
            { "空心箭头", "hollow_arrow" },
            { "开式箭头", "open_arrow" },
            { "实心圆点", "solid_dot" },
            { "45°斜线", "oblique_tick" },
            { "空心圆点", "hollow_dot" },
            { "实线", "solid" },
            { "虚线", "dashed" },
            { "点线", "dotted" },
            { "点划线", "dash_dot" },
            { "双点划线", "dash_dot_dot" },
            { "云线", "cloud" },
            { "马赛克", "mosaic" },
            { "留白", "blank" },
            { "对勾", "check" },
            { "叉号", "cross" },
            { "问号", "question" },
            { "感叹号", "exclamation" },
            { "圆形(线)", "circle_line" },
            { "矩形(线)", "rect_line" },
            { "圆形(水滴)", "circle_water" },
            { "矩形(水滴)", "rect_water" },
            { "横线文本", "hline_text" },
            { "线性标注", "dim_linear" },
            { "角度标注", "dim_angle" },
            { "面积标注", "dim_area" },
            { "图章", "stamp" },
            { "符号", "symbol" },
            { "文本", "text" },
            { "文本(矩形)", "text_rect" },
            { "文本(长圆)", "text_capsule" },
            { "文本(圆形)", "text_circle" },
            { "文本(三角形)", "text_triangle" },
            { "线段", "line" },
            { "矩形", "rect" },
            { "长圆", "capsule" },
            { "三角形", "triangle" },
            { "圆形", "circle" },
            { "椭圆", "ellipse" },
            { "线条", "freehand" },
            { "多边形", "polygon" },
            { "折线", "polyline" },
            { "线型组", "line_group" },
            { "水滴组", "water_group" },
        };

        /// <summary>代码到内置中文选项名的反向映射（同一代码取第一个名称）。</summary>
        private static readonly Dictionary<string, string> _codeToBuiltIn
            = _builtInToCode
                .GroupBy(kv => kv.Value, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);

        /// <summary>其他可识别的选项文本。</summary>
        private static readonly HashSet<string> _freeFormOptionTexts = new HashSet<string>(StringComparer.Ordinal)
        {
            "Rect", "Circle", "Ellipse"
        };

        /// <summary>将 PascalCase 名称转为 lower_snake_case。</summary>
        public static string ToSnakeCase(string name)
        {
            // Null or empty input gives "" rather than null.
            if (string.IsNullOrEmpty(name))
                return "";
            var sb = new StringBuilder(name.Length + 6);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                // An underscore goes before a capital that follows a lowercase letter or digit, or
                // that ends a run of capitals and starts a lowercase word. "ArrSize" gives
                // "arr_size" and "HLineClr" gives "h_line_clr". "TBWidth" gives "tb_width": B is
                // followed by W, so it gets no break, but W is followed by "i", so it does. All
                // other characters are copied unchanged.
                if (char.IsUpper(ch))
                {
                    bool afterLowerOrDigit = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                    bool beforeLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                    bool afterUpper = i > 0 && char.IsUpper(name[i - 1]);
                    if (i > 0 && (afterLowerOrDigit || (afterUpper && beforeLower)))
                        sb.Append('_');
                    sb.Append(char.ToLowerInvariant(ch));
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>在候选名称中找出其代码等于 <paramref name="code"/> 的名称；
        /// 找不到时返回代码的 PascalCase 形式。</summary>
        public static string ResolveName(IEnumerable<string> names, string code)
        {
            // Null or empty codes give null. The first candidate whose snake_case form matches
            // ordinally wins. With no match, or null names, the PascalCase of the code is
            // returned, which need not equal the original name: "tb_width" gives "TbWidth", not
            // "TBWidth".
            if (string.IsNullOrEmpty(code))
                return null;
            if (names != null)
            {
                foreach (var name in names)
                {
                    if (string.Equals(ToSnakeCase(name), code, StringComparison.Ordinal))
                        return name;
                }
            }
            return ToPascalCase(code);
        }

        /// <summary>将 lower_snake_case 代码转为 PascalCase。</summary>
        public static string ToPascalCase(string code)
        {
            // Each underscore is dropped and capitalizes the next character, so "dash_dot_dot"
            // gives "DashDotDot"; repeated or leading underscores leave no trace. Characters that
            // are not capitalized keep their case.
            if (string.IsNullOrEmpty(code))
                return code;
            var sb = new StringBuilder(code.Length);
            bool upperNext = true;
            foreach (char ch in code)
            {
                if (ch == '_')
                {
                    upperNext = true;
                }
                else
                {
                    sb.Append(upperNext ? char.ToUpperInvariant(ch) : ch);
                    upperNext = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>登记类型 <paramref name="type"/> 的公共静态字段的代码与标签。</summary>
        private static void EnsureRegistered(Type type)
        {
            // This check runs without the lock as a fast path. The repeated check inside the lock
            // stops two threads that both missed from building the tables twice.
            if (type == null || _codeToValue.ContainsKey(type))
                return;
            lock (_enumLock)
            {
                if (_codeToValue.ContainsKey(type))
                    return;
                var code2val = new Dictionary<string, object>(StringComparer.Ordinal);
                var val2code = new Dictionary<object, string>();
                var val2label = new Dictionary<object, string>();
                // Every public static field is read, not only enum members. Within one type, a
                // later field with the same code or the same value overwrites the earlier entry in
                // that map.
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var val = f.GetValue(null);
                    var attr = f.GetCustomAttributes(typeof(CodeLabelAttribute), false)
                                .OfType<CodeLabelAttribute>().FirstOrDefault();
                    // For example, a field SolidDot with no attribute gets "solid_dot", while
                    // [CodeLabel("dot")] gives it "dot".
                    var code = (attr != null && !string.IsNullOrEmpty(attr.Code))
                        ? attr.Code : ToSnakeCase(f.Name);
                    code2val[code] = val;
                    val2code[val] = code;
                    if (attr != null && !string.IsNullOrEmpty(attr.Label))
                        val2label[val] = attr.Label;
                }
                // GetCode and GetLabel index _valueToCode and _valueToLabel directly once
                // registration returns. Those maps are stored before the marker for that reason.
                _valueToCode[type] = val2code;
                _valueToLabel[type] = val2label;
                _codeToValue[type] = code2val;
            }
        }

        /// <summary>返回值 <paramref name="value"/> 的代码。</summary>
        public static string GetCode(object value)
        {
            if (value == null)
                return null;
            var t = value.GetType();
            EnsureRegistered(t);
            string code;
            // The runtime type selects the table, so a boxed enum is looked up under its enum
            // type. A value that is not a registered static field falls back to the snake_case of
            // its ToString().
            return _valueToCode[t].TryGetValue(value, out code) ? code : ToSnakeCase(value.ToString());
        }

        /// <summary>返回值 <paramref name="value"/> 的显示标签；无标签时返回其字符串形式。</summary>
        public static string GetLabel(object value)
        {
            if (value == null)
                return null;
            var t = value.GetType();
            EnsureRegistered(t);
            string label;
            return _valueToLabel[t].TryGetValue(value, out label) ? label : value.ToString();
        }

        /// <summary>将代码 <paramref name="code"/> 按类型 <paramref name="type"/> 解析为值。</summary>
        public static bool TryGetCode(Type type, string code, out object value)
        {
            // value is cleared first so that every false result leaves it null. The code is
            // trimmed, but matching is otherwise ordinal and case-sensitive: " solid_dot " can
            // match, but "Solid_Dot" cannot.
            value = null;
            if (type == null || string.IsNullOrEmpty(code))
                return false;
            EnsureRegistered(type);
            Dictionary<string, object> map;
            return _codeToValue.TryGetValue(type, out map) && map.TryGetValue(code.Trim(), out value);
        }

        /// <summary>代码是否可按类型解析。</summary>
        public static bool HasCode(Type type, string code)
        {
            object ignored;
            return TryGetCode(type, code, out ignored);
        }

        /// <summary>将内置中文选项名转为代码；不识别时原样返回。</summary>
        public static string ToCode(string text)
        {
            // The whole text must match a built-in name exactly and ordinally; for example, "实心箭头"
            // gives "filled_arrow". Codes and any other text come back unchanged, so converting an
            // already converted code returns it as is.
            if (string.IsNullOrEmpty(text))
                return text;
            string code;
            return _builtInToCode.TryGetValue(text, out code) ? code : text;
        }

        /// <summary>将代码转为内置中文选项名；不识别时原样返回。</summary>
        public static string ToBuiltIn(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;
            string val;
            // Each code occurs once in the built-in table, so the grouped reverse map pairs it
            // with a single name; for example, "cloud" gives "云线".
            return _codeToBuiltIn.TryGetValue(code, out val) ? val : code;
        }

        /// <summary>是否为内置选项的代码。</summary>
        public static bool IsBuiltInCode(string code)
            => !string.IsNullOrEmpty(code) && _codeToBuiltIn.ContainsKey(code);

        /// <summary>是否为可识别的选项文本（内置中文名、代码或其他选项文本）。</summary>
        public static bool IsKnownOption(string text)
            => !string.IsNullOrEmpty(text) && (_builtInToCode.ContainsKey(text) || _codeToBuiltIn.ContainsKey(text) || _freeFormOptionTexts.Contains(text));

        /// <summary>全部内置选项代码。</summary>
        public static IEnumerable<string> BuiltInCodes => _codeToBuiltIn.Keys;

        /// <summary>
        /// PascalCase key names listed in ordinal order; through ToSnakeCase they yield codes such
        /// as "tb_width" and "h_line_clr".
        /// </summary>
        public static readonly string[] DefKeyNames =
        {
            "Angle", "ArrRatio", "ArrSize", "BackClr", "BdrColor", "Bg", "Bold",
            "BorderWidth", "DatePlacement", "EndSize", "EndStyle", "EraseBlock",
            "EraseCover", "EraseOpacity", "EraseShape", "EraseStyle", "ExtClr",
            "Fill", "FillClr", "Flip", "Font", "FontSize", "FreehandClr",
            "FreehandLW", "FreehandSmooth", "HLineClr", "InkClr", "LineClr",
            "LineWidth", "PolyFillClr", "PolyLW", "PolyLineClr", "PolyRot",
            "PolySides", "PolylineClr", "PolylineLW", "ShowDate", "ShowSign",
            "Sign", "StampForm", "StampW", "StartStyle", "StrokeKind", "SymClr",
            "SymSize", "SymbolKey", "TBWidth", "TailClr", "TailLen", "TailWidth",
            "TextAngle", "TextBdr", "TextBg", "TextColor", "TextDist", "TextShape"
        };
    }
}
