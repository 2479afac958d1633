using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
namespace ObteVio
{
    /// <summary>
    /// OPTIHOMERUN command - Creates optimized homerun infrastructure.
    /// Main trunk from hub to transformer, branching paths to each inverter.
    /// Respects PV panel groups as obstacles.
    /// </summary>
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>Minimum string count that takes the direct utility path instead of optimized corridor routing.</summary>
        private const int UtilityScaleDirectHomerunThreshold = 1000;
        /// <summary>Feeder floor: if fewer DC feeders than this were emitted, more direct routes are fanned out.</summary>
        private const int UtilityScaleDirectFeederThreshold = 64;
        private const string UtilityHomerunPreviewLayer = "LEAF-DC-HOMERUN-PREVIEW";
        /// <summary>Maximum distance (drawing units) for matching a DC feeder as a preview guide.</summary>
        private const double UtilityPreviewGuideMaxDistanceDu = 20000.0;
        /// <summary>Minimum line length for confident user-preview guide matching.</summary>
        private const double UtilityPreviewGuideMinLengthDu = 100.0;
        /// <summary>Collinear breadth tolerance when collapsing micro-offset preview segments.</summary>
        private const double UtilityPreviewMergeOffsetToleranceDu = 6.0;
        /// <summary>Endpoint proximity tolerance when collapsing user-preview guides.</summary>
        private const double UtilityPreviewMergeEndpointToleranceDu = 12.0;
        /// <summary>0.5 degree angular tolerance for collinear preview-guide collapse.</summary>
        private const double UtilityPreviewAngleToleranceRad = 0.0087266462599716477;
        /// <summary>How many stacked preview layers may remain visible.</summary>
        private const int UtilityPreviewVisibleStackCount = 2;
        /// <summary>Endpoint proximity tolerance when matching a preview segment back to its parent geometry.</summary>
        private const double UtilityPreviewOriginOffsetToleranceDu = 24.0;
        /// <summary>Upper bound for preview segment to parent matching tolerance.</summary>
        private const double UtilityPreviewOriginMaxOffsetToleranceDu = 384.0;
        /// <summary>Maximum number of preview segments examined during preview guide cleanup.</summary>
        private const int UtilityPreviewOriginMaxSegments = 6000;
        /// <summary>Default AC feeder voltage.</summary>
        private const double DefaultAcFeederVoltageV = 480.0;
        /// <summary>Default AC feeder power factor.</summary>
        private const double DefaultAcFeederPowerFactor = 0.95;

        private List<Cable> mSelectedStrings;
        private Dictionary<int, List<Inverter>> mInverterDictionary;
        private Dictionary<Autodesk.AutoCAD.DatabaseServices.Polyline, PanelGroupData> mGroupPolylinePanelGroupDataDictionary;
        private List<Autodesk.AutoCAD.DatabaseServices.Polyline> mPanelGroupOutlines;
        private HomerunSolution mSolution;
        private TrunkRouter mRouter;
        private Point2d? mUserHubPoint = null;
        /// <summary>
        /// Also forced on for single-inverter runs regardless of layout.
        /// </summary>
        private bool mDispersedMode = false; // When true, each inverter connects directly to transformer
        private string mTrunkLayerName = "HOMERUN-TRUNK";
        private string mBranchLayerName = "HOMERUN-BRANCH";
        /// <summary>
        /// Math.PI / 12 is 15 degrees, used as the tolerance for treating inverter directions as
        /// one corridor.
        /// </summary>
        private double mCorridorAngleTolerance = Math.PI / 12; // 15 degrees

        // Full routing can cascade on very large string populations. Tutorial-sized jobs
        // keep the stable straight-path fallback; above the threshold we use the
        // civil-aware OptiHomerun router on its dedicated DC collector layer.
        private HomerunRoutingConfig mRoutingConfig;
        private bool mUseFullCivilRouting = false;

        public IReadOnlyList<ObteVio.CombinerPlacement.CombinerDrawnVdrop> LastCombinerDrawnVdrop { get; private set; } = new List<ObteVio.CombinerPlacement.CombinerDrawnVdrop>();

        // Once-per-run memo for the cable-sizing electricals and stored defaults; reset at the top of Run().
        private (double Vmpp, double Isc, string VmpSource, string IscSource)? mCableSizingElectricals = null;
        private StoredDefaultsResult mStoredCableSizingDefaults = null;
        private bool mStoredCableSizingRefusalPrinted = false;

        public OptiHomerunCmd()
        {
            mSelectedStrings = new List<Cable>();
            mInverterDictionary = new Dictionary<int, List<Inverter>>();
            mGroupPolylinePanelGroupDataDictionary = new Dictionary<Autodesk.AutoCAD.DatabaseServices.Polyline, PanelGroupData>();
            mPanelGroupOutlines = new List<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            mRoutingConfig = HomerunRoutingConfig.CreateDefault();
        }

