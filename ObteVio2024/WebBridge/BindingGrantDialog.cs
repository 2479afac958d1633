/*
 * Shows a modal Yes/No question built from a BindingGrantPromptModel. Each text goes into a label
 * stacked in one scrolling column, and the details label stays hidden until the details button
 * toggles it. No is the default button, the cancel button and the initial focus. Escape, and any
 * close other than Yes, give No, so Ask only ever returns Yes or No. Label widths are capped to
 * the panel width whenever it resizes, so long lines wrap instead of scrolling sideways.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio.WebBridge
{
    public class BindingGrantDialog : Form
    {
        /// <summary>
        /// Every label made by AddLabel is kept here so that UpdateWrapping can cap its width.
        /// </summary>
        private readonly List<Label> labels = new List<Label>();
        private readonly Button noButton;
        private readonly Button detailsButton;
        private readonly Label detailsLabel;
        private readonly FlowLayoutPanel content;
        public bool DetailsExpanded { get; private set; }

        public BindingGrantDialog(BindingGrantPromptModel model)
        {
            // Throws before any control is created.
            if (model == null) throw new ArgumentNullException("model");

            Text = model.Title;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(480, 360);
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            // With RightToLeft flow the first control added, No, sits at the far right.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
            noButton = new Button { Name="NoButton", Text="No", AutoSize=true, DialogResult=DialogResult.No, TabIndex=0 };
            Button yesButton = new Button { Name="YesButton", Text="Yes", AutoSize=true, DialogResult=DialogResult.Yes, TabIndex=1 };
            actions.Controls.Add(noButton); actions.Controls.Add(yesButton);

            // TopDown with WrapContents off keeps a single column, and AutoScroll lets long text
            // scroll vertically.
            content = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), TabIndex = 1 };
            AddLabel("Question", model.Question);
            for (int i = 0; i < model.Lines.Count; i++) AddLabel("IdentityLine" + i, model.Lines[i]);
            AddLabel("Verification", model.VerificationSentence);
            AddLabel("Metadata", model.MetadataSentence);
            detailsButton = new Button { Name="DetailsButton", Text="Show details", AutoSize=true };
            content.Controls.Add(detailsButton);
            // The details label is created hidden but still listed in labels, so it wraps
            // correctly once shown.
            detailsLabel = AddLabel("Details", model.Details); detailsLabel.Visible = false;
            detailsButton.Click += delegate { DetailsExpanded = !DetailsExpanded; detailsLabel.Visible = DetailsExpanded; detailsButton.Text = DetailsExpanded ? "Hide details" : "Show details"; };

            Controls.Add(content); Controls.Add(actions);
            content.ClientSizeChanged += delegate { UpdateWrapping(); };
            // Applied once now, so the labels have a width cap before any resize happens.
            UpdateWrapping();
            // Enter and Escape both map to No, so an accidental keypress never grants.
            AcceptButton = noButton; CancelButton = noButton; ActiveControl = noButton;
        }

        private Label AddLabel(string name, string text)
        {
            // UseMnemonic is off so that an '&' in model text is shown literally. AutoSize
            // together with the MaximumSize set in UpdateWrapping makes the text wrap.
            Label label = new Label { Name=name, Text=text, AutoSize=true, AutoEllipsis=false, UseMnemonic=false, Margin=new Padding(0,0,0,12) };
            labels.Add(label); content.Controls.Add(label); return label;
        }

        private void UpdateWrapping()
        {
            // Reserves the panel padding and a scroll bar's width, with a floor of 1. For example,
            // 640 pixels minus 32 of padding minus a 17-pixel scroll bar gives 591.
            int width = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            // A height of 0 leaves the height unbounded, so only the width is capped.
            foreach (Label label in labels) label.MaximumSize = new Size(width, 0);
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); ActiveControl = noButton; noButton.Focus(); }
        /// <summary>
        /// Escape is handled here directly as No, before default key handling.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) { if (keyData == Keys.Escape) { DialogResult = DialogResult.No; Close(); return true; } return base.ProcessDialogKey(keyData); }
        /// <summary>
        /// Any close path that is not Yes, such as the title-bar close button, becomes No.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (DialogResult != DialogResult.Yes) DialogResult = DialogResult.No; base.OnFormClosing(e); }

        public static DialogResult Ask(IWin32Window owner, BindingGrantPromptModel model)
        { using (BindingGrantDialog dialog = new BindingGrantDialog(model)) return dialog.ShowDialog(owner) == DialogResult.Yes ? DialogResult.Yes : DialogResult.No; }
    }
}
