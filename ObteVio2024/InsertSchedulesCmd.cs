using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CableSizing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static ObteVio.NECAmpacityCalculator;
using static ObteVio.xData;

namespace ObteVio
{
    /// <summary>
    /// Reads current drawing cables, groups by circuit ID, and triggers
    /// ScheduleTableBuilder for Electrical Equipment + Inverter + String + Feeder
    /// (and Cable Sizing) schedules.
    /// </summary>
    internal class InsertSchedulesCmd : AcadCommandBase
    {
        // Regex to parse a formatted circuit label: "+{stringNum}/{n}{mppt}{suffix}"
        // e.g. "+6/52A-IG113" → stringNum=6, mppt="A"
        // e.g. "+6/52AIG113"  → stringNum=6, mppt="A"
        private static readonly Regex CircuitRegex =
        new Regex(@"\+(\d+)/\d+([a-zA-Z].*)", RegexOptions.Compiled);

        private CableSizingReport mCableSizingReport;

        public InsertSchedulesCmd() { }

        public void Run()
        {
            try
            {
                // --- Fetch equipment from DB + settings ---
                StringSizeForm.InverterData inverter = null;
                PVModule module = null;
                OptimizerData optimizer = null;
                // Each equipment lookup fails on its own. A null inverter, module or optimizer
                // still lets the other schedules build, but a null module disables cable sizing.
                try
                {
                    string invKey = Properties.Settings.Default.InverterSelection;
                    if (!string.IsNullOrEmpty(invKey))
                        inverter = DBUtils.GetInverterFromDB(invKey);
                }
                catch { }
                // The module key is passed even when empty, unlike the inverter and optimizer
                // keys, which are checked first.
                try { module = DBUtils.GetModuleFromDB(Properties.Settings.Default.ModuleSelection); }
                catch { }
                try
                {
                    string optKey = Properties.Settings.Default.OptimizerModel;
                    if (!string.IsNullOrEmpty(optKey))
                        optimizer = DBUtils.GetOptimizerFromDB(optKey);
                }
                catch { }

                var allCables = new List<Cable>();

                // Pass 1: find all Cable polylines
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    FindHomeruns(tr, allCables);
                    tr.Commit();
                }

                // Build zone lookup: handle→ElevationZone (for String/Homerun zones)
                var zoneLookup = BuildZoneLookup();

                // Build electrical zone lookup: panel handle→zone name (for Feeder zone lookup)
                var elecZoneLookup = BuildElecZoneLookup();
                var circuits = GroupCablesByCircuit(allCables);
                var records = BuildStringRecords(circuits, zoneLookup, elecZoneLookup);

                // Enrich records with stored StringSizer electrical results (Voc_cold,
                // Vmax, string Vmp/Isc/design temp).
                LoadAndEnrichStringSizerData(records);

                // Cable sizing pass: size each circuit's homerun against stored project
                // defaults, enrich the matching record with the result AND publish a
                // CableSizingReport for the Cable Sizing Table.
                RunCableSizingForExport(circuits, records, module, optimizer);

                var tables = new List<ScheduleTableBuilder>();

                // Tables are placed in the order they are added here. A table with no rows is left
                // out, not inserted empty.
                var eq = ScheduleRegistry.EquipmentSchedule(inverter, module, records);
                if (eq.Rows.Count > 0) tables.Add(eq);

                var inv = ScheduleRegistry.InverterSchedule(inverter, module, records);
                if (inv.Rows.Count > 0) tables.Add(inv);

                var str = ScheduleRegistry.StringSchedule(module, records);
                if (str.Rows.Count > 0) tables.Add(str);

                // The feeder schedule takes no records, so it can have rows even when no strings
                // were found.
                var fdr = ScheduleRegistry.FeederSchedule();
                if (fdr.Rows.Count > 0) tables.Add(fdr);

                // Cable Sizing Table - joined by circuit.
                if (mCableSizingReport != null && mCableSizingReport.Rows.Count > 0)
                {
                    var csTable = ScheduleRegistry.CableSizingSchedule(mCableSizingReport);
                    if (csTable.Rows.Count > 0) tables.Add(csTable);
                }

                if (tables.Count == 0)
                {
                    mDoc.Editor.WriteMessage("\nNo schedule data found. Run string sizing and CableExport first.");
                    return;
                }

                // Interactive placement: prompts for pick, inserts all tables sequentially
                int picked = ScheduleTableBuilder.InsertAll(tables);
                if (picked == 0)
                    mDoc.Editor.WriteMessage("\nSchedule insertion cancelled.");
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage($"\nInsertSchedules error: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------
        // Cable discovery
        // ---------------------------------------------------------------

        private void FindHomeruns(Transaction tr, List<Cable> cables)
        {
            // Only lightweight polylines in model space are candidates. Paper-space geometry is
            // never read as a cable.
            var filter = new[]
            {
            new TypedValue((int)DxfCode.Operator, "<AND"),
            new TypedValue((int)DxfCode.Start,    "LWPOLYLINE"),
            new TypedValue((int)DxfCode.LayoutName, "Model"),
            new TypedValue((int)DxfCode.Operator, "AND>"),
        };

            PromptSelectionResult psr = mDoc.Editor.SelectAll(new SelectionFilter(filter));
            // No selection, or a cancelled one, leaves the cable list empty. Later steps then
            // produce no string records.
            if (psr.Status != PromptStatus.OK || psr.Value == null) return;

            foreach (ObjectId id in psr.Value.GetObjectIds())
            {
                Polyline poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (poly == null) continue;
                try
                {
                    var cable = CreateCableFromPolyline(poly);
                    if (cable != null) cables.Add(cable);
                }
                catch { /* not a cable - skip */ }
            }
        }

        // ---------------------------------------------------------------
        // Zone lookup: string polyline handle → ElevationZone
        // ---------------------------------------------------------------

        /// <summary>
        /// Reads the elevation zones stored in DrawingProperties and builds a
        /// lookup from string polyline handle (upper case) → containing ElevationZone.
        /// The first zone that lists a handle wins.
        ///
        /// Returns an empty dictionary if zones are not configured or
        /// DrawingProperties data is unavailable (safe to ignore).
        /// </summary>
        private Dictionary<string, ElevationZone> BuildZoneLookup()
        {
            var lookup = new Dictionary<string, ElevationZone>(); // string handle → ElevationZone
            try
            {
                List<ElevationZone> zones = new DrawingProperties().Default.ElevationZones;
                if (zones == null || zones.Count == 0)
                    return lookup;

                foreach (var z in zones)
                {
                    foreach (var h in z.StringHandles)
                    {
                        string key = h.ToUpper();
                        // A handle listed in more than one zone keeps the first zone in list
                        // order.
                        if (!lookup.ContainsKey(key))
                            lookup[key] = z;
                    }
                }
            }
            catch { }
            return lookup;
        }

        /// <summary>
        /// Builds a lookup from panel polyline handle → ElectricalZone name.
        /// Used to tag Feeder records (combiner panels, recombiner boxes) with
        /// their zone. Returns empty dictionary when zones are not configured.
        /// </summary>
        private Dictionary<string, string> BuildElecZoneLookup()
        {
            var lookup = new Dictionary<string, string>();
            try
            {
                List<ElectricalZone> zones = new DrawingProperties().Default.ElectricalZones;
                if (zones == null || zones.Count == 0)
                    return lookup;

                foreach (var z in zones)
                {
                    if (z.PanelHandles != null)
                        foreach (var h in z.PanelHandles)
                        {
                            if (h == null) continue;
                            string key = h.ToUpperInvariant();
                            if (!lookup.ContainsKey(key))
                                lookup[key] = z.Name ?? "";
                        }
                }
            }
            catch { }
            return lookup;
        }

        /// <summary>
        /// Returns the elevation zone for a circuit, or null if no zones are
        /// configured or none of the circuit's cables are in a zone.
        /// </summary>
        private static ElevationZone LookupZoneForCircuit(
            List<Cable> circuit,
            Dictionary<string, ElevationZone> zoneLookup)
        {
            if (zoneLookup.Count == 0) return null;
            foreach (var c in circuit)
            {
                // Only String cables decide the zone; other cables in the circuit are ignored.
                if (c.mCableData == null || c.mCableData.mCableType != AppConstants.String)
                    continue;
                // Keys are upper-cased when built, but mHandle is looked up as stored. It only
                // matches when the handle is already upper case.
                if (zoneLookup.TryGetValue(c.mHandle, out ElevationZone z))
                    return z;
            }
            return null;
        }

        /// <summary>
        /// Returns the electrical zone name for a Feeder record, or null if not found.
        /// For each String cable of the circuit, checks its from-handle and then its
        /// to-handle against the panel handle lookup.
        /// </summary>
        private static string LookupElecZoneForCircuit(
            List<Cable> circuit,
            Dictionary<string, string> elecZoneLookup)
        {
            if (elecZoneLookup.Count == 0) return null;
            foreach (var c in circuit)
            {
                if (c.mCableData == null || c.mCableData.mCableType != AppConstants.String)
                    continue;
                // Try both src and dst handles
                string src = c.mCableData.mFromHandle;
                // The from-handle is checked before the to-handle, and the first String cable with
                // any match decides the zone.
                if (!string.IsNullOrEmpty(src) && elecZoneLookup.TryGetValue(src.ToUpperInvariant(), out string z))
                    return z;
                string dst = c.mCableData.mToHandle;
                if (!string.IsNullOrEmpty(dst) && elecZoneLookup.TryGetValue(dst.ToUpperInvariant(), out string z2))
                    return z2;
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Cable sizing for export
        // ---------------------------------------------------------------

        /// <summary>
        /// Enriches each export record with stored StringSizer per-zone results.
        /// Voc_cold, Vmax, and string electricals come from the sizer response, not
        /// from Cable polylines; optional floats stay on StringExportRecord for schedules.
        /// Falls back to the last StringSizer response when no zone has cached data.
        /// </summary>
        private void LoadAndEnrichStringSizerData(List<StringExportRecord> records)
        {
            if (records == null || records.Count == 0) return;

            FunctionResults fallbackResult = null;
            var zoneResults =
            new Dictionary<string, FunctionResults>();

            try
            {
                var drawProps = new DrawingProperties();
                if (drawProps.Default != null && drawProps.Default.ElectricalZones != null)
                {
                    foreach (ElectricalZone elecZone in drawProps.Default.ElectricalZones)
                    {
                        if (string.IsNullOrEmpty(elecZone.StringSizerResponse)) continue;

                        try
                        {
                            FunctionResults fr =
                            JsonConvert.DeserializeObject<FunctionResults>(
                            elecZone.StringSizerResponse);
                            if (fr != null && fr.simulation_results != null
                            && !string.IsNullOrEmpty(elecZone.Name))
                            {
                                // Zones are keyed by name, so a later zone with the same name
                                // replaces an earlier one. Unnamed zones, or responses without
                                // simulation_results, are dropped.
                                zoneResults[elecZone.Name] = fr;
                            }
                        }
                        catch (Exception parseEx)
                        {
                            // One bad zone response is reported and skipped; the other zones still
                            // load.
                            mDoc.Editor.WriteMessage(
                            "\nWarning: could not parse cached StringSizer data for zone '"
                            + elecZone.Name + "' - Voc_cold/Vmax/Margin/Std will be blank "
                            + "for this zone's strings (" + parseEx.Message + ").");
                        }
                    }
                }

            }
            catch { }

            // The single fallback response is used only when no zone yielded parsed results. Once
            // any zone has results, a record whose ElecZoneName is empty or not among them gets no
            // StringSizer values at all.
            if (zoneResults.Count == 0)
            {
                string lastStringSizerJson = Properties.Settings.Default.LastStringSizerResponse;
                if (!string.IsNullOrEmpty(lastStringSizerJson))
                {
                    try
                    {
                        fallbackResult =
                        JsonConvert.DeserializeObject<FunctionResults>(lastStringSizerJson);
                    }
                    catch { }
                }
            }

            foreach (StringExportRecord rec in records)
            {

                FunctionResults fr = null;
                if (zoneResults.Count > 0 && !string.IsNullOrEmpty(rec.ElecZoneName))
                    zoneResults.TryGetValue(rec.ElecZoneName, out fr);
                if (fr == null) fr = fallbackResult;
                if (fr == null || fr.simulation_results == null) continue;

                // Standard-condition results.
                SimulationResult sim = fr.simulation_results.standard;
                // Only the standard-condition result is used. A record is left untouched when it
                // is missing.
                if (sim == null) continue;

                rec.ColdVocPerModule = sim.max_module_voltage;
                rec.InverterVmax = sim.string_design_voltage;
                // String Vmp scales with module count. For example, 20 modules × 40 V = 800 V. An
                // unparsable module count gives 0 here.
                rec.StringVmp = rec.ModuleCount * fr.vmp;
                // Short-circuit current times 1.25. For example, Isc 10 A gives 12.5 A.
                rec.Isc125 = fr.isc * 1.25;
                rec.DesignTempC = sim.cellTemp;
                // Conditions falls back to the label "Standard" when null.
                rec.DesignStandard = sim.Conditions ?? "Standard";
            }
        }

        /// <summary>
        /// Sizes each circuit's homerun once (via the shared ProjectCableSizingService)
        /// and writes two things:
        /// - each matching export record gets CableSizingSuccess + gauge/ampacity/vdrop fields;
        /// - the run's complete results are published as mCableSizingReport for the
        ///    Cable Sizing Table, joined by circuit.
        /// Any problem leaves the report absent.
        /// </summary>
        private void RunCableSizingForExport(
            Dictionary<string, List<Cable>> groupedCircuits,
            List<StringExportRecord> records,
            PVModule module,
            OptimizerData optimizer)
        {
            // Cleared first so a report from an earlier Run is never shown when this run returns
            // early.
            mCableSizingReport = null;
            if (module == null || groupedCircuits.Count == 0 || records == null) return;

            // One sizing service per run; defaults come from the drawing's stored
            // settings. Refusal: missing defaults - skip sizing, never silently use
            // different defaults.
            StoredDefaultsResult stored = CableSizingStoredDefaults.Create();
            // A refusal stops all sizing, so records keep no sizing fields and the Cable Sizing
            // Table is left out.
            if (stored.Refusal != null)
            {
                mDoc.Editor.WriteMessage("\n" + stored.Refusal);
                return;
            }

            var inputs = new List<HomerunCableInput>();
            bool missingModuleElectricals = false;

            foreach (var kvp in groupedCircuits)
            {
                Cable stringCable = null;
                // The length includes every cable grouped under this circuit ID, matching
                // HomerunLengthInches in BuildStringRecords.
                double circuitLengthIn = 0;

                foreach (var c in kvp.Value)
                {
                    circuitLengthIn += c.mLength;
                    if (c.mCableData != null && c.mCableData.mCableType == AppConstants.String)
                        stringCable = c;
                }
                if (stringCable == null) continue;

                int modulesPerString = 0;
                // A non-numeric panel count leaves 0, so the circuit is skipped below.
                int.TryParse(stringCable.mCableData.mNumPanels, out modulesPerString);
                if (modulesPerString <= 0) continue;

                // Cable lengths are summed in drawing inches, over every cable in the circuit and
                // not just the String cable. For example, 1200 in / 12 = 100 ft.
                double electricalLengthFt = circuitLengthIn / 12.0;

                // If the module's own data (Isc or Imp) is missing, no electricals
                // can be derived at all - skip the circuit and tell the modeler.
                double stringMaxCurrentA;
                double systemVoltageV;
                string elecSkipReason;
                // One module without Isc/Imp fails every circuit the same way, so a single flag
                // drives one combined message instead of one per circuit.
                if (!DBUtils.TryCalculateHomerunElectricalInputs(module, optimizer, modulesPerString,
                        out stringMaxCurrentA, out systemVoltageV, out elecSkipReason))
                {
                    missingModuleElectricals = true;
                    continue;
                }

                inputs.Add(new HomerunCableInput
                {
                    PolylineHandle = stringCable.mHandle,
                    Circuit = stringCable.mCircuit,
                    LengthFt = electricalLengthFt,
                    ContinuousCurrentA = stringMaxCurrentA,
                    SystemVoltageV = systemVoltageV,
                    StringCount = 1
                });
            }

            if (missingModuleElectricals)
            {
                mDoc.Editor.WriteMessage(
                    $"\nCable sizing: {module.FullModuleName} has no Isc or Imp in the module "
                    + "catalog, so no cable was sized. Add the module's Isc.");
            }

            if (inputs.Count == 0) return;

            var service = new ProjectCableSizingService(stored.Defaults);
            mCableSizingReport = CableSizingPostProcessor.SizeAll(inputs, service, 2.0);
            if (mCableSizingReport == null) return;

            var lookup = new Dictionary<string, CableSizingReportRow>();
            foreach (var row in mCableSizingReport.Rows)
            {
                // Rows with an empty circuit cannot be joined. If two rows share a circuit, the
                // later one wins.
                if (!string.IsNullOrEmpty(row.Circuit)) lookup[row.Circuit] = row;
            }

            // Enrich only export records that match a sized circuit.
            foreach (StringExportRecord rec in records)
            {
                if (string.IsNullOrEmpty(rec.CircuitLabel)) continue;
                if (!lookup.TryGetValue(rec.CircuitLabel, out CableSizingReportRow row)) continue;
                if (row.Pick == null) continue;

                rec.CableSizingSuccess = row.Pick.Success;
                // A failed pick records only Success = false. Gauge, ampacity and voltage-drop
                // fields stay at their defaults.
                if (row.Pick.Success)
                {
                    rec.WireGauge = row.Pick.GaugeLabel;
                    rec.DeratedAmpacity = row.Pick.DeratedAmpacity;
                    rec.VdropPct = row.Pick.VdropPct;
                    rec.ParallelRuns = row.Pick.ParallelRuns;
                    rec.CableSizingNote = row.Pick.Note;
                }
            }
        }

        // ---------------------------------------------------------------
        // Circuit grouping
        // ---------------------------------------------------------------

        private static Dictionary<string, List<Cable>> GroupCablesByCircuit(List<Cable> allCables)
        {
            var dict = new Dictionary<string, List<Cable>>();
            foreach (var cable in allCables)
            {
                // Cables without cable data are left out of every circuit, so their length is
                // never counted.
                if (cable.mCableData == null) continue;
                // Cables with a null circuit are grouped together under the empty string.
                string circuit = cable.mCircuit ?? "";
                if (!dict.ContainsKey(circuit)) dict[circuit] = new List<Cable>();
                dict[circuit].Add(cable);
            }
            return dict;
        }

        // ---------------------------------------------------------------
        // Build StringExportRecord per circuit
        // ---------------------------------------------------------------

        private List<StringExportRecord> BuildStringRecords(Dictionary<string, List<Cable>> circuits,
            Dictionary<string, ElevationZone> zoneLookup, Dictionary<string, string> elecZoneLookup)
        {
            var records = new List<StringExportRecord>();


            // Get formatting from TaggingInformation
            var taggingInfo = Properties.Settings.Default.TaggingInformation;
            char[] delims = null;
            int stringIdx = -1, invIdx = -1, mpptIdx = -1;
            if (taggingInfo != null)
            {
                delims = new[] { taggingInfo.Delim1[0], taggingInfo.Delim2[0] };
                var tags = new[] { taggingInfo.FirstTag, taggingInfo.SecondTag, taggingInfo.ThirdTag };
                for (int j = 0; j < tags.Length; j++)
                {
                    if (tags[j] == "String #") stringIdx = j;
                    else if (tags[j] == "Inv. #") invIdx = j;
                    else if (tags[j] == "MPPT #") mpptIdx = j;
                }
            }

            foreach (var kvp in circuits)
            {
                var circuitCables = kvp.Value;

                Cable stringCable = null;
                double homerunLen = 0;

                foreach (var c in circuitCables)
                {
                    homerunLen += c.mLength;
                    if (c.mCableData != null && c.mCableData.mCableType == AppConstants.String)
                        stringCable = c;
                }

                // Only circuits with a String cable and a positive inverter number become records.
                // If a circuit holds several String cables, the last one in the circuit's list is
                // used.
                if (stringCable == null || stringCable.mInverterNumber <= 0) continue; // skip non-string circuits (combiner homeruns, combiner-to-amb, etc.)

                // Build formatted circuit label for display in schedule
                string circuitLabel = stringCable.mCircuit ?? "";
                if (taggingInfo != null && delims != null)
                {
                    // The circuit ID is split on the first character of each delimiter setting.
                    // Tag positions come from the order of FirstTag/SecondTag/ThirdTag. With fewer
                    // than three parts the raw ID is used as the label, and a tag not configured
                    // adds an empty segment.
                    var parts = circuitLabel.Split(delims);
                    if (parts.Length >= 3)
                        circuitLabel = "+" + (stringIdx >= 0 ? parts[stringIdx] : "") + "/" +
                                      (invIdx >= 0 ? parts[invIdx] : "") +
                                      (mpptIdx >= 0 ? parts[mpptIdx] : "");
                }

                // Parse formatted circuit label (handles combiner suffixes)
                var m = CircuitRegex.Match(circuitLabel);
                // Circuits whose label does not fit "+{digits}/{digits}{letter}..." are dropped
                // with no message. The regex needs a letter right after the second number, so a
                // label with no MPPT part never matches.
                if (!m.Success) continue;

                int moduleCount = 0;
                int.TryParse(stringCable.mCableData.mNumPanels, out moduleCount);

                int stringNumber = 0;
                // An unparsable string number stays 0, so that record sorts first within its
                // inverter and MPPT.
                int.TryParse(m.Groups[1].Value, out stringNumber);

                string mpptLetter = m.Groups[2].Value;
                // Only the first character of the text after the second number is kept,
                // upper-cased. For example, "A-IG113" gives "A" and "bAMB-IH11" gives "B".
                if (mpptLetter.Length > 0)
                    mpptLetter = mpptLetter.Substring(0, 1).ToUpper();

                // Look up which elevation zone this string is in
                ElevationZone zone = LookupZoneForCircuit(circuitCables, zoneLookup);

                // Look up which electrical zone this Feeder belongs to (combiner or amb)
                string elecZoneName = LookupElecZoneForCircuit(circuitCables, elecZoneLookup);

                // CircuitLabel carries the full circuit ID (e.g. "+1/13A-IG111" or "+3/26BAMB-IH11"),
                // where the leading number is the String# tag - it does not
                // match the inverter number, so it must only be used as a join key for
                // Cable Sizing enrichment, never to derive InverterNumber itself.
                records.Add(new StringExportRecord
                {
                    InverterNumber = stringCable.mInverterNumber,
                    MpptLetter = mpptLetter,
                    StringNumber = stringNumber,
                    ModuleCount = moduleCount,
                    HomerunLengthInches = homerunLen,
                    ZoneName = zone != null ? zone.Name : "",
                    ZoneOffsetDrawingUnits = zone != null ? zone.Offset : 0,
                    ElecZoneName = elecZoneName ?? "",
                    CircuitLabel = stringCable.mCircuit ?? ""
                });
            }

            // Records are ordered by inverter, then MPPT letter in ordinal order, then string
            // number. Ordinal order puts upper-case letters before lower-case, but letters are
            // already upper-cased above.
            records.Sort((a, b) =>
            {
                int cmp = a.InverterNumber.CompareTo(b.InverterNumber);
                if (cmp != 0) return cmp;
                cmp = string.Compare(a.MpptLetter, b.MpptLetter, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
                return a.StringNumber.CompareTo(b.StringNumber);
            });

            return records;
        }


    }
}
