using System;
using System.Collections.Generic;
using History;

namespace TelraNia
{
    /// <summary>
    /// 撤销/重做历史：标注层与 PDF 层的记录排在同一条时间线上。
    /// 记录在动作做完之后记入；新记录清空重做栈。
    /// </summary>
    internal sealed class UndoManager
    {
        private readonly Func<PdfElementManager> _manager;
        private readonly Func<int> _currentPage;
        private readonly List<UndoCommand> _undo = new List<UndoCommand>();
        private readonly List<UndoCommand> _redo = new List<UndoCommand>();
        // The PDF manager and its visual generation each handle-dependent record was made against; its handles live only
        // as long as both (a reload that replaces the element visuals, e.g. ReinitFromBytes, starts a new generation).
        private readonly Dictionary<UndoCommand, (PdfElementManager m, int gen)> _recordedWith = new Dictionary<UndoCommand, (PdfElementManager m, int gen)>();

        public UndoManager(Func<PdfElementManager> manager, Func<int> currentPage)
        {
            _manager = manager;
            _currentPage = currentPage;
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public UndoCommand Peek() => _undo.Count > 0 ? _undo[_undo.Count - 1] : null;
        public UndoCommand PeekRedo() => _redo.Count > 0 ? _redo[_redo.Count - 1] : null;

        /// <summary>记入一条已做完的标注改动。整份文档的改动不属于某一页；其余记录未指定页时归当前页。</summary>
        public void TryExecute(AnnotationUndoCommand cmd)
        {
            if (cmd == null) return;
            if (cmd.WholeDocument) cmd.Page = -1;
            Push(cmd);
        }

        /// <summary>记入一条已做完的 PDF 内容改动。</summary>
        public void Record(PdfUndoCommand cmd)
        {
            if (cmd == null) return;
            Push(cmd);
        }

        private void Push(UndoCommand cmd)
        {
            if (cmd.Page == UndoCommand.UnboundPage) cmd.Page = _currentPage != null ? _currentPage() : -1;
            if (cmd.IsHandleDependent) { var m = _manager?.Invoke(); _recordedWith[cmd] = (m, m?.Generation ?? 0); }
            _undo.Add(cmd);
            foreach (var r in _redo) _recordedWith.Remove(r);
            _redo.Clear();
        }

        /// <summary>撤销栈顶的 <paramref name="cmd"/>（由 Peek 取得），并把它移到重做栈。</summary>
        public void UndoOne(UndoCommand cmd)
        {
            if (cmd == null || Peek() != cmd) return;
            _undo.RemoveAt(_undo.Count - 1);
            if (IsStale(cmd)) { _recordedWith.Remove(cmd); return; }
            cmd.Undo();
            _redo.Add(cmd);
        }

        /// <summary>重做重做栈顶的 <paramref name="cmd"/>（由 PeekRedo 取得），并把它移回撤销栈。</summary>
        public void RedoOne(UndoCommand cmd)
        {
            if (cmd == null || PeekRedo() != cmd) return;
            _redo.RemoveAt(_redo.Count - 1);
            if (IsStale(cmd)) { _recordedWith.Remove(cmd); return; }
            cmd.Redo();
            _undo.Add(cmd);
        }

        // A handle-dependent record made against another PDF manager or visual generation than the current one, or one of
        // whose elements lost its handle or was bound under another document epoch (a reload that did not re-bind it),
        // points into a released document.
        private bool IsStale(UndoCommand cmd)
        {
            if (!cmd.IsHandleDependent || !_recordedWith.TryGetValue(cmd, out var r)) return false;
            var m = _manager?.Invoke();
            return !ReferenceEquals(r.m, m) || r.gen != (m?.Generation ?? 0) || cmd.HandlesLost(m?.DocumentEpoch);
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
            _recordedWith.Clear();
        }

        /// <summary>PDF 重新载入后，丢弃所有持有 pdfium 对象句柄的记录（句柄已失效）。</summary>
        public void PurgeHandleDependent()
        {
            _undo.RemoveAll(c => c.IsHandleDependent);
            _redo.RemoveAll(c => c.IsHandleDependent);
            _recordedWith.Clear();
        }
    }
}
