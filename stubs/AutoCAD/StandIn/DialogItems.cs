// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): more of what a user does in a dialog that the
// script lines stand for.
// - A control is named by its Name or its text; a text with spaces is quoted: click "Show shading".
// - ToolStrip buttons (and menu items) are clicked by Name or text like buttons; `dump` lists them.
// - `select <listview or grid> <row>` selects a ListView or DataGridView row by its (first cell's) text or index; `dump` lists the rows.
// - `click <tab page>` brings that tab to the front.
// - While a modal window is open over a dialog, the lines answer that window, not the dialog.
// - `ok` presses the form's AcceptButton, or else its OK button, as Enter or a click would; a form
//   with neither is closed with OK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AcadStandIn
{
    public static partial class Dialogs
    {
        /// <summary>verb, control, rest; a control or a text in double quotes may hold spaces.</summary>
        private static string[] SplitLine(string line)
        {
            var space = line.IndexOf(' ');
            var rest = space < 0 ? "" : line.Substring(space + 1).TrimStart();
            if (!rest.StartsWith("\"", StringComparison.Ordinal)) return line.Split(new[] { ' ' }, 3).Select(Unquote).ToArray();
            var close = rest.IndexOf('"', 1);
            var name = close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1);
            var arg = close < 0 ? "" : Unquote(rest.Substring(close + 1).Trim());
            return arg.Length == 0 ? new[] { line.Substring(0, space), name } : new[] { line.Substring(0, space), name, arg };
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        /// <summary>A modal window opened over the form takes the user's input until it closes.</summary>
        private static bool Covered(Form form) =>
            Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.IsDisposed) is Form top && top != form && form.Modal;

        private static bool PressOk(Form form)
        {
            var buttons = All(form).OfType<Button>().ToList();
            var button = form.AcceptButton ?? buttons.FirstOrDefault(b => b.DialogResult == DialogResult.OK)
                ?? buttons.FirstOrDefault(b => string.Equals(b.Text?.Replace("&", ""), "OK", StringComparison.OrdinalIgnoreCase));
            if (button == null) { form.DialogResult = DialogResult.OK; form.Close(); return false; }
            button.PerformClick();
            return form.Visible && !form.IsDisposed;
        }

        private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                if (i is ToolStripDropDownItem d) foreach (var x in Items(d.DropDownItems)) yield return x;
            }
        }

        private static ToolStripItem FindToolItem(Form form, string name)
        {
            var items = All(form).OfType<ToolStrip>().SelectMany(t => Items(t.Items)).ToList();
            return items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i => string.Equals(i.Text?.Replace("&", ""), name, StringComparison.OrdinalIgnoreCase));
        }

        private static void DumpItems(Control c)
        {
            if (c is ToolStrip strip) foreach (var i in Items(strip.Items)) Session.Write("  " + i.GetType().Name + " " + i.Name + " \"" + i.Text + "\"\n");
            if (c is ListView view)
                foreach (ListViewItem row in view.Items)
                    Session.Write("  row " + row.Index + (row.Selected ? " (selected)" : "") + " \"" + string.Join("\" \"", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)) + "\"\n");
        }

        private static void SelectRow(ListView view, string row)
        {
            var item = view.Items.Cast<ListViewItem>().FirstOrDefault(i => string.Equals(i.Text, row, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(row, out var n) && n >= 0 && n < view.Items.Count ? view.Items[n] : null);
            if (item == null) { Session.Write("No row " + row + "\n"); return; }
            foreach (ListViewItem i in view.SelectedItems.Cast<ListViewItem>().ToList()) if (i != item) i.Selected = false;
            item.Selected = true; item.Focused = true;
        }
    }
}
