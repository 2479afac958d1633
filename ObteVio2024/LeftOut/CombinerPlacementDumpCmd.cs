/*
 * Writes JSON diagnostic snapshots of the combiner placement problem, and optionally its solution,
 * into a temp folder for a browser tool to render. One path is DumpSnapshot, which rescans
 * inverters, reads panel groups, trench, roads, string cables, tracker rows, civil geometry, road
 * buffers and a classified CAD context from the drawing, and can run the placement engine. The
 * other path is the two Snapshot methods, which dump a caller-built request and result and read
 * only the CAD context and drawing info from the DWG. Both paths share mDb, mDoc, mWriter and the
 * App globals for inverters and cables. Every reader catches its own failure into the warnings or
 * errors lists, and those lists are written into the dump.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;
using ObteVio.CableSizing;
using ObteVio.Functions_and_Classes;
using ObteVio.Properties;
using ObteVio.Pvcase;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Each public method returns the full path of the JSON file it wrote. The private reader
    /// methods never throw to their caller: each returns an empty or partial result and records the
    /// problem in the list it was given.
    /// </summary>
    public class CombinerPlacementDumpCmd : AcadCommandBase
    {
        /// <summary>
        /// Folder created under the user temp path. WriteDump places every dump file here,
        /// whichever entry point produced it.
        /// </summary>
        private const string DumpFolderName = "LeafCombinerPlacementDebug";
        /// <summary>
        /// Global cap on exported CAD context entities across all buckets. Once it is reached,
        /// every later entity that classifies as exportable is counted as omitted instead of
        /// projected.
        /// </summary>
        private const int MaxCadContextEntities = 60000;
        /// <summary>
        /// Cap used for any bucket that MaxEntitiesForCadContextBucket does not name explicitly,
        /// that is roads, trench, exclusions, boundaries and electrical.
        /// </summary>
        private const int DefaultMaxCadContextEntitiesPerBucket = 8000;
        /// <summary>
        /// Upper limit on the points kept for one linear entity or footprint. ProjectPointList
        /// resamples longer vertex lists down to this count.
        /// </summary>
        private const int MaxCadContextVerticesPerEntity = 80;

        /// <summary>
        /// The manual entry point is the only shown caller that passes computeSolution true. It is
        /// therefore the only path that loads stored cable-sizing defaults and runs
        /// CombinerPlacementEngine.Place inside the dump.
        /// </summary>
        public string DumpProblemAndSolution()
        {
            return DumpSnapshot(
                "ZZDEV Combiner placement dump / LEAFCOMBINERDUMP",
                "manual",
                computeSolution: true,
                suppliedSolution: null,
                suppliedSolutionError: null,
                commandContext: null);
        }

        /// <summary>
        /// Reads the whole problem from the drawing without running the engine. The solution
        /// section then comes from ProjectSolution with a null result and a null error, so it reads
        /// success false with empty arrays.
        /// </summary>
        public string DumpPlacementInput(string source, object commandContext = null)
        {
            return DumpSnapshot(
                source,
                "input-before-placement",
                computeSolution: false,
                suppliedSolution: null,
                suppliedSolutionError: null,
                commandContext: commandContext);
        }

        /// <summary>
        /// The CAD context is still read live from the drawing, so this dump pairs the request with
        /// current geometry. The L1 and L2 device lists come from the App globals as they stand at
        /// call time. Unlike DumpSnapshot, nothing is written to the command line.
        /// </summary>
        public string DumpPlacementInputSnapshot(
            string source,
            CombinerPlacementRequest placementRequest,
            object commandContext = null)
        {
            var warnings = new List<string>();
            var errors = new List<string>();
            // The scale is resolved before the CAD context read because tracker detection during
            // classification takes metersPerUnit.
            double metersPerUnit = ResolveMetersPerUnit();

            // The input and output snapshot methods skip the inverter rescan and raw drawing
            // reads, and dump the request exactly as the caller built it. A null request becomes
            // an empty one so every count reads 0.
            warnings.Add("Skipped drawing-wide inverter rescan; using LEAFCOMBINERAUTO command-state L1/L2 lists.");
            // ReadCadContext always returns a snapshot with a non-null summary, even when its scan
            // throws, so the summary counts used below are safe to read.
            CadContextSnapshot cadContext = ReadCadContext(metersPerUnit, errors);
            CombinerPlacementRequest request = placementRequest ?? new CombinerPlacementRequest();

            // This uses the same schema id as DumpSnapshot but a smaller problem shape, with no
            // outlines, string polylines, anchors or civil geometry, and no layer inventory.
            var dump = new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = "input-before-placement",
                commandContext = commandContext,
                prototype = new
                {
                    browserTool = "tools/combiner-placement-sim/index.html",
                    instructions = "Render the exact LEAFCOMBINERAUTO engine request without rescanning the DWG."
                },
                drawing = BuildDrawingInfo(metersPerUnit, includeLayerInventory: false),
                counts = new
                {
                    panelGroups = request.PanelGroups == null ? 0 : request.PanelGroups.Count,
                    l2s = request.L2Inverters == null ? 0 : request.L2Inverters.Count,
                    alignmentVertices = request.AlignmentLine == null ? 0 : request.AlignmentLine.Count,
                    accessRoadLines = request.AccessRoadLines == null ? 0 : request.AccessRoadLines.Count,
                    trackerRows = request.TrackerRows == null ? 0 : request.TrackerRows.Count,
                    preBuiltStrings = request.PreBuiltStrings == null ? 0 : request.PreBuiltStrings.Count,
                    l1Inverters = App.gInverterList == null ? 0 : App.gInverterList.Count,
                    l1LogicalBlocks = App.gL2CollectorList == null ? 0 : App.gL2CollectorList.Count,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities
                },
                problem = new
                {
                    cadContext = cadContext,
                    panelGroups = request.PanelGroups == null ? new List<object>() : request.PanelGroups.Select(ProjectPanelGroupCompact).ToList(),
                    l2s = request.L2Inverters,
                    alignment = request.AlignmentLine,
                    accessRoadLines = ProjectRoadLines(request.AccessRoadLines),
                    trackerRows = request.TrackerRows,
                    preBuiltStrings = request.PreBuiltStrings == null ? new List<object>() : request.PreBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    inverters = SnapshotInverters(App.gInverterList),
                    l2Devices = SnapshotInverters(App.gL2CollectorList),
                    options = request.Options
                },
                solution = (object)null,
                warnings = warnings,
                errors = errors
            };

            // The literal stage string becomes part of the file name. The path WriteDump returns
            // is passed straight back to the caller.
            return WriteDump(dump, "input-before-placement");
        }

        /// <summary>
        /// Has the same structure as DumpPlacementInputSnapshot, plus counts.combinerRows and a
        /// projected solution. The error passed to ProjectSolution is always null here, so a null
        /// result shows success false with no error text.
        /// </summary>
        public string DumpPlacementOutputSnapshot(
            string source,
            CombinerPlacementRequest placementRequest,
            CombinerPlacementResult placementResult,
            object commandContext = null)
        {
            var warnings = new List<string>();
            var errors = new List<string>();
            double metersPerUnit = ResolveMetersPerUnit();

            // The warning is added unconditionally because this path never attempts the inverter
            // rescan.
            warnings.Add("Skipped drawing-wide inverter rescan; using LEAFCOMBINERAUTO command-state L1/L2 lists.");
            CadContextSnapshot cadContext = ReadCadContext(metersPerUnit, errors);
            // A null request is swapped for an empty one, so every request-based count below reads
            // 0 instead of throwing.
            CombinerPlacementRequest request = placementRequest ?? new CombinerPlacementRequest();

            // Apart from stage, instructions, counts.combinerRows and solution, this object has
            // the same fields as the one built in DumpPlacementInputSnapshot.
            var dump = new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = "output-after-placement",
                commandContext = commandContext,
                prototype = new
                {
                    browserTool = "tools/combiner-placement-sim/index.html",
                    instructions = "Render the exact LEAFCOMBINERAUTO engine request and final placement result without rescanning the DWG."
                },
                drawing = BuildDrawingInfo(metersPerUnit, includeLayerInventory: false),
                counts = new
                {
                    panelGroups = request.PanelGroups == null ? 0 : request.PanelGroups.Count,
                    l2s = request.L2Inverters == null ? 0 : request.L2Inverters.Count,
                    alignmentVertices = request.AlignmentLine == null ? 0 : request.AlignmentLine.Count,
                    accessRoadLines = request.AccessRoadLines == null ? 0 : request.AccessRoadLines.Count,
                    trackerRows = request.TrackerRows == null ? 0 : request.TrackerRows.Count,
                    preBuiltStrings = request.PreBuiltStrings == null ? 0 : request.PreBuiltStrings.Count,
                    combinerRows = placementResult == null || placementResult.Combiners == null ? 0 : placementResult.Combiners.Count,
                    l1Inverters = App.gInverterList == null ? 0 : App.gInverterList.Count,
                    l1LogicalBlocks = App.gL2CollectorList == null ? 0 : App.gL2CollectorList.Count,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities
                },
                problem = new
                {
                    cadContext = cadContext,
                    panelGroups = request.PanelGroups == null ? new List<object>() : request.PanelGroups.Select(ProjectPanelGroupCompact).ToList(),
                    l2s = request.L2Inverters,
                    alignment = request.AlignmentLine,
                    accessRoadLines = ProjectRoadLines(request.AccessRoadLines),
                    trackerRows = request.TrackerRows,
                    preBuiltStrings = request.PreBuiltStrings == null ? new List<object>() : request.PreBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    inverters = SnapshotInverters(App.gInverterList),
                    l2Devices = SnapshotInverters(App.gL2CollectorList),
                    options = request.Options
                },
                solution = ProjectSolution(placementResult, null),
                warnings = warnings,
                errors = errors
            };

            // The stage string matches the one DumpPlacementOutput uses, so both kinds of output
            // dump share a file-name prefix.
            return WriteDump(dump, "output-after-placement");
        }

        /// <summary>
        /// Re-reads the full problem from the drawing and attaches a result the caller already
        /// computed. No stored defaults are loaded and the engine is not run.
        /// </summary>
        public string DumpPlacementOutput(
            string source,
            CombinerPlacementResult placementResult,
            object commandContext = null)
        {
            return DumpSnapshot(
                source,
                "output-after-placement",
                computeSolution: false,
                suppliedSolution: placementResult,
                suppliedSolutionError: null,
                commandContext: commandContext);
        }

        /// <summary>
        /// The three public callers choose one of three modes: compute a solution (manual), no
        /// solution (input), or a supplied solution (output). Every shown caller passes a null
        /// suppliedSolutionError, so on the non-computing paths the solution error stays null.
        /// </summary>
        private string DumpSnapshot(
            string source,
            string stage,
            bool computeSolution,
            CombinerPlacementResult suppliedSolution,
            string suppliedSolutionError,
            object commandContext)
        {
            var warnings = new List<string>();
            var errors = new List<string>();
            // One CombinerAutoCmd instance supplies every drawing reader used below: panel groups,
            // trench, access roads and string summaries.
            var auto = new CombinerAutoCmd();

            try
            {
                // The inverter rescan refreshes the global lists that SnapshotL2Inverters and
                // SnapshotInverters read below, so it has to run before them. A failure only adds
                // a warning and the stale lists are used.
                App.gDocumentEventHandler?.GetAllInverters(mDoc);
            }
            catch (Exception ex)
            {
                // A rescan failure is only a warning. The dump continues with whatever the global
                // lists held before.
                warnings.Add($"GetAllInverters failed: {ex.Message}");
            }
            // The scale is resolved after the rescan. It feeds the tracker row read, the tracker
            // chord widths and the CAD context classification.
            double metersPerUnit = ResolveMetersPerUnit();

            // Each reader catches its own exceptions and returns an empty result, so one failing
            // layer never stops the dump. Read failures count as errors, and optional inputs count
            // as warnings.
            List<PanelGroupData> rawPanelGroups = ReadRawPanelGroups(auto, errors);
            // Rejected screens come back as strings from the coordinate resolution. They are
            // written into problem.rejectedScreens as they are and counted in
            // counts.rejectedScreens.
            List<PanelGroupInputXY> inputs = BuildPanelGroupInputs(auto, rawPanelGroups, errors, out List<string> rejectedScreens);
            // Outlines are read from the raw groups, not from the built inputs, so a group that
            // input building dropped can still appear in panelGroupOutlines.
            List<object> panelGroupOutlines = ReadPanelGroupOutlines(rawPanelGroups, errors);
            // The L2 snapshot reads gL2CollectorList after the rescan. The same list is projected
            // again below as l2Devices.
            List<L2Snapshot> l2s = SnapshotL2Inverters();
            // This stays null when the read fails. The dump then shows alignment as null, and the
            // engine request gets a null AlignmentLine.
            IReadOnlyList<XY> alignment = null;
            try
            {
                alignment = auto.ReadOptionalTrenchPolyline();
            }
            catch (Exception ex)
            {
                // Only the exception message is kept here, while the reader helpers below store
                // the full exception text in errors.
                warnings.Add($"LEAF-TRENCH read failed: {ex.Message}");
            }
            // When this stays null, counts.accessRoadLines reads 0 and ProjectRoadLines emits an
            // empty list.
            IReadOnlyList<IReadOnlyList<XY>> accessRoadLines = null;
            try
            {
                accessRoadLines = auto.ReadAccessRoadLinesForPlacement();
            }
            catch (Exception ex)
            {
                warnings.Add($"Road/access line read failed: {ex.Message}");
            }

            // The list starts empty so that a failed or null build still leaves a list for the
            // counts, the projection and the engine request.
            List<StringSummary> preBuiltStrings = new List<StringSummary>();
            try
            {
                // String summaries depend on the L2 snapshot taken above, so l2s must be built
                // first.
                preBuiltStrings = auto.BuildStringSummariesFromCables(l2s) ?? new List<StringSummary>();
            }
            catch (Exception ex)
            {
                warnings.Add($"String cable summary build failed: {ex.Message}");
            }

            // Each reader from here on opens its own transaction or model-space scan. They are
            // independent, so a failure in one leaves the others intact.
            List<object> stringPolylines = ReadStringCablePolylines(errors);
            List<TrackerRow> trackerRows = ReadTrackerRows(metersPerUnit, errors);
            List<TrackerRowInputXY> trackerInputs = BuildTrackerInputs(trackerRows, metersPerUnit);
            // The anchors are written to the dump only. They are not part of the engine request
            // built below.
            List<object> rackEndAnchors = BuildRackEndAnchors(trackerRows, l2s);
            List<object> civilGeometry = ReadCivilGeometry(errors);
            object roadBuffers = ReadRoadBuffers(errors);
            // This is a separate full model-space walk, in addition to the ones made by the civil
            // geometry read, the road buffers and the layer inventory.
            CadContextSnapshot cadContext = ReadCadContext(metersPerUnit, errors);
            // Both device lists are projected in the same shape by SnapshotInverters.
            List<object> inverters = SnapshotInverters(App.gInverterList);
            List<object> l2Devices = SnapshotInverters(App.gL2CollectorList);

            // The options are built from settings every time, even when no solution is computed,
            // so the dump records the values the engine would receive.
            CombinerPlacementOptions options = BuildOptions();
            // When computeSolution is false, the supplied result and error pass through unchanged
            // into ProjectSolution.
            CombinerPlacementResult solution = suppliedSolution;
            string solutionError = suppliedSolutionError;
            StoredDefaultsResult storedDefaults = computeSolution ? CableSizingStoredDefaults.Create() : null;
            // Defaults are created only when the solution is computed. A refusal replaces any
            // solution with null and records the refusal text as the error, so the dump is still
            // written.
            if (storedDefaults is { Refusal: not null })
            {
                // The refusal text is echoed to the command line as well as stored in
                // solution.error.
                mWriter.WriteMessage($"\n{storedDefaults.Refusal}");
                solution = null;
                solutionError = storedDefaults.Refusal;
            }
            else if (computeSolution)
            {
                try
                {
                    // The request is built from the same lists that are dumped, so problem shows
                    // what the engine saw. Tracker rows go to the engine only as chord-width
                    // inputs but are dumped both raw and as inputs. Wire gauges come from the
                    // stored defaults loaded above.
                    solution = CombinerPlacementEngine.Place(new CombinerPlacementRequest
                    {
                        PanelGroups = inputs,
                        L2Inverters = l2s,
                        AlignmentLine = alignment,
                        AccessRoadLines = accessRoadLines,
                        TrackerRows = trackerInputs,
                        Options = options,
                        WireGaugeProvider = new ProjectCableSizingService(storedDefaults.Defaults),
                        PreBuiltStrings = preBuiltStrings
                    });
                }
                catch (Exception ex)
                {
                    // solution.error gets the full exception text including the stack, while
                    // warnings gets only the message.
                    solutionError = ex.ToString();
                    warnings.Add($"Combiner placement engine failed for dump: {ex.Message}");
                }
            }

            // This full dump includes the layer inventory, because BuildDrawingInfo is called with
            // its default of true. It also projects options through ProjectOptions, while the
            // Snapshot methods serialize request.Options directly.
            var dump = new
            {
                schema = "leaf.combiner-placement-dump.v1",
                capturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                source = source,
                stage = stage,
                commandContext = commandContext,
                prototype = new
                {
                    browserTool = "tools/combiner-placement-sim/index.html",
                    instructions = "Render raw problem layers and proposed solution against real DWG geometry."
                },
                drawing = BuildDrawingInfo(metersPerUnit),
                counts = new
                {
                    panelGroups = rawPanelGroups.Count,
                    panelInputGroups = inputs.Count,
                    rejectedScreens = rejectedScreens.Count,
                    preBuiltStrings = preBuiltStrings.Count,
                    stringCablePolylines = stringPolylines.Count,
                    accessRoadLines = accessRoadLines == null ? 0 : accessRoadLines.Count,
                    trackerRows = trackerRows.Count,
                    rackEndAnchors = rackEndAnchors.Count,
                    l2s = l2s.Count,
                    l1Inverters = inverters.Count,
                    civilGeometry = civilGeometry.Count,
                    cadContextEntities = cadContext.summary.exportedEntities,
                    cadContextOmitted = cadContext.summary.omittedEntities,
                    combinerRows = solution == null || solution.Combiners == null ? 0 : solution.Combiners.Count
                },
                problem = new
                {
                    cadContext = cadContext,
                    options = ProjectOptions(options),
                    panelGroups = inputs.Select(ProjectPanelGroupCompact).ToList(),
                    panelGroupOutlines = panelGroupOutlines,
                    rejectedScreens = rejectedScreens,
                    preBuiltStrings = preBuiltStrings.Select(ProjectStringSummaryCompact).ToList(),
                    stringPolylines = stringPolylines,
                    l2s = l2s.Select(ProjectL2).ToList(),
                    inverters = inverters,
                    l2Devices = l2Devices,
                    trackerRows = trackerRows.Select(ProjectTrackerRow).ToList(),
                    trackerInputs = trackerInputs.Select(ProjectTrackerInput).ToList(),
                    rackEndAnchors = rackEndAnchors,
                    alignment = ProjectPolyline(alignment),
                    civilGeometry = civilGeometry,
                    roadBuffers = roadBuffers,
                    accessRoadLines = ProjectRoadLines(accessRoadLines)
                },
                solution = ProjectSolution(solution, solutionError),
                warnings = warnings,
                errors = errors
            };

            string path = WriteDump(dump, stage);
            // Of the shown entry paths, this is the only one that prints the dump path to the
            // command line.
            mWriter.WriteMessage($"\nCombiner placement dump wrote: {path}");
            return path;
        }

        /// <summary>
        /// A failure records the full exception in errors and returns an empty list, so outline
        /// reading and input building then see zero groups.
        /// </summary>
        private List<PanelGroupData> ReadRawPanelGroups(CombinerAutoCmd auto, List<string> errors)
        {
            try
            {
                return auto.ReadAllPanelGroupData(includeSetbackGrowth: false) ?? new List<PanelGroupData>();
            }
            catch (Exception ex)
            {
                errors.Add($"ReadAllPanelGroupData failed: {ex}");
                return new List<PanelGroupData>();
            }
        }

        /// <summary>
        /// Runs the coordinate-resolving input builder inside its own transaction. The transaction
        /// is committed only when the builder returns; on an exception, disposal ends it without a
        /// commit.
        /// </summary>
        private List<PanelGroupInputXY> BuildPanelGroupInputs(
            CombinerAutoCmd auto,
            List<PanelGroupData> raw,
            List<string> errors,
            out List<string> rejections)
        {
            // The list is assigned first so the out parameter holds a list even when the builder
            // throws before setting it.
            rejections = new List<string>();
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    List<PanelGroupInputXY> inputs = auto.BuildPanelGroupInputsWithCoordResolution(raw, mDb, tr, out rejections)
                        ?? new List<PanelGroupInputXY>();
                    tr.Commit();
                    return inputs;
                }
            }
            catch (Exception ex)
            {
                errors.Add($"BuildPanelGroupInputsWithCoordResolution failed: {ex}");
                return new List<PanelGroupInputXY>();
            }
        }

        private List<object> ReadPanelGroupOutlines(List<PanelGroupData> raw, List<string> errors)
        {
            var result = new List<object>();
            // A null or empty group list returns at once without opening a transaction.
            if (raw == null || raw.Count == 0) return result;

            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    for (int groupIndex = 0; groupIndex < raw.Count; groupIndex++)
                    {
                        PanelGroupData group = raw[groupIndex];
                        // Null entries are skipped, but their index is still consumed, so fallback
                        // ids keep the positions of the raw list.
                        if (group == null) continue;
                        // The handle is used as the id when present, otherwise the index in the
                        // raw list. Outline failures are logged per group so the other groups are
                        // still exported.
                        string groupId = group.handle ?? "panel-group-" + groupIndex.ToString(CultureInfo.InvariantCulture);
                        try
                        {
                            // The outlines are read through the open transaction. Their vertices
                            // are copied into plain objects before the commit, so the dump holds
                            // no database objects.
                            List<Polyline> polys = group.GetPolylineOutlines(tr);
                            for (int polyIndex = 0; polyIndex < polys.Count; polyIndex++)
                            {
                                Polyline pl = polys[polyIndex];
                                var verts = new List<object>();
                                // Vertices keep drawing coordinates with the polyline elevation as
                                // z. Bulges are not exported, so arcs appear as straight chords.
                                for (int i = 0; i < pl.NumberOfVertices; i++)
                                {
                                    Point2d p = pl.GetPoint2dAt(i);
                                    verts.Add(Point(p.X, p.Y, pl.Elevation));
                                }
                                result.Add(new
                                {
                                    groupId = groupId,
                                    polygonIndex = polyIndex,
                                    closed = pl.Closed,
                                    vertices = verts
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Panel group outline read failed for {groupId}: {ex.Message}");
                        }
                    }
                    // If something throws outside the per-group try, the outer catch records it,
                    // and the outlines collected so far are still returned.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                errors.Add($"ReadPanelGroupOutlines failed: {ex}");
            }

            return result;
        }

        /// <summary>
        /// Converts the global L2 list into lightweight snapshots in list order and skips nulls.
        /// The order matters because FindNearestL2 keeps the earliest entry on ties.
        /// </summary>
        private List<L2Snapshot> SnapshotL2Inverters()
        {
            var result = new List<L2Snapshot>();
            if (App.gL2CollectorList == null) return result;
            foreach (Inverter inv in App.gL2CollectorList)
            {
                if (inv == null) continue;
                // Only X and Y of the insertion point are kept; Z is dropped.
                result.Add(new L2Snapshot(inv.mNumber, new XY(inv.mInsertPt.X, inv.mInsertPt.Y), inv.mHandle));
            }
            return result;
        }

        /// <summary>
        /// One projection serves both global device lists. A null list gives an empty result.
        /// </summary>
        private List<object> SnapshotInverters(List<Inverter> inverters)
        {
            var result = new List<object>();
            if (inverters == null) return result;
            foreach (Inverter inv in inverters)
            {
                if (inv == null) continue;
                // stringCount reads 0 when the inverter's string list is null.
                result.Add(new
                {
                    number = inv.mNumber,
                    handle = inv.mHandle,
                    isL2 = inv.IsL2,
                    displayName = inv.DisplayName,
                    insertionPoint = Point(inv.mInsertPt.X, inv.mInsertPt.Y),
                    stringCount = inv.mStrings == null ? 0 : inv.mStrings.Count,
                    inputCount = inv.BoxInputCount,
                    zoneName = inv.ElectricalZoneName
                });
            }
            return result;
        }

        /// <summary>
        /// A single model-space walk classifies every entity, builds per-layer statistics and fills
        /// the geometry buckets subject to the caps. If the walk throws, the error is recorded and
        /// the snapshot is still built from what was collected up to that point.
        /// </summary>
        private CadContextSnapshot ReadCadContext(double metersPerUnit, List<string> errors)
        {
            var summary = new CadContextSummary();
            // The dictionary ignores case, so layer names that differ only in case share one stats
            // entry.
            var layers = new Dictionary<string, CadLayerStats>(StringComparer.OrdinalIgnoreCase);
            var buckets = new CadGeometryBuckets();
            // Per-bucket export counts are kept apart from the bucket lists and keyed by the
            // bucket name, so the cap check is a dictionary lookup.
            var exportedByBucket = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // The callback receives each entity together with the transform that places it
                    // in model space. Points and extents are moved through that transform before
                    // export.
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (Entity ent, Matrix3d transform) =>
                    {
                        if (ent == null) return;

                        // visitedEntities counts every non-null entity, including ones later
                        // classified as ignored.
                        summary.visitedEntities++;
                        // A null layer name is folded into the empty-string key.
                        string layer = ent.Layer ?? "";
                        CadLayerStats layerStats = GetLayerStats(layers, layer);
                        layerStats.count++;
                        if (CivilDrawingTraversal.IsLinearCivilEntity(ent)) layerStats.linearCount++;

                        var br = ent as BlockReference;
                        if (br != null) layerStats.blockCount++;

                        // Block names are read only for block references. Other entities pass
                        // null, which makes the block-name keyword tests fail.
                        string blockName = br == null ? null : ReadBlockName(br, tr);
                        AddLayerSample(layerStats, ent, blockName);

                        // Every entity is classified even after the caps are reached, so layer
                        // stats and summary tallies cover the whole drawing, and only geometry
                        // export is limited.
                        CadClassification cls = ClassifyCadContextEntity(ent, tr, layer, blockName, metersPerUnit);
                        Increment(layerStats.kindCounts, cls.kind, 1);
                        // The primary kind is recomputed after every entity so it always reflects
                        // the counts seen so far. Ties go to the alphabetically first kind.
                        layerStats.primaryKind = MostCommonKind(layerStats.kindCounts);
                        // The tally runs before the export checks, so omitted entities still
                        // appear in the summary's per-category counts.
                        TallyCadContextSummary(summary, cls);

                        // Entities classified as ignored stop here. They count as visited and in
                        // their layer's kindCounts as unclassified.
                        if (!cls.export) return;
                        // Two caps apply at once: the global total and the per-bucket limit.
                        // Whichever is hit first turns the entity into an omission, so
                        // omittedEntities counts entities that were classified for export but
                        // dropped, not ignored ones.
                        if (summary.exportedEntities >= MaxCadContextEntities
                            || ExportedCount(exportedByBucket, cls.bucket) >= MaxEntitiesForCadContextBucket(cls.bucket))
                        {
                            summary.omittedEntities++;
                            return;
                        }

                        object exported = ProjectCadContextEntity(ent, tr, transform, cls, blockName, metersPerUnit);
                        // When projection yields nothing, the entity is neither counted as
                        // exported nor as omitted, so exported + omitted can be less than the
                        // number of exportable entities.
                        if (exported == null) return;

                        // The item is added, then both counters are raised, so the bucket list
                        // length and exportedByBucket stay equal for each bucket.
                        AddCadContextItem(buckets, cls.bucket, exported);
                        Increment(exportedByBucket, cls.bucket, 1);
                        summary.exportedEntities++;
                    });

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                errors.Add($"ReadCadContext failed: {ex}");
            }

            // Object counts are read from the bucket lists after the walk, so they cover exported
            // items only, while the Entities tallies count every classified entity. Example: 40000
            // racking entities give rackOrTrackerEntities 40000 but rackingObjects at most 35000.
            summary.roadObjects = buckets.roads.Count;
            summary.rackingObjects = buckets.racking.Count;
            summary.panelObjects = buckets.panels.Count;
            summary.trenchObjects = buckets.trench.Count;
            summary.exclusionObjects = buckets.exclusions.Count;
            summary.boundaryObjects = buckets.boundaries.Count;
            summary.electricalObjects = buckets.electrical.Count;
            summary.otherCandidateObjects = buckets.otherCandidates.Count;

            // Layers are ordered by entity count, largest first, then by name, and only the first
            // 400 are kept. The caps are echoed so a reader can tell when a bucket was truncated.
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
                    totalEntities = MaxCadContextEntities,
                    defaultPerBucket = DefaultMaxCadContextEntitiesPerBucket,
                    racking = MaxEntitiesForCadContextBucket("racking"),
                    panels = MaxEntitiesForCadContextBucket("panels"),
                    verticesPerEntity = MaxCadContextVerticesPerEntity
                }
            };
        }
        /// <summary>
        /// The per-bucket caps stay under the 60000 total only individually. Racking alone can take
        /// 35000, so it can use most of the global budget.
        /// </summary>
        private static int MaxEntitiesForCadContextBucket(string bucket)
        {
            // Bucket names match exactly and with case. Roads, trench, exclusions, boundaries and
            // electrical fall to the default of 8000.
            switch (bucket)
            {
                case "racking":
                    return 35000;
                case "panels":
                    return 12000;
                case "otherCandidates":
                    return 2000;
                default:
                    return DefaultMaxCadContextEntitiesPerBucket;
            }
        }

        /// <summary>
        /// Returns the stats already stored for the layer, or creates and stores new stats on first
        /// sight. A null layer uses the empty-string key.
        /// </summary>
        private static CadLayerStats GetLayerStats(Dictionary<string, CadLayerStats> layers, string layer)
        {
            CadLayerStats stats;
            string key = layer ?? "";
            if (!layers.TryGetValue(key, out stats))
            {
                stats = new CadLayerStats { layer = key };
                layers[key] = stats;
            }
            return stats;
        }

        /// <summary>
        /// Keeps up to 8 distinct entity type names and 8 distinct block names per layer, compared
        /// without case. The first ones seen win, and later distinct names are dropped once a list
        /// is full.
        /// </summary>
        private static void AddLayerSample(CadLayerStats stats, Entity ent, string blockName)
        {
            if (stats == null || ent == null) return;
            string typeName = ent.GetType().Name;
            if (!string.IsNullOrWhiteSpace(typeName)
                && stats.sampleTypes.Count < 8
                && !stats.sampleTypes.Any(t => string.Equals(t, typeName, StringComparison.OrdinalIgnoreCase)))
            {
                stats.sampleTypes.Add(typeName);
            }
            if (!string.IsNullOrWhiteSpace(blockName)
                && stats.sampleBlockNames.Count < 8
                && !stats.sampleBlockNames.Any(t => string.Equals(t, blockName, StringComparison.OrdinalIgnoreCase)))
            {
                stats.sampleBlockNames.Add(blockName);
            }
        }

        /// <summary>
        /// Exclusions and boundaries share one counter. Electrical, otherCandidates and ignored
        /// buckets add to no tally here.
        /// </summary>
        private static void TallyCadContextSummary(CadContextSummary summary, CadClassification classification)
        {
            if (summary == null || classification == null) return;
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

        private static int ExportedCount(Dictionary<string, int> counts, string bucket)
        {
            int value;
            // A null dictionary, a null bucket or a missing bucket reads as 0.
            return counts != null && bucket != null && counts.TryGetValue(bucket, out value) ? value : 0;
        }

        private static void Increment(Dictionary<string, int> counts, string key, int amount = 1)
        {
            // Blank keys are never counted, so an entity with an empty kind adds nothing to
            // kindCounts.
            if (counts == null || string.IsNullOrWhiteSpace(key)) return;
            int current;
            // Example: with counts {road: 2}, key road and amount 1 store 3, and a new key is
            // stored with the amount itself.
            counts[key] = counts.TryGetValue(key, out current) ? current + amount : amount;
        }

        /// <summary>
        /// Returns null for a null or empty dictionary. Example: {road: 3, fence: 3, setback: 1}
        /// gives fence, because the tie on 3 is broken by name.
        /// </summary>
        private static string MostCommonKind(Dictionary<string, int> kindCounts)
        {
            if (kindCounts == null || kindCounts.Count == 0) return null;
            return kindCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .First()
                .Key;
        }

        /// <summary>
        /// Any bucket name not listed, such as an unexpected one, lands in otherCandidates.
        /// </summary>
        private static void AddCadContextItem(CadGeometryBuckets buckets, string bucket, object item)
        {
            switch (bucket)
            {
                case "roads":
                    buckets.roads.Add(item);
                    break;
                case "racking":
                    buckets.racking.Add(item);
                    break;
                case "panels":
                    buckets.panels.Add(item);
                    break;
                case "trench":
                    buckets.trench.Add(item);
                    break;
                case "exclusions":
                    buckets.exclusions.Add(item);
                    break;
                case "boundaries":
                    buckets.boundaries.Add(item);
                    break;
                case "electrical":
                    buckets.electrical.Add(item);
                    break;
                default:
                    buckets.otherCandidates.Add(item);
                    break;
            }
        }

        /// <summary>
        /// Layer-only rules such as setback, fence, wetland and boundary apply to any entity type.
        /// The road, racking and panel keyword rules also require a block or linear entity.
        /// </summary>
        private CadClassification ClassifyCadContextEntity(
            Entity ent,
            Transaction tr,
            string layer,
            string blockName,
            double metersPerUnit)
        {
            // Order matters because the first match wins. Road layers are checked before
            // exclusions, trench and racking, so an entity whose name matches several keyword
            // lists lands in the earliest bucket.
            if (CivilLayers.IsRoadCenterline(layer)) return CadKind("roads", "road-centerline", export: true);
            if (CivilLayers.IsRoadLayer(layer)) return CadKind("roads", "road", export: true);

            // Keyword rules for roads, racking and panels apply only to blocks and linear
            // entities, so text or hatches on a matching layer fall through to later rules or are
            // ignored.
            bool shapeCandidate = IsCadContextShapeCandidate(ent);
            // Matching runs on normalized text. Example: a layer named C-ROADWAY-EDGE becomes C
            // ROADWAY EDGE, which contains ROAD and so classifies as road-candidate.
            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "ROAD", "ROADS", "ROADWAY", "ACCESS", "DRIVE", "DRIVEWAY", "HAUL", "LANE", "FIRELANE", "GRAVEL", "ASPHALT"))
                return CadKind("roads", "road-candidate", export: true);

            if (CivilLayers.IsSetbackLayer(layer)) return CadKind("exclusions", "setback", export: true);
            if (CivilLayers.IsFenceLayer(layer)) return CadKind("exclusions", "fence", export: true);
            // This rule and the boundary rule test only the layer name; block names are not
            // checked.
            if (LayerLooksLike(layer, "WETL", "WETLAND", "STREAM", "WATR")) return CadKind("exclusions", "wetland-or-stream", export: true);
            if (LayerLooksLike(layer, "BNDY", "BOUNDARY", "PROP", "PROPERTY", "PARCEL", "SUBARRAY", "SUB-ARRAY", "ARRAY BOUNDARY", "ARRAY-BOUNDARY", "ARRAY LIMIT", "ARRAY-LIMIT", "ALIGNMENTLINE", "ALIGNMENT LINE"))
                return CadKind("boundaries", "boundary", export: true);

            // Trench is tested before the electrical corridor rules, so a layer or block matching
            // both keyword lists is filed as trench.
            if (LayerOrBlockLooksLike(layer, blockName, "LEAF-TRENCH", "TRENCH", "DUCTBANK", "DUCT-BANK"))
                return CadKind("trench", "trench", export: true);

            // The three V-UTIL names must match exactly, or behind an xref or bound prefix. The
            // LEAF and line keywords match as substrings of the layer or block name.
            if (LayerIn(layer, new[] { "V-UTIL-SOLR-CONC-INVT-LINE", "V-UTIL-POWR-UGND-LINE", "V-UTIL-SUB" })
                || LayerOrBlockLooksLike(layer, blockName, "LEAF-CONDUIT", "LEAF-HOMERUN", "LEAF-DC", "INVT-LINE", "INVERTER-CONDUIT", "UGND-LINE", "UNDERGROUND-LINE"))
                return CadKind("electrical", "electrical-corridor", export: true);

            // Tracker detection runs after the layer-name rules, so a tracker block on a road or
            // boundary layer is filed under that earlier bucket instead.
            TrackerRowReader.TrackerEntityGeometry tracker;
            // The tracker reader runs for every entity that reaches this point. For block
            // references it runs again during projection to read the footprint.
            if (TrackerRowReader.TryReadTrackerEntity(ent, tr, metersPerUnit, out tracker))
                return CadKind("racking", "tracker-row", export: true);
            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "FULL FRAMES", "TRACKER", "TRACKER ROW", "RACK", "TABLE", "TORQUE", "PILE"))
                return CadKind("racking", "rack-or-tracker", export: true);

            if (shapeCandidate && LayerOrBlockLooksLike(layer, blockName, "PANEL", "PANELS", "MODULE", "MODULES", "ARRAY", "PVCASE PV MODULES"))
                return CadKind("panels", "panel-or-array", export: true);

            string civilKind = ClassifyCivilLayer(layer);
            // Civil layers that no rule above claims are still exported, but under
            // otherCandidates, which has the smallest cap of 2000.
            if (civilKind != null) return CadKind("otherCandidates", civilKind, export: true);

            // Unclassified entities are never exported and add to no summary tally.
            return CadKind("ignored", "unclassified", export: false);
        }

        /// <summary>
        /// Builds a fresh classification each time. The bucket picks the geometry list and cap, the
        /// kind labels the item, and export decides whether projection is attempted at all.
        /// </summary>
        private static CadClassification CadKind(string bucket, string kind, bool export)
        {
            return new CadClassification { bucket = bucket, kind = kind, export = export };
        }

        /// <summary>
        /// Only block references and linear civil entities qualify for the keyword rules on roads,
        /// racking and panels.
        /// </summary>
        private static bool IsCadContextShapeCandidate(Entity ent)
        {
            return ent is BlockReference || CivilDrawingTraversal.IsLinearCivilEntity(ent);
        }

        /// <summary>
        /// Produces one of three shapes: a linear entity with points, a block with insertion point,
        /// footprint and tracker data, or any other entity with bounds only. A linear entity whose
        /// vertices cannot be read falls through to the later shapes.
        /// </summary>
        private object ProjectCadContextEntity(
            Entity ent,
            Transaction tr,
            Matrix3d transform,
            CadClassification classification,
            string blockName,
            double metersPerUnit)
        {
            if (ent == null || classification == null) return null;

            List<Point3d> linearPoints;
            bool closed;
            bool spline;
            if (CivilDrawingTraversal.IsLinearCivilEntity(ent)
                && CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false, out linearPoints, out closed, out spline))
            {
                // pointCount is the full vertex count, while points holds at most
                // MaxCadContextVerticesPerEntity resampled points, so pointCount can exceed the
                // length of points.
                return new
                {
                    source = "cad-scan",
                    kind = classification.kind,
                    bucket = classification.bucket,
                    handle = ent.Handle.ToString(),
                    entityType = ent.GetType().Name,
                    layer = ent.Layer,
                    closed = closed,
                    spline = spline,
                    pointCount = linearPoints.Count,
                    bounds = BoundsFromPoints(linearPoints),
                    points = ProjectPointList(linearPoints, MaxCadContextVerticesPerEntity)
                };
            }

            var br = ent as BlockReference;
            if (br != null)
            {
                // The variable starts as null so that a failed read leaves it null.
                TrackerRowReader.TrackerEntityGeometry tracker = null;
                // The return value is ignored on purpose, and a null tracker means a plain block.
                // Footprint points are local to the block and are moved into world space through
                // the nested transform.
                TrackerRowReader.TryReadTrackerEntity(br, tr, metersPerUnit, out tracker);
                var footprint = new List<Point3d>();
                if (tracker != null && tracker.Footprint != null)
                {
                    foreach (Point2d p in tracker.Footprint)
                    {
                        // Footprint points start at Z 0 before the transform, so any height comes
                        // only from the transform.
                        footprint.Add(new Point3d(p.X, p.Y, 0.0).TransformBy(transform));
                    }
                }

                // The kind becomes tracker-row whenever tracker geometry is read, even if an
                // earlier layer rule chose another bucket; the bucket itself stays as classified.
                // Bounds come from the footprint when there is one, otherwise from the entity
                // extents.
                return new
                {
                    source = "cad-scan",
                    kind = tracker == null ? classification.kind : "tracker-row",
                    bucket = classification.bucket,
                    handle = ent.Handle.ToString(),
                    entityType = ent.GetType().Name,
                    layer = ent.Layer,
                    blockName = blockName,
                    insertionPoint = Point(br.Position.TransformBy(transform)),
                    rotation = br.Rotation,
                    bounds = footprint.Count > 0 ? BoundsFromPoints(footprint) : BoundsFromEntity(ent, transform),
                    tracker = tracker == null ? null : new
                    {
                        rowIndex = tracker.Row.RowIndex,
                        subAreaId = tracker.Row.SubAreaId,
                        moduleSlots = tracker.Row.ModuleSlots,
                        axisStart = Point(new Point3d(tracker.Row.AxisStart.Item1, tracker.Row.AxisStart.Item2, 0.0).TransformBy(transform)),
                        axisEnd = Point(new Point3d(tracker.Row.AxisEnd.Item1, tracker.Row.AxisEnd.Item2, 0.0).TransformBy(transform)),
                        pitchMeters = tracker.Row.PitchMeters,
                        tiltDegrees = tracker.Row.TiltDegrees,
                        axisAzimuthDeg = tracker.Row.AxisAzimuthDeg,
                        pileTemplateName = tracker.Row.PileTemplateName
                    },
                    footprint = footprint.Count == 0 ? new List<object>() : ProjectPointList(footprint, MaxCadContextVerticesPerEntity)
                };
            }

            // The bounds can be null here, because BoundsFromEntity returns null when extents
            // cannot be read.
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

        private static string ReadBlockName(BlockReference br, Transaction tr)
        {
            if (br == null || tr == null) return null;
            try
            {
                // Dynamic blocks report their base definition name rather than the anonymous
                // variant, so name keywords still match. Any read failure gives null, so
                // classification falls back to the layer alone.
                ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                var btr = tr.GetObject(id, OpenMode.ForRead, false) as BlockTableRecord;
                return btr == null ? null : btr.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when either the layer or the block name contains any needle. A null block name
        /// simply fails its half of the test.
        /// </summary>
        private static bool LayerOrBlockLooksLike(string layer, string blockName, params string[] needles)
        {
            return LayerLooksLike(layer, needles) || LayerLooksLike(blockName, needles);
        }

        private static bool LayerLooksLike(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value) || needles == null) return false;
            // Pipes, "$0$", hyphens and underscores become spaces before matching, so
            // xref-prefixed and bound layer names match by substring. Hyphens in needles, such as
            // "LEAF-TRENCH", become spaces the same way, so they match the normalized value.
            string upper = value
                .Replace("|", " ")
                .Replace("$0$", " ")
                .Replace("-", " ")
                .Replace("_", " ")
                .ToUpperInvariant();
            // Example: the layer XREF|C-ROAD_CL becomes XREF C ROAD CL, which contains ROAD. Blank
            // needles are skipped rather than matching everything.
            foreach (string needle in needles)
            {
                if (string.IsNullOrWhiteSpace(needle)) continue;
                // This is a substring test, so short needles like "PROP" or "LANE" also match any
                // longer word that contains them.
                if (upper.Contains(needle.Replace("-", " ").ToUpperInvariant())) return true;
            }
            return false;
        }

        private static object BoundsFromEntity(Entity ent, Matrix3d transform)
        {
            try
            {
                // All eight box corners are transformed because a rotated or nested transform can
                // move any corner to the new min or max.
                Extents3d e = ent.GeometricExtents;
                var points = new List<Point3d>
                {
                    new Point3d(e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z).TransformBy(transform),
                    new Point3d(e.MinPoint.X, e.MaxPoint.Y, e.MinPoint.Z).TransformBy(transform),
                    new Point3d(e.MaxPoint.X, e.MinPoint.Y, e.MinPoint.Z).TransformBy(transform),
                    new Point3d(e.MaxPoint.X, e.MaxPoint.Y, e.MinPoint.Z).TransformBy(transform),
                    new Point3d(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.Z).TransformBy(transform),
                    new Point3d(e.MinPoint.X, e.MaxPoint.Y, e.MaxPoint.Z).TransformBy(transform),
                    new Point3d(e.MaxPoint.X, e.MinPoint.Y, e.MaxPoint.Z).TransformBy(transform),
                    new Point3d(e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z).TransformBy(transform)
                };
                // Any failure in reading extents or transforming corners yields null bounds
                // instead of an exception.
                return BoundsFromPoints(points);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it gives an axis-aligned box from the
        /// per-axis minimum and maximum of the points.
        /// </summary>
        private static object BoundsFromPoints(IReadOnlyList<Point3d> points)
        {
            if (points == null || points.Count == 0) return null;
            double minX = points.Min(p => p.X);
            double minY = points.Min(p => p.Y);
            double minZ = points.Min(p => p.Z);
            double maxX = points.Max(p => p.X);
            double maxY = points.Max(p => p.Y);
            double maxZ = points.Max(p => p.Z);
            return new
            {
                min = Point(minX, minY, minZ),
                max = Point(maxX, maxY, maxZ)
            };
        }

        private static List<object> ProjectPointList(IReadOnlyList<Point3d> points, int maxPoints)
        {
            var result = new List<object>();
            if (points == null || points.Count == 0) return result;
            // At or under the cap, every point is copied in order.
            if (points.Count <= maxPoints)
            {
                for (int i = 0; i < points.Count; i++) result.Add(Point(points[i]));
                return result;
            }

            int last = -1;
            for (int i = 0; i < maxPoints; i++)
            {
                // Evenly resamples indices from 0 to Count-1 so both endpoints are kept. Example:
                // 200 points capped at 80 picks src = round(i*199/79), giving 0, 3, 5, ... 199.
                // Because maxPoints exceeds 1 on this path, the divisor is never zero.
                int src = (int)Math.Round((double)i * (points.Count - 1) / (double)(maxPoints - 1));
                // Rounding can map two steps onto the same source index when the counts are close,
                // so a repeat is skipped and the list may end up slightly shorter than maxPoints.
                if (src == last) continue;
                result.Add(Point(points[src]));
                last = src;
            }
            return result;
        }

        /// <summary>
        /// Exports every string cable polyline with its cable metadata. If the read throws, the
        /// error is recorded and cables already exported are kept. Arc bulges are not kept, so
        /// curved segments appear as chords.
        /// </summary>
        private List<object> ReadStringCablePolylines(List<string> errors)
        {
            var result = new List<object>();
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // This reloads the cable dictionaries into the app globals before reading
                    // string cables. Cables whose polyline id no longer opens as a Polyline are
                    // skipped.
                    GetCableAndCircuitDictionaries(mDb, tr);
                    if (App.gCableDictionary != null
                        && App.gCableDictionary.TryGetValue(AppConstants.String, out List<Cable> cables))
                    {
                        foreach (Cable cable in cables)
                        {
                            if (cable == null) continue;
                            // The as cast gives null for any object that is not a Polyline, and
                            // such cables are skipped.
                            var pl = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) as Polyline;
                            if (pl == null) continue;
                            var verts = new List<object>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                Point2d p = pl.GetPoint2dAt(i);
                                verts.Add(Point(p.X, p.Y, pl.Elevation));
                            }
                            result.Add(new
                            {
                                handle = cable.mHandle,
                                layer = pl.Layer,
                                circuit = cable.mCircuit,
                                inverterNumber = cable.mInverterNumber,
                                length = cable.mLength,
                                cableData = cable.mCableData == null ? null : new
                                {
                                    cableType = cable.mCableData.mCableType,
                                    circuit = cable.mCableData.mCircuit,
                                    polylineHandle = cable.mCableData.mPolylineHandle,
                                    fromHandle = cable.mCableData.mFromHandle,
                                    toHandle = cable.mCableData.mToHandle,
                                    circuitTextHandle = cable.mCableData.mCircuitTextHandle,
                                    numPanels = cable.mCableData.mNumPanels,
                                    panelHandles = cable.mCableData.mPanelHandles
                                },
                                vertices = verts
                            });
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                errors.Add($"ReadStringCablePolylines failed: {ex}");
            }
            return result;
        }

        /// <summary>
        /// A failure or a null result from the reader both give an empty list. Tracker inputs and
        /// rack anchors then come out empty too.
        /// </summary>
        private List<TrackerRow> ReadTrackerRows(double metersPerUnit, List<string> errors)
        {
            try
            {
                return TrackerRowReader.ReadTrackerRows(mDb, metersPerUnit) ?? new List<TrackerRow>();
            }
            catch (Exception ex)
            {
                errors.Add($"TrackerRowReader.ReadTrackerRows failed: {ex}");
                return new List<TrackerRow>();
            }
        }

        /// <summary>
        /// Turns each tracker row into the axis-plus-width form the engine takes. Handles come from
        /// RowIndex, so two rows with the same index get the same handle.
        /// </summary>
        private List<TrackerRowInputXY> BuildTrackerInputs(List<TrackerRow> rows, double metersPerUnit)
        {
            var result = new List<TrackerRowInputXY>();
            if (rows == null) return result;

            foreach (TrackerRow row in rows)
            {
                if (row == null) continue;
                // The width is 0 when neither coverage area nor pitch and GCR are usable.
                double chordWidth = EstimateTrackerChordWidth(row, metersPerUnit);
                result.Add(new TrackerRowInputXY
                {
                    Handle = "tracker-row-" + row.RowIndex.ToString(CultureInfo.InvariantCulture),
                    AxisStart = new XY(row.AxisStart.Item1, row.AxisStart.Item2),
                    AxisEnd = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2),
                    ChordWidth = chordWidth
                });
            }
            return result;
        }

        /// <summary>
        /// Adds two anchors per non-null row, start then end. Row coordinates are used as they are,
        /// with no unit conversion.
        /// </summary>
        private List<object> BuildRackEndAnchors(List<TrackerRow> rows, List<L2Snapshot> l2s)
        {
            var result = new List<object>();
            if (rows == null) return result;
            foreach (TrackerRow row in rows)
            {
                if (row == null) continue;
                var start = new XY(row.AxisStart.Item1, row.AxisStart.Item2);
                var end = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2);
                L2Snapshot? nearestStart = FindNearestL2(start, l2s);
                L2Snapshot? nearestEnd = FindNearestL2(end, l2s);
                // Each call walks all of model space in a new transaction, so building the anchors
                // costs two full drawing scans per tracker row.
                double startRoadDistance = DistanceToNearestRoad(start);
                double endRoadDistance = DistanceToNearestRoad(end);
                bool startPreferred = PreferredRackEnd(start, end, nearestStart, nearestEnd, startRoadDistance, endRoadDistance);
                result.Add(RackAnchor(row, "axis-start", start, nearestStart, startRoadDistance, startPreferred));
                // Exactly one end of each row is flagged as the preferred home-run end.
                result.Add(RackAnchor(row, "axis-end", end, nearestEnd, endRoadDistance, !startPreferred));
            }
            return result;
        }

        /// <summary>
        /// The id combines the row index and the end name, for example rack-12-axis-start. When no
        /// L2 exists, number and distance are null, and an infinite road distance becomes null.
        /// </summary>
        private object RackAnchor(
            TrackerRow row,
            string endName,
            XY point,
            L2Snapshot? nearestL2,
            double roadDistance,
            bool preferred)
        {
            return new
            {
                id = "rack-" + row.RowIndex.ToString(CultureInfo.InvariantCulture) + "-" + endName,
                rowIndex = row.RowIndex,
                subAreaId = row.SubAreaId,
                end = endName,
                point = Point(point),
                nearestL2Number = nearestL2.HasValue ? nearestL2.Value.Number : (int?)null,
                distanceToNearestL2 = nearestL2.HasValue ? point.DistanceTo(nearestL2.Value.InsertPt) : (double?)null,
                distanceToNearestRoad = double.IsPositiveInfinity(roadDistance) ? (double?)null : roadDistance,
                preferredHomeRun = preferred
            };
        }

        private bool PreferredRackEnd(
            XY start,
            XY end,
            L2Snapshot? nearestStartL2,
            L2Snapshot? nearestEndL2,
            double startRoadDistance,
            double endRoadDistance)
        {
            // Road distance decides first, and the end nearer a road centerline is preferred. When
            // both ends have no road, both are +infinity, so the difference is NaN and the
            // comparison is false, which falls through to the next rules.
            if (Math.Abs(startRoadDistance - endRoadDistance) > 1e-6)
                return startRoadDistance < endRoadDistance;

            // The L2 distance tiebreak applies only when both ends share the same nearest L2.
            // Otherwise the higher-Y end wins, and start also wins ties in Y.
            if (nearestStartL2.HasValue && nearestEndL2.HasValue
                && nearestStartL2.Value.Number == nearestEndL2.Value.Number)
            {
                return start.DistanceTo(nearestStartL2.Value.InsertPt)
                    <= end.DistanceTo(nearestEndL2.Value.InsertPt);
            }

            // Example: with no roads and different nearest L2s, a start at Y 100 and an end at Y
            // 50 makes the start preferred.
            return start.Y >= end.Y;
        }

        private L2Snapshot? FindNearestL2(XY p, List<L2Snapshot> l2s)
        {
            if (l2s == null || l2s.Count == 0) return null;
            // Ties keep the first L2 in list order. An empty or null list gives no nearest L2, and
            // the anchor then gets null distances.
            L2Snapshot best = l2s[0];
            double bestDist = p.DistanceTo(best.InsertPt);
            // This is a linear scan, and only a strictly smaller distance replaces the current
            // best.
            for (int i = 1; i < l2s.Count; i++)
            {
                double d = p.DistanceTo(l2s[i].InsertPt);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = l2s[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Exports linear entities on civil layers with every vertex. Unlike the CAD context, there
        /// is no point cap and no entity cap here.
        /// </summary>
        private List<object> ReadCivilGeometry(List<string> errors)
        {
            var result = new List<object>();
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null || !CivilDrawingTraversal.IsLinearCivilEntity(ent)) return;
                        string kind = ClassifyCivilLayer(ent.Layer);
                        if (kind == null) return;

                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false, out List<Point3d> points, out bool closed, out bool spline))
                            return;

                        result.Add(new
                        {
                            kind = kind,
                            handle = ent.Handle.ToString(),
                            entityType = ent.GetType().Name,
                            layer = ent.Layer,
                            closed = closed,
                            spline = spline,
                            points = points.Select(p => Point(p.X, p.Y, p.Z)).ToList()
                        });
                    });
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                errors.Add($"ReadCivilGeometry failed: {ex}");
            }
            return result;
        }

        private object ReadRoadBuffers(List<string> errors)
        {
            try
            {
                // The half-width is in drawing units and is also reported in the output, so the
                // buffer polygons can be checked against it.
                const double halfWidth = 4.0;
                CivilRoadGeometry.RoadBufferLoadResult roadBuffers =
                    CivilRoadGeometry.LoadRoadBufferPolygons(mDb, halfWidth);
                // Each buffer polygon becomes a list of points with Z 0, and centerlineCount
                // passes through from the loader.
                return new
                {
                    centerlineCount = roadBuffers.CenterlineCount,
                    bufferHalfWidth = halfWidth,
                    polygons = roadBuffers.Buffers
                        .Select(poly => poly.Select(p => Point(p.Item1, p.Item2)).ToList<object>())
                        .ToList()
                };
            }
            catch (Exception ex)
            {
                errors.Add($"ReadRoadBuffers failed: {ex}");
                // The fallback object has no bufferHalfWidth, so readers should treat that field
                // as optional.
                return new { centerlineCount = 0, polygons = new object[0] };
            }
        }

        /// <summary>
        /// Takes the minimum distance from the point to every segment of every road centerline
        /// entity. It stays positive infinity when there is no road, or when the scan fails.
        /// </summary>
        private double DistanceToNearestRoad(XY p)
        {
            double best = double.PositiveInfinity;
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null || !CivilLayers.IsRoadCenterline(ent.Layer)) return;
                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false, out List<Point3d> points, out _, out _))
                            return;

                        // The closed flag is discarded, so no segment from the last vertex back to
                        // the first is added unless the vertex list already repeats the first
                        // point.
                        for (int i = 1; i < points.Count; i++)
                        {
                            double d = DistancePointToSegment(p,
                                new XY(points[i - 1].X, points[i - 1].Y),
                                new XY(points[i].X, points[i].Y));
                            if (d < best) best = d;
                        }
                    });
                    tr.Commit();
                }
            }
            catch
            {
                // Diagnostics should not mask the original problem.
            }
            return best;
        }

        /// <summary>
        /// The road centerline test comes first, so a layer matching several civil tests reports
        /// road-centerline. The result is null for non-civil layers, which both the civil geometry
        /// read and the CAD context fallback use to skip or ignore them.
        /// </summary>
        private static string ClassifyCivilLayer(string layer)
        {
            if (CivilLayers.IsRoadCenterline(layer)) return "road-centerline";
            if (CivilLayers.IsFenceLayer(layer)) return "fence";
            if (CivilLayers.IsSetbackLayer(layer)) return "setback";
            if (LayerIn(layer, CivilLayers.AwarenessLayers)) return "awareness";
            return null;
        }

        private static bool LayerIn(string layer, IEnumerable<string> expected)
        {
            if (string.IsNullOrWhiteSpace(layer) || expected == null) return false;
            foreach (string target in expected)
            {
                // The exact name matches, and so does the same name behind an xref "|" prefix or a
                // bound "$0$" prefix. Any other partial match is rejected.
                if (string.Equals(layer, target, StringComparison.OrdinalIgnoreCase)
                    || layer.EndsWith("|" + target, StringComparison.OrdinalIgnoreCase)
                    || layer.EndsWith("$0$" + target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private CombinerPlacementOptions BuildOptions()
        {
            var opts = CombinerPlacementOptions.CreateDefault();
            // Non-positive settings leave the engine defaults in place.
            if (Settings.Default.L1CollectorsPerL2 > 0)
                opts.MaxL1PerL2 = Settings.Default.L1CollectorsPerL2;
            int tb = Settings.Default.CombinerBoxConnections;
            if (tb > 0)
            {
                opts.TargetInputs = tb;
                // Max is raised only so it never drops below the target, and min is half the
                // target but at least 2. Example: tb=5 gives min 2, tb=16 gives min 8.
                opts.MaxInputs = Math.Max(tb, opts.MaxInputs);
                // Example: tb 3 gives a min of 2 because 3 / 2 is 1 in integer division.
                opts.MinInputs = Math.Max(tb / 2, 2);
            }
            return opts;
        }

        /// <summary>
        /// Extents come from the database header values. The layer inventory adds a full
        /// model-space walk and is skipped when the flag is false.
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
                // Extents are diagnostic only.
            }

            // Each field checks mDoc or mDb for null on its own, so missing objects give null
            // fields instead of an exception.
            return new
            {
                documentName = mDoc == null ? null : mDoc.Name,
                filename = mDb == null ? null : mDb.Filename,
                unitsCode = mDb == null ? null : mDb.Insunits.ToString(),
                metersPerUnit = metersPerUnit,
                extents = extents,
                layers = includeLayerInventory ? ReadLayerInventory() : new List<object>()
            };
        }

        /// <summary>
        /// Counts entities per layer over the whole model-space walk and reports every layer,
        /// ordered by count and then name. Unlike the CAD context layer list, it has no 400 limit.
        /// A scan failure returns whatever was counted so far.
        /// </summary>
        private List<object> ReadLayerInventory()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                    {
                        if (ent == null) return;
                        string layer = ent.Layer ?? "";
                        counts[layer] = counts.TryGetValue(layer, out int current) ? current + 1 : 1;
                    });
                    tr.Commit();
                }
            }
            catch
            {
                // Layer inventory is diagnostic only.
            }

            return counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => (object)new
                {
                    layer = kv.Key,
                    count = kv.Value,
                    bucket = ClassifyCivilLayer(kv.Key)
                })
                .ToList();
        }

        private double ResolveMetersPerUnit()
        {
            double scale = 0.0;
            // An exception from the resolver is treated the same as a scale of 0.
            try { scale = DrawingScaleResolver.ResolveMetersPerUnit(mDb); }
            catch { scale = 0.0; }
            // A resolver failure or a non-positive scale falls back to the drawing-unit setting:
            // 0.3048 for feet, otherwise 1.0 meter per unit.
            if (scale > 1e-12) return scale;

            try
            {
                var props = new DrawingProperties();
                if (props.Default != null && props.Default.DrawingUnitIsFeet) return 0.3048;
            }
            catch
            {
                // Safe fallback below.
            }
            return 1.0;
        }

        private static double EstimateTrackerChordWidth(TrackerRow row, double metersPerUnit)
        {
            // The axis length is taken in drawing units from the row's axis tuples.
            double axisDx = row.AxisEnd.Item1 - row.AxisStart.Item1;
            double axisDy = row.AxisEnd.Item2 - row.AxisStart.Item2;
            double axisLen = Math.Sqrt(axisDx * axisDx + axisDy * axisDy);
            // Coverage area divided by axis length gives a width in drawing units. Example: 200 sq
            // units over a 100-unit axis gives 2.0.
            if (axisLen > 1e-9 && row.CoverageAreaDrawingUnitsSq > 1e-9)
                return row.CoverageAreaDrawingUnitsSq / axisLen;

            // Fallback: pitch times GCR is a width in meters, so dividing by meters-per-unit
            // converts it to drawing units. Example: 6 m * 0.4 / 0.3048 is about 7.87 ft-units.
            if (row.PitchMeters > 1e-9 && row.GcrRatio > 1e-9 && metersPerUnit > 1e-12)
                return row.PitchMeters * row.GcrRatio / metersPerUnit;

            // Zero means the width is unknown, which happens for a zero-length axis with no pitch
            // or GCR.
            return 0.0;
        }

        /// <summary>
        /// Copies the options for the dump. EndPolicy is turned into its name, and Weights is
        /// serialized as whatever object it holds.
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

        private static object ProjectPanelGroup(PanelGroupInputXY group)
        {
            return new
            {
                groupId = group.GroupId,
                rowAngleRad = group.RowAngleRad,
                isSynthesizedFromOutline = group.IsSynthesizedFromOutline,
                panels = group.Panels == null
                    ? new List<object>()
                    : group.Panels.Select(ProjectPanel).ToList()
            };
        }

        /// <summary>
        /// Summarizes a group without listing its panels. The bounds come from panel centers, not
        /// panel edges. Example: string numbers 3, 1, 3 and 0 give stringNumbers [1, 3], because 0
        /// and repeats are dropped.
        /// </summary>
        private static object ProjectPanelGroupCompact(PanelGroupInputXY group)
        {
            if (group == null) return null;
            int panelCount = group.Panels == null ? 0 : group.Panels.Count;
            double minX = 0.0;
            double minY = 0.0;
            double maxX = 0.0;
            double maxY = 0.0;

            // With no panels the bounds stay at the origin (0,0) instead of null, so check
            // panelCount before using the bounds.
            if (panelCount > 0)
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
                panelCount = panelCount,
                bounds = new { min = Point(minX, minY), max = Point(maxX, maxY) },
                stringNumbers = group.Panels == null
                    ? new List<int>()
                    : group.Panels.Where(p => p.StringNumber > 0).Select(p => p.StringNumber).Distinct().OrderBy(n => n).ToList(),
                l2Numbers = group.Panels == null
                    ? new List<int>()
                    : group.Panels.Where(p => p.L2Number > 0).Select(p => p.L2Number).Distinct().OrderBy(n => n).ToList()
            };
        }

        private static object ProjectPanel(PanelInputXY panel)
        {
            return new
            {
                handle = panel.Handle,
                point = Point(panel.Center),
                widthAlongRow = panel.WidthAlongRow,
                heightAcrossRow = panel.HeightAcrossRow,
                l2Number = panel.L2Number,
                stringNumber = panel.StringNumber,
                rowIndex = panel.RowIndex,
                colIndex = panel.ColIndex
            };
        }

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
                panelHandles = s.Panels == null ? new List<string>() : s.Panels.Select(p => p.Handle).ToList()
            };
        }

        /// <summary>
        /// Returns null for a null summary. Unlike a per-panel listing, it has no panel handles,
        /// which keeps large dumps small.
        /// </summary>
        private static object ProjectStringSummaryCompact(StringSummary s)
        {
            if (s == null) return null;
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
        /// The insertion point is written with Z 0 because the snapshot holds only XY.
        /// </summary>
        private static object ProjectL2(L2Snapshot l2)
        {
            return new
            {
                number = l2.Number,
                handle = l2.Handle,
                insertionPoint = Point(l2.InsertPt)
            };
        }

        /// <summary>
        /// The axis points are written with Z 0. The metric and drawing-unit fields pass through
        /// unchanged.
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
        /// The chord width is in drawing units, as computed by EstimateTrackerChordWidth.
        /// </summary>
        private static object ProjectTrackerInput(TrackerRowInputXY row)
        {
            return new
            {
                handle = row.Handle,
                axisStart = Point(row.AxisStart),
                axisEnd = Point(row.AxisEnd),
                chordWidth = row.ChordWidth
            };
        }

        /// <summary>
        /// A null result gives a fixed shape with empty arrays and no alignmentLine field. The
        /// error text is passed through in both shapes.
        /// </summary>
        private static object ProjectSolution(CombinerPlacementResult result, string error)
        {
            if (result == null)
            {
                return new
                {
                    success = false,
                    error = error,
                    warnings = new string[0],
                    alleys = new object[0],
                    l1Assignments = new object[0],
                    assignments = new object[0]
                };
            }

            return new
            {
                success = result.Success,
                error = error,
                warnings = result.Warnings,
                alignmentLine = ProjectPolyline(result.AlignmentLine),
                alleys = result.DetectedAlleys == null
                    ? new List<object>()
                    : result.DetectedAlleys.Select(ProjectAlley).ToList(),
                l1Assignments = result.L1ToL2Assignments,
                assignments = result.Combiners == null
                    ? new List<object>()
                    : result.Combiners.Select(ProjectPlacedCombiner).ToList()
            };
        }

        /// <summary>
        /// The alley kind enum is written as its name, and the three positions as points with Z 0.
        /// </summary>
        private static object ProjectAlley(Alley alley)
        {
            return new
            {
                kind = alley.Kind.ToString(),
                width = alley.Width,
                rowAngleRad = alley.RowAngleRad,
                startWorld = Point(alley.StartWorld),
                endWorld = Point(alley.EndWorld),
                midWorld = Point(alley.MidWorld)
            };
        }

        /// <summary>
        /// Snap is written as its enum name. The trunk route can be null, because ProjectPolyline
        /// keeps null as null.
        /// </summary>
        private static object ProjectPlacedCombiner(PlacedCombiner cb)
        {
            return new
            {
                l1Number = cb.L1Number,
                parentL2Number = cb.ParentL2Number,
                point = Point(cb.Location),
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
        /// A null polyline stays null rather than becoming an empty list, unlike ProjectRoadLines.
        /// </summary>
        private static object ProjectPolyline(IReadOnlyList<XY> points)
        {
            if (points == null) return null;
            return points.Select(Point).ToList();
        }

        /// <summary>
        /// Null lines and lines with fewer than 2 points are dropped, so the projected list can be
        /// shorter than counts.accessRoadLines.
        /// </summary>
        private static List<object> ProjectRoadLines(IReadOnlyList<IReadOnlyList<XY>> lines)
        {
            if (lines == null) return new List<object>();
            return lines
                .Where(line => line != null && line.Count >= 2)
                .Select(line => (object)new
                {
                    vertexCount = line.Count,
                    points = ProjectPolyline(line)
                })
                .ToList();
        }

        /// <summary>
        /// Every Point overload funnels into the three-coordinate form, so all points in the JSON
        /// have x, y and z. XY and two-number points get Z 0.
        /// </summary>
        private static object Point(XY point)
        {
            return Point(point.X, point.Y, 0.0);
        }

        private static object Point(Point3d point)
        {
            return Point(point.X, point.Y, point.Z);
        }

        private static object Point(double x, double y)
        {
            return Point(x, y, 0.0);
        }

        private static object Point(double x, double y, double z)
        {
            return new
            {
                x = x,
                y = y,
                z = z
            };
        }

        private static double DistancePointToSegment(XY p, XY a, XY b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A degenerate segment under 1e-6 units long is treated as a point.
            if (len2 < 1e-12) return p.DistanceTo(a);
            // The projection parameter is clamped to [0,1] so the nearest point stays on the
            // segment rather than its extension.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            return p.DistanceTo(new XY(a.X + dx * t, a.Y + dy * t));
        }

        [SuppressMessage("Security", "CA3003:Review code for file path injection vulnerabilities", Justification = "Writes only to a fixed Leaf-owned temp folder; stage is sanitized into the filename component and never joined from caller-controlled drive/path input.")]
        private string WriteDump(object dump, string stage)
        {
            // The file goes into a fixed folder under the user temp path. The stage is reduced to
            // letters, digits, '-' and '_', and the millisecond local-time stamp keeps rapid
            // successive dumps apart.
            string dir = Path.Combine(Path.GetTempPath(), DumpFolderName);
            Directory.CreateDirectory(dir); // NOSONAR S2083
            // Local time is used here while capturedAtUtc inside the JSON is UTC, so the filename
            // and the payload time differ by the UTC offset.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
            // Example: the stage "output after/placement" becomes "output-after-placement". A
            // blank stage becomes "snapshot".
            string safeStage = string.IsNullOrWhiteSpace(stage) ? "snapshot" : new string(stage.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-').ToArray());
            string path = Path.Combine(dir, "combiner-placement-dump-" + safeStage + "-" + stamp + ".json");
            // Compact JSON keeps large dumps small. Lowercase property names in the private
            // snapshot classes set the JSON keys the browser tool reads.
            File.WriteAllText(path, JsonConvert.SerializeObject(dump, Formatting.None)); // NOSONAR S2083
            return path;
        }

        /// <summary>
        /// Root of problem.cadContext. The property names are written as JSON keys exactly as
        /// spelled.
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
        /// Holds two groups of counters. The Entities tallies count every classified entity, and
        /// the Objects counts are the exported bucket sizes, filled after the walk.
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
        /// Every list starts empty, so unused buckets serialize as empty arrays rather than null.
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
        /// Per-layer statistics. The sample lists are capped at 8 entries by AddLayerSample, and
        /// primaryKind is the most frequent key in kindCounts.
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
        /// Bucket names the geometry list and its cap, kind labels the exported item, and export
        /// false marks an entity that is counted but never projected.
        /// </summary>
        private sealed class CadClassification
        {
            public string bucket { get; set; }
            public string kind { get; set; }
            public bool export { get; set; }
        }
    }
}
