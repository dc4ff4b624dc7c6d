/*
 * Manages one image folder, stamps or signatures depending on the constructor flag, as a wrapping
 * grid of thumbnails. It offers adding, renaming and deleting, plus hand drawing for signatures
 * only. Every action changes files in the folder and then calls Reload, which rebuilds the whole
 * list from the folder and reselects the file just written when its path is given. Which helper
 * saves, renames and deletes follows _stamps. Listing and the first load of picked files always go
 * through StampImages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// 图章册 / 签名册：列出册子文件夹里的 PNG（缩略图），添加图片、改名、删除。
    /// 图章走 StampImages，签名走它的孪生 SignatureImages；两册的列表规则相同（文件夹里的 PNG，新的在前）。
    /// </summary>
    internal sealed class ImageLibraryWindow : Window
    {
        /// <summary>
        /// Thumbnail edge in device-independent units; each cell is 16 wider (136) to leave room
        /// around the image.
        /// </summary>
        private const int ThumbEdge = 120;
        /// <summary>
        /// Chooses stamp or signature behaviour for every action; it is fixed for the window's
        /// lifetime.
        /// </summary>
        private readonly bool _stamps;
        private readonly string _dir;
        private readonly ListBox _list = new ListBox();
        private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Kept as fields so UpdateButtons can enable them only while an item is selected.
        /// </summary>
        private readonly Button _rename, _delete;

        public ImageLibraryWindow(MainWindow owner, bool stamps)
        {
            _stamps = stamps;
            _dir = stamps ? StampImages.DirPath() : SignatureImages.DirPath();
            Owner = owner;
            Title = stamps ? Localizer.T("图章册") : Localizer.T("签名册");
            Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            Width = 680; Height = 480; MinWidth = 520; MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var grid = new Grid { Margin = new Thickness(12, 10, 12, 8) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A WrapPanel items host plus a disabled horizontal scroll bar makes cells wrap onto
            // new rows at the window width instead of forming one long row.
            var panel = new FrameworkElementFactory(typeof(WrapPanel));
            _list.ItemsPanel = new ItemsPanelTemplate(panel);
            _list.SelectionMode = SelectionMode.Single;
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, System.Windows.Controls.ScrollBarVisibility.Disabled);
            _list.SelectionChanged += delegate { UpdateButtons(); };
            grid.Children.Add(_list);

            var folder = new TextBlock { Text = _dir, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextSub, Margin = new Thickness(0, 6, 0, 0) };
            Grid.SetRow(folder, 1);
            grid.Children.Add(folder);

            var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
            var add = ButtonFactory.CreateButton(Localizer.T("添加图片…"));
            add.Margin = new Thickness(0, 0, 8, 0);
            add.Click += delegate { OnAdd(); };
            buttons.Children.Add(add);
            // Hand drawing is offered only in the signature book.
            if (!stamps)
            {
                var draw = ButtonFactory.CreateButton(Localizer.T("手写签名…"));
                draw.Margin = new Thickness(0, 0, 8, 0);
                draw.Click += delegate { OnDraw(); };
                buttons.Children.Add(draw);
            }
            _rename = ButtonFactory.CreateButton(Localizer.T("改名…"));
            _rename.Margin = new Thickness(0, 0, 8, 0);
            _rename.Click += delegate { OnRename(); };
            buttons.Children.Add(_rename);
            _delete = ButtonFactory.CreateButton(Localizer.T("删除"));
            _delete.Click += delegate { OnDelete(); };
            buttons.Children.Add(_delete);
            var close = ButtonFactory.CreateButton(Localizer.T("关闭"), false, true);
            close.Click += delegate { Close(); };
            // Docked right, and since LastChildFill is false, the button sits at the right edge
            // instead of stretching.
            DockPanel.SetDock(close, Dock.Right);
            buttons.Children.Add(close);
            var stack = new StackPanel();
            stack.Children.Add(buttons);
            stack.Children.Add(_note);
            Grid.SetRow(stack, 2);
            grid.Children.Add(stack);

            Content = grid;
            // The list is filled once here; after that only the actions refresh it.
            Reload(null);
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }

        private void Reload(string selectPath)
        {
            _list.Items.Clear();
            // Both books are listed through StampImages.List.
            foreach (StampImageItem item in StampImages.List(_dir))
            {
                var cell = new StackPanel { Width = ThumbEdge + 16, Margin = new Thickness(4), Tag = item };
                BitmapSource thumb;
                string err;
                // Thumbnails load through the book's own helper. A failed load puts the error text
                // in place of the image, or a fallback message when there is no error text.
                bool ok = _stamps ? StampImages.TryLoadThumb(item.Path, ThumbEdge, out thumb, out err)
                                  : SignatureImages.TryLoadThumb(item.Path, ThumbEdge, out thumb, out err);
                cell.Children.Add(ok && thumb != null
                    ? (UIElement)new Image { Source = thumb, Width = ThumbEdge, Height = ThumbEdge, Stretch = Stretch.Uniform }
                    : new TextBlock { Text = err ?? Localizer.T("读不出来"), Width = ThumbEdge, Height = ThumbEdge, TextWrapping = TextWrapping.Wrap });
                cell.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(item.FileName), TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
                // The tooltip holds the full file name and the item's time, formatted as
                // year-month-day hours:minutes.
                cell.ToolTip = item.FileName + "\n" + item.When.ToString("yyyy-MM-dd HH:mm");
                _list.Items.Add(cell);
                // The path match ignores case; with no path given or no match, nothing ends up
                // selected.
                if (selectPath != null && string.Equals(item.Path, selectPath, StringComparison.OrdinalIgnoreCase)) _list.SelectedItem = cell;
            }
            _note.Text = _list.Items.Count == 0
                ? (_stamps ? Localizer.T("图章册还是空的：点「添加图片…」把印章图片收进来。") : Localizer.T("签名册还是空的：点「添加图片…」把签名图片收进来。"))
                : Localizer.Tf("共 {0} 张。", _list.Items.Count);
            // Called after refilling because clearing the items can leave nothing selected.
            UpdateButtons();
        }

        private StampImageItem Selected()
        {
            return (_list.SelectedItem as FrameworkElement)?.Tag as StampImageItem;
        }

        private void UpdateButtons()
        {
            // Rename and delete need a selected item; add and close are always available.
            bool any = Selected() != null;
            _rename.IsEnabled = any;
            _delete.IsEnabled = any;
        }

        private void Warn(string text)
        {
            UiMessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Each picked image is scaled to the book's long-edge cap and saved as a new PNG.</summary>
        private void OnAdd()
        {
            var dialog = new OpenFileDialog
            {
                Filter = Localizer.T("图片") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.svg)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.svg",
                Multiselect = true,
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            // The folder is made before any file is handled; if that fails, nothing is imported.
            if (!(_stamps ? StampImages.EnsureDir(_dir) : SignatureImages.EnsureDir(_dir)))
            {
                Warn(Localizer.Tf("建不出文件夹：{0}", _dir));
                return;
            }
            var failed = new List<string>();
            string last = null;
            // n counts the signature files in this batch and is passed to NameFor together with
            // the current time; stamps take their path from AllocatePath instead.
            int n = 0;
            foreach (string file in dialog.FileNames)
            {
                BitmapSource img;
                string err;
                // A file that fails to load is listed with its error and skipped, and the other
                // files go on.
                if (!StampImages.TryLoad(file, out img, out err) || img == null) { failed.Add(Path.GetFileName(file) + Localizer.T("：") + err); continue; }
                // Both books scale to the same cap, StampImages.MaxEdge.
                img = StampImages.ScaleToEdge(img, StampImages.MaxEdge);
                string path = _stamps ? StampImages.AllocatePath(_dir, DateTime.Now)
                                      : SignatureImages.UniqueTargetPath(_dir, SignatureImages.NameFor(DateTime.Now, ++n));
                SignatureCropDialog crop;
                // Cancelling the edit dialog skips this file without recording a failure.
                if (!SignatureCropDialog.EditNamed(this, img, Localizer.T(_stamps ? "编辑图章图片" : "编辑签名图片"), Path.GetFileNameWithoutExtension(path), out crop)) continue;
                img = crop.ResultImage();
                // A name typed in the edit dialog may replace the allocated path.
                path = NamedPath(path, crop.FileNameValue);
                bool saved = _stamps ? StampImages.TrySavePng(img, path, out err) : SignatureImages.TrySavePng(img, path, out err);
                // last keeps the most recently saved path so Reload selects it; if nothing was
                // saved, nothing is selected.
                if (saved) last = path; else failed.Add(Path.GetFileName(file) + Localizer.T("：") + err);
            }
            Reload(last);
            // Failures are reported together, after the list has been refreshed.
            if (failed.Count > 0) Warn(Localizer.T("有图片没有收进来：") + "\n" + string.Join("\n", failed));
        }

        /// <summary>The path under the name typed in the dialog; the allocated one when the name is blank or unchanged.</summary>
        private string NamedPath(string path, string name)
        {
            name = (name ?? "").Trim();
            // Example: with an allocated x.png, typing x keeps that path, while typing y takes a
            // unique path for y.png. A .png ending is matched ignoring case and added when
            // missing, and SignatureImages finds the unique path for either book.
            if (name.Length == 0 || name == Path.GetFileNameWithoutExtension(path)) return path;
            return SignatureImages.UniqueTargetPath(_dir, name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? name : name + ".png");
        }

        /// <summary>A signature drawn by hand is saved as a new PNG under the name typed with it.</summary>
        private void OnDraw()
        {
            // The allocated path gives the default name in the draw dialog and is kept when that
            // name is left blank or unchanged.
            string path = SignatureImages.UniqueTargetPath(_dir, SignatureImages.NameFor(DateTime.Now));
            SignatureDrawDialog dlg;
            if (!SignatureDrawDialog.DrawNamed(this, Localizer.T("手写签名"), Path.GetFileNameWithoutExtension(path), out dlg)) return;
            path = NamedPath(path, dlg.FileNameValue);
            string err = null;
            // The folder is created only at save time; if creating it fails, err stays null and
            // the message shows the folder path instead.
            if (!SignatureImages.EnsureDir(_dir) || !SignatureImages.TrySavePng(dlg.TrimmedInk(2.0), path, out err))
                Warn(Localizer.Tf("没有存下：{0}", err ?? _dir));
            // Reload runs whether or not the save worked.
            Reload(path);
        }

        private void OnRename()
        {
            StampImageItem item = Selected();
            if (item == null) return;
            // The current name without its extension is offered for editing; a null answer ends
            // here without changes.
            string name = CompactInputDialog.Show(this, Localizer.T("改名"), Localizer.T("新名称："), Path.GetFileNameWithoutExtension(item.FileName), false);
            if (name == null) return;
            string newPath, err;
            // Signature renames happen only inside the signature folder, with the given message as
            // the refusal text.
            bool ok = _stamps
                ? StampImages.TryRename(item.Path, name, out newPath, out err)
                : SignatureImages.RenameInFolder(item.Path, name, SignatureImages.FolderName, Localizer.T("这张图不是签名册里的文件，不改名"), out newPath, out err);
            // On success, Reload selects the file under its new path.
            if (!ok) { Warn(Localizer.Tf("改名没有成功：{0}", err)); return; }
            Reload(newPath);
        }

        private void OnDelete()
        {
            StampImageItem item = Selected();
            if (item == null) return;
            if (UiMessageBox.Show(this, Localizer.Tf("删除「{0}」？文件会从文件夹里删掉。", item.FileName), Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            string err = null;
            bool ok;
            // Stamps are deleted through StampImages. Signatures are first checked to lie in the
            // signature folder and then deleted directly, and a file that is already gone counts
            // as deleted.
            if (_stamps) ok = StampImages.TryDelete(item.Path, out err);
            else if (!SignatureImages.IsInNamedFolder(item.Path, SignatureImages.FolderName)) { ok = false; err = Localizer.T("这张图不是签名册里的文件，不删"); }
            else
            {
                try { if (File.Exists(item.Path)) File.Delete(item.Path); ok = true; }
                catch (Exception ex) { ok = false; err = ex.Message; }
            }
            if (!ok) Warn(Localizer.Tf("没有删掉：{0}", err));
            // The list is rebuilt even after a failure, so it shows what is now in the folder.
            Reload(null);
        }
    }
}
