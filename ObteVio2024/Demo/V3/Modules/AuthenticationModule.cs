/*
 * Defines the first tutorial module, a three-step walkthrough that signs the user in, runs a
 * status check and opens the command list. Each nested step supplies fixed text and the command
 * its primary button triggers. Only the sign-in step holds progress back behind a check. The
 * module builds its step list once on first access and reuses it. On completion it adds an
 * authentication status to the timing and headline data that the base class produces.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules;

public class AuthenticationModule : BaseModule
{
	/// <summary>
	/// Step 1 is the one step here that sets RequiresValidation to true, so the panel can refuse to
	/// move on until Validate passes.
	/// </summary>
	private class SignInStep : BaseStep
	{
		public override int StepNumber => 1;

		public override string StepName => "SignIn";

		public override string Title => "Sign In";

		public override string CommandToExecute => "LEAFLOGIN";

		public override string PrimaryButtonLabel => "Sign In";

		public override bool RequiresValidation => true;

		public override string Explanation => "LEAFLOGIN opens your browser for Auth0 login. Once authenticated, your token is cached for the session.\n\nRun LEAFSTATUS anytime to check your authentication state.";

		public override string DetailedHelp => "Authentication is required for all Leaf commands. If you skip this step, every command will fail with a message in the command line.";

		/// <summary>
		/// Reads the shared static sign-in flag, so a sign-in done through this step or anywhere
		/// else counts; the state argument is not used.
		/// </summary>
		public override bool Validate(DemoState state)
		{
			return Auth0Service.IsAuthenticated;
		}

		public override string GetErrorMessage(DemoState state)
		{
			return "Not signed in yet. Click 'Sign In' to open the login page, complete the login in your browser, then click Next.";
		}
	}

	/// <summary>
	/// Step 2 runs the status command and keeps the base validation behaviour, so nothing here
	/// holds the user back from moving on.
	/// </summary>
	private class VerifySetupStep : BaseStep
	{
		public override int StepNumber => 2;

		public override string StepName => "VerifySetup";

		public override string Title => "Verify Setup";

		public override string CommandToExecute => "LEAFSTATUS";

		public override string PrimaryButtonLabel => "Check Status";

		public override string Explanation => "LEAFVERSION shows your installed version. LEAFUPDATE checks for updates.\n\nUpdates are checked automatically when AutoCAD loads (max once per 24 hours). You can also run LEAFUPDATE manually anytime.";

		public override string DetailedHelp => "If you're running an older version, LEAFUPDATE will download and apply the latest release. Restart AutoCAD after updating.";
	}

	/// <summary>
	/// Step 3 is last in the list, so StepView appends the module's RealWorldContext below this
	/// step's explanation.
	/// </summary>
	private class FindToolsStep : BaseStep
	{
		public override int StepNumber => 3;

		public override string StepName => "FindTools";

		public override string Title => "Find Your Tools";

		public override string CommandToExecute => "COMMANDLIST";

		public override string PrimaryButtonLabel => "Open Command List";

		public override string Explanation => "Look for the 'Leaf Solar' tab in the AutoCAD ribbon. This is where all Leaf commands are organized.\n\nType COMMANDLIST for a searchable reference of every available command.";

		public override string DetailedHelp => "If the ribbon tab doesn't appear: the DLL may be blocked by Windows. Right-click the DLL → Properties → check 'Unblock'. On corporate PCs, ask IT to whitelist the plugin folder.\n\nIf the tab is still missing: type CUI → find Workspaces → check your workspace → add the Leaf tab.";
	}

	/// <summary>
	/// Cached step list, which stays null until Steps is first read.
	/// </summary>
	private List<IDemoStep> _steps;

	public override string ModuleId => "authentication";

	public override string Title => "Getting Started";

	public override string SectionName => "Getting Started";

	public override string Icon => "🔑";

	public override int EstimatedMinutes => 2;

	public override string ConceptSummary => "Sign in and find the Leaf toolbar";

	public override string ConceptExplanation => "Before using any Leaf commands, you need to sign in. Every command checks authentication - if you're not logged in, commands will silently fail with a message in the AutoCAD command line (which you might not see).";

	public override string RealWorldContext => "If commands seem to do nothing, check the AutoCAD command line - it may say 'Please run LEAFLOGIN first.' Many users have the command line minimized and miss this.";

	/// <summary>
	/// Built on first read, so later reads (including TotalSteps) return the same three step
	/// instances in the order SignIn, VerifySetup, FindTools, which matches their StepNumber values
	/// 1 to 3.
	/// </summary>
	public override List<IDemoStep> Steps
	{
		get
		{
			if (_steps == null)
			{
				_steps = CreateSteps();
			}
			return _steps;
		}
	}

	private List<IDemoStep> CreateSteps()
	{
		return new List<IDemoStep>
		{
			new SignInStep(),
			new VerifySetupStep(),
			new FindToolsStep()
		};
	}

	/// <summary>
	/// Calls the base first so this run's elapsed time is added to the state. It then replaces the
	/// generic "Getting Started Complete" headline, sets the Status entry (overwriting any earlier
	/// value) and fills the teaser that the base left empty.
	/// </summary>
	public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
	{
		ModuleCompletionData moduleCompletionData = base.OnModuleCompleted(state);
		moduleCompletionData.Headline = "You're Signed In";
		moduleCompletionData.Stats["Status"] = "Authenticated";
		moduleCompletionData.NextTeaser = "Next: open a drawing and configure your project settings";
		return moduleCompletionData;
	}
}
