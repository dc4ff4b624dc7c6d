/*
 * Wraps two caller-supplied delegates as an annotation undo record: Undo and Redo just run them,
 * and a null delegate makes that direction do nothing.
 */
using System;
using History;

namespace Editing
{
    /// <summary>标注层的通用撤销记录：一对已捕获好状态的撤销/重做动作。</summary>
    public sealed class AnnotationActionCommand : AnnotationUndoCommand
    {
        private readonly Action _undo, _redo;

        public AnnotationActionCommand(Action undo, Action redo)
        {
            _undo = undo;
            _redo = redo;
        }

        public override void Undo() => _undo?.Invoke();
        public override void Redo() => _redo?.Invoke();
    }
}
