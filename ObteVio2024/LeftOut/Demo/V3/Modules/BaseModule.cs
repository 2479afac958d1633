using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Demo.Core;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Base implementation of IDemoModule with sensible defaults.
    /// Module implementations can inherit from this and override only what they need.
    /// </summary>
    public abstract class BaseModule : IDemoModule
    {
        /// <summary>
        /// Unique module identifier
        /// </summary>
        public abstract string ModuleId { get; }

        /// <summary>
        /// Module display title
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// Section in navigation
        /// </summary>
        public abstract string SectionName { get; }

        /// <summary>
        /// Small icon or emoji for navigation
        /// </summary>
        public virtual string Icon => "";

        /// <summary>
        /// One-line concept summary
        /// </summary>
        public abstract string ConceptSummary { get; }

        /// <summary>
        /// Full concept explanation with markdown support
        /// </summary>
        public abstract string ConceptExplanation { get; }

        /// <summary>
        /// Real-world context explaining why this concept matters
        /// </summary>
        public virtual string RealWorldContext => string.Empty;

        /// <summary>
        /// Estimated walkthrough time in minutes
        /// </summary>
        public abstract int EstimatedMinutes { get; }

        /// <summary>
        /// List of steps for this module
        /// </summary>
        public abstract List<IDemoStep> Steps { get; }

        /// <summary>
        /// Total number of steps
        /// </summary>
        public int TotalSteps => Steps.Count;

        /// <summary>
        /// Hard prerequisites - modules that must be complete to start this one
        /// </summary>
        public virtual List<string> HardPrerequisiteIds => new List<string>();

        /// <summary>
        /// Soft prerequisites - recommended but not required
        /// </summary>
        public virtual List<string> SoftPrerequisiteIds => new List<string>();

        /// <summary>
        /// Module IDs that should be invalidated when this module completes
        /// </summary>
        public virtual List<string> InvalidatesModuleIds => new List<string>();

        /// <summary>
        /// Whether this module is available given the track
        /// </summary>
        public virtual bool IsAvailable(DemoTrack track)
        {
            // The default makes a module available on every track; subclasses override this to
            // hide themselves from particular tracks.
            return true;
        }

        /// <summary>
        /// Called when module starts
        /// </summary>
        public virtual void OnModuleStarted(DemoStateV3 state)
        {
            // Record start time - use DemoStateV3 property
            state.ModuleStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Called when module completes
        /// </summary>
        public virtual ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // Calculate time spent - use DemoStateV3 properties
            double lastModuleTime = (DateTime.UtcNow - state.ModuleStartTime).TotalSeconds;
            // Seeds the entry with zero so the += below works on the first completion; the
            // dictionary indexer would throw on a missing key.
            if (!state.ModuleTimesSeconds.ContainsKey(ModuleId))
            {
                state.ModuleTimesSeconds[ModuleId] = 0;
            }
            // Adds to the stored time rather than replacing it, so repeated completions build up a
            // total; for example 40 s and then 25 s gives 65 s.
            state.ModuleTimesSeconds[ModuleId] += lastModuleTime;

            // Subclasses depend on the base to return a new object whose Stats can be written
            // straight away, with Headline and NextTeaser as defaults to overwrite.
            return new ModuleCompletionData
            {
                Headline = Title + " Complete",
                NextTeaser = string.Empty
            };
        }

        /// <summary>
        /// Returns drawing action to execute BEFORE showing a step (optional)
        /// </summary>
        public virtual DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            // Null means no drawing action; modules override this for specific step indexes only.
            return null;
        }

        /// <summary>
        /// Returns drawing action to execute AFTER a step completes (optional)
        /// </summary>
        public virtual DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            return null;
        }

        /// <summary>
        /// Execute a command with document locking
        /// </summary>
        protected void ExecuteCommand(Action<ObteVioCommands> commandAction)
        {
            // Commands run from outside the AutoCAD command context must lock the active document
            // before changing it; the lock is released when the using block ends.
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                ObteVioCommands commands = new ObteVioCommands();
                commandAction(commands);
            }
        }

        /// <summary>
        /// Execute an async command and wait for completion.
        /// Uses ProgressHelper.IsActive to detect when the command finishes.
        /// </summary>
        protected async Task ExecuteAsyncCommandAndWaitForProgress(Action<ObteVioCommands> commandAction, int maxWaitSeconds = 300)
        {
            // The command is only started while the lock is held; the lock is released before the
            // waiting starts, so the command can do its own work.
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                ObteVioCommands commands = new ObteVioCommands();
                commandAction(commands);
            }

            // Give the async command time to start showing progress
            await Task.Delay(500).ConfigureAwait(false);

            // Upper bound on polling; the default of 300 s gives 300000 ms, which is 1200 polls of
            // 250 ms.
            int maxWaitMs = maxWaitSeconds * 1000;
            int waitedMs = 0;
            int intervalMs = 250;

            while (waitedMs < maxWaitMs)
            {
                // Once ProgressHelper is no longer active, the command is treated as finished; the
                // first 500 ms delay gives it time to become active before this is checked.
                if (!ProgressHelper.IsActive)
                {
                    // Command is done - add a small buffer for UI to settle
                    await Task.Delay(500).ConfigureAwait(false);
                    return;
                }

                await Task.Delay(intervalMs).ConfigureAwait(false);
                // Counts only the polling intervals, so the real wait can go past the limit by the
                // first delay, the final delay and any scheduling time.
                waitedMs += intervalMs;
            }

            // If we've been waiting this long, something might be stuck - proceed anyway
        }
    }
}
