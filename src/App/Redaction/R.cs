using System.Collections.Generic;
using Rendering;
using TelraNia;

namespace App.Redaction
{
    /// <summary>读入的 SVG 落成的画布：图纸映射（原点 0、画布取图纸 pt 尺寸）与可编辑图元。</summary>
    internal sealed class R
    {
        public CanvasTransform Geometry;
        public List<BaseVisual> Visuals;
    }
}
