/*
 * Imports a SolarEdge layout PDF onto panel-group blocks the user selects in the drawing, and
 * draws the strings it describes. The PDF is parsed on a worker task while the AutoCAD UI is
 * pumped. The selected blocks are then read inside one transaction, and PDF grids that hold more
 * than one sub-grid are split after their bridge panels are set aside. One orientation is chosen
 * for all grids, and each group is matched first-fit to an unused grid; the merged result is drawn
 * through StringPlacement. Bridge strings are drawn afterwards as one-row temporary grids, using
 * handles found in the matched sub-grids. The command fields mMatrixJsonInput, mMatrixJsonSolved
 * and mPanelDef are overwritten before every placement, and the import gate is cleared at the
 * start and marked stopped on any placement failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// AutoCAD command class built on AcadCommandBase; the import below uses its prompt, message
    /// writer, database, settings and drawing-property members.
    /// </summary>
    public class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Runs one full import for the PDF at pdfPath, from parsing to the optional inverter
        /// prompt. It returns early, without drawing, on a parse error, an empty parse, an empty or
        /// cancelled selection, unreadable groups, a refused regroup or a cancelled optimizer
        /// prompt; it returns mid-draw on the first placement failure.
        /// </summary>
        private void ImportSolarEdgePdfFromPath(string pdfPath)
        {
            // A fresh import run clears any prior import stop.
            Palette.Steps.SolarEdgeImportGate.ClearImportStopped();

            // Brings the main window forward so the command-line messages and the prompts that
            // follow are seen there.
            Application.MainWindow.Focus();
            mWriter.WriteMessage("\nProcessing: " + Path.GetFileName(pdfPath));

            // Show busy progress while parsing the PDF
            ProgressHelper.Show("Importing SolarEdge PDF...");

            // Convert PDF to JSON matrix (run on a background worker to avoid STA message pump re-entrancy)
            ProgressHelper.Update("Reading PDF and extracting panel data...");
            // These locals are declared before the try block and assigned inside it from the parse
            // result, so that they are still in scope for matching, drawing and inverter placement
            // after the catch.
            List<MatrixJson> pdfJsons;
            int pdfTotalPanels = 0;
            // Defaults used if parsing fails: an "unknown" ratio and a frequency of -1, which keep
            // the optimizer prompt from appearing.
            string detectedRatioType = "unknown";
            int detectedFrequency = -1;
            int totalOptimizers = 0;
            bool hasPositionKeywords = false;
            Dictionary<int, List<PdfStringInfo>> inverterStrings = new Dictionary<int, List<PdfStringInfo>>();
            List<PdfStringInfo> allStringInfos = new List<PdfStringInfo>();
            Dictionary<int, RgbColor> inverterPdfColors = new Dictionary<int, RgbColor>();

            try
            {
                // The parse runs on a thread-pool task. The calling thread polls every 15 ms and
                // pumps AutoCAD UI messages between polls, so the application stays responsive
                // without waiting on the task directly.
                var parseTask = Task.Run(() => RunSolarEdgePdfParse(pdfPath));
                while (!parseTask.IsCompleted)
                {
                    AutoCadUiPump.Pump();
                    Thread.Sleep(15);
                }

                // GetAwaiter().GetResult() rethrows a parse exception unwrapped rather than as an
                // AggregateException, so the catch below reports its own message.
                var parseResult = parseTask.GetAwaiter().GetResult();
                pdfJsons = parseResult.PdfJsons;
                pdfTotalPanels = parseResult.TotalPanels;

                mWriter.WriteMessage($"\nFound {pdfJsons.Count} grid(s) with {pdfTotalPanels} total panels in PDF.");

                totalOptimizers = parseResult.TotalOptimizers;
                detectedRatioType = parseResult.RatioType;
                detectedFrequency = parseResult.Frequency;

                mWriter.WriteMessage($"\nDetected optimizer configuration: {detectedRatioType}");
                mWriter.WriteMessage($"\n  - Total optimizers: {totalOptimizers}");
                // The ratio counts are only printed when non-zero; a pure 1:1 PDF shows no 2:1
                // line, and the reverse.
                if (parseResult.PanelsWith2to1 > 0)
                {
                    mWriter.WriteMessage($"\n  - Panels with 2:1 optimizers: {parseResult.PanelsWith2to1}");
                }
                if (parseResult.PanelsWith1to1 > 0)
                {
                    mWriter.WriteMessage($"\n  - Panels with 1:1 optimizers: {parseResult.PanelsWith1to1}");
                }

                hasPositionKeywords = parseResult.HasPositionKeywords;
                // Inverter strings are keyed by inverter id, and each list holds that inverter's
                // strings. The same dictionary later drives colour assignment, per-inverter string
                // counts and the inverter placement prompt.
                inverterStrings = parseResult.InverterStrings;
                allStringInfos = parseResult.AllStringInfos;
                inverterPdfColors = parseResult.InverterPdfColors;

                if (inverterStrings.Count > 0)
                {
                    mWriter.WriteMessage($"\n\nDetected {inverterStrings.Count} inverter(s) from PDF labels:");
                    foreach (var inv in inverterStrings.OrderBy(k => k.Key))
                    {
                        mWriter.WriteMessage($"\n  - Inverter {inv.Key}: {inv.Value.Count} string(s)");
                    }
                }

                // This flag is passed to every StringPlacement, which decides between C/L/R tags
                // and the single 'a' tag.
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
                // Any parse failure closes the progress window, reports the message and telemetry,
                // and ends the command before any prompt is shown.
                ProgressHelper.Close();
                mWriter.WriteMessage($"\nError converting PDF: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf");
                return;
            }

            // A null or empty grid list also ends the run, because there would be nothing to match
            // selected groups against.
            if (pdfJsons == null || pdfJsons.Count == 0)
            {
                ProgressHelper.Close();
                mWriter.WriteMessage("\nNo valid grids found in PDF.");
                return;
            }

            // Close progress before showing selection prompt
            ProgressHelper.Close();

            // Prompt user to select panel groups
            var opts = new SelectionPromptOptions();
            // The layer comes from the drawing's default properties first. An exception while
            // reading it is swallowed, and a blank or missing value falls back to the global
            // settings layer.
            opts.MessageForAdding = "\nSelect Panel Groups to apply stringing: ";
            string panelGroupLayer = null;
            try { panelGroupLayer = mDrawingProperties.Default.PanelGroupLayer; } catch { }
            if (string.IsNullOrWhiteSpace(panelGroupLayer))
            {
                panelGroupLayer = mSettings.PanelGroupLayer;
            }

            // The selection filter is built from the chosen layer. Selected objects are still
            // checked one by one below, so anything that passes the filter but is not a candidate
            // is only counted as ignored.
            TypedValue[] filterValue = BuildSolarEdgePanelGroupSelectionFilter(panelGroupLayer);

            var result = mPrompt.GetSelection(opts, filterValue);
            // A cancelled prompt and an empty selection both end the command with the same
            // message.
            if (result.Status != PromptResultStatus.OK || result.Count == 0)
            {
                mWriter.WriteMessage("\nNo panel groups selected.");
                return;
            }

            List<PanelGroupData> panelGroups = new List<PanelGroupData>();
            int ignoredSelectionCount = 0;
            var unreadableGroupHandles = new List<string>();
            // All groups are read inside a single transaction, which is committed after the loop.
            // A group is kept only if its record is non-null and has matrix JSON, panel-group JSON
            // and a panel definition.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in result.ObjectIds)
                {
                    if (!IsSolarEdgePanelGroupSelectionCandidate(tr, id, panelGroupLayer))
                    {
                        ignoredSelectionCount++;
                        continue;
                    }

                    PanelGroupData groupData = ReadBlockGroupData(tr, id);
                    if (groupData != null && groupData.matrixJson != null && groupData.panelGroupJson != null && groupData.panelDef != null)
                    {
                        panelGroups.Add(groupData);
                    }
                    else
                    {
                        // The handle of each unreadable group is recorded in upper case, for the
                        // refusal message built from this list.
                        unreadableGroupHandles.Add(id.Handle.ToString().ToUpperInvariant());
                    }
                }
                tr.Commit();
            }

            mWriter.WriteMessage($"\nFound {panelGroups.Count} valid panel group(s) in selection.");
            if (ignoredSelectionCount > 0)
            {
                mWriter.WriteMessage($"\nIgnored {ignoredSelectionCount} selected object(s) that are not panel-group blocks.");
            }

            // One or more selected groups could not be read. Refuse rather than
            // importing only part of the selection onto the drawing.
            string unreadableRefusal =
                Palette.Steps.SolarEdgeImportGate.GetUnreadableGroupsRefusal(unreadableGroupHandles);
            // A non-null refusal means at least one selected group could not be read. The import
            // stops here, before any string is drawn.
            if (unreadableRefusal != null)
            {
                mWriter.WriteMessage("\n" + unreadableRefusal);
                return;
            }

            if (panelGroups.Count == 0)
            {
                mWriter.WriteMessage("\nNo valid panel groups found in selection.");
                return;
            }

            // Handle sub-grids: PDF may have multiple grids due to electrical connections
            // Split them into sub-grids for matching
            List<(MatrixJson MergedGrid, int OriginalIndex, int SubGridIndex)> matchableGrids = new List<(MatrixJson, int, int)>();
            var allBridgeGridData = new List<(int idx, MatrixJson origGrid, HashSet<int> seqs, List<(int seq, int posRow, int posCol)> positions)>();

            // Each PDF grid becomes one or more matchable entries. A grid with two or more
            // sub-grids adds one entry per split sub-grid, with its original index and sub-grid
            // id; any other grid adds itself once with sub-grid index -1.
            for (int i = 0; i < pdfJsons.Count; i++)
            {
                var pdfJson = pdfJsons[i];
                if (pdfJson.SubGrids != null && pdfJson.SubGrids.Count > 1)
                {
                    // Identify bridge strings BEFORE matching (using position segmentation)
                    var bridgeSeqs = IdentifyBridgeStringSeqs(pdfJson);

                    // Bridge panels are found before splitting, and their row and column in the
                    // unsplit grid are recorded. This lets them be drawn later against the
                    // original grid even though they are removed from every sub-grid.
                    if (bridgeSeqs.Count > 0)
                    {
                        mWriter.WriteMessage($"\nPDF grid {i+1} has {bridgeSeqs.Count} panels in bridge strings (crossing sub-grids).");

                        // Store position info for bridge panels before splitting
                        var bridgePositions = new List<(int seq, int posRow, int posCol)>();
                        for (int row = 0; row < pdfJson.Rows.Count; row++)
                        {
                            for (int col = 0; col < pdfJson.Rows[row].Panels.Count; col++)
                            {
                                var panel = pdfJson.Rows[row].Panels[col];
                                // Only cells with code 1 whose Seq is in the bridge set are
                                // recorded, as (seq, row, column) triples.
                                if (panel.Code == 1 && bridgeSeqs.Contains(panel.Seq))
                                {
                                    bridgePositions.Add((panel.Seq, row, col));
                                }
                            }
                        }

                        allBridgeGridData.Add((i, pdfJson, bridgeSeqs, bridgePositions));
                    }

                    var splitGrids = SplitMergedGridIntoSubGrids(pdfJson);

                    // Remove bridge panels from sub-grids
                    RemoveBridgePanelsFromSubGrids(splitGrids, bridgeSeqs, pdfJson.Sequences ?? new List<int>());

                    foreach (var (subGridId, subGridData) in splitGrids)
                    {
                        matchableGrids.Add((subGridData, i, subGridId));
                    }
                    mWriter.WriteMessage($"\nPDF grid {i+1} has {pdfJson.SubGrids.Count} sub-grids (merged due to electrical connections).");
                }
                else
                {
                    matchableGrids.Add((pdfJson, i, -1));
                }
            }

            mWriter.WriteMessage($"\nTotal matchable grids (after splitting): {matchableGrids.Count}");

            // Match panel groups to PDF grids by panel counts and structure
            if (matchableGrids.Count != panelGroups.Count && !TryRegroupForSolarEdgeImport(ref panelGroups, matchableGrids.Count))
            {
                return;
            }

            if (matchableGrids.Count != panelGroups.Count)
            {
                mWriter.WriteMessage($"\nWarning: PDF has {matchableGrids.Count} grids but {panelGroups.Count} panel groups selected.");
                mWriter.WriteMessage("\nMatching will proceed based on spatial position and structure.");
            }

            // Prompt user about optimizers if detected
            bool drawOptimizers = false;
            // The optimizer question is asked only when the PDF gave a positive frequency and at
            // least one optimizer. Otherwise drawOptimizers stays false.
            if (detectedFrequency > 0 && totalOptimizers > 0)
            {
                string optimizerPrompt;
                if (detectedRatioType == "2:1")
                {
                    // For 2:1 the panel count shown is twice the optimizer count: for example, 40
                    // optimizers are reported as serving 80 panels.
                    optimizerPrompt = $"\nDetected 2:1 optimization ({totalOptimizers} optimizers for {totalOptimizers * 2} panels)." +
                                      $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else if (detectedRatioType == "1:1")
                {
                    optimizerPrompt = $"\nDetected 1:1 optimization ({totalOptimizers} optimizers for {totalOptimizers} panels)." +
                                      $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else if (detectedRatioType == "2:1 with exceptions")
                {
                    optimizerPrompt = $"\nDetected 2:1 optimization with some exceptions ({totalOptimizers} total optimizers)." +
                                      $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }
                else
                {
                    optimizerPrompt = $"\nDetected mixed optimizer configuration ({totalOptimizers} total optimizers)." +
                                      $"\nDraw optimizers on strings? [Yes/No] <Yes>: ";
                }

                var optimizerOpts = new KeywordPromptOptions()
                {
                    Message = optimizerPrompt
                };
                optimizerOpts.Keywords.Add("Yes");
                optimizerOpts.Keywords.Add("No");
                optimizerOpts.DefaultKeyword = "Yes";
                optimizerOpts.AllowNone = true;

                KeywordPromptResult optimizerResult = mPrompt.GetKeywords(optimizerOpts);
                // Pressing Enter (status None) counts as Yes, and OK counts only if the keyword is
                // "Yes". Cancel ends the command, and any other status leaves optimizers off.
                if (optimizerResult.Status == PromptResultStatus.OK || optimizerResult.Status == PromptResultStatus.None)
                {
                    drawOptimizers = (optimizerResult.StringResult == "Yes" || optimizerResult.Status == PromptResultStatus.None);
                }
                else if (optimizerResult.Status == PromptResultStatus.Cancel)
                {
                    mWriter.WriteMessage("\nCommand cancelled.");
                    return;
                }
            }

            // Collect all sub-grids from all PDF grids, grouped by original grid
            Dictionary<int, List<(int subGridId, MatrixJson subGridData, PanelGroupData panelGroup)>> pdfGridSubGrids =
                new Dictionary<int, List<(int subGridId, MatrixJson subGridData, PanelGroupData panelGroup)>>();

            // These values accumulate over the whole run. inverterIdToColor maps an inverter id to
            // a colour index, and unmatchedPdfGridIndices holds the indices of matchable grids
            // already taken by a panel group. The two counters feed the failure messages and the
            // final summary.
            Dictionary<int, int> inverterIdToColor = new Dictionary<int, int>();
            int importedStringGroups = 0;
            var unmatchedPdfGridIndices = new HashSet<int>();
            int drawnBridgeStrings = 0;

            // The settings scope gets the detected frequency only when optimizers are to be drawn,
            // and -1 otherwise. It wraps matching, string placement and bridge drawing, and ends
            // before the summary messages.
            using (SolarEdgeImportSettingsScope.Apply(mSettings, drawOptimizers ? (long)detectedFrequency : -1L))
            {
                if (detectedFrequency > 0 && totalOptimizers > 0)
                {
                    if (drawOptimizers)
                        mWriter.WriteMessage($"\nOptimizer setting updated to {detectedRatioType}. Optimizers will be drawn.");
                    else
                        mWriter.WriteMessage("\nOptimizers will not be drawn.");
                }
                else
                {
                    mWriter.WriteMessage("\nNo optimizers detected in PDF. Skipping optimizer drawing.");
                }

                // The determinate progress has one step per panel group. It is shown without a
                // cancel option, according to its final argument.
                ProgressHelper.ShowDeterminate("SolarEdge Import", "Matching SolarEdge grids", panelGroups.Count, false);

            // Assign colors to inverters in PDF
            Color currentColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);
            // Colours are handed out in ascending inverter-id order, starting from the app's
            // current colour counter. For example, with a counter of 5 and a four-entry colour
            // array, the first inverter gets entry 1 and the next gets entry 2. The counter is
            // local, so App.mColorCtr is not advanced here.
            int blockCounter = App.mColorCtr;
            foreach (int inverterId in inverterStrings.Keys.OrderBy(k => k))
            {
                int[] colorArray = GetTypeColorArray(inverterId);
                int assignedColor = colorArray[blockCounter % colorArray.Length];
                inverterIdToColor[inverterId] = assignedColor;
                blockCounter++;
            }

            // Try whole-grid alignments ranked by how many panel groups they match;
            // on a tie the earlier orientation wins.
            {
                // For each orientation, a trial pass counts how many panel groups find an unused
                // grid, first-fit in index order. The best count wins; the strict comparison keeps
                // the earlier orientation on a tie, and the start value of -1 makes Identity the
                // choice even when nothing matches.
                var orientationOrder = new[]
                {
                    PanelMatrixOrientation.Identity,
                    PanelMatrixOrientation.Rotate180,
                    PanelMatrixOrientation.MirrorTopBottom,
                    PanelMatrixOrientation.MirrorLeftRight,
                };

                var bestOrientation = PanelMatrixOrientation.Identity;
                int bestOrientationMatches = -1;

                foreach (PanelMatrixOrientation candidate in orientationOrder)
                {
                    var candidateUsed = new HashSet<int>();
                    foreach (PanelGroupData panelGroup in panelGroups)
                    {
                        for (int i = 0; i < matchableGrids.Count; i++)
                        {
                            if (candidateUsed.Contains(i))
                                continue;
                            var trial = PanelMatrixMatcher.TryAlignImportGrid(
                                panelGroup.matrixJson,
                                matchableGrids[i].MergedGrid,
                                candidate,
                                matchableGrids[i].SubGridIndex);
                            if (trial != null)
                            {
                                candidateUsed.Add(i);
                                break;
                            }
                        }
                    }

                    if (candidateUsed.Count > bestOrientationMatches)
                    {
                        bestOrientationMatches = candidateUsed.Count;
                        bestOrientation = candidate;
                    }
                }

                // A non-identity result is announced once. The same orientation is then used for
                // every group and for mismatch descriptions.
                if (bestOrientation != PanelMatrixOrientation.Identity)
                {
                    string orientationDescription = bestOrientation == PanelMatrixOrientation.Rotate180
                        ? "rotated 180 degrees"
                        : bestOrientation == PanelMatrixOrientation.MirrorLeftRight
                            ? "mirrored left to right"
                            : "mirrored top to bottom";
                    mWriter.WriteMessage(
                        $"\nSolarEdge import: PDF grids are {orientationDescription} relative to the drawing; matching with that orientation.");
                }

                // This is the real matching pass. It follows the same first-fit order as the trial
                // pass, so each group takes the lowest-index unused grid that aligns under
                // bestOrientation.
                for (int i = 0; i < panelGroups.Count; i++)
                {
                PanelGroupData panelGroup = panelGroups[i];
                ProgressHelper.UpdateProgress($"Matching grid ({i + 1}/{panelGroups.Count})", i + 1, panelGroups.Count);

                // Try to find a matching PDF grid (using merged grids for matching)
                int matchingGridIndex = -1;
                PanelMatrixAlignment alignmentResult = null;

                // Grids already taken by an earlier group are skipped, so each matchable grid is
                // used by at most one panel group.
                for (int j = 0; j < matchableGrids.Count; j++)
                {
                    if (unmatchedPdfGridIndices.Contains(j))
                        continue; // Skip already used grids

                    alignmentResult = PanelMatrixMatcher.TryAlignImportGrid(
                        panelGroup.matrixJson,
                        matchableGrids[j].MergedGrid,
                        bestOrientation,
                        matchableGrids[j].SubGridIndex);
                    if (alignmentResult != null)
                    {
                        matchingGridIndex = j;
                        break;
                    }
                }

                // Report the closest remaining PDF grid and go on with the next panel group.
                if (matchingGridIndex < 0)
                {
                    // An unmatched group does not stop the import. The nearest unused grid by
                    // panel count is described to help diagnose the mismatch.
                    mWriter.WriteMessage($"\nNo matching PDF grid found for panel group '{panelGroup.name}' ({CountPanels(panelGroup.matrixJson)} panels).");

                    int closestGridIndex = -1;
                    int closestPanelCountDiff = int.MaxValue;
                    int panelGroupCount = CountPanels(panelGroup.matrixJson);
                    for (int j = 0; j < matchableGrids.Count; j++)
                    {
                        if (unmatchedPdfGridIndices.Contains(j))
                            continue;
                        int diff = Math.Abs(panelGroupCount - CountPanels(matchableGrids[j].MergedGrid));
                        // The strict comparison keeps the lowest index on ties. For example, a
                        // 24-panel group facing unused grids of 20 and 28 panels gets grid 20
                        // described, since both differ by 4.
                        if (diff < closestPanelCountDiff)
                        {
                            closestPanelCountDiff = diff;
                            closestGridIndex = j;
                        }
                    }
                    if (closestGridIndex >= 0)
                    {
                        mWriter.WriteMessage("\n  Closest unused PDF grid: " +
                            PanelMatrixMatcher.DescribeMismatch(
                                panelGroup.matrixJson,
                                matchableGrids[closestGridIndex].MergedGrid,
                                bestOrientation));
                    }
                    continue;
                }

                // The grid is marked as taken as soon as it aligns, before merging. A later merge
                // failure therefore still leaves it unavailable to other groups.
                unmatchedPdfGridIndices.Add(matchingGridIndex);
                var (pdfJsonUsed, originalGridIndex, subGridId) = matchableGrids[matchingGridIndex];

                // Merge solution grid with panel group grid
                MatrixJson solvedGrid = MergePdfSolutionWithPanelGroup(panelGroup.matrixJson, pdfJsonUsed, alignmentResult);
                if (solvedGrid == null)
                {
                    mWriter.WriteMessage($"\nFailed to merge grid for panel group '{panelGroup.name}'.");
                    continue;
                }

                // Add to sub-grid collection
                if (!pdfGridSubGrids.ContainsKey(originalGridIndex))
                {
                    pdfGridSubGrids[originalGridIndex] = new List<(int subGridId, MatrixJson subGridData, PanelGroupData panelGroup)>();
                }
                // Solved sub-grids are kept under their original PDF grid index. The bridge step
                // reads this collection to find panel handles and a panel definition.
                pdfGridSubGrids[originalGridIndex].Add((subGridId, solvedGrid, panelGroup));

                // Create StringPlacement
                mMatrixJsonInput = panelGroup.matrixJson;
                mMatrixJsonSolved = solvedGrid;
                mPanelDef = panelGroup.panelDef;

                StringPlacement sp = new StringPlacement(this, currentColor, true, preAssignedPdfStrings: true);
                sp.ReportFailuresToCaller = true;

                // Read solved matrix properties
                sp.ReadSolvedMatrix(mInstallationDesign);

                // Initialize continuation state
                sp.mStringNumber = sp.mPreviousLargestStringNumber.HasValue ? sp.mPreviousLargestStringNumber.Value + 1 : 1;
                sp.mInverterNumber = sp.mPreviousInverterNumber.HasValue ? sp.mPreviousInverterNumber.Value : 1;
                sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.HasValue ? sp.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt;
                // Non-positive MPPT settings fall back to 3, which keeps the per-inverter capacity
                // below from being zero or negative.
                if (sp.mNumStringPerMppt <= 0) sp.mNumStringPerMppt = 3;
                sp.mNumMppt = sp.mPreviousNumMppt.HasValue ? sp.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt;
                if (sp.mNumMppt <= 0) sp.mNumMppt = 3;
                sp.mTerminalNumber = sp.mPreviousTerminalNumber.HasValue ? sp.mPreviousTerminalNumber.Value + 1 : 1;
                if (sp.mPreviousNumStringPerMppt.HasValue)
                {
                    sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.Value;
                }
                if (sp.mPreviousNumInverterStrings.HasValue)
                {
                    sp.mStringsOnInverter = sp.mPreviousNumInverterStrings.Value;
                }
                else
                {
                    sp.mStringsOnInverter = 0;
                }
                // The capacity is MPPTs times strings per MPPT: for example, 2 MPPTs with 3
                // strings each allow 6 strings per inverter.
                sp.mMaxStringsPerInverter = sp.mNumMppt * sp.mNumStringPerMppt;
                sp.mColorCtr = sp.mPreviousColorIndex.HasValue ? sp.mPreviousColorIndex.Value : 0;

                sp.mModify = solvedGrid.Modify;
                sp.mSequences = solvedGrid.Sequences;
                sp.mStringLayer = mDrawingProperties.Default.StringLayer;
                sp.mStringWidth = mDrawingProperties.Default.StringWidth;

                sp.ApplyModuleScale(mModuleScaleDU);

                // Pass PDF string info for exact total string count matching and inverter labels
                if (allStringInfos.Count > 0)
                {
                    Dictionary<int, int> pdfInverterStringCounts = new Dictionary<int, int>();
                    foreach (var inv in inverterStrings)
                    {
                        pdfInverterStringCounts[inv.Key] = inv.Value.Count;
                    }
                    sp.SetPdfOverrideMode(true);
                    sp.SetPdfStringInfoList(allStringInfos, pdfInverterStringCounts, hasPositionKeywords);
                    sp.SetInverterColors(inverterIdToColor);

                    // Pass PDF true colors for exact match
                    if (mSettings.SolarEdgeMatchPdfColors && inverterPdfColors.Count > 0)
                    {
                        Dictionary<int, Color> acadColors = new Dictionary<int, Color>();
                        foreach (var kvp in inverterPdfColors)
                        {
                            acadColors[kvp.Key] = Color.FromRgb(
                                (byte)(kvp.Value.R * 255),
                                (byte)(kvp.Value.G * 255),
                                (byte)(kvp.Value.B * 255));
                        }
                        sp.SetInverterTrueColors(acadColors);
                    }
                }

                // The active document is locked only while strings are added, and the lock is
                // released before the failure check.
                using (var doc = Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    sp.AddStrings(false);
                }

                // The first placement failure stops the whole import. Progress is closed, the
                // message reports how many groups were already imported, and the gate is marked
                // stopped. The final progress close and focus at the end of the scope are not
                // reached in this case.
                if (sp.LastPlacementFailure != null)
                {
                    ProgressHelper.Close();
                    mWriter.WriteMessage("\n" + Palette.Steps.SolarEdgeImportGate.GetPlacementFailureMessage(
                        panelGroup.name, sp.LastPlacementFailure, importedStringGroups));
                    Palette.Steps.SolarEdgeImportGate.NoteImportStopped();
                    return;
                }

                importedStringGroups++;
                mWriter.WriteMessage($"\nApplied stringing to panel group '{panelGroup.name}' ({CountPanels(solvedGrid)} panels).");
                }
            }

            // Now handle bridge strings (strings that cross between panel groups)
            // Draw them within the original PDF grids so they connect to their source sub-grids
            if (allBridgeGridData.Count > 0)
            {
                // The progress is restarted with one step per PDF grid that has bridge panels;
                // with no bridge data it is left as it was.
                ProgressHelper.RestartDeterminate("Drawing bridge strings", allBridgeGridData.Count,
                    "Drawing strings that connect between arrays...");
            }
            int bridgeCount = 0;
            foreach (var bridgeData in allBridgeGridData)
            {
                int origIdx = bridgeData.idx;
                var origGrid = bridgeData.origGrid;
                var bridgeSeqs = bridgeData.seqs;
                var bridgePositions = bridgeData.positions;
                bridgeCount++;
                ProgressHelper.UpdateProgress($"Processing bridge grid {bridgeCount}/{allBridgeGridData.Count}.", bridgeCount, allBridgeGridData.Count);

                // Bridge strings need handles from matched sub-grids of the same PDF grid. If none
                // of its sub-grids matched, that grid's bridges are skipped with a warning.
                if (!pdfGridSubGrids.ContainsKey(origIdx))
                {
                    mWriter.WriteMessage($"\nWarning: Cannot draw bridge strings for grid {origIdx + 1} - no sub-grids were matched.");
                    continue;
                }

                var matchedSubGrids = pdfGridSubGrids[origIdx];

                // Build position-to-handle mapping from sub-grids
                // Bridge panels are at positions that fall within sub-grid cell ranges
                Dictionary<(int row, int col), string> positionToHandle = new Dictionary<(int row, int col), string>();

                foreach (var subGridInfo in matchedSubGrids)
                {
                    var subGridData = subGridInfo.subGridData;
                    var subGridId = subGridInfo.subGridId;

                    // Find the sub-grid metadata
                    var subGridMeta = origGrid.SubGrids?.FirstOrDefault(sg => sg.Id == subGridId);
                    if (subGridMeta == null || subGridMeta.Cells == null)
                        continue;

                    // Convert sub-grid cell indices to row/col
                    int totalPdfRows = origGrid.Rows.Count;
                    // The column count is taken from the first row, so every cell flip below uses
                    // that row's width.
                    int totalPdfCols = origGrid.Rows.Count > 0 ? origGrid.Rows[0].Panels.Count : 0;

                    // Calculate cell coordinate range for this sub-grid
                    HashSet<(int, int)> subGridCellCoords = new HashSet<(int, int)>();
                    foreach (var cell in subGridMeta.Cells)
                    {
                        int rowIdx = cell[0];
                        int colIdx = cell[1];
                        // Cell indices count from the opposite corner to Rows, so both are
                        // flipped. For example, with 10 rows and 8 columns, cell (0, 0) becomes
                        // row 9, column 7.
                        int pdfRow = totalPdfRows - 1 - rowIdx;
                        int pdfCol = totalPdfCols - 1 - colIdx;
                        subGridCellCoords.Add((pdfRow, pdfCol));
                    }

                    // Calculate offset to map sub-grid local coords to absolute cell coords
                    int minRow = subGridCellCoords.Min(c => c.Item1);
                    int minCol = subGridCellCoords.Min(c => c.Item2);

                    // Map local sub-grid panel positions to absolute cell positions
                    for (int localRow = 0; localRow < subGridData.Rows.Count; localRow++)
                    {
                        for (int localCol = 0; localCol < subGridData.Rows[localRow].Panels.Count; localCol++)
                        {
                            var panel = subGridData.Rows[localRow].Panels[localCol];
                            // Only panel cells with a non-empty Id become handles. Offset
                            // positions that fall in the bounding box but outside the sub-grid's
                            // own cells are dropped by the Contains check.
                            if (panel.Code == 1 && !string.IsNullOrEmpty(panel.Id))
                            {
                                int absRow = minRow + localRow;
                                int absCol = minCol + localCol;

                                // Check if this position lies within the sub-grid's cells
                                if (subGridCellCoords.Contains((absRow, absCol)))
                                {
                                    positionToHandle[(absRow, absCol)] = panel.Id;
                                }
                            }
                        }
                    }
                }

                // Group the bridge panels by string
                var bridgePanels = bridgePositions.OrderBy(p => p.seq).ToList();
                var bridgeStringGroups = GroupBridgePanelsByString(origGrid.Sequences, bridgeSeqs, bridgePanels);

                // Draw bridge strings using the original PDF grid with matching handles
                // Create a synthetic grid with only bridge panels having handles
                int bridgeStringCounter = 0;
                foreach (var stringPanels in bridgeStringGroups)
                {
                    bridgeStringCounter++;
                    ProgressHelper.Update($"Drawing bridge string {drawnBridgeStrings + bridgeStringCounter} ({stringPanels.Count} panels)...");

                    // Create a temporary grid with only this string's panels
                    var tempGrid = new MatrixJson
                    {
                        Dwgname = origGrid.Dwgname + "_bridge",
                        Sequences = new List<int> { stringPanels.Count },
                        Modify = new List<int> { stringPanels.Count, 0 },
                        Rows = new List<PanelRowJson>()
                    };

                    // Build a single row with handles
                    var tempRow = new PanelRowJson
                    {
                        Panels = new List<PanelJson>()
                    };

                    // Panels are renumbered 1..n in the grouped order, so the temporary grid's
                    // sequence does not depend on the original seq values.
                    int seqCounter = 1;
                    bool allHandlesFound = true;

                    // Extract PDF inverter/string info BEFORE the null check
                    // so it's available for StringPlacement even if handle lookup fails
                    int pdfInverterId = -1;
                    int pdfStringInputNum = 0;
                    if (stringPanels.Any())
                    {
                        var firstPos = stringPanels.First();
                        if (firstPos.posRow >= 0 && firstPos.posRow < origGrid.Rows.Count &&
                            firstPos.posCol >= 0 && firstPos.posCol < origGrid.Rows[firstPos.posRow].Panels.Count)
                        {
                            var firstPanel = origGrid.Rows[firstPos.posRow].Panels[firstPos.posCol];
                            pdfInverterId = firstPanel.InverterId;
                            pdfStringInputNum = firstPanel.StringInputNumber;
                        }
                    }

                    foreach (var (seq, posRow, posCol) in stringPanels)
                    {
                        string panelHandle;
                        // A position without a handle gets an empty Id and is flagged. The panel
                        // is still added to the row, but the whole string is skipped below.
                        if (!positionToHandle.TryGetValue((posRow, posCol), out panelHandle))
                        {
                            panelHandle = "";
                        }

                        if (string.IsNullOrEmpty(panelHandle))
                        {
                            mWriter.WriteMessage($"\nWarning: Could not find handle for bridge panel at position ({posRow}, {posCol}).");
                            allHandlesFound = false;
                        }

                        tempRow.Panels.Add(new PanelJson
                        {
                            Code = 1,
                            Id = panelHandle,
                            Seq = seqCounter++,
                            InverterId = pdfInverterId,
                            StringInputNumber = pdfStringInputNum
                        });
                    }

                    tempGrid.Rows.Add(tempRow);

                    if (allHandlesFound)
                    {
                        // Draw this bridge string
                        var firstMatchedSubGrid = matchedSubGrids.FirstOrDefault();
                        if (firstMatchedSubGrid.panelGroup != null)
                        {
                            mMatrixJsonInput = tempGrid;
                            mMatrixJsonSolved = tempGrid;
                            mPanelDef = firstMatchedSubGrid.panelGroup.panelDef;

                            StringPlacement sp = new StringPlacement(this, currentColor, true, preAssignedPdfStrings: true);
                            sp.ReportFailuresToCaller = true;
                            sp.ReadSolvedMatrix(mInstallationDesign);

                            // Setup continuation state
                            sp.mStringNumber = sp.mPreviousLargestStringNumber.HasValue ? sp.mPreviousLargestStringNumber.Value + 1 : 1;
                            sp.mInverterNumber = sp.mPreviousInverterNumber.HasValue ? sp.mPreviousInverterNumber.Value : 1;
                            sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.HasValue ? sp.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt;
                            if (sp.mNumStringPerMppt <= 0) sp.mNumStringPerMppt = 3;
                            sp.mNumMppt = sp.mPreviousNumMppt.HasValue ? sp.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt;
                            if (sp.mNumMppt <= 0) sp.mNumMppt = 3;
                            sp.mTerminalNumber = sp.mPreviousTerminalNumber.HasValue ? sp.mPreviousTerminalNumber.Value + 1 : 1;
                            if (sp.mPreviousNumInverterStrings.HasValue)
                            {
                                sp.mStringsOnInverter = sp.mPreviousNumInverterStrings.Value;
                            }
                            else
                            {
                                sp.mStringsOnInverter = 0;
                            }
                            sp.mMaxStringsPerInverter = sp.mNumMppt * sp.mNumStringPerMppt;
                            sp.mColorCtr = sp.mPreviousColorIndex.HasValue ? sp.mPreviousColorIndex.Value : 0;

                            sp.mModify = tempGrid.Modify;
                            sp.mSequences = tempGrid.Sequences;
                            sp.mStringLayer = mDrawingProperties.Default.StringLayer;
                            sp.mStringWidth = mDrawingProperties.Default.StringWidth;

                            sp.ApplyModuleScale(mModuleScaleDU);

                            // Pass PDF string info for inverter labels and colors
                            if (pdfInverterId > 0)
                            {
                                sp.SetPdfOverrideMode(true);
                                var stringInfoList = new List<PdfStringInfo>
                                {
                                    new PdfStringInfo
                                    {
                                        InverterId = pdfInverterId,
                                        StringInputNumber = pdfStringInputNum,
                                        Label = $"{pdfInverterId}.{pdfStringInputNum}"
                                    }
                                };
                                // Need inverter count for position keyword detection
                                var invCounts = new Dictionary<int, int>();
                                if (inverterStrings.TryGetValue(pdfInverterId, out var stringsForInv))
                                {
                                    invCounts[pdfInverterId] = stringsForInv.Count;
                                }
                                else
                                {
                                    invCounts[pdfInverterId] = 1;
                                }
                                sp.SetPdfStringInfoList(stringInfoList, invCounts, hasPositionKeywords);
                                sp.SetInverterColors(inverterIdToColor);

                                // Pass PDF true colors for exact match
                                if (mSettings.SolarEdgeMatchPdfColors && inverterPdfColors.Count > 0)
                                {
                                    Dictionary<int, Color> acadColors = new Dictionary<int, Color>();
                                    foreach (var kvp in inverterPdfColors)
                                    {
                                        acadColors[kvp.Key] = Color.FromRgb(
                                            (byte)(kvp.Value.R * 255),
                                            (byte)(kvp.Value.G * 255),
                                            (byte)(kvp.Value.B * 255));
                                    }
                                    sp.SetInverterTrueColors(acadColors);
                                }
                            }

                            using (var doc = Application.DocumentManager.MdiActiveDocument.LockDocument())
                            {
                                sp.AddStrings(false);
                            }

                            // A bridge placement failure stops the import in the same way as a
                            // group failure. The count reported is the number of groups plus
                            // bridge strings already drawn.
                            if (sp.LastPlacementFailure != null)
                            {
                                ProgressHelper.Close();
                                mWriter.WriteMessage("\n" + Palette.Steps.SolarEdgeImportGate.GetPlacementFailureMessage(
                                    "bridge strings", sp.LastPlacementFailure,
                                    importedStringGroups + drawnBridgeStrings));
                                Palette.Steps.SolarEdgeImportGate.NoteImportStopped();
                                return;
                            }

                            drawnBridgeStrings++;
                        }
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nSkipping bridge string due to missing handles.");
                    }
                }
            }

                // Reached only when no placement failed. Progress is closed and the main window
                // refocused inside the settings scope.
                ProgressHelper.Close();
                Application.MainWindow.Focus();
            }

            // The summary compares imported groups with the selection size, and unmatched groups
            // and failed merges both reduce the count.
            if (importedStringGroups == 0)
            {
                mWriter.WriteMessage($"\nImport finished: none of the {panelGroups.Count} selected panel groups matched the PDF. Nothing was drawn.");
            }
            else
            {
                mWriter.WriteMessage($"\nImport complete. Matched {importedStringGroups} of {panelGroups.Count} panel groups.");
            }

            if (drawnBridgeStrings > 0)
            {
                mWriter.WriteMessage($"\nDrawn {drawnBridgeStrings} bridge string(s) (crossing between panel groups).");
            }

            // The unused grid count is the matchable total minus the grids taken: for example, 5
            // matchable grids with 3 taken reports 2.
            if (unmatchedPdfGridIndices.Count < matchableGrids.Count)
            {
                mWriter.WriteMessage($"\nWarning: {matchableGrids.Count - unmatchedPdfGridIndices.Count} PDF grid(s) were not matched to any panel group.");
            }

            if (importedStringGroups > 0)
            {
                // String polylines are counted in the database, and the gate decides from that
                // count whether the drawing properties should be saved. Any exception here only
                // produces a warning and telemetry, so the import result stands.
                try
                {
                    int confirmedCount = Palette.Steps.PaletteDrawingCounts.CountStringPolylines(mDb);
                    if (Palette.Steps.SolarEdgeImportGate.ApplyImportSuccess(mDrawingProperties.Default, confirmedCount))
                    {
                        mDrawingProperties.Save();
                    }
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\nWarning: could not persist SolarEdge import confirmation: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf.MarkConfirmed");
                }
            }

            // Prompt user to place inverters from PDF label data
            if (inverterStrings.Count > 0 && importedStringGroups > 0)
            {
                mWriter.WriteMessage($"\n\n--- Inverter Placement ---");
                mWriter.WriteMessage($"\nDetected {inverterStrings.Count} inverter(s) in PDF:");
                foreach (var inv in inverterStrings.OrderBy(k => k.Key))
                {
                    mWriter.WriteMessage($"\n  Inverter {inv.Key}: {inv.Value.Count} string(s)");
                }

                var invOpts = new KeywordPromptOptions()
                {
                    Message = "\n\nPlace inverters now? [Yes/No] <Yes>: "
                };
                invOpts.Keywords.Add("Yes");
                invOpts.Keywords.Add("No");
                invOpts.DefaultKeyword = "Yes";
                invOpts.AllowNone = true;

                KeywordPromptResult invResult = mPrompt.GetKeywords(invOpts);
                if ((invResult.Status == PromptResultStatus.OK && invResult.StringResult == "Yes") || invResult.Status == PromptResultStatus.None)
                {
                    PlaceInvertersFromPdfData(inverterStrings, inverterIdToColor);
                }
                else
                {
                    mWriter.WriteMessage("\nInverter placement skipped. You can place inverters later using the AddInverter command.");
                }
            }
        }
    }
}
