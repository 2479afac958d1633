/*
 * Fixed-size dialog with three labels for a home run length and its minimum and maximum, placed
 * over AutoCAD's main window when it loads. The labels and the nullable mMinimum/mMaximum fields
 * are public so callers can fill them in. On Load it posts a callback that offsets the form from
 * AutoCAD's window and makes AutoCAD its owner. If that window cannot be measured, the form is
 * centred instead.
 */
using Microsoft.VisualBasic;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    public class HomeRunLengthForm : Test1.BaseForm
    {
        public double? mMinimum;
        public double? mMaximum;

        private System.ComponentModel.IContainer components;
        public System.Windows.Forms.Label mLengthLabel;
        public System.Windows.Forms.Label mMinimumLabel;
        public System.Windows.Forms.Label mMaximumLabel;

        /// <summary>
        /// Win32 call that returns a window's outer bounds in screen pixels.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(System.IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Used with GWL_HWNDPARENT to change the form's owner window rather than its child parent.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern System.IntPtr SetWindowLong(System.IntPtr hWnd, int nIndex, System.IntPtr dwNewLong);

        private const int GWL_HWNDPARENT = -8;

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public HomeRunLengthForm()
        {
            InitializeComponent();
        }

        private void HomeRunLengthForm_Load(object sender, EventArgs e)
        {
            // Position this modal dialog over AutoCAD's main window, offset
            // so it doesn't fully cover the design area. Must run
            // after the window has a handle. SetWindowLong makes AutoCAD
            // the owner so the dialog stays on top of it.
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;

            // BeginInvoke posts the work to the message queue, so it runs after this Load handler
            // returns.
            this.BeginInvoke(new Action(() =>
            {
                try
                {
                    var acParentWindowHandle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                    // With AutoCAD's window at Left 200 and Top 50, the form is placed at (300,
                    // 150).
                    if (GetWindowRect(acParentWindowHandle, out RECT rect))
                    {
                        // Offset the window 100px to the right
                        int offsetPixels = 100;
                        var xLocation = rect.Left + offsetPixels;
                        var yLocation = rect.Top + 100; // Slight top offset
                        this.Location = new System.Drawing.Point(xLocation, yLocation);
                        SetWindowLong(this.Handle, GWL_HWNDPARENT, acParentWindowHandle);
                    }
                    else
                    {
                        this.CenterToScreen();
                    }
                }
                catch
                {
                    // Any failure while reading AutoCAD's window falls back to centring, so
                    // placement never stops the dialog from opening.
                    this.CenterToScreen();
                }
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The three labels sit at x 12 and are spaced 40 pixels apart. The Location set here is
        /// replaced by the Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(HomeRunLengthForm));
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
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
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
    }
}
