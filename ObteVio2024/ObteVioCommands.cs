using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Leaf;
using Leaf.Solve;
using ObteVio.BranchCode.Algorithm;
using Leaf.Branch.RoofTop;
using Leaf.Branch.Panelization;
using Leaf.Branch.Laminations;
using Leaf.Branch.Utilities;
using ObteVio;
using ObteVio.BranchCode.Algorithm;
using ObteVio.BranchCode.CommandInfrastructure;
using ObteVio.BranchCode.Services;
using ObteVio.Diagnostics;
using ObteVio.Palette;
using ObteVio.Performance;
using ObteVio.Core.Algorithm;
using ObteVio.Core.Algorithm.Debt;
using ObteVio.Core.DataModel.Features;
using ObteVio.Core.Services;
using ObteVio.Core.Results;
using ObteVio.Core.Services.AhjLookup;
using ObteVio.Core.Services.OptiTrackCsv;
using ObteVio.Core.Services.StringSize;
using ObteVio.Capabilities;
using Leaf.Fill.Services;
using ObteVio.Ground.Diagnostics;
using ObteVio.Ground.Geometry;
using ObteVio.Ground.Features;
using ObteVio.Ground.Services;
using ObteVio.Ground.Services.SmartTable;
using ObteVio.Rooftop.Layout;
using ObteVio.Rooftop.Stringing;
using ObteVio.Properties;
using ObteVio.Pvcase;
using ObteVio.Mpp.DesignRuleCheck;
using Newtonsoft.Json;
using ObteVio.ScriptHost;
using ObteVio.ScriptHost;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Leaf.Mpp.Integration;
using Leaf.Mpp.Board;
using Leaf.Mpp.Combiner;
using Leaf.Mpp.Grounding;
using Leaf.Mpp.Inverter;
using Leaf.Mpp.Labels;
using Leaf.Mpp.Drc;
using Leaf.Mpp.Fills;
using Leaf.Mpp.Layout;
using Leaf.Mpp.Optimize;
using Leaf.Mpp.Trackers;
using Leaf.Mpp.Survey;
using Leaf.Mpp.Solar;
using ObteVio.Core.DataModel;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using ObteVio.GeometricRoof;
namespace ObteVio
{
    public partial class ObteVioCommands
    {
        private const string ElecBoundaryLayerName = "LEAF-ZONEBOUNDARY";
        /// <summary>
        /// The caller must dispose the returned scope. By default it runs in bulk drawing mode and
        /// regenerates on dispose.
        /// </summary>
        private static IDisposable BeginPerformanceCommand(
            string commandName,
            bool bulkDrawingMode = true,
            bool regenOnDispose = true)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return PerformanceCommandRunner.Begin(commandName, document, bulkDrawingMode, regenOnDispose);
        }

        [CommandMethod("LEAFSITEFROMMAP", CommandFlags.UsePickSet)]
        public void LeafSiteFromMapCmd()
        {
            // The scope is disposed even if the command throws. The success event is recorded only
            // when the call returns normally.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSITEFROMMAP"))
            {
            new LeafSiteFromMapCommand().LeafSiteFromMap();
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSITEFROMMAP", new Dictionary<string, string> { { "command_status", "Succeeded" } });
            }
        }

