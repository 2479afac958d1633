/*
 * Shows a fixed-size modal WinForms dialog that asks whether strings should be assigned to the
 * placed blocks automatically or by hand, and reports the answer through Choice. Prompt builds the
 * dialog, shows it modally and reads Choice once ShowDialog returns. Each option is a bordered
 * card panel holding a radio button and a hint label. Clicking the card or its label checks that
 * card's button. The OK and Cancel handlers are the only code that sets Choice.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Asks the user how strings should be assigned to the blocks placed in a batch.
    /// Two modes:
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     <b>Auto</b>: run the optimizer to match unassigned strings
    ///     to the closest block with capacity.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Manual</b>: pick a block, then select the strings to assign to it;
    ///     repeat per block.
    ///   </description></item>
    /// </list>
    ///
    /// Cancel skips the assignment step entirely.
    /// </summary>
    public sealed class AssignModeDialog : Form
    {
        /// <summary>
        /// Shared palette: BrandBlue fills the OK button, the text colours style headings and
        /// hints, and CardBorder outlines Cancel.
        /// </summary>
        private static readonly Color BrandBlue   = Color.FromArgb(0, 120, 215);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color CardBorder  = Color.FromArgb(228, 228, 228);

        /// <summary>
        /// Kept as fields so the OK handler can read which mode is checked and the card click
        /// handlers can check them.
        /// </summary>
        private RadioButton _rbAuto;
        private RadioButton _rbManual;
        /// <summary>
        /// Set only by the OK and Cancel click handlers; Prompt reads it after the modal loop ends.
        /// </summary>
        public AssignModeChoice Choice { get; private set; }

        public AssignModeDialog(string blockTypeLabel)
        {
            BuildUi(blockTypeLabel);
        }

        private void BuildUi(string blockTypeLabel)
        {
            // The label is pluralised by appending "s", so "block" gives the title "Assign strings
            // to blocks".
            Text = "Assign strings to " + blockTypeLabel + "s";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // All controls use absolute coordinates in this 440x260 client area; the buttons at
            // y=220 with height 30 end at 250, leaving a 10 px bottom margin.
            ClientSize = new Size(440, 260);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            var header = new Label {
                Text = "How should strings be assigned?",
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = TextPrimary,
                Location = new Point(16, 14), Size = new Size(408, 20) };
            Controls.Add(header);

            var sub = new Label {
                Text = "Pick how unassigned strings should be wired up to the placed " + blockTypeLabel + "s.",
                Font = new Font("Segoe UI", 9F), ForeColor = TextSecondary,
                Location = new Point(16, 36), Size = new Size(408, 32) };
            Controls.Add(sub);

            // Auto card
            var autoCard = MakeCard(new Point(16, 76), new Size(408, 64));
            Controls.Add(autoCard);
            // Auto starts checked, so pressing Enter at once returns Auto.
            _rbAuto = new RadioButton {
                Text = "Auto",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = TextPrimary,
                Location = new Point(12, 8), Size = new Size(380, 22),
                Checked = true };
            autoCard.Controls.Add(_rbAuto);
            var autoHint = new Label {
                Text = "Run the optimizer to assign all unassigned strings to the closest " + blockTypeLabel + " with capacity.",
                Font = new Font("Segoe UI", 8.5F), ForeColor = TextSecondary,
                Location = new Point(32, 30), Size = new Size(360, 28) };
            autoCard.Controls.Add(autoHint);
            // Card and hint clicks forward to the radio button, so the whole card works as one
            // click target.
            autoCard.Click += (s,e) => _rbAuto.Checked = true;
            autoHint.Click += (s,e) => _rbAuto.Checked = true;

            // Manual card
            var manualCard = MakeCard(new Point(16, 148), new Size(408, 64));
            Controls.Add(manualCard);
            _rbManual = new RadioButton {
                Text = "Manual",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = TextPrimary,
                Location = new Point(12, 8), Size = new Size(380, 22) };
            manualCard.Controls.Add(_rbManual);
            var manualHint = new Label {
                Text = "Pick a " + blockTypeLabel + ", then select the strings to assign to it. Repeat per " + blockTypeLabel + ".",
                Font = new Font("Segoe UI", 8.5F), ForeColor = TextSecondary,
                Location = new Point(32, 30), Size = new Size(360, 28) };
            manualCard.Controls.Add(manualHint);
            manualCard.Click += (s,e) => _rbManual.Checked = true;
            manualHint.Click += (s,e) => _rbManual.Checked = true;

            // OK / Cancel buttons
            var ok = new Button {
                Text = "OK",
                Size = new Size(96, 30), Location = new Point(232, 220),
                FlatStyle = FlatStyle.Flat, BackColor = BrandBlue, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += (s,e) => {
                // Manual is tested first; if its button is not checked, the result is Auto.
                Choice = _rbManual.Checked ? AssignModeChoice.Manual : AssignModeChoice.Auto;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);
            // AcceptButton and CancelButton route Enter and Escape through these same click
            // handlers, so the keyboard sets Choice the same way a mouse click does.
            AcceptButton = ok;
            var cancel = new Button {
                Text = "Cancel",
                Size = new Size(96, 30), Location = new Point(336, 220),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 9.5F) };
            cancel.FlatAppearance.BorderColor = CardBorder;
            cancel.Click += (s,e) => { Choice = AssignModeChoice.Cancelled; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        /// <summary>
        /// Builds the light grey, single-bordered panel used behind each option.
        /// </summary>
        private static Panel MakeCard(Point loc, Size sz) => new Panel {
            Location = loc, Size = sz, BackColor = Color.FromArgb(248, 248, 250),
            BorderStyle = BorderStyle.FixedSingle };

        /// <summary>Shows the modal and returns the user's choice.</summary>
        public static AssignModeChoice Prompt(string blockTypeLabel)
        {
            // The using block disposes the form and its fonts and controls, but only after Choice
            // has been read for the return value.
            using (var dlg = new AssignModeDialog(blockTypeLabel))
            {
                // ShowDialog blocks until the form closes; its DialogResult is ignored because
                // Choice carries the answer.
                dlg.ShowDialog();
                return dlg.Choice;
            }
        }
    }
}
