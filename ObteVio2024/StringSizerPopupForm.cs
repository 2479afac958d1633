/*
 * Shows a small AutoCAD dialog that asks whether to keep the current string length or recompute
 * it. The constructor needs an active drawing, reads its DrawingProperties and then builds every
 * control in code. When the properties list electrical zones, the message shows each zone's
 * PanelsInSequence; otherwise it shows NumPanelsInSequence from the saved user settings. OK closes
 * with OK; Recalculate runs StringSizer and then also closes with OK; Cancel, Escape and closing
 * the window report Cancel.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;


namespace ObteVio
{
    public class StringSizerPopupForm : Test1.BaseForm
    {
        // Branch Design color palette
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BranchBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);

        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Read once in the constructor; its Default.ElectricalZones list decides which message the
        /// dialog shows.
        /// </summary>
        private DrawingProperties mDrawingProperties;
        private Label textLabel;
        private System.ComponentModel.IContainer components;

        public StringSizerPopupForm()
        {
            // MdiActiveDocument is null when no drawing is open, so the constructor throws before
            // any controls are built.
            mDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (mDoc == null)
            {
                throw new System.InvalidOperationException("StringSizerPopupForm requires an active drawing - open a DWG before opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            mDrawingProperties = new DrawingProperties();
            // Read must run before InitializeModernUI, because the labels are built from the zone
            // list it loads.
            mDrawingProperties.Read();

            InitializeModernUI();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close that set no result, such as the title-bar X, leaves None here; it becomes
            // Cancel. An OK that was set earlier is kept.
            if (DialogResult == DialogResult.None)
            {
                DialogResult = DialogResult.Cancel;
            }

            base.OnFormClosing(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            try
            {
                // Any exception from BringToFront is swallowed, so activation still goes ahead.
                BringToFront();
            }
            catch
            {
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is caught here, before the focused control sees it, and returning true marks
            // the key as handled.
            if (keyData == Keys.Escape)
            {
                CloseAsCancel();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CloseAsCancel()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeModernUI()
        {
            SuspendLayout();

            // Form setup
            this.Text = "Branch - Verify String Length";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(400, 148);
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96f, 96f);

            // Blue accent bar at top
            Panel accentBar = new Panel();
            accentBar.Location = new Point(0, 0);
            accentBar.Size = new Size(400, 4);
            accentBar.BackColor = BranchBlue;
            this.Controls.Add(accentBar);

            // Read from the saved user settings; it is shown only when the drawing has no zones.
            int _stringLength = ObteVio.Properties.Settings.Default.NumPanelsInSequence;

            // Pick message based on whether zones have been sized.
            string labelText;
            string subLabelText;
            // The null-conditionals make a missing Default or zone list come out as null, which
            // goes to the single-value message below.
            List<ElectricalZone> _zones = mDrawingProperties?.Default?.ElectricalZones;
            if (_zones != null && _zones.Count > 0)
            {
                List<string> _parts = new List<string>();
                bool _anyZeroZone = false;
                foreach (var _z in _zones)
                {
                    // A zone counts as sized only when its value is positive. For example, zones
                    // A=12 and B=0 produce "Zone string lengths: A: 12, B: not sized" and set the
                    // flag.
                    if (_z.PanelsInSequence > 0)
                        _parts.Add(_z.Name + ": " + _z.PanelsInSequence);
                    else
                    {
                        _parts.Add(_z.Name + ": not sized");
                        _anyZeroZone = true;
                    }
                }
                labelText = "Zone string lengths: " + string.Join(", ", _parts);
                // The flag changes only the hint line: any unsized zone asks for a recalculation.
                subLabelText = _anyZeroZone
                    ? "Some zones have not been sized yet. Click Recalculate to run StringSizer per zone."
                    : "Click Recalculate to re-run StringSizer, or OK to proceed with these values.";
            }
            else
            {
                // Used when the zone list is null or empty.
                labelText = "Use the last saved string length of " + _stringLength + "?";
                subLabelText = "Click Recalculate to open the String Sizer and compute a new value.";
            }

            textLabel = new Label()
            {
                Text = labelText,
                Font = new Font("Segoe UI", 11f),
                ForeColor = TextPrimary,
                Location = new Point(28, 28),
                AutoSize = true
            };
            base.Controls.Add(textLabel);

            Label subLabel = new Label()
            {
                Text = subLabelText,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary,
                Location = new Point(28, 56),
                AutoSize = true
            };
            base.Controls.Add(subLabel);

            // Bottom button panel with subtle gray background
            Panel buttonPanel = new Panel();
            // The client area is 148 high, so a panel at 98 that is 50 high fills the bottom edge
            // exactly.
            buttonPanel.Location = new Point(0, 98);
            buttonPanel.Size = new Size(400, 50);
            buttonPanel.BackColor = SubtleGray;
            this.Controls.Add(buttonPanel);

            // Cancel button - left side
            Button cancelButton = new System.Windows.Forms.Button()
            {
                Name = "cancelButton",
                Text = "Cancel",
                Location = new Point(20, 10),
                Size = new Size(80, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            cancelButton.FlatAppearance.BorderColor = Color.LightGray;
            // The button's own DialogResult and this handler both end in Cancel.
            cancelButton.Click += (s, e) =>
            {
                CloseAsCancel();
            };
            buttonPanel.Controls.Add(cancelButton);

            // Recalculate button - center
            Button recalcButton = new Button()
            {
                Text = "Recalculate",
                Location = new Point(175, 10),
                Size = new Size(100, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            recalcButton.FlatAppearance.BorderColor = Color.LightGray;
            // StringSizer runs inside the click handler, so the dialog stays open until it
            // returns.
            recalcButton.Click += (s, e) =>
            {
                ObteVioCommands commands = new ObteVioCommands();
                commands.StringSizer();

                // Recalculate and OK both report OK, so the DialogResult alone can't tell them
                // apart.
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            buttonPanel.Controls.Add(recalcButton);

            // OK button - right side with blue accent
            Button okButton = new System.Windows.Forms.Button()
            {
                Text = "OK",
                Location = new Point(285, 10),
                Size = new Size(95, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            // The border is removed so the blue fill is the only outline, and the hover color
            // darkens it.
            okButton.FlatAppearance.BorderSize = 0;
            okButton.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            okButton.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            buttonPanel.Controls.Add(okButton);

            // Enter triggers OK. Escape would go to cancelButton, but ProcessCmdKey catches it
            // first and closes with Cancel.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            // Passing false resumes layout without forcing an immediate layout pass; the fixed
            // positions above set the arrangement.
            ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the managed path (disposing true) disposes the components container; the base
            // class then releases the form itself.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
