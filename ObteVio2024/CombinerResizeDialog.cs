/*
 * Asks the resizer for a recommendation, shows the current layout, the recommendation and an
 * optional per-box plan as wrapped labels, then adds one button per available choice plus Cancel.
 * Each choice button sets a captured local and closes the modal dialog with OK, and any other
 * dialog result counts as cancelled. The returned size is the recommended size only for
 * ApplyRecommended; every other choice returns the current size unchanged. The two public entry
 * points differ only in which resizer method they call and whether a per-box plan is passed on.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Shows the current combiner (or string inverter) layout next to the catalog size the
    /// resizer recommends, and lets the user keep the size, take the recommendation, size each
    /// box to its own load (when a per-box plan is offered) or cancel. Returns the choice and the
    /// size it leaves in force.
    /// </summary>
    public static class CombinerResizeDialog
    {
        /// <summary>Box count follows the strings (ceiling of strings over size).</summary>
        public static (CombinerResizeChoice Choice, int NewSize) Prompt(string collectorLabel, int totalStrings, int currentSize)
        {
            // The clamp keeps a zero or negative size out of the resizer, but Show still gets the
            // unclamped currentSize, which the Keep button displays and non-apply choices return.
            ResizeRecommendation rec = CombinerBoxAutoResizer.Recommend(totalStrings, Math.Max(1, currentSize));
            return Show(collectorLabel, rec, currentSize, null);
        }

        /// <summary>The number of boxes is fixed; only their size may change.</summary>
        public static (CombinerResizeChoice Choice, int NewSize) PromptFixedCount(string collectorLabel, int totalStrings, int fixedCount,
            int currentSize, PerBoxSizingPlan perBoxPlan)
        {
            // Same clamping as in Prompt, applied to both the box count and the current size.
            ResizeRecommendation rec = CombinerBoxAutoResizer.RecommendForFixedCount(totalStrings, Math.Max(1, fixedCount), Math.Max(1, currentSize));
            return Show(collectorLabel, rec, currentSize, perBoxPlan);
        }

        private static (CombinerResizeChoice, int) Show(string label, ResizeRecommendation rec, int currentSize, PerBoxSizingPlan perBox)
        {
            label = string.IsNullOrWhiteSpace(label) ? "combiner box" : label;
            // Falls back to currentSize when there is no recommended option or its size is not
            // positive. The Apply button then fails the recommended-versus-current check below and
            // is not shown.
            int recommended = rec.Recommended?.SizePerBox > 0 ? rec.Recommended.SizePerBox : currentSize;
            using (var form = new Form
            {
                Text = "Resize " + label + "s",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
                // A maximum width of 460 with height 0 makes the label wrap at 460 pixels while
                // growing in height.
                layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = Describe("Current", label, rec.Current) });
                if (!rec.NoActionNeeded && rec.Recommended != null)
                    layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = Describe("Recommended", label, rec.Recommended) });
                // This label also appears when the plan is invalid, explaining why the per-box
                // button below is disabled.
                if (perBox != null && perBox.Assignments.Count > 0)
                    layout.Controls.Add(new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(460, 0),
                        Text = perBox.AllValid
                            ? string.Format(CultureInfo.InvariantCulture, "Per-box sizing: {0} size(s), {1} input position(s) saved.", perBox.DistinctSkuCount, perBox.InputPositionsSavedVsUniform)
                            : "Per-box sizing is not possible: a box carries more strings than the largest size."
                    });

                var buttons = new FlowLayoutPanel { AutoSize = true };
                // Stays Cancelled unless a choice button's Click handler runs.
                CombinerResizeChoice choice = CombinerResizeChoice.Cancelled;
                void Add(string text, CombinerResizeChoice value, bool enabled = true)
                {
                    // Setting DialogResult to OK makes the click close the dialog; the Click
                    // handler records the value before the modal call returns.
                    var b = new Button { Text = text, AutoSize = true, Enabled = enabled, DialogResult = DialogResult.OK };
                    b.Click += (s, e) => choice = value;
                    buttons.Controls.Add(b);
                }
                // For example, if current and recommended are both 12, no Apply button is offered.
                if (!rec.NoActionNeeded && recommended != currentSize)
                    Add(string.Format(CultureInfo.InvariantCulture, "Use {0} inputs", recommended), CombinerResizeChoice.ApplyRecommended);
                // The button is added whenever the plan has assignments but is enabled only when
                // every box fits.
                if (perBox != null && perBox.Assignments.Count > 0)
                    Add("Size each box", CombinerResizeChoice.ApplyPerBox, perBox.AllValid);
                Add(string.Format(CultureInfo.InvariantCulture, "Keep {0} inputs", currentSize), CombinerResizeChoice.KeepCurrent);
                var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(cancel);
                // Makes Escape act like the Cancel button.
                form.CancelButton = cancel;
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);

                // Closing by Cancel, Escape or the title bar gives a non-OK result and forces
                // Cancelled.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK)
                    choice = CombinerResizeChoice.Cancelled;
                return (choice, choice == CombinerResizeChoice.ApplyRecommended ? recommended : currentSize);
            }
        }

        private static string Describe(string title, string label, ResizeOption option)
        {
            if (option == null) return title + ": -";
            // Invariant culture fixes the number formatting, and F0 rounds both percentages to
            // whole numbers.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: {1} {2}(s) of {3} inputs, last box {4} string(s) ({5:F0}% full), least full {6:F0}%.",
                title, option.BoxCount, label, option.SizePerBox, option.LastBoxStrings, option.LastBoxFillPct, option.MinFillPct);
        }
    }
}
