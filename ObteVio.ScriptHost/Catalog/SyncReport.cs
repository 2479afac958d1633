using System.Collections.Generic;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>What one registry sync did: packages downloaded, left as they were, removed, and the errors met.</summary>
    public sealed class SyncReport
    {
        private readonly List<string> errors = new List<string>();
        public int Downloaded { get; set; }
        public int Unchanged { get; set; }
        public int Removed { get; set; }
        public IReadOnlyList<string> Errors => errors;
        public void Error(string message) { errors.Add(message); }
        /// <summary>Merges another report's counts and errors into this one.</summary>
        public void Add(SyncReport other)
        {
            if (other == null) return;
            Downloaded += other.Downloaded; Unchanged += other.Unchanged; Removed += other.Removed;
            errors.AddRange(other.errors);
        }
    }
}
