/*
 * Shows a fixed-size modal update dialog with release notes and three buttons, and runs the whole
 * update attempt from the Update Now button. OnDownloadClick picks one of three routes. If a
 * plugin bundle folder already exists and a ZIP URL is known, it downloads and verifies the ZIP
 * and stages it. If no bundle exists, it downloads an installer, checks its signature and hands it
 * to msiexec. Otherwise it opens a URL in the browser. Each route stores an UpdateAttemptResult in
 * AttemptResult and calls ShowAttemptResult, which rewires the buttons into a restart, close or
 * initial state and writes the status text. While _cts is set an attempt is in flight, and Later,
 * closing and disposal all cancel it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Modal dialog shown when a new version is available.
    /// Shows release notes and lets the user download the update or continue working.
    /// </summary>
    internal class UpdateNotificationForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Read by the caller after the dialog closes. RemindLater is the default, it is restored
        /// at the start of every attempt, and it is set again for any result that is not a success
        /// state.
        /// </summary>
        public enum Choice { RemindLater, Download, Skip }

        // ─── Design tokens ────────────────────────────────────────────────────
        static readonly System.Drawing.Color BrandBlue      = System.Drawing.Color.FromArgb(0, 120, 215);
        /// <summary>
        /// Hover shade for the primary button. ShowRestartState and ShowCloseState reset BackColor
        /// to BrandBlue but keep this hover colour from the constructor.
        /// </summary>
        static readonly System.Drawing.Color BrandBlueHover = System.Drawing.Color.FromArgb(0, 100, 185);
        static readonly System.Drawing.Color TextSecondary  = System.Drawing.Color.FromArgb(100, 100, 100);
        /// <summary>
        /// Used behind both the release-notes box and the footer strip, so the two read as one
        /// surface.
        /// </summary>
        static readonly System.Drawing.Color SurfaceGray    = System.Drawing.Color.FromArgb(248, 248, 248);

        /// <summary>
        /// Starts as RemindLater, so closing before any attempt, or pressing Esc (routed to the
        /// Later button through CancelButton), reports a remind-later outcome.
        /// </summary>
        public Choice UserChoice { get; private set; } = Choice.RemindLater;

        /// <summary>Outcome of the most recent attempt (DirectZipUpdate / LaunchInstaller / OpenBrowser).
        /// Determines the post-download UI state.</summary>
        public UpdateAttemptResult AttemptResult { get; private set; } = UpdateAttemptResult.Cancelled();

        /// <summary>
        /// Fixed at construction. An empty ZIP URL sends OnDownloadClick down the browser route
        /// when a bundle exists, and an empty installer URL falls back to the release page.
        /// </summary>
        private readonly string _msiUrl;
        private readonly string _updateZipUrl;
        private readonly string _releasePageUrl;
        /// <summary>
        /// Digests are null when the shorter constructor is used. The ZIP digest goes to the
        /// downloader unchanged; the installer digest goes through DigestForInstallerUrl.
        /// </summary>
        private readonly AssetDigest _msiDigest;
        private readonly AssetDigest _updateZipDigest;
        /// <summary>
        /// The footer buttons change their text, colour, visibility and Click handlers as the
        /// dialog moves between initial, in-progress, restart and close states.
        /// </summary>
        private System.Windows.Forms.Button      _downloadBtn;
        private System.Windows.Forms.Button      _remindBtn;
        private System.Windows.Forms.Button      _skipBtn;
        private System.Windows.Forms.ProgressBar _progressBar;
        private System.Windows.Forms.Label       _statusLabel;
        /// <summary>
        /// Non-null only while OnDownloadClick is running. OnRemindClick uses that to act as
        /// Cancel, and the handler's finally block disposes and clears it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Handle returned by the verified download. ReleaseVerifiedDownload disposes it at the
        /// start of the next attempt, on installer rejection, on form disposal, and in the finally
        /// block if the form was disposed mid-attempt.
        /// </summary>
        private VerifiedDownload? _verifiedDownload;
        /// <summary>
        /// Per-attempt folder from UpdateAttemptDirectory.Create. It holds the downloaded file, the
        /// extracted updater and the restart batch file, so OnRestartAutoCAD depends on it being
        /// set.
        /// </summary>
        private string? _attemptDirectory;
        /// <summary>
        /// Filled only by the second delegate passed to StageZip. OnRestartAutoCAD hands the
        /// updater to the batch file only when both this and _updaterExePath point at existing
        /// files.
        /// </summary>
        private string? _zipPath;
        private string? _updaterExePath;
        /// <summary>
        /// Set only on the Program Files loader route. When it is null, ShowAttemptResult shows the
        /// restart state and builds its own status text.
        /// </summary>
        private AfterStagingDecision? _afterStaging;

        /// <summary>
        /// Convenience overload that supplies no digest for either the installer or the ZIP.
        /// </summary>
        public UpdateNotificationForm(
            string currentVersion,
            string availableVersion,
            string releaseName,
            string releaseNotes,
            string msiUrl,
            string updateZipUrl,
            string releasePageUrl)
            : this(currentVersion, availableVersion, releaseName, releaseNotes,
                   msiUrl, updateZipUrl, releasePageUrl, null, null)
        { }

        /// <summary>
        /// Builds the whole layout in code with absolute pixel positions at 96 DPI, which
        /// AutoScaleMode.Dpi rescales. The content panel spans y 0–340 and the footer y 340–420,
        /// and SetStatusMessage relies on that split when it grows the label.
        /// </summary>
        public UpdateNotificationForm(
            string currentVersion,
            string availableVersion,
            string releaseName,
            string releaseNotes,
            string msiUrl,
            string updateZipUrl,
            string releasePageUrl,
            AssetDigest? msiDigest,
            AssetDigest? updateZipDigest)
        {
            _msiUrl         = msiUrl;
            _updateZipUrl   = updateZipUrl;
            _releasePageUrl = releasePageUrl;
            _msiDigest      = msiDigest;
            _updateZipDigest = updateZipDigest;

            Text = "QuavaVik - Update Available";
            ClientSize = new System.Drawing.Size(480, 420);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);

            try
            {
                // Borrows the window icon from BranchSettings' resources. Any failure to load it
                // is ignored, so the dialog still opens without an icon.
                if (new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings))
                        .GetObject("$this.Icon") is System.Drawing.Icon ico)
                    Icon = ico;
            }
            catch { /* ignore */ }

            // ── Main content panel ────────────────────────────────────────
            var contentPanel = new Panel
            {
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(480, 340),
                BackColor = System.Drawing.Color.White,
                Padding = new Padding(28, 20, 28, 0)
            };

            // Title
            var headingLabel = new Label
            {
                Text = "Update Available",
                Font = new System.Drawing.Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new System.Drawing.Point(28, 20)
            };
            contentPanel.Controls.Add(headingLabel);

            // Version line  (v1.0.4  →  v1.0.5)
            var versionText = string.Format("v{0}  →  v{1}", currentVersion, availableVersion);
            // The release name is prefixed only when it adds something. For example, available
            // version 1.0.5 with release name v1.0.5 leaves "v1.0.4  →  v1.0.5", while the name
            // Bug Sweep gives "Bug Sweep  (v1.0.4  →  v1.0.5)".
            if (!string.IsNullOrEmpty(releaseName) && releaseName != "v" + availableVersion)
                versionText = releaseName + "  (" + versionText + ")";
            var versionLabel = new Label
            {
                Text = versionText,
                Font = new System.Drawing.Font("Segoe UI", 9.5f),
                ForeColor = TextSecondary,
                AutoSize = true,
                Location = new System.Drawing.Point(28, 50)
            };
            contentPanel.Controls.Add(versionLabel);

            // What's New label
            var whatsNewLabel = new Label
            {
                Text = "What’s new:",
                Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new System.Drawing.Point(28, 80)
            };
            contentPanel.Controls.Add(whatsNewLabel);

            // Release notes text box
            var notesBox = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(28, 104),
                Size = new System.Drawing.Size(424, 160),
                Multiline = true,
                ReadOnly = true,
                TabStop = false,
                ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                BackColor = SurfaceGray,
                ForeColor = Color.FromArgb(50, 50, 50),
                Font = new System.Drawing.Font("Segoe UI", 9f),
                BorderStyle = BorderStyle.FixedSingle,
                Text = FormatReleaseNotes(releaseNotes)
            };
            // Markdown notes are shown as plain text after FormatReleaseNotes rewrites bullets and
            // headings.
            contentPanel.Controls.Add(notesBox);

            // Progress bar (hidden initially)
            _progressBar = new System.Windows.Forms.ProgressBar
            {
                Location = new System.Drawing.Point(28, 274),
                Size = new System.Drawing.Size(424, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false
            };
            // Hidden until an attempt starts. UpdateProgress switches it between Continuous and
            // Marquee depending on whether the total size is known.
            contentPanel.Controls.Add(_progressBar);

            // Status label (hidden initially); grows in SetStatusMessage when the text needs more room
            _statusLabel = new System.Windows.Forms.Label
            {
                Location = new System.Drawing.Point(28, 296),
                Size = new System.Drawing.Size(424, 40),
                Text = "",
                Font = new System.Drawing.Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary,
                Visible = false,
                AutoEllipsis = false
            };
            // A fixed 424 by 40 box that wraps text with no ellipsis. SetStatusMessage makes it
            // taller when longer text needs more room.
            contentPanel.Controls.Add(_statusLabel);

            Controls.Add(contentPanel);

            // ── Slim footer strip (panel color, seamless) ─────────────────
            // Lives at the BOTTOM of the same Form surface — no separate dialog appearance.
            var footerPanel = new Panel
            {
                Location = new System.Drawing.Point(0, 340),
                Size = new System.Drawing.Size(480, 80),
                BackColor = SurfaceGray,
            };

            // Thin top divider line
            var dividerPanel = new Panel
            {
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(480, 1),
                BackColor = Color.FromArgb(220, 220, 220)
            };
            footerPanel.Controls.Add(dividerPanel);

            // Download button (primary — bottom right, flush with form edge)
            _downloadBtn = new System.Windows.Forms.Button
            {
                Text = "Update Now",
                Size = new System.Drawing.Size(130, 38),
                Location = new System.Drawing.Point(322, 20),
                BackColor = BrandBlue,
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            _downloadBtn.FlatAppearance.BorderSize = 0;
            _downloadBtn.FlatAppearance.MouseOverBackColor = BrandBlueHover;
            // Click starts as OnDownloadClick. ShowRestartState and ShowCloseState detach it and
            // attach their own handler, so the same button later restarts AutoCAD or closes the
            // dialog.
            _downloadBtn.Click += OnDownloadClick;
            footerPanel.Controls.Add(_downloadBtn);

            // Remind Later button
            _remindBtn = new System.Windows.Forms.Button
            {
                Text = "Later",
                Size = new System.Drawing.Size(90, 38),
                Location = new System.Drawing.Point(222, 20),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(60, 60, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand,
            };
            _remindBtn.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(200, 200, 200);
            _remindBtn.FlatAppearance.BorderSize = 1;
            _remindBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            // OnRemindClick cancels a running attempt instead of closing, so this button doubles
            // as Cancel.
            _remindBtn.Click += OnRemindClick;
            footerPanel.Controls.Add(_remindBtn);

            // Skip button  (left side, lower visual weight)
            _skipBtn = new System.Windows.Forms.Button
            {
                Text = "Skip This Version",
                Size = new System.Drawing.Size(130, 38),
                Location = new System.Drawing.Point(28, 20),
                BackColor = System.Drawing.Color.Transparent,
                ForeColor = TextSecondary,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9f),
                Cursor = Cursors.Hand,
            };
            _skipBtn.FlatAppearance.BorderSize = 0;
            _skipBtn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(235, 235, 235);
            _skipBtn.Click += OnSkipClick;
            footerPanel.Controls.Add(_skipBtn);

            // The footer lies entirely below the content panel's bottom edge, so SetStatusMessage
            // moves it down by the same amount it grows the panel.
            Controls.Add(footerPanel);

            // ── Notice when this version is already staged but not loaded ──
            var currentStagedUpdate = UpdateChecker.ReadUpdateOutcome();
            var runningUpdateVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (currentStagedUpdate != null
                && System.Version.TryParse(availableVersion, out var availableVersionValue)
                && currentStagedUpdate.StagedVersion == availableVersionValue
                && UpdateLoadAssessment.Assess(runningUpdateVersion, currentStagedUpdate) == UpdateLoadState.StagedNotLoaded)
            {
                SetStatusMessage(UpdateLoadAssessment.StagedNotLoadedMessage(runningUpdateVersion, currentStagedUpdate));
            }

            // Update Now gets focus and the Enter key. Esc goes to Later, which closes when idle
            // or cancels while an attempt runs.
            ActiveControl = _downloadBtn;
            AcceptButton = _downloadBtn;
            CancelButton = _remindBtn;
        }

        /// <summary>
        /// Returns true if any known ObteVio bundle folder exists on disk.
        /// </summary>
        private static bool BundleExists()
        {
            // Program Files — primary bundle location
            var programFilesData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            // ProgramData (AllUsers)
            var commonAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            // Program Files — versioned bundle
            var programFilesData2 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio2025+.bundle");
            // User Roaming — per-user bundle
            var userData = GetUserBundlePath();

            // Any one of the four folders counts. The per-user path is the one ExtractToUserBundle
            // writes into, so an earlier per-user extraction also makes the ZIP route eligible
            // next time.
            return Directory.Exists(programFilesData)
                || Directory.Exists(commonAppData)
                || Directory.Exists(programFilesData2)
                || Directory.Exists(userData);
        }

        /// <summary>
        /// Extract the embedded LeafUpdate.exe from the zip to a temp path so we
        /// can run it later (via the restart helper or after AutoCAD closes).
        /// Returns the temp path on success, null if the extraction fails.
        /// </summary>
        private static string? ExtractUpdaterExe(string zipPath, string attemptDirectory)
        {
            // Extracts the updater executable from the ZIP root into the attempt directory and
            // checks its publisher signature before returning the path. A null from
            // ExtractRootFile is returned as is, which leaves _updaterExePath null so the restart
            // helper skips the updater.
            try
            {
                var extractedPath = UpdateZipSecurity.ExtractRootFile(
                    zipPath,
                    "LeafUpdate.exe",
                    attemptDirectory,
                    "LeafUpdate.exe");
                if (extractedPath != null)
                {
                    UpdateZipSecurity.RequireSignedByExpectedPublisher(extractedPath);
                }
                return extractedPath;
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so an extraction or signature failure reaches the caller
                // rather than producing a path.
                Debug.WriteLine("[Updater] Could not extract updater exe: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the user-specific bundle path: %APPDATA%\Autodesk\ApplicationPlugins\ObteVio.bundle
        /// </summary>
        private static string GetUserBundlePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
        }

        /// <summary>
        /// Copies DLL/support and Contents files from the verified ZIP into the
        /// user bundle. Returns the plugin files followed by the bridge files.
        /// </summary>
        private static System.Collections.Generic.List<string> ExtractToUserBundle(string zipPath, string bundlePath)
        {
            // Writing the verified files is handed to UpdateZipSecurity. Its two file lists are
            // what this method returns, concatenated after the registry is retargeted.
            var routedExtraction = UpdateZipSecurity.ExtractVerifiedUpdateFilesRouted(
                zipPath,
                bundlePath);

            // If bundle doesn't have a PackageContents.xml, copy ours as fallback
            var dstPkg = Path.Combine(bundlePath, "PackageContents.xml");
            // If extraction left no PackageContents.xml, fall back to the one three directory
            // levels above the running assembly. For example, ...\X.bundle\Contents\Y\Plugin.dll
            // resolves to ...\X.bundle. If that copy is missing too, the step is skipped.
            if (!File.Exists(dstPkg))
            {
                // Look for our existing PackageContents.xml in Program Files
                var srcPkg = Path.Combine(
                    Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location))),
                    "PackageContents.xml");
                if (File.Exists(srcPkg))
                    File.Copy(srcPkg, dstPkg);
            }

            // Retargeting runs after extraction, so the loader targets it checks for already exist
            // on disk. A missing target throws out of this method.
            RedirectRegistryLoaders(bundlePath);
            var bridgeFiles = new System.Collections.Generic.List<string>(
                routedExtraction.PluginFiles.Count + routedExtraction.BridgeFiles.Count);
            bridgeFiles.AddRange(routedExtraction.PluginFiles);
            bridgeFiles.AddRange(routedExtraction.BridgeFiles);
            return bridgeFiles;
        }

        private static void RedirectRegistryLoaders(string userBundlePath)
        {
            try
            {
                // Each row supplies three parts: a release key, a product key, and a suffix used
                // both in the application key name and in the Contents subfolder and DLL name of
                // the target path.
                var loaderParts = new[]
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
                foreach (var parts in loaderParts)
                {
                    var rel = parts[0];
                    var acad = parts[1];
                    var year = parts[2];
                    var regPath = $@"Software\Autodesk\AutoCAD\{rel}\{acad}\Applications\ObteVio{year}";
                    var target = Path.Combine(userBundlePath, "Contents", year, "ObteVio" + year + ".dll");
                    // Only per-user keys are opened, for writing. Rows whose key is absent or
                    // whose LOADER value is empty are skipped, so this only rewrites existing
                    // registrations and never creates new ones.
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath, writable: true);
                    if (key == null || string.IsNullOrEmpty(key.GetValue("LOADER") as string))
                    {
                        continue;
                    }
                    // A registered loader whose new target DLL is absent stops the loop with
                    // FileNotFoundException. Rows processed before it keep their new value.
                    if (!File.Exists(target))
                    {
                        throw new FileNotFoundException(
                            "Required loader target is missing.",
                            target);
                    }
                    key.SetValue("LOADER", target);
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the staging step sees the failure.
                Debug.WriteLine("[Updater] Could not retarget loader registry: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Disposes and then nulls the handle, so repeated calls after the first do nothing.
        /// </summary>
        private void ReleaseVerifiedDownload()
        {
            _verifiedDownload?.Dispose();
            _verifiedDownload = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling lets an in-flight download stop. A handle assigned after this point is
            // released by OnDownloadClick's finally block, which checks IsDisposed.
            if (disposing)
            {
                _cts?.Cancel();
                ReleaseVerifiedDownload();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from the download's progress callback, possibly on another thread, so it re-posts
        /// itself to the UI thread. A negative percent means the total is unknown. For example,
        /// 5,242,880 of 10,485,760 bytes arrives as 50 and shows "Downloading... 5.0 MB / 10.0 MB
        /// (50%)".
        /// </summary>
        private void UpdateProgress(int percent, long received, long total)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(percent, received, total)));
                return;
            }

            if (percent >= 0)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                // Clamped because ProgressBar.Value throws when set above Maximum, which happens
                // if more bytes arrive than the reported total.
                _progressBar.Value = Math.Min(percent, 100);
                _statusLabel.Text = string.Format(
                    "Downloading... {0:F1} MB / {1:F1} MB ({2}%)",
                    received / (1024.0 * 1024.0),
                    total / (1024.0 * 1024.0),
                    percent);
            }
            else
            {
                // With an unknown total there is no percentage, so the bar animates and only the
                // received megabytes are shown.
                _progressBar.Style = ProgressBarStyle.Marquee;
                _statusLabel.Text = string.Format(
                    "Downloading... {0:F1} MB",
                    received / (1024.0 * 1024.0));
            }
        }

        /// <summary>
        /// Restores the footer's text, colour, enablement and progress bar. The status label stays
        /// visible, so the message written afterwards by ShowAttemptResult remains on screen.
        /// </summary>
        private void ResetToInitialState()
        {
            _downloadBtn.Text     = "Update Now";
            _downloadBtn.Enabled  = true;
            _downloadBtn.BackColor = BrandBlue;
            _skipBtn.Enabled      = true;
            _remindBtn.Text       = "Later";
            _progressBar.Visible  = false;
            _progressBar.Value    = 0;
        }

        /// <summary>
        /// While an attempt runs, this button reads Cancel. It only cancels the token and leaves
        /// the dialog open; the attempt picks up the cancellation at its next check and reports it.
        /// </summary>
        private void OnRemindClick(object? sender, System.EventArgs e)
        {
            if (_cts != null) { _cts.Cancel(); return; }
            UserChoice = Choice.RemindLater;
            Close();
        }

        /// <summary>
        /// Disabled during an attempt, so it only records Skip from the initial state.
        /// </summary>
        private void OnSkipClick(object? sender, System.EventArgs e)
        {
            UserChoice = Choice.Skip;
            Close();
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Closing by any route cancels a running attempt, but the close itself goes ahead.
            if (_cts != null) { _cts.Cancel(); }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Show the result of the most recent attempt (whether DirectZipUpdate,
        /// LaunchInstaller, or OpenBrowser). Updates the dialog's button state and
        /// status text accordingly. Safe to call multiple times.
        /// </summary>
        private void ShowAttemptResult()
        {
            // Differentiate DirectZipUpdate vs LaunchInstaller.
            switch (AttemptResult.State)
            {
                // A staged ZIP offers a restart unless the staging decision says not to. With no
                // decision, as on the per-user extraction route, the restart state is shown.
                case UpdateAttemptState.VerifiedZipStaged:
                    UserChoice = Choice.Download;
                    if (_afterStaging == null || _afterStaging.ShowRestart)
                    {
                        ShowRestartState();
                    }
                    else
                    {
                        ShowCloseState();
                    }
                    break;

                // The installer and browser routes leave nothing to restart from here, so only
                // Close is offered.
                case UpdateAttemptState.InstallerLaunched:
                case UpdateAttemptState.BrowserOpened:
                    UserChoice = Choice.Download;
                    ShowCloseState();
                    break;

                // Cancelled, failed or any other state counts as not updated: the choice reverts
                // to RemindLater and the buttons return to Update Now.
                default:
                    UserChoice = Choice.RemindLater;
                    ResetToInitialState();
                    break;
            }

            // For a staged ZIP, the text comes from the staging decision when present. Otherwise
            // it depends on whether Program Files has a loader for this assembly's year: the
            // assembly name with its fixed prefix removed, parsed as an int, e.g. a name ending in
            // 2024 gives 2024. Every other state shows the result's own message.
            SetStatusMessage(AttemptResult.State == UpdateAttemptState.VerifiedZipStaged
                ? _afterStaging != null
                    ? _afterStaging.StatusText
                    : (UpdatePayloadPlan.ProgramFilesHasLoader(
                            UpdatePayloadPlan.ProgramFilesBundle,
                            int.Parse(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name
                                .Substring("ObteVio".Length)))
                        ? "Verified update downloaded for your Windows account. When AutoCAD restarts it may ask once whether to load files signed by QuavaVik; choose Always Load. If you choose Do Not Load, AutoCAD keeps running the current version from Program Files."
                        : UpdateLoadAssessment.PreRestartMessage(ProgramFilesNeedsElevation()))
                : AttemptResult.Message);
        }

        /// <summary>
        /// Tests write access to the Program Files bundle by creating and deleting a uniquely named
        /// temp file. If the folder does not exist, no elevation is needed. Access denied or any IO
        /// error counts as needing elevation.
        /// </summary>
        private static bool ProgramFilesNeedsElevation()
        {
            var legacyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            if (!Directory.Exists(legacyPath)) return false;

            string? probePath = null;
            bool probeCreated = false;
            try
            {
                probePath = Path.Combine(
                    legacyPath,
                    "leaf-update-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew fails rather than overwrite an existing file, and the GUID-based name
                // keeps it from colliding with anything already there.
                using (new FileStream(
                    probePath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    probeCreated = true;
                }
                // If this delete throws, probeCreated is still true, so the finally block tries
                // once more to remove the probe.
                File.Delete(probePath);
                probeCreated = false;
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (probeCreated)
                {
                    try { File.Delete(probePath!); } catch { }
                }
            }
        }

        /// <summary>
        /// Measures the wrapped text at the label's width, adds 8 px of slack, and grows by any
        /// shortfall. For example, a 40 px label with text measuring 60 px gives needed 68 and
        /// growth 28. The label, content panel and client area each grow by 28 and the footer moves
        /// down 28. The label never shrinks, so a later shorter message keeps the larger size.
        /// </summary>
        private void SetStatusMessage(string message)
        {
            _statusLabel.Text = message;
            _statusLabel.Visible = true;
            // Auto-fit: if the message is taller than the label, grow the label
            // AND push the footer down so nothing visually overlaps.
            int needed = TextRenderer.MeasureText(
                message, _statusLabel.Font,
                new Size(_statusLabel.Width, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 8;
            int growth = Math.Max(0, needed - _statusLabel.Height);
            if (growth > 0)
            {
                // Shift footer (contentPanel sibling) and grow background strip.
                var contentPanel = _statusLabel.Parent!;
                // The comparison uses the panel's bottom before it grows. The footer starts
                // exactly at 340, the old bottom, so it is the control that moves.
                foreach (Control c in Controls)
                {
                    if (c == contentPanel) continue;
                    if (c.Top >= contentPanel.Bottom) c.Top += growth;
                }
                _statusLabel.Height += growth;
                contentPanel.Height += growth;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + growth);
            }
        }

        /// <summary>
        /// Replaces the Update Now handler with a restart handler, and Later's handler with one
        /// that only closes. OnRemindClick would set UserChoice back to RemindLater, while the
        /// replacement keeps the Download choice made by ShowAttemptResult.
        /// </summary>
        private void ShowRestartState()
        {
            _downloadBtn.Text = "Restart AutoCAD";
            _downloadBtn.Enabled = true;
            _downloadBtn.BackColor = BrandBlue;
            _downloadBtn.Click -= OnDownloadClick;
            _downloadBtn.Click += OnRestartAutoCAD;
            _remindBtn.Text = "Later";
            _remindBtn.Visible = true;
            _remindBtn.Click -= OnRemindClick;
            _remindBtn.Click += (s, ev) =>
            {
                Close();
            };
            _skipBtn.Visible = false;
        }

        /// <summary>
        /// Tell AutoCAD to restart (open new AutoCAD, close this one).
        /// Creates a temp .bat that waits for AutoCAD to exit, runs the updater if one
        /// was extracted, then launches a new instance.
        /// </summary>
        private void OnRestartAutoCAD(object? sender, System.EventArgs e)
        {
            // Writes a batch helper into the attempt directory, starts it without a window, closes
            // the dialog, and asks AutoCAD to quit on its next Idle. The helper polls tasklist for
            // this PID about once a second, runs the updater only when it was prepared, pauses
            // again, relaunches the same executable, and deletes its own file.
            try
            {
                var currentExe = Process.GetCurrentProcess().MainModule!.FileName;
                var currentPid = Process.GetCurrentProcess().Id;

                // Helper waits indefinitely for graceful exit. It never closes a document
                // or kills AutoCAD. Only after AutoCAD exits does it launch the updater.
                var officialUpdater = !string.IsNullOrEmpty(_updaterExePath) &&
                                      File.Exists(_updaterExePath) &&
                                      !string.IsNullOrEmpty(_zipPath) &&
                                      File.Exists(_zipPath)
                    ? _updaterExePath
                    : string.Empty;
                // The ZIP argument is blank whenever the updater is blank, so the batch file's
                // UPDATER test alone decides whether the updater runs.
                var updaterZip = !string.IsNullOrEmpty(officialUpdater) ? _zipPath : string.Empty;
                var restartScript = Path.Combine(_attemptDirectory!, "leaf_restart.bat");
                // Values go into quoted set "NAME=value" lines, so paths with spaces survive. The
                // updater gets --year with the same assembly-name suffix used elsewhere, and %~f0
                // lets the script delete its own file.
                File.WriteAllText(restartScript,
                    $"@echo off\r\n" +
                    $"set \"PID={currentPid}\"\r\n" +
                    $"set \"ACAD={currentExe}\"\r\n" +
                    $"set \"UPDATER={officialUpdater}\"\r\n" +
                    $"set \"ZIP={updaterZip}\"\r\n" +
                    $"REM Wait for graceful shutdown; never force-kill AutoCAD.\r\n" +
                    $":wait_for_acad\r\n" +
                    $"  tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\r\n" +
                    $"  if errorlevel 1 goto launch\r\n" +
                    $"  ping -n 2 127.0.0.1 >nul\r\n" +
                    $"  goto wait_for_acad\r\n" +
                    $":launch\r\n" +
                    $"if not \"%UPDATER%\"==\"\" if exist \"%UPDATER%\" (\r\n" +
                    $"  \"%UPDATER%\" --zip \"%ZIP%\" --wait-for-pid %PID% --year {System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.Substring("ObteVio".Length)}\r\n" +
                    $")\r\n" +
                    $"ping -n 2 127.0.0.1 >nul\r\n" +
                    $"start \"\" \"%ACAD%\"\r\n" +
                    $"del \"%~f0\"\r\n");

                // UseShellExecute false with CreateNoWindow runs the script with no console window
                // showing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = restartScript,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Close this dialog and request orderly AutoCAD shutdown exactly once.
                Close();
                try
                {
                    var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    editor?.WriteMessage("\nAutoCAD will restart after drawings are saved and closed.\n");
                }
                catch { }
                // Quitting is deferred to AutoCAD's Idle event instead of happening inside this
                // click handler. The message above tells the user that drawings get saved and
                // closed first.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnRestartIdle;
            }
            catch
            {
                // Can't restart — just close
                Close();
            }
        }

        /// <summary>
        /// Unsubscribes first, so it runs only once. With an active document it queues a QUIT
        /// command so AutoCAD exits through its normal command path; with no document it calls
        /// Application.Quit directly. Any exception is ignored.
        /// </summary>
        private static void OnRestartIdle(object? sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnRestartIdle;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.SendStringToExecute("_.QUIT\n", true, false, true);
                else
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
            }
            catch { /* AutoCAD may already be shutting down */ }
        }

        /// <summary>
        /// Turns the primary button into Close and hides Later, leaving UserChoice as
        /// ShowAttemptResult set it.
        /// </summary>
        private void ShowCloseState()
        {
            _downloadBtn.Text = "Close";
            _downloadBtn.Enabled = true;
            _downloadBtn.BackColor = BrandBlue;
            _downloadBtn.Click -= OnDownloadClick;
            _downloadBtn.Click += (s, ev) => Close();
            _remindBtn.Visible = false;
        }

        /// <summary>
        /// An async void event handler. Every exception is caught below, so none escapes to the
        /// message loop, and each route ends in ShowAttemptResult.
        /// </summary>
        private async void OnDownloadClick(object? sender, System.EventArgs e)
        {
            // Always release temporary authority from a prior failed or
            // completed attempt before beginning anything mutable.
            ReleaseVerifiedDownload();
            // Clearing all per-attempt fields first means a retry after a failure never reuses the
            // previous directory, ZIP, updater path or staging decision.
            _attemptDirectory = null;
            // Default to cancel/error — only updated to a real state in try block
            AttemptResult = UpdateAttemptResult.Cancelled();
            UserChoice = Choice.RemindLater;
            _zipPath = null;
            _updaterExePath = null;
            _afterStaging = null;

            // Disable Download button during operation; show Cancel state on Remind button
            _downloadBtn.Enabled = false;
            _downloadBtn.Text = "Updating...";
            _downloadBtn.BackColor = System.Drawing.Color.FromArgb(150, 150, 150);
            _skipBtn.Enabled = false;
            _remindBtn.Text = "Cancel";
            _progressBar.Visible = true;
            _statusLabel.Visible = true;
            // The token source exists only for this attempt. Its presence is what makes Later act
            // as Cancel and what OnFormClosing cancels.
            _cts = new CancellationTokenSource();

            try
            {
                var bundleExists = BundleExists();
                var zipAvailable = !string.IsNullOrEmpty(_updateZipUrl);

                // The ZIP route needs both an existing bundle folder and a ZIP URL. No bundle
                // means first install; a bundle without a ZIP URL falls through to the browser.
                if (bundleExists && zipAvailable)
                {
                    _statusLabel.Text = "Downloading update...";
                    // Each attempt gets a fresh folder; the downloaded ZIP, the extracted updater
                    // and the restart script all live there.
                    _attemptDirectory = UpdateAttemptDirectory.Create();
                    var zipPath = Path.Combine(_attemptDirectory, "ObteVio_Update.zip");
                    // The progress callback turns bytes into a percentage, or -1 when the total is
                    // unknown. For example, 3 MB of 12 MB gives 25, and a total of 0 gives -1 and
                    // a Marquee bar. Rejections by the downloader are sent to telemetry tagged
                    // with asset zip.
                    _verifiedDownload = await UpdateDownloader.DownloadVerifiedAsync(
                        null,
                        _updateZipUrl,
                        zipPath,
                        _updateZipDigest,
                        (r, t) => UpdateProgress((int)(t > 0 ? r * 100 / t : -1), r, t > 0 ? t : -1),
                        reason => Test1.Telemetry.Telemetry.TrackEvent(
                            "update_download_rejected",
                            new System.Collections.Generic.Dictionary<string, string>
                            {
                                { "reason", reason },
                                { "asset", "zip" }
                            }),
                        _cts.Token);

                    // Cancellation during or right after the download lands in the
                    // OperationCanceledException handler, which resets the dialog.
                    _cts.Token.ThrowIfCancellationRequested();

                    _statusLabel.Text = "Applying update...";
                    var userBundlePath = GetUserBundlePath();
                    // The year suffix comes from the assembly name. A non-numeric suffix throws
                    // and is reported as a failed attempt.
                    var updateYear = int.Parse(
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!
                            .Substring("ObteVio".Length));
                    // Chooses between the two staging routes before anything on disk changes.
                    var loaderPath = UpdatePayloadPlan.ProgramFilesHasLoader(
                        UpdatePayloadPlan.ProgramFilesBundle,
                        updateYear);
                    // Last cancellation point before the update is applied.
                    _cts.Token.ThrowIfCancellationRequested();
                    // StageZip receives the staging work and the updater preparation as two
                    // delegates and returns the result that ShowAttemptResult displays. The second
                    // delegate reads the _afterStaging value set by the first.
                    AttemptResult = UpdateAttemptResult.StageZip(
                        () =>
                        {
                            // Program Files loader route: stages into the user payload root,
                            // retires legacy installs, records the outcome for UpdateChecker, and
                            // keeps the DecideAfterStaging result for ShowAttemptResult.
                            if (loaderPath)
                            {
                                // Stage the payload, retire legacy installs and decide what to show next.
                                var staged = UpdatePayloadPlan.Stage(
                                    zipPath,
                                    UpdatePayloadPlan.UserPayloadRoot,
                                    updateYear,
                                    null,
                                    null);
                                var retire = UpdatePayloadPlan.RetireLegacy(
                                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    UpdatePayloadPlan.ProgramFilesBundle,
                                    () => DateTime.UtcNow,
                                    new UpdateLoaderRegistry());
                                _afterStaging = UpdatePayloadPlan.DecideAfterStaging(retire, staged);
                                UpdateChecker.WritePayloadUpdateOutcome(staged, retire);
                            }
                            else
                            {
                                // No Program Files loader: extract into the per-user bundle.
                                ExtractToUserBundle(zipPath, userBundlePath);
                            }
                        },
                        () =>
                        {
                            // No updater is prepared when the staging decision will not offer a
                            // restart, because only the restart button uses it.
                            if (_afterStaging != null && !_afterStaging.ShowRestart) return;
                            _updaterExePath = ExtractUpdaterExe(zipPath, _attemptDirectory!);
                            // Set together with _updaterExePath, so OnRestartAutoCAD can pass both
                            // to the updater.
                            _zipPath = zipPath;
                        });
                    ShowAttemptResult();
                }
                else if (!bundleExists)
                {
                    // First-time install — download and run the installer.
                    var downloadUrl = !string.IsNullOrEmpty(_msiUrl)
                        ? _msiUrl
                        : _releasePageUrl;

                    // The installer URL falls back to the release page. With neither, the attempt
                    // fails before any folder is created.
                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        AttemptResult = UpdateAttemptResult.Failed("No download URL available.");
                        ShowAttemptResult();
                        return;
                    }

                    _statusLabel.Text = "Downloading installer (first-time setup)...";
                    _attemptDirectory = UpdateAttemptDirectory.Create();
                    var msiPath = Path.Combine(_attemptDirectory, "ObteVio_Update.msi");
                    // The expected digest is chosen by DigestForInstallerUrl from the URL actually
                    // used, the installer URL and the installer digest. Rejections are sent to
                    // telemetry tagged with asset msi.
                    _verifiedDownload = await UpdateDownloader.DownloadVerifiedAsync(
                        null,
                        downloadUrl,
                        msiPath,
                        UpdateDownloader.DigestForInstallerUrl(downloadUrl, _msiUrl, _msiDigest),
                        (r, t) => UpdateProgress((int)(t > 0 ? r * 100 / t : -1), r, t > 0 ? t : -1),
                        reason => Test1.Telemetry.Telemetry.TrackEvent(
                            "update_download_rejected",
                            new System.Collections.Generic.Dictionary<string, string>
                            {
                                { "reason", reason },
                                { "asset", "msi" }
                            }),
                        _cts.Token);

                    _cts.Token.ThrowIfCancellationRequested();

                    // LaunchInstaller gets a signature check and a launcher. If the MSI is not
                    // signed as expected, the check releases the download handle, deletes the
                    // file, logs telemetry and throws. The launcher reports whether msiexec
                    // started.
                    AttemptResult = UpdateAttemptResult.LaunchInstaller(
                        () =>
                        {
                            // Fail closed before an elevated Windows Installer process
                            // ever receives a file that is not our release signature.
                            if (!UpdateZipSecurity.IsTrustedLeafSignedFile(
                                    msiPath,
                                    out var rejection))
                            {
                                ReleaseVerifiedDownload();
                                try { File.Delete(msiPath); } catch { }
                                Test1.Telemetry.Telemetry.TrackEvent(
                                    "update_installer_rejected",
                                    new System.Collections.Generic.Dictionary<string, string>
                                    {
                                        { "reason", rejection ?? "unknown" }
                                    });
                                throw new InvalidOperationException(
                                    "The downloaded installer is not signed by QuavaVik and was not run.");
                            }
                        },
                        () =>
                        {
                            // Hand the verified installer to msiexec.
                            return Process.Start(new ProcessStartInfo
                            {
                                FileName = "msiexec.exe",
                                Arguments = $"/i \"{msiPath}\"",
                                UseShellExecute = true,
                            }) != null;
                        });
                    ShowAttemptResult();
                }
                else
                {
                    // Bundle exists but no update ZIP is available. Falls
                    // back to opening the installer URL or the release page in
                    // the user's browser.
                    var url = !string.IsNullOrEmpty(_msiUrl) ? _msiUrl : _releasePageUrl;
                    // The browser route downloads nothing, so it checks cancellation once before
                    // opening the URL.
                    _cts.Token.ThrowIfCancellationRequested();
                    AttemptResult = UpdateAttemptResult.OpenBrowser(
                        url,
                        () => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }) != null);
                    ShowAttemptResult();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any await or explicit check ends here and puts the dialog back
                // in its initial state.
                AttemptResult = UpdateAttemptResult.Cancelled();
                ShowAttemptResult();
            }
            catch (Exception ex)
            {
                // Any other failure, including errors rethrown by ExtractUpdaterExe and
                // RedirectRegistryLoaders, becomes a Failed result whose message ShowAttemptResult
                // displays.
                AttemptResult = UpdateAttemptResult.Failed(ex.Message);
                ShowAttemptResult();
            }
            finally
            {
                // Release the held download only if the form was disposed meanwhile.
                if (IsDisposed)
                {
                    ReleaseVerifiedDownload();
                }
                // Clearing _cts turns the Later button back into a plain close for the next click.
                if (_cts != null) { _cts.Dispose(); _cts = null; }
            }
        }

        /// <summary>
        /// Convert raw release-notes markdown to a plain-text, readable format.
        /// Upper-cases headings and converts bullet dashes to •.
        /// </summary>
        private static string FormatReleaseNotes(string body)
        {
            // Empty or whitespace-only notes get a placeholder instead of a blank box.
            if (string.IsNullOrWhiteSpace(body))
                return "(No release notes available)";

            // Each line is classified by its start after leading whitespace is trimmed: a bullet,
            // a whole-line bold heading, a # heading, or plain text passed through with its
            // original indentation.
            var lines = body.Split('\n');
            var result = new System.Text.StringBuilder();

            foreach (var line in lines)
            {
                var trimmed = line.TrimStart();

                // Bullet lines: - item or * item
                if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
                {
                    // For example, "  - Fixed crash" becomes "  • Fixed crash".
                    result.AppendLine("  • " + trimmed.Substring(2));
                }
                // Bold headings: **Bug Fixes** or **What's New**
                else if (trimmed.StartsWith("**") && trimmed.EndsWith("**"))
                {
                    // For example, "**Bug Fixes**" becomes "BUG FIXES". Trim('*') strips every
                    // leading and trailing asterisk.
                    result.AppendLine(trimmed.Trim('*').ToUpperInvariant());
                }
                // Markdown headings: ## Heading or # Heading
                else if (trimmed.StartsWith("#"))
                {
                    // For example, "## What's New" becomes WHAT'S NEW, preceded by a blank line
                    // unless it is the first output. A line made only of # characters is dropped.
                    var heading = trimmed.TrimStart('#').Trim();
                    if (!string.IsNullOrEmpty(heading))
                    {
                        if (result.Length > 0) result.AppendLine();
                        result.AppendLine(heading.ToUpperInvariant());
                    }
                }
                else
                {
                    result.AppendLine(line);
                }
            }

            // Removes the trailing newline from the last AppendLine and any blank lines at the
            // end.
            return result.ToString().TrimEnd();
        }
    }
}
