using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    partial class StringHomeRunOptionsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ObteVio.StringHomeRunOptionsForm));
            this.mCancelButton = new System.Windows.Forms.Button();
            this.mOkButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.mLayersComboBox = new System.Windows.Forms.ComboBox();
            this.mInverterBlocksComboBox = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.mInverterBlockSizeTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mCancelButton
            // 
            this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancelButton.Location = new System.Drawing.Point(391, 126);
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.Size = new System.Drawing.Size(75, 23);
            this.mCancelButton.TabIndex = 0;
            this.mCancelButton.Text = "Cancel";
            this.mCancelButton.UseVisualStyleBackColor = true;
            this.mCancelButton.Click += new System.EventHandler(this.mCancelButton_Click);
            // 
            // mOkButton
            // 
            this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mOkButton.Location = new System.Drawing.Point(310, 126);
            this.mOkButton.Name = "mOkButton";
            this.mOkButton.Size = new System.Drawing.Size(75, 23);
            this.mOkButton.TabIndex = 1;
            this.mOkButton.Text = "OK";
            this.mOkButton.UseVisualStyleBackColor = true;
            this.mOkButton.Click += new System.EventHandler(this.mOkButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Homerun Layer:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 55);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(76, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Inverter Block:";
            // 
            // mLayersComboBox
            // 
            this.mLayersComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mLayersComboBox.FormattingEnabled = true;
            this.mLayersComboBox.Location = new System.Drawing.Point(145, 22);
            this.mLayersComboBox.Name = "mLayersComboBox";
            this.mLayersComboBox.Size = new System.Drawing.Size(321, 21);
            this.mLayersComboBox.TabIndex = 115;
            // 
            // mInverterBlocksComboBox
            // 
            this.mInverterBlocksComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mInverterBlocksComboBox.FormattingEnabled = true;
            this.mInverterBlocksComboBox.Location = new System.Drawing.Point(145, 52);
            this.mInverterBlocksComboBox.Name = "mInverterBlocksComboBox";
            this.mInverterBlocksComboBox.Size = new System.Drawing.Size(321, 21);
            this.mInverterBlocksComboBox.TabIndex = 116;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 86);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(124, 13);
            this.label3.TabIndex = 117;
            this.label3.Text = "New Inverter Block Size:";
            // 
            // mInverterBlockSizeTextBox
            // 
            this.mInverterBlockSizeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mInverterBlockSizeTextBox.Location = new System.Drawing.Point(145, 83);
            this.mInverterBlockSizeTextBox.Name = "mInverterBlockSizeTextBox";
            this.mInverterBlockSizeTextBox.Size = new System.Drawing.Size(321, 20);
            this.mInverterBlockSizeTextBox.TabIndex = 118;
            // 
            // StringHomeRunOptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(478, 161);
            this.Controls.Add(this.mInverterBlockSizeTextBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.mInverterBlocksComboBox);
            this.Controls.Add(this.mLayersComboBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.mOkButton);
            this.Controls.Add(this.mCancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StringHomeRunOptionsForm";
            this.Text = "Branch - Stringing Options";
            this.Load += new System.EventHandler(this.StringHomeRunOptionsForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button mCancelButton;
        private System.Windows.Forms.Button mOkButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox mLayersComboBox;
        private System.Windows.Forms.ComboBox mInverterBlocksComboBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox mInverterBlockSizeTextBox;
    }
}
