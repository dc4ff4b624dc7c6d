/*
 * Applies an imported template bundle to this machine's settings, per-type default styles,
 * branding images and stamp and signature libraries, and builds the canvas right-click menus.
 * ApplyConfigBundle builds a "before" map from disk and an "after" target map, and keeps some
 * local values. It then places branding images behind backups, merges tally groups, writes
 * settings, rewrites _defs, saves styles and imports image files. Any exception in that sequence
 * hands the captured snapshots to RollbackTemplateApply and is rethrown; the localized report is
 * built only on success. For menus, ArmCanvasContextMenu stores the click point that
 * OpenCanvasContextMenu later reads to choose a text, global or object menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using TelraNia.Ui;
using App.Redaction;
using Licensing;
using Rendering;
using Point = System.Windows.Point;

namespace TelraNia;

// TelraNia - 模板配置包的落地与回滚、画布右键菜单
#nullable disable

public partial class MainWindow
{
    // ── 模板配置包：写进本机设置 / 默认样式 / 图片库 ───────────────────────────

    private void ApplyConfigBundle(TemplateCodec.ImportResult p, out string report)
    {
        // Carries the before/after maps that IsNewKey, IsMissingKey and the RestoreLicenseCode
        // callback passed to AppSettings.Mutate work from.
        var cx = new ConfigApplyContext();
        cx.before = AppSettings.Load() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Captured before any setting changes, so it can be compared with the watermark read back
        // from disk once the new settings are written.
        WatermarkSpec appliedWatermark = FindAppliedWatermarkSpec();
        // Case-insensitive copy of the package's settings; a package with no settings starts from
        // an empty map.
        cx.after = new Dictionary<string, string>(p.Settings ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);

        // A package font overrides its setting key only when it is non-empty; an empty or absent
        // font leaves whatever the package settings already held for that key.
        foreach (var (fontKey, settingKey) in TemplateCodec.FontKeys)
        {
            if (p.Fonts != null && p.Fonts.TryGetValue(fontKey, out var font) && !string.IsNullOrEmpty(font))
                cx.after[settingKey] = font;
        }

        // 激活码永远按本机的来
        cx.after.Remove("license_code");
        // If this machine has no code, the after map ends with no license_code entry at all, so a
        // code carried in the package is never adopted.
        if (cx.before.TryGetValue("license_code", out var licenseCode) && !string.IsNullOrEmpty(licenseCode))
            cx.after["license_code"] = licenseCode;

        // The returned counts feed the report lines telling the user how many file values were not
        // taken and the local value was kept instead.
        int networkKept = TemplateCodec.ApplyAndCountChanges(cx.before, cx.after, AppSettings.NetworkGatedSettingKeys);
        int localKept = TemplateCodec.ApplyAndCountChanges(cx.before, cx.after,
            new[] { "ui_language", "wm_image", "rpt_logo_path" }
                .Concat(AppSettings.WindowGeometrySettingKeys)
                .Concat(AppSettings.ReaderAppearanceSettingKeys)
                .Concat(AppSettings.SelectionSettingKeys)
                .Concat(AppSettings.MdPageSetupSettingKeys)
                .Concat(AppSettings.OcrExtensionSettingKeys)
                .Concat(AppSettings.PrintSettingKeys)
                .ToArray());
        // Security keys are gathered from both maps and de-duplicated case-insensitively, so a key
        // present on both sides in different casing counts once.
        int securityKept = TemplateCodec.ApplyAndCountChanges(cx.before, cx.after,
            cx.before.Keys.Concat(cx.after.Keys)
                .Where(AppSettings.IsSecuritySettingKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
        // The flag tells the codec whether the package carries a watermark image; the result
        // drives the report line about clearing the local image path.
        bool clearedWatermarkImage = TemplateCodec.ClearWatermarkSetting(p.Settings, cx.after, p.WatermarkImage != null);

        // Backups are taken before anything is overwritten; a failed backup makes PlaceBrandImage
        // refuse that image and return 2.
        string wmBackup = null, logoBackup = null;
        bool wmBackupOk = true, logoBackupOk = true;
        if (p.WatermarkImage != null)
            wmBackupOk = BrandingFiles.TryBackupFile(BrandingFiles.GetBrandingPath("watermark.png"), out wmBackup);
        if (p.ReportLogo != null)
            logoBackupOk = BrandingFiles.TryBackupFile(BrandingFiles.GetBrandingPath("report_logo.png"), out logoBackup);

        // Only images actually placed (result 1) get a (target path, backup) pair, so rollback
        // restores just the files this call overwrote.
        var brandRestores = new List<Tuple<string, string>>();
        string wmErr = null, logoErr = null;
        int wmPlaced = 0, logoPlaced = 0, deadPaths = 0;
        int added = 0, removed = 0, notWritten = 0, tallyAdded = 0;
        List<string> clearedKeys = null;
        bool watermarkDiffers = false;
        var createdAssets = new List<string>();
        // Each group's dictionary is copied into a new dictionary; the values themselves are
        // shared references, and rollback restores by clearing and refilling the live group.
        var defBackup = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        foreach (var kv in _defs)
            defBackup[kv.Key] = new Dictionary<string, object>(kv.Value ?? new Dictionary<string, object>());
        int styleGroups = 0, styleItems = 0;
        int stampsAdded = 0, sigsAdded = 0, stampsFailed = 0, sigsFailed = 0;
        bool refilled = false;
        string language;

        try
        {
            var diskFilter = new DiskKeyFilter();
            wmPlaced = PlaceBrandImage(p.WatermarkImage, cx.after, "wm_image", "watermark.png", wmBackupOk, out _, out wmErr);
            logoPlaced = PlaceBrandImage(p.ReportLogo, cx.after, "rpt_logo_path", "report_logo.png", logoBackupOk, out _, out logoErr);
            if (wmPlaced == 1)
                brandRestores.Add(Tuple.Create(BrandingFiles.GetBrandingPath("watermark.png"), wmBackup));
            if (logoPlaced == 1)
                brandRestores.Add(Tuple.Create(BrandingFiles.GetBrandingPath("report_logo.png"), logoBackup));
            // Uses File.Exists as the test on the two image-path keys; clearedKeys lists the keys
            // emptied and deadPaths their count, both used in the report.
            deadPaths = TemplateCodec.RemoveRejectedValues(cx.after, new[] { "wm_image", "rpt_logo_path" },
                File.Exists, out clearedKeys);

            // Package groups are merged into the local list; an empty result removes the setting
            // instead of writing an empty list.
            List<GroupEntry> tallyGroups = TallyGroups();
            tallyAdded = p.TallyGroups != null && p.TallyGroups.Count > 0
                ? GroupEntry.MergeInto(tallyGroups, p.TallyGroups)
                : 0;
            if (tallyGroups.Count > 0)
                cx.after["tally_groups"] = GroupEntry.Serialize(tallyGroups);
            else
                cx.after.Remove("tally_groups");

            // All settings go to disk in one Mutate call; the file is then reloaded so the counts
            // below reflect what was actually persisted, not what was intended.
            AppSettings.Mutate(cx.RestoreLicenseCode, out string mutateErr);
            diskFilter.onDisk = AppSettings.Load() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only reported when a watermark was already applied and its layout differs from the
            // one now stored.
            watermarkDiffers = appliedWatermark != null
                               && !appliedWatermark.SameLayoutAs(WatermarkSpec.Read(diskFilter.onDisk));
            ReloadTallyGroupsFromSettings();
            added = cx.after.Keys.Count(cx.IsNewKey);
            removed = cx.before.Keys.Count(cx.IsMissingKey);
            // Counts target keys that could not be read back from the settings file, for the "not
            // written" report line.
            notWritten = cx.after.Keys.Count(diskFilter.IsNotOnDisk);
            // Falls back to "follow" when the map has no language key.
            language = Localizer.SetPreference(cx.after.TryGetValue("ui_language", out var lang) ? lang : "follow", false);

            // The flag is raised only while ApplyDefFontMemory runs and restored in finally, so an
            // exception cannot leave it stuck at true.
            bool oldSupProp = _supProp;
            _supProp = true;
            try
            {
                ApplyDefFontMemory();
            }
            finally
            {
                _supProp = oldSupProp;
            }

            // Groups the package marks untouched are emptied before the package defaults are
            // written.
            foreach (string group in p.Untouched)
            {
                if (_defs.TryGetValue(group, out var untouched) && untouched != null)
                    untouched.Clear();
            }
            // Groups missing from _defs are skipped and not counted. Values equal to the factory
            // default are not stored. Example: a group with 5 entries, 2 matching factory, adds 3
            // to styleItems and 1 to styleGroups; a group counts even if every entry was skipped.
            foreach (var entry in p.Defaults)
            {
                if (!_defs.TryGetValue(entry.Key, out var defs) || defs == null)
                    continue;
                defs.Clear();
                foreach (var kv in entry.Value)
                {
                    if (IsFactorySame(entry.Key, kv.Key, kv.Value))
                        continue;
                    defs[kv.Key] = kv.Value;
                    styleItems++;
                }
                styleGroups++;
            }
            // A failure here throws, which sends control to the rollback below.
            SaveActiveStylesOrThrow();
            refilled = RefillPanelFromDefs();
            // createdAssets collects every new image file so rollback can delete them.
            stampsAdded = ImportImageLibrary(p.Stamps, true, createdAssets, out stampsFailed);
            sigsAdded = ImportImageLibrary(p.Signatures, false, createdAssets, out sigsFailed);
        }
        catch
        {
            RollbackTemplateApply(cx.before, defBackup, brandRestores, createdAssets);
            throw;
        }

        var sb = new System.Text.StringBuilder();
        sb.Append(Localizer.T("已按这份模板覆盖当前设置。"));
        sb.Append('\n').Append(Localizer.Tf("软件设置：写入 {0} 项（其中原本没有的 {1} 项、清掉原有的 {2} 项）",
            cx.after.Count, added, removed));
        if (networkKept > 0)
            sb.Append('\n').Append(Localizer.Tf("联网设置：文件里的 {0} 项没有采用，仍按本机现值——更新地址与自动检测请在「版本与版权信息 → 版本更新」里改。", networkKept));
        if (localKept > 0)
            sb.Append('\n').Append(Localizer.Tf("另有 {0} 项按本机现值保留（界面语言、本机图片路径、窗口位置与大小）。", localKept));
        if (securityKept > 0)
            sb.Append('\n').Append(Localizer.Tf("提示开关与脱敏偏好：文件里的 {0} 项没有采用，仍按本机现值。", securityKept));
        if (p.RejectedSettings > 0)
            sb.Append('\n').Append(Localizer.Tf("另有 {0} 项设置本软件不认识，已拒收（没有写进本机设置）。", p.RejectedSettings));
        if (notWritten > 0)
            sb.Append('\n').Append(Localizer.Tf("有 {0} 项没能落进设置文件（目录只读、文件被占用这类情况），这次生效的以文件里能读回来的那几项为准。", notWritten));
        sb.Append('\n').Append(Localizer.Tf("各类型默认样式：覆盖 {0} 组共 {1} 项", styleGroups, styleItems));
        sb.Append('\n').Append(FontFileCaveat);
        // Skipped is the package count minus the number added. It covers empty entries, existing
        // names, decode failures and failed saves. Example: 5 stamps, 3 added, reports 2 skipped.
        if (p.Stamps.Count > 0)
            sb.Append('\n').Append(Localizer.Tf("图片图章：新增 {0} 枚（已有同名或读不出的跳过 {1} 枚）",
                stampsAdded, p.Stamps.Count - stampsAdded));
        if (p.Signatures.Count > 0)
            sb.Append('\n').Append(Localizer.Tf("手写签名图像：新增 {0} 张（已有同名或读不出的跳过 {1} 张）",
                sigsAdded, p.Signatures.Count - sigsAdded));
        if (stampsFailed > 0)
            sb.Append('\n').Append(Localizer.Tf("图片图章：有 {0} 枚内嵌图解码失败，已跳过（文件里这一条没有落地）。", stampsFailed));
        if (sigsFailed > 0)
            sb.Append('\n').Append(Localizer.Tf("手写签名图像：有 {0} 张内嵌图解码失败，已跳过（文件里这一条没有落地）。", sigsFailed));
        int tallyNow = TallyGroups().Count;
        if (p.TallyGroups != null && p.TallyGroups.Count > 0 || tallyAdded > 0)
            sb.Append('\n').Append(Localizer.Tf("计数器的组：模板里 {0} 组，本机新增 {1} 组，现有 {2} 组（同名的保留本机代号）。",
                p.TallyGroups.Count, tallyAdded, tallyNow));

        // A placed or failed image takes precedence over a cleared dead path; an empty result adds
        // no line.
        string wmLine = BrandImageResultLine(Localizer.T("图片水印"), wmPlaced, wmErr,
            clearedKeys.Contains("wm_image"), "watermark.png");
        string logoLine = BrandImageResultLine(Localizer.T("报告封面 LOGO"), logoPlaced, logoErr,
            clearedKeys.Contains("rpt_logo_path"), "report_logo.png");
        if (!string.IsNullOrEmpty(wmLine))
            sb.Append('\n').Append(wmLine);
        if (!string.IsNullOrEmpty(logoLine))
            sb.Append('\n').Append(logoLine);
        if (clearedWatermarkImage)
            sb.Append('\n').Append(Localizer.T("模板里的水印是纯文字：本机原有的图片路径那一格已清空（不清掉的话水印会停在图片模式，模板带来的文字铺不上去）。"));
        if (watermarkDiffers)
            sb.Append('\n').Append(Localizer.T("这份文档上已经铺着一份水印，和刚导入的水印设置不完全一样。设置只管「下一次铺排」，导入不会自动重铺：要让页面上的水印跟着模板变，请点「水印 / 半透明规格输出」重新应用一次。"));
        if (deadPaths > 0)
            sb.Append('\n').Append(Localizer.Tf("一共清掉了 {0} 条指不到文件的图片路径——这类路径留着只会让水印安静地不画、封面反复问一句，不如直接不用图。", deadPaths));
        sb.Append('\n').Append(Localizer.Tf("界面语言：{0}", language == "en" ? "English" : "中文"));
        sb.Append('\n').Append(refilled
            ? Localizer.T("当前这一档面板已经按新的默认值重刷。")
            : Localizer.T("面板上等下次切到标注 / 文本 / 图形档时按新的默认值显示（现在选中了对象，或当前档没有默认值可灌）。"));
        sb.Append('\n').Append(Localizer.T("这些默认样式已经写进 active_styles.json，下次启动仍然有效；界面语言、默认字体与版本检测那些设置写进 app_settings.json。"));
        // Only the first 6 notes are listed; with 9 notes, 6 appear followed by a line saying 3
        // more were not listed.
        foreach (string note in p.Notes.Take(6))
            sb.Append('\n').Append(note);
        if (p.Notes.Count > 6)
            sb.Append('\n').Append(Localizer.Tf("另有 {0} 条同类提示没有逐条列出。", p.Notes.Count - 6));
        report = sb.ToString();
    }

    /// <summary>
    /// Each step runs in its own try with an empty catch, so one failing step never stops the rest.
    /// Order: styles, settings, branding files, created assets, language, font memory, tally
    /// groups.
    /// </summary>
    private void RollbackTemplateApply(Dictionary<string, string> before,
        Dictionary<string, Dictionary<string, object>> defBackup,
        List<Tuple<string, string>> brandRestores, List<string> createdAssets)
    {
        var cx = new LicenseRestorer();
        cx.before = before;
        try
        {
            // Only groups present in the backup are restored; groups in _defs without a backup
            // entry stay as they are.
            foreach (var entry in defBackup)
            {
                if (!_defs.TryGetValue(entry.Key, out var defs) || defs == null)
                    continue;
                defs.Clear();
                foreach (var kv in entry.Value)
                    defs[kv.Key] = kv.Value;
            }
            SaveActiveStylesOrThrow();
        }
        catch
        {
        }
        try
        {
            // Hands the pre-apply map to Mutate through a LicenseRestorer whose before is that
            // map.
            AppSettings.Mutate(cx.RestoreLicenseCode, out string mutateErr);
        }
        catch
        {
        }
        try
        {
            if (brandRestores != null)
            {
                foreach (var restore in brandRestores)
                    BrandingFiles.RestoreFile(restore.Item1, restore.Item2);
            }
            if (createdAssets != null)
            {
                // Each delete has its own try, so one locked file does not keep the remaining
                // files from being removed.
                foreach (string file in createdAssets)
                {
                    try
                    {
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            // Resets the language preference from the pre-apply map, again defaulting to "follow".
            Localizer.SetPreference(cx.before.TryGetValue("ui_language", out var lang) ? lang : "follow", false);
        }
        catch
        {
        }
        try
        {
            bool oldSupProp = _supProp;
            _supProp = true;
            try
            {
                ApplyDefFontMemory();
            }
            finally
            {
                _supProp = oldSupProp;
            }
        }
        catch
        {
        }
        try
        {
            ReloadTallyGroupsFromSettings();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false when the group has no factory defaults or lacks the key. Equals on boxed
    /// values compares by value: a boxed 12.0 equals 12.0, but a boxed int 12 does not equal a
    /// double 12.0.
    /// </summary>
    private bool IsFactorySame(string group, string key, object value)
    {
        if (!_factoryDefaults.TryGetValue(group, out var factory) || factory == null)
            return false;
        return factory.TryGetValue(key, out var factoryValue) && Equals(factoryValue, value);
    }

    /// <summary>0 = 包里没有这张图；1 = 已存进本机；2 = 存不进来（设置那一格已清空）。</summary>
    private static int PlaceBrandImage(TemplateCodec.ImageEntry it, Dictionary<string, string> after,
        string settingKey, string fileName, bool backupOk, out string placedPath, out string err)
    {
        placedPath = null;
        err = null;
        // After the null check, every failure path writes an empty string to the setting so no
        // stale path survives. The backup test comes before decoding, so a file that could not be
        // backed up is never overwritten.
        if (it == null)
            return 0;
        if (after == null)
        {
            err = "没有可写入的设置表";
            return 2;
        }
        if (!backupOk)
        {
            after[settingKey] = "";
            err = "原有品牌图备份失败，为避免覆盖丢失没有写入";
            return 2;
        }
        BitmapSource bmp = ImageScaler.FromDataUri(it.Data);
        if (bmp == null)
        {
            after[settingKey] = "";
            err = "内嵌的那张图读不出来";
            return 2;
        }
        string path = BrandingFiles.GetBrandingPath(fileName);
        if (!BrandingFiles.SaveBrandingImage(bmp, path, out var saveErr))
        {
            after[settingKey] = "";
            err = saveErr;
            return 2;
        }
        // On success the setting points at the saved branding file, and the caller records the
        // path for rollback.
        after[settingKey] = path;
        placedPath = path;
        return 1;
    }

    private static string BrandImageResultLine(string what, int placed, string err, bool clearedDeadPath, string fileName)
    {
        // Result 1 and 2 take precedence over a cleared dead path; result 0 with no cleared path
        // yields an empty string, which the caller skips.
        if (placed == 1)
            return Localizer.Tf("{0}：模板里那张图已存进本机目录（{1}），设置里的图片路径改成它。",
                what, Path.Combine("branding", fileName));
        if (placed == 2)
            return Localizer.Tf("{0}：模板带了这张图却存不进本机（{1}），这一格已清空、当前不用图。", what, err ?? "");
        if (clearedDeadPath)
            return Localizer.Tf("{0}：模板里那条图片路径在本机没有这个文件，已清空、当前不用图。", what);
        return "";
    }

    private int ImportImageLibrary(List<TemplateCodec.ImageEntry> items, bool isStamp, List<string> created,
        out int decodeFailed)
    {
        decodeFailed = 0;
        // Null or empty input, or a directory that cannot be ensured, returns 0 without counting
        // any failures.
        if (items == null || items.Count == 0)
            return 0;
        string dir = isStamp ? StampImages.DirPath() : SignatureImages.DirPath();
        if (!(isStamp ? StampImages.EnsureDir(dir) : SignatureImages.EnsureDir(dir)))
            return 0;

        int imported = 0;
        foreach (var item in items)
        {
            // Entries with no data are skipped silently and are not counted as decode failures.
            if (item == null || string.IsNullOrEmpty(item.Data))
                continue;
            BitmapSource bmp = ImageScaler.FromDataUri(item.Data);
            if (bmp == null)
            {
                decodeFailed++;
                continue;
            }
            // GetFileName strips any directory part from the packaged name. .png names go through
            // ImageFileName; other names are replaced by a generated name. The index is
            // imported+1, so after two saves the next generated name uses 3.
            string name = Path.GetFileName(string.IsNullOrEmpty(item.Name) ? "" : item.Name);
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                name = TemplateCodec.ImageFileName(name, isStamp, imported + 1, DateTime.Now, true);
            else
                name = isStamp
                    ? StampImages.NameFor(DateTime.Now, imported + 1)
                    : SignatureImages.NameFor(DateTime.Now, imported + 1);
            string path = Path.Combine(dir, name);
            // Existing files are never overwritten; the entry is skipped and not counted as a
            // failure.
            if (File.Exists(path))
                continue;
            bool saved = isStamp
                ? StampImages.TrySavePng(bmp, path, out var saveErr)
                : SignatureImages.TrySavePng(bmp, path, out saveErr);
            // A failed save is neither counted nor added to created, so rollback has nothing to
            // delete for it.
            if (saved)
            {
                imported++;
                created?.Add(path);
            }
        }
        return imported;
    }

    private bool RefillPanelFromDefs()
    {
        // No panel or a non-empty selection means nothing is refreshed. Anno and Shape also refuse
        // while IsSelectionOn; Erase always refreshes; any other group returns false, which picks
        // the report's "next time" wording.
        if (PropStack == null || _selection.Count > 0)
            return false;
        switch (_editGroup)
        {
            case "Anno":
                if (IsSelectionOn)
                    return false;
                FillPanelFromDefs(AnnShape);
                return true;
            case "Shape":
                if (IsSelectionOn)
                    return false;
                FillPanelFromDefs(ShapeSubToDefGroup(GetActiveShapeSubMode()));
                return true;
            case "Erase":
                UpdateErasePanel();
                return true;
            default:
                return false;
        }
    }

    // ── 右键菜单 ─────────────────────────────────────────────────────────────

    private void ArmCanvasContextMenu(Point pt)
    {
        // OpenCanvasContextMenu reads this stored point later, rather than taking a point of its
        // own.
        _ctxPoint = pt;
        _ctxArmed = true;
    }

    private void OpenCanvasContextMenu()
    {
        // A hidden canvas opens no menu. The Read group gets the text menu, and any mode other
        // than Select gets the global menu.
        if (CanvasBorder == null || CanvasBorder.Visibility != Visibility.Visible) return;
        var pt = _ctxPoint;
        if (_editGroup == "Read") { ShowTextContextMenu(pt); return; }
        if (_mode != "Select")
        {
            ShowGlobalContextMenu(pt);
            return;
        }

        var hit = HitTestAnnotation(pt);
        if (hit != null)
        {
            // Right-clicking an unselected object replaces the selection with it; clicking inside
            // an existing multi-selection keeps it, so the menu acts on the whole selection.
            if (!_selection.Contains(hit))
            {
                ClearSel(false);
                Select(hit, false);
            }
            // Targets are copied, so later selection changes do not alter what the menu commands
            // act on.
            _ctxTargets = new List<BaseVisual>(_selection);
            ShowObjectContextMenu(pt);
        }
        else
        {
            // A miss clears both the selection and the targets before the global menu opens.
            if (_selection.Count > 0) ClearSel(false);
            _ctxTargets.Clear();
            ShowGlobalContextMenu(pt);
        }
    }

    /// <summary>
    /// MousePoint placement opens the menu at the cursor.
    /// </summary>
    private static ContextMenu NewMenu() => new ContextMenu
    {
        FontSize = 12.5,
        Placement = PlacementMode.MousePoint
    };

    /// <summary>
    /// InputGestureText only displays the shortcut and binds no key. A null action yields an item
    /// with no click handler.
    /// </summary>
    private static MenuItem Item(string text, Action act, string gesture = null, bool enabled = true,
        string tip = null)
    {
        var mi = new MenuItem { Header = text, IsEnabled = enabled };
        if (!string.IsNullOrEmpty(gesture)) mi.InputGestureText = gesture;
        if (!string.IsNullOrEmpty(tip)) mi.ToolTip = tip;
        if (act != null) mi.Click += (_, _) => act();
        return mi;
    }

    private void ShowObjectContextMenu(Point pt)
    {
        var cm = NewMenu();
        // Null targets are dropped; if none remain, no menu opens.
        var preTargets = _ctxTargets.Where(t => t != null).ToList();
        if (preTargets.Count == 0)
            return;
        bool locOk = FeatureGate.HasFeature(8);
        // Without the feature, template items stay visible but disabled, with this text as their
        // tooltip.
        string locHint = locOk ? null : Localizer.T("模板库是 Pro 功能（需要含该功能的激活码）；模板文件本身照旧能导出、能导入");
        if (preTargets.Count == 1)
        {
            var holes = new AreaHoleActions();
            holes.owner = this;
            cm.Items.Add(Item(Localizer.T("复制"), () => CopySelection(), "Ctrl+C"));
            cm.Items.Add(Item(Localizer.T("删除"), () => DeleteContextTargets(), "Del"));
            cm.Items.Add(new Separator());
            cm.Items.Add(Item(Localizer.T("置于顶层"), () => BringContextTargetsToFront()));
            cm.Items.Add(Item(Localizer.T("选择同类"), () => SelectSameKindAsTarget()));
            BaseVisual tgt = preTargets[0];
            var areaTarget = tgt as AreaDimensionVisual;
            holes.areaTarget = areaTarget;
            // Hole items appear only for an area dimension with at least 3 points; the clear item
            // only when holes already exist and shows their count.
            if (areaTarget != null && areaTarget.Pts is {Count: >= 3})
            {
                cm.Items.Add(new Separator());
                cm.Items.Add(Item(Localizer.T("添加内部镂空"), holes.AddHoleForArea));
                if (areaTarget.Holes is {Count: > 0})
                    cm.Items.Add(Item(Localizer.Tf("清除内部镂空（{0} 处）", areaTarget.Holes.Count),
                        holes.ClearAreaHoles));
            }
            cm.Items.Add(new Separator());
            cm.Items.Add(Item(Localizer.T("套用模板…"), () => OpenTemplateLibraryFromMenu(), null, locOk, locHint));
        }
        else
        {
            cm.Items.Add(Item(Localizer.T("复制"), () => CopySelection(), "Ctrl+C"));
            var alignRoot = new MenuItem {Header = Localizer.T("对齐")};
            foreach (var (tag, label) in AlignMenuEntries())
            {
                // Each entry gets its own context object holding its tag, so every click applies
                // its own alignment.
                var align = new AlignEntryContext();
                align.owner = this;
                align.tag = tag;
                alignRoot.Items.Add(Item(label, align.ApplyTagAlignment));
            }
            // The submenu is disabled unless the targets yield at least 2 alignment units.
            alignRoot.IsEnabled = AlignmentUnits(preTargets).Count >= 2;
            cm.Items.Add(alignRoot);
            cm.Items.Add(new Separator());
            cm.Items.Add(Item(Localizer.T("批量删除"), () => DeleteContextTargets(), "Del"));
            cm.Items.Add(Item(Localizer.T("批量套用模板…"), () => OpenTemplateLibraryFromMenu(), null, locOk, locHint));
        }
        AppendCropMenuItems(cm, pt);
        cm.IsOpen = true;
        // Records the menu just opened by this click.
        _menuOpenedByClick = cm;
    }

    private static IEnumerable<(string tag, string label)> AlignMenuEntries()
    {
        // Each tag goes to ApplyTagAlignment unchanged; the order here is the submenu order.
        yield return ("SameLeft", Localizer.T("左对齐"));
        yield return ("SameRight", Localizer.T("右对齐"));
        yield return ("SameTop", Localizer.T("上对齐"));
        yield return ("SameBottom", Localizer.T("下对齐"));
        yield return ("Hco", Localizer.T("垂直居中"));
        yield return ("Cofeder", Localizer.T("水平居中"));
        yield return ("FillSameWidth", Localizer.T("统一宽度"));
        yield return ("FillSameHeight", Localizer.T("统一高度"));
    }

    private void ShowGlobalContextMenu(Point pt)
    {
        var cm = NewMenu();
        var canPaste = BtnPasteObjs != null && BtnPasteObjs.IsEnabled;
        // The flag is set before ExecutePaste so the paste can use the right-click point.
        cm.Items.Add(Item(Localizer.T("粘贴"), () => { _pasteAtCtxPoint = true; ExecutePaste(); }, "Ctrl+V",
            canPaste));
        cm.Items.Add(Item(Localizer.T("全选"), () => SelectAllOnPage(), "Ctrl+A", HasSelectableObjectOnPage()));
        cm.Items.Add(Item(Localizer.T("识别并复制文字 (OCR)"), () => TryOcrSnip(false), "Ctrl+Shift+C",
            HasPdfDocument));
        cm.Items.Add(new Separator());
        var zoomRoot = new MenuItem {Header = Localizer.T("页面缩放")};
        zoomRoot.Items.Add(Item(Localizer.T("适合窗口"), () => FitToWindow(), "Ctrl+0"));
        // PdfDisplayDpi is listed as a percentage next to the fixed values; each item gets its own
        // ZoomMenuContext so each click applies its own percent.
        foreach (int z in new[] { 50, 75, 100, PdfDisplayDpi, 200 })
        {
            var zoom = new ZoomMenuContext();
            zoom.owner = this;
            zoom.pct = z;
            zoomRoot.Items.Add(Item(zoom.pct + "%", zoom.ApplyZoomPercent));
        }
        cm.Items.Add(zoomRoot);
        // Rotation is disabled as a whole when no document is open.
        var rotRoot = new MenuItem {Header = Localizer.T("页面旋转"), IsEnabled = HasOpenDocument};
        rotRoot.Items.Add(Item(Localizer.T("顺时针旋转页面"), () => DoRotate(true)));
        rotRoot.Items.Add(Item(Localizer.T("逆时针旋转页面"), () => DoRotate(false)));
        cm.Items.Add(rotRoot);
        AppendCropMenuItems(cm, pt);
        cm.IsOpen = true;
        _menuOpenedByClick = cm;
    }

    private void ShowTextContextMenu(Point pt)
    {
        // No open document means no menu. Copy is offered when characters are selected; otherwise
        // select-all, enabled only when the page has a text model.
        if (!HasOpenDocument) return;
        var cm = NewMenu();
        if (HasCharSelection)
            cm.Items.Add(Item(Localizer.T("复制"), () => CopyCharSelectionToClipboard(), "Ctrl+C"));
        else
            cm.Items.Add(Item(Localizer.T("全选"), () => SelectAllPageText(), "Ctrl+A",
                GetCurrentTextModel() != null));
        cm.Items.Add(new Separator());
        cm.Items.Add(Item(Localizer.T("识别并复制文字 (OCR)"), () => TryOcrSnip(false), "Ctrl+Shift+C",
            HasPdfDocument));
        cm.IsOpen = true;
        _menuOpenedByClick = cm;
    }
}
