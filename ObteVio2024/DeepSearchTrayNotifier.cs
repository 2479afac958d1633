/*
 * Shows a tray bubble and a command-line message when a deep search reports an improved result,
 * and defers all of this UI work to AutoCAD's Idle event. ShowImprovedBubble stores the context
 * and result in static fields and subscribes OnIdle. OnIdle unsubscribes itself, reads those
 * fields, creates the tray item on first use, shows the bubble, echoes a message and records
 * telemetry. Clicking the tray icon, or the bubble's hyperlink, opens the status form modally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Test1.Telemetry;
// AcApplication = AutoCAD app wrapper
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    internal static class DeepSearchTrayNotifier
    {
        /// <summary>
        /// Null until the first bubble is shown, then created by EnsureTrayItem and reused for
        /// every later notification.
        /// </summary>
        private static TrayItem _trayItem;

        // Pending notification data (set before posting to Application.Idle)
        private static DeepSearchContext _pendingContext;
        /// <summary>
        /// Only one pending pair is held, so a second call before Idle fires overwrites the first
        /// call's context and result.
        /// </summary>
        private static DeepSearchResult _pendingResult;

        /// <summary>
        /// Show an improved tray bubble notification. Post to Application.Idle because tray
        /// APIs must run on the main thread, and the caller may be on a background thread.
        /// </summary>
        public static void ShowImprovedBubble(DeepSearchContext context, DeepSearchResult result)
        {
            // The fields are set before subscribing, so OnIdle always finds them filled when it
            // runs.
            _pendingContext = context;
            _pendingResult = result;

            try
            {
                AcApplication.Idle += OnIdle;
            }
            catch (Exception)
            {
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per subscription instead of on every
            // idle tick.
            AcApplication.Idle -= OnIdle;
            var context = _pendingContext;
            var result = _pendingResult;
            if (context == null || result == null) return;

            try
            {
                EnsureTrayItem();

                double improvement = result.Improvement;
                // "F2" rounds to two decimals, so 3.456 becomes "3.46". The value is shown with
                // "+" and "%" as it stands, with no scaling.
                string pctImprovement = improvement.ToString("F2");

                var bubble = new TrayItemBubbleWindow();
                bubble.IconType = IconType.Information;
                bubble.Title = "Improved Stringing Found";
                bubble.Text = string.Format(
                    "A better solution was found ({0} solutions tested, +{1}% quality). Click to review.",
                    result.SolutionsEvaluated,
                    pctImprovement);
                bubble.HyperLink = "Review changes";
                // This handler is detached again in OnBubbleClosed.
                bubble.Closed += OnBubbleClosed;

                _trayItem.ShowBubbleWindow(bubble);

                // Write to command line
                WriteToCommandLine(string.Format(
                    "Deep search found an improved stringing solution (+{0}% quality, {1} solutions tested). Click the tray icon to review.",
                    pctImprovement,
                    result.SolutionsEvaluated));

                // Telemetry
                Telemetry.TrackEvent("DeepSearchImprovedFound", new Dictionary<string, string>
                {
                    { "job_id", result.JobId },
                    { "score_improvement", pctImprovement },
                    { "solutions_evaluated", result.SolutionsEvaluated.ToString() },
                    { "drawing", context.DrawingName ?? "" }
                });
            }
            catch (Exception)
            {
                // Non-fatal — log to command line if tray fails
                WriteToCommandLine("Deep search found an improved stringing solution. Click the tray icon to review.");
            }
        }

        private static void EnsureTrayItem()
        {
            // Repeat calls return here, so only one tray item is ever added to the status bar.
            if (_trayItem != null)
                return;

            _trayItem = new TrayItem();
            _trayItem.ToolTipText = "Leaf Automation - Improved stringing available. Click to review.";
            _trayItem.Visible = true;

            // Set an icon
            try
            {
                // The icon comes from the resources of BranchSettings. If loading fails, the tray
                // item keeps its default icon and is still added.
                var icon =
                    new ComponentResourceManager(typeof(BranchSettings))
                    .GetObject("$this.Icon") as Icon;
                if (icon != null)
                    _trayItem.Icon = icon;
            }
            catch { }

            _trayItem.MouseDown += OnTrayItemClicked;
            // The click handler is wired before the item becomes reachable in the status bar.
            AcApplication.StatusBar.TrayItems.Add(_trayItem);
        }

        private static void OnTrayItemClicked(object sender, StatusBarMouseDownEventArgs e)
        {
            ShowStatusForm();
        }

        private static void OnBubbleClosed(object sender, TrayItemBubbleWindowClosedEventArgs e)
        {
            var bubble = sender as TrayItemBubbleWindow;
            // Detaching here leaves no subscription on a bubble that has already closed.
            if (bubble != null)
                bubble.Closed -= OnBubbleClosed;

            // Open the status form only when the user clicked the bubble's hyperlink
            if (e.CloseReason == TrayItemBubbleWindowCloseReason.HyperlinkClicked)
                ShowStatusForm();
        }

        private static void ShowStatusForm()
        {
            try
            {
                // A new form instance is created for each click.
                var form = new DeepSearchStatusForm();
                // Use ShowModalDialog so the form integrates with AutoCAD's dialog owner chain.
                AcApplication.ShowModalDialog(form);
            }
            catch (Exception)
            {
                // Non-fatal
            }
        }

        private static void WriteToCommandLine(string message)
        {
            try
            {
                // Post to Application.Idle — Editor.WriteMessage must run on the main AutoCAD thread
                EventHandler handler = null;
                // The handler is declared as null first so the lambda can refer to itself and
                // unsubscribe after its one run.
                handler = (s, e) =>
                {
                    AcApplication.Idle -= handler;
                    Editor ed = AcApplication.DocumentManager.MdiActiveDocument?.Editor;
                    // If no drawing is active, the message is dropped silently.
                    if (ed == null) return;
                    // The surrounding newlines put the message on its own command-line line.
                    ed.WriteMessage("\n" + message + "\n");
                };
                AcApplication.Idle += handler;
            }
            catch { }
        }
    }
}
