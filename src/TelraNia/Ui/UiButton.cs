/*
 * Extends the standard WPF Button with an Icon slot and an Appearance choice, both as dependency
 * properties that styles and templates can bind to. The button itself only centers its content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelraNia.Ui
{
    public class UiButton : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(UiButton), new PropertyMetadata(null));

        /// <summary>
        /// A button with no Appearance set reports Secondary.
        /// </summary>
        public static readonly DependencyProperty AppearanceProperty =
            DependencyProperty.Register(nameof(Appearance), typeof(UiButtonAppearance), typeof(UiButton), new PropertyMetadata(UiButtonAppearance.Secondary));

        /// <summary>
        /// Typed as object, so any element or value can be assigned.
        /// </summary>
        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public UiButtonAppearance Appearance
        {
            get => (UiButtonAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        public UiButton()
        {
            // 内容默认按控件中心居中（默认是 Stretch，内容会贴左/上显示为"偏左偏上"）。
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }
    }
}
