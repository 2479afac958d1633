/*
 * Runs three probe batteries against NecOcpdSizing: NextStandardOcpd on 15 currents, SizeEgc on 16
 * rating/material pairs and SizePvSourceOcpd on 6 Isc/material pairs. Each input and its C# result
 * is stored in a private DTO whose JsonProperty attributes fix the JSON key names. The three lists
 * are nested under nso, egc and pv in one anonymous object, serialized indented and written to the
 * user temp folder. The editor then reports the written byte size and each section's count. Any
 * exception is caught and reported, and the file is not written if the failure comes before the
 * write.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Emits C# canonical values for NextStandardOcpd (I-1..I-5),
    /// SizeEgc (I-6..I-10), and SizePvSourceOcpd (I-11..I-14) invariants
    /// as a single combined JSON file.
    /// </summary>
    public class OcpdDemoCommand
    {
        [CommandMethod("LEAFOCPDDEMO")]
        public void LeafOcpdDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // ed is null when no drawing is active, and every WriteMessage below then does
            // nothing.
            Editor ed = doc?.Editor;

            try
            {
                // ── I-1..I-5: NextStandardOcpd ─────────────────────────
                var nsoProbes = new List<NsoProbe>();
                // The inputs sit just below, at and just above 15, 100 and 6000. The array is not
                // sorted (50.0 comes last), and its order is kept in the JSON.
                foreach (var inp in new[]
                {
                    0.0, 1.0, 14.99, 15.0, 15.01, 20.0, 100.0, 100.01,
                    150.0, 600.0, 1200.0, 6000.0, 6000.01, 7000.0, 50.0,
                })
                {
                    // Each output is stored exactly as returned. No rounding or checking happens
                    // here.
                    nsoProbes.Add(new NsoProbe
                    {
                        Input = inp,
                        CsharpOutput = NecOcpdSizing.NextStandardOcpd(inp),
                    });
                }

                // ── I-6..I-10: SizeEgc ────────────────────────────────
                var egcProbes = new List<EgcProbe>();
                // Tuple deconstruction yields one (rating, material) pair per probe. 6000 and 6001
                // are each probed for both materials, which brackets the upper end.
                foreach (var (ocpd, mat) in new[]
                {
                    (15.0, NecConductorMaterial.Copper),
                    (15.0, NecConductorMaterial.Aluminum),
                    (20.0, NecConductorMaterial.Copper),
                    (20.0, NecConductorMaterial.Aluminum),
                    (30.0, NecConductorMaterial.Copper),
                    (100.0, NecConductorMaterial.Copper),
                    (100.0, NecConductorMaterial.Aluminum),
                    (200.0, NecConductorMaterial.Copper),
                    (400.0, NecConductorMaterial.Copper),
                    (1000.0, NecConductorMaterial.Copper),
                    (2000.0, NecConductorMaterial.Copper),
                    (2000.0, NecConductorMaterial.Aluminum),
                    (6000.0, NecConductorMaterial.Copper),
                    (6000.0, NecConductorMaterial.Aluminum),
                    (6001.0, NecConductorMaterial.Copper),
                    (6001.0, NecConductorMaterial.Aluminum),
                })
                {
                    // gauge may be null, and it is serialized as a JSON null.
                    string gauge = NecOcpdSizing.SizeEgc(ocpd, mat);
                    egcProbes.Add(new EgcProbe
                    {
                        Ocpd = ocpd,
                        Material = mat == NecConductorMaterial.Copper ? "Copper" : "Aluminum",
                        CsharpOutput = gauge,
                        Note = (gauge == null && ocpd <= 6000.0) ? "not in catalog" : "",
                    });
                }

                // ── I-11..I-14: SizePvSourceOcpd chain ─────────────────
                var pvProbes = new List<PvProbe>();
                // Each pair runs through the full SizePvSourceOcpd chain, and the four fields of
                // its result are recorded.
                foreach (var (isc, mat) in new[]
                {
                    (9.6, NecConductorMaterial.Copper),
                    (13.89, NecConductorMaterial.Copper),
                    (20.75, NecConductorMaterial.Copper),
                    (30.0, NecConductorMaterial.Aluminum),
                    (56.0, NecConductorMaterial.Copper),
                    (105.0, NecConductorMaterial.Aluminum),
                })
                {
                    // The Note uses the same rule as the EGC probes, keyed on the chain's own
                    // OcpdRatingA: a null EgcGauge with a rating at or below 6000 is "not in
                    // catalog".
                    var r = NecOcpdSizing.SizePvSourceOcpd(isc, mat);
                    pvProbes.Add(new PvProbe
                    {
                        Isc = isc,
                        Material = mat == NecConductorMaterial.Copper ? "Copper" : "Aluminum",
                        ContA = r.ContinuousCurrentA,
                        MinOcpdA = r.MinOcpdA,
                        OcpdRatingA = r.OcpdRatingA,
                        EgcGauge = r.EgcGauge,
                        Note = (r.EgcGauge == null && r.OcpdRatingA <= 6000.0) ? "not in catalog" : "",
                    });
                }

                // The anonymous property names nso, egc and pv become the top-level JSON keys.
                var combined = new
                {
                    nso = nsoProbes,
                    egc = egcProbes,
                    pv = pvProbes,
                };

                string json = JsonConvert.SerializeObject(combined, Formatting.Indented);
                // Unlike the other demo commands, this one uses Path.GetTempPath instead of
                // reading the TEMP variable directly.
                string path = Path.Combine(Path.GetTempPath(), "leafocpd_probes.json");
                File.WriteAllText(path, json);

                // The size comes from the file on disk after writing, so it is the encoded length
                // in bytes, not the string's character count.
                var fileInfo = new FileInfo(path);
                ed?.WriteMessage($"\nLEAFOCPDDEMO -- wrote {fileInfo.Length} bytes ({nsoProbes.Count} NSO + {egcProbes.Count} EGC + {pvProbes.Count} PV probes) to {path}.");
                ed?.WriteMessage("\n  Invariants: I1 NSO monotonicity / I2 NSO idempotence / I3 NSO identity / I4 NSO passthrough / I5 NSO re-impl / I6 EGC monotonicity / I7 EGC boundary / I8 EGC null / I9 Cu/Al asymmetry / I10 EGC re-impl / I11 PV continuous / I12 PV minOcpd / I13 PV chain ocpd / I14 PV chain egc.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFOCPDDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// One NextStandardOcpd input and its output, serialized as "input" and "csharpOutput".
        /// </summary>
        private sealed class NsoProbe
        {
            [JsonProperty("input")]
            public double Input { get; set; }
            [JsonProperty("csharpOutput")]
            public double CsharpOutput { get; set; }
        }

        /// <summary>
        /// Holds one SizeEgc case. Material is stored as a string so the JSON carries the name
        /// rather than the enum number.
        /// </summary>
        private sealed class EgcProbe
        {
            [JsonProperty("ocpd")]
            public double Ocpd { get; set; }
            [JsonProperty("material")]
            public string Material { get; set; }
            [JsonProperty("csharpOutput")]
            public string CsharpOutput { get; set; }
            [JsonProperty("note")]
            public string Note { get; set; }
        }

        /// <summary>
        /// Holds one SizePvSourceOcpd case. The C# property names are shorter than the JSON keys
        /// set by JsonProperty, for example ContA is written as "csharpContinuousCurrentA".
        /// </summary>
        private sealed class PvProbe
        {
            [JsonProperty("isc")]
            public double Isc { get; set; }
            [JsonProperty("material")]
            public string Material { get; set; }
            [JsonProperty("csharpContinuousCurrentA")]
            public double ContA { get; set; }
            [JsonProperty("csharpMinOcpdA")]
            public double MinOcpdA { get; set; }
            [JsonProperty("csharpOcpdRatingA")]
            public double OcpdRatingA { get; set; }
            [JsonProperty("csharpEgcGauge")]
            public string EgcGauge { get; set; }
            [JsonProperty("note")]
            public string Note { get; set; }
        }
    }
}