        /// <summary>
        /// Pending hub mode set by the embedded-palette hand-off (OptiHomerunPaletteUi.Apply).
        /// null = no hand-off pending -> fall back to the original keyword/popup dialog;
        /// true = Hub (prompt for the user-picked hub point); false = Direct.
        /// Consumed (reset to null) at the top of <see cref="Run(bool,bool)"/> so the flag
        /// never leaks into the next run.
        /// </summary>
        internal static bool? PendingHubMode
        {
            get => HomerunPaletteHandoff.PendingHubMode;
            set => HomerunPaletteHandoff.PendingHubMode = value;
        }

        /// <summary>Takes and resets the pending hub mode.</summary>
        internal static bool? TakePendingHubMode()
        {
            return HomerunPaletteHandoff.TakePendingHubMode();
        }

        public void Run()
        {
            Run(false, false);
        }

        /// <summary>Run with option to auto-select all strings and inverters without the string/inverter picker dialog.</summary>
        public void Run(bool autoSelectAll)
        {
            Run(autoSelectAll, autoSelectAll);
        }

        /// <summary>Routes home-runs for a SINGLE inverter only.</summary>
        public void RunForInverter(int inverterNumber)
        {
            // The inverter number is cleared once the run ends, so a later Run() on the same
            // instance routes all inverters again.
            mSingleInverterNumber = inverterNumber;
            try
            {
                Run(true, true);
            }
            finally
            {
                mSingleInverterNumber = null;
            }
        }

