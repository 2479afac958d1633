/*
 * Registers AutoCAD commands on a partial class: developer toggles for solver debug output, a
 * dev-tools dialog and the telemetry privacy mode; placement of an LBD block on a picked feeder
 * polyline; painting and clearing a shade-loss colour overlay on panel block references; and two
 * entries that only print an unavailable notice. The first three methods wrap their work in a
 * telemetry command scope. The others set Telemetry.CurrentCommand, pass an authentication check,
 * send exceptions to the editor and to TrackException, and reset CurrentCommand in finally. The
 * heatmap pair reads one cache and one flag, both held in DrawingProperties: painting sets the
 * flag, clearing resets it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Test1.Telemetry;
using ApplicationService = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;


namespace ObteVio
{
    /// <summary>
    /// User-facing command methods.
    /// </summary>
    public partial class ObteVioCommands
    {
        [CommandMethod("LEAFSOLVERDEBUG")]
        public void SolverDebug()
        {
            using (Telemetry.BeginCommandScope("LEAFSOLVERDEBUG"))
            {
            Telemetry.TrackEvent("LEAFSOLVERDEBUG");
            var editor = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
            if (editor == null) return;

            string current = SolverDebugHelper.Enabled ? "Off" : "On";
            var opts = new PromptKeywordOptions(
                "\nSolver debug [On/Off] <" + current + ">: ");
            opts.Keywords.Add("On");
            opts.Keywords.Add("Off");
            opts.Keywords.Default = current;
            opts.AllowNone = true;
            var result = editor.GetKeywords(opts);
            // Escape or any other non-OK, non-None status leaves the setting unchanged and prints
            // nothing.
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
                return;

            string chosen = result.Status == PromptStatus.None ? current : result.StringResult;
            // Only "On" and "Off" change the flag; any other string falls through both branches
            // and leaves it as it was.
            if (string.Equals(chosen, "On", StringComparison.OrdinalIgnoreCase))
                SolverDebugHelper.Enabled = true;
            else if (string.Equals(chosen, "Off", StringComparison.OrdinalIgnoreCase))
                SolverDebugHelper.Enabled = false;

            // Reports the resulting state together with a LeafSolverDebug folder under the user's
            // temp path, e.g. %TEMP%\LeafSolverDebug.
            editor.WriteMessage("\n" + SolverDebugStatusText.Line(
                SolverDebugHelper.Enabled,
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LeafSolverDebug"))
                + "\n");
            }
        }

        [CommandMethod("ZZDEV")]
        public void ZZDev()
        {
            using (Telemetry.BeginCommandScope("ZZDEV"))
            {
            Telemetry.TrackEvent("ZZDEV");
            // ShowDialog is modal, so the command, and the telemetry scope around it, stays open
            // until the dialog is closed.
            var window = new DevToolsForm();
            window.ShowDialog();
            }
        }

        [CommandMethod("LEAFTELEMETRY")]
        public void TelemetrySetting()
        {
            using (Telemetry.BeginCommandScope("LEAFTELEMETRY"))
            {
            Telemetry.TrackEvent("LEAFTELEMETRY");

            var editor = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
            if (editor == null) return;

            string current = GoogleCloudTelemetry.ReadPrivacyMode().ToString();
            var opts = new PromptKeywordOptions(
                "\nTelemetry [Full/Errors/Off] <" + current + ">:")
            { AllowNone = true };
            opts.Keywords.Add("Full");
            opts.Keywords.Add("Errors");
            opts.Keywords.Add("Off");
            opts.Keywords.Default = current;

            PromptResult result = editor.GetKeywords(opts);
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
                return;

            string chosen = result.Status == PromptStatus.None
                ? current
                : TelemetryModeChoice.Normalize(result.StringResult);

            // Enum.Parse without the ignoreCase flag needs chosen to equal an enum member name
            // exactly, otherwise it throws, and this method has no catch.
            TelemetryPrivacyMode mode = (TelemetryPrivacyMode)Enum.Parse(typeof(TelemetryPrivacyMode), chosen);
            // Persist only a real change; pressing Enter keeps the current value without a write.
            if (chosen != current && !GoogleCloudTelemetry.WritePrivacyMode(mode))
            {
                // A failed write returns before the status line, so the user never sees a change
                // that was not saved.
                editor.WriteMessage("\nCould not save the telemetry setting.");
                return;
            }
            // StatusLine receives both the old and the chosen value, so it can report an unchanged
            // setting as well as a switch.
            editor.WriteMessage("\n" + TelemetryModeChoice.StatusLine(current, chosen));
            }
        }

        /// <summary>
        /// LEAFPLACELBD: pick a feeder polyline; an LBD block is placed at the
        /// closest point on that feeder, with the parent feeder handle stored
        /// in the block reference's xdata. The feeder polyline is left intact.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFPLACELBD", "LEAFPLACELBD", CommandFlags.Modal)]
        public void LeafPlaceLbdCmd()
        {
            // Set before the try so the finally block clears it on every exit, including the early
            // returns below.
            Telemetry.CurrentCommand = "LEAFPLACELBD";
            try
            {
                Telemetry.TrackEvent("LEAFPLACELBD");
                // Every step that touches the drawing comes after this gate.
                if (!checkAuthentication()) return;

                Document doc = ApplicationService.DocumentManager.MdiActiveDocument;
                if (doc is null) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;

                // 1. Pick a feeder polyline
                var per = new PromptEntityOptions("\nPick a feeder cable for LBD insertion: ");
                // AutoCAD requires the reject message to be set before AddAllowedClass. Passing
                // false for exactMatch also accepts classes derived from Polyline.
                per.SetRejectMessage("\nMust be a Polyline.");
                per.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult pr = ed.GetEntity(per);
                if (pr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nLEAFPLACELBD: cancelled.\n");
                    return;
                }

                // 2. Capture insertion point on feeder + feeder handle, then
                // close the picker transaction before the main one is opened.
                Point3d insertPt;
                string feederHandle;
                // A short read-only transaction is used only to capture values, so no open
                // polyline object is carried into the main transaction.
                using (var trPick = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var line = (Polyline)trPick.GetObject(pr.ObjectId, OpenMode.ForRead);
                    // PickedPoint is in the current UCS; transforming it to WCS first keeps it in
                    // the polyline's coordinate space. With extend set to false, the result stays
                    // on the polyline's own segments.
                    insertPt = line.GetClosestPointTo(pr.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem), false);
                    feederHandle = line.Handle.ToString();
                    trPick.Commit();
                }

                // 3. LBD design layer.
                var dp = new DrawingProperties();
                // Falls back to "LBD" when there is no default properties object or its LbdLayer
                // is null or empty.
                string lbdLayer = string.IsNullOrEmpty(dp.Default?.LbdLayer) ? "LBD" : dp.Default.LbdLayer;
                AcadCommandBase.GetLayer(db, lbdLayer, 30);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // 4. Register the reg app and ensure the LBD block exists
                    // in this drawing's BlockTable.
                    LbdBlockFactory.EnsureLbdRegApp(tr, db);
                    ObjectId lbdBlockId = LbdBlockFactory.EnsureLbdBlockExists(tr, db, 0.25);

                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Model space is opened for write because AppendEntity modifies it.
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // The reference is appended and registered with the transaction before XData
                    // is assigned. XData can only be stored under an application name present in
                    // the RegAppTable, which is why the reg app is ensured first.
                    using (var br = new BlockReference(insertPt, lbdBlockId))
                    {
                        br.Layer = lbdLayer;
                        ms.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);

                        // 5. Parent feeder handle on the BlockReference.
                        using (ResultBuffer xd = LbdBlockFactory.BuildLbdXData(feederHandle))
                        {
                            br.XData = xd;

                            // Commit happens only after the XData is set, so the block and its
                            // parent handle are saved together. An exception before this leaves
                            // the transaction uncommitted, and disposing it rolls back the
                            // insertion.
                            tr.Commit();
                            ed.WriteMessage(
                                $"\nLEAFPLACELBD: placed LBD at ({insertPt.X:F2}, {insertPt.Y:F2}) "
                                + $"on layer {lbdLayer}; parent feeder handle={feederHandle}.\n"
                                + "  Note: cable-split deferred - parent feeder polyline left intact (G55 follow-up).\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The editor is looked up again here because the variables declared in the try
                // block are out of scope.
                Document dc = ApplicationService.DocumentManager.MdiActiveDocument;
                Editor ec = dc?.Editor;
                if (ec != null)
                    ec.WriteMessage("\nException in LEAFPLACELBD: " + ex.Message);
                Telemetry.TrackException(ex, "Commands.LEAFPLACELBD");
            }
            finally { Telemetry.CurrentCommand = null; }
        }

        // ── LEAFSHADELOSSMAP / LEAFCLEARSHADEHEATMAP ──────────────────────────
        //
        // Shade-loss heatmap overlay on panel colours.
        //
        // LEAFSHADELOSSMAP reads the per-module shade-loss cache stored in
        // DrawingProperties (key = hex panel handle, value = yearFraction),
        // resolves each BlockReference handle, and paints the panel with the
        // bin colour from ShadeLossGradient.GetColor.
        //
        // LEAFCLEARSHADEHEATMAP sets every cached panel back to ByLayer
        // and clears the ShadeLossHeatmapApplied flag.
        //
        // No xdata is written to panel entities by these commands.

        [CommandMethod("ObteVio", "LEAFSHADELOSSMAP", "LEAFSHADELOSSMAP", CommandFlags.Modal)]
        public void LeafShadeLossMapCmd()
        {
            Telemetry.CurrentCommand = "LEAFSHADELOSSMAP";
            try
            {
                Telemetry.TrackEvent("LEAFSHADELOSSMAP");
                if (!checkAuthentication()) return;

                Document doc = ApplicationService.DocumentManager.MdiActiveDocument;
                Editor ed = doc?.Editor;
                if (doc is null || ed is null) return;

                DrawingProperties dp = new DrawingProperties();
                Dictionary<string, double> cache = dp.Default?.ShadeLossPerModule;
                // With nothing cached the command returns without touching the
                // ShadeLossHeatmapApplied flag.
                if (cache is null || cache.Count == 0)
                {
                    ed.WriteMessage(
                        "\nLEAFSHADELOSSMAP: no cached per-module shading data found.\n"
                        + "  Run shading analysis (LEAFSHADE / LEAFPERMODULESHADEDEMO) first,\n"
                        + "  then re-run LEAFSHADELOSSMAP to apply the heatmap colour overlay.\n");
                    return;
                }

                int painted = 0;
                int skipped = 0;
                Database db = doc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (KeyValuePair<string, double> kv in cache)
                    {
                        // Empty keys are passed over without counting toward skipped, so the
                        // reported skip count leaves them out.
                        if (string.IsNullOrEmpty(kv.Key)) continue;
                        // HexNumber accepts bare hex digits only, so "2A3F" parses to 10815, while
                        // a key written with a "0x" prefix fails and counts as skipped.
                        if (!long.TryParse(kv.Key,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out long handleVal))
                        {
                            skipped++;
                            continue;
                        }

                        var handle = new Handle(handleVal);
                        // TryGetObjectId fails for handles not present in this database, and
                        // erased modules are treated the same as missing ones.
                        if (!db.TryGetObjectId(handle, out ObjectId objId) || objId.IsNull || objId.IsErased)
                        {
                            skipped++;
                            continue;  // stale handle - module deleted since last run
                        }

                        // The last argument forces the open even on a locked layer, so panels on
                        // locked layers are still recoloured. Erased objects are not opened.
                        var br = tr.GetObject(objId, OpenMode.ForWrite, false, true) as BlockReference;
                        // A handle that resolves to something other than a block reference is
                        // counted as skipped, the same as a stale one.
                        if (br is null)
                        {
                            skipped++;
                            continue;
                        }

                        (int r, int g, int b) = ShadeLossGradient.GetColor(kv.Value);
                        // The byte casts keep only the low eight bits, so GetColor's components
                        // must lie within 0 to 255 to come through unchanged.
                        br.Color = Color.FromRgb((byte)r, (byte)g, (byte)b);
                        painted++;
                    }

                    // One commit covers every panel; an exception inside the loop rolls back all
                    // the recolouring done so far.
                    tr.Commit();
                }

                // Mark the flag so readers see the true state.
                dp.Default.ShadeLossHeatmapApplied = true;
                // Default is known to be non-null here, because the cache was read from it. The
                // flag is saved only after the recolouring has been committed.
                dp.Save();

                // The skipped count covers unparsable keys and handles to non-block objects as
                // well as stale handles.
                ed.WriteMessage(
                    $"\nLEAFSHADELOSSMAP: recoloured {painted} panel(s) by yearly shade-loss bin"
                    + (skipped > 0 ? $" ({skipped} stale handle(s) skipped)." : ".")
                    + "\n  Use LEAFCLEARSHADEHEATMAP to revert panel colours to ByLayer.\n");
            }
            catch (Exception ex)
            {
                Document dc2 = ApplicationService.DocumentManager.MdiActiveDocument;
                Editor ec2 = dc2?.Editor;
                if (ec2 != null)
                    ec2.WriteMessage("\nException in LEAFSHADELOSSMAP: " + ex.Message);
                Telemetry.TrackException(ex, "Commands.LEAFSHADELOSSMAP");
            }
            finally { Telemetry.CurrentCommand = null; }
        }

        [CommandMethod("ObteVio", "LEAFCLEARSHADEHEATMAP", "LEAFCLEARSHADEHEATMAP", CommandFlags.Modal)]
        public void LeafClearShadeHeatmapCmd()
        {
            Telemetry.CurrentCommand = "LEAFCLEARSHADEHEATMAP";
            try
            {
                Telemetry.TrackEvent("LEAFCLEARSHADEHEATMAP");
                if (!checkAuthentication()) return;

                Document doc = ApplicationService.DocumentManager.MdiActiveDocument;
                Editor ed = doc?.Editor;
                if (doc is null || ed is null) return;

                DrawingProperties dp = new DrawingProperties();
                Dictionary<string, double> cache = dp.Default?.ShadeLossPerModule;
                if (cache is null || cache.Count == 0)
                {
                    ed.WriteMessage(
                        "\nLEAFCLEARSHADEHEATMAP: no cached per-module shading data - nothing to clear.\n");
                    // Even with nothing to revert, the flag is reset and saved, so it ends up
                    // false either way.
                    dp.Default.ShadeLossHeatmapApplied = false;
                    dp.Save();
                    return;
                }

                int reverted = 0;
                Database db = doc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (KeyValuePair<string, double> kv in cache)
                    {
                        if (string.IsNullOrEmpty(kv.Key)) continue;
                        // Unlike the paint command, failures here are not counted; only successful
                        // reverts are reported.
                        if (!long.TryParse(kv.Key,
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out long handleVal))
                            continue;

                        var handle = new Handle(handleVal);
                        if (!db.TryGetObjectId(handle, out ObjectId objId) || objId.IsNull || objId.IsErased)
                            continue;

                        var br = tr.GetObject(objId, OpenMode.ForWrite, false, true) as BlockReference;
                        if (br is null) continue;

                        // Colour index 256 with ColorMethod.ByLayer is AutoCAD's ByLayer colour,
                        // undoing the RGB value set by LEAFSHADELOSSMAP.
                        br.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                        reverted++;
                    }

                    tr.Commit();
                }

                // Reached only after the commit, so if reverting throws, the flag stays true and
                // matches the panels that were left painted.
                dp.Default.ShadeLossHeatmapApplied = false;
                dp.Save();

                ed.WriteMessage(
                    $"\nLEAFCLEARSHADEHEATMAP: reverted {reverted} panel(s) to ByLayer colour.\n");
            }
            catch (Exception ex)
            {
                Document dc2 = ApplicationService.DocumentManager.MdiActiveDocument;
                Editor ec2 = dc2?.Editor;
                if (ec2 != null)
                    ec2.WriteMessage("\nException in LEAFCLEARSHADEHEATMAP: " + ex.Message);
                Telemetry.TrackException(ex, "Commands.LEAFCLEARSHADEHEATMAP");
            }
            finally { Telemetry.CurrentCommand = null; }
        }

        /// <summary>
        /// After the authentication gate this only prints the unavailable-command line; it does not
        /// read or change the drawing.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCECSYNC", "LEAFCECSYNC", CommandFlags.Modal)]
        public void LeafCecSyncCmd()
        {
            Telemetry.CurrentCommand = "LEAFCECSYNC";
            try
            {
                Telemetry.TrackEvent("LEAFCECSYNC");
                if (!checkAuthentication()) return;

                Editor ed = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null)
                    ed.WriteMessage("\n" + UnavailableCommandText.Line("LEAFCECSYNC", null) + "\n");
            }
            catch (Exception ex)
            {
                Editor ec = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
                if (ec != null)
                    ec.WriteMessage("\nException in LEAFCECSYNC: " + ex.Message);
                Telemetry.TrackException(ex, "Commands.LEAFCECSYNC");
            }
            finally { Telemetry.CurrentCommand = null; }
        }

        /// <summary>
        /// Uses the same telemetry, authentication and unavailable-message pattern as LEAFCECSYNC,
        /// under the LEAFCOLLISIONFIX name.
        /// </summary>
        public void LeafCollisionFixCmd()
        {
            Telemetry.CurrentCommand = "LEAFCOLLISIONFIX";
            try
            {
                Telemetry.TrackEvent("LEAFCOLLISIONFIX");
                if (!checkAuthentication()) return;

                Editor ed = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null)
                    ed.WriteMessage("\n" + UnavailableCommandText.Line("LEAFCOLLISIONFIX", null) + "\n");
            }
            catch (Exception ex)
            {
                Editor ec = ApplicationService.DocumentManager.MdiActiveDocument?.Editor;
                if (ec != null)
                    ec.WriteMessage("\nException in LEAFCOLLISIONFIX: " + ex.Message);
                Telemetry.TrackException(ex, "Commands.LEAFCOLLISIONFIX");
            }
            finally { Telemetry.CurrentCommand = null; }
        }
    }
}
