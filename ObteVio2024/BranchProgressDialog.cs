/*
 * Shows progress sessions in a single dockable AutoCAD palette set holding one progress control.
 * ShowSession creates the palette set on first use, binds the session and makes it visible, and
 * UpdateSession pushes the session's state to that control. CloseSession unbinds and hides, but
 * only for the session still bound. Showing and hiding happen only on an STA thread while
 * AutoCAD's main window handle is a live window.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Windows.Data;
using Brushes = System.Drawing.Brushes;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using FontStyle = System.Drawing.FontStyle;
using Graphics = System.Drawing.Graphics;
using GraphicsPath = System.Drawing.Drawing2D.GraphicsPath;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;

namespace ObteVio
{
    internal sealed class BranchProgressDialog : PaletteSet
    {
        private static readonly Guid PaletteGuid = new Guid("62D0A76D-1529-42E9-A1A8-7D8A5DE92DF2");
        /// <summary>
        /// Created lazily by EnsureInstance and kept for later sessions; CloseSession only hides
        /// it.
        /// </summary>
        private static BranchProgressDialog? _instance;
        private readonly BranchProgressDialogControl _control;

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        private BranchProgressDialog()
            : base("Branch Progress", "BranchProgress", PaletteGuid)
        {
            MinimumSize = new System.Drawing.Size(380, 245);
            Size = new System.Drawing.Size(460, 280);
            DockEnabled = DockSides.Left | DockSides.Right;
            _control = new BranchProgressDialogControl();
            Add("Progress", _control);
        }

        internal static void ShowSession(ProgressSession session)
        {
            if (session == null)
            {
                return;
            }

            // AutoCAD PaletteSet is an STA modeless window. It is only shown on an
            // STA thread while the main window is available.
            if (!CanShowPaletteSet())
            {
                return;
            }

            EnsureInstance();
            // Binding comes before the visibility change, so the palette set appears already
            // showing the new session.
            _instance!._control.Bind(session);
            if (!_instance!.Visible)
            {
                _instance.Visible = true;
            }
        }

        internal static void UpdateSession(ProgressSession session)
        {
            // Ignored until ShowSession has created the palette set.
            if (session == null || _instance == null)
            {
                return;
            }

            _instance._control.UpdateFromSession(session);
        }

        internal static void CloseSession(ProgressSession session)
        {
            if (_instance == null)
            {
                return;
            }

            var control = _instance._control;
            // Calls from another thread are re-posted to the control's UI thread; if posting
            // throws, the close is dropped.
            if (control.InvokeRequired)
            {
                try
                {
                    control.BeginInvoke(new Action(() => CloseSession(session)));
                }
                catch
                {
                }
                return;
            }

            // A close for a session that is no longer bound is ignored, so an earlier session
            // ending late does not hide a newer one.
            if (!ReferenceEquals(control.Session, session))
            {
                return;
            }

            control.Bind(null);
            if (CanShowPaletteSet())
            {
                try
                {
                    _instance.Visible = false;
                }
                catch
                {
                }
            }
        }

        private static void EnsureInstance()
        {
            if (_instance != null)
            {
                return;
            }

            _instance = new BranchProgressDialog();
            _instance.Dock = DockSides.Right;

        }

        private static bool CanShowPaletteSet()
        {
            // Checks the calling thread's apartment first, then requires a non-zero main window
            // handle that IsWindow still reports as a window. Any exception while reading the main
            // window counts as unavailable.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                return false;
            }

            try
            {
                var mainWindow = Application.MainWindow;
                var handle = mainWindow is null ? IntPtr.Zero : mainWindow.Handle;
                return handle != IntPtr.Zero && IsWindow(handle);
            }
            catch
            {
                return false;
            }
        }
    }
}
