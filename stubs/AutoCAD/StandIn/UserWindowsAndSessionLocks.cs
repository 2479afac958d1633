// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): two things AutoCAD does.
// 1. A modal window the plug-in opens itself (a message box, or Form.ShowDialog instead of
//    Application.ShowModalDialog) is a window on the screen that a user answers. While one is open,
//    the script lines answer it as they answer the dialogs of Dialogs.ShowModal (click, set, check,
//    select, dump, ok, cancel; the end of the script cancels it), and a message box's text is printed
//    as the user reads it.
// 2. A session command (CommandFlags.Session) takes no document lock when it starts. When it locks
//    a document itself, AutoCAD raises DocumentLockModeChanged for the command; a veto refuses the
//    lock (eLockViolation).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace AcadStandIn
{
    public static partial class Dialogs
    {
        private static readonly HashSet<Form> drivenByShowModal = new HashSet<Form>();
        private static readonly HashSet<Form> announced = new HashSet<Form>();
        private static Timer modalWatch;
        private static bool modalWatchUnavailable;

        /// <summary>ShowModal drives its own form; the watch leaves it alone.</summary>
        internal static void MarkDriven(Form form)
        {
            drivenByShowModal.Add(form);
            form.FormClosed += (s, e) => drivenByShowModal.Remove(form);
        }

        /// <summary>Starts, once and on the main thread, the watch for modal windows the plug-in opened itself.</summary>
        internal static void WatchModalWindows()
        {
            if (modalWatch != null || modalWatchUnavailable) return;
            try
            {
                modalWatch = new Timer { Interval = 50 };
                modalWatch.Tick += (s, e) => AnswerOpenModal();
                modalWatch.Start();
            }
            catch (System.Exception) { modalWatchUnavailable = true; modalWatch = null; }   // no display: no windows either
        }

        /// <summary>A modal window not yet answered gets a watch of its own, so that a window it opens in turn is answered too.</summary>
        private static void AnswerOpenModal()
        {
            var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.IsDisposed && !drivenByShowModal.Contains(f) && !announced.Contains(f));
            if (form == null) return;
            announced.Add(form);
            form.FormClosed += (s, e) => announced.Remove(form);
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            if (text != null) Session.Write("\n** " + form.Text + ": " + text + " **\n");
            Shown?.Invoke(form);
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (form.Visible && !form.IsDisposed && Drive(form)) { timer.Start(); return; }
                timer.Dispose(); announced.Remove(form);
            };
            timer.Start();
        }
    }

    public static partial class Session
    {
        /// <summary>Document.LockDocument: a session command's own first lock raises DocumentLockModeChanged, and a veto refuses it.</summary>
        internal static DocumentLock RequestLock(Document doc)
        {
            var name = running.Count == 0 ? null : running.Peek();
            if (name != null && doc.LockDepth == 0 && commands.TryGetValue(name, out var entry) && (entry.Flags & CommandFlags.Session) != 0
                && !Documents.RaiseLockModeChanged(doc, name))
                throw new Exception(ErrorStatus.LockViolation, "eLockViolation: the document lock for " + name + " was vetoed");
            return new DocumentLock(doc);
        }
    }
}
