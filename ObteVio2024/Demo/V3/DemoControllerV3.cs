/*
 * Runs a guided demo by loading the module list for a chosen track, keeping one shared DemoStateV3
 * as the record of progress, and moving through modules and their steps on request. Each state
 * change that is kept is written to disk with State.Save and announced through StateChanged, whose
 * arguments carry the module, step, error details or completion data a listener needs to redraw.
 * Steps take the older DemoState type, so before a step call the controller copies its fields into
 * _v2StateAdapter with SyncV2Adapter, and after a successful call it copies the counts back with
 * SyncFromV2Adapter. StartDemo or ResumeDemo must run first, because navigation only finds modules
 * in the list those two load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Demo.Steps;
using ObteVio.Demo.Tracks;
using ObteVio.Demo.V3.Drawing;
using ObteVio.Demo.V3.Modules;
using ObteVio.Demo.V3.Tracks;

namespace ObteVio.Demo.V3
{
    // =====================================================================
    // DemoControllerV3 — THE single orchestrator for all demo tracks
    // =====================================================================

    public class DemoControllerV3
    {
        // -- Singleton ----------------------------------------------------

        private static readonly object _lock = new object();
        /// <summary>
        /// Created lazily by Instance, so a single controller is shared by all callers.
        /// </summary>
        private static DemoControllerV3 _instance;

        public static DemoControllerV3 Instance
        {
            get
            {
                // The outer null check avoids taking the lock once the instance exists. The inner
                // check stops a thread that waited on the lock from building a second instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new DemoControllerV3();
                    }
                }
                return _instance;
            }
        }

        // -- Properties ---------------------------------------------------

        public DemoStateV3 State { get; private set; }

        /// <summary>
        /// StartDemo and ResumeDemo replace this list with a new one, while ResetDemo clears it in
        /// place. A reference taken earlier therefore sees a reset but not a later replacement.
        /// </summary>
        public List<IDemoModule> Modules { get; private set; } = new List<IDemoModule>();

        public IDemoModule CurrentModule
        {
            get
            {
                // Returns null when no module is open (the hub), and also when the stored id
                // matches no loaded module.
                if (string.IsNullOrEmpty(State.CurrentModuleId))
                    return null;
                return Modules.FirstOrDefault(m => m.ModuleId == State.CurrentModuleId);
            }
        }

        public IDemoStep CurrentStep
        {
            get
            {
                var module = CurrentModule;
                if (module?.Steps == null) return null;
                // An out-of-range index returns null instead of throwing. For example, on a 5-step
                // module NextStep leaves the index at 5 when it completes the module, so this
                // returns null afterwards.
                if (State.CurrentStepIndex < 0 || State.CurrentStepIndex >= module.Steps.Count)
                    return null;
                return module.Steps[State.CurrentStepIndex];
            }
        }

        // -- Event --------------------------------------------------------

        public event EventHandler<DemoV3StateChangedEventArgs> StateChanged;

        // -- V2 adapter state (temporary bridge) --------------------------

        private DemoState _v2StateAdapter;

        // -- Constructor --------------------------------------------------

        private DemoControllerV3()
        {
            State = new DemoStateV3();
            // The controller keeps one adapter for its whole life and overwrites it field by
            // field, so every step call receives the same instance.
            _v2StateAdapter = new DemoState();
        }

        // -- Lifecycle: Start/Resume/Reset --------------------------------

        public void StartDemo(DemoTrack track, SolarEdgeVariant? variant = null)
        {
            // ResetAll also clears completion for every track, all saved last steps and all
            // timings. Starting a track therefore always begins from nothing, unlike ResumeDemo.
            State.ResetAll();
            State.Track = track;
            State.IsActive = true;
            State.DemoStartTime = DateTime.UtcNow;
            State.SolarEdgeVariant = variant;

            // The modules must be loaded before the sync, the save and the event, so that
            // listeners see the new list.
            Modules = LoadModulesForTrack(track);

            SyncV2Adapter();

            State.Save();
            OnStateChanged(DemoV3ChangeType.TrackStarted);
        }

        public bool ResumeDemo()
        {
            // Load returns a new inactive state when the file is missing, unreadable or has
            // another schema. That state fails the IsActive test, so false means there is nothing
            // to resume.
            var saved = DemoStateV3.Load();
            if (saved == null || saved.Track == DemoTrack.None || !saved.IsActive)
                return false;

            // This swaps in a different State object, so anyone still holding the previous
            // instance no longer sees the controller's changes.
            State = saved;
            Modules = LoadModulesForTrack(State.Track);

            // If the saved CurrentModuleId doesn't map to any module in this session
            // (e.g. session restarted with different module IDs), reset to go back to hub
            if (!string.IsNullOrEmpty(State.CurrentModuleId) &&
                Modules.All(m => m.ModuleId != State.CurrentModuleId))
            {
                // The step index is cleared along with the id because it belonged to the module
                // that was dropped.
                State.CurrentModuleId = null;
                State.CurrentStepIndex = 0;
            }

            SyncV2Adapter();
            State.Save();
            OnStateChanged(DemoV3ChangeType.TrackResumed);
            return true;
        }

        public void ResetDemo()
        {
            // Once both the state and the Modules list are emptied, CurrentModule is null and
            // NavigateToModule finds nothing until a track is started again.
            State.ResetAll();
            Modules.Clear();
            _v2StateAdapter.Reset();
            State.Save();
            OnStateChanged(DemoV3ChangeType.Reset);
        }

        // -- Error handling -----------------------------------------------

        public void ReturnFromError()
        {
            // Only the error flags are cleared; the module and step index stay as they were, so
            // the user is back on the step that failed. The StepChanged event tells listeners to
            // redraw it.
            State.InErrorState = false;
            State.LastError = null;
            State.Save();

            OnStateChanged(DemoV3ChangeType.StepChanged);
        }

        // -- Navigation ---------------------------------------------------

        public void NavigateToModule(string moduleId)
        {
            // An id that is not loaded is ignored, and no event is raised.
            var module = Modules.FirstOrDefault(m => m.ModuleId == moduleId);
            if (module == null) return;

            // Check prerequisite enforcement
            if (!AreHardPrerequisitesMet(moduleId))
            {
                // A hard-prerequisite failure only raises ErrorOccurred and returns, leaving State
                // unchanged and unsaved. FixSteps lists only the missing prerequisites, shown by
                // module title when that module is loaded and by raw id otherwise.
                var hardArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ErrorOccurred, State)
                {
                    CurrentModule = module,
                    ErrorInfo = new StepErrorInfo
                    {
                        WhatWentWrong = "Prerequisites not met",
                        WhyItHappened = $"Complete the required modules before starting {module.Title}.",
                        FixSteps = module.HardPrerequisiteIds
                            .Where(id => !State.IsModuleCompleted(id))
                            .Select(id =>
                            {
                                var m = Modules.FirstOrDefault(x => x.ModuleId == id);
                                return m != null ? $"Complete \"{m.Title}\"" : $"Complete module \"{id}\"";
                            })
                            .ToList(),
                        CanRetry = false,
                        CanSkip = false
                    }
                };
                StateChanged?.Invoke(this, hardArgs);
                return;
            }

            if (!AreSoftPrerequisitesMet(moduleId))
            {
                // This raises the same ErrorOccurred type but with retry and skip allowed.
                // Navigation then continues, so a single call can produce an ErrorOccurred event
                // followed by a ModuleStarted event.
                var softArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ErrorOccurred, State)
                {
                    CurrentModule = module,
                    ErrorInfo = new StepErrorInfo
                    {
                        WhatWentWrong = "Recommended modules not yet completed",
                        WhyItHappened = $"You can proceed, but {module.Title} works best after completing these modules.",
                        FixSteps = module.SoftPrerequisiteIds
                            .Where(id => !State.IsModuleCompleted(id))
                            .Select(id => Modules.FirstOrDefault(m => m.ModuleId == id)?.Title ?? id)
                            .ToList(),
                        CanRetry = true,
                        CanSkip = true
                    }
                };
                StateChanged?.Invoke(this, softArgs);
                // Don't return -- allow navigation despite soft prereq warning
            }

            // Invalidate completed modules that this module affects
            if (module.InvalidatesModuleIds != null && module.InvalidatesModuleIds.Count > 0)
            {
                // Only modules that are currently completed are collected. ResetModule then also
                // clears the target's own completion and saved step. For example, if C invalidates
                // A and B and only A is complete, A and C lose their completion and saved steps, B
                // is untouched, and C opens at step 0 below. If none of the listed modules is
                // complete, C keeps its saved step.
                var idsToInvalidate = module.InvalidatesModuleIds
                    .Where(id => State.IsModuleCompleted(id))
                    .ToList();
                if (idsToInvalidate.Count > 0)
                {
                    State.ResetModule(moduleId, idsToInvalidate);
                }
            }

            // Set the current module and resume at the last step (or step 0)
            State.CurrentModuleId = moduleId;
            // Stored in memory only (it is not serialized), and this is the one place it is set.
            // SaveModuleTime measures elapsed time from it.
            State.ModuleStartTime = DateTime.UtcNow;

            // Resume at the last step we were on for this module
            if (State.ModuleLastStep.TryGetValue(moduleId, out int savedStep))
            {
                // A saved step that no longer fits is reset to 0. For example, a saved 7 on a
                // module that now has 5 steps starts at 0.
                State.CurrentStepIndex = savedStep;
                if (State.CurrentStepIndex < 0 || State.CurrentStepIndex >= module.Steps.Count)
                    State.CurrentStepIndex = 0;
            }
            else
            {
                State.CurrentStepIndex = 0;
            }

            State.InErrorState = false;
            State.LastError = null;

            // The module hook runs after the module and step are set but before the sync and save,
            // so anything it writes into State reaches both the adapter and the file.
            module.OnModuleStarted(State);

            SyncV2Adapter();
            State.Save();
            OnStateChanged(DemoV3ChangeType.ModuleStarted);
        }

        public void ReturnToHub()
        {
            // Adds the elapsed time for the current module but leaves CurrentModuleId and the step
            // index as they are.
            SaveModuleTime();
            State.Save();
            OnStateChanged(DemoV3ChangeType.HubRequested);
        }

        public void NextStep()
        {
            var module = CurrentModule;
            if (module == null) return;

            var step = CurrentStep;
            // NextStep will not advance past a step whose check fails. The adapter is synced first
            // so that Validate sees current counts.
            if (step != null && step.RequiresValidation)
            {
                SyncV2Adapter();
                if (!step.Validate(_v2StateAdapter))
                {
                    // On failure the error is stored and saved, so a resumed session reopens in
                    // the error state. The index is not advanced, and the step's own CanSkip
                    // decides whether skipping is offered.
                    var err = step.GetErrorMessage(_v2StateAdapter);
                    State.InErrorState = true;
                    State.LastError = err;
                    State.Save();
                    var errorArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ErrorOccurred, State)
                    {
                        CurrentModule = module,
                        CurrentStep = step,
                        ErrorInfo = new StepErrorInfo
                        {
                            WhatWentWrong = err ?? "Step validation failed",
                            WhyItHappened = "The expected result was not found in the drawing. Try the step again.",
                            CanRetry = true,
                            CanSkip = step.CanSkip
                        }
                    };
                    StateChanged?.Invoke(this, errorArgs);
                    return;
                }

                // Sync V2 adapter state back
                SyncFromV2Adapter();
            }

            // Reaching Steps.Count means the user moved past the last step. For example, going
            // from 4 to 5 on a 5-step module completes the module instead of saving a last step.
            State.CurrentStepIndex++;

            if (State.CurrentStepIndex >= module.Steps.Count)
            {
                CompleteModule();
                return;
            }

            // Save last step for this module
            State.ModuleLastStep[State.CurrentModuleId] = State.CurrentStepIndex;
            State.InErrorState = false;
            State.LastError = null;
            SyncV2Adapter();
            State.Save();
            OnStateChanged(DemoV3ChangeType.StepChanged);
        }

        public void PreviousStep()
        {
            // At step 0 nothing changes and no event is raised.
            if (State.CurrentStepIndex <= 0) return;

            State.CurrentStepIndex--;
            State.ModuleLastStep[State.CurrentModuleId] = State.CurrentStepIndex;
            State.InErrorState = false;
            State.LastError = null;
            SyncV2Adapter();
            State.Save();
            OnStateChanged(DemoV3ChangeType.StepChanged);
        }

        public void SkipModule()
        {
            var module = CurrentModule;
            if (module == null) return;

            // Skipping counts the module as completed, so it satisfies other modules'
            // prerequisites and adds to progress. It does not run OnModuleCompleted, raise
            // ModuleCompleted, or check for track completion.
            State.MarkModuleCompleted(module.ModuleId);
            SaveModuleTime();
            State.Save();

            // Auto-navigate to next incomplete module
            var next = GetNextIncompleteModule();
            // The next module is the first incomplete one in list order, which may come before the
            // skipped one. NavigateToModule can still refuse it on hard prerequisites; in that
            // case only an error event is raised.
            if (next != null)
            {
                NavigateToModule(next.ModuleId);
            }
            else
            {
                ReturnToHub();
            }
        }

        // -- Step execution -----------------------------------------------

        public async Task<bool> ExecuteCurrentStep()
        {
            var module = CurrentModule;
            var step = CurrentStep;
            if (module == null || step == null) return false;

            try
            {
                // Execute pre-step drawing action (zoom)
                var zoomAction = module.GetPreStepDrawingAction(State.CurrentStepIndex);
                // The pre-step drawing action runs only when auto zoom is enabled.
                if (zoomAction != null && State.AutoZoomEnabled)
                {
                    ExecuteDrawingAction(zoomAction);
                }

                // Sync V2 adapter before calling step
                SyncV2Adapter();

                // Execute the step's primary action
                bool stepResult = await step.ExecutePrimaryAction(_v2StateAdapter);

                // After a successful primary action, the step's command is sent to the active
                // AutoCAD document with a trailing newline to submit it, with echo off. Exceptions
                // from this send are swallowed, and the method carries on to validation.
                if (stepResult && !string.IsNullOrEmpty(step.CommandToExecute))
                {
                    try
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc != null)
                            doc.SendStringToExecute(step.CommandToExecute + "\n", true, false, false);
                    }
                    catch
                    {
                    }
                }

                // Validate after execution
                if (stepResult && step.RequiresValidation)
                {
                    stepResult = step.Validate(_v2StateAdapter);

                    // A failed check stores and saves the error and raises ErrorOccurred. It then
                    // returns false before the post-step action and the copy back from the
                    // adapter.
                    if (!stepResult)
                    {
                        var err = step.GetErrorMessage(_v2StateAdapter);
                        State.InErrorState = true;
                        State.LastError = err;
                        State.Save();
                        var errorArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ErrorOccurred, State)
                        {
                            CurrentModule = module,
                            CurrentStep = step,
                            ErrorInfo = new StepErrorInfo
                            {
                                WhatWentWrong = err ?? "Step validation failed",
                                WhyItHappened = "The command completed but the expected result was not found in the drawing.",
                                CanRetry = true,
                                CanSkip = step.CanSkip
                            }
                        };
                        StateChanged?.Invoke(this, errorArgs);
                        return false;
                    }
                }

                // Execute post-step drawing action (zoom to result)
                var postAction = module.GetPostStepDrawingAction(State.CurrentStepIndex);
                // The post-step drawing action is gated by the same auto-zoom setting as the
                // pre-step action.
                if (postAction != null && State.AutoZoomEnabled)
                {
                    ExecuteDrawingAction(postAction);
                }

                // Sync back
                SyncFromV2Adapter();

                // Success clears the error, saves, and raises ExecutionCompleted but does not move
                // to the next step; only NextStep advances the index.
                State.InErrorState = false;
                State.LastError = null;
                State.Save();

                var execArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ExecutionCompleted, State)
                {
                    CurrentModule = module,
                    CurrentStep = step
                };
                StateChanged?.Invoke(this, execArgs);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the drawing action, the primary action or validation ends up
                // here. Its message becomes both LastError and WhatWentWrong.
                State.InErrorState = true;
                State.LastError = ex.Message;
                State.Save();

                var errEx = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ErrorOccurred, State)
                {
                    CurrentModule = module,
                    CurrentStep = step,
                    ErrorInfo = new StepErrorInfo
                    {
                        WhatWentWrong = ex.Message,
                        WhyItHappened = "An unexpected error occurred while executing the command.",
                        CanRetry = true,
                        CanSkip = step.CanSkip
                    }
                };
                StateChanged?.Invoke(this, errEx);
                return false;
            }
        }

        /// <summary>
        /// The secondary action runs without validation, without an event and without touching the
        /// error state. Any exception becomes a false result.
        /// </summary>
        public async Task<bool> ExecuteCurrentStepSecondary()
        {
            var step = CurrentStep;
            if (step == null) return false;

            try
            {
                SyncV2Adapter();
                var result = await step.ExecuteSecondaryAction(_v2StateAdapter).ConfigureAwait(false);
                SyncFromV2Adapter();
                return result;
            }
            catch
            {
                return false;
            }
        }

        public bool IsModuleCompleted(string moduleId)
        {
            return State.IsModuleCompleted(moduleId);
        }

        /// <summary>
        /// Returns false for an id that is not loaded. A null or empty prerequisite list counts as
        /// met.
        /// </summary>
        public bool AreHardPrerequisitesMet(string moduleId)
        {
            var module = Modules.FirstOrDefault(m => m.ModuleId == moduleId);
            if (module == null) return false;
            if (module.HardPrerequisiteIds == null || module.HardPrerequisiteIds.Count == 0)
                return true;
            return module.HardPrerequisiteIds.All(id => State.IsModuleCompleted(id));
        }

        /// <summary>
        /// Uses the same rules as the hard check, applied to SoftPrerequisiteIds.
        /// </summary>
        public bool AreSoftPrerequisitesMet(string moduleId)
        {
            var module = Modules.FirstOrDefault(m => m.ModuleId == moduleId);
            if (module == null) return false;
            if (module.SoftPrerequisiteIds == null || module.SoftPrerequisiteIds.Count == 0)
                return true;
            return module.SoftPrerequisiteIds.All(id => State.IsModuleCompleted(id));
        }

        // -- Progress tracking --------------------------------------------

        public double GetOverallProgress()
        {
            // Returns a fraction from 0 to 1. For example, 3 of 8 completed gives 0.375; an empty
            // list returns 0 rather than dividing by zero.
            if (Modules.Count == 0) return 0;
            int completed = GetCompletedModuleCount();
            return (double)completed / Modules.Count;
        }

        public int GetCompletedModuleCount()
        {
            // Counts only loaded modules, so completed ids that match no module in the list are
            // not counted.
            return Modules.Count(m => State.IsModuleCompleted(m.ModuleId));
        }

        public IDemoModule GetNextIncompleteModule()
        {
            // Returns null when every loaded module is completed.
            return Modules.FirstOrDefault(m => !State.IsModuleCompleted(m.ModuleId));
        }

        // -- Private helpers ----------------------------------------------

        private void CompleteModule()
        {
            // Reached from NextStep when the index passes the last step.
            var module = CurrentModule;
            if (module == null) return;

            State.MarkModuleCompleted(module.ModuleId);
            SaveModuleTime();

            // The hook runs after the module is marked complete and its time is recorded, and
            // before the save, so any state it changes is persisted. Its return value travels in
            // the event.
            var completionData = module.OnModuleCompleted(State);

            State.Save();

            var compArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.ModuleCompleted, State)
            {
                CurrentModule = module,
                CompletionData = completionData
            };
            StateChanged?.Invoke(this, compArgs);

            // Check if all modules are complete
            if (Modules.All(m => State.IsModuleCompleted(m.ModuleId)))
            {
                // This runs after the ModuleCompleted event, so listeners receive the module
                // completion first and then the track completion.
                CompleteTrack();
            }
        }

        private void CompleteTrack()
        {
            // A saved state with IsActive false is refused by ResumeDemo, so a finished track
            // cannot be resumed.
            State.IsActive = false;
            State.Save();
            var trackDoneArgs = new DemoV3StateChangedEventArgs(DemoV3ChangeType.TrackCompleted, State)
            {
                CompletionData = new ModuleCompletionData
                {
                    Headline = "Track Complete!",
                    Stats = new Dictionary<string, string>
                    {
                        ["Modules completed"] = Modules.Count.ToString(),
                        ["Total panels"] = State.TotalPanels.ToString(),
                        ["Total strings"] = State.TotalStrings.ToString(),
                        ["Total inverters"] = State.TotalInverters.ToString()
                    }
                }
            };
            StateChanged?.Invoke(this, trackDoneArgs);
        }

        /// <summary>
        /// None or any unmatched track gives an empty list, which leaves navigation with nothing to
        /// find.
        /// </summary>
        private List<IDemoModule> LoadModulesForTrack(DemoTrack track)
        {
            switch (track)
            {
                case DemoTrack.Rooftop:
                    return Tracks.RooftopTrackV3.CreateModules();
                case DemoTrack.GroundMount:
                    return Tracks.GroundMountTrackV3.CreateModules();
                case DemoTrack.SolarEdge:
                    return Tracks.SolarEdgeTrackV3.CreateModules();
                default:
                    return new List<IDemoModule>();
            }
        }

        /// <summary>
        /// The module and step are read from State at the moment the event is raised.
        /// </summary>
        private void OnStateChanged(DemoV3ChangeType type)
        {
            var args = new DemoV3StateChangedEventArgs(type, State)
            {
                CurrentModule = CurrentModule,
                CurrentStep = CurrentStep
            };
            StateChanged?.Invoke(this, args);
        }

        private void SyncV2Adapter()
        {
            // StepNumber is 1-based, so index 0 is sent as 1. A null LastError is sent as an empty
            // string.
            _v2StateAdapter.Track = State.Track;
            _v2StateAdapter.StepNumber = State.CurrentStepIndex + 1;
            _v2StateAdapter.IsActive = State.IsActive;
            _v2StateAdapter.InErrorState = State.InErrorState;
            _v2StateAdapter.LastError = State.LastError ?? "";
            _v2StateAdapter.SuppressFormReshow = State.SuppressFormReshow;
            _v2StateAdapter.NumPanelGroups = State.TotalPanelGroups;
            _v2StateAdapter.NumStringsAdded = State.TotalStrings;
        }

        private void SyncFromV2Adapter()
        {
            // Only these three fields are copied back; any other adapter changes a step makes are
            // discarded.
            State.TotalPanelGroups = _v2StateAdapter.NumPanelGroups;
            State.TotalStrings = _v2StateAdapter.NumStringsAdded;
            State.SuppressFormReshow = _v2StateAdapter.SuppressFormReshow;
        }

        private void SaveModuleTime()
        {
            // Does nothing when no module is open. Time accumulates across visits; for example, 30
            // s and then 45 s give 75 s. A non-positive elapsed time adds nothing.
            if (string.IsNullOrEmpty(State.CurrentModuleId)) return;
            double elapsed = (DateTime.UtcNow - State.ModuleStartTime).TotalSeconds;
            if (elapsed > 0)
            {
                if (State.ModuleTimesSeconds.ContainsKey(State.CurrentModuleId))
                    State.ModuleTimesSeconds[State.CurrentModuleId] += elapsed;
                else
                    State.ModuleTimesSeconds[State.CurrentModuleId] = elapsed;
            }
        }

        private void ExecuteDrawingAction(DrawingAction action)
        {
        }
    }
}
