/*
 * Runs a step-by-step palette workflow inside AutoCAD as a single shared controller. It picks a
 * flow type, loads that flow's step panels, tracks the current step, and saves the index and
 * per-step statuses through PaletteState. The flow comes from a marker stored in the drawing
 * properties, from layer-name signatures, or from the installation design setting. It is realigned
 * when a document is activated or the installation changes, and document events defer that work to
 * one-shot Idle handlers. Navigation methods leave the current step, adjust statuses, enter the
 * new step, then save state and raise StepChanged, with telemetry recorded along the way.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Palette
{
    public partial class PaletteController
    {
        /// <summary>
        /// Signatures ending in "-" match as case-insensitive prefixes; all others must equal the
        /// whole trimmed layer name, ignoring case (see MatchesAnyLayerSignature). These mark the
        /// rooftop family.
        /// </summary>
        static readonly string[] RooftopLayerSignatures = { "C-ELECTRIC-ROOFTOP", "LEAF-ROOFTOP-", "LEAF-PVCASE-ROOFTOP-" };
        /// <summary>
        /// Ground layers share one family with the physical ground layers below when
        /// FlowFromLayerSignals counts families. On their own they lead to PvcaseParity.
        /// </summary>
        static readonly string[] GroundLayerSignatures = { "LEAF-TRACKERS", "LEAF-PVCASE-GROUNDMOUNT-", "LEAF-PVCASE-ROAD", "LEAF-PVCASE-SHADING-", "LEAF-PVCASE-SHADOWS" };
        /// <summary>
        /// Whole-name physical ground layers. If these are present with no rooftop or SolarEdge
        /// layers, the drawing opens in GroundMountPhysical before the installation design is
        /// consulted.
        /// </summary>
        static readonly string[] GroundMountPhysicalLayerSignatures = { "LEAF-TUBES", "LEAF-GRADE", "LEAF-ROAD" };
        static readonly string[] SolarEdgeLayerSignatures = { "Panels_new" };

        /// <summary>
        /// Default value of ConfirmSolarEdgeWipe: a Yes/No warning dialog built from the wipe
        /// summary, where only Yes counts as confirmation.
        /// </summary>
        static bool DefaultConfirmSolarEdgeWipe(PaletteFlowDefaults.FlowWipeSummary s)
        {
            return MessageBox.Show(
                PaletteFlowDefaults.FormatSolarEdgeWipeMessage(s),
                "Switch to SolarEdge",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Turns the try-pattern result into null on failure, which is the shape SetFlow hands to
        /// ShouldCancelSolarEdgeSwitch as a describe callback.
        /// </summary>
        static PaletteFlowDefaults.FlowWipeSummary DescribeSolarEdgeWipeForActiveDocument()
        {
            if (!TryDescribeSolarEdgeWipe(out var summary))
                return null;
            return summary;
        }

        /// <summary>
        /// Reads the active drawing's defaults under a document lock and asks PaletteFlowDefaults
        /// what a SolarEdge switch would wipe. Returns false when there is no document or when any
        /// step throws.
        /// </summary>
        static bool TryDescribeSolarEdgeWipe(out PaletteFlowDefaults.FlowWipeSummary summary)
        {
            summary = new PaletteFlowDefaults.FlowWipeSummary();
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return false;
                using (doc.LockDocument())
                {
                    var drawingProps = new DrawingProperties();
                    summary = PaletteFlowDefaults.DescribeSolarEdgeWipe(drawingProps.Default);
                }
                return true;
            }
            catch
            {
                // Replaced on failure so the out value is a fresh summary rather than whatever was
                // assigned before the throw.
                summary = new PaletteFlowDefaults.FlowWipeSummary();
                return false;
            }
        }

        /// <summary>
        /// Guards only the creation of the singleton in Instance.
        /// </summary>
        private static readonly object _lock = new object();
        private static PaletteController _instance;
        /// <summary>
        /// Re-entrancy flag set while a navigation method runs. A StepChanged handler or step
        /// Activate that calls back into navigation is ignored until the finally block clears it.
        /// </summary>
        private bool _navigating;
        /// <summary>
        /// Keeps at most one zoom-extents Idle handler pending at a time.
        /// </summary>
        private bool _zoomExtentsQueued;
        /// <summary>
        /// Settable delegate, so the confirmation can be replaced without showing a dialog. SetFlow
        /// passes it to ShouldCancelSolarEdgeSwitch.
        /// </summary>
        internal static Func<PaletteFlowDefaults.FlowWipeSummary, bool> ConfirmSolarEdgeWipe =
            DefaultConfirmSolarEdgeWipe;

        /// <summary>
        /// Double-checked creation: the first access builds the controller and runs
        /// InitializeInstance inside the lock, which restores saved state and hooks document
        /// events.
        /// </summary>
        public static PaletteController Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PaletteController();
                            _instance.InitializeInstance();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns null instead of creating the controller. Used where touching the palette must
        /// not trigger initialization and its document-event subscriptions.
        /// </summary>
        internal static PaletteController InstanceIfCreated => _instance;

        public FlowType CurrentFlowType { get; private set; }
        public int CurrentStepIndex { get; private set; }
        public PaletteState State { get; private set; }
        public List<IStepPanel> Steps { get; private set; } = new List<IStepPanel>();
        public event EventHandler StepChanged;

        public void NotifyStepStateChanged()
        {
            StepChanged?.Invoke(this, EventArgs.Empty);
        }

        private PaletteController() { }

        /// <summary>
        /// State is loaded first because SetFlow with SavedStateRestore reads
        /// State.CurrentStepIndex and StepStatuses. ValidateDrawingState then rolls back any
        /// completed step whose results are gone from the drawing, and only after that are the
        /// document events subscribed.
        /// </summary>
        private void InitializeInstance()
        {
            State = PaletteState.Load();
            CurrentFlowType = State.FlowType;
            SetFlow(CurrentFlowType, PaletteFlowChangeReason.SavedStateRestore);
            ValidateDrawingState();

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentActivated += new Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventHandler(
                    OnDocumentActivated);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentDestroyed += new Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventHandler(
                    OnDocumentDestroyed);
        }

        /// <summary>
        /// Entry point for a changed installation design; it does nothing if the controller was
        /// never created. For example, with GroundMount current and installation "Roof", the target
        /// is Rooftop. The flow is switched, the new FlowTypeMarker is written so later document
        /// opens take the marker path, and the current step is revalidated and reactivated. All
        /// exceptions are swallowed.
        /// </summary>
        public static void RealignToInstallationIfCreated(string installation)
        {
            try
            {
                var c = _instance;
                if (c == null) return;
                var target = FlowForInstallationChange(c.CurrentFlowType, installation);
                if (target == null) return;
                // The alignment switch keeps the clamped step index and saved statuses instead of
                // restarting the flow. It skips activation and notification, which is why they
                // follow here.
                c.SetFlowAlignmentRestore(target.Value);

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        var drawingProps = new DrawingProperties();
                        drawingProps.Default.FlowTypeMarker = target.Value.ToString();
                        drawingProps.Save();
                    }
                }

                c.ValidateDrawingState();
                // Still bounds-checked because an empty step list leaves the index at 0 with
                // nothing to activate.
                if (c.CurrentStepIndex >= 0 && c.CurrentStepIndex < c.Steps.Count)
                    c.Steps[c.CurrentStepIndex].Activate();
                c.StepChanged?.Invoke(c, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Acts only when a valid step is current, and defers the work to the next Idle so it runs
        /// after AutoCAD finishes switching documents.
        /// </summary>
        private void OnDocumentActivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            if (Steps.Count > 0 && CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
            {
                void OnceIdle(object s, EventArgs ea)
                {
                    // Unsubscribed before doing anything, so a throw below cannot leave the
                    // handler firing on every Idle.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnceIdle;
                    try
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc == null || doc.IsDisposed) return;

                        // Alignment runs first because it may prompt the user and replace Steps.
                        // Validation and Activate then operate on the new flow's steps.
                        AlignFlowToInstallationDesign();

                        ValidateDrawingState();
                        if (CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                            Steps[CurrentStepIndex].Activate();
                        StepChanged?.Invoke(this, EventArgs.Empty);

                        try { RequestDocumentOpenZoomExtents(); } catch { }
                    }
                    catch (Exception) { }
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnceIdle;
            }
        }

        /// <summary>
        /// Repeated requests collapse into one pending zoom. The flag is cleared when the handler
        /// runs, or here if subscribing throws.
        /// </summary>
        internal void RequestDocumentOpenZoomExtents()
        {
            try
            {
                if (_zoomExtentsQueued) return;
                _zoomExtentsQueued = true;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnceIdleZoomExtents;
            }
            catch (Exception)
            {
                _zoomExtentsQueued = false;
            }
        }

        private void OnceIdleZoomExtents(object sender, EventArgs e)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnceIdleZoomExtents;
            }
            catch { }
            // Cleared before the command is sent so that a request made during the zoom can queue
            // a new one.
            _zoomExtentsQueued = false;
            SendZoomExtentsToActiveDocument();
        }

        private static void SendZoomExtentsToActiveDocument()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.IsDisposed) return;
                // Queues the ZOOM Extents command on the document. The trailing space ends command
                // input, and the flags ask AutoCAD to activate the document without echoing the
                // command.
                doc.SendStringToExecute("._ZOOM _E ", true, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Once a document closes, the current step is reactivated on the next Idle so it refreshes
        /// against whichever document is now active. Unlike activation, there is no flow
        /// realignment and no validation here.
        /// </summary>
        private void OnDocumentDestroyed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e)
        {
            if (Steps.Count > 0 && CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
            {
                void OnceIdle(object s, EventArgs ea)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnceIdle;
                    try
                    {
                        if (CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                            Steps[CurrentStepIndex].Activate();
                        StepChanged?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception) { }
                }

                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnceIdle;
            }
        }

        /// <summary>
        /// Reads the marker and layer names under one lock but shows any prompt after releasing it.
        /// An ambiguous rooftop/SolarEdge drawing asks the user, and the answer is saved as
        /// FlowTypeMarker so the next open returns at the marker step. Cancel yields null and
        /// leaves the flow unchanged.
        /// </summary>
        private void AlignFlowToInstallationDesign()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                DrawingPropertiesJson defaults = null;
                List<string> layerNames = null;
                using (doc.LockDocument())
                {
                    defaults = new DrawingProperties().Default;
                    layerNames = ReadLayerNames(doc.Database);
                }

                var target = DetectFlowForDocumentOpen(defaults, layerNames, out bool promptForRooftopSolarEdge);

                if (promptForRooftopSolarEdge)
                {
                    var chosen = PromptForRooftopSolarEdgeFlow();
                    if (chosen != null)
                        SaveChooserAnswer(doc, chosen.Value);
                    target = chosen;
                }

                if (target == null)
                    return;

                // A ground variant counts as aligned with a GroundMount or PvcaseParity target, so
                // it is not replaced.
                if (IsCurrentFlowAlignedWith(target.Value))
                    return;

                SetFlowAlignmentRestore(target.Value);
            }
            catch (Exception)
            {
            }
        }

        private static void SaveChooserAnswer(Autodesk.AutoCAD.ApplicationServices.Document doc, FlowType flow)
        {
            try
            {
                using (doc.LockDocument())
                {
                    var drawingProps = new DrawingProperties();
                    drawingProps.Default.FlowTypeMarker = flow.ToString();
                    drawingProps.Save();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks in priority order: stored marker, then rooftop plus SolarEdge layers (ask the
        /// user), then SolarEdge layers, then imported SolarEdge strings, then physical ground
        /// layers alone, then installation design, then single layer family. For example, layers
        /// "LEAF-ROOFTOP-A" and "Panels_new" with no marker set the prompt flag and return null.
        /// "LEAF-TUBES" alone with design "Ground" gives GroundMountPhysical, because layers are
        /// checked before the design.
        /// </summary>
        internal static FlowType? DetectFlowForDocumentOpen(
            DrawingPropertiesJson defaults,
            IEnumerable<string> layerNames,
            out bool promptForRooftopSolarEdge)
        {
            promptForRooftopSolarEdge = false;

            var fromMarker = ParseFlowTypeMarker(defaults?.FlowTypeMarker);
            if (fromMarker != null)
                return fromMarker.Value;

            var signals = DetectLayerFlowSignals(layerNames);
            if (signals.SolarEdge && signals.Rooftop)
            {
                promptForRooftopSolarEdge = true;
                return null;
            }

            if (signals.SolarEdge)
                return FlowType.SolarEdge;

            // Catches drawings that have imported SolarEdge data without any "Panels_new" layer.
            if (defaults != null && defaults.SolarEdgeImportedStringCount > 0)
                return FlowType.SolarEdge;

            // Ground-family layers may also be present here and the result is still
            // GroundMountPhysical. Rooftop plus physical ground layers fall through to the
            // installation design instead.
            if (signals.GroundMountPhysical && !signals.Rooftop && !signals.SolarEdge)
                return FlowType.GroundMountPhysical;

            var design = defaults?.InstallationDesign;
            if (string.Equals(design, AppConstants.Roof, StringComparison.OrdinalIgnoreCase))
                return FlowType.Rooftop;
            if (string.Equals(design, AppConstants.Ground, StringComparison.OrdinalIgnoreCase))
                return FlowType.GroundMount;

            // With no design match, a flow is only returned when exactly one layer family was
            // seen.
            return FlowFromLayerSignals(signals);
        }

        /// <summary>
        /// Returns null when the current flow already fits. Rooftop and SolarEdge both fit a "Roof"
        /// install, and any ground variant fits "Ground". Any other installation value also yields
        /// null.
        /// </summary>
        internal static FlowType? FlowForInstallationChange(FlowType current, string installation)
        {
            if (string.Equals(installation, AppConstants.Roof, StringComparison.OrdinalIgnoreCase))
            {
                switch (current)
                {
                    case FlowType.Rooftop:
                    case FlowType.SolarEdge:
                        return null;
                    default:
                        return FlowType.Rooftop;
                }
            }
            if (string.Equals(installation, AppConstants.Ground, StringComparison.OrdinalIgnoreCase))
            {
                if (!IsFlowAligned(current, FlowType.GroundMount))
                    return FlowType.GroundMount;
                return null;
            }
            return null;
        }

        private bool IsCurrentFlowAlignedWith(FlowType target)
        {
            return IsFlowAligned(CurrentFlowType, target);
        }

        /// <summary>
        /// The check is not symmetric. Every ground variant matches a GroundMount or PvcaseParity
        /// target, but a GroundMountPhysical target needs exact equality. For example, PvcaseParity
        /// current with target GroundMount returns true, while GroundMount current with target
        /// GroundMountPhysical returns false.
        /// </summary>
        internal static bool IsFlowAligned(FlowType current, FlowType target)
        {
            if (current == target) return true;
            var currentIsGround = current == FlowType.GroundMount
                || current == FlowType.GroundMountPhysical
                || current == FlowType.PvcaseParity;
            if ((target == FlowType.GroundMount || target == FlowType.PvcaseParity) && currentIsGround)
                return true;
            return false;
        }

        /// <summary>
        /// Yes maps to SolarEdge and No maps to Rooftop. Cancel, closing the dialog, or a thrown
        /// exception all yield null.
        /// </summary>
        private static FlowType? PromptForRooftopSolarEdgeFlow()
        {
            try
            {
                var answer = MessageBox.Show(
                    "This drawing could be Rooftop or SolarEdge. Pick workflow:\n\nYes = SolarEdge PDF Import\nNo = Rooftop",
                    "Pick Workflow",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (answer == DialogResult.Yes)
                    return FlowType.SolarEdge;
                if (answer == DialogResult.No)
                    return FlowType.Rooftop;
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Accepts enum names in any case, plus the SolarEdge display name. Enum.TryParse also
        /// accepts numeric text, which maps to the enum value with that number.
        /// </summary>
        private static FlowType? ParseFlowTypeMarker(string marker)
        {
            if (string.IsNullOrWhiteSpace(marker)) return null;
            var trimmed = marker.Trim();
            if (Enum.TryParse(trimmed, ignoreCase: true, out FlowType parsed))
                return parsed;
            if (string.Equals(trimmed, PaletteFlowDescriptions.DisplayName(FlowType.SolarEdge), StringComparison.OrdinalIgnoreCase))
                return FlowType.SolarEdge;
            return null;
        }

        /// <summary>
        /// Switches steps without SetFlow's wipe check, telemetry, activation or StepChanged. The
        /// current index is clamped to the new step count and saved statuses are reapplied by
        /// index. For example, index 5 into a 4-step flow becomes 3, and an empty flow gives 0.
        /// </summary>
        private void SetFlowAlignmentRestore(FlowType flow)
        {
            StopDemoIfUnsupportedFlow(flow);
            if (Steps.Count > 0 && CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                Steps[CurrentStepIndex].Deactivate();
            CurrentFlowType = flow;
            Steps = FlowDefinitions.GetSteps(flow);
            CurrentStepIndex = Math.Max(0, Math.Min(CurrentStepIndex, Steps.Count - 1));
            State.FlowType = flow;
            State.CurrentStepIndex = CurrentStepIndex;
            State.Save();
            // Statuses are keyed by step index and carried onto the new flow's steps. Keys outside
            // the new range are ignored but stay in State.
            foreach (var kvp in State.StepStatuses)
            {
                if (kvp.Key >= 0 && kvp.Key < Steps.Count)
                    Steps[kvp.Key].Status = kvp.Value;
            }
        }

        public void SetFlow(FlowType flow)
        {
            SetFlow(flow, PaletteFlowChangeReason.UserInitiated);
        }

        /// <summary>
        /// The main flow switch. If ShouldCancelSolarEdgeSwitch, given the describe and confirm
        /// callbacks, cancels, nothing changes. SavedStateRestore keeps the saved index and
        /// statuses. Every other reason restarts at step 0 with cleared statuses and may reset the
        /// drawing defaults.
        /// </summary>
        public void SetFlow(FlowType flow, PaletteFlowChangeReason reason)
        {
            if (PaletteFlowDefaults.ShouldCancelSolarEdgeSwitch(
                    flow,
                    reason,
                    DescribeSolarEdgeWipeForActiveDocument,
                    ConfirmSolarEdgeWipe))
                return;

            // Runs before the old step is left. When demo mode cannot run the target flow, the
            // demo stops and the index and statuses are cleared.
            StopDemoIfUnsupportedFlow(flow);

            if (Steps.Count > 0 && CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
            {
                // The old step is left while CurrentFlowType still holds the old flow, so its
                // completed or abandoned event carries the old flow name.
                DeactivateStep(CurrentStepIndex);
            }
            CurrentFlowType = flow;
            Steps = FlowDefinitions.GetSteps(flow);
            // Raised after CurrentFlowType is assigned, so the start event names the new flow.
            TrackFlowEvent("palette_flow_started");

            if (reason == PaletteFlowChangeReason.SavedStateRestore)
            {
                // Clamped so a saved index beyond the new list stays valid. For example, a saved 7
                // in a 5-step flow becomes 4.
                CurrentStepIndex = Math.Max(0, Math.Min(State.CurrentStepIndex, Steps.Count - 1));
                foreach (var kvp in State.StepStatuses)
                {
                    if (kvp.Key >= 0 && kvp.Key < Steps.Count)
                        Steps[kvp.Key].Status = kvp.Value;
                }
            }
            else
            {
                CurrentStepIndex = 0;
                State.FlowType = flow;
                State.CurrentStepIndex = 0;
                State.StepStatuses.Clear();
                State.Save();

                if (PaletteFlowDefaults.ShouldResetDrawingDefaults(reason))
                    ResetDrawingDefaultsForFlow(flow);
            }

            if (Steps.Count > 0)
            {
                ActivateStep(CurrentStepIndex);
            }
            StepChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null State counts as not in demo mode, so this is a no-op before State is loaded.
        /// </summary>
        private void StopDemoIfUnsupportedFlow(FlowType flow)
        {
            if (State?.DemoMode != true || DemoModeController.SupportsFlow(flow))
                return;

            DemoModeController.Instance.StopDemo();
            CurrentStepIndex = 0;
            State.CurrentStepIndex = 0;
            State.StepStatuses.Clear();
            State.Save();
        }

        /// <summary>
        /// Clears the defaults, applies the flow's defaults and saves, all under one document lock.
        /// A failure is written to the command line and telemetry instead of being thrown.
        /// </summary>
        private static void ResetDrawingDefaultsForFlow(FlowType flow)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                using (doc.LockDocument())
                {
                    var drawingProps = new DrawingProperties();
                    drawingProps.Default.ResetDrawingDefaultsFromBranchCommandCenter();
                    PaletteFlowDefaults.Apply(flow, drawingProps.Default, new PaletteAppSettingsAdapter());
                    drawingProps.Save();
                }
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    ?.Editor.WriteMessage($"\nWarning: failed to reset drawing defaults for flow {flow}: {ex.Message}");
                try { Test1.Telemetry.Telemetry.TrackException(ex, "PaletteController.ResetDrawingDefaultsForFlow"); } catch { }
            }
        }

        /// <summary>
        /// Returns a design only when none is stored, so an existing choice is never overwritten.
        /// For example, an empty stored value with GroundMountPhysical gives Ground, stored "Roof"
        /// with GroundMount gives null, and SolarEdge always gives null.
        /// </summary>
        internal static string InstallationDesignTargetFor(string stored, FlowType flow)
        {
            if (!string.IsNullOrEmpty(stored))
                return null;

            switch (flow)
            {
                case FlowType.Rooftop:
                    return AppConstants.Roof;
                case FlowType.GroundMount:
                case FlowType.GroundMountPhysical:
                case FlowType.PvcaseParity:
                    return AppConstants.Ground;
                default:
                    return null;
            }
        }

        public static void EnsureInstallationDesignMatchesFlow(FlowType flow)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                using (doc.LockDocument())
                {
                    var drawingProps = new DrawingProperties();
                    var target = InstallationDesignTargetFor(drawingProps.Default.InstallationDesign, flow);
                    if (target == null)
                        return;

                    drawingProps.Default.InstallationDesign = target;
                    drawingProps.Save();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses layer families only, ignoring markers and drawing settings.
        /// </summary>
        public static FlowType? DetectFlowFromLayerNames(IEnumerable<string> layerNames)
        {
            var signals = DetectLayerFlowSignals(layerNames);
            return FlowFromLayerSignals(signals);
        }

        /// <summary>
        /// One flag per signature group, set when any layer name matches that group.
        /// </summary>
        private struct LayerFlowSignals
        {
            public bool Rooftop;
            public bool Ground;
            public bool GroundMountPhysical;
            public bool SolarEdge;
        }

        /// <summary>
        /// Ground and physical ground count as a single family, and exactly one family must be
        /// present. "LEAF-TRACKERS" plus "LEAF-TUBES" counts as one family and gives
        /// GroundMountPhysical. "LEAF-TRACKERS" alone gives PvcaseParity. Rooftop plus ground
        /// layers count as two and give null.
        /// </summary>
        private static FlowType? FlowFromLayerSignals(LayerFlowSignals signals)
        {
            var familyCount = 0;
            if (signals.Rooftop) familyCount++;
            if (signals.Ground || signals.GroundMountPhysical) familyCount++;
            if (signals.SolarEdge) familyCount++;

            if (familyCount != 1)
                return null;

            if (signals.SolarEdge)
                return FlowType.SolarEdge;
            if (signals.Rooftop)
                return FlowType.Rooftop;
            if (signals.GroundMountPhysical)
                return FlowType.GroundMountPhysical;
            return FlowType.PvcaseParity;
        }

        /// <summary>
        /// A null list leaves all flags false. Names are trimmed, and null or blank names are
        /// skipped.
        /// </summary>
        private static LayerFlowSignals DetectLayerFlowSignals(IEnumerable<string> layerNames)
        {
            var signals = new LayerFlowSignals();
            if (layerNames == null)
                return signals;

            foreach (var raw in layerNames)
            {
                if (string.IsNullOrEmpty(raw))
                    continue;
                var n = raw.Trim();
                if (n.Length == 0)
                    continue;

                if (MatchesAnyLayerSignature(n, RooftopLayerSignatures))
                    signals.Rooftop = true;
                if (MatchesAnyLayerSignature(n, GroundLayerSignatures))
                    signals.Ground = true;
                if (MatchesAnyLayerSignature(n, GroundMountPhysicalLayerSignatures))
                    signals.GroundMountPhysical = true;
                if (MatchesAnyLayerSignature(n, SolarEdgeLayerSignatures))
                    signals.SolarEdge = true;

                // Stops scanning once rooftop, ground and SolarEdge are all seen; the
                // physical-ground flag plays no part in this early exit.
                if (signals.Rooftop && signals.Ground && signals.SolarEdge)
                    break;
            }

            return signals;
        }

        private static bool MatchesAnyLayerSignature(string layerName, IEnumerable<string> signatures)
        {
            foreach (var sig in signatures)
            {
                if (sig.EndsWith("-", StringComparison.Ordinal))
                {
                    if (layerName.StartsWith(sig, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                else if (string.Equals(layerName, sig, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects every live layer record name in a read-only transaction, skipping invalid or
        /// erased ids and non-layer objects. Callers working on the active document take its lock
        /// first.
        /// </summary>
        internal static List<string> ReadLayerNames(Database database)
        {
            var names = new List<string>();
            if (database == null)
                return names;

            using (var trans = database.TransactionManager.StartTransaction())
            {
                if (!(trans.GetObject(database.LayerTableId, OpenMode.ForRead) is LayerTable lt))
                {
                    trans.Commit();
                    return names;
                }

                foreach (ObjectId ltrId in lt)
                {
                    if (!ltrId.IsValid || ltrId.IsErased)
                        continue;
                    if (!(trans.GetObject(ltrId, OpenMode.ForRead) is LayerTableRecord ltr))
                        continue;
                    names.Add(ltr.Name);
                }
                trans.Commit();
            }

            return names;
        }

        /// <summary>
        /// Returns null when there is no active document or when reading or detection throws.
        /// </summary>
        public static FlowType? DetectFlowFromActiveDrawing()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return null;

                using (doc.LockDocument())
                {
                    var layerNames = ReadLayerNames(doc.Database);
                    return DetectFlowFromLayerNames(layerNames);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A layer-only realignment that ignores the stored marker and never prompts. It leaves the
        /// flow alone when a ground variant is current and the layers point to PvcaseParity.
        /// Otherwise it goes through SetFlow with DocumentAlignment, so the steps restart at 0
        /// after any SolarEdge confirmation.
        /// </summary>
        public void AlignFlowToDrawingLayers()
        {
            var detected = DetectFlowFromActiveDrawing();
            if (detected == null)
                return;

            if (detected.Value == CurrentFlowType)
                return;

            var currentIsGround = CurrentFlowType == FlowType.GroundMount
                || CurrentFlowType == FlowType.GroundMountPhysical
                || CurrentFlowType == FlowType.PvcaseParity;
            if (detected.Value == FlowType.PvcaseParity && currentIsGround)
                return;

            try
            {
                SetFlow(detected.Value, PaletteFlowChangeReason.DocumentAlignment);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves backward only; an index above the current one is ignored. Completed steps after
        /// the target become Stale rather than NotStarted. For example, moving from 4 to 1 marks
        /// steps 2, 3 and 4 Stale if they were Complete.
        /// </summary>
        public void NavigateToStep(int index)
        {
            if (_navigating) return;
            if (index < 0 || index >= Steps.Count) return;
            if (index > CurrentStepIndex) return;

            _navigating = true;
            try
            {
                if (CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                    DeactivateStep(CurrentStepIndex);
                for (int i = index + 1; i <= CurrentStepIndex && i < Steps.Count; i++)
                {
                    if (Steps[i].Status == StepStatus.Complete)
                    {
                        Steps[i].Status = StepStatus.Stale;
                        State.StepStatuses[i] = StepStatus.Stale;
                    }
                }
                CurrentStepIndex = index;
                ActivateStep(CurrentStepIndex);
                PersistAndNotify();
            }
            finally
            {
                _navigating = false;
            }
        }

        /// <summary>
        /// Jumps in either direction and can mark every earlier step Complete. It calls Activate
        /// and Deactivate directly, so no step telemetry is recorded.
        /// </summary>
        public void TestJumpToStep(int index, bool markPriorComplete = true)
        {
            if (_navigating) return;
            if (Steps.Count == 0) return;
            if (index < 0 || index >= Steps.Count) return;

            _navigating = true;
            try
            {
                if (CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                    Steps[CurrentStepIndex].Deactivate();

                if (markPriorComplete)
                {
                    for (int i = 0; i < index; i++)
                    {
                        Steps[i].Status = StepStatus.Complete;
                        State.StepStatuses[i] = StepStatus.Complete;
                    }
                }

                CurrentStepIndex = index;
                Steps[CurrentStepIndex].Activate();
                PersistAndNotify();
            }
            finally
            {
                _navigating = false;
            }
        }

        /// <summary>
        /// Advances one step, only when the current step allows it. The last step cannot advance,
        /// so its completion is never recorded here.
        /// </summary>
        public void AdvanceStep()
        {
            if (_navigating) return;
            if (Steps.Count == 0) return;
            if (CurrentStepIndex >= Steps.Count - 1) return;

            if (!Steps[CurrentStepIndex].CanAdvance) return;

            _navigating = true;
            try
            {
                Steps[CurrentStepIndex].Status = StepStatus.Complete;
                State.StepStatuses[CurrentStepIndex] = StepStatus.Complete;
                // Status is set to Complete before leaving the step so that DeactivateStep logs it
                // as completed rather than abandoned.
                DeactivateStep(CurrentStepIndex);
                CurrentStepIndex++;
                ActivateStep(CurrentStepIndex);
                PersistAndNotify();
            }
            finally
            {
                _navigating = false;
            }
        }

        /// <summary>
        /// Every Complete step from the current one onward becomes Stale, including the step being
        /// left.
        /// </summary>
        public void GoBack()
        {
            if (_navigating) return;
            if (CurrentStepIndex <= 0) return;

            _navigating = true;
            try
            {
                // Leaves the step before it is marked Stale, so a current step that was already
                // Complete still logs as completed.
                DeactivateStep(CurrentStepIndex);
                for (int i = CurrentStepIndex; i < Steps.Count; i++)
                {
                    if (Steps[i].Status == StepStatus.Complete)
                    {
                        Steps[i].Status = StepStatus.Stale;
                        State.StepStatuses[i] = StepStatus.Stale;
                    }
                }
                CurrentStepIndex--;
                ActivateStep(CurrentStepIndex);
                PersistAndNotify();
            }
            finally
            {
                _navigating = false;
            }
        }

        /// <summary>
        /// Skipped in demo mode. Finds the first step saved as Complete whose drawing prerequisites
        /// are now missing, resets it and all later steps to NotStarted, and makes it current. For
        /// example, if steps 0 to 2 are Complete and step 1 fails, steps 1 onward reset, the index
        /// becomes 1 and the message says step 2.
        /// </summary>
        public void ValidateDrawingState()
        {
            if (State?.DemoMode ?? false) return;
            if (Steps.Count == 0) return;

            int earliestInvalid = -1;
            for (int i = 0; i < Steps.Count; i++)
            {
                StepStatus ss;
                // Only the saved statuses are consulted, not the in-memory step statuses.
                if (State.StepStatuses.TryGetValue(i, out ss)
                    && ss == StepStatus.Complete
                    && !Steps[i].HasDrawingPrerequisites())
                {
                    earliestInvalid = i;
                    break;
                }
            }

            if (earliestInvalid < 0) return;

            for (int i = earliestInvalid; i < Steps.Count; i++)
            {
                Steps[i].Status = StepStatus.NotStarted;
                State.StepStatuses.Remove(i);
            }

            if (CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count)
                Steps[CurrentStepIndex].Deactivate();
            CurrentStepIndex = earliestInvalid;
            Steps[CurrentStepIndex].Activate();
            PersistAndNotify();

            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage(
                    $"\n[LEAFPALETTE] Drawing state changed - reset to step {earliestInvalid + 1} ({Steps[earliestInvalid].StepName}). "
                    + "Previous step results no longer found in the drawing.");
            }
            catch { }
        }

        /// <summary>
        /// The telemetry command is set before Activate so that events raised while the step
        /// activates are tagged with it.
        /// </summary>
        private void ActivateStep(int index)
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFPALETTE";
            Steps[index].Activate();
            TrackStepEvent("palette_step_shown", index);
        }

        /// <summary>
        /// Logs the step as completed or abandoned based on its status at the moment it is left.
        /// The flow-completed event follows only when the last step is left Complete.
        /// </summary>
        private void DeactivateStep(int index)
        {
            var step = Steps[index];
            bool isLast = index == Steps.Count - 1;
            step.Deactivate();
            if (step.Status == StepStatus.Complete)
            {
                TrackStepEvent("palette_step_completed", index);
                if (isLast)
                    TrackFlowEvent("palette_flow_completed");
            }
            else
            {
                TrackStepEvent("palette_step_abandoned", index);
            }
        }

        /// <summary>
        /// Telemetry failures are swallowed so they never interrupt navigation.
        /// </summary>
        private void TrackStepEvent(string eventName, int index)
        {
            try
            {
                var step = Steps[index];
                Test1.Telemetry.Telemetry.TrackEvent(eventName, new Dictionary<string, string>
                {
                    { "flow", CurrentFlowType.ToString() },
                    { "step_name", step.StepName ?? "" },
                    { "step_index", index.ToString() }
                });
            }
            catch { }
        }

        private void TrackFlowEvent(string eventName)
        {
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent(eventName, new Dictionary<string, string>
                {
                    { "flow", CurrentFlowType.ToString() }
                });
            }
            catch { }
        }

        /// <summary>
        /// Every navigation path ends here. The index is saved before StepChanged fires, so
        /// handlers see the persisted state.
        /// </summary>
        private void PersistAndNotify()
        {
            State.CurrentStepIndex = CurrentStepIndex;
            State.Save();
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
