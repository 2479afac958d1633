/*
 * Shows the ground-mount export step as a column of clickable cards, each sending one export
 * command to the active AutoCAD document, plus a checklist of which of those commands have
 * finished while this panel exists. Activate attaches one handler to the active document's
 * CommandEnded, CommandCancelled and CommandFailed events and redraws the checklist. Deactivate
 * detaches that handler. The handler sets a per-command flag and queues RefreshStatus on the UI
 * thread, which rewrites the checklist and sets Status to Complete once any flag is true. The
 * flags are only ever set, so the record lasts as long as the panel instance.
 */
namespace ObteVio.Palette.Steps.GroundMount;

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Consolidated Ground-Mount Step 6 - Export. A clean list of export
/// commands. Tracks which ones the user has run this session for the
/// checklist label.
/// </summary>
public class GroundMountExportStepPanel : UserControl, IStepPanel
{
    private static readonly Color BrandBlue = PaletteTheme.Primary;
    private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
    private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
    private static readonly Color OkGreen = PaletteTheme.Primary;

    /// <summary>
    /// Filled by RefreshStatus with one line per export; it stays blank until the first Activate.
    /// </summary>
    private Label _checklistLabel;
    /// <summary>
    /// Non-null exactly while subscribed to a document's command events, so it also serves as the
    /// guard against attaching twice.
    /// </summary>
    private CommandEventHandler _commandEndedHandler;
    /// <summary>
    /// One flag per export command. Only the command-event handler sets them and nothing clears
    /// them, so they survive Deactivate/Activate cycles.
    /// </summary>
    private bool _ranBom;
    private bool _ranLandXml;
    private bool _ranTerrainCsv;
    private bool _ranPvsystScene;

    public string StepName => "Export";
    public string StepNumber => "6";
    public UserControl Control => this;
    /// <summary>
    /// Written by RefreshStatus: Complete once any export has run, otherwise NotStarted.
    /// </summary>
    public StepStatus Status { get; set; } = StepStatus.NotStarted;

    /// <summary>Export commands are independent - no strict prerequisite.</summary>
    public bool CanAdvance => true;
    #region IStepInspectable - what's currently detected in the drawing
    /// <summary>Always true (Export).</summary>
    public bool HasDrawingPrerequisites() => true;
#endregion


