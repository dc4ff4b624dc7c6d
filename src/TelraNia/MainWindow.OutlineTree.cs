/*
 * Handles two jobs for the main window. The first is recording an OCR region result and extracting
 * "exact" text from text annotations on the canvas, then merging it with OCR output. The second is
 * the outline (bookmark) panel. Outline entries are read once per document from the opened PDF
 * bytes into _outlineNodes and rendered as TreeViewItems, with _outlineRows mapping each node to
 * its row. Every edit mutates _outlineNodes, marks the document dirty and rebuilds the whole tree,
 * so SelectOutlineNode must run after RefreshOutlineTree to find the new rows. Selecting a row
 * navigates to its destination, and new entries capture the current scroll position as their
 * destination.
 */
using TelraNia.Ui;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using TelraNia;
using TelraNia.Widgets;
using Licensing;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Keeps every detail of the latest region OCR so the status label can later be clicked to
        /// act on it, and rewrites that label. The character count uses text elements, not UTF-16
        /// units, so "e" followed by a combining acute accent counts as 1, not 2.
        /// </summary>
        private void RememberOcrRegionResult(string text, long elapsedMs, bool copied, string engine,
            int page, string filePath, bool hadTextModel)
        {
            _ocrRegionText = text;
            _ocrRegionEngine = engine;
            _ocrRegionMs = elapsedMs;
            _ocrRegionCopied = copied;
            _ocrRegionPage = page;
            _ocrRegionFile = filePath;
            _ocrRegionHadTextModel = hadTextModel;
            _ocrStatusClickable = true;
            EnsureOcrStatusHintWired();
            if (LblStatusSel != null)
            {
                LblStatusSel.Text = copied
                    ? Loc.Tf("已复制 {0} 个字符（可直接 Ctrl+V 粘贴为文本标注）", StringInfo.ParseCombiningCharacters(text).Length)
                    : Loc.T("剪贴板被占用，文字没能复制。");
                // The shown message is kept separately so it can be restored or compared later
                // without reading the label back.
                _ocrStatusText = LblStatusSel.Text;
                LblStatusSel.Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Only text-kind smart annotations with non-blank content count as exact text; every other
        /// visual type is ignored.
        /// </summary>
        private List<BaseVisual> VectorTextVisuals()
        {
            return MainCanvas.AllVisuals.OfType<BaseVisual>()
                .Where(v => v is SmartAnnotationVisual
                    && ((SmartAnnotationVisual)v).AnnoKind == AnnoToolKind.Text
                    && !string.IsNullOrWhiteSpace(((SmartAnnotationVisual)v).TextContent)).ToList();
        }

        /// <summary>
        /// Returns null when no text visual qualifies, so callers can fall back to OCR. With
        /// wholePage set, every text visual is taken without a bounds test. Otherwise a visual is
        /// taken when its bounds meet regionPt, and rectangles that only share an edge still give a
        /// non-empty intersection. A visual whose bounds throw or are empty is skipped.
        /// </summary>
        private OcrPageShot TryVectorExactShot(Rect regionPt, bool wholePage)
        {
            var hits = new List<BaseVisual>();
            foreach (var v in VectorTextVisuals())
            {
                if (wholePage) { hits.Add(v); continue; }
                try
                {
                    var b = v.GetBounds();
                    if (b.IsEmpty) continue;
                    var inter = Rect.Intersect(b, regionPt);
                    if (!inter.IsEmpty) hits.Add(v);
                }
                catch { }
            }
            if (hits.Count == 0) return null;

            var ordered = SortReadingOrder(hits);
            // Lines is the number of visuals taken, one per annotation, even if an annotation's
            // text itself holds line breaks.
            var text = new OcrPageText { Engine = "exact-text", Lines = ordered.Count };
            var sb = new StringBuilder();
            foreach (BaseVisual v in ordered)
            {
                var s = ((SmartAnnotationVisual)v).TextContent;
                if (string.IsNullOrWhiteSpace(s)) continue;
                s = s.Trim();
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(s);
                Rect b;
                try { b = v.GetBounds(); } catch { b = Rect.Empty; }
                // Word boxes stay in the same canvas units as GetBounds; a failed bounds read
                // gives an empty box rather than dropping the word.
                text.Words.Add(new OcrWord { Text = s, Box = b });
            }
            if (sb.Length == 0) return null;
            text.Text = sb.ToString();
            // PtsPerPx of 1.0 marks the boxes as already in canvas units. Both canvas dimensions
            // are clamped to at least 1, so a zero-size border never produces a zero size.
            return new OcrPageShot
            {
                Text = text,
                PtsPerPx = 1.0,
                CanvasW = Math.Max(1, CanvasBorder.Width),
                CanvasH = Math.Max(1, CanvasBorder.Height),
                Page = _currentPage
            };
        }

        /// <summary>
        /// Orders visuals top-to-bottom, then left-to-right within visual lines. A visual with no
        /// usable bounds gets a 1x4 box at the origin, so it sorts to the very start.
        /// </summary>
        private static List<BaseVisual> SortReadingOrder(List<BaseVisual> list)
        {
            var items = new List<Tuple<BaseVisual, Rect>>();
            foreach (var v in list)
            {
                var b = Rect.Empty;
                try { b = v.GetBounds(); } catch { }
                if (b.IsEmpty) b = new Rect(0, 0, 1, 4);
                items.Add(Tuple.Create(v, b));
            }
            // List.Sort is not stable, so items with equal Y may come out in any order; the
            // per-line X sort below decides their final order.
            items.Sort((a, c) => a.Item2.Y.CompareTo(c.Item2.Y));

            var lines = new List<List<Tuple<BaseVisual, Rect>>>();
            foreach (var it in items)
            {
                List<Tuple<BaseVisual, Rect>> line = lines.Count > 0 ? lines[lines.Count - 1] : null;
                if (line != null)
                {
                    // An item joins the current line when its Y is within the tolerance of that
                    // line's first item. The tolerance is half the smaller height, but never below
                    // 4. Example: a first item at Y=100 with height 20 and a new item at Y=108
                    // with height 12 give tol=max(4,6)=6. Since 8>6, the new item starts a new
                    // line; at Y=104 it would join. Comparing against the first item stops a slow
                    // drift of Y from chaining many rows into one.
                    double tol = Math.Max(4, Math.Min(line[0].Item2.Height, it.Item2.Height) * 0.5);
                    if (Math.Abs(it.Item2.Y - line[0].Item2.Y) <= tol)
                    {
                        line.Add(it);
                        continue;
                    }
                }
                lines.Add(new List<Tuple<BaseVisual, Rect>> { it });
            }

            var ordered = new List<BaseVisual>();
            foreach (var line in lines)
            {
                line.Sort((a, c) => a.Item2.X.CompareTo(c.Item2.X));
                foreach (var it in line) ordered.Add(it.Item1);
            }
            return ordered;
        }

        /// <summary>
        /// The result starts with the exact text unchanged, followed only by OCR lines that add
        /// something new. exact must not be null, while ocr may be. An OCR line is dropped when its
        /// normalized form equals an exact line. It is also dropped when that form is 4 or more
        /// characters long and appears inside all exact lines joined by spaces. Example: with exact
        /// lines "Room 101" and "Door", OCR "room  101" matches a key, "OM 1" is a substring, and
        /// "DO" is kept because substring matching is not tried below length 4.
        /// </summary>
        private static OcrPageShot MergeExactOcr(OcrPageShot exact, OcrPageShot ocr)
        {
            string ocrText = ocr?.Text?.Text ?? "";
            string exactText = exact.Text?.Text ?? "";
            var exactLines = exactText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormLine).Where(s => s.Length > 0).ToList();
            var keys = new HashSet<string>(exactLines);
            string exactBag = string.Join(" ", exactLines);
            var extra = new List<string>();
            foreach (string raw in ocrText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = NormLine(raw);
                if (key.Length == 0 || keys.Contains(key)) continue;
                if (key.Length >= 4 && exactBag.Contains(key)) continue;
                extra.Add(raw.Trim());
            }

            // Lines counts the non-blank exact lines plus the OCR lines that were kept, not the
            // raw line count of either input.
            var text = new OcrPageText { Engine = ocr?.Text?.Engine ?? "", Lines = exactLines.Count + extra.Count };
            var sb = new StringBuilder(exact.Text?.Text ?? "");
            foreach (string s in extra)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(s);
            }
            text.Text = sb.ToString();

            if (exact.Text?.Words != null)
            {
                // Exact boxes are in canvas units, so they are divided by the OCR shot's
                // points-per-pixel to land in its pixel space. Example: with PtsPerPx 0.5 the
                // scale is 2, and a box (10,10,20,8) becomes (20,20,40,16). When no scaling is
                // needed, the same OcrWord objects are shared with the exact shot.
                double scale = ocr != null && ocr.PtsPerPx > 0 ? 1.0 / ocr.PtsPerPx : 1.0;
                foreach (OcrWord w in exact.Text.Words)
                {
                    if (scale == 1.0) text.Words.Add(w);
                    else text.Words.Add(new OcrWord
                    {
                        Text = w.Text,
                        Box = new Rect(w.Box.X * scale, w.Box.Y * scale, w.Box.Width * scale, w.Box.Height * scale)
                    });
                }
            }
            if (ocr?.Text?.Words != null)
                text.Words.AddRange(ocr.Text.Words);

            // Geometry and page are taken from the OCR shot when there is one, because the OCR
            // words appended above use its coordinate space.
            return new OcrPageShot
            {
                Text = text,
                PtsPerPx = ocr?.PtsPerPx ?? exact.PtsPerPx,
                CanvasW = ocr?.CanvasW ?? exact.CanvasW,
                CanvasH = ocr?.CanvasH ?? exact.CanvasH,
                Page = ocr?.Page ?? exact.Page
            };
        }

        /// <summary>
        /// Builds the comparison key for MergeExactOcr. It trims the line, collapses each run of
        /// whitespace into one space and upper-cases with the invariant culture. Example: "  a\t b
        /// " becomes "A B"; a null or empty line gives "".
        /// </summary>
        private static string NormLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (char.IsWhiteSpace(ch)) { pendingSpace = true; continue; }
                if (pendingSpace && sb.Length > 0) sb.Append(' ');
                pendingSpace = false;
                sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        private static bool ShotHasText(OcrPageShot shot)
        {
            // A shot counts as having text only when its cleaned text is not judged noise-only; a
            // null shot or null text returns false.
            return shot?.Text != null && !OcrTextCleaner.IsNoiseOnly(OcrTextCleaner.Clean(shot.Text.Text ?? ""));
        }

        /// <summary>
        /// The message depends on whether the document has any text objects at all and on the scope
        /// of the request. A whole-page miss goes to the error display, while a region miss goes to
        /// the lighter region notice.
        /// </summary>
        private void ReportVectorEmpty(bool wholePage, bool docHasTextObjects)
        {
            string msg = docHasTextObjects
                ? (wholePage
                    ? Loc.T("这张图纸上没有可提取的文字。")
                    : Loc.T("框选的区域里没有文字。"))
                : Loc.T("图纸里的字可能是用线条画的；没有文本对象，OCR 也没认出文字。");
            if (wholePage) ShowOcrError(msg);
            else ShowOcrRegionNotice(msg);
        }

        /// <summary>
        /// Toggles the outline panel, leaving compare mode first so the two views don't compete for
        /// the left panel. Opening loads the outline if needed, switches the property stack to
        /// index 9 and rebuilds the tree. Closing lets the mode logic choose the panel again.
        /// </summary>
        private void BtnOutline_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPdfDocument) return;
            if (_compareMode) ExitCompareMode();
            _outlineOpen = !_outlineOpen;
            SetOutlineBtnActive(_outlineOpen);
            if (_outlineOpen)
            {
                EnsureOutlineLoaded();
                if (PropStack != null) PropStack.SelectedIndex = 9;
                ApplyLeftPanelForMode();
                RefreshOutlineTree();
            }
            else
            {
                ApplyLeftPanelForMode();
                UpdateModeAndPanel();
            }
            // Focus is taken back so keyboard shortcuts keep reaching the window after the button
            // click.
            ReclaimKeyboardFocus();
        }

        private void SetOutlineBtnActive(bool on)
        {
            if (BtnOutline == null) return;
            BtnOutline.Appearance = on ? UiButtonAppearance.Primary : UiButtonAppearance.Default;
        }

        /// <summary>
        /// Reads the outline at most once per document. With no PDF bytes, it marks the outline
        /// loaded and keeps whatever _outlineNodes already holds, which is empty after
        /// ResetOutlineState. On an exception it leaves an empty list, zeroes the counters and sets
        /// _outlineReadFailed. That flag blocks any further attempt until ResetOutlineState clears
        /// it.
        /// </summary>
        private void EnsureOutlineLoaded()
        {
            if (_outlineLoaded || _outlineReadFailed) return;
            if (_openedPdfBytes == null)
            {
                _outlineLoaded = true;
                return;
            }
            try
            {
                using (var doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                    _outlineNodes = ReadOutlineWithCounts(doc);
                _outlineLoaded = true;
            }
            catch
            {
                _outlineNodes = new List<OutlineNode>();
                _outlineReadDropped = 0;
                _outlineReadExternal = 0;
                _outlineReadFailed = true;
            }
        }

        /// <summary>
        /// An extraction exception is swallowed here and an empty list is returned. The dropped and
        /// external counters still come from whatever the report gathered, with values of zero or
        /// less stored as 0.
        /// </summary>
        private List<OutlineNode> ReadOutlineWithCounts(PdfSharp.Pdf.PdfDocument doc)
        {
            var stats = new ImportReport();
            List<OutlineNode> nodes = null;
            try { nodes = OutlineHelper.ExtractOutlines(doc, stats); } catch { }
            _outlineReadDropped = stats != null && stats.DroppedByGuard > 0 ? stats.DroppedByGuard : 0;
            _outlineReadExternal = stats != null && stats.ExternalKept > 0 ? stats.ExternalKept : 0;
            return nodes ?? new List<OutlineNode>();
        }

        /// <summary>
        /// Returns all outline state to "not loaded" for a new or changed document. If an automatic
        /// extraction was running, it is marked stopped and the status line says why. The
        /// generation counter is incremented rather than reset, so the new value differs from any
        /// earlier one.
        /// </summary>
        private void ResetOutlineState()
        {
            bool wasRunning = _autoOutlineRunning;
            _autoOutlineGen++;
            _autoOutlineRunning = false;
            _autoOutlineLines = null;
            _autoOutlineMgr = null;
            _autoOutlineEpoch = -1;
            // A running extraction may have set a wait cursor, and clearing it here keeps it from
            // sticking; any failure doing so is ignored.
            try { Mouse.OverrideCursor = null; } catch { }
            if (wasRunning && LblStatusSel != null)
                LblStatusSel.Text = Loc.T("文档已变化，目录提取已中止。");
            _outlineNodes = new List<OutlineNode>();
            _outlineLoaded = false;
            _outlineReadFailed = false;
            _outlineEditedByUser = false;
            _outlineSaveDropped = 0;
            _outlineSaveDroppedTarget = 0;
            _outlineReadDropped = 0;
            _outlineReadExternal = 0;
            _outlineOpen = false;
            SetOutlineBtnActive(false);
            _outlineRenaming = null;
            // Rows and tree items are cleared together so no old node stays reachable through
            // _outlineRows.
            _outlineRows.Clear();
            if (TreeOutline != null) TreeOutline.Items.Clear();
        }

        /// <summary>
        /// Sets the user-edit flag on top of the general dirty mark, so outline edits can be told
        /// apart from other changes.
        /// </summary>
        private void MarkOutlineDirty()
        {
            _outlineEditedByUser = true;
            MarkDirty();
        }

        /// <summary>
        /// Rebuilds the entire tree from _outlineNodes, so any row or item held before this call
        /// becomes stale. When TreeOutline does not exist yet but panel 9 is showing, one retry is
        /// queued at Loaded priority. The pending flag stops repeated calls from stacking retries.
        /// </summary>
        private void RefreshOutlineTree()
        {
            if (TreeOutline == null)
            {
                if (!_outlineTreeRetryPending && PropStack != null && PropStack.SelectedIndex == 9)
                {
                    _outlineTreeRetryPending = true;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _outlineTreeRetryPending = false;
                        RefreshOutlineTree();
                    }), DispatcherPriority.Loaded);
                }
                return;
            }
            EnsureOutlineLoaded();
            _outlineRenaming = null;
            TreeOutline.Items.Clear();
            _outlineRows.Clear();
            foreach (OutlineNode n in _outlineNodes)
                TreeOutline.Items.Add(BuildOutlineItem(n));
            UpdateOutlineEmptyState();
        }

        /// <summary>
        /// Builds the tree only when no rows exist yet. With no nodes at all, it just refreshes the
        /// empty-state widgets.
        /// </summary>
        private void EnsureOutlineTreeBuilt()
        {
            if (TreeOutline == null) return;
            if (_outlineRows.Count > 0) return;
            if (_outlineNodes.Count == 0)
            {
                UpdateOutlineEmptyState();
                return;
            }
            RefreshOutlineTree();
        }

        /// <summary>
        /// Recursively creates a TreeViewItem for a node and all its children. Each node is
        /// registered in _outlineRows, and its Tag holds the node for SelectedOutlineNode.
        /// </summary>
        private TreeViewItem BuildOutlineItem(OutlineNode node)
        {
            var item = new TreeViewItem
            {
                Tag = node,
                IsExpanded = node.Opened,
                Padding = new Thickness(0, 1, 0, 1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            var row = new OutlineRow { Item = item };
            item.Header = BuildOutlineHeader(node, row);
            // Selects the row under the pointer on right-click so the context menu acts on it. The
            // handler is on every item and the preview event tunnels through ancestors. Each
            // handler resolves the nearest item around the original source, so the innermost row
            // wins.
            item.PreviewMouseRightButtonDown += (s, e) =>
            {
                TreeViewItem ti = FindAncestorTreeViewItem(e.OriginalSource as DependencyObject);
                if (ti != null) ti.IsSelected = true;
            };
            _outlineRows[node] = row;
            foreach (OutlineNode ch in node.Children)
                item.Items.Add(BuildOutlineItem(ch));
            item.Expanded += delegate { node.Opened = true; };
            item.Collapsed += delegate { node.Opened = false; };
            return item;
        }

        private FrameworkElement BuildOutlineHeader(OutlineNode node, OutlineRow row)
        {
            // The page badge is docked right before the title area is added, so the title fills
            // whatever width remains and trims with an ellipsis.
            var host = new DockPanel { LastChildFill = true };
            host.Background = Brushes.Transparent;

            var badge = new TextBlock
            {
                Text = node.PageBadge, FontSize = 9.5,
                Foreground = ThemeBrushes.BrushTextFaint,
                Margin = new Thickness(6, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(badge, Dock.Right);
            host.Children.Add(badge);

            // The title TextBlock and a collapsed TextBox share one Grid cell, so switching their
            // visibility swaps display and inline rename in place.
            var stack = new Grid();
            var tb = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 12, Foreground = ThemeBrushes.BrushText
            };
            SetOutlineTitle(tb, node.Title);
            row.Title = tb;
            var edit = new TextBox
            {
                Visibility = Visibility.Collapsed, FontSize = 12, Padding = new Thickness(2, 0, 2, 0),
                MinWidth = 60
            };
            row.Edit = edit;
            stack.Children.Add(tb);
            stack.Children.Add(edit);
            host.Children.Add(stack);

            // The tooltip carries the full title because the visible one may be cut off by the
            // ellipsis.
            row.Item.ToolTip = new ToolTip { Content = node.Title ?? "" };

            // Enter commits and Escape cancels the rename. Both mark the key handled so the tree
            // does not react to it as well.
            edit.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) { CommitOutlineRename(); e.Handled = true; }
                else if (e.Key == Key.Escape) { CancelOutlineRename(); e.Handled = true; }
            };
            // Leaving the box commits too, so clicking elsewhere keeps the typed title.
            edit.LostFocus += delegate { CommitOutlineRename(); };
            return host;
        }

        /// <summary>
        /// Replaces the content with a single Run, with null shown as empty text.
        /// </summary>
        private static void SetOutlineTitle(TextBlock tb, string text)
        {
            if (tb == null) return;
            tb.Inlines.Clear();
            tb.Inlines.Add(new Run(text ?? ""));
        }

        /// <summary>
        /// The empty panel follows the top-level node count, and the delete button follows the
        /// current selection. The hint uses the total from OutlineHelper.CountOutlines and is
        /// hidden at zero. Otherwise it appends notes on entries dropped at read time and on
        /// external-link bookmarks.
        /// </summary>
        private void UpdateOutlineEmptyState()
        {
            bool empty = _outlineNodes.Count == 0;
            if (PanelOutlineEmpty != null)
                PanelOutlineEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (BtnOutlineDel != null)
                BtnOutlineDel.IsEnabled = SelectedOutlineNode() != null;
            if (LblOutlineHint != null)
            {
                int total = OutlineHelper.CountOutlines(_outlineNodes);
                if (total == 0)
                {
                    LblOutlineHint.Text = "";
                    LblOutlineHint.Visibility = Visibility.Collapsed;
                }
                else
                {
                    string info = Loc.Tf("共 {0} 条目录", total);
                    if (_outlineReadDropped > 0)
                        info += Loc.Tf("；另有至少 {0} 条超出 {1} 层 / {2} 条的上限，未读入",
                            _outlineReadDropped, 16, 5000);
                    if (_outlineReadExternal > 0)
                        info += Loc.Tf("；其中 {0} 条是外链书签（点开网址，不跳页）", _outlineReadExternal);
                    LblOutlineHint.Text = info;
                    LblOutlineHint.Visibility = Visibility.Visible;
                }
            }
        }

        private OutlineNode SelectedOutlineNode()
        {
            if (TreeOutline == null) return null;
            return (TreeOutline.SelectedItem as TreeViewItem)?.Tag as OutlineNode;
        }

        /// <summary>
        /// Every selection change navigates, including programmatic selection, so adding an entry
        /// also moves to its destination.
        /// </summary>
        private void TreeOutline_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateOutlineEmptyState();
            OutlineNode node = SelectedOutlineNode();
            if (node == null) return;
            JumpToOutlineNode(node);
        }

        /// <summary>
        /// Ancestors are expanded first so the item is shown in the tree before it is selected and
        /// scrolled into view. A node with no row, for example before a rebuild, is ignored.
        /// </summary>
        private void SelectOutlineNode(OutlineNode node)
        {
            if (node == null) return;
            OutlineRow row;
            if (!_outlineRows.TryGetValue(node, out row)) return;
            ExpandOutlineAncestors(node);
            row.Item.IsSelected = true;
            try { row.Item.BringIntoView(); } catch { }
        }

        private void ExpandOutlineAncestors(OutlineNode node)
        {
            OutlineNode parent = FindOutlineParent(node);
            int guard = 0;
            // The walk stops after 16 parents, the same cap as the outline depth.
            while (parent != null && guard++ < 16)
            {
                parent.Opened = true;
                OutlineRow pr;
                if (_outlineRows.TryGetValue(parent, out pr)) pr.Item.IsExpanded = true;
                parent = FindOutlineParent(parent);
            }
        }

        /// <summary>
        /// Only page-target nodes with an index inside the document navigate; -1 and out-of-range
        /// indices do nothing. The page is loaded only when it differs from the current one.
        /// </summary>
        private void JumpToOutlineNode(OutlineNode node)
        {
            if (node == null || !HasPdfDocument || _pdfManager == null) return;
            if (node.Target != OutlineTarget.Page) return;
            if (node.PageIndex == -1) return;
            int count = _pdfManager.GetPageCount();
            if (node.PageIndex < 0 || node.PageIndex >= count) return;
            if (node.PageIndex != _currentPage) LoadPage(node.PageIndex, false);

            double? left = null, top = null;
            // The destination type decides which coordinates apply. XYZ and FitR use both,
            // FitH/FitBH use only top, and FitV/FitBV use only left. Fit and any other type set
            // neither, so the view stays at the page position LoadPage left.
            switch (node.DestType)
            {
                case PdfPageDestinationType.Xyz:
                    left = node.Left; top = node.Top; break;
                case PdfPageDestinationType.FitH:
                case PdfPageDestinationType.FitBH:
                    top = node.Top; break;
                case PdfPageDestinationType.FitV:
                case PdfPageDestinationType.FitBV:
                    left = node.Left; break;
                case PdfPageDestinationType.FitR:
                    left = node.Left; top = node.Top; break;
            }
            if (!left.HasValue && !top.HasValue) return;
            // The scroll is queued at Loaded priority so it runs after the newly loaded page has
            // been laid out.
            Dispatcher.BeginInvoke(new Action(delegate { ScrollViewportToPdfPoint(left, top); }),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Converts the viewport's top-left corner into PDF user-space points, taking page rotation
        /// into account. kx and ky are canvas units per point; a 612x792 pt page on a 1224x1584
        /// canvas gives 2 for both. Scroll offsets are divided by the visual scale first, so an
        /// offset of 300 at ScaleX 1.5 becomes canvas x 200. Any missing or non-positive size
        /// returns false.
        /// </summary>
        private bool TryCaptureOutlineView(out double leftPt, out double topPt)
        {
            leftPt = 0; topPt = 0;
            if (!HasPdfDocument || _pdfManager == null || CanvasBorder == null || ViewportScroll == null) return false;
            if (_currentPage < 0) return false;
            double cw = CanvasBorder.Width, ch = CanvasBorder.Height;
            if (!(cw > 0) || !(ch > 0)) return false;
            var ps = _pdfManager.GetPageSizePt(_currentPage);
            double pw = ps.Item1, ph = ps.Item2;
            if (!(pw > 0) || !(ph > 0)) return false;
            double kx = cw / pw, ky = ch / ph;
            if (!(kx > 0) || !(ky > 0)) return false;
            double visScale = CanvasScale != null && CanvasScale.ScaleX > 0 ? CanvasScale.ScaleX : 1.0;
            double cx = Math.Max(0, ViewportScroll.HorizontalOffset) / visScale;
            double cy = Math.Max(0, ViewportScroll.VerticalOffset) / visScale;
            PdfElementManager.MapCanvasPointToPdfPoint(_pdfManager.GetPageRotation(_currentPage), cx, cy, pw, ph, kx, ky, out leftPt, out topPt);
            return true;
        }

        /// <summary>
        /// Does the reverse of TryCaptureOutlineView. A zero-size rectangle at the point is mapped
        /// to canvas space, then multiplied by the visual scale to get scroll offsets. ScaleX is
        /// applied to both axes.
        /// </summary>
        private void ScrollViewportToPdfPoint(double leftPt, double topPt)
        {
            if (_pdfManager == null || CanvasBorder == null || ViewportScroll == null) return;
            if (_currentPage < 0) return;
            var ps = _pdfManager.GetPageSizePt(_currentPage);
            double pw = ps.Item1, ph = ps.Item2;
            if (!(pw > 0) || !(ph > 0)) return;
            double cw = CanvasBorder.Width, ch = CanvasBorder.Height;
            if (!(cw > 0) || !(ch > 0)) return;
            double kx = cw / pw, ky = ch / ph;
            Rect r = PdfElementManager.MapBoundsUserToCanvas(_pdfManager.GetPageRotation(_currentPage), (float)leftPt, (float)topPt, (float)leftPt, (float)topPt, pw, ph, kx, ky);
            double visScale = CanvasScale != null && CanvasScale.ScaleX > 0 ? CanvasScale.ScaleX : 1.0;
            ViewportScroll.ScrollToHorizontalOffset(r.X * visScale);
            ViewportScroll.ScrollToVerticalOffset(r.Y * visScale);
        }

        /// <summary>
        /// Fills a missing coordinate from the current view, so a FitH jump changes only the
        /// vertical position. If the view cannot be captured, nothing scrolls unless both values
        /// were given.
        /// </summary>
        private void ScrollViewportToPdfPoint(double? leftPt, double? topPt)
        {
            if (leftPt.HasValue && topPt.HasValue)
            {
                ScrollViewportToPdfPoint(leftPt.Value, topPt.Value);
                return;
            }
            double curLeft, curTop;
            if (!TryCaptureOutlineView(out curLeft, out curTop)) return;
            ScrollViewportToPdfPoint(leftPt ?? curLeft, topPt ?? curTop);
        }

        /// <summary>
        /// A new entry targets the current page as an XYZ destination at the current top-left, with
        /// null zoom, which in PDF keeps the reader's zoom. If the view cannot be captured, it
        /// falls back to fitting the whole page.
        /// </summary>
        private OutlineNode NewOutlineNodeForCurrentView(string title)
        {
            var node = new OutlineNode(title, _currentPage) { Opened = true };
            node.Zoom = null;
            double leftPt, topPt;
            if (TryCaptureOutlineView(out leftPt, out topPt))
            {
                node.DestType = PdfPageDestinationType.Xyz;
                node.Left = leftPt;
                node.Top = topPt;
            }
            else
            {
                node.DestType = PdfPageDestinationType.Fit;
                node.Left = null;
                node.Top = null;
            }
            return node;
        }

        private string DefaultOutlineTitle()
        {
            // _currentPage is zero-based, so the default title shows it plus one.
            return Loc.Tf("第 {0} 页", _currentPage + 1);
        }

        /// <summary>
        /// Inserts a new entry right after the selection at the same level, or at the end of the
        /// top level when nothing is selected. It then rebuilds the tree and selects the new entry,
        /// which also triggers navigation.
        /// </summary>
        private void BtnOutlineAdd_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPdfDocument) return;
            EnsureOutlineLoaded();
            OutlineNode sel = SelectedOutlineNode();
            OutlineNode fresh = NewOutlineNodeForCurrentView(DefaultOutlineTitle());
            InsertOutlineSibling(sel, fresh);
            MarkOutlineDirty();
            RefreshOutlineTree();
            SelectOutlineNode(fresh);
        }

        private void BtnOutlineDel_Click(object sender, RoutedEventArgs e)
        {
            DeleteOutlineNode(SelectedOutlineNode());
        }

        /// <summary>
        /// If the sibling list cannot be found or does not contain after, the node is appended to
        /// the top level instead of being lost.
        /// </summary>
        private void InsertOutlineSibling(OutlineNode after, OutlineNode node)
        {
            if (node == null) return;
            if (after == null)
            {
                _outlineNodes.Add(node);
                return;
            }
            List<OutlineNode> siblings = SiblingsOf(after);
            int idx = siblings != null ? siblings.IndexOf(after) : -1;
            if (idx >= 0) siblings.Insert(idx + 1, node);
            else _outlineNodes.Add(node);
        }

        /// <summary>
        /// Adding a child, and retargeting, need both a selection and a document. Adding a sibling
        /// needs only the document, and renaming or deleting only a selection.
        /// </summary>
        private void MenuOutline_Opened(object sender, RoutedEventArgs e)
        {
            bool hasSel = SelectedOutlineNode() != null;
            bool hasDoc = HasPdfDocument;
            if (MiOutlineAddChild != null) MiOutlineAddChild.IsEnabled = hasSel && hasDoc;
            if (MiOutlineAddSibling != null) MiOutlineAddSibling.IsEnabled = hasDoc;
            if (MiOutlineRename != null) MiOutlineRename.IsEnabled = hasSel;
            if (MiOutlineRetarget != null) MiOutlineRetarget.IsEnabled = hasSel && hasDoc;
            if (MiOutlineDelete != null) MiOutlineDelete.IsEnabled = hasSel;
        }

        private void OutlineAddChild_Click(object sender, RoutedEventArgs e)
        {
            OutlineNode sel = SelectedOutlineNode();
            if (sel == null || !HasPdfDocument) return;
            // A child one level below the selection must stay within 16 levels. Example: a
            // selection at depth 16 would give 17, so the add is refused with a message.
            if (OutlineDepthOf(sel) + 1 > 16)
            {
                UiMessageBox.Show(this, Loc.Tf("目录最多 {0} 层，这一条已经到顶了。", 16),
                    Loc.T("大纲 / 目录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OutlineNode fresh = NewOutlineNodeForCurrentView(DefaultOutlineTitle());
            sel.Children.Add(fresh);
            // The parent is marked open so the new child shows once the tree is rebuilt.
            sel.Opened = true;
            MarkOutlineDirty();
            RefreshOutlineTree();
            SelectOutlineNode(fresh);
        }

        /// <summary>
        /// Does the same as BtnOutlineAdd_Click, so the menu entry and the toolbar button behave
        /// alike.
        /// </summary>
        private void OutlineAddSibling_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPdfDocument) return;
            EnsureOutlineLoaded();
            OutlineNode sel = SelectedOutlineNode();
            OutlineNode fresh = NewOutlineNodeForCurrentView(DefaultOutlineTitle());
            InsertOutlineSibling(sel, fresh);
            MarkOutlineDirty();
            RefreshOutlineTree();
            SelectOutlineNode(fresh);
        }
    }
}
