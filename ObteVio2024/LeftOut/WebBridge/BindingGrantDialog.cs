/*
 * Modal Yes/No prompt for a BindingGrantPromptModel. It shows the model's question, identity
 * lines, verification and metadata sentences, plus a details block that starts hidden. Every way
 * out except the Yes button ends as No. No is the accept button, the cancel button and the initial
 * focus. Escape closes with No, and closing forces No unless the result is Yes. Each text label is
 * kept in a list so its wrap width can follow the scrolling panel's width. Ask creates the dialog,
 * shows it, disposes it and reduces the result to Yes or No.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.WebBridge
{
    public class BindingGrantDialog : Form
    {
        /// <summary>
        /// Every label made by AddLabel, including the hidden details label, so UpdateWrapping can
        /// resize them all.
        /// </summary>
        private readonly List<Label> labels = new List<Label>();
        private readonly Button noButton;
        private readonly Button detailsButton;
        private readonly Label detailsLabel;
        private readonly FlowLayoutPanel content;
        /// <summary>
        /// Toggled by the details button and mirrored in the details label's visibility and the
        /// button's text.
        /// </summary>
        public bool DetailsExpanded { get; private set; }

        public BindingGrantDialog(BindingGrantPromptModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            Text = model.Title;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(480, 360);
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12)
            };
            // TabIndex 0 puts No first in the tab order, ahead of Yes.
            noButton = new Button { Name = "NoButton", Text = "No", AutoSize = true, DialogResult = DialogResult.No, TabIndex = 0 };
            var yesButton = new Button { Name = "YesButton", Text = "Yes", AutoSize = true, DialogResult = DialogResult.Yes, TabIndex = 1 };
            bottom.Controls.Add(noButton);
            bottom.Controls.Add(yesButton);

            content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(16),
                TabIndex = 1
            };

            AddLabel("Question", model.Question);
            // Identity labels are named by position; for example, three lines give IdentityLine0,
            // IdentityLine1 and IdentityLine2.
            for (int i = 0; i < model.Lines.Count; i++) AddLabel("IdentityLine" + i.ToString(), model.Lines[i]);
            AddLabel("Verification", model.VerificationSentence);
            AddLabel("Metadata", model.MetadataSentence);
            detailsButton = new Button { Name = "DetailsButton", Text = "Show details", AutoSize = true };
            content.Controls.Add(detailsButton);
            // Added after the button so it appears below it, and hidden until the first click.
            detailsLabel = AddLabel("Details", model.Details);
            detailsLabel.Visible = false;
            detailsButton.Click += (sender, args) =>
            {
                DetailsExpanded = !DetailsExpanded;
                detailsLabel.Visible = DetailsExpanded;
                detailsButton.Text = DetailsExpanded ? "Hide details" : "Show details";
            };

            // Content is added before bottom. WinForms docks the last-added control first, so the
            // button bar takes the bottom edge and the Fill panel gets the rest.
            Controls.Add(content);
            Controls.Add(bottom);
            content.ClientSizeChanged += (sender, args) => UpdateWrapping();
            // Runs once now because ClientSizeChanged only fires on later resizes.
            UpdateWrapping();
            // Enter and Escape both resolve to No.
            AcceptButton = noButton;
            CancelButton = noButton;
            ActiveControl = noButton;
        }

        /// <summary>
        /// UseMnemonic is false so an ampersand in model text is shown as written. AutoSize
        /// combined with the MaximumSize set by UpdateWrapping makes long text wrap.
        /// </summary>
        private Label AddLabel(string name, string text)
        {
            var label = new Label
            {
                Name = name,
                Text = text,
                AutoSize = true,
                AutoEllipsis = false,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 12)
            };
            labels.Add(label);
            content.Controls.Add(label);
            return label;
        }

        private void UpdateWrapping()
        {
            // Subtracts the padding on both sides and a scrollbar's width. For example, 608 − 32 −
            // 17 = 559. Max keeps the width at least 1 on tiny sizes, and a height of 0 leaves
            // height unlimited.
            int width = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (var label in labels) label.MaximumSize = new Size(width, 0);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set again once the form is visible so No is the focused control when the
            // user first sees the dialog.
            ActiveControl = noButton;
            noButton.Focus();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.No;
                Close();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing by the title bar or any other route counts as No unless Yes was already
            // chosen.
            if (DialogResult != DialogResult.Yes) DialogResult = DialogResult.No;
            base.OnFormClosing(e);
        }

        public static DialogResult Ask(IWin32Window owner, BindingGrantPromptModel model)
        {
            using (var dialog = new BindingGrantDialog(model))
            {
                // Anything other than Yes, such as Cancel or Abort, is returned as No. The using
                // block disposes the form after it closes.
                return dialog.ShowDialog(owner) == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;
            }
        }
    }
}
