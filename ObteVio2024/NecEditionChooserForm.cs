/*
 * Shows a modal dialog where the user picks one NEC edition from the selectable list with radio
 * buttons, and exposes the pick through Chosen. Chosen starts at the preselected edition, or 2017
 * when that edition has no storage form. Each radio's handler overwrites it when that radio
 * becomes checked, so Chosen holds the last checked edition when the dialog closes.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObteVio.Engineering;

namespace ObteVio
{
    /// <summary>
    /// The one-time NEC edition chooser: a small radio dialog plus OK/Cancel presented through
    /// <see cref="Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(System.Windows.Forms.Form)"/>.
    /// Initial selection is the preselected edition, or 2017 when that has no storage form.
    /// </summary>
    public sealed class NecEditionChooserForm : Form
    {
        public NecEdition Chosen { get; private set; }

        public NecEditionChooserForm(NecEdition preselected)
        {
            Chosen = NecEditionProfile.ToStorage(preselected) != null ? preselected : NecEdition.Nec2017;

            Text = "NEC edition for this drawing";
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Designed at 96 DPI.
            ClientSize = new Size(600, 238);

            Controls.Add(new Label { Text = "This drawing has no NEC edition yet. Choose the edition its code citations follow. " + "You will not be asked again for this drawing.", Location = new Point(16, 16), Size = new Size(568, 50), TabIndex = 0 });

            var editions = NecEditionProfile.Selectable.ToArray();
            // Radios stack 30 px apart from y=76, so the third sits at y=136.
            for (int i = 0; i < editions.Length; i++)
            {
                var edition = editions[i];
                // Only the radio equal to Chosen starts checked; if Chosen is not in Selectable,
                // none is checked and Chosen keeps its starting value.
                var radio = new RadioButton { Text = NecEditionProfile.DisplayLabel(edition), Location = new Point(16, 76 + i * 30), AutoSize = true, Checked = edition == Chosen, TabIndex = i + 1 };
                radio.CheckedChanged += (sender, args) =>
                {
                    // CheckedChanged also fires on the radio being unchecked, so the Checked test
                    // keeps that radio from overwriting Chosen.
                    if (radio.Checked) { Chosen = edition; }
                };
                Controls.Add(radio);
            }

            // Tab order runs label 0, radios 1 to n, then OK and Cancel; with three editions they
            // get 4 and 5.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(408, 190), Size = new Size(80, 30), TabIndex = editions.Length + 1 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(504, 190), Size = new Size(80, 30), TabIndex = editions.Length + 2 };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
