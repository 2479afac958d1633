/*
 * Provides the shading step of the ground-mount palette: one command card that sends LEAFSHADE to
 * the active drawing, and a status panel below it. Activate attaches handlers to the active
 * document's ended, cancelled and failed command events. Whenever LEAFSHADE finishes in any of
 * those ways, a status refresh is queued on the UI thread. RefreshStatus counts tracker-row
 * entities in model space and combines that count with the completed-run flag to choose the label
 * text and the step Status, then notifies the palette controller. Deactivate detaches the handlers
 * from the then-active document.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
namespace ObteVio.Palette.Steps.GroundMount
{
    /// <summary>
    /// Step 5 never blocks navigation: CanAdvance and HasDrawingPrerequisites both return true, so
    /// the palette can move past it whether or not LEAFSHADE has run.
    /// </summary>
    public class GroundMountShadingStepPanel : UserControl, IStepPanel
    {
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color WarnAmber = PaletteTheme.Warning;
        private static readonly Color OkGreen = PaletteTheme.Primary;

        /// <summary>
        /// Created in BuildLayout, which the constructor calls, so it exists before any
        /// RefreshStatus writes to it.
        /// </summary>
        private Label _statusValueLabel;
        /// <summary>
        /// Non-null exactly while subscribed. Subscribe and Unsubscribe use it as the subscribed
        /// flag, which keeps a second Activate from attaching duplicate handlers.
        /// </summary>
        private CommandEventHandler _commandEndedHandler;
        /// <summary>
        /// Set only when LEAFSHADE ends normally, and never cleared.
        /// </summary>
        private bool _ranThisSession;
        /// <summary>
        /// Shared by the cancelled and failed events, and set and cleared together with
        /// _commandEndedHandler.
        /// </summary>
        private CommandEventHandler _commandAbortedHandler;

        public string StepName { get { return "Shading"; } }

        public string StepNumber { get { return "5"; } }

        public UserControl Control { get { return this; } }

        public StepStatus Status { get; set; }

        public bool CanAdvance { get { return true; } }

        public bool HasDrawingPrerequisites()
        {
            return true;
        }

        public GroundMountShadingStepPanel()
        {
            // BuildLayout runs before PaletteTheme.Apply so that the theme call sees every child
            // control already in place.
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // A single 100% column stacks the children top to bottom, and AutoScroll lets the
            // content scroll when the palette is shorter than the stack.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                Margin = Padding.Empty,
                Padding = new Padding(12, 8, 12, 8)
            };

            root.Controls.Add(new Label
            {
                Text = "Step 5 - Shading",
                Font = PaletteTheme.Badge,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });

            root.Controls.Add(new Label
            {
                Text = "Run an 8760-hour near-shade simulation against every tracker row. Results export to a CSV (one row per tracker row, annual loss %).",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            root.Controls.Add(BuildCommandButton(
                "Run 8760-hr shade analysis (LEAFSHADE)",
                "Per-row annual shade-loss fraction, written to CSV. Uses LEAFTOPO lat/lon and LEAF-TRACKERS geometry.",
                "LEAFSHADE"));

            // Uses a fixed height, so the status label is placed by absolute coordinates under the
            // header rather than by flowing layout.
            Panel statusPanel = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            Label statusHeader = new Label
            {
                Text = "Shade status",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 8),
                AutoSize = true
            };
            _statusValueLabel = new Label
            {
                Text = "Not run",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new Point(10, 28),
                AutoSize = true
            };
            statusPanel.Controls.Add(statusHeader);
            statusPanel.Controls.Add(_statusValueLabel);
            root.Controls.Add(statusPanel);

            Controls.Add(root);
            // Only Labels that are direct children of root are passed here; labels inside the
            // command card are fitted in BuildCommandButton, and the status label is not passed to
            // either call.
            PaletteTheme.FitWidth(root, root.Controls.OfType<Label>());
        }

        private Control BuildCommandButton(string title, string subtitle, string commandName)
        {
            // Clicking the border panel, the button or the subtitle all run the same command, so
            // the whole card acts as one clickable target.
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) },
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 6),
                BackColor = PaletteTheme.Surface,
                Cursor = Cursors.Hand
            };
            panel.Paint += (s, e) =>
            {
                using (Pen border = new Pen(PaletteTheme.Border))
                {
                    // The 1-pixel pen draws a rectangle one pixel wider and taller than the size
                    // given, so Width - 1 and Height - 1 keep the border inside the panel; a
                    // 200-wide panel gets an outline on x 0 to 199.
                    e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
                }
            };

            Button button = new Button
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
                AutoSize = true
            };
            Label subLabel = new Label
            {
                Dock = DockStyle.Top,
                Text = subtitle,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new Point(12, 28),
                AutoSize = true
            };

            PaletteTheme.StylePrimary(button);

            panel.Controls.Add(button);
            panel.Controls.Add(subLabel);
            PaletteTheme.FitWidth(panel, new Control[] { button, subLabel });

            // A single delegate captures commandName and is attached to all three controls of the
            // card.
            EventHandler clickHandler = (s, e) => RunCommand(commandName);
            panel.Click += clickHandler;
            button.Click += clickHandler;
            subLabel.Click += clickHandler;

            return panel;
        }

        private void RunCommand(string commandName)
        {
            // Looks up the active document at click time rather than caching it, and does nothing
            // when no drawing is open.
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // The two Escape characters cancel any command in progress, and the trailing newline
            // submits the command name. echoCommand false keeps the typed string off the command
            // line.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", activate: true, wrapUpInactiveDoc: false, echoCommand: false);
        }

        private void SubscribeCommandEnded(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (_commandEndedHandler != null)
            {
                return;
            }
            // Filters by GlobalCommandName, ignoring case, and only a normal end sets the run flag
            // before the refresh.
            _commandEndedHandler = (s, e) =>
            {
                if (!string.Equals(e.GlobalCommandName, "LEAFSHADE", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _ranThisSession = true;
                // BeginInvoke posts RefreshStatus to the control's UI thread and returns, so the
                // drawing is read after the event handler has finished rather than inside it.
                BeginInvoke(new Action(RefreshStatus));
            };
            doc.CommandEnded += _commandEndedHandler;
            _commandAbortedHandler = (s, e) =>
            {
                if (!string.Equals(e.GlobalCommandName, "LEAFSHADE", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                BeginInvoke(new Action(RefreshStatus));
            };
            // Cancelled and failed runs only refresh the status, so they never count as a
            // completed run.
            doc.CommandCancelled += _commandAbortedHandler;
            doc.CommandFailed += _commandAbortedHandler;
        }

        /// <summary>
        /// Removes all three subscriptions and nulls both fields, which lets a later Activate
        /// subscribe again.
        /// </summary>
        private void UnsubscribeCommandEnded(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (_commandEndedHandler == null)
            {
                return;
            }
            doc.CommandEnded -= _commandEndedHandler;
            doc.CommandCancelled -= _commandAbortedHandler;
            doc.CommandFailed -= _commandAbortedHandler;
            _commandEndedHandler = null;
            _commandAbortedHandler = null;
        }

        /// <summary>
        /// Returns 0 when no document is open or when anything inside throws, so a read failure
        /// shows up the same way as a drawing with no tracker rows.
        /// </summary>
        private static int CountTrackerRows()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return 0;
            }
            Database database = doc.Database;
            try
            {
                // The document lock is taken because this runs from palette UI code rather than
                // from inside a command.
                using (doc.LockDocument())
                {
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        int count = 0;
                        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                            blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                        foreach (ObjectId id in modelSpace)
                        {
                            DBObject obj = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                            TrackerRowReader.TrackerEntityGeometry geo;
                            // An entity counts only if TrackerRowReader accepts it; the geometry
                            // it outputs is discarded here.
                            if (TrackerRowReader.TryReadTrackerEntity(obj as Entity, transaction, 1.0, out geo))
                            {
                                count++;
                            }
                        }
                        // Nothing is modified, and the transaction is committed so that it ends
                        // normally before the count is returned.
                        transaction.Commit();
                        return count;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Picks one of three states. Zero rows gives a warning and NotStarted, even if LEAFSHADE
        /// completed earlier. A completed run with rows gives Complete. Otherwise the label shows a
        /// ready count with NotStarted. For example, 1 row reads "1 tracker row ready" and 12 rows
        /// read "12 tracker rows ready".
        /// </summary>
        private void RefreshStatus()
        {
            int rowCount = CountTrackerRows();

            if (rowCount == 0)
            {
                _statusValueLabel.ForeColor = WarnAmber;
                _statusValueLabel.Text = "No LEAF-TRACKERS tracker rows - run LEAFSAT or LEAFTRACK in the Layout step first.";
                // This branch returns before the controller notification at the end of the method.
                Status = StepStatus.NotStarted;
                return;
            }
            else if (_ranThisSession)
            {
                _statusValueLabel.ForeColor = OkGreen;
                _statusValueLabel.Text = string.Format("Shade analysis completed this session across {0} tracker row{1}. ", rowCount, rowCount == 1 ? "" : "s") +
                                         "See the command-line for the CSV path.";
                Status = StepStatus.Complete;
            }
            else
            {
                _statusValueLabel.ForeColor = TextPrimary;
                _statusValueLabel.Text = string.Format("{0} tracker row{1} ready for shade analysis.", rowCount, rowCount == 1 ? "" : "s");
                Status = StepStatus.NotStarted;
            }

            try
            {
                // Any exception from the controller is swallowed, so the label and Status already
                // set here stay in place.
                PaletteController.Instance.NotifyStepStateChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscribes before the first refresh, so a LEAFSHADE run started after activation is
        /// picked up by the handlers.
        /// </summary>
        public void Activate()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                SubscribeCommandEnded(doc);
            }
            RefreshStatus();
        }

        /// <summary>
        /// Skips the unsubscribe when no document is active, in which case the handler fields keep
        /// their values.
        /// </summary>
        public void Deactivate()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                UnsubscribeCommandEnded(doc);
            }
        }
    }
}
