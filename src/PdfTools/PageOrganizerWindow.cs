/*
 * Shows a modal window of page thumbnail cards in which the user reorders pages by dragging and
 * picks pages by clicking. It then closes with one of three results for the caller to act on.
 * _order maps each display slot to an original zero-based page, and every card's Tag holds its
 * display slot, so hit testing, selection repainting and thumbnail loading all translate Tag
 * through _order. Pressing a card captures the mouse on the panel; movement past a small threshold
 * reorders _order and the panel children live, while a release without movement changes the
 * selection. Thumbnails render lazily, one per background dispatcher pass, and are cached.
 */
using TelraNia.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelraNia;
using TelraNia.Widgets;
using System.IO.Compression;
using System.Xml.Linq;
namespace PdfTools
{
    internal sealed class PageOrganizerWindow : Window
    {
        internal const double WindowWidth = 860;

        /// <summary>
        /// Renders one zero-based page to an image; if it is null, every card stays without a
        /// thumbnail.
        /// </summary>
        private readonly Func<int, ImageSource> _render;

        private readonly int _pageCount;

        private readonly WrapPanel _grid = new WrapPanel();

        private readonly ScrollViewer _scroll;

        private readonly TextBlock _hint = new TextBlock();

        private readonly Button _applyBtn;

        private readonly Button _extractBtn;

        private readonly Button _splitBtn;

        /// <summary>
        /// Thumbnail cache keyed by original page; a stored null marks a failed or empty render, so
        /// that page is never rendered again.
        /// </summary>
        private readonly Dictionary<int, ImageSource> _thumbs = new Dictionary<int, ImageSource>();

        /// <summary>
        /// Entry i is the original page shown in slot i; it starts as the identity order, and any
        /// deviation from it counts as a change.
        /// </summary>
        private List<int> _order;

        /// <summary>
        /// Holds original page numbers, so the selection survives reordering.
        /// </summary>
        private HashSet<int> _selected = new HashSet<int>();

        /// <summary>
        /// Receives the trimmed range text only when the user confirms the split dialog; otherwise
        /// it stays empty.
        /// </summary>
        public string ResultSplitRanges { get; private set; } = "";

        private Border _dragCard;

        /// <summary>
        /// -1 while no drag is in progress.
        /// </summary>
        private int _dragPage0 = -1;

        /// <summary>
        /// Press point relative to the panel, used for the movement threshold.
        /// </summary>
        private Point? _dragStart;

        /// <summary>
        /// Tells a drag apart from a plain click when the button is released.
        /// </summary>
        private bool _dragMoved;

        private readonly DispatcherTimer _autoScroll = new DispatcherTimer();

        /// <summary>
        /// Signed scroll step per timer tick; negative scrolls up.
        /// </summary>
        private double _autoScrollDelta;

        /// <summary>
        /// Set only by ApplyReorder, as a copy of the new slot-to-page order.
        /// </summary>
        public List<int> ResultOrder { get; private set; }

        /// <summary>
        /// The selected original pages in ascending order.
        /// </summary>
        public List<int> ResultExtract { get; private set; }

