using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio; // For Auth0Service
using System.Security.Cryptography;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Privacy mode for telemetry collection.
    /// - Full: existing behavior, all events sent
    /// - Errors: only error and core lifecycle events sent
    /// - Off: anonymous ping only, no user details or free text
    /// </summary>
    public enum TelemetryPrivacyMode
    {
        /// <summary>
        /// Only names that Enum.TryParse accepts when read back from the registry count; any other
        /// stored text makes ReadPrivacyMode fall back to Full.
        /// </summary>
        Full,
        Errors,
        Off
    }

    public class GoogleCloudTelemetry : ITelemetry
    {
        private readonly HttpClient _httpClient;
        private readonly string _sessionId;
        private string _userEmail;
        private string _userId;
        private readonly DateTime _sessionStart;
        private bool _initialized;
        private readonly string _pluginVersion;
        private readonly string _osVersion;
        private readonly string _autocadVersion;

        // Privacy and billing
        private readonly TelemetryPrivacyMode _privacyMode;
        private readonly string _telemetryEndpoint;
        private const string DefaultTelemetryEndpoint = "https://telemetry.example/api/telemetry/plugin";
        private const string TelemetryEndpointEnvironmentVariable = "LEAF_TELEMETRY_ENDPOINT";
        private const string PrivacyRegistryKey = @"Software\Northwind Apps\Branch";
        private const string PrivacyRegistryValue = "TelemetryMode";
        // SHA256(userId) truncated to 16 hex chars, used as the user id in off-mode pings.
        private string _billingPingId;

        /// <summary>
        /// Resolve the telemetry endpoint with the precedence:
        ///   1. Constructor argument (if non-empty)
        ///   2. LEAF_TELEMETRY_ENDPOINT environment variable (if HTTPS)
        ///   3. DefaultTelemetryEndpoint
        /// </summary>
        public static string ResolveTelemetryEndpoint(string telemetryEndpoint = null)
        {
            // A non-blank argument wins over the environment variable even when it later fails the
            // HTTPS check; it then falls to the default, not to the variable.
            string candidate = string.IsNullOrWhiteSpace(telemetryEndpoint)
                ? Environment.GetEnvironmentVariable(TelemetryEndpointEnvironmentVariable)
                : telemetryEndpoint;

            if (string.IsNullOrWhiteSpace(candidate)) return DefaultTelemetryEndpoint;

            candidate = candidate.Trim();
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(uri.Host))
            {
                return DefaultTelemetryEndpoint;
            }

            return candidate;
        }

        /// <summary>
        /// Read privacy mode from HKCU registry. Defaults to Full when not set.
        /// </summary>
        public static TelemetryPrivacyMode ReadPrivacyMode()
        {
            try
            {
                // A missing key gives null here; the null-conditional read turns that into the
                // Full default instead of an exception.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PrivacyRegistryKey))
                {
                    var raw = key?.GetValue(PrivacyRegistryValue) as string;
                    if (string.IsNullOrEmpty(raw)) return TelemetryPrivacyMode.Full;
                    // Matching ignores case, so "off", "OFF" and "Off" all select Off.
                    if (Enum.TryParse<TelemetryPrivacyMode>(raw, ignoreCase: true, out var mode))
                        return mode;
                }
            }
            catch { }
            // Registry access errors and unparseable values both land here, so telemetry defaults
            // to the most permissive mode.
            return TelemetryPrivacyMode.Full;
        }

        /// <summary>
        /// Write privacy mode to HKCU registry. Returns true on success.
        /// </summary>
        public static bool WritePrivacyMode(TelemetryPrivacyMode mode)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PrivacyRegistryKey))
                {
                    // Stored as the enum name so ReadPrivacyMode can parse it back.
                    key.SetValue(PrivacyRegistryValue, mode.ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Constructor initializes telemetry with HTTP client
        /// </summary>
        public GoogleCloudTelemetry(string telemetryEndpoint = null)
        {
            _sessionId = Guid.NewGuid().ToString();
            _userEmail = Environment.UserName; // Default to Windows username
            _userId = Environment.UserName;
            _sessionStart = DateTime.UtcNow;
            _httpClient = new HttpClient();
            // WriteLogSync returns early while this is false, so it must be set before the
            // session_start log below.
            _initialized = true; // Always initialized since we use HTTP API auth
            // The mode is read once per instance; a later WritePrivacyMode call has no effect
            // until a new instance is built.
            _privacyMode = ReadPrivacyMode();
            // Recomputed in SetUser so off-mode pings follow the current user id.
            _billingPingId = ComputeBillingPingId(_userId);

            // Resolve endpoint:
            //   1. constructor argument (non-empty)
            //   2. LEAF_TELEMETRY_ENDPOINT environment variable (HTTPS only)
            //   3. DefaultTelemetryEndpoint
            _telemetryEndpoint = ResolveTelemetryEndpoint(telemetryEndpoint);

            // Capture version information
            _pluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _osVersion = Environment.OSVersion.ToString();

            // Get AutoCAD version
            try
            {
                _autocadVersion = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString();
            }
            catch
            {
                _autocadVersion = "unknown";
            }

            // WriteLogAsync only queues work, so this catch sees errors from starting the task,
            // not from the send itself.
            try
            {
                // Log session start
                WriteLogAsync(
                    "Session started",
                    "INFO",
                    new Dictionary<string, string>
                    {
                        { "event_type", "session_start" },
                        { "application", "ObteVio" },
                        { "plugin_version", _pluginVersion },
                        { "os_version", _osVersion },
                        { "autocad_version", _autocadVersion },
                        { "machine_name", Environment.MachineName }
                    }
                );
            }
            catch (Exception initEx)
            {
                // Initialization errors don't prevent the plugin from working
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    // Messages may echo the Authorization header, so the token is masked before it
                    // reaches the command line.
                    ed?.WriteMessage($"\n[Telemetry Init Error] {initEx.GetType().Name}: {RedactBearerTokens(initEx.Message)}");
                    if (initEx.InnerException != null)
                    {
                        ed?.WriteMessage($"\n[Inner Exception] {initEx.InnerException.GetType().Name}: {RedactBearerTokens(initEx.InnerException.Message)}");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Set the user identity for telemetry tracking
        /// </summary>
        /// <param name="email">User's email address</param>
        /// <param name="userId">User ID (defaults to email if not provided)</param>
        public void SetUser(string email, string userId = null)
        {
            _userEmail = email ?? Environment.UserName;
            // userId falls back to email, then to the Windows user name, so it is never null.
            _userId = userId ?? email ?? Environment.UserName;
            _billingPingId = ComputeBillingPingId(_userId);

            // Log user identification
            WriteLogAsync(
                "User identified",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "user_identified" }
                }
            );
        }

        /// <summary>
        /// Compute the SHA256-truncated billing identifier from a userId. Returns
        /// "anonymous" when hashing fails so the off-mode ping can still be sent.
        /// </summary>
        private static string ComputeBillingPingId(string userId)
        {
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(userId ?? string.Empty));
                    // SHA256 gives 32 bytes, 64 hex chars after removing dashes; the first 16 hex
                    // chars (8 bytes) are kept.
                    var hex = BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                    return hex;
                }
            }
            catch
            {
                return "anonymous";
            }
        }

        /// <summary>
        /// Track page/view
        /// </summary>
        public void TrackPageView(string pageName)
        {
            WriteLogAsync(
                $"Page view: {pageName}",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "page_view" },
                    { "page_name", pageName }
                }
            );
        }

        /// <summary>
        /// Track page/view with duration
        /// </summary>
        public void TrackPageView(string pageName, TimeSpan duration)
        {
            WriteLogAsync(
                $"Page view: {pageName}",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "page_view" },
                    { "page_name", pageName },
                    { "duration_ms", duration.TotalMilliseconds.ToString("F0") }
                }
            );
        }

        /// <summary>
        /// Track custom event
        /// </summary>
        public void TrackEvent(string eventName)
        {
            WriteLogAsync(
                $"Event: {eventName}",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "custom_event" },
                    { "event_name", eventName }
                }
            );
        }

        /// <summary>
        /// Track custom event with properties
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<string, string> properties)
        {
            var labels = new Dictionary<string, string>
            {
                { "event_type", "custom_event" },
                { "event_name", eventName }
            };

            // Merge custom properties
            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    // Caller properties overwrite the built-in keys, including event_type, which
                    // changes how ShouldEmit filters the event.
                    labels[prop.Key] = prop.Value;
                }
            }

            WriteLogAsync(
                $"Event: {eventName}",
                "INFO",
                labels
            );
        }

        /// <summary>
        /// Track exception/error
        /// </summary>
        public void TrackExeption(Exception ex)
        {
            TrackException(ex, null, null);
        }

        /// <summary>
        /// Track exception with context
        /// </summary>
        public void TrackException(Exception ex, string context)
        {
            TrackException(ex, context, null);
        }

        /// <summary>
        /// Track exception with context and additional properties
        /// </summary>
        public void TrackException(Exception ex, string context, Dictionary<string, string> properties)
        {
            // A null exception sends nothing.
            if (ex == null) return;

            var labels = new Dictionary<string, string>
            {
                { "event_type", "exception" },
                { "exception_type", ex.GetType().FullName },
                // Redact user-account / OneDrive / etc. install paths from error text before
                // it leaves the machine. Stack traces frequently embed
                // C:\Users\<User>\OneDrive\… paths.
                { "exception_message", TelemetryPathRedactor.Redact(ex.Message) },
                { "stack_trace", TelemetryPathRedactor.Redact(ex.StackTrace ?? string.Empty) }
            };

            if (!string.IsNullOrEmpty(context))
            {
                labels["context"] = context;
            }

            // Add inner exception if present
            if (ex.InnerException != null)
            {
                labels["inner_exception_type"] = ex.InnerException.GetType().FullName;
                labels["inner_exception_message"] = TelemetryPathRedactor.Redact(ex.InnerException.Message);
                labels["inner_stack_trace"] = TelemetryPathRedactor.Redact(ex.InnerException.StackTrace ?? string.Empty);
            }

            // Handle AggregateException specially - it wraps multiple inner exceptions
            if (ex is AggregateException aggregateEx)
            {
                var innerMessages = new System.Collections.Generic.List<string>();
                foreach (var innerEx in aggregateEx.InnerExceptions)
                {
                    // Inner messages are path-redacted one by one and joined with " | ".
                    innerMessages.Add($"{innerEx.GetType().Name}: {TelemetryPathRedactor.Redact(innerEx.Message)}");
                }
                labels["aggregate_inner_exceptions"] = string.Join(" | ", innerMessages);
            }

            // Merge additional properties
            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    // Merged after the built-in labels, so a caller key can replace
                    // exception_message or stack_trace; RedactLabels below still path-redacts
                    // them.
                    labels[prop.Key] = prop.Value;
                }
            }

            // Do not rethrow exceptions. AutoCAD captures unhandled exceptions
            // when throw is used, causing confusing popup error dialogs for users.
            var message = string.IsNullOrEmpty(context)
                ? $"Exception: {TelemetryPathRedactor.Redact(ex.Message)}"
                : $"Exception in {context}: {TelemetryPathRedactor.Redact(ex.Message)}";

            // Runs after the merge so caller-supplied values are path-redacted too.
            RedactLabels(labels);
            WriteLogAsync(TelemetryPathRedactor.Redact(message), "ERROR", labels);
        }

        /// <summary>
        /// Track error with message and context (no exception object)
        /// </summary>
        public void TrackError(string errorMessage, string context)
        {
            TrackError(errorMessage, context, null);
        }

        /// <summary>
        /// Track error with message, context, and additional properties
        /// </summary>
        public void TrackError(string errorMessage, string context, Dictionary<string, string> properties)
        {
            var labels = new Dictionary<string, string>
            {
                { "event_type", "error" },
                { "error_message", TelemetryPathRedactor.Redact(errorMessage ?? string.Empty) }
            };

            if (!string.IsNullOrEmpty(context))
            {
                labels["context"] = context;
            }

            // Merge additional properties
            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    labels[prop.Key] = prop.Value;
                }
            }

            var message = string.IsNullOrEmpty(context)
                ? $"Error: {TelemetryPathRedactor.Redact(errorMessage)}"
                : $"Error in {context}: {TelemetryPathRedactor.Redact(errorMessage)}";

            RedactLabels(labels);
            WriteLogAsync(TelemetryPathRedactor.Redact(message), "ERROR", labels);
        }

        /// <summary>
        /// Path-redact every label value. Labels can carry embedded file
        /// paths from callers like <c>new FileInfo(path).FullName</c> in upgrade
        /// and update failure telemetry.
        /// </summary>
        internal static void RedactLabels(Dictionary<string, string> labels)
        {
            // Keys are copied first because assigning through the indexer while enumerating the
            // live key collection throws.
            foreach (var key in new List<string>(labels.Keys))
            {
                labels[key] = TelemetryPathRedactor.Redact(labels[key]);
            }
        }

        /// <summary>
        /// Stop telemetry (call when session ends)
        /// </summary>
        public void Stop()
        {
            // Measured from construction in UTC, so local clock changes do not skew it.
            var sessionDuration = DateTime.UtcNow - _sessionStart;

            // Write logs synchronously to ensure they're sent before exit
            WriteLogSync(
                "Session ended",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "session_end" },
                    { "session_duration_ms", sessionDuration.TotalMilliseconds.ToString("F0") }
                }
            );

            // Give a brief moment for telemetry to send before dispose
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Write log entry asynchronously (non-blocking)
        /// </summary>
        private void WriteLogAsync(string message, string severity, Dictionary<string, string> labels)
        {
            // Fire-and-forget: the task is not awaited, and WriteLogSync catches its own errors.
            Task.Run(() => WriteLogSync(message, severity, labels));
        }

        /// <summary>
        /// Get current drawing info for telemetry.
        ///
        /// Privacy:
        ///  * demo templates keep their human-readable filename
        ///    (<filename>_demo.dwg).
        ///  * every other drawing is collapsed to a 12-char SHA256 hash so
        ///    arbitrary customer filenames (which can contain project codes
        ///    and site addresses) never reach the analytics endpoint as an id.
        ///  * no document loaded -> "no_document".
        ///  * document accessor throws -> "unknown".
        /// </summary>
        /// <returns>Tuple with (drawing_id, drawing_name) for telemetry.</returns>
        private (string drawingId, string drawingName) GetCurrentDrawingInfo()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Unsaved or closed sessions give no name; these get a fixed id instead of a hash.
                if (doc == null || string.IsNullOrEmpty(doc.Name))
                {
                    return ("no_document", "no_document");
                }

                var docName = doc.Name;
                var filename = System.IO.Path.GetFileName(docName);

                // Preserve demo template filenames
                if (filename.EndsWith("_demo.dwg", StringComparison.OrdinalIgnoreCase))
                {
                    return (filename, filename);
                }

                // Hash any other name, truncated to 12 hex chars
                using (var hasher = System.Security.Cryptography.SHA256.Create())
                {
                    // Lower-cased before hashing so the same path in different case maps to the
                    // same id.
                    var hashBytes = hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(docName.ToLowerInvariant()));
                    // 32 hash bytes give 64 hex chars; only the first 12 are kept as the id.
                    var hashHex = BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 12).ToLowerInvariant();
                    return (hashHex, filename);
                }
            }
            catch
            {
                // Document access can throw if AutoCAD is mid-transition between
                // documents or in batch / API authentication mode.
            }

            return ("unknown", "unknown");
        }

        /// <summary>
        /// Returns true if the event identified by the given labels should be emitted
        /// under the current privacy mode and event type. In Off mode every event is
        /// emitted but reduced to an anonymous ping by WriteLogSync.
        /// </summary>
        private bool ShouldEmit(Dictionary<string, string> labels)
        {
            if (_privacyMode == TelemetryPrivacyMode.Full) return true;
            if (_privacyMode == TelemetryPrivacyMode.Off) return true; // Off mode sends anonymous pings
            // Errors mode: error events and core lifecycle events
            string type;
            if (labels != null && labels.TryGetValue("event_type", out type))
            {
                // custom_event passes in Errors mode, so TrackEvent output is still sent; only
                // page_view is dropped.
                if (type == "exception" || type == "error" || type == "custom_event" ||
                    type == "session_start" || type == "session_end" || type == "user_identified") return true;
            }
            return false;
        }

        /// <summary>
        /// Write log entry synchronously
        /// </summary>
        private void WriteLogSync(string message, string severity, Dictionary<string, string> labels)
        {
            if (!_initialized) return;
            if (!ShouldEmit(labels)) return;

            try
            {
                // OFF mode: strip user PII and free-text, replace with anonymous session ping
                if (_privacyMode == TelemetryPrivacyMode.Off)
                {
                    // Only event_type survives from the caller labels; when absent it becomes
                    // "ping".
                    var eventType = labels != null && labels.TryGetValue("event_type", out string et) ? et : "ping";
                    // Replaces the caller dictionary, so email, Windows user name, drawing data
                    // and free text are never sent in Off mode.
                    labels = new Dictionary<string, string>
                    {
                        { "event_type", eventType },
                        { "user_id", _billingPingId },
                        { "session_id", _sessionId },
                        { "plugin_version", _pluginVersion },
                        { "privacy_mode", "off" }
                    };
                    message = "ping";
                    severity = "INFO";
                }
                else
                {
                    // Add metadata to all events (email sent to dashboard for display)
                    // Note: user_id and user_email are treated the same in the dashboard
                    // - user_id can be an email address or Windows username (for non-authenticated)
                    // - user_email is used for display purposes in the dashboard
                    labels["user_email"] = _userEmail;  // Email address or Windows username (for display)
                    // The caller dictionary is mutated in place here, so labels passed in by
                    // callers gain these keys.
                    labels["user_id"] = _userId;        // Email address or Windows username (for user tracking)
                    labels["session_id"] = _sessionId;
                    labels["plugin_version"] = _pluginVersion;
                    labels["os_version"] = _osVersion;
                    labels["autocad_version"] = _autocadVersion;
                    // Only Errors and Full reach this branch; Off is handled above.
                    labels["privacy_mode"] = _privacyMode == TelemetryPrivacyMode.Errors ? "errors" : "full";

                    // Add drawing context so we can see which drawing file is in use
                    var drawingInfo = GetCurrentDrawingInfo();
                    labels["drawing_id"] = drawingInfo.drawingId;
                    labels["drawing_name"] = drawingInfo.drawingName;
                }
                
                // Prepare the telemetry payload
                var payload = new
                {
                    message = message,
                    severity = severity,
                    labels = labels,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
                
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Build the request with either Auth0 or no auth
                using (var request = new HttpRequestMessage(HttpMethod.Post, _telemetryEndpoint))
                {
                    // Add Auth0 bearer token if authenticated
                    if (Auth0Service.IsAuthenticated)
                    {
                        // The token is attached whenever the user is signed in, in every privacy
                        // mode including Off.
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth0Service.AccessToken);
                    }

                    request.Content = content;

                    // Use a cancellation token with short timeout to avoid hanging
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    using (var response = _httpClient.SendAsync(request, cts.Token).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Silently ignore timeout - telemetry is best-effort
            }
            catch (Exception ex)
            {
                // Telemetry failures should not interrupt user workflow
                // Errors are written to AutoCAD console for debugging (visible in command prompt)
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    // Masked before display so a bearer token never appears on the command line.
                    ed?.WriteMessage($"\n[Telemetry Write Error] {ex.GetType().Name}: {RedactBearerTokens(ex.Message)}");
                }
                catch
                {
                    // If we can't write to editor, just silently fail
                }
            }
        }

        /// <summary>
        /// Cached compiled regex so the redactor doesn't re-compile on every error
        /// message.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BearerTokenRegex = new System.Text.RegularExpressions.Regex(
            @"(Bearer\s+)[A-Za-z0-9\-._~+/]+=*",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Redact Bearer tokens from error messages before they're shown to the user.
        /// Returns the input unchanged if no token is present.
        /// </summary>
        private static string RedactBearerTokens(string message)
        {
            // Null and empty input are returned as given.
            if (string.IsNullOrEmpty(message)) return message;
            return BearerTokenRegex.Replace(message, "$1<REDACTED>");
        }
    }
}
