/*
 * Imports a SolarEdge stringing-report PDF into the drawing. Both entry points, the file dialog
 * and the scriptable SOLAREDGEPDF command, first run the same gate. The gate refuses when string
 * polylines already exist or when stray optimizer symbols sit on the Optimizers layer. They then
 * sync drawing properties and pass the chosen path to ImportSolarEdgePdfFromPath.
 * RunSolarEdgePdfParse reads layout, optimizer ratio and inverter strings from the PDF into one
 * result. TryRegroupForSolarEdgeImport rebuilds the selected panel groups so their count matches
 * the PDF's grid count, trying candidate gaps one transaction at a time and restoring the offset
 * settings when no attempt succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Numerics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Palette.Steps;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Autodesk.AutoCAD.Runtime;
using System.Linq.Expressions;
using System.Collections;
using System.Text;
using System.Security.Cryptography;
using ObteVio;
using Newtonsoft.Json;
using Exception_Handler;
using ObteVio.Messages;
using Panel = ObteVio.Panels.Panel;
using Test1.DrawingCommands.DataContext;

namespace ObteVio
{

    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Decides whether an object can be selected as a panel group for the import: a block
        /// reference tagged with the Leaf panel-group record, or one lying on the given layer,
        /// compared case-insensitively.
        /// </summary>
        private static bool IsSolarEdgePanelGroupSelectionCandidate(
            Transaction tr,
            ObjectId id,
            string panelGroupLayerName)
        {
            // Invalid or erased ids are rejected before anything is opened.
            if (!id.IsValid || id.IsErased)
                return false;

            // Any failure while opening the object or reading its record counts as "not a
            // candidate" rather than stopping the selection.
            try
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null)
                    return false;

                // A block carrying the Leaf panel-group record is a candidate on
                // any layer; otherwise only blocks on the panel group layer are.
                if (HasLeafPanelGroupXRecord(tr, br))
                    return true;

                // A null or blank layer name means only tagged blocks can qualify.
                return !string.IsNullOrWhiteSpace(panelGroupLayerName) &&
                       string.Equals(
                            br.Layer,
                            panelGroupLayerName,
                            StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the converter over the PDF and copies everything the import needs into one result
        /// object; all reads happen inside the using block, before the converter is disposed.
        /// </summary>
        private static SolarEdgePdfParseResult RunSolarEdgePdfParse(string pdfPath)
        {
            using (SolarEdgePdfConverter converter = new SolarEdgePdfConverter(pdfPath))
            {
                ProgressHelper.Update("Analyzing panel layout and optimizers...");

                // The job name is the bare file name, e.g. "C:\Jobs\Roof A.pdf" gives "Roof A".
                string jobName = Path.GetFileNameWithoutExtension(pdfPath);
                List<MatrixJson> pdfMatrixJsons = converter.GenerateMatrixJsons(jobName);

                int totalPanels = converter.TotalPanels;
                int totalOptimizers = converter.TotalOptimizers;

                // The tuple carries, in order, the ratio type, its frequency, and the counts of
                // panels at 2:1 and at 1:1.
                var ratioInfo = converter.DetectOptimizerRatio();
                string ratioType = ratioInfo.Item1;
                int frequency = ratioInfo.Item2;
                int panelsWith2to1 = ratioInfo.Item3;
                int panelsWith1to1 = ratioInfo.Item4;

                ProgressHelper.Update("Extracting inverter and string information...");

                bool hasKeywords = converter.HasPositionKeywords;
                Dictionary<int, List<PdfStringInfo>> inverterStrings = converter.InverterStrings;
                List<PdfStringInfo> allStringInfos = converter.AllStringInfos;
                Dictionary<int, RgbColor> inverterPdfColors = converter.InverterPdfColors;

                // Numbers every string across all inverters in one run, by ascending inverter key
                // and then ascending input number. With inverter 1 on inputs 1 and 2 and inverter
                // 2 on input 1, they get 1, 2 and 3. The PdfStringInfo objects are changed in
                // place.
                int continuousCounter = 1;
                foreach (var kvp in inverterStrings.OrderBy(k => k.Key))
                {
                    foreach (var string_ in kvp.Value.OrderBy(s => s.StringInputNumber))
                    {
                        string_.ContinuousNumber = continuousCounter++;
                    }
                }

                return new SolarEdgePdfParseResult
                {
                    PdfJsons = pdfMatrixJsons,
                    TotalPanels = totalPanels,
                    TotalOptimizers = totalOptimizers,
                    RatioType = ratioType,
                    Frequency = frequency,
                    PanelsWith2to1 = panelsWith2to1,
                    PanelsWith1to1 = panelsWith1to1,
                    HasPositionKeywords = hasKeywords,
                    InverterStrings = inverterStrings,
                    AllStringInfos = allStringInfos,
                    InverterPdfColors = inverterPdfColors
                };
            }
        }

        /// <summary>
        /// Refuses a SolarEdge import when panel strings or optimizer symbols without
        /// strings already exist. The check runs before the file dialog or parser.
        /// </summary>
        private bool SolarEdgeImportBlockedByExistingStrings()
        {
            // The count of string polylines alone decides whether an import may start;
            // SolarEdgeImportGate supplies both the decision and the refusal text.
            int existingStringPolylineCount = PaletteDrawingCounts.CountStringPolylines(mDb);
            if (!SolarEdgeImportGate.CanStartImport(existingStringPolylineCount))
            {
                mWriter.WriteMessage(
                    "\nSolarEdge import stopped: " +
                    SolarEdgeImportGate.GetImportStartMessage(existingStringPolylineCount) +
                    " Nothing was imported.");
                return true;
            }

            // Counts optimizer symbols on the Optimizers layer in model space: closed four-sided
            // polylines by their side lengths, and block references by the configured optimizer
            // block name.
            int legacyBlockCount = 0;
            var legacySquareSizes = new List<double[]>();
            var optimizerBlockName = ObteVio.Properties.Settings.Default.OptimizerBlock;
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (id.IsNull || !id.IsValid || id.IsErased)
                        continue;

                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased)
                        continue;

                    if (!string.Equals(ent.Layer, "Optimizers", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each square's four side lengths are measured with wraparound, so the fourth
                    // side runs from vertex 3 back to vertex 0.
                    if (ent is Polyline poly && poly.Closed && poly.NumberOfVertices == 4)
                    {
                        double[] side = new double[4];
                        for (int i = 0; i < side.Length; i++)
                            side[i] = poly.GetPoint2dAt(i).GetDistanceTo(
                                poly.GetPoint2dAt((i + 1) % 4));
                        legacySquareSizes.Add(side);
                        continue;
                    }

                    // New SolarEdge optimizers are Leaf module blocks. Count only
                    // the imported block name, preserving drawings that use another
                    // decorative block on this shared layer.
                    if (ent is BlockReference br &&
                        !string.IsNullOrEmpty(optimizerBlockName) &&
                        string.Equals(br.Name, optimizerBlockName,
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        legacyBlockCount++;
                    }
                }
                // The transaction only read objects; committing ends it without changes.
                tr.Commit();
            }

            // The square side lists go to CountLegacySymbols, which returns how many count as
            // orphaned and reports their common side length.
            int orphanedSquareCount = OptimizerStringLink.CountLegacySymbols(
                legacySquareSizes, out double commonSquareSide);
            // The raw block count is passed through CountLegacyBlocks, and its returned value is
            // the one used.
            legacyBlockCount = OptimizerStringLink.CountLegacyBlocks(legacyBlockCount);
            int orphanedSymbolCount = orphanedSquareCount + legacyBlockCount;
            // A single orphaned square or block is enough to refuse, because an import would place
            // a second symbol beside it.
            if (orphanedSymbolCount > 0)
            {
                mWriter.WriteMessage(
                    $"\nSolarEdge import stopped: found {orphanedSymbolCount} optimizer symbol(s)" +
                    $" with no strings ({orphanedSquareCount} squares of side {commonSquareSide:0.0}, " +
                    $"{legacyBlockCount} blocks), which an import would double. Erase them from the " +
                    $"Optimizers layer first. Nothing was imported.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Interactive import: gate first, then settings sync and installation design, then the
        /// file dialog; nothing is parsed when the gate refuses or the dialog is cancelled.
        /// </summary>
        public void ImportSolarEdgePdf()
        {
            if (SolarEdgeImportBlockedByExistingStrings())
                return;

            // Sync drawing properties from the global settings before importing.
            mDrawingProperties.Default.SyncFromGlobalSettings();
            SetInstallationDesign();

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Select SolarEdge Stringing Report PDF";
            ofd.Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
            // FilterIndex is 1-based: the PDF entry is selected on open.
            ofd.FilterIndex = 1;

            // The dialog starts in a "Drawings" folder next to the add-in assembly when that
            // folder exists; otherwise the dialog keeps its own default folder.
            string installDir = Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            string drawingsFolder = Path.Combine(installDir, "Drawings");
            if (Directory.Exists(drawingsFolder))
                ofd.InitialDirectory = drawingsFolder;

            if (ofd.ShowDialog() != DialogResult.OK)
            {
                mWriter.WriteMessage("\nCommand cancelled.");
                return;
            }

            ImportSolarEdgePdfFromPath(ofd.FileName);
        }

        /// <summary>
        /// Scriptable SolarEdge PDF import: the PDF path is read from the
        /// command line instead of a file dialog.
        /// </summary>
        [CommandMethod("SOLAREDGEPDF", CommandFlags.Session)]
        public void ImportSolarEdgePdfScripted()
        {
            // Same order as the interactive command, so a script is refused under the same
            // conditions before it is asked for a path.
            if (SolarEdgeImportBlockedByExistingStrings())
                return;

            mDrawingProperties.Default.SyncFromGlobalSettings();
            SetInstallationDesign();

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Spaces are allowed so a path such as C:\My Jobs\roof.pdf is read whole instead of
            // ending at the first space.
            PromptStringOptions pso = new PromptStringOptions("\nSolarEdge PDF path: ")
            {
                AllowSpaces = true
            };
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK)
            {
                mWriter.WriteMessage("\nSolarEdge PDF import cancelled: no path supplied.");
                return;
            }

            // Outer whitespace is trimmed first and then surrounding double quotes, so a quoted
            // path pasted from Explorer is accepted.
            string path = (pr.StringResult ?? string.Empty).Trim().Trim('"');
            // The path must be non-blank, must exist and must end in .pdf in any letter case;
            // otherwise the import stops with a message.
            if (string.IsNullOrWhiteSpace(path) ||
                !File.Exists(path) ||
                !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                mWriter.WriteMessage("\nSolarEdge PDF import cancelled: supply an existing .pdf file.");
                return;
            }

            ImportSolarEdgePdfFromPath(path);
        }

        /// <summary>
        /// Resizes the groups to the PDF's grid count before assignments are applied.
        /// Each attempt stays inside its own transaction so an unexpected regroup
        /// geometry change cannot leave old groups and their replacement strings mixed.
        /// </summary>
        private bool TryRegroupForSolarEdgeImport(
            ref List<PanelGroupData> groups, int gridCount)
        {
            // These three settings are changed while candidate gaps are tried. They are put back
            // if no regroup succeeds, and the override is always put back.
            double originalOffset = mDrawingProperties.Default.BranchMaxOffset;
            double? originalOverride = BranchMaxOffsetOverride;
            int originalPanelGroupNumber = mDrawingProperties.Default.PanelGroupNumber;
            bool regrouped = false;
            try
            {
                // The selected groups' block ids and panel handles describe the "old" state that
                // is deleted and regrouped.
                int oldCount = groups.Count;
                HashSet<ObjectId> oldIds = new HashSet<ObjectId>(
                    groups.Select(g => g.blockObjectId));
                HashSet<string> oldHandles = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                List<Panel> panels = new List<Panel>();
                double lExtent;
                double wExtent;
                IReadOnlyList<double> candidates;
                int bestCount = 0;
                // First pass, read only: checks for other panel groups and existing strings, then
                // loads every panel of the selection.
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(mDb),
                        OpenMode.ForRead);
                    bool hasLeafGroups = false;
                    List<string> strayBlocks = new List<string>();
                    foreach (ObjectId id in ms)
                    {
                        if (!id.IsValid || id.IsErased)
                            continue;

                        BlockReference br = tr.GetObject(
                            id, OpenMode.ForRead) as BlockReference;
                        // Blocks belonging to the selection are skipped, so only blocks outside it
                        // are inspected.
                        if (br == null || oldIds.Contains(id))
                            continue;

                        // A Leaf-tagged group outside the selection makes the method return true
                        // at once, with the groups unchanged and no regroup attempted.
                        if (HasLeafPanelGroupXRecord(tr, br))
                        {
                            hasLeafGroups = true;
                            continue;
                        }

                        // Handles of untagged blocks on the group layer are gathered in upper case
                        // for the refusal message.
                        if (!string.IsNullOrEmpty(mSettings.PanelGroupLayer) &&
                            string.Equals(br.Layer, mSettings.PanelGroupLayer,
                                          StringComparison.OrdinalIgnoreCase))
                            strayBlocks.Add(id.Handle.ToString().ToUpperInvariant());
                    }

                    // Leaf-tagged groups outside the selection leave the selection as
                    // it is; untagged blocks on the group layer refuse the import.
                    if (hasLeafGroups)
                        return true;

                    if (strayBlocks.Count > 0)
                    {
                        mWriter.WriteMessage("\n" +
                            SolarEdgeImportGate.GetStrayBlocksRefusal(strayBlocks));
                        return false;
                    }

                    // Both the original and the added panel handles of each group are gathered,
                    // case-insensitively.
                    foreach (PanelGroupData group in groups)
                    {
                        oldHandles.UnionWith(group.panelGroupJson.PanelHandlesList);
                        if (group.panelGroupJson.AddedPanelHandlesList != null)
                            oldHandles.UnionWith(group.panelGroupJson.AddedPanelHandlesList);
                    }

                    // Refuse the import when any selected group already has strings,
                    // so the later apply step can never partially replace an
                    // already-strung drawing.
                    Dictionary<string, Cable> strungPanels = GetPanelToStringMap(tr);
                    // Handles are upper-cased before the lookup in the panel-to-string map.
                    bool panelsHaveStrings = oldHandles.Any(h =>
                        strungPanels.ContainsKey(h.ToUpperInvariant()));
                    // A group counts as strung when any of its panel assignments has a string
                    // number above zero.
                    bool groupsHaveStrings = groups.Any(g =>
                        g.panelGroupJson.PanelAssignments != null &&
                        g.panelGroupJson.PanelAssignments.Values.Any(a =>
                            a != null && a.StringNumber > 0));
                    if (panelsHaveStrings || groupsHaveStrings)
                    {
                        mWriter.WriteMessage(
                            $"\nSolarEdge import stopped: the PDF has {gridCount} grids but {oldCount} " +
                            "panel groups are selected. Clear the existing strings first. Nothing was imported.");
                        return false;
                    }

                    // Collect every panel of the selected groups once.
                    Dictionary<string, Dictionary<string, Rectangle>> compositeGeometry =
                        new Dictionary<string, Dictionary<string, Rectangle>>(
                            StringComparer.OrdinalIgnoreCase);
                    HashSet<string> seenHandles = new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
                    foreach (PanelGroupData group in groups)
                    {
                        IEnumerable<string> handles =
                            group.panelGroupJson.PanelHandlesList.Concat(
                                group.panelGroupJson.AddedPanelHandlesList ?? new List<string>());
                        foreach (string handle in handles)
                        {
                            // A handle that appears in more than one group is loaded once.
                            if (!seenHandles.Add(handle))
                                continue;

                            // Composite handles are resolved through the shared cache; ordinary
                            // handles are read as single panels.
                            Panel panel = HandleResolver.IsCompositeHandle(handle)
                                ? ResolveCompositePanel(tr, handle, group, compositeGeometry)
                                : CreatePanelForSearch(tr, handle, group);
                            if (panel == null)
                            {
                                // An unreadable panel throws; the outer catch reports it and the
                                // method returns false.
                                throw new System.InvalidOperationException(
                                    $"Panel {handle} could not be read for regrouping.");
                            }
                            // A panel with no definition of its own takes the definition of the
                            // group it came from.
                            if (panel.mPanelDef == null)
                                panel.mPanelDef = group.panelDef;

                            panels.Add(panel);
                        }
                    }

                    tr.Commit();
                }

                // The extents of the first group's panel definition are used for all panels when
                // computing candidate gaps.
                lExtent = groups[0].panelDef.ColumnDimension(mInstallationDesign);
                wExtent = groups[0].panelDef.RowDimension(mInstallationDesign);
                // Asks for gap values that could split the collected panels into exactly gridCount
                // groups; an empty list ends the import.
                candidates = PanelGroupGapCandidates.ForGroupCount(
                    BuildPanelInfosForGap(panels, lExtent, wExtent),
                    lExtent,
                    wExtent,
                    gridCount);
                if (candidates.Count == 0)
                {
                    mWriter.WriteMessage(
                        $"\nSolarEdge import stopped: the PDF has {gridCount} grids and no panel gap " +
                        $"produces {gridCount} groups ({oldCount} groups selected). Nothing was imported.");
                    return false;
                }

                // Try each candidate gap until one yields the PDF's grid count.
                foreach (double candidateGap in candidates)
                {
                    try
                    {
                        // Each candidate runs in its own transaction. Leaving it without Commit,
                        // on a mismatch or a throw, discards that attempt's deletions and new
                        // groups.
                        using (Transaction tr = mDb.TransactionManager.StartTransaction())
                        {
                            // The gap is written to both the drawing property and the override so
                            // that the grouping call uses it.
                            mDrawingProperties.Default.BranchMaxOffset = candidateGap;
                            BranchMaxOffsetOverride = candidateGap;
                            // The second element returned by DeleteAllPanelGroups must equal the
                            // old group count as text; otherwise the attempt throws.
                            if (DeleteAllPanelGroups()[1] != oldCount.ToString())
                                throw new System.InvalidOperationException(
                                    "Not all selected panel groups could be deleted.");

                            mGroupLayer = GetLayer(mDb, mSettings.PanelGroupLayer, 3);
                            // Progress display is turned off for the grouping run.
                            mDisplayProgress = false;
                            int groupedCount;
                            // Prompts are replaced with a NullUserPrompt while grouping and
                            // restored in the finally block, even when grouping throws.
                            IUserPrompt previousPrompt = mPrompt;
                            try
                            {
                                mPrompt = new NullUserPrompt { Db = mDb };
                                // Group without prompting. Existing strings were refused above.
                                SelectAndGroupPanelsFromHandles(oldHandles.ToList());
                                groupedCount = BranchCmdCore.FlattenAngleGroupedListDeterministic(
                                    mPanelsAngleGroupedDictionaryList).Count;
                            }
                            finally
                            {
                                mPrompt = previousPrompt;
                            }
                            // A mismatched count is remembered, reported, and the next gap is
                            // tried. The finally block below still runs and restores the settings.
                            if (groupedCount != gridCount)
                            {
                                bestCount = groupedCount;
                                mWriter.WriteMessage(
                                    $"\nGap {candidateGap:F0} gave {groupedCount} groups; trying the next gap.");
                                continue;
                            }

                            // The new groups are built and saved, and each returned handle is read
                            // back. Only groups with matrix, group data and panel definition all
                            // present are kept.
                            List<string> rebuiltHandles = BuildAndSaveGroupsForZone(null);
                            List<PanelGroupData> rebuilt = new List<PanelGroupData>();
                            foreach (string handle in rebuiltHandles)
                            {
                                PanelGroupData data = ReadBlockGroupData(
                                    tr, HandleResolver.GetObjectIdFromHandle(mDb, handle));
                                if (data?.matrixJson != null &&
                                    data.panelGroupJson != null && data.panelDef != null)
                                    rebuilt.Add(data);
                            }
                            // A mismatch here throws out of the loop to the outer catch, so the
                            // remaining candidates are not tried.
                            if (rebuilt.Count != gridCount)
                            {
                                throw new System.InvalidOperationException(
                                    $"The PDF has {gridCount} grids but {rebuilt.Count} rebuilt groups could be read.");
                            }

                            // Only after the commit are the caller's groups replaced and the
                            // success flag set; the flag keeps the finally blocks from restoring
                            // the old offset.
                            tr.Commit();
                            groups = rebuilt;
                            regrouped = true;
                        }
                    }
                    finally
                    {
                        // Restores the offset, the override and the group number after a failed
                        // attempt, so the next candidate starts from the original values.
                        if (!regrouped)
                        {
                            mDrawingProperties.Default.BranchMaxOffset = originalOffset;
                            BranchMaxOffsetOverride = originalOverride;
                            mDrawingProperties.Default.PanelGroupNumber = originalPanelGroupNumber;
                        }
                    }

                    // Properties are saved only on success, keeping the chosen gap as
                    // BranchMaxOffset; the first matching candidate ends the method.
                    mDrawingProperties.Save();
                    mWriter.WriteMessage(
                        $"\nSolarEdge import: regrouped {oldCount} panel groups into {gridCount} at gap {candidateGap:F0} to match the PDF's {gridCount} grids.");
                    return true;
                }

                // Every candidate gave the wrong count. bestCount holds the count from the last
                // gap tried.
                throw new System.InvalidOperationException(
                    $"The PDF has {gridCount} grids but regrouping produced {bestCount} groups.");
            }
            catch (System.Exception ex)
            {
                // Line breaks in the exception text become spaces, so the refusal stays on one
                // command-line line.
                mWriter.WriteMessage(
                    "\nSolarEdge import stopped: " + ex.Message.Replace('\r', ' ').Replace('\n', ' ') +
                    " Nothing was imported.");
                return false;
            }
            finally
            {
                // The override is cleared back to its original value on every exit.
                // BranchMaxOffset and the group number are restored only when no regroup
                // succeeded.
                BranchMaxOffsetOverride = originalOverride;
                if (!regrouped)
                {
                    mDrawingProperties.Default.BranchMaxOffset = originalOffset;
                    mDrawingProperties.Default.PanelGroupNumber = originalPanelGroupNumber;
                }
            }
        }
    }
}
