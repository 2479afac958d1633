using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ObteVio.Demo.Steps;
using ObteVio.Demo.Tracks;

namespace ObteVio.Demo
{
    /// <summary>
    /// Main demo mode controller. Manages track execution, step transitions,
    /// error states, and troubleshooting returns.
    /// </summary>
    public partial class DemoController
    {
        /// <summary>
        /// Lazily created with double-checked locking, so concurrent first calls create only one
        /// controller.
        /// </summary>
        private static DemoController _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static DemoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DemoController();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Current demo state.
        /// </summary>
        public DemoState CurrentState { get; private set; }

        /// <summary>
        /// Current track being executed.
        /// </summary>
        public IDemoTrack CurrentTrack { get; private set; }

        /// <summary>
        /// Event fired when demo state changes.
        /// </summary>
        public event EventHandler<DemoStateChangedEventArgs> StateChanged;

        private DemoController()
        {
            CurrentState = new DemoState();
        }

        /// <summary>
        /// Start a new demo with the specified track.
        /// </summary>
        public void StartDemo(DemoTrack track)
        {
            // State is reset and filled before CreateTrack because CreateTrack reads CurrentState.
            CurrentState.Reset();
            CurrentState.Track = track;
            CurrentState.StepNumber = 1;
            CurrentState.IsActive = true;

            CurrentTrack = CreateTrack(track);
            CurrentTrack.OnTrackStarted(CurrentState);

            // Saves before raising the event so handlers see persisted state.
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.TrackStarted);
        }

        /// <summary>
        /// Resume a previously saved demo.
        /// </summary>
        public bool ResumeDemo()
        {
            // Loaded state with Track None means nothing to resume, and returns false.
            CurrentState.Load();

            if (CurrentState.Track != DemoTrack.None)
            {
                CurrentTrack = CreateTrack(CurrentState.Track);

                // Check if demo was completed
                if (CurrentState.StepNumber > CurrentTrack.TotalSteps)
                {
                    CurrentState.Reset();
                    CurrentTrack = null;
                    CurrentState.Save();
                    return false;
                }

                // The step is not re-entered here. Its hooks only run on NextStep and
                // PreviousStep.
                CurrentState.IsActive = true;
                OnStateChanged(DemoStateChangeType.Resumed);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Move to the next step in the track.
        /// </summary>
        public void NextStep()
        {
            if (CurrentTrack == null)
            {
                return;
            }

            // Exit current step
            var currentStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            // The exit hook runs with the old StepNumber, before the increment.
            currentStep?.OnStepExited(CurrentState);

            // Move to next step
            CurrentState.StepNumber++;
            // Moving on always clears error and troubleshoot flags.
            CurrentState.InErrorState = false;
            CurrentState.InTroubleshootState = false;

            // Check for demo completion
            if (CurrentState.StepNumber > CurrentTrack.TotalSteps)
            {
                // On completion the new step is never entered. StepNumber stays past the end,
                // which marks the demo finished.
                CompleteDemo();
                return;
            }

            // Enter new step
            var nextStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            nextStep?.OnStepEntered(CurrentState);

            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Move to the previous step.
        /// </summary>
        public void PreviousStep()
        {
            // No-op at step 1, so StepNumber never drops below 1.
            if (CurrentTrack == null || CurrentState.StepNumber <= 1)
            {
                return;
            }

            var currentStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            currentStep?.OnStepExited(CurrentState);

            CurrentState.StepNumber--;
            CurrentState.InErrorState = false;
            CurrentState.InTroubleshootState = false;

            var prevStep = CurrentTrack.GetStep(CurrentState.StepNumber);
            prevStep?.OnStepEntered(CurrentState);

            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Enter error state.
        /// </summary>
        public void GoToErrorState(string errorMessage)
        {
            CurrentState.InErrorState = true;
            CurrentState.LastError = errorMessage;
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.ErrorOccurred);
        }

        /// <summary>
        /// Return from error state back to the main step.
        /// </summary>
        public void ReturnFromError()
        {
            CurrentState.InErrorState = false;
            CurrentState.InTroubleshootState = false;
            CurrentState.LastError = string.Empty;
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Enter troubleshoot mode (opens help/training).
        /// </summary>
        public void EnterTroubleshoot()
        {
            // State changes only if the browser launch throws. A successful launch leaves the step
            // state untouched.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.solar-docs.example/docs",
                    UseShellExecute = true,
                });
            }
            catch
            {
                // If browser fails to open, enter in-panel troubleshoot state
                CurrentState.InTroubleshootState = true;
                CurrentState.Save();
                OnStateChanged(DemoStateChangeType.TroubleshootEntered);
            }
        }

        /// <summary>
        /// Return from troubleshoot to the main step.
        /// </summary>
        public void ReturnFromTroubleshoot()
        {
            CurrentState.InTroubleshootState = false;
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.StepChanged);
        }

