using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using ObteVio.Core;
using Test1.Telemetry;

namespace ObteVio
{
    public class AppInsightsTelemetry : ITelemetry
    {
        public readonly TelemetryClient appInsights;
        /// <summary>
        /// Static, so a second instance replaces the operation that the first one started.
        /// </summary>
        private static Microsoft.ApplicationInsights.Extensibility.IOperationHolder<Microsoft.ApplicationInsights.DataContracts.RequestTelemetry> appRunTelemetry;

        /// <summary>Creates the Application Insights client, tags it with the user,
        /// session and versions, and starts the app-run operation.</summary>
        /// <param name="connectionString">Application Insights connection string for the configuration.</param>
        public AppInsightsTelemetry(String connectionString)
        {
            TelemetryConfiguration telemetryConfig = new TelemetryConfiguration();
            if (!string.IsNullOrEmpty(connectionString)) telemetryConfig.ConnectionString = connectionString;
            appInsights = new TelemetryClient(telemetryConfig);

            // The Windows account name stays the user id until SetUser binds the signed-in user.
            appInsights.Context.User.Id = System.Environment.UserName;

            // Tag telemetry with AutoCAD version + plugin build so portal queries can
            // correlate by version without extra per-command code.
            appInsights.Context.Session.Id = Guid.NewGuid().ToString();
            appInsights.Context.Device.OperatingSystem = System.Environment.OSVersion.ToString();
            appInsights.Context.GlobalProperties["plugin_version"] =
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            appInsights.Context.GlobalProperties["os_version"] = System.Environment.OSVersion.ToString();
            try {
                appInsights.Context.GlobalProperties["autocad_version"] =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString();
            } catch { appInsights.Context.GlobalProperties["autocad_version"] = "unknown"; }

            // Start a long-running AppRun operation for the plugin session.
            appRunTelemetry = appInsights.StartOperation<RequestTelemetry>("ObteVio");
            appRunTelemetry.Telemetry.Start();
        }

        /// <summary>Record a page view (button press) in Application Insights.</summary>
        public void TrackPageView(string pageName)
        {
            appInsights.TrackPageView(pageName);
        }

        /// <summary>
        /// Record a page view with the time the user spent before navigating away
        /// (sent as PageViewTelemetry.Duration).
        /// </summary>
        public void TrackPageView(string pageName, TimeSpan duration)
        {
            appInsights.TrackPageView(new Microsoft.ApplicationInsights.DataContracts.PageViewTelemetry()
            {
                Name = pageName,
                Duration = duration
            });
        }

        /// <summary>Record an exception in Application Insights.</summary>
        public void TrackExeption(Exception ex)
        {
            TrackException(ex, null, null);
        }

        /// <summary>
        /// Record an exception with context in Application Insights
        /// </summary>
        /// <param name="ex">The exception to track</param>
        /// <param name="context">Context information (e.g., function name, user action)</param>
        public void TrackException(Exception ex, string context)
        {
            TrackException(ex, context, null);
        }

        /// <summary>
        /// Record an exception with context and properties in Application Insights
        /// </summary>
        /// <param name="ex">The exception to track</param>
        /// <param name="context">Context information (e.g., function name, user action)</param>
        /// <param name="properties">Additional properties to attach</param>
        public void TrackException(Exception ex, string context, Dictionary<string, string> properties)
        {
            if (ex == null) return;

            // The caller's dictionary is copied so redaction never alters it.
            var telemetryProperties = properties != null ? new Dictionary<string, string>(properties) : new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(context)) telemetryProperties["context"] = TelemetryPathRedactor.Redact(context);

            if (ex.InnerException != null)
            {
                telemetryProperties["inner_exception_type"] = ex.InnerException.GetType().FullName;
                // The inner message is redacted like the context before being stored as a
                // property.
                telemetryProperties["inner_exception_message"] = TelemetryPathRedactor.Redact(ex.InnerException.Message);
            }

            appInsights.TrackException(CreateRedactedExceptionTelemetry(ex, telemetryProperties));
        }

