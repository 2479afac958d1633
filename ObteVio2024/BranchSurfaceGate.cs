using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    // Category gate for the branch command surface. Enabled is decided once per session by Initialize;
    // IsBlocked holds the pure blocking decision so it can be checked in isolation.
    public static class BranchSurfaceGate
    {
        // Commands that remain open even when the branch surface is disabled: the platform/studio
        // entry and session commands.
        public static readonly IReadOnlyCollection<string> StudioCommands = Array.AsReadOnly(new[]
        {
            "ZALLETOR",
            "LEAFLOGIN",
            "LEAFCANCELLOGIN",
            "LEAFLOGOUT",
            "LEAFVERSION",
            "LEAFUPDATE",
            "LEAFTOOLS",
            "LEAFTOOLSYNC",
            "LEAFTOOLRUN"
        });

        /// <summary>
        /// Case-insensitive lookup to match the case-insensitive branch comparison.
        /// </summary>
        private static readonly HashSet<string> StudioCommandNames = new HashSet<string>(StudioCommands, StringComparer.OrdinalIgnoreCase);

        private static bool _initialized;

        // Default OFF until Initialize decides it.
        public static bool Enabled { get; private set; }

        // Decides Enabled once per session from the headless flag, the automation flag and the
        // subscription check supplied by the caller.
        internal static void Initialize(bool headless, bool automation, Func<bool> hasActiveSubscription)
        {
            // Only the first call counts; later calls with different flags leave Enabled unchanged
            // for the rest of the session.
            if (_initialized)
                return;

            Enabled = Evaluate(headless, automation, hasActiveSubscription);
            _initialized = true;
        }

        public static bool Evaluate(bool headless, bool automation, Func<bool> hasActiveSubscription)
        {
            // Headless and automation sessions always open the surface without calling the
            // subscription check, so it is never invoked there.
            if (headless | automation)
                return true;

            try
            {
                return hasActiveSubscription();
            }
            catch (Exception)
            {
                // A throwing subscription check counts as no subscription, leaving the surface
                // closed rather than failing session start.
                return false;
            }
        }

        // Command names can arrive with leading '#' or apostrophe characters; strip them before
        // matching.
        internal static string NormalizeCommandName(string globalName)
        {
            // A null name becomes empty, so every caller gets a non-null string; "#'LEAFLOGIN"
            // normalizes to "LEAFLOGIN".
            return (globalName ?? string.Empty).TrimStart('#', '\'');
        }

        internal static bool IsStudioCommand(string globalName)
        {
            return StudioCommandNames.Contains(NormalizeCommandName(globalName));
        }

        // Classified branch commands are suppressed while the surface is closed, except for studio
        // commands, which are exempt in either state.
        public static bool IsBlocked(string globalName, ISet<string> branchCommands, bool enabled)
        {
            if (enabled)
                return false;

            // Studio commands are exempt even if they also appear in branchCommands, so sign-in
            // stays reachable while closed.
            if (IsStudioCommand(globalName))
                return false;

            string normalized = NormalizeCommandName(globalName);
            foreach (string branchCommand in branchCommands)
            {
                if (string.Equals(normalized, branchCommand, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Names outside the branch list are never blocked, including unknown or empty names.
            return false;
        }

        // Builds the branch-command list from the public [CommandMethod] attributes of the given types.
        public static ISet<string> BranchCommandNames(IEnumerable<Type> commandClasses)
        {
            // Case-insensitive, so names differing only in case collapse into one entry.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in commandClasses)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
                {
                    foreach (CustomAttributeData attribute in method.CustomAttributes)
                    {
                        if (attribute.AttributeType != typeof(CommandMethodAttribute))
                            continue;

                        IList<CustomAttributeTypedArgument> args = attribute.ConstructorArguments;
                        // CommandMethod takes the group name first when given two or more
                        // arguments; if the second argument is a string it is the global name,
                        // otherwise the first argument is the name.
                        int nameArg = args.Count > 1 && args[1].ArgumentType == typeof(string) ? 1 : 0;
                        names.Add((string)args[nameArg].Value);
                    }
                }
            }

            return names;
        }
    }
}
