/*
 * Sends plugin telemetry as JSON log entries over HTTPS POST, tagging each event with session,
 * user, version and current-drawing data. The public Track methods build a label dictionary and
 * pass it to WriteLogAsync, which runs WriteLogSync on a pool thread; Stop instead calls
 * WriteLogSync directly and then waits. A privacy mode, read from the current user's registry once
 * per instance, controls what is sent: Full sends everything, Errors sends only a fixed set of
 * event types, and Off reduces every event to a ping with a hashed user id. Exception and error
 * text goes through path redaction, and bearer tokens are masked in any message shown in the
 * AutoCAD editor.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoCADApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public class GoogleCloudTelemetry : Test1.Telemetry.ITelemetry
    {
        /// <summary>
        /// A new GUID per instance, sent as session_id with every event.
        /// </summary>
        private readonly string _sessionId;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// _userEmail and _userId start as the Windows user name and change only through SetUser.
        /// </summary>
        private string _userEmail;
        private string _userId;
        private readonly DateTime _sessionStart;
        private bool _initialized;
        private readonly string _pluginVersion;
        private readonly string _osVersion;
        private readonly string _autocadVersion;
        /// <summary>
        /// Read once in the constructor, so a later change to the registry value does not affect
        /// this instance.
        /// </summary>
        private readonly TelemetryPrivacyMode _privacyMode;
        /// <summary>
        /// Resolved once in the constructor; every POST goes to this address.
        /// </summary>
        private readonly string _telemetryEndpoint;
        private const string DefaultTelemetryEndpoint = "https://telemetry.example/api/telemetry/plugin";
        private const string TelemetryEndpointEnvironmentVariable = "LEAF_TELEMETRY_ENDPOINT";

        public static string ResolveTelemetryEndpoint(string telemetryEndpoint = null)
        {
            string candidate = string.IsNullOrWhiteSpace(telemetryEndpoint)
                ? Environment.GetEnvironmentVariable(TelemetryEndpointEnvironmentVariable)
                : telemetryEndpoint;

            if (string.IsNullOrWhiteSpace(candidate))
            {
                return DefaultTelemetryEndpoint;
            }

            candidate = candidate.Trim();
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri endpointUri)
                || !string.Equals(endpointUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(endpointUri.Host))
            {
                return DefaultTelemetryEndpoint;
            }

            return candidate;
        }
        /// <summary>
        /// Per-user registry location shared by ReadPrivacyMode and WritePrivacyMode; the mode is
        /// stored as its enum name in a string value.
        /// </summary>
        private const string PrivacyRegistryKey = @"Software\QuareFen\Branch";
        private const string PrivacyRegistryValue = "TelemetryMode";
        /// <summary>
        /// Truncated hash of _userId. It is the only user identifier sent in Off mode, and SetUser
        /// recomputes it whenever the id changes.
        /// </summary>
        private string _billingPingId;

        /// <summary>
        /// A missing key, a missing or empty value, text that does not parse, or any registry error
        /// all yield Full. Parsing ignores case, so "errors" maps to Errors.
        /// </summary>
        public static TelemetryPrivacyMode ReadPrivacyMode()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PrivacyRegistryKey))
                {
                    string raw = key?.GetValue(PrivacyRegistryValue) as string;
                    if (string.IsNullOrEmpty(raw)) return TelemetryPrivacyMode.Full;
                    if (Enum.TryParse(raw, true, out TelemetryPrivacyMode mode)) return mode;
                }
            }
            catch { }
            return TelemetryPrivacyMode.Full;
        }

        /// <summary>
        /// Creates the key if needed and stores the enum name. Any exception makes it return false
        /// instead of throwing. Instances already constructed keep the mode they read at startup.
        /// </summary>
        public static bool WritePrivacyMode(TelemetryPrivacyMode mode)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PrivacyRegistryKey, writable: true))
                {
                    key.SetValue(PrivacyRegistryValue, mode.ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Identity, version and endpoint fields are all set before the session_start event is
        /// queued, because the background write reads them. _initialized is set before that call
        /// too, since WriteLogSync sends nothing while it is false.
        /// </summary>
        public GoogleCloudTelemetry(string telemetryEndpoint = null)
        {
            _sessionId = Guid.NewGuid().ToString();
            _userEmail = Environment.UserName;
            _userId = Environment.UserName;
            _sessionStart = DateTime.UtcNow;

            _httpClient = new HttpClient();
            _initialized = true;
            _privacyMode = ReadPrivacyMode();
            _billingPingId = ComputeBillingPingId(_userId);

            _telemetryEndpoint = ResolveTelemetryEndpoint(telemetryEndpoint);

            _pluginVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _osVersion = Environment.OSVersion.ToString();
            try
            {
                _autocadVersion = AutoCADApp.Version.ToString();
            }
            catch
            {
                _autocadVersion = "unknown";
            }

            try
            {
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
                // Reports the failure on the active drawing's command line, if one exists, with
                // bearer tokens masked. Errors in the reporting itself are swallowed, so this
                // block cannot throw out of the constructor.
                try
                {
                    Editor ed = AutoCADApp.DocumentManager.MdiActiveDocument?.Editor;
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
        /// A null email falls back to the Windows user name; a null userId falls back to the email,
        /// then to the user name. The billing id is rehashed so Off-mode pings follow the new id.
        /// </summary>
        public void SetUser(string email, string userId = null)
        {
            _userEmail = email ?? Environment.UserName;
            _userId = userId ?? email ?? Environment.UserName;
            _billingPingId = ComputeBillingPingId(_userId);

            WriteLogAsync(
                "User identified",
                "INFO",
                new Dictionary<string, string> { { "event_type", "user_identified" } }
            );
        }

        /// <summary>
        /// Takes the hex of a SHA-256 hash over the UTF-8 id, cuts it to 16 characters (8 bytes)
        /// and lowercases it; null is hashed as the empty string. Any exception yields "anonymous".
        /// </summary>
        private static string ComputeBillingPingId(string userId)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(userId ?? string.Empty));
                    return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                }
            }
            catch
            {
                return "anonymous";
            }
        }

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
        /// Duration is sent as whole milliseconds through "F0", so 1234.6 ms becomes "1235".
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
        /// Caller properties are copied after the base labels, so a property named event_type or
        /// event_name replaces the generated one. Unlike the exception and error paths, these
        /// labels are not path-redacted.
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<string, string> properties)
        {
            var labels = new Dictionary<string, string>
            {
                { "event_type", "custom_event" },
                { "event_name", eventName }
            };

            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    labels[prop.Key] = prop.Value;
                }
            }

            WriteLogAsync($"Event: {eventName}", "INFO", labels);
        }

        /// <summary>
        /// Forwards to the full overload with no context or properties.
        /// </summary>
        public void TrackExeption(Exception ex)
        {
            TrackException(ex, null, null);
        }

        public void TrackException(Exception ex, string context)
        {
            TrackException(ex, context, null);
        }

        /// <summary>
        /// A null exception sends nothing. Properties are merged last and can overwrite any
        /// generated label. RedactLabels then runs over the whole set, caller values included.
        /// </summary>
        public void TrackException(Exception ex, string context, Dictionary<string, string> properties)
        {
            if (ex == null) return;

            var labels = new Dictionary<string, string>
            {
                { "event_type", "exception" },
                { "exception_type", ex.GetType().FullName },
                { "exception_message", TelemetryPathRedactor.Redact(ex.Message) },
                { "stack_trace", TelemetryPathRedactor.Redact(ex.StackTrace ?? string.Empty) }
            };

            if (!string.IsNullOrEmpty(context))
            {
                labels["context"] = context;
            }

            if (ex.InnerException != null)
            {
                labels["inner_exception_type"] = ex.InnerException.GetType().FullName;
                labels["inner_exception_message"] = TelemetryPathRedactor.Redact(ex.InnerException.Message);
                labels["inner_stack_trace"] = TelemetryPathRedactor.Redact(ex.InnerException.StackTrace ?? string.Empty);
            }

            // Each inner exception of an AggregateException is listed as its short type name and
            // redacted message, joined by " | ". This comes in addition to the single
            // InnerException fields above.
            if (ex is AggregateException aggEx)
            {
                var innerExceptions = new List<string>();
                foreach (var innerEx in aggEx.InnerExceptions)
                {
                    innerExceptions.Add($"{innerEx.GetType().Name}: {TelemetryPathRedactor.Redact(innerEx.Message)}");
                }
                labels["aggregate_inner_exceptions"] = string.Join(" | ", innerExceptions);
            }

            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    labels[prop.Key] = prop.Value;
                }
            }

            string message = string.IsNullOrEmpty(context)
                ? $"Exception: {TelemetryPathRedactor.Redact(ex.Message)}"
                : $"Exception in {context}: {TelemetryPathRedactor.Redact(ex.Message)}";

            RedactLabels(labels);
            WriteLogAsync(TelemetryPathRedactor.Redact(message), "ERROR", labels);
        }

        public void TrackError(string errorMessage, string context)
        {
            TrackError(errorMessage, context, null);
        }

        /// <summary>
        /// Follows the same label pattern as TrackException: properties override generated labels,
        /// and every label plus the message is redacted before sending. A null errorMessage becomes
        /// an empty error_message label.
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

            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    labels[prop.Key] = prop.Value;
                }
            }

            string message = string.IsNullOrEmpty(context)
                ? $"Error: {TelemetryPathRedactor.Redact(errorMessage)}"
                : $"Error in {context}: {TelemetryPathRedactor.Redact(errorMessage)}";

            RedactLabels(labels);
            WriteLogAsync(TelemetryPathRedactor.Redact(message), "ERROR", labels);
        }

        /// <summary>
        /// Takes a snapshot of the keys before rewriting values, so the loop never enumerates the
        /// dictionary it is changing.
        /// </summary>
        internal static void RedactLabels(Dictionary<string, string> labels)
        {
            var keys = new List<string>(labels.Keys);
            foreach (var k in keys)
            {
                labels[k] = TelemetryPathRedactor.Redact(labels[k]);
            }
        }

        /// <summary>
        /// Sends session_end synchronously on the calling thread, then blocks for one second.
        /// Writes queued earlier through WriteLogAsync are not awaited, and the pause gives any
        /// still in flight time to run.
        /// </summary>
        public void Stop()
        {
            var sessionDuration = DateTime.UtcNow - _sessionStart;

            WriteLogSync(
                "Session ended",
                "INFO",
                new Dictionary<string, string>
                {
                    { "event_type", "session_end" },
                    { "session_duration_ms", sessionDuration.TotalMilliseconds.ToString("F0") }
                }
            );

            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Fire-and-forget: the returned task is discarded, so callers never see send errors, and
        /// WriteLogSync handles its own exceptions.
        /// </summary>
        private void WriteLogAsync(string message, string severity, Dictionary<string, string> labels)
        {
            Task.Run(() => WriteLogSync(message, severity, labels));
        }

        /// <summary>
        /// Returns "no_document" when no drawing is active and "unknown" on any error. File names
        /// ending in _demo.dwg are sent as both id and name. Otherwise the id is the first 12 hex
        /// characters of a SHA-256 hash over the lower-cased full path, so one file opened with
        /// different path casing keeps one id, and drawing_name still carries the plain file name.
        /// </summary>
        private (string drawingId, string drawingName) GetCurrentDrawingInfo()
        {
            try
            {
                Document doc = AutoCADApp.DocumentManager.MdiActiveDocument;
                if (doc == null || string.IsNullOrEmpty(doc.Name))
                {
                    return ("no_document", "no_document");
                }

                string fullPath = doc.Name;
                string fileName = System.IO.Path.GetFileName(fullPath);

                if (fileName.EndsWith("_demo.dwg", StringComparison.OrdinalIgnoreCase))
                {
                    return (fileName, fileName);
                }

                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(fullPath.ToLowerInvariant()));
                    string drawingId = BitConverter.ToString(hash).Replace("-", "").Substring(0, 12).ToLowerInvariant();
                    return (drawingId, fileName);
                }
            }
            catch
            {
                return ("unknown", "unknown");
            }
        }

        /// <summary>
        /// Full and Off let every event through; Off is trimmed later in WriteLogSync. In Errors
        /// mode only the listed event types pass, so page_view events are dropped, and so are
        /// labels that lack an event_type.
        /// </summary>
        private bool ShouldEmit(Dictionary<string, string> labels)
        {
            if (_privacyMode == TelemetryPrivacyMode.Full) return true;

            if (_privacyMode == TelemetryPrivacyMode.Off) return true;

            if (labels != null && labels.TryGetValue("event_type", out string eventType))
            {
                return eventType == "exception"
                     || eventType == "error"
                     || eventType == "custom_event"
                     || eventType == "session_start"
                     || eventType == "session_end"
                     || eventType == "user_identified";
            }
            return false;
        }

        /// <summary>
        /// Blocks on the HTTP send, with a two-second timeout. In Off mode it builds a new label
        /// set and replaces the message and severity with a fixed ping. In the other modes it adds
        /// identity, version, privacy and drawing fields into the caller's dictionary, overwriting
        /// any caller keys with the same names.
        /// </summary>
        private void WriteLogSync(string message, string severity, Dictionary<string, string> labels)
        {
            if (!_initialized)
            {
                return;
            }

            if (!ShouldEmit(labels)) return;

            try
            {
                StringContent jsonContent;
                if (_privacyMode == TelemetryPrivacyMode.Off)
                {
                    // Keeps only the event type, or "ping" when none is given, along with the
                    // hashed id, the session and the plugin version.
                    string eventType = labels != null && labels.TryGetValue("event_type", out var et) ? et : "ping";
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
                    labels["user_email"] = _userEmail;
                    labels["user_id"] = _userId;
                    labels["session_id"] = _sessionId;
                    labels["plugin_version"] = _pluginVersion;
                    labels["os_version"] = _osVersion;
                    labels["autocad_version"] = _autocadVersion;
                    // Only Full or Errors can reach this branch, because Off is handled above.
                    labels["privacy_mode"] = (_privacyMode == TelemetryPrivacyMode.Errors) ? "errors" : "full";

                    var (drawingId, drawingName) = GetCurrentDrawingInfo();
                    labels["drawing_id"] = drawingId;
                    labels["drawing_name"] = drawingName;
                }

                // The timestamp is UTC with milliseconds and a literal Z suffix.
                var jsonPayload = new
                {
                    message = message,
                    severity = severity,
                    labels = labels,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                string json = JsonConvert.SerializeObject(jsonPayload);
                jsonContent = new StringContent(json, Encoding.UTF8, "application/json");

                using (var request = new HttpRequestMessage(HttpMethod.Post, _telemetryEndpoint))
                {
                    // The bearer header is attached only while Auth0Service reports an
                    // authenticated session.
                    if (Auth0Service.IsAuthenticated)
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Auth0Service.AccessToken);
                    }
                    request.Content = jsonContent;

                    // The token cancels the send after two seconds; the resulting
                    // OperationCanceledException is caught below and ignored.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    using (var response = _httpClient.SendAsync(request, cts.Token).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other send failures are written to the active editor with bearer tokens masked,
                // and errors in that reporting are swallowed.
                try
                {
                    Editor ed = AutoCADApp.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage($"\n[Telemetry Write Error] {ex.GetType().Name}: {RedactBearerTokens(ex.Message)}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Group 1 keeps the "Bearer " prefix, and only the token characters and any trailing '='
        /// padding are replaced, ignoring case. For example, "Authorization: Bearer abc.def=="
        /// becomes "Authorization: Bearer &lt;REDACTED&gt;".
        /// </summary>
        private static readonly Regex BearerTokenRegex =
            new Regex(@"(Bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string RedactBearerTokens(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            return BearerTokenRegex.Replace(message, "$1<REDACTED>");
        }
    }
}
