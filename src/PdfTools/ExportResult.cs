/*
 * Plain data holders with no behaviour; outside code fills and reads every field. ExportResult
 * carries the outcome of writing a file: bytes, error codes, page counts, and what was kept or
 * lost of the metadata. SplitResult carries the cut plan, with one SplitPage per source page. Each
 * selected page has two PageCell entries, and each cell maps a rectangle in display coordinates to
 * a box in source user space. That box becomes the output page's boxes.
 */
using System.Collections.Generic;

namespace PdfTools
{
    // 拆分 / 页面导出的结果：写出的字节、错误代码和结构迁移记录（BuildMigrationNote 读取）。
    internal sealed class ExportResult
    {
        public byte[] Bytes;
        // PdfSplitter.Err* 代码；null = 成功。
        public string Error;
        public string ErrorDetail;
        /// <summary>
        /// Starts as an empty string rather than null, so readers can append to it or show it
        /// without a null check.
        /// </summary>
        public string MigrationNote = "";
        public bool Signed;
        public int SourcePageCount;
        public int OutputPageCount;
        public int SplitPageCount;

        // PdfSplitter.Loss* 代码，每种最多一次。
        public readonly List<string> Losses = new List<string>();
        public int InfoKept;
        public bool ProducerRewritten;
        public int OutlineKept;
        public int OutlineDropped;
        public int OutlineTotal;
        public bool PageLabelsKept;
        public bool HasPageLabels;
        public bool HasXmp;
        public bool HasStructTree;
        public bool HasAttachments;
        public bool HasOpenAction;
        public bool HasViewerPrefs;
        public bool ViewerPrefsKept;
    }

    // 拆分计划：每个源页一条 SplitPage；选中的页各有两个 PageCell。
    internal sealed class SplitResult
    {
        public int Mode;
        /// <summary>
        /// Starts at one half when no other ratio is set.
        /// </summary>
        public double CutRatio = 0.5;
        public string Error;
        public string ErrorDetail;
        public bool Signed;
        public int SourcePageCount;
        public int SplitPageCount;
        public int OutputPageCount;
        public readonly List<SplitPage> Pages = new List<SplitPage>();
    }

    internal sealed class SplitPage
    {
        public int SourcePage;
        public int Rotate;
        public bool Selected;
        // 切线在显示坐标里的位置（pt，沿切分方向）。
        public double CutDisplay;
        /// <summary>
        /// These are the page's display size in points, matching the coordinate space of
        /// CutDisplay.
        /// </summary>
        public double DisplayW, DisplayH;
        // 源页可见框（用户空间）。
        public double SrcX1, SrcX2, SrcY1, SrcY2;
        public readonly List<PageCell> Cells = new List<PageCell>();
    }

    internal sealed class PageCell
    {
        public int SourcePage;
        public int IndexInPage;
        public int OutputIndex;
        public int Rotate;
        public double DisplayX, DisplayY, DisplayW, DisplayH;
        // 格子在源页用户空间里的框，即输出页的各页框。
        public double UserX1, UserX2, UserY1, UserY2;
    }
}
