/*
 * Finds content outside the page streams, which a redaction pass over page content does not touch,
 * and records it on an audit record. ScanCarriers opens the PDF bytes in import mode and fills a
 * CarrierScanResult. It counts embedded files, top-level bookmarks, non-blank document-info
 * fields, meaningful XMP metadata, annotations with text and top-level form fields. Any exception
 * marks the result Unreadable. RecordCarriers turns the result into notes on the AuditRecord and
 * lowers "ok" to "partial", which the audit PDF then counts and prints under its scan notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfTools;

namespace App.Redaction
{
    internal static class CarrierScanner
    {
        /// <summary>
        /// DocInfoContent holds field names only, never their values, so no source text reaches the
        /// notes. Any is true when at least one carrier was found; Unreadable does not count toward
        /// Any.
        /// </summary>
        public sealed class CarrierScanResult
        {
            public int Attachments;

            public bool Outline;

            public int OutlineTopLevel;

            public List<string> DocInfoContent = new List<string>();

            public bool Xmp;

            public int TextAnnots;

            public int AcroFormFields;

            public bool Unreadable;

            public bool Any => Attachments > 0 || Outline || DocInfoContent.Count > 0 || Xmp || TextAnnots > 0 || AcroFormFields > 0;
        }

        public static CarrierScanResult ScanCarriers(byte[] pdfBytes)
        {
            CarrierScanResult result = new CarrierScanResult();
            // Null or empty input is treated as unreadable, not as a PDF without carriers.
            if (pdfBytes == null || pdfBytes.Length == 0)
            {
                result.Unreadable = true;
                return result;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(pdfBytes, writable: false))
                {
                    using (PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
                    {
                        PdfCatalog catalog = ((document.Internals != null) ? document.Internals.Catalog : null);
                        PdfDictionary embeddedFiles = catalog?.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
                        int attachments = 0;
                        PdfArray names = embeddedFiles?.Elements.GetArray("/Names");
                        if (names != null)
                        {
                            // A name-tree /Names array alternates keys and values, so its count
                            // halved is the number of files; an array of 6 entries counts 3.
                            attachments += names.Elements.Count / 2;
                        }
                        PdfArray kids = embeddedFiles?.Elements.GetArray("/Kids");
                        if (kids != null)
                        {
                            // Walks nested /Kids with an explicit stack. The visited set keeps a
                            // node reached twice, including one reached through a reference cycle,
                            // from being counted again.
                            Stack<PdfItem> pendingKids = new Stack<PdfItem>(kids.Elements);
                            HashSet<PdfDictionary> visitedKids = new HashSet<PdfDictionary>();
                            while (pendingKids.Count > 0)
                            {
                                PdfItem kidItem = pendingKids.Pop();
                                // A kid may be an indirect reference or an inline dictionary; both
                                // resolve to the dictionary, and anything else is skipped.
                                PdfDictionary kid = ((kidItem as PdfReference)?.Value as PdfDictionary) ?? (kidItem as PdfDictionary);
                                if (kid != null && visitedKids.Add(kid))
                                {
                                    PdfArray kidNames = kid.Elements.GetArray("/Names");
                                    if (kidNames != null)
                                    {
                                        attachments += kidNames.Elements.Count / 2;
                                    }
                                    PdfArray nestedKids = kid.Elements.GetArray("/Kids");
                                    if (nestedKids != null)
                                    {
                                        foreach (PdfItem nestedItem in nestedKids.Elements)
                                        {
                                            pendingKids.Push(nestedItem);
                                        }
                                    }
                                }
                            }
                        }
                        PdfArray catalogFiles = catalog?.Elements.GetArray("/AF");
                        if (catalogFiles != null)
                        {
                            // The catalog /AF length is combined by taking the larger of the two
                            // counts instead of adding them; page-level counts are merged the same
                            // way below.
                            attachments = Math.Max(attachments, catalogFiles.Elements.Count);
                        }
                        int pageAttachments = 0;
                        foreach (PdfPage page in document.Pages)
                        {
                            PdfArray annots = page?.Elements.GetArray("/Annots");
                            if (annots != null)
                            {
                                foreach (PdfItem annotItem in annots.Elements)
                                {
                                    PdfDictionary annot = (((annotItem as PdfReference)?.Value as PdfDictionary) ?? (annotItem as PdfDictionary));
                                    // Counts only FileAttachment annotations that carry an /FS
                                    // entry. The subtype is compared ordinally, including its
                                    // leading slash.
                                    if (annot != null && string.Equals(annot.Elements.GetName("/Subtype"), "/FileAttachment", StringComparison.Ordinal) && annot.Elements["/FS"] != null)
                                    {
                                        pageAttachments++;
                                    }
                                }
                            }
                            PdfArray pageFiles = page?.Elements.GetArray("/AF");
                            if (pageFiles != null)
                            {
                                pageAttachments = Math.Max(pageAttachments, pageFiles.Elements.Count);
                            }
                        }
                        attachments = Math.Max(attachments, pageAttachments);
                        result.Attachments = attachments;
                        // Enumeration errors here are swallowed, so a damaged bookmark tree does
                        // not mark the whole file unreadable; entries counted before the error are
                        // kept.
                        try
                        {
                            foreach (PdfOutline outline in document.Outlines)
                            {
                                result.OutlineTopLevel++;
                            }
                        }
                        catch
                        {
                        }
                        result.Outline = result.OutlineTopLevel > 0;
                        PdfDocumentInformation info = document.Info;
                        // Lists only non-blank fields, by key; a title and an author give
                        // "docinfo=Title+Author" in the note.
                        AddIfPresent(result.DocInfoContent, "Title", info.Title);
                        AddIfPresent(result.DocInfoContent, "Author", info.Author);
                        AddIfPresent(result.DocInfoContent, "Subject", info.Subject);
                        AddIfPresent(result.DocInfoContent, "Keywords", info.Keywords);
                        PdfDictionary metadata = catalog?.Elements.GetDictionary("/Metadata");
                        result.Xmp = metadata != null && HasXmpContent(metadata);
                        int textAnnots = 0;
                        foreach (PdfPage page in document.Pages)
                        {
                            PdfArray annots = page.Elements.GetArray("/Annots");
                            if (annots == null)
                            {
                                continue;
                            }
                            foreach (PdfItem annotItem in annots.Elements)
                            {
                                PdfDictionary annot = ((annotItem as PdfReference)?.Value as PdfDictionary) ?? (annotItem as PdfDictionary);
                                // Any annotation type counts when its /Contents holds
                                // non-whitespace text, so an attachment with a description is
                                // counted here as well as under attachments.
                                if (annot != null && !string.IsNullOrWhiteSpace(annot.Elements.GetString("/Contents")))
                                {
                                    textAnnots++;
                                }
                            }
                        }
                        result.TextAnnots = textAnnots;
                        PdfArray fields = catalog?.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
                        // Counts only the top-level /Fields array; child fields nested under kids
                        // are not added.
                        result.AcroFormFields = ((fields != null) ? fields.Elements.Count : 0);
                    }
                }
            }
            catch
            {
                // Fields already filled before the failure stay set, but RecordCarriers ignores
                // them once Unreadable is true.
                result.Unreadable = true;
            }
            return result;
        }

        /// <summary>
        /// A null record is ignored. An unreadable file gets one note and keeps its status, and a
        /// file with no carriers gets nothing. Otherwise one compact note is added, such as
        /// "carriers_not_scanned=attachments=2,outline=3", followed by the fixed warning. Only "ok"
        /// is lowered to "partial" with its reason; other statuses keep their reason.
        /// </summary>
        public static void RecordCarriers(AuditRecord record, byte[] pdfBytes)
        {
            if (record == null)
            {
                return;
            }
            CarrierScanResult scan = ScanCarriers(pdfBytes);
            if (scan.Unreadable)
            {
                record.Notes.Add("carriers_scan=unreadable");
                return;
            }
            if (!scan.Any)
            {
                return;
            }
            List<string> parts = new List<string>();
            if (scan.Attachments > 0)
            {
                parts.Add("attachments=" + scan.Attachments.ToString(CultureInfo.InvariantCulture));
            }
            if (scan.Outline)
            {
                parts.Add("outline=" + scan.OutlineTopLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (scan.DocInfoContent.Count > 0)
            {
                parts.Add("docinfo=" + string.Join("+", scan.DocInfoContent));
            }
            if (scan.Xmp)
            {
                parts.Add("xmp=1");
            }
            if (scan.TextAnnots > 0)
            {
                parts.Add("annots=" + scan.TextAnnots.ToString(CultureInfo.InvariantCulture));
            }
            if (scan.AcroFormFields > 0)
            {
                parts.Add("acroform_fields=" + scan.AcroFormFields.ToString(CultureInfo.InvariantCulture));
            }
            record.Notes.Add("carriers_not_scanned=" + string.Join(",", parts));
            record.Notes.Add("The redaction scan only covers page content (text and images); the carriers listed above were not scanned, so sensitive text may remain in attachments, bookmarks, document information, annotation text, or form fields. Check them yourself before delivery.");
            if (record.Status == "ok")
            {
                record.Status = "partial";
                record.Reason = "carriers_not_scanned";
            }
        }

        private static void AddIfPresent(List<string> list, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                list.Add(key);
            }
        }

        /// <summary>
        /// Decides whether the XMP stream holds meaningful text. A missing stream, a read error or
        /// empty data returns true, so doubt counts as content. The first pass returns true when a
        /// descriptive tag has non-blank text after its nested tags are removed, such as dc:title
        /// wrapping rdf:Alt and rdf:li with a value.
        /// </summary>
        private static bool HasXmpContent(PdfDictionary metadata)
        {
            byte[] data;
            try
            {
                if (metadata.Stream == null)
                {
                    return true;
                }
                data = metadata.Stream.UnfilteredValue;
            }
            catch
            {
                return true;
            }
            if (data == null || data.Length == 0)
            {
                return true;
            }
            // Decoded as UTF-8 whatever encoding the packet may declare.
            string xml = Encoding.UTF8.GetString(data);
            string[] tags = new string[6] { "dc:title", "dc:creator", "dc:description", "dc:subject", "dc:rights", "pdf:Keywords" };
            foreach (string tag in tags)
            {
                foreach (Match match in Regex.Matches(xml, "<" + tag + "(\\s[^>]*)?>(.*?)</" + tag + ">", RegexOptions.Singleline))
                {
                    if (Regex.Replace(match.Groups[2].Value, "<[^>]+>", "").Trim().Length > 0)
                    {
                        return true;
                    }
                }
            }
            // Removes xmpMM blocks and the tool, date, format and PDF/A identification elements.
            // Metadata holding only those items then gives false.
            string input = Regex.Replace(Regex.Replace(xml, "<xmpMM:[A-Za-z]+(\\s[^>]*)?>.*?</xmpMM:[A-Za-z]+>|<xmpMM:[A-Za-z]+[^>]*/>", "", RegexOptions.Singleline), "<(pdf:Producer|xmp:CreatorTool|xmp:CreateDate|xmp:ModifyDate|pdfaid:[A-Za-z]+|dc:format)(\\s[^>]*)?>.*?</\\1>|<\\1[^>]*/>", "", RegexOptions.Singleline);
            // Matches do not overlap, so an outer wrapper element is matched as a whole. Its text
            // after tag removal includes the text of every remaining child, so any leftover value
            // returns true.
            foreach (Match match in Regex.Matches(input, "<([A-Za-z0-9]+:[A-Za-z0-9]+)(\\s[^>]*)?>(.*?)</\\1>", RegexOptions.Singleline))
            {
                if (Regex.Replace(match.Groups[3].Value, "<[^>]+>", "").Trim().Length > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
