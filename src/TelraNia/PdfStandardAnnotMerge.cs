/*
 * Compares per-annotation snapshots taken at export with the standard annotations read back from a
 * PDF, and gives each one a merge state. Remote entries are indexed by their effective id
 * (ANNX_ID, or a /NM in the own key shape), and each baseline is looked up there. Local change is
 * judged from a caller-supplied current revision, and remote change from the entry's revision and
 * signature. Remote entries left unmatched become external additions. ApplyChoice only records a
 * conflict choice and BuildLog renders the decisions; visual objects are never touched here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelraNia
{
    /// <summary>
    /// 回读合并核心。签名式：
    /// 本地一方：<see cref="StdAnnotBaseline"/>（导出时每条注释的 id + rev + sig 快照）；
    /// 远端一方：<see cref="PdfAnnotEntry"/>（从回读 PDF 解析出来的标准注释）。
    /// 
    /// 匹配键是 /ANNX_ID；没有时退回自家 KeyId 形状的 /NM（<c>ANNX-</c> + 32 位十六进制）。
    /// </summary>
    public static class PdfStandardAnnotMerge
    {
        public static StdAnnotMergeResult Compare(
            IEnumerable<StdAnnotBaseline> baselines,
            IEnumerable<PdfAnnotEntry> remoteEntries,
            Func<StdAnnotBaseline, string> currentLocalRev)
        {
            var r = new StdAnnotMergeResult();
            // Null baselines and baselines with an empty Id are skipped and produce no decision.
            var bl = (baselines ?? Enumerable.Empty<StdAnnotBaseline>())
                .Where(b => b != null && b.Id.Length > 0).ToList();
            var remote = (remoteEntries ?? Enumerable.Empty<PdfAnnotEntry>()).ToList();
            // Only the first remote entry per id is indexed, and entries with no effective id are
            // never indexed; both kinds end up as ExternalNew below. Ids are compared
            // case-sensitively.
            var remoteById = new Dictionary<string, PdfAnnotEntry>();
            foreach (var e in remote)
            {
                var id = EffectiveId(e);
                if (!string.IsNullOrEmpty(id) && !remoteById.ContainsKey(id))
                    remoteById[id] = e;
            }
            // Holds every remote entry matched to a baseline; the second loop skips exactly these.
            var matchedNames = new HashSet<PdfAnnotEntry>();
            foreach (var base_ in bl)
            {
                PdfAnnotEntry hit = remoteById.TryGetValue(base_.Id, out var r2) ? r2 : null;
                // Without a callback every baseline counts as locally unchanged; a callback
                // returning null becomes "", which counts as changed unless Rev is "".
                var local = currentLocalRev == null ? base_.Rev : (currentLocalRev(base_) ?? "");
                bool localChanged = local != base_.Rev;
                if (hit != null) matchedNames.Add(hit);
                // The baseline is kept and counted, with no Remote set, and nothing is deleted.
                if (hit == null)
                {
                    r.Decisions.Add(new StdAnnotMergeDecision
                    {
                        State = StdAnnotMergeState.RemoteMissing,
                        Id = base_.Id, Baseline = base_, LocalRev = local,
                        Note = "远端文件里没有这条（可能被删除）；本地保留，不静默删除"
                    });
                    r.RemoteMissingCount++;
                    continue;
                }
                // Missing remote revision or signature values compare as "", and a difference in
                // either one marks the remote side as changed.
                bool remoteChanged = (hit.AnnotationRevision ?? "") != base_.Rev
                                     || (hit.AnnotationSignature ?? "") != base_.Sig;
                StdAnnotMergeState st; string note;
                // The two change flags give four states; only NoChange increments SilentCount,
                // while AdoptRemote and KeepLocal are counted only in Decisions.
                if (!localChanged && !remoteChanged)
                { st = StdAnnotMergeState.NoChange; note = "签名一致，静默合并为同一批"; }
                else if (!localChanged && remoteChanged)
                { st = StdAnnotMergeState.AdoptRemote; note = "本地未改、远端已改：采用远端"; }
                else if (localChanged && !remoteChanged)
                { st = StdAnnotMergeState.KeepLocal; note = "本地已改、远端未改：保留本地"; }
                else
                {
                    st = StdAnnotMergeState.Conflict;
                    note = "本地与远端都改过：必须选 本地 / 远端 / 两者都留";
                    r.ConflictCount++;
                }
                r.Decisions.Add(new StdAnnotMergeDecision
                {
                    State = st, Id = base_.Id, Baseline = base_, Remote = hit,
                    LocalRev = local, Note = note
                });
                if (st == StdAnnotMergeState.NoChange) r.SilentCount++;
            }
            // 外部新增：远端里没有被任何 baseline 匹配到的对象。
            foreach (var e in remote)
            {
                var id = EffectiveId(e);
                if (matchedNames.Contains(e)) continue;
                // The note tells the three sources apart: no effective id, an explicit ANNX_ID, or
                // an id taken from an own-shaped /NM.
                r.Decisions.Add(new StdAnnotMergeDecision
                {
                    State = StdAnnotMergeState.ExternalNew,
                    Id = id, Remote = e,
                    Note = string.IsNullOrEmpty(id)
                        ? "外部新增（无 /ANNX_ID 的标准注释）：导入为本地对象"
                        : (e.AnnotationId == id
                           ? "外部新增（有 /ANNX_ID 但本地无基线）：导入为本地对象"
                           : "外部新增（/NM 是自家 KeyId 形状但本地无基线）：导入为本地对象")
                });
                r.ExternalCount++;
            }
            return r;
        }

        public static string EffectiveId(PdfAnnotEntry e)
        {
            if (e == null) return "";
            // An explicit ANNX_ID always wins; /NM is used only when it has the own key shape, and
            // otherwise the result is "".
            if (!string.IsNullOrEmpty(e.AnnotationId)) return e.AnnotationId;
            var nm = e.Name ?? "";
            return IsOwnKeyShape(nm) ? nm : "";
        }

        /// <summary>本地 KeyId 形状判定：必须 ANNX- + 32 位十六进制，共 37 个字符。</summary>
        public static bool IsOwnKeyShape(string s)
        {
            // 5 prefix characters plus 32 hex digits make 37; the prefix is case-sensitive and the
            // hex digits may be either case.
            if (string.IsNullOrEmpty(s) || s.Length != 37 || !s.StartsWith("ANNX-", StringComparison.Ordinal)) return false;
            for (int i = 5; i < s.Length; i++)
            {
                char c = s[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// 冲突三选一应用。返回 true 表示已记下选择，非冲突判定返回 false。
        /// 不真正改可视化对象，由调用方根据判定去做合并动作。
        /// </summary>
        public static bool ApplyChoice(StdAnnotMergeDecision d, StdAnnotConflictChoice choice)
        {
            // Non-conflict decisions are left unchanged; for a conflict only Choice and Note are
            // updated, and the caller performs the actual merge.
            if (d == null || d.State != StdAnnotMergeState.Conflict) return false;
            d.Choice = choice;
            switch (choice)
            {
                case StdAnnotConflictChoice.KeepLocal:
                    d.Note = "用户选：保留本地；远端将被本地版本替换（已记入合并日志）";
                    return true;
                case StdAnnotConflictChoice.TakeRemote:
                    d.Note = "用户选：采用远端；本地对象被替换";
                    return true;
                case StdAnnotConflictChoice.KeepBoth:
                    d.Note = "用户选：两者都留；本地保留并新增远端副本";
                    return true;
            }
            return false;
        }

        /// <summary>生成日志文本。</summary>
        public static string BuildLog(IEnumerable<StdAnnotMergeDecision> decisions, string sourcePath, string outputPath, DateTime when)
        {
            var sb = new StringBuilder();
            sb.AppendLine("TelraNia 标准批注回读合并记录");
            sb.AppendLine("时间：" + when.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("本地文件：" + sourcePath);
            sb.AppendLine("合并输出：" + outputPath);
            sb.AppendLine("----------------------------------------");
            foreach (var d in decisions ?? Enumerable.Empty<StdAnnotMergeDecision>())
            {
                string ch = d.Choice.HasValue ? d.Choice.Value.ToString() : "-";
                // Page numbers are shown 1-based, taken from the baseline first, then from the
                // remote entry, and "-" when neither is present.
                string page = d.Baseline != null ? (d.Baseline.PageIndex + 1).ToString()
                              : (d.Remote != null ? (d.Remote.Page + 1).ToString() : "-");
                sb.AppendLine($"[{d.State}] 页 {page} / {d.Id} / 选择={ch} / {d.Note}");
            }
            return sb.ToString();
        }
    }
}
