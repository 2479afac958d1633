/*
 * Collects the combiner placement problem as read from the open drawing, plus any placement
 * result, and writes it as a single-line JSON file in a temp folder. DumpSnapshot is the
 * rescanning path. It refreshes the inverter lists, reads panel groups, trench, roads, string
 * cables, tracker rows, civil geometry, road buffers and a classified model-space scan, then can
 * run CombinerPlacementEngine.Place on what it read. DumpPlacementInputSnapshot and
 * DumpPlacementOutputSnapshot instead record a request the caller already built; of the
 * drawing-wide geometry they read only the CAD context scan. All paths share mDb, mDoc,
 * App.gInverterList and App.gL2CollectorList, and finish in WriteDump. Read failures are added to
 * the dump's errors or notes lists instead of being thrown, so a partial dump is still written.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;
using ObteVio.Pvcase;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// ZZDEV diagnostic command: writes the engine-facing drawing model to a JSON dump so combiner
    /// placement can be reviewed against DWG geometry.
    ///
    /// What's in the dump:
    ///   - Raw panel-group records, marker-derived panel groups and their polyline outlines
    ///   - L2 collector inverter insert points plus the L1/L2 inverter inventory
    ///   - Every string cable polyline
    ///   - The LEAF-TRENCH polyline, if any, and the access road lines
    ///   - Tracker rows, rack-end anchors, civil-drawing line geometry and road buffers
    ///   - A classified CAD context scan and the placement solution, if any
    /// </summary>
    public class CombinerPlacementDumpCmd : AcadCommandBase
    {
        /// <summary>
        /// Subfolder of the user's temp path. Every dump from every path is written here.
        /// </summary>
        private const string DumpFolderName = "LeafCombinerPlacementDebug";
        /// <summary>
        /// Cap on CAD context entities exported across all buckets. Once it is reached, each
        /// further exportable entity only increments omittedEntities.
        /// </summary>
        private const int MaxCadContextEntities = 60000;
        /// <summary>
        /// Per-bucket cap for any bucket that MaxEntitiesForCadContextBucket does not name. It is
        /// also reported as maxEntitiesPerBucket in the dump's caps block.
        /// </summary>
        private const int DefaultMaxCadContextEntitiesPerBucket = 8000;
        /// <summary>
        /// Largest vertex list written for one scanned entity or tracker footprint. Longer lists
        /// are evenly resampled by ProjectPointList, while vertexCount still reports the full
        /// count.
        /// </summary>
        private const int MaxCadContextVerticesPerEntity = 80;

        /// <summary>
        /// Manual entry point. It rescans everything and runs the engine itself, so the solution
        /// reflects the current drawing and the stored cable sizing defaults, or the refusal text
        /// if those defaults refuse.
        /// </summary>
        public string DumpProblemAndSolution()
        {
            // Both supplied-solution arguments are null because computeSolution replaces them with
            // the engine's own result or error.
            return DumpSnapshot(
                source: "ZZDEV Combiner placement dump / LEAFCOMBINERDUMP",
                stage: "manual",
                computeSolution: true,
                suppliedSolution: null,
                suppliedSolutionError: null,
                commandContext: null);
        }

        /// <summary>
        /// Rescan path that does not run the engine. With no result supplied, ProjectSolution
        /// writes success false and empty arrays.
        /// </summary>
        public string DumpPlacementInput(string source, object commandContext = null) =>
            DumpSnapshot(source, "input-before-placement", computeSolution: false, suppliedSolution: null, suppliedSolutionError: null, commandContext);

        /// <summary>
        /// Records the engine request exactly as the caller built it. Panel groups, strings and
        /// tracker rows come from the request, not from a rescan, so the dump can be replayed
        /// against what the engine actually received.
        /// </summary>
        public string DumpPlacementInputSnapshot(
            string source,
            CombinerPlacementRequest placementRequest,
            object commandContext = null)
        {
            var errors = new List<string>();
            var notes = new List<string>();
            // Scale still matters here even without a rescan, because the CAD context
            // classification reads tracker entities with it.
            double scale = ResolveMetersPerUnit();

            // LEAFCOMBINERAUTO already synchronized inverter geometry into App.g* before it built
            // this request. Snapshot the command-state lists directly instead of rescanning the drawing.
            notes.Add("Skipped drawing-wide inverter rescan; using LEAFCOMBINERAUTO command-state L1/L2 lists.");
            // The CAD context scan is the one drawing-wide walk this path keeps. Its failures land
            // in errors while the rest of the dump is still written.
            CadContextSnapshot cadContext = ReadCadContext(scale, errors);

            // A null request becomes an empty one, so every count below falls back to 0 and the
            // collection projections become empty lists.
            CombinerPlacementRequest request = placementRequest ?? new CombinerPlacementRequest();
            // The layer inventory is switched off, which avoids a second model-space walk on top
            // of ReadCadContext. solution is written as JSON null because there is no result yet.
            return WriteDump(new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = "input-before-placement",
                commandContext = commandContext,
                sourceOfTruth = new
                {
                    browserOnlyExperimental = "tools/combiner-placement-sim/index.html",
                    repeatability = "Render the exact LEAFCOMBINERAUTO engine request without rescanning the DWG."
                },
                drawing = BuildDrawingInfo(scale, includeLayerInventory: false),
                counts = new
                {
                    panelGroups = request.PanelGroups?.Count ?? 0,
                    l2Inverters = request.L2Inverters?.Count ?? 0,
                    alignmentVertices = request.AlignmentLine?.Count ?? 0,
                    accessRoadLines = request.AccessRoadLines?.Count ?? 0,
                    trackerRows = request.TrackerRows?.Count ?? 0,
                    preBuiltStrings = request.PreBuiltStrings?.Count ?? 0,
                    allInverters = App.gInverterList?.Count ?? 0,
                    l2ListDuplicateProbe = App.gL2CollectorList?.Count ?? 0,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities
                },
                problem = new
                {
                    cadContext = cadContext,
                    panelGroups = request.PanelGroups == null
                        ? new List<object>()
                        : request.PanelGroups.Select(ProjectPanelGroupCompact).ToList(),
                    l2Inverters = request.L2Inverters,
                    alignmentLine = request.AlignmentLine,
                    accessRoadLines = ProjectRoadLines(request.AccessRoadLines),
                    trackerRows = request.TrackerRows,
                    preBuiltStrings = request.PreBuiltStrings == null
                        ? new List<object>()
                        : request.PreBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    // What LEAFCOMBINERAUTO consumed from App.gInverterList / App.gL2CollectorList.
                    allInverters = SnapshotInverters(App.gInverterList),
                    l2CollectorInverters = SnapshotInverters(App.gL2CollectorList),
                    options = request.Options
                },
                solution = (object)null,
                notes = notes,
                errors = errors
            }, "input-before-placement");
        }

        /// <summary>
        /// Same layout as the input snapshot, plus the projected placement result. combiners counts
        /// the result's combiners, and a null result gives 0.
        /// </summary>
        public string DumpPlacementOutputSnapshot(
            string source,
            CombinerPlacementRequest placementRequest,
            CombinerPlacementResult placementResult,
            object commandContext = null)
        {
            var errors = new List<string>();
            var notes = new List<string>();
            double scale = ResolveMetersPerUnit();

            // Same note as the input path: the inverter sections come from the global lists as
            // they stand, not from a refresh.
            notes.Add("Skipped drawing-wide inverter rescan; using LEAFCOMBINERAUTO command-state L1/L2 lists.");
            CadContextSnapshot cadContext = ReadCadContext(scale, errors);

            // A null request gives empty problem sections, while the solution is still projected
            // from placementResult.
            CombinerPlacementRequest request = placementRequest ?? new CombinerPlacementRequest();
            // Differs from the input snapshot only in stage, repeatability text, the combiners
            // count, the l2InvertersDuplicateProbe count key and the solution section. Keep the
            // two in step when the schema changes.
            return WriteDump(new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = "output-after-placement",
                commandContext = commandContext,
                sourceOfTruth = new
                {
                    browserOnlyExperimental = "tools/combiner-placement-sim/index.html",
                    repeatability = "Render the exact LEAFCOMBINERAUTO engine request and final placement result without rescanning the DWG."
                },
                drawing = BuildDrawingInfo(scale, includeLayerInventory: false),
                counts = new
                {
                    panelGroups = request.PanelGroups?.Count ?? 0,
                    l2InvertersDuplicateProbe = request.L2Inverters?.Count ?? 0,
                    alignmentVertices = request.AlignmentLine?.Count ?? 0,
                    accessRoadLines = request.AccessRoadLines?.Count ?? 0,
                    trackerRows = request.TrackerRows?.Count ?? 0,
                    preBuiltStrings = request.PreBuiltStrings?.Count ?? 0,
                    combiners = placementResult?.Combiners?.Count ?? 0,
                    allInverters = App.gInverterList?.Count ?? 0,
                    l2ListDuplicateProbe = App.gL2CollectorList?.Count ?? 0,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities
                },
                problem = new
                {
                    cadContext = cadContext,
                    panelGroups = request.PanelGroups == null
                        ? new List<object>()
                        : request.PanelGroups.Select(ProjectPanelGroupCompact).ToList(),
                    l2Inverters = request.L2Inverters,
                    alignmentLine = request.AlignmentLine,
                    accessRoadLines = ProjectRoadLines(request.AccessRoadLines),
                    trackerRows = request.TrackerRows,
                    preBuiltStrings = request.PreBuiltStrings == null
                        ? new List<object>()
                        : request.PreBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    // What LEAFCOMBINERAUTO consumed from App.gInverterList / App.gL2CollectorList.
                    allInverters = SnapshotInverters(App.gInverterList),
                    l2CollectorInverters = SnapshotInverters(App.gL2CollectorList),
                    options = request.Options
                },
                solution = ProjectSolution(placementResult, null),
                notes = notes,
                errors = errors
            }, "output-after-placement");
        }

        /// <summary>
        /// Rescan path with a result supplied by the caller. The engine is not run, so the result
        /// is paired with freshly read drawing data rather than with the request that produced it.
        /// </summary>
        public string DumpPlacementOutput(
            string source,
            CombinerPlacementResult placementResult,
            object commandContext = null) =>
            DumpSnapshot(source, "output-after-placement", computeSolution: false, placementResult, suppliedSolutionError: null, commandContext);

        /// <summary>
        /// Rescanning path behind DumpProblemAndSolution, DumpPlacementInput and
        /// DumpPlacementOutput. The inverter refresh comes first so the inventory snapshots below
        /// read the refreshed lists. Each reader catches its own failures, which means one broken
        /// layer never stops the dump. The engine runs only when computeSolution is true and the
        /// stored defaults do not refuse.
        /// </summary>
        private string DumpSnapshot(
            string source,
            string stage,
            bool computeSolution,
            CombinerPlacementResult suppliedSolution,
            string suppliedSolutionError,
            object commandContext)
        {
            // errors receives full exception text from readers that mean missing data. notes
            // receives short messages for optional inputs such as trench and road lines.
            var errors = new List<string>();
            var notes = new List<string>();

            // Refresh App.gInverterList from the drawing before snapshotting it.
            var auto = new CombinerAutoCmd();
            // A failure here is only noted. The dump continues with whatever the global inverter
            // lists already held.
            try { App.gDocumentEventHandler?.GetAllInverters(mDoc); }
            catch (System.Exception ex) { notes.Add($"GetAllInverters failed: {ex.Message}"); }

            // Resolved once and passed to tracker reading, chord width estimation and CAD
            // classification, so all of them agree on one scale.
            double scale = ResolveMetersPerUnit();
            // Raw groups are read first because both the marker-derived inputs and the outline
            // records are built from this same list.
            List<PanelGroupData> rawGroups = ReadRawPanelGroups(auto, errors);
            // rejections lists the groups that coordinate resolution turned away, and it is
            // written out so the dump shows why a raw group has no input.
            List<PanelGroupInputXY> panelGroupInputs = BuildPanelGroupInputs(auto, rawGroups, errors, out List<string> rejections);
            // Outlines are read from the same raw list, so a group rejected above can still appear
            // with its outline.
            List<object> panelGroupOutlines = ReadPanelGroupOutlines(rawGroups, errors);
            // This one L2 list feeds string summary building, rack-end anchors and the engine
            // request, so all three see the same L2 positions.
            List<L2Snapshot> l2s = SnapshotL2Inverters();

            // Stays null when there is no LEAF-TRENCH polyline or the read fails. ProjectPolyline
            // then writes JSON null for alignmentLine.
            IReadOnlyList<XY> alignment = null;
            try { alignment = auto.ReadOptionalTrenchPolyline(); }
            catch (System.Exception ex) { notes.Add($"LEAF-TRENCH read failed: {ex.Message}"); }

            // Stays null on failure. The count then falls back to 0 and ProjectRoadLines writes an
            // empty list.
            IReadOnlyList<IReadOnlyList<XY>> roadLines = null;
            try { roadLines = auto.ReadAccessRoadLinesForPlacement(); }
            catch (System.Exception ex) { notes.Add($"Road/access line read failed: {ex.Message}"); }

            // Starts as an empty list so that both a throwing build and a null return leave a
            // non-null list for the count and the projection.
            List<StringSummary> preBuiltStrings = new List<StringSummary>();
            try { preBuiltStrings = auto.BuildStringSummariesFromCables(l2s) ?? new List<StringSummary>(); }
            catch (System.Exception ex) { notes.Add($"String cable summary build failed: {ex.Message}"); }

            // Reloads the cable dictionaries inside its own transaction before reading the string
            // cable polylines.
            List<object> stringCablePolylines = ReadStringCablePolylines(errors);
            // Raw tracker rows are kept for the detailed projection and for anchors. The engine
            // receives the reduced TrackerRowInputXY form built next.
            List<TrackerRow> trackerRows = ReadTrackerRows(scale, errors);
            List<TrackerRowInputXY> trackerInputs = BuildTrackerInputs(trackerRows, scale);

            // Rack-end anchor points: both tracker ends of every row, with the nearest L2 and the
            // nearest road-centerline distance, and which end the rack-end heuristic prefers.
            List<object> rackEndAnchors = BuildRackEndAnchors(trackerRows, l2s);

            // Full-resolution linear civil geometry on the named civil layers. Unlike the CAD
            // context items, these vertex lists are not resampled.
            List<object> civilGeometry = ReadCivilGeometry(errors);
            // Road buffer polygons are built at 4.0 by CivilRoadGeometry and echoed with that
            // value.
            object roadBuffers = ReadRoadBuffers(errors);
            // Model-space classification scan. Its omitted count shows how much the caps held
            // back.
            CadContextSnapshot cadContext = ReadCadContext(scale, errors);

            // Inverter inventory snapshot. Each entry: number, handle, IsL2, display name, insert
            // point, string count, box inputs and electrical zone.
            List<object> inverters = SnapshotInverters(App.gInverterList);
            // Covers the same global L2 list as the snapshot taken earlier, but with the full
            // inventory fields (zone, box inputs, string count) instead of only number, point and
            // handle.
            List<object> l2Inverters = SnapshotInverters(App.gL2CollectorList);

            // Defaults adjusted by the user's L1-per-L2 and combiner box connection settings. The
            // same options are projected into the dump and sent to the engine.
            CombinerPlacementOptions options = BuildOptions();

            // On the paths that do not compute, the caller's result and error pass through
            // untouched.
            CombinerPlacementResult solution = suppliedSolution;
            string solutionError = suppliedSolutionError;
            // Stored cable sizing defaults are only loaded when the engine will run, so the
            // non-computing paths never trigger a refusal.
            StoredDefaultsResult solutionDefaults = computeSolution
                ? CableSizingStoredDefaults.Create()
                : null;
            // A refusal stops the engine run. The refusal text goes to the command line and
            // becomes the solution error, so the dump records why no solution exists.
            if (solutionDefaults?.Refusal != null)
            {
                mWriter.WriteMessage("\n" + solutionDefaults.Refusal);
                solution = null;
                solutionError = solutionDefaults.Refusal;
            }
            else if (computeSolution)
            {
                try
                {
                    // The request is assembled only from what this method just read. The wire
                    // gauge provider wraps the stored defaults that were checked above.
                    solution = CombinerPlacementEngine.Place(new CombinerPlacementRequest
                    {
                        PanelGroups = panelGroupInputs,
                        L2Inverters = l2s,
                        AlignmentLine = alignment,
                        AccessRoadLines = roadLines,
                        TrackerRows = trackerInputs,
                        Options = options,
                        WireGaugeProvider = new ProjectCableSizingService(solutionDefaults.Defaults),
                        PreBuiltStrings = preBuiltStrings
                    });
                }
                catch (System.Exception ex)
                {
                    // The full exception text, including the stack, goes into solution.error,
                    // while notes gets only the message for a quick read.
                    solutionError = ex.ToString();
                    notes.Add($"Combiner placement engine failed for dump: {ex.Message}");
                }
            }

            // The drawing block here includes the layer inventory, which is one more full
            // model-space walk. The problem section carries both raw and engine-ready forms of
            // several inputs so they can be compared.
            var dump = new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = stage,
                commandContext = commandContext,
                sourceOfTruth = new
                {
                    browserOnlyExperimental = "tools/combiner-placement-sim/index.html",
                    repeatability = "Render raw problem layers and proposed solution against real DWG geometry."
                },
                drawing = BuildDrawingInfo(scale),
                counts = new
                {
                    rawPanelGroups = rawGroups.Count,
                    markerDerivedPanelGroups = panelGroupInputs.Count,
                    rejectedPanelGroups = rejections.Count,
                    preBuiltStrings = preBuiltStrings.Count,
                    stringCablePolylines = stringCablePolylines.Count,
                    accessRoadLines = roadLines?.Count ?? 0,
                    trackerRows = trackerRows.Count,
                    rackEndAnchors = rackEndAnchors.Count,
                    l2Inverters = l2s.Count,
                    inverters = inverters.Count,
                    civilGeometry = civilGeometry.Count,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities,
                    combiners = solution?.Combiners?.Count ?? 0
                },
                problem = new
                {
                    cadContext = cadContext,
                    options = ProjectOptions(options),
                    panelGroups = panelGroupInputs.Select(ProjectPanelGroupCompact).ToList(),
                    panelGroupOutlines = panelGroupOutlines,
                    rejectedPanelGroups = rejections,
                    preBuiltStrings = preBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    stringCablePolylines = stringCablePolylines,
                    l2Inverters = l2s.Select(ProjectL2).ToList(),
                    // What LEAFCOMBINERAUTO consumed from App.gInverterList / App.gL2CollectorList.
                    allInverters = inverters,
                    l2CollectorInverters = l2Inverters,
                    trackerRows = trackerRows.Select(ProjectTrackerRow).ToList(),
                    trackerInputs = trackerInputs.Select(ProjectTrackerInput).ToList(),
                    rackEndAnchors = rackEndAnchors,
                    alignmentLine = ProjectPolyline(alignment),
                    civilGeometry = civilGeometry,
                    roadBuffers = roadBuffers,
                    accessRoadLines = ProjectRoadLines(roadLines)
                },
                solution = ProjectSolution(solution, solutionError),
                notes = notes,
                errors = errors
            };

            // The stage string becomes part of the file name after WriteDump strips characters
            // that are unsafe in file names.
            string path = WriteDump(dump, stage);
            // The path is echoed to the command line and also returned to the caller.
            mWriter.WriteMessage("\nCombiner placement dump wrote: " + path);
            return path;
        }

        /// <summary>
        /// A failure logs the full exception and returns an empty list, so marker inputs and
        /// outlines built from it are also empty.
        /// </summary>
        private List<PanelGroupData> ReadRawPanelGroups(CombinerAutoCmd auto, List<string> errors)
        {
            try
            {
                return auto.ReadAllPanelGroupData(false) ?? new List<PanelGroupData>();
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadAllPanelGroupData failed: " + ex);
                return new List<PanelGroupData>();
            }
        }

        /// <summary>
        /// Runs coordinate resolution in its own transaction and commits it. If the call throws,
        /// rejections keeps the empty list assigned on entry and errors gets the full exception.
        /// </summary>
        private List<PanelGroupInputXY> BuildPanelGroupInputs(
            CombinerAutoCmd auto,
            List<PanelGroupData> raw,
            List<string> errors,
            out List<string> rejections)
        {
            // Assigned before the try so that the out parameter is always set, including when the
            // build throws.
            rejections = new List<string>();
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    List<PanelGroupInputXY> inputs = auto.BuildPanelGroupInputsWithCoordResolution(
                        raw,
                        mDb,
                        tr,
                        out rejections);
                    tr.Commit();
                    // A null result from the resolver is replaced so callers can count and project
                    // without null checks.
                    return inputs ?? new List<PanelGroupInputXY>();
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("BuildPanelGroupInputsWithCoordResolution failed: " + ex);
                return new List<PanelGroupInputXY>();
            }
        }

        /// <summary>
        /// Writes one record per outline polyline of each raw group, inside a single read
        /// transaction. A failing group is logged and skipped, and a failure of the whole
        /// transaction keeps the records already collected. Only vertex positions are written, with
        /// the polyline elevation as z, so arc segments show as straight chords.
        /// </summary>
        private List<object> ReadPanelGroupOutlines(List<PanelGroupData> raw, List<string> errors)
        {
            var output = new List<object>();
            if (raw == null || raw.Count == 0)
                return output;

            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    for (int groupIndex = 0; groupIndex < raw.Count; groupIndex++)
                    {
                        PanelGroupData data = raw[groupIndex];
                        if (data == null)
                            continue;
                        // Groups without a handle get an index-based id. For example, the third
                        // list entry becomes "panel-group-2", which links its outlines together in
                        // the dump.
                        string groupId = data.handle ?? "panel-group-" + groupIndex.ToString(CultureInfo.InvariantCulture);
                        try
                        {
                            List<Polyline> polys = data.GetPolylineOutlines(tr);
                            for (int polyIndex = 0; polyIndex < polys.Count; polyIndex++)
                            {
                                Polyline pl = polys[polyIndex];
                                var vertices = new List<object>();
                                for (int i = 0; i < pl.NumberOfVertices; i++)
                                {
                                    Point2d p2 = pl.GetPoint2dAt(i);
                                    // GetPoint2dAt gives plane coordinates only, so the polyline's
                                    // single elevation is added as z for every vertex.
                                    vertices.Add(Point(p2.X, p2.Y, pl.Elevation));
                                }
                                output.Add(new
                                {
                                    groupId,
                                    polylineIndex = polyIndex,
                                    closed = pl.Closed,
                                    vertices
                                });
                            }
                        }
                        catch (System.Exception ex)
                        {
                            errors.Add($"Panel group outline read failed for {groupId}: {ex.Message}");
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadPanelGroupOutlines failed: " + ex);
            }

            return output;
        }

        /// <summary>
        /// Reduces each L2 collector to its number, plan-view insert point and handle, which is the
        /// form the engine and anchor code use. The z of the insert point is dropped. A null global
        /// list gives an empty list, and null entries are skipped.
        /// </summary>
        private List<L2Snapshot> SnapshotL2Inverters()
        {
            var output = new List<L2Snapshot>();
            if (App.gL2CollectorList == null)
                return output;

            foreach (Inverter inv in App.gL2CollectorList)
            {
                if (inv == null)
                    continue;
                output.Add(new L2Snapshot(inv.mNumber, new XY(inv.mInsertPt.X, inv.mInsertPt.Y), inv.mHandle));
            }

            return output;
        }

        /// <summary>
        /// Projects inverters into the inventory form written under allInverters and
        /// l2CollectorInverters. A null list gives an empty list and null entries are skipped, so
        /// the count can be lower than the source list's Count.
        /// </summary>
        private List<object> SnapshotInverters(List<Inverter> inverters)
        {
            var output = new List<object>();
            if (inverters == null)
                return output;
            foreach (Inverter inv in inverters)
            {
                if (inv == null)
                    continue;
                output.Add(new
                {
                    number = inv.mNumber,
                    handle = inv.mHandle,
                    isL2 = inv.IsL2,
                    displayName = inv.DisplayName,
                    insertPt = Point(inv.mInsertPt.X, inv.mInsertPt.Y),
                    stringCount = inv.mStrings?.Count ?? 0,
                    boxInputs = inv.BoxInputCount,
                    zone = inv.ElectricalZoneName
                });
            }
            return output;
        }

        /// <summary>
        /// Walks model space once and classifies each entity into a bucket. Every visited entity,
        /// exported or not, updates its layer's stats and the summary tallies. The entity caps are
        /// checked before projection, so an entity over a cap costs only a counter increment. The
        /// summary and buckets are built outside the try, so a failure partway through still
        /// returns what was gathered, with the error recorded.
        /// </summary>
        private CadContextSnapshot ReadCadContext(double metersPerUnit, List<string> errors)
        {
            var summary = new CadContextSummary();
            var layers = new Dictionary<string, CadLayerStats>(StringComparer.OrdinalIgnoreCase);
            var buckets = new CadGeometryBuckets();
            var exportedByBucket = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null)
                            return;
                        summary.visitedEntities++;

                        // A null layer is pooled under the empty name so every entity is counted
                        // somewhere.
                        string layer = ent.Layer ?? "";
                        CadLayerStats layerStats = GetLayerStats(layers, layer);
                        layerStats.count++;
                        if (CivilDrawingTraversal.IsLinearCivilEntity(ent))
                            layerStats.linearCount++;
                        if (ent is BlockReference)
                            layerStats.blockCount++;

                        // The block name is read only for block references. It feeds the sample
                        // list and the name-based classification needles.
                        string blockName = ent is BlockReference directBr
                            ? ReadBlockName(directBr, tr)
                            : null;
                        AddLayerSample(layerStats, ent, blockName);

                        CadClassification classification =
                            ClassifyCadContextEntity(ent, tr, layer, blockName, metersPerUnit);
                        Increment(layerStats.kindCounts, classification.kind);
                        // Recomputed after each increment, so primaryKind always matches the
                        // tallies so far.
                        layerStats.primaryKind = MostCommonKind(layerStats.kindCounts);
                        // Tallied before the export and cap checks, so these entity counts include
                        // entities later omitted by a cap.
                        TallyCadContextSummary(summary, classification);

                        if (!classification.export)
                            return;

                        // Total cap first, then the bucket's own cap. Example: after 35000 racking
                        // items are exported, further racking entities are only counted as
                        // omitted, while other buckets keep exporting until 60000 in total.
                        if (summary.exportedEntities >= MaxCadContextEntities ||
                            ExportedCount(exportedByBucket, classification.bucket) >= MaxEntitiesForCadContextBucket(classification.bucket))
                        {
                            summary.omittedEntities++;
                            return;
                        }

                        // The projection depends on entity shape: a vertex list for linear
                        // entities, position plus tracker data for blocks, bounds only otherwise.
                        object item = ProjectCadContextEntity(ent, tr, transform, classification, blockName, metersPerUnit);
                        if (item == null)
                            return;

                        AddCadContextItem(buckets, classification.bucket, item);
                        Increment(exportedByBucket, classification.bucket);
                        summary.exportedEntities++;
                    });
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadCadContext failed: " + ex);
            }

            // The *Objects counts are exported items per bucket, unlike the *Entities tallies,
            // which also include omitted entities.
            summary.roadObjects = buckets.roads.Count;
            summary.rackingObjects = buckets.racking.Count;
            summary.panelObjects = buckets.panels.Count;
            summary.trenchObjects = buckets.trench.Count;
            summary.exclusionObjects = buckets.exclusions.Count;
            summary.boundaryObjects = buckets.boundaries.Count;
            summary.electricalObjects = buckets.electrical.Count;
            summary.otherCandidateObjects = buckets.otherCandidates.Count;

            // Layers are sorted by entity count, highest first, with ties broken by name. Only the
            // first 400 are kept, so very rare layers can be missing from the list while still
            // counted in the summary.
            return new CadContextSnapshot
            {
                schema = "leaf.combiner-cad-context.v1",
                summary = summary,
                layers = layers.Values
                    .OrderByDescending(l => l.count)
                    .ThenBy(l => l.layer, StringComparer.OrdinalIgnoreCase)
                    .Take(400)
                    .ToList(),
                geometry = buckets,
                caps = new
                {
                    maxEntities = MaxCadContextEntities,
                    maxEntitiesPerBucket = DefaultMaxCadContextEntitiesPerBucket,
                    maxRackingEntitiesPerBucket = MaxEntitiesForCadContextBucket("racking"),
                    maxPanelEntitiesPerBucket = MaxEntitiesForCadContextBucket("panels"),
                    maxVerticesPerEntity = MaxCadContextVerticesPerEntity
                }
            };
        }

        /// <summary>
        /// Racking and panel buckets get larger caps and otherCandidates a smaller one. For
        /// example, "racking" allows 35000, while "roads" falls to the default 8000.
        /// </summary>
        private static int MaxEntitiesForCadContextBucket(string bucket) =>
            bucket switch
            {
                "racking" => 35000,
                "panels" => 12000,
                "otherCandidates" => 2000,
                _ => DefaultMaxCadContextEntitiesPerBucket
            };

        /// <summary>
        /// The dictionary is case-insensitive, so "Roads" and "ROADS" share one stats record, which
        /// keeps the spelling of the first one seen.
        /// </summary>
        private static CadLayerStats GetLayerStats(Dictionary<string, CadLayerStats> layers, string layer)
        {
            if (!layers.TryGetValue(layer ?? "", out CadLayerStats stats))
            {
                stats = new CadLayerStats { layer = layer ?? "" };
                layers[layer ?? ""] = stats;
            }
            return stats;
        }

        /// <summary>
        /// Keeps up to 8 distinct entity type names and 8 distinct block names per layer, compared
        /// case-insensitively and kept in first-seen order.
        /// </summary>
        private static void AddLayerSample(CadLayerStats stats, Entity ent, string blockName)
        {
            if (stats == null || ent == null)
                return;

            string typeName = ent.GetType().Name;
            if (!string.IsNullOrWhiteSpace(typeName) &&
                stats.sampleTypes.Count < 8 &&
                !stats.sampleTypes.Any(t => string.Equals(t, typeName, StringComparison.OrdinalIgnoreCase)))
            {
                stats.sampleTypes.Add(typeName);
            }

            if (!string.IsNullOrWhiteSpace(blockName) &&
                stats.sampleBlockNames.Count < 8 &&
                !stats.sampleBlockNames.Any(t => string.Equals(t, blockName, StringComparison.OrdinalIgnoreCase)))
            {
                stats.sampleBlockNames.Add(blockName);
            }
        }

        /// <summary>
        /// Only five bucket names are tallied, and exclusions and boundaries share one counter.
        /// Electrical, otherCandidates and ignored entities fall through the switch without being
        /// counted here.
        /// </summary>
        private static void TallyCadContextSummary(CadContextSummary summary, CadClassification classification)
        {
            if (summary == null || classification == null)
                return;

            switch (classification.bucket)
            {
                case "roads":
                    summary.roadLikeEntities++;
                    break;
                case "racking":
                    summary.rackOrTrackerEntities++;
                    break;
                case "panels":
                    summary.panelOrArrayEntities++;
                    break;
                case "trench":
                    summary.trenchEntities++;
                    break;
                case "exclusions":
                case "boundaries":
                    summary.exclusionOrBoundaryEntities++;
                    break;
            }
        }

        /// <summary>
        /// A null dictionary, a null bucket or a missing key all read as 0, so a bucket's first
        /// export always passes its cap.
        /// </summary>
        private static int ExportedCount(Dictionary<string, int> counts, string bucket) =>
            counts != null && bucket != null && counts.TryGetValue(bucket, out int value)
                ? value
                : 0;

        /// <summary>
        /// Blank keys are ignored, so a classification with a blank kind or bucket is never
        /// tallied.
        /// </summary>
        private static void Increment(Dictionary<string, int> counts, string key, int amount = 1)
        {
            if (counts == null || string.IsNullOrWhiteSpace(key))
                return;
            counts[key] = counts.TryGetValue(key, out int value) ? value + amount : amount;
        }

        /// <summary>
        /// Ties go to the alphabetically first kind. For example, {road: 3, fence: 3} gives
        /// "fence". An empty map gives null.
        /// </summary>
        private static string MostCommonKind(Dictionary<string, int> kindCounts)
        {
            if (kindCounts == null || kindCounts.Count == 0)
                return null;
            return kindCounts.OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .First().Key;
        }

        /// <summary>
        /// Any unrecognized bucket name lands in otherCandidates. Entities in the ignored bucket
        /// never reach here because their export flag is false.
        /// </summary>
        private static void AddCadContextItem(CadGeometryBuckets buckets, string bucket, object item)
        {
            switch (bucket)
            {
                case "roads": buckets.roads.Add(item); break;
                case "racking": buckets.racking.Add(item); break;
                case "panels": buckets.panels.Add(item); break;
                case "trench": buckets.trench.Add(item); break;
                case "exclusions": buckets.exclusions.Add(item); break;
                case "boundaries": buckets.boundaries.Add(item); break;
                case "electrical": buckets.electrical.Add(item); break;
                default: buckets.otherCandidates.Add(item); break;
            }
        }

        /// <summary>
        /// The first matching rule wins, so the order of checks decides the bucket. Road layers are
        /// checked before everything, so even a tracker block on a road layer becomes a road.
        /// Name-based road, rack and panel matches also require a block or linear shape, while
        /// setback, fence, boundary, trench and electrical rules match on name alone. By the time
        /// the fallback runs, centerline, fence and setback layers have already returned, so it can
        /// only yield "awareness".
        /// </summary>
        private CadClassification ClassifyCadContextEntity(
            Entity ent,
            Transaction tr,
            string layer,
            string blockName,
            double metersPerUnit)
        {
            if (CivilLayers.IsRoadCenterline(layer))
                return CadKind("roads", "road-centerline", true);
            if (CivilLayers.IsRoadLayer(layer))
                return CadKind("roads", "road", true);

            bool shapeCandidate = IsCadContextShapeCandidate(ent);
            // Matches substrings after normalization. For example, layer "C_ROAD-EDGE" becomes "C
            // ROAD EDGE" and contains "ROAD".
            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "ROAD", "ROADS", "ROADWAY", "ACCESS", "DRIVE", "DRIVEWAY", "HAUL", "LANE", "FIRELANE", "GRAVEL", "ASPHALT"))
                return CadKind("roads", "road-candidate", true);

            if (CivilLayers.IsSetbackLayer(layer))
                return CadKind("exclusions", "setback", true);
            if (CivilLayers.IsFenceLayer(layer))
                return CadKind("exclusions", "fence", true);
            // Only the layer name is tested here. Block names are not consulted for wetlands or
            // streams.
            if (LayerLooksLike(layer, "WETL", "WETLAND", "STREAM", "WATR"))
                return CadKind("exclusions", "wetland-or-stream", true);

            // Boundary matching also tests only the layer name. Needles written with dashes match
            // layers that use spaces, dashes or underscores.
            if (LayerLooksLike(layer, "BNDY", "BOUNDARY", "PROP", "PROPERTY", "PARCEL", "SUBARRAY", "SUB-ARRAY", "ARRAY BOUNDARY", "ARRAY-BOUNDARY", "ARRAY LIMIT", "ARRAY-LIMIT", "ALIGNMENTLINE", "ALIGNMENT LINE"))
                return CadKind("boundaries", "boundary", true);

            // Trench is tested before electrical, so a layer containing both "TRENCH" and
            // "LEAF-DC" ends up in the trench bucket.
            if (LayerOrBlockLooksLike(layer, blockName, "LEAF-TRENCH", "TRENCH", "DUCTBANK", "DUCT-BANK"))
                return CadKind("trench", "trench", true);

            // Two ways to match: the exact layer name, including xref-prefixed forms, or a
            // normalized substring of the layer or block name.
            if (LayerIn(layer, new[] { "V-UTIL-SOLR-CONC-INVT-LINE", "V-UTIL-POWR-UGND-LINE", "V-UTIL-SUB" }) ||
                LayerOrBlockLooksLike(layer, blockName, "LEAF-CONDUIT", "LEAF-HOMERUN", "LEAF-DC", "INVT-LINE", "INVERTER-CONDUIT", "UGND-LINE", "UNDERGROUND-LINE"))
            {
                return CadKind("electrical", "electrical-corridor", true);
            }

            // Any entity that TrackerRowReader can read as a tracker counts, whatever its layer.
            // The geometry is discarded here and read again during projection.
            if (TrackerRowReader.TryReadTrackerEntity(ent, tr, metersPerUnit, out _))
                return CadKind("racking", "tracker-row", true);

            // Name-based racking applies only to blocks or linear entities that failed the tracker
            // read just above.
            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "FULL FRAMES", "TRACKER", "TRACKER ROW", "RACK", "TABLE", "TORQUE", "PILE"))
                return CadKind("racking", "rack-or-tracker", true);

            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "PANEL", "PANELS", "MODULE", "MODULES", "ARRAY", "PVCASE PV MODULES"))
                return CadKind("panels", "panel-or-array", true);

            // This fallback keeps awareness-layer entities in otherCandidates, so they are
            // exported under the smaller 2000 cap.
            string fallback = ClassifyCivilLayer(layer);
            if (fallback != null)
                return CadKind("otherCandidates", fallback, true);

            // Not exported, but still counted in its layer's kindCounts under "unclassified".
            return CadKind("ignored", "unclassified", false);
        }

        private static CadClassification CadKind(string bucket, string kind, bool export) =>
            new CadClassification
            {
                bucket = bucket,
                kind = kind,
                export = export
            };

        /// <summary>
        /// Shape test for name-based rules: a block reference or a linear civil entity. Text,
        /// hatches and similar entities fail it.
        /// </summary>
        private static bool IsCadContextShapeCandidate(Entity ent) =>
            ent is BlockReference || CivilDrawingTraversal.IsLinearCivilEntity(ent);

        /// <summary>
        /// Builds the JSON item for one exported entity. A linear entity whose vertices read
        /// successfully gives vertices and bounds. A block reference gives its transformed
        /// position, rotation and any tracker data. Anything else, including a linear entity whose
        /// vertex read fails, gives bounds only.
        /// </summary>
        private object ProjectCadContextEntity(
            Entity ent,
            Transaction tr,
            Matrix3d transform,
            CadClassification classification,
            string blockName,
            double metersPerUnit)
        {
            if (ent == null || classification == null)
                return null;

            // vertexCount reports the full count while vertices may be resampled down to
            // MaxCadContextVerticesPerEntity.
            if (CivilDrawingTraversal.IsLinearCivilEntity(ent) &&
                CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false,
                    out List<Point3d> vertices, out bool closed, out bool hasSourceZ))
            {
                return new
                {
                    source = "cad-scan",
                    kind = classification.kind,
                    bucket = classification.bucket,
                    handle = ent.Handle.ToString(),
                    entityType = ent.GetType().Name,
                    layer = ent.Layer,
                    closed = closed,
                    // The dump's decimated key carries hasSourceZ.
                    decimated = hasSourceZ,
                    vertexCount = vertices.Count,
                    bounds = BoundsFromPoints(vertices),
                    vertices = ProjectPointList(vertices, MaxCadContextVerticesPerEntity)
                };
            }

            if (ent is BlockReference br)
            {
                // The tracker read is repeated for every block, not only racking ones. When it
                // succeeds, kind becomes "tracker-row" even if the block was classified by name or
                // sits in another bucket.
                TrackerRowReader.TryReadTrackerEntity(br, tr, metersPerUnit, out TrackerRowReader.TrackerEntityGeometry tracker);
                var footprint = new List<Point3d>();
                if (tracker?.Footprint != null)
                {
                    // Footprint points are lifted to z 0 and passed through the nesting transform,
                    // so they land in world coordinates like the other points.
                    foreach (Autodesk.AutoCAD.Geometry.Point2d p in tracker.Footprint)
                        footprint.Add(new Point3d(p.X, p.Y, 0).TransformBy(transform));
                }

                // Bounds come from the footprint when one was read, and otherwise from the
                // entity's transformed extents. Axis points get the same transform as the
                // footprint.
                return new
                {
                    source = "cad-scan",
                    kind = tracker == null ? classification.kind : "tracker-row",
                    bucket = classification.bucket,
                    handle = ent.Handle.ToString(),
                    entityType = ent.GetType().Name,
                    layer = ent.Layer,
                    blockName = blockName,
                    point = Point(br.Position.TransformBy(transform)),
                    rotation = br.Rotation,
                    bounds = footprint.Count > 0 ? BoundsFromPoints(footprint) : BoundsFromEntity(ent, transform),
                    tracker = tracker == null ? null : new
                    {
                        rowIndex = tracker.Row.RowIndex,
                        subAreaId = tracker.Row.SubAreaId,
                        moduleSlots = tracker.Row.ModuleSlots,
                        axisStart = Point(new Point3d(tracker.Row.AxisStart.Item1, tracker.Row.AxisStart.Item2, 0).TransformBy(transform)),
                        axisEnd = Point(new Point3d(tracker.Row.AxisEnd.Item1, tracker.Row.AxisEnd.Item2, 0).TransformBy(transform)),
                        pitchMeters = tracker.Row.PitchMeters,
                        tiltDegrees = tracker.Row.TiltDegrees,
                        axisAzimuthDeg = tracker.Row.AxisAzimuthDeg,
                        pileTemplateName = tracker.Row.PileTemplateName
                    },
                    footprint = footprint.Count == 0
                        ? new List<object>()
                        : ProjectPointList(footprint, MaxCadContextVerticesPerEntity)
                };
            }

            // Bounds-only record. It is null when the entity's extents cannot be read.
            return new
            {
                source = "cad-scan",
                kind = classification.kind,
                bucket = classification.bucket,
                handle = ent.Handle.ToString(),
                entityType = ent.GetType().Name,
                layer = ent.Layer,
                bounds = BoundsFromEntity(ent, transform)
            };
        }

        /// <summary>
        /// For a dynamic block reference, DynamicBlockTableRecord is the definition carrying the
        /// user-facing name; BlockTableRecord can point at an anonymous record. Any failure returns
        /// null.
        /// </summary>
        private static string ReadBlockName(BlockReference br, Transaction tr)
        {
            if (br == null || tr == null)
                return null;
            try
            {
                ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                return tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord btr
                    ? btr.Name
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when either the layer or the block name contains any needle. A null block name
        /// simply fails its half.
        /// </summary>
        private static bool LayerOrBlockLooksLike(string layer, string blockName, params string[] needles) =>
            LayerLooksLike(layer, needles) || LayerLooksLike(blockName, needles);

        /// <summary>
        /// A null or blank value, or a null needle array, never matches. Blank needles are skipped.
        /// </summary>
        private static bool LayerLooksLike(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value) || needles == null)
                return false;
            // Xref separators ("|" and "$0$"), dashes and underscores are turned into spaces
            // before a case-insensitive substring test. So "SITE_ACCESS-ROAD" matches "ACCESS
            // ROAD" and "ROAD". Dashes in needles are turned into spaces the same way, so they
            // match the normalized text.
            string normalized = value.Replace("|", " ").Replace("$0$", " ").Replace("-", " ").Replace("_", " ").ToUpperInvariant();
            foreach (string n in needles)
            {
                if (!string.IsNullOrWhiteSpace(n) && normalized.Contains(n.Replace("-", " ").ToUpperInvariant()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// All eight corners of the extents box are transformed and then re-boxed, so a rotated or
        /// scaled nesting transform still yields an axis-aligned box enclosing the entity. Any
        /// exception from reading extents gives null bounds.
        /// </summary>
        private static object BoundsFromEntity(Entity ent, Matrix3d transform)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                var pts = new List<Point3d>
                {
                    new Point3d(ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z).TransformBy(transform),
                    new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MinPoint.Z).TransformBy(transform),
                    new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MinPoint.Z).TransformBy(transform),
                    new Point3d(ext.MaxPoint.X, ext.MaxPoint.Y, ext.MinPoint.Z).TransformBy(transform),
                    new Point3d(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.Z).TransformBy(transform),
                    new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z).TransformBy(transform),
                    new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MaxPoint.Z).TransformBy(transform),
                    new Point3d(ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z).TransformBy(transform)
                };
                return BoundsFromPoints(pts);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Component-wise minimum and maximum over all points. Null or empty input gives null,
        /// which serializes as JSON null.
        /// </summary>
        private static object BoundsFromPoints(IReadOnlyList<Point3d> points)
        {
            if (points == null || points.Count == 0)
                return null;
            double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), minZ = points.Min(p => p.Z);
            double maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y), maxZ = points.Max(p => p.Z);
            return new
            {
                min = Point(minX, minY, minZ),
                max = Point(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Writes every point when the list fits. Otherwise it picks maxPoints evenly spaced
        /// indices from first to last, rounding each one. For example, 100 points with a limit of
        /// 80 pick indices 0, 1, 3, 4 and so on up to 99, so the first and last points are always
        /// kept.
        /// </summary>
        private static List<object> ProjectPointList(IReadOnlyList<Point3d> points, int maxPoints)
        {
            var output = new List<object>();
            if (points == null || points.Count == 0)
                return output;
            if (points.Count <= maxPoints)
            {
                for (int i = 0; i < points.Count; i++)
                    output.Add(Point(points[i]));
                return output;
            }

            int last = -1;
            for (int i = 0; i < maxPoints; i++)
            {
                int idx = (int)Math.Round(i * (points.Count - 1) / (double)(maxPoints - 1));
                // Guards against writing the same index twice in a row after rounding.
                if (idx == last)
                    continue;
                output.Add(Point(points[idx]));
                last = idx;
            }
            return output;
        }

        /// <summary>
        /// Loads the cable dictionaries into App.gCableDictionary inside this transaction and then
        /// reads only the String entry. Cables whose object is not a Polyline are skipped. A
        /// failure partway through keeps the records already built and logs the full exception.
        /// </summary>
        private List<object> ReadStringCablePolylines(List<string> errors)
        {
            var output = new List<object>();
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    // This fills the global cable dictionary, so it also changes what other code
                    // reading App.gCableDictionary sees afterwards.
                    GetCableAndCircuitDictionaries(mDb, tr);
                    if (App.gCableDictionary != null &&
                        App.gCableDictionary.TryGetValue(AppConstants.String, out List<Cable> strings))
                    {
                        foreach (Cable c in strings)
                        {
                            if (c == null)
                                continue;
                            Polyline pl = tr.GetObject(c.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                            if (pl == null)
                                continue;
                            var vertices = new List<object>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                Point2d p = pl.GetPoint2dAt(i);
                                // Same vertex treatment as the panel outlines: plan coordinates
                                // with the polyline's elevation as z, and no arc data.
                                vertices.Add(Point(p.X, p.Y, pl.Elevation));
                            }

                            output.Add(new
                            {
                                handle = c.mHandle,
                                layer = pl.Layer,
                                circuit = c.mCircuit,
                                inverterNumber = c.mInverterNumber,
                                length = c.mLength,
                                cableData = c.mCableData == null ? null : new
                                {
                                    cableType = c.mCableData.mCableType,
                                    circuit = c.mCableData.mCircuit,
                                    polylineHandle = c.mCableData.mPolylineHandle,
                                    fromHandle = c.mCableData.mFromHandle,
                                    toHandle = c.mCableData.mToHandle,
                                    circuitTextHandle = c.mCableData.mCircuitTextHandle,
                                    numPanels = c.mCableData.mNumPanels,
                                    panelHandles = c.mCableData.mPanelHandles
                                },
                                vertices = vertices
                            });
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadStringCablePolylines failed: " + ex);
            }

            return output;
        }

        /// <summary>
        /// A null result or an exception both give an empty list. Only the exception is logged.
        /// </summary>
        private List<TrackerRow> ReadTrackerRows(double metersPerUnit, List<string> errors)
        {
            try
            {
                return TrackerRowReader.ReadTrackerRows(mDb, metersPerUnit) ?? new List<TrackerRow>();
            }
            catch (System.Exception ex)
            {
                errors.Add("TrackerRowReader.ReadTrackerRows failed: " + ex);
                return new List<TrackerRow>();
            }
        }

        /// <summary>
        /// Converts each row to the engine's input form. The handle is built from the row index,
        /// for example "tracker-row-7", and the chord width is estimated from coverage area or
        /// pitch. Null rows are skipped.
        /// </summary>
        private List<TrackerRowInputXY> BuildTrackerInputs(List<TrackerRow> rows, double metersPerUnit)
        {
            var output = new List<TrackerRowInputXY>();
            if (rows == null)
                return output;

            foreach (TrackerRow row in rows)
            {
                if (row == null)
                    continue;
                // A result of 0 means neither coverage area nor pitch data was usable for this
                // row.
                double chordWidth = EstimateTrackerChordWidth(row, metersPerUnit);
                output.Add(new TrackerRowInputXY
                {
                    Handle = "tracker-row-" + row.RowIndex.ToString(CultureInfo.InvariantCulture),
                    AxisStart = new XY(row.AxisStart.Item1, row.AxisStart.Item2),
                    AxisEnd = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2),
                    ChordWidth = chordWidth
                });
            }
            return output;
        }

        // -----------------------------------------------------------------------------
        // Rack-end anchor points
        // -----------------------------------------------------------------------------
        // For each tracker row, produce two anchor records (axis-start, axis-end), each tagged
        // with whether the rack-end heuristic prefers that end, so a viewer can draw all anchors
        // and highlight the preferred one per row.
        private List<object> BuildRackEndAnchors(List<TrackerRow> rows, List<L2Snapshot> l2s)
        {
            // Two anchors per non-null row, so the anchor count is at most twice the row count.
            var output = new List<object>();
            if (rows == null)
                return output;

            foreach (TrackerRow row in rows)
            {
                if (row == null)
                    continue;
                var start = new XY(row.AxisStart.Item1, row.AxisStart.Item2);
                var end = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2);

                // Each end finds its own nearest L2, so the two ends of one row can point at
                // different collectors.
                L2Snapshot? nearestStartL2 = FindNearestL2(start, l2s);
                L2Snapshot? nearestEndL2 = FindNearestL2(end, l2s);
                // Each call walks model space in its own transaction, so building anchors scans
                // the drawing twice per row.
                double startRoadDist = DistanceToNearestRoad(start);
                double endRoadDist = DistanceToNearestRoad(end);

                // Exactly one end per row is marked preferred, because the end anchor receives the
                // negation of this flag.
                bool startPreferred = PreferredRackEnd(start, end, nearestStartL2, nearestEndL2, startRoadDist, endRoadDist);

                output.Add(RackAnchor(row, "axis-start", start, nearestStartL2, startRoadDist, startPreferred));
                output.Add(RackAnchor(row, "axis-end", end, nearestEndL2, endRoadDist, !startPreferred));
            }
            return output;
        }

        /// <summary>
        /// Both distances are straight measurements in the same coordinates as the point. The road
        /// distance is written as null when no centerline segment was found, which shows up as
        /// positive infinity.
        /// </summary>
        private object RackAnchor(
            TrackerRow row,
            string endName,
            XY point,
            L2Snapshot? nearestL2,
            double roadDistance,
            bool preferred)
        {
            // The handle combines row index and end name, for example "rack-12-axis-start", so it
            // is unique per row end as long as row indices are unique.
            return new
            {
                handle = "rack-" + row.RowIndex.ToString(CultureInfo.InvariantCulture) + "-" + endName,
                rowIndex = row.RowIndex,
                subAreaId = row.SubAreaId,
                endName = endName,                    // axis-start | axis-end
                point = Point(point),
                nearestL2Number = nearestL2?.Number,
                distToNearestL2Ft = nearestL2 != null ? point.DistanceTo(nearestL2.Value.InsertPt) : (double?)null,
                distToNearestRoadFt = double.IsPositiveInfinity(roadDistance) ? (double?)null : roadDistance,
                preferredByEngineHeuristic = preferred
            };
        }

        // The end closer to a road centerline wins. On a tie (e.g. no road present), if both ends
        // share the same nearest L2 the end closer to it wins; otherwise the higher end wins.
        private bool PreferredRackEnd(
            XY start, XY end,
            L2Snapshot? nearestStartL2, L2Snapshot? nearestEndL2,
            double startRoadDistance, double endRoadDistance)
        {
            // With no road at all both distances are infinity, and infinity minus infinity is NaN.
            // NaN fails the > test, so that case also falls to the tie-break. Example: 10.0
            // against 25.3 makes the start preferred.
            if (Math.Abs(startRoadDistance - endRoadDistance) > 1e-6)
                return startRoadDistance < endRoadDistance;
            // Tie-break: same nearest L2 → step closer to it; else higher y.
            if (nearestStartL2.HasValue && nearestEndL2.HasValue &&
                nearestStartL2.Value.Number == nearestEndL2.Value.Number)
            {
                // Equal distances favor the start, because of <=.
                return start.DistanceTo(nearestStartL2.Value.InsertPt) <= end.DistanceTo(nearestEndL2.Value.InsertPt);
            }
            // Reached when the nearest L2s differ or either is missing. Equal Y values favor the
            // start.
            return start.Y >= end.Y;
        }

        /// <summary>
        /// Linear scan that keeps the first of equally near L2s. A null or empty list gives null,
        /// and then no L2 number or distance is written.
        /// </summary>
        private L2Snapshot? FindNearestL2(XY p, List<L2Snapshot> l2s)
        {
            if (l2s == null || l2s.Count == 0)
                return null;
            L2Snapshot best = l2s[0];
            double bestD = p.DistanceTo(best.InsertPt);
            for (int i = 1; i < l2s.Count; i++)
            {
                double d = p.DistanceTo(l2s[i].InsertPt);
                if (d < bestD)
                {
                    bestD = d;
                    best = l2s[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Exports every linear civil entity whose layer ClassifyCivilLayer names, with the full
        /// transformed vertex list. Entities whose vertices cannot be read are skipped without
        /// logging. A failure logs the full exception and keeps the records already added.
        /// </summary>
        private List<object> ReadCivilGeometry(List<string> errors)
        {
            var result = new List<object>();
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null || !CivilDrawingTraversal.IsLinearCivilEntity(ent))
                            return;

                        string kind = ClassifyCivilLayer(ent.Layer);
                        if (kind == null)
                            return;

                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false,
                                out List<Point3d> vertices, out bool closed, out bool hasSourceZ))
                        {
                            return;
                        }

                        // The kind here comes from the layer alone, unlike the CAD context kinds,
                        // which also consider block names and shape.
                        result.Add(new
                        {
                            kind = kind,
                            handle = ent.Handle.ToString(),
                            entityType = ent.GetType().Name,
                            layer = ent.Layer,
                            closed = closed,
                            // The dump's decimated key carries hasSourceZ.
                            decimated = hasSourceZ,
                            vertices = vertices.Select(p => (object)Point(p.X, p.Y, p.Z)).ToList()
                        });
                    });
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadCivilGeometry failed: " + ex);
            }
            return result;
        }

        /// <summary>
        /// The 4.0 passed to LoadRoadBufferPolygons is echoed as bufferFeet. The failure object has
        /// no bufferFeet key, so readers must allow for its absence.
        /// </summary>
        private object ReadRoadBuffers(List<string> errors)
        {
            try
            {
                // Each buffer polygon is a list of coordinate pairs, written with z 0.
                CivilRoadGeometry.RoadBufferLoadResult result = CivilRoadGeometry.LoadRoadBufferPolygons(mDb, 4.0);
                return new
                {
                    centerlineCount = result.CenterlineCount,
                    bufferFeet = 4.0,
                    buffers = result.Buffers.Select(poly =>
                        poly.Select(p => Point(p.Item1, p.Item2)).ToList()).ToList()
                };
            }
            catch (System.Exception ex)
            {
                errors.Add("ReadRoadBuffers failed: " + ex);
                return new { centerlineCount = 0, buffers = new object[0] };
            }
        }

        /// <summary>
        /// Returns the plan distance from p to the nearest road-centerline segment, ignoring z.
        /// Polylines with fewer than two vertices contribute nothing. When no centerline exists, or
        /// the scan throws before finding one, the result stays positive infinity. An exception is
        /// swallowed and keeps the best distance found so far.
        /// </summary>
        private double DistanceToNearestRoad(XY p)
        {
            double best = double.PositiveInfinity;
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null || !CivilLayers.IsRoadCenterline(ent.Layer))
                            return;
                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false,
                                out List<Point3d> vertices, out _, out _))
                        {
                            return;
                        }

                        // Each consecutive vertex pair is one segment. Closing segments of closed
                        // polylines are not added here.
                        for (int i = 1; i < vertices.Count; i++)
                        {
                            double dist = DistancePointToSegment(p,
                                new XY(vertices[i - 1].X, vertices[i - 1].Y),
                                new XY(vertices[i].X, vertices[i].Y));
                            if (dist < best)
                                best = dist;
                        }
                    });
                    tr.Commit();
                }
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// Fixed order: centerline, fence, setback, then the awareness layer list. A layer matching
        /// several rules gets the first. Null is returned for any other layer.
        /// </summary>
        private static string ClassifyCivilLayer(string layer)
        {
            if (CivilLayers.IsRoadCenterline(layer)) return "road-centerline";
            if (CivilLayers.IsFenceLayer(layer)) return "fence";
            if (CivilLayers.IsSetbackLayer(layer)) return "setback";
            if (LayerIn(layer, CivilLayers.AwarenessLayers)) return "awareness";
            return null;
        }

        /// <summary>
        /// Matches the exact name, or the name after an xref prefix. For example, "SITE|V-UTIL-SUB"
        /// and "SITE$0$V-UTIL-SUB" match "V-UTIL-SUB", but "V-UTIL-SUB-2" does not.
        /// </summary>
        private static bool LayerIn(string layer, IEnumerable<string> expected)
        {
            if (string.IsNullOrWhiteSpace(layer) || expected == null)
                return false;
            foreach (string candidate in expected)
            {
                if (string.Equals(layer, candidate, StringComparison.OrdinalIgnoreCase) ||
                    layer.EndsWith("|" + candidate, StringComparison.OrdinalIgnoreCase) ||
                    layer.EndsWith("$0$" + candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zero or negative settings leave the defaults in place. Example: 24 box connections gives
        /// target 24, max at least 24 and min 12. A setting of 3 gives min 2, since the minimum is
        /// never below 2.
        /// </summary>
        private CombinerPlacementOptions BuildOptions()
        {
            CombinerPlacementOptions options = CombinerPlacementOptions.CreateDefault();
            if (Properties.Settings.Default.L1CollectorsPerL2 > 0)
                options.MaxL1PerL2 = Properties.Settings.Default.L1CollectorsPerL2;
            int cb = Properties.Settings.Default.CombinerBoxConnections;
            if (cb > 0)
            {
                options.TargetInputs = cb;
                // The max is only raised, never lowered, so a default max above the setting is
                // kept.
                options.MaxInputs = Math.Max(cb, options.MaxInputs);
                options.MinInputs = Math.Max(cb / 2, 2);
            }
            return options;
        }

        /// <summary>
        /// Extents are read in a try because reading them can throw. On failure extents becomes
        /// JSON null. The layer inventory is a full model-space walk, which the snapshot paths
        /// skip.
        /// </summary>
        private object BuildDrawingInfo(double metersPerUnit, bool includeLayerInventory = true)
        {
            object extents = null;
            try
            {
                extents = new
                {
                    min = Point(mDb.Extmin.X, mDb.Extmin.Y, mDb.Extmin.Z),
                    max = Point(mDb.Extmax.X, mDb.Extmax.Y, mDb.Extmax.Z)
                };
            }
            catch
            {
            }

            return new
            {
                document = mDoc?.Name,
                filename = mDb?.Filename,
                insunits = mDb == null ? null : mDb.Insunits.ToString(),
                metersPerUnit = metersPerUnit,
                extents = extents,
                layers = includeLayerInventory ? ReadLayerInventory() : new List<object>()
            };
        }

        /// <summary>
        /// Counts entities per layer across model space, case-insensitively, sorted by count and
        /// then name, and adds each layer's civil classification. Failures are swallowed, so a
        /// partial walk still returns its counts.
        /// </summary>
        private List<object> ReadLayerInventory()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null)
                            return;
                        string layer = ent.Layer ?? "";
                        counts[layer] = counts.TryGetValue(layer, out int count) ? count + 1 : 1;
                    });
                    tr.Commit();
                }
            }
            catch
            {
            }
            return counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new
                {
                    layer = kv.Key,
                    count = kv.Value,
                    classifiedAs = ClassifyCivilLayer(kv.Key)
                })
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Tries the drawing scale resolver first. If it gives nothing above 1e-12 or throws, the
        /// feet setting gives 0.3048 meters per unit. Otherwise each unit is taken as one meter.
        /// </summary>
        private double ResolveMetersPerUnit()
        {
            double perUnit = 0;
            try
            {
                perUnit = DrawingScaleResolver.ResolveMetersPerUnit(mDb);
            }
            catch
            {
            }

            if (perUnit > 1e-12)
                return perUnit;

            try
            {
                var properties = new DrawingProperties();
                if (properties.Default != null && properties.Default.DrawingUnitIsFeet)
                    return 0.3048;
            }
            catch
            {
            }

            // Fall back to treating one drawing unit as one meter.
            return 1.0;
        }

        /// <summary>
        /// Estimates the width across a tracker row in drawing units. Coverage area divided by axis
        /// length is used first: 400 square units over a 100-unit axis gives 4. Otherwise pitch
        /// times GCR is converted from meters: 6 m × 0.35 = 2.1 m, which at 0.3048 m per unit gives
        /// about 6.89. Without either, the result is 0.
        /// </summary>
        private static double EstimateTrackerChordWidth(TrackerRow row, double metersPerUnit)
        {
            double dx = row.AxisEnd.Item1 - row.AxisStart.Item1;
            double dy = row.AxisEnd.Item2 - row.AxisStart.Item2;
            double axisLenDraft = Math.Sqrt(dx * dx + dy * dy);
            if (axisLenDraft > 1e-9 && row.CoverageAreaDrawingUnitsSq > 1e-9)
                return row.CoverageAreaDrawingUnitsSq / axisLenDraft;
            if (row.PitchMeters > 1e-9 && row.GcrRatio > 1e-9 && metersPerUnit > 1e-12)
                return row.PitchMeters * row.GcrRatio / metersPerUnit;
            return 0;
        }

        /// <summary>
        /// Flattens the options actually used. EndPolicy is written as its enum name so the JSON
        /// stays readable.
        /// </summary>
        private static object ProjectOptions(CombinerPlacementOptions options)
        {
            return new
            {
                targetInputs = options.TargetInputs,
                minInputs = options.MinInputs,
                maxInputs = options.MaxInputs,
                maxL1PerL2 = options.MaxL1PerL2,
                enclosureClearanceFt = options.EnclosureClearanceFt,
                minAlleyWidthFt = options.MinAlleyWidthFt,
                maxRoadWidthFt = options.MaxRoadWidthFt,
                roadAccessFreeDistanceFt = options.RoadAccessFreeDistanceFt,
                roadAccessWeight = options.RoadAccessWeight,
                stringMaxVdropPct = options.StringMaxVdropPct,
                trunkMaxVdropPct = options.TrunkMaxVdropPct,
                totalMaxVdropPct = options.TotalMaxVdropPct,
                weights = options.Weights,
                endPolicy = options.EndPolicy.ToString(),
                forceFixedTilt = options.ForceFixedTilt,
                routeHomerunsInCloud = options.RouteHomerunsInCloud
            };
        }

        /// <summary>
        /// Full panel-level projection of a group, with every panel's handle, center and size.
        /// </summary>
        private static object ProjectPanelGroup(PanelGroupInputXY group)
        {
            return new
            {
                groupId = group.GroupId,
                rowAngleRad = group.RowAngleRad,
                isSynthesizedFromOutline = group.IsSynthesizedFromOutline,
                panels = group.Panels == null ? new List<object>() : group.Panels.Select(ProjectPanel).ToList()
            };
        }

        /// <summary>
        /// Keeps only counts, center bounds and the sorted distinct positive string and L2 numbers
        /// of a group's panels. With no panels, the center bounds collapse to the origin, so check
        /// panelCount before reading them. A null group gives null.
        /// </summary>
        private static object ProjectPanelGroupCompact(PanelGroupInputXY group)
        {
            if (group == null)
                return null;

            int count = group.Panels?.Count ?? 0;
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            if (count > 0)
            {
                minX = group.Panels.Min(p => p.Center.X);
                minY = group.Panels.Min(p => p.Center.Y);
                maxX = group.Panels.Max(p => p.Center.X);
                maxY = group.Panels.Max(p => p.Center.Y);
            }

            return new
            {
                groupId = group.GroupId,
                rowAngleRad = group.RowAngleRad,
                isSynthesizedFromOutline = group.IsSynthesizedFromOutline,
                panelCount = count,
                centerBounds = new
                {
                    min = Point(minX, minY),
                    max = Point(maxX, maxY)
                },
                // Inverter assignments are part of the source input captured from the DWG markers,
                // so the debug snapshot keeps them while dropping the bulky per-panel geometry.
                stringNumbers = group.Panels == null
                    ? new List<int>()
                    : group.Panels.Where(p => p.StringNumber > 0).Select(p => p.StringNumber).Distinct().OrderBy(n => n).ToList(),
                l2Numbers = group.Panels == null
                    ? new List<int>()
                    : group.Panels.Where(p => p.L2Number > 0).Select(p => p.L2Number).Distinct().OrderBy(n => n).ToList()
            };
        }

        /// <summary>
        /// Writes one panel with its row and column indices and its L2 and string assignment.
        /// </summary>
        private static object ProjectPanel(PanelInputXY panel)
        {
            return new
            {
                handle = panel.Handle,
                center = Point(panel.Center),
                widthAlongRow = panel.WidthAlongRow,
                heightAcrossRow = panel.HeightAcrossRow,
                l2Number = panel.L2Number,
                stringNumber = panel.StringNumber,
                rowIndex = panel.RowIndex,
                colIndex = panel.ColIndex
            };
        }

        /// <summary>
        /// Full string summary including the handles of its panels.
        /// </summary>
        private static object ProjectStringSummary(StringSummary s)
        {
            return new
            {
                l2Number = s.L2Number,
                stringNumber = s.StringNumber,
                groupId = s.GroupId,
                rowIndex = s.RowIndex,
                physicalRowKey = s.PhysicalRowKey,
                colIndexMin = s.ColIndexMin,
                colIndexMax = s.ColIndexMax,
                rowAngleRad = s.RowAngleRad,
                panelCount = s.PanelCount,
                centroid = Point(s.Centroid),
                endpointA = Point(s.EndpointA),
                endpointB = Point(s.EndpointB),
                panels = s.Panels == null ? new List<string>() : s.Panels.Select(p => p.Handle).ToList()
            };
        }

        /// <summary>
        /// Same fields as ProjectStringSummary without the panel handle list, which keeps large
        /// dumps smaller. A null summary gives null.
        /// </summary>
        private static object ProjectStringSummaryCompact(StringSummary s)
        {
            if (s == null)
                return null;
            return new
            {
                l2Number = s.L2Number,
                stringNumber = s.StringNumber,
                groupId = s.GroupId,
                rowIndex = s.RowIndex,
                physicalRowKey = s.PhysicalRowKey,
                colIndexMin = s.ColIndexMin,
                colIndexMax = s.ColIndexMax,
                rowAngleRad = s.RowAngleRad,
                panelCount = s.PanelCount,
                centroid = Point(s.Centroid),
                endpointA = Point(s.EndpointA),
                endpointB = Point(s.EndpointB)
            };
        }

        /// <summary>
        /// The L2 point is written with z 0, matching the plan-view snapshot.
        /// </summary>
        private static object ProjectL2(L2Snapshot l2) =>
            new
            {
                number = l2.Number,
                handle = l2.Handle,
                insertPt = Point(l2.InsertPt)
            };

        /// <summary>
        /// Keeps both the meter-based and drawing-unit fields of a row, so the unit conversion can
        /// be checked from the dump.
        /// </summary>
        private static object ProjectTrackerRow(TrackerRow row)
        {
            return new
            {
                rowIndex = row.RowIndex,
                subAreaId = row.SubAreaId,
                axisStart = Point(row.AxisStart.Item1, row.AxisStart.Item2),
                axisEnd = Point(row.AxisEnd.Item1, row.AxisEnd.Item2),
                moduleSlots = row.ModuleSlots,
                lengthMeters = row.LengthMeters,
                physicalLengthMeters = row.PhysicalLengthMeters,
                coverageAreaSqM = row.CoverageAreaSqM,
                coverageAreaDrawingUnitsSq = row.CoverageAreaDrawingUnitsSq,
                pitchMeters = row.PitchMeters,
                gcrRatio = row.GcrRatio,
                hasTrackerGeometry = row.HasTrackerGeometry,
                tiltDegrees = row.TiltDegrees,
                axisAzimuthDeg = row.AxisAzimuthDeg,
                pileTemplateName = row.PileTemplateName,
                jointOffsetsAlongAxisM = row.JointOffsetsAlongAxisM
            };
        }

        /// <summary>
        /// Engine-facing tracker input. chordWidth is in drawing units, as estimated by
        /// EstimateTrackerChordWidth.
        /// </summary>
        private static object ProjectTrackerInput(TrackerRowInputXY row) =>
            new
            {
                handle = row.Handle,
                axisStart = Point(row.AxisStart),
                axisEnd = Point(row.AxisEnd),
                chordWidth = row.ChordWidth
            };

        /// <summary>
        /// A null result gives success false with the supplied error and empty arrays, and it has
        /// no warnings key. A result is projected whether or not it reports success, and the error
        /// is carried through even then.
        /// </summary>
        private static object ProjectSolution(CombinerPlacementResult result, string error)
        {
            if (result == null)
            {
                return new
                {
                    success = false,
                    error = error,
                    alignmentLine = new object[0],
                    detectedAlleys = new object[0],
                    l1ToL2Assignments = new object[0],
                    combiners = new object[0]
                };
            }

            return new
            {
                success = result.Success,
                error = error,
                warnings = result.Warnings,
                alignmentLine = ProjectPolyline(result.AlignmentLine),
                detectedAlleys = result.DetectedAlleys == null
                    ? new List<object>()
                    : result.DetectedAlleys.Select(ProjectAlley).ToList(),
                l1ToL2Assignments = result.L1ToL2Assignments,
                combiners = result.Combiners == null
                    ? new List<object>()
                    : result.Combiners.Select(ProjectPlacedCombiner).ToList()
            };
        }

        /// <summary>
        /// Alley kind is written as its enum name. The start, end and mid points are in world
        /// coordinates.
        /// </summary>
        private static object ProjectAlley(Alley alley)
        {
            return new
            {
                kind = alley.Kind.ToString(),
                width = alley.Width,
                rowAngleRad = alley.RowAngleRad,
                start = Point(alley.StartWorld),
                end = Point(alley.EndWorld),
                mid = Point(alley.MidWorld)
            };
        }

        /// <summary>
        /// Snap is written as its enum name. Routed and straight trunk distances sit side by side
        /// so routing detours can be compared.
        /// </summary>
        private static object ProjectPlacedCombiner(PlacedCombiner cb)
        {
            return new
            {
                l1Number = cb.L1Number,
                parentL2Number = cb.ParentL2Number,
                location = Point(cb.Location),
                servedStringIds = cb.ServedStringIds,
                inputCountUsed = cb.InputCountUsed,
                inputCountSku = cb.InputCountSku,
                snap = cb.Snap.ToString(),
                placementRationale = cb.PlacementRationale,
                stringSideVdrop = cb.StringSideVdrop,
                trunkVdrop = cb.TrunkVdrop,
                routedTrunkDistanceFt = cb.RoutedTrunkDistanceFt,
                straightTrunkDistanceFt = cb.StraightTrunkDistanceFt,
                trunkRoutePoints = ProjectPolyline(cb.TrunkRoutePoints)
            };
        }

        /// <summary>
        /// Null input gives null, not an empty list. An absent polyline and an empty one therefore
        /// stay distinct in the JSON.
        /// </summary>
        private static object ProjectPolyline(IReadOnlyList<XY> points)
        {
            if (points == null)
                return null;
            return points.Select(p => Point(p)).ToList();
        }

        /// <summary>
        /// Null lines and lines with fewer than two vertices are dropped. This list can therefore
        /// be shorter than the accessRoadLines count, which uses the raw Count.
        /// </summary>
        private static List<object> ProjectRoadLines(IReadOnlyList<IReadOnlyList<XY>> lines)
        {
            if (lines == null)
                return new List<object>();
            return lines.Where(line => line != null && line.Count >= 2).Select(line => (object)new
            {
                vertexCount = line.Count,
                vertices = ProjectPolyline(line)
            }).Cast<object>().ToList();
        }

        /// <summary>
        /// Plan points get z 0 so every point in the dump has the same three keys.
        /// </summary>
        private static object Point(XY point) =>
            Point(point.X, point.Y, 0);

        private static object Point(Point3d point) =>
            Point(point.X, point.Y, point.Z);

        private static object Point(double x, double y) =>
            Point(x, y, 0);

        /// <summary>
        /// Every point overload ends here, giving the shared {x, y, z} shape.
        /// </summary>
        private static object Point(double x, double y, double z) =>
            new
            {
                x = x,
                y = y,
                z = z
            };

        /// <summary>
        /// Projects p onto segment ab and clamps the parameter to the segment. Example: a = (0,0),
        /// b = (10,0), p = (4,3) gives t = 0.4 and distance 3; p = (-2,0) gives t clamped to 0 and
        /// distance 2. A segment with squared length under 1e-12 is treated as the point a.
        /// </summary>
        private static double DistancePointToSegment(XY p, XY a, XY b)
        {
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double len2 = abx * abx + aby * aby;
            if (len2 < 1e-12)
                return p.DistanceTo(a);
            double t = ((p.X - a.X) * abx + (p.Y - a.Y) * aby) / len2;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            return p.DistanceTo(new XY(a.X + abx * t, a.Y + aby * t));
        }

        /// <summary>
        /// Creates the folder if needed and names the file from the stage and a local timestamp
        /// with milliseconds. Characters other than letters, digits, '-' and '_' become '-', so
        /// "input-before-placement" passes through unchanged. A blank stage becomes "snapshot". A
        /// file with the same name is overwritten, and the JSON is written on a single line.
        /// </summary>
        private string WriteDump(object dump, string stage)
        {
            string folder = Path.Combine(Path.GetTempPath(), DumpFolderName);
            Directory.CreateDirectory(folder);

            string ts = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
            string safeStage = string.IsNullOrWhiteSpace(stage)
                ? "snapshot"
                : new string(stage.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-').ToArray());
            string path = Path.Combine(folder, $"combiner-placement-dump-{safeStage}-{ts}.json");

            File.WriteAllText(path, JsonConvert.SerializeObject(dump, Formatting.None));
            return path;
        }

        /// <summary>
        /// Lower-case property names become the JSON keys directly, so renaming a property changes
        /// the dump schema.
        /// </summary>
        private sealed class CadContextSnapshot
        {
            public string schema { get; set; }
            public CadContextSummary summary { get; set; }
            public List<CadLayerStats> layers { get; set; }
            public CadGeometryBuckets geometry { get; set; }
            public object caps { get; set; }
        }

        /// <summary>
        /// The *Entities counters are classification tallies that include omitted entities. The
        /// *Objects counters are set after the walk from bucket sizes.
        /// </summary>
        private sealed class CadContextSummary
        {
            public int visitedEntities { get; set; }
            public int exportedEntities { get; set; }
            public int omittedEntities { get; set; }
            public int roadLikeEntities { get; set; }
            public int rackOrTrackerEntities { get; set; }
            public int panelOrArrayEntities { get; set; }
            public int trenchEntities { get; set; }
            public int exclusionOrBoundaryEntities { get; set; }
            public int roadObjects { get; set; }
            public int rackingObjects { get; set; }
            public int panelObjects { get; set; }
            public int trenchObjects { get; set; }
            public int exclusionObjects { get; set; }
            public int boundaryObjects { get; set; }
            public int electricalObjects { get; set; }
            public int otherCandidateObjects { get; set; }
        }

        /// <summary>
        /// Each list holds projected items of one bucket. The property name is also the bucket
        /// string used by classification and the caps.
        /// </summary>
        private sealed class CadGeometryBuckets
        {
            public List<object> roads { get; set; } = new List<object>();
            public List<object> racking { get; set; } = new List<object>();
            public List<object> panels { get; set; } = new List<object>();
            public List<object> trench { get; set; } = new List<object>();
            public List<object> exclusions { get; set; } = new List<object>();
            public List<object> boundaries { get; set; } = new List<object>();
            public List<object> electrical { get; set; } = new List<object>();
            public List<object> otherCandidates { get; set; } = new List<object>();
        }

        /// <summary>
        /// Per-layer statistics, built up during the CAD context walk and sorted and truncated at
        /// the end.
        /// </summary>
        private sealed class CadLayerStats
        {
            public string layer { get; set; }
            public int count { get; set; }
            public int linearCount { get; set; }
            public int blockCount { get; set; }
            public string primaryKind { get; set; }
            public Dictionary<string, int> kindCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public List<string> sampleTypes { get; set; } = new List<string>();
            public List<string> sampleBlockNames { get; set; } = new List<string>();
        }

        /// <summary>
        /// bucket selects the geometry list and cap, kind is the finer label written on items, and
        /// export decides whether the entity is projected at all.
        /// </summary>
        private sealed class CadClassification
        {
            public string bucket { get; set; }
            public string kind { get; set; }
            public bool export { get; set; }
        }
    }
}
