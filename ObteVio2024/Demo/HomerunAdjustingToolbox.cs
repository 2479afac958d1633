/*
 * Provides a small floating tool window with buttons for homerun adjustment operations in AutoCAD.
 * The constructor builds every control in one pass, stacking them vertically with a running Y
 * offset, then sizes the window to fit and places it near the top-right of the primary screen.
 * Each operation button queues the HOMERUNADJUST command followed by an operation word on the
 * active document's command line. The window stays open between operations. The Done button closes
 * the window and queues the DEMO command so the demo resumes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Demo
{
    using Rectangle = System.Drawing.Rectangle;
    /// <summary>
    /// Floating toolbox window with buttons for homerun adjustment operations.
    /// Positioned in top right corner and stays open until closed.
    /// </summary>
    public class HomerunAdjustingToolbox : Form
    {
        public HomerunAdjustingToolbox()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Form properties
            this.Text = "Homerun Adjust Toolbox";
            // FixedToolWindow gives a small caption with a close box and no resizing. With
            // ShowInTaskbar off and TopMost on, the window floats above AutoCAD without its own
            // taskbar entry.
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.Manual;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            // The pixel values below are laid out for 96 DPI. Dpi scaling enlarges the form and
            // its controls proportionally on higher-DPI displays.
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
                Text = "Select an operation to adjust homeruns.\nThis toolbox stays open - run as many\noperations as you need.\n\nClick 'Done' when finished adjusting.",
                Location = new System.Drawing.Point(margin, currentY),
                Size = new Size(buttonWidth, 85),
                Font = new System.Drawing.Font("Segoe UI", 9.5F)
            };
            this.Controls.Add(lblInstructions);
            // The running offset starts at 20, and the 85-high label plus 15 of spacing moves it
            // to 120. Each 50-high button then adds 62, placing the buttons at 120, 182, 244 and
            // 306.
            currentY += lblInstructions.Height + 15;

            // ========== OPERATION BUTTONS ==========
            
            // MOVE SEGMENT BUTTON
            var btnMove = CreateCommandButton(
                "MOVE SEGMENT",
                "Slide a trunk segment sideways",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            // Each button passes a fixed word, which ExecuteOperation types after the command
            // name.
            btnMove.Click += (s, e) => ExecuteOperation("Move");
            this.Controls.Add(btnMove);
            currentY += buttonHeight + buttonSpacing;

            // ANGLE BUTTON
            var btnAngle = CreateCommandButton(
                "ANGLE VERTEX",
                "Drag a vertex freely to create angled routing",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnAngle.Click += (s, e) => ExecuteOperation("Angle");
            this.Controls.Add(btnAngle);
            currentY += buttonHeight + buttonSpacing;

            // INSERT BUTTON
            var btnInsert = CreateCommandButton(
                "INSERT VERTEX",
                "Add a waypoint along a segment",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnInsert.Click += (s, e) => ExecuteOperation("Insert");
            this.Controls.Add(btnInsert);
            currentY += buttonHeight + buttonSpacing;

            // DELETE BUTTON
            var btnDelete = CreateCommandButton(
                "DELETE VERTEX",
                "Remove a waypoint to simplify routing",
                margin,
                currentY,
                buttonWidth,
                buttonHeight
            );
            btnDelete.Click += (s, e) => ExecuteOperation("Delete");
            this.Controls.Add(btnDelete);
            // The last operation button adds 25 instead of 12, leaving a wider gap before Done,
            // which lands at 306 + 75 = 381.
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
            
            // Close runs before DEMO is queued, so the tool window is gone when the demo
            // continues. DEMO is sent only if a document is active.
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
            // 381 + 45 + 20 = 446 becomes the final client height.
            currentY += btnDone.Height + margin;

            // ClientSize has to be set before positioning, because the location below uses the
            // resulting outer Width, which includes the window border.
            this.ClientSize = new Size(formWidth, currentY);
            
            // Position in TOP RIGHT corner
            Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
            // With a working-area right edge of 1920 and an outer width of 350, the left edge is
            // 1920 - 350 - 20 = 1550. WorkingArea excludes the taskbar.
            this.Location = new System.Drawing.Point(
                screenArea.Right - this.Width - 20,
                screenArea.Top + 20
            );

            // Pressing Enter while the toolbox has focus triggers Done.
            this.AcceptButton = btnDone;
        }

        /// <summary>
        /// Runs an adjustment by queuing keystrokes to AutoCAD instead of calling code directly.
        /// Nothing happens when no document is active.
        /// </summary>
        private void ExecuteOperation(string operation)
        {
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                // For Move, the queued text is ESC, ESC, HOMERUNADJUST, Enter, Move, Enter, so the
                // operation word is the first input the command receives. The last false keeps the
                // text from being echoed.
                if (doc != null)
                {
                    // Focus AutoCAD main window
                    AcadApp.MainWindow.Focus();
                    
                    // Send ESC twice to cancel any active command, then run the operation
                    doc.SendStringToExecute($"\u001B\u001BHOMERUNADJUST\n{operation}\n", true, false, false);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception while focusing or sending is shown as a warning instead of
                // escaping the button's click handler.
                System.Windows.Forms.MessageBox.Show(
                    $"Could not execute {operation}. Please try again.\n\nDetails: {ex.Message}",
                    "Toolbox Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        /// <summary>
        /// Builds a flat, left-aligned button whose Text holds the name and the description on two
        /// lines split by a newline. The 15-pixel left padding keeps the text off the border.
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
            // The handlers capture btn, so each button toggles only its own background, light blue
            // while hovered and white otherwise.
            btn.MouseLeave += (s, e) => btn.BackColor = System.Drawing.Color.White;
            
            return btn;
        }
    }
}
