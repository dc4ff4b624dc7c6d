/*
 * Holds the regex rules that find sensitive text for redaction. A RuleCatalog starts from five
 * built-in rules, and CompileEnabledRules compiles each enabled rule, collecting error messages
 * instead of throwing. FindMatches only works on a rule whose Cache has been compiled; it returns
 * index/length pairs, and ID-card hits must also pass a checksum. MatchResult keeps a found text
 * with its page, rule, masked form and rectangles, and MaskText makes that masked form.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;

namespace App.Redaction
{
    /// <summary>
    /// For a built-in rule, Id selects the pattern from BuiltinPattern and Pattern is ignored;
    /// other rules use Pattern.
    /// </summary>
    internal sealed class SensitiveRule
    {
        public const string IdCard = "idcard";
        public const string Mobile = "mobile";
        public const string Email = "email";
        public const string Amount = "amount";
        public const string Date = "date";
        public string Id = "";
        public string Name = "";
        public bool Builtin;
        public string Pattern = "";
        public bool Enabled = true;
        public bool HighRisk;
        /// <summary>
        /// Set once by TryCompile and reused afterwards; FindMatches returns nothing while it is
        /// null.
        /// </summary>
        internal Regex Cache;
        /// <summary>
        /// Reset on every FindMatches call, so it only describes the most recent search.
        /// </summary>
        public bool LastFindTruncated;

        /// <summary>
        /// Returns an empty string for unknown ids, which TryCompile reports as a missing pattern.
        /// </summary>
        public static string BuiltinPattern(string id)
        {
            switch (id)
            {
                case IdCard:
                    // The lookarounds stop a match inside a longer alphanumeric run, so 19 digits
                    // in a row give no hit.
                    return @"(?<![0-9A-Za-z])[0-9]{17}[0-9Xx](?![0-9A-Za-z])";
                case Mobile:
                    return @"(?<![0-9])1[3-9][0-9]{9}(?![0-9])";
                case Email:
                    return @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}";
                case Amount:
                    // Matches either a currency sign before the number or a unit word after it,
                    // with at most two decimals.
                    return @"(?:[¥￥]\s?\d[\d,]*(?:\.\d{1,2})?)|(?:\d[\d,]*(?:\.\d{1,2})?\s?(?:亿元|万元|元))";
                case Date:
                    return @"(?:19|20)\d{2}\s?[-/.年]\s?\d{1,2}\s?[-/.月]\s?\d{1,2}\s?日?";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The amount and date rules start disabled, and only the ID-card and mobile rules are
        /// high-risk.
        /// </summary>
        public static List<SensitiveRule> CreateBuiltinRules()
        {
            return new List<SensitiveRule>
            {
                new SensitiveRule(){Id=IdCard,Name="身份证号",Builtin=true,Enabled=true,HighRisk=true},
                new SensitiveRule(){Id=Mobile,Name="手机号",Builtin=true,Enabled=true,HighRisk=true},
                new SensitiveRule(){Id=Email,Name="邮箱",Builtin=true,Enabled=true,HighRisk=false},
                new SensitiveRule(){Id=Amount,Name="金额",Builtin=true,Enabled=false,HighRisk=false},
                new SensitiveRule(){Id=Date,Name="日期",Builtin=true,Enabled=false,HighRisk=false}
            };
        }

        public bool TryCompile(out string error)
        {
            error = null;
            // A compiled rule is never rebuilt, so changing Pattern afterwards has no effect while
            // Cache is set.
            if (Cache != null) return true;
            string pattern = Builtin ? BuiltinPattern(Id) : (Pattern ?? "");
            if (string.IsNullOrEmpty(pattern))
            {
                error = Builtin
                    ? TelraNia.Localizer.Tf("内置规则「{0}」没有定义正文", Id)
                    : TelraNia.Localizer.Tf("规则「{0}」没有写正则", Name);
                return false;
            }
            try
            {
                // Each match attempt is limited to 200 ms; FindMatches catches the resulting
                // timeout.
                Cache = new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
                return true;
            }
            catch (ArgumentException ex)
            {
                error = TelraNia.Localizer.Tf("规则「{0}」的正则写错了：{1}", Name, ex.Message);
                return false;
            }
        }

        public List<int[]> FindMatches(string text, out bool timedOut)
        {
            timedOut = false;
            LastFindTruncated = false;
            List<int[]> results = new List<int[]>();
            if (string.IsNullOrEmpty(text) || Cache == null) return results;
            try
            {
                Match match = Cache.Match(text);
                int count = 0;
                while (match != null && match.Success)
                {
                    // Empty matches are skipped but still advance the scan. The checksum filter
                    // applies to any rule whose Id is the ID-card id, built-in or not.
                    if (match.Length > 0 && match.Index >= 0 && match.Index + match.Length <= text.Length
                        && (Id != IdCard || IsValidIdCard(match.Value)))
                    {
                        results.Add(new[] { match.Index, match.Length });
                    }
                    // Rejected matches count too, so the scan stops after 4000 regex hits even if
                    // fewer were kept.
                    if (++count >= 4000)
                    {
                        LastFindTruncated = true;
                        break;
                    }
                    match = match.NextMatch();
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Hits found before the timeout are still returned.
                timedOut = true;
            }
            return results;
        }

        // 18 位身份证校验（省市编码不查，只验日期与校验码）
        public static bool IsValidIdCard(string value)
        {
            if (value == null || value.Length != 18) return false;
            for (int i = 0; i < 17; i++)
            {
                // Checking the digits first keeps the int.Parse calls below from throwing.
                if (value[i] < '0' || value[i] > '9') return false;
            }
            int year = int.Parse(value.Substring(6, 4), System.Globalization.CultureInfo.InvariantCulture);
            int month = int.Parse(value.Substring(10, 2), System.Globalization.CultureInfo.InvariantCulture);
            int day = int.Parse(value.Substring(12, 2), System.Globalization.CultureInfo.InvariantCulture);
            if (year < 1900 || year > 2099 || month < 1 || month > 12 || day < 1 || day > 31) return false;
            // The range check cannot reject dates like 30 February; the DateTime constructor
            // throws on them.
            try { new DateTime(year, month, day); } catch { return false; }

            int[] weights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
            string checkChars = "10X98765432";
            int sum = 0;
            for (int i = 0; i < 17; i++) sum += (value[i] - '0') * weights[i];
            // The weighted sum of the first 17 digits, taken mod 11, picks the check character;
            // for example, a remainder of 2 expects 'X'.
            char expected = checkChars[sum % 11];
            // Upper-casing lets a lowercase 'x' pass.
            return char.ToUpperInvariant(value[17]) == expected;
        }

        public static string MaskText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int length = text.Length;
            if (length <= 4) return new string('*', length);
            // Keeps up to three characters at each end: length 10 keeps 2 and gives 2 + 6 stars +
            // 2, length 5 keeps 1, and length 20 keeps 3 with 14 stars.
            int keep = Math.Max(1, Math.Min(3, length / 4));
            return text.Substring(0, keep) + new string('*', length - keep * 2) + text.Substring(length - keep);
        }
    }

    internal sealed class MatchResult
    {
        public int Page;
        public string RuleId = "";
        public string RuleName = "";
        public string Text = "";
        public string Masked = "";
        public bool HighRisk;
        public bool FromOcr;

        public readonly List<Rect> Rects = new List<Rect>();

        public string FormatPosition()
        {
            // Only the first rectangle is reported, formatted like "(12.3, 45)" with invariant
            // culture.
            if (Rects.Count == 0) return "";
            Rect r = Rects[0];
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#})", r.X, r.Y);
        }
    }

    internal sealed class RuleCatalog
    {
        public readonly List<SensitiveRule> Rules = new List<SensitiveRule>();
        public bool Backup = true;

        public static RuleCatalog CreateDefault()
        {
            RuleCatalog catalog = new RuleCatalog();
            catalog.Rules.AddRange(SensitiveRule.CreateBuiltinRules());
            return catalog;
        }

        public SensitiveRule FindRule(string id)
        {
            foreach (SensitiveRule rule in Rules)
            {
                // Compares ids by ordinal equality and returns the first hit, so a duplicate id
                // shadows later rules.
                if (rule != null && rule.Id == id) return rule;
            }
            return null;
        }

        public List<SensitiveRule> CompileEnabledRules(out List<string> errors)
        {
            errors = new List<string>();
            List<SensitiveRule> compiled = new List<SensitiveRule>();
            foreach (SensitiveRule rule in Rules)
            {
                // Returns rules in catalog order; rules that fail to compile are left out, and
                // their messages go to errors.
                if (rule == null || !rule.Enabled) continue;
                if (!rule.TryCompile(out string error)) { errors.Add(error); continue; }
                compiled.Add(rule);
            }
            return compiled;
        }
    }
}
