// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): AutoCAD's modal and modeless dialogs. A
// modal dialog is shown for real, and the script lines after the command drive it like a user:
//   click <control>  |  set <control> <text>  |  check <control> on|off  |  select <control> <item>
//   dump  |  ok  |  cancel        (the end of the script closes it with Cancel)
// DialogItems.cs tells how controls, ToolStrip items and ListView rows are named, and what ok presses;
// a field with neither name nor text is named by its label (the input to its right, else below it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AcadStandIn
{
    public static partial class Dialogs
    {
        public static event Action<Form> Shown;

        public static DialogResult ShowModal(Form form)
        {
            form.StartPosition = FormStartPosition.CenterScreen;
            MarkDriven(form);
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (!form.Visible || form.IsDisposed) return;
                Shown?.Invoke(form);
                if (Drive(form)) timer.Start();
            };
            form.Shown += (s, e) => timer.Start();
            try { return form.ShowDialog(); }
            finally { timer.Dispose(); }
        }

        public static void ShowModeless(Form form) { form.Show(); Application.DoEvents(); Shown?.Invoke(form); }

        /// <summary>Takes one script line and acts on the form; false once the form is closed.</summary>
        private static bool Drive(Form form)
        {
            if (Covered(form)) return true;
            var line = Session.ReadAnswer("[" + form.Text + "] ");
            if (line == null || line.Equals("cancel", StringComparison.OrdinalIgnoreCase)) { form.DialogResult = DialogResult.Cancel; form.Close(); return false; }
            if (line.Equals("ok", StringComparison.OrdinalIgnoreCase)) return PressOk(form);
            var parts = SplitLine(line);
            var verb = parts[0].ToLowerInvariant();
            if (verb == "dump") { foreach (var c in All(form)) { Session.Write(c.GetType().Name + " " + c.Name + " \"" + c.Text + "\"\n"); DumpItems(c); DumpRows(c); } return true; }
            var control = parts.Length > 1 ? Find(form, parts[1]) : null;
            var item = control == null && parts.Length > 1 ? FindToolItem(form, parts[1]) : null;
            if (control == null && item == null) { Session.Write("No control " + (parts.Length > 1 ? parts[1] : "") + "\n"); return true; }
            var arg = parts.Length > 2 ? parts[2] : "";
            switch (verb)
            {
                case "click":
                    if (item != null) item.PerformClick();
                    else if (control is Button b) b.PerformClick(); else if (control is CheckBox cb) cb.Checked = !cb.Checked; else if (control is RadioButton rb) rb.Checked = true;
                    else if (control is TabPage tab) ((TabControl)tab.Parent).SelectedTab = tab;
                    break;
                case "set": control.Text = arg; if (control is NumericUpDown nud && decimal.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) nud.Value = d; break;
                case "check": if (control is CheckBox checkBox) checkBox.Checked = arg.Equals("on", StringComparison.OrdinalIgnoreCase); else if (control is RadioButton radioButton) radioButton.Checked = true; break;
                case "select":
                    if (control is ComboBox combo) { var i = combo.FindStringExact(arg); combo.SelectedIndex = i >= 0 ? i : int.TryParse(arg, out var n) ? n : -1; }
                    else if (control is ListBox list) { var i = list.FindStringExact(arg); list.SelectedIndex = i >= 0 ? i : int.TryParse(arg, out var n) ? n : -1; }
                    else if (control is ListView view) SelectRow(view, arg);
                    else if (control is DataGridView grid) SelectRow(grid, arg);
                    break;
                default: Session.Write("Unknown dialog action " + verb + "\n"); break;
            }
            return form.Visible && !form.IsDisposed;
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }

        private static Control Find(Form form, string name) =>
            All(form).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? All(form).FirstOrDefault(c => string.Equals(Caption(c.Text), name, StringComparison.OrdinalIgnoreCase) && !(c is Label))
            ?? BesideLabel(All(form).OfType<Label>().FirstOrDefault(c => string.Equals(Caption(c.Text), name, StringComparison.OrdinalIgnoreCase)));

        /// <summary>A control's text as a script names it: no '&amp;', arrows or runs of spaces ("Next  →" is "Next").</summary>
        private static string Caption(string text) =>
            string.Join(" ", (text ?? "").Replace("&", "").Split(new[] { ' ', '→', '←' }, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>A field with no name and no text (a file dialog's "File name:" box) is named by its label: a label names
        /// an input (text box, combo box, number or date picker), the one to its right, else the nearest below it.</summary>
        private static Control BesideLabel(Label label)
        {
            var inputs = label?.Parent.Controls.Cast<Control>().Where(c => c is TextBoxBase || c is ComboBox || c is UpDownBase || c is DateTimePicker).ToList();
            return inputs?.Where(c => c.Left > label.Left && Math.Abs(c.Top - label.Top) < c.Height).OrderBy(c => c.Left).FirstOrDefault()
                ?? inputs?.Where(c => c.Top > label.Top).OrderBy(c => c.Top - label.Top + Math.Abs(c.Left - label.Left)).FirstOrDefault();
        }

        /// <summary>`select` makes a DataGridView row current by its first cell's text or its index; `dump` lists the rows.</summary>
        private static void SelectRow(DataGridView grid, string row)
        {
            var found = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => string.Equals(Convert.ToString(r.Cells[0].Value), row, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(row, out var n) && n >= 0 && n < grid.Rows.Count ? grid.Rows[n] : null);
            if (found == null) { Session.Write("No row " + row + "\n"); return; }
            grid.CurrentCell = found.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            found.Selected = true;
        }

        private static void DumpRows(Control c)
        {
            if (c is DataGridView grid)
                foreach (DataGridViewRow row in grid.Rows)
                    Session.Write("  row " + row.Index + (row == grid.CurrentRow ? " (current)" : "") + " \"" + string.Join("\" \"", row.Cells.Cast<DataGridViewCell>().Select(s => Convert.ToString(s.Value))) + "\"\n");
        }
    }
}
