/*
 * Lists the default style groups, each member tagged with a CodeLabel pair of template code and
 * Chinese label, so code, label and enum member can be looked up from one another.
 */
namespace Rendering
{
    /// <summary>
    /// 默认样式的二十组（MainWindow.InitDefs 的键）。Label 是组在界面和 _defs 里的中文名，
    /// Code 是模板文件（.annotpl）里写出的稳定标识；TemplateCodec 经 OptionCodec 互查。
    /// </summary>
    internal enum StyleGroup
    {
        /// <summary>
        /// Both strings of each pair are unique across the members, which a two-way lookup needs.
        /// </summary>
        [CodeLabel("line_group", "线型组")] LineGroup,
        [CodeLabel("hline_text", "横线文本")] HLineText,
        [CodeLabel("water_group", "水滴组")] WaterGroup,
        [CodeLabel("dim_linear", "线性标注")] DimLinear,
        [CodeLabel("dim_angle", "角度标注")] DimAngle,
        [CodeLabel("dim_area", "面积标注")] DimArea,
        [CodeLabel("poly_measure", "折线测量")] PolyMeasure,
        [CodeLabel("stamp", "图章")] Stamp,
        [CodeLabel("symbol", "符号")] Symbol,
        [CodeLabel("tally", "点数标记")] Tally,
        [CodeLabel("highlight_text", "高亮文本")] HighlightText,
        [CodeLabel("erase", "拭除")] Erase,
        [CodeLabel("text", "文本")] Text,
        [CodeLabel("line", "线段")] Line,
        [CodeLabel("rect", "矩形")] Rect,
        [CodeLabel("circle", "圆形")] Circle,
        [CodeLabel("ellipse", "椭圆")] Ellipse,
        [CodeLabel("freehand", "线条")] Freehand,
        [CodeLabel("polygon", "多边形")] Polygon,
        [CodeLabel("polyline", "折线")] Polyline,
    }
}
