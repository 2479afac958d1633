/*
 * Registers an AutoCAD command that runs six fixed sun and sky cases through three in-plane
 * irradiance models (isotropic, HDKR, Perez) from InPlaneIrradianceCalculator and writes every
 * result to a CSV in the temp folder. Each fixture's GHI is not stored but derived from its DNI,
 * DHI and zenith, and is passed to every model alongside them. After writing, the command echoes
 * the file size, path and each fixture's inputs to the editor. Any exception is caught and
 * reported there rather than thrown on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class InPlaneIrradianceDemoCommand
    {
        [CommandMethod("LEAFPOADEMO")]
        public void LeafPoaDemoCommand()
        {
            // Taken before the try block so that the catch handler can write its error message to
            // the same editor.
            Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // Argument order is id, solar zenith, solar azimuth, tilt, surface azimuth, DNI,
                // DHI, albedo and day of year. For example, F1 puts the sun at 30° zenith and 180°
                // azimuth over a 30° tilt facing the same azimuth, F2 sets DNI to zero and F6 sets
                // DHI to zero.
                var fixtures = new List<PoaFixture>
                {
                    new PoaFixture("F1_CLEAR_NOON",   30.0, 180.0, 30.0, 180.0, 900.0, 100.0, 0.2, 81),
                    new PoaFixture("F2_OVERCAST",     30.0, 180.0, 30.0, 180.0, 0.0,   300.0, 0.2, 81),
                    new PoaFixture("F3_LOW_SUN",      80.0, 270.0, 30.0, 180.0, 400.0, 150.0, 0.2, 172),
                    new PoaFixture("F4_STEEP_TILT",   30.0, 180.0, 75.0, 180.0, 900.0, 100.0, 0.2, 81),
                    new PoaFixture("F5_PARTLY",       45.0, 200.0, 30.0, 180.0, 500.0, 200.0, 0.2, 172),
                    new PoaFixture("F6_DHI_ZERO",     30.0, 180.0, 30.0, 180.0, 900.0, 0.0,   0.2, 81),
                };

                // Invariant culture keeps the CSV's decimal points the same whatever the machine's
                // locale is.
                CultureInfo inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("Fixture,Model,Direct,SkyDiffuse,GroundDiffuse,Global");
                // Counts CSV data rows only, not the header; each fixture adds three, so six
                // fixtures give 18.
                int rowCount = 0;

                foreach (var f in fixtures)
                {
                    // Example: for F1 this is 900·cos 30° + 100 ≈ 879.4. For F2, DNI is 0, so GHI
                    // equals DHI at 300.
                    double ghiW = f.Ghi;

                    PoaComponents iso = InPlaneIrradianceCalculator.ComputeIsotropic(
                        f.Dni, f.Dhi, ghiW, f.SolarZenithDeg, f.SolarAzimuthDeg,
                        f.TiltDeg, f.SurfaceAzimuthDeg, f.Albedo);
                    // HDKR and Perez also take the day of year, while the isotropic model does
                    // not.
                    PoaComponents hdkr = InPlaneIrradianceCalculator.ComputeHdkr(
                        f.Dni, f.Dhi, ghiW, f.SolarZenithDeg, f.SolarAzimuthDeg,
                        f.TiltDeg, f.SurfaceAzimuthDeg, f.DayOfYear, f.Albedo);
                    PoaComponents perez = InPlaneIrradianceCalculator.ComputePerez(
                        f.Dni, f.Dhi, ghiW, f.SolarZenithDeg, f.SolarAzimuthDeg,
                        f.TiltDeg, f.SurfaceAzimuthDeg, f.DayOfYear, f.Albedo);

                    // Within a fixture, rows always come in the order Isotropic, HDKR, Perez.
                    EmitRow(sb, inv, f.Id, "Isotropic", iso);
                    EmitRow(sb, inv, f.Id, "HDKR",      hdkr);
                    EmitRow(sb, inv, f.Id, "Perez",     perez);
                    rowCount += 3;
                }

                // The file name is fixed, so each run overwrites the previous output.
                string path = Path.Combine(Path.GetTempPath(), "leafpoa_demo.csv");
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                // Read after the write so that the reported byte count is the file's real size.
                var info = new FileInfo(path);

                editor.WriteMessage($"\nLEAFPOADEMO -- wrote {info.Length} bytes to {path} " +
                                    $"({rowCount} rows across {fixtures.Count} fixtures x 3 models).");
                foreach (var f in fixtures)
                {
                    // The echo rounds GHI to one decimal, while the CSV keeps full precision.
                    editor.WriteMessage($"\n  [{f.Id}] zen={f.SolarZenithDeg:F1}deg " +
                                        $"az={f.SolarAzimuthDeg:F1}deg tilt={f.TiltDeg:F1}deg " +
                                        $"DNI={f.Dni:F0} DHI={f.Dhi:F0} " +
                                        $"GHI={f.Ghi:F1} doy={f.DayOfYear}");
                }
                // Only prints a fixed list of invariant labels; the command itself runs no check
                // against them.
                editor.WriteMessage("\n  Invariants: ISO_CLOSED_FORM / HDKR_CLOSED_FORM / PEREZ_CLOSED_FORM / " +
                                    "DIRECT_INVARIANT / GROUND_INVARIANT / GLOBAL_SUM / " +
                                    "DNI_ZERO_HDKR_ISO / DHI_ZERO_PEREZ_SKY / " +
                                    "PEREZ_BIN_SIGNATURE / PEREZ_DELTA_HDKR.");
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\nLEAFPOADEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one line as fixture,model,direct,sky,ground,global. The "R" round-trip format
        /// lets each value parse back to the same double. Fields are not quoted, so ids and model
        /// names must contain no commas.
        /// </summary>
        private static void EmitRow(StringBuilder sb, IFormatProvider inv, string fixtureId,
            string model, PoaComponents p)
        {
            sb.AppendLine(string.Join(",", new[]
            {
                fixtureId,
                model,
                p.Direct     .ToString("R", inv),
                p.SkyDiffuse .ToString("R", inv),
                p.GroundDiffuse.ToString("R", inv),
                p.Global     .ToString("R", inv),
            }));
        }

        /// <summary>
        /// Holds one immutable set of model inputs; angles are in degrees and irradiances in the
        /// units the calculator expects.
        /// </summary>
        private readonly struct PoaFixture
        {
            public readonly string Id;
            public readonly double SolarZenithDeg;
            public readonly double SolarAzimuthDeg;
            public readonly double TiltDeg;
            public readonly double SurfaceAzimuthDeg;
            public readonly double Dni;
            public readonly double Dhi;
            public readonly double Albedo;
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
            /// Converts zenith from degrees to radians, then returns DNI·cos(zenith) + DHI,
            /// recomputed on every read.
            /// </summary>
            public double Ghi => Dni
                * Math.Cos(SolarZenithDeg * Math.PI / 180.0) + Dhi;
        }
    }
}
