/*
 * Plain data holder for a report cover's computed layout: text lines and their placement, optional
 * logo and signature boxes, and the signature label and name with a width limit.
 */
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace TelraNia
{
    /// <summary>对比报告封面的版面：正文起点与行、LOGO 框、审核签章框（单位 pt，原点左上）。</summary>
    internal sealed class CoverLayout
    {
        public double TextTop;
        public double TextMaxWidth;
        public readonly List<string> Lines = new List<string>();
        /// <summary>第一行是工程名（用大一号的字）。</summary>
        public bool FirstLineIsProject;
        public XRect? LogoBox;
        public XRect? SignBox;
        public string SignLabel = "";
        public string SignName = "";
        public double SignNameMaxWidth;
    }
}
