/*
 * Runs catalog sync jobs on the thread pool, allowing one run at a time through an interlocked
 * busy flag shared by the startup, manual and revocation entry points. Start arms a one-shot timer
 * that fires the startup sync. Each run passes through TryRun, RunAsync and Guard, so exceptions
 * and null reports become error entries in a SyncReport instead of escaping. A baseline set of
 * runnable name, version and digest keys lets DescribeChanges announce only versions that were not
 * present before. Dispose cancels the shared token and waits up to DisposeWait for an in-flight
 * run to release the busy flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>Fire-and-forget background sync.</summary>
    public sealed class SyncSchedule : IDisposable
    {
        /// <summary>
        /// ResolveBaseUri falls back to this for any environment value it does not match exactly.
        /// </summary>
        public static readonly Uri ProductionBaseUri = new Uri("https://platform.example/");
        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Minimum age used by RevocationsDue before another revocation fetch is due.
        /// </summary>
        public static readonly TimeSpan RevocationInterval = TimeSpan.FromHours(6);
        public static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// FormatSynced names at most this many versions and summarises the rest as a count.
        /// </summary>
        const int MaxNamedVersions = 5;
        /// <summary>
        /// Receives the force-revocations flag first, then the cancellation token.
        /// </summary>
        readonly Func<bool, CancellationToken, Task<SyncReport>> signed;
        readonly Func<CancellationToken, Task<SyncReport>> revocations;
        /// <summary>
        /// Optional; when null, startup and manual runs skip the dev stage and post no change
        /// announcements.
        /// </summary>
        readonly Func<CancellationToken, Task<SyncReport>> dev;
        readonly Func<IReadOnlyList<CatalogEntry>> refreshCatalog;
        /// <summary>
        /// Receives a message factory rather than text, so DescribeChanges, which refreshes the
        /// catalog and moves the baseline, runs only when the receiver invokes it; a null result
        /// means nothing new.
        /// </summary>
        readonly Action<Func<string>> post;
        readonly Action<string> log;
        /// <summary>
        /// One token shared by all runs and cancelled only in Dispose.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Guards baseline, startupTimer and the disposal check so Start and Dispose cannot
        /// interleave.
        /// </summary>
        readonly object gate = new object();
        Timer startupTimer;
        /// <summary>
        /// Keys of runnable entries as of the last Start or DescribeChanges; replaced wholesale,
        /// never edited in place.
        /// </summary>
        HashSet<string> baseline = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// 0 or 1; 1 while a run is in flight.
        /// </summary>
        int busy;
        int disposed;

        public SyncSchedule(
            RegistryClient client,
            Func<IReadOnlyList<CatalogEntry>> refreshCatalog,
            Action<Func<string>> post,
            Action<string> log)
            : this(
                (force, ct) => client.SyncAsync(ct, force),
                ct => client.RefreshRevocationsAsync(ct),
                null,
                refreshCatalog,
                post,
                log)
        {
            // The chained lambdas only capture client, so a null would otherwise surface later as
            // an error at the first sync; this check rejects it at construction.
            if (client == null) throw new ArgumentNullException(nameof(client));
        }

        /// <remarks>Internal test seam. Wires one sync action to each schedule.</remarks>
        internal SyncSchedule(
            Func<bool, CancellationToken, Task<SyncReport>> signed,
            Func<CancellationToken, Task<SyncReport>> revocations,
            Func<CancellationToken, Task<SyncReport>> dev,
            Func<IReadOnlyList<CatalogEntry>> refreshCatalog,
            Action<Func<string>> post,
            Action<string> log)
        {
            this.signed = signed ?? throw new ArgumentNullException(nameof(signed));
            this.revocations = revocations ?? throw new ArgumentNullException(nameof(revocations));
            this.dev = dev;
            this.refreshCatalog = refreshCatalog ?? throw new ArgumentNullException(nameof(refreshCatalog));
            this.post = post ?? throw new ArgumentNullException(nameof(post));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool HasDevMirror => dev != null;

        public void Start(IReadOnlyList<CatalogEntry> current, TimeSpan startupDelay, TimeSpan? devInterval)
        {
            // A dev interval is meaningless without a dev action, so it is dropped then.
            TimeSpan? interval = dev == null ? (TimeSpan?)null : devInterval;
            lock (gate)
            {
                // A second Start, or any Start after Dispose, does nothing.
                if (disposed != 0 || startupTimer != null) return;
                // Seeding from the current catalog keeps the first announcement from listing tools
                // that were already installed.
                baseline = Keys(current);
                // Timer rejects negative due times other than the infinite value, so a negative
                // delay means fire at once.
                if (startupDelay < TimeSpan.Zero)
                {
                    startupDelay = TimeSpan.Zero;
                }
                // The infinite period makes the timer fire once; the Task returned by the callback
                // is discarded.
                startupTimer = new Timer(_ => StartupThenArmAsync(interval), null, startupDelay, Timeout.InfiniteTimeSpan);
            }
        }

        async Task StartupThenArmAsync(TimeSpan? interval)
        {
            // TryStartupSync returns null when a run is already busy or the schedule is disposed,
            // so there is nothing to await.
            var first = TryStartupSync();
            if (first != null) await first.ConfigureAwait(false);
        }

        /// <summary>One signed sync at startup.</summary>
        public Task<SyncReport> TryStartupSync()
        {
            // Announces new versions only when a dev mirror exists and posts no summary.
            return TryRun("startup", ct => FullAsync(false, ct), dev != null, false);
        }

        /// <summary>One manual sync. Forces revocations.</summary>
        public Task<SyncReport> TrySyncNow()
        {
            // Forces a revocation refresh and always posts a summary.
            return TryRun("manual", ct => FullAsync(true, ct), dev != null, true);
        }

        public Task<SyncReport> TryRefreshRevocations()
        {
            // Revocations alone, with neither an announcement nor a summary.
            return TryRun("revocations", revocations, false, false);
        }

        public Task<SyncReport> TryDevTick()
        {
            return null;
        }

        async Task<SyncReport> FullAsync(bool forceRevocations, CancellationToken ct)
        {
            // Each stage is guarded separately, so a failed signed sync still lets the dev stage
            // run and both sets of errors merge into one report.
            var report = await Guard(c => signed(forceRevocations, c), ct).ConfigureAwait(false);
            if (dev != null)
            {
                report.Add(await Guard(dev, ct).ConfigureAwait(false));
            }
            return report;
        }

        Task<SyncReport> TryRun(string label, Func<CancellationToken, Task<SyncReport>> work, bool announce, bool summary)
        {
            // Claiming busy by compare-exchange makes an overlapping caller get null instead of
            // waiting for the current run.
            if (Volatile.Read(ref disposed) != 0 || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return null;
            // Dispose may have set the flag between the first read and the claim; releasing busy
            // lets its wait finish promptly.
            if (Volatile.Read(ref disposed) != 0)
            {
                Interlocked.Exchange(ref busy, 0);
                return null;
            }
            return RunAsync(label, work, announce, summary);
        }

        async Task<SyncReport> RunAsync(string label, Func<CancellationToken, Task<SyncReport>> work, bool announce, bool summary)
        {
            try
            {
                // Task.Run moves the work off the calling thread, including the timer thread;
                // Guard never throws, so report is never null.
                var report = await Task.Run(() => Guard(work, stop.Token)).ConfigureAwait(false);
                if (report.Errors.Count > 0)
                {
                    // The full error count is logged but only the first three messages.
                    SafeLog("Leaf tool sync (" + label + "): " + report.Errors.Count + " error(s): " + string.Join("; ", report.Errors.Take(3)));
                }
                // Example: 2 downloaded and 0 removed posts an announcement; a run that only
                // reports unchanged entries posts nothing.
                if (announce && report.Downloaded + report.Removed > 0)
                {
                    SafePost(DescribeChanges);
                }
                if (summary)
                {
                    SafePost(() => FormatSummary(report));
                }
                return report;
            }
            finally
            {
                // Released in finally so no failure can leave later runs locked out.
                Interlocked.Exchange(ref busy, 0);
            }
        }

        /// <summary>
        /// Exceptions, including cancellation through the token, and null reports all become a
        /// report holding a single error.
        /// </summary>
        static async Task<SyncReport> Guard(Func<CancellationToken, Task<SyncReport>> work, CancellationToken ct)
        {
            try
            {
                var report = await work(ct).ConfigureAwait(false);
                if (report != null)
                {
                    return report;
                }
                var empty = new SyncReport();
                empty.Error("sync returned no report");
                return empty;
            }
            catch (Exception e)
            {
                var failed = new SyncReport();
                failed.Error(e.GetType().Name + ": " + e.Message);
                return failed;
            }
        }

        /// <remarks>Internal test seam: updates the baseline and describes newly synced tool versions.</remarks>
        internal string DescribeChanges()
        {
            // The catalog is refreshed outside the lock; a null result is treated as empty.
            var catalog = refreshCatalog() ?? Array.Empty<CatalogEntry>();
            List<string> versions;
            lock (gate)
            {
                // Example: baseline holds "Foo 1.0 abc"; the catalog has Foo 1.0 abc, Foo 1.1 def
                // and a non-runnable Bar 2.0, giving ["Foo 1.1"]. Distinct merges one name and
                // version that appears with two digests.
                versions = catalog
                    .Where(e => e != null && e.Runnable && !baseline.Contains(Key(e)))
                    .Select(e => e.Name + " " + e.Version)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(s => s, StringComparer.Ordinal)
                    .ToList();
                // Rebuilding from the current catalog drops removed tools, so a tool that returns
                // later is announced again.
                baseline = Keys(catalog);
            }
            return FormatSynced(versions);
        }

        public static string FormatSynced(IReadOnlyList<string> versions)
        {
            // Example: seven versions give the first five names, then " and 2 more".
            if (versions == null || versions.Count == 0) return null;
            var first = "Leaf tools synced: " + string.Join(", ", versions.Take(MaxNamedVersions));
            return versions.Count <= MaxNamedVersions ? first : first + " and " + (versions.Count - MaxNamedVersions) + " more";
        }

        public static string FormatSummary(SyncReport report) =>
            "Leaf tools: " + report.Downloaded + " downloaded, " + report.Unchanged + " unchanged, " +
            report.Removed + " removed, " + report.Errors.Count + " errors";

        /// <summary>
        /// Due after six hours, or when lastFetched lies more than five minutes ahead of now, which
        /// a backward clock change can cause.
        /// </summary>
        public static bool RevocationsDue(DateTimeOffset lastFetched, DateTimeOffset now) =>
            now - lastFetched >= RevocationInterval || lastFetched - now > TimeSpan.FromMinutes(5);

        static HashSet<string> Keys(IEnumerable<CatalogEntry> entries) =>
            new HashSet<string>((entries ?? Enumerable.Empty<CatalogEntry>()).Where(e => e != null && e.Runnable).Select(Key), StringComparer.Ordinal);

        /// <summary>
        /// The digest is part of the key, so a republished package with the same name and version
        /// counts as new.
        /// </summary>
        static string Key(CatalogEntry entry) => entry.Name + " " + entry.Version + " " + entry.PackageDigest;

        /// <summary>
        /// Failures in post or log are swallowed so they cannot fail a run whose sync already
        /// finished.
        /// </summary>
        void SafePost(Func<string> message)
        {
            try
            {
                post(message);
            }
            catch (Exception e)
            {
                SafeLog("Leaf tool sync: post failed: " + e.GetType().Name);
            }
        }

        void SafeLog(string message)
        {
            try
            {
                log(message);
            }
            catch (Exception)
            {
            }
        }

        /// <remarks>Explicit non-production environment override.</remarks>
        public static Uri ResolveBaseUri(Func<string, string> environment, Action<string> log = null)
        {
            try
            {
                // Only this exact string selects staging; any other value, a missing value or a
                // failing lookup gives production.
                if (environment?.Invoke("LEAF_PLATFORM_ORIGIN") == "https://platform-staging.example")
                {
                    return new Uri("https://platform-staging.example");
                }
            }
            catch (Exception)
            {
            }
            return ProductionBaseUri;
        }

        public void Dispose()
        {
            lock (gate)
            {
                // The exchange makes Dispose run once; holding gate stops Start from creating a
                // timer afterwards.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                startupTimer?.Dispose();
            }
            try
            {
                // Cancel can throw an AggregateException from registered callbacks; only the inner
                // exception type is logged.
                stop.Cancel();
            }
            catch (AggregateException e)
            {
                SafeLog("Leaf tool sync: cancel failed: " + e.InnerException?.GetType().Name);
            }
            // Polls busy for up to DisposeWait, then returns even if the run is still going,
            // logging that it did not stop.
            if (!SpinWait.SpinUntil(() => Volatile.Read(ref busy) == 0, DisposeWait))
            {
                SafeLog("Leaf tool sync: in-flight sync did not stop within " + DisposeWait.TotalSeconds + " s");
            }
        }
    }
}
