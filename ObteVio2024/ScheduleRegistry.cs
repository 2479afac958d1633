/*
 * Turns the project's inverter data, module data, string records, persisted settings and drawing
 * data into titled grids of string cells for the equipment, inverter, string, homerun, feeder and
 * cable sizing tables. Each public builder makes a fresh ScheduleTableBuilder, sets its title and
 * headers, then appends rows, mostly writing "-" where an input is missing or not positive. The
 * inverter and string builders read the UseL2Collectors setting and the drawing's L1-to-L2 map,
 * and fall back to their standard layout when that map is null or empty. The feeder builder walks
 * the current feeder cables, matches each one's start handle to a mapped combiner, and reads its
 * gauge from the polyline's extended data. Numbers are parsed and formatted with the current
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Builds the titled tables the Print Setup dialog offers. Every builder returns a
    /// GRID-NATIVE <see cref="ScheduleTableBuilder"/> — renderers consume the grid and keep
    /// no model of their own, so the page, the CAD drawing and the Excel export all carry
    /// one source of truth.
    /// </summary>
    internal static class ScheduleRegistry
    {
        // ── EQUIPMENT SCHEDULE ──

        public static ScheduleTableBuilder EquipmentSchedule(
            StringSizeForm.InverterData inverterData, PVModule module,
            List<StringExportRecord> records = null)
        {
            // Rows are two-cell pairs; section markers such as "- INVERTER -" and blank pairs are
            // ordinary rows, so renderers get headings and spacers as data.
            var eqSb = new ScheduleTableBuilder();
            eqSb.Title = "EQUIPMENT SCHEDULE";
            eqSb.Headers = new[] { "Field", "Value" };

            if (inverterData != null)
            {
                eqSb.Rows.Add(new[] { "- INVERTER -", "" });
                eqSb.Rows.Add(new[] { "Manufacturer", inverterData.companyName ?? "" });
                eqSb.Rows.Add(new[] { "Model", inverterData.modelName ?? "" });
                eqSb.Rows.Add(new[] { "Series", inverterData.seriesName ?? "" });
                // Inverter values arrive as strings. SafeFormat reformats them only when they
                // parse as doubles, so "5000" becomes "5,000" under an en-US culture, while a
                // non-numeric entry is shown as typed.
                eqSb.Rows.Add(new[] { "Max DC Power (W)", SafeFormat(inverterData.maxDCPower, "N0") });
                eqSb.Rows.Add(new[] { "Max DC Voltage (V)", SafeFormat(inverterData.maxDCVoltage, "N0") });
                eqSb.Rows.Add(new[] { "Min DC Voltage (V)", SafeFormat(inverterData.minDCVoltageFeed, "N0") });
                // Both ends use the "0" format, which rounds away decimals; "200.4" and "850.6"
                // give "200 - 851".
                eqSb.Rows.Add(new[] {
                    "MPPT Voltage Range (V)",
                    SafeFormat(inverterData.mpptVoltageRangeMin, "0")
                    + " - "
                    + SafeFormat(inverterData.mpptVoltageRangeMax, "0")
                });
                eqSb.Rows.Add(new[] { "Number of MPPTs", SafeFormatInt(inverterData.numMpptTrackers) });
                eqSb.Rows.Add(new[] { "Total DC Inputs", SafeFormatInt(inverterData.DCInputers) });
                eqSb.Rows.Add(new[] { "Max AC Power (W)", SafeFormat(inverterData.maxACPower, "N0") });
                eqSb.Rows.Add(new[] { "Nominal AC Voltage (V)", SafeFormat(inverterData.nominalACVoltage, "N0") });
                eqSb.Rows.Add(new[] { "Max AC Current (A)", SafeFormat(inverterData.maxACCurrent, "N1") });
            }

            if (module != null)
            {
                // The blank separator is added only when an inverter block comes before it, so a
                // module-only schedule does not open with an empty row.
                if (inverterData != null)
                    eqSb.Rows.Add(new[] { "", "" });

                eqSb.Rows.Add(new[] { "- PV MODULE -", "" });
                eqSb.Rows.Add(new[] { "Manufacturer", module.Manufacturer ?? "" });
                eqSb.Rows.Add(new[] { "Model", module.Model ?? "" });
                eqSb.Rows.Add(new[] { "Pmax (W)", module.Pmax.ToString("N1") });
                eqSb.Rows.Add(new[] { "Voc (V)", module.Voc.ToString("N1") });

                // Isc row only shows when the datasheet parsed a real Isc. Otherwise we
                // print a dash plus a note pointing at the actual cause.
                double? iscVal = CableSizingRefusalText.ModuleIsc(module);
                eqSb.Rows.Add(new[] { "Isc (A)", iscVal.HasValue ? iscVal.Value.ToString("N2") : "-" });
                if (!iscVal.HasValue)
                {
                    // The note row sits directly under the dashed Isc row, and its text is keyed
                    // by the module's model name.
                    eqSb.Rows.Add(new[] { "Note", CableSizingRefusalText.ScheduleIscNote(module.Model) });
                }

                eqSb.Rows.Add(new[] { "Vmp (V)", module.VpMax.ToString("N1") });

                // Pmax/Vmp is textbook Imp.
                double imp = module.VpMax > 0 ? module.Pmax / module.VpMax : 0;
                // A module with a non-positive Vmp gives Imp 0 instead of dividing by zero; 400 W
                // over 34 V gives "11.76".
                eqSb.Rows.Add(new[] { "Imp (A)", imp.ToString("N2") });

                eqSb.Rows.Add(new[] { "Temp Coeff Voc (%/C)", module.BVoc.ToString("N3") });
                eqSb.Rows.Add(new[] { "", "" });

                // Quantity is the module total over all string records; with no records or a zero
                // total the cell shows "-".
                int totalMods = records != null ? records.Sum(r => r.ModuleCount) : 0;
                eqSb.Rows.Add(new[] { "Quantity", totalMods > 0 ? totalMods.ToString("N0") : "-" });
            }

            // Optimizer block: gated purely on the DC-Optimizer toggle. Manufacturer
            // is a fixed SolarEdge label.
            if (ObteVio.Properties.Settings.Default.UseOptimizers)
            {
                // This spacer is added unconditionally, so with neither an inverter nor a module
                // the table opens with a blank row.
                eqSb.Rows.Add(new[] { "", "" });
                eqSb.Rows.Add(new[] { "- OPTIMIZER -", "" });

                string optModel = ObteVio.Properties.Settings.Default.OptimizerModel;
                string optRatio = ObteVio.Properties.Settings.Default.OptimizerRatio;

                eqSb.Rows.Add(new[] { "Manufacturer", "SolarEdge" });
                eqSb.Rows.Add(new[] { "Model",
                    !string.IsNullOrEmpty(optModel) ? optModel : "-" });
                // The "1:1" shown for an empty ratio matches the default that
                // ComputeOptimizerQuantity applies to a missing ratio, so the displayed ratio and
                // the quantity agree.
                eqSb.Rows.Add(new[] { "Ratio",
                    !string.IsNullOrEmpty(optRatio) ? optRatio : "1:1" });

                int totalModsForOpt = records != null
                    ? records.Sum(r => r.ModuleCount) : 0;
                // The raw stored ratio is passed, not the displayed text, but both fall back to
                // 1:1 when it is empty; 60 modules at "2:1" give 30.
                int optQty = ComputeOptimizerQuantity(totalModsForOpt, optRatio);
                eqSb.Rows.Add(new[] { "Quantity",
                    optQty > 0 ? optQty.ToString("N0") : "-" });
            }

            return eqSb;
        }

        // ── INVERTER SCHEDULE ──

        public static ScheduleTableBuilder InverterSchedule(
            StringSizeForm.InverterData inverterData, PVModule module,
            List<StringExportRecord> records)
        {
            // With no records the table still carries a title and the standard headers, so the
            // page can show an empty frame; the L1/L2 title and "Combiner" header are not used in
            // this case.
            if (records == null || records.Count == 0)
            {
                var empty = new ScheduleTableBuilder();
                empty.Title = "INVERTER SCHEDULE";
                empty.Headers = new[] {
                    "Inverter", "MPPT", "Strings", "Mod/String", "Total Modules",
                    "DC Power (kW)", "AC Power (kW)", "DC/AC Ratio"
                };
                return empty;
            }

            // L1/L2 project: the schedule grows a Combiner column. Without the
            // flag nothing about the table changes. A project that set the toggle
            // but has no L1→L2 assignments falls back to the standard schedule.
            bool useL2 = ObteVio.Properties.Settings.Default.UseL2Collectors;
            Dictionary<int, int> l1ToL2 = null;
            if (useL2)
            {
                // The map comes from a new DrawingProperties instance's Default; as the L1/L2
                // builders use it, keys are combiner (L1) numbers and values are the inverter (L2)
                // number each combiner feeds.
                l1ToL2 = new DrawingProperties().Default.L1ToL2Assignments;
                if (l1ToL2 == null || l1ToL2.Count == 0)
                    useL2 = false;
            }

            return useL2
                ? InverterScheduleL1L2(inverterData, module, records, l1ToL2)
                : InverterScheduleStandard(inverterData, module, records);
        }

        /// <summary>
        /// Groups records by inverter number and then by MPPT letter, both ascending, and writes
        /// one row per MPPT, a total row per inverter and one grand total. DC power is module count
        /// times module Pmax. The AC figure is the inverter rating capped at that DC, so a shown
        /// ratio is never below 1. One rating from inverterData is applied to every inverter.
        /// </summary>
        private static ScheduleTableBuilder InverterScheduleStandard(
            StringSizeForm.InverterData inverterData, PVModule module,
            List<StringExportRecord> records)
        {
            var sb = new ScheduleTableBuilder();
            sb.Title = "INVERTER SCHEDULE";
            sb.Headers = new[] {
                "Inverter", "MPPT", "Strings", "Mod/String", "Total Modules",
                "DC Power (kW)", "AC Power (kW)", "DC/AC Ratio"
            };

            // A null inverter gives a rating of 0, which turns every AC and ratio cell, including
            // the grand total's, into "-".
            double invAcKw = inverterData != null
                ? InverterRating.AcKw(inverterData.maxACPower) : 0;
            double moduleWatts = module != null ? module.Pmax : 0;

            int grandStrings = 0, grandModules = 0;
            double grandDcKw = 0, grandAcKw = 0;

            var byInverter = records.GroupBy(r => r.InverterNumber).OrderBy(g => g.Key);
            foreach (var invGroup in byInverter)
            {
                int invNum = invGroup.Key;
                int invStrings = 0, invModules = 0;

                // MPPT letters sort as text, so "A" comes before "B" inside each inverter.
                var byMppt = invGroup.GroupBy(r => r.MpptLetter).OrderBy(g => g.Key);
                foreach (var mpptGroup in byMppt)
                {
                    var recs = mpptGroup.ToList();
                    int strings = recs.Count;
                    int modules = recs.Sum(r => r.ModuleCount);

                    // Mod/String collapses to one number when every string on the MPPT matches,
                    // and otherwise lists each string's count in record order: counts 10, 10, 12
                    // give "10, 10, 12", while 10, 10, 10 give "10".
                    var distinctCounts = recs.Select(r => r.ModuleCount).Distinct().ToList();
                    string modStr = distinctCounts.Count == 1
                        ? distinctCounts[0].ToString()
                        : string.Join(", ", recs.Select(r => r.ModuleCount));

                    string dcKwMppt = moduleWatts > 0
                        ? (modules * moduleWatts / 1000.0).ToString("N2") : "-";

                    // MPPT rows leave AC and ratio as "-"; those are computed only on the
                    // per-inverter total row, where the inverter's rating applies.
                    sb.Rows.Add(new[] {
                        "INV-" + invNum,
                        mpptGroup.Key,
                        strings.ToString(),
                        modStr,
                        modules.ToString(),
                        dcKwMppt, "-", "-"
                    });

                    invStrings += strings;
                    invModules += modules;
                }

                // Example: 32 modules of 400 W give 12.8 kW DC; with a 10 kW rating the capped AC
                // is 10 and the ratio 1.28, while 8 kW DC against 10 kW gives AC 8 and ratio 1.
                double invDcKw = moduleWatts > 0
                    ? (invModules * moduleWatts / 1000.0) : 0;
                double invClampedAc = invAcKw > 0
                    ? Math.Min(invDcKw, invAcKw) : 0;

                // Totals use Math.Round(...).ToString() rather than "N2", so trailing zeros drop
                // and no thousands separator appears, unlike the MPPT rows' DC cells.
                sb.Rows.Add(new[] {
                    "INV-" + invNum + " Total", "",
                    invStrings.ToString(), "", invModules.ToString(),
                    moduleWatts > 0 ? Math.Round(invDcKw, 2).ToString() : "-",
                    invAcKw > 0 ? Math.Round(invClampedAc, 2).ToString() : "-",
                    moduleWatts > 0 && invAcKw > 0 && invClampedAc > 0
                        ? Math.Round(invDcKw / invClampedAc, 2).ToString() : "-"
                });

                grandStrings += invStrings;
                grandModules += invModules;
                grandDcKw += invDcKw;
                // The grand AC sum adds each inverter's capped figure, not its raw rating, and the
                // grand ratio divides by that sum: 12.8 kW capped at 10 plus 8 kW capped at 8
                // gives 20.8 / 18 = 1.16.
                grandAcKw += invClampedAc;
            }

            // The grand cells test the summed values instead of moduleWatts and the rating, but a
            // zero Pmax or a zero rating still leaves one sum at 0, so the cell reads "-".
            sb.Rows.Add(new[] {
                "GRAND TOTAL", "",
                grandStrings.ToString(), "", grandModules.ToString(),
                moduleWatts > 0 ? Math.Round(grandDcKw, 2).ToString() : "-",
                grandAcKw > 0 ? Math.Round(grandAcKw, 2).ToString() : "-",
                grandDcKw > 0 && grandAcKw > 0
                    ? Math.Round(grandDcKw / grandAcKw, 2).ToString() : "-"
            });

            return sb;
        }

        // L1/L2 INVERTER SCHEDULE variant. The key differences versus the
        // standard schedule: column header is "Combiner" (not "MPPT" — there
        // is no MPPT there, the record's MpptLetter is just the combiner's
        // extremity-order label); rows group INV-(mapped L2)/CB-(L1) pairs so
        // two combiners on one inverter read as combiners, not MPPT strings;
        // strings on inverters with no surviving L1 landing (a deleted
        // combiner) carry an explicit "?" — to omit them would silently lose
        // DC power from a tool whose whole point is accounting.
        private static ScheduleTableBuilder InverterScheduleL1L2(
            StringSizeForm.InverterData inverterData, PVModule module,
            List<StringExportRecord> records, Dictionary<int, int> l1ToL2)
        {
            var sb = new ScheduleTableBuilder();
            sb.Title = "COMBINER / INVERTER SCHEDULE";
            sb.Headers = new[] {
                "Inverter", "Combiner", "Strings", "Mod/String", "Total Modules",
                "DC Power (kW)", "AC Power (kW)", "DC/AC Ratio"
            };

            double invAcKw = inverterData != null
                ? InverterRating.AcKw(inverterData.maxACPower) : 0;
            double moduleWatts = module != null ? module.Pmax : 0;

            int grandStrings = 0, grandModules = 0;
            double grandDcKw = 0, grandAcKw = 0;

            // Here each record's InverterNumber is a combiner number. It is looked up in the map
            // to get the inverter key, and any combiner missing from the map falls into key 0,
            // whose rows print "?". Key 0 sorts ahead of positive inverter numbers.
            var byInverter = records
                .GroupBy(r => { int l2; return l1ToL2.TryGetValue(r.InverterNumber, out l2) ? l2 : 0; })
                .OrderBy(g => g.Key);

            foreach (var invGroup in byInverter)
            {
                int l2Num = invGroup.Key;
                int invStrings = 0, invModules = 0;

                // Combiners are ordered ascending within each inverter. MpptLetter is not
                // consulted, so all strings landing on one combiner share a single row whatever
                // their letter.
                foreach (var l1Group in invGroup.GroupBy(r => r.InverterNumber).OrderBy(g => g.Key))
                {
                    int l1Num = l1Group.Key;
                    var recs = l1Group.ToList();
                    int strings = recs.Count;
                    int modules = recs.Sum(r => r.ModuleCount);

                    var distinctCounts = recs.Select(r => r.ModuleCount).Distinct().ToList();
                    string modStr = distinctCounts.Count == 1
                        ? distinctCounts[0].ToString()
                        : string.Join(", ", recs.Select(r => r.ModuleCount));

                    string dcKwRow = moduleWatts > 0
                        ? (modules * moduleWatts / 1000.0).ToString("N2") : "-";

                    // The inverter cell is repeated on every combiner row of its group, not
                    // printed once.
                    sb.Rows.Add(new[] {
                        l2Num > 0 ? "INV-" + l2Num : "?",
                        "CB-" + l1Num,
                        strings.ToString(),
                        modStr,
                        modules.ToString(),
                        dcKwRow, "-", "-"
                    });

                    invStrings += strings;
                    invModules += modules;
                }

                double invDcKw = moduleWatts > 0
                    ? (invModules * moduleWatts / 1000.0) : 0;
                // Capping and ratio follow the standard schedule: the single rating from
                // inverterData caps each mapped inverter, and the "?" group is capped the same way
                // as a real inverter.
                double invClampedAc = invAcKw > 0
                    ? Math.Min(invDcKw, invAcKw) : 0;

                sb.Rows.Add(new[] {
                    (l2Num > 0 ? "INV-" + l2Num : "?") + " Total", "",
                    invStrings.ToString(), "", invModules.ToString(),
                    moduleWatts > 0 ? Math.Round(invDcKw, 2).ToString() : "-",
                    invAcKw > 0 ? Math.Round(invClampedAc, 2).ToString() : "-",
                    moduleWatts > 0 && invAcKw > 0 && invClampedAc > 0
                        ? Math.Round(invDcKw / invClampedAc, 2).ToString() : "-"
                });

                grandStrings += invStrings;
                grandModules += invModules;
                grandDcKw += invDcKw;
                grandAcKw += invClampedAc;
            }

            sb.Rows.Add(new[] {
                "GRAND TOTAL", "",
                grandStrings.ToString(), "", grandModules.ToString(),
                moduleWatts > 0 ? Math.Round(grandDcKw, 2).ToString() : "-",
                grandAcKw > 0 ? Math.Round(grandAcKw, 2).ToString() : "-",
                grandDcKw > 0 && grandAcKw > 0
                    ? Math.Round(grandDcKw / grandAcKw, 2).ToString() : "-"
            });

            return sb;
        }

        // ── STRING SCHEDULE ──

        public static ScheduleTableBuilder StringSchedule(
            PVModule module, List<StringExportRecord> records)
        {
            // L1/L2 mode: the first column carries the COMBINER number every
            // string lands on, the second the inverter that combiner feeds.
            // Standard mode lists inverter and MPPT.
            bool useL2 = ObteVio.Properties.Settings.Default.UseL2Collectors;
            Dictionary<int, int> l1ToL2 = null;
            if (useL2)
            {
                l1ToL2 = new DrawingProperties().Default.L1ToL2Assignments;
                if (l1ToL2 == null || l1ToL2.Count == 0)
                    useL2 = false;
            }

            // The two header sets differ only in their first two labels, so every later column
            // index is the same in both modes; the total row below relies on index 12 being Power
            // in either set.
            var sb = new ScheduleTableBuilder();
            sb.Title = "STRING SCHEDULE";
            sb.Headers = useL2
                ? new[] {
                    "CB", "Inv", "String", "Zone", "Modules",
                    "Voc (V)", "Voc_cold (V)", "Vmax (V)", "Margin (V)", "Vmp (V)",
                    "Isc (A)", "Isc×1.25", "Power (W)", "HR (ft)",
                    "Gauge", "Amp (A)", "Vd (%)", "Std"
                }
                : new[] {
                    "Inv", "MPPT", "String", "Zone", "Modules",
                    "Voc (V)", "Voc_cold (V)", "Vmax (V)", "Margin (V)", "Vmp (V)",
                    "Isc (A)", "Isc×1.25", "Power (W)", "HR (ft)",
                    "Gauge", "Amp (A)", "Vd (%)", "Std"
                };

            // With no records the table has headers and no rows, not even a total row.
            if (records == null || records.Count == 0) return sb;

            double moduleVoc = module != null ? module.Voc : 0;
            // A missing datasheet Isc becomes 0 for arithmetic, but the HasValue checks in the row
            // print "-" instead of 0.
            double? iscVal = CableSizingRefusalText.ModuleIsc(module);
            double moduleIsc = iscVal ?? 0;
            double moduleWatts = module != null ? module.Pmax : 0;
            double moduleVmp = module != null ? module.VpMax : 0;

            int totalModules = 0;
            double totalPower = 0;

            foreach (var rec in records)
            {
                // Cold Voc is the per-module cold Voc times the count, so 20 × 45.5 V = 910 V;
                // against an inverter Vmax of 1000 V the margin is 90 V. A missing per-module
                // value leaves coldVoc at 0 and both cells "-". A negative margin is printed as it
                // is.
                double coldVoc = rec.ColdVocPerModule > 0
                    ? rec.ModuleCount * rec.ColdVocPerModule : 0;
                int invVmax = rec.InverterVmax;
                double margin = (coldVoc > 0 && invVmax > 0) ? invVmax - coldVoc : 0;

                // In L1/L2 mode the second column shows the L2 number the
                // combiner is mapped to. An unmapped combiner carries an
                // explicit "?" rather than guessed digits.
                string invCell;
                string subCell;
                // In both modes the first cell is the record's InverterNumber; only the second
                // cell changes, holding the mapped inverter in L1/L2 mode and the MPPT letter
                // otherwise.
                if (useL2)
                {
                    invCell = rec.InverterNumber.ToString();
                    int l2n;
                    subCell = l1ToL2.TryGetValue(rec.InverterNumber, out l2n)
                        ? l2n.ToString() : "?";
                }
                else
                {
                    invCell = rec.InverterNumber.ToString();
                    subCell = rec.MpptLetter;
                }

                // Rows follow the order of the records list, which is not sorted here. Homerun
                // length is stored in inches and shown in feet, so 606 in gives 50.5. Gauge,
                // ampacity and voltage drop print "-" whenever CableSizingSuccess is false.
                sb.Rows.Add(new[] {
                    invCell,
                    subCell,
                    rec.StringNumber.ToString(),
                    string.IsNullOrEmpty(rec.ElecZoneName) ? "-" : rec.ElecZoneName,
                    rec.ModuleCount.ToString(),
                    module != null ? Math.Round(moduleVoc, 1).ToString() : "-",
                    coldVoc > 0 ? Math.Round(coldVoc, 1).ToString() : "-",
                    invVmax > 0 ? invVmax.ToString() : "-",
                    coldVoc > 0 && invVmax > 0 ? Math.Round(margin, 1).ToString() : "-",
                    module != null ? Math.Round(rec.ModuleCount * moduleVmp, 1).ToString() : "-",
                    // Datasheet Isc (dash if the parser couldn't find one) and
                    // the NEC 690.8(A)(1) ×1.25 continuous-current figure.
                    iscVal.HasValue
                        ? Math.Round(moduleIsc, 2).ToString() : "-",
                    iscVal.HasValue
                        ? Math.Round(moduleIsc * 1.25, 2).ToString() : "-",
                    module != null ? Math.Round(rec.ModuleCount * moduleWatts, 0).ToString() : "-",
                    Math.Round(rec.HomerunLengthInches / 12.0, 1).ToString(),
                    rec.CableSizingSuccess ? (rec.WireGauge ?? "-") : "-",
                    rec.CableSizingSuccess ? Math.Round(rec.DeratedAmpacity, 1).ToString() : "-",
                    rec.CableSizingSuccess ? Math.Round(rec.VdropPct, 2).ToString() : "-",
                    string.IsNullOrEmpty(rec.DesignStandard) ? "-" : rec.DesignStandard
                });

                totalModules += rec.ModuleCount;
                // Power keeps accumulating with a null module because moduleWatts is then 0, and
                // the total cell is dashed in that case anyway.
                totalPower += rec.ModuleCount * moduleWatts;
            }

            // The total row is sized to the headers and fills only the label, the string count,
            // the modules and the power; its other cells are left null, not "".
            var totalRow = new string[sb.Headers.Length];
            totalRow[0] = "TOTAL";
            totalRow[2] = records.Count.ToString();
            totalRow[4] = totalModules.ToString();
            totalRow[12] = module != null ? Math.Round(totalPower, 0).ToString() : "-";
            sb.Rows.Add(totalRow);

            return sb;
        }

        // ── HOMERUN SCHEDULE ──

        /// <summary>
        /// Grids the menu's own homerun ListView 1:1 — column headers and cell texts are
        /// passed through raw.
        /// </summary>
        public static ScheduleTableBuilder HomerunScheduleFromListView(ListView lv)
        {
            var sb = new ScheduleTableBuilder { Title = "HOMERUN SCHEDULE" };

            // A null ListView, or one with no columns or no items, gives two placeholder headers
            // and no rows.
            if (lv == null || lv.Columns.Count == 0 || lv.Items.Count == 0)
            {
                sb.Headers = new[] { "Tag", "Length (ft)" };
                return sb;
            }

            sb.Headers = new string[lv.Columns.Count];
            for (int c = 0; c < lv.Columns.Count; c++)
                sb.Headers[c] = lv.Columns[c].Text;

            foreach (ListViewItem item in lv.Items)
            {
                // Each row is as wide as that item's subitems, which may differ from the column
                // count; cell texts are copied as they are, not reparsed.
                var row = new string[item.SubItems.Count];
                for (int s = 0; s < item.SubItems.Count; s++)
                    row[s] = item.SubItems[s].Text ?? "";
                sb.Rows.Add(row);
            }

            return sb;
        }

        // ── FEEDER SCHEDULE ──

        /// <summary>
        /// The combiner numbers assigned to DC combiners, straight from the document's
        /// persisted assignment store.
        /// </summary>
        internal static HashSet<int> DcCombinerNumbers()
        {
            // Loads the store from the active document's database and uses its values, not its
            // keys, as the assigned numbers. Any exception, such as having no active document,
            // gives an empty set, so feeder sizing then treats no combiner as DC.
            try
            {
                var comb = CombinerStringAssignmentStore.Load(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument.Database);
                var set = new HashSet<int>(comb.Values);

                // Only non-L2 inverters present in the drawing that are also assigned
                // in the store count as DC combiners.
                var dc = new HashSet<int>();
                // A null global inverter list also leaves the result empty.
                if (App.gInverterList != null)
                {
                    foreach (var inv in App.gInverterList)
                    {
                        if (inv != null && !inv.IsL2 && set.Contains(inv.mNumber))
                            dc.Add(inv.mNumber);
                    }
                }
                return dc;
            }
            catch
            {
                return new HashSet<int>();
            }
        }

        /// <summary>
        /// The drawn feeder cable's XDATA wire gauge mapped onto the project vocabulary, or
        /// empty when the cable carries no valid XDATA.
        /// </summary>
        internal static string DrawnFeederSize(Cable cable, int l1Number, HashSet<int> dcCombiners)
        {
            // Any failure along the chain (no document, a missing object, unreadable data) returns
            // "", the same as a cable without data, so the feeder row shows an empty size cell.
            try
            {
                if (cable == null)
                    return "";
                // An open-close transaction opens the polyline read-only and is disposed without a
                // commit, since nothing is modified.
                using (var tr = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument.Database.TransactionManager
                    .StartOpenCloseTransaction())
                {
                    var pl = tr.GetObject(cable.mPolylineObjectId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    if (pl == null)
                        return "";
                    // Only extended data registered under the "LEAF" application name is read, and
                    // the buffer is disposed after parsing.
                    using (var rb = pl.GetXDataForApplication("LEAF"))
                    {
                        if (rb == null)
                            return "";
                        var xData = new CableXData(rb);
                        if (!xData.mValid)
                            return "";
                        // FeederSizeLabel gets the gauge plus whether l1Number is in the DC set; a
                        // null set counts as not DC.
                        return CombinerTrunkBudget.FeederSizeLabel(
                            xData.mWireGauge, dcCombiners != null && dcCombiners.Contains(l1Number));
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every feeder cable currently registered with the drawing, fresh from the App
        /// dictionaries.
        /// </summary>
        internal static List<Cable> CurrentFeederCables()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                // The App dictionaries are rebuilt inside a committed transaction before
                // App.gCableDictionary is read, so the list reflects the drawing at call time.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    AcadCommandBase.GetCableAndCircuitDictionaries(db, tr);
                    tr.Commit();
                }
                // With no Feeder entry, or after any exception, the caller gets an empty list and
                // FeederSchedule shows headers only.
                if (App.gCableDictionary != null &&
                    App.gCableDictionary.TryGetValue(AppConstants.Feeder, out var feeders))
                    return feeders;
            }
            catch
            {
                // never blocks a schedule page
            }
            return new List<Cable>();
        }

        /// <summary>
        /// One row per drawn feeder cable: the combiner it starts at, the inverter that
        /// combiner is mapped to, the cable's length in feet and its drawn feeder size.
        /// </summary>
        public static ScheduleTableBuilder FeederSchedule()
        {
            var sb = new ScheduleTableBuilder();
            sb.Title = "FEEDER SCHEDULE";
            sb.Headers = new[] {
                "Combiner Box #", "Inverter #", "Feeder Length (ft)", "Feeder Size"
            };

            // Feeders only exist in combiner mode; the schedule is otherwise empty by design.
            if (!ObteVio.Properties.Settings.Default.UseL2Collectors)
                return sb;
            // Combiner mode with an empty map also returns the header-only table.
            var l1ToL2 = new DrawingProperties().Default.L1ToL2Assignments;
            if (l1ToL2 == null || l1ToL2.Count == 0)
                return sb;

            // Computed once before the loop, so each DrawnFeederSize call reuses it instead of
            // reloading the store for every cable.
            var dcCombiners = DcCombinerNumbers();

            foreach (var cable in CurrentFeederCables())
            {
                int cbNumber = 0;
                int invNumber = 0;
                // For each map key, the global inverter list is searched linearly for that
                // combiner, and the first one whose handle equals the cable's start handle wins.
                // If none matches, both numbers stay 0 and the row shows "0" for each.
                foreach (var kvp in l1ToL2)
                {
                    var trunk = App.gInverterList.Find(delegate (Inverter inv) { return inv.mNumber == kvp.Key; });
                    if (trunk == null || trunk.mHandle != cable.mCableData.mFromHandle)
                        continue;
                    cbNumber = kvp.Key;
                    invNumber = kvp.Value;
                    break;
                }

                // Cable length is stored in inches, so 1830 gives 152.5 ft. The size cell is ""
                // when the cable has no readable data.
                sb.Rows.Add(new[] {
                    cbNumber.ToString(),
                    invNumber.ToString(),
                    Math.Round(cable.mLength / 12.0, 1).ToString(),
                    DrawnFeederSize(cable, cbNumber, dcCombiners)
                });
            }

            return sb;
        }

        // ── CABLE SIZING SCHEDULE ──

        public static ScheduleTableBuilder CableSizingSchedule(CableSizingReport report)
        {
            var sb = new ScheduleTableBuilder();
            sb.Title = "CABLE SIZING SCHEDULE";
            sb.Headers = new[] {
                "Circuit", "Type", "Length (ft)", "Cont (A)", "System V (V)",
                "Gauge", "Amp (A)", "Vd (%)", "Runs", "Status"
            };

            // A null report or one without rows gives headers only, with no summary row.
            if (report == null || report.Rows.Count == 0) return sb;

            foreach (var row in report.Rows)
            {
                bool ok = row.Pick != null && row.Pick.Success;
                // A successful pick whose voltage drop is above 2.0 percent is marked OVER; 2.0
                // exactly is OK and 2.01 is OVER. A missing or failed pick is FAIL, and its gauge,
                // ampacity, drop and runs cells print "-".
                string status = ok ? (row.Pick.VdropPct > 2.0 ? "OVER" : "OK") : "FAIL";

                // The Type column carries the fixed text "String HR" on every row.
                sb.Rows.Add(new[] {
                    row.Circuit ?? "",
                    "String HR",
                    Math.Round(row.LengthFt, 1).ToString(),
                    Math.Round(row.ContinuousCurrentA, 2).ToString(),
                    Math.Round(row.SystemVoltageV, 0).ToString(),
                    ok ? row.Pick.GaugeLabel : "-",
                    ok ? Math.Round(row.Pick.DeratedAmpacity, 1).ToString() : "-",
                    ok ? Math.Round(row.Pick.VdropPct, 2).ToString() : "-",
                    ok ? row.Pick.ParallelRuns.ToString() : "-",
                    status
                });
            }

            // The summary row puts the report's one-line text in the Type column; its other cells
            // stay null.
            var sumRow = new string[sb.Headers.Length];
            sumRow[0] = "SUMMARY";
            sumRow[1] = report.OneLine;
            sb.Rows.Add(sumRow);

            return sb;
        }

        // ── Helpers ──

        /// <summary>
        /// Optimizer count for a "modules:optimizers" ratio, rounded up.
        /// </summary>
        internal static int ComputeOptimizerQuantity(int totalModules, string ratio)
        {
            // Zero or negative module totals return 0, which the equipment schedule shows as "-".
            if (totalModules <= 0) return 0;

            int num = 1, den = 1;
            if (!string.IsNullOrEmpty(ratio))
            {
                // Only a ratio with exactly one colon is parsed, so "3" or "1:2:3" keeps the 1:1
                // default. A side that fails to parse is set to 0 by TryParse and then reset to 1
                // below, so "x:2" acts as "1:2".
                string[] parts = ratio.Split(':');
                if (parts.Length == 2)
                {
                    int.TryParse(parts[0], out num);
                    int.TryParse(parts[1], out den);
                }
            }
            if (num <= 0) num = 1;
            if (den <= 0) den = 1;

            // The count is modules × den / num, rounded up. For 25 modules at "2:1", 12.5 rounds up to 13.
            // For 25 modules at "1:2", that is 50.
            return (int)Math.Ceiling(totalModules * (double)den / num);
        }

        /// <summary>
        /// Returns the default for null, empty or unparsable text, and otherwise the value parsed
        /// with the current culture.
        /// </summary>
        private static double SafeParseDouble(string value, double defaultValue = 0)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue;
            double d;
            return double.TryParse(value, out d) ? d : defaultValue;
        }

        /// <summary>
        /// Null returns "", non-numeric text comes back unchanged, and numeric text is reformatted:
        /// "9.6" with "N1" stays "9.6", and "abc" stays "abc".
        /// </summary>
        private static string SafeFormat(string value, string format)
        {
            double d;
            if (string.IsNullOrEmpty(value) || !double.TryParse(value, out d))
                return value ?? "";
            return d.ToString(format);
        }

        /// <summary>
        /// The integer version of SafeFormat: "02" gives "2", while "2.0" fails integer parsing and
        /// is returned as typed.
        /// </summary>
        private static string SafeFormatInt(string value)
        {
            int i;
            if (string.IsNullOrEmpty(value) || !int.TryParse(value, out i))
                return value ?? "";
            return i.ToString();
        }
    }

    /// <summary>
    /// One string's data as read by the schedules. In L1/L2 mode InverterNumber carries the
    /// combiner number that the map translates; otherwise it is the inverter, and MpptLetter is its
    /// tracker label.
    /// </summary>
    internal class StringExportRecord
    {
        public int InverterNumber;
        public string MpptLetter;
        public int StringNumber;
        public int ModuleCount;
        /// <summary>
        /// Stored in inches; the string schedule divides by 12 to show feet.
        /// </summary>
        public double HomerunLengthInches;
        public string ZoneName;
        public double ZoneOffsetDrawingUnits;
        public string ElecZoneName;
        public string CircuitLabel;
        /// <summary>
        /// Per-module value, multiplied by ModuleCount to get the string's cold Voc; zero or less
        /// prints "-".
        /// </summary>
        public double ColdVocPerModule;
        /// <summary>
        /// Subtracted from nothing and compared against cold Voc for the margin; 0 prints "-".
        /// </summary>
        public int InverterVmax;
        public double StringVmp;
        public double Isc125;
        public double DesignTempC;
        public string DesignStandard;   // NEC2023 / IEC60364 etc. — what got applied
        public string WireGauge;
        public double DeratedAmpacity;
        public double VdropPct;
        public int ParallelRuns;
        public string CableSizingNote;
        /// <summary>
        /// Gates the gauge, ampacity and voltage drop cells; when false those print "-" whatever
        /// values are stored.
        /// </summary>
        public bool CableSizingSuccess;
    }
}
