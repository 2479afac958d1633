/*
 * Routes DC homeruns from the cable strings of the inverters found in the drawing. Run first
 * selects strings, either all of them, one inverter's, or picked interactively. It then takes one
 * of two routes: a utility-scale direct homerun path that returns early, or a hub or direct
 * routing pass that computes, draws and reports a solution through the router. Both routes finish
 * by optionally routing L2 feeders, running a cable sizing post-process whose errors are reported
 * but not rethrown, and applying equipment masks under a document lock. Module electricals and
 * stored sizing defaults are cached in fields that Run resets, so each run resolves them once.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.CombinerPlacement;
using Test1.Telemetry;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio
{
    /// <summary>
    /// Optimized homerun routing with Steiner tree trunk/branch architecture.
    /// </summary>
    public class OptiHomerunCmd : AcadCommandBase
    {
        private const int UtilityScaleDirectHomerunThreshold = 1000;
        private const int UtilityScaleDirectFeederThreshold = 64;
        private const string UtilityHomerunPreviewLayer = "LEAF-DC-HOMERUN-PREVIEW";
        private const double UtilityPreviewGuideMaxDistanceDu = 20000.0;
        private const double UtilityPreviewGuideMinLengthDu = 100.0;
        private const double UtilityPreviewMergeOffsetToleranceDu = 6.0;
        private const double UtilityPreviewMergeEndpointToleranceDu = 12.0;
        /// <summary>
        /// Half a degree expressed in radians.
        /// </summary>
        private const double UtilityPreviewAngleToleranceRad = 0.5 * Math.PI / 180.0;
        private const int UtilityPreviewVisibleStackCount = 2;
        private const double UtilityPreviewOriginOffsetToleranceDu = 24.0;
        private const double UtilityPreviewOriginMaxOffsetToleranceDu = 384.0;
        private const int UtilityPreviewOriginMaxSegments = 6000;

        private const double DefaultAcFeederVoltageV = 480.0;
        private const double DefaultAcFeederPowerFactor = 0.95;

        private List<Cable> mSelectedStrings;
        private Dictionary<int, List<Inverter>> mInverterDictionary;
        private Dictionary<Polyline, PanelGroupData> mGroupPolylinePanelGroupDataDictionary;
        private List<Polyline> mPanelGroupOutlines;
        private HomerunSolution mSolution;
        private TrunkRouter mRouter;
        private Point2d? mUserHubPoint;
        private bool mDispersedMode;
        private HomerunRoutingConfig mRoutingConfig;
        private bool mUseFullCivilRouting;
        /// <summary>
        /// Paired with mCableSizingElectricals: this caches the stored defaults, and the flag below
        /// keeps their refusal message to one print per run.
        /// </summary>
        private int mNearestInverterFallbackCount;
        /// <summary>
        /// (Vmp, Isc, Source, ParserContract) resolved for cable sizing; null until computed.
        /// </summary>
        private (double Vmp, double Isc, string Source, string ParserContract)? mCableSizingElectricals;
        /// <summary>
        /// Null until ResolveStoredCableSizingDefaults first creates it, and reset to null at the
        /// start of every Run.
        /// </summary>
        private StoredDefaultsResult mStoredCableSizingDefaults;
        private bool mStoredCableSizingRefusalPrinted;
        /// <summary>
        /// Set only for the duration of RunForInverter; while it has a value, Run limits string
        /// selection to that inverter and forces dispersed routing.
        /// </summary>
        private int? mSingleInverterNumber;
        private Dictionary<ObjectId, Point2d> mInverterPositionMemo;

        /// <summary>
        /// Starts as an empty list, so readers get an empty collection rather than null before any
        /// run assigns it.
        /// </summary>
        public IReadOnlyList<CombinerDrawnVdrop> LastCombinerDrawnVdrop { get; private set; } = new List<CombinerDrawnVdrop>();

        /// <summary>
        /// Default layer used by the tutorial-scale path; the utility-scale and full civil paths
        /// overwrite it with the configured DC homerun layer.
        /// </summary>
        private string mTrunkLayerName = "HOMERUN-TRUNK";
        private string mBranchLayerName = "HOMERUN-BRANCH";
        /// <summary>
        /// Pi/12 radians, which is 15 degrees.
        /// </summary>
        private double mCorridorAngleTolerance = Math.PI / 12.0;

        public OptiHomerunCmd()
        {
            mSelectedStrings = new List<Cable>();
            mInverterDictionary = new Dictionary<int, List<Inverter>>();
            mGroupPolylinePanelGroupDataDictionary = new Dictionary<Polyline, PanelGroupData>();
            mPanelGroupOutlines = new List<Polyline>();
            // Placeholder configuration; Run replaces it with LoadRoutingConfig once strings have
            // been selected.
            mRoutingConfig = HomerunRoutingConfig.CreateDefault();
        }

        /// <summary>
        /// Forwards to shared static state in HomerunPaletteHandoff. Run treats true as hub
        /// routing, false as direct routing and null as no palette choice.
        /// </summary>
        internal static bool? PendingHubMode
        {
            get => HomerunPaletteHandoff.PendingHubMode;
            set => HomerunPaletteHandoff.PendingHubMode = value;
        }

        internal static bool? TakePendingHubMode() => HomerunPaletteHandoff.TakePendingHubMode();

        // Standard command: select strings, prompt for routing mode (if not set by palette)
        public void Run() => Run(autoSelectAll: false, skipPrompts: false);

        /// <summary>Called from palette: pick inverter(s), then auto-select all strings and route (no further prompts).</summary>
        public void Run(bool autoSelectAll) => Run(autoSelectAll: autoSelectAll, skipPrompts: autoSelectAll);

        /// <summary>Called from Inverter Diagram Apply: refresh one inverter without rerouting the array.</summary>
        public void RunForInverter(int inverterNumber)
        {
            // Assigned before Run so that string selection and the routing mode see it; the
            // finally block clears it even if Run throws, so a later full run is not limited to
            // this inverter.
            mSingleInverterNumber = inverterNumber;
            try
            {
                Run(autoSelectAll: true, skipPrompts: true);
            }
            finally
            {
                mSingleInverterNumber = null;
            }
        }

        /// <summary>Run optimized routing. When skipPrompts is true (e.g. from palette), mode comes from PendingHubMode; avoids blocking dialogs so the command completes.</summary>
        public void Run(bool autoSelectAll, bool skipPrompts)
        {
            // Clears the per-run caches so that module data and stored defaults are resolved
            // afresh, and a sizing refusal can be printed again.
            mCableSizingElectricals = null;
            mStoredCableSizingDefaults = null;
            mStoredCableSizingRefusalPrinted = false;
            // Read before the inverter and string checks, so the palette choice is consumed even
            // when the run stops early.
            bool? paletteChoice = TakePendingHubMode();
            FindAllInverterBlocks();
            // Relies on FindAllInverterBlocks having filled mInverterDictionary; an empty
            // dictionary ends the run before any selection prompt.
            if (mInverterDictionary.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo inverters found in drawing. Place inverters first.");
                return;
            }

            // Selection precedence: a single inverter, then auto-select or any palette choice (all
            // strings), and otherwise the interactive selection.
            if (mSingleInverterNumber.HasValue)
            {
                mSelectedStrings = GetStrings(useAllStrings: true, mSingleInverterNumber.Value);
                mDoc.Editor.WriteMessage($"\nRouting strings for inverter {mSingleInverterNumber.Value} only.");
            }
            else if (autoSelectAll || paletteChoice.HasValue)
            {
                mSelectedStrings = GetStrings(useAllStrings: true);
            }
            else
            {
                mSelectedStrings = GetStrings(useAllStrings: false);
            }

            if (mSelectedStrings.Count < 1)
            {
                mDoc.Editor.WriteMessage("\nNo strings selected.");
                return;
            }

            mDoc.Editor.WriteMessage($"\n{mSelectedStrings.Count} strings selected.");

            mRoutingConfig = LoadRoutingConfig();
            // Uses full civil routing when the count reaches the threshold. For example, with a
            // threshold of 200, 200 strings take civil routing and 199 take the tutorial-scale
            // fallback.
            mUseFullCivilRouting = mSelectedStrings.Count >= mRoutingConfig.FullRoutingStringThreshold;

            // When this path is taken, Run returns inside it, skipping the hub or direct choice,
            // metrics, the solution drawing and the obstruction report.
            if (ShouldUseUtilityScaleDirectHomerunRouting(autoSelectAll, skipPrompts))
            {
                mTrunkLayerName = mRoutingConfig.DcHomerunLayer;
                mDoc.Editor.WriteMessage(
                    $"\nUsing utility-scale direct DC homerun routing for {mSelectedStrings.Count} strings " +
                    $"(fast threshold {UtilityScaleDirectHomerunThreshold}; civil-aware router remains available below this size).");
                ProgressHelper.Show("Persisting utility-scale DC homeruns...");
                int utilityRouteCount;
                // ProgressHelper is closed in finally, so a failure while drawing does not leave
                // the progress display open.
                try
                {
                    utilityRouteCount = DrawUtilityScaleDirectHomeruns();
                    mDoc.Editor.WriteMessage($"\nUtility-scale direct homeruns persisted: {utilityRouteCount} virtual cable route(s).");
                }
                finally
                {
                    ProgressHelper.Close();
                }

                // L2 feeders are routed only when the setting is on and both global collector and
                // inverter lists are non-null and non-empty.
                if (ObteVio.Properties.Settings.Default.UseL2Collectors &&
                    App.gL2CollectorList != null && App.gL2CollectorList.Count > 0 &&
                    App.gInverterList != null && App.gInverterList.Count > 0)
                {
                    RouteL2Feeders();
                }

                // Sizing failures are written to the editor and tracked, then swallowed, so the
                // equipment masks below are still applied.
                try
                {
                    RunCableSizingPostProcess();
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage("\nCable sizing post-process error (ignored): " + ex.Message);
                    Telemetry.TrackException(ex, nameof(OptiHomerunCmd) + ".CableSizingPostProcess");
                }

                // Equipment masks are written to the database under a document lock.
                using (DocumentLock docLock = mDoc.LockDocument())
                {
                    AcadCommandBase.EnsureEquipmentMasks(mDb);
                }
                return;
            }

            if (mUseFullCivilRouting)
            {
                mTrunkLayerName = mRoutingConfig.DcHomerunLayer;
                mDoc.Editor.WriteMessage(
                    $"\nUsing full civil-aware DC routing on {mTrunkLayerName} " +
                    $"(threshold {mRoutingConfig.FullRoutingStringThreshold} strings).");
            }
            else
            {
                mDoc.Editor.WriteMessage(
                    $"\nUsing tutorial-scale homerun fallback " +
                    $"(< {mRoutingConfig.FullRoutingStringThreshold} strings).");
            }

            // Routing mode: single-inverter pass always dispersed; auto-run (skipPrompts): use hub if inverters are clustered; else palette then prompts
            if (mSingleInverterNumber.HasValue)
            {
                // A single-inverter refresh ignores any palette or prompt choice and never uses a
                // hub point.
                mDispersedMode = true;
                mUserHubPoint = null;
            }
            else if (paletteChoice.HasValue)
            {
                bool useHub = paletteChoice.Value;
                mDispersedMode = !useHub;
                // Choosing the hub from the palette asks for a location. If no point is returned,
                // the run stops before any routing is computed.
                mUserHubPoint = useHub ? PromptForHubLocation() : (Point2d?)null;
                mDoc.Editor.WriteMessage(useHub ? "\nUsing hub-based routing (palette)." : "\nUsing direct routing per inverter (palette).");
                if (useHub && !mUserHubPoint.HasValue)
                    return;
            }
            else if (skipPrompts)
            {
                // Auto-run from palette: use hub when inverters are clustered (e.g. different arrays), else direct
                bool useHub = AreInvertersClustered();
                // Chosen without prompting: clustered inverters get hub mode with no user hub
                // point, and otherwise direct mode.
                mDispersedMode = !useHub;
                mUserHubPoint = null;
                mDoc.Editor.WriteMessage(useHub ? "\nUsing hub-based routing (auto)." : "\nUsing direct routing per inverter (auto).");
            }
            else
            {
                // Standard command: use size-based default, user can override
                string defaultMode = AreInvertersClustered() ? "Hub" : "Direct";
                PromptKeywordOptions pko = new PromptKeywordOptions("\nRouting mode [Hub/Direct]: ");
                pko.Keywords.Add("Hub");
                pko.Keywords.Add("Direct");
                pko.Keywords.Default = defaultMode;
                pko.AllowNone = true;
                PromptResult modeResult = mDoc.Editor.GetKeywords(pko);
                if (modeResult.Status != PromptStatus.OK) return;
                if (modeResult.StringResult == "Hub")
                {
                    mDispersedMode = false;
                    mUserHubPoint = PromptForHubLocation();
                }
                else
                {
                    mDispersedMode = true;
                    mUserHubPoint = null;
                }
            }

            // Compute solution
            ProgressHelper.Show("Computing optimized routing...");
            try
            {
                GatherPanelGroupGeometry();  // Read polylines under lock (avoids COMException when cloning)
                ComputeOptimizedRouting();
            }
            finally
            {
                ProgressHelper.Close();
            }

            // Treated as a failure when the solution is null or contains neither trunks nor
            // branches. Nothing is drawn in that case.
            if (mSolution == null || (mSolution.Trunks.Count == 0 && mSolution.Branches.Count == 0))
            {
                mDoc.Editor.WriteMessage("\nFailed to compute routing solution.");
                return;
            }

            // Metrics are computed before the summary is read for printing.
            mSolution.CalculateMetrics();
            mDoc.Editor.WriteMessage("\n--- Optimized Homerun Metrics ---");
            mDoc.Editor.WriteMessage($"\n{mSolution.Metrics.GetSummary()}");

            DrawSolution();

            // Report any paths that could not avoid panel groups
            if (mRouter.ObstructedPathWarnings.Count > 0)
            {
                mDoc.Editor.WriteMessage($"\n\n*** WARNING: {mRouter.ObstructedPathWarnings.Count} path(s) could not avoid panel groups ***");
                mDoc.Editor.WriteMessage("\nUse HOMERUNADJUST to manually route these paths around obstacles.");
                // At most three warnings are listed. For example, with 5 warnings, 3 are printed,
                // followed by "... and 2 more".
                int showCount = Math.Min(3, mRouter.ObstructedPathWarnings.Count);
                for (int i = 0; i < showCount; i++)
                {
                    mDoc.Editor.WriteMessage($"\n  - {mRouter.ObstructedPathWarnings[i]}");
                }
                if (mRouter.ObstructedPathWarnings.Count > showCount)
                {
                    mDoc.Editor.WriteMessage($"\n  ... and {mRouter.ObstructedPathWarnings.Count - showCount} more");
                }
            }

            if (ObteVio.Properties.Settings.Default.UseL2Collectors &&
                App.gL2CollectorList != null && App.gL2CollectorList.Count > 0 &&
                App.gInverterList != null && App.gInverterList.Count > 0)
            {
                RouteL2Feeders();
            }

            try
            {
                RunCableSizingPostProcess();
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage("\nCable sizing post-process error (ignored): " + ex.Message);
                Telemetry.TrackException(ex, nameof(OptiHomerunCmd) + ".CableSizingPostProcess");
            }

            using (DocumentLock docLock = mDoc.LockDocument())
            {
                AcadCommandBase.EnsureEquipmentMasks(mDb);
            }

            mDoc.Editor.WriteMessage("\nOptimized homeruns created. Use HOMERUNADJUST to modify paths.");
        }

        /// <summary>
        /// Returns the cached tuple when one exists. Otherwise it combines module data with the
        /// string Vmp setting and caches the result for the rest of the run.
        /// </summary>
        private (double Vmp, double Isc, string Source, string ParserContract) ResolveCableSizingElectricals()
        {
            if (mCableSizingElectricals.HasValue)
                return mCableSizingElectricals.Value;

            double? moduleVmp = null;
            double? moduleIsc = null;
            double? moduleImp = null;
            // Any failure in the settings read or module lookup resets all three module values to
            // null, leaving Resolve to work without module data.
            try
            {
                string modKey = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(modKey))
                {
                    var mod = DBUtils.GetModuleFromDB(modKey);
                    moduleVmp = mod?.VpMax;
                    moduleIsc = mod?.IscA;
                    moduleImp = mod?.IpMax;
                }
            }
            catch { moduleVmp = null; moduleIsc = null; moduleImp = null; }

            double? stringVmp = null;
            // Read separately, so a failure here leaves only the string Vmp as null while module
            // values stay intact.
            try { stringVmp = ObteVio.Properties.Settings.Default.Vmp; } catch { }

            mCableSizingElectricals = CableSizingModuleElectricals.Resolve(
                moduleVmp, moduleIsc, stringVmp, moduleImp);
            return mCableSizingElectricals.Value;
        }

        /// <summary>
        /// Creates the stored defaults lazily. When a refusal is present, it writes the refusal to
        /// the editor only the first time in a run.
        /// </summary>
        private StoredDefaultsResult ResolveStoredCableSizingDefaults()
        {
            if (mStoredCableSizingDefaults == null)
                mStoredCableSizingDefaults = CableSizingStoredDefaults.Create();

            if (mStoredCableSizingDefaults.Refusal != null && !mStoredCableSizingRefusalPrinted)
            {
                mDoc.Editor.WriteMessage("\n" + mStoredCableSizingDefaults.Refusal);
                mStoredCableSizingRefusalPrinted = true;
            }

            return mStoredCableSizingDefaults;
        }

        /// <summary>
        /// Combines the parser contract from the resolved electricals with the stored defaults.
        /// Calling it can therefore populate both caches and print the refusal message once.
        /// </summary>
        private bool CableSizingRefused()
        {
            (double Vmp, double Isc, string Source, string Contract) electricals =
                ResolveCableSizingElectricals();
            return CableSizingStoredDefaults.SizingRefused(
                electricals.Contract,
                ResolveStoredCableSizingDefaults());
        }
    }
}
