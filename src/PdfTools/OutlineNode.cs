/*
 * Holds one bookmark of an outline tree: its title, a 0-based target page (or NoPage for a pure
 * container), destination type and optional coordinates, an external URI, open state, style, color
 * and child nodes. Clone copies a whole subtree. ImportReport counts the items kept and dropped
 * while processing bookmarks and says whether any were lost.
 */
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfTools
{
    // 书签数据模型。
    internal sealed class OutlineNode
    {
        /// <summary>
        /// Sentinel page index for a node that targets no page; PageBadge and ToString test against
        /// it to print nothing.
        /// </summary>
        public const int NoPage = -1;

        public string Title = "";
        public int PageIndex = NoPage;   // NoPage = 纯容器节点
        public OutlineTarget Target;
        // GoTo 目标坐标；可空，null = 无页内坐标。
        public double? Left;
        public double? Top;
        public double? Zoom;
        // FitR 目标矩形。
        public double? Right;
        public double? Bottom;
        public string ExternalUri = "";   // 外链 URI
        public PdfPageDestinationType DestType = PdfPageDestinationType.Fit;
        public bool Opened = true;
        public PdfOutlineStyle Style = PdfOutlineStyle.Regular;
        public bool HasStyle;
        /// <summary>
        /// Readonly only fixes the list reference; children are still added and removed in place.
        /// </summary>
        public readonly System.Collections.Generic.List<OutlineNode> Children = new System.Collections.Generic.List<OutlineNode>();
        public XColor TextColor = XColors.Black;
        public bool HasColor;

        public OutlineNode() { }

        public OutlineNode(string title, int pageIndex)
        {
            // A null title is stored as the empty string, so Title is never null after this
            // constructor.
            Title = title ?? "";
            PageIndex = pageIndex;
        }

        public OutlineNode Clone()
        {
            OutlineNode copy = new OutlineNode
            {
                Title = Title,
                PageIndex = PageIndex,
                Target = Target,
                ExternalUri = ExternalUri,
                DestType = DestType,
                Left = Left,
                Top = Top,
                Zoom = Zoom,
                Right = Right,
                Bottom = Bottom,
                Opened = Opened,
                HasStyle = HasStyle,
                Style = Style,
                HasColor = HasColor,
                TextColor = TextColor,
            };
            // Children are rebuilt by recursive Clone calls, so the copy gets its own list and its
            // own child nodes at every depth, while the other members are assigned directly.
            foreach (OutlineNode child in Children)
            {
                copy.Children.Add(child.Clone());
            }
            return copy;
        }


        public string PageBadge
        {
            get
            {
                if (PageIndex != NoPage)
                {
                    // Converts to 1-based for display; PageIndex 0 gives "P1".
                    return "P" + (PageIndex + 1).ToString();
                }
                return "";
            }
        }

        public override string ToString()
        {
            // For example, Title "Intro" with PageIndex 2 gives "Intro → P3"; a container node
            // shows only its title.
            return Title + (PageIndex == NoPage ? "" : " → P" + (PageIndex + 1).ToString());
        }
    }

    /// <summary>
    /// 书签处理的统计报告。
    /// </summary>
    internal sealed class ImportReport
    {
        public int Kept;              // 保留项数
        public int DroppedByGuard;    // 被守护规则剔除项数
        public int DroppedBadTarget;  // 目标无效而剔除项数
        public int ExternalKept;      // 保留的外链项数
        public bool HasLoss
        {
            // Only the two drop counters count as loss; Kept and ExternalKept never set it.
            get { return DroppedByGuard > 0 || DroppedBadTarget > 0; }
        }
    }

}
