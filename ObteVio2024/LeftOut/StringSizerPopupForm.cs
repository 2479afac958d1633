/*
 * A modal confirmation dialog for the active AutoCAD drawing. It shows either each electrical
 * zone's string length, read from the drawing's properties, or the last saved string length from
 * the application settings, and lets the user accept, cancel or recalculate. The constructor
 * captures the active document and reads the drawing properties before the UI is built, because
 * the message text is fixed at that moment. Recalculate runs the StringSizer command and then
 * closes with OK, so a caller cannot tell it apart from OK by the dialog result alone. Every other
 * way of closing without a result counts as Cancel.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Inherits its base behaviour from Test1.BaseForm and adds only the layout, the key handling
    /// and the result mapping.
    /// </summary>
    public class StringSizerPopupForm : Test1.BaseForm
    {
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BranchBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);

        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Read once in the constructor, so the zone lines shown never reflect changes made while
        /// the dialog is open.
        /// </summary>
        private DrawingProperties mDrawingProperties;
        private Label textLabel;
        private System.ComponentModel.IContainer components = null;

        public StringSizerPopupForm()
        {
            var documentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = documentManager.MdiActiveDocument;
            // Without an open drawing the constructor throws, so the form is never created and
            // callers must be ready for InvalidOperationException.
            if (mDoc == null)
            {
                throw new System.InvalidOperationException(
                    "StringSizerPopupForm requires an active drawing - open a DWG before opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            mDrawingProperties = new DrawingProperties();
            // Must run before InitializeModernUI, which builds its labels from these properties.
            mDrawingProperties.Read();
            InitializeModernUI();
        }

        // Closing without an explicit result (e.g. title-bar X) counts as Cancel.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The Cancel, OK and Recalculate paths set DialogResult before closing, so this branch
            // is reached only by closes that set no result, such as the title-bar X.
            if (DialogResult == DialogResult.None)
            {
                DialogResult = DialogResult.Cancel;
            }
            base.OnFormClosing(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Any exception from BringToFront is swallowed, so activation still completes.
            try { BringToFront(); } catch { /* shell edge cases */ }
        }

        // Escape closes the dialog as Cancel.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees Escape before the focused control does, and returning true stops
            // the key from reaching the CancelButton handling as well.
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
            // Paired with ResumeLayout(false) at the end; false skips an immediate layout pass,
            // since every control has a fixed position.
            SuspendLayout();

            this.Text = "Branch - Verify String Length";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(400, 148);
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);

            // Scale with the monitor DPI relative to a 96 DPI design size.
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96f, 96f);

            // A 4-pixel accent strip across the top edge of the 400-pixel-wide client area.
            this.Controls.Add(new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(400, 4),
                BackColor = BranchBlue
            });

            // Used only in the fallback message when the drawing has no zones.
            int curentStringLength = ObteVio.Properties.Settings.Default.NumPanelsInSequence;
            string messageLine;
            string guidanceLine;

            // A null Default, null zones or an empty zone list all fall through to the single
            // saved-length message.
            var zones = mDrawingProperties?.Default?.ElectricalZones;
            if (zones != null && zones.Count > 0)
            {
                var perZone = new System.Collections.Generic.List<string>();
                bool anyUnsized = false;
                foreach (var zone in zones)
                {
                    // Zero or negative counts are shown as not sized; for example, zones A=12 and
                    // B=0 give "Zone string lengths: A: 12, B: not sized" together with the
                    // guidance line for unsized zones.
                    if (zone.PanelsInSequence > 0)
                    {
                        perZone.Add($"{zone.Name}: {zone.PanelsInSequence}");
                    }
                    else
                    {
                        perZone.Add($"{zone.Name}: not sized");
                        anyUnsized = true;
                    }
                }
                messageLine = "Zone string lengths: " + string.Join(", ", perZone);
                guidanceLine = anyUnsized
                    ? "Some zones have not been sized yet. Click Recalculate to run StringSizer per zone."
                    : "Click Recalculate to re-run StringSizer, or OK to proceed with these values.";
            }
            else
            {
                messageLine = $"Use the last saved string length of {curentStringLength}?";
                guidanceLine = "Click Recalculate to open the String Sizer and compute a new value.";
            }

            textLabel = new Label
            {
                Text = messageLine,
                Font = new Font("Segoe UI", 11f),
                ForeColor = TextPrimary,
                Location = new Point(28, 28),
                AutoSize = true
            };
            this.Controls.Add(textLabel);

            var subtext = new Label
            {
                Text = guidanceLine,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary,
                Location = new Point(28, 56),
                AutoSize = true
            };
            this.Controls.Add(subtext);

            // Spans y 98 to 148, filling the bottom of the 148-pixel-high client area.
            var buttonPanel = new Panel
            {
                Location = new Point(0, 98),
                Size = new Size(400, 50),
                BackColor = SubtleGray
            };
            this.Controls.Add(buttonPanel);

            var cancelButton = new Button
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
            // CloseAsCancel sets Cancel explicitly, so the result is Cancel even though the button
            // also carries a DialogResult.
            cancelButton.Click += (s, e) => CloseAsCancel();
            buttonPanel.Controls.Add(cancelButton);

            var recalculateButton = new Button
            {
                Text = "Recalculate",
                Location = new Point(175, 10),
                Size = new Size(100, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            recalculateButton.FlatAppearance.BorderColor = Color.LightGray;
            recalculateButton.Click += (s, e) =>
            {
                // StringSizer runs synchronously on a new command object; if it throws, the lines
                // that close the dialog are not reached and the dialog stays open.
                var commands = new ObteVioCommands();
                commands.StringSizer();
                // The caller sees OK, the same result as the OK button.
                DialogResult = DialogResult.OK;
                Close();
            };
            buttonPanel.Controls.Add(recalculateButton);

            var okButton = new Button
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
            okButton.FlatAppearance.BorderSize = 0;
            okButton.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            okButton.Click += (s, e) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            buttonPanel.Controls.Add(okButton);

            // Enter activates OK; Escape is already taken by ProcessCmdKey.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            ResumeLayout(false);
        }

        /// <summary>
        /// The component container is released only when disposing is true; the base form then
        /// disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
