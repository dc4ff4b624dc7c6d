/*
 * Defines the redaction audit model and everything produced from it. An AuditRecord is filled by
 * FromRedaction or Failed, serialized by ToJson (one record) or BuildAggregateJson (several), read
 * back by TryParse, flattened to CSV rows by BuildCsvWithOptions, and passed with the same options
 * to AuditReportPdf for the report. WriteAuditFilesWith writes the per-output JSON, CSV and PDF,
 * and BuildVolumeSummaries groups records by folder and calls WriteSummaryFilesWith for each
 * group, listing the other folders in note rows. Both writers build all content before touching
 * disk and delete what they wrote if a later step throws. AuditSettings persists the two options
 * that feed ReportOptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using TelraNia;
using App.Redaction;
using Licensing;
using Rendering;

namespace PdfTools
{
    // ================================================================
    // REDACTION AUDIT RECORD (+ batch summary volume)
    // ----------------------------------------------------------------
    // Every volume redaction writes an <output>.redact.json sidecar (WHAT
    // and WHERE: page rects for manual review), an <output>.redact.csv
    // spreadsheet and an <output>.redact-report.pdf, all built from the same
    // record. The sha256 of input and output ties the record to the files.
    //
    // One JSON schema and one CSV column set, reused by the per-folder
    // _redact-summary.* writers further down.
    // ================================================================

    // Options for the CSV / report output.
    internal sealed class ReportOptions
    {
        /// <summary>
        /// Passed to PathDisplay so the File and Reason cells show shortened or masked paths.
        /// </summary>
        public bool HidePaths;
        /// <summary>
        /// Turns on the trailing note rows in the CSV: other volumes and, with NoSidecar, the
        /// no-sidecar notice.
        /// </summary>
        public bool Summary;
        public bool NoSidecar;
        /// <summary>
        /// BuildVolumeSummaries fills this with every other summary folder in the same batch.
        /// </summary>
        public readonly List<string> OtherVolumes = new List<string>();
    }

    // Result of writing one folder's summary files.
    internal sealed class VolumeSummary
    {
        public bool Ok;
        public string Dir = "";
        public string PdfPath = "";
        public string CsvPath = "";
        /// <summary>
        /// BuildVolumeSummaries sets this to null on success, replacing the empty default.
        /// </summary>
        public string Error = "";
    }

    // One redacted hit, as the audit record sees it. Kept as this side's own
    // type so the sidecar format does not depend on the detectors' types.
    internal sealed class RedactionHit
    {
        /// <summary>
        /// 1-based; builders add 1 to the detectors' 0-based page index.
        /// </summary>
        public int Page;
        public string RuleId = "";
        public string RuleName = "";
        /// <summary>
        /// Rounded to 2 decimals in the JSON and to at most 1 decimal in the CSV.
        /// </summary>
        public readonly List<Rect> Rects = new List<Rect>();
        public string Masked = "";
        public bool FromOcr;
        public bool HighRisk;
        // "applied" is the normal case — a confirmed hit actually drawn
        // into the output PDF; "skipped" = listed for review but not written
        // into the pixels.
        public string Action = "applied";
        public string Reason = "";

        /// <summary>
        /// Builds the dictionary handed to JsonCodec; each rect becomes an [x, y, w, h] array
        /// rounded to 2 places (10.126 becomes 10.13), and null strings become the same defaults
        /// TryParse falls back to.
        /// </summary>
        public object ToJsonObject()
        {
            var rr = new List<object>();
            foreach (Rect r in Rects)
            {
                var one = new List<object>() { Math.Round(r.X, 2), Math.Round(r.Y, 2),
                                               Math.Round(r.Width, 2), Math.Round(r.Height, 2) };
                rr.Add(one);
            }
            return new Dictionary<string, object> {
                { "page", Page }, { "rule_id", RuleId }, { "rule_name", RuleName },
                { "masked", Masked ?? "" }, { "from_ocr", FromOcr },
                { "high_risk", HighRisk }, { "action", Action ?? "applied" },
                { "reason", Reason ?? "" }, { "rects", rr }
            };
        }

        /// <summary>
        /// Rects are space-separated; "0.#" drops a trailing zero, so Rect(10, 20.26, 100, 12.5)
        /// reads "(10, 20.3, 100, 12.5)". No rects gives "".
        /// </summary>
        public string FormatRects()
        {
            var sb = new StringBuilder();
            foreach (Rect r in Rects)
            {
                if (sb.Length > 0) { sb.Append(' '); }
                sb.AppendFormat(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#}, {3:0.#})",
                                r.X, r.Y, r.Width, r.Height);
            }
            return sb.ToString();
        }
    }

    // One output volume's redaction, as the sidecar sees it. Schema version 1.
    internal sealed class AuditRecord
    {
        /// <summary>
        /// Written as "version" in both the single and the aggregate JSON; TryParse does not read
        /// it back.
        /// </summary>
        public const int Version = 1;
        public string Tool = "TelraNia";
        public string SoftwareVersion = "";
        /// <summary>
        /// Formatted "yyyy-MM-dd HH:mm:ss" with the invariant culture by every builder here.
        /// </summary>
        public string CreatedAt = "";   // local time
        public string Status = "ok";    // "ok" | "partial" | "failed" | "skipped"
        public string Reason = "";

        public string SourcePath = "";
        public long SourceSize;
        public string SourceSha256 = "";
        public string OutputPath = "";
        public long OutputSize;
        public string OutputSha256 = "";
        public string BackupPath = "";     // "" when there is no backup
        /// <summary>
        /// When set, overrides the output or source folder as the grouping key in
        /// BuildVolumeSummaries.
        /// </summary>
        public string SummaryDir = "";
        public readonly List<RedactionHit> Hits = new List<RedactionHit>();
        public readonly List<string> Notes = new List<string>();
        public int PageCount;

        /// <summary>
        /// Counts only hits whose Action is exactly "applied", recomputed on each access; "skipped"
        /// or "failed" hits are listed but not counted.
        /// </summary>
        public int AppliedCount
        {
            get { int n = 0; foreach (RedactionHit h in Hits) { if (h.Action == "applied") { n++; } } return n; }
        }
        // A failed output was never written, so it has no valid output_sha256.
        public bool Ok { get { return Status == "ok" || Status == "partial"; } }
        /// <summary>
        /// Any status other than ok, partial or skipped, including null or an unknown value, is
        /// shown as "Failed".
        /// </summary>
        public string StatusText
        {
            get { return Status == "ok" ? "OK" : Status == "partial" ? "Partial" : (Status == "skipped" ? "Skipped" : "Failed"); }
        }

        // ----- build from the redaction results -----
        public static AuditRecord FromRedaction(string addedPath, byte[] beforeBackfill, string outputPath, byte[] outputBytes, int pageCount, IList<MatchResult> productHits, string backupPath)
        {
            // The source hash covers beforeBackfill and the output hash outputBytes, tying the
            // record to those exact bytes; a null array gives size 0.
            var rec = new AuditRecord();
            rec.SoftwareVersion = "1.0.4";
            rec.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            rec.Status = "ok";
            rec.SourcePath = addedPath ?? "";
            rec.SourceSize = beforeBackfill == null ? 0 : beforeBackfill.Length;
            rec.SourceSha256 = RedactionRecord.ComputeSha256(beforeBackfill);
            rec.OutputPath = outputPath ?? "";
            rec.OutputSize = outputBytes == null ? 0 : outputBytes.Length;
            rec.OutputSha256 = RedactionRecord.ComputeSha256(outputBytes);
            rec.BackupPath = backupPath ?? "";
            rec.PageCount = pageCount;
            if (productHits != null)
            {
                foreach (MatchResult e in productHits)
                {
                    // Null matches are skipped. An empty RuleName falls back to RuleLabel, and an
                    // empty Masked is derived from e.Text via MaskText, so the record stores only
                    // the masked form, never e.Text itself.
                    if (e == null) { continue; }
                    var hh = new RedactionHit { Page = e.Page + 1, RuleId = e.RuleId ?? "",
                                           RuleName = string.IsNullOrEmpty(e.RuleName) ? RuleLabel(e.RuleId) : e.RuleName,
                                           Masked = string.IsNullOrEmpty(e.Masked) ? SensitiveRule.MaskText(e.Text) : e.Masked,
                                           FromOcr = e.FromOcr, HighRisk = e.HighRisk, Action = "applied" };
                    // Rect is a struct, so AddRange copies the values into the hit's own list.
                    hh.Rects.AddRange(e.Rects);
                    rec.Hits.Add(hh);
                }
            }
            return rec;
        }

        // Failure record for a volume that never got as far as an output. Still
        // gets a record, so a missing output is never silent.
        public static AuditRecord Failed(string addedPath, string status, string reason)
        {
            // No output is set, so sizes stay 0 and hashes stay ""; a null status becomes
            // "failed", which Ok treats as not successful.
            var rec = new AuditRecord();
            rec.SoftwareVersion = "1.0.4";
            rec.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            rec.Status = status ?? "failed";
            rec.Reason = reason ?? "";
            rec.SourcePath = addedPath ?? "";
            return rec;
        }

        /// <summary>
        /// Known rule ids map to display names; any other id is returned unchanged and null becomes
        /// "".
        /// </summary>
        public static string RuleLabel(string rid)
        {
            switch (rid)
            {
                case "idcard": return "ID number";
                case "mobile": return "Mobile number";
                case "email":  return "Email";
                case "amount": return "Amount";
                case "date":   return "Date";
            }
            return rid ?? "";
        }

        // ----- serialize -----
        public string ToJson()
        {
            // Hits are serialized in list order.
            var files = new List<object>();
            foreach (RedactionHit h in Hits) { files.Add(h.ToJsonObject()); }
            var notes = new List<object>();
            // Null or empty notes are dropped.
            foreach (string n in Notes) { if (!string.IsNullOrEmpty(n)) { notes.Add(n); } }
            // Sizes are cast to double so they go out as plain JSON numbers; TryParse casts them
            // back to long.
            var o = new Dictionary<string, object> {
                { "version", Version }, { "tool", Tool ?? "TelraNia" }, { "app_version", SoftwareVersion ?? "" },
                { "created_at", CreatedAt ?? "" }, { "status", Status ?? "ok" }, { "reason", Reason ?? "" },
                { "source", new Dictionary<string, object> {
                    { "path", SourcePath ?? "" }, { "size", (double)SourceSize }, { "sha256", SourceSha256 ?? "" } } },
                { "output", new Dictionary<string, object> {
                    { "path", OutputPath ?? "" }, { "size", (double)OutputSize }, { "sha256", OutputSha256 ?? "" } } },
                { "backup", BackupPath ?? "" }, { "page_count", PageCount },
                { "applied_count", AppliedCount },
                { "hits", files }
            };
            // The notes key is written only when at least one note survives; TryParse treats a
            // missing notes key as no notes.
            if (notes.Count > 0) { o["notes"] = notes; }
            // A trailing newline ends the file.
            return JsonCodec.SerializeFormatted(o, true) + "\n";
        }

        // Reads one <output>.redact.json back into a record.
        public static bool TryParse(string json, out AuditRecord record, out string err)
        {
            // Any structure or type error thrown while reading is caught, its message goes to err
            // and record stays null; version and tool are not read back.
            record = null; err = null;
            try
            {
                var o = JsonCodec.AsObject(JsonCodec.Parse(json), "audit record");
                var rec = new AuditRecord();
                // Each fallback value passed here matches what ToJson writes when the field is
                // null, so a round trip keeps the same defaults.
                rec.SoftwareVersion = JsonCodec.AsText(JsonCodec.GetValue(o, "app_version"), "app_version", "");
                rec.CreatedAt = JsonCodec.AsText(JsonCodec.GetValue(o, "created_at"), "created_at", "");
                rec.Status = JsonCodec.AsText(JsonCodec.GetValue(o, "status"), "status", "ok");
                rec.Reason = JsonCodec.AsText(JsonCodec.GetValue(o, "reason"), "reason", "");
                rec.BackupPath = JsonCodec.AsText(JsonCodec.GetValue(o, "backup"), "backup", "");
                rec.PageCount = JsonCodec.AsInt(JsonCodec.GetValue(o, "page_count"), "page_count", 0);
                var src = JsonCodec.AsObject(JsonCodec.GetValue(o, "source"), "source");
                var outp = JsonCodec.AsObject(JsonCodec.GetValue(o, "output"), "output");
                rec.SourcePath = JsonCodec.AsText(JsonCodec.GetValue(src, "path"), "source.path", "");
                rec.SourceSize = (long)JsonCodec.AsNumber(JsonCodec.GetValue(src, "size"), "source.size", 0.0);
                rec.SourceSha256 = JsonCodec.AsText(JsonCodec.GetValue(src, "sha256"), "source.sha256", "");
                rec.OutputPath = JsonCodec.AsText(JsonCodec.GetValue(outp, "path"), "output.path", "");
                rec.OutputSize = (long)JsonCodec.AsNumber(JsonCodec.GetValue(outp, "size"), "output.size", 0.0);
                rec.OutputSha256 = JsonCodec.AsText(JsonCodec.GetValue(outp, "sha256"), "output.sha256", "");
                foreach (object oo in JsonCodec.AsArray(JsonCodec.GetValue(o, "hits"), "hits"))
                {
                    var ent = JsonCodec.AsObject(oo, "entry in hits");
                    var r = new RedactionHit {
                        Page = JsonCodec.AsInt(JsonCodec.GetValue(ent, "page"), "hits.page", 0),
                        RuleId = JsonCodec.AsText(JsonCodec.GetValue(ent, "rule_id"), "hits.rule_id", ""),
                        RuleName = JsonCodec.AsText(JsonCodec.GetValue(ent, "rule_name"), "hits.rule_name", ""),
                        Masked = JsonCodec.AsText(JsonCodec.GetValue(ent, "masked"), "hits.masked", ""),
                        FromOcr = JsonCodec.AsBool(JsonCodec.GetValue(ent, "from_ocr"), "hits.from_ocr", false),
                        HighRisk = JsonCodec.AsBool(JsonCodec.GetValue(ent, "high_risk"), "hits.high_risk", false),
                        Action = JsonCodec.AsText(JsonCodec.GetValue(ent, "action"), "hits.action", "applied"),
                        Reason = JsonCodec.AsText(JsonCodec.GetValue(ent, "reason"), "hits.reason", "")
                    };
                    foreach (object rrr in JsonCodec.AsArray(JsonCodec.GetValue(ent, "rects"), "hits.rects"))
                    {
                        var one = JsonCodec.AsArray(rrr, "entry in hits.rects");
                        // Fewer than four numbers is rejected; any numbers beyond the fourth are
                        // ignored.
                        if (one.Count < 4) { throw new JsonCodec.FormatErr("A hit rectangle must contain four numbers."); }
                        r.Rects.Add(new Rect(JsonCodec.AsNumber(one[0], "rect.x", 0.0), JsonCodec.AsNumber(one[1], "rect.y", 0.0),
                                             JsonCodec.AsNumber(one[2], "rect.w", 0.0), JsonCodec.AsNumber(one[3], "rect.h", 0.0)));
                    }
                    rec.Hits.Add(r);
                }
                // Notes are optional because ToJson omits the key when empty; non-string or empty
                // entries are skipped.
                object nn = JsonCodec.GetValue(o, "notes");
                if (nn != null)
                {
                    foreach (object n in JsonCodec.AsArray(nn, "notes"))
                    {
                        string s = n as string;
                        if (!string.IsNullOrEmpty(s)) { rec.Notes.Add(s); }
                    }
                }
                record = rec;
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // ----- CSV -----
        private static readonly string[] CsvHeader = {
            "File", "Status", "Page", "Rule", "Masked fragment",
            "Rect(x,y,w,h)", "Action", "Reason", "Input SHA-256",
            "Output SHA-256", "Software", "Generated"
        };

        /// <summary>
        /// Quotes only when the cell contains a comma, quote, CR or LF, doubling embedded quotes:
        /// a"b,c becomes "a""b,c". s must be non-null; every caller passes a value coalesced to "".
        /// </summary>
        private static string CsvQuote(string s)
        {
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0 && s.IndexOf('\r') < 0 && s.IndexOf('\n') < 0) { return s; }
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // With HidePaths set, the File and Reason cells show shortened /
        // masked paths instead of the full ones.
        public static string BuildCsv(IList<AuditRecord> records) { return BuildCsvWithOptions(records, null); }
        /// <summary>
        /// Emits one row per hit, or one row with the hit columns blank for a record with no hits,
        /// so every non-null record appears; all lines end with CRLF.
        /// </summary>
        public static string BuildCsvWithOptions(IList<AuditRecord> records, ReportOptions ctx)
        {
            bool hide = ctx != null && ctx.HidePaths;
            var sb = new StringBuilder();
            // The header is joined without CsvQuote since no header text contains a comma or
            // quote.
            sb.Append(string.Join(",", CsvHeader)).Append("\r\n");
            if (records != null)
            {
                foreach (AuditRecord rec in records)
                {
                    if (rec == null) { continue; }
                    if (rec.Hits.Count == 0)
                    {
                        sb.Append(FormatRow(rec, null, hide)).Append("\r\n");
                    }
                    else
                    {
                        foreach (RedactionHit h in rec.Hits) { sb.Append(FormatRow(rec, h, hide)).Append("\r\n"); }
                    }
                }
            }
            if (ctx != null && ctx.Summary)
            {
                foreach (string p in ctx.OtherVolumes)
                {
                    // NoteRow already ends its row with CRLF, so no separator is appended here.
                    sb.Append(NoteRow("Other volumes: " + PathDisplay.ShortenPath(p, hide)));
                }
                if (ctx.NoSidecar) { sb.Append(NoteRow("No sidecar written this time (per batch option: only PDF / CSV stay in the output folder)")); }
            }
            return sb.ToString();
        }

        // Row with only the File cell filled.
        private static string NoteRow(string file)
        {
            // Sized to the header so a note row has the same column count as data rows.
            var f = new string[CsvHeader.Length];
            for (int i = 0; i < f.Length; i++) { f[i] = ""; }
            f[0] = file ?? "";
            var sb = new StringBuilder();
            for (int i = 0; i < f.Length; i++) { if (i > 0) { sb.Append(','); } sb.Append(CsvQuote(f[i])); }
            return sb.Append("\r\n").ToString();
        }

        private static string FormatRow(AuditRecord rec, RedactionHit h, bool hidePaths)
        {
            // Without a hit only the record reason is used; with both set they join hit first,
            // e.g. "hits=3 | ocr_pages_failed".
            string reasonText = h == null ? rec.Reason :
                                string.IsNullOrEmpty(rec.Reason) ? h.Reason :
                                string.IsNullOrEmpty(h.Reason) ? rec.Reason : (h.Reason + " | " + rec.Reason);
            // Cell order must match CsvHeader.
            var f = new string[] {
                PathDisplay.ShortenPath(rec.SourcePath, hidePaths),
                rec.StatusText,
                h == null ? "" : h.Page.ToString(CultureInfo.InvariantCulture),
                h == null ? "" : h.RuleName,
                h == null ? "" : h.Masked,
                h == null ? "" : h.FormatRects(),
                h == null ? "" : ActionLabel(h.Action),
                PathDisplay.MaskUserPaths(reasonText ?? "", hidePaths),
                rec.SourceSha256, rec.OutputSha256, rec.SoftwareVersion, rec.CreatedAt
            };
            var sb = new StringBuilder();
            for (int i = 0; i < f.Length; i++) { if (i > 0) { sb.Append(','); } sb.Append(CsvQuote(f[i] ?? "")); }
            return sb.ToString();
        }

        /// <summary>
        /// Anything not "skipped" or "failed", including "applied", null or an unknown value, is
        /// labelled "Redacted".
        /// </summary>
        public static string ActionLabel(string action)
        {
            if (action == "skipped") { return "Skipped"; }
            if (action == "failed") { return "Failed"; }
            return "Redacted";
        }

        // ----- per-file: sidecar + CSV + report -----
        public static string[] ArtifactPaths(string outputPath)
        {
            // Index order is relied on by callers: 0 is the JSON, 1 the CSV, 2 the PDF report.
            return new[] { outputPath + ".redact.json", outputPath + ".redact.csv", outputPath + ".redact-report.pdf" };
        }

        // "" / null = a new default path under the local application data folder.
        public static string DefaultAuditPath(string outputPath)
        {
            // A non-empty path is only made absolute; otherwise the folder is created and a fresh
            // "untitled-<timestamp>.pdf" path returned, to which ArtifactPaths then appends its
            // suffixes.
            if (!string.IsNullOrEmpty(outputPath)) { return Path.GetFullPath(outputPath); }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "TelraNia", "redact-audit");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "untitled-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".pdf");
        }

        // Writes the per-output sidecar/CSV/report beside outputPath. On
        // failure, whatever was already written in this call is removed again.
        public static bool WriteAuditFiles(IList<AuditRecord> records, string outputPath, out string[] files, out string err)
        {
            return WriteAuditFilesWith(records, outputPath, null, true, out files, out err);
        }

        public static bool WriteAuditFilesWith(IList<AuditRecord> records, string outputPath, ReportOptions ctx, bool writeSidecar,
                             out string[] files, out string err)
        {
            // Assigned before the try so the caller gets the intended paths even when writing
            // fails.
            files = ArtifactPaths(outputPath);
            err = null;
            var written = new List<string>();
            try
            {
                // Exactly one record gets its full record JSON; null, zero or several records get
                // the aggregate form.
                string json = records != null && records.Count == 1 ? records[0].ToJson() : BuildAggregateJson(records);
                string csv = BuildCsvWithOptions(records, ctx);
                // JSON, CSV and PDF are all built before the first write, so a build error leaves
                // nothing on disk; a PDF under 100 bytes is treated as a failure.
                byte[] pdf = AuditReportPdf.CreatePdf(records,
                                        records != null && records.Count == 1 ? "Redaction Audit Report" : "Batch Redaction Summary",
                                        ctx);
                if (pdf == null || pdf.Length < 100) { throw new IOException("Redaction audit report PDF came back empty."); }
                // writeSidecar only controls the JSON sidecar; CSV and report are always written.
                if (writeSidecar)
                {
                    AtomicFile.WriteAtomic(files[0], delegate(string p) { File.WriteAllText(p, json, new UTF8Encoding(false)); });
                    written.Add(files[0]);
                }
                // The CSV carries a UTF-8 byte-order mark so spreadsheet programs detect the
                // encoding; the JSON does not.
                AtomicFile.WriteAtomic(files[1], delegate(string p) { File.WriteAllText(p, csv, new UTF8Encoding(true)); });
                written.Add(files[1]);
                AtomicFile.WriteAtomic(files[2], delegate(string p) { File.WriteAllBytes(p, pdf); });
                written.Add(files[2]);
                return true;
            }
            catch (Exception ex)
            {
                // A half-report is worse than none — undo whatever did land.
                err = ex.Message;
                // Only files recorded in written are removed, and delete errors are swallowed so
                // err keeps the original failure.
                foreach (string f in written) { try { if (File.Exists(f)) { File.Delete(f); } } catch { } }
                return false;
            }
        }

        // Aggregated sidecar for several volumes: one object plus a `files`
        // array, since there is no single source/output pair.
        private static string BuildAggregateJson(IList<AuditRecord> records)
        {
            // Aggregate entries carry paths, status, reason, hashes, applied count and notes, but
            // no per-hit details.
            var files = new List<object>();
            if (records != null)
            {
                foreach (AuditRecord rec in records)
                {
                    if (rec == null) { continue; }
                    var inner = new Dictionary<string, object> {
                        { "source", rec.SourcePath ?? "" }, { "status", rec.Status ?? "ok" },
                        { "reason", rec.Reason ?? "" }, { "output", rec.OutputPath ?? "" },
                        { "source_sha256", rec.SourceSha256 ?? "" }, { "output_sha256", rec.OutputSha256 ?? "" },
                        { "applied_count", rec.AppliedCount }
                    };
                    if (rec.Notes.Count > 0)
                    {
                        var nn = new List<object>();
                        foreach (string n in rec.Notes) { if (!string.IsNullOrEmpty(n)) { nn.Add(n); } }
                        if (nn.Count > 0) { inner["notes"] = nn; }
                    }
                    files.Add(inner);
                }
            }
            // Any status not ok, partial or skipped counts as failed, so total equals the non-null
            // records; statuses ok, partial, "failed", null give 1, 1, 2 failed, total 4.
            int ok = 0, partial = 0, failed = 0, skipped = 0;
            foreach (AuditRecord rec in records) { if (rec != null) { if (rec.Status == "ok") { ok++; } else if (rec.Status == "partial") { partial++; } else if (rec.Status == "skipped") { skipped++; } else { failed++; } } }
            var o = new Dictionary<string, object> {
                { "version", Version }, { "tool", "TelraNia" }, { "app_version", "1.0.4" },
                { "created_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                { "counts", new Dictionary<string, object> {
                    { "ok", ok }, { "partial", partial }, { "failed", failed }, { "skipped", skipped }, { "total", ok + partial + failed + skipped } } },
                { "files", files }
            };
            return JsonCodec.SerializeFormatted(o, true) + "\n";
        }

        // Remove one output's three audit files. Best-effort.
        public static void DeleteArtifacts(string outputPath)
        {
            // Errors on any one file are ignored and the loop moves on.
            foreach (string f in ArtifactPaths(outputPath))
            {
                try { if (File.Exists(f)) { File.Delete(f); } } catch { }
            }
        }

        // ----- per-folder summary -----
        // Writes _redact-summary.csv and _redact-summary.pdf into baseFolder.
        public static bool WriteSummaryFiles(IList<AuditRecord> records, string baseFolder, out string pdfPath, out string csvPath, out string err)
        {
            return WriteSummaryFilesWith(records, baseFolder, null, out pdfPath, out csvPath, out err);
        }

        public static bool WriteSummaryFilesWith(IList<AuditRecord> records, string baseFolder, ReportOptions ctx, out string pdfPath, out string csvPath, out string err)
        {
            // Fixed file names in baseFolder, assigned before the try so they are returned even on
            // failure.
            pdfPath = Path.Combine(baseFolder, "_redact-summary.pdf");
            csvPath = Path.Combine(baseFolder, "_redact-summary.csv");
            err = null;
            var written = new List<string>();
            try
            {
                string csv = BuildCsvWithOptions(records, ctx);
                byte[] pdf = AuditReportPdf.CreatePdf(records, "Batch Redaction Summary", ctx);
                if (pdf == null || pdf.Length < 100) { throw new IOException("Summary volume PDF came back empty."); }
                // CSV is written before the PDF; on any error both are rolled back as in
                // WriteAuditFilesWith.
                AtomicFile.WriteAtomic(csvPath, delegate(string p) { File.WriteAllText(p, csv, new UTF8Encoding(true)); });
                written.Add(csvPath);
                AtomicFile.WriteAtomic(pdfPath, delegate(string p) { File.WriteAllBytes(p, pdf); });
                written.Add(pdfPath);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                foreach (string f in written) { try { if (File.Exists(f)) { File.Delete(f); } } catch { } }
                return false;
            }
        }

        // Groups records by their output folder (SummaryDir when set, else the
        // output's folder, else the source's folder) and writes the per-folder
        // summary into each. Returns one entry per folder handled, plus an
        // overall ok/err.
        public static bool BuildVolumeSummaries(IList<AuditRecord> records, ReportOptions ctx, out List<VolumeSummary> folders, out string err)
        {
            folders = new List<VolumeSummary>();
            err = null;
            // A null or empty list is an error with no folders returned.
            if (records == null || records.Count == 0) { err = "No files to summarize"; return false; }
            // Case-insensitive and sorted, so folder paths differing only in case share one group
            // and folders are processed in a stable order.
            var groups = new SortedDictionary<string, List<AuditRecord>>(StringComparer.OrdinalIgnoreCase);
            foreach (AuditRecord rec in records)
            {
                if (rec == null) { continue; }
                // Folder choice: SummaryDir if set, else the output's folder, else the source's
                // folder.
                string dir = !string.IsNullOrEmpty(rec.SummaryDir) ? rec.SummaryDir : (!string.IsNullOrEmpty(rec.OutputPath) ? Dir(rec.OutputPath) : Dir(rec.SourcePath));
                if (dir.Length == 0) { dir = ""; }
                List<AuditRecord> g;
                if (!groups.TryGetValue(dir, out g)) { g = new List<AuditRecord>(); groups[dir] = g; }
                g.Add(rec);
            }
            var keys = new List<string>(groups.Keys);
            var errs = new List<string>();
            foreach (string dir in keys)
            {
                // Each folder gets its own options with Summary forced on and OtherVolumes holding
                // every other folder; with folders A, B, C, the CSV for A lists B and C.
                var ctx2 = new ReportOptions { HidePaths = ctx != null && ctx.HidePaths, Summary = true, NoSidecar = ctx != null && ctx.NoSidecar };
                foreach (string other in keys) { bool same = string.Equals(other, dir, StringComparison.OrdinalIgnoreCase); if (!same) { ctx2.OtherVolumes.Add(other); } }
                var one = new VolumeSummary { Dir = dir };
                string pdfPath = "", csvPath = "", e2 = null;
                bool ok;
                // Records with no resolvable folder land in the "" group, which is reported as a
                // failure instead of being written.
                if (dir.Length > 0) { ok = WriteSummaryFilesWith(groups[dir], dir, ctx2, out pdfPath, out csvPath, out e2); }
                else { ok = false; e2 = "No writable output folder"; }
                one.PdfPath = dir.Length > 0 ? Path.Combine(dir, "_redact-summary.pdf") : "";
                one.CsvPath = dir.Length > 0 ? Path.Combine(dir, "_redact-summary.csv") : "";
                one.Ok = ok;
                one.Error = ok ? null : (dir.Length > 0 ? e2 : "No writable output folder");
                if (!ok) { errs.Add((dir.Length > 0 ? PathDisplay.ShortenPath(dir, ctx != null && ctx.HidePaths) : "(no folder)") + ": " + one.Error); }
                folders.Add(one);
            }
            // All folders are attempted even after one fails; the messages are joined with "; "
            // and the result is false.
            if (errs.Count > 0) { err = string.Join("; ", errs); return false; }
            return true;
        }

        /// <summary>
        /// Returns the directory of the absolute path; if GetFullPath throws, the raw path's
        /// directory is used instead, and a null or empty path gives "".
        /// </summary>
        private static string Dir(string path)
        {
            if (string.IsNullOrEmpty(path)) { return ""; }
            try { string full = Path.GetFullPath(path); return Path.GetDirectoryName(full) ?? ""; }
            catch { string full = path; var d = Path.GetDirectoryName(full); return d ?? ""; }
        }
    }

    internal static class RuleLabelHelper
    {
        public static string ToRuleLabel(string rid)
        {
            return AuditRecord.RuleLabel(rid);
        }
    }
}

namespace PdfTools
{
    // Persist the two audit-trail options so they do not have to be
    // re-ticked every time; stored in the shared AppSettings file.
    internal static class AuditSettings
    {
        /// <summary>
        /// Reloads the settings on every read; a missing key reads as false.
        /// </summary>
        public static bool HidePaths
        {
            get { return AppSettings.GetBool(AppSettings.Load(), "redact_hide_paths", false); }
        }

        public static bool NoSidecar
        {
            get { return AppSettings.GetBool(AppSettings.Load(), "redact_no_sidecar", false); }
        }

        /// <summary>
        /// Both options are stored as "1" or "0" under their keys in one Mutate call.
        /// </summary>
        public static void SaveSettings(bool hidePaths, bool noSidecar)
        {
            string err;
            AppSettings.Mutate(delegate(Dictionary<string, string> m)
            {
                // A null map leaves the settings unchanged.
                if (m == null) { return; }
                m["redact_hide_paths"] = hidePaths ? "1" : "0";
                m["redact_no_sidecar"] = noSidecar ? "1" : "0";
            }, out err);
        }
    }
}
