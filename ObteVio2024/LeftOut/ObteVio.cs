/*
 * Checks a release feed for a newer plugin version, tells the AutoCAD user about it, and downloads
 * release assets checked against a published size and SHA-256. UpdateChecker runs the check on the
 * thread pool. It reports a staged update that did not load, using outcome and loader files under
 * the user payload root. It then fetches the feed with size and time bounds and caches the chosen
 * release in static fields, which the tray item, bubble and dialog read later from AutoCAD's Idle
 * event. Settings keep the last check time, a skipped version and a pending version between
 * sessions. UpdateDownloader streams an asset into a new file under a cap taken from AssetDigest,
 * reopens it read-only, and hands it out as a VerifiedDownload only after UpdateAssetIntegrity
 * confirms its size and hash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using ObteVio.Core;
using ObteVio.Properties;
using Test1.Telemetry;

namespace ObteVio
{
    // Checks the release feed in the background and surfaces an available update
    // through a status bar tray item, or on the command line when that fails.
    internal static class UpdateChecker
    {
        /// <summary>
        /// Hours that must pass since Settings.Default.LastUpdateCheck before an automatic check
        /// proceeds. Manual checks ignore it. At zero, the early return happens only when the
        /// stored time is later than the current UTC time.
        /// </summary>
        private const int DefaultCheckIntervalHours = 0;
        /// <summary>
        /// Serializes the timestamp write and Settings save done by the background check.
        /// </summary>
        private static readonly object _settingsLock = new object();
        /// <summary>
        /// The cached release fields are filled by CheckForUpdateAsync on a pool thread and read
        /// later by ShowUpdateDialog. _cachedAvailableVersion doubles as the sign that a release
        /// has been cached, since the dialog returns early while it is null.
        /// </summary>
        private static string _cachedCurrentVersion;
        private static string _cachedAvailableVersion;
        private static string _cachedReleaseName;
        private static string _cachedReleaseNotes;
        private static string _cachedDownloadUrl;
        private static string _cachedUpdateZipUrl;
        private static AssetDigest _cachedMsiDigest;
        private static AssetDigest _cachedUpdateZipDigest;
        private static string _cachedReleasePageUrl;
        /// <summary>
        /// Created once by EnsureTrayItem and kept for the process lifetime, so later notifications
        /// reuse the same status bar entry.
        /// </summary>
        private static TrayItem _trayItem;
        /// <summary>
        /// Zero until the first staged-not-loaded notice is written, then set to one by
        /// Interlocked.CompareExchange, so at most one such notice and telemetry event is produced
        /// per process.
        /// </summary>
        private static int _stagedNotLoadedReported;

        // Entry point - fires a background check but does not block the caller.
        public static void CheckInBackground()
        {
            // Setting LEAF_SKIP_UPDATE_CHECK to exactly "1" disables the automatic check; the
            // comparison is ordinal, so values such as " 1" or "true" do not count. CheckNow does
            // not consult this variable.
            if (string.Equals(
                    Environment.GetEnvironmentVariable("LEAF_SKIP_UPDATE_CHECK"),
                    "1", StringComparison.Ordinal))
                return;

            // The returned task is not observed, so every exception is caught inside the lambda
            // and dropped.
            Task.Run(async () =>
            {
                try { await CheckForUpdateAsync(forceDialog: false).ConfigureAwait(false); }
                catch (Exception) { /* never crash the plugin over an update check */ }
            });
        }

        // Manual re-check requested by the user (e.g. from a menu item).
        public static void CheckNow()
        {
            // Unlike the automatic path, a failure here is shown to the user on the command line
            // with the exception message.
            Task.Run(async () =>
            {
                try { await CheckForUpdateAsync(forceDialog: true).ConfigureAwait(false); }
                catch (Exception ex) { WriteToCommandLine("Update check failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Returns whatever TryParse makes of the outcome text. That text is null when the file is
        /// missing, larger than 4096 bytes or unreadable.
        /// </summary>
        internal static UpdateOutcomeRecord ReadUpdateOutcome()
        {
            return UpdateOutcomeRecord.TryParse(ReadUpdateOutcomeText());
        }

        /// <summary>
        /// Records what the last staging produced, so a later startup can tell whether the staged
        /// version actually loaded. The record is written to a uniquely named temp file and then
        /// swapped into update-outcome.json, so a reader never sees a half-written record.
        /// </summary>
        internal static void WritePayloadUpdateOutcome(
            Version staged,
            RetireLegacyResult retirement)
        {
            string root = UpdatePayloadPlan.UserPayloadRoot;
            // The GUID in "N" format keeps concurrent writers from colliding on the temp name.
            string tmp = Path.Combine(root, "update-outcome." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // MissingYears is copied into a new array, so later changes to the retirement
                // result's collection do not alter the record.
                File.WriteAllText(tmp, UpdateOutcomeRecord.Serialize(new UpdateOutcomeRecord {
                    StagedVersion = staged,
                    ProgramFilesCopy = retirement.Blocked
                        ? ProgramFilesCopyOutcome.MigrationBlocked
                        : ProgramFilesCopyOutcome.Unobserved,
                    MissingYears = new List<int>(retirement.MissingYears).ToArray(),
                    AtUtc = DateTime.UtcNow
                }));
                // File.Replace needs an existing destination and File.Move fails on one, hence the
                // branch. After a successful swap the temp file is gone, so the finally block
                // removes it only when writing or swapping failed.
                string dest = Path.Combine(root, "update-outcome.json");
                if (File.Exists(dest))
                    File.Replace(tmp, dest, null);
                else
                    File.Move(tmp, dest);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private static string ReadUpdateOutcomeText()
        {
            try {
                // Defaults to the bundle folder under roaming AppData. It switches to the payload
                // root only when an outcome file exists there, so the payload copy wins when both
                // are present.
                string root = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
                string payloadOutcome = Path.Combine(UpdatePayloadPlan.UserPayloadRoot,
                    "update-outcome.json");
                if (File.Exists(payloadOutcome))
                    root = Path.GetDirectoryName(payloadOutcome);
                string path = Path.Combine(root, "update-outcome.json");
                using (var outcomeStream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite)) {
                    // Files over 4096 bytes are refused before reading. The length is checked
                    // again after reading because FileShare.ReadWrite lets another writer grow the
                    // file meanwhile.
                    if (outcomeStream.Length > 4096) return null;
                    byte[] bytes = new byte[4096];
                    int used = 0;
                    // Loops because Read may return fewer bytes than asked; it stops at end of
                    // file or when the buffer is full.
                    while (used < bytes.Length) {
                        int count = outcomeStream.Read(bytes, used, bytes.Length - used);
                        if (count == 0) break;
                        used += count;
                    }
                    if (outcomeStream.Length > 4096) return null;
                    // StreamReader takes the encoding from a byte order mark and otherwise decodes
                    // as UTF-8. Any exception in the method, including a missing file, yields
                    // null.
                    using (var reader = new StreamReader(new MemoryStream(bytes, 0, used)))
                        return reader.ReadToEnd();
                }
            } catch { return null; }
        }

        /// <summary>
        /// Writes at most one startup notice saying a staged update did not load. The outcome
        /// record counts as trusted only when all of these hold: it reports a blocked Program Files
        /// migration, names at least one missing year, and Assess agrees the state is
        /// StagedNotLoaded. Otherwise a per-year loader decision is consulted first.
        /// </summary>
        private static void ReportStagedNotLoaded(Version running)
        {
            string outcomeJson = ReadUpdateOutcomeText();
            var outcome = UpdateOutcomeRecord.TryParse(outcomeJson);
            bool trusted = outcome != null &&
                outcome.ProgramFilesCopy == ProgramFilesCopyOutcome.MigrationBlocked &&
                outcome.MissingYears.Length > 0 &&
                UpdateLoadAssessment.Assess(running, outcome) == UpdateLoadState.StagedNotLoaded;
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

            int legacyYear;
            // The digits after "ObteVio" in the assembly name are read as a year; for example, an
            // assembly named ObteVio2024 gives legacyYear 2024. The legacy branch runs only if
            // ProgramFilesHasLoader confirms a loader for that year.
            if (!trusted &&
                int.TryParse(
                    assemblyName.Substring("ObteVio".Length),
                    out legacyYear) &&
                UpdatePayloadPlan.ProgramFilesHasLoader(
                    UpdatePayloadPlan.ProgramFilesBundle, legacyYear)) {
                string decisionJson = ReadLoaderDecision();
                string staged = null;
                try {
                    // chosen_version is used only when the decision's year field is a JSON integer
                    // equal to legacyYear. Any parse error leaves staged null, which is still
                    // passed to LoaderNotice.
                    var decision = PayloadJson.Parse(decisionJson);
                    if (decision["year"] != null && decision["year"].Value is long &&
                        (long)decision["year"].Value == legacyYear)
                        staged = PayloadVerifier.StringValue(decision["chosen_version"]);
                } catch { }
                string legacyNotice = UpdateLoadAssessment.LoaderNotice(
                    running, decisionJson, staged);
                // Only the first caller to flip the flag from 0 to 1 writes the notice and sends
                // update_trust_declined.
                if (legacyNotice != null && Interlocked.CompareExchange(
                        ref _stagedNotLoadedReported, 1, 0) == 0) {
                    WriteToCommandLine(legacyNotice);
                    Telemetry.TrackEvent("update_trust_declined",
                        new Dictionary<string, string>
                        {
                            {"staged_version", staged},
                            {"running_version", running.ToString()}
                        });
                }
                // Returning here skips the outcome-based notice even when LoaderNotice produced
                // nothing.
                return;
            }

            // StartupNotice works from the raw outcome JSON. A null notice or an already-set flag
            // ends the method without output.
            string notice = UpdateLoadAssessment.StartupNotice(
                running, outcomeJson);
            if (notice == null ||
                Interlocked.CompareExchange(ref _stagedNotLoadedReported, 1, 0) != 0)
                return;
            WriteToCommandLine(notice);
            // The same text is parsed again to fill the telemetry properties.
            var reported = UpdateOutcomeRecord.TryParse(outcomeJson);
            Telemetry.TrackEvent("update_staged_not_loaded",
                new Dictionary<string,string> {
                    {"staged_version", reported.StagedVersion.ToString()},
                    {"running_version", running.ToString()},
                    {"program_files_copy", reported.ProgramFilesCopy.ToString()}
                });
        }
        /// <summary>
        /// Reads the loader's last-load.json under the same 4096-byte limit. The sharing flags let
        /// the loader write or delete the file while it is open here.
        /// </summary>
        private static string ReadLoaderDecision() {
            try {
                string path = Path.Combine(UpdatePayloadPlan.UserPayloadRoot,
                    "last-load.json");
                using (var stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Write |
                    FileShare.Delete)) {
                    if (stream.Length > 4096) return null;
                    // The 4097th byte slot catches a file that grew past the limit after the
                    // length check: if the loop collects more than 4096 bytes, the result is null.
                    byte[] bytes = new byte[4097]; int used = 0, n;
                    while (used < bytes.Length &&
                           (n = stream.Read(bytes, used, bytes.Length - used)) > 0)
                        used += n;
                    // The strict UTF8Encoding throws on invalid byte sequences, and the catch
                    // turns that, like a missing file, into null.
                    return used > 4096 ? null :
                        new UTF8Encoding(false, true).GetString(bytes, 0, used);
                }
            } catch { return null; }
        }

        /// <summary>
        /// Runs the whole check in order: staged-load report and throttle on automatic runs, a
        /// 3-second delay, feed selection, an availability test, the skip preference, then caching
        /// and notification. forceDialog marks a manual run. That skips the report, throttle and
        /// SkippedVersion, reports failures and up-to-date results, and opens the dialog directly.
        /// </summary>
        private static async Task CheckForUpdateAsync(bool forceDialog)
        {
            // The running version comes from this assembly's metadata and is also sent in the
            // User-Agent.
            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            if (!forceDialog) ReportStagedNotLoaded(currentVersion);

            // Throttle (ignored on manual force)
            if (!forceDialog)
            {
                DateTime lastCheck = Settings.Default.LastUpdateCheck;
                // For example, a last check six hours ago gives TotalHours of 6, which is compared
                // with the interval.
                if ((DateTime.UtcNow - lastCheck).TotalHours < DefaultCheckIntervalHours)
                    return;
            }

            // Delay 3s so we don't hit the feed before AutoCAD has finished initializing.
            await Task.Delay(3000).ConfigureAwait(false);

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "ObteVio/" + currentVersion);
                // A ten-second limit for each request; FetchFeedAsync also applies its own
                // ten-second token across headers and body.
                client.Timeout = TimeSpan.FromSeconds(10);

                string feedFailure;
                // Choose receives a synchronous fetch delegate that blocks this pool thread for
                // each URL it requests. feedFailure holds the explanation when no release is
                // chosen.
                ReleaseInfo update = UpdateFeed.Choose(
                    url => FetchFeedAsync(client, url).GetAwaiter().GetResult(),
                    out feedFailure);
                if (update == null) {
                    if (forceDialog) WriteToCommandLine("Update check failed:\n" + feedFailure);
                    return;
                }
                Version latest = update.Version;

                // Record that we've checked (regardless of outcome)
                lock (_settingsLock)
                {
                    // Saved only after a release was chosen, so a failed feed fetch leaves the
                    // throttle untouched.
                    Settings.Default.LastUpdateCheck = DateTime.UtcNow;
                    Settings.Default.Save();
                }

                // PendingVersion, stored by ShowUpdateDialog after an install attempt, is weighed
                // along with the running and latest versions.
                bool available = UpdateAttemptResult.IsUpdateAvailable(
                    currentVersion, latest, Settings.Default.PendingVersion);
                if (!available)
                {
                    if (forceDialog) WriteToCommandLine($"Leaf Automation v{currentVersion} is up to date.");
                    return;
                }

                // When auto-checking, respect "skip this version" preferences.
                if (!forceDialog &&
                    (Settings.Default.SkippedVersion ?? "") == latest.ToString())
                    return;

                // Cache info for the tray item to reference later
                _cachedCurrentVersion  = currentVersion.ToString();
                // Cached before the notification is scheduled, so the Idle handler and later tray
                // clicks see this release.
                _cachedAvailableVersion = latest.ToString();
                _cachedReleaseName     = update.Name;
                _cachedReleaseNotes    = update.Notes;
                _cachedDownloadUrl     = update.MsiUrl;
                _cachedUpdateZipUrl    = update.UpdateZipUrl;
                _cachedMsiDigest       = update.MsiDigest;
                _cachedUpdateZipDigest = update.UpdateZipDigest;
                _cachedReleasePageUrl  = update.ReleasePageUrl;
                Telemetry.TrackEvent("update_available", new Dictionary<string, string>
                {
                    { "current_version", currentVersion.ToString() },
                    { "available_version", latest.ToString() },
                    { "feed_source", update.Source }
                });

                ShowTrayNotification(latest.ToString(), forceDialog);
            }
        }

        /// <summary>
        /// Fetches one feed URL. A non-success status returns Ok false with the status code and no
        /// body. The body goes into a buffer one byte larger than 256 KiB, so collecting 262,145
        /// bytes proves the feed is over the limit and fails the result rather than truncating it.
        /// </summary>
        private static async Task<FeedFetchResult> FetchFeedAsync(
            HttpClient client, string url)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                using (var response = await client.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false)) {
                    var result = new FeedFetchResult {
                        Ok = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode
                    };
                    if (!result.Ok) return result;
                    using (var stream = await response.Content.ReadAsStreamAsync()
                            .ConfigureAwait(false)) {
                        byte[] buf = new byte[256 * 1024 + 1];
                        int used = 0;
                        while (used < buf.Length) {
                            int count = await stream.ReadAsync(buf, used,
                                buf.Length - used, timeout.Token).ConfigureAwait(false);
                            if (count == 0) break;
                            used += count;
                        }
                        if (used > 256 * 1024) {
                            result.Ok = false;
                            result.Error = "Feed body is too large.";
                            return result;
                        }
                        // Decoding never yields more chars than there are bytes, so a char buffer
                        // of the same size holds the whole body. ReadBlockAsync keeps reading
                        // until the buffer is full or the data ends.
                        using (var reader = new StreamReader(new MemoryStream(buf, 0, used)))
                        {
                            var chars = new char[256 * 1024 + 1];
                            int count = await reader.ReadBlockAsync(chars, 0, chars.Length)
                                .ConfigureAwait(false);
                            result.Body = new string(chars, 0, count);
                        }
                    }
                    return result;
                }
            }
        }

        // ====================================================================
        // Tray notification
        // ====================================================================

        // Schedules the tray-item creation for the next Application.Idle event.
        private static void ShowTrayNotification(string availableVersion, bool forceDialog)
        {
            // The handler removes itself first, so it runs on a single Idle event. This lets the
            // tray and dialog work run from an AutoCAD event instead of the pool thread that ran
            // the check.
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                Application.Idle -= onIdle;
                // A manual check skips the bubble and opens the dialog at once.
                if (forceDialog) { ShowUpdateDialog(); return; }
                try
                {
                    EnsureTrayItem();

                    var bubble = new TrayItemBubbleWindow
                    {
                        IconType  = IconType.Information,
                        Title     = "Update Available",
                        Text      = $"Leaf Automation v{availableVersion} is available. Click the Leaf icon in the status bar to update.",
                        HyperLink = "View update details",
                    };
                    // OnBubbleClosed opens the dialog when the bubble closes for any reason other
                    // than timing out.
                    bubble.Closed += OnBubbleClosed;
                    _trayItem.ShowBubbleWindow(bubble);
                    return;
                }
                catch (Exception) { /* fall through to command-line fallback */ }

                // Fallback in case the tray approach fails on this AutoCAD version.
                var doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document the fallback notice is dropped.
                if (doc == null) return;
                doc.Editor.WriteMessage(
                    $"\nLeaf Automation v{availableVersion} is available. " +
                    "Run LEAFUPDATE to update.\n");
            };
            // If subscribing fails, no notification appears and nothing is reported.
            try {
                Application.Idle += onIdle;
            } catch (Exception) { }
        }

        // Lazily create the tray item on first use and park it on the status bar.
        private static void EnsureTrayItem()
        {
            if (_trayItem != null) return;

            _trayItem = new TrayItem();
            _trayItem.ToolTipText = "Leaf Automation - Update available. Click to update.";
            _trayItem.Visible     = true;
            _trayItem.MouseDown  += OnTrayItemClicked;

            try
            {
                // The icon comes from the BranchSettings form's resources. If it is missing or
                // loading fails, the tray item is added without one.
                var resources = new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings));
                if (resources.GetObject("$this.Icon") is Icon icon)
                    _trayItem.Icon = icon;
            }
            catch { }

            // Added to the status bar once, because later calls return at the null check.
            Autodesk.AutoCAD.ApplicationServices.Application
                .StatusBar.TrayItems.Add(_trayItem);
        }

        private static void OnTrayItemClicked(object sender, StatusBarMouseDownEventArgs e)
        {
            ShowUpdateDialog();
        }

        private static void OnBubbleClosed(object sender, TrayItemBubbleWindowClosedEventArgs e)
        {
            // Unhook first so we don't accumulate handlers if the user repeatedly dismisses.
            if (sender is TrayItemBubbleWindow bw)
                bw.Closed -= OnBubbleClosed;

            // Any close other than a timeout (e.g. the "View update details" hyperlink) opens the dialog.
            if (e.CloseReason != TrayItemBubbleWindowCloseReason.TimedOut)
                ShowUpdateDialog();
        }

        /// <summary>
        /// Shows the update form modally using the cached release, then persists what happened.
        /// StoreAdvisory receives the attempt result, and its callback saves PendingVersion; the
        /// switch records a Skip or RemindLater choice. Other choices change no settings, and any
        /// exception is swallowed.
        /// </summary>
        private static void ShowUpdateDialog()
        {
            if (_cachedAvailableVersion == null) return;
            try
            {
                // Copied to a local so the dialog, advisory and telemetry all use one value even
                // if a later check replaces the cache.
                string availableVersion = _cachedAvailableVersion;
                var form = new UpdateNotificationForm(
                    _cachedCurrentVersion,
                    availableVersion,
                    _cachedReleaseName,
                    _cachedReleaseNotes,
                    _cachedDownloadUrl,
                    _cachedUpdateZipUrl,
                    _cachedReleasePageUrl,
                    _cachedMsiDigest,
                    _cachedUpdateZipDigest);

                Application.ShowModalDialog(form);
                // The callback saves the version string it receives as PendingVersion, which
                // IsUpdateAvailable weighs on later checks.
                UpdateAttemptResult.StoreAdvisory(form.AttemptResult, availableVersion,
                    available => {
                        Settings.Default.PendingVersion = available;
                        Settings.Default.Save();
                    });
                Telemetry.TrackEvent("update_attempt", new Dictionary<string, string>
                {
                    { "version", availableVersion },
                    { "outcome", form.AttemptResult.State.ToString() }
                });

                switch (form.UserChoice)
                {
                    case UpdateNotificationForm.Choice.Skip:
                        // Compared with latest.ToString() in CheckForUpdateAsync, so only this
                        // exact version is suppressed, and only for automatic checks.
                        Settings.Default.SkippedVersion = availableVersion;
                        // A skipped version hides the automatic advisory on later startups.
                        Settings.Default.Save();
                        Telemetry.TrackEvent("update_skipped", new Dictionary<string, string>
                        {
                            { "version", availableVersion }
                        });
                        break;
                    case UpdateNotificationForm.Choice.RemindLater:
                        // Reset throttle so the next AutoCAD startup re-checks
                        Settings.Default.LastUpdateCheck = DateTime.MinValue;
                        Settings.Default.Save();
                        Telemetry.TrackEvent("update_dismissed", new Dictionary<string, string>
                        {
                            { "version", availableVersion }
                        });
                        break;
                }
            }
            catch (Exception) { }
        }

        // To the AutoCAD command line, deferred one Idle tick.
        private static void WriteToCommandLine(string message)
        {
            // Uses the same one-shot Idle pattern as ShowTrayNotification. The message is dropped
            // when no document is active, and a failed subscription is ignored.
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                Application.Idle -= onIdle;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                doc.Editor.WriteMessage("\n" + message + "\n");
            };
            try
            {
                Application.Idle += onIdle;
            }
            catch { }
        }
    }

    // Capped, digest-verified update acquisition. The caller owns unique temp
    // files; this module owns HTTP.
    internal sealed class VerifiedDownload : IDisposable
    {
        /// <summary>
        /// This read-only stream, opened with FileShare.Read only, stays open for the instance's
        /// lifetime. While it is held, other handles can read the verified file but cannot open it
        /// for writing or delete it.
        /// </summary>
        private FileStream _hold;
        internal VerifiedDownload(string path, FileStream hold)
        { Path = path; _hold = hold; }
        public string Path { get; }
        public void Dispose()
        {
            // Exchange hands the stream to the first caller only, which disposes it; later Dispose
            // calls see null and do nothing.
            FileStream hold = System.Threading.Interlocked.Exchange(ref _hold, null);
            if (hold != null) hold.Dispose();
        }
    }

    internal static class UpdateAttemptDirectory
    {
        public static string Create()
        {
            // Places the attempt directory in the user's temp folder.
            return Create(Path.GetTempPath());
        }

        public static string Create(string root)
        {
            // The "N" format gives 32 hex digits without hyphens.
            string path = Path.Combine(root, "LeafUpdate-" + Guid.NewGuid().ToString("N"));
            // New attempt state is required to be new. Never reuse an existing
            // directory merely because the random leaf exists.
            if (Directory.Exists(path) || File.Exists(path))
                throw new IOException("The update attempt directory already exists.");
            // CreateDirectory succeeds silently on an existing directory, which is why existence
            // is checked first.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    internal static class UpdateDownloader
    {
        /// <summary>
        /// Default limit for the whole transfer, from request to last byte.
        /// </summary>
        public static readonly TimeSpan DefaultTransferTimeout = TimeSpan.FromMinutes(30);

        public static Task<VerifiedDownload> DownloadVerifiedAsync(
            System.Net.Http.HttpMessageHandler handler, string url, string destPath,
            AssetDigest digest, Action<long, long> onProgress,
            Action<string> onRejected, CancellationToken ct)
        {
            return DownloadVerifiedAsync(handler, url, destPath, digest, onProgress,
                onRejected, ct, DefaultTransferTimeout, null);
        }

        /// <summary>
        /// Downloads url into destPath, which must not exist yet, and returns a VerifiedDownload
        /// holding the file open read-only. Steps: create with CreateNew, copy under the cap,
        /// close, reopen for reading, verify on the pool, then hand over the open stream. On
        /// failure the created file is deleted and any held stream is closed. verify, when given,
        /// replaces the default digest check and returns a rejection reason or null.
        /// </summary>
        internal static async Task<VerifiedDownload> DownloadVerifiedAsync(
            System.Net.Http.HttpMessageHandler handler, string url, string destPath,
            AssetDigest digest, Action<long, long> onProgress,
            Action<string> onRejected, CancellationToken ct,
            TimeSpan transferTimeout, Func<Stream, AssetDigest, string> verify)
        {
            // A zero or negative limit is refused up front.
            if (transferTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("transferTimeout");
            bool fileCreated = false;
            FileStream hold = null;
            try {
                ct.ThrowIfCancellationRequested();
                // The linked source cancels on the caller's token or after transferTimeout, so one
                // token bounds connecting, headers and the body copy.
                using (var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var client = new System.Net.Http.HttpClient(handler ??
                    new System.Net.Http.HttpClientHandler())) {
                    transfer.CancelAfter(transferTimeout);
                    CancellationToken transferToken = transfer.Token;
                    // Infinite, so only transferToken limits the request; HttpClient's default
                    // 100-second timeout would otherwise cut off large downloads.
                    client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(
                        "ObteVio-Updater/1.0");
                    try {
                        using (var response = await client.GetAsync(url,
                            System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
                            transferToken).ConfigureAwait(false)) {
                            response.EnsureSuccessStatusCode();
                            // -1 when no Content-Length is sent. That never exceeds the cap and is
                            // passed to onProgress as the total.
                            long total = response.Content.Headers.ContentLength ?? -1;
                            // With a digest of size 5,000,000 the cap is 5,000,000 bytes; with no
                            // digest it is MaxAssetBytes.
                            long cap = UpdateAssetIntegrity.DownloadCap(digest);
                            if (total > cap)
                                throw new InvalidDataException(
                                "Update download is larger than the published size.");
                            transferToken.ThrowIfCancellationRequested();
                            // CreateNew is the ownership claim for this unique name.
                            using (var destination = new FileStream(destPath,
                                FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                8192, true)) {
                                // Set as soon as the file exists. The outer catch then deletes
                                // only a file this call created, never one that already existed
                                // when CreateNew failed.
                                fileCreated = true;
                                using (var source = await response.Content.ReadAsStreamAsync()
                                        .ConfigureAwait(false))
                                    await UpdateAssetIntegrity.CopyWithCapAsync(source,
                                        destination, cap,
                                        received => { if (onProgress != null)
                                            onProgress(received, total); },
                                        transferToken).ConfigureAwait(false);
                            }
                            transferToken.ThrowIfCancellationRequested();
                        }
                    } catch (OperationCanceledException) when
                        (transfer.IsCancellationRequested) {
                        // A cancellation seen while the linked source is cancelled came either
                        // from the caller, rethrown here as OperationCanceledException, or from
                        // the timer, reported as TimeoutException.
                        ct.ThrowIfCancellationRequested();
                        throw new TimeoutException("Update download timed out.");
                    }
                }

                // Reopened read-only with read sharing only, so other handles cannot open the file
                // for writing between the hash check and the caller's use.
                hold = new FileStream(destPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                ct.ThrowIfCancellationRequested();
                // Hashing up to 1 GiB runs on the pool. On the default path, a true from Matches
                // becomes a null reason, and a false keeps the reason Matches supplied.
                string rejection = await Task.Run(() => {
                    ct.ThrowIfCancellationRequested();
                    string reason = null;
                    if (verify != null) reason = verify(hold, digest);
                    else if (UpdateAssetIntegrity.Matches(hold, digest, out reason)) reason = null;
                    ct.ThrowIfCancellationRequested();
                    return reason;
                }, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // The stream is closed and nulled first so the outer catch does not close it
                // again. The file is then deleted before onRejected is called and the exception
                // thrown.
                if (rejection != null) {
                    hold.Dispose(); hold = null;
                    try { File.Delete(destPath); } catch { }
                    if (onRejected != null) onRejected(rejection);
                    throw new InvalidDataException("Update download failed its integrity check (" + rejection + ").");
                }
                // Ownership of the stream moves to the result; clearing hold stops the catch from
                // closing it.
                var result = new VerifiedDownload(destPath, hold);
                hold = null;
                return result;
            } catch {
                if (hold != null) hold.Dispose();
                if (fileCreated) { try { File.Delete(destPath); } catch { } }
                throw;
            }
        }

        // The Microsoft installer URL and the update ZIP are distinct assets,
        // even though the feed may calculate their locations from one version.
        public static AssetDigest DigestForInstallerUrl(string url, string msiUrl,
            AssetDigest msiDigest)
        {
            // The installer digest applies only when the URL ordinally equals the feed's MSI URL.
            // Any other URL, such as the update ZIP, gets null, which means a MaxAssetBytes cap
            // and no hash check.
            if (string.IsNullOrEmpty(url) || !string.Equals(url, msiUrl, StringComparison.Ordinal))
                return null;
            return msiDigest;
        }
    }

    // Published size and SHA-256 of a release asset.
    internal sealed class AssetDigest
    {
        public string Sha256Hex { get; }
        public long Size { get; }
        internal AssetDigest(string sha256Hex, long size)
        {
            // Accepts exactly 64 hex digits in either case and a size from 1 byte to
            // MaxAssetBytes.
            if (!IsValidSha256(sha256Hex))
                throw new ArgumentException("Invalid SHA-256.", "sha256Hex");
            if (size < 1 || size > UpdateAssetIntegrity.MaxAssetBytes)
                throw new ArgumentOutOfRangeException("size");
            // Lowercased so Matches can compare it ordinally with the lowercase computed hash.
            Sha256Hex = sha256Hex.ToLowerInvariant();
            Size = size;
        }

        internal static bool IsValidSha256(string value)
        {
            // Each character must be in 0-9, a-f or A-F.
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                      (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }
    }

    internal static class UpdateAssetIntegrity
    {
        /// <summary>
        /// 1,073,741,824 bytes (1 GiB), both the largest accepted digest size and the cap when no
        /// digest exists.
        /// </summary>
        public const long MaxAssetBytes = 1024L * 1024 * 1024;
        public static long DownloadCap(AssetDigest digest)
        { return digest == null ? MaxAssetBytes : digest.Size; }

        // Never copies beyond the declared download bound.
        public static async Task<long> CopyWithCapAsync(Stream source, Stream destination,
            long maxBytes, Action<long> onProgress, CancellationToken ct)
        {
            // A cap below one byte is refused.
            if (maxBytes < 1) throw new ArgumentOutOfRangeException("maxBytes");
            byte[] buffer = new byte[81920];
            long total = 0;
            while (true) {
                ct.ThrowIfCancellationRequested();
                int read = await source.ReadAsync(buffer, 0, buffer.Length, ct)
                    .ConfigureAwait(false);
                // A zero-byte read marks the end of the source; the returned value is the number
                // of bytes copied.
                if (read == 0) return total;
                // Checked before writing, so the destination never exceeds maxBytes. With maxBytes
                // 100 and 90 bytes copied, a 20-byte read fails because 20 > 10, and none of those
                // 20 bytes are written.
                if (read > maxBytes - total)
                    throw new InvalidDataException("Update download is larger than the published size.");
                await destination.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                // Progress reports the running total, not the size of each chunk.
                total += read; if (onProgress != null) onProgress(total);
            }
        }

        /// <summary>
        /// Opens the file for reading and delegates to the stream overload; failure to open yields
        /// "file unreadable".
        /// </summary>
        public static bool Matches(string filePath, AssetDigest digest,
            out string reason)
        {
            reason = null;
            // Without a published digest there is nothing to compare against.
            if (digest == null) return true;
            try {
                using (var stream = new FileStream(filePath, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                    return Matches(stream, digest, out reason);
            } catch (Exception) {
                reason = "file unreadable";
                return false;
            }
        }

        public static bool Matches(Stream openFile, AssetDigest digest, out string reason)
        {
            reason = null;
            if (digest == null) return true;
            try {
                // Rewinds so the length check and hash cover the whole file, whatever the stream's
                // position.
                openFile.Seek(0, SeekOrigin.Begin);
                // Size is compared first, so a wrong-length file fails without being hashed.
                if (openFile.Length != digest.Size) {
                    reason = "size mismatch"; return false;
                }
                using (System.Security.Cryptography.SHA256 sha =
                        System.Security.Cryptography.SHA256.Create()) {
                    // BitConverter yields uppercase pairs separated by dashes; stripping and
                    // lowercasing matches the stored Sha256Hex form.
                    string actual = BitConverter.ToString(sha.ComputeHash(openFile))
                        .Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(actual, digest.Sha256Hex, StringComparison.Ordinal)) {
                        reason = "sha256 mismatch"; return false;
                    }
                }
                return true;
            } catch (Exception) {
                reason = "file unreadable";
                return false;
            }
        }
    }

    /// <summary>
    /// Describes one release chosen from the feed; Source is reported in the update_available
    /// telemetry event.
    /// </summary>
    internal sealed class ReleaseInfo
    {
        public string Tag { get; }
        public Version Version { get; }
        public string Name { get; }
        public string Notes { get; }
        public string ReleasePageUrl { get; }
        public string MsiUrl { get; }
        public string UpdateZipUrl { get; }
        public string Source { get; }
        public AssetDigest MsiDigest { get; }
        public AssetDigest UpdateZipDigest { get; }

        /// <summary>
        /// Leaves both digests null, so downloads of these assets are capped at MaxAssetBytes and
        /// pass the integrity check without hashing.
        /// </summary>
        internal ReleaseInfo(string tag, Version version, string name, string notes,
            string releasePageUrl, string msiUrl, string updateZipUrl, string source)
            : this(tag, version, name, notes, releasePageUrl, msiUrl, updateZipUrl,
                source, null, null) { }

        internal ReleaseInfo(string tag, Version version, string name, string notes,
            string releasePageUrl, string msiUrl, string updateZipUrl, string source,
            AssetDigest msiDigest, AssetDigest updateZipDigest)
        {
            Tag = tag; Version = version; Name = name; Notes = notes;
            ReleasePageUrl = releasePageUrl;
            MsiUrl = msiUrl; UpdateZipUrl = updateZipUrl; Source = source;
            MsiDigest = msiDigest; UpdateZipDigest = updateZipDigest;
        }
    }

    /// <summary>
    /// FetchFeedAsync sets StatusCode on every response, Body only when the fetch succeeded within
    /// 256 KiB, and Error only when the body was too large.
    /// </summary>
    internal sealed class FeedFetchResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public string Error { get; set; }
    }
}
