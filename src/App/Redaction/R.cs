using System.Collections.Generic;
using Rendering;
using TelraNia;

namespace App.Redaction
{
    /// <summary>读入的 SVG 落成的画布：图纸映射（原点 0、画布取图纸 pt 尺寸）与可编辑图元。</summary>
    internal sealed class R
    {
        public CanvasTransform Geometry;
        public SvgDocument Model;
        private List<BaseVisual> _visuals;

        /// <summary>图元在第一次读取时建出（图元是 DrawingVisual，要在界面线程上建；解析可在后台跑）。</summary>
        public List<BaseVisual> Visuals
        {
            get { return _visuals ?? (_visuals = VisualImporter.ToVisuals(Model)); }
        }
    }
}
