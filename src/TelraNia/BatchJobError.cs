using System;

namespace TelraNia
{
    /// <summary>A batch job file or one of its jobs is not usable; the message says which and why.</summary>
    public sealed class BatchJobError : Exception
    {
        public BatchJobError(string message) : base(message) { }
    }
}
