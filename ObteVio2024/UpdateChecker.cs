using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.IO;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Checks the release feed for ObteVio updates and shows a
    /// status bar tray notification when a newer version is available.
    /// </summary>
    internal static class UpdateChecker
    {
        /// <summary>
        /// With the interval at zero the elapsed-hours comparison below is never true, so the
        /// automatic check never throttles.
        /// </summary>
        private const int DefaultCheckIntervalHours = 0;

        // Cache the release info so we can show the dialog even across idle events
        private static string? _cachedCurrentVersion;
        private static string? _cachedAvailableVersion;
        private static string? _cachedReleaseName;
        private static string? _cachedReleaseNotes;
        private static string? _cachedDownloadUrl;
        private static string? _cachedUpdateZipUrl;
        private static AssetDigest? _cachedMsiDigest;
        private static AssetDigest? _cachedUpdateZipDigest;
        private static string? _cachedReleasePageUrl;

        private static TrayItem? _trayItem;
        private static int _stagedNotLoadedReported;

        /// <summary>
        /// Called from PlugIn.Initialize. Runs the check on a background thread
        /// to avoid blocking plugin load.
        /// </summary>
        public static void CheckInBackground()
        {
            // Only the exact value "1" opts out; any other value, or the variable being unset,
            // lets the check run.
            if (string.Equals(Environment.GetEnvironmentVariable("LEAF_SKIP_UPDATE_CHECK"), "1", StringComparison.Ordinal))
            {
                return; // opt-out for air-gapped / managed sites and automated regression runs
            }

            // The task is not awaited, so plug-in load never waits on the network, and any failure
            // is swallowed rather than left unobserved.
            Task.Run(async () =>
            {
                try
                {
                    await CheckForUpdateAsync(false).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Fail silently
                }
            });
        }

        /// <summary>
        /// Manual update check – shows result even if no update is available.
        /// </summary>
        public static void CheckNow()
        {
            Task.Run(async () =>
            {
                try
                {
                    // A manual check bypasses the interval and the skipped-version filter, and it
                    // always reports a result on the command line.
                    await CheckForUpdateAsync(skipThrottle: true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    WriteToCommandLine($"Update check failed: {ex.Message}");
                }
            });
        }

        internal static UpdateOutcomeRecord? ReadUpdateOutcome()
        {
            return UpdateOutcomeRecord.TryParse(ReadUpdateOutcomeText());
        }

        internal static void WritePayloadUpdateOutcome(
            Version? staged,
            RetireLegacyResult retirement)
        {
            // The record is written to a uniquely named temp file first, so two writers never
            // share a partial file and a reader never sees a half-written record.
            var root = UpdatePayloadPlan.UserPayloadRoot;
            var target = Path.Combine(root, "update-outcome.json");
            // The "N" format gives 32 hex digits with no dashes, so the temp name is plain text.
            var partial = Path.Combine(root, "update-outcome." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var record = new UpdateOutcomeRecord
                {
                    StagedVersion = staged,
                    // The new payload is already verified, installed and pinned by the
                    // time this runs, so a non-empty missing list means the old copy
                    // could not be removed — which is the blocked state, not a warning.
                    ProgramFilesCopy = retirement.Blocked
                        ? ProgramFilesCopyOutcome.MigrationBlocked
                        : ProgramFilesCopyOutcome.Succeeded,
                    MissingYears = new List<int>(retirement.MissingYears).ToArray(),
                    AtUtc = DateTime.UtcNow
                };
                File.WriteAllText(partial, UpdateOutcomeRecord.Serialize(record));
                if (File.Exists(target))
                {
                    // ReplaceFileW keeps the target's identity, so a loader that already
                    // opened update-outcome.json is reading the complete previous file or
                    // the complete new one, never a missing-file race.
                    File.Replace(partial, target, null);
                }
                else
                {
                    // Move is used only when no target exists yet; File.Replace needs an existing
                    // destination.
                    File.Move(partial, target);
                }
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone, so this only cleans up
                // after a failure.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        private static string? ReadUpdateOutcomeText()
        {
            try
            {
                var programFiles = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "ApplicationPlugins", "ObteVio.bundle", "update-outcome.json");
                var localAppData = Path.Combine(UpdatePayloadPlan.UserPayloadRoot, "update-outcome.json");
                // The per-user record takes precedence; the roaming bundle copy is read only when
                // no per-user file exists.
                var path = File.Exists(localAppData) ? localAppData : programFiles;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A real record is a handful of fields; a huge file is not one,
                // so refuse to load it whole.
                if (stream.Length > 4096) return null;
                // The buffer holds exactly the 4096-byte limit checked just above, so a file at
                // the limit is read whole.
                var buffer = new byte[4096];
                var total = 0;
                while (total < buffer.Length)
                {
                    var n = stream.Read(buffer, total, buffer.Length - total);
                    if (n == 0) break;
                    total += n;
                }
                // One read can legally return fewer bytes than the file holds. If the file
                // has since grown past the limit there is already more to it than we keep.
                if (stream.Length > 4096) return null;
                using var reader = new StreamReader(new MemoryStream(buffer, 0, total));
                return reader.ReadToEnd();
            }
            catch
            {
                // Missing, locked or undecodable records all come out as null, which TryParse
                // treats as no record.
                return null;
            }
        }

        /// <summary>
        /// Emits the startup notice when a staged update stopped short of the loader.
        /// Runs at most once per session: the message is a launch-time fact, not a
        /// persistent state, so replaying it each time the throttled check repeats a
        /// request the user already answered.
        /// </summary>
        private static void ReportStagedNotLoaded(Version running)
        {
            var outcome = ReadUpdateOutcomeText();
            var record = UpdateOutcomeRecord.TryParse(outcome);

            // Unless a blocked migration left the staged update unloaded, an installed
            // loader reports its own decision for this year's plug-in.
            var blockedHere = record != null
                && record.ProgramFilesCopy == ProgramFilesCopyOutcome.MigrationBlocked
                && record.MissingYears.Length > 0
                && UpdateLoadAssessment.Assess(running, record) == UpdateLoadState.StagedNotLoaded;

            // The year is read from the assembly name after its "ObteVio" prefix, e.g.
            // "ObteVio2025" gives 2025; without a numeric suffix this branch is skipped.
            if (!blockedHere
                && int.TryParse(Assembly.GetExecutingAssembly().GetName().Name!.Substring("ObteVio".Length), out var year)
                && UpdatePayloadPlan.ProgramFilesHasLoader(UpdatePayloadPlan.ProgramFilesBundle, year))
            {
                var decision = ReadLoaderDecision();
                string? chosen = null;
                try
                {
                    // A malformed or null decision leaves chosen as null, and LoaderNotice still
                    // gets the raw text to decide from.
                    var parsed = PayloadJson.Parse(decision);
                    // A decision written for another year's plug-in is ignored, so its chosen
                    // version is never reported as this one's.
                    if (parsed["year"] != null
                        && parsed["year"].Value is long loaderYear
                        && loaderYear == year)
                    {
                        chosen = PayloadVerifier.StringValue(parsed["chosen_version"]);
                    }
                }
                catch { }

                var loaderNotice = UpdateLoadAssessment.LoaderNotice(running, decision, chosen);
                // CompareExchange flips the flag from 0 to 1 only once, so concurrent checks still
                // emit at most one notice per session.
                if (loaderNotice != null
                    && Interlocked.CompareExchange(ref _stagedNotLoadedReported, 1, 0) == 0)
                {
                    WriteToCommandLine(loaderNotice);
                    Telemetry.TrackEvent("update_trust_declined", new Dictionary<string, string>
                    {
                        ["staged_version"] = chosen,
                        ["running_version"] = running.ToString()
                    });
                }
                // When the loader path applies, the outcome-file notice below is never emitted as
                // well.
                return;
            }

            var notice = UpdateLoadAssessment.StartupNotice(running, outcome);
            if (notice == null) return;
            // The shared flag means only one of the two notices can ever appear in a session.
            if (Interlocked.CompareExchange(ref _stagedNotLoadedReported, 1, 0) != 0) return;
            WriteToCommandLine(notice);
            var staged = UpdateOutcomeRecord.TryParse(outcome);
            Telemetry.TrackEvent("update_staged_not_loaded", new Dictionary<string, string>
            {
                ["staged_version"] = staged.StagedVersion.ToString(),
                ["running_version"] = running.ToString(),
                ["program_files_copy"] = staged.ProgramFilesCopy.ToString()
            });
        }

        private static string? ReadLoaderDecision()
        {
            try
            {
                using var stream = new FileStream(
                    Path.Combine(UpdatePayloadPlan.UserPayloadRoot, "last-load.json"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length > 4096) return null;
                // One byte beyond the limit is read, so a file that grew after the length check is
                // detected by total exceeding 4096.
                var buffer = new byte[4097];
                var total = 0;
                while (total < buffer.Length)
                {
                    var n = stream.Read(buffer, total, buffer.Length - total);
                    if (n == 0) break;
                    total += n;
                }
                if (total > 4096) return null;
                // The strict UTF-8 decoder throws on invalid bytes, and the catch turns that into
                // null.
                return new UTF8Encoding(false, true).GetString(buffer, 0, total);
            }
            catch { return null; }
        }

        private static readonly object _settingsLock = new object();

        private static async Task CheckForUpdateAsync(bool skipThrottle)
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;

            if (!skipThrottle)
            {
                // The staged-update notice belongs only to the automatic launch-time check; manual
                // checks skip it.
                ReportStagedNotLoaded(currentVersion);
            }

            // Throttle check – but ALWAYS skip when manually triggered
            if (!skipThrottle)
            {
                var lastCheck = Properties.Settings.Default.LastUpdateCheck;
                // LastUpdateCheck is compared as UTC; the RemindLater reset to DateTime.MinValue
                // makes the elapsed hours huge.
                if ((DateTime.UtcNow - lastCheck).TotalHours < DefaultCheckIntervalHours)
                    return;
            }

            // Brief delay so AutoCAD finishes loading first
            await Task.Delay(3000).ConfigureAwait(false);

            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent
                .ParseAdd("ObteVio/" + currentVersion);
            // FetchFeedAsync applies its own 10-second token as well, so whichever deadline is
            // shorter ends the request.
            client.Timeout = TimeSpan.FromSeconds(10);

            // Each feed gets its own deadline (FetchFeedAsync).
            var release = UpdateFeed.Choose(
                url => FetchFeedAsync(client, url).GetAwaiter().GetResult(),
                out var feedFailure);
            // The feed failure text is shown only for a manual check; automatic checks stay
            // silent.
            if (release == null)
            {
                if (skipThrottle)
                    WriteToCommandLine("Update check failed:\n" + feedFailure);
                return;
            }
            var remoteVersion = release.Version!;

            // Record that we checked, even if no update (so we don't nag)
            lock (_settingsLock)
            {
                // Settings are saved under a lock so that overlapping background checks do not
                // interleave their Save calls.
                Properties.Settings.Default.LastUpdateCheck = DateTime.UtcNow;
                Properties.Settings.Default.Save();
            }

            // PendingVersion, which the dialog stores after an attempt, is taken into account when
            // deciding whether an update is available.
            var latestUpdateVersion = UpdateAttemptResult.IsUpdateAvailable(
                currentVersion,
                remoteVersion,
                Properties.Settings.Default.PendingVersion);
            if (!latestUpdateVersion)
            {
                if (skipThrottle)
                    WriteToCommandLine($"Leaf Automation v{currentVersion} is up to date.");
                return;
            }

            // Check if user has skipped this version
            if (!skipThrottle)
            {
                var skippedVersion = Properties.Settings.Default.SkippedVersion ?? "";
                if (skippedVersion == remoteVersion.ToString())
                    return;   // user has explicitly skipped this version
            }

            // Cache the info for the dialog
            _cachedCurrentVersion = currentVersion.ToString();
            _cachedAvailableVersion = remoteVersion.ToString();
            _cachedReleaseName = release.Name;
            _cachedReleaseNotes = release.Notes;
            _cachedDownloadUrl = release.MsiUrl;
            _cachedUpdateZipUrl = release.UpdateZipUrl;
            _cachedMsiDigest = release.MsiDigest;
            _cachedUpdateZipDigest = release.UpdateZipDigest;
            _cachedReleasePageUrl = release.ReleasePageUrl;

            Telemetry.TrackEvent("update_available", new Dictionary<string, string>
            {
                ["current_version"] = currentVersion.ToString(),
                ["available_version"] = remoteVersion.ToString(),
                ["feed_source"] = release.Source
            });

            // For a manual check forceDialog opens the dialog directly instead of a bubble.
            ShowTrayNotification(_cachedAvailableVersion, skipThrottle);
        }

        private static async Task<FeedFetchResult> FetchFeedAsync(HttpClient client, string url)
        {
            // The token covers both the headers and the body reads, so a feed that trickles data
            // still stops at 10 seconds.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            var result = new FeedFetchResult { Ok = response.IsSuccessStatusCode, StatusCode = (int)response.StatusCode };
            if (!result.Ok) return result;
            using var networkStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            const int maximumBytes = UpdateFeed.MaxFeedBytes;
            // One extra byte tells an over-limit body apart from one exactly at the cap.
            var buffer = new byte[maximumBytes + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await networkStream.ReadAsync(buffer, total, buffer.Length - total, timeout.Token)
                    .ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
            if (total > maximumBytes)
            {
                result.Ok = false;
                result.Error = "Feed body is too large.";
                return result;
            }
            using var reader = new StreamReader(new MemoryStream(buffer, 0, total));
            // The decoder can produce at most one char per byte, so maximumBytes+1 chars is enough
            // to hold the whole body.
            var characters = new char[maximumBytes + 1];
            var count = await reader.ReadBlockAsync(characters, 0, characters.Length).ConfigureAwait(false);
            result.Body = new string(characters, 0, count);
            return result;
        }

        /// <summary>
        /// Shows a system tray balloon alert. If not called from UI context,
        /// schedules it on the AutoCAD idle event.
        /// </summary>
        private static void ShowTrayNotification(string availableVersion, bool forceDialog)
        {
            try
            {
                // Schedule on AutoCAD idle to ensure we're on the UI thread
                EventHandler? onIdle = null;
                onIdle = (sender, e) =>
                {
                    // Unsubscribing first makes the handler run once, even if showing the UI
                    // raises another Idle event.
                    Application.Idle -= onIdle;

                    if (forceDialog)
                    {
                        ShowUpdateDialog();
                        return;
                    }

                    try
                    {
                        EnsureTrayItem();

                        // Show a proactive bubble
                        var bubble = new TrayItemBubbleWindow
                        {
                            IconType = IconType.Info,
                            Title = "Update Available",
                            Text = $"Leaf Automation v{availableVersion} is available. Click the Leaf icon in the status bar to update.",
                            HyperLink = "View update details"
                        };

                        // Closing the bubble other than by its close button opens the dialog.
                        bubble.Closed += OnBubbleClosed;

                        // EnsureTrayItem has just set _trayItem, so it is not null here.
                        _trayItem!.ShowBubbleWindow(bubble);
                    }
                    catch (Exception)
                    {
                        // Tray item failed – fall back to direct command line
                        var ed = Application
                            .DocumentManager.MdiActiveDocument?.Editor;
                        ed?.WriteMessage(
                            $"\nLeaf Automation v{availableVersion} is available. " +
                            $"Run LEAFUPDATE to update.\n");
                    }
                };
                Application.Idle += onIdle;
            }
            catch (Exception)
            {
                // Cannot schedule on idle – tray will not fire
            }
        }

        /// <summary>
        /// Creates and registers the TrayItem in the AutoCAD status bar.
        /// Safe to call multiple times – only creates once.
        /// </summary>
        private static void EnsureTrayItem()
        {
            // The item is added to the status bar only once; later calls reuse it and re-attach no
            // handlers.
            if (_trayItem != null)
                return;

            _trayItem = new TrayItem();
            _trayItem.ToolTipText = "Leaf Automation - Update available. Click to update.";
            _trayItem.Visible = true;
            _trayItem.MouseDown += OnTrayItemClicked;

            // Try to set a custom icon from WinForms resources
            try
            {
                var resources = new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings));
                var iconObj = resources.GetObject("$this.Icon");
                if (iconObj is System.Drawing.Icon icon)
                {
                    _trayItem.Icon = icon;
                }
            }
            catch
            {
                // Default icon – no change
            }

            Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Add(_trayItem);
        }

        /// <summary>
        /// Called when the user clicks the Leaf icon in the status bar tray.
        /// </summary>
        private static void OnTrayItemClicked(object sender, StatusBarMouseDownEventArgs e)
        {
            // Show the update notification dialog
            ShowUpdateDialog();
        }

        /// <summary>
        /// Called when the tray bubble closes.
        /// </summary>
        private static void OnBubbleClosed(object? sender, TrayItemBubbleWindowClosedEventArgs e)
        {
            if (sender is TrayItemBubbleWindow bubble)
            {
                bubble.Closed -= OnBubbleClosed;
            }

            // Only an explicit close by the user dismisses quietly; a timeout or a link click
            // opens the dialog.
            if (e.CloseReason != TrayItemBubbleWindowCloseReason.ClosedByUser)
            {
                ShowUpdateDialog();
            }
        }

        /// <summary>
        /// Shows the update notification dialog with Skip/Remind/Update Now options.
        /// </summary>
        private static void ShowUpdateDialog()
        {
            // Nothing is shown until a check has cached release info, e.g. a tray click before any
            // check has finished.
            if (_cachedAvailableVersion == null) return;

            try
            {
                // The version is taken into a local so that a concurrent background check updating
                // the cache cannot change what gets recorded for this dialog.
                var dialogAvailableVersion = _cachedAvailableVersion;
                var form = new UpdateNotificationForm(
                    _cachedCurrentVersion,
                    dialogAvailableVersion,
                    _cachedReleaseName,
                    _cachedReleaseNotes,
                    _cachedDownloadUrl,
                    _cachedUpdateZipUrl,
                    _cachedReleasePageUrl,
                    _cachedMsiDigest,
                    _cachedUpdateZipDigest);

                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);

                // The attempt's outcome is kept as an advisory for the next attempt.
                UpdateAttemptResult.StoreAdvisory(
                    form.AttemptResult,
                    dialogAvailableVersion,
                    version =>
                    {
                        Properties.Settings.Default.PendingVersion = version;
                        Properties.Settings.Default.Save();
                    });

                Telemetry.TrackEvent("update_attempt", new Dictionary<string, string>
                {
                    ["version"] = dialogAvailableVersion,
                    ["outcome"] = form.AttemptResult.State.ToString()
                });

                switch (form.UserChoice)
                {
                    case UpdateNotificationForm.Choice.Skip:
                        // Remember that this version was dismissed permanently
                        Properties.Settings.Default.SkippedVersion = dialogAvailableVersion;
                        Properties.Settings.Default.Save();
                        Telemetry.TrackEvent("update_skipped", new Dictionary<string, string>
                        {
                            ["version"] = dialogAvailableVersion
                        });
                        break;

                    case UpdateNotificationForm.Choice.RemindLater:
                        // Reset throttle so the next check runs again.
                        Properties.Settings.Default.LastUpdateCheck = DateTime.MinValue;
                        Properties.Settings.Default.Save();
                        Telemetry.TrackEvent("update_dismissed", new Dictionary<string, string>
                        {
                            ["version"] = dialogAvailableVersion
                        });
                        break;
                }
            }
            catch (Exception)
            {
                // Dialog failed – silently ignore, user can retry via tray icon
            }
        }

        private static void WriteToCommandLine(string message)
        {
            try
            {
                EventHandler? onIdle = null;
                // Messages are queued onto the next Idle event, where the UI thread can write to
                // the editor; with no active document the message is dropped.
                onIdle = (sender, e) =>
                {
                    Application.Idle -= onIdle;

                    var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n{message}\n");
                };
                Application.Idle += onIdle;
            }
            catch { }
        }
    }

    /// <summary>
    /// Downloads one release asset and verifies it against its published digest.
    /// </summary>
    internal static class UpdateDownloader
    {
        public static readonly TimeSpan DefaultTransferTimeout = TimeSpan.FromMinutes(30);

        public static Task<VerifiedDownload> DownloadVerifiedAsync(
            System.Net.Http.HttpMessageHandler? handler, string url, string destPath,
            AssetDigest? digest, Action<long, long>? onProgress,
            Action<string>? onRejected, CancellationToken ct)
            => DownloadVerifiedAsync(
                handler, url, destPath, digest, onProgress, onRejected, ct,
                DefaultTransferTimeout);
        internal static async Task<VerifiedDownload> DownloadVerifiedAsync(
            System.Net.Http.HttpMessageHandler? handler, string url, string destPath,
            AssetDigest? digest, Action<long, long>? onProgress, Action<string>? onRejected,
            CancellationToken ct, TimeSpan transferTimeout,
            Func<Stream, AssetDigest, string>? verify = null)
        {
            // A zero or negative timeout would cancel at once, so it is rejected before any file
            // is created.
            if (transferTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(transferTimeout));
            var fileCreated = false;
            FileStream? hold = null;
            try
            {
                ct.ThrowIfCancellationRequested();
                using (var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    using (var client = new HttpClient(handler ?? new HttpClientHandler()))
                    {
                        transfer.CancelAfter(transferTimeout);
                        var transferToken = transfer.Token;
                        // The client timeout is disabled because the linked transfer token is the
                        // single deadline for the whole download.
                        client.Timeout = Timeout.InfiniteTimeSpan;
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObteVio-Updater/1.0");
                        try
                        {
                            using (var resp = await client.GetAsync(
                                url, HttpCompletionOption.ResponseHeadersRead, transferToken).ConfigureAwait(false))
                            {
                                resp.EnsureSuccessStatusCode();
                                var total = resp.Content.Headers.ContentLength ?? -1L;
                                var cap = UpdateAssetIntegrity.DownloadCap(digest);
                                // A declared Content-Length over the cap is rejected before any
                                // file is written; a missing length (-1) is left to
                                // CopyWithCapAsync.
                                if (total > cap) throw new InvalidDataException("Update download is larger than the published size.");
                                transferToken.ThrowIfCancellationRequested();
                                // CreateNew refuses an existing path, so a pre-placed file is
                                // never overwritten or trusted.
                                using (var fs = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, true))
                                {
                                    // Set only after the file was created, so the cleanup below
                                    // never deletes a file this call did not create.
                                    fileCreated = true;
                                    using (var net = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    {
                                        await UpdateAssetIntegrity.CopyWithCapAsync(net, fs, cap,
                                            received => onProgress?.Invoke(received, total), transferToken).ConfigureAwait(false);
                                    }
                                }
                                transferToken.ThrowIfCancellationRequested();
                            }
                        }
                        catch (OperationCanceledException) when (transfer.IsCancellationRequested)
                        {
                            // A cancel from the caller's token is reported as cancellation; only
                            // the internal deadline becomes a TimeoutException.
                            ct.ThrowIfCancellationRequested();
                            throw new TimeoutException("Update download timed out.");
                        }
                    }
                }

                // Prevents rename/delete while staging and installer start read the exact bytes.
                hold = new FileStream(destPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                ct.ThrowIfCancellationRequested();
                var reason = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    string? result;
                    if (verify != null)
                    {
                        // A custom verifier receives the digest as non-null by assumption; the
                        // default path treats a null digest as a match.
                        result = verify(hold, digest!);
                    }
                    else if (UpdateAssetIntegrity.Matches(hold, digest, out result))
                    {
                        result = null;
                    }

                    ct.ThrowIfCancellationRequested();
                    return result;
                }, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (reason != null)
                {
                    // The hold is released before the delete, because its FileShare.Read would
                    // block deletion.
                    hold.Dispose(); hold = null;
                    try { File.Delete(destPath); } catch { }
                    onRejected?.Invoke(reason);
                    throw new InvalidDataException("Update download failed its integrity check (" + reason + ").");
                }
                // Ownership of the handle moves to VerifiedDownload; clearing hold keeps the catch
                // from disposing it.
                var downloaded = new VerifiedDownload(destPath, hold);
                hold = null;
                return downloaded;
            }
            catch
            {
                hold?.Dispose();
                if (fileCreated) { try { File.Delete(destPath); } catch { } }
                throw;
            }
        }

        /// <summary>
        /// MsiDigest protects only the asset that it was published with.
        /// </summary>
        public static AssetDigest? DigestForInstallerUrl(string url, string? msiUrl, AssetDigest? msiDigest)
        {
            // A digest applies only when the URL is byte-for-byte the one published with it; any
            // other URL gets no digest.
            if (string.IsNullOrEmpty(url) || !string.Equals(url, msiUrl, StringComparison.Ordinal)) return null;
            return msiDigest;
        }
    }
}
