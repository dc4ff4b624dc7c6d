using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Licensing;
using Rendering;

namespace TelraNia
{
    // DXF documents: reading the file text, opening, writing back as DXF and the layer list.
    public partial class MainWindow
    {
        /// <summary>DXF 文件 → 文本（按 BOM / 版本 / $DWGCODEPAGE 解码）。</summary>
        internal static string ReadDxfText(string path)
        {
            return DxfDocumentLoader.ReadText(path);
        }

        /// <summary>打开流程里的 DXF 一步：后台解析、落成图元、列出图层。</summary>
        private Task<bool> LoadDxfAsync(string path)
        {
            ResetDocumentMeta();
            return BeginLoadDxf(path);
        }

        /// <summary>同名文件已存在时的下一个候选名：「名 (2).dxf」「名 (3).dxf」……取第一个不存在的。</summary>
        private static string DxfNextSaveCandidate(string path)
        {
            string dir = Path.GetDirectoryName(path) ?? "";
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // A stem that already ends in " (n)" counts on from n.
            int n = 2;
            int open = stem.LastIndexOf(" (", StringComparison.Ordinal);
            int parsed;
            if (open > 0 && stem.EndsWith(")", StringComparison.Ordinal)
                && int.TryParse(stem.Substring(open + 2, stem.Length - open - 3), out parsed) && parsed >= 1)
            {
                stem = stem.Substring(0, open);
                n = parsed + 1;
            }
            string candidate;
            do
            {
                candidate = Path.Combine(dir, stem + " (" + n + ")" + ext);
                n++;
            }
            while (File.Exists(candidate));
            return candidate;
        }

        /// <summary>覆盖原 DXF 前的第二次提醒：打开时跳过的实体写回后就没有了。</summary>
        private static string DxfOverwriteLossText(int skippedEntities)
        {
            string text = skippedEntities > 0
                ? Localizer.Tf("打开这份图纸时有 {0} 个实体没能读入（块引用、填充、样条或未支持的类型），覆盖后它们会从文件里消失。", skippedEntities)
                : Localizer.T("写回的 DXF 只含画布上能写出的对象，原文件里的线型、图层颜色等设置不会保留。");
            return text + "\n\n" + Localizer.T("确定要覆盖原文件吗？选「另存新名」则保留原图。");
        }

