/*
 * Builds a password field that switches between a masked PasswordBox and a plain TextBox stacked
 * in the same grid cell, with a toggle button in a second, auto-width column. Each box's change
 * handler copies its text into the other. A shared _syncing flag stops that copy from bouncing
 * back through the other handler. The button's click flips which box is visible and moves focus to
 * it. Clear empties both boxes under the same guard and returns to the masked state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraNia.Widgets
{
    /// <summary>
    /// A password box with an eye button that shows the password in plain text while it is on.
    /// Both boxes stay in step; <see cref="PasswordBox"/> always holds the current password.
    /// </summary>
    public sealed class RevealablePasswordBox
    {
        private readonly TextBox _plain;
        private readonly EyeButton _eye;
        /// <summary>
        /// True while one box is being written from the other. Both change handlers return at once
        /// while it is set, which breaks the PasswordChanged → TextChanged → PasswordChanged loop.
        /// </summary>
        private bool _syncing;

        /// <summary>The element to place in a form.</summary>
        public FrameworkElement Root { get; }

        /// <summary>The box holding the password (read Password from it).</summary>
        public PasswordBox PasswordBox { get; }

        public RevealablePasswordBox(string initial, double height, double fontSize)
        {
            // Both boxes get the same height, font size, padding and alignment, so swapping which
            // one is visible does not shift the layout. A null initial value becomes an empty
            // string in both.
            PasswordBox = new PasswordBox
            {
                Password = initial ?? "",
                Height = height,
                FontSize = fontSize,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0),
            };
            // Starts collapsed, so the masked box is what the user sees first.
            _plain = new TextBox
            {
                Text = initial ?? "",
                Height = height,
                FontSize = fontSize,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0),
                Visibility = Visibility.Collapsed,
            };
            _eye = new EyeButton(height);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Both boxes go in column 0, the default, and overlap there; only one is visible at a
            // time. The eye button alone is moved to column 1.
            grid.Children.Add(PasswordBox);
            grid.Children.Add(_plain);
            Grid.SetColumn(_eye.Button, 1);
            grid.Children.Add(_eye.Button);
            Root = grid;

            // Copying on every change keeps the hidden box current, so revealing or hiding always
            // shows the latest text.
            PasswordBox.PasswordChanged += (_, __) =>
            {
                if (_syncing) return;
                _syncing = true;
                _plain.Text = PasswordBox.Password;
                _syncing = false;
            };
            _plain.TextChanged += (_, __) =>
            {
                if (_syncing) return;
                _syncing = true;
                PasswordBox.Password = _plain.Text;
                _syncing = false;
            };
            // The button's own On value is the source of truth for the current state, so each
            // click inverts it.
            _eye.Button.Click += (_, __) => SetRevealed(!_eye.On);
        }

        private void SetRevealed(bool on)
        {
            _eye.On = on;
            _plain.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            PasswordBox.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // Putting the caret after the last character makes further typing append to the
            // revealed text.
            if (on) { _plain.Focus(); _plain.CaretIndex = _plain.Text.Length; }
            else PasswordBox.Focus();
        }

        /// <summary>Empties both boxes and hides the password again.</summary>
        public void Clear()
        {
            // Holding the guard while clearing stops each Clear from copying into the other box
            // mid-way; both boxes are emptied explicitly instead.
            _syncing = true;
            PasswordBox.Clear();
            _plain.Clear();
            _syncing = false;
            // Resets the state directly rather than through SetRevealed, so Clear does not move
            // focus.
            _eye.On = false;
            _plain.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
        }

        /// <summary>The eye button and its on/off look.</summary>
        private sealed class EyeButton
        {
            public readonly Button Button;
            private bool _on;

            public EyeButton(double height)
            {
                // Not focusable, so the button stays out of keyboard navigation, and clicking it
                // leaves focus to SetRevealed. Width is height + 4, e.g. 28 for a height of 24.
                Button = new Button
                {
                    Width = height + 4,
                    Height = height,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(0),
                    Focusable = false,
                    Cursor = Cursors.Hand,
                    Background = ThemeBrushes.BrushSurface,
                    BorderBrush = ThemeBrushes.BrushBorderStrong,
                };
                // Assigns through the property so the initial icon and tooltip are set.
                On = false;
            }

            public bool On
            {
                get { return _on; }
                set
                {
                    // The setter rebuilds the icon and tooltip on every assignment. Code must set
                    // On, not _on, for the button's look to follow the state.
                    _on = value;
                    Button.Content = new TelraNia.Ui.SymbolIcon { Symbol = value ? "EyeOff24" : "Eye24", FontSize = 13 };
                    Button.ToolTip = Localizer.T(value ? "隐藏密码" : "显示密码");
                }
            }
        }
    }
}
