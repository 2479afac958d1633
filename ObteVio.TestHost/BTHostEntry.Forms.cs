using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.TestHost
{
    /// <summary>
    /// The WinForms helpers the form ops call and neither copy holds: finding a form and its
    /// controls, listing forms, clicking, setting text, accepting a dialog and taking a screenshot.
    /// </summary>
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>An open form by Name, then by class name, then by caption, ignoring case.</summary>
        private static Form FindForm(string formName)
        {
            if (string.IsNullOrEmpty(formName)) return null;
            var forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();
            return forms.FirstOrDefault(f => string.Equals(f.Name, formName, StringComparison.OrdinalIgnoreCase))
                ?? forms.FirstOrDefault(f => string.Equals(f.GetType().Name, formName, StringComparison.OrdinalIgnoreCase))
                ?? forms.FirstOrDefault(f => string.Equals(f.Text, formName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A control of the form by Name, then by the field that holds it, then by its text.</summary>
        private static Control FindControl(Form form, string controlName)
        {
            if (form == null || string.IsNullOrEmpty(controlName)) return null;
            var all = WalkControls(form).Where(c => c != form).ToList();
            return all.FirstOrDefault(c => string.Equals(c.Name, controlName, StringComparison.OrdinalIgnoreCase))
                ?? FindControlByField(form, controlName)
                ?? all.FirstOrDefault(c => string.Equals(NormalizeButtonText(c.Text), NormalizeButtonText(controlName), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The Control held by a field of owner (any level of its class, any access) named fieldName, ignoring case.</summary>
        private static Control FindControlByField(Control owner, string fieldName)
        {
            if (owner == null || string.IsNullOrEmpty(fieldName)) return null;
            for (var t = owner.GetType(); t != null && t != typeof(Control); t = t.BaseType)
            {
                var field = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
                if (field != null && typeof(Control).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Control c) return c;
            }
            return null;
        }

        /// <summary>The control and all its descendants, parents before children.</summary>
        private static IEnumerable<Control> WalkControls(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (var c in WalkControls(child)) yield return c;
        }

        private static object ListForms()
        {
            var forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed)
                .Select(f => new { name = f.Name, type = f.GetType().Name, title = f.Text, visible = f.Visible, modal = f.Modal, controls = WalkControls(f).Count() - 1 })
                .ToArray();
            return new { forms, count = forms.Length };
        }

        /// <summary>Resolves a clickable control on a form; a missing form or control, or a disabled one, fails the request.</summary>
        private static (Control control, Button button) FindClickable(string formName, string controlName)
        {
            var form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            var control = FindControl(form, controlName) ?? throw new InvalidOperationException("control not found: " + controlName);
            if (!control.Enabled) throw new InvalidOperationException("control disabled: " + controlName + " (Enabled=false)");
            return (control, control as Button);
        }

        /// <summary>Clicks as a user would: a button's click, a check box toggled, a radio button checked, else the control's OnClick.</summary>
        private static object RaiseButtonClick(Control control, Button button)
        {
            if (button != null) button.PerformClick();
            else if (control is CheckBox check) check.Checked = !check.Checked;
            else if (control is RadioButton radio) PaletteRadioSelect.Select(radio, control.Name);
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
            return new { clicked = (button ?? control).Name, type = (button ?? control).GetType().Name };
        }

        private static object ClickControl(string formName, string controlName)
        {
            var (control, button) = FindClickable(formName, controlName);
            return RaiseButtonClick(control, button);
        }

        private static object SetText(string formName, string controlName, string value)
        {
            var form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            var control = FindControl(form, controlName) ?? throw new InvalidOperationException("control not found: " + controlName);
            form.Invoke(new Action(() => control.Text = value ?? ""));
            return new { control = controlName, value = control.Text };
        }

        /// <summary>Presses the named button of a form, or its AcceptButton when no button is named.</summary>
        private static object AcceptDialog(JObject args)
        {
            string formName = args.Value<string>("form"), buttonName = args.Value<string>("button");
            var form = FindForm(formName) ?? throw new InvalidOperationException("form not found: " + formName);
            var button = string.IsNullOrEmpty(buttonName) ? form.AcceptButton as Button : FindControl(form, buttonName) as Button;
            if (button == null) throw new InvalidOperationException(string.IsNullOrEmpty(buttonName) ? "form has no accept button: " + formName : "button not found: " + buttonName);
            form.Invoke(new Action(button.PerformClick));
            return new { form = formName, clicked = button.Name, text = button.Text };
        }

        /// <summary>
        /// Saves a PNG of the AutoCAD window ("acad", the default) or of the named form, in its own
        /// pixels.
        /// </summary>
        private static object DumpScreenshot(string target, string path)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("screenshot: 'path' is required");
            Bitmap image;
            if (string.IsNullOrEmpty(target) || string.Equals(target, "acad", StringComparison.OrdinalIgnoreCase))
            {
                var window = Application.MainWindow;
                image = new Bitmap(Math.Max(1, window.Size.Width), Math.Max(1, window.Size.Height));
                using (var g = Graphics.FromImage(image)) g.CopyFromScreen(window.Location, Point.Empty, image.Size);
            }
            else
            {
                var form = FindForm(target) ?? throw new InvalidOperationException("form not found: " + target);
                image = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height));
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            }
            using (image) image.Save(path, ImageFormat.Png);
            return new { target = target ?? "acad", path, width = image.Width, height = image.Height };
        }

        /// <summary>Re-activates the palette's first step (electrical zones) so it shows the stored zones; best effort.</summary>
        private static void TryRefreshZonesStep()
        {
            try
            {
                object controller = FindPluginAssembly()?.GetType("ObteVio.Palette.PaletteController")
                    ?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                var steps = controller?.GetType().GetProperty("Steps")?.GetValue(controller) as System.Collections.IList;
                if (steps != null && steps.Count > 0)
                    steps[0]?.GetType().GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance)?.Invoke(steps[0], null);
            }
            catch { }
        }

        /// <summary>A native top-level window of this process.</summary>
        private sealed class NativeWindowInfo
        {
            public IntPtr Hwnd;
            public string Title;
            public string ClassName;
        }

        /// <summary>Win32 top-level windows of this process (dialogs that Application.OpenForms does not list).</summary>
        private static class NativeDialogs
        {
            private const uint WM_CLOSE = 0x0010;

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

            [DllImport("user32.dll")]
            private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            internal static List<NativeWindowInfo> EnumerateOwnedWindows()
            {
                uint ownPid;
                using (var self = Process.GetCurrentProcess()) ownPid = (uint)self.Id;
                var found = new List<NativeWindowInfo>();
                EnumWindows((hWnd, _) =>
                {
                    GetWindowThreadProcessId(hWnd, out var pid);
                    if (pid != ownPid || !IsWindowVisible(hWnd)) return true;
                    var title = new StringBuilder(512);
                    InternalGetWindowText(hWnd, title, title.Capacity);
                    var cls = new StringBuilder(256);
                    GetClassName(hWnd, cls, cls.Capacity);
                    found.Add(new NativeWindowInfo { Hwnd = hWnd, Title = title.ToString(), ClassName = cls.ToString() });
                    return true;
                }, IntPtr.Zero);
                return found;
            }

            /// <summary>The AutoCAD frame: the process's main window, or an MFC frame titled AutoCAD.</summary>
            internal static bool IsLikelyMainAcadWindow(NativeWindowInfo w)
            {
                using (var self = Process.GetCurrentProcess())
                    if (w.Hwnd == self.MainWindowHandle) return true;
                return (w.ClassName ?? "").StartsWith("Afx:", StringComparison.Ordinal)
                    && (w.Title ?? "").IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            internal static void Close(IntPtr hwnd) => PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Selects a palette radio button the way a user click does: its click, which checks it.</summary>
        private static class PaletteRadioSelect
        {
            internal static void Select(RadioButton radio, string controlName)
            {
                if (!radio.Enabled) throw new InvalidOperationException("control disabled: " + controlName + " (Enabled=false)");
                radio.PerformClick();
                if (!radio.Checked) radio.Checked = true;
            }
        }
    }
}
