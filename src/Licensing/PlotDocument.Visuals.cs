using System.Collections.Generic;
using Rendering;
using TelraNia;

namespace Licensing
{
    internal sealed partial class PlotDocument
    {
        private CanvasTransform _geometry;
        private List<BaseVisual> _visuals;

        /// <summary>画布映射，第一次读取时由 PltImporter 建出（页边距 12）。</summary>
        public CanvasTransform Geometry
        {
            get { return _geometry ?? (_geometry = PltImporter.CreateTransform(this, 12.0)); }
        }

        /// <summary>轨迹与标签落成的图元，第一次读取时建出。</summary>
        public List<BaseVisual> Visuals
        {
            get { return _visuals ?? (_visuals = PltImporter.BuildVisuals(this, Geometry)); }
        }
    }
}
