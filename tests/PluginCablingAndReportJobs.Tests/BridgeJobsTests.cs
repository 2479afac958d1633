/*
 * Drives the web bridge at message level, with no browser. Each message is built as a signed
 * envelope by Signed from a BridgeSession's key and handed, as text, to a transport's TryRead
 * together with a source Uri and a clock value. The first test runs the whole path in order: an
 * unbound transport reads drawing.bind, the identity is stored in the drawing once, a second
 * session's command transport reads a select command from that stored binding, and the host
 * service dispatches it on Idle. The second test pins each refusal reason and the admission's
 * reserve, complete and replay order. The third runs ZALLETOR from a script and inspects the
 * resulting control tree.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using ObteVio.AutoCadWebBridge;
using ObteVio.WebBridge;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>ZALLETOR web palette: what the palette does with the page's messages, without WebView2.</summary>
    public class BridgeJobsTests
    {
        /// <summary>
        /// Serves as each session's allowed origin and as the default source given to TryRead; the
        /// first test shows that a path under it, /studio, still passes.
        /// </summary>
        private static readonly Uri Origin = new Uri("https://app.fernvale-studio.example/");
        /// <summary>
        /// Bind and the command payload reuse these ids, so the identity TryRead returns can be
        /// compared with DrawingId directly.
        /// </summary>
        private static readonly Guid Tenant = Guid.NewGuid(), Project = Guid.NewGuid(), DrawingId = Guid.NewGuid(), Version = Guid.NewGuid();

        /// <summary>
        /// Every session gets the same 32-byte key but two fresh Guid strings, so two sessions
        /// never share their ids.
        /// </summary>
        private static BridgeSession Session() =>
            BridgeSession.Create(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(), Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("N"), Origin.ToString());

        /// <summary>A message as the web page signs it with the session key from the ready.</summary>
        private static string Signed(BridgeSession s, string verb, string fingerprint, string revision, JObject payload, DateTimeOffset now)
        {
            // Each envelope is valid for one minute from the test's clock and carries the
            // session's own origin; verb, fingerprint and revision vary per call so transports can
            // refuse on them.
            var e = new BridgeEnvelope
            {
                ProtocolVersion = BridgeSigner.ProtocolVersion, SessionId = s.SessionId, MessageId = Guid.NewGuid().ToString("D"),
                IssuedAt = now, ExpiresAt = now.AddMinutes(1), Origin = s.AllowedOrigin, Verb = verb,
                DrawingFingerprint = fingerprint, DrawingRevision = revision, Payload = payload,
            };
            // Signing happens before serializing so the text handed to TryRead carries the
            // signature.
            BridgeSigner.Sign(e, s.SessionKey);
            return BridgeSigner.Serialize(e);
        }

        /// <summary>
        /// Exactly these five fields; the refusal test shows one extra key turns the payload into
        /// invalid_binding.
        /// </summary>
        private static JObject Bind(string fp) => new JObject
        {
            ["platformTenantId"] = Tenant.ToString("D"), ["projectId"] = Project.ToString("D"), ["drawingId"] = DrawingId.ToString("D"),
            ["drawingVersionId"] = Version.ToString("D"), ["documentFingerprint"] = fp,
        };

        // First bind of an unbound DWG: the page's signed drawing.bind is read into the platform identity, stored in the
        // drawing once; the bound session then takes a signed select command, which AutoCAD's Idle dispatches into the
        // drawing's pick-first selection and answers with a callback.
        [Fact]
        public void Bridge_BindsDrawingThenDispatchesSelectAtIdle()
        {
            var d = new Drawing();
            var line = d.Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)))[0];
            string fp = DrawingDocumentFingerprint.Create(d.Db);
            // A fingerprint is "sha256:" followed by 64 lower-case hex digits.
            Assert.Matches("^sha256:[0-9a-f]{64}$", fp);
            var now = DateTimeOffset.UtcNow;
            var unbound = Session();
            var binding = new SignedDrawingBindingTransport(unbound, fp, BindingGrantTrust.ForOrigin(Origin));
            // Before anything is read, the ready message announces the transport as unbound.
            Assert.Equal("host_bridge_unbound", (string)binding.Ready(now)["type"]);
            Assert.True(binding.TryRead(Signed(unbound, "drawing.bind", fp, SignedDrawingBindingTransport.UnboundRevision, Bind(fp), now),
                new Uri(Origin, "/studio"), now, out var identity, out string reason), reason);
            // Binding succeeds only on an unbound drawing, so the second attempt with the same
            // identity returns false.
            Assert.True(DrawingPlatformBindingStore.TryBindUnbound(d.Db, identity));
            Assert.False(DrawingPlatformBindingStore.TryBindUnbound(d.Db, identity));
            Assert.Equal(DrawingId, DrawingPlatformBindingStore.Read(d.Db).DrawingId);

            var bound = Session();
            // The command transport is built from what the drawing stored, so the command's ids,
            // fingerprint and revision must match that binding.
            var transport = new SignedHostCommandTransport(bound, DrawingPlatformBindingStore.Read(d.Db));
            var command = new JObject
            {
                ["kind"] = "command", ["contractVersion"] = "leaf.platform.v1alpha1", ["commandId"] = Guid.NewGuid(), ["platformTenantId"] = Tenant,
                ["projectId"] = Project, ["drawingId"] = DrawingId, ["drawingVersionId"] = Version, ["nonce"] = new string('n', 32),
                ["issuedAt"] = now, ["expiresAt"] = now.AddMinutes(1), ["action"] = "select", ["dispatchMode"] = "autocad_idle_document_lock",
                ["payload"] = HostSelectionPayload.Create(new[] { line.Handle.ToString() }),
            };
            // Once bound, the revision sent is the drawing version id rather than UnboundRevision.
            Assert.True(transport.TryRead(Signed(bound, "drawing.focus_objects", fp, Version.ToString("D"), command, now), Origin, now, out var cmd, out reason), reason);

            HostCallback callback = null;
            var service = AutoCadHostBridgeService.Current;
            service.CallbackReady += c => callback = c;
            service.Start();
            service.SetSessionGeneration(7);
            // Submit is accepted here with generation 7, the value just set on the service.
            Assert.True(service.Submit(cmd, fp, 7));
            // The command takes effect when Idle is raised, and the callback is in place by the
            // time Stop returns.
            AcadStandIn.Session.RaiseIdle();
            service.Stop();
            Assert.NotNull(callback);
            Assert.Equal((cmd.CommandId, "applied"), (callback.CommandId, callback.Status));
            Assert.Equal(new[] { line.ObjectId }, d.Doc.Editor.SelectImplied().Value.GetObjectIds());
        }

        // What the binding transport refuses, each with its own reason, and what the admission lets through once.
        [Fact]
        public void Bridge_BindingRefusalsAndAdmission()
        {
            var d = new Drawing();
            string fp = DrawingDocumentFingerprint.Create(d.Db);
            var now = DateTimeOffset.UtcNow;
            var s = Session();
            // Returns only the refusal reason; the revision is always UnboundRevision and the
            // source is Origin unless one is passed.
            string Read(SignedDrawingBindingTransport t, string verb, JObject payload, Uri source = null)
            {
                t.TryRead(Signed(s, verb, fp, SignedDrawingBindingTransport.UnboundRevision, payload, now), source ?? Origin, now, out _, out string why);
                return why;
            }
            var open = new SignedDrawingBindingTransport(s, fp);
            var extra = Bind(fp); extra["name"] = "x";
            // A foreign source is refused with source_origin_mismatch even though the payload is
            // well formed.
            Assert.Equal("source_origin_mismatch", Read(open, "drawing.bind", Bind(fp), new Uri("https://evil.example/")));
            Assert.Equal("invalid_binding", Read(open, "drawing.bind", extra));
            Assert.Equal("unbound_verb_not_allowed", Read(open, "drawing.focus_objects", Bind(fp)));
            // Without a grant trust, drawing.bind_grant is refused as untrusted_origin.
            Assert.Equal("untrusted_origin", Read(open, "drawing.bind_grant", new JObject { ["grant"] = "a.b.c" }));
            // With both flags set, Staging trust refuses a plain drawing.bind and demands a grant.
            Assert.Equal("binding_grant_required", Read(new SignedDrawingBindingTransport(s, fp, BindingGrantTrust.Staging, true, true), "drawing.bind", Bind(fp)));
            Assert.Equal("invalid_segments", Read(new SignedDrawingBindingTransport(s, fp, BindingGrantTrust.Staging), "drawing.bind_grant", new JObject { ["grant"] = "a.b" }));
            // ForOrigin does not accept a host that merely starts with the trusted one; a local
            // loopback origin maps to Staging.
            Assert.Null(BindingGrantTrust.ForOrigin(new Uri("https://app.fernvale-studio.example.evil/")));
            Assert.Same(BindingGrantTrust.Staging, BindingGrantTrust.ForOrigin(new Uri("http://127.0.0.1:5173/")));

            var admission = new DrawingBindAdmission();
            // Before BeginSession, any reservation is refused as session_changed.
            Assert.False(admission.TryReserve("s", "n1", now.AddMinutes(1), now, out _, out string r));
            Assert.Equal("session_changed", r);
            admission.BeginSession("s");
            Assert.True(admission.TryReserve("s", "n1", now.AddMinutes(1), now, out var first, out _));
            // While one reservation is pending, another nonce is refused as
            // binding_prompt_pending.
            Assert.False(admission.TryReserve("s", "n2", now.AddMinutes(1), now, out _, out r));
            Assert.Equal("binding_prompt_pending", r);
            admission.Complete(first);
            // After Complete, reusing the same nonce is a replay.
            Assert.False(admission.TryReserve("s", "n1", now.AddMinutes(1), now, out _, out r));
            Assert.Equal("binding_grant_replay", r);
            // A completed reservation no longer passes Check.
            Assert.Equal("session_changed", admission.Check(first, now));
        }

        // ZALLETOR without WebView2 (as under Mono): the view that cannot start is hidden, so no paint of it reaches
        // user32's BeginPaint (missing here); the Platform tab's label gives the reason, and the browser offer is declined.
        [Fact]
        public void Zalletor_without_webview_hides_the_view_and_shows_why()
        {
            new Drawing();
            AcadStandIn.Session.RegisterCommands(typeof(ZalleTorWebViewPalette).Assembly);
            // The script answers No to the offer to open the system browser.
            AcadStandIn.Session.RunScript(new System.IO.StringReader("ZALLETOR\nclick No\n"));
            // Walks the whole control tree depth-first, because the view control sits somewhere
            // below the palette's form.
            System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control c) =>
                c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
            var control = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                .SelectMany(f => Descendants(f)).OfType<ZalleTorWebViewControl>().Single();
            var status = control.Controls.OfType<System.Windows.Forms.Label>().Single();
            Assert.StartsWith("Leaf Platform WebView2 is unavailable: ", status.Text);
            // Besides the status label the control has exactly one other child, and that view is
            // hidden.
            Assert.False(control.Controls.Cast<System.Windows.Forms.Control>().Single(c => c != status).Visible);
        }
    }
}
