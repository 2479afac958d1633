/*
 * Hosts a WebView2 page from one configured origin inside an AutoCAD palette and runs a signed
 * JSON bridge between that page and the active drawing. Navigation handlers decide which origins
 * may load, hand the native sign-in token to the page, and tear down bridge state whenever the
 * page changes. A hello message from the loaded page triggers a ready message: bound when the
 * drawing already stores a platform identity, unbound when it still needs a user-confirmed
 * binding. Every reset advances a session generation that is forwarded to the host bridge service.
 * Commands go from the page to that service, and callbacks and selection events come back only
 * while a bound transport matches them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ObteVio.WebBridge;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>
    /// Embedded drawing workspace. It hosts only a pinned browser origin, exposes no
    /// native .NET objects, and exchanges one authenticated JSON command channel.
    /// URL scheme and origin allow-listing prevent ordinary web content from becoming
    /// the host or injecting messages from another site.
    /// </summary>
    internal sealed class ZalleTorWebViewControl : UserControl
    {
        /// <summary>
        /// Both values are filled from LEAF_PLATFORM_ORIGIN in the constructor, which throws if
        /// parsing fails, so they are non-null for the control's whole lifetime.
        /// </summary>
        private readonly Uri _platformOrigin;
        private readonly Uri _platformPage;
        private readonly WebView2 _webView = new();
        private readonly Label _status = new();
        /// <summary>
        /// Thirty-two random bytes filled once per control, passed to every BridgeSession.Create,
        /// and zeroed in Dispose.
        /// </summary>
        private readonly byte[] _hostSecret = new byte[32];
        /// <summary>
        /// Non-null only while the active drawing has a persisted identity. Each branch of
        /// BindAndSendReady nulls the other transport, so at most one of the two transports is set.
        /// </summary>
        private ObteVio.WebBridge.SignedHostCommandTransport _transport;
        /// <summary>
        /// Non-null only while an unbound ready is outstanding. While it is set and _transport is
        /// null, every non-hello message is routed to ReceiveBinding.
        /// </summary>
        private ObteVio.WebBridge.SignedDrawingBindingTransport _bindingTransport;

        /// <summary>True when the named environment variable is exactly "1".</summary>
        private static bool NativeSetting(string name) =>
            string.Equals(Environment.GetEnvironmentVariable(name), "1",
                StringComparison.Ordinal);

        /// <summary>When set: advertise the grant handshake and require a
        /// server-verified grant for first binds. Unset, the native prompt flow is
        /// used unchanged.</summary>
        private readonly bool AdvertiseBindingGrant =
            NativeSetting("LEAF_PLATFORM_ADVERTISE_BINDING_GRANT");
        /// <summary>
        /// Both flags are read once, when the control is built, so changing the variables later
        /// only affects new palette instances.
        /// </summary>
        private readonly bool RequireServerBindingGrant =
            NativeSetting("LEAF_PLATFORM_REQUIRE_SERVER_BINDING_GRANT");
        /// <summary>
        /// Identity-provider origin: navigation to it is allowed, and it is used to recognise the
        /// login-start and logout URLs.
        /// </summary>
        private readonly Uri _authOrigin = new("https://identity.example");
        /// <summary>
        /// The document the unbound ready was issued for. ReceiveBinding refuses to bind if the
        /// active document is no longer this one.
        /// </summary>
        private Document _bindingDocument;
        /// <summary>
        /// Tracks at most the admitted binding session. AdvanceSessionGeneration calls
        /// BeginSession(null), so every reset drops the admitted session.
        /// </summary>
        private readonly DrawingBindAdmission _bindAdmission = new();
        /// <summary>
        /// Guards OnLoad so a second Load event does not create a second browser environment.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set only by a valid hello and cleared by ClearBridgePage. It is passed to ShouldBind, so
        /// no ready is sent to a page that has not said hello.
        /// </summary>
        private bool _helloSeen;
        /// <summary>
        /// Written only through Interlocked.Increment and read through Interlocked.Read. Snapshots
        /// taken when a message arrives are compared later to detect a reset in between.
        /// </summary>
        private long _sessionGeneration;
        /// <summary>
        /// Fingerprint of the persisted identity while bound, otherwise null. It is sent with every
        /// submitted command so the host can match the command to the drawing.
        /// </summary>
        private string _documentFingerprint;
        /// <summary>
        /// Ensures only the first ready of this control's lifetime reaches telemetry.
        /// </summary>
        private bool _readyTracked;

        /// <summary>
        /// Origin validation runs before any event subscription, so a failed construction leaves no
        /// handler attached to the service or the document manager.
        /// </summary>
        public ZalleTorWebViewControl()
        {
            if (!TryPlatformOrigin(out _platformOrigin, out _platformPage))
                throw new InvalidOperationException("LEAF_PLATFORM_ORIGIN is invalid");
            // The secret is generated before any session can be created from it.
            RandomNumberGenerator.Create().GetBytes(_hostSecret);
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(11, 11, 13);
            _webView.Dock = DockStyle.Fill;
            _status.Dock = DockStyle.Top;
            _status.Height = 34;
            _status.Padding = new Padding(10, 9, 10, 0);
            _status.ForeColor = Color.FromArgb(166, 180, 190);
            _status.BackColor = Color.FromArgb(17, 17, 19);
            _status.Text = "Starting secure Leaf Platform session...";
            // Adding the Fill view before the Top label places the view first in the z-order, so
            // WinForms docks the label first and the view takes the space left below it.
            Controls.Add(_webView);
            Controls.Add(_status);
            Load += OnLoad;
            // These service events can fire at any time; the handlers act only while _transport
            // matches the event.
            AutoCadHostBridgeService.Current.CallbackReady += OnCallback;
            AutoCadHostBridgeService.Current.SelectionChanged += OnSelection;
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        }

        /// <summary>
        /// Uses async void as an event handler, so every failure is caught here rather than
        /// propagated.
        /// </summary>
        private async void OnLoad(object sender, EventArgs eventArgs)
        {
            // Does nothing in the designer and nothing after the first run.
            if (_initialized || DesignMode) return;
            _initialized = true;
            try
            {
                // The per-user folder holds the WebView2 profile, so the page's localStorage,
                // which the token handoff writes to, persists across palette sessions.
                string userData = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ObteVio", "WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null, userDataFolder: userData);
                await _webView.EnsureCoreWebView2Async(environment);
                // DevTools are enabled only when the variable is exactly "1", the same rule as
                // NativeSetting.
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = string.Equals(
                    Environment.GetEnvironmentVariable("LEAF_PLATFORM_WEBVIEW_DEVTOOLS"), "1",
                    StringComparison.Ordinal);
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // The handlers are attached before Source is set, so even the first navigation
                // passes through the origin gate.
                _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _webView.CoreWebView2.ProcessFailed += OnProcessFailed;
                _webView.Source = _platformPage;
            }
            catch (Exception ex)
            {
                // Any failure while creating the environment or attaching handlers hides the view
                // and offers the external browser instead.
                TrackBridgePhase("webview_init_failed");
                _webView.Visible = false;
                _status.Text = "Leaf Platform WebView2 is unavailable: " + ex.Message;
                OfferSystemBrowserFallback();
            }
        }

        /// <summary>
        /// Offers to open the platform page in the default browser. That page has no
        /// drawing bridge, so it can sign in but cannot connect a DWG.
        /// </summary>
        private void OfferSystemBrowserFallback()
        {
            // Returns unless the user picks Yes; Yes is also the default button.
            if (MessageBox.Show(this,
                    "The in-palette view needs the Microsoft Edge WebView2 Runtime. Open QuavaVik Studio in your default browser instead? Drawing connection works only inside AutoCAD.",
                    "Leaf Platform", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            try
            {
                // UseShellExecute opens the URL with the system's default handler instead of
                // trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _platformPage.ToString(), UseShellExecute = true
                });
                _status.Text = "QuavaVik Studio opened in your default browser. " +
                    "Install the WebView2 Runtime to connect drawings from AutoCAD.";
            }
            catch (Exception ex)
            {
                _status.Text = "Could not open the default browser: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns null when the probe throws, and that null endpoint is passed on to Ready
        /// unchanged.
        /// </summary>
        private static BridgeHostEndpoint ResolveBridgeEndpoint()
        {
            try
            {
                // The endpoint of the AutoCAD process that owns this palette.
                return BridgeHostEndpointProbe.FindForProcess(
                    System.Diagnostics.Process.GetCurrentProcess().Id);
            }
            catch (Exception)
            {
                return null;   // "unknown" is honest; a guess is not
            }
        }

        /// <summary>
        /// Intercepts the identity provider's universal-login navigation and runs the
        /// host sign-in handoff instead, records sign-outs, and blocks navigation
        /// outside the platform and identity origins.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // A login start is cancelled and replaced by the native sign-in. BeginInvoke defers
            // the async work until this handler has returned.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri target)
                && PlatformHostTokenHandoff.IsUniversalLoginStart(target, _authOrigin))
            {
                args.Cancel = true;
                BeginInvoke(new Action(() => RunHostSignIn(explicitRequest: true)));
                return;
            }
            // The pinned origin stops being a trusted host the instant the user signs
            // out. Recorded at navigation START, before any new document can finish
            // loading, and cleared again only by a successful handoff.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri loggedOutTarget)
                && PlatformHostTokenHandoff.IsLogout(loggedOutTarget, _authOrigin))
            {
                _pageSignedOut = true;
            }
            // Every navigation that gets past the login intercept clears bridge state, even one
            // that is then blocked. No transport or binding survives a page change.
            ClearBridgePage();
            // The only allowed targets are exactly about:blank, the platform origin and the
            // identity origin; anything unparsable is blocked.
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri requested) ||
                !NavigationAllowed(requested))
            {
                args.Cancel = true;
                _status.Text = "Blocked navigation outside the Leaf Platform sign-in boundary.";
                return;
            }
            _status.Text = SameOrigin(requested, _platformOrigin)
                ? "Loading authenticated Leaf Platform..."
                : "Completing Leaf sign-in...";
        }

        /// <summary>
        /// Set by a logout navigation and cleared only in RunHostSignIn after the page reports
        /// "stored".
        /// </summary>
        private bool _pageSignedOut;

        /// <summary>Called after the platform fully loads. Unless signed out after a
        /// logout, the native LEAFLOGIN token is handed to the page through
        /// localStorage, then the page is loaded once more so it adopts the session.</summary>
        private void OnNavigationCompleted(object sender,
            CoreWebView2NavigationCompletedEventArgs args)
        {
            // A failed load, or a loaded page that PellaLinGate does not accept as the bridge
            // page, leaves the bridge cleared.
            if (!args.IsSuccess ||
                !Uri.TryCreate(_webView.Source?.ToString(), UriKind.Absolute, out Uri current)
                || !PellaLinGate.IsBridgePage(_platformOrigin, current))
            {
                ClearBridgePage();
                return;
            }
            // The automatic handoff runs with explicitRequest false, so its refusals stay out of
            // the status bar.
            if (!_pageSignedOut) RunHostSignIn(explicitRequest: false);
        }

        /// <summary>
        /// Hash of the last token stored in the page. It is given to Decide on each run and
        /// replaced only after a "stored" result.
        /// </summary>
        private string _lastHandoffHash;
        /// <summary>
        /// Re-entry guard, because sign-in awaits the browser and the login flow; it is always
        /// released in finally.
        /// </summary>
        private bool _hostSignInInFlight;

        /// <summary>
        /// Steps: Decide returns "skip" (stop), "login" (run native login first) or another value
        /// (continue); Evaluate must answer "accepted"; the store script must return "stored". The
        /// final Navigate reloads the page, which clears the bridge in NavigationStarting and calls
        /// this method again from NavigationCompleted with the new hash.
        /// </summary>
        private async void RunHostSignIn(bool explicitRequest)
        {
            // Returns early when sign-in is already running, the control is gone or the browser is
            // not ready.
            if (_hostSignInInFlight || IsDisposed || _webView.CoreWebView2 == null) return;
            // Hosts the handoff does not accept get a status message only when the user asked
            // explicitly.
            if (!PlatformHostTokenHandoff.OriginAccepts(_platformOrigin))
            {
                if (explicitRequest)
                    _status.Text = "Sign-in handoff is available only on QuavaVik Studio hosts.";
                return;
            }
            _hostSignInInFlight = true;
            try
            {
                // The token is null when the native session is not authenticated, and Decide
                // receives it that way.
                string token = Auth0Service.IsAuthenticated
                    ? Auth0Service.AccessToken : null;
                string decision = PlatformHostTokenHandoff.Decide(
                    token, _lastHandoffHash, explicitRequest, DateTimeOffset.UtcNow);
                if (decision == "skip") return;
                if (decision == "login")
                {
                    _status.Text = "Sign in with LEAFLOGIN in your web browser to continue...";
                    // The control may be disposed, or its browser gone, while the login awaits, so
                    // both are checked again before touching the view.
                    AuthResult login = await Auth0Service.LoginAsync(null);
                    if (IsDisposed || _webView.CoreWebView2 == null) return;
                    if (!login.Success)
                    {
                        TrackBridgePhase("host_signin_failed");
                        _status.Text = "Sign-in did not complete. Choose Sign in to try again, or run LEAFLOGIN.";
                        return;
                    }
                    token = Auth0Service.AccessToken;
                }
                // Any value other than "accepted" becomes part of the telemetry phase name, for
                // example host_signin_refused_ followed by that value.
                string refusal = PlatformHostTokenHandoff.Evaluate(token, DateTimeOffset.UtcNow);
                if (refusal != "accepted")
                {
                    TrackBridgePhase("host_signin_refused_" + refusal);
                    if (explicitRequest)
                        _status.Text = "This LEAFLOGIN session cannot sign in to QuavaVik Studio. "
                            + "Run LEAFLOGOUT, then LEAFLOGIN.";
                    return;
                }
                // ExecuteScriptAsync returns the script result as JSON, so a string result arrives
                // with its quotes, hence the comparison with "\"stored\"".
                string result = await _webView.CoreWebView2.ExecuteScriptAsync(
                    PlatformHostTokenHandoff.BuildStoreScript(_platformOrigin, token, explicitRequest));
                if (IsDisposed || _webView.CoreWebView2 == null) return;
                if (result != "\"stored\"")
                {
                    // A "present" result is never reported in the status bar, even on an explicit
                    // request.
                    if (explicitRequest && result != "\"present\"")
                        _status.Text = "Could not hand the LEAFLOGIN session to the palette. Reopen ZALLETOR.";
                    return;
                }
                _lastHandoffHash = PlatformHostTokenHandoff.Hash(token);
                _pageSignedOut = false;   // a deliberate LEAFLOGIN re-arms the handoff
                TrackBridgePhase(explicitRequest ? "host_signin_handoff" : "host_session_handoff");
                _status.Text = "Signed in with your LEAFLOGIN session.";
                // Reloading makes the page adopt the stored session; see the re-entry path
                // described above.
                _webView.CoreWebView2.Navigate(_platformPage.ToString());
            }
            catch (Exception ex)
            {
                // Only the exception type name is recorded, never its message.
                TrackBridgePhase("host_signin_error_" + ex.GetType().Name);
                if (explicitRequest)
                    _status.Text = "Sign-in handoff failed. Run LEAFLOGIN, then reopen ZALLETOR.";
            }
            finally { _hostSignInInFlight = false; }
        }

        /// <summary>
        /// Resets every piece of bridge state. Advancing the generation first drops bind admission
        /// and tells the host service about the new generation before the transports are released.
        /// </summary>
        private void ClearBridgePage()
        {
            AdvanceSessionGeneration();
            _documentFingerprint = null;
            _helloSeen = false;
            _transport = null;
            _bindingTransport = null;
            _bindingDocument = null;
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Messages are ignored unless PellaLinGate accepts both the message source and the
            // view's current source.
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out Uri source) ||
                !PellaLinGate.IsBridgeMessage(_platformOrigin, source, _webView.Source))
                return;
            string message = args.WebMessageAsJson;
            // Hello is checked before any transport, so each valid hello starts a fresh session
            // and ready, replacing the previous one.
            if (IsHello(message))
            {
                _helloSeen = true;
                BindAndSendReady();
                return;
            }
            // While unbound, every non-hello message is treated as a binding attempt.
            if (_transport == null && _bindingTransport != null)
            {
                ReceiveBinding(message, source);
                return;
            }
            HostCommand command = null;
            // Generation and fingerprint are captured at receipt and passed to Submit, so the host
            // can reject a command whose session has since advanced.
            long senderGeneration = Interlocked.Read(ref _sessionGeneration);
            string senderFingerprint = _documentFingerprint;
            // This default stands when there is no transport; TryRead overwrites it otherwise.
            string rejection = "unbound_session";
            if (_transport == null ||
                !_transport.TryRead(message, source, DateTimeOffset.UtcNow, out command, out rejection))
            {
                _status.Text = "Rejected browser host message: " + (rejection ?? "unbound_session");
                return;
            }
            if (!AutoCadHostBridgeService.Current.Submit(command, senderFingerprint, senderGeneration))
            {
                _status.Text = "The AutoCAD host rejected the command before dispatch.";
                return;
            }
            _status.Text = "Command authenticated; waiting for AutoCAD Idle dispatch...";
        }

        /// <summary>
        /// Ends in one of four states: cleared (no browser, wrong page or no hello), reset with a
        /// hint (no DWG open), unbound ready (no stored identity), or bound ready.
        /// </summary>
        private void BindAndSendReady()
        {
            if (_webView.CoreWebView2 == null ||
                // Bind what is actually loaded, not the navigation event's intended target.
                !Uri.TryCreate(_webView.Source?.ToString(), UriKind.Absolute, out Uri current) ||
                !PellaLinGate.ShouldBind(_platformOrigin, current, _helloSeen))
            {
                ClearBridgePage();
                return;
            }
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                // Same reset as ClearBridgePage, except _helloSeen is kept, so a later document
                // activation can still bind without a new hello.
                AdvanceSessionGeneration();
                _documentFingerprint = null;
                _transport = null;
                _bindingTransport = null;
                _bindingDocument = null;
                _status.Text = "Open a DWG before connecting Leaf Platform.";
                return;
            }
            // A null result means the drawing has no stored identity yet and takes the unbound
            // path.
            HostDocumentIdentity persisted = DrawingPlatformBindingStore.Read(document.Database);
            if (persisted is null)
            {
                _transport = null;
                _bindingDocument = document;
                // The draft fingerprint goes into the binding transport; ReceiveBinding recomputes
                // it under lock so that a drawing changed in between is detected.
                string draft = DrawingDocumentFingerprint.Create(document.Database);
                // Each ready gets a fresh session id and a fresh 32-byte random value,
                // Base64-encoded.
                BridgeSession unboundSession = BridgeSession.Create(
                    _hostSecret, Guid.NewGuid().ToString("D"),
                    Convert.ToBase64String(RandomBytes(32)), _platformOrigin.ToString());
                AdvanceSessionGeneration();
                _documentFingerprint = null;
                _bindingTransport = new SignedDrawingBindingTransport(unboundSession, draft,
                    BindingGrantTrust.ForOrigin(_platformOrigin), AdvertiseBindingGrant,
                    RequireServerBindingGrant);
                // BeginSession must follow AdvanceSessionGeneration; in the opposite order the
                // advance would reset the admitted session to null.
                _bindAdmission.BeginSession(unboundSession.SessionId);
                AutoCadHostBridgeService.Current.BeginSelectionSession();
                // Only the unbound ready is posted here; no command transport exists until a
                // binding succeeds.
                _webView.CoreWebView2.PostWebMessageAsJson(
                    _bindingTransport.Ready(DateTimeOffset.UtcNow).ToString(Newtonsoft.Json.Formatting.None));
                TrackReady("ready_unbound");
                _status.Text = "This DWG is not connected. Choose a Leaf drawing in the web surface to connect it.";
                return;
            }
            _bindingTransport = null;
            _bindingDocument = null;
            // The bound path also builds a fresh session, so a re-sent ready never reuses an
            // earlier session id.
            BridgeSession session = BridgeSession.Create(_hostSecret, Guid.NewGuid().ToString("D"),
                Convert.ToBase64String(RandomBytes(32)), _platformOrigin.ToString());
            AdvanceSessionGeneration();
            _documentFingerprint = persisted.DocumentFingerprint;
            _transport = new SignedHostCommandTransport(session, persisted);
            HostSyncCursor cursor;
            // The sync cursor is read under a document lock.
            using (document.LockDocument())
                cursor = new AutoCadHostCommandTarget(document).ReadCursor();
            JObject ready = _transport.Ready(DateTimeOffset.UtcNow, ResolveBridgeEndpoint());
            // syncCursor is added only when a store id exists; otherwise the ready carries no
            // cursor at all.
            if (!string.IsNullOrEmpty(cursor?.DrawingStoreId))
            {
                ready["syncCursor"] = new JObject
                {
                    ["drawingStoreId"] = cursor.DrawingStoreId,
                    ["version"] = cursor.Version
                };
            }
            _webView.CoreWebView2.PostWebMessageAsJson(
                ready.ToString(Newtonsoft.Json.Formatting.None));
            TrackReady("ready_bound");
            AutoCadHostBridgeService.Current.BeginSelectionSession();
            _status.Text = "Secure AutoCAD bridge connected.";
        }

        /// <summary>
        /// Called on every reset.
        /// </summary>
        private void AdvanceSessionGeneration()
        {
            _bindAdmission.BeginSession(null);
            // Increment returns the new value, for example 4 becoming 5, and that value is handed
            // straight to the host service.
            AutoCadHostBridgeService.Current.SetSessionGeneration(Interlocked.Increment(ref _sessionGeneration));
        }

        private static void TrackBridgePhase(string phase)
        {
            Test1.Telemetry.Telemetry.TrackEvent("ZALLETOR_BRIDGE",
                new Dictionary<string, string> { ["phase"] = phase });
        }

        /// <summary>
        /// Keeps telemetry at one ready event per control, whichever ready comes first.
        /// </summary>
        private void TrackReady(string phase)
        {
            if (_readyTracked) return;
            _readyTracked = true;
            TrackBridgePhase(phase);
        }

        /// <summary>
        /// Authenticates a binding message against the exact signed ready it claims,
        /// seats admission before touching the document, then asks the native side a
        /// second time before the only bind write. Every silent or ambiguous path
        /// fails closed on purpose, but each one names itself for the activity log.
        /// </summary>
        private void ReceiveBinding(string json, Uri source)
        {
            HostDocumentIdentity identity = null;
            VerifiedBindingGrant grant = null;
            DateTimeOffset readyAt = default;
            string rejection = null;
            DrawingBindAdmission.Reservation reservation = default;
            // Fields are copied first because a document activation during the modal prompt can
            // reset them; all later checks compare against these copies.
            SignedDrawingBindingTransport bindingTransport = _bindingTransport;
            Document readySourceDocument = _bindingDocument;
            long readySourceGeneration = Interlocked.Read(ref _sessionGeneration);
            // When the binding context is gone or the active document has changed, any outstanding
            // binding is refused and a fresh ready is sent for the current state.
            if (bindingTransport is null ||
                readySourceDocument is null ||
                readySourceDocument != Application.DocumentManager.MdiActiveDocument)
            {
                if (bindingTransport != null)
                    SendBindingResult(bindingTransport, accepted: false,
                        reason: "active_document_changed");
                _status.Text = BindingFailureMessage("active_document_changed");
                BindAndSendReady();
                return;
            }
            if (!bindingTransport.TryRead(json, source, DateTimeOffset.UtcNow, out identity,
                    out grant, out readyAt, out rejection))
            {
                SendBindingResult(bindingTransport, accepted: false,
                    reason: rejection ?? "invalid_binding");
                _status.Text = BindingFailureMessage(rejection);
                return;
            }
            DrawingBindAdmission admission = _bindAdmission;
            string admittedSession = bindingTransport.SessionId;
            // A grantless bind gets a new GUID as its nonce, so it never reuses a grant nonce.
            string nonce = grant?.Nonce ?? Guid.NewGuid().ToString("D");
            // Admission is reserved before any prompt or document access; a refusal here, such as
            // a prompt already pending, stops the bind.
            if (!admission.TryReserve(admittedSession, nonce, readyAt, DateTimeOffset.UtcNow,
                    out reservation, out rejection))
            {
                SendBindingResult(bindingTransport, accepted: false, reason: rejection);
                _status.Text = BindingFailureMessage(rejection);
                return;
            }

            bool bound = false;
            try
            {
                DialogResult result;
                if (grant != null)
                {
                    BindingGrantPromptModel prompt = BindingGrantPrompt.Build(
                        Path.GetFileName(readySourceDocument.Name), grant.WorkspaceName,
                        grant.ProjectName, grant.DrawingName, grant.VersionName,
                        grant.PlatformTenantId, grant.ProjectId, grant.DrawingId,
                        grant.DrawingVersionId);
                    using BindingGrantDialog dialog = new BindingGrantDialog(prompt);
                    // Every 200 ms the timer asks admission about the reservation and closes the
                    // dialog as No once Check returns a reason.
                    using var closer = new System.Windows.Forms.Timer { Interval = 200 };
                    closer.Tick += (sender, args) =>
                    {
                        if (admission.Check(reservation, DateTimeOffset.UtcNow) != null)
                        {
                            dialog.DialogResult = DialogResult.No;
                            dialog.Close();
                        }
                    };
                    closer.Start();
                    result = dialog.ShowDialog(this);
                }
                else
                {
                    // Grantless confirmation shows the raw identifiers and defaults to No.
                    result = MessageBox.Show(this,
                        "Connect this DWG to the selected Leaf drawing?\n\n" +
                        "Project: " + identity.ProjectId.ToString("D") + "\n" +
                        "Drawing: " + identity.DrawingId.ToString("D") + "\n" +
                        "Version: " + identity.DrawingVersionId.ToString("D") + "\n\n" +
                        "The connection is stored in the DWG and cannot be replaced by the web surface.",
                        "Connect DWG to Leaf Platform",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                }
                // A reason from admission takes precedence over the user's answer; a user answer
                // other than Yes becomes "user_declined" only when admission still allows the
                // bind.
                rejection = admission.Check(reservation, DateTimeOffset.UtcNow);
                if (rejection == null && result != DialogResult.Yes) rejection = "user_declined";
                if (rejection == null)
                {
                    // Under the lock the fingerprint is recomputed, and DrawingBindRecheck
                    // compares admission, the generation snapshot with the current generation (for
                    // example 7 against 8 after an activation), the active document and both
                    // fingerprints.
                    using (readySourceDocument.LockDocument())
                    {
                        string draftFingerprint =
                            DrawingDocumentFingerprint.Create(readySourceDocument.Database);
                        rejection = DrawingBindRecheck.Check(
                            admission.Check(reservation, DateTimeOffset.UtcNow),
                            readySourceGeneration,
                            Interlocked.Read(ref _sessionGeneration),
                            readySourceDocument == Application.DocumentManager.MdiActiveDocument,
                            identity.DocumentFingerprint,
                            draftFingerprint);
                        if (rejection == null)
                        {
                            // The write happens only here. It fails when the drawing already holds
                            // an identity, which is reported as "drawing_already_bound".
                            bound = DrawingPlatformBindingStore.TryBindUnbound(
                                readySourceDocument.Database, identity);
                            if (!bound) rejection = "drawing_already_bound";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the prompt, the lock or the write lands here with bound still
                // false.
                rejection = "binding_write_failed";
            }
            finally
            {
                // The reservation is released on every path, including exceptions.
                admission.Complete(reservation);
            }
            if (!bound)
            {
                SendBindingResult(bindingTransport, accepted: false, reason: rejection);
                _status.Text = BindingFailureMessage(rejection);
                return;
            }
            SendBindingResult(bindingTransport, accepted: true, reason: "bound");
            _status.Text = "DWG connected to the canonical Leaf drawing.";
            // Sending a new ready re-reads the stored identity, so the session moves to the bound
            // path.
            BindAndSendReady();
        }

        /// <summary>Actionable guidance per binding rejection.</summary>
        private static string BindingFailureMessage(string reason)
        {
            // Reasons not listed here, including null, fall to the generic access message.
            switch (reason)
            {
                case "expired":
                case "invalid_lifetime":
                    return "Drawing authorization expired. Choose Connect drawing again for a fresh authorization.";
                case "session_mismatch":
                case "active_document_changed":
                case "session_changed":
                case "fingerprint_mismatch":
                    return "The active drawing or connection changed. Select the intended DWG and connect again.";
                case "binding_grant_required":
                    return "This connection requires server authorization. Reload or update QuavaVik Studio, then connect again.";
                case "unknown_key":
                    return "Update the Leaf AutoCAD plugin to verify this drawing authorization, then connect again.";
                case "user_declined":
                    return "Drawing connection cancelled. No DWG identity was changed.";
                case "binding_prompt_pending":
                    return "Finish the open drawing confirmation before connecting another drawing.";
                case "binding_grant_replay":
                case "idempotent_replay":
                    return "This drawing request was already used. Choose Connect drawing again for a fresh authorization.";
                case "binding_write_failed":
                    return "Could not store the drawing connection. Check that the DWG is writable, then connect again.";
                default:
                    return "Drawing authorization was denied. Check your project access in QuavaVik Studio, then connect again.";
            }
        }

        private void SendBindingResult(SignedDrawingBindingTransport transport, bool accepted, string reason)
        {
            // Results are dropped silently when the browser is gone.
            if (_webView.CoreWebView2 == null) return;
            _webView.CoreWebView2.PostWebMessageAsJson(
                BridgeSigner.Serialize(transport.CreateResult(accepted, reason, DateTimeOffset.UtcNow)));
        }

        /// <summary>
        /// Acts only on callbacks that match the bound transport. An applied export is sent first;
        /// if that send fails, the command is invalidated and the callback is turned into a
        /// rejection. Export bytes are cleared in every case before the callback itself is sent.
        /// </summary>
        private void OnCallback(HostCallback callback)
        {
            if (_transport?.Matches(callback) == true)
            {
                try
                {
                    if (callback.Status == "applied" && callback.ExportBytes is not null)
                        SendEvent("drawing.dxf_export",
                            HostDxfExportMessage.Create(callback));
                }
                catch (Exception)
                {
                    AutoCadHostBridgeService.Current.InvalidateCommand(callback.CommandId);
                    callback.Status = "rejected";
                    callback.Reason = "export_delivery_failed";
                }
                finally
                {
                    callback.ExportBytes = null;
                }
                SendEvent("host.callback", callback);
            }
        }

        /// <summary>
        /// Selection events are forwarded only while the bound transport matches them.
        /// </summary>
        private void OnSelection(HostSelectionEvent selection)
        {
            if (_transport?.Matches(selection) == true)
                SendEvent("drawing.selection_changed", selection);
        }

        /// <summary>
        /// Activating any document resets the bridge at once, so a command from the previous
        /// drawing cannot continue, and then tries to bind again.
        /// </summary>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs eventArgs)
        {
            AdvanceSessionGeneration();
            _documentFingerprint = null;
            _transport = null;
            _bindingTransport = null;
            _bindingDocument = null;
            // Rebind once the loaded platform origin is still active. A host command
            // cannot disappear or continue on the previous drawing across this boundary.
            if (IsDisposed) return;
            // The rebind runs on the UI thread; BeginInvoke is used when the event arrives from
            // another thread.
            if (InvokeRequired) BeginInvoke(new Action(BindAndSendReady));
            else BindAndSendReady();
        }

        private void SendEvent(string verb, object payload)
        {
            // Enqueue the exact canonical JSON on the WebView2 dispatcher thread.
            if (_transport == null || IsDisposed || _webView.CoreWebView2 == null) return;
            // Invoke blocks the calling thread until the event has been posted.
            if (InvokeRequired) Invoke(new Action(DispatchEvent));
            else DispatchEvent();

            void DispatchEvent()
            {
                // The checks are repeated because state can change between the call and the
                // marshalled run.
                if (_transport == null || IsDisposed || _webView.CoreWebView2 == null) return;
                BridgeEnvelope envelope = _transport.CreateEvent(verb, payload, DateTimeOffset.UtcNow);
                _webView.CoreWebView2.PostWebMessageAsJson(BridgeSigner.Serialize(envelope));
                // Only host callbacks update the status bar.
                if (verb == "host.callback" && payload is HostCallback callback)
                    _status.Text = callback.StatusText();
            }
        }

        /// <summary>
        /// Every process failure clears the bridge, but only a render-process exit triggers an
        /// automatic reload.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            ClearBridgePage();
            _status.Text = "Leaf Platform renderer disconnected; reloading secure session...";
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                BeginInvoke(new Action(() => _webView.Reload()));
        }

        /// <summary>
        /// Releases every subscription taken in the constructor and OnLoad, then zeroes the host
        /// secret.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearBridgePage();
                AutoCadHostBridgeService.Current.CallbackReady -= OnCallback;
                AutoCadHostBridgeService.Current.SelectionChanged -= OnSelection;
                Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                if (_webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    _webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    _webView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                }
                CryptographicOperations.ZeroMemory(_hostSecret);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// about:blank is accepted only as an exact, case-insensitive match of the original string.
        /// </summary>
        private bool NavigationAllowed(Uri target) =>
            (target.Scheme == "about" && string.Equals(target.OriginalString, "about:blank", StringComparison.OrdinalIgnoreCase)) ||
            SameOrigin(target, _platformOrigin) || SameOrigin(target, _authOrigin);

        /// <summary>
        /// Exactly two properties are required, so
        /// {"kind":"host_bridge_hello","contractVersion":"leaf.platform.v1alpha1"} qualifies but
        /// the same object with any extra field does not. Input that is not a JSON object makes
        /// Parse throw and returns false.
        /// </summary>
        private static bool IsHello(string json)
        {
            try
            {
                JObject value = JObject.Parse(json);
                return value.Properties().Count() == 2 &&
                    value.Value<string>("kind") == "host_bridge_hello" &&
                    value.Value<string>("contractVersion") == "leaf.platform.v1alpha1";
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        private static bool SameOrigin(Uri left, Uri right) =>
            PellaLinGate.SameOrigin(left, right);

        private static bool TryPlatformOrigin(out Uri origin, out Uri page) =>
            PellaLinGate.TryPlatformOrigin(
                Environment.GetEnvironmentVariable("LEAF_PLATFORM_ORIGIN"), out origin, out page);

        /// <summary>
        /// Returns a new buffer of the requested length, filled by a cryptographic random
        /// generator.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            RandomNumberGenerator.Create().GetBytes(bytes);
            return bytes;
        }
    }
}
