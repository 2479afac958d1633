/*
 * Manages panel-group layout data and inverter sizing for the branch command. It trims padding
 * from a panel matrix, keeps the largest connected island of panels in the main grid, and moves
 * the handles of smaller islands to the added-panel list. Inverter lookups go from the inverter
 * number to a type letter, then to a type configuration, and fall back to the settings-based
 * defaults. L2 sizing reads DC capacities from model space, picks an inverter spec, builds a
 * recommendation and shows a confirmation dialog. The rest handles voltage-window warnings, the
 * interactive string swap and erasing string entities by group or by touched panel, all through
 * the shared mDb, mWriter, mSettings, mDrawingProperties and mPrompt members.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.DesignScript.Geometry;
using AutoCAD;
using Cable_Sizing;
using Dimensioning;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Guards;
using ObteVio.Guardrails.UI;
using ObteVio.Core.Design;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using static ObteVio.AcadCommandBaseCore;
using static AcadUtils;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Layout = Autodesk.AutoCAD.DatabaseServices.Layout;
using static ACadUtilsCore;
using Newtonsoft.Json.Serialization;
using LeafTelemetry;
using ThreadTask = System.Threading.Tasks.Task;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Test1.Telemetry;
using ObteVio;
using ClipperLib;
using System.Data.SQLite;
using ObteVio.Properties;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Removes the outer padding rows and the outer padding panels of each row
        /// from the matrix JSON, so the row/column indices match the drawing grid.
        /// </summary>
        private void StripMatrixJsonPadding(JObject jsonObj)
        {
            // Fewer than three rows are left untouched, so stripping both ends never removes the
            // only content row. For example, five rows become three.
            if (jsonObj["Rows"] is not JArray rows || rows.Count < 3) return;
            rows.RemoveAt(rows.Count - 1);
            rows.RemoveAt(0);
            // Each row token is cast to JObject, so a row that is not an object throws here. A row
            // with fewer than two panels keeps them all, and a row of six panels becomes four.
            foreach (JToken rowToken in rows)
            {
                if (((JObject)rowToken)["Panels"] is JArray panels && panels.Count >= 2)
                {
                    panels.RemoveAt(panels.Count - 1);
                    panels.RemoveAt(0);
                }
            }
        }
        /// <summary>
        /// Indexes the matrix directly with each position, so positions must already be in range.
        /// Only cells with Code 1 and a non-empty Id add a handle, so empty cells in an island are
        /// skipped.
        /// </summary>
        private List<string> ExtractIslandPanelHandles(MatrixJson matrix, List<(int r, int c)> positions)
        {
            List<string> handles = new List<string>();

            foreach (var (r, c) in positions)
            {
                PanelJson panel = matrix.Rows[r].Panels[c];
                if (panel.Code == 1 && !string.IsNullOrEmpty(panel.Id))
                {
                    handles.Add(panel.Id);
                }
            }

            return handles;
        }
        /// <summary>
        /// Returns false when either JSON part is null, when there are at most one island, or when
        /// every island handle was already in the added list. Otherwise it clears the small
        /// islands' cells and moves their handles out of the main handle list.
        /// </summary>
        private bool CheckAndHandleIslands(PanelGroupData pgdata)
        {
            if (pgdata?.matrixJson == null || pgdata.panelGroupJson == null)
                return false;

            List<List<(int r, int c)>> islands = DetectIslands(pgdata.matrixJson);

            // Zero or one island means nothing is disconnected from the main grid.
            if (islands.Count <= 1)
                return false;

            // OrderByDescending is a stable sort, so when islands tie in size the first one
            // detected is kept as the main island.
            var largestIsland = islands.OrderByDescending(i => i.Count).First();
            // The comparison is by list reference, so only the chosen list is excluded, even if
            // another island has the same count.
            var smallIslands = islands.Where(i => i != largestIsland).ToList();

            // The set removes duplicate positions, so a cell listed in two islands is cleared only
            // once.
            var islandPositions = new HashSet<(int r, int c)>();
            foreach (var island in smallIslands)
            {
                foreach (var pos in island)
                    islandPositions.Add(pos);
            }

            // Handles are collected before the cells are cleared below, because clearing sets each
            // Id to empty and would leave nothing to collect.
            List<string> padCycledHandles = new List<string>();
            foreach (var island in smallIslands)
            {
                padCycledHandles.AddRange(ExtractIslandPanelHandles(pgdata.matrixJson, island));
            }

            foreach (var (r, c) in islandPositions)
            {
                // Positions outside the current row or panel bounds are skipped instead of
                // throwing.
                if (r < pgdata.matrixJson.Rows.Count && c < pgdata.matrixJson.Rows[r].Panels.Count)
                {
                    // Code 0, an empty Id and Seq 0 turn the cell into an empty slot in the
                    // matrix.
                    pgdata.matrixJson.Rows[r].Panels[c].Code = 0;
                    pgdata.matrixJson.Rows[r].Panels[c].Id = "";
                    pgdata.matrixJson.Rows[r].Panels[c].Seq = 0;
                }
            }

            int movedCount = 0;
            foreach (string handle in padCycledHandles)
            {
                // The check is case-insensitive. Only newly added handles raise movedCount, so
                // with three island handles and one already in the added list, movedCount is 2.
                if (!pgdata.panelGroupJson.AddedPanelHandlesList.Contains(handle, StringComparer.OrdinalIgnoreCase))
                {
                    pgdata.panelGroupJson.AddedPanelHandlesList.Add(handle);
                    movedCount++;
                }
                // The handle is removed from the main list even when it was already in the added
                // list, so it ends up in only one of the two lists.
                pgdata.panelGroupJson.PanelHandlesList.RemoveAll(h =>
                    string.Equals(h, handle, StringComparison.OrdinalIgnoreCase));
            }

            if (movedCount > 0)
            {
                mWriter.WriteMessage($"\nIsland detected: {movedCount} panels in {smallIslands.Count} disconnected region(s) removed from main grid and added to jumper flow.");
            }

            // This can be false even though cells were cleared above, when all the handles were
            // already in the added list.
            return movedCount > 0;
        }
        /// <summary>
        /// Takes the Y of the first panel with Code 1 whose Id has a known position. It returns 0
        /// when the row has no such panel, so a caller cannot tell that case apart from a row that
        /// really sits at Y = 0.
        /// </summary>
        private double GetRowY(PanelRowJson row, Dictionary<string, Point2d> existingPanelPositions)
        {
            foreach (PanelJson panel in row.Panels)
            {
                if (panel.Code == 1 && existingPanelPositions.ContainsKey(panel.Id))
                {
                    return existingPanelPositions[panel.Id].Y;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the number of strings per inverter for resistance calculations.
        /// Uses the box input count of a matching L1 inverter, then the inverter's type
        /// configuration, then the project defaults.
        /// </summary>
        protected int GetStringsPerInverter(int inverterNumber)
        {
            // Prefer the box input count of a matching L1 inverter.
            try
            {
                // Only an L1 inverter with a matching number and a positive BoxInputCount counts,
                // and the first match in list order wins. Any exception here is swallowed, and the
                // code falls through to the type lookup.
                var l1 = App.gInverterList?.FirstOrDefault(i =>
                    i != null && !i.IsL2 && i.mNumber == inverterNumber && i.BoxInputCount > 0);
                if (l1 != null)
                    return l1.BoxInputCount;
            }
            catch
            {
                // Fall back to the type configuration and project defaults.
            }

            // Pure drawing-property map reads, no AutoCAD objects touched.
            var defaults = mDrawingProperties?.Default;
            // A two-step lookup: the inverter number maps to a type letter, and that letter maps
            // to a config. A missing map or key at either step falls through to the project
            // default.
            if (defaults?.InverterTypeAssignments != null &&
                defaults.InverterTypeAssignments.TryGetValue(inverterNumber, out char inverterKey) &&
                defaults.InverterTypes != null &&
                defaults.InverterTypes.TryGetValue(inverterKey, out InverterTypeConfig config))
            {
                return config.StringsPerInverter;
            }

            return GetDefaultStringsPerInverter();
        }

        /// <summary>
        /// Gets the default strings per inverter for the project.
        /// </summary>
        protected int GetDefaultStringsPerInverter()
        {
            // With a combiner box the setting is used as is. Otherwise the count is MPPTs times
            // strings per MPPT, so 4 MPPTs with 2 strings each give 8.
            if (mSettings.UseCombinerBox)
                return mSettings.CombinerBoxConnections;
            return mSettings.NumMppt * mSettings.StringsPerMppt;
        }
        /// <summary>
        /// Gets the default strings per inverter based on whether placing L1 or L2 inverters.
        /// When placingL1 is true, uses the CombinerBoxConnections setting.
        /// When placingL1 is false, uses NumMppt * StringsPerMppt.
        /// </summary>
        protected int GetDefaultStringsPerInverter(bool placingL1)
        {
            // This overload picks the formula from the argument instead of from the UseCombinerBox
            // setting.
            if (!placingL1)
                return mSettings.NumMppt * mSettings.StringsPerMppt;
            return mSettings.CombinerBoxConnections;
        }

        /// <summary>
        /// Returns null when model space yields no capacities, when the engine gives no positive
        /// inverter count, or when anything throws. In each of those cases the caller sees no
        /// recommendation.
        /// </summary>
        private ObteVio.InverterSizingRecommendation TryRecommendL2InverterSizing(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            try
            {
                // The module wattage is resolved first because the capacity reader needs it to
                // turn panel counts into DC capacity.
                int modulePowerWp = ResolveProjectModulePowerWatts();
                var capacities = ObteVio.PanelGroupDcCapacityReader
                    .ReadFromModelSpace(mDb, tr, modulePowerWp);
                if (capacities.Count == 0)
                    return null;

                ObteVio.InverterSpec selected = ResolveL2InverterSpec();
                var recommendation = ObteVio.InverterSizingEngine.Recommend(
                    capacities,
                    selected);
                // A recommendation with no positive inverter count is dropped even if it was
                // computed. The reason is printed only when the engine marked it as not computed
                // and gave a non-blank reason.
                if (recommendation.InverterCount <= 0)
                {
                    if (!recommendation.Computed && !string.IsNullOrWhiteSpace(recommendation.NotComputedReason))
                    {
                        mWriter.WriteMessage("\nPanel-group inverter sizing not computed: " +
                            recommendation.NotComputedReason);
                    }
                    return null;
                }

                return recommendation;
            }
            catch (System.Exception ex)
            {
                // Failures are reported to the command line and to telemetry instead of being
                // rethrown, so sizing never stops the caller.
                mWriter.WriteMessage("\nUnable to compute panel-group inverter sizing: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.InverterAdd.L2PanelGroupSizing");
                return null;
            }
        }

        /// <summary>
        /// Tries four sources in order: the Pmp setting, the selected module's Pmax from the
        /// database, the active frame preset, then a fixed fallback. Each source sits in its own
        /// try so that a failure moves on to the next one.
        /// </summary>
        private int ResolveProjectModulePowerWatts()
        {
            try
            {
                double pmp = ObteVio.Properties.Settings.Default.Pmp;
                if (pmp > 0)
                    return (int)System.Math.Round(pmp);
            }
            catch { /* Fall through to catalog, preset, fallback. */ }

            try
            {
                string selection = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(selection))
                {
                    var module = ObteVio.DBUtils.GetModuleFromDB(selection);
                    if (module != null && module.Pmax > 0)
                        return (int)System.Math.Round(module.Pmax);
                }
            }
            catch { /* Fall through to preset and fallback. */ }

            try
            {
                ObteVio.FramePreset preset = new ObteVio.FramePresetStore().GetActive();
                if (preset != null && preset.ModulePowerWp > 0)
                    return preset.ModulePowerWp;
            }
            catch { /* Final fallback below. */ }

            return 535;
        }

        private ObteVio.InverterSpec ResolveL2InverterSpec()
        {
            // Candidate names are gathered in priority order: the L2 selection, the active
            // preset's inverter type, then the general inverter selection. A null preset adds a
            // null name, which is still passed to the catalog lookup.
            List<string> names = new List<string>();

            try { names.Add(ObteVio.Properties.Settings.Default.L2InverterSelection); }
            catch { /* Continue through fallback candidates. */ }

            try
            {
                var preset = new ObteVio.FramePresetStore().GetActive();
                names.Add(preset?.InverterTypeName);
            }
            catch { /* Continue through fallback candidates. */ }

            try { names.Add(ObteVio.Properties.Settings.Default.InverterSelection); }
            catch { /* Final fallback is the catalog default below. */ }

            // The first name the catalog resolves wins. Only if none resolve is the catalog
            // default returned.
            foreach (string name in names)
            {
                var spec = ObteVio.InverterCatalog.FindByName(name);
                if (spec != null)
                    return spec;
            }

            return ObteVio.InverterCatalog.Default();
        }

        /// <summary>
        /// A null recommendation returns true without showing anything, so callers go ahead with
        /// placement. Closing the dialog without pressing the button gives a result other than OK,
        /// which returns false.
        /// </summary>
        private bool ConfirmL2InverterSizing(ObteVio.InverterSizingRecommendation recommendation)
        {
            if (recommendation == null)
                return true;

            string mix = recommendation.HasMixedStringLengths
                ? "mixed 14-/18-string"
                : "uniform";
            string dcText = FormatDcMw(recommendation.TotalDcKw);
            // Invariant culture keeps the separators fixed. N0 groups thousands with no decimals,
            // so 12345 prints as "12,345", and F2 prints the DC/AC ratio with two decimals.
            string message = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sizing {0} {1} central inverters for {2} DC across {3} trackers ({4}).\n\n" +
                "{5:N0} strings total, about {6} strings per inverter. DC/AC ratio: {7:F2}.",
                recommendation.InverterCount,
                recommendation.Inverter?.DisplayName ?? "catalog",
                dcText,
                recommendation.TrackerCount,
                mix,
                recommendation.TotalStrings,
                recommendation.AverageStringsPerInverter,
                recommendation.ActualDcAcRatio);

            // The using blocks dispose the form and both controls once the modal dialog returns.
            using (var form = new System.Windows.Forms.Form())
            using (var label = new System.Windows.Forms.Label())
            using (var button = new System.Windows.Forms.Button())
            {
                form.Text = "Place inverters";
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new System.Drawing.Size(520, 170);
                form.ShowInTaskbar = false;

                label.Text = message;
                label.Location = new System.Drawing.Point(18, 18);
                label.Size = new System.Drawing.Size(484, 92);
                label.Font = new System.Drawing.Font("Segoe UI", 9.5F);
                label.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
                form.Controls.Add(label);

                button.Text = "Place inverters";
                button.Size = new System.Drawing.Size(130, 32);
                button.Location = new System.Drawing.Point(372, 122);
                button.DialogResult = System.Windows.Forms.DialogResult.OK;
                button.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
                form.Controls.Add(button);
                // Setting AcceptButton lets Enter confirm the dialog just as a click on the button
                // does.
                form.AcceptButton = button;

                return form.ShowDialog() == System.Windows.Forms.DialogResult.OK;
            }
        }

        /// <summary>
        /// Converts kW to MW. Values of 100 MW or more show no decimals, so 123,400 kW prints as
        /// "123 MW", while 45,230 kW prints as "45.2 MW".
        /// </summary>
        private static string FormatDcMw(double totalDcKw)
        {
            double mw = totalDcKw / 1000.0;
            string format = mw >= 100.0 ? "0" : "0.0";
            return mw.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " MW";
        }

        private bool ShouldUsePatternFallbackAfterCloud(bool placeAsL2, bool demo)
        {
            // All four conditions must hold: L2 placement, not demo, L2 collectors enabled, and an
            // installation design that is not roof. The roof comparison ignores case.
            return placeAsL2
                && !demo
                && Properties.Settings.Default.UseL2Collectors
                && !string.Equals(Properties.Settings.Default.InstallationDesign,
                    AppConstants.Roof,
                    StringComparison.OrdinalIgnoreCase);
        }

        private void ReportPatternFallbackAfterCloud(string reason)
        {
            // The reason is appended only when it is non-blank, so a missing reason still gives
            // the base message.
            string message = "Cloud optimizer failed; Branch used pattern placement instead.";
            if (!string.IsNullOrWhiteSpace(reason))
                message += " Reason: " + reason;

            // Runs the pattern placement command for all inverters with the built message, then
            // passes its outcome to the reporter for display and tracking.
            PatternDevicePlacementCmd patternCommand = new PatternDevicePlacementCmd();
            CommandOutcomeReporter.ShowAndTrack(
                patternCommand.Run("AddAllInverters", message, true));
        }

        /// <summary>
        /// Gets the full InverterTypeConfig for an inverter from drawing properties.
        /// Returns null if no type configuration is found (legacy mode).
        /// </summary>
        protected InverterTypeConfig GetInverterTypeConfig(int inverterNumber)
        {
            // Pure drawing-property map reads, no AutoCAD objects touched.
            var defaults = mDrawingProperties?.Default;
            // The same two-step assignment and type lookup as GetStringsPerInverter. It returns
            // null when either map or either key is missing, instead of falling back to settings.
            if (defaults?.InverterTypeAssignments != null &&
                defaults.InverterTypeAssignments.TryGetValue(inverterNumber, out char inverterKey) &&
                defaults.InverterTypes != null &&
                defaults.InverterTypes.TryGetValue(inverterKey, out InverterTypeConfig config))
            {
                return config;
            }
            return null;
        }

        /// <summary>
        /// Best-effort voltage-window validation for the chosen inverter. Logs a
        /// warning line when Voc-cold or Vmp-hot falls outside the inverter's MPPT
        /// range — the string is still placed, but the operator hears about the
        /// out-of-range condition and can decide whether to adjust the preset's
        /// panel count or pick a different inverter.
        /// </summary>
        private void WarnIfStringVoltageWindowViolated(int inverterNumber)
        {
            try
            {
                // With no snapshot there are no module or temperature inputs, so validation is
                // skipped entirely.
                DesignSnapshot snapshot = DesignSnapshotCollector.Collect();
                if (snapshot == null) return;

                InverterTypeConfig inv = GetInverterTypeConfig(inverterNumber);
                if (inv == null && snapshot.InverterTypes != null)
                {
                    inv = snapshot.InverterTypes.Values.FirstOrDefault(c => c != null);
                }

                // Without any configuration, zero limits and a non-SolarEdge flag are passed on to
                // the validator.
                double maxDcV = inv != null ? inv.MaxDcVoltage : 0.0;
                double minMpptV = inv != null ? inv.MpptVoltageRangeMin : 0.0;
                bool isSe = inv != null && inv.IsSolarEdge;

                GuardrailResult result = StringCreationGuard.ValidateVoltageWindow(
                    snapshot.ModuleVoc,
                    snapshot.ModuleBVocPct,
                    snapshot.ModuleVmp,
                    snapshot.PanelsInSequence,
                    maxDcV, minMpptV,
                    snapshot.DesignMinTempC,
                    snapshot.DesignMaxTempC,
                    isSe);

                // Only a non-null result is written, and it is formatted as the rule title, the
                // description, then the current value against the limit.
                if (result != null && mWriter != null)
                {
                    mWriter.WriteMessage("\nString voltage-window warning: " + result.RuleTitle +
                                         ". " + result.Description + " " + result.CurrentValue + " vs " +
                                         result.LimitValue + ".");
                }
            }
            catch
            {
                // Validation is best-effort. Never block placement on a crash in
                // the validator or in snapshot collection.
            }
        }

        /// <summary>
        /// Gets the color family for an inverter's strings based on its type.
        /// Returns default colors if no type configuration exists.
        /// </summary>
        protected int[] GetTypeColorArray(int inverterNumber)
        {
            // Uses the type's color family when the inverter has an assigned type config, and
            // otherwise the default array built by BranchCmdCore.
            InverterTypeConfig config = GetInverterTypeConfig(inverterNumber);
            if (config != null)
                return config.ColorFamily;

            // Fallback to default colors
            return BranchCmdCore.buildColorArray();
        }

        /// <summary>
        /// Gets the inverter type key (letter) for an inverter.
        /// Used for assigning string outputs to the correct inverter type.
        /// </summary>
        protected char GetInverterTypeKey(int inverterNumber)
        {
            // Assignment lookup only, no AutoCAD objects touched.
            var defaults = mDrawingProperties?.Default;
            // Any inverter without an assignment, including the case where no drawing properties
            // are loaded, reports type 'A'.
            if (defaults?.InverterTypeAssignments != null &&
                defaults.InverterTypeAssignments.TryGetValue(inverterNumber, out char key))
            {
                return key;
            }
            return 'A';
        }

        /// <summary>
        /// Lets the user pick two strings and swaps them.
        /// </summary>
        public void StringSwap()
        {
            // The same options are reused for both picks, with only the prompt message changed, so
            // both picks accept block references, polylines and MText.
            EntityPickOptions opts = new EntityPickOptions();
            opts.Message = "\nSelect First String: ";
            opts.RejectMessage = "\nInvalid selection";

            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference), true));
            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), true));
            opts.AllowedClasses.Add(new AllowedEntityClass(typeof(MText), true));

            EntityPickResult result = mPrompt.GetEntity(opts);
            if (result.Status != PromptResultStatus.OK) return;

            ObjectId firstId = result.ObjectId;

            opts.Message = "\nSelect Second String: ";
            result = mPrompt.GetEntity(opts);
            if (result.Status != PromptResultStatus.OK) return;

            ObjectId secondId = result.ObjectId;

            // The two picks are compared before any transaction is opened, so picking the same
            // string twice opens no transaction.
            if (firstId == secondId)
            {
                MessageBox.Show("Picked the same string twice", AppConstants.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                Cable firstCable = null;
                Cable secondCable = null;
                CableData firstCableData = null;
                CableData secondCableData = null;

                try
                {
                    // Loads the cable and circuit dictionaries in this transaction before either
                    // pick is resolved to cable data.
                    GetCableAndCircuitDictionaries(mDb, tr);

                    Entity firstEnt = tr.GetObject(firstId, OpenMode.ForRead) as Entity;
                    int oldColorIndex1 = firstEnt.ColorIndex;

                    Polyline firstPolyline = firstEnt as Polyline;
                    BlockReference firstBlockRef = firstEnt as BlockReference;
                    MText firstMText = firstEnt as MText;

                    // A polyline is resolved from its own handle and its XData under the program
                    // code. A block or MText is looked up as a string cable by its upper-cased
                    // handle. Any other entity leaves the cable data null.
                    if (firstPolyline != null)
                    {
                        firstCableData = GetCableData(firstPolyline.Handle.ToString(), firstPolyline.GetXDataForApplication(AppConstants.ProgramCode));
                    }
                    else if (firstBlockRef != null || firstMText != null)
                    {
                        firstCable = FindCableByHandle(AppConstants.String, firstEnt.Handle.ToString().ToUpper());
                        if (firstCable != null) firstCableData = firstCable.mCableData;
                    }

                    Entity secondEnt = tr.GetObject(secondId, OpenMode.ForRead) as Entity;
                    int oldColorIndex2 = secondEnt.ColorIndex;

                    Polyline secondPolyline = secondEnt as Polyline;
                    BlockReference secondBlockRef = secondEnt as BlockReference;
                    MText secondMText = secondEnt as MText;

                    if (secondPolyline != null)
                    {
                        secondCableData = GetCableData(secondPolyline.Handle.ToString(), secondPolyline.GetXDataForApplication(AppConstants.ProgramCode));
                    }
                    else if (secondBlockRef != null || secondMText != null)
                    {
                        secondCable = FindCableByHandle(AppConstants.String, secondEnt.Handle.ToString().ToUpper());
                        if (secondCable != null) secondCableData = secondCable.mCableData;
                    }

                    // Both picks must pass validation before the swap. Because && short-circuits,
                    // the second pick is not checked when the first one fails.
                    if (IsAValidString(tr, firstCableData, "First") && IsAValidString(tr, secondCableData, "Second"))
                    {
                        SwapStrings(tr, firstCableData, secondCableData);
                    }
                }
                catch (System.Exception e)
                {
                    // On any exception the transaction is aborted and the method returns, so the
                    // Commit below is skipped.
                    MessageBox.Show("Exception: " + e.Message, AppConstants.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Test1.Telemetry.Telemetry.TrackException(e, "BranchCmd.StringSwap");
                    tr.Abort();
                    return;
                }

                // Commit runs only when no exception was raised, so a partial swap is never
                // kept.
                tr.Commit();
            }
        }

        // Erases the entities of every existing string that belongs to the group.
        private void EraseGroupStrings(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                      PanelGroupData group,
                                      System.Collections.Generic.List<Cable> existingStrings)
        {
            // Group membership covers both the main and the added panel handle lists, so strings
            // on panels moved in by island handling are erased too.
            var members = AutoFillRevertLogic.GroupMembers(group.panelGroupJson.PanelHandlesList,
                                                           group.panelGroupJson.AddedPanelHandlesList);
            foreach (Cable cable in existingStrings)
            {
                CableData data = cable?.mCableData;
                // Strings with no cable data, or whose panels do not belong to the group, are left
                // alone.
                if (data == null || !AutoFillRevertLogic.BelongsToGroup(members, data.mPanelHandles))
                    continue;

                // Up to four entities make up a string: its polyline, its from and to entities,
                // and its circuit text.
                foreach (string handle in AutoFillRevertLogic.EntityHandles(
                             data.mPolylineHandle,
                             data.mFromHandle,
                             data.mToHandle,
                             data.mCircuitTextHandle))
                {
                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    // Null, invalid or already erased handles are skipped, so a string that is
                    // only partly present is still cleaned up.
                    if (id.IsNull || !id.IsValid || id.IsErased)
                        continue;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity != null && !entity.IsErased)
                        entity.Erase();
                }
            }
        }

        // Erases every string that touches any of the given panel handles and returns
        // how many strings were erased. No-op for a null panel set or string list.
        private int EraseStringsTouching(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                         System.Collections.Generic.HashSet<string> panels,
                                         System.Collections.Generic.List<Cable> existingStrings)
        {
            // Null inputs return 0. An empty set or list also gives 0 because nothing matches.
            if (panels == null || existingStrings == null)
                return 0;

            int erased = 0;
            foreach (Cable cable in existingStrings)
            {
                CableData data = cable?.mCableData;
                // A string counts as soon as any one of its panels is in the set. It does not need
                // to be fully inside the set.
                if (data == null || !AutoFillRevertLogic.TouchesAny(panels, data.mPanelHandles))
                    continue;

                foreach (string handle in AutoFillRevertLogic.EntityHandles(
                             data.mPolylineHandle,
                             data.mFromHandle,
                             data.mToHandle,
                             data.mCircuitTextHandle))
                {
                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    if (id.IsNull || !id.IsValid || id.IsErased)
                        continue;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity != null && !entity.IsErased)
                        entity.Erase();
                }

                // The count is per string, not per entity. A string is counted even when all of
                // its entities were already erased.
                erased++;
            }

            return erased;
        }
    }
}
