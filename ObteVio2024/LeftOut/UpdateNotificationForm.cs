/*
 * Shows a fixed-size update dialog with release notes and runs the chosen update attempt from it.
 * Clicking the primary button picks one of three paths. If a plugin bundle exists and a ZIP URL is
 * known, a digest-checked ZIP download is staged as a per-user payload or extracted over the
 * per-user bundle. If no bundle exists, a digest-checked installer download is started with
 * msiexec. Otherwise a URL opens in the browser. Each path stores an UpdateAttemptResult that
 * ShowAttemptResult turns into the next button state and status text. One CancellationTokenSource
 * lives only while an attempt runs, and the Later/Cancel button, form closing and disposal cancel
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Modern flat dialog showing the available update with release notes.
    /// User can: Update Now (downloads ZIP and extracts over existing bundle) or
    /// Skip This Version / Later.
    /// Primary update source: ZIP download (extracted to AutoCAD ApplicationPlugins).
    /// Fallback: MSI installer (first-time setup only).
    /// </summary>
    class UpdateNotificationForm : Form
    {
        /// <summary>
        /// Download sources and expected digests fixed at construction; each click of Update Now
        /// reads them again, so a retry after a failure uses the same values.
        /// </summary>
        private readonly string _msiUrl;
        private readonly string _updateZipUrl;
        private readonly string _releasePageUrl;
        private readonly AssetDigest _msiDigest;
        private readonly AssetDigest _updateZipDigest;

        // Controls
        private Button _downloadBtn;
        private Button _remindBtn;
        private Button _skipBtn;
        private ProgressBar _progressBar;
        private Label _statusLabel;
        /// <summary>
        /// Non-null only while OnDownloadClick is running an attempt; OnRemindClick relies on this
        /// to choose between cancelling and closing.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Result of the last verified download, held until ReleaseVerifiedDownload disposes it on
        /// a new attempt, a rejected installer or disposal of the form.
        /// </summary>
        private VerifiedDownload _verifiedDownload;
        /// <summary>
        /// Fresh directory per attempt from UpdateAttemptDirectory.Create; the downloaded ZIP or
        /// MSI, the extracted helper and the restart batch file all go into it.
        /// </summary>
        private string _attemptDirectory;

        /// <summary>
        /// Outcome reported to the caller: RemindLater is also the value after any cancelled or
        /// failed attempt, Download after any successful one, and Skip only from the Skip button.
        /// </summary>
        public enum Choice
        {
            RemindLater,
            Download,
            Skip
        }

        /// <summary>
        /// Starts as RemindLater because that is the enum's first (default) member, so closing the
        /// dialog without any button counts as remind later.
        /// </summary>
        public Choice UserChoice { get; private set; }

        /// <summary>
        /// Convenience overload with no digests: it forwards null for both, and the download calls
        /// then receive null as the expected digest.
        /// </summary>
        public UpdateNotificationForm(string currentVersion,
                                      string availableVersion,
                                      string releaseName,
                                      string releaseNotes,
                                      string msiUrl,
                                      string updateZipUrl,
                                      string releasePageUrl)
            : this(currentVersion, availableVersion, releaseName, releaseNotes, msiUrl, updateZipUrl, releasePageUrl, null, null)
        {
        }

        // Set after the dialog closes. The caller should proceed ONLY for
        // Completed or RebootRequired.
        public UpdateAttemptResult AttemptResult { get; private set; } = UpdateAttemptResult.Cancelled();

        /// <summary>
        /// Stores the URLs and digests, then builds the layout by absolute coordinates: a 340-pixel
        /// white top panel holding title, version line, notes, progress bar and status label, and
        /// an 80-pixel gray footer holding the three buttons.
        /// </summary>
        public UpdateNotificationForm(string currentVersion,
                                      string availableVersion,
                                      string releaseName,
                                      string releaseNotes,
                                      string msiUrl,
                                      string updateZipUrl,
                                      string releasePageUrl,
                                      AssetDigest msiDigest,
                                      AssetDigest updateZipDigest)
        {
            _msiUrl = msiUrl;
            _updateZipUrl = updateZipUrl;
            _releasePageUrl = releasePageUrl;
            _msiDigest = msiDigest;
            _updateZipDigest = updateZipDigest;
            Text = "Northwind Labs - Update Available";
            ClientSize = new Size(480, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // Design coordinates are in 96-DPI units; Dpi scaling enlarges them on high-DPI
            // screens so the fixed positions stay in proportion.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            // Icon
            try
            {
                // Takes the icon from BranchSettings' resources; any failure in the lookup is
                // swallowed and the dialog keeps the default form icon.
                var icon = new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings)).GetObject("$this.Icon") as Icon;
                if (icon != null) Icon = icon;
            }
            catch { }

            // ── Header section ──
            var header = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(480, 340),
                BackColor = Color.White,
                Padding = new Padding(28, 20, 28, 0)
            };

            var title = new Label
            {
                Text = "Update Available",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new Point(28, 20)
            };
            header.Controls.Add(title);

            // With current 1.2.0, available 1.3.0 and release name "Spring", the line reads
            // "Spring  (v1.2.0  →  v1.3.0)"; a release name of exactly "v1.3.0" adds nothing and
            // is dropped.
            string versionLine = $"v{currentVersion}  →  v{availableVersion}";
            if (!string.IsNullOrEmpty(releaseName) && releaseName != "v" + availableVersion)
                versionLine = releaseName + "  (" + versionLine + ")";

            var verLbl = new Label
            {
                Text = versionLine,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = TextSecondary,
                AutoSize = true,
                Location = new Point(28, 50)
            };
            header.Controls.Add(verLbl);

            var notesLbl = new Label
            {
                Text = "What’s new:",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new Point(28, 80)
            };
            header.Controls.Add(notesLbl);

            // Read-only, untabbable box whose text is the release notes after FormatReleaseNotes,
            // so empty notes show a placeholder instead of a blank area.
            var notes = new TextBox
            {
                Location = new Point(28, 104),
                Size = new Size(424, 160),
                Multiline = true,
                ReadOnly = true,
                TabStop = false,
                ScrollBars = ScrollBars.Vertical,
                BackColor = SurfaceGray,
                ForeColor = Color.FromArgb(50, 50, 50),
                Font = new Font("Segoe UI", 9f),
                BorderStyle = BorderStyle.FixedSingle,
                Text = FormatReleaseNotes(releaseNotes)
            };
            header.Controls.Add(notes);

            // Progress bar (hidden initially)
            _progressBar = new ProgressBar
            {
                Location = new Point(28, 274),
                Size = new Size(424, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false
            };
            header.Controls.Add(_progressBar);

            // Starts 40 pixels high; SetStatusMessage grows it, its panel and the form when a
            // message needs more lines.
            _statusLabel = new Label
            {
                Location = new Point(28, 296),
                Size = new Size(424, 40), // wider for wrapping status text
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary,
                Visible = false,
                AutoEllipsis = false
            };
            header.Controls.Add(_statusLabel);

            Controls.Add(header);

            // ── Footer / buttons section ──
            var footer = new Panel
            {
                Location = new Point(0, 340),
                Size = new Size(480, 80),
                BackColor = SurfaceGray
            };

            // Divider line
            var divider = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(480, 1),
                BackColor = Color.FromArgb(220, 220, 220)
            };
            footer.Controls.Add(divider);

            // Its Click handler is swapped later: ShowRestartState and ShowCloseState detach
            // OnDownloadClick and attach the restart or close action.
            _downloadBtn = new Button
            {
                Text = "Update Now",
                Size = new Size(130, 38),
                Location = new Point(322, 20),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _downloadBtn.FlatAppearance.BorderSize = 0;
            _downloadBtn.FlatAppearance.MouseOverBackColor = BrandBlueHover;
            _downloadBtn.Click += OnDownloadClick;
            footer.Controls.Add(_downloadBtn);

            // Doubles as the Cancel button while an attempt runs; OnDownloadClick relabels it and
            // OnRemindClick decides from _cts what a click means.
            _remindBtn = new Button
            {
                Text = "Later",
                Size = new Size(90, 38),
                Location = new Point(222, 20),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(60, 60, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            _remindBtn.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _remindBtn.FlatAppearance.BorderSize = 1;
            _remindBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 240, 240);
            _remindBtn.Click += OnRemindClick;
            footer.Controls.Add(_remindBtn);

            _skipBtn = new Button
            {
                Text = "Skip This Version",
                Size = new Size(130, 38),
                Location = new Point(28, 20),
                BackColor = Color.Transparent,
                ForeColor = TextSecondary,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                Cursor = Cursors.Hand
            };
            _skipBtn.FlatAppearance.BorderSize = 0;
            _skipBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 235);
            _skipBtn.Click += OnSkipClick;
            footer.Controls.Add(_skipBtn);

            Controls.Add(footer);

            // Explain a Program Files update that is staged but
            // has NOT loaded yet, so it cannot look like a failed update.
            var staged = UpdateChecker.ReadUpdateOutcome();
            // Shows a note only when the recorded outcome is for the very version being offered
            // and the assessment against the running assembly's version says it is staged but not
            // loaded; an unparsable available version skips the note.
            if (staged != null
                && System.Version.TryParse(availableVersion, out var incoming)
                && staged.StagedVersion == incoming
                && UpdateLoadAssessment.Assess(Assembly.GetExecutingAssembly().GetName().Version, staged)
                    == UpdateLoadState.StagedNotLoaded)
            {
                SetStatusMessage(UpdateLoadAssessment.StagedNotLoadedMessage(
                    Assembly.GetExecutingAssembly().GetName().Version, staged));
            }

            // Enter triggers Update Now and Escape triggers the Later/Cancel button, which keeps
            // keyboard cancel working during a download.
            ActiveControl = _downloadBtn;
            AcceptButton = _downloadBtn;
            CancelButton = _remindBtn;
        }

        /// <summary>
        /// Async void event handler, so every failure must be caught here:
        /// OperationCanceledException becomes a Cancelled result, any other exception a Failed
        /// result with its message, and both go through ShowAttemptResult.
        /// </summary>
        private async void OnDownloadClick(object sender, EventArgs e)
        {
            // Clears everything a previous attempt left behind (download handle, directory,
            // result, choice and restart facts) so a retry after a failure starts from scratch.
            ReleaseVerifiedDownload();
            _attemptDirectory = null;
            AttemptResult = UpdateAttemptResult.Cancelled();
            UserChoice = Choice.RemindLater;
            // Reset staging facts from any previous attempt.
            _zipPath = null;
            _updaterExePath = null;
            _afterStaging = null;
            // Disables Update Now and Skip so a second attempt cannot start while this one runs;
            // Later stays enabled as Cancel.
            _downloadBtn.Enabled = false;
            _downloadBtn.Text = "Updating...";
            _downloadBtn.BackColor = Color.FromArgb(150, 150, 150);
            _skipBtn.Enabled = false;
            _remindBtn.Text = "Cancel";
            _progressBar.Visible = true;
            _statusLabel.Visible = true;

            // The token is shared by the download, the explicit cancellation checks and the later
            // branches; cancelling it from OnRemindClick, OnFormClosing or Dispose ends the
            // attempt as Cancelled.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                // Branch choice: bundle present with ZIP URL gives the ZIP path; no bundle gives
                // the installer path even if a ZIP URL exists; bundle present without ZIP URL
                // opens the browser.
                bool bundleExists = BundleExists();
                bool zipAvailable = !string.IsNullOrEmpty(_updateZipUrl);

                if (bundleExists && zipAvailable)
                {
                    // ── Primary path: ZIP download + in-place extraction ──
                    _statusLabel.Text = "Downloading update...";
                    // Each attempt gets its own directory, so the ZIP name can be fixed without
                    // clashing with files from an earlier attempt.
                    _attemptDirectory = UpdateAttemptDirectory.Create();
                    var zipPath = Path.Combine(_attemptDirectory, "ObteVio_Update.zip");

                    // The progress callback passes -1 as percent and total when the size is
                    // unknown, which UpdateProgress shows as a marquee; rejected downloads are
                    // reported to telemetry tagged as the zip asset.
                    _verifiedDownload = await UpdateDownloader.DownloadVerifiedAsync(
                        null,
                        _updateZipUrl,
                        zipPath,
                        _updateZipDigest,
                        (received, total) => UpdateProgress(
                            total > 0 ? (int)(received * 100 / total) : -1,
                            received,
                            total > 0 ? total : -1),
                        reason => Test1.Telemetry.Telemetry.TrackEvent("update_download_rejected", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "reason", reason },
                            { "asset", "zip" }
                        }),
                        token);

                    // Checked again after the await because a cancel may land just as the download
                    // finishes; staging must not begin once cancelled.
                    token.ThrowIfCancellationRequested();

                    _statusLabel.Text = "Applying update...";
                    var userBundlePath = GetUserBundlePath();
                    // The year is the digits after the "ObteVio" prefix of the assembly
                    // name, e.g. "ObteVio2022" gives 2022. A name without that numeric
                    // suffix makes int.Parse throw, and the attempt is then reported as failed.
                    var year = int.Parse(Assembly.GetExecutingAssembly().GetName().Name.Substring("ObteVio".Length));
                    // Decides between the two ZIP strategies: a loader in the Program Files bundle
                    // means staging a per-user payload, otherwise files are extracted over the
                    // per-user bundle.
                    bool loaderPath = UpdatePayloadPlan.ProgramFilesHasLoader(
                        UpdatePayloadPlan.ProgramFilesBundle, year);

                    token.ThrowIfCancellationRequested();

                    // Staging does not launch the external updater.
                    var capturedZip = zipPath;
                    // Two delegates are passed: the first stages the update, the second prepares
                    // the restart helper. The second reads _afterStaging, which the first may set,
                    // so it depends on running after it.
                    AttemptResult = UpdateAttemptResult.StageZip(
                        () =>
                        {
                            if (loaderPath)
                            {
                                // Payload strategy: stages the ZIP under the user payload root,
                                // retires legacy loaders with the current UTC time and registry,
                                // then records both the post-staging decision and the outcome that
                                // the constructor reads on the next showing.
                                var v = UpdatePayloadPlan.Stage(
                                    capturedZip, UpdatePayloadPlan.UserPayloadRoot, year);
                                var retire = UpdatePayloadPlan.RetireLegacy(
                                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    UpdatePayloadPlan.ProgramFilesBundle,
                                    () => DateTime.UtcNow,
                                    new UpdateLoaderRegistry());
                                _afterStaging = UpdatePayloadPlan.DecideAfterStaging(retire, v);
                                UpdateChecker.WritePayloadUpdateOutcome(v, retire);
                            }
                            else
                            {
                                // Legacy strategy: extracts over the roaming bundle and retargets
                                // registry loaders; _afterStaging stays null, so ShowAttemptResult
                                // later shows the restart state.
                                ExtractToUserBundle(capturedZip, userBundlePath);
                            }
                        },
                        () =>
                        {
                            // Only a genuine legacy payload still needs the
                            // short-lived helper. Payload-era updates close and
                            // load the new version in a new AutoCAD process.
                            if (_afterStaging != null && !_afterStaging.ShowRestart) { return; }
                            // Stores the helper and ZIP paths that OnRestartAutoCAD checks; a
                            // helper that is absent from the ZIP leaves _updaterExePath null and
                            // the restart runs without it.
                            _updaterExePath = ExtractUpdaterExe(capturedZip, _attemptDirectory);
                            _zipPath = capturedZip;
                        });

                    // Reached only if nothing above threw; exceptions from the delegates, if
                    // thrown here, are turned into a Failed result by the catch below.
                    ShowAttemptResult();
                }
                else if (!bundleExists)
                {
                    // ── Fallback / first-time: MSI is required for fresh install ──
                    var downloadUrl = !string.IsNullOrEmpty(_msiUrl) ? _msiUrl : _releasePageUrl;

                    // Both the MSI URL and the release page URL are empty, so there is nothing to
                    // fetch; the attempt fails at once with a message and the dialog resets.
                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        AttemptResult = UpdateAttemptResult.Failed("No download URL available.");
                        ShowAttemptResult();
                        return;
                    }

                    _statusLabel.Text = "Downloading installer (first-time setup)...";
                    _attemptDirectory = UpdateAttemptDirectory.Create();
                    var msiPath = Path.Combine(_attemptDirectory, "ObteVio_Update.msi");

                    // The expected digest is worked out from the URL actually used together with
                    // the MSI URL and digest, because the release page may stand in for the MSI
                    // URL.
                    _verifiedDownload = await UpdateDownloader.DownloadVerifiedAsync(
                        null,
                        downloadUrl,
                        msiPath,
                        UpdateDownloader.DigestForInstallerUrl(downloadUrl, _msiUrl, _msiDigest),
                        (received, total) => UpdateProgress(
                            total > 0 ? (int)(received * 100 / total) : -1,
                            received,
                            total > 0 ? total : -1),
                        reason => Test1.Telemetry.Telemetry.TrackEvent("update_download_rejected", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "reason", reason },
                            { "asset", "msi" }
                        }),
                        token);

                    token.ThrowIfCancellationRequested();

                    // First delegate checks the installer's signature before launch; on rejection
                    // it releases the download, deletes the file, reports telemetry and throws so
                    // msiexec is never started. The second starts msiexec with the quoted path and
                    // reports whether a process was returned.
                    AttemptResult = UpdateAttemptResult.LaunchInstaller(() =>
                    {
                        if (!UpdateZipSecurity.IsTrustedLeafSignedFile(msiPath, out var reason))
                        {
                            ReleaseVerifiedDownload();
                            try { File.Delete(msiPath); } catch { }
                            Test1.Telemetry.Telemetry.TrackEvent("update_installer_rejected", new Dictionary<string, string>
                            {
                                { "reason", reason }
                            });
                            throw new InvalidOperationException("The downloaded installer is not signed by Northwind Labs and was not run.");
                        }
                    },
                    () => Process.Start(new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        Arguments = $"/i \"{msiPath}\"",
                        UseShellExecute = true
                    }) != null);

                    ShowAttemptResult();
                }
                else
                {
                    // Bundle exists but no ZIP URL - open browser
                    var url = !string.IsNullOrEmpty(_msiUrl) ? _msiUrl : _releasePageUrl;
                    // This branch downloads nothing, so this is its only cancellation check before
                    // the browser opens.
                    token.ThrowIfCancellationRequested();
                    // Opens the MSI URL if set, otherwise the release page, through the shell; the
                    // result records whether a process came back.
                    AttemptResult = UpdateAttemptResult.OpenBrowser(url, () => Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    }) != null);
                    ShowAttemptResult();
                }
            }
            catch (OperationCanceledException)
            {
                AttemptResult = UpdateAttemptResult.Cancelled();
                ShowAttemptResult();
            }
            catch (Exception ex)
            {
                AttemptResult = UpdateAttemptResult.Failed(ex.Message);
                ShowAttemptResult();
            }
            finally
            {
                // The form may have been closed and disposed while the download awaited; the
                // handle is released here because no later attempt will release it.
                if (IsDisposed)
                {
                    ReleaseVerifiedDownload();
                }
                // Disposing and nulling the source ends the attempt for OnRemindClick, which from
                // now on closes the dialog instead of cancelling.
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
            }
        }

        // Set before the dialog closes; used by the restart handoff.
        private string _zipPath;
        /// <summary>
        /// Set only by the ZIP path's second delegate, and read by OnRestartAutoCAD together with
        /// _zipPath; both must exist on disk for the helper to run.
        /// </summary>
        private string _updaterExePath;      // LeafUpdate.exe extracted from ZIP
        /// <summary>
        /// Null on the legacy extraction path and on the MSI and browser paths; when set,
        /// ShowRestart and StatusText decide the success screen.
        /// </summary>
        private AfterStagingDecision _afterStaging;

        /// <summary>
        /// Show the result: restart only for verified legacy changes; otherwise
        /// close.
        /// </summary>
        private void ShowAttemptResult()
        {
            // Maps the attempt state to UserChoice, the button layout and the status text; only
            // success states change the primary button, every other state returns to Update Now so
            // the user can retry.
            switch (AttemptResult.State)
            {
                case UpdateAttemptState.Completed:
                {
                    UserChoice = Choice.Download;
                    // A payload staging that needs no restart gets a plain Close button; a null
                    // decision (legacy extraction) or ShowRestart true gets Restart AutoCAD.
                    if (_afterStaging != null && !_afterStaging.ShowRestart)
                    {
                        // Close AutoCAD; a new process loads the payload version.
                        ShowCloseState();
                    }
                    else
                    {
                        ShowRestartState();
                    }
                    break;
                }

                // Installer launched or browser opened: the update continues outside this process,
                // so only Close is offered.
                case UpdateAttemptState.RebootRequired:
                case UpdateAttemptState.BrowserLaunched:
                    UserChoice = Choice.Download;
                    ShowCloseState();
                    break;

                // Also covers Failed with "No download URL available." and rejected installers;
                // the message from AttemptResult is shown below the reset buttons.
                default:
                    // Cancelled / failed / updater rejected / launch failed: stay
                    // open on an initial state with the result message. Never
                    // success-close.
                    UserChoice = Choice.RemindLater;
                    ResetToInitialState();
                    break;
            }
            // For Completed, the text comes from the staging decision, or, on the legacy path,
            // from a fixed Program Files loader message or PreRestartMessage with the write-access
            // probe; every other state shows AttemptResult.Message.
            SetStatusMessage(AttemptResult.State == UpdateAttemptState.Completed
                ? (_afterStaging != null
                    ? _afterStaging.StatusText
                    : (UpdatePayloadPlan.ProgramFilesHasLoader(
                           UpdatePayloadPlan.ProgramFilesBundle,
                           int.Parse(Assembly.GetExecutingAssembly().GetName().Name
                               .Substring("ObteVio".Length)))
                        ? "Verified update downloaded for your Windows account. When "
                          + "AutoCAD restarts it may ask once whether to load files signed "
                          + "by Northwind Labs; choose Always Load. If you choose Do Not "
                          + "Load, AutoCAD keeps running the current version from Program "
                          + "Files."
                        : UpdateLoadAssessment.PreRestartMessage(
                              ProgramFilesNeedsElevation())))
                : AttemptResult.Message);
        }

        /// <summary>
        /// Probes write access to the Program Files bundle by creating and deleting a uniquely
        /// named temp file; no folder means false, a denied or failed write means true.
        /// </summary>
        private static bool ProgramFilesNeedsElevation()
        {
            var root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins",
                "ObteVio.bundle");
            if (!Directory.Exists(root)) { return false; }
            // A new GUID per call keeps the probe name unique, so CreateNew fails only on access
            // or I/O problems and never on a leftover probe.
            var probe = Path.Combine(root, "leaf-update-probe-"
                + Guid.NewGuid().ToString("N") + ".tmp");
            var created = false;
            try
            {
                // created is set only after the file exists, so the finally block tries a second
                // delete only when the first one threw.
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None)) { created = true; }
                File.Delete(probe);
                created = false;
                return false;
            }
            catch (UnauthorizedAccessException) { return true; }
            catch (IOException) { return true; }
            finally { if (created) { try { File.Delete(probe); } catch { } } }
        }

        /// <summary>
        /// Shows a message and grows the layout to fit it instead of clipping it.
        /// </summary>
        private void SetStatusMessage(string message)
        {
            _statusLabel.Text = message;
            _statusLabel.Visible = true;
            // Measures the wrapped height at the label's width plus 8 pixels of slack; a message
            // needing 68 pixels against the initial 40 gives shortBy 28.
            var required = TextRenderer.MeasureText(
                message,
                _statusLabel.Font,
                new Size(_statusLabel.Width, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 8;
            var shortBy = Math.Max(0, required - _statusLabel.Height);
            if (shortBy == 0) { return; }
            // The label's parent is the top panel; every form-level control starting at or below
            // its bottom, which is the button panel at 340, is pushed down by shortBy.
            var footer = _statusLabel.Parent;
            foreach (Control c in Controls)
            {
                if (!ReferenceEquals(c, footer) && c.Top >= footer.Bottom)
                {
                    c.Top += shortBy;
                }
            }
            // Continuing the example: the label becomes 68 high, the top panel 368, the button
            // panel moves to 368 and the client area grows from 420 to 448.
            _statusLabel.Height += shortBy;
            footer.Height += shortBy;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + shortBy);
        }

        /// <summary>
        /// "Restart AutoCAD" success state.
        ///
        /// The hard constraint: never quit or force-kill AutoCAD with unsaved
        /// work. The restart script waits for graceful shutdown, then runs
        /// `LeafUpdate.exe` if it was extracted from the update and relaunches
        /// AutoCAD. AutoCAD's own close prompt is the save guard; drawings are
        /// never closed automatically.
        /// </summary>
        private void ShowRestartState()
        {
            // Turns the primary button into Restart AutoCAD by swapping handlers, so a later click
            // runs OnRestartAutoCAD instead of another download.
            _downloadBtn.Text = "Restart AutoCAD";
            _downloadBtn.Enabled = true;
            _downloadBtn.BackColor = BrandBlue;
            _downloadBtn.Click -= OnDownloadClick;
            _downloadBtn.Click += OnRestartAutoCAD;

            _remindBtn.Text = "Later";
            _remindBtn.Visible = true;
            _remindBtn.Click -= OnRemindClick;
            // Later now simply closes, since the update is already staged and nothing is running
            // to cancel.
            _remindBtn.Click += (s, ev) => Close();

            _skipBtn.Visible = false;
        }

        /// <summary>
        /// Writes a batch file into the attempt directory, starts it hidden, closes the dialog and
        /// asks AutoCAD to quit on the next Idle event; any failure here just closes the dialog
        /// without a restart.
        /// </summary>
        private void OnRestartAutoCAD(object sender, EventArgs e)
        {
            try
            {
                var acadExe = Process.GetCurrentProcess().MainModule.FileName;
                var pid = Process.GetCurrentProcess().Id;
                // The helper runs only if both its path and the ZIP path were recorded and still
                // exist; otherwise UPDATER and ZIP are written empty and the script skips that
                // step.
                var useUpdater = !string.IsNullOrEmpty(_updaterExePath) && File.Exists(_updaterExePath)
                    && !string.IsNullOrEmpty(_zipPath) && File.Exists(_zipPath);
                var quotedUpdater = useUpdater ? _updaterExePath : string.Empty;
                var quotedZip = useUpdater ? _zipPath : string.Empty;

                var batPath = Path.Combine(_attemptDirectory, "leaf_restart.bat");
                // The script polls tasklist for this process ID about once a second (two pings to
                // localhost) until it is gone, then runs the helper with the ZIP, the PID and the
                // year taken from the assembly name, waits again, starts AutoCAD from the same
                // executable and deletes itself.
                File.WriteAllText(batPath,
                    "@echo off\r\n" +
                    $"set \"PID={pid}\"\r\n" +
                    "set \"ACAD=" + acadExe + "\"\r\n" +
                    "set \"UPDATER=" + quotedUpdater + "\"\r\n" +
                    "set \"ZIP=" + quotedZip + "\"\r\n" +
                    "REM Wait for graceful shutdown; never force-kill AutoCAD.\r\n" +
                    ":wait_for_acad\r\n" +
                    "  tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\r\n" +
                    "  if errorlevel 1 goto launch\r\n" +
                    "  ping -n 2 127.0.0.1 >nul\r\n" +
                    "  goto wait_for_acad\r\n" +
                    ":launch\r\n" +
                    "if not \"%UPDATER%\"==\"\" if exist \"%UPDATER%\" (\r\n" +
                    "  \"%UPDATER%\" --zip \"%ZIP%\" --wait-for-pid %PID% --year "
                        + Assembly.GetExecutingAssembly().GetName().Name
                            .Substring("ObteVio".Length) + "\r\n" +
                    ")\r\n" +
                    "ping -n 2 127.0.0.1 >nul\r\n" +
                    "start \"\" \"%ACAD%\"\r\n" +
                    "del \"%~f0\"\r\n");

                // Started directly and without a window so the wait loop runs unseen while AutoCAD
                // shuts down.
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Closes first so the modal loop ends before the quit is sent; the editor message
                // is best effort.
                Close();
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Editor?.WriteMessage(
                        "\nAutoCAD will restart after drawings are saved and closed.\n");
                }
                catch { }

                // Close AutoCAD after the dialog leaves the modal event loop.
                // A second click before shutdown is ignored because the dialog is closed.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnRestartIdle;
            }
            catch
            {
                Close();
            }
        }

        /// <summary>
        /// Runs once: it unhooks itself before acting, so later Idle events do nothing.
        /// </summary>
        private static void OnRestartIdle(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnRestartIdle;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // QUIT goes through the active document's command line, so AutoCAD's own save
                    // prompts stay in charge; with no document open the application is told to
                    // quit directly.
                    doc.SendStringToExecute("_.QUIT\n", true, false, true);
                }
                else
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Success state without an AutoCAD restart from this dialog: one primary "Close",
        /// no "Restart AutoCAD" or "Update Now".
        /// </summary>
        private void ShowCloseState()
        {
            // Replaces the primary handler with Close and hides Later; Skip keeps whatever state
            // it had.
            _downloadBtn.Text = "Close";
            _downloadBtn.Enabled = true;
            _downloadBtn.BackColor = BrandBlue;
            _downloadBtn.Click -= OnDownloadClick;
            _downloadBtn.Click += (s, ev) => Close();

            _remindBtn.Visible = false;
        }

        /// <summary>Check if any plugin bundle path exists.</summary>
        private static bool BundleExists()
        {
            // True if a bundle folder exists in any of four places: two system bundle names under
            // Program Files, one under the common application data folder, or the per-user roaming
            // bundle. The answer picks ZIP update over first-time installer.
            var programFilesSystem = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            var programDataSystem = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            var programFilesCurrent = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio2025+.bundle");
            var userBundle = GetUserBundlePath();
            return Directory.Exists(programFilesSystem)
                || Directory.Exists(programDataSystem)
                || Directory.Exists(programFilesCurrent)
                || Directory.Exists(userBundle);
        }

        /// <summary>
        /// Extract LeafUpdate.exe from the update ZIP to a dedicated attempt directory.
        /// The helper runs with --wait-for-pid <AutoCAD PID> so it waits for AutoCAD
        /// to exit before extracting. AutoCAD is never
        /// killed. Returns the path or null if not found.
        /// </summary>
        private static string ExtractUpdaterExe(string zipPath, string attemptDirectory)
        {
            // Returns null when the ZIP has no root-level LeafUpdate.exe; a helper that is present
            // but fails the publisher check throws, which makes the whole attempt Failed.
            try
            {
                var helperPath = UpdateZipSecurity.ExtractRootFile(
                    zipPath, "LeafUpdate.exe", attemptDirectory, "LeafUpdate.exe");
                if (helperPath != null)
                {
                    UpdateZipSecurity.RequireSignedByExpectedPublisher(helperPath);
                }
                return helperPath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Per-user bundle under the roaming application data folder; the ZIP path extracts here
        /// and BundleExists also checks it.
        /// </summary>
        private static string GetUserBundlePath()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(roaming, "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
        }

        /// <summary>
        /// Extracts the verified update ZIP over the user bundle, copies
        /// PackageContents.xml if it is missing and redirects the registry loaders.
        /// Returns the extracted plugin and bridge file paths.
        /// </summary>
        private static List<string> ExtractToUserBundle(string zipPath, string bundlePath)
        {
            // Extracts the ZIP's files into the bundle, supplies a missing PackageContents.xml
            // from the running bundle, then retargets registry loaders; a missing loader DLL
            // throws from the redirect.
            var result = UpdateZipSecurity.ExtractVerifiedUpdateFilesRouted(zipPath, bundlePath);

            var pkgContents = Path.Combine(bundlePath, "PackageContents.xml");
            if (!File.Exists(pkgContents))
            {
                // Three levels up from the assembly: for C:\X\B.bundle\Contents\2024\A.dll this
                // yields C:\X\B.bundle, the running bundle's root. An existing PackageContents.xml
                // in the target is left as it is.
                var assemblyDir = Path.GetDirectoryName(Path.GetDirectoryName(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
                var sourcePkg = Path.Combine(assemblyDir, "PackageContents.xml");
                if (File.Exists(sourcePkg))
                    File.Copy(sourcePkg, pkgContents);
            }

            // Point the registry loaders at the user bundle.
            RedirectRegistryLoaders(bundlePath);

            // Combined list of extracted plugin files followed by bridge files.
            var all = new List<string>(result.PluginFiles.Count + result.BridgeFiles.Count);
            all.AddRange(result.PluginFiles);
            all.AddRange(result.BridgeFiles);
            return all;
        }

        /// <summary>
        /// Retarget every registered version key that has a loader to the
        /// plugin DLL in the user bundle. Throws if that DLL is missing.
        /// </summary>
        private static void RedirectRegistryLoaders(string userBundlePath)
        {
            // Rewrites the LOADER value of per-user registry keys so they point into the user
            // bundle.
            try
            {
                // Each row is release key, product key and year; the year picks both the
                // application key name and the DLL folder, and 2022 and 2023 each appear with two
                // product keys.
                var bundleMap = new[]
                {
                    new[] { "R22.0", "ACAD-1001:409", "2018" },
                    new[] { "R23.0", "ACAD-2001:409", "2019" },
                    new[] { "R23.1", "ACAD-3001:409", "2020" },
                    new[] { "R24.0", "ACAD-4101:409", "2021" },
                    new[] { "R24.1", "ACAD-5101:409", "2022" },
                    new[] { "R24.1", "ACAD-5106:409", "2022" },
                    new[] { "R24.2", "ACAD-6101:409", "2023" },
                    new[] { "R24.2", "ACAD-6106:409", "2023" },
                    new[] { "R24.3", "ACAD-7101:409", "2024" },
                    new[] { "R25.0", "ACAD-8101:409", "2025" },
                    new[] { "R25.1", "ACAD-9101:409", "2026" }
                };

                foreach (var entry in bundleMap)
                {
                    var version = entry[0]; var hostKey = entry[1]; var year = entry[2];
                    // For the 2024 row the key is
                    // Software\Autodesk\AutoCAD\R24.3\ACAD-7101:409\Applications\ObteVio2024 and
                    // the target is <bundle>\Contents\2024\ObteVio2024.dll.
                    var exists = $@"Software\Autodesk\AutoCAD\{version}\{hostKey}\Applications\ObteVio{year}";
                    var loaderDest = Path.Combine(
                        userBundlePath, "Contents", year, $"ObteVio{year}.dll");

                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(exists, true))
                    {
                        // Rows whose key is absent or whose LOADER is empty are skipped, so only
                        // releases already registered for this user are touched.
                        if (k == null) { continue; }
                        // Edit only the loader pointer.
                        if (string.IsNullOrEmpty(k.GetValue("LOADER") as string)) { continue; }
                        // Throwing stops the loop; rows handled before this one keep their new
                        // LOADER value.
                        if (!File.Exists(loaderDest))
                        {
                            // Never point a loader at a missing target.
                            throw new FileNotFoundException(
                                "Required loader target is missing.", loaderDest);
                        }
                        k.SetValue("LOADER", loaderDest);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Idempotent: disposing and nulling means repeated calls from retries, rejection and
        /// Dispose do no double work.
        /// </summary>
        private void ReleaseVerifiedDownload()
        {
            _verifiedDownload?.Dispose();
            _verifiedDownload = null;
        }

        /// <summary>
        /// Cancels any running attempt so the awaiting handler ends as Cancelled, and releases the
        /// download handle before the form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts?.Cancel();
                ReleaseVerifiedDownload();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from the download's progress callback; 5,242,880 of 20,971,520 bytes shows 25%
        /// and "5.0 MB / 20.0 MB".
        /// </summary>
        private void UpdateProgress(int percent, long received, long total)
        {
            // Progress may be reported off the UI thread, so the call is re-posted to the form's
            // thread before touching controls.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(percent, received, total)));
                return;
            }

            // Percent is clamped to the bar's Maximum of 100, because setting Value above it would
            // throw.
            if (percent >= 0)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = Math.Min(percent, 100);
                _statusLabel.Text = $"Downloading... {received / 1048576.0:F1} MB / {total / 1048576.0:F1} MB ({percent}%)";
            }
            else
            {
                // A total of -1 (unknown size) switches to a marquee and shows only the bytes
                // received.
                _progressBar.Style = ProgressBarStyle.Marquee;
                _statusLabel.Text = $"Downloading... {received / 1048576.0:F1} MB";
            }
        }

        /// <summary>
        /// Restores the pre-attempt buttons and hides the progress bar; the status label stays
        /// visible so the result message can be read.
        /// </summary>
        private void ResetToInitialState()
        {
            _downloadBtn.Text = "Update Now";
            _downloadBtn.Enabled = true;
            _downloadBtn.BackColor = BrandBlue;  // reset to brand blue
            _skipBtn.Enabled = true;
            _remindBtn.Text = "Later";
            _progressBar.Visible = false;
            _progressBar.Value = 0;
        }

        /// <summary>
        /// While an attempt runs this is Cancel and only signals the token, leaving the dialog
        /// open; otherwise it records RemindLater and closes.
        /// </summary>
        private void OnRemindClick(object sender, EventArgs e)
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
            else
            {
                UserChoice = Choice.RemindLater;
                Close();
            }
        }

        /// <summary>
        /// Closes at once with Skip; the button is disabled during an attempt, so this never
        /// interrupts a download.
        /// </summary>
        private void OnSkipClick(object sender, EventArgs e)
        {
            UserChoice = Choice.Skip;
            Close();
        }

        /// <summary>
        /// Closing during an attempt cancels it, so the download does not keep running after the
        /// dialog is gone.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
            base.OnFormClosing(e);
        }

        /// <summary>Format release notes - bullets and upper-case headings.</summary>
        private static string FormatReleaseNotes(string body)
        {
            // Converts markdown-like notes to plain text: empty or whitespace-only input gives
            // "(No release notes available)".
            if (string.IsNullOrWhiteSpace(body))
                return "(No release notes available)";

            // Splits on line feeds only, so each line keeps any carriage return it had.
            var lines = body.Split('\n');
            var sb = new StringBuilder();

            foreach (var line in lines)
            {
                var trimmed = line.TrimStart();

                // "- Fixed X" or "* Fixed X" becomes "  • Fixed X"; the marker and one space are
                // dropped.
                if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
                {
                    sb.AppendLine("  • " + trimmed.Substring(2));
                }
                else if (trimmed.StartsWith("**") && trimmed.EndsWith("**"))
                {
                    // A line wrapped in double asterisks, such as "**New**", becomes the heading
                    // "NEW".
                    sb.AppendLine(trimmed.Trim('*').ToUpperInvariant());
                }
                else if (trimmed.StartsWith("#"))
                {
                    // "## Changes" becomes "CHANGES", preceded by a blank line unless it is the
                    // first output; a line of only # marks is dropped.
                    var heading = trimmed.TrimStart('#').Trim();
                    if (!string.IsNullOrEmpty(heading))
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine(heading.ToUpperInvariant());
                    }
                }
                else
                {
                    // Other lines are kept untrimmed, so their original indentation survives.
                    sb.AppendLine(line);
                }
            }

            // Removes the trailing newline from the last AppendLine so the box does not end with
            // an empty line.
            return sb.ToString().TrimEnd();
        }

        // ── Branding colors ──
        private static readonly Color BrandBlue = Color.FromArgb(0, 120, 215);
        /// <summary>
        /// Shared palette: BrandBlue is also the color that ResetToInitialState and the success
        /// states put back after the gray Updating state.
        /// </summary>
        private static readonly Color BrandBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color SurfaceGray = Color.FromArgb(248, 248, 248);
    }
}
