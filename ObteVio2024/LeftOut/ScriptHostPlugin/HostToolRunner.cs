/*
 * Exposes the installed host-tool catalog to the web bridge through HostToolRunCore. It supplies
 * AutoCAD factories for drawing sessions, tool globals and the drawing folder. The thread that
 * constructs the runner is stored as the UI thread. Every public entry point checks that thread
 * and throws when called from any other, and the default confirmation prompt checks the same
 * thread id. RunTool also requires the active document and holds its lock for the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.WebBridge;
using ObteVio.ScriptHost;
using ObteVio.ScriptHost.Catalog;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Run;
using ObteVio.ScriptHostPlugin;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHostPlugin
{
    public sealed class HostToolRunner : IHostToolRunner
    {
        private readonly HostToolRunCore core;
        /// <summary>
        /// A field initializer, so it captures the constructing thread; the runner must be created
        /// on AutoCAD's UI thread.
        /// </summary>
        private readonly int uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;

        public HostToolRunner(
            ToolCatalog catalog,
            ScriptCompiler compiler,
            IQuarantineStore quarantine,
            IConfirmationPrompt prompt = null)
        {
            // The factories take the document as object and cast it to Document. Each tool context
            // gets a ToolLog bound to that same document. The last factory returns the folder of a
            // saved drawing, or null for a drawing that was never named.
            core = new HostToolRunCore(
                new InstalledHostToolCatalog(
                    catalog,
                    compiler,
                    quarantine,
                    (document, gate) => new AcadDrawingSession((Document)document, gate),
                    (document, bound, cancel, gate, services) => new ToolGlobals
                    {
                        Ctx = new AcadToolContext((Document)document, bound, new ToolLog((Document)document),
                            cancel, services, gate)
                    },
                    document => ((Document)document).IsNamedDrawing
                        ? Path.GetDirectoryName(((Document)document).Name) : null),
                prompt ?? new AutoCadConfirmationPrompt(uiThread));
        }

        public JObject ListTools()
        {
            RequireUiThread();
            return core.ListTools();
        }

        public IReadOnlyList<StudioToolRow> Rows()
        {
            RequireUiThread();
            return core.Rows();
        }

        public JObject RunTool(object document, JObject payload)
        {
            RequireUiThread();
            var doc = document as Document;
            // A non-Document argument or a background document gets a "run_tool_unavailable"
            // refusal instead of an exception.
            if (doc == null || doc != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)
                return HostToolBridge.Refused("run_tool_unavailable");
            // The lock covers the whole of core.RunTool and is released when the using block ends,
            // even on an exception.
            using (doc.LockDocument())
                return core.RunTool(doc, payload);
        }

        private void RequireUiThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != uiThread)
                throw new InvalidOperationException("Host tools must run on the AutoCAD UI thread.");
        }

        private sealed class ToolLog : IToolLog
        {
            private readonly Document doc;

            public ToolLog(Document doc)
            {
                this.doc = doc;
            }

            public void Info(string message)
            {
                // The leading newline starts each message on its own command-line row.
                doc.Editor.WriteMessage("\n" + ScriptHostCommands.FormatToolLog("host-bridge", message));
            }

            public void Warn(string message)
            {
                // Warn and Error write exactly what Info writes; the output does not show the
                // level.
                Info(message);
            }

            public void Error(string message)
            {
                Info(message);
            }
        }

        private sealed class AutoCadConfirmationPrompt : IConfirmationPrompt
        {
            private readonly int uiThread;

            public AutoCadConfirmationPrompt(int uiThread)
            {
                this.uiThread = uiThread;
            }

            public bool Confirm(object document, string name, string version, IReadOnlyList<string> capabilities)
            {
                // Off the UI thread or in a headless session, the answer is No without any dialog.
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != uiThread || App.IsHeadless)
                    return false;
                string text = "Allow tool " + name + " version " + version
                    + " to change this drawing?\n\nRequested permissions: " + string.Join(", ", capabilities)
                    + "\n\nThe drawing.write permission allows drawing changes. This answer applies to this tool and version in this document for this session.";
                // Button2 (No) is the default, so pressing Enter denies; only an explicit Yes
                // returns true. The main window owns the dialog, so it is modal to AutoCAD.
                return System.Windows.Forms.MessageBox.Show(
                        new MainWindowOwner(),
                        text,
                        "LEAF tool permission",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2)
                    == System.Windows.Forms.DialogResult.Yes;
            }

            private sealed class MainWindowOwner : System.Windows.Forms.IWin32Window
            {
                public IntPtr Handle
                {
                    get
                    {
                        return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                    }
                }
            }
        }
    }
}
