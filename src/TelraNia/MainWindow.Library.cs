/*
 * Holds the main window's template-library actions and its page-by-page PDF text export.
 * LibraryApply reads each selected record through LibraryReadParsed and applies it with
 * ApplyConfigBundle. LibraryFormatObjects loads only the default-style groups into _defs, saves
 * them, then restyles every visual on all pages as one undo entry. LibraryExportPack checks each
 * template before writing a zip through a temporary file. Text export runs one page per dispatcher
 * callback and shares the _txtExport* fields across steps; a generation counter and
 * document-identity checks stop stale steps, and pages that need OCR are handed to a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using App.Redaction;
using Editing;
using Licensing;
using Rendering;

namespace TelraNia;

public partial class MainWindow
{
    // ---- 模板库：套用模板、按模板格式化全部页面上的对象、导出 / 导入模板包 ----

    internal string LibraryApply(IReadOnlyList<DocumentRecord> entries)
    {
        // A null or empty selection returns a message instead of throwing, so callers always get a
        // string they can display.
        if (entries is null || entries.Count == 0) return Localizer.T("没有选中任何模板。");
        var steps = new StringBuilder();
        int ok = 0, bad = 0;
        foreach (var entry in entries)
        {
            // A null bundle means the template could not be read; why carries the reason, and a
            // generic text is used when it is null.
            var bundle = LibraryReadParsed(entry, out var why);
            if (bundle is null)
            {
                bad++;
                steps.Append('\n').Append(Localizer.Tf("「{0}」没有套用：{1}", entry.Name ?? entry.File, why ?? Localizer.T("读不出来")));
                continue;
            }
            string detail;
            // Exceptions are caught per entry so one bad template does not stop the rest; bad
            // counts both read failures and apply failures.
            try { ApplyConfigBundle(bundle, out detail); }
            catch (Exception ex) { bad++; steps.Append('\n').Append(Localizer.Tf("「{0}」套用时出错：{1}", entry.Name ?? entry.File, ex.Message)); continue; }
            ok++;
            steps.Append('\n').Append(Localizer.Tf("「{0}」已套用。", entry.Name ?? entry.File));
            // The first line of detail is dropped and the remaining lines are indented under this
            // entry's line; for example, detail "A\nB\nC" adds "  B" and "  C".
            foreach (var line in detail.Split('\n').Skip(1)) steps.Append('\n').Append("  ").Append(line);
        }
        // A single entry gets a header without counts; with three entries of which one failed, ok
        // is 2 and bad is 1.
        var head = entries.Count == 1 ? Localizer.T("模板已套用。") : Localizer.Tf("已套用 {0} 份模板（其中 {1} 份没成）。", ok, bad);
        return head + steps;
    }

    /// <summary>
    /// Builds confirmation text only: no template file is read and nothing is changed.
    /// </summary>
    internal string LibraryDescribeFormat(IReadOnlyList<DocumentRecord> entries)
    {
        if (entries is null || entries.Count == 0) return Localizer.T("没有选中任何模板。");
        var message = new StringBuilder();
        if (entries.Count > 1)
            message.Append(Localizer.Tf("要按这 {0} 份模板的样式，格式化当前文档全部页面上已生成的对象吗？按列表顺序依次灌入，同一组默认样式以后一份为准。", entries.Count));
        else message.Append(Localizer.T("要按这份模板的样式，格式化当前文档全部页面上已生成的对象吗？"));
        message.Append('\n').Append(Localizer.T("只采用模板里的「默认样式」二十组；软件设置、字体、界面语言、图片图章一概不动。"));
        message.Append('\n').Append(Localizer.T("对象的位置与文字内容不变；颜色 / 线宽 / 字体 / 端点样式这些外观按模板改，图章的宽度与符号的大小也随模板；一次撤销可整批还原。"));
        // This warns that undo leaves the active styles table as it is, because
        // LibraryFormatObjects saves the styles before it formats and records only the objects'
        // appearance.
        message.Append('\n').Append(Localizer.T("模板的默认样式会同时覆盖进 active_styles.json（下次新建对象同款），撤销只还原现有对象的外观、不还原这张表。"));
        foreach (var entry in entries) message.Append('\n').Append('—').Append(' ').Append(entry.Name ?? entry.File);
        return message.ToString();
    }

    internal string LibraryFormatObjects(IReadOnlyList<DocumentRecord> entries)
    {
        if (entries is null || entries.Count == 0) return Localizer.T("没有选中任何模板。");
        // groupsOk counts template groups matched to an existing _defs panel, and valuesOk counts
        // the individual values stored in them.
        int groupsOk = 0, valuesOk = 0;
        var unreadable = new List<string>();
        foreach (var entry in entries)
        {
            var bundle = LibraryReadParsed(entry, out var why);
            if (bundle is null) { unreadable.Add((entry.Name ?? entry.File) + Localizer.T("：") + (why ?? Localizer.T("读不出来"))); continue; }
            foreach (var kv in bundle.Defaults)
            {
                // Groups with no key in _defs, or with a null panel, are ignored, so a template
                // cannot add new group names.
                if (!_defs.TryGetValue(kv.Key, out var panel) || panel is null) continue;
                // The panel is cleared before it is filled, so a group is replaced as a whole;
                // with several entries, a later template's group overwrites an earlier one.
                panel.Clear();
                foreach (var it in kv.Value)
                {
                    if (IsFactorySame(kv.Key, it.Key, it.Value)) continue;   // 与出厂值相同的项不占槽位
                    panel[it.Key] = it.Value; valuesOk++;
                }
                groupsOk++;
            }
        }
        // Returns early only when every entry was unreadable; if templates read but none has a
        // matching group, saving and formatting still run.
        if (groupsOk == 0 && unreadable.Count == entries.Count)
            return Localizer.T("选中的模板一份都读不出来，没有改动任何对象。");

        // 先把刚灌好的默认样式写进 active_styles.json，再把当前文档所有页面的对象按它格式化一遍。
        SaveActiveStyles();
        // The count returned is the number of objects actually restyled, which leaves out locked
        // ones.
        var formatted = FormatAllVisualsFromDefs();

        var report = new StringBuilder();
        report.Append(Localizer.T("已按模板样式格式化当前文档全部页面的对象。"));
        report.Append('\n').Append(Localizer.Tf("灌入默认样式：{0} 组共 {1} 项（已写进 active_styles.json，之后新建的对象也是同款）。", groupsOk, valuesOk));
        report.Append('\n').Append(Localizer.Tf("已格式化 {0} 个对象（位置与文字内容未动；外观按模板，图章宽度 / 符号大小也随模板）。", formatted));
        if (formatted == 0)
            report.Append('\n').Append(Localizer.T("整份文档里没有能套这些样式的对象——只有打开文档后画上去的标注 / 文本 / 图形 / 图章 / 符号会被格式化。"));
        // Unreadable entries are reported at the end even when other templates were loaded.
        foreach (var bad in unreadable) report.Append('\n').Append(Localizer.T("有一份没灌成：")).Append(bad);
        return report.ToString();
    }

    /// <summary>
    /// Maps a visual to the _defs group whose styles apply to it; null means the visual is not
    /// formatted. Arms are tried top-down, so a ShapeType starting with "文本" matches the first arm,
    /// and any ShapeVisual other than Circle or Ellipse falls to CalloutBoxRect.
    /// </summary>
    private static string? FormatPanelTypeOf(BaseVisual v) => v switch
    {
        SmartAnnotationVisual sa when sa.ShapeType.StartsWith("文本") => "文本",
        SmartAnnotationVisual sa when sa.ShapeType == "横线文本" => "横线文本",
        SmartAnnotationVisual sa when sa.ShapeType.Contains("水滴") => "水滴组",
        SmartAnnotationVisual => "线型组",
        DimensionVisual => "线性标注",
        AngleDimensionVisual => "角度标注",
        AreaDimensionVisual => "面积标注",
        StampVisual => "图章",
        SymbolVisual => "符号",
        TallyVisual => "点数标记",
        LineVisual => "线段",
        FreehandVisual => "线条",
        PolylineVisual => "折线",
        RegularPolygonVisual => "多边形",
        ShapeVisual sh when sh.ShapeType == "Circle" => CalloutBoxCircle,
        ShapeVisual sh when sh.ShapeType == "Ellipse" => "椭圆",
        ShapeVisual => CalloutBoxRect,
        _ => null,
    };

    private int FormatAllVisualsFromDefs()
    {
        // A pending paste is cancelled and pending property undo is committed before snapshots are
        // taken, and SavePageData runs before _pages is read.
        if (_pasteMode) CancelPaste();
        CommitPendingPropUndo();
        SavePageData();

        // The HashSet drops visuals that are both on the canvas and in _pages, while list keeps
        // first-seen order: canvas first, then pages by ascending key, skipping negative keys and
        // null page lists.
        var targets = new HashSet<BaseVisual>();
        var list = new List<BaseVisual>();
        foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>()) if (targets.Add(v)) list.Add(v);
        foreach (var kv in _pages.OrderBy(p => p.Key)) if (kv.Key >= 0 && kv.Value is not null)
            foreach (var v in kv.Value) if (v is not null && targets.Add(v)) list.Add(v);
        // PdfElementVisual and types that FormatPanelTypeOf does not map are removed, so the list
        // can end up empty.
        list = list.Where(v => v is not PdfElementVisual).Where(v => FormatPanelTypeOf(v) is not null).ToList();
        if (list.Count == 0) return 0;

        // Snapshots are taken in list order before any change; they pair with the after snapshots
        // for the single undo entry.
        var befores = list.Select(MakeFullSnapshot).ToList();
        // Grouping by panel type lets each group's panel be filled once before its visuals are
        // styled from it.
        var byGroup = new Dictionary<string, List<BaseVisual>>();
        foreach (var v in list)
        {
            var t = FormatPanelTypeOf(v);
            if (t is null) continue;
            if (!byGroup.TryGetValue(t, out var bucket)) byGroup[t] = bucket = new();
            bucket.Add(v);
        }

        // _supProp stays true for the whole loop and is restored in finally, even if
        // ApplyPropsToVisual throws.
        bool wasSup = _supProp; _supProp = true;
        int touched = 0;
        try
        {
            foreach (var group in byGroup)
            {
                FillPanelFromDefs(group.Key);   // 把默认样式从 _defs 灌进该类型的样式面板
                BridgeDefToSelPanel(group.Key); // 再把折线 / 多边形 / 图形 / 线条这几组抄进选中面板
                foreach (var v in group.Value)
                {
                    // Locked visuals keep their appearance and are not counted, although they are
                    // still in the before and after snapshots.
                    if (v.IsLocked) continue;
                    var host = v as SmartAnnotationVisual;
                    // For a SmartAnnotationVisual with a SnapHost, TipOffset is saved before
                    // ApplyPropsToVisual and put back afterwards, then Render draws the restored
                    // offset.
                    bool hasSnap = host is { SnapHost: not null };
                    var withTip = hasSnap ? host!.TipOffset : new System.Windows.Point();
                    ApplyPropsToVisual(v);
                    if (hasSnap)
                    {
                        host!.TipOffset = withTip;
                        host.Render();
                    }
                    touched++;
                }
            }
        }
        finally { _supProp = wasSup; }

        // An undo entry is recorded only when at least one visual was styled; its first action
        // replays the before snapshots and its second replays the after snapshots.
        if (touched > 0)
        {
            var afters = list.Select(MakeFullSnapshot).ToList();
            Record(new AnnotationActionCommand(() => { foreach (var b in befores) b(); },
                         () => { foreach (var a in afters) a(); }));
        }
        // 只选中一个对象时按它回填右侧面板，否则按默认样式表回填。
        if (_selection.Count == 1) FillPanel(_selection[0]); else RefillPanelFromDefs();
        MarkDirty();
        return touched;
    }

    /// <summary>
    /// 折线 / 多边形 / 图形 / 线条这几组住在选中面板里；这里把那组 _defs 值抄进面板的控件。
    /// 控件直接写，不触发各自的 Changed（_supProp 包住）。
    /// </summary>
    private void BridgeDefToSelPanel(string type)
    {
        // Saving and restoring the old flag means a call from FormatAllVisualsFromDefs, which has
        // already set _supProp, still leaves it true on return.
        bool wasSup = _supProp; _supProp = true;
        try
        {
            switch (type)
            {
                case "折线":
                    // GetDef's third argument is used when the group lacks the key; for example, a
                    // polyline group without PolylineLW sets the width to 2.0. Types not listed in
                    // the switch leave the panel untouched.
                    Set(NumPolylineLW, GetDef(type, "PolylineLW", 2.0));
                    CarPolyline.SetColor(GetDef(type, "PolylineClr", Colors.Red));
                    break;
                case "多边形":
                    Set(NumPolyLW, GetDef(type, "PolyLW", 2.0));
                    Set(NumPolySides, GetDef(type, "PolySides", 6.0));
                    Set(NumPolyRotation, GetDef(type, "PolyRot", 0.0));
                    CarPolyLine.SetColor(GetDef(type, "PolyLineClr", Colors.Red));
                    CarPolyFill.SetColor(GetDef(type, "PolyFillClr", Colors.Transparent));
                    break;
                // Rectangle, circle and ellipse groups share one set of shape controls in the
                // selection panel.
                case CalloutBoxRect or CalloutBoxCircle or "椭圆":
                    Set(NumShW, GetDef(type, "LineWidth", 2.0));
                    CarShLine.SetColor(GetDef(type, "LineClr", Colors.Red));
                    CarShFill.SetColor(GetDef(type, "Fill", Colors.Transparent));
                    SelectCombo(CmbShStrokeSel, GetDef(type, "StrokeKind", "实线"));
                    break;
                case "线条":
                    Set(NumFreehandLW, GetDef(type, "FreehandLW", 2.0));
                    CarFreehand.SetColor(GetDef(type, "FreehandClr", Colors.Red));
                    break;
            }
        }
        finally { _supProp = wasSup; }
    }

    // 按模板导出自己的一包：把勾了哪几份就收哪几份，每份先过一遍「这一份读不读得出来」，读不出来的算没收成（返回值之外再报给调用方提示）。
    internal int LibraryExportPack(IReadOnlyList<DocumentRecord> entries, string packName, string destPath, out List<string> skipped, out bool hasImages)
    {
        // Both out values are assigned first, so they are defined on the early return when nothing
        // is packed.
        skipped = new List<string>();
        hasImages = false;
        var good = new List<KeyValuePair<DocumentRecord, string>>();
        // A null list is treated as empty, and null entries are skipped without being added to
        // skipped.
        foreach (var entry in entries ?? new DocumentRecord[0])
        {
            if (entry is null) continue;
            if (!TryReadExchangeText(LibraryPathOf(entry), out var text, out _)) { skipped.Add(entry.Name ?? entry.File); continue; }
            // ReadTemplate is called only to validate against the keys of _defs; its result is
            // discarded, and the raw text is what goes into the pack.
            try { TemplateCodec.ReadTemplate(text, _defs.Keys); }
            catch { skipped.Add(entry.Name ?? entry.File); continue; }   // 读不出来的就不装进包
            good.Add(new KeyValuePair<DocumentRecord, string>(entry, text));
            // hasImages turns true when any packed text contains "data:image/"; skipped entries
            // are not checked.
            if (!hasImages && text.IndexOf("data:image/", StringComparison.Ordinal) >= 0) hasImages = true;
        }
        // When no entry passes, nothing is written and any file at destPath stays as it was.
        if (good.Count == 0) return 0;
        var tmp = (string?)null;           // 原子落盘：先写同目录临时文件，成功后才替换；失败就删掉临时文件、不动原有的包
        try
        {
            tmp = AtomicFile.TempPathFor(destPath);
            using (var pack = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                TemplateStorage.WritePackArchive(pack, packName, DateTime.Now, good);
            AtomicFile.FlushToDisk(tmp);
            AtomicFile.ReplaceFile(tmp, destPath);
            // Clearing tmp marks success; on any failure the catch deletes the temporary file and
            // rethrows, leaving an existing pack in place.
            tmp = null;
        }
        catch { AtomicFile.TryDeleteTemp(tmp); throw; }
        return good.Count;
    }

    private void BtnTemplateLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Gated by FeatureGate.B(8); the import report below uses the same check to choose its
        // closing hint.
        if (!FeatureGate.B(8)) return;
        new LibraryWindow(this).ShowDialog();
    }

    private void BtnStampLibrary_Click(object sender, RoutedEventArgs e)
    {
        new ImageLibraryWindow(this, true).ShowDialog();
    }

    private void BtnSignatureLibrary_Click(object sender, RoutedEventArgs e)
    {
        new ImageLibraryWindow(this, false).ShowDialog();
    }

    private void BtnImportTemplatePack_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = LocFilter("TelraNia 模板包|*.zip"),
            Title = Localizer.T("导入模板包"),
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;

        int added = 0, notTaken = 0;
        string packName;
        // InvalidDataException is caught first and shows only its message as a warning; any other
        // exception is shown as an error with a prefix.
        try { packName = LibraryImportPack(dialog.FileName, out added, out notTaken); }
        catch (InvalidDataException ex)
        {
            UiMessageBox.Show(this, ex.Message, Localizer.T("这个包读不进去"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            UiMessageBox.Show(this, Localizer.Tf("解不开这个包：{0}", ex.Message), Localizer.T("导入失败"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var report = new StringBuilder();
        // When the pack has no name, the chosen file name is shown instead.
        report.Append(Localizer.Tf("已把「{0}」收进模板库：新增 {1} 份。", string.IsNullOrEmpty(packName) ? Path.GetFileName(dialog.FileName) : packName, added));
        if (notTaken > 0)
            report.Append('\n').Append(Localizer.Tf("有 {0} 份没有收：超过单份体积上限、读不成模板，或包里没有那一份。", notTaken));
        report.Append('\n').Append(Localizer.Tf("它们都在这个文件夹里：{0}", LibraryDir));
        report.Append('\n').Append(FeatureGate.B(8)
            ? Localizer.T("打开「文件 → 模板库…」就能在列表里点着套用。")
            : Localizer.T("免费档可以在上面那个文件夹里挑一份，用「文件 → 导入模板…」套用；模板库面板（列表里一键套用）是 Pro 功能。"));
        // The report can be suppressed; "template_pack_imported" is the key that remembers this.
        UiMessageBox.ShowSuppressible(this, report.ToString(), Localizer.T("模板包已导入"), "template_pack_imported",
            MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
    }

    // 另存为文本 / Markdown：按页在界面线程里分段读取文字层；没有文字层的页在本机有 OCR 引擎时渲染后识别补字。
    private void BtnTextExport_Click(object sender, RoutedEventArgs e)
    {
        if (!FeatureGate.B(512)) return;
        // The running flag stops a second export from starting while one is in progress.
        if (_txtExportRunning) return;

        if (!HasOpenDocument)
        {
            UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再导出它的文本。"),
                Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!IsPdfDocumentForTextExport())
        {
            UiMessageBox.Show(this, Localizer.T("另存为文本只支持 PDF——它取的是 PDF 自带的文字层；没有文字层的扫描页，在本机有 OCR 引擎时会尝试识别补字。图像、DXF、HPGL 文档没有文字层，也没有这个 OCR 入口。"),
                Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _txtExportRunning = true;
        // Incrementing the generation makes any step still queued from an earlier run return at
        // its first check.
        _txtExportGen++;
        // A negative page count becomes 0, so the first step goes straight to FinishTextExport.
        _txtExportTotal = Math.Max(0, _pdfManager.GetPageCount());
        // Handle, manager, epoch and path are captured here and compared against the live values
        // on every step.
        _txtExportDoc = _pdfManager.DocHandle;
        _txtExportMgr = _pdfManager;
        _txtExportEpoch = _pdfManager is not null ? _pdfManager.DocumentEpoch : -1;
        _txtExportSrcPath = _openedFilePath;
        _txtExportPendingEdits = _pdfManager.HasPendingEdits;
        _txtExportPages = new List<TextExporter.PageContent>(_txtExportTotal);
        _txtExportOversizePages = 0;
        _txtExportOversizeRules = 0;
        _txtExportFailedPages = 0;
        _txtExportOcr = OcrHost.AnyAvailable;
        _txtExportOcrPages = 0;
        _txtExportOcrTriedPages = 0;
        _txtExportOcrFailedPages = 0;
        _txtExportOcrNoTextPages = 0;
        _txtExportOcrBlankPages = 0;
        _txtExportOcrFirstError = null;
        Mouse.OverrideCursor = Cursors.Wait;
        // The first page is read in this call; each later page is queued by the step before it.
        TextExportStep(0, _txtExportGen);
    }

    // 读第 pi 页：能读到的直接收进 _txtExportPages；这页需要 OCR 且本机有 OCR 引擎时就渲染后识别补字，
    // 识别起不来（渲染失败）就按原样收下，继续读下一页。
    private void TextExportStep(int pi, int gen)
    {
        // Steps from an older generation, or arriving after the run has stopped, return without
        // doing anything.
        if (gen != _txtExportGen || !_txtExportRunning) return;
        if (pi >= _txtExportTotal) { FinishTextExport(); return; }   // 读满了，交给收尾逻辑落盘

        // 这次读取过程中，工作区只要换过（换了文档、文档句柄或版本变了、路径变了）就立刻停掉，
        // 免得后续页读到另一份文件的内容。
        if (IsPdfDocumentForTextExport() is false || _pdfManager.DocHandle != _txtExportDoc
            || !ReferenceEquals(_pdfManager, _txtExportMgr)
            || _pdfManager.DocumentEpoch != _txtExportEpoch
            || !string.Equals(_openedFilePath, _txtExportSrcPath, StringComparison.Ordinal))
        { AbortTextExportRun(); return; }

        try
        {
            // The oversize and failure counters are passed by ref, so they add up across pages.
            var pageText = CollectTextPageAt(_txtExportDoc, pi,
                ref _txtExportOversizePages, ref _txtExportOversizeRules, ref _txtExportFailedPages);

            // 这一页需要 OCR 且本机有 OCR 引擎时，渲染后在后台识别补字。
            if (_txtExportOcr && TextExporter.NeedsOcr(pageText))
            {
                _txtExportOcrTriedPages++;
                // When OCR starts, this step ends here: the page is not added and no next step is
                // queued from this method. If rendering fails, the page is added as read.
                if (BeginOcrFillPage(pi, pageText, gen)) return;
            }

            _txtExportPages.Add(pageText);
        }
        catch (Exception ex)
        {
            // Any exception ends the run and drops the collected pages, so FinishTextExport is
            // never reached.
            EndTextExportRun();
            _txtExportPages = null;
            UiMessageBox.Show(this, Localizer.Tf("读取文字层失败：{0}", ex.Message),
                Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // UI 线程里分段读取，给界面一拍重绘 + 响应 Esc 取消的机会；页数多的时候避免一次性读完卡死。
        if (LblStatusSel is not null)
        {
            if (_txtExportOcrPages > 0)
                LblStatusSel.Text = Localizer.Tf("正在读取文字层 / 识别扫描页：{0} / {1}（按 Esc 取消）", pi + 1, _txtExportTotal);
            else
                LblStatusSel.Text = Localizer.Tf("正在读取文字层：{0} / {1}（按 Esc 取消）", pi + 1, _txtExportTotal);
        }
        // Background priority lets input and redraw run between pages, which is how Esc can cancel
        // between steps.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => TextExportStep(pi + 1, gen)));
    }

    // 把第 pi 页的扫描件渲染出来 + 起一个后台任务过本机 OCR 引擎；返回 false 表示这一页起不来（渲染失败）。
    private bool BeginOcrFillPage(int pi, TextExporter.PageContent pageText, int gen)
    {
        // A render failure is counted, but only the first error message is kept for the report.
        if (!OcrPageRunner.TryPageRender(_txtExportDoc, pi, OcrRenderDpi, out var render, out var failure))
        {
            _txtExportOcrFailedPages++;
            if (_txtExportOcrFirstError is null)
                _txtExportOcrFirstError = string.IsNullOrEmpty(failure) ? Localizer.T("OCR 引擎没有返回结果") : failure;
            return false;
        }
        if (LblStatusSel is not null)
            LblStatusSel.Text = Localizer.Tf("正在识别扫描页文字：{0} / {1}（按 Esc 取消）", pi + 1, _txtExportTotal);
        // The run's own manager and epoch go into the state, so the background work carries the
        // document identity it started with.
        var mgr = _txtExportMgr;
        var ep = _txtExportEpoch;
        // 识别在后台线程跑，结果回到界面线程接着处理
        var state = new OcrPageState { render = render, Window = this, gen = gen, PdfManager = mgr, DocumentEpoch = ep, pageText = pageText, PageIndex = pi };
        // The OCR work runs on a thread-pool task; the method returns true once the task is
        // queued.
        Task.Run(new System.Action(state.RunOcrPage));
        return true;
    }

    private void AbortTextExportRun()
    {
        // Ends the run and discards collected pages whenever a step finds that the document has
        // changed.
        EndTextExportRun();
        _txtExportPages = null;
        if (LblStatusSel is not null)
            LblStatusSel.Text = Localizer.T("文档已更换，本次文本导出已取消，没有写出任何文件。");
    }
}
