/*
 * Sizes the DC cabling recorded in model-space polylines that carry LEAF XData. A single read-only
 * scan sorts those polylines into homerun legs and, when combiner boxes are enabled, combiner
 * feeders. String legs are sized first, because each combiner's worst successful string drop sets
 * its trunk's voltage-drop budget and its matched circuits feed the trunk's string count. L1Of
 * maps report rows back to their inputs by polyline handle. WriteSizedGauges then writes the
 * results in a second transaction, after the scan's transaction has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class OptiHomerunCmd
    {
        /// <summary>
        /// Sizes the DC cabling in the drawing once every routing tier has run. Each homerun leg
        /// carries one string: module Isc x 1.25 at the string's Vmp voltage. With combiner boxes,
        /// each combiner -> inverter feeder is then sized as a combiner trunk carrying the
        /// combiner's strings, within the part of the 3 % DC budget its worst string leaves.
        /// Successful picks write their gauge and length onto the polyline's LEAF XData; the
        /// worst string drop and the trunk drop of each combiner are published as
        /// LastCombinerDrawnVdrop (DropKnown is false where the string side was not fully
        /// measured). A sizing refusal sizes nothing. Lengths are drawing inches, as at draw time.
        /// </summary>
        private void RunCableSizingPostProcess()
        {
            // Reset first so that a refusal, or a run without trunks, leaves an empty list instead
            // of the previous run's results.
            LastCombinerDrawnVdrop = new List<CombinerDrawnVdrop>();
            // The refusal text itself is printed by ResolveStoredCableSizingDefaults.
            if (CableSizingRefused()) return;

            var electricals = ResolveCableSizingElectricals();
            var service = new ProjectCableSizingService(ResolveStoredCableSizingDefaults().Defaults);
            int configuredPanels = Properties.Settings.Default.NumPanelsInSequence;
            bool combinerBoxes = Properties.Settings.Default.UseCombinerBox;

            // Both homerun targets and feeder sources are resolved through this map. Null entries
            // and null handles are skipped, and a duplicate handle keeps its first inverter.
            var l1ByHandle = new Dictionary<string, Inverter>(StringComparer.OrdinalIgnoreCase);
            foreach (Inverter l1 in App.gInverterList ?? new List<Inverter>())
            {
                if (l1?.mHandle != null && !l1ByHandle.ContainsKey(l1.mHandle))
                    l1ByHandle.Add(l1.mHandle, l1);
            }

            var stringInputs = new List<HomerunCableInput>();
            var trunkFeeders = new List<HomerunCableInput>();
            // Start and end legs of one circuit share a name, so they count once here. A leg
            // without a circuit name counts under its handle.
            var matchedStringsByL1 = new Dictionary<int, HashSet<string>>();
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Opened for read only; gauges are written later through WriteSizedGauges.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Polyline pl)) continue;
                    CableXData xd;
                    using (ResultBuffer rb = pl.GetXDataForApplication("LEAF"))
                        xd = new CableXData(rb);
                    if (!xd.mValid) continue;
                    // Drawing inches become feet, so a 1200-unit leg is sized as 100 ft.
                    double feet = pl.Length / 12.0;
                    string handle = pl.Handle.ToString();

                    if (xd.mWhich == AppConstants.HomeRunStart || xd.mWhich == AppConstants.HomeRunEnd)
                    {
                        // A count that does not parse becomes 0 before EffectivePanelCount
                        // combines it with the configured count.
                        int.TryParse(xd.mNumPanels, out int panels);
                        panels = CableSizingModuleElectricals.EffectivePanelCount(panels, configuredPanels);
                        // An unresolved target leaves L1 number 0. The leg is still sized, but it
                        // is kept out of matchedStringsByL1.
                        l1ByHandle.TryGetValue(xd.mToHandle ?? "", out Inverter l1);
                        int l1Number = l1?.mNumber ?? 0;
                        stringInputs.Add(new HomerunCableInput
                        {
                            PolylineHandle = handle,
                            Circuit = xd.mCircuit,
                            LengthFt = feet,
                            ContinuousCurrentA = electricals.Isc * 1.25,
                            SystemVoltageV = panels * electricals.Vmpp,
                            StringCount = 1,
                            L1Number = l1Number
                        });
                        if (l1Number > 0)
                        {
                            if (!matchedStringsByL1.TryGetValue(l1Number, out HashSet<string> circuits))
                                matchedStringsByL1[l1Number] = circuits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            circuits.Add(xd.mCircuit ?? handle);
                        }
                    }
                    else if (xd.mWhich == AppConstants.Feeder && combinerBoxes
                        && l1ByHandle.TryGetValue(xd.mFromHandle ?? "", out Inverter combiner))
                    {
                        // Only the handle, length and L1 number are known here; current, voltage,
                        // string count and budget are filled in once the string results exist.
                        trunkFeeders.Add(new HomerunCableInput
                        {
                            PolylineHandle = handle,
                            Circuit = xd.mCircuit,
                            LengthFt = feet,
                            L1Number = combiner.mNumber
                        });
                    }
                }
                // Nothing was modified, so committing only closes the read-only scan.
                tr.Commit();
            }

            CableSizingReport stringReport = CableSizingPostProcessor.SizeAll(stringInputs, service, 2.0);
            // Only successful picks count toward the worst drop, each keyed by the L1 number of
            // its input row.
            var worstStringPctByL1 = CombinerTrunkBudget.WorstStringPctByL1(stringReport.Rows
                .Where(row => row.Pick != null && row.Pick.Success)
                .Select(row => new KeyValuePair<int, double>(L1Of(stringInputs, row.PolylineHandle), row.Pick.VdropPct)));
            // An L1 number listed here has at least one string leg without a successful pick, so
            // its string side cannot count as fully measured.
            var unsizedStringL1 = new HashSet<int>(stringReport.Rows
                .Where(row => row.Pick == null || !row.Pick.Success)
                .Select(row => L1Of(stringInputs, row.PolylineHandle)));

            var drawn = new List<CombinerDrawnVdrop>();
            CableSizingReport trunkReport = new CableSizingReport();
            if (trunkFeeders.Count > 0)
            {
                foreach (HomerunCableInput trunk in trunkFeeders)
                {
                    // The trunk's string count combines the strings the drawing assigns to this
                    // combiner with the distinct circuits found ending at it.
                    int assigned = AssignedStringCount(trunk.L1Number);
                    int matched = matchedStringsByL1.TryGetValue(trunk.L1Number, out HashSet<string> m) ? m.Count : 0;
                    int strings = CombinerTrunkBudget.TrunkStringCount(assigned, matched, 16);
                    // With no successful string leg for this combiner, worst stays 0.0.
                    worstStringPctByL1.TryGetValue(trunk.L1Number, out double worst);
                    trunk.StringCount = strings;
                    // With Isc 10 A and 8 strings, the trunk carries 10 × 1.25 × 8 = 100 A.
                    trunk.ContinuousCurrentA = electricals.Isc * 1.25 * strings;
                    // Passing 0 leaves the panel count to the configured setting, since a trunk
                    // has no per-feeder count.
                    trunk.SystemVoltageV = CableSizingModuleElectricals.EffectivePanelCount(0, configuredPanels) * electricals.Vmpp;
                    trunk.VdBudgetPercent = CombinerTrunkBudget.TrunkBudgetPct(worst, service.VdRunMaxPercent);
                }
                // Trunks are sized only after every input above has been completed in place.
                trunkReport = CableSizingPostProcessor.SizeAll(trunkFeeders, service, 2.0);
                foreach (CableSizingReportRow row in trunkReport.Rows)
                {
                    // A failed trunk pick adds no row here; ReconcileDrawn still lists that
                    // combiner when it has assigned strings.
                    if (row.Pick == null || !row.Pick.Success) continue;
                    // Trunk rows are looked up in the trunk inputs, since their handles are not in
                    // stringInputs.
                    int l1Number = L1Of(trunkFeeders, row.PolylineHandle);
                    bool hasWorst = worstStringPctByL1.TryGetValue(l1Number, out double worst);
                    int matched = matchedStringsByL1.TryGetValue(l1Number, out HashSet<string> m) ? m.Count : 0;
                    drawn.Add(new CombinerDrawnVdrop
                    {
                        L1Number = l1Number,
                        WorstStringPct = hasWorst ? worst : 0.0,
                        DropKnown = CombinerTrunkBudget.StringSideMeasured(AssignedStringCount(l1Number), matched, hasWorst, unsizedStringL1.Contains(l1Number)),
                        TrunkPct = row.Pick.VdropPct,
                        TrunkGauge = row.Pick.GaugeLabel
                    });
                }
                // Every combiner with strings gets an entry; one without a sized trunk is unknown.
                LastCombinerDrawnVdrop = CombinerTrunkBudget.ReconcileDrawn(drawn,
                    (App.gInverterList ?? new List<Inverter>()).Where(i => i != null && AssignedStringCount(i.mNumber) > 0).Select(i => i.mNumber));
            }

            // String and trunk rows are written in one pass, and only successful picks change a
            // polyline.
            WriteSizedGauges(stringReport.Rows.Concat(trunkReport.Rows));
            mDoc.Editor.WriteMessage($"\nCable sizing: string homeruns {stringReport.OneLine}" +
                (trunkFeeders.Count > 0 ? $"; combiner trunks {trunkReport.OneLine}" : "") + ".");
        }

        /// <summary>
        /// A linear search returning the first input with this handle; 0 when none matches.
        /// </summary>
        private static int L1Of(List<HomerunCableInput> inputs, string polylineHandle)
        {
            return inputs.FirstOrDefault(i => i.PolylineHandle == polylineHandle)?.L1Number ?? 0;
        }

        /// <summary>Strings the drawing assigns to the L1 device with this number; 0 when it has none.</summary>
        private static int AssignedStringCount(int l1Number)
        {
            // A thin wrapper, so the post-process names the L1 lookup in its own terms.
            return LookupL1StringCount(l1Number);
        }

        /// <summary>Writes each successful pick's gauge and length onto its polyline's LEAF XData.</summary>
        private void WriteSizedGauges(IEnumerable<CableSizingReportRow> rows)
        {
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (CableSizingReportRow row in rows)
                {
                    if (row.Pick == null || !row.Pick.Success) continue;
                    // A handle that no longer resolves, or no longer names a polyline, is skipped.
                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, row.PolylineHandle);
                    if (id.IsNull || !(tr.GetObject(id, OpenMode.ForWrite) is Polyline pl)) continue;
                    CableXData xd;
                    using (ResultBuffer rb = pl.GetXDataForApplication("LEAF"))
                        xd = new CableXData(rb);
                    // The XData is read again so that the other LEAF fields are carried over when
                    // the sizing is added.
                    if (!xd.mValid) continue;
                    // The length comes from the report row, so it is in feet.
                    xd.SetSizing(row.Pick.GaugeLabel, row.LengthFt);
                    pl.XData = xd.BuildResultBuffer();
                }
                tr.Commit();
            }
        }
    }
}
