/*
 * A WinForms control that displays a ProgressSession. Bind stores the session and starts a
 * one-second timer, and each tick calls UpdateFromSession to take a fresh snapshot and redraw the
 * headline, phase, bar or blinking dot, timing, detail, network status, action link and Cancel
 * button. Both methods can be called from any thread: off the UI thread they re-post themselves
 * with BeginInvoke and return at once. The Cancel button and the action link call back into the
 * bound session. The timer and the Session property are the only state shared between ticks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Test1.Telemetry;

namespace ObteVio
{
    internal sealed class BranchProgressDialogControl : UserControl
    {
        private static readonly Color TextPrimary = Color.FromArgb(30, 34, 40);
        private static readonly Color TextSecondary = Color.FromArgb(84, 91, 99);
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BorderGray = Color.FromArgb(210, 215, 222);
        private static readonly Color SuccessGreen = ZalvaBex.GreenOnLight;
        private static readonly Color ErrorRed = Color.FromArgb(196, 43, 28);
        private static readonly Color IdleGray = Color.FromArgb(150, 155, 162);
        private readonly Label _headline;
        private readonly Label _phase;
        /// <summary>
        /// Sits at the left of the phase label and is shown only when the session reports no step
        /// total; the phase label is then shifted right to make room for it.
        /// </summary>
        private readonly Panel _phaseDot;       // solid/pulsing activity marker for indeterminate phases
        private readonly ProgressBar _progress;
        private readonly Label _percent;
        private readonly Label _timing;
        private readonly Label _detail;
        private readonly Label _network;
        private readonly Panel _networkDot;
        private readonly LinkLabel _actionLink;
        private readonly Button _cancelButton;
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Counts exceptions thrown while pumping messages, so telemetry is sent for only the first
        /// three.
        /// </summary>
        private int _pumpExceptionCount;

        internal BranchProgressDialogControl()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            Padding = new Padding(14);
            _headline = new Label { Location = new Point(14, 14), Size = new Size(395, 28), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = TextPrimary, AutoEllipsis = true };
            Controls.Add(_headline);
            _phase = new Label { Location = new Point(14, 50), Size = new Size(395, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = TextPrimary, AutoEllipsis = true };
            Controls.Add(_phase);
            _phaseDot = new Panel { Location = new Point(14, 57), Size = new Size(10, 10), BackColor = BranchBlue, Visible = false };
            Controls.Add(_phaseDot);
            // BringToFront keeps the dot drawn above the phase label it overlaps.
            _phaseDot.BringToFront();
            // The range 0 to 1000 gives the bar tenth-of-a-percent resolution.
            _progress = new ProgressBar { Location = new Point(14, 82), Size = new Size(318, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = 1000 };
            Controls.Add(_progress);
            _percent = new Label { Location = new Point(340, 80), Size = new Size(68, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight, ForeColor = TextSecondary };
            Controls.Add(_percent);
            _timing = new Label { Location = new Point(14, 116), Size = new Size(395, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = TextSecondary, AutoEllipsis = true };
            Controls.Add(_timing);
            _detail = new Label { Location = new Point(14, 142), Size = new Size(395, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = TextSecondary, AutoEllipsis = true };
            Controls.Add(_detail);
            _network = new Label { Location = new Point(14, 176), Size = new Size(395, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = TextSecondary, AutoEllipsis = true };
            Controls.Add(_network);
            // Placed over the network label, in the gap left by the spaces after "Network:" in its
            // text.
            _networkDot = new Panel { Location = new Point(74, 183), Size = new Size(10, 10), BackColor = IdleGray };
            Controls.Add(_networkDot);
            _networkDot.BringToFront();
            _actionLink = new LinkLabel { Location = new Point(14, 208), Size = new Size(210, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left, LinkColor = BranchBlue, Visible = false };
            _actionLink.LinkClicked += (s, e) => Session?.InvokeActionLink();
            Controls.Add(_actionLink);
            _cancelButton = new Button { Text = "Cancel", Size = new Size(92, 30), Location = new Point(316, 204), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextPrimary, Cursor = Cursors.Hand };
            _cancelButton.FlatAppearance.BorderColor = BorderGray;
            // The button is disabled and relabelled at once for feedback. The next snapshot then
            // sets its state again from CancelRequested.
            _cancelButton.Click += (s, e) =>
            {
                Session?.RequestCancel();
                _cancelButton.Enabled = false;
                _cancelButton.Text = "Canceling";
            };
            Controls.Add(_cancelButton);
            // Draws a one-pixel border line along the top edge.
            Paint += (s, e) => { using (var pen = new Pen(BorderGray, 1f)) e.Graphics.DrawLine(pen, 0, 0, Width, 0); };
            _refreshTimer = new Timer { Interval = 1000 };
            // Re-reads the session every second so elapsed time, the blinking dot and the network
            // ages keep moving without any call from the caller.
            _refreshTimer.Tick += (s, e) => { if (Session != null) UpdateFromSession(Session); };
        }

        internal ProgressSession Session { get; private set; }

        /// <summary>
        /// Off the UI thread the call is re-posted. Any exception from BeginInvoke is ignored, so
        /// in that case the bind is dropped. Passing null detaches the session and stops the timer.
        /// </summary>
        internal void Bind(ProgressSession session)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => Bind(session))); } catch { }
                return;
            }
            Session = session;
            if (session == null) { _refreshTimer.Stop(); return; }
            _refreshTimer.Start();
            // Draws once at once rather than waiting up to a second for the first tick.
            UpdateFromSession(session);
        }

        /// <summary>
        /// Does nothing for a null session. Otherwise it is marshalled to the UI thread the same
        /// way as Bind, and works from one snapshot so every field shown comes from the same
        /// moment.
        /// </summary>
        internal void UpdateFromSession(ProgressSession session)
        {
            if (session == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => UpdateFromSession(session))); } catch { }
                return;
            }
            ProgressSessionSnapshot snapshot = session.GetSnapshot();
            _headline.Text = snapshot.Headline;
            _phase.Text = snapshot.CurrentPhase;
            _detail.Text = snapshot.Detail;
            if (snapshot.TotalSteps > 0)
            {
                _progress.Visible = true;
                _phaseDot.Visible = false;
                _phase.Left = 14;
                _phase.Width = _headline.Width;
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.MarqueeAnimationSpeed = 0;
                // The ratio is clamped to 0..1. For example, step 1 of 3 gives 0.333, then 333
                // tenths, so the bar is at 333 and the label reads 33%.
                double fraction = Math.Max(0, Math.Min(1, (double)snapshot.CurrentStep / snapshot.TotalSteps));
                int tenthPercent = (int)Math.Round(fraction * 1000);
                _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, tenthPercent));
                _percent.Text = Math.Round(tenthPercent / 10.0).ToString("0") + "%";
            }
            else
            {
                _progress.Visible = false;
                _phaseDot.Visible = true;
                // Toggles blue and gray on even and odd whole elapsed seconds, which with the
                // one-second timer makes the dot blink. It stays gray once cancel is requested.
                _phaseDot.BackColor = snapshot.CancelRequested ? IdleGray : ((int)snapshot.ElapsedSeconds % 2 == 0 ? BranchBlue : IdleGray);
                _phase.Left = 30;
                _phase.Width = Math.Max(0, _headline.Width - 16);
                _percent.Text = "";
            }
            // The estimate is shown only once at least one step is done. Before that it reads
            // "estimating".
            string eta = snapshot.TotalSteps > 0 && snapshot.CurrentStep > 0 ? "~" + FormatDuration(snapshot.EstimatedRemainingSeconds) + " remaining" : "estimating";
            // Indeterminate sessions show elapsed time only, because there is no step count to
            // base an estimate on.
            _timing.Text = snapshot.TotalSteps > 0
                ? FormatDuration(snapshot.ElapsedSeconds) + " elapsed  |  " + eta
                : FormatDuration(snapshot.ElapsedSeconds) + " elapsed";
            _cancelButton.Visible = snapshot.CanCancel;
            _cancelButton.Enabled = snapshot.CanCancel && !snapshot.CancelRequested;
            _cancelButton.Text = snapshot.CancelRequested ? "Canceling" : "Cancel";
            // The link is hidden when the snapshot text is null, empty or whitespace.
            _actionLink.Visible = !string.IsNullOrWhiteSpace(snapshot.ActionLinkText);
            _actionLink.Text = snapshot.ActionLinkText;
            UpdateNetwork(snapshot);
            // Pumps pending messages so the new text can paint even while a caller on the UI
            // thread keeps it busy. A failure here is counted rather than rethrown.
            try { Application.DoEvents(); }
            catch (Exception ex)
            {
                if (++_pumpExceptionCount <= 3) Telemetry.TrackExceptionNoThrow(ex, "BranchProgressDialog.ApplySnapshot.Pump #" + _pumpExceptionCount);
            }
        }

        /// <summary>
        /// Checked in priority order. An error less than 15 s old shows red. Otherwise a response,
        /// or failing that a request, less than 5 s old shows green. Otherwise the dot is gray and
        /// the label shows the last message, or "idle".
        /// </summary>
        private void UpdateNetwork(ProgressSessionSnapshot snapshot)
        {
            DateTime now = DateTime.UtcNow;
            if (snapshot.LastNetworkErrorUtc.HasValue && (now - snapshot.LastNetworkErrorUtc.Value).TotalSeconds < 15)
            {
                _networkDot.BackColor = ErrorRed;
                _network.Text = "Network:    error " + AgeText(now, snapshot.LastNetworkErrorUtc.Value);
                return;
            }
            DateTime? lastEvent = snapshot.LastNetworkResponseUtc ?? snapshot.LastNetworkRequestUtc;
            if (lastEvent.HasValue && (now - lastEvent.Value).TotalSeconds < 5)
            {
                _networkDot.BackColor = SuccessGreen;
                _network.Text = "Network:    active " + AgeText(now, lastEvent.Value);
                return;
            }
            _networkDot.BackColor = IdleGray;
            _network.Text = string.IsNullOrWhiteSpace(snapshot.LastNetworkMessage) ? "Network:    idle" : "Network:    " + snapshot.LastNetworkMessage;
        }

        private static string AgeText(DateTime nowUtc, DateTime eventUtc)
        {
            // Clamped at zero so clock skew never shows a negative age. For example, 3.24 s gives
            // "(3.2s ago)" and 12.6 s gives "(13s ago)".
            double age = Math.Max(0, (nowUtc - eventUtc).TotalSeconds);
            return "(" + (age < 10 ? age.ToString("0.0") : age.ToString("0")) + "s ago)";
        }

        private static string FormatDuration(double seconds)
        {
            // NaN, infinite or negative input is shown as zero.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // Hours appear only at one hour or more. For example, 3725 s gives "1:02:05" and 125 s
            // gives "02:05".
            return span.TotalHours >= 1 ? ((int)span.TotalHours).ToString("0") + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00")
                : span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed with the control so ticks stop after disposal.
            if (disposing) _refreshTimer?.Dispose();
            base.Dispose(disposing);
        }
    }
}
