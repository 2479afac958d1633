/*
 * Shows a fixed-size modal prompt saying sign-in is needed. Sign in now returns DialogResult.OK
 * and Cancel returns DialogResult.Cancel, so the caller acts on the result of ShowDialog. The
 * parameterless constructor uses the command texts; any other title and body, such as the
 * setup-wizard constants, go through the two-argument constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    internal sealed class AuthSignInRequiredDialog : Form
    {
        internal const string SignInNowText = "Sign in now";
        internal const string CancelText = "Cancel";
        internal const string CommandTitle = "Brightfield Solar - Sign in required";
        internal const string CommandBody = "You need to sign in to use this command. Click Sign in now to start the Branch sign-in, or Cancel to dismiss.";
        internal const string SetupWizardTitle = "Sign in required";
        internal const string SetupWizardCloseBody = "You need to sign in with your Brightfield account before you can use Branch. Click Sign in now to start the Branch sign-in, or Cancel to dismiss.";

        internal AuthSignInRequiredDialog()
            : this(CommandTitle, CommandBody)
        {
        }

        internal AuthSignInRequiredDialog(string title, string body)
        {
            // Null, empty or whitespace-only text throws before any control is created, and the
            // parameterless constructor passes through this check too.
            if (string.IsNullOrWhiteSpace(title))
                throw new ArgumentException("Dialog title is required.", nameof(title));
            if (string.IsNullOrWhiteSpace(body))
                throw new ArgumentException("Dialog body is required.", nameof(body));

            this.Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 160);
            this.Font = new Font("Segoe UI", 9.0f);

            // AutoSize is off, so a long body wraps inside the 444 by 72 box instead of growing
            // the form.
            var label = new Label
            {
                AutoSize = false,
                Location = new Point(18, 18),
                Size = new Size(444, 72),
                Text = body,
                Font = new Font("Segoe UI", 9.75f),
                ForeColor = SystemColors.ControlText
            };

            var signInButton = new Button
            {
                Text = SignInNowText,
                DialogResult = DialogResult.OK,
                Size = new Size(112, 32),
                Location = new Point(232, 108),
                UseVisualStyleBackColor = true
            };

            // The buttons sit right-aligned: Sign in now spans x 232 to 344 and Cancel 354 to 450,
            // leaving 30 pixels to the 480-wide edge.
            var cancelButton = new Button
            {
                Text = CancelText,
                DialogResult = DialogResult.Cancel,
                Size = new Size(96, 32),
                Location = new Point(354, 108),
                UseVisualStyleBackColor = true
            };

            this.Controls.Add(label);
            this.Controls.Add(signInButton);
            this.Controls.Add(cancelButton);
            // Enter triggers Sign in now and Esc triggers Cancel, and each button's DialogResult
            // closes the modal dialog.
            this.AcceptButton = signInButton;
            this.CancelButton = cancelButton;
        }
    }
}
