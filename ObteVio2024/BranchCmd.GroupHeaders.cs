/*
 * Refreshes panel group header labels, handles panel groups that cannot be strung, reports the
 * string split for a batch, finds a panel's bucket position, and builds panel group blocks.
 * UpdateAllGroupHeaders first collects panel handles from LEAF XData on string-layer polylines. It
 * then rewrites the Name and Detail attributes of each panel-group block, using the JSON stored in
 * that block's extension dictionary and the text from findRemainder.
 * ShouldContinueAfterInvalidPanelGroup depends on two per-solve flags that
 * ResetInvalidPanelGroupPromptForSolve must set before each solve. CreatePanelGroupBlock unites
 * the panel outline regions into an anonymous block carrying the same two attributes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using ACLine = Autodesk.AutoCAD.DatabaseServices.Line;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        // ---- UpdateAllGroupHeaders ----
        // Re-reads the PanelGroupJson XRecord from each group's ExtensionDictionary,
        // recomputes the label for each attribute, and updates the block in place.
        // No geometry change, no new block: one transaction rewriting text values.
        // Groups whose panel handles appear inside a string polyline's LEAF XData are skipped.

        public void UpdateAllGroupHeaders()
        {
            // When NumPanelsInSequence is zero or negative, the method returns before touching the
            // database, and no header changes.
            if (mSettings.NumPanelsInSequence <= 0) return;

            string panelGroupLayer = mSettings.PanelGroupLayer;
            string stringLayer = mSettings.StringLayer;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);

                // Handles are compared case-insensitively. They are gathered in a first full pass
                // over model space so that the second pass can skip any group containing a panel
                // that is already strung.
                HashSet<string> strungPanelHandles =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId objId in ms)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    Polyline pline = ent as Polyline;
                    if (pline == null || ent?.Layer != stringLayer) continue;
                    ResultBuffer xdata = pline.GetXDataForApplication("LEAF");
                    if (xdata == null) continue;
                    CableXData cx = new CableXData(xdata);
                    // Only valid XData of the String kind that carries a handle list contributes
                    // handles. Polylines on the string layer without LEAF XData are ignored.
                    if (!cx.mValid || cx.mWhich != AppConstants.String || cx.mPanelHandles == null) continue;
                    foreach (string ph in cx.mPanelHandles)
                        strungPanelHandles.Add(ph);
                }

                // In the second pass, each block reference on the panel group layer is a candidate
                // header. Nothing is opened for write until an attribute actually changes.
                foreach (ObjectId objId in ms)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    BlockReference br = ent as BlockReference;
                    if (br == null || ent?.Layer != panelGroupLayer) continue;

                    // Both values are set inside the try block. Any continue inside it skips this
                    // block entirely.
                    int panelCount = 0;
                    List<string> panelHandlesInGroup = null;
                    try
                    {
                        ObjectId extDictId = br.ExtensionDictionary;
                        if (extDictId == ObjectId.Null) continue;
                        DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;
                        if (!extDict.Contains("LEAF-PANELGROUP")) continue;

                        ObjectId xDictId = extDict.GetAt("LEAF-PANELGROUP");
                        Xrecord xRec = tr.GetObject(xDictId, OpenMode.ForRead) as Xrecord;
                        if (xRec == null) continue;

                        ResultBuffer rb = xRec.Data;
                        if (rb == null) continue;
                        TypedValue[] values = rb.AsArray();
                        // The record holds two chunked strings read in order. The first is read
                        // only to move valIdx past it, and the second is the group JSON.
                        if (values == null || values.Length < 2) continue;

                        int valIdx = 0;
                        BranchCmdCore.ReadChunkedStringPublic(values, ref valIdx);
                        string pgJsonStr = BranchCmdCore.ReadChunkedStringPublic(values, ref valIdx);
                        PanelGroupJson pgJson = Newtonsoft.Json.JsonConvert.DeserializeObject<PanelGroupJson>(pgJsonStr);
                        if (pgJson == null) continue;
                        // Groups for which the suppression check returns true keep their current
                        // header text untouched.
                        if (BranchCmdCore.ShouldSuppressPanelGroupHeaderLabels(pgJson))
                        {
                            panelCount = 0;
                            panelHandlesInGroup = null;
                            continue;
                        }
                        // A positive ModuleSlots takes priority over the handle count. For
                        // example, ModuleSlots 0 with 24 handles gives 24, and a null list gives
                        // 0.
                        panelCount = pgJson.ModuleSlots > 0
                            ? pgJson.ModuleSlots
                            : pgJson.PanelHandlesList?.Count ?? 0;
                        panelHandlesInGroup = pgJson.PanelHandlesList;
                    }
                    catch (Exception ex)
                    {
                        // ExtensionDictionary/XRecord issues aren't worth surfacing to the
                        // user, but log to the command line so a "stale header" report is
                        // actually diagnosable instead of silently skipping the block.
                        mWriter?.WriteMessage(
                            $"\n[BranchCmd:UpdateStringDetails] Skipped panel group {br.Handle.ToString()}: " +
                            $"XRecord parse failed: {ex.GetType().Name}: {ex.Message}\n");
                        // Any failure while reading the dictionary, record or JSON is logged with
                        // the block handle, and only that block is skipped. The rest of the pass
                        // continues.
                        continue;
                    }

                    if (panelCount <= 0) continue;
                    // A null handle list never causes a skip. Otherwise, one strung handle is
                    // enough to leave the whole group unchanged.
                    if (panelHandlesInGroup != null &&
                        panelHandlesInGroup.Any(h => strungPanelHandles.Contains(h)))
                        continue;

                    // The first CRLF-separated line of findRemainder goes after the count in Name.
                    // The second line, if any, becomes Detail; otherwise Detail is cleared to an
                    // empty string.
                    string[] newDetails = base.findRemainder(panelCount).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string newDetail = newDetails[0];
                    string newAdditInfo = newDetails.Length > 1 ? newDetails[1] : "";

                    foreach (ObjectId attrId in br.AttributeCollection)
                    {
                        AttributeReference attRef = tr.GetObject(attrId, OpenMode.ForRead) as AttributeReference;
                        if (attRef == null) continue;

                        // Tags are matched case-sensitively, so only the exact tags Name and
                        // Detail are rewritten.
                        if (attRef.Tag == "Name")
                        {
                            string oldName = attRef.TextString;
                            // The name is the trimmed text before the first '[', so "Row A [20] :
                            // x" with 24 panels becomes "Row A [24] : detail". When '[' is absent
                            // or at position 0, the whole old text is kept as the name.
                            int bracketIdx = oldName.IndexOf('[');
                            string groupName = bracketIdx > 0
                                ? oldName.Substring(0, bracketIdx).Trim()
                                : oldName;
                            // The attribute was opened ForRead, so it must be upgraded before its
                            // text can be set.
                            attRef.UpgradeOpen();
                            attRef.TextString = $"{groupName} [{panelCount}] : {newDetail}";
                        }
                        else if (attRef.Tag == "Detail")
                        {
                            attRef.UpgradeOpen();
                            attRef.TextString = newAdditInfo;
                        }
                    }
                }

                // All changes are committed together. An exception escaping outside the inner try
                // disposes the transaction uncommitted, which discards every edit.
                tr.Commit();
            }
        }

        // ---- Invalid Panel Group Prompt Helpers ----

        // Compute the nearest stringable panel counts for the hint line,
        // searching up to stringLen panels below and above the current count.
        private static string GetUnstringableHint(int stringLen, int panelCount)
        {
            // Searches outward one step at a time, up to stringLen steps in each direction. A
            // count is treated as stringable when either quantity in the second row of
            // StringComboFunc's result is positive. Lower candidates must stay above zero.
            int? nearestLower = null, nearestHigher = null;
            for (int delta = 1; delta <= stringLen; delta++)
            {
                if (nearestLower == null && panelCount - delta > 0)
                {
                    var r = BranchCmdCore.StringComboCalculator.StringComboFunc(stringLen, panelCount - delta);
                    if (r[1][0] > 0 || r[1][1] > 0)
                        nearestLower = panelCount - delta;
                }
                if (nearestHigher == null)
                {
                    var r = BranchCmdCore.StringComboCalculator.StringComboFunc(stringLen, panelCount + delta);
                    if (r[1][0] > 0 || r[1][1] > 0)
                        nearestHigher = panelCount + delta;
                }
                // Stops as soon as both neighbours are found. If neither is found, only the
                // heading line is returned.
                if (nearestLower != null && nearestHigher != null) break;
            }
            string hint = "To make this group stringable:";
            // For example, panelCount 19 with nearestLower 18 adds "Remove 1 panel(s) to get 18".
            if (nearestLower != null)
                hint += $"\n  • Remove {panelCount - nearestLower.Value} panel(s) to get {nearestLower.Value}";
            if (nearestHigher != null)
                hint += $"\n  • Add {nearestHigher.Value - panelCount} panel(s) to get {nearestHigher.Value}";
            return hint;
        }

        /// <summary>
        /// Must run at the start of each solve. It re-arms the one-time prompt and defaults the
        /// stored decision to continue.
        /// </summary>
        private void ResetInvalidPanelGroupPromptForSolve()
        {
            _invalidPanelGroupPromptShownThisSolve = false;
            _continueAfterInvalidPanelGroupThisSolve = true;
        }

        // Returns false to abort the whole solve recalc; true to continue with stringable groups.
        private bool ShouldContinueAfterInvalidPanelGroup(
            PanelGroupData pgdata,
            int panelCount,
            int stringLen,
            bool cancelStyle,
            out bool prompted)
        {
            prompted = false;
            // Falls back to the group handle, then to an empty string when pgdata is null or its
            // name is blank.
            string gname = !string.IsNullOrWhiteSpace(pgdata?.name)
                ? pgdata.name
                : (pgdata?.handle ?? "");

            // After the first prompt in a solve, later invalid groups only get a command-line note
            // and reuse the first decision. A Cancel or No on the first prompt therefore makes
            // every later call return false as well.
            if (_invalidPanelGroupPromptShownThisSolve)
            {
                mWriter?.WriteMessage(
                    $"\nInvalid Panel Group: skipped \"{gname}\" ({panelCount} panels). " +
                    $"No combination of {stringLen}s and {stringLen - 1}s can string this group.");
                return _continueAfterInvalidPanelGroupThisSolve;
            }

            _invalidPanelGroupPromptShownThisSolve = true;
            prompted = true;
            // The progress display is closed before any dialog or note is produced.
            ProgressHelper.Close();

            string hint = GetUnstringableHint(stringLen, panelCount);
            // With automation enabled, no dialog is shown. A skip note is written and the solve
            // always continues.
            if (Automation.InvalidPanelGroupAutomation.IsEnabled())
            {
                mWriter?.WriteMessage(
                    Automation.InvalidPanelGroupAutomation.ComposeSkipNote(gname, panelCount, stringLen, hint));
                _continueAfterInvalidPanelGroupThisSolve = true;
                return true;
            }
            // cancelStyle selects OK/Cancel buttons and wording; otherwise the box offers Yes/No.
            DialogResult choice = System.Windows.Forms.MessageBox.Show(
                cancelStyle
                    ? $"Panel Group \"{gname}\" has {panelCount} panels and cannot be strung.\n\n" +
                      $"No combination of {stringLen}s and {stringLen - 1}s fits this group.\n\n" +
                      $"{hint}\n\n" +
                      "This prompt will only appear once for this solve. Additional invalid groups will be skipped with a command-line note.\n\n" +
                      "Click OK to skip invalid groups and keep solving. Click Cancel to discard the whole batch."
                    : $"Panel Group \"{gname}\" has {panelCount} panels.\n\n" +
                      $"No combination of {stringLen}s and {stringLen - 1}s can string this group.\n\n" +
                      $"{hint}\n\n" +
                      "This prompt will only appear once for this solve. Additional invalid groups will be skipped with a command-line note.\n\n" +
                      "Continue with remaining groups?",
                "Invalid Panel Group",
                cancelStyle ? MessageBoxButtons.OKCancel : MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);

            // In cancel style, any result other than Cancel continues. In Yes/No style, only Yes
            // continues. The stored decision is what later invalid groups in the same solve
            // return.
            _continueAfterInvalidPanelGroupThisSolve = cancelStyle
                ? choice != DialogResult.Cancel
                : choice == DialogResult.Yes;
            return _continueAfterInvalidPanelGroupThisSolve;
        }

        // ---- String Combo Feedback Display ----
        // Writes a one-line summary of what string combination a batch will produce.
        private void DisplayStringComboFeedback(int panelCount, int targetStringLen)
        {
            // Without a string length there is no combination to report.
            if (panelCount == 0) { mWriter.WriteMessage($"\n0 panels selected"); return; }
            // Guards the modulus and division below against a zero or negative string length.
            if (targetStringLen <= 0)
            {
                mWriter.WriteMessage($"\n{panelCount} panels selected (no string length configured)");
                return;
            }

            // Reads the first row of the result as the two string lengths and the second row as
            // their quantities.
            var r = BranchCmdCore.StringComboCalculator.StringComboFunc(targetStringLen, panelCount);
            int high = r[0][0], low = r[0][1];
            int highQty = r[1][0], lowQty = r[1][1];
            // The remainder is measured against the target length alone, whatever combination was
            // found. With length 10, 23 panels gives remainder 3 and the suggestion "add 7 or
            // remove 3".
            int remainder = panelCount % targetStringLen;
            bool evenStrings = remainder == 0;

            string comboPart;
            // When the calculator yields no high length or quantity, the text falls back to plain
            // division. For example, 23 panels of 10 reads "2 × 10 + 3 leftover".
            if (high == 0 && highQty == 0)
            {
                int fullStrings = panelCount / targetStringLen;
                int leftover    = panelCount % targetStringLen;
                comboPart = leftover == 0
                    ? $"{fullStrings} × {targetStringLen}-panel string{(fullStrings > 1 ? "s" : "")}"
                    : $"{fullStrings} × {targetStringLen} + {leftover} leftover";
            }
            else if (lowQty == 0 || low == 0)
            {
                // Only one string size is in use, so just that size is reported.
                comboPart = $"{highQty} × {high}-panel string{(highQty > 1 ? "s" : "")}";
            }
            else
            {
                // Both sizes are used, reported as high-length strings plus low-length strings.
                comboPart = $"{highQty} × {high} + {lowQty} × {low}";
            }

            // A mixed combination still gets the add/remove suggestion unless the count divides
            // evenly. For example, 19 panels with length 10 adds "add 1 or remove 9".
            if (evenStrings)
                mWriter.WriteMessage($"\n{panelCount} panels → {comboPart} ✓");
            else
            {
                int shortNeeded  = remainder;                           // panels to remove
                int longerNeeded = targetStringLen - remainder;         // panels to add
                mWriter.WriteMessage($"\n{panelCount} panels → {comboPart} (add {longerNeeded} or remove {shortNeeded} for even strings)");
            }
        }

        /// <summary>
        /// Returns the index of the distance bucket that holds p, matched by mHandle, not the
        /// panel's index. For example, with distances [0.0, 2.5, 5.0] and p in the 5.0 bucket, the
        /// result is 2. The result is null when p is absent or an exception occurs.
        /// </summary>
        private int? FindPanelPositionInArray(Panel p, List<double> sortedDistances, Dictionary<double, List<Panel>> panelDistDict)
        {
            int position = 0;
            bool found = false;

            try
            {
                foreach (double distance in sortedDistances)
                {
                    foreach (Panel curPanel in panelDistDict[distance])
                    {
                        if (curPanel.mHandle == p.mHandle)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found) break;
                    position++;
                }
            }
            catch (Exception ex)
            {
                // A distance missing from the dictionary throws here. The exception is reported to
                // telemetry, and the method then returns null because found stayed false.
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.FindPanelPositionInArray");
            }
            if (found) return position;
            return null;
        }

        // Creates the panel group block from the outlines of the panels in the
        // passed panel list, with Name and Detail attributes.
        private ObjectId CreatePanelGroupBlock(Transaction tr, Point3d insPt, double rowAngle, Color groupCol, PanelGroupJson panelGroupJson, List<Panel> panels, AttributeReference attRef)
        {
            // The code following is used to get the Database that the entities
            // and, most importantly, the blocks will reside in.
            BlockTable blockTable = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because the new block reference is appended to it.
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            ObjectId insertionboundaryLayer = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, 3);

            ObjectId acObjId = ObjectId.Null;

            DBObjectCollection entityCol = new DBObjectCollection();
            // Half the effective branch offset, enlarged by 5 percent, is passed to each panel
            // outline. An effective value of 0.2 gives 0.105.
            double maxOffset = PanelGapRule.Effective(BranchMaxOffsetOverride, mDrawingProperties.Default.BranchMaxOffset) / 2 * 1.05;

            foreach (Panel p in panels)
            {
                Polyline pl = p.CreatePolyline(mDb, mInstallationDesign, maxOffset, 4);
                // Panels that yield no polyline add nothing to the outline.
                if (pl != null) entityCol.Add(pl);
            }

            DBObjectCollection outline;
            outline = new DBObjectCollection();
            outline = Region.CreateFromCurves(entityCol);

            // A block is built when there is at least one region; with zero, no block is made
            // and ObjectId.Null is returned.
            if (outline.Count > 0)
            {
                Region region1, region2;
                region1 = (Region)outline[0];
                // All regions are united into the first one. Each merged region is disposed once
                // its area has been absorbed.
                for (int i = 1; i < outline.Count; i++)
                {
                    region2 = (Region)outline[i];
                    region1.BooleanOperation(BooleanOperationType.BoolUnite, region2);
                    region2.Dispose();
                }

                ObjectId blockId = ObjectId.Null;
                // The boundary representation lets the united region be walked as faces, loops and
                // edges to rebuild outline polylines.
                using (var brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(region1))
                {
                    // The block table was opened ForRead above and must be writable to add the new
                    // record.
                    if (!blockTable.IsWriteEnabled)
                    {
                        blockTable.UpgradeOpen();
                    }
                    // The "*U" name makes an anonymous block. Setting Origin to insPt means a
                    // reference inserted at insPt reproduces the outlines at their drawing
                    // coordinates.
                    BlockTableRecord btr = new BlockTableRecord() { Name = "*U" };
                    btr.Origin = insPt;
                    blockId = blockTable.Add(btr);
                    tr.AddNewlyCreatedDBObject(btr, true);

                    List<Point2d> extentPoints = new List<Point2d>();

                    foreach (var face in brep.Faces)
                    {
                        int faceCount = face.Loops.Count();

                        foreach (var loop in face.Loops)
                        {
                            Polyline entityBounds = null;
                            foreach (var edge in loop.Edges)
                            {
                                // Only edges that convert to a Line contribute. The first line
                                // starts a two-vertex polyline, and later lines are joined onto
                                // it.
                                var curve = edge.Curve as Autodesk.AutoCAD.Geometry.ExternalCurve3d;
                                if (curve != null)
                                {
                                    var line = Curve.CreateFromGeCurve(curve.NativeCurve) as ACLine;
                                    if (line != null)
                                    {
                                        if (entityBounds == null)
                                        {
                                            entityBounds = new Polyline();
                                            entityBounds.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
                                            entityBounds.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
                                        }
                                        else
                                        {

                                            entityBounds.JoinEntity(line);
                                            line.Dispose();
                                        }
                                    }
                                }
                            }

                            if (entityBounds != null)
                            {
                                // ByBlock colour lets the reference's group colour show through
                                // the outline.
                                entityBounds.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                entityBounds.ConstantWidth = VisualSize(ModuleVisualElement.TrackerOutlineWidth);
                                // collect forattributes bounds
                                for (int vtx = 0; vtx < entityBounds.NumberOfVertices; vtx++)
                                {
                                    extentPoints.Add(entityBounds.GetPoint2dAt(vtx));
                                }
                                btr.AppendEntity(entityBounds);
                                tr.AddNewlyCreatedDBObject(entityBounds, true);
                            }
                        }
                    }

                    // Create attributes sized to the group's extent
                    double textHeight = VisualSize(ModuleVisualElement.PanelGroupLabelText);
                    // Defaults place the name at the insertion point along the row angle, using a
                    // placeholder name with the panel count.
                    Point3d nameAlign = insPt;
                    double attRotation = rowAngle;
                    string groupName = $"<Group Name> [{panels.Count}]";

                    // Use override placement if provided
                    if (attRef != null)
                    {
                        nameAlign = attRef.AlignmentPoint;
                        attRotation = attRef.Rotation;
                        string overrideName = attRef.TextString;
                        int overrideNameBracketIdx = overrideName.IndexOf('[');
                        if (overrideNameBracketIdx >= 0)
                        {
                            string newDetail = findRemainder(panels.Count);
                            groupName = $"{overrideName.Substring(0, overrideNameBracketIdx)} [{panels.Count}]";
                        }
                    }

                    Point3d combinedInsPt = new Point3d(nameAlign.X, nameAlign.Y, nameAlign.Z);

                    string[] details = findRemainder(panels.Count).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string detail = details[0];
                    string additionalInformation = details.Length > 1 ? details[1] : "";

                    var attDef1 = groupName + " : " + detail;
                    // The height is fitted from the base label height, the extent along the
                    // attribute rotation, and the longer of the two label lines.
                    double headerLighterFit = GroupHeaderSize.Fit(textHeight, BranchCmdCore.GroupHeaderExtent(extentPoints, attRotation), Math.Max(attDef1.Length, additionalInformation.Length));
                    var attDef = new AttributeDefinition();

                    attDef.SetDatabaseDefaults();
                    attDef.LayerId = mDb.LayerZero;
                    // Name sits bottom-centred on the point. Detail is top-centred 1.2 heights
                    // lower in Y, so a height of 2 puts it 2.4 below.
                    attDef.Justify = AttachmentPoint.BottomCenter;
                    attDef.AlignmentPoint = combinedInsPt;
                    attDef.Tag = "Name";
                    attDef.TextString = attDef1;
                    attDef.Rotation = attRotation;
                    attDef.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                    attDef.Height = headerLighterFit;
                    attDef.IsMTextAttributeDefinition = false;
                    btr.AppendEntity(attDef);
                    tr.AddNewlyCreatedDBObject(attDef, true);

                    var attDef2 = new AttributeDefinition();

                    attDef2.SetDatabaseDefaults();
                    attDef2.LayerId = mDb.LayerZero;
                    attDef2.Justify = AttachmentPoint.TopCenter;
                    Point3d alignmentPoint = new Point3d(combinedInsPt.X,
                                                combinedInsPt.Y - (headerLighterFit * 1.2),
                                                combinedInsPt.Z);

                    attDef2.AlignmentPoint = alignmentPoint;
                    attDef2.Tag = "Detail";
                    attDef2.TextString = additionalInformation;
                    attDef2.Rotation = attRotation;
                    attDef2.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                    attDef2.Height = headerLighterFit;
                    attDef2.IsMTextAttributeDefinition = false;
                    btr.AppendEntity(attDef2);
                    tr.AddNewlyCreatedDBObject(attDef2, true);

                    // Add returned a real id here, so a reference is always created once a region
                    // exists.
                    if (blockId != ObjectId.Null)
                    {
                        BlockReference br = new BlockReference(insPt, blockId);

                        // Give the group its colour before adding the block
                        br.Color = groupCol;
                        br.LayerId = insertionboundaryLayer;

                        modelSpace.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);
                        acObjId = br.Id;

                        // Add the Name and Detail attribute references
                        AttributeReference attRef1 = new AttributeReference();
                        attRef1.SetDatabaseDefaults();
                        // Each attribute definition is copied through the reference's transform so
                        // that its text lands at world coordinates. The copy is then registered
                        // with both the reference and the transaction.
                        attRef1.SetAttributeFromBlock(attDef, br.BlockTransform);
                        br.AttributeCollection.AppendAttribute(attRef1);
                        tr.AddNewlyCreatedDBObject(attRef1, true);

                        AttributeReference attRef2 = new AttributeReference();
                        attRef2.SetDatabaseDefaults();
                        attRef2.SetAttributeFromBlock(attDef2, br.BlockTransform);
                        br.AttributeCollection.AppendAttribute(attRef2);
                        tr.AddNewlyCreatedDBObject(attRef2, true);
                    }
                }
            }

            // The result is ObjectId.Null when the panels produced no region; otherwise it is the
            // new block reference's id.
            return acObjId;
        }
    }   
}
