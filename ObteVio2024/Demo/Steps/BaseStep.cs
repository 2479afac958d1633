using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Branch = ObteVio;

namespace ObteVio.Demo.Steps
{
    /// <summary>
    /// Base class for demo steps with common functionality
    /// </summary>
    public abstract class BaseStep : IDemoStep
    {
        /// <summary>
        /// The title, explanation and number must be supplied by every subclass. The rest have
        /// defaults below.
        /// </summary>
        public abstract int StepNumber { get; }
        public abstract string StepName { get; }
        public abstract string Title { get; }
        public abstract string Explanation { get; }
        
        public virtual string DetailedHelp => string.Empty;
        public virtual string CommandToExecute => string.Empty;
        public virtual bool CanSkip => false;
        public virtual bool RequiresValidation => false;
        
        public virtual string PrimaryButtonLabel => "Next";
        public virtual string SecondaryButtonLabel => string.Empty;
        public virtual bool ShowSecondaryButton => false;
        
        public virtual void OnStepEntered(DemoState state)
        {
            // Default: no action on entry
        }
        
        /// <summary>
        /// The base step runs no command, so a step without an override just advances when its
        /// primary button is pressed.
        /// </summary>
        public virtual Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Default: just advance
            return Task.FromResult(true);
        }
        
        public virtual Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            // Default: just advance (skip)
            return Task.FromResult(true);
        }
        
        public virtual bool Validate(DemoState state)
        {
            return true;
        }
        
        public virtual string GetErrorMessage(DemoState state)
        {
            return "An unexpected error occurred.";
        }
        
        /// <summary>
        /// If a step doesn't require validation, this is always false. Otherwise it is true when
        /// the drawing already passes that step's validation.
        /// </summary>
        public virtual bool OutputAlreadyExists(DemoState state)
        {
            // Override for output steps to check if this step has already run
            return RequiresValidation && Validate(state);
        }
        
        public virtual void OnStepExited(DemoState state)
        {
            // Default: no cleanup needed
        }
        
        /// <summary>
        /// Helper to execute commands with document lock
        /// </summary>
        protected void ExecuteCommand(Action<Branch.ObteVioCommands> commandAction)
        {
            // With no drawing open there is nothing to lock or run, so the command is skipped.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                var commands = new Branch.ObteVioCommands();
                commandAction(commands);
            }
        }
        
        /// <summary>
        /// Helper to execute commands that return a value
        /// </summary>
        protected T ExecuteCommand<T>(Func<Branch.ObteVioCommands, T> commandFunc)
        {
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                var commands = new Branch.ObteVioCommands();
                return commandFunc(commands);
            }
        }
        
        /// <summary>
        /// Execute an async command and wait for its progress to complete.
        /// The command starts, then we poll until ProgressHelper.IsActive is false.
        /// </summary>
        protected async Task ExecuteAsyncCommandAndWaitForProgress(
            Action<Branch.ObteVioCommands> commandAction, 
            int maxWaitSeconds = 300)
        {
            // Start the command (which should initialize progress)
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                var commands = new Branch.ObteVioCommands();
                commandAction(commands);
            }
            
            // Wait a moment for the command to initialize progress
            await Task.Delay(500).ConfigureAwait(false);
            
            // Poll until progress completes
            int waitedMs = 0;
            const int checkIntervalMs = 250;
            // There is no check for overflow. Values above about 2.1 million seconds would
            // overflow an int.
            int maxWaitMs = maxWaitSeconds * 1000;
            
            while (waitedMs < maxWaitMs)
            {
                if (!ProgressHelper.IsActive)
                {
                    // Progress complete - give a little extra time for UI to settle
                    await Task.Delay(500).ConfigureAwait(false);
                    break;
                }
                
                await Task.Delay(checkIntervalMs).ConfigureAwait(false);
                // The counter only adds the intervals, so real elapsed time is longer by the time
                // each check itself takes.
                waitedMs += checkIntervalMs;
            }
        }
    }
}
