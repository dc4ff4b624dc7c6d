using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using App.Redaction;
using PdfTools;

namespace TelraNia
{
    /// <summary>
    /// One keyword of the batch highlight: plain text (matched literally) or a regular expression.
    /// </summary>
    internal sealed class SearchPattern
    {
        public string Text = "";
        public bool IsRegex;
        public bool MatchCase;
        private Regex _regex;

        /// <summary>
        /// Builds the matcher once. Matching that runs past 200 ms throws
        /// RegexMatchTimeoutException, which PageSearcher reports as TimedOut.
        /// </summary>
        public bool TryCompile(out string error)
        {
            error = null;
            if (_regex != null) return true;
            if (string.IsNullOrEmpty(Text)) { error = Localizer.T("关键词是空的"); return false; }
            RegexOptions options = RegexOptions.CultureInvariant | (MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            try
            {
                _regex = new Regex(IsRegex ? Text : Regex.Escape(Text), options, TimeSpan.FromMilliseconds(200));
                return true;
            }
            catch (ArgumentException ex)
            {
                error = Localizer.Tf("「{0}」的正则写错了：{1}", Text, ex.Message);
                return false;
            }
        }

        internal Regex Matcher { get { string e; return TryCompile(out e) ? _regex : null; } }
    }

    /// <summary>One hit: its glyph boxes joined per line, in PDF points.</summary>
    internal sealed class PageMatch
    {
        public readonly List<Rect> LineRects = new List<Rect>();
    }

    /// <summary>The hits of one page. TimedOut also marks a page cut at the per-page cap.</summary>
    internal sealed class PageMatches
    {
        public const int MaxHits = 4000;
        public int PageIndex0;
        public bool HasTextLayer = true;
        public bool TimedOut;
        public readonly List<PageMatch> Hits = new List<PageMatch>();
    }

    /// <summary>Finds keyword hits in the pdfium text layer of one page.</summary>
    internal static class PageSearcher
    {
        public static PageMatches Search(IntPtr doc, int pageIndex, List<SearchPattern> patterns)
        {
            PageMatches result = new PageMatches { PageIndex0 = pageIndex };
            if (doc == IntPtr.Zero) throw new InvalidOperationException("no document");
            IntPtr page = IntPtr.Zero, text = IntPtr.Zero;
            try
            {
                page = PdfNativeApi.FPDF_LoadPage(doc, pageIndex);
                if (page == IntPtr.Zero) throw new InvalidOperationException("page " + (pageIndex + 1) + " cannot be loaded");
                text = PdfNativeApi.FPDFText_LoadPage(page);
                int count = text == IntPtr.Zero ? 0 : PdfNativeApi.FPDFText_CountChars(text);
                char[] chars = count > 0 ? PdfTextPage.ReadChars(text, count) : null;
                if (chars == null || chars.Length == 0) { result.HasTextLayer = false; return result; }
                string content = new string(chars);
                if (patterns == null) return result;
                foreach (SearchPattern pattern in patterns)
                {
                    Regex regex = pattern?.Matcher;
                    if (regex == null) continue;
                    try
                    {
                        for (Match m = regex.Match(content); m.Success; m = m.NextMatch())
                        {
                            if (m.Length == 0) continue;
                            if (result.Hits.Count >= PageMatches.MaxHits) { result.TimedOut = true; return result; }
                            PageMatch hit = new PageMatch();
                            hit.LineRects.AddRange(MatchFinder.GetCharRects(text, m.Index, m.Length));
                            if (hit.LineRects.Count > 0) result.Hits.Add(hit);
                        }
                    }
                    catch (RegexMatchTimeoutException) { result.TimedOut = true; }
                }
                return result;
            }
            finally
            {
                if (text != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(text);
                if (page != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(page);
            }
        }
    }
}
