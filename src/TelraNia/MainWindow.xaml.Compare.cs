/*
 * Compares two documents page by page and turns the differences into on-screen highlights,
 * revision clouds or a CSV change list; it also decides how a derived PDF export treats the source
 * file's encryption. In cross-format mode, both sides are rendered as bitmaps of the same size and
 * diffed pixel by pixel. DXF-to-DXF mode instead pairs drawing entities. Both scan paths add to
 * _cmpCounts for every result, add only non-identical results to _cmpItems up to CompareMaxItems,
 * and set _cmpTruncated once that cap is reached. The highlight, cloud and CSV code then read
 * _cmpItems, either directly or through the indexes held in _cmpVisible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Licensing;
using Rendering;
using PdfTools;
using History;
using Editing;
using Microsoft.Win32;
using CompareOptions = Licensing.CompareOptions;

namespace TelraNia
{
    public partial class MainWindow
    {
        // A 与 B 的"跨格式"比对。当 B 是 PDF/图片/向量时进来：不再要求两边能按自己的流程读成
        // 图元列表（那条路子只接受 DXF），而是把两边都按当前页渲染成位图，逐像素做差。

        private void CompareScanCrossPageCore(int pi)
        {
            // When the page size cannot be read, the page is only recorded in _cmpFailedPages, and
            // no diff item or count is added for it.
            if (!TryGetComparePageSize(pi, out double wa, out double ha))
            {
                _cmpFailedPages.Add(pi);
                return;
            }
            // B 侧页不存在（多出来的一页）→ 只可能是 A 侧的内容
            if (_cmpKindB == "pdf" && pi >= _cmpCountB)
            {
                // Page indexes are zero-based, so with a three-page B, pages 3 and up land here.
                // Math.Max keeps a negative count from being shown in the message.
                AddCrossWholePage(pi, wa, ha, DiffKind.OnlyInA,
                    Localizer.Tf("B 没有这一页（B 共 {0} 页）", Math.Max(0, _cmpCountB)));
                return;
            }
            // B 是单页来源（图片 / 向量），多出来的页只有 A 侧的内容
            if ((_cmpKindB == "image" || _cmpKindB == "vector") && pi > 0)
            {
                // Image and vector sources are treated as a single page 0, so every later page of
                // A is reported as present only in A.
                AddCrossWholePage(pi, wa, ha, DiffKind.OnlyInA, Localizer.T("B 只有一页，这一页没有对应内容"));
                return;
            }
            // 按页幅缩到一个合适的渲染尺寸：太大慢，太小看不清
            double s = CmpTextBodyMaxEdgePx / Math.Max(wa, ha);
            int tw = Math.Max(1, (int)Math.Round(wa * s));
            int th = Math.Max(1, (int)Math.Round(ha * s));
            // Falls back to the default options when none are set, so the flags read below always
            // have a value.
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;

            // --- 版面落差抹平：取齐页幅下的整体错位 ---
            BitmapSource wholeA = RenderCrossA(pi, tw, th);
            BitmapSource wholeB = RenderCrossB(pi, tw, th);
            // A render or pixel-extraction failure on either side marks the whole page as failed
            // and nothing is diffed.
            if (!TryGetBgra(wholeA, out int wAw, out int wAh, out byte[] pAw)
                || !TryGetBgra(wholeB, out int wBw, out int wBh, out byte[] pBw))
            {
                _cmpFailedPages.Add(pi);
                return;
            }
            if (opt.AutoAlign && !_cmpAutoAligned) // latch once per run even on failure
            {
                _cmpAutoAligned = true;
                // B is rendered again with only the user's manual offset, so the shift that
                // FindOffset measures is relative to that offset and not to a previous automatic
                // result.
                BitmapSource wholeBU = RenderCrossB(pi, tw, th, _cmpUserOffX, _cmpUserOffY);
                if (wholeBU != null && TryGetBgra(wholeBU, out int bw, out int bh, out byte[] bb)
                    && ImageDiffAnalyzer.FindOffset(pAw, wAw, wAh, bb, bw, bh, out double adx, out double ady, 6))
                {
                    // FindOffset returns the shift as a fraction of the bitmap, so it is
                    // multiplied by the page size in page units. For example, adx = 0.01 on a page
                    // with wa = 600 moves OffsetX 6 units below the user offset. The value is
                    // written into _cmpOpt, so later pages and later renders of B use it.
                    _cmpOpt.OffsetX = _cmpUserOffX - adx * wa;
                    _cmpOpt.OffsetY = _cmpUserOffY - ady * ha;
                    // B is rendered once more with the new offset. If that render fails, the
                    // offset goes back to the user's value, so no automatic shift is kept that was
                    // never applied to any pixels.
                    var wholeB2 = RenderCrossB(pi, tw, th);
                    if (wholeB2 != null && TryGetBgra(wholeB2, out wBw, out wBh, out pBw))
                        wholeB = wholeB2;
                    else
                    {
                        _cmpOpt.OffsetX = _cmpUserOffX;
                        _cmpOpt.OffsetY = _cmpUserOffY;
                    }
                }
            }
            // Otsu binarization runs in place on both arrays, after alignment and before the diff.
            // Anti-aliasing and grey-level noise then no longer count as differences.
            if (opt.ScanBw)
            {
                ImageDiffAnalyzer.BinarizeOtsu(pAw);
                ImageDiffAnalyzer.BinarizeOtsu(pBw);
            }
            // 只给当前页持久挂一份渲染图
            if (pi == _currentPage) { _cmpCrossB = wholeB; _cmpCrossBPage = pi; }
            // A null result means the images could not be compared (for example, sizes that cannot
            // be matched), so the page is counted as failed rather than identical.
            ImageDiffAnalyzer.DiffResult ch = ImageDiffAnalyzer.Compare(pAw, wAw, wAh, pBw, wBw, wBh);
            if (ch == null)
            {
                _cmpFailedPages.Add(pi);
                return;
            }
            var items = new List<DiffItem>();
            if (ch.Regions.Count > 0)
            {
                int cm = ch.Regions.Count;
                for (int k = 0; k < cm; k++)
                {
                    // Regions are fractions of the bitmap and are scaled to page units. Width and
                    // height are held to at least 3 units so that tiny specks stay visible. For
                    // example, a width of 0.001 on a 600-wide page gives 0.6, which is raised to
                    // 3.
                    Rect jf = ch.Regions[k];
                    var rr = new Rect(jf.X * wa, jf.Y * ha,
                        Math.Max(3, jf.Width * wa), Math.Max(3, jf.Height * ha));
                    // BoxA and BoxB are the same rectangle, and the B page size is set from A's
                    // size, because B was rendered into A's page frame. PageIsCanvas is true
                    // whenever A is not a PDF.
                    items.Add(new DiffItem
                    {
                        Page = pi, PageB = MapB(pi),
                        Kind = DiffKind.Differ,
                        Content = ContentKind.Region,
                        BoxA = rr, BoxB = rr, Label = "",
                        PageWA = wa, PageHA = ha, PageWB = wa, PageHB = ha,
                        PageIsCanvas = _cmpKindA != "pdf",
                        Reason = cm == 1 ? Localizer.T("整页只有这一块不同") : Localizer.Tf("第 {0}/{1} 块不同", k + 1, cm),
                    });
                }
            }
            else if (ch.Whole)
            {
                // Reached when the diff found no separate regions but flagged the page as
                // different as a whole. When TooMany is set, the reason gives the blob count
                // instead of marking the exact spots.
                items.Add(new DiffItem
                {
                    Page = pi, PageB = MapB(pi),
                    Kind = DiffKind.Differ,
                    Content = ContentKind.Region,
                    BoxA = new Rect(0, 0, wa, ha), BoxB = new Rect(0, 0, wa, ha),
                    Label = "",
                    PageWA = wa, PageHA = ha, PageWB = wa, PageHB = ha,
                    PageIsCanvas = _cmpKindA != "pdf",
                    Reason = ch.TooMany ? Localizer.Tf("整页多处不同（{0} 块）", ch.Blobs) : Localizer.T("整页不同"),
                });
            }
            else
            {
                // An identical page still gets one item, so it is counted in _cmpCounts, but the
                // loop below never adds it to _cmpItems.
                items.Add(new DiffItem
                {
                    Page = pi, PageB = MapB(pi),
                    Kind = DiffKind.Identical,
                    Content = ContentKind.Region,
                    BoxA = new Rect(0, 0, wa, ha), BoxB = new Rect(0, 0, wa, ha),
                    PageWA = wa, PageHA = ha, PageWB = wa, PageHB = ha,
                    PageIsCanvas = _cmpKindA != "pdf",
                    Label = Localizer.T("两份一致"), Reason = Localizer.T("渲染像素一致"),
                });
            }
            // Every item is counted, including items past the cap. Items beyond CompareMaxItems
            // only set _cmpTruncated, so the totals stay correct even when the list is cut short.
            foreach (DiffItem it in items)
            {
                _cmpCounts[(int)it.Kind]++;
                if (it.Kind != DiffKind.Identical)
                {
                    if (_cmpItems.Count >= CompareMaxItems) { _cmpTruncated = true; }
                    else { _cmpItems.Add(it); }
                }
            }
        }

        /// <summary>
        /// Builds a whole-page item. Unlike the scan loop, it adds the item whatever its kind is,
        /// as long as the cap has room. The callers shown only pass OnlyInA.
        /// </summary>
        private void AddCrossWholePage(int pi, double wa, double ha, DiffKind kind, string reason)
        {
            var it = new DiffItem
            {
                Page = pi, PageB = MapB(pi),
                Kind = kind, Content = ContentKind.Region,
                BoxA = new Rect(0, 0, wa, ha), BoxB = new Rect(0, 0, wa, ha),
                PageWA = wa, PageHA = ha, PageWB = wa, PageHB = ha,
                PageIsCanvas = _cmpKindA != "pdf",
                Label = "", Reason = reason,
            };
            _cmpCounts[(int)kind]++;
            if (_cmpItems.Count >= CompareMaxItems) { _cmpTruncated = true; return; }
            _cmpItems.Add(it);
        }

        private void ShowCrossCompareHighlights()
        {
            // Draws nothing if the display scale or the current page's size is unknown.
            if (!TryGetCompareScale(out double sx, out double sy)) { return; }
            if (!TryGetComparePageSize(_currentPage, out double wa, out double ha)) { return; }
            // When A is hidden, the page is covered, so only B's render and the boxes show.
            if (!_cmpShow[0])
            {
                AddPageCover();
            }
            // B 当前页的渲染图：换页或尚未渲染时才重新渲染
            if (_cmpShow[1] && (_cmpCrossB == null || _cmpCrossBPage != _currentPage))
            {
                // Uses the same sizing formula as the scan, so a bitmap rendered here matches one
                // cached during the scan. The overlay cache is cleared because the B image has
                // changed.
                double s = CmpTextBodyMaxEdgePx / Math.Max(wa, ha);
                _cmpCrossB = RenderCrossB(_currentPage,
                    Math.Max(1, (int)Math.Round(wa * s)), Math.Max(1, (int)Math.Round(ha * s)));
                _cmpCrossBPage = _currentPage;
                InvalidateOverlayCache();
            }
            // The B bitmap is stretched over the whole page. When A is also shown, its opacity is
            // 0.5 so that both show through.
            if (_cmpShow[1] && _cmpCrossB != null)
            {
                // B 的渲染图盖满整页；A 也显示时半透明
                Image bg = new Image
                {
                    Source = _cmpCrossB, Width = wa * sx, Height = ha * sy,
                    Stretch = Stretch.Fill, IsHitTestVisible = false,
                    Opacity = _cmpShow[0] ? 0.5 : 1.0,
                };
                Canvas.SetLeft(bg, 0); Canvas.SetTop(bg, 0);
                AddCompareElement(bg);
                // The B image element is stored before ApplyCompareView is called. The field is
                // reset to null when B is not drawn, so it never points to a stale element.
                _cmpBaseBEl = bg;
                ApplyCompareView();
            }
            else
            {
                _cmpBaseBEl = null;
            }
            // Slot 3 of _cmpShow controls the A-side boxes and slot 2 controls the B-side boxes.
            bool faceA = _cmpShow[3];
            bool faceB = _cmpShow[2];
            if (faceA || faceB)
            {
                EnsureCompareBrushes();
                // _cmpVisible holds indexes into _cmpItems. _cmpCur is compared with the position
                // k in this list, not with the item index.
                for (int k = 0; k < _cmpVisible.Count; k++)
                {
                    int idx = _cmpVisible[k];
                    DiffItem it = _cmpItems[idx];
                    if (it.Page != _currentPage) { continue; }
                    bool cur = (k == _cmpCur);
                    // Region items are drawn once, at BoxA with the A brush, whenever either
                    // side's boxes are on. Other content kinds go through the per-side FaceAOf and
                    // FaceBOf checks.
                    if (it.Content == ContentKind.Region)
                    {
                        if (faceA || faceB)
                            AddCompareElement(MakeCrossBox(it.BoxA, BodyBrush(true), sx, sy, cur));
                        continue;
                    }
                    if (faceA && FaceAOf(it))
                    {
                        AddCompareElement(MakeCrossBox(it.BoxA, BodyBrush(true), sx, sy, cur));
                    }
                    if (faceB && FaceBOf(it))
                    {
                        AddCompareElement(MakeCrossBox(it.BoxB, BodyBrush(false), sx, sy, cur));
                    }
                }
            }
            // The focus ring and split line are added after all boxes, at the end of the overlay.
            DrawCompareFocusRing(sx, sy);
            RaiseCompareSplitLineTop();
        }

        /// <summary>跨格式用的空心框标记。</summary>
        private UIElement MakeCrossBox(Rect box, Brush stroke, double sx, double sy, bool current)
        {
            // Each side is held to at least 2 px so that a degenerate box still shows. The current
            // item gets a 2.4 px stroke at full opacity; all other items use BoxFaceStrokePx at
            // 0.9.
            var ul = new Rectangle
            {
                Width = Math.Max(2, box.Width * sx),
                Height = Math.Max(2, box.Height * sy),
                Stroke = stroke, StrokeThickness = current ? 2.4 : BoxFaceStrokePx,
                Fill = null, IsHitTestVisible = false,
                Opacity = current ? 1.0 : 0.9,
            };
            Canvas.SetLeft(ul, box.X * sx); Canvas.SetTop(ul, box.Y * sy);
            return ul;
        }

        /// <summary>
        /// Maps the export security settings to an intent. No settings means Untouched. Enabled
        /// encryption wins over everything else. Settings that were set explicitly but have
        /// encryption off mean ExplicitOff.
        /// </summary>
        private MainWindow.PropertyOverride CurrentDerivedIntent()
        {
            PdfSecurityOptions options = _pdfSecurity;
            if (options == null) { return PropertyOverride.Untouched; }
            if (options.EncryptEnabled) { return PropertyOverride.ExplicitOn; }
            if (options.ExplicitlySet) { return PropertyOverride.ExplicitOff; }
            return PropertyOverride.Untouched;
        }

        /// <summary>
        /// Returns false when the export must be aborted. Otherwise it sets three outputs: a plan
        /// that keeps the source's protection, or a flag to apply the user's own encryption, plus a
        /// note describing the result. The checks run in a fixed order: unprotected source,
        /// explicit on, explicit off, unreadable permissions, then a three-way prompt.
        /// </summary>
        private bool ResolveDerivedProtection(string title, out PdfSecurityPlan preserve,
            out bool useUserEncryption, out string note)
        {
            preserve = null; useUserEncryption = false; note = "";
            PdfSecurityReader src = _sourceProtection;
            PropertyOverride intent = CurrentDerivedIntent();

            // 源没有权限保护。`授权→加密` 必须进入这个分支：_sourceProtection 可能为 null。
            if (src == null || !src.IsEncrypted)
            {
                if (intent == PropertyOverride.ExplicitOn)
                {
                    useUserEncryption = true;
                    note = Localizer.T("安全设置：已启用密码加密。");
                }
                return true;
            }

            if (intent == PropertyOverride.ExplicitOn)
            {
                useUserEncryption = true;
                // When the user's encryption replaces the source's, a non-empty permission warning
                // is shown first. Loss of the open password is only confirmed when the user's
                // settings add no open password of their own.
                string strength = PdfSecurityReader.ExportPermissionWarning(src, _pdfSecurity);
                if (strength.Length > 0) { UiMessageBox.Show(this, strength, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                bool outputNeedsPassword = _pdfSecurity != null && !string.IsNullOrEmpty(_pdfSecurity.UserPassword);
                if (!ConfirmOpenPasswordLoss(src, outputNeedsPassword, title)) { return false; }
                note = PdfSecurityReader.ReplacedSecurityWarning(); AppendAlgorithmNote(src, ref note); return true;
            }
            if (intent == PropertyOverride.ExplicitOff)
            {
                // With an explicit off, the export is unprotected. Only the loss of an open
                // password needs confirming.
                if (!ConfirmOpenPasswordLoss(src, false, title)) { return false; }
                note = PdfSecurityReader.NotEncryptedWarning(); return true;
            }

            // 源仍加密但权限位不可读：无论 default 枚举还是残缺 V=5，都不猜权限。
            if (!src.PermissionsReadable)
            {
                // Permission bits that cannot be read are never guessed. Continuing needs two
                // confirmations: one for the downgrade and one for the lost open password.
                if (UiMessageBox.Show(this,
                        Localizer.T("这份 PDF 已加密，但当前无法读出它的七项权限位，因此不能按原样保留。") + "\n\n" +
                        Localizer.T("「是」＝继续导出为不加密、权限全开的文件（明确降级，原保护不会保留）；") + "\n" +
                        Localizer.T("「否」＝这次不导出。"),
                        Localizer.T("无法保留源文件的权限位"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes) { return false; }
                if (!ConfirmOpenPasswordLoss(src, false, title)) { return false; }
                note = PdfSecurityReader.NotEncryptedWarning(); return true;
            }

            // Yes keeps the source protection, No exports unprotected after the open-password
            // check, and Cancel aborts.
            MessageBoxResult c = UiMessageBox.Show(this, BuildSourceProtectionGateMessage(src),
                Localizer.T("源文件受保护"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (c == MessageBoxResult.Cancel) { return false; }
            if (c == MessageBoxResult.No)
            {
                if (!ConfirmOpenPasswordLoss(src, false, title)) { return false; }
                note = PdfSecurityReader.NotEncryptedWarning(); return true;
            }
            // The plan is built with the password the source was opened with. A null plan aborts
            // the export instead of falling back to an unprotected file.
            preserve = PdfSecurityReader.BuildPlan(src, _pdfPassword);
            if (preserve == null)
            {
                UiMessageBox.Show(this,
                    Localizer.T("无法建立保留源文件加密与权限位的方案，本次没有导出。") + "\n\n" +
                    Localizer.T("可以改用「另存为」并选择「不保留」导出一份无保护副本。"),
                    Localizer.T("无法保留源文件的权限位"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The note starts with the plan description, then the accessibility warning and the
            // algorithm warning are added on new lines when they are not empty.
            note = PdfSecurityReader.DescribePlan(preserve); AppendAccessibilityNote(src, ref note);
            AppendAlgorithmNote(src, ref note); return true;
        }

        /// <summary>
        /// 源文件需要打开口令且导出件不继承它 → 二次确认。
        /// </summary>
        private bool ConfirmOpenPasswordLoss(PdfSecurityReader src, bool outputNeedsPassword, string title)
        {
            // Returns true without asking when there is no source, when the source opens without a
            // password, or when the output has its own open password.
            if (src == null || !src.NeedsPasswordToOpen || outputNeedsPassword) { return true; }
            return UiMessageBox.Show(this,
                Localizer.T("源文件需要打开口令；本次导出不会继承这个口令，导出文件打开时不再需要口令。") + "\n\n" +
                Localizer.T("「是」＝仍然导出（明确不带走打开口令）；「否」＝中止这次导出。"),
                Localizer.T("导出件将不再需要打开口令"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                Localizer.T("仍然导出"), Localizer.T("中止")) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Empty warnings are skipped. A non-empty one replaces an empty note or is added after a
        /// newline. For example, an empty note with "X" gives "X", and "A" with "X" gives "A\nX".
        /// </summary>
        private static void AppendAlgorithmNote(PdfSecurityReader src, ref string note)
        {
            string n = PdfSecurityReader.Aes256DowngradeWarning(src);
            if (n.Length == 0) { return; }
            note = string.IsNullOrEmpty(note) ? n : note + "\n" + n;
        }

        private static void AppendAccessibilityNote(PdfSecurityReader src, ref string note)
        {
            string n = PdfSecurityReader.AccessibilityWarning(src);
            if (n.Length == 0) { return; }
            note = string.IsNullOrEmpty(note) ? n : note + "\n" + n;
        }

        private void BtnCompareCloud_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored outside compare mode and while a compare or report is running.
            // Any exception, including the page-size error from CreateDiffCloudVisual, is shown in
            // an error box.
            if (!_compareMode || _compareRunning || _reportBusy) { return; }
            try { AddDiffClouds(); }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("画修订云线失败：{0}", ex.Message), Localizer.T("错误"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCompareChangeList_Click(object sender, RoutedEventArgs e)
        {
            // Same guard and error handling as the cloud button, but for the CSV export.
            if (!_compareMode || _compareRunning || _reportBusy) { return; }
            try { ExportDiffChangeList(); }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("导出变更清单失败：{0}", ex.Message), Localizer.T("错误"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 在当前文档里按对比结果画修订云线：加入文档、整批进撤销栈、保存后才写盘。
        /// </summary>
        private void AddDiffClouds()
        {
            // The context is created first so that the undo command can later use its DetachAll
            // and AttachAll over the visuals collected below.
            var actions = new CloudContext();
            actions.Owner = this;
            if (_cmpVisible.Count == 0)
            {
                UiMessageBox.Show(this, Localizer.T("当前勾选的图层里没有可画云线的差异条目。"), Localizer.T("画云线"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Clouds use only the items in the currently visible layers, in _cmpVisible order. The
            // CSV export uses all of _cmpItems instead.
            List<DiffItem> sel = _cmpVisible.Select(k => _cmpItems[k]).ToList();
            CloudLayout.CloudResult plan = CloudLayout.BuildClouds(sel, BuildComparePageSizes());
            // Several differences can merge into one cloud, so the number of changes is the sum of
            // each cloud's ChangeCount, not the number of clouds.
            int mergedChanges = plan.Clouds.Sum(c => c.ChangeCount);
            if (plan.Clouds.Count == 0)
            {
                UiMessageBox.Show(this, Localizer.T("对比结果里没有可画云线的差异条目（DXF 画布与跨格式无页幅的条目只能进变更清单，不能落云线）。"), Localizer.T("画云线"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string dropNote = DroppedText(plan);
            string confirm = Localizer.Tf("将在此 {0} 页上画出 {1} 条修订云线（合并 {2} 处差异）。云线是会遮挡页面内容的可编辑标注，整批可用 Ctrl+Z 一次撤销；不保存就不会写盘。是否继续？",
                plan.PagesWithClouds, plan.Clouds.Count, mergedChanges) + dropNote;
            if (UiMessageBox.Show(this, confirm, Localizer.T("画云线"), MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK) { return; }

            // Each cloud visual is attached to its page right away and recorded with its page
            // number, so the whole batch can be detached and attached again as one unit.
            actions.added = new List<KeyValuePair<int, BaseVisual>>();
            foreach (CloudLayout.Cloud cloud in plan.Clouds)
            {
                BaseVisual v = CreateDiffCloudVisual(cloud.Page, cloud.Box);
                actions.added.Add(new KeyValuePair<int, BaseVisual>(cloud.Page, v));
                AttachDiffCloud(cloud.Page, v);
            }
            // One command covers all the clouds, so a single undo removes the whole batch. The
            // document is marked dirty, but nothing is written to disk until it is saved.
            Record(new AnnotationActionCommand(actions.DetachAll, actions.AttachAll));
            MarkDirty();
            UpdateButtonStates();
            // 在当前页上画了云线时停在这页，便于立刻看到结果
            if (!plan.Clouds.Any(c => c.Page == _currentPage))
            {
                // When no cloud falls on the current page, the view jumps to the first cloud's
                // page so that the result can be seen.
                LoadPage(plan.Clouds[0].Page, false);
            }
            UiMessageBox.Show(this,
                Localizer.Tf("已生成修订云线：{0} 页 / {1} 条（合并 {2} 处差异）。整批可用 Ctrl+Z 一次撤销；对象已加入文档，保存后才会写盘。",
                    plan.PagesWithClouds, plan.Clouds.Count, mergedChanges) + dropNote,
                Localizer.T("画云线"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>按页幅（pt → 显示尺寸）把差异框换算成一条云线矩形。</summary>
        private BaseVisual CreateDiffCloudVisual(int page, Rect boxPt)
        {
            (double wPt, double hPt) = PageSizePt(page);
            (double wPx, double hPx) = PageDisplaySize(page);
            // A missing page size, which PageSizePt gives as (0, 0), or a missing display size
            // throws here. The cloud button's handler then shows the error.
            if (wPt <= 0 || hPt <= 0 || wPx <= 0 || hPx <= 0)
            {
                throw new InvalidOperationException(Localizer.T("这一页没有可用的页幅，画不了云线。"));
            }
            // Converts points to display units per axis. For example, a 612 pt page shown 1224
            // wide gives kx = 2, so a box left edge at 100 pt is drawn at 200.
            double kx = wPx / wPt;
            double ky = hPx / hPt;
            return new ShapeVisual
            {
                P1 = new Point(boxPt.Left * kx, boxPt.Top * ky),
                P2 = new Point(boxPt.Right * kx, boxPt.Bottom * ky),
                ShapeType = "Rect",
                StrokeKind = "云线",
                MainColor = _cmpOpt != null ? _cmpOpt.ColorOnlyInA : Color.FromRgb(229, 72, 77),
                FillColor = Colors.Transparent,
                LineWidth = 2,
            };
        }

        private void AttachDiffCloud(int page, BaseVisual v)
        {
            if (v == null) { return; }
            // On the displayed page, the visual goes straight onto the live canvas, with no
            // duplicate added if it is already there. Other pages store it through
            // AddVisualToPage.
            if (page == _currentPage)
            {
                if (MainCanvas.IndexOf(v) < 0) { MainCanvas.AddVisual(v); }
                v.Render();
                return;
            }
            AddVisualToPage(page, v);
        }

        private void DetachDiffCloud(int page, BaseVisual v)
        {
            if (v == null) { return; }
            // Removes the visual from both the stored page list and the live canvas, so undo works
            // whichever page is currently shown.
            if (_pages.TryGetValue(page, out List<BaseVisual> list) && list != null)
            {
                list.Remove(v);
            }
            if (MainCanvas.IndexOf(v) >= 0) { MainCanvas.RemoveVisual(v); }
        }

        /// <summary>没画成云线的差异条目说明；全部画成时为空串。</summary>
        private string DroppedText(CloudLayout.CloudResult plan)
        {
            // Each non-zero category of undrawn items adds one part. For example, 2 over the limit
            // and 1 without a page size give a total of 3 with two parts joined by Localizer.Semi.
            var parts = new List<string>();
            if (plan.ItemsDropped > 0)
            {
                parts.Add(Localizer.Tf("{0} 处超出单页/全篇云线上限", plan.ItemsDropped));
            }
            if (plan.ItemsNoPage > 0)
            {
                parts.Add(Localizer.Tf("{0} 处所在页没有纸面页幅（DXF/跨格式）", plan.ItemsNoPage));
            }
            if (plan.ItemsEmptyBox > 0)
            {
                parts.Add(Localizer.Tf("{0} 处框为空", plan.ItemsEmptyBox));
            }
            if (parts.Count == 0) { return ""; }
            return "\n" + Localizer.Tf("另有 {0} 处差异未画云线：{1}。", SumDropped(plan), string.Join(Localizer.Semi, parts));
        }

        private static int SumDropped(CloudLayout.CloudResult p)
        {
            return p.ItemsDropped + p.ItemsNoPage + p.ItemsEmptyBox;
        }

        /// <summary>
        /// 导出差异变更清单（CSV）；目标文件已存在时先确认是否替换。
        /// </summary>
        private void ExportDiffChangeList()
        {
            // The plan is built from all compare items, not just the visible ones, so the CSV can
            // show how every difference was placed into clouds.
            CloudLayout.CloudResult plan = CloudLayout.BuildClouds(_cmpItems, BuildComparePageSizes());
            // The "nothing to export" check and the final message count what the CSV writes:
            // every item but Identical ones.
            int diffCount = _cmpItems.Count(i => i.Kind != DiffKind.Identical);
            if (diffCount == 0)
            {
                UiMessageBox.Show(this, Localizer.T("对比结果没有差异，没有可导出的变更清单。"),
                    Localizer.T("导出变更清单"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Filter = LocFilter("CSV 变更清单|*.csv|所有文件|*.*"),
                Title = Localizer.T("导出变更清单"),
                FileName = SuggestChangeListName(),
                AddExtension = true,
                DefaultExt = ".csv",
            };
            string path;
            // The save dialog reopens whenever the user declines to replace an existing file.
            // Cancelling the dialog leaves without writing anything.
            while (true)
            {
                if (dlg.ShowDialog(this) != true) { return; }
                path = dlg.FileName;
                if (!File.Exists(path)) { break; }
                if (UiMessageBox.Show(this,
                        Localizer.Tf("文件 {0} 已存在，是否要替换它？", System.IO.Path.GetFileName(path)),
                        Localizer.T("导出变更清单"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.Yes) { break; }
            }
            try
            {
                // The CSV text is encoded as UTF-8 with a byte-order mark and written through
                // WriteAllBytesAtomic. Any failure shows an error and skips the success message.
                byte[] bytes = MeasurementCsv.ToUtf8WithBom(CloudLayout.ExportCsv(_cmpItems, plan));
                WriteAllBytesAtomic(path, bytes);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("写不了文件：{0}", ex.Message),
                    Localizer.T("导出变更清单"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UiMessageBox.Show(this, Localizer.Tf("已导出 {0} 条差异：{1}", diffCount, path),
                Localizer.T("导出变更清单"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>变更清单默认文件名：源文件主名 + "_变更清单.csv"；取不到就退化为仅"变更清单"。</summary>
        private string SuggestChangeListName()
        {
            // The localized label serves both as the filename suffix and as the fallback name.
            string type = Localizer.T("变更清单");
            try
            {
                if (!string.IsNullOrEmpty(_openedFilePath))
                {
                    string stem = System.IO.Path.GetFileNameWithoutExtension(_openedFilePath);
                    if (!string.IsNullOrWhiteSpace(stem)) { return stem + "_" + type + ".csv"; }
                }
            }
            catch { /* 路径含非法字符等 → 退化为不带源文件名的文件名 */ }
            // Used when no file is open, when the name has no usable stem, or when reading the
            // path throws.
            return type + ".csv";
        }

        /// <summary>
        /// 当前 PDF 每页的页幅（pt）；没有载入 PDF 时为空列表。
        /// </summary>
        private List<Size> BuildComparePageSizes()
        {
            var list = new List<Size>();
            // Without a loaded PDF, the list is empty, so BuildClouds has no page size for
            // canvas-based items.
            if (_pdfManager == null || !_pdfManager.IsLoaded) { return list; }
            int pageCount = _pdfManager.GetPageCount();
            for (int i = 0; i < pageCount; i++)
            {
                (double w, double h) = _pdfManager.GetPageSizePt(i);
                list.Add(new Size(w, h));
            }
            return list;
        }

        /// <summary>某页的 PDF 页幅（pt）；没有载入 PDF 或页号越界时为 (0, 0)。</summary>
        private (double, double) PageSizePt(int page)
        {
            if (_pdfManager == null || !_pdfManager.IsLoaded) { return (0, 0); }
            // Out-of-range pages return (0, 0) instead of calling the PDF manager.
            if (page < 0 || page >= _pdfManager.GetPageCount()) { return (0, 0); }
            return _pdfManager.GetPageSizePt(page);
        }

        /// <summary>
        /// DXF↔DXF 版对比：两边都按图元配对比较，与跨格式（PDF/图片走像素判定）分开写。
        /// </summary>
        private void CompareScanDxfPage()
        {
            // 同上防 null。
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;
            // A 取 MainCanvas 上的活对象（只读比较，不挪动）；B 用对比时载入的那一份。
            var itemsA = CollectDxfItems(MainCanvas.AllVisuals.OfType<BaseVisual>(), 0, 0, false);
            // A is read from the live canvas with no offset, and B from the visuals loaded for the
            // compare, shifted by the stored DXF offsets.
            var itemsB = CollectDxfItems(_cmpDxfVisualsB, _cmpDxfOffX, _cmpDxfOffY, true);
            // The truncation flag is raised when either side alone reaches the item cap, even
            // before pairing.
            if (itemsA.Count >= CompareMaxItems || itemsB.Count >= CompareMaxItems) { _cmpTruncated = true; }
            // Everything is paired as page 0, with the options' position tolerance in points.
            List<DiffItem> items = PairPage(0, itemsA, itemsB, opt.PosTolPt);
            // Both sides use the canvas border size as their page size, or 0 when there is no
            // border.
            double wa = CanvasBorder != null ? CanvasBorder.Width : 0;
            double ha = CanvasBorder != null ? CanvasBorder.Height : 0;
            // Each item is given the canvas page data. It then goes through the same counting and
            // capping as the cross-format scan, so identical pairs are counted but not listed.
            foreach (DiffItem it in items)
            {
                it.PageWA = wa; it.PageHA = ha; it.PageWB = wa; it.PageHB = ha;
                it.PageIsCanvas = true;
                it.PageB = 0;
                _cmpCounts[(int)it.Kind]++;
                if (it.Kind != DiffKind.Identical)
                {
                    if (_cmpItems.Count >= CompareMaxItems) { _cmpTruncated = true; }
                    else { _cmpItems.Add(it); }
                }
            }
        }
    }
}
