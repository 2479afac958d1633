/*
 * Shows a fixed-size modal centred on its parent, with a wrapped message and two buttons that
 * close it with OK (sign in) or Cancel (dismiss), which the caller reads from ShowDialog. The
 * parameterless constructor passes the command wording to the two-argument constructor, which
 * validates the text and builds the layout. The other title and body pair serves the setup-wizard
 * close prompt.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio {
    // Tiny modal asking the user to sign in. "Sign in now" returns
    // DialogResult.OK, "Cancel" returns DialogResult.Cancel.
    internal sealed class AuthSignInRequiredDialog : Form {
        // Button labels.
        internal const string SignInNowText = "Sign in now";
        internal const string CancelText    = "Cancel";

        // Dialog copy, shared by the commands and the setup-wizard close-ask.
        internal const string CommandTitle    = "Leaf Solar - Sign in required";
        internal const string CommandBody     = "You need to sign in to use this command. Click Sign in now to start the Branch sign-in, or Cancel to dismiss.";
        internal const string SetupWizardTitle = "Sign in required";
        internal const string SetupWizardCloseBody = "You need to sign in with your Northwind Works account before you can use Branch. Click Sign in now to start the Branch sign-in, or Cancel to dismiss.";

        internal AuthSignInRequiredDialog() : this(CommandTitle, CommandBody) { }

        internal AuthSignInRequiredDialog(string title, string body) {
            // A blank or whitespace title or body throws ArgumentException before any layout, so
            // the dialog never appears without text.
            if (string.IsNullOrWhiteSpace(title)) throw new System.ArgumentException("Dialog title is required.", nameof(title));
            if (string.IsNullOrWhiteSpace(body))  throw new System.ArgumentException("Dialog body is required.",  nameof(body));

            Text            = title;
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ShowInTaskbar   = false;
            // The 480x160 client area fits the label at x 18 to 462 and both buttons at y 108 to
            // 140, leaving an 18 px side margin and a 20 px bottom margin.
            ClientSize      = new Size(480, 160);
            Font            = new Font("Segoe UI", 9F);

            // With AutoSize off, the fixed 444x72 box makes long body text wrap instead of
            // widening the label.
            Label bodyLabel = new Label {
                AutoSize = false,
                Location = new Point(18, 18),
                Size     = new Size(444, 72),
                Text     = body,
                Font     = new Font("Segoe UI", 9.75F),
                ForeColor = SystemColors.ControlText
            };

            Button signInBtn = new Button {
                Text         = SignInNowText,
                DialogResult = DialogResult.OK,
                Size         = new Size(112, 32),
                Location     = new Point(232, 108)
            };
            signInBtn.UseVisualStyleBackColor = true;

            Button cancelBtn = new Button {
                Text         = CancelText,
                DialogResult = DialogResult.Cancel,
                Size         = new Size(96, 32),
                Location     = new Point(354, 108)
            };
            cancelBtn.UseVisualStyleBackColor = true;

            Controls.Add(bodyLabel);
            Controls.Add(signInBtn);
            Controls.Add(cancelBtn);
            // Enter chooses sign-in (OK) and Esc chooses Cancel, matching each button's
            // DialogResult.
            AcceptButton = signInBtn;
            CancelButton = cancelBtn;
        }
    }
}
