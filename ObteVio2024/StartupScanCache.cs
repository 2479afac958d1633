using System;
using System.Runtime.CompilerServices;

namespace ObteVio
{
    public struct StartupScanStamp : IEquatable<StartupScanStamp>
    {
        public StartupScanStamp(
            long handseed,
            int approxObjectCount,
            string drawingPath,
            bool openedViaBranchCustomerFlow)
        {
            Handseed = handseed;
            ApproxObjectCount = approxObjectCount;
            // Null paths become empty so equality and hashing never see null.
            DrawingPath = drawingPath ?? "";
            OpenedViaBranchCustomerFlow = openedViaBranchCustomerFlow;
        }

        public long Handseed { get; }
        public int ApproxObjectCount { get; }
        public string DrawingPath { get; }
        public bool OpenedViaBranchCustomerFlow { get; }

        public bool Equals(StartupScanStamp other)
        {
            return Handseed == other.Handseed
                && ApproxObjectCount == other.ApproxObjectCount
                && string.Equals(DrawingPath ?? "", other.DrawingPath ?? "", StringComparison.OrdinalIgnoreCase)
                && OpenedViaBranchCustomerFlow == other.OpenedViaBranchCustomerFlow;
        }

        public override bool Equals(object obj)
        {
            return obj is StartupScanStamp && Equals((StartupScanStamp)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Handseed.GetHashCode();
                hash = (hash * 397) ^ ApproxObjectCount;
                hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(DrawingPath ?? "");
                hash = (hash * 397) ^ OpenedViaBranchCustomerFlow.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(StartupScanStamp left, StartupScanStamp right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(StartupScanStamp left, StartupScanStamp right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// One cached startup scan per owning document. Results are cloned on store
    /// and read, so callers can mutate their working copy without aliasing the
    /// cache or changing a later reuse.
    /// </summary>
    public sealed class StartupScanCache<TOwner, TResult>
        where TOwner : class
        where TResult : class
    {
        private readonly Func<TResult, TResult> _clone;
        private readonly ConditionalWeakTable<TOwner, Entry> _entries =
            new ConditionalWeakTable<TOwner, Entry>();

        public StartupScanCache(Func<TResult, TResult> clone)
        {
            _clone = clone ?? throw new ArgumentNullException("clone");
        }

        public int ScanRuns { get; private set; }
        public int ScanReuses { get; private set; }

        public TResult GetOrScan(
            TOwner owner,
            StartupScanStamp? stamp,
            DateTime nowUtc,
            Func<TResult> scan,
            out bool reused)
        {
            reused = false;
            Entry entry;
            // A null stamp always scans and never stores, so a caller without a stamp cannot read
            // or refresh the cache.
            if (stamp.HasValue
                && _entries.TryGetValue(owner, out entry)
                && StartupScanReuse.CanReuse(entry.Stamp, entry.ScannedAtUtc, stamp.Value, nowUtc))
            {
                // A clone is handed out so the caller's edits never change the cached copy.
                var cachedCopy = _clone(entry.Result);
                ScanReuses++;
                reused = true;
                return cachedCopy;
            }

            ScanRuns++;
            // If scan throws, ScanRuns is already counted and the old entry is kept.
            var result = scan();
            if (stamp.HasValue)
            {
                var storedCopy = _clone(result);
                // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
                // first. Entries vanish once the owner is collected.
                _entries.Remove(owner);
                _entries.Add(owner, new Entry(stamp.Value, nowUtc, storedCopy));
            }
            // The caller gets the original result while the cache keeps a separate clone.
            return result;
        }

        private sealed class Entry
        {
            internal readonly StartupScanStamp Stamp;
            internal readonly DateTime ScannedAtUtc;
            internal readonly TResult Result;

            internal Entry(StartupScanStamp stamp, DateTime scannedAtUtc, TResult result)
            {
                Stamp = stamp;
                ScannedAtUtc = scannedAtUtc;
                Result = result;
            }
        }
    }

    /// <summary>
    /// Per-drawing, per-session gate for the welcome window. A key is marked
    /// only when the window is actually shown; the gate lives as long as the
    /// AutoCAD session.
    /// </summary>
    public sealed class WelcomeSessionGate
    {
        private readonly System.Collections.Generic.HashSet<string> _shown;

        public WelcomeSessionGate(System.Collections.Generic.IEqualityComparer<string> comparer)
        {
            _shown = new System.Collections.Generic.HashSet<string>(comparer);
        }

        public bool AlreadyShown(string key) => _shown.Contains(key);

        /// <returns>true the first time only.</returns>
        public bool TryMarkShown(string key) => _shown.Add(key);

        /// <summary>
        /// Runs the analysis unless the key was already shown, and marks the key
        /// only when the predicate decides to show.
        /// </summary>
        public bool Decide<T>(string key, Func<T> analyze, Func<T, bool> shouldShow, out T result)
        {
            // result is left at default when the key was already shown, so callers must check the
            // return value first.
            result = default(T);
            if (AlreadyShown(key)) return false;
            result = analyze();
            // A "don't show" decision leaves the key unmarked, so a later call analyzes again.
            if (!shouldShow(result)) return false;
            return TryMarkShown(key);
        }
    }

    /// <summary>
    /// Owns the 10-minute window within which a cached startup scan may be reused.
    /// </summary>
    public static class StartupScanReuse
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

        public static bool CanReuse(
            StartupScanStamp cached,
            DateTime scannedAtUtc,
            StartupScanStamp current,
            DateTime nowUtc)
        {
            var age = nowUtc - scannedAtUtc;
            // A negative age, from a clock moved backwards, refuses reuse; exactly ten minutes
            // still reuses.
            return cached == current && age >= TimeSpan.Zero && age <= MaxAge;
        }

        /// <summary>
        /// One window per drawing per AutoCAD session. Normalized to the full path
        /// without a trailing separator, so the same file reached by two spellings
        /// cannot double-show.
        /// </summary>
        public static string SessionKey(string drawingPath)
        {
            // All unnamed drawings share the single "Drawing" key.
            if (string.IsNullOrWhiteSpace(drawingPath)) return "Drawing";
            // Paths GetFullPath rejects fall back to the trimmed raw text, which may not match the
            // normalized key of the same file.
            try { return System.IO.Path.GetFullPath(drawingPath).TrimEnd('\\'); }
            catch { return drawingPath.Trim(); }
        }
    }
}
