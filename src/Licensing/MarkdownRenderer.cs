/*
 * Lays out Markdown text into a positioned page model and paints that model onto a WPF drawing
 * context or into a PDF page. LayoutCore cleans up the source (byte-order mark, loose chat
 * headings, TeX math delimiters) and parses it with a Markdig pipeline. It then walks the blocks
 * with one LayoutContext, whose CursorY grows as each block appends lines, strokes, colour bands,
 * heading and table records to the PageLayout. Inline content becomes InlineTokens that are glued
 * around punctuation and wrapped greedily against MaxW, with widths from MeasureText's per-thread
 * and process-wide caches. Formulas become cached frozen geometries and images are read only from
 * local files. DrawLayoutClipped and RenderToPdfClipped read only the finished layout, painting
 * bands first, then strokes, then text runs inside a vertical window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using PdfSharp.Drawing;
using WpfMath.Parsers;
using WpfMath.Rendering;

namespace Licensing
{
    /// <summary>
    /// Markdown layout shared by on-screen drawing and PDF export: blocks and inlines are laid out once into the
    /// positioned runs, strokes and bands of a <see cref="PageLayout"/>, which both paint paths walk.
    /// 
    /// Grammar (Markdig pipe tables, YAML front matter, mathematics, task lists, strikethrough): ATX + Setext
    /// headings, paragraphs, ordered/unordered/nested lists, task lists, nested blockquotes, fenced and indented
    /// code (monospace on a background band, with keyword/string/number/comment tinting), tables (column sizing,
    /// wrapping, alignment, borders), thematic breaks, strong / emphasis / strikethrough / inline code, links,
    /// autolinks, HTML (reduced to text), inline and block math (rendered as geometry).
    /// </summary>
    internal static class MarkdownRenderer
    {
        /// <summary>Shared monospace family for inline code and code blocks.</summary>
        public const string CodeFamily = "Consolas";
        /// <summary>Code glyph size ratio relative to ordinary body text.</summary>
        public const double CodeSizeRatio = 0.92;
        /// <summary>Layout width as a multiple of the text height used for new layouts.</summary>
        public const double AutoWidthFactor = 26.0;

        /// <summary>Image height cap so very tall images cannot explode pages.</summary>
        public const double MaxImageHeight = 560.0;
        /// <summary>
        /// Files larger than 20 MiB (20 × 1024 × 1024 bytes) are refused by CreateImageToken before
        /// any bytes are read, so a single image cannot pull an arbitrarily large file into memory.
        /// </summary>
        private const long MaxImageFileBytes = 20L * 1024 * 1024;
        /// <summary>
        /// Recursion cap shared by the inline walkers. At this depth CollectInlineIterative
        /// flattens the rest to plain text, the recursive InlineToPlain hands over to its
        /// stack-based overload, and the task-list probes give up and report no task.
        /// </summary>
        private const int MaxInlineDepth = 256;

        // Process-wide LRU memo of measured text widths, keyed on (family, size, weight, style, text).
        private static readonly Dictionary<string, LinkedListNode<KeyValuePair<string, double>>> _measureCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Recency order for _measureCache. MeasureText adds new entries at the front and
        /// TouchCache moves hits there, so the last node is the one removed once the dictionary
        /// passes 32768 entries.
        /// </summary>
        private static readonly LinkedList<KeyValuePair<string, double>> _measureLru = new();
        /// <summary>
        /// Guards _measureCache and _measureLru together. The dictionary and the list must change
        /// under the same lock, or a node could be removed from one and stay in the other.
        /// </summary>
        private static readonly object _measureLock = new();
        // XFont construction is slow; fonts are reused by (family, size, style).
        private static readonly Dictionary<(string, double, XFontStyleEx), XFont> _pdfFontCache = new();
        /// <summary>
        /// Held only around dictionary reads and writes. XFont construction runs outside it, so two
        /// threads can each build a font for the same key, and the later store wins.
        /// </summary>
        private static readonly object _pdfFontLock = new();
        /// <summary>
        /// Per-thread measurement bucket for one (family, size, bold, italic) style. Widths
        /// memoises single characters. Words memoises longer strings and is null until the first
        /// word is cached, or again after a purge.
        /// </summary>
        private sealed class MeasureStyle
        {
            public string Family = "";
            public double Size;
            public bool Bold;
            public bool Italic;
            /// <summary>
            /// Created lazily by CacheMeasureWord and reset to null by PurgeWordDicts. Its entries
            /// count toward the thread's _wordCount.
            /// </summary>
            public Dictionary<string, double> Words;
            public readonly Dictionary<char, double> Widths = new(64);
        }
        /// <summary>
        /// This thread's fixed array of CharStyleSlots buckets. It is null until CharStyle first
        /// allocates it, and only the first _charStyleCount slots hold buckets.
        /// </summary>
        [ThreadStatic] private static MeasureStyle[] _charStyles;
        /// <summary>
        /// Number of filled slots. It grows to CharStyleSlots and stays there, because later
        /// replacements reuse existing indexes.
        /// </summary>
        [ThreadStatic] private static int _charStyleCount;
        /// <summary>
        /// Round-robin index of the next bucket to replace once every slot is filled. It advances
        /// by one, modulo CharStyleSlots, per replacement.
        /// </summary>
        [ThreadStatic] private static int _charStyleNext;
        /// <summary>
        /// Total words cached across all of this thread's buckets. CacheMeasureWord purges every
        /// word dictionary once the total reaches WordCacheMaxTotal.
        /// </summary>
        [ThreadStatic] private static int _wordCount;
        private const int CharStyleSlots = 32;
        /// <summary>
        /// When one style's Widths reaches this many characters, CacheMeasureChar clears it before
        /// storing the next one; entries are not evicted one by one.
        /// </summary>
        private const int CharStyleMaxChars = 16384;
        private const int WordCacheMaxTotal = 32768;
        // Per-thread resolved PDF font and draw text for a run.
        [ThreadStatic] private static Dictionary<(string, string, string, bool, double, bool, bool), PdfRunFont> _pdfRunCache;
        /// <summary>
        /// Once the per-thread run-font cache reaches this size, RenderToPdfClipped clears it
        /// completely and refills it from scratch.
        /// </summary>
        private const int PdfRunCacheMax = 32768;
        /// <summary>
        /// Upper bound on MathCache entries. Beyond it the oldest inserted keys are removed in
        /// insertion order, whether or not they were used recently.
        /// </summary>
        private const int MathCacheCap = 512;

        /// <summary>
        /// Moves a cache hit to the front of the recency list. A null node, or one already first,
        /// is left alone so no needless remove and re-add happens.
        /// </summary>
        private static void TouchCache(LinkedList<KeyValuePair<string, double>> lru, LinkedListNode<KeyValuePair<string, double>> node)
        {
            if (node == null || lru.First == node)
            {
                return;
            }
            lru.Remove(node);
            lru.AddFirst(node);
        }

        /// <summary>
        /// Size is compared exactly, so 12 and 12.0000001 fall into different buckets. The family
        /// check tries reference equality first, because callers usually pass the same string
        /// instance, then falls back to an ordinal compare.
        /// </summary>
        private static bool SameStyle(MeasureStyle e, string family, double size, bool bold, bool italic)
        {
            return e.Size.Equals(size) && e.Bold == bold && e.Italic == italic &&
                   (ReferenceEquals(e.Family, family) || string.Equals(e.Family, family, StringComparison.Ordinal));
        }
        /// <summary>
        /// Returns this thread's bucket for the style, creating it when missing. The array is
        /// allocated on first use and free slots fill in order. Once all 32 are taken, the slot at
        /// _charStyleNext is replaced round-robin.
        /// </summary>
        private static MeasureStyle CharStyle(string family, double size, bool bold, bool italic)
        {
            MeasureStyle[] arr = _charStyles;
            int n = _charStyleCount;
            for (int i = 0; i < n; i++)
            {
                if (SameStyle(arr[i], family, size, bold, italic))
                {
                    return arr[i];
                }
            }
            int idx;
            if (arr == null)
            {
                _charStyles = arr = new MeasureStyle[CharStyleSlots];
                n = 0;
                idx = 0;
            }
            else if (n < CharStyleSlots)
            {
                idx = n;
            }
            else
            {
                idx = _charStyleNext;
                _charStyleNext = (idx + 1) % CharStyleSlots;
            }
            MeasureStyle old = arr[idx];
            // The replaced bucket's words are subtracted from the running total. Without this they
            // would keep counting toward WordCacheMaxTotal and trigger purges early.
            if (old != null && old.Words != null) _wordCount -= old.Words.Count;
            var e = new MeasureStyle { Family = family, Size = size, Bold = bold, Italic = italic };
            arr[idx] = e;
            // Math.Max keeps the count at 32 once the array is full, since a replacement writes to
            // an index below it.
            _charStyleCount = Math.Max(_charStyleCount, idx + 1);
            return e;
        }
        /// <summary>
        /// Finds the bucket for the style and looks up the character there. A matching bucket
        /// without that character reports a miss at once: CharStyle searches before creating, so
        /// one thread never holds two buckets for the same style.
        /// </summary>
        private static bool TryMeasureChar(char c, string family, double size, bool bold, bool italic, out double width)
        {
            // On a thread that has cached nothing yet, arr is null but the count is 0, so the loop
            // never touches it.
            MeasureStyle[] arr = _charStyles;
            int n = _charStyleCount;
            for (int i = 0; i < n; i++)
            {
                var e = arr[i];
                if (SameStyle(e, family, size, bold, italic))
                {
                    return e.Widths.TryGetValue(c, out width);
                }
            }
            width = 0;
            return false;
        }
        /// <summary>
        /// Stores a character width in the style's bucket, creating the bucket (and possibly
        /// replacing another) through CharStyle.
        /// </summary>
        private static void CacheMeasureChar(char c, string family, double size, bool bold, bool italic, double width)
        {
            var char_style = CharStyle(family, size, bold, italic);
            // A full Widths dictionary is emptied and refilled rather than trimmed; the one
            // character being stored survives the clear.
            if (char_style.Widths.Count >= CharStyleMaxChars)
            {
                char_style.Widths.Clear();
            }
            char_style.Widths[c] = width;
        }
        /// <summary>
        /// Multi-character counterpart of TryMeasureChar. A style bucket whose Words is null, for
        /// example right after a purge, reports a miss.
        /// </summary>
        private static bool TryMeasureWord(string key, string family, double size, bool bold, bool italic, out double width)
        {
            MeasureStyle[] arr = _charStyles;
            int n = _charStyleCount;
            for (int i = 0; i < n; i++)
            {
                var e = arr[i];
                if (SameStyle(e, family, size, bold, italic))
                {
                    var d = e.Words;
                    if (d != null)
                    {
                        return d.TryGetValue(key, out width);
                    }
                    width = 0;
                    return false;
                }
            }
            width = 0;
            return false;
        }
        /// <summary>
        /// Stores a word width for the style. The purge runs before the insert, so the new word
        /// starts a fresh dictionary.
        /// </summary>
        private static void CacheMeasureWord(string key, string family, double size, bool bold, bool italic, double width)
        {
            var char_style = CharStyle(family, size, bold, italic);
            if (_wordCount >= WordCacheMaxTotal)
            {
                PurgeWordDicts();
            }
            var d = char_style.Words ?? (char_style.Words = new Dictionary<string, double>(StringComparer.Ordinal));
            // _wordCount grows only for a key not already present; overwriting an existing word
            // leaves the total unchanged.
            if (!d.ContainsKey(key))
            {
                _wordCount++;
            }
            d[key] = width;
        }
        /// <summary>
        /// Drops every word dictionary on this thread but keeps the style buckets and their
        /// character widths.
        /// </summary>
        private static void PurgeWordDicts()
        {
            MeasureStyle[] arr = _charStyles;
            int n = _charStyleCount;
            for (int i = 0; i < n; i++) arr[i].Words = null;
            _wordCount = 0;
        }

        /// <summary>
        /// Returns a cached XFont for (family, size, style), building one on a miss. Sizes are
        /// compared exactly, so the PDF path's scaled pixel sizes each get their own entry.
        /// </summary>
        private static XFont PdfFont(string family, double size, XFontStyleEx styleEx)
        {
            var key = (family, size, styleEx);
            lock (_pdfFontLock)
            {
                if (_pdfFontCache.TryGetValue(key, out var existing))
                    return existing;
            }
            // Built outside the lock because XFont construction is slow. A concurrent miss for the
            // same key may build a duplicate, which simply overwrites the first.
            var font = new XFont(family, size, styleEx);
            lock (_pdfFontLock)
            {
                if (_pdfFontCache.Count >= 1024) _pdfFontCache.Clear(); // families × sizes stay small; cheap cap.
                _pdfFontCache[key] = font;
            }
            return font;
        }

        /// <summary>
        /// Built once and reused for every parse. Its extensions decide which node types
        /// RenderBlocks and CollectInline can receive, such as Table, YamlFrontMatterBlock,
        /// MathBlock, MathInline, TaskList and strikethrough emphasis.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline =
            new MarkdownPipelineBuilder()
                .UsePipeTables()
                .UseYamlFrontMatter()
                .UseMathematics()
                .UseTaskLists()
                .UseEmphasisExtras(Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Strikethrough)
                .Build();

        /// <summary>
        /// Plain document layout. It passes no image directory, so every image becomes placeholder
        /// text, and it has no cancellation and no height limit.
        /// </summary>
        public static PageLayout LayoutMarkdown(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth)
        {
            return LayoutMarkdownWithBaseDir(markdown, baseSize, fontFamily, bold, maxWidth, null);
        }

        /// <summary>
        /// Like LayoutMarkdown, but relative image paths resolve against imageBaseDir; a null or
        /// empty directory disables image loading.
        /// </summary>
        public static PageLayout LayoutMarkdownWithBaseDir(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth, string imageBaseDir)
        {
            return LayoutCore(markdown, baseSize, fontFamily, bold, maxWidth, false, imageBaseDir, CancellationToken.None, null, 0);
        }

        /// <summary>
        /// Checks the token between blocks and inside inline loops, throwing
        /// OperationCanceledException when cancelled. progress receives whole percentages of the
        /// source consumed, each reported once and only when higher than the last.
        /// </summary>
        public static PageLayout LayoutMarkdownCancellable(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth, string imageBaseDir, CancellationToken cancel, Action<int> progress)
        {
            return LayoutCore(markdown, baseSize, fontFamily, bold, maxWidth, false, imageBaseDir, cancel, progress, 0);
        }

        /// <summary>
        /// Stops adding top-level blocks once the cursor reaches stopAtHeight. The block that
        /// crosses the limit is still laid out in full, so the result can be taller than the limit.
        /// </summary>
        public static PageLayout LayoutMarkdownWithStopHeight(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth, string imageBaseDir, double stopAtHeight)
        {
            return LayoutCore(markdown, baseSize, fontFamily, bold, maxWidth, false, imageBaseDir, CancellationToken.None, null, stopAtHeight);
        }

        /// <summary>Chat layout: newlines inside a paragraph break the visual line without a blank gap.</summary>
        public static PageLayout LayoutChatMarkdown(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth)
        {
            // In chat mode, soft line breaks inside a paragraph become hard breaks, and loose
            // headings such as ###Title are fixed before parsing. No image directory is passed.
            return LayoutCore(markdown, baseSize, fontFamily, bold, maxWidth, true, null, CancellationToken.None, null, 0);
        }

        /// <summary>
        /// Shared entry for every public layout call. It normalises the text, parses it, and lays
        /// out the block tree into a fresh PageLayout through one LayoutContext.
        /// </summary>
        private static PageLayout LayoutCore(string markdown, double baseSize, string fontFamily, bool bold, double maxWidth, bool softBreakAsHard, string imageBaseDir, CancellationToken cancel, Action<int> progress, double stopAtHeight = 0)
        {
            var doc = new PageLayout();
            // !(baseSize > 0) also rejects NaN. The empty layout keeps a positive height (the base
            // size, or 1), so callers never see a zero-height document.
            if (string.IsNullOrEmpty(markdown) || !(baseSize > 0))
            {
                doc.Height = baseSize > 0 ? baseSize : 1;
                return doc;
            }

            // A leading byte-order mark would otherwise be parsed as text in front of the first
            // block, which would hide a heading or list marker on the first line.
            markdown = markdown.TrimStart('\uFEFF');
            if (softBreakAsHard)
            {
                // Only chat layouts get the loose-heading fix; document layouts keep CommonMark's
                // rule that '#' must be followed by a space.
                markdown = NormalizeLooseAtxHeadings(markdown);
            }
            // Runs before parsing, so TeX-style \( \) and \[ \] reach Markdig already written as $
            // and $$ math.
            markdown = NormalizeMathDelimiters(markdown);

            MarkdownDocument document;
            try
            {
                // If the full pipeline throws, the catch below parses again with the default
                // pipeline and carriage returns removed. Tables, math, task lists and front matter
                // are then not recognised.
                document = Markdown.Parse(markdown, Pipeline);
            }
            catch
            {
                // A pathological input must never break rendering: fall back to a plain pipeline.
                document = Markdown.Parse(markdown.Replace("\r", ""), new MarkdownPipelineBuilder().Build());
            }

            // MaxW is floored at 80 so a tiny or negative width still leaves room to wrap. An
            // empty image directory is stored as null, which CreateImageToken treats as "load
            // nothing".
            var ctx = new LayoutContext
            {
                Output = doc,
                Base = baseSize,
                Family = string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily,
                Bold = bold,
                MaxW = Math.Max(80, maxWidth),
                SoftBreakAsHard = softBreakAsHard,
                ImageBaseDir = string.IsNullOrEmpty(imageBaseDir) ? null : imageBaseDir,
                Cancel = cancel,
                Progress = progress,
                SourceLen = markdown.Length,
                StopAtHeight = stopAtHeight,
            };
            // Top-level content starts at x = 0 with ordinary text ink. Nested blocks get larger
            // left offsets and, inside quotes, muted ink.
            RenderBlocks(ctx, document, 0, Ink.Text);

            // Width is the rightmost painted run or table edge, not MaxW, so a short document can
            // be narrower than the layout width.
            doc.Width = Math.Max(0, ctx.MaxRight);
            doc.Height = Math.Max(baseSize, ctx.CursorY);
            doc.DecorRight = doc.Width; // backgrounds/rules/tables reach the text column right edge
            return doc;
        }

        /// <summary>
        /// The width is the suggested value × 26, at least 220. For example, 14 gives 364; 0 or
        /// less falls back to 20, giving 520; 5 gives 130, raised to 220.
        /// </summary>
        public static double ComputeAutoWidth(double suggestedWidth)
        {
            double ratio = suggestedWidth > 0 ? suggestedWidth : 20;
            return Math.Max(220, ratio * AutoWidthFactor);
        }

        /// <summary>
        /// Treat <c>###标题</c> like an ATX heading: put one space between hashes and text, outside fenced code.
        /// </summary>
        private static string NormalizeLooseAtxHeadings(string markdown)
        {
            // Input without any '#' cannot contain a loose heading, so it comes back untouched,
            // line endings included.
            if (string.IsNullOrEmpty(markdown) || markdown.IndexOf('#') < 0)
            {
                return markdown;
            }
            // Line endings are unified to \n and the result is joined with \n. A document that
            // went through the rewrite loses its \r\n line ends.
            string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // The open fence's character and length; '\0' means the scan is outside any fenced
            // block.
            char openFenceChar = '\0';
            int openFenceLen = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string stripped = StripBlockquotePrefix(line, out int lead, out int indent);
                // Fence lines only change state. An opening fence records its character and
                // length. A later fence closes it only if it uses the same character and is at
                // least as long, so ~~~ inside a ``` block is skipped and does not close it.
                if (TryParseMarkdownFence(stripped, indent, out char fenceChar, out int fenceLen))
                {
                    if (openFenceChar == '\0')
                    {
                        openFenceChar = fenceChar;
                        openFenceLen = fenceLen;
                        continue;
                    }
                    if (fenceChar == openFenceChar && fenceLen >= openFenceLen)
                    {
                        openFenceChar = '\0';
                        openFenceLen = 0;
                    }
                    continue;
                }
                // Lines inside a fence are skipped, and so are lines indented more than three
                // columns, which Markdown reads as indented code.
                if (openFenceChar != '\0' || indent > 3)
                {
                    continue;
                }
                int x = 0;
                while (x < stripped.Length && stripped[x] == '#')
                {
                    x++;
                }
                // Only 1 to 6 hashes followed by more text qualify. A line of bare hashes such as
                // ### is left alone.
                if (x < 1 || x > 6 || x >= stripped.Length)
                {
                    continue;
                }
                char next = stripped[x];
                // A space or tab after the hashes means the heading is already valid, so nothing
                // is inserted.
                if (next == ' ' || next == '\t' || next == '#')
                {
                    continue;
                }
                // The space is inserted at lead + x in the original line, so blockquote markers
                // and their spacing are kept; for example "> ##Intro" becomes "> ## Intro".
                lines[i] = line.Substring(0, lead + x) + " " + line.Substring(lead + x);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Strips any number of nested '&gt;' markers, each with leading blanks and one optional
        /// space after it, and returns the rest of the line. lead is where that rest starts in
        /// line. indent counts the blanks after the last marker, which callers compare with 3.
        /// Example: "&gt;&gt;   x" gives lead 5, indent 2 and "x".
        /// </summary>
        private static string StripBlockquotePrefix(string line, out int lead, out int indent)
        {
            int p = 0;
            int i;
            while (true)
            {
                i = p;
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t'))
                {
                    i++;
                }
                // The loop ends at the first non-blank character that is not '>'. The blanks just
                // skipped stay counted in indent rather than being consumed.
                if (i >= line.Length || line[i] != '>')
                {
                    break;
                }
                i++;
                // Only one space after a marker belongs to the marker; further spaces count as
                // indentation of the content.
                if (i < line.Length && line[i] == ' ')
                {
                    i++;
                }
                p = i;
            }
            // When no marker is present, p stays 0 and lead equals indent, the leading blank
            // count.
            lead = i;
            indent = i - p;
            return line.Substring(i);
        }

        /// <summary>
        /// Recognises a line that starts with a run of at least three backticks or tildes and is
        /// indented at most three columns. The text after the run is not inspected. The run length
        /// is returned so a closing fence can be compared with it.
        /// </summary>
        private static bool TryParseMarkdownFence(string stripped, int lead, out char ch, out int len)
        {
            ch = '\0';
            len = 0;
            // More than three columns of indent makes the line indented code rather than a fence;
            // a line shorter than three characters cannot hold a fence.
            if (lead > 3 || stripped.Length < 3)
            {
                return false;
            }
            char fence = stripped[0];
            if (fence != '`' && fence != '~')
            {
                return false;
            }
            // Counts the whole run, e.g. ````` gives 5, which a later closing fence must match or
            // exceed.
            int n = 0;
            while (n < stripped.Length && stripped[n] == fence)
            {
                n++;
            }
            if (n < 3)
            {
                return false;
            }
            ch = fence;
            len = n;
            return true;
        }

        /// <summary>
        /// Rewrite TeX delimiters <c>\(…\)</c> and <c>\[…\]</c> into Markdig Mathematics inline/block (<c>$…$</c>,
        /// <c>$$…$$</c>). Only rewrites outside fenced code, indented code and inline code spans.
        /// </summary>
        private static string NormalizeMathDelimiters(string markdown)
        {
            // The method copies the text to a builder and rewrites math only in ordinary prose,
            // tracking line starts so that fence and indented-code state is decided once per line.
            if (string.IsNullOrEmpty(markdown))
            {
                return markdown;
            }
            // Fast path: with neither \( nor \[ present there is nothing to rewrite, so the input
            // string itself is returned.
            if (markdown.IndexOf("\\(", StringComparison.Ordinal) < 0
                && markdown.IndexOf("\\[", StringComparison.Ordinal) < 0)
            {
                return markdown;
            }

            // The initial capacity is slightly above the input length because the \[ rewrite adds
            // newlines and $$ lines.
            var sb = new StringBuilder(markdown.Length + 32);
            int n = markdown.Length;
            int i = 0;
            int lineStart = 0;
            char fenceCh = '\0';
            int fenceLen = 0;
            while (i < n)
            {
                // At each line start, a run of three or more backticks or tildes indented at most
                // three spaces either opens a fence or, with the same character and at least the
                // same length, closes it.
                if (i == lineStart)
                {
                    int j = i;
                    while (j < n && (markdown[j] == ' ' || markdown[j] == '\t')) j++;
                    int lead = j - i;
                    if (j < n && (markdown[j] == '`' || markdown[j] == '~'))
                    {
                        char fc = markdown[j];
                        int run = 0;
                        while (j + run < n && markdown[j + run] == fc) run++;
                        // Tabs count as one column here, so the three-column limit is measured in
                        // characters, not tab stops.
                        if (run >= 3 && lead <= 3)
                        {
                            if (fenceCh == '\0')
                            {
                                fenceCh = fc;
                                fenceLen = run;
                            }
                            else if (fc == fenceCh && run >= fenceLen)
                            {
                                fenceCh = '\0';
                                fenceLen = 0;
                            }
                        }
                    }
                    // Outside a fence, a line indented four or more blanks is indented code and is
                    // copied through unchanged, newline included.
                    if (fenceCh == '\0' && lead >= 4)
                    {
                        int lineEnd0 = markdown.IndexOf('\n', i);
                        int indEnd = lineEnd0 < 0 ? n : lineEnd0 + 1;
                        sb.Append(markdown, i, indEnd - i);
                        i = indEnd;
                        lineStart = i;
                        continue;
                    }
                }
                // Inside a fence, including the opening fence line just detected, the rest of the
                // line is copied verbatim. The closing fence line has already reset the state, so
                // it is scanned as prose, which leaves its backticks unchanged.
                if (fenceCh != '\0')
                {
                    int lineEnd = markdown.IndexOf('\n', i);
                    int segEnd = lineEnd < 0 ? n : lineEnd + 1;
                    sb.Append(markdown, i, segEnd - i);
                    i = segEnd;
                    lineStart = i;
                    continue;
                }

                char c = markdown[i];
                if (c == '\n')
                {
                    sb.Append('\n');
                    i++;
                    lineStart = i;
                    continue;
                }
                // Inline code span: the opening run of n backticks is matched with the next
                // occurrence of n backticks and the whole span is copied as is. With no closing
                // run, only the opening backticks are copied and scanning resumes after them.
                if (c == '`')
                {
                    int run = 0;
                    while (i + run < n && markdown[i + run] == '`') run++;
                    string delim = new string('`', run);
                    // The search for the closing run is not limited to the current line, so a span
                    // can cover several lines, as CommonMark code spans can.
                    int close = markdown.IndexOf(delim, i + run, StringComparison.Ordinal);
                    int end = close >= 0 ? close + run : i + run;
                    sb.Append(markdown, i, end - i);
                    i = end;
                    continue;
                }
                // A backslash that follows another backslash counts as escaped and is not
                // rewritten, so \\( stays literal text.
                if (c == '\\' && i + 1 < n && (i == 0 || markdown[i - 1] != '\\'))
                {
                    char after = markdown[i + 1];
                    if (after == '(')
                    {
                        // \(…\) becomes $…$ only if the trimmed content is non-empty, stays on one
                        // line and contains no '$', which would end the inline math early. For
                        // example, "\( a+b \)" becomes "$a+b$". Otherwise the backslash is copied
                        // as ordinary text.
                        int closeIdx = IndexOfUnescaped(markdown, @"\)", i + 2);
                        if (closeIdx > i + 2)
                        {
                            string inner = markdown.Substring(i + 2, closeIdx - (i + 2));
                            string trimmed = inner.Trim();
                            // The untrimmed inner text is checked for newlines, so a line break
                            // right after \( also blocks the rewrite.
                            if (trimmed.Length > 0 && inner.IndexOf('\n') < 0 && trimmed.IndexOf('$') < 0)
                            {
                                sb.Append('$').Append(trimmed).Append('$');
                                i = closeIdx + 2;
                                continue;
                            }
                        }
                    }
                    else if (after == '[')
                    {
                        // \[…\] may span lines and becomes a $$ block on its own lines. For
                        // example, "see \[x^2\] here" becomes "see", a newline, "$$", "x^2", "$$",
                        // then " here".
                        int closeIdx = IndexOfUnescaped(markdown, @"\]", i + 2);
                        if (closeIdx > i + 2)
                        {
                            string inner = markdown.Substring(i + 2, closeIdx - (i + 2)).Trim();
                            if (inner.Length > 0 && inner.IndexOf("$$", StringComparison.Ordinal) < 0)
                            {
                                // A newline is added first when the builder does not already end a
                                // line, because Markdig needs $$ at the start of a line to open a
                                // math block.
                                if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                                {
                                    sb.Append('\n');
                                }
                                sb.Append("$$\n").Append(inner).Append("\n$$\n");
                                i = closeIdx + 2;
                                // One line break right after \] is consumed, since the replacement
                                // already ended with a newline; this keeps the following text from
                                // gaining an extra blank line.
                                if (i < n && markdown[i] == '\r') i++;
                                if (i < n && markdown[i] == '\n') i++;
                                // The rewrite leaves the output at a fresh line, so lineStart is
                                // reset and fence and indent detection runs again for the
                                // following text.
                                lineStart = i;
                                continue;
                            }
                        }
                    }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds token from start but skips matches preceded by a backslash. In the text x\\)y\)
        /// the first \) follows a backslash and is skipped; the index of the second is returned.
        /// </summary>
        private static int IndexOfUnescaped(string text, string token, int start)
        {
            int from = Math.Max(0, start);
            while (from <= text.Length - token.Length)
            {
                int idx = text.IndexOf(token, from, StringComparison.Ordinal);
                if (idx < 0)
                {
                    return -1;
                }
                // Only the single preceding character is checked, so a match after an even run of
                // backslashes is also skipped.
                if (idx == 0 || text[idx - 1] != '\\')
                {
                    return idx;
                }
                from = idx + token.Length;
            }
            return -1;
        }

        /// <summary>Adds vertical spacing, but never before the first content.</summary>
        private static void AddGap(LayoutContext ctx, double gap)
        {
            // Because the test is CursorY <= 0 rather than a flag, a gap requested while the
            // cursor is still at 0 is dropped even if earlier blocks were empty and produced
            // nothing.
            if (ctx.CursorY <= 0 || gap <= 0)
            {
                return;
            }
            ctx.CursorY += gap;
        }

        /// <summary>
        /// Dispatches each block by type, appending lines, strokes and bands and advancing
        /// ctx.CursorY. Containers recurse with a larger contentLeft. Depth counts RenderBlocks
        /// nesting; past 24 levels the blocks are dropped without output.
        /// </summary>
        private static void RenderBlocks(LayoutContext ctx, IEnumerable<Block> blocks, double contentLeft, Ink ink)
        {
            // A null block sequence and excess depth both return before Depth is incremented, so
            // the finally below never runs for them.
            if (blocks == null || ctx.Depth > 24)
            {
                return;
            }
            ctx.Depth++;
            try
            {
                foreach (var block in blocks)
                {
                    // The height limit is checked only for top-level blocks (Depth is 1 after the
                    // increment), so a nested list or quote is not cut midway.
                    if (ctx.StopAtHeight > 0 && ctx.Depth == 1 && ctx.CursorY >= ctx.StopAtHeight)
                    {
                        return;
                    }
                    // TrackProgress may throw OperationCanceledException; the finally below still
                    // restores Depth on the way out.
                    ctx.TrackProgress(block);
                    if (block is HeadingBlock heading)
                    {
                        // Levels are clamped to 1–6 and scaled by 1.9, 1.55, 1.3 and 1.15, with
                        // 1.0 for levels 5 and 6. Base 14 gives a level-1 size of 26.6 and a line
                        // height of 26.6 × 1.32 ≈ 35.1.
                        int level = Math.Max(1, Math.Min(6, heading.Level));
                        double scale = level switch { 1 => 1.9, 2 => 1.55, 3 => 1.3, 4 => 1.15, _ => 1.0 };
                        double hSize = ctx.Base * scale;
                        // The gap above is 0.55 × base for levels 1–2 and 0.4 × base otherwise,
                        // and there is none at the top of the document.
                        AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * (level <= 2 ? 0.55 : 0.4) : 0);
                        double headingTop = ctx.CursorY;
                        ctx.BeginBlock(RichBlockKind.Heading, level);
                        RenderInlines(ctx, heading.Inline, contentLeft, contentLeft, hSize, bold: true, italic: false, ink, hSize * 1.32);
                        // The outline entry records the heading's flattened text and its laid-out
                        // vertical span, at least 1 high.
                        ctx.Output.Headings.Add(new Heading { Level = level, Text = InlineToPlain(heading.Inline), Top = headingTop, Height = Math.Max(1, ctx.CursorY - headingTop) });
                        // Levels 1 and 2 get a rule 2 below their last line, reaching the layout
                        // width. Level 1's rule is thicker (1.4 against 0.9).
                        if (level <= 2)
                        {
                            ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft, StartY = ctx.CursorY + 2, EndX = ctx.MaxW, EndY = ctx.CursorY + 2,
                                                                     Thickness = level == 1 ? 1.4 : 0.9, Color = Color.FromRgb(0xD8, 0xDC, 0xE4) });
                        }
                        AddGap(ctx, ctx.Base * 0.35);
                    }
                    else if (block is ParagraphBlock para)
                    {
                        // Paragraphs get 0.45 × base of space above and open a new Body block, so
                        // their lines share one block id.
                        AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.45 : 0);
                        ctx.BeginBlock(RichBlockKind.Body, 0);
                        // Paragraph text uses the base size with a 1.5 × base line height, and the
                        // document-level bold flag as the starting weight.
                        RenderInlines(ctx, para.Inline, contentLeft, contentLeft, ctx.Base, ctx.Bold, italic: false, ink, ctx.Base * 1.5);
                    }
                    else if (block is MathBlock mathBlock)
                    {
                        RenderMathBlock(ctx, mathBlock, contentLeft, ink);
                    }
                    else if (block is HtmlBlock htmlBlock)
                    {
                        RenderHtmlBlock(ctx, htmlBlock, contentLeft, ink);
                    }
                    else if (block is ListBlock list)
                    {
                        RenderList(ctx, list, contentLeft, ink);
                    }
                    else if (block is QuoteBlock quote)
                    {
                        // Quote content is indented by 16 and drawn with muted ink; each nested
                        // quote adds another 16.
                        AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.35 : 0);
                        double barTop = ctx.CursorY;
                        RenderBlocks(ctx, quote, contentLeft + 16, Ink.Muted);
                        // left quote bar (vertical accent line)
                        if (ctx.CursorY > barTop)
                        {
                            // The accent bar at contentLeft + 3 spans the quote's content, inset
                            // by 2 at both ends. It is skipped when the quote produced no height.
                            ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft + 3, StartY = barTop + 2, EndX = contentLeft + 3, EndY = ctx.CursorY - 2,
                                                                     Thickness = 3, Color = Color.FromRgb(0x9C, 0xA3, 0xAF) });
                        }
                        AddGap(ctx, ctx.Base * 0.35);
                    }
                    else if (block is YamlFrontMatterBlock)
                    {
                        // Front matter is not rendered.
                    }
                    else if (block is CodeBlock code)
                    {
                        // Code blocks ignore the inherited ink and use their own code colours, so
                        // code inside a quote is not muted.
                        RenderCodeBlock(ctx, code, contentLeft);
                    }
                    else if (block is Table table)
                    {
                        // Tables also take no ink parameter; their cells are drawn in text or link
                        // ink.
                        RenderTable(ctx, table, contentLeft);
                    }
                    else if (block is ThematicBreakBlock)
                    {
                        // Half a base of space above, a 1-thick rule from the current indent to
                        // the layout width, then 0.6 × base below.
                        AddGap(ctx, ctx.Base * 0.5);
                        ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft, StartY = ctx.CursorY, EndX = ctx.MaxW, EndY = ctx.CursorY, Thickness = 1,
                                                                 Color = Color.FromRgb(0xC8, 0xCE, 0xD8) });
                        ctx.CursorY += ctx.Base * 0.6;
                    }
                    else if (block is ContainerBlock container)
                    {
                        RenderBlocks(ctx, container, contentLeft, ink);
                    }
                }
            }
            finally
            {
                ctx.Depth--;
            }
        }

        /// <summary>
        /// Lays out each list item: the marker sits at contentLeft and the item's text at
        /// contentLeft + max(14, marker width + 6). The first paragraph of an item carries the
        /// marker. Later paragraphs, nested lists and other blocks start at the same indent without
        /// one.
        /// </summary>
        private static void RenderList(LayoutContext ctx, ListBlock list, double contentLeft, Ink ink)
        {
            int number = 0;
            foreach (var item in list)
            {
                number++;
                int start = 1;
                // The start number is parsed per item with the invariant culture. A null or
                // unparsable start falls back to 1, so "7." starts 7., 8., …
                if (list.IsOrdered && !int.TryParse(list.OrderedStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out start))
                {
                    start = 1;
                }
                // Numbers come from the start and the item's position, not the source, so "1. 1.
                // 1." renders as 1., 2., 3.
                string marker = list.IsOrdered ? (start + number - 1).ToString(CultureInfo.InvariantCulture) + "." : "•";
                // Task items draw their ☑/⬜ glyph from the inline content, so the bullet or number
                // is suppressed and reserves no width.
                bool hasTask = item is ListItemBlock listItem && ListItemContainsTask(listItem);
                // Task glyphs replace the bullet/number, so a task item reserves no marker width.
                double markerW = hasTask ? 0 : MeasureText(marker, ctx.Family, ctx.Base, ctx.Bold, false) + 6;
                // Example: a marker 10 wide gives markerW 16, so the text starts at contentLeft +
                // 16; a narrow bullet is raised to the 14 minimum.
                double indentX = contentLeft + Math.Max(14, markerW);
                double firstX = indentX;
                // Items are separated by a small 0.16 × base gap, which is dropped at the very top
                // of the document.
                AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.16 : 0);
                bool first = true;
                if (item is ListItemBlock li)
                {
                    foreach (var sub in li)
                    {
                        if (sub is ParagraphBlock p)
                        {
                            ctx.BeginBlock(RichBlockKind.List, 0);
                            // The marker is passed only with the item's first paragraph and is
                            // drawn at contentLeft; wrapped lines of that paragraph return to
                            // indentX.
                            RenderInlines(ctx, p.Inline, indentX, firstX, ctx.Base, ctx.Bold, false, ink, ctx.Base * 1.5, first && !hasTask ? marker : null, contentLeft);
                            first = false;
                        }
                        else if (sub is ListBlock nested)
                        {
                            // Nested lists recurse directly, so their markers start at this item's
                            // text indent.
                            RenderList(ctx, nested, indentX, ink);
                            first = false;
                        }
                        else
                        {
                            // Other children, such as code blocks, quotes or tables, go through
                            // RenderBlocks wrapped in a one-element sequence at the item's indent.
                            RenderBlocks(ctx, new[] { sub }, indentX, ink);
                            first = false;
                        }
                    }
                }
                // first is still true when the item had no children, so the marker alone is drawn
                // on a line of its own.
                if (first)
                {
                    ctx.BeginBlock(RichBlockKind.List, 0);
                    // Empty item: the marker alone on its own line.
                    var line = NewLine(ctx, indentX, ctx.Base * 1.5);
                    // 1.17 × base equals NewLine's default 0.78 × a 1.5 × base line height, so the
                    // lone marker sits on the same baseline a text line would use.
                    line.Baseline = ctx.CursorY + ctx.Base * 1.17;
                    line.Runs.Add(new TextRun { Text = marker, Left = contentLeft, Width = markerW - 4, Size = ctx.Base, Bold = ctx.Bold, Ink = ink, Family = ctx.Family });
                    FlushLine(ctx, line);
                }
            }
        }

        /// <summary>
        /// Only the item's direct paragraph children are searched, so a task marker inside a nested
        /// list does not suppress this item's own marker.
        /// </summary>
        private static bool ListItemContainsTask(ListItemBlock item, int depth = 0)
        {
            if (depth > MaxInlineDepth) return false;
            foreach (var child in item)
                if (child is ParagraphBlock { Inline: { } i } && InlineContainsTask(i, depth + 1))
                    return true;
            return false;
        }

        // Task markers live as inline children under a paragraph
        private static bool InlineContainsTask(ContainerInline container, int depth = 0)
        {
            // A null container or excessive nesting reports no task rather than recursing further.
            if (container == null || depth > MaxInlineDepth)
                return false;
            for (var child = container.FirstChild; child != null; child = child.NextSibling)
            {
                if (child is TaskList) return true;
                if (child is ContainerInline nested && InlineContainsTask(nested, depth + 1)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lays out a fenced or indented code block as highlighted monospace rows over a grey band;
        /// the band also carries the code text.
        /// </summary>
        private static void RenderCodeBlock(LayoutContext ctx, CodeBlock code, double contentLeft)
        {
            ctx.BeginBlock(RichBlockKind.Code, 0);
            string raw;
            try
            {
                // If the block's lines cannot be turned into a string, the block is laid out as
                // empty (padding and band only) instead of aborting the layout.
                raw = code.Lines.ToString() ?? "";
            }
            catch
            {
                raw = "";
            }
            // Line ends are unified and trailing newlines removed, so the band has no empty last
            // row.
            raw = raw.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
            // The band text keeps the original tabs and uses \r\n line ends; the tab expansion
            // below changes only the drawn rows.
            string bandText = raw.Replace("\n", "\r\n");
            double codeSize = ctx.Base * CodeSizeRatio;
            double lineH = codeSize * 1.45;

            AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.3 : 0);
            double top = ctx.CursorY;
            // The rows are padded by 0.35 × the code size above and below, inside the band.
            ctx.CursorY += codeSize * 0.35;

            // Tabs become four spaces before highlighting, so token widths and wrapping use the
            // expanded text.
            raw = raw.Replace("\t", "    ");
            // Tokenizing follows the fence's info string; an indented block or an unknown language
            // gives one plain span per line.
            foreach (var row in HighlightCode(raw, GetFenceLanguage(code)))
            {
                RenderHighlightedRow(ctx, row, contentLeft + 8, codeSize, lineH);
            }
            ctx.CursorY += codeSize * 0.35;
            // The band runs from contentLeft to the layout width (at least 40) and covers the
            // padded rows. Painters draw bands before lines, so the code text appears on top.
            ctx.Output.Bands.Add(new ColorBlock { Left = contentLeft, Top = top, Width = Math.Max(40, ctx.MaxW - contentLeft), Height = ctx.CursorY - top,
                                                  Color = Color.FromRgb(0xF3, 0xF4, 0xF6), Text = bandText });
            AddGap(ctx, ctx.Base * 0.35);
        }

        /// <summary>
        /// Single-colour code row, used for HTML preformatted blocks: tabs become four spaces and
        /// the whole line is one Code span.
        /// </summary>
        private static void RenderCodeLine(LayoutContext ctx, string line, double left, double size, double lineH)
        {
            RenderHighlightedRow(ctx, new List<CodeSpan> { new CodeSpan((line ?? "").Replace("\t", "    "), Ink.Code) }, left, size, lineH);
        }

        /// <summary>
        /// Lays out one source row of highlighted spans, measuring character by character and
        /// wrapping at the layout width. Continuation rows are indented 8 further.
        /// </summary>
        private static void RenderHighlightedRow(LayoutContext ctx, IList<CodeSpan> row, double left, double size, double lineH)
        {
            TextLine line = null;
            double cx = left;
            var buf = new StringBuilder();
            double bufW = 0;
            Ink bufInk = Ink.Code;
            // Emits the buffered same-ink characters as runs and moves cx by the sum of their
            // individual widths, which is the figure the wrap test added up.
            void Flush()
            {
                if (buf.Length > 0)
                {
                    AppendText(line, buf.ToString(), cx, size, false, false, true, bufInk, CodeFamily);
                    cx += bufW;
                }
                buf.Clear();
                bufW = 0;
            }

            // A row with no visible text is replaced by one space and marked KeepEmptyHeight.
            // FlushLine strips the whitespace run, and the flag makes it still advance a full row
            // height, so blank code lines keep their spacing.
            bool rowBlank = true;
            if (row != null)
            {
                foreach (var tok in row)
                {
                    if (tok.Text != null && tok.Text.Length > 0)
                    {
                        rowBlank = false;
                        break;
                    }
                }
            }
            if (rowBlank)
            {
                row = new List<CodeSpan> { new CodeSpan(" ", Ink.Code) };
            }

            // The row starts at the given left edge with the code line height, and KeepEmptyHeight
            // follows the blank check above.
            line = NewLine(ctx, left, lineH);
            line.KeepEmptyHeight = rowBlank;

            foreach (var tok in row)
            {
                if (tok == null || string.IsNullOrEmpty(tok.Text))
                    continue;
                string runText = tok.Text;
                if (buf.Length > 0 && tok.Ink != bufInk)
                {
                    Flush();
                }
                int ci = 0;
                while (ci < runText.Length)
                {
                    // Steps one character, or one whole surrogate pair, at a time, so a row can
                    // wrap between any two characters without splitting an emoji.
                    bool hasLow = ci + 1 < runText.Length && char.IsLowSurrogate(runText[ci + 1]);
                    int step = char.IsHighSurrogate(runText[ci]) && hasLow ? 2 : 1;
                    string ch = runText.Substring(ci, step);
                    double w = MeasureText(ch, CodeFamily, size, false, false);
                    // Wraps when the next character would pass MaxW and something is buffered.
                    // With the usual left of contentLeft + 8, continuation rows start at
                    // contentLeft + 16.
                    if (cx + bufW + w > ctx.MaxW && buf.Length > 0)
                    {
                        Flush();
                        FlushLine(ctx, line);
                        line = NewLine(ctx, left + 8, lineH);
                        cx = left + 8;
                    }
                    if (buf.Length == 0)
                    {
                        // A span's ink is adopted only when the buffer is empty; a different ink
                        // has already forced a Flush above.
                        bufInk = tok.Ink;
                    }
                    buf.Append(ch);
                    bufW += w;
                    ci += step;
                }
            }
            Flush();
            FlushLine(ctx, line);
        }

        /// <summary>Normalised language id from a fenced code block's info string (e.g. ```c#), empty for plain fences.</summary>
        internal static string GetFenceLanguage(CodeBlock code)
        {
            // Indented code blocks have no info string and give an empty id.
            if (code is not FencedCodeBlock fenced)
                return "";
            // Only the first word of the info string counts, so "python title=x" gives "python".
            string info = (fenced.Info ?? "").Trim();
            int sp = info.IndexOfAny(new[] { ' ', '\t' });
            if (sp >= 0)
                info = info.Substring(0, sp);
            // A leading dot is dropped and the id lowercased, so ".CS" becomes "cs", which
            // ParseCodeLanguage maps to Clike.
            return info.TrimStart('.').Trim().ToLowerInvariant();
        }

        // --- syntax highlighting -------------------------------------------------------------------
        // Intentionally small: keyword / string / number / comment tinting for common code families.
        // An unknown language simply renders plain.

        internal enum CodeLanguage { None, Clike, Hash, Sql, Json, Markup, Python }

        /// <summary>
        /// Maps language aliases to one of six tokenizer families. Unknown or empty names give
        /// None, which TokenizeLine renders as plain text. Hash groups shell-like and config
        /// languages whose comments start with '#'.
        /// </summary>
        internal static CodeLanguage ParseCodeLanguage(string language)
        {
            switch ((language ?? "").Trim().ToLowerInvariant())
            {
                case "c#": case "csharp": case "js": case "javascript": case "ts": case "typescript":
                case "java": case "kt": case "kotlin": case "go": case "golang": case "rs": case "rust":
                case "swift": case "c": case "cc": case "cpp": case "c++": case "cxx": case "h": case "hpp":
                case "dart": case "php": case "jsx": case "tsx": case "css": case "scss": case "less":
                case "cs":
                    return CodeLanguage.Clike;
                case "py": case "python": case "python3":
                    return CodeLanguage.Python;
                case "sh": case "bash": case "zsh": case "pwsh": case "powershell": case "ps1": case "ruby": case "rb":
                case "yaml": case "yml": case "toml": case "make": case "makefile": case "conf":
                case "ini": case "perl": case "pl": case "r": case "docker": case "dockerfile": case "shell":
                case "cmake": case "nginx":
                    return CodeLanguage.Hash;
                case "sql":
                    return CodeLanguage.Sql;
                case "json": case "jsonc": case "json5":
                    return CodeLanguage.Json;
                case "xml": case "html": case "htm": case "xaml": case "svg":
                    return CodeLanguage.Markup;
                default:
                    return CodeLanguage.None;
            }
        }

        internal static List<List<CodeSpan>> HighlightCode(string raw, string language)
        {
            var rows = new List<List<CodeSpan>>();
            var lang = ParseCodeLanguage(language);
            string normalized = (raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            int blockCommentState = 0; // 0 = code, 1 = open block comment, 2 = Python """, 3 = Python '''
            foreach (string line in lines)
            {
                rows.Add(TokenizeLine(line, lang, ref blockCommentState));
            }
            return rows;
        }

        /// <summary>
        /// Scans one line left to right. At each position it tries, in order: comments, strings,
        /// '#' and SQL "--" comments, numbers and identifiers. Anything else is emitted as a single
        /// uncoloured character. Emit merges neighbouring text of the same ink into one span.
        /// </summary>
        private static List<CodeSpan> TokenizeLine(string line, CodeLanguage lang, ref int blockCommentState)
        {
            var spans = new List<CodeSpan>();
            // Plain languages and empty lines give one Code span holding the whole line. An empty
            // line still gets a span, which RenderHighlightedRow turns into a blank row.
            if (lang == CodeLanguage.None || line.Length == 0)
            {
                spans.Add(new CodeSpan(line, Ink.Code));
                return spans;
            }

            string lineComment = lang == CodeLanguage.Markup ? "-->" : "*/";
            var buf = new StringBuilder();
            Ink bufInk = Ink.Code;
            void Flush()
            {
                if (buf.Length > 0) spans.Add(new CodeSpan(buf.ToString(), bufInk));
                buf.Clear();
            }
            void Emit(string text, Ink ink)
            {
                if (text == null || text.Length == 0) return;
                if (buf.Length > 0 && ink != bufInk) Flush();
                bufInk = ink;
                buf.Append(text);
            }

            int pos = 0;
            // Continuing a block comment: everything up to and including the closing token is
            // comment. If the token is missing, the whole line is comment and the state stays
            // open.
            if (blockCommentState == 1)
            {
                int end = line.IndexOf(lineComment, StringComparison.Ordinal);
                if (end < 0) { Emit(line, Ink.CodeComment); Flush(); return spans; }
                Emit(line.Substring(0, end + lineComment.Length), Ink.CodeComment);
                pos = end + lineComment.Length;
                blockCommentState = 0;
            }
            else if (blockCommentState == 2 || blockCommentState == 3)
            {
                string q = blockCommentState == 2 ? "\"\"\"" : "'''";
                int end = line.IndexOf(q, StringComparison.Ordinal);
                if (end < 0) { Emit(line, Ink.CodeString); Flush(); return spans; }
                Emit(line.Substring(0, end + 3), Ink.CodeString);
                pos = end + 3;
                blockCommentState = 0;
            }

            while (pos < line.Length)
            {
                char ch = line[pos];
                // line comments
                if (lang == CodeLanguage.Clike || lang == CodeLanguage.Json)
                {
                    if (ch == '/' && pos + 1 < line.Length && line[pos + 1] == '/')
                    {
                        Emit(line.Substring(pos), Ink.CodeComment);
                        pos = line.Length;
                        break;
                    }
                    if (ch == '/' && pos + 1 < line.Length && line[pos + 1] == '*')
                    {
                        int end = line.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                        if (end < 0)
                        {
                            Emit(line.Substring(pos), Ink.CodeComment);
                            blockCommentState = 1;
                            pos = line.Length;
                            break;
                        }
                        Emit(line.Substring(pos, end + 2 - pos), Ink.CodeComment);
                        pos = end + 2;
                        continue;
                    }
                }
                if (lang == CodeLanguage.Markup)
                {
                    // <!-- … --> comments in markup; the opening is matched with a 4-character
                    // ordinal compare at pos.
                    if (ch == '<' && pos + 3 < line.Length && string.CompareOrdinal(line, pos, "<!--", 0, 4) == 0)
                    {
                        int end = line.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                        if (end < 0) { Emit(line.Substring(pos), Ink.CodeComment); blockCommentState = 1; pos = line.Length; break; }
                        Emit(line.Substring(pos, end + 3 - pos), Ink.CodeComment);
                        pos = end + 3;
                        continue;
                    }
                }
                // strings
                if (ch == '"' || ch == '\'' || (ch == '`' && lang == CodeLanguage.Clike))
                {
                    // Python triple-quote, opened on this line and maybe closed on a later one.
                    if (lang == CodeLanguage.Python && pos + 2 < line.Length && line[pos + 1] == ch && line[pos + 2] == ch)
                    {
                        // For Python, three identical quotes open a triple-quoted string. If it
                        // does not close on this line, state 2 (""") or 3 (''') carries over.
                        string tq = new string(ch, 3);
                        int end = line.IndexOf(tq, pos + 3, StringComparison.Ordinal);
                        if (end < 0)
                        {
                            Emit(line.Substring(pos), Ink.CodeString);
                            blockCommentState = ch == '"' ? 2 : 3;
                            pos = line.Length;
                            break;
                        }
                        Emit(line.Substring(pos, end + 3 - pos), Ink.CodeString);
                        pos = end + 3;
                        continue;
                    }
                    // An ordinary string runs to the next matching quote. An unclosed string
                    // colours the rest of the line.
                    int k = pos + 1;
                    bool closed = false;
                    while (k < line.Length)
                    {
                        // Backslash skips the next character except in Hash languages, where
                        // backslashes are literal; so 'it\'s' is one string token in Clike but
                        // ends after 'it\' in Hash.
                        if (line[k] == '\\' && lang != CodeLanguage.Hash && k + 1 < line.Length) { k += 2; continue; }
                        if (line[k] == ch) { k++; closed = true; break; }
                        k++;
                    }
                    if (!closed) k = line.Length;
                    Emit(line.Substring(pos, k - pos), Ink.CodeString);
                    pos = k;
                    continue;
                }
                // hash-style line comments
                if (lang == CodeLanguage.Hash && ch == '#')
                {
                    Emit(line.Substring(pos), Ink.CodeComment);
                    pos = line.Length;
                    break;
                }
                // SQL `--` line comments
                if (lang == CodeLanguage.Sql && ch == '-' && pos + 1 < line.Length && line[pos + 1] == '-')
                {
                    Emit(line.Substring(pos), Ink.CodeComment);
                    pos = line.Length;
                    break;
                }
                // numbers
                if (ch >= '0' && ch <= '9')
                {
                    int j = pos + 1;
                    while (j < line.Length)
                    {
                        char c = line[j];
                        if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') ||
                            c == 'x' || c == 'X' || c == 'o' || c == 'O' || c == 'b' || c == 'B' ||
                            c == '.' || c == '_' ||
                            ((c == '+' || c == '-') && (line[j - 1] == 'e' || line[j - 1] == 'E')))
                        {
                        }
                        else
                        {
                            break;
                        }
                        j++;
                    }
                    Emit(line.Substring(pos, j - pos), Ink.CodeNumber);
                    pos = j;
                    continue;
                }
                // identifiers / keywords
                if (char.IsLetter(ch) || ch == '_' || ch == '$' || ch == '@')
                {
                    int j = pos + 1;
                    while (j < line.Length)
                    {
                        char c = line[j];
                        if (char.IsLetterOrDigit(c) || c == '_' || c == '$') { j++; continue; }
                        break;
                    }
                    string word = line.Substring(pos, j - pos);
                    // The whole word is looked up, so keywords only match complete identifiers;
                    // "format" is not tinted for containing "for".
                    bool keyword = IsKeyword(lang, word);
                    Emit(word, keyword ? Ink.CodeKeyword : Ink.Code);
                    pos = j;
                    continue;
                }
                // operators / punctuation / whitespace: keep verbatim, uncoloured
                Emit(ch.ToString(), Ink.Code);
                pos++;
            }
            Flush();
            return spans;
        }
        /// <summary>
        /// Clike, Python and Hash lookups are case-sensitive. SQL lowercases the word first, so
        /// SELECT and select both match. Json counts only true, false and null, and Markup has no
        /// keywords.
        /// </summary>
        private static bool IsKeyword(CodeLanguage lang, string word)
        {
            switch (lang)
            {
                case CodeLanguage.Clike: return ClikeKeywords.Contains(word);
                case CodeLanguage.Python: return PythonKeywords.Contains(word);
                case CodeLanguage.Hash: return HashKeywords.Contains(word);
                case CodeLanguage.Sql: return SqlKeywords.Contains(word.ToLowerInvariant());
                case CodeLanguage.Json: return word == "true" || word == "false" || word == "null";
                default: return false;
            }
        }

        /// <summary>
        /// One merged set for every C-like language, so a word that is a keyword in any of them,
        /// such as fn, let or impl, is tinted in all of them.
        /// </summary>
        private static readonly HashSet<string> ClikeKeywords = new(StringComparer.Ordinal)
        {
            "abstract", "as", "async", "await", "base", "bool", "boolean", "break", "byte", "case", "catch", "char",
            "class", "const", "continue", "decimal", "default", "delegate", "delete", "do", "double", "dynamic",
            "else", "enum", "event", "extends", "final", "finally", "float", "fn", "for", "foreach", "fun",
            "function", "goto", "if", "implements", "impl", "import", "in", "instanceof", "int", "interface",
            "internal", "is", "lambda", "let", "lock", "long", "match", "mutable", "namespace", "new", "nil",
            "null", "of", "operator", "out", "override", "package", "partial", "private", "protected", "pub",
            "public", "readonly", "record", "ref", "return", "sealed", "self", "short", "sizeof", "static",
            "strictfp", "string", "struct", "super", "switch", "synchronized", "this", "throw", "throws",
            "trait", "transient", "true", "try", "type", "typeof", "undefined", "unsafe", "using", "var",
            "virtual", "void", "volatile", "where", "while", "with", "yield", "false",
        };
        /// <summary>
        /// Case matters here: True, False and None are listed capitalised, as Python spells them.
        /// </summary>
        private static readonly HashSet<string> PythonKeywords = new(StringComparer.Ordinal)
        {
            "and", "as", "assert", "async", "await", "break", "class", "continue", "def", "del", "elif", "else",
            "except", "False", "finally", "for", "from", "global", "if", "import", "in", "is", "lambda", "None",
            "nonlocal", "not", "or", "pass", "raise", "return", "True", "try", "while", "with", "yield", "self",
        };
        /// <summary>
        /// Mixes shell, Ruby and config words, since every Hash-family language shares this one
        /// set.
        /// </summary>
        private static readonly HashSet<string> HashKeywords = new(StringComparer.Ordinal)
        {
            "alias", "begin", "case", "class", "def", "do", "done", "elif", "else", "end", "ensure", "esac",
            "export", "fi", "for", "function", "if", "in", "include", "local", "module", "of", "off", "on",
            "require", "rescue", "return", "set", "source", "then", "unset", "while", "yes", "no", "true",
            "false", "null", "nil", "echo", "printf", "readonly",
        };
        /// <summary>
        /// Stored in lowercase because IsKeyword lowercases SQL words before the lookup.
        /// </summary>
        private static readonly HashSet<string> SqlKeywords = new(StringComparer.Ordinal)
        {
            "all", "and", "as", "avg", "between", "bigint", "boolean", "by", "case", "constraint", "count",
            "create", "date", "decimal", "default", "delete", "distinct", "drop", "else", "end", "exists", "from",
            "full", "group", "having", "in", "index", "inner", "insert", "int", "integer", "into", "is", "join",
            "key", "left", "like", "limit", "max", "min", "not", "null", "numeric", "offset", "on", "or", "order",
            "outer", "primary", "right", "select", "set", "sum", "table", "text", "then", "timestamp", "union",
            "update", "values", "varchar", "view", "when", "where",
        };
        #region Table

        /// <summary>Width of a wrapped token: math uses its geometry width, text is measured once and memoised.</summary>
        private static double MeasuredWidth(MeasuredToken t, string family, double size)
        {
            // A formula that rendered uses its geometry width and is never text-measured.
            if (t.MathGeom != null)
                return t.MathW;
            if (t.CachedWidth >= 0)
                return t.CachedWidth;
            return t.CachedWidth = MeasureText(t.Text, t.Code ? CodeFamily : family, size, t.Bold, t.Italic);
        }

        /// <summary>Wraps tokens to an explicit width (table cells); hard breaks start new visual lines.</summary>
        private static List<List<MeasuredToken>> WrapTokens(List<InlineToken> toks, double maxW, string family, double size)
        {
            // Turns a cell's inline tokens into one token per character, space or formula, splits
            // them at hard breaks into visual lines, and wraps each visual line with WrapRun.
            var lines = new List<List<MeasuredToken>>();
            // A caller can pass a column width of zero or less; floor it to a few px so the wrap loop never
            // splits every char into its own line.
            if (maxW < 4) maxW = 4;
            var visual = new List<List<MeasuredToken>>();
            var current = new List<MeasuredToken>();
            foreach (var t in toks)
            {
                // A hard break ends the current visual line. Each visual line is wrapped on its
                // own, so a break always starts a new line.
                if (t.Break)
                {
                    visual.Add(current);
                    current = new List<MeasuredToken>();
                    continue;
                }
                // Spaces are dropped at the start of a visual line and are otherwise kept as their
                // own token with the surrounding style.
                if (t.Space)
                {
                    if (current.Count > 0)
                        current.Add(new MeasuredToken { Text = " ", Space = true, Bold = t.Bold, Italic = t.Italic, Code = t.Code, Strike = t.Strike, Link = t.Link });
                    continue;
                }
                // A formula that renders becomes one unbreakable token. One that fails falls back
                // to its $…$ source as one token per character, so it can wrap.
                if (t.Math != null)
                {
                    var mg = MathToGeometry(t.Math, size, false, family, out double mw, out double mh, out double mbase);
                    if (mg != null)
                    {
                        current.Add(new MeasuredToken { Text = "", Math = t.Math, MathGeom = mg, MathW = mw, MathH = mh, MathBaseline = mbase,
                                                        Bold = t.Bold, Italic = t.Italic, Strike = t.Strike, Link = t.Link });
                    }
                    else
                    {
                        // The literal tokens drop the Code flag, so failed math is measured in the
                        // body family.
                        string literal = "$" + t.Math + "$";
                        for (int mi = 0; mi < literal.Length; mi++)
                        {
                            char mc = literal[mi];
                            current.Add(new MeasuredToken { Text = mc.ToString(), Bold = t.Bold, Italic = t.Italic, Strike = t.Strike, Link = t.Link });
                        }
                    }
                    continue;
                }
                // Plain token: chars are tokens so wrapping can happen between them.
                // Surrogate pairs must never be split.
                {
                    // Plain and code text is split into single characters, or whole surrogate
                    // pairs, so WrapRun can cut between any two of them.
                    int ci = 0;
                    while (ci < t.Text.Length)
                    {
                        bool hasLow = ci + 1 < t.Text.Length && char.IsLowSurrogate(t.Text[ci + 1]);
                        int step = char.IsHighSurrogate(t.Text[ci]) && hasLow ? 2 : 1;
                        current.Add(new MeasuredToken { Text = t.Text.Substring(ci, step), Bold = t.Bold, Italic = t.Italic, Code = t.Code, Strike = t.Strike, Link = t.Link });
                        ci += step;
                    }
                }
            }
            // The last visual line is added even when empty, so text ending in a break gets a
            // trailing empty line.
            visual.Add(current);
            foreach (var visualLine in visual)
                WrapRun(visualLine, maxW, family, size, lines);
            // Every cell yields at least one line, even an empty one, so row height calculations
            // always have a line to count.
            if (lines.Count == 0)
                lines.Add(new List<MeasuredToken>());
            return lines;
        }

        /// <summary>Greedy wrap of one visual line: prefers the last space, then a position after a CJK character,
        /// and otherwise cuts where the width runs out.</summary>
        private static void WrapRun(List<MeasuredToken> toks, double maxW, string family, double size, List<List<MeasuredToken>> lines)
        {
            // An empty visual line still produces one empty wrapped line, so consecutive breaks
            // keep their blank line.
            if (toks.Count == 0)
            {
                lines.Add(new List<MeasuredToken>());
                return;
            }
            // Each pass of the outer loop emits one wrapped line starting at token i and moves i
            // to the first token of the next line.
            int i = 0;
            while (i < toks.Count)
            {
                double w = 0;
                int j = i;
                int lastSpace = -1;
                int afterCjk = -1;
                // Adds tokens until the next one would exceed maxW. The j > i condition admits at
                // least one token per line, so a token wider than maxW gets a line to itself.
                for (; j < toks.Count; j++)
                {
                    var t = toks[j];
                    double tw = MeasuredWidth(t, family, size);
                    if (w + tw > maxW && j > i)
                    {
                        break;
                    }
                    // Remembers the last space and the position just after the last CJK character
                    // seen so far, as candidate cut points.
                    if (t.Space)
                    {
                        lastSpace = j;
                    }
                    else if (t.Text != null && t.Text.Length == 1 && IsCjkWrapChar(t.Text[0]))
                    {
                        afterCjk = j + 1;
                    }
                    w += tw;
                }

                int cut = j;
                int next = j;
                // A better cut is chosen only when the line did not reach the end: after the last
                // space (dropping it), else after the last CJK character. With maxW 50, letters 8
                // wide and spaces 4, "ab cd ef" breaks at the second space into "ab cd" and "ef".
                if (j < toks.Count)
                {
                    if (lastSpace > i)
                    {
                        cut = lastSpace;
                        next = lastSpace + 1;
                    }
                    else if (afterCjk > i)
                    {
                        cut = afterCjk;
                        next = afterCjk;
                    }
                }
                // Safety net: a cut that would make no progress is moved one token forward, so the
                // loop always advances.
                if (cut <= i)
                {
                    cut = i + 1;
                    next = cut;
                }
                var line = new List<MeasuredToken>();
                for (int k = i; k < cut; k++)
                {
                    line.Add(toks[k]);
                }
                while (line.Count > 0 && line[line.Count - 1].Space) line.RemoveAt(line.Count - 1);
                // Trailing spaces were trimmed above; a line that is left with nothing is not
                // emitted.
                if (line.Count > 0) lines.Add(line);
                i = next;
            }
        }

        /// <summary>
        /// Sums the memoised widths of a wrapped cell line; RenderTable uses it to centre or
        /// right-align the line within its column.
        /// </summary>
        private static double TokenRunWidth(List<MeasuredToken> line, double size, string family)
        {
            double sum = 0;
            foreach (var tok in line)
                sum += MeasuredWidth(tok, family, size);
            return sum;
        }

        /// <summary>Appends one wrapped cell line to a text line starting at <paramref name="x"/>; returns the end x.</summary>
        private static double AppendWrappedTokens(TextLine line, List<MeasuredToken> toks, double x, double size, string family)
        {
            // Formula tokens become geometry runs aligned to the line's baseline. Consecutive text
            // tokens with the same style and link are joined and placed as one text run.
            int i = 0;
            while (i < toks.Count)
            {
                var first = toks[i];
                // The formula's top is set from the line's current baseline, MathTop = Baseline −
                // MathBaseline, so it sits on the same baseline as the text.
                if (first.MathGeom != null)
                {
                    line.Runs.Add(new TextRun { Text = "", Left = x, Width = first.MathW, Size = size, Math = first.MathGeom, MathH = first.MathH,
                                                MathBaseline = first.MathBaseline, MathTop = line.Baseline - first.MathBaseline, Bold = first.Bold,
                                                Italic = first.Italic, Ink = first.Link != null ? Ink.Link : Ink.Text, Family = family, Strike = first.Strike });
                    x += first.MathW;
                    i++;
                    continue;
                }
                // Collects tokens until the style, code flag, strike or link changes, or a formula
                // starts; the first token sets the style for the group.
                var sb = new StringBuilder();
                for (; i < toks.Count; i++)
                {
                    var t = toks[i];
                    if (t.MathGeom != null || t.Bold != first.Bold || t.Italic != first.Italic || t.Code != first.Code || t.Strike != first.Strike ||
                        !string.Equals(t.Link, first.Link, StringComparison.Ordinal))
                    {
                        break;
                    }
                    sb.Append(t.Text);
                }
                string text = sb.ToString();
                string runFamily = first.Code ? CodeFamily : family;
                // A whitespace-only group only moves x by its measured width and adds no run.
                if (text.Trim().Length == 0)
                {
                    x += MeasureText(text, runFamily, size, first.Bold, first.Italic);
                }
                else
                {
                    // The run count before the call shows whether AppendText added anything for
                    // this group.
                    int before = line.Runs.Count;
                    AppendText(line, text, x, size, first.Bold, first.Italic, first.Code, first.Link != null ? Ink.Link : Ink.Text, runFamily, first.Strike);
                    if (line.Runs.Count > before)
                    {
                        x = line.Runs[line.Runs.Count - 1].Right;
                    }
                    else
                    {
                        x += MeasureText(text, runFamily, size, first.Bold, first.Italic);
                    }
                }
            }
            return x;
        }

        /// <summary>
        /// Flattens a cell's blocks into tokens and removes leading spaces. bold is the
        /// header-or-document bold flag passed in by RenderTable.
        /// </summary>
        private static List<InlineToken> CollectTokens(ContainerBlock container, bool bold)
        {
            var toks = new List<InlineToken>();
            CollectBlockTokens(container, bold, toks);
            // Only leading spaces are removed here; trailing spaces are dropped later when each
            // wrapped line is trimmed.
            while (toks.Count > 0 && toks[0].Space)
            {
                toks.RemoveAt(0);
            }
            return toks;
        }

        /// <summary>
        /// Leaf blocks contribute their inlines without soft-break conversion, image directory or
        /// cancellation, so images in cells stay placeholders. Nested containers recurse, and
        /// paragraphs in one cell run together with no break between them.
        /// </summary>
        private static void CollectBlockTokens(ContainerBlock container, bool bold, List<InlineToken> toks)
        {
            if (container == null)
            {
                return;
            }
            foreach (var block in container)
            {
                if (block is LeafBlock leaf && leaf.Inline != null)
                {
                    CollectInline(leaf.Inline, bold, false, false, null, toks, false, null, default, 0);
                }
                else if (block is ContainerBlock nested)
                {
                    CollectBlockTokens(nested, bold, toks);
                }
            }
        }

        /// <summary>
        /// Builds tokens for every cell, sizes the columns from their natural widths, then lays
        /// each row out as one or more text lines. It adds row borders, column separators and a
        /// TableRegion record to the output.
        /// </summary>
        private static void RenderTable(LayoutContext ctx, Table table, double contentLeft)
        {
            var rows = new List<TableRow>();
            foreach (var child in table)
                if (child is TableRow r)
                    rows.Add(r);
            if (rows.Count == 0) return;
            // The column count is that of the widest row; shorter rows are padded with empty cells
            // further down.
            int colCount = 0;
            foreach (var r in rows) colCount = Math.Max(colCount, r.Count);
            if (colCount == 0) return;
            // Cells use 0.93 × the base size for both measuring and layout.
            double cellFont = ctx.Base * 0.93;

            // Build cell tokens first and measure each column's natural width.
            var cellBlocks = new List<List<InlineToken>[]>();
            var widths = new double[colCount];
            foreach (var row in rows)
            {
                bool header = row.IsHeader;
                var cells = new List<InlineToken>[colCount];
                int ci = 0;
                foreach (var cellBlock in row)
                {
                    if (ci >= colCount) break;
                    // Header cells are collected as bold, so the column is measured wide enough
                    // for bold header text.
                    var toks = CollectTokens(cellBlock as ContainerBlock, header || ctx.Bold);
                    cells[ci] = toks;
                    // Natural width starts at 18 for cell padding, plus the unwrapped width of
                    // every token, spaces included.
                    double w = 18;
                    foreach (var t in toks)
                    {
                        if (t.Math != null)
                        {
                            // Math problems are recorded while measuring. A formula that fails
                            // adds width 0 here, but WrapTokens later lays it out as literal text.
                            if (MathToGeometry(t.Math, cellFont, false, ctx.Family, out double mw, out _) == null)
                                ctx.RecordMathIssue(t.Math, false);
                            else if (LooksLikeDegradedMath(t.Math))
                                ctx.RecordMathIssue(t.Math, true);
                            w += mw;
                        }
                        else
                        {
                            w += MeasureText(t.Text, t.Code ? CodeFamily : ctx.Family, cellFont, t.Bold, t.Italic);
                        }
                    }
                    if (w > widths[ci]) widths[ci] = w;
                    ci++;
                }
                for (; ci < colCount; ci++)
                {
                    cells[ci] = new List<InlineToken>();
                }
                cellBlocks.Add(cells);
            }

            // The table may use the space from its indent to the layout width, at least 60.
            double maxW = Math.Max(60, ctx.MaxW - contentLeft);
            // Cap each column at a readable width; if the capped table is wider than the container all columns
            // shrink together, otherwise the spare width goes to the columns that wanted more.
            var maxColW = new double[colCount];
            // The per-column cap lies between 44 and 72. For example, 600 wide with 3 columns
            // gives min(72, 200) = 72; 20 columns give max(44, 30) = 44.
            double naturalCap = Math.Max(44, Math.Min(72, maxW / Math.Max(1, colCount)));
            for (int c = 0; c < colCount; c++)
            {
                maxColW[c] = Math.Max(44, Math.Min(widths[c], naturalCap));
            }
            double naturalWidth = maxColW.Sum();
            // When even the capped columns do not fit, all shrink by one factor. With 20 columns
            // of 44 in 600, the factor is 600 / 880 ≈ 0.68, so each column is 30.
            if (naturalWidth >= maxW)
            {
                double tableScale = maxW / Math.Max(1, naturalWidth);
                for (int c = 0; c < colCount; c++)
                    widths[c] = maxColW[c] * tableScale;
            }
            else
            {
                // Otherwise the spare width goes to the columns that wanted more, in proportion.
                // Example: natural widths 30, 200, 400 in 600 cap to 44, 72, 72 (sum 188). The
                // excess is 0, 128, 328 and the spare is 412, giving 44, ≈187.6 and ≈368.4.
                double slack = 0;
                var extra = new double[colCount];
                for (int c = 0; c < colCount; c++)
                {
                    extra[c] = Math.Max(0, widths[c] - maxColW[c]);
                    slack += extra[c];
                }
                double spare = Math.Min(maxW - naturalWidth, slack);
                for (int c = 0; c < colCount; c++)
                    widths[c] = maxColW[c] + (slack > 0 ? spare * extra[c] / slack : 0);
            }
            // Later borders and separators use this sum, which equals maxW in the shrink case and
            // when all excess fits.
            double tableWidth = widths.Sum();

            var aligns = new TableColumnAlign[colCount];
            // Alignment comes from the pipe-table delimiter row. A missing definition, or any
            // exception while reading one, leaves the default, which is laid out like left
            // alignment.
            try
            {
                for (int c = 0; c < colCount && c < table.ColumnDefinitions.Count; c++)
                {
                    aligns[c] = table.ColumnDefinitions[c].Alignment.GetValueOrDefault();
                }
            }
            catch
            {
            }

            // Tables get 0.3 × base of space above and 0.35 × base below, like code blocks.
            AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.3 : 0);
            // Every wrapped cell line in a row shares this height, 1.6 × the cell font.
            double rowH = cellFont * 1.6;
            double tableTop = ctx.CursorY;

            // Table ids are 1-based positions in Output.Tables, assigned before the table is
            // added.
            int tableId = ctx.Output.Tables.Count + 1;
            bool hasHeader = false;
            double headerTop = tableTop;
            double headerBottom = tableTop;

            // outer top border
            var border = Color.FromRgb(0xC8, 0xCE, 0xD8);
            // The horizontal borders span exactly the column widths' sum from contentLeft, not the
            // layout width.
            ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft, StartY = tableTop, EndX = contentLeft + tableWidth, EndY = tableTop, Thickness = 1, Color = border });

            for (int r = 0; r < rows.Count; r++)
            {
                double rowTop = ctx.CursorY;
                ctx.BeginBlock(rows[r].IsHeader ? RichBlockKind.TableHeader : RichBlockKind.TableBody, 0);
                // NewLine reads CurTableId and CurTableRow, so each row's lines carry the table id
                // and row index; both are reset to −1 after the table.
                ctx.CurTableId = tableId;
                ctx.CurTableRow = r;

                // Wrap each cell to its column width; find how many visual lines this row needs
                var cellLine = new List<List<MeasuredToken>>[colCount];
                int rowMaxLines = 1;
                for (int c = 0; c < colCount; c++)
                {
                    // Cells wrap to the column width minus 10 (5 of padding each side), and the
                    // row gets as many lines as its tallest cell.
                    cellLine[c] = WrapTokens(cellBlocks[r][c], widths[c] - 10, ctx.Family, cellFont);
                    if (cellLine[c].Count > rowMaxLines) rowMaxLines = cellLine[c].Count;
                }

                // Each visual line of the row is one TextLine holding runs from every column at
                // their own x positions.
                for (int lineIndex = 0; lineIndex < rowMaxLines; lineIndex++)
                {
                    var line = NewLine(ctx, contentLeft, rowH);
                    double x = contentLeft;
                    for (int c = 0; c < colCount; c++)
                    {
                        // Shorter cells leave their later lines blank in that column.
                        if (lineIndex < cellLine[c].Count && cellLine[c][lineIndex].Count > 0)
                        {
                            double textW = TokenRunWidth(cellLine[c][lineIndex], cellFont, ctx.Family);
                            double cellX = x + 5;
                            // Example for a column 120 wide with text 40 wide: left puts the text
                            // at x + 5, centre at x + 40, right at x + 75 (120 − 5 − 40). The
                            // Math.Max keeps at least 5 of padding when the text fills the column.
                            if (aligns[c] == TableColumnAlign.Center)
                            {
                                cellX = x + Math.Max(5, (widths[c] - textW) / 2);
                            }
                            else if (aligns[c] == TableColumnAlign.Right)
                            {
                                cellX = x + Math.Max(5, widths[c] - 5 - textW);
                            }
                            AppendWrappedTokens(line, cellLine[c][lineIndex], cellX, cellFont, ctx.Family);
                        }
                        x += widths[c];
                    }
                    FlushLine(ctx, line);
                }

                // The first header row fixes HeaderTop and each later header row moves
                // HeaderBottom down, so several header rows form one range.
                if (rows[r].IsHeader)
                {
                    if (!hasHeader)
                        headerTop = rowTop;
                    hasHeader = true;
                    headerBottom = ctx.CursorY;
                }

                // bottom border of each row except the last
                if (r < rows.Count - 1)
                {
                    ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft, StartY = ctx.CursorY, EndX = contentLeft + tableWidth, EndY = ctx.CursorY, Thickness = 1, Color = border });
                }
            }
            // outer bottom border + column separators (drawn across all rows at once for crisp lines)
            ctx.Output.Strokes.Add(new LineStroke { StartX = contentLeft, StartY = ctx.CursorY, EndX = contentLeft + tableWidth, EndY = ctx.CursorY, Thickness = 1, Color = border });
            double tableBottom = ctx.CursorY;
            double sepX2 = contentLeft;
            // Draws colCount + 1 separators: the left outer edge, each inner boundary, and the
            // right edge at contentLeft + tableWidth.
            for (int c = 0; c <= colCount; c++)
            {
                ctx.Output.Strokes.Add(new LineStroke { StartX = sepX2, StartY = tableTop, EndX = sepX2, EndY = tableBottom, Thickness = 1,
                                                         Color = border });
                if (c < colCount) sepX2 += widths[c];
            }
            // Without a header row the header range is empty: top and bottom both equal the table
            // top.
            ctx.Output.Tables.Add(new TableRegion
            {
                Id = tableId,
                Top = tableTop,
                Bottom = tableBottom,
                HeaderTop = hasHeader ? headerTop : tableTop,
                HeaderBottom = hasHeader ? headerBottom : tableTop,
            });
            // Clearing the table tags keeps later lines from being attributed to this table.
            ctx.CurTableId = -1;
            ctx.CurTableRow = -1;
            // Tables widen MaxRight explicitly because their right border can lie beyond the last
            // text run.
            if (contentLeft + tableWidth > ctx.MaxRight) ctx.MaxRight = contentLeft + tableWidth;
            AddGap(ctx, ctx.Base * 0.35);
        }

        #endregion
        #region Inline

        /// <summary>Flatten inline content to plain text (heading outline, image alt text).</summary>
        private static string InlineToPlain(ContainerInline c)
        {
            // Entry used for heading outline text and image alt text; the result is trimmed.
            var sb = new StringBuilder();
            InlineToPlain(c, sb, 0);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Recurses into containers up to MaxInlineDepth, then finishes that subtree with the
        /// stack-based overload. Line breaks become spaces and an HTML tag whose text contains "br"
        /// adds a space. Links and images contribute their child text; autolinks contribute their
        /// URL.
        /// </summary>
        private static void InlineToPlain(ContainerInline root, StringBuilder sb, int depth = 0)
        {
            if (root == null) return;
            foreach (var n in root)
            {
                if (n is LiteralInline t) sb.Append(t.Content.ToString());
                else if (n is CodeInline code) sb.Append(code.Content);
                else if (n is MathInline m) sb.Append('$').Append(m.Content.ToString()).Append('$');
                else if (n is HtmlEntityInline e) sb.Append(e.Transcoded.ToString());
                else if (n is AutolinkInline a) sb.Append(a.Url ?? "");
                else if (n is LineBreakInline) sb.Append(' ');
                else if (n is HtmlInline hi)
                {
                    // Other HTML inline tags add nothing, so <b>x</b> flattens to x.
                    if (hi.Tag != null && hi.Tag.IndexOf("br", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sb.Append(' ');
                    }
                }
                else if (n is ContainerInline ci)
                {
                    // At the depth limit the rest of the subtree goes to the overload without a
                    // depth argument, which walks it with an explicit stack.
                    if (depth >= MaxInlineDepth)
                        InlineToPlain(ci, sb);
                    else
                        InlineToPlain(ci, sb, depth + 1);
                }
            }
        }

        /// <summary>Iterative — deep emphasis/link nesting must never blow the stack.</summary>
        private static void InlineToPlain(ContainerInline root, StringBuilder sb)
        {
            // Walks the subtree with an explicit stack instead of recursion; children are pushed
            // in reverse so they pop in document order.
            if (root == null) return;
            var stack = new Stack<Inline>();
            PushChildrenReversed(root, stack);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n is LiteralInline t) sb.Append(t.Content.ToString());
                else if (n is CodeInline code) sb.Append(code.Content);
                else if (n is MathInline m) sb.Append('$').Append(m.Content.ToString()).Append('$');
                else if (n is HtmlEntityInline e) sb.Append(e.Transcoded.ToString());
                else if (n is AutolinkInline a) sb.Append(a.Url ?? "");
                else if (n is LineBreakInline) sb.Append(' ');
                else if (n is ContainerInline ci) PushChildrenReversed(ci, stack);
            }
        }

        /// <summary>
        /// The first pass counts the siblings so the array can be sized. The chain can only be
        /// walked forwards, so the nodes are stored and then pushed last-first.
        /// </summary>
        private static void PushChildrenReversed(ContainerInline parent, Stack<Inline> stack)
        {
            int count = 0;
            for (var ch = parent.FirstChild; ch != null; ch = ch.NextSibling) count++;
            if (count == 0) return;
            var nodes = new Inline[count];
            int i = 0;
            for (var ch = parent.FirstChild; ch != null; ch = ch.NextSibling) nodes[i++] = ch;
            for (int k = count - 1; k >= 0; k--) stack.Push(nodes[k]);
        }

        /// <summary>Block-level HTML. Comments, processing instructions, doctypes and CDATA are skipped; a
        /// <c>&lt;pre&gt;</c> / <c>&lt;textarea&gt;</c> block renders as code; other markup is reduced to text, with
        /// <c>&lt;img&gt;</c> alt text and <c>&lt;br&gt;</c> line breaks kept.</summary>
        private static void RenderHtmlBlock(LayoutContext ctx, HtmlBlock block, double contentLeft, Ink ink)
        {
            // Renders one block-level HTML node as text lines, as preformatted code, or not at
            // all, depending on its CommonMark HTML block type.
            string raw;
            try
            {
                raw = block.Lines.ToString() ?? "";
            }
            catch
            {
                raw = "";
            }
            // An HTML block whose lines cannot be read, or that is empty, produces nothing.
            if (raw.Length == 0) return;

            var type = block.Type;
            // Comments, doctypes, CDATA and processing instructions produce no output at all.
            if (type == HtmlBlockType.DocumentType || type == HtmlBlockType.CData || type == HtmlBlockType.Comment ||
                type == HtmlBlockType.ProcessingInstruction)
            {
                return;
            }
            // Script, style, pre and textarea share one HTML block type. Only pre and textarea are
            // shown, as code, so script and style contents are dropped.
            if (type == HtmlBlockType.ScriptPreOrStyle)
            {
                if (HtmlBlockStarts(raw, "pre") || HtmlBlockStarts(raw, "textarea"))
                {
                    RenderHtmlPreformatted(ctx, raw, contentLeft);
                }
                return;
            }

            // <img> tags are replaced with their alt placeholder before the generic tag strip
            // below would delete them.
            string text = Regex.Replace(raw, @"<img\b[^>]*>", m => HtmlImgAltMarker(m), RegexOptions.IgnoreCase);
            // <br> variants and the listed closing block tags become newlines before tag
            // stripping, so the text keeps its line structure.
            text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            // For example, "<p>a</p><p>b</p>" becomes "a" and "b" on separate lines.
            text = Regex.Replace(text, @"</(p|div|li|tr|h[1-6]|table|blockquote|pre)>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", "");
            // Entities are decoded only after tags are stripped, so a decoded "&lt;b&gt;" shows as
            // "<b>" instead of being removed as a tag.
            text = System.Net.WebUtility.HtmlDecode(text).Replace("\r\n", "\n").Replace('\r', '\n');
            // Runs of spaces and tabs collapse to one space, and three or more newlines collapse
            // to one blank line. Blank lines are skipped below anyway.
            text = Regex.Replace(text, @"[ \t]+", " ");
            text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
            if (text.Length == 0) return;

            bool first = true;
            // Each non-empty line becomes its own Body block laid out by RenderInlines. Only the
            // first gets the paragraph gap, so the following lines stack without spacing.
            foreach (var line in text.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0) continue;
                // first becomes false only after a non-empty line, so leading blank lines do not
                // use up the gap.
                if (first) AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.45 : 0);
                ctx.BeginBlock(RichBlockKind.Body, 0);
                var container = new ContainerInline();
                container.AppendChild(new LiteralInline(l));
                RenderInlines(ctx, container, contentLeft, contentLeft, ctx.Base, ctx.Bold, italic: false, ink, ctx.Base * 1.5);
                first = false;
            }
        }

        /// <summary>Checks only the first non-blank line — the rest of a <c>&lt;pre&gt;</c> block is code and may
        /// contain a literal <c>&lt;pre&gt;</c> tag without changing how the whole block renders.</summary>
        private static bool HtmlBlockStarts(string raw, string tag)
        {
            // Returns the result for the first non-blank line; a non-blank line that does not
            // start with '<' means the block does not start with the tag.
            foreach (var line in raw.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (!t.StartsWith("<", StringComparison.Ordinal)) return false;
                int gt = t.IndexOfAny(new[] { '>', ' ', '\t', '/' });
                // The tag name ends at '>', a blank or '/'. "<pre class=x>" and "<pre>" both give
                // "pre". "</pre>" has '/' at index 1, so its name becomes "/pre>", which matches
                // nothing.
                string name = gt > 1 ? t.Substring(1, gt - 1)
                              : gt < 0 ? (t.Length > 1 ? t.Substring(1) : "") : t.Substring(1);
                return string.Equals(name, tag, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private static string HtmlImgAltMarker(Match m)
        {
            // Reads the alt value in double-quoted, single-quoted or unquoted form. Only one of
            // the three groups can match, so joining them yields that value. The result is a
            // localised image placeholder that includes the alt text when present.
            var altMatch = Regex.Match(m.Value, @"\balt\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
            string alt = altMatch.Success ? System.Net.WebUtility.HtmlDecode(
                altMatch.Groups[1].Value + altMatch.Groups[2].Value + altMatch.Groups[3].Value).Trim() : "";
            return string.IsNullOrEmpty(alt) ? TelraNia.Localizer.T("[图片]") : TelraNia.Localizer.Tf("[图片：{0}]", alt);
        }

        private static void RenderHtmlPreformatted(LayoutContext ctx, string raw, double contentLeft)
        {
            // Unlike RenderHtmlBlock, every tag is simply removed and whitespace is kept, so
            // spacing inside <pre> survives.
            string text = Regex.Replace(raw, @"<img\b[^>]*>", m => HtmlImgAltMarker(m), RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", "");
            text = System.Net.WebUtility.HtmlDecode(text).Replace("\r\n", "\n").Replace('\r', '\n');
            // Only leading and trailing newlines are trimmed; leading spaces on the first line are
            // kept as indentation.
            text = text.Trim('\n');
            if (text.Trim().Length == 0)
                return;

            ctx.BeginBlock(RichBlockKind.Code, 0);
            double codeSize = ctx.Base * CodeSizeRatio;
            double lineH = codeSize * 1.45;

            AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.3 : 0);
            double top = ctx.CursorY;
            ctx.CursorY += codeSize * 0.35;

            // Each line becomes one single-colour code row; HTML preformatted text gets no syntax
            // highlighting.
            foreach (var line in text.Split('\n'))
            {
                RenderCodeLine(ctx, line, contentLeft + 8, codeSize, lineH);
            }
            ctx.CursorY += codeSize * 0.35;
            // The band carries the decoded text with \n line ends, while RenderCodeBlock stores
            // \r\n.
            ctx.Output.Bands.Add(new ColorBlock
            {
                Left = contentLeft,
                Top = top,
                Width = Math.Max(40, ctx.MaxW - contentLeft),
                Height = ctx.CursorY - top,
                Color = Color.FromRgb(0xF3, 0xF4, 0xF6),
                Text = text,
            });
            AddGap(ctx, ctx.Base * 0.35);
        }

        #endregion
        #region Math

        /// <summary>
        /// Convenience overload for callers that only need the size; the baseline offset is
        /// discarded.
        /// </summary>
        private static Geometry MathToGeometry(string tex, double size, bool display, string family, out double width, out double height)
        {
            return MathToGeometry(tex, size, display, family, out width, out height, out _);
        }

        /// <summary>Renders TeX to a frozen geometry at origin (0,0); results, including failures, are cached.</summary>
        private static Geometry MathToGeometry(string tex, double size, bool display, string family, out double width, out double height, out double baseline)
        {
            // The outputs are zeroed first, so every early return reports a zero size.
            width = height = baseline = 0;
            if (string.IsNullOrEmpty(tex) || !(size > 0))
            {
                return null;
            }
            // Formulas over 4096 characters, or with braces nested deeper than 64, are refused
            // before parsing. These refusals are not cached and are checked again on every call.
            if (tex.Length > 4096)
            {
                return null;
            }
            // Braces are counted per character, so the nesting check costs one pass over the
            // formula.
            int depth = 0;
            int maxDepth = 0;
            foreach (char c in tex)
            {
                if (c == '{')
                {
                    depth++;
                    if (depth > maxDepth) maxDepth = depth;
                }
                else if (c == '}' && depth > 0)
                {
                    // Unmatched closing braces do not push the depth below zero, so they cannot
                    // offset later opening braces.
                    depth--;
                }
                if (maxDepth > 64)
                {
                    return null;
                }
            }
            // The cache key includes display mode, the size rounded to two decimals, and the font
            // family, because all three change the rendered geometry.
            string key = MathCacheKey(tex, size, display, family);
            lock (MathCacheLock)
            {
                if (MathCache.TryGetValue(key, out var cached))
                {
                    width = cached.Width;
                    height = cached.Height;
                    baseline = cached.Baseline;
                    return cached.Geom;
                }
            }
            // Building happens outside the lock so a slow formula does not block other threads. A
            // failed build is stored as MathParseFailed, whose null Geom makes repeats fail
            // without parsing again.
            var built = BuildMath(tex, size, display, family) ?? MathParseFailed;
            lock (MathCacheLock)
            {
                // If another thread stored the key in the meantime, its entry is kept and this
                // call still returns its own result.
                if (!MathCache.ContainsKey(key))
                {
                    MathCache[key] = built;
                    MathCacheOrder.Enqueue(key);
                    // Eviction follows insertion order, so a formula used on every frame is still
                    // dropped once 512 newer keys have been inserted.
                    while (MathCache.Count > MathCacheCap)
                    {
                        MathCache.Remove(MathCacheOrder.Dequeue());
                    }
                }
            }
            if (built.Geom == null)
            {
                return null;
            }
            width = built.Width;
            height = built.Height;
            baseline = built.Baseline;
            return built.Geom;
        }

        /// <summary>
        /// Sizes are formatted to two decimals, so 14.001 and 14.004 both map to 14.00 and share
        /// one entry.
        /// </summary>
        private static string MathCacheKey(string tex, double size, bool display, string family)
        {
            return (display ? "D|" : "I|") + size.ToString("F2", CultureInfo.InvariantCulture) + "|" + (string.IsNullOrEmpty(family) ? "" : family) + "|" + tex;
        }

        /// <summary>
        /// Parses and renders a formula and moves it to the origin, returning null on any failure:
        /// parse exceptions, empty output, or errors while rendering.
        /// </summary>
        private static MathLayout BuildMath(string tex, double size, bool display, string family)
        {
            try
            {
                // Unsupported commands are rewritten before parsing; the null argument passes no
                // extra parse context.
                var formula = WpfTeXFormulaParser.Instance.Parse(RewriteForWpfMath(tex), null);
                string fontName = string.IsNullOrEmpty(family) ? "Arial" : family;
                // The environment is created at scale 20 with the chosen font for \text content;
                // the requested size is applied later, by RenderToGeometry.
                var env = WpfTeXEnvironment.Create(display ? XamlMath.TexStyle.Display : XamlMath.TexStyle.Text, 20, fontName, Brushes.Black, null);
                env = env with { TextFont = new TexTextFont(fontName, 20) };
                // The box height feeds the baseline calculation below; 0 means it could not be
                // read.
                double boxHeight = MeasureFormulaHeight(formula, env);
                Geometry geometry = formula.RenderToGeometry(env, size, 0, 0);
                Rect bounds = geometry.Bounds;
                // A formula that draws nothing, for example one made only of spacing commands, has
                // empty or near-zero bounds and is treated as failed.
                if (bounds.IsEmpty || bounds.Width <= 0.01 || bounds.Height <= 0.01)
                {
                    return null;
                }
                // The geometry is cloned, translated so its bounding box starts at (0,0), and
                // frozen, so one instance can be cached and drawn from any thread.
                Geometry placed = geometry.Clone();
                placed.Transform = new TranslateTransform(-bounds.X, -bounds.Y);
                placed.Freeze();
                // The box height scaled by the size gives the baseline's offset from the render
                // origin. bounds.Y is subtracted because the geometry was shifted up by it.
                // Without a box height, the baseline falls at 75% of the bounds height, and the
                // result is clamped to the bounds.
                double baseline = boxHeight > 0 ? boxHeight * size - bounds.Y : bounds.Height * 0.75;
                if (baseline < 0)
                {
                    baseline = 0;
                }
                if (baseline > bounds.Height)
                {
                    baseline = bounds.Height;
                }
                return new MathLayout { Geom = placed, Width = bounds.Width, Height = bounds.Height, Baseline = baseline };
            }
            catch (XamlMath.Exceptions.TexException)
            {
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Height of the formula's box above the baseline, read through the non-public box API.</summary>
        private static double MeasureFormulaHeight(XamlMath.TexFormula formula, XamlMath.TexEnvironment env)
        {
            // CreateBox and the box's Height are found once by reflection. If either is missing or
            // the call throws, 0 is returned and BuildMath uses its 75% fallback.
            if (MiCreateBox == null || PiBoxHeight == null)
            {
                return 0;
            }
            try
            {
                // CreateBox is called with the same environment the formula is rendered with, so
                // the height matches the rendered style.
                object box = MiCreateBox.Invoke(formula, new object[] { env });
                return box == null ? 0 : (double)PiBoxHeight.GetValue(box, null);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Maps commands the math renderer does not support onto supported equivalents.</summary>
        private static string RewriteForWpfMath(string tex)
        {
            // Formulas with no backslash contain no commands and are returned unchanged.
            if (string.IsNullOrEmpty(tex) || tex.IndexOf('\\') < 0)
            {
                return tex;
            }
            // \mathbf{x} with simple, unbraced content becomes \mathrm{x}, keeping the letters
            // upright.
            tex = Regex.Replace(tex, @"\\mathbf\s*\{([^{}]*)\}", @"\mathrm{$1}");
            // Any remaining \mathbf, along with \boldsymbol, \bm and \displaystyle, is removed, so
            // \boldsymbol\alpha renders as a plain \alpha.
            tex = Regex.Replace(tex, @"\\(?:mathbf|boldsymbol|bm|displaystyle)\b", "");
            tex = Regex.Replace(tex, @"\\textbf\b", @"\text");
            tex = Regex.Replace(tex, @"\\(?:mathbb|operatorname)\b", @"\mathrm");
            // \text{…} right after _ or ^ becomes \mathrm{…} when its content is ASCII, e.g.
            // x_{\text{max}} becomes x_{\mathrm{max}}; non-ASCII text is left as \text.
            tex = Regex.Replace(tex, @"(?<=[_^]\{?)\\text\{([^{}]*)\}",
                                m => IsAscii(m.Groups[1].Value) ? @"\mathrm{" + m.Groups[1].Value + "}" : m.Value);
            return tex;
        }

        /// <summary>
        /// Empty text counts as not ASCII, so an empty \text{} is never rewritten to \mathrm{}.
        /// </summary>
        private static bool IsAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (char c in text)
            {
                if (c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Flags formulas using commands that RewriteForWpfMath removes or replaces, which
        /// therefore render without their intended styling.
        /// </summary>
        private static bool LooksLikeDegradedMath(string tex)
        {
            return !string.IsNullOrEmpty(tex) && tex.IndexOf('\\') >= 0 && DegradedMathCommand.IsMatch(tex);
        }

        /// <summary>
        /// Renders a $$ math block as one centred formula line. If it does not fit, it is scaled
        /// down; if it fails, it falls back to literal $…$ text.
        /// </summary>
        private static void RenderMathBlock(LayoutContext ctx, MathBlock block, double contentLeft, Ink ink)
        {
            string tex;
            try
            {
                tex = block.Lines.ToString() ?? "";
            }
            catch
            {
                tex = "";
            }
            // Leading and trailing whitespace, including the newlines around $$, is removed; an
            // empty block produces nothing.
            tex = tex.Trim();
            if (tex.Length == 0)
            {
                return;
            }
            // BeginBlock runs before the gap, so the formula line and any fallback text share this
            // Body block id.
            ctx.BeginBlock(RichBlockKind.Body, 0);
            AddGap(ctx, ctx.CursorY > 0 ? ctx.Base * 0.45 : 0);
            // Centring and downscaling use the width from the indent to the layout edge, at least
            // 60.
            double available = Math.Max(60, ctx.MaxW - contentLeft);
            double size = ctx.Base * 1.05;
            var geom = MathToGeometry(tex, size, true, ctx.Family, out double w, out double h, out double baseline);
            // An overwide formula is rendered again at a proportionally smaller size. Example:
            // base 14 gives size 14.7; a width of 500 in 400 available gives 14.7 × 400 / 500 =
            // 11.76.
            if (geom != null && w > available)
            {
                size = Math.Max(1, size * available / w);
                geom = MathToGeometry(tex, size, true, ctx.Family, out w, out h, out baseline);
            }
            if (geom == null)
            {
                ctx.RecordMathIssue(tex, false);
            }
            else if (LooksLikeDegradedMath(tex))
            {
                ctx.RecordMathIssue(tex, true);
            }
            // Fallback: the source is laid out as $…$ text in a normal paragraph line.
            if (geom == null)
            {
                var container = new ContainerInline();
                container.AppendChild(new LiteralInline("$" + tex + "$"));
                RenderInlines(ctx, container, contentLeft, contentLeft, ctx.Base, ctx.Bold, false, ink, ctx.Base * 1.5);
                return;
            }
            // The formula's top sits 2 below the cursor and the line is h + 4 tall, leaving 2
            // above and below.
            double top = ctx.CursorY;
            var line = NewLine(ctx, contentLeft, h + 4);
            line.Baseline = top + 2 + baseline;
            line.Height = h + 4;
            // The run is centred in the available width; an overflowing formula starts at the
            // indent instead, since the offset cannot go negative.
            line.Runs.Add(new TextRun { Text = "", Left = contentLeft + Math.Max(0, (available - w) / 2), Width = w, Size = size, Math = geom, MathH = h,
                                        MathBaseline = baseline, MathTop = top + 2, Ink = ink, Family = ctx.Family });
            FlushLine(ctx, line);
            AddGap(ctx, ctx.Base * 0.4);
        }

        #endregion
        #region Lines and runs

        /// <summary>
        /// Starts a line at the current cursor. The default baseline is 78% of the height down,
        /// e.g. a 21-high line has its baseline 16.38 below Top. The line copies the current block,
        /// heading and table tags from the context, so those must be set before lines are created.
        /// </summary>
        private static TextLine NewLine(LayoutContext ctx, double left, double height)
        {
            return new TextLine
            {
                Left = 0,
                Top = ctx.CursorY,
                Height = height,
                Baseline = ctx.CursorY + height * 0.78,
                Kind = ctx.CurKind,
                BlockId = ctx.CurBlockId,
                HeadingLevel = ctx.CurHeadingLevel,
                TableId = ctx.CurTableId,
                TableRowIndex = ctx.CurTableRow,
            };
        }

        /// <summary>Grows a line so an inline formula fits: lowers the baseline and extends the height as needed.</summary>
        private static void FitMathInLine(TextLine line, double mathH, double mathBaseline)
        {
            // The method works from the formula's height and its baseline offset from the top, and
            // does nothing when the height is zero or not a number.
            if (line == null || !(mathH > 0))
            {
                return;
            }
            // The baseline drops when the formula's part above the baseline, plus 2 of padding, is
            // taller than the room above the current baseline.
            double baseline = Math.Max(line.Baseline, line.Top + 2 + mathBaseline);
            // Descent is the deepest part below the baseline among this formula and any earlier
            // formula on the line.
            double descent = Math.Max(0, mathH - mathBaseline);
            for (int i = 0; i < line.Runs.Count; i++)
            {
                var run = line.Runs[i];
                if (run.Math != null)
                {
                    descent = Math.Max(descent, run.MathH - run.MathBaseline);
                }
            }
            // Example: Top 100, Height 24, Baseline 118.72 and a formula 20 high with baseline 16.
            // The baseline stays 118.72, descent is 4, and the height grows to 18.72 + 4 + 2 =
            // 24.72.
            double height = Math.Max(line.Height, baseline - line.Top + descent + 2);
            if (baseline == line.Baseline && height == line.Height)
            {
                return;
            }
            line.Baseline = baseline;
            line.Height = height;
            // When the baseline moves, every formula already on the line is moved to sit on the
            // new baseline.
            for (int i = 0; i < line.Runs.Count; i++)
            {
                var run = line.Runs[i];
                if (run.Math != null)
                {
                    run.MathTop = baseline - run.MathBaseline;
                }
            }
        }

        /// <summary>
        /// Finishes a line: drops trailing whitespace runs, stores the line if anything is left,
        /// and advances the cursor either way.
        /// </summary>
        private static void FlushLine(LayoutContext ctx, TextLine line)
        {
            while (line.Runs.Count > 0)
            {
                var last = line.Runs[line.Runs.Count - 1];
                // Formulas, images and runs containing a non-breaking space count as content and
                // stop the trimming.
                if (last.Math != null || last.ImageBytes != null || last.Text.Trim().Length != 0 || last.Text.IndexOf('\u00A0') >= 0)
                {
                    break;
                }
                line.Runs.RemoveAt(line.Runs.Count - 1);
            }
            if (line.Runs.Count == 0)
            {
                // An empty line still advances the cursor: its full height when KeepEmptyHeight is
                // set, otherwise max(half its height, 0.6 × base). Two hard breaks in a row at
                // base 14 and height 21 therefore add 10.5.
                ctx.CursorY += line.KeepEmptyHeight ? line.Height : Math.Max(line.Height * 0.5, ctx.Base * 0.6);
                return;
            }
            // Right is the furthest run end. Only stored lines widen the document's MaxRight.
            line.Right = line.Runs.Max(r => r.Right);
            if (line.Right > ctx.MaxRight)
            {
                ctx.MaxRight = line.Right;
            }
            ctx.Output.Lines.Add(line);
            ctx.CursorY += line.Height;
        }

        /// <summary>
        /// Adds text as one or more runs starting at x. Symbol and emoji pieces become separate
        /// runs, each measured on its own and placed right after the previous one.
        /// </summary>
        private static void AppendText(TextLine line, string text, double x, double size, bool bold, bool italic, bool code, Ink ink, string family, bool strike = false, string link = null)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Each piece gets its own measured width, which matters for symbols MeasureText sizes
            // through GlyphRenderer.
            foreach (string part in SplitSymbolRuns(text))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                double w = MeasureText(part, family ?? "", size, bold, italic);
                line.Runs.Add(new TextRun { Text = part, Left = x, Width = w, Size = size, Bold = bold, Italic = italic, Code = code, Ink = ink, Family = family, Strike = strike, Link = link });
                x += w;
            }
        }

        /// <summary>General punctuation, arrows, math operators, technical and misc symbols (U+2000–U+2BFF).</summary>
        internal static bool IsWideSymbol(char c)
        {
            // Text containing any of these characters is split by SplitSymbolRuns so each such
            // symbol gets its own run.
            return c >= 0x2000 && c <= 0x2BFF;
        }

        /// <summary>
        /// Variation selectors VS1 to VS16; SplitSymbolRuns keeps them attached to the symbol
        /// before them.
        /// </summary>
        private static bool IsVariationSelector(char c)
        {
            return c >= 0xFE00 && c <= 0xFE0F;
        }

        /// <summary>Splits text so each symbol or emoji (with its variation selectors) becomes its own run.</summary>
        private static IEnumerable<string> SplitSymbolRuns(string text)
        {
            // First pass: look for any symbol or supplementary-plane character at U+1F000 or
            // above. Without one, the text is returned as a single piece.
            bool hasSymbol = false;
            for (int i = 0; i < text.Length && !hasSymbol; i++)
            {
                char c = text[i];
                hasSymbol = IsWideSymbol(c) ||
                            (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) &&
                             char.ConvertToUtf32(c, text[i + 1]) >= 0x1F000);
            }
            // The fast path yields the original string, so ordinary text makes no extra
            // allocations.
            if (!hasSymbol)
            {
                yield return text;
                yield break;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A valid surrogate pair at U+1F000 or above counts as an emoji and stays together
                // as one unit.
                bool emoji = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) &&
                             char.ConvertToUtf32(c, text[i + 1]) >= 0x1F000;
                if (!IsWideSymbol(c) && !emoji)
                {
                    sb.Append(c);
                    continue;
                }
                if (sb.Length > 0)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
                sb.Append(c);
                if (emoji)
                {
                    sb.Append(text[i + 1]);
                    i++;
                }
                // Following variation selectors join the symbol's piece. For example, "a★", VS16,
                // "b" splits into "a", "★" plus VS16, and "b".
                while (i + 1 < text.Length && IsVariationSelector(text[i + 1]))
                {
                    sb.Append(text[i + 1]);
                    i++;
                }
                yield return sb.ToString();
                sb.Clear();
            }
            if (sb.Length > 0)
            {
                yield return sb.ToString();
            }
        }

        /// <summary>Lays out one paragraph of inlines: first line starts at <paramref name="firstX"/>, wrapped lines at
        /// <paramref name="wrapX"/>; an optional list marker is drawn at <paramref name="markerX"/>.</summary>
        private static void RenderInlines(LayoutContext ctx, ContainerInline container, double firstX, double wrapX, double size, bool bold, bool italic, Ink ink,
                                          double lineHeight, string marker = null, double markerX = 0)
        {
            // Tokens are collected with the context's soft-break mode, image directory and
            // cancellation token; MergeTightPunct then joins punctuation to its neighbours before
            // anything is measured.
            var toks = new List<InlineToken>();
            if (container != null)
            {
                CollectInline(container, bold, italic, false, null, toks, ctx.SoftBreakAsHard, ctx.ImageBaseDir, ctx.Cancel, 0);
            }
            MergeTightPunct(toks);
            // An empty paragraph without a marker produces no line and adds no height.
            if (toks.Count == 0 && string.IsNullOrEmpty(marker))
            {
                return;
            }
            // The first line starts at firstX; a list marker, if given, is drawn at markerX on
            // that line.
            var line = NewLine(ctx, firstX, lineHeight);
            if (!string.IsNullOrEmpty(marker))
            {
                AppendText(line, marker, markerX, size, bold, false, false, ink, ctx.Family);
            }
            double x = firstX;
            // The marker counts as content, so a first word too wide for the rest of the line
            // moves to the next line and leaves the marker alone on the first.
            bool lineHasContent = !string.IsNullOrEmpty(marker);
            int count = 0;

            void WrapLine()
            {
                FlushLine(ctx, line);
                line = NewLine(ctx, wrapX, lineHeight);
                x = wrapX;
                lineHasContent = false;
            }

            foreach (var tok in toks)
            {
                // Cancellation is checked every 64 tokens, which keeps the check cheap in long
                // paragraphs.
                if ((++count & 63) == 0 && ctx.Cancel.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ctx.Cancel);
                }
                // A hard break flushes the current line and starts the next one at wrapX.
                if (tok.Break)
                {
                    WrapLine();
                    continue;
                }
                if (tok.ImageBytes != null)
                {
                    // Images are scaled to the width left on the line, then capped at 560 high. A
                    // 1200×900 image in 600 becomes 600×450; a 400×1000 image becomes 224×560.
                    double available = Math.Max(60, ctx.MaxW - (lineHasContent ? x : firstX));
                    double imgW = Math.Min(tok.ImageW, available);
                    double imgH = tok.ImageH * (imgW / Math.Max(1, tok.ImageW));
                    // The height cap shrinks the width by the same factor, so the aspect ratio is
                    // kept.
                    if (imgH > MaxImageHeight)
                    {
                        double scale = MaxImageHeight / imgH;
                        imgH = MaxImageHeight;
                        imgW *= scale;
                    }
                    // An image moves to a new line only when the current line already has content;
                    // the 0.5 tolerance absorbs rounding.
                    if (lineHasContent && x + imgW > ctx.MaxW + 0.5)
                    {
                        WrapLine();
                    }
                    var img = new TextRun { Text = "", Left = x, Width = imgW, Size = size, ImgH = imgH, ImageBytes = tok.ImageBytes, Ink = ink, Family = ctx.Family };
                    // The image's top is 1 below the line top, which was fixed when the line was
                    // created, so it cannot change after a wrap.
                    img.ImgTop = line.Top + 1;
                    line.Runs.Add(img);
                    line.Height = Math.Max(line.Height, imgH + 2);
                    // The baseline moves down to the image's bottom, so text on the same line sits
                    // along the image's lower edge.
                    line.Baseline = Math.Max(line.Baseline, img.ImgTop + imgH);
                    x += imgW;
                    lineHasContent = true;
                }
                else if (tok.Math != null)
                {
                    // Inline formulas render at the paragraph size in text style; the result is
                    // cached per size and family.
                    var geom = MathToGeometry(tok.Math, size, false, ctx.Family, out double mw, out double mh, out double mb);
                    if (geom == null)
                    {
                        ctx.RecordMathIssue(tok.Math, false);
                        // A formula that fails is recorded and shown as its $…$ source in the
                        // paragraph's style, wrapping like a word.
                        string literal = "$" + tok.Math + "$";
                        double lw = MeasureText(literal, ctx.Family, size, tok.Bold | bold, tok.Italic | italic);
                        if (lineHasContent && x + lw > ctx.MaxW + 0.5)
                        {
                            WrapLine();
                        }
                        AppendText(line, literal, x, size, tok.Bold | bold, tok.Italic | italic, false, ink, ctx.Family, tok.Strike);
                        x += lw;
                        lineHasContent = true;
                    }
                    else
                    {
                        // A rendered formula is one unbreakable unit; if it does not fit after
                        // existing content, it starts the next line.
                        if (lineHasContent && x + mw > ctx.MaxW + 0.5)
                        {
                            WrapLine();
                        }
                        var run = new TextRun { Text = "", Left = x, Width = mw, Size = size, Math = geom, MathH = mh, MathBaseline = mb, MathTop = line.Baseline - mb,
                                                Bold = tok.Bold | bold, Italic = tok.Italic | italic, Ink = ink, Family = ctx.Family, Strike = tok.Strike };
                        line.Runs.Add(run);
                        if (LooksLikeDegradedMath(tok.Math))
                        {
                            ctx.RecordMathIssue(tok.Math, true);
                        }
                        // FitMathInLine may lower the baseline and grow the line, and moves every
                        // formula on the line, this one included, onto the new baseline.
                        FitMathInLine(line, mh, mb);
                        run.MathTop = line.Baseline - mb;
                        x += mw;
                        lineHasContent = true;
                    }
                }
                else
                {
                    double w = MeasureText(tok.Text, tok.Code ? CodeFamily : ctx.Family, size, tok.Bold | bold, tok.Italic | italic);
                    // Spaces at the start of a line are dropped. Elsewhere they become a run and
                    // advance x; FlushLine later strips any that end up trailing.
                    if (tok.Space)
                    {
                        if (lineHasContent)
                        {
                            x += w;
                            line.Runs.Add(new TextRun { Text = tok.Text, Left = x - w, Width = w, Size = size, Bold = tok.Bold | bold, Italic = tok.Italic | italic,
                                                        Code = tok.Code, Ink = ink, Family = tok.Code ? CodeFamily : ctx.Family, Strike = tok.Strike, Link = tok.Link });
                        }
                    }
                    else
                    {
                        // A word that does not fit after existing content starts a new line; a
                        // word at the start of a line is never moved, since that would leave an
                        // empty line.
                        if (lineHasContent && x + w > ctx.MaxW + 0.5)
                        {
                            WrapLine();
                        }
                        bool runBold = tok.Bold | bold;
                        bool runItalic = tok.Italic | italic;
                        string runFamily = tok.Code ? CodeFamily : ctx.Family;
                        // Link tokens are drawn in link ink whatever ink the paragraph uses,
                        // including inside muted quotes.
                        Ink runInk = tok.Link != null ? Ink.Link : ink;
                        // A word still wider than the line is cut between characters into as many
                        // line-width pieces; a long URL on a narrow line, for example, spans
                        // several lines.
                        if (x + w > ctx.MaxW + 0.5 && tok.Text.Length > 1)
                        {
                            // A single word wider than the line: break it between characters.
                            var part = new StringBuilder();
                            double partW = 0;
                            int ci = 0;
                            while (ci < tok.Text.Length)
                            {
                                // Surrogate pairs are measured and kept as one unit, so a piece
                                // boundary never falls inside a pair.
                                int step = char.IsHighSurrogate(tok.Text[ci]) && ci + 1 < tok.Text.Length && char.IsLowSurrogate(tok.Text[ci + 1]) ? 2 : 1;
                                string ch = tok.Text.Substring(ci, step);
                                double chW = MeasureText(ch, runFamily, size, runBold, runItalic);
                                if (part.Length > 0 && x + partW + chW > ctx.MaxW + 0.5)
                                {
                                    line.Runs.Add(new TextRun { Text = part.ToString(), Left = x, Width = partW, Size = size, Bold = runBold, Italic = runItalic,
                                                                Code = tok.Code, Ink = runInk, Family = runFamily, Strike = tok.Strike, Link = tok.Link });
                                    FlushLine(ctx, line);
                                    line = NewLine(ctx, wrapX, lineHeight);
                                    x = wrapX;
                                    part.Clear();
                                    partW = 0;
                                }
                                part.Append(ch);
                                partW += chW;
                                ci += step;
                            }
                            if (part.Length > 0)
                            {
                                line.Runs.Add(new TextRun { Text = part.ToString(), Left = x, Width = partW, Size = size, Bold = runBold, Italic = runItalic,
                                                            Code = tok.Code, Ink = runInk, Family = runFamily, Strike = tok.Strike, Link = tok.Link });
                                x += partW;
                            }
                            lineHasContent = true;
                        }
                        else
                        {
                            // Fitting words go through AppendText, so symbols inside them still
                            // get their own runs.
                            AppendText(line, tok.Text, x, size, runBold, runItalic, tok.Code, runInk, runFamily, tok.Strike, tok.Link);
                            x += w;
                            lineHasContent = true;
                        }
                    }
                }
            }
            FlushLine(ctx, line);
        }

        /// <summary>Whether a link target may be kept as a link.</summary>
        internal static bool IsAllowedLink(string url)
        {
            // A link target must be non-blank, at most 2048 characters after trimming, and free of
            // control characters, and it must pass the prefix test below.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            string trimmed = url.Trim();
            // Over-long targets are refused outright rather than shortened.
            if (trimmed.Length > 2048)
            {
                return false;
            }
            // Any character below U+0020 or DEL rejects the whole URL, including tabs and newlines
            // inside it.
            foreach (char c in trimmed)
            {
                if (c < ' ' || c == 127)
                {
                    return false;
                }
            }
            return HasPrefix(trimmed, "") || HasPrefix(trimmed, "") || HasPrefix(trimmed, "");
        }

        private static bool HasPrefix(string text, string prefix)
        {
            return text.Length > prefix.Length && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves an image inline to a token carrying the image bytes and size, or a placeholder text when the
        /// image is remote, unsupported, missing, too large or unreadable. Images load only relative to a base directory.
        /// </summary>
        internal static InlineToken CreateImageToken(string url, string placeholder, string baseDir)
        {
            // The token starts as the given placeholder text and gains ImageBytes only when every
            // check passes.
            var tok = new InlineToken { Text = placeholder };
            // Without a base directory nothing is loaded, whatever the URL; the given placeholder
            // is returned unchanged.
            if (string.IsNullOrEmpty(baseDir))
                return tok;
            if (string.IsNullOrWhiteSpace(url))
                return tok;

            string u = url.Trim();
            // Angle-bracket destinations such as <my image.png> are unwrapped before the checks
            // below.
            if (u.Length > 1 && u[0] == '<' && u[u.Length - 1] == '>')
            {
                u = u.Substring(1, u.Length - 2).Trim();
            }
            if (u.Length == 0)
                return tok;

            // http, https and protocol-relative // URLs are not fetched; the placeholder names the
            // URL.
            if (HasPrefix(u, "http://") || HasPrefix(u, "https://") || u.StartsWith("//", StringComparison.Ordinal))
            {
                tok.Text = TelraNia.Localizer.Tf("[远程图片未加载：{0}]", u);
                return tok;
            }
            // data: URIs and any other scheme except file: are refused with an
            // unsupported-protocol placeholder.
            if (HasPrefix(u, "data:") || (u.Contains("://") && !HasPrefix(u, "file:")))
            {
                tok.Text = TelraNia.Localizer.Tf("[图片协议不支持：{0}]", u);
                return tok;
            }

            string path = u;
            // file: URIs are converted to a local path; a malformed one gets an invalid-address
            // placeholder.
            if (HasPrefix(path, "file:"))
            {
                try { path = new Uri(path).LocalPath; }
                catch { tok.Text = TelraNia.Localizer.Tf("[图片地址无效：{0}]", u); return tok; }
            }

            // Network-share paths starting with \\, including those from file: URIs, are reported
            // as remote images and not opened.
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                tok.Text = TelraNia.Localizer.Tf("[远程图片未加载：{0}]", u);
                return tok;
            }
            try
            {
                // Relative paths are resolved against the base directory; rooted paths are used as
                // given.
                if (!Path.IsPathRooted(path))
                {
                    if (string.IsNullOrEmpty(baseDir))
                    {
                        tok.Text = TelraNia.Localizer.Tf("[图片相对路径无从解析：{0}]", u);
                        return tok;
                    }
                    path = Path.Combine(baseDir, path);
                }
                // GetFullPath resolves "." and ".." segments, so the existence and size checks see
                // the real target.
                path = Path.GetFullPath(path);
                if (!File.Exists(path))
                {
                    tok.Text = TelraNia.Localizer.Tf("[图片未找到：{0}]", u);
                    return tok;
                }
                // The size check reads file metadata only, so an oversized file is refused before
                // its bytes are loaded.
                if (new FileInfo(path).Length > MaxImageFileBytes)
                {
                    tok.Text = TelraNia.Localizer.Tf("[图片过大未加载：{0}]", u);
                    return tok;
                }
                // The whole file is read into memory once; the same bytes are later decoded by
                // both the screen and PDF painters.
                byte[] bytes = MarkdownPdfBuilder.ReadAllBytesWithRetry(path);
                double wPt, hPt;
                using (var stream = new MemoryStream(bytes))
                {
                    // OnLoad decodes the frame while the stream is open. Pixel sizes are converted
                    // to 96-DPI units: 300 px at 144 DPI becomes 200, and a missing DPI counts as
                    // 96.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    double dpiX = frame.DpiX > 0 ? frame.DpiX : 96;
                    double dpiY = frame.DpiY > 0 ? frame.DpiY : 96;
                    wPt = frame.PixelWidth * 96.0 / dpiX;
                    hPt = frame.PixelHeight * 96.0 / dpiY;
                }
                // A zero or invalid size gets its own placeholder rather than an invisible image.
                if (!(wPt > 0) || !(hPt > 0))
                {
                    tok.Text = TelraNia.Localizer.Tf("[图片尺寸无效：{0}]", u);
                    return tok;
                }
                tok.ImageBytes = bytes;
                tok.ImageW = wPt;
                tok.ImageH = hPt;
            }
            catch (Exception)
            {
                // Any failure while resolving, reading or decoding turns into the unreadable-image
                // placeholder instead of breaking the layout.
                tok.Text = TelraNia.Localizer.Tf("[图片无法读取：{0}]", u);
            }
            return tok;
        }

        /// <summary>
        /// Walks a container's inlines in order and appends tokens, carrying the inherited bold,
        /// italic, strike and link state down into nested containers.
        /// </summary>
        private static void CollectInline(ContainerInline container, bool bold, bool italic, bool strike,
                                          string link, List<InlineToken> toks, bool softBreakAsHard, string baseDir,
                                          CancellationToken cancel = default, int depth = 0)
        {
            // Children are visited through the sibling chain; recursion into nested containers
            // goes through CollectInlineIterative, which enforces the depth cap.
            for (var child = container.FirstChild; child != null; child = child.NextSibling)
            {
                // Cancellation is checked whenever the token count is a multiple of 256, which
                // includes 0, so it is checked at least once per container that starts with no
                // tokens.
                if ((toks.Count & 0xFF) == 0 && cancel.IsCancellationRequested)
                    throw new OperationCanceledException(cancel);
                if (child is LiteralInline lit)
                {
                    EmitText(lit.Content.ToString(), bold, italic, strike, link, toks);
                }
                else if (child is CodeInline cd)
                {
                    EmitCode(cd.Content, bold, italic, strike, toks);
                }
                else if (child is LineBreakInline lbi)
                {
                    // Hard breaks, and soft breaks in chat mode, become Break tokens; other soft
                    // breaks become a single space.
                    if (lbi.IsHard | softBreakAsHard)
                        toks.Add(new InlineToken { Break = true });
                    else
                        EmitText(" ", bold, italic, strike, link, toks);
                }
                else if (child is MathInline inlineMath)
                {
                    // Empty $$ content produces no token.
                    if (!string.IsNullOrEmpty(inlineMath.Content.ToString()))
                        toks.Add(new InlineToken { Math = inlineMath.Content.ToString() });
                }
                else if (child is TaskList tl)
                {
                    // Task markers become a checked or empty box character, which also stands in
                    // for the list marker (see RenderList).
                    toks.Add(new InlineToken { Text = tl.Checked ? "☑" : "⬜" });
                }
                else if (child is LinkInline li)
                {
                    if (li.IsImage)
                    {
                        // An image's alt text is its child inlines flattened; the token holds
                        // either the loaded image or placeholder text mentioning the alt.
                        string alt = InlineToPlain(li);
                        string placeholder = string.IsNullOrEmpty(alt) ? TelraNia.Localizer.T("[图片]") : TelraNia.Localizer.Tf("[图片：{0}]", alt);
                        toks.Add(CreateImageToken(li.Url, placeholder, baseDir));
                    }
                    else
                    {
                        // Link children inherit the current styles. A URL that fails IsAllowedLink
                        // is replaced by null, so the text appears as plain styled text.
                        CollectInlineIterative(li, bold, italic, strike, IsAllowedLink(li.Url) ? li.Url : null, toks, softBreakAsHard, baseDir, cancel, depth);
                    }
                }
                else if (child is AutolinkInline al)
                {
                    // An autolink shows its URL as text; a disallowed URL still shows but carries
                    // no link.
                    EmitText(al.Url ?? "", bold, italic, strike, IsAllowedLink(al.Url) ? al.Url : null, toks);
                }
                else if (child is EmphasisInline em)
                {
                    // Two or more '~' mean strikethrough. Otherwise a delimiter count of two or
                    // more means bold and exactly one means italic, so **x** is bold and _x_
                    // italic. Flags add up from outer emphasis.
                    bool strikeStyle = em.DelimiterChar == '~' && em.DelimiterCount >= 2;
                    CollectInlineIterative(em, bold || (!strikeStyle && em.DelimiterCount >= 2), italic || (!strikeStyle && em.DelimiterCount == 1), strike || strikeStyle, link, toks, softBreakAsHard, baseDir, cancel, depth);
                }
                else if (child is HtmlInline hi)
                {
                    // Only <br> among inline HTML tags has an effect; every other tag is dropped,
                    // while the text between tags still renders.
                    if (string.IsNullOrEmpty(hi.Tag))
                        continue;
                    string tag = hi.Tag.Trim();
                    if (tag.Length < 3 || tag[0] != '<' || tag[tag.Length - 1] != '>')
                        continue;
                    // Strips the angle brackets and cuts the name at '/', space or tab, so <BR/>,
                    // <br /> and <br> all become "br".
                    string name = tag.Substring(1, tag.Length - 2);
                    int stop = name.IndexOfAny(new[] { '/', ' ', '\t' });
                    if (stop >= 0)
                        name = name.Substring(0, stop);
                    // The comparison ignores case.
                    if (string.Equals(name, "br", StringComparison.OrdinalIgnoreCase))
                    {
                        toks.Add(new InlineToken { Break = true });
                    }
                }
                else if (child is HtmlEntityInline he)
                {
                    EmitText(he.Transcoded.ToString(), bold, italic, strike, link, toks);
                }
                else if (child is ContainerInline nested)
                {
                    // Other containers pass their styles through unchanged.
                    CollectInlineIterative(nested, bold, italic, strike, link, toks, softBreakAsHard, baseDir, cancel, depth);
                }
            }
        }

        /// <summary>
        /// Recursion guard: below MaxInlineDepth it recurses with depth + 1. At the limit the whole
        /// subtree is flattened to text in the current style, losing nested styling and links.
        /// </summary>
        private static void CollectInlineIterative(ContainerInline root, bool bold, bool italic, bool strike,
                                                   string link, List<InlineToken> toks, bool softBreakAsHard, string baseDir,
                                                   CancellationToken cancel, int depth)
        {
            // Flattening uses the stack-based InlineToPlain, so even an extremely deep tree costs
            // no further recursion.
            if (depth >= MaxInlineDepth)
            {
                var sb = new StringBuilder();
                InlineToPlain(root, sb);
                EmitText(sb.ToString(), bold, italic, strike, link, toks);
                return;
            }
            // Only this call increases depth, so every nesting level, whether emphasis, link or
            // container, counts once.
            CollectInline(root, bold, italic, strike, link, toks, softBreakAsHard, baseDir, cancel, depth + 1);
        }

        /// <summary>
        /// Inline code stays one token, not split at spaces or CJK characters, so it wraps as a
        /// whole unless RenderInlines must break it between characters.
        /// </summary>
        private static void EmitCode(string text, bool bold, bool italic, bool strike, List<InlineToken> toks)
        {
            if (string.IsNullOrEmpty(text)) return;
            toks.Add(new InlineToken { Text = text, Code = true, Bold = bold, Italic = italic, Strike = strike });
        }

        /// <summary>
        /// Splits text into word tokens at whitespace and around CJK characters, all in the given
        /// style. A non-breaking space is its own visible token, and runs of whitespace collapse to
        /// one Space token.
        /// </summary>
        private static void EmitText(string text, bool bold, bool italic, bool strike, string link, List<InlineToken> toks)
        {
            if (string.IsNullOrEmpty(text)) return;
            var word = new StringBuilder();
            // Ends the word being collected and adds it as a token with the current style and
            // link.
            void FlushWord()
            {
                if (word.Length == 0) return;
                toks.Add(new InlineToken { Text = word.ToString(), Bold = bold, Italic = italic, Strike = strike, Link = link });
                word.Clear();
            }
            foreach (var c in text)
            {
                // Zero-width and invisible formatting characters are dropped.
                if (c >= '\u200B' && c <= '\u200F' || c >= '\u2060' && c <= '\u206F')
                {
                    continue;
                }
                if (c == '\u00A0')
                {
                    // Non-breaking spaces stay as their own visible token.
                    FlushWord();
                    toks.Add(new InlineToken { Text = "\u00A0", Bold = bold, Italic = italic, Strike = strike, Link = link });
                }
                else if (char.IsWhiteSpace(c))
                {
                    // Tabs and newlines count as whitespace too. A Space token is added only when
                    // the list does not already end with one, even one from an earlier call, so "a
                    // \t b" gives a, one space, b.
                    FlushWord();
                    // Space tokens carry no style flags; RenderInlines ORs in the paragraph's bold
                    // and italic when measuring them.
                    if (toks.Count == 0 || !toks[toks.Count - 1].Space)
                        toks.Add(new InlineToken { Text = " ", Space = true });
                }
                else if (IsCjkWrapChar(c))
                {
                    // Each CJK character becomes its own token, so a line can break between any
                    // two of them.
                    FlushWord();
                    toks.Add(new InlineToken { Text = c.ToString(), Bold = bold, Italic = italic, Strike = strike, Link = link });
                }
                else
                {
                    // Other characters, including ASCII punctuation, build up the current word, so
                    // "end," stays one token.
                    word.Append(c);
                }
            }
            FlushWord();
        }

        #endregion
        #region Wrap

        /// <summary>Closing / separator punctuation (CJK + ASCII) that must not start a line.</summary>
        private static bool IsClosingPunct(char c)
        {
            // Checked only against a token's first character; MergeTightPunct uses it to join such
            // tokens to the token before.
            return "。，、；：？！）〕〉》」』】｝］｠〗〙〛」』".IndexOf(c) >= 0
                || ",.;:!?)]}>".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Opening brackets that MergeTightPunct joins to the following token, so they cannot end a
        /// line.
        /// </summary>
        private static bool IsOpeningPunct(char c)
        {
            return "（〔〈《「『【｛［｟〖〘〚".IndexOf(c) >= 0 || "([{<".IndexOf(c) >= 0;
        }

        // EmitText emits each CJK char as its own token, so punctuation could end up alone at a line start or end.
        // Closing punctuation is merged into the previous token and opening punctuation into the next one.
        private static void MergeTightPunct(List<InlineToken> toks)
        {
            // Example: 你 好 ， 世 界 becomes 你, 好，, 世, 界. An opening "（" is prepended to the next
            // token, so it cannot end a line alone.
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                // Spaces, breaks and formulas are never merged, and no token is merged across
                // them.
                if (t.Space || t.Break || t.Math != null) continue;
                if (string.IsNullOrEmpty(t.Text)) continue;

                // A merge happens only between tokens with identical style, code flag, strike and
                // link, so a bold word's comma stays separate from plain text.
                if (IsClosingPunct(t.Text[0]) && i > 0)
                {
                    var prev = toks[i - 1];
                    if (prev.Space || prev.Break || prev.Math != null) continue;
                    if (prev.Bold != t.Bold || prev.Italic != t.Italic || prev.Code != t.Code || prev.Strike != t.Strike || !string.Equals(prev.Link, t.Link, StringComparison.Ordinal))
                        continue;
                    prev.Text += t.Text;
                    toks.RemoveAt(i);
                    i--;
                }
                else if (IsOpeningPunct(t.Text[0]) && i + 1 < toks.Count)
                {
                    // After prepending, the opening character's token is removed, and the merged
                    // token now at i is not rechecked.
                    var next = toks[i + 1];
                    if (next.Space || next.Break || next.Math != null) continue;
                    if (next.Bold != t.Bold || next.Italic != t.Italic || next.Code != t.Code || next.Strike != t.Strike || !string.Equals(next.Link, t.Link, StringComparison.Ordinal))
                        continue;
                    next.Text = t.Text + next.Text;
                    toks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The last range ends at U+D7FF, so surrogate halves are never CJK here and
        /// supplementary-plane ideographs do not get a break opportunity from this test.
        /// </summary>
        private static bool IsCjkWrapChar(char c)
        {
            // CJK ideographs and radicals, compatibility ideographs, fullwidth forms, CJK punctuation,
            // CJK compatibility forms, Hangul jamo and syllables.
            return (c >= 0x2E80 && c <= 0x9FFF)
                || (c >= 0xF900 && c <= 0xFAFF)
                || (c >= 0xFF00 && c <= 0xFFEF)
                || (c >= 0x3000 && c <= 0x303F)
                || (c >= 0xFE30 && c <= 0xFE4F)
                || (c >= 0x1100 && c <= 0x11FF)
                || (c >= 0xA960 && c <= 0xA97F)
                || (c >= 0xAC00 && c <= 0xD7AF)
                || (c >= 0xD7B0 && c <= 0xD7FF);
        }

        /// <summary>Measured width of a text run, memoised per thread and in a shared LRU cache.</summary>
        public static double MeasureText(string text, string family, double size, bool bold, bool italic)
        {
            // Width lookup in three tiers: this thread's per-style character and word caches, then
            // the shared LRU cache under its lock, then a FormattedText measurement whose result
            // fills both tiers.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Text that GlyphRenderer can draw is given a width equal to the font size (at least
            // 1), the same width its drawing uses.
            if (GlyphRenderer.HasGlyph(text))
            {
                return Math.Max(1, size);
            }
            // An empty family is replaced by the default before the cache key is built, so null
            // and empty share entries.
            if (string.IsNullOrEmpty(family))
            {
                family = "Segoe UI";
            }
            // Single characters use the per-thread Widths dictionary and longer strings use Words;
            // both are checked before the shared lock is taken.
            bool single = text.Length == 1;
            char ch = single ? text[0] : '\0';
            if (single)
            {
                if (TryMeasureChar(ch, family, size, bold, italic, out double charWidth))
                {
                    return charWidth;
                }
            }
            else if (TryMeasureWord(text, family, size, bold, italic, out double wordWidth))
            {
                return wordWidth;
            }
            string key = family + "\u0001" + size.ToString("R", CultureInfo.InvariantCulture) + "\u0001" + (bold ? "B" : "") + (italic ? "I" : "") + "\u0001" + text;
            lock (_measureLock)
            {
                // A shared hit is copied into this thread's cache, so the next lookup for the same
                // text needs no lock.
                if (_measureCache.TryGetValue(key, out var hit))
                {
                    TouchCache(_measureLru, hit);
                    if (single)
                        CacheMeasureChar(ch, family, size, bold, italic, hit.Value.Value);
                    else
                        CacheMeasureWord(text, family, size, bold, italic, hit.Value.Value);
                    return hit.Value.Value;
                }
            }
            double width;
            // WidthIncludingTrailingWhitespace gives spaces and trailing blanks their real width,
            // which plain Width would omit.
            try
            {
                var typeface = new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal,
                                            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                width = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, Math.Max(1, size),
                                          Brushes.Black, 1.0).WidthIncludingTrailingWhitespace;
            }
            catch
            {
                // If measuring throws, for example for an unknown family, the width is estimated
                // as 0.55 × size per character: 10 characters at 14 give 77.
                width = text.Length * size * 0.55;
            }
            lock (_measureLock)
            {
                // Another thread may have measured the same text while this one worked unlocked;
                // its entry is reused and this result discarded.
                if (_measureCache.TryGetValue(key, out var hit))
                {
                    TouchCache(_measureLru, hit);
                    if (single)
                        CacheMeasureChar(ch, family, size, bold, italic, hit.Value.Value);
                    else
                        CacheMeasureWord(text, family, size, bold, italic, hit.Value.Value);
                    return hit.Value.Value;
                }
                // New entries go to the front of the recency list.
                var node = new LinkedListNode<KeyValuePair<string, double>>(new KeyValuePair<string, double>(key, width));
                _measureLru.AddFirst(node);
                _measureCache[key] = node;
                // Each insert past 32768 removes one entry, the least recently used.
                if (_measureCache.Count > 32768)
                {
                    var last = _measureLru.Last;
                    if (last != null)
                    {
                        _measureLru.RemoveLast();
                        _measureCache.Remove(last.Value.Key);
                    }
                }
            }
            // Fills this thread's cache last, outside the lock.
            if (single)
                CacheMeasureChar(ch, family, size, bold, italic, width);
            else
                CacheMeasureWord(text, family, size, bold, italic, width);
            return width;
        }

        #endregion
        #region Public Paint API

        /// <summary>Draw a laid-out document at the given origin with uniform ink colour.</summary>
        public static void DrawLayout(DrawingContext dc, PageLayout doc, Point origin, Color color, string family, double scale = 1, double pixelsPerDip = 1)
        {
            // Draws the whole layout; the infinite strip bounds switch culling off.
            DrawLayoutClipped(dc, doc, origin, color, family, scale, pixelsPerDip, double.NegativeInfinity, double.PositiveInfinity);
        }

        /// <summary>Draws only the bands, strokes and lines that intersect [stripTop, stripBottom].</summary>
        public static void DrawLayoutClipped(DrawingContext dc, PageLayout doc, Point origin, Color color, string family,
                                             double scale, double pixelsPerDip, double stripTop, double stripBottom)
        {
            // A null layout draws nothing, and a non-positive or NaN pixelsPerDip falls back to 1.
            if (doc == null) return;
            if (!(pixelsPerDip > 0)) pixelsPerDip = 1.0;

            // Bands are painted first, then strokes, then text, so code backgrounds lie under
            // their text and borders.
            foreach (var band in doc.Bands)
            {
                if (band.Top >= stripBottom || band.Top + band.Height <= stripTop) continue;
                // Band right edges pass through the layout's ClampToDecor before painting; a band
                // left with no width is skipped.
                double right = doc.ClampToDecor(band.Left + band.Width);
                double w = Math.Max(0, right - band.Left);
                if (w <= 0) continue;
                dc.DrawRectangle(Brush(band.Color), null, new Rect(origin.X + band.Left * scale, origin.Y + band.Top * scale, w * scale, band.Height * scale));
            }
            // Strokes are kept when any part of their vertical extent lies in the strip.
            foreach (var st in doc.Strokes)
            {
                if (Math.Max(st.StartY, st.EndY) < stripTop || Math.Min(st.StartY, st.EndY) > stripBottom) continue;
                // The right end never falls left of the start, even after ClampToDecor.
                double right = Math.Max(st.StartX, doc.ClampToDecor(st.EndX));
                // Pens are at least 0.6 thick after scaling, so thin rules stay visible at small
                // zoom.
                var pen = Pen(st.Color, Math.Max(0.6, st.Thickness * scale));
                dc.DrawLine(pen,
                    new Point(origin.X + st.StartX * scale, origin.Y + st.StartY * scale),
                    new Point(origin.X + right * scale, origin.Y + st.EndY * scale));
            }
            // Lines are culled by their own top and height; a formula or image taller than its
            // line could be cut at the strip edges.
            foreach (var line in doc.Lines)
            {
                if (line.Top >= stripBottom || line.Top + line.Height <= stripTop) continue;
                foreach (var r in line.Runs)
                {
                    if (r.Math != null)
                    {
                        // Formula geometry sits at the origin, so it is translated to the run's
                        // position and then scaled; both transforms are popped afterwards.
                        dc.PushTransform(new TranslateTransform(origin.X + (line.Left + r.Left) * scale, origin.Y + r.MathTop * scale));
                        dc.PushTransform(new ScaleTransform(scale, scale));
                        dc.DrawGeometry(Brush(Resolve(r.Ink, color)), null, r.Math);
                        dc.Pop(); dc.Pop();
                        continue;
                    }
                    if (r.ImageBytes != null)
                    {
                        try
                        {
                            // The decoded bitmap is kept on the run, so later frames reuse it
                            // instead of decoding the bytes again.
                            if (r.ImageWpf == null)
                                r.ImageWpf = ImageFromBytes(r.ImageBytes);
                            dc.DrawImage(r.ImageWpf, new Rect(origin.X + (line.Left + r.Left) * scale,
                                                              origin.Y + r.ImgTop * scale,
                                                              Math.Max(1, r.Width * scale), Math.Max(1, r.ImgH * scale)));
                        }
                        catch { /* skip an image that cannot be drawn */ }
                        continue;
                    }
                    if (string.IsNullOrEmpty(r.Text))
                        continue;
                    // Whitespace-only runs are not painted; non-breaking spaces are.
                    if (r.Text.Trim().Length == 0 && r.Text.IndexOf('\u00A0') < 0)
                        continue;
                    // GlyphRenderer text is drawn in a box whose top is one font size above the
                    // baseline, matching the width MeasureText gave it.
                    if (GlyphRenderer.HasGlyph(r.Text))
                    {
                        GlyphRenderer.DrawGlyph(dc, r.Text, origin.X + (line.Left + r.Left) * scale, origin.Y + (line.Baseline - r.Size) * scale,
                                                r.Width * scale, r.Size * scale, Resolve(r.Ink, color));
                    }
                    else
                    {
                        // Each run uses its own family, falling back to the family argument when
                        // the run has none.
                        var typeface = new Typeface(new FontFamily(r.Family ?? family),
                                                    r.Italic ? FontStyles.Italic : FontStyles.Normal,
                                                    r.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                        var ft = new FormattedText(r.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                                   typeface, Math.Max(1, r.Size * scale), Brush(Resolve(r.Ink, color)), pixelsPerDip);
                        // FormattedText draws from its top edge, so subtracting its Baseline puts
                        // the text baseline on the line's baseline.
                        dc.DrawText(ft, new Point(origin.X + (line.Left + r.Left) * scale,
                                                  origin.Y + line.Baseline * scale - ft.Baseline));
                    }
                    if (r.Strike)
                    {
                        // The strike line sits 0.3 × size above the baseline, 0.055 × size thick
                        // and at least 0.6.
                        double sy = origin.Y + (line.Baseline - r.Size * 0.3) * scale;
                        dc.DrawLine(Pen(Resolve(r.Ink, color), Math.Max(0.6, r.Size * 0.055 * scale)),
                                    new Point(origin.X + (line.Left + r.Left) * scale, sy), new Point(origin.X + (line.Left + r.Left + r.Width) * scale, sy));
                    }
                }
            }
        }
        /// <summary>
        /// OnLoad decodes everything during EndInit, so the stream can be disposed right after; the
        /// frozen bitmap can be reused on later frames.
        /// </summary>
        private static BitmapSource ImageFromBytes(byte[] bytes)
        {
            var image = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Maps a run's ink to a colour. Text and unknown inks use the base colour, muted ink
        /// blends the base colour toward grey, and code and link inks are fixed colours.
        /// </summary>
        private static Color Resolve(Ink ink, Color baseColor)
        {
            switch (ink)
            {
                // Muted ink is 45% of the way from the base colour to grey, e.g. a black base
                // gives R = 107 × 0.45 ≈ 48.
                case Ink.Muted: return Lerp(baseColor, Color.FromRgb(0x6B, 0x72, 0x80), 0.45);
                case Ink.Code: return Color.FromRgb(0x37, 0x41, 0x51);
                case Ink.CodeKeyword: return Color.FromRgb(0x7C, 0x3A, 0xED);
                case Ink.CodeString: return Color.FromRgb(0x0F, 0x7B, 0x6C);
                case Ink.CodeComment: return Color.FromRgb(0x5F, 0x66, 0x73);
                case Ink.CodeNumber: return Color.FromRgb(0x1A, 0x62, 0xD6);
                case Ink.Link: return Color.FromRgb(0x1A, 0x62, 0xD6);
                default: return baseColor;
            }
        }

        /// <summary>
        /// Blends each channel linearly and keeps a's alpha; the byte cast truncates, and t is
        /// clamped to 0–1.
        /// </summary>
        private static Color Lerp(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(a.A, (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
                                  (byte)(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Frozen brushes are shared per packed ARGB value, so equal colours reuse one brush.
        /// </summary>
        private static Brush Brush(Color c)
        {
            // The same handful of ink values is reused on every frame; cache frozen brushes by colour.
            uint key = ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
            return _brushCache.GetOrAdd(key, _ =>
            {
                var brush = new SolidColorBrush(c);
                brush.Freeze();
                return brush;
            });
        }
        /// <summary>
        /// The thickness is part of the key as raw double bits, so thicknesses that differ even
        /// slightly get separate pens.
        /// </summary>
        private static Pen Pen(Color c, double th)
        {
            var key = ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
            var tkey = BitConverter.DoubleToInt64Bits(th);
            return _penCache.GetOrAdd((key, tkey), _ =>
            {
                var pen = new Pen(Brush(c), th);
                pen.Freeze();
                return pen;
            });
        }
        // Frozen brush/pen caches keyed by colour (and thickness).
        private static readonly ConcurrentDictionary<uint, Brush> _brushCache = new();
        /// <summary>
        /// These caches have no size limit; their keys come from the fixed ink colours and the
        /// scaled stroke thicknesses passed in.
        /// </summary>
        private static readonly ConcurrentDictionary<(uint, long), Pen> _penCache = new();

        #endregion
        #region Export Support

        /// <summary>Draw a <c>$…$</c> / <c>$$…$$</c> geometry run into a PDF as a filled path.</summary>
        private static void DrawMathToPdf(XGraphics gfx, TextLine line, TextRun run, double ox, double oy,
                                          double scaleX, double scaleY, XColor ink)
        {
            // Flattening reduces curves to line segments where possible, and the switch below
            // handles whichever segment types remain.
            PathGeometry flat = run.Math.GetFlattenedPathGeometry();
            // Even-odd fill maps to PDF alternate fill and nonzero to winding, so holes in glyphs
            // such as "o" stay open.
            var path = new XGraphicsPath { FillMode = flat.FillRule == FillRule.EvenOdd ? XFillMode.Alternate : XFillMode.Winding };
            double baseX = ox + (line.Left + run.Left) * scaleX;
            double baseY = oy + run.MathTop * scaleY;
            // Maps geometry coordinates, which start at the formula's top-left, to page space
            // through the run's position and the two scale factors.
            Func<Point, XPoint> map = p => new XPoint(baseX + p.X * scaleX, baseY + p.Y * scaleY);
            foreach (PathFigure fig in flat.Figures)
            {
                path.StartFigure();
                Point cur = fig.StartPoint;
                foreach (PathSegment seg in fig.Segments)
                {
                    switch (seg)
                    {
                        case PolyLineSegment pl:
                            foreach (Point p in pl.Points)
                            {
                                path.AddLine(map(cur), map(p));
                                cur = p;
                            }
                            break;
                        case LineSegment ls:
                            path.AddLine(map(cur), map(ls.Point));
                            cur = ls.Point;
                            break;
                        case BezierSegment bz:
                            path.AddBezier(map(cur), map(bz.Point1), map(bz.Point2), map(bz.Point3));
                            cur = bz.Point3;
                            break;
                        case QuadraticBezierSegment qb:
                            // A quadratic curve with control Q from P0 to P2 equals a cubic with
                            // controls P0 + 2/3 (Q − P0) and P2 + 2/3 (Q − P2).
                            Point c1 = new(cur.X + 2.0 / 3 * (qb.Point1.X - cur.X), cur.Y + 2.0 / 3 * (qb.Point1.Y - cur.Y));
                            Point c2 = new(qb.Point2.X + 2.0 / 3 * (qb.Point1.X - qb.Point2.X),
                                           qb.Point2.Y + 2.0 / 3 * (qb.Point1.Y - qb.Point2.Y));
                            path.AddBezier(map(cur), map(c1), map(c2), map(qb.Point2));
                            cur = qb.Point2;
                            break;
                        // Arcs are drawn as a straight chord from the current point to the arc's
                        // end.
                        case ArcSegment arc:
                            path.AddLine(map(cur), map(arc.Point));
                            cur = arc.Point;
                            break;
                    }
                }
                // Only figures marked closed get a closing segment; open ones are filled as they
                // are.
                if (fig.IsClosed)
                {
                    path.CloseFigure();
                }
            }
            // Formulas are filled with the run's ink resolved against the page ink, and have no
            // outline.
            gfx.DrawPath(null, new XSolidBrush(PdfInk(run.Ink, ink)), path);
        }

        /// <summary>Render a laid-out document into a PDF graphics context at (ox, oy), scaled to the target page,
        /// keeping only content between <paramref name="clipTop"/> and <paramref name="clipBottom"/>.</summary>
        public static void RenderToPdf(XGraphics gfx, PageLayout doc, double ox, double oy, double scaleX, double scaleY, XColor ink, string family, double clipTop, double clipBottom)
        {
            // Public wrapper that draws the layout's own strokes.
            RenderToPdfClipped(gfx, doc, ox, oy, scaleX, scaleY, ink, family, clipTop, clipBottom, null);
        }

        /// <summary>
        /// Paints bands, strokes and text runs that fall between clipTop and clipBottom, in layout
        /// units. Positions are mapped to the page with ox/oy and the two scale factors.
        /// </summary>
        internal static void RenderToPdfClipped(XGraphics gfx, PageLayout doc, double ox, double oy, double scaleX, double scaleY, XColor ink, string family,
                                                double clipTop, double clipBottom, List<LineStroke> fragments)
        {
            if (doc == null || gfx == null)
                return;
            // Runs before any font is created for this page.
            global::TelraNia.Widgets.SystemFontResolver.EnsureInstalled();
            // Bands are cut to the clip window; slivers 0.5 high or less are skipped.
            foreach (var band in doc.Bands)
            {
                double top = Math.Max(band.Top, clipTop);
                double bottom = Math.Min(band.Top + band.Height, clipBottom);
                // This skips bands whose visible part on this page is negligible, for example a
                // code background that only touches the page edge.
                if (bottom - top <= 0.5)
                    continue;
                double right = doc.ClampToDecor(band.Left + band.Width);
                double bandW = Math.Max(0, right - band.Left);
                if (bandW <= 0)
                    continue;
                gfx.DrawRectangle(null, new XSolidBrush(ToXColor(band.Color)),
                    new XRect(ox + band.Left * scaleX, oy + top * scaleY, bandW * scaleX, (bottom - top) * scaleY));
            }
            // A non-null fragments list replaces the layout's own strokes completely.
            foreach (var st in fragments ?? doc.Strokes)
            {
                // Strokes outside the window are skipped; the others are cut to their part inside
                // it.
                if (!TryClipStroke(st, clipTop, clipBottom, out double cutTop, out double cutBottom))
                    continue;
                double right = Math.Max(st.StartX, doc.ClampToDecor(st.EndX));
                var pen = new XPen(ToXColor(st.Color), Math.Max(0.5, st.Thickness * Math.Min(scaleX, scaleY)));
                // Horizontal strokes are drawn at their own Y, which TryClipStroke returns as
                // cutTop.
                if (Math.Abs(st.StartY - st.EndY) < 0.2)
                {
                    gfx.DrawLine(pen, ox + st.StartX * scaleX, oy + cutTop * scaleY,
                                      ox + right * scaleX, oy + cutTop * scaleY);
                    continue;
                }
                // Other strokes are cut by interpolation along their length. A vertical stroke
                // from 100 to 300 clipped to 200–400 gives ratios 0.5 and 1, so only its lower
                // half is drawn.
                double topRatio = (cutTop - Math.Min(st.StartY, st.EndY)) / Math.Max(0.0001, Math.Abs(st.EndY - st.StartY));
                double bottomRatio = (cutBottom - Math.Min(st.StartY, st.EndY)) / Math.Max(0.0001, Math.Abs(st.EndY - st.StartY));
                double leftCut = st.StartX + (right - st.StartX) * topRatio;
                double rightCut = st.StartX + (right - st.StartX) * bottomRatio;
                gfx.DrawLine(pen, ox + leftCut * scaleX, oy + cutTop * scaleY,
                             ox + rightCut * scaleX, oy + cutBottom * scaleY);
            }
            // Lines are emitted in ascending Y: binary-search the first line that can reach the clip window.
            var lines = doc.Lines;
            // Binary search for the first line whose top is at or below clipTop − 0.5, relying on
            // lines being stored in ascending Y.
            int lo = 0, hi = lines.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (lines[mid].Top < clipTop - 0.5) lo = mid + 1;
                else hi = mid;
            }
            // Lines that start above the window are skipped, even if they extend into it.
            for (int li = lo; li < lines.Count; li++)
            {
                var line = lines[li];
                // Because lines are in ascending Y, the first line starting at or below clipBottom
                // ends the loop.
                if (line.Top >= clipBottom)
                    break;
                for (int ri = 0; ri < line.Runs.Count; ri++)
                {
                    var r = line.Runs[ri];
                    // The run font cache below is used only for text runs; formulas and images do
                    // not touch it.
                    if (r.Math != null)
                    {
                        DrawMathToPdf(gfx, line, r, ox, oy, scaleX, scaleY, ink);
                    }
                    else if (r.ImageBytes != null)
                    {
                        try
                        {
                            // Each image is decoded from its bytes for every page it appears on; a
                            // run whose image cannot be decoded is skipped.
                            using var ms = new MemoryStream(r.ImageBytes);
                            using var ximg = XImage.FromStream(ms);
                            gfx.DrawImage(ximg, ox + (line.Left + r.Left) * scaleX, oy + r.ImgTop * scaleY,
                                          Math.Max(1, r.Width * scaleX), Math.Max(1, r.ImgH * scaleY));
                        }
                        catch { /* skip an image that cannot be embedded */ }
                    }
                    else if (!string.IsNullOrEmpty(r.Text) && (r.Text.Trim().Length != 0 || r.Text.IndexOf('\u00A0') >= 0))
                    {
                        if (GlyphRenderer.HasGlyph(r.Text))
                        {
                            GlyphRenderer.DrawGlyphPdf(gfx, r.Text, ox + (line.Left + r.Left) * scaleX, oy + (line.Baseline - r.Size) * scaleY,
                                                       r.Width * scaleX, r.Size * scaleY, PdfInk(r.Ink, ink));
                        }
                        else
                        {
                            // The PDF font size is the run size times the smaller scale factor, at
                            // least 1.
                            double px = Math.Max(1, r.Size * Math.Min(scaleX, scaleY));
                            // The key includes the fallback family and the scaled size, so the
                            // same text on a differently scaled page resolves again.
                            var key = (r.Text, r.Family, family, r.Code, px, r.Bold, r.Italic);
                            var cache = _pdfRunCache ??= new Dictionary<(string, string, string, bool, double, bool, bool), PdfRunFont>();
                            if (!cache.TryGetValue(key, out var runFont))
                            {
                                string fontFamily = r.Family ?? family;
                                // Code runs that contain CJK characters switch to the document
                                // family before CJK and fallback family selection.
                                bool needsCjk = NeedsCjkFont(r.Text);
                                if (r.Code & needsCjk)
                                {
                                    fontFamily = family;
                                }
                                // The chosen family then passes through SystemFontResolver's CJK
                                // and fallback choosers.
                                fontFamily = global::TelraNia.Widgets.SystemFontResolver.ChooseCjkFamily(fontFamily, needsCjk);
                                fontFamily = global::TelraNia.Widgets.SystemFontResolver.ChooseFallbackFamily(fontFamily, r.Text);
                                XFontStyleEx style = r.Bold && r.Italic ? XFontStyleEx.BoldItalic
                                                   : r.Bold ? XFontStyleEx.Bold
                                                   : r.Italic ? XFontStyleEx.Italic
                                                   : XFontStyleEx.Regular;
                                // The resolved font and the text from StripVariationSelectors are
                                // stored together, so a cache hit needs no resolver calls.
                                runFont = new PdfRunFont
                                {
                                    Font = PdfFont(fontFamily, px, style),
                                    DrawText = global::TelraNia.Widgets.SystemFontResolver.StripVariationSelectors(fontFamily, r.Text),
                                };
                                // A full cache is cleared completely before the new entry is
                                // stored.
                                if (cache.Count >= PdfRunCacheMax)
                                {
                                    cache.Clear();
                                }
                                cache[key] = runFont;
                            }
                            string drawText = runFont.DrawText;
                            // Only CJK runs whose draw text kept its length and which have no
                            // strike are merged with their neighbours.
                            if (!r.Strike && drawText.Length == r.Text.Length && IsAllCjk(r.Text))
                            {
                                // Adjacent CJK runs with identical styling are drawn as one string.
                                StringBuilder merged = null;
                                // Merging continues only while the next run starts within 0.01 of
                                // the previous run's end and matches in every style field.
                                double end = r.Left + r.Width;
                                int next = ri + 1;
                                for (; next < line.Runs.Count; next++)
                                {
                                    var nr = line.Runs[next];
                                    if (nr.Math != null || nr.ImageBytes != null || nr.Strike || nr.Ink != r.Ink || nr.Size != r.Size || nr.Code != r.Code ||
                                        nr.Bold != r.Bold || nr.Italic != r.Italic || !string.Equals(nr.Family, r.Family, StringComparison.Ordinal) ||
                                        !string.Equals(nr.Link, r.Link, StringComparison.Ordinal) || nr.Left < end - 0.01 || nr.Left > end + 0.01 ||
                                        !IsAllCjk(nr.Text))
                                    {
                                        break;
                                    }
                                    var nextKey = (nr.Text, nr.Family, family, nr.Code, px, nr.Bold, nr.Italic);
                                    // The next run must already have a cache entry with the same
                                    // XFont object and unchanged draw text; otherwise merging
                                    // stops there.
                                    if (!cache.TryGetValue(nextKey, out var nextFont) || !ReferenceEquals(nextFont.Font, runFont.Font) ||
                                        !string.Equals(nextFont.DrawText, nr.Text, StringComparison.Ordinal))
                                    {
                                        break;
                                    }
                                    // The builder is created only when a first neighbour
                                    // qualifies, so an unmerged run allocates nothing.
                                    merged ??= new StringBuilder(drawText);
                                    merged.Append(nr.Text);
                                    end = nr.Left + nr.Width;
                                }
                                if (merged != null)
                                {
                                    drawText = merged.ToString();
                                    // Moves the loop past the merged runs, so they are not drawn a
                                    // second time.
                                    ri = next - 1;
                                }
                            }
                            // Text is drawn with the point on the line's baseline at the run's
                            // left edge.
                            gfx.DrawString(drawText, runFont.Font, new XSolidBrush(PdfInk(r.Ink, ink)),
                                           new XPoint(ox + (line.Left + r.Left) * scaleX, oy + line.Baseline * scaleY));
                        }
                        // Strikethrough uses the same geometry as on screen, with a minimum
                        // thickness of 0.5.
                        if (r.Strike)
                        {
                            double sy = oy + (line.Baseline - r.Size * 0.3) * scaleY;
                            gfx.DrawLine(new XPen(PdfInk(r.Ink, ink), Math.Max(0.5, r.Size * 0.055 * Math.Min(scaleX, scaleY))),
                                ox + (line.Left + r.Left) * scaleX, sy,
                                ox + (line.Left + r.Left + r.Width) * scaleX, sy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for non-empty text made entirely of BMP CJK characters, as IsCjkWrapChar
        /// defines them.
        /// </summary>
        private static bool IsAllCjk(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (!IsCjkWrapChar(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Clips a stroke's vertical extent to [top, bottom]; horizontal strokes are kept only when inside.</summary>
        private static bool TryClipStroke(LineStroke st, double top, double bottom, out double cutTop, out double cutBottom)
        {
            // The stroke's Y range is intersected with [top, bottom]. A vertical stroke from 100
            // to 300 clipped to 200–400 gives 200 to 300.
            cutTop = Math.Max(Math.Min(st.StartY, st.EndY), top);
            cutBottom = Math.Min(Math.Max(st.StartY, st.EndY), bottom);
            // A horizontal stroke is kept only when its Y lies inside the window, and both outputs
            // become that Y.
            if (cutBottom - cutTop <= 0.2 && Math.Abs(st.StartY - st.EndY) < 0.2)
            {
                cutTop = cutBottom = st.StartY;
                return cutTop >= top && cutTop <= bottom;
            }
            // Other strokes need more than 0.2 of overlap to be drawn.
            return cutBottom - cutTop > 0.2;
        }

        /// <summary>
        /// PDF counterpart of Resolve, mapping the same inks to XColor values.
        /// </summary>
        private static XColor PdfInk(Ink ink, XColor baseColor)
        {
            switch (ink)
            {
                // XColor's alpha is 0–1, so it is scaled back to 0–255. Muted is the same 45%
                // blend toward (107, 114, 128) that Resolve uses on screen.
                case Ink.Muted:
                    return XColor.FromArgb((int)Math.Round(baseColor.A * 255),
                                           (byte)(baseColor.R + (107 - baseColor.R) * 0.45),
                                           (byte)(baseColor.G + (114 - baseColor.G) * 0.45),
                                           (byte)(baseColor.B + (128 - baseColor.B) * 0.45));
                // The code and link colours here are separate literals from Resolve's; only Code,
                // Keyword and String carry the same numbers as on screen.
                case Ink.Code: return XColor.FromArgb(55, 65, 81);
                case Ink.CodeKeyword: return XColor.FromArgb(124, 58, 237);
                case Ink.CodeString: return XColor.FromArgb(15, 123, 108);
                case Ink.CodeComment: return XColor.FromArgb(107, 114, 128);
                case Ink.CodeNumber: return XColor.FromArgb(31, 111, 235);
                case Ink.Link: return XColor.FromArgb(31, 111, 235);
                default: return baseColor;
            }
        }

        /// <summary>
        /// WPF colours use 0–255 channels, which FromArgb accepts directly.
        /// </summary>
        private static XColor ToXColor(Color c)
        {
            return XColor.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>Whether text contains CJK characters (including supplementary ideographs) that need a CJK font.</summary>
        public static bool NeedsCjkFont(string text)
        {
            // Decides whether a PDF run needs a CJK-capable font. This covers BMP CJK characters
            // (IsCjkWrapChar) and supplementary ideographs from U+20000 to U+3FFFF.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A valid surrogate pair is decoded and both halves are skipped; a lone surrogate
                // falls through to the BMP check, which rejects it.
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    int cp = char.ConvertToUtf32(c, text[i + 1]);
                    if (cp >= 0x20000 && cp <= 0x3FFFF)
                    {
                        return true;
                    }
                    i++;
                }
                else if (IsCjkWrapChar(c))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
        #region Caches and data types

        /// <summary>
        /// Sentinel cached for formulas that fail to build; its null Geom marks the failure.
        /// </summary>
        private static readonly MathLayout MathParseFailed = new MathLayout();
        /// <summary>
        /// Keys come from MathCacheKey; guarded by MathCacheLock together with MathCacheOrder.
        /// </summary>
        private static readonly Dictionary<string, MathLayout> MathCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of the MathCache keys, used for first-in-first-out eviction.
        /// </summary>
        private static readonly Queue<string> MathCacheOrder = new();
        private static readonly object MathCacheLock = new();
        /// <summary>
        /// Looked up once with both public and non-public instance flags; null if the math library
        /// has no CreateBox method.
        /// </summary>
        private static readonly MethodInfo MiCreateBox = typeof(XamlMath.TexFormula).GetMethod("CreateBox", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Null when CreateBox is missing or its return type has no Height property;
        /// MeasureFormulaHeight then returns 0.
        /// </summary>
        private static readonly PropertyInfo PiBoxHeight = MiCreateBox?.ReturnType.GetProperty("Height");
        /// <summary>
        /// Matches the same commands RewriteForWpfMath rewrites; a match marks the formula as
        /// degraded in the layout's math issues.
        /// </summary>
        private static readonly Regex DegradedMathCommand = new(@"\\(?:mathbf|boldsymbol|bm|displaystyle|textbf|mathbb|operatorname)\b",
                                                                RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Per-thread cache value for a PDF text run: the font to draw with and the text to draw.
        /// </summary>
        private sealed class PdfRunFont
        {
            public XFont Font;
            public string DrawText;
        }

        /// <summary>
        /// Mutable state of one layout pass, created by LayoutCore and passed to every render
        /// method, so each pass has its own cursor, block ids and depth.
        /// </summary>
        private sealed class LayoutContext
        {
            public PageLayout Output;
            /// <summary>
            /// Top of the next line in layout units. It grows as lines, gaps and padding are added.
            /// </summary>
            public double CursorY;
            /// <summary>
            /// Right limit for wrapping, at least 80; tables and rules also reach to it.
            /// </summary>
            public double MaxW;
            /// <summary>
            /// Rightmost run or table edge seen so far; it becomes the document width.
            /// </summary>
            public double MaxRight;
            public double Base;
            public string Family;
            public bool Bold;
            /// <summary>
            /// Current RenderBlocks nesting; 1 means top level while a top-level block is being
            /// processed.
            /// </summary>
            public int Depth;
            public bool SoftBreakAsHard;
            public string ImageBaseDir;
            public CancellationToken Cancel;
            public Action<int> Progress;
            public int SourceLen;
            /// <summary>
            /// Furthest source offset reached by any block so far; progress is computed from it, so
            /// percentages never fall back.
            /// </summary>
            public int SpanMax;
            /// <summary>
            /// Zero or less disables the height limit.
            /// </summary>
            public double StopAtHeight;
            /// <summary>
            /// Counter behind BeginBlock; ids start at 1 and are unique within the pass.
            /// </summary>
            public int NextBlockId;
            public int CurBlockId;
            public RichBlockKind CurKind;
            public int CurHeadingLevel;
            /// <summary>
            /// Starts at −1 so a first report of 0% still counts as an increase.
            /// </summary>
            public int ProgLast = -1;
            /// <summary>
            /// −1 marks lines that are outside any table.
            /// </summary>
            public int CurTableId = -1;
            public int CurTableRow = -1;

            /// <summary>Honours cancellation and reports progress as a percentage of the source consumed.</summary>
            public void TrackProgress(Block block)
            {
                // Throws once cancellation is requested, even when no progress callback is set.
                if (Cancel.IsCancellationRequested)
                {
                    throw new OperationCanceledException(Cancel);
                }
                // A null block reports no end. Example: with SourceLen 2000, a block ending at 500
                // reports 25%, and later blocks report only higher values.
                int end = block == null ? -1 : block.Span.End;
                if (end > SpanMax)
                {
                    SpanMax = end;
                }
                if (Progress == null || SourceLen <= 0)
                {
                    return;
                }
                // The long multiplication avoids overflow for large sources, and the result is
                // capped at 100.
                int percent = Math.Min(100, (int)(SpanMax * 100L / SourceLen));
                if (percent > ProgLast)
                {
                    ProgLast = percent;
                    Progress(percent);
                }
            }

            /// <summary>
            /// Later lines take the new id, kind and heading level from here through NewLine.
            /// </summary>
            public void BeginBlock(RichBlockKind kind, int headingLevel = 0)
            {
                CurBlockId = ++NextBlockId;
                CurKind = kind;
                CurHeadingLevel = headingLevel;
            }

            /// <summary>
            /// Math problems are added to the output layout, so callers can inspect them after
            /// layout finishes.
            /// </summary>
            public void RecordMathIssue(string tex, bool degraded)
            {
                Output.AddMathIssue(tex, degraded);
            }
        }

        /// <summary>
        /// One unit passed from CollectInline to the wrappers: a space, a hard break, a formula, an
        /// image, or text with style flags and an optional link.
        /// </summary>
        internal sealed class InlineToken
        {
            public bool Space;
            public bool Break;
            public bool Bold;
            public bool Italic;
            public bool Strike;
            public bool Code;
            public string Link;
            /// <summary>
            /// TeX source without its $ delimiters; non-null marks a formula token.
            /// </summary>
            public string Math;
            /// <summary>
            /// Image file bytes; ImageW and ImageH give the size in 96-DPI units from
            /// CreateImageToken.
            /// </summary>
            public byte[] ImageBytes;
            public double ImageW;
            public double ImageH;
            /// <summary>
            /// Defaults to empty so measuring and wrapping never see null text.
            /// </summary>
            public string Text = "";
        }

        /// <summary>
        /// A piece of one code line with a single highlight ink; HighlightCode returns these per
        /// line.
        /// </summary>
        internal sealed class CodeSpan
        {
            public string Text;
            public Ink Ink;

            public CodeSpan()
            {
            }

            public CodeSpan(string text, Ink ink)
            {
                Text = text;
                Ink = ink;
            }
        }

        /// <summary>
        /// Wrapped-cell unit from WrapTokens: a single character, space or formula, with style
        /// copied from its source token.
        /// </summary>
        private sealed class MeasuredToken
        {
            public string Text;
            public bool Space;
            public bool Bold;
            public bool Italic;
            public bool Code;
            public bool Strike;
            public string Link;
            public string Math;
            public Geometry MathGeom;
            public double MathW;
            public double MathH;
            public double MathBaseline;
            /// <summary>
            /// −1 means not yet measured; MeasuredWidth fills it on first use.
            /// </summary>
            public double CachedWidth = -1;
        }

        /// <summary>
        /// Cached math render result; a null Geom marks a failed build.
        /// </summary>
        private sealed class MathLayout
        {
            public Geometry Geom;
            public double Width;
            public double Height;
            /// <summary>
            /// Distance from the formula's top to its baseline, clamped to 0–Height.
            /// </summary>
            public double Baseline;
        }

        #endregion
    }
}
