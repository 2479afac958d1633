/*
 * Builds a JSON request from the local simulator groups (each group's panels, centroid, extremes
 * and zone names), POSTs it with a Bearer token over one shared HttpClient, and deserializes the
 * server's answer. The expected order is BuildRequest, then SolveAsync, then one or both appliers
 * on the response. ApplyTransactions moves the listed panels between the caller's groups in place,
 * recalculates both centroids and returns one correction per applied move.
 * ApplyStringAssignmentToMatrix numbers panels along the server walk order on a deep copy of a
 * matrix and returns it as JSON, leaving the caller's matrix untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ObteVio
{
    using SimGroup = AutoFillSimulator.SimGroup;
    using SimPanel = AutoFillSimulator.SimPanel;
    using SimCorrection = AutoFillSimulator.SimCorrection;

    /// <summary>
    /// Cloud-authoritative CloudAutofill client.
    /// POSTs group centroids + extremes + panel coords to the CloudAutofill
    /// endpoint and returns the authoritative group→target assignment,
    /// transactions and string assignments.
    ///
    /// Auth: Bearer token supplied by the caller.
    /// </summary>
    public sealed class CloudAutofillClient
    {
        public const string Endpoint = "https://api.autofill-service.example/autofill";

        /// <summary>
        /// Built once when the type initializes and reused by every instance, so the TLS setting
        /// and the timeout below apply to every request this class sends.
        /// </summary>
        private static readonly HttpClient SharedClient = BuildClient();
        private static HttpClient BuildClient()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this also restricts other
            // connections in the process that go through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // A solve that runs longer than five minutes surfaces from SendAsync as a
            // TaskCanceledException rather than as an HTTP error.
            return new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }
        #region DTOs

        /// <summary>
        /// Wire format of the request body; the JsonProperty names fix the JSON keys, so renaming a
        /// C# property does not change what the server receives.
        /// </summary>
        public sealed class AutofillRequest
        {
            [JsonProperty("groups")]          public List<GroupInput> Groups { get; set; }
            [JsonProperty("panelsPerString")] public int PanelsPerString { get; set; }
            [JsonProperty("options")]         public AutofillOptions Options { get; set; }
            /// <summary>
            /// Filled by BuildRequest from the first panel of the first group that has panels; each
            /// panel also carries its own angle.
            /// </summary>
            [JsonProperty("panelAngle")]      public double PanelAngle { get; set; }
            [JsonProperty("panelWidth")]      public double PanelWidth { get; set; }
            [JsonProperty("panelHeight")]     public double PanelHeight { get; set; }
        }

        public sealed class GroupInput
        {
            [JsonProperty("handle")]        public string Handle { get; set; }
            [JsonProperty("name")]          public string Name { get; set; }
            /// <summary>
            /// Comes from the group's CurrentCount, not from the length of Panels, so the two are
            /// sent independently.
            /// </summary>
            [JsonProperty("count")]         public int Count { get; set; }
            [JsonProperty("centroidX")]     public double CentroidX { get; set; }
            [JsonProperty("centroidY")]     public double CentroidY { get; set; }
            /// <summary>
            /// Null when the local group has no extremes; Newtonsoft's default settings then write
            /// an explicit JSON null.
            /// </summary>
            [JsonProperty("extremes")]      public List<XY> Extremes { get; set; }
            [JsonProperty("electricalZone")] public string ElectricalZone { get; set; }
            [JsonProperty("elevationZone")]  public string ElevationZone { get; set; }
            [JsonProperty("panels")]        public List<PanelInput> Panels { get; set; }
        }

        public sealed class XY  { [JsonProperty("x")] public double X { get; set; } [JsonProperty("y")] public double Y { get; set; } }

        public sealed class PanelInput
        {
            [JsonProperty("handle")]  public string Handle { get; set; }
            [JsonProperty("x")]       public double X { get; set; }
            [JsonProperty("y")]       public double Y { get; set; }
            [JsonProperty("gridRow")] public int GridRow { get; set; }
            [JsonProperty("gridCol")] public int GridCol { get; set; }
            [JsonProperty("angle")]   public double Angle { get; set; }
        }

        /// <summary>
        /// Initializers supply defaults only for instances created with new; properties without one
        /// go out as 0, false or null (LayoutMode, DrainDiscount, MaxClusterSize,
        /// ForceDrainHandles, MaxTransactionChunk, EnableLocalRepair).
        /// </summary>
        public sealed class AutofillOptions
        {
            [JsonProperty("layoutMode")]            public string LayoutMode { get; set; }
            [JsonProperty("drainThreshold")]        public int DrainThreshold { get; set; } = 23;
            [JsonProperty("drainDiscount")]         public double DrainDiscount { get; set; }
            [JsonProperty("maxClusterSize")]        public int MaxClusterSize { get; set; }
            [JsonProperty("forceDrainHandles")]     public List<string> ForceDrainHandles { get; set; }
            [JsonProperty("activeGroupPenalty")]    public int ActiveGroupPenalty { get; set; } = 10;
            [JsonProperty("maxTransactionChunk")]   public int MaxTransactionChunk { get; set; }
            [JsonProperty("concentrationBias")]     public double ConcentrationBias { get; set; } = 0.15;
            [JsonProperty("clusterMarginPitches")]  public double ClusterMarginPitches { get; set; } = 2.0;
            [JsonProperty("protectAbsorbersFromDrain")] public bool ProtectAbsorbersFromDrain { get; set; } = true;
            [JsonProperty("beamWidth")]             public int BeamWidth { get; set; } = 24;
            [JsonProperty("maxTransactionIterations")] public int MaxTransactionIterations { get; set; } = 500;
            [JsonProperty("neighborCellGap")]       public int NeighborCellGap { get; set; } = 2;
            [JsonProperty("enableLocalRepair")]     public bool EnableLocalRepair { get; set; }
            [JsonProperty("maxLocalRepairIterations")] public int MaxLocalRepairIterations { get; set; } = 300;
            [JsonProperty("allowReceiverIsland")]   public bool AllowReceiverIsland { get; set; } = true;
        }

        /// <summary>
        /// Any key missing from the server JSON leaves its property at the default, so a missing
        /// "transactions" gives null, which ApplyTransactions treats as nothing to apply.
        /// </summary>
        public sealed class AutofillResponse
        {
            [JsonProperty("feasible")]          public bool Feasible { get; set; }
            [JsonProperty("groupTargets")]      public Dictionary<string, int> GroupTargets { get; set; }
            [JsonProperty("totalDisruption")]   public int TotalDisruption { get; set; }
            [JsonProperty("clusters")]          public List<List<string>> Clusters { get; set; }
            [JsonProperty("transactions")]      public List<AutofillTransaction> Transactions { get; set; }
            [JsonProperty("layoutValid")]       public bool LayoutValid { get; set; }
            [JsonProperty("layoutMetrics")]     public Dictionary<string, object> LayoutMetrics { get; set; }
            [JsonProperty("transactionPanelMoves")] public int TransactionPanelMoves { get; set; }
            [JsonProperty("diagnostics")]       public List<string> Diagnostics { get; set; }
            [JsonProperty("strings")]           public List<StringAssignment> Strings { get; set; }
        }

        /// <summary>
        /// Server string assignment for one target group: the walk order of panel
        /// handles and the lengths of the strings it is split into.
        /// </summary>
        public sealed class StringAssignment
        {
            [JsonProperty("groupHandle")]    public string GroupHandle { get; set; }
            [JsonProperty("groupName")]      public string GroupName { get; set; }
            [JsonProperty("walkOrder")]      public List<string> WalkOrder { get; set; }
            /// <summary>
            /// ApplyStringAssignmentToMatrix accepts this only if each length lies in
            /// 1..panelsPerString and the lengths sum to WalkOrder.Count.
            /// </summary>
            [JsonProperty("stringLengths")]  public List<int> StringLengths { get; set; }
            [JsonProperty("movedPanelCount")] public int MovedPanelCount { get; set; }
        }

        /// <summary>
        /// One move of the listed panels from the donor group to the receiver group; ChainId and
        /// HopIndex appear only in log text and in the fallback reason.
        /// </summary>
        public sealed class AutofillTransaction
        {
            [JsonProperty("fromHandle")]    public string FromHandle { get; set; }
            [JsonProperty("toHandle")]      public string ToHandle { get; set; }
            [JsonProperty("panelHandles")]  public List<string> PanelHandles { get; set; }
            [JsonProperty("chainId")]       public string ChainId { get; set; }
            [JsonProperty("hopIndex")]      public int HopIndex { get; set; }
            [JsonProperty("reason")]        public string Reason { get; set; }
        }
        #endregion

        /// <summary>Builds a request from local group state, carrying the panels and
        /// extreme points of each group.</summary>
        public static AutofillRequest BuildRequest(
            List<SimGroup> groups,
            int panelsPerString,
            AutofillOptions options = null,
            double panelWidth = 0,
            double panelHeight = 0)
        {
            // Stays 0 when no group has any panel.
            double autoPanelAngle = 0.0;
            // A null groups list makes this LINQ call throw ArgumentNullException.
            var firstPanelGroup = groups.FirstOrDefault(g => g.CurrentPanels != null && g.CurrentPanels.Count > 0);
            if (firstPanelGroup != null)
            {
                autoPanelAngle = firstPanelGroup.CurrentPanels[0].Angle;
            }

            // A null options argument is replaced by a fresh AutofillOptions so the defaults above
            // are sent, and a group with null CurrentPanels sends an empty panel list instead of
            // null.
            var req = new AutofillRequest
            {
                PanelsPerString = panelsPerString,
                PanelAngle = autoPanelAngle,
                PanelWidth = panelWidth,
                PanelHeight = panelHeight,
                Options = options ?? new AutofillOptions(),
                Groups = groups.Select(g => new GroupInput
                {
                    Handle        = g.Handle,
                    Name          = g.Name,
                    Count         = g.CurrentCount,
                    CentroidX     = g.CentroidX,
                    CentroidY     = g.CentroidY,
                    Extremes      = g.Extremes == null ? null : g.Extremes.Select(e => new XY { X = e.X, Y = e.Y }).ToList(),
                    ElectricalZone = g.ElectricalZoneName,
                    ElevationZone = g.ElevationZoneName,
                    Panels        = (g.CurrentPanels ?? new List<SimPanel>()).Select(p => new PanelInput
                    {
                        Handle  = p.Handle,
                        X       = p.X,
                        Y       = p.Y,
                        GridRow = p.GridRow,
                        GridCol = p.GridCol,
                        Angle   = p.Angle,
                    }).ToList(),
                }).ToList(),
            };
            return req;
        }

        /// <summary>Applies transactions directly onto the local simulator groups.</summary>
        public static List<SimCorrection> ApplyTransactions(
            List<SimGroup> groups,
            List<AutofillTransaction> transactions,
            Action<string> log = null)
        {
            // Null groups, null transactions or an empty list return an empty correction list
            // without touching any group.
            var corrections = new List<SimCorrection>();
            if (groups == null || transactions == null || transactions.Count == 0) return corrections;

            // ToDictionary throws if two groups share a handle or a handle is null.
            var byHandle = groups.ToDictionary(g => g.Handle, g => g);
            // Transactions are applied in list order against live state, so a later hop can move
            // panels that an earlier hop delivered to its donor.
            foreach (var tx in transactions)
            {
                // Incomplete entries are skipped without logging; only unknown handles and missing
                // panels are reported.
                if (tx == null || string.IsNullOrEmpty(tx.FromHandle) || string.IsNullOrEmpty(tx.ToHandle))
                    continue;
                SimGroup fromG, toG;
                if (!byHandle.TryGetValue(tx.FromHandle, out fromG) || !byHandle.TryGetValue(tx.ToHandle, out toG))
                {
                    if (log != null) log("Cloud transaction skipped: unknown edge " +
                                         tx.FromHandle + "->" + tx.ToHandle + ".");
                    continue;
                }
                var handles = tx.PanelHandles ?? new List<string>();
                var movedPanels = new List<SimPanel>();
                foreach (var handle in handles)
                {
                    // Linear search in the donor's current panels; a donor with null CurrentPanels
                    // yields null here and every handle is logged as not found.
                    var panel = fromG.CurrentPanels?.FirstOrDefault(p => p.Handle == handle);
                    if (panel == null)
                    {
                        if (log != null) log($"Cloud transaction {tx.ChainId}/{tx.HopIndex}: panel {handle} not found in donor {fromG.Name}.");
                        continue;
                    }
                    movedPanels.Add(panel);
                }
                // A transaction whose panels are all missing changes nothing and produces no
                // correction.
                if (movedPanels.Count == 0) continue;

                // remove from donor, add to receiver
                var movedSet = new HashSet<string>(movedPanels.Select(p => p.Handle));
                // Removal matches by handle, and the same panel objects are appended to the
                // receiver rather than copies.
                fromG.CurrentPanels.RemoveAll(p => movedSet.Contains(p.Handle));
                toG.CurrentPanels.AddRange(movedPanels);
                // Both centroids are recalculated after every move so that later transactions and
                // the returned state see the new groups.
                fromG.RecalcCentroid();
                toG.RecalcCentroid();

                // Records only the panels actually found and moved, so it can list fewer handles
                // than the transaction; a null server reason falls back to the chain/hop text.
                corrections.Add(new SimCorrection
                {
                    FromHandle = fromG.Handle,
                    ToHandle = toG.Handle,
                    PanelHandles = movedPanels.Select(p => p.Handle).ToList(),
                    Reason = tx.Reason ?? $"CloudAutofill transaction {tx.ChainId}/{tx.HopIndex}",
                    CascadeDepth = 0
                });
            }
            return corrections;
        }
        /// <summary>Calls the remote CloudAutofill endpoint.</summary>
        public async Task<AutofillResponse> SolveAsync(AutofillRequest request, string bearerToken)
        {
            // Both checks run before any serialization or network traffic.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrEmpty(bearerToken))
                throw new InvalidOperationException("CloudAutofill requires a Bearer token. Obtain from Auth0Service.AccessToken.");

            string json = JsonConvert.SerializeObject(request);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Disposing the message also disposes its StringContent.
            using (var msg = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content })
            {
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            using (var resp = await SharedClient.SendAsync(msg).ConfigureAwait(false))
            {
                // The body is read before the status checks so that failure messages can include
                // the server's text.
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 401 and 403 map to UnauthorizedAccessException, so callers can tell an expired
                // or missing token apart from other failures.
                if (resp.StatusCode == HttpStatusCode.Unauthorized ||
                    resp.StatusCode == HttpStatusCode.Forbidden)
                    throw new UnauthorizedAccessException(
                        $"CloudAutofill auth failed ({(int)resp.StatusCode}). Run LEAFLOGIN to refresh.");

                // Every other non-2xx status becomes a plain Exception carrying the numeric code,
                // its name and the body.
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"CloudAutofill failed: {(int)resp.StatusCode} {resp.StatusCode} - {body}");

                // Default Newtonsoft settings ignore JSON keys that have no matching property.
                return JsonConvert.DeserializeObject<AutofillResponse>(body);
            }
            }
        }

        /// <summary>Convenience wrapper that builds the request inline.</summary>
        public async Task<AutofillResponse> SolveAsync(
            List<SimGroup> groups, int panelsPerString,
            string bearerToken,
            AutofillOptions options = null,
            double panelWidth = 0,
            double panelHeight = 0)
        {
            // Uses the same request building as the static BuildRequest, so both overloads send
            // identical bodies for the same inputs.
            var req = BuildRequest(groups, panelsPerString, options, panelWidth, panelHeight);
            return await SolveAsync(req, bearerToken).ConfigureAwait(false);
        }

        /// <summary>Apply a server StringAssignment to a copy of the matrix: number the panels
        /// along the walk order, string by string according to stringLengths, and return the
        /// resulting JSON. Returns null whenever the assignment can't be applied verbatim.</summary>
        public static string ApplyStringAssignmentToMatrix(
            MatrixJson matrix, StringAssignment assignment, int panelsPerString)
        {
            // Null inputs or a non-positive string size give null rather than an exception.
            if (matrix == null || assignment == null || assignment.WalkOrder == null || panelsPerString <= 0) return null;
            // JSON round trip as a deep copy, so numbering never alters the caller's matrix.
            var m2 = JsonConvert.DeserializeObject<MatrixJson>(JsonConvert.SerializeObject(matrix)); // deep copy
            // Handles are matched without regard to case when looked up against panel ids.
            var seqByHandle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int seq = 1, idx = 0;
            var lengths = assignment.StringLengths;
            // Missing lengths mean one string over the whole walk, which the check below still
            // rejects when the walk is longer than panelsPerString.
            if (lengths == null) { lengths = new List<int> { assignment.WalkOrder.Count }; }
            // Example with a walk of 10 and panelsPerString 4: [4,4,2] passes, [4,4,4] fails on
            // the sum and [5,5] fails on the length.
            if (lengths.Count == 0 ||
                lengths.Any(len => len <= 0 || len > panelsPerString) ||
                lengths.Sum() != assignment.WalkOrder.Count) return null;
            // Gives consecutive walk slices consecutive numbers: with [4,4,2], handles 1 to 4 get
            // 1, handles 5 to 8 get 2 and handles 9 and 10 get 3; a handle repeated in the walk
            // keeps its last number.
            foreach (int len in lengths)
            {
                for (int k = 0; k < len && idx + k < assignment.WalkOrder.Count; k++)
                    seqByHandle[assignment.WalkOrder[idx + k]] = seq;
                idx += len;
                seq++;
            }
            // Only panels with Code 1 and a non-empty Id are renumbered; others keep their Seq,
            // and coded panels missing from the walk get 0.
            foreach (var row in m2.Rows)
                foreach (var p in row.Panels)
                    if (p.Code == 1 && !string.IsNullOrEmpty(p.Id))
                        p.Seq = seqByHandle.TryGetValue(p.Id, out int s) ? s : 0; // unassigned -> 0
            // With panelsPerString 4 and three strings this becomes [4, 3, 3, 0].
            m2.Sequences = new List<int> { panelsPerString, panelsPerString - 1,
                                           lengths.Count, 0 };
            return JsonConvert.SerializeObject(m2);
        }

    }
}
