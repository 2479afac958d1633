/*
 * Base class for tutorial modules, giving default values for optional metadata, per-module timing,
 * and helpers that run plugin commands under a document lock. OnModuleStarted stamps the start
 * time in the shared state and OnModuleCompleted reads it back, so the two must be called in that
 * order for the recorded time to mean anything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules;

public abstract class BaseModule : IDemoModule
{
	public abstract string ModuleId { get; }

	public abstract string Title { get; }

	public abstract string SectionName { get; }

	public virtual string Icon => "";

	public abstract string ConceptSummary { get; }

	public abstract string ConceptExplanation { get; }

	public virtual string RealWorldContext => string.Empty;

	public abstract int EstimatedMinutes { get; }

	/// <summary>
	/// Counted from Steps on every read, so it follows whatever list a subclass returns.
	/// </summary>
	public int TotalSteps => Steps.Count;

	public abstract List<IDemoStep> Steps { get; }

	/// <summary>
	/// Returns a new empty list on each read, so adding to the returned list does not change the
	/// module.
	/// </summary>
	public virtual List<string> HardPrerequisiteIds => new List<string>();

	public virtual List<string> SoftPrerequisiteIds => new List<string>();

	public virtual List<string> InvalidatesModuleIds => new List<string>();

	public virtual bool IsAvailable(DemoTrack track)
	{
		return true;
	}

	public virtual void OnModuleStarted(DemoStateV3 state)
	{
		state.ModuleStartTime = DateTime.UtcNow;
	}

	/// <summary>
	/// Adds this run's seconds to a running total per module, so repeating a module adds up rather
	/// than overwrites; for example, 40 s and then 25 s stores 65.
	/// </summary>
	public virtual ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
	{
		double totalSeconds = (DateTime.UtcNow - state.ModuleStartTime).TotalSeconds;
		if (!state.ModuleTimesSeconds.ContainsKey(ModuleId))
		{
			state.ModuleTimesSeconds[ModuleId] = 0.0;
		}
		state.ModuleTimesSeconds[ModuleId] += totalSeconds;
		return new ModuleCompletionData
		{
			Headline = Title + " Complete",
			NextTeaser = string.Empty
		};
	}

	public virtual DrawingAction GetPreStepDrawingAction(int stepIndex)
	{
		return null;
	}

	public virtual DrawingAction GetPostStepDrawingAction(int stepIndex)
	{
		return null;
	}

	/// <summary>
	/// Holds a lock on the active document while the command runs, as AutoCAD requires before a
	/// command started from a modeless panel can change the drawing.
	/// </summary>
	protected void ExecuteCommand(Action<ObteVioCommands> commandAction)
	{
		using (Application.DocumentManager.MdiActiveDocument.LockDocument())
		{
			commandAction(new ObteVioCommands());
		}
	}

	/// <summary>
	/// Runs the command under the lock, waits 500 ms, then checks the progress flag every 250 ms
	/// and waits another 500 ms once the flag clears. The time limit counts only these poll delays:
	/// the default 300 s allows 1200 polls, and when time runs out the method returns without an
	/// error.
	/// </summary>
	protected async Task ExecuteAsyncCommandAndWaitForProgress(Action<ObteVioCommands> commandAction, int maxWaitSeconds = 300)
	{
		using (Application.DocumentManager.MdiActiveDocument.LockDocument())
		{
			commandAction(new ObteVioCommands());
		}
		await Task.Delay(500).ConfigureAwait(continueOnCapturedContext: false);
		for (int waitedMs = 0; waitedMs < maxWaitSeconds * 1000; waitedMs += 250)
		{
			if (!ProgressHelper.IsActive)
			{
				await Task.Delay(500).ConfigureAwait(continueOnCapturedContext: false);
				break;
			}
			await Task.Delay(250).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
