/*
 * Places inverter blocks at points the user picks, and turns a merged multi-grid panel matrix into
 * separate sub-grid and bridge-string matrices for stringing. Inverter placement runs one prompt
 * per inverter number, then CreateInverterBlockAtLocation builds the block reference and its
 * attributes in one transaction and registers it through the document events object. If no usable
 * block definition exists, CreatePlaceholderInverterBlock adds one. The matrix helpers share one
 * convention: Sequences lists string lengths, so consecutive runs of sequence numbers starting at
 * 1 form each string, and sub-grid cells and bridge endpoints arrive in PDF orientation, flipped
 * on both axes into matrix indices. Sub-grid and bridge matrices get newly built PanelJson
 * objects, so renumbering them leaves the merged matrix's panels untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.Bom;
using ObteVio.Solvers;
using ObteVio.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stringer;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Inverter placement from PDF data

        /// <summary>
        /// Places inverter blocks from PDF-extracted inverter descriptions.
        /// One inverter per description. User clicks to place each one.
        /// Block is dropped as-is — model space placement doesn't require panels.
        /// </summary>
        private void PlaceInvertersFromPdfData(
            Dictionary<int, List<PdfStringInfo>> inverterStrings,
            Dictionary<int, int> inverterColors)
        {
            // Get ordered list of inverter numbers
            var inverterNumbers = inverterStrings.Keys
                .OrderBy(k => k)
                .ToList();

            // Counts only inverters that were actually created; the summary and the AddInverter
            // hint below both compare it against the total.
            int placed = 0;

            // Keys were sorted ascending above, so prompts run in inverter-number order, e.g. 1,
            // 2, 5 even if the dictionary held 5 first.
            foreach (int invNum in inverterNumbers)
            {
                List<PdfStringInfo> strings = inverterStrings[invNum];

                // The string count comes from the PDF data for this inverter and is shown only in
                // the prompt.
                var opts = new PointPromptOptions
                {
                    Message = $"\nClick to place Inverter #{invNum} " +
                        $"({strings.Count} strings): "
                };
                // With AllowNone, pressing Enter returns status None instead of forcing a pick,
                // which lands in the skip branch below rather than ending the loop.
                opts.AllowNone = true;

                var pointRes = mPrompt.GetPoint(opts);
                // Escape stops the whole loop, so this inverter and all later ones stay unplaced
                // and show up in the final count.
                if (pointRes.Status == PromptResultStatus.Cancel)
                {
                    mWriter.WriteMessage("\nInverter placement cancelled.");
                    break;
                }
                // Any other non-OK status, such as None from Enter, skips only this inverter and
                // moves on to the next number.
                if (pointRes.Status != PromptResultStatus.OK)
                {
                    mWriter.WriteMessage($"\nSkipped Inverter #{invNum}.");
                    continue;
                }

                try
                {
                    // A missing colour entry becomes 0, which CreateInverterBlockAtLocation treats
                    // as keeping the database default colour, because it only applies indices
                    // above 0.
                    int colorIndex = inverterColors.TryGetValue(invNum, out int c) ? c : 0;
                    var inv = CreateInverterBlockAtLocation(pointRes.Value,
                        invNum.ToString(), colorIndex);
                    // A null result comes back either when no block definition is available or
                    // when the document event handler is missing; in the second case the callee
                    // has already written its own message.
                    if (inv != null)
                    {
                        placed++;
                        mWriter.WriteMessage($"\nPlaced Inverter #{invNum} at " +
                            $"({pointRes.Value.X:F2}, {pointRes.Value.Y:F2}).");
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nFailed to create Inverter #{invNum} - " +
                            "block definition not found.");
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure for one inverter is reported and tracked, and the loop carries on
                    // with the next number.
                    mWriter.WriteMessage($"\nError placing Inverter #{invNum}: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ImportSolarEdgePdf.PlaceInverter");
                }
            }

            // For example, with five inverters where the user skipped two, this reports "Placed 3
            // of 5 inverter(s)."
            mWriter.WriteMessage($"\n\nPlaced {placed} of {inverterNumbers.Count} inverter(s).");

            // Any shortfall, whether from cancel, skip, a null result or an exception, triggers
            // the hint.
            if (placed < inverterNumbers.Count)
            {
                mWriter.WriteMessage("\nRemaining inverters can be placed using the AddInverter command.");
            }
        }

        /// <summary>
        /// Creates an inverter block at a specific location.
        /// Uses the inverter block configured in the drawing properties.
        /// </summary>
        private Inverter CreateInverterBlockAtLocation(Point3d location, string inverterNumber,
            int colorIndex = 0)
        {
            // Stays null unless the code reaches registration, so every early exit returns null.
            Inverter createdInverter = null;
            // Works on the active document, because it needs that document's lock as well as its
            // database.
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;

            // Get configured inverter style
            string inverterStyle = mDrawingProperties.Default.InverterBlock;

            // The lock covers every write below: the block table, model space and any placeholder
            // definition.
            using (acDoc.LockDocument())
            {
                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    // The block table is opened for read; CreatePlaceholderInverterBlock upgrades
                    // it to write only when it has to add a definition.
                    BlockTable acBlkTable = acTrans.GetObject(acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Model space is opened for write because the new block reference is appended
                    // to it.
                    BlockTableRecord acBlkTblRec = acTrans.GetObject(
                        acBlkTable[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite) as BlockTableRecord;

                    // Find block definition by configured name, else common aliases, else a safe placeholder.
                    if (!acBlkTable.Has(inverterStyle))
                    {
                        // Fallback order is the configured name, then "INVERTER", then "Inverter";
                        // the first one present becomes the style used below.
                        if (acBlkTable.Has("INVERTER"))
                        {
                            inverterStyle = "INVERTER";
                        }
                        else if (acBlkTable.Has("Inverter"))
                        {
                            inverterStyle = "Inverter";
                        }
                        else
                        {
                            mWriter.WriteMessage("\nWarning: Inverter block '" + inverterStyle +
                                "' not found in drawing. Creating placeholder block.");
                            // The placeholder takes the configured name, so the Has check below
                            // finds it within this same transaction.
                            CreatePlaceholderInverterBlock(acBlkTable, acTrans, inverterStyle);
                        }
                    }

                    // Final guard: if no definition exists even after the fallbacks, the
                    // transaction is committed with whatever it holds and null is returned.
                    if (!acBlkTable.Has(inverterStyle))
                    {
                        acTrans.Commit();
                        return null;
                    }

                    // Create block reference
                    ObjectId blkRecId = acBlkTable[inverterStyle];
                    // The definition is opened for read so its attribute definitions can be copied
                    // onto the new reference below.
                    BlockTableRecord blkDef = acTrans.GetObject(blkRecId, OpenMode.ForRead) as BlockTableRecord;
                    // The reference is created at the picked point; layer, scale and colour are
                    // set next, before it joins the database.
                    BlockReference acBlkRef = new BlockReference(location, blkRecId);

                    // Applies the database's current settings first, so the scale and colour set
                    // afterwards override those defaults.
                    acBlkRef.SetDatabaseDefaults();
                    // A single factor from EquipmentSymbolScale is used on all three axes, so the
                    // symbol is scaled uniformly; the roof flag comes from IsRoofInstallation.
                    double sc = EquipmentSymbolScale(acTrans, blkRecId,
                        ModuleVisualScale.InverterBlockElement(false, false, false, IsRoofInstallation()));
                    acBlkRef.ScaleFactors = new Scale3d(sc, sc, sc);

                    // Only positive indices are applied; 0 leaves the colour that
                    // SetDatabaseDefaults assigned.
                    if (colorIndex > 0)
                    {
                        acBlkRef.ColorIndex = colorIndex;
                    }

                    // The reference must be in model space and registered with the transaction
                    // before attributes can be appended to its AttributeCollection.
                    acBlkTblRec.AppendEntity(acBlkRef);
                    acTrans.AddNewlyCreatedDBObject(acBlkRef, true);

                    // Add attributes — e.g. inverter number
                    foreach (ObjectId id in blkDef)
                    {
                        // Every entity in the definition is visited; anything that is not an
                        // attribute definition casts to null and is skipped.
                        AttributeDefinition attDef =
                            acTrans.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                        if (attDef != null)
                        {
                            AttributeReference attrRef = new AttributeReference();
                            // Passing the reference's BlockTransform places the attribute relative
                            // to the insertion point and scale of this reference.
                            attrRef.SetAttributeFromBlock(attDef, acBlkRef.BlockTransform);

                            // Set attribute value based on tag
                            if (attDef.Tag.ToUpper() == "NUMBER")
                            {
                                // The tag is compared in upper case, so "Number" or "number" also
                                // match; other attributes keep the default text from their
                                // definition.
                                attrRef.TextString = inverterNumber;
                            }

                            // Each attribute is appended to the reference and then registered with
                            // the transaction, in the same order used for the reference itself.
                            acBlkRef.AttributeCollection.AppendAttribute(attrRef);
                            acTrans.AddNewlyCreatedDBObject(attrRef, true);
                        }
                    }

                    // Register with inverter tracking — resolved per call so a missing
                    // handler can't strand a half-built block reference on first use.
                    var docEvents = App.TryGetDocumentEvents();
                    // Returning here disposes the transaction without committing it, so the block
                    // reference, its attributes and any placeholder definition made above are all
                    // rolled back.
                    if (docEvents == null)
                    {
                        mWriter.WriteMessage("\nLeaf: inverter not placed. The document event handler is unavailable, so the inverter could not be registered for homerun routing. Reopen the drawing, or restart AutoCAD if this persists.");
                        return null;
                    }

                    // Registration uses the same transaction as the block reference, and its
                    // result becomes the method's return value.
                    createdInverter = docEvents.AddInverter(acTrans, acBlkRef.Id);

                    // Committing only after registration keeps the new reference and its tracking
                    // record together in one transaction.
                    acTrans.Commit();
                }
            }

            return createdInverter;
        }

        /// <summary>
        /// Creates a simple rectangular placeholder inverter block if the custom block doesn't exist.
        /// </summary>
        private void CreatePlaceholderInverterBlock(BlockTable bt, Transaction tr, string blockName)
        {
            // Create a simple rectangular block definition
            BlockTableRecord btr = new BlockTableRecord();
            // The definition takes the configured style name, so later lookups by that name find
            // it directly.
            btr.Name = blockName;

            // The caller opened the block table for read, so it must be upgraded before a record
            // can be added.
            bt.UpgradeOpen();
            bt.Add(btr);
            // A new definition must be added to the transaction as well as to the table, otherwise
            // it is not kept when the transaction commits.
            tr.AddNewlyCreatedDBObject(btr, true);

            // Add a 100x60 rectangle geometry
            double w = 100;
            double h = 60;

            // Four vertices centred on the origin, (-50,-30), (50,-30), (50,30) and (-50,30), so
            // the insertion point falls at the rectangle's centre.
            Polyline pline = new Polyline(4);
            pline.AddVertexAt(0, new Point2d(-w / 2, -h / 2), 0, 0, 0);
            pline.AddVertexAt(1, new Point2d(w / 2, -h / 2), 0, 0, 0);
            pline.AddVertexAt(2, new Point2d(w / 2, h / 2), 0, 0, 0);
            pline.AddVertexAt(3, new Point2d(-w / 2, h / 2), 0, 0, 0);
            // Closed joins the last vertex back to the first, so only four vertices are needed for
            // all four sides.
            pline.Closed = true;

            btr.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);

            // Add NUMBER attribute
            AttributeDefinition attDef = new AttributeDefinition();
            attDef.Position = new Point3d(0, 0, 0);
            attDef.Tag = "NUMBER";
            attDef.Prompt = "Inverter Number:";
            // "1" is only the definition's default text; each reference overwrites it with its own
            // number.
            attDef.TextString = "1";
            attDef.Height = 10;
            // With MiddleCenter justification the AlignmentPoint controls placement, so both
            // points are set to the origin to centre the text inside the rectangle.
            attDef.Justify = AttachmentPoint.MiddleCenter;
            attDef.AlignmentPoint = new Point3d(0, 0, 0);

            // The attribute definition goes into the block definition, not model space, so each
            // reference gets its own copy through SetAttributeFromBlock.
            btr.AppendEntity(attDef);
            tr.AddNewlyCreatedDBObject(attDef, true);
        }

        #endregion

        #region Multi-Grid PDF Import

        /// <summary>
        /// Groups bridge panels (seq, row, col) by the string they belong to.
        /// Only strings that contain at least one bridge sequence number are returned.
        /// </summary>
        private List<List<(int, int, int)>> GroupBridgePanelsByString(
            List<int> sequences,
            HashSet<int> bridgeSeqs,
            List<(int, int, int)> bridgePanels)
        {
            // Each inner list holds (seq, row, col) tuples for one string, in increasing sequence
            // order.
            var groups = new List<List<(int, int, int)>>();
            // Keyed by sequence number; ToDictionary throws if two bridge panels share a sequence
            // number.
            var panelsBySeq = bridgePanels.ToDictionary(p => p.Item1, p => p);

            // Sequence numbers run from 1 across all strings: with lengths [3, 4], string 1 covers
            // seq 1–3 and string 2 covers seq 4–7.
            int stringStart = 1;
            foreach (int length in sequences)
            {
                // A length of 0 makes stringEnd one less than stringStart, so both loops below are
                // skipped and the start does not advance.
                int stringEnd = stringStart + length - 1;

                bool touchesBridge = false;
                // A single bridge sequence number anywhere in the range is enough to mark the
                // whole string.
                for (int seq = stringStart; seq <= stringEnd; seq++)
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
                    // Walking the range in order gives the group sequence order; sequences with no
                    // entry in bridgePanels are left out.
                    for (int seq = stringStart; seq <= stringEnd; seq++)
                    {
                        if (panelsBySeq.TryGetValue(seq, out var panel))
                        {
                            group.Add(panel);
                        }
                    }

                    // A string that touches a bridge but has no panels in bridgePanels adds no
                    // group.
                    if (group.Count > 0)
                    {
                        groups.Add(group);
                    }
                }

                stringStart += length;
            }

            return groups;
        }

        /// <summary>
        /// Splits a merged multi-grid matrix into one matrix per sub-grid.
        /// Without sub-grid metadata the whole matrix is returned with id -1.
        /// </summary>
        private List<(int, MatrixJson)> SplitMergedGridIntoSubGrids(MatrixJson mergedJson)
        {
            var result = new List<(int, MatrixJson)>();

            // Without sub-grid metadata the input matrix itself comes back, not a copy, tagged
            // with id -1.
            if (mergedJson.SubGrids == null || mergedJson.SubGrids.Count == 0)
            {
                result.Add((-1, mergedJson));
                return result;
            }

            // Both totals are needed to flip PDF coordinates; the column total is read from the
            // first row only.
            int totalRows = mergedJson.Rows.Count;
            int totalCols = mergedJson.Rows.Count > 0 ? mergedJson.Rows[0].Panels.Count : 0;

            // Result entries follow the order of SubGrids, each paired with its sub-grid id.
            foreach (SubGridInfo subGrid in mergedJson.SubGrids)
            {
                // Prefer the explicit cell list; fall back to the bounding box
                MatrixJson extracted = subGrid.Cells != null && subGrid.Cells.Count > 0
                    ? ExtractSubGridByCells(mergedJson, subGrid, totalRows, totalCols)
                    : ExtractSubGridByBoundingBox(mergedJson, subGrid, totalRows, totalCols);

                if (extracted != null)
                {
                    result.Add((subGrid.Id, extracted));
                }
            }

            return result;
        }

        /// <summary>
        /// Extracts a sub-grid from its explicit cell list. Cells are given in PDF
        /// orientation, so both axes are flipped into matrix indices. Positions inside
        /// the bounding box that don't belong to the sub-grid become empty panels.
        /// </summary>
        private MatrixJson ExtractSubGridByCells(MatrixJson mergedJson, SubGridInfo subGrid,
            int totalRows, int totalCols)
        {
            var cells = new HashSet<(int, int)>();
            foreach (int[] cell in subGrid.Cells)
            {
                // Both axes are flipped: with 10 rows and 8 columns, PDF cell [0, 0] becomes
                // matrix cell (9, 7), and [2, 1] becomes (7, 6).
                cells.Add((totalRows - 1 - cell[0], totalCols - 1 - cell[1]));
            }

            // The flipped cells' bounding box sets the output's extent; the caller only uses this
            // path when Cells is non-empty, so Min and Max have values.
            int minRow = cells.Min(p => p.Item1);
            int maxRow = cells.Max(p => p.Item1);
            int minCol = cells.Min(p => p.Item2);
            int maxCol = cells.Max(p => p.Item2);

            // Sequences refers to the merged matrix's own list, not a copy, and the grid-break,
            // sub-grid and bridge fields are cleared so the result is treated as a plain single
            // grid.
            var subJson = new MatrixJson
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

            for (int rowIndex = minRow; rowIndex <= maxRow; rowIndex++)
            {
                // Bounds checks skip any flipped index that falls outside the merged matrix
                // instead of throwing.
                if (rowIndex < 0 || rowIndex >= mergedJson.Rows.Count)
                    continue;

                PanelRowJson sourceRow = mergedJson.Rows[rowIndex];
                var row = new PanelRowJson { Panels = new List<PanelJson>() };

                for (int colIndex = minCol; colIndex <= maxCol; colIndex++)
                {
                    if (colIndex < 0 || colIndex >= sourceRow.Panels.Count)
                        continue;

                    PanelJson source = sourceRow.Panels[colIndex];
                    // Cells listed for this sub-grid are copied into new PanelJson objects, so
                    // later renumbering of the sub-grid leaves the merged matrix alone.
                    if (cells.Contains((rowIndex, colIndex)))
                    {
                        row.Panels.Add(new PanelJson
                        {
                            Code = source.Code,
                            Id = source.Id,
                            Seq = source.Seq,
                            InverterId = source.InverterId,
                            StringInputNumber = source.StringInputNumber
                        });
                    }
                    else
                    {
                        // Positions inside the bounding box that belong elsewhere become empty
                        // placeholders: code 0, no id, seq 0, inverter -1, so CountPanels and
                        // later passes ignore them.
                        row.Panels.Add(new PanelJson
                        {
                            Code = 0,
                            Id = "",
                            Seq = 0,
                            InverterId = -1,
                            StringInputNumber = 0
                        });
                    }
                }

                // Each row in range is added even when it is made up entirely of placeholders,
                // keeping the row count equal to the bounding box height.
                subJson.Rows.Add(row);
            }

            return subJson;
        }

        /// <summary>
        /// Extracts a sub-grid from its row/column bounds (PDF orientation, flipped
        /// into matrix indices and clamped to the matrix).
        /// </summary>
        private MatrixJson ExtractSubGridByBoundingBox(MatrixJson mergedJson, SubGridInfo subGrid,
            int totalRows, int totalCols)
        {
            var subJson = new MatrixJson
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

            // Bounds are inclusive and flipped, so the PDF end row gives the first matrix row:
            // with 10 rows, RowStart 2 and RowEnd 4 give matrix rows 5 to 7; results are clamped
            // to the matrix.
            int firstRow = Math.Max(0, totalRows - 1 - subGrid.RowEnd);
            int lastRow = Math.Min(totalRows - 1, totalRows - 1 - subGrid.RowStart);
            int firstCol = Math.Max(0, totalCols - 1 - subGrid.ColEnd);
            int lastCol = Math.Min(totalCols - 1, totalCols - 1 - subGrid.ColStart);

            for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
            {
                // Clamping already keeps rows in range; this check also covers an empty matrix,
                // where lastRow is -1.
                if (rowIndex < 0 || rowIndex >= mergedJson.Rows.Count)
                    continue;

                PanelRowJson sourceRow = mergedJson.Rows[rowIndex];
                var row = new PanelRowJson { Panels = new List<PanelJson>() };

                for (int colIndex = firstCol; colIndex <= lastCol; colIndex++)
                {
                    // Rows shorter than the first row are cut off here rather than throwing.
                    if (colIndex < 0 || colIndex >= sourceRow.Panels.Count)
                        continue;

                    PanelJson source = sourceRow.Panels[colIndex];
                    // Unlike the cell-list path, every panel inside the box is copied, including
                    // any that lie in the box but are not part of this sub-grid.
                    row.Panels.Add(new PanelJson
                    {
                        Code = source.Code,
                        Id = source.Id,
                        Seq = source.Seq,
                        InverterId = source.InverterId,
                        StringInputNumber = source.StringInputNumber
                    });
                }

                subJson.Rows.Add(row);
            }

            return subJson;
        }

        /// <summary>
        /// Finds the sequence numbers of every string that touches a bridge connection
        /// between sub-grids.
        /// </summary>
        private HashSet<int> IdentifyBridgeStringSeqs(MatrixJson mergedJson)
        {
            var bridgeSeqs = new HashSet<int>();
            // With no bridge connections the set is empty, and each caller's bridge handling then
            // finds nothing to do.
            if (mergedJson.BridgeConnections == null || mergedJson.BridgeConnections.Count == 0)
            {
                return bridgeSeqs;
            }

            // Map matrix cell -> sequence number of the panel there
            var seqByCell = new Dictionary<(int, int), int>();
            // Only real panels (code 1) with a sequence number are mapped, so empty cells and
            // unsequenced panels cannot serve as bridge endpoints.
            for (int rowIndex = 0; rowIndex < mergedJson.Rows.Count; rowIndex++)
            {
                for (int colIndex = 0; colIndex < mergedJson.Rows[rowIndex].Panels.Count; colIndex++)
                {
                    PanelJson panel = mergedJson.Rows[rowIndex].Panels[colIndex];
                    if (panel.Code == 1 && panel.Seq > 0)
                    {
                        seqByCell[(rowIndex, colIndex)] = panel.Seq;
                    }
                }
            }

            foreach (BridgeConnection bridge in mergedJson.BridgeConnections)
            {
                // The same totals as in SplitMergedGridIntoSubGrids, used to flip each endpoint
                // into matrix indices.
                int totalRows = mergedJson.Rows.Count;
                int totalCols = mergedJson.Rows.Count > 0 ? mergedJson.Rows[0].Panels.Count : 0;

                // Bridge endpoints are in PDF orientation
                seqByCell.TryGetValue(
                    (totalRows - 1 - bridge.FromRow, totalCols - 1 - bridge.FromCol), out int fromSeq);
                seqByCell.TryGetValue(
                    (totalRows - 1 - bridge.ToRow, totalCols - 1 - bridge.ToCol), out int toSeq);

                // Both ends must land on sequenced panels; otherwise the bridge adds nothing.
                if (fromSeq == 0 || toSeq == 0)
                    continue;

                // Each string that holds either endpoint is added whole: with lengths [3, 4],
                // fromSeq 2 and toSeq 6, strings 1 and 2 both qualify and the set becomes {1..7}.
                int stringStart = 1;
                foreach (int length in mergedJson.Sequences)
                {
                    int stringEnd = stringStart + length - 1;
                    bool holdsFrom = fromSeq >= stringStart && fromSeq <= stringEnd;
                    bool holdsTo = toSeq >= stringStart && toSeq <= stringEnd;

                    if (holdsFrom || holdsTo)
                    {
                        for (int seq = stringStart; seq <= stringEnd; seq++)
                        {
                            bridgeSeqs.Add(seq);
                        }
                    }

                    stringStart += length;
                }
            }

            return bridgeSeqs;
        }

        /// <summary>
        /// Builds a single-row matrix for each bridge string, with its panels ordered
        /// by sequence and renumbered from 1.
        /// </summary>
        private List<MatrixJson> ExtractBridgeStrings(MatrixJson mergedJson, HashSet<int> bridgeSeqs,
            Dictionary<int, (int, MatrixJson)> matchedSubGrids)
        {
            var bridgeJsons = new List<MatrixJson>();
            // With no bridge sequence numbers there are no bridge strings to build.
            if (bridgeSeqs.Count == 0)
            {
                return bridgeJsons;
            }

            // Strings are found with the same range walk over Sequences, so an entry here is a
            // whole string that touches a bridge.
            var bridgeStrings = new List<List<(int, int, int)>>();
            int stringStart = 1;
            foreach (int length in mergedJson.Sequences)
            {
                int stringEnd = stringStart + length - 1;

                bool touchesBridge = false;
                for (int seq = stringStart; seq <= stringEnd; seq++)
                {
                    if (bridgeSeqs.Contains(seq))
                    {
                        touchesBridge = true;
                        break;
                    }
                }

                if (touchesBridge)
                {
                    var stringPanels = new List<(int, int, int)>();
                    // The whole merged matrix is scanned row by row for panels whose sequence
                    // falls in this string's range.
                    for (int rowIndex = 0; rowIndex < mergedJson.Rows.Count; rowIndex++)
                    {
                        for (int colIndex = 0; colIndex < mergedJson.Rows[rowIndex].Panels.Count; colIndex++)
                        {
                            PanelJson panel = mergedJson.Rows[rowIndex].Panels[colIndex];
                            if (panel.Code == 1 && panel.Seq >= stringStart && panel.Seq <= stringEnd)
                            {
                                stringPanels.Add((panel.Seq, rowIndex, colIndex));
                            }
                        }
                    }

                    // The row-major scan order does not follow the string, so sorting by sequence
                    // restores the string order.
                    stringPanels.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                    bridgeStrings.Add(stringPanels);
                }

                stringStart += length;
            }

            foreach (var stringPanels in bridgeStrings)
            {
                // A bridge string with no code-1 panels in its range produces no matrix.
                if (stringPanels.Count == 0)
                    continue;

                // Every bridge matrix uses the same "_bridge" name suffix; Sequences holds one
                // string spanning the whole row, and Modify carries the panel count.
                var bridgeJson = new MatrixJson
                {
                    Dwgname = mergedJson.Dwgname + "_bridge",
                    Sequences = new List<int> { stringPanels.Count },
                    Modify = new List<int> { stringPanels.Count, 0 },
                    GridBreakRows = null,
                    GridBreakCols = null,
                    SubGrids = null,
                    BridgeConnections = null,
                    Rows = new List<PanelRowJson>()
                };

                var row = new PanelRowJson { Panels = new List<PanelJson>() };
                int nextSeq = 1;
                // The tuple's row and column point back to the source panel; its old sequence
                // number is dropped.
                foreach (var (_, rowIndex, colIndex) in stringPanels)
                {
                    PanelJson source = mergedJson.Rows[rowIndex].Panels[colIndex];
                    // Panels are renumbered from 1 in string order, so seqs 4–7 become 1–4; only
                    // code, id and the new sequence are set on the copy.
                    row.Panels.Add(new PanelJson { Code = 1, Id = source.Id, Seq = nextSeq++ });
                }

                bridgeJson.Rows.Add(row);
                bridgeJsons.Add(bridgeJson);
            }

            return bridgeJsons;
        }

        /// <summary>
        /// Clears bridge panels from each sub-grid and renumbers the strings that remain
        /// entirely within it, so each sub-grid's sequences start again from 1.
        /// </summary>
        private void RemoveBridgePanelsFromSubGrids(List<(int, MatrixJson)> subGridJsons,
            HashSet<int> bridgeSeqs, List<int> originalSequences)
        {
            // Each sub-grid matrix is changed in place; its id is not used here.
            foreach (var (_, subJson) in subGridJsons)
            {
                // Sequence numbers of this sub-grid's own panels
                var localSeqs = new HashSet<int>();
                foreach (PanelRowJson row in subJson.Rows)
                {
                    foreach (PanelJson panel in row.Panels)
                    {
                        if (panel.Code == 1 && panel.Seq > 0 && !bridgeSeqs.Contains(panel.Seq))
                        {
                            localSeqs.Add(panel.Seq);
                        }
                    }
                }

                // Bridge panels are handled separately
                foreach (PanelRowJson row in subJson.Rows)
                {
                    foreach (PanelJson panel in row.Panels)
                    {
                        // Cleared panels keep code 1, so they still count as real panels; only
                        // their sequence number is removed.
                        if (panel.Code == 1 && bridgeSeqs.Contains(panel.Seq))
                        {
                            panel.Seq = 0;
                        }
                    }
                }

                // Keep strings that lie in this sub-grid and don't touch a bridge
                var keptStrings = new List<(int, int, int)>();
                int stringStart = 1;
                foreach (int length in originalSequences)
                {
                    int stringEnd = stringStart + length - 1;

                    bool hasLocal = false;
                    bool hasBridge = false;
                    for (int seq = stringStart; seq <= stringEnd; seq++)
                    {
                        if (localSeqs.Contains(seq))
                            hasLocal = true;
                        if (bridgeSeqs.Contains(seq))
                            hasBridge = true;
                    }

                    // A string is kept if any of its panels lie in this sub-grid and none of its
                    // sequences are bridge sequences; its full original length is kept even if
                    // part of it lies elsewhere.
                    if (hasLocal && !hasBridge)
                    {
                        keptStrings.Add((stringStart, stringEnd, length));
                    }

                    stringStart += length;
                }

                // Kept strings are packed from 1 in their original order: with lengths [3, 4, 2]
                // and strings 2 and 3 kept, seqs 4–7 become 1–4, seqs 8–9 become 5–6, and
                // Sequences becomes [4, 2].
                var newSequences = new List<int>();
                int nextSeq = 1;
                foreach (var (start, end, length) in keptStrings)
                {
                    newSequences.Add(length);

                    foreach (PanelRowJson row in subJson.Rows)
                    {
                        foreach (PanelJson panel in row.Panels)
                        {
                            if (panel.Code == 1 && panel.Seq >= start && panel.Seq <= end)
                            {
                                // nextSeq never exceeds the current string's start, so renumbered
                                // values stay below every later string's range and are never
                                // renumbered twice.
                                panel.Seq = nextSeq + (panel.Seq - start);
                            }
                        }
                    }

                    nextSeq += length;
                }

                // The list is replaced rather than modified, so the Sequences list this sub-grid
                // shares with the merged matrix stays unchanged.
                subJson.Sequences = newSequences;
            }
        }

        /// <summary>
        /// Lays the PDF stringing solution onto the drawing's panel matrix. Panel codes and
        /// ids come from the drawing; sequence, inverter and string input come from the PDF.
        /// </summary>
        private MatrixJson MergePdfSolutionWithPanelGroup(MatrixJson autocadJson, MatrixJson pdfJson,
            PanelMatrixAlignment alignment)
        {
            // Without an alignment no merge happens and the caller receives null.
            if (alignment == null)
            {
                return null;
            }

            // The drawing supplies the name and shape; sequence lengths, modify values, grid
            // breaks and bridges come from the PDF.
            var merged = new MatrixJson
            {
                Dwgname = autocadJson.Dwgname,
                Sequences = pdfJson.Sequences ?? new List<int>(),
                Modify = pdfJson.Modify ?? new List<int> { 0, 0 },
                GridBreakRows = pdfJson.GridBreakRows,
                GridBreakCols = pdfJson.GridBreakCols,
                // Sub-grid cells only line up when the matrices match exactly
                SubGrids = alignment.Exact ? pdfJson.SubGrids : null,
                BridgeConnections = pdfJson.BridgeConnections,
                Rows = new List<PanelRowJson>()
            };

            // The output has the same rows and columns as the drawing matrix, whatever the PDF
            // matrix's size.
            for (int rowIndex = 0; rowIndex < autocadJson.Rows.Count; rowIndex++)
            {
                var row = new PanelRowJson { Panels = new List<PanelJson>() };

                for (int colIndex = 0; colIndex < autocadJson.Rows[rowIndex].Panels.Count; colIndex++)
                {
                    PanelJson drawingPanel = autocadJson.Rows[rowIndex].Panels[colIndex];
                    // Cells with no PDF counterpart keep the default values of a new PanelJson for
                    // sequence, inverter and string input.
                    var pdfPanel = new PanelJson();

                    // An exact alignment reads the PDF matrix at the same row and column as the
                    // drawing.
                    if (alignment.Exact)
                    {
                        pdfPanel = pdfJson.Rows[rowIndex].Panels[colIndex];
                    }
                    else if (rowIndex >= alignment.AutocadRowOffset
                        && rowIndex < alignment.AutocadRowOffset + alignment.Rows
                        && colIndex >= alignment.AutocadColOffset
                        && colIndex < alignment.AutocadColOffset + alignment.Cols)
                    {
                        // Inside the alignment window, drawing indices are translated to PDF
                        // indices by PanelMatrixMatcher; only the column is bounds-checked against
                        // the PDF row below.
                        int pdfRow = PanelMatrixMatcher.MapPdfRow(alignment, rowIndex);
                        int pdfCol = PanelMatrixMatcher.MapPdfCol(alignment, colIndex);
                        if (pdfCol < pdfJson.Rows[pdfRow].Panels.Count)
                        {
                            pdfPanel = pdfJson.Rows[pdfRow].Panels[pdfCol];
                        }
                    }

                    // Code and id come from the drawing panel; sequence, inverter and string input
                    // come from the PDF panel or its defaults.
                    row.Panels.Add(new PanelJson
                    {
                        Code = drawingPanel.Code,
                        Id = drawingPanel.Id,
                        Seq = pdfPanel.Seq,
                        InverterId = pdfPanel.InverterId,
                        StringInputNumber = pdfPanel.StringInputNumber
                    });
                }

                merged.Rows.Add(row);
            }

            return merged;
        }

        /// <summary>
        /// Counts the real panels (code 1) in a matrix.
        /// </summary>
        private int CountPanels(MatrixJson json)
        {
            // A null matrix or null row list counts as zero panels.
            if (json?.Rows == null)
            {
                return 0;
            }

            // Only code 1 counts, so empty placeholders are excluded; a row whose panel list is
            // null adds 0.
            return json.Rows.Sum(row => row.Panels?.Count(p => p.Code == 1) ?? 0);
        }

        // Pre-solved multi-grid buckets, keyed by drawing path, so the "Merged" mode that
        // follows can reuse the per-grid results instead of re-solving (and so the per-grid
        // overlay exports can be emitted from the same buckets).
        private static readonly ConcurrentDictionary<string, PreSolvedEntry> _preSolvedCache =
            new ConcurrentDictionary<string, PreSolvedEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Writes an initial-flow message to the editor mWriter, if there is one.
        /// </summary>
        private void TryWriteFlowMessage(string msg) => mWriter?.WriteMessage(msg);

        /// <summary>
        /// Writes an initial-flow message to the editor mWriter.
        /// </summary>
        private void WriteFlowMessage(string msg) => mWriter.WriteMessage(msg);

        /// <summary>
        /// Writes an initial-flow message to the editor mWriter.
        /// </summary>
        private void WriteStepMessage(string msg) => mWriter.WriteMessage(msg);

        /// <summary>
        /// Creates a batch stringing session seeded from the wizard's shared string-block
        /// ids, so a panel that already carries String #N text (from an earlier run or an
        /// imported JSON) is removed and recreated by its sequence number instead of
        /// accumulating a duplicate layer on top.
        /// </summary>
        private BatchStringingSession BeginWizardStringingSession(ref StringingBlockWizard wizard)
        {
            // The session is opened on this command's database before the shared block ids are
            // copied onto it.
            var s = BatchStringingSession.Begin(mDb);
            // The start and end block ids come from the wizard; the wizard is passed by reference
            // but is only read here.
            s.StartBlockId = wizard.sharedStartBlockId;
            s.EndBlockId = wizard.sharedEndBlockId;
            // The caller receives the session with both block ids already set.
            return s;
        }

        #endregion
    }
}
