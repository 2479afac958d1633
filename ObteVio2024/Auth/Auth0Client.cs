/*
 * Runs an interactive Auth0 authorization-code sign-in with PKCE, plus a silent refresh-token
 * renewal, and reports every outcome as an Auth0TokenResult instead of throwing. LoginAsync makes
 * a verifier, a challenge and a state value, opens the system browser, and serves one loopback
 * HttpListener until a usable callback arrives, the linked token is cancelled, or 2.5 minutes
 * pass. ExchangeCodeForToken then posts the code to the token endpoint. Both that exchange and
 * RefreshAsync parse the JSON reply, write tokens through CredentialStore and copy ID-token claims
 * in through PopulateIdentity. Static fields hold the one running login's listener, cancellation
 * source, verifier and busy flag, so CancelLogin can stop it from another thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio.Auth
{
    public static class Auth0Client
    {
        // Static lock object for thread-safe operations
        private static readonly object _lock = new object();

        public const string Auth0Domain = "login.example";
        public const string Auth0ClientId = "YOUR_AUTH0_CLIENT_ID";
        public const string Auth0Audience = "https://api.example";
        /// <summary>
        /// Must match the redirect_uri sent to /authorize, the one sent in the token exchange, and
        /// the listener prefix registered in LoginAsync, or the provider rejects the exchange or
        /// the callback never reaches the listener.
        /// </summary>
        public const string RedirectUri = "http://localhost:8080/callback";
        public const string Scope = "openid profile email offline_access";

        // Thread-safe state management for login
        private static HttpListener _currentListener = null;
        /// <summary>
        /// Read and written only inside _lock; the listener, token source and verifier fields
        /// beside it are not locked.
        /// </summary>
        private static bool _loginInProgress = false;
        /// <summary>
        /// Created fresh for each login and disposed in LoginAsync's finally block; CancelLogin
        /// cancels it to wake the wait loop.
        /// </summary>
        private static CancellationTokenSource _loginCts = null;
        /// <summary>
        /// Set by LoginAsync before the browser opens and read later by ExchangeCodeForToken, so
        /// the verifier sent with the code belongs to the challenge in the authorize URL; a new
        /// login overwrites it.
        /// </summary>
        private static string _codeVerifier;

        /// <summary>
        /// Initiates an Auth0 OAuth 2.0 PKCE login flow.
        /// Opens browser, listens on localhost:8080/callback, exchanges code for token.
        /// Returns Auth0TokenResult with access/refresh tokens on success.
        /// </summary>
        public static async Task<Auth0TokenResult> LoginAsync(IAuthProgress progress = null)
        {
            // Check if login already in progress - prevent multiple concurrent logins
            lock (_lock)
            {
                // The test and the set happen under one lock, so two concurrent callers cannot
                // both get past it.
                if (_loginInProgress)
                {
                    return new Auth0TokenResult
                    {
                        Success = false,
                        Error = "Login already in progress. Please complete the current login or run LEAFCANCELLOGIN to cancel."
                    };
                }
                _loginInProgress = true;
            }

            // Everything after the flag is set runs inside this try, so the finally block clears
            // the flag on every path, early returns and exceptions included.
            try
            {
                // Ensure any existing listener is cleaned up first
                CleanupListener();
                
                // RFC 7636 Section 4.1 + 4.2: PKCE code_verifier / code_challenge.
                // Generate a high-entropy random verifier, derive the SHA-256 challenge,
                // store the verifier for the token exchange.
                _codeVerifier = GenerateCodeVerifier();
                // Only the challenge goes into the browser URL; the verifier stays in memory until
                // the code is exchanged.
                string codeChallenge = GenerateCodeChallenge(_codeVerifier);
                // 16 random bytes become a 22-character value that is compared with the state
                // echoed back on the callback.
                string state = GenerateState();

                // Build the Auth0 authorization URL
                var authParams = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "client_id", Auth0ClientId },
                    { "response_type", "code" },
                    { "redirect_uri", RedirectUri },
                    { "scope", Scope },
                    { "audience", Auth0Audience },
                    { "state", state },
                    { "code_challenge", codeChallenge },
                    { "code_challenge_method", "S256" }
                };

                // Each value is escaped with Uri.EscapeDataString, so the spaces in the scope
                // become %20 and the colons and slashes in the redirect URI become %3A and %2F;
                // the keys are fixed ASCII and are left as they are.
                string authUrl =
                    "https://login.example/authorize?" +
                    string.Join("&", System.Linq.Enumerable.Select(
                        authParams,
                        kvp => kvp.Key + "=" + Uri.EscapeDataString(kvp.Value)));

                progress?.SetPhase("Step 1 of 3: Opening browser for OAuth consent");
                progress?.SetDetail("Your browser should open to the Branch sign-in page.");
                // Gives the user a way to reopen the same URL if the automatic browser launch
                // below fails silently or the tab is closed.
                progress?.SetActionLink(
                    "Open sign-in page",
                    () => OpenBrowser(authUrl));

                // The listener is started before the browser opens so that a fast redirect cannot
                // arrive before anything is listening; HttpListener prefixes must end in a slash.
                _currentListener = new HttpListener();
                _currentListener.Prefixes.Add("http://localhost:8080/callback/");
                _currentListener.Start();

                // Open browser
                OpenBrowser(authUrl);

                // Create cancellation token with 2.5 minute timeout
                _loginCts = progress != null
                    ? CancellationTokenSource.CreateLinkedTokenSource(progress.CancellationToken)
                    : new CancellationTokenSource();
                // The token source and timesOutAt record the same deadline; timesOutAt is used
                // later to tell a timeout apart from a cancellation.
                _loginCts.CancelAfter(TimeSpan.FromMinutes(2.5));
                var timesOutAt = DateTime.UtcNow.AddMinutes(2.5);

                try
                {
                    progress?.SetPhase("Step 2 of 3: Waiting for OAuth consent ...");
                    progress?.SetDetail("Complete the Auth0 consent screen in your browser.");

                    // Wait for callback or timeout
                    var timeoutTask = Task.Delay(-1, _loginCts.Token);
                    // Counts callbacks rejected as Ignore; after 20 of them the loop gives up
                    // instead of waiting forever.
                    var ignoredRequests = 0;
                    
                    while (ignoredRequests < 20)
                    {
                        // A new GetContextAsync is started on each pass, while the same
                        // never-ending delay task keeps standing in for cancellation.
                        var contextTask = _currentListener.GetContextAsync();
                        var completed = await Task.WhenAny(contextTask, timeoutTask).ConfigureAwait(false);
                        
                        // Task.Delay(-1, token) only finishes when the token is cancelled, and
                        // WhenAny returns that cancelled task without throwing.
                        if (completed == timeoutTask)
                        {
                            // The listener is closed under the abandoned wait: observe its fault.
                            contextTask.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                            // Before the timeout, the token was cancelled by the user (the loader's X or LEAFCANCELLOGIN).
                            bool wasCancelled = (progress?.CancelRequested ?? false) || DateTime.UtcNow < timesOutAt;
                            // If the token fired before the deadline, it must have come from the
                            // progress token or from CancelLogin. For example, a cancel at 40
                            // seconds gives Cancelled, while the CancelAfter firing at 150
                            // seconds, with no cancel requested, gives TimedOut.
                            if (wasCancelled)
                            {
                                return new Auth0TokenResult
                                {
                                    Success = false,
                                    Cancelled = true,
                                    Error = "Login cancelled"
                                };
                            }

                            return new Auth0TokenResult
                            {
                                Success = false,
                                TimedOut = true,
                                Error = "Login timed out after 2.5 minutes"
                            };
                        }

                        // contextTask has already finished here, so this either returns the
                        // request at once or rethrows the listener's error into the catch blocks
                        // below.
                        var context = await contextTask.ConfigureAwait(false);
                        var receivedState = context.Request.QueryString["state"];
                        var code = context.Request.QueryString["code"];
                        var error = context.Request.QueryString["error"];
                        // Four outcomes are handled below: Ignore, ProviderError, MissingCode, and
                        // any other decision, which is treated as success.
                        Auth0CallbackDecision decision =
                            Auth0CallbackEvaluator.Evaluate(state, receivedState, code, error);
                        if (decision == Auth0CallbackDecision.Ignore)
                        {
                            // A rejected request gets a plain-text 400 and the loop goes back to
                            // waiting; the action link and phase text are left unchanged.
                            SendBrowserResponse(context, "Invalid sign-in callback.", 400);
                            ignoredRequests++;
                            continue;
                        }

                        // Every branch from here on returns, so only the first callback that is
                        // not ignored is ever processed.
                        progress?.MarkNetworkResponse("OAuth callback received");
                        progress?.ClearActionLink();

                        if (decision == Auth0CallbackDecision.ProviderError)
                        {
                            var description = context.Request.QueryString["error_description"];
                            // The browser shows the description, or the bare error code when there
                            // is none. The returned Error joins both, for example "access_denied:
                            // User did not authorize".
                            SendBrowserResponse(context, BuildResultHtml("Login Failed", "✗ Login Failed", description ?? error), 200);
                            return new Auth0TokenResult
                            {
                                Success = false,
                                Error = error + ": " + description
                            };
                        }
                        else if (decision == Auth0CallbackDecision.MissingCode)
                        {
                            SendBrowserResponse(context, BuildResultHtml("Login Failed", "✗ Login Failed", "No authorization code received."), 200);
                            return new Auth0TokenResult
                            {
                                Success = false,
                                Error = "No authorization code received"
                            };
                        }
                        else
                        {
                            // Success - exchange code for token
                            progress?.SetPhase("Step 3 of 3: Completing sign-in");
                            progress?.SetDetail("Exchanging OAuth code for a Branch access token.");
                            // The browser's request stays open during the exchange, so the page it
                            // finally shows reports the real outcome of the token call.
                            var tokenResult = await ExchangeCodeForToken(code, progress).ConfigureAwait(false);
                            if (tokenResult.Success)
                            {
                                SendBrowserResponse(context, BuildSuccessHtml(), 200);
                            }
                            else
                            {
                                SendBrowserResponse(context, BuildResultHtml("Login Failed", "✗ Login Failed", tokenResult.Error), 200);
                            }
                            return tokenResult;
                        }
                    }
                    // Reached only after 20 ignored callbacks in a row.
                    return new Auth0TokenResult
                    {
                        Success = false,
                        Error = "Too many invalid sign-in callbacks"
                    };
                }
                catch (OperationCanceledException)
                {
                    // Turns any OperationCanceledException thrown inside the wait loop into the
                    // same Cancelled result that the cancellation branch returns.
                    return new Auth0TokenResult
                    {
                        Success = false,
                        Cancelled = true,
                        Error = "Login cancelled"
                    };
                }
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 32) // ERROR_SHARING_VIOLATION
            {
                // This filter is checked before the general handler and matches only code 32;
                // other listener start failures fall through and come back as "Login error: " plus
                // the message.
                return new Auth0TokenResult
                {
                    Success = false,
                    Error = "Port conflict detected on localhost:8080. Please try again in a moment."
                };
            }
            catch (Exception ex)
            {
                // Catches everything else thrown after the flag was set, including listener start
                // failures and browser or progress callback errors.
                progress?.MarkNetworkError("OAuth login failed");
                return new Auth0TokenResult
                {
                    Success = false,
                    Error = "Login error: " + ex.Message
                };
            }
            finally
            {
                // Closing the listener faults any pending GetContextAsync and frees the port; the
                // busy flag is cleared last, so a new login cannot start while this one still
                // holds the port.
                CleanupListener();
                _loginCts?.Dispose();
                _loginCts = null;
                
                // Clear login in progress flag - thread-safe
                lock (_lock)
                {
                    _loginInProgress = false;
                }
            }
        }

        /// <summary>
        /// Cancel an in-progress login.
        /// Can be called from LEAFCANCELLOGIN command.
        /// </summary>
        public static void CancelLogin()
        {
            // Returns without doing anything when no login is running.
            lock (_lock)
            {
                if (!_loginInProgress)
                    return;
            }

            // Cancelling wakes LoginAsync's WhenAny through the delay task, and closing the
            // listener here frees the port at once instead of waiting for LoginAsync's finally
            // block.
            _loginCts?.Cancel();
            CleanupListener();

            lock (_lock)
            {
                // The flag is cleared here as well as in LoginAsync's finally block, so a new
                // LoginAsync can be accepted before the cancelled call has finished unwinding.
                _loginInProgress = false;
            }
        }

        /// <summary>
        /// Refreshes an access token using the refresh token.
        /// </summary>
        public static async Task<Auth0TokenResult> RefreshAsync(string refreshToken)
        {
            // A null or empty token fails at once, with no network call and without touching the
            // stored files.
            if (string.IsNullOrEmpty(refreshToken))
            {
                return new Auth0TokenResult { Success = false, Error = "No refresh token available" };
            }
            try
            {
                using (var client = new HttpClient())
                {
                    // A request that takes longer than 15 seconds throws and is reported through
                    // the catch block as "Refresh failed: ".
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var requestData = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "grant_type", "refresh_token" },
                        { "client_id", Auth0ClientId },
                        { "refresh_token", refreshToken }
                    };

                    var content = new FormUrlEncodedContent(requestData);
                    var tokenResponse = await client.PostAsync($"https://{Auth0Domain}/oauth/token", content).ConfigureAwait(false);
                    var tokenJson = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Any non-success status takes this path and deletes the refresh-token file;
                    // network exceptions go to the catch block instead and leave the file in
                    // place.
                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        // The refresh was rejected; clear the stored refresh token here
                        // and report that it was cleared.
                        CredentialStore.ClearRefreshToken();
                        return new Auth0TokenResult { Success = false, RefreshTokenCleared = true, Error = "Refresh token expired" };
                    }

                    var tokenObj = JObject.Parse(tokenJson);
                    var result = new Auth0TokenResult { Success = true };
                    // access_token and expires_in are required: if either is missing, indexing
                    // yields null, the next call throws, and the catch block reports a failed
                    // refresh.
                    result.AccessToken = tokenObj["access_token"].ToString();
                    int expiresIn = tokenObj["expires_in"].ToObject<int>();
                    // For example, expires_in of 3600 gives an expiry 3540 seconds from now, so
                    // callers treat the token as stale a minute early.
                    result.ExpiryUtc = DateTime.UtcNow.AddSeconds(expiresIn - 60);
                    CredentialStore.PersistAccessToken(result.AccessToken, result.ExpiryUtc);

                    // Auth0 may rotate the refresh token; persist whichever we have.
                    if (tokenObj["refresh_token"] != null)
                    {
                        result.RefreshToken = tokenObj["refresh_token"].ToString();
                        CredentialStore.PersistRefreshToken(result.RefreshToken);
                    }
                    else
                    {
                        // When no new token is returned, the caller's token is kept in the result
                        // and the stored file is left unchanged.
                        result.RefreshToken = refreshToken;
                    }

                    // Extract profile from the refreshed ID token if present.
                    if (tokenObj["id_token"] != null)
                    {
                        // TryReadPayload returns an empty object for a malformed token, which
                        // leaves the identity fields null rather than failing the refresh.
                        PopulateIdentity(result, JwtDecoder.TryReadPayload(tokenObj["id_token"].ToString()));
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                return new Auth0TokenResult { Success = false, Error = "Refresh failed: " + ex.Message };
            }
        }

        // ===== Private Helpers =====

        private static async Task<Auth0TokenResult> ExchangeCodeForToken(string code, IAuthProgress progress)
        {
            // Both HTTP failures and exceptions come back as failed results, so LoginAsync can
            // show the error in the browser before returning.
            try
            {
                using (var client = new HttpClient())
                {
                    // Auth0's token endpoint expects `application/x-www-form-urlencoded`,
                    // not JSON.
                    var requestData = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "grant_type", "authorization_code" },
                        { "client_id", Auth0ClientId },
                        { "code", code },
                        { "redirect_uri", RedirectUri },
                        { "code_verifier", _codeVerifier }
                    };

                    var content = new FormUrlEncodedContent(requestData);
                    progress?.MarkNetworkRequest("Auth0 token exchange");
                    // Passing the progress token lets the user's cancel abort the POST; the
                    // cancellation exception is caught below and its message becomes Error.
                    var tokenResponse = await client.PostAsync(
                            $"https://{Auth0Domain}/oauth/token",
                            content,
                            progress?.CancellationToken ?? CancellationToken.None)
                        .ConfigureAwait(false);
                    progress?.MarkNetworkResponse("Auth0 token response");

                    var tokenJson = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        // The raw response body is included in Error, and the browser page shows
                        // it through BuildResultHtml.
                        return new Auth0TokenResult
                        {
                            Success = false,
                            Error = "Token exchange failed: " + tokenJson
                        };
                    }

                    var tokenObj = JObject.Parse(tokenJson);
                    var result = new Auth0TokenResult { Success = true };
                    result.AccessToken = tokenObj["access_token"].ToString();
                    // Compute expiry - subtract 60s for safety margin
                    int expiresIn = tokenObj["expires_in"].ToObject<int>();
                    // expires_in is in seconds; 86400 gives an expiry 86340 seconds from now.
                    result.ExpiryUtc = DateTime.UtcNow.AddSeconds(expiresIn - 60);
                    CredentialStore.PersistAccessToken(result.AccessToken, result.ExpiryUtc);

                    // A refresh token is only present when the server sends one; otherwise
                    // RefreshToken stays null and any refresh-token file already on disk is left
                    // as it is.
                    if (tokenObj["refresh_token"] != null)
                    {
                        result.RefreshToken = tokenObj["refresh_token"].ToString();
                        CredentialStore.PersistRefreshToken(result.RefreshToken);
                    }

                    if (tokenObj["id_token"] != null)
                    {
                        PopulateIdentity(result, JwtDecoder.TryReadPayload(tokenObj["id_token"].ToString()));
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                progress?.MarkNetworkError("Auth0 token exchange failed");
                return new Auth0TokenResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// idToken is never null here because TryReadPayload returns an empty object on failure;
        /// missing claims simply leave the matching fields null.
        /// </summary>
        private static void PopulateIdentity(Auth0TokenResult result, JObject idToken)
        {
            result.UserEmail = idToken["email"]?.ToString();
            result.UserName = idToken["name"]?.ToString();
            result.UserId = idToken["sub"]?.ToString();
            var claims = SubscriptionClaim.Read(idToken);
            // When SubscriptionClaim.Read returns null, the three subscription fields keep their
            // default null values.
            if (claims != null)
            {
                result.SubscriptionStatus = claims.Status;
                result.PlanType = claims.PlanType;
                result.TrialEndsAt = claims.TrialEndsAtUtc;
            }
        }

        /// <summary>
        /// Can be called any number of times: it returns early once the field is null, and the
        /// finally block drops the reference even if Stop or Close throws.
        /// </summary>
        private static void CleanupListener()
        {
            if (_currentListener == null)
                return;

            try
            {
                if (_currentListener.IsListening)
                    _currentListener.Stop();
                _currentListener.Close();
            }
            catch { }
            finally
            {
                _currentListener = null;
            }
        }

        /// <summary>
        /// Errors while writing are swallowed, and the response is closed in every case, so the
        /// browser is never left waiting for a reply.
        /// </summary>
        private static void SendBrowserResponse(HttpListenerContext context, string html, int statusCode = 200)
        {
            try
            {
                var buffer = Encoding.UTF8.GetBytes(html);
                context.Response.StatusCode = statusCode;
                // Status 400 is only used for the bare "Invalid sign-in callback." message, so it
                // is labelled plain text; every other reply is a page from the HTML builders.
                context.Response.ContentType = statusCode == 400
                    ? "text/plain; charset=utf-8"
                    : "text/html";
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch { }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// With UseShellExecute the operating system opens the URL in the default browser; a
        /// failure is ignored, and the user can fall back on the action link.
        /// </summary>
        private static void OpenBrowser(string authUrl)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        // error_description from the callback is attacker-controlled, so every
        // value is HTML-encoded before render.
        internal static string BuildResultHtml(string title, string heading, string message)
        {
            // Callers pass headings that already carry the ✗ mark; the fixed closing line is not
            // encoded because it holds no outside input.
            return $@"
            <html>
            <head><title>{WebUtility.HtmlEncode(title)}</title></head>
            <body style='font-family: Arial; text-align: center; padding: 50px;'>
                <h2>{WebUtility.HtmlEncode(heading)}</h2>
                <p>{WebUtility.HtmlEncode(message)}</p>
                <p>You can close this window and return to the application.</p>
            </body>
            </html>";
        }

        /// <summary>
        /// Holds no request data, so nothing needs encoding; the script tries to close the tab
        /// after 3000 ms.
        /// </summary>
        private static string BuildSuccessHtml()
        {
            return @"
            <html>
            <head><title>Login Successful</title></head>
            <body style='font-family: Arial; text-align: center; padding: 50px;'>
                <h2>✓ Login Successful</h2>
                <p>You can close this window and return to the application.</p>
                <script>window.setTimeout(function() { window.close(); }, 3000);</script>
            </body>
            </html>";
        }

        /// <summary>
        /// RFC 7636 §4.1: high-entropy random string of 43-128 characters.
        /// We use 32 random bytes → 43 Base64URL chars.
        /// </summary>
        private static string GenerateCodeVerifier()
        {
            byte[] bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // 32 bytes give 44 Base64 characters ending in one '='; removing it leaves 43.
            return Base64UrlEncode(bytes);
        }

        /// <summary>
        /// RFC 7636 §4.2: code_challenge = BASE64URL(SHA256(code_verifier))
        /// without padding.
        /// </summary>
        private static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The verifier is pure Base64URL text, so its UTF-8 bytes are the same as its
                // ASCII bytes; the 32-byte digest encodes to 43 characters.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                return Base64UrlEncode(hash);
            }
        }

        private static string GenerateState()
        {
            // 16 bytes give 24 Base64 characters ending in "=="; removing the padding leaves 22.
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64UrlEncode(bytes);
        }

        private static string Base64UrlEncode(byte[] input)
        {
            // Maps to the Base64URL alphabet and drops the padding, so the results contain only
            // letters, digits, '-' and '_'.
            return Convert.ToBase64String(input)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");
        }
    }

    /// <summary>
    /// One shape for every outcome: Success false carries Error, Cancelled and TimedOut separate
    /// the two abort cases, and RefreshTokenCleared is set only by RefreshAsync.
    /// </summary>
    public sealed class Auth0TokenResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public bool Cancelled { get; set; }
        public bool TimedOut { get; set; }
        public string AccessToken { get; set; }
        /// <summary>
        /// Already moved 60 seconds earlier than the server's expires_in.
        /// </summary>
        public DateTime ExpiryUtc { get; set; }
        public string RefreshToken { get; set; }
        public bool RefreshTokenCleared { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
        public string SubscriptionStatus { get; set; }
        public string PlanType { get; set; }
        public DateTime? TrialEndsAt { get; set; }
    }
}
