/*
 * Turns inverter and panel-string data read from a PDF into drawing content and into per-grid
 * stringing inputs. PlaceInvertersFromPdfData asks for one point per inverter and calls
 * CreateInverterBlockAtLocation, which finds or builds the inverter block, inserts a scaled and
 * attributed reference, and registers it with the document event handler. The grid helpers work on
 * a MatrixJson whose Sequences list holds string lengths, with seq numbers running 1-based across
 * all strings. SplitMergedGridIntoSubGrids cuts the merged grid apart. IdentifyBridgeStringSeqs
 * and ExtractBridgeStrings pull out whole strings that cross between sub-grids, and
 * RemoveBridgePanelsFromSubGrids strips and renumbers what is left. MergePdfSolutionWithPanelGroup
 * lays a PDF solution over the AutoCAD panel layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Test1.DrawingCommands.DataContext;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Static, so it is shared by every BranchCmd instance; keys are compared with ordinal
        /// case-insensitive matching, so names that differ only in letter case map to the same
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PreSolvedEntry> _preSolvedCache =
            new ConcurrentDictionary<string, PreSolvedEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prompts for inverters in ascending number order and places each one. A failure on one
        /// inverter is reported and the loop moves on, but a cancel ends the whole run.
        /// </summary>
        private void PlaceInvertersFromPdfData(Dictionary<int, List<PdfStringInfo>> inverterStrings, Dictionary<int, int> inverterColors)
        {
            List<int> inverterNumbers = inverterStrings.Keys.OrderBy(k => k).ToList();
            int placedCount = 0;

            foreach (int inverterNumber in inverterNumbers)
            {
                List<PdfStringInfo> strings = inverterStrings[inverterNumber];
                PointPromptOptions options = new PointPromptOptions
                {
                    Message = $"\nClick to place Inverter #{inverterNumber} ({strings.Count} strings): "
                };
                // AllowNone lets Enter return a non-OK, non-Cancel status, which the check below
                // treats as skipping this inverter rather than stopping.
                options.AllowNone = true;

                PointPromptResult result = mPrompt.GetPoint(options);
                if (result.Status == PromptResultStatus.Cancel)
                {
                    mWriter.WriteMessage("\nInverter placement cancelled.");
                    break;
                }

                // Any status other than OK and Cancel, such as None from Enter, only skips this
                // inverter.
                if (result.Status != PromptResultStatus.OK)
                {
                    mWriter.WriteMessage($"\nSkipped Inverter #{inverterNumber}.");
                    continue;
                }

                try
                {
                    // A missing color falls back to 0, which CreateInverterBlockAtLocation reads
                    // as "keep the database default color".
                    int colorIndex = inverterColors.TryGetValue(inverterNumber, out int color) ? color : 0;
                    // A null return means no inverter was registered, either because no block
                    // definition could be found or made, or because the event handler was
                    // unavailable.
                    if (CreateInverterBlockAtLocation(result.Value, inverterNumber.ToString(), colorIndex) != null)
                    {
                        placedCount++;
                        mWriter.WriteMessage($"\nPlaced Inverter #{inverterNumber} at ({result.Value.X:F2}, {result.Value.Y:F2}).");
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nFailed to create Inverter #{inverterNumber} - block definition not found.");
                    }
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\nError placing Inverter #{inverterNumber}: {ex.Message}");
                    // Exceptions are caught per inverter so one bad placement does not abort the
                    // others; each one is also sent to telemetry.
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf.PlaceInverter");
                }
            }

            mWriter.WriteMessage($"\n\nPlaced {placedCount} of {inverterNumbers.Count} inverter(s).");
            // Counts both skipped and failed inverters, since placedCount only grows on a non-null
            // result.
            if (placedCount < inverterNumbers.Count)
            {
                mWriter.WriteMessage("\nRemaining inverters can be placed using the AddInverter command.");
            }
        }

        /// <summary>
        /// Inserts one inverter block reference at location inside a locked document and a single
        /// transaction, and returns the Inverter object the document event handler creates for it,
        /// or null when nothing was registered.
        /// </summary>
        private Inverter CreateInverterBlockAtLocation(Point3d location, string inverterNumber, int colorIndex = 0)
        {
            Inverter inverter = null;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string blockName = mDrawingProperties.Default.InverterBlock;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // The configured block name is tried first, then "INVERTER", then "Inverter". Only
                // when none of them exists is a placeholder created under the configured name.
                if (!blockTable.Has(blockName))
                {
                    if (blockTable.Has("INVERTER"))
                    {
                        blockName = "INVERTER";
                    }
                    else if (blockTable.Has("Inverter"))
                    {
                        blockName = "Inverter";
                    }
                    else
                    {
                        mWriter.WriteMessage("\nWarning: Inverter block '" + blockName + "' not found in drawing. Creating placeholder block.");
                        CreatePlaceholderInverterBlock(blockTable, tr, blockName);
                    }
                }

                // Re-checks after the fallback step so a failed placeholder creation yields null
                // rather than an indexer failure on the next line.
                if (!blockTable.Has(blockName))
                {
                    tr.Commit();
                    return null;
                }

                ObjectId blockId = blockTable[blockName];
                BlockTableRecord definition = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;

                BlockReference blockRef = new BlockReference(location, blockId);
                blockRef.SetDatabaseDefaults();
                // One uniform factor from EquipmentSymbolScale is used on all three axes, so the
                // symbol is never stretched.
                double scale = EquipmentSymbolScale(tr, blockId, ModuleVisualScale.InverterBlockElement(false, false, false, IsRoofInstallation()));
                blockRef.ScaleFactors = new Scale3d(scale, scale, scale);
                // Only a positive index overrides the color; 0 keeps the default that
                // SetDatabaseDefaults assigned.
                if (colorIndex > 0)
                {
                    blockRef.ColorIndex = colorIndex;
                }

                // The reference is added to model space and the transaction before its attributes,
                // so each attribute is attached to a reference that is already in the database.
                modelSpace.AppendEntity(blockRef);
                tr.AddNewlyCreatedDBObject(blockRef, true);

                // Builds one AttributeReference for each AttributeDefinition in the block; other
                // entities in the definition are skipped by the null check.
                foreach (ObjectId id in definition)
                {
                    AttributeDefinition attDef = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                    if (attDef == null)
                    {
                        continue;
                    }

                    AttributeReference attRef = new AttributeReference();
                    // Passing BlockTransform places the attribute at the reference's position and
                    // scale instead of the definition's origin.
                    attRef.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                    // The tag is matched after ToUpper, so "number" or "Number" also receives the
                    // inverter number. Every other attribute keeps the definition's default text.
                    if (attDef.Tag.ToUpper() == "NUMBER")
                    {
                        attRef.TextString = inverterNumber;
                    }
                    blockRef.AttributeCollection.AppendAttribute(attRef);
                    tr.AddNewlyCreatedDBObject(attRef, true);
                }

                DocumentEventHandler documentEvents = App.TryGetDocumentEvents();
                if (documentEvents == null)
                {
                    mWriter.WriteMessage("\nLeaf: inverter not placed. The document event handler is unavailable, so the inverter could not be registered for homerun routing. Reopen the drawing, or restart AutoCAD if this persists.");
                    // Returning here leaves the transaction uncommitted, so disposing it rolls
                    // back the reference, its attributes and any placeholder block made in this
                    // call.
                    return null;
                }

                // Registration happens inside the same transaction, before the commit, so the
                // reference and its Inverter record are saved together.
                inverter = documentEvents.AddInverter(tr, blockRef.Id);
                tr.Commit();
            }

            return inverter;
        }

        /// <summary>
        /// Builds a minimal inverter definition in the caller's transaction: a closed rectangle
        /// plus a NUMBER attribute, so later insertions still have a tag to fill.
        /// </summary>
        private void CreatePlaceholderInverterBlock(BlockTable bt, Transaction tr, string blockName)
        {
            BlockTableRecord block = new BlockTableRecord();
            block.Name = blockName;
            // The block table was opened for read by the caller, so it must be upgraded before
            // Add.
            bt.UpgradeOpen();
            bt.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);

            // The rectangle is centered on the block origin. With 100 by 60 the corners are
            // (-50,-30), (50,-30), (50,30) and (-50,30).
            double width = 100d;
            double height = 60d;
            Polyline outline = new Polyline(4);
            outline.AddVertexAt(0, new Point2d(-width / 2d, -height / 2d), 0d, 0d, 0d);
            outline.AddVertexAt(1, new Point2d(width / 2d, -height / 2d), 0d, 0d, 0d);
            outline.AddVertexAt(2, new Point2d(width / 2d, height / 2d), 0d, 0d, 0d);
            outline.AddVertexAt(3, new Point2d(-width / 2d, height / 2d), 0d, 0d, 0d);
            outline.Closed = true;
            block.AppendEntity(outline);
            tr.AddNewlyCreatedDBObject(outline, true);

            AttributeDefinition numberAttribute = new AttributeDefinition();
            numberAttribute.Position = new Point3d(0d, 0d, 0d);
            numberAttribute.Tag = "NUMBER";
            numberAttribute.Prompt = "Inverter Number:";
            numberAttribute.TextString = "1";
            numberAttribute.Height = 10d;
            // With MiddleCenter justification the text is placed by AlignmentPoint, so both points
            // are set to the origin to center the number in the rectangle.
            numberAttribute.Justify = AttachmentPoint.MiddleCenter;
            numberAttribute.AlignmentPoint = new Point3d(0d, 0d, 0d);
            block.AppendEntity(numberAttribute);
            tr.AddNewlyCreatedDBObject(numberAttribute, true);
        }

        /// <summary>
        /// For each string, as a contiguous seq range from sequences, that holds any bridge seq,
        /// gathers the matching entries of bridgePanels in seq order. For example, lengths [3,4]
        /// give ranges 1-3 and 4-7; if seq 5 is a bridge seq, the group holds whatever bridgePanels
        /// exist for seqs 4 to 7.
        /// </summary>
        private List<List<(int seq, int row, int panel)>> GroupBridgePanelsByString(List<int> sequences, HashSet<int> bridgeSeqs, List<(int, int, int)> bridgePanels)
        {
            var groups = new List<List<(int, int, int)>>();
            // Keyed by the first tuple item, the seq. ToDictionary throws if two bridge panels
            // share a seq.
            Dictionary<int, (int, int, int)> panelsBySeq = bridgePanels.ToDictionary(p => p.Item1, p => p);

            int start = 1;
            foreach (int length in sequences)
            {
                int end = start + length - 1;

                bool touchesBridge = false;
                for (int seq = start; seq <= end; seq++)
                {
                    if (bridgeSeqs.Contains(seq))
                    {
                        touchesBridge = true;
                        break;
                    }
                }

                if (touchesBridge)
                {
                    var group = new List<(int, int, int)>();
                    for (int seq = start; seq <= end; seq++)
                    {
                        if (panelsBySeq.TryGetValue(seq, out var panel))
                        {
                            group.Add(panel);
                        }
                    }
                    // A string whose seqs have no entry in bridgePanels produces no empty group.
                    if (group.Count > 0)
                    {
                        groups.Add(group);
                    }
                }

                start += length;
            }

            return groups;
        }

        /// <summary>
        /// Returns one (sub-grid id, MatrixJson) pair per sub-grid. A grid without SubGrids comes
        /// back unchanged as a single entry with id -1, and that entry is the same object that was
        /// passed in, not a copy.
        /// </summary>
        private List<(int, MatrixJson)> SplitMergedGridIntoSubGrids(MatrixJson mergedJson)
        {
            var result = new List<(int, MatrixJson)>();
            if (mergedJson.SubGrids == null || mergedJson.SubGrids.Count == 0)
            {
                result.Add((-1, mergedJson));
                return result;
            }

            int totalRows = mergedJson.Rows.Count;
            // Column count comes from the first row only, so the mirrored column indices below
            // assume a rectangular grid.
            int totalCols = mergedJson.Rows.Count > 0 ? mergedJson.Rows[0].Panels.Count : 0;

            foreach (SubGridInfo subGrid in mergedJson.SubGrids)
            {
                // An explicit cell list takes priority. The row/column bounding box is used only
                // when Cells is null or empty.
                MatrixJson subJson = (subGrid.Cells != null && subGrid.Cells.Count > 0)
                    ? ExtractSubGridByCells(mergedJson, subGrid, totalRows, totalCols)
                    : ExtractSubGridByBoundingBox(mergedJson, subGrid, totalRows, totalCols);
                if (subJson != null)
                {
                    result.Add((subGrid.Id, subJson));
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the bounding rectangle of the listed cells and copies only those cells. Other
        /// positions inside the rectangle become empty placeholders, so the sub-grid keeps its
        /// shape.
        /// </summary>
        private MatrixJson ExtractSubGridByCells(MatrixJson mergedJson, SubGridInfo subGrid, int totalRows, int totalCols)
        {
            var cells = new HashSet<(int Row, int Col)>();
            foreach (int[] cell in subGrid.Cells)
            {
                // Sub-grid cell coordinates count from the opposite corner of Rows on both axes.
                // With 5 rows and 8 columns, cell [0,0] maps to row 4, column 7.
                cells.Add((totalRows - 1 - cell[0], totalCols - 1 - cell[1]));
            }

            // Min and Max are safe here because the caller only uses this path when Cells has at
            // least one entry.
            int minRow = cells.Min(c => c.Row);
            int maxRow = cells.Max(c => c.Row);
            int minCol = cells.Min(c => c.Col);
            int maxCol = cells.Max(c => c.Col);

            MatrixJson subJson = new MatrixJson { Dwgname = $"{mergedJson.Dwgname}_subgrid{subGrid.Id}" };
            // The full merged Sequences list is carried over by reference.
            // RemoveBridgePanelsFromSubGrids later replaces it with a new list instead of editing
            // it, so the merged grid's list is left unchanged.
            subJson.Sequences = mergedJson.Sequences ?? new List<int>();
            subJson.Modify = mergedJson.Modify ?? new List<int> { 0, 0 };
            subJson.GridBreakRows = null;
            subJson.GridBreakCols = null;
            subJson.SubGrids = null;
            subJson.BridgeConnections = null;
            subJson.Rows = new List<PanelRowJson>();

            for (int row = minRow; row <= maxRow; row++)
            {
                if (row < 0 || row >= mergedJson.Rows.Count)
                {
                    continue;
                }

                PanelRowJson sourceRow = mergedJson.Rows[row];
                PanelRowJson newRow = new PanelRowJson { Panels = new List<PanelJson>() };
                for (int col = minCol; col <= maxCol; col++)
                {
                    if (col < 0 || col >= sourceRow.Panels.Count)
                    {
                        continue;
                    }

                    PanelJson panel = sourceRow.Panels[col];
                    if (cells.Contains((row, col)))
                    {
                        // Panels are copied into new objects, so later Seq rewrites on the
                        // sub-grid do not reach the merged grid.
                        newRow.Panels.Add(new PanelJson { Code = panel.Code, Id = panel.Id, Seq = panel.Seq, InverterId = panel.InverterId, StringInputNumber = panel.StringInputNumber });
                    }
                    else
                    {
                        // Code 0 with InverterId -1 fills a gap inside the rectangle that belongs
                        // to another sub-grid.
                        newRow.Panels.Add(new PanelJson { Code = 0, Id = "", Seq = 0, InverterId = -1, StringInputNumber = 0 });
                    }
                }
                subJson.Rows.Add(newRow);
            }

            return subJson;
        }

        /// <summary>
        /// Copies a rectangular block of the merged grid given by RowStart/RowEnd and
        /// ColStart/ColEnd, which are mirrored like cell coordinates and clamped to the grid.
        /// </summary>
        private MatrixJson ExtractSubGridByBoundingBox(MatrixJson mergedJson, SubGridInfo subGrid, int totalRows, int totalCols)
        {
            MatrixJson subJson = new MatrixJson
            {
                Dwgname = $"{mergedJson.Dwgname}_subgrid{subGrid.Id}",
                Sequences = mergedJson.Sequences ?? new List<int>(),
                Modify = mergedJson.Modify ?? new List<int> { 0, 0 },
                GridBreakRows = null,
                GridBreakCols = null,
                SubGrids = null,
                BridgeConnections = null,
                Rows = new List<PanelRowJson>()
            };

            // Mirroring swaps the ends. With 10 rows, RowStart 2 and RowEnd 4 become rows 5 to 7.
            int rowStart = Math.Max(0, totalRows - 1 - subGrid.RowEnd);
            int rowEnd = Math.Min(totalRows - 1, totalRows - 1 - subGrid.RowStart);
            int colStart = Math.Max(0, totalCols - 1 - subGrid.ColEnd);
            int colEnd = Math.Min(totalCols - 1, totalCols - 1 - subGrid.ColStart);

            for (int row = rowStart; row <= rowEnd; row++)
            {
                if (row < 0 || row >= mergedJson.Rows.Count)
                {
                    continue;
                }

                PanelRowJson sourceRow = mergedJson.Rows[row];
                PanelRowJson newRow = new PanelRowJson { Panels = new List<PanelJson>() };
                for (int col = colStart; col <= colEnd; col++)
                {
                    // In a row shorter than the first row, out-of-range columns are skipped, so
                    // that output row comes out shorter instead of padded.
                    if (col >= 0 && col < sourceRow.Panels.Count)
                    {
                        PanelJson panel = sourceRow.Panels[col];
                        newRow.Panels.Add(new PanelJson { Code = panel.Code, Id = panel.Id, Seq = panel.Seq, InverterId = panel.InverterId, StringInputNumber = panel.StringInputNumber });
                    }
                }
                subJson.Rows.Add(newRow);
            }

            return subJson;
        }

        /// <summary>
        /// Returns every seq of every string that has a panel at either end of any bridge
        /// connection. Whole strings are added, not only the endpoint panels.
        /// </summary>
        private HashSet<int> IdentifyBridgeStringSeqs(MatrixJson mergedJson)
        {
            var bridgeSeqs = new HashSet<int>();
            if (mergedJson.BridgeConnections == null || mergedJson.BridgeConnections.Count == 0)
            {
                return bridgeSeqs;
            }

            // Maps grid positions to seq numbers for real panels (Code 1) that already have a seq;
            // other cells are absent.
            var seqByCell = new Dictionary<(int, int), int>();
            for (int row = 0; row < mergedJson.Rows.Count; row++)
            {
                for (int col = 0; col < mergedJson.Rows[row].Panels.Count; col++)
                {
                    PanelJson panel = mergedJson.Rows[row].Panels[col];
                    if (panel.Code == 1 && panel.Seq > 0)
                    {
                        seqByCell[(row, col)] = panel.Seq;
                    }
                }
            }

            foreach (BridgeConnection connection in mergedJson.BridgeConnections)
            {
                int totalRows = mergedJson.Rows.Count;
                int totalCols = mergedJson.Rows.Count > 0 ? mergedJson.Rows[0].Panels.Count : 0;
                // Connection coordinates use the same mirrored convention as sub-grid cells, so
                // they are flipped on both axes before the lookup.
                int fromRow = totalRows - 1 - connection.FromRow;
                int fromCol = totalCols - 1 - connection.FromCol;
                int toRow = totalRows - 1 - connection.ToRow;
                int toCol = totalCols - 1 - connection.ToCol;

                if (!seqByCell.TryGetValue((fromRow, fromCol), out int fromSeq))
                {
                    fromSeq = 0;
                }
                if (!seqByCell.TryGetValue((toRow, toCol), out int toSeq))
                {
                    toSeq = 0;
                }

                // A connection is ignored unless both ends land on numbered panels.
                if (fromSeq == 0 || toSeq == 0)
                {
                    continue;
                }

                // Walks the string ranges as in GroupBridgePanelsByString. Lengths [3,4] with
                // fromSeq 2 and toSeq 6 mark seqs 1 to 7.
                int start = 1;
                foreach (int length in mergedJson.Sequences)
                {
                    int end = start + length - 1;
                    if ((fromSeq >= start && fromSeq <= end) || (toSeq >= start && toSeq <= end))
                    {
                        for (int seq = start; seq <= end; seq++)
                        {
                            bridgeSeqs.Add(seq);
                        }
                    }
                    start += length;
                }
            }

            return bridgeSeqs;
        }

        /// <summary>
        /// Turns each string that contains a bridge seq into its own one-row MatrixJson, with
        /// panels ordered and renumbered from 1.
        /// </summary>
        private List<MatrixJson> ExtractBridgeStrings(MatrixJson mergedJson, HashSet<int> bridgeSeqs, Dictionary<int, (int, MatrixJson)> matchedSubGrids)
        {
            var bridgeJsons = new List<MatrixJson>();
            if (bridgeSeqs.Count == 0)
            {
                return bridgeJsons;
            }

            var bridgeStrings = new List<List<(int Seq, int Row, int Col)>>();
            int start = 1;
            foreach (int length in mergedJson.Sequences)
            {
                int end = start + length - 1;

                bool touchesBridge = false;
                for (int seq = start; seq <= end; seq++)
                {
                    if (bridgeSeqs.Contains(seq))
                    {
                        touchesBridge = true;
                        break;
                    }
                }

                if (touchesBridge)
                {
                    var panels = new List<(int Seq, int Row, int Col)>();
                    // Scans the whole merged grid, because a bridge string's panels can sit in
                    // more than one sub-grid.
                    for (int row = 0; row < mergedJson.Rows.Count; row++)
                    {
                        for (int col = 0; col < mergedJson.Rows[row].Panels.Count; col++)
                        {
                            PanelJson panel = mergedJson.Rows[row].Panels[col];
                            if (panel.Code == 1 && panel.Seq >= start && panel.Seq <= end)
                            {
                                panels.Add((panel.Seq, row, col));
                            }
                        }
                    }
                    // Sorting by seq puts the panels in wiring order for the one-row layout,
                    // whatever their grid positions.
                    panels.Sort((a, b) => a.Seq.CompareTo(b.Seq));
                    bridgeStrings.Add(panels);
                }

                start += length;
            }

            foreach (var panels in bridgeStrings)
            {
                if (panels.Count == 0)
                {
                    continue;
                }

                // Sequences and Modify both take the panel count, so the bridge grid describes a
                // single string of that length. Every bridge grid gets the same "_bridge" name.
                MatrixJson bridgeJson = new MatrixJson
                {
                    Dwgname = mergedJson.Dwgname + "_bridge",
                    Sequences = new List<int> { panels.Count },
                    Modify = new List<int> { panels.Count, 0 },
                    GridBreakRows = null,
                    GridBreakCols = null,
                    SubGrids = null,
                    BridgeConnections = null,
                    Rows = new List<PanelRowJson>()
                };

                PanelRowJson bridgeRow = new PanelRowJson { Panels = new List<PanelJson>() };
                int nextSeq = 1;
                foreach (var entry in panels)
                {
                    PanelJson source = mergedJson.Rows[entry.Row].Panels[entry.Col];
                    // Only Id is copied from the source panel. The new seq follows sorted order,
                    // so a string with seqs 4 to 7 becomes 1 to 4.
                    bridgeRow.Panels.Add(new PanelJson { Code = 1, Id = source.Id, Seq = nextSeq++ });
                }

                bridgeJson.Rows.Add(bridgeRow);
                bridgeJsons.Add(bridgeJson);
            }

            return bridgeJsons;
        }

        /// <summary>
        /// Edits each sub-grid in place so it keeps only strings that lie fully outside the bridge
        /// set, then renumbers them to run from 1 without gaps.
        /// </summary>
        private void RemoveBridgePanelsFromSubGrids(List<(int, MatrixJson)> subGridJsons, HashSet<int> bridgeSeqs, List<int> originalSequences)
        {
            foreach (var entry in subGridJsons)
            {
                MatrixJson subJson = entry.Item2;

                // Records which non-bridge seqs actually appear in this sub-grid, so strings
                // belonging to other sub-grids can be dropped.
                var ownSeqs = new HashSet<int>();
                foreach (PanelRowJson row in subJson.Rows)
                {
                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel.Code == 1 && panel.Seq > 0 && !bridgeSeqs.Contains(panel.Seq))
                        {
                            ownSeqs.Add(panel.Seq);
                        }
                    }
                }

                foreach (PanelRowJson row in subJson.Rows)
                {
                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel.Code == 1 && bridgeSeqs.Contains(panel.Seq))
                        {
                            // Bridge panels keep Code 1 but lose their seq, so they count as
                            // unassigned panels in this sub-grid.
                            panel.Seq = 0;
                        }
                    }
                }

                var ranges = new List<(int Start, int End, int Length)>();
                int start = 1;
                foreach (int length in originalSequences)
                {
                    ranges.Add((start, start + length - 1, length));
                    start += length;
                }

                // bridgeSeqs always holds whole strings, so a range is either all bridge or free
                // of bridge seqs. The second check just drops the bridge strings.
                var keptRanges = new List<(int Start, int End, int Length)>();
                foreach (var range in ranges)
                {
                    bool hasOwnPanel = false;
                    for (int seq = range.Start; seq <= range.End; seq++)
                    {
                        if (ownSeqs.Contains(seq))
                        {
                            hasOwnPanel = true;
                            break;
                        }
                    }

                    bool hasBridgePanel = false;
                    for (int seq = range.Start; seq <= range.End; seq++)
                    {
                        if (bridgeSeqs.Contains(seq))
                        {
                            hasBridgePanel = true;
                            break;
                        }
                    }

                    if (hasOwnPanel && !hasBridgePanel)
                    {
                        keptRanges.Add(range);
                    }
                }

                // Kept ranges are renumbered in ascending order. Lengths [3,4,2] with only range
                // 4-7 kept give seqs 1-4 and Sequences [4]. Each new value is at most the range's
                // old end, so it can never match a later range's check.
                var newSequences = new List<int>();
                int nextSeq = 1;
                foreach (var range in keptRanges)
                {
                    // The original string length is kept even if only part of that string lies in
                    // this sub-grid.
                    newSequences.Add(range.Length);

                    var renumber = new Dictionary<int, int>();
                    int seqValue = nextSeq;
                    for (int seq = range.Start; seq <= range.End; seq++)
                    {
                        renumber[seq] = seqValue++;
                    }

                    foreach (PanelRowJson row in subJson.Rows)
                    {
                        foreach (PanelJson panel in row.Panels)
                        {
                            if (panel.Code == 1 && panel.Seq >= range.Start && panel.Seq <= range.End && renumber.TryGetValue(panel.Seq, out int newSeq))
                            {
                                panel.Seq = newSeq;
                            }
                        }
                    }

                    nextSeq += range.Length;
                }

                subJson.Sequences = newSequences;
            }
        }

        /// <summary>
        /// Builds a grid with the AutoCAD layout's shape, codes and ids, carrying seq, inverter and
        /// string-input data from the PDF. It returns null when there is no alignment.
        /// </summary>
        private MatrixJson MergePdfSolutionWithPanelGroup(MatrixJson autocadJson, MatrixJson pdfJson, PanelMatrixAlignment alignment)
        {
            if (alignment == null)
            {
                return null;
            }

            MatrixJson merged = new MatrixJson { Dwgname = autocadJson.Dwgname };
            merged.Sequences = pdfJson.Sequences ?? new List<int>();
            merged.Modify = pdfJson.Modify ?? new List<int> { 0, 0 };
            merged.GridBreakRows = pdfJson.GridBreakRows;
            merged.GridBreakCols = pdfJson.GridBreakCols;
            // Sub-grid definitions are only valid for the PDF's own coordinates, so they are kept
            // only for an exact alignment.
            merged.SubGrids = alignment.Exact ? pdfJson.SubGrids : null;
            merged.BridgeConnections = pdfJson.BridgeConnections;
            merged.Rows = new List<PanelRowJson>();

            for (int row = 0; row < autocadJson.Rows.Count; row++)
            {
                PanelRowJson mergedRow = new PanelRowJson { Panels = new List<PanelJson>() };
                for (int col = 0; col < autocadJson.Rows[row].Panels.Count; col++)
                {
                    // Positions with no PDF counterpart keep this default-constructed PanelJson,
                    // so they get its default seq and inverter values.
                    PanelJson pdfPanel = new PanelJson();
                    if (alignment.Exact)
                    {
                        // An exact alignment reads the PDF cell at the same row and column, which
                        // requires the PDF rows to be at least as large as the AutoCAD rows.
                        pdfPanel = pdfJson.Rows[row].Panels[col];
                    }
                    else if (row >= alignment.AutocadRowOffset && row < alignment.AutocadRowOffset + alignment.Rows
                        && col >= alignment.AutocadColOffset && col < alignment.AutocadColOffset + alignment.Cols)
                    {
                        int pdfRow = PanelMatrixMatcher.MapPdfRow(alignment, row);
                        int pdfCol = PanelMatrixMatcher.MapPdfCol(alignment, col);
                        // A short PDF row leaves the panel default instead of indexing past its
                        // end.
                        if (pdfCol < pdfJson.Rows[pdfRow].Panels.Count)
                        {
                            pdfPanel = pdfJson.Rows[pdfRow].Panels[pdfCol];
                        }
                    }

                    PanelJson autocadPanel = autocadJson.Rows[row].Panels[col];
                    mergedRow.Panels.Add(new PanelJson
                    {
                        Code = autocadPanel.Code,
                        Id = autocadPanel.Id,
                        Seq = pdfPanel.Seq,
                        InverterId = pdfPanel.InverterId,
                        StringInputNumber = pdfPanel.StringInputNumber
                    });
                }
                merged.Rows.Add(mergedRow);
            }

            return merged;
        }

        /// <summary>
        /// Counts panels with Code 1. A null grid or row list gives 0, and a row whose Panels is
        /// null counts as 0.
        /// </summary>
        private int CountPanels(MatrixJson json)
        {
            if (json?.Rows == null)
            {
                return 0;
            }

            return json.Rows.Sum(row => row.Panels?.Count(p => p.Code == 1) ?? 0);
        }

        /// <summary>
        /// Skips silently when mWriter is null, unlike WriteMessage and WriteStatus, which
        /// dereference it directly.
        /// </summary>
        private void TryWriteMessage(string msg)
        {
            mWriter?.WriteMessage(msg);
        }

        private void WriteMessage(string msg)
        {
            mWriter.WriteMessage(msg);
        }

        private void WriteStatus(string msg)
        {
            mWriter.WriteMessage(msg);
        }

        /// <summary>
        /// Starts a batch session on mDb and seeds its start and end block ids from the wizard's
        /// shared values.
        /// </summary>
        private BatchStringingSession BeginBatchSession(ref StringingBlockWizard context)
        {
            BatchStringingSession session = BatchStringingSession.Begin(mDb);
            session.StartBlockId = context.sharedStartBlockId;
            session.EndBlockId = context.sharedEndBlockId;
            return session;
        }
    }
}