    public GroundMountExportStepPanel()
    {
        BackColor = PaletteTheme.Surface;
        Dock = DockStyle.Fill;
        // Controls are built before PaletteTheme.Apply is called, so they already exist when the
        // theme is applied.
        BuildLayout();
        PaletteTheme.Apply(this);
    }
    #region Layout
    private void BuildLayout()
    {
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(12, 8, 12, 8),
        };
        // A single 100% column makes every row, including the command cards, span the full panel
        // width.
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        outer.Controls.Add(new Label
        {
            Text = "Step 6 - Export",
            Font = PaletteTheme.Badge,
            ForeColor = TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        });
        outer.Controls.Add(new Label
        {
            Text = "Emit the design outputs consumed by downstream tooling. " +
                   "Each export is independent - run only what you need.",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10),
        });

        outer.Controls.Add(BuildCommandButton(
            "Tracker BOM - CSV (LEAFBOM)",
            "Bill of materials: one row per tracker with module count, tube length, post count.",
            "LEAFBOM"));

        outer.Controls.Add(BuildCommandButton(
            "Terrain - LandXML (LEAFLANDXML)",
            "Export the terrain surface as LandXML v1.2 TIN for civil/survey handoff.",
            "LEAFLANDXML"));

        outer.Controls.Add(BuildCommandButton(
            "Terrain - CSV grid (LEAFTERRAINCSV)",
            "Raw elevation grid CSV - easy spreadsheet / Python consumption.",
            "LEAFTERRAINCSV"));

        outer.Controls.Add(BuildCommandButton(
            "Fallback PVsyst scene (LEAFEXPORTSCENE)",
            "External validation path: export .pvc and .dae files for PVsyst near-shading.",
            "LEAFEXPORTSCENE"));

        // Export checklist.
        var checklistPanel = new Panel
        {
            Margin = new Padding(0, 12, 0, 6),
            Dock = DockStyle.Top,
            Height = 120,
            BackColor = PaletteTheme.SurfaceSubtle,
            Padding = new Padding(10, 8, 10, 8),
        };
        var checklistTitle = new Label
        {
            Text = "Export checklist",
            Font = PaletteTheme.SectionHeader,
            ForeColor = TextSecondary,
            Location = new Point(10, 8),
            AutoSize = true,
        };
        _checklistLabel = new Label
        {
            Text = "",
            Font = PaletteTheme.Helper,
            ForeColor = TextPrimary,
            Location = new Point(10, 28),
            AutoSize = true,
        };
        checklistPanel.Controls.Add(checklistTitle);
        checklistPanel.Controls.Add(_checklistLabel);
        outer.Controls.Add(checklistPanel);

        outer.Controls.Add(new Label
        {
            Text = "Coming next: KML + XLSX multi-tab BOM.",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 0),
        });

        Controls.Add(outer);
        // Fit the top-level labels to the panel width.
        PaletteTheme.FitWidth(outer, outer.Controls.OfType<Label>());
    }

    /// <summary>
    /// Builds one card holding a button titled with the command and a helper label below it. The
    /// border is drawn by hand in Paint, with width and height reduced by one pixel so the right
    /// and bottom edges fall inside the panel and stay visible.
    /// </summary>
    private Control BuildCommandButton(string title, string subtitle, string commandName)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 0, 0, 6),
            BackColor = PaletteTheme.Surface,
            Cursor = Cursors.Hand,
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.Paint += (_, e) =>
        {
            using var pen = new Pen(PaletteTheme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        };

        var runButton = new Button
        {
            Dock = DockStyle.Top,
            TabStop = false,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 4, 10, 4),
            MinimumSize = new Size(0, 28),
            Text = title,
            Font = PaletteTheme.SectionHeader,
            ForeColor = BrandBlue,
            Location = new Point(12, 8),
            AutoSize = true,
        };
        var subtitleLabel = new Label
        {
            Dock = DockStyle.Top,
            Text = subtitle,
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            Location = new Point(12, 28),
            AutoSize = true,
        };

        // Only the BOM card gets primary styling; the other three exports use the secondary style.
        if (commandName == "LEAFBOM")
            PaletteTheme.StylePrimary(runButton);
        else
            PaletteTheme.StyleSecondary(runButton);
        panel.Controls.Add(runButton);
        panel.Controls.Add(subtitleLabel);
        PaletteTheme.FitWidth(panel, runButton, subtitleLabel);

        // One shared delegate, so a click on the card background, the button or the subtitle runs
        // the same command.
        EventHandler onClick = (_, _) => RunCommand(commandName);
        panel.Click += onClick;
        runButton.Click += onClick;
        subtitleLabel.Click += onClick;

        return panel;
    }

    /// <summary>
    /// Does nothing when no drawing is open. The two leading ESC characters cancel any command
    /// already in progress before the export name and Enter are queued. The call activates the
    /// document and does not echo the command.
    /// </summary>
    private void RunCommand(string commandName)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
    }
    #endregion

    #region Visibility / lifecycle management

    /// <summary>
    /// The same delegate is attached to ended, cancelled and failed events, so a flag is set
    /// however the command finishes. Names are compared case-insensitively, and any other command
    /// returns before touching the UI. A match queues RefreshStatus through BeginInvoke, so the
    /// label is updated on the panel's UI thread rather than inside the document event.
    /// </summary>
    private void SubscribeCommandEnded(Document doc)
    {
        if (_commandEndedHandler != null) return;
        _commandEndedHandler = (_, e) =>
        {
            var cmd = e.GlobalCommandName;
            if (string.Equals(cmd, "LEAFBOM", StringComparison.OrdinalIgnoreCase))
                _ranBom = true;
            else if (string.Equals(cmd, "LEAFLANDXML", StringComparison.OrdinalIgnoreCase))
                _ranLandXml = true;
            else if (string.Equals(cmd, "LEAFTERRAINCSV", StringComparison.OrdinalIgnoreCase))
                _ranTerrainCsv = true;
            else if (string.Equals(cmd, "LEAFEXPORTSCENE", StringComparison.OrdinalIgnoreCase))
                _ranPvsystScene = true;
            else return;

            BeginInvoke(new System.Action(RefreshStatus));
        };
        doc.CommandEnded += _commandEndedHandler;
        doc.CommandCancelled += _commandEndedHandler;
        doc.CommandFailed += _commandEndedHandler;
    }

    /// <summary>
    /// Removes the delegate from all three events and clears the field so a later Activate can
    /// subscribe again.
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
    /// Rebuilds the four-line checklist from the flags. For example, with only _ranBom set, the
    /// first line reads "✓  Tracker BOM (LEAFBOM)  (ran this session)" and the other three start
    /// with "·  ". The label then turns OkGreen and Status becomes Complete.
    /// </summary>
    private void RefreshStatus()
    {
        static string Line(bool ran, string label)
            => (ran ? "✓  " : "·  ") + label + (ran ? "  (ran this session)" : "");

        _checklistLabel.Text = Line(_ranBom, "Tracker BOM (LEAFBOM)") + "\n" +
                               Line(_ranLandXml, "Terrain LandXML (LEAFLANDXML)") + "\n" +
                               Line(_ranTerrainCsv, "Terrain CSV (LEAFTERRAINCSV)") + "\n" +
                               Line(_ranPvsystScene, "Fallback PVsyst scene (LEAFEXPORTSCENE)");
        bool anyRan = _ranBom || _ranLandXml || _ranTerrainCsv || _ranPvsystScene;
        _checklistLabel.ForeColor = anyRan ? OkGreen : TextPrimary;

        Status = anyRan ? StepStatus.Complete : StepStatus.NotStarted;

        // Exceptions from the controller notification are swallowed, so the checklist update above
        // is kept even if notifying fails.
        try { PaletteController.Instance.NotifyStepStateChanged(); } catch { }
    }

    /// <summary>
    /// Subscribes before refreshing so the checklist is current when the step is shown. Repeated
    /// calls do not stack handlers because SubscribeCommandEnded returns early once a handler
    /// exists.
    /// </summary>
    public void Activate()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc != null) SubscribeCommandEnded(doc);
        RefreshStatus();
    }

    /// <summary>
    /// Only detaches the handler; the run flags are kept, so reactivating the step still shows
    /// earlier runs.
    /// </summary>
    public void Deactivate()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc != null) UnsubscribeCommandEnded(doc);
    }
    #endregion
}
