/*
 * Supports an AutoCAD combiner placement command. It tries a cloud solver with the saved input
 * dump and returns null whenever the local engine should be used instead. It writes an output
 * snapshot with a context of settings and counts, and erases inserted entities on cancel. Before
 * placement it prompts once for a strings-per-input target, saves the chosen hardware to user
 * settings, and fills the planning request by walking fallback chains over fixed drawing metadata,
 * settings, presets and the catalog. Afterwards it records which L1 serves each string on cables,
 * inverters and a compact database store. State is shared through mWriter, mDb and
 * Properties.Settings.Default: values saved by the prompt are the same MPPT settings later read
 * when options are applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Data.Common;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

using DbException = System.Exception;
using Exception = System.Exception;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using static System.Net.Mime.MediaTypeNames;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns a result only when the cloud solver answers with at least one combiner. Every
        /// other path records a warning and returns null, which the warnings describe as falling
        /// back to the local engine.
        /// </summary>
        private ObteVio.CombinerPlacement.CombinerPlacementResult TryPlaceWithCloudCombiner(
            ObteVio.CombinerPlacement.CombinerPlacementRequest request,
            string inputDumpPath,
            CommandOutcome outcome)
        {
            // The checks run from cheapest to most expensive: the environment switch, then the
            // dump file, then authentication, and only then the network call.
            if (!ObteVio.CombinerPlacement.CloudCombinerPlacementClient.IsEnabledFromEnvironment())
            {
                outcome.AddWarning("Cloud combiner placement disabled by LEAF_COMBINER_PLACEMENT_CLOUD; local engine fallback used.");
                return null;
            }

            // The raw JSON of the dump file is the request body, so a missing or empty path ends
            // the cloud attempt without contacting the service.
            if (string.IsNullOrEmpty(inputDumpPath) || !System.IO.File.Exists(inputDumpPath))
            {
                outcome.AddWarning("Cloud combiner placement skipped: input dump was not available.");
                return null;
            }

            try
            {
                // The login check sits inside the try so that an exception from the auth service
                // also becomes a fallback warning instead of aborting the command.
                if (!Auth0Service.IsAuthenticated || string.IsNullOrEmpty(Auth0Service.AccessToken))
                {
                    outcome.AddWarning("Cloud combiner placement skipped: run LEAFLOGIN first.");
                    return null;
                }

                string cloudUrl = ObteVio.CombinerPlacement.CloudCombinerPlacementClient.ResolveEndpointFromEnvironment();
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: sending placement dump to cloud combiner solver: " + cloudUrl);

                string requestJson = System.IO.File.ReadAllText(inputDumpPath);
                var client = new ObteVio.CombinerPlacement.CloudCombinerPlacementClient(cloudUrl);
                // Blocks the command thread until the async solve finishes;
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so ex.Message in the catch is the service error itself.
                var result = client.SolveDumpJsonAsync(requestJson, Auth0Service.AccessToken).GetAwaiter().GetResult();
                // An empty combiner list is treated like a null result, so a cloud run that places
                // nothing never replaces a local placement.
                if (result == null || result.Combiners == null || result.Combiners.Count == 0)
                {
                    outcome.AddWarning("Cloud combiner placement returned no combiners; falling back to local engine.");
                    return null;
                }

                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cloud combiner solver returned "
                    + result.Combiners.Count.ToString(CultureInfo.InvariantCulture)
                    + " combiner(s).");
                return result;
            }
            catch (System.Exception ex)
            {
                // Failures are reported three ways (command line, telemetry, outcome warning) and
                // never rethrown, so the caller only ever sees null.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cloud combiner solver failed; falling back to local engine: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "CombinerAutoCmd.CloudCombinerPlacement");
                outcome.AddWarning("Cloud combiner placement failed; local engine fallback used: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Best effort: any exception from building or writing the snapshot is printed and
        /// swallowed, so a dump failure cannot stop the command after placement has already been
        /// done.
        /// </summary>
        private void TryDumpPlacementOutput(
            ObteVio.CombinerPlacement.CombinerPlacementRequest request,
            ObteVio.CombinerPlacement.CombinerPlacementResult result,
            int placedCount,
            int failedCount,
            int stringsAssociated,
            int stringAssociationFailures,
            int panelGroupsUpdated)
        {
            try
            {
                var dumpCmd = new CombinerPlacementDumpCmd();
                string outputPath = dumpCmd.DumpPlacementOutputSnapshot(
                    "LEAFCOMBINERAUTO",
                    request,
                    result,
                    BuildDumpCommandContext(
                        request,
                        result,
                        placedCount,
                        failedCount,
                        stringsAssociated,
                        stringAssociationFailures,
                        panelGroupsUpdated));
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: output placement dump wrote " + outputPath);
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: output placement dump failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an anonymous object of the current settings and result counts for the dump. Every
        /// list count is null-guarded to 0, and routeHomerunsInCloud is false when the request or
        /// its Options is null.
        /// </summary>
        private object BuildDumpCommandContext(
            ObteVio.CombinerPlacement.CombinerPlacementRequest request,
            ObteVio.CombinerPlacement.CombinerPlacementResult result,
            int placedCount,
            int failedCount,
            int stringsAssociated,
            int stringAssociationFailures,
            int panelGroupsUpdated)
        {
            return new
            {
                command = "LEAFCOMBINERAUTO",
                useL2Collectors = ObteVio.Properties.Settings.Default.UseL2Collectors,
                stringsPerCombiner = ObteVio.Properties.Settings.Default.CombinerBoxConnections,
                configuredL1sPerL2 = ObteVio.Properties.Settings.Default.L1CollectorsPerL2,
                configuredL2NumMppt = ObteVio.Properties.Settings.Default.L2NumMppt,
                configuredL2StringsPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt,
                routeHomerunsInCloud = request?.Options != null && request.Options.RouteHomerunsInCloud,
                gInverterListCount = App.gInverterList == null ? 0 : App.gInverterList.Count,
                gL2CollectorListCount = App.gL2CollectorList == null ? 0 : App.gL2CollectorList.Count,
                panelGroupCountInDump = request?.PanelGroups == null ? 0 : request.PanelGroups.Count,
                preBuiltStringCountInDump = request?.PreBuiltStrings == null ? 0 : request.PreBuiltStrings.Count,
                placedCombinerCount = result?.Combiners == null ? 0 : result.Combiners.Count,
                insertedCount = placedCount,
                failedCount = failedCount,
                stringsAssociated = stringsAssociated,
                stringAssociationFailures = stringAssociationFailures,
                panelGroupsUpdated = panelGroupsUpdated
            };
        }

        /// <summary>
        /// Erases all given entities in one transaction. A per-id try lets one bad id be skipped
        /// without losing the erasures already made, and the commit happens after the whole loop.
        /// </summary>
        private void EraseInsertedObjects(IEnumerable<ObjectId> objectIds)
        {
            if (objectIds == null) return;

            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in objectIds)
                    {
                        try
                        {
                            // Null or already-erased ids are skipped before opening. GetObject is
                            // called with openErased false, and non-Entity objects come back null
                            // from the cast and are left alone.
                            if (id.IsNull || id.IsErased) continue;
                            Entity e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                            if (e != null && !e.IsErased)
                                e.Erase();
                        }
                        catch { /* best effort cleanup */ }
                    }
                    tr.Commit();
                }
                // Runs after the commit so the document handler's GetAllInverters call sees the
                // erased entities; it is skipped when no handler is set, and its errors are
                // ignored.
                try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }
            }
            catch (System.Exception ex)
            {
                // Only failures outside the per-id loop, such as starting the transaction, reach
                // this message.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cancel cleanup warning: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Prompt the user once, before placement, for the strings-per-input
        // target. The chosen target and hardware selection persist to user
        // settings for the next run.
        //
        // Returns:
        //   > 0 = strings-per-input target the caller should use (the current
        //         setting when the dialog fails to present).
        //     0 = user cancelled the dialog.
        //    -1 = the string length was changed in the dialog.
        // ------------------------------------------------------------------
        private int PromptForCombinerInputTarget(int totalStrings, List<ObteVio.CombinerPlacement.L2Snapshot> l2Snapshots)
        {
            // A non-positive saved target is replaced by 12 so the dialog and every fallback
            // return always have a positive default.
            int currentTarget = ObteVio.Properties.Settings.Default.CombinerBoxConnections;
            if (currentTarget <= 0) currentTarget = 12;

            // The spec is resolved once and shared by the request and the inverter label, so both
            // show the same hardware.
            InverterSpec l2Spec = ResolveL2InverterSpecForCombinerPlanning();
            CombinerInputPlanRequest request = BuildCombinerInputPlanRequest(totalStrings, l2Snapshots, currentTarget, l2Spec);
            string inverterLabel = FormatCombinerPlanningInverterLabel(l2Spec, request);
            string moduleLabel = FormatCombinerPlanningModuleLabel(request);

            try
            {
                var choice = CombinerInputPlanningDialog.Prompt(
                    request,
                    inverterLabel,
                    moduleLabel);

                // DialogResult.None is read as a cancel and maps to the 0 return.
                if (choice.Choice == DialogResult.None)
                    return 0;

                // A dialog result without a positive count keeps the current target, so callers
                // never get 0 from this branch.
                int resolved = choice.StringsPerInput > 0 ? choice.StringsPerInput : currentTarget;
                // Settings are saved before the string-length check, so a -1 return still keeps
                // the user's hardware and target choices.
                PersistCombinerInputPlanningResult(choice, resolved);
                if (choice.StringLengthChanged)
                    return -1;

                return resolved;
            }
            catch (System.Exception ex)
            {
                // A failed dialog returns the current target, so the command goes on with saved
                // settings instead of cancelling.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: strings-per-input picker failed; using current setting. " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "CombinerAutoCmd.PromptCombinerInputTarget");
                return currentTarget;
            }
        }

        /// <summary>
        /// Writes only positive numbers and non-blank names, so blank dialog fields never clear
        /// saved values. The module name goes to both ModuleSelection and ModuleName. Save runs
        /// once at the end; if an earlier step throws, the values already assigned stay changed in
        /// memory but are not saved.
        /// </summary>
        private void PersistCombinerInputPlanningResult(CombinerInputPlanningResult result, int selectedTarget)
        {
            if (result == null) return;

            try
            {
                if (selectedTarget > 0)
                    ObteVio.Properties.Settings.Default.CombinerBoxConnections = selectedTarget;

                if (!string.IsNullOrWhiteSpace(result.L2InverterName))
                    ObteVio.Properties.Settings.Default.L2InverterSelection = result.L2InverterName.Trim();

                if (!string.IsNullOrWhiteSpace(result.ModuleName))
                {
                    ObteVio.Properties.Settings.Default.ModuleSelection = result.ModuleName.Trim();
                    ObteVio.Properties.Settings.Default.ModuleName = result.ModuleName.Trim();
                }

                if (result.ModulePmaxW > 0)
                    ObteVio.Properties.Settings.Default.Pmp = result.ModulePmaxW;

                if (result.ModulesPerString > 0)
                    ObteVio.Properties.Settings.Default.NumPanelsInSequence = result.ModulesPerString;

                // Runs before Save so the MPPT split it chooses is written in the same save.
                PersistL2DcInputSettings(result);

                ObteVio.Properties.Settings.Default.Save();
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to persist combiner input hardware settings: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "CombinerAutoCmd.PersistCombinerInputPlanningResult");
            }
        }

        /// <summary>
        /// Splits the chosen DC input total into MPPT count and strings per MPPT, accepting a
        /// source only when its product equals DcInputsPerL2 exactly. Example: a catalog spec with
        /// 4 MPPTs of 6 strings matches 24 and saves 4 and 6; if the dialog says 20, the catalog is
        /// skipped.
        /// </summary>
        private static void PersistL2DcInputSettings(CombinerInputPlanningResult result)
        {
            if (result == null || result.DcInputsPerL2 <= 0)
                return;

            // Primary path: catalog spec → settings.
            var spec = InverterCatalog.FindByName(result.L2InverterName);
            if (spec != null && spec.MaxMpptInputs > 0 && spec.StringsPerMpptInput > 0
                && spec.MaxMpptInputs * spec.StringsPerMpptInput == result.DcInputsPerL2)
            {
                ObteVio.Properties.Settings.Default.L2NumMppt = spec.MaxMpptInputs;
                ObteVio.Properties.Settings.Default.L2StringsPerMppt = spec.StringsPerMpptInput;
                return;
            }

            // Fallback 1: InverterTypeConfig lookup.
            try
            {
                var typeConfig = InverterTypeConfigFactory.FromDatabase('A', result.L2InverterName);
                // The type config must report the same total DC inputs; any exception from the
                // database lookup drops through to the generic split.
                if (typeConfig != null && typeConfig.NumMpptTrackers > 0 && typeConfig.TotalDcInputs > 0
                    && typeConfig.TotalDcInputs == result.DcInputsPerL2)
                {
                    ObteVio.Properties.Settings.Default.L2NumMppt = typeConfig.NumMpptTrackers;
                    ObteVio.Properties.Settings.Default.L2StringsPerMppt = typeConfig.DcInputsPerMppt;
                    return;
                }
            }
            catch { /* fall through to generic fallback */ }

            // Fallback 2: keep total DC input count consistent; assume one MPPT with that many inputs.
            ObteVio.Properties.Settings.Default.L2NumMppt = 1;
            // The last fallback saves 1 MPPT with all inputs on it, so for 20 inputs it saves 1
            // and 20, keeping the product equal to the chosen total.
            ObteVio.Properties.Settings.Default.L2StringsPerMppt = result.DcInputsPerL2;
        }

        // ------------------------------------------------------------------
        // Predict the total L2 DC input count from the discovered L2s and the
        // configured MPPT settings. Returns 0 when L2 grouping cannot be
        // predicted yet (no L2s discovered or missing MPPT settings).
        // ------------------------------------------------------------------
        private int ResolveDownstreamDcInputCount(List<ObteVio.CombinerPlacement.L2Snapshot> l2Snapshots)
        {
            // Example: 3 discovered L2s with 4 MPPTs of 6 strings each give 3 * 4 * 6 = 72. Any
            // zero or negative factor returns 0 rather than a partial product.
            int l2Count = l2Snapshots == null ? 0 : l2Snapshots.Count;
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int strPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            if (l2Count <= 0 || mppts <= 0 || strPerMppt <= 0) return 0;
            return l2Count * mppts * strPerMppt;
        }

        /// <summary>
        /// Gathers every planning input the dialog needs; the DC/AC ratio target falls back to 1.2
        /// when the spec is missing or has no positive ratio.
        /// </summary>
        private CombinerInputPlanRequest BuildCombinerInputPlanRequest(
            int totalStrings,
            List<ObteVio.CombinerPlacement.L2Snapshot> l2Snapshots,
            int currentTarget,
            InverterSpec l2Spec)
        {
            int l2Count = l2Snapshots == null ? 0 : l2Snapshots.Count;
            int dcInputsPerL2 = ResolveDcInputsPerL2ForCombinerPlanning(l2Spec);
            double modulePmaxW = ResolveModulePmaxWForCombinerPlanning();
            double totalL2AcKw = ResolveTotalL2AcKwForCombinerPlanning(l2Spec, l2Count);

            return new CombinerInputPlanRequest
            {
                TotalStrings = totalStrings,
                L2Count = l2Count,
                DcInputsPerL2 = dcInputsPerL2,
                CurrentStringsPerInput = currentTarget,
                ModulesPerString = ObteVio.Properties.Settings.Default.NumPanelsInSequence,
                ModulePmaxW = modulePmaxW,
                L2InverterName = ResolveL2InverterNameForCombinerPlanning(l2Spec),
                ModuleName = ResolveModuleNameForCombinerPlanning(),
                TotalL2AcKw = totalL2AcKw,
                TargetDcAcRatio = (l2Spec != null && l2Spec.DcAcRatio > 0d)
                    ? l2Spec.DcAcRatio
                    : 1.2,
                CombinerInputCatalog = CombinerBoxAutoResizer.DefaultCatalog
            };
        }

        /// <summary>
        /// Prefers the model with the most L2s in the drawing, breaking ties by name,
        /// case-insensitively: counts {B:3, A:3, C:1} give "A". This name is returned even when the
        /// catalog does not know it, unlike the spec lookup below, so the name and the spec can
        /// differ.
        /// </summary>
        private string ResolveL2InverterNameForCombinerPlanning(InverterSpec l2Spec)
        {
            FixedL2InverterHardwareSummary hardware = ReadFixedL2HardwareSummary();
            if (hardware != null && hardware.ModelCounts.Count > 0)
            {
                string dominantModel = hardware.ModelCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => kv.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(dominantModel))
                    return dominantModel;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.L2InverterSelection))
                    return ObteVio.Properties.Settings.Default.L2InverterSelection.Trim();
            }
            catch { }

            // Returns an empty string when no source has a name.
            return l2Spec?.DisplayName ?? "";
        }

        /// <summary>
        /// Tries ModuleSelection, then ModuleName, trimmed; each read has its own try so a failing
        /// setting does not hide the next one.
        /// </summary>
        private string ResolveModuleNameForCombinerPlanning()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.ModuleSelection))
                    return ObteVio.Properties.Settings.Default.ModuleSelection.Trim();
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.ModuleName))
                    return ObteVio.Properties.Settings.Default.ModuleName.Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Order of trust: fixed hardware found in the drawing, then the L2 selection setting, the
        /// active frame preset's inverter type, the general inverter selection, and finally the
        /// catalog default. Each source is read in its own try, so one failure does not drop the
        /// others.
        /// </summary>
        private InverterSpec ResolveL2InverterSpecForCombinerPlanning()
        {
            InverterSpec fixedHardwareSpec = ResolveDominantFixedL2InverterSpec();
            if (fixedHardwareSpec != null)
                return fixedHardwareSpec;

            var candidateNames = new List<string>();
            try { candidateNames.Add(ObteVio.Properties.Settings.Default.L2InverterSelection); } catch { }
            try
            {
                var frame = new FramePresetStore().GetActive();
                candidateNames.Add(frame?.InverterTypeName);
            }
            catch { }
            try { candidateNames.Add(ObteVio.Properties.Settings.Default.InverterSelection); } catch { }

            foreach (var name in candidateNames)
            {
                var spec = InverterCatalog.FindByName(name);
                if (spec != null) return spec;
            }

            return InverterCatalog.Default();
        }

        /// <summary>
        /// The larger of the configured MPPT product and the catalog count wins. Example: settings
        /// 4 * 4 = 16 and catalog 24 give 24 with a message; settings 16 and catalog 0 give 16;
        /// both 0 give 0.
        /// </summary>
        private int ResolveDcInputsPerL2ForCombinerPlanning(InverterSpec l2Spec)
        {
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int strPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            int configured = (mppts > 0 && strPerMppt > 0) ? mppts * strPerMppt : 0;
            int catalog = ResolveCatalogDcInputsPerL2(l2Spec);

            if (catalog > configured)
            {
                if (configured > 0)
                {
                    mWriter.WriteMessage(
                        "\nLEAFCOMBINERAUTO: using catalog L2 DC input count "
                        + catalog.ToString(CultureInfo.InvariantCulture)
                        + " instead of stale configured count "
                        + configured.ToString(CultureInfo.InvariantCulture)
                        + ".");
                }
                return catalog;
            }

            if (configured > 0) return configured;
            if (catalog > 0) return catalog;
            return 0;
        }

        /// <summary>
        /// A positive MaxStringsPerInverter is preferred over the MPPT product; 0 means the spec
        /// gives no count.
        /// </summary>
        private static int ResolveCatalogDcInputsPerL2(InverterSpec l2Spec)
        {
            if (l2Spec == null) return 0;

            if (l2Spec.MaxStringsPerInverter > 0)
                return l2Spec.MaxStringsPerInverter;

            if (l2Spec.MaxMpptInputs > 0 && l2Spec.StringsPerMpptInput > 0)
                return l2Spec.MaxMpptInputs * l2Spec.StringsPerMpptInput;

            return 0;
        }

        /// <summary>
        /// Returns null when there is no summary, no models, or no catalog match for the dominant
        /// model; the message prints only on a match. Each call reads the drawing summary again.
        /// </summary>
        private InverterSpec ResolveDominantFixedL2InverterSpec()
        {
            FixedL2InverterHardwareSummary hardware = ReadFixedL2HardwareSummary();
            if (hardware == null || hardware.ModelCounts.Count == 0)
                return null;

            string dominantModel = hardware.ModelCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(dominantModel))
                return null;

            var spec = InverterCatalog.FindByName(dominantModel);
            if (spec != null)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: using fixed L2 hardware metadata for combiner planning: "
                    + spec.DisplayName + ".");
            }
            return spec;
        }

        /// <summary>
        /// With fixed metadata, the average kW of recognized units is scaled to the discovered L2
        /// count. Example: 900 kW over 3 units is 300 average; 4 L2s give 1200, and 0 L2s fall back
        /// to the 3 recognized units for 900. Otherwise the rated kVA times the count is used, else
        /// 0.
        /// </summary>
        private double ResolveTotalL2AcKwForCombinerPlanning(InverterSpec l2Spec, int l2Count)
        {
            FixedL2InverterHardwareSummary hardware = ReadFixedL2HardwareSummary();
            if (hardware != null && hardware.RecognizedCount > 0 && hardware.TotalAcKw > 0)
            {
                double averageKw = hardware.TotalAcKw / hardware.RecognizedCount;
                int count = l2Count > 0 ? l2Count : hardware.RecognizedCount;
                return averageKw * count;
            }

            if (l2Spec != null && l2Spec.RatedAcKva > 0 && l2Count > 0)
                return l2Spec.RatedAcKva * l2Count;

            return 0;
        }

        /// <summary>
        /// Any exception becomes null, which every caller treats as no fixed L2 hardware in the
        /// drawing.
        /// </summary>
        private FixedL2InverterHardwareSummary ReadFixedL2HardwareSummary()
        {
            try
            {
                return FixedL2InverterMetadata.Summarize(mDb);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries, in order, the Pmp setting, the database module named by ModuleSelection, the
        /// active frame preset, and the drawing's tracker module Pmax. Only positive values count.
        /// If none gives one, 550 W is used and a message says so.
        /// </summary>
        private double ResolveModulePmaxWForCombinerPlanning()
        {
            try
            {
                if (ObteVio.Properties.Settings.Default.Pmp > 0)
                    return ObteVio.Properties.Settings.Default.Pmp;
            }
            catch { }

            try
            {
                string selected = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    var module = DBUtils.GetModuleFromDB(selected);
                    if (module != null && module.Pmax > 0)
                        return module.Pmax;
                }
            }
            catch { }

            try
            {
                var frame = new FramePresetStore().GetActive();
                if (frame != null && frame.ModulePowerWp > 0)
                    return frame.ModulePowerWp;
            }
            catch { }

            try
            {
                var dp = new DrawingProperties();
                if (dp.Default != null && dp.Default.TrackerModulePmaxW > 0)
                    return dp.Default.TrackerModulePmaxW;
            }
            catch { }

            mWriter.WriteMessage("\nLEAFCOMBINERAUTO: module Pmax unavailable; using 550 W fallback for combiner input planning.");
            return 550;
        }

        /// <summary>
        /// True when the inverter type assigned to the given inverter number
        /// is flagged as SolarEdge.
        /// </summary>
        private bool IsInverterSolarEdge(int inverterNumber)
        {
            // Non-positive numbers are rejected first. The lookup goes number to type letter to
            // type config, and any missing step or exception yields false.
            if (inverterNumber <= 0) return false;
            try
            {
                var props = mDrawingProperties?.Default;
                if (props?.InverterTypeAssignments == null || props.InverterTypes == null) return false;
                if (!props.InverterTypeAssignments.TryGetValue(inverterNumber, out char letter)) return false;
                if (!props.InverterTypes.TryGetValue(letter, out var typeConfig)) return false;
                return typeConfig != null && typeConfig.IsSolarEdge;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the per-L2 rating as total AC kW divided by L2 count, else the spec's rated kVA.
        /// Example: 1200 kW over 4 L2s gives "(300 kWac)"; 2500 gives "(2.50 MWac)"; a rating of 0
        /// shows the name alone.
        /// </summary>
        private string FormatCombinerPlanningInverterLabel(InverterSpec l2Spec, CombinerInputPlanRequest request)
        {
            string name = l2Spec != null && !string.IsNullOrWhiteSpace(l2Spec.DisplayName)
                ? l2Spec.DisplayName
                : "L2 inverter";

            double kw = request != null && request.L2Count > 0 && request.TotalL2AcKw > 0
                ? request.TotalL2AcKw / request.L2Count
                : (l2Spec != null ? l2Spec.RatedAcKva : 0);

            if (kw > 0)
            {
                string amount = kw >= 1000
                    ? (kw / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " MWac"
                    : kw.ToString("F0", CultureInfo.InvariantCulture) + " kWac";
                return name + " (" + amount + ")";
            }

            return name;
        }

        /// <summary>
        /// The name comes from settings, not from the request. Example output: "Mod (550 W, 28
        /// modules/string)"; without a name, just "550 W, 28 modules/string". Missing values read
        /// "unknown".
        /// </summary>
        private string FormatCombinerPlanningModuleLabel(CombinerInputPlanRequest request)
        {
            string name = "";
            try { name = ObteVio.Properties.Settings.Default.ModuleSelection; } catch { }
            if (string.IsNullOrWhiteSpace(name))
            {
                try { name = ObteVio.Properties.Settings.Default.ModuleName; } catch { }
            }

            string power = request != null && request.ModulePmaxW > 0
                ? request.ModulePmaxW.ToString("F0", CultureInfo.InvariantCulture) + " W"
                : "unknown W";
            string stringLength = request != null && request.ModulesPerString > 0
                ? request.ModulesPerString.ToString(CultureInfo.InvariantCulture) + " modules/string"
                : "unknown string length";
            if (!string.IsNullOrWhiteSpace(name))
                return name.Trim() + " (" + power + ", " + stringLength + ")";

            return power + ", " + stringLength;
        }

        /// <summary>
        /// A non-positive target leaves the options untouched. Otherwise the target is clamped to
        /// what the engine accepts, with a message when the value changes, and then sets the
        /// target, max, min and per-L2 limits.
        /// </summary>
        private void ApplyCombinerInputTargetToOptions(
            CombinerPlacementOptions options,
            int stringsPerInput,
            int totalInputStrings)
        {
            if (options == null || stringsPerInput <= 0)
                return;

            int selectedTargetBeforeFloor = stringsPerInput;
            stringsPerInput = CombinerInputPlanner.ClampStringsPerInput(stringsPerInput);
            if (stringsPerInput != selectedTargetBeforeFloor)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: source strings per L1 combiner raised from "
                    + selectedTargetBeforeFloor.ToString(CultureInfo.InvariantCulture)
                    + " to "
                    + stringsPerInput.ToString(CultureInfo.InvariantCulture)
                    + ", the smallest the placement engine accepts.");
            }

            int physicalSku = ResolveCombinerPhysicalSku(stringsPerInput);

            options.TargetInputs = stringsPerInput;
            // Max is the larger of the target and the matched SKU size, so the max is never below
            // the target.
            options.MaxInputs = Math.Max(stringsPerInput, physicalSku);
            // Integer division with a floor of 2: target 13 gives 6, and target 3 gives 2 because
            // 3 / 2 is 1.
            options.MinInputs = Math.Max(stringsPerInput / 2, 2);
            options.AllowRebalanceAboveTarget = false;

            int configuredDcInputsPerL2 = ResolveConfiguredL2DcInputsPerL2();
            // MaxL1PerL2 is set only when both MPPT settings are positive; otherwise the option
            // keeps its existing value.
            if (configuredDcInputsPerL2 > 0)
                options.MaxL1PerL2 = configuredDcInputsPerL2;

            mWriter.WriteMessage(
                $"\nLEAFCOMBINERAUTO: Using {stringsPerInput} source string(s) per placed L1 combiner as target "
                + $"with {physicalSku}-input combiner SKU capacity.");

            if (totalInputStrings > 0)
            {
                // Ceiling division: 100 strings at 12 per combiner give (100 + 11) / 12 = 9.
                int implied = (totalInputStrings + stringsPerInput - 1) / stringsPerInput;
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: "
                    + totalInputStrings.ToString("N0", CultureInfo.InvariantCulture)
                    + " source string(s) at target "
                    + stringsPerInput
                    + " implies about "
                    + implied.ToString("N0", CultureInfo.InvariantCulture)
                    + " L1 combiner(s) before row-boundary splits; row splits may increase the final count.");
            }

            if (configuredDcInputsPerL2 > 0)
            {
                mWriter.WriteMessage(
                    $"\nLEAFCOMBINERAUTO: Allowing up to {configuredDcInputsPerL2} L1 combiner(s) per L2 from configured DC input count.");
            }
        }

        /// <summary>
        /// The same MPPT product as the planning lookup, but without the catalog comparison, so it
        /// reflects only what is saved in settings.
        /// </summary>
        private static int ResolveConfiguredL2DcInputsPerL2()
        {
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int strPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            return (mppts > 0 && strPerMppt > 0) ? mppts * strPerMppt : 0;
        }

        /// <summary>
        /// Returns the first catalog size at or above the target, or the target itself when no
        /// entry is large enough.
        /// </summary>
        private static int ResolveCombinerPhysicalSku(int stringsPerInput)
        {
            int[] catalog = CombinerBoxAutoResizer.DefaultCatalog;
            for (int i = 0; i < catalog.Length; i++)
            {
                if (catalog[i] >= stringsPerInput)
                    return catalog[i];
            }

            return stringsPerInput;
        }

        /// <summary>
        /// Pre-built strings, when present, are counted directly. Otherwise the count is the number
        /// of distinct positive string numbers on panels: panels numbered 1, 1, 2 and 0 count as 2.
        /// </summary>
        private int CountPlacementStrings(
            List<ObteVio.CombinerPlacement.PanelGroupInputXY> groupInputs,
            List<ObteVio.CombinerPlacement.StringSummary> preBuiltStrings)
        {
            if (preBuiltStrings != null && preBuiltStrings.Count > 0)
                return preBuiltStrings.Count;

            var ids = new HashSet<int>();
            if (groupInputs == null)
                return 0;

            foreach (var group in groupInputs)
            {
                if (group?.Panels == null)
                    continue;
                foreach (var panel in group.Panels)
                {
                    if (panel != null && panel.StringNumber > 0)
                        ids.Add(panel.StringNumber);
                }
            }
            return ids.Count;
        }

        /// <summary>
        /// Combiners are visited in L1Number order, and the map entry and the cable's inverter
        /// number are overwritten each time. If two combiners list the same string, the higher
        /// L1Number is what gets stored.
        /// </summary>
        private CombinerStringAssociationResult PersistStringAssociations(
            ObteVio.CombinerPlacement.CombinerPlacementResult placement,
            Dictionary<int, Cable> cableByStringId,
            Dictionary<int, Inverter> insertedL1ByNumber)
        {
            var result = new CombinerStringAssociationResult();
            if (placement?.Combiners == null || placement.Combiners.Count == 0)
                return result;

            if (cableByStringId == null || cableByStringId.Count == 0)
            {
                // Without cables, every served string id is counted as skipped and nothing is
                // written.
                result.Skipped = placement.Combiners.Sum(c => c.ServedStringIds == null ? 0 : c.ServedStringIds.Count);
                return result;
            }

            var assignmentsByStringId = new Dictionary<int, int>();
            foreach (var combiner in placement.Combiners.OrderBy(c => c.L1Number))
            {
                if (combiner?.ServedStringIds == null || combiner.ServedStringIds.Count == 0)
                    continue;

                // Strings of a combiner with no inserted L1 entity are all counted as skipped.
                if (!insertedL1ByNumber.TryGetValue(combiner.L1Number, out Inverter inserted) || inserted == null)
                {
                    result.Skipped += combiner.ServedStringIds.Count;
                    continue;
                }

                foreach (int stringId in combiner.ServedStringIds)
                {
                    if (!cableByStringId.TryGetValue(stringId, out Cable cable) || cable == null)
                    {
                        result.Skipped++;
                        continue;
                    }

                    assignmentsByStringId[stringId] = inserted.mNumber;
                    cable.mInverterNumber = inserted.mNumber;
                    if (inserted.mStrings == null)
                        inserted.mStrings = new List<Cable>();
                    // Cables are matched by handle, case-insensitively, so a cable is added to an
                    // inverter's list only once.
                    if (!inserted.mStrings.Any(c => c != null &&
                        string.Equals(c.mHandle, cable.mHandle, StringComparison.OrdinalIgnoreCase)))
                    {
                        inserted.mStrings.Add(cable);
                    }
                }
            }

            // When nothing was assigned, the store is not touched and StringsAssigned stays 0.
            if (assignmentsByStringId.Count == 0)
                return result;

            try
            {
                // A false return is turned into an exception, so both a rejected write and a
                // thrown one count as one failure.
                if (!CombinerStringAssignmentStore.Save(mDb, assignmentsByStringId))
                    throw new System.Exception("AutoCAD rejected the compact XRecord write.");

                // Counts distinct string ids stored, not cable links.
                result.StringsAssigned = assignmentsByStringId.Count;
            }
            catch (System.Exception ex)
            {
                result.Failures++;
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to persist compact string/L1 assignment map: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "CombinerAutoCmd.PersistStringL1AssignmentMap");
            }

            return result;
        }

        /// <summary>
        /// Returns one more than the highest string number found in tag data: numbers 3 and 7 give
        /// 8. With no tags, or when reading fails, it returns 1.
        /// </summary>
        private int ResolveNextStringNumber()
        {
            int maxId = 0;
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var tagData = GetAllTagXData(mDb, tr);
                    if (tagData != null)
                    {
                        foreach (var td in tagData)
                        {
                            if (td != null && td.mStringNumber > maxId)
                                maxId = td.mStringNumber;
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
                // Best-effort numbering for auto-created tags.
            }

            return maxId + 1;
        }
    }
}
