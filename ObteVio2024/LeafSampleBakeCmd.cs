/*
 * Writes two fixed sample Design Profiles, Conservative and Aggressive, into the active drawing's
 * DesignProfileManager. Under a document lock, each profile is created or refreshed with a
 * hard-coded ReOptSnapshot, and SaveToDrawing then runs once after both. The drawing itself still
 * has to be saved to keep the profiles. Both snapshot factories build their 26-point cumulative
 * cashflow with LinearCashflow.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class LeafSampleBakeCmd
    {
        [CommandMethod("LEAFSAMPLEBAKE")]
        public void LeafSampleBake()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            ed.WriteMessage("\nLEAFSAMPLEBAKE - writing demo Design Profiles to drawing.");

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSAMPLEBAKE"))
            {
                try
                {
                    using (doc.LockDocument())
                    {
                        // Both profiles go through one manager instance and a single SaveToDrawing
                        // call, so an exception while baking the first profile means neither
                        // profile is saved.
                        var manager = DesignProfileManager.For(doc.Database);
                        BakeProfile(manager, doc.Database, "Conservative", ConservativeSnapshot(), ed);
                        BakeProfile(manager, doc.Database, "Aggressive", AggressiveSnapshot(), ed);
                        manager.SaveToDrawing(doc.Database);
                    }

                    ed.WriteMessage("\nDemo profiles baked. Save the drawing (QSAVE) to persist.");
                    ed.WriteMessage("\nOpen the REOPT form and click Compare Profiles to see the side-by-side view.");

                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSAMPLEBAKE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nLEAFSAMPLEBAKE failed: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSAMPLEBAKE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSampleBakeCmd.LeafSampleBake");
                }
            }
        }

        private static void BakeProfile(DesignProfileManager mgr, Autodesk.AutoCAD.DatabaseServices.Database db, string name, ReOptSnapshot snapshot, Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            // If a profile with this name already exists, don't create another one.
            foreach (var existing in mgr.Profiles)
            {
                // Names match case-insensitively, so an existing profile named "conservative" is
                // treated as the Conservative sample.
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage("\n  - '" + name + "' already exists; skipped.");
                    // Still overwrite the result so a re-run picks up any sample-data updates.
                    existing.ReOptResults = snapshot;
                    // Returning here stops at the first name match, so any later profiles with the
                    // same name stay unchanged.
                    return;
                }
            }
            var p = mgr.CreateProfile(db, name, false);
            p.ReOptResults = snapshot;
            ed.WriteMessage("\n  + '" + name + "' baked (NPV=" + snapshot.NetPresentValue
                            + ", SPY=" + snapshot.SimplePaybackYears + ").");
        }

        private static ReOptSnapshot ConservativeSnapshot()
        {
            // Money amounts are doubles, while the summary fields are preformatted display
            // strings. The cashflow runs from the negated InitialCostIncentives amount to the
            // NetPresentValue amount, and BreakEvenYear repeats the payback figure as a number.
            return new ReOptSnapshot
            {
                Wire1Cost = 1850.0,
                Wire2Cost = 950.0,
                Wire3Cost = 0.0,
                Wire4Cost = 0.0,
                InverterUnitCost = 5500.0,
                PanelUnitCost = 450.0,
                OtherCosts = 35000.0,
                TotalCost = 49800.0,
                InitialCostIncentives = "$14,200",
                LifecycleCapitalCosts = "$17,800",
                LifecycleOmCosts = "$2,650",
                NetPresentValue = "$21,400",
                SimplePaybackYears = "9.4 years",
                InternalRateOfReturn = "8.7%",
                // 26-entry cumulative cashflow waterfall: [0]=initial, [25]=end-of-life
                CumulativeCashflows = LinearCashflow(-14200.0, 21400.0),
                BreakEvenYear = 9.4
            };
        }

        private static ReOptSnapshot AggressiveSnapshot()
        {
            // This has the same shape as ConservativeSnapshot: the cashflow runs from -11900 to
            // 28600, and BreakEvenYear 6.8 matches the "6.8 years" payback text.
            return new ReOptSnapshot
            {
                Wire1Cost = 1350.0,
                Wire2Cost = 700.0,
                Wire3Cost = 0.0,
                Wire4Cost = 0.0,
                InverterUnitCost = 3500.0,
                PanelUnitCost = 280.0,
                OtherCosts = 20000.0,
                TotalCost = 35850.0,
                InitialCostIncentives = "$11,900",
                LifecycleCapitalCosts = "$15,200",
                LifecycleOmCosts = "$2,200",
                NetPresentValue = "$28,600",
                SimplePaybackYears = "6.8 years",
                InternalRateOfReturn = "11.4%",
                CumulativeCashflows = LinearCashflow(-11900.0, 28600.0),
                BreakEvenYear = 6.8
            };
        }

        // Build a 26-entry waterfall that starts at 'initial' and ends at 'year25'
        // (year 25 = end of the 25-year lifecycle). Linear interpolation between.
        private static double[] LinearCashflow(double initial, double year25)
        {
            var arr = new double[26];
            for (int i = 0; i <= 25; i++)
            {
                // Dividing by 25.0 keeps t fractional. Example: for -14200 to 21400 the step is
                // 35600 / 25 = 1424, so arr[1] = -12776, and arr[25] = 21400 exactly because t
                // reaches 1.0.
                double t = i / 25.0;
                arr[i] = initial + (year25 - initial) * t;
            }
            return arr;
        }
    }
}
