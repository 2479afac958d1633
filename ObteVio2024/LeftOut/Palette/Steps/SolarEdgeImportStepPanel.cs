/*
 * Decides whether the SolarEdge PDF import step in an AutoCAD palette may start, is finished, or
 * is blocked, and drives the panel that runs that import. SolarEdgeImportGate holds
 * side-effect-free rules and user messages, plus one static stop flag. SolarEdgeImportStepPanel
 * reads counts from the active drawing and its stored properties, asks the gate for a result, and
 * shows it in labels and button states. The Import and Clear buttons lock the panel, subscribe to
 * command events, then send the command. When that command ends, is cancelled or fails, a deferred
 * callback unlocks the panel, rereads counts, and either stores the import confirmation or sets a
 * blocking message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObteVio.Audit;
using ObteVio.Estimate;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Apart from the stop flag, every member is a rule or a message builder working only on its
    /// arguments, so both the panel and other callers can share the same decisions.
    /// </summary>
    public static class SolarEdgeImportGate
    {
        /// <summary>
        /// Static, so it is shared by every document and panel in the process. NoteImportStopped
        /// sets it, and TakeImportStopped reads and resets it once after an import command ends.
        /// </summary>
        private static bool _importStopped;

        /// <summary>
        /// Returns null when there is nothing to report. At most ten handles are listed; for 13
        /// handles, the first 10 are joined and ", and 3 more" is appended.
        /// </summary>
        public static string GetUnreadableGroupsRefusal(IReadOnlyList<string> unreadableGroupHandles)
        {
            if (unreadableGroupHandles == null || unreadableGroupHandles.Count == 0)
                return null;
            var shown = string.Join(", ", unreadableGroupHandles.Take(10));
            if (unreadableGroupHandles.Count > 10)
                shown += $", and {unreadableGroupHandles.Count - 10} more";
            return "SolarEdge import stopped: could not read " + unreadableGroupHandles.Count
                + " selected panel group(s) (" + shown + "). Nothing was imported.";
        }

        /// <summary>
        /// Uses the same null-for-nothing and ten-handle rule as the unreadable-groups message, but
        /// tells the user to move the stray blocks to another layer.
        /// </summary>
        public static string GetStrayBlocksRefusal(IReadOnlyList<string> strayBlockHandles)
        {
            if (strayBlockHandles == null || strayBlockHandles.Count == 0)
                return null;
            var shown = string.Join(", ", strayBlockHandles.Take(10));
            if (strayBlockHandles.Count > 10)
                shown += $", and {strayBlockHandles.Count - 10} more";
            return "SolarEdge import stopped: " + strayBlockHandles.Count + " block(s) on the panel group layer are not panel groups ("
                + shown + "). Move them to another layer, then import again. Nothing was imported.";
        }

        /// <summary>
        /// Passes no expected count and no duplicates, so only the presence of strings and the
        /// confirmation flag decide readiness.
        /// </summary>
        public static bool IsReady(bool importConfirmed, int stringCount)
        {
            return Evaluate(importConfirmed, stringCount, 0, 0).IsReady;
        }

        public static bool IsReady(DrawingPropertiesJson defaults, int stringCount)
        {
            return Evaluate(defaults, stringCount).IsReady;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure wins. With 0 strings and 3
        /// duplicates the result is MissingImportedStrings, not DuplicateImportedStrings. An
        /// expectedStringCount of 0 turns the count-change check off. Example: confirmed, 12
        /// current and 14 expected gives ImportedStringCountChanged.
        /// </summary>
        public static SolarEdgeImportGateResult Evaluate(
            bool importConfirmed,
            int currentStringCount,
            int expectedStringCount = 0,
            int duplicateStringCount = 0)
        {
            if (currentStringCount <= 0)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.MissingImportedStrings, currentStringCount, expectedStringCount, 0);

            // Duplicates block the step even when the import was confirmed and the counts match.
            // The duplicate count is carried only in this result.
            if (duplicateStringCount > 0)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.DuplicateImportedStrings, currentStringCount, expectedStringCount, duplicateStringCount);

            if (!importConfirmed)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.MissingImportConfirmation, currentStringCount, expectedStringCount, 0);

            if (expectedStringCount > 0 && expectedStringCount != currentStringCount)
                return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.ImportedStringCountChanged, currentStringCount, expectedStringCount, 0);

            return new SolarEdgeImportGateResult(SolarEdgeImportGateStatus.Ready, currentStringCount, expectedStringCount, 0);
        }

        /// <summary>
        /// Null defaults count as an unconfirmed import with no expected count, so with any strings
        /// present the result is MissingImportConfirmation unless duplicates come first.
        /// </summary>
        public static SolarEdgeImportGateResult Evaluate(DrawingPropertiesJson defaults, int currentStringCount, int duplicateStringCount = 0)
        {
            if (defaults == null)
                return Evaluate(false, currentStringCount, 0, duplicateStringCount);

            return Evaluate(
                defaults.SolarEdgePdfImportConfirmed,
                currentStringCount,
                defaults.SolarEdgeImportedStringCount,
                duplicateStringCount);
        }

        /// <summary>
        /// Needs strict growth. Equal counts, for example 0 before and 0 after, never confirm an
        /// import.
        /// </summary>
        public static bool ShouldConfirmCompletedImport(int stringCountBeforeImport, int stringCountAfterImport)
        {
            return stringCountAfterImport > stringCountBeforeImport;
        }

        /// <summary>
        /// Records a fully completed PDF import with <paramref name="stringCount"/> as the imported
        /// string count. Returns true when the stored values changed.
        /// </summary>
        public static bool ApplyImportSuccess(DrawingPropertiesJson defaults, int stringCount)
        {
            if (defaults == null)
                return false;

            // A negative count is stored as 0, so the stored expected count is never negative.
            if (stringCount < 0)
                stringCount = 0;

            // Computed before the writes so the caller can skip saving when the stored values
            // already match.
            bool changed =
                !defaults.SolarEdgePdfImportConfirmed ||
                defaults.SolarEdgeImportedStringCount != stringCount;

            defaults.SolarEdgePdfImportConfirmed = true;
            defaults.SolarEdgeImportedStringCount = stringCount;

            return changed;
        }

        /// <summary>
        /// Only a drawing with no string objects may start an import; re-importing first needs
        /// Clear Existing Strings.
        /// </summary>
        public static bool CanStartImport(int existingStringCount)
        {
            return existingStringCount <= 0;
        }

        public static string GetImportStartMessage(int existingStringCount)
        {
            if (!CanStartImport(existingStringCount))
                return "Found " + existingStringCount + " existing string object(s). Clear existing strings before importing or re-importing a SolarEdge PDF.";

            return "Ready to import a SolarEdge PDF.";
        }

        /// <summary>
        /// With 0 groups drawn, the message says nothing was drawn. Otherwise it gives the count
        /// and points the user to Undo.
        /// </summary>
        public static string GetPlacementFailureMessage(string groupName, string failure, int groupsAlreadyDrawn)
        {
            if (groupsAlreadyDrawn == 0)
            {
                return "SolarEdge import stopped: could not draw strings for panel group '" + groupName + "': " + failure +
                       ". No strings were drawn; the panel groups may have been regrouped.";
            }

            return "SolarEdge import stopped: could not draw strings for panel group '" + groupName + "': " + failure +
                   ". " + groupsAlreadyDrawn +
                   " panel group(s) were already drawn; use Undo to remove them.";
        }

        public static void NoteImportStopped()
        {
            _importStopped = true;
        }

        public static void ClearImportStopped()
        {
            _importStopped = false;
        }

        /// <summary>Reads and clears the stopped flag.</summary>
        public static bool TakeImportStopped()
        {
            // Reading and clearing together means a stopped import is reported once; a later
            // command end without a new stop sees false.
            var stopped = _importStopped;
            _importStopped = false;
            return stopped;
        }

        public static string GetImportStoppedMessage()
        {
            return "The import stopped before it finished; see the command line. Use Undo to remove anything it drew, then import again.";
        }

        public static bool IsImportCommand(string commandName)
        {
            // Case-insensitive, and matches the command name that the Import button sends.
            return string.Equals(commandName, "ImportSolarEdgePDF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cancellation is checked before string growth. Example: not cancelled, 0 before and 8
        /// after gives "Imported 8 SolarEdge string object(s)."; 0 before and 0 after gives the
        /// "did not create any" message.
        /// </summary>
        public static string GetImportFinishedMessage(bool wasCancelled, int stringCountBeforeImport, int stringCountAfterImport)
        {
            if (wasCancelled)
                return "SolarEdge PDF import was cancelled. Select the SolarEdge stringing report PDF to continue.";

            if (ShouldConfirmCompletedImport(stringCountBeforeImport, stringCountAfterImport))
                return "Imported " + (stringCountAfterImport - stringCountBeforeImport) + " SolarEdge string object(s).";

            return "SolarEdge PDF import finished but did not create any string objects. Confirm this is the SolarEdge stringing report PDF, then re-run Import SolarEdge PDF.";
        }
    }

    /// <summary>
    /// Step 2 panel for importing a SolarEdge stringing PDF. The Import button fires
    /// ImportSolarEdgePDF; its prompts then step the user through PDF selection and, after
    /// the import, optimizer and inverter placement.
    /// </summary>
    public class SolarEdgeImportStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Passed with every deferred post-command refresh to
        /// PaletteUiDispatch.RunOnceWhenIdleOrPumped.
        /// </summary>
        private const int RefreshFallbackMs = 750;

        int _panelGroupCount;
        int _panelCount;
        int _stringCount;
        /// <summary>
        /// The expected count stored in the drawing properties at confirmation, which is compared
        /// with the live string count.
        /// </summary>
        int _importedStringCount;
        /// <summary>
        /// Captured when Import is clicked, so the command-end handler can tell whether the import
        /// created strings.
        /// </summary>
        int _stringCountBeforeImport;
        int _duplicateStringCount;
        bool _importConfirmed;
        /// <summary>
        /// True from LockButtons until a command-end callback runs. It makes both click handlers
        /// return early and keeps all three buttons disabled.
        /// </summary>
        bool _commandInFlight;
        /// <summary>
        /// A message that replaces the normal string status while the gate is not ready. It is set
        /// after a stopped, cancelled or empty import and is cleared once the gate becomes ready.
        /// </summary>
        string _blockedStatusOverride;

        Button _btnImport;
        Button _btnClearStrings;
        Button _btnRefresh;
        Label _groupStatusLabel;
        Label _stringStatusLabel;
        Label _detailLabel;

        public string StepName => "Import PDF";
        public string StepNumber => "2";
        public UserControl Control => this;
        public StepStatus Status { get; set; }

        /// <summary>
        /// CanAdvance uses the cached fields from the last RefreshCounts. HasDrawingPrerequisites
        /// rereads the drawing each time.
        /// </summary>
        public bool CanAdvance => CurrentGate.IsReady;
        public bool HasDrawingPrerequisites() => HasConfirmedImportedStrings();
        SolarEdgeImportGateResult CurrentGate =>
            SolarEdgeImportGate.Evaluate(_importConfirmed, _stringCount, _importedStringCount, _duplicateStringCount);

        /// <summary>
        /// PaletteTheme.Apply runs after BuildLayout, so it sees the controls built there.
        /// </summary>
        public SolarEdgeImportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        void BuildLayout()
        {
            // The flow is docked to the top and auto-sizes, so the outer AutoScroll panel scrolls
            // once the content is taller than the palette.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 8, 12, 8)
            };

            var headerLabel = new Label
            {
                Text = "SOLAREDGE PDF IMPORT", Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary, AutoSize = true, Margin = new Padding(0, 0, 0, 2)
            };
            flow.Controls.Add(headerLabel);

            var descLabel = new Label
            {
                Text = "Import a SolarEdge stringing report PDF and match it to the panel groups from Step 1. The PDF stays the electrical design source of truth; Branch uses the imported strings for counts, schedules, and tracking.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary, AutoSize = true,
                MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(descLabel);

            _groupStatusLabel = new Label
            {
                Text = "Checking panel groups...", Font = PaletteTheme.Helper,
                ForeColor = TextSecondary, AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 4)
            };
            flow.Controls.Add(_groupStatusLabel);

            _stringStatusLabel = new Label
            {
                Text = "No imported strings found yet.", Font = PaletteTheme.Helper,
                ForeColor = TextSecondary, AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_stringStatusLabel);

            _btnImport = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Import SolarEdge PDF", Size = new Size(190, 32),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary, BackColor = BrandBlue, Margin = new Padding(0, 2, 0, 4)
            };
            _btnImport.FlatAppearance.BorderSize = 0;
            _btnImport.Click += BtnImport_Click;
            flow.Controls.Add(_btnImport);

            _btnClearStrings = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Clear Existing Strings", Size = new Size(180, 28),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Helper,
                ForeColor = WarningOrange, BackColor = PaletteTheme.Surface, Margin = new Padding(0, 0, 0, 4)
            };
            _btnClearStrings.FlatAppearance.BorderColor = WarningOrange;
            _btnClearStrings.Click += BtnClearStrings_Click;
            flow.Controls.Add(_btnClearStrings);

            _btnRefresh = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Refresh Counts", Size = new Size(130, 28),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Helper,
                ForeColor = BrandBlue, BackColor = PaletteTheme.Surface, Margin = new Padding(0, 0, 0, 8)
            };
            _btnRefresh.FlatAppearance.BorderColor = BrandBlue;
            _btnRefresh.Click += (s, e) => RefreshCounts();
            flow.Controls.Add(_btnRefresh);

            _detailLabel = new Label
            {
                Text = "For ground-mount SolarEdge PDFs, choose Rack blocks in Step 1 before creating match groups. After the import matches the PDF, the command asks two questions on the command line: draw optimizers on the strings (default Yes, from the ratio detected in the PDF) and place inverters now (default Yes; answer No and place them later with AddInverter). It does not ask for homerun or cable-schedule placement.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary, AutoSize = true,
                MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_detailLabel);

            // Keep every wrapping label sized to the column so nothing clips.
            flow.SizeChanged += (s, e) =>
            {
                // The usable width excludes the flow's left and right padding (12 + 12), so a
                // 300-pixel flow wraps labels at 276.
                var w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
                _groupStatusLabel.MaximumSize = new Size(w, 0);
                _stringStatusLabel.MaximumSize = new Size(w, 0);
                _detailLabel.MaximumSize = new Size(w, 0);
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        public void Activate()
        {
            // Each activation rereads the drawing, so counts changed while another step was shown
            // are picked up.
            RefreshCounts();
        }

        public void Deactivate() { }

        void BtnImport_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            // Refreshing first makes the checks below use the live group and string counts, not
            // the values from the last refresh.
            RefreshCounts();
            if (_panelGroupCount <= 0)
            {
                _groupStatusLabel.Text = "Create panel groups in Step 1 before importing the SolarEdge PDF.";
                _groupStatusLabel.ForeColor = WarningOrange;
                return;
            }

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!SolarEdgeImportGate.CanStartImport(_stringCount))
            {
                _stringStatusLabel.Text = SolarEdgeImportGate.GetImportStartMessage(_stringCount);
                _stringStatusLabel.ForeColor = WarningOrange;
                return;
            }

            // The pre-import count is saved, the override is dropped, and the stored confirmation
            // is cleared before the command runs. An import that stops or is cancelled then leaves
            // the step unconfirmed, not carrying an older confirmation.
            _stringCountBeforeImport = _stringCount;
            _blockedStatusOverride = null;
            ClearImportConfirmation();
            LockButtons("Importing SolarEdge PDF... prior PDF confirmation was cleared. Select the PDF and follow the command-line prompts.");
            // Subscribing before sending the command means its end event cannot arrive before the
            // handlers are attached.
            SubscribeCommandRefresh(doc, "ImportSolarEdgePDF");

            // Esc Esc clears any command already running; the newline runs the command.
            AcadApp.MainWindow.Focus();
            doc.SendStringToExecute("\u001B\u001BImportSolarEdgePDF\n", true, false, false);
        }

        void BtnClearStrings_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            RefreshCounts();
            // When there is nothing to clear, the user is told so and no command or confirmation
            // dialog runs.
            if (_stringCount <= 0)
            {
                _stringStatusLabel.Text = "No existing strings to clear.";
                _stringStatusLabel.ForeColor = TextSecondary;
                return;
            }

            var answer = MessageBox.Show(
                "This will clear existing string objects from the drawing before SolarEdge PDF import. Continue?",
                "Clear Existing Strings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Deleting strings makes any stored confirmation stale, so it is cleared before
            // DeleteString runs.
            ClearImportConfirmation();
            _blockedStatusOverride = null;
            LockButtons("Clearing existing strings...");
            SubscribeCommandRefresh(doc, "DeleteString");
            AcadApp.MainWindow.Focus();
            doc.SendStringToExecute("\u001B\u001BDeleteString\n", true, false, false);
        }

        void RefreshCounts()
        {
            // Any failure, like a missing document, zeroes every count and the confirmation. The
            // gate then reports MissingImportedStrings and the Import and Clear buttons are
            // disabled.
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    _panelGroupCount = 0;
                    _panelCount = 0;
                    _stringCount = 0;
                    _importedStringCount = 0;
                    _duplicateStringCount = 0;
                    _importConfirmed = false;
                    UpdateLabels();
                    return;
                }

                // The document is locked while the database snapshot and the stored properties are
                // read.
                using (doc.LockDocument())
                {
                    var snapshot = PaletteDrawingCounts.ReadSnapshot(doc.Database, includeSubdividers: true);
                    _panelGroupCount = snapshot.PanelGroupCount;
                    _panelCount = snapshot.PanelGroupPanelCount;
                    _stringCount = snapshot.StringPolylineCount;
                    _duplicateStringCount = snapshot.DuplicateStringPolylineCount;

                    // DrawingProperties.Default supplies the confirmation flag and the expected
                    // count that the gate compares with the live count.
                    var properties = new DrawingProperties();
                    _importConfirmed = properties.Default.SolarEdgePdfImportConfirmed;
                    _importedStringCount = properties.Default.SolarEdgeImportedStringCount;
                }
            }
            catch
            {
                _panelGroupCount = 0;
                _panelCount = 0;
                _stringCount = 0;
                _importedStringCount = 0;
                _duplicateStringCount = 0;
                _importConfirmed = false;
            }
            UpdateLabels();
            // Lets the palette controller update step navigation from the new state. A failure
            // there is ignored so it cannot undo the refresh.
            try { ObteVio.Palette.PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
        }

        void UpdateLabels()
        {
            var gate = CurrentGate;

            if (_groupStatusLabel != null)
            {
                _groupStatusLabel.Text = _panelGroupCount > 0
                    ? $"Panel groups ready: {_panelGroupCount} group(s), {_panelCount} panel(s)."
                    : "No panel groups found. Go back to Step 1 and create panel groups first.";
                _groupStatusLabel.ForeColor = _panelGroupCount > 0 ? SuccessGreen : WarningOrange;
            }

            if (_stringStatusLabel != null)
            {
                // A ready gate always drops an earlier blocking message.
                if (gate.IsReady)
                    _blockedStatusOverride = null;

                // The string status is chosen in this order: override, then the existing-strings
                // message, then the ready text, then the gate's own message. Example: 5 strings,
                // not confirmed and no override shows GetImportStartMessage, because an import
                // cannot start over existing strings.
                bool clearedDuringImport = !string.IsNullOrWhiteSpace(_blockedStatusOverride) && !gate.IsReady;
                _stringStatusLabel.Text = clearedDuringImport
                    ? _blockedStatusOverride
                    : !SolarEdgeImportGate.CanStartImport(_stringCount) && !gate.IsReady
                        ? SolarEdgeImportGate.GetImportStartMessage(_stringCount)
                        : gate.IsReady
                            ? $"Imported SolarEdge strings found: {_stringCount}. Click Next to review counts."
                            : gate.Message;
                // Missing strings is the normal starting state, so it uses the neutral color;
                // every other blocked state uses the warning color.
                _stringStatusLabel.ForeColor = gate.IsReady
                    ? SuccessGreen
                    : gate.Status == SolarEdgeImportGateStatus.MissingImportedStrings
                        ? TextSecondary
                        : WarningOrange;
            }

            if (_btnImport != null)
            {
                // Import stays disabled while any string object exists, so the only path to a
                // re-import runs through Clear Existing Strings.
                _btnImport.Enabled = !_commandInFlight && _panelGroupCount > 0 && SolarEdgeImportGate.CanStartImport(_stringCount);
            }

            if (_btnClearStrings != null)
            {
                _btnClearStrings.Enabled = !_commandInFlight && _stringCount > 0;
            }

            if (_btnRefresh != null)
            {
                _btnRefresh.Enabled = !_commandInFlight;
            }
        }

        bool HasConfirmedImportedStrings()
        {
            // Unlike RefreshCounts, an exception here is written to the command line with its type
            // and message, and the result is false.
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return false;

                using (doc.LockDocument())
                {
                    var properties = new DrawingProperties();
                    var snapshot = PaletteDrawingCounts.ReadSnapshot(doc.Database, includeSubdividers: true);
                    // Reads the defaults and the snapshot together so the result does not depend
                    // on the panel's cached fields.
                    var gateResult = SolarEdgeImportGate.Evaluate(
                        properties.Default,
                        snapshot.StringPolylineCount,
                        snapshot.DuplicateStringPolylineCount);
                    return gateResult.IsReady;
                }
            }
            catch (System.Exception ex)
            {
                AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n[Palette/" + StepName + "] prerequisite check failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                return false;
            }
        }

        void LockButtons(string status)
        {
            // Setting the flag before disabling keeps a second click from starting another command
            // while this one runs.
            _commandInFlight = true;
            if (_btnImport != null) _btnImport.Enabled = false;
            if (_btnClearStrings != null) _btnClearStrings.Enabled = false;
            if (_btnRefresh != null) _btnRefresh.Enabled = false;
            if (_stringStatusLabel != null)
            {
                _stringStatusLabel.Text = status;
                _stringStatusLabel.ForeColor = BrandBlue;
            }
        }

        void UnlockButtons()
        {
            // Only Refresh is re-enabled here. Import and Clear get their state from the
            // RefreshCounts and UpdateLabels calls that follow.
            _commandInFlight = false;
            if (_btnRefresh != null) _btnRefresh.Enabled = true;
        }

        void SubscribeCommandRefresh(Document doc, string expectedCommand)
        {
            // Declared before the lambdas so each deferred callback can dispose its own dispatch
            // registration when it runs.
            IDisposable refreshDispatch = null;
            CommandEventHandler onEnded = null;
            CommandEventHandler onFailed = null;

            // Remove the handlers so each command triggers a single refresh.
            void Unsubscribe()
            {
                doc.CommandEnded -= onEnded;
                doc.CommandCancelled -= onFailed;
                doc.CommandFailed -= onFailed;
            }

            onEnded = (s, ea) =>
            {
                // Events from other commands are ignored and the handlers stay attached until the
                // expected command finishes.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                // Unsubscribing first lets one command run produce only one deferred refresh.
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    refreshDispatch?.Dispose();
                    try { UnlockButtons(); } catch { }
                    try { RefreshCounts(); } catch { }
                    // RefreshCounts has just run, so _stringCount is the post-import count.
                    // Example: 0 before, 12 after and no stop flag calls MarkImportConfirmed(12),
                    // which stores confirmed with 12 expected. A stop flag instead shows the
                    // stopped message; no growth shows the empty-import message.
                    try
                    {
                        if (!SolarEdgeImportGate.IsImportCommand(expectedCommand))
                            _blockedStatusOverride = null;
                        else if (SolarEdgeImportGate.TakeImportStopped())
                            _blockedStatusOverride = SolarEdgeImportGate.GetImportStoppedMessage();
                        else if (SolarEdgeImportGate.ShouldConfirmCompletedImport(_stringCountBeforeImport, _stringCount))
                            MarkImportConfirmed(_stringCount);
                        else
                            _blockedStatusOverride = SolarEdgeImportGate.GetImportFinishedMessage(wasCancelled: false, _stringCountBeforeImport, _stringCount);
                    }
                    catch { }
                    // A second refresh reads the confirmation or shows the override that was just
                    // set.
                    try { RefreshCounts(); } catch { }
                }, RefreshFallbackMs);
            };
            // Cancel and failure share this handler. For the import command, both show the
            // cancelled message; for DeleteString, any override is cleared.
            onFailed = (s, ea) =>
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    refreshDispatch?.Dispose();
                    try { UnlockButtons(); } catch { }
                    try { RefreshCounts(); } catch { }
                    // No confirmation is written here. ClearImportConfirmation ran before the
                    // command, so the step stays blocked.
                    _blockedStatusOverride = SolarEdgeImportGate.IsImportCommand(expectedCommand)
                        ? SolarEdgeImportGate.GetImportFinishedMessage(wasCancelled: true, _stringCountBeforeImport, _stringCount)
                        : null;
                    try { UpdateLabels(); } catch { }
                    try { ObteVio.Palette.PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
                }, RefreshFallbackMs);
            };
            // All three events are attached so the buttons unlock however the command finishes.
            doc.CommandEnded += onEnded;
            doc.CommandCancelled += onFailed;
            doc.CommandFailed += onFailed;
        }

        void MarkImportConfirmed(int stringCount)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var properties = new DrawingProperties();
                // Saves only when the stored flag or count actually changed.
                if (SolarEdgeImportGate.ApplyImportSuccess(properties.Default, stringCount))
                    properties.Save();
            }
        }

        /// <summary>
        /// Always resets and saves both values, even when they are already false and 0.
        /// </summary>
        void ClearImportConfirmation()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var properties = new DrawingProperties();
                properties.Default.SolarEdgePdfImportConfirmed = false;
                properties.Default.SolarEdgeImportedStringCount = 0;
                properties.Save();
            }
        }

        static readonly Color BrandBlue = PaletteTheme.Primary;
        static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        /// <summary>
        /// Success and brand color both come from PaletteTheme.Primary, so ready labels show the
        /// primary color.
        /// </summary>
        static readonly Color SuccessGreen = PaletteTheme.Primary;
        static readonly Color WarningOrange = PaletteTheme.Warning;
        static readonly Color CardBorder = PaletteTheme.Border;
    }
}
