/*
 * Copies chosen pages of an in-memory PDF into a new PdfSharp document and returns the saved
 * bytes. It also returns a text note from the PdfSplitter helpers about carried-over document
 * info, page labels and catalog features. ExtractPagesDetailed does the work and ExtractPages only
 * unwraps its bytes. A source-to-export page map, built while pages are added, drives both the
 * outline pruning and the page-label copy. Objects that the caller's per-page callback registers
 * are disposed only after saving. ParsePageRanges turns page text into index lists, and
 * BuildPageSuffix turns an index list into a file-name suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PdfTools;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Licensing
{
    /// <summary>
    /// 所选页导出：用 PdfSharp 把用户选的页码导出为一份独立 PDF，
    /// 并尽量带上书签（按新页码重映射）、页码标签、文档信息等。
    /// </summary>
    internal static class PdfPageExtractor
    {
        /// <summary>从已读入内存的源 PDF 字节导出所选页；失败返回 null。</summary>
        public static byte[] ExtractPages(byte[] sourceBytes, IList<int> pageIndexes, string password, Action<PdfDocument, PdfPage, int, List<IDisposable>> migratePageCanvas = null)
        {
            var r = ExtractPagesDetailed(sourceBytes, pageIndexes, password, migratePageCanvas);
            return r == null ? null : r.Bytes;
        }

        /// <summary>
        /// 导出所选页（从 0 起，去重、排序）并返回字节与迁移说明。
        /// <para>migratePageCanvas 在每页加入后被调用；它登记到列表里的对象在保存之后统一释放。</para>
        /// <para>源文档先无密码打开，失败且给了 password 时再用它打开。</para>
        /// </summary>
        public static ExtractResult ExtractPagesDetailed(byte[] sourceBytes, IList<int> pageIndexes, string password, Action<PdfDocument, PdfPage, int, List<IDisposable>> migratePageCanvas = null)
        {
            if (sourceBytes == null || pageIndexes == null || pageIndexes.Count == 0)
                return null;
            // Negative indexes are dropped, duplicates removed and the order made ascending, so
            // exported pages keep source order: [5, 2, 2, -1] becomes [2, 5]. Indexes past the
            // page count survive here and are filtered in the copy loop.
            var ns = pageIndexes.Where(p => p >= 0).Distinct().OrderBy(p => p).ToList();
            if (ns.Count == 0) return null;
            PdfDocument sourceDoc;
            // Import mode is what lets AddPage copy these pages into another document. The
            // password is tried only after an open without one throws, and if the second open also
            // fails the method returns null.
            try { sourceDoc = PdfReader.Open(new MemoryStream(sourceBytes), PdfDocumentOpenMode.Import, (PdfReaderOptions)null); }
            catch (Exception) { if (!string.IsNullOrEmpty(password)) { try { sourceDoc = PdfReader.Open(new MemoryStream(sourceBytes), password, PdfDocumentOpenMode.Import, (PdfReaderOptions)null); } catch { return null; } } else return null; }
            using (sourceDoc)
            using (var exportDoc = new PdfDocument())
            {
                // 源页号 → 导出页号
                var map = new Dictionary<int, int>();
                // Counts the pages actually added and doubles as the next export index, so skipped
                // indexes leave no gaps in the numbering.
                int written = 0;
                // 要留到保存之后才释放的对象
                var pendingStreams = new List<IDisposable>();

                // Passed to the outline pruning as the page lookup; null means the source page was
                // not exported.
                int? TryGetMappedPage(int sourcePage)
                {
                    int mapped;
                    if (!map.TryGetValue(sourcePage, out mapped)) return null;
                    return mapped;
                }

                void DisposePendingStreams()
                {
                    foreach (IDisposable d in pendingStreams)
                    {
                        // Each object is disposed on its own, so one that throws does not stop the
                        // rest.
                        try { d.Dispose(); } catch { }
                    }
                }

                try
                {
                    foreach (int n in ns)
                    {
                        // Indexes at or beyond the page count are skipped silently; if every index
                        // is skipped, the method returns null just below.
                        if (n < 0 || n >= sourceDoc.PageCount) continue;
                        PdfPage page = exportDoc.AddPage(sourceDoc.Pages[n]);
                        // The callback runs right after the page is added and before its map entry
                        // exists. It may add disposables to pendingStreams, which must stay alive
                        // until Save.
                        if (migratePageCanvas != null)
                            migratePageCanvas(exportDoc, page, n, pendingStreams);
                        // With the selection [2, 5], this maps 2→0 and 5→1.
                        map[n] = written++;
                    }
                    if (written == 0) return null;

                    // 书签：只保留指向已导出页的条目，并改成新页号
                    try
                    {
                        // Bookmark handling is best-effort: any exception is swallowed and the
                        // export continues without bookmarks.
                        List<OutlineNode> outlines = OutlineHelper.ExtractOutlines(sourceDoc);
                        if (outlines.Count > 0)
                        {
                            OutlineHelper.PruneUnmappedOutlines(outlines, TryGetMappedPage);
                            OutlineHelper.WriteOutlines(exportDoc, outlines, written);
                        }
                    }
                    catch { }

                    string note = "";
                    try
                    {
                        var migration = new ExportResult();
                        // The label copier expects each source page to map to an array of export
                        // pages, so each single index is wrapped in a one-element array.
                        Dictionary<int, int[]> pageMap = map.ToDictionary(kv => kv.Key, kv => new int[] { kv.Value });
                        PdfSplitter.CopyDocumentInfo(sourceDoc, exportDoc, migration);
                        PdfSplitter.CopyPageLabels(sourceDoc, exportDoc, pageMap, migration);
                        PdfSplitter.CopyCatalogFeatures(sourceDoc, exportDoc, migration);
                        // A failure in any of these steps discards the whole note, but the pages
                        // already copied are still saved.
                        note = PdfSplitter.BuildMigrationNote(migration) ?? "";
                    }
                    catch { note = ""; }

                    using (var ms = new MemoryStream())
                    {
                        // Save runs before the finally block, so objects registered by the
                        // callback are still valid while the content is written.
                        exportDoc.Save(ms, false);
                        return new ExtractResult { Bytes = ms.ToArray(), MigrationNote = note };
                    }
                }
                finally
                {
                    DisposePendingStreams();
                }
            }
        }

        /// <summary>
        /// 导出结果：Bytes 为导出 PDF 字节；MigrationNote 为文档信息/页码标签等迁移的说明（没有则为空串）。
        /// </summary>
        public sealed class ExtractResult
        {
            public byte[] Bytes;
            public string MigrationNote = "";
        }

        /// <summary>把以 ","、"，"、";" 分隔的多段页码文本逐段解析为页序列；任一段无效或超过 200 段返回 null。</summary>
        public static List<List<int>> ParsePageRanges(string txt, int pageCount)
        {
            if (string.IsNullOrWhiteSpace(txt)) return null;
            var sequences = new List<List<int>>();
            // ASCII commas, full-width commas and semicolons all separate segments, and empty
            // segments are skipped. Each segment is parsed on its own, so "1-3,5" yields two
            // lists.
            foreach (string c in (txt ?? "").Split(new char[] { ',', '，', ';' }))
            {
                string t = c.Trim();
                if (t.Length == 0) continue;
                var r = PageRanges.GetPages(t, pageCount);
                // One unparsable or empty segment rejects the whole input instead of being
                // skipped.
                if (r == null || r.Count == 0) return null;
                sequences.Add(r);
                // The check comes after adding, so exactly 200 segments pass and a 201st returns
                // null.
                if (sequences.Count > 200) return null;
            }
            return sequences.Count == 0 ? null : sequences;
        }

        /// <summary>文件名页码后缀：单页 "_pN"，多页 "_p首-末"（页号从 1 起）；空则返回空串。</summary>
        public static string BuildPageSuffix(IEnumerable<int> pageIndexes)
        {
            // Input order does not matter because only the smallest and largest values are used:
            // [4, 0, 2] gives "_p1-5", and [3, 3] gives "_p4-4".
            var l = (pageIndexes ?? new List<int>()).OrderBy(x => x).ToList();
            if (l.Count == 0) return "";
            if (l.Count == 1) return "_p" + (l[0] + 1);
            return "_p" + (l[0] + 1) + "-" + (l[l.Count - 1] + 1);
        }
    }
}
