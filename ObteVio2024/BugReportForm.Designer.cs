namespace ObteVio
{
    partial class BugReportForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label mDescriptionLabel;
        private System.Windows.Forms.TextBox mDescriptionTextBox;
        private System.Windows.Forms.Button mScreenshotButton;
        private System.Windows.Forms.Label mScreenshotLabel;
        private System.Windows.Forms.Button mClearScreenshotButton;
        private System.Windows.Forms.CheckBox mAttachDrawingCheckBox;
        private System.Windows.Forms.CheckBox mDebugInfoCheckBox;
        private System.Windows.Forms.CheckBox mContactInfoCheckBox;
        private System.Windows.Forms.Panel mEmailPanel;
        private System.Windows.Forms.Label mEmailLabel;
        private System.Windows.Forms.TextBox mEmailTextBox;
        private System.Windows.Forms.Label mStatusLabel;
        private System.Windows.Forms.Button mSubmitButton;
        private System.Windows.Forms.Button mCancelButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BugReportForm));
            this.mDescriptionLabel = new System.Windows.Forms.Label();
            this.mDescriptionTextBox = new System.Windows.Forms.TextBox();
            this.mAttachDrawingCheckBox = new System.Windows.Forms.CheckBox();
            this.mSubmitButton = new System.Windows.Forms.Button();
            this.mCancelButton = new System.Windows.Forms.Button();
            this.mStatusLabel = new System.Windows.Forms.Label();
            this.mDebugInfoCheckBox = new System.Windows.Forms.CheckBox();
            this.mContactInfoCheckBox = new System.Windows.Forms.CheckBox();
            this.mEmailPanel = new System.Windows.Forms.Panel();
            this.mEmailLabel = new System.Windows.Forms.Label();
            this.mEmailTextBox = new System.Windows.Forms.TextBox();
            this.mScreenshotButton = new System.Windows.Forms.Button();
            this.mScreenshotLabel = new System.Windows.Forms.Label();
            this.mClearScreenshotButton = new System.Windows.Forms.Button();
            this.mEmailPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mDescriptionLabel
            // 
            this.mDescriptionLabel.AutoSize = true;
            this.mDescriptionLabel.Location = new System.Drawing.Point(12, 15);
            this.mDescriptionLabel.Name = "mDescriptionLabel";
            this.mDescriptionLabel.Size = new System.Drawing.Size(163, 13);
            this.mDescriptionLabel.TabIndex = 0;
            this.mDescriptionLabel.Text = "Please describe the bug in detail:";
            // 
            // mDescriptionTextBox
            // 
            this.mDescriptionTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mDescriptionTextBox.Location = new System.Drawing.Point(12, 31);
            this.mDescriptionTextBox.Multiline = true;
            this.mDescriptionTextBox.Name = "mDescriptionTextBox";
            this.mDescriptionTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.mDescriptionTextBox.Size = new System.Drawing.Size(460, 120);
            this.mDescriptionTextBox.TabIndex = 1;
            // 
            // mAttachDrawingCheckBox
            // 
            this.mAttachDrawingCheckBox.AutoSize = true;
            this.mAttachDrawingCheckBox.Location = new System.Drawing.Point(12, 195);
            this.mAttachDrawingCheckBox.Name = "mAttachDrawingCheckBox";
            this.mAttachDrawingCheckBox.Size = new System.Drawing.Size(326, 17);
            this.mAttachDrawingCheckBox.TabIndex = 5;
            this.mAttachDrawingCheckBox.Text = "Include drawing - needed to diagnose (only used for debugging)";
            this.mAttachDrawingCheckBox.UseVisualStyleBackColor = true;
            // 
            // mSubmitButton
            // 
            this.mSubmitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mSubmitButton.Location = new System.Drawing.Point(316, 365);
            this.mSubmitButton.Name = "mSubmitButton";
            this.mSubmitButton.Size = new System.Drawing.Size(75, 23);
            this.mSubmitButton.TabIndex = 10;
            this.mSubmitButton.Text = "Submit";
            this.mSubmitButton.UseVisualStyleBackColor = true;
            this.mSubmitButton.Click += new System.EventHandler(this.mSubmitButton_Click);
            // 
            // mCancelButton
            // 
            this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancelButton.Location = new System.Drawing.Point(397, 365);
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.Size = new System.Drawing.Size(75, 23);
            this.mCancelButton.TabIndex = 11;
            this.mCancelButton.Text = "Cancel";
            this.mCancelButton.UseVisualStyleBackColor = true;
            this.mCancelButton.Click += new System.EventHandler(this.mCancelButton_Click);
            // 
            // mStatusLabel
            // 
            this.mStatusLabel.AutoSize = true;
            this.mStatusLabel.ForeColor = System.Drawing.Color.Blue;
            this.mStatusLabel.Location = new System.Drawing.Point(12, 345);
            this.mStatusLabel.Name = "mStatusLabel";
            this.mStatusLabel.Size = new System.Drawing.Size(0, 13);
            this.mStatusLabel.TabIndex = 9;
            this.mStatusLabel.Visible = false;
            // 
            // mDebugInfoCheckBox
            // 
            this.mDebugInfoCheckBox.Location = new System.Drawing.Point(12, 220);
            this.mDebugInfoCheckBox.Name = "mDebugInfoCheckBox";
            this.mDebugInfoCheckBox.Size = new System.Drawing.Size(460, 30);
            this.mDebugInfoCheckBox.TabIndex = 6;
            this.mDebugInfoCheckBox.Text = "Include debug info - needed to diagnose (only used for debugging)";
            this.mDebugInfoCheckBox.UseVisualStyleBackColor = true;
            // 
            // mContactInfoCheckBox
            // 
            this.mContactInfoCheckBox.Location = new System.Drawing.Point(12, 250);
            this.mContactInfoCheckBox.Name = "mContactInfoCheckBox";
            this.mContactInfoCheckBox.Size = new System.Drawing.Size(460, 30);
            this.mContactInfoCheckBox.TabIndex = 7;
            this.mContactInfoCheckBox.Text = "Include my account email so you can follow up with results";
            this.mContactInfoCheckBox.UseVisualStyleBackColor = true;
            this.mContactInfoCheckBox.CheckedChanged += new System.EventHandler(this.mContactInfoCheckBox_CheckedChanged);
            // 
            // mEmailPanel
            // 
            this.mEmailPanel.Controls.Add(this.mEmailLabel);
            this.mEmailPanel.Controls.Add(this.mEmailTextBox);
            this.mEmailPanel.Location = new System.Drawing.Point(12, 285);
            this.mEmailPanel.Name = "mEmailPanel";
            this.mEmailPanel.Size = new System.Drawing.Size(460, 50);
            this.mEmailPanel.TabIndex = 8;
            this.mEmailPanel.Visible = false;
            // 
            // mEmailLabel
            // 
            this.mEmailLabel.AutoSize = true;
            this.mEmailLabel.Location = new System.Drawing.Point(0, 5);
            this.mEmailLabel.Name = "mEmailLabel";
            this.mEmailLabel.Size = new System.Drawing.Size(284, 13);
            this.mEmailLabel.TabIndex = 0;
            this.mEmailLabel.Text = "Email (required for follow-up since debug info not included):";
            // 
            // mEmailTextBox
            // 
            this.mEmailTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mEmailTextBox.Location = new System.Drawing.Point(0, 24);
            this.mEmailTextBox.Name = "mEmailTextBox";
            this.mEmailTextBox.Size = new System.Drawing.Size(460, 20);
            this.mEmailTextBox.TabIndex = 1;
            // 
            // mScreenshotButton
            // 
            this.mScreenshotButton.Location = new System.Drawing.Point(12, 160);
            this.mScreenshotButton.Name = "mScreenshotButton";
            this.mScreenshotButton.Size = new System.Drawing.Size(120, 23);
            this.mScreenshotButton.TabIndex = 2;
            this.mScreenshotButton.Text = "Attach File...";
            this.mScreenshotButton.UseVisualStyleBackColor = true;
            this.mScreenshotButton.Click += new System.EventHandler(this.mScreenshotButton_Click);
            // 
            // mScreenshotLabel
            // 
            this.mScreenshotLabel.ForeColor = System.Drawing.Color.Gray;
            this.mScreenshotLabel.Location = new System.Drawing.Point(138, 165);
            this.mScreenshotLabel.Name = "mScreenshotLabel";
            this.mScreenshotLabel.Size = new System.Drawing.Size(260, 13);
            this.mScreenshotLabel.TabIndex = 3;
            this.mScreenshotLabel.Text = "Screenshot, SolarEdge PDF, etc.";
            // 
            // mClearScreenshotButton
            // 
            this.mClearScreenshotButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mClearScreenshotButton.Location = new System.Drawing.Point(410, 160);
            this.mClearScreenshotButton.Name = "mClearScreenshotButton";
            this.mClearScreenshotButton.Size = new System.Drawing.Size(62, 23);
            this.mClearScreenshotButton.TabIndex = 4;
            this.mClearScreenshotButton.Text = "Clear";
            this.mClearScreenshotButton.UseVisualStyleBackColor = true;
            this.mClearScreenshotButton.Visible = false;
            this.mClearScreenshotButton.Click += new System.EventHandler(this.mClearScreenshotButton_Click);
            // 
            // BugReportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(484, 400);
            this.Controls.Add(this.mDescriptionLabel);
            this.Controls.Add(this.mDescriptionTextBox);
            this.Controls.Add(this.mScreenshotButton);
            this.Controls.Add(this.mScreenshotLabel);
            this.Controls.Add(this.mClearScreenshotButton);
            this.Controls.Add(this.mAttachDrawingCheckBox);
            this.Controls.Add(this.mDebugInfoCheckBox);
            this.Controls.Add(this.mContactInfoCheckBox);
            this.Controls.Add(this.mEmailPanel);
            this.Controls.Add(this.mStatusLabel);
            this.Controls.Add(this.mSubmitButton);
            this.Controls.Add(this.mCancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BugReportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Branch - Bug Report";
            this.Load += new System.EventHandler(this.BugReportForm_Load);
            this.mEmailPanel.ResumeLayout(false);
            this.mEmailPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