        /// <summary>
        /// When set, only this inverter's strings are routed.
        /// </summary>
        private int? mSingleInverterNumber = null;
        /// <summary>Block-object resolution memo: dictionary keys are selected inverter block ids, so two inverters at the same coordinate remain distinct.</summary>
        private Dictionary<ObjectId, Point2d> mInverterPositionMemo = null;
        public void Run(bool autoSelectAll, bool skipPrompts)
        {
            // Per-run state is cleared here so the once-per-run electricals memo and the
            // stored-default refusal start fresh for this run.
            mCableSizingElectricals = null;
            mStoredCableSizingDefaults = null;
            mStoredCableSizingRefusalPrinted = false;

            // Palette hand-off: capture-and-reset so the next run cannot inherit it.
            // Non-null here means this run starts from the embedded palette's Apply and
            // skips the keyword/popup dialog below; null -> the original behavior is kept.
            bool? paletteMode = TakePendingHubMode();

            // Detect inverters first
            FindAllInverterBlocks();
            
            // Inverter detection runs before string selection because string gathering and the
            // single-inverter filter both depend on the populated inverter dictionary.
            if (mInverterDictionary.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo inverters found in drawing. Place inverters first.");
                return;
            }

            // Restricted run: only this inverter's strings
            if (mSingleInverterNumber.HasValue)
            {
                mSelectedStrings = GetStrings(true, mSingleInverterNumber.Value);
                mDoc.Editor.WriteMessage($"\nRouting strings for inverter {mSingleInverterNumber.Value} only.");
            }
            else if (autoSelectAll || paletteMode.HasValue)
            {
                // The embedded palette already captured the user's choice; use
                // unattended select-all so command-line string/inverter prompts cannot
                // steal focus immediately after the Apply button.
                mSelectedStrings = GetStrings(true);
            }
            else
            {
                mSelectedStrings = GetStrings();
            }
            
            // An empty selection means the user cancelled or no strings were picked.
            if (mSelectedStrings.Count < 1)
            {
                mDoc.Editor.WriteMessage("\nNo strings selected.");
                return;
            }


            mDoc.Editor.WriteMessage($"\n{mSelectedStrings.Count} strings selected.");


            // Load current layer/orientation and panel-extension settings.
            mRoutingConfig = LoadRoutingConfig();
            // Full civil routing turns on at FullRoutingStringThreshold strings or more, so a
            // count exactly equal to the threshold already takes the civil-aware router rather
            // than the tutorial fallback.
            mUseFullCivilRouting = mSelectedStrings.Count >= mRoutingConfig.FullRoutingStringThreshold;

            // Routing branch selection:
            // 1) very large utility-scale jobs -> direct homeruns;
            // 2) large jobs use full civil routing on the DC homerun layer;
            // 3) tutorial-scale jobs keep the HOMERUN-TRUNK fallback.
            if (ShouldUseUtilityScaleDirectHomerunRouting(autoSelectAll, skipPrompts))
            {
                mTrunkLayerName = mRoutingConfig.DcHomerunLayer;
                mDoc.Editor.WriteMessage(
                    $"\nUsing utility-scale direct DC homerun routing for {mSelectedStrings.Count} strings " +
                    $"(fast threshold {UtilityScaleDirectHomerunThreshold}; civil-aware router remains available below this size).");
                ProgressHelper.Show("Persisting utility-scale DC homeruns...");
                try
                {
                    int emitted = DrawUtilityScaleDirectHomeruns();
                    mDoc.Editor.WriteMessage($"\nUtility-scale direct homeruns persisted: {emitted} virtual cable route(s).");
                }
                finally
                {
                    ProgressHelper.Close();
                }

                // Route L2 feeders to inverters (if enabled)
                if (ObteVio.Properties.Settings.Default.UseL2Collectors &&
                    App.gL2CollectorList != null && App.gL2CollectorList.Count > 0 &&
                    App.gInverterList != null && App.gInverterList.Count > 0)
                {
                    RouteL2Feeders();
                }

                // Cable sizing post-process; advisory only, errors are reported and ignored.
                try
                {
                    RunCableSizingPostProcess();
                }
                catch (System.Exception utilityCableSizingEx)
                {
                    mDoc.Editor.WriteMessage("\nCable sizing post-process error (ignored): " + utilityCableSizingEx.Message);
                    Test1.Telemetry.Telemetry.TrackException(utilityCableSizingEx, "OptiHomerunCmd.CableSizingPostProcess");
                }

                // The document is locked only around the mask update; routing above is assumed to
                // manage its own locking.
                var utilityDocLock = mDoc.LockDocument();
                try
                {
                    ObteVio.AcadCommandBase.EnsureEquipmentMasks(mDb);
                }
                finally
                {
                    utilityDocLock?.Dispose();
                }
                return;
            }

            // Fallback mode for direct commands, existing tutorials, and small jobs
            // that should not pay full corridor routing cost.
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

            // Mode resolution priority is single-inverter, then palette, then skipPrompts, then
            // the interactive keyword prompt; a single-inverter run ignores any palette choice
            // even though that choice was already consumed.
            if (mSingleInverterNumber.HasValue)
            {
                // A restricted per-inverter run routes directly: do not ask
                // hub-vs-direct or the hub point.
                mDispersedMode = true;
                mUserHubPoint = null;
            }
            else if (paletteMode.HasValue)
            {
                // The embedded palette already chose the mode, so the keyword/popup
                // dialog below is suppressed: Hub -> prompt for the user-picked hub
                // location; Direct -> per-inverter routing with no point.
                mDispersedMode = !paletteMode.Value;
                // Only Hub asks for a point; a null point after choosing Hub means the pick was
                // cancelled and the run stops before any routing.
                mUserHubPoint = paletteMode.Value ? PromptForHubLocation() : null;
                mDoc.Editor.WriteMessage(paletteMode.Value ? "\nUsing hub-based routing (palette)." : "\nUsing direct routing per inverter (palette).");

                // If hub was chosen but user cancelled point selection, abort
                if (paletteMode.Value && !mUserHubPoint.HasValue)
                    return;
            }
            else if (skipPrompts)
            {
                // Choose the routing mode automatically from the inverter layout
                bool clustered = AreInvertersClustered();
                // Clustered inverters share one hub; dispersed ones each route straight to the
                // transformer.
                mDispersedMode = !clustered;
                mUserHubPoint = null;
                mDoc.Editor.WriteMessage(clustered ? "\nUsing hub-based routing (auto)." : "\nUsing direct routing per inverter (auto).");
            }
            else
            {
                // Prompt user for routing mode (recommendation is a default only - user picks)
                string defaultKw = AreInvertersClustered() ? "Hub" : "Direct";
                var modeOpts = new PromptKeywordOptions("\nRouting mode [Hub/Direct]: ");
                modeOpts.Keywords.Add("Hub");
                modeOpts.Keywords.Add("Direct");
                modeOpts.Keywords.Default = defaultKw;
                // AllowNone lets Enter accept the recommended default keyword; anything other than
                // OK, such as Escape, ends the run without drawing.
                modeOpts.AllowNone = true;
                var modeResult = mDoc.Editor.GetKeywords(modeOpts);
                if (modeResult.Status != PromptStatus.OK)
                    return;

                if (modeResult.StringResult == "Hub")
                {
                    mDispersedMode = false;
                    // In the interactive path a cancelled hub pick leaves mUserHubPoint null but
                    // routing still proceeds, unlike the palette path which aborts.
                    mUserHubPoint = PromptForHubLocation();
                }
                else
                {
                    mDispersedMode = true;
                    mUserHubPoint = null;
                }
            }

            // Show progress dialog for potentially long routing computation
            ProgressHelper.Show("Computing optimized routing...");
            // The progress dialog is closed in finally so an exception in geometry gathering or
            // routing never leaves it on screen.
            try
            {
                // Gather panel group geometry if available
                GatherPanelGroupGeometry();

                // Compute the optimal routing
                ComputeOptimizedRouting();
            }
            finally
            {
                ProgressHelper.Close();
            }

            // A solution with neither trunks nor branches counts as failure, so nothing is drawn
            // and no metrics are reported.
            if (mSolution == null || (mSolution.Trunks.Count == 0 && mSolution.Branches.Count == 0))
            {
                mDoc.Editor.WriteMessage("\nFailed to compute routing solution.");
                return;
            }

            // Calculate metrics
            mSolution.CalculateMetrics();

            // Display metrics
            mDoc.Editor.WriteMessage("\n--- Optimized Homerun Metrics ---");
            mDoc.Editor.WriteMessage("\n" + mSolution.Metrics.GetSummary());

            // Draw the solution
            DrawSolution();

            // Report any obstructed paths
            if (mRouter.ObstructedPathWarnings.Count > 0)
            {
                mDoc.Editor.WriteMessage($"\n\n*** WARNING: {mRouter.ObstructedPathWarnings.Count} path(s) could not avoid panel groups ***");
                mDoc.Editor.WriteMessage("\nUse HOMERUNADJUST to manually route these paths around obstacles.");

                // Show first few warnings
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

            // Route L2 feeders to inverters (if enabled)
            if (ObteVio.Properties.Settings.Default.UseL2Collectors &&
                App.gL2CollectorList != null && App.gL2CollectorList.Count > 0 &&
                App.gInverterList != null && App.gInverterList.Count > 0)
            {
                RouteL2Feeders();
            }

            // Cable sizing post-process: runs after all routing tiers complete.
            // Advisory only: errors are reported and ignored.
            try
            {
                // Sizing runs after every routing tier so it sees the final drawn cables; an
                // exception here is reported and tracked but never aborts the command.
                RunCableSizingPostProcess();
            }
            catch (System.Exception cableSizingEx)
            {
                mDoc.Editor.WriteMessage("\nCable sizing post-process error (ignored): " + cableSizingEx.Message);
                Test1.Telemetry.Telemetry.TrackException(cableSizingEx, "OptiHomerunCmd.CableSizingPostProcess");
            }

            var docLock = mDoc.LockDocument();
            try
            {
                ObteVio.AcadCommandBase.EnsureEquipmentMasks(mDb);
            }
            finally
            {
                docLock?.Dispose();
            }

            mDoc.Editor.WriteMessage("\nOptimized homeruns created. Use HOMERUNADJUST to modify paths.");
        }


        private (double Vmpp, double Isc, string VmpSource, string IscSource) ResolveCableSizingElectricals()
        {
            // The memo holds the first resolution for the rest of the run, so a module or Vmp
            // setting changed mid-run is not seen until Run() clears it.
            if (mCableSizingElectricals.HasValue) return mCableSizingElectricals.Value;

            double? vmpp = null, isc = null, ipp = null, voc = null;
            try
            {
                // Module electricals come from the module database record selected
                // by the drawing's ModuleSelection setting.
                string modId = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(modId))
                {
                    var mod = DBUtils.GetModuleFromDB(modId);
                    vmpp = mod?.VpMax;       // module Vmp at STC
                    isc = mod?.IscA;         // module Isc
                    ipp = mod?.IpMax;        // module Imp at STC
                }
            }
            catch { vmpp = null; isc = null; ipp = null; voc = null; }

            double? userVmp = null;
            try
            {
                // Read separately from the module lookup so a failure here cannot discard the
                // module values already read.
                userVmp = ObteVio.Properties.Settings.Default.Vmp;
            }
            catch { }

            mCableSizingElectricals = CableSizingModuleElectricals.Resolve(vmpp, isc, userVmp, ipp, voc);
            return mCableSizingElectricals.Value;
        }

        private StoredDefaultsResult ResolveStoredCableSizingDefaults()
        {
            if (mStoredCableSizingDefaults == null)
                mStoredCableSizingDefaults = CableSizingStoredDefaults.Create();
            // The refusal text is printed at most once per run even though this is called once per
            // sizing check; the flag is reset at the top of Run().
            if (mStoredCableSizingDefaults.Refusal != null && !mStoredCableSizingRefusalPrinted)
            {
                mDoc.Editor.WriteMessage("\n" + mStoredCableSizingDefaults.Refusal);
                mStoredCableSizingRefusalPrinted = true;
            }
            return mStoredCableSizingDefaults;
        }

        private bool CableSizingRefused()
        {
            // Sizing is refused against the Isc source resolved for this run, so both memos must be
            // current before the result means anything.
            return CableSizingStoredDefaults.SizingRefused(ResolveCableSizingElectricals().IscSource, ResolveStoredCableSizingDefaults());
        }
    }
}
