/*
 * Shows the optional Ground Mount grading step as five cards that each send a grading or review
 * command to the active AutoCAD drawing, above a status pane built from what the drawing holds.
 * Activate hooks the document's command-end events, and the handler refreshes the pane only when a
 * watched grading command ends. RefreshStatus reads a GradingSummary from the drawing on each
 * call, so the pane reflects the current entities rather than which commands were run. The summary
 * comes from one transaction: whether the LEAFTOPO dictionary holds a "grid" entry, and how many
 * model-space entities sit on LEAF-GRADE or are linear road centerlines.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.Palette;
using ObteVio.Pvcase;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Palette.Steps.GroundMount
{
    /// <summary>
    /// Step 3 (Grading) of the Ground Mount workflow. Gathers the site
    /// grading / cut-fill review commands:
    ///   - LEAFGRADE        (grade a pad by a boundary, report cut/fill)
    ///   - LEAFGRADEMULTI   (batch-grade N pads with a shared target elevation)
    ///   - LEAFROAD         (draw access-road centerlines / edges)
    ///   - LEAFHEATMAP      (colour-ramped cut/fill heatmap over the site)
    ///   - LEAFCROSS        (cross-section profiles for spot review)
    ///
    /// Each command is invoked independently — grading is an optional step.
    /// The status pane checks whether LEAFTOPO is loaded and counts
    /// LEAF-GRADE entities and road centerline segments.
    /// </summary>
    public class GroundMountGradingStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Compared case-insensitively against each entity's layer name, so an entity on
        /// "leaf-grade" also counts as a grade entity.
        /// </summary>
        private const string GradeLayer = "LEAF-GRADE";

        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        /// <summary>
        /// Used when terrain is not detected, including when reading the drawing throws.
        /// </summary>
        private static readonly Color WarnAmber = PaletteTheme.Warning;

        /// <summary>
        /// Refresh triggers only. An end, cancel or failure of any of these five names re-reads the
        /// drawing, and all other commands are ignored.
        /// </summary>
        private static readonly string[] WatchedCommands =
        {
            "LEAFGRADE", "LEAFGRADEMULTI", "LEAFROAD", "LEAFHEATMAP", "LEAFCROSS"
        };

        public string StepName { get { return "Grading"; } }
        public string StepNumber { get { return "3"; } }
        public UserControl Control { get { return this; } }
        /// <summary>
        /// Written only by RefreshStatus: Complete only when terrain is found and at least one
        /// grade entity or road segment exists.
        /// </summary>
        public StepStatus Status { get; set; }
        public bool CanAdvance { get { return true; } }

        public bool HasDrawingPrerequisites()
        {
            // Grading is optional — flat-site jobs may skip it entirely.
            return true;
        }

        /// <summary>
        /// Starts as "Not started" and is rewritten on every RefreshStatus.
        /// </summary>
        private Label _statusValueLabel;

        /// <summary>
        /// BuildLayout creates every control before PaletteTheme.Apply is called on this panel.
        /// </summary>
        public GroundMountGradingStepPanel()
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
                Text = "Step 3 - Grading",
                Font = PaletteTheme.Badge, ForeColor = TextPrimary,
                AutoSize = true, Margin = new Padding(0, 0, 0, 4)
            });
            layout.Controls.Add(new Label
            {
                Text = "Optional site grading and cut/fill review. Each command runs independently; skip this step entirely if the site doesn\u2019t need grading.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, Margin = new Padding(0, 0, 0, 10)
            });

            // LEAFGRADE is the only card given the primary style in BuildCommandButton. The other
            // four use the secondary style.
            layout.Controls.Add(BuildCommandButton(
                title: "Grade pad - single (LEAFGRADE)",
                subtitle: "Pick a boundary polyline and target elevation. Reports cut/fill volumes against LEAFTOPO.",
                commandName: "LEAFGRADE"));
            layout.Controls.Add(BuildCommandButton(
                title: "Grade pads - batch (LEAFGRADEMULTI)",
                subtitle: "Batch-grade multiple pad polylines in one pass with a shared target elevation.",
                commandName: "LEAFGRADEMULTI"));
            layout.Controls.Add(BuildCommandButton(
                title: "Access roads (LEAFROAD)",
                subtitle: "Draw access-road centerlines and edges. Optional - skip if roads aren\u2019t in scope.",
                commandName: "LEAFROAD"));
            layout.Controls.Add(BuildCommandButton(
                title: "Cut/fill heatmap (LEAFHEATMAP)",
                subtitle: "Render a colour-ramped heatmap of cut-and-fill across the site for visual review.",
                commandName: "LEAFHEATMAP"));
            layout.Controls.Add(BuildCommandButton(
                title: "Cross-section (LEAFCROSS)",
                subtitle: "Draw a line across the terrain and get an elevation profile with existing/proposed grade.",
                commandName: "LEAFCROSS"));

            var statusPanel = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            var titleLabel = new Label
            {
                Text = "Grading status",
                Font = PaletteTheme.SectionHeader, ForeColor = TextSecondary,
                Location = new Point(10, 8), AutoSize = true
            };
            // Sits at a fixed point inside the status panel, outside the table layout, so the
            // FitWidth call in BuildLayout does not reach it.
            _statusValueLabel = new Label
            {
                Text = "Not started",
                Font = PaletteTheme.Helper, ForeColor = TextPrimary,
                Location = new Point(10, 28), AutoSize = true
            };
            statusPanel.Controls.Add(titleLabel);
            statusPanel.Controls.Add(_statusValueLabel);
            layout.Controls.Add(statusPanel);

            Controls.Add(layout);
            PaletteTheme.FitWidth(layout, layout.Controls.OfType<Label>());
        }

        /// <summary>
        /// Same card construction as in the export step. The border is painted on every paint, and
        /// the card body, title button and subtitle all send commandName.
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
            panel.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(PaletteTheme.Border))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);
            };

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

            // LEAFGRADE gets the filled style; the rest stay as outlines to
            // keep the step's primary affordance obvious.
            if (commandName == "LEAFGRADE") PaletteTheme.StylePrimary(titleLabel);
            else PaletteTheme.StyleSecondary(titleLabel);

            panel.Controls.Add(titleLabel);
            panel.Controls.Add(subtitleLabel);
            PaletteTheme.FitWidth(panel, titleLabel, subtitleLabel);

            // The captured commandName fixes each card to its own command. All three click targets
            // share this single delegate.
            EventHandler invoke = (s, e) => RunCommand(commandName);
            panel.Click += invoke;
            titleLabel.Click += invoke;
            subtitleLabel.Click += invoke;

            return panel;
        }

        /// <summary>
        /// Does nothing without an active document. Otherwise it sends two ESC characters to cancel
        /// any running command, then the command name and a newline.
        /// </summary>
        private void RunCommand(string commandName)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
        }

        #endregion

        #region CommandEnded tracking

        /// <summary>
        /// A non-null value means the three document events are hooked. Subscribe and unsubscribe
        /// check it so the handler is attached at most once.
        /// </summary>
        private CommandEventHandler _commandEndedHandler;

        private void SubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler != null) return;
            // Attached to ended, cancelled and failed commands alike, so even an aborted grading
            // run re-reads the drawing.
            _commandEndedHandler = (s, e) =>
            {
                bool watched = false;
                foreach (var w in WatchedCommands)
                {
                    if (string.Equals(e.GlobalCommandName, w, StringComparison.OrdinalIgnoreCase))
                    {
                        watched = true;
                        break;
                    }
                }
                if (!watched) return;
                // Queues the refresh on the control's thread rather than running it inside the
                // document event. The drawing read then happens after the command has finished.
                BeginInvoke(new Action(RefreshStatus));
            };
            doc.CommandEnded += _commandEndedHandler;
            doc.CommandCancelled += _commandEndedHandler;
            doc.CommandFailed += _commandEndedHandler;
        }

        private void UnsubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler == null) return;
            doc.CommandEnded -= _commandEndedHandler;
            doc.CommandCancelled -= _commandEndedHandler;
            doc.CommandFailed -= _commandEndedHandler;
            _commandEndedHandler = null;
        }

        /// <summary>
        /// Read the active drawing's LEAFTOPO presence + LEAF-GRADE entity
        /// count. One transaction, read-only, non-fatal on error (returns an
        /// empty summary if something blows up).
        /// </summary>
        private static GradingSummary ReadGradingSummary()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document the default summary is returned. That means TerrainLoaded is
            // false and both counts are zero, which RefreshStatus shows as the "LEAFTOPO not
            // loaded" warning.
            if (doc == null) return default(GradingSummary);
            var db = doc.Database;

            try
            {
                // The document lock is taken because the read can run from a palette event outside
                // a command. The transaction is only opened for reading.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var summary = new GradingSummary();

                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    // Terrain counts as loaded only when the named-objects dictionary has a
                    // LEAFTOPO entry that is itself a dictionary containing "grid". A LEAFTOPO
                    // entry without "grid" leaves TerrainLoaded false.
                    if (nod != null && nod.Contains("LEAFTOPO"))
                    {
                        var surfaceDict = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                        if (surfaceDict != null && surfaceDict.Contains("grid"))
                        {
                            summary.TerrainLoaded = true;
                        }
                    }

                    // Walk every model-space entity; count LEAF-GRADE entities
                    // and recognized road centerline segments.
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) =>
                    {
                        if (ent == null) return;
                        // A LEAF-GRADE entity is counted as a pad and returns at once. It is never
                        // also counted as a road segment, even on a road layer.
                        if (string.Equals(ent.Layer, GradeLayer, StringComparison.OrdinalIgnoreCase))
                        {
                            summary.GradePads++;
                            return;
                        }
                        // A road segment needs both a road-centerline layer and a linear entity
                        // type. Other shapes on that layer are skipped.
                        if (CivilLayers.IsRoadCenterline(ent.Layer)
                            && CivilDrawingTraversal.IsLinearCivilEntity(ent))
                        {
                            summary.RoadSegments++;
                        }
                    });

                    // Commits even though nothing was changed, which ends the read-only
                    // transaction normally before the summary is returned.
                    tr.Commit();
                    return summary;
                }
            }
            catch
            {
                // Any failure while locking, reading or walking the drawing yields the zeroed
                // summary, so RefreshStatus warns about missing terrain rather than throwing.
                return default(GradingSummary);
            }
        }

        private void RefreshStatus()
        {
            var summary = ReadGradingSummary();

            // Missing terrain outranks the counts. Even with grade entities present the step stays
            // NotStarted, and this branch returns before the controller notification below.
            if (!summary.TerrainLoaded)
            {
                _statusValueLabel.ForeColor = WarnAmber;
                _statusValueLabel.Text =
                    "LEAFTOPO not loaded - grading commands will run but won\u2019t produce cut/fill volumes. " +
                    "Return to Step 1 to establish terrain if needed.";
                Status = StepStatus.NotStarted;
                return;
            }

            _statusValueLabel.ForeColor = TextPrimary;
            // For example, terrain with 0 pads and 0 road segments shows the "No grading yet" text
            // and keeps Status NotStarted.
            if (summary.GradePads == 0 && summary.RoadSegments == 0)
            {
                _statusValueLabel.Text =
                    "Terrain loaded. No grading yet - run one of the commands above, or skip this step.";
                Status = StepStatus.NotStarted;
            }
            else
            {
                // For example, 1 pad and 3 segments reads "1 grading entity on LEAF-GRADE, 3
                // recognized road centerline segment(s)." Two pads switch the suffix to
                // "entities".
                _statusValueLabel.Text =
                    $"{summary.GradePads} grading entit{(summary.GradePads == 1 ? "y" : "ies")} on LEAF-GRADE, " +
                    $"{summary.RoadSegments} recognized road centerline segment(s).";
                Status = StepStatus.Complete;
            }

            // Exceptions from the controller are swallowed so a refresh never fails because of the
            // notification.
            try { PaletteController.Instance.NotifyStepStateChanged(); } catch { /* best-effort */ }
        }

        /// <summary>
        /// A value type whose default has TerrainLoaded false and both counts at zero. That default
        /// doubles as the result when there is no document or when reading fails.
        /// </summary>
        private struct GradingSummary
        {
            public bool TerrainLoaded;
            public int GradePads;
            public int RoadSegments;
        }

        #endregion

        #region IStepPanel

        /// <summary>
        /// Hooks events only when a document is active, but always refreshes. The pane therefore
        /// shows the current drawing's state whenever the step is entered.
        /// </summary>
        public void Activate()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc != null) SubscribeCommandEnded(doc);
            RefreshStatus();
        }

        /// <summary>
        /// Unhooks from the document active at this moment. The status text and Status keep their
        /// last values.
        /// </summary>
        public void Deactivate()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc != null) UnsubscribeCommandEnded(doc);
        }

        #endregion
    }
}