        /// <summary>
        /// Reset the demo to initial state.
        /// </summary>
        public void ResetDemo()
        {
            CurrentState.Reset();
            CurrentTrack = null;
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.Reset);
        }

        private void CompleteDemo()
        {
            CurrentTrack?.OnTrackCompleted(CurrentState);
            CurrentState.IsActive = false;
            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.Completed);
        }

        /// <summary>
        /// Get the current step instance.
        /// </summary>
        public IDemoStep GetCurrentStep()
        {
            return CurrentTrack?.GetStep(CurrentState.StepNumber);
        }

        /// <summary>
        /// Execute the primary action on the current step and validate it when required.
        /// </summary>
        public async Task<bool> ExecuteCurrentStepPrimaryAction()
        {
            var step = GetCurrentStep();
            if (step == null)
            {
                return false;
            }

            var result = await step.ExecutePrimaryAction(CurrentState);

            if (step.RequiresValidation)
            {
                // When validation is required, its result replaces the action's result.
                result = step.Validate(CurrentState);
                if (!result)
                {
                    GoToErrorState(step.GetErrorMessage(CurrentState));
                }
            }

            return result;
        }

        /// <summary>
        /// Execute the secondary action on the current step.
        /// </summary>
        public async Task<bool> ExecuteCurrentStepSecondaryAction()
        {
            var step = GetCurrentStep();
            if (step == null)
            {
                return false;
            }

            return await step.ExecuteSecondaryAction(CurrentState).ConfigureAwait(false);
        }

        private IDemoTrack CreateTrack(DemoTrack track)
        {
            // None and any unlisted value throw ArgumentException.
            switch (track)
            {
                case DemoTrack.Rooftop:
                    return new RooftopTrack();
                case DemoTrack.GroundMount:
                    return new GroundMountTrack();
                case DemoTrack.SolarEdge:
                    // SolarEdge track uses the variant stored in TrackData when present
                    if (CurrentState.TrackData.TryGetValue("SolarEdgeVariant", out var variantObj) && variantObj is SolarEdgeVariant variant)
                    {
                        return new SolarEdgeTrack(variant);
                    }
                    return new SolarEdgeTrack();
                default:
                    throw new ArgumentException($"Unknown track type: {track}");
            }
        }

        /// <summary>
        /// Start SolarEdge demo with variant selection.
        /// </summary>
        public void StartSolarEdgeDemo(SolarEdgeVariant variant)
        {
            CurrentState.Reset();
            CurrentState.Track = DemoTrack.SolarEdge;
            CurrentState.StepNumber = 1;
            CurrentState.IsActive = true;
            // Stored after Reset so it is part of the saved state and CreateTrack can read it back
            // on resume.
            CurrentState.TrackData["SolarEdgeVariant"] = variant;

            CurrentTrack = new SolarEdgeTrack(variant);
            CurrentTrack.OnTrackStarted(CurrentState);

            CurrentState.Save();
            OnStateChanged(DemoStateChangeType.TrackStarted);
        }

        private void OnStateChanged(DemoStateChangeType changeType)
        {
            StateChanged?.Invoke(this, new DemoStateChangedEventArgs(changeType, CurrentState));
        }
    }

    /// <summary>
    /// Event args for demo state changes.
    /// </summary>
    public class DemoStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Type of state change.
        /// </summary>
        public DemoStateChangeType ChangeType { get; }

        /// <summary>
        /// Current state after the change.
        /// </summary>
        public DemoState State { get; }

        /// <summary>
        /// Creates new event args.
        /// </summary>
        public DemoStateChangedEventArgs(DemoStateChangeType changeType, DemoState state)
        {
            ChangeType = changeType;
            State = state;
        }
    }
}
