/*
 * Loads and saves the redaction rule library as JSON beside the other app settings, together with
 * named presets and a recent-document memory of checked rule ids. Load starts from the default
 * catalog and overlays the file: built-in rules take only their enabled and high-risk flags, while
 * custom rules, presets and document entries are read in full. A bad entry is skipped and counted.
 * A file that cannot be read at all is renamed aside and the defaults are used. Save writes back
 * the same shape, and RecordDocument and GetDocumentIds compare documents by full path, ignoring
 * case. BatchSanitizeDialog gathers three cleanup options and exposes them after Continue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TelraNia;
using TelraNia.Widgets;
using Rendering;
using Licensing;

namespace App.Redaction
{
    /// 全局规则库
    /// 存在 AppSettings.DirectoryPath 下，和其余设置一处管理。
    internal static class RuleStore
    {
        public const string FileName = "redact_rules.json";
        /// 格式版本；以后改格式就加这个数并写迁移
        public const int Version = 1;
        /// 历史最多留几份文档记忆，超出丢最久没碰的
        private const int MaxDocs = 60;
        /// <summary>
        /// The path is rebuilt on every access from the current settings directory.
        /// </summary>
        public static string FilePath { get { return Path.Combine(AppSettings.DirectoryPath, FileName); } }
        public sealed class Preset { public string Name = ""; public readonly List<string> Ids = new List<string>(); }
        /// 某份文档上次用的勾选
        public sealed class DocumentRecord { public string Path = ""; public readonly List<string> Ids = new List<string>(); public string At = ""; }
        public sealed class RuleLibrary
        {
            /// <summary>
            /// A new library starts from the default catalog with no presets and no document
            /// entries.
            /// </summary>
            public RuleCatalog Rules = RuleCatalog.CreateDefault();
            public readonly List<Preset> Presets = new List<Preset>();
            public readonly List<DocumentRecord> Docs = new List<DocumentRecord>();
        }
        /// 读规则库；读不了就从出厂起步，原文件留一份改名的档。
        public static RuleLibrary Load(out string aa)
        {
            aa = null;
            RuleLibrary ab = new RuleLibrary();
            string ac = FilePath;
            // A missing file is normal: defaults are returned with no message.
            if (!File.Exists(ac)) { return ab; }
            int ad = 0;
            try
            {
                // Reading or parsing errors here, or a root that is not an object, go to the outer
                // catch and archive the file.
                Dictionary<string, object> ae = JsonCodec.AsObject(JsonCodec.Parse(File.ReadAllText(ac, Encoding.UTF8)), "规则库的根");
                // A file without "version" is read as the current version.
                int af = JsonCodec.AsInt(JsonCodec.GetValue(ae, "version"), "version", Version);
                // A newer file is neither read nor renamed, so it stays untouched for the version
                // that wrote it.
                if (af > Version)
                {
                    aa = Localizer.Tf("规则库是更高版本写的（version {0}），本版读不了，已按出厂规则使用。", af);
                    return ab;
                }
                ab.Rules = RuleCatalog.CreateDefault();
                // "backup" defaults to true when absent.
                ab.Rules.Backup = JsonCodec.AsBool(JsonCodec.GetValue(ae, "backup"), "backup", true);
                object ag = JsonCodec.GetValue(ae, "rules");
                if (ag != null)
                {
                    foreach (object ah in JsonCodec.AsArray(ag, "rules"))
                    {
                        try
                        {
                            Dictionary<string, object> ai = JsonCodec.AsObject(ah, "");
                            string aj = JsonCodec.AsText(JsonCodec.GetValue(ai, "id"), "规则 id", "").Trim();
                            // Entries with a blank id are skipped without being counted as errors.
                            if (aj.Length == 0) { continue; }
                            SensitiveRule ak = ab.Rules.FindRule(aj);
                            // For built-in rules only the flags come from the file; any stored
                            // name or pattern is ignored.
                            if (ak != null && ak.Builtin)
                            {
                                ak.Enabled = JsonCodec.AsBool(JsonCodec.GetValue(ai, "enabled"), "enabled", ak.Enabled);
                                ak.HighRisk = JsonCodec.AsBool(JsonCodec.GetValue(ai, "highRisk"), "highRisk", ak.HighRisk);
                                continue;
                            }
                            SensitiveRule al = new SensitiveRule
                            {
                                Id = aj,
                                Name = JsonCodec.AsText(JsonCodec.GetValue(ai, "name"), "规则名", aj),
                                Pattern = JsonCodec.AsText(JsonCodec.GetValue(ai, "pattern"), "规则正则", ""),
                                Enabled = JsonCodec.AsBool(JsonCodec.GetValue(ai, "enabled"), "enabled", true),
                                HighRisk = JsonCodec.AsBool(JsonCodec.GetValue(ai, "highRisk"), "highRisk", false),
                            };
                            // A custom rule is added only if its id is still free, so among
                            // duplicate ids the first one wins.
                            if (ab.Rules.FindRule(aj) == null) { ab.Rules.Rules.Add(al); }
                        }
                        catch (JsonCodec.FormatErr) { ad++; }
                    }
                }
                object am = JsonCodec.GetValue(ae, "presets");
                if (am != null)
                {
                    foreach (object an in JsonCodec.AsArray(am, "presets"))
                    {
                        try
                        {
                            Dictionary<string, object> ao = JsonCodec.AsObject(an, "");
                            Preset ap = new Preset { Name = JsonCodec.AsText(JsonCodec.GetValue(ao, "name"), "预设名", "").Trim() };
                            object aq = JsonCodec.GetValue(ao, "ids");
                            if (aq != null)
                            {
                                foreach (object ar in JsonCodec.AsArray(aq, "预设的 ids"))
                                {
                                    // Non-string ids are dropped, and duplicates are dropped
                                    // within one preset.
                                    string @as = ar as string;
                                    if (!string.IsNullOrEmpty(@as) && !ap.Ids.Contains(@as)) { ap.Ids.Add(@as); }
                                }
                            }
                            // Presets whose trimmed name is empty are discarded.
                            if (ap.Name.Length > 0) { ab.Presets.Add(ap); }
                        }
                        catch (JsonCodec.FormatErr) { ad++; }
                    }
                }
                object at = JsonCodec.GetValue(ae, "docs");
                if (at != null)
                {
                    foreach (object au in JsonCodec.AsArray(at, "docs"))
                    {
                        try
                        {
                            Dictionary<string, object> av = JsonCodec.AsObject(au, "");
                            DocumentRecord aw = new DocumentRecord
                            {
                                Path = JsonCodec.AsText(JsonCodec.GetValue(av, "path"), "文档路径", "").Trim(),
                                At = JsonCodec.AsText(JsonCodec.GetValue(av, "at"), "记忆时间", "").Trim(),
                            };
                            object ax = JsonCodec.GetValue(av, "ids");
                            if (ax != null)
                            {
                                foreach (object ay in JsonCodec.AsArray(ax, "记忆的 ids"))
                                {
                                    string az = ay as string;
                                    if (!string.IsNullOrEmpty(az) && !aw.Ids.Contains(az)) { aw.Ids.Add(az); }
                                }
                            }
                            // Document entries without a path are discarded.
                            if (aw.Path.Length > 0) { ab.Docs.Add(aw); }
                        }
                        catch (JsonCodec.FormatErr) { ad++; }
                    }
                }
                // Skipped entries give a warning, but the rest of the library is still used.
                if (ad > 0) { aa = Localizer.Tf("规则库里有 {0} 条读不出来的条目已跳过，其余照常载入。", ad); }
            }
            catch (Exception e)
            {
                string ba = ArchiveBad(ac);
                // Everything parsed before the failure is thrown away and the defaults are used.
                ab = new RuleLibrary();
                aa = Localizer.Tf("规则库读不了（{0}），已按出厂规则使用。", e.Message)
                    + (ba != null ? ("\n" + Localizer.Tf("原文件已改名留档：{0}", Path.GetFileName(ba))) : "");
            }
            return ab;
        }
        private static string ArchiveBad(string aa)
        {
            try
            {
                // The UTC stamp runs to milliseconds; if the name exists, "-1", "-2" and so on are
                // appended until it is free.
                string ab = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                string ac = aa + ".bad-" + ab;
                int ad = 1;
                while (File.Exists(ac)) { ac = aa + ".bad-" + ab + "-" + (ad++).ToString(CultureInfo.InvariantCulture); }
                // If the rename fails, null is returned and the load message leaves out the
                // archive note.
                File.Move(aa, ac);
                return ac;
            }
            catch { return null; }
        }
        public static void Save(RuleLibrary aa)
        {
            // A null library saves the defaults.
            if (aa == null) { aa = new RuleLibrary(); }
            Dictionary<string, object> ac = new Dictionary<string, object>
            {
                { "version", Version },
                { "backup", aa.Rules.Backup },
            };
            List<object> ad = new List<object>();
            foreach (SensitiveRule bc in aa.Rules.Rules)
            {
                if (bc == null) { continue; }
                Dictionary<string, object> bd = new Dictionary<string, object> { { "id", bc.Id }, { "enabled", bc.Enabled }, { "highRisk", bc.HighRisk } };
                // Built-in rules are saved as id and flags only, matching what Load reads back for
                // them.
                if (!bc.Builtin) { bd["name"] = bc.Name ?? ""; bd["pattern"] = bc.Pattern ?? ""; }
                ad.Add(bd);
            }
            ac["rules"] = ad;
            List<object> ae = new List<object>();
            foreach (Preset be in aa.Presets)
            {
                List<object> bf = new List<object>();
                // Ids are copied into plain object lists for the serializer.
                foreach (string bg in be.Ids) { bf.Add(bg); }
                ae.Add(new Dictionary<string, object> { { "name", be.Name }, { "ids", bf } });
            }
            ac["presets"] = ae;
            List<object> af = new List<object>();
            foreach (DocumentRecord bh in aa.Docs)
            {
                List<object> bi = new List<object>();
                foreach (string bj in bh.Ids) { bi.Add(bj); }
                af.Add(new Dictionary<string, object> { { "path", bh.Path }, { "ids", bi }, { "at", bh.At ?? "" } });
            }
            ac["docs"] = af;
            string ab = JsonCodec.SerializeFormatted(ac, true);
            // The JSON text is built first and then written by the callback to the path it is
            // given, as UTF-8 without a byte-order mark.
            AtomicFile.WriteAtomic(FilePath, delegate (string bc) { File.WriteAllText(bc, ab, new UTF8Encoding(false)); });
        }
        /// 记下某份文档这次用的勾选，放到最前面。
        /// aa 或路径为空就不记；ac == null 留一条没有勾选的记录。
        public static void RecordDocument(RuleLibrary aa, string ab, IEnumerable<string> ac)
        {
            // A null library or an empty path changes nothing.
            if (aa == null || string.IsNullOrEmpty(ab)) { return; }
            string ad = FullPath(ab);
            // Matching uses full paths ignoring case, so "a.pdf" and the same file given as an
            // absolute path count as one document.
            DocumentRecord ae = aa.Docs.Find(delegate (DocumentRecord ai) { return string.Equals(FullPath(ai.Path), ad, StringComparison.OrdinalIgnoreCase); });
            if (ae != null) { aa.Docs.Remove(ae); }
            // The path is stored exactly as given, and At is local time in sortable "s" format.
            DocumentRecord af = new DocumentRecord { Path = ab, At = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) };
            if (ac != null)
            {
                foreach (string ag in ac)
                {
                    // Empty ids and repeats are dropped, keeping first-seen order.
                    if (!string.IsNullOrEmpty(ag) && !af.Ids.Contains(ag)) { af.Ids.Add(ag); }
                }
            }
            aa.Docs.Insert(0, af);
            // The newest entry is at index 0, so trimming to 60 removes the least recently
            // recorded documents.
            while (aa.Docs.Count > MaxDocs) { aa.Docs.RemoveAt(aa.Docs.Count - 1); }
        }
        /// 取某份文档上次用的勾选 id；没有返回空列表。
        public static List<string> GetDocumentIds(RuleLibrary aa, string ab)
        {
            if (aa == null || string.IsNullOrEmpty(ab)) { return new List<string>(); }
            string ac = FullPath(ab);
            foreach (DocumentRecord ad in aa.Docs)
            {
                // A copy is returned, so the caller can change it without touching the stored
                // entry.
                if (string.Equals(FullPath(ad.Path), ac, StringComparison.OrdinalIgnoreCase)) { return new List<string>(ad.Ids); }
            }
            return new List<string>();
        }
        private static string FullPath(string aa)
        {
            // Paths that GetFullPath rejects are compared in their raw form.
            try { return Path.GetFullPath(aa ?? ""); } catch { return aa ?? ""; }
        }
    }

    /// 批量拭除的选项
    internal sealed class BatchSanitizeDialog : System.Windows.Window
    {
        /// <summary>
        /// The three properties keep the constructor values until Continue copies the checkbox
        /// states.
        /// </summary>
        public bool StripMetadata { get; private set; }
        public bool DropAttachments { get; private set; }
        public bool ClearOutline { get; private set; }
        private readonly System.Windows.Controls.CheckBox _stripMetadata = new System.Windows.Controls.CheckBox();
        private readonly System.Windows.Controls.CheckBox _dropAttachments = new System.Windows.Controls.CheckBox();
        private readonly System.Windows.Controls.CheckBox _clearOutline = new System.Windows.Controls.CheckBox();
        public BatchSanitizeDialog(bool aa, bool ab, bool ac)
        {
            StripMetadata = aa; DropAttachments = ab; ClearOutline = ac;
            Title = Localizer.T("批量拭除");
            Background = new System.Windows.Media.SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            Width = 560;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            System.Windows.Controls.StackPanel ah = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16, 14, 16, 12) };
            ah.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localizer.T("擦除只处理页面内容；页面外的元数据、附件与书签可以随本次一并清理："),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
            });
            _stripMetadata.Content = Localizer.T("同时清除文档元数据（标题/作者/主题/关键词/XMP）");
            _stripMetadata.IsChecked = aa;
            _stripMetadata.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            ah.Children.Add(_stripMetadata);
            _dropAttachments.Content = Localizer.T("同时删除全部附件（内容逐个扫描并计入审计）");
            _dropAttachments.IsChecked = ab;
            _dropAttachments.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            ah.Children.Add(_dropAttachments);
            _clearOutline.Content = Localizer.T("同时清空书签（书签导航会一并丢失）");
            _clearOutline.IsChecked = ac;
            _clearOutline.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            ah.Children.Add(_clearOutline);
            System.Windows.Controls.StackPanel ad = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.Button ae = ButtonFactory.CreateButton(Localizer.T("继续"), true, false);
            ae.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            ae.Click += OnContinue;
            ad.Children.Add(ae);
            System.Windows.Controls.Button af = ButtonFactory.CreateButton(Localizer.T("取消"), false, true);
            // Cancel only closes the window, so DialogResult is not true and the properties keep
            // their starting values.
            af.Click += delegate { Close(); };
            ad.Children.Add(af);
            ah.Children.Add(ad);
            Content = ah;
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }
        private void OnContinue(object aa, System.Windows.RoutedEventArgs ab)
        {
            // IsChecked is a nullable bool, so only an explicit true counts as checked.
            StripMetadata = _stripMetadata.IsChecked == true;
            DropAttachments = _dropAttachments.IsChecked == true;
            ClearOutline = _clearOutline.IsChecked == true;
            // Setting DialogResult closes a window shown with ShowDialog and reports true to the
            // caller.
            DialogResult = true;
        }
    }
}
