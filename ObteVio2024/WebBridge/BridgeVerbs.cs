/*
 * Lists the verb names a bridge envelope may carry; BridgeVerifier rejects an envelope whose verb
 * is not in Allowed.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// Verbs a bridge envelope may carry. Any verb not named here is rejected by the verifier.
    /// </summary>
    public static class BridgeVerbs
    {
        /// <summary>
        /// Verbs are matched as whole strings; the "drawing." prefix plays no separate part in the
        /// check.
        /// </summary>
        public const string FocusObjects   = "drawing.focus_objects";
        public const string ApplyPlan      = "drawing.apply_plan";
        public const string ExportDxf      = "drawing.export_dxf";
        public const string SyncCursor     = "drawing.sync_cursor";
        public const string DxfExport      = "drawing.dxf_export";

        public const string SelectionChanged = "drawing.selection_changed";
        public const string OpenDeepLink     = "drawing.open_deep_link";

        public const string BindDrawing = "drawing.bind";

        public const string BindResult = "drawing.bind_result";

        public const string BindDrawingGrant = "drawing.bind_grant";

        public const string HostCallback = "host.callback";

        public const string RunTool        = "run_tool";
        public const string ListTools      = "list_tools";

        /// <summary>
        /// An ordinal set, so a verb that differs only in case, such as Drawing.bind, is rejected;
        /// a new verb constant is accepted only once it is added here too.
        /// </summary>
        public static readonly ISet<string> Allowed = new HashSet<string>(new[]
        {
            FocusObjects, ApplyPlan, ExportDxf, SyncCursor, DxfExport,
            SelectionChanged, OpenDeepLink, BindDrawing, BindDrawingGrant, BindResult, HostCallback, RunTool, ListTools,
        }, StringComparer.Ordinal);
    }
}
