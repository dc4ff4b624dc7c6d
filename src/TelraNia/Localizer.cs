/*
 * Translates a WPF editor's Chinese interface text into English using a tab-separated table
 * embedded in the assembly, and picks the language from a stored preference word and the system UI
 * culture. The table loads lazily under a lock. It becomes a forward map, a short-form map, a
 * reverse map and an index of keys split around {} placeholders, and the string helpers T, Tf,
 * Key, Fit and En all read these. Windows join through Attach: it registers the title with Bind,
 * hooks combo boxes, then walks the logical and visual trees, keeping each replaced string in an
 * attached SlotState so a switch back to Chinese restores it. English sentences built from numeric
 * arguments get singular or plural forms from small word lists. SetPreference changes the
 * preference, can save it, re-applies bound properties and raises LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelraNia
{
    /// <summary>
    /// 界面语言（中文 / English）。
    /// —— 设置项只存一个偏好词 follow/zh/en，实际用的语言按偏好 + 系统 UI 语言现算。
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// The three preference words; Canon maps any other input to Follow, so only these reach
        /// _pref.
        /// </summary>
        public const string Follow = "follow";
        public const string ZhLang = "zh";
        public const string EnLang = "en";

        /// <summary>默认偏好——跟系统走。</summary>
        public const string DefaultPreference = Follow;

        /// <summary>
        /// 中→英对照表。从内嵌资源读——不找磁盘，安装目录挪了也照样翻译。
        /// </summary>
        public const string TableName = "TelraNia.Localization.en.txt";

        /// <summary>
        /// Assigned once, under TableGate, after the table text is parsed; volatile so the unlocked
        /// null check in EnsureTable sees a finished reference. If loading fails it holds an empty
        /// dictionary rather than null, so the load is not retried.
        /// </summary>
        private static volatile Dictionary<string, string> _table;   // 懒加载
        private static string _lastError;
        private static Dictionary<string, string> _short;   // 精简版对照表：中文原文（按 Norm）→ 英文精简版
        private static Dictionary<string, string> _rev;     // 反查：显示出来的英文 → 中文原文
        private static HashSet<string> _enOut;              // 全部英文产出（含精简版）
        /// <summary>
        /// Built from the _table keys in BuildTokenIndex; a key without {} becomes a single literal
        /// piece.
        /// </summary>
        private static Dictionary<string, List<TokenPiece>> _toks; // 键 → 拆成的字面/占位片段
        /// <summary>
        /// FitExpr uses it to try only the keys that can start at the current character, and
        /// FrameFit uses it to pick candidate keys.
        /// </summary>
        private static Dictionary<char, List<string>> _byFirst;    // 首字符 → 键（长键在前）
        private static List<string> _holeFirst;                    // 以占位开头的键（长键在前）
        /// <summary>
        /// True only while ApplyBound writes a bound property, so the value-changed handler
        /// installed by Bind ignores that write instead of taking the English text as a new
        /// original.
        /// </summary>
        private static bool _writingBound;
        /// <summary>
        /// Set when the first slot record is created and never cleared; while it is false, Apply in
        /// Chinese mode skips the tree walk because there is nothing to restore.
        /// </summary>
        private static bool _slotsEverBuilt;

        /// <summary>偏好变了（设置页选了别的语言）才响。调用方接它来重翻。</summary>
        public static event Action LanguageChanged;

        /// <summary>当前偏好：follow / zh / en。</summary>
        public static string Preference
        {
            // One of follow, zh or en, because each assignment goes through Canon or is the Follow
            // default.
            get { return _pref; }
        }

        /// <summary>
        /// 系统 UI 语言名，如 zh-CN / en-US。
        /// </summary>
        public static string SystemUiLanguage
        {
            get
            {
                try
                {
                    // The invariant culture's name is empty, which Resolve treats as Chinese; the
                    // same empty result comes back if reading the culture throws.
                    return CultureInfo.CurrentUICulture.Name ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// 按偏好词 + 系统 UI 语言算出实际用的语言（zh / en）。
        /// pref 取 follow 时跟随系统：以 zh 开头 → zh，否则 → en。
        /// </summary>
        public static string Resolve(string pref, string uiLangName)
        {
            // Example: pref " EN " canonicalises to en and wins whatever the UI name; pref follow
            // with "zh-TW" gives zh, and with "en-US" gives en.
            string p = Canon(pref);
            if (p == ZhLang) return ZhLang;
            if (p == EnLang) return EnLang;
            string s = (uiLangName ?? "").Trim();
            if (s.Length == 0) return ZhLang;   // 探测不到就当中文
            // The prefix test ignores case, so "ZH-Hans" counts as Chinese; every other non-empty
            // name, such as "fr-FR", resolves to English.
            if (!s.StartsWith(ZhLang, StringComparison.OrdinalIgnoreCase)) return EnLang;
            return ZhLang;
        }

        private static string Canon(string p)
        {
            // Trims and lower-cases, so "ZH" and " en " are accepted; null, empty and unknown
            // words all become follow.
            string c = (p ?? "").Trim().ToLowerInvariant();
            if (c == ZhLang || c == EnLang) return c;
            return Follow;
        }

        /// <summary>当前实际用的语言：zh 或 en（读偏好 + 读系统 UI 语言）。</summary>
        public static string EffectiveLanguage
        {
            // Computed again on each read, so a follow preference tracks the current UI culture
            // without any cached language.
            get { return Resolve(_pref, SystemUiLanguage); }
        }

        /// <summary>当前界面是不是英文。</summary>
        public static bool IsEnglish
        {
            get { return EffectiveLanguage == EnLang; }
        }

        /// <summary>
        /// 编辑器启动时读一次设置（settings 字段 ui_language，没写就按 follow）。
        /// 只记偏好词、不翻界面。之后切语言走 <see cref="SetPreference"/>。
        /// </summary>
        public static void Init(IDictionary<string, string> settings)
        {
            // A null settings map, or a missing, empty or whitespace ui_language entry, falls back
            // to follow; an unrecognised word also ends up as follow through Canon.
            string v = settings == null ? null : (settings.ContainsKey("ui_language") ? settings["ui_language"] : null);
            _pref = Canon(string.IsNullOrWhiteSpace(v) ? Follow : v);
            // Loading here means later lookups find the table, the reverse map and the token index
            // already built.
            EnsureTable();   // 把对照表一起建好
        }

        /// <summary>
        /// 把偏好切到 follow/zh/en，并立刻重翻已登记的界面。
        /// persist=true 时把词存进配置（follow 就删掉该项）。
        /// 返回实际用的 zh / en（follow 取决于当时的系统 UI 语言）。
        /// </summary>
        public static string SetPreference(string pref, bool persist)
        {
            // Canonicalised first so _pref and the persisted word agree; an unknown word is
            // treated as follow, which removes the setting.
            string chosen = Canon(pref);
            _pref = chosen;
            EnsureTable();   // 对照表先备好

            if (persist)
            {
                string perr;
                // The delegate edits the settings map it receives: follow removes ui_language so
                // the default applies again, and zh or en is written as is.
                AppSettings.Mutate(delegate(Dictionary<string, string> s)
                {
                    if (s == null) return;
                    if (chosen == Follow) s.Remove("ui_language");
                    else s["ui_language"] = chosen;
                }, out perr);
            }

            // Only properties registered through Bind are re-applied here; text that Apply wrote
            // into window trees is not touched by this call.
            RetranslateTracked();

            // Exceptions from listeners are swallowed, so the call still returns the effective
            // language.
            try { if (LanguageChanged != null) LanguageChanged(); } catch { }
            return EffectiveLanguage;
        }

        /// <summary>把一个中文原文换成英文；整条没命中就按行逐段试，没命中的原样留。</summary>
        public static string En(string zh)
        {
            // Unlike T, Key and Fit, En does not check IsEnglish; it translates whenever the table
            // has entries.
            if (string.IsNullOrEmpty(zh)) return zh;
            EnsureTable();
            if (_table == null || _table.Count == 0) return zh;

            // 整条直接命中
            string v;
            // The lookup uses the normalised key, so extra spaces, full-width spaces or line
            // breaks inside zh still hit.
            if (_table.TryGetValue(Norm(zh), out v)) return v;

            // 多行串按行翻
            string[] lines = zh.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Each line goes through FitExpr: exact hit, then a placeholder-key hit, then
            // longest-key replacement inside the line. A translated line comes back with
            // normalised spacing, and lines are rejoined with \n even if the input used \r\n.
            for (int i = 0; i < lines.Length; i++) lines[i] = FitExpr(lines[i]);
            return string.Join("\n", lines);
        }

        /// <summary>把登记过的控件属性按现在偏好重刷一遍。</summary>
        private static void RetranslateTracked()
        {
            // Each entry is applied inside its own try, so one failing control does not stop the
            // rest.
            for (int i = 0; i < _bounds.Count; i++)
            {
                try { ApplyBound(_bounds[i]); } catch { }
            }
        }

        // ── 对照表 ──────────────────────────────────────────────
        /// <summary>载入对照表失败时的原因。</summary>
        public static string LastError { get { return _lastError; } }

        /// <summary>表里现在有多少条（仅自检/报错用，别来驱动逻辑）。</summary>
        public static int EntryCount { get { EnsureTable(); return _table == null ? 0 : _table.Count; } }

        private static void EnsureTable()
        {
            // Fast path with no locking once the table exists.
            if (_table != null) return;

            lock (TableGate)
            {
                if (_table != null) return;   // 双检（锁内可能别人已建好）
                string text; string err;
                // A load failure still yields empty forward and short maps plus the error text, so
                // every lookup falls back to returning its input.
                bool ok = TryLoadTableText(out text, out err);
                Dictionary<string, string> tbl = ok ? Parse(text) : new Dictionary<string, string>(StringComparer.Ordinal);
                _table = tbl;
                _short = ok ? ParseShorts(text) : new Dictionary<string, string>(StringComparer.Ordinal);
                _lastError = err;
                // The reverse map and token index are rebuilt from the new table, so _table and
                // _short must be assigned before these two calls.
                BuildReverse();
                BuildTokenIndex();
            }
        }

        /// <summary>反查表 + 英文产出集（精简版也进集）。表一换就重建。</summary>
        private static void BuildReverse()
        {
            _rev = new Dictionary<string, string>(StringComparer.Ordinal);
            _enOut = new HashSet<string>(StringComparer.Ordinal);
            if (_table == null) return;
            foreach (KeyValuePair<string, string> kv in _table)
            {
                // Values are trimmed here to match the trim that Zh and IsEnglishOutput apply to
                // displayed text.
                string v = kv.Value == null ? "" : kv.Value.Trim();
                if (v.Length == 0) continue;
                _enOut.Add(v);
                if (!_rev.ContainsKey(v)) _rev[v] = kv.Key;   // 首条胜出
            }
            if (_short != null)
                foreach (KeyValuePair<string, string> kv in _short)
                {
                    string v = kv.Value == null ? "" : kv.Value.Trim();
                    // Short forms join the output set but not the reverse map, so Zh cannot map a
                    // short form back to Chinese.
                    if (v.Length > 0) _enOut.Add(v);
                }
        }

        private static bool IsEnglishOutput(string fit)
        {
            // ApplySlot uses this to avoid recording text that is already an English table output
            // as if it were a Chinese original.
            if (string.IsNullOrEmpty(fit) || _enOut == null) return false;
            return _enOut.Contains(fit.Trim());
        }

        /// <summary>反向翻：显示出来的英文 → 中文键。不在表里就原样回。</summary>
        public static string Zh(string displayed)
        {
            if (string.IsNullOrEmpty(displayed)) return displayed;
            EnsureTable();
            string zh;
            // The displayed text is trimmed but its inner spacing is not normalised, so only an
            // exact English value maps back; anything else is returned unchanged.
            return (_rev != null && _rev.TryGetValue(displayed.Trim(), out zh)) ? zh : displayed;
        }

        /// <summary>从内嵌资源读对照表原文——没有磁盘依赖，读不到 false + 原因。</summary>
        public static bool TryLoadTableText(out string text, out string error)
        {
            text = null;
            error = null;
            try
            {
                // A null stream means no resource with exactly this name is embedded.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(TableName))
                {
                    if (st == null) { error = "内嵌资源里找不到 " + TableName + "（构建时没带上？）"; return false; }
                    using (StreamReader sr = new StreamReader(st, new UTF8Encoding(false)))
                        text = sr.ReadToEnd();
                }
                return true;
            }
            catch (Exception ex) { error = "对照表读取失败：" + ex.Message; return false; }
        }

        /// <summary>解析对照表正文：主列 中文\t英文；可选第 3 列 精简版。</summary>
        public static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Tuple<string, string, string> t in Lines(text))
            {
                if (t.Item2 == null || t.Item2.Trim().Length == 0) continue;   // 空译文：当没有（别翻成空白）
                // A later line with the same normalised key overwrites an earlier one, so the last
                // occurrence wins. The stored value keeps its original spacing, because only the
                // emptiness test trims it.
                d[t.Item1] = t.Item2;
            }
            return d;
        }

        /// <summary>短版对照表（第 3 列）。没写短版的项不进这表——那处就沿用原键的英文。</summary>
        public static Dictionary<string, string> ParseShorts(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Tuple<string, string, string> t in Lines(text))
            {
                // A line without a second tab gives a null third column and never enters the short
                // map.
                if (t.Item3 == null) continue;
                string v = t.Item3.Trim();
                if (v.Length == 0) continue;
                d[t.Item1] = v;
            }
            return d;
        }

        private static IEnumerable<Tuple<string, string, string>> Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim('\uFEFF');   // BOM 可能贴在首行，别让第一条键带着 BOM 认不出
                // Only a line whose first character is # is a comment; leading spaces make it an
                // ordinary line.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;                                   // 没找到/空键：这行跳过
                string key = Norm(line.Substring(0, tab));
                if (key.Length == 0) continue;                            // 只剩空白的键跳过
                int tab2 = line.IndexOf('\t', tab + 1);
                // Example: "K\tEnglish\tEng" gives value "English" and short form "Eng";
                // "K\tEnglish" gives value "English" and a null short form. Anything after a third
                // tab stays inside the short column.
                string value = tab2 < 0 ? line.Substring(tab + 1) : line.Substring(tab + 1, tab2 - tab - 1);
                string shortv = tab2 < 0 ? null : line.Substring(tab2 + 1);   // 第 3 列：精简版（没写 = 没有）
                yield return Tuple.Create(key, value, shortv);
            }
        }

        /// <summary>键的归一：去掉首尾空白，把连续空白（含全角空格、换行）压成一个空格。</summary>
        public static string Norm(string s)
        {
            // Null maps to the empty string.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder t = new StringBuilder(s.Length + 2);
            bool pendingSpace = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\u3000')
                {
                    if (t.Length > 0) pendingSpace = true;   // 收掉开头的、压掉重复的
                    continue;
                }
                if (pendingSpace) { t.Append(' '); pendingSpace = false; }
                t.Append(c);
            }
            return t.ToString();
        }

        /// <summary>对照表里有没有这条。</summary>
        public static bool Has(string zh)
        {
            EnsureTable();
            // False when the table is empty or failed to load; the key is normalised before the
            // lookup.
            return _table != null && _table.Count > 0 && _table.ContainsKey(Norm(zh ?? ""));
        }

        /// <summary>表里全部「中文键」（Norm 过）。</summary>
        public static ICollection<string> Keys
        {
            // Returns the table's live key collection, not a copy.
            get { EnsureTable(); return _table == null ? (ICollection<string>)new string[0] : (ICollection<string>)_table.Keys; }
        }

        /// <summary>整条 Norm(中文原文) 的英文或 null。</summary>
        public static string EnglishOf(string zh)
        {
            EnsureTable();
            if (_table == null || string.IsNullOrEmpty(zh)) return null;
            string v;
            return _table.TryGetValue(Norm(zh), out v) ? v : null;
        }

        /// <summary>短版对照表：给短槽位用的缩写译文（按钮/页签/下拉项）——
        /// 表里查不到就回 null：那处就沿用「原键的英文」。</summary>
        public static string ShortOf(string zh)
        {
            EnsureTable();
            // Null when the key has no third column; callers then keep the full English.
            if (_short == null || _short.Count == 0 || string.IsNullOrEmpty(zh)) return null;
            string v;
            return _short.TryGetValue(Norm(zh), out v) ? v : null;
        }

        /// <summary>中文原文 → 界面语言的译文。中文环境原样还，英文环境查表，查不到原样还。</summary>
        public static string T(string zh)
        {
            // In Chinese mode the input comes back unchanged and the table is not touched.
            if (!IsEnglish || string.IsNullOrEmpty(zh)) return zh;
            EnsureTable();
            if (_table == null || _table.Count == 0) return zh;
            string v;
            // Only a whole normalised key hits here, with no placeholder or partial matching,
            // unlike Key and Fit.
            return _table.TryGetValue(Norm(zh), out v) ? v : zh;
        }

        /// <summary>带参数的句子：先翻模板，英文环境再按参数值调整单复数，最后 string.Format。</summary>
        public static string Tf(string zhTemplate, params object[] args)
        {
            // The template is looked up as a whole key, so its English version is used only if the
            // table holds it with its {0}-style holes.
            string tpl = T(zhTemplate);
            if (args == null || args.Length == 0) return tpl;

            // 英文：先试按参数值调整单复数的版本，对不上才退回普通 Format
            if (IsEnglish)
            {
                // EnShaped returns null for any template it cannot parse; the plain string.Format
                // path below then handles it.
                string shaped = EnShaped(tpl, args);
                if (shaped != null) return shaped;
            }

            // Formats with the current culture. If the holes do not fit the arguments, the
            // translated template comes back with its holes unfilled instead of throwing.
            try { return string.Format(CultureInfo.CurrentCulture, tpl, args); }
            catch (FormatException) { return tpl; }
        }

        /// <summary>值是不是数字（数字类型，或能按不变区域读成数的字符串）。</summary>
        private static bool IsNumericArg(object a)
        {
            if (a == null) return false;
            if (a is string)
            {
                string s = ((string)a).Trim();
                if (s.Length == 0) return false;
                s = s.Replace(",", "").Replace("\u00A0", "").Replace("\u202F", "");
                decimal d;
                return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
            }
            // The listed primitive types count as numeric whatever their value; any other object
            // counts only if Convert.ToDecimal accepts it without throwing.
            if (a is int || a is long || a is short || a is byte || a is sbyte || a is uint || a is ulong ||
                a is ushort || a is decimal || a is double || a is float)
                return true;
            try
            {
                Convert.ToDecimal(a, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>值是不是数值 1——决定后面的名词/动词用单数。</summary>
        private static bool IsBoolOne(object a)
        {
            if (a == null) return false;
            if (a is string) return IsInvariantBoolOne((string)a);
            try
            {
                if (a is int)     return ((int)a) == 1;
                if (a is long)    return ((long)a) == 1;
                if (a is short)   return ((short)a) == 1;
                if (a is byte)    return ((byte)a) == 1;
                if (a is sbyte)   return ((sbyte)a) == 1;
                if (a is uint)    return ((uint)a) == 1;
                if (a is ulong)   return ((ulong)a) == 1;
                if (a is ushort)  return ((ushort)a) == 1;
                if (a is decimal) return ((decimal)a) == 1m;
                // NaN and infinities are never one, and the comparison is exact, so 0.9999999
                // counts as not one.
                if (a is double)  { double d=(double)a; return !(Double.IsNaN(d)||Double.IsInfinity(d)) && d==1.0; }
                if (a is float)   { float f=(float)a;   return !(Single.IsNaN(f)||Single.IsInfinity(f)) && f==1f; }
                // Other types go through Convert.ToDecimal, so true converts to 1 and counts as
                // one; types that cannot convert give false.
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == 1m;
            }
            catch { return false; }
        }

        /// <summary>字符串按不变区域读成数后是不是 1。</summary>
        private static bool IsInvariantBoolOne(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Example: " 1.00 " parses to 1 and counts as one, while "1,000" becomes 1000 and does
            // not.
            s = s.Trim().Replace(",", "").Replace("\u00A0", "").Replace("\u202F", "");
            decimal d;
            return decimal.TryParse(s,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out d) && d == 1m;
        }

        /// <summary>
        /// Rebuilds a translated composite format template piece by piece. Each
        /// {n[,align][:format]} hole is formatted alone with its argument, and each literal run is
        /// passed through Shape with the argument of the hole just before it. Returns null on an
        /// unclosed brace, a hole without a leading index, or an index outside args. Example: "{0}
        /// files were found" with 1 gives "1 file was found"; with 3 the literal has no (s) forms
        /// and stays as is.
        /// </summary>
        private static string EnShaped(string tpl, object[] args)
        {
            StringBuilder sb = new StringBuilder(tpl.Length + 16);
            int i = 0, lit = 0;
            object last = null; bool hasLast = false; bool firstHole = false;
            while (i < tpl.Length)
            {
                char ch = tpl[i];
                // Escaped braces are stepped over here; Undouble turns them back into single
                // braces when the literal run is copied.
                if (ch == '{' && i + 1 < tpl.Length && tpl[i + 1] == '{') { i += 2; continue; }
                if (ch == '}' && i + 1 < tpl.Length && tpl[i + 1] == '}') { i += 2; continue; }
                if (ch != '{') { i++; continue; }
                int close = tpl.IndexOf('}', i + 1);
                if (close < 0) return null;
                string body = tpl.Substring(i + 1, close - i - 1);
                int k = 0; while (k < body.Length && body[k] >= '0' && body[k] <= '9') k++;
                // Only the leading digits form the index; the rest of the body, such as ",5" or
                // ":N0", is reused as the alignment and format part below.
                int idx; if (k == 0 || !int.TryParse(body.Substring(0, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx)) return null;
                if (idx < 0 || idx >= args.Length) return null;
                string fmt;
                // Formatting each hole through "{0...}" keeps that hole's own alignment and format
                // string; an invalid format string abandons the shaped path.
                try { fmt = string.Format(CultureInfo.CurrentCulture, "{0" + body.Substring(k) + "}", args[idx]); }
                catch (FormatException) { return null; }
                // The literal before this hole is shaped by the previous hole's argument. For the
                // first run last is null, so Shape leaves it unchanged. force makes Shape run
                // without checking IsEnglish again.
                sb.Append(Shape(Undouble(tpl.Substring(lit, i - lit)), hasLast ? last : null, firstHole, true));
                sb.Append(fmt);
                // firstHole records whether this hole sits at the very start of the template,
                // which lets Shape switch a plural verb that follows it.
                last = args[idx]; hasLast = true; firstHole = (i == 0);
                i = close + 1; lit = i;
            }
            // The literal after the last hole is shaped by the last argument.
            sb.Append(Shape(Undouble(tpl.Substring(lit)), hasLast ? last : null, firstHole, true));
            return sb.ToString();
        }

        /// <summary>格式串里的 {{ }} 还原成 { }。</summary>
        private static string Undouble(string s)
        {
            if (s.IndexOf('{') < 0 && s.IndexOf('}') < 0) return s;
            return s.Replace("{{", "{").Replace("}}", "}");
        }

        /// <summary>
        /// Form used by TokFill; without force it shapes only when the interface is English.
        /// </summary>
        private static string Shape(string seg, object last, bool boldWholeValue)
        {
            return Shape(seg, last, boldWholeValue, false);
        }

        /// <summary>
        /// 按前一个参数值调整这段英文：值是 1 ⇒ 紧跟的复数名词改单数、其后的动词改三单；
        /// 值是别的数 ⇒ 把 (s)/(es)/(ies) 折成复数。句首占位后紧跟复数动词时直接改三单。
        /// </summary>
        private static string Shape(string seg, object last, bool boldWholeValue, bool force)
        {
            if (string.IsNullOrEmpty(seg) || !(IsEnglish || force)) return seg;
            // For a value other than one: a numeric value folds "(s)"-style words into plurals,
            // and a non-numeric value leaves the segment unchanged. Example with 3: " file(s)
            // found" becomes " files found".
            if (!IsBoolOne(last)) { if (!IsNumericArg(last)) return seg; return FoldPlurals(seg); }

            // For a value of one, scan at most eight words for a known plural noun, stopping at
            // clause punctuation.
            int n = 0, cut = -1, cutEnd = -1; string noun = null;
            int i = 0;
            while (i < seg.Length && n < 8)
            {
                while (i < seg.Length && char.IsWhiteSpace(seg[i])) i++;
                if (i >= seg.Length || IsClauseBreak(seg[i])) break;
                string span; int consumed;
                if (!TryReadWord(seg, i, out span, out consumed)) { i++; continue; }
                n++;
                string repl;
                // After a hole at the start of the template, a known plural verb met before any
                // noun is switched at once and the rest is kept: " are selected" after 1 becomes "
                // is selected".
                if (boldWholeValue && PluralVerb(span, out repl))
                    return seg.Substring(0, i) + repl + seg.Substring(consumed);
                if (PluralNoun(span, out repl)) { noun = span; cut = i; cutEnd = consumed; break; }
                // A word from _pluralStop before any noun leaves the whole segment unchanged: " of
                // the rows" after 1 stays plural.
                if (_pluralStop.Contains(span.Trim('\'', '’'))) return seg;
                i = consumed;
            }
            if (noun == null) return seg;
            string rep;
            // Looks the found noun up again to get its singular form.
            PluralNoun(noun, out rep);
            StringBuilder sb = new StringBuilder(seg.Length + 8);
            sb.Append(seg, 0, cut).Append(rep);
            // After the noun, look ahead at most 40 words for a plural verb, stopping at clause
            // punctuation or a barrier word such as "is", "can" or "they".
            int j = cutEnd, guard = 0;
            while (j < seg.Length && guard++ < 40)
            {
                while (j < seg.Length && char.IsWhiteSpace(seg[j])) j++;
                if (j >= seg.Length || IsClauseBreak(seg[j])) break;
                string span; int consumed;
                if (!TryReadWord(seg, j, out span, out consumed)) { j++; continue; }
                string tp;
                if (PluralVerb(span, out tp))
                {
                    // Copies the words between the noun and the verb unchanged, then the singular
                    // verb.
                    sb.Append(seg, cutEnd, j - cutEnd).Append(tp);
                    cutEnd = consumed;
                    int k = consumed;
                    // 「… exist and remain」：并列的动词一起改
                    while (k < seg.Length)
                    {
                        while (k < seg.Length && char.IsWhiteSpace(seg[k])) k++;
                        string span2; int consumed2;
                        // The chain continues only when "and" or "or" is followed directly by
                        // another known plural verb: " rows exist and remain" after 1 becomes "
                        // row exists and remains".
                        if (!TryReadWord(seg, k, out span2, out consumed2) ||
                            !(string.Equals(span2, "and", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(span2, "or", StringComparison.OrdinalIgnoreCase)))
                            break;
                        int b = consumed2;
                        while (b < seg.Length && char.IsWhiteSpace(seg[b])) b++;
                        string span3; int consumed3; string tp2;
                        if (!TryReadWord(seg, b, out span3, out consumed3) || !PluralVerb(span3, out tp2)) break;
                        sb.Append(seg, cutEnd, b - cutEnd).Append(tp2);
                        cutEnd = consumed3;
                        k = consumed3;
                    }
                    // Only the first verb after the noun and its coordinated verbs are changed.
                    break;
                }
                // A barrier word ends the verb search and leaves later words alone.
                if (_verbBarrier.Contains(span)) break;
                j = consumed;
            }
            // The rest of the segment is copied after the last replaced word.
            sb.Append(seg.Substring(cutEnd));
            return sb.ToString();
        }

        /// <summary>
        /// Clause punctuation, brackets, line breaks and em or en dashes end the word scans in
        /// Shape.
        /// </summary>
        private static bool IsClauseBreak(char c)
        {
            return c == '.' || c == ';' || c == ':' || c == '!' || c == '?' || c == ',' || c == '(' || c == ')' ||
                   c == '[' || c == ']' || c == '\n' || c == '\r' || c == '\u2014' || c == '\u2013';
        }

        /// <summary>把段里带 (s)/(es)/(ies) 的词全部折成复数形。</summary>
        private static string FoldPlurals(string seg)
        {
            StringBuilder sb = new StringBuilder(seg.Length + 8);
            int k = 0;
            while (k < seg.Length)
            {
                string span; int consumed;
                // Digits, spaces and punctuation are copied one character at a time.
                if (!TryReadWord(seg, k, out span, out consumed)) { sb.Append(seg[k]); k++; continue; }
                string repl;
                // Example: "row(s), match(es) and entr(ies)" becomes "rows, matches and entries".
                if (LeadingCutIdx(span, out repl)) { sb.Append(repl); k = consumed; }
                else { sb.Append(seg, k, consumed - k); k = consumed; }
            }
            return sb.ToString();
        }

        /// <summary>带 (s)/(es)/(ies) 尾的词 → 复数形；不带这种尾就 false。</summary>
        private static bool LeadingCutIdx(string span, out string repl)
        {
            repl = null;
            if (string.IsNullOrEmpty(span)) return false;
            string low = span.ToLowerInvariant();
            // The slash pair is a special case written as "entities", keeping the first letter's
            // case.
            if (low == "entity/entities") { repl = Case(span, "entities"); return true; }
            string want;
            if (low.EndsWith("(s)", StringComparison.Ordinal)) want = span.Substring(0, span.Length - 3);
            else if (low.EndsWith("(es)", StringComparison.Ordinal)) want = span.Substring(0, span.Length - 4);
            else if (low.EndsWith("(ies)", StringComparison.Ordinal)) want = span.Substring(0, span.Length - 5);
            else return false;
            // The marker is dropped and its letters appended: "file(s)" gives "files", "box(es)"
            // gives "boxes", "entr(ies)" gives "entries".
            if (low.EndsWith("(ies)", StringComparison.Ordinal)) repl = Case(span, want + "ies");
            else if (low.EndsWith("(es)", StringComparison.Ordinal)) repl = Case(span, want + "es");
            else repl = Case(span, want + "s");
            return true;
        }

        /// <summary>
        /// Reads a run of letters, hyphens and slashes starting exactly at start, then one optional
        /// lower-case (s), (es) or (ies) marker, then an optional straight or curly apostrophe with
        /// an optional s. Returns false without moving when start does not begin such a run.
        /// Example: in "row(s)'s." it reads "row(s)'s" and stops before the dot.
        /// </summary>
        private static bool TryReadWord(string s, int start, out string span, out int after)
        {
            span = null; after = start;
            int j = start;
            while (j < s.Length && (char.IsLetter(s[j]) || s[j] == '-' || s[j] == '/')) j++;
            if (j == start) return false;
            // A marker is taken only when its closing parenthesis lies inside the string.
            if (j + 2 < s.Length && s[j] == '(' && s[j + 1] == 's' && s[j + 2] == ')') j += 3;
            else if (j + 3 < s.Length && s[j] == '(' && s[j + 1] == 'e' && s[j + 2] == 's' && s[j + 3] == ')') j += 4;
            else if (j + 4 < s.Length && s[j] == '(' && s[j + 1] == 'i' && s[j + 2] == 'e' && s[j + 3] == 's' && s[j + 4] == ')') j += 5;
            if (j < s.Length)
            {
                char q = s[j];
                if (q == '\'' || q == '’') { j++; if (j < s.Length && s[j] == 's') j++; }
            }
            span = s.Substring(start, j - start);
            after = j;
            return true;
        }

        /// <summary>复数名词 → 单数（带所有格时补回 's）；不是已知复数名词就 false。</summary>
        private static bool PluralNoun(string span, out string repl)
        {
            repl = null;
            if (string.IsNullOrEmpty(span)) return false;

            // 尾随所有格 ' / ’ / 's / ’s
            bool possEnding = span.EndsWith("'", StringComparison.Ordinal) ||
                              span.EndsWith("’", StringComparison.Ordinal) ||
                              span.EndsWith("'s", StringComparison.Ordinal) ||
                              span.EndsWith("’s", StringComparison.Ordinal);
            string bare = span.TrimEnd('\'', '’');

            if (bare.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !bare.EndsWith("ss", StringComparison.OrdinalIgnoreCase))
            {
                if (span.EndsWith("'s", StringComparison.Ordinal) || span.EndsWith("’s", StringComparison.Ordinal))
                    bare = bare.Substring(0, bare.Length - 1);
            }

            string want;
            // Case-insensitive lookup, and Case restores a leading capital: "Rows" gives "Row",
            // and "pages'" looks up "pages" and gives "page's".
            if (_pluralNoun.TryGetValue(bare, out want))
            {
                repl = Case(span, want) + (possEnding ? "'s" : "");
                return true;
            }

            // 折叠尾词
            string low = bare.ToLowerInvariant(), w;
            // Marked words are made singular by dropping the marker, with (ies) turning into y:
            // "row(s)" gives "row", "entr(ies)" gives "entry". A bare marker with nothing before
            // it is rejected.
            if (low.EndsWith("(s)", StringComparison.Ordinal))      w = bare.Substring(0, bare.Length - 3);
            else if (low.EndsWith("(es)", StringComparison.Ordinal)) w = bare.Substring(0, bare.Length - 4);
            else if (low.EndsWith("(ies)", StringComparison.Ordinal)) w = bare.Substring(0, bare.Length - 5) + "y";
            else return false;
            if (w.Length == 0) return false;
            repl = Case(span, w) + (possEnding ? "'s" : "");
            return true;
        }

        /// <summary>复数动词 → 三人称单数；不是已知动词就 false。</summary>
        private static bool PluralVerb(string span, out string repl)
        {
            repl = null;
            string want;
            // Case-insensitive lookup of the whole span, so a word carrying an apostrophe or a
            // marker never counts as a verb.
            if (!_pluralVerb.TryGetValue(span, out want)) return false;
            repl = Case(span, want);
            return true;
        }

        /// <summary>把替换词套上原词的首字母大小写。</summary>
        private static string Case(string refWord, string want)
        {
            if (string.IsNullOrEmpty(want)) return want;
            // Only the first letter is matched: "Are" and "ARE" both give "Is".
            return refWord.Length > 0 && char.IsUpper(refWord[0])
                ? (char.ToUpperInvariant(want[0]) + (want.Length > 1 ? want.Substring(1) : ""))
                : want;
        }

        // ── 分隔符 ────────────────────────────────────────────
        /// <summary>拼接列表用的分号：英文「; 」，中文「；」。</summary>
        public static string Semi
        {
            // Read from IsEnglish on each access, so the separator follows the language at the
            // time of the call.
            get { return IsEnglish ? "; " : "；"; }
        }
        /// <summary>拼接列表用的逗号：英文「, 」，中文「、」。</summary>
        public static string Comma
        {
            get { return IsEnglish ? ", " : "、"; }
        }

        // ── 带占位 {} 的键：拆成片段，按片段匹配原文 ──
        private static void BuildTokenIndex()
        {
            // Splits every key into literal and hole pieces and groups keys by first character;
            // keys starting with {} are also collected separately, because a match for them can
            // begin with any character.
            _toks = new Dictionary<string, List<TokenPiece>>(StringComparer.Ordinal);
            _byFirst = new Dictionary<char, List<string>>();
            _holeFirst = new List<string>();
            if (_table == null) return;
            foreach (string key in _table.Keys)
            {
                if (key.Length == 0) continue;
                _toks[key] = BuildToks(key);
                List<string> list;
                if (!_byFirst.TryGetValue(key[0], out list))
                {
                    list = new List<string>();
                    _byFirst[key[0]] = list;
                }
                list.Add(key);
                if (KeyHoleAt(key, 0)) _holeFirst.Add(key);
            }
            foreach (List<string> list in _byFirst.Values)
                list.Sort(CompareTokens);
            _holeFirst.Sort(CompareTokens);
        }

        /// <summary>长键在前；等长按序号比。</summary>
        private static int CompareTokens(string a, string b)
        {
            // Equal lengths fall back to ordinal order, so the sort result does not depend on
            // insertion order.
            if (b.Length == a.Length) return string.CompareOrdinal(a, b);
            return b.Length.CompareTo(a.Length);
        }

        /// <summary>
        /// Example: "X{}Y{}{}" gives literal "X", hole, literal "Y", hole; adjacent {}{} collapse
        /// into one hole and capture a single argument.
        /// </summary>
        private static List<TokenPiece> BuildToks(string key)
        {
            List<TokenPiece> toks = new List<TokenPiece>();
            int i = 0;
            while (i < key.Length)
            {
                if (KeyHoleAt(key, i))
                {
                    while (KeyHoleAt(key, i)) i += 2;
                    toks.Add(new TokenPiece { Hole = true });
                    continue;
                }
                int start = i;
                while (i < key.Length && !KeyHoleAt(key, i)) i++;
                toks.Add(new TokenPiece { Hole = false, Lit = key.Substring(start, i - start) });
            }
            return toks;
        }

        private static bool KeyHoleAt(string s, int i)
        {
            // Only the exact pair "{}" is a hole; numbered holes such as {0} are plain literal
            // text to this index.
            return i + 1 < s.Length && s[i] == '{' && s[i + 1] == '}';
        }

        private static bool IsWs(char c)
        {
            // The same whitespace set that Norm collapses.
            return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\u3000';
        }

        /// <summary>
        /// Backtracking matcher. It matches pieces from ti onward against t starting at ti2,
        /// appends each hole's capture to args, and reports where the match stopped in end.
        /// Whitespace in a literal matches any whitespace run in the text, including none. With
        /// atEnd only trailing whitespace may remain. Without atEnd the match may stop anywhere, so
        /// a key ending in a hole captures one character.
        /// </summary>
        private static bool TokTryMatch(List<TokenPiece> toks, int ti, string t, int ti2,
            List<string> args, bool atEnd, out int end)
        {
            end = ti2;
            if (ti == toks.Count)
            {
                // In scan mode any stopping point is accepted.
                if (!atEnd) return true;
                int j = ti2;
                while (j < t.Length && IsWs(t[j])) j++;
                end = j;
                return j >= t.Length;
            }
            TokenPiece tk = toks[ti];
            if (tk.Hole)
            {
                // A hole tries lengths from 1 to 512, shortest first, so it never captures
                // nothing. Example: key "A {} B" against "A 12 B": "1" leaves " B" facing "2" and
                // fails, then "12" lets " B" match and args becomes ["12"].
                for (int len = 1; len <= 512 && ti2 + len <= t.Length; len++)
                {
                    args.Add(t.Substring(ti2, len));
                    int e;
                    if (TokTryMatch(toks, ti + 1, t, ti2 + len, args, atEnd, out e)) { end = e; return true; }
                    // The capture is undone before a longer one is tried, so args ends up holding
                    // only the captures of the successful path.
                    args.RemoveAt(args.Count - 1);
                }
                return false;
            }
            string lit = tk.Lit;
            int p = ti2, li = 0;
            while (li < lit.Length)
            {
                char c = lit[li];
                // A whitespace run in the key consumes any whitespace run in the text, possibly an
                // empty one.
                if (IsWs(c))
                {
                    while (li < lit.Length && IsWs(lit[li])) li++;
                    while (p < t.Length && IsWs(t[p])) p++;
                    continue;
                }
                // Other characters must match exactly and case-sensitively.
                if (p >= t.Length || t[p] != c) return false;
                p++; li++;
            }
            return TokTryMatch(toks, ti + 1, t, p, args, atEnd, out end);
        }

        /// <summary>
        /// Fills each {} run of an English value with the next captured argument in order, and
        /// reshapes the literal after each hole by that argument through Shape. Missing arguments
        /// become empty strings. Example: English "{} rows deleted" with capture "1" gives "1 row
        /// deleted" in English mode; in Chinese mode Shape leaves the literal as is.
        /// </summary>
        private static string TokFill(string formsEnglish, List<string> args)
        {
            if (formsEnglish == null || formsEnglish.IndexOf("{}") < 0) return formsEnglish;
            StringBuilder sb = new StringBuilder(formsEnglish.Length + 16);
            int n = 0, scan = 0, seg = 0;
            string last = null; bool firstPos = false;
            while (scan < formsEnglish.Length)
            {
                if (KeyHoleAt(formsEnglish, scan))
                {
                    sb.Append(Shape(formsEnglish.Substring(seg, scan - seg), last, firstPos));
                    int h0 = scan;
                    while (KeyHoleAt(formsEnglish, scan)) scan += 2;
                    string a = n < args.Count ? args[n] : "";
                    // An argument that is itself a whole key is translated too; otherwise it is
                    // copied as captured.
                    string item = a.Length > 0 ? HitKey(a) : null;
                    sb.Append(item ?? a);
                    last = a; n++;
                    // firstPos marks a hole at the very start of the English text, which lets
                    // Shape switch a leading plural verb.
                    firstPos = h0 == 0; seg = scan;
                }
                else scan++;
            }
            sb.Append(Shape(formsEnglish.Substring(seg), last, firstPos));
            return sb.ToString();
        }

        /// <summary>整条译文（含带占位的键整条匹配）；英文环境外或查不到就原样还。</summary>
        public static string Key(string zh)
        {
            if (string.IsNullOrEmpty(zh)) return zh;
            if (!IsEnglish) return zh;
            EnsureTable();
            if (_table == null || _table.Count == 0) return zh;
            string k1 = HitKey(zh);
            // Exact key first, then a whole-text placeholder key; there is no partial replacement
            // here, so text that merely contains a key stays untouched.
            return k1 ?? FrameFit(zh) ?? zh;
        }

        /// <summary>多行文本：按行 Key；一行都没变就原样还。</summary>
        private static string WholeKey(string zh)
        {
            // Single-line text goes straight to Key.
            if (string.IsNullOrEmpty(zh) || zh.IndexOf('\n') < 0) return Key(zh);
            string[] lines = zh.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool any = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = Key(lines[i]);
                if (t != lines[i]) { lines[i] = t; any = true; }
            }
            // The original string is returned when nothing changed, keeping its own line endings;
            // otherwise lines are rejoined with \n.
            if (!any) return zh;
            return string.Join("\n", lines);
        }

        /// <summary>用带占位 {} 的键整条匹配原文；匹配上就把参数填进英文。没有就 null。</summary>
        private static string FrameFit(string text)
        {
            if (_byFirst == null || _byFirst.Count == 0) return null;
            string k = Norm(text);
            if (k.Length == 0) return null;
            List<string> keys;
            // Candidates are the keys sharing the first character, followed by the keys that start
            // with a hole. Text starting with '{' uses only its own group, and a first character
            // with no group uses only the hole-first keys. The first key in this order that
            // matches the whole text wins.
            if (!_byFirst.TryGetValue(k[0], out keys)) keys = _holeFirst;
            else if (k[0] != '{' && _holeFirst.Count > 0) { keys = new List<string>(keys); keys.AddRange(_holeFirst); }
            foreach (string key in keys)
            {
                List<TokenPiece> toks;
                // Keys without a hole were already covered by the exact lookup.
                if (key.IndexOf("{}") < 0 || !_toks.TryGetValue(key, out toks)) continue;
                List<string> args = new List<string>();
                int end;
                if (TokTryMatch(toks, 0, k, 0, args, true, out end) && end >= k.Length)
                    return TokFill(_table[key], args);
            }
            return null;
        }

        /// <summary>英文环境下翻一段界面文本：整条命中 → 带占位整条命中 → 逐段最长键置换。</summary>
        public static string Fit(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (!IsEnglish) return text;
            EnsureTable();
            if (_table == null || _table.Count == 0) return text;
            // 多行：每行独立翻
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = FitLine(lines[i]);
            return string.Join("\n", lines);
        }

        /// <summary>带 ｜ 分隔的行：各支分别翻。</summary>
        private static string FitLine(string line)
        {
            // The full-width vertical bar separates parts that are translated one by one; the bar
            // itself is kept.
            if (line.IndexOf('｜') < 0) return FitExpr(line);
            string[] parts = line.Split('｜');
            for (int i = 0; i < parts.Length; i++) parts[i] = FitExpr(parts[i]);
            return string.Join("｜", parts);
        }

        /// <summary>
        /// Works on the normalised line, so the result has single spaces even where nothing was
        /// translated; a blank line comes back as given.
        /// </summary>
        private static string FitExpr(string expr)
        {
            string k = Norm(expr);
            if (k.Length == 0) return expr;
            string hit = HitKey(k);                       // 整条命中：直接换（最常见）
            if (hit != null) return hit;
            string frame = FrameFit(k);                   // 带占位的键整条命中
            if (frame != null) return frame;
            StringBuilder sb = new StringBuilder(k.Length + 16);

            // 逐位置试键（长键在前），命中就换，没命中的字符原样留
            int pos = 0;
            while (pos < k.Length)
            {
                char ch = k[pos];
                // Since k is normalised this copies a single space, and no key is tried from a
                // space position.
                if (IsWs(ch)) { int e=pos; while (e<k.Length && IsWs(k[e])) e++; sb.Append(' '); pos = e; continue; }
                List<string> idxs;
                bool emitted = false;
                if (_byFirst.TryGetValue(ch, out idxs))
                    foreach (string key in idxs)
                    {
                        List<TokenPiece> toks;
                        if (key.Length < 3 || !_toks.TryGetValue(key, out toks)) continue;   // 太短的键不拿来逐段置换
                        List<string> args = new List<string>();
                        int next;
                        // next > pos requires progress, so the scan cannot stay in place; the
                        // matched text is replaced by the key's English with its captures filled
                        // in.
                        if (TokTryMatch(toks, 0, k, pos, args, false, out next) && next > pos)
                        {
                            sb.Append(TokFill(_table[key], args));
                            pos = next; emitted = true; break;
                        }
                    }
                // A character where no key matches is copied, and the scan moves one character on.
                if (!emitted) { sb.Append(ch); pos++; }
            }
            return sb.ToString();
        }

        // ── 登记控件属性：原文记下来，语言一切就重翻 ──
        public static void Bind(FrameworkElement el, DependencyProperty prop)
        {
            if (el == null || prop == null) return;
            // Binding the same element and property again is ignored, so the original text
            // recorded first is kept.
            foreach (BoundEntry existing in _bounds)
                if (existing.El == el && existing.Prop == prop) return;
            // A property descriptor is needed to watch later changes; without one for this element
            // type nothing is registered.
            DependencyPropertyDescriptor desc = DependencyPropertyDescriptor.FromProperty(prop, el.GetType());
            if (desc == null) return;
            BoundEntry entry = new BoundEntry { El = el, Prop = prop, Desc = desc, Raw = el.GetValue(prop) as string };
            // Only string-valued properties are tracked; a null or non-string value means no
            // registration.
            if (entry.Raw == null) return;
            // The owning window is recorded now, so ReleaseWindow can drop the entry even if the
            // element later leaves the tree.
            entry.Owner = el as Window ?? OwnerWindow(el);
            // Runs when the property changes from outside: the new text becomes the original and
            // is translated again. Writes made by ApplyBound are skipped through _writingBound,
            // and empty values are ignored so the last original is kept.
            EventHandler handler = delegate
            {
                if (_writingBound) return;
                string raw = el.GetValue(prop) as string;
                if (string.IsNullOrEmpty(raw)) return;
                entry.Raw = raw;
                ApplyBound(entry);
            };
            entry.Handler = handler;
            desc.AddValueChanged(el, handler);
            _bounds.Add(entry);
            el.SetValue(BoundMarkProp, true);
            // Applies at once, so a control bound in English mode shows English right away.
            ApplyBound(entry);
        }

        private static Window OwnerWindow(DependencyObject el)
        {
            // Any exception counts as having no owner window.
            try { return Window.GetWindow(el); }
            catch { return null; }
        }

        public static void Unbind(DependencyObject el)
        {
            if (el == null) return;
            // The loop runs backwards so removing by index does not skip entries; every entry for
            // the element is removed.
            for (int i = _bounds.Count - 1; i >= 0; i--)
            {
                BoundEntry entry = _bounds[i];
                if (entry.El == el) RemoveBound(entry, i);
            }
        }

        /// <summary>窗口关了：它自己及其里面登记的属性都撤掉。</summary>
        private static void ReleaseWindow(Window w)
        {
            if (w == null) return;
            for (int i = _bounds.Count - 1; i >= 0; i--)
            {
                BoundEntry entry = _bounds[i];
                // An entry goes if its element is the window, if it recorded the window as owner,
                // or if a tree walk finds the window above its element.
                if (entry.El == w || entry.Owner == w || IsUnder(w, entry.El)) RemoveBound(entry, i);
            }
        }

        private static void RemoveBound(BoundEntry entry, int index)
        {
            try
            {
                // The handler is detached so elements of the closed window no longer call back
                // into ApplyBound.
                if (entry.Handler != null) entry.Desc?.RemoveValueChanged(entry.El, entry.Handler);
            }
            catch { }
            entry.Handler = null;
            _bounds.RemoveAt(index);
        }

        private static bool IsUnder(Window w, DependencyObject node)
        {
            DependencyObject cur = node;
            // Walks up visual parents, using the logical parent where there is no visual one, for
            // at most 512 levels; a missing parent or a self-parent ends the walk with false.
            for (int depth = 0; cur != null && depth < 512; depth++)
            {
                if (cur == w) return true;
                DependencyObject parent = null;
                try { parent = VisualTreeHelper.GetParent(cur); } catch { }
                if (parent == null)
                {
                    try { parent = LogicalTreeHelper.GetParent(cur); } catch { }
                }
                if (parent == null || parent == cur) return false;
                cur = parent;
            }
            return false;
        }

        private static void ApplyBound(BoundEntry entry)
        {
            // Bound text goes through Fit, the line-by-line partial translator, rather than the
            // WholeKey path that ApplySlot uses; Chinese mode writes the recorded original back.
            string text = entry.Raw == null ? null : (IsEnglish ? Fit(entry.Raw) : entry.Raw);
            if (text == null) return;
            object current;
            try { current = entry.El.GetValue(entry.Prop); }
            catch { return; }
            // A write that would change nothing is skipped, so no change notification is raised
            // for it.
            if (object.Equals(current, text)) return;
            // The flag stays set around the write so Bind's handler does not record this English
            // text as a new original; finally clears it even if SetValue throws.
            _writingBound = true;
            try { entry.El.SetValue(entry.Prop, text); }
            catch { }
            finally { _writingBound = false; }
        }

        /// <summary>窗口接入翻译：标题登记、下拉框挂钩、整树翻一遍、关窗时撤登记。</summary>
        public static void Attach(Window w)
        {
            if (w == null) return;
            Bind(w, Window.TitleProperty);
            // Each combo box found gets a drop-down hook, so its items are translated when it
            // opens; Apply then handles the elements that exist now.
            HookCombos(w);
            Apply(w);
            // Hooked last, so closing the window drops the title entry and every other bound entry
            // under it.
            HookWindowClose(w);
        }

        private static void HookWindowClose(Window w)
        {
            EventHandler existing;
            try { existing = w.GetValue(WindowReleaseHookProp) as EventHandler; }
            catch { return; }
            // The handler stored in the attached property marks the window as hooked, so repeated
            // Attach calls add only one Closed handler.
            if (existing != null) return;
            EventHandler handler = null;
            // On close the handler removes itself and its marker, then releases the window's bound
            // entries.
            handler = delegate
            {
                try { w.Closed -= handler; } catch { }
                try { w.SetValue(WindowReleaseHookProp, null); } catch { }
                ReleaseWindow(w);
            };
            try
            {
                w.SetValue(WindowReleaseHookProp, handler);
                w.Closed += handler;
            }
            catch { }
        }

        private static void HookCombos(DependencyObject root)
        {
            // One visited set per call, so a node reached through both the logical and the visual
            // tree is visited once.
            HookCombos(root, new HashSet<DependencyObject>(), 0);
        }

        private static void HookCombos(DependencyObject node, HashSet<DependencyObject> seen, int depth)
        {
            if (node == null) return;
            if (!seen.Add(node)) return;
            // Past depth 300 the branch is logged through Diag and abandoned.
            if (depth > 300)
            {
                Diag("HookCombos 深度顶到 300：" + node.GetType().FullName);
                return;
            }
            ComboBox combo = node as ComboBox;
            if (combo != null)
            {
                // The ComboHooked marker means each combo is hooked once; its children are not
                // searched.
                if ((bool)combo.GetValue(ComboHookedProp)) return;
                combo.SetValue(ComboHookedProp, true);
                combo.DropDownOpened += OnComboDropDown;
                return;
            }
            int count = 0;
            StringBuilder kinds = new StringBuilder();
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                // More than 2048 logical children stops enumeration of this node and logs the node
                // type with about the first 400 characters of child type names.
                if (++count > 2048)
                {
                    Diag("HookCombos 逻辑子枚举 2048 次不收敛：" + node.GetType().FullName + "\u3000前 12 种子类型：" + kinds.ToString());
                    break;
                }
                if (kinds.Length < 400) kinds.Append(child == null ? "(null)" : child.GetType().Name).Append(' ');
                HookCombos(child as DependencyObject, seen, depth + 1);
            }
            int n;
            // Visual children are searched as well, sharing the visited set, which reaches
            // elements that are not logical children.
            try { n = VisualTreeHelper.GetChildrenCount(node); }
            catch { return; }
            for (int i = 0; i < n; i++)
            {
                DependencyObject child;
                try { child = VisualTreeHelper.GetChild(node, i); }
                catch { continue; }
                HookCombos(child, seen, depth + 1);
            }
        }

        /// <summary>下拉展开后项容器才生成：排到后台优先级再翻一遍。</summary>
        private static void OnComboDropDown(object sender, EventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null) return;
            // Apply is queued for the combo alone, not the whole window.
            combo.Dispatcher.BeginInvoke(new Action(() => Apply(combo)), DispatcherPriority.Background);
        }

        private static void Diag(string msg)
        {
            try
            {
                // Appends a time-stamped line to diag_stamps.log under the local application data
                // folder; any I/O failure is swallowed, so diagnostics cannot interrupt the walk.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelraNia");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "diag_stamps.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "\u3000" + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Accessor pair for the Short attached property, which makes ApplySlot prefer the table's
        /// third column; a null object reads as false and ignores writes.
        /// </summary>
        public static bool GetShort(DependencyObject o)
        {
            return o != null && (bool)o.GetValue(ShortProperty);
        }

        public static void SetShort(DependencyObject o, bool value)
        {
            if (o != null) o.SetValue(ShortProperty, value);
        }

        /// <summary>
        /// NoTranslate is registered as inherited, so setting it on a container also excludes
        /// descendants that inherit the value.
        /// </summary>
        public static bool GetNoTranslate(DependencyObject o)
        {
            return o != null && (bool)o.GetValue(NoTranslateProperty);
        }

        public static void SetNoTranslate(DependencyObject o, bool value)
        {
            if (o != null) o.SetValue(NoTranslateProperty, value);
        }

        /// <summary>把一棵树（逻辑树 + 可视树）里的文本按当前语言翻一遍；切回中文时还原原文。</summary>
        public static void Apply(DependencyObject root)
        {
            if (root == null) return;
            EnsureTable();
            // In Chinese mode, if no slot has ever been recorded there is nothing to restore, so
            // the walk is skipped.
            if (!IsEnglish && !_slotsEverBuilt) return;
            // The logical and visual walks keep separate visited sets, so a node in both trees is
            // processed twice. A second pass in the same language leaves the text unchanged:
            // English rewrites the same value, and Chinese finds the record already cleared.
            ApplyLogical(root, new HashSet<DependencyObject>());
            ApplyVisual(root, new HashSet<DependencyObject>());
        }

        /// <summary>
        /// Walks a context menu's own tree with the same rules as any other root.
        /// </summary>
        public static void ApplyMenu(ContextMenu menu)
        {
            if (menu == null) return;
            Apply(menu);
        }

        private static void ApplyLogical(DependencyObject node, HashSet<DependencyObject> seen)
        {
            if (node == null || !seen.Add(node)) return;
            ApplySlots(node);
            FrameworkElement fe = node as FrameworkElement;
            // A context menu is not among its owner's logical children, so it is walked
            // explicitly.
            if (fe != null && fe.ContextMenu != null) ApplyLogical(fe.ContextMenu, seen);
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                DependencyObject d = child as DependencyObject;
                if (d != null) ApplyLogical(d, seen);
            }
        }

        private static void ApplyVisual(DependencyObject node, HashSet<DependencyObject> seen)
        {
            // Only Visual nodes are handled here; content elements such as Run are reached only by
            // the logical walk.
            if (node == null || !(node is Visual)) return;
            if (!seen.Add(node)) return;
            ApplySlots(node);
            int n;
            try { n = VisualTreeHelper.GetChildrenCount(node); }
            catch { return; }
            for (int i = 0; i < n; i++)
            {
                DependencyObject child;
                try { child = VisualTreeHelper.GetChild(node, i); }
                catch { continue; }
                ApplyVisual(child, seen);
            }
        }

        private static void ApplySlots(DependencyObject node)
        {
            // Each property kind has its own slot property, so the originals of Text, Content,
            // Header, ToolTip and Label stay apart; Content and ToolTip are handled only when they
            // hold a string.
            if (node is TextBlock) ApplySlot(node, TextBlock.TextProperty, SlotTextProp);
            if (node is ContentControl) ApplySlot(node, ContentControl.ContentProperty, SlotContentProp);
            if (node is HeaderedItemsControl) ApplySlot(node, HeaderedItemsControl.HeaderProperty, SlotHeaderProp);
            else if (node is HeaderedContentControl) ApplySlot(node, HeaderedContentControl.HeaderProperty, SlotHeaderProp);
            if (node is FrameworkElement) ApplySlot(node, FrameworkElement.ToolTipProperty, SlotToolTipProp);
            if (node is ColorAlphaRow) ApplySlot(node, ColorAlphaRow.LabelProperty, SlotLabelProp);
        }

        /// <summary>
        /// The first English pass records the text as Orig. Later passes re-translate from Orig,
        /// and the Chinese pass writes Orig back (unless the text was changed elsewhere) and drops
        /// the record, so a switch back restores the text exactly.
        /// </summary>
        private static void ApplySlot(DependencyObject node, DependencyProperty prop, DependencyProperty slotProp)
        {
            // Nodes marked NoTranslate, and properties registered through Bind, are left out so
            // that only one mechanism writes each property.
            if (GetNoTranslate(node)) return;
            if (IsBoundProp(node, prop)) return;
            object value;
            try { value = node.GetValue(prop); }
            catch { return; }
            string text = value as string;
            if (text == null) return;
            SlotState state = node.GetValue(slotProp) as SlotState;
            if (IsEnglish)
            {
                // 别处改过文本：旧记录作废
                if (state != null && state.Applied != null && state.Applied != text) state = null;
                // Without a record, text that is already an English value or short form from the
                // table is left alone, so English is never stored as a Chinese original.
                if (state == null && IsEnglishOutput(text)) return;
                if (state == null)
                {
                    state = new SlotState();
                    state.Orig = text;
                    try { node.SetValue(slotProp, state); }
                    catch { return; }
                    _slotsEverBuilt = true;
                }
                // The English is derived from Orig on every pass, not from the current text, so a
                // repeat pass produces the same English instead of translating English text.
                string en = WholeKey(state.Orig);
                if (GetShort(node))
                {
                    string s = ShortOf(state.Orig);
                    // The short form replaces the full English only when the table has one for
                    // this original.
                    if (!string.IsNullOrEmpty(s)) en = s;
                }
                // When nothing changes the original, Applied is set to the current text, so a
                // later outside edit is still detected.
                if (en != null && en.Length > 0 && en != state.Orig)
                {
                    state.Applied = en;
                    try { node.SetValue(prop, en); } catch { }
                }
                else state.Applied = text;
                return;
            }
            if (state != null && state.Orig != null)
            {
                // Worked case: key K shown as English E. Switching to Chinese writes K back
                // because the text still equals E. If code had meanwhile set the text to X,
                // Applied E no longer matches and X stays. Either way the record is cleared.
                if (state.Applied == null || state.Applied == text)
                    try { node.SetValue(prop, state.Orig); } catch { }
                try { node.SetValue(slotProp, null); } catch { }
            }
        }

        /// <summary>
        /// True when a Bind entry covers this exact element and property; _bounds is scanned
        /// linearly.
        /// </summary>
        private static bool IsBoundProp(DependencyObject node, DependencyProperty prop)
        {
            if (!(node.GetValue(BoundMarkProp) is bool)) return false;
            foreach (BoundEntry entry in _bounds)
                if (entry.El == node && entry.Prop == prop) return true;
            return false;
        }

        private static string HitKey(string s)
        {
            string v;
            // Exact lookup on the normalised form; null means there is no whole-key entry.
            if (_table == null || !_table.TryGetValue(Norm(s), out v)) return null;
            return v;
        }

        /// <summary>
        /// The preference in effect before Init or SetPreference runs.
        /// </summary>
        private static string _pref = Follow;
        /// <summary>
        /// Lock guarding the one-time table load in EnsureTable.
        /// </summary>
        private static readonly object TableGate = new object();

        /// <summary>
        /// Case-insensitive plural-to-singular nouns that PluralNoun uses when the value is one;
        /// words marked with (s), (es) or (ies) need no entry here.
        /// </summary>
        private static readonly Dictionary<string, string> _pluralNoun = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "pages", "page" }, { "objects", "object" }, { "entries", "entry" }, { "properties", "property" },
            { "entities", "entity" }, { "entity/entities", "entity" }, { "differences", "difference" }, { "items", "item" },
            { "groups", "group" }, { "marks", "mark" }, { "matches", "match" }, { "bookmarks", "bookmark" },
            { "characters", "character" }, { "lines", "line" }, { "rows", "row" }, { "pairs", "pair" },
            { "templates", "template" }, { "files", "file" }, { "images", "image" }, { "paths", "path" },
            { "texts", "text" }, { "regions", "region" }, { "blocks", "block" }, { "tiles", "tile" },
            { "sheets", "sheet" }, { "columns", "column" }, { "segments", "segment" }, { "levels", "level" },
            { "headings", "heading" }, { "frames", "frame" }, { "samples", "sample" }, { "passes", "pass" },
            { "drops", "drop" }, { "times", "time" }, { "seconds", "second" }, { "candidates", "candidate" },
            { "bodies", "body" }, { "notes", "note" }, { "hits", "hit" }, { "markups", "markup" },
            { "annotations", "annotation" }, { "messages", "message" }, { "installations", "installation" }, { "settings", "setting" },
            { "jobs", "job" }, { "tables", "table" }, { "formulas", "formula" }, { "ranges", "range" },
            { "layers", "layer" }, { "elements", "element" }, { "structures", "structure" }, { "containers", "container" },
            { "pixels", "pixel" }, { "points", "point" }, { "shapes", "shape" }, { "commands", "command" },
            { "outlines", "outline" }, { "changes", "change" }, { "holes", "hole" }, { "clouds", "cloud" },
            { "versions", "version" }, { "records", "record" }, { "streams", "stream" }, { "glyphs", "glyph" },
            { "features", "feature" }, { "stamps", "stamp" }
        };

        /// <summary>
        /// Plural or base verb forms mapped to third-person singular; Shape uses them after a noun
        /// made singular, or after a hole at the start of the text.
        /// </summary>
        private static readonly Dictionary<string, string> _pluralVerb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "are", "is" }, { "were", "was" }, { "have", "has" }, { "do", "does" }, { "differ", "differs" },
            { "carry", "carries" }, { "sit", "sits" }, { "use", "uses" }, { "exceed", "exceeds" }, { "go", "goes" },
            { "get", "gets" }, { "keep", "keeps" }, { "fit", "fits" }, { "remain", "remains" }, { "belong", "belongs" },
            { "come", "comes" }, { "make", "makes" }, { "show", "shows" }, { "take", "takes" }, { "need", "needs" },
            { "contain", "contains" }, { "apply", "applies" }, { "occur", "occurs" }, { "repeat", "repeats" }, { "span", "spans" },
            { "stand", "stands" }, { "lie", "lies" }, { "cover", "covers" }, { "include", "includes" }, { "represent", "represents" },
            { "stay", "stays" }, { "match", "matches" }, { "correspond", "corresponds" }, { "count", "counts" }, { "point", "points" },
            { "lead", "leads" }, { "depend", "depends" }, { "matter", "matters" }, { "appear", "appears" }, { "exist", "exists" }
        };

        /// <summary>
        /// Words that end the search for a verb after the noun, such as auxiliaries, pronouns and
        /// clause connectors, so a verb belonging to another subject is not changed.
        /// </summary>
        private static readonly HashSet<string> _verbBarrier = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "did", "does", "is", "was", "has", "had", "be", "been", "being", "can", "could", "will", "would",
            "shall", "should", "may", "might", "must", "to", "not", "it", "they", "them", "their", "its", "he",
            "she", "we", "you", "i", "so", "but", "because", "while", "whereas", "however", "then", "plus",
            "including", "with", "without", "since", "although", "though", "unless", "until", "once", "whether",
            "therefore", "thus"
        };

        /// <summary>
        /// If one of these prepositions, conjunctions, quantifiers or pronouns appears before any
        /// noun, Shape leaves the whole segment unchanged.
        /// </summary>
        private static readonly HashSet<string> _pluralStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "of", "at", "in", "on", "with", "for", "from", "by", "to", "into", "onto", "over", "under", "about",
            "across", "through", "after", "before", "between", "among", "per", "via", "than", "as", "and", "or",
            "but", "that", "which", "who", "whom", "whose", "where", "when", "while", "if", "because", "so",
            "already", "etc", "each", "every", "some", "any", "all", "both", "none", "no", "not", "only", "also",
            "still", "just", "even", "too", "very", "this", "these", "those", "them", "they", "their", "its", "it"
        };

        /// <summary>
        /// All Bind registrations, searched linearly; entries leave through Unbind or when their
        /// window closes.
        /// </summary>
        private static readonly List<BoundEntry> _bounds = new List<BoundEntry>();

        /// <summary>
        /// Set to true on each element that Bind registers.
        /// </summary>
        private static readonly DependencyProperty BoundMarkProp =
            DependencyProperty.RegisterAttached("BoundMark", typeof(bool), typeof(Localizer), new PropertyMetadata(false));
        /// <summary>
        /// Holds the Closed handler installed for a window; a non-null value means the window is
        /// already hooked.
        /// </summary>
        private static readonly DependencyProperty WindowReleaseHookProp =
            DependencyProperty.RegisterAttached("WindowReleaseHook", typeof(EventHandler), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        private static readonly DependencyProperty ComboHookedProp =
            DependencyProperty.RegisterAttached("ComboHooked", typeof(bool), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        /// <summary>
        /// One attached SlotState per translated property kind, holding the original and the last
        /// applied text for ApplySlot.
        /// </summary>
        private static readonly DependencyProperty SlotTextProp =
            DependencyProperty.RegisterAttached("SlotText", typeof(SlotState), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        private static readonly DependencyProperty SlotContentProp =
            DependencyProperty.RegisterAttached("SlotContent", typeof(SlotState), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        private static readonly DependencyProperty SlotHeaderProp =
            DependencyProperty.RegisterAttached("SlotHeader", typeof(SlotState), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        private static readonly DependencyProperty SlotToolTipProp =
            DependencyProperty.RegisterAttached("SlotToolTip", typeof(SlotState), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));
        private static readonly DependencyProperty SlotLabelProp =
            DependencyProperty.RegisterAttached("SlotLabel", typeof(SlotState), typeof(Localizer), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Public attached flags: Short selects the third-column form, and NoTranslate, which is
        /// inherited, keeps elements out of Apply.
        /// </summary>
        public static readonly DependencyProperty ShortProperty =
            DependencyProperty.RegisterAttached("Short", typeof(bool), typeof(Localizer), new PropertyMetadata(false));
        public static readonly DependencyProperty NoTranslateProperty =
            DependencyProperty.RegisterAttached("NoTranslate", typeof(bool), typeof(Localizer),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// A key piece is either a hole or a literal run held in Lit.
        /// </summary>
        private sealed class TokenPiece { public bool Hole; public string Lit; }

        /// <summary>
        /// One Bind registration: Raw is the latest original text, and Desc and Handler are kept so
        /// the change handler can be detached.
        /// </summary>
        private sealed class BoundEntry
        {
            public FrameworkElement El;
            public DependencyProperty Prop;
            public string Raw;
            public PropertyDescriptor Desc;
            public EventHandler Handler;
            public Window Owner;
        }

        /// <summary>
        /// Orig is the text before the first English pass, and Applied is the text last written or
        /// accepted; a current value that differs from Applied marks an outside edit.
        /// </summary>
        private sealed class SlotState
        {
            public string Orig;
            public string Applied;
        }
    }
}