        [CommandMethod("LEAFSITEFROMMAPFIT", CommandFlags.UsePickSet)]
        public void LeafSiteFromMapFitCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSITEFROMMAPFIT"))
            {
            new LeafSiteFromMapCommand().LeafSiteFromMapFit();
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSITEFROMMAPFIT", new Dictionary<string, string> { { "command_status", "Succeeded" } });
            }
        }

        [CommandMethod("LEAFSITEFROMMAPSTATUS")]
        public void LeafSiteFromMapStatusCmd()
        {
            new LeafSiteFromMapCommand().LeafSiteFromMapStatus();
        }

        [CommandMethod("LEAFSITEUNDERLAY")]
        public void LeafSiteUnderlayCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSITEUNDERLAY"))
            {
            new LeafSiteFromMapCommand().LeafSiteUnderlay();
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSITEUNDERLAY", new Dictionary<string, string> { { "command_status", "Succeeded" } });
            }
        }

        /// <summary>
        /// The per-machine setting wins when it is positive. Otherwise a positive PanelsInSequence
        /// from the drawing is copied into the user settings and saved, so later checks on this
        /// machine return at the first test. Zero or negative in both places means hardware is not
        /// configured.
        /// </summary>
        private bool IsHardwareConfigured(Editor ed)
        {
            if (Settings.Default.NumPanelsInSequence > 0)
                return true;

            // Any failure while reading drawing properties is swallowed and treated as not
            // configured, which leads to the prompt message.
            try
            {
                DrawingProperties drawingProperties = new DrawingProperties();
                if (drawingProperties.Default?.PanelsInSequence > 0)
                {
                    // Hydrate migrated drawings that have the newer DCLT payload
                    // but no local hardware settings for this machine.
                    Settings.Default.NumPanelsInSequence = drawingProperties.Default.PanelsInSequence;
                    Settings.Default.Save();
                    return true;
                }
            }
            catch
            {
                // Fall through to the original hardware prompt.
            }

            ed.WriteMessage("\nPlease configure your hardware specifications");
            return false;
        }

        private async void RunPanelGroupsSolveCommandAsync(BranchCmd cmd, Editor editor, string commandName)
        {
            // The secondary electrical integration gets the first chance to handle the solve. When
            // it does, none of the audit or panel-group steps below run.
            if (SecondaryElectricalIntegration.TryRunInverterSolve(cmd, commandName))
                return;

            // The three audit commands are matched case-insensitively. They bypass the panel-group
            // availability check entirely.
            if (string.Equals(commandName, AppConstants.AuditCommand, StringComparison.OrdinalIgnoreCase)
                || string.Equals(commandName, AppConstants.AuditDevOutputCommand, StringComparison.OrdinalIgnoreCase)
                || string.Equals(commandName, AppConstants.AuditDemoOutputCommand, StringComparison.OrdinalIgnoreCase))
            {
                DrawingPropertiesJson dJson = new DrawingProperties().Default;
                // A null drawing payload or a null RoofOnlyPlan is treated as not roof-only.
                if (dJson?.RoofOnlyPlan == true)
                {
                    cmd.RunGeometricRoofAudit(commandName);
                    return;
                }

                (Document activeDoc, Editor auditEditor) = AcadApp.GetDocAndEditor();
                // ConfigureAwait(true) resumes on the captured AutoCAD UI context, which the
                // editor writes and drawing access after each await rely on.
                await AuditSolveRunner.ExecuteForDocumentAsync(commandName, activeDoc, auditEditor).ConfigureAwait(true);
                return;
            }

            if (!await PanelGroupSolveActionCoordinator.EnsurePanelGroupsAvailableAsync(cmd, editor).ConfigureAwait(true))
                return;

            try
            {
                await cmd.PanelGroupsSolveAsync().ConfigureAwait(true);
                Test1.Telemetry.Telemetry.TrackEvent(
                    "Solve.CommandComplete",
                    new Dictionary<string, string> { { "Path", commandName } });
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage(ErrorLogger.LogAndSummarize(ex, $"Commands.{commandName}"));
            }
        }

        /// <summary>
        /// Returns true when there is no payload, when cold Voc was never evaluated, or when it
        /// passed. A failure without an override blocks. A failure with an accepted override only
        /// warns and lets the action continue. Any exception also returns true.
        /// </summary>
        private bool EnsureVocColdAcknowledged(Editor ed, string actionName)
        {
            try
            {
                DrawingPropertiesJson dJson = new DrawingProperties().Default;
                if (dJson == null || dJson.VocColdPasses.HasValue == false || dJson.VocColdPasses.Value)
                    return true;

                // The suggested length is quoted only when it is positive; zero means no
                // suggestion was recorded.
                string suggestion = dJson.VocColdSuggestedStringLength > 0
                    ? $" Pick a string length <= {dJson.VocColdSuggestedStringLength} or rerun STRINGSIZER."
                    : " Rerun STRINGSIZER and pick a compliant string length.";
                // The voltage comparison is appended only when both voltages are positive, so
                // unset values never print as 0 V.
                string tail = dJson.VocColdStringVoltage > 0 && dJson.VocColdMaxDcVoltage > 0
                    ? $" Current string Voc_cold is {dJson.VocColdStringVoltage:F0} V vs {dJson.VocColdMaxDcVoltage:F0} V Vmax."
                    : "";

                if (!dJson.VocColdOverrideAccepted)
                {
                    string blockMsg = $"{actionName} blocked: the accepted StringSizer result fails NEC 690.7(A)(3) cold-Voc and has no explicit override.{tail}{suggestion}";
                    ed?.WriteMessage($"\n{blockMsg}");
                    MessageBox.Show(blockMsg, "String length fails Voc_cold", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                string warnMsg = $"{actionName} warning: this design is using a StringSizer override where Voc_cold exceeds inverter Vmax.{tail}{suggestion}";
                ed?.WriteMessage($"\n{warnMsg}");
                MessageBox.Show(warnMsg, "String length override", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
            catch
            {
                return true;
            }
        }

        [CommandMethod("ObteVio", "PanelGroupCreate", "PanelGroupCreate", CommandFlags.Modal)]
        public void LeafMatrixGenStandard()
        {
            // CurrentCommand is cleared in the finally block, so events raised by later commands
            // are not attributed to this one.
            Test1.Telemetry.Telemetry.CurrentCommand = "PanelGroupCreate";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupCreate");
                if (!checkAuthentication())
                    return;

                // Standard path: do not enable debug output.
                _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                LeafMatrixGen(debug: false);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "PanelGroupCreateZoneAware", "PanelGroupCreateZoneAware", CommandFlags.Modal)]
        public void PanelGroupCreateZoneAwareCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "PanelGroupCreateZoneAware";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupCreateZoneAware");
                if (!checkAuthentication())
                    return;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Zone-aware creation checks the hardware configuration but not the cold-Voc
                // acknowledgement.
                if (!IsHardwareConfigured(doc.Editor))
                    return;

                BranchCmd cmd = new BranchCmd(false);
                cmd.CreatePanelGroupsForZones();
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    ?.WriteMessage(ErrorLogger.LogAndSummarize(ex, "Commands.PanelGroupCreateZoneAware"));
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.PanelGroupCreateZoneAware");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "PanelGroupsSolveDebug", "PanelGroupsSolveDebug", CommandFlags.Modal)]
        public void LeafMatrixGenDebug()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("PanelGroupsSolveDebug"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupsSolveDebug");
                if (!checkAuthentication())
                    return;

                // Debug path: explicitly enable additional output for diagnostics.
                LeafMatrixGen(debug: true);
            }
        }

        [CommandMethod("ObteVio", "Solve", "Solve", CommandFlags.Modal)]
        public void PanelGroupsSolveCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "Solve";
            Test1.Telemetry.Telemetry.TrackEvent("Solve");
            if (!checkAuthentication())
                return;

            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            BranchCmd cmd = new BranchCmd(false);

            // The count is taken before the hardware and Voc checks, but it is only acted on after
            // both pass. As a result, their messages come before the panel-group message.
            bool hasPanelGroups = CountLeafPanelGroupXRecords(acDoc.Database) > 0;

            // These log sinks are type-level. They are reassigned on every solve so that split
            // messages go to the editor of the document active for this command.
            GridSplitHelper.LogMessage = msg => acDoc.Editor.WriteMessage(msg);
            RegionCarvingSplitter.LogMessage = msg => acDoc.Editor.WriteMessage(msg);

            // Verify hardware data is configured
            if (IsHardwareConfigured(acDoc.Editor) && EnsureVocColdAcknowledged(acDoc.Editor, "Solve"))
            {
                if (!hasPanelGroups)
                {
                    acDoc.Editor.WriteMessage("\nPlease create panel groups");
                    return;
                }

                //do ground mount here to get the current value for input 
                if (Settings.Default.InstallationDesign == AppConstants.Ground)
                {
                    DialogResult popupResult;
                    using (StringSizerPopupForm stringSizerPopup = new StringSizerPopupForm())
                        popupResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(stringSizerPopup);

                    // Anything other than OK stops the solve without touching the drawing.
                    if (popupResult != DialogResult.OK)
                    {
                        acDoc.Editor.WriteMessage("\nSolve canceled.");
                        return;
                    }

                    RunPanelGroupsSolveCommandAsync(cmd, acDoc.Editor, "Solve");
                }
                else
                {
                    DialogResult popupResult;
                    using (StringSizerPopupForm mpp = new StringSizerPopupForm())
                        popupResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(mpp);

                    if (popupResult != DialogResult.OK)
                    {
                        acDoc.Editor.WriteMessage("\nSolve canceled.");
                        return;
                    }

                    RunPanelGroupsSolveCommandAsync(cmd, acDoc.Editor, "Solve");
                }
            }
        }

        [CommandMethod("ObteVio", "SolveAuto", "SolveAuto", CommandFlags.Modal)]
        public void PanelGroupsSolveAutoCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "SolveAuto";
            Test1.Telemetry.Telemetry.TrackEvent("SolveAuto");
            if (!checkAuthentication())
                return;

            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            BranchCmd cmd = new BranchCmd(false);

            GridSplitHelper.LogMessage = msg => acDoc.Editor.WriteMessage(msg);
            RegionCarvingSplitter.LogMessage = msg => acDoc.Editor.WriteMessage(msg);

            // Verify hardware data is configured
            if (IsHardwareConfigured(acDoc.Editor) && EnsureVocColdAcknowledged(acDoc.Editor, "SolveAuto"))
            {
                RunPanelGroupsSolveCommandAsync(cmd, acDoc.Editor, "SolveAuto");
            }
        }

        [CommandMethod("ObteVio", "LEAFDEEPSEARCH", "LEAFDEEPSEARCH", CommandFlags.Modal)]
        public void DeepSearchStatusCmd()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFDEEPSEARCH"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFDEEPSEARCH");
                if (!checkAuthentication())
                    return;

                using (DeepSearchStatusForm dlg = new DeepSearchStatusForm())
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
            }
        }

        #region PanelGroupAdd
        [CommandMethod("ObteVio", "AddPanel", "AddPanel", CommandFlags.Modal)]
        public void PanelGroupAddCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "AddPanel";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("AddPanel");
                if (!checkAuthentication())
                    return;

                // Get the MdiActiveDocument from Autocad api
                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(acDoc.Editor))
                    return;
                if (!EnsureVocColdAcknowledged(acDoc.Editor, "AddInverter"))
                    return;
                BranchCmd cmd = new BranchCmd(false);
                cmd.PanelGroupAddAdditionalPanels(DemoCmd.demoActive);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Refuses rooftop-only tools while the drawing is in the Solar Edge flow.
        /// </summary>
        /// <returns>True when the command must be refused.</returns>
        private static bool RefuseRooftopOnlyInSolarEdge(Document doc, string command)
        {
            try
            {
                PaletteController p = PaletteController.InstanceIfCreated;
                bool canonical = p != null && p.Steps != null && p.Steps.Count > 0;
                DrawingPropertiesJson dJson = null;
                List<string> layers = null;
                if (!canonical)
                {
                    // Both reads happen under one document lock, and only in the fallback case
                    // where the palette has no steps.
                    using (doc.LockDocument())
                    {
                        dJson = new DrawingProperties().Default;
                        layers = PaletteController.ReadLayerNames(doc.Database);
                    }
                }
                FlowType? flow = RooftopOnlyCommandGuard.EffectiveFlow(
                    canonical, p != null ? p.CurrentFlowType : default(FlowType), dJson, layers);
                if (!RooftopOnlyCommandGuard.Refuses(flow))
                    return false;
                doc.Editor.WriteMessage(RooftopOnlyCommandGuard.RefusalMessage(command));
                return true;
            }
            catch (System.Exception)
            {
                return false; // fail open: never block a command over a guard defect
            }
        }

        [CommandMethod("ObteVio", "AutoFill", "AutoFill", CommandFlags.Modal)]
        public void AutoFillCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "AutoFill";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("AutoFill");
                if (!checkAuthentication())
                    return;

                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null)
                    return;

                // The Solar Edge refusal is checked before the hardware and Voc guards, so a
                // refused drawing never sees their prompts.
                if (RefuseRooftopOnlyInSolarEdge(acDoc, "AUTOFILL"))
                    return;

                if (!IsHardwareConfigured(acDoc.Editor))
                    return;
                if (!EnsureVocColdAcknowledged(acDoc.Editor, "AddAllInverters"))
                    return;
                BranchCmd cmd = new BranchCmd(false);
                cmd.AutoFillAllPanelGroups(null);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Returns false when there is no drawing, no hardware configuration or no panel groups.
        /// True means the solve was started.
        /// </summary>
        private bool StartPanelGroupsSolve(bool showStringSizerPopup)
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (acDoc == null)
                return false;

            if (!IsHardwareConfigured(acDoc.Editor))
                return false;

            bool hasPanelGroups = CountLeafPanelGroupXRecords(acDoc.Database) > 0;

            GridSplitHelper.LogMessage = msg => acDoc.Editor.WriteMessage(msg);
            RegionCarvingSplitter.LogMessage = msg => acDoc.Editor.WriteMessage(msg);

            if (!hasPanelGroups)
            {
                acDoc.Editor.WriteMessage("\nPlease create panel groups");
                return false;
            }

            if (showStringSizerPopup)
            {
                StringSizerPopupForm popup = new StringSizerPopupForm();
                popup.ShowDialog();
            }

            BranchCmd cmd = new BranchCmd(false);
            cmd.PanelGroupsSolveAsync();
            return true;
        }

        /// <summary>
        /// Counts model-space block references whose extension dictionary holds a LEAF-PANELGROUP
        /// entry. A null database gives 0. Two dictionaries on one block still count once.
        /// </summary>
        private static int CountLeafPanelGroupXRecords(Database db)
        {
            if (db == null)
                return 0;

            int count = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        // With openErased false, erased objects throw. The catch below skips them
                        // along with anything else that cannot be opened.
                        BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        if (blockRef == null || blockRef.ExtensionDictionary == ObjectId.Null)
                            continue;

                        DBDictionary extDict = tr.GetObject(blockRef.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
                        if (extDict != null && extDict.Contains("LEAF-PANELGROUP"))
                            count++;
                    }
                    catch
                    {
                        // Skip entities that cannot be opened.
                    }
                }
                // The transaction only reads. Committing it is the usual AutoCAD way to end such a
                // transaction.
                tr.Commit();
            }
            return count;
        }
        #endregion

        #region AutoFillSolve (one-click auto-fill + solve pipeline)
        [CommandMethod("ObteVio", "AutoFillSolve", "AutoFillSolve", CommandFlags.Modal)]
        public void AutoFillSolveCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "AutoFillSolve";
            Test1.Telemetry.Telemetry.TrackEvent("AutoFillSolve");
            if (!checkAuthentication())
                return;

            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (acDoc == null)
                return;

            if (RefuseRooftopOnlyInSolarEdge(acDoc, "AUTOFILLSOLVE"))
                return;

            if (!IsHardwareConfigured(acDoc.Editor))
                return;
            if (!EnsureVocColdAcknowledged(acDoc.Editor, "AutoFillSolve"))
                return;

            // Run the auto-fill pass first, then start the solve.
            BranchCmd cmd = new BranchCmd(false);
            // The fill runs first so that the panel-group count and the solve that follow see the
            // filled groups.
            cmd.AutoFillAllPanelGroups(null);

            Test1.Telemetry.Telemetry.TrackEvent("Solve");
            StartPanelGroupsSolve(false);
        }
        #endregion

        [CommandMethod("ObteVio", "AutoFillRevert", "AutoFillRevert", CommandFlags.Modal)]
        public void AutoFillRevertCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "AutoFillRevert";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("AutoFillRevert");
                if (!checkAuthentication())
                    return;

                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Revert needs the hardware configuration but not the cold-Voc acknowledgement,
                // since it only undoes a fill.
                if (!IsHardwareConfigured(acDoc.Editor))
                    return;

                BranchCmd cmd = new BranchCmd(false);
                cmd.RevertLastAutoFill();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "PanelGroupDeleteAll", "PanelGroupDeleteAll", CommandFlags.Modal)]
        public void PanelGroupDeleteAllCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "PanelGroupDeleteAll";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupDeleteAll");
                if (!checkAuthentication())
                    return;

                // Get the MdiActiveDocument from Autocad api
                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(acDoc.Editor))
                    return;
                BranchCmd cmd = new BranchCmd(false);
                cmd.DeleteAllPanelGroups();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "RemovePanel", "RemovePanel", CommandFlags.Modal)]
        public void PanelGroupRemoveCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "RemovePanel";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("RemovePanel");
                if (!checkAuthentication())
                    return;

                // Get the MdiActiveDocument from Autocad api
                Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (!IsHardwareConfigured(acDoc.Editor))
                    return;
                BranchCmd cmd = new BranchCmd(false);
                cmd.PanelGroupRemoveAdditionalPanels();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        #region Leaf Combiner Tool
        // Left out of the build: LEAFCOMBINERAUTO is ObteVioCommands.AuthAndTrenchHelpers.cs's CombinerAutoCmd; this copy calls a combiner orchestrator subsystem that no part holds.
