using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TelraNia;
using TelraNia.Widgets;

namespace App.Redaction
{
    /// <summary>
    /// 模板库：列出模板文件夹里的 .annotpl（索引由 MainWindow.LibraryEntries 按文件夹核对），
    /// 把当前设置存成模板，套用、按模板格式化全部对象，改名、删除，导入文件或模板包，导出模板包。
    /// 读写都经 MainWindow 的 Library* 成员，这里只管界面。
    /// </summary>
    internal sealed class LibraryWindow : Window
    {
        private readonly MainWindow _main;
        private readonly ListView _list = new ListView { SelectionMode = SelectionMode.Extended };
        private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly List<Button> _needSelection = new List<Button>();
        private readonly List<Button> _needOne = new List<Button>();

        public LibraryWindow(MainWindow owner)
        {
            _main = owner;
            Owner = owner;
            Title = Localizer.T("模板库");
            Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            Width = 760; Height = 500; MinWidth = 620; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = Localizer.T("名称"), Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            view.Columns.Add(new GridViewColumn { Header = Localizer.T("创建时间"), Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding("Created") });
            view.Columns.Add(new GridViewColumn { Header = Localizer.T("文件"), Width = 180, DisplayMemberBinding = new System.Windows.Data.Binding("File") });
            _list.View = view;
            _list.SelectionChanged += delegate { UpdateButtons(); };
            _list.MouseDoubleClick += delegate { if (Selected().Count > 0) OnApply(); };
            grid.Children.Add(_list);

            var side = new StackPanel { Margin = new Thickness(10, 0, 0, 0), MinWidth = 150 };
            side.Children.Add(SideButton(Localizer.T("存当前设置为模板…"), OnSaveCurrent, null));
            side.Children.Add(SideButton(Localizer.T("套用"), OnApply, _needSelection));
            side.Children.Add(SideButton(Localizer.T("按模板格式化对象…"), OnFormatObjects, _needSelection));
            side.Children.Add(SideButton(Localizer.T("改名…"), OnRename, _needOne));
            side.Children.Add(SideButton(Localizer.T("删除"), OnRemove, _needSelection));
            side.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
            side.Children.Add(SideButton(Localizer.T("导入模板文件…"), OnImportFiles, null));
            side.Children.Add(SideButton(Localizer.T("导入模板包…"), OnImportPack, null));
            side.Children.Add(SideButton(Localizer.T("导出模板包…"), OnExportPack, _needSelection));
            Grid.SetColumn(side, 1);
            grid.Children.Add(side);

            var folder = new TextBlock { Text = Localizer.Tf("模板文件夹：{0}", _main.LibraryDir), TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextSub, Margin = new Thickness(0, 6, 0, 0) };
            Grid.SetRow(folder, 1); Grid.SetColumnSpan(folder, 2);
            grid.Children.Add(folder);
            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var close = ButtonFactory.CreateButton(Localizer.T("关闭"), false, true);
            close.Click += delegate { Close(); };
            DockPanel.SetDock(close, Dock.Right);
            bottom.Children.Add(close);
            bottom.Children.Add(_note);
            Grid.SetRow(bottom, 2); Grid.SetColumnSpan(bottom, 2);
            grid.Children.Add(bottom);

            Content = grid;
            Reload(null);
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }

        private Button SideButton(string text, Action onClick, List<Button> group)
        {
            var button = ButtonFactory.CreateButton(text);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Click += delegate { onClick(); };
            if (group != null) group.Add(button);
            return button;
        }

        /// <summary>Re-reads the index; the entry with the given id, if any, is selected again.</summary>
        private void Reload(string selectId)
        {
            string note;
            List<DocumentRecord> entries = TemplateStorage.SortEntries(_main.LibraryEntries(out note));
            _list.ItemsSource = entries;
            _note.Text = note ?? (entries.Count == 0 ? Localizer.T("模板库还是空的：先把当前设置存成一份模板，或导入模板文件 / 模板包。") : "");
            if (selectId != null)
            {
                DocumentRecord hit = TemplateStorage.FindById(entries, selectId);
                if (hit != null) { _list.SelectedItem = hit; _list.ScrollIntoView(hit); }
            }
            UpdateButtons();
        }

        private List<DocumentRecord> Selected()
        {
            return _list.SelectedItems.OfType<DocumentRecord>().ToList();
        }

        private void UpdateButtons()
        {
            int n = _list.SelectedItems.Count;
            foreach (Button b in _needSelection) b.IsEnabled = n > 0;
            foreach (Button b in _needOne) b.IsEnabled = n == 1;
        }

        private void Info(string text, MessageBoxImage icon = MessageBoxImage.Information)
        {
            UiMessageBox.Show(this, text, Localizer.T("模板库"), MessageBoxButton.OK, icon);
        }

        private void OnSaveCurrent()
        {
            string name = CompactInputDialog.Show(this, Localizer.T("存当前设置为模板"), Localizer.T("模板名称："), Localizer.T("我的模板"), false);
            if (name == null) return;
            try
            {
                string newId;
                string saved = _main.LibraryCreateFromCurrent(name, out newId);
                Reload(newId);
                if (!string.Equals(saved, name.Trim(), StringComparison.Ordinal))
                    _note.Text = Localizer.Tf("已存为「{0}」（同名已存在，自动改了名字）。", saved);
            }
            catch (Exception ex) { Info(Localizer.Tf("模板没有存成：{0}", ex.Message), MessageBoxImage.Error); }
        }

