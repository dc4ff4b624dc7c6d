/*
 * Lets the user edit a redaction rule library in place: which rules are enabled, custom regex
 * rules, and named presets that store sets of rule ids. Each list row is a RuleRow wrapping one
 * SensitiveRule, and its checkbox writes straight into that rule's Enabled flag. Add and delete
 * change both the library's rule list and _rows, then rebind the list. Nothing is written to
 * storage until Commit, which records the enabled ids for the document path, reorders the rules,
 * saves through RuleStore.Save and sets DialogResult. Changes already made to the passed library
 * object stay in memory even if Commit is never reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TelraNia;
using TelraNia.Widgets;

namespace App.Redaction
{
    /// <summary>「脱敏规则」窗口：勾选这次要扫哪些条目；自定义规则写正则；
    /// 预设 = 一套勾选组合的存取。规则只决定「找什么」，是否执行仍要在复核清单里逐条确认。
    /// </summary>
    internal sealed class RedactionRulesWindow : Window
    {
        /// <summary>
        /// The caller's library, mutated directly by every action here; a null argument is replaced
        /// by a newly constructed library.
        /// </summary>
        private readonly RuleStore.RuleLibrary _lib;
        /// <summary>
        /// An empty string means there is no document, so Commit skips RuleStore.RecordDocument.
        /// </summary>
        private readonly string _docPath;
        private const double RowHeight = 28d;

        /// <summary>
        /// One row per non-null library rule, in library order; it is the ListView's ItemsSource.
        /// List&lt;T&gt; raises no change events, so every add or delete re-assigns ItemsSource.
        /// </summary>
        private readonly List<RuleRow> _rows = new List<RuleRow>();
        private readonly ListView _list = new ListView();
        /// <summary>
        /// Items are plain preset-name strings; ApplyPreset maps the selected name back to a
        /// Preset.
        /// </summary>
        private readonly ComboBox _presets = new ComboBox();
        private readonly TextBox _presetName = new TextBox();
        /// <summary>
        /// Starts from Rules.Backup, and its value is written back only in Commit.
        /// </summary>
        private readonly CheckBox _backup = new CheckBox();
        private readonly TextBox _customName = new TextBox();
        private readonly TextBox _customPattern = new TextBox();

        public RedactionRulesWindow(RuleStore.RuleLibrary lib, string docPath)
        {
            _lib = lib ?? new RuleStore.RuleLibrary();
            _docPath = docPath ?? "";
            Title = Localizer.T("脱敏规则");
            Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            Width = 720; Height = 520; MinWidth = 620; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 8) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 自定义规则区
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 预设区
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 底部操作
            var btnHelp = HelpButtonFactory.CreateHelpButton(this, Localizer.T("操作提示"),
                "勾选这次要扫描的规则。内置规则只能开关；自定义规则可以写正则（200ms 超时）。"
                + "规则只决定「找什么」，是否执行仍要在复核清单里逐条确认。");

            // ===== 规则列表 =====
            var view = new GridView();
            // The enable column's cell is a CheckBox bound TwoWay to RuleRow.IsChecked, so a click
            // sets Rule.Enabled at once rather than on save.
            var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetBinding(CheckBox.IsCheckedProperty,
                new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            var colOn = new GridViewColumn
            {
                Header = Localizer.T("启用"), Width = 60,
                CellTemplate = new DataTemplate { VisualTree = checkFactory }
            };
            var colName = new GridViewColumn { Header = Localizer.T("规则"), Width = 130, DisplayMemberBinding = new Binding("NameText") };
            var colKind = new GridViewColumn { Header = Localizer.T("类别"), Width = 64, DisplayMemberBinding = new Binding("KindText") };
            var colPattern = new GridViewColumn { Header = Localizer.T("正则"), Width = 400, DisplayMemberBinding = new Binding("DetailText") };
            view.Columns.Add(colOn); view.Columns.Add(colName); view.Columns.Add(colKind); view.Columns.Add(colPattern);
            _list.View = view;
            _list.SizeChanged += (_, __) =>
            {
                double aw = _list.ActualWidth; if (aw <= 0) return;
                // The regex column takes the width left after the other three columns and 20 more,
                // with a floor of 200. For example, 720 gives 720-60-130-64-20 = 446, while 400
                // gives 126, which is raised to 200.
                colPattern.Width = Math.Max(200, aw - colOn.Width - colName.Width - colKind.Width - 20);
            };
            Grid.SetRow(_list, 0); grid.Children.Add(_list);

            // ===== 自定义规则 =====
            var custom = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            custom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            custom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            custom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            custom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Place(custom, new TextBlock { Text = Localizer.T("自定义规则："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, 0);
            _customName.Height = RowHeight; _customName.VerticalContentAlignment = VerticalAlignment.Center;
            _customName.Margin = new Thickness(0, 0, 6, 0); _customName.ToolTip = Localizer.T("规则名（例如：工号）");
            Place(custom, _customName, 1);
            _customPattern.Height = RowHeight; _customPattern.VerticalContentAlignment = VerticalAlignment.Center;
            _customPattern.Margin = new Thickness(0, 0, 6, 0); _customPattern.ToolTip = Localizer.T("正则（例如：EMP\\d{6}）");
            Place(custom, _customPattern, 2);
            var btnAdd = ButtonFactory.CreateInlineButton(Localizer.T("添加")); btnAdd.Margin = new Thickness(0, 0, 6, 0);
            btnAdd.Click += (_, __) => AddCustom();
            Place(custom, btnAdd, 3);
            var btnDel = ButtonFactory.CreateInlineButton(Localizer.T("删除选中的自定义规则"));
            btnDel.Click += (_, __) => DeleteSelected();
            Place(custom, btnDel, 4);
            Grid.SetRow(custom, 1); grid.Children.Add(custom);

            // ===== 预设 =====
            var pre = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            pre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pre.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            pre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pre.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            pre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Place(pre, new TextBlock { Text = Localizer.T("预设："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, 0);
            _presets.Height = RowHeight; _presets.VerticalContentAlignment = VerticalAlignment.Center;
            _presets.Margin = new Thickness(0, 0, 6, 0);
            Place(pre, _presets, 1);
            var btnApply = ButtonFactory.CreateInlineButton(Localizer.T("套用预设")); btnApply.Margin = new Thickness(0, 0, 12, 0);
            btnApply.Click += (_, __) => ApplyPreset();
            Place(pre, btnApply, 2);
            _presetName.Height = RowHeight; _presetName.VerticalContentAlignment = VerticalAlignment.Center;
            _presetName.Margin = new Thickness(0, 0, 6, 0);
            Place(pre, _presetName, 3);
            var btnSave = ButtonFactory.CreateInlineButton(Localizer.T("保存为预设"));
            btnSave.Click += (_, __) => SavePreset();
            Place(pre, btnSave, 4);
            Grid.SetRow(pre, 2); grid.Children.Add(pre);

            // ===== 底部 =====
            var bottom = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _backup.Content = Localizer.T("执行前备份（保留最近 1 份）");
            // The library's current backup flag sets the checkbox's starting state.
            _backup.IsChecked = _lib.Rules.Backup;
            _backup.VerticalAlignment = VerticalAlignment.Center;
            Place(bottom, _backup, 0);
            var btnOk = ButtonFactory.CreateButton(Localizer.T("保存规则"), true, false);
            btnOk.Margin = new Thickness(0, 0, 8, 0);
            btnOk.Click += (_, __) => Commit();
            Place(bottom, btnOk, 2);
            var btnCancel = ButtonFactory.CreateButton(Localizer.T("取消"), false, true);
            Place(bottom, btnCancel, 3);
            Grid.SetRow(bottom, 3); grid.Children.Add(bottom);

            // Rows are loaded before the preset names; the combo is filled only here and in
            // SavePreset.
            LoadRules();
            foreach (var p in _lib.Presets) _presets.Items.Add(p.Name);
            if (_presets.Items.Count > 0) _presets.SelectedIndex = 0;

            Content = grid;
            TelraNia.Ui.UiDialogChrome.Attach(this, btnHelp);
        }

        /// <summary>
        /// Sets only the column; the caller sets the row on the strip grid that holds the element.
        /// </summary>
        private static void Place(Grid g, UIElement el, int col)
        {
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        // ---------------- 列表 ----------------

        private void LoadRules()
        {
            _rows.Clear();
            foreach (var rr in _lib.Rules.Rules)
            {
                // Null entries get no row, and Commit's rebuild does not keep them.
                if (rr == null) continue;
                _rows.Add(new RuleRow { Rule = rr });
            }
            // Clearing the source first forces the ListView to rebuild from the list. Assigning
            // the same reference again would not refresh it.
            _list.ItemsSource = null;
            _list.ItemsSource = _rows;
        }

        private void AddCustom()
        {
            var nm = _customName.Text.Trim();
            var pa = _customPattern.Text.Trim();
            // Both fields are trimmed first, so input that is only whitespace counts as empty.
            if (nm.Length == 0 || pa.Length == 0)
            {
                UiMessageBox.Show(this, Localizer.T("自定义规则要同时填名字与正则。"), Localizer.T("脱敏规则"),
                    MessageBoxButton.OK, MessageBoxImage.Information); return;
            }
            // The pattern is compiled only to check its syntax, and the compiled object is
            // discarded. Any exception from parsing is shown with its message, and no rule is
            // added.
            try { new Regex(pa); }
            catch (Exception e)
            {
                UiMessageBox.Show(this, Localizer.T("正则写错了：") + e.Message, Localizer.T("脱敏规则"),
                    MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            // The id is "custom_" followed by the current local tick count in hexadecimal.
            var id = "custom_" + DateTime.Now.Ticks.ToString("x");
            // A new custom rule starts enabled and not high risk, and stores the trimmed pattern
            // text.
            var rule = new SensitiveRule { Id = id, Name = nm, Pattern = pa, Enabled = true, HighRisk = false, Builtin = false };
            // It is added to both the library and the rows, because Commit builds its results from
            // the rows.
            _lib.Rules.Rules.Add(rule);
            _rows.Add(new RuleRow { Rule = rule });
            _list.ItemsSource = null; _list.ItemsSource = _rows;
            _customName.Clear(); _customPattern.Clear();
        }

        private void DeleteSelected()
        {
            var sel = _list.SelectedItem as RuleRow;
            // Built-in rules cannot be removed, so selecting one gives the same hint as selecting
            // nothing.
            if (sel == null || sel.Rule == null || sel.Rule.Builtin)
            {
                UiMessageBox.Show(this, Localizer.T("先选中一条自定义规则（内置规则不能删除，只能关掉）。"), Localizer.T("脱敏规则"),
                    MessageBoxButton.OK, MessageBoxImage.Information); return;
            }
            // The rule is removed from the library by reference and the row from the list, so both
            // collections stay in step.
            _lib.Rules.Rules.Remove(sel.Rule);
            _rows.Remove(sel);
            _list.ItemsSource = null; _list.ItemsSource = _rows;
        }

        private void ApplyPreset()
        {
            var name = _presets.SelectedItem as string;
            if (name == null) return;
            // Names are compared exactly, and the first matching preset is used.
            var p = _lib.Presets.Find(x => x.Name == name);
            if (p == null) return;
            // Every row is set, so rules not in the preset are switched off. Each setter raises
            // IsChecked, which updates the checkboxes without rebinding.
            foreach (var r in _rows) r.IsChecked = p.Ids.Contains(r.Rule.Id);
        }

        private void SavePreset()
        {
            var name = _presetName.Text.Trim();
            if (name.Length == 0)
            {
                UiMessageBox.Show(this, Localizer.T("给预设起个名字。"), Localizer.T("脱敏规则"),
                    MessageBoxButton.OK, MessageBoxImage.Information); return;
            }
            var ids = new List<string>();
            // The checked state is read through IsChecked, which reflects Rule.Enabled.
            foreach (var r in _rows) if (r.IsChecked) ids.Add(r.Rule.Id);
            var old = _lib.Presets.Find(x => x.Name == name);
            // Saving under an existing name replaces that preset. The replacement is appended, so
            // it moves to the end of the list.
            if (old != null) _lib.Presets.Remove(old);
            var p = new RuleStore.Preset { Name = name }; p.Ids.AddRange(ids);
            _lib.Presets.Add(p);
            // The combo is refilled from the library so it matches the new preset order, then the
            // saved name is selected.
            _presets.Items.Clear(); foreach (var q in _lib.Presets) _presets.Items.Add(q.Name);
            _presets.SelectedItem = name;
            _presetName.Clear();
        }

        private void Commit()
        {
            // Only an explicit true counts, so an indeterminate checkbox is treated as off.
            _lib.Rules.Backup = _backup.IsChecked == true;
            var ids = new List<string>();
            // The ids are gathered in row order, before the rules are reordered below.
            foreach (var r in _rows) if (r.Rule.Enabled) ids.Add(r.Rule.Id);
            // The document's enabled ids are recorded before saving, so this still happens if Save
            // throws.
            if (_docPath.Length > 0) RuleStore.RecordDocument(_lib, _docPath, ids);
            // 保持顺序：内置规则在前，自定义规则在后
            var order = SensitiveRule.CreateBuiltinRules();
            var rebuilt = new List<SensitiveRule>();
            // Built-in rules come first, in CreateBuiltinRules order, taking the library's own
            // rule object for each id that has one; built-in ids with no match are skipped.
            foreach (var o in order) { var hit = _lib.Rules.FindRule(o.Id); if (hit != null) rebuilt.Add(hit); }
            // Custom rules follow in row order. A row flagged Builtin whose id is not among
            // CreateBuiltinRules is not carried into the rebuilt list.
            foreach (var r in _rows) if (r.Rule != null && !r.Rule.Builtin && !rebuilt.Contains(r.Rule)) rebuilt.Add(r.Rule);
            // The library's list is replaced in place, not swapped for a new list object.
            _lib.Rules.Rules.Clear(); _lib.Rules.Rules.AddRange(rebuilt);
            try { RuleStore.Save(_lib); }
            catch (Exception e)
            {
                // On a save error the window stays open with DialogResult unset. The in-memory
                // library has already been reordered by this point.
                UiMessageBox.Show(this, Localizer.T("规则没存下来：") + e.Message, Localizer.T("脱敏规则"),
                    MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            DialogResult = true;
        }

        /// <summary>
        /// Adapts one SensitiveRule for the list. Only IsChecked raises change notifications; the
        /// text properties are computed on read and refresh only when ItemsSource is re-assigned.
        /// </summary>
        private sealed class RuleRow : INotifyPropertyChanged
        {
            public SensitiveRule Rule;

            public bool IsChecked
            {
                get { return Rule != null && Rule.Enabled; }
                set
                {
                    // A row with no rule reads as unchecked and ignores writes.
                    if (Rule == null) return;
                    Rule.Enabled = value;
                    RaisePropertyChanged("IsChecked");
                }
            }

            /// <summary>
            /// Custom names also go through Localizer.T, with an empty string used when there is no
            /// rule.
            /// </summary>
            public string NameText { get { return Localizer.T(Rule != null ? Rule.Name : ""); } }

            public string KindText
            {
                get { return Rule != null && Rule.Builtin ? Localizer.T("内置") : Localizer.T("自定义"); }
            }

            public string DetailText
            {
                get
                {
                    if (Rule == null) return "";
                    // 自定义规则看原始正则；内置规则看内置模式
                    var s = Rule.Builtin ? SensitiveRule.BuiltinPattern(Rule.Id) : (Rule.Pattern ?? "");
                    // High-risk rules get a localized marker after three spaces.
                    return s + (Rule.HighRisk ? "   " + Localizer.T("（高风险）") : "");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void RaisePropertyChanged(string a)
            {
                // The handler is copied to a local first, so it cannot become null between the
                // check and the call.
                var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(a));
            }
        }
    }
}
