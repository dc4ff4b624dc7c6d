using System;
using System.Collections.Generic;
using System.Linq;
using TelraNia;

namespace History
{
    /// <summary>撤销记录改动的层：程序自己的标注对象，或 PDF 自带的内容。</summary>
    public enum EditLayer
    {
        Annotation,
        Pdf
    }

    /// <summary>
    /// 一条撤销/重做记录。动作在记入之前已经做完，记录只负责反向与重做。
    /// </summary>
    public abstract class UndoCommand
    {
        /// <summary>Page not bound yet; UndoManager binds it to the current page when the command is recorded.</summary>
        internal const int UnboundPage = int.MinValue;

        /// <summary>所属页（0 起）；负数表示不属于某一页。</summary>
        public int Page { get; set; } = UnboundPage;

        public abstract EditLayer Layer { get; }

        /// <summary>True when the command holds pdfium object handles, which die when the document is reloaded.</summary>
        public virtual bool IsHandleDependent => false;

        /// <summary>The PDF elements whose handles the command uses; null when it uses none.</summary>
        public virtual IEnumerable<PdfElementVisual> Touched => null;

        /// <summary>True when one of the Touched elements lost its handle or was bound under another document epoch.</summary>
        internal bool HandlesLost(int? documentEpoch)
            => Touched?.Any(v => v.PdfHandle == IntPtr.Zero || v.BoundEpoch != documentEpoch) ?? false;

        public abstract void Undo();
        public abstract void Redo();
    }

    /// <summary>标注层的撤销记录。</summary>
    public abstract class AnnotationUndoCommand : UndoCommand
    {
        /// <summary>改动跨越整份文档（多页），撤销时不要求先切到某一页。</summary>
        public bool WholeDocument { get; set; }

        public override EditLayer Layer => EditLayer.Annotation;
    }

    /// <summary>PDF 内容层的撤销记录（撤销/重做后要重绘 PDF 背景）。</summary>
    public abstract class PdfUndoCommand : UndoCommand
    {
        public override EditLayer Layer => EditLayer.Pdf;
    }
}
