using System.Collections.Generic;
using System.Linq;

namespace TelraNia
{
    /// <summary>
    /// 导出侧
    /// 保存时写出的那一份注释签名。远端回读时用它来区分三种事：
    /// 文件里没动，静默合并；
    /// 只有远端动了，静默采纳；
    /// 两边都动了，必须把选择权交还用户。
    /// </summary>
    public sealed class StdAnnotBaseline
    {
        /// <summary>
        /// Matched against PdfStandardAnnotMerge.EffectiveId of each remote entry. Compare drops
        /// baselines whose Id is empty.
        /// </summary>
        public string Id = "";
        /// <summary>该对象进入导出文件时的修订号。</summary>
        public string Rev = "";
        /// <summary>
        /// 该对象写进导出文件时的签名。
        /// 远端文件里该条对象还在且签名相同 ⇒ 未改。
        /// </summary>
        public string Sig = "";
        /// <summary>
        /// Zero-based; the merge log prints it plus one.
        /// </summary>
        public int PageIndex;
        /// <summary>导出时的可视化对象快照。</summary>
        public BaseVisual Visual;
        /// <summary>透传便于定位。</summary>
        public string Subtype = "";
        public string Subject = "";
    }

    /// <summary>合并判定，每个对象恰一种。</summary>
    public enum StdAnnotMergeState
    {
        /// <summary>本地未改 / 远端未改 — 签名匹配，静默合并。</summary>
        NoChange,
        /// <summary>本地未改 / 远端已改 — 采纳远端，替换本地并记录。</summary>
        AdoptRemote,
        /// <summary>本地已改 / 远端未改 — 保留本地，不动。</summary>
        KeepLocal,
        /// <summary>本地已改 / 远端已改 — 必须用户三选一。</summary>
        Conflict,
        /// <summary>baseline 中的对象在远端文件里不见了 — 记录但不静默复活。</summary>
        RemoteMissing,
        /// <summary>远端新增（无 baseline）— 导入为本地对象。</summary>
        ExternalNew,
    }

    /// <summary>
    /// 冲突时的三种处理：本地赢 / 远端赢 / 两条都留。
    /// </summary>
    public enum StdAnnotConflictChoice
    {
        KeepLocal,
        TakeRemote,
        KeepBoth,
    }

    /// <summary>一条合并判定，只记录结论。</summary>
    public sealed class StdAnnotMergeDecision
    {
        public StdAnnotMergeState State;
        /// <summary>
        /// For ExternalNew this may be empty when the entry has neither /ANNX_ID nor an own-shaped
        /// /NM.
        /// </summary>
        public string Id = "";
        public StdAnnotBaseline Baseline;          // NoChange/AdoptRemote/KeepLocal/Conflict/RemoteMissing
        public PdfAnnotEntry Remote;               // 可为 null（RemoteMissing）
        /// <summary>冲突时用户选择。非冲突恒为 null。</summary>
        public StdAnnotConflictChoice? Choice;
        public string Note = "";                   // 面板展示
        /// <summary>本地一方当前修订号，仅供记录。</summary>
        public string LocalRev = "";
        public bool IsConflict => State == StdAnnotMergeState.Conflict;
    }

    public sealed class StdAnnotMergeResult
    {
        /// <summary>
        /// Counts NoChange only; AdoptRemote and KeepLocal add to no counter here.
        /// </summary>
        public int SilentCount; // 直接合
        public int ConflictCount;
        public int ExternalCount; // 远端新增
        public int RemoteMissingCount;
        /// <summary>
        /// Filters Decisions again on each enumeration, so it also shows decisions added after the
        /// result was built.
        /// </summary>
        public IEnumerable<StdAnnotMergeDecision> Conflicts => Decisions.Where(c => c.IsConflict);
        public List<StdAnnotMergeDecision> Decisions = new List<StdAnnotMergeDecision>();
        public string Error = "";
    }
}