        private static ExceptionTelemetry CreateRedactedExceptionTelemetry(Exception ex, Dictionary<string, string> properties)
        {
            // The keys are copied to a list first, because assigning through the indexer while
            // enumerating Keys throws.
            foreach (string key in new List<string>(properties.Keys))
                properties[key] = TelemetryPathRedactor.Redact(properties[key]);

            List<ExceptionDetailsInfo> details = new List<ExceptionDetailsInfo>();
            // Breadth-first walk of the exception tree. Ids start at 1 and parent 0 marks the
            // root. For example, an AggregateException with two inners gets ids 1, 2, 3 with
            // parents 0, 1, 1.
            Queue<(Exception Item, int ParentId)> pending = new Queue<(Exception Item, int ParentId)>();
            pending.Enqueue((ex, 0));
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                int id = details.Count + 1;
                // An empty frame list is passed, so only the redacted stack trace string is sent.
                details.Add(new ExceptionDetailsInfo(id, current.ParentId, current.Item.GetType().FullName,
                    TelemetryPathRedactor.Redact(current.Item.Message), true,
                    TelemetryPathRedactor.Redact(current.Item.StackTrace ?? string.Empty),
                    System.Linq.Enumerable.Empty<Microsoft.ApplicationInsights.DataContracts.StackFrame>()));
                // Every inner of an AggregateException is walked, not only its first
                // InnerException.
                if (current.Item is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions) pending.Enqueue((inner, id));
                }
                else if (current.Item.InnerException != null)
                {
                    pending.Enqueue((current.Item.InnerException, id));
                }
            }

            return new ExceptionTelemetry(details, null, null, properties,
                new Dictionary<string, double>());
        }

        /// <summary>
        /// Record an error with context in Application Insights
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        /// <param name="context">Context information (e.g., function name, user action)</param>
        public void TrackError(string errorMessage, string context)
        {
            TrackError(errorMessage, context, null);
        }

        /// <summary>
        /// Record an error with context and properties in Application Insights
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        /// <param name="context">Context information (e.g., function name, user action)</param>
        /// <param name="properties">Additional properties to attach</param>
        public void TrackError(string errorMessage, string context, Dictionary<string, string> properties)
        {
            var telemetryProperties = properties != null ? new Dictionary<string, string>(properties) : new Dictionary<string, string>();
            telemetryProperties["error_message"] = TelemetryPathRedactor.Redact(errorMessage ?? string.Empty);
            if (!string.IsNullOrEmpty(context)) telemetryProperties["context"] = TelemetryPathRedactor.Redact(context);
            // This pass redacts the caller-supplied properties too. The values set above are
            // redacted a second time.
            foreach (string key in new List<string>(telemetryProperties.Keys))
            {
                telemetryProperties[key] = TelemetryPathRedactor.Redact(telemetryProperties[key]);
            }
            // The whole trace message is redacted again after concatenation.
            appInsights.TrackTrace(TelemetryPathRedactor.Redact("Error in " + context + ": " + errorMessage), Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Error, telemetryProperties);
        }

        /// <summary>Stop telemetry recording and flush/close Application Insights.</summary>
        public void Stop()
        {
            // Write AppRun telemetry
            appInsights.StopOperation(appRunTelemetry);

            // Dispose of client, giving time for queue to be emptied
            appInsights.Flush();
            appRunTelemetry.Dispose();
            // Flush only hands items to the channel. The one-second sleep gives it time to send
            // before the host exits.
            Thread.Sleep(1000);
        }

        /// <summary>Record a custom event (no properties) in Application Insights.</summary>
        public void TrackEvent(string eventName)
        {
            // Event names and properties are sent without path redaction.
            appInsights.TrackEvent(eventName, null, null);
        }

        /// <summary>Record a custom event with properties in Application Insights.</summary>
        public void TrackEvent(string eventName, Dictionary<string, string> properties)
        {
            appInsights.TrackEvent(eventName, properties, null);
        }

        /// <summary>Bind this session's telemetry to the signed-in user. Only
        /// applied with a non-empty email.</summary>
        public void SetUser(string email, string userId = null)
        {
            if (string.IsNullOrEmpty(email)) return;
            // With no user id, the email serves as both the user id and the authenticated id.
            appInsights.Context.User.Id = userId ?? email;
            appInsights.Context.User.AuthenticatedUserId = email;
        }
    }
}
