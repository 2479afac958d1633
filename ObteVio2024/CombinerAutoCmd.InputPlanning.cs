/*
 * Plans and supports combiner placement for the LEAFCOMBINERAUTO command: it picks strings per
 * combiner input, can try a cloud solver, writes input and output snapshot dumps, routes cabling
 * afterwards and can erase inserted entities. Hardware values come from layered fallbacks: fixed
 * L2 metadata read from the drawing database, saved settings, the active frame preset, the
 * inverter catalog and finally hard defaults. Most lookups catch their own exceptions, so a
 * failing source only passes control to the next one. PromptForCombinerInputTarget builds a plan
 * request from these values, shows the planning dialog and saves the choice back into settings,
 * which ApplyCombinerInputTargetToOptions and the L2 DC input helpers read later. The path
 * returned by TryDumpPlacementInput is the file that TryPlaceWithCloudCombiner uploads; messages
 * go to mWriter, and failures also go to telemetry.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Test1.Telemetry;
using ObteVio.CombinerPlacement;
using ObteVio.Palette.Steps.PvcaseParity;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Holds the router's LastCombinerDrawnVdrop after TryRouteCablingAfterCombinerPlacement
        /// runs; it stays null until routing succeeds far enough to reach that assignment.
        /// </summary>
        private IReadOnlyList<CombinerPlacement.CombinerDrawnVdrop>? _drawnCombinerVdrop;

        /// <summary>
        /// Returns true only when DC homeruns exist and, in the L1/L2 collector case, feeder cables
        /// exist too; every other result, including an exception, adds a warning to the outcome and
        /// returns false.
        /// </summary>
        private bool TryRouteCablingAfterCombinerPlacement(CommandOutcome outcome)
        {
            try
            {
                mWriter.WriteMessage("\n\nLEAFCOMBINERAUTO: routing DC cabling now via HomerunsAuto automatic mode.");

                // Placement inserted combiners during its own transaction. Re-sync
                // inverter cache before routing so homeruns see the new boxes.
                try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }

                var router = new OptiHomerunCmd();
                // Runs the router inside this command with both flags set to true; anything it
                // throws is caught below and reported as a cabling failure.
                router.Run(true, true);
                _drawnCombinerVdrop = router.LastCombinerDrawnVdrop;

                // Reads the counts back from the drawing instead of trusting the router, so the
                // outcome records what is actually present after routing.
                var cableStatus = PvcaseParityElectricalStatus.ReadCurrentDrawing();
                outcome
                    .AddCount("dc_homeruns", cableStatus.DcHomeruns)
                    .AddCount("feeder_cables", cableStatus.FeederCables)
                    .AddCount("cable_runs", cableStatus.CableRuns)
                    .AddCount("l1_devices", cableStatus.L1Devices)
                    .AddCount("l2_devices", cableStatus.L2Devices);

                // The two-level collector case applies only when the setting is on and the drawing
                // really has both L1 and L2 devices; with the setting on but zero L2 devices,
                // feeders are not required.
                bool usingMicroinverters =
                    ObteVio.Properties.Settings.Default.UseL2Collectors &&
                    cableStatus.L1Devices > 0 &&
                    cableStatus.L2Devices > 0;

                // Example: 40 homeruns with 0 feeders passes when the collector case is off, but
                // fails into the warning below when it is on.
                if (cableStatus.DcHomeruns > 0 && (!usingMicroinverters || cableStatus.FeederCables > 0))
                {
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: automatic cabling complete (" + cableStatus.DcHomeruns + " DC homerun cable(s), " + cableStatus.FeederCables + " feeder cable(s)).");
                    return true;
                }

                if (cableStatus.DcHomeruns > 0)
                {
                    outcome.AddWarning("Automatic homerun routing created DC homeruns, but feeder cables are still missing.");
                    return false;
                }

                outcome.AddWarning("Automatic homerun routing ran, but no DC homerun cables were detected.");
                return false;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: automatic cabling failed: " + ex.Message);
                Telemetry.TrackException(ex, "CombinerAutoCmd.AutoRouteCabling");
                outcome.AddWarning("Automatic cabling failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the text reported by the dumper, which TryPlaceWithCloudCombiner treats as a
        /// file path; on failure it returns null after a message, with no warning and no telemetry.
        /// </summary>
        private string? TryDumpPlacementInput(CombinerPlacementRequest request)
        {
            try
            {
                var dumper = new CombinerPlacementDumpCmd();
                // The input dump has no result yet, so the context is built with a null result and
                // all counters at zero.
                string args = dumper.DumpPlacementInputSnapshot("LEAFCOMBINERAUTO", request, BuildDumpCommandContext(request, null, 0, 0, 0, 0, 0));
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: input placement dump wrote " + args);
                return args;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: input placement dump failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null whenever no usable cloud result exists, after adding a warning that gives
        /// the reason. The checks run in order: environment switch, dump file present, signed in,
        /// solver call, non-empty combiner list.
        /// </summary>
        private CombinerPlacementResult? TryPlaceWithCloudCombiner(
            CombinerPlacementRequest request,
            string? inputDumpPath,
            CommandOutcome outcome)
        {
            if (!CloudCombinerPlacementClient.IsEnabledFromEnvironment())
            {
                outcome.AddWarning("Cloud combiner placement disabled by LEAF_COMBINER_PLACEMENT_CLOUD; local engine fallback used.");
                return null;
            }

            if (string.IsNullOrEmpty(inputDumpPath) || !File.Exists(inputDumpPath))
            {
                outcome.AddWarning("Cloud combiner placement skipped: input dump was not available.");
                return null;
            }

            try
            {
                // Login is checked inside the try so that a failing authentication check takes the
                // same fallback path as a solver error.
                if (!Auth0Service.IsAuthenticated || string.IsNullOrEmpty(Auth0Service.AccessToken))
                {
                    outcome.AddWarning("Cloud combiner placement skipped: run LEAFLOGIN first.");
                    return null;
                }

                string endpoint = CloudCombinerPlacementClient.ResolveEndpointFromEnvironment();
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: sending placement dump to cloud combiner solver: " + endpoint);

                // Sends the dump file's JSON text as it is, so the cloud solver sees the same
                // snapshot that was written to disk.
                string dumpJson = File.ReadAllText(inputDumpPath);
                var client = new CloudCombinerPlacementClient(endpoint);
                // Blocks on the async call with GetAwaiter().GetResult(), which rethrows the
                // original exception rather than an AggregateException, so ex.Message below is the
                // solver's own error.
                CombinerPlacementResult? result = client
                    .SolveDumpJsonAsync(dumpJson, Auth0Service.AccessToken)
                    .GetAwaiter()
                    .GetResult();

                // A null result, a null list and an empty list are all treated as no answer, so an
                // empty cloud solution never replaces the local engine.
                if (result == null || result.Combiners == null || result.Combiners.Count == 0)
                {
                    outcome.AddWarning("Cloud combiner placement returned no combiners; falling back to local engine.");
                    return null;
                }

                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: cloud combiner solver returned " +
                    result.Combiners.Count.ToString(CultureInfo.InvariantCulture) +
                    " combiner(s).");
                return result;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cloud combiner solver failed; falling back to local engine: " + ex.Message);
                Telemetry.TrackException(ex, "CombinerAutoCmd.CloudCombinerPlacement");
                outcome.AddWarning("Cloud combiner placement failed; local engine fallback used: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the post-placement snapshot together with the caller's counters; a failure only
        /// writes a message, so dumping can never stop the command.
        /// </summary>
        private void TryDumpPlacementOutput(
            CombinerPlacementRequest request,
            CombinerPlacementResult? result,
            int placedCount,
            int failedCount,
            int stringsAssociated,
            int stringAssociationFailures,
            int panelGroupsUpdated)
        {
            try
            {
                var dumper = new CombinerPlacementDumpCmd();
                string args = dumper.DumpPlacementOutputSnapshot(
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
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: output placement dump wrote " + args);
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: output placement dump failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an anonymous object that the dumper serializes as command context. It mixes
        /// current settings, global inverter and L2 list sizes, and request and result sizes, and
        /// any null along the way counts as zero.
        /// </summary>
        private object BuildDumpCommandContext(
            CombinerPlacementRequest? request,
            CombinerPlacementResult? result,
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
                configuredCombinerInputs = ObteVio.Properties.Settings.Default.CombinerBoxConnections,
                l1CollectorsPerL2 = ObteVio.Properties.Settings.Default.L1CollectorsPerL2,
                l2NumMppt = ObteVio.Properties.Settings.Default.L2NumMppt,
                l2StringsPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt,
                cloudRequested = request?.Options?.RouteHomerunsInCloud == true,
                inverterCountEnvelope = App.gInverterList?.Count ?? 0,
                l2CountEnvelope = App.gL2CollectorList?.Count ?? 0,
                panelGroupCountEnvelope = request?.PanelGroups?.Count ?? 0,
                preBuiltStringCountEnvelope = request?.PreBuiltStrings?.Count ?? 0,
                outputCombinerCount = result?.Combiners?.Count ?? 0,
                placedCount,
                failedCount,
                stringsAssociated,
                stringAssociationFailures,
                panelGroupsUpdated
            };
        }

        /// <summary>
        /// Erases the given entities in one transaction and then re-syncs the inverter cache so
        /// removed boxes are no longer listed. A null collection does nothing.
        /// </summary>
        private void EraseInsertedObjects(IEnumerable<ObjectId> objectIds)
        {
            if (objectIds == null)
            {
                return;
            }

            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objectId in objectIds)
                    {
                        try
                        {
                            // Null or already erased ids are skipped, so calling this twice with
                            // the same ids is harmless.
                            if (objectId.IsNull || objectId.IsErased)
                            {
                                continue;
                            }

                            // Only entities are erased; an id that opens as some other object type
                            // is left alone.
                            if (tr.GetObject(objectId, OpenMode.ForWrite, false)
                                is Entity entity && !entity.IsErased)
                            {
                                entity.Erase();
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The commit happens even if individual erases failed, so every erase that
                    // succeeded is kept.
                    tr.Commit();
                }

                // Runs after the commit so the cache rebuild sees the erased entities as gone.
                try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: cancel cleanup warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the dialog is cancelled, -1 when the user changed string length, and
        /// otherwise the strings-per-input target to use. If the dialog throws, it falls back to
        /// the saved target without saving anything.
        /// </summary>
        private int PromptForCombinerInputTarget(
            int totalStrings,
            List<CombinerPlacement.L2Snapshot> l2Snapshots)
        {
            int currentTarget = ObteVio.Properties.Settings.Default.CombinerBoxConnections;
            // A saved value of zero or less is replaced by 12 for both the dialog's starting value
            // and the fallback return.
            if (currentTarget <= 0)
            {
                currentTarget = 12;
            }

            InverterSpec l2Spec = ResolveL2InverterSpecForCombinerPlanning();
            var request = BuildCombinerInputPlanRequest(
                totalStrings,
                l2Snapshots,
                currentTarget,
                l2Spec);

            string inverterLabel = FormatCombinerPlanningInverterLabel(l2Spec, request);
            string moduleLabel = FormatCombinerPlanningModuleLabel(request);

            try
            {
                CombinerInputPlanningResult decision =
                    CombinerInputPlanningDialog.Prompt(
                        request,
                        inverterLabel,
                        moduleLabel);

                if (decision.Choice == CombinerResizeChoice.Cancelled)
                {
                    return 0;
                }

                // A dialog result of zero or less keeps the current target, so the dialog can
                // confirm hardware without also choosing a size.
                int target = decision.StringsPerInput > 0
                    ? decision.StringsPerInput
                    : currentTarget;
                // Settings are saved before the string-length check, so the -1 return still keeps
                // the chosen hardware and target.
                PersistCombinerInputPlanningResult(decision, target);
                if (decision.StringLengthChanged)
                {
                    return -1;
                }
                return target;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: strings-per-input picker failed; using current setting. " +
                    ex.Message);
                Telemetry.TrackException(ex, "CombinerAutoCmd.PromptCombinerInputTarget");
                return currentTarget;
            }
        }

        /// <summary>
        /// Copies each dialog value into settings only when it is present and positive, so blank or
        /// zero fields never overwrite saved values; the settings are saved once at the end.
        /// </summary>
        private void PersistCombinerInputPlanningResult(
            CombinerInputPlanningResult result,
            int selectedTarget)
        {
            if (result == null)
            {
                return;
            }

            try
            {
                if (selectedTarget > 0)
                {
                    ObteVio.Properties.Settings.Default.CombinerBoxConnections = selectedTarget;
                }

                if (!string.IsNullOrWhiteSpace(result.L2InverterName))
                {
                    ObteVio.Properties.Settings.Default.L2InverterSelection = result.L2InverterName!.Trim();
                }

                if (!string.IsNullOrWhiteSpace(result.ModuleName))
                {
                    ObteVio.Properties.Settings.Default.ModuleSelection = result.ModuleName!.Trim();
                    // The module name goes into both ModuleSelection and ModuleName, so the
                    // lookups below that read either setting agree.
                    ObteVio.Properties.Settings.Default.ModuleName = result.ModuleName!.Trim();
                }

                if (result.ModulePmaxW > 0)
                {
                    ObteVio.Properties.Settings.Default.Pmp = result.ModulePmaxW;
                }

                if (result.ModulesPerString > 0)
                {
                    ObteVio.Properties.Settings.Default.NumPanelsInSequence = result.ModulesPerString;
                }

                // Called before Save() so the MPPT shape is written in the same save.
                PersistL2DcInputSettings(result);
                ObteVio.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: failed to persist combiner input hardware settings: " +
                    ex.Message);
                Telemetry.TrackException(ex, "CombinerAutoCmd.PersistCombinerInputPlanningResult");
            }
        }

        /// <summary>
        /// Splits the chosen DC input total into an MPPT count and strings per MPPT. It prefers a
        /// catalog spec whose product matches exactly, then a database type config, and falls back
        /// to one tracker holding every input. Example: 24 inputs with a spec of 4 MPPTs times 6
        /// strings stores 4 and 6; with no match it stores 1 and 24.
        /// </summary>
        private static void PersistL2DcInputSettings(CombinerInputPlanningResult result)
        {
            // A non-positive total leaves both settings untouched.
            if (result == null || result.DcInputsPerL2 <= 0)
            {
                return;
            }

            InverterSpec? spec = InverterCatalog.FindByName(result.L2InverterName);
            if (spec != null &&
                spec.MaxMpptInputs > 0 &&
                spec.StringsPerMpptInput > 0 &&
                spec.MaxMpptInputs * spec.StringsPerMpptInput == result.DcInputsPerL2)
            {
                ObteVio.Properties.Settings.Default.L2NumMppt = spec.MaxMpptInputs;
                ObteVio.Properties.Settings.Default.L2StringsPerMppt = spec.StringsPerMpptInput;
                return;
            }

            try
            {
                // Looks up type letter 'A' by inverter name; its tracker count is taken only when
                // its total DC input count matches the dialog's total.
                InverterTypeConfig? config = InverterTypeConfigFactory.FromDatabase('A', result.L2InverterName);
                if (config != null &&
                    config.NumMpptTrackers > 0 &&
                    config.TotalDcInputs > 0 &&
                    config.TotalDcInputs == result.DcInputsPerL2)
                {
                    ObteVio.Properties.Settings.Default.L2NumMppt = config.NumMpptTrackers;
                    ObteVio.Properties.Settings.Default.L2StringsPerMppt = config.DcInputsPerMppt;
                    return;
                }
            }
            catch
            {
                // Fall through to the simple one-tracker shape when the catalog
                // only gave us a total DC input count.
            }

            ObteVio.Properties.Settings.Default.L2NumMppt = 1;
            ObteVio.Properties.Settings.Default.L2StringsPerMppt = result.DcInputsPerL2;
        }

        /// <summary>
        /// Multiplies the L2 count by the saved MPPT shape. Example: 3 L2s times 4 MPPTs times 6
        /// strings gives 72; if any factor is zero or less the result is 0.
        /// </summary>
        private int ResolveDownstreamDcInputCount(List<CombinerPlacement.L2Snapshot>? l2Snapshots)
        {
            int l2Count = l2Snapshots?.Count ?? 0;
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int stringsPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            if (l2Count <= 0 || mppts <= 0 || stringsPerMppt <= 0)
            {
                return 0;
            }

            return l2Count * mppts * stringsPerMppt;
        }

        /// <summary>
        /// Gathers everything the planning dialog needs into one request. The DC input count,
        /// module power and total AC power each go through their own fallback chain, and the target
        /// DC/AC ratio falls back to 1.2 when the spec gives none.
        /// </summary>
        private CombinerPlacement.CombinerInputPlanRequest BuildCombinerInputPlanRequest(
            int totalStrings,
            List<CombinerPlacement.L2Snapshot>? l2Snapshots,
            int currentTarget,
            InverterSpec? l2Spec)
        {
            int l2Count = l2Snapshots?.Count ?? 0;
            int dcInputsPerL2 = ResolveDcInputsPerL2ForCombinerPlanning(l2Spec);
            double modulePmaxW = ResolveModulePmaxWForCombinerPlanning();
            double totalL2AcKw = ResolveTotalL2AcKwForCombinerPlanning(l2Spec, l2Count);

            return new CombinerPlacement.CombinerInputPlanRequest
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
                TargetDcAcRatio = l2Spec != null && l2Spec.DcAcRatio > 0
                    ? l2Spec.DcAcRatio
                    : 1.2,
                CombinerInputCatalog = CombinerPlacement.CombinerBoxAutoResizer.DefaultCatalog
            };
        }

        /// <summary>
        /// Prefers the most common model in the drawing's fixed L2 metadata, then the saved L2
        /// selection, then the spec's display name.
        /// </summary>
        private string? ResolveL2InverterNameForCombinerPlanning(InverterSpec? l2Spec)
        {
            FixedL2InverterHardwareSummary fixedHardware = ReadFixedL2HardwareSummary();
            if (fixedHardware != null && fixedHardware.ModelCounts.Count > 0)
            {
                // Orders by count, highest first, and breaks ties by name ignoring case. Example:
                // {"b":3, "A":3, "c":1} gives "A".
                string dominantFixed = fixedHardware.ModelCounts
                    .OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => kv.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(dominantFixed))
                {
                    return dominantFixed;
                }
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.L2InverterSelection))
                {
                    return ObteVio.Properties.Settings.Default.L2InverterSelection.Trim();
                }
            }
            catch
            {
            }

            return l2Spec?.DisplayName;
        }

        /// <summary>
        /// Returns the trimmed ModuleSelection, else the trimmed ModuleName, else an empty string,
        /// so the result is never null even though the signature allows it.
        /// </summary>
        private string? ResolveModuleNameForCombinerPlanning()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.ModuleSelection))
                {
                    return ObteVio.Properties.Settings.Default.ModuleSelection.Trim();
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(ObteVio.Properties.Settings.Default.ModuleName))
                {
                    return ObteVio.Properties.Settings.Default.ModuleName.Trim();
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Never returns null. It uses fixed drawing metadata first, then tries candidate names in
        /// order: the saved L2 selection, the active preset's inverter type and the general
        /// inverter selection. The first name the catalog resolves wins, and the catalog default is
        /// used last.
        /// </summary>
        private InverterSpec ResolveL2InverterSpecForCombinerPlanning()
        {
            InverterSpec? fixedHardwareSpec = ResolveDominantFixedL2InverterSpec();
            if (fixedHardwareSpec != null)
            {
                return fixedHardwareSpec;
            }

            var candidates = new List<string>();
            // Each source is read in its own try, so a failure in one does not skip the later
            // candidates.
            try { candidates.Add(ObteVio.Properties.Settings.Default.L2InverterSelection); } catch { }

            try
            {
                var store = new FramePresetStore();
                FramePreset? active = store.GetActive();
                candidates.Add(active?.InverterTypeName);
            }
            catch
            {
            }

            try { candidates.Add(ObteVio.Properties.Settings.Default.InverterSelection); } catch { }

            foreach (string? candidate in candidates)
            {
                InverterSpec? spec = InverterCatalog.FindByName(candidate);
                if (spec != null)
                {
                    return spec;
                }
            }

            return InverterCatalog.Default();
        }

        /// <summary>
        /// Compares the saved MPPT shape with the catalog count and uses the larger one, with a
        /// message when a positive saved count is overridden. Example: saved 4×6=24 against catalog
        /// 32 gives 32; against catalog 20 it gives 24. It returns 0 when neither source has a
        /// count.
        /// </summary>
        private int ResolveDcInputsPerL2ForCombinerPlanning(InverterSpec? l2Spec)
        {
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int stringsPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            int configured = mppts > 0 && stringsPerMppt > 0
                ? mppts * stringsPerMppt
                : 0;

            int catalog = ResolveCatalogDcInputsPerL2(l2Spec);
            if (catalog > configured)
            {
                if (configured > 0)
                {
                    mWriter.WriteMessage(
                        "\nLEAFCOMBINERAUTO: using catalog L2 DC input count " +
                        catalog.ToString(CultureInfo.InvariantCulture) +
                        " instead of stale configured count " +
                        configured.ToString(CultureInfo.InvariantCulture) + ".");
                }
                return catalog;
            }

            if (configured > 0)
            {
                return configured;
            }

            return catalog > 0 ? catalog : 0;
        }

        /// <summary>
        /// Prefers the spec's maximum strings per inverter, then MPPT inputs times strings per
        /// MPPT, else 0; a null spec gives 0.
        /// </summary>
        private static int ResolveCatalogDcInputsPerL2(InverterSpec? l2Spec)
        {
            if (l2Spec == null)
            {
                return 0;
            }

            if (l2Spec.MaxStringsPerInverter > 0)
            {
                return l2Spec.MaxStringsPerInverter;
            }

            if (l2Spec.MaxMpptInputs > 0 && l2Spec.StringsPerMpptInput > 0)
            {
                return l2Spec.MaxMpptInputs * l2Spec.StringsPerMpptInput;
            }

            return 0;
        }

        /// <summary>
        /// Resolves the most common fixed L2 model through the catalog. It returns null when there
        /// is no metadata or the name is not in the catalog, and logs only when a spec is found.
        /// </summary>
        private InverterSpec? ResolveDominantFixedL2InverterSpec()
        {
            FixedL2InverterHardwareSummary hardware = ReadFixedL2HardwareSummary();
            if (hardware == null || hardware.ModelCounts.Count == 0)
            {
                return null;
            }

            // Uses the same ordering as ResolveL2InverterNameForCombinerPlanning, so both pick the
            // same dominant model.
            string dominant = hardware.ModelCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(dominant))
            {
                return null;
            }

            InverterSpec? spec = InverterCatalog.FindByName(dominant);
            if (spec != null)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: using fixed L2 hardware metadata for combiner planning: " +
                    spec.DisplayName + ".");
            }

            return spec;
        }

        /// <summary>
        /// Prefers the average rating of the recognized fixed units scaled to the L2 count, then
        /// the spec rating times the count, else 0. Example: 1000 kW across 4 recognized units with
        /// 6 L2s gives 250 × 6 = 1500; with no L2 snapshots it gives 1000.
        /// </summary>
        private double ResolveTotalL2AcKwForCombinerPlanning(
            InverterSpec? l2Spec,
            int l2Count)
        {
            FixedL2InverterHardwareSummary hardware = ReadFixedL2HardwareSummary();
            if (hardware != null && hardware.RecognizedCount > 0 && hardware.TotalAcKw > 0)
            {
                double averageKw = hardware.TotalAcKw / hardware.RecognizedCount;
                // With no L2 snapshots, the number of recognized units stands in as the count.
                int countForKw = l2Count > 0 ? l2Count : hardware.RecognizedCount;
                return averageKw * countForKw;
            }

            if (l2Spec != null && l2Spec.RatedAcKva > 0 && l2Count > 0)
            {
                return l2Spec.RatedAcKva * l2Count;
            }

            return 0;
        }

        /// <summary>
        /// Turns any failure while reading metadata into null; callers check for null before
        /// reading ModelCounts.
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
        /// Tries in order: the saved Pmp, the database record for the selected module, the active
        /// preset's module power and the drawing's tracker module power. Only when all of them fail
        /// does it log and return 550 W, so planning always gets a positive value.
        /// </summary>
        private double ResolveModulePmaxWForCombinerPlanning()
        {
            try
            {
                if (ObteVio.Properties.Settings.Default.Pmp > 0)
                {
                    return ObteVio.Properties.Settings.Default.Pmp;
                }
            }
            catch
            {
            }

            try
            {
                string? moduleName = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(moduleName))
                {
                    PVModule module = DBUtils.GetModuleFromDB(moduleName);
                    if (module != null && module.Pmax > 0)
                    {
                        return module.Pmax;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var store = new FramePresetStore();
                FramePreset active = store.GetActive();
                if (active != null && active.ModulePowerWp > 0)
                {
                    return active.ModulePowerWp;
                }
            }
            catch
            {
            }

            try
            {
                var drawingProps = new DrawingProperties();
                if (drawingProps.Default != null &&
                    drawingProps.Default.TrackerModulePmaxW > 0)
                {
                    return drawingProps.Default.TrackerModulePmaxW;
                }
            }
            catch
            {
            }

            mWriter.WriteMessage(
                "\nLEAFCOMBINERAUTO: module Pmax unavailable; using 550 W fallback for combiner input planning.");
            return 550.0;
        }

        /// <summary>
        /// Follows the inverter number to its type letter and then to that type's config, and
        /// returns the config's flag. A number of zero or less, any missing link and any exception
        /// all give false.
        /// </summary>
        private bool IsInverterSolarEdge(int inverterNumber)
        {
            if (inverterNumber <= 0)
            {
                return false;
            }

            try
            {
                DrawingPropertiesJson? props = mDrawingProperties?.Default;
                if (props?.InverterTypeAssignments == null || props.InverterTypes == null)
                {
                    return false;
                }
                if (!props.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeChar))
                {
                    return false;
                }
                if (!props.InverterTypes.TryGetValue(typeChar, out InverterTypeConfig? config))
                {
                    return false;
                }
                return config != null && config.IsSolarEdge;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the dialog's inverter text. It uses the average AC rating per L2 when the request
        /// has one, else the spec's rating, and formats 1000 kW and above as MWac. Example: 1500 kW
        /// over 6 L2s gives "(250 kWac)"; 4200 kW per unit gives "(4.20 MWac)". With no rating it
        /// shows the name alone.
        /// </summary>
        private string FormatCombinerPlanningInverterLabel(
            InverterSpec? l2Spec,
            CombinerPlacement.CombinerInputPlanRequest request)
        {
            string name = l2Spec != null && !string.IsNullOrWhiteSpace(l2Spec.DisplayName)
                ? l2Spec.DisplayName
                : "L2 inverter";
            double acKw = request != null && request.L2Count > 0 && request.TotalL2AcKw > 0
                ? request.TotalL2AcKw / request.L2Count
                : (l2Spec?.RatedAcKva ?? 0);

            if (acKw > 0)
            {
                string size = acKw >= 1000.0
                    ? (acKw / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " MWac"
                    : acKw.ToString("F0", CultureInfo.InvariantCulture) + " kWac";
                return name + " (" + size + ")";
            }

            return name;
        }

        /// <summary>
        /// Builds the dialog's module text as "name (watts, length)", showing "unknown" parts for
        /// missing values. Example: "X (550 W, 28 modules/string)"; with no saved name it drops the
        /// name and parentheses.
        /// </summary>
        private string FormatCombinerPlanningModuleLabel(
            CombinerPlacement.CombinerInputPlanRequest request)
        {
            string name = "";
            try { name = ObteVio.Properties.Settings.Default.ModuleSelection; }
            catch { }
            if (string.IsNullOrWhiteSpace(name))
            {
                try { name = ObteVio.Properties.Settings.Default.ModuleName; }
                catch { }
            }

            string watts = request != null && request.ModulePmaxW > 0
                ? request.ModulePmaxW.ToString("F0", CultureInfo.InvariantCulture) + " W"
                : "unknown W";
            string length = request != null && request.ModulesPerString > 0
                ? request.ModulesPerString.ToString(CultureInfo.InvariantCulture) + " modules/string"
                : "unknown string length";

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim() + " (" + watts + ", " + length + ")";
            }

            return watts + ", " + length;
        }

        /// <summary>
        /// Turns the chosen target into placement limits: the target itself, a maximum of the
        /// smallest catalog size that fits, and a minimum of half the target but at least 2.
        /// Rebalancing above the target is turned off. A null options object or a target of zero or
        /// less changes nothing.
        /// </summary>
        private void ApplyCombinerInputTargetToOptions(
            CombinerPlacementOptions options,
            int stringsPerInput,
            int totalInputStrings)
        {
            if (options == null || stringsPerInput <= 0)
            {
                return;
            }

            int requestedSourceSize = stringsPerInput;
            // The clamp can only raise the value, as the message below says, and all later limits
            // use the clamped value.
            stringsPerInput = CombinerInputPlanner.ClampStringsPerInput(stringsPerInput);
            if (stringsPerInput != requestedSourceSize)
            {
                mWriter.WriteMessage(
                    "\nLEAFCOMBINERAUTO: source strings per L1 combiner raised from " +
                    requestedSourceSize.ToString(CultureInfo.InvariantCulture) +
                    " to " +
                    stringsPerInput.ToString(CultureInfo.InvariantCulture) +
                    ", the smallest the placement engine accepts.");
            }

            int physicalSkuCapacity = ResolveCombinerPhysicalSku(stringsPerInput);
            options.TargetInputs = stringsPerInput;
            // Math.Max keeps the maximum from falling below the target when the catalog has no
            // size large enough.
            options.MaxInputs = Math.Max(stringsPerInput, physicalSkuCapacity);
            // Example: a target of 10 gives a minimum of 5; a target of 3 gives 2, not 1.
            options.MinInputs = Math.Max(stringsPerInput / 2, 2);
            options.AllowRebalanceAboveTarget = false;

            int configuredDcInputsPerL2 = ResolveConfiguredL2DcInputsPerL2();
            if (configuredDcInputsPerL2 > 0)
            {
                // The saved L2 DC input total becomes the cap on L1 combiners per L2; with no
                // saved shape, the options' existing cap is kept.
                options.MaxL1PerL2 = configuredDcInputsPerL2;
            }

            mWriter.WriteMessage(
                $"\nLEAFCOMBINERAUTO: Using {stringsPerInput} source string(s) per placed L1 combiner as target " +
                $"with {physicalSkuCapacity}-input combiner SKU capacity.");
            if (totalInputStrings > 0)
            {
                // Ceiling division. Example: 250 strings at target 12 gives (250 + 11) / 12 = 21
                // combiners.
                int estimateCombiners = (totalInputStrings + stringsPerInput - 1)
                    / stringsPerInput;
                mWriter.WriteMessage(
                    $"\nLEAFCOMBINERAUTO: {totalInputStrings.ToString("N0", CultureInfo.InvariantCulture)} source string(s) " +
                    $"at target {stringsPerInput} implies about {estimateCombiners.ToString("N0", CultureInfo.InvariantCulture)} " +
                    "L1 combiner(s) before row-boundary splits; row splits may increase the final count.");
            }

            if (configuredDcInputsPerL2 > 0)
            {
                mWriter.WriteMessage(
                    $"\nLEAFCOMBINERAUTO: Allowing up to {configuredDcInputsPerL2} L1 combiner(s) per L2 from configured DC input count.");
            }
        }

        private static int ResolveConfiguredL2DcInputsPerL2()
        {
            int mppts = ObteVio.Properties.Settings.Default.L2NumMppt;
            int stringsPerMppt = ObteVio.Properties.Settings.Default.L2StringsPerMppt;
            if (mppts <= 0 || stringsPerMppt <= 0)
            {
                return 0;
            }

            return mppts * stringsPerMppt;
        }

        /// <summary>
        /// Returns the first catalog entry, in catalog order, that is at least the target, or the
        /// target itself when none is big enough. Example: a catalog reading 8, 12, 16 and a target
        /// of 10 gives 12.
        /// </summary>
        private static int ResolveCombinerPhysicalSku(int stringsPerInput)
        {
            foreach (int sku in CombinerPlacement.CombinerBoxAutoResizer.DefaultCatalog)
            {
                if (sku >= stringsPerInput)
                {
                    return sku;
                }
            }

            return stringsPerInput;
        }

        /// <summary>
        /// Pre-built strings, when any exist, are counted directly and panel data is ignored.
        /// Otherwise the distinct positive string numbers across all panels are counted, skipping
        /// null groups and panels. Example: panels numbered 1, 1, 2 and 0 give 2.
        /// </summary>
        private int CountPlacementStrings(
            List<PanelGroupInputXY>? groupInputs,
            List<StringSummary>? preBuiltStrings)
        {
            if (preBuiltStrings != null && preBuiltStrings.Count > 0)
            {
                return preBuiltStrings.Count;
            }

            var stringNumbers = new HashSet<int>();
            if (groupInputs == null)
            {
                return 0;
            }

            foreach (PanelGroupInputXY group in groupInputs)
            {
                if (group?.Panels == null)
                {
                    continue;
                }

                foreach (PanelInputXY panel in group.Panels)
                {
                    if (panel != null && panel.StringNumber > 0)
                    {
                        stringNumbers.Add(panel.StringNumber);
                    }
                }
            }

            return stringNumbers.Count;
        }
    }
}
