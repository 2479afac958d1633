/*
 * Runs one of three sign-in commands picked by the first argument and reports the outcome through
 * the process exit code. login drives Auth0Client.LoginAsync with a console progress object whose
 * Ctrl+C handler cancels the flow; refresh reads the stored refresh token and passes it to
 * Auth0Client.RefreshAsync; status only reads CredentialStore and makes no network call. Results
 * go to stdout, while prompts, progress and errors go to stderr, so stdout holds only the report.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObteVio.Auth;

namespace ObteVio.AuthCli
{
    /// <summary>
    /// LeafAuthCli: headless authentication helper for Leaf Automation.
    /// Runs the EXACT browser OAuth flow the AutoCAD plugin uses and writes
    /// the exact credential the plugin reads, so the plugin works on a VM
    /// with no pasting.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Exit codes are 0 for success, 1 for a failed login or refresh, a missing or expired
        /// credential, or any unexpected exception, and 2 for a missing or unknown command.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            // The argument is trimmed and lowercased, so " Login " selects login; with no
            // arguments the command is empty and falls to the default branch.
            string command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : string.Empty;
            try
            {
                switch (command)
                {
                    case "login":   return await LoginAsync().ConfigureAwait(false);
                    case "status":  return Status();
                    case "refresh": return await RefreshAsync().ConfigureAwait(false);
                    case "help":
                    case "-h":
                    // Asking for help exits 0, while the default branch prints the same usage but
                    // exits 2.
                    case "--help":  PrintUsage(); return 0;
                    default:
                        Console.Error.WriteLine(string.IsNullOrEmpty(command)
                            ? "No command given." : "Unknown command: " + command);
                        PrintUsage();
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type and message are printed, with no stack trace, and the
                // exit code is 1, the same as an ordinary failure.
                Console.Error.WriteLine("Unexpected error: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        private static async Task<int> LoginAsync()
        {
            Console.Error.WriteLine("Signing in " + Environment.UserName + " on " + Environment.MachineName + " ...");
            Console.Error.WriteLine("A browser window will open for Auth0 consent. On a VM with a saved");
            Console.Error.WriteLine("session this completes automatically.");

            // The progress object turns Ctrl+C into the cancellation token handed to the login
            // flow, and writes each phase and network step to stderr.
            Auth0TokenResult result = await Auth0Client.LoginAsync(new ConsoleAuthProgress())
                .ConfigureAwait(false);

            if (!result.Success)
            {
                Console.Error.WriteLine("Login failed: " + result.Error);
                return 1;
            }

            // The email is preferred, then the user name, so the report always has a non-null
            // label.
            string who = result.UserEmail ?? result.UserName ?? "(unknown)";
            Console.WriteLine("Login succeeded.");
            Console.WriteLine("  user:    " + who);
            // The expiry is printed in round-trip ISO 8601 form, followed by a readable countdown
            // from FormatRemaining.
            Console.WriteLine("  expires: " + result.ExpiryUtc.ToString("o") + " (" + FormatRemaining(result.ExpiryUtc) + ")");
            // Only login prints the credential path; refresh reports the user and expiry but not
            // where anything was written.
            Console.WriteLine("  stored:  " + CredentialStore.GetAccessTokenPath());
            return 0;
        }

        private static int Status()
        {
            PersistedAccessToken persisted = CredentialStore.LoadPersistedAccessToken();
            if (persisted == null)
            {
                // Exit 1 = "not authenticated", distinct from code 2 (unknown command).
                Console.WriteLine("authenticated:     false");
                Console.WriteLine("credential:        none (" + CredentialStore.GetAccessTokenPath() + ")");
                return 1;
            }

            // A token counts as valid only while now is strictly before its expiry, so an expiry
            // equal to the current instant already reads as expired.
            bool valid = DateTime.UtcNow < persisted.ExpiryUtc;
            // The count is clamped at zero, so a token that expired ten minutes ago shows 0 rather
            // than -600.
            long secondsLeft = (long)Math.Max(0, (persisted.ExpiryUtc - DateTime.UtcNow).TotalSeconds);
            // The identity comes from the stored token's own payload, which keeps status free of
            // network calls.
            string email = TryReadIdentity(persisted.Token);
            bool hasRefresh = !string.IsNullOrEmpty(CredentialStore.LoadPersistedRefreshToken());

            Console.WriteLine("authenticated:     " + (valid ? "true" : "false (expired)"));
            Console.WriteLine("email:             " + (email ?? "(not present in token)"));
            Console.WriteLine("expires (UTC):     " + persisted.ExpiryUtc.ToString("o"));
            Console.WriteLine("seconds remaining: " + secondsLeft);
            Console.WriteLine("refresh token:     " + (hasRefresh ? "present" : "none"));
            Console.WriteLine("credential:        " + CredentialStore.GetAccessTokenPath());
            // An expired credential returns 1, the same code as having no credential at all.
            return valid ? 0 : 1;
        }

        private static async Task<int> RefreshAsync()
        {
            // This check runs before any network call, so a machine with no stored refresh token
            // fails fast.
            string refresh = CredentialStore.LoadPersistedRefreshToken();
            if (string.IsNullOrEmpty(refresh))
            {
                Console.Error.WriteLine("No refresh token stored - run 'LeafAuthCli login' first.");
                Console.Error.WriteLine("(The Auth0 tenant currently issues no refresh token, so re-login is required");
                Console.Error.WriteLine(" roughly every 24h until 'Allow Offline Access' is enabled on the API + app.)");
                return 1;
            }

            Auth0TokenResult result = await Auth0Client.RefreshAsync(refresh).ConfigureAwait(false);
            if (!result.Success)
            {
                Console.Error.WriteLine("Refresh failed: " + result.Error);
                return 1;
            }

            string who = result.UserEmail ?? result.UserName ?? "(unknown)";
            Console.WriteLine("Refresh succeeded.");
            Console.WriteLine("  user:    " + who);
            Console.WriteLine("  expires: " + result.ExpiryUtc.ToString("o") + " (" + FormatRemaining(result.ExpiryUtc) + ")");
            return 0;
        }

        private static string TryReadIdentity(string accessToken)
        {
            // Try common identity claims in order.
            JObject payload = JwtDecoder.TryReadPayload(accessToken);
            // The claims are tried in order, standard email first, then the namespaced email
            // claim, then name; null comes back when none of them is present.
            return payload["email"]?.ToString()
                ?? payload["https://api.leafdesign.ai/email"]?.ToString()
                ?? payload["name"]?.ToString();
        }

        private static string FormatRemaining(DateTime expiryUtc)
        {
            TimeSpan left = expiryUtc - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return "expired";
            // Hours are truncated, so 90 minutes left reads "1h 30m remaining", and 45 minutes 30
            // seconds reads "45m 30s remaining".
            return left.TotalHours >= 1
                ? (int)left.TotalHours + "h " + left.Minutes + "m remaining"
                : left.Minutes + "m " + left.Seconds + "s remaining";
        }

        private static void PrintUsage()
        {
            Console.WriteLine("LeafAuthCli: headless Leaf Automation authentication helper");
            Console.WriteLine();
            Console.WriteLine("Usage: LeafAuthCli <command>");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  login     Run the browser OAuth flow and write the credential this machine's");
            Console.WriteLine("            Leaf plugin reads. Exit 0 on success.");
            Console.WriteLine("  status    Print whether a valid credential is stored (no network).");
            Console.WriteLine("  refresh   Silently refresh the access token using a stored refresh token.");
            Console.WriteLine("  help      Show this help.");
        }
    }

    /// <summary>Console progress for login: phase/detail text to stderr, Ctrl+C cancels.</summary>
    internal sealed class ConsoleAuthProgress : IAuthProgress
    {
        /// <summary>
        /// One token source serves the whole progress object, so every cancel request signals the
        /// same token that the login flow was given.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts =
            new System.Threading.CancellationTokenSource();

        public ConsoleAuthProgress()
        {
            Console.CancelKeyPress += (s, e) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C, so the login can stop
                // through the token and exit with its own code.
                e.Cancel = true;
                CancelRequested = true;
                // Any exception from Cancel is swallowed so it cannot escape the key-press
                // handler.
                try { _cts.Cancel(); } catch { }
            };
        }

        public System.Threading.CancellationToken CancellationToken { get { return _cts.Token; } }
        public bool CancelRequested { get; private set; }

        public void SetPhase(string description, int totalSteps) { Log(description); }
        public void SetDetail(string detail) { Log(detail); }
        /// <summary>
        /// Action links have no console form, so these two calls do nothing.
        /// </summary>
        public void SetActionLink(string text, System.Action handler) { }
        public void ClearActionLink() { }
        public void MarkNetworkRequest(string label = null) { Log(label); }
        public void MarkNetworkResponse(string label = null) { Log(label); }
        public void MarkNetworkError(string label = null) { Log(label); }

        private static void Log(string message)
        {
            // Null or blank messages are skipped, so a network mark with no label prints nothing.
            if (!string.IsNullOrWhiteSpace(message))
                Console.Error.WriteLine("  " + message);
        }
    }
}
