/*
 * Shows a details window for a finished command's outcome and defines an AutoCAD command that
 * aligns the active drawing's INSUNITS system variable with the distance unit stored in the layout
 * generation settings. The window takes a CommandOutcome, puts a failure outcome in place of null,
 * and lays out a title, a command and status line, a read-only detail text box and a Close button.
 * When the outcome carries a suggested next command, an extra button passes it to
 * LeafToast.RunSuggestedCommand and then closes the window. The command opens a telemetry scope,
 * compares the current INSUNITS with the code for the stored unit, writes it only when they
 * differ, and reads it back to confirm the change. Each path ends with an editor message and a
 * telemetry event that records the status.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Core;
using Test1.Telemetry;

namespace ObteVio
{
    internal sealed class LeafToastDetailsForm : Form
    {
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color SurfaceGray = Color.FromArgb(248, 249, 250);
        private static readonly Color TextPrimary = Color.FromArgb(28, 31, 35);
        /// <summary>
        /// This is never null after construction, because the constructor swaps a null argument for
        /// a failure outcome, so BuildUi reads its members without checks.
        /// </summary>
        private readonly CommandOutcome _outcome;

        public LeafToastDetailsForm(CommandOutcome outcome)
        {
            _outcome = outcome ?? CommandOutcome.Failure("Command", "Command did not complete.", null, null, null);
            // This runs before BuildUi, which reads the outcome through ToDetailText and
            // SuggestedNextCommand.
            _outcome.EnsureCollections();
            Text = "Branch Command Details";
            AutoScaleMode = AutoScaleMode.Dpi;
            // Layout numbers below are 96-DPI pixels, which Dpi scaling resizes on denser
            // displays.
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(520, 390);
            MinimumSize = new Size(420, 300);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            ShowInTaskbar = false;
            BuildUi();
        }

        /// <summary>
        /// Positions are worked out from the initial 520x390 client size, and anchors then track
        /// resizes. For example, the body starts 484 wide and 244 tall (390 - 146), running from y
        /// 82 to 326, and the 32-high buttons sit at y 344.
        /// </summary>
        private void BuildUi()
        {
            var accent = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = BranchBlue };
            Controls.Add(accent);

            var title = new Label
            {
                Text = _outcome.Title ?? _outcome.CommandName ?? "Command outcome",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(18, 18),
                Size = new Size(ClientSize.Width - 36, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true
            };
            Controls.Add(title);

            var command = new Label
            {
                Text = _outcome.CommandName + " - " + _outcome.Status.ToString(),
                ForeColor = Color.FromArgb(90, 96, 104),
                Location = new Point(18, 50),
                Size = new Size(ClientSize.Width - 36, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(command);

            var body = new TextBox
            {
                Text = _outcome.ToDetailText(),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SurfaceGray,
                ForeColor = TextPrimary,
                Location = new Point(18, 82),
                Size = new Size(ClientSize.Width - 36, ClientSize.Height - 146),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(body);

            var close = new Button
            {
                Text = "Close",
                Size = new Size(92, 32),
                Location = new Point(ClientSize.Width - 110, ClientSize.Height - 46),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                FlatStyle = FlatStyle.Flat,
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => Close();
            Controls.Add(close);

            // A suggestion that is only whitespace gets no button. The button label trims the
            // suggestion, but the click passes the untrimmed value.
            if (!string.IsNullOrWhiteSpace(_outcome.SuggestedNextCommand))
            {
                var details = new Button
                {
                    Text = "Run " + _outcome.SuggestedNextCommand.Trim(),
                    Size = new Size(170, 32),
                    Location = new Point(ClientSize.Width - 292, ClientSize.Height - 46),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = BranchBlue,
                    Cursor = Cursors.Hand
                };
                details.FlatAppearance.BorderColor = BranchBlue;
                details.Click += (s, e) => { LeafToast.RunSuggestedCommand(_outcome.SuggestedNextCommand); Close(); };
                Controls.Add(details);
            }

            // Pressing Escape clicks Close, which closes the window.
            CancelButton = close;
        }
    }

    public class LeafUnitSyncCommand
    {
        [CommandMethod("LEAFUNITSYNC")]
        public void LeafUnitSync()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // The scope wraps the whole run, so the events tracked inside fall within it, and
            // disposal ends it even if RunLeafUnitSync throws.
            using (Telemetry.BeginCommandScope("LEAFUNITSYNC"))
            {
                RunLeafUnitSync(ed);
            }
        }

        private void RunLeafUnitSync(Editor ed)
        {
            // Settings load on each run, and an unmapped unit throws from ToLengthUnit before
            // INSUNITS is read or written.
            LengthUnit leaf = ToLengthUnit(Pvcase.LayoutGenerationSettingsStore.Load().Distance);
            short desired = UnitSync.ToInsUnitsCode(leaf);
            string label = UnitSync.Label(leaf);
            // The system variable comes back as an object, so Convert.ToInt32 followed by a cast
            // gives a short that can be compared with the desired code.
            short cur = (short)Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS"));
            if (cur == desired)
            {
                ed.WriteMessage($"\nLEAFUNITSYNC: INSUNITS already {desired} ({label}); no change.\n");
                Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Succeeded" }, { "changed", "false" } });
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("INSUNITS", desired);
            // The value is read back after the write, so a setting that did not take is reported
            // as Failed rather than assumed to have succeeded.
            short now = (short)Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS"));
            if (now != desired)
            {
                ed.WriteMessage($"\nLEAFUNITSYNC: SetSystemVariable failed - INSUNITS={now} (wanted {desired}).\n");
                Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Failed" } });
                return;
            }
            ed.WriteMessage($"\nLEAFUNITSYNC: Units synced to {label} (INSUNITS {cur} → {desired}).\n");
            Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Succeeded" }, { "changed", "true" } });
        }

        /// <summary>
        /// Only Meters and Feet map. Any other value raises ArgumentOutOfRangeException naming the
        /// value, and nothing in this method catches it.
        /// </summary>
        internal static LengthUnit ToLengthUnit(Pvcase.DistanceUnit u)
        {
            switch (u)
            {
                case Pvcase.DistanceUnit.Meters: return LengthUnit.Meters;
                case Pvcase.DistanceUnit.Feet:   return LengthUnit.Feet;
                default: throw new ArgumentOutOfRangeException(nameof(u), $"unmapped Pvcase.DistanceUnit: {u}");
            }
        }
    }
}
