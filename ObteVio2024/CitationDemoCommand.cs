/*
 * Builds a fixed set of NecCitation cases and records each one's fields next to the string that
 * its ToOneLiner or ToMultiLine renderer produces. It also adds invariant-culture "G6" renderings
 * of sample doubles, then writes everything as one indented JSON document to the temp folder. The
 * command method fills a Payload through the two Capture helpers, which flatten a citation into
 * private DTO classes so the JSON holds plain lists rather than dictionaries or library types.
 * Every probe runs before the single file write, so an exception from any factory or renderer
 * lands in the catch and no new file is written.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using Newtonsoft.Json;
using static Autodesk.AutoCAD.Runtime.DisposableWrapper;

[assembly: CommandClass(typeof(ObteVio.CitationDemoCommand))]

namespace ObteVio
{
    public class CitationDemoCommand
    {
        /// <summary>
        /// Registered as LEAFCITATIONDEMO through the assembly-level CommandClass attribute; it
        /// takes no user input and writes the same cases on every run.
        /// </summary>
        [CommandMethod("LEAFCITATIONDEMO")]
        public void LeafCitationDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Editor is null when no document is active; the probes and the file write still run,
            // and only the messages are skipped.
            var ed = doc?.Editor;
            try
            {
                var payload = new Payload
                {
                    oneLiners = new List<OneLinerProbe>(),
                    multiLines = new List<MultiLineProbe>(),
                    fmtProbes = new List<FmtProbe>()
                };

                // Section 1: ToOneLiner coverage.

                // I1: basic factory citation.
                var i1 = NecCitation.OvercurrentDevice_690_9B(18.75);
                // Factory-built citation; the capture records whatever fields the factory fills in
                // from 18.75 rather than values set here.
                payload.oneLiners.Add(CaptureOneLiner("I1_basic", i1));

                // I2: units == null.
                var i2 = new NecCitation
                {
                    Article = "NEC 690.5",
                    ShortDescription = "Ground-fault protection -- binary gate",
                    Formula = "armed = true",
                    Result = 1.0,
                    Units = null,
                };
                // Units left null to show how ToOneLiner renders a citation without units;
                // Newtonsoft writes this as "units": null by default rather than dropping the key.
                payload.oneLiners.Add(CaptureOneLiner("I2_no_units", i2));

                // I3: synthetic-inputs branch via factory with named synthetic inputs.
                var i3 = NecCitation.MaxSystemVoltage_690_7A3(40.0, -0.003, -10.0, 1000.0,
                    new[] { "beta_oc", "T_min" });
                // The identical factory call is repeated for M3, so one citation is rendered both
                // ways and the two outputs can be set side by side.
                payload.oneLiners.Add(CaptureOneLiner("I3_synthetic", i3));

                // I4: synthetic flag with explicit names list of size 0.
                var i4 = new NecCitation
                {
                    Article = "NEC 690.8(A)",
                    ShortDescription = "Continuous current (synthetic flag, no names)",
                    Formula = "I_cont = I_sc * 1.25",
                    Result = 12.5,
                    Units = "A",
                    HasSyntheticInputs = true,
                    SyntheticInputNames = new List<string>(),
                };
                // Flag set but the name list is empty, which separates "HasSyntheticInputs is
                // true" from "names are present".
                payload.oneLiners.Add(CaptureOneLiner("I4_synthetic_empty_names", i4));

                // Section 2: ToMultiLine coverage.

                // M1: base factory citation, no synthetic inputs.
                var m1 = NecCitation.MaxStringLength_690_7A3(42.58, 1000.0, null);
                // Passes null instead of a name array, the non-synthetic counterpart of the
                // factory call used in I3 and M3.
                payload.multiLines.Add(CaptureMultiLine("M1_full_no_synth", m1));

                // M2: inputs present, no rejected, no units.
                var m2 = new NecCitation
                {
                    Article = "NEC 705.12(B)(3)(2)",
                    ShortDescription = "Service busbar 120% rule gate",
                    Formula = "pv_breaker_A + service_A <= 1.2 * busbar_A",
                    Inputs = new Dictionary<string, double>
                    {
                        ["pv_breaker_A"] = 60.0,
                        ["service_A"] = 200.0,
                        ["busbar_A"] = 225.0,
                    },
                    Result = 1.0,
                    Units = null,
                };
                // Result is set to 1.0 by hand, not evaluated; the formula does hold for these
                // inputs, since 60 + 200 = 260 is at most 1.2 * 225 = 270. RejectedAlternatives
                // stays unset, so the capture emits an empty rejected list.
                payload.multiLines.Add(CaptureMultiLine("M2_no_alts_no_units", m2));

                // M3: synthetic inputs.
                var m3 = NecCitation.MaxSystemVoltage_690_7A3(40.0, -0.003, -10.0, 1000.0,
                    new[] { "beta_oc", "T_min" });
                payload.multiLines.Add(CaptureMultiLine("M3_synthetic_warning", m3));

                // M4: empty Inputs.
                var m4 = new NecCitation
                {
                    Article = "Industry NREL",
                    ShortDescription = "DC voltage drop sentinel",
                    Formula = "VD% = 0 (no circuit)",
                    Inputs = new Dictionary<string, double>(),
                    Result = 0.0,
                    Units = "% (3% recommended max)",
                };
                // Inputs is an empty dictionary rather than null, so the capture loop runs zero
                // times and the renderer sees a present but empty input set.
                payload.multiLines.Add(CaptureMultiLine("M4_empty_inputs", m4));

                // Section 3: Fmt(double) chars. Track "G6" formatting at common
                // boundaries. I5.
                var probes = new[] { 60.0, 25.5, 1.5625, 0.333333, 100.0, -0.003, 0.0, 1.25 };
                // Each value is stored with its G6 string; for example 100.0 becomes "100" and
                // -0.003 stays "-0.003", and the invariant culture keeps '.' as the decimal
                // separator whatever the machine locale.
                foreach (var v in probes)
                {
                    payload.fmtProbes.Add(new FmtProbe
                    {
                        value = v,
                        csharpFmt = v.ToString("G6", CultureInfo.InvariantCulture),
                    });
                }

                // Serialize
                var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // The file name is fixed, so each run overwrites the previous output in the
                // current user's temp path.
                var outPath = Path.Combine(Path.GetTempPath(), "leafcitation_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    // Counts come from the lists just serialized: 4 one-liners, 4 multi-lines and
                    // 8 format probes.
                    ed.WriteMessage(
                        "\nLEAFCITATIONDEMO: emitted " + payload.oneLiners.Count + " one-liner + " +
                        payload.multiLines.Count + " multi-line + " + payload.fmtProbes.Count +
                        " Fmt() probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1-I4 ToOneLiner / I5 Fmt G6 / I6 CRLF / I7 em-dash / I8 Inputs rows / I9 Result line / I10 conditional Rejected / I11 rejected row format / I12 Source line / I13 SYNTHETIC trailing warning / I14 py reimpl.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is shown; the exception is not rethrown to AutoCAD.
                if (ed != null) ed.WriteMessage("\nLEAFCITATIONDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a citation into a OneLinerProbe. Null Inputs, RejectedAlternatives and
        /// SyntheticInputNames all become empty lists, so for those three the JSON does not tell
        /// null from empty. The output property is assigned last, after every field read.
        /// </summary>
        private static OneLinerProbe CaptureOneLiner(string label, NecCitation c)
        {
            var inputs = new List<KeyValueDto>();
            // Each dictionary entry becomes a Key/Value object, in the dictionary's enumeration
            // order.
            if (c.Inputs != null)
                foreach (var kv in c.Inputs)
                    inputs.Add(new KeyValueDto { Key = kv.Key, Value = kv.Value });
            var rejected = new List<RejectedDto>();
            if (c.RejectedAlternatives != null)
                foreach (var r in c.RejectedAlternatives)
                    rejected.Add(new RejectedDto
                    {
                        description = r.Description,
                        wouldHaveResultedIn = r.WouldHaveResultedIn,
                        whyRejected = r.WhyRejected,
                    });
            return new OneLinerProbe
            {
                label = label,
                article = c.Article,
                shortDescription = c.ShortDescription,
                formula = c.Formula,
                result = c.Result,
                units = c.Units,
                sourceUrl = c.SourceUrl,
                inputs = inputs,
                rejected = rejected,
                hasSyntheticInputs = c.HasSyntheticInputs,
                syntheticInputNames = c.SyntheticInputNames != null
                    ? new List<string>(c.SyntheticInputNames)
                    : new List<string>(),
                output = c.ToOneLiner(),
            };
        }

        /// <summary>
        /// Mirrors CaptureOneLiner but calls ToMultiLine and stores inputs as Item1/Item2 pairs
        /// instead of Key/Value, so the two sections use different JSON field names for the same
        /// data.
        /// </summary>
        private static MultiLineProbe CaptureMultiLine(string label, NecCitation c)
        {
            var inputs = new List<KeyValuePairDto>();
            if (c.Inputs != null)
                foreach (var kv in c.Inputs)
                    inputs.Add(new KeyValuePairDto { Item1 = kv.Key, Item2 = kv.Value });
            var rejected = new List<RejectedDto>();
            if (c.RejectedAlternatives != null)
                foreach (var r in c.RejectedAlternatives)
                    rejected.Add(new RejectedDto
                    {
                        description = r.Description,
                        wouldHaveResultedIn = r.WouldHaveResultedIn,
                        whyRejected = r.WhyRejected,
                    });
            return new MultiLineProbe
            {
                label = label,
                article = c.Article,
                shortDescription = c.ShortDescription,
                formula = c.Formula,
                result = c.Result,
                units = c.Units,
                sourceUrl = c.SourceUrl,
                inputs = inputs,
                rejected = rejected,
                hasSyntheticInputs = c.HasSyntheticInputs,
                syntheticInputNames = c.SyntheticInputNames != null
                    ? new List<string>(c.SyntheticInputNames)
                    : new List<string>(),
                output = c.ToMultiLine(),
            };
        }

        /// <summary>
        /// Root JSON object; property names are written as declared, so the keys are oneLiners,
        /// multiLines and fmtProbes.
        /// </summary>
        private class Payload
        {
            public List<OneLinerProbe> oneLiners { get; set; }
            public List<MultiLineProbe> multiLines { get; set; }
            public List<FmtProbe> fmtProbes { get; set; }
        }
        /// <summary>
        /// One entry per ToOneLiner case: the label, the citation's copied fields and, in output,
        /// the rendered string.
        /// </summary>
        private class OneLinerProbe
        {
            public string label { get; set; }
            public string article { get; set; }
            public string shortDescription { get; set; }
            public string formula { get; set; }
            public double result { get; set; }
            public string units { get; set; }
            public string sourceUrl { get; set; }
            public List<KeyValueDto> inputs { get; set; }
            public List<RejectedDto> rejected { get; set; }
            public bool hasSyntheticInputs { get; set; }
            public List<string> syntheticInputNames { get; set; }
            public string output { get; set; }
        }
        private class MultiLineProbe
        {
            public string label { get; set; }
            public string article { get; set; }
            public string shortDescription { get; set; }
            public string formula { get; set; }
            public double result { get; set; }
            public string units { get; set; }
            public string sourceUrl { get; set; }
            public List<KeyValuePairDto> inputs { get; set; }
            public List<RejectedDto> rejected { get; set; }
            public bool hasSyntheticInputs { get; set; }
            public List<string> syntheticInputNames { get; set; }
            public string output { get; set; }
        }
        private class KeyValueDto { public string Key { get; set; } public double Value { get; set; } }
        private class KeyValuePairDto { public string Item1 { get; set; } public double Item2 { get; set; } }
        /// <summary>
        /// Shared by both probe kinds; the lowercase property names become the JSON keys.
        /// </summary>
        private class RejectedDto
        {
            public string description { get; set; }
            public double wouldHaveResultedIn { get; set; }
            public string whyRejected { get; set; }
        }
        /// <summary>
        /// Pairs a raw double with its G6 invariant-culture string.
        /// </summary>
        private class FmtProbe { public double value { get; set; } public string csharpFmt { get; set; } }
    }
}
