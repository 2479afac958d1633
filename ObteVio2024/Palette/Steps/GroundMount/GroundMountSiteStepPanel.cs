/*
 * Provides the site step: two command cards that start terrain commands, a status panel, and a
 * note about LEAFSURVEY. The drawing counts as having terrain when its named-objects dictionary
 * holds a LEAFTOPO dictionary whose grid Xrecord has at least four values. ReadTerrainSummary
 * reads the latitude, longitude, row count and column count from those values. Activate subscribes
 * to the ended, cancelled and failed events for LEAFTOPO and LEAFIMPORTLANDXML, and each of these
 * queues a refresh on the UI thread. RefreshStatus sets _terrainLoaded, which gates CanAdvance,
 * and the step Status, then notifies the palette controller.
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
    /// Step 1 can only advance after a refresh has found terrain data stored in the drawing.
    /// </summary>
    public class GroundMountSiteStepPanel : UserControl, IStepPanel
    {
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;

        /// <summary>
        /// Created in BuildLayout during construction and updated only by RefreshStatus.
        /// </summary>
        private Label _statusValueLabel;
        /// <summary>
        /// Written only in RefreshStatus, so it stays false, and CanAdvance stays false, until the
        /// first Activate runs a refresh.
        /// </summary>
        private bool _terrainLoaded;
        /// <summary>
        /// One delegate is attached to all three command events. A cancelled or failed run only
        /// triggers a reread, so whatever grid is stored in the drawing decides the status.
        /// </summary>
        private CommandEventHandler _commandEndedHandler;

        public string StepName { get { return "Site"; } }

        public string StepNumber { get { return "1"; } }

        public UserControl Control { get { return this; } }

        public StepStatus Status { get; set; }

        public bool CanAdvance { get { return _terrainLoaded; } }

        public bool HasDrawingPrerequisites()
        {
            // Reads the drawing directly instead of using _terrainLoaded, so the answer is current
            // even before this panel has been activated.
            return ReadTerrainSummary().Loaded;
        }

        public GroundMountSiteStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // A single 100% column stacks the intro, both cards, the status panel and the note,
            // and AutoScroll handles a short palette.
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
                Text = "Step 1 - Site",
                Font = PaletteTheme.Badge,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });

            root.Controls.Add(new Label
            {
                Text = "Establish the terrain surface and geographic anchor for the project. Pick one of the two sources below - both persist the terrain grid that later steps read.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            root.Controls.Add(BuildCommandButton(
                "Fetch terrain - USGS / PVGIS (LEAFTOPO)",
                "Pick a site boundary polyline or press Enter to use site raster bounds, then fetch a 10×10 elevation grid.",
                "LEAFSITEFROMMAP"));

            root.Controls.Add(BuildCommandButton(
                "Import terrain - LandXML (LEAFIMPORTLANDXML)",
                "Import an existing LandXML v1.2 TIN and resample to a regular elevation grid.",
                "LEAFIMPORTLANDXML"));

            // Uses a fixed 60-pixel height, so the status label is positioned by coordinates under
            // the header.
            Panel statusPanel = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            Label statusHeader = new Label
            {
                Text = "Terrain status",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 8),
                AutoSize = true
            };
            _statusValueLabel = new Label
            {
                Text = "Not loaded",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new Point(10, 28),
                AutoSize = true
            };
            statusPanel.Controls.Add(statusHeader);
            statusPanel.Controls.Add(_statusValueLabel);
            root.Controls.Add(statusPanel);

            // The note Label is a direct child of root, so it is one of the labels width-fitted at
            // the end of BuildLayout.
            root.Controls.Add(new Label
            {
                Text = "Already have 3DFACE terrain in the drawing? " +
                       "Run LEAFSURVEY from the command line to apply the slope heatmap. " +
                       "(LEAFSURVEY alone does not establish site data for later steps - use LEAFTOPO or LEAFIMPORTLANDXML for that.)",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 0)
            });

            Controls.Add(root);
            // Only the Labels directly in root are fitted here; card labels are fitted per card,
            // and the status label is not passed to either call.
            PaletteTheme.FitWidth(root, root.Controls.OfType<Label>());
        }

        private Control BuildCommandButton(string title, string subtitle, string commandName)
        {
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
                    // Width - 1 and Height - 1 keep the 1-pixel outline inside the panel, because
                    // DrawRectangle covers one pixel more than the size given.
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

            // LEAFTOPO is the primary site populator.
            if (commandName == "LEAFTOPO")
            {
                PaletteTheme.StylePrimary(button);
            }
            else
            {
                PaletteTheme.StyleSecondary(button);
            }

            panel.Controls.Add(button);
            panel.Controls.Add(subLabel);
            PaletteTheme.FitWidth(panel, new Control[] { button, subLabel });

            // All three controls of the card share one delegate that captures commandName.
            EventHandler clickHandler = (s, e) => RunCommand(commandName);
            panel.Click += clickHandler;
            button.Click += clickHandler;
            subLabel.Click += clickHandler;

            return panel;
        }

        private void RunCommand(string commandName)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // The leading Escapes cancel any running command, and the newline submits the name.
            // The document is activated and echo is turned off.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", activate: true, wrapUpInactiveDoc: false, echoCommand: false);
        }

        private void SubscribeCommandEnded(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (_commandEndedHandler != null)
            {
                return;
            }
            // Accepts either terrain command name, ignoring case, and ignores every other command.
            _commandEndedHandler = (s, e) =>
            {
                if (!string.Equals(e.GlobalCommandName, "LEAFTOPO", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(e.GlobalCommandName, "LEAFIMPORTLANDXML", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Posts the refresh to the UI thread so the dictionary read happens after the
                // event returns.
                BeginInvoke(new Action(RefreshStatus));
            };
            doc.CommandEnded += _commandEndedHandler;
            doc.CommandCancelled += _commandEndedHandler;
            doc.CommandFailed += _commandEndedHandler;
        }

        /// <summary>
        /// Detaches the shared delegate from all three events and clears the field, so a later
        /// Activate can subscribe again.
        /// </summary>
        private void UnsubscribeCommandEnded(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (_commandEndedHandler == null)
            {
                return;
            }
            doc.CommandEnded -= _commandEndedHandler;
            doc.CommandCancelled -= _commandEndedHandler;
            doc.CommandFailed -= _commandEndedHandler;
            _commandEndedHandler = null;
        }

        /// <summary>
        /// Follows the path named objects, then LEAFTOPO, then the grid Xrecord. Any missing link,
        /// an Xrecord with fewer than four values, no open document, or any exception yields
        /// default(TerrainSummary), whose Loaded is false.
        /// </summary>
        private static TerrainSummary ReadTerrainSummary()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return default(TerrainSummary);
            }
            Database database = doc.Database;
            try
            {
                // The document is locked because the read is made from palette code outside a
                // command.
                using (doc.LockDocument())
                {
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        DBDictionary namedObjects = transaction.GetObject(
                            database.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                        // Each early exit commits the read-only transaction before returning the
                        // not-loaded result.
                        if (namedObjects == null || !namedObjects.Contains("LEAFTOPO"))
                        {
                            transaction.Commit();
                            return default(TerrainSummary);
                        }
                        DBDictionary leafTopo = transaction.GetObject(
                            namedObjects.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                        if (leafTopo == null || !leafTopo.Contains("grid"))
                        {
                            transaction.Commit();
                            return default(TerrainSummary);
                        }
                        Xrecord gridRecord = transaction.GetObject(
                            leafTopo.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                        // The null-conditional chain turns a non-Xrecord object or an Xrecord
                        // without data into null, and the check below treats that as not loaded.
                        TypedValue[] values = gridRecord?.Data?.AsArray();
                        // Only the first four values are read, and any extra values are ignored.
                        if (values == null || values.Length < 4)
                        {
                            transaction.Commit();
                            return default(TerrainSummary);
                        }
                        // A value that Convert cannot turn into a number throws, and the catch
                        // below reports the terrain as not loaded.
                        double lat = Convert.ToDouble(values[0].Value);
                        double lon = Convert.ToDouble(values[1].Value);
                        // When the count is stored as a double, Convert.ToInt32 rounds it to the
                        // nearest integer, so 10.0 becomes 10.
                        int rows = Convert.ToInt32(values[2].Value);
                        int cols = Convert.ToInt32(values[3].Value);
                        TerrainSummary summary = new TerrainSummary
                        {
                            Loaded = true,
                            CenterLat = lat,
                            CenterLon = lon,
                            Rows = rows,
                            Cols = cols
                        };
                        transaction.Commit();
                        return summary;
                    }
                }
            }
            catch
            {
                return default(TerrainSummary);
            }
        }

        /// <summary>
        /// Updates _terrainLoaded first, so CanAdvance matches the drawing before the label and
        /// Status change.
        /// </summary>
        private void RefreshStatus()
        {
            TerrainSummary summary = ReadTerrainSummary();
            _terrainLoaded = summary.Loaded;
            if (!summary.Loaded)
            {
                _statusValueLabel.Text = "Not loaded - pick a source above to establish the site.";
                // This branch returns before the controller notification at the end of the method.
                Status = StepStatus.NotStarted;
                return;
            }
            else
            {
                // Both coordinates at exactly zero are read as a grid without a geographic anchor.
                // For example, (0, 0) shows "local coords (no lat/lon)", and (37.12345, -122.5)
                // shows "center (37.1235, -122.5000)".
                string coordPart = (summary.CenterLat != 0.0 || summary.CenterLon != 0.0)
                    ? $"center ({summary.CenterLat:F4}, {summary.CenterLon:F4})"
                    : "local coords (no lat/lon)";
                // The point count is Rows times Cols; a 10 by 10 grid reads "10×10 grid (100
                // points)".
                _statusValueLabel.Text = $"Loaded - {coordPart}, {summary.Rows}×{summary.Cols} grid ({summary.Rows * summary.Cols} points).";
                Status = StepStatus.Complete;
            }

            try
            {
                // Exceptions from the controller are swallowed, so they cannot undo the state set
                // above.
                PaletteController.Instance.NotifyStepStateChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscribes first so that terrain commands run after activation trigger refreshes, then
        /// shows the current state at once.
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
        /// Only detaches when a document is active; otherwise the handler field is left set.
        /// </summary>
        public void Deactivate()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                UnsubscribeCommandEnded(doc);
            }
        }

        /// <summary>
        /// Its default value, with Loaded false and all numbers zero, serves as the not-loaded
        /// result.
        /// </summary>
        private struct TerrainSummary
        {
            public bool Loaded;
            public double CenterLat;
            public double CenterLon;
            public int Rows;
            public int Cols;
        }
    }
}
