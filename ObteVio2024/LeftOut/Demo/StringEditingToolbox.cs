/*
 * Builds an always-on-top tool window whose four buttons each send one string-editing command name
 * to the active AutoCAD document, and whose Done button closes the window and queues the DEMO
 * command. The layout is built once in the constructor by stacking controls down a running
 * vertical offset. Commands go through SendStringToExecute, which only queues input, so the form
 * stays responsive. It can fire any number of commands until Done is pressed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Demo
{
    /// <summary>
    /// Non-modal toolbox for string editing operations during demo.
    /// User can run multiple operations before clicking "Done".
    /// </summary>
    public class StringEditingToolbox : Form
    {
        public StringEditingToolbox()
        {
            InitializeComponents();
        }

        /// <summary>
        /// Pixel sizes assume 96 DPI; with Dpi auto-scaling, everything is scaled on screens with a
        /// higher DPI.
        /// </summary>
        private void InitializeComponents()
        {
            this.Text = "String Editing Toolbox";
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.Manual;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            // TopMost keeps the toolbox above the AutoCAD window while the user picks objects in
            // the drawing.
            this.TopMost = true;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;

            int formWidth = 340;
            int padding = 20;
            // Controls are 340 - 40 = 300 pixels wide, centred with 20 pixels on each side.
            int buttonWidth = formWidth - (padding * 2);
            int buttonHeight = 50;
            int buttonSpacing = 12;
            int yPos = padding;

            Label instructionLabel = new Label
            {
                Text = "Click a command to run it.\nThis toolbox stays open - run as many\ncommands as you need.\n\nClick 'Done' when finished editing.",
                Location = new Point(padding, yPos),
                Size = new Size(buttonWidth, 85),
                Font = new Font("Segoe UI", 9.5F)
            };
            this.Controls.Add(instructionLabel);
            
            // The first button's top is 20 + 85 + 15 = 120. Adding 50 + 12 per button gives 182,
            // 244 and 306 for the rest.
            yPos += instructionLabel.Height + 15;

            // DELETESTRING - removes strings that need to be redrawn
            Button deleteStringBtn = CreateCommandButton("DELETESTRING", "Remove strings that need to be redrawn",
                padding, yPos, buttonWidth, buttonHeight);
            // The label's first word is also the exact command name sent to AutoCAD.
            deleteStringBtn.Click += (s, e) => ExecuteCommand("DELETESTRING");
            this.Controls.Add(deleteStringBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // SINGLESTRING - manually create one string
            Button singleStringBtn = CreateCommandButton("SINGLESTRING", "Select panels to create ONE string",
                padding, yPos, buttonWidth, buttonHeight);
            singleStringBtn.Click += (s, e) => ExecuteCommand("SINGLESTRING");
            this.Controls.Add(singleStringBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // MULTISTRING - auto-create strings
            Button multiStringBtn = CreateCommandButton("MULTISTRING", "Create strings using current string length",
                padding, yPos, buttonWidth, buttonHeight);
            multiStringBtn.Click += (s, e) => ExecuteCommand("MULTISTRING");
            this.Controls.Add(multiStringBtn);
            
            yPos += buttonHeight + buttonSpacing;

            // FLIPSTRING - reverse string direction
            Button flipStringBtn = CreateCommandButton("FLIPSTRING", "Reverse a string's direction",
                padding, yPos, buttonWidth, buttonHeight);
            flipStringBtn.Click += (s, e) => ExecuteCommand("FLIPSTRING");
            this.Controls.Add(flipStringBtn);
            
            // The wider 25-pixel gap places Done at 306 + 50 + 25 = 381.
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
            // The toolbox closes first, then DEMO is queued. It runs only after this handler
            // finishes and AutoCAD is idle.
            doneBtn.Click += (s, e) =>
            {
                this.Close();
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active drawing, nothing is queued, though the window is already closed.
                if (doc != null)
                {
                    doc.SendStringToExecute("DEMO\n", true, false, false);
                }
            };
            this.Controls.Add(doneBtn);
            
            yPos += doneBtn.Height + padding;

            // The final height is 381 + 45 + 20 = 446, which mirrors the 20-pixel top margin at
            // the bottom.
            this.ClientSize = new Size(formWidth, yPos);
            
            Rectangle screenBounds = Screen.PrimaryScreen.WorkingArea;
            // this.Width includes the window border, so the frame's right edge ends 20 pixels
            // short of the working area's right edge.
            this.Location = new Point(
                screenBounds.Right - this.Width - 20,
                screenBounds.Top + 20
            );
            
            // Enter triggers Done whenever the toolbox holds focus.
            this.AcceptButton = doneBtn;
        }

        /// <summary>
        /// Errors are caught and shown, so the window survives a failed send and the user can
        /// retry.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Keyboard focus returns to AutoCAD so the command's prompts are answered
                    // there. The string sent next starts with two escape characters, which cancel
                    // any command still in progress. For example, "FLIPSTRING" becomes ESC ESC
                    // FLIPSTRING, Enter.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
                    doc.SendStringToExecute("\x1b\x1b" + command + "\n", true, false, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not execute " + command + ". Please try again.\n\nDetails: " + ex.Message,
                    "Toolbox Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Creates a detached button; the caller attaches Click and adds it to Controls.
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

            // The newline splits the face into the command name and a one-line description below
            // it.
            button.Text = commandName + "\n" + description;
            button.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            button.BackColor = Color.White;
            
            // The closures capture this button, so hover shading affects it alone and leaving
            // restores white.
            button.MouseEnter += (s, e) => button.BackColor = Color.FromArgb(230, 243, 255);
            button.MouseLeave += (s, e) => button.BackColor = Color.White;

            return button;
        }
    }
}
