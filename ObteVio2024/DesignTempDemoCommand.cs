using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.Engineering;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Control-side harness for
    /// <see cref="DesignTemperatureLookup.GetMinTempC"/> (both overloads)
    /// and the target's static default accessors
    /// <see cref="DesignTemperatureLookup.GetDefaultMinTempC"/> /
    /// <see cref="DesignTemperatureLookup.GetDefaultMaxTempC"/>.
    ///
    /// Emits a JSON blob of (probe, expected) rows so the future Py cascade
    /// can replicate the lat-boundary semantics, the AK-first
    /// zip-prefix dispatch, and the overload-boundary coherence - byte-exactly,
    /// without having to execute .NET IL. Covers:
    /// - Lat-overload band boundaries + southern-hemisphere mirror probes
    /// - Lat-overload null-island / NaN / +Inf / -Inf / out-of-range (|lat| &gt; 90)
    ///   probes
    /// - Zip-overload 10 region-prefix dispatch
    /// - Zip-overload short / null / whitespace / non-digit probes
    /// - Zip-overload AK 99500-99999 range probes (99100/99400 non-AK
    ///   controls)
    /// - GetDefaultMinTempC / GetDefaultMaxTempC accessors
    ///
    /// Strings travel through the parity surface as text encoded with
    /// Python <c>json.dumps(ensure_ascii=True)</c>.
    ///
    /// This command does NOT affect design output. It is a diagnostic /
    /// byte-exact-validation probe.
    /// Usage in AutoCAD: type <c>LEAFDESIGNTEMPDEMO</c>.
    /// </summary>
    public class DesignTempDemoCommand
    {
        /// <summary>
        /// Writes one JSON file to %TEMP% per run; the file is overwritten each time, so a second
        /// run replaces the first run's rows.
        /// </summary>
        [CommandMethod("LEAFDESIGNTEMPDEMO")]
        public void LeafDesignTempDemoCommand()
        {
            // The editor may be absent when no document is open; every WriteMessage below is
            // guarded, so the command stays silent instead of throwing.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;

            // Any exception from a lookup, from serialization or from the file write is reported
            // in the editor and nothing is written; a partial payload is never emitted.
            try
            {
                // All three members are set here because AddLat, AddZip and the defaults block
                // write into them without null checks.
                var payload = new Payload
                {
                    latProbes = new List<LatProbe>(),
                    zipProbes = new List<ZipProbe>(),
                    defaults  = new DefaultsDto()
                };

                // ---- Lat-overload null-island / NaN / Inf / out-of-range ----
                AddLat(payload, "null_island",       0.0,                    0.0);
                // NaN and the infinities are passed through unchanged; whatever GetMinTempC
                // returns for them becomes the expected value, including null.
                AddLat(payload, "nan_lat",           double.NaN,             0.0);
                AddLat(payload, "inf_lat_pos",       double.PositiveInfinity, 0.0);
                AddLat(payload, "inf_lat_neg",       double.NegativeInfinity, 0.0);
                // 90.5 and -90.5 sit just past the poles to probe the |lat| > 90 path, not a real
                // location.
                AddLat(payload, "out_of_range_hi",   90.5,                   0.0);
                AddLat(payload, "out_of_range_lo",   -90.5,                  0.0);

                // ---- Lat band assignments (northern hemisphere) ----
                AddLat(payload, "band_subarctic_boundary", 60.0,  -120.0);
                // Each "boundary" latitude is an exact band edge (60, 50, 45, 40, 35, 30, 23.5);
                // moving one off the edge no longer tests which band owns it.
                AddLat(payload, "band_subarctic_above",    72.0,  -150.0);
                AddLat(payload, "band_far_north_boundary", 50.0,  -100.0);
                AddLat(payload, "band_northern_us_boundary", 45.0, -90.0);
                AddLat(payload, "band_northern_cont_boundary", 40.0, -80.0);
                AddLat(payload, "band_mid_continental_boundary", 35.0, -95.0);
                AddLat(payload, "band_southern_us_boundary",  30.0, -82.0);
                AddLat(payload, "band_subtropical_boundary",  23.5, -80.0);
                AddLat(payload, "band_tropical_below",        15.0, -85.0);

                // ---- Hemispherical symmetry ----
                AddLat(payload, "southern_hemi_subarctic",     -60.0, 30.0);
                AddLat(payload, "southern_hemi_far_north",     -50.0, 40.0);
                AddLat(payload, "southern_hemi_northern_us",   -45.0, 30.0);
                AddLat(payload, "southern_hemi_northern_cont", -40.0, 30.0);
                AddLat(payload, "southern_hemi_mid_cont",      -35.0, 25.0);
                AddLat(payload, "southern_hemi_southern_us",   -30.0, 25.0);
                AddLat(payload, "southern_hemi_subtropical",   -23.5, 20.0);
                AddLat(payload, "southern_hemi_tropical",      -10.0, 10.0);

                // ---- Explicit boundary probes pinning the "inclusive lower edge" decision ----
                AddLat(payload, "boundary_lat_60_inclusive", 60.0, -120.0);
                AddLat(payload, "boundary_lat_45_inclusive", 45.0, -100.0);
                AddLat(payload, "boundary_lat_30_inclusive", 30.0,  -95.0);
                AddLat(payload, "boundary_lat_23_5_inclusive", 23.5, -80.0);

                // ---- Zip-overload null / short / whitespace / non-digit ----
                AddZip(payload, "null_zip",         null);
                AddZip(payload, "empty_zip",        "");
                AddZip(payload, "whitespace_zip",   "   ");
                // Exactly one character short of five, so it sits right at the minimum length.
                AddZip(payload, "too_short_zip",    "1234");   // 4 chars
                AddZip(payload, "non_digit_zip",    "A1234");  // first char non-digit

                // ---- Zip-overload 10 region-prefix dispatch ----
                AddZip(payload, "zip_region_0", "06810");
                AddZip(payload, "zip_region_1", "19103");
                AddZip(payload, "zip_region_2", "20001");
                AddZip(payload, "zip_region_3", "30301");
                AddZip(payload, "zip_region_4", "48201");
                AddZip(payload, "zip_region_5", "55401");
                AddZip(payload, "zip_region_6", "60601");
                AddZip(payload, "zip_region_7", "73101");
                AddZip(payload, "zip_region_8", "80202");
                AddZip(payload, "zip_region_9", "90210");

                // ---- Zip-overload AK-first dispatch ----
                AddZip(payload, "ak_prefix_99500", "99501");
                AddZip(payload, "ak_prefix_99800", "99801");
                AddZip(payload, "ak_prefix_99999", "99999");
                // Share the "99" prefix but fall below 99500, so they show the range test is
                // numeric and not just a prefix match.
                AddZip(payload, "non_ak_99100",    "99100"); // 99 prefix but < 99500
                AddZip(payload, "non_ak_99400",    "99404"); // 99 prefix but < 99500

                // ---- Defaults ----
                payload.defaults.minC = DesignTemperatureLookup.GetDefaultMinTempC();
                payload.defaults.maxC = DesignTemperatureLookup.GetDefaultMaxTempC();

                // Indented formatting only changes whitespace; the values and field names stay the
                // same.
                string json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // Reads %TEMP% directly; if that variable is unset, Path.Combine throws and the
                // catch below reports it.
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdesigntemp_probes.json");
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDESIGNTEMPDEMO: emitted "
                        + payload.latProbes.Count + " lat + "
                        + payload.zipProbes.Count + " zip + 2 defaults probes to " + tempPath);
                    // Labels only; nothing here checks these invariants.
                    ed.WriteMessage("\n  Invariants: I1 null-island / I2 NaN-Inf / I3 out-of-range / "
                      + "I4 8 lat bands / I5 hemi-symmetry / I6 allowed-set / I7 bad-zip / "
                      + "I8 10 zip digits / I9 AK prefix / I10 non-AK 99 / I11-I12 defaults / "
                      + "I13 boundary-inclusive / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDESIGNTEMPDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The expected value is whatever GetMinTempC returns now, so the file records current
        /// behaviour, not an independent oracle.
        /// </summary>
        private static void AddLat(Payload payload, string name, double lat, double lon)
        {
            // double? keeps a null result as JSON null instead of forcing a number.
            var expected = DesignTemperatureLookup.GetMinTempC(lat, lon);
            payload.latProbes.Add(new LatProbe
            {
                Name     = name,
                Lat      = lat,
                Lon      = lon,
                Expected = expected
            });
        }

        private static void AddZip(Payload payload, string name, string zip)
        {
            var expected = DesignTemperatureLookup.GetMinTempC(zip);
            payload.zipProbes.Add(new ZipProbe
            {
                Name     = name,
                Zip      = zip,
                Expected = expected
            });
        }

        // ------------------------------------------------------------
        // Payload types. Match target field names exactly so the Py
        // cascade can compare row-for-row via name.
        // ------------------------------------------------------------

        private class Payload
        {
            /// <summary>
            /// Lower-case property names are serialized as written and are the JSON keys; renaming
            /// them changes the file format.
            /// </summary>
            public List<LatProbe>  latProbes { get; set; }
            public List<ZipProbe>  zipProbes { get; set; }
            public DefaultsDto     defaults  { get; set; }
        }

        private class LatProbe
        {
            public string  Name     { get; set; }
            public double  Lat      { get; set; }
            public double  Lon      { get; set; }
            /// <summary>
            /// Nullable so a lookup that returns no temperature for invalid input serializes as
            /// null.
            /// </summary>
            public double? Expected { get; set; }
        }

        private class ZipProbe
        {
            public string  Name     { get; set; }
            public string  Zip      { get; set; }
            public double? Expected { get; set; }
        }

        private class DefaultsDto
        {
            public double minC { get; set; }
            public double maxC { get; set; }
        }
    }
}
