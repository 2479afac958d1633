/*
 * Exposes installed script tools to the web bridge inside AutoCAD and delegates listing and
 * running them to HostToolRunCore. The constructor wires the core with factories that wrap the
 * document object as an AutoCAD drawing session and tool context, plus a working folder taken from
 * the drawing's path and a confirmation prompt. Each public call is pinned to the thread that
 * built the runner, and a run is allowed only on the active document while it is locked.
 * PluginSeatProvider reports the current sign-in and subscription state as a seat tier.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Auth;
using ObteVio.ScriptHost;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationInsights.DataContracts;
using WinFormsCtrls = System.Windows.Forms;
using ObteVio.ScriptHost.Catalog;
using ObteVio.WebBridge;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Run;
using System.Threading;

namespace ObteVio.ScriptHostPlugin
{
    public sealed class HostToolRunner : IHostToolRunner
    {
        private readonly HostToolRunCore core;
        /// <summary>
        /// Captured at construction, so the runner must be created on the AutoCAD UI thread for any
        /// later call to pass RequireUiThread.
        /// </summary>
        private readonly int uiThread = Thread.CurrentThread.ManagedThreadId;

        public HostToolRunner(ToolCatalog catalog, ScriptCompiler compiler, IQuarantineStore quarantine, IConfirmationPrompt prompt = null)
        {
            // For a drawing that has never been saved under a name, the folder factory returns
            // null instead of a directory.
            core = new HostToolRunCore(
                new InstalledHostToolCatalog(catalog, compiler, quarantine,
                    (document, gate) => new AcadDrawingSession((Document)document, gate),
                    (document, bound, cancel, gate, services) => new ToolGlobals { Ctx = new AcadToolContext((Document)document, bound,
                        new ToolLog((Document)document), cancel, services, gate) },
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
            // A non-Document object, or any document other than the active one, gets a refusal
            // payload instead of an exception.
            if (!(document is Document target) || target != Application.DocumentManager.MdiActiveDocument)
                return HostToolBridge.Refused("run_tool_unavailable");
            // The document lock is held for the whole run and is released even if the core throws.
            using (target.LockDocument()) return core.RunTool(target, payload);
        }

        private void RequireUiThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != uiThread)
                throw new InvalidOperationException("Host tools must run on the AutoCAD UI thread.");
        }

        private sealed class ToolLog : IToolLog
        {
            private readonly Document doc;
            public ToolLog(Document doc) { this.doc = doc; }
            /// <summary>
            /// Warn and Error below both reuse this method, so every level prints the same way to
            /// the drawing's command line.
            /// </summary>
            public void Info(string message) { doc.Editor.WriteMessage("\n" + ScriptHostCommands.FormatToolLog("host-bridge", message)); }
            public void Warn(string message) { Info(message); }
            public void Error(string message) { Info(message); }
        }

        private sealed class AutoCadConfirmationPrompt : IConfirmationPrompt
        {
            private readonly int uiThread;
            public AutoCadConfirmationPrompt(int uiThread) { this.uiThread = uiThread; }

            public bool Confirm(object document, string name, string version, IReadOnlyList<string> capabilities)
            {
                // Off the UI thread, or when running headless, permission is denied without
                // asking.
                if (Thread.CurrentThread.ManagedThreadId != uiThread || App.IsHeadless) return false;
                var message = "Allow tool " + name + " version " + version
                    + " to change this drawing?\n\nRequested permissions: "
                    + string.Join(", ", capabilities)
                    + "\n\nThe drawing.write permission allows drawing changes. This answer applies to this tool and version in this document for this session.";
                // The dialog's default button is No, so pressing Enter refuses; only an explicit
                // Yes grants permission.
                return WinFormsCtrls.MessageBox.Show(new MainWindowOwner(), message,
                    "LEAF tool permission", WinFormsCtrls.MessageBoxButtons.YesNo,
                    WinFormsCtrls.MessageBoxIcon.Question,
                    WinFormsCtrls.MessageBoxDefaultButton.Button2) == WinFormsCtrls.DialogResult.Yes;
            }

            private sealed class MainWindowOwner : WinFormsCtrls.IWin32Window
            {
                /// <summary>
                /// Parents the dialog to the AutoCAD main window.
                /// </summary>
                public IntPtr Handle { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } }
            }
        }
    }

    public sealed class PluginSeatProvider : ISeatProvider
    {
        public SeatState Current()
        {
            var active = Auth0Service.IsAuthenticated;
            // Signed-out users get no tier; signed-in users get the self-hosted tier with an
            // active subscription, or the free studio tier without one.
            return new SeatState { Active = active, Tier = active
                ? (Auth0Service.HasActiveSubscription ? "self_hosted" : "studio_free") : null };
        }
    }
}
