using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Linq;
using System.Windows.Interop;
using System.Collections.Generic;
using ObteVio.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Leaf_3dsMax.common;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio;
public partial class ObteVioCommands
{
    #region Developer Commands

    /// <summary>
    /// LEAFSOLVERDEBUG — toggle the solver debug trace.
    ///
    /// The trace is written under %TEMP%\LeafSolverDebug.
    /// </summary>
    [CommandMethod("LEAFSOLVERDEBUG")]
    public void SolverDebug()
    {
        // The scope is disposed on every exit, including the early return when no editor is
        // available.
        using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSOLVERDEBUG")) {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFSOLVERDEBUG");
        Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        if (ed == null) return;

        // The default offers the opposite of the current state, so pressing Enter flips it. With
        // the trace enabled, the default is "Off".
        string toggleStr = SolverDebugHelper.Enabled ? "Off" : "On";

        PromptKeywordOptions pko = new PromptKeywordOptions(
            $"\nSolver debug [On/Off] <{toggleStr}>: ");
        pko.Keywords.Add("On");
        pko.Keywords.Add("Off");
        pko.Keywords.Default = toggleStr;
        pko.AllowNone = true;

        PromptResult pr = ed.GetKeywords(pko);
        // None is the empty Enter that AllowNone permits. Cancel or any other status leaves the
        // setting unchanged.
        if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK &&
            pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None)
            return;

        // With None, StringResult carries no keyword, so the offered default is used instead.
        string choice = (pr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            ? pr.StringResult
            : toggleStr;
        // Only the two listed keywords can come back here. Any other text leaves the setting as it
        // was.
        if (string.Equals(choice, "On", StringComparison.OrdinalIgnoreCase))
            SolverDebugHelper.Enabled = true;
        else if (string.Equals(choice, "Off", StringComparison.OrdinalIgnoreCase))
            SolverDebugHelper.Enabled = false;

        ed.WriteMessage("\n" + SolverDebugStatusText.Line(SolverDebugHelper.Enabled,
            Path.Combine(Path.GetTempPath(), "LeafSolverDebug")) + "\n");
        }
    }

    [CommandMethod("ZZDEV")]
    public void ZZDev()
    {
        using (Test1.Telemetry.Telemetry.BeginCommandScope("ZZDEV")) {
        Test1.Telemetry.Telemetry.TrackEvent("ZZDEV");
        var devForm = new DevToolsForm();
        // Modal, so the command does not return until the form is closed.
        devForm.ShowDialog();
        }
    }

    #endregion

    #region Telemetry

    /// <summary>
    /// LEAFTELEMETRY — show or change the telemetry privacy mode
    /// (Full/Errors/Off) for this machine.
    /// </summary>
    [CommandMethod("LEAFTELEMETRY")]
    public void TelemetrySetting()
    {
        using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTELEMETRY")) {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFTELEMETRY");
        Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        if (ed == null) return;

        // The enum name becomes the default keyword and the bracketed prompt value, so it must
        // read as one of the three keywords below.
        string current = GoogleCloudTelemetry.ReadPrivacyMode().ToString();

        PromptKeywordOptions pko = new PromptKeywordOptions(
            $"\nTelemetry [Full/Errors/Off] <{current}>:")
        {
            AllowNone = true
        };
        pko.Keywords.Add("Full");
        pko.Keywords.Add("Errors");
        pko.Keywords.Add("Off");
        pko.Keywords.Default = current;

        PromptResult result = ed.GetKeywords(pko);
        if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK &&
            result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None)
        {
            return;
        }

        // Pressing Enter keeps the current mode. A typed keyword is normalized first so that it
        // matches an enum member name.
        string chosen = result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None
            ? current
            : TelemetryModeChoice.Normalize(result.StringResult);

        // Enum.Parse is case-sensitive and throws on an unknown name, so chosen must be an exact
        // member name of TelemetryPrivacyMode.
        TelemetryPrivacyMode mode = (TelemetryPrivacyMode)Enum.Parse(typeof(TelemetryPrivacyMode), chosen);

        // Saving is skipped when the mode is unchanged. A failed save returns before the status
        // line, so the message never reports a mode that was not stored.
        if (chosen != current && !GoogleCloudTelemetry.WritePrivacyMode(mode))
        {
            ed.WriteMessage("\nCould not save the telemetry setting.");
            return;
        }

        ed.WriteMessage("\n" + TelemetryModeChoice.StatusLine(current, chosen));
        }
    }

    #endregion

    #region LBD Placement

    /// <summary>
    /// LEAFPLACELBD — insert an LBD block on a picked feeder cable at the
    /// point closest to the pick. The parent feeder handle is stored in the
    /// block's XData; the feeder polyline itself is left intact.
    /// </summary>
    [CommandMethod(
        "ObteVio",
        "LEAFPLACELBD",
        "LEAFPLACELBD",
        CommandFlags.Modal)]
    public void LeafPlaceLbdCmd()
    {
        // Set before the try so the finally clears it on every exit path, including the early
        // returns.
        Test1.Telemetry.Telemetry.CurrentCommand = "LEAFPLACELBD";
        try {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFPLACELBD");
        // Returning here still runs the finally block, which clears CurrentCommand.
        if (!checkAuthentication()) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
        Database db = doc.Database;

        // 1) Pick the feeder cable.
        PromptEntityOptions peo = new PromptEntityOptions(
            "\nPick a feeder cable for LBD insertion: ");
        peo.SetRejectMessage("\nMust be a Polyline.");
        peo.AddAllowedClass(typeof(Polyline), false);

        PromptEntityResult per = ed.GetEntity(peo);
        if (per.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            ed.WriteMessage("\nLEAFPLACELBD: cancelled.\n");
            return;
        }

        // 2) Find the insertion point on the feeder and remember its handle.
        Point3d insertPoint;
        string feederHandle;
        // This transaction only reads. The point and handle are copied out so they stay valid
        // after it closes.
        using (OpenCloseTransaction readTr = db.TransactionManager.StartOpenCloseTransaction())
        {
            Polyline feeder = (Polyline)readTr.GetObject(per.ObjectId, OpenMode.ForRead);
            // Passing false keeps the point on the polyline itself rather than on an extension of
            // an end segment, so a pick past either end lands on that end vertex.
            insertPoint = feeder.GetClosestPointTo(
                per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem), false);
            // The handle string is stored rather than the ObjectId, because handles persist with
            // the drawing and ObjectIds do not outlive the session.
            feederHandle = feeder.Handle.ToString();
            readTr.Commit();
        }

        // 3) Resolve the target layer.
        DrawingProperties dp = new DrawingProperties();
        // Falls back to "LBD" when no settings exist or the configured layer name is empty.
        string layerName = string.IsNullOrEmpty(dp.Default?.LbdLayer) ? "LBD" : dp.Default.LbdLayer;
        // The layer is made sure to exist before the insert transaction starts, because assigning
        // a layer name that is not in the layer table fails.
        AcadCommandBase.GetLayer(db, layerName, 30);

        // 4) Insert the LBD block and tag it with the parent feeder handle.
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The application name has to be registered in this drawing before XData that uses it
            // is assigned to the block.
            LbdBlockFactory.EnsureLbdRegApp(tr, db);
            ObjectId blockId = LbdBlockFactory.EnsureLbdBlockExists(tr, db, 0.25);

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            using (BlockReference lbd = new BlockReference(insertPoint, blockId))
            {
                lbd.Layer = layerName;
                modelSpace.AppendEntity(lbd);
                tr.AddNewlyCreatedDBObject(lbd, true);

                using (ResultBuffer xdata = LbdBlockFactory.BuildLbdXData(feederHandle))
                {
                    lbd.XData = xdata;
                    // The commit comes after the XData is set, so the block and its feeder tag are
                    // saved together. An exception before this point aborts the whole insert.
                    tr.Commit();

                    ed.WriteMessage(
                        $"\nLEAFPLACELBD: placed LBD at ({insertPoint.X:F2}, {insertPoint.Y:F2}) " +
                        $"on layer {layerName}; parent feeder handle={feederHandle}.\n" +
                        "  Note: cable-split deferred - parent feeder polyline left intact (G55 follow-up).\n");
                }
            }
        }

        } // try
        catch (System.Exception ex)
        {
            // The try block's editor is out of scope here, so it is fetched again. It may be null
            // if no document is active.
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage($"\nException in LEAFPLACELBD: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFPLACELBD");
        }
        finally
        {
            Test1.Telemetry.Telemetry.CurrentCommand = null;
        }
    }

    #endregion

    #region Shading Loss Map

    // ============================================================
    //   LEAF SHADING LOSS MAP
    //   Overlays panel colours by yearly POA shade-loss bin using the
    //   per-module cache written by earlier shade runs.
    // ============================================================

    /// <summary>
    /// LEAFSHADELOSSMAP — recolours panel BlockReferences in the drawing by the
    /// yearly POA shade-loss bin stored for that block's handle in the
    /// per-module cache.
    ///
    /// Call-order contract:
    ///   1. Run shading analysis (LEAFSHADE or LEAFPERMODULESHADEDEMO) **first**
    ///      so the per-module cache in DrawingProperties is filled. This command
    ///      only reads that cache; it does NOT run the simulator itself.
    ///   2. Then run LEAFSHADELOSSMAP to apply the colour overlay.
    ///
    /// No cached data -> writes a helpful message.
    ///
    /// Panel colour is set as a true colour. If a handle no longer resolves
    /// (drawing changed since last shading run) the panel is skipped and counted.
    /// </summary>
    [CommandMethod(
        "ObteVio",
        "LEAFSHADELOSSMAP",
        "LEAFSHADELOSSMAP",
        CommandFlags.Modal)]
    public void LeafShadeLossMapCmd()
    {
        Test1.Telemetry.Telemetry.CurrentCommand = "LEAFSHADELOSSMAP";
        try {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADELOSSMAP");
        if (!checkAuthentication()) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
        if (doc == null || ed == null) return;

        // 1) Read the per-module cache from DrawingProperties
        //    (a Dictionary<string, double> keyed by BlockReference handle).
        DrawingProperties dp = new DrawingProperties();
        // Keys are block reference handles in hex; each value is the yearly loss passed to the
        // gradient.
        Dictionary<string, double> cache = dp.Default?.ShadeLossPerModule;

        // No cache means no drawing change and no flag change.
        if (cache == null || cache.Count == 0)
        {
            ed.WriteMessage(
                "\nLEAFSHADELOSSMAP: no cached per-module shading data found.\n" +
                "  Run shading analysis (LEAFSHADE / LEAFPERMODULESHADEDEMO) first,\n" +
                "  then re-run LEAFSHADELOSSMAP to apply the heatmap colour overlay.\n");
            return;
        }

        // 2) Resolve each handle to a BlockReference and set its colour.
        int recoloured = 0;
        int skippedMissing = 0;
        Database db = doc.Database;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (KeyValuePair<string, double> kv in cache)
            {
                // Empty keys are skipped without being counted in skippedMissing.
                if (string.IsNullOrEmpty(kv.Key)) continue;

                // Key is the hexadecimal handle of the BlockReference.
                if (!long.TryParse(
                        kv.Key,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out long handleValue))
                {
                    skippedMissing++;
                    continue;
                }

                Handle handle = new Handle(handleValue);
                // The handle may be missing or erased if panels were deleted or replaced since the
                // last shading run.
                if (!db.TryGetObjectId(handle, out ObjectId objId) ||
                    objId.IsNull || objId.IsErased)
                {
                    skippedMissing++;
                    continue;
                }

                // The last argument opens the object even on a locked layer, so panels on locked
                // layers are still recoloured. A handle that now names something other than a
                // block reference counts as stale.
                if (tr.GetObject(objId, OpenMode.ForWrite, false, true)
                    is not BlockReference br)
                {
                    skippedMissing++;
                    continue;
                }

                // 3) Apply the shade-loss colour as a true colour.
                (int r, int gr, int b) = ShadeLossGradient.GetColor(kv.Value);
                br.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(
                    (byte)r, (byte)gr, (byte)b);

                recoloured++;
            }

            // A single commit covers every panel, so an exception mid-loop leaves no panel
            // recoloured and the applied flag unset.
            tr.Commit();
        }

        // 4) Mark applied so LEAFCLEARSHADEHEATMAP knows something to clear.
        if (dp.Default != null)
        {
            dp.Default.ShadeLossHeatmapApplied = true;
            dp.Save();
        }

        ed.WriteMessage(
            $"\nLEAFSHADELOSSMAP: recoloured {recoloured} panel(s) by yearly shade-loss bin" +
            (skippedMissing > 0 ? $" ({skippedMissing} stale handle(s) skipped)." : ".") +
            "\n  Use LEAFCLEARSHADEHEATMAP to revert panel colours to ByLayer.\n");

        } // try
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage($"\nException in LEAFSHADELOSSMAP: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFSHADELOSSMAP");
        }
        finally
        {
            Test1.Telemetry.Telemetry.CurrentCommand = null;
        }
    }

    /// <summary>
    /// LEAFCLEARSHADEHEATMAP — revert all panel BlockReferences recoloured by
    /// LEAFSHADELOSSMAP back to ByLayer (ColorMethod.ByLayer, index 256).
    ///
    /// Safe to run multiple times (idempotent). Uses the per-module shade cache
    /// from DrawingProperties to locate the same handles LEAFSHADELOSSMAP
    /// recoloured — no separate snapshot needed.
    ///
    /// Reset colour:
    ///   Entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256)
    /// </summary>
    [CommandMethod(
        "ObteVio",
        "LEAFCLEARSHADEHEATMAP",
        "LEAFCLEARSHADEHEATMAP",
        CommandFlags.Modal)]
    public void LeafClearShadeHeatmapCmd()
    {
        Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCLEARSHADEHEATMAP";
        try {
        Test1.Telemetry.Telemetry.TrackEvent("LEAFCLEARSHADEHEATMAP");
        if (!checkAuthentication()) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
        if (doc == null || ed == null) return;

        // 1) Read the per-module cache — no cache means nothing was recoloured.
        DrawingProperties dp = new DrawingProperties();
        Dictionary<string, double> cache = dp.Default?.ShadeLossPerModule;

        if (cache == null || cache.Count == 0)
        {
            ed.WriteMessage(
                "\nLEAFCLEARSHADEHEATMAP: no cached per-module shading data" +
                " - nothing to clear.\n");
            // Still reset the applied flag in case it was left true.
            if (dp.Default != null)
            {
                // The flag is cleared even though no colours change, so a leftover true from an
                // earlier run does not persist.
                dp.Default.ShadeLossHeatmapApplied = false;
                dp.Save();
            }
            return;
        }

        // 2) Resolve each cached handle and restore ByLayer colour.
        int reset = 0;
        Database db = doc.Database;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (KeyValuePair<string, double> kv in cache)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;

                if (!long.TryParse(
                        kv.Key,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out long handleValue))
                {
                    // Bad keys and stale handles are ignored here, so the count reports only
                    // panels actually reset.
                    continue;
                }

                Handle handle = new Handle(handleValue);
                if (!db.TryGetObjectId(handle, out ObjectId objId) ||
                    objId.IsNull || objId.IsErased)
                {
                    continue;
                }

                // Opens panels on locked layers too, matching the recolour pass, so every panel it
                // coloured can be reverted.
                if (tr.GetObject(objId, OpenMode.ForWrite, false, true)
                    is not BlockReference br)
                {
                    continue;
                }

                // 3) Reset BlockReference.Color to ByLayer.
                br.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);

                reset++;
            }

            tr.Commit();
        }

        // 4) Clear the applied flag.
        dp.Default.ShadeLossHeatmapApplied = false;
        // Saved after the commit so the flag is cleared only once the colours are back to ByLayer.
        dp.Save();

        ed.WriteMessage($"\nLEAFCLEARSHADEHEATMAP: reverted {reset} panel(s) to ByLayer colour.\n");

        } // try
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage($"\nException in LEAFCLEARSHADEHEATMAP: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCLEARSHADEHEATMAP");
        }
        finally
        {
            Test1.Telemetry.Telemetry.CurrentCommand = null;
        }
    }

    #endregion

    #region PVsyst And CEC Commands

    /// <summary>
    /// LEAFCECSYNC — reports that the CEC sync is not available.
    /// </summary>
    [CommandMethod(
        "ObteVio",
        "LEAFCECSYNC",
        "LEAFCECSYNC",
        CommandFlags.Modal)]
    public void LeafCecSyncCmd()
    {
        Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCECSYNC";

        try
        {
            Test1.Telemetry.Telemetry.TrackEvent("LEAFCECSYNC");
            // The authentication check runs before the message, so users who are not signed in see
            // nothing from this command.
            if (!checkAuthentication()) return;
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n" + UnavailableCommandText.Line("LEAFCECSYNC") + "\n");
        } // try
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage($"\nException in LEAFCECSYNC: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCECSYNC");
        }
        finally
        {
            Test1.Telemetry.Telemetry.CurrentCommand = null;
        }
    }
    #endregion

    #region Setup And Access Commands
    #endregion

    #region Layer Helper Commands
    #endregion

    #region Panel Commands
    #endregion

    #region Distance Commands
    #endregion

    #region Conduit Commands
    #endregion

    #region Setback Commands
    #endregion

    #region Viewport Commands
    #endregion

    #region Fire Access Commands
    #endregion

    #region Tree Commands
    #endregion

    #region Wiring Commands
    #endregion

    #region Draw Panel Functions
    #endregion

    #region Utility Class Commands
    #endregion

    #region Drawing Property Dialog
    #endregion

    #region Admin Settings Dialog
    #endregion

    #region About Information
    #endregion

    #region Telemetry Settings
    #endregion

    #region Design Collision Fix

    /// <summary>
    /// Collision fix — not registered as a command; reports that the
    /// feature is not available.
    /// </summary>
    public void LeafCollisionFixCmd()
    {
        Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCOLLISIONFIX";
        try
        {
            Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISIONFIX");
            // Same pattern as LEAFCECSYNC: telemetry, then authentication, then the unavailable
            // notice.
            if (!checkAuthentication()) return;
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n" + UnavailableCommandText.Line("LEAFCOLLISIONFIX") + "\n");
        } // try
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage($"\nException in LEAFCOLLISIONFIX: {ex.Message}");
            Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCOLLISIONFIX");
        }
        finally
        {
            Test1.Telemetry.Telemetry.CurrentCommand = null;
        }
    }

    #endregion

    #region Utility Helper Functions
    #endregion

    #region UI Helper Functions
    #endregion

    #region Material Installer

    #endregion
}
