/*
 * LEAFSAMPLEBAKE writes two fixed sample ReOpt result sets into named Design Profiles of the
 * active drawing. While the document is locked, it gets the drawing's profile manager. BakeProfile
 * then either refreshes the results of a profile whose name already matches or creates a new
 * profile and attaches the snapshot. The manager is saved back to the drawing once, after both
 * profiles are handled. The two snapshot factories supply the figures, and their cumulative
 * cashflow series come from LinearCashflow. Any exception is written to the editor and reported to
 * telemetry as a failed run.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Slice 9.5 follow-up. Bakes sample Design Profiles into the active drawing
    /// so the side-by-side comparison view has data to display. Useful for
    /// exercising the comparison UI before a real ReOpt run has produced
    /// per-profile results. Two sample profiles are created with realistic
    /// numbers spanning a conservative->aggressive financial spectrum.
    ///
    /// Re-runnable: an existing profile with the same name is not created again;
    /// its ReOpt results are refreshed with the sample numbers.
    /// </summary>
    public class LeafSampleBakeCmd
    {
        [CommandMethod("LEAFSAMPLEBAKE")]
        public void LeafSampleBake()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document the command returns before opening a telemetry scope, so
            // nothing is tracked.
            if (doc is null) return;
            Editor ed = doc.Editor;

            ed.WriteMessage("\nLEAFSAMPLEBAKE - writing demo Design Profiles to drawing.");

            using var scope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSAMPLEBAKE");

            try
            {
                // Both bakes and the single save run under one lock. An exception in either bake
                // skips SaveToDrawing, so the manager's changes are not written that run.
                using (DocumentLock docLock = doc.LockDocument())
                {
                    DesignProfileManager mgr = DesignProfileManager.For(doc.Database);

                    BakeProfile(mgr, doc.Database, "Conservative", ConservativeSnapshot(), ed);
                    BakeProfile(mgr, doc.Database, "Aggressive", AggressiveSnapshot(), ed);

                    mgr.SaveToDrawing(doc.Database);
                }

                ed.WriteMessage("\nDemo profiles baked. Save the drawing (QSAVE) to persist.");
                ed.WriteMessage("\nOpen the REOPT form and click Compare Profiles to see the side-by-side view.");

                Test1.Telemetry.Telemetry.TrackEvent("LEAFSAMPLEBAKE", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                });
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFSAMPLEBAKE failed: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSAMPLEBAKE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                Test1.Telemetry.Telemetry.TrackException(ex, "LeafSampleBakeCmd.LeafSampleBake");
            }
        }

        private static void BakeProfile(
            DesignProfileManager mgr,
            Autodesk.AutoCAD.DatabaseServices.Database db,
            string name,
            ReOptSnapshot snapshot,
            Editor ed)
        {
            // Names are compared case-insensitively, so an existing "conservative" matches
            // "Conservative". Only the first match is touched: its ReOptResults are replaced and
            // no second profile is created.
            foreach (DesignProfile existing in mgr.Profiles)
            {
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage($"\n  - '{name}' already exists; skipped.");
                    existing.ReOptResults = snapshot;
                    return;
                }
            }

            // The new profile gets its snapshot only after creation. The message shows the NPV and
            // payback values exactly as their preformatted strings are stored.
            DesignProfile created = mgr.CreateProfile(db, name, false);
            created.ReOptResults = snapshot;
            ed.WriteMessage($"\n  + '{name}' baked (NPV={snapshot.NetPresentValue}, SPY={snapshot.SimplePaybackYears}).");
        }

        private static ReOptSnapshot ConservativeSnapshot()
        {
            // Cost fields are doubles while the financial summary fields are display strings.
            // BreakEvenYear repeats the payback figure as a number.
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

                CumulativeCashflows = LinearCashflow(-14200.0, 21400.0),
                BreakEvenYear = 9.4,
            };
        }

        private static ReOptSnapshot AggressiveSnapshot()
        {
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
                BreakEvenYear = 6.8,
            };
        }

        // Linear 26-point cumulative-cashflow series: index 0 = initialCost
        // (Year 0), index 25 = year25 endpoint. Visual fit-for-sparkline
        // shape only.
        private static double[] LinearCashflow(double initialCost, double year25)
        {
            // The array has 26 entries, for year 0 through year 25 inclusive.
            var cum = new double[26];
            for (int t = 0; t <= 25; t++)
            {
                double frac = t / 25.0;
                // frac runs from 0 to 1, so t=0 gives exactly initialCost and t=25 gives exactly
                // year25. For Conservative (-14200 to 21400) each year adds 1424, so year 9 is
                // -1384 and year 10 is 40.
                cum[t] = initialCost + (year25 - initialCost) * frac;
            }
            return cum;
        }
    }
}
