/*
 * Refreshes, builds and solves the header blocks of panel groups in a drawing.
 * UpdateAllGroupHeaders scans model space twice. The first pass collects panel handles already
 * referenced by string polylines. The second rewrites the Name and Detail attributes of each
 * panel-group block reference whose Xrecord JSON gives a panel count and none of whose panels is
 * strung. CreatePanelGroupBlock unites the panel outlines into one region, traces its edges into
 * an anonymous block with two attribute definitions, and inserts a reference. Two per-solve flags,
 * reset at the start of PanelGroupsSolveAsync, make ShouldContinueAfterInvalidPanelGroup prompt at
 * most once per solve. PanelGroupsSolveAsync runs the string-length, routing, layout and gap
 * passes in a fixed order.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Test1.Telemetry;
using Color = Autodesk.AutoCAD.Colors.Color;
using Edge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;
using Exception = System.Exception;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        // ================================================================
        // UpdateAllGroupHeaders
        // Called after cable calculation to refresh header text ratios.
        // ================================================================
        public void UpdateAllGroupHeaders()
        {
            // A zero or negative string length gives no count to show, so this returns before any
            // transaction is opened and nothing is changed.
            if (mSettings.NumPanelsInSequence <= 0) return;

            string pgLayer = mSettings.PanelGroupLayer;
            string strLayer = mSettings.StringLayer;

            // One transaction covers both passes, and attribute edits persist only through the
            // Commit at the end. An exception escaping the per-group try leaves the transaction
            // disposed without a commit.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTableRecord msModel = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);

                // Build string exclusion set — only actual string polylines, not panel groups
                var strungPanelHandles = new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);
                // First pass: only polylines on the string layer whose XData parses as a valid
                // String record add handles. The set ignores letter case, so handles that differ
                // only in case count once.
                foreach (ObjectId objId in msModel)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    Polyline poly = ent as Polyline;
                    // The poly null test runs first, so ent.Layer is never read when the object is
                    // not a Polyline or not an Entity.
                    if (poly == null || ent.Layer != strLayer) continue;
                    ResultBuffer xData = poly.GetXDataForApplication(AppConstants.LeafAppName);
                    if (xData == null) continue;
                    CableXData cxd = new CableXData(xData);
                    if (!cxd.mValid || cxd.mWhich != AppConstants.String || cxd.mPanelHandles == null) continue;
                    foreach (string handle in cxd.mPanelHandles)
                        strungPanelHandles.Add(handle);
                }

                // Second pass: only block references on the panel-group layer are considered, and
                // each one is either skipped or has its header attributes rewritten.
                foreach (ObjectId objId in msModel)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    BlockReference br = ent as BlockReference;
                    if (br == null) continue;
                    if (ent.Layer != pgLayer) continue;

                    int numPanels = 0;
                    List<string> handles = null;

                    try
                    {
                        // Read group data from Extension Dictionary XRecord
                        ObjectId brExtDictId = br.ExtensionDictionary;
                        if (brExtDictId == ObjectId.Null)
                        {
                            // Block has no extension dictionary — skip cleanly (no exception)
                            continue;
                        }
                        DBDictionary extDict = tr.GetObject(brExtDictId, OpenMode.ForRead) as DBDictionary;
                        // A missing key, a non-Xrecord object, empty data or fewer than two typed
                        // values each skip the group silently; only thrown exceptions are logged.
                        if (!extDict.Contains(AppConstants.PanelGroupXRecordKey)) continue;
                        ObjectId xrecId = extDict.GetAt(AppConstants.PanelGroupXRecordKey);
                        Xrecord xrec = tr.GetObject(xrecId, OpenMode.ForRead) as Xrecord;
                        if (xrec == null) continue;
                        ResultBuffer groupXData = xrec.Data;
                        if (groupXData == null) continue;
                        TypedValue[] groupXDataArray = groupXData.AsArray();
                        // Two chunked strings are read in order, version then JSON. The index is
                        // passed by ref, so the second read starts where the first ended; this is
                        // why at least two values are required.
                        if (groupXDataArray == null || groupXDataArray.Length < 2) continue;
                        int groupXDataIndex = 0;
                        BranchCmdCore.ReadChunkedStringPublic(groupXDataArray, ref groupXDataIndex); // version (unused)
                        string pgJson = BranchCmdCore.ReadChunkedStringPublic(groupXDataArray, ref groupXDataIndex);
                        // Malformed JSON throws and lands in the catch below. JSON that
                        // deserializes to null skips the group.
                        PanelGroupJson panelGroupJson = JsonConvert.DeserializeObject<PanelGroupJson>(pgJson);
                        if (panelGroupJson == null) continue;
                        // Suppressed groups get a zero count, which the check after the try turns
                        // into a skip, so their attributes keep their current text.
                        if (BranchCmdCore.ShouldSuppressPanelGroupHeaderLabels(panelGroupJson))
                        {
                            numPanels = 0;
                            handles = null;
                        }
                        else
                        {
                            // Once a group has an assigned string length, its header keeps that explicit
                            // module-slot count; unstrung groups count assigned panel handles.
                            numPanels = panelGroupJson.ModuleSlots > 0
                                ? panelGroupJson.ModuleSlots
                                : (panelGroupJson.PanelHandlesList?.Count ?? 0);
                            handles = panelGroupJson.PanelHandlesList;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure for one group is written out (only when mWriter is set) and
                        // that group is skipped. The remaining groups are still processed and the
                        // transaction still commits.
                        mWriter?.WriteMessage("\n[BranchCmd:UpdateStringDetails] Skipped panel group " +
                            br.Handle.ToString() + ": XRecord parse failed: " +
                            ex.GetType().Name + ": " + ex.Message + "\n");
                        continue;
                    }

                    if (numPanels == 0) continue;
                    // If any one panel of the group is already in a string, the whole group is
                    // excluded, so headers of strung groups are left as they are.
                    if (handles != null && handles.Any(h => strungPanelHandles.Contains(h))) continue;

                    // Get panel type remainder label
                    string[] lines = findRemainder(numPanels).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string remainderLabel = lines[0];
                    string detailLabel = lines.Length > 1 ? lines[1] : "";

                    // Update each AttributeReference
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (attRef == null) continue;

                        if (attRef.Tag == AppConstants.AttributeTags.Name)
                        {
                            // Preserve existing name, update count and ratio
                            string currentText = attRef.TextString;
                            // The name is the text before the first '['. Example: "Row A [12] : x"
                            // keeps "Row A". When there is no '[' or it sits at index 0, the whole
                            // current text is kept.
                            int bracketIdx = currentText.IndexOf('[');
                            string namePart = bracketIdx > 0
                                ? currentText.Substring(0, bracketIdx).Trim()
                                : currentText;
                            // Attributes were opened ForRead. Only those whose tag matches are
                            // upgraded, so other attributes stay read-only.
                            attRef.UpgradeOpen();
                            attRef.TextString = string.Format(
                                AppConstants.DisplayFormats.HeaderNameFormat,
                                namePart, numPanels, remainderLabel);
                        }
                        else if (attRef.Tag == AppConstants.AttributeTags.Detail)
                        {
                            attRef.UpgradeOpen();
                            attRef.TextString = detailLabel;
                        }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Searches outward from panelCount in steps of 1 up to stringLen, looking for the nearest
        /// smaller count above zero and the nearest larger count for which StringComboFunc reports
        /// a nonzero string count in its second row. Each direction stops at its first hit, and the
        /// loop ends once both are found. If neither is found within stringLen steps, only the
        /// heading line is returned.
        /// </summary>
        private static string GetUnstringableHint(int stringLen, int panelCount)
        {
            int? fewerPanels = null, morePanels = null;
            for (int diff = 1; diff <= stringLen; diff++)
            {
                // panelCount - diff > 0 keeps zero and negative counts out of the calculator.
                if (!fewerPanels.HasValue && panelCount - diff > 0)
                {
                    var combo = BranchCmdCore.StringComboCalculator.StringComboFunc(stringLen, panelCount - diff);
                    if (combo[1][0] > 0 || combo[1][1] > 0)
                        fewerPanels = panelCount - diff;
                }
                if (!morePanels.HasValue)
                {
                    var combo = BranchCmdCore.StringComboCalculator.StringComboFunc(stringLen, panelCount + diff);
                    if (combo[1][0] > 0 || combo[1][1] > 0)
                        morePanels = panelCount + diff;
                }
                if (fewerPanels.HasValue && morePanels.HasValue) break;
            }

            string hint = "To make this group stringable:";
            if (fewerPanels.HasValue)
                hint += string.Format("\n  • Remove {0} panel(s) to get {1}", panelCount - fewerPanels.Value, fewerPanels.Value);
            if (morePanels.HasValue)
                hint += string.Format("\n  • Add {0} panel(s) to get {1}", morePanels.Value - panelCount, morePanels.Value);
            return hint;
        }

        // The dialog only pops up once per solve, for the FIRST unstringable group
        // encountered; later unstringable groups are skipped with a command-line note.
        private void ResetInvalidPanelGroupPromptForSolve()
        {
            // No prompt has been shown yet, and continuing is the default, so a solve that meets
            // no invalid group is never stopped by these flags.
            _invalidPanelGroupPromptShownThisSolve = false;
            _continueAfterInvalidPanelGroupThisSolve = true;
        }

        /// <summary>
        /// The first call in a solve prompts the user (or takes the automation path) and stores the
        /// answer. Later calls only print a note and return the stored answer. prompted is true
        /// only on the call that took the prompt or automation path.
        /// </summary>
        private bool ShouldContinueAfterInvalidPanelGroup(
            PanelGroupData pgdata,
            int panelCount,
            int stringLen,
            bool cancelStyle,
            out bool prompted)
        {
            prompted = false;
            // The group name falls back to the handle, and to an empty string when pgdata is null.
            string groupName = !string.IsNullOrWhiteSpace(pgdata?.name) ? pgdata.name : (pgdata?.handle ?? "");

            if (_invalidPanelGroupPromptShownThisSolve)
            {
                mWriter?.WriteMessage(
                    string.Format("\nInvalid Panel Group: skipped \"{0}\" ({1} panels). ", groupName, panelCount) +
                    string.Format("No combination of {0}s and {1}s can string this group.", stringLen, stringLen - 1));
                return _continueAfterInvalidPanelGroupThisSolve;
            }

            // Both flags are set before the dialog opens, so every later invalid group in this
            // solve takes the note-only branch above. The progress display is closed before the
            // message box is shown.
            _invalidPanelGroupPromptShownThisSolve = true;
            prompted = true;
            ProgressHelper.Close();

            string hint = GetUnstringableHint(stringLen, panelCount);
            // With automation enabled, no dialog is shown: a skip note is written and continuing
            // is recorded for the rest of the solve.
            if (Automation.InvalidPanelGroupAutomation.IsEnabled())
            {
                mWriter?.WriteMessage(Automation.InvalidPanelGroupAutomation.ComposeSkipNote(
                    groupName, panelCount, stringLen, hint));
                _continueAfterInvalidPanelGroupThisSolve = true;
                return true;
            }
            // cancelStyle picks OK/Cancel or Yes/No buttons and their wording. Button1 (OK or Yes)
            // is the default, so accepting the default continues.
            var dialogResult = System.Windows.Forms.MessageBox.Show(
                cancelStyle
                    ? string.Format("Panel Group \"{0}\" has {1} panels and cannot be strung.\n\n", groupName, panelCount) +
                      string.Format("No combination of {0}s and {1}s fits this group.\n\n", stringLen, stringLen - 1) +
                      hint +
                      "\n\nThis prompt will only appear once for this solve. Additional invalid groups will be skipped with a command-line note." +
                      "\n\nClick OK to skip invalid groups and keep solving. Click Cancel to discard the whole batch."
                    : string.Format("Panel Group \"{0}\" has {1} panels.\n\n", groupName, panelCount) +
                      string.Format("No combination of {0}s and {1}s can string this group.\n\n", stringLen, stringLen - 1) +
                      hint +
                      "\n\nThis prompt will only appear once for this solve. Additional invalid groups will be skipped with a command-line note." +
                      "\n\nContinue with remaining groups?",
                "Invalid Panel Group",
                cancelStyle
                    ? System.Windows.Forms.MessageBoxButtons.OKCancel
                    : System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button1);

            // For OK/Cancel, any result other than Cancel continues; for Yes/No, only Yes
            // continues. The stored value is then returned for later groups in the same solve.
            _continueAfterInvalidPanelGroupThisSolve = cancelStyle
                ? dialogResult != System.Windows.Forms.DialogResult.Cancel
                : dialogResult == System.Windows.Forms.DialogResult.Yes;
            return _continueAfterInvalidPanelGroupThisSolve;
        }

        /// <summary>
        /// Writes a one-line summary of how panelCount splits into strings of targetStringLen.
        /// mWriter must be non-null here because it is used without a null check.
        /// </summary>
        private void DisplayStringComboFeedback(int panelCount, int targetStringLen)
        {
            if (panelCount == 0)
            {
                mWriter.WriteMessage("\n0 panels selected");
                return;
            }
            if (targetStringLen <= 0)
            {
                mWriter.WriteMessage(string.Format("\n{0} panels selected (no string length configured)", panelCount));
                return;
            }

            // As read below, result[0] holds the two string lengths k and j, and result[1] holds
            // their string counts n and m.
            var result = BranchCmdCore.StringComboCalculator.StringComboFunc(targetStringLen, panelCount);
            int k = result[0][0];
            int j = result[0][1];
            int n = result[1][0];
            int m = result[1][1];

            // The remainder depends only on targetStringLen, not on the combo, and decides whether
            // the add/remove suffix is printed.
            int remainder = panelCount % targetStringLen;
            bool isEvenSplit = remainder == 0;

            string stringConfig;
            // Fallback when the combo reports no length and no count. Example: 25 panels with
            // length 12 gives "2 × 12 + 1 leftover".
            if (k == 0 && n == 0)
            {
                // Edge case: all same length
                int numStrings = panelCount / targetStringLen;
                int leftover = panelCount % targetStringLen;
                if (leftover == 0)
                    stringConfig = string.Format("{0} × {1}-panel string{2}", numStrings, targetStringLen, numStrings > 1 ? "s" : "");
                else
                    stringConfig = string.Format("{0} × {1} + {2} leftover", numStrings, targetStringLen, leftover);
            }
            else if (m == 0 || j == 0)
            {
                // Perfect split — all same length
                stringConfig = string.Format("{0} × {1}-panel string{2}", n, k, n > 1 ? "s" : "");
            }
            else
            {
                // Mixed lengths
                stringConfig = string.Format("{0} × {1} + {2} × {3}", n, k, m, j);
            }

            if (isEvenSplit)
            {
                mWriter.WriteMessage(string.Format("\n{0} panels → {1} ✓", panelCount, stringConfig));
            }
            else
            {
                // Example: 25 panels, length 12, remainder 1: "add 11 or remove 1".
                int removeToEven = remainder;                   // remove to reach even
                int addToEven    = targetStringLen - remainder; // add to reach even
                mWriter.WriteMessage(string.Format("\n{0} panels → {1} (add {2} or remove {3} for even strings)", panelCount, stringConfig, addToEven, removeToEven));
            }
        }

        /// <summary>
        /// Walks the distances in sorted order and counts the buckets before the one holding a
        /// panel with the same handle. The result is a bucket index, not a panel index. Example:
        /// buckets 1.0:{A,B} and 2.5:{C} give 0 for B and 1 for C. A handle that is not found, or
        /// an exception such as a distance missing from the dictionary, yields null.
        /// </summary>
        private int? FindPanelPositionInArray(
            Panel p,
            List<double> sortedDistances,
            Dictionary<double, List<Panel>> panelDistDict)
        {
            int counter = 0;
            bool found = false;
            try
            {
                foreach (double d in sortedDistances)
                {
                    foreach (Panel q in panelDistDict[d])
                    {
                        if (q.mHandle == p.mHandle) { found = true; break; }
                    }
                    if (found) break;
                    counter++;
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, "BranchCmd.FindPanelPositionInArray");
            }
            return found ? (int?)counter : null;
        }

        /// <summary>
        /// Returns the id of the inserted block reference, or ObjectId.Null when the panel curves
        /// form no region. The panel outlines become one united outline in a new anonymous block
        /// definition, which also holds the Name and Detail attribute definitions.
        /// </summary>
        private ObjectId CreatePanelGroupBlock(
            Transaction tr,
            Point3d insPt,
            double rowAngle,
            Color groupCol,
            PanelGroupJson panelGroupJson,
            List<Panel> panels,
            AttributeReference attRef)
        {
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

            ObjectId overallLayerId = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, 3);
            ObjectId blockDefId = ObjectId.Null;

            // ---- Build row outline ----
            var dbObjColRow = new DBObjectCollection();
            // Half the effective branch gap plus 5%; example: an offset of 0.4 gives 0.4 / 2 *
            // 1.05 = 0.21, which is passed to each panel's CreatePolyline.
            double rowUnion = PanelGapRule.Effective(
                                  BranchMaxOffsetOverride, mDrawingProperties.Default.BranchMaxOffset)
                              / 2.0
                              * 1.05;
            foreach (Panel dp in panels)
            {
                Polyline pl = dp.CreatePolyline(mDb, mInstallationDesign, rowUnion, 4);
                if (pl != null) dbObjColRow.Add(pl);
            }

            // The empty collection is replaced at once by the result of CreateFromCurves. The
            // panel polylines themselves are never added to the database.
            DBObjectCollection rowPolysColl = new DBObjectCollection();
            // Merging happens only when more than one region exists. With zero regions, no
            // block is made and Null is returned.
            rowPolysColl = Region.CreateFromCurves(dbObjColRow);
            if (rowPolysColl.Count > 0)
            {
                // Every other region is united into the first one and disposed once merged,
                // leaving a single region to trace.
                Region subRow = rowPolysColl[0] as Region;
                for (int rs = 1; rs < rowPolysColl.Count; rs++)
                {
                    Region otherRow = rowPolysColl[rs] as Region;
                    subRow.BooleanOperation(BooleanOperationType.BoolUnite, otherRow);
                    otherRow.Dispose();
                }

                ObjectId outlineBlkDefId = ObjectId.Null;
                // The boundary representation of the united region is what exposes its faces,
                // loops and edges for tracing.
                using (var outBrep = new Brep(subRow))
                {
                    // The block table was opened ForRead and must be write-enabled before adding a
                    // record. The guard avoids upgrading it a second time.
                    if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                    BlockTableRecord blkDefOvr = new BlockTableRecord();
                    // "*U" makes an anonymous block whose name AutoCAD assigns. The origin equals
                    // insPt, and the reference below is inserted at insPt, so the traced geometry
                    // keeps its world position.
                    blkDefOvr.Name = "*U";
                    blkDefOvr.Origin = insPt;
                    outlineBlkDefId = bt.Add(blkDefOvr);
                    tr.AddNewlyCreatedDBObject(blkDefOvr, true);

                    var allOutlinePts = new List<Point2d>();
                    foreach (Face face in outBrep.Faces)
                    {
                        foreach (BoundaryLoop loop1 in face.Loops)
                        {
                            Polyline polyOut = null;
                            // The edges of each loop are chained into one polyline: the first line
                            // supplies two vertices and each later line is joined on. Edges that
                            // do not convert to a Line are ignored.
                            foreach (Edge edge in loop1.Edges)
                            {
                                var engCurOut = edge.Curve as ExternalCurve3d;
                                if (engCurOut != null)
                                {
                                    var dbCurOut = Curve.CreateFromGeCurve(engCurOut.NativeCurve) as Line;
                                    if (dbCurOut != null)
                                    {
                                        if (polyOut == null)
                                        {
                                            polyOut = new Polyline();
                                            polyOut.AddVertexAt(0, dbCurOut.StartPoint.as2d(), 0.0, 0.0, 0.0);
                                            polyOut.AddVertexAt(1, dbCurOut.EndPoint.as2d(), 0.0, 0.0, 0.0);
                                        }
                                        else
                                        {
                                            polyOut.JoinEntity(dbCurOut);
                                            dbCurOut.Dispose();
                                        }
                                    }
                                }
                            }
                            if (polyOut != null)
                            {
                                // ByBlock color lets the outline show the reference's groupCol.
                                polyOut.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
                                polyOut.ConstantWidth = VisualSize(ModuleVisualElement.GroupOutline);

                                // All outline vertices are gathered so the header size can be
                                // fitted to the outline's extent along the text direction.
                                for (int vi = 0; vi < polyOut.NumberOfVertices; vi++)
                                    allOutlinePts.Add(polyOut.GetPoint2dAt(vi));

                                blkDefOvr.AppendEntity(polyOut);
                                tr.AddNewlyCreatedDBObject(polyOut, true);
                            }
                        }
                    }

                    // Header sizing must be independent of relative module outline size.
                    // A long rotated row determines its bounds from rotated outline vertices.
                    double overallTextHeight = VisualSize(ModuleVisualElement.GroupHeader);
                    // Without attRef, the header sits at insPt along rowAngle with the placeholder
                    // name "<Group Name> [count]".
                    Point3d totalTextPos = insPt;
                    double textRotation = rowAngle;

                    string baseName = string.Format("<Group Name> [{0}]", panels.Count);
                    // An existing attribute supplies the position and rotation. Its name is reused
                    // only when it contains '[', with the bracketed count replaced by the current
                    // panel count.
                    if (attRef != null)
                    {
                        totalTextPos = attRef.AlignmentPoint;
                        textRotation = attRef.Rotation;
                        string existing = attRef.TextString;
                        int bkt = existing.IndexOf('[');
                        if (bkt >= 0)
                        {
                            findRemainder(panels.Count);
                            baseName = string.Format("{0} [{1}]", existing.Substring(0, bkt), panels.Count);
                        }
                    }

                    var topLeftPos = new Point3d(totalTextPos.X, totalTextPos.Y, totalTextPos.Z);
                    string[] parts = findRemainder(panels.Count).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string firstLine = parts[0];
                    string detailString = parts.Length > 1 ? parts[1] : "";
                    string nameText = baseName + " : " + firstLine;
                    // The height is fitted from the base header size, the outline extent measured
                    // along textRotation, and the character length of the longer of the two lines.
                    double fitHeight = GroupHeaderSize.Fit(
                        overallTextHeight,
                        BranchCmdCore.GroupHeaderExtent(allOutlinePts, textRotation),
                        Math.Max(nameText.Length, detailString.Length));

                    AttributeDefinition txtAttDf = new AttributeDefinition();
                    txtAttDf.SetDatabaseDefaults();
                    txtAttDf.LayerId = mDb.LayerZero;
                    // Name is anchored bottom-centre and Detail top-centre, 1.2 × the height
                    // lower. That offset is applied in world Y whatever textRotation is.
                    txtAttDf.Justify = AttachmentPoint.BottomCenter;
                    txtAttDf.AlignmentPoint = topLeftPos;
                    txtAttDf.Tag = "Name";
                    txtAttDf.TextString = nameText;
                    txtAttDf.Rotation = textRotation;
                    txtAttDf.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                    txtAttDf.Height = fitHeight;
                    txtAttDf.IsMTextAttributeDefinition = false;
                    blkDefOvr.AppendEntity(txtAttDf);
                    tr.AddNewlyCreatedDBObject(txtAttDf, true);

                    // Detail attribute below name (same X, Y offset)
                    AttributeDefinition detailAttDf = new AttributeDefinition();
                    detailAttDf.SetDatabaseDefaults();
                    detailAttDf.LayerId = mDb.LayerZero;
                    detailAttDf.Justify = AttachmentPoint.TopCenter;
                    var detailPos = new Point3d(topLeftPos.X, topLeftPos.Y - (fitHeight * 1.2), topLeftPos.Z);
                    detailAttDf.AlignmentPoint = detailPos;
                    detailAttDf.Tag = "Detail";
                    detailAttDf.TextString = detailString;
                    detailAttDf.Rotation = textRotation;
                    detailAttDf.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                    detailAttDf.Height = fitHeight;
                    detailAttDf.IsMTextAttributeDefinition = false;
                    blkDefOvr.AppendEntity(detailAttDf);
                    tr.AddNewlyCreatedDBObject(detailAttDf, true);

                    if (outlineBlkDefId != ObjectId.Null)
                    {
                        // The reference is placed on the panel-group layer in groupCol. Attribute
                        // references are built from the definitions with the reference's
                        // BlockTransform and appended only after the reference is in the database.
                        BlockReference overallBr = new BlockReference(insPt, outlineBlkDefId);
                        overallBr.Color = groupCol;
                        overallBr.LayerId = overallLayerId;
                        btr.AppendEntity(overallBr);
                        tr.AddNewlyCreatedDBObject(overallBr, true);
                        // The returned id is the id of this block reference, not of the block
                        // definition.
                        blockDefId = overallBr.Id;

                        AttributeReference nameAttRef = new AttributeReference();
                        nameAttRef.SetDatabaseDefaults();
                        nameAttRef.SetAttributeFromBlock(txtAttDf, overallBr.BlockTransform);
                        overallBr.AttributeCollection.AppendAttribute(nameAttRef);
                        tr.AddNewlyCreatedDBObject(nameAttRef, true);

                        AttributeReference detailAttRef = new AttributeReference();
                        detailAttRef.SetDatabaseDefaults();
                        detailAttRef.SetAttributeFromBlock(detailAttDf, overallBr.BlockTransform);
                        overallBr.AttributeCollection.AppendAttribute(detailAttRef);
                        tr.AddNewlyCreatedDBObject(detailAttRef, true);
                    }
                }
            }

            return blockDefId;
        }

        public async Task PanelGroupsSolveAsync(bool demo = false)
        {
            // Both kinds of state are reset first, so flags and results from an earlier solve
            // cannot carry over.
            ResetBranchRunState();
            ResetInvalidPanelGroupPromptForSolve();
            // A failed length calculation returns silently here, and a zero length is reported.
            // Neither path reaches the finally, so no done message is printed.
            if (!CalculateStringLengths(true, demo)) return;
            if (mSettings.NumPanelsInSequence == 0)
            {
                mWriter.WriteMessage(Environment.NewLine + "Invalid String Length");
                return;
            }
            // From here on, the finally always closes progress and prints the done message, even
            // after the early returns below. validCount stays 0 unless the solve reaches its end.
            ProgressHelper.Show();
            int processedCount = 0;
            int validCount = 0;
            try
            {
                if (!await CreateBranchSegment())
                {
                    mWriter?.WriteMessage("\nBranch segment creation failed.");
                    return;
                }
                // Zero groups found points to the layer name. Groups found but then all rejected
                // gives the separate validation message below.
                if (PopulatePanelGroups() == 0)
                {
                    mWriter?.WriteMessage("\nNo valid panel groups found. Check layer name.");
                    return;
                }
                if (mPg.Count == 0)
                {
                    // mPg is empty because PopulatePanelGroups rejected the selection — the user already
                    // saw the specific warning (e.g. a group had unstringable module count / unreadable
                    // XData) via mWriter. Report *that*, not a misleading “no panels selected”.
                    mWriter?.WriteMessage("\nNo usable panel groups remain after validation (see warnings above).");
                    return;
                }
                // Chain routing cannot string/place chain-only groups; drop them now so the
                // naive-structure and rectangle passes don't act on the wrong set (relocateChainGroups below restores them). An empty
                // non-chain set must still launch chain routing when chain groups exist — do not return here.
                ApplyChainGroupExclusionForNonChainRouting();
                mWriter?.WriteMessage("\nCalculating Module Panel Strings");
                // Build cable branch path BEFORE stringing (needs xTopLeft/yTopLeft).
                using (var progress = new System.Windows.Forms.Form { Text = "Building routes...", Width = 300, Height = 60, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen })
                {
                    var lbl = new System.Windows.Forms.Label { Text = "Building cable routes...", AutoSize = true, Left = 10, Top = 15 };
                    progress.Controls.Add(lbl);
                    progress.Show();
                    progress.Refresh();
                    // Order matters: the second graph build reads path-segment distances, which
                    // exist only after BuildCableBranchPaths has run.
                    BuildGroupGraph();
                    BuildCableBranchPaths();
                    // Pass 2: rebuild groupGraph with exact cross-row center-to-center distances.
                    // Row direction may differ from the path-midpoint estimate used for Kruskal, so exact
                    // measurement from the actual EndpointA/EndpointB homerun entry points is the sensible
                    // source for cross-row connections.
                    BuildGroupGraph(usePathSegmentDistances: true);
                    progress.Close();
                }

                // Try naive ungrouped layout first.
                // When beneficial, it restores the panel-level architecture and skips the group-based
                // rectangle transform; everything else goes through repositionPanelsInPanelGroup.
                pg_naiveStructure();

                // Chain-only groups (EnablePanelChaining=true) were excluded from
                // the strided grouping pass. Re-run chains first and only standard-split the
                // ungrouped leftovers too short to chain.
                relocateChainGroups();

                // Re-apply configured gaps after every layout pass. Do this
                // AFTER naive structure and rectangular placement. Move-based placement can
                // translate an existing group without running the central gap/slide normalizer.
                NormalizeGroupGaps();

                // Recompute stored cable paths and homerun entry points after final layout.
                mGroupCablePaths.Clear();
                mGroupRays.Clear();
                BuildCableBranchPaths();

                // Only groups with a non-null pg that is marked valid are counted in the done
                // message.
                validCount = mPg.Count(pg => pg.pg != null && pg.pg.mValid);
            }
            catch (Exception ex)
            {
                // The exception is recorded and reported but not rethrown, so callers awaiting
                // this task see it complete normally.
                Telemetry.TrackException(ex, "PanelGroupsSolveAsync");
                Telemetry.TrackTrace("[BranchCmd] PanelGroupsSolveAsync outer error: " + ex.Message + "\n" + ex.StackTrace);
                mWriter?.WriteMessage("\nPanel string solve failed: " + ex.Message);
            }
            finally
            {
                ProgressHelper.Close();
                mWriter?.WriteMessage(string.Format(AppConstants.CommandMessages.PanelStringsSolveDone, validCount));
            }
            return;
        }
    }
}
