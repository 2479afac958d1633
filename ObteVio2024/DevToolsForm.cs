/*
 * Builds a fixed-size dialog whose controls are stacked top to bottom by a running y offset. It
 * lets the user switch the inverter and module database connection strings between two files, flip
 * the demo-engine, solver-debug and autofill-debug flags, run a combiner placement dump, and write
 * a modules-per-string override into user settings and the current drawing. Each button handler
 * first changes shared state: the App connection strings, Properties.Settings.Default or
 * SolverDebugHelper.Enabled. It then calls RefreshLabels, which clears every control and reruns
 * BuildUI, so highlighted buttons and status lines are recomputed from that state. A stateless
 * policy class at the end decides when a document should be scanned, populated or have cable
 * dictionaries built.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Small dev-only config form for toggling between original and 2026 scraped
    /// hardware databases. Opened via ZZDEV command, NOT a production feature.
    /// </summary>
    public class DevToolsForm : Form
    {
        /// <summary>
        /// BrandBlue colours section headings, the action buttons and whichever button of a toggle
        /// pair matches the current state, while TextSecondary greys captions and status lines.
        /// </summary>
        private static readonly Color BrandBlue    = Color.FromArgb(0, 120, 215);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);

        /// <summary>
        /// These labels are fields so RefreshLabels can write to them; BuildUI assigns a new
        /// instance to each on every run, so the fields point at the controls currently on the
        /// form.
        /// </summary>
        private Label inverterDbLabel;
        private Label moduleDbLabel;
        private Label optimizerDbLabel;
        /// <summary>
        /// Read by ApplyStringLengthOverride; because every rebuild recreates the box from the
        /// saved setting, text typed but not applied is replaced whenever another button triggers a
        /// rebuild.
        /// </summary>
        private TextBox stringLengthOverrideTextBox;

        public DevToolsForm()
        {
            // BuildUI also runs from RefreshLabels after the control collection is cleared, so it
            // only adds controls and sets form properties.
            BuildUI();
        }

        private void BuildUI()
        {
            // Coordinates below are written for 96 DPI and scaled by the form on higher-DPI
            // displays.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Branch Dev Tools (ZZDEV)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // This height is provisional; the last statement of BuildUI resizes the client area to
            // fit everything that was laid out.
            ClientSize = new Size(480, 300);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            // y is the top of the next row and pad the left margin; sections advance y in fixed
            // steps: 26 or 30 after a heading, 28 after a caption, and 64 for a button row plus
            // its status line.
            int y = 15;
            int pad = 20;

            // Title
            Controls.Add(new Label
            {
                Text = "DEV TOOLS",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = BrandBlue
            });
            // The first heading uses a 30-pixel step, slightly more than the 26 used by later
            // section headings.
            y += 30;

            Controls.Add(new Label
            {
                Text = "Hardware database source for StringSizer and inverter/module selection.",
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                ForeColor = TextSecondary
            });
            // The three database rows added next each advance y by 36 inside AddDbToggle.
            y += 28;

            // Inverter database toggle
            y = AddDbToggle("Inverter DB:",
                "inverter_database.db", "inverter_database_2026.db",
                App.inverterDbConnectionString,
                SwapInverterDb, ref y, pad);

            // Module database toggle
            y = AddDbToggle("Module DB:",
                "pv_modules.db", "pv_modules_2026.db",
                App.panelDbConnectionString,
                SwapModuleDb, ref y, pad);

            // Optimizer database (read-only info)
            y = AddDbToggle("Optimizer DB:",
                "optimizer_database.db", "(created inline)",
                App.optimizerDbConnectionString,
                null, ref y, pad);

            // An extra 10 pixels separates the database rows from the demo engine section.
            y += 10;

            // ── Demo Engine Toggle (V2 vs V3) ──
            Controls.Add(new Label
            {
                Text = "DEMO ENGINE",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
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

            // Read once per build; since every click rebuilds the form, the highlighted button
            // always reflects the value just saved.
            bool useV3 = Properties.Settings.Default.UseDemoV3;
            // Toggle pairs share one pattern: the button matching the current state gets BrandBlue
            // with white text, the other gets the system control colour with black text; buttons
            // sit at pad + 110 and 110 pixels further right.
            var v2Btn = new Button
            {
                Text = "V2 (Dialog)",
                Location = new Point(pad + 110, y),
                Size = new Size(100, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = !useV3 ? BrandBlue : SystemColors.Control,
                ForeColor = !useV3 ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            v2Btn.FlatAppearance.BorderSize = 1;
            // The handler does not compare with the old value, so clicking the already active
            // button still saves the setting and rebuilds the form.
            v2Btn.Click += (s, e) =>
            {
                Properties.Settings.Default.UseDemoV3 = false;
                // Save persists the user setting so the chosen engine is still selected the next
                // time settings are loaded.
                Properties.Settings.Default.Save();
                RefreshLabels();
            };
            Controls.Add(v2Btn);

            var v3Btn = new Button
            {
                Text = "V3 (Palette)",
                Location = new Point(pad + 110 + 110, y),
                Size = new Size(100, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = useV3 ? BrandBlue : SystemColors.Control,
                ForeColor = useV3 ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            v3Btn.FlatAppearance.BorderSize = 1;
            v3Btn.Click += (s, e) =>
            {
                Properties.Settings.Default.UseDemoV3 = true;
                Properties.Settings.Default.Save();
                RefreshLabels();
            };
            Controls.Add(v3Btn);

            // Status lines are placed 32 pixels below their button row, inside the 64-pixel step
            // that follows.
            Controls.Add(new Label
            {
                Text = useV3 ? "Active: V3 - PaletteSet (docked panel)" : "Active: V2 - Classic dialog (modeless)",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            });

            // Moves past the button row and status line to the next section.
            y += 64;

            // ── Solver Debug Toggle ──
            Controls.Add(new Label
            {
                Text = "SOLVER DEBUG",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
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

            // Unlike the other toggles, this flag is read and written through
            // SolverDebugHelper.Enabled with no Settings.Save call here, so persistence depends on
            // that member.
            bool solverDebug = SolverDebugHelper.Enabled;
            // The solver and autofill pairs use 90-pixel buttons at pad + 110 and pad + 210, 10
            // pixels apart.
            var solverOffBtn = new Button
            {
                Text = "Off",
                Location = new Point(pad + 110, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = !solverDebug ? BrandBlue : SystemColors.Control,
                ForeColor = !solverDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            solverOffBtn.FlatAppearance.BorderSize = 1;
            solverOffBtn.Click += (s, e) =>
            {
                // Only the flag changes here; the rebuild triggered next recolours both buttons
                // and the status line.
                SolverDebugHelper.Enabled = false;
                RefreshLabels();
            };
            Controls.Add(solverOffBtn);

            var solverOnBtn = new Button
            {
                Text = "On",
                Location = new Point(pad + 210, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = solverDebug ? BrandBlue : SystemColors.Control,
                ForeColor = solverDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            solverOnBtn.FlatAppearance.BorderSize = 1;
            solverOnBtn.Click += (s, e) =>
            {
                SolverDebugHelper.Enabled = true;
                RefreshLabels();
            };
            Controls.Add(solverOnBtn);

            // When the flag is on, the status line uses ZalvaBex.GreenOnLight instead of the grey
            // used when it is off.
            Controls.Add(new Label
            {
                Text = solverDebug ? "Active: ON - JSONs will be dumped to disk" : "Active: OFF",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = solverDebug ? ZalvaBex.GreenOnLight : TextSecondary
            });

            y += 64;

            // ── AutoFill Debug Toggle ──
            Controls.Add(new Label
            {
                Text = "AUTOFILL DEBUG",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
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

            // AutoFillDebug is a persisted user setting, saved by both handlers below before the
            // rebuild.
            bool autofillDebug = Properties.Settings.Default.AutoFillDebug;
            var offBtn = new Button
            {
                Text = "Off",
                Location = new Point(pad + 110, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = !autofillDebug ? BrandBlue : SystemColors.Control,
                ForeColor = !autofillDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            offBtn.FlatAppearance.BorderSize = 1;
            offBtn.Click += (s, e) =>
            {
                // The value is saved immediately, so the change takes effect without closing the
                // dialog.
                Properties.Settings.Default.AutoFillDebug = false;
                Properties.Settings.Default.Save();
                RefreshLabels();
            };
            Controls.Add(offBtn);

            var onBtn = new Button
            {
                Text = "On",
                Location = new Point(pad + 210, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = autofillDebug ? BrandBlue : SystemColors.Control,
                ForeColor = autofillDebug ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            onBtn.FlatAppearance.BorderSize = 1;
            onBtn.Click += (s, e) =>
            {
                Properties.Settings.Default.AutoFillDebug = true;
                Properties.Settings.Default.Save();
                RefreshLabels();
            };
            Controls.Add(onBtn);

            // The same green-when-on convention as the solver debug status line is used here.
            Controls.Add(new Label
            {
                Text = autofillDebug
                    ? "Active: ON - JSON dumped to %TEMP%"
                    : "Active: OFF",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = autofillDebug ? ZalvaBex.GreenOnLight : TextSecondary
            });

            // Moves past the autofill status line to the combiner dump section.
            y += 64;

            // ── Combiner Placement Dump ──
            Controls.Add(new Label
            {
                Text = "COMBINER PLACEMENT DUMP",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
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

            // This is a one-shot action rather than a toggle, so it is always drawn highlighted.
            var combinerDumpBtn = new Button
            {
                Text = "Dump JSON",
                Location = new Point(pad + 110, y),
                Size = new Size(110, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            combinerDumpBtn.FlatAppearance.BorderSize = 1;
            // DumpCombinerPlacementData catches its own exceptions, so a failed dump cannot escape
            // this handler.
            combinerDumpBtn.Click += (s, e) => DumpCombinerPlacementData();
            Controls.Add(combinerDumpBtn);

            // Shows the expected output location pattern; the real file name is reported in the
            // message box after a dump.
            Controls.Add(new Label
            {
                Text = "%TEMP%\\LeafCombinerPlacementDebug\\combiner-placement-dump-*.json",
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            });
            y += 64;

            // ── String Length Override ──
            Controls.Add(new Label
            {
                Text = "STRING LENGTH OVERRIDE",
                Location = new Point(pad, y),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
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
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            });

            // Prefilled only when the saved NumPanelsInSequence is positive; a zero setting shows
            // an empty box, which ApplyStringLengthOverride rejects if applied unchanged.
            stringLengthOverrideTextBox = new TextBox
            {
                Text = Properties.Settings.Default.NumPanelsInSequence > 0
                    ? Properties.Settings.Default.NumPanelsInSequence.ToString()
                    : "",
                Location = new Point(pad + 110, y + 2),
                Size = new Size(70, 24),
                Font = new Font("Segoe UI", 9f)
            };
            Controls.Add(stringLengthOverrideTextBox);

            var applyStringLengthBtn = new Button
            {
                Text = "Apply",
                Location = new Point(pad + 190, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            applyStringLengthBtn.FlatAppearance.BorderSize = 1;
            // Validation, saving and reporting all happen in ApplyStringLengthOverride.
            applyStringLengthBtn.Click += (s, e) => ApplyStringLengthOverride();
            Controls.Add(applyStringLengthBtn);

            // Computed once per build; GetStringLengthOverrideStatus reads both the saved setting
            // and the current drawing, and it is rerun after Apply through the rebuild.
            Controls.Add(new Label
            {
                Text = GetStringLengthOverrideStatus(),
                Location = new Point(pad, y + 32),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            });
            y += 64;

            // The three active-database lines sit below all sections and are filled by
            // GetActiveLabel from the current connection strings.
            inverterDbLabel = new Label
            {
                Text = GetActiveLabel(App.inverterDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(inverterDbLabel);
            y += 20;

            moduleDbLabel = new Label
            {
                Text = GetActiveLabel(App.panelDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(moduleDbLabel);
            y += 20;

            optimizerDbLabel = new Label
            {
                Text = GetActiveLabel(App.optimizerDbConnectionString),
                Location = new Point(pad, y),
                Size = new Size(440, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = TextSecondary
            };
            Controls.Add(optimizerDbLabel);
            // A larger 30-pixel gap separates the last database line from the close button.
            y += 30;

            // Close button
            var closeBtn = new Button
            {
                Text = "Close",
                Location = new Point(360, y),
                Size = new Size(90, 32),
                Font = new Font("Segoe UI", 10f),
                DialogResult = DialogResult.Cancel
            };
            // Setting DialogResult lets the button close the dialog when it is shown with
            // ShowDialog.
            Controls.Add(closeBtn);
            // Registering it as CancelButton makes the Escape key click it.
            CancelButton = closeBtn;

            // The final height is the last y plus 45, leaving room for the 32-pixel close button
            // and a 13-pixel bottom margin.
            ClientSize = new Size(480, y + 45);
        }

        /// <summary>
        /// Adds one database row with a bold label, an Original button, an alternate button and, if
        /// needed, a red "(not found)" note. The row counts as using the alternate file when the
        /// connection string contains "2026". A null swapAction makes the row display-only: no
        /// click handlers are attached, the alternate button is disabled, and Original stays
        /// clickable but does nothing. y advances by 36 through the ref parameter and is also
        /// returned, and the caller assigns the result back to the same variable.
        /// </summary>
        private int AddDbToggle(string label,
            string originalName, string newName,
            string currentConnStr,
            Action swapAction, ref int y, int pad)
        {
            Controls.Add(new Label
            {
                Text = label,
                Location = new Point(pad, y + 4),
                Size = new Size(100, 22),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            });

            // A null connection string is treated as the original database.
            bool usingNew = currentConnStr != null &&
                currentConnStr.Contains("2026");

            var origBtn = new Button
            {
                Text = "Original",
                Location = new Point(pad + 110, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = !usingNew ? BrandBlue : SystemColors.Control,
                ForeColor = !usingNew ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat,
                Tag = "original"
            };
            origBtn.FlatAppearance.BorderSize = 1;
            if (swapAction != null)
            {
                // usingNew is captured when the row is built; the swap runs only when switching
                // sides, and because every click rebuilds the form, the next click sees a freshly
                // computed value.
                origBtn.Click += (s, e) => { if (usingNew) swapAction(); RefreshLabels(); };
            }
            Controls.Add(origBtn);

            // Check if the 2026 file exists
            bool file2026Exists = File.Exists(
                Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Data", newName));
            // The lookup order matches FindDbPath: the Data folder beside the executing assembly
            // first, then App.HardwareDataDirectory.
            if (!file2026Exists)
            {
                file2026Exists = File.Exists(Path.Combine(App.HardwareDataDirectory, newName));
            }

            // Enabled only when the alternate file was found and a swap action exists, so a
            // missing file cannot be selected.
            var newBtn = new Button
            {
                Text = "2026",
                Location = new Point(pad + 210, y),
                Size = new Size(90, 28),
                Font = new Font("Segoe UI", 9f),
                BackColor = usingNew ? BrandBlue : SystemColors.Control,
                ForeColor = usingNew ? Color.White : Color.Black,
                FlatStyle = FlatStyle.Flat,
                Enabled = file2026Exists && (swapAction != null),
                Tag = "2026"
            };
            newBtn.FlatAppearance.BorderSize = 1;
            if (swapAction != null)
            {
                // Clicking the side that is already active skips the swap but still rebuilds the
                // form.
                newBtn.Click += (s, e) => { if (!usingNew) swapAction(); RefreshLabels(); };
            }
            Controls.Add(newBtn);

            // Shown only on swappable rows, so the display-only optimizer row never shows the
            // note; it uses an absolute x of 330, right of the two buttons.
            if (!file2026Exists && swapAction != null)
            {
                Controls.Add(new Label
                {
                    Text = "(not found)",
                    Location = new Point(330, y + 5),
                    Size = new Size(120, 18),
                    Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                    ForeColor = Color.Red
                });
            }

            // The fixed 36-pixel row height covers the 28-pixel buttons plus spacing.
            y += 36;
            return y;
        }

        /// <summary>
        /// Validates the text as 1 to 100, writes it into both NumPanelsInSequence and
        /// StringLength, saves settings, then tries to update the current drawing's properties and
        /// reports which targets were updated. For example, entering "12" sets both settings to 12;
        /// if the drawing save returns true the message ends with "(settings + current DWG)".
        /// </summary>
        private void ApplyStringLengthOverride()
        {
            int modulesPerString;
            // Blank or non-numeric text fails parsing, and 0 or 101 fail the range check; in every
            // rejected case nothing is saved.
            if (!int.TryParse(stringLengthOverrideTextBox.Text, out modulesPerString) ||
                modulesPerString <= 0 ||
                modulesPerString > 100)
            {
                MessageBox.Show(
                    "Enter a string length from 1 to 100 modules.",
                    "Invalid String Length",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            Properties.Settings.Default.NumPanelsInSequence = modulesPerString;
            Properties.Settings.Default.StringLength = modulesPerString;
            // Settings are saved before the drawing is touched, so a drawing failure below still
            // leaves the new settings in place.
            Properties.Settings.Default.Save();

            // This value is reported when the drawing has no Default properties, where only
            // settings changed.
            string dwgState = "settings only";
            try
            {
                DrawingProperties drawingProperties = new DrawingProperties();
                if (drawingProperties.Default != null)
                {
                    drawingProperties.Default.PanelsInSequence = modulesPerString;
                    // The drawing records the length as confirmed and the stored cold Voc check
                    // values are reset to null, false or zero, so values computed for a previous
                    // length are not kept with the new one.
                    drawingProperties.Default.GlobalStringSizingConfirmed = true;
                    drawingProperties.Default.VocColdPasses = null;
                    drawingProperties.Default.VocColdOverrideAccepted = false;
                    drawingProperties.Default.VocColdSuggestedStringLength = 0;
                    drawingProperties.Default.VocColdPerModule = 0;
                    drawingProperties.Default.VocColdStringVoltage = 0;
                    drawingProperties.Default.VocColdMaxDcVoltage = 0;
                    // The boolean result of Save chooses between the two outcome texts.
                    dwgState = drawingProperties.Save()
                        ? "settings + current DWG"
                        : "settings only; DWG save failed";
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from reading, assigning or saving drawing properties is reported
                // by its type name only; the settings change already made stands.
                dwgState = $"settings only; DWG unavailable: {ex.GetType().Name}";
            }

            MessageBox.Show(
                $"String length override set to {modulesPerString} modules/string ({dwgState}).",
                "String Length Override",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // The rebuild refreshes the status line and refills the text box from the saved
            // setting.
            RefreshLabels();
        }

        /// <summary>
        /// Runs the dump, copies the returned path to the clipboard and shows it. Any exception
        /// from the dump itself is shown as an error message and not rethrown.
        /// </summary>
        private void DumpCombinerPlacementData()
        {
            try
            {
                string path = new CombinerPlacementDumpCmd().DumpProblemAndSolution();
                try
                {
                    // Clipboard failures are swallowed so the success message with the path is
                    // still shown.
                    Clipboard.SetText(path);
                }
                catch
                {
                }

                MessageBox.Show(
                    $"Combiner placement dump written:\n\n{path}\n\nPath copied to clipboard.",
                    "Combiner Placement Dump",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Combiner placement dump failed:\n\n{ex.Message}",
                    "Combiner Placement Dump",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a status line such as "Current: Settings 12, DWG unset"; values of zero or less
        /// read as "unset", and any exception while reading the drawing reads as "unavailable".
        /// </summary>
        private string GetStringLengthOverrideStatus()
        {
            string drawingStringLength;
            try
            {
                DrawingProperties drawingProperties = new DrawingProperties();
                // A drawing with no Default properties is reported the same way as an unset
                // length.
                int dwgStringLength = drawingProperties.Default != null
                    ? drawingProperties.Default.PanelsInSequence
                    : 0;
                drawingStringLength = dwgStringLength > 0
                    ? dwgStringLength.ToString()
                    : "unset";
            }
            catch
            {
                // Only the drawing part falls back here; the settings value is still read below.
                drawingStringLength = "unavailable";
            }

            int settingsStringLength = Properties.Settings.Default.NumPanelsInSequence;
            string settingsLabel = settingsStringLength > 0
                ? settingsStringLength.ToString()
                : "unset";

            return $"Current: Settings {settingsLabel}, DWG {drawingStringLength}";
        }

        /// <summary>
        /// Chooses the file opposite to the one the current connection string names, then points
        /// the connection string at it and invalidates the cached inverter list. If the file is not
        /// found in either folder, nothing changes and no message is shown.
        /// </summary>
        private void SwapInverterDb()
        {
            string dbName = (App.inverterDbConnectionString != null &&
                App.inverterDbConnectionString.Contains("2026"))
                ? "inverter_database.db"
                : "inverter_database_2026.db";

            string path = FindDbPath(dbName);
            if (path != null)
            {
                App.inverterDbConnectionString = "Data Source=" + path;
                // The connection string is replaced first, so lists reloaded after invalidation
                // come from the new file.
                HardwareListCache.InvalidateInverters();
            }
        }

        /// <summary>
        /// Same swap as SwapInverterDb, applied to the module connection string and the cached
        /// module list.
        /// </summary>
        private void SwapModuleDb()
        {
            string dbName = (App.panelDbConnectionString != null &&
                App.panelDbConnectionString.Contains("2026"))
                ? "pv_modules.db"
                : "pv_modules_2026.db";

            string path = FindDbPath(dbName);
            if (path != null)
            {
                App.panelDbConnectionString = "Data Source=" + path;
                HardwareListCache.InvalidateModules();
            }
        }

        /// <summary>
        /// Returns the full path of the first existing file, checking the assembly's Data folder
        /// before App.HardwareDataDirectory, or null when neither exists.
        /// </summary>
        private static string FindDbPath(string dbName)
        {
            string path1 = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Data", dbName);
            if (File.Exists(path1)) return path1;

            string path2 = Path.Combine(App.HardwareDataDirectory, dbName);
            if (File.Exists(path2)) return path2;

            return null;
        }

        private void RefreshLabels()
        {
            inverterDbLabel.Text = GetActiveLabel(App.inverterDbConnectionString);
            moduleDbLabel.Text = GetActiveLabel(App.panelDbConnectionString);
            optimizerDbLabel.Text = GetActiveLabel(App.optimizerDbConnectionString);

            // Simple approach: rebuild the whole UI
            SuspendLayout();
            // Clearing is required because BuildUI adds controls at fixed positions; without it a
            // second set would be stacked over the first.
            Controls.Clear();
            BuildUI();
            // Resuming with true performs the layout deferred since SuspendLayout.
            ResumeLayout(true);
        }

        /// <summary>
        /// Strips the "Data Source=" prefix, keeps the file name, and tags it by the "2026"
        /// substring. For example, "Data Source=Data/pv_modules_2026.db" gives "Active:
        /// pv_modules_2026.db (2026 scraped)". A null or empty string gives "Not initialized".
        /// </summary>
        private static string GetActiveLabel(string connStr)
        {
            if (string.IsNullOrEmpty(connStr)) return "Not initialized";
            // Extract filename from "Data Source=path/to/file.db"
            string path = connStr.Replace("Data Source=", "");
            string filename = Path.GetFileName(path);
            bool is2026 = filename.Contains("2026");
            return $"Active: {filename} {(is2026 ? "(2026 scraped)" : "(original)")}";
        }
    }

    /// <summary>
    /// Holds pure decision functions with no state; callers keep track of which document was
    /// scanned last.
    /// </summary>
    public static class InverterScanOnLoadPolicy
    {
        /// <summary>
        /// True only when a document is available and it is the active one.
        /// </summary>
        public static bool ShouldScanOnLoad(bool documentAvailable, bool isActiveDocument)
        {
            return documentAvailable && isActiveDocument;
        }

        /// <summary>
        /// Compares by reference, so a different object counts as a new document. A null active
        /// document never populates, and a null last-scanned document lets any non-null active one
        /// populate.
        /// </summary>
        public static bool ShouldPopulate(object activeDocument, object lastScannedDocument)
        {
            return activeDocument != null && !object.ReferenceEquals(activeDocument, lastScannedDocument);
        }

        // Cable-property dictionaries follow the same per-drawing contract as
        // populate: build once per active drawing, reuse while the drawing is
        // unchanged, rebuild only when AutoCAD reports a different drawing.
        public static bool ShouldBuildCableDictionaries(object activeDocument, object lastScannedDocument)
        {
            return ShouldPopulate(activeDocument, lastScannedDocument);
        }
    }
}
