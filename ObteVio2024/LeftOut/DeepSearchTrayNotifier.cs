/*
 * Shows a deep search result as an AutoCAD status bar tray icon with an information bubble, and
 * opens DeepSearchStatusForm from either one. ShowImprovedBubble stores the context and result in
 * static fields and subscribes a handler to the application's Idle event. OnIdle removes that
 * handler, reads the stored pair, creates the tray item on first use, shows the bubble, writes a
 * command-line message and sends a telemetry event. A mouse-down on the tray icon or a click on
 * the bubble's hyperlink opens the status form as a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Test1;

namespace ObteVio
{
    /// <summary>
    /// Manages the AutoCAD system tray icon and informational bubble for deep-search results.
    /// Uses TrayItemBubbleWindow with mouse-click callback.
    /// </summary>
    internal static class DeepSearchTrayNotifier
    {
        /// <summary>
        /// Created once by EnsureTrayItem and then reused for every later bubble.
        /// </summary>
        private static global::Autodesk.AutoCAD.Windows.TrayItem _trayItem;
        /// <summary>
        /// A later call to ShowImprovedBubble replaces these two fields, so the Idle handler shows
        /// whichever pair was stored last.
        /// </summary>
        private static DeepSearchContext _pendingContext;
        private static DeepSearchResult _pendingResult;

        /// <summary>
        /// Show an informational tray bubble advising the user an improved layout was found.
        /// Clicking the bubble or the tray icon opens the review form.
        /// </summary>
        public static void ShowImprovedBubble(DeepSearchContext context, DeepSearchResult result)
        {
            _pendingContext = context;
            _pendingResult = result;
            try
            {
                // Defer to next Idle so the polling thread has fully returned before we
                // touch Application.StatusBar / trigger the tray
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            }
            catch (Exception)
            {
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // The handler removes itself first, so each subscription shows at most one bubble.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;

            // Capture pending state
            var context = _pendingContext;
            var result = _pendingResult;
            // Without both a context and a result there is nothing to report, so no bubble or
            // message is produced.
            if (context == null || result == null)
                return;

            try
            {
                EnsureTrayItem();

                double scoreImprovement = result.Improvement;
                // Two decimals, so an improvement of 3.456 is shown as "3.46".
                string displayPercent = scoreImprovement.ToString("F2");

                var bubble = new TrayItemBubbleWindow();
                bubble.IconType = IconType.Information;
                bubble.Title = "Improved Stringing Found";
                bubble.Text = $"A better solution was found ({result.SolutionsEvaluated} solutions tested, +{displayPercent}% quality). Click to review.";
                bubble.HyperLink = "Review changes";
                bubble.Closed += OnBubbleClosed;

                _trayItem.ShowBubbleWindow(bubble);

                WriteToCommandLine($"Deep search found an improved stringing solution (+{displayPercent}% quality, {result.SolutionsEvaluated} solutions tested). Click the tray icon to review.");

                Test1.Telemetry.Telemetry.TrackEvent(
                    "DeepSearchImprovedFound",
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["job_id"] = result.JobId,
                        ["score_improvement"] = displayPercent,
                        ["solutions_evaluated"] = result.SolutionsEvaluated.ToString(),
                        ["drawing"] = context.DrawingName ?? ""
                    });
            }
            catch (Exception)
            {
                // Tray notification failed — log only
                WriteToCommandLine("Deep search found an improved stringing solution. Click the tray icon to review.");
            }
        }

        /// <summary>
        /// The tray item is created lazily and only once, so the MouseDown handler and the status
        /// bar entry are added a single time however many bubbles follow.
        /// </summary>
        private static void EnsureTrayItem()
        {
            if (_trayItem != null)
                return;

            _trayItem = new global::Autodesk.AutoCAD.Windows.TrayItem();
            _trayItem.ToolTipText = "Panel Layout Tools - Improved stringing available. Click to review.";
            _trayItem.Visible = true;

            _trayItem.MouseDown += OnTrayItemClicked;

            try
            {
                // The icon is loaded from BranchSettings' form resources. If that fails, the tray
                // item keeps its default icon.
                var resources = new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings));
                var icon = resources.GetObject("$this.Icon") as Icon;
                if (icon != null) _trayItem.Icon = icon;
            }
            catch { }

            Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Add(_trayItem);
        }

        private static void OnTrayItemClicked(object sender, StatusBarMouseDownEventArgs e)
        {
            // Runs on a mouse-down with any mouse button.
            ShowStatusForm();
        }

        private static void OnBubbleClosed(object sender, TrayItemBubbleWindowClosedEventArgs e)
        {
            // Unsubscribe to avoid memory leak
            var bubble = sender as TrayItemBubbleWindow;
            if (bubble != null)
                bubble.Closed -= OnBubbleClosed;

            // When the user clicked the link, open the status form (which shows all sessions)
            if (e.CloseReason == TrayItemBubbleWindowCloseReason.HyperlinkClicked)
            {
                ShowStatusForm();
            }
            // Otherwise, bubble was dismissed or timed out — ignore
        }

        private static void ShowStatusForm()
        {
            try
            {
                // Open the deep search status form (shows all accumulated sessions)
                var form = new DeepSearchStatusForm();
                // Opens as an AutoCAD modal dialog. Exceptions are swallowed, so a failure to open
                // shows nothing.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Unlike the status form's version, this defers the write to the next Idle event. The
        /// handler is declared null first so the delegate can refer to itself when it unsubscribes
        /// after one run.
        /// </summary>
        private static void WriteToCommandLine(string message)
        {
            try
            {
                string msg = message;
                EventHandler handler = null;
                handler = delegate(object sender, EventArgs e)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    var ed = doc?.Editor;
                    if (ed == null) return;
                    ed.WriteMessage($"\n{msg}\n");
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
            }
            catch { }
        }
    }
}
