/*
 * Edits a list of point-count groups in a modal window. The constructor copies the given groups
 * into working rows, and the add, modify and delete buttons change only those rows and redraw the
 * list box. Nothing is reported back until OK, when Confirm turns the rows into Groups, the
 * selected name, the sync choice and a rename list. Renames cover only rows that existed at
 * opening and changed name or code. Each row keeps its opening name and code for that purpose, and
 * the mark counts beside the rows are looked up under the opening name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Redaction;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// 点数标记的组表管理：增加、改名（含编码）、删除组。Show 在确定后返回结果，取消返回 null。
    /// 已有组的改名可选同步到用这个组名的点数标记上。
    /// </summary>
    public sealed class GroupManagerDialog : Window
    {
        /// <summary>
        /// Working copy of one group: Name and Code change on edit, while the Orig fields keep the
        /// values from when the window opened.
        /// </summary>
        private sealed class Row
        {
            public string OrigName;   // null for a group added in this dialog
            public string OrigCode;
            public string Name;
            public string Code;
        }

        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Mark counts keyed by group name; when none are given, an empty case-insensitive map
        /// stands in.
        /// </summary>
        private readonly Dictionary<string, int> _marks;
        private readonly ListBox _list = new ListBox { Height = 220, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _name = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _code = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBlock _hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextMid, Margin = new Thickness(0, 0, 0, 6) };
        private readonly CheckBox _sync = new CheckBox { IsChecked = true, Margin = new Thickness(0, 4, 0, 10) };

        /// <summary>确定后的组表（按列表顺序）。</summary>
        public List<GroupEntry> Groups { get; private set; } = new List<GroupEntry>();
        /// <summary>确定时选中的组名（没有组时为空串）。</summary>
        public string SelectedName { get; private set; } = "";
        /// <summary>是否把改名同步到已有的点数标记。</summary>
        public bool SyncMarks { get; private set; }
        /// <summary>原有组的改名（组名或编码变了的）。</summary>
        public List<GroupRename> Renames { get; private set; } = new List<GroupRename>();

        private GroupManagerDialog(List<GroupEntry> groups, string selectedName, Dictionary<string, int> marks)
        {
            _marks = marks ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Null entries are dropped and a null code is stored as an empty string, so Confirm's
            // code comparison treats null and empty alike.
            foreach (var g in groups ?? new List<GroupEntry>())
            {
                if (g == null) continue;
                _rows.Add(new Row { OrigName = g.Name, OrigCode = g.Code ?? "", Name = g.Name, Code = g.Code ?? "" });
            }

            Title = Localizer.T("管理点数组");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = ThemeBrushes.BrushSurfaceAlt;
            FontSize = 13;

            var root = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };
            root.Children.Add(_list);
            root.Children.Add(new TextBlock { Text = Localizer.T("组名") });
            root.Children.Add(_name);
            root.Children.Add(new TextBlock { Text = Localizer.T("编码") });
            root.Children.Add(_code);
            root.Children.Add(_hint);

            var edit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            edit.Children.Add(MakeButton(Localizer.T("新增"), (s, e) => AddRow()));
            edit.Children.Add(MakeButton(Localizer.T("修改"), (s, e) => UpdateRow()));
            edit.Children.Add(MakeButton(Localizer.T("删除"), (s, e) => DeleteRow()));
            root.Children.Add(edit);

            _sync.Content = Localizer.T("改名同步到已有的点数标记");
            root.Children.Add(_sync);

            root.Children.Add(DialogFactory.CreateOkCancelBar(out Button ok, out _));
            ok.Click += (s, e) => Confirm();
            Content = root;

            _list.SelectionChanged += (s, e) => ShowSelected();
            // The row named selectedName is preselected; when none matches, Refill falls back to
            // the first row.
            Refill(FindRow(selectedName));
            Localizer.Attach(this);
            UiDialogChrome.Attach(this, null);
        }

        /// <summary>打开组表管理窗口；取消时返回 null。</summary>
        public static GroupManagerDialog Show(Window owner, List<GroupEntry> groups, string selectedName, Dictionary<string, int> marks)
        {
            var dlg = new GroupManagerDialog(groups, selectedName, marks);
            // The owner is set only when it is visible; otherwise the window opens without one.
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            // Returns the dialog itself so the caller can read its result properties; returns null
            // on cancel or close.
            return dlg.ShowDialog() == true ? dlg : null;
        }

        private static Button MakeButton(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, MinWidth = 64, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            if (click != null) b.Click += click;
            return b;
        }

        private Row FindRow(string name)
        {
            // The lookup uses the trimmed name and ignores case, which is the same test CheckName
            // applies for duplicates.
            string n = GroupEntry.TrimName(name);
            return _rows.FirstOrDefault(r => string.Equals(r.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        private string Describe(Row r)
        {
            // Example: name A with code 01 shows as "A (01)", and with an empty code just as "A";
            // the mark-count text is appended only when the count is above zero.
            string text = string.IsNullOrEmpty(r.Code) ? r.Name : r.Name + " (" + r.Code + ")";
            // Mark counts are keyed by the name the marks carry now, which is the original name.
            if (r.OrigName != null && _marks.TryGetValue(GroupEntry.TrimName(r.OrigName), out int n) && n > 0)
                text += "  " + Localizer.Tf("· {0} 枚标记", n);
            return text;
        }

        private void Refill(Row select)
        {
            _list.Items.Clear();
            foreach (var r in _rows)
            {
                var item = new ListBoxItem { Content = Describe(r), Tag = r };
                Localizer.SetNoTranslate(item, true);
                _list.Items.Add(item);
            }
            // A select row that isn't in the list gives IndexOf −1, which clears the selection;
            // with no select row the first row is chosen, or none when the list is empty.
            int at = select != null ? _rows.IndexOf(select) : (_rows.Count > 0 ? 0 : -1);
            _list.SelectedIndex = at;
            ShowSelected();
        }

        private Row Selected => (_list.SelectedItem as ListBoxItem)?.Tag as Row;

        private void ShowSelected()
        {
            var r = Selected;
            _name.Text = r?.Name ?? "";
            _code.Text = r?.Code ?? "";
            // Any validation message is cleared whenever the selection changes.
            _hint.Text = "";
        }

        // The name must not be blank and must not repeat another group's name (case-insensitive).
        private bool CheckName(string name, Row self)
        {
            // self is left out of the duplicate test, so a row may keep its own name. Example:
            // renaming "a" to "A" finds the row itself and passes.
            if (name.Length == 0) { _hint.Text = Localizer.T("组名不能为空。"); return false; }
            var other = FindRow(name);
            if (other != null && other != self) { _hint.Text = Localizer.Tf("已有名为「{0}」的组。", other.Name); return false; }
            return true;
        }

        private void AddRow()
        {
            string name = GroupEntry.TrimName(_name.Text);
            // New rows have no original name, so they never produce a rename entry.
            if (!CheckName(name, null)) return;
            var r = new Row { Name = name, Code = GroupEntry.TrimCode(_code.Text) };
            _rows.Add(r);
            Refill(r);
        }

        private void UpdateRow()
        {
            var r = Selected;
            if (r == null) return;
            string name = GroupEntry.TrimName(_name.Text);
            if (!CheckName(name, r)) return;
            r.Name = name;
            r.Code = GroupEntry.TrimCode(_code.Text);
            // The row is edited in place; its Orig fields still hold the opening values for
            // Confirm.
            Refill(r);
        }

        private void DeleteRow()
        {
            var r = Selected;
            if (r == null) return;
            int at = _rows.IndexOf(r);
            _rows.Remove(r);
            // Selects the row that moved into the deleted slot, or the new last row. Example:
            // deleting index 2 of 3 rows leaves 2, and Min(2, 1) selects index 1.
            Refill(_rows.Count == 0 ? null : _rows[Math.Min(at, _rows.Count - 1)]);
        }

        private void Confirm()
        {
            // Rows for which CreateEntry gives null are left out of Groups.
            Groups = _rows.Select(r => GroupEntry.CreateEntry(r.Name, r.Code)).Where(g => g != null).ToList();
            // Falls back to the first group when nothing is selected, or to an empty string when
            // there are no groups.
            SelectedName = Selected?.Name ?? (Groups.Count > 0 ? Groups[0].Name : "");
            SyncMarks = _sync.IsChecked == true;
            // Deleted original groups produce no rename entry, and the comparison here is ordinal,
            // so a change of case alone counts as a rename.
            Renames = _rows
                .Where(r => r.OrigName != null && (r.Name != r.OrigName || r.Code != r.OrigCode))
                .Select(r => new GroupRename { OldName = GroupEntry.TrimName(r.OrigName), NewName = r.Name, NewCode = r.Code })
                .ToList();
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
