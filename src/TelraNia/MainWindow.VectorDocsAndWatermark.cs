/*
 * Loads parsed vector documents (HPGL/PLT, SVG and DXF kinds) into the main canvas and shows the
 * tool buttons for that kind. It also provides an HPGL cut summary dialog, a sanitized SVG export,
 * and the buttons for comparing with the previous version and opening the version store. Most of
 * the code manages page watermarks. OpenWatermarkBaseSpec chooses the dialog's starting spec by
 * comparing the watermarks already on pages with the saved settings. ApplyWatermark detaches every
 * existing watermark, attaches new ones on the target pages, puts back the old ones where page
 * geometry can't be read, and records a single whole-document undo step. The lists in _pages hold
 * each page's visuals, and attach and detach also update MainCanvas when the page is _currentPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns false for a null or disabled editor; otherwise returns CanRedo when redo is true
        /// and CanUndo when it is false.
        /// </summary>
        internal static bool EditorCanRoute(System.Windows.Controls.Primitives.TextBoxBase? editor, bool redo)
        {
            if (editor is null || !editor.IsEnabled)
            {
                return false;
            }

            return redo ? editor.CanRedo : editor.CanUndo;
        }

        /// <summary>
        /// Copies the field into a local first, so the null check and the Cancel call act on the
        /// same instance even if _vectorParseCancel is replaced in between.
        /// </summary>
        internal void CancelVectorParse()
        {
            CancellationTokenSource? token = _vectorParseCancel;
            if (token is null)
            {
                return;
            }

            // An ObjectDisposedException from an already disposed source is swallowed and treated
            // as nothing left to cancel.
            try
            {
                token.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// These compare _vectorKind, which ApplyVectorDocument sets, against the kind constants;
        /// the SVG constant is also used as the default extension in the sanitize save dialog.
        /// </summary>
        private bool IsHpglDocument => _vectorKind == VectorKindHpgl;
        private bool IsSvgDocument => _vectorKind == VectorKindSvg;
        private bool IsDxfFileDocument => _vectorKind == VectorKindDxf;

        /// <summary>
        /// Both loaders only forward to BeginLoadPlt and BeginLoadSvg and pass their
        /// Task&lt;bool&gt; through unchanged.
        /// </summary>
        private Task<bool> LoadHpglAsync(string path)
        {
            return BeginLoadPlt(path);
        }

        private Task<bool> LoadSvgAsync(string path)
        {
            return BeginLoadSvg(path);
        }

        /// <summary>
        /// 把一份解析好的矢量文件装进主视图：建页面画布、加入图元、统计图层并适配缩放。
        /// </summary>
        private void ApplyVectorDocument(Rendering.CanvasTransform geom, List<BaseVisual> visuals, string kind)
        {
            // Clears the background image and resets the background renderer so a raster from an
            // earlier document doesn't stay under the vector page.
            BgImage.Source = null;
            _bgRender.ResetForNewSource();
            // Each canvas size is clamped to at least 1, so degenerate geometry still gives a
            // usable border: a CanvasW of 0 becomes a width of 1.
            CanvasBorder.Width = Math.Max(1d, geom.CanvasW);
            CanvasBorder.Height = Math.Max(1d, geom.CanvasH);
            CanvasBorder.Visibility = Visibility.Visible;
            // Merge mode and bulk import wrap the loop so all visuals are added and rendered as
            // one batch; FlushMerged must follow the last AddVisual.
            MainCanvas.SetMergeMode(true);
            MainCanvas.BeginBulkImport();
            foreach (BaseVisual visual in visuals)
            {
                MainCanvas.AddVisual(visual);
                visual.Render();
            }

            MainCanvas.FlushMerged();
            _vectorKind = kind;
            // Counts visuals per layer in a new case-insensitive dictionary, skipping visuals with
            // no layer name. For layers "A", "a" and "B" the result is {A: 2, B: 1}, and the key
            // keeps the casing seen first.
            _dxfLayers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (BaseVisual visual in visuals)
            {
                if (string.IsNullOrEmpty(visual.LayerName))
                {
                    continue;
                }

                // TryGetValue leaves count at 0 for a name not seen yet, so the first visual on a
                // layer stores 1.
                _dxfLayers.TryGetValue(visual.LayerName, out int count);
                _dxfLayers[visual.LayerName] = count + 1;
            }

            // The same geometry becomes both the DXF geometry and the OCR document reference; the
            // insert units are reset to 0 and the frame count to 1, so nothing from an earlier
            // multi-frame source remains.
            _dxfLayersOpen = false;
            _dxfGeom = geom;
            _ocrDocRef = geom;
            _dxfInsUnits = 0;
            _imgFrameCount = 1;
            // The layer panel is shown for every vector kind, not only DXF, because the layer
            // counts above are filled for any kind.
            if (PanelDxfLayers != null)
            {
                PanelDxfLayers.Visibility = Visibility.Visible;
            }

            RefreshDxfLayerList();
            UpdateVectorToolButtons();
            // FitOnLoad is queued at Loaded priority so it runs after the pending layout pass,
            // once the new border size has taken effect.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(FitOnLoad));
        }

        /// <summary>
        /// The stats button is shown only for HPGL and the sanitize button only for SVG; the tools
        /// panel is shown when either applies, so a DXF document hides all three.
        /// </summary>
        private void UpdateVectorToolButtons()
        {
            if (BtnHpglStats != null)
            {
                BtnHpglStats.Visibility = IsHpglDocument ? Visibility.Visible : Visibility.Collapsed;
            }

            if (BtnSvgSanitize != null)
            {
                BtnSvgSanitize.Visibility = IsSvgDocument ? Visibility.Visible : Visibility.Collapsed;
            }

            if (PanelVectorTools != null)
            {
                PanelVectorTools.Visibility = IsHpglDocument || IsSvgDocument ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnHpglStats_Click(object sender, RoutedEventArgs e)
        {
            // Needs both the HPGL kind and a parsed _hpglDoc; if either is missing the click does
            // nothing.
            if (!IsHpglDocument || _hpglDoc is null)
            {
                return;
            }

            ShowHpglStatsDialog(_hpglDoc);
        }

        /// <summary>
        /// Builds a modal, fixed-width dialog in code: a file-name header, one row for each pair
        /// from BuildSummaryRows, a separator, a note on how the figures are measured, and an OK
        /// button.
        /// </summary>
        private void ShowHpglStatsDialog(Licensing.PlotDocument doc)
        {
            Window win = new()
            {
                Title = Localizer.T("PLT 切割汇总"),
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(250, 250, 250))
            };
            TelraNia.Widgets.WindowStyler.Apply(win);
            // The owner is set only when the application has a main window other than this dialog,
            // so CenterOwner has a window to center on.
            if (Application.Current is not null && Application.Current.MainWindow is not null && Application.Current.MainWindow != win)
            {
                win.Owner = this;
            }

            // A failure in Localizer.Attach is swallowed, so the dialog still opens without it.
            try
            {
                Localizer.Attach(win);
            }
            catch
            {
            }

            StackPanel panel = new()
            {
                Margin = new Thickness(18, 16, 18, MdFlowBasePx)
            };
            // A null _openedFilePath becomes an empty string, which gives an empty header instead
            // of an exception.
            panel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(_openedFilePath ?? ""),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb((byte)CmpReportMaxPages, (byte)CmpReportMaxPages, (byte)CmpReportMaxPages)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 10)
            });

            foreach (KeyValuePair<string, string> item in Licensing.PltParser.BuildSummaryRows(doc))
            {
                // The value is added first and docked right. The key TextBlock is added last, so
                // it fills the rest of the row on the left.
                DockPanel row = new()
                {
                    Margin = new Thickness(0, 3, 0, 3)
                };
                row.Children.Add(new TextBlock
                {
                    Text = item.Value,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                    HorizontalAlignment = HorizontalAlignment.Right
                });
                // Applies the dock to the child just added, which is the value TextBlock.
                DockPanel.SetDock(row.Children[row.Children.Count - 1], Dock.Right);
                row.Children.Add(new TextBlock
                {
                    Text = item.Key,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63))
                });
                panel.Children.Add(row);
            }

            panel.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                Margin = new Thickness(0, 10, 0, 8)
            });
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.T("口径：1 绘图仪单位 = 0.025 mm；切割长度按真实几何（含圆周/弧长/矩形周长）累加；落刀次数 = 抬笔→落笔（PD 触发）；空走 = 抬笔状态的全部移动；占位 = 全部轨迹的绝对包围盒。"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 17
            });

            // IsDefault and IsCancel are both set, so Enter and Esc both close the dialog through
            // this button.
            Button ok = new()
            {
                Content = Localizer.T("确定"),
                MinWidth = CompareGridCellPt,
                Height = 32,
                Margin = new Thickness(0, MdFlowBasePx, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true,
                IsCancel = true
            };
            ok.Click += delegate { win.Close(); };
            panel.Children.Add(ok);

            win.Content = panel;
            win.ShowDialog();
        }

        private void BtnSvgSanitize_Click(object sender, RoutedEventArgs e)
        {
            if (!IsSvgDocument)
            {
                return;
            }

            // Suggests the opened file's base name plus "_clean" in the same folder; an empty
            // directory leaves InitialDirectory null.
            string dir = Path.GetDirectoryName(_openedFilePath!) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(_openedFilePath!);
            Microsoft.Win32.SaveFileDialog dlg = new()
            {
                Filter = LocFilter("SVG 矢量|*.svg"),
                FileName = baseName + "_clean",
                InitialDirectory = string.IsNullOrEmpty(dir) ? null : dir,
                AddExtension = true,
                DefaultExt = VectorKindSvg,
                OverwritePrompt = false
            };
            // OverwritePrompt is off because the extension is forced to .svg after the dialog
            // closes. The existing-file check below runs on that final path: typing "out.txt"
            // writes "out.svg" and asks about "out.svg".
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            string path = Path.ChangeExtension(dlg.FileName, ".svg");
            if (File.Exists(path)
                && UiMessageBox.Show(this, $"文件 {Path.GetFileName(path)} 已存在，是否要替换它？", "净化导出", MessageBoxButton.YesNo, (MessageBoxImage)MbiOffState) != MessageBoxResult.Yes)
            {
                return;
            }

            // The result is discarded; SaveAsSvgSanitized reports success or failure to the user
            // itself.
            _ = SaveAsSvgSanitized(path);
        }

        /// <summary>把当前文档导出为净化 SVG：文字轮廓化、只保留可写的图元。</summary>
        private bool SaveAsSvgSanitized(string path)
        {
            // Passes every BaseVisual on the canvas to SvgExporter, with the canvas size clamped
            // to at least 1. The exporter returns the counts of outlined text and unsupported
            // objects through out parameters, and the summary message is built from those counts.
            try
            {
                List<BaseVisual> all = MainCanvas.AllVisuals.OfType<BaseVisual>().ToList();
                // Counts visible watermarks before the export so the message can say they were not
                // written; hidden watermarks are not counted.
                int watermarkDropped = all.Count(v => v is WatermarkVisual wm && !wm.IsHidden);
                global::App.Redaction.SvgExporter.SaveSvg(path, all, Math.Max(1d, CanvasBorder.Width), Math.Max(1d, CanvasBorder.Height), out int outlined, out int unsupported);
                string text = Localizer.Tf("已导出净化 SVG：{0} 个文字轮廓", outlined);
                if (unsupported > 0)
                {
                    text += "\n" + Localizer.Tf("另有 {0} 个文档对象取不出可写的轮廓，未写入。", unsupported);
                }

                if (watermarkDropped > 0)
                {
                    text += "\n" + Localizer.Tf("整页水印 {0} 枚不在净化导出的口径内（它只出文档本身的内容），未写入。", watermarkDropped);
                }

                text += "\n\n" + Localizer.T("输出只有黑色线条与文字轮廓，不含注释、隐藏层与编辑器元数据。");
                // The message can be suppressed under the key "svg_export_done".
                UiMessageBox.ShowSuppressible(this, text, "净化导出完成",
                    "svg_export_done", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during export is shown with its message, and the method returns
                // false.
                UiMessageBox.Show(this, Localizer.Tf("无法导出净化 SVG：{0}", ex.Message), "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 对比上一版：在后台查找当前已保存文件的上一版。
        /// </summary>
        private void BtnComparePrevious_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while a report or a version lookup is running; setting
            // _versionLookupBusy before starting the task stops a second click from starting
            // another lookup.
            if (_reportBusy || _versionLookupBusy)
            {
                return;
            }

            if (!HasOpenDocument || string.IsNullOrEmpty(_openedFilePath))
            {
                UiMessageBox.Show(this, "当前没有打开已保存的文件，没有上一版可对比。",
                    "上一版快照", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The path is captured now, so the background lookup works on the file that was open
            // at the time of the click.
            string path = _openedFilePath;
            _versionLookupBusy = true;

            // LookupPreviousVersion runs on a thread-pool thread; the task is not awaited.
            _ = Task.Run(new VersionCompareState { path0 = path, Window = this }.LookupPreviousVersion);
        }

        /// <summary>
        /// 打开版本库对话框。
        /// </summary>
        private void BtnVersionStore_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally; the dialog result is not used.
            VersionStoreDialog dialog = new(this);
            _ = dialog.ShowDialog();
        }

        // 整份文档的编辑：标记为整份文档后记入撤销历史。
        private void RecordWholeDocument(History.AnnotationUndoCommand cmd)
        {
            // Sets WholeDocument before the command reaches Record. A null command skips the flag
            // but is still passed to Record.
            if (cmd != null)
            {
                cmd.WholeDocument = true;
            }

            Record(cmd);
        }

        /// <summary>图片内容有几处没能画进文件时的说明；没有缺失就是空串。</summary>
        private string ImgVecMissedNote() =>
            _imgVecMissed > 0
                ? Localizer.Tf("另有 {0} 处图片内容没能画进文件（粘贴图片或章面签名图编码/绘制失败），导出件上会缺这一块。", _imgVecMissed)
                : "";

        /// <summary>清掉"水印缺位"标志。</summary>
        private void ResetWatermarkRasterMiss() => _wmRasterBlank = false;

        /// <summary>有可见水印的画面为空时记下"水印缺位"。</summary>
        private void NoteWatermarkRasterMiss(IEnumerable<BaseVisual>? visuals)
        {
            // Once the flag is set, later calls return at once until ResetWatermarkRasterMiss
            // clears it. The scan stops at the first visible watermark whose drawing has no ink.
            if (_wmRasterBlank || visuals is null)
            {
                return;
            }

            foreach (BaseVisual v in visuals)
            {
                if (v is WatermarkVisual wm && !wm.IsHidden && !DrawingHasInk(wm.Drawing))
                {
                    _wmRasterBlank = true;
                    return;
                }
            }
        }

        /// <summary>画面里有没有一笔真东西（DrawingGroup 递归查看其子项）。</summary>
        private static bool DrawingHasInk(Drawing? d)
        {
            // Null has no ink. A group has ink only if some child has ink, so a group holding only
            // an empty group counts as empty, and adding a GeometryDrawing to it makes it count as
            // ink. Any other non-null Drawing counts as ink.
            if (d is null)
            {
                return false;
            }

            if (d is DrawingGroup g)
            {
                foreach (Drawing c in g.Children)
                {
                    if (DrawingHasInk(c))
                    {
                        return true;
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>导出件的水印缺位声明；没有缺位就是空串。</summary>
        private string WatermarkRasterMissedNote() =>
            _wmRasterBlank
                ? Localizer.T("注意：有页的水印没能画出来——水印图片读不出来（文件被移动或删除）或正文为空，该页的水印层在文件里是缺的。")
                : "";

        /// <summary>
        /// 打开水印设置对话框，按结果在目标页上铺水印或移除全部水印（均可撤销）。
        /// </summary>
        private void BtnWatermark_Click(object sender, RoutedEventArgs e)
        {
            // When this check returns false, the handler returns without showing any message.
            if (!Licensing.FeatureGate.B(MbiOffState))
            {
                return;
            }

            if (!HasOpenDocument)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再设置水印。"),
                    Localizer.T("水印"), MessageBoxButton.OK, (MessageBoxImage)ComparePixelPairsPerPage);
                return;
            }

            // Paste mode is cancelled and page data is saved before anything reads or changes the
            // watermarks in _pages.
            if (_pasteMode)
            {
                CancelPaste();
            }

            SavePageData();
            WatermarkSpec baseSpec = OpenWatermarkBaseSpec();
            // The dialog receives the starting spec and the page count, which it needs for
            // page-range rules.
            global::App.Redaction.WatermarkDialogWindow dialog = new(this, baseSpec, WatermarkPageCount());
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The remove path records an undo step and reports how many pages lost a watermark.
            if (dialog.RemoveRequested)
            {
                int removedAll = RemoveAllWatermarks(recordUndo: true);
                UiMessageBox.ShowSuppressible(this,
                    removedAll > 0 ? Localizer.Tf("已移除 {0} 页上的水印（可撤销）。", removedAll) : Localizer.T("这份文档上没有水印。"),
                    Localizer.T("水印"), "watermark_removed",
                    MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                return;
            }

            // A null Result falls back to the starting spec. The spec is saved as the local
            // setting before it is applied, so the next dialog compares against it.
            WatermarkSpec spec = dialog.Result ?? baseSpec;
            SaveWatermarkSettings(spec);
            int applied = ApplyWatermark(spec);
            // When nothing was applied, these explain why. Zero targets means the page rule
            // matched no page; otherwise every target page failed its geometry lookup.
            int targeted = LastWatermarkTargetPages;
            int geoFailed = LastWatermarkGeometryFailedPages;
            if (applied == 0)
            {
                UiMessageBox.Show(this,
                    targeted == 0
                        ? Localizer.T("这份文档上没有一页落在所选页码规则里，水印没有落下。请检查页码范围。")
                        : Localizer.Tf("页码规则选中了 {0} 页，但这些页的版面尺寸读不出来，水印没有落下。", targeted),
                    Localizer.T("水印"), MessageBoxButton.OK, (MessageBoxImage)ComparePixelPairsPerPage);
                return;
            }

            UiMessageBox.ShowSuppressible(this,
                geoFailed > 0
                    ? Localizer.Tf("已在 {0} 页上铺好水印（可撤销）。另有 {1} 页读不到版面尺寸，没有铺上，这些页原有的水印保持原样。", applied, geoFailed)
                    : Localizer.Tf("已在 {0} 页上铺好水印（可撤销）。", applied),
                Localizer.T("水印"), "watermark_applied",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
        }

        /// <summary>当前文档的总页数（无文档为 1）。</summary>
        private int WatermarkPageCount()
        {
            // Returns 1 when there are no PDF bytes or the manager is not loaded. Otherwise
            // returns the PDF page count, but never less than 1.
            if (_openedPdfBytes is null || _pdfManager is null || !_pdfManager.IsLoaded)
            {
                return 1;
            }

            return Math.Max(1, _pdfManager.GetPageCount());
        }

        /// <summary>当前文档上铺着的水印设置（按水印数最多的那一份）。</summary>
        internal WatermarkSpec? FindAppliedWatermarkSpec()
        {
            // Specs are grouped by SameLayoutAs with a linear search, not by hashing. Pages are
            // visited in ascending order and best is replaced only on a strictly greater count, so
            // ties go to the spec seen first. With A on pages 0 and 1 and B on pages 2 and 3, A
            // wins. A clone is returned so callers can't change the spec on the page.
            List<KeyValuePair<WatermarkSpec, int>> tally = new();
            foreach (KeyValuePair<int, List<BaseVisual>> page in _pages.OrderBy(p => p.Key))
            {
                foreach (BaseVisual v in page.Value)
                {
                    if (v is not WatermarkVisual wv)
                    {
                        continue;
                    }

                    int idx = -1;
                    for (int i = 0; i < tally.Count; i++)
                    {
                        if (tally[i].Key.SameLayoutAs(wv.Spec))
                        {
                            idx = i;
                            break;
                        }
                    }

                    if (idx >= 0)
                    {
                        tally[idx] = new KeyValuePair<WatermarkSpec, int>(tally[idx].Key, tally[idx].Value + 1);
                    }
                    else
                    {
                        tally.Add(new KeyValuePair<WatermarkSpec, int>(wv.Spec, 1));
                    }
                }
            }

            if (tally.Count == 0)
            {
                return null;
            }

            KeyValuePair<WatermarkSpec, int> best = tally[0];
            for (int i = 1; i < tally.Count; i++)
            {
                if (tally[i].Value > best.Value)
                {
                    best = tally[i];
                }
            }

            return best.Key.Clone();
        }

        /// <summary>当前文档上铺着的水印彼此两样吗（同是水印、不同设置）？</summary>
        internal bool AppliedWatermarkSpecsDisagree()
        {
            // The first watermark in page order is the reference, and any later one with a
            // different layout returns true. With no watermarks or only one, the result is false.
            WatermarkSpec? first = null;
            foreach (KeyValuePair<int, List<BaseVisual>> page in _pages.OrderBy(p => p.Key))
            {
                foreach (BaseVisual v in page.Value)
                {
                    if (v is not WatermarkVisual wv)
                    {
                        continue;
                    }

                    if (first is null)
                    {
                        first = wv.Spec;
                    }
                    else if (!first.SameLayoutAs(wv.Spec))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 打开水印设置对话框时的起点：未铺过水印或已铺的水印彼此不一致时按本机设置；
        /// 已铺的与本机设置一致时按已铺的；否则问用户按哪一份打开。
        /// </summary>
        private WatermarkSpec OpenWatermarkBaseSpec()
        {
            // With no watermark on any page, the saved settings are used. If the applied
            // watermarks disagree with each other, the saved settings are used. If the applied
            // layout matches the saved one, the applied spec is used. Otherwise the user chooses:
            // Yes gives the saved settings and No gives the applied spec.
            WatermarkSpec? onPage = FindAppliedWatermarkSpec();
            if (onPage is null)
            {
                return LoadWatermarkSettings();
            }

            WatermarkSpec saved = LoadWatermarkSettings();
            bool disagree = AppliedWatermarkSpecsDisagree();
            if (disagree)
            {
                return saved;
            }

            if (onPage.SameLayoutAs(saved))
            {
                return onPage;
            }

            bool justImported = UiMessageBox.Show(
                this,
                Localizer.T("文档上已铺的水印与本机保存的水印设置不一致（可能刚导入过模板）。这次按哪一份打开对话框？")
                + "\n\n" + Localizer.T("选「是」按本机设置（刚导入的那一份）；选「否」按文档上已铺的水印继续修改。"),
                Localizer.T("水印"),
                MessageBoxButton.YesNo,
                (MessageBoxImage)MbiOffState) == MessageBoxResult.Yes;
            return justImported ? saved : onPage;
        }

        /// <summary>
        /// 目标页的设计尺寸与每 PDF 点的设计单位数。PDF 文档按 PdfDisplayDpi 的显示尺寸计算
        /// （当前页用画布的实际尺寸）；非 PDF 文档只有第 0 页，取画布尺寸。读不出来返回 false。
        /// </summary>
        private bool WatermarkPageGeometry(int page, out double w, out double h, out double unitsPerPoint)
        {
            // The outputs get defined values first, so every false return leaves width and height
            // at 0 and units per point at 1.
            w = h = 0d;
            unitsPerPoint = 1d;
            if (_openedPdfBytes is not null)
            {
                if (_pdfManager is null || !_pdfManager.IsLoaded)
                {
                    return false;
                }

                (double pdfW, double pdfH) = _pdfManager.GetPageSizePt(page);
                // Written as !(x > 0) so that NaN is rejected as well as zero and negative sizes.
                if (!(pdfW > 0d) || !(pdfH > 0d))
                {
                    return false;
                }

                (int dispW, int dispH) = GetDisplaySize(pdfW, pdfH, PdfDisplayDpi);
                // The current page uses the real canvas size when both sides exceed 1; other pages
                // use the display size at PdfDisplayDpi. Units per point is width divided by PDF
                // width, so a 612 pt page shown 816 units wide gives about 1.333.
                if (page == _currentPage && CanvasBorder.Width > 1d && CanvasBorder.Height > 1d)
                {
                    w = CanvasBorder.Width;
                    h = CanvasBorder.Height;
                }
                else
                {
                    w = dispW;
                    h = dispH;
                }

                unitsPerPoint = w / pdfW;
                return unitsPerPoint > 0d;
            }

            // A non-PDF document has only page 0. DXF uses 1 unit per point; other kinds use
            // RedactUnitsPerPoint.
            if (page != 0 || !TryGetValidCanvasSize(out w, out h))
            {
                return false;
            }

            unitsPerPoint = IsDxfDocument ? 1d : RedactUnitsPerPoint;
            return true;
        }

        /// <summary>最近一次水印操作：选出来的页数（规则没选上任何一页时为 0）。</summary>
        internal int LastWatermarkTargetPages { get; private set; }

        /// <summary>最近一次水印落下时，因版面尺寸读不出来而没铺的页数。</summary>
        internal int LastWatermarkGeometryFailedPages { get; private set; }

        /// <summary>在所选规则命中的页上铺水印（替换原有水印，可撤销）；返回实际铺了几页。</summary>
        internal int ApplyWatermark(WatermarkSpec spec)
        {
            // Both counters are reset first, so a null spec or an empty target set leaves them at
            // 0.
            LastWatermarkTargetPages = 0;
            LastWatermarkGeometryFailedPages = 0;
            if (spec is null)
            {
                return 0;
            }

            if (_pasteMode)
            {
                CancelPaste();
            }

            SavePageData();
            int pageCount = WatermarkPageCount();
            List<int> targets = new();
            // Asks the spec about each page index from 0 to pageCount − 1, passing the page count
            // so rules relative to the last page can be decided.
            for (int p = 0; p < pageCount; p++)
            {
                if (spec.AppliesToPage(p, pageCount))
                {
                    targets.Add(p);
                }
            }

            LastWatermarkTargetPages = targets.Count;
            if (targets.Count == 0)
            {
                return 0;
            }

            // Detaches watermarks from every page, not only the target pages, so watermarks on
            // pages outside the targets stay removed. Sorting by page and then by ascending index
            // lets re-attaching in list order rebuild the original positions: [W, a, W] detaches
            // indices 2 and 0, and inserting at 0 and then at 2 gives [W, a, W] again.
            List<WatermarkEntry> previous = DetachAllWatermarks();
            previous.Sort((a, b) => a.Page != b.Page ? a.Page.CompareTo(b.Page) : a.Index.CompareTo(b.Index));
            List<WatermarkEntry> added = new();
            HashSet<int> geometryFailed = new();
            try
            {
                foreach (int p in targets)
                {
                    if (!WatermarkPageGeometry(p, out double pw, out double ph, out double unitsPerPoint))
                    {
                        geometryFailed.Add(p);
                        continue;
                    }

                    // Each page gets its own clone of the spec and its own page size and scale.
                    WatermarkVisual vis = new(spec.Clone(), pw, ph, unitsPerPoint);
                    // AboveContent 时铺在最上，否则铺在最底（正文之下）。
                    int at = AttachWatermark(p, vis, spec.AboveContent ? int.MaxValue : 0);
                    // Stores the position AttachWatermark actually used, after clamping, so undo
                    // and redo insert at the same place.
                    added.Add(new WatermarkEntry { Page = p, Vis = vis, Index = at });
                }
            }
            catch
            {
                // 挂载中途失败：先摘掉已挂上的新水印、原样挂回原有的，再把异常上抛。
                LastWatermarkGeometryFailedPages = Math.Max(0, targets.Count - added.Count);
                // On an exception, the new watermarks are removed and the old ones put back in
                // sorted order before rethrowing. The failed-page count covers every target that
                // wasn't attached.
                foreach (WatermarkEntry r in added)
                {
                    DetachWatermark(r.Page, r.Vis);
                }

                foreach (WatermarkEntry r in previous)
                {
                    _ = AttachWatermark(r.Page, r.Vis, r.Index);
                }

                throw;
            }

            // When no page could be attached, every old watermark is put back and 0 is returned.
            // No undo step is recorded and the document is not marked dirty.
            LastWatermarkGeometryFailedPages = geometryFailed.Count;
            if (added.Count == 0)
            {
                foreach (WatermarkEntry r in previous)
                {
                    _ = AttachWatermark(r.Page, r.Vis, r.Index);
                }

                return 0;
            }

            // 读不到版面尺寸的页不铺，该页原有的水印照原样挂回去。
            HashSet<WatermarkEntry> keptBack = new();
            // Only pages whose geometry failed get their old watermarks back. These pages never
            // received a new watermark, so their original indices still apply.
            foreach (WatermarkEntry r in previous)
            {
                if (geometryFailed.Contains(r.Page))
                {
                    _ = AttachWatermark(r.Page, r.Vis, r.Index);
                    _ = keptBack.Add(r);
                }
            }

            // replaced holds the old watermarks that stay removed; undo re-attaches exactly these,
            // and kept-back entries are never touched by undo or redo.
            List<WatermarkEntry> replaced = keptBack.Count == 0
                ? previous
                : previous.Where(r => !keptBack.Contains(r)).ToList();

            // Undo detaches the new watermarks before re-attaching the replaced ones, and redo
            // does the reverse, so each insert sees the list state its recorded index came from.
            RecordWholeDocument(new Editing.AnnotationActionCommand(() =>
            {
                foreach (WatermarkEntry r in added)
                {
                    DetachWatermark(r.Page, r.Vis);
                }

                foreach (WatermarkEntry r in replaced)
                {
                    AttachWatermark(r.Page, r.Vis, r.Index);
                }
            }, () =>
            {
                foreach (WatermarkEntry r in replaced)
                {
                    DetachWatermark(r.Page, r.Vis);
                }

                foreach (WatermarkEntry r in added)
                {
                    AttachWatermark(r.Page, r.Vis, r.Index);
                }
            }));
            // The document is marked dirty and the buttons are refreshed only after a real change
            // has been recorded.
            MarkDirty();
            UpdateButtonStates();
            return added.Count;
        }

        /// <summary>摘掉全部水印（整份文档编辑，可撤销）；返回摘掉的页数。</summary>
        internal int RemoveAllWatermarks(bool recordUndo)
        {
            // Returns the number of distinct pages, not watermarks: three watermarks on pages 0, 0
            // and 2 give 2. With recordUndo false the removal can't be undone.
            SavePageData();
            List<WatermarkEntry> removed = DetachAllWatermarks();
            if (removed.Count == 0)
            {
                return 0;
            }

            if (recordUndo)
            {
                RecordWholeDocument(new Editing.AnnotationActionCommand(() =>
                {
                    foreach (WatermarkEntry r in removed)
                    {
                        _ = AttachWatermark(r.Page, r.Vis, r.Index);
                    }
                }, () =>
                {
                    foreach (WatermarkEntry r in removed)
                    {
                        DetachWatermark(r.Page, r.Vis);
                    }
                }));
            }

            MarkDirty();
            UpdateButtonStates();
            return removed.Select(r => r.Page).Distinct().Count();
        }

        /// <summary>摘掉所有页上的水印；返回摘掉的条目（页码、水印、原位置）。</summary>
        private List<WatermarkEntry> DetachAllWatermarks()
        {
            List<WatermarkEntry> removed = new();
            // Iterates over a snapshot of the page pairs. Going from the end of each list lets
            // RemoveAt run without shifting items not yet visited, so each recorded Index is the
            // position before any removal on that page.
            foreach (KeyValuePair<int, List<BaseVisual>> pair in _pages.ToList())
            {
                for (int i = pair.Value.Count - 1; i >= 0; i--)
                {
                    if (pair.Value[i] is WatermarkVisual wv)
                    {
                        removed.Add(new WatermarkEntry { Page = pair.Key, Vis = wv, Index = i });
                        pair.Value.RemoveAt(i);
                        if (pair.Key == _currentPage)
                        {
                            MainCanvas.RemoveVisual(wv);
                        }
                    }
                }
            }

            return removed;
        }

        /// <summary>把水印插到某页列表的指定位置（越界则夹到范围内）；返回实际位置。</summary>
        private int AttachWatermark(int page, WatermarkVisual vis, int index)
        {
            // Creates the page list if it is missing. The index is clamped to the list bounds, so
            // int.MaxValue appends on top and 0 inserts at the bottom. The canvas is updated only
            // for the current page.
            if (!_pages.TryGetValue(page, out List<BaseVisual>? items))
            {
                items = new List<BaseVisual>();
                _pages[page] = items;
            }

            int at = Math.Max(0, Math.Min(index, items.Count));
            items.Insert(at, vis);
            vis.Render();
            if (page == _currentPage)
            {
                MainCanvas.InsertVisual(at, vis);
            }

            return at;
        }

        private void DetachWatermark(int page, WatermarkVisual vis)
        {
            // Removing an item that isn't in the list does nothing. The canvas removal for the
            // current page runs whether or not the list held the watermark.
            if (_pages.TryGetValue(page, out List<BaseVisual>? items))
            {
                _ = items.Remove(vis);
            }

            if (page == _currentPage)
            {
                MainCanvas.RemoveVisual(vis);
            }
        }
    }
}
