/*
 * A fixed-size progress window driven from the UI thread. The constructor or Restart stores a
 * total and a message and calls Start, which picks a scale, sets the bar maximum and resets the
 * count. Each Update adds to the raw count and repaints at most every 100 ms. The cancel image
 * only sets a flag that callers poll through Cancelled. Start and Update pump messages with
 * Application.DoEvents so clicks and repaints are handled during long work, and only the first
 * three pump failures reach telemetry.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Runtime.Serialization.Formatters.Binary;
using Application = System.Windows.Forms.Application;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Windows;
using ObteVio.CQE_Processing;
using Autodesk.AutoCAD.Colors;
using Test1.Telemetry;
using System.Windows.Forms;
using Test1;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public partial class ProgressForm : BaseForm
    {

        /// <summary>
        /// Totals above 32000 are divided by 10. For example, a total of 50000 gives a bar maximum
        /// of 5000, and 12345 units show as 1234.
        /// </summary>
        int mProgressScale = 1;
        public bool mCancelled;
        long mProgressCount;
        /// <summary>
        /// Time of the last repaint; it starts at DateTime.MinValue, so the first Update after
        /// construction is never throttled.
        /// </summary>
        DateTime mDt;
        string mProgressMessage;
        long mProgressTotal;
        int mPumpExceptionCount;

        public ProgressForm(long total, string msg)
        {
            mProgressMessage = msg;
            mProgressTotal = total;

            InitializeComponent();
            Start();

        }         

        public void Restart(long total, string msg)
        {
            mProgressMessage = msg;
            mProgressTotal = total;
            Start();
        }

        private void ProgressForm_Load(object sender, EventArgs e)
        {
            // Load runs Start a second time, resetting the count and cancel flag when the form is
            // first shown.
            Start();
            CenterToParent();
        }

        public void _CenterToParent()
        {
            CenterToParent();
        }

        public void Update(int inc = 1)
        {

            mProgressCount += inc;
            int count = (int)Math.Min(int.MaxValue, mProgressCount / mProgressScale);

            DateTime dt = DateTime.Now;
            TimeSpan ts = (DateTime.Now - mDt);
            // Calls within 100 ms of the last repaint only accumulate the count.
            if (ts.TotalMilliseconds < 100)
                return;

            // With a scale of 10, the first nine units leave the scaled count at 0 and draw
            // nothing.
            if (count == 0)
                return;

            String s = String.Format("{0} / {1}", count, mProgressBar.Maximum);
            mProgressLabel.Text = s;

            if (count <= mProgressBar.Maximum)
                mProgressBar.Value = count;

            if (mProgressCount < mProgressBar.Maximum)
            {
                // Stepping the value up and back makes the bar redraw at the set value; the guard
                // keeps Value++ from passing Maximum.
                mProgressBar.Value++;
                mProgressBar.Value--;
            }

            mProgressBar.Refresh();
            try
            {
                Application.DoEvents();
            } catch (System.Exception ex)
            {
                if (++mPumpExceptionCount <= 3) 
                    Telemetry.TrackExceptionNoThrow(ex, $"ProgressForm.Pump #{mPumpExceptionCount}");
            }
            mDt = dt;
        }

        private void mCancelPictureBox_Click(object sender, EventArgs e)
        {
            mCancelled = true;
        }

        public bool Cancelled()
        {
            return mCancelled;
        }

        private void mProgressBar_Click(object sender, EventArgs e)
        {

        }
        public void Start()
        {
            mProgressCount = 0;
            mCancelled = false;

            if (mProgressTotal > 32000)
            {
                mProgressScale = 10;
            } else
            {
                mProgressScale = 1;
            }

            // A total of 0 or less leaves the previous Maximum in place.
            if (mProgressTotal > 0)
                mProgressBar.Maximum = (int)Math.Min(int.MaxValue, mProgressTotal / mProgressScale);

            mProgressLabel.Text = String.Format("0 / {0}", mProgressBar.Maximum);
            mMessageLabel.Text = $"{mProgressMessage}...";
            mProgressBar.Step = 1;
            mProgressBar.Value = 0;

            mProgressBar.Refresh();

            mCancelled = false;
            try
            {
                Application.DoEvents();
            }
            catch (System.Exception ex)
            {
                if (++mPumpExceptionCount <= 3) 
                    Telemetry.TrackExceptionNoThrow(ex, $"ProgressForm.Start.Pump #{mPumpExceptionCount}");
            }
        }
    }
}
