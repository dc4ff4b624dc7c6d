/*
 * Opens redacted PDF bytes with PDFsharp in modify mode and removes the requested document
 * information, XMP, attachments and bookmarks. It then re-scans the remaining information strings
 * and bookmark titles with the redaction rules. CleanExport fills an EraseOutcome with counts,
 * residual hits or an error, and returns new bytes only when something was removed. A null return
 * means the caller keeps its original bytes, whether nothing changed or the export failed.
 * RecordCleanExport turns the outcome into audit notes and can lower the audit status to partial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using App.Redaction;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfTools;

namespace Rendering
{
    /// <summary>
    /// 脱敏之后的「干净导出」：按选项去掉文档信息与 XMP、附件（嵌入文件与文件附件批注）、书签，
    /// 再用脱敏规则查一遍留下来的文档信息与书签标题；结果记进审计记录。
    /// </summary>
    internal static class EraseRunner
    {
        /// <summary>
        /// Filled during one CleanExport call: which options were requested, how much each one
        /// removed, and what the rules still find.
        /// </summary>
        internal sealed class EraseOutcome
        {
            public bool StripRequested, DropRequested, OutlineRequested;
            /// <summary>去掉的文档信息条目数（含 XMP 流）。</summary>
            public int MetadataRemoved;
            public int AttachmentsRemoved;
            /// <summary>去掉的书签条数（全部层级）。</summary>
            public int OutlineRemoved;
            /// <summary>留在文档信息或书签标题里、仍被规则命中的处数。</summary>
            public int ResidualHits;
            public readonly List<string> ResidualWhere = new List<string>();
            /// <summary>导出失败的原因；失败时沿用未清理的字节。</summary>
            public string Error;
        }

        /// <summary>
        /// The document-information keys that are both removed and re-scanned; other keys are left
        /// alone by both steps.
        /// </summary>
        static readonly string[] InfoKeys = { "/Title", "/Author", "/Subject", "/Keywords", "/Creator", "/Producer" };

        /// <summary>返回清理后的字节；没有可清理的内容或读写失败时返回 null（调用方沿用原字节）。</summary>
        public static byte[] CleanExport(byte[] bytes, List<SensitiveRule> rules, bool stripMetadata, bool dropAttachments,
            bool clearOutline, out EraseOutcome outcome)
        {
            outcome = new EraseOutcome { StripRequested = stripMetadata, DropRequested = dropAttachments, OutlineRequested = clearOutline };
            if (bytes == null || bytes.Length == 0) { outcome.Error = "no document bytes"; return null; }
            try
            {
                // The stream wraps the caller's array as non-writable, so the input bytes stay
                // unchanged; edits live in the document until Save.
                using (PdfDocument doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify))
                {
                    PdfCatalog catalog = doc.Internals.Catalog;
                    if (stripMetadata)
                    {
                        foreach (string key in InfoKeys)
                        {
                            // Only keys with a non-empty value are removed and counted, so an
                            // empty title changes neither the file nor the count.
                            if (string.IsNullOrEmpty(doc.Info.Elements.GetString(key))) continue;
                            doc.Info.Elements.Remove(key);
                            outcome.MetadataRemoved++;
                        }
                        if (catalog.Elements["/Metadata"] != null)
                        {
                            catalog.Elements.Remove("/Metadata");
                            outcome.MetadataRemoved++;
                        }
                    }
                    if (dropAttachments)
                    {
                        // /Names may be an indirect reference, so it is dereferenced before the
                        // cast. Counting happens before removal so that the number reflects the
                        // files dropped.
                        PdfDictionary names = Deref(catalog.Elements["/Names"]) as PdfDictionary;
                        if (names != null && names.Elements["/EmbeddedFiles"] != null)
                        {
                            outcome.AttachmentsRemoved += CountNameTree(Deref(names.Elements["/EmbeddedFiles"]) as PdfDictionary, 0);
                            names.Elements.Remove("/EmbeddedFiles");
                        }
                        if (catalog.Elements["/AF"] != null)
                        {
                            PdfArray af = Deref(catalog.Elements["/AF"]) as PdfArray;
                            // An /AF entry that is not an array still counts as one attachment.
                            outcome.AttachmentsRemoved += af != null ? af.Elements.Count : 1;
                            catalog.Elements.Remove("/AF");
                        }
                        foreach (PdfPage page in doc.Pages)
                        {
                            if (!page.HasAnnotations) continue;
                            PdfAnnotations anns = page.Annotations;
                            // Walks backwards so that RemoveAt does not shift indexes still to be
                            // visited.
                            for (int i = anns.Elements.Count - 1; i >= 0; i--)
                            {
                                PdfDictionary a = Deref(anns.Elements[i]) as PdfDictionary;
                                if (a == null || a.Elements.GetName("/Subtype") != "/FileAttachment") continue;
                                anns.Elements.RemoveAt(i);
                                outcome.AttachmentsRemoved++;
                            }
                        }
                    }
                    // CountOutlines runs before Clear so the count covers every level. /PageMode
                    // UseOutlines is also dropped, because it asks viewers to open a bookmark
                    // panel that would now be empty.
                    if (clearOutline && doc.Outlines.Count > 0)
                    {
                        outcome.OutlineRemoved = CountOutlines(doc.Outlines, 0);
                        doc.Outlines.Clear();
                        catalog.Elements.Remove("/Outlines");
                        if (catalog.Elements.GetName("/PageMode") == "/UseOutlines") catalog.Elements.Remove("/PageMode");
                    }

                    // Runs on the edited document, so removed keys and bookmarks are not reported.
                    // It runs even when nothing was removed, so the outcome carries hits although
                    // null is returned.
                    FindResidualHits(doc, rules, outcome);
                    // Residual hits alone never cause a save; only an actual removal does.
                    if (outcome.MetadataRemoved == 0 && outcome.AttachmentsRemoved == 0 && outcome.OutlineRemoved == 0)
                        return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The false argument leaves the MemoryStream open so that ToArray can
                        // still read it.
                        doc.Save(ms, false);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, editing or saving ends here with null and the message
                // in Error.
                outcome.Error = ex.Message;
                return null;
            }
        }

        // What is left in the document information and the bookmark titles is checked with the
        // same rules the page text was redacted with.
        static void FindResidualHits(PdfDocument doc, List<SensitiveRule> rules, EraseOutcome outcome)
        {
            if (rules == null || rules.Count == 0) return;
            List<KeyValuePair<string, string>> texts = new List<KeyValuePair<string, string>>();
            foreach (string key in InfoKeys)
            {
                string v = doc.Info.Elements.GetString(key);
                // Keys become labels such as docinfo:Title, and these labels appear in the
                // residual audit note.
                if (!string.IsNullOrEmpty(v)) texts.Add(new KeyValuePair<string, string>("docinfo" + key.Replace("/", ":"), v));
            }
            CollectOutlineTitles(doc.Outlines, texts, 0);
            foreach (SensitiveRule rule in rules)
            {
                if (rule == null || !rule.Enabled) continue;
                string err;
                // A rule without a compiled cache is compiled here; a rule that fails to compile
                // is skipped without a note.
                if (rule.Cache == null && !rule.TryCompile(out err)) continue;
                foreach (KeyValuePair<string, string> t in texts)
                {
                    bool timedOut;
                    int n = rule.FindMatches(t.Value, out timedOut).Count;
                    if (n == 0) continue;
                    // Hits add up over all rules and texts, but each label is listed once, and all
                    // bookmark titles share the label outline.
                    outcome.ResidualHits += n;
                    if (!outcome.ResidualWhere.Contains(t.Key)) outcome.ResidualWhere.Add(t.Key);
                }
            }
        }

        static void CollectOutlineTitles(PdfOutlineCollection level, List<KeyValuePair<string, string>> into, int depth)
        {
            // Recursion stops below 16 levels, and collection stops once more than 5000 texts are
            // gathered; the limit is checked on entry to each level.
            if (level == null || depth > 16 || into.Count > 5000) return;
            foreach (PdfOutline o in level)
            {
                if (!string.IsNullOrEmpty(o.Title)) into.Add(new KeyValuePair<string, string>("outline", o.Title));
                if (o.HasChildren) CollectOutlineTitles(o.Outlines, into, depth + 1);
            }
        }

        static int CountOutlines(PdfOutlineCollection level, int depth)
        {
            if (level == null || depth > 16) return 0;
            int n = 0;
            // Each bookmark counts as 1 plus its descendants: two top entries, one of them with
            // three children, give 5.
            foreach (PdfOutline o in level) n += 1 + (o.HasChildren ? CountOutlines(o.Outlines, depth + 1) : 0);
            return n;
        }

        static int CountNameTree(PdfDictionary node, int depth)
        {
            if (node == null || depth > 16) return 0;
            int n = 0;
            PdfArray names = Deref(node.Elements["/Names"]) as PdfArray;
            // A /Names array alternates name and file specification, so half its length is the
            // entry count; /Kids subtrees are summed recursively up to depth 16.
            if (names != null) n += names.Elements.Count / 2;
            PdfArray kids = Deref(node.Elements["/Kids"]) as PdfArray;
            if (kids != null)
                foreach (PdfItem k in kids.Elements) n += CountNameTree(Deref(k) as PdfDictionary, depth + 1);
            return n;
        }

        static PdfItem Deref(PdfItem item)
        {
            // Resolves an indirect reference to its object; direct items and null pass through
            // unchanged.
            PdfSharp.Pdf.Advanced.PdfReference r = item as PdfSharp.Pdf.Advanced.PdfReference;
            return r == null ? item : r.Value;
        }

        /// <summary>把干净导出的结果写进审计记录的备注；导出失败或仍有规则命中时记录降为 partial。</summary>
        public static void RecordCleanExport(AuditRecord audit, EraseOutcome outcome)
        {
            if (audit == null || outcome == null) return;
            // A failure is noted and returns at once, so no removal counts are recorded for a
            // failed export.
            if (outcome.Error != null)
            {
                audit.Notes.Add("clean_export=failed (" + outcome.Error + "); the redacted file keeps its metadata, attachments and bookmarks.");
                // Status is lowered only from ok, so an existing non-ok status and its reason are
                // kept.
                if (audit.Status == "ok") { audit.Status = "partial"; audit.Reason = "clean_export_failed"; }
                return;
            }
            List<string> parts = new List<string>();
            // Only requested options appear: metadata and outline requests give, for example,
            // clean_export=metadata=3,outline=12.
            if (outcome.StripRequested) parts.Add("metadata=" + outcome.MetadataRemoved.ToString(CultureInfo.InvariantCulture));
            if (outcome.DropRequested) parts.Add("attachments=" + outcome.AttachmentsRemoved.ToString(CultureInfo.InvariantCulture));
            if (outcome.OutlineRequested) parts.Add("outline=" + outcome.OutlineRemoved.ToString(CultureInfo.InvariantCulture));
            if (parts.Count > 0) audit.Notes.Add("clean_export=" + string.Join(",", parts));
            if (outcome.ResidualHits > 0)
            {
                audit.Notes.Add("clean_export_residual=" + outcome.ResidualHits.ToString(CultureInfo.InvariantCulture)
                    + " rule hit(s) remain in " + string.Join("+", outcome.ResidualWhere) + "; they were not removed.");
                // Same rule as for failures: only an ok status becomes partial, with the residual
                // reason.
                if (audit.Status == "ok") { audit.Status = "partial"; audit.Reason = "clean_export_residual"; }
            }
        }
    }
}
