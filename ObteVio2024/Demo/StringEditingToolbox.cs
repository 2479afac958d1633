/*
 * Provides a small always-on-top tool window with buttons that run string editing commands in
 * AutoCAD. The constructor builds the controls in a single pass, stacking them with a running Y
 * offset, then fits the window to its contents and places it near the top-right of the primary
 * screen. Each command button cancels whatever is running and queues its command name on the
 * active document's command line. The window stays open between commands. The Done button closes
 * the window and queues the DEMO command so the demo resumes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Demo
{
    using Rectangle = System.Drawing.Rectangle;
    /// <summary>
    /// Floating toolbox window with buttons for string editing operations.
    /// Positioned in top right corner and stays open until closed.
    /// </summary>
    public class StringEditingToolbox : Form
    {
        public StringEditingToolbox()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Form properties
            this.Text = "String Editing Toolbox";
            // A fixed tool-window border with TopMost on and no taskbar entry keeps the toolbox
            // floating over AutoCAD while the user picks objects.
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.Manual;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            // The layout is designed at 96 DPI and scaled by Dpi mode on other displays.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            // Layout constants
            int formWidth = 340;
            int margin = 20;
            // 340 minus a 20-pixel margin on each side gives buttons 300 pixels wide.
            int buttonWidth = formWidth - (margin * 2);
            int buttonHeight = 50;
            int buttonSpacing = 12;
            
            int currentY = margin;

            // Instructions label
            var lblInstructions = new Label
            {
                Text = "Click a command to run it.\nThis toolbox stays open - run as many\ncommands as you need.\n\nClick 'Done' when finished editing.",
                Location = new System.Drawing.Point(margin, currentY),
                Size = new Size(buttonWidth, 85),
                Font = new System.Drawing.Font("Segoe UI", 9.5F)
            };
            this.Controls.Add(lblInstructions);
            // The offset goes from 20 to 120 past the 85-high label. Each 50-high button then adds
            // 62, so the buttons sit at 120, 182, 244 and 306.
            currentY += lblInstructions.Height + 15;

            // ========== COMMAND BUTTONS ==========
            
            // DELETESTRING BUTTON
            var btnDelete = CreateCommandButton(
                "DELETESTRING",
                "Remove strings that need to be redrawn",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            // The button's name and the command it sends are the same string.
            btnDelete.Click += (s, e) => ExecuteCommand("DELETESTRING");
            this.Controls.Add(btnDelete);
            currentY += buttonHeight + buttonSpacing;

            // SINGLESTRING BUTTON
            var btnSingle = CreateCommandButton(
                "SINGLESTRING",
                "Select panels to create ONE string",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnSingle.Click += (s, e) => ExecuteCommand("SINGLESTRING");
            this.Controls.Add(btnSingle);
            currentY += buttonHeight + buttonSpacing;

            // MULTISTRING BUTTON
            var btnMulti = CreateCommandButton(
                "MULTISTRING",
                "Create strings using current string length",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnMulti.Click += (s, e) => ExecuteCommand("MULTISTRING");
            this.Controls.Add(btnMulti);
            currentY += buttonHeight + buttonSpacing;

            // FLIPSTRING BUTTON
            var btnFlipString = CreateCommandButton(
                "FLIPSTRING",
                "Reverse a string's direction",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnFlipString.Click += (s, e) => ExecuteCommand("FLIPSTRING");
            this.Controls.Add(btnFlipString);
            // The last command button adds 25 instead of 12, so Done starts at 306 + 75 = 381.
            currentY += buttonHeight + 25;

            // ========== DONE BUTTON ==========
            var btnDone = new Button
            {
                Text = "Done - Continue Demo",
                Location = new System.Drawing.Point(margin, currentY),
                Size = new Size(buttonWidth, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnDone.FlatAppearance.BorderSize = 0;
            
            // Closes the toolbox before queuing DEMO, and sends DEMO only when a document is
            // active.
            btnDone.Click += (s, e) =>
            {
                // Close toolbox first, then continue demo
                this.Close();
                
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.SendStringToExecute("DEMO\n", true, false, false);
                }
            };
            this.Controls.Add(btnDone);
            // 381 + 45 + 20 = 446 becomes the client height.
            currentY += btnDone.Height + margin;

            // This must come before the location is computed, since that uses the outer Width that
            // results from this client size.
            this.ClientSize = new Size(formWidth, currentY);
            
            // Position in TOP RIGHT corner
            Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
            // For a working area ending at x = 1920 and an outer width of 350, the window's left
            // edge is 1920 - 350 - 20 = 1550, and its top sits 20 pixels below the working area's
            // top.
            this.Location = new System.Drawing.Point(
                screenArea.Right - this.Width - 20,
                screenArea.Top + 20
            );

            // Enter triggers Done while the toolbox has focus.
            this.AcceptButton = btnDone;
        }

        /// <summary>
        /// Runs a command by queuing it as typed input instead of invoking it directly. Nothing is
        /// sent when no document is active.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                // For FLIPSTRING, the queued text is ESC, ESC, FLIPSTRING, Enter. The last false
                // keeps the text from being echoed at the command line.
                if (doc != null)
                {
                    // Focus AutoCAD main window
                    AcadApp.MainWindow.Focus();
                    
                    // Send ESC twice to cancel any active command, then run the command
                    doc.SendStringToExecute($"\u001B\u001B{command}\n", true, false, false);
                }
            }
            catch (System.Exception ex)
            {
                // Failures while focusing or sending appear as a warning box instead of
                // propagating out of the click handler.
                System.Windows.Forms.MessageBox.Show(
                    $"Could not execute {command}. Please try again.\n\nDetails: {ex.Message}",
                    "Toolbox Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        /// <summary>
        /// Creates a flat button whose two-line text holds the command name over its description.
        /// The 15-pixel left padding offsets the left-aligned text from the border.
        /// </summary>
        private Button CreateCommandButton(string commandName, string description, int left, int top, int width, int height)
        {
            var btn = new Button
            {
                Location = new System.Drawing.Point(left, top),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(15, 0, 0, 0),
                Font = new System.Drawing.Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            
            btn.Text = $"{commandName}\n{description}";
            btn.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(180, 180, 180);
            btn.BackColor = System.Drawing.Color.White;
            
            // Hover effect
            btn.MouseEnter += (s, e) => btn.BackColor = System.Drawing.Color.FromArgb(230, 243, 255);
            // Each pair of handlers captures its own button, so hovering changes only that
            // button's background.
            btn.MouseLeave += (s, e) => btn.BackColor = System.Drawing.Color.White;
            
            return btn;
        }
    }
}
