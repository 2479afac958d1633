/*
 * Runs six fixed sun-and-sky fixtures through the isotropic, HDKR and Perez in-plane models and
 * writes each model's direct, sky-diffuse, ground-diffuse and global components to a CSV in the
 * temp folder. Each fixture carries DNI and DHI and derives GHI from them, so all three calls for
 * one fixture see the same horizontal inputs. The whole CSV is built in memory and written in one
 * call. The command then echoes the file size, the row count and each fixture's inputs to the
 * AutoCAD command line. Any exception along the way is reported there instead of propagating.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Plan-of-Array (in-plane) irradiance demo dump. Six canonical fixtures spanning clear-sky
    /// noon, overcast, low-sun, steep-tilt, partly-cloudy, and DHI-zero; each fed through
    /// <see cref="InPlaneIrradianceCalculator.ComputeIsotropic"/> plus
    /// <see cref="InPlaneIrradianceCalculator.ComputeHdkr"/> and
    /// <see cref="InPlaneIrradianceCalculator.ComputePerez"/>. 18 rows (3 models × 6 fixtures)
    /// with 6-column output (fixture, model + 4 output columns), written to a CSV in the temp folder.
    /// </summary>
    public class InPlaneIrradianceDemoCommand
    {
        /// <summary>
        /// Immutable input bundle for one fixture, with angles in degrees; DayOfYear goes only to
        /// the HDKR and Perez calls, never to the isotropic one.
        /// </summary>
        private readonly struct PoaFixture
        {
            public readonly string Id;
            public readonly double SolarZenithDeg;
            public readonly double SolarAzimuthDeg;
            public readonly double TiltDeg;
            /// <summary>
            /// Every fixture uses 180 here, and only F3 (sun at 270) and F5 (sun at 200) have a
            /// solar azimuth that differs from it, so only those rows exercise an off-axis sun.
            /// </summary>
            public readonly double SurfaceAzimuthDeg;
            public readonly double Dni;
            public readonly double Dhi;
            public readonly double Albedo;
            /// <summary>
            /// F3 and F5 use 172 and the rest use 81; it matters only for the two models that take
            /// it.
            /// </summary>
            public readonly int DayOfYear;

            public PoaFixture(string id, double solarZenithDeg, double solarAzimuthDeg,
                              double tiltDeg, double surfaceAzimuthDeg, double dni, double dhi,
                              double albedo, int dayOfYear)
            {
                Id = id;
                SolarZenithDeg = solarZenithDeg;
                SolarAzimuthDeg = solarAzimuthDeg;
                TiltDeg = tiltDeg;
                SurfaceAzimuthDeg = surfaceAzimuthDeg;
                Dni = dni;
                Dhi = dhi;
                Albedo = albedo;
                DayOfYear = dayOfYear;
            }

            /// <summary>
            /// Global horizontal = DNI · cos(zenith) + DHI. Derived here so the demo dump is
            /// self-consistent.
            /// </summary>
            public double Ghi => Dni * Math.Cos(SolarZenithDeg * Math.PI / 180.0) + Dhi;
        }

        /// <summary>
        /// Registered as the LEAFPOADEMO command-line command.
        /// </summary>
        [CommandMethod("LEAFPOADEMO")]
        public void LeafPoaDemoCommand()
        {
            // Obtained before the try so the catch block can still report errors through the same
            // editor.
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // List order fixes both the CSV row order and the order of the echoed input lines.
                List<PoaFixture> fixtures = new List<PoaFixture>
                {
                    // ---- F1: clear-sky noon (tilt=30, solarAz=180) ----
                    // Z=30 az=180, DOY=81, DNI=900 DHI=100 albedo=0.2.
                    new PoaFixture("F1_CLEAR_NOON",
                        solarZenithDeg: 30.0, solarAzimuthDeg: 180.0,
                        tiltDeg: 30.0, surfaceAzimuthDeg: 180.0,
                        dni: 900.0, dhi: 100.0, albedo: 0.2, dayOfYear: 81),

                    // ---- F2: overcast (DNI=0, DHI=300) ----
                    // DOY=81.
                    new PoaFixture("F2_OVERCAST",
                        solarZenithDeg: 30.0, solarAzimuthDeg: 180.0,
                        tiltDeg: 30.0, surfaceAzimuthDeg: 180.0,
                        dni: 0.0, dhi: 300.0, albedo: 0.2, dayOfYear: 81),

                    // ---- F3: low-sun (zenith=80, tilt=30) ----
                    // DOY=172, DNI=400 DHI=150.
                    new PoaFixture("F3_LOW_SUN",
                        solarZenithDeg: 80.0, solarAzimuthDeg: 270.0,
                        tiltDeg: 30.0, surfaceAzimuthDeg: 180.0,
                        dni: 400.0, dhi: 150.0, albedo: 0.2, dayOfYear: 172),

                    // ---- F4: steep-tilt clear day (tilt=75 vertical-facade-class) ----
                    // DOY=81.
                    new PoaFixture("F4_STEEP_TILT",
                        solarZenithDeg: 30.0, solarAzimuthDeg: 180.0,
                        tiltDeg: 75.0, surfaceAzimuthDeg: 180.0,
                        dni: 900.0, dhi: 100.0, albedo: 0.2, dayOfYear: 81),

                    // ---- F5: partly-mid (zenith=45, tilt=30, mid DNI=500 / DHI=200, DOY=172) ----
                    new PoaFixture("F5_PARTLY",
                        solarZenithDeg: 45.0, solarAzimuthDeg: 200.0,
                        tiltDeg: 30.0, surfaceAzimuthDeg: 180.0,
                        dni: 500.0, dhi: 200.0, albedo: 0.2, dayOfYear: 172),

                    // ---- F6: DHI-zero clear-sky (DNI=900, DHI=0) ----
                    // DOY=81.
                    new PoaFixture("F6_DHI_ZERO",
                        solarZenithDeg: 30.0, solarAzimuthDeg: 180.0,
                        tiltDeg: 30.0, surfaceAzimuthDeg: 180.0,
                        dni: 900.0, dhi: 0.0, albedo: 0.2, dayOfYear: 81),
                };

                // Invariant culture keeps the decimal separator a dot, so formatted numbers never
                // add stray commas to the CSV.
                CultureInfo inv = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder();
                // Six header columns, matching the six fields EmitRow joins per line.
                sb.AppendLine("Fixture,Model,Direct,SkyDiffuse,GroundDiffuse,Global");

                int totalRows = 0;
                foreach (PoaFixture fix in fixtures)
                {
                    // GHI is derived once per fixture and shared by all three model calls; e.g. F1
                    // gives 900·cos 30° + 100 ≈ 879.4, F3 gives 400·cos 80° + 150 ≈ 219.5, and F2
                    // with DNI 0 reduces to DHI alone, 300.
                    double ghi = fix.Ghi;
                    // The isotropic call takes no day of year; in the HDKR and Perez calls below,
                    // dayOfYear comes before albedo, so the argument orders differ.
                    PoaComponents iso = InPlaneIrradianceCalculator.ComputeIsotropic(
                        fix.Dni, fix.Dhi, ghi, fix.SolarZenithDeg, fix.SolarAzimuthDeg,
                        fix.TiltDeg, fix.SurfaceAzimuthDeg, fix.Albedo);
                    PoaComponents hdkr = InPlaneIrradianceCalculator.ComputeHdkr(
                        fix.Dni, fix.Dhi, ghi, fix.SolarZenithDeg, fix.SolarAzimuthDeg,
                        fix.TiltDeg, fix.SurfaceAzimuthDeg, fix.DayOfYear, fix.Albedo);
                    PoaComponents perez = InPlaneIrradianceCalculator.ComputePerez(
                        fix.Dni, fix.Dhi, ghi, fix.SolarZenithDeg, fix.SolarAzimuthDeg,
                        fix.TiltDeg, fix.SurfaceAzimuthDeg, fix.DayOfYear, fix.Albedo);

                    // Three rows per fixture in the fixed order Isotropic, HDKR, Perez, which the
                    // increment below mirrors.
                    EmitRow(sb, inv, fix.Id, "Isotropic", iso);
                    EmitRow(sb, inv, fix.Id, "HDKR", hdkr);
                    EmitRow(sb, inv, fix.Id, "Perez", perez);
                    // After the six fixtures this reaches 18, the number of data rows written.
                    totalRows += 3;
                }

                string outPath = Path.Combine(Path.GetTempPath(), "leafpoa_demo.csv");
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the header text.
                File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
                // The size is read back from disk, so the reported figure is the byte count of the
                // written file rather than the builder's character count.
                FileInfo info = new FileInfo(outPath);

                editor.WriteMessage(string.Format("\nLEAFPOADEMO -- wrote {0} bytes to {1} ",
                    info.Length, outPath) +
                    string.Format("({0} rows across {1} fixtures x 3 models).",
                        totalRows, fixtures.Count));

                // Echoes each fixture's inputs, with GHI taken from the same derived property, so
                // the command-line output can be checked against the CSV.
                foreach (PoaFixture fix in fixtures)
                {
                    editor.WriteMessage(string.Format("\n  [{0}] zen={1:F1}deg ",
                        fix.Id, fix.SolarZenithDeg) +
                        string.Format("az={0:F1}deg tilt={1:F1}deg ",
                            fix.SolarAzimuthDeg, fix.TiltDeg) +
                        string.Format("DNI={0:F0} DHI={1:F0} ", fix.Dni, fix.Dhi) +
                        string.Format("GHI={0:F1} doy={1}", fix.Ghi, fix.DayOfYear));
                }
                editor.WriteMessage("\n  Invariants: ISO_CLOSED_FORM / HDKR_CLOSED_FORM / PEREZ_CLOSED_FORM "
                    + "/ DIRECT_INVARIANT / GROUND_INVARIANT / GLOBAL_SUM "
                    + "/ DNI_ZERO_HDKR_ISO / DHI_ZERO_PEREZ_SKY / PEREZ_BIN_SIGNATURE / PEREZ_DELTA_HDKR.");
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the command line; the command itself returns
                // normally.
                editor.WriteMessage("\nLEAFPOADEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one CSV line holding the fixture id, the model label, then the four components
        /// formatted with "R" so each double parses back to the same value; ids and labels are
        /// written unquoted, so they must not contain commas.
        /// </summary>
        private static void EmitRow(StringBuilder sb, IFormatProvider inv, string fixtureId,
                                     string model, PoaComponents p)
        {
            sb.AppendLine(string.Join(",", new[]
            {
                fixtureId,
                model,
                p.Direct.ToString("R", inv),
                p.SkyDiffuse.ToString("R", inv),
                p.GroundDiffuse.ToString("R", inv),
                p.Global.ToString("R", inv),
            }));
        }
    }
}
