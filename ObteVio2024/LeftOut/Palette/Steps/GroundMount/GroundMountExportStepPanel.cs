/*
 * Shows the Ground Mount export step as four clickable cards that each send one export command to
 * the active AutoCAD drawing, plus a checklist of which of those commands have ended since the
 * panel was created. BuildLayout builds the cards once in the constructor, and each card's click
 * sends its command name through RunCommand. Activate hooks the drawing's command-end events,
 * whose handler sets one flag per export and queues RefreshStatus to rebuild the checklist text
 * and the step Status. Deactivate unhooks them, but the flags stay set for the life of the panel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Palette;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Palette.Steps.GroundMount
{
    /// <summary>
    /// Step 6 (Export) of the Ground Mount workflow. Gathers the
    /// design-output commands:
    ///   - LEAFBOM              (bill-of-materials CSV — one row per tracker
    ///                           with module count, tube lengths, post count)
    ///   - LEAFLANDXML          (LandXML v1.2 TIN of the terrain surface, for
    ///                           civil / survey handoff)
    ///   - LEAFTERRAINCSV       (raw elevation grid CSV — spreadsheet / Python)
    ///   - LEAFEXPORTSCENE      (fallback PVsyst scene: .pvc + .dae, for the
    ///                           external near-shading QA path)
    ///
    /// Each command is invoked independently; there is no combined
    /// "export everything" button.
    /// </summary>
    public class GroundMountExportStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Theme colours are read once per type. OkGreen takes the same PaletteTheme.Primary value
        /// as BrandBlue, so a checklist with at least one run is drawn in the brand colour.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color OkGreen = PaletteTheme.Primary;

        public string StepName { get { return "Export"; } }
        public string StepNumber { get { return "6"; } }
        public UserControl Control { get { return this; } }
        /// <summary>
        /// Written only by RefreshStatus: Complete once any export has ended, otherwise NotStarted.
        /// </summary>
        public StepStatus Status { get; set; }
        /// <summary>
        /// The export step never blocks navigation. Both this and HasDrawingPrerequisites return
        /// true whatever the drawing holds.
        /// </summary>
        public bool CanAdvance { get { return true; } }

        public bool HasDrawingPrerequisites() { return true; }

        /// <summary>
        /// Created in BuildLayout with empty text. It stays blank until Activate first calls
        /// RefreshStatus.
        /// </summary>
        private Label _checklistLabel;

        /// <summary>
        /// BuildLayout runs before PaletteTheme.Apply, so every card and label already exists when
        /// the theme is applied to this control.
        /// </summary>
        public GroundMountExportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        #region UI

        private void BuildLayout()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                Margin = Padding.Empty,
                Padding = new Padding(12, 8, 12, 8)
            };

            layout.Controls.Add(new Label
            {
                Text = "Step 6 - Export",
                Font = PaletteTheme.Badge, ForeColor = TextPrimary,
                AutoSize = true, Margin = new Padding(0, 0, 0, 4)
            });
            layout.Controls.Add(new Label
            {
                Text = "Emit the design outputs consumed by downstream tooling. Each export is independent - run only what you need.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, Margin = new Padding(0, 0, 0, 10)
            });

            // The four cards are added in the same order as the lines RefreshStatus writes into
            // the checklist.
            layout.Controls.Add(BuildCommandButton(
                title: "Tracker BOM - CSV (LEAFBOM)",
                subtitle: "Bill of materials: one row per tracker with module count, tube length, post count.",
                commandName: "LEAFBOM"));
            layout.Controls.Add(BuildCommandButton(
                title: "Terrain - LandXML (LEAFLANDXML)",
                subtitle: "Export the terrain surface as LandXML v1.2 TIN for civil/survey handoff.",
                commandName: "LEAFLANDXML"));
            layout.Controls.Add(BuildCommandButton(
                title: "Terrain - CSV grid (LEAFTERRAINCSV)",
                subtitle: "Raw elevation grid CSV - easy spreadsheet / Python consumption.",
                commandName: "LEAFTERRAINCSV"));
            layout.Controls.Add(BuildCommandButton(
                title: "Fallback PVsyst scene (LEAFEXPORTSCENE)",
                subtitle: "External validation path: export .pvc and .dae files for PVsyst near-shading.",
                commandName: "LEAFEXPORTSCENE"));

            // Simple "what's been run this session" checklist — the per-export
            // state isn't serialized; it only records that the command ended.
            var checklistPanel = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = 120,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            var checklistTitle = new Label
            {
                Text = "Export checklist",
                Font = PaletteTheme.SectionHeader, ForeColor = TextSecondary,
                Location = new Point(10, 8), AutoSize = true
            };
            // Placed at a fixed point below the checklist title inside a plain Panel, not in the
            // table layout, so its four lines grow downward from y = 28.
            _checklistLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper, ForeColor = TextPrimary,
                Location = new Point(10, 28), AutoSize = true
            };
            checklistPanel.Controls.Add(checklistTitle);
            checklistPanel.Controls.Add(_checklistLabel);
            layout.Controls.Add(checklistPanel);

            layout.Controls.Add(new Label
            {
                Text = "Coming next: KML + XLSX multi-tab BOM.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, Margin = new Padding(0, 6, 0, 0)
            });

            Controls.Add(layout);
            // OfType<Label>() sees only the layout's direct children: the heading, the intro text
            // and the footer. The checklist labels sit inside checklistPanel, and each card fits
            // its own labels in BuildCommandButton.
            PaletteTheme.FitWidth(layout, layout.Controls.OfType<Label>());
        }

        /// <summary>
        /// Builds one card: a bordered single-column table holding a styled Button for the title
        /// and a Label for the subtitle. A click on the card, the button or the subtitle all send
        /// the same command.
        /// </summary>
        private Control BuildCommandButton(string title, string subtitle, string commandName)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 6),
                BackColor = PaletteTheme.Surface,
                Cursor = Cursors.Hand
            };
            // The border is drawn on every paint with a short-lived pen. It uses Width - 1 and
            // Height - 1 because DrawRectangle covers one pixel more than the given size, and this
            // keeps the right and bottom edges inside the client area.
            panel.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(PaletteTheme.Border))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);
            };

            // The variable is named titleLabel but holds a Button. TabStop is false, so keyboard
            // tabbing skips the card titles.
            var titleLabel = new Button
            {
                Dock = DockStyle.Top, TabStop = false,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = title,
                Font = PaletteTheme.SectionHeader, ForeColor = BrandBlue,
                Location = new Point(12, 8), AutoSize = true
            };

            var subtitleLabel = new Label
            {
                Dock = DockStyle.Top,
                Text = subtitle,
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                Location = new Point(12, 28),
                AutoSize = true
            };

            // The BOM button gets the primary filled style; the others are
            // secondary outlines so the eye is drawn to BOM.
            if (commandName == "LEAFBOM") PaletteTheme.StylePrimary(titleLabel);
            else PaletteTheme.StyleSecondary(titleLabel);

            panel.Controls.Add(titleLabel);
            panel.Controls.Add(subtitleLabel);
            PaletteTheme.FitWidth(panel, titleLabel, subtitleLabel);

            // One delegate captures commandName and is shared by all three click targets, so each
            // card always sends the name it was built with.
            EventHandler invoke = (s, e) => RunCommand(commandName);
            panel.Click += invoke;
            titleLabel.Click += invoke;
            subtitleLabel.Click += invoke;

            return panel;
        }

        /// <summary>
        /// With no active document the click is ignored. Nothing is queued for later.
        /// </summary>
        private void RunCommand(string commandName)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The two ESC characters cancel any command already running before the name and
            // newline start the export. The arguments activate the document, do not wrap up an
            // inactive document and do not echo the command.
            doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
        }

        #endregion

        #region CommandEnded tracking for the checklist

        /// <summary>
        /// Doubles as the subscription flag. A non-null value means the three document events are
        /// hooked, which stops repeated Activate calls from adding duplicate handlers.
        /// </summary>
        private CommandEventHandler _commandEndedHandler;
        /// <summary>
        /// Session flags set by the command-event handler and never cleared. They survive
        /// Deactivate and Activate for as long as this panel instance lives.
        /// </summary>
        private bool _ranBom;
        private bool _ranLandXml;
        private bool _ranTerrainCsv;
        private bool _ranPvsystScene;

        /// <summary>
        /// Uses one handler for ended, cancelled and failed commands. A cancelled or failed export
        /// therefore sets its flag the same way a completed one does.
        /// </summary>
        private void SubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler != null) return;
            _commandEndedHandler = (s, e) =>
            {
                // GlobalCommandName is compared case-insensitively with the four export names. Any
                // other command hits the final else and returns without a refresh.
                var cmd = e.GlobalCommandName;
                if (string.Equals(cmd, "LEAFBOM", StringComparison.OrdinalIgnoreCase)) _ranBom = true;
                else if (string.Equals(cmd, "LEAFLANDXML", StringComparison.OrdinalIgnoreCase)) _ranLandXml = true;
                else if (string.Equals(cmd, "LEAFTERRAINCSV", StringComparison.OrdinalIgnoreCase)) _ranTerrainCsv = true;
                else if (string.Equals(cmd, "LEAFEXPORTSCENE", StringComparison.OrdinalIgnoreCase)) _ranPvsystScene = true;
                else return;
                // Queues RefreshStatus on this control's thread instead of running it inside the
                // document event. The checklist label is then changed from the thread that owns
                // it.
                BeginInvoke(new Action(RefreshStatus));
            };
            doc.CommandEnded += _commandEndedHandler;
            doc.CommandCancelled += _commandEndedHandler;
            doc.CommandFailed += _commandEndedHandler;
        }

        /// <summary>
        /// Clears the field after removing the handler, so the next Activate hooks the events
        /// again.
        /// </summary>
        private void UnsubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler == null) return;
            doc.CommandEnded -= _commandEndedHandler;
            doc.CommandCancelled -= _commandEndedHandler;
            doc.CommandFailed -= _commandEndedHandler;
            _commandEndedHandler = null;
        }

        /// <summary>
        /// Rebuilds all four checklist lines from the flags, then sets the label colour and Status
        /// from whether any flag is set.
        /// </summary>
        private void RefreshStatus()
        {
            // For example, with _ranBom true this yields "✓  Tracker BOM (LEAFBOM)  (ran this
            // session)". When false it yields "·  Tracker BOM (LEAFBOM)".
            string Line(bool ran, string label) =>
                (ran ? "✓  " : "·  ") + label + (ran ? "  (ran this session)" : "");

            _checklistLabel.Text =
                Line(_ranBom, "Tracker BOM (LEAFBOM)") + "\n" +
                Line(_ranLandXml, "Terrain LandXML (LEAFLANDXML)") + "\n" +
                Line(_ranTerrainCsv, "Terrain CSV (LEAFTERRAINCSV)") + "\n" +
                Line(_ranPvsystScene, "Fallback PVsyst scene (LEAFEXPORTSCENE)");

            bool anyRan = _ranBom || _ranLandXml || _ranTerrainCsv || _ranPvsystScene;
            _checklistLabel.ForeColor = anyRan ? OkGreen : TextPrimary;
            Status = anyRan ? StepStatus.Complete : StepStatus.NotStarted;

            // Any exception from the controller notification is swallowed, so a refresh never
            // throws back into the event or activation path.
            try { PaletteController.Instance.NotifyStepStateChanged(); } catch { /* best-effort */ }
        }

        #endregion

        #region IStepPanel

        /// <summary>
        /// Hooks the active drawing's events when there is one, then always refreshes so the
        /// checklist text is filled in at least once.
        /// </summary>
        public void Activate()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc != null) SubscribeCommandEnded(doc);
            RefreshStatus();
        }

        /// <summary>
        /// Unhooks from whichever document is active at this moment. The flags and the checklist
        /// text are left as they are.
        /// </summary>
        public void Deactivate()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc != null) UnsubscribeCommandEnded(doc);
        }

        #endregion
    }
}
