using System;
using System.Collections.Generic;

namespace Rendering
{
    /// <summary>BLOCKS 段里读回的一个块定义。</summary>
    internal sealed class DxfBlock
    {
        public string Name = "";
        public readonly List<DxfEntity> Entities = new List<DxfEntity>();
    }

    /// <summary>DxfParser 的结果：模型空间实体、块定义、图纸单位与跳过的实体计数。</summary>
    internal sealed class DxfDocument
    {
        public readonly List<DxfEntity> Entities = new List<DxfEntity>();
        public readonly List<DxfBlock> Blocks = new List<DxfBlock>();
        /// <summary>$INSUNITS（0 = 未写）。</summary>
        public int InsUnits;
        /// <summary>没读的实体：实体名 → 个数。</summary>
        public readonly Dictionary<string, int> Skipped = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>LTYPE 表里有 ByBlock / ByLayer / Continuous 之外的线型。</summary>
        public bool HasCustomLinetypes;

        /// <summary>按名字找块（不分大小写），找不到返回 null。</summary>
        public DxfBlock FindBlock(string name)
        {
            if (name == null) return null;
            foreach (DxfBlock b in Blocks)
            {
                if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) return b;
            }
            return null;
        }

        internal void RecordSkipped(string kind)
        {
            int n;
            Skipped.TryGetValue(kind, out n);
            Skipped[kind] = n + 1;
        }
    }
}
