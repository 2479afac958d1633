// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): message boxes. A plug-in's own
// MessageBox.Show waits for the user as a dialog shown through AutoCAD does; the session drives it
// from the script the same way: the box's caption and text are printed, then the lines after it act
// on it (`click Yes`, `click OK`, `cancel`, `dump`; the end of the script closes it with Cancel).
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace AcadStandIn
{
    public static partial class Session
    {
        // Runs with the session's other static initialisers: the box watch starts on the first Idle,
        // on the main thread, once the script is running.
        private static readonly bool messageBoxWatch = WatchMessageBoxesOnIdle();

        private static bool WatchMessageBoxesOnIdle()
        {
            EventHandler first = null;
            first = (s, e) => { Idle -= first; Dialogs.WatchMessageBoxes(); };
            Idle += first;
            return true;
        }
    }

    public static partial class Dialogs
    {
        private static Form drivenBox;

        /// <summary>Each time a message loop (a modal one too) runs dry, an open message box is driven from the script.</summary>
        internal static void WatchMessageBoxes()
        {
            try { System.Windows.Forms.Application.Idle += (s, e) => DriveMessageBox(); }
            catch (Exception) { }
        }

        private static void DriveMessageBox()
        {
            if (drivenBox != null) return;
            var box = System.Windows.Forms.Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f.Visible && f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm");
            if (box == null) return;
            drivenBox = box;
            try
            {
                var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string;
                Session.Write("\n[" + box.Text + "] " + text + " <" + string.Join("/", All(box).OfType<Button>().Select(b => b.Text)) + ">\n");
                while (Drive(box)) { }
            }
            finally { drivenBox = null; }
        }
    }
}