        private void OnApply()
        {
            var entries = Selected();
            if (entries.Count == 0) return;
            if (!_main.LibraryCanApply) { Info(Localizer.T("模板库面板（列表里一键套用）是 Pro 功能。")); return; }
            Info(_main.LibraryApply(entries));
        }

        private void OnFormatObjects()
        {
            var entries = Selected();
            if (entries.Count == 0) return;
            if (!_main.LibraryCanApply) { Info(Localizer.T("模板库面板（列表里一键套用）是 Pro 功能。")); return; }
            if (UiMessageBox.Show(this, _main.LibraryDescribeFormat(entries), Localizer.T("按模板格式化对象"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Info(_main.LibraryFormatObjects(entries));
        }

        private void OnRename()
        {
            var entries = Selected();
            if (entries.Count != 1) return;
            DocumentRecord entry = entries[0];
            string name = CompactInputDialog.Show(this, Localizer.T("模板改名"), Localizer.T("新名称："), entry.Name ?? "", false);
            if (name == null) return;
            if (!_main.LibraryRename(entry, name)) Info(Localizer.T("改名没有写进索引。"), MessageBoxImage.Warning);
            Reload(entry.Id);
        }

        private void OnRemove()
        {
            var entries = Selected();
            if (entries.Count == 0) return;
            string names = string.Join("\n", entries.Select(t => "— " + (t.Name ?? t.File)));
            if (UiMessageBox.Show(this, Localizer.Tf("删除这 {0} 份模板？模板文件会从文件夹里删掉。", entries.Count) + "\n" + names,
                    Localizer.T("删除模板"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            int failed = entries.Count(t => !_main.LibraryRemove(t));
            Reload(null);
            if (failed > 0) Info(Localizer.Tf("有 {0} 份没有删掉（文件被占用或没有权限）。", failed), MessageBoxImage.Warning);
        }

        private void OnImportFiles()
        {
            var dialog = new OpenFileDialog
            {
                Filter = MainWindow.LocFilter("TelraNia 模板|*" + TemplateStorage.EntryExtension),
                Title = Localizer.T("导入模板文件"),
                CheckFileExists = true,
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            int rejected, canceled;
            int added = _main.LibraryImportFiles(dialog.FileNames, out rejected, out canceled);
            Reload(null);
            string text = Localizer.Tf("已导入 {0} 份模板。", added);
            if (rejected > 0) text += "\n" + Localizer.Tf("有 {0} 份读不成模板，没有收。", rejected);
            if (canceled > 0) text += "\n" + Localizer.Tf("有 {0} 份没有读取（文件偏大或读不出来）。", canceled);
            Info(text, rejected > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void OnImportPack()
        {
            var dialog = new OpenFileDialog
            {
                Filter = MainWindow.LocFilter("TelraNia 模板包|*" + TemplateStorage.PackExtension),
                Title = Localizer.T("导入模板包"),
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(this) != true) return;
            int added, notTaken;
            string packName;
            try { packName = _main.LibraryImportPack(dialog.FileName, out added, out notTaken); }
            catch (InvalidDataException ex) { Info(ex.Message, MessageBoxImage.Warning); return; }
            catch (Exception ex) { Info(Localizer.Tf("解不开这个包：{0}", ex.Message), MessageBoxImage.Error); return; }
            Reload(null);
            string text = Localizer.Tf("已把「{0}」收进模板库：新增 {1} 份。", string.IsNullOrEmpty(packName) ? Path.GetFileName(dialog.FileName) : packName, added);
            if (notTaken > 0) text += "\n" + Localizer.Tf("有 {0} 份没有收：超过单份体积上限、读不成模板，或包里没有那一份。", notTaken);
            Info(text);
        }

        private void OnExportPack()
        {
            var entries = Selected();
            if (entries.Count == 0) return;
            string packName = CompactInputDialog.Show(this, Localizer.T("导出模板包"), Localizer.T("模板包名称："), entries.Count == 1 ? (entries[0].Name ?? "") : Localizer.T("我的模板包"), false);
            if (packName == null) return;
            var dialog = new SaveFileDialog
            {
                Filter = MainWindow.LocFilter("TelraNia 模板包|*" + TemplateStorage.PackExtension),
                Title = Localizer.T("导出模板包"),
                FileName = TemplateStorage.MakeSafeFileStem(packName) + TemplateStorage.PackExtension,
                AddExtension = true,
                DefaultExt = TemplateStorage.PackExtension,
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                List<string> skipped;
                bool hasImages;
                int written = _main.LibraryExportPack(entries, packName, dialog.FileName, out skipped, out hasImages);
                if (written == 0) { Info(Localizer.T("选中的模板一份都读不出来，没有写出模板包。"), MessageBoxImage.Warning); return; }
                string text = Localizer.Tf("已导出 {0} 份模板：{1}", written, dialog.FileName);
                if (skipped.Count > 0) text += "\n" + Localizer.Tf("有 {0} 份读不出来，没有装进包：{1}", skipped.Count, string.Join("、", skipped));
                if (hasImages) text += "\n" + Localizer.T("包里带有水印图片 / 报告徽标，分享前请确认可以外传。");
                Info(text);
            }
            catch (Exception ex) { Info(Localizer.Tf("模板包没有写出：{0}", ex.Message), MessageBoxImage.Error); }
        }
    }
}
