/*
 * Asks CombinerInputPlanner for options and shows each one as a row, with the recommended row
 * preselected. The dialog is shown modally through AutoCAD, and the chosen row and string length
 * are then written into a result object that already holds the request's values. Nothing here
 * changes the drawing; the caller acts on Choice, StringsPerInput and ModulesPerString.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// LEAFCOMBINERAUTO's strings-per-input picker: lists the planner's options (strings per L2
    /// input, combiners needed, DC/AC ratio, whether a catalog box fits) with the recommended one
    /// selected, and lets the string length be changed. OK keeps the current option
    /// (KeepCurrent) or takes another (ApplyRecommended); closing it cancels.
    /// </summary>
    public static class CombinerInputPlanningDialog
    {
        public static CombinerInputPlanningResult Prompt(CombinerInputPlanRequest request, string inverterLabel, string moduleLabel)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            CombinerInputPlanRecommendation rec = CombinerInputPlanner.Recommend(request);
            // The result starts as Cancelled, holding the request's own values, so the early
            // return on cancel hands back the current strings-per-input and string length
            // unchanged.
            var result = new CombinerInputPlanningResult
            {
                Choice = CombinerResizeChoice.Cancelled,
                StringsPerInput = request.CurrentStringsPerInput,
                L2InverterName = request.L2InverterName,
                ModuleName = request.ModuleName,
                DcInputsPerL2 = request.DcInputsPerL2,
                ModulesPerString = request.ModulesPerString,
                ModulePmaxW = request.ModulePmaxW,
                TotalL2AcKw = request.TotalL2AcKw,
                TargetDcAcRatio = request.TargetDcAcRatio
            };

            using (var form = new Form
            {
                Text = "Combiner inputs",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
                layout.Controls.Add(new Label { AutoSize = true, Text = "L2 inverter: " + inverterLabel });
                layout.Controls.Add(new Label { AutoSize = true, Text = "Module: " + moduleLabel });
                var options = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Size = new Size(520, 180) };
                foreach (string h in new[] { "Strings / input", "Combiners", "Box inputs", "DC/AC", "Note" }) options.Columns.Add(h, 100);
                foreach (CombinerInputPlanOption o in rec.Options)
                {
                    CombinerInputPlan p = o.Plan;
                    // Each row's Tag holds its option object, so after OK the selected row maps
                    // straight back to its plan.
                    var item = new ListViewItem(p.StringsPerInput.ToString(CultureInfo.InvariantCulture)) { Tag = o };
                    item.SubItems.Add(p.RequiredCombinerCount.ToString(CultureInfo.InvariantCulture));
                    // A SKU of zero or less means no catalog box was found, and shows as "-".
                    item.SubItems.Add(p.RecommendedCombinerSku > 0 ? p.RecommendedCombinerSku.ToString(CultureInfo.InvariantCulture) : "-");
                    item.SubItems.Add(p.ActualDcAcRatio > 0 ? p.ActualDcAcRatio.ToString("F2", CultureInfo.InvariantCulture) : "-");
                    // The flags are joined into one note; for example, an option that is both
                    // current and recommended reads "current recommended ".
                    item.SubItems.Add((o.IsCurrent ? "current " : "") + (o.IsRecommended ? "recommended " : "") + (o.IsSelectable ? "" : "no box fits"));
                    if (!o.IsSelectable) item.ForeColor = Color.Gray;
                    item.Selected = o.IsRecommended;
                    options.Items.Add(item);
                }
                layout.Controls.Add(options);
                var lengthRow = new FlowLayoutPanel { AutoSize = true };
                lengthRow.Controls.Add(new Label { AutoSize = true, Text = "Modules per string", Margin = new Padding(3, 6, 6, 3) });
                // NumericUpDown rejects a Value outside Minimum..Maximum, so the start value is
                // clamped. A request of 250 shows 200, and OK then reports StringLengthChanged
                // true even if the field was never touched.
                var length = new NumericUpDown { Minimum = 1, Maximum = 200, Value = Math.Max(1, Math.Min(200, request.ModulesPerString)) };
                lengthRow.Controls.Add(length);
                layout.Controls.Add(lengthRow);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                var buttons = new FlowLayoutPanel { AutoSize = true };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                // These let Enter and Esc act as OK and Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                // Any result other than OK, including closing the window, returns the untouched
                // Cancelled result.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK)
                    return result;
                // If the user clears the selection, the planner's recommended option is used.
                var picked = options.SelectedItems.Count > 0 ? options.SelectedItems[0].Tag as CombinerInputPlanOption : rec.Recommended;
                // Picking a grayed, unselectable row leaves StringsPerInput at the current value,
                // so the choice below becomes KeepCurrent.
                if (picked != null && picked.IsSelectable) result.StringsPerInput = picked.Plan.StringsPerInput;
                // This is set by comparing against the current value only. Any different
                // selectable row gives ApplyRecommended, even one that is not the recommended
                // option.
                result.Choice = result.StringsPerInput == request.CurrentStringsPerInput ? CombinerResizeChoice.KeepCurrent : CombinerResizeChoice.ApplyRecommended;
                // The length change is reported apart from the input choice, so both can change in
                // one OK.
                result.StringLengthChanged = (int)length.Value != request.ModulesPerString;
                result.ModulesPerString = (int)length.Value;
                return result;
            }
        }
    }
}
