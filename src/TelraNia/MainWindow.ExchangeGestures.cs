/*
 * Moves the open document's annotation objects out to a text package (.annox) and back in. Export
 * gathers objects and page frames, has DocumentPackage turn them into records, optionally clears
 * stamp and signature images, then serializes and writes the file. Import reads and parses a
 * package, places each record on a page and rescales it from the source frame to the target frame.
 * It then pulls each page's group inside the page and records one undo command for the whole
 * batch. Before touching objects, both paths cancel paste mode, commit the pending property undo
 * and save page data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Editing;
using Licensing;
using Microsoft.Win32;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Each check returns early with a message. Nothing is written unless the user picks a
        /// target in the save dialog and both packaging and writing succeed.
        /// </summary>
        private void BtnExportObjects_Click(object sender, RoutedEventArgs e)
        {
            if (!HasOpenDocument)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再导出它上面的对象。"), Localizer.T("提示"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Clear transient editing state (paste preview, pending property undo, current page
            // data) before the objects and frames are gathered.
            if (_pasteMode) CancelPaste();
            CommitPendingPropUndo();
            SavePageData();
            int pageCount = ExchangePageCount();
            var frames = BuildPageFrames(pageCount);
            var objects = ExchangeObjectsOnPages();
            // This first check finds no objects at all. The second check, after ExportVisuals,
            // handles objects that exist but none of which could be turned into a record.
            if (objects.Count == 0)
            {
                UiMessageBox.ShowSuppressible(this, Localizer.T("当前文档上还没有可导出的对象。标注、文本、图形、图章、符号、拭除都算，PDF 自带的正文不算。"), Localizer.T("没有可导出的对象"), "object_export_empty", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
                return;
            }
            var result = DocumentPackage.ExportVisuals(objects, frames);
            if (result.Records.Count == 0)
            {
                // The unknown-type wording is used only when at least one object was skipped for
                // that reason. The whole-page watermark line is added in either case.
                string message = result.SkippedUnknownType > 0
                    ? Localizer.T("文档上的对象这一版都不认识，一个也导不出来（可能这份文件由更新的版本写出）。")
                    : Localizer.T("文档上没有可导出的对象（标注、文本、图形、图章、符号、拭除都算，PDF 自带的正文不算）。");
                if (result.SkippedWatermark > 0)
                    message = message + "\n" + Localizer.Tf("页面上有整页水印 {0} 枚，它不进对象包——那是整页的版面，不是一个个对象。", new object[] { result.SkippedWatermark });
                UiMessageBox.Show(this, message, Localizer.T("没有可导出的对象"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // HasAsset counts only records with a non-empty image string. The options dialog
            // appears only if at least one stamp or signature image exists, and both kinds default
            // to included.
            int stampCount = result.Records.Count(r => HasAsset(r, "StampImage"));
            int signCount = result.Records.Count(r => HasAsset(r, "SignImage"));
            bool includeStamp = true;
            bool includeSign = true;
            if (stampCount > 0 || signCount > 0)
            {
                // Options are added stamp first, then signature, and only for kinds that are
                // present. The picks are read back in the same order through k. For example, if
                // only signatures exist, options has one entry and picks[0] sets includeSign.
                var options = new List<ExportOptionsDialog.Option>();
                if (stampCount > 0)
                {
                    options.Add(new ExportOptionsDialog.Option
                    {
                        Label = Localizer.Tf("图片图章（{0} 枚）", new object[] { stampCount })
                    });
                }
                if (signCount > 0)
                {
                    options.Add(new ExportOptionsDialog.Option
                    {
                        Label = Localizer.Tf("个人手写签名图像（{0} 张）", new object[] { signCount }),
                        Warning = Localizer.T("外发给第三方时请谨慎勾选，防止签名被盗用")
                    });
                }
                bool[] picks = ExportOptionsDialog.Ask(this, Localizer.T("导出对象"), Localizer.T("这份文档里有图片图章 / 手写签名图像。勾上的会以 Base64 直接写进 .annox 文件；不勾的只导出位置与文字，不带图像。"), options);
                // A null result means the dialog was cancelled, so the export stops before
                // anything is stripped or saved.
                if (picks == null) return;
                int k = 0;
                if (stampCount > 0) includeStamp = picks[k++];
                if (signCount > 0) includeSign = picks[k++];
            }

            // StripAsset changes result.Records in place before serialization, so unchecked images
            // never reach the file. The returned counts are passed to the report.
            int strippedStamp = 0;
            int strippedSign = 0;
            if (!includeStamp) strippedStamp = StripAsset(result, "StampImage");
            if (!includeSign) strippedSign = StripAsset(result, "SignImage");

            var dlg = new SaveFileDialog
            {
                Filter = ObjectPackFilter,
                Title = Localizer.T("导出对象"),
                FileName = ExchangeFileNameBase,
                AddExtension = true,
                DefaultExt = "annox"
            };
            if (dlg.ShowDialog(this) != true) return;

            // PageCount is the same value used to build the frames. DocName stays empty when the
            // document has no opened file path.
            var meta = new DocumentPackage.PackageMeta
            {
                AppVersion = "1.0.4",
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DocType = ExchangeDocType,
                DocName = string.IsNullOrEmpty(_openedFilePath) ? "" : Path.GetFileName(_openedFilePath),
                PageCount = pageCount
            };
            string text;
            // Packaging and writing are caught separately, so the message prefix tells a
            // serialization error apart from a file write error.
            try
            {
                text = DocumentPackage.SerializePackage(meta, frames, result.Records);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("对象打包失败：{0}", new object[] { ex.Message }), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                WriteExchangeText(dlg.FileName, text);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("写不出这个文件：{0}", new object[] { ex.Message }), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The summary box can be suppressed under the key "object_exported".
            UiMessageBox.ShowSuppressible(this, ExportReport(result, dlg.FileName, strippedStamp, strippedSign), Localizer.T("对象已导出"), "object_exported", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
        }

        /// <summary>
        /// Returns true only for a non-null record whose field exists and holds a non-empty string.
        /// A null value, such as one left by StripAsset, or a value that is not a string gives
        /// false.
        /// </summary>
        private static bool HasAsset(DocumentPackage.ObjectRecord r, string field)
        {
            if (r != null && r.Fields.TryGetValue(field, out object value) && value is string s)
                return s.Length > 0;
            return false;
        }

        /// <summary>
        /// Maps the image field to its Use flag ("UseImageStamp" or "UseImageSign"). Every record
        /// holding the field has its image set to null and its "&lt;field&gt;Path" set to "". The
        /// Use flag is set to false wherever that key exists, even if the record has no image
        /// field. Only records that had a non-empty image are counted. Example: three records with
        /// StampImage, one of them empty, are all cleared and the method returns 2.
        /// </summary>
        private static int StripAsset(DocumentPackage.ExportResult rep, string field)
        {
            string useKey = field == "StampImage" ? "UseImageStamp" : "UseImageSign";
            int stripped = 0;
            foreach (var rec in rep.Records)
            {
                if (rec == null) continue;
                if (rec.Fields.ContainsKey(field))
                {
                    if (HasAsset(rec, field)) stripped++;
                    rec.Fields[field] = null;
                    rec.Fields[field + "Path"] = "";
                }
                if (rec.Fields.ContainsKey(useKey))
                    rec.Fields[useKey] = false;
            }
            return stripped;
        }

        /// <summary>
        /// Re-renders every BaseVisual except PdfElementVisual, then invalidates the canvas,
        /// updates the page grid layout and refreshes the selection status. Any exception is
        /// swallowed, so a redraw problem does not stop the import report from showing.
        /// </summary>
        private void RefreshCanvasAfterImport()
        {
            try
            {
                if (MainCanvas == null) return;
                foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                {
                    if (!(v is PdfElementVisual)) v.Render();
                }
                MainCanvas.InvalidateVisual();
                if (PageGrid != null) PageGrid.UpdateLayout();
                UpdateSelectionStatus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The page count is the number of distinct page indexes among the records, so records on
        /// pages 0, 0 and 3 give 2. The image-size note appears only if some record still carries
        /// an image after stripping.
        /// </summary>
        private string ExportReport(DocumentPackage.ExportResult rep, string path, int strippedStamp = 0, int strippedSign = 0)
        {
            int pages = rep.Records.Select(r => r.Page).Distinct().Count();
            var sb = new StringBuilder();
            sb.Append(Localizer.Tf("已导出 {0} 个对象，分布在 {1} 页。", new object[] { rep.Records.Count, pages }));
            sb.Append('\n').Append(Localizer.Tf("文档类型：{0}\u3000页数：{1}", new object[] { DocTypeLabel, ExchangePageCount() }));
            if (rep.SkippedUnknownType > 0)
                sb.Append('\n').Append(Localizer.Tf("这一版不认识、没有导出的对象：{0} 个。", new object[] { rep.SkippedUnknownType }));
            if (rep.SkippedWatermark > 0)
                sb.Append('\n').Append(Localizer.Tf("整页水印：{0} 枚不进对象包（它是整页版面，不是对象；要水印请导出 PDF 或图片）。", new object[] { rep.SkippedWatermark }));
            if (rep.ImageEncodeFailed > 0)
                sb.Append('\n').Append(Localizer.Tf("图片编不出字节、只带走位置和大小的对象：{0} 个。", new object[] { rep.ImageEncodeFailed }));
            if (rep.Records.Any(r => HasAsset(r, "StampImage") || HasAsset(r, "SignImage")))
                sb.Append('\n').Append(Localizer.T("包里的图片是等比压缩后的缩略图（最长边不超过 2048 像素、PNG 不超过 900 KB），用于屏幕查看与普通打印；需要原始像素时请单独带走图片文件。"));
            if (strippedStamp > 0)
                sb.Append('\n').Append(Localizer.Tf("按您的选择没有带上图像的图片图章：{0} 枚（位置与文字照常导出）。", new object[] { strippedStamp }));
            if (strippedSign > 0)
                sb.Append('\n').Append(Localizer.Tf("按您的选择没有带上图像的手写签名：{0} 处（位置与文字照常导出）。", new object[] { strippedSign }));
            sb.Append('\n').Append(Localizer.Tf("文件：{0}", new object[] { path }));
            return sb.ToString();
        }

        private void BtnImportObjects_Click(object sender, RoutedEventArgs e)
        {
            if (!HasOpenDocument)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再把对象导入进来。"), Localizer.T("提示"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Import is refused while the canvas has no positive size or is not visible.
            if (CanvasBorder.Width <= 0 || CanvasBorder.Height <= 0 || CanvasBorder.Visibility != Visibility.Visible)
            {
                UiMessageBox.Show(this, Localizer.T("当前页还没有显示出来，等页面出来再导入对象。"), Localizer.T("提示"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dlg = new OpenFileDialog
            {
                Filter = ObjectPackFilter,
                Title = Localizer.T("导入对象"),
                CheckFileExists = true,
                Multiselect = false
            };
            if (dlg.ShowDialog(this) != true) return;
            // If reading fails with an empty error string, the handler returns without showing
            // anything.
            if (!TryReadExchangeText(dlg.FileName, out string text, out string error))
            {
                if (!string.IsNullOrEmpty(error))
                    UiMessageBox.Show(this, error, Localizer.T("导入失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DocumentPackage.PackageData package;
            // FormatErr is caught first and its message is shown as is. Any other exception gets a
            // generic "not a recognizable object package" prefix.
            try
            {
                package = DocumentPackage.ReadPackage(text);
            }
            catch (JsonCodec.FormatErr ex)
            {
                UiMessageBox.Show(this, ex.Message, Localizer.T("这份文件读不进去"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("这份文件不是能认的对象包：{0}", new object[] { ex.Message }), Localizer.T("这份文件读不进去"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An empty package is rejected before any editing state is cleared, so the document is
            // left untouched.
            if (package.Records.Count == 0)
            {
                UiMessageBox.Show(this, Localizer.T("这份对象包里没有一个对象是本软件认得的。"), Localizer.T("没有可导入的对象"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_pasteMode) CancelPaste();
            CommitPendingPropUndo();
            SavePageData();
            // Page data is saved again, the document marked dirty and the canvas redrawn only when
            // at least one object was added.
            int imported = ImportObjectBundle(package, out string report);
            if (imported > 0)
            {
                SavePageData();
                MarkDirty();
                RefreshCanvasAfterImport();
            }
            UiMessageBox.ShowSuppressible(this, report,
                imported > 0 ? Localizer.T("对象已导入") : Localizer.T("没有导入任何对象"),
                imported > 0 ? "object_imported" : "object_import_empty",
                MessageBoxButton.OK,
                imported > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning,
                MessageBoxResult.OK, null);
        }

        /// <summary>
        /// Places package records onto pages and returns how many visuals were added. It writes a
        /// multi-line summary to report. Records whose page is missing are relocated or dropped
        /// according to one prompt. Each record is rescaled to its target page and built into a
        /// visual. Each page's group is clamped into the page, then everything is added and
        /// recorded as a single undoable action.
        /// </summary>
        private int ImportObjectBundle(DocumentPackage.PackageData b, out string report)
        {
            int pageCount = ExchangePageCount();
            var frames = BuildPageFrames(pageCount);
            // A negative current page falls back to page 0.
            int fallbackPage = _currentPage >= 0 ? _currentPage : 0;
            var outOfRange = b.Records.Where(r => r.Page < 0 || r.Page >= pageCount).ToList();
            // The default answer is Yes, so with no out-of-range records every record keeps its
            // own page. Cancel returns 0 before anything is built.
            MessageBoxResult answer = MessageBoxResult.Yes;
            if (outOfRange.Count > 0)
            {
                // The deepest page is shown 1-based. Example: a record on page index 7 in a 5-page
                // document reports page 8 against 5 pages.
                int deepest = outOfRange.Max(r => r.Page) + 1;
                answer = UiMessageBox.Show(this,
                    Localizer.Tf("这份对象包里有 {0} 个对象所在的页在当前文档不存在——包里最深到第 {1} 页，当前文档只有 {2} 页。", new object[] { outOfRange.Count, deepest, pageCount })
                        + "\n" + Localizer.T("把它们都放到当前页（界面正在显示的那一页）吗？选「否」就丢掉这些对象、其余照常导入；选「取消」这次导入整个作废。"),
                    Localizer.T("页数不够"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    report = Localizer.T("已取消，没有导入任何对象。");
                    return 0;
                }
            }

            var byPage = new Dictionary<int, List<BaseVisual>>();
            var scalesByPage = new Dictionary<int, List<string>>();
            int dropped = 0;
            int failed = 0;
            string firstError = null;
            foreach (var rec in b.Records)
            {
                int page = rec.Page;
                // An out-of-range record is dropped on No. On Yes it moves to the fallback page.
                if (page < 0 || page >= pageCount)
                {
                    if (answer == MessageBoxResult.No)
                    {
                        dropped++;
                        continue;
                    }
                    page = fallbackPage;
                }
                // The source frame is looked up by the record's original page, not the relocated
                // one, so scaling reflects where the object came from. If the package has no frame
                // for that page, null is passed.
                if (!b.Frames.TryGetValue(rec.Page, out var sourceFrame)) sourceFrame = null;
                var targetFrame = frames[page];
                try
                {
                    // ScaleMeasures changes rec.Fields in place before the visual is built. A null
                    // visual and a thrown exception both count as failed, and only the first
                    // reason is kept for the report.
                    double scale = DocumentPackage.GetPageScaleRatio(sourceFrame, targetFrame);
                    DocumentPackage.ScaleMeasures(rec.TypeName, rec.Fields, scale);
                    BaseVisual visual = DocumentPackage.CreateVisualFromRecord(rec.TypeName, rec.Fields, out string why);
                    if (visual == null)
                    {
                        failed++;
                        if (firstError == null) firstError = why;
                        continue;
                    }
                    // The first visual on a page creates both lists together, so every byPage key
                    // also has a scalesByPage entry.
                    if (!byPage.TryGetValue(page, out var list))
                    {
                        list = new List<BaseVisual>();
                        byPage[page] = list;
                        scalesByPage[page] = new List<string>();
                    }
                    list.Add(visual);
                    // The scale is formatted with up to four decimals in invariant culture and
                    // kept once per page. For example, 1.333333 becomes "1.3333" and 1.0 becomes
                    // "1".
                    string scaleText = scale.ToString("0.####", CultureInfo.InvariantCulture);
                    if (!scalesByPage[page].Contains(scaleText)) scalesByPage[page].Add(scaleText);
                }
                catch (Exception ex)
                {
                    failed++;
                    if (firstError == null) firstError = ex.Message;
                }
            }

            var added = new List<KeyValuePair<int, BaseVisual>>();
            int clampedPages = 0;
            // Pages are handled in ascending order. Each whole group is clamped to the page canvas
            // size. Clamping is detected by comparing the first visual's bounds before and after,
            // with a 0.5 tolerance, and the count is per page, not per object.
            foreach (var kv in byPage.OrderBy(p => p.Key))
            {
                var group = kv.Value;
                var frame = frames[kv.Key];
                double left = group.Count > 0 ? group[0].GetBounds().Left : 0;
                double top = group.Count > 0 ? group[0].GetBounds().Top : 0;
                ClampGroupToPage(group, frame.CanvasW, frame.CanvasH);
                if (group.Count > 0)
                {
                    if (Math.Abs(group[0].GetBounds().Left - left) > 0.5 || Math.Abs(group[0].GetBounds().Top - top) > 0.5)
                        clampedPages++;
                }
                foreach (var v in group)
                {
                    // Each visual is added to its page and remembered with its page index for the
                    // undo command.
                    AddOwnedToPage(kv.Key, v);
                    added.Add(new KeyValuePair<int, BaseVisual>(kv.Key, v));
                }
            }
            if (added.Count > 0)
            {
                // The snapshot is copied so the command owns its own list. The first action
                // removes every imported visual from its page and the second adds them all back.
                // The command is recorded after the objects are already on their pages.
                var snap = added.ToList();
                Record(new AnnotationActionCommand(
                    () => { foreach (var kv in snap) RemoveOwnedFromPage(kv.Key, kv.Value); },
                    () => { foreach (var kv in snap) AddOwnedToPage(kv.Key, kv.Value); }));
            }

            var sb = new StringBuilder();
            // Page numbers in the per-page lines are shown 1-based. The page total is the number
            // of pages that received at least one visual.
            sb.Append(Localizer.Tf("已导入 {0} 个对象，分布在 {1} 页。", new object[] { added.Count, byPage.Count }));
            foreach (var kv in byPage.OrderBy(p => p.Key))
            {
                sb.Append('\n').Append(Localizer.Tf("第 {0} 页：{1} 个，比例 ×{2}", new object[] { kv.Key + 1, kv.Value.Count, string.Join(" / ", scalesByPage[kv.Key]) }));
            }
            if (dropped > 0)
                sb.Append('\n').Append(Localizer.Tf("当前文档没有对应的页、按您选的「否」丢掉的对象：{0} 个。", new object[] { dropped }));
            if (failed > 0)
            {
                sb.Append('\n').Append(Localizer.Tf("没能建起来的对象：{0} 个。", new object[] { failed }));
                if (!string.IsNullOrEmpty(firstError)) sb.Append('\n').Append(firstError);
            }
            if (clampedPages > 0)
                sb.Append('\n').Append(Localizer.Tf("有 {0} 页的对象超出页面范围，已整组拉回页面内。", new object[] { clampedPages }));
            // At most six package notes are listed. For example, nine notes produce six lines plus
            // a line counting the other 3.
            foreach (string note in b.Notes.Take(6))
                sb.Append('\n').Append(note);
            if (b.Notes.Count > 6)
                sb.Append('\n').Append(Localizer.Tf("另有 {0} 条同类提示没有逐条列出。", new object[] { b.Notes.Count - 6 }));
            report = sb.ToString();
            // The returned count excludes dropped and failed records.
            return added.Count;
        }
    }
}
