/*
 * Builds plain WPF Buttons in three fixed sizes: standard, compact and inline. Each sets only
 * text, minimum width, height and padding, plus default and cancel roles for the first two.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelraNia.Widgets
{
    /// <summary>
    /// 弹窗内控件按钮构造：从源码统一生成标准几何（按 32/64 tier），供所有弹窗使用。
    /// 规范：标准按钮 32px 高 / minW 64px / Padding 12*0；紧凑按钮 24px 高 / 64px 宽；inline 按钮 28px 高。
    /// </summary>
    internal static class ButtonFactory
    {
        public const double StdMinWidth = 64;
        public const double StdHeight = 32;

        public const double CompactMinWidth = 64;
        public const double CompactHeight = 24;

        public const double InlineHeight = 28;

        /// <summary>
        /// isDefault lets Enter activate the button and isCancel lets Esc activate it, through
        /// standard Button behavior.
        /// </summary>
        public static Button CreateButton(string text, bool isDefault = false, bool isCancel = false)
        {
            return new Button
            {
                Content = text,
                MinWidth = StdMinWidth,
                Height = StdHeight,
                Padding = new Thickness(12, 0, 12, 0),
                IsDefault = isDefault,
                IsCancel = isCancel,
            };
        }

        /// <summary>
        /// Same shape as CreateButton but 24px tall, with 10px side padding.
        /// </summary>
        public static Button CreateCompactButton(string text, bool isDefault = false, bool isCancel = false)
        {
            return new Button
            {
                Content = text,
                MinWidth = CompactMinWidth,
                Height = CompactHeight,
                Padding = new Thickness(10, 0, 10, 0),
                IsDefault = isDefault,
                IsCancel = isCancel,
            };
        }

        /// <summary>
        /// Has no default or cancel role and centers itself vertically in its slot.
        /// </summary>
        public static Button CreateInlineButton(string text)
        {
            return new Button
            {
                Content = text,
                MinWidth = 64,
                Height = InlineHeight,
                Padding = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }
}
