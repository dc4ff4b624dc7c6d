/*
 * Pairs a block name with the entities written into that block's definition.
 */
using System.Collections.Generic;

namespace Rendering
{
    /// <summary>要写进 BLOCKS 段的一个块定义：块名与块内实体（坐标相对插入点）。</summary>
    internal sealed class DxfExportBlock
    {
        public string Name = "";
        public readonly List<DxfExportEntity> Entities = new List<DxfExportEntity>();
    }
}
