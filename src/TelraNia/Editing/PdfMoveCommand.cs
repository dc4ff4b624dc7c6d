/*
 * Replays a uniform translation of PDF element visuals: Undo moves them by the negated canvas
 * delta and Redo by the delta itself. Each replay writes the move into the PDF using the stored
 * canvas-to-PDF scales and the page's current rotation, then marks the page dirty.
 */
using System.Collections.Generic;
using System.Windows;
using History;
using TelraNia;

namespace Editing
{
    /// <summary>PDF 对象整体平移的撤销记录：按画布位移把对象移回/移去，并写回 PDF。</summary>
    public sealed class PdfMoveCommand : PdfUndoCommand
    {
        private readonly List<PdfElementVisual> _items;
        private readonly Vector _delta;
        private readonly double _scaleX, _scaleY;
        private readonly PdfElementManager _manager;

        public PdfMoveCommand(List<PdfElementVisual> items, Vector delta, double scaleX, double scaleY, PdfElementManager manager, int page)
        {
            // The caller's list is copied; null gives an empty record.
            _items = new List<PdfElementVisual>(items ?? new List<PdfElementVisual>());
            _delta = delta;
            _scaleX = scaleX;
            _scaleY = scaleY;
            _manager = manager;
            Page = page;
        }

        public override bool IsHandleDependent => true;
        public override IEnumerable<PdfElementVisual> Touched => _items;

        public override void Undo() => MoveBy(-_delta);
        public override void Redo() => MoveBy(_delta);

        private void MoveBy(Vector d)
        {
            // Rotation is read at replay time rather than stored, and falls back to 0 when there
            // is no manager.
            int rotation = _manager?.GetPageRotation(Page) ?? 0;
            foreach (var v in _items)
            {
                // Move only accumulates the canvas offset; ApplyMoveToPdf writes it into the object's matrix.
                v.Move(d, null);
                v.ApplyMoveToPdf(_scaleX, _scaleY, rotation);
            }
            _manager?.MarkPageDirty(Page);
        }
    }
}
