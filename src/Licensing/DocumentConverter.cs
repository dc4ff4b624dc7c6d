/*
 * Converts queued files between PDF and Markdown one at a time, recording one ConversionRow per
 * file in a BatchResult. Every public entry point ends in ConvertFileCore, which picks
 * ConvertMarkdown or ConvertPdf by direction and turns thrown exceptions into failed rows; an
 * OperationCanceledException marks the row canceled, which stops the batch loop. Both directions
 * check their input, build the output bytes, pass FeatureGate.Authorize(1), take a target name
 * from ResolveOutputPathWithOverwrite and write through AtomicFile. A batch shares one
 * reserved-name set and one PageSetup across all of its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using TelraNia;
using App.Redaction;
using PdfTools;
using Persistence;
using Rendering;

namespace Licensing
{
    /// <summary>
    /// Batch conversion. Runs the same directions as the single-file export window:
    ///
    ///   PDF      → Markdown : extract the text layer of every page
    ///   Markdown → PDF      : lay the Markdown out to a PDF
    ///
    /// Files are converted one after another; one bad file never aborts the rest.
    /// </summary>
    internal static partial class DocumentConverter
    {
        /// <summary>
        /// Checked right after the PDF opens and before any page is read, so a 2001-page file is
        /// rejected whole rather than partly extracted.
        /// </summary>
        private const int MaxPdfPages = 2000;
        /// <summary>
        /// 20971520 is 20 × 1024 × 1024 bytes. The check is strictly greater-than, so a file of
        /// exactly this length is still accepted.
        /// </summary>
        private const long MaxMarkdownBytes = 20971520L;

        /// <summary>Output extension of a direction ("PDF → Markdown" yields Markdown).</summary>
        public static string TargetExtension(ConversionMode d)
        {
            // Every mode other than MarkdownToPdf maps to ".md", the same fallback ConvertFileCore
            // uses when it dispatches.
            return d == ConversionMode.MarkdownToPdf ? ".pdf" : ".md";
        }

        /// <summary>Short display name of a direction for status text.</summary>
        public static string ConversionTitle(ConversionMode d)
        {
            // Uses the same two-way split as TargetExtension, so the title and the extension
            // always agree.
            return d == ConversionMode.MarkdownToPdf ? "Markdown → PDF" : "PDF → Markdown";
        }

        /// <summary>
        /// Convert every file in <paramref name="inputs"/> in the chosen direction.
        /// Existing same-named outputs are replaced.
        /// </summary>
        public static BatchResult ConvertBatch(IList<string> inputs, string outputDir, ConversionMode direction,
            Action<string> progress)
        {
            // Passes overwrite = true with no cancel callback, no per-file callback and no token,
            // so existing outputs are replaced and the run cannot be stopped early.
            return ConvertBatchWithOptions(inputs, outputDir, direction, true, null, null, progress, default(CancellationToken));
        }

        /// <summary>
        /// Convert the queued files with cooperative cancellation.
        /// cancelRequested is polled before each file; cancellation stops the
        /// remaining files only, and finished outputs are kept.
        /// overwrite: when false, an existing same-named target gets " (2)", " (3)"...
        /// appended before the extension instead of being replaced.
        /// </summary>
        public static BatchResult ConvertBatchWithOptions(IList<string> inputs, string outputDir, ConversionMode direction,
            bool overwrite, Func<bool> cancelRequested, Action<int, ConversionRow> fileDone,
            Action<string> progress, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null or empty input list returns a result with no rows and Canceled left unset.
            BatchResult run = new BatchResult();
            if (inputs == null || inputs.Count == 0)
            {
                if (progress != null) progress("no files to convert.");
                return run;
            }

            // Reserve output names as this run goes so two queued files never
            // race for the same target.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Page settings are loaded once per batch.
            PageSetup settings = PageSetupStore.Instance.Load();

            // done counts only rows that were added, and the cancel messages report it; canceled
            // rows are never counted.
            int done = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                // Either the callback or the token is enough to stop. Cancellation inside a file
                // shows up below as r.Canceled.
                if ((cancelRequested != null && cancelRequested()) || cancellationToken.IsCancellationRequested)
                {
                    if (progress != null)
                        progress("canceled: " + done.ToString() + " / " + inputs.Count.ToString()
                            + " done, the rest were not processed.");
                    run.Canceled = true;
                    break;
                }

                // !overwrite becomes keepExisting. Every file gets the same reserved set and the
                // same settings object, so names chosen earlier in the run are avoided.
                ConversionRow r = ConvertFileCore(inputs[i], outputDir, direction, reserved, !overwrite, settings, cancellationToken);
                // A canceled row is dropped: it is not added to Rows, no per-file progress line is
                // printed and fileDone is not called for it.
                if (r.Canceled)
                {
                    if (progress != null)
                        progress("canceled: " + done.ToString() + " / " + inputs.Count.ToString()
                            + " done, the rest were not processed.");
                    run.Canceled = true;
                    break;
                }

                // Failed rows are kept alongside successful ones; cancellation is the only outcome
                // that leaves no row.
                run.Rows.Add(r);
                done++;

                // The progress text uses a 1-based position, while fileDone gets the 0-based index
                // into inputs.
                if (progress != null) progress(DescribeProgress(i + 1, inputs.Count, r));
                if (fileDone != null) fileDone(i, r);
            }

            // The summary is printed only when the run was not canceled, using counts read from
            // BatchResult; the canceled path already printed its own line.
            if (progress != null && !run.Canceled)
                progress("done " + run.OkCount.ToString() + " / " + inputs.Count.ToString()
                    + (run.FailCount > 0 ? ", " + run.FailCount.ToString() + " failed" : ", all succeeded"));
            return run;
        }

        /// <summary>Per-file progress line: "[3/12] drawing.pdf → drawing.md  OK  ..." (pure, testable).</summary>
        public static string DescribeProgress(int index, int total, ConversionRow r)
        {
            // The " → output" part appears only for a successful row with a non-empty Output, e.g.
            // "[3/12] drawing.pdf → drawing.md"; a failed row shows only the input name.
            string head = "[" + index.ToString() + "/" + total.ToString() + "] "
                + (r == null ? "(no file)" : Path.GetFileName(r.Input) + (r.Ok && r.Output.Length > 0 ? " → " + Path.GetFileName(r.Output) : ""));
            if (r == null) return head + "  FAIL  empty entry";
            return head + (r.Ok ? "  OK  " : "  FAIL  ") + r.Message;
        }

        /// <summary>
        /// Convert one file. Exceptions are captured into the row (ConversionRow.Ok=false).
        /// reserved: names already claimed by earlier rows of the same run (optional).
        /// </summary>
        public static ConversionRow ConvertFile(string inputPath, string outputDir, ConversionMode direction,
            HashSet<string> reserved = null)
        {
            // keepExisting is false, so an existing target is replaced. With a null reserved set,
            // no name is remembered between calls.
            return ConvertFileWithOptions(inputPath, outputDir, direction, reserved, false);
        }

        /// <summary>
        /// Convert one file with the current page settings.
        /// keepExisting: when true, an existing file is never replaced.
        /// </summary>
        public static ConversionRow ConvertFileWithOptions(string inputPath, string outputDir, ConversionMode direction,
            HashSet<string> reserved, bool keepExisting)
        {
            // Loads the page settings on every call, whereas a batch loads them once and reuses
            // them.
            return ConvertFileWithSettings(inputPath, outputDir, direction, reserved, keepExisting, PageSetupStore.Instance.Load());
        }

        /// <summary>
        /// Runs without cancellation: CancellationToken.None never throws
        /// OperationCanceledException from the page loops.
        /// </summary>
        internal static ConversionRow ConvertFileWithSettings(string inputPath, string outputDir, ConversionMode direction,
            HashSet<string> reserved, bool keepExisting, PageSetup settings)
        {
            return ConvertFileCore(inputPath, outputDir, direction, reserved, keepExisting, settings,
                CancellationToken.None);
        }

        internal static ConversionRow ConvertFileCore(string inputPath, string outputDir, ConversionMode direction,
            HashSet<string> reserved, bool keepExisting, PageSetup settings,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ConversionRow r = new ConversionRow();
            // A null path is stored as "" so later formatting of r.Input has a string to work
            // with.
            r.Input = inputPath == null ? "" : inputPath;
            try
            {
                if (direction == ConversionMode.MarkdownToPdf)
                    ConvertMarkdown(inputPath, outputDir, reserved, keepExisting, r, settings, cancellationToken);
                else
                    ConvertPdf(inputPath, outputDir, reserved, keepExisting, r, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Canceled tells ConvertBatchWithOptions to stop and drop this row.
                r.Ok = false;
                r.Canceled = true;
                r.Message = "canceled";
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failure message that includes the exception type
                // name, so nothing escapes to the batch loop.
                r.Ok = false;
                r.Message = "failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            return r;
        }

        // --- PDF → Markdown --------------------------------------------------

        private static void ConvertPdf(string inputPath, string outputDir, HashSet<string> reserved,
            bool keepExisting, ConversionRow r,
            CancellationToken cancellationToken)
        {
            // These early returns set only Message and leave Ok unset. Every failure in this
            // method takes this form.
            if (string.IsNullOrWhiteSpace(inputPath)) { r.Message = "empty path"; return; }
            if (!File.Exists(inputPath)) { r.Message = "file not found: " + inputPath; return; }
            // Only the extension is checked; the content itself is tested later, when pm.Load
            // runs.
            if (!inputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                r.Message = "not a PDF: only PDFs with a text layer are supported (images / DXF / HPGL have no text layer)";
                return;
            }

            byte[] bytes;
            // Read errors are caught here so the message names the read step rather than the
            // generic "failed:" text of ConvertFileCore.
            try { bytes = MarkdownPdfBuilder.ReadAllBytesWithRetry(inputPath); }
            catch (Exception ex) { r.Message = "cannot read the input file: " + ex.Message; return; }

            // These counters go by ref into CollectTextPageAt, which increments them per page;
            // they are reported in the success message.
            int truncated = 0;
            int linesCapped = 0;
            int pagesSkipped = 0;                  // unreadable pages treated as blank (never silent)
            int ocrFilled = 0;
            int ocrAttempted = 0;
            // OCR outcome tallies. ocrFirstErr keeps only the first error text seen, so later
            // errors never replace it.
            int ocrFailed0 = 0, ocrNoText = 0, ocrBlank = 0; string ocrFirstErr = null;
            // OCR runs only when an engine is present and feature 4 is enabled. The same two
            // conditions choose the no-text message below.
            bool ocrAvail = OcrHost.AnyAvailable && FeatureGate.IsEnabled(4);
            List<TextExporter.PageContent> gs;
            // The native handle h is valid only inside this using block, so both page passes must
            // stay here; gs is used after disposal.
            using (PdfElementManager pm = new PdfElementManager())
            {
                if (!pm.Load(bytes, null))
                {
                    r.Message = "cannot open this PDF: " + Localizer.En(JobRunner.LoadErrorText(pm));
                    return;
                }
                int pageCount = pm.GetPageCount();
                // A page count of zero or less is reported as an empty PDF before the page-limit
                // test.
                if (pageCount <= 0) { r.Message = "this PDF has no pages."; return; }
                // Page budget before any extraction work
                if (pageCount > MaxPdfPages)
                {
                    r.Message = "this PDF has " + pageCount.ToString() + " pages, over the batch extraction limit of "
                        + MaxPdfPages.ToString() + " pages; not processed (split it and retry)";
                    return;
                }

                // Same per-page call the single-file exporter uses
                // (MainWindow.CollectTextPageAt).
                gs = new List<TextExporter.PageContent>(pageCount);
                // One handle serves both the text pass and the OCR pass.
                IntPtr h = pm.DocHandle;
                for (int pi = 0; pi < pageCount; pi++)
                {
                    // Throwing here unwinds to ConvertFileCore, which marks the row canceled; no
                    // file has been reserved or written at this point.
                    cancellationToken.ThrowIfCancellationRequested();
                    gs.Add(MainWindow.CollectTextPageAt(h, pi, ref truncated, ref linesCapped, ref pagesSkipped));
                }
                // Batch OCR: fill image-only pages, dropping glyphs already
                // present on the page before appending the recognized ones.
                if (ocrAvail)
                {
                    // Runs only after native text has been collected for every page, so NeedsOcr
                    // judges each page by its extracted content.
                    for (int pi = 0; pi < pageCount; pi++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!TextExporter.NeedsOcr(gs[pi])) continue;
                        ocrAttempted++;
                        try
                        {
                            OcrPageShot shot;
                            string ocrErr;
                            OcrPageRunner.OcrPageStatus ost = OcrPageRunner.TryPageDetailed(h, pi, 220f, out shot, out ocrErr);
                            if (ost == OcrPageRunner.OcrPageStatus.Blank)
                            {
                                // The page has no ink, so there is nothing to recognize.
                                ocrBlank++; continue;
                            }
                            if (ost == OcrPageRunner.OcrPageStatus.NoText)
                            {
                                // The engine ran on real page content and found no
                                // text — usually a language-pack mismatch for the
                                // page's script.
                                ocrNoText++; continue;
                            }
                            // Any status other than Recognized, or a Recognized status with a null
                            // shot, counts as a failure; processing moves on to the next page.
                            if (ost != OcrPageRunner.OcrPageStatus.Recognized || shot == null)
                            {
                                ocrFailed0++;
                                if (ocrFirstErr == null)
                                    ocrFirstErr = string.IsNullOrEmpty(ocrErr) ? "the OCR engine returned no result" : ocrErr;
                                continue;
                            }
                            List<TextExporter.Glyph> gl = new List<TextExporter.Glyph>();
                            // Zero recognized boxes counts as no text, not as a failure.
                            if (OcrPageRunner.AppendGlyphBoxes(shot, gl) <= 0) { ocrNoText++; continue; }
                            // If every recognized glyph is dropped against the page's existing
                            // glyphs, the page also counts as no text.
                            TextExporter.DropSuspectGlyphs(gl, gs[pi].Glyphs);
                            if (gl.Count == 0) { ocrNoText++; continue; }
                            // Glyphs are added first and the lines rebuilt afterwards, so the
                            // exported lines include the OCR text.
                            gs[pi].AddGlyphs(gl);
                            gs[pi].EnsureLines();
                            ocrFilled++;
                        }
                        catch (Exception exO) { ocrFailed0++; if (ocrFirstErr == null) ocrFirstErr = exO.Message; }
                    }
                }
            }

            // With no characters across all pages, no file is written. The message picks the first
            // matching reason: no engine, then feature disabled, then OCR never attempted, then a
            // breakdown of the OCR outcomes.
            if (TextExporter.CountChars(gs) <= 0)
            {
                r.Message = !OcrHost.AnyAvailable
                    ? "no native text layer to export (typical for scans) and no OCR engine is available on this machine; no file was generated"
                    : (!FeatureGate.IsEnabled(4)
                        ? "no native text layer to export; batch OCR for scans is a Pro feature (batch); no file was generated"
                        : (ocrAttempted == 0
                            // OCR never engaged and there is no text.
                            ? "no native text layer to export; no file was generated"
                            : "no native text layer to export; OCR was tried and still found no exportable text"
                              + (ocrFailed0 > 0 ? " (" + ocrFailed0.ToString() + " page(s) failed to recognize" + (string.IsNullOrEmpty(ocrFirstErr) ? "" : ": " + ocrFirstErr) + ")" : "")
                              + (ocrNoText > 0 ? " (" + ocrNoText.ToString() + " page(s) have content but no text was recognized; the OCR language may not match the document)" : "")
                              + (ocrBlank > 0 ? " (" + ocrBlank.ToString() + " page(s) are blank)" : "")
                              + ", no file was generated"));
                return;
            }

            TextExporter.ExportResult d = TextExporter.ExportDocument(gs, TextExporter.ExportFormat.Markdown);
            // Authorization comes after the export but before a name is reserved, so a denial
            // neither claims a name nor writes anything.
            if (!FeatureGate.Authorize(1))
            {
                r.Message = "authorization check failed; no file was generated";
                return;
            }
            // This call also adds the chosen path to reserved, so later files in the batch avoid
            // it.
            string outPath = ResolveOutputPathWithOverwrite(inputPath, outputDir, ".md", reserved, keepExisting);
            // null means more than 10000 numbered candidates were taken.
            if (outPath == null) { r.Message = "could not find a free output name; no file was generated and nothing was overwritten"; return; }
            r.Output = outPath;

            // Checked before the write, so it is true only when an existing file is about to be
            // replaced.
            bool replaced = File.Exists(outPath);
            // On a failed write, Output is cleared so the progress line shows no arrow; the name
            // stays reserved for the rest of the run.
            try { WriteAllBytesAtomic(outPath, TextExporter.Encode(d.Text, TextExporter.ExportFormat.Markdown)); }
            catch (Exception ex) { r.Output = ""; r.Message = "cannot write the output file: " + ex.Message; return; }

            // Example: "12 pages, 3400 characters, 210 lines; 2 page(s) were filled in by OCR",
            // with each suffix added only when its count is above zero.
            StringBuilder msg = new StringBuilder();
            msg.Append(d.Pages).Append(" pages, ").Append(d.Chars).Append(" characters, ").Append(d.Lines).Append(" lines");
            if (d.Tables > 0) msg.Append("; tables ").Append(d.Tables).Append(" (ruled ").Append(d.RuledTables).Append(")");
            if (pagesSkipped > 0) msg.Append("; ").Append(pagesSkipped).Append(" page(s) could not be read and were treated as blank");
            if (truncated > 0) msg.Append("; ").Append(truncated).Append(" page(s) exceeded the per-page character limit and were partially extracted");
            if (linesCapped > 0) msg.Append("; ").Append(linesCapped).Append(" page(s) exceeded the vector line/object budget and only part of the content was used for table detection");
            if (ocrFilled > 0) msg.Append("; ").Append(ocrFilled).Append(" page(s) were filled in by OCR");
            if (ocrNoText > 0) msg.Append("; ").Append(ocrNoText).Append(" page(s) have content but no text was recognized (the OCR language may not match the document)");
            if (ocrBlank > 0) msg.Append("; ").Append(ocrBlank).Append(" page(s) are blank (no ink)");
            if (ocrFailed0 > 0) { msg.Append("; ").Append(ocrFailed0).Append(" page(s) failed OCR"); if (!string.IsNullOrEmpty(ocrFirstErr)) msg.Append(" (first error: ").Append(ocrFirstErr).Append(')'); }
            if (replaced) msg.Append(" (replaced an existing same-named file)");
            // Ok is set only here, after the write has succeeded.
            r.Ok = true;
            r.Message = msg.ToString();
        }


        // --- Markdown → PDF --------------------------------------------------

        private static void ConvertMarkdown(string inputPath, string outputDir, HashSet<string> reserved,
            bool keepExisting, ConversionRow r, PageSetup settings,
            CancellationToken cancellationToken)
        {
            // There is no extension check in this direction, so any existing file is read as
            // Markdown.
            if (string.IsNullOrWhiteSpace(inputPath)) { r.Message = "empty path"; return; }
            if (!File.Exists(inputPath)) { r.Message = "file not found: " + inputPath; return; }

            // Input size budget.
            try
            {
                // Failures while reading file information, such as access errors, are caught below
                // and reported as a message.
                long len = new FileInfo(inputPath).Length;
                if (len > MaxMarkdownBytes)
                {
                    r.Message = "the file is " + TextExporter.FormatLong(len) + ", over the "
                        + TextExporter.FormatLong(MaxMarkdownBytes) + " Markdown input limit; not processed";
                    return;
                }
            }
            catch (Exception exLen) { r.Message = "cannot read file information: " + exLen.Message; return; }

            string src;
            try { src = MarkdownPdfBuilder.ReadTextDecoded(inputPath); }
            catch (Exception ex) { r.Message = "cannot read the Markdown file: " + ex.Message; return; }

            byte[] pdfBytes;
            try
            {
                // The layout gets the input's stem and its own folder along with the token and the
                // batch's page settings.
                pdfBytes = MarkdownPdfBuilder.BuildPdfWithSettings(src, Path.GetFileNameWithoutExtension(inputPath),
                    Path.GetDirectoryName(inputPath), null, cancellationToken, null, settings);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r.Message = "layout failed: " + Localizer.En(ex.Message); return; }

            // Output that is null or shorter than 64 bytes is treated as a failed layout and
            // nothing is written.
            if (pdfBytes == null || pdfBytes.Length < 64)
            {
                r.Message = "layout produced no valid PDF; no file was generated";
                return;
            }

            // Same authorization step as the PDF direction, placed before name reservation.
            if (!FeatureGate.Authorize(1))
            {
                r.Message = "authorization check failed; no file was generated";
                return;
            }
            string outPath = ResolveOutputPathWithOverwrite(inputPath, outputDir, ".pdf", reserved, keepExisting);
            if (outPath == null) { r.Message = "could not find a free output name; no file was generated and nothing was overwritten"; return; }
            r.Output = outPath;

            // Read before the write, as in ConvertPdf.
            bool replaced = File.Exists(outPath);
            try { WriteAllBytesAtomic(outPath, pdfBytes); }
            catch (Exception ex) { r.Output = ""; r.Message = "cannot write the output file: " + ex.Message; return; }

            // LastBuildTruncatedLines is read from the static after this build, so it reflects the
            // most recent build.
            r.Ok = true;
            r.Message = "generated a " + TextExporter.FormatLong(pdfBytes.Length) + " PDF"
                + (replaced ? " (replaced an existing same-named file)" : "")
                + (MarkdownPdfBuilder.LastBuildTruncatedLines > 0
                   ? "; " + MarkdownPdfBuilder.LastBuildTruncatedLines.ToString() + " over-tall line(s) were truncated to whole pages"
                   : "");
        }

        // --- shared plumbing -------------------------------------------------

        /// <summary>
        /// Pick the output path without checking for existing files:
        /// outputDir (or the input's own folder when outputDir is empty),
        /// same stem + new extension.
        /// </summary>
        internal static string ResolveOutputPath(string inputPath, string outputDir, string newExt,
            HashSet<string> reserved)
        {
            // keepExisting is false: reserved names are still avoided, but an existing file on
            // disk may be returned.
            return ResolveOutputPathWithOverwrite(inputPath, outputDir, newExt, reserved, false);
        }

        /// <summary>
        /// Pick the output path: outputDir (or the input's own folder when outputDir is
        /// empty), same stem + new extension. Never returns a path already claimed by an
        /// earlier row of this run (reserved). keepExisting: when true, an existing file
        /// is never returned either; " (2)", " (3)"... is appended before the extension.
        /// </summary>
        internal static string ResolveOutputPathWithOverwrite(string inputPath, string outputDir, string newExt,
            HashSet<string> reserved, bool keepExisting)
        {
            string dir;
            // An empty outputDir falls back to the input's folder. The directory is not created
            // here.
            if (!string.IsNullOrWhiteSpace(outputDir)) dir = outputDir;
            else dir = Path.GetDirectoryName(Path.GetFullPath(inputPath)) ?? "";

            // A name with no stem, such as ".md", becomes "Untitled".
            string stem = Path.GetFileNameWithoutExtension(inputPath);
            if (string.IsNullOrWhiteSpace(stem)) stem = "Untitled";

            // The first try carries no number; numbering starts at " (2)".
            string candidate = Path.Combine(dir, stem + newExt);
            int n = 2;
            bool overflow = false;
            // Reserved entries use that set's comparer (case-insensitive in a batch). Example:
            // a/report.pdf and b/report.pdf sent to one folder yield report.md, then report
            // (2).md.
            while ((reserved != null && reserved.Contains(candidate)) || (keepExisting && File.Exists(candidate)))
            {
                candidate = Path.Combine(dir, stem + " (" + n.ToString() + ")" + newExt);
                n++;
                // Trace: candidates " (2)" through " (9999)" are tested; if " (9999)" is taken, "
                // (10000)" is built, n becomes 10001 and the loop stops without testing it.
                if (n > 10000) { overflow = true; break; }
            }
            if (overflow) return null;

            // The name is claimed before the write happens, so a later write failure does not
            // release it.
            if (reserved != null) reserved.Add(candidate);
            return candidate;
        }

        // --- output write ----------------------------------------------------

        private static void WriteAllBytesAtomic(string path, byte[] data)
        {
            // AtomicFile chooses the path p2 that the callback writes to, which may differ from
            // path.
            AtomicFile.WriteAtomic(path, delegate (string p2)
            {
                File.WriteAllBytes(p2, data);
            });
        }
    }
}
