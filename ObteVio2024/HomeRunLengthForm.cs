/*
 * Shows a fixed-size dialog with labels for a home run length and its minimum and maximum, and on
 * load places itself over the AutoCAD main window. The labels are public fields, so callers set
 * their text directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    public class HomeRunLengthForm : Test1.BaseForm
    {
        public double? mMinimum = null;
        public double? mMaximum = null;

        public HomeRunLengthForm()
        {
            InitializeComponent();
        }

        private void HomeRunLengthForm_Load(object sender, EventArgs e)
        {
            this.StartPosition = FormStartPosition.Manual;
            // Runs after Load returns, on the form's thread. It moves the form 100 pixels right
            // and down from the AutoCAD main window's top-left corner and makes that window its
            // owner through GWL_HWNDPARENT. If the rectangle lookup fails or anything throws, the
            // form is centered on screen instead.
            this.BeginInvoke(new Action(() =>
            {
                try
                {
                    var hwnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                    RECT parentRect;
                    if (GetWindowRect(hwnd, out parentRect))
                    {
                        this.Location = new Point(
                            parentRect.Left + 100,
                            parentRect.Top + 100
                        );
                        SetWindowLong(this.Handle, GWL_HWNDPARENT, hwnd);
                    }
                    else
                    {
                        this.CenterToScreen();
                    }
                }
                catch
                {
                    this.CenterToScreen();
                }
            }));
        }

        #region Designer generated code

        private const int GWL_HWNDPARENT = -8;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Field order matches the Win32 RECT layout that GetWindowRect fills.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.Label mLengthLabel;
        public System.Windows.Forms.Label mMinimumLabel;
        public System.Windows.Forms.Label mMaximumLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HomeRunLengthForm));
            this.mLengthLabel = new System.Windows.Forms.Label();
            this.mMinimumLabel = new System.Windows.Forms.Label();
            this.mMaximumLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mLengthLabel
            // 
            this.mLengthLabel.AutoSize = true;
            this.mLengthLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLengthLabel.Location = new System.Drawing.Point(12, 19);
            this.mLengthLabel.Name = "mLengthLabel";
            this.mLengthLabel.Size = new System.Drawing.Size(148, 20);
            this.mLengthLabel.TabIndex = 0;
            this.mLengthLabel.Text = "Home Run Length: ";
            // 
            // mMinimumLabel
            // 
            this.mMinimumLabel.AutoSize = true;
            this.mMinimumLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mMinimumLabel.Location = new System.Drawing.Point(12, 59);
            this.mMinimumLabel.Name = "mMinimumLabel";
            this.mMinimumLabel.Size = new System.Drawing.Size(80, 20);
            this.mMinimumLabel.TabIndex = 1;
            this.mMinimumLabel.Text = "Minimum: ";
            // 
            // mMaximumLabel
            // 
            this.mMaximumLabel.AutoSize = true;
            this.mMaximumLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mMaximumLabel.Location = new System.Drawing.Point(12, 99);
            this.mMaximumLabel.Name = "mMaximumLabel";
            this.mMaximumLabel.Size = new System.Drawing.Size(84, 20);
            this.mMaximumLabel.TabIndex = 2;
            this.mMaximumLabel.Text = "Maximum: ";
            // 
            // HomeRunLengthForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(530, 142);
            this.Controls.Add(this.mMaximumLabel);
            this.Controls.Add(this.mMinimumLabel);
            this.Controls.Add(this.mLengthLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(20, 20);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HomeRunLengthForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Branch - Home Run Length";
            this.Load += new System.EventHandler(this.HomeRunLengthForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
