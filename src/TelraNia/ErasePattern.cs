using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// 橡皮的图案。Cover 是覆盖底色(白砖/白纸=Colors.White)。
    /// Mosaic=false 时整块用 Cover 填掉。
    /// Mosaic=true 时,CellsUser 里的细胞区域用 Cover 填,其余像素用 Gap 填。
    /// </summary>
    public sealed class ErasePattern
    {
        public bool Mosaic = false;
        /// <summary>覆盖底色(白砖墙/白纸=白)。</summary>
        public Color Cover = Colors.White;
        /// <summary>镶砖网格里"不是细胞"的间隙色。</summary>
        public Color Gap = Colors.White;
        /// <summary>
        /// 镶砖底的细胞区域,用户空间坐标(与区域轮廓同一坐标系),经 ImgMatrix 映到位图像素。
        /// </summary>
        public List<Rect> CellsUser = null;

        /// <summary>整块只用一种底色盖掉的图案。</summary>
        public static ErasePattern Blank(Color cover)
        {
            return new ErasePattern { Mosaic = false, Cover = cover, Gap = cover };
        }

        /// <summary>
        /// Inside the region every pixel starts as Gap and becomes Cover only where its centre
        /// falls in a cell. A null or empty list behaves like Blank.
        /// </summary>
        public static ErasePattern MosaicOf(Color cover, Color gap, List<Rect> cellsUser)
        {
            return new ErasePattern { Mosaic = true, Cover = cover, Gap = gap, CellsUser = cellsUser };
        }

        /// <summary>是否拿得出真正的细胞网格(镶砖底)。</summary>
        public bool TilesCells
        {
            // Without cells, BuildMask marks the whole region Cover and Gap is never used.
            get { return Mosaic && CellsUser != null && CellsUser.Count > 0; }
        }
    }
}
