/*
 * Presents the optional grading step as clickable cards, each sending one grading, road, heatmap
 * or cross-section command to the active AutoCAD document, plus a status card describing what
 * grading exists in the drawing. The status is read from the drawing itself: ReadGradingSummary
 * checks the named objects dictionary for a LEAFTOPO entry holding a grid, and counts model-space
 * entities on LEAF-GRADE and on road-centerline layers. Activate subscribes to the document's
 * command events and refreshes. Whenever a command in WatchedCommands ends, is cancelled or fails,
 * RefreshStatus is queued on the UI thread to re-read the drawing. Deactivate detaches the
 * handler.
 */
namespace ObteVio.Palette.Steps.GroundMount;

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Aldalin;
using ObteVio.Pvcase;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Ground-Mount Step 3 - Grading. Consolidates the grading,
/// road-design, heatmap, and cross-section commands into one step page
/// since they're all part of the "earthwork around the array" workflow,
/// which is optional.
/// </summary>
public class GroundMountGradingStepPanel : UserControl, IStepPanel
{
    /// <summary>
    /// Layer that marks grading output. Every model-space entity on it counts as a grade pad,
    /// matched case-insensitively.
    /// </summary>
    private const string GradeLayer = "LEAF-GRADE";

    private static readonly Color BrandBlue    = PaletteTheme.Primary;
    private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
    private static readonly Color TextPrimary  = PaletteTheme.TextPrimary;
    private static readonly Color WarnAmber    = PaletteTheme.Warning;

    /// <summary>
    /// Commands whose completion triggers a status re-read. A command missing from this list still
    /// runs from its card, but its results appear only on the next Activate.
    /// </summary>
    private static readonly string[] WatchedCommands = new[]
    {
        "LEAFGRADE", "LEAFGRADEMULTI", "LEAFROAD", "LEAFHEATMAP", "LEAFCROSS",
    };

    /// <summary>
    /// Carries the grading summary text. Its colour switches to WarnAmber while no terrain is
    /// stored.
    /// </summary>
    private Label _statusValueLabel;
    /// <summary>
    /// Non-null only while subscribed; the subscribe and unsubscribe methods use it as their guard.
    /// </summary>
    private CommandEventHandler _commandEndedHandler;

    public string StepName => "Grading";
    public string StepNumber => "3";
    public UserControl Control => this;
    /// <summary>
    /// Set by RefreshStatus from the drawing contents, not from which buttons were pressed.
    /// </summary>
    public StepStatus Status { get; set; } = StepStatus.NotStarted;

    /// <summary>Grading is optional - the step can always be marked
    /// "skip". Users who don't need it advance through without ever
    /// pressing a button.</summary>
    public bool CanAdvance => true;
    #region IStepInspectable - what's currently detected in the drawing
    /// <summary>Always true (Grading).</summary>
    public bool HasDrawingPrerequisites() => true;
#endregion


    public GroundMountGradingStepPanel()
    {
        BackColor = PaletteTheme.Surface;
        Dock = DockStyle.Fill;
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
        // A single 100% column makes every card stretch to the panel width.
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        outer.Controls.Add(new Label
        {
            Text = "Step 3 - Grading",
            Font = PaletteTheme.Badge,
            ForeColor = TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        });
        outer.Controls.Add(new Label
        {
            Text = "Optional site grading and cut/fill review. Each command " +
                   "runs independently; skip this step entirely if the " +
                   "site doesn’t need grading.",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10),
        });

        outer.Controls.Add(BuildCommandButton(
            "Grade pad - single (LEAFGRADE)",
            "Pick a boundary polyline and target elevation. Reports cut/fill volumes against LEAFTOPO.",
            "LEAFGRADE"));
        outer.Controls.Add(BuildCommandButton(
            "Grade pads - batch (LEAFGRADEMULTI)",
            "Batch-grade multiple pad polylines in one pass with a shared target elevation.",
            "LEAFGRADEMULTI"));
        outer.Controls.Add(BuildCommandButton(
            "Access roads (LEAFROAD)",
            "Draw access-road centerlines and edges. Optional - skip if roads aren’t in scope.",
            "LEAFROAD"));
        outer.Controls.Add(BuildCommandButton(
            "Cut/fill heatmap (LEAFHEATMAP)",
            "Render a colour-ramped heatmap of cut-and-fill across the site for visual review.",
            "LEAFHEATMAP"));
        outer.Controls.Add(BuildCommandButton(
            "Cross-section (LEAFCROSS)",
            "Draw a line across the terrain and get an elevation profile with existing/proposed grade.",
            "LEAFCROSS"));

