/*
 * Builds the audit record for a keyword redaction run and writes it as a JSON sidecar.
 * BuildKeywordAudit fills the shared AuditRecord fields from the input and output bytes (sizes and
 * SHA-256), turns per-page hit counts into one hit entry per page, and adds notes with the salted
 * keyword hash, the counters and the OCR outcome. Any failed OCR page downgrades the status to
 * partial. WriteKeywordAudit then serializes the record with ToJson and writes it to the
 * ".redact.json" path derived from the given output path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PdfTools;
using Rendering;

namespace App.Redaction
{
    // Audit record for a keyword redaction, in the shared AuditRecord shape.
    internal static class KeywordRedaction
    {
        public const string RuleId = "keyword";

        // hits: page index (0-based) -> number of hits on that page; pages
        // are written 1-based into the record. The keyword itself is never
        // stored, only its salted hash and length.
        public static AuditRecord BuildKeywordAudit(byte[] input, byte[] outputBytes, string addedPath, int pageCount,
                                 IList<KeyValuePair<int, int>> hits, IList<int> ocrPages, IList<int> ocrFailed,
                                 int removed, int rewritten, int skipped, string word)
        {
            AuditRecord rec = new AuditRecord();
            rec.SoftwareVersion = "1.0.4";
            rec.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            rec.Status = "ok";
            rec.SourcePath = addedPath ?? "";
            rec.SourceSize = input == null ? 0 : input.Length;
            rec.SourceSha256 = RedactionRecord.ComputeSha256(input);
            rec.OutputPath = addedPath ?? "";
            rec.OutputSize = outputBytes == null ? 0 : outputBytes.Length;
            rec.OutputSha256 = RedactionRecord.ComputeSha256(outputBytes);
            rec.PageCount = pageCount;
            // total sums the hit counts and touched counts the pages that have any; e.g. hits
            // {(0,3),(2,0),(4,2)} gives total 5, touched 2, and hit entries for pages 1 and 5.
            int total = 0, touched = 0;
            if (hits != null)
            {
                foreach (KeyValuePair<int, int> kv in hits)
                {
                    // Zero or negative counts are dropped, so such a page neither gets a hit row
                    // nor counts as touched.
                    if (kv.Value <= 0) { continue; }
                    total += kv.Value; touched++;
                    rec.Hits.Add(new RedactionHit { Page = kv.Key + 1, RuleId = RuleId,
                        RuleName = RuleId, Masked = "", Action = "applied",
                        Reason = "hits=" + kv.Value.ToString(CultureInfo.InvariantCulture) });
                }
            }
            rec.Notes.Add("mode=keyword-batch");
            string salt;
            // The salt comes back through the out parameter and is stored beside the hash, so a
            // candidate keyword can later be hashed with the same salt and compared; a null word
            // is hashed as empty bytes.
            rec.Notes.Add("keyword_sha256=" + RedactionRecord.ComputeSaltedHash(Encoding.UTF8.GetBytes(word ?? ""), out salt));
            rec.Notes.Add("keyword_salt=" + salt);
            // Length is the string's char count, not its UTF-8 byte count.
            rec.Notes.Add("keyword_length=" + (word == null ? 0 : word.Length).ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("hits_total=" + total.ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("pages_touched=" + touched.ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("removed=" + removed.ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("rewritten=" + rewritten.ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("skipped=" + skipped.ToString(CultureInfo.InvariantCulture));
            rec.Notes.Add("ocr_pages=" + (ocrPages == null ? 0 : ocrPages.Count).ToString(CultureInfo.InvariantCulture));
            // Failed page indexes are 0-based and written 1-based, e.g. [0,3] becomes
            // "ocr_failed=1,4"; a partial status still counts as Ok on AuditRecord.
            if (ocrFailed != null && ocrFailed.Count > 0)
            {
                StringBuilder failed = new StringBuilder("ocr_failed=");
                for (int i = 0; i < ocrFailed.Count; i++)
                {
                    if (i > 0) { failed.Append(','); }
                    failed.Append((ocrFailed[i] + 1).ToString(CultureInfo.InvariantCulture));
                }
                rec.Notes.Add(failed.ToString());
                rec.Status = "partial";
                rec.Reason = "ocr_pages_failed";
            }
            return rec;
        }

        // Writes the JSON sidecar for the given output path (or a default
        // path when none is given).
        public static bool WriteKeywordAudit(string outputPath, AuditRecord record, out string file, out string err)
        {
            file = null; err = null;
            // A null record is reported through err rather than thrown, and file stays null.
            if (record == null) { err = "audit is null"; return false; }
            try
            {
                // DefaultAuditPath gives the full form of outputPath, or a new timestamped path
                // under local app data when it is empty; index 0 of ArtifactPaths is that path
                // plus ".redact.json".
                string target = AuditRecord.DefaultAuditPath(outputPath);
                file = AuditRecord.ArtifactPaths(target)[0];
                string json = record.ToJson();
                // JSON is written as UTF-8 without a byte-order mark.
                AtomicFile.WriteAtomic(file, delegate(string p) { File.WriteAllText(p, json, new UTF8Encoding(false)); });
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }
    }
}
