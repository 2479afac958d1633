using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Pure, hostable Core logic for writing a panel group record: chunking the
    /// serialized group JSON, and a set-or-restore guard.
    /// </summary>
    public static class PanelGroupRecordWrite
    {
        /// <summary>
        /// Splits <paramref name="s"/> into <paramref name="maxChunk"/>-character chunks, the last possibly
        /// shorter. An empty or null <paramref name="s"/> yields one empty chunk.
        /// </summary>
        public static List<string> SplitIntoChunks(string? s, int maxChunk)
        {
            if (maxChunk < 1) throw new ArgumentOutOfRangeException(nameof(maxChunk));
            s ??= "";
            int n = s.Length;
            // The long arithmetic keeps n + maxChunk - 1 from overflowing int; e.g. n = 10,
            // maxChunk = 4 gives capacity 3.
            var list = new List<string>(Math.Max(1, (int)((n + (long)maxChunk - 1) / maxChunk)));
            // Callers always get at least one chunk, so an empty value is still written as one
            // piece.
            if (n == 0)
            {
                list.Add("");
                return list;
            }
            for (int i = 0; i < n; i += maxChunk)
                list.Add(s.Substring(i, Math.Min(maxChunk, n - i)));
            return list;
        }

        /// <summary>
        /// <c>set(next)</c>; if it throws, <paramref name="previous"/> is set again (best-effort)
        /// and the original exception is rethrown.
        /// </summary>
        public static void ReplaceOrRestore<T>(T previous, T next, Action<T> set)
        {
            try
            {
                set(next);
            }
            catch
            {
                // The set threw, so `next` never landed; restore the previous value.
                try { set(previous); } catch { /* best-effort */ }
                // A bare throw keeps the original exception and its stack, not one from the
                // restore attempt.
                throw;
            }
        }
    }
}