#if LEAFCOMBINERAUTO_ORCHESTRATOR
        public async void LeafCombinerAutoCmd()
        {
            using IDisposable commandScope =
                Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCOMBINERAUTO");
            if (!checkAuthentication())
                return;

            Editor ed = null;
            try
            {
                // When the palette router does not take this route, the command exits silently
                // without a message.
                if (!PaletteControllerRouter.ShouldHandle(PaletteController.RouteLeafCombiner))
                    return;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // All three must exist because the editor is used for messages and the database
                // for the device scan.
                if (doc == null || doc.Database == null || doc.Editor == null)
                    return;
                ed = doc.Editor;

                DataLoader dataLoader = new DataLoader();
                DrawingPropertiesJson dProps = dataLoader.Default;
                ElectricalEquipmentJson elec = dProps.ElectricalEquipment;

                IReadOnlyList<DeviceInfo> devices = CombinerGeometryAlgorithms.GetPlottedDeviceBlocks(doc);
                // A positive count from the electrical equipment data wins. Otherwise plotted
                // device blocks are counted by name. A null equipment section always falls through
                // to the block count.
                int inverterCount = (elec?.InverterCount ?? 0) > 0
                    ? elec.InverterCount
                    : devices.Count(d => InverterGeometryAlgorithms.IsInverter(d.Name));
                int combinerCount = (elec?.CombinerCount ?? 0) > 0
                    ? elec.CombinerCount
                    : devices.Count(d => CombinerGeometryAlgorithms.IsCombiner(d.Name));
                // Both an inverter and a combiner must be present; zero of either stops before any
                // audit is read.
                if (inverterCount <= 0 || combinerCount <= 0)
                {
                    ed?.WriteMessage("LEAFCOMBINERAUTO stopped: the drawing does not contain PLOTTED inverter and combiner blocks. Plot the inverter and combiner schedule first.");
                    MessageBox.Show(
                        "Leaf Combiner needs a plotted inverter and a plotted combiner first.\n\nPlot the inverter schedule, add combiners, then plot the combiner schedule.",
                        "Leaf Combiner",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                DrawingPropertiesJson latestGroupAudit = CombinerPanelStringOrchestrator.ReadLatestPanelGroupAudit(doc);
                StringSizerConfiguration latestStringAudit = CombinerPanelStringOrchestrator.ReadLatestStringAudit(doc);
                List<string> blockingErrors = new List<string>();
                // Every upper voltage limit below is scaled by this margin before comparing; the
                // MPPT lower bound is not. With VdcMax at 1000 V the threshold is 980 V, so a 985
                // V high-temperature string voltage blocks even though it is under the rating.
                const double voltageMargin = 0.98d;
                // A missing group audit is enough to block. The string-receipt checks below run
                // only when a group audit exists.
                if (latestGroupAudit == null)
                    blockingErrors.Add("LEAFCOMBINERAUTO stopped: panel group and string sizing validation is missing. Run Solve before plotting panels or sizing combiner strings.");
                else
                {
                    // Only an explicit failure without an accepted override blocks. An unevaluated
                    // result (no value) lets the command continue.
                    if (latestGroupAudit.VocColdPasses.HasValue && !latestGroupAudit.VocColdPasses.Value && !latestGroupAudit.VocColdOverrideAccepted)
                        blockingErrors.Add($"LEAFCOMBINERAUTO stopped: cold Voc failed {latestGroupAudit.VocColdStringVoltage:F1} V > {latestGroupAudit.VocColdMaxDcVoltage:F1} V Vmax.");
                    // MPP inputs are checked against VdcMax and the MPPT window. Other inputs are
                    // checked against both StringInverterVmax and VdcMax, so the lower of the two
                    // decides, which is why the message prints Math.Min of them.
                    if (latestGroupAudit.IsMppInput)
                    {
                        if (latestGroupAudit.HighTempMaxStringVoltage > latestGroupAudit.VdcMax * voltageMargin)
                            blockingErrors.Add($"LEAFCOMBINERAUTO stopped: high-temperature array Vmp failed {latestGroupAudit.HighTempMaxStringVoltage:F1} V > {latestGroupAudit.VdcMax * voltageMargin:F1} V Vdc-max.");
                        // The top of the MPPT window is margined, but the bottom is compared raw.
                        // With a 200 to 800 V window, a group from 200 V to 784 V passes, while
                        // 199 V or 785 V blocks.
                        if (latestGroupAudit.LowStringGroupMaxVoltage > latestGroupAudit.MpptVoltageWindowHigh * voltageMargin ||
                            latestGroupAudit.LowStringGroupMinVoltage < latestGroupAudit.MpptVoltageWindowLow)
                            blockingErrors.Add($"LEAFCOMBINERAUTO stopped: normal group MPPT voltage failed {latestGroupAudit.LowStringGroupMinVoltage:F1}-{latestGroupAudit.LowStringGroupMaxVoltage:F1} V outside {latestGroupAudit.MpptVoltageWindowLow:F1}-{latestGroupAudit.MpptVoltageWindowHigh * voltageMargin:F1} V.");
                    }
                    else if (latestGroupAudit.HighTempMaxStringVoltage > latestGroupAudit.StringInverterVmax * voltageMargin ||
                             latestGroupAudit.HighTempMaxStringVoltage > latestGroupAudit.VdcMax * voltageMargin)
                    {
                        blockingErrors.Add($"LEAFCOMBINERAUTO stopped: high-temperature string Voc failed {latestGroupAudit.HighTempMaxStringVoltage:F1} V > {Math.Min(latestGroupAudit.StringInverterVmax, latestGroupAudit.VdcMax) * voltageMargin:F1} V Vmax.");
                    }

                    // Any nonzero count in these four validations blocks combiner placement.
                    if (latestGroupAudit.MismatchedNecAmpacityGroupCount > 0 ||
                        latestGroupAudit.ConductorClampedGroupCount > 0 ||
                        latestGroupAudit.InverterCurrentLimitedGroupCount > 0 ||
                        latestGroupAudit.FinalPowerOverAmpacityGroupCount > 0)
                    {
                        blockingErrors.Add($"LEAFCOMBINERAUTO stopped: panel-group electrical validation failed. Mismatched groups={latestGroupAudit.MismatchedNecAmpacityGroupCount}, conductor clamps={latestGroupAudit.ConductorClampedGroupCount}, inverter-current limits={latestGroupAudit.InverterCurrentLimitedGroupCount}, final groups with power loss={latestGroupAudit.FinalPowerOverAmpacityGroupCount}.");
                    }

                    if (!latestStringAudit.ValidationCompleted)
                        blockingErrors.Add("LEAFCOMBINERAUTO stopped: string sizing receipt is missing or incomplete. Run STRINGSIZER for the same panel group and inverter before plotting combiners.");
                    // Compared with != true, so only an explicit true passes these receipt checks.
                    if (latestStringAudit.ModuleCountMatchesPanelCount != true)
                        blockingErrors.Add("LEAFCOMBINERAUTO stopped: string receipt does not match the selected panel group module count.");
                    if (latestStringAudit.StringCountMatchesBranchCount != true)
                        blockingErrors.Add("LEAFCOMBINERAUTO stopped: string receipt branch count does not match the selected panel group.");
                    if (latestStringAudit.BranchCurrentFits != true)
                        blockingErrors.Add($"LEAFCOMBINERAUTO stopped: string branch short-circuit current failed {latestStringAudit.StringShortCircuitCurrent:F2} A at DC max current {latestStringAudit.InverterDcRatedCurrent:F2} A.");
                    if (latestGroupAudit != null && latestGroupAudit.IsMppInput && latestStringAudit.SameInverterBankCompatible != true)
                        blockingErrors.Add("LEAFCOMBINERAUTO stopped: mixed panel groups on one multi-MPPT inverter are incompatible. Use separate inverter banks, separate devices, or reduce the mixed string sizes.");
                    // Receipt and group currents must agree within 0.01 A. 12.34 A against 12.35 A
                    // passes, while 12.34 A against 12.36 A blocks.
                    if (latestGroupAudit != null && latestGroupAudit.IsMppInput && Math.Abs(latestStringAudit.InverterDcTotalCurrent - latestGroupAudit.InverterDcTotalCurrent) > 0.01d)
                        blockingErrors.Add($"LEAFCOMBINERAUTO stopped: string receipt total current {latestStringAudit.InverterDcTotalCurrent:F2} A does not match final panel-group current {latestGroupAudit.InverterDcTotalCurrent:F2} A.");
                }

                // All failures are gathered first and shown together, so the user sees every
                // problem in one pass instead of fixing them one run at a time.
                if (blockingErrors.Count > 0)
                {
                    string blockMessage = $"{Environment.NewLine}{string.Join(Environment.NewLine, blockingErrors)}";
                    ed?.WriteMessage(blockMessage);
                    MessageBox.Show(string.Join(Environment.NewLine, blockingErrors), "Leaf Combiner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Currents and voltages come from the string receipt, while the MPP fields come
                // from the group audit and fall back to false or zero when it is null. The OCP
                // rating uses the configured value only when it is positive. Otherwise it is the
                // string short-circuit current times 1.56, with a floor of 15 A: 10 A gives 15.6
                // A, while 9 A gives 14.04 A and is raised to 15 A.
                DrawingPropertiesJson combinerData = new DrawingPropertiesJson
                {
                    DataVersion = dProps.Default?.DataVersion ?? 1,
                    InverterModel = elec?.InverterModel ?? dProps.Default?.InverterModel ?? "Unknown",
                    CombinerModel = elec?.CombinerModel ?? "Unknown",
                    InverterDcTotalCurrent = latestStringAudit.InverterDcTotalCurrent,
                    InverterDcRatedCurrent = latestStringAudit.InverterDcRatedCurrent,
                    HighTempMaxStringVoltage = latestStringAudit.HighTempMaxStringVoltage,
                    StringInverterVmax = latestStringAudit.StringInverterVmax,
                    MaxStringArrayCurrent = latestStringAudit.MaxStringArrayCurrent,
                    StringShortCircuitCurrent = latestStringAudit.StringShortCircuitCurrent,
                    IsMppInput = latestGroupAudit?.IsMppInput ?? false,
                    VdcMax = latestGroupAudit?.VdcMax ?? 0,
                    MpptVoltageWindowLow = latestGroupAudit?.MpptVoltageWindowLow ?? 0,
                    MpptVoltageWindowHigh = latestGroupAudit?.MpptVoltageWindowHigh ?? 0,
                    OverCurrentProtectionRating = elec?.OcpRating > 0
                        ? elec.OcpRating
                        : Math.Max(15d, latestStringAudit.StringShortCircuitCurrent * 1.56d)
                };

                // Group-by-model: if the AHJ stipulates a different recombiner
                // size for at least one inverter model on this drawing, prefer
                // the largest derated ampacity so the stipulation is satisfied
                // for every group.
                if (dProps.Default != null && BranchCmd.TryGetGroupPreferredCombinerDeratedAmpacity(dProps.Default, out var preferredAmp, out var distinctCount))
                {
                    combinerData.PreferredCombinerDeratedAmpacity = preferredAmp;
                    // The specifier is used only in the message below.
                    string specifier = $"{combinerData.InverterModel}_S||{combinerData.CombinerModel}";
                    ed?.WriteMessage($"\nLEAFCOMBINERAUTO group-mode: prefer combiner >= {preferredAmp:F0}A derated ({distinctCount} distinct recombiner stipulation(s) present; satisfying {specifier}).");
                }

                CombinerPanelStringCoordinator coordinator = new CombinerPanelStringCoordinator(new CombinerPlacementService(doc), new CombinerElectricalService());
                LeafCombinerAuto.CombinerLayoutPayload layout = await coordinator.ExecuteAsync(combinerData, 6.0d).ConfigureAwait(true);
                // The secondary stringing preview runs whether or not any pairings were made.
                if (layout?.Pairings == null || layout.Pairings.Count == 0)
                {
                    await PreviewSecondaryPanelGroupStringingIfNeededAsync(doc).ConfigureAwait(true);
                    ed?.WriteMessage($"{Environment.NewLine}LEAFCOMBINERAUTO stopped: no panel groups were matched to combiners.");
                    return;
                }

                await PreviewSecondaryPanelGroupStringingIfNeededAsync(doc).ConfigureAwait(true);
                ed?.WriteMessage($"\nLEAFCOMBINERAUTO orchestrated {layout.TotalCombinerCount} combiner device(s) and {layout.TotalStrings} string role(s).");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nException in LEAFCOMBINERAUTO: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOMBINERAUTO");
            }
        }
#endif
        #endregion

        #region Leaf Adopt L2 Inverters (fixed-count inverter migration)
        [CommandMethod("ObteVio", "LEAFADOPTL2INVERTERS", "LEAFADOPTL2INVERTERS", CommandFlags.Modal)]
        public void LeafAdoptL2InvertersCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFADOPTL2INVERTERS";
            // The outcome starts here and is replaced by the result of Run. Early returns call
            // Fail on it, and the finally block always reports whichever outcome is current.
            CommandOutcome outcome = CommandOutcome.Start("LEAFADOPTL2INVERTERS");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFADOPTL2INVERTERS");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFADOPTL2INVERTERS did not run: login required.",
                        "Authenticate first, then rerun LEAFADOPTL2INVERTERS.",
                        "LEAFLOGIN");
                    return;
                }
                ObteVioCapabilities.RequireFeature(
                    ObteVioCapabilities.Commands.LeafAdoptL2Inverters,
                    "LEAFADOPTL2INVERTERS");
                SecondaryElectricalIntegration.HideManagedArtifactsForElectricalCommand(
                    "LEAFADOPTL2INVERTERS");

                FixedL2InverterAdoptionCmd adoptCommand = new FixedL2InverterAdoptionCmd();
                outcome = adoptCommand.Run();
            }
            catch (System.Exception ex)
            {
                Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\nException in LEAFADOPTL2INVERTERS: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFADOPTL2INVERTERS");
                outcome.Fail($"LEAFADOPTL2INVERTERS failed: {ex.Message}", ex.ToString(),
                    "LEAFADOPTL2INVERTERS");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        #endregion

        #region Pattern Device Placement
        [CommandMethod("ObteVio", "LEAFDEVICESPATTERN", "LEAFDEVICESPATTERN", CommandFlags.Modal)]
        public void LeafDevicesPatternCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFDEVICESPATTERN";
            CommandOutcome outcome = CommandOutcome.Start("LEAFDEVICESPATTERN");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFDEVICESPATTERN");
                if (!checkAuthentication())
                {
                    outcome.Fail(
                        "LEAFDEVICESPATTERN did not run: login required.",
                        "Authenticate first, then rerun LEAFDEVICESPATTERN.",
                        "LEAFLOGIN");
                    return;
                }
                ObteVioCapabilities.RequireFeature(
                    ObteVioCapabilities.Commands.ElectricalDesign,
                    "LEAFDEVICESPATTERN");
                SecondaryElectricalIntegration.HideManagedArtifactsForElectricalCommand(
                    "LEAFDEVICESPATTERN");

                PatternDevicePlacementCmd patternCommand = new PatternDevicePlacementCmd();
                outcome = patternCommand.Run("LEAFDEVICESPATTERN", null, true);
            }
            catch (System.Exception ex)
            {
                Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\nException in LEAFDEVICESPATTERN: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFDEVICESPATTERN");
                outcome.Fail($"LEAFDEVICESPATTERN failed: {ex.Message}", ex.ToString(),
                    "LEAFDEVICESPATTERN");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
        #endregion

        [CommandMethod("ObteVio", "LEAFDEVICESCLOUD", "LEAFDEVICESCLOUD", CommandFlags.Modal)]
        public void LeafDevicesCloudCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFDEVICESCLOUD";
            CommandOutcome outcome = CommandOutcome.Start("LEAFDEVICESCLOUD");
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFDEVICESCLOUD");
                if (!checkAuthentication())
                {
                    outcome.Fail("LEAFDEVICESCLOUD did not run: login required.", "Authenticate first, then rerun LEAFDEVICESCLOUD.", "LEAFLOGIN");
                    return;
                }
                ObteVioCapabilities.RequireFeature(
                    ObteVioCapabilities.Commands.LeafDevicesCloud,
                    "LEAFDEVICESCLOUD");
                SecondaryElectricalIntegration.HideManagedArtifactsForElectricalCommand(
                    "LEAFDEVICESCLOUD");

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    outcome.Fail("LEAFDEVICESCLOUD did not run: no active drawing.", "Open a drawing, then rerun LEAFDEVICESCLOUD.", "LEAFDEVICESCLOUD");
                    return;
                }
                // Cloud mode mutates persisted drawing data (placement method +
                // strip/paste). Refuse unless the local AppData JSON is readable for write so a
                // locked/relocated drawing data file can't cause an in-memory-only placement.
                if (!CloudDeviceWriteService.CanWriteAppDataProps(doc))
                {
                    // The write check runs before the hardware check, so an unwritable drawing is
                    // refused even when hardware is configured.
                    doc.Editor.WriteMessage($"{Environment.NewLine}LEAFDEVICESCLOUD is currently unavailable because the drawing data cannot be written.");
                    return;
                }
                if (!IsHardwareConfigured(doc.Editor))
                {
                    outcome.Fail("LEAFDEVICESCLOUD did not run: hardware is not configured.", "Configure hardware in BRANCHOPTIONS, then rerun LEAFDEVICESCLOUD.", "BRANCHOPTIONS");
                    return;
                }

                // The flag is set immediately before the call that reads it. Every early return
                // above leaves it unset, so a refused run cannot carry cloud placement into a
                // later InverterAdd.
                BranchCmd.ForceCloudDevicePlacementOnce = true;
                BranchCmd cmd = new BranchCmd(false);
                cmd.InverterAdd(true, DemoCmd.demoActive);
            }
            catch (System.Exception ex)
            {
                Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\nException in LEAFDEVICESCLOUD: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFDEVICESCLOUD");
                outcome.Fail($"LEAFDEVICESCLOUD failed: {ex.Message}", ex.ToString(), "LEAFDEVICESCLOUD");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
    }
}
