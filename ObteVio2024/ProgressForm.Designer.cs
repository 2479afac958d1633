namespace ObteVio
{
    partial class ProgressForm
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));
            this.mCancelPictureBox = new System.Windows.Forms.PictureBox();
            this.mProgressLabel = new System.Windows.Forms.Label();
            this.mProgressBar = new System.Windows.Forms.ProgressBar();
            this.mMessageLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.mCancelPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // mCancelPictureBox
            // 
            this.mCancelPictureBox.Image = global::ObteVio.Properties.Resources.Cancel;
            this.mCancelPictureBox.Location = new System.Drawing.Point(713, 30);
            this.mCancelPictureBox.Name = "mCancelPictureBox";
            this.mCancelPictureBox.Size = new System.Drawing.Size(24, 24);
            this.mCancelPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.mCancelPictureBox.TabIndex = 96;
            this.mCancelPictureBox.TabStop = false;
            this.mCancelPictureBox.Tag = "ProgressControl";
            this.mCancelPictureBox.Click += new System.EventHandler(this.mCancelPictureBox_Click);
            // 
            // mProgressLabel
            // 
            this.mProgressLabel.AutoSize = true;
            this.mProgressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.mProgressLabel.Location = new System.Drawing.Point(745, 34);
            this.mProgressLabel.Name = "mProgressLabel";
            this.mProgressLabel.Size = new System.Drawing.Size(48, 13);
            this.mProgressLabel.TabIndex = 95;
            this.mProgressLabel.Tag = "ProgressControl";
            this.mProgressLabel.Text = "Progress";
            // 
            // mProgressBar
            // 
            this.mProgressBar.Location = new System.Drawing.Point(15, 30);
            this.mProgressBar.Name = "mProgressBar";
            this.mProgressBar.Size = new System.Drawing.Size(695, 24);
            this.mProgressBar.TabIndex = 94;
            this.mProgressBar.Tag = "ProgressControl";
            this.mProgressBar.Click += new System.EventHandler(this.mProgressBar_Click);
            // 
            // mMessageLabel
            // 
            this.mMessageLabel.AutoSize = true;
            this.mMessageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.mMessageLabel.Location = new System.Drawing.Point(12, 9);
            this.mMessageLabel.Name = "mMessageLabel";
            this.mMessageLabel.Size = new System.Drawing.Size(48, 13);
            this.mMessageLabel.TabIndex = 97;
            this.mMessageLabel.Tag = "ProgressControl";
            this.mMessageLabel.Text = "Progress";
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(814, 67);
            this.Controls.Add(this.mMessageLabel);
            this.Controls.Add(this.mCancelPictureBox);
            this.Controls.Add(this.mProgressLabel);
            this.Controls.Add(this.mProgressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressForm";
            this.Text = "Branch - Panel Group Progress";
            this.Load += new System.EventHandler(this.ProgressForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.mCancelPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox mCancelPictureBox;
        public System.Windows.Forms.Label mProgressLabel;
        private System.Windows.Forms.ProgressBar mProgressBar;
        public System.Windows.Forms.Label mMessageLabel;
    }
}
