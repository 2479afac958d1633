/*
 * Registers AutoCAD commands in the ObteVio group for panel stringing, frame groups, PDF import
 * and plug-in status. LEAFSTRINGMID does the geometry work: it takes two picked panel blocks,
 * gathers same-layer panels in a window around them, and asks StringMidpointPlacer for a path and
 * a middle index. It then draws a polyline through the panel centres, adds a MID text, and
 * attaches LEAF xdata holding that index. LEAFFRAMEGROUPCREATE turns a user selection into a named
 * FrameGroup saved through DrawingProperties. Most commands share one frame: store the command
 * name for telemetry, check authentication, then clear the name in a finally block.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using ObteVio; // For DrawingProperties class
using ObteVio.Core;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Draws a string polyline between two endpoint panels through the panels linking them, and
        /// marks the panel at the placer's middle index.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFSTRINGMID", "LEAFSTRINGMID",
    CommandFlags.Modal)]
public void LeafStringMid()
{
    // Set before the try so the finally block clears it on every exit, including the early returns
    // and exceptions below.
    Test1.Telemetry.Telemetry.CurrentCommand = "LEAFSTRINGMID";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFSTRINGMID");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        var db = doc.Database;
        if (!IsHardwareConfigured(ed)) return;

        // Passing false to AddAllowedClass also accepts classes derived from BlockReference; the
        // same options are built again for the second pick.
        var firstOpts = new PromptEntityOptions(
            "\nLEAFSTRINGMID: select FIRST endpoint panel: ");
        firstOpts.SetRejectMessage("\nMust be a BlockReference (panel).");
        firstOpts.AddAllowedClass(typeof(BlockReference), false);
        var firstRes = ed.GetEntity(firstOpts);
        if (firstRes.Status != PromptStatus.OK)
        {
            ed.WriteMessage("\nLEAFSTRINGMID: cancelled.\n");
            return;
        }

        var secondOpts = new PromptEntityOptions(
            "\nLEAFSTRINGMID: select SECOND endpoint panel: ");
        secondOpts.SetRejectMessage("\nMust be a BlockReference (panel).");
        secondOpts.AddAllowedClass(typeof(BlockReference), false);
        var secondRes = ed.GetEntity(secondOpts);
        if (secondRes.Status != PromptStatus.OK)
        {
            ed.WriteMessage("\nLEAFSTRINGMID: cancelled.\n");
            return;
        }

        // Picking the same panel twice is refused here, before the document is locked or a
        // transaction opened.
        if (firstRes.ObjectId == secondRes.ObjectId)
        {
            ed.WriteMessage(
                "\nLEAFSTRINGMID: endpoints must be distinct panels.\n");
            return;
        }

        // An empty or null StringLayer setting falls back to LEAF-STRINGS; the chosen name is used
        // for both the polyline and the MID text.
        var props = new DrawingProperties();
        string stringLayer = string.IsNullOrEmpty(props.Default?.StringLayer)
            ? "LEAF-STRINGS" : props.Default.StringLayer;
        AcadCommandBase.GetLayer(db, stringLayer, 1);

        // One transaction covers reading, selecting and drawing. If an exception escapes before
        // the final Commit, the transaction is disposed without committing, so no partial string
        // is left behind.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var first = tr.GetObject(firstRes.ObjectId, OpenMode.ForRead)
                as BlockReference;
            var second = tr.GetObject(secondRes.ObjectId, OpenMode.ForRead)
                as BlockReference;
            if (first == null || second == null)
            {
                ed.WriteMessage(
                    "\nLEAFSTRINGMID: picked entities are not BlockReferences.\n");
                // Nothing has been written yet, so committing here only closes the transaction;
                // the same holds for the other early exits before the drawing step.
                tr.Commit();
                return;
            }

            string firstLayer = first.Layer ?? "";
            string secondLayer = second.Layer ?? "";
            // Layer acts as the group key: the two endpoints must share it, and the candidate
            // filter below keeps only blocks on that same layer.
            if (!string.Equals(firstLayer, secondLayer,
                System.StringComparison.OrdinalIgnoreCase))
            {
                ed.WriteMessage(
                    "\nLEAFSTRINGMID: endpoints must be on the same layer (got '" +
                    firstLayer + "' vs '" + secondLayer +
                    "'). Slice-1 uses layer as panel-group proxy.\n");
                tr.Commit();
                return;
            }

            // The first panel's extents set the scale for every distance below. Example: a 2 by 1
            // panel gives sqrt(5), about 2.236, so adjacency is about 3.354.
            double diagonal = TryGetEntityDiagonal(first);
            // TryGetEntityDiagonal returns 0 when extents can't be read, so a unit diagonal keeps
            // the threshold, the band and the text height positive.
            if (diagonal <= 0.0) diagonal = 1.0;
            double adjacencyDistance = diagonal * 1.5;

            // Centres come from the extents box, falling back to the insertion point when extents
            // fail.
            Point3d firstCentre = TryGetEntityCentroid(first, first.Position);
            Point3d secondCentre = TryGetEntityCentroid(second, second.Position);
            // The search band is the box around both centres grown by six diagonals on every side.
            // Example: centres (0,0) and (20,0) with diagonal 2 give X from -12 to 32 and Y from
            // -12 to 12.
            double minX = System.Math.Min(firstCentre.X, secondCentre.X) - diagonal * 6.0;
            double maxX = System.Math.Max(firstCentre.X, secondCentre.X) + diagonal * 6.0;
            double minY = System.Math.Min(firstCentre.Y, secondCentre.Y) - diagonal * 6.0;
            double maxY = System.Math.Max(firstCentre.Y, secondCentre.Y) + diagonal * 6.0;

            var filter = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.LayerName, firstLayer)
            };
            // Panels outside this crossing window never enter the node list, so the placer cannot
            // route through them.
            var selRes = ed.SelectCrossingWindow(
                new Point3d(minX, minY, 0.0),
                new Point3d(maxX, maxY, 0.0),
                new SelectionFilter(filter));
            if (selRes.Status != PromptStatus.OK || selRes.Value == null)
            {
                ed.WriteMessage(
                    "\nLEAFSTRINGMID: no candidate panels found in selection band.\n");
                tr.Commit();
                return;
            }

            // Handles are stored as uppercase hex strings, so the endpoint handles and the
            // candidate handles compare as equal strings.
            var nodes = new List<PanelNode>();
            string firstHandle = first.Handle.ToString().ToUpper();
            string secondHandle = second.Handle.ToString().ToUpper();
            bool foundFirst = false;
            bool foundSecond = false;
            foreach (ObjectId id in selRes.Value.GetObjectIds())
            {
                var panel = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (panel == null) continue;
                Point3d centre = TryGetEntityCentroid(panel, panel.Position);
                string handle = panel.Handle.ToString().ToUpper();
                nodes.Add(new PanelNode(handle, firstLayer, centre.X, centre.Y,
                    System.Array.Empty<string>()));
                if (handle == firstHandle) foundFirst = true;
                if (handle == secondHandle) foundSecond = true;
            }

            // The placer is keyed by handle, so both endpoints must appear among the collected
            // nodes before it is called.
            if (!foundFirst || !foundSecond)
            {
                ed.WriteMessage(
                    "\nLEAFSTRINGMID: endpoint panels missing from candidate set; aborting.\n");
                tr.Commit();
                return;
            }

            // Adjacency is built from the nodes and the 1.5-diagonal threshold, and then searched
            // between the two endpoint handles. The result carries Status, Reason, MidIndex and
            // Path, an ordered list of handles.
            var result = StringMidpointPlacer.FindMidpointString(
                StringMidpointPlacer.BuildAdjacencyByProximity(nodes, adjacencyDistance),
                firstHandle, secondHandle);
            if (result.Status != MidpointPlacementStatus.Success)
            {
                string problem;
                // Turns each failure status into a user message; the default case covers any
                // status not listed.
                switch (result.Status)
                {
                    case MidpointPlacementStatus.DifferentGroups:
                        problem = "endpoints in different groups (layer mismatch)";
                        break;
                    case MidpointPlacementStatus.NoPath:
                        problem = "no adjacency path between endpoints (panels not contiguous)";
                        break;
                    case MidpointPlacementStatus.PathTooShort:
                        problem = "path too short - use SingleString for 2-panel selections";
                        break;
                    case MidpointPlacementStatus.EndpointNotFound:
                        problem = "endpoint not in candidate map (try widening selection)";
                        break;
                    default:
                        problem = "unknown placer error";
                        break;
                }
                ed.WriteMessage("\nLEAFSTRINGMID: " + problem + ". Reason: " +
                    result.Reason + "\n");
                tr.Commit();
                return;
            }

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Maps each handle to its centre; handles are unique within a database, so
            // ToDictionary meets no duplicate keys.
            var positions = nodes.ToDictionary(n => n.Handle,
                n => new Point2d(n.X, n.Y));

            var pline = new Polyline();
            pline.Layer = stringLayer;
            // Vertices follow the path order, and each gets zero bulge and widths, so the polyline
            // is made of straight segments from centre to centre.
            for (int index = 0; index < result.Path.Count; index++)
            {
                Point2d vertex = positions[result.Path[index]];
                pline.AddVertexAt(index, vertex, 0.0, 0.0, 0.0);
            }
            // The entity is appended to model space before it is registered with the transaction,
            // as AutoCAD requires for new objects.
            modelSpace.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);

            // The MID text sits at the centre of the path entry at MidIndex. Its height is 0.4
            // times the diagonal, so a 2.236 diagonal gives about 0.894.
            int midIndex = result.MidIndex;
            Point2d midPoint = positions[result.Path[midIndex]];
            var tag = new DBText
            {
                Position = new Point3d(midPoint.X, midPoint.Y, 0.0),
                TextString = "MID",
                Height = diagonal * 0.4,
                Layer = stringLayer
            };
            modelSpace.AppendEntity(tag);
            tr.AddNewlyCreatedDBObject(tag, true);

            // AutoCAD rejects xdata whose application name is not registered, so LEAF must exist
            // before XData is assigned.
            EnsureLeafRegApp(tr, db);
            // Stores the key tag_position and the middle index as a 32-bit integer, so the tagged
            // vertex can be found again from the polyline alone.
            pline.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "tag_position"),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, midIndex));

            tr.Commit();
            ed.WriteMessage(
                string.Format("\nLEAFSTRINGMID: drew {0}-panel string on layer '{1}'; ",
                    result.Path.Count, stringLayer) +
                string.Format("tag at panel index {0} (handle {1}).\n",
                    midIndex, result.Path[midIndex]) +
                "  Slice-2 (auto-Solve mid-tagging) deferred - gated on Settings.AllowMidpointStrings.\n");
        }
    }
    catch (System.Exception ex)
    {
        // The active document may be gone by now, so both lookups are null-conditional; the
        // exception is also sent to telemetry.
        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager
            .MdiActiveDocument?.Editor?.WriteMessage(
                "\nException in LEAFSTRINGMID: " + ex.Message);
        Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFSTRINGMID");
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

/// <summary>
/// Returns the length of the XY diagonal of the entity's extents, or 0 when reading the extents
/// throws; callers treat 0 as "no size known".
/// </summary>
private static double TryGetEntityDiagonal(Entity ent)
{
    try
    {
        var ext = ent.GeometricExtents;
        double width = ext.MaxPoint.X - ext.MinPoint.X;
        double height = ext.MaxPoint.Y - ext.MinPoint.Y;
        return System.Math.Sqrt(width * width + height * height);
    }
    catch
    {
        return 0.0;
    }
}

/// <summary>
/// Returns the centre of the XY extents box with Z forced to 0, or the given fallback when reading
/// the extents throws.
/// </summary>
private static Point3d TryGetEntityCentroid(Entity ent, Point3d fallback)
{
    try
    {
        var ext = ent.GeometricExtents;
        return new Point3d(
            (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
            (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
            0.0);
    }
    catch
    {
        return fallback;
    }
}

/// <summary>
/// Opens the table for read and upgrades it only when LEAF is missing, so repeated calls add no
/// duplicate; the new record belongs to the caller's transaction.
/// </summary>
private static void EnsureLeafRegApp(Transaction tr, Database db)
{
    var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
    if (regAppTable.Has("LEAF")) return;
    regAppTable.UpgradeOpen();
    var record = new RegAppTableRecord { Name = "LEAF" };
    regAppTable.Add(record);
    tr.AddNewlyCreatedDBObject(record, true);
}

[CommandMethod("ObteVio", "LEAFSTRINGCROSS", "LEAFSTRINGCROSS",
    CommandFlags.Modal)]
public void LeafStringCross()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "LEAFSTRINGCROSS";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFSTRINGCROSS");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!IsHardwareConfigured(doc.Editor)) return;
        doc.Editor.WriteMessage(
            "\nNYI: cross-area stringing (G46). See playbook/electrical/" +
            "g46-cross-area-stringing.md for design.\n");
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

/// <summary>
/// Prompts for a unique group name, collects handles of selected panel-group blocks, and saves them
/// as a new FrameGroup in the drawing's properties.
/// </summary>
[CommandMethod("ObteVio", "LEAFFRAMEGROUPCREATE",
    "LEAFFRAMEGROUPCREATE", CommandFlags.Modal)]
public void LeafFrameGroupCreate()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "LEAFFRAMEGROUPCREATE";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFFRAMEGROUPCREATE");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!IsHardwareConfigured(doc.Editor)) return;
        var ed = doc.Editor;
        var db = doc.Database;

        List<FrameGroup> existing;
        // Existing groups are read under a document lock; a null list is treated as empty.
        using (doc.LockDocument())
        {
            existing = new DrawingProperties().Default.FrameGroups
                ?? new List<FrameGroup>();
        }

        var nameOpts = new PromptStringOptions("\nNew FrameGroup name: ");
        nameOpts.AllowSpaces = true;
        var nameRes = ed.GetString(nameOpts);
        // A cancelled prompt and a blank or whitespace-only name both end the command; the
        // accepted name is trimmed.
        if (nameRes.Status != PromptStatus.OK ||
            string.IsNullOrWhiteSpace(nameRes.StringResult))
        {
            ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: cancelled.\n");
            return;
        }

        string name = nameRes.StringResult.Trim();
        // Duplicates are checked before selection, so the user is not asked to pick blocks for a
        // name that will be refused.
        if (FrameGroupOps.ExistsByName(existing, name))
        {
            ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: a group named '" + name +
                "' already exists. (Names are unique within a drawing, " +
                "case-insensitive. Use LEAFFRAMEGROUPRENAME or " +
                "LEAFFRAMEGROUPDELETE first.)\n");
            return;
        }

        // The setting is wrapped in wildcards to match layer names containing it. Example: PANEL
        // becomes *PANEL*, while an empty setting becomes *** and matches every layer.
        string layerPattern = Properties.Settings.Default.PanelGroupLayer;
        if (string.IsNullOrEmpty(layerPattern)) layerPattern = "*";
        var filter = new TypedValue[]
        {
            new TypedValue((int)DxfCode.Start, "INSERT"),
            new TypedValue((int)DxfCode.LayerName, "*" + layerPattern + "*")
        };

        var selOpts = new PromptSelectionOptions();
        selOpts.MessageForAdding = "\nSelect panel-group blocks to include in '" +
            name + "' (layer like \"" + layerPattern + "\"):";
        var selRes = ed.GetSelection(selOpts, new SelectionFilter(filter));
        if (selRes.Status != PromptStatus.OK || selRes.Value == null ||
            selRes.Value.Count == 0)
        {
            ed.WriteMessage(
                "\nLEAFFRAMEGROUPCREATE: nothing selected; cancelled.\n");
            return;
        }

        // The read-only transaction only converts each selected object into an uppercase hex
        // handle; objects that are not Entity are skipped.
        var handles = new List<string>();
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in selRes.Value.GetObjectIds())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                handles.Add(ent.Handle.ToString().ToUpper());
            }
            tr.Commit();
        }

        if (handles.Count == 0)
        {
            ed.WriteMessage(
                "\nLEAFFRAMEGROUPCREATE: selection resolved to 0 entities; cancelled.\n");
            return;
        }

        // Properties are read fresh and the name is checked again, because the earlier list was
        // read before the prompts. The group is added to this second list, which is then saved.
        using (doc.LockDocument())
        {
            var props = new DrawingProperties();
            var groups = props.Default.FrameGroups ?? new List<FrameGroup>();
            if (FrameGroupOps.ExistsByName(groups, name))
            {
                ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: a group named '" + name +
                    "' was just created by another session. Re-run with a " +
                    "different name.\n");
                return;
            }

            // New groups start with ColorIndex 0, and the timestamp is taken from UtcNow ticks.
            var group = new FrameGroup
            {
                Name = name,
                FrameHandles = handles,
                ColorIndex = 0,
                LastModifiedTicks = System.DateTime.UtcNow.Ticks
            };
            groups.Add(group);
            props.Default.FrameGroups = groups;
            props.Save();
            // The summary adds an "s" to frame and group unless the count is exactly 1.
            ed.WriteMessage("\nLEAFFRAMEGROUPCREATE: created group '" + name +
                "' with " +
                string.Format("{0} frame{1}. ", handles.Count,
                    handles.Count == 1 ? "" : "s") +
                string.Format("({0} group{1} total ", groups.Count,
                    groups.Count == 1 ? "" : "s") +
                "in this drawing.)\n");
        }
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

[CommandMethod("ObteVio", "LEAFCONVERTLEGACYFRAMES",
    "LEAFCONVERTLEGACYFRAMES", CommandFlags.Modal)]
public void LeafConvertLegacyFrames()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCONVERTLEGACYFRAMES";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFCONVERTLEGACYFRAMES");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!IsHardwareConfigured(doc.Editor)) return;
        doc.Editor.WriteMessage(
            "\nNYI: convert legacy 2D frames (G22). See playbook/layout/" +
            "g22-convert-legacy-frames.md for design.\n");
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

public void LeafAdaptPositions()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "LeafAdaptPositions";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LeafAdaptPositions");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!IsHardwareConfigured(doc.Editor)) return;
        doc.Editor.WriteMessage(
            "\nNYI: adapt frames to terrain (G23 - Adapt to Positions). " +
            "See playbook/layout/" +
            "g23-adapt-to-positions-and-settings.md for design.\n");
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

public void LeafAdaptSettings()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "LeafAdaptSettings";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("LeafAdaptSettings");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!IsHardwareConfigured(doc.Editor)) return;
        doc.Editor.WriteMessage(
            "\nNYI: re-pack frames with new settings (G23 - Adapt by " +
            "Settings). See playbook/layout/" +
            "g23-adapt-to-positions-and-settings.md for design.\n");
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

        /// <summary>
        /// Delegates the whole import to BranchCmd; unlike the layout commands, it checks
        /// authentication but not hardware configuration.
        /// </summary>
        [CommandMethod("ObteVio", "ImportSolarEdgePDF", "ImportSolarEdgePDF", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        
        public void ImportSolarEdgePdf()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "ImportSolarEdgePDF";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("ImportSolarEdgePDF");
                if (!checkAuthentication()) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                BranchCmd BC = new BranchCmd(false);
                BC.ImportSolarEdgePdf();
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

/// <summary>
/// By AutoCAD convention, a leading hyphen names the command-line form of a command; this one calls
/// BranchCmd's scripted import instead of the interactive one.
/// </summary>
[CommandMethod("ObteVio", "-ImportSolarEdgePDF", "-ImportSolarEdgePDF",
    CommandFlags.Modal)]
public void ImportSolarEdgePdfScripted()
{
    Test1.Telemetry.Telemetry.CurrentCommand = "-ImportSolarEdgePDF";
    try
    {
        Test1.Telemetry.Telemetry.TrackEvent("-ImportSolarEdgePDF");
        if (!checkAuthentication()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Application
            .DocumentManager.MdiActiveDocument;
        var bc = new BranchCmd(false);
        bc.ImportSolarEdgePdfScripted();
    }
    finally
    {
        Test1.Telemetry.Telemetry.CurrentCommand = null;
    }
}

[CommandMethod("LEAFSTATUS")]
        public void CheckAuthStatus()
        {
            // The telemetry scope wraps the command in place of the set-and-clear pattern. The
            // command skips checkAuthentication, so it still reports when the user is logged out.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSTATUS"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSTATUS");
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (Auth0Service.IsAuthenticated)
                {
                    doc.Editor.WriteMessage("\n✓ Authenticated and ready\n");
                }
                else
                {
                    doc.Editor.WriteMessage("\n✗ Not authenticated. Run LEAFLOGIN to login.\n");
                }
            }
        }

[CommandMethod("LEAFUPDATE")]
public void CheckForUpdate()
{
    // The editor may be absent, so the progress message is optional, while UpdateChecker.CheckNow
    // runs either way.
    using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFUPDATE"))
    {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFUPDATE");
        var ed = Autodesk.AutoCAD.ApplicationServices.
            Application.DocumentManager.MdiActiveDocument?.Editor;
        ed?.WriteMessage("\nChecking for updates...\n");
        UpdateChecker.CheckNow();
    }
}

        [CommandMethod("LEAFVERSION")]
        public void ShowVersion()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFVERSION"))
            {
            Test1.Telemetry.Telemetry.TrackEvent("LEAFVERSION");
            var ed = Autodesk.AutoCAD.ApplicationServices.
                Application.DocumentManager.MdiActiveDocument?.Editor;
            // The version comes from the assembly name, and the build sha from the LeafBuildSha
            // metadata attribute. Either one can be null, and both are passed to
            // LeafVersionText.Format as they are.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var v = asm.GetName().Version;
            var sha = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "LeafBuildSha")?.Value;
            ed?.WriteMessage("\n" + LeafVersionText.Format(v?.ToString(), sha) + "\n");
        }
    }
}
}
