/*
 * Finds sensitive-text matches on PDF pages, either from a page's native text layer or from OCR
 * word boxes, and re-checks reviewed candidates against a fresh scan. Both scanners join the page
 * text into one string, run each SensitiveRule over it, and map each match's start and length back
 * to boxes that are merged line by line into rectangles. VerifyCandidatesOnPages groups stored
 * candidates by page and reruns FindPageMatches with only the rules those candidates name. It then
 * requires each text-layer candidate to reappear with the same rule id, the same masked text and
 * rectangles within 0.5 units.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using TelraNia;
using PdfTools;

namespace App.Redaction
{
    /// 按规则在文字层或 OCR 结果里找命中，并回验复核过的候选。
    internal static class MatchFinder
    {
        /// 扫描一页的文字层；每个字的包围盒用 FPDFText_GetCharBox 取。
        public static List<MatchResult> FindPageMatches(IntPtr aa, int ab, List<SensitiveRule> ac, out string ad, out bool ae)
        {
            // ae becomes true only when the page opens but has no usable text layer; load failures
            // and exceptions leave it false.
            ad = null; ae = false;
            List<MatchResult> af = new List<MatchResult>();
            // Page numbers are zero-based here, but every message shows ab + 1.
            if (aa == IntPtr.Zero) { ad = "没有打开文档"; return af; }
            if (ac == null || ac.Count == 0) { return af; }
            IntPtr ag = IntPtr.Zero, ah = IntPtr.Zero;
            try
            {
                ag = PdfNativeApi.FPDF_LoadPage(aa, ab);
                if (ag == IntPtr.Zero) { ad = "第 " + (ab + 1).ToString() + " 页打不开"; return af; }
                // The three no-text-layer exits below all set ae and return an empty list.
                ah = PdfNativeApi.FPDFText_LoadPage(ag);
                if (ah == IntPtr.Zero) { ad = "第 " + (ab + 1).ToString() + " 页没有文字层"; ae = true; return af; }
                int ai = PdfNativeApi.FPDFText_CountChars(ah);
                if (ai <= 0) { ad = "第 " + (ab + 1).ToString() + " 页没有文字层"; ae = true; return af; }
                char[] aj = PdfTextPage.ReadChars(ah, ai);
                if (aj == null || aj.Length == 0) { ad = "第 " + (ab + 1).ToString() + " 页没有文字层"; ae = true; return af; }
                // Offsets from FindMatches are used directly as native character indices, so this
                // string must hold exactly one entry per native character.
                string ak = new string(aj);
                foreach (SensitiveRule al in ac)
                {
                    bool am;
                    List<int[]> an = al.FindMatches(ak, out am);
                    // Notes from several rules are chained with "；" into one message, and the
                    // matches found so far are still kept.
                    if (am) { string ao = "规则「" + al.Name + "」在这一页超时"; ad = string.IsNullOrEmpty(ad) ? ao : (ad + "；" + ao); }
                    if (al.LastFindTruncated) { string ap = "规则「" + al.Name + "」在这页的命中超过单规则上限，只收了前 4000 处"; ad = string.IsNullOrEmpty(ad) ? ap : (ad + "；" + ap); }
                    foreach (int[] aq in an)
                    {
                        int ar = aq[0], @as = aq[1];
                        List<Rect> at = GetCharRects(ah, ar, @as);
                        // A match with no usable character boxes yields no result at all.
                        if (at.Count == 0) { continue; }
                        af.Add(new MatchResult { Page = ab, RuleId = al.Id, RuleName = al.Name, Text = ak.Substring(ar, @as), Masked = SensitiveRule.MaskText(ak.Substring(ar, @as)), HighRisk = al.HighRisk, FromOcr = false });
                        af[af.Count - 1].Rects.AddRange(at);
                    }
                    // The cap is checked only after a whole rule has run, so the page total can
                    // pass 4000 by up to one rule's matches.
                    if (af.Count >= 4000)
                    {
                        string au = "第 " + (ab + 1).ToString() + " 页的命中超过单页上限，只收了前 4000 处（这一页其余规则也没再跑）";
                        ad = string.IsNullOrEmpty(ad) ? au : (ad + "；" + au);
                        break;
                    }
                }
            }
            catch (Exception e) { ad = e.Message; }
            finally
            {
                // The text page is closed before the page it was loaded from; the finally block
                // also runs after the early returns.
                if (ah != IntPtr.Zero) { PdfNativeApi.FPDFText_ClosePage(ah); }
                if (ag != IntPtr.Zero) { PdfNativeApi.FPDF_ClosePage(ag); }
            }
            return af;
        }
        /// OCR 页扫描；矩形由 ac 转到显示画布。
        /// ad 收集超时与截断的提示，供调用方报进详情「异常」，用户才看得出这一页只扫了一部分。
        public static List<MatchResult> FindOcrMatches(OcrPageShot aa, List<SensitiveRule> ab, Func<Rect, Rect> ac, List<string> ad = null)
        {
            List<MatchResult> ae = new List<MatchResult>();
            // A missing shot, missing OCR text or an empty rule list gives an empty list and adds
            // no note.
            if (aa == null || aa.Text == null || ab == null || ab.Count == 0) { return ae; }
            List<OcrWord> af = aa.Text.Words;
            StringBuilder ag = new StringBuilder();
            List<int[]> ah = new List<int[]>();
            // Words are joined with single spaces while their positions are recorded: words "ab"
            // and "cde" give "ab cde" with entries {0,2,0} and {3,3,1}.
            for (int aj = 0; aj < af.Count; aj++)
            {
                OcrWord ak = af[aj];
                if (ak == null || string.IsNullOrEmpty(ak.Text)) { continue; }
                if (ag.Length > 0) { ag.Append(' '); }
                // Each entry is {offset in joined text, length, index into af}; null and empty
                // words get no entry.
                ah.Add(new[] { ag.Length, ak.Text.Length, aj });
                ag.Append(ak.Text);
            }
            if (ag.Length == 0) { return ae; }
            string ai = ag.ToString();
            foreach (SensitiveRule al in ab)
            {
                bool am;
                List<int[]> an = al.FindMatches(ai, out am);
                if (am && ad != null) { ad.Add("第 " + (aa.Page + 1).ToString() + " 页 OCR 规则「" + al.Name + "」超时，只找到前一部分命中"); }
                foreach (int[] ao in an)
                {
                    int ap = ao[0], aq = ao[1];
                    List<Rect> ar = new List<Rect>();
                    Rect @as = Rect.Empty;
                    double? at = null;
                    foreach (int[] au in ah)
                    {
                        int av = au[0];
                        // Keeps any word that overlaps the match: a match at 1 with length 3 ("b
                        // c") keeps both words above, since neither ends at or before 1 nor starts
                        // at or after 4.
                        if (au[0] + au[1] <= ap || av >= ap + aq) { continue; }
                        Rect aw = OcrPageRunner.PxToCanvas(af[au[2]].Box, aa.PtsPerPx);
                        // Boxes of 0.1 or less in either dimension are ignored.
                        if (aw.Width <= 0.1 || aw.Height <= 0.1) { continue; }
                        // 同一行的词矩形求并；竖直中心偏离当前行超过 max(1.5, 半个词高) 就另起一个矩形。
                        double bb = (aw.Top + aw.Bottom) * 0.5;
                        // The running centre is the average of the old centre and the new word's
                        // centre, so centres 10 and 12 with word height 6 merge (2 ≤ 3) and leave
                        // 11.
                        if (@as.IsEmpty) { @as = aw; at = bb; }
                        else if (Math.Abs(bb - at.Value) <= Math.Max(1.5, aw.Height * 0.5)) { @as = Rect.Union(@as, aw); at = (at.Value + bb) * 0.5; }
                        else { ar.Add(@as); @as = aw; at = bb; }
                    }
                    // The rectangle still being built is flushed after the loop.
                    if (!@as.IsEmpty) { ar.Add(@as); }
                    if (ar.Count == 0) { continue; }
                    MatchResult cc = new MatchResult { Page = aa.Page, RuleId = al.Id, RuleName = al.Name, Text = ai.Substring(ap, aq), Masked = SensitiveRule.MaskText(ai.Substring(ap, aq)), HighRisk = al.HighRisk, FromOcr = true };
                    foreach (Rect bd in ar)
                    {
                        // Without a converter no rectangle survives, so the match is dropped.
                        if (ac == null) { continue; }
                        Rect be = ac(bd);
                        if (be.IsEmpty || be.Width <= 0.5 || be.Height <= 0.5) { continue; }
                        // Each kept rectangle grows by 0.5 on every side, so it is 1.0 wider and
                        // higher than the converted box.
                        cc.Rects.Add(new Rect(be.X - 0.5, be.Y - 0.5, be.Width + 1.0, be.Height + 1.0));
                    }
                    if (cc.Rects.Count > 0) { ae.Add(cc); }
                    if (ae.Count >= 4000)
                    {
                        // With no note list the cap is applied without any message.
                        if (ad == null) { break; }
                        ad.Add("第 " + (aa.Page + 1).ToString() + " 页 OCR 命中超过单页上限，只收了前 4000 处");
                        break;
                    }
                }
            }
            return ae;
        }
        /// 把字符矩形按行连成一串
        /// 同一行的矩形求并；换了行就拆开
        public static List<Rect> GetCharRects(IntPtr aa, int ab, int ac)
        {
            List<Rect> ad = new List<Rect>();
            // ab is the first character index and ac the count; a count of zero or less gives an
            // empty list.
            if (aa == IntPtr.Zero || ac <= 0) { return ad; }
            Rect ae = Rect.Empty;
            double af = 0;
            for (int ag = ab; ag < ab + ac; ag++)
            {
                // Characters whose box cannot be read or has no width or height are skipped, which
                // removes them from the merge.
                if (!PdfNativeApi.FPDFText_GetCharBox(aa, (uint)ag, out double ah, out double ai, out double aj, out double ak)) { continue; }
                if (ai - ah <= 0 || ak - aj <= 0) { continue; }
                // The box is left, right, bottom, top in page units, so the Rect's Y is the bottom
                // edge.
                Rect al = new Rect(ah, aj, ai - ah, ak - aj);
                double am = (aj + ak) * 0.5;
                if (ae.IsEmpty) { ae = al; af = am; continue; }
                // A new line starts when the centre moves more than max(1.5, half this character's
                // height): with height 10 the limit is 5.
                if (Math.Abs(am - af) > Math.Max(1.5, al.Height * 0.5))
                {
                    ad.Add(ae); ae = al; af = am; continue;
                }
                ae = Rect.Union(ae, al);
                // The line centre moves halfway toward each merged character rather than becoming
                // a true mean.
                af = (af + am) * 0.5;
            }
            if (!ae.IsEmpty) { ad.Add(ae); }
            return ad;
        }
        /// 按候选记录重新扫描，核对复核过的候选没有被改动
        public static bool VerifyCandidates(TelraNia.PdfElementManager aa, RedactionRecord ab, IList<SensitiveRule> ac, out string ad)
        {
            // A null record passes a null list and fails with the "no candidates" message.
            return VerifyCandidatesOnPages(aa, ab != null ? ab.Candidates : null, ac, out ad);
        }
        public static bool VerifyCandidatesOnPages(TelraNia.PdfElementManager aa, IList<MatchResult> ab, IList<SensitiveRule> ac, out string ad)
        {
            ad = null;
            if (aa == null || ab == null || ab.Count == 0) { ad = "没有可回验的候选"; return false; }
            if (ac == null || ac.Count == 0) { ad = "执行时没有规则定义，无法回验候选"; return false; }
            int ae = aa.GetPageCount();
            if (ae <= 0) { ad = "这份 PDF 一页都没有"; return false; }
            // 规则 id → 规则
            Dictionary<string, SensitiveRule> af = new Dictionary<string, SensitiveRule>();
            foreach (SensitiveRule ai in ac)
            {
                // If two rules share an id, the later one wins.
                if (ai != null) { af[ai.Id] = ai; }
            }
            // 按页分组
            Dictionary<int, List<MatchResult>> ag = new Dictionary<int, List<MatchResult>>();
            foreach (MatchResult ak in ab)
            {
                // Candidates without rectangles are left out of verification entirely.
                if (ak == null || ak.Rects.Count == 0) { continue; }
                List<MatchResult> al;
                if (!ag.TryGetValue(ak.Page, out al)) { al = new List<MatchResult>(); ag[ak.Page] = al; }
                al.Add(ak);
            }
            foreach (KeyValuePair<int, List<MatchResult>> am in ag)
            {
                int an = am.Key;
                // Any page outside the document fails the whole check instead of being skipped.
                if (an < 0 || an >= ae) { ad = "复核记录里的第 " + (an + 1).ToString() + " 页超出了这份文档的 " + ae.ToString() + " 页"; return false; }
                // 只回验文字层命中
                List<MatchResult> ao = new List<MatchResult>();
                foreach (MatchResult aq in am.Value)
                {
                    // OCR candidates are not rescanned, so they always pass.
                    if (!aq.FromOcr) { ao.Add(aq); }
                }
                if (ao.Count == 0) { continue; }
                List<SensitiveRule> ap = new List<SensitiveRule>();
                foreach (MatchResult ar in ao)
                {
                    SensitiveRule @as;
                    // A null RuleId is looked up as "", so it fails here unless a rule has an
                    // empty id.
                    if (!af.TryGetValue(ar.RuleId ?? "", out @as)) { ad = "第 " + (an + 1).ToString() + " 页有一条候选用了规则「" + ar.RuleId + "」，执行时没有这条规则，无法回验"; return false; }
                    if (!ap.Contains(@as)) { ap.Add(@as); }
                }
                bool at;
                // The rescan runs only the rules these candidates used, each one once.
                List<MatchResult> au = FindPageMatches(aa.DocHandle, an, ap, out string av, out at);
                // A scan note with some results, such as a timeout, does not fail the check on its
                // own.
                if (au.Count == 0 && !string.IsNullOrEmpty(av)) { ad = "第 " + (an + 1).ToString() + " 页回验扫描失败：" + av; return false; }
                foreach (MatchResult aw in ao)
                {
                    bool ax = false;
                    foreach (MatchResult ay in au)
                    {
                        if (!string.Equals(ay.RuleId, aw.RuleId, StringComparison.Ordinal)) { continue; }
                        if (!string.Equals(ay.Masked ?? "", aw.Masked ?? "", StringComparison.Ordinal)) { continue; }
                        // A fresh match counts only if rule id, masked text and rectangles all
                        // agree.
                        if (!RectsMatch(ay.Rects, aw.Rects)) { continue; }
                        ax = true; break;
                    }
                    // The first candidate without a counterpart ends the whole verification.
                    if (!ax) { ad = "第 " + (an + 1).ToString() + " 页有一处候选（规则「" + AuditRecord.RuleLabel(aw.RuleId) + "」，掩码 " + aw.Masked + "）在重新扫描里对不上：页号/矩形/原文与复核时不一致，复核记录可能被改动，已中止"; return false; }
                }
            }
            return true;
        }
        private static bool RectsMatch(IList<Rect> aa, IList<Rect> ab)
        {
            // Lists must be non-empty, equal in length and in the same order.
            if (aa == null || ab == null || aa.Count != ab.Count || aa.Count == 0) { return false; }
            for (int ac = 0; ac < aa.Count; ac++)
            {
                // Each coordinate may differ by at most 0.5, so X values of 10.0 and 10.4 match
                // but 10.0 and 10.6 do not.
                if (Math.Abs(aa[ac].X - ab[ac].X) > 0.5) { return false; }
                if (Math.Abs(aa[ac].Y - ab[ac].Y) > 0.5) { return false; }
                if (Math.Abs(aa[ac].Width - ab[ac].Width) > 0.5) { return false; }
                if (Math.Abs(aa[ac].Height - ab[ac].Height) > 0.5) { return false; }
            }
            return true;
        }
    }
}
