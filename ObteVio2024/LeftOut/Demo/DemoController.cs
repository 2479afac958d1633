using System;
using ObteVio.Demo.Tracks;

namespace ObteVio.Demo
{
    /// <summary>
    /// Singleton controller that manages demo state and navigation.
    /// </summary>
    public class DemoController
    {
        private static readonly object _lock = new object();
        private static DemoController? _instance;

        /// <summary>Gets the singleton instance of the demo controller.</summary>
        public static DemoController Instance
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both passed the outer test from each creating
            // a controller.
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new DemoController();
                    }
                }
                return _instance;
            }
        }

        /// <summary>Gets the current demo state.</summary>
        public DemoState? CurrentState { get; private set; }

        /// <summary>Gets the current demo track.</summary>
        public IDemoTrack? CurrentTrack { get; private set; }

        /// <summary>
        /// Event raised when demo state changes.
        /// </summary>
        public event EventHandler<DemoStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// The state is created here and never replaced, so callers use the null-forgiving operator
        /// on CurrentState throughout.
        /// </summary>
        private DemoController()
        {
            CurrentState = new DemoState();
        }

        /// <summary>
        /// Starts a new demo track.
        /// </summary>
        /// <param name="track">The track to start.</param>
        public void StartDemo(DemoTrack track)
        {
            // Reset clears TrackData, the error and troubleshoot flags and the counters, so
            // nothing from a previous track carries into the new one.
            CurrentState!.Reset();
            CurrentState.Track = track;
            CurrentState.StepNumber = 1;
            CurrentState.IsActive = true;
            // InTroubleshootState is set by Reset() above

            // Create the track handler
            CurrentTrack = CreateTrack(track);
            // OnTrackStarted runs before Save, so anything the track writes into the state during
            // startup is included in what is persisted.
            CurrentTrack.OnTrackStarted(CurrentState);

            // Save state for potential restart
            CurrentState.Save();

            // The event is raised last, so handlers see a state that has already been saved.
            OnStateChanged(DemoStateChangeType.TrackStarted);
        }

        /// <summary>
        /// Resumes a demo from saved state.
        /// </summary>
        /// <returns>True if demo was resumed, false if no saved state.</returns>
        public bool ResumeDemo()
        {
            // Load restores only the track, step number and error and troubleshoot flags.
            // TrackData is not persisted, so a resumed SolarEdge track always uses the default
            // variant.
            CurrentState!.Load();

            // A saved track of None means no demo was in progress, or the last one was reset.
            if (CurrentState.Track == DemoTrack.None)
                return false;

            CurrentTrack = CreateTrack(CurrentState.Track);

            // Check if we were at the last step - if so, the demo is complete and should be reset
            if (CurrentState.StepNumber > CurrentTrack.TotalSteps)
            {
                // Demo was completed, reset everything for a fresh start
                CurrentState.Reset();
                // With the track cleared and state reset, a saved step past the end leaves a later
                // resume returning false instead of reopening a finished demo.
                CurrentTrack = null;
                CurrentState.Save();
                return false;
            }

            // No state-changed type other than Resumed is raised here, and OnTrackStarted is not
            // called again on resume.
            CurrentState.IsActive = true;

            OnStateChanged(DemoStateChangeType.Resumed);
            return true;
        }

        /// <summary>
        /// Advances to the next step.
        /// </summary>
        public void NextStep()
        {
            if (CurrentTrack == null) return;

            // Exit current step
            var currentStep = CurrentTrack.GetStep(CurrentState!.StepNumber);
            // The exit hook sees the old step number, because the increment comes after it.
            currentStep?.OnStepExited(CurrentState);

            // Move to next step
            CurrentState.StepNumber++;
            // Error and troubleshoot flags belong to a single step, so they are cleared whenever
            // the step changes.
            CurrentState.InErrorState = false;
            CurrentState.InTroubleshootState = false;

            // Stepping past TotalSteps ends the demo. StepNumber stays at TotalSteps + 1, which is
            // how ResumeDemo recognises a finished demo.
            if (CurrentState.StepNumber > CurrentTrack.TotalSteps)
            {
                // Demo complete
                CompleteDemo();
            }
            else
            {
                // Enter next step
                var nextStep = CurrentTrack.GetStep(CurrentState.StepNumber);
                nextStep?.OnStepEntered(CurrentState);
                // The step is saved only after the enter hook has run, so a failing hook leaves
                // the previous step persisted.
                CurrentState.Save();

                OnStateChanged(DemoStateChangeType.StepChanged);
            }
        }

        /// <summary>
        /// Goes back to the previous step.
        /// </summary>
        public void PreviousStep()
        {
            // Step 1 is the floor; going back from it does nothing.
            if (CurrentTrack == null || CurrentState!.StepNumber <= 1) return;

            // Exit current step
            var currentStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            currentStep?.OnStepExited(CurrentState);

            // Move to previous step
            CurrentState.StepNumber--;
            CurrentState.InErrorState = false;
            CurrentState.InTroubleshootState = false;

            // Enter previous step
            var prevStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            prevStep?.OnStepEntered(CurrentState);
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Enters an error state with the specified message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        public void GoToErrorState(string errorMessage)
        {
            // Only the flag, not the message, is persisted by Save, so LastError is empty after a
            // resume.
            CurrentState!.InErrorState = true;
            CurrentState.LastError = errorMessage;
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.ErrorOccurred);
        }

        /// <summary>
        /// Returns from error state.
        /// </summary>
        public void ReturnFromError()
        {
            CurrentState!.InErrorState = false;
            CurrentState.InTroubleshootState = false;
            CurrentState.LastError = string.Empty;
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Navigates to the documentation page.
        /// </summary>
        public void EnterTroubleshoot()
        {
            // Process.Start with UseShellExecute opens the page in the default browser. In-wizard
            // troubleshooting is entered only when that throws.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.product-docs.example/docs",
                    UseShellExecute = true
                });
            }
            catch
            {
                // If browser fails, fall back to in-wizard troubleshooting
                CurrentState!.InTroubleshootState = true;
                CurrentState.Save();

                OnStateChanged(DemoStateChangeType.TroubleshootEntered);
            }
        }

        /// <summary>
        /// Returns from troubleshoot state.
        /// </summary>
        public void ReturnFromTroubleshoot()
        {
            CurrentState!.InTroubleshootState = false;
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Resets the demo to the beginning.
        /// </summary>
        public void ResetDemo()
        {
            // ResetDemo clears the track, so handlers receiving Reset find CurrentTrack null.
            CurrentState!.Reset();
            CurrentTrack = null;
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.Reset);
        }

        private void CompleteDemo()
        {
            // IsActive becomes false here, but Track and the past-the-end step number stay saved
            // until the next start or reset.
            CurrentTrack?.OnTrackCompleted(CurrentState!);
            CurrentState!.IsActive = false;
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.Completed);
        }

        /// <summary>
        /// Gets the current step.
        /// </summary>
        /// <returns>The current demo step, or null if not in a demo.</returns>
        public Steps.IDemoStep? GetCurrentStep()
        {
            return CurrentTrack?.GetStep(CurrentState!.StepNumber);
        }

        /// <summary>
        /// Executes the primary action for the current step.
        /// </summary>
        /// <returns>True if the step was successfully completed.</returns>
        public async System.Threading.Tasks.Task<bool> ExecuteCurrentStepPrimaryAction()
        {
            var step = GetCurrentStep();
            if (step == null) return false;

            // Execute primary action
            var result = await step.ExecutePrimaryAction(CurrentState!);

            // If step requires validation, check that what we expected was created
            if (step.RequiresValidation)
            {
                // When validation is required, its result replaces the action's result, so a
                // successful action that leaves nothing behind still counts as a failure.
                result = step.Validate(CurrentState!);
                if (!result)
                {
                    GoToErrorState(step.GetErrorMessage(CurrentState!));
                }
            }

            return result;
        }

        /// <summary>
        /// Executes the secondary action for the current step.
        /// </summary>
        /// <returns>True if the action was completed.</returns>
        public async System.Threading.Tasks.Task<bool> ExecuteCurrentStepSecondaryAction()
        {
            var step = GetCurrentStep();
            if (step == null) return false;

            return await step.ExecuteSecondaryAction(CurrentState!).ConfigureAwait(false);
        }

        private IDemoTrack CreateTrack(DemoTrack track)
        {
            return track switch
            {
                DemoTrack.Rooftop => new RooftopTrack(),
                DemoTrack.GroundMount => new GroundMountTrack(),
                DemoTrack.SolarEdge => CreateSolarEdgeTrack(),
                _ => throw new ArgumentException($"Unknown track type: {track}")
            };
        }

        /// <summary>
        /// The variant is read from TrackData, which is only filled by StartSolarEdgeDemo within
        /// the same session.
        /// </summary>
        private IDemoTrack CreateSolarEdgeTrack()
        {
            // Check if we have a stored variant
            if (CurrentState!.TrackData.TryGetValue("SolarEdgeVariant", out var variantObj) && variantObj is SolarEdgeVariant variant)
            {
                return new SolarEdgeTrack(variant);
            }
            // Default to panel-level monitoring
            return new SolarEdgeTrack();
        }

        /// <summary>
        /// Starts a SolarEdge demo with a specific variant.
        /// </summary>
        /// <param name="variant">The SolarEdge monitoring type.</param>
        public void StartSolarEdgeDemo(SolarEdgeVariant variant)
        {
            CurrentState!.Reset();
            CurrentState.Track = DemoTrack.SolarEdge;
            CurrentState.StepNumber = 1;
            CurrentState.IsActive = true;
            // The variant is stored so that later calls to CreateTrack in this session rebuild the
            // same SolarEdge track.
            CurrentState.TrackData["SolarEdgeVariant"] = variant;

            // Create the SolarEdge track with the selected variant
            CurrentTrack = new SolarEdgeTrack(variant);
            CurrentTrack.OnTrackStarted(CurrentState);

            // Save state for potential restart
            CurrentState.Save();

            OnStateChanged(DemoStateChangeType.TrackStarted);
        }

        private void OnStateChanged(DemoStateChangeType changeType)
        {
            // The event always passes the one shared state object, never a copy.
            StateChanged?.Invoke(this, new DemoStateChangedEventArgs(changeType, CurrentState!));
        }
    }

    /// <summary>
    /// Event args for demo state changes.
    /// </summary>
    public class DemoStateChangedEventArgs : EventArgs
    {
        /// <summary>Gets the type of change that occurred.</summary>
        public DemoStateChangeType ChangeType { get; }

        /// <summary>Gets the current demo state.</summary>
        public DemoState State { get; }

        /// <summary>
        /// Initializes event args for a demo state change.
        /// </summary>
        public DemoStateChangedEventArgs(DemoStateChangeType changeType, DemoState state)
        {
            ChangeType = changeType;
            State = state;
        }
    }
}
