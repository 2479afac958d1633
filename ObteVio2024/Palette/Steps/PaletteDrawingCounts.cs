/*
 * Counts panel groups, the distinct panels they hold and string paths in a drawing's ModelSpace,
 * all in one read-only transaction, and returns them as a DrawingCountSnapshot. ReadSnapshot walks
 * every entity. It hands block references to ReadPanelGroupCountData, which checks the layer and
 * the LEAF-PANELGROUP XRecord and merges the JSON panel handles through AddGroupPanelCounts. It
 * tests every entity with TryGetStringPolylineInfo, whose acceptance rule is StringAcceptDecision
 * together with the layer-name heuristics. When asked, it also builds a direction-independent
 * geometry signature for each accepted path to count duplicates. Failures are written to the
 * active editor, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Properties;
using Newtonsoft.Json;
using Exception = System.Exception;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Holds no state, so each public Count* method runs its own full ReadSnapshot; calling several
    /// of them back to back scans ModelSpace once per call.
    /// </summary>
    internal static class PaletteDrawingCounts
    {
        /// <summary>
        /// Read every count the palette steps need in ONE ModelSpace pass.
        ///
        /// includeDuplicateStrings opts into the per-string path signatures,
        /// a vertex-enumerating scan nothing automatic needs. The duplicate
        /// count is reported only for snapshots read with
        /// includeDuplicateStrings ON. Snapshots read OFF report
        /// DuplicateStringPolylineCount as 0, which callers must treat as
        /// "not measured", NOT "clean".
        /// </summary>
        public static PaletteDrawingCounts.DrawingCountSnapshot ReadSnapshot(Database db, bool includeDuplicateStrings = false) {
            // A null database returns this snapshot with every count 0 and an empty
            // PanelGroupPanelCounts list, without any settings lookup.
            PaletteDrawingCounts.DrawingCountSnapshot snapshot = new PaletteDrawingCounts.DrawingCountSnapshot();
            if (db == null)
            {
                return snapshot;
            }
            // Resolved before the transaction starts. It is null when neither settings source
            // supplies a name, which leaves the layer-based panel-group count at 0.
            string panelGroupLayerName = ResolvePanelGroupLayerName();
            string configuredStringLayer = null;
            DrawingProperties drawingProperties = null;
            // The string layer comes from the drawing's properties first, and from the application
            // Settings only if that throws. If both fail it stays null, so acceptance then rests
            // on LEAF XData and the layer-name heuristics. The drawingProperties instance is kept
            // so the persisted-counter fallback below can reuse it.
            try
            {
                drawingProperties = new DrawingProperties();
                configuredStringLayer = drawingProperties.Default.StringLayer;
            }
            catch
            {
                try
                {
                    configuredStringLayer = Settings.Default.StringLayer;
                }
                catch
                {
                }
            }
            // A panel group can be tagged both by its XRecord and by the
            // panel-group LAYER, on different block references, so summing
            // the two would double-count a drawing carrying both. Take the
            // larger of the two mechanisms instead.
            int xrecordCount = 0;
            int layerCount = 0;
            // Panel count = DISTINCT placed panels carried by the groups,
            // not a sum of group counts. Accumulated in the same pass.
            HashSet<string> panelHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null unless duplicates were requested; that null is what skips signature building in
            // the loop. Ordinal keys fit because signatures are formatted coordinate strings.
            Dictionary<string, int> signatureCounts = includeDuplicateStrings
                ? new Dictionary<string, int>(StringComparer.Ordinal)
                : null;
            try
            {
                // The transaction only reads, and Commit just ends it. An exception anywhere
                // aborts the rest of the walk, but counts gathered up to that point survive
                // because the totals are written after the catch.
                using (Transaction transaction = db.TransactionManager.StartTransaction()) {
                    BlockTable blockTable = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    foreach (ObjectId id in modelSpace) {
                        // Invalid or erased ids are skipped before GetObject is tried on them.
                        if (!(!id.IsValid || id.IsErased)) {
                            Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                            if (!(entity == null)) {
                                // Panel groups are stamped as LEAF-PANELGROUP
                                // extension dictionaries on block references.
                                if (entity is BlockReference br) {
                                    // The two counters go in by ref and the collections are filled
                                    // in place, so each block reference adds to the running totals
                                    // of this one pass.
                                    ReadPanelGroupCountData(br, transaction,
                                        panelGroupLayerName,
                                        ref xrecordCount, ref layerCount,
                                        snapshot.PanelGroupPanelCounts,
                                        panelHandles);
                                }

                                // Each polyline, arc, line, or spline can be a
                                // string path - do NOT skip entities just
                                // because they are not STRING-tagged.
                                if (TryGetStringPolylineInfo(
                                        entity, configuredStringLayer,
                                        out _, out _,
                                        includeForeignStringLayers: true))
                                {
                                    // One ModelSpace pass gives us both the
                                    // total path count and a per-geometry
                                    // fingerprint; a path seen more than once
                                    // is painted as overlapping polylines.
                                    snapshot.StringPolylineCount++;
                                    if (signatureCounts != null)
                                    {
                                        // The signature is null when no vertex could be read. Such
                                        // a path still adds to StringPolylineCount but never to
                                        // the duplicate count.
                                        string signature = BuildStringPathSignature(entity, transaction);
                                        if (!string.IsNullOrEmpty(signature))
                                        {
                                            signatureCounts[signature] =
                                                signatureCounts.TryGetValue(signature, out int previous)
                                                    ? previous + 1
                                                    : 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex) {
                // Errors are reported, not rethrown, so callers still get a snapshot carrying
                // whatever partial counts were reached.
                PaletteDrawingCounts.WriteCountError("ReadSnapshot", ex);
            }
            // Example: three references carrying the XRecord and two on the panel-group layer give
            // 3, not 5.
            snapshot.PanelGroupCount = Math.Max(xrecordCount, layerCount);
            // Example: two groups listing handles {A,B} and {B,C} give 3 here, while
            // PanelGroupPanelCounts holds [2,2].
            snapshot.PanelGroupPanelCount = panelHandles.Count;

            // Only adopt the persisted string counter when the scan found
            // nothing at all.
            if (snapshot.StringPolylineCount <= 0)
            {
                // The string total can therefore come from the persisted counter instead of
                // geometry. For example, StringNumber 5 with no paths found gives 4.
                snapshot.StringPolylineCount = ReadPersistedSolvedStringCount(drawingProperties);
            }

            if (signatureCounts != null)
            {
                // A path seen N times contributes N - 1 duplicates.
                snapshot.DuplicateStringPolylineCount = signatureCounts.Values
                    .Where(count => count > 1)
                    .Sum(count => count - 1);
            }

            return snapshot;
        }

        /// <summary>
        /// Each of these wrappers runs a full scan without signatures and returns one field of the
        /// snapshot.
        /// </summary>
        public static int CountPanelGroups(Database db)
        {
            return ReadSnapshot(db).PanelGroupCount;
        }

        public static System.Collections.Generic.List<int> ReadPanelGroupPanelCounts(Database db)
        {
            return ReadSnapshot(db).PanelGroupPanelCounts;
        }

        public static int CountPanelGroupPanels(Database db)
        {
            return ReadSnapshot(db).PanelGroupPanelCount;
        }

        public static int CountStringPolylines(Database db)
        {
            return ReadSnapshot(db).StringPolylineCount;
        }

        /// <summary>
        /// The StringNumber DrawingProperties key is a string counter.
        /// Strings are numbered from 1, so the number of strings is taken
        /// as the counter minus one.
        /// </summary>
        private static int ReadPersistedSolvedStringCount(
            DrawingProperties props)
        {
            try
            {
                // Reuses the instance ReadSnapshot already built when there is one. Any exception
                // from building or reading it returns 0.
                props = props ?? new DrawingProperties();
                int stringNumber = props?.Default?.StringNumber ?? 0;
                // A counter of 1 or less, including a missing value read as 0, means no strings.
                // StringNumber 1 gives 0 and 7 gives 6.
                return stringNumber > 1 ? stringNumber - 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        public static int CountDuplicateStringPolylines(Database db)
        {
            // The only entry point that turns signatures on. It costs more, because every accepted
            // Polyline2d and Polyline3d has each of its vertices opened through the transaction.
            return ReadSnapshot(db, includeDuplicateStrings: true)
                .DuplicateStringPolylineCount;
        }

        /// <summary>
        /// Uses the same fallback order as the string layer: drawing properties, then Settings,
        /// then null.
        /// </summary>
        private static string ResolvePanelGroupLayerName()
        {
            try
            {
                return new DrawingProperties().Default.PanelGroupLayer;
            }
            catch
            {
                try
                {
                    return Settings.Default.PanelGroupLayer;
                }
                catch
                {
                }
            }
            return null;
        }

        private static void ReadPanelGroupCountData(BlockReference br, Transaction tr, string panelGroupLayerName, ref int xrecordCount, ref int layerCount, System.Collections.Generic.List<int> panelCounts, System.Collections.Generic.HashSet<string> panelHandles)
        {
            if (br == null)
            {
                return;
            }
            // The layer test runs before, and independently of, the XRecord test, so a reference
            // on the panel-group layer without an XRecord still raises layerCount. It is an exact
            // case-insensitive match, so xref-qualified names such as "X|layer" do not match here,
            // unlike in LayerNameMatches.
            if (!string.IsNullOrEmpty(panelGroupLayerName) && string.Equals(br.Layer, panelGroupLayerName, StringComparison.OrdinalIgnoreCase))
            {
                layerCount++;
            }

            // A LEAF-PANELGROUP XRecord in the extension dictionary marks one
            // panel group; its chunked JSON payload carries the panel handles.
            try
            {
                ObjectId extensionDictionaryId = br.ExtensionDictionary;
                if (extensionDictionaryId == ObjectId.Null)
                {
                    return;
                }

                DBDictionary extensionDictionary =
                    tr.GetObject(extensionDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (extensionDictionary == null ||
                    !extensionDictionary.Contains("LEAF-PANELGROUP"))
                {
                    return;
                }
                // Counted as soon as the entry exists, before the payload is read. A group whose
                // payload is missing, empty or unparsable still counts as a group but adds no
                // panels.
                xrecordCount++;

                ObjectId panelGroupId = extensionDictionary.GetAt("LEAF-PANELGROUP");
                Xrecord panelGroupXRecord =
                    tr.GetObject(panelGroupId, OpenMode.ForRead) as Xrecord;
                ResultBuffer resultBuffer = panelGroupXRecord?.Data;
                if (resultBuffer == null)
                {
                    return;
                }

                TypedValue[] values = resultBuffer.AsArray();
                // Fewer than two values cannot reach the second chunked string read below; the
                // group stays counted with no panels.
                if (values == null || values.Length < 2)
                {
                    return;
                }

                int index = 0;
                // The result is ignored; the call only moves index past the first chunked value so
                // the next call reads the JSON payload.
                BranchCmdCore.ReadChunkedStringPublic(values, ref index);
                string payload = BranchCmdCore.ReadChunkedStringPublic(values, ref index);
                if (string.IsNullOrEmpty(payload))
                {
                    return;
                }

                // A deserialization failure falls into the catch below. A null result is handled
                // inside AddGroupPanelCounts.
                PanelGroupJson pgData = JsonConvert.DeserializeObject<PanelGroupJson>(payload);
                AddGroupPanelCounts(pgData, panelCounts, panelHandles);
            }
            catch (Exception ex)
            {
                // Reporting has its own try, so a missing document or editor cannot stop the scan,
                // which goes on to the next entity.
                try
                {
                    Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
                    editor?.WriteMessage(
                        "\n[PaletteDrawingCounts] Skipped panel group " +
                        br.Handle.ToString() + ": XRecord parse failed: " +
                        ex.GetType().Name + ": " + ex.Message + "\n");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One panel group's count contribution: its panel count (added to
        /// panelCounts) and its panel handle identities (added to
        /// panelHandles, so panels shared between groups are counted once).
        /// Groups carrying neither handle list contribute nothing.
        /// </summary>
        internal static void AddGroupPanelCounts(
            PanelGroupJson pgData,
            List<int> panelCounts,
            ISet<string> panelHandles)
        {
            // A group whose two handle lists are both null adds nothing, not even a 0 entry. So
            // PanelGroupPanelCounts can be shorter than the number of XRecords counted.
            if (pgData == null ||
                (pgData.PanelHandlesList == null && pgData.AddedPanelHandlesList == null))
            {
                return;
            }

            // panelCounts receives the size of this list per group, while panelHandles merges
            // handles across groups by set semantics; ReadSnapshot's set ignores case.
            List<string> groupPanels =
                StrungCoverage.GroupPanelHandles(pgData);

            // Either collection may be null, so a caller can collect only per-group sizes or only
            // the distinct handles.
            panelCounts?.Add(groupPanels.Count);
            if (panelHandles != null)
            {
                foreach (string handle in groupPanels)
                {
                    panelHandles.Add(handle);
                }
            }
        }
        /// <summary>
        /// Reporting is best effort: with no active document the message is dropped, and any
        /// failure while writing is swallowed.
        /// </summary>
        private static void WriteCountError(string operation, Exception ex)
        {
            try {
                Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage($"\nPaletteDrawingCounts.{operation} failed: {ex.GetType().Name}: {ex.Message}");
            }
            catch {
            }
        }

        /// <summary>
        /// Both outputs are zeroed first, so a rejected entity always leaves panelCount and
        /// inverterNumber at 0.
        /// </summary>
        internal static bool TryGetStringPolylineInfo(Entity entity, string configuredStringLayer, out int panelCount, out int inverterNumber, bool includeForeignStringLayers = true)
        {
            panelCount = 0;
            inverterNumber = 0;

            bool isPathEntity = IsStringPathEntity(entity);
            bool hasLeafStringXData = TryReadStringXData(entity, out panelCount, out inverterNumber);
            // A null entity is neither a path nor tagged, so it ends up as NotAString.
            if (StringAcceptDecision(isPathEntity, hasLeafStringXData, entity?.Layer, configuredStringLayer, includeForeignStringLayers) != StringAcceptResult.Accept)
            {
                return false;
            }

            // Geometry-only string paths are real strings for counting, so
            // never count a string-like path as zero panels.
            if (panelCount <= 0)
            {
                // Example: an untagged four-vertex lightweight polyline gets 4 and a Line gets 2.
                // A tagged path reporting 0 panels takes the same estimate.
                panelCount = Math.Max(1, EstimateStringVertexCount(entity));
            }

            return true;
        }

        /// <summary>
        /// ForeignRejected marks a string-like path on a layer other than the configured one, as
        /// opposed to something that is not a string at all. TryGetStringPolylineInfo rejects both
        /// alike.
        /// </summary>
        internal enum StringAcceptResult
        {
            Accept,
            ForeignRejected,
            NotAString
        }

        /// <summary>
        /// The acceptance policy behind TryGetStringPolylineInfo, as a pure
        /// function. Accept = carries LEAF string identity (which overrides
        /// layer), or a path on a string-like layer that matches the
        /// configured layer, or "include foreign" is on.
        /// </summary>
        internal static StringAcceptResult StringAcceptDecision(
            bool pathEntity,
            bool hasLeafStringXData,
            string layer,
            string configuredLayer,
            bool includeForeign)
        {
            bool hasStringIdentity = hasLeafStringXData;
            if (!pathEntity && !hasStringIdentity)
            {
                return StringAcceptResult.NotAString;
            }

            // Example: an untagged Line on "DC STRINGS" with "STRING" configured is a path on a
            // string-like layer. It gives ForeignRejected when includeForeign is false and Accept
            // when it is true. A tagged non-path entity is accepted on any layer.
            bool looksLikeStringLayer = pathEntity
                && LooksLikeStringLayerName(layer, configuredLayer);
            // An untagged path on a layer that does not look like a string layer is NotAString,
            // whatever includeForeign says.
            if (!hasStringIdentity && !looksLikeStringLayer)
            {
                return StringAcceptResult.NotAString;
            }

            if (hasStringIdentity || includeForeign
                || LayerNameMatches(layer, configuredLayer))
            {
                return StringAcceptResult.Accept;
            }

            return StringAcceptResult.ForeignRejected;
        }

        /// <summary>
        /// The six curve types a string path may be drawn with; any other entity needs LEAF string
        /// XData to be accepted.
        /// </summary>
        private static bool IsStringPathEntity(Entity entity)
        {
            return entity is Polyline
                || entity is Polyline2d
                || entity is Polyline3d
                || entity is Line
                || entity is Arc
                || entity is Spline;
        }

        private static bool TryReadStringXData(Entity entity, out int panelCount, out int inverterNumber)
        {
            panelCount = 0;
            inverterNumber = 0;
            if (entity == null)
            {
                return false;
            }

            try
            {
                // Only the "LEAF" application's XData is read, and the buffer is disposed when the
                // block ends.
                using (ResultBuffer resultBuffer = entity.GetXDataForApplication("LEAF"))
                {
                    if (resultBuffer == null)
                    {
                        return false;
                    }

                    CableXData xData = new CableXData(resultBuffer);
                    // XData that parses but whose mWhich is not AppConstants.String, compared
                    // case-insensitively, gives no string identity.
                    if (!xData.mValid || !string.Equals(xData.mWhich, AppConstants.String, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // The panel count prefers the handle list. The mNumPanels text is used only
                    // when that list is null or empty and the text parses to a positive integer;
                    // for example, no handles and "12" give 12.
                    panelCount = xData.mPanelHandles?.Count ?? 0;
                    if (panelCount <= 0 &&
                        !string.IsNullOrWhiteSpace(xData.mNumPanels) &&
                        int.TryParse(xData.mNumPanels, out int fromText) &&
                        fromText > 0)
                    {
                        panelCount = fromText;
                    }

                    // The standard circuit parse is tried first, and the custom parse only when it
                    // yields 0 or less. Either way the entity counts as tagged.
                    inverterNumber = StringTag.GetInverterNumberFromCircuit(xData.mCircuit);
                    if (inverterNumber <= 0)
                    {
                        inverterNumber = StringTag.GetInverterNumberFromCircuitCustom(xData.mCircuit);
                    }

                    return true;
                }
            }
            catch
            {
                // Any exception while reading or parsing the XData treats the entity as untagged.
                return false;
            }
        }

        /// <summary>
        /// Polyline2d and Polyline3d count their vertex ids; Line, Arc and Spline count as their
        /// two ends. Anything else, or an exception, gives 1.
        /// </summary>
        private static int EstimateStringVertexCount(Entity entity)
        {
            try
            {
                if (entity is Polyline polyline)
                {
                    return Math.Max(0, polyline.NumberOfVertices);
                }

                if (entity is Polyline2d polyline2d)
                {
                    return CountVertexIds(polyline2d);
                }

                if (entity is Polyline3d polyline3d)
                {
                    return CountVertexIds(polyline3d);
                }

                if (entity is Line)
                {
                    return 2;
                }

                if (entity is Arc || entity is Spline)
                {
                    return 2;
                }
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// An exception partway through enumeration returns the count reached so far.
        /// </summary>
        private static int CountVertexIds(System.Collections.IEnumerable ids)
        {
            int count = 0;
            if (ids == null)
            {
                return count;
            }

            try
            {
                foreach (object _ in ids)
                {
                    count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Order matters: a match to the configured layer wins before any exclusion token is
        /// checked, so a configured layer whose name contains TAG or CABLE is still accepted.
        /// </summary>
        internal static bool LooksLikeStringLayerName(string actualLayer, string configuredStringLayer)
        {
            if (string.IsNullOrWhiteSpace(actualLayer))
            {
                return false;
            }

            if (LayerNameMatches(actualLayer, configuredStringLayer))
            {
                return true;
            }

            // Example: "XREF1|PV-DC_Strings" becomes "PV-DC_Strings", then " PV DC STRINGS ",
            // giving the tokens PV, DC and STRINGS. No token excludes it and STRINGS matches, so
            // the result is true. "STRING-TEXT" is false because of TEXT.
            string normalized = NormalizeLayerName(LeafLayerName(actualLayer));
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            string[] tokens = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Any(IsStringAnnotationToken))
            {
                return false;
            }

            if (tokens.Any(IsNonDcCableToken))
            {
                return false;
            }

            // The last check catches names that tokens miss. For example, "PV_DC_STRING2" gives
            // the token STRING2, which no token test matches, but with spaces removed
            // "PVDCSTRING2" contains DCSTRING.
            return tokens.Any(t =>
                       string.Equals(t, "STRING", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(t, "STRINGS", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(t, "DCSTRING", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(t, "DCSTRINGS", StringComparison.OrdinalIgnoreCase)) ||
                   normalized.Contains(" STRING ") ||
                   normalized.Contains(" STRINGS ") ||
                   normalized.Replace(" ", string.Empty).Contains("DCSTRING");
        }

        /// <summary>
        /// Both names must be non-blank, so a null configured layer never matches. Otherwise it
        /// matches the same name, or one ending in that name after the pipe or "$0$" separator that
        /// AutoCAD uses in xref-dependent and bound layer names.
        /// </summary>
        private static bool LayerNameMatches(string actualLayer, string expectedLayer)
        {
            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer))
            {
                return false;
            }

            return string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        private static string LeafLayerName(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
            {
                return string.Empty;
            }

            // Cuts after the last pipe, then after the last "$0$"; a trailing separator is left in
            // place because nothing would follow it. For example, "A|B$0$DC" becomes "B$0$DC" and
            // then "DC".
            int pipe = layer.LastIndexOf('|');
            if (pipe >= 0 && pipe + 1 < layer.Length)
            {
                layer = layer.Substring(pipe + 1);
            }

            int xref = layer.LastIndexOf("$0$", StringComparison.OrdinalIgnoreCase);
            if (xref >= 0 && xref + 3 < layer.Length)
            {
                layer = layer.Substring(xref + 3);
            }

            return layer;
        }

        private static string NormalizeLayerName(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
            {
                return string.Empty;
            }

            // Upper-cases, turns every non-letter-or-digit into a space and pads both ends. The
            // padding lets the caller's Contains(" STRING ") match whole words at the start or end
            // too; "pv-string" becomes " PV STRING ".
            var sb = new System.Text.StringBuilder(layer.Length + 2);
            sb.Append(' ');
            string upper = layer.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }

            sb.Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// A layer that names annotation for strings is vetoed even when it also says STRING.
        /// </summary>
        private static bool IsStringAnnotationToken(string token)
        {
            return string.Equals(token, "TEXT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "TAG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "TAGS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "LABEL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "LABELS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "ANNO", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "ANNOTATION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "ANNOTATIONS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A layer carrying any of these non-DC cable words is vetoed in the same way.
        /// </summary>
        private static bool IsNonDcCableToken(string token)
        {
            return string.Equals(token, "HOMERUN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "HOMERUNS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "FEEDER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "FEEDERS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "CABLE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "CABLES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Signatures use X and Y only, rounded to three decimals, so paths that differ only in Z
        /// compare equal. Arcs and splines are represented by their start, parameter-midpoint and
        /// end.
        /// </summary>
        private static string BuildStringPathSignature(Entity entity, Transaction tr)
        {
            if (entity == null)
            {
                return null;
            }

            var vertices = new List<string>();
            if (entity is Polyline polyline)
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    // Bulges are not part of the key, so two lightweight polylines with the same
                    // vertices but different bulges share a signature.
                    AddSignatureVertex(vertices, polyline.GetPoint2dAt(i).X, polyline.GetPoint2dAt(i).Y);
                }
            }
            else if (entity is Polyline2d polyline2d)
            {
                foreach (ObjectId id in polyline2d)
                {
                    // Vertex objects are opened through the caller's read transaction; non-vertex
                    // ids are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is Vertex2d vertex)
                    {
                        AddSignatureVertex(vertices, vertex.Position.X, vertex.Position.Y);
                    }
                }
            }
            else if (entity is Polyline3d polyline3d)
            {
                foreach (ObjectId id in polyline3d)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is PolylineVertex3d vertex)
                    {
                        AddSignatureVertex(vertices, vertex.Position.X, vertex.Position.Y);
                    }
                }
            }
            else if (entity is Line line)
            {
                AddSignatureVertex(vertices, line.StartPoint.X, line.StartPoint.Y);
                AddSignatureVertex(vertices, line.EndPoint.X, line.EndPoint.Y);
            }
            else if (entity is Arc arc)
            {
                AddCurveSignatureVertices(vertices, arc);
            }
            else if (entity is Spline spline)
            {
                AddCurveSignatureVertices(vertices, spline);
            }

            if (vertices.Count <= 0)
            {
                return null;
            }

            // The key does not depend on drawing direction: the smaller of the forward and
            // reversed joins is kept. A path drawn A to B and one drawn B to A therefore get the
            // same key and count as one duplicate pair.
            var reversed = vertices.AsEnumerable().Reverse().ToList();
            string forward = JoinSignature(vertices);
            string backward = JoinSignature(reversed);
            return string.CompareOrdinal(forward, backward) <= 0 ? forward : backward;
        }

        private static void AddCurveSignatureVertices(List<string> vertices, Curve curve)
        {
            if (vertices == null || curve == null)
            {
                return;
            }

            var curveVertices = new List<string>();
            // Each point is read in its own try, so one failure drops only that point and the rest
            // still form a shorter signature.
            try
            {
                AddSignatureVertex(curveVertices, curve.StartPoint.X, curve.StartPoint.Y);
            }
            catch
            {
            }

            try
            {
                // A point halfway through the parameter range tells apart curves that share
                // endpoints but bend differently.
                double mid = (curve.StartParam + curve.EndParam) / 2.0;
                Point3d point = curve.GetPointAtParameter(mid);
                AddSignatureVertex(curveVertices, point.X, point.Y);
            }
            catch
            {
            }

            try
            {
                AddSignatureVertex(curveVertices, curve.EndPoint.X, curve.EndPoint.Y);
            }
            catch
            {
            }

            vertices.AddRange(curveVertices);
        }

        private static void AddSignatureVertex(List<string> vertices, double x, double y)
        {
            if (vertices == null)
            {
                return;
            }

            // Each vertex is rounded to three places and formatted with the current culture; for
            // example, 1.23456 and -2 give "1.235,-2.000" when the decimal separator is a period.
            vertices.Add($"{Math.Round(x, 3):F3},{Math.Round(y, 3):F3}");
        }

        private static string JoinSignature(IEnumerable<string> vertices)
        {
            // Vertices are joined with '|', and an empty sequence gives an empty string.
            var sb = new System.Text.StringBuilder();
            foreach (string vertex in vertices)
            {
                if (sb.Length > 0)
                {
                    sb.Append('|');
                }

                sb.Append(vertex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mutable result of one scan. PanelGroupPanelCounts holds one entry per group that has
        /// handle lists, in ModelSpace order.
        /// </summary>
        internal sealed class DrawingCountSnapshot
        {
            public int PanelGroupCount { get; set; }
            public int PanelGroupPanelCount { get; set; }
            public List<int> PanelGroupPanelCounts { get; set; } = new List<int>();
            public int StringPolylineCount { get; set; }
            public int DuplicateStringPolylineCount { get; set; }
        }
    }

    /// <summary>
    /// Immutable pairing of a gate status with its message; IsReady is true only when the status is
    /// Ready.
    /// </summary>
    public sealed class PaletteZoneAdvanceGateResult
    {
        public PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public PaletteZoneAdvanceGateStatus Status { get; }
        public string Message { get; }
        public bool IsReady => Status == PaletteZoneAdvanceGateStatus.Ready;
    }
}
