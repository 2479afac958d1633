/*
 * Provides AutoCAD commands that edit string polylines and start a SolarEdge PDF import.
 * STRINGREBUILD matches each string polyline's vertices to nearby panels through a spatial index
 * and rewrites the panel handle list kept in the polyline's "LEAF" xdata. FLIPSTRING reverses a
 * string: it swaps the positions of its two end blocks, shifts the circuit text, and reverses the
 * panel list. Both import commands first run a shared check that can stop the import, then sync
 * settings, set the installation design and pass a PDF path to ImportSolarEdgePdfFromPath. Static
 * helpers test blocks for panel-group membership and turn a parsed PDF into one result object with
 * strings numbered straight through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;


using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using ColorMode = Autodesk.AutoCAD.Colors.ColorMode;
using ObteVio.Electrical;
using ObteVio.Electrical.Result;
using ObteVio.Physics;
using ObteVio.Physics.Types;
using Test1;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Runs inside a telemetry scope. Any exception is logged, summarized on the command line
        /// and not rethrown, and the transaction is disposed without a commit, so a failure part
        /// way through leaves no string changed.
        /// </summary>
        [CommandMethod("STRINGREBUILD", CommandFlags.Session)]
        public void RebuildStringPanelAssociations()
        {
            using (var scope = Test1.Telemetry.Telemetry.BeginCommandScope("STRINGREBUILD"))
            {
                try
                {
                    var selectionOptions = new SelectionPromptOptions();
                    // Adding the ALL keyword lets the prompt return a Keyword status instead of a
                    // selection.
                    selectionOptions.MessageForAdding = "\nSelect strings to rebuild or type ALL (or Enter for all): ";
                    selectionOptions.Keywords.Add("ALL");

                    // The DxfCode.Start filter limits picking to lightweight polylines. Entities
                    // that are not strings can still get through and are dropped later by the
                    // cable type check.
                    TypedValue[] filterList = new TypedValue[] {
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                    };

                    SelectionResult selection = mPrompt.GetSelection(selectionOptions, filterList);
                    List<ObjectId> stringIds = new List<ObjectId>();

                    // A cancel returns before any transaction starts, so the drawing is untouched.
                    if (selection.Status == PromptResultStatus.Cancel)
                    {
                        mWriter.WriteMessage("\nSTRINGREBUILD cancelled.");
                        return;
                    }

                    // Picked polylines are used as they are. Only the ALL keyword or another
                    // status expands the list to every string.
                    if (selection.Status == PromptResultStatus.OK)
                    {
                        stringIds.AddRange(selection.ObjectIds);
                    }
                    else if (selection.Status == PromptResultStatus.Keyword)
                    {
                        var allStrings = GetStrings(true);
                        stringIds.AddRange(allStrings.Select(x => x.mPolylineObjectId));
                    }
                    else
                    {
                        var allStrings = GetStrings(true);
                        stringIds.AddRange(allStrings.Select(x => x.mPolylineObjectId));
                    }

                    // Only failed panel matches count as skipped. Ids that are not polylines or
                    // not String cables are passed over silently and appear in neither count.
                    int stringsRebuilt = 0;
                    int stringsSkipped = 0;
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // The panel index is built once per command and reused for every vertex
                        // lookup of every string in this transaction.
                        var allPanels = GetAllPanelsForSearch(tr);
                        var panelSearchIndex = BuildPanelSearchIndex(allPanels, 1.0);

                        foreach (ObjectId id in stringIds)
                        {
                            // Opened for write because its xdata is replaced below. The cast
                            // yields null for any entity that is not a Polyline.
                            Polyline poly = tr.GetObject(id, OpenMode.ForWrite) as Polyline;
                            if (poly == null)
                            {
                                continue;
                            }

                            Cable cable = CreateCableFromPolyline(poly);
                            if (cable == null || cable.mCableData.mCableType != AppConstants.String)
                            {
                                continue;
                            }

                            // Only vertex positions are copied. Arc bulges between vertices are
                            // not passed to the matcher.
                            List<(double X, double Y)> polyVertices = new List<(double X, double Y)>();
                            for (int i = 0; i < poly.NumberOfVertices; i++)
                            {
                                Point2d point = poly.GetPoint2dAt(i);
                                polyVertices.Add((point.X, point.Y));
                            }

                            List<string> recalculatedHandles;
                            // If the match fails, the string keeps its old panel list and is
                            // counted as skipped.
                            if (!StringRebuildMatch.TryMatch(polyVertices, (x, y) => panelSearchIndex.FindClosest(x, y), out recalculatedHandles))
                            {
                                stringsSkipped++;
                                continue;
                            }

                            // The existing xdata is read first so that fields other than the panel
                            // list are kept when the buffer is rebuilt.
                            CableXData existingXData = new CableXData(poly.GetXDataForApplication("LEAF"));
                            // StringRebuildOrder.Choose gets both the stored and the recalculated
                            // handle lists and returns the list that is saved.
                            recalculatedHandles = StringRebuildOrder.Choose(existingXData.mPanelHandles, recalculatedHandles);

                            existingXData.mPanelHandles = recalculatedHandles;
                            // The panel count is stored as text and kept in step with the list.
                            // For example, 12 handles store "12".
                            existingXData.mNumPanels = recalculatedHandles.Count.ToString();
                            // Assigning XData writes the rebuilt LEAF buffer back to the polyline.
                            poly.XData = existingXData.BuildResultBufferPanels();
                            stringsRebuilt++;
                        }

                        // One commit writes every rebuilt string together.
                        tr.Commit();
                    }

                    // For example, 3 rebuilt and 1 skipped gives "Rebuilt panel associations for 3
                    // string(s); skipped 1".
                    string message = string.Format("Rebuilt panel associations for {0} string(s)", stringsRebuilt);
                    if (stringsSkipped > 0)
                    {
                        message += string.Format("; skipped {0}", stringsSkipped);
                    }

                    mWriter.WriteMessage("\n" + message);
                    CommandOutcomeReporter.Track(CommandOutcome.Success(
                        "STRINGREBUILD",
                        "STRINGREBUILD rebuilt panel associations.",
                        message + ".",
                        new Dictionary<string, int>
                        {
                            { "strings_rebuilt", stringsRebuilt },
                            { "strings_skipped", stringsSkipped }
                        }));
                }
                catch (System.Exception ex)
                {
                    // The summary from the logger is what the user sees. No outcome is tracked on
                    // this path.
                    mWriter.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "BranchCmd.RebuildStringPanelAssociations"));
                }
            }
        }
        /// <summary>
        /// Uses two transactions. The first only resolves the picked polyline, end block or label
        /// to its string polyline. The second does all the edits and commits once at the end.
        /// </summary>
        [CommandMethod("FLIPSTRING", CommandFlags.Session)]
        public void FlipString()
        {
            // 1. Pick
            EntityPickOptions options = new EntityPickOptions
            {
                Message = "\nSelect string to flip (polyline, endpoint, or label): "
            };
            options.RejectMessage = "\nMust be a polyline, block, or text.";
            options.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), true));
            options.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));
            options.AllowedClasses.Add(new AllowedEntityClass(typeof(MText), true));

            EntityPickResult result = mPrompt.GetEntity(options);
            // Any status other than OK ends the command before a transaction starts.
            if (result.Status != PromptResultStatus.OK)
            {
                mWriter.WriteMessage("\nCommand cancelled.");
                return;
            }

            ObjectId selectedStringId = ObjectId.Null;
            // This read-only transaction commits on both paths. It only yields the polyline id
            // used by the editing transaction.
            using (Transaction trResolve = mDb.TransactionManager.StartTransaction())
            {
                Entity pickedEntity = trResolve.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                Cable cableByEntity = ResolveCableFromEntity(trResolve, pickedEntity);

                // A null cable, null cable data or a type other than "String" (compared
                // case-insensitively) stops the command.
                if (cableByEntity == null || cableByEntity.mCableData == null || !cableByEntity.mCableData.mCableType.Equals("String", StringComparison.CurrentCultureIgnoreCase))
                {
                    mWriter.WriteMessage("\nSelected entity is not part of a valid string.");
                    trResolve.Commit();
                    return;
                }

                selectedStringId = cableByEntity.mPolylineObjectId;
                trResolve.Commit();
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    Polyline poly = tr.GetObject(selectedStringId, OpenMode.ForWrite) as Polyline;

                    // Early returns inside the using leave the transaction uncommitted, so
                    // disposing it discards everything.
                    if (poly == null)
                    {
                        mWriter.WriteMessage("\nSelected entity is not a polyline.");
                        return;
                    }

                    CableXData xData = new CableXData(poly.GetXDataForApplication("LEAF"));
                    if (!xData.mValid)
                    {
                        mWriter.WriteMessage("\nSelected polyline is not a valid string.");
                        return;
                    }
                    // 1.5 Safety: no flip when both ends carry 'Along Segment' labels
                    bool isAlongSegment = false;
                    // Each flag is set when the handle at that end names a block reference whose
                    // definition is called "StringStart". The flip is refused only when both ends
                    // match.
                    bool isEndAlongSegment = false;

                    // An empty handle, or one that resolves to ObjectId.Null, leaves the flag
                    // false.
                    if (!string.IsNullOrEmpty(xData.mFromHandle))
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, xData.mFromHandle);
                        if (objId != ObjectId.Null)
                        {
                            BlockReference br = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                if (btr != null && btr.Name == "StringStart") isAlongSegment = true;
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(xData.mToHandle))
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, xData.mToHandle);
                        if (objId != ObjectId.Null)
                        {
                            BlockReference br = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                if (btr != null && btr.Name == "StringStart") isEndAlongSegment = true;
                            }
                        }
                    }

                    if (isAlongSegment && isEndAlongSegment)
                    {
                        mWriter.WriteMessage("\nFlip is not supported for strings with 'Along Segment' labels.");
                        return;
                    }

                    mWriter.WriteMessage("\nFlipping string...");

                    // 2. Swap/Update Labels & Move Endpoints
                    BlockReference fromBr = null;
                    BlockReference toBr = null;

                    // The same handles are resolved again, this time for write, because their
                    // positions may change.
                    if (!string.IsNullOrEmpty(xData.mFromHandle))
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, xData.mFromHandle);
                        if (objId != ObjectId.Null)
                        {
                            fromBr = tr.GetObject(objId, OpenMode.ForWrite) as BlockReference;
                        }
                    }
                    if (!string.IsNullOrEmpty(xData.mToHandle))
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, xData.mToHandle);
                        if (objId != ObjectId.Null)
                        {
                            toBr = tr.GetObject(objId, OpenMode.ForWrite) as BlockReference;
                        }
                    }

                    // Positions and circuit text change only when both end blocks resolve.
                    // Otherwise only the handles are swapped below.
                    if (fromBr != null && toBr != null)
                    {
                        Point3d pFrom = fromBr.Position;
                        Point3d pTo = toBr.Position;

                        // Determine Attributes to move (if At End)
                        BlockTableRecord defFrom = tr.GetObject(fromBr.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        BlockTableRecord defTo = tr.GetObject(toBr.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                        // The end that uses a "StringEnd_" definition sets the text shift. For
                        // example, a StringEnd_ From at (0,0) and a To at (10,0) give move (10,0).
                        // If both are StringEnd_, the From test wins. If neither is, move stays
                        // zero and the text stays put.
                        bool fromIsEnd = (defFrom != null && defFrom.Name.StartsWith("StringEnd_"));
                        bool toIsEnd = (defTo != null && defTo.Name.StartsWith("StringEnd_"));

                        Vector3d move = new Vector3d(0, 0, 0);
                        if (fromIsEnd) move = pTo - pFrom;
                        else if (toIsEnd) move = pFrom - pTo;

                        // Move Positions
                        fromBr.Position = pTo;
                        toBr.Position = pFrom;

                        // Move Circuit Text if present AND if moving
                        if (!string.IsNullOrEmpty(xData.mCircuitTextHandle))
                        {
                            ObjectId cObjId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, xData.mCircuitTextHandle);
                            if (cObjId != ObjectId.Null)
                            {
                                MText cText = tr.GetObject(cObjId, OpenMode.ForWrite) as MText;
                                if (cText != null)
                                {
                                    cText.Location = cText.Location + move;
                                }
                            }
                        }
                    }

                    // Update Handles in XData: after a position swap each handle already names
                    // the block on its new end, so they are swapped only when nothing moved.
                    if (fromBr == null || toBr == null)
                    {
                        string tempText = xData.mFromHandle;
                        xData.mFromHandle = xData.mToHandle;
                        xData.mToHandle = tempText;
                    }

                    // Reverse the panel list:
                    if (xData.mPanelHandles != null && xData.mPanelHandles.Count > 0)
                    {
                        // The panel list is reversed so its order runs from the new start. This
                        // keeps it consistent with the new From end.
                        xData.mPanelHandles.Reverse();
                    }

                    // The rebuilt buffer carries the changed handles and the reversed panel list
                    // back onto the polyline.
                    poly.XData = xData.BuildResultBufferPanels();

                    tr.Commit();
                    mWriter.WriteMessage("\nString flipped successfully.");
                    // The regen comes after the commit, so the display shows the moved blocks and
                    // text.
                    mPrompt.Regen();
                }
                catch (System.Exception ex)
                {
                    // The error text goes to the command line and to telemetry. Abort rolls back
                    // any positions or xdata already changed.
                    mWriter.WriteMessage("\nError flipping string: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.FlipString");
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// Returns true only when the block has an extension dictionary containing a
        /// "LEAF-PANELGROUP" entry. Null arguments, a missing dictionary or any exception while
        /// reading give false.
        /// </summary>
        private static bool HasLeafPanelGroupXRecord(Transaction tr, BlockReference blockRef)
        {
            if (tr == null || blockRef == null || blockRef.ExtensionDictionary == ObjectId.Null)
            {
                return false;
            }

            try
            {
                DBDictionary dict = tr.GetObject(blockRef.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                return dict != null && dict.Contains("LEAF-PANELGROUP");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only valid, unerased block references. The LEAF-PANELGROUP marker is checked
        /// first and accepts on its own. Otherwise the block's layer must equal the given layer
        /// name, compared case-insensitively. A blank layer name leaves the marker as the only way
        /// in, and any exception gives false.
        /// </summary>
        private static bool IsSolarEdgePanelGroupSelectionCandidate(Transaction tr, ObjectId id, string panelGroupLayerName)
        {
            if (!id.IsValid || id.IsErased)
            {
                return false;
            }

            try
            {
                BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blockRef == null)
                {
                    return false;
                }

                if (HasLeafPanelGroupXRecord(tr, blockRef))
                {
                    return true;
                }

                return !string.IsNullOrWhiteSpace(panelGroupLayerName) &&
                       string.Equals(blockRef.Layer, panelGroupLayerName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The converter is disposed when the using block ends, after every value has been copied
        /// into the returned result.
        /// </summary>
        private static SolarEdgePdfParseResult RunSolarEdgePdfParse(string pdfPath)
        {
            using (var converter = new SolarEdgePdfConverter(pdfPath))
            {
                ProgressHelper.Update("Analyzing panel layout and optimizers...");
                string fileName = Path.GetFileNameWithoutExtension(pdfPath);
                // The PDF file name without its extension is passed to the matrix generation.
                List<MatrixJson> pdfJsons = converter.GenerateMatrixJsons(fileName);
                int totalPanels = converter.TotalPanels;
                int totalOptimizers = converter.TotalOptimizers;

                // Tuple deconstruction unpacks the ratio type, its frequency and the panel counts
                // for the 2:1 and 1:1 optimizer ratios.
                var (ratioType, frequency, panelsWith2to1, panelsWith1to1) = converter.DetectOptimizerRatio();

                ProgressHelper.Update("Extracting inverter and string information...");
                bool hasPositionKeywords = converter.HasPositionKeywords;

                Dictionary<int, List<PdfStringInfo>> inverterStrings = converter.InverterStrings;
                List<PdfStringInfo> allStringInfos = converter.AllStringInfos;
                Dictionary<int, RgbColor> inverterPdfColors = converter.InverterPdfColors;

                int continuousCounter = 1;
                // Numbers strings straight through all inverters: inverters by ascending key, then
                // strings by input number. For example, inverter 1 with inputs 1 and 2 gets 1 and
                // 2, and inverter 2 input 1 gets 3. The numbers are written into the PdfStringInfo
                // objects held in InverterStrings.
                foreach (var invPair in inverterStrings.OrderBy(k => k.Key))
                {
                    foreach (var str in invPair.Value.OrderBy(s => s.StringInputNumber))
                    {
                        str.ContinuousNumber = continuousCounter++;
                    }
                }

                return new SolarEdgePdfParseResult
                {
                    PdfJsons = pdfJsons,
                    TotalPanels = totalPanels,
                    TotalOptimizers = totalOptimizers,
                    RatioType = ratioType,
                    Frequency = frequency,
                    PanelsWith2to1 = panelsWith2to1,
                    PanelsWith1to1 = panelsWith1to1,
                    HasPositionKeywords = hasPositionKeywords,
                    InverterStrings = inverterStrings,
                    AllStringInfos = allStringInfos,
                    InverterPdfColors = inverterPdfColors
                };
            }
        }

        /// <summary>
        /// Returns true after printing the reason when the import must stop, and false when it may
        /// go on. It runs two checks: the gate on the count of existing string polylines, then a
        /// count of optimizer symbols on the Optimizers layer.
        /// </summary>
        private bool SolarEdgeImportBlockedByExistingStrings()
        {
            // Refuse the import when the drawing's existing strings do not
            // pass SolarEdgeImportGate.
            Database imprtDb = mDb;
            int existingStrings = ObteVio.Palette.Steps.PaletteDrawingCounts.CountStringPolylines(imprtDb);
            // The gate supplies both the yes-or-no answer and the message for the same string
            // count.
            if (!ObteVio.Palette.Steps.SolarEdgeImportGate.CanStartImport(existingStrings))
            {
                mWriter.WriteMessage("\nSolarEdge import stopped: " +
                    ObteVio.Palette.Steps.SolarEdgeImportGate.GetImportStartMessage(existingStrings) +
                    " Nothing was imported.");
                return true;
            }

            // Optimizer squares or blocks on the Optimizers layer would be
            // doubled by an import, so count those too and refuse up front.
            int imprtOptimizerBlocks = 0;
            // For each closed four-vertex polyline, the list stores its four side lengths.
            // Separately, the code counts block references whose name matches the configured
            // optimizer block.
            List<double[]> imprtOptimizerSquares = new List<double[]>();
            string imprtBlockName = ObteVio.Properties.Settings.Default.OptimizerBlock;

            // The model space scan only reads, so this transaction commits with no changes.
            using (Transaction imprtTr = imprtDb.TransactionManager.StartTransaction())
            {
                BlockTable imprtBt = (BlockTable)imprtTr.GetObject(imprtDb.BlockTableId, OpenMode.ForRead);
                BlockTableRecord imprtMs = (BlockTableRecord)imprtTr.GetObject(
                    imprtBt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId imprtId in imprtMs)
                {
                    if (imprtId.IsNull || !imprtId.IsValid || imprtId.IsErased)
                    {
                        continue;
                    }

                    Entity imprtEnt = imprtTr.GetObject(imprtId, OpenMode.ForRead) as Entity;
                    // Only entities on the "Optimizers" layer, in any letter case, are examined.
                    if (imprtEnt == null || imprtEnt.IsErased ||
                        !string.Equals(imprtEnt.Layer, "Optimizers", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Polyline imprtSquare = imprtEnt as Polyline;
                    // Side k runs from vertex k to vertex (k+1)%4, so the last side closes back to
                    // vertex 0. For example, a 2 by 2 square gives {2,2,2,2}. The continue keeps a
                    // square from also being tested as a block.
                    if (imprtSquare != null && imprtSquare.Closed && imprtSquare.NumberOfVertices == 4)
                    {
                        double[] imprtSides = new double[4];
                        for (int k = 0; k < imprtSides.Length; k++)
                        {
                            int next = (k + 1) % 4;
                            imprtSides[k] = imprtSquare.GetPoint2dAt(k).GetDistanceTo(imprtSquare.GetPoint2dAt(next));
                        }
                        imprtOptimizerSquares.Add(imprtSides);
                        continue;
                    }

                    BlockReference imprtBlock = imprtEnt as BlockReference;
                    // When the optimizer block setting is empty, no block is counted.
                    if (imprtBlock != null && !string.IsNullOrEmpty(imprtBlockName) &&
                        string.Equals(imprtBlock.Name, imprtBlockName, StringComparison.OrdinalIgnoreCase))
                    {
                        imprtOptimizerBlocks++;
                    }
                }

                imprtTr.Commit();
            }

            double imprtSquareSide;
            // CountLegacySymbols decides from the side lengths how many squares count and reports
            // the side length used. The raw block count is passed through CountLegacyBlocks before
            // the two totals are added.
            int imprtOptimizerSymbols = OptimizerStringLink.CountLegacySymbols(imprtOptimizerSquares, out imprtSquareSide);
            imprtOptimizerBlocks = OptimizerStringLink.CountLegacyBlocks(imprtOptimizerBlocks);
            int imprtOptimizers = imprtOptimizerSymbols + imprtOptimizerBlocks;

            // Any positive total stops the import. The message shows the side length to one
            // decimal place.
            if (imprtOptimizers > 0)
            {
                mWriter.WriteMessage(string.Format(
                    "\nSolarEdge import stopped: found {0} optimizer symbol(s) with no strings " +
                    "({1} squares of side {2:0.0}, {3} blocks), which an import would double. " +
                    "Erase them from the Optimizers layer first. Nothing was imported.",
                    imprtOptimizers, imprtOptimizerSymbols, imprtSquareSide, imprtOptimizerBlocks));
                return true;
            }

            return false;
        }
        /// <summary>
        /// The check runs before settings are synced or the design is set, so a refused import
        /// changes nothing.
        /// </summary>
        [CommandMethod("IMPORTSOLAREDGEPDF", CommandFlags.Session)]
        public void ImportSolarEdgePdf()
        {
            if (SolarEdgeImportBlockedByExistingStrings())
            {
                return;
            }

            mDrawingProperties.Default.SyncFromGlobalSettings();

            SetInstallationDesign();

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Select SolarEdge Stringing Report PDF";
            ofd.Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
            ofd.FilterIndex = 1;

            // Set initial directory to Drawings folder
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string dllDirectory = Path.GetDirectoryName(dllPath);
            string drawingsPath = Path.Combine(dllDirectory, "Drawings");
            if (Directory.Exists(drawingsPath))
            {
                ofd.InitialDirectory = drawingsPath;
            }

            // Closing or cancelling the dialog ends the command before any import work.
            if (ofd.ShowDialog() != DialogResult.OK)
            {
                mWriter.WriteMessage("\nCommand cancelled.");
                return;
            }

            ImportSolarEdgePdfFromPath(ofd.FileName);
        }

        /// <summary>SOLAREDGEPDF: SolarEdge PDF import that takes the file
        /// path on the command line instead of a file dialog.</summary>
        [CommandMethod("SOLAREDGEPDF", CommandFlags.Session)]
        public void ImportSolarEdgePdfScripted()
        {
            if (SolarEdgeImportBlockedByExistingStrings())
            {
                return;
            }

            mDrawingProperties.Default.SyncFromGlobalSettings();

            SetInstallationDesign();

            // Reads the path through the active document's editor. AllowSpaces lets a path
            // containing spaces come through as one answer instead of ending at the first space.
            Editor edPdf = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptStringOptions pdfPathOptions = new PromptStringOptions("\nSolarEdge PDF path: ")
            {
                AllowSpaces = true
            };
            PromptResult pdfPathResult = edPdf.GetString(pdfPathOptions);

            if (pdfPathResult.Status != PromptStatus.OK)
            {
                mWriter.WriteMessage("\nSolarEdge PDF import cancelled: no path supplied.");
                return;
            }

            // Strips surrounding whitespace first and then any surrounding double quotes. For
            // example, a reply of  "my report.pdf"  becomes my report.pdf.
            string pdfPathText = (pdfPathResult.StringResult ?? string.Empty).Trim().Trim('"');
            // Rejects a blank path, a file that does not exist, or an extension other than .pdf.
            // The extension check ignores case, so ".PDF" is accepted.
            if (string.IsNullOrWhiteSpace(pdfPathText) || !File.Exists(pdfPathText)
                || !string.Equals(Path.GetExtension(pdfPathText), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                mWriter.WriteMessage("\nSolarEdge PDF import cancelled: supply an existing .pdf file.");
                return;
            }

            // From here both commands follow the same import path with a checked file path.
            ImportSolarEdgePdfFromPath(pdfPathText);
        }
    }
}