        /// <summary>
        /// 把画布上的对象写成 DXF：转换 → 写出文本 → 读回自检，自检通过才落盘（原子写，936 代码页）。
        /// 填充、自由笔迹和符号的写回（HATCH / SPLINE / 块）需要含 DXF 写回位的激活码，否则只写轮廓。
        /// </summary>
        private bool SaveAsDxf(string targetPath)
        {
            try
            {
                CanvasTransform transform = _dxfGeom;
                int units = IsDxfDocument ? _dxfInsUnits : 0;
                if (transform == null)
                {
                    // Raster and PDF pages are written in millimetres, the page's top-left at (0, height),
                    // at the page's own canvas units per point (a PDF page is laid out at PdfDisplayDpi).
                    double scale = OcrUnitsPerPoint(_currentPage) * 72.0 / 25.4;
                    transform = new CanvasTransform
                    {
                        Scale = scale,
                        OriginX = 0,
                        OriginY = Math.Max(1d, CanvasBorder.Height) / scale,
                        CanvasW = Math.Max(1d, CanvasBorder.Width),
                        CanvasH = Math.Max(1d, CanvasBorder.Height)
                    };
                    units = UnitConversion.Millimeters;
                }

                bool fills = FeatureGate.IsEnabled(16) && FeatureGate.Authorize(16);
                List<BaseVisual> all = MainCanvas.AllVisuals.OfType<BaseVisual>().ToList();
                List<DxfExportEntity> entities = new List<DxfExportEntity>();
                List<string> layers = new List<string>();
                List<DxfExportBlock> blocks = new List<DxfExportBlock>();
                int unsupported = DxfExportConverter.ConvertVisuals(all, transform, entities, layers, fills, blocks, out int filled, out int skippedFill);
                if (entities.Count == 0)
                {
                    UiMessageBox.Show(this, Localizer.T("画布上没有能写成 DXF 的对象。"), Localizer.T("导出 DXF"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                string text = DxfWriter.WriteDxf(entities, layers, units, blocks);
                string mismatch = RoundTripVerifier.Verify(text, entities, blocks);
                if (mismatch != null)
                {
                    UiMessageBox.Show(this, Localizer.Tf("写出的 DXF 读回自检没有通过，文件没有保存：\n{0}", mismatch), Localizer.T("导出 DXF"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                AtomicFile.WriteAtomic(targetPath, new DxfWriteBuffer { text = text }.WriteTextToPath);

                string msg = Localizer.Tf("已导出 DXF：{0} 个实体 / {1} 个图层", entities.Count, layers.Count);
                if (unsupported > 0)
                    msg += "\n" + Localizer.Tf("另有 {0} 个对象没有对应的 DXF 实体，未写入。", unsupported);
                if (skippedFill > 0 && !fills)
                    msg += "\n" + Localizer.Tf("{0} 个填充、自由笔迹或符号只写了轮廓或未写入：DXF 写回增强是 Pro 功能（需要含该功能的激活码）。", skippedFill);
                UiMessageBox.Show(this, msg, Localizer.T("导出 DXF"), MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("无法导出 DXF：{0}", ex.Message), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>矢量文档打开着时重建图层列表（撤销、重做、删除之后调用）。</summary>
        private void RefreshDxfLayerListIfOpen()
        {
            if (_dxfGeom != null) RefreshDxfLayerList();
        }

        /// <summary>按画布上的文档内容重新数各图层的对象，重建左侧图层列表。</summary>
        private void RefreshDxfLayerList()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BaseVisual v in DxfLayerVisuals(null))
            {
                counts.TryGetValue(v.LayerName, out int n);
                counts[v.LayerName] = n + 1;
                if (!v.IsHidden) shown.Add(v.LayerName);
            }
            _dxfLayers = counts;
            if (LstDxfLayers == null) return;

            DxfLayerContext context = new DxfLayerContext
            {
                window = this,
                hidden = new HashSet<string>(counts.Keys.Where(k => !shown.Contains(k)), StringComparer.OrdinalIgnoreCase)
            };
            LstDxfLayers.Items.Clear();
            foreach (KeyValuePair<string, int> kv in counts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                DxfLayerMenuActions actions = new DxfLayerMenuActions { captured = kv.Key, context = context };
                CheckBox visible = new CheckBox
                {
                    IsChecked = !context.hidden.Contains(kv.Key),
                    Content = kv.Key + "  (" + kv.Value + ")",
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Localizer.T("显示 / 隐藏这个图层")
                };
                visible.Click += actions.ToggleLayerVisibility;
                Button delete = new Button
                {
                    Content = "×",
                    Padding = new Thickness(6, 0, 6, 0),
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = Localizer.T("删除这个图层的全部对象（可撤销）")
                };
                delete.Click += actions.DeleteLayerAndRefresh;
                DockPanel.SetDock(delete, Dock.Right);
                DockPanel row = new DockPanel { LastChildFill = true };
                row.Children.Add(delete);
                row.Children.Add(visible);

                ContextMenu menu = new ContextMenu();
                MenuItem toggle = new MenuItem { Header = context.hidden.Contains(kv.Key) ? Localizer.T("显示此图层") : Localizer.T("隐藏此图层") };
                toggle.Click += actions.ToggleLayerVisibility;
                MenuItem only = new MenuItem { Header = Localizer.T("只显示此图层") };
                only.Click += actions.ShowOnlyLayer;
                MenuItem remove = new MenuItem { Header = Localizer.T("删除此图层") };
                remove.Click += actions.DeleteLayerFromMenu;
                menu.Items.Add(toggle);
                menu.Items.Add(only);
                menu.Items.Add(new Separator());
                menu.Items.Add(remove);
                row.ContextMenu = menu;
                LstDxfLayers.Items.Add(row);
            }
        }

        /// <summary>显示或隐藏一个图层的全部对象。</summary>
        private void SetDxfLayerVisible(string layer, bool visible)
        {
            foreach (BaseVisual v in DxfLayerVisuals(layer))
            {
                if (v.IsHidden == !visible) continue;
                v.IsHidden = !visible;
                if (!visible) v.IsSelected = false;
                v.Render();
            }
        }

        /// <summary>只显示这一层，其余图层隐藏。</summary>
        private void ShowOnlyDxfLayer(string layer)
        {
            foreach (string name in DxfLayerVisuals(null).Select(v => v.LayerName).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                SetDxfLayerVisible(name, string.Equals(name, layer, StringComparison.OrdinalIgnoreCase));
            }
            RefreshDxfLayerList();
        }

        /// <summary>删掉一个图层的全部对象，记一条可撤销的删除。</summary>
        private void DeleteDxfLayer(string layer)
        {
            List<BaseVisual> items = DxfLayerVisuals(layer).ToList();
            if (items.Count == 0) return;
            foreach (BaseVisual v in items)
            {
                v.IsSelected = false;
                _selection.Remove(v);
                MainCanvas.RemoveVisual(v);
            }
            Record("remove", items);
            MarkDirty();
        }

        /// <summary>画布上带图层名的文档内容对象；layer 为 null 时取全部图层。</summary>
        private IEnumerable<BaseVisual> DxfLayerVisuals(string layer)
        {
            if (MainCanvas == null) yield break;
            foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>().ToList())
            {
                if (!v.IsDocumentContent || string.IsNullOrEmpty(v.LayerName)) continue;
                if (layer == null || string.Equals(v.LayerName, layer, StringComparison.OrdinalIgnoreCase)) yield return v;
            }
        }
    }
}
