/*
 * Builds a fixed-size developer dialog whose buttons switch the inverter and module hardware
 * database files, choose the demo engine version, toggle the solver and auto-fill debug dumps,
 * trigger a combiner placement dump and override the number of modules per string. Each toggle
 * handler changes shared state (App connection strings, Settings.Default or SolverDebugHelper) and
 * then calls RefreshLabels. RefreshLabels clears every control and reruns BuildUI, so button
 * highlights and status lines are re-derived from that shared state rather than patched in place.
 * A database swap looks for the other file first in a Data folder beside the assembly, then in
 * App.HardwareDataDirectory. A small static policy class decides when a document should be scanned
 * and populated.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ObteVio.Properties;

namespace ObteVio
{
    /// <summary>
    /// Developer tools panel. Hidden by default — only accessible via "ZZDEV" command.
    /// Tools for testing and debugging plugin features.
    /// </summary>
    public class DevToolsForm : Form
    {
        /// <summary>
        /// BrandBlue colours section headings and fills whichever button of a toggle pair matches
        /// the current state; TextSecondary is used for descriptions and status lines.
        /// </summary>
        private static readonly Color BrandBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);

        // Store references to controls that need refreshing
        private Label inverterDbLabel;
        private Label moduleDbLabel;
        private Label optimizerDbLabel;
        /// <summary>
        /// BuildUI creates a new text box on every rebuild and stores it here, so
        /// ApplyStringLengthOverride always reads the instance that is currently on the form.
        /// </summary>
        private TextBox stringLengthOverrideTextBox;

        /// <summary>
        /// Construction only builds controls; every displayed value is read from App,
        /// Settings.Default, SolverDebugHelper or DrawingProperties while building.
        /// </summary>
        public DevToolsForm()
        {
            BuildUI();
        }

        /// <summary>
        /// Runs at construction and again from RefreshLabels after Controls.Clear, so it must read
        /// every value fresh and reassign all four control fields each time. Layout goes top-down:
        /// y is the next free row and each section adds fixed steps, such as 26 or 30 after a
        /// heading, 28 after a description and 64 after a button row with its status line.
        /// </summary>
        private void BuildUI()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Branch Dev Tools (ZZDEV)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // This size is only provisional; the end of BuildUI replaces it with a height derived
            // from the final y.
            ClientSize = new Size(480, 300);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);

            // pad is the left margin shared by labels, while toggle buttons start at a fixed x of
            // 130 so that all rows line up.
            int y = 15;
            int pad = 20;

            // ── Header ──
            Controls.Add(new Label
            {
                Text = "DEV TOOLS",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 30;

            Controls.Add(new Label
            {
                Text = "Hardware database source for StringSizer and inverter/module selection.",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            // ── Inverter DB toggle ──
            y = AddDbToggle("Inverter DB:", "inverter_database.db", "inverter_database_2026.db",
                App.inverterDbConnectionString,
                (Action)(() => SwapInverterDb()), ref y, pad);

            // ── Module DB toggle ──
            y = AddDbToggle("Module DB:", "pv_modules.db", "pv_modules_2026.db",
                App.panelDbConnectionString,
                (Action)(() => SwapModuleDb()), ref y, pad);

            // ── Optimizer DB (read-only) ──
            y = AddDbToggle("Optimizer DB:", "optimizer_database.db", "(created inline)",
                App.optimizerDbConnectionString, null, ref y, pad);

            y += 10;

            // ── Demo Engine Toggle ──
            Controls.Add(new Label
            {
                Text = "DEMO ENGINE",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 26;

            Controls.Add(new Label
            {
                Text = "Choose between classic dialog (V2) or docked palette panel (V3).",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            // Read once per build. The V2 and V3 handlers write and save this setting and then
            // rebuild the form, which moves the blue highlight to the other button.
            var useV3 = Properties.Settings.Default.UseDemoV3;
            var demoV2Btn = new Button
            {
                Text = "V2 (Dialog)",
                Location = new Point(130, y),
                Size = new Size(100, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = !useV3 ? BrandBlue : SystemColors.Control,
                ForeColor = !useV3 ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            demoV2Btn.FlatAppearance.BorderSize = 1;
            demoV2Btn.Click += (s, e) => { Settings.Default.UseDemoV3 = false; Settings.Default.Save(); RefreshLabels(); };
            Controls.Add(demoV2Btn);

            var demoV3Btn = new Button
            {
                Text = "V3 (Palette)",
                Location = new Point(240, y),
                Size = new Size(100, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = useV3 ? BrandBlue : SystemColors.Control,
                ForeColor = useV3 ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            demoV3Btn.FlatAppearance.BorderSize = 1;
            demoV3Btn.Click += (s, e) => { Settings.Default.UseDemoV3 = true; Settings.Default.Save(); RefreshLabels(); };
            Controls.Add(demoV3Btn);

            // The status line sits at y + 32, under the buttons, and the following y += 64 covers
            // both the button row and this line.
            Controls.Add(new Label
            {
                Text = useV3 ? "Active: V3 - PaletteSet (docked panel)" : "Active: V2 - Classic dialog (modeless)",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            });
            y += 64;

            // ── Solver Debug Dump ──
            Controls.Add(new Label
            {
                Text = "SOLVER DEBUG",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 26;

            Controls.Add(new Label
            {
                Text = "Dump all solver request/response JSONs to %TEMP%\\LeafSolverDebug\\",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            // This toggle sets SolverDebugHelper.Enabled directly, and no Settings.Save call
            // follows it in this form, unlike the demo and auto-fill toggles.
            bool dumpEnabled = SolverDebugHelper.Enabled;
            var dumpOffBtn = new Button
            {
                Text = "Off",
                Location = new Point(130, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = !dumpEnabled ? BrandBlue : SystemColors.Control,
                ForeColor = !dumpEnabled ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            dumpOffBtn.FlatAppearance.BorderSize = 1;
            dumpOffBtn.Click += (s, e) => { SolverDebugHelper.Enabled = false; RefreshLabels(); };
            Controls.Add(dumpOffBtn);

            var dumpOnBtn = new Button
            {
                Text = "On",
                Location = new Point(230, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = dumpEnabled ? BrandBlue : SystemColors.Control,
                ForeColor = dumpEnabled ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            dumpOnBtn.FlatAppearance.BorderSize = 1;
            dumpOnBtn.Click += (s, e) => { SolverDebugHelper.Enabled = true; RefreshLabels(); };
            Controls.Add(dumpOnBtn);

            // The green colour is used only while dumping is on, so the active state stands out
            // from the grey OFF text.
            Controls.Add(new Label
            {
                Text = dumpEnabled
                    ? "Active: ON - JSONs will be dumped to disk"
                    : "Active: OFF",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = dumpEnabled ? ZalvaBex.GreenOnLight : TextSecondary
            });
            y += 64;

            // ── Auto-Fill Debug Dump ──
            Controls.Add(new Label
            {
                Text = "AUTOFILL DEBUG",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 26;

            Controls.Add(new Label
            {
                Text = "Dump panel group associations (before/after) to %TEMP% on AUTOFILL.",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            // Stored in Settings and saved immediately by each handler below, in the same way as
            // UseDemoV3.
            bool autoFillDebug = Settings.Default.AutoFillDebug;
            var dumpOffBtn2 = new Button
            {
                Text = "Off",
                Location = new Point(130, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = !autoFillDebug ? BrandBlue : SystemColors.Control,
                ForeColor = !autoFillDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            dumpOffBtn2.FlatAppearance.BorderSize = 1;
            dumpOffBtn2.Click += (s, e) => { Settings.Default.AutoFillDebug = false; Settings.Default.Save(); RefreshLabels(); };
            Controls.Add(dumpOffBtn2);

            var dumpOnBtn2 = new Button
            {
                Text = "On",
                Location = new Point(230, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = autoFillDebug ? BrandBlue : SystemColors.Control,
                ForeColor = autoFillDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            dumpOnBtn2.FlatAppearance.BorderSize = 1;
            dumpOnBtn2.Click += (s, e) => { Settings.Default.AutoFillDebug = true; Settings.Default.Save(); RefreshLabels(); };
            Controls.Add(dumpOnBtn2);

            Controls.Add(new Label
            {
                Text = autoFillDebug
                    ? "Active: ON - JSON dumped to %TEMP%"
                    : "Active: OFF",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = autoFillDebug ? ZalvaBex.GreenOnLight : TextSecondary
            });
            y += 64;

            // ── Combiner Placement Dump ──
            Controls.Add(new Label
            {
                Text = "COMBINER PLACEMENT DUMP",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 26;

            Controls.Add(new Label
            {
                Text = "Dump raw DWG placement context and proposed combiner solution JSON.",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            var dumpCombinerBtn = new Button
            {
                Text = "Dump JSON",
                Location = new Point(130, y),
                Size = new Size(110, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            dumpCombinerBtn.FlatAppearance.BorderSize = 1;
            // This is a one-shot action with no state to highlight, so unlike the toggles it does
            // not call RefreshLabels.
            dumpCombinerBtn.Click += (s, e) => DumpCombinerPlacementData();
            Controls.Add(dumpCombinerBtn);

            Controls.Add(new Label
            {
                Text = "%TEMP%\\LeafCombinerPlacementDebug\\combiner-placement-dump-*.json",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            });
            y += 64;

            // ── String Length Override ──
            Controls.Add(new Label
            {
                Text = "STRING LENGTH OVERRIDE",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            y += 26;

            Controls.Add(new Label
            {
                Text = "Set modules per string for Settings and this DWG without rerunning StringSizer.",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            y += 28;

            Controls.Add(new Label
            {
                Text = "Modules/string:",
                Location = new Point(pad, y + 4),
                Size = new Size(110, 22),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });

            // The saved value is shown only when it is positive. Zero or a negative setting leaves
            // the box empty, which matches the "unset" wording in the status line below.
            stringLengthOverrideTextBox = new TextBox
            {
                Text = Properties.Settings.Default.NumPanelsInSequence > 0
                    ? Properties.Settings.Default.NumPanelsInSequence.ToString()
                    : "",
                Location = new Point(130, y + 2),
                Size = new Size(70, 24),
                Font = new Font("Segoe UI", 9F)
            };
            Controls.Add(stringLengthOverrideTextBox);

            var applyStringLengthBtn = new Button
            {
                Text = "Apply",
                Location = new Point(210, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            applyStringLengthBtn.FlatAppearance.BorderSize = 1;
            applyStringLengthBtn.Click += (s, e) => ApplyStringLengthOverride();
            Controls.Add(applyStringLengthBtn);

            // Computed at build time. It shows the new values after Apply only because
            // ApplyStringLengthOverride ends with RefreshLabels, which rebuilds this label.
            Controls.Add(new Label
            {
                Text = GetStringLengthOverrideStatus(),
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            });
            y += 64;

            // ── Current DB paths ──
            inverterDbLabel = new Label
            {
                Text = GetActiveLabel(App.inverterDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(inverterDbLabel);
            y += 20;

            moduleDbLabel = new Label
            {
                Text = GetActiveLabel(App.panelDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(moduleDbLabel);
            y += 20;

            optimizerDbLabel = new Label
            {
                Text = GetActiveLabel(App.optimizerDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(optimizerDbLabel);
            y += 30;

            var closeBtn = new Button
            {
                Text = "Close",
                Location = new Point(360, y),
                Size = new Size(90, 32),
                Font = new Font("Segoe UI", 10F),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(closeBtn);
            // CancelButton lets Esc trigger Close. When the form is shown modally, the button's
            // DialogResult.Cancel closes it without extra code.
            CancelButton = closeBtn;

            // Auto-size to content
            ClientSize = new Size(480, y + 45);
        }

        /// <summary>Adds a label + Original/2026 toggle buttons. Returns the next Y position.</summary>
        private int AddDbToggle(string label, string originalName, string newName,
            string currentConnStr, Action swapAction, ref int y, int pad)
        {
            // The row label is drawn 4 pixels lower than the buttons so that its text lines up
            // with their captions.
            Controls.Add(new Label
            {
                Text = label,
                Location = new Point(pad, y + 4),
                Size = new Size(100, 22),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });

            // The state is detected by the substring "2026" anywhere in the connection string; for
            // example, "Data Source=C:\d\inverter_database_2026.db" gives true, and a null string
            // counts as original.
            bool isNew = currentConnStr != null && currentConnStr.Contains("2026");

            var origBtn = new Button
            {
                Text = "Original",
                Location = new Point(130, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = !isNew ? BrandBlue : SystemColors.Control,
                ForeColor = !isNew ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat,
                Tag = "original"
            };
            origBtn.FlatAppearance.BorderSize = 1;
            // Both buttons call the same swapAction. Which file gets chosen is decided inside the
            // swap method from the current connection string, not by which button was clicked.
            if (swapAction != null)
                origBtn.Click += (s, e) => { swapAction(); RefreshLabels(); };
            Controls.Add(origBtn);

            // Check if the 2026 DB exists
            bool hasNew = File.Exists(Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", newName));
            // The fallback order matches FindDbPath, so the 2026 button is enabled exactly when a
            // swap to that file could find it.
            if (!hasNew)
                hasNew = File.Exists(Path.Combine(App.HardwareDataDirectory, newName));

            var newBtn = new Button
            {
                Text = "2026",
                Location = new Point(230, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9F),
                BackColor = isNew ? BrandBlue : SystemColors.Control,
                ForeColor = isNew ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat,
                Enabled = hasNew && swapAction != null,
                Tag = "2026"
            };
            newBtn.FlatAppearance.BorderSize = 1;
            if (swapAction != null)
                newBtn.Click += (s, e) => { swapAction(); RefreshLabels(); };
            Controls.Add(newBtn);

            // The red "(not found)" note appears only for swappable rows, so the display-only
            // optimizer row never shows it even though its placeholder name matches no file.
            if (!hasNew && swapAction != null)
            {
                Controls.Add(new Label
                {
                    Text = "(not found)",
                    Location = new Point(330, y + 5),
                    Size = new Size(120, 18),
                    Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                    ForeColor = Color.Red
                });
            }

            // Each database row takes 36 pixels: a 28-pixel button plus spacing.
            y += 36;
            return y;
        }

        /// <summary>
        /// Validates the text box, then writes the value to user settings and to the current
        /// drawing's defaults. A message box reports which of the two stores took the value, and
        /// the form is rebuilt so the status line updates.
        /// </summary>
        private void ApplyStringLengthOverride()
        {
            // TryParse rejects empty or non-numeric text, and the range check rejects values such
            // as 0, -3 or 101. The method returns before any setting is touched.
            if (!int.TryParse(stringLengthOverrideTextBox.Text, out int value) || value <= 0 || value > 100)
            {
                MessageBox.Show("Enter a string length from 1 to 100 modules.",
                    "Invalid String Length", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both settings keys receive the same value, and they are saved before the drawing
            // step so the settings change persists even if the drawing part throws.
            Properties.Settings.Default.NumPanelsInSequence = value;
            Properties.Settings.Default.StringLength = value;
            Properties.Settings.Default.Save();

            // This text stays in place when DrawingProperties has no Default object, so the user
            // is told that only settings changed.
            string drawingResult = "settings only";
            try
            {
                // Besides the new length, marking global sizing as confirmed and zeroing the
                // cold-Voc results removes outcomes that an earlier StringSizer run stored for a
                // different length.
                var drawingProps = new DrawingProperties();
                if (drawingProps.Default != null)
                {
                    drawingProps.Default.PanelsInSequence = value;
                    drawingProps.Default.GlobalStringSizingConfirmed = true;
                    drawingProps.Default.VocColdPasses = null;
                    drawingProps.Default.VocColdOverrideAccepted = false;
                    drawingProps.Default.VocColdSuggestedStringLength = 0;
                    drawingProps.Default.VocColdPerModule = 0;
                    drawingProps.Default.VocColdStringVoltage = 0;
                    drawingProps.Default.VocColdMaxDcVoltage = 0;
                    // A false result from Save still counts as success for settings but is
                    // reported separately, for example "settings only; DWG save failed".
                    drawingResult = drawingProps.Save()
                        ? "settings + current DWG"
                        : "settings only; DWG save failed";
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is shown, inside the same informational message,
                // because the settings part has already succeeded.
                drawingResult = "settings only; DWG unavailable: " + ex.GetType().Name;
            }

            MessageBox.Show(
                $"String length override set to {value} modules/string ({drawingResult}).",
                "String Length Override", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Rebuilding refills the text box from NumPanelsInSequence and recomputes
            // GetStringLengthOverrideStatus, so both reflect the value just applied.
            RefreshLabels();
        }

        /// <summary>
        /// Runs CombinerPlacementDumpCmd to write the dump file and shows its returned path. Any
        /// exception from the dump itself is reported in an error message box instead of
        /// propagating to the caller.
        /// </summary>
        private void DumpCombinerPlacementData()
        {
            try
            {
                var cmd = new CombinerPlacementDumpCmd();
                string path = cmd.DumpProblemAndSolution();
                try
                {
                    // A clipboard failure is swallowed so that it cannot turn a successful dump
                    // into the error branch below.
                    Clipboard.SetText(path);
                }
                catch
                {
                    // Clipboard is optional; the messagebox also contains the path.
                }

                MessageBox.Show("Combiner placement dump written:\n\n" + path + "\n\nPath copied to clipboard.",
                    "Combiner Placement Dump",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Combiner placement dump failed:\n\n" + ex.Message,
                    "Combiner Placement Dump",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the status text from both stores. For example, settings of 12 and a drawing value
        /// of 0 give "Current: Settings 12, DWG unset".
        /// </summary>
        private string GetStringLengthOverrideStatus()
        {
            string drawingValue;
            try
            {
                var drawingProps = new DrawingProperties();
                int drawingPanels = drawingProps.Default != null ? drawingProps.Default.PanelsInSequence : 0;
                drawingValue = drawingPanels > 0 ? drawingPanels.ToString() : "unset";
            }
            catch
            {
                // Any failure while reading the drawing is reported as "unavailable" instead of
                // failing the whole form build, since this runs inside BuildUI.
                drawingValue = "unavailable";
            }

            int settingsValue = Properties.Settings.Default.NumPanelsInSequence;
            string settings = settingsValue > 0 ? settingsValue.ToString() : "unset";
            return "Current: Settings " + settings + ", DWG " + drawingValue;
        }

        /// <summary>
        /// Flips to the other inverter file based on whether the current string contains "2026". If
        /// the target file cannot be found, the connection string and cache are left unchanged, so
        /// the click only rebuilds the form.
        /// </summary>
        private void SwapInverterDb()
        {
            string newDb = App.inverterDbConnectionString != null && App.inverterDbConnectionString.Contains("2026")
                ? "inverter_database.db" : "inverter_database_2026.db";

            string path = FindDbPath(newDb);
            if (path != null)
            {
                App.inverterDbConnectionString = "Data Source=" + path;
                // The cache is invalidated only after the connection string changes, so later
                // inverter lists are reloaded from the newly selected file.
                HardwareListCache.InvalidateInverters();
            }
        }

        private void SwapModuleDb()
        {
            // Works the same way as SwapInverterDb but for the module database and the module
            // cache.
            string newDb = App.panelDbConnectionString != null && App.panelDbConnectionString.Contains("2026")
                ? "pv_modules.db" : "pv_modules_2026.db";

            string path = FindDbPath(newDb);
            if (path != null)
            {
                App.panelDbConnectionString = "Data Source=" + path;
                HardwareListCache.InvalidateModules();
            }
        }

        /// <summary>
        /// Returns the first existing path: the Data folder beside the executing assembly, then
        /// App.HardwareDataDirectory, or null if the file is in neither place.
        /// </summary>
        private static string FindDbPath(string dbName)
        {
            string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(asmDir, "Data", dbName);
            if (File.Exists(path)) return path;

            path = Path.Combine(App.HardwareDataDirectory, dbName);
            if (File.Exists(path)) return path;

            return null;
        }

        /// <summary>
        /// The three label assignments run first, but the rebuild that follows replaces every
        /// control, including these labels, with freshly built ones that read the same values.
        /// </summary>
        private void RefreshLabels()
        {
            inverterDbLabel.Text = GetActiveLabel(App.inverterDbConnectionString);
            moduleDbLabel.Text = GetActiveLabel(App.panelDbConnectionString);
            optimizerDbLabel.Text = GetActiveLabel(App.optimizerDbConnectionString);

            // Rebuild the whole form to refresh button states
            SuspendLayout();
            // Clearing removes all controls, so the field references and every click handler are
            // recreated by BuildUI. Suspending layout avoids relaying out each control as it is
            // added again.
            Controls.Clear();
            BuildUI();
            ResumeLayout(true);
        }

        /// <summary>
        /// Strips the "Data Source=" prefix and keeps the file name; for example, "Data
        /// Source=C:\d\pv_modules_2026.db" becomes "Active: pv_modules_2026.db (2026 scraped)". A
        /// null or empty string gives "Not initialized".
        /// </summary>
        private static string GetActiveLabel(string connStr)
        {
            if (string.IsNullOrEmpty(connStr)) return "Not initialized";
            string file = Path.GetFileName(connStr.Replace("Data Source=", ""));
            bool is2026 = file.Contains("2026");
            return $"Active: {file} {(is2026 ? "(2026 scraped)" : "(original)")}";
        }
    }

    /// <summary>
    /// Pure predicates with no state of their own; callers pass in the document flags and objects
    /// to compare.
    /// </summary>
    public static class InverterScanOnLoadPolicy
    {
        /// <summary>
        /// Scanning on load needs both an available document and that document being the active
        /// one; either being false skips the scan.
        /// </summary>
        public static bool ShouldScanOnLoad(bool documentAvailable, bool isActiveDocument)
        {
            return documentAvailable && isActiveDocument;
        }

        /// <summary>
        /// Identity comparison means the same document object is not populated twice in a row,
        /// while a different object triggers population. A null active document never does.
        /// </summary>
        public static bool ShouldPopulate(object activeDocument, object lastScannedDocument)
        {
            return activeDocument != null
                && !ReferenceEquals(activeDocument, lastScannedDocument);
        }

        /// <summary>
        /// Delegates to ShouldPopulate so cable dictionaries are built under exactly the same
        /// condition as population.
        /// </summary>
        public static bool ShouldBuildCableDictionaries(object activeDocument, object lastScannedDocument)
        {
            return ShouldPopulate(activeDocument, lastScannedDocument);
        }
    }
}
