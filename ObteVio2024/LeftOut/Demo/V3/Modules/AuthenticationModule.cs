/*
 * Defines a three-step getting-started module covering sign-in, a status check and finding the
 * tools. Steps is built once, on the first read. Only the sign-in step has a completion check: it
 * reads the static Auth0Service.IsAuthenticated flag and supplies an error message for when that
 * flag is false. The completion data adds a fixed Status entry to the base result.
 */
using ObteVio.Demo.Core;
using ObteVio.Demo.Steps;
using System;
using System.Collections.Generic;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Getting Started module - sign in, verify version, find tools.
    /// </summary>
    public class AuthenticationModule : BaseModule
    {
        /// <summary>
        /// Cached step list; it is null until Steps is first read.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "authentication";
        public override string Title => "Getting Started";
        public override string SectionName => "Getting Started";
        public override string Icon => "🔑";
        public override int EstimatedMinutes => 2;
        public override string ConceptSummary => "Sign in and find the Leaf toolbar";

        public override string ConceptExplanation =>
            "Before using any Leaf commands, you need to sign in. Every command checks authentication - " +
            "if you're not logged in, commands will silently fail with a message in the AutoCAD command line " +
            "(which you might not see).";

        public override string RealWorldContext =>
            "If commands seem to do nothing, check the AutoCAD command line - it may say " +
            "'Please run LEAFLOGIN first.' Many users have the command line minimized and miss this.";

        public override List<IDemoStep> Steps
        {
            get
            {
                // The first read builds the list and later reads return the same three instances;
                // BaseModule.TotalSteps also goes through here.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // Order is the presentation order and matches StepNumber 1 to 3, with sign-in at
            // position 0.
            return new List<IDemoStep>
            {
                new SignInStep(),
                new VerifySetupStep(),
                new FindToolsStep()
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base call records the time spent since state.ModuleStartTime before this
            // override replaces the headline and teaser.
            ModuleCompletionData completion = base.OnModuleCompleted(state);
            completion.Headline = "You're Signed In";
            // The literal "Authenticated" is written whatever the state holds; it does not
            // re-check Auth0Service.
            completion.Stats["Status"] = "Authenticated";
            completion.NextTeaser = "Next: open a drawing and configure your project settings";
            return completion;
        }

        #region Step Definitions

        /// <summary>
        /// Step 1: Sign in via LEAFLOGIN.
        /// </summary>
        private class SignInStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "SignIn";
            public override string Title => "Sign In";
            /// <summary>
            /// With no ExecutePrimaryAction override here, the Sign In button relies on inherited
            /// BaseStep behavior.
            /// </summary>
            public override string CommandToExecute => "LEAFLOGIN";
            public override string PrimaryButtonLabel => "Sign In";
            /// <summary>
            /// RequiresValidation together with the Validate override below makes this the only
            /// step in the module with a completion check.
            /// </summary>
            public override bool RequiresValidation => true;

            public override string Explanation =>
                "LEAFLOGIN opens your browser for Auth0 login. Once authenticated, " +
                "your token is cached for the session.\n\n" +
                "Run LEAFSTATUS anytime to check your authentication state.";

            public override string DetailedHelp =>
                "Authentication is required for all Leaf commands. If you skip this step, " +
                "every command will fail with a message in the command line.";

            public override bool Validate(DemoState state)
            {
                // Reads a static flag at the moment of the check, so a sign-in done outside this
                // tutorial also passes; nothing in this step tracks the login itself.
                return Auth0Service.IsAuthenticated;
            }

            public override string GetErrorMessage(DemoState state)
            {
                // The same text is returned for every state; it tells the user to finish the
                // browser login before clicking Next.
                return "Not signed in yet. Click 'Sign In' to open the login page, complete the login " +
                       "in your browser, then click Next.";
            }
        }

        /// <summary>
        /// Step 2: Check version and updates via LEAFSTATUS.
        /// </summary>
        private class VerifySetupStep : BaseStep
        {
            /// <summary>
            /// Informational step with no validation; its command name and button label are all it
            /// adds beyond its text.
            /// </summary>
            public override int StepNumber => 2;
            public override string StepName => "VerifySetup";
            public override string Title => "Verify Setup";
            public override string CommandToExecute => "LEAFSTATUS";
            public override string PrimaryButtonLabel => "Check Status";

            public override string Explanation =>
                "LEAFVERSION shows your installed version. LEAFUPDATE checks for updates.\n\n" +
                "Updates are checked automatically when AutoCAD loads (max once per 24 hours). " +
                "You can also run LEAFUPDATE manually anytime.";

            public override string DetailedHelp =>
                "If you're running an older version, LEAFUPDATE will download and apply the " +
                "latest release. Restart AutoCAD after updating.";
        }

        /// <summary>
        /// Step 3: Guide to find the Leaf toolbar in the AutoCAD UI.
        /// </summary>
        private class FindToolsStep : BaseStep
        {
            /// <summary>
            /// Informational step naming COMMANDLIST as its command; its DetailedHelp holds the
            /// troubleshooting text for a missing ribbon tab.
            /// </summary>
            public override int StepNumber => 3;
            public override string StepName => "FindTools";
            public override string Title => "Find Your Tools";
            public override string CommandToExecute => "COMMANDLIST";
            public override string PrimaryButtonLabel => "Open Command List";

            public override string Explanation =>
                "Look for the 'Leaf Solar' tab in the AutoCAD ribbon. This is where all Leaf " +
                "commands are organized.\n\n" +
                "Type COMMANDLIST for a searchable reference of every available command.";

            public override string DetailedHelp =>
                "If the ribbon tab doesn't appear: the DLL may be blocked by Windows. " +
                "Right-click the DLL → Properties → check 'Unblock'. On corporate PCs, " +
                "ask IT to whitelist the plugin folder.\n\n" +
                "If the tab is still missing: type CUI → find Workspaces → check your " +
                "workspace → add the Leaf tab.";
        }

        #endregion
    }
}
