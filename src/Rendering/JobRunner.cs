/*
 * Runs batch PDF jobs one after another without a window. RunJobs sends each job to a Run* method
 * chosen by its operation, turns any exception into a failed row, and reports each row through the
 * optional log and onJob callbacks. Each Run* method reads its own input bytes, checks the file,
 * edits it through the PDF helper types, and returns a row from Ok or Fail instead of throwing.
 * Erase, redact, watermark and stamp can copy an existing output to .bak before overwriting it,
 * split picks a free file name, and compare writes a JSON report built by BuildCompareJson.
 * Redaction writes its audit files before the PDF, so if the audit files cannot be written, no PDF
 * is written either.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia;
using App.Redaction;
using Licensing;
using PdfTools;

namespace Rendering
{
    // Runs a list of batch jobs one by one. Each job loads its own input, performs one
    // operation and writes its own output; nothing is shared between jobs.
    internal static class JobRunner
    {
        // log (optional): one line of text per finished job, plus a final summary line;
        // onJob (optional): called with the job index and its result row.
        public static JobBatch RunJobs(IList<PdfJob> jobs, Action<string> log,
                                       Func<bool> isCancelled = null,
                                       Action<int, JobResult> onJob = null)
        {
            // The batch is created before the empty check, so a null or empty job list still
            // returns a usable empty batch and never null.
            JobBatch result = new JobBatch();
            if (jobs == null || jobs.Count == 0)
            {
                if (log != null)
                    log("No jobs to run.");
                return result;
            }

            // Each pass adds exactly one row, and cancellation adds one row for each remaining
            // job, so rows follow job order one-to-one.
            for (int i = 0; i < jobs.Count; i++)
            {
                // Checked before each job (not mid-file): a started job always finishes, and
                // every job not yet run gets its own cancelled row.
                if (isCancelled != null && isCancelled())
                {
                    // Example: with 5 jobs and cancellation seen before index 2, cancelled rows
                    // are added for jobs 2, 3 and 4, onJob gets those same indexes, and the log
                    // says 2 / 5 done, 3 job(s) not run.
                    for (int j = i; j < jobs.Count; j++)
                    {
                        // Cancelled rows carry no Message; DescribeResult checks Cancelled before
                        // Ok, so these rows print as not run and not as FAIL.
                        JobResult stoppedRow = new JobResult
                        {
                            Job = jobs[j],
                            Ok = false,
                            Cancelled = true
                        };
                        result.Rows.Add(stoppedRow);
                        if (onJob != null)
                            onJob(j, stoppedRow);
                    }
                    if (log != null)
                        log(string.Format(CultureInfo.InvariantCulture,
                            "Cancelled: {0} / {1} done, {2} job(s) not run.", i, jobs.Count, jobs.Count - i));
                    // Returning here skips the final Done summary, and the cancellation line takes
                    // its place in the log.
                    return result;
                }

                PdfJob job = jobs[i];
                JobResult row;
                try
                {
                    // Any Op value not matched by the earlier branches falls through to
                    // RunCompare, so an operation not named here is run as a comparison.
                    row = job.Op == BatchOperation.Erase ? RunErase(job)
                        : job.Op == BatchOperation.Redact ? RunRedact(job)
                        : job.Op == BatchOperation.Split ? RunSplit(job)
                        : job.Op == BatchOperation.Watermark ? RunWatermark(job)
                        : job.Op == BatchOperation.Stamp ? RunStamp(job)
                        : RunCompare(job);
                }
                catch (Exception ex)
                {
                    // The exception type name is kept in the message so unexpected library errors
                    // can be told apart; the loop goes on with the next job, so one bad job does
                    // not stop the batch.
                    row = Fail(job, ex.GetType().Name + ": " + ex.Message);
                }
                result.Rows.Add(row);

                // The log line shows a 1-based position out of the total, while onJob below
                // receives the 0-based index of the same job.
                if (log != null)
                    log(FormatRow(i + 1, jobs.Count, row));
                if (onJob != null)
                    onJob(i, row);
            }

            // OkCount and FailCount come from the batch's collected rows; the all-OK wording is
            // chosen only when the fail count is zero.
            if (log != null)
                log(result.FailCount == 0
                    ? string.Format(CultureInfo.InvariantCulture, "Done {0} / {1}, all OK", result.OkCount, jobs.Count)
                    : string.Format(CultureInfo.InvariantCulture, "Done {0} / {1}, {2} failed",
                        result.OkCount, jobs.Count, result.FailCount));
            return result;
        }

        // A per-job line: "[n/total] job  OK  message" or "[n/total] job  FAIL  message".
        public static string FormatRow(int n, int total, JobResult row)
        {
            // A row without a job still formats instead of throwing, using a fixed placeholder
            // name.
            string name = row.Job != null ? row.Job.Describe() : "(no job)";
            // Example: n=2, total=5 and a successful row give "[2/5] " followed by the job
            // description, two spaces, "OK", two more spaces and the message.
            return "[" + n + "/" + total + "] " + name + "  " + DescribeResult(row);
        }

        public static string DescribeResult(JobResult row)
        {
            // A null row gives an empty description instead of an exception.
            if (row == null) return "";
            if (row.Cancelled) return "Cancelled (not run)";
            // The OK and FAIL labels are padded with two spaces, so the message follows the label
            // after a visible gap.
            return (row.Ok ? "OK  " : "FAIL  ") + row.Message;
        }

        // Erases the job's regions (optionally filling them) and writes the result; nothing
        // is written when the job changed nothing.
        private static JobResult RunErase(PdfJob job)
        {
            // Existence is checked first so a missing file gets its own message instead of the
            // generic read failure below.
            if (!File.Exists(job.InPath))
                return Fail(job, "Input file not found: " + job.InPath);

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(job.InPath);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not read the input file: " + ex.Message);
            }

            Color? fill = job.FillColor;
            // With no fill color, a null pattern goes to the engine; with one, a blank pattern of
            // that color is used, and the fill case also turns on the stricter check below that
            // refuses output when something could not be erased.
            ErasePattern pattern = fill.HasValue ? ErasePattern.Blank(fill.Value) : null;

            // These counters are summed over all pages and only feed the summary text and the fill
            // check; they do not decide which pages are processed.
            int removed = 0;
            int cutText = 0;
            int cutPath = 0;
            int rewrittenImages = 0;
            int skippedImages = 0;
            int skippedOthers = 0;
            int oversizeImages = 0;
            int flattenedAnnotations = 0;
            long rewrittenPixels = 0;
            List<string> notes = new List<string>();
            // outputBytes stays null unless some page reported a change, and the check after the
            // using block relies on this to refuse writing an unchanged copy.
            byte[] outputBytes = null;
            string summary = null;

            // The manager is disposed on every return inside this block, including each early
            // Fail, so no document stays open after a failed job.
            using (PdfElementManager manager = new PdfElementManager())
            {
                // On a load failure, LoadErrorText turns the manager's last load error into a
                // readable reason.
                if (!manager.Load(bytes, null))
                    return Fail(job, "Could not open this PDF: " + LoadErrorText(manager));

                int pageCount = manager.GetPageCount();
                if (pageCount <= 0)
                    return Fail(job, "This PDF has no pages.");

                // A SortedDictionary makes pages erase in ascending order and gathers all regions
                // of one page into a single engine call.
                SortedDictionary<int, List<EraseRegion>> byPage = new SortedDictionary<int, List<EraseRegion>>();
                foreach (EraseRegionSpec rule in job.Regions)
                {
                    // A page index at or past the page count fails the whole job before anything
                    // is erased; for example Page 3 on a 3-page document, whose valid indexes are
                    // 0 to 2, is rejected.
                    if (rule.Page >= pageCount)
                        return Fail(job, rule.Describe() + " exceeds the page count (this document has " + pageCount + " page(s)).");
                    // 0-based page; -1 means every page, and each page gets its own copy of the region.
                    int from = rule.Page < 0 ? 0 : rule.Page;
                    // Example: Page -1 on a 4-page file gives from 0 and to 3, adding one region
                    // to each of four page lists; Page 2 gives from 2 and to 2, so only that
                    // page's list grows.
                    int to = rule.Page < 0 ? pageCount - 1 : rule.Page;
                    for (int p = from; p <= to; p++)
                    {
                        List<EraseRegion> list;
                        // Get-or-add: the first region for a page creates its list, and later
                        // rules for the same page add to it.
                        if (!byPage.TryGetValue(p, out list))
                        {
                            list = new List<EraseRegion>();
                            byPage[p] = list;
                        }
                        list.Add(rule.ToEraseRegion());
                    }
                }

                bool anyChanged = false;
                foreach (KeyValuePair<int, List<EraseRegion>> pageRule in byPage)
                {
                    // All regions collected for the page go to the engine in one call, with the
                    // same pattern for every page.
                    PdfElementManager.EraseRegionResult result =
                        manager.EraseContentManyHoldBytes(pageRule.Key, pageRule.Value, pattern);
                    // An engine error on any page ends the job; nothing has been saved yet, so the
                    // edits made so far are dropped with the manager.
                    if (result.Error != null)
                        return Fail(job, "Page " + (pageRule.Key + 1) + " erase failed: " + result.Error);
                    if (result.Changed)
                        anyChanged = true;
                    removed += result.Removed;
                    cutText += result.CutTexts;
                    cutPath += result.CutPaths;
                    rewrittenImages += result.RewrittenImages;
                    rewrittenPixels += result.RewrittenPixels;
                    skippedImages += result.SkippedImages;
                    // Forms and other objects that cannot be cut are added to one count, since the
                    // summary and the fill check treat them alike.
                    skippedOthers += result.SkippedForms + result.SkippedOthers;
                    oversizeImages += result.OversizeImages;
                    flattenedAnnotations += result.FlattenedAnnotations;
                    // Blank notes are dropped and repeats are skipped with a list lookup, so a
                    // warning raised on many pages shows once, in first-seen order.
                    foreach (string note in result.Notes)
                        if (!string.IsNullOrWhiteSpace(note) && !notes.Contains(note))
                            notes.Add(note);
                }

                // Keep the row readable: only the first few distinct engine notes are listed.
                const int maxNotes = 6;
                // Example: 9 distinct notes keep the first 6, remove 3 and add a seventh entry
                // saying 3 more note(s) were omitted.
                if (notes.Count > maxNotes)
                {
                    int more = notes.Count - maxNotes;
                    notes.RemoveRange(maxNotes, more);
                    notes.Add("(and " + more + " more note(s) of the same kind omitted)");
                }

                // Each non-zero counter adds a clause, with " / " placed before it once the
                // builder already holds text.
                StringBuilder sb = new StringBuilder();
                if (removed > 0) sb.Append("removed ").Append(removed).Append(" object(s)");
                if (cutText > 0) sb.Append(sb.Length > 0 ? " / " : "").Append("cut text ").Append(cutText);
                if (cutPath > 0) sb.Append(sb.Length > 0 ? " / " : "").Append("cut path ").Append(cutPath);
                if (rewrittenImages > 0)
                    sb.Append(sb.Length > 0 ? " / " : "").Append("rewrote ").Append(rewrittenImages)
                      .Append(" image(s) ").Append(rewrittenPixels).Append(" px");
                if (flattenedAnnotations > 0)
                    sb.Append(sb.Length > 0 ? " / " : "").Append("flattened annotations on ")
                      .Append(flattenedAnnotations).Append(" page(s)");
                if (skippedImages > 0) sb.Append(sb.Length > 0 ? " / " : "").Append(skippedImages).Append(" image(s) could not be rewritten");
                if (skippedOthers > 0)
                    sb.Append(sb.Length > 0 ? " / " : "").Append(skippedOthers)
                        .Append(" object(s) that cannot be cut (form XObject / shading) were left in place");
                if (oversizeImages > 0) sb.Append(" (of which ").Append(oversizeImages).Append(" over the pixel limit)");
                // An empty builder means every counter was zero; the explanation becomes the
                // summary and also ends up in the no-output message when no page changed.
                if (sb.Length == 0)
                    sb.Append("Nothing erasable inside the regions; the output is a copy of the input -- if that is not intended, check the page numbers and coordinates (in the job file the y axis points up and the origin is the bottom-left of the page, not the screen's top-left)");
                if (notes.Count > 0)
                {
                    // Notes are translated to English in place just before they are joined, so the
                    // duplicate check above compared the untranslated text.
                    for (int i = 0; i < notes.Count; i++)
                        notes[i] = Localizer.En(notes[i]);
                    sb.Append("; ").Append(string.Join("; ", notes));
                }

                // With a fill requested, anything that could not be erased is still visible and
                // batch has no overlay to cover it, so no output is written.
                if (fill.HasValue && (skippedImages > 0 || skippedOthers > 0))
                {
                    return Fail(job, "No output written: " + (skippedImages + skippedOthers)
                        + " item(s) inside the regions could not be erased and content"
                        + " is still visible (batch has no overlay layout to cover them,"
                        + " so delivering such a PDF means nothing was really erased;"
                        + " set fill to none to only remove objects fully inside a"
                        + " region, partially overlapping content stays as-is); "
                        + (sb == null ? null : sb.ToString()));
                }

                // Saving only when some page reported Changed keeps outputBytes null for jobs that
                // changed nothing.
                if (anyChanged)
                {
                    outputBytes = manager.SaveEditedBytes();
                    // A null from SaveEditedBytes counts as a serialization failure; the native
                    // layer's last save error is added to the message when there is one.
                    if (outputBytes == null)
                        return Fail(job, "Document serialization failed (SaveToBytes)"
                            + (PdfNativeApi.LastSaveError != null ? ": " + PdfNativeApi.LastSaveError : ""));
                }

                // The summary is taken inside the block but used after it, both in the success row
                // and in the no-output message.
                summary = sb.ToString();
            }

            // outputBytes is null here only when no page changed, because a failed save already
            // returned above.
            if (outputBytes == null)
            {
                string detail = summary ?? "";
                // Example: the explanation text has no final period, so one is added before the
                // next sentence of the failure message is joined on.
                if (detail.Length > 0 && !detail.EndsWith(".", StringComparison.Ordinal))
                    detail += ".";
                return Fail(job,
                    "No output written: this job changed nothing, so the product would just be a verbatim"
                    + " copy of the input (batch never writes an unmodified original to the delivery path). "
                    + detail + " If copying the file is the goal, use a copy tool instead.");
            }

            byte[] pdfBytes = outputBytes;

            // Existence is recorded before writing so the success row can say an existing output
            // was overwritten.
            bool outputExists = File.Exists(job.OutPath);
            // The backup must succeed before the output is touched; if the copy fails, the job
            // returns without writing and the old output stays as it was. An existing .bak is
            // replaced.
            if (outputExists && job.Backup)
            {
                try
                {
                    File.Copy(job.OutPath, job.OutPath + ".bak", true);
                }
                catch (Exception ex)
                {
                    return Fail(job, string.Format(CultureInfo.InvariantCulture,
                        "Failed to back up the previous output; original not overwritten: {0}", ex.Message));
                }
            }
            try
            {
                // Written through the shared helper at the end of this class, like every output
                // file in this runner.
                WriteAllBytes(job.OutPath, pdfBytes);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not write the output file: " + ex.Message);
            }

            // The overwrite clause, when present, comes before the erase summary.
            return Ok(job, (outputExists ? "overwrote an existing output; " : "") + summary);
        }

        private static JobResult RunRedact(PdfJob job)
        {
            // Every redact job takes the audited path; there is no unaudited variant here.
            return RunRedactAudited(job);
        }

        // Redacts the areas recorded in the file's review record and writes the output together
        // with its audit report; any item that could not be erased fails the job without output.
        private static JobResult RunRedactAudited(PdfJob job)
        {
            if (!File.Exists(job.InPath))
                return Fail(job, "Input file not found: " + job.InPath);

            byte[] bytes;
            RedactionRecord review;
            string reviewError;
            try
            {
                bytes = File.ReadAllBytes(job.InPath);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not read the input file: " + ex.Message);
            }

            // The review record is read from the job's ApprovalPath when one is set, otherwise
            // from the path ToRecordPath derives from the input file.
            if (!RedactionRecord.TryLoad(string.IsNullOrEmpty(job.ApprovalPath) ? RedactionRecord.ToRecordPath(job.InPath) : job.ApprovalPath,
                out review, out reviewError))
            {
                return Fail(job, "No usable review record for this file: " + reviewError
                    + " (review this file first).");
            }
            // The record is bound to the exact input bytes; if they no longer match, the job stops
            // before any PDF work and asks for a new review.
            if (!review.MatchesContent(bytes))
            {
                return Fail(job, "The source file changed after review (SHA-256 mismatch); this job was not"
                    + " run. Review the file again.");
            }

            // The hit count in the summary is the number of recorded candidates, not the number of
            // objects actually removed.
            int ruleFindings = review.Candidates.Count;

            int removed = 0;
            int rewrittenImages = 0;
            int skippedImages = 0;
            int skippedOthers = 0;
            int pagesRedacted = 0;
            int pageCount = 0;
            long rewrittenPixels = 0;
            List<string> notes = new List<string>();
            bool changed = false;
            byte[] outputBytes;

            using (PdfElementManager manager = new PdfElementManager())
            {
                if (!manager.Load(bytes, null))
                    return Fail(job, "Could not open this PDF: " + LoadErrorText(manager));

                pageCount = manager.GetPageCount();
                if (pageCount <= 0)
                    return Fail(job, "This PDF has no pages.");

                // Re-verify the recorded candidates against the loaded document before erasing.
                string reResolved;
                // VerifyCandidates checks the record again against the loaded document and the
                // job's rules; its failure reason is translated to English before it is reported.
                if (!MatchFinder.VerifyCandidates(manager, review, job.RedactRules, out reResolved))
                    return Fail(job, "Review record failed re-verification; this job was not run: " + Localizer.En(reResolved));

                // Unlike erase, page indexes and areas come from the review record, and every area
                // is blanked in white with no fill choice.
                foreach (KeyValuePair<int, List<EraseRegion>> pageRule in review.GetEraseRegionsByPage())
                {
                    // A recorded page outside this document fails the job; the message turns the
                    // 0-based key into a 1-based page number.
                    if (pageRule.Key >= pageCount)
                        return Fail(job, string.Format(CultureInfo.InvariantCulture,
                            "Review record page {0} exceeds this document's {1} page(s).", pageRule.Key + 1, pageCount));
                    PdfElementManager.EraseRegionResult result = manager.EraseContentManyHoldBytes(pageRule.Key,
                        pageRule.Value, ErasePattern.Blank(System.Windows.Media.Colors.White));
                    if (result.Error != null)
                        return Fail(job, string.Format(CultureInfo.InvariantCulture,
                            "Page {0} redaction failed: {1}", pageRule.Key + 1, result.Error));

                    // Counts each page that had areas in the record and was processed without
                    // error, even if nothing changed on it.
                    pagesRedacted++;
                    removed += result.Removed;
                    rewrittenImages += result.RewrittenImages;
                    rewrittenPixels += result.RewrittenPixels;
                    skippedImages += result.SkippedImages;
                    skippedOthers += result.SkippedForms + result.SkippedOthers;
                    foreach (string note in result.Notes)
                        if (!string.IsNullOrWhiteSpace(note) && !notes.Contains(note))
                            notes.Add(note);
                    if (result.Changed)
                        changed = true;
                }

                // Any item that could not be erased fails the job no matter what else was removed,
                // so a PDF with visible redacted content is never delivered.
                if (skippedImages > 0 || skippedOthers > 0)
                    return Fail(job, string.Format(CultureInfo.InvariantCulture,
                        "No output written: {0} item(s) inside the redaction areas could not be erased and content is still"
                        + " visible (batch has no overlay layout to cover them).",
                        skippedImages + skippedOthers));
                // A record whose areas removed nothing also fails, so an unchanged copy is never
                // presented as redacted.
                if (!changed)
                    return Fail(job, "The review record's candidate rectangles erased nothing;"
                        + " no output written.");

                // Saving happens while the manager is still open; after this block only
                // outputBytes is used.
                outputBytes = manager.SaveEditedBytes();
                if (outputBytes == null)
                    return Fail(job, "Document serialization failed (SaveEditedBytes).");
            }

            // Optional clean export after redaction: metadata, attachments and outline.
            EraseRunner.EraseOutcome cleanOutcome = null;
            // Clean export runs only when at least one of the three options is set; a null result
            // from CleanExport keeps the redacted bytes, and the outcome is still recorded in the
            // report further down.
            if (job.StripMetadata || job.DropAttachments || job.ClearOutline)
            {
                byte[] exportBytes = EraseRunner.CleanExport(outputBytes,
                    job.RedactRules,
                    job.StripMetadata,
                    job.DropAttachments,
                    job.ClearOutline,
                    out cleanOutcome);
                if (exportBytes != null)
                    outputBytes = exportBytes;
            }

            bool outputExists = File.Exists(job.OutPath);
            // backupPath stays empty when no backup is made, and the audit record receives it
            // either way.
            string backupPath = "";
            if (outputExists && job.Backup)
            {
                try
                {
                    backupPath = job.OutPath + ".bak";
                    File.Copy(job.OutPath, backupPath, true);
                }
                catch (Exception ex)
                {
                    return Fail(job, string.Format(CultureInfo.InvariantCulture,
                        "Failed to back up the previous output; original not overwritten: {0}", ex.Message));
                }
            }

            // The audit record is built from both the input bytes and the final output bytes after
            // any clean export, so it describes the file that is about to be written.
            AuditRecord report = AuditRecord.FromRedaction(job.InPath, bytes, job.OutPath, outputBytes, pageCount,
                review.Candidates, backupPath);
            // Notes from the job are merged into the report with blanks and duplicates skipped.
            if (job.RedactNotes != null)
            {
                foreach (string note in job.RedactNotes)
                    if (!string.IsNullOrWhiteSpace(note) && !report.Notes.Contains(note))
                        report.Notes.Add(note);
            }
            // Carriers are recorded from the output bytes before the translation loop, so any
            // notes added here are translated too.
            CarrierScanner.RecordCarriers(report, outputBytes);
            for (int i = 0; i < report.Notes.Count; i++)
                report.Notes[i] = Localizer.En(report.Notes[i]);
            // Any note at all marks the report as partial, and the success summary mentions this
            // later.
            if (report.Notes.Count > 0)
                report.Status = "partial";
            EraseRunner.RecordCleanExport(report, cleanOutcome);

            string[] committedSidecars;
            string sidecarFailure;
            ReportOptions reportOptions = new ReportOptions { HidePaths = job.HidePaths };
            // The audit files are written before the PDF; the flag passed as the fifth argument is
            // the negation of NoRedactSidecar and decides whether the redaction sidecar is
            // included.
            if (!AuditRecord.WriteAuditFilesWith(new[] { report }, job.OutPath, reportOptions,
                    !job.NoRedactSidecar, out committedSidecars, out sidecarFailure))
            {
                // The audit report is all-or-nothing: without it the job does not count as OK.
                return Fail(job, string.Format(CultureInfo.InvariantCulture,
                    "Audit report could not be written; this job does not count as OK and no output"
                    + " was written: {0}", sidecarFailure));
            }

            try
            {
                // The PDF is written only after the audit files were committed.
                WriteAllBytes(job.OutPath, outputBytes);
            }
            catch (Exception ex)
            {
                // When the PDF write fails after the audit files were committed, DeleteArtifacts
                // runs for the output path before the job fails.
                AuditRecord.DeleteArtifacts(job.OutPath);
                return Fail(job, string.Format(CultureInfo.InvariantCulture, "Could not write the output"
                    + " file: {0}", ex.Message));
            }

            StringBuilder summarySb = new StringBuilder();
            // Example: 4 candidates on 2 pages with 5 removals and no rewritten images give
            // "Redacted 4 hit(s) on 2 page(s); removed 5 object(s)".
            summarySb.Append(string.Format(CultureInfo.InvariantCulture,
                "Redacted {0} hit(s) on {1} page(s)", ruleFindings, pagesRedacted));
            if (removed > 0)
                summarySb.Append(string.Format(CultureInfo.InvariantCulture, "; removed {0} object(s)", removed));
            if (rewrittenImages > 0)
                summarySb.Append(string.Format(CultureInfo.InvariantCulture,
                    "; rewrote {0} image(s), {1} px", rewrittenImages, rewrittenPixels));
            if (notes.Count > 0)
            {
                for (int i = 0; i < notes.Count; i++)
                    notes[i] = Localizer.En(notes[i]);
                summarySb.Append("; ").Append(string.Join("; ", notes));
            }
            if (report.Status == "partial")
                summarySb.Append("; scan incomplete, ledger marks this Partial");
            // Whether the old output was backed up or replaced is chosen from prior existence plus
            // the Backup flag.
            if (outputExists)
                summarySb.Append(job.Backup ? "; previous output backed up as .bak" : "; overwrote an existing output");
            // The audit record is attached to the success row, so whoever receives the row can use
            // it.
            JobResult success = Ok(job, summarySb.ToString());
            success.Audit = report;
            return success;
        }

        // Compares the A-side and B-side documents without a window and writes the JSON report.
        private static JobResult RunCompare(PdfJob job)
        {
            // Both paths are checked before any loading, so the message names the missing side.
            if (!File.Exists(job.APath))
                return Fail(job, "A-side input file not found: " + job.APath);
            if (!File.Exists(job.BPath))
                return Fail(job, "B-side input file not found: " + job.BPath);

            MainWindow.CompareReport result;
            // Both managers are disposed when this block ends, so the comparison must be finished
            // inside it; only the report object is used afterwards.
            using (PdfElementManager sideA = new PdfElementManager())
            using (PdfElementManager sideB = new PdfElementManager())
            {
                try
                {
                    // A read failure on either side lands in the catch below with one shared
                    // message, while a load failure names its side.
                    if (!sideA.Load(File.ReadAllBytes(job.APath), null))
                        return Fail(job, "Could not open the A-side PDF: " + LoadErrorText(sideA));
                    if (!sideB.Load(File.ReadAllBytes(job.BPath), null))
                        return Fail(job, "Could not open the B-side PDF: " + LoadErrorText(sideB));
                }
                catch (Exception ex)
                {
                    return Fail(job, "Could not read the input file: " + ex.Message);
                }

                if (sideA.GetPageCount() <= 0)
                    return Fail(job, "The A-side PDF has no pages.");
                if (sideB.GetPageCount() <= 0)
                    return Fail(job, "The B-side PDF has no pages.");

                // Starts from the default options and sets scope, page spec, tolerance, page
                // mapping and pixel comparison from the job.
                Licensing.CompareOptions options = Licensing.CompareOptions.Default;
                // An empty page spec compares all pages, and any other spec is passed as a custom
                // range; a null spec is stored as an empty string.
                options.Scope = string.IsNullOrEmpty(job.Pages) ? PageScope.AllPages : PageScope.CustomSpec;
                options.PageSpec = job.Pages ?? "";
                options.PosTolPt = job.PosTolPt;
                options.PageMap = job.PageMap;
                options.PageOffset = job.PageOffset;
                options.CompareImagePixels = true;

                result = MainWindow.CompareHeadless(sideA, sideB, options, 0);
            }

            // SpecIgnored means the spec selected no page of A; the job fails and no report file
            // is written.
            if (result.SpecIgnored)
                return Fail(job, "pages \"" + job.Pages + "\" matched no page within the A-side's "
                    + result.PageCountA + " page(s); nothing was compared (check the page spec:"
                    + " 1-based, comma/space separated, ranges like 1-3).");

            // The report is written before the failed-pages check, so a job with scan errors still
            // leaves its report on disk.
            string report = BuildCompareJson(job, result);
            try
            {
                WriteAllBytes(job.OutPath, Encoding.UTF8.GetBytes(report));
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not write the report file: " + ex.Message);
            }

            StringBuilder summary = new StringBuilder();
            // Example: Counts {2, 1, 10, 3} read as only in A 2 / only in B 1 / both but different
            // 3 / identical 10, because the summary lists index 3 before index 2.
            summary.Append("scanned ").Append(result.Pages.Count).Append(" page(s), ")
                   .Append(result.DiffCount).Append(" difference(s) (")
                   .Append("only in A ").Append(result.Counts[0]).Append(" / only in B ").Append(result.Counts[1])
                   .Append(" / both but different ").Append(result.Counts[3]).Append(" / identical ").Append(result.Counts[2])
                   .Append(")");
            // A null MapB means no page mapping was used, so extra B pages are only counted.
            if (result.MapB == null)
            {
                if (result.ExtraB > 0)
                    summary.Append("; B has ").Append(result.ExtraB).Append(" more page(s) than A (counted only, no boxes drawn)");
            }
            else
            {
                // Example: offset -2 prints "B = A - 2"; the value is cast to long before Math.Abs
                // so int.MinValue cannot overflow.
                summary.Append(job.PageMap == PageMapMode.Offset
                    ? "; page alignment B = A " + (job.PageOffset >= 0 ? "+ " : "- ") + Math.Abs((long)job.PageOffset)
                    : "; pages aligned by content");
                if (result.ExtraB > 0)
                {
                    summary.Append("; B has ").Append(result.ExtraB).Append(" page(s) with no counterpart, not compared");
                    if (result.UnmappedBOutOfRange > 0)
                        summary.Append(" (of which ").Append(result.UnmappedBOutOfRange)
                               .Append(" page(s) are outside the scan range and are not counted as only-in-B)");
                }
                if (result.AlignLowConfidence)
                    summary.Append("; auto alignment is low-confidence; check pageMap in the report");
            }
            // Failed auto alignment is reported whether or not a map exists.
            if (result.AlignFailed)
                summary.Append("; auto alignment failed, fell back to same-index comparison");
            if (result.Truncated)
                summary.Append("; list truncated (over the difference cap; the report lists the first "
                               + result.Items.Count + ")");
            if (result.SpecDropped != null && result.SpecDropped.Count > 0)
                summary.Append("; page range(s) ").Append(FormatSegments(result.SpecDropped))
                       .Append(" exceed the page count and were not compared (recorded in the report's pagesDropped)");

            // Pages that failed to scan make the job fail even though the report was written.
            if (result.FailedPages != null && result.FailedPages.Count > 0)
                return Fail(job, "The report was written, but " + result.FailedPages.Count
                    + " page(s) failed to scan and were treated as identical (page numbers in the report's"
                    + " scanErrors); " + summary);

            // Reached only when the report was written and no page failed to scan.
            return Ok(job, summary.ToString());
        }

        // Segments as "start-end", or a single number when start and end are the same.
        private static string FormatSegments(List<ValueTuple<int, int>> segs)
        {
            // Example: spans (1,3) and (7,7) become "1-3, 7"; an empty list gives an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (ValueTuple<int, int> s in segs)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(s.Item1 != s.Item2 ? s.Item1 + "-" + s.Item2 : s.Item1.ToString());
            }
            return sb.ToString();
        }

        // The comparison report as JSON; page numbers are 1-based.
        internal static string BuildCompareJson(PdfJob job, MainWindow.CompareReport r)
        {
            // The report is built from plain dictionaries and lists so JsonCodec can serialize it;
            // the optional sections appear only when they have content.
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["tool"] = "TelraNia";
            root["format"] = 1;
            root["op"] = "compare";
            // Only file names are stored, not full paths.
            root["a"] = Path.GetFileName(job.APath);
            root["b"] = Path.GetFileName(job.BPath);
            root["pages"] = CompareReportPages(r);
            root["counts"] = CompareReportCounts(r);
            root["diff"] = r.DiffCount;
            root["truncated"] = r.Truncated;
            // The pageMap section is written only when a mapping was used, and the offset only in
            // offset mode.
            if (r.MapB != null)
            {
                Dictionary<string, object> pageMap = new Dictionary<string, object>();
                pageMap["mode"] = job.PageMap == PageMapMode.Offset ? "offset" : "auto";
                if (job.PageMap == PageMapMode.Offset)
                    pageMap["offset"] = job.PageOffset;
                List<object> pairs = new List<object>();
                List<object> unmappedA = new List<object>();
                // MapB is indexed by 0-based A page and holds the 0-based B page, or a negative
                // value when there is none. Example: MapB {0, -1, 1} gives pairs [1,1] and [3,2]
                // and unmappedA [2].
                for (int i = 0; i < r.MapB.Length; i++)
                {
                    int pageB = r.MapB[i];
                    if (pageB < 0)
                        unmappedA.Add(i + 1);
                    else
                        pairs.Add(new List<object> { i + 1, pageB + 1 });
                }
                pageMap["pairs"] = pairs;
                if (unmappedA.Count > 0)
                    pageMap["unmappedA"] = unmappedA;
                // Unmapped B pages are turned into 1-based numbers and the list is left out when
                // empty.
                if (r.UnmappedB != null && r.UnmappedB.Count > 0)
                {
                    List<object> unmappedB = new List<object>();
                    foreach (int pageB in r.UnmappedB)
                        unmappedB.Add(pageB + 1);
                    pageMap["unmappedB"] = unmappedB;
                }
                pageMap["lowConfidence"] = r.AlignLowConfidence;
                root["pageMap"] = pageMap;
            }
            if (r.AlignFailed)
                root["alignFailed"] = true;
            if (r.FailedPages != null && r.FailedPages.Count > 0)
            {
                List<object> scanErrors = new List<object>();
                // Failed page indexes are written as 1-based numbers.
                foreach (int i in r.FailedPages)
                    scanErrors.Add(i + 1);
                root["scanErrors"] = scanErrors;
            }
            if (r.SpecDropped != null && r.SpecDropped.Count > 0)
            {
                List<object> dropped = new List<object>();
                // Dropped spans are copied as they are, without the +1 applied to the other page
                // numbers in this report.
                foreach (ValueTuple<int, int> d in r.SpecDropped)
                    dropped.Add(new List<object> { d.Item1, d.Item2 });
                root["pagesDropped"] = dropped;
            }
            List<object> items = new List<object>();
            foreach (DiffItem it in r.Items)
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["page"] = it.Page + 1;
                // pageB is written only when it names a different page than page; for an item with
                // no B page under a mapping it is written as an explicit null.
                if (it.PageB >= 0 && it.PageB != it.Page)
                    o["pageB"] = it.PageB + 1;
                else if (r.MapB != null && it.PageB < 0)
                    o["pageB"] = null; // only-in-A: B has no counterpart page
                o["kind"] = ComparisonKindName(it.Kind);
                o["content"] = ItemKindName(it.Content);
                // Coordinates come from the item's A-side box and are rounded to three decimals.
                o["x"] = CompareReportRound(it.BoxA.X);
                o["y"] = CompareReportRound(it.BoxA.Y);
                o["w"] = CompareReportRound(it.BoxA.Width);
                o["h"] = CompareReportRound(it.BoxA.Height);
                if (!string.IsNullOrEmpty(it.Label))
                    o["label"] = it.Label;
                if (!string.IsNullOrEmpty(it.Reason))
                    o["reason"] = it.Reason;
                // Text items present on both sides but different carry a text diff.
                if (it.Kind == DiffKind.Differ && it.Content == ContentKind.Text)
                {
                    string ta = it.TextA ?? "";
                    string tb = it.TextB ?? "";
                    // Nothing is added when both texts are empty.
                    if (ta.Length > 0 || tb.Length > 0)
                    {
                        // The snippet is limited by 200; when FormatDiffSnippet returns null, only
                        // a flag is written, and only if IsDiffTooLarge confirms the size.
                        string diff = DiffHelper.FormatDiffSnippet(ta, tb, 200);
                        if (diff != null)
                            o["textDiff"] = diff;
                        else if (DiffHelper.IsDiffTooLarge(ta, tb))
                            o["textDiffTooLong"] = true;
                    }
                }
                items.Add(o);
            }
            root["items"] = items;
            // A trailing newline ends the report file.
            return JsonCodec.SerializeFormatted(root, true) + "\n";
        }

        private static List<object> CompareReportPages(MainWindow.CompareReport r)
        {
            List<object> pages = new List<object>();
            // Page indexes are written as 1-based numbers.
            foreach (int i in r.Pages)
                pages.Add(i + 1);
            return pages;
        }

        private static Dictionary<string, object> CompareReportCounts(MainWindow.CompareReport r)
        {
            return new Dictionary<string, object>
            {
                // [0]=A only, [1]=B only, [2]=identical, [3]=differ
                { "onlyInA", r.Counts[0] },
                { "onlyInB", r.Counts[1] },
                { "identical", r.Counts[2] },
                { "differ", r.Counts[3] }
            };
        }

        internal static string ComparisonKindName(DiffKind k)
        {
            // Any value other than the three named kinds is written as Identical.
            switch (k)
            {
                case DiffKind.OnlyInA: return "OnlyInA";
                case DiffKind.OnlyInB: return "OnlyInB";
                case DiffKind.Differ: return "Differ";
                default: return "Identical";
            }
        }

        internal static string ItemKindName(ContentKind c)
        {
            // Any content kind other than the three named ones is written as Path.
            switch (c)
            {
                case ContentKind.Text: return "Text";
                case ContentKind.Image: return "Image";
                case ContentKind.Region: return "Region";
                default: return "Path";
            }
        }

        private static double CompareReportRound(double v)
        {
            // Midpoints round away from zero instead of to even, so the written values do not
            // follow banker's rounding.
            return Math.Round(v, 3, MidpointRounding.AwayFromZero);
        }

        // Crops/splits pages; the output goes to a free file name next to the requested one, so
        // nothing is overwritten. Encrypted, form-bearing and signed files are skipped.
        private static JobResult RunSplit(PdfJob job)
        {
            if (!File.Exists(job.InPath))
                return Fail(job, "Input file not found: " + job.InPath);

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(job.InPath);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not read the file: " + ex.Message);
            }

            // Security is planned from the source before splitting; any error skips the job so
            // that no unprotected copy is written.
            PdfSecurityPlan securityPlan = PdfSecurityReader.PlanFromSource(bytes, out PdfSecurityReader security, out string securityError);
            if (securityError != null)
                return Fail(job, "Skipped: " + securityError + " -- to avoid producing an unprotected copy,"
                    + " no output was written.");

            // The downgrade warning, when not empty, is added to the end of the success summary.
            string missingNote = Localizer.En(PdfSecurityReader.Aes256DowngradeWarning(security));

            // The plan is built from the bytes, split mode, cut ratio and page spec; the Encrypted
            // and AcroForm error codes get their own skip messages before the generic one.
            SplitResult plan = PdfSplitter.BuildSplitPlan(bytes, job.SplitMode, job.CutRatio, job.Pages, null);
            if (plan.Error == "Encrypted")
                return Fail(job, "Skipped: encrypted (command-line batch never prompts for a password); no output written.");
            if (plan.Error == "AcroForm")
                return Fail(job, "Skipped: the file has form fields (/AcroForm) and cannot be safely cropped;"
                    + " no output written.");
            if (plan.Error != null)
                return Fail(job, "Planning failed (" + plan.Error + ")"
                    + (plan.ErrorDetail == null ? "" : ": " + Localizer.En(plan.ErrorDetail)));
            // A signed source is refused after planning and before any export, so neither the file
            // nor its signature is touched.
            if (plan.Signed)
                return Fail(job, "Skipped: digitally signed (command-line batch never confirms); the original and"
                    + " its signature are untouched, no output written.");

            // The security plan from above goes into the export; a null result or null bytes fail
            // the job with whatever error detail is available.
            ExportResult export = PdfSplitter.ExecuteSplit(bytes, plan, null, securityPlan);
            if (export == null || export.Bytes == null)
                return Fail(job, "Export failed (" + (export == null ? "null" : export.Error) + ")"
                    + (export == null || export.ErrorDetail == null ? ""
                        : ": " + Localizer.En(export.ErrorDetail)));

            // GetAvailableFilePath picks a name next to the requested one; if that path still
            // exists, no free name was found and the job fails instead of overwriting.
            string outPath = PdfSplitter.GetAvailableFilePath(job.OutPath);
            if (File.Exists(outPath))
                return Fail(job, "Too many same-named files in the folder, no usable output name was found;"
                    + " to avoid overwriting, nothing was written for this job.");
            try
            {
                WriteAllBytes(outPath, export.Bytes);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not write to disk (original untouched): " + ex.Message);
            }

            // PageRangeNote adds spans beyond the source page count; the migration and downgrade
            // notes are added only when not empty.
            return Ok(job, "Exported " + outPath + " (" + export.OutputPageCount + " page(s), cropped "
                + export.SplitPageCount + ")" + PageRangeNote(job.Pages, plan.SourcePageCount)
                + (string.IsNullOrEmpty(export.MigrationNote) ? "" : "; " + Localizer.En(export.MigrationNote))
                + (string.IsNullOrEmpty(missingNote) ? "" : "; " + missingNote));
        }

        // Watermarks the matched pages. A successful row also reports pages on which the
        // watermark could not be drawn.
        private static JobResult RunWatermark(PdfJob job)
        {
            if (!File.Exists(job.InPath))
                return Fail(job, "Input file not found: " + job.InPath);

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(job.InPath);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not read the input file: " + ex.Message);
            }

            // An empty WmImagePath skips the check; a given path that does not exist fails before
            // the PDF is inspected.
            if (job.WmImagePath.Length > 0 && !File.Exists(job.WmImagePath))
                return Fail(job, "Image watermark not found: " + job.WmImagePath);
            // Adding content to a signed file would invalidate its signature.
            if (PdfProcessor.HasSignature(bytes))
                return Fail(job, "Skipped: digitally signed (adding content would invalidate the signature); no output written.");

            // Opacity is given as a percentage and scaled, so 35 becomes 0.35; the scope "odd" or
            // "range" selects that mode, and any other value means all pages.
            WatermarkSpec spec = new WatermarkSpec
            {
                Text = job.WmText,
                ImagePath = job.WmImagePath,
                FontPt = job.WmFontPt,
                ImageWidthPt = job.WmImageWidthPt,
                Opacity = job.WmOpacity / 100.0,
                AngleDeg = job.WmAngle,
                SpacingPt = job.WmSpacing,
                OffsetXPt = job.WmOffX,
                OffsetYPt = job.WmOffY,
                Scope = job.WmScope == "odd" ? WatermarkPageScope.OddPages
                      : job.WmScope == "range" ? WatermarkPageScope.CustomRange
                      : WatermarkPageScope.AllPages,
                RangeText = job.WmRange
            };
            // An unparsable color falls back to the default deep red (#C00000).
            spec.Color = PdfJob.TryParseColor(job.WmColor, out Color parsedColor)
                ? parsedColor : Color.FromRgb(0xC0, 0x00, 0x00);

            PdfOverlay.OverlayResult result;
            try
            {
                // Any exception while applying is reported as an open failure, with a hint to save
                // a password-free copy of an encrypted file.
                result = PdfOverlay.ApplyWatermark(bytes, spec, null);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not open this PDF (for encrypted files,"
                    + " save a password-free copy in the app first): " + ex.Message);
            }
            // Zero watermarked pages fail without writing; partly drawn results are reported as
            // success further down.
            if (result.PagesApplied == 0)
                return Fail(job, "Not a single page was watermarked (the page rule matched no page, or the"
                    + " layout/image of every page was unreadable). Batch never writes an unmodified"
                    + " original to the delivery path.");

            // Same backup rule as erase: a failed .bak copy returns before the output is
            // overwritten.
            bool existed = File.Exists(job.OutPath);
            if (existed && job.Backup)
            {
                try
                {
                    File.Copy(job.OutPath, job.OutPath + ".bak", true);
                }
                catch (Exception ex)
                {
                    return Fail(job, string.Format(CultureInfo.InvariantCulture,
                        "Failed to back up the previous output; original not overwritten: {0}", ex.Message));
                }
            }

            try
            {
                WriteAllBytes(job.OutPath, result.Bytes);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not write to disk: " + ex.Message);
            }

            // Example: 10 pages applied and 2 missed give a success row ending with a clause about
            // the 2 pages the watermark could not be drawn on.
            string summary = (existed ? "overwrote an existing output; " : "")
                + "watermarked " + result.PagesApplied + " page(s)";
            if (result.PagesMissed > 0)
                return Ok(job, summary + Localizer.Semi
                    + "on " + result.PagesMissed + " more page(s) the watermark could not be drawn"
                    + " (image unreadable or page size unreadable).");
            return Ok(job, summary);
        }

        // Stamps the matched pages with a text stamp or, when an image is given, an image stamp.
        private static JobResult RunStamp(PdfJob job)
        {
            if (!File.Exists(job.InPath))
                return Fail(job, "Input file not found: " + job.InPath);

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(job.InPath);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not read the input file: " + ex.Message);
            }

            // sp is the image path actually used; it may be replaced by the copy in the stamp
            // library.
            string sp = job.StImagePath;
            if (sp.Length > 0 && !File.Exists(sp))
            {
                // A name that is not found as given is looked up in the stamp library.
                string fallback = Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                    "TelraNia", "stamps", Path.GetFileName(sp));
                // Only the file name of the given path is looked up in the library folder, and the
                // fallback replaces sp only when that file exists; otherwise the check below
                // fails.
                if (File.Exists(fallback))
                    sp = fallback;
            }
            if (sp.Length > 0 && !File.Exists(sp))
                return Fail(job, "Stamp image not found: " + job.StImagePath
                    + " (the name matches neither the job folder nor the stamp library).");
            if (PdfProcessor.HasSignature(bytes))
                return Fail(job, "Skipped: digitally signed (adding content would invalidate the signature); no output written.");

            // An unparsable color falls back to a fixed default main color.
            if (!PdfJob.TryParseColor(job.StColor, out Color stampMain))
                stampMain = Color.FromRgb(0xD0, 0x1F, 0x22);
            // Scale is StWidth divided by 220, clamped to 0.12 to 8.0; for example 440 gives 2.0
            // and 10000 gives 8.0. The fill reuses the main color with a small alpha, and
            // StampImagePath keeps only the file name while the bitmap is loaded separately.
            StampVisual v = new StampVisual
            {
                Scale = Math.Max(0.12, Math.Min(8.0, job.StWidth / 220.0)),
                RotationDeg = job.StAngle,
                TextContent = job.StText,
                FontSize = job.StFontSize,
                FontFamily = job.StFont,
                FontBold = job.StBold,
                MainColor = stampMain,
                FillColor = Color.FromArgb(28, stampMain.R, stampMain.G, stampMain.B),
                LineWidth = 2.0,
                StampForm = "2",
                ShowDate = false,
                ShowSign = false,
                UseImageStamp = sp.Length > 0,
                StampImagePath = sp.Length > 0 ? Path.GetFileName(sp) : ""
            };
            if (sp.Length > 0)
            {
                // The bitmap is loaded from the full path, and a load error fails the job before
                // any page is touched.
                if (!StampImages.TryLoad(sp, out BitmapSource img, out string imgError))
                    return Fail(job, "Stamp image could not be loaded: " + imgError);
                v.StampImage = img;
            }

            // A page selection is resolved against the document's page count up front.
            Func<int, bool> pred = null;
            // An empty page spec leaves pred null, and it is passed to ApplyStamp that way.
            if (job.Pages.Length > 0)
            {
                // TryPageCount returns -1 when the file cannot be opened and 0 for an empty
                // document, so the two cases get different messages.
                int pageCount = TryPageCount(bytes);
                if (pageCount < 0)
                    return Fail(job, "Could not open this PDF (for encrypted files, save a password-free copy"
                        + " in the app first); the page selection cannot be applied.");
                if (pageCount == 0)
                    return Fail(job, "This PDF has no pages.");
                // GetPages resolves the spec against the page count; a null or empty result means
                // no page matched.
                List<int> pages = PageRanges.GetPages(job.Pages, pageCount);
                if (pages == null || pages.Count == 0)
                    return Fail(job, "pages \"" + job.Pages + "\" matched no page within this PDF's " + pageCount
                        + " page(s) (1-based, comma/space separated, ranges like 1-3).");
                HashSet<int> set = new HashSet<int>(pages);
                // The lambda captures the set, so each page test is a hash lookup.
                pred = p => set.Contains(p);
            }

            PdfOverlay.OverlayResult result;
            try
            {
                // InvalidOperationException messages are passed through as they are; any other
                // exception is reported as an open failure.
                result = PdfOverlay.ApplyStamp(bytes, v, job.StAnchor, job.StMargin, pred, null);
            }
            catch (InvalidOperationException ex)
            {
                return Fail(job, ex.Message);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not open this PDF (for encrypted files,"
                    + " save a password-free copy in the app first): " + ex.Message);
            }
            // Zero stamped pages fail without writing, so an unchanged original is never written
            // to the output path.
            if (result.PagesApplied == 0)
                return Fail(job, "Not a single page was stamped (pages matched no page).");

            bool existed = File.Exists(job.OutPath);
            if (existed && job.Backup)
            {
                try
                {
                    File.Copy(job.OutPath, job.OutPath + ".bak", true);
                }
                catch (Exception ex)
                {
                    return Fail(job, string.Format(CultureInfo.InvariantCulture,
                        "Failed to back up the previous output; original not overwritten: {0}", ex.Message));
                }
            }

            try
            {
                WriteAllBytes(job.OutPath, result.Bytes);
            }
            catch (Exception ex)
            {
                return Fail(job, "Could not write to disk: " + ex.Message);
            }

            // The anchor is named in the summary along with the page count.
            string summary = (existed ? "overwrote an existing output; " : "")
                + "stamped " + result.PagesApplied + " page(s) (" + job.StAnchor + ")";
            if (result.PagesMissed > 0)
                return Ok(job, summary + Localizer.Semi
                    + "on " + result.PagesMissed + " more page(s) the stamp could not be drawn"
                    + " (image unreadable or page size unreadable).");
            return Ok(job, summary);
        }

        // Page count of the document, or -1 when it cannot be opened (damaged or encrypted).
        private static int TryPageCount(byte[] bytes)
        {
            // The catch-all turns every open failure into -1; callers treat that differently from
            // a count of 0.
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    PdfSharp.Pdf.IO.PdfReaderOptions readerOptions = null;
                    // Import mode with null reader options reads only the page count, and the
                    // document and stream are disposed before the value is returned.
                    using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(stream,
                        PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import, readerOptions))
                    {
                        return document.PageCount;
                    }
                }
            }
            catch
            {
                return -1;
            }
        }

        // Notes the parts of the page range that lie beyond the document's page count.
        private static string PageRangeNote(string pages, int total)
        {
            // An empty list from ParseSpans adds no note; otherwise the spans are formatted by
            // FormatSegments and the total is named in the note.
            List<ValueTuple<int, int>> drop = PageRanges.ParseSpans(pages, total);
            if (drop.Count == 0)
                return "";
            return "; page range(s) " + FormatSegments(drop) + " exceed the page count (this file has "
                + total + " page(s)) and took no part in cropping (adjust the page range and rerun)";
        }

        private static JobResult Ok(PdfJob job, string message)
        {
            return new JobResult { Job = job, Ok = true, Message = message };
        }

        /// <summary>
        /// Fail rows leave Cancelled false, so DescribeResult prints them as FAIL and not as not
        /// run.
        /// </summary>
        private static JobResult Fail(PdfJob job, string message)
        {
            return new JobResult { Job = job, Ok = false, Message = message };
        }

        private static void WriteAllBytes(string path, byte[] data)
        {
            // Every output file in this class goes through here; AtomicFile receives a callback
            // that writes the data to the path it passes in.
            AtomicFile.WriteAtomic(path, streamPath => File.WriteAllBytes(streamPath, data));
        }

        internal static string LoadErrorText(PdfElementManager manager)
        {
            // A null manager is reported as Unknown, and any load error not listed also gets the
            // default text.
            switch (manager == null ? PdfLoadError.Unknown : manager.LastLoadError)
            {
                case PdfLoadError.Password:
                    return "The file is encrypted; batch does not prompt for passwords"
                         + " (save a password-free copy in the app first)";
                case PdfLoadError.Security:
                    return "Unsupported security handler";
                case PdfLoadError.Format:
                    return "Corrupt file format";
                case PdfLoadError.File:
                    return "The file could not be read";
                default:
                    return "Unknown cause";
            }
        }
    }
}