        // Grading status card.
        var statusCard = new Panel
        {
            Margin = new Padding(0, 12, 0, 6),
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = PaletteTheme.SurfaceSubtle,
            Padding = new Padding(10, 8, 10, 8),
        };
        var statusTitle = new Label
        {
            Text = "Grading status",
            Font = PaletteTheme.SectionHeader,
            ForeColor = TextSecondary,
            Location = new Point(10, 8),
            AutoSize = true,
        };
        _statusValueLabel = new Label
        {
            Text = "Not started",
            Font = PaletteTheme.Helper,
            ForeColor = TextPrimary,
            Location = new Point(10, 28),
            AutoSize = true,
        };
        statusCard.Controls.Add(statusTitle);
        statusCard.Controls.Add(_statusValueLabel);
        outer.Controls.Add(statusCard);

        Controls.Add(outer);
        // Fit the top-level labels to the panel width.
        PaletteTheme.FitWidth(outer, outer.Controls.OfType<Label>());
    }

    /// <summary>
    /// Builds one bordered card. The button, its subtitle and the card background all run
    /// commandName when clicked. The border is drawn one pixel inside the bounds so its right and
    /// bottom edges stay visible.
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

        // Only the single-pad grading card gets primary styling; the others use the secondary
        // style.
        if (commandName == "LEAFGRADE")
            PaletteTheme.StylePrimary(runButton);
        else
            PaletteTheme.StyleSecondary(runButton);
        panel.Controls.Add(runButton);
        panel.Controls.Add(subtitleLabel);
        PaletteTheme.FitWidth(panel, runButton, subtitleLabel);

        EventHandler onClick = (_, _) => RunCommand(commandName);
        panel.Click += onClick;
        runButton.Click += onClick;
        subtitleLabel.Click += onClick;

        return panel;
    }

    /// <summary>
    /// Does nothing without an open drawing. The two ESC characters cancel any running command
    /// before the command name and Enter are queued, and the command is not echoed.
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
    /// Keeps no per-command state; a watched command only triggers a fresh drawing read. Names are
    /// compared case-insensitively, and unwatched commands return without touching the UI.
    /// </summary>
    private void SubscribeCommandEnded(Document doc)
    {
        if (_commandEndedHandler != null) return;
        _commandEndedHandler = (_, e) =>
        {
            bool watched = false;
            foreach (var w in WatchedCommands)
                if (string.Equals(e.GlobalCommandName, w, StringComparison.OrdinalIgnoreCase))
                { watched = true; break; }
            if (!watched) return;
            BeginInvoke(new System.Action(RefreshStatus));
        };
        doc.CommandEnded += _commandEndedHandler;
        doc.CommandCancelled += _commandEndedHandler;
        doc.CommandFailed += _commandEndedHandler;
    }

    /// <summary>
    /// Detaches the delegate from all three events and clears the field so a later Activate can
    /// attach again.
    /// </summary>
    private void UnsubscribeCommandEnded(Document doc)
    {
        if (_commandEndedHandler == null) return;
        doc.CommandEnded -= _commandEndedHandler;
        doc.CommandCancelled -= _commandEndedHandler;
        doc.CommandFailed -= _commandEndedHandler;
        _commandEndedHandler = null;
    }
    #endregion

    /// <summary>
    /// Result of one drawing scan. The default value (false, 0, 0) is also what a missing document
    /// or a failed read produces.
    /// </summary>
    private struct GradingSummary
    {
        public bool TerrainLoaded;
        public int GradePads;
        public int RoadSegments;
    }

    #region Drawing state queries

    /// <summary>
    /// Read-summary of grading state - are LEAFTOPO and grid stored, and
    /// are any LEAF-GRADE entities present in the drawing?
    /// </summary>
    private static GradingSummary ReadGradingSummary()
    {
        // With no open drawing the default summary is returned, which RefreshStatus reports as
        // terrain not loaded.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return default;
        var db = doc.Database;
        try
        {
            // The document lock lets the palette read the database from outside a command. The
            // read-only transaction is committed after the scan and disposed together with the
            // lock.
            using (doc.LockDocument())
            using (var tx = db.TransactionManager.StartTransaction())
            {
                var summary = new GradingSummary();
                // Terrain counts as loaded only if LEAFTOPO exists, is itself a dictionary, and
                // contains a "grid" entry. A LEAFTOPO entry of any other type leaves the flag
                // false.
                if (tx.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) is DBDictionary nod)
                {
                    if (nod.Contains("LEAFTOPO") &&
                        tx.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) is DBDictionary topoDict &&
                        topoDict.Contains("grid"))
                    {
                        summary.TerrainLoaded = true;
                    }
                }

                // summary is a struct, but the lambda captures the local variable itself rather
                // than a copy. The increments inside it therefore accumulate into the value
                // returned below.
                CivilDrawingTraversal.ForEachModelSpaceEntity(tx, db, (ent, _) =>
                {
                    if (ent == null) return;
                    // Because of the else-if, an entity on LEAF-GRADE is counted only as a pad,
                    // never also as a road segment, and entities of every type on that layer
                    // count.
                    if (string.Equals(ent.Layer, GradeLayer, StringComparison.OrdinalIgnoreCase))
                    {
                        summary.GradePads++;
                    }
                    else if (CivilLayers.IsRoadCenterline(ent.Layer) &&
                             CivilDrawingTraversal.IsLinearCivilEntity(ent))
                    {
                        summary.RoadSegments++;
                    }
                });
                tx.Commit();
                return summary;
            }
        }
        catch
        {
            // Any failure during the scan is reported as the default summary instead of
            // propagating into the UI.
            return default;
        }
    }
    #endregion

    /// <summary>
    /// Chooses one of three outcomes from a fresh summary. Missing terrain wins: it shows the amber
    /// warning and leaves Status NotStarted even if pads or roads exist.
    /// </summary>
    private void RefreshStatus()
    {
        var s = ReadGradingSummary();
        if (!s.TerrainLoaded)
        {
            _statusValueLabel.ForeColor = WarnAmber;
            _statusValueLabel.Text =
                "LEAFTOPO not loaded - grading commands will run but won’t " +
                "produce cut/fill volumes. Return to Step 1 to establish " +
                "terrain if needed.";
            Status = StepStatus.NotStarted;
            return;
        }

        _statusValueLabel.ForeColor = TextPrimary;
        // With terrain but no pads and no road segments, the step stays NotStarted so it can still
        // be skipped.
        if (s.GradePads == 0 && s.RoadSegments == 0)
        {
            _statusValueLabel.Text =
                "Terrain loaded. No grading yet - run one of the commands " +
                "above, or skip this step.";
            Status = StepStatus.NotStarted;
        }
        else
        {
            // For example, 1 pad and 0 roads gives "1 grading entity on LEAF-GRADE, 0 recognized
            // road centerline segment(s)."; 3 pads gives "3 grading entities". Any pad or road
            // segment marks the step Complete.
            _statusValueLabel.Text =
                $"{s.GradePads} grading entit{(s.GradePads == 1 ? "y" : "ies")} on LEAF-GRADE, " +
                $"{s.RoadSegments} recognized road centerline segment(s).";
            Status = StepStatus.Complete;
        }

        // Exceptions from the controller notification are swallowed; the label and Status set
        // above remain in place.
        try { PaletteController.Instance.NotifyStepStateChanged(); } catch { }
    }

    /// <summary>
    /// Subscribes first, then reads the drawing, so the status card reflects the drawing's current
    /// state each time the step is shown.
    /// </summary>
    public void Activate()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc != null) SubscribeCommandEnded(doc);
        RefreshStatus();
    }

    /// <summary>
    /// Only detaches the event handler; the status text remains until the next refresh.
    /// </summary>
    public void Deactivate()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc != null) UnsubscribeCommandEnded(doc);
    }
}
