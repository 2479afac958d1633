/*
 * Provides the AutoCAD commands for drawing a panel string with a midpoint tag, creating named
 * frame groups, importing SolarEdge PDFs and reporting status, update and version information.
 * LEAFSTRINGMID takes two picked panel block references on one layer and collects the inserts on
 * that layer in a window around them. It links those panels by distance and asks
 * StringMidpointPlacer for a path. It then draws a polyline through the panel centres, puts a MID
 * text at the chosen index and stores that index as LEAF xdata. LEAFFRAMEGROUPCREATE stores the
 * handles of selected blocks as a new named FrameGroup in DrawingProperties, and several other
 * commands only print a not-yet-implemented message. Most commands set
 * Test1.Telemetry.Telemetry.CurrentCommand on entry and clear it in finally, then run
 * checkAuthentication before IsHardwareConfigured and any other work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LeafTelemetry;
using ObteVio.Core;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Text;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Path = System.IO.Path;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using ObteVio;
using ObteVio.Core;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Entry point for LEAFSTRINGMID. It runs these steps in order: two picks, a layer check, a
        /// windowed candidate search, the placer, and then writes to model space inside one
        /// transaction.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFSTRINGMID", "LEAFSTRINGMID", CommandFlags.Modal)]
        public void LeafStringMid()
        {
            // Both telemetry fields are reset before the try, so an exception reported in the
            // catch carries this command's name. The finally clears CurrentCommand on every exit,
            // including each early return.
            Test1.Telemetry.Telemetry.CurrentPlacementErrorKind = null;
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFSTRINGMID";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSTRINGMID");

                // If authentication fails, the command ends before it reads the document or
                // prompts the user.
                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;
                Autodesk.AutoCAD.EditorInput.Editor ed = acDoc.Editor;
                Database acCurDb = acDoc.Database;

                // IsHardwareConfigured receives the editor, and a false result ends the command
                // before the first pick prompt.
                if (!IsHardwareConfigured(ed))
                    return;

                // --- 1. Two endpoint clicks (panel-blocks) ---
                PromptEntityOptions peo = new PromptEntityOptions(
                    "\nLEAFSTRINGMID: select FIRST endpoint panel: ");
                peo.SetRejectMessage("\nMust be a BlockReference (panel).");
                // exactMatch false also accepts classes derived from BlockReference, such as
                // MInsertBlock, not only plain inserts.
                peo.AddAllowedClass(typeof(BlockReference), exactMatch: false);
                PromptEntityResult per1 = ed.GetEntity(peo);
                if (per1.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nLEAFSTRINGMID: cancelled.\n");
                    return;
                }
                peo = new PromptEntityOptions(
                    "\nLEAFSTRINGMID: select SECOND endpoint panel: ");
                peo.SetRejectMessage("\nMust be a BlockReference (panel).");
                peo.AddAllowedClass(typeof(BlockReference), exactMatch: false);
                PromptEntityResult per2 = ed.GetEntity(peo);
                if (per2.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nLEAFSTRINGMID: cancelled.\n");
                    return;
                }
                // Picking the same panel twice would ask for a path from a handle to itself, so it
                // is rejected before any transaction is opened.
                if (per1.ObjectId == per2.ObjectId)
                {
                    ed.WriteMessage("\nLEAFSTRINGMID: endpoints must be distinct panels.\n");
                    return;
                }

                // --- 2. Configured string layer ---
                DrawingProperties dp = new DrawingProperties();
                // Falls back to "LEAF-STRINGS" when the settings object is missing or its
                // StringLayer is null or empty.
                string stringLayer = string.IsNullOrEmpty(dp.Default?.StringLayer)
                    ? "LEAF-STRINGS"
                    : dp.Default.StringLayer;
                // Ensures the layer record exists before the transaction starts, because the
                // polyline and the text later have their Layer set to this name.
                AcadCommandBase.GetLayer(acCurDb, stringLayer, 1);

                // The document lock covers the whole read and write. Every early exit inside still
                // commits, which only closes the transaction since nothing has been added by then.
                using (acDoc.LockDocument())
                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    BlockReference brP1 = acTrans.GetObject(
                        per1.ObjectId, OpenMode.ForRead) as BlockReference;
                    BlockReference brP2 = acTrans.GetObject(
                        per2.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (brP1 == null || brP2 == null)
                    {
                        ed.WriteMessage("\nLEAFSTRINGMID: picked entities are not BlockReferences.\n");
                        acTrans.Commit();
                        return;
                    }

                    string layerP1 = brP1.Layer ?? "";
                    string layerP2 = brP2.Layer ?? "";
                    // Layer names are compared ignoring case and act as the panel-group test. The
                    // first pick's layer also becomes the filter for the candidate window, so the
                    // endpoints must agree before the search.
                    if (!string.Equals(layerP1, layerP2, StringComparison.OrdinalIgnoreCase))
                    {
                        ed.WriteMessage($"\nLEAFSTRINGMID: endpoints must be on the same layer " +
                            $"(got '{layerP1}' vs '{layerP2}'). Slice-1 uses layer as panel-group proxy.\n");
                        acTrans.Commit();
                        return;
                    }

                    // --- 3. Build candidate (panel, x, y) list from a
                    //        bounded selection around the two endpoints. ---
                    double diag = TryGetEntityDiagonal(brP1);
                    // TryGetEntityDiagonal returns 0 when extents cannot be read. The floor of 1
                    // keeps the margin, radius and text height positive.
                    if (diag <= 0) diag = 1.0; // safety floor
                    double minAssumedDiag = diag * 1.5; // generous
                    // Panel positions are the centres of their extents, not insertion points, so
                    // blocks whose base point is at a corner still line up. The insertion point is
                    // used only when extents fail.
                    Point3d cPos1 = TryGetEntityCentroid(brP1, brP1.Position);
                    Point3d cPos2 = TryGetEntityCentroid(brP2, brP2.Position);
                    // The window is the box around both centres grown by six diagonals on each
                    // side. For example, centres (0,0) and (20,5) with diag 2 give X from -12 to
                    // 32 and Y from -12 to 17.
                    double bandMinX = Math.Min(cPos1.X, cPos2.X) - diag * 6.0;
                    double bandMaxX = Math.Max(cPos1.X, cPos2.X) + diag * 6.0;
                    double bandMinY = Math.Min(cPos1.Y, cPos2.Y) - diag * 6.0;
                    double bandMaxY = Math.Max(cPos1.Y, cPos2.Y) + diag * 6.0;
                    // Only INSERT entities on exactly the endpoints' layer enter the candidate
                    // set. Anything on other layers is never offered to the placer.
                    TypedValue[] bandFilter = new TypedValue[]
                    {
                        new TypedValue((int)DxfCode.Start, "INSERT"),
                        new TypedValue((int)DxfCode.Layer, layerP1)
                    };
                    PromptSelectionResult psr = ed.SelectCrossingWindow(
                        new Point3d(bandMinX, bandMinY, 0),
                        new Point3d(bandMaxX, bandMaxY, 0),
                        new SelectionFilter(bandFilter));
                    // A status other than OK also covers a window that matched nothing, and both
                    // cases end the command here.
                    if (psr.Status != PromptStatus.OK || psr.Value == null)
                    {
                        ed.WriteMessage("\nLEAFSTRINGMID: no candidate panels found in selection band.\n");
                        acTrans.Commit();
                        return;
                    }

                    List<PanelNode> candidates = new List<PanelNode>();
                    // Handles are upper-cased so they compare equal to the candidate keys built
                    // the same way below, which are also the IDs the placer receives.
                    string handleP1 = brP1.Handle.ToString().ToUpperInvariant();
                    string handleP2 = brP2.Handle.ToString().ToUpperInvariant();
                    bool sawP1 = false, sawP2 = false;
                    foreach (ObjectId oid in psr.Value.GetObjectIds())
                    {
                        BlockReference br = acTrans.GetObject(oid, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        Point3d cp = TryGetEntityCentroid(br, br.Position);
                        string h = br.Handle.ToString().ToUpperInvariant();
                        // Each candidate gets the endpoints' layer as its group, its centre
                        // position and an empty string array. Adjacency is computed afterwards
                        // from the positions alone.
                        candidates.Add(new PanelNode(h, layerP1, cp.X, cp.Y, Array.Empty<string>()));
                        if (h == handleP1) sawP1 = true;
                        if (h == handleP2) sawP2 = true;
                    }
                    // An endpoint can be missing when the window or filter did not return it. The
                    // command stops here instead of letting the placer report EndpointMissing.
                    if (!sawP1 || !sawP2)
                    {
                        ed.WriteMessage("\nLEAFSTRINGMID: endpoint panels missing from candidate set; aborting.\n");
                        acTrans.Commit();
                        return;
                    }

                    // --- 4. Run the placer (pure C#) ---
                    double distMaxMM = minAssumedDiag; // generous adjacency radius
                    IReadOnlyDictionary<string, PanelNode> adj =
                        StringMidpointPlacer.BuildAdjacencyByProximity(candidates, distMaxMM);
                    // On success, pr.Path is the ordered list of handles from one endpoint to the
                    // other and pr.MidIndex is a position in that list. Both are used below.
                    MidpointPlacementResult pr =
                        StringMidpointPlacer.FindMidpointString(adj, handleP1, handleP2);

                    // Each failure status maps to a short explanation, printed together with the
                    // placer's own Reason. The transaction is committed with nothing written.
                    if (pr.Status != MidpointPlacementStatus.Ok)
                    {
                        string why;
                        switch (pr.Status)
                        {
                            case MidpointPlacementStatus.DifferentGroups:
                                why = $"endpoints in different groups (layer mismatch)";
                                break;
                            case MidpointPlacementStatus.NoPath:
                                why = $"no adjacency path between endpoints (panels not contiguous)";
                                break;
                            case MidpointPlacementStatus.TraversalTooShort:
                                why = $"path too short - use SingleString for 2-panel selections";
                                break;
                            case MidpointPlacementStatus.EndpointMissing:
                                why = $"endpoint not in candidate map (try widening selection)";
                                break;
                            default:
                                why = $"unknown placer error";
                                break;
                        }
                        ed.WriteMessage($"\nLEAFSTRINGMID: {why}. Reason: {pr.Reason}\n");
                        acTrans.Commit();
                        return;
                    }

                    // --- 5. Persist: centerline Polyline on the string layer,
                    //        a MID tag at the midpoint panel, and LEAF XDATA. ---
                    BlockTable bt = acTrans.GetObject(
                        acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = acTrans.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // ToDictionary throws on a repeated handle. Each path entry is then looked up
                    // here, so every handle the placer returns must come from candidates.
                    Dictionary<string, Point2d> pos = candidates
                        .ToDictionary(n => n.Handle, n => new Point2d(n.X, n.Y));
                    Polyline stringPoly = new Polyline();
                    stringPoly.Layer = stringLayer;
                    // Vertices follow the path order with zero bulge and zero widths, which gives
                    // straight segments from centre to centre at elevation 0.
                    for (int i = 0; i < pr.Path.Count; i++)
                    {
                        stringPoly.AddVertexAt(i, pos[pr.Path[i]], 0, 0, 0);
                    }
                    ms.AppendEntity(stringPoly);
                    acTrans.AddNewlyCreatedDBObject(stringPoly, true);

                    // The text goes at the centre of the panel at MidIndex. For example, on a
                    // five-panel path with MidIndex 2 it lands on the third panel.
                    int midIdx = pr.MidIndex;
                    Point2d midPos = pos[pr.Path[midIdx]];
                    DBText tag = new DBText
                    {
                        Position = new Point3d(midPos.X, midPos.Y, 0),
                        TextString = "MID",
                        Height = diag * 0.4,
                        Layer = stringLayer
                    };
                    ms.AppendEntity(tag);
                    acTrans.AddNewlyCreatedDBObject(tag, true);

                    // LEAF regapp + XDATA.
                    EnsureLeafRegApp(acTrans, acCurDb);
                    // The xdata puts the key "tag_position" followed by the midpoint index on the
                    // polyline, so the tag's place in the path is kept with the string itself.
                    ResultBuffer xdata = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "tag_position"),
                        new TypedValue((int)DxfCode.ExtendedDataInteger32, midIdx));
                    stringPoly.XData = xdata;

                    // The commit happens before the summary message, which uses only pr and the
                    // layer name and needs no open objects.
                    acTrans.Commit();

                    ed.WriteMessage(
                        $"\nLEAFSTRINGMID: drew {pr.Path.Count}-panel string on layer '{stringLayer}'; " +
                        $"tag at panel index {midIdx} (handle {pr.Path[midIdx]}).\n" +
                        $"  Slice-2 (auto-Solve mid-tagging) deferred - gated on Settings.AllowMidpointStrings.\n");
                }
            }
            catch (System.Exception ex)
            {
                // The editor is fetched again because ed is scoped inside the try, and
                // null-conditional calls allow for no active document. The exception is reported
                // and tracked, not rethrown.
                Editor edFatal = Application.DocumentManager.MdiActiveDocument?.Editor;
                edFatal?.WriteMessage($"\nException in LEAFSTRINGMID: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFSTRINGMID");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Returns the XY diagonal of the entity's geometric extents and ignores Z. A 3 x 4 box
        /// gives 5. Any exception while reading extents yields 0, which callers treat as unknown.
        /// </summary>
        private static double TryGetEntityDiagonal(Entity ent)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                double dx = ext.MaxPoint.X - ext.MinPoint.X;
                double dy = ext.MaxPoint.Y - ext.MinPoint.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the midpoint of the XY extents with Z forced to 0, which is the box centre
        /// rather than a true centroid for irregular shapes. The fallback is returned when extents
        /// cannot be read.
        /// </summary>
        private static Point3d TryGetEntityCentroid(Entity ent, Point3d fallback)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                return new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    0);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Opens the regapp table for read and returns at once if LEAF exists. Otherwise it
        /// upgrades the table to write and adds the record through the caller's transaction, so the
        /// record persists only when that transaction commits.
        /// </summary>
        private static void EnsureLeafRegApp(Transaction tr, Database db)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has("LEAF")) return;
            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord { Name = "LEAF" };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // LEAFSTRINGCROSS. Not yet implemented; prints a pointer to the
        // design notes.
        [CommandMethod("ObteVio", "LEAFSTRINGCROSS", "LEAFSTRINGCROSS", CommandFlags.Modal)]
        public void LeafStringCross()
        {
            // Runs the same telemetry, authentication, document and hardware gates as the other
            // commands, then only prints a message. It has no catch, so any exception propagates
            // after finally clears CurrentCommand.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFSTRINGCROSS";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSTRINGCROSS");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;
                Autodesk.AutoCAD.EditorInput.Editor ed = acDoc.Editor;

                if (!IsHardwareConfigured(ed))
                    return;

                ed.WriteMessage("\nNYI: cross-area stringing (G46). " +
                    "See playbook/electrical/g46-cross-area-stringing.md for design.\n");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        // LEAFFRAMEGROUPCREATE. Mints a new FrameGroup record into
        // DrawingProperties.FrameGroups (unique by case-insensitive Name) from the
        // user-selected panel-group blocks on the configured layer. FrameHandles
        // keep the selection's first-encounter order; commits via
        // DrawingProperties.Save().
        [CommandMethod("ObteVio", "LEAFFRAMEGROUPCREATE", "LEAFFRAMEGROUPCREATE", CommandFlags.Modal)]
        public void LeafFrameGroupCreate()
        {
            // There is no catch here, so exceptions propagate to AutoCAD after finally clears
            // CurrentCommand.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFFRAMEGROUPCREATE";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFFRAMEGROUPCREATE");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;

                if (!IsHardwareConfigured(acDoc.Editor))
                    return;

                Editor ed = acDoc.Editor;
                Database db = acDoc.Database;

                // ----- 1. Read existing groups (snapshot for name-uniqueness check) --
                List<FrameGroup> existingGroups;
                // The lock is held only while reading. This snapshot serves the early duplicate
                // check, so a taken name is rejected before the user is asked to select anything.
                using (acDoc.LockDocument())
                {
                    DrawingProperties dp = new DrawingProperties();
                    // A null FrameGroups list is treated as empty.
                    existingGroups = dp.Default.FrameGroups ?? new List<FrameGroup>();
                }

                // ----- 2. Prompt for name (case-insensitive uniqueness) -----
                PromptStringOptions nameOpts = new PromptStringOptions(
                    "\nNew FrameGroup name: ")
                {
                    AllowSpaces = true
                };
                // AllowSpaces lets names contain spaces. A blank or whitespace-only answer is
                // handled the same as a cancel.
                PromptResult nameResult = ed.GetString(nameOpts);
                if (nameResult.Status != PromptStatus.OK
                    || string.IsNullOrWhiteSpace(nameResult.StringResult))
                {
                    ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: cancelled.\n");
                    return;
                }
                // The trimmed name is used both for the checks and for storage, so " Roof A " is
                // stored as "Roof A".
                string name = nameResult.StringResult.Trim();

                if (FrameGroupOps.ExistsByName(existingGroups, name))
                {
                    ed.WriteMessage(
                        $"\nLEAFFRAMEGROUPCREATE: a group named '{name}' already exists. " +
                        $"(Names are unique within a drawing, case-insensitive. " +
                        $"Use LEAFFRAMEGROUPRENAME or LEAFFRAMEGROUPDELETE first.)\n");
                    return;
                }

                // ----- 3. Selection: panel-group blocks on the configured layer -----
                string panelGroupLayer = ObteVio.Properties.Settings.Default.PanelGroupLayer;
                // An empty setting becomes "*", and the wildcard wrap below then yields "***",
                // which matches every layer. A setting of "PV" matches any layer whose name
                // contains PV, such as "PV-PANELS".
                if (string.IsNullOrEmpty(panelGroupLayer)) panelGroupLayer = "*";

                TypedValue[] selFilter = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.Layer, "*" + panelGroupLayer + "*")
                };
                PromptSelectionOptions selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = $"\nSelect panel-group blocks to include in '{name}' " +
                        $"(layer like \"{panelGroupLayer}\"):"
                };
                PromptSelectionResult selResult = ed.GetSelection(selOpts,
                    new SelectionFilter(selFilter));
                if (selResult.Status != PromptStatus.OK
                    || selResult.Value == null || selResult.Value.Count == 0)
                {
                    ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: nothing selected; cancelled.\n");
                    return;
                }

                // ----- 4. Iterate selection -> collect handles (first-encounter order) -----
                List<string> handles = new List<string>();
                using (acDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Handles are added in the order the selection set returns the IDs and are
                    // upper-cased like those in LEAFSTRINGMID. IDs that do not open as an Entity
                    // are skipped.
                    foreach (ObjectId oid in selResult.Value.GetObjectIds())
                    {
                        Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        string handleStr = ent.Handle.ToString().ToUpperInvariant();
                        handles.Add(handleStr);
                    }
                    // The transaction was only used for reading, so the commit just closes it.
                    tr.Commit();
                }

                // Reaching zero here means none of the selected IDs opened as an Entity.
                if (handles.Count == 0)
                {
                    ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: selection resolved to 0 entities; cancelled.\n");
                    return;
                }

                // ----- 5. Mint new FrameGroup and persist (read-modify-write pattern) -----
                using (acDoc.LockDocument())
                {
                    // A new DrawingProperties instance is created for the write, and the name is
                    // checked against its list before anything is appended.
                    DrawingProperties dp = new DrawingProperties();
                    List<FrameGroup> groups = dp.Default.FrameGroups ?? new List<FrameGroup>();

                    // Re-check uniqueness inside the lock — another session might have
                    // created the same name in the meantime.
                    if (FrameGroupOps.ExistsByName(groups, name))
                    {
                        ed.WriteMessage(
                            $"\nLEAFFRAMEGROUPCREATE: a group named '{name}' was just created " +
                            $"by another session. Re-run with a different name.\n");
                        return;
                    }

                    // The handles list is stored as is. ColorIndex starts at 0, and
                    // LastModifiedTicks records the creation time in UTC ticks.
                    FrameGroup newGroup = new FrameGroup
                    {
                        Name = name,
                        FrameHandles = handles,
                        ColorIndex = 0,
                        LastModifiedTicks = DateTime.UtcNow.Ticks
                    };
                    groups.Add(newGroup);

                    // The list is assigned back before Save, so a group list that started as null
                    // is replaced by the new one. The totals in the message include the new group.
                    dp.Default.FrameGroups = groups;
                    dp.Save();

                    ed.WriteMessage(
                        $"\nLEAFFRAMEGROUPCREATE: created group '{name}' with {handles.Count} " +
                        $"frame{(handles.Count == 1 ? "" : "s")}. " +
                        $"({groups.Count} group{(groups.Count == 1 ? "" : "s")} total " +
                        $"in this drawing.)\n");
                }
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        // LEAFCONVERTLEGACYFRAMES. Not yet implemented; prints a
        // pointer to the design notes.
        [CommandMethod("ObteVio", "LEAFCONVERTLEGACYFRAMES", "LEAFCONVERTLEGACYFRAMES", CommandFlags.Modal)]
        public void LeafConvertLegacyFrames()
        {
            // Runs the same gates as the other placeholder commands and ends after printing the
            // design pointer.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCONVERTLEGACYFRAMES";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCONVERTLEGACYFRAMES");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;

                if (!IsHardwareConfigured(acDoc.Editor))
                    return;

                acDoc.Editor.WriteMessage("\nNYI: convert legacy 2D frames (G22). " +
                    "See playbook/layout/g22-convert-legacy-frames.md for design.\n");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        public void LeafAdaptPositions()
        {
            // Message-only handler; its telemetry name uses the method's casing rather than an
            // upper-case command name.
            Test1.Telemetry.Telemetry.CurrentCommand = "LeafAdaptPositions";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LeafAdaptPositions");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;

                if (!IsHardwareConfigured(acDoc.Editor))
                    return;

                acDoc.Editor.WriteMessage("\nNYI: adapt frames to terrain (G23 - Adapt to Positions). " +
                    "See playbook/layout/g23-adapt-to-positions-and-settings.md for design.\n");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        public void LeafAdaptSettings()
        {
            // Message-only handler with the same gates as LeafAdaptPositions and a different
            // message.
            Test1.Telemetry.Telemetry.CurrentCommand = "LeafAdaptSettings";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LeafAdaptSettings");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null) return;

                if (!IsHardwareConfigured(acDoc.Editor))
                    return;

                acDoc.Editor.WriteMessage("\nNYI: re-pack frames with new settings (G23 - Adapt by Settings). " +
                    "See playbook/layout/g23-adapt-to-positions-and-settings.md for design.\n");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "ImportSolarEdgePDF", "ImportSolarEdgePDF", CommandFlags.Modal)]
        public void ImportSolarEdgePdf()
        {
            // Runs only the authentication gate, with no document or hardware check, then hands
            // all work to a new BranchCmd created with false.
            Test1.Telemetry.Telemetry.CurrentCommand = "ImportSolarEdgePDF";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("ImportSolarEdgePDF");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;

                var cmdClass = new BranchCmd(false);
                cmdClass.ImportSolarEdgePdf();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("ObteVio", "-ImportSolarEdgePDF", "-ImportSolarEdgePDF", CommandFlags.Modal)]
        public void ImportSolarEdgePdfScripted()
        {
            // Dash-prefixed command-line variant of ImportSolarEdgePDF. It calls BranchCmd's
            // scripted entry point instead of the interactive one.
            Test1.Telemetry.Telemetry.CurrentCommand = "-ImportSolarEdgePDF";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("-ImportSolarEdgePDF");

                if (!checkAuthentication())
                    return;

                Document acDoc = Application.DocumentManager.MdiActiveDocument;

                var cmdClass = new BranchCmd(false);
                cmdClass.ImportSolarEdgePdfScripted();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [CommandMethod("LEAFSTATUS")]
        public void CheckAuthStatus()
        {
            // Uses a disposable telemetry scope instead of setting and clearing CurrentCommand. It
            // has no authentication gate, since reporting that state is its whole job.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSTATUS"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSTATUS");
            Document acDoc = Application.DocumentManager.MdiActiveDocument;

            // Auth0Service.IsAuthenticated decides which of the two messages is printed. When not
            // logged in, the user is pointed to LEAFLOGIN.
            if (Auth0Service.IsAuthenticated)
            {
                acDoc.Editor.WriteMessage("\n✓ Authenticated and ready\n");
            }
            else
            {
                acDoc.Editor.WriteMessage("\n✗ Not authenticated. Run LEAFLOGIN to login.\n");
            }
            } // end LEAFSTATUS telemetry scope
        }

        [CommandMethod("LEAFUPDATE")]
        public void CheckForUpdate()
        {
            // Announces the check when an editor is available, then calls UpdateChecker.CheckNow
            // whether or not a document is open.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFUPDATE"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFUPDATE");
                Editor? ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nChecking for updates...\n");
                UpdateChecker.CheckNow();
            } // end LEAFUPDATE telemetry scope
        }

    [CommandMethod("LEAFVERSION")]
    public void ShowVersion()
    {
        // The version event is tracked before the editor check, so it is recorded even when no
        // document is open and nothing is printed.
        using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFVERSION"))
        {
            Test1.Telemetry.Telemetry.TrackEvent("LEAFVERSION");
            Editor? ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            // Reads the assembly metadata entry keyed "LeafBuildSha". It is null when absent, and
            // LeafVersionText.Format receives it along with the version string, which is also null
            // when there is no version.
            string? buildSha = assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "LeafBuildSha")?.Value;
            if (ed == null) return;

            ed.WriteMessage($"\n{LeafVersionText.Format(version?.ToString(), buildSha)}\n");
        } // end LEAFVERSION telemetry scope
        }
    }
}
