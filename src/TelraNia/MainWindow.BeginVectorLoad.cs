/*
 * Three async loaders open DXF, PLT/HPGL and SVG vector files by the same sequence: mark the
 * window busy, take a new open number from _openSeq, publish a CancellationTokenSource in
 * _vectorParseCancel, parse on the thread pool, then check the result and build visuals back on
 * the UI thread. After each await the loader returns early if the window is unloaded or a newer
 * open has advanced _openSeq, so a superseded load never touches the canvas. Empty, unconvertible
 * or throwing input resets the window to no open file. The DXF path adds and renders visuals on
 * MainCanvas itself, while PLT and SVG go through ApplyVectorDocument; a grid helper turns a
 * rectangle into packed cell keys.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Rendering;
using PdfTools;
using Licensing;
using App.Redaction;
namespace TelraNia
{
    // Vector document import (DXF / PLT / SVG): background parse, build, import.
    public partial class MainWindow : Window
    {
        #region DXF 导入沙箱状態机
        /// <summary>
        /// Returns true only when at least one visual reached the canvas; every false path either
        /// leaves the window alone because the load was superseded, or clears it back to an
        /// unopened state.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> BeginLoadDxf(string path)
        {
            PerfLog.BeginRun(path);
            // The frame watch is started only when performance logging is on; PerfLog.BeginRun
            // itself is called unconditionally.
            if (PerfLog.On)
                StartPerfFrameWatch();

            // 状態机：清空旧状態 → 后台解析 → 构建 → 上沙箱。
            _openBusy = true;
            SetOpenBusy(true);
            // Captures this open's number; any later open increments _openSeq, so after an await
            // the mismatch marks this load as stale.
            int seq = ++_openSeq;

            var cts = new System.Threading.CancellationTokenSource();
            // Publishing the source here lets code outside this method cancel the background parse
            // while the await below is pending.
            _vectorParseCancel = cts;

            try
            {
                if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("正在解析 {0}…（按 Esc 取消）", "DXF");

                DxfDocument doc;
                CanvasTransform mapped;
                DxfConverter.ConversionResult built;
                // Only the parse runs off the UI thread; the loader object carries both the path
                // and the token source into Task.Run.
                try
                {
                    // 在线程池解析，避免阻塞 UI 线程
                    doc = await System.Threading.Tasks.Task.Run(new DxfLoader { path = path, cts = cts }.LoadDxfDocument);
                }
                catch (OperationCanceledException)
                {
                    // 用户按 Esc 取消
                    if (!IsLoaded || seq != _openSeq) return false;
                    // Cancellation also restores the welcome panel if nothing is left, which the
                    // failure paths below do not do.
                    if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("已取消打开这份 {0}。", "DXF");
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    RestoreWelcomePanelIfEmpty();
                    return false;
                }

                // Re-checked after the await, because the user may have closed the window or
                // started another open while parsing ran.
                if (!IsLoaded || seq != _openSeq)
                    return false;

                // A null document and one with zero entities are handled the same way, as an
                // unreadable file.
                if (doc == null || doc.Entities.Count == 0)
                {
                    UiMessageBox.Show(this,
                        "这份 DXF 里没有读到可用的实体。\n\n" +
                        "目前支持 ASCII DXF 的 LINE / LWPOLYLINE / POLYLINE / ARC / CIRCLE / ELLIPSE / TEXT / MTEXT / POINT；块引用（INSERT）与带凸度的多段线会被跳过。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // The per-kind counts are computed only for logging; POINT entities fall into no
                // bucket. With 3 LINE, 2 TEXT and 1 POINT, it logs ents=6, text=2, line=3, poly=0,
                // curve=0.
                if (PerfLog.On)
                {
                    int tc = 0, lc = 0, pc = 0, cc = 0;
                    for (int i = 0; i < doc.Entities.Count; i++)
                    {
                        switch (doc.Entities[i].Kind)
                        {
                            case DxfEntityKind.Text:
                            case DxfEntityKind.MText: tc++; break;
                            case DxfEntityKind.Line: lc++; break;
                            case DxfEntityKind.Polyline: pc++; break;
                            case DxfEntityKind.Arc:
                            case DxfEntityKind.Circle:
                            case DxfEntityKind.Ellipse: cc++; break;
                        }
                    }
                    PerfLog.AppendField("ents", doc.Entities.Count);
                    PerfLog.AppendField("text", tc);
                    PerfLog.AppendField("line", lc);
                    PerfLog.AppendField("poly", pc);
                    PerfLog.AppendField("curve", cc);
                }

                using (PerfLog.BeginScope("makegeom"))
                {
                    // The transform from FitViewport drives both the entity conversion and the
                    // canvas size set below, so the two stay consistent.
                    mapped = DxfConverter.FitViewport(doc, 12.0);
                }

                using (PerfLog.BeginScope("build"))
                {
                    built = DxfConverter.ConvertEntities(doc, mapped);
                }

                PerfLog.AppendField("visuals", built.Visuals.Count);

                // Entities can parse yet still produce nothing, so the visual count is checked
                // separately from the entity count.
                if (built.Visuals.Count == 0)
                {
                    UiMessageBox.Show(this,
                        "这份 DXF 里的实体都没能落成对象。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // The old background image and its renderer state are cleared before the canvas is
                // resized to the mapped page size.
                BgImage.Source = null;
                _bgRender.ResetForNewSource();
                CanvasBorder.Width = mapped.CanvasW;
                CanvasBorder.Height = mapped.CanvasH;
                CanvasBorder.Visibility = System.Windows.Visibility.Visible;
                MainCanvas.SetMergeMode(true);
                // Merge mode and bulk import are switched on before any visual is added; the adds
                // below rely on FlushMerged to finish the batch.
                MainCanvas.BeginBulkImport();

                // With text splitting on, two passes add every non-annotation visual first and
                // then every SmartAnnotationVisual, so each visual is still added and rendered
                // exactly once, only in a different order, letting the two costs be timed apart.
                if (PerfLog.SplitText)
                {
                    using (PerfLog.BeginScope("render.other"))
                    {
                        foreach (BaseVisual v in built.Visuals)
                        {
                            if (v is SmartAnnotationVisual) continue;
                            MainCanvas.AddVisual(v);
                            v.Render();
                        }
                    }
                    using (PerfLog.BeginScope("render.text"))
                    {
                        foreach (BaseVisual v in built.Visuals)
                        {
                            if (!(v is SmartAnnotationVisual)) continue;
                            MainCanvas.AddVisual(v);
                            v.Render();
                        }
                    }
                }
                else
                {
                    // Without splitting, visuals are added and rendered in the order
                    // ConvertEntities produced them.
                    using (PerfLog.BeginScope("render"))
                    {
                        foreach (BaseVisual vis in built.Visuals)
                        {
                            MainCanvas.AddVisual(vis);
                            vis.Render();
                        }
                    }
                }

                using (PerfLog.BeginScope("flush"))
                {
                    // Must follow the last AddVisual so the batched merge covers every imported
                    // visual.
                    MainCanvas.FlushMerged();
                }

                // The layer panel starts collapsed; these fields keep the layer counts, transform
                // and drawing units for later layer and unit handling.
                _dxfLayers = built.LayerCounts;
                _dxfLayersOpen = false;
                _dxfGeom = mapped;
                _ocrDocRef = mapped;
                _dxfInsUnits = doc.InsUnits;
                _imgFrameCount = 1;
                // The vector kind is set before UpdateVectorToolButtons so the buttons reflect
                // DXF.
                _vectorKind = VectorKindDxf;
                UpdateVectorToolButtons();
                if (PanelDxfLayers != null) PanelDxfLayers.Visibility = Visibility.Visible;

                using (PerfLog.BeginScope("layers"))
                {
                    RefreshDxfLayerList();
                }

                // Fitting is queued at Loaded priority, below Render, so it runs after the resized
                // canvas has been laid out rather than against its old size.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(FitOnLoad));

                // 统计导入时跳过的实体
                int skippedTotal = 0;
                // Sums the per-kind skip counts; for example, counts of 4 and 2 give 6, which is
                // shown in the status text.
                foreach (var kv in doc.Skipped) skippedTotal += kv.Value;
                _dxfSkippedEntities = skippedTotal;

                // 状态栏：有跳过的实体时附上跳过数量
                string msg = skippedTotal > 0
                    ? Loc.Tf("已导入 DXF：{0} 个对象 / {1} 个图层（跳过 {2} 个未支持的实体）",
                        built.Visuals.Count, built.LayerCounts.Count, skippedTotal)
                    : Loc.Tf("已导入 DXF：{0} 个对象 / {1} 个图层",
                        built.Visuals.Count, built.LayerCounts.Count);
                // InsUnits of 0 gets no note; a nonzero code that UnitConversion does not
                // recognise adds a note that millimetres are assumed.
                if (doc.InsUnits != 0 && !UnitConversion.IsKnownUnit(doc.InsUnits))
                    msg += " " + Loc.Tf("图纸单位 {0} 未识别，按毫米处理。", doc.InsUnits);
                if (doc.HasCustomLinetypes)
                    msg += " " + Loc.T("线型未保留：虚线/中心线等按实线导入。");

                LblStatusSel.Text = msg;
                // The perf run is closed here on success.
                PerfLog.EndRun();
                return true;
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is dropped silently, so it neither shows a
                // dialog nor clears the newer document.
                if (!IsLoaded || seq != _openSeq)
                    return false;

                UiMessageBox.Show(this,
                    "无法打开 DXF 文件：\n" + ex.Message,
                    "打开失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                ClearAll();
                _openedFilePath = "";
                RememberOpenStamp("");
                UpdateWindowTitle();
                UpdateFileUI(false);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the busy flag and the cancel
                // handle never outlive this call.
                _vectorParseCancel = null;
                cts.Dispose();
                _openBusy = false;
                SetOpenBusy(false);
            }
        }
        #endregion
        #region PLT / HPGL 导入沙箱状態机
        /// <summary>
        /// Same open sequence as the DXF loader, but building is delegated to PltImporter and
        /// ApplyVectorDocument, and it does no perf logging.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> BeginLoadPlt(string path)
        {
            // 状態机：清空旧状態 → 后台解析 → 构建 → 上沙箱。
            _openBusy = true;
            SetOpenBusy(true);
            int seq = ++_openSeq;

            var cts = new System.Threading.CancellationTokenSource();
            _vectorParseCancel = cts;

            try
            {
                if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("正在解析 {0}…（按 Esc 取消）", "PLT (HPGL)");

                PlotDocument doc;
                CanvasTransform legacyDoc;
                List<BaseVisual> visuals;
                try
                {
                    // Reading the file text and parsing both run on the thread pool, and the token
                    // is passed into the parser.
                    doc = await System.Threading.Tasks.Task.Run(() => PltParser.Parse(ReadDxfText(path), cts.Token));
                }
                catch (OperationCanceledException)
                {
                    if (!IsLoaded || seq != _openSeq) return false;
                    if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("已取消打开这份 {0}。", "PLT (HPGL)");
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    RestoreWelcomePanelIfEmpty();
                    return false;
                }

                if (!IsLoaded || seq != _openSeq)
                    return false;

                // IsEmpty decides emptiness here, rather than an entity count.
                if (doc == null || doc.IsEmpty)
                {
                    UiMessageBox.Show(this,
                        "这份 PLT 里没有读到可用的刀路。\n\n" +
                        "支持 HPGL/2 的 IN / SP / PU / PD / PA / PR / CI / AA / AR / EA / ER / RA / RR / LB；" +
                        "块引用、填充图案与不认识的指令会被跳过并计数。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // The transform is made before the visuals because BuildVisuals places them
                // through it.
                legacyDoc = PltImporter.CreateTransform(doc, 12.0);
                visuals = PltImporter.BuildVisuals(doc, legacyDoc);

                if (visuals.Count == 0)
                {
                    UiMessageBox.Show(this,
                        "这份 PLT 里的指令都没能落成对象。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // The parsed plot document is kept before ApplyVectorDocument runs.
                _hpglDoc = doc;
                ApplyVectorDocument(legacyDoc, visuals, VectorKindHpgl);
                // The document version is bumped and metadata reset only after the new visuals are
                // applied, then the window switches to annotate mode.
                _docVersion++;
                ResetDocumentMeta();
                _mode = AppMode.Annotate;
                LblStatusSel.Text = PltParser.FormatSummary(doc);
                // Truncated labels and skipped commands are appended as notes after the parser's
                // summary.
                if (doc.LabelsTruncated)
                    LblStatusSel.Text += "　" + Loc.T("（标签数量超出预算，超出部分的标签没有读取）");
                if (doc.Skipped.Count > 0)
                {
                    int skippedTotal = 0;
                    // Each value in Skipped is added up, so the note shows total commands skipped,
                    // not the number of kinds.
                    foreach (var kv in doc.Skipped) skippedTotal += kv.Value;
                    LblStatusSel.Text += "　" + Loc.Tf("（跳过 {0} 条未支持指令）", skippedTotal);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!IsLoaded || seq != _openSeq)
                    return false;

                UiMessageBox.Show(this,
                    "无法打开 PLT 文件：\n" + ex.Message,
                    "打开失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                ClearAll();
                _openedFilePath = "";
                RememberOpenStamp("");
                UpdateWindowTitle();
                UpdateFileUI(false);
                return false;
            }
            finally
            {
                _vectorParseCancel = null;
                cts.Dispose();
                _openBusy = false;
                SetOpenBusy(false);
            }
        }
        #endregion
        #region SVG 导入沙箱状態机

        /// <summary>
        /// Same open sequence again; here the parsed model carries its own scale and page size
        /// instead of a fitted viewport.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> BeginLoadSvg(string path)
        {
            // 状態机：清空旧状態 → 后台解析 → 构建 → 上沙箱。
            _openBusy = true;
            SetOpenBusy(true);
            int seq = ++_openSeq;

            var cts = new System.Threading.CancellationTokenSource();
            _vectorParseCancel = cts;

            try
            {
                if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("正在解析 {0}…（按 Esc 取消）", "SVG");

                SvgDocument svgModel;
                List<BaseVisual> visuals;
                try
                {
                    // SvgConverter.LoadFile does both the file reading and the parsing on the
                    // thread pool.
                    svgModel = await System.Threading.Tasks.Task.Run(() => SvgConverter.LoadFile(path, cts.Token));
                }
                catch (OperationCanceledException)
                {
                    if (!IsLoaded || seq != _openSeq) return false;
                    if (LblStatusSel != null) LblStatusSel.Text = Loc.Tf("已取消打开这份 {0}。", "SVG");
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    RestoreWelcomePanelIfEmpty();
                    return false;
                }

                if (!IsLoaded || seq != _openSeq)
                    return false;

                // A model with nothing drawable is rejected before conversion.
                if (svgModel == null || svgModel.IsEmpty)
                {
                    UiMessageBox.Show(this,
                        "这份 SVG 里没有读到可用的矢量对象。\n\n" +
                        "支持 path / polyline / polygon / line / rect / circle / ellipse / text，" +
                        "以及 g 的 transform 与 display:none 隐藏层；<image>、滤镜、剪裁与 <use> 指向不存在的元素会被跳过。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // Conversion runs on the UI thread after the stale check, so no visuals are
                // created for a superseded load.
                visuals = VisualImporter.ToVisuals(svgModel);

                if (visuals.Count == 0)
                {
                    UiMessageBox.Show(this,
                        "这份 SVG 里的几何都没能落成对象。",
                        "无法打开",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    ClearAll();
                    _openedFilePath = "";
                    RememberOpenStamp("");
                    UpdateWindowTitle();
                    UpdateFileUI(false);
                    return false;
                }

                // The transform uses the model's scale with a zero origin, and the canvas is sized
                // to the page size in points.
                CanvasTransform legacyDoc = new CanvasTransform();
                legacyDoc.Scale    = svgModel.Scale;
                legacyDoc.OriginX  = 0;
                legacyDoc.OriginY  = 0;
                legacyDoc.CanvasW  = svgModel.WidthPt;
                legacyDoc.CanvasH  = svgModel.HeightPt;

                // The SVG model is stored before ApplyVectorDocument, as in the PLT path.
                _svgModel = svgModel;
                ApplyVectorDocument(legacyDoc, visuals, VectorKindSvg);
                _docVersion++;
                ResetDocumentMeta();
                _mode = AppMode.Annotate;

                // Counts distinct nonempty layer names, ignoring case: layers "Cut", "cut",
                // "Score" and a null name give 2.
                int layerCount = visuals.Select(v => v.LayerName ?? "").Where(s => !string.IsNullOrEmpty(s))
                                        .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                string msgSvg = Loc.Tf("已导入 SVG：{0} 个对象 / {1} 个图层", visuals.Count, layerCount);
                // Each nonzero counter adds its own note, so several notes can appear together
                // after the base summary.
                if (svgModel.HiddenLayers.Count > 0)
                    msgSvg += "　" + Loc.Tf("（隐藏层 {0} 个未导入）", svgModel.HiddenLayers.Count);
                if (svgModel.Skipped > 0)
                    msgSvg += "　" + Loc.Tf("（跳过 {0} 个元素）", svgModel.Skipped);
                if (svgModel.ClippedElements > 0)
                    msgSvg += "　" + Loc.Tf("（{0} 个元素带剪裁，按未剪裁导入）", svgModel.ClippedElements);
                if (svgModel.UnsupportedImages > 0)
                    msgSvg += "　" + Loc.Tf("（含 {0} 个未绘制位图）", svgModel.UnsupportedImages);
                if (svgModel.FilledPaths > 0)
                    msgSvg += "　" + Loc.Tf("（{0} 个填充形状按轮廓导入）", svgModel.FilledPaths);
                LblStatusSel.Text = msgSvg;
                return true;
            }
            catch (Exception ex)
            {
                // As in the other loaders, a failure from a superseded load is ignored.
                if (!IsLoaded || seq != _openSeq)
                    return false;

                UiMessageBox.Show(this,
                    "无法打开 SVG 文件：\n" + ex.Message,
                    "打开失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                ClearAll();
                _openedFilePath = "";
                RememberOpenStamp("");
                UpdateWindowTitle();
                UpdateFileUI(false);
                return false;
            }
            finally
            {
                _vectorParseCancel = null;
                cts.Dispose();
                _openBusy = false;
                SetOpenBusy(false);
            }
        }
        #endregion
        #region 比对网格

        // 以 bounds 中心所在网格为中心，枚举周围 (2r+1)² 个网格键（高 32 位为列，低 32 位为行）。
        private static IEnumerable<long> EnumerateGridCells(Rect bounds, int radius)
        {
            // A radius below 1 is raised to 1, so at least the 3×3 block around the centre is
            // enumerated.
            if (radius < 1) radius = 1;
            // Math.Floor before the cast keeps negative centres in the right cell: a centre at
            // -0.3 cell widths gives column -1, where truncation would give 0.
            long cellX = (long)Math.Floor((bounds.Left + bounds.Right) * 0.5 / CompareGridCellPt);
            long cellY = (long)Math.Floor((bounds.Top + bounds.Bottom) * 0.5 / CompareGridCellPt);
            // Rows are walked from -radius to +radius, with columns nested inside, so radius 2
            // yields 25 keys, starting at the top-left cell.
            for (int offsetY = -radius; offsetY <= radius; offsetY++)
            {
                for (int offsetX = -radius; offsetX <= radius; offsetX++)
                {
                    // The row is masked to 32 bits so a negative row does not sign-extend over the
                    // column bits; since the shifted column's low bits are zero, the XOR acts as
                    // an OR. Column 1 with row -1 gives 0x00000001FFFFFFFF.
                    yield return ((cellX + offsetX) << 32) ^ ((cellY + offsetY) & 0xFFFFFFFFL);
                }
            }
        }
        #endregion
    }
}
