/*
 * Registers AutoCAD commands that open the rooftop sample drawing, run inverter balancing, open
 * the zone-height dialog, and create electrical zones and assign panels to them. Electrical zones
 * live in the drawing's DrawingProperties, are read and saved under a document lock, and are
 * matched by trimmed, case-insensitive name. LEAFADDZONE stores the new zone's name in
 * ZonesStepPanel.PendingElectricalZoneName; LEAFZONEASSIGNPANELS reads it first and clears it when
 * it finishes or finds no zone. Panel assignment limits picks to block references and lightweight
 * polylines on one exact layer, offers keyword-driven selection methods through shared helpers,
 * and ends by asking the zones palette step to reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelectionFilter = Autodesk.AutoCAD.EditorInput.SelectionFilter;
using TypedValue = Autodesk.AutoCAD.DatabaseServices.TypedValue;
using PromptSelectionOptions = Autodesk.AutoCAD.EditorInput.PromptSelectionOptions;
using PromptSelectionResult = Autodesk.AutoCAD.EditorInput.PromptSelectionResult;
using PromptResult = Autodesk.AutoCAD.EditorInput.PromptResult;
using Editor = Autodesk.AutoCAD.EditorInput.Editor;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using PromptStringOptions = Autodesk.AutoCAD.EditorInput.PromptStringOptions;
using ObteVio;
using ObteVio.Forms;
using ObteVio.Models;
using ObteVio.Events;
using ObteVio.Strings;
using ObteVio.MathExtensions;
using ObteVio.QuickCADExtensions;
using ObteVio.Ribbon;
using ObteVio.Codes;
using System.Text;
using ObteVio.TextPlus;
using ObteVio.NECCodes;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Test1.Telemetry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObteVio.API;
using System.Text.RegularExpressions;
using ObteVio.Core;
using ObteVio.Charges;
using ObteVio.Demo;
using ObteVio.Palette;
using ObteVio.Palette.Steps;

namespace ObteVio {
    public partial class ObteVioCommands {
        /// <summary>
        /// Session flag: the command runs in the application context rather than in one document,
        /// so it can open and switch drawings, but it must lock the target document itself before
        /// changing anything in it.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("LEAFSAMPLE", Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        public void LeafSampleCmd()
        {
            // The telemetry scope is disposed on every exit path, including the early returns and
            // the catch below.
            using (IDisposable cmdScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSAMPLE"))
            {
                try
                {
                    Test1.Telemetry.Telemetry.TrackEvent("palette_demo_launched");

                    // If the sample file is missing, the user is warned and a failure outcome that
                    // carries the resolved path is recorded before returning, so nothing is
                    // opened.
                    string demoPath = Demo.DemoDrawings.ResolveDemoDrawingPath("rooftop_demo.dwg");
                    if (!File.Exists(demoPath))
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Sample drawing not found:\n" + demoPath + "\n\nPlease reinstall Branch or contact support.",
                            "Sample drawing missing",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        CommandOutcomeReporter.Track(CommandOutcome.Failure(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE did not run: sample drawing missing.",
                            demoPath));
                        return;
                    }

                    // Reuses the sample drawing if it is already open, so running the command
                    // twice does not open a second copy.
                    var dm = AcApp.DocumentManager;
                    Document targetDoc = null;
                    foreach (Document d in dm)
                    {
                        // Both sides go through GetFullPath and are compared case-insensitively,
                        // so differences in casing or relative path segments still count as the
                        // same file.
                        if (string.Equals(
                            Path.GetFullPath(new FileInfo(d.Name).FullName),
                            Path.GetFullPath(demoPath),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            targetDoc = d;
                            break;
                        }
                    }

                    // The second argument to DocumentCollection.Open is forReadOnly, so a fresh
                    // copy of the sample is opened read-only.
                    if (targetDoc == null)
                        targetDoc = dm.Open(demoPath, true);

                    if (targetDoc == null)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Could not open the sample drawing.",
                            "Sample drawing failed to open",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                        CommandOutcomeReporter.Track(CommandOutcome.Failure(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE did not run: sample drawing failed to open."));
                        return;
                    }

                    // Switches the active document only when needed, so the palette and the zoom
                    // below act on the sample drawing.
                    if (dm.MdiActiveDocument != targetDoc)
                        dm.MdiActiveDocument = targetDoc;

                    // Because of the Session flag there is no implicit lock, so this lock is what
                    // allows the demo start to touch the drawing.
                    using (targetDoc.LockDocument())
                    {
                        // Automation mode is on only when BRANCH_AUTOMATION is exactly "1"; any
                        // other value or an unset variable gives false.
                        var autoEnv = Environment.GetEnvironmentVariable("BRANCH_AUTOMATION");
                        bool automated = string.Equals(autoEnv, "1", StringComparison.OrdinalIgnoreCase);
                        DemoModeController.Instance.StartDemo(null, automated);

                        // The palette opens on the rooftop flow after the demo controller has
                        // started, and success is recorded only after both calls return without
                        // throwing.
                        LeafPaletteSet.Show(FlowType.Rooftop);
                        CommandOutcomeReporter.Track(CommandOutcome.Success(
                            "LEAFSAMPLE",
                            "LEAFSAMPLE launched the rooftop demo project."));
                    }

                    // Queued after the lock is released; the zoom-extents string runs once this
                    // command returns, activating the document without echoing the command.
                    targetDoc.SendStringToExecute("_.ZOOM _E ", true, false, false);
                }
                catch (System.Exception ex)
                {
                    // Any failure in lookup, opening or demo start ends here: it is logged to
                    // telemetry, recorded as a failed outcome with the full exception text, and
                    // shown to the user.
                    Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LeafSampleCmd");
                    CommandOutcomeReporter.Track(CommandOutcome.Failure(
                        "LEAFSAMPLE",
                        "LEAFSAMPLE failed: " + ex.Message,
                        ex.ToString()));
                    System.Windows.Forms.MessageBox.Show("Failed to launch sample project:\n\n" + ex.Message,
                        "Sample project error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("ObteVio", "InvBalance", "InvBalance", CommandFlags.Modal)]
        public void InverterBalance()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "InvBalance";
            // The outcome is created before the try so the finally block can report it on every
            // path, including the early returns for missing login or drawing.
            var outcome = CommandOutcome.Start("InvBalance");
            try
            {
                using (var perfCmd = BeginPerformanceCommand("InvBalance", true, true))
                {
                    Test1.Telemetry.Telemetry.TrackEvent("InvBalance");
                    // Failing authentication records a failure that points the user to LEAFLOGIN.
                    if (!checkAuthentication()) { outcome.Fail("InvBalance did not run: login required.", "Authenticate first, then rerun InvBalance.", "LEAFLOGIN"); return; } //user is not signed in

                    if (AcApp.DocumentManager.MdiActiveDocument == null)
                    {
                        outcome.Fail("InvBalance did not run: no active drawing.", "Open a drawing, then rerun InvBalance.", "InvBalance");
                        return;
                    }

                    // Run the balancing directly and synchronously rather than queueing a command.
                    var invBalanceCmdrunner = new InverterBalanceCmd();
                    // Balancing runs in this call rather than being queued, so the electrical
                    // status read just below already reflects its result.
                    invBalanceCmdrunner.Run(DemoCmd.demoActive, false);

                    // The status counts are read back from the drawing and sent as metrics with
                    // either outcome, so results can be compared between runs.
                    ObteVio.Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus electrical = ObteVio.Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus.ReadCurrentDrawing();
                    var metrics = new Dictionary<string, int>
                    {
                        { "strings", electrical.Strings },
                        { "devices", electrical.Devices },
                        { "dc_homeruns", electrical.DcHomeruns },
                        { "feeder_cables", electrical.FeederCables },
                        { "cable_runs", electrical.CableRuns }
                    };
                    // Success requires both strings and devices; otherwise the run is reported as
                    // partial, not failed.
                    if (electrical.Strings > 0 && electrical.Devices > 0)
                    {
                        outcome.Succeed(
                            "InvBalance completed with electrical devices present.",
                            electrical.Strings + " string(s), " + electrical.Devices + " device(s), " + electrical.CableRuns + " DC cable run(s) detected.",
                            metrics);
                    }
                    else
                    {
                        outcome.MarkPartial(
                            "InvBalance completed but electrical assignment is not ready.",
                            "Run Step 8 stringing and Step 9 device placement before balancing.",
                            metrics);
                        // Suggests the earliest missing step: with 0 strings it points to
                        // SolveAuto; with, say, 12 strings and 0 devices it points to
                        // LEAFDEVICESPATTERN.
                        outcome.SuggestedNextCommand = electrical.Strings == 0 ? "SolveAuto" : "LEAFDEVICESPATTERN";
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The null-conditional calls let the error message be skipped when no drawing is
                // open, instead of throwing inside the catch.
                AcApp.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\nInvBalance failed: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "InvBalance");
                outcome.Fail("InvBalance failed: " + ex.Message, ex.ToString(), "InvBalance");
            }
            finally
            {
                // Runs on success, partial, failure and early return alike, then clears the
                // current-command marker so later telemetry is not attributed to InvBalance.
                CommandOutcomeReporter.ShowAndTrack(outcome);
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("ObteVio", "ZoneHeight", "ZoneHeight", CommandFlags.Modal)]
        public void ZoneHeight()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "ZoneHeight";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("ZoneHeight");
                // Without authentication the command returns silently; unlike InvBalance, no
                // outcome is recorded.
                if (!checkAuthentication()) return;

                // Reads DrawingProperties.InstallationDesign — roof only, never ground.
                if (new DrawingProperties().Default.InstallationDesign != AppConstants.Roof)
                {
                    AcApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                        "\nZONEHEIGHT is only available for Rooftop projects. Use BRANCHOPTIONS to change installation design.");
                    return;
                }

                // The dialog is shown modally through AutoCAD, so the command stays active until
                // the form is closed.
                AcadApp.ShowModalDialog(new ZoneHeightForm());
            }
            finally
            {
                // There is no catch here, so exceptions still propagate, but the current-command
                // marker is cleared first.
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Returns the first "Zone N" name, counting from 1, that no existing zone uses.
        /// </summary>
        private static string NextElectricalZoneName(IEnumerable<ElectricalZone> zones)
        {
            // Names are trimmed and compared case-insensitively; null zones and blank names are
            // ignored, and a null list counts as empty.
            var existing = new HashSet<string>((zones ?? Enumerable.Empty<ElectricalZone>())
                .Where(z => z != null && !string.IsNullOrWhiteSpace(z.Name))
                .Select(z => z.Name.Trim()), StringComparer.OrdinalIgnoreCase);

            // The loop always ends because the set is finite; for example, with existing names
            // "zone 1" and "Zone 3" it returns "Zone 2".
            for (int i = 1; ; i++)
            {
                string candidate = "Zone " + i;
                if (!existing.Contains(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// The color depends on how many zones exist, not on which colors they use, so after zones
        /// are removed two zones can end up with the same color.
        /// </summary>
        private static int NextElectricalZoneColorIndex(ICollection<ElectricalZone> zones)
        {
            int count = zones == null ? 0 : zones.Count;
            // The modulo wraps the count around the color table: a null list or 0 zones gives the
            // first entry, and a count equal to the table length wraps back to the first entry.
            return ElectricalZoneCommandColors[count % ElectricalZoneCommandColors.Length];
        }

        private static ElectricalZone FindElectricalZone(IEnumerable<ElectricalZone> zones, string zoneName)
        {
            // A null or blank name never matches, which callers use to detect that no zone was
            // chosen.
            if (string.IsNullOrWhiteSpace(zoneName)) return null;
            // Only the query is trimmed; stored names are compared as they are, which works
            // because LeafAddZone trims names when it creates zones.
            return (zones ?? Enumerable.Empty<ElectricalZone>())
                .FirstOrDefault(z => z != null && string.Equals(z.Name, zoneName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the typed name, or the default when the user presses Enter or types only spaces;
        /// returns null on cancel or any other status, which callers treat as abort.
        /// </summary>
        private static string PromptForElectricalZoneName(Editor ed, string prompt, string defaultName)
        {
            // AllowSpaces lets names such as "North Roof" be entered; otherwise the space key
            // would end the input.
            var pso = new PromptStringOptions($"\n{prompt} <{defaultName}>: ")
            {
                AllowSpaces = true
            };
            PromptResult pr = ed.GetString(pso);
            if (pr.Status == PromptStatus.None)
                return defaultName;
            if (pr.Status != PromptStatus.OK)
                return null;
            string text = (pr.StringResult ?? "").Trim();
            return string.IsNullOrWhiteSpace(text) ? defaultName : text;
        }

        /// <summary>
        /// Lists the existing zone names and prompts for one, defaulting to the first name in
        /// alphabetical order; returns null without prompting when there are no named zones.
        /// </summary>
        private static string PromptForExistingElectricalZoneName(Editor ed, IEnumerable<ElectricalZone> zones)
        {
            // Duplicates that differ only in case are shown once, and sorting is case-insensitive,
            // so names[0] is a stable default.
            var names = (zones ?? Enumerable.Empty<ElectricalZone>())
                .Where(z => z != null && !string.IsNullOrWhiteSpace(z.Name))
                .Select(z => z.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The typed name is returned without checking it, so the caller must look it up again
            // with FindElectricalZone.
            if (names.Count == 0) return null;

            // At most 10 names are listed; with 12 zones the first 10 are printed followed by ",
            // ...".
            ed.WriteMessage("\nElectrical zones: " + string.Join(", ", names.Take(10)) + (names.Count > 10 ? ", ..." : ""));
            // The user can still type a name that is not in the list.
            return PromptForElectricalZoneName(ed, "Enter electrical zone name", names[0]);
        }

        /// <summary>
        /// Asks the zones palette step to reload its data from DrawingProperties once a command has
        /// changed the zones.
        /// </summary>
        private static void RefreshZonesPaletteAfterCommand()
        {
            // Errors from the refresh are swallowed so that a palette problem cannot turn a
            // finished zone command into a reported failure.
            try
            {
                if (LeafPaletteSet.PanelControl != null)
                {
                    // BeginInvoke queues the work on the palette control's UI thread and returns
                    // at once, so the refresh runs after the command code has finished.
                    LeafPaletteSet.PanelControl.BeginInvoke(new Action(() =>
                    {
                        var controller = PaletteController.Instance;
                        // The reload happens only when the palette is on its first step and that
                        // step is the zones panel; otherwise nothing is refreshed.
                        if (controller.CurrentStepIndex == 0 && controller.Steps.Count > 0 && controller.Steps[0] is ObteVio.Palette.Steps.ZonesStepPanel zonesPanel)
                        {
                            zonesPanel.RefreshFromDrawingProperties();
                        }
                    }));
                }
            }
            catch { }
        }

        #region Electrical Zone Commands (Step 3)

        [Autodesk.AutoCAD.Runtime.CommandMethod("ObteVio", "LEAFADDZONE", "LEAFADDZONE", CommandFlags.Modal)]
        public void LeafAddZone()
        {
            // Telemetry is set up before the try, and the current-command marker is cleared in the
            // finally on every exit.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFADDZONE";
            Test1.Telemetry.Telemetry.TrackEvent("LEAFADDZONE");
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Editor ed = doc.Editor;

                // This first read only supplies the default name; the lock is released before
                // prompting the user.
                List<ElectricalZone> initialZones;
                using (doc.LockDocument())
                    initialZones = new DrawingProperties().Default.ElectricalZones ?? new List<ElectricalZone>();

                string name = PromptForElectricalZoneName(ed, "Electrical zone name", NextElectricalZoneName(initialZones));
                // Cancel returns null from the prompt, which ends the command without changes.
                if (string.IsNullOrWhiteSpace(name)) return;

                // The properties are read again after the prompt, so the duplicate check and the
                // save use the list as it is stored now, not the copy read before the prompt.
                using (doc.LockDocument())
                {
                    var props = new DrawingProperties();
                    var zones = props.Default.ElectricalZones ?? new List<ElectricalZone>();

                    // Duplicates are rejected case-insensitively, so "zone 2" is refused when
                    // "Zone 2" exists.
                    if (FindElectricalZone(zones, name) != null)
                    {
                        ed.WriteMessage("\nElectrical zone \"" + name + "\" already exists.");
                        return;
                    }

                    // The color is chosen from the zone count before the new zone is added, so the
                    // first zone gets table entry 0.
                    var zone = new ElectricalZone
                    {
                        Name = name.Trim(),
                        ColorIndex = NextElectricalZoneColorIndex(zones)
                    };
                    zones.Add(zone);
                    // The list is assigned back before saving, which also covers the case where
                    // the stored list was null and a new one was created.
                    props.Default.ElectricalZones = zones;
                    props.Save();
                }

                // Sets the pending name so that LEAFZONEASSIGNPANELS picks this zone without
                // prompting for it.
                ObteVio.Palette.Steps.ZonesStepPanel.PendingElectricalZoneName = name.Trim();
                ed.WriteMessage("\nAdded electrical zone \"" + name.Trim() + "\". Run LEAFZONEASSIGNPANELS to assign panels.");
                // The palette refresh runs only on success, not after a duplicate name or a
                // cancel.
                RefreshZonesPaletteAfterCommand();
            }
            catch (System.Exception ex)
            {
                // Errors are only written to the command line; no telemetry failure is recorded
                // here, unlike in panel assignment.
                AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nError adding electrical zone: " + ex.Message);
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>The panel layer as a selection-filter pattern that matches that layer alone; "*" stays every layer.</summary>
        private static string ExactLayerPattern(string layer) =>
            layer == "*" ? "*" : Regex.Replace(layer, @"([#@.*?~\[\]\-`,])", "`$1");

        [Autodesk.AutoCAD.Runtime.CommandMethod("ObteVio", "LEAFZONEASSIGNPANELS", "LEAFZONEASSIGNPANELS", CommandFlags.Modal)]
        public void LeafZoneAssignPanels()
        {
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFZONEASSIGNPANELS"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFZONEASSIGNPANELS");
                // The pending name is read once at the start; the rest of the command uses this
                // local copy, which may later be replaced by the user's typed name.
                string pendingZoneName = ObteVio.Palette.Steps.ZonesStepPanel.PendingElectricalZoneName;
                try
                {
                    Document doc = AcApp.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    Database db = doc.Database;
                    Editor ed = doc.Editor;

                    DrawingProperties props;
                    List<ElectricalZone> zones;
                    // The zones list and the DrawingProperties instance read here are the ones
                    // changed and saved at the end, so handle removals and additions all apply to
                    // this single copy.
                    using (doc.LockDocument())
                    {
                        props = new DrawingProperties();
                        zones = props.Default.ElectricalZones ?? new List<ElectricalZone>();
                    }
            ElectricalZone zone = FindElectricalZone(zones, pendingZoneName);
            // When the pending name is blank or names a zone that no longer exists, the user is
            // prompted to choose one of the existing zones.
            if (zone == null)
            {
                if (!string.IsNullOrWhiteSpace(pendingZoneName))
                    ed.WriteMessage("\nPending electrical zone \"" + pendingZoneName + "\" was not found in this drawing.");

                pendingZoneName = PromptForExistingElectricalZoneName(ed, zones);
                zone = FindElectricalZone(zones, pendingZoneName);
            }

            // Clearing the pending name here means a stale name does not keep being tried on later
            // runs.
            if (zone == null)
            {
                ed.WriteMessage("\nNo electrical zone selected. Run LEAFADDZONE to create one first.");
                ObteVio.Palette.Steps.ZonesStepPanel.PendingElectricalZoneName = null;
                return;
            }

            string panelLayer = ObteVio.Properties.Settings.Default.ModuleLayer;
            // An empty setting falls back to "*", which ExactLayerPattern leaves unchanged, so the
            // selection filter accepts every layer.
            if (string.IsNullOrEmpty(panelLayer)) panelLayer = "*";

            // Optionally capture a reference entity from the user's pick so the
            // signature is keyed directly off the picked panel.
            EntitySignature refSig = null;
            PromptEntityOptions peo = new PromptEntityOptions("\nSelect a panel/block on the desired layer or Enter to use [" + panelLayer + "]: ");
            peo.SetRejectMessage("\nInvalid selection");
            // Any entity type can be picked; the pick is used only to learn the layer and the
            // shape signature.
            peo.AddAllowedClass(typeof(Entity), false);
            // AllowNone makes Enter return PromptStatus.None, which triggers the layer scan below
            // instead of ending the command.
            peo.AllowNone = true;

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status == PromptStatus.OK)
            {
                using (doc.LockDocument())
                {
                    using (Transaction refTr = db.TransactionManager.StartTransaction())
                    {
                        Entity refEnt = refTr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                        if (refEnt != null)
                        {
                            // The picked entity's layer becomes the filter layer and is saved in
                            // the settings, so later runs default to it.
                            panelLayer = refEnt.Layer;
                            ObteVio.Properties.Settings.Default.ModuleLayer = panelLayer;
                            ObteVio.Properties.Settings.Default.Save();
                            ed.WriteMessage("\nPanel layer set to: \"" + panelLayer + "\"");

                            // Capture the signature of the picked entity so the
                            // selection can be limited to matching shapes.
                            refSig = EntitySignature.From(refTr, per.ObjectId);
                            if (refSig != null)
                            {
                                ed.WriteMessage("\nFiltering selection to rectangles matching size \"" + refSig.SizeKey + "\".");
                            }
                        }
                        // The transaction only reads data, and committing it ends it.
                        refTr.Commit();
                    }
                }
            }
            else if (per.Status == PromptStatus.None)
            {
                // Enter with no entity — scan the model for panel-like entities
                // and pick a layer from them.
                var candidateLayers = new List<string>();
                using (doc.LockDocument())
                {
                    using (Transaction scanTr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)scanTr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord ms = (BlockTableRecord)scanTr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                        int scanned = 0;
                        // Only block references and closed polylines with exactly 4 vertices count
                        // as panel-like; their layers are collected once per entity, so the list
                        // can contain the same layer many times.
                        foreach (ObjectId objId in ms)
                        {
                            Entity scanEnt = scanTr.GetObject(objId, OpenMode.ForRead) as Entity;
                            Polyline scanPl = scanEnt as Polyline;
                            if (scanEnt is BlockReference
                                || (scanPl != null && scanPl.Closed && scanPl.NumberOfVertices == 4))
                            {
                                candidateLayers.Add(scanEnt.Layer);
                            }
                            // The scan stops after 200000 model-space entities to limit the time
                            // spent on very large drawings; later entities are not examined.
                            if (++scanned >= 200000)
                            {
                                ed.WriteMessage("\nPanel layer scan stopped at 200000 entities.");
                                break;
                            }
                        }
                        scanTr.Commit();
                    }
                }

                // If the detector returns null, the layer from the settings or "*" is kept and
                // nothing is saved.
                string detected = ModuleLayerDetector.Choose(candidateLayers);
                if (detected != null)
                {
                    panelLayer = detected;
                    ed.WriteMessage("\nPanel layer detected: \"" + panelLayer + "\"");
                    // Persist the detected layer in the settings.
                    ObteVio.Properties.Settings.Default.ModuleLayer = panelLayer;
                    ObteVio.Properties.Settings.Default.Save();
                }
            }
            else
            {
                // Cancel or any other prompt status ends the command, and the pending zone name is
                // kept for a later run.
                return;
            }

            // Block references plus lightweight polylines on the panel layer.
            SelectionFilter selFilter = new SelectionFilter(new TypedValue[] {
                new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE"),
                new TypedValue((int)DxfCode.LayerName, ExactLayerPattern(panelLayer))
            });

            // The filter limits picks to block references (INSERT) and lightweight polylines on
            // the exact panel layer; for example, a layer named "PV-MOD" is matched as "PV`-MOD",
            // so the hyphen is not read as a wildcard character.
            PromptSelectionResult psr = GetSelectionWithCommandLineMethods(ed, "\nSelect panels on layer \"" + panelLayer + "\" to assign to zone \"" + pendingZoneName + "\":", selFilter);
            // A null result means the keyword-based selection was cancelled or given an unknown
            // keyword; any of these ends the command with no changes.
            if (psr == null || psr.Status != PromptStatus.OK || psr.Value == null) return;

            // Re-acquire doc/db AFTER the prompt: the captured `doc`/`db` may
            // have been closed meanwhile.
            doc = AcApp.DocumentManager.MdiActiveDocument;
            // The command ends if no drawing is active after the prompt.
            if (doc == null) return;
            db = doc.Database;

            int skippedMismatch = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objId in psr.Value.GetObjectIds())
                    {
                        // Each entity is opened for write because its color is changed below.
                        Entity ent = tr.GetObject(objId, OpenMode.ForWrite) as Entity;
                        if (ent == null) continue;

                        // Verify the entity signature if a reference exists.
                        if (refSig != null && !refSig.Matches(tr, ent))
                        {
                            skippedMismatch++;
                            continue;
                        }

                        // Collect every panel handle the picked entity represents.
                        // Blocks expand to their panel handles; blocks without
                        // panel handles and other entities are recorded by
                        // their own handle.
                        var handlesToAssign = new List<string>();
                        BlockReference br = ent as BlockReference;
                        if (br != null)
                        {
                            // For a block reference the panel handles found inside it are
                            // assigned; only when none are found is the block reference's own
                            // handle used.
                            List<string> mosaicHandles = HandleResolver.ExtractPanelHandlesFromBlock(tr, br);
                            if (mosaicHandles.Count > 0)
                                handlesToAssign.AddRange(mosaicHandles);
                            else
                                handlesToAssign.Add(ent.Handle.ToString().ToUpper());
                        }
                        else
                        {
                            // Handles are uppercased so each one is stored in a single spelling
                            // that later Remove and Contains calls can match.
                            handlesToAssign.Add(ent.Handle.ToString().ToUpper());
                        }

                        // Each handle is removed from every zone, including the target zone,
                        // before it is added, so a panel belongs to at most one zone and a
                        // reassigned panel moves out of its old zone.
                        foreach (string objHandle in handlesToAssign)
                        {
                            // Check if already in another zone, remove it
                            foreach (ElectricalZone z in zones)
                            {
                                z.PanelHandles.Remove(objHandle);
                            }

                            // Add to this zone
                            if (!zone.PanelHandles.Contains(objHandle))
                            {
                                zone.PanelHandles.Add(objHandle);
                            }
                        }

                        // Set color
                        ent.ColorIndex = zone.ColorIndex;
                    }
                    // The color changes are committed before the zones are saved, both under the
                    // same document lock.
                    tr.Commit();
                }

                // Save updated zones
                props.Default.ElectricalZones = zones;
                props.Save();
                // The count is the zone's total: a zone that already had 10 panels and gains 5 new
                // ones reports 15.
                ed.WriteMessage("\n" + zone.PanelHandles.Count + " panel(s) now assigned to zone \"" + pendingZoneName + "\".");
                if (skippedMismatch > 0)
                {
                    ed.WriteMessage("\n" + skippedMismatch + " entity/entities skipped (did not match reference signature).");
                }

                // Draw zone boundary
                DrawElectricalZoneBoundary(db, zone);
            }

            // Regen redraws the drawing so the new entity colors are shown at once.
            ed.Regen();
            // The pending name is cleared only after a completed assignment, so early exits such
            // as cancel keep it for a retry.
            ObteVio.Palette.Steps.ZonesStepPanel.PendingElectricalZoneName = null;
            RefreshZonesPaletteAfterCommand();
                }
                catch (System.Exception ex)
                {
                    AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nError assigning panels: " + ex.Message);
                    // Failures are written to the command line and sent to telemetry as an event
                    // with command_status "Failed".
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFZONEASSIGNPANELS", new Dictionary<string, string> { { "command_status", "Failed" } });
                }
            }
        }

        /// <summary>
        /// Runs a normal filtered selection and, if the user types one of the method keywords
        /// instead, runs that selection method with the same filter.
        /// </summary>
        private static PromptSelectionResult GetSelectionWithCommandLineMethods(Editor ed, string messageForAdding, SelectionFilter filter)
        {
            string keyword = null;
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = messageForAdding
            };
            AddSelectionMethodKeywords(pso);
            // The handler stores the keyword the user typed, because the selection result only
            // reports that a keyword was entered.
            pso.KeywordInput += (sender, args) => keyword = args.Input;

            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            // A pick, a cancel or any other status except Keyword returns as it is; only keyword
            // input goes on to the method dispatch.
            if (psr == null || psr.Status != PromptStatus.Keyword)
                return psr;

            return SelectByCommandLineSelectionMethod(ed, keyword, filter);
        }

        private static void AddSelectionMethodKeywords(PromptSelectionOptions pso)
        {
            // Only these short forms are offered as keywords; the dispatcher also accepts the long
            // names.
            pso.Keywords.Add("ALL");
            pso.Keywords.Add("W");
            pso.Keywords.Add("C");
            pso.Keywords.Add("WP");
            pso.Keywords.Add("CP");
            pso.Keywords.Add("F");
        }

        /// <summary>
        /// Maps a selection keyword, in any case, to its selection routine; a null or unknown
        /// keyword returns null, which the assign command treats as abort.
        /// </summary>
        private static PromptSelectionResult SelectByCommandLineSelectionMethod(Editor ed, string keyword, SelectionFilter filter)
        {
            switch ((keyword ?? string.Empty).ToUpperInvariant())
            {
                case "ALL":
                    // ALL selects every object the filter accepts, with no further prompts.
                    return ed.SelectAll(filter);
                case "WINDOW":
                case "W":
                    return SelectByCornerWindow(ed, filter, false);
                case "CROSSING":
                case "C":
                    return SelectByCornerWindow(ed, filter, true);
                case "WPOLYGON":
                case "WP":
                    // The polygon methods pass 3 and the fence passes 2 to the point collector,
                    // the fewest vertices that make a polygon or a fence line.
                    return SelectByPointCollection(ed, "\nFirst window polygon point: ", "\nNext window polygon point or Enter to finish: ", 3,
                        points => ed.SelectWindowPolygon(points, filter));
                case "CPOLYGON":
                case "CP":
                    return SelectByPointCollection(ed, "\nFirst crossing polygon point: ", "\nNext crossing polygon point or Enter to finish: ", 3,
                        points => ed.SelectCrossingPolygon(points, filter));
                case "FENCE":
                case "F":
                    return SelectByPointCollection(ed, "\nFirst fence point: ", "\nNext fence point or Enter to finish: ", 2,
                        points => ed.SelectFence(points, filter));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Asks for two corners and selects by window or, when crossing is true, by crossing
        /// window; cancelling at either corner returns null.
        /// </summary>
        private static PromptSelectionResult SelectByCornerWindow(Editor ed, SelectionFilter filter, bool crossing)
        {
            PromptPointResult first = ed.GetPoint("\nFirst corner: ");
            if (first.Status != PromptStatus.OK)
                return null;

            // The opposite corner is requested with a rubber-band rectangle from the first point.
            var opts = new PromptCornerOptions("\nOpposite corner: ", first.Value);
            PromptPointResult second = ed.GetCorner(opts);
            if (second.Status != PromptStatus.OK)
                return null;

            // A window selects only objects entirely inside the rectangle, while a crossing window
            // also selects objects that cross its edges.
            return crossing
                ? ed.SelectCrossingWindow(first.Value, second.Value, filter)
                : ed.SelectWindow(first.Value, second.Value, filter);
        }
        #endregion
    }
}
