/*
 * A modal two-option dialog that turns the user's click into an EquipmentTypeChoice. The
 * constructor builds a heading, a subtitle and two option cards through AddCard, keeping each
 * card's radio button. The OK and Cancel handlers set Choice before closing. OK maps the central
 * card's radio to L2Central and anything else to L1Local, and the first card starts checked, so
 * pressing OK straight away gives L1Local. Prompt wraps construction, ShowDialog and disposal, and
 * returns Choice after the form closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Asks which device the AddAllInverters run places under the L2 collectors: the first
    /// option (combiner box or string inverter, as the caller labels it) or the central
    /// inverter. Each option is a card with the caller's label and description; Cancel stops the
    /// run. Laid out like AssignModeDialog.
    /// </summary>
    public sealed class EquipmentTypeDialog : Form
    {
        /// <summary>
        /// BrandBlue fills the OK button, the two text colours separate headings from hints, and
        /// CardBorder outlines the Cancel button.
        /// </summary>
        private static readonly Color BrandBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color CardBorder = Color.FromArgb(228, 228, 228);

        /// <summary>
        /// Kept as fields so the OK handler can read the checked state after the cards are built.
        /// </summary>
        private RadioButton _rbFirst;
        private RadioButton _rbCentral;

        /// <summary>Set by OK or Cancel; closing the window another way leaves Cancelled.</summary>
        public EquipmentTypeChoice Choice { get; private set; }

        public EquipmentTypeDialog(string firstLabel, string firstDescription, string centralLabel, string centralDescription)
        {
            Text = "Select equipment type";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // Every control below uses absolute positions inside this 440 x 260 area. Resizing the
            // form therefore means moving the cards and buttons as well.
            ClientSize = new Size(440, 260);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label
            {
                Text = "Which equipment should be placed?",
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = TextPrimary,
                Location = new Point(16, 14), Size = new Size(408, 20)
            });
            Controls.Add(new Label
            {
                Text = "Strings are collected by the chosen equipment.",
                ForeColor = TextSecondary, Location = new Point(16, 36), Size = new Size(408, 32)
            });

            // The cards sit 72 px apart: 64 px tall plus an 8 px gap. The first starts checked, so
            // it is the answer when the user presses OK or Enter without choosing.
            _rbFirst = AddCard(new Point(16, 76), firstLabel, firstDescription, true);
            _rbCentral = AddCard(new Point(16, 148), centralLabel, centralDescription, false);

            var ok = new Button
            {
                Text = "OK", Size = new Size(96, 30), Location = new Point(232, 220),
                FlatStyle = FlatStyle.Flat, BackColor = BrandBlue, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += (s, e) =>
            {
                // Only the central radio is consulted. Whenever it is unchecked the answer is
                // L1Local.
                Choice = _rbCentral.Checked ? EquipmentTypeChoice.L2Central : EquipmentTypeChoice.L1Local;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);
            // Enter runs this same OK handler, so Choice is also set on that path.
            AcceptButton = ok;

            var cancel = new Button
            {
                Text = "Cancel", Size = new Size(96, 30), Location = new Point(336, 220),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 9.5F)
            };
            cancel.FlatAppearance.BorderColor = CardBorder;
            // Cancel sets Choice explicitly instead of relying on the property's initial value.
            cancel.Click += (s, e) => { Choice = EquipmentTypeChoice.Cancelled; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            // Esc runs the Cancel handler too.
            CancelButton = cancel;
        }

        /// <summary>One option card: a radio button with the label and the description below it; clicking the card selects it.</summary>
        private RadioButton AddCard(Point location, string label, string description, bool isChecked)
        {
            // The card is 408 px wide, the same as the heading labels, so cards and headings share
            // their left and right edges.
            var card = new System.Windows.Forms.Panel
            {
                Location = location, Size = new Size(408, 64), BackColor = Color.FromArgb(248, 248, 250),
                BorderStyle = BorderStyle.FixedSingle
            };
            var radio = new RadioButton
            {
                Text = label, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = TextPrimary,
                Location = new Point(12, 8), Size = new Size(380, 22), Checked = isChecked
            };
            var hint = new Label
            {
                Text = description, Font = new Font("Segoe UI", 8.5F), ForeColor = TextSecondary,
                Location = new Point(32, 30), Size = new Size(360, 28)
            };
            card.Controls.Add(radio);
            card.Controls.Add(hint);
            // Clicks on the card background and on the hint both check the radio, so the whole
            // card acts as one target. A click on the radio checks it directly.
            card.Click += (s, e) => radio.Checked = true;
            hint.Click += (s, e) => radio.Checked = true;
            Controls.Add(card);
            return radio;
        }

        /// <summary>Shows the modal and returns the user's choice.</summary>
        public static EquipmentTypeChoice Prompt(string firstLabel, string firstDescription, string centralLabel, string centralDescription)
        {
            // The using block disposes the form only after Choice has been read below.
            using (var dlg = new EquipmentTypeDialog(firstLabel, firstDescription, centralLabel, centralDescription))
            {
                dlg.ShowDialog();
                // The DialogResult returned by ShowDialog is not used; Choice alone carries the
                // answer.
                return dlg.Choice;
            }
        }
    }
}
