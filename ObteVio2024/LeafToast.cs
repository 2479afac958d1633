/*
 * Shows command outcomes as small toast windows that do not take focus, placed near the
 * bottom-right of the AutoCAD main window. Show queues an outcome and subscribes to
 * Application.Idle once. The idle handler unsubscribes itself and drains the queue. Each toast
 * shown replaces the open one, so if several outcomes queue up, only the last stays visible.
 * LeafToastForm draws the status edge, glyph, title, one-line summary, a Details link and an
 * optional button that sends the suggested command. Outcomes that did not fail close themselves
 * after a delay, while failures stay until closed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsColor = System.Drawing.Color;

namespace ObteVio
{
    internal static class LeafToast
    {
        /// <summary>
        /// Sync guards Pending and _idleHooked. _activeToast is touched only in ShowNow and in that
        /// toast's close handler, not under the lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Queue<CommandOutcome> Pending = new Queue<CommandOutcome>();
        /// <summary>
        /// This flag stays true from the first enqueue until a drain finds the queue empty, so
        /// repeated Show calls share one Idle subscription.
        /// </summary>
        private static bool _idleHooked;
        private static LeafToastForm? _activeToast;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Reads the window's outer rectangle in screen coordinates, used to place the toast.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        public static void Show(CommandOutcome outcome)
        {
            if (outcome is null) return;
            outcome.EnsureCollections();
            // Outcomes with neither a command name nor a title are dropped without being shown.
            if (string.IsNullOrWhiteSpace(outcome.CommandName) && string.IsNullOrWhiteSpace(outcome.Title)) return;

            lock (Sync)
            {
                Pending.Enqueue(outcome);
                // Only the first caller subscribes; later callers just enqueue and rely on the
                // pending drain.
                if (_idleHooked) return;
                _idleHooked = true;
            }

            // The subscription happens outside the lock. If it throws, the queue is drained on
            // this thread at once, so outcomes are not stranded with the flag stuck true.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            }
            catch
            {
                DrainPending();
            }
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            try
            {
                // Unsubscribing first makes each subscription fire only once. A later Show after
                // the drain can subscribe again.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            }
            catch
            {
                // Ignore
            }

            DrainPending();
        }

        private static void DrainPending()
        {
            // Only queue access is locked, and ShowNow runs outside the lock. Because the flag is
            // cleared under the same lock as the empty check, an outcome enqueued concurrently is
            // either dequeued by this loop or starts a fresh subscription.
            for (; ; )
            {
                CommandOutcome? outcome;
                lock (Sync)
                {
                    if (Pending.Count == 0)
                    {
                        _idleHooked = false;
                        break;
                    }
                    outcome = Pending.Dequeue();
                }

                ShowNow(outcome);
            }
        }

        private static void ShowNow(CommandOutcome outcome)
        {
            try
            {
                // Only one toast is visible at a time; the previous one is closed before the next
                // is built.
                if (_activeToast is not null && !_activeToast.IsDisposed) _activeToast.Close();
                var toast = new LeafToastForm(outcome);
                PositionNearAutoCAD(toast);
                // Comparing against the sender means a close event from a toast that was already
                // replaced cannot clear the newer toast's reference.
                toast.FormClosed += (s, e) => { if (_activeToast == s) _activeToast = null; };
                _activeToast = toast;
                // With a handle, the toast is owned by the AutoCAD window; otherwise it is shown
                // unowned.
                var owner = GetAutoCADHandle();
                if (owner != IntPtr.Zero)
                {
                    toast.Show(new WindowHandle(owner));
                }
                else
                {
                    toast.Show();
                }
            }
            catch (System.Exception ex)
            {
                // Display failures are only echoed to the command line, and any error in reporting
                // them is swallowed.
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor?.WriteMessage($"\nBranch notification failed: {ex.Message}");
                }
                catch { }
            }
        }

        internal static void RunSuggestedCommand(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName)) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space ends the command input, so the name runs as if typed and
                // entered.
                doc?.SendStringToExecute($"{commandName.Trim()} ", true, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Lets a raw window handle serve as the owner argument of Form.Show.
        /// </summary>
        private sealed class WindowHandle : IWin32Window
        {
            public WindowHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        private static void PositionNearAutoCAD(Form form)
        {
            System.Drawing.Rectangle parentRect = System.Drawing.Rectangle.Empty;
            var hwnd = GetAutoCADHandle();
            if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out RECT rect))
            {
                parentRect = System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }

            // If no usable rectangle was read, the working area of the screen chosen by
            // Screen.FromHandle is used instead.
            if (parentRect.Width <= 0 || parentRect.Height <= 0)
            {
                parentRect = Screen.FromHandle(hwnd).WorkingArea;
            }

            System.Drawing.Rectangle screen = Screen.FromRectangle(parentRect).WorkingArea;
            // Inset 24 pixels from the nearer of the window edge and the screen edge. For example,
            // a window and screen both ending at x 1920 with a 390-wide form give x = 1506. The
            // two Max calls keep the form from starting past the top or left edge.
            int x = Math.Min(parentRect.Right, screen.Right) - form.Width - 24;
            int y = Math.Min(parentRect.Bottom, screen.Bottom) - form.Height - 24;
            x = Math.Max(screen.Left + 24, x);
            y = Math.Max(screen.Top + 24, y);

            // Manual is required, or the Location set here would be ignored when the form is
            // shown.
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(x, y);
        }

        private static IntPtr GetAutoCADHandle()
        {
            try
            {
                var window = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                // Any failure yields zero, which callers treat as having no owner window.
                return window?.Handle ?? IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }

    internal sealed class LeafToastForm : Form
    {
        private const int ToastWidth = 390;
        private const int ToastHeight = 148;
        private const int AutoDismissMs = 8000;

        private static readonly WinFormsColor TextPrimary = WinFormsColor.FromArgb(28, 31, 35);
        private static readonly WinFormsColor TextSecondary = WinFormsColor.FromArgb(83, 88, 96);
        private static readonly WinFormsColor BorderColor = WinFormsColor.FromArgb(210, 215, 222);
        private static readonly WinFormsColor Surface = WinFormsColor.White;

        private readonly CommandOutcome _outcome;
        private readonly Timer _dismissTimer;

        public LeafToastForm(CommandOutcome outcome)
        {
            // A null outcome becomes a generic failure, so it also never auto-dismisses.
            _outcome = outcome ?? CommandOutcome.Failure("Command", "Command did not complete.");
            _outcome.EnsureCollections();
            // Layout values are written for 96 DPI and scaled to the actual DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = Surface;
            ClientSize = new Size(ToastWidth, ToastHeight);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = false;
            Font = new Font("Segoe UI", 9f);
            Padding = new Padding(0);

            BuildUi();

            // Failed outcomes get no timer, so _dismissTimer stays null; that is why later uses go
            // through ?..
            if (_outcome.Status != CommandStatus.Failed)
            {
                _dismissTimer = new Timer { Interval = AutoDismissMs };
                _dismissTimer.Tick += (s, e) =>
                {
                    // The timer is stopped before closing so it cannot tick a second time.
                    _dismissTimer.Stop();
                    Close();
                };
                _dismissTimer.Start();
            }
        }

        /// <summary>
        /// Together with the extended styles below, showing the toast leaves focus where it was,
        /// and the tool-window style keeps it out of the taskbar and task switcher.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */;
                return cp;
            }
        }

        private void BuildUi()
        {
            // A docked colored strip along the left marks the status; the same color is used for
            // the glyph and the action button.
            var edge = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = StatusColor(_outcome.Status) };
            Controls.Add(edge);

            var close = new Button
            {
                Text = "X",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(26, 24),
                Location = new Point(ClientSize.Width - 34, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = WinFormsColor.Transparent,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => Close();
            Controls.Add(close);

            var icon = new Label
            {
                Text = StatusGlyph(_outcome.Status),
                Font = new Font("Segoe UI Symbol", 18f, FontStyle.Bold),
                ForeColor = StatusColor(_outcome.Status),
                Location = new Point(20, 18),
                Size = new Size(32, 34),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(icon);

            var title = new Label
            {
                Text = _outcome.Title ?? _outcome.CommandName ?? "Command outcome",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(58, 16),
                Size = new Size(ClientSize.Width - 104, 42),
                AutoEllipsis = true
            };
            Controls.Add(title);

            var summary = BuildSummaryText(_outcome);
            var summaryLabel = new Label
            {
                Text = summary,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Location = new Point(58, 62),
                Size = new Size(ClientSize.Width - 78, 42),
                AutoEllipsis = true
            };
            Controls.Add(summaryLabel);

            var details = new Label
            {
                Text = "Details",
                Font = new Font("Segoe UI", 9f, FontStyle.Underline),
                ForeColor = WinFormsColor.FromArgb(0, 102, 204),
                Location = new Point(58, 116),
                Size = new Size(70, 22),
                Cursor = Cursors.Hand
            };
            Controls.Add(details);

            // The action button appears only when the outcome names a next command, and clicking
            // it also closes the toast.
            if (!string.IsNullOrWhiteSpace(_outcome.SuggestedNextCommand))
            {
                var retry = new Button
                {
                    Text = SuggestedButtonText(_outcome.SuggestedNextCommand),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = WinFormsColor.White,
                    BackColor = StatusColor(_outcome.Status),
                    Size = new Size(150, 28),
                    Location = new Point(ClientSize.Width - 170, 110),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                    Cursor = Cursors.Hand
                };
                retry.FlatAppearance.BorderSize = 0;
                retry.Click += (s, e) =>
                {
                    LeafToast.RunSuggestedCommand(_outcome.SuggestedNextCommand!);
                    Close();
                };
                Controls.Add(retry);
            }

            // Every child control except buttons, searched recursively, opens the details. The
            // form's own surface is not wired, so clicking empty space does nothing.
            AddOpenDetailsHandlers(this, close);

            // With no system border, a one-pixel frame is painted by hand.
            Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor, 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        private void OpenDetails()
        {
            try
            {
                var details = new LeafToastDetailsForm(_outcome);
                details.StartPosition = FormStartPosition.Manual;
                // Details open 10 pixels above the toast, left-aligned with it, with coordinates
                // clamped to zero or more.
                details.Location = new Point(Math.Max(0, Location.X), Math.Max(0, Location.Y - details.Height - 10));
                // Auto-dismiss waits while the details are open and restarts once they close.
                _dismissTimer?.Stop();
                // The IsDisposed guard matters because the toast can be closed while the details
                // window is still open.
                details.FormClosed += (s, e) => { if (!IsDisposed) _dismissTimer?.Start(); };
                details.Show(this);
            }
            catch { }
        }

        private static void AddOpenDetailsHandlers(Control root, Control closeButton)
        {
            foreach (Control child in root.Controls)
            {
                if (ReferenceEquals(child, closeButton) || child is Button) continue;
                child.Cursor = Cursors.Hand;
                // The form is resolved from the sender at click time, so the static helper holds
                // no reference to any toast.
                child.Click += (s, e) => (((Control?)s)?.FindForm() as LeafToastForm)?.OpenDetails();
                AddOpenDetailsHandlers(child, closeButton);
            }
        }

        private static string BuildSummaryText(CommandOutcome? outcome)
        {
            if (outcome is null) return "";
            // The summary shows the first warning if there is one. Otherwise it shows the first
            // line of the trimmed detail, so "Drew 12 cells\r\nmore" gives "Drew 12 cells", and
            // otherwise it is empty.
            if (outcome.Warnings is not null && outcome.Warnings.Count > 0) return outcome.Warnings[0];
            if (!string.IsNullOrWhiteSpace(outcome.Detail))
            {
                string detail = outcome.Detail.Trim();
                int lineBreak = detail.IndexOfAny(new[] { '\r', '\n' });
                return lineBreak >= 0 ? detail.Substring(0, lineBreak) : detail;
            }
            return "";
        }

        private static string StatusGlyph(CommandStatus status)
        {
            // Any status other than Succeeded or Partial, Failed included, gets the cross glyph.
            return status switch
            {
                CommandStatus.Succeeded => "✓",
                CommandStatus.Partial => "⚠",
                _ => "✗"
            };
        }

        private static WinFormsColor StatusColor(CommandStatus status)
        {
            return status switch
            {
                CommandStatus.Succeeded => ZalvaBex.GreenOnLight,
                CommandStatus.Partial => WinFormsColor.FromArgb(184, 106, 0),
                _ => WinFormsColor.FromArgb(196, 43, 28)
            };
        }

        private static string SuggestedButtonText(string commandName)
        {
            // Only an exact, untrimmed LEAFTOPO (case ignored) gets the Retry label; every other
            // name is trimmed and prefixed with Run.
            if (string.Equals(commandName, "LEAFTOPO", StringComparison.OrdinalIgnoreCase))
                return "Retry LEAFTOPO";
            return $"Run {commandName.Trim()}";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer exists only for outcomes that did not fail, hence the null-conditional
            // stop and dispose.
            _dismissTimer?.Stop();
            _dismissTimer?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
