/*
 * Puts back the colour state of PDF element visuals on undo or redo. Each direction holds one
 * snapshot tuple per element, and Apply writes that tuple onto the visual and re-renders it. It
 * then marks the page dirty through the manager and runs the refresh callback. Because it works on
 * live element objects, it reports itself as handle-dependent and lists the elements of the before
 * snapshot as touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using History;
using TelraNia;

namespace Editing
{
    /// <summary>
    /// PDF 对象改色的撤销记录：每个对象一份改前/改后快照（描边色、填充色、不透明度、描边可见、填充可见），
    /// 撤销/重做时写回对象，随后的背景刷新把颜色写进 PDF。
    /// </summary>
    public sealed class PdfColorChangeCommand : PdfUndoCommand
    {
        private readonly List<(PdfElementVisual el, Color stroke, Color fill, double op, bool strokeVisible, bool fillVisible)> _before, _after;
        private readonly PdfElementManager _manager;
        private readonly Action _refresh;

        public PdfColorChangeCommand(List<(PdfElementVisual, Color, Color, double, bool, bool)> before,
            List<(PdfElementVisual, Color, Color, double, bool, bool)> after, PdfElementManager manager, int page, Action refresh)
        {
            // Both lists are copied, so the caller may reuse its own lists; null becomes an empty
            // list, and Apply then only marks the page and refreshes.
            _before = new List<(PdfElementVisual, Color, Color, double, bool, bool)>(before ?? new List<(PdfElementVisual, Color, Color, double, bool, bool)>());
            _after = new List<(PdfElementVisual, Color, Color, double, bool, bool)>(after ?? new List<(PdfElementVisual, Color, Color, double, bool, bool)>());
            _manager = manager;
            _refresh = refresh;
            Page = page;
        }

        public override bool IsHandleDependent => true;
        public override IEnumerable<PdfElementVisual> Touched => _before.Select(s => s.el);

        public override void Undo() => Apply(_before);
        public override void Redo() => Apply(_after);

        private void Apply(List<(PdfElementVisual el, Color stroke, Color fill, double op, bool strokeVisible, bool fillVisible)> snaps)
        {
            foreach (var s in snaps)
            {
                // Null entries are skipped, so one missing element doesn't stop the rest from
                // being restored.
                if (s.el == null) continue;
                s.el.NewStrokeColor = s.stroke;
                s.el.NewFillColor = s.fill;
                s.el.ElemOpacity = s.op;
                s.el.HasStroke = s.strokeVisible;
                s.el.HasFill = s.fillVisible;
                // ColorChanged makes the next ApplyEdits write the colours into the PDF object.
                s.el.ColorChanged = true;
                s.el.Render();
            }
            // The page is marked only after every element has been written, and the refresh
            // callback runs last, after that mark; a null manager or callback is simply skipped.
            _manager?.MarkPageDirty(Page);
            _refresh?.Invoke();
        }
    }
}
