using TelraNia;

namespace Licensing
{
    // DXF 对比项带着两侧的原对象（FromB = 该对象取自 B 图）。
    internal sealed partial class DiffItem
    {
        public BaseVisual DxfA, DxfB;
        public bool DxfAFromB, DxfBFromB;
    }
}
