using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TelraNia;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace PdfTools
{
    // ══════════════════════════════════════════════════════════════════════════
    // Split a PDF so a print shop stops refusing it.
    //
    // Every selected page becomes two output pages, adjacent:
    //
    //   - left / right  → the page is cut along a vertical line in display
    //     space; the left part is the first output page, the right part the
    //     second.
    //   - top / bottom  → the page is cut along a horizontal line; the upper
    //     part comes first, the lower part second.
    //
    // Pages outside the requested range are copied whole.
    //
    // ── Orientation ───────────────────────────────────────────────────────────
    // The cut is measured on the page as it is displayed, i.e. after /Rotate.
    // Each cell keeps the source page's /Rotate, and its media box is the cell
    // rectangle mapped back into the source page's user space, so the content
    // is lifted through the page boxes alone.
    // ══════════════════════════════════════════════════════════════════════════
    internal static class PdfSplitter
    {
        // 0 = left and right become single pages, left first.
        // 1 = top and bottom become single pages, top first.
        public const int ModeLeftRight = 0;
        public const int ModeTopBottom = 1;

        // ── Error codes ── the window chooses the wording, these name the cause.
        public const string ErrAcroForm = "AcroForm";
        public const string ErrEncrypted = "Encrypted";
        public const string ErrRange = "Range";
        public const string ErrEmptyRange = "EmptyRange";
        public const string ErrTooSmall = "TooSmall";
        public const string ErrProtect = "Protect";
        public const string ErrCorrupt = "Corrupt";

        // ── Lost structure ───────────────────────────────────────────────────
        // The splitter rebuilds the page tree out of page dictionaries and
        // content streams. Bookmarks whose target page survived are rebuilt
        // with their style and colour, page labels are renumbered, document
        // info strings are copied. What does not carry over is recorded here
        // and described by BuildMigrationNote:
        //   - bookmarks whose target cannot be located in this file
        //   - /PageLabels that are not a readable /Nums table
        //   - /Metadata and /StructTreeRoot
        //   - a failed write of the document info
        //   - attachments, /OpenAction and uncopyable /ViewerPreferences
        public const string LossOutlineDest = "OutlineDest";
        public const string LossPageLabels = "PageLabels";
        public const string LossXmp = "Xmp";
        public const string LossStructTree = "StructTree";
        public const string LossInfoWrite = "InfoWrite";

        // Outline guard: a malformed /First + /Next + /Parent chain can jump out of
        // the tree and back in, so a walk may re-read the same objects over and
        // over. Depth or count overflow therefore stops a branch; every bookmark
        // that is within budget still round-trips. The guard is reported rather
        // than silent.
        public const string LossOutlineGuard = "OutlineGuard";
        public const string LossAttachments = "Attachments";
        public const string LossOpenAction = "OpenAction";
        public const string LossViewerPrefs = "ViewerPreferences";
        public const int MaxOutlineDepth = 16;
        public const int MaxOutlineNodes = 5000;

        internal static string BuildMigrationNote(ExportResult r)
        {
            // With no recorded loss, no note is produced at all.
            if (r.Losses.Count == 0) return "";

            // Example: a file with XMP, a structure tree and unreadable page labels counts 3
            // metadata items.
            int metadata = (r.HasXmp ? 1 : 0) + (r.HasStructTree ? 1 : 0)
                         + (r.HasPageLabels && !r.PageLabelsKept ? 1 : 0)
                         + (r.Losses.Contains(LossInfoWrite) ? 1 : 0);
            int structure = (r.HasAttachments ? 1 : 0) + (r.HasOpenAction ? 1 : 0)
                          + (r.HasViewerPrefs && !r.ViewerPrefsKept ? 1 : 0);

            var reasons = new List<string>();
            if (r.Losses.Contains(LossOutlineDest))
                reasons.Add(Localizer.T("目标页定位不到（书签指向本文件以外的页面）"));
            if (r.Losses.Contains(LossOutlineGuard))
                reasons.Add(Localizer.Tf("书签层级超过 {0} 层或总数超过 {1} 条，超出部分没有迁移",
                    MaxOutlineDepth, MaxOutlineNodes));
            if (r.Losses.Contains(LossPageLabels))
                reasons.Add(Localizer.T("页标签结构不是可识别的 /Nums 表"));
            if (r.Losses.Contains(LossXmp))
                reasons.Add(Localizer.T("XMP 元数据流无法跨文档复制"));
            if (r.Losses.Contains(LossStructTree))
                reasons.Add(Localizer.T("无障碍标签树（/StructTreeRoot）没有对应接口"));
            if (r.Losses.Contains(LossInfoWrite))
                reasons.Add(Localizer.T("文档信息写入失败"));
            if (r.Losses.Contains(LossAttachments))
                reasons.Add(Localizer.T("附件（/Names/EmbeddedFiles 或 /AF）无法跨文档复制"));
            if (r.Losses.Contains(LossOpenAction))
                reasons.Add(Localizer.T("/OpenAction 打开动作指向原页面，拆分后页序已变"));
            if (r.Losses.Contains(LossViewerPrefs))
                reasons.Add(Localizer.T("/ViewerPreferences 含无法复制的条目"));

            var summary = new List<string>();
            if (r.OutlineDropped > 0 || metadata > 0)
                summary.Add(Localizer.Tf("原件有 {0} 个书签、{1} 项元数据未随拆分保留",
                    r.OutlineDropped, metadata));
            if (structure > 0)
                summary.Add(Localizer.Tf("{0} 项文档级结构未随拆分保留", structure));
            // Some losses, such as viewer preferences or the outline guard, can occur with both
            // counts at zero. The bookmark/metadata sentence is still emitted, with zeros, so the
            // list of reasons always follows a sentence.
            if (summary.Count == 0)
                summary.Add(Localizer.Tf("原件有 {0} 个书签、{1} 项元数据未随拆分保留",
                    r.OutlineDropped, metadata));

            // Shape: summaries joined by the localized separator, followed by all reasons in one
            // bracketed group.
            return string.Join(Localizer.Semi, summary.ToArray()) + Localizer.Tf("（{0}）。",
                    string.Join(Localizer.Semi, reasons.ToArray()));
        }

        // Output name: never overwrite an existing file; append " (2)", " (3)", …
        public static string GetAvailableFilePath(string path)
        {
            // A null, empty or not-yet-existing path is returned unchanged.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return path;

            string dir  = Path.GetDirectoryName(path) ?? "";
            string base_ = Path.GetFileNameWithoutExtension(path);
            string ext  = Path.GetExtension(path);
            // The candidates tried are " (2)" through " (9999)", in that order.
            for (int i = 2; i < 10000; i++)
            {
                string c = Path.Combine(dir, base_ + " (" + i + ")" + ext);
                if (!File.Exists(c)) return c;
            }
            return path;
        }

        // ── Coordinate mapping ───────────────────────────────────────────────
        // Display points are measured in the viewed page: +x to the right, +y
        // down, origin at the viewed top-left. rotQuarter is how many quarter
        // turns the page's /Rotate makes; dx/dy is the origin of the page box
        // in user space and iw/ih the displayed width and height.
        // CanvasPointToPdfOffset maps a display point into user space;
        // RotatePointForPage maps a user-space point back into display space.
        public static void CanvasPointToPdfOffset(int rotQuarter,
            double dx, double dy, double iw, double ih,
            double x, double y,
            out double bx, out double by)
        {
            PdfElementManager.MapCanvasPointToPdfPoint(
                ((rotQuarter % 4) + 4) % 4, x, y, iw, ih, 1, 1, out bx, out by);
            // The unit scale passed in means the mapped point stays in points. Only the box origin
            // is added afterwards.
            bx += dx;
            by += dy;
        }

        public static void RotatePointForPage(int rotQuarter,
            double dx, double dy, double iw, double ih,
            double bx, double by,
            out double x, out double y)
        {
            // Normalizes negative and large quarter counts: -1 becomes 3, and 5 becomes 1.
            int r = ((rotQuarter % 4) + 4) % 4;
            double rx = bx - dx, ry = by - dy;
            // cw and ch are the width and height of the unrotated box. For odd quarters they are
            // the displayed sizes swapped.
            double cw = (r % 2 == 0) ? iw : ih;
            double ch = (r % 2 == 0) ? ih : iw;
            switch (r)
            {
                case 1:  x = ry;          y = rx;           break;
                case 2:  x = cw - rx;     y = ry;           break;
                case 3:  x = ch - ry;     y = cw - rx;      break;
                // Display y grows downward while user y grows upward, hence the flip. In a 612×792
                // box at /Rotate 0, user point (100, 700) displays at (100, 92).
                default: x = rx;          y = ch - ry;      break;
            }
        }

        // A display rectangle mapped into source user space, returned as its
        // axis-aligned extents: both opposite corners are mapped and ordered.
        private static void ApplyInverseRectExtents(int rotQuarter,
            double dx, double dy, double iw, double ih,
            double bx, double by, double w, double h,
            out double x1, out double y1, out double x2, out double y2)
        {
            double ix, iy;
            CanvasPointToPdfOffset(rotQuarter, dx, dy, iw, ih, bx,     by,     out ix, out iy);
            double cx, cy;
            CanvasPointToPdfOffset(rotQuarter, dx, dy, iw, ih, bx + w, by + h, out cx, out cy);
            // A rotation can carry the display top-left corner onto any corner in user space, so
            // the extents are reordered after mapping.
            x1 = Math.Min(ix, cx); x2 = Math.Max(ix, cx);
            y1 = Math.Min(iy, cy); y2 = Math.Max(iy, cy);
        }

        // ── Core: build the split plan ───────────────────────────────────────
        // mode: ModeLeftRight / ModeTopBottom.
        // cutRatio: the dividing line's position; 0.5 is the halfway line.
        // pageRanges: subset to cut ("2, 4-8"); empty = the whole file.
        //
        // Every code path returns a plan; a malformed file ends in an Error
        // code instead of an exception.
        public static SplitResult BuildSplitPlan(byte[] bytes, int mode, double cutRatio,
                                                 string pageRanges, string inPassword)
        {
            SplitResult plan = new SplitResult();
            // Any mode other than ModeTopBottom, including unknown values, is treated as left /
            // right.
            plan.Mode = (mode == ModeTopBottom) ? 1 : 0;
            // A NaN ratio falls back to the halfway line, and any other value is held to
            // 0.02–0.98, so 1.2 becomes 0.98 and -3 becomes 0.02.
            plan.CutRatio = double.IsNaN(cutRatio) ? 0.5 : Math.Min(0.98, Math.Max(0.02, cutRatio));

            if (bytes == null || bytes.Length == 0)
            {
                plan.Error = ErrCorrupt;
                return plan;
            }
            // Read from the raw bytes before the document is opened, so a file that later fails to
            // open still has this flag set on the plan.
            plan.Signed = PdfProcessor.HasSignature(bytes);

            PdfDocument doc = null;
            try
            {
                doc = OpenForImport(bytes, inPassword);
                // Recorded so ExecuteSplit can confirm that it reopened the same document.
                plan.SourcePageCount = doc.PageCount;

                // An AcroForm cannot be recovered by copying pages, so it is
                // refused here rather than shed silently.
                if (HasAcroForm(doc)) { plan.Error = ErrAcroForm; return plan; }

                // From here on, a null set means every page is selected. A non-null set is never
                // empty, because an empty range list returns EmptyRange first.
                HashSet<int> keep = null; // null = every page
                if (!string.IsNullOrWhiteSpace(pageRanges))
                {
                    List<int> idx = PageRanges.GetPages(pageRanges, doc.PageCount);
                    if (idx == null) { plan.Error = ErrRange; return plan; }
                    if (idx.Count == 0) { plan.Error = ErrEmptyRange; return plan; }
                    keep = new HashSet<int>(idx);
                }

                // A page whose cut dimension is under 4pt cannot give two
                // usable cells; it is refused here rather than after the file
                // has been written.
                int k = 0;
                for (int i = 0; i < doc.PageCount; i++)
                {
                    PdfPage src = doc.Pages[i];

                    SplitPage rec = new SplitPage();
                    rec.SourcePage = i;
                    rec.Selected = (keep == null || keep.Contains(i));
                    rec.Rotate = NormalizeRotate(src.Rotate);

                    SourcePageMetrics(src, out rec.SrcX1, out rec.SrcY1,
                                           out rec.SrcX2, out rec.SrcY2);

                    double w = rec.SrcX2 - rec.SrcX1, h = rec.SrcY2 - rec.SrcY1;
                    // At /Rotate 90 or 270 the displayed width is the box height. A 612×792 box at
                    // 90 displays as 792×612.
                    rec.DisplayW = (rec.Rotate % 180 == 0) ? w : h;
                    rec.DisplayH = (rec.Rotate % 180 == 0) ? h : w;

                    // An unselected page still takes one output slot. k advancing here keeps each
                    // cell's OutputIndex equal to its position in the output file.
                    if (!rec.Selected)
                    {
                        plan.Pages.Add(rec);
                        plan.OutputPageCount++;
                        k++;
                        continue;
                    }

                    double span = (plan.Mode == 0) ? rec.DisplayW : rec.DisplayH;
                    // A single page that is too small fails the whole plan, not just that page.
                    if (span < 4.0) { plan.Error = ErrTooSmall; return plan; }
                    // Kept at least 2pt from either edge.
                    double cut = Math.Min(span - 2.0, Math.Max(2.0, span * plan.CutRatio));
                    rec.CutDisplay = cut;

                    for (int half = 0; half < 2; half++)
                    {
                        double tx, ty, tw, th;
                        if (plan.Mode == 0) // left / right
                        {
                            // With a displayed width of 792 and a cut of 396, the cells are x
                            // 0–396 and x 396–792, both at full height.
                            tx = (half == 0) ? 0.0 : cut;
                            ty = 0.0;
                            tw = (half == 0) ? cut : rec.DisplayW - cut;
                            th = rec.DisplayH;
                        }
                        else               // top / bottom
                        {
                            tx = 0.0;
                            ty = (half == 0) ? 0.0 : cut;
                            tw = rec.DisplayW;
                            th = (half == 0) ? cut : rec.DisplayH - cut;
                        }

                        // half == 0 is the left part of a left/right pair and
                        // the top part of a top/bottom pair; the other follows
                        // directly after it.
                        PageCell cell = new PageCell();
                        cell.SourcePage = i;
                        cell.IndexInPage = half;
                        cell.OutputIndex = k;
                        cell.Rotate = rec.Rotate;
                        cell.DisplayX = tx; cell.DisplayY = ty;
                        cell.DisplayW = tw; cell.DisplayH = th;

                        // UserBox in source user space: the cell's page boxes.
                        ApplyInverseRectExtents(rec.Rotate / 90,
                            rec.SrcX1, rec.SrcY1, rec.DisplayW, rec.DisplayH,
                            tx, ty, tw, th,
                            out cell.UserX1, out cell.UserY1,
                            out cell.UserX2, out cell.UserY2);

                        rec.Cells.Add(cell);
                        k++;
                        plan.OutputPageCount++;
                    }
                    plan.SplitPageCount++;
                    plan.Pages.Add(rec);
                }
                return plan;
            }
            catch (Exception ex)
            {
                plan.Error = IsEncryptedOrLocked(bytes, ex) ? ErrEncrypted : ErrCorrupt;
                plan.ErrorDetail = ex.Message;
                // The partial page list is cleared so that a plan carrying an Error never also
                // carries pages or counts.
                plan.Pages.Clear();
                plan.OutputPageCount = plan.SplitPageCount = 0;
                return plan;
            }
            finally
            {
                CloseQuietly(doc);
            }
        }

        // Second half of SplitPdf, split out so a caller can hand over a plan
        // it has already built.
        public static ExportResult ExecuteSplit(byte[] bytes, SplitResult plan,
                                                string inPassword,
                                                PdfSecurityPlan outProtect)
        {
            if (bytes == null || bytes.Length == 0)
                return new ExportResult { Error = ErrCorrupt };
            if (plan == null)
                return new ExportResult { Error = ErrCorrupt };
            // The plan's own error is passed through unchanged. This lets SplitPdf call
            // ExecuteSplit without checking the plan first.
            if (plan.Error != null)
                return new ExportResult { Error = plan.Error, ErrorDetail = plan.ErrorDetail };

            ExportResult res = new ExportResult();
            res.Signed = plan.Signed;

            PdfDocument src = null, dst = null;
            try
            {
                src = OpenForImport(bytes, inPassword);
                // False only if the caller's copy is not this document — refused
                // rather than written, since the page trees would not match.
                if (src.PageCount != plan.SourcePageCount)
                { res.Error = ErrCorrupt; return res; }

                dst = new PdfDocument();
                int k = 0;

                // Bookmarks and page labels need to know where each source page
                // ended up: source page → its output page indices.
                List<PdfPage> outPages = new List<PdfPage>();
                Dictionary<int, int[]> pageOut = new Dictionary<int, int[]>();
                foreach (SplitPage rec in plan.Pages)
                {
                    // The same applies to each source index. An out-of-range index ends the export
                    // instead of throwing.
                    if (rec.SourcePage < 0 || rec.SourcePage >= src.PageCount)
                    { res.Error = ErrCorrupt; return res; }
                    PdfPage srcPage = src.Pages[rec.SourcePage];
                    int srcContents = PageContentCount(srcPage);

                    // A selected page with no cells is copied whole, the same way as an unselected
                    // one.
                    if (!rec.Selected || rec.Cells.Count == 0)
                    {
                        PdfPage op = dst.AddPage(srcPage);
                        RequirePageArtwork(srcContents, op);
                        outPages.Add(op);
                        // A page copied whole maps to exactly one output index. A split page maps
                        // to two, in cell order.
                        pageOut[rec.SourcePage] = new int[] { k };
                        k++;
                        continue;
                    }

                    List<int> cellOut = new List<int>();
                    foreach (PageCell cell in rec.Cells)
                    {
                        PdfPage op = dst.AddPage(srcPage);
                        // AddPage brings the source page along, so each cell starts out as a full
                        // copy. Only its boxes narrow it to the cell.
                        op.Rotate = cell.Rotate;
                        // The cell rectangle in source user space becomes every
                        // page box of the output page.
                        PdfRectangle box = new PdfRectangle(
                            new XPoint(cell.UserX1, cell.UserY1),
                            new XPoint(cell.UserX2, cell.UserY2));
                        // All five boxes get the same rectangle. Otherwise a box carried over from
                        // the source page could still span the uncut page. The rectangle stays in
                        // source user space, so the content stream is reused without any
                        // transform.
                        op.MediaBox = box;
                        op.CropBox  = box;
                        op.TrimBox  = box;
                        op.BleedBox = box;
                        op.ArtBox   = box;

                        // Only split cells filter annotations; a page copied whole keeps all of
                        // them.
                        if (op.HasAnnotations)
                            RemapAnnotations(op, plan, rec, cell);

                        RequirePageArtwork(srcContents, op);
                        outPages.Add(op);
                        cellOut.Add(k);
                        k++;
                    }
                    pageOut[rec.SourcePage] = cellOut.ToArray();
                }
                // Checks that every planned output page was produced. A mismatch means the plan
                // and this document disagree.
                if (k != plan.OutputPageCount) { res.Error = ErrCorrupt; return res; }

                // These must run before BuildMigrationNote, because the note reads the Losses list
                // and the Has/Kept flags that they fill in.
                CopyDocumentInfo(src, dst, res);
                CopyPageLabels(src, dst, pageOut, res);
                CopyOutlines(src, dst, plan, outPages, pageOut, res);
                CopyCatalogFeatures(src, dst, res);
                res.MigrationNote = BuildMigrationNote(res);

                // Protection is applied after every catalog edit and before saving, so the
                // encrypted output includes them.
                PdfSecurityReader.ApplySecuritySettings(dst, outProtect);

                using (MemoryStream ms = new MemoryStream())
                {
                    // The false argument keeps the stream open, so ToArray can still read it
                    // afterwards.
                    dst.Save(ms, false);
                    res.Bytes = ms.ToArray();
                }

                // The written bytes must carry the requested protection.
                string lock_;
                // The saved bytes are reopened and checked. Output whose permissions differ from
                // the request is withheld, and the reason is returned in ErrorDetail.
                if (outProtect != null && !PdfSecurityReader.VerifyPermissions(res.Bytes, outProtect, out lock_))
                {
                    res.Bytes = null;
                    res.Error = ErrProtect;
                    res.ErrorDetail = lock_;
                    return res;
                }

                res.SourcePageCount  = plan.SourcePageCount;
                res.OutputPageCount  = k;
                res.SplitPageCount   = plan.SplitPageCount;
                return res;
            }
            catch (Exception ex)
            {
                // A failed export never returns bytes, even if Save had already produced them.
                res.Bytes = null;
                res.Error = IsEncryptedOrLocked(bytes, ex) ? ErrEncrypted : ErrCorrupt;
                res.ErrorDetail = ex.Message;
                return res;
            }
            finally
            {
                // The output document is closed before the source it imported pages from.
                CloseQuietly(dst);
                CloseQuietly(src);
            }
        }

        public static ExportResult SplitPdf(byte[] bytes, int mode, double cutRatio,
                                            string pageRanges, string inPassword,
                                            PdfSecurityPlan outProtect)
        {
            SplitResult plan = BuildSplitPlan(bytes, mode, cutRatio, pageRanges, inPassword);
            return ExecuteSplit(bytes, plan, inPassword, outProtect);
        }

        // ── Document metadata ────────────────────────────────────────────────
        // PdfSharp's AddPage carries the source page's content, resources and
        // annotations; the document information dictionary is not one of them,
        // so copy the source's strings explicitly.
        internal static void CopyDocumentInfo(PdfDocument src, PdfDocument dst,
                                              ExportResult res)
        {
            try
            {
                PdfDocumentInformation sinfo = src.Info;
                PdfDocumentInformation dinfo = dst.Info;

                if (!string.IsNullOrEmpty(sinfo.Title))    { dinfo.Title    = sinfo.Title;    res.InfoKept++; }
                if (!string.IsNullOrEmpty(sinfo.Author))   { dinfo.Author   = sinfo.Author;   res.InfoKept++; }
                if (!string.IsNullOrEmpty(sinfo.Subject))  { dinfo.Subject  = sinfo.Subject;  res.InfoKept++; }
                if (!string.IsNullOrEmpty(sinfo.Keywords)) { dinfo.Keywords = sinfo.Keywords; res.InfoKept++; }
                if (!string.IsNullOrEmpty(sinfo.Creator))  { dinfo.Creator  = sinfo.Creator;  res.InfoKept++; }

                // Presence is tested on the raw entry, so a date the source never had is not
                // written to the output.
                if (sinfo.Elements["/CreationDate"] != null)
                {
                    dinfo.CreationDate = sinfo.CreationDate;
                    res.InfoKept++;
                }
                if (sinfo.Elements["/ModDate"] != null)
                {
                    dinfo.ModificationDate = sinfo.ModificationDate;
                    res.InfoKept++;
                }

                // Carry the source's Producer string over instead of leaving
                // PdfSharp's own.
                string producer = sinfo.Producer;
                if (!string.IsNullOrEmpty(producer))
                {
                    // Written through Elements directly rather than through a property.
                    dinfo.Elements.SetValue("/Producer", new PdfString(producer));
                    res.ProducerRewritten = true;
                }
            }
            catch
            {
                // Any failure is recorded as a single loss. Fields copied before the failure stay
                // in the output.
                res.Losses.Add(LossInfoWrite);
            }

            // Structure the splitter does not rebuild: XMP metadata and the
            // accessibility structure tree are recorded as lost.
            try
            {
                PdfCatalog catalog = src.Internals != null ? src.Internals.Catalog : null;
                // Only the presence of these entries is checked; nothing is copied.
                if (catalog != null && catalog.Elements["/Metadata"] != null)
                { res.HasXmp = true; res.Losses.Add(LossXmp); }
                if (catalog != null && catalog.Elements["/StructTreeRoot"] != null)
                { res.HasStructTree = true; res.Losses.Add(LossStructTree); }
            }
            catch { }
        }

        // Attachments and document-open behaviour are reported rather than copied;
        // viewer preferences are copied when every entry is plain data.
        internal static void CopyCatalogFeatures(PdfDocument src, PdfDocument dst, ExportResult res)
        {
            PdfDictionary scat, dcat;
            try
            {
                scat = src.Internals != null ? src.Internals.Catalog : null;
                dcat = dst.Internals != null ? dst.Internals.Catalog : null;
            }
            catch { return; }
            if (scat == null || dcat == null) return;

            try
            {
                PdfDictionary names = Deref(scat.Elements["/Names"]) as PdfDictionary;
                if ((names != null && names.Elements["/EmbeddedFiles"] != null) ||
                    scat.Elements["/AF"] != null)
                {
                    res.HasAttachments = true;
                    res.Losses.Add(LossAttachments);
                }
            }
            catch { }
            try
            {
                if (scat.Elements["/OpenAction"] != null)
                {
                    res.HasOpenAction = true;
                    res.Losses.Add(LossOpenAction);
                }
            }
            catch { }
            try
            {
                PdfDictionary prefs = Deref(scat.Elements["/ViewerPreferences"]) as PdfDictionary;
                // A file without viewer preferences records neither a flag nor a loss.
                if (prefs == null) return;

                // An entry that cannot be cloned stops the copy and is
                // reported; the output then carries no viewer preferences.
                res.HasViewerPrefs = true;
                PdfDictionary clean = new PdfDictionary();
                foreach (string key in prefs.Elements.Keys)
                {
                    PdfItem v = CloneViewerPref(prefs.Elements[key], 0);
                    // The first entry that cannot be cloned abandons the whole dictionary. The
                    // partly filled copy is never attached.
                    if (v == null) { res.Losses.Add(LossViewerPrefs); return; }
                    clean.Elements.SetValue(key, v);
                }
                // An empty dictionary is not written, and ViewerPrefsKept stays false.
                if (clean.Elements.Count == 0) return;
                dcat.Elements.SetValue("/ViewerPreferences", clean);
                res.ViewerPrefsKept = true;
            }
            catch
            {
                res.HasViewerPrefs = true;
                res.Losses.Add(LossViewerPrefs);
            }
        }

        // Only data that is safe to reproduce away from the original file: plain
        // values, names and nested containers up to depth 8. Streams and
        // anything unrecognised yield null.
        internal static PdfItem CloneViewerPref(PdfItem v, int depth)
        {
            // Past depth 8, nesting yields null just as an unsupported item does.
            if (v == null || depth > 8) return null;
            // Indirect objects are resolved, so the clone holds values rather than references into
            // the source file.
            v = Deref(v);

            PdfDictionary d = v as PdfDictionary;
            if (d != null)
            {
                PdfDictionary nd = new PdfDictionary();
                foreach (string key in d.Elements.Keys)
                    nd.Elements.SetValue(key, CloneViewerPref(d.Elements[key], depth + 1));
                return nd;
            }

            PdfArray a = v as PdfArray;
            if (a != null)
            {
                PdfArray na = new PdfArray();
                for (int i = 0; i < a.Elements.Count; i++)
                    na.Elements.Add(CloneViewerPref(a.Elements[i], depth + 1));
                return na;
            }

            // Each scalar is a new object, so nothing attached to the output refers to an object
            // owned by the source document.
            if (v is PdfInteger) return new PdfInteger(((PdfInteger)v).Value);
            if (v is PdfReal)    return new PdfReal(((PdfReal)v).Value);
            if (v is PdfName)    return new PdfName(((PdfName)v).Value);
            if (v is PdfString)  return new PdfString(((PdfString)v).Value);
            if (v is PdfBoolean) return new PdfBoolean(((PdfBoolean)v).Value);

            return null; // streams and anything unrecognised
        }

        // PageLabels keys are page indices. Copying /Nums unchanged would label
        // the wrong output pages, so each key is moved to the first output page
        // of its source page. Keys that would not ascend are dropped.
        internal static void CopyPageLabels(PdfDocument src, PdfDocument dst,
            Dictionary<int, int[]> pageOut, ExportResult res)
        {
            PdfDictionary labels;
            try
            {
                PdfCatalog catalog = src.Internals != null ? src.Internals.Catalog : null;
                if (catalog == null) return;
                labels = Deref(catalog.Elements["/PageLabels"]) as PdfDictionary;
            }
            catch { return; }
            if (labels == null) return;

            res.HasPageLabels = true;
            try
            {
                PdfArray nums = Deref(labels.Elements["/Nums"]) as PdfArray;
                if (nums == null) { res.Losses.Add(LossPageLabels); return; }

                PdfArray outNums = new PdfArray();
                int previous = -1;

                // Entries are read in key/label pairs; a trailing unpaired element is ignored.
                for (int p = 0; p + 1 < nums.Elements.Count; p += 2)
                {
                    PdfInteger rawKey = Deref(nums.Elements[p]) as PdfInteger;
                    PdfDictionary rawLabel = Deref(nums.Elements[p + 1]) as PdfDictionary;
                    // A single malformed pair drops all page labels; no partial table is written.
                    if (rawKey == null || rawLabel == null) { res.Losses.Add(LossPageLabels); return; }

                    int[] out_;
                    // A key whose source page has no output mapping is skipped without recording a
                    // loss.
                    if (pageOut.TryGetValue(rawKey.Value, out out_) && out_ != null && out_.Length > 0)
                    {
                        int outKey = out_[0];
                        // Keys must rise strictly. Example: keys 0 and 3 with pages 0 and 1 split
                        // map to 0 and 5 (page 0 → 0, 1; page 1 → 2, 3; page 2 → 4; page 3 → 5). A
                        // label that numbered pages 1, 2, 3 from key 0 now numbers output pages
                        // 0–4 as 1–5.
                        if (outKey > previous)
                        {
                            // Labels are copied with the same plain-data cloner used for viewer
                            // preferences.
                            PdfDictionary label = CloneViewerPref(rawLabel, 0) as PdfDictionary;
                            if (label == null) { res.Losses.Add(LossPageLabels); return; }
                            outNums.Elements.Add(new PdfInteger(outKey));
                            outNums.Elements.Add(label);
                            previous = outKey;
                        }
                    }
                }

                PdfDictionary outLabels = new PdfDictionary();
                outLabels.Elements.SetValue("/Nums", outNums);
                dst.Internals.Catalog.Elements.SetValue("/PageLabels", outLabels);
                res.PageLabelsKept = true;
            }
            catch
            {
                res.Losses.Add(LossPageLabels);
            }
        }

        // For each bookmark, restore the output destination fixed by page order,
        // together with its style and colour.
        private static void CopyOutlines(PdfDocument src, PdfDocument dst, SplitResult plan,
            List<PdfPage> outPages, Dictionary<int, int[]> pageOut, ExportResult res)
        {
            PdfOutlineCollection outlines;
            try { outlines = src.Outlines; } catch { return; }
            if (outlines == null || outlines.Count == 0) return;

            try
            {
                OutlineWalkState guard = new OutlineWalkState();
                guard.Src = src; guard.OutPages = outPages; guard.PageOut = pageOut; guard.Mode = plan.Mode; guard.Res = res;
                // This count uses its own seen set and budget, so it does not spend the budget
                // held in guard for the copy walk.
                res.OutlineTotal = CountOutlines(outlines, 0,
                    new HashSet<PdfOutline>(OutlineReferenceComparer.Instance),
                    new int[] { MaxOutlineNodes }, null);

                for (int i = 0; i < src.PageCount; i++)
                {
                    PdfSharp.Pdf.Advanced.PdfReference r = src.Pages[i].Reference;
                    // Pages are matched by object number only. Outline targets are looked up in
                    // this map, not by object identity.
                    if (r != null) guard.RefToPage[r.ObjectNumber] = i;
                }
                foreach (SplitPage pr in plan.Pages) guard.PlanBySource[pr.SourcePage] = pr;
                CopyOutlineLevel(outlines, dst.Outlines, guard, 0);
                // Nodes cut off by the guard are added to the dropped count, so the note's
                // bookmark total includes them.
                if (guard.GuardDropped > 0) res.OutlineDropped += guard.GuardDropped;
            }
            catch
            {
                // Any failure here still leaves a valid split PDF; the bookmarks
                // that were not added are counted as dropped.
                if (res.OutlineDropped <= 0 && res.OutlineTotal > res.OutlineKept)
                    res.OutlineDropped = res.OutlineTotal - res.OutlineKept;
                if (!res.Losses.Contains(LossOutlineDest)) res.Losses.Add(LossOutlineDest);
            }
        }

        private static void CopyOutlineLevel(PdfOutlineCollection so, PdfOutlineCollection doParent,
            OutlineWalkState g, int depth)
        {
            if (so == null) return;
            // At the depth cap the whole branch is counted as guard-dropped and none of it is
            // copied.
            if (depth >= MaxOutlineDepth)
            {
                AddGuardDropped(g, CountOutlines(so, MaxOutlineNodes));
                return;
            }

            int n;
            try { n = so.Count; } catch { return; }

            for (int i = 0; i < n; i++)
            {
                // Budget is shared across all recursion levels. Once it runs out, this level's
                // remaining siblings are counted as dropped.
                if (g.Budget[0] <= 0)
                {
                    AddGuardDropped(g, n - i);
                    return;
                }

                PdfOutline src;
                try { src = so[i]; } catch { break; }
                if (src == null) continue;

                // A node reached a second time is not copied again. It and its reachable children
                // count as guard-dropped.
                if (!g.Seen.Add(src))
                {
                    AddGuardDropped(g, 1 + CountOutlines(src.Outlines, MaxOutlineNodes));
                    continue;
                }
                // Only nodes seen for the first time spend budget.
                g.Budget[0]--;

                // A bookmark that cannot be placed is dropped together with
                // its children.
                int rowCost = 1 + CountOutlines(src.Outlines, MaxOutlineNodes);
                int srcPage = SourcePageIndexOfOutline(src, g);
                SplitPage rec = srcPage >= 0 ? g.PlanBySource[srcPage] : null;
                int[] cells = srcPage >= 0 ? g.PageOut[srcPage] : null;
                if (rec == null || cells == null || cells.Length == 0)
                { AddOutlineDropped(g, rowCost); continue; }

                // A cell slot is only needed when the page was split into two outputs.
                int slot = (cells.Length > 1) ? CellSlotOfOutline(src, rec, g.Mode) : 0;
                int outPage = cells[Math.Min(slot, cells.Length - 1)];
                if (outPage < 0 || outPage >= g.OutPages.Count)
                { AddOutlineDropped(g, rowCost); continue; }

                PdfOutline dst;
                // A null title becomes an empty string. The bookmark points at the output page
                // with the source's style and colour.
                try { dst = doParent.Add(src.Title ?? "", g.OutPages[outPage], false, src.Style, src.TextColor); }
                catch { AddOutlineDropped(g, rowCost); continue; }

                g.Res.OutlineKept++;
                CopyOutlineAppearance(src, dst);
                // Children are copied under the new node, one level deeper.
                CopyOutlineLevel(src.Outlines, dst.Outlines, g, depth + 1);
            }
        }

        private static void AddOutlineDropped(OutlineWalkState g, int n)
        {
            g.Res.OutlineDropped += n;
            if (!g.Res.Losses.Contains(LossOutlineDest)) g.Res.Losses.Add(LossOutlineDest);
        }

        private static void AddGuardDropped(OutlineWalkState g, int n)
        {
            if (n <= 0) return;
            g.GuardDropped += n;
            if (!g.Res.Losses.Contains(LossOutlineGuard)) g.Res.Losses.Add(LossOutlineGuard);
        }

        /// <summary>
        /// Recursive counter used for the total. budget and overflow are single-element arrays, so
        /// every level shares and updates the same counters. overflow may be null.
        /// </summary>
        private static int CountOutlines(PdfOutlineCollection so, int depth,
            HashSet<PdfOutline> seen, int[] budget, int[] overflow)
        {
            if (so == null) return 0;
            if (depth >= MaxOutlineDepth)
            {
                // The branch below the cap is not copied; its reachable rows
                // go into the overflow count.
                int below = CountOutlines(so, MaxOutlineNodes);
                if (overflow != null) overflow[0] += below;
                return 0;
            }

            int count = 0;
            int n;
            try { n = so.Count; } catch { return 0; }
            for (int i = 0; i < n; i++)
            {
                if (budget[0] <= 0)
                {
                    // Out of budget: the remaining siblings are reported as
                    // omitted.
                    if (overflow != null) overflow[0] += n - i;
                    break;
                }

                PdfOutline src;
                try { src = so[i]; } catch { break; }
                if (src == null) continue;

                // Two parents can link the same dictionary; it is counted
                // only once.
                if (!seen.Add(src)) { if (overflow != null) overflow[0]++; continue; }
                budget[0]--;

                count++;
                count += CountOutlines(src.Outlines, depth + 1, seen, budget, overflow);
            }
            return count;
        }

        // Budgeted count for reporting a branch that cannot be carried. It must
        // not use the full copy budget, or one dropped branch would spend the
        // copy budget belonging to a later sibling branch.
        private static int CountOutlines(PdfOutlineCollection so, int budget)
        {
            if (so == null || budget <= 0) return 0;
            int count = 0;
            HashSet<PdfOutline> seen =
                new HashSet<PdfOutline>(OutlineReferenceComparer.Instance);
            Stack<PdfOutlineCollection> rows = new Stack<PdfOutlineCollection>();
            rows.Push(so);
            // Iterative, so a deep or cyclic chain cannot exhaust the call stack. The result never
            // exceeds budget; with MaxOutlineNodes that is 5000.
            while (rows.Count > 0 && count < budget)
            {
                PdfOutlineCollection level = rows.Pop();
                int n;
                try { n = level.Count; } catch { continue; }
                for (int i = 0; i < n && count < budget; i++)
                {
                    PdfOutline src;
                    try { src = level[i]; } catch { break; }
                    if (src == null) continue;
                    // A repeated node is counted but its children are not pushed again, which ends
                    // cycles.
                    if (!seen.Add(src)) { count++; continue; }
                    count++;
                    try
                    {
                        PdfOutlineCollection children = src.Outlines;
                        if (children != null && children.Count > 0) rows.Push(children);
                    }
                    catch { }
                }
            }
            return count;
        }

        // The bookmark's source page index, or -1. Tries the resolved
        // destination page first, then a /Dest array or a /GoTo action whose
        // first element is a page reference or a page number.
        // The same lookup for a reader outside a split (OutlineHelper).
        internal static int SourcePageIndexOfOutline(PdfOutline src, PdfDocument doc, Dictionary<int, int> refToPage)
        {
            return SourcePageIndexOfOutline(src, new OutlineWalkState { Src = doc, RefToPage = refToPage });
        }

        private static int SourcePageIndexOfOutline(PdfOutline src, OutlineWalkState g)
        {
            try
            {
                PdfPage pg = src.DestinationPage;
                if (pg != null && pg.Reference != null)
                {
                    int at;
                    // When the destination page resolves but is not in this file's page map, the
                    // result is -1 and no fallback is tried.
                    return g.RefToPage.TryGetValue(pg.Reference.ObjectNumber, out at) ? at : -1;
                }
            }
            catch { }

            PdfArray dest = null;
            try
            {
                dest = Deref(src.Elements["/Dest"]) as PdfArray;
                if (dest == null)
                {
                    PdfDictionary action = Deref(src.Elements["/A"]) as PdfDictionary;
                    if (action != null)
                    {
                        PdfName s = Deref(action.Elements["/S"]) as PdfName;
                        string type = s == null ? "" : s.Value;
                        // Both spellings are accepted, since a name's value may or may not carry
                        // the leading slash.
                        if (type == "/GoTo" || type == "GoTo")
                            dest = Deref(action.Elements["/D"]) as PdfArray;
                    }
                }
            }
            catch { }
            if (dest == null || dest.Elements.Count == 0) return -1;

            PdfItem t = dest.Elements[0];
            PdfSharp.Pdf.Advanced.PdfReference pr = t as PdfSharp.Pdf.Advanced.PdfReference;
            if (pr != null)
            {
                int at;
                return g.RefToPage.TryGetValue(pr.ObjectNumber, out at) ? at : -1;
            }
            PdfInteger ti = Deref(t) as PdfInteger;
            // A plain page number is accepted only if it lies within the source page count.
            return (ti != null && ti.Value >= 0 && ti.Value < g.Src.PageCount) ? ti.Value : -1;
        }

        // Which cell of a split page the bookmark points into: its destination
        // point is moved into display space and compared with the resolved cut.
        // Without the coordinate that decides it, the first cell is used.
        private static int CellSlotOfOutline(PdfOutline src, SplitPage pg, int mode)
        {
            double? left = null, top = null;
            try
            {
                switch (src.PageDestinationType)
                {
                    case PdfPageDestinationType.Xyz:
                        if (src.Left.HasValue) left = src.Left;
                        if (src.Top.HasValue) top = src.Top;
                        break;
                    case PdfPageDestinationType.FitH:
                    case PdfPageDestinationType.FitBH:
                        if (src.Top.HasValue) top = src.Top;
                        break;
                    case PdfPageDestinationType.FitV:
                    case PdfPageDestinationType.FitBV:
                        if (src.Left.HasValue) left = src.Left;
                        break;
                    case PdfPageDestinationType.FitR:
                        if (src.Left.HasValue && src.Top.HasValue
                            && !double.IsNaN(src.Right) && !double.IsNaN(src.Bottom))
                        {
                            // A FitR destination is placed by the centre of its rectangle.
                            left = (src.Left.Value + src.Right) / 2.0;
                            top = (src.Top.Value + src.Bottom) / 2.0;
                        }
                        break;
                }
            }
            catch { return 0; }

            bool horizontal = mode == ModeLeftRight;
            // At /Rotate 90 or 270, the display horizontal runs along user y. So Top decides a
            // left/right split there, and Left decides a top/bottom split.
            if ((pg.Rotate % 180 == 0 ? horizontal : !horizontal) ? !left.HasValue : !top.HasValue)
                return 0;

            double dx, dy;
            RotatePointForPage(pg.Rotate / 90, pg.SrcX1, pg.SrcY1, pg.DisplayW, pg.DisplayH,
                left ?? 0.0, top ?? 0.0, out dx, out dy);
            // A point exactly on the cut goes to the first cell, the same rule RemapAnnotations
            // uses.
            return (horizontal ? dx : dy) <= pg.CutDisplay ? 0 : 1;
        }

        private static void CopyOutlineAppearance(PdfOutline a, PdfOutline b)
        {
            // If the destination type cannot be set, no coordinates are copied either.
            try { b.PageDestinationType = a.PageDestinationType; } catch { return; }
            try
            {
                // Coordinates are copied unchanged. The output page boxes lie in the source user
                // space, so the same numbers still point at the same spot.
                if (a.Left.HasValue)    b.Left   = a.Left;
                if (a.Top.HasValue)     b.Top    = a.Top;
                if (!double.IsNaN(a.Right))  b.Right  = a.Right;
                if (!double.IsNaN(a.Bottom)) b.Bottom = a.Bottom;
                if (a.Zoom.HasValue)    b.Zoom   = a.Zoom;
            }
            catch { }
        }

        private static PdfItem Deref(PdfItem item)
        {
            PdfSharp.Pdf.Advanced.PdfReference r = item as PdfSharp.Pdf.Advanced.PdfReference;
            if (r == null) return item;
            return r.Value;
        }

        // Tries the password first, then opens without one.
        private static PdfDocument OpenForImport(byte[] bytes, string password)
        {
            if (!string.IsNullOrEmpty(password))
            {
                try
                {
                    // Import mode is what lets AddPage take these pages into a new document. A
                    // wrong password falls through to the attempt without one, and that attempt's
                    // exception is what reaches the caller.
                    return PdfReader.Open(new MemoryStream(bytes, false), password, PdfDocumentOpenMode.Import);
                }
                catch { }
            }
            return PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
        }

        // 0, 90, 180 or 270.
        private static int NormalizeRotate(int rotate)
        {
            // Examples: -90 becomes 270, 450 becomes 90, and 135 becomes 90 because partial turns
            // are dropped.
            return ((rotate % 360 + 360) % 360) / 90 * 90;
        }

        // The visible page rectangle: the media box, narrowed to the crop box
        // when the crop box overlaps it by at least 1pt each way.
        private static void SourcePageMetrics(PdfPage page,
            out double x1, out double y1, out double x2, out double y2)
        {
            PdfRectangle media = page.MediaBox;
            double mx1 = Math.Min(media.X1, media.X2);
            double mx2 = Math.Max(media.X1, media.X2);
            double my1 = Math.Min(media.Y1, media.Y2);
            double my2 = Math.Max(media.Y1, media.Y2);
            x1 = mx1;
            x2 = mx2;
            y1 = my1;
            y2 = my2;
            try
            {
                if (page.HasCropBox && page.CropBox != null)
                {
                    PdfRectangle crop = page.CropBox;
                    // The crop box is intersected with the media box. Example: media 0–612 and
                    // crop 50–700 give 50–612.
                    double cx1 = Math.Max(mx1, Math.Min(crop.X1, crop.X2));
                    double cx2 = Math.Min(mx2, Math.Max(crop.X1, crop.X2));
                    double cy1 = Math.Max(my1, Math.Min(crop.Y1, crop.Y2));
                    double cy2 = Math.Min(my2, Math.Max(crop.Y1, crop.Y2));
                    // An overlap under 1pt in either direction falls back to the full media box.
                    if (cx2 - cx1 >= 1.0 && cy2 - cy1 >= 1.0)
                    {
                        x1 = cx1;
                        x2 = cx2;
                        y1 = cy1;
                        y2 = cy2;
                    }
                }
            }
            catch { }
        }

        private static bool HasAcroForm(PdfDocument doc)
        {
            try
            {
                PdfCatalog catalog = doc.Internals == null ? null : doc.Internals.Catalog;
                if (catalog == null) return false;
                // A file whose catalog cannot be read is treated as having no form.
                return catalog.Elements.GetDictionary("/AcroForm") != null;
            }
            catch
            {
                return false;
            }
        }

        private static int PageContentCount(PdfPage page)
        {
            try
            {
                PdfContents contents = page.Contents;
                // Counts the entries of the page's content array; a page whose contents cannot be
                // read counts as 0.
                return contents == null ? 0 : contents.Elements.Count;
            }
            catch
            {
                return 0;
            }
        }

        // A source page with content must not come out as an empty page.
        private static void RequirePageArtwork(int srcContents, PdfPage op)
        {
            if (srcContents <= 0) return;
            // The exception is caught by ExecuteSplit and becomes an error result, so no file is
            // written.
            if (PageContentCount(op) <= 0)
                throw new InvalidOperationException("页框改完了，但内容流没有跟过来；已放弃写出。");
        }

        // Keeps only the annotations whose centre lies in this cell's half of
        // the source page; unreadable ones are removed.
        private static void RemapAnnotations(PdfPage op, SplitResult plan, SplitPage rec, PageCell cell)
        {
            PdfAnnotations anns = op.Annotations;
            // Walks backwards so RemoveAt does not shift entries that have not yet been visited.
            for (int i = anns.Elements.Count - 1; i >= 0; i--)
            {
                PdfAnnotation ann = anns[i];
                if (ann == null)
                {
                    anns.Elements.RemoveAt(i);
                    continue;
                }

                double x1, y1, x2, y2;
                if (!PdfAnnotationImport.TryRect(ann, out x1, out y1, out x2, out y2))
                {
                    anns.Elements.RemoveAt(i);
                    continue;
                }

                double dx, dy;
                RotatePointForPage(rec.Rotate / 90, rec.SrcX1, rec.SrcY1, rec.DisplayW, rec.DisplayH,
                    (x1 + x2) / 2.0, (y1 + y2) / 2.0, out dx, out dy);
                // The annotation rectangle's centre decides which half keeps it. A centre exactly
                // on the cut stays with the first half.
                bool firstHalf = plan.Mode == 0 ? dx <= rec.CutDisplay : dy <= rec.CutDisplay;
                if (firstHalf != (cell.IndexInPage == 0))
                    anns.Elements.RemoveAt(i);
            }
        }

        private static bool IsEncryptedOrLocked(byte[] bytes, Exception ex)
        {
            // Any "/Encrypt" byte sequence in the file classifies the failure as encryption,
            // whatever the exception says.
            if (ContainsAscii(bytes, "/Encrypt")) return true;
            // Checks the exception and at most three inner exceptions.
            for (int i = 0; ex != null && i < 4; i++, ex = ex.InnerException)
            {
                string msg = ex.Message ?? "";
                if (msg.IndexOf("encrypt", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (msg.IndexOf("口令", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        private static bool ContainsAscii(byte[] data, string token)
        {
            if (data == null || token == null || token.Length == 0) return false;
            int len = token.Length;
            for (int at = 0; at + len <= data.Length; at++)
            {
                // Each byte is compared with a UTF-16 char, so only ASCII tokens can match.
                if (data[at] != token[0]) continue;
                bool match = true;
                for (int j = 1; j < len; j++)
                {
                    if (data[at + j] != token[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return true;
            }
            return false;
        }

        private static void CloseQuietly(PdfDocument doc)
        {
            if (doc == null) return;
            // Exceptions while closing are ignored so that cleanup cannot replace the result being
            // returned.
            try { doc.Close(); } catch { }
        }

        // Reference identity for outline nodes.
        private sealed class OutlineReferenceComparer : IEqualityComparer<PdfOutline>
        {
            public static readonly OutlineReferenceComparer Instance = new OutlineReferenceComparer();
            /// <summary>
            /// Reference identity means two outline objects with equal contents stay distinct
            /// entries.
            /// </summary>
            public bool Equals(PdfOutline a, PdfOutline b) { return ReferenceEquals(a, b); }

            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps it
            /// consistent with ReferenceEquals.
            /// </summary>
            public int GetHashCode(PdfOutline o)
            { return RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>
        /// One instance per CopyOutlines call. Seen and Budget span the whole copy walk, so the
        /// limits apply to the file rather than to each branch.
        /// </summary>
        private sealed class OutlineWalkState
        {
            public PdfDocument Src;
            public List<PdfPage> OutPages;
            public Dictionary<int, int[]> PageOut;
            public int Mode;
            public ExportResult Res;
            public int GuardDropped;
            public Dictionary<int, int> RefToPage = new Dictionary<int, int>();
            public Dictionary<int, SplitPage> PlanBySource = new Dictionary<int, SplitPage>();
            public HashSet<PdfOutline> Seen =
                new HashSet<PdfOutline>(OutlineReferenceComparer.Instance);
            /// <summary>
            /// A single 5000-node copy budget shared by every level of the walk.
            /// </summary>
            public int[] Budget = new int[] { MaxOutlineNodes };
        }
    }
}
