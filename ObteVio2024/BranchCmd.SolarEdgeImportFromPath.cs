/*
 * Imports stringing from a SolarEdge PDF into panel-group blocks that the user selects in the
 * active drawing. The PDF is parsed on a worker thread. Merged PDF grids are split into sub-grids,
 * and the panels of strings that cross sub-grids (bridge panels) are set aside. An orientation is
 * chosen by trial alignment, and each group is then greedily paired with an unused grid. A
 * StringPlacement draws each group's strings from the shared fields mMatrixJsonInput,
 * mMatrixJsonSolved and mPanelDef, which are set before each placement is built. Bridge strings
 * are drawn last because their panel handles come from the sub-grids matched in the group loop;
 * the run then records success and offers inverter placement.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Newtonsoft.Json;
using Test1.Telemetry;
using Test1.DrawingCommands.DataContext;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns without drawing anything when parsing fails, the PDF yields no grids, the
        /// selection is empty or holds an unreadable group, the counts cannot be reconciled, or the
        /// optimizer prompt is cancelled. Once placement starts, the first placement failure also
        /// returns, and whatever was already drawn stays in the drawing.
        /// </summary>
        private void ImportSolarEdgePdfFromPath(string pdfPath)
        {
            // Runs before any other work. The two placement-failure exits further down call
            // NoteImportStopped, so clearing here means each run starts from a cleared state.
            ObteVio.Palette.Steps.SolarEdgeImportGate.ClearImportStopped();
            Application.MainWindow.Focus();
            mWriter.WriteMessage($"\nProcessing: {System.IO.Path.GetFileName(pdfPath)}");

            // The progress window opened here is closed on every exit path before the command
            // returns or shows a prompt.
            ProgressHelper.Show("Importing SolarEdge PDF...");
            ProgressHelper.Update("Reading PDF and extracting panel data...");

            // Convert SolarEdge PDF to local grid JSON
            List<MatrixJson> pdfJsons;
            // These defaults exist only for definite assignment. A parse failure returns from the
            // catch, so after the try every one of them holds the value taken from the parse
            // result.
            string optimizerType = "unknown";
            int frequency = -1;
            int totalOptimizers = 0;
            bool hasPositionKeywords = false;
            Dictionary<int, List<PdfStringInfo>> inverterStrings = new();
            List<PdfStringInfo> allStringInfos = new();
            Dictionary<int, RgbColor> inverterPdfColors = new();

            try
            {
                // Run the parser off the UI thread while pumping the AutoCAD UI
                // so the window keeps redrawing during a long parse.
                var parseTask = Task.Run(() => RunSolarEdgePdfParse(pdfPath));
                // The loop blocks this thread until the task finishes, pumping the UI and sleeping
                // 15 ms between polls, so nothing below runs until the parse result exists.
                while (!parseTask.IsCompleted)
                {
                    AutoCadUiPump.Pump();
                    System.Threading.Thread.Sleep(15);
                }
                // GetAwaiter().GetResult() rethrows the task's original exception rather than an
                // AggregateException, so the catch below reports the parser's own message.
                var parseResult = parseTask.GetAwaiter().GetResult();
                pdfJsons = parseResult.PdfJsons;
                mWriter.WriteMessage($"\nFound {pdfJsons.Count} grid(s) with {parseResult.TotalPanels} total panels in PDF.");

                // Get basic info
                totalOptimizers = parseResult.TotalOptimizers;
                // RatioType is later compared against the exact strings "2:1", "1:1" and "2:1 with
                // exceptions"; any other value gets the mixed-configuration prompt text.
                optimizerType = parseResult.RatioType;

                // A frequency of zero or less, or a total of zero optimizers, skips the optimizer
                // prompt entirely and leaves optimizers undrawn.
                frequency = parseResult.Frequency;
                mWriter.WriteMessage($"\nDetected optimizer configuration: {optimizerType}");
                mWriter.WriteMessage($"\n  - Total optimizers: {totalOptimizers}");

                // Each breakdown line is printed only when its count is positive, so a pure 1:1
                // layout shows no 2:1 line.
                if (parseResult.PanelsWith2to1 > 0)
                    mWriter.WriteMessage($"\n  - Panels with 2:1 optimizers: {parseResult.PanelsWith2to1}");
                if (parseResult.PanelsWith1to1 > 0)
                    mWriter.WriteMessage($"\n  - Panels with 1:1 optimizers: {parseResult.PanelsWith1to1}");

                // This flag is passed to every SetPdfStringInfoList call, for panel-group strings
                // and bridge strings alike.
                hasPositionKeywords = parseResult.HasPositionKeywords;

                // Inverter and string information extracted during the parse pass.
                inverterStrings = parseResult.InverterStrings;
                allStringInfos = parseResult.AllStringInfos;
                inverterPdfColors = parseResult.InverterPdfColors;

                // The listing is sorted by inverter ID, so it reads in ascending order whatever
                // order the dictionary enumerates in.
                if (inverterStrings.Count > 0)
                {
                    mWriter.WriteMessage($"\n\nDetected {inverterStrings.Count} inverter(s) from PDF labels:");
                    foreach (var inv in inverterStrings.OrderBy(kvp => kvp.Key))
                    {
                        mWriter.WriteMessage($"\n  - Inverter {inv.Key}: {inv.Value.Count} string(s)");
                    }
                }

                if (hasPositionKeywords)
                {
                    mWriter.WriteMessage($"\n\nDetected position keywords (Center/Left/Right) - will use C/L/R tagging.");
                }
                else
                {
                    mWriter.WriteMessage($"\n\nNo position keywords detected - will use 'a' for all string tags.");
                }
            }
            catch (Exception ex)
            {
                // The progress window is closed before the error is reported so it does not stay
                // open after the command returns.
                ProgressHelper.Close();
                mWriter.WriteMessage($"\nError converting PDF: {ex.Message}");
                Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf");
                return;
            }

            // This check also catches a parser that returned a null list instead of throwing.
            if (pdfJsons == null || pdfJsons.Count == 0)
            {
                ProgressHelper.Close();
                mWriter.WriteMessage("\nNo valid grids found in PDF.");
                return;
            }

            // Close progress indicator before showing selection prompt
            ProgressHelper.Close();

            // Selection of panel groups to apply
            var selOpts = new SelectionPromptOptions();
            selOpts.MessageForAdding = "\nSelect Panel Groups to apply stringing: ";

            // Any exception while reading the drawing-level layer is swallowed and treated like an
            // empty value, which falls back to the layer held in mSettings.
            string panelGroupLayer = null;
            try { panelGroupLayer = mDrawingProperties.Default.PanelGroupLayer; } catch { }
            if (string.IsNullOrWhiteSpace(panelGroupLayer))
                panelGroupLayer = mSettings.PanelGroupLayer;

            // The same layer feeds both this selection filter and
            // IsSolarEdgePanelGroupSelectionCandidate below, so each selected object is checked
            // against it twice.
            var tvs = BuildSolarEdgePanelGroupSelectionFilter(panelGroupLayer);

            var res = mPrompt.GetSelection(selOpts, tvs);
            // A cancel or an empty selection ends the command here; nothing has been written to
            // the drawing yet.
            if (res.Status != PromptResultStatus.OK || res.Count == 0)
            {
                mWriter.WriteMessage("\nNo panel groups selected.");
                return;
            }

            // Read panel group data and build local list
            var panelGroups = new List<PanelGroupData>();
            int skippedSelected = 0;
            // Handles are kept as uppercase strings so the refusal message can name the groups
            // that could not be read.
            var unreadableHandles = new List<string>();

            // The transaction only reads block data; Commit closes it once every selected object
            // has been visited.
            using (Transaction txSel = mDb.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oid in res.ObjectIds)
                {
                    // Objects that pass the selection filter but fail the candidate test are
                    // counted and reported as ignored, and they do not stop the import.
                    if (!IsSolarEdgePanelGroupSelectionCandidate(txSel, oid, panelGroupLayer))
                    {
                        skippedSelected++;
                        continue;
                    }
                    PanelGroupData data = ReadBlockGroupData(txSel, oid);
                    // A group is usable only when its matrix, group JSON and panel definition are
                    // all present. A group missing any one of them is recorded as unreadable
                    // rather than silently dropped.
                    if (data != null && data.matrixJson != null && data.panelGroupJson != null && data.panelDef != null)
                        panelGroups.Add(data);
                    else
                        unreadableHandles.Add(oid.Handle.ToString().ToUpperInvariant());
                }
                txSel.Commit();
            }

            mWriter.WriteMessage($"\nFound {panelGroups.Count} valid panel group(s) in selection.");
            if (skippedSelected > 0)
                mWriter.WriteMessage($"\nIgnored {skippedSelected} selected object(s) that are not panel-group blocks.");

            // Never match against group data we could not read cleanly.
            string refusal = Palette.Steps.SolarEdgeImportGate.GetUnreadableGroupsRefusal(unreadableHandles);
            // A non-null refusal stops the whole import, even when other selected groups were read
            // correctly.
            if (refusal != null)
            {
                mWriter.WriteMessage("\n" + refusal);
                return;
            }

            if (panelGroups.Count == 0)
            {
                mWriter.WriteMessage("\nNo valid panel groups found in selection.");
                return;
            }

            // Split merged grids into their original sub-grids
            var splitPdfGrids = new List<(MatrixJson grid, int sourceIndex, int subGridId)>();
            // sourceIndex is the grid's position in pdfJsons. Bridge panel positions use the
            // unsplit parent grid's row and column indices, which the bridge pass later maps to
            // panel handles.
            var bridgeStringNodes = new List<(int sourceIndex, MatrixJson parentGrid, HashSet<int> bridgeSeqs, List<(int sequence, int row, int panel)> bridgePanels)>();

            // Each PDF grid contributes either one entry with subGridId -1 or one entry per
            // sub-grid, and all of them carry the same source index i.
            for (int i = 0; i < pdfJsons.Count; i++)
            {
                var grid = pdfJsons[i];

                // Check if this grid has multiple sub-grids (merged due to electrical connections)
                if (grid.SubGrids != null && grid.SubGrids.Count > 1)
                {
                    // Identify bridge string sequences before splitting
                    var bridgeSeqs = IdentifyBridgeStringSeqs(grid);
                    // Bridge data is kept only when at least one bridge sequence exists. A grid
                    // with several sub-grids but no bridges is still split below.
                    if (bridgeSeqs.Count > 0)
                    {
                        mWriter.WriteMessage($"\nPDF grid {i + 1} has {bridgeSeqs.Count} panels in bridge strings (crossing sub-grids).");

                        // Collect bridge panel positions
                        var bridgePanels = new List<(int sequence, int row, int panel)>();
                        // Scans every cell and keeps only Code 1 cells whose Seq is a bridge
                        // sequence. For example, a panel at row 2, column 5 with Seq 17, where 17
                        // is in bridgeSeqs, is stored as (17, 2, 5).
                        for (int r = 0; r < grid.Rows.Count; r++)
                        {
                            for (int p = 0; p < grid.Rows[r].Panels.Count; p++)
                            {
                                var panel = grid.Rows[r].Panels[p];
                                if (panel.Code == 1 && bridgeSeqs.Contains(panel.Seq))
                                {
                                    bridgePanels.Add((panel.Seq, r, p));
                                }
                            }
                        }
                        bridgeStringNodes.Add((i, grid, bridgeSeqs, bridgePanels));
                    }

                    // Splitting happens after the bridge scan, so the positions collected above
                    // still refer to the unsplit parent grid.
                    var subGrids = SplitMergedGridIntoSubGrids(grid);

                    // Remove bridge panels from sub-grids before adding them
                    RemoveBridgePanelsFromSubGrids(subGrids, bridgeSeqs, grid.Sequences ?? new List<int>());

                    // Every sub-grid becomes its own matchable grid, tagged with its parent's
                    // index so bridge strings can find it again.
                    foreach (var (subGridId, subGridJson) in subGrids)
                    {
                        splitPdfGrids.Add((subGridJson, i, subGridId));
                    }
                    mWriter.WriteMessage($"\nPDF grid {i + 1} has {grid.SubGrids.Count} sub-grids (merged due to electrical connections).");
                }
                else
                {
                    // No merging detected, add as-is
                    splitPdfGrids.Add((grid, i, -1));
                }
            }

            // This count includes every sub-grid, so one merged PDF grid with three sub-grids
            // counts as three.
            mWriter.WriteMessage($"\nTotal matchable grids (after splitting): {splitPdfGrids.Count}");

            // The PDF→group matcher consumes one grid per group, so the counts
            // have to line up. When they don't, try regrouping in place.
            if (splitPdfGrids.Count != panelGroups.Count
                && !TryRegroupForSolarEdgeImport(ref panelGroups, splitPdfGrids.Count))
            {
                // A failed regroup ends the command. When it succeeds,
                // TryRegroupForSolarEdgeImport may replace panelGroups through the ref parameter.
                // For example, 3 matchable grids against 2 selected groups calls it with 3 as the
                // target count.
                return;
            }

            // Unequal counts get here only when the regroup reported success without reaching the
            // grid count. Matching then runs anyway, and any extra grids or groups simply stay
            // unmatched.
            if (splitPdfGrids.Count != panelGroups.Count)
            {
                mWriter.WriteMessage($"\nWarning: PDF has {splitPdfGrids.Count} grids but {panelGroups.Count} panel groups selected.");
                mWriter.WriteMessage("\nMatching will proceed based on spatial position and structure.");
            }

            // Ask user if they want to draw optimizers
            bool drawOptimizers = false;

            if (frequency > 0 && totalOptimizers > 0)
            {
                string keywordMessage;
                // Example for the 2:1 text: 40 optimizers are reported as serving 80 panels, two
                // per optimizer.
                if (optimizerType == "2:1")
                {
                    keywordMessage = $"\nDetected 2:1 optimization ({totalOptimizers} optimizers for {totalOptimizers * 2} panels)." +
                                    $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else if (optimizerType == "1:1")
                {
                    keywordMessage = $"\nDetected 1:1 optimization ({totalOptimizers} optimizers for {totalOptimizers} panels)." +
                                    $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else if (optimizerType == "2:1 with exceptions")
                {
                    keywordMessage = $"\nDetected 2:1 optimization with some exceptions ({totalOptimizers} total optimizers)." +
                                    $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else
                {
                    keywordMessage = $"\nDetected mixed optimizer configuration ({totalOptimizers} total optimizers)." +
                                    $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }

                var keywordOpts = new KeywordPromptOptions
                {
                    Message = keywordMessage
                };
                keywordOpts.Keywords.Add("Yes");
                keywordOpts.Keywords.Add("No");
                keywordOpts.DefaultKeyword = "Yes";
                // AllowNone lets the user just press Enter, which returns status None; the code
                // below treats that as accepting the default Yes.
                keywordOpts.AllowNone = true;

                var keywordResult = mPrompt.GetKeywords(keywordOpts);

                if (keywordResult.Status == PromptResultStatus.OK || keywordResult.Status == PromptResultStatus.None)
                {
                    // Only an explicit No, or a status other than OK, None or Cancel, leaves
                    // drawOptimizers false.
                    drawOptimizers = (keywordResult.StringResult == "Yes") || keywordResult.Status == PromptResultStatus.None;
                }
                else if (keywordResult.Status == PromptResultStatus.Cancel)
                {
                    // A cancel exits before the settings scope is entered, so no setting has been
                    // touched.
                    mWriter.WriteMessage("\nCommand cancelled.");
                    return;
                }
            }

            // Create inverter color mapping for string tags before the optional scope.
            Dictionary<int, int> inverterColors = new Dictionary<int, int>();
            // Counts panel groups that received strings, one per group, not individual strings. It
            // decides the success path after both loops and feeds the failure messages.
            int stringCountImported = 0;

            // All split grids are candidates for matching
            var matchablePdfGrids = splitPdfGrids;
            // Holds indices into matchablePdfGrids, so each grid is consumed at most once. The
            // bridgeNodesByGridId map on the next line is keyed by source PDF grid index, which
            // lets the bridge pass find every matched sub-grid of a merged grid.
            var matchedPdfIndices = new HashSet<int>();

            // Track bridge string nodes and their matched grids for drawing
            var bridgeNodesByGridId = new Dictionary<int, List<(int subGridId, MatrixJson matchedGrid, PanelGroupData groupData)>>();
            // Counts bridge strings actually drawn. It offsets the bridge progress label, is added
            // to the count in the bridge failure message and is reported in the summary.
            int bridgeStringStartNumber = 0;

            // The scope receives the optimizer frequency, or -1 when optimizers are not drawn. As
            // a using block it is disposed on every exit from inside it, including the
            // placement-failure returns.
            using (SolarEdgeImportSettingsScope.Apply(
                mSettings,
                drawOptimizers ? frequency : -1))
            {
            if (frequency > 0 && totalOptimizers > 0)
            {
                if (drawOptimizers)
                {
                    mWriter.WriteMessage($"\nOptimizer setting updated to {optimizerType}. Optimizers will be drawn.");
                }
                else
                {
                    mWriter.WriteMessage($"\nOptimizers will not be drawn.");
                }
            }
            else
            {
                mWriter.WriteMessage($"\nNo optimizers detected in PDF. Skipping optimizer drawing.");
            }

            // Initialize progress for grid matching
            ProgressHelper.ShowDeterminate("SolarEdge Import", "Matching SolarEdge grids", panelGroups.Count, false);

            // Map each inverter's ID to a display color once, up front, so the
            // initial strings and the bridge strings share one color per inverter.
            int colorIdx = App.mColorCtr;
            // The color index starts at App.mColorCtr and advances once per inverter in ascending
            // ID order, each inverter picking from its own type's array. Example: with mColorCtr 2
            // and inverters 1 and 3, inverter 1 takes index 2 and inverter 3 takes index 3, each
            // modulo its array length.
            foreach (var key in inverterStrings.Keys.OrderBy(k => k))
            {
                int[] colors = GetTypeColorArray(key);
                inverterColors[key] = colors[colorIdx % colors.Length];
                colorIdx++;
            }

            // The PDF may be rotated 180 degrees or mirrored relative to the
            // drawing: use the orientation under which the PDF grids align
            // with the most panel groups.
            PanelMatrixOrientation[] tryOrientations =
            {
                PanelMatrixOrientation.Identity,
                PanelMatrixOrientation.Rotate180,
                PanelMatrixOrientation.FlipRows,
                PanelMatrixOrientation.FlipCols
            };

            var matchOrientation = PanelMatrixOrientation.Identity;
            // Starting at -1 means the first orientation is adopted even if it matches nothing.
            // The strict comparison below keeps the earlier orientation on a tie, so Identity wins
            // unless another orientation does strictly better.
            int bestOrientationCount = -1;
            foreach (var orientation in tryOrientations)
            {
                var matched = new HashSet<int>();
                // The trial uses the same greedy first-fit as the real loop, where each group
                // takes the first unclaimed grid that aligns. Example: if Identity aligns 2 groups
                // and Rotate180 aligns 3, Rotate180 is used.
                foreach (var pg in panelGroups)
                {
                    for (int g = 0; g < matchablePdfGrids.Count; g++)
                    {
                        if (matched.Contains(g))
                            continue;
                        if (PanelMatrixMatcher.TryAlignImportGrid(
                                pg.matrixJson, matchablePdfGrids[g].grid, orientation, matchablePdfGrids[g].subGridId) != null)
                        {
                            matched.Add(g);
                            break;
                        }
                    }
                }
                if (matched.Count > bestOrientationCount)
                {
                    bestOrientationCount = matched.Count;
                    matchOrientation = orientation;
                }
            }

            if (matchOrientation != PanelMatrixOrientation.Identity)
            {
                // Only FlipCols reaches the default arm, because the if excludes Identity and the
                // array holds just these four values.
                string orientationDescription = matchOrientation switch
                {
                    PanelMatrixOrientation.Rotate180 => "rotated 180 degrees",
                    PanelMatrixOrientation.FlipRows => "mirrored top to bottom",
                    _ => "mirrored left to right"
                };
                mWriter.WriteMessage($"\nSolarEdge import: PDF grids are {orientationDescription} relative to the drawing; matching with that orientation.");
            }

            // For each selected panel group, find matching PDF grid
            for (int i = 0; i < panelGroups.Count; i++)
            {
                // Groups are handled in selection order, and each takes the first unused grid that
                // aligns under matchOrientation. The order can therefore decide which of two
                // identical grids a group receives.
                var pg = panelGroups[i];
                ProgressHelper.UpdateProgress($"Matching grid ({i + 1}/{panelGroups.Count})", i + 1, panelGroups.Count);
                int matchedGridIdx = -1;
                // Stays null unless the inner loop breaks on a match, in which case it holds that
                // grid's alignment for the merge.
                PanelMatrixAlignment matchedAlignment = null;

                for (int g = 0; g < matchablePdfGrids.Count; g++)
                {
                    if (matchedPdfIndices.Contains(g)) continue;

                    matchedAlignment = PanelMatrixMatcher.TryAlignImportGrid(
                        pg.matrixJson, matchablePdfGrids[g].grid, matchOrientation, matchablePdfGrids[g].subGridId);
                    if (matchedAlignment != null)
                    {
                        matchedGridIdx = g;
                        break;
                    }
                }

                if (matchedGridIdx < 0)
                {
                    mWriter.WriteMessage($"\nNo matching PDF grid found for panel group '{pg.name}' ({CountPanels(pg.matrixJson)} panels).");

                    // Print a one-line mismatch diagnostic against the closest
                    // unused PDF grid (by panel count) so the user can see why
                    // nothing matched.
                    int bestUnusedIdx = -1;
                    int bestDelta = int.MaxValue;
                    int drawingPanels = CountPanels(pg.matrixJson);
                    for (int g = 0; g < matchablePdfGrids.Count; g++)
                    {
                        if (matchedPdfIndices.Contains(g)) continue;
                        // Closest means the smallest absolute panel-count difference, and ties
                        // keep the earlier grid. Example: a 24-panel group against unused grids of
                        // 20 and 30 panels gives deltas 4 and 6, so the 20-panel grid is
                        // described.
                        int delta = Math.Abs(drawingPanels - CountPanels(matchablePdfGrids[g].grid));
                        if (delta < bestDelta)
                        {
                            bestDelta = delta;
                            bestUnusedIdx = g;
                        }
                    }
                    if (bestUnusedIdx >= 0)
                    {
                        mWriter.WriteMessage($"\n  Closest unused PDF grid: {PanelMatrixMatcher.DescribeMismatch(pg.matrixJson, matchablePdfGrids[bestUnusedIdx].grid, matchOrientation)}");
                    }
                    // The unmatched group is skipped; later groups and the bridge pass still run.
                    continue;
                }

                // The grid is marked as used before merging, so a grid whose merge fails below is
                // not offered to later groups either.
                matchedPdfIndices.Add(matchedGridIdx);
                var (pdfGrid, pdfGridIndex, subGridId) = matchablePdfGrids[matchedGridIdx];

                // Merge PDF solution with panel group geometry
                var mergedGrid = MergePdfSolutionWithPanelGroup(pg.matrixJson, pdfGrid, matchedAlignment);
                if (mergedGrid == null)
                {
                    mWriter.WriteMessage($"\nFailed to merge grid for panel group '{pg.name}'.");
                    continue;
                }

                // Track this grid if it's part of a split
                if (!bridgeNodesByGridId.ContainsKey(pdfGridIndex))
                    bridgeNodesByGridId[pdfGridIndex] = new List<(int, MatrixJson, PanelGroupData)>();
                // Every matched group is recorded here, including unsplit grids with subGridId -1.
                // The bridge pass only reads entries for source grids that have bridge data.
                bridgeNodesByGridId[pdfGridIndex].Add((subGridId, mergedGrid, pg));

                // Set global fields that StringPlacement reads from
                mMatrixJsonInput = pg.matrixJson;
                // These shared fields are assigned before the StringPlacement is built and
                // ReadSolvedMatrix runs. The bridge pass overwrites them for each bridge string.
                mMatrixJsonSolved = mergedGrid;
                mPanelDef = pg.panelDef;

                StringPlacement sp = new StringPlacement(
                    this,
                    GetColorFromDescription(mDrawingProperties.Default.TagColor),
                    true,
                    true);
                sp.ReportFailuresToCaller = true;
                // The defaults below read the mPrevious* members, so they are assigned only after
                // this call.
                sp.ReadSolvedMatrix(mInstallationDesign);

                // Fix defaults
                sp.mStringNumber = sp.mPreviousLargestStringNumber.HasValue
                    ? sp.mPreviousLargestStringNumber.Value + 1
                    : 1;
                // Numbering continues from what the placement reports as already present. A
                // previous largest string number of 12 makes this group start at 13, and the
                // terminal number likewise advances by one, while the inverter number is reused as
                // is.
                sp.mInverterNumber = sp.mPreviousInverterNumber.HasValue
                    ? sp.mPreviousInverterNumber.Value
                    : 1;
                sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.HasValue
                    ? sp.mPreviousNumStringPerMppt.Value
                    : mDrawingProperties.Default.StringPerMppt;
                // A non-positive strings-per-MPPT value falls back to 3; the MPPT count below gets
                // the same fallback.
                if (sp.mNumStringPerMppt <= 0) sp.mNumStringPerMppt = 3;
                sp.mNumMppt = sp.mPreviousNumMppt.HasValue
                    ? sp.mPreviousNumMppt.Value
                    : mDrawingProperties.Default.NumMppt;
                if (sp.mNumMppt <= 0) sp.mNumMppt = 3;
                sp.mTerminalNumber = sp.mPreviousTerminalNumber.HasValue
                    ? sp.mPreviousTerminalNumber.Value + 1
                    : 1;
                if (sp.mPreviousNumStringPerMppt.HasValue)
                    sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.Value;
                if (sp.mPreviousNumInverterStrings.HasValue)
                    sp.mStringsOnInverter = sp.mPreviousNumInverterStrings.Value;
                else
                    sp.mStringsOnInverter = 0;
                // Capacity per inverter is the MPPT count times strings per MPPT; for example, 2
                // MPPTs with 3 strings each give 6.
                sp.mMaxStringsPerInverter = sp.mNumMppt * sp.mNumStringPerMppt;
                // The color counter resumes from the previous index, or from 0 when there is none.
                sp.mColorCtr = sp.mPreviousColorIndex.HasValue
                    ? sp.mPreviousColorIndex.Value
                    : 0;

                // Set Modify and Sequences from merged grid
                sp.mModify = mergedGrid.Modify;
                // Modify and Sequences are taken from the merged grid returned by
                // MergePdfSolutionWithPanelGroup, not from the group's own matrix.
                sp.mSequences = mergedGrid.Sequences;

                // Layer / width settings
                sp.mStringLayer = mDrawingProperties.Default.StringLayer;
                sp.mStringWidth = mDrawingProperties.Default.StringWidth;
                sp.ApplyModuleScale(mModuleScaleDU);

                // Apply PDF string info if available
                if (allStringInfos.Count > 0)
                {
                    // Expected counts per inverter are the lengths of the parsed string lists; for
                    // example, inverter 1 with four parsed strings gives {1: 4}. The full PDF
                    // string list is passed to every group, not only the strings that belong to
                    // it.
                    var expectedStringsPerInv = new Dictionary<int, int>();
                    foreach (var kvp in inverterStrings)
                    {
                        expectedStringsPerInv[kvp.Key] = kvp.Value.Count;
                    }
                    sp.SetPdfOverrideMode(true); // User explicitly imported a SolarEdge PDF — honor it
                    sp.SetPdfStringInfoList(allStringInfos, expectedStringsPerInv, hasPositionKeywords);
                    sp.SetInverterColors(inverterColors);

                    // Colors are converted only when the setting is on and the PDF supplied
                    // colors. Components are multiplied by 255 and truncated by the byte cast, so
                    // 0.5 becomes 127 and 1.0 becomes 255.
                    if (mSettings.SolarEdgeMatchPdfColors && inverterPdfColors.Count > 0)
                    {
                        var trueColors = new Dictionary<int, Autodesk.AutoCAD.Colors.Color>();
                        foreach (var kv in inverterPdfColors)
                        {
                            var rgb = kv.Value;
                            trueColors[kv.Key] = Autodesk.AutoCAD.Colors.Color.FromRgb(
                                (byte)(rgb.R * 255),
                                (byte)(rgb.G * 255),
                                (byte)(rgb.B * 255));
                        }
                        sp.SetInverterTrueColors(trueColors);
                    }
                }

                // The document is locked only around AddStrings, the step that writes to the
                // drawing.
                using (DocumentLock docLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    sp.AddStrings(false);
                }

                // The first failure stops the entire import. Groups already drawn stay, bridge
                // strings are not drawn and no success is recorded. The count passed is the number
                // of groups completed so far.
                if (sp.LastPlacementFailure != null)
                {
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\n" + ObteVio.Palette.Steps.SolarEdgeImportGate.GetPlacementFailureMessage(
                        pg.name, sp.LastPlacementFailure, stringCountImported));
                    ObteVio.Palette.Steps.SolarEdgeImportGate.NoteImportStopped();
                    return;
                }

                stringCountImported++;
                mWriter.WriteMessage($"\nApplied stringing to panel group '{pg.name}' ({CountPanels(mergedGrid)} panels).");
            }

            // Draw bridge strings if any were detected
            if (bridgeStringNodes.Count > 0)
            {
                // The determinate progress is restarted with the number of source grids that have
                // bridge panels.
                ProgressHelper.RestartDeterminate(
                    "Drawing bridge strings",
                    bridgeStringNodes.Count,
                    "Drawing strings that connect between arrays...");
            }

            int bridgeGridIndex = 0;
            // Each entry is a merged PDF grid with bridge panels. Its bridge strings are rebuilt
            // from the handles of panels in its matched sub-grids.
            foreach (var (sourceIndex, parentGrid, bridgeSeqs, bridgePanels) in bridgeStringNodes)
            {
                bridgeGridIndex++;
                ProgressHelper.UpdateProgress(
                    $"Processing bridge grid {bridgeGridIndex}/{bridgeStringNodes.Count}.",
                    bridgeGridIndex,
                    bridgeStringNodes.Count);

                // When no sub-grid of this source grid was matched there are no handles to use, so
                // all its bridge strings are skipped with a warning.
                if (!bridgeNodesByGridId.ContainsKey(sourceIndex))
                {
                    mWriter.WriteMessage($"\nWarning: Cannot draw bridge strings for grid {sourceIndex + 1} - no sub-grids were matched.");
                    continue;
                }

                var nodesForGrid = bridgeNodesByGridId[sourceIndex];

                // Build a map to find matched panel handles for bridge panels
                // For each sub-grid in the nodesForGrid, find which of its panels match bridge positions
                var bridgePanelsHandleMap = new Dictionary<(int row, int panel), string>();

                foreach (var (subGridId, matchedGrid, groupData) in nodesForGrid)
                {
                    // Find the original SubGridInfo for this sub-grid
                    var subGridInfo = parentGrid.SubGrids?.FirstOrDefault(sg => sg.Id == subGridId);
                    if (subGridInfo?.Cells != null)
                    {
                        // Convert stencil grid indices back to display indices
                        // Stencil: origin at bottom-left, last index = top/right
                        // Display: origin at top-left, first index = top
                        int gridRows = parentGrid.Rows.Count;
                        // The column count comes from the first row, so the conversion treats the
                        // parent grid as rectangular.
                        int gridCols = parentGrid.Rows.Count > 0 ? parentGrid.Rows[0].Panels.Count : 0;

                        // Collect the sub-grid's cells in display coordinates
                        var subGridDisplayCells = new HashSet<(int row, int col)>();
                        foreach (var cell in subGridInfo.Cells)
                        {
                            int stencilRow = cell[0];
                            int stencilCol = cell[1];
                            // Both axes are flipped. Example: with 5 rows and 8 columns, stencil
                            // cell (0, 0) becomes display cell (4, 7).
                            int displayRow = gridRows - 1 - stencilRow;
                            int displayCol = gridCols - 1 - stencilCol;
                            subGridDisplayCells.Add((displayRow, displayCol));
                        }

                        // The smallest display row and column give the sub-grid's top-left corner
                        // inside the parent grid, which is where row 0, column 0 of the matched
                        // grid sits.
                        int minRow = subGridDisplayCells.Min(c => c.row);
                        int minCol = subGridDisplayCells.Min(c => c.col);

                        // Now match the matched grid's panels to this sub-grid
                        for (int r = 0; r < matchedGrid.Rows.Count; r++)
                        {
                            for (int p = 0; p < matchedGrid.Rows[r].Panels.Count; p++)
                            {
                                var panel = matchedGrid.Rows[r].Panels[p];
                                if (panel.Code == 1 && !string.IsNullOrEmpty(panel.Id))
                                {
                                    // Example: with minRow 2 and minCol 3, matched-grid panel (1,
                                    // 0) maps to parent position (3, 3).
                                    int normRow = minRow + r;
                                    int normCol = minCol + p;

                                    // Positions inside the bounding box but outside the sub-grid's
                                    // cell set are ignored, so only cells the sub-grid actually
                                    // owns get a handle.
                                    if (subGridDisplayCells.Contains((normRow, normCol)))
                                    {
                                        bridgePanelsHandleMap[(normRow, normCol)] = panel.Id;
                                    }
                                }
                            }
                        }
                    }
                }

                // Group the bridge panels by their original PDF string sequence.
                var sortedBridgePanels = bridgePanels.OrderBy(p => p.sequence).ToList();
                // The bridge panels are passed in ascending sequence order, together with the
                // parent's sequence list and the bridge sequence set.
                var stringSeqGroups = GroupBridgePanelsByString(
                    parentGrid.Sequences,
                    bridgeSeqs,
                    sortedBridgePanels);

                // This number is local to the current source grid. The progress label adds
                // bridgeStringStartNumber so the numbers keep rising across grids.
                int bridgeStringNum = 0;
                foreach (var stringGroup in stringSeqGroups)
                {
                    bridgeStringNum++;
                    ProgressHelper.Update($"Drawing bridge string {bridgeStringStartNumber + bridgeStringNum} ({stringGroup.Count} panels)...");

                    // Create a minimal grid containing only this bridge string's panels
                    var bridgeGrid = new MatrixJson
                    {
                        Dwgname = parentGrid.Dwgname + "_bridge",
                        Sequences = new List<int> { stringGroup.Count }, // Single string with its panel count
                        Modify = new List<int> { stringGroup.Count, 0 },
                        Rows = new List<PanelRowJson>()
                    };

                    // Build a single row containing all panels in this string
                    var filteredRow = new PanelRowJson { Panels = new List<PanelJson>() };
                    // The one-row grid describes a single string. Sequences holds one entry equal
                    // to its panel count and Modify pairs that count with 0; for example, a
                    // five-panel string gives Sequences {5} and Modify {5, 0}. Seq is renumbered 1
                    // to n in the group's order.
                    int seq = 1; // Renumber from 1
                    bool allPanelsFound = true;

                    // Find a sample panel to get inverter ID
                    int inverterIdForThisString = -1;
                    // Inverter and input number come from the string's first panel in the parent
                    // grid and are stamped on every panel. If that position is out of range, the
                    // ID stays -1 and no PDF override is applied below.
                    int inputNumForThisString = 0;
                    if (stringGroup.Any())
                    {
                        var firstPanel = stringGroup.First();
                        if (firstPanel.row >= 0 && firstPanel.row < parentGrid.Rows.Count &&
                            firstPanel.panel >= 0 && firstPanel.panel < parentGrid.Rows[firstPanel.row].Panels.Count)
                        {
                            var sample = parentGrid.Rows[firstPanel.row].Panels[firstPanel.panel];
                            inverterIdForThisString = sample.InverterId;
                            inputNumForThisString = sample.StringInputNumber;
                        }
                    }

                    foreach (var (_, row, pnl) in stringGroup)
                    {
                        // Check if we have the handle for this panel
                        if (!bridgePanelsHandleMap.TryGetValue((row, pnl), out var panelHandle))
                            panelHandle = "";

                        // A missing handle is reported, but the loop keeps going so that every
                        // missing position of the string is listed before the string is skipped.
                        if (string.IsNullOrEmpty(panelHandle))
                        {
                            mWriter.WriteMessage($"\nWarning: Could not find handle for bridge panel at position ({row}, {pnl}).");
                            allPanelsFound = false;
                        }

                        filteredRow.Panels.Add(new PanelJson
                        {
                            Code = 1, // Panel code
                            Id = panelHandle,
                            Seq = seq++,
                            InverterId = inverterIdForThisString,
                            StringInputNumber = inputNumForThisString
                        });
                    }

                    bridgeGrid.Rows.Add(filteredRow);

                    // Only this string is skipped; the remaining bridge strings of the grid are
                    // still attempted.
                    if (!allPanelsFound)
                    {
                        mWriter.WriteMessage($"\nSkipping bridge string due to missing handles.");
                        continue;
                    }

                    // Find a panel group to use
                    var firstNode = nodesForGrid.FirstOrDefault();
                    // The panel definition from the first matched sub-grid's group is used for
                    // every bridge string of this source grid.
                    if (firstNode.Item3 != null)
                    {
                        // Set up placement
                        mMatrixJsonInput = bridgeGrid;
                        // Input and solved matrix are the same one-row grid, since its string
                        // layout is already fixed.
                        mMatrixJsonSolved = bridgeGrid;
                        mPanelDef = firstNode.Item3.panelDef;

                        StringPlacement spBridge = new StringPlacement(
                            this,
                            GetColorFromDescription(mDrawingProperties.Default.TagColor),
                            true,
                            true);
                        spBridge.ReportFailuresToCaller = true;
                        spBridge.ReadSolvedMatrix(mInstallationDesign);

                        // These are the same defaults as in the panel-group loop, so a change to
                        // one block belongs in the other too.
                        spBridge.mStringNumber = spBridge.mPreviousLargestStringNumber.HasValue
                            ? spBridge.mPreviousLargestStringNumber.Value + 1
                            : 1;
                        spBridge.mInverterNumber = spBridge.mPreviousInverterNumber.HasValue
                            ? spBridge.mPreviousInverterNumber.Value
                            : 1;
                        spBridge.mNumStringPerMppt = spBridge.mPreviousNumStringPerMppt.HasValue
                            ? spBridge.mPreviousNumStringPerMppt.Value
                            : mDrawingProperties.Default.StringPerMppt;
                        if (spBridge.mNumStringPerMppt <= 0) spBridge.mNumStringPerMppt = 3;
                        spBridge.mNumMppt = spBridge.mPreviousNumMppt.HasValue
                            ? spBridge.mPreviousNumMppt.Value
                            : mDrawingProperties.Default.NumMppt;
                        if (spBridge.mNumMppt <= 0) spBridge.mNumMppt = 3;
                        spBridge.mTerminalNumber = spBridge.mPreviousTerminalNumber.HasValue
                            ? spBridge.mPreviousTerminalNumber.Value + 1
                            : 1;
                        if (spBridge.mPreviousNumInverterStrings.HasValue)
                            spBridge.mStringsOnInverter = spBridge.mPreviousNumInverterStrings.Value;
                        else
                            spBridge.mStringsOnInverter = 0;
                        spBridge.mMaxStringsPerInverter = spBridge.mNumMppt * spBridge.mNumStringPerMppt;
                        spBridge.mColorCtr = spBridge.mPreviousColorIndex.HasValue
                            ? spBridge.mPreviousColorIndex.Value
                            : 0;
                        spBridge.mModify = bridgeGrid.Modify;
                        spBridge.mSequences = bridgeGrid.Sequences;
                        spBridge.mStringLayer = mDrawingProperties.Default.StringLayer;
                        spBridge.mStringWidth = mDrawingProperties.Default.StringWidth;
                        spBridge.ApplyModuleScale(mModuleScaleDU);

                        // Apply PDF string info for bridge strings - MUST match parent inverter
                        if (inverterIdForThisString > 0)
                        {
                            // Only a positive inverter ID applies the PDF override, with a single
                            // string info labelled inverter.input; for example, inverter 2, input
                            // 3 gives "2.3".
                            spBridge.SetPdfOverrideMode(true); // bridge strings follow the imported PDF — honor it
                            // Create PDF string info with correct inverter ID from parent
                            var stringInfo = new PdfStringInfo
                            {
                                InverterId = inverterIdForThisString,
                                StringInputNumber = inputNumForThisString,
                                Label = $"{inverterIdForThisString}.{inputNumForThisString}"
                            };

                            // Expected string count for this inverter from the PDF
                            int stringCount = 1;
                            // The expected count for the inverter is its parsed string count, or 1
                            // when the parse has no entry for it.
                            if (inverterStrings.TryGetValue(inverterIdForThisString, out var infoList))
                            {
                                stringCount = infoList.Count;
                            }

                            spBridge.SetPdfStringInfoList(
                                new List<PdfStringInfo> { stringInfo },
                                new Dictionary<int, int> { { inverterIdForThisString, stringCount } },
                                hasPositionKeywords);
                            spBridge.SetInverterColors(inverterColors);

                            if (mSettings.SolarEdgeMatchPdfColors && inverterPdfColors.Count > 0)
                            {
                                var trueColors = new Dictionary<int, Autodesk.AutoCAD.Colors.Color>();
                                foreach (var kv in inverterPdfColors)
                                {
                                    var rgb = kv.Value;
                                    trueColors[kv.Key] = Autodesk.AutoCAD.Colors.Color.FromRgb(
                                        (byte)(rgb.R * 255),
                                        (byte)(rgb.G * 255),
                                        (byte)(rgb.B * 255));
                                }
                                spBridge.SetInverterTrueColors(trueColors);
                            }
                        }

                        using (DocumentLock docLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
                        {
                            spBridge.AddStrings(false);
                        }

                        // The count in the failure message adds the panel groups and bridge
                        // strings drawn so far.
                        if (spBridge.LastPlacementFailure != null)
                        {
                            ProgressHelper.Close();
                            mWriter.WriteMessage("\n" + ObteVio.Palette.Steps.SolarEdgeImportGate.GetPlacementFailureMessage(
                                "bridge strings", spBridge.LastPlacementFailure, stringCountImported + bridgeStringStartNumber));
                            ObteVio.Palette.Steps.SolarEdgeImportGate.NoteImportStopped();
                            return;
                        }

                        // This is incremented only after a successful placement, so skipped
                        // strings are not counted.
                        bridgeStringStartNumber++;
                    }
                }
            }
            } // using (SolarEdgeImportSettingsScope)

            // Close progress indicator
            ProgressHelper.Close();
            // By this point the settings scope has been disposed, before the summary and the
            // inverter prompt.
            Application.MainWindow.Focus();

            // Success depends on panel-group placements only; bridge strings alone never count as
            // success.
            bool anySuccess = (stringCountImported > 0);

            if (!anySuccess)
            {
                // No panel group could be matched: the layout is still unreadable,
                // so keep the gate closed.
                mWriter.WriteMessage($"\nImport finished: none of the {panelGroups.Count} selected panel groups matched the PDF. Nothing was drawn.");
            }
            else
            {
                mWriter.WriteMessage($"\nImport complete. Matched {stringCountImported} of {panelGroups.Count} panel groups.");
            }

            if (bridgeStringStartNumber > 0)
                mWriter.WriteMessage($"\nDrawn {bridgeStringStartNumber} bridge string(s) (crossing between panel groups).");

            // If some PDF grids are unused, warn the user
            if (matchedPdfIndices.Count < matchablePdfGrids.Count)
            {
                // Example: with 5 matchable grids and 3 used, the warning reports 2.
                mWriter.WriteMessage($"\nWarning: {matchablePdfGrids.Count - matchedPdfIndices.Count} PDF grid(s) were not matched to any panel group.");
            }

            if (anySuccess)
            {
                // Record the successful import in the drawing properties so
                // the gate stays satisfied when the design is reopened.
                try
                {
                    // Counts the string polylines now in the drawing and passes that count to
                    // ApplyImportSuccess. The properties are saved only when that call returns
                    // true.
                    int stringsNow = ObteVio.Palette.Steps.PaletteDrawingCounts.CountStringPolylines(mDb);
                    if (ObteVio.Palette.Steps.SolarEdgeImportGate.ApplyImportSuccess(mDrawingProperties.Default, stringsNow))
                        mDrawingProperties.Save();
                }
                catch (Exception ex)
                {
                    // A failure here only warns; the strings already drawn stay in the drawing.
                    mWriter.WriteMessage("\nWarning: could not persist SolarEdge import confirmation: " + ex.Message);
                    Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf.MarkConfirmed");
                }
            }

            // Place inverters if we have inverter data
            if (inverterStrings.Count > 0 && stringCountImported > 0)
            {
                // Inverter placement is offered only when the PDF named inverters and at least one
                // panel group received strings.
                mWriter.WriteMessage($"\n\n--- Inverter Placement ---");
                mWriter.WriteMessage($"\nDetected {inverterStrings.Count} inverter(s) in PDF:");
                foreach (var inv in inverterStrings.OrderBy(kvp => kvp.Key))
                {
                    mWriter.WriteMessage($"\n  Inverter {inv.Key}: {inv.Value.Count} string(s)");
                }

                // Ask user if they want to place inverters after string import
                var placeInvOpts = new KeywordPromptOptions
                {
                    Message = "\n\nPlace inverters now? [Yes/No] <Yes>: "
                };
                placeInvOpts.Keywords.Add("Yes");
                placeInvOpts.Keywords.Add("No");
                placeInvOpts.DefaultKeyword = "Yes";
                placeInvOpts.AllowNone = true;

                var placeResult = mPrompt.GetKeywords(placeInvOpts);

                // Because && binds tighter than ||, placement runs when the user typed Yes or
                // pressed Enter (status None); No or a cancel skips it.
                if (placeResult.Status == PromptResultStatus.OK && placeResult.StringResult == "Yes" || placeResult.Status == PromptResultStatus.None)
                {
                    // inverterColors is the map built inside the settings scope, the same one
                    // given to every StringPlacement.
                    PlaceInvertersFromPdfData(inverterStrings, inverterColors);
                }
                else
                {
                    mWriter.WriteMessage("\nInverter placement skipped. You can place inverters later using the AddInverter command.");
                }
            }
        }
    }
}
