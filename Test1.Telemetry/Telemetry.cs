namespace Test1.Telemetry
{
    using System;
    using System.Collections.Generic;

    public static class Telemetry
    {
        /// <summary>
        /// Null disables all tracking; every wrapper checks it before forwarding, so assigning it
        /// is the only setup needed.
        /// </summary>
        public static ITelemetry Instance = null;

        /// <summary>
        /// Current command name for automatic attachment to all events, exceptions and errors.
        /// Set automatically by BeginCommandScope() and cleared on dispose.
        /// Can also be set manually for non-scoped scenarios.
        /// </summary>
        public static string CurrentCommand { get; set; }

        /// <summary>
        /// Kind of the last placement error of the current command; commands clear it when they start.
        /// </summary>
        public static string CurrentPlacementErrorKind { get; set; }

        /// <summary>
        /// Begins a command scope that automatically clears the current command on dispose.
        /// This ensures that exceptions and errors after command completion are not incorrectly
        /// tagged with the previous command name.
        /// </summary>
        /// <param name="commandName">Name of the command to set (e.g., "FindAllCopiesCollector")</param>
        /// <returns>IDisposable scope that will clear the command when disposed</returns>
        public static IDisposable BeginCommandScope(string commandName)
        {
            // The command is set before the scope object exists, so reports raised between here
            // and the end of the using block carry this name.
            CurrentCommand = commandName;
            return new CommandScope(commandName);
        }

        public static void TrackPageView(string pageName)
        {
            if (Instance != null)
                Instance.TrackPageView(pageName);
        }

        public static void TrackPageView(string pageName, TimeSpan duration)
        {
            if (Instance != null)
                Instance.TrackPageView(pageName, duration);
        }

        public static void TrackEvent(string eventName)
        {
            if (Instance != null)
                Instance.TrackEvent(eventName);
        }

        public static void TrackEvent(string eventName, Dictionary<string, string> properties)
        {
            if (Instance != null)
                Instance.TrackEvent(eventName, properties);
        }

        /// <summary>
        /// Adds current command to properties dictionary if not already present
        /// </summary>
        private static Dictionary<string, string> AddCommandToProperties(Dictionary<string, string> properties)
        {
            // With no current command the input is returned as is, which may be null, so callers
            // must accept a null dictionary.
            if (string.IsNullOrEmpty(CurrentCommand))
                return properties;

            // A copy is built so the caller's dictionary is never modified; a null input yields a
            // fresh dictionary holding only the command.
            var result = properties != null
                ? new Dictionary<string, string>(properties)
                : new Dictionary<string, string>();

            // A caller-supplied "command" entry wins over CurrentCommand; with properties
            // {command: "A"} and CurrentCommand "B", "A" is sent.
            if (!result.ContainsKey("command"))
                result["command"] = CurrentCommand;

            return result;
        }

        public static void TrackException(Exception ex)
        {
            if (Instance != null)
            {
                // CurrentCommand is automatically included in properties
                var properties = AddCommandToProperties(null);
                // With no current command the property-less overload is used, so the tracker gets
                // neither an empty dictionary nor a null context.
                if (properties != null && properties.Count > 0)
                    Instance.TrackException(ex, null, properties);
                else
                    Instance.TrackExeption(ex);
            }
        }

        public static void TrackException(Exception ex, string context)
        {
            if (Instance != null)
            {
                // CurrentCommand is automatically included in properties
                var properties = AddCommandToProperties(null);
                // Properties may be null here when no command is set; the implementation receives
                // it unchanged.
                Instance.TrackException(ex, context, properties);
            }
        }

        public static void TrackException(Exception ex, string context, Dictionary<string, string> properties)
        {
            if (Instance != null)
            {
                // CurrentCommand is automatically included in properties
                properties = AddCommandToProperties(properties);
                Instance.TrackException(ex, context, properties);
            }
        }

        /// <summary>
        /// Non-throwing variant of TrackException with context for use in catch blocks and finally clauses.
        /// Wraps the telemetry call in try-catch to ensure telemetry never crashes the application.
        /// </summary>
        public static void TrackExceptionNoThrow(Exception ex, string context)
        {
            // Any exception from the tracker or from AddCommandToProperties is swallowed, so this
            // is the variant to use inside catch and finally blocks.
            try
            {
                TrackException(ex, context);
            }
            catch
            {
                // Telemetry failures must never crash the application
            }
        }

        public static void TrackError(string errorMessage, string context)
        {
            if (Instance != null)
            {
                // CurrentCommand is automatically included in properties
                var properties = AddCommandToProperties(null);
                Instance.TrackError(errorMessage, context, properties);
            }
        }

        public static void TrackError(string errorMessage, string context, Dictionary<string, string> properties)
        {
            if (Instance != null)
            {
                // CurrentCommand is automatically included in properties
                properties = AddCommandToProperties(properties);
                Instance.TrackError(errorMessage, context, properties);
            }
        }

        public static void SetUser(string email, string userId=null)
        {
            if (Instance != null)
                Instance.SetUser(email, userId);
        }

        /// <summary>
        /// Disposable scope that automatically clears CurrentCommand when disposed.
        /// Prevents stale command names from being attached to subsequent telemetry.
        /// </summary>
        private class CommandScope : IDisposable
        {
            private readonly string _commandName;
            private bool _disposed;

            public CommandScope(string commandName)
            {
                _commandName = commandName;
            }

            public void Dispose()
            {
                // Repeated Dispose calls are ignored, so disposing twice cannot clear a command
                // set after the first call.
                if (!_disposed)
                {
                    _disposed = true;
                    // Only clear if it's still the command this scope set
                    if (Telemetry.CurrentCommand == _commandName)
                        Telemetry.CurrentCommand = null;
                }
            }
        }
    }
}
