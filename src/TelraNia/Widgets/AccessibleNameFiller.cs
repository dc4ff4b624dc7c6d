/*
 * Walks a visual tree depth first and names buttons that lack both an automation name and text
 * content. Each name comes from the button's string tooltip, cut at its first parenthesis. The
 * walk stops after a fixed node budget.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelraNia.Widgets
{
    /// <summary>
    /// 给没有文字内容的按钮补上无障碍名称：取其字符串 ToolTip，去掉括号里的补充说明。
    /// </summary>
    internal static class AccessibleNameFiller
    {
        /// <summary>
        /// visited is checked before it is incremented, so at most 4001 nodes are processed.
        /// </summary>
        private const int MaxVisited = 4000;

        public static void FillAccessibleNames(DependencyObject root)
        {
            if (root == null) return;
            int visited = 0;
            Walk(root, ref visited);
        }

        private static void Walk(DependencyObject node, ref int visited)
        {
            if (node == null || visited > MaxVisited) return;
            visited++;

            if (node is FrameworkElement element)
                FillFromToolTip(element);

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
                Walk(VisualTreeHelper.GetChild(node, i), ref visited);
        }

        private static void FillFromToolTip(FrameworkElement element)
        {
            if (!(element is ButtonBase button)) return;
            if (!string.IsNullOrEmpty(AutomationProperties.GetName(button))) return;
            // Buttons that already have a name, or have non-blank string content, are left
            // unchanged.
            if (button.Content is string text && text.Trim().Length > 0) return;

            string tip = button.ToolTip as string;
            if (string.IsNullOrEmpty(tip)) return;

            string name = StripParenthetical(tip).Trim();
            if (name.Length == 0) return;
            AutomationProperties.SetName(button, name);
        }

        /// <summary>
        /// Cuts at whichever comes first, a full-width '（' or an ASCII '('. For "Zoom (Ctrl+Plus)"
        /// it returns "Zoom ". A text that starts with a parenthesis, or has none, comes back
        /// whole.
        /// </summary>
        internal static string StripParenthetical(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int cut = text.IndexOf('（');
            int ascii = text.IndexOf('(');
            if (cut < 0 || (ascii >= 0 && ascii < cut))
                cut = ascii;
            if (cut <= 0) return text;
            return text.Substring(0, cut);
        }
    }
}
