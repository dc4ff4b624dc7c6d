/*
 * Holds per-job outcomes of a PDF batch run and tallies them; every row not marked Ok, cancelled
 * rows included, counts as a failure.
 */
using System.Collections.Generic;
using PdfTools;

namespace Rendering
{
    internal sealed class JobResult
    {
        public PdfJob Job;
        public bool Ok;
        public string Message = "";
        public bool Cancelled;
        public AuditRecord Audit;
    }

    internal sealed class JobBatch
    {
        public readonly List<JobResult> Rows = new List<JobResult>();

        public int OkCount { get { int count = 0; foreach (var row in Rows) if (row.Ok) count++; return count; } }
        public int FailCount { get { return Rows.Count - OkCount; } }
        /// <summary>
        /// An empty batch reports AllOk as true.
        /// </summary>
        public bool AllOk { get { return FailCount == 0; } }
    }
}
