using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// A demo window that is shown without activation, so it does not take
    /// focus away from the AutoCAD command line.
    /// </summary>
    public class NoFocusDemoModal : Form
    {
        // The window is shown without becoming the active window.
        protected override bool ShowWithoutActivation => true;

        // The topmost style is set at window creation, so showing the window does not activate it.
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x00000008;                                // WS_EX_TOPMOST
                return cp;
            }
        }

        public NoFocusDemoModal()
        {
            // Designed at 96 DPI, so sizes are scaled to the monitor's DPI.
            AutoScaleDimensions = new SizeF(96f, 96f);
            AutoScaleMode       = AutoScaleMode.Dpi;
            FormBorderStyle     = FormBorderStyle.FixedDialog;   // dialog frame, no min/max
            StartPosition       = FormStartPosition.CenterScreen;
            MinimizeBox         = false;
            MaximizeBox         = false;
            ShowInTaskbar       = false;
            // WS_EX_TOPMOST from CreateParams keeps the window above CAD, even though it never becomes the active window.
            TopMost             = false;                         // sits above CAD through CreateParams
            BackColor           = Color.White;
            Font                = new Font("Segoe UI", 9.5f);
            // KeyPreview sends keys to the form before its child controls, so Escape and Enter
            // close it wherever focus is.
            KeyPreview          = true;
        }

        // ESC / Enter close it.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter)
            {
                Close();
                // Marked handled so the key does not reach any other handler after closing.
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Creates the demo window, lets the caller populate it and shows it
        /// modelessly without activation.
        /// </summary>
        /// <param name="title">Dialog title bar text.</param>
        /// <param name="clientSize">Client area (form size will be larger to include the border).</param>
        /// <param name="build">Callback that populates <c>this</c> with controls.</param>
        /// <param name="onClosed">Optional callback invoked after the window closes.</param>
        /// <returns>The shown window, or null when building its content failed.</returns>
        public static NoFocusDemoModal Show(
            string title,
            Size clientSize,
            Action<NoFocusDemoModal> build,
            Action onClosed = null)
        {
            // ShowInTaskbar = false so it doesn't add a taskbar entry.
            var form = new NoFocusDemoModal
            {
                Text       = title,
                ClientSize = clientSize,
            };

            try
            {
                // Controls are added before the window is shown, so a failing build never shows a
                // half-filled window.
                build(form);
            }
            catch (Exception ex)
            {
                // Build threw — close and surface so the host knows the content failed.
                form.Dispose();
                System.Windows.Forms.MessageBox.Show(
                    "Failed to build demo modal: " + ex.Message,
                    "Demo modal error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                // Callers have to check for null; onClosed is not called in this case.
                return null;
            }

            if (onClosed != null)
                form.FormClosed += (s, e) => { try { onClosed(); } catch { } };

            // Shown modelessly, so this returns at once and the window stays open after the call.
            form.Show();
            return form;
        }
    }
}
