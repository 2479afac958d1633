/*
 * Feeds fixed pairs of latitude, longitude and elevation-metre points to
 * TerrainMeshBuilder.ComputeSlopePercent and writes each pair, with the returned slope percentage,
 * as an indented JSON array in the TEMP folder. AddProbe calls the slope function and wraps the
 * inputs and result in an anonymous object. Newtonsoft serializes that object using the lower-case
 * member names given there. All eleven probes are computed before the file write, so any exception
 * leaves no file and is reported only when an editor is available.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSLOPEPERCENTDEMO — probe for TerrainMeshBuilder.ComputeSlopePercent.
    /// All inputs are lat/lon/elevation-meters points, so no drawing data is
    /// read. The inputs and results are written as JSON to the TEMP folder.
    /// </summary>
    public class SlopePercentDemoCommand
    {
        /// <summary>
        /// Registers the command; no drawing data is read.
        /// </summary>
        [CommandMethod("LEAFSLOPEPERCENTDEMO")]
        public void LeafSlopePercentDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Null when no document is active; the probes and the file write still happen, but no
            // messages appear.
            Editor ed = doc?.Editor;
            try
            {
                // Typed as object so the anonymous probe records can be stored and serialized
                // directly.
                var probes = new List<object>();

                // Coincident points
                ElevationPoint p1_co = new ElevationPoint { Lat = 10.0, Lon = 20.0, ElevationMeters = 50.0 };
                // Two separate instances with identical values, giving zero horizontal distance
                // and zero rise.
                ElevationPoint p2_co = new ElevationPoint { Lat = 10.0, Lon = 20.0, ElevationMeters = 50.0 };
                AddProbe(probes, "coincident", "coincident", p1_co, p2_co);

                // Horizontal, same elevation
                ElevationPoint p1_hs = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 10.0 };
                // Zero rise over a non-zero horizontal distance.
                ElevationPoint p2_hs = new ElevationPoint { Lat = 0.0, Lon = 0.01, ElevationMeters = 10.0 };
                AddProbe(probes, "horizontal_same_elev", "horizontal_same_elev", p1_hs, p2_hs);

                // Equator, 1 m rise over a lon-only step
                ElevationPoint p1_eq = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 0.0 };
                ElevationPoint p2_eq = new ElevationPoint { Lat = 0.0, Lon = 8.983152841195214e-06, ElevationMeters = 1.0 };
                AddProbe(probes, "equator_100pct", "equator_100pct", p1_eq, p2_eq);

                // Gentle slope
                ElevationPoint p1_gs = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 0.0 };
                ElevationPoint p2_gs = new ElevationPoint { Lat = 0.0, Lon = 0.0008983152841195214, ElevationMeters = 2.0 };
                AddProbe(probes, "gentle_slope", "gentle_slope", p1_gs, p2_gs);

                // Steep slope
                ElevationPoint p1_ss = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 0.0 };
                ElevationPoint p2_ss = new ElevationPoint { Lat = 0.0, Lon = 8.983152841195215e-05, ElevationMeters = 20.0 };
                AddProbe(probes, "steep_slope", "steep_slope", p1_ss, p2_ss);

                // Symmetry — the same pair in forward and reverse order
                ElevationPoint p1_sym_a = new ElevationPoint { Lat = 12.0,    Lon = 34.0,   ElevationMeters = 5.0  };
                ElevationPoint p2_sym_a = new ElevationPoint { Lat = 12.001,  Lon = 34.002, ElevationMeters = 15.0 };
                AddProbe(probes, "symmetry_forward", "symmetry_forward", p1_sym_a, p2_sym_a);
                // Reuses the same two point objects in swapped order, so the two probes differ
                // only in argument order.
                AddProbe(probes, "symmetry_reverse", "symmetry_reverse", p2_sym_a, p1_sym_a);

                // Sign-invariance — same positions as the symmetry pair with the
                // elevations swapped.
                ElevationPoint p1_sign = new ElevationPoint { Lat = 12.0,    Lon = 34.0,   ElevationMeters = 15.0 };
                // Same positions as the symmetry pair with the elevations swapped, so the rise has
                // the same magnitude but the opposite sign: 5 - 15 = -10 instead of 15 - 5 = 10.
                ElevationPoint p2_sign = new ElevationPoint { Lat = 12.001,  Lon = 34.002, ElevationMeters = 5.0  };
                AddProbe(probes, "sign_invariance", "sign_invariance", p1_sign, p2_sign);

                // Longitude-only step
                ElevationPoint p1_lon = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 0.0 };
                ElevationPoint p2_lon = new ElevationPoint { Lat = 0.0, Lon = 0.001, ElevationMeters = 3.0 };
                AddProbe(probes, "longitude_only", "longitude_only", p1_lon, p2_lon);

                // Latitude-only step
                ElevationPoint p1_lat = new ElevationPoint { Lat = 0.0, Lon = 0.0, ElevationMeters = 0.0 };
                // Same 0.001-degree step size as longitude_only, but the step is in latitude and
                // the rise is 4 m instead of 3 m.
                ElevationPoint p2_lat = new ElevationPoint { Lat = 0.001, Lon = 0.0, ElevationMeters = 4.0 };
                AddProbe(probes, "latitude_only", "latitude_only", p1_lat, p2_lat);

                // Mid-latitude 45°
                ElevationPoint p1_45 = new ElevationPoint { Lat = 45.0,      Lon = 10.0, ElevationMeters = 200.0 };
                // Steps 0.001 degrees in both latitude and longitude, well away from the equator,
                // with a 1 m rise.
                ElevationPoint p2_45 = new ElevationPoint { Lat = 45.001,    Lon = 10.001, ElevationMeters = 201.0 };
                AddProbe(probes, "mid_lat_45", "mid_lat_45", p1_45, p2_45);

                // The top level is a plain array, unlike the probes wrapper object used by
                // LEAFSLOPEQUERYDEMO.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws if TEMP is unset, and the catch reports it; the fixed name
                // makes each run overwrite the previous file.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafslopepercent_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSLOPEPERCENTDEMO: emitted {probes.Count} TerrainMeshBuilder.ComputeSlopePercent probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1 coincident / I2 horizontal / I3 ~100% / I4 gentle / I5 steep / I6 symmetry / I7 sign-invariance / I8 lon-only / I9 lat-only / I10 mid-lat / I11 zero-guard / I12 Haversine-zero iff coincident / I13 non-negative / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Reports only the message text; with no editor the error is silent.
                if (ed != null) ed.WriteMessage($"\nLEAFSLOPEPERCENTDEMO error: {ex.Message}");
            }
        }

        // Calls TerrainMeshBuilder.ComputeSlopePercent and records the inputs
        // together with the result.
        private static void AddProbe(List<object> probes, string name, string tag, ElevationPoint p1, ElevationPoint p2)
        {
            // The call happens before the record is built, so an exception from it aborts the
            // whole command instead of adding a partial record.
            double emitted = TerrainMeshBuilder.ComputeSlopePercent(p1, p2);
            // Every caller passes the same string for name and tag; elevationMeters and the other
            // keys keep the casing written here in the JSON.
            probes.Add(new
            {
                name = name,
                tag = tag,
                p1 = new { lat = p1.Lat, lon = p1.Lon, elevationMeters = p1.ElevationMeters },
                p2 = new { lat = p2.Lat, lon = p2.Lon, elevationMeters = p2.ElevationMeters },
                csharpSlopePercent = emitted
            });
        }
    }
}
