using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using ObteVio.Palette.Steps;

namespace ObteVio
{
    public static partial class AppConstants
    {
        /// <summary>Solve-audit command names that RunPanelGroupsSolveCommandAsync routes to the audit
        /// instead of solving: the plain report, the report with a JSON file for developers, and the demo
        /// report. No [CommandMethod] registers them in this snapshot.</summary>
        public const string AuditCommand = "LEAFSOLVEAUDIT";
        public const string AuditDevOutputCommand = "LEAFSOLVEAUDITDEV";
        public const string AuditDemoOutputCommand = "LEAFSOLVEAUDITDEMO";
    }

    /// <summary>
    /// The solve audit: what the drawing holds for the solver (panel groups, panels, strings,
    /// duplicate string paths) and, unless the drawing is a roof-only plan, its string sizing state
    /// (confirmed string length and the cold-Voc receipt). The dev-output command also writes the
    /// audit as JSON under %TEMP%\LeafSolveAudit.
    /// </summary>
    public static class AuditSolveRunner
    {
        public static Task ExecuteForDocumentAsync(string commandName, Document doc, Editor editor)
        {
            if (doc == null) { editor?.WriteMessage($"\n{commandName}: no active drawing."); return Task.CompletedTask; }
            WriteAudit(commandName, doc, editor, includeElectrical: true);
            return Task.CompletedTask;
        }

        internal static Dictionary<string, object> WriteAudit(string commandName, Document doc, Editor editor, bool includeElectrical)
        {
            PaletteDrawingCounts.DrawingCountSnapshot counts;
            DrawingPropertiesJson d;
            using (doc.LockDocument())
            {
                counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, includeDuplicateStrings: true);
                d = new DrawingProperties(doc).Default;
            }
            var audit = new Dictionary<string, object>
            {
                ["command"] = commandName,
                ["panel_groups"] = counts.PanelGroupCount,
                ["panels"] = counts.PanelGroupPanelCount,
                ["strings"] = counts.StringPolylineCount,
                ["duplicate_strings"] = counts.DuplicateStringPolylineCount,
            };
            var text = new StringBuilder();
            text.Append($"\n{commandName}: {counts.PanelGroupCount} panel group(s), {counts.PanelGroupPanelCount} panel(s), "
                + $"{counts.StringPolylineCount} string(s), {counts.DuplicateStringPolylineCount} duplicate string path(s).");
            if (includeElectrical)
            {
                int perString = d?.PanelsInSequence ?? 0;
                bool confirmed = d?.GlobalStringSizingConfirmed ?? false;
                audit["panels_per_string"] = perString;
                audit["string_length_confirmed"] = confirmed;
                audit["voc_cold_passes"] = d?.VocColdPasses;
                text.Append($"\n{commandName}: string length {(perString > 0 ? perString.ToString(CultureInfo.InvariantCulture) : "not set")}"
                    + (confirmed ? " (confirmed)" : " (not confirmed - run StringSizer)") + ".");
                if (d?.VocColdPasses.HasValue == true)
                {
                    audit["voc_cold_string_v"] = d.VocColdStringVoltage;
                    audit["voc_cold_max_dc_v"] = d.VocColdMaxDcVoltage;
                    text.Append($"\n{commandName}: cold Voc {(d.VocColdPasses.Value ? "passes" : "fails")}: {d.VocColdStringVoltage:F0} V string vs {d.VocColdMaxDcVoltage:F0} V Vmax"
                        + (!d.VocColdPasses.Value && d.VocColdOverrideAccepted ? " (override accepted)." : "."));
                }
            }
            if (string.Equals(commandName, AppConstants.AuditDevOutputCommand, StringComparison.OrdinalIgnoreCase))
            {
                string dir = Path.Combine(Path.GetTempPath(), "LeafSolveAudit");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "audit-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                File.WriteAllText(path, JsonConvert.SerializeObject(audit, Formatting.Indented));
                text.Append($"\n{commandName}: written to {path}");
            }
            editor?.WriteMessage(text.ToString());
            return audit;
        }
    }

    public partial class BranchCmd
    {
        /// <summary>Audit of a roof-only plan: only the geometry the solver reads; a roof-only plan carries no string sizing.</summary>
        public void RunGeometricRoofAudit(string commandName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            AuditSolveRunner.WriteAudit(commandName, doc, doc.Editor, includeElectrical: false);
        }
    }

    /// <summary>The checks that run before the panel-group solve starts.</summary>
    public static class PanelGroupSolveActionCoordinator
    {
        /// <summary>True when the active drawing holds a panel group; otherwise asks for panel groups and returns false.</summary>
        public static Task<bool> EnsurePanelGroupsAvailableAsync(BranchCmd cmd, Editor editor)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return Task.FromResult(false);
            int groups;
            using (doc.LockDocument())
                groups = PaletteDrawingCounts.ReadSnapshot(doc.Database).PanelGroupCount;
            if (groups > 0) return Task.FromResult(true);
            editor?.WriteMessage("\nPlease create panel groups");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Hook for an electrical design engine that runs beside the plug-in's own. No part of this
    /// snapshot holds such an engine, so no solve is taken over and no artifacts of one exist.
    /// </summary>
    public static class SecondaryElectricalIntegration
    {
        public static bool TryRunInverterSolve(BranchCmd cmd, string commandName) => false;

        public static void HideManagedArtifactsForElectricalCommand(string commandName)
        {
        }
    }

    /// <summary>Whether a command that writes the drawing's data may run on this drawing.</summary>
    public static class CloudDeviceWriteService
    {
        /// <summary>
        /// True when the drawing is writable and its LEAF properties were read and saved back; a
        /// drawing whose properties could not be read refuses the write (DrawingProperties.Save).
        /// </summary>
        public static bool CanWriteAppDataProps(Document doc)
        {
            if (doc == null || doc.IsReadOnly) return false;
            try { return new DrawingProperties(doc).Save(); }
            catch { return false; }
        }
    }
}

namespace ObteVio.Capabilities
{
    /// <summary>
    /// Feature gates of the electrical commands. Every feature rests on the signed-in user's
    /// subscription (Auth0Service.HasActiveSubscription); without one the command stops.
    /// </summary>
    public static class ObteVioCapabilities
    {
        public static class Commands
        {
            public const string LeafAdoptL2Inverters = "LeafAdoptL2Inverters";
            public const string ElectricalDesign = "ElectricalDesign";
            public const string LeafDevicesCloud = "LeafDevicesCloud";
        }

        /// <summary>Throws when the feature is not available to the current user.</summary>
        public static void RequireFeature(string feature, string commandName)
        {
            if (!Auth0Service.HasActiveSubscription)
                throw new InvalidOperationException($"{commandName} needs an active subscription (feature {feature}). Run LEAFLOGIN or LEAFSTATUS.");
        }
    }
}

namespace ObteVio.BranchCode.CommandInfrastructure
{
    /// <summary>The active document and its editor, in one call.</summary>
    public static class AcadApp
    {
        public static (Document doc, Editor editor) GetDocAndEditor()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return (doc, doc?.Editor);
        }
    }
}
