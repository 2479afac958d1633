using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Auth0 sign-in session for the AutoCAD plugin: caches the tokens and user
    /// info, restores the persisted session and gates features on the
    /// subscription status carried by the token.
    /// </summary>
    public class Auth0Service
    {
        /// <summary>
        /// Token cache fields. Every read and write that must stay consistent with the others goes
        /// through _lock.
        /// </summary>
        private static string _accessToken;
        private static string _refreshToken;
        public static System.DateTime _tokenExpiry;
        private static string _userEmail;
        private static string _userName;
        private static string _userId;
        private static string _subscriptionStatus;
        private static string _planType;
        private static DateTime? _trialEndsAt;  // null = unknown / no cached entitlement yet
        private static readonly object _lock = new object();
        /// <summary>
        /// Only one background refresh may be in flight. It is tested and set under _lock and
        /// cleared in that task's finally block.
        /// </summary>
        private static volatile bool _backgroundRefreshInFlight;

        // Set once the persisted session tokens have been read into the cache.
        private static volatile bool _persistedTokensLoaded;

        // Last-known entitlement bound to the signed-in user. Loaded on first
        // use from the credential store; cleared on logout and reload.
        private static ObteVio.Auth.EntitlementSnapshot _entitlementSnapshot;
        private static volatile bool _entitlementSnapshotLoaded;

        // Throttle for persisting the entitlement snapshot (every 6 h or on a
        // status change) and for the missing-claim consult (every 5 min).
        private static DateTime _entitlementPersistedAtUtc;          // last persist moment
        private static string _entitlementPersistedStatus;           // status last persisted
        private static DateTime _lastMissingClaimConsultUtc;         // 5 min

        /// <summary>Check if the user has a valid cached session.</summary>
        public static bool IsAuthenticated
        {
            get
            {
                // Ensure persisted session state is loaded on first access.
                if (!_persistedTokensLoaded) EnsurePersistedTokensLoaded();

                // The token counts only while it is unexpired. After logout or a reload the expiry
                // is DateTime.MinValue, so this test fails even if a token string remains.
                if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry)
                    return true;

                // Access token is expired (or missing) but a refresh token is held:
                // refresh from a background task so this getter stays synchronous
                // and never blocks AutoCAD's UI thread.
                if (!string.IsNullOrEmpty(_refreshToken))
                    RefreshAuthenticationStateInBackground();

                // This returns false even when a refresh was just started. The result of that
                // refresh shows up on the next check, never on this one.
                return false;
            }
        }

        /// <summary>
        /// Load the persisted session tokens (access + refresh token)
        /// into the cached fields if the cache is empty.
        /// </summary>
        private static void EnsurePersistedTokensLoaded()
        {
            lock (_lock)
            {
                // Double-checked under the lock, so the credential store is read at most once per
                // reload.
                if (_persistedTokensLoaded) return;

                // Access token: only take the persisted one if none is cached
                // yet, and only while it is unexpired. Its payload seeds the
                // user id and the subscription claim.
                if (string.IsNullOrEmpty(_accessToken))
                {
                    var persistedAccess =
                        ObteVio.Auth.CredentialStore.LoadPersistedAccessToken();
                    // An expired persisted access token is ignored entirely. The refresh token
                    // below is still loaded, so a background refresh can restore the session.
                    if (persistedAccess != null && DateTime.UtcNow < persistedAccess.ExpiryUtc)
                    {
                        _accessToken = persistedAccess.Token;
                        _tokenExpiry = persistedAccess.ExpiryUtc;
                        JObject payload =
                            ObteVio.Auth.JwtDecoder.TryReadPayload(persistedAccess.Token);
                        // The user id comes from the token's "sub" claim. It is needed later to
                        // bind the entitlement snapshot.
                        _userId = payload["sub"]?.ToString();
                        var claim = ObteVio.Auth.SubscriptionClaim.Read(payload);
                        // Without a subscription claim the status fields stay null.
                        // HasActiveSubscription then takes the snapshot fallback path.
                        if (claim != null)
                        {
                            _subscriptionStatus = claim.Status;
                            _planType = claim.PlanType;
                            _trialEndsAt = claim.TrialEndsAtUtc;
                        }
                    }
                }

                // The refresh token is loaded whether or not the access token was usable.
                if (string.IsNullOrEmpty(_refreshToken))
                    _refreshToken = ObteVio.Auth.CredentialStore.LoadPersistedRefreshToken();

                // This is set even when the store held nothing, so an empty store is not re-read
                // on every check.
                _persistedTokensLoaded = true;
            }
        }

        /// <summary>
        /// Discard the in-memory cache and re-seed it from the persisted
        /// session tokens. Returns <see cref="IsAuthenticated"/> after the reload.
        /// </summary>
        public static bool ReloadPersistedTokens()
        {
            lock (_lock)
            {
                // Identity, claims and entitlement throttle state are all dropped together. Stale
                // status from the previous session must not survive the reload.
                _accessToken = null;
                _refreshToken = null;
                _tokenExpiry = DateTime.MinValue;
                _userEmail = null;
                _userName = null;
                _userId = null;
                _subscriptionStatus = null;
                _planType = null;
                _trialEndsAt = null;
                _entitlementSnapshot = null;
                _entitlementSnapshotLoaded = false;
                _entitlementPersistedStatus = null;
                _entitlementPersistedAtUtc = DateTime.MinValue;
                // Reset last so the call below re-reads the store. That call takes _lock itself.
                _persistedTokensLoaded = false;
            }

            EnsurePersistedTokensLoaded();
            // This may start a background refresh when only a refresh token was persisted. In that
            // case it returns false.
            return IsAuthenticated;
        }

        /// <summary>
        /// Start a background refresh of the session from the stored refresh
        /// token. At most one refresh runs at a time and the caller is never
        /// blocked; the refreshed session is seen on the next check.
        /// </summary>
        public static void RefreshAuthenticationStateInBackground()
        {
            if (!_persistedTokensLoaded) EnsurePersistedTokensLoaded();
            // With no refresh token there is nothing to refresh, and no task is started.
            if (string.IsNullOrEmpty(_refreshToken)) return;

            lock (_lock)
            {
                // A second caller arriving while a refresh runs returns here instead of starting a
                // duplicate request.
                if (_backgroundRefreshInFlight) return;
                _backgroundRefreshInFlight = true;
            }

            Task.Run(async () =>
            {
                try
                {
                    // _refreshToken is read when the task runs, not when it was scheduled, so a
                    // logout in between leaves a null token here.
                    var usedRefreshToken = _refreshToken;
                    var refresh = await ObteVio.Auth.Auth0Client
                        .RefreshAsync(usedRefreshToken)
                        .ConfigureAwait(false);
                    lock (_lock)
                    {
                        // Applied only while the session that supplied the token is still current.
                        if (usedRefreshToken != null && usedRefreshToken == _refreshToken)
                            ApplyRefreshResult(refresh);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Only the exception type name is sent as the reason.
                        Test1.Telemetry.Telemetry.TrackEvent(
                            "auth_token_refresh_failed",
                            new Dictionary<string, string>
                            {
                                { "command_status", "Failed" },
                                { "reason", ex.GetType().Name } // no raw exception message: may embed diagnostics
                            });
                    }
                    catch { /* best-effort */ }
                }
                finally
                {
                    // The flag is cleared on success and on failure alike, so a later check can
                    // try again.
                    lock (_lock) _backgroundRefreshInFlight = false;
                }
            });
        }

        /// <summary>Access token for API calls.</summary>
        public static string AccessToken { get => _accessToken; }

        /// <summary>Logged-in user's email.</summary>
        public static string UserEmail { get => _userEmail; }

        /// <summary>Display name from token.</summary>
        public static string UserName { get => _userName; }

        /// <summary>Auth0 user ID (sub claim).</summary>
        public static string UserId { get => _userId; }

        /// <summary>Subscription status at last login/refresh, or null if it has never been
        /// observed.</summary>
        public static string SubscriptionStatus { get => _subscriptionStatus; }

        /// <summary>Plan carried by the session claim.</summary>
        public static string PlanType { get => _planType; }

        /// <summary>Trial end from the session claim. Null when unset or never observed.</summary>
        public static DateTime? TrialEndsAt { get => _trialEndsAt; }

        /// <summary>
        /// True when the user is signed in and the subscription status claim (with the
        /// trial end) counts as active. Without a status claim, a background refresh is
        /// started at most every 5 minutes and the persisted entitlement snapshot for
        /// this user decides.
        /// </summary>
        public static bool HasActiveSubscription
        {
            get
            {
                // An unauthenticated session is never active, whatever claims or snapshot remain
                // cached.
                if (!IsAuthenticated) return false;

                // The signed status claim decides when present.
                if (!string.IsNullOrEmpty(_subscriptionStatus))
                {
                    bool active = ObteVio.Auth.SubscriptionGate.IsActive(
                        _subscriptionStatus, _trialEndsAt, DateTime.UtcNow);
                    // This runs on every check while a status claim is present. The throttle
                    // inside keeps store writes to a status change or once every 6 hours.
                    PersistEntitlementSnapshotIfDue(active);
                    if (!active)
                    {
                        try
                        {
                            Test1.Telemetry.Telemetry.TrackEvent(
                                "auth_subscription_denied",
                                new Dictionary<string, string>
                                {
                                    { "command_status", "Failed" },
                                    { "reason", "claim_status_" + _subscriptionStatus }
                                });
                        }
                        catch { }
                    }
                    return active;
                }

                // No status claim: refresh in the background at most every
                // 5 minutes and fall back to the persisted snapshot.
                bool consult = false;
                lock (_lock)
                {
                    // _lastMissingClaimConsultUtc starts at DateTime.MinValue, so the first
                    // missing-claim check consults at once. For example, checks at 0:00, 0:03 and
                    // 0:06 start refreshes at 0:00 and 0:06 only.
                    if (DateTime.UtcNow - _lastMissingClaimConsultUtc > TimeSpan.FromMinutes(5))
                    {
                        _lastMissingClaimConsultUtc = DateTime.UtcNow;
                        consult = true;
                    }
                }
                if (consult) RefreshAuthenticationStateInBackground();

                // The decision rests on the persisted snapshot together with the current user id
                // and time, not on the refresh that may have just started.
                bool grace = ObteVio.Auth.SubscriptionGate.GraceVerdict(
                    LoadEntitlementSnapshotOnce(), _userId, DateTime.UtcNow);
                if (!grace)
                {
                    try
                    {
                        Test1.Telemetry.Telemetry.TrackEvent(
                            "auth_subscription_denied",
                            new Dictionary<string, string>
                            {
                                { "command_status", "Failed" },
                                { "reason", "claim_missing_grace_expired" }
                            });
                    }
                    catch { }
                }
                return grace;
            }
        }

        /// <summary>Lazy one-shot load of the persisted entitlement snapshot.</summary>
        private static ObteVio.Auth.EntitlementSnapshot LoadEntitlementSnapshotOnce()
        {
            // Double-checked load. The volatile flag skips the lock once the store has been read,
            // even when the store returned null.
            if (!_entitlementSnapshotLoaded)
            {
                lock (_lock)
                {
                    if (!_entitlementSnapshotLoaded)
                    {
                        _entitlementSnapshot =
                            ObteVio.Auth.CredentialStore.LoadPersistedEntitlement();
                        _entitlementSnapshotLoaded = true;
                    }
                }
            }
            return _entitlementSnapshot;
        }

        /// <summary>Write the entitlement snapshot bound to the signed-in user
        /// when the status changed or 6 hours have passed since the last write.
        /// An active verdict without a user id, or an inactive verdict, erases
        /// the snapshot instead.</summary>
        private static void PersistEntitlementSnapshotIfDue(bool active)
        {
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                // On the first call after logout or reload the persisted status is null, so any
                // non-null claim counts as a change.
                bool statusChanged = _subscriptionStatus != _entitlementPersistedStatus;
                bool throttleElapsed =
                    now - _entitlementPersistedAtUtc > TimeSpan.FromHours(6);
                // For example, an unchanged status last written 2 hours ago is skipped, while one
                // written 7 hours ago is rewritten.
                if (!(statusChanged || throttleElapsed))
                    return;

                // The stamp and status are recorded before the store call, so the next due time is
                // counted from this attempt.
                _entitlementPersistedAtUtc = now;
                _entitlementPersistedStatus = _subscriptionStatus;
                if (active)
                {
                    // No user id -> no binding. Erase rather than
                    // persist an unbound snapshot.
                    if (string.IsNullOrEmpty(_userId))
                    {
                        _entitlementSnapshot = null;
                        // Marked loaded so the lazy loader does not read the just-cleared store
                        // again.
                        _entitlementSnapshotLoaded = true;
                        ObteVio.Auth.CredentialStore.ClearEntitlement();
                        return;
                    }
                    var snap = new ObteVio.Auth.EntitlementSnapshot(
                        _userId, _subscriptionStatus, _trialEndsAt, now);
                    _entitlementSnapshot = snap;
                    _entitlementSnapshotLoaded = true;
                    ObteVio.Auth.CredentialStore.PersistEntitlement(snap);
                }
                else
                {
                    _entitlementSnapshot = null;
                    _entitlementSnapshotLoaded = true;
                    ObteVio.Auth.CredentialStore.ClearEntitlement();
                }
            }
        }

        /// <summary>Run the interactive sign-in and cache the resulting session.</summary>
        public static async Task<AuthResult> LoginAsync(ProgressSession progress = null)
        {
            // With no progress session the login runs without a loader bridge.
            Auth.IAuthProgress authProgress = progress != null ? new ProgressSessionAuthProgress(progress) : null;
            var r = await Auth.Auth0Client.LoginAsync(authProgress).ConfigureAwait(false);
            if (r.Success)
            {
                ApplyLoginResult(r);
                // Branch tools were not enabled when the plugin loaded but the
                // subscription is now active: tell the user once, on the next
                // idle with an open document, to restart AutoCAD.
                try
                {
                    // This check may itself write the entitlement snapshot for the user who just
                    // signed in.
                    if (!BranchSurfaceGate.Enabled && HasActiveSubscription)
                    {
                        // Declared before assignment so the lambda can unsubscribe itself.
                        EventHandler restartHint = null;
                        restartHint = (sender, args) =>
                        {
                            try
                            {
                                var ed = Autodesk.AutoCAD.ApplicationServices
                                    .Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                                // The handler stays subscribed until a document with an editor
                                // exists, so the hint is written exactly once.
                                if (ed == null) return; // no document yet: retry next idle
                                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle
                                    -= restartHint;
                                ed.WriteMessage("\nRestart AutoCAD to enable Branch tools.");
                            }
                            catch { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= restartHint; }
                        };
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += restartHint;
                    }
                }
                catch { /* best-effort */ }
                // The display name falls back from email to user name to "User".
                return new AuthResult { Success = true, UserEmail = _userEmail ?? _userName ?? "User" };
            }
            // Login failed/cancelled/timed out -> emit login funnel event (non-fatal).
            try { Test1.Telemetry.Telemetry.TrackEvent("auth_seat_rejected", new Dictionary<string,string>{ {"command_status","Failed"}, {"reason", r.Error ?? "unknown"} }); } catch {}
            return new AuthResult { Success = false, Error = r.Error };
        }

        /// <summary>Cancel an in-flight LoginAsync (user clicked X on the loader).</summary>
        public static void CancelLogin()
        {
            Auth.Auth0Client.CancelLogin();
            try { Test1.Telemetry.Telemetry.TrackEvent("auth_login_cancelled", new Dictionary<string,string>{ {"command_status","Partial"} }); } catch {}
        }

        /// <summary>Clear cached tokens and close any pending login.</summary>
        public static Task LogoutAsync()
        {
            // Any in-flight sign-in is cancelled before the cache is cleared.
            CancelLogin();
            lock (_lock)
            {
                _accessToken = null;
                _refreshToken = null;
                _tokenExpiry = DateTime.MinValue;
                _userEmail = null;
                _userName = null;
                _userId = null;
                _subscriptionStatus = null;
                _planType = null;
                _trialEndsAt = null;
                _persistedTokensLoaded = true; // don't re-read after explicit logout
                // The snapshot is bound to the signed-in user; a logged-out
                // state must not carry the previous user's eligibility.
                _entitlementSnapshot = null;
                // Marked loaded so the lazy loader does not restore a snapshot from the store
                // after logout.
                _entitlementSnapshotLoaded = true;
                _entitlementPersistedStatus = null;
                _entitlementPersistedAtUtc = DateTime.MinValue;
            }
            // The credential store is cleared outside _lock, after the in-memory state is already
            // empty.
            ObteVio.Auth.CredentialStore.ClearRefreshToken();
            ObteVio.Auth.CredentialStore.ClearAccessToken();
            ObteVio.Auth.CredentialStore.ClearEntitlement();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Build an HttpClient with the current Bearer token.
        /// </summary>
        public static HttpClient CreateAuthenticatedClient(TimeSpan? timeout = null)
        {
            // This throws rather than waits. IsAuthenticated may start a background refresh, but
            // this call does not see its result.
            if (!IsAuthenticated)
                throw new InvalidOperationException("Not authenticated. Please run LEAFLOGIN first.");
            if (!HasActiveSubscription)
                throw new InvalidOperationException("Active subscription required. Please renew at https://plugin-vendor.example");
            // Timeout defaults to 5 minutes. The caller owns the client and its disposal.
            var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", AccessToken);
            return client;
        }

        /// <summary>Check if a response indicated we need to re-login.</summary>
        public static bool IsAuthError(HttpResponseMessage response)
        {
            // Both 401 and 403 are treated as needing a new sign-in.
            return response.StatusCode == HttpStatusCode.Unauthorized ||
                   response.StatusCode == HttpStatusCode.Forbidden;
        }

        // ---------- internals ----------

        private static void ApplyLoginResult(ObteVio.Auth.Auth0TokenResult r)
        {
            lock (_lock)
            {
                _accessToken = r.AccessToken;
                _tokenExpiry = r.ExpiryUtc;
                // A login result without a refresh token keeps the one already held.
                if (r.RefreshToken != null) _refreshToken = r.RefreshToken;
                _userEmail = r.UserEmail;
                _userName = r.UserName;
                _userId = r.UserId;
                _subscriptionStatus = r.SubscriptionStatus;
                _planType = r.PlanType;
                _trialEndsAt = r.TrialEndsAt;
                _persistedTokensLoaded = true; // don't clobber with the persisted session
            }
        }

        /// <summary>
        /// Apply a background-refresh result: on success commit the new session
        /// under the lock; when the refresh token was rejected, drop it and keep
        /// the cached access token until it expires.
        /// </summary>
        internal static void ApplyRefreshResult(ObteVio.Auth.Auth0TokenResult r)
        {
            lock (_lock)
            {
                if (r.Success)
                {
                    // The whole session is committed under one lock, so readers never see a new
                    // token paired with old claims.
                    _accessToken = r.AccessToken;
                    _tokenExpiry = r.ExpiryUtc;
                    if (r.RefreshToken != null) _refreshToken = r.RefreshToken;
                    // Identity fields keep their old values when the refresh omits them. The
                    // subscription fields below are replaced even when null, which sends
                    // HasActiveSubscription to the missing-claim path.
                    _userEmail = r.UserEmail ?? _userEmail;
                    _userName = r.UserName ?? _userName;
                    _userId = r.UserId ?? _userId;
                    _subscriptionStatus = r.SubscriptionStatus;
                    _planType = r.PlanType;
                    _trialEndsAt = r.TrialEndsAt;
                    _persistedTokensLoaded = true;
                    return;
                }

                // Other failures change nothing. The cached access token stays usable until
                // _tokenExpiry.
                if (r.RefreshTokenCleared)
                {
                    // Without a refresh token, IsAuthenticated stops starting refreshes, and the
                    // session ends when the access token expires.
                    _refreshToken = null;
                    try
                    {
                        Test1.Telemetry.Telemetry.TrackEvent(
                            "auth_token_refresh_failed",
                            new Dictionary<string, string>
                            {
                                { "command_status", "Failed" },
                                { "reason", "refresh_token_rejected" }
                            });
                    }
                    catch { }
                }
            }
        }

    }

    // ---------- Progress bridge ----------
    // Implements the auth-local IAuthProgress over ProgressSession so the async
    // login drives the same modeless loader dialog as other network work.
    internal sealed class ProgressSessionAuthProgress : ObteVio.Auth.IAuthProgress
    {
        /// <summary>
        /// Every member forwards directly to the ProgressSession passed in, so cancellation and
        /// phases come from that session.
        /// </summary>
        private readonly ProgressSession _session;
        public ProgressSessionAuthProgress(ProgressSession session) { _session = session; }

        public void SetPhase(string description, int totalSteps) => _session.SetPhase(description, totalSteps);
        public void SetDetail(string detail) => _session.SetDetail(detail);
        public void SetActionLink(string text, Action handler) => _session.SetActionLink(text, handler);
        public void ClearActionLink() => _session.ClearActionLink();
        public void MarkNetworkRequest(string label = null) => _session.MarkNetworkRequest(label);
        public void MarkNetworkResponse(string label = null) => _session.MarkNetworkResponse(label);
        public void MarkNetworkError(string label = null) => _session.MarkNetworkError(label);
        public System.Threading.CancellationToken CancellationToken => _session.CancellationToken;
        public bool CancelRequested => _session.CancelRequested;
    }

    /// <summary>Outcome returned to LEAFLOGIN caller.</summary>
    public class AuthResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string UserEmail { get; set; }
    }

}
