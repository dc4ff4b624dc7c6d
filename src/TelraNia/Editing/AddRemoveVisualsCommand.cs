/*
 * Keeps the record of an add or a remove of annotation visuals that has already happened on a
 * canvas. Undo does the opposite action and Redo repeats the original one, both against the same
 * canvas and the same items.
 */
using System.Collections.Generic;
using History;
using TelraNia;

namespace Editing
{
    /// <summary>标注对象加入或删除画布的撤销记录（动作已做完，撤销做反向）。</summary>
    public sealed class AddRemoveVisualsCommand : AnnotationUndoCommand
    {
        private readonly bool _added;
        private readonly List<BaseVisual> _items;
        private readonly DrawingCanvas _canvas;

        /// <param name="added">true: the items were added; false: they were removed.</param>
        public AddRemoveVisualsCommand(bool added, List<BaseVisual> items, DrawingCanvas canvas)
        {
            _added = added;
            // The caller's list is copied, so later changes to it don't alter what gets undone; a
            // null list gives an empty record.
            _items = new List<BaseVisual>(items ?? new List<BaseVisual>());
            _canvas = canvas;
        }

        public override void Undo() { if (_added) Remove(); else Add(); }
        public override void Redo() { if (_added) Add(); else Remove(); }

        private void Add()
        {
            foreach (var v in _items)
            {
                // Items already on the canvas (IndexOf ≥ 0) are skipped, so a repeated Add never
                // inserts a visual twice.
                if (v == null || _canvas.IndexOf(v) >= 0) continue;
                _canvas.AddVisual(v);
                v.Render();
            }
        }

        private void Remove()
        {
            foreach (var v in _items)
            {
                if (v == null) continue;
                // Selection is cleared before removal, so a visual brought back by a later Add
                // returns unselected.
                v.IsSelected = false;
                _canvas.RemoveVisual(v);
            }
        }
    }
}
