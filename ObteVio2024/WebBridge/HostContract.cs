/*
 * Protocol names and host-side interfaces for the web bridge. HostCommandContract holds the
 * contract version, dispatch mode, action names and mutation identifiers. The interfaces are the
 * targets that actions reach: selection apply, mutation plan apply, sync cursor read and write
 * with a change token, DXF export, and tool listing and runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    public static class HostCommandContract
    {
        public const string Version = "leaf.platform.v1alpha1";
        public const string DispatchMode = "autocad_idle_document_lock";
        public const string ApplyPlanAction = "apply_plan";
        public const string ApplyPlanMutation = "leaf.mutation_plan.v1";
        public const string ExportDxfAction = "export_dxf";
        public const string SyncCursorAction = "sync_cursor";
        public const string SyncCursorMutation = "leaf.sync_cursor.v1";
        public const string RunToolAction = "run_tool";
        public const string ListToolsAction = "list_tools";
        /// <summary>
        /// The mutation identifiers carry their own .v1 suffixes, separate from the overall
        /// contract Version.
        /// </summary>
        public const string RunToolMutation = "leaf.tool_run.v1";
    }

    public interface IHostCommandTarget
    {
        void ApplySelection(JObject payload, bool focus);
    }

    public interface IHostPlanTarget
    {
        HostPlanApplyResult ApplyPlan(LeafMutationPlan plan, HostPlanPayload payload);
    }

    public interface IHostSyncTarget
    {
        HostSyncCursor ReadCursor();
        void WriteCursor(HostSyncCursor cursor);
        string ChangeToken();
        HostDxfExport ExportDxf();
    }

    public interface IHostToolRunner
    {
        JObject ListTools();
        /// <summary>
        /// Unlike IHostToolTarget.RunTool, this overload also receives the document, typed as
        /// object, alongside the payload.
        /// </summary>
        JObject RunTool(object document, JObject payload);
    }

    public interface IHostToolTarget
    {
        JObject RunTool(JObject payload);
        JObject ListTools();
    }
}
