/*
 * Two parts of the main window live here. The first runs the swipe-compare divider: a hit test
 * near the divider, a drag that captures the mouse and moves the split percentage, and its
 * release. It also builds a cached, tinted overlay from the second page image and can put the
 * image's saved source back. The second part exports templates: it collects stamp and signature
 * images placed in the document, asks which to include, snapshots settings, fonts, effective
 * styles and brand images, serializes them through TemplateCodec and writes the file. Import reads
 * and parses a file, asks for confirmation with a summary, and hands the result to
 * ApplyConfigBundle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace TelraNia
{
    public partial class MainWindow
    {
        internal bool ViewSplitHit(Point canvasPt)
        {
            // A point can only hit in swipe mode, and only once the compare layer has a laid-out
            // width.
            if (_cmpView != global::Licensing.CompareView.Swipe) return false;
            if (CompareHostLayer == null || CompareHostLayer.ActualWidth <= 0) return false;
            // The hit band is 8 units either side of the divider, so a divider at X 400 accepts
            // clicks from 392 to 408.
            return Math.Abs(canvasPt.X - CmpSplitX()) <= 8.0;
        }

        /// <summary>
        /// Callers read this flag to decide whether mouse moves and releases go to DragViewSplit
        /// and EndViewSplitDrag.
        /// </summary>
        internal bool ViewSplitDragging
        {
            get { return _cmpSplitDragging; }
        }

        internal bool BeginViewSplitDrag(Point canvasPt)
        {
            // A drag starts only on a divider hit, so a click elsewhere returns false and the
            // caller can handle it.
            if (!ViewSplitHit(canvasPt)) return false;
            _cmpSplitDragging = true;
            // Capturing on the viewport border keeps move events arriving after the pointer leaves
            // it; if capture throws, the drag still starts.
            try { ViewportBorder.CaptureMouse(); } catch { }
            Cursor = Cursors.SizeWE;
            return true;
        }

        internal bool DragViewSplit(Point canvasPt)
        {
            if (!_cmpSplitDragging) return false;
            double w = CompareHostLayer != null ? CompareHostLayer.ActualWidth : 0;
            // With no measurable width the move is still reported as handled, but the split stays
            // where it was.
            if (w <= 0) return true;
            // The split is the pointer's share of the layer width, clamped to 2–98 percent: X 10
            // on width 1000 gives 1, clamped to 2; X 500 gives 50.
            _cmpSplitPct = Math.Max(2.0, Math.Min(98.0, canvasPt.X / w * 100.0));
            // The view is re-laid out first, then the compare controls are synced so they show the
            // new percentage.
            ApplyCompareView();
            SyncCompareViewControls();
            return true;
        }

        internal bool EndViewSplitDrag()
        {
            // Returns false when no drag is active, so an ordinary mouse release can be handled
            // elsewhere.
            if (!_cmpSplitDragging) return false;
            _cmpSplitDragging = false;
            try { ViewportBorder.ReleaseMouseCapture(); } catch { }
            Cursor = Cursors.Arrow;
            return true;
        }

        // 着色缓存：同一页、同一套着色只转换、着色、写位图一次。
        private BitmapSource EnsureTintedB()
        {
            // The page image wins over the cross image whenever both exist, and the key below
            // records which one was used.
            BitmapSource src = _cmpBaseB ?? _cmpCrossB;
            if (src == null) return null;
            // The key joins source kind and page, pixel size and tint colour; a change in any of
            // them misses the cache and rebuilds the bitmap.
            string key = (_cmpBaseB != null ? ("P|" + _cmpBaseBPage) : ("X|" + _cmpCrossBPage))
                         + "|" + src.PixelWidth + "x" + src.PixelHeight + "|" + _cmpOverlayTint;
            if (_cmpOverlayCache != null && _cmpOverlayKey == key) return _cmpOverlayCache;
            // Any exception during conversion or writing returns null and leaves the previous
            // cache and key unchanged.
            try
            {
                // Converting to Bgra32 fixes the byte order at B, G, R, A with four bytes per
                // pixel, which the stride of w*4 and the loop's offsets rely on.
                FormatConvertedBitmap fb = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                int w = fb.PixelWidth, h = fb.PixelHeight;
                int stride = w * 4;
                byte[] s = new byte[stride * h];
                fb.CopyPixels(s, stride, 0);
                byte[] d = new byte[stride * h];
                byte tr = _cmpOverlayTint.R, tg = _cmpOverlayTint.G, tb = _cmpOverlayTint.B;
                for (int i = 0; i < s.Length; i += 4)
                {
                    byte bb = s[i], gg = s[i + 1], rr = s[i + 2];
                    // 深度：像素有多"不白"就有多深——完全白底不染色，黑线整条 alpha 最大。
                    // 取最小通道的否定，任一通道偏暗即视作有笔墨/文字/线条。
                    int dep = 255 - Math.Min(bb, Math.Min(gg, rr));
                    // Pixels whose darkest channel is 248 or brighter (depth below 8) become fully
                    // transparent, so paper noise leaves no tint.
                    if (dep < 8) { d[i] = 0; d[i + 1] = 0; d[i + 2] = 0; d[i + 3] = 0; continue; }
                    // Pbgra32 要求预乘 alpha：颜色分量必须已按 alpha 缩放，否则半透明区会整块显示成实心色。
                    d[i] = (byte)(tb * dep / 255); d[i + 1] = (byte)(tg * dep / 255); d[i + 2] = (byte)(tr * dep / 255); d[i + 3] = (byte)dep;
                }
                WriteableBitmap wbmp = new WriteableBitmap(w, h, src.DpiX, src.DpiY, PixelFormats.Pbgra32, null);
                wbmp.WritePixels(new Int32Rect(0, 0, w, h), d, stride, 0);
                // Freezing makes the bitmap read-only, so the one cached instance can be handed
                // out on every later cache hit.
                wbmp.Freeze();
                _cmpOverlayCache = wbmp;
                _cmpOverlayKey = key;
                return wbmp;
            }
            catch { return null; }
        }

        private void RestoreBSource()
        {
            // The saved source goes back only if an overlay was applied and a source was saved;
            // the applied flag is cleared either way.
            if (_cmpOverlayApplied && _cmpRestoreSource != null)
            {
                Image img = _cmpBaseBEl as Image;
                if (img != null) img.Source = _cmpRestoreSource;
            }
            _cmpOverlayApplied = false;
        }

        /// <summary>
        /// Emptying both the cache and its key forces the next EnsureTintedB call to rebuild; the
        /// image's current source is left untouched here.
        /// </summary>
        private void InvalidateOverlayCache()
        {
            _cmpOverlayCache = null;
            _cmpOverlayKey = "";
            _cmpOverlayApplied = false;
        }
    }

    public partial class MainWindow
    {
        private static string ConfigPackFilter
        {
            get { return LocFilter("TelraNia 模板|*.annotpl"); }
        }

        private string ConfigFileNameBase
        {
            get { return Localizer.T("TelraNia 模板"); }
        }

        // 只记字体名、不带字体文件——在另一台机器上字形可能不同。
        private static string FontFileCaveat
        {
            get { return Localizer.T("默认字体只记字体名、不带字体文件：同事的机器没装那个字体时由系统就近替换，标注的位置、字号、骨架一致，字形可能不同。"); }
        }

        // 用于导出的那一份：把当前会话里的本地设置、默认字体、出厂默认样式和图章收成一个快照。
        // 不带 license_code。
        private global::Rendering.TemplateCodec.TemplateSource CurrentTemplateSnapshot(List<global::Rendering.TemplateCodec.ImageEntry> stamps, List<global::Rendering.TemplateCodec.ImageEntry> signs)
        {
            // A null settings load becomes an empty case-insensitive map, and license_code is
            // removed before anything else reads from it.
            Dictionary<string, string> s = AppSettings.Load() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            s.Remove("license_code");
            global::Rendering.TemplateCodec.TemplateSource snap = new global::Rendering.TemplateCodec.TemplateSource
            {
                AppVersion = "1.0.4",
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Settings = s
            };
            // Each FontKeys pair maps a settings key (Item2) to a font slot (Item1); missing or
            // empty font names are left out.
            foreach (var kv in global::Rendering.TemplateCodec.FontKeys)
            {
                string fn;
                if (s.TryGetValue(kv.Item2, out fn) && !string.IsNullOrEmpty(fn)) snap.Fonts[kv.Item1] = fn;
            }
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in EffectiveDefaults())
                snap.Defaults[kv.Key] = kv.Value;
            // Null or empty asset lists leave the snapshot's stamp and signature lists as the
            // snapshot created them.
            if (stamps != null && stamps.Count > 0) snap.Stamps = stamps;
            if (signs != null && signs.Count > 0) snap.Signatures = signs;
            // 品牌图：把本机设置里引用的水印图和报告 LOGO 编码进包。
            // 路径为空时保持 null；文件读不出时带一个 Data 为空的占位。
            snap.WatermarkImage = EncodeBrandImage(s, "wm_image", "watermark.png");
            snap.ReportLogo = EncodeBrandImage(s, "rpt_logo_path", "report_logo.png");
            // 计数器的组（tally_groups）单独带上。
            snap.TallyGroups = global::App.Redaction.GroupEntry.Deserialize(AppSettings.Get(s, "tally_groups", ""));
            return snap;
        }

        private static global::Rendering.TemplateCodec.ImageEntry EncodeBrandImage(Dictionary<string, string> settings, string settingKey, string fallbackName)
        {
            string raw;
            // With no setting, or a blank one, the result is null, which the export report shows
            // as "no image used".
            if (settings == null || !settings.TryGetValue(settingKey, out raw) || string.IsNullOrWhiteSpace(raw)) return null;
            // 取不到文件名就用约定默认名。
            string name = System.IO.Path.GetFileName(raw);
            // A path ending in a separator yields no file name, so the given fallback name is used
            // instead.
            if (string.IsNullOrEmpty(name)) name = fallbackName;
            BitmapSource bmp = global::App.Redaction.BitmapLoader.DecodeBitmap(raw.Trim(), 1.0);
            // A path that cannot be decoded, or an image that fails PNG encoding below, gives an
            // entry with empty Data, which the report describes separately from null.
            if (bmp == null) return new global::Rendering.TemplateCodec.ImageEntry { Name = name, Data = "" }; // 文件找不到/解不开：占位
            int w, h;
            string data = global::Rendering.ImageScaler.ToPngDataUri(bmp, out w, out h);
            if (string.IsNullOrEmpty(data)) return new global::Rendering.TemplateCodec.ImageEntry { Name = name, Data = "" };
            return new global::Rendering.TemplateCodec.ImageEntry { Name = name, Width = w, Height = h, Data = data };
        }

        // 各类型的"默认样式"：代码里的出厂基值 + _defs 里的本机当前值。
        private Dictionary<string, Dictionary<string, object>> EffectiveDefaults()
        {
            // For each kind in _defs, factory values are copied first and current values then
            // overwrite them. Factory {color: red, width: 2} with current {width: 3} gives {color:
            // red, width: 3}. Kinds with neither are left out.
            Dictionary<string, Dictionary<string, object>> r = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (string key in _defs.Keys)
            {
                Dictionary<string, object> vals = new Dictionary<string, object>(StringComparer.Ordinal);
                Dictionary<string, object> fv;
                if (_factoryDefaults.TryGetValue(key, out fv))
                    foreach (KeyValuePair<string, object> kv in fv) vals[kv.Key] = kv.Value;
                Dictionary<string, object> cur;
                if (_defs.TryGetValue(key, out cur))
                    foreach (KeyValuePair<string, object> kv in cur) vals[kv.Key] = kv.Value;
                if (vals.Count > 0) r[key] = vals;
            }
            return r;
        }

        // 出厂默认：逐个种类把 _defs 填进面板再读回；
        // 结束后恢复 _defs、面板状态和尺寸标注的系数/单位/前缀。
        private void CollectFactoryDefaults()
        {
            // Each inner map is copied because SaveDefsFromPanel writes into _defs during the
            // round trip; a null inner map is saved as empty.
            Dictionary<string, Dictionary<string, object>> savedDefs = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in _defs)
                savedDefs[kv.Key] = new Dictionary<string, object>(kv.Value ?? new Dictionary<string, object>());
            List<ValueTuple<DependencyObject, Action>> panels = new List<ValueTuple<DependencyObject, Action>>();
            // Each captured record carries an action that puts a panel back as it was; they all
            // run in the finally block.
            CapturePanelDefaultsRecursive(this, panels);
            // Dimension factor, unit and prefix are saved here and written back in the finally
            // block after the panel round trip.
            double dimFactor = _dimScaleFactor;
            string dimUnit = _dimUnit, dimPrefix = _dimPrefix;
            // The flag is on only during the round trip, and the finally block clears it even when
            // filling a panel throws.
            _collectingFactoryDefaults = true;
            try
            {
                // The keys are copied to a list first because SaveDefsFromPanel writes into _defs
                // inside the loop.
                foreach (string key in _defs.Keys.ToList())
                {
                    FillPanelFromDefs(key);
                    SaveDefsFromPanel(key);
                    // A separate copy is stored so that restoring _defs below does not change the
                    // captured factory values.
                    _factoryDefaults[key] = new Dictionary<string, object>(_defs[key]);
                }
            }
            finally
            {
                _collectingFactoryDefaults = false;
                // The saved values are cleared and refilled in place, so any other holder of the
                // same inner map sees them restored; keys no longer present, or now null, are
                // skipped.
                foreach (KeyValuePair<string, Dictionary<string, object>> kv in savedDefs)
                {
                    Dictionary<string, object> d;
                    if (_defs.TryGetValue(kv.Key, out d) && d != null)
                    {
                        d.Clear();
                        foreach (KeyValuePair<string, object> e in kv.Value) d[e.Key] = e.Value;
                    }
                }
                foreach (ValueTuple<DependencyObject, Action> rec in panels)
                {
                    Action remember = rec.Item2;
                    // Each panel restore runs on its own, and a failure is swallowed so it cannot
                    // stop the remaining panels.
                    try { remember(); } catch { }
                }
                _dimScaleFactor = dimFactor;
                _dimUnit = dimUnit;
                _dimPrefix = dimPrefix;
            }
        }

        // 文档里真正用到的印章图（去重）；同一张图被几处引用只带一份。
        private List<global::Rendering.TemplateCodec.ImageEntry> CollectDocumentAssets(bool stamps)
        {
            List<global::Rendering.TemplateCodec.ImageEntry> r = new List<global::Rendering.TemplateCodec.ImageEntry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            HashSet<BitmapSource> seenBmp = new HashSet<BitmapSource>();
            // Page data is saved first so that the walk below sees the visuals currently shown.
            SavePageData();
            // Pages are walked in key order, skipping negative keys and null lists, so numbered
            // names follow page order.
            foreach (KeyValuePair<int, List<BaseVisual>> kv in _pages.OrderBy(p => p.Key))
            {
                if (kv.Key < 0 || kv.Value == null) continue;
                foreach (BaseVisual v in kv.Value)
                {
                    StampVisual sv = v as StampVisual;
                    if (sv == null) continue;
                    BitmapSource bmp = stamps ? sv.StampImage : sv.SignImage;
                    // The first check drops repeats of the same bitmap object; the PNG text check
                    // below also drops different objects with identical pixels.
                    if (bmp == null || !seenBmp.Add(bmp)) continue;
                    int w, h;
                    string base64 = global::Rendering.ImageScaler.ToPngDataUri(bmp, out w, out h);
                    if (string.IsNullOrEmpty(base64) || !seen.Add(base64)) continue;
                    string path = stamps ? sv.StampImagePath : sv.SignImagePath;
                    // The index is r.Count + 1, so kept images are numbered 1, 2, 3 in the order
                    // they were added.
                    path = global::Rendering.TemplateCodec.ImageFileName(path, stamps, r.Count + 1, DateTime.Now, false);
                    r.Add(new global::Rendering.TemplateCodec.ImageEntry { Name = path, Width = w, Height = h, Data = base64 });
                }
            }
            return r;
        }

        private void BtnExportConfig_Click(object sender, RoutedEventArgs e)
        {
            List<global::Rendering.TemplateCodec.ImageEntry> stampAssets = CollectDocumentAssets(true);
            List<global::Rendering.TemplateCodec.ImageEntry> signAssets = CollectDocumentAssets(false);
            bool inclStamps = false, inclSigns = false;
            // The options dialog appears only when the document holds at least one stamp or
            // signature; otherwise both stay false and only settings are exported.
            if (stampAssets.Count > 0 || signAssets.Count > 0)
            {
                var opts = new List<ExportOptionsDialog.Option>
                {
                    new ExportOptionsDialog.Option
                    {
                        Label = Localizer.T("标注样式与字体规则"),
                        DefaultChecked = true, Fixed = true
                    }
                };
                if (stampAssets.Count > 0)
                    opts.Add(new ExportOptionsDialog.Option
                    {
                        Label = Localizer.Tf("图片图章（{0} 枚）", stampAssets.Count)
                    });
                if (signAssets.Count > 0)
                    opts.Add(new ExportOptionsDialog.Option
                    {
                        Label = Localizer.Tf("个人手写签名图像（{0} 张）", signAssets.Count)
                        , Warning = Localizer.T("外发给第三方时请谨慎勾选，防止签名被盗用")
                    });
                bool[] picked = ExportOptionsDialog.Ask(this, Localizer.T("导出模板"),
                    Localizer.T("选择这份模板要带上的内容。模板会以 .annotpl 文件保存，可以拷给同事或另一台机器导入。"), opts);
                // A null result means the dialog was cancelled, and nothing is written.
                if (picked == null) return;
                // Index 0 is the fixed styles row, and k moves forward only past rows that were
                // added. If only signatures exist, picked[1] is the signature box.
                int k = 1;
                inclStamps = stampAssets.Count > 0 && k < picked.Length && picked[k++];
                inclSigns = signAssets.Count > 0 && k < picked.Length && picked[k++];
            }
            global::Rendering.TemplateCodec.TemplateSource snap = CurrentTemplateSnapshot(inclStamps ? stampAssets : null,
                                                          inclSigns ? signAssets : null);
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = ConfigPackFilter,
                Title = Localizer.T("导出模板"),
                FileName = ConfigFileNameBase,
                AddExtension = true,
                DefaultExt = "annotpl"
            };
            if (dlg.ShowDialog(this) != true) return;
            List<string> skipped;
            string text;
            // WriteTemplate reports the values it could not write in skipped, and those appear in
            // the summary.
            try { text = global::Rendering.TemplateCodec.WriteTemplate(snap, out skipped); }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("模板打包失败：{0}", ex.Message), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try { WriteExchangeText(dlg.FileName, text); }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("写不出这个文件：{0}", ex.Message), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The summary uses a suppressible box keyed "template_exported", so the user can stop
            // it appearing.
            UiMessageBox.ShowSuppressible(this, ConfigExportReport(snap, skipped, dlg.FileName), Localizer.T("模板已导出"), "template_exported", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private string ConfigExportReport(global::Rendering.TemplateCodec.TemplateSource snap, List<string> skipped, string path)
        {
            // Groups counts style kinds and items totals their entries: three kinds with 4, 5 and
            // 6 entries give 3 groups and 15 items.
            int groups = snap.Defaults.Count, items = snap.Defaults.Values.Sum(d => d.Count);
            StringBuilder sb = new StringBuilder();
            sb.Append(Localizer.Tf("软件版本：{0}　导出时间：{1}", AppVersion.Display, snap.ExportedAt));
            sb.Append('\n').Append(Localizer.Tf("软件设置：{0} 项", snap.Settings.Count));
            sb.Append('\n').Append(Localizer.Tf("默认字体：{0} 项", snap.Fonts.Count));
            sb.Append('\n').Append(FontFileCaveat);
            sb.Append('\n').Append(Localizer.Tf("各类型默认样式：{0} 组共 {1} 项（含出厂默认值，导入时整组覆盖）", groups, items));
            if (snap.Stamps.Count > 0) sb.Append('\n').Append(Localizer.Tf("图片图章：{0} 枚（Base64 内嵌）", snap.Stamps.Count));
            if (snap.Signatures.Count > 0) sb.Append('\n').Append(Localizer.Tf("手写签名图像：{0} 张（Base64 内嵌）", snap.Signatures.Count));
            if (snap.TallyGroups.Count > 0)
                sb.Append('\n').Append(Localizer.Tf("计数器的组：{0} 组（组名与代号，导入时并进本机组表）", snap.TallyGroups.Count));
            sb.Append('\n').Append(BrandImageExportLine(snap.WatermarkImage, Localizer.T("图片水印")));
            sb.Append('\n').Append(BrandImageExportLine(snap.ReportLogo, Localizer.T("报告封面 LOGO")));
            if (skipped != null && skipped.Count > 0)
                sb.Append('\n').Append(Localizer.Tf("没能写进文件的值：{0} 项，前几项：{1}", skipped.Count, string.Join(Localizer.Comma, skipped.Take(4))));
            sb.Append('\n').Append(Localizer.T("激活码不在导出范围内：它只在本机加密保存，换电脑请重新输入。"));
            sb.Append('\n').Append(Localizer.Tf("文件：{0}", path));
            return sb.ToString();
        }

        private static string BrandImageExportLine(global::Rendering.TemplateCodec.ImageEntry it, string what)
        {
            // A null entry means no image was set, an entry with empty Data means the image could
            // not be read, and anything else is reported with its name and pixel size.
            if (it == null) return Localizer.Tf("{0}：这一格没有用图，模板不带。", what);
            if (string.IsNullOrEmpty(it.Data)) return Localizer.Tf("{0}：设置里那张图在本机读不出来，这份模板没有带上它；同事导入后按没有这一张图处理，不会留一条指向不存在文件的设置。", what);
            return Localizer.Tf("{0}：{1}（{2}×{3} 像素，Base64 内嵌）", what, it.Name, it.Width, it.Height);
        }

        private void BtnImportConfig_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = ConfigPackFilter,
                Title = Localizer.T("导入模板"),
                CheckFileExists = true,
                Multiselect = false
            };
            if (dlg.ShowDialog(this) != true) return;
            string text, ioErr;
            // When reading fails with no error text, the import ends silently, without a message
            // box.
            if (!TryReadExchangeText(dlg.FileName, out text, out ioErr))
            {
                if (!string.IsNullOrEmpty(ioErr))
                    UiMessageBox.Show(this, Localizer.Tf("读不到这个文件：{0}", ioErr), Localizer.T("导入失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            global::Rendering.TemplateCodec.ImportResult p;
            // The current style keys are passed so the reader can match the file's style groups
            // against the kinds this window knows.
            try { p = global::Rendering.TemplateCodec.ReadTemplate(text, _defs.Keys); }
            catch (global::Licensing.JsonCodec.FormatErr ex)
            {
                // A format error's message is shown as it is, while any other exception is wrapped
                // in a generic "not a template" message.
                UiMessageBox.Show(this, ex.Message, Localizer.T("这份文件读不进去"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("这份文件不是能认的模板：{0}", ex.Message), Localizer.T("这份文件读不进去"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Anything other than Yes cancels: a notice says nothing changed, and
            // ApplyConfigBundle is never called.
            if (UiMessageBox.Show(this, ConfigOverwriteQuestion(p), Localizer.T("覆盖当前设置"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                UiMessageBox.Show(this, Localizer.T("已取消，没有改动任何设置。"), Localizer.T("导入模板"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string summary;
            // An exception while applying is shown as an import failure, and the success summary
            // is skipped.
            try { ApplyConfigBundle(p, out summary); }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("应用这份模板时出错：{0}", ex.Message), Localizer.T("导入失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UiMessageBox.ShowSuppressible(this, summary, Localizer.T("模板已导入"), "template_imported", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private string ConfigOverwriteQuestion(global::Rendering.TemplateCodec.ImportResult p)
        {
            // Groups and items are counted the same way as in the export report, so both dialogs
            // give matching figures for one file.
            int groups = p.Defaults.Count, items = p.Defaults.Values.Sum(d => d.Count);
            StringBuilder sb = new StringBuilder();
            sb.Append(Localizer.T("要用这份模板覆盖当前设置吗？"));
            // A missing version or export time is shown as "not recorded" instead of a blank.
            sb.Append('\n').Append(Localizer.Tf("写出来的是：软件版本 {0}，时间 {1}",
                string.IsNullOrEmpty(p.AppVersion) ? Localizer.T("未记录") : p.AppVersion,
                string.IsNullOrEmpty(p.ExportedAt) ? Localizer.T("未记录") : p.ExportedAt));
            sb.Append('\n').Append(Localizer.Tf("软件设置 {0} 项——文件里没有的行会从当前设置里清掉；", p.Settings.Count));
            sb.Append('\n').Append(Localizer.T("联网相关的设置（更新地址、自动检测、首启询问）不采用文件里的值，仍按本机现值。"));
            sb.Append('\n').Append(Localizer.T("界面语言是本机的个人设置，不随模板切换。"));
            sb.Append('\n').Append(Localizer.T("提示开关（msg_off_*）与脱敏偏好（redact_*）属于本机，不随模板改变。"));
            sb.Append('\n').Append(Localizer.Tf("默认字体 {0} 项；", p.Fonts.Count));
            sb.Append('\n').Append(Localizer.Tf("各类型默认样式 {0} 组共 {1} 项，整组覆盖当前设置。", groups, items));
            if (p.Stamps.Count > 0) sb.Append('\n').Append(Localizer.Tf("图片图章 {0} 枚会追加进图章册（同名的跳过）。", p.Stamps.Count));
            if (p.Signatures.Count > 0) sb.Append('\n').Append(Localizer.Tf("手写签名图像 {0} 张会追加进签名册（同名的跳过）。", p.Signatures.Count));
            if (p.TallyGroups.Count > 0)
                sb.Append('\n').Append(Localizer.Tf("计数器的组 {0} 组会并进本机组表（同名的保留本机代号）。", p.TallyGroups.Count));
            // 品牌图：模板里的图落到本机品牌图目录
            if (p.WatermarkImage != null) sb.Append('\n').Append(BrandIncomingLine(Localizer.T("图片水印")));
            if (p.ReportLogo != null) sb.Append('\n').Append(BrandIncomingLine(Localizer.T("报告封面 LOGO")));
            // The report-cover line appears when any one of the three cover text keys is in the
            // file's settings.
            if (p.Settings.ContainsKey("rpt_project") || p.Settings.ContainsKey("rpt_parties") || p.Settings.ContainsKey("rpt_reviewer"))
                sb.Append('\n').Append(Localizer.T("报告封面文字（工程名 / 参建单位 / 审核人）会写进本机设置；未授权时不会印到报告封面。"));
            sb.Append('\n').Append(Localizer.T("文档内容不受影响，这一步也不进撤销栈。"));
            return sb.ToString();
        }

        private static string BrandIncomingLine(string what)
        {
            return Localizer.Tf("{0}：模板里的图会另存进本机的品牌图目录，设置里的图片路径改成那个落点。", what);
        }
     }
}
