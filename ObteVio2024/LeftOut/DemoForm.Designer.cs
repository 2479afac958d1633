using System;
using System.Drawing;
using System.Windows.Forms;


namespace ObteVio
{
    partial class DemoForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        private Button button2;
        private Button button3;
        private Button button1;
        private Button startOverButton;
        private Label titleLabel;
        private TextBox subtext1TextBox;
        private TextBox subtext2TextBox;
        private LinkLabel reportBugLabel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DemoForm));

            this.button2 = new Button();
            this.button3 = new Button();
            this.button1 = new Button();
            this.startOverButton = new Button();
            this.titleLabel = new Label();
            this.subtext1TextBox = new TextBox();
            this.subtext2TextBox = new TextBox();
            this.reportBugLabel = new LinkLabel();

            this.SuspendLayout();

            this.button2.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.button2.AutoSize = true;
            this.button2.Location = new Point(342, 183);
            this.button2.Margin = new Padding(2, 2, 200, 2);
            this.button2.Name = "button2";
            this.button2.Size = new Size(73, 24);
            this.button2.TabIndex = 0;
            this.button2.Text = "Options";
            this.button2.UseVisualStyleBackColor = true;

            this.button3.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.button3.AutoSize = true;
            this.button3.Location = new Point(450, 183);
            this.button3.Margin = new Padding(100);
            this.button3.Name = "button3";
            this.button3.Size = new Size(58, 24);
            this.button3.TabIndex = 1;
            this.button3.Text = "Next";
            this.button3.UseVisualStyleBackColor = true;

            this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.button1.Location = new Point(23, 183);
            this.button1.Margin = new Padding(100);
            this.button1.Name = "button1";
            this.button1.Size = new Size(53, 24);
            this.button1.TabIndex = 2;
            this.button1.Text = "Back";
            this.button1.UseVisualStyleBackColor = true;


            // startOver
            this.startOverButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.startOverButton.Location = new Point(424, 10);
            this.startOverButton.Margin = new Padding(100);
            this.startOverButton.Name = "startOverButton";
            this.startOverButton.Size = new Size(85, 24);
            this.startOverButton.TabIndex = 3;
            this.startOverButton.Text = "Reset Demo";
            this.startOverButton.UseVisualStyleBackColor = true;


            // titleLabel
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.titleLabel.Location = new Point(20, 12);
            this.titleLabel.Margin = new Padding(100);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new Size(52, 18);
            this.titleLabel.TabIndex = 4;
            this.titleLabel.Text = "label1";


            // subtext1
            this.subtext1TextBox.BorderStyle = BorderStyle.None;
            this.subtext1TextBox.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.subtext1TextBox.Location = new Point(23, 39);
            this.subtext1TextBox.Margin = new Padding(100);
            this.subtext1TextBox.Multiline = true;
            this.subtext1TextBox.Name = "subtext1TextBox";
            this.subtext1TextBox.ReadOnly = true;
            this.subtext1TextBox.Size = new Size(391, 69);
            this.subtext1TextBox.TabIndex = 5;
            this.subtext1TextBox.Text = "Subtext 1";


            // subtext2
            this.subtext2TextBox.BorderStyle = BorderStyle.None;
            this.subtext2TextBox.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.subtext2TextBox.Location = new Point(23, 115);
            this.subtext2TextBox.Margin = new Padding(20);
            this.subtext2TextBox.Multiline = true;
            this.subtext2TextBox.Name = "subtext2TextBox";
            this.subtext2TextBox.ReadOnly = true;
            this.subtext2TextBox.Size = new Size(452, 44);
            this.subtext2TextBox.TabIndex = 6;
            this.subtext2TextBox.Text = "Subtext 2";

            // 
            // reportBugLabel
            // 
            this.reportBugLabel.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.reportBugLabel.AutoSize = true;
            this.reportBugLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.reportBugLabel.Location = new Point(441, 39);
            this.reportBugLabel.Margin = new Padding(100);
            this.reportBugLabel.Name = "reportBugLabel";
            this.reportBugLabel.Size = new Size(69, 15);
            this.reportBugLabel.TabIndex = 7;
            this.reportBugLabel.TabStop = true;
            this.reportBugLabel.Text = "Bug Report";
            this.reportBugLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.reportBugLabel_LinkClicked);


            // DemoForm
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new Size(519, 219);
            this.Controls.Add(this.reportBugLabel);
            this.Controls.Add(this.subtext2TextBox);
            this.Controls.Add(this.subtext1TextBox);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.startOverButton);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(2);
            this.Name = "DemoForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Branch - DemoForm";
            this.FormClosed += new FormClosedEventHandler(this.DemoForm_FormClosed);
            this.Load += new EventHandler(this.DemoForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
