/*
 * Builds the redaction audit report as an in-memory PDF with fixed A4-sized pages and returns its
 * bytes. CreatePdf calls the writers in a fixed order: a header with batch totals and optional
 * summary-volume lines, then one section for each non-null record with its paths, hashes, notes
 * and hit table, then a scope footer. All drawing goes through the nested ReportCanvas. It owns
 * the current page, its graphics context and a vertical cursor, and opens a new page whenever the
 * next item would pass the bottom limit. Path-bearing text goes through the PathDisplay helpers,
 * controlled by ReportOptions.HidePaths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TelraNia.Widgets;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfTools;

namespace App.Redaction
{
    /// <summary>
    /// Renders the audit report as A4 in points.
    /// </summary>
    internal static class AuditReportPdf
    {
        /// <summary>
        /// Page size is 595 × 842 points. Margin 40 leaves BodyW 515 = 595 − 2 × 40, and the right
        /// edge 555 used for rules and the page number is 595 − 40.
        /// </summary>
        private const double PageW = 595.0;

        private const double PageH = 842.0;

        private const double Margin = 40.0;

        private const double BodyW = 515.0;

        /// <summary>
        /// Shared brushes: Ink for titles and table cells, Dim for secondary lines, Head for
        /// warnings and table headings, and Band for the header-row background; Line is the
        /// 0.7-point pen for rules.
        /// </summary>
        private static readonly XSolidBrush Ink = new XSolidBrush(XColor.FromKnownColor(XKnownColor.Black));

        private static readonly XSolidBrush Dim = new XSolidBrush(XColor.FromArgb(90, 96, 108));

        private static readonly XSolidBrush Head = new XSolidBrush(XColor.FromArgb(51, 65, 85));

        private static readonly XSolidBrush Band = new XSolidBrush(XColor.FromArgb(238, 242, 247));

        private static readonly XPen Line = new XPen(XColor.FromArgb(196, 203, 214), 0.7);

        /// <summary>
        /// Every font uses the family from SystemFontResolver.GetCjkFallbackFamily, so
        /// SystemFontResolver.EnsureInstalled has to run before the first font is built. That first
        /// font is already created inside the ReportCanvas constructor.
        /// </summary>
        private static XFont CreateFont(double size, bool bold = false)
        {
            return new XFont(SystemFontResolver.GetCjkFallbackFamily(), size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        }

        /// <summary>
        /// Overload with no options, so paths are not hidden and no summary-volume lines are
        /// written.
        /// </summary>
        public static byte[] CreatePdf(IList<AuditRecord> records, string title)
        {
            return CreatePdf(records, title, null);
        }

        public static byte[] CreatePdf(IList<AuditRecord> records, string title, ReportOptions options)
        {
            // Must run before ReportCanvas is constructed, because its constructor opens the first
            // page and creates the header font.
            SystemFontResolver.EnsureInstalled();
            PdfDocument document = new PdfDocument();
            document.Info.Title = title ?? "Redaction Audit Report";
            // A null title falls back to the default text for both the document info and the
            // running page header. A null record list gives a file count of 0 and a report with
            // only a header and a footer.
            ReportCanvas canvas = new ReportCanvas(document, title ?? "Redaction Audit Report", records == null ? 0 : records.Count);
            try
            {
                WriteHeader(canvas, records, options);
                if (records != null)
                {
                    // index counts every entry, null or not, so numbering matches list positions
                    // and a null entry leaves a gap; the total shown is records.Count including
                    // nulls.
                    int index = 0;
                    foreach (AuditRecord record in records)
                    {
                        index++;
                        if (record != null)
                        {
                            WriteRecord(canvas, record, index, records.Count, options);
                        }
                    }
                }
                WriteFooter(canvas);
                // Closes the last page's graphics context before the document is saved. Finish in
                // the finally block repeats this with no effect, because Release clears _gfx.
                canvas.Release();
                using (MemoryStream output = new MemoryStream())
                {
                    // closeStream false keeps the MemoryStream open so that ToArray can still read
                    // it.
                    document.Save(output, closeStream: false);
                    return output.ToArray();
                }
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the exception or the return
                // value from the try block.
                try
                {
                    canvas.Finish();
                }
                catch
                {
                }
                try
                {
                    document.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes the title block, counts statuses across all non-null records, prints the
        /// no-source-text notice, adds the summary-volume lines when requested, and ends with a
        /// rule. Any status other than "ok", "partial" or "skipped", including null, counts as
        /// failed. Hits add up AppliedCount of every record whatever its status.
        /// </summary>
        private static void WriteHeader(ReportCanvas canvas, IList<AuditRecord> records, ReportOptions options)
        {
            canvas.Advance(36.0);
            canvas.WriteLine(canvas.Title, 22.0, Ink, bold: true);
            canvas.WriteLine("Hits, masked fragments, page coordinates and before/after SHA-256 for every redacted file", 10.0, Dim, bold: false);
            canvas.Advance(6.0);
            // Local time, formatted with the invariant culture so the stamp does not change with
            // the machine's locale.
            canvas.WriteLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " · Software 1.0.4 · Files " + canvas.FileCount, 9.0, Dim, bold: false);
            int okCount = 0;
            int failedCount = 0;
            int skippedCount = 0;
            int hitCount = 0;
            int partialCount = 0;
            if (records != null)
            {
                foreach (AuditRecord record in records)
                {
                    if (record != null)
                    {
                        if (record.Status == "ok")
                        {
                            okCount++;
                        }
                        else if (record.Status == "partial")
                        {
                            partialCount++;
                        }
                        else if (record.Status == "skipped")
                        {
                            skippedCount++;
                        }
                        else
                        {
                            failedCount++;
                        }
                        hitCount += record.AppliedCount;
                    }
                }
            }
            // Example: statuses ok, partial and error with 3, 1 and 0 hits give "OK 1 · partial 1
            // · failed 1 · skipped 0 · redaction hits 4". The partial explanation is appended
            // because partialCount > 0.
            canvas.WriteLine("OK " + okCount + " · partial " + partialCount + " · failed " + failedCount + " · skipped " + skippedCount + " · redaction hits " + hitCount + ((partialCount > 0) ? " (partial = output written but scanning had gaps; see per-file notes)" : ""), 9.0, Dim, bold: false);
            canvas.Advance(8.0);
            canvas.WriteWrapped("This report contains masked fragments, page coordinates and SHA-256 only; no redacted source text is included. Verification: compare the output SHA-256 here against the delivered files; compare masked fragments against the review list.", 9.0, Head, 0.0);
            bool hidePaths = options != null && options.HidePaths;
            // The summary lines appear only when options is non-null and Summary is set.
            // OtherVolumes is read without a null check, so it must be an initialized collection
            // whenever Summary is true.
            if (options != null && options.Summary)
            {
                if (options.OtherVolumes.Count > 0)
                {
                    canvas.Advance(4.0);
                    canvas.WriteLine("Other summary volumes in this batch (this volume covers this folder only):", 9.0, Dim, bold: false);
                    foreach (string volume in options.OtherVolumes)
                    {
                        canvas.WriteWrapped("· " + PathDisplay.ShortenPath(volume, hidePaths), 8.5, Dim, 0.0);
                    }
                }
                if (options.NoSidecar)
                {
                    canvas.Advance(4.0);
                    canvas.WriteWrapped("No sidecar was written this time (per batch option: only PDF / CSV stay in the output folder); traceability is carried by this summary volume.", 9.0, Head, 0.0);
                }
            }
            canvas.DrawRule();
        }

        /// <summary>
        /// Writes one file section in this order: a bold title line, the reason (only when the
        /// status is not "ok"), the input, output and backup paths, both hashes, the counts, any
        /// scan notes, then the hit table. Paths go through ShortenPath and free text through
        /// MaskUserPaths, both following HidePaths. Notes added by CarrierScanner.RecordCarriers
        /// print here under the incomplete-scan heading.
        /// </summary>
        private static void WriteRecord(ReportCanvas canvas, AuditRecord record, int index, int total, ReportOptions options)
        {
            bool hidePaths = options != null && options.HidePaths;
            // The title line shows only the file name of SourcePath, whatever HidePaths is set to;
            // the path follows on the Input line.
            string fileName = (string.IsNullOrEmpty(record.SourcePath) ? "(file not recorded)" : Path.GetFileName(record.SourcePath));
            canvas.WriteLine("File " + index + "/" + total + "  " + fileName + "  [" + record.StatusText + "]", 11.0, Ink, bold: true);
            if (record.Status != "ok" && !string.IsNullOrEmpty(record.Reason))
            {
                canvas.WriteWrapped("Reason: " + PathDisplay.MaskUserPaths(record.Reason, hidePaths), 9.0, Head, 0.0);
            }
            canvas.WriteWrapped("Input: " + PathDisplay.ShortenPath(record.SourcePath, hidePaths), 8.5, Dim, 0.0);
            canvas.WriteWrapped("Output: " + ((!string.IsNullOrEmpty(record.OutputPath)) ? PathDisplay.ShortenPath(record.OutputPath, hidePaths) : "(not written)"), 8.5, Dim, 0.0);
            if (!string.IsNullOrEmpty(record.BackupPath))
            {
                canvas.WriteWrapped("Backup: " + PathDisplay.ShortenPath(record.BackupPath, hidePaths), 8.5, Dim, 0.0);
            }
            canvas.WriteWrapped("Input SHA-256: " + (string.IsNullOrEmpty(record.SourceSha256) ? "(none)" : record.SourceSha256), 8.5, Dim, 0.0);
            canvas.WriteWrapped("Output SHA-256: " + (string.IsNullOrEmpty(record.OutputSha256) ? "(none)" : record.OutputSha256), 8.5, Dim, 0.0);
            canvas.WriteLine("Pages " + record.PageCount + " · Hits " + record.AppliedCount + " · Generated " + record.CreatedAt + " · Software " + record.SoftwareVersion, 8.5, Dim, bold: false);
            if (record.Notes.Count > 0)
            {
                canvas.Advance(2.0);
                canvas.WriteLine("Scan notes (these pages could not be scanned completely; hits may remain undetected):", 8.5, Head, bold: true);
                foreach (string note in record.Notes)
                {
                    canvas.WriteWrapped("· " + PathDisplay.MaskUserPaths(note, hidePaths), 8.5, Head, 10.0);
                }
            }
            // With no hits the table is left out. "ok" and "partial" files get the
            // no-executed-hits line and any other status gets the no-ledger line, then the section
            // closes early with its rule.
            if (record.Hits.Count == 0)
            {
                canvas.Advance(4.0);
                canvas.WriteLine((record.Status == "ok" || record.Status == "partial") ? "(no executed hits for this file)" : "(no ledger entry: this file did not succeed)", 8.5, Dim, bold: false);
                canvas.DrawRule();
                return;
            }
            canvas.Advance(6.0);
            // Column widths 28 + 64 + 118 + 168 + 44 + 93 add up to 515, the body width. Every
            // data row repeats the same array, so headings and cells line up.
            canvas.WriteRow(new string[6] { "Page", "Rule", "Masked fragment", "Rect (x, y, w, h)", "Action", "Reason" }, new double[6] { 28.0, 64.0, 118.0, 168.0, 44.0, 93.0 }, 8.5, Head, band: true, bold: true);
            foreach (RedactionHit hit in record.Hits)
            {
                // Each hit is one row of fixed height. Text wider than its column is cut by
                // FitText with an ellipsis instead of wrapping, so long rule names or reasons
                // appear shortened.
                canvas.WriteRow(new string[6]
                {
                    hit.Page.ToString(CultureInfo.InvariantCulture),
                    hit.RuleName,
                    hit.Masked,
                    hit.FormatRects(),
                    AuditRecord.ActionLabel(hit.Action),
                    PathDisplay.MaskUserPaths(hit.Reason, hidePaths)
                }, new double[6] { 28.0, 64.0, 118.0, 168.0, 44.0, 93.0 }, 8.5, Ink, band: false, bold: false);
            }
            canvas.DrawRule();
        }

        /// <summary>
        /// Fixed scope notes and a closing stamp. The stamp reads DateTime.Now again, so its time
        /// can differ from the header's.
        /// </summary>
        private static void WriteFooter(ReportCanvas canvas)
        {
            canvas.WriteLine("Scope and boundaries", 10.0, Ink, bold: true);
            canvas.WriteWrapped("· Masked fragments keep only a few leading/trailing characters, the middle is always asterisks; neither this report nor the sidecar stores source text.", 8.5, Dim, 0.0);
            canvas.WriteWrapped("· Pages are 1-based; coordinates are unrotated user space (same source as the review list and the rectangles cut at execution time).", 8.5, Dim, 0.0);
            canvas.WriteWrapped("· Input/output SHA-256 covers the whole file; a mismatch means the file was replaced or rewritten and this report no longer matches it.", 8.5, Dim, 0.0);
            canvas.WriteWrapped("· Failures and skips name their reasons one by one; a file whose report was not written counts as failed and produces no redaction result.", 8.5, Dim, 0.0);
            canvas.Advance(10.0);
            canvas.WriteLine("TelraNia 1.0.4 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " · printable", 8.0, Dim, bold: false);
        }

        /// <summary>
        /// Holds the layout state for one document: the current page, its XGraphics, and the cursor
        /// _y in points from the page top. Writers call EnsureSpace before drawing, and it starts a
        /// new page when the item would end below 798 (842 − 44). Advance moves the cursor without
        /// that check, so any overflow is handled by the next writer's check.
        /// </summary>
        private sealed class ReportCanvas
        {
            public readonly PdfDocument Doc;

            public readonly string Title;

            public readonly int FileCount;

            private PdfPage _page;

            private XGraphics _gfx;

            private double _y;

            /// <summary>
            /// Page counter shown in the running header; it grows by one in each NewPage call.
            /// </summary>
            private int _pageNo;

            public ReportCanvas(PdfDocument document, string title, int fileCount)
            {
                Doc = document;
                Title = title;
                FileCount = fileCount;
                NewPage();
            }

            /// <summary>
            /// Disposes the previous page's graphics first, so only one context is open at a time.
            /// It then draws the running header, with the title on the left and "Page n"
            /// right-aligned in the 495–555 box, plus a rule at y = 32. Body content starts at 44.
            /// </summary>
            private void NewPage()
            {
                Release();
                _page = Doc.AddPage();
                _page.Width = XUnit.FromPoint(PageW);
                _page.Height = XUnit.FromPoint(PageH);
                _gfx = XGraphics.FromPdfPage(_page);
                _pageNo++;
                _y = Margin;
                XFont headerFont = AuditReportPdf.CreateFont(8.0);
                _gfx.DrawString(Title, headerFont, AuditReportPdf.Dim, new XRect(Margin, 18.0, BodyW, 12.0), XStringFormats.TopLeft);
                _gfx.DrawString("Page " + _pageNo, headerFont, AuditReportPdf.Dim, new XRect(495.0, 18.0, 60.0, 12.0), XStringFormats.TopRight);
                _gfx.DrawLine(AuditReportPdf.Line, Margin, 32.0, 555.0, 32.0);
                _y = 44.0;
            }

            /// <summary>
            /// Can be called repeatedly: after disposal _gfx is null, so later calls do nothing,
            /// and disposal errors are ignored.
            /// </summary>
            public void Release()
            {
                if (_gfx != null)
                {
                    try
                    {
                        _gfx.Dispose();
                    }
                    catch
                    {
                    }
                    _gfx = null;
                }
            }

            public void Finish()
            {
                Release();
            }

            /// <summary>
            /// Example: at _y = 790 a 9-point line asks for 25 points. Since 815 &gt; 798, a new
            /// page starts and the line is drawn at 44.
            /// </summary>
            public void EnsureSpace(double height)
            {
                if (_y + height <= 798.0)
                {
                    return;
                }
                NewPage();
            }

            public void Advance(double height)
            {
                _y += height;
            }

            /// <summary>
            /// Draws one line without wrapping. It reserves size + 16 but moves the cursor only
            /// size + 7, so an 11-point line needs 27 points free and advances 18. Null prints as
            /// empty text.
            /// </summary>
            public void WriteLine(string text, double size, XSolidBrush brush, bool bold = false)
            {
                EnsureSpace(size + 16.0);
                XFont font = AuditReportPdf.CreateFont(size, bold);
                _gfx.DrawString(text ?? "", font, brush, new XRect(Margin, _y, BodyW, size + 14.0), XStringFormats.TopLeft);
                _y += size + 7.0;
            }

            /// <summary>
            /// Wraps greedily, one character at a time. Each paragraph (CRLF normalized, then split
            /// on newlines) builds a buffer and flushes it as a line when the next character would
            /// exceed BodyW − indent. The Length &gt; 0 check puts at least one character on each
            /// line, so a glyph wider than the column cannot loop forever. An empty paragraph still
            /// produces a blank line.
            /// </summary>
            public void WriteWrapped(string text, double size, XSolidBrush brush, double indent = 0.0)
            {
                if (text == null)
                {
                    text = "";
                }
                XFont font = AuditReportPdf.CreateFont(size);
                double width = BodyW - indent;
                string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
                foreach (string paragraph in paragraphs)
                {
                    global::System.Text.StringBuilder current = new global::System.Text.StringBuilder();
                    string chars = paragraph;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        char ch = chars[i];
                        string candidate = current.ToString() + ch;
                        if (current.Length > 0 && _gfx.MeasureString(candidate, font).Width > width)
                        {
                            // Each line reserves size + 14 and advances size + 6; for example,
                            // 8.5-point text needs 22.5 points and advances 14.5.
                            EnsureSpace(size + 14.0);
                            _gfx.DrawString(current.ToString(), font, brush, new XRect(Margin + indent, _y, width, size + 12.0), XStringFormats.TopLeft);
                            _y += size + 6.0;
                            current.Length = 0;
                        }
                        current.Append(ch);
                    }
                    EnsureSpace(size + 14.0);
                    _gfx.DrawString(current.ToString(), font, brush, new XRect(Margin + indent, _y, width, size + 12.0), XStringFormats.TopLeft);
                    _y += size + 6.0;
                }
            }

            /// <summary>
            /// Draws the rule 4 points below the cursor, from x 40 to 555, then moves the cursor
            /// down 14.
            /// </summary>
            public void DrawRule()
            {
                EnsureSpace(14.0);
                _gfx.DrawLine(AuditReportPdf.Line, Margin, _y + 4.0, 555.0, _y + 4.0);
                _y += 14.0;
            }

            /// <summary>
            /// Row height is size + 10 (18.5 at 8.5 points), and a row never splits across pages.
            /// The band starts 2 points above the cursor so it frames the text. Each cell is fitted
            /// to its width minus a 4-point gap while x advances by the full width, and cells
            /// beyond the shorter of the two arrays are ignored.
            /// </summary>
            public void WriteRow(string[] cells, double[] widths, double size, XSolidBrush brush, bool band, bool bold)
            {
                double rowHeight = size + 10.0;
                EnsureSpace(rowHeight);
                if (band)
                {
                    _gfx.DrawRectangle(AuditReportPdf.Band, Margin, _y - 2.0, BodyW, rowHeight);
                }
                XFont font = AuditReportPdf.CreateFont(size, bold);
                double x = Margin;
                for (int i = 0; i < cells.Length && i < widths.Length; i++)
                {
                    string cell = FitText(cells[i] ?? "", font, widths[i] - 4.0);
                    _gfx.DrawString(cell, font, brush, new XRect(x, _y, widths[i] - 4.0, rowHeight), XStringFormats.TopLeft);
                    x += widths[i];
                }
                _y += rowHeight;
            }

            /// <summary>
            /// Removes one trailing character at a time until the text plus "…" fits. It stops at
            /// one character, so the result can still be wider than maxWidth.
            /// </summary>
            private string FitText(string text, XFont font, double maxWidth)
            {
                if (string.IsNullOrEmpty(text) || _gfx.MeasureString(text, font).Width <= maxWidth)
                {
                    return text;
                }
                string trimmed = text;
                while (trimmed.Length > 1 && _gfx.MeasureString(trimmed + "…", font).Width > maxWidth)
                {
                    trimmed = trimmed.Substring(0, trimmed.Length - 1);
                }
                return trimmed + "…";
            }
        }
    }
}
