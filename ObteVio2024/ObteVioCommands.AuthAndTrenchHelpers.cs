/*
 * Gates commands on sign-in and subscription state, runs the login flow and the LEAFCOMBINERAUTO
 * command, and provides geometry helpers for trench routing around panel groups. Both command
 * entry points set Telemetry.CurrentCommand on entry and clear it in a finally block. They report
 * results through CommandOutcomeReporter, and the combiner command checks checkAuthentication
 * before doing any work. TryGetTrenchPanelGroupOutline reads a block definition and hands its
 * boundary or extents to ExtractTrenchBlockOutline, which places the points in model space.
 * ComputeCentroid and ProjectToPolyline are pure 2D helpers. PanelGroupsSolveAsyncCmd turns a
 * failed solve into user messages and a failure event. CommandsResources lazily loads localized
 * strings from the embedded "ObteVio.Commands" resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Autodesk.AutoCAD.Colors;
using Test1.Telemetry;
using System.Reflection;
using ObteVio.Palette;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using ObteVio.Palette.Steps;
using ObteVio.Routing;
using Point2d = ObteVio.Routing.Point2d;
namespace ObteVio
{
    // Official ObteVio commands (LEAF* prefix)
    public partial class ObteVioCommands
    {
        // AutoCAD Color Index values for electrical zones.
        private static readonly int[] ElectricalZoneCommandColors = new int[]
        {
            1,   // Red
            3,   // Green
            5,   // Blue
            4,   // Cyan
            6,   // Magenta
            2,   // Yellow
            30,  // Orange-ish
            210, // Purple
            140, // Teal
            200  // Pink/Lavender
        };

        // Helper method to check if user is authenticated and has active subscription.
        private bool checkAuthentication()
        {
            // Checks run in a fixed order: sign-in first, then subscription. The method returns
            // true only when both pass, and callers stop their command on false. The active
            // document is used without a null check.
            var doc = Application.DocumentManager.MdiActiveDocument;

            // When not signed in, the method returns false whatever the user picks in the dialog,
            // so the current command still stops even when a login is queued.
            if (!Auth0Service.IsAuthenticated)
            {
                doc.Editor.WriteMessage("\n✗ Not authenticated. Run LEAFLOGIN to login.\n");
                using (var dlg = new AuthSignInRequiredDialog())
                {
                    // On OK, the two leading escape characters cancel any command in progress, and
                    // then LEAFLOGIN is queued. It runs only after the current command returns,
                    // with the document activated and command echo off.
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        doc.SendStringToExecute("\x1B\x1BLEAFLOGIN\n", true, false, false);
                }
                return false;
            }

            // Reached only when signed in. The failure outcome is labelled with the current
            // telemetry command, or "Command" when none is set.
            if (!Auth0Service.HasActiveSubscription)
            {
                doc.Editor.WriteMessage("\n✗ Active subscription required. Please renew at https://vendor.example\n");
                CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure(
                    Test1.Telemetry.Telemetry.CurrentCommand ?? "Command",
                    "Subscription required",
                    "An active Branch subscription is required to use this command. Please renew at https://vendor.example"));
                return false;
            }

            return true;
        }

        // Auth0 login
        private async Task LoginCmd()
        {
            // Nothing follows the await, so ConfigureAwait(false) only lets the awaited task
            // finish without returning to the calling context.
            await LoginAsyncCmd().ConfigureAwait(false);
        }

        private async Task LoginAsyncCmd()
        {
            // Set before anything can fail and cleared in the outer finally, so events raised
            // during login carry this command name.
            Telemetry.CurrentCommand = "LEAFLOGIN";
            // Declared outside both try blocks so the finally can dispose it even when creation or
            // login throws.
            ProgressSession progress = null;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // This inner try turns any exception into a failure outcome. The outer try exists
                // only for cleanup.
                try
                {
                    doc.Editor.WriteMessage("\n🔐 Opening browser for login...\n");

                    // The session is handed to the login call. Its CancelRequested flag is read
                    // later to decide whether a failure counts as a cancellation.
                    progress = new ProgressSession("LEAFLOGIN", "LEAFLOGIN - waiting for OAuth consent",
                        canCancel: true, renderTarget: ProgressRenderTarget.None);
                    AuthResult result = await Auth0Service.LoginAsync(progress);

                    if (result.Success)
                    {
                        progress.SetPhase("Sign-in complete", 1);
                        progress.SetDetail("Branch authentication is ready.");
                        progress.Tick(1);
                        // Telemetry identity comes from the service's stored properties, while the
                        // message below uses the email in the result.
                        Telemetry.SetUser(Auth0Service.UserEmail, Auth0Service.UserId);
                        doc.Editor.WriteMessage($"\n✓ Successfully logged in as: {result.UserEmail}\n");

                        // Show subscription status after login
                        if (!string.IsNullOrEmpty(Auth0Service.SubscriptionStatus))
                        {
                            // Status strings are compared exactly and case-sensitively. Anything
                            // other than "active" or "trialing" gets the renewal warning.
                            if (Auth0Service.SubscriptionStatus == "active")
                            {
                                string planInfo = !string.IsNullOrEmpty(Auth0Service.PlanType)
                                    ? $" ({Auth0Service.PlanType})"
                                    : "";
                                doc.Editor.WriteMessage($"Subscription: Active{planInfo}\n");
                            }
                            else if (Auth0Service.SubscriptionStatus == "trialing")
                            {
                                // Calculate days remaining in trial
                                if (Auth0Service.TrialEndsAt.HasValue)
                                {
                                    // Ceiling rounds partial days up. If 1.2 days remain this
                                    // prints "2 days", and if 0.4 days remain it prints "1 day".
                                    // An end time already past gives zero or less, for example
                                    // Ceiling(-0.5) = 0, which prints "Expires today".
                                    int daysRemaining = (int)Math.Ceiling((Auth0Service.TrialEndsAt.Value - DateTime.UtcNow).TotalDays);
                                    if (daysRemaining > 0)
                                    {
                                        string dayWord = daysRemaining == 1 ? "day" : "days";
                                        doc.Editor.WriteMessage($"Trial: {daysRemaining} {dayWord} remaining\n");
                                    }
                                    else
                                    {
                                        doc.Editor.WriteMessage($"Trial: Expires today\n");
                                    }
                                }
                                else
                                {
                                    doc.Editor.WriteMessage($"Subscription: Trial\n");
                                }
                            }
                            else
                            {
                                doc.Editor.WriteMessage($"\n⚠ Subscription status: {Auth0Service.SubscriptionStatus}\n");
                                doc.Editor.WriteMessage($"Please renew at https://vendor.example\n");
                            }
                        }
                        doc.Editor.WriteMessage($"You can now use the string optimization commands.\n");
                        doc.Editor.WriteMessage($"Optional: run LEAFASSISTANTPROMOOFF to hide Autodesk Assistant's startup promo after explicit consent.\n");
                        CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Success("LEAFLOGIN", "LEAFLOGIN complete", $"Signed in as {result.UserEmail}. Branch authentication is ready."));
                    }
                    else
                    {
                        doc.Editor.WriteMessage($"\n✗ Login failed: {result.Error}\n");
                        // A failure counts as a cancellation when the progress session was
                        // cancelled or the error text contains "cancel" in any case, for example
                        // "User canceled login". A cancellation gets no suggested next command.
                        // Other failures suggest rerunning LEAFLOGIN.
                        if (progress.CancelRequested || (result.Error != null && result.Error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure("LEAFLOGIN", "LEAFLOGIN canceled by user", "OAuth sign-in was canceled before a token was issued."));
                        }
                        else
                        {
                            CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure("LEAFLOGIN", "LEAFLOGIN failed", result.Error ?? "OAuth sign-in did not complete.", "LEAFLOGIN"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The document may be null, which makes the first WriteMessage throw into this
                    // catch. The null-conditional calls and the empty catch keep that from
                    // stopping the telemetry and outcome reporting below.
                    try { doc?.Editor?.WriteMessage($"\n✗ Sign-in error: {ex.Message}\n"); } catch { }
                    Telemetry.TrackException(ex, "Commands.Login");
                    CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure("LEAFLOGIN", "LEAFLOGIN failed", ex.Message, "LEAFLOGIN"));
                }
            }
            finally
            {
                // Disposal and the telemetry reset happen on every path, including failures thrown
                // before the session exists.
                progress?.Dispose();
                Telemetry.CurrentCommand = null;
            }
        }

        // Auth0 logout
        private async Task LogoutCmd()
        {
            // Same pass-through pattern as LoginCmd: no work follows the await.
            await LogoutAsyncCmd().ConfigureAwait(false);
        }

        /// <summary>
        /// AutoCAD calls this async void method without awaiting it. Exceptions thrown inside it
        /// are handled by the catch below rather than by the caller.
        /// </summary>
        [CommandMethod("LEAF", "LEAFCOMBINERAUTO", CommandFlags.Modal)]
        public async void CombinerAutoCmd()
        {
            Telemetry.CurrentCommand = "LEAFCOMBINERAUTO";
            // The outcome is created before any check, so early returns also reach the finally and
            // get reported. A NEC gate refusal reports this started outcome unchanged.
            var outcome = CommandOutcome.Start("LEAFCOMBINERAUTO");
            try
            {
                Telemetry.TrackEvent("LEAFCOMBINERAUTO");

                // Without sign-in the command fails with a suggestion to run LEAFLOGIN.
                // checkAuthentication has already shown its own messages.
                if (!checkAuthentication())
                {
                    outcome.Fail("LEAFCOMBINERAUTO did not run: login required.", detail: "Authenticate first, then rerun LEAFCOMBINERAUTO.", suggestedNextCommand: "LEAFLOGIN");
                    return;
                }
                // NEC edition gate
                if (!NecEditionGate.Ensure(Application.DocumentManager.MdiActiveDocument)) return;

                var runner = new CombinerAutoCmd();
                // On success the runner's outcome replaces the started one, so the finally reports
                // whatever the runner decided.
                outcome = await runner.RunAsync();
            }
            catch (Exception ex)
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage($"\nException in LEAFCOMBINERAUTO: {ex.Message}");
                Telemetry.TrackException(ex, "Commands.LEAFCOMBINERAUTO");
                // The full exception text goes into the outcome detail, and LEAFCOMBINERAUTO is
                // suggested as the next command.
                outcome.Fail($"LEAFCOMBINERAUTO failed: {ex.Message}", ex.ToString(), "LEAFCOMBINERAUTO");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Telemetry.CurrentCommand = null;
            }
        }

        private sealed class CableJobAuto
        {
            public ObjectId CableId;
            public List<(double x, double y)> Pts;
            public bool AlreadySnapped;
        }

        /// <summary>One drawn trench line.</summary>
        private sealed class TrenchAutoEntry
        {
            public string HandleHex;
            public List<(double x, double y)> Pts;
        }

        /// <summary>
        /// True when the block reference carries the LEAF-PANELGROUP dictionary entry.
        /// vertices is the transformed footprint outline: the single closed boundary polyline
        /// when the definition holds exactly one, else the block's geometric extents; null when
        /// neither is present.
        /// </summary>
        private static bool TryGetTrenchPanelGroupOutline(
            BlockReference block,
            Transaction transaction,
            out List<Point2d> vertices)
        {
            // vertices stays null on every false return, and also on the true return when the
            // definition has neither a boundary nor extents.
            vertices = null;

            // A block with no extension dictionary, or without the LEAF-PANELGROUP entry, is not a
            // panel group.
            var extDict = block.ExtensionDictionary == ObjectId.Null
                ? null
                : transaction.GetObject(block.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extDict == null || !extDict.Contains("LEAF-PANELGROUP"))
            {
                return false;
            }

            var definition = (BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead);
            // Holds the vertices of the most recently seen closed polyline. It is kept only if
            // exactly one qualifies.
            var boundaryPts = (List<(double x, double y, double z)>)null;
            int closedPolylineCount = 0;
            Extents3d? localExtents = null;

            foreach (ObjectId id in definition)
            {
                var ent = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null)
                {
                    continue;
                }
                // A polyline qualifies only if it is closed and has at least three vertices. Its
                // points stay in block-definition coordinates until the transform is applied
                // below.
                if (ent is Polyline polyline && polyline.Closed && polyline.NumberOfVertices >= 3)
                {
                    closedPolylineCount++;
                    boundaryPts = new List<(double x, double y, double z)>(polyline.NumberOfVertices);
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        Point3d p = polyline.GetPoint3dAt(i);
                        boundaryPts.Add((p.X, p.Y, p.Z));
                    }
                }
                // Extents are merged for every entity, including the boundary polyline. Entities
                // whose GeometricExtents throws are simply left out.
                try
                {
                    Extents3d e = ent.GeometricExtents;
                    if (localExtents.HasValue)
                    {
                        var merged = localExtents.Value;
                        merged.AddExtents(e);
                        localExtents = merged;
                    }
                    else
                    {
                        localExtents = e;
                    }
                }
                catch
                {
                    // Entity without extents is harmless for the containment check.
                }
            }

            // Several closed polylines (e.g. inner diagram boxes): no single boundary to trust.
            if (closedPolylineCount != 1)
            {
                boundaryPts = null;
            }
            // Still a panel group, just without an outline, so the caller receives true with null
            // vertices.
            if (boundaryPts == null && localExtents == null)
            {
                return true;
            }

            // If extents are missing but a single boundary exists, min and max default to the
            // origin. They go unused because the boundary has three or more points.
            var min = localExtents.HasValue ? localExtents.Value.MinPoint : Point3d.Origin;
            var max = localExtents.HasValue ? localExtents.Value.MaxPoint : Point3d.Origin;
            // BlockTransform maps definition coordinates to the block's placement, including
            // insertion point, rotation and scale. Z is dropped after transforming.
            Matrix3d transform = block.BlockTransform;
            vertices = ExtractTrenchBlockOutline(
                boundaryPts,
                (min.X, min.Y, min.Z),
                (max.X, max.Y, max.Z),
                point =>
                {
                    var transformed = new Point3d(point.x, point.y, point.z).TransformBy(transform);
                    return new Point2d(transformed.X, transformed.Y);
                });
            return true;
        }

        /// <summary>
        /// The footprint ring: the boundary when it has at least 3 points, else the 4 corners of
        /// the extents; each point is passed through transform.
        /// </summary>
        public static List<Point2d> ExtractTrenchBlockOutline(
            IReadOnlyList<(double x, double y, double z)> boundary,
            (double x, double y, double z) min,
            (double x, double y, double z) max,
            Func<(double x, double y, double z), Point2d> transform)
        {
            // The boundary is used when it has at least three points; a shorter boundary falls
            // back to the box. The box corners run (minX,minY), (maxX,minY), (maxX,maxY),
            // (minX,maxY), all at min.z. For example, min (0,0) and max (10,5) give (0,0), (10,0),
            // (10,5), (0,5).
            IReadOnlyList<(double x, double y, double z)> pts = boundary != null && boundary.Count >= 3
                ? boundary
                : new[]
                {
                    (min.x, min.y, min.z),
                    (max.x, min.y, min.z),
                    (max.x, max.y, min.z),
                    (min.x, max.y, min.z)
                };

            // The output keeps the input's order and count, with transform called once per point.
            var outline = new List<Point2d>(pts.Count);
            foreach (var corner in pts)
            {
                outline.Add(transform(corner));
            }
            return outline;
        }

        /// <summary>
        /// Area centroid of a closed 2D ring (shoelace formula). Degenerate rings fall back to
        /// the bbox center.
        /// </summary>
        private static Point2d ComputeCentroid(IReadOnlyList<Point2d> verts)
        {
            // A null or empty ring gives the origin, and a single vertex is returned as-is.
            if (verts == null || verts.Count == 0)
            {
                return new Point2d(0, 0);
            }

            if (verts.Count == 1)
            {
                return verts[0];
            }

            double signedArea = 0.0;
            double cx = 0.0, cy = 0.0;
            int n = verts.Count;
            // j trails i and starts at the last vertex, so the closing edge from last to first is
            // included. A repeated closing point adds a zero-length edge that contributes nothing.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double x0 = verts[j].X, y0 = verts[j].Y;
                double x1 = verts[i].X, y1 = verts[i].Y;
                // Each edge's cross product adds twice its signed triangle area. Worked example,
                // square (0,0),(2,0),(2,2),(0,2): the crosses are 0, 0, 4 and 4, so signedArea =
                // 8, cx = 24 and cy = 24. With invA = 1/24 the centroid is (1,1).
                double cross = x0 * y1 - x1 * y0;
                signedArea += cross;
                cx += (x0 + x1) * cross;
                cy += (y0 + y1) * cross;
            }

            // Collinear or duplicate points have near-zero area, so the centre of their bounding
            // box is used instead. For example, (0,0),(4,0) gives (2,0).
            if (Math.Abs(signedArea) < 1e-9)
            {
                double minX = verts[0].X, maxX = verts[0].X, minY = verts[0].Y, maxY = verts[0].Y;
                for (int i = 1; i < n; i++)
                {
                    if (verts[i].X < minX)
                    {
                        minX = verts[i].X;
                    }

                    if (verts[i].X > maxX)
                    {
                        maxX = verts[i].X;
                    }

                    if (verts[i].Y < minY)
                    {
                        minY = verts[i].Y;
                    }

                    if (verts[i].Y > maxY)
                    {
                        maxY = verts[i].Y;
                    }
                }
                return new Point2d(0.5 * (minX + maxX), 0.5 * (minY + maxY));
            }

            // signedArea holds twice the area, so dividing by 3·signedArea equals the shoelace 6A.
            // A clockwise ring flips the signs of the area and both sums together, so the centroid
            // is the same in either orientation.
            double invA = 1.0 / (3.0 * signedArea);
            return new Point2d(cx * invA, cy * invA);
        }

        /// <summary>
        /// Closest point on a polyline to (px,py).
        /// </summary>
        private static (double qx, double qy) ProjectToPolyline(double px, double py,
            IReadOnlyList<(double x, double y)> polyPts)
        {
            // With fewer than two points the loop never runs, and the input point itself is
            // returned.
            double bestD2 = double.PositiveInfinity;
            double bestX = px, bestY = py;
            for (int i = 1; i < polyPts.Count; i++)
            {
                double x0 = polyPts[i - 1].x, y0 = polyPts[i - 1].y;
                double x1 = polyPts[i].x, y1 = polyPts[i].y;
                double vx = x1 - x0, vy = y1 - y0;
                double len2 = vx * vx + vy * vy;
                double qx, qy;
                // A zero-length segment is treated as the single point at its start.
                if (len2 < 1e-30)
                {
                    qx = x0;
                    qy = y0;
                }
                else
                {
                    // t is the projection parameter along the segment, clamped to [0,1]. For
                    // segment (0,0)-(10,0) and point (12,3), t = 1.2, which clamps to 1 and gives
                    // (10,0). The strict comparison below keeps the earliest segment on ties.
                    double t = ((px - x0) * vx + (py - y0) * vy) / len2;
                    if (t < 0)
                    {
                        t = 0;
                    }
                    else if (t > 1)
                    {
                        t = 1;
                    }
                    qx = x0 + t * vx;
                    qy = y0 + t * vy;
                }

                double dx = px - qx, dy = py - qy;
                double d2 = dx * dx + dy * dy;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    bestX = qx;
                    bestY = qy;
                }
            }

            return (bestX, bestY);
        }

        /// <summary>
        /// Fire-and-forget: callers cannot await this method, so the catch here is the only error
        /// handling, and nothing is rethrown.
        /// </summary>
        private static async void PanelGroupsSolveAsyncCmd(BranchCmd cmd, string commandName, Editor editor)
        {
            try
            {
                await cmd.PanelGroupsSolveAsync();
            }
            catch (System.Exception ex)
            {
                // The progress display is closed before any message is shown.
                ProgressHelper.Close();
                Telemetry.TrackException(ex, $"{commandName}.PanelGroupsSolveAsync");
                // Whether the failure looks transient is decided only from the exception message
                // text. That choice selects the wording, the dialog title and the icon.
                bool transientOverload = CloudRetryPolicy.IsLikelyTransientOverloadMessage(ex.Message);
                string detailMessage = transientOverload
                    ? "Server busy. Solve All retried but the cloud did not accept the request. Wait a minute and try again."
                    : "Solve failed. Check the AutoCAD command line for details.";
                string userVisibleMessage = transientOverload
                    ? CloudRetryPolicy.BuildServerBusyFailureMessage("Solve All", ex.Message)
                    : $"Solve failed.{System.Environment.NewLine}{System.Environment.NewLine}{ex.Message}";
                // Each UI step has its own try, so a failing editor write or message box cannot
                // prevent the failure event below from being raised.
                try
                {
                    editor?.WriteMessage($"\n{userVisibleMessage}");
                }
                catch { }

                try
                {
                    System.Windows.Forms.MessageBox.Show(
                        userVisibleMessage,
                        transientOverload ? "Server Busy" : "Solve Failed",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        transientOverload ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch { }

                // Raise a failure handoff so the palette leaves running mode.
                DeepSearchPoller.RaiseSolveCompleted(
                    new DeepSearchPoller.SolveCompletedEventArgs
                    {
                        GroupCount = 1,
                        SolvedCount = 0,
                        StringsDrawn = 0,
                        HasFailures = true,
                        PollingStarted = false,
                        ErrorMessage = detailMessage
                    });
            }
            finally
            {
                // Runs on success too. The name is cleared only if it still matches, so a command
                // started in the meantime keeps its own telemetry name.
                if (string.Equals(Telemetry.CurrentCommand, commandName, System.StringComparison.Ordinal))
                {
                    Telemetry.CurrentCommand = null;
                }
            }
        }
    }

    // Helper class for localized command names
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CommandsResources
    {

        /// <summary>
        /// Created on the first ResourceManager access and reused afterwards.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// While null, ResourceManager lookups use the current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CommandsResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    // Looks up resources named "ObteVio.Commands" embedded in the assembly that
                    // contains this class.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ObteVio.Commands", typeof(CommandsResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string MyCommandLocal
        {
            get
            {
                // GetString returns null when the key is absent for the chosen culture and its
                // fallbacks.
                return ResourceManager.GetString("MyCommandLocal", resourceCulture);
            }
        }

        internal static string MyLispFunctionLocal
        {
            get
            {
                return ResourceManager.GetString("MyLispFunctionLocal", resourceCulture);
            }
        }

        internal static string MyPickFirstLocal
        {
            get
            {
                return ResourceManager.GetString("MyPickFirstLocal", resourceCulture);
            }
        }

        internal static string MySessionCmdLocal
        {
            get
            {
                return ResourceManager.GetString("MySessionCmdLocal", resourceCulture);
            }
        }
    }
}
