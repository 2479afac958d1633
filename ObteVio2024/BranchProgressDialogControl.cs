/*
 * A WinForms panel that shows the live state of a ProgressSession: a headline, the phase, a
 * progress bar or a blinking dot when the step count is unknown, elapsed and remaining time, a
 * detail line, a network status line with a coloured dot, an optional action link and a Cancel
 * button. Bind attaches a session and starts a one-second timer whose ticks call
 * UpdateFromSession. Each refresh reads one snapshot and rewrites every control from it. Both
 * methods may be called from any thread, because off the UI thread they requeue themselves with
 * BeginInvoke. Clicks on the link and the button are passed back to the bound session.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
  internal sealed class BranchProgressDialogControl : UserControl
  {
    private static readonly Color TextPrimary     = Color.FromArgb( 30,  34,  40);
    private static readonly Color TextSecondary   = Color.FromArgb( 84,  91,  99);
    private static readonly Color BranchBlue      = Color.FromArgb(  0, 120, 215);
    private static readonly Color BorderGray      = Color.FromArgb(210, 215, 222);
    private static readonly Color SuccessGreen    = ZalvaBex.GreenOnLight;
    private static readonly Color ErrorRed        = Color.FromArgb(196,  43,  28);
    private static readonly Color IdleGray        = Color.FromArgb(150, 155, 162);

    private readonly Label _headline;
    private readonly Label _phase;
    private readonly Panel _phaseDot;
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
    /// Counts exceptions thrown by Application.DoEvents in UpdateFromSession, so that only the
    /// first three are sent to telemetry.
    /// </summary>
    private int _pumpExceptionCount;

    internal BranchProgressDialogControl()
    {
      Dock      = DockStyle.Fill;
      BackColor = Color.White;
      Font      = new Font("Segoe UI", 9F);
      Padding   = new Padding(14);

      _headline = new Label
      {
        Location   = new Point(14, 14),
        Size       = new Size(395, 28),
        Anchor     = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        Font       = new Font("Segoe UI", 10.5F, FontStyle.Bold),
        ForeColor  = TextPrimary,
        AutoEllipsis = true
      };
      Controls.Add(_headline);

      _phase = new Label
      {
        Location  = new Point(14, 50),
        Size      = new Size(395, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        ForeColor = TextPrimary,
        AutoEllipsis = true
      };
      Controls.Add(_phase);

      // The dot overlaps the left end of _phase and is brought to the front so it paints above the
      // label. UpdateFromSession shows it only when there is no step count, and then moves the
      // label right to clear it.
      _phaseDot = new Panel
      {
        Location  = new Point(14, 57),
        Size      = new Size(10, 10),
        BackColor = BranchBlue,
        Visible   = false
      };
      Controls.Add(_phaseDot);
      _phaseDot.BringToFront();

      // The 0..1000 range gives tenth-of-a-percent resolution, because UpdateFromSession scales
      // the step ratio by 1000.
      _progress = new ProgressBar
      {
        Location = new Point(14, 82),
        Size     = new Size(318, 20),
        Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        Minimum  = 0,
        Maximum  = 1000
      };
      Controls.Add(_progress);

      _percent = new Label
      {
        Location  = new Point(340, 80),
        Size      = new Size(68, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Right,
        TextAlign = ContentAlignment.MiddleRight,
        ForeColor = TextSecondary
      };
      Controls.Add(_percent);

      _timing = new Label
      {
        Location  = new Point(14, 116),
        Size      = new Size(395, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        ForeColor = TextSecondary,
        AutoEllipsis = true
      };
      Controls.Add(_timing);

      _detail = new Label
      {
        Location  = new Point(14, 142),
        Size      = new Size(395, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        ForeColor = TextSecondary,
        AutoEllipsis = true
      };
      Controls.Add(_detail);

      _network = new Label
      {
        Location  = new Point(14, 176),
        Size      = new Size(395, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        ForeColor = TextSecondary,
        AutoEllipsis = true
      };
      Controls.Add(_network);

      // Placed over the network label and brought to the front so the label does not hide it.
      // UpdateNetwork recolours it on each refresh.
      _networkDot = new Panel
      {
        Location  = new Point(74, 183),
        Size      = new Size(10, 10),
        BackColor = IdleGray
      };
      Controls.Add(_networkDot);
      _networkDot.BringToFront();

      _actionLink = new LinkLabel
      {
        Location  = new Point(14, 208),
        Size      = new Size(210, 24),
        Anchor    = AnchorStyles.Top | AnchorStyles.Left,
        LinkColor = BranchBlue,
        Visible   = false
      };
      // The null-conditional makes clicks do nothing before Bind or after Bind(null).
      _actionLink.LinkClicked += (s, e) => Session?.InvokeActionLink();
      Controls.Add(_actionLink);

      _cancelButton = new Button
      {
        Text      = "Cancel",
        Size      = new Size(92, 30),
        Location  = new Point(316, 204),
        Anchor    = AnchorStyles.Top | AnchorStyles.Right,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = TextPrimary,
        Cursor    = Cursors.Hand
      };
      _cancelButton.FlatAppearance.BorderColor = BorderGray;
      // Disables the button at once so repeated clicks do not repeat the request. The next
      // UpdateFromSession sets Enabled and Text again from the snapshot's CanCancel and
      // CancelRequested.
      _cancelButton.Click += (s, e) =>
      {
        Session?.RequestCancel();
        _cancelButton.Enabled = false;
        _cancelButton.Text    = "Canceling";
      };
      Controls.Add(_cancelButton);

      // Draws a one-pixel separator along the top edge of the control.
      Paint += (s, e) =>
      {
        using (var pen = new Pen(BorderGray, 1F))
        {
          e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        }
      };

      // A WinForms timer ticks on the UI thread. It keeps the elapsed time, the blinking dot and
      // the network ages moving even when nothing else calls UpdateFromSession.
      _refreshTimer = new Timer { Interval = 1000 };
      _refreshTimer.Tick += (s, e) =>
      {
        if (Session != null) UpdateFromSession(Session);
      };
    }

    internal ProgressSession Session { get; private set; }

    /// <summary>
    /// Replaces the bound session, and passing null stops the timer. Off the UI thread the call is
    /// queued, and if queuing throws, the bind is silently dropped.
    /// </summary>
    internal void Bind(ProgressSession session)
    {
      if (InvokeRequired)
      {
        try { BeginInvoke(new Action(() => Bind(session))); }
        catch { }
        return;
      }

      Session = session;
      if (session == null)
      {
        _refreshTimer.Stop();
        return;
      }

      // Refreshes once immediately so the display does not wait up to a second for the first tick.
      _refreshTimer.Start();
      UpdateFromSession(session);
    }

    internal void UpdateFromSession(ProgressSession session)
    {
      if (session == null) return;
      if (InvokeRequired)
      {
        try { BeginInvoke(new Action(() => UpdateFromSession(session))); }
        catch { }
        return;
      }

      var snapshot = session.GetSnapshot();
      _headline.Text = snapshot.Headline;
      _phase.Text    = snapshot.CurrentPhase;
      _detail.Text   = snapshot.Detail;

      if (snapshot.TotalSteps > 0)
      {
        _progress.Visible = true;
        _phaseDot.Visible = false;
        _phase.Left       = 14;
        _phase.Width      = _headline.Width;
        _progress.Style   = ProgressBarStyle.Continuous;
        _progress.MarqueeAnimationSpeed = 0;
        // The ratio is clamped to 0..1, so a CurrentStep past TotalSteps shows full. For example,
        // 7 of 9 gives ratio 0.7778, value 778 and text "78%".
        double ratio = Math.Max(0.0, Math.Min(1.0, (double)snapshot.CurrentStep / snapshot.TotalSteps));
        int value = (int)Math.Round(ratio * 1000.0);
        // Clamped again against the bar's own range, since ProgressBar.Value throws outside
        // Minimum..Maximum.
        _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, value));
        // Math.Round uses round-half-to-even, so a value of 125 gives 12.5, which shows as "12%".
        _percent.Text = Math.Round(value / 10.0).ToString("0") + "%";
      }
      else
      {
        _progress.Visible = false;
        _phaseDot.Visible = true;
        // With no step count, the dot alternates between blue and gray on even and odd whole
        // elapsed seconds. With the one-second timer this makes it blink. It stays gray once
        // cancel has been requested.
        _phaseDot.BackColor = snapshot.CancelRequested
          ? IdleGray
          : (((int)snapshot.ElapsedSeconds % 2) == 0 ? BranchBlue : IdleGray);
        // Shifts the phase text 16 px to the right and narrows it by the same amount, so it clears
        // the 10 px dot at x=14.
        _phase.Left = 30;
        _phase.Width = Math.Max(0, _headline.Width - 16);
        _percent.Text = "";
      }

      // A remaining-time estimate is shown only once at least one step is done. With no step
      // count, only the elapsed time is shown.
      string eta = snapshot.TotalSteps > 0 && snapshot.CurrentStep > 0
        ? "~" + FormatDuration(snapshot.EstimatedRemainingSeconds) + " remaining"
        : "estimating";
      _timing.Text = snapshot.TotalSteps > 0
        ? FormatDuration(snapshot.ElapsedSeconds) + " elapsed  |  " + eta
        : FormatDuration(snapshot.ElapsedSeconds) + " elapsed";

      // Text and Enabled are reset from the snapshot on every refresh, which overrides whatever
      // the click handler set.
      _cancelButton.Visible = snapshot.CanCancel;
      _cancelButton.Enabled = snapshot.CanCancel && !snapshot.CancelRequested;
      _cancelButton.Text    = snapshot.CancelRequested ? "Canceling" : "Cancel";

      bool hasLink = !string.IsNullOrWhiteSpace(snapshot.ActionLinkText);
      _actionLink.Visible = hasLink;
      _actionLink.Text    = snapshot.ActionLinkText;

      UpdateNetwork(snapshot);

      // DoEvents processes pending window messages so the new values can paint. Any exception it
      // throws is counted and reported at most three times, and is never rethrown.
      try { Application.DoEvents(); }
      catch (Exception ex)
      {
        if (++_pumpExceptionCount <= 3)
          Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "BranchProgressDialog.ApplySnapshot.Pump #" + _pumpExceptionCount);
      }
    }

    /// <summary>
    /// An error within the last 15 s takes priority over activity within the last 5 s. Otherwise
    /// the line shows the last message, or "idle". If a response time exists, it is used even when
    /// the request time is newer. For example, an error 20 s ago and a response 3 s ago give a
    /// green dot and "active (3.0s ago)".
    /// </summary>
    private void UpdateNetwork(ProgressSessionSnapshot snapshot)
    {
      DateTime nowUtc = DateTime.UtcNow;
      DateTime? lastErrorUtc = snapshot.LastNetworkErrorUtc;
      if (lastErrorUtc.HasValue && (nowUtc - lastErrorUtc.Value).TotalSeconds < 15.0)
      {
        _networkDot.BackColor = ErrorRed;
        _network.Text = "Network:    error " + AgeText(nowUtc, lastErrorUtc.Value);
      }
      else
      {
        DateTime? lastNetworkUtc = snapshot.LastNetworkResponseUtc ?? snapshot.LastNetworkRequestUtc;
        if (lastNetworkUtc.HasValue && (nowUtc - lastNetworkUtc.Value).TotalSeconds < 5.0)
        {
          _networkDot.BackColor = SuccessGreen;
          _network.Text = "Network:    active " + AgeText(nowUtc, lastNetworkUtc.Value);
        }
        else
        {
          _networkDot.BackColor = IdleGray;
          _network.Text = string.IsNullOrWhiteSpace(snapshot.LastNetworkMessage)
            ? "Network:    idle"
            : "Network:    " + snapshot.LastNetworkMessage;
        }
      }
    }

    /// <summary>
    /// Ages under 10 s show one decimal, as in "(3.4s ago)", and longer ages show whole seconds, as
    /// in "(12s ago)". A negative age is clamped to zero.
    /// </summary>
    private static string AgeText(DateTime nowUtc, DateTime eventUtc)
    {
      double age = Math.Max(0.0, (nowUtc - eventUtc).TotalSeconds);
      return age < 10.0 ? "(" + age.ToString("0.0") + "s ago)" : "(" + age.ToString("0") + "s ago)";
    }

    /// <summary>
    /// Gives mm:ss below one hour and total hours otherwise. For example, 3725 s gives "1:02:05"
    /// and 90000 s gives "25:00:00". NaN, infinity and negative values show "00:00".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
      if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0) seconds = 0.0;
      var ts = TimeSpan.FromSeconds(seconds);
      if (ts.TotalHours >= 1.0)
        return ((int)ts.TotalHours).ToString("0") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
      return ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
    }

    /// <summary>
    /// Disposes the refresh timer so it stops ticking. The child controls are disposed by the base
    /// class through Controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        _refreshTimer?.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
