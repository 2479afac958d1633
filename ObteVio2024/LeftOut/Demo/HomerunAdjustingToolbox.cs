/*
 * Builds an always-on-top tool window whose four buttons each send one command name to the active
 * AutoCAD document, and whose Done button closes the window and queues the DEMO command. Each
 * button sends a HOMERUNADJUST command with one option word already filled in. The whole layout is
 * built once in the constructor from a running vertical offset, so each control's position depends
 * on the heights added before it. Clicks reach AutoCAD only through SendStringToExecute, so the
 * form never waits on a command. It can be reused for any number of operations until Done is
 * pressed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Demo
{
    /// <summary>
    /// Non-modal toolbox for homerun adjusting operations during demo.
    /// User can run multiple operations before clicking "Done".
    /// </summary>
    public class HomerunAdjustingToolbox : Form
    {
        public HomerunAdjustingToolbox()
        {
            InitializeComponents();
        }

        /// <summary>
        /// Sizes are given in 96-DPI pixels; with Dpi auto-scaling, the form and its controls are
        /// scaled on screens with a higher DPI.
        /// </summary>
        private void InitializeComponents()
        {
            this.Text = "Homerun Adjust Toolbox";
            // A fixed tool window that is TopMost and has no taskbar entry floats above AutoCAD
            // while the user works in the drawing.
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.Manual;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            // Every control spans buttonWidth = 340 - 2*20 = 300, which leaves a 20-pixel margin
            // on each side.
            int formWidth = 340;
            int padding = 20;
            int buttonWidth = formWidth - (padding * 2);
            int buttonHeight = 50;
            int buttonSpacing = 12;
            int yPos = padding;

            Label instructionLabel = new Label
            {
                Text = "Select an operation to adjust homeruns.\nThis toolbox stays open - run as many\noperations as you need.\n\nClick 'Done' when finished adjusting.",
                Location = new Point(padding, yPos),
                Size = new Size(buttonWidth, 85),
                Font = new Font("Segoe UI", 9.5F)
            };
            this.Controls.Add(instructionLabel);
            
            // yPos holds the top of the next control: 20 + 85 + 15 = 120 for the first button.
            // Each button then adds 50 + 12, so the buttons start at 120, 182, 244 and 306.
            yPos += instructionLabel.Height + 15;

            // MOVE SEGMENT - slides a trunk segment sideways
            Button moveBtn = CreateCommandButton("MOVE SEGMENT", "Slide a trunk segment sideways",
                padding, yPos, buttonWidth, buttonHeight);
            // The string passed here is the option word that ExecuteOperation types after the
            // command name.
            moveBtn.Click += (s, e) => ExecuteOperation("Move");
            this.Controls.Add(moveBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // ANGLE VERTEX - drags a vertex freely
            Button angleBtn = CreateCommandButton("ANGLE VERTEX", "Drag a vertex freely to create angled routing",
                padding, yPos, buttonWidth, buttonHeight);
            angleBtn.Click += (s, e) => ExecuteOperation("Angle");
            this.Controls.Add(angleBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // INSERT VERTEX - adds waypoint along a segment
            Button insertBtn = CreateCommandButton("INSERT VERTEX", "Add a waypoint along a segment",
                padding, yPos, buttonWidth, buttonHeight);
            insertBtn.Click += (s, e) => ExecuteOperation("Insert");
            this.Controls.Add(insertBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // DELETE VERTEX - removes a waypoint
            Button deleteBtn = CreateCommandButton("DELETE VERTEX", "Remove a waypoint to simplify routing",
                padding, yPos, buttonWidth, buttonHeight);
            deleteBtn.Click += (s, e) => ExecuteOperation("Delete");
            this.Controls.Add(deleteBtn);
            
            // The gap before Done is 25 rather than 12, so Done's top lands at 306 + 50 + 25 =
            // 381.
            yPos += buttonHeight + 25;

            // DONE button - closes toolbox and continues demo
            Button doneBtn = new Button
            {
                Text = "Done - Continue Demo",
                Location = new Point(padding, yPos),
                Size = new Size(buttonWidth, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            doneBtn.FlatAppearance.BorderSize = 0;
            // Close runs before DEMO is queued. SendStringToExecute only queues the text, so DEMO
            // starts after this handler returns.
            doneBtn.Click += (s, e) =>
            {
                this.Close();
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // When no drawing is active, nothing is sent, but the toolbox has already
                    // closed.
                    doc.SendStringToExecute("DEMO\n", true, false, false);
                }
            };
            this.Controls.Add(doneBtn);
            
            yPos += doneBtn.Height + padding;

            // The client height ends at 381 + 45 + 20 = 446, so the bottom margin matches the top
            // one.
            this.ClientSize = new Size(formWidth, yPos);
            
            // Width is the outer width including the border. The window's right edge therefore
            // sits 20 pixels inside the right side of the primary screen's working area, 20 pixels
            // below its top.
            Rectangle screenBounds = Screen.PrimaryScreen.WorkingArea;
            this.Location = new Point(
                screenBounds.Right - this.Width - 20,
                screenBounds.Top + 20
            );
            
            // Pressing Enter while the toolbox has focus acts like clicking Done.
            this.AcceptButton = doneBtn;
        }

        /// <summary>
        /// A failure is shown in a message box rather than thrown, so the toolbox stays open and
        /// the button can be clicked again.
        /// </summary>
        private void ExecuteOperation(string operation)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Focus moves to the AutoCAD main window so the command's prompts take
                    // keyboard input there, not in this form. In the string sent next, the two
                    // leading escape characters cancel any command still running, and the option
                    // word plus newline is typed as the reply to the next prompt. For example,
                    // "Move" gives ESC ESC HOMERUNADJUST, Enter, Move, Enter.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
                    // Use HOMERUNADJUST command with option pre-selected
                    doc.SendStringToExecute("\x1b\x1bHOMERUNADJUST\n" + operation + "\n", true, false, false);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Could not execute " + operation + ". Please try again.\n\nDetails: " + ex.Message,
                    "Toolbox Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns a button not yet attached to the form; the caller wires its Click handler and
        /// adds it to Controls.
        /// </summary>
        private Button CreateCommandButton(string commandName, string description, int left, int top, int width, int height)
        {
            Button button = new Button
            {
                Location = new Point(left, top),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(15, 0, 0, 0),
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };

            // The text is two lines, the name above the description, left-aligned with 15 pixels
            // of inner left padding.
            button.Text = commandName + "\n" + description;
            button.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            button.BackColor = Color.White;
            
            // Each lambda captures this button, so only it is tinted on hover, and MouseLeave
            // restores the white set above.
            button.MouseEnter += (s, e) => button.BackColor = Color.FromArgb(230, 243, 255);
            button.MouseLeave += (s, e) => button.BackColor = Color.White;

            return button;
        }
    }
}
