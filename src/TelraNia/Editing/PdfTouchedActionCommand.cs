/*
 * Extends the generic PDF action record with the list of element visuals that its delegates
 * change, and reports IsHandleDependent as true.
 */
using System;
using System.Collections.Generic;
using TelraNia;

namespace Editing
{
    /// <summary>
    /// PDF 层的撤销记录，动作直接改动所列 PDF 对象（经其 pdfium 句柄）；文档重新载入后句柄失效，记录随之作废。
    /// </summary>
    public sealed class PdfTouchedActionCommand : PdfActionCommand
    {
        private readonly List<PdfElementVisual> _touched;

        public PdfTouchedActionCommand(int page, Action undo, Action redo, List<PdfElementVisual> touched)
            : base(page, undo, redo)
        {
            // The list is kept by reference, not copied, so later changes the caller makes to it
            // show through Touched.
            _touched = touched;
        }

        public override bool IsHandleDependent => true;
        public override IEnumerable<PdfElementVisual> Touched => _touched;
    }
}
