using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Redaction;
using PdfSharp.Drawing;

namespace TelraNia
{
    public partial class MainWindow
    {
        // ---------- 绘制与换算函数之间按 ref 传递的上下文 ----------

        /// <summary>线性标注矢量绘制（DrawDimVec）：局部坐标系到场景的变换与端头尺寸。</summary>
        private struct DimDrawState
        {
            public XGraphics Graphics;
            public XPen DimensionPen;
            public XBrush DimensionBrush;
            public Matrix toScene;
            public double DimensionY, ArrowLength, ArrowWidth;
            public double ScaleX, ScaleY;
        }

        /// <summary>角度标注矢量绘制（DrawAngleDimVec）。</summary>
        private struct AngleDimDrawState
        {
            public AngleDimensionVisual Visual;
            public XGraphics Graphics;
            public XPen DimensionPen;
            public XBrush DimensionBrush;
            public double Radius, arrowDeg;
            public double ScaleX, ScaleY;
        }

        /// <summary>面积标注矢量绘制（DrawAreaDimVec）。</summary>
        private struct AreaDimensionDrawContext
        {
            public AreaDimensionVisual Visual;
            public XGraphics Graphics;
            public XBrush txtBr;
            public double ScaleX, ScaleY;
        }

        /// <summary>报告分段写字：是否被截断，以及正文可写到的底线。</summary>
        private struct ClipState
        {
            public bool clipped;
            public double contentBottom;
        }

        /// <summary>整页旋转时点的换算：方向与旋转前的页宽、页高。</summary>
        private struct RotateContext
        {
            public bool clockwise;
            public double oldW, oldH;
        }

        /// <summary>读某类对象的默认样式。</summary>
        private struct ItemContext
        {
            public string type;
        }

        // ---------- 编辑模型：多选、点数标记、选中手柄 ----------

        /// <summary>多选面板的共同属性（描边、填充、线宽、线型）能否用在该对象上。</summary>
        private static ObjectCompat CompatOf(BaseVisual v)
        {
            if (v == null || v.IsLocked) return ObjectCompat.None;
            if (v is PdfElementVisual || v is PastedImageVisual || v is EraseVisual || v is WatermarkVisual) return ObjectCompat.None;
            return ObjectCompat.Style;
        }

        /// <summary>全部页上的标注对象：其它页的缓存列表，加上当前页画布上的（当前页的缓存要到翻页才存回，可能已过时；PDF 自带对象除外）。</summary>
        private List<BaseVisual> EnumAllDocAnnots()
        {
            var seen = new HashSet<BaseVisual>();
            var result = new List<BaseVisual>();
            foreach (var pair in _pages.OrderBy(p => p.Key))
            {
                if (pair.Key < 0 || pair.Key == _currentPage || pair.Value == null) continue;
                foreach (var v in pair.Value)
                    if (v != null && !(v is PdfElementVisual) && seen.Add(v)) result.Add(v);
            }
            if (MainCanvas != null)
                foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                    if (!(v is PdfElementVisual) && seen.Add(v)) result.Add(v);
            return result;
        }

        /// <summary>全部页上的点数标记（页号 0 起）：其它页的缓存列表，加上当前页画布上的（当前页的缓存可能已过时）。</summary>
        private List<(int page, TallyVisual v)> EnumerateTallies()
        {
            var result = new List<(int page, TallyVisual v)>();
            var seen = new HashSet<TallyVisual>();
            foreach (var pair in _pages.OrderBy(p => p.Key))
            {
                if (pair.Key < 0 || pair.Key == _currentPage || pair.Value == null) continue;
                foreach (var t in pair.Value.OfType<TallyVisual>())
                    if (seen.Add(t)) result.Add((pair.Key, t));
            }
            if (MainCanvas != null)
                foreach (var t in MainCanvas.AllVisuals.OfType<TallyVisual>())
                    if (seen.Add(t)) result.Add((_currentPage, t));
            return result;
        }

        /// <summary>切换编辑组之后：选区里在新组不能选的对象取消选中，剩下的对象填进属性面板（都去掉了就清空选区）。</summary>
        private static void ApplySelectionStateForEditOrNarrow(MainWindow w)
        {
            var drop = w._selection.Where(v => !w.CanSelectVisual(v)).ToList();
            foreach (var v in drop)
            {
                v.IsSelected = false;
                v.Render();
                w._selection.Remove(v);
            }
            if (w._selection.Count > 0) w.FillPanel(w._selection[w._selection.Count - 1]);
            else if (drop.Count > 0) w.ClearSel(false);
            w.UpdateSelectionStatus();
        }

        /// <summary>图像文档的拭除撤销/重做：换上拭除前或拭除后的底图，OCR 参照跟着换。</summary>
        private void SwapBaseBitmap(BitmapSource bitmap)
        {
            if (bitmap == null) return;
            BgImage.Source = bitmap;
            _ocrDocRef = bitmap;
        }

        /// <summary>给选区里仍在画布上的对象重画选中框与手柄。</summary>
        private void ShowSelGripsForSelection()
        {
            foreach (var v in _selection)
            {
                if (VisualTreeHelper.GetParent(v) == null) continue;
                v.IsSelected = true;
                v.Render();
            }
        }
    }
}
