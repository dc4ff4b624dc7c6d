/*
 * Wraps caller-supplied undo and redo delegates as a PDF-layer undo record tied to one page; a
 * null delegate makes that direction a no-op.
 */
using System;
using History;

namespace Editing
{
    /// <summary>
    /// PDF 层的通用撤销记录：撤销/重做动作换回整份 PDF 的字节快照等，不持有 pdfium 对象句柄。
    /// </summary>
    public class PdfActionCommand : PdfUndoCommand
    {
        private readonly Action _undo, _redo;

        public PdfActionCommand(int page, Action undo, Action redo)
        {
            Page = page;
            _undo = undo;
            _redo = redo;
        }

        public override void Undo() => _undo?.Invoke();
        public override void Redo() => _redo?.Invoke();
    }
}