        /// <summary>
        /// pageCount fixes the identity order and the set used by select all; render is only called
        /// lazily, page by page.
        /// </summary>
        public PageOrganizerWindow(Window owner, int pageCount, Func<int, ImageSource> render, bool batchSplitAllowed)
        {
            _pageCount = pageCount;
            _render = render;
            _order = Enumerable.Range(0, pageCount).ToList();
            base.Title = Localizer.T("页面组织");
            base.Width = WindowWidth;
            base.MinWidth = 640.0;
            base.Height = 640.0;
            base.MinHeight = 460.0;
            base.ResizeMode = ResizeMode.CanResize;
            base.Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            base.FontSize = 13.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            base.ShowInTaskbar = false;
            // WPF rejects an Owner that has not been shown yet, so a hidden owner is left unset.
            if (owner != null && owner.IsVisible)
            {
                base.Owner = owner;
            }
            DockPanel dockPanel = new DockPanel
            {
                Margin = new Thickness(16.0, 14.0, 16.0, 12.0)
            };
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = Localizer.T("拖拽缩略图调整页序（拖过另一张卡即换位预览），点选 / Ctrl 多选页：选中页可另存为一份新 PDF；按范围拆分把整本按页码段一次拆成多份。三个动作都只在新文件里兑现，原件不动："),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            });
            WrapPanel wrapPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            _applyBtn = CreateActionButton(Localizer.T("应用调序"), ApplyReorder);
            _applyBtn.IsEnabled = false;
            _extractBtn = CreateActionButton(Localizer.T("将选中页另存为 PDF…"), delegate
            {
                ExtractSelected();
            });
            _extractBtn.IsEnabled = false;
            _splitBtn = CreateActionButton(Localizer.T("按范围批量拆分…"), delegate
            {
                SplitByRanges();
            });
            // The split button stays disabled here, but its tooltip still appears on hover to
            // explain why.
            if (!batchSplitAllowed)
            {
                _splitBtn.IsEnabled = false;
                _splitBtn.ToolTip = Localizer.T("按范围批量拆分是 Pro 功能（批处理），当前授权不含这一位；单份抽页仍然免费。");
                ToolTipService.SetShowOnDisabled(_splitBtn, true);
            }
            Button b = CreateActionButton(Localizer.T("全选"), delegate
            {
                SelectAll();
            });
            Button b2 = CreateActionButton(Localizer.T("清除选中"), delegate
            {
                ClearSelection();
            });
            Button[] array = new Button[5] { _applyBtn, _extractBtn, _splitBtn, b, b2 };
            foreach (Button button in array)
            {
                button.Margin = new Thickness(0.0, 0.0, 8.0, 4.0);
                wrapPanel.Children.Add(button);
            }
            stackPanel.Children.Add(wrapPanel);
            DockPanel.SetDock(stackPanel, Dock.Top);
            dockPanel.Children.Add(stackPanel);
            _grid.Margin = new Thickness(2.0);
            _scroll = new ScrollViewer
            {
                Content = _grid,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(ThemeBrushes.Surface),
                BorderBrush = ThemeBrushes.BrushBorder,
                BorderThickness = new Thickness(1.0)
            };
            Grid grid = new Grid
            {
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            _hint.Foreground = ThemeBrushes.BrushTextMid;
            _hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_hint, 0);
            grid.Children.Add(_hint);
            Button button2 = ButtonFactory.CreateButton(Localizer.T("关闭"), false, true);
            Grid.SetColumn(button2, 1);
            grid.Children.Add(button2);
            DockPanel.SetDock(grid, Dock.Bottom);
            dockPanel.Children.Add(grid);
            dockPanel.Children.Add(_scroll);
            // These handlers sit on the panel rather than on the cards because BeginDrag captures
            // the mouse on the panel, and losing capture must also end the drag.
            _grid.MouseMove += drag_MouseMove;
            _grid.MouseLeftButtonUp += drag_MouseUp;
            _grid.LostMouseCapture += drag_LostMouseCapture;
            // While a drag hovers near the top or bottom edge, this timer scrolls the view every
            // 30 ms.
            _autoScroll.Interval = TimeSpan.FromMilliseconds(30.0);
            _autoScroll.Tick += delegate
            {
                OnAutoScrollTick();
            };
            // Stopping the timer keeps a tick from firing after the window has closed.
            base.Closed += delegate
            {
                _autoScroll.Stop();
            };
            base.Content = dockPanel;
            Localizer.Attach(this);
            UiDialogChrome.Attach(this, null);
            Rebuild();
        }

        private Button CreateActionButton(string text, Action click)
        {
            Button button = ButtonFactory.CreateButton(text, false, false);
            button.Click += delegate
            {
                click();
            };
            return button;
        }

        /// <summary>
        /// Returns the cached image or renders it once; exceptions from render are swallowed and
        /// cached as null, so a failing page is attempted only once.
        /// </summary>
        private ImageSource GetThumb(int page0)
        {
            if (_thumbs.TryGetValue(page0, out var value))
            {
                return value;
            }
            try
            {
                value = _render?.Invoke(page0);
            }
            catch
            {
                value = null;
            }
            _thumbs[page0] = value;
            return value;
        }

        /// <summary>
        /// Background priority lets input and layout run first; each pass loads at most one
        /// thumbnail and then queues the next.
        /// </summary>
        private void ScheduleThumbLoad()
        {
            base.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                LoadNextThumb();
            });
        }

        /// <summary>
        /// Recreates every card from _order, with fresh Tags and selection colours, then restarts
        /// lazy loading for cards that still lack an image. It runs at startup and after each
        /// completed drag.
        /// </summary>
        private void Rebuild()
        {
            _grid.Children.Clear();
            for (int i = 0; i < _order.Count; i++)
            {
                _grid.Children.Add(CreateCard(_order[i], i));
            }
            UpdateHint();
            ScheduleThumbLoad();
        }

        /// <summary>
        /// A cached thumbnail is shown at once. The label is one-based, so page0 4 reads as page 5,
        /// and the press handler keeps the original page even after the card moves.
        /// </summary>
        private Border CreateCard(int page0, int displayIndex)
        {
            Image image = new Image
            {
                Width = 148.0,
                Height = 190.0,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(6.0)
            };
            if (_thumbs.TryGetValue(page0, out var value) && value != null)
            {
                image.Source = value;
            }
            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(image);
            TextBlock item = new TextBlock
            {
                Text = Localizer.Tf("第 {0} 页", page0 + 1),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11.0,
                Foreground = ThemeBrushes.BrushTextMid,
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            };
            stackPanel.Children.Add(item);
            Border border = new Border
            {
                Child = stackPanel,
                Width = 160.0,
                Margin = new Thickness(4.0),
                CornerRadius = new CornerRadius(6.0),
                Background = new SolidColorBrush(_selected.Contains(page0) ? ThemeBrushes.AccentSoft : ThemeBrushes.Surface),
                BorderBrush = new SolidColorBrush(_selected.Contains(page0) ? ThemeBrushes.Accent : ThemeBrushes.Border),
                BorderThickness = new Thickness(1.5),
                Cursor = Cursors.Hand,
                Tag = displayIndex,
                ToolTip = Localizer.Tf("第 {0} 页（原始页号，拖拽可调序）", page0 + 1)
            };
            border.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
            {
                BeginDrag(border, page0, e);
            };
            return border;
        }

        /// <summary>
        /// Only one drag runs at a time, so a press while one is active is ignored. Capturing on
        /// the panel keeps move events arriving after the pointer leaves the card.
        /// </summary>
        private void BeginDrag(Border card, int page0, MouseButtonEventArgs e)
        {
            if (_dragCard == null)
            {
                _dragCard = card;
                _dragPage0 = page0;
                _dragStart = e.GetPosition(_grid);
                _dragMoved = false;
                _grid.CaptureMouse();
            }
        }

        /// <summary>
        /// The drag state is cleared before capture is released because releasing raises
        /// LostMouseCapture, which calls EndDrag again; that nested call then returns at once.
        /// </summary>
        private void EndDrag()
        {
            if (_dragCard == null)
            {
                return;
            }
            Border dragCard = _dragCard;
            int dragPage = _dragPage0;
            bool dragMoved = _dragMoved;
            _dragCard = null;
            _dragPage0 = -1;
            _dragStart = null;
            _dragMoved = false;
            _autoScroll.Stop();
            _autoScrollDelta = 0.0;
            if (_grid.IsMouseCaptured)
            {
                _grid.ReleaseMouseCapture();
            }
            // A real drag already moved the cards in place; Rebuild redraws them all and leaves
            // the selection unchanged.
            if (dragMoved)
            {
                Rebuild();
                return;
            }
            if (dragCard == null || dragPage < 0)
            {
                return;
            }
            // For a click without movement, Ctrl toggles the page; otherwise the selection becomes
            // just that page.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (!_selected.Add(dragPage))
                {
                    _selected.Remove(dragPage);
                }
            }
            else
            {
                _selected = new HashSet<int> { dragPage };
            }
            RefreshSelection();
        }

        private void drag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragCard != null && _dragStart.HasValue)
            {
                Point point = e.GetPosition(_grid);
                // Movement under 6 units counts as click jitter. Once exceeded, the gesture stays
                // a drag even if the pointer returns to its start.
                if (!_dragMoved && (point - _dragStart.Value).Length < 6.0)
                {
                    return;
                }
                _dragMoved = true;
                UpdateAutoScroll();
                MoveDrag(HitAt(point));
            }
        }

        /// <summary>
        /// Moves the dragged page in _order and its card in the panel to the target slot, which
        /// works because both lists share positions. Example: order [0,1,2,3] with page 3 dropped
        /// on slot 1 becomes [0,1,2] after removal and then [0,3,1,2]. It returns false when
        /// nothing moved.
        /// </summary>
        private bool MoveDrag(int targetDisplay)
        {
            if (_dragCard == null)
            {
                return false;
            }
            int num = _order.IndexOf(_dragPage0);
            int num2 = _grid.Children.IndexOf(_dragCard);
            if (num < 0 || num2 < 0 || targetDisplay < 0 || targetDisplay >= _order.Count || targetDisplay == num)
            {
                return false;
            }
            _order.RemoveAt(num);
            _order.Insert(targetDisplay, _dragPage0);
            _grid.Children.RemoveAt(num2);
            _grid.Children.Insert(targetDisplay, _dragCard);
            // Every card between the old and new slots shifts by one, so all Tags are renumbered.
            for (int num3 = 0; num3 < _grid.Children.Count; num3++)
            {
                if (_grid.Children[num3] is FrameworkElement frameworkElement)
                {
                    frameworkElement.Tag = num3;
                }
            }
            _applyBtn.IsEnabled = HasChange();
            UpdateHint();
            return true;
        }

        /// <summary>
        /// Within 34 units of the viewport's top or bottom edge, the step grows by 0.8 per unit of
        /// depth plus 4, capped at 24. Example: 10 units from the top gives (34-10)*0.8+4 = 23.2,
        /// so the view scrolls up 23.2 per tick; at the edge or beyond it the cap of 24 applies.
        /// </summary>
        private void UpdateAutoScroll()
        {
            double viewportHeight = _scroll.ViewportHeight;
            // Before layout the viewport height is zero, so no scrolling is attempted.
            if (viewportHeight <= 0.0)
            {
                _autoScrollDelta = 0.0;
                _autoScroll.Stop();
                return;
            }
            Point point = Mouse.GetPosition(_scroll);
            double autoScrollDelta = 0.0;
            if (point.Y < 34.0)
            {
                autoScrollDelta = 0.0 - Math.Min(24.0, (34.0 - point.Y) * 0.8 + 4.0);
            }
            else if (point.Y > viewportHeight - 34.0)
            {
                autoScrollDelta = Math.Min(24.0, (point.Y - (viewportHeight - 34.0)) * 0.8 + 4.0);
            }
            _autoScrollDelta = autoScrollDelta;
            if (autoScrollDelta != 0.0)
            {
                if (!_autoScroll.IsEnabled)
                {
                    _autoScroll.Start();
                }
            }
            else
            {
                _autoScroll.Stop();
            }
        }

        /// <summary>
        /// The timer stops when the offset did not change, meaning the view has reached the top or
        /// bottom. Otherwise the card under the resting pointer is hit-tested again, so the drag
        /// follows the content that scrolled beneath it.
        /// </summary>
        private void OnAutoScrollTick()
        {
            if (_dragCard == null || _autoScrollDelta == 0.0)
            {
                _autoScroll.Stop();
                return;
            }
            double verticalOffset = _scroll.VerticalOffset;
            _scroll.ScrollToVerticalOffset(verticalOffset + _autoScrollDelta);
            if (Math.Abs(_scroll.VerticalOffset - verticalOffset) < 0.01)
            {
                _autoScroll.Stop();
            }
            else
            {
                MoveDrag(HitAt(Mouse.GetPosition(_grid)));
            }
        }

        /// <summary>
        /// Repaints selection colours in place, mapping each card's Tag through _order to its page,
        /// without rebuilding the cards.
        /// </summary>
        private void RefreshSelection()
        {
            foreach (Border item in _grid.Children.OfType<Border>())
            {
                if (item.Tag is int num && num >= 0 && num < _order.Count)
                {
                    int key = _order[num];
                    bool flag = _selected.Contains(key);
                    item.Background = new SolidColorBrush(flag ? ThemeBrushes.AccentSoft : ThemeBrushes.Surface);
                    item.BorderBrush = new SolidColorBrush(flag ? ThemeBrushes.Accent : ThemeBrushes.Border);
                }
            }
            UpdateHint();
        }

        private void UpdateHint()
        {
            // The extract button is enabled only while something is selected; the apply button is
            // updated by MoveDrag instead.
            string text = ((_selected.Count > 0) ? Localizer.Tf("；已选中 {0} 页", _selected.Count) : "");
            string text2 = (HasChange() ? Localizer.T("；页序已调整") : "");
            _hint.Text = Localizer.Tf("共 {0} 页", _pageCount) + text + text2;
            _extractBtn.IsEnabled = _selected.Count > 0;
        }

        /// <summary>
        /// Returns true if any slot differs from the identity order, so dragging pages back to
        /// their start makes it false again.
        /// </summary>
        private bool HasChange()
        {
            for (int i = 0; i < _order.Count; i++)
            {
                if (_order[i] != i)
                {
                    return true;
                }
            }
            return false;
        }

        private List<int> CurrentOrder()
        {
            // A copy, so the returned result does not share the list with _order.
            return new List<int>(_order);
        }

        private void ApplyOrder(List<int> order)
        {
            ResultOrder = order;
            // Setting DialogResult closes the window and makes ShowDialog return true; each action
            // ends this way, and the caller sees which result was filled.
            base.DialogResult = true;
        }

        private void ExtractSelected()
        {
            // Sorted by original page number, regardless of display order or click order.
            ResultExtract = _selected.OrderBy((int i) => i).ToList();
            base.DialogResult = true;
        }

        private void SplitByRanges()
        {
            RangeInputDialog dialog = new RangeInputDialog
            {
                Owner = this
            };
            // Cancelling the range dialog leaves this window open with nothing set.
            if (dialog.ShowDialog() == true)
            {
                ResultSplitRanges = dialog.InputText;
                base.DialogResult = true;
            }
        }

        private void ApplyReorder()
        {
            ApplyOrder(CurrentOrder());
        }

        private void SelectAll()
        {
            // Replaces the selection with every page from 0 to pageCount-1.
            _selected = new HashSet<int>(Enumerable.Range(0, _pageCount));
            RefreshSelection();
        }

        private void ClearSelection()
        {
            _selected.Clear();
            RefreshSelection();
        }

        /// <summary>
        /// Renders the first card in display order that has no image, sets it and queues the next
        /// pass. Pages whose render gives null are skipped, so the chain ends once no card can
        /// receive an image.
        /// </summary>
        private void LoadNextThumb()
        {
            foreach (Border item in _grid.Children.OfType<Border>())
            {
                if (item.Tag is int num && num >= 0 && num < _order.Count && item.Child is StackPanel stackPanel && stackPanel.Children.OfType<Image>().FirstOrDefault() is Image image && image.Source == null && GetThumb(_order[num]) is ImageSource source)
                {
                    image.Source = source;
                    ScheduleThumbLoad();
                    break;
                }
            }
        }

        /// <summary>
        /// Takes the topmost visual under p, walks up to a card directly inside the panel and
        /// returns its child index; gaps and points outside the cards yield -1.
        /// </summary>
        private int HitAt(Point p)
        {
            DependencyObject hit = null;
            VisualTreeHelper.HitTest(_grid, null, delegate(HitTestResult result)
            {
                hit = result.VisualHit;
                return HitTestResultBehavior.Stop;
            }, new PointHitTestParameters(p));
            while (hit != null)
            {
                if (hit is Border border && border.Tag is int && border.Parent == _grid)
                {
                    return _grid.Children.IndexOf(border);
                }
                hit = VisualTreeHelper.GetParent(hit);
            }
            return -1;
        }

        private void drag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag();
        }

        private void drag_LostMouseCapture(object sender, MouseEventArgs e)
        {
            EndDrag();
        }
    }
}
