/*
 * Implements the AutoCAD commands for the sample project, inverter balancing, zone height and
 * electrical zones. LEAFSAMPLE opens or activates the sample drawing and starts the demo with the
 * rooftop palette. InvBalance runs the balancer and then rates the drawing's electrical state.
 * Electrical zones are kept in the drawing properties. LEAFADDZONE creates a zone and leaves its
 * name in ZonesStepPanel.PendingElectricalZoneName. LEAFZONEASSIGNPANELS reads that name, selects
 * panels, moves their handles into the zone, recolours them, saves the properties and then clears
 * the pending name. The panel layer is shared between runs through the ModuleLayer setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Core.Acad;
using ObteVio.Demo;
using ObteVio.Palette;
using ObteVio.Palette.Steps;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Session context lets this command switch the active document. Changes made from this
        /// context need the explicit document lock taken further down.
        /// </summary>
        [CommandMethod("LEAFSAMPLE", CommandFlags.Session)]
        public void LeafSampleCmd()
        {
            // The telemetry scope wraps the whole command, so early returns and exceptions are
            // also closed out.
            using (Telemetry.BeginCommandScope("LEAFSAMPLE"))
            {
                try
                {
                    Telemetry.TrackEvent("palette_demo_launched");

                    // Resolve the sample drawing path
                    var drawingPath = DemoDrawings.ResolveDemoDrawingPath("rooftop_demo.dwg");
                    // A missing sample file is reported both in a message box and as a failure
                    // outcome, and nothing is opened.
                    if (!File.Exists(drawingPath))
                    {
                        MessageBox.Show(
                            $"Sample drawing not found:\n{drawingPath}\n\nPlease reinstall Branch or contact support.",
                            "Sample drawing missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        CommandOutcomeReporter.Track(CommandOutcome.Failure(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE did not run: sample drawing missing.",
                            drawingPath));
                        return;
                    }

                    // Open or switch to the sample drawing
                    var docMgr = Application.DocumentManager;
                    Document doc = null;
                    // Paths are compared in full form and case-insensitively. Unsaved drawings
                    // resolve against the current directory and simply fail to match.
                    foreach (Document d in docMgr)
                    {
                        if (string.Equals(Path.GetFullPath(new FileInfo(d.Name).FullName),
                                          Path.GetFullPath(drawingPath),
                                          StringComparison.OrdinalIgnoreCase))
                        {
                            doc = d;
                            break;
                        }
                    }
                    // The second argument opens the file read-only, so the demo cannot overwrite
                    // the installed sample.
                    if (doc == null)
                    {
                        // Open programmatically as read-only
                        doc = docMgr.Open(drawingPath, true);
                    }
                    // Covers the case where Open itself gives back null rather than throwing.
                    if (doc == null)
                    {
                        MessageBox.Show("Could not open the sample drawing.",
                            "Sample drawing failed to open", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        CommandOutcomeReporter.Track(CommandOutcome.Failure(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE did not run: sample drawing failed to open."));
                        return;
                    }

                    // Ensure the sample drawing is the active document
                    if (docMgr.MdiActiveDocument != doc)
                    {
                        // The demo and palette act on the active document, so the sample drawing
                        // must become active before they start.
                        docMgr.MdiActiveDocument = doc;
                    }

                    // StartDemo and the palette run under this lock, and the success outcome is
                    // recorded inside it.
                    using (doc.LockDocument())
                    {
                        // Automation mode is on only when the variable is exactly "1". An unset
                        // variable, "true" or " 1" all give false.
                        var isAutomation = string.Equals(
                            Environment.GetEnvironmentVariable("BRANCH_AUTOMATION"),
                            "1", StringComparison.Ordinal);

                        // Start the demo pipeline for the sample drawing.
                        DemoModeController.Instance.StartDemo(null, isAutomation);

                        // Show the palette for the rooftop flow
                        LeafPaletteSet.Show(FlowType.Rooftop);
                        CommandOutcomeReporter.Track(CommandOutcome.Success(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE launched the rooftop demo project."));
                    }

                    // Queued after the lock is released. "_." asks for the built-in English ZOOM,
                    // and the trailing space acts as Enter after the Extents option. The call runs
                    // once the current command returns.
                    doc.SendStringToExecute("_.ZOOM _E ", true, false, false);
                }
                catch (Exception ex)
                {
                    // Any failure is recorded both as an exception and as a failure outcome before
                    // the user sees it.
                    Telemetry.TrackException(ex, "Commands.LeafSampleCmd");
                    CommandOutcomeReporter.Track(CommandOutcome.Failure(
                        "LEAFSAMPLE",
                        "LEAFSAMPLE failed: " + ex.Message,
                        ex.ToString()));
                    MessageBox.Show($"Failed to launch sample project:\n\n{ex.Message}",
                        "Sample project error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        #region INVBALANCE

        [CommandMethod("ObteVio", "InvBalance", "InvBalance", CommandFlags.Modal)]

        public void InverterBalance()
        {
            // Set before the try so that the finally block always clears it, whichever path is
            // taken.
            Test1.Telemetry.Telemetry.CurrentCommand = "InvBalance";
            // Each early return below still passes through the finally block, so every path shows
            // and tracks exactly one outcome.
            var commandOutcome = CommandOutcome.Start("InvBalance");
            try
            {
                using (BeginPerformanceCommand("InvBalance", true, true))
                {
                    Telemetry.TrackEvent("InvBalance");
                    // Without login the command stops before touching the drawing and points the
                    // user to LEAFLOGIN.
                    if (!checkAuthentication())
                    {
                        commandOutcome.Fail(
                            "InvBalance did not run: login required.",
                            "Authenticate first, then rerun InvBalance.",
                            "LEAFLOGIN");
                        return;
                    }
                    if (Application.DocumentManager.MdiActiveDocument == null)
                    {
                        commandOutcome.Fail(
                            "InvBalance did not run: no active drawing.",
                            "Open a drawing, then rerun InvBalance.",
                            "InvBalance");
                        return;
                    }
                    var cmd = new InverterBalanceCmd();
                    // The demo flag changes how the balancer runs while the sample project is
                    // active.
                    cmd.Run(DemoCmd.demoActive);
                    // The drawing is read again after the run, so the outcome reflects what the
                    // balancer left behind.
                    var electrical = ObteVio.Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var details = new Dictionary<string, int>
                    {
                        ["strings"] = electrical.Strings,
                        ["devices"] = electrical.Devices,
                        ["dc_homeruns"] = electrical.DcHomeruns,
                        ["feeder_cables"] = electrical.FeederCables,
                        ["cable_runs"] = electrical.CableRuns
                    };
                    // Success needs both strings and devices. For example, 12 strings with 0
                    // devices is marked partial and suggests LEAFDEVICESPATTERN. With 0 strings
                    // the suggestion is SolveAuto, whatever the device count.
                    if (electrical.Strings > 0 && electrical.Devices > 0)
                    {
                        commandOutcome.Succeed(
                            "InvBalance completed with electrical devices present.",
                            string.Format("{0} string(s), {1} device(s), {2} DC cable run(s) detected.", electrical.Strings, electrical.Devices, electrical.CableRuns),
                            details);
                    }
                    else
                    {
                        commandOutcome.MarkPartial(
                            "InvBalance completed but electrical assignment is not ready.",
                            "Run Step 8 stringing and Step 9 device placement before balancing.",
                            details);
                        commandOutcome.SuggestedNextCommand = electrical.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The message is only written when a drawing is still active; otherwise only
                // telemetry and the outcome carry the error.
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nInvBalance failed: " + ex.Message);
                Telemetry.TrackException(ex, "InvBalance");
                commandOutcome.Fail(
                    "InvBalance failed: " + ex.Message,
                    ex.ToString(),
                    "InvBalance");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(commandOutcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }


        #endregion

        #region ZONE HEIGHT

        [CommandMethod("ObteVio", "ZoneHeight", "ZoneHeight", CommandFlags.Modal)]
        public void ZoneHeight()
        {
            try
            {
                // Set inside the try so that the finally block resets it even after the early
                // returns.
                Telemetry.CurrentCommand = "ZoneHeight";
                Telemetry.TrackEvent("ZoneHeight");
                // Authentication failure returns without any message from this command.
                if (!checkAuthentication())
                {
                    return;
                }
                // The installation design is read from the drawing's own properties, so each
                // drawing decides independently.
                DrawingProperties props = new DrawingProperties();
                if (props.Default.InstallationDesign != AppConstants.Roof)
                {
                    // Notify user that ZONEHEIGHT is only for Rooftop designs
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nZONEHEIGHT is only available for Rooftop projects. Use BRANCHOPTIONS to change installation design.");
                    return;
                }

                // Show the zone height modal dialog
                Application.ShowModalDialog(new ZoneHeightForm());
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }
        #endregion

        [CommandMethod("ObteVio", "LEAFADDZONE", "LEAFADDZONE", CommandFlags.Modal)]
        public void LeafAddZone()
        {
            Telemetry.CurrentCommand = "LEAFADDZONE";
            Telemetry.TrackEvent("LEAFADDZONE");
            try
            {
                // With no active drawing the command ends silently, but the finally block still
                // resets the telemetry command.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                Editor ed = doc.Editor;
                List<ElectricalZone> existingZones;
                // This first lock is held only to read the existing zones for the default name.
                // The user prompt happens outside any lock.
                using (doc.LockDocument())
                {
                    var previewProps = new DrawingProperties();
                    existingZones = previewProps.Default.ElectricalZones ?? new List<ElectricalZone>();
                }

                // The prompt returns null on cancel, the suggested default on empty input, and
                // otherwise the trimmed text.
                string zoneName = PromptForElectricalZoneName(ed, "Electrical zone name", NextElectricalZoneName(existingZones));
                if (string.IsNullOrWhiteSpace(zoneName))
                {
                    return;
                }

                // The properties are read again under a new lock, so the duplicate check runs
                // against the current zone list.
                using (doc.LockDocument())
                {
                    var props = new DrawingProperties();
                    var zones = props.Default.ElectricalZones ?? new List<ElectricalZone>();
                    // Duplicates are matched case-insensitively after trimming, so "zone 1" is
                    // refused when "Zone 1" exists.
                    if (FindElectricalZone(zones, zoneName) != null)
                    {
                        ed.WriteMessage("\nElectrical zone \"" + zoneName + "\" already exists.");
                        return;
                    }

                    // The colour is taken from the zone count before this zone is added. The first
                    // zone gets the first palette colour.
                    var zone = new ElectricalZone
                    {
                        Name = zoneName.Trim(),
                        ColorIndex = NextElectricalZoneColorIndex(zones)
                    };
                    zones.Add(zone);
                    // Written back explicitly because the list may have been created fresh when
                    // the stored value was null.
                    props.Default.ElectricalZones = zones;
                    props.Save();
                }

                // LEAFZONEASSIGNPANELS picks this name up as its target zone, so the two commands
                // are meant to run in that order.
                ZonesStepPanel.PendingElectricalZoneName = zoneName.Trim();
                ed.WriteMessage("\nAdded electrical zone \"" + zoneName.Trim() + "\". Run LEAFZONEASSIGNPANELS to assign panels.");
                // Saving has already happened; the palette refresh is separate and cannot undo it.
                RefreshZonesPaletteAfterCommand();
            }
            catch (Exception ex)
            {
                // Errors are only echoed to the command line. No outcome or failure event is
                // recorded here.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    ?.Editor.WriteMessage("\nError adding electrical zone: " + ex.Message);
            }
            finally
            {
                Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Finds the lowest free "Zone N", comparing trimmed names case-insensitively and ignoring
        /// null or blank entries. For example, existing "Zone 1" and "zone 3" give "Zone 2". A null
        /// list gives "Zone 1".
        /// </summary>
        private static string NextElectricalZoneName(IEnumerable<ElectricalZone> zones)
        {
            HashSet<string> usedNames = new HashSet<string>(
                (zones ?? Enumerable.Empty<ElectricalZone>())
                    .Where(z => z != null && !string.IsNullOrWhiteSpace(z.Name))
                    .Select(z => z.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);
            int index = 1;
            while (usedNames.Contains("Zone " + index.ToString()))
            {
                index++;
            }
            return "Zone " + index.ToString();
        }

        /// <summary>
        /// Cycles through ElectricalZoneCommandColors by zone count. With four colours, the fifth
        /// zone (count 4) reuses the first colour. The choice depends on the count only, not on
        /// which colours are in use.
        /// </summary>
        private static int NextElectricalZoneColorIndex(ICollection<ElectricalZone> zones)
        {
            int count = zones == null ? 0 : zones.Count;
            return ElectricalZoneCommandColors[count % ElectricalZoneCommandColors.Length];
        }

        /// <summary>
        /// A blank query finds nothing. The query is trimmed, but stored names are compared as they
        /// are, case-insensitively, and the first match wins.
        /// </summary>
        private static ElectricalZone FindElectricalZone(IEnumerable<ElectricalZone> zones, string zoneName)
        {
            if (string.IsNullOrWhiteSpace(zoneName))
            {
                return null;
            }
            return (zones ?? Enumerable.Empty<ElectricalZone>())
                .FirstOrDefault(z => z != null && string.Equals(z.Name, zoneName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A None status returns the default. Any other non-OK status, such as a cancel, returns
        /// null, which callers treat as abort. OK input that is blank after trimming also falls
        /// back to the default.
        /// </summary>
        private static string PromptForElectricalZoneName(Editor ed, string prompt, string defaultName)
        {
            PromptStringOptions pso = new PromptStringOptions("\n" + prompt + " <" + defaultName + ">: ");
            pso.AllowSpaces = true;
            PromptResult result = ed.GetString(pso);
            if (result.Status == PromptStatus.None)
            {
                return defaultName;
            }
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            string value = (result.StringResult ?? "").Trim();
            return string.IsNullOrWhiteSpace(value) ? defaultName : value;
        }

        /// <summary>
        /// With no named zones this returns null without prompting. Otherwise the names are
        /// de-duplicated case-insensitively and sorted, and the alphabetically first one is offered
        /// as the default.
        /// </summary>
        private static string PromptForExistingElectricalZoneName(Editor ed, IEnumerable<ElectricalZone> zones)
        {
            var names = (zones ?? Enumerable.Empty<ElectricalZone>())
                .Where(z => z != null && !string.IsNullOrWhiteSpace(z.Name))
                .Select(z => z.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0)
            {
                return null;
            }

            // At most ten names are listed. With twelve zones the first ten are shown, followed by
            // ", ...".
            ed.WriteMessage("\nElectrical zones: " + string.Join(", ", names.Take(10)) + (names.Count > 10 ? ", ..." : ""));
            return PromptForElectricalZoneName(ed, "Enter electrical zone name", names[0]);
        }

        /// <summary>
        /// BeginInvoke queues the refresh on the palette control's UI thread and returns at once.
        /// The refresh only happens when the first step is showing and is a ZonesStepPanel.
        /// </summary>
        private static void RefreshZonesPaletteAfterCommand()
        {
            try
            {
                if (LeafPaletteSet.PanelControl != null)
                {
                    LeafPaletteSet.PanelControl.BeginInvoke(new Action(() =>
                    {
                        var controller = PaletteController.Instance;
                        if (controller.CurrentStepIndex == 0 && controller.Steps.Count > 0 && controller.Steps[0] is ZonesStepPanel zonesStep)
                        {
                            zonesStep.RefreshFromDrawingProperties();
                        }
                    }));
                }
            }
            catch
            {
                // Palette refresh is best effort; command result already exists in the drawing.
            }
        }

        /// <summary>
        /// Assigns selected panels to one electrical zone, taking the zone from LEAFADDZONE's
        /// pending name or from a prompt.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFZONEASSIGNPANELS", "LEAFZONEASSIGNPANELS", CommandFlags.Modal)]
        public void LeafZoneAssignPanels()
        {
            using (Telemetry.BeginCommandScope("LEAFZONEASSIGNPANELS"))
            {
                Telemetry.TrackEvent("LEAFZONEASSIGNPANELS");
                // Captured before the try. It can be replaced by the prompted name below and is
                // used in the final messages.
                string pendingName = ZonesStepPanel.PendingElectricalZoneName;

                try
                {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                Database db = doc.Database;
                Editor ed = doc.Editor;

                DrawingProperties props;
                List<ElectricalZone> zones;
                // The same props instance is saved at the end, so the zone objects edited below
                // are the ones written back.
                using (doc.LockDocument())
                {
                    props = new DrawingProperties();
                    zones = props.Default.ElectricalZones ?? new List<ElectricalZone>();
                }

                // The pending name is tried first. A stale or missing name falls back to choosing
                // among the zones that exist.
                ElectricalZone zone = FindElectricalZone(zones, pendingName);
                if (zone == null)
                {
                    if (!string.IsNullOrWhiteSpace(pendingName))
                    {
                        ed.WriteMessage("\nPending electrical zone \"" + pendingName + "\" was not found in this drawing.");
                    }
                    pendingName = PromptForExistingElectricalZoneName(ed, zones);
                    zone = FindElectricalZone(zones, pendingName);
                }
                // The pending name is cleared here, so a later run does not keep retrying a zone
                // that no longer resolves.
                if (zone == null)
                {
                    ed.WriteMessage("\nNo electrical zone selected. Run LEAFADDZONE to create one first.");
                    ZonesStepPanel.PendingElectricalZoneName = null;
                    return;
                }

                // An empty setting becomes "*", which the layer filter below treats as every
                // layer.
                string layerName = ObteVio.Properties.Settings.Default.ModuleLayer;
                if (string.IsNullOrEmpty(layerName))
                {
                    layerName = "*";
                }

                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a panel/block on the desired layer or Enter to use [" + layerName + "]: ");
                peo.SetRejectMessage("\nInvalid selection");
                // Passing false accepts Entity and every type derived from it. AllowNone makes
                // Enter return PromptStatus.None instead of an error.
                peo.AddAllowedClass(typeof(Entity), false);
                peo.AllowNone = true;

                PromptEntityResult peResult = ed.GetEntity(peo);
                EntitySignature referenceSignature = null;
                // Picking an entity does two things. It stores its layer in the settings for later
                // runs, and it captures a shape signature to filter the selection.
                if (peResult.Status == PromptStatus.OK)
                {
                    using (doc.LockDocument())
                    {
                        using (Transaction pickTr = db.TransactionManager.StartTransaction())
                        {
                            Entity pickEnt = pickTr.GetObject(peResult.ObjectId, OpenMode.ForRead) as Entity;
                            if (pickEnt != null)
                            {
                                layerName = pickEnt.Layer;
                                ObteVio.Properties.Settings.Default.ModuleLayer = layerName;
                                ObteVio.Properties.Settings.Default.Save();
                                ed.WriteMessage("\nPanel layer set to: \"" + layerName + "\"");

                                // When From gives back null, the layer filter still applies but no
                                // shape filtering happens.
                                referenceSignature = EntitySignature.From(pickTr, peResult.ObjectId);
                                if (referenceSignature != null)
                                {
                                    ed.WriteMessage($"\nFiltering selection to rectangles matching size \"{referenceSignature.SizeKey}\".");
                                }
                            }
                            pickTr.Commit();
                        }
                    }
                }
                else if (peResult.Status == PromptStatus.None)
                {
                    // Enter pressed: try to auto-detect from modelspace polygons/blocks
                    List<string> allCandidateLayers = new List<string>();
                    // Candidates are block references and closed four-vertex polylines in model
                    // space. Their layers are collected with repeats, one entry per candidate, for
                    // the detector.
                    string bestDetected;
                    using (doc.LockDocument())
                    {
                        using (Transaction scanTr = db.TransactionManager.StartTransaction())
                        {
                            BlockTable bt1 = (BlockTable)scanTr.GetObject(db.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord ms1 = (BlockTableRecord)scanTr.GetObject(bt1[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                            int scanCount = 0;
                            foreach (ObjectId id in ms1)
                            {
                                Entity ent = scanTr.GetObject(id, OpenMode.ForRead) as Entity;
                                Autodesk.AutoCAD.DatabaseServices.Polyline poly = ent as Autodesk.AutoCAD.DatabaseServices.Polyline;
                                if (ent is BlockReference || (poly != null && poly.Closed && poly.NumberOfVertices == 4))
                                {
                                    allCandidateLayers.Add(ent.Layer);
                                }
                                // The counter includes every entity visited, not only candidates.
                                // Drawings with more than 200000 entities are therefore judged on
                                // the first 200000 only.
                                if (++scanCount == 200000)
                                {
                                    ed.WriteMessage("\nPanel layer scan stopped at 200000 entities.");
                                    break;
                                }
                            }
                            scanTr.Commit();
                        }
                    }

                    // If the detector picks nothing, the layer from the settings, or "*", stays in
                    // force and nothing is saved.
                    bestDetected = ModuleLayerDetector.Choose(allCandidateLayers);
                    if (bestDetected != null)
                    {
                        layerName = bestDetected;
                        ed.WriteMessage("\nPanel layer detected: \"" + layerName + "\"");
                        ObteVio.Properties.Settings.Default.ModuleLayer = layerName;
                        ObteVio.Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    // A cancel at the entity prompt ends the command without changing anything.
                    return;
                }

                // DXF code 0 limits the selection to block references and lightweight polylines,
                // and code 8 limits the layer. Wildcard characters in the layer name get a
                // backtick escape so they match literally; for example "PV-Panels" becomes
                // "PV`-Panels".
                SelectionFilter filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue(0, "INSERT,LWPOLYLINE"),
                    new TypedValue(8, layerName == "*" ? "*" : System.Text.RegularExpressions.Regex.Replace(layerName, @"([#@.*?~\[\]\-,`])", "`$1"))
                });

                // A null result, a cancel or an empty result all end the command before any change
                // is made.
                PromptSelectionResult psr = GetSelectionWithCommandLineMethods(
                    ed,
                    "\nSelect panels on layer \"" + layerName + "\" to assign to zone \"" + pendingName + "\":",
                    filter);
                if (psr == null || psr.Status != PromptStatus.OK || psr.Value == null)
                    return;

                // The document and database are taken again from whatever drawing is active when
                // selection finishes, and all writes below go there.
                doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;
                db = doc.Database;

                int mismatch = 0;
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in psr.Value.GetObjectIds())
                        {
                            // Opened for write because each kept entity is recoloured to the zone
                            // colour.
                            Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (ent == null)
                                continue;

                            // Entities that differ from the picked reference are counted and left
                            // untouched, keeping their colour and zone.
                            if (referenceSignature != null)
                            {
                                if (!referenceSignature.Matches(tr, ent))
                                {
                                    mismatch++;
                                    continue;
                                }
                            }

                            // Block references that embed panel handles tag those inner handles
                            // instead of their own. A block holding three panels therefore adds
                            // three handles but is recoloured once.
                            List<string> handlesToTag = new List<string>();
                            BlockReference br = ent as BlockReference;
                            if (br != null)
                            {
                                List<string> embedded = HandleResolver.ExtractPanelHandlesFromBlock(tr, br);
                                if (embedded.Count > 0)
                                {
                                    handlesToTag.AddRange(embedded);
                                }
                                else
                                {
                                    // Handles are upper-cased so the same panel is stored under
                                    // one spelling whichever path produced it.
                                    handlesToTag.Add(ent.Handle.ToString().ToUpper());
                                }
                            }
                            else
                            {
                                handlesToTag.Add(ent.Handle.ToString().ToUpper());
                            }

                            // Removing the handle from every zone first keeps each panel in at
                            // most one zone. Reassigning a panel moves it from its old zone into
                            // this one.
                            foreach (string handle in handlesToTag)
                            {
                                foreach (ElectricalZone z in zones)
                                {
                                    z.PanelHandles.Remove(handle);
                                }
                                if (!zone.PanelHandles.Contains(handle))
                                {
                                    zone.PanelHandles.Add(handle);
                                }
                            }
                            // The colour is applied to the selected entity itself, including
                            // blocks whose inner handles were tagged.
                            ent.ColorIndex = zone.ColorIndex;
                        }
                        // Committed before the properties are saved. If an exception escapes the
                        // loop, neither the colours nor the zone lists are kept.
                        tr.Commit();
                    }

                    props.Default.ElectricalZones = zones;
                    props.Save();

                    // The count is the zone's total, not this selection's. A zone holding 5 panels
                    // plus 3 new ones reports 8.
                    ed.WriteMessage(string.Format("\n{0} panel(s) now assigned to zone \"{1}\".", zone.PanelHandles.Count, pendingName));
                    if (mismatch > 0)
                    {
                        ed.WriteMessage(string.Format("\n{0} entity/entities skipped (did not match reference signature).", mismatch));
                    }

                    // The boundary is drawn with the updated handle list while the document is
                    // still locked.
                    DrawElectricalZoneBoundary(db, zone);
                }

                // The regeneration makes the new colours visible. The pending name is cleared only
                // after a completed assignment.
                ed.Regen();
                ZonesStepPanel.PendingElectricalZoneName = null;
                RefreshZonesPaletteAfterCommand();
                }
                catch (Exception ex)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                        ?.Editor.WriteMessage("\nError assigning panels: " + ex.Message);
                    // Failures are recorded as a tagged event rather than as an exception, and the
                    // pending name is kept for the next run.
                    Telemetry.TrackEvent("LEAFZONEASSIGNPANELS", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                }
            }
        }

        /// <summary>
        /// Offers the standard selection prompt plus keywords for the selection methods. A keyword
        /// answer is routed to the matching explicit method.
        /// </summary>
        private static PromptSelectionResult GetSelectionWithCommandLineMethods(Editor ed, string messageForAdding, SelectionFilter filter)
        {
            string keyword = null;
            PromptSelectionOptions options = new PromptSelectionOptions
            {
                MessageForAdding = messageForAdding
            };
            AddSelectionMethodKeywords(options);
            // The handler stores the typed keyword, because the result with Keyword status does
            // not carry which method was chosen.
            options.KeywordInput += (sender, args) => keyword = args.Input;

            var result = ed.GetSelection(options, filter);
            if (result != null && result.Status == PromptStatus.Keyword)
            {
                return SelectByCommandLineSelectionMethod(ed, keyword, filter);
            }
            return result;
        }

        private static void AddSelectionMethodKeywords(PromptSelectionOptions pso)
        {
            pso.Keywords.Add("ALL");
            pso.Keywords.Add("W");
            pso.Keywords.Add("C");
            pso.Keywords.Add("WP");
            pso.Keywords.Add("CP");
            pso.Keywords.Add("F");
        }

        /// <summary>
        /// Both the short keywords and the full method names are accepted in any case. An unknown
        /// keyword gives null, which the caller treats as a cancelled selection.
        /// </summary>
        private static PromptSelectionResult SelectByCommandLineSelectionMethod(Editor ed, string keyword, SelectionFilter filter)
        {
            switch ((keyword ?? string.Empty).ToUpperInvariant())
            {
                case "ALL":
                    // SelectAll applies the same type and layer filter, so "all" means all
                    // matching panels in the drawing.
                    return ed.SelectAll(filter);
                case "WINDOW":
                case "W":
                    return SelectByCornerWindow(ed, filter, false);
                case "CROSSING":
                case "C":
                    return SelectByCornerWindow(ed, filter, true);
                case "WPOLYGON":
                case "WP":
                    // The numeric argument is 3 for the polygon methods and 2 for the fence, the
                    // fewest points a polygon or a fence line can have.
                    return SelectByPointCollection(ed, "\nFirst window polygon point: ", "\nNext window polygon point or Enter to finish: ",
                        3, points => ed.SelectWindowPolygon(points, filter));
                case "CPOLYGON":
                case "CP":
                    return SelectByPointCollection(ed, "\nFirst crossing polygon point: ", "\nNext crossing polygon point or Enter to finish: ",
                        3, points => ed.SelectCrossingPolygon(points, filter));
                case "FENCE":
                case "F":
                    return SelectByPointCollection(ed, "\nFirst fence point: ", "\nNext fence point or Enter to finish: ",
                        2, points => ed.SelectFence(points, filter));
                default:
                    return null;
            }
        }

        /// <summary>
        /// A cancel at either corner gives null, which the caller treats as no selection. A window
        /// takes only objects fully inside the rectangle, while a crossing also takes those it
        /// touches.
        /// </summary>
        private static PromptSelectionResult SelectByCornerWindow(Editor ed, SelectionFilter filter, bool crossing)
        {
            PromptPointResult firstResult = ed.GetPoint("\nFirst corner: ");
            if (firstResult.Status != PromptStatus.OK)
                return null;

            // GetCorner draws a rubber-band rectangle from the first point while the opposite
            // corner is picked.
            PromptCornerOptions secondOptions = new PromptCornerOptions("\nOpposite corner: ", firstResult.Value);
            PromptPointResult secondResult = ed.GetCorner(secondOptions);
            if (secondResult.Status != PromptStatus.OK)
                return null;

            return crossing
                ? ed.SelectCrossingWindow(firstResult.Value, secondResult.Value, filter)
                : ed.SelectWindow(firstResult.Value, secondResult.Value, filter);
        }
    }
}
