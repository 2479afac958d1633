/*
 * Feeds a fixed set of exception messages, plus one null exception, through
 * ErrorLogger.LogAndSummarize. It records each returned summary and, when the summary has the
 * expected prefix and suffix, the text between them. All records are then written as indented JSON
 * to leaferrlogfmt_probes.json under TEMP. AddProbe has no try block, so an exception from
 * LogAndSummarize ends the run in the outer catch before any file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Diagnostics;

namespace ObteVio
{
    /// <summary>
    /// Demonstration command.
    /// Drives ErrorLogger.LogAndSummarize with a shared set of deterministic
    /// exception inputs and emits a JSON pinning document that the Python
    /// reimplementation harness compares byte-exactly.
    /// </summary>
    public class ErrLogFmtDemoCommand
    {
        [CommandMethod("LEAFERRLOGFMTDEMO")]
        public void LeafErrLogFmtDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();
                // isNull makes AddProbe hand LogAndSummarize a null exception rather than an
                // Exception whose message is null.
                AddProbe(probes, "null_exception", null, isNull: true);
                AddProbe(probes, "simple", "Oops");
                AddProbe(probes, "empty_message", "");
                AddProbe(probes, "newline_message", "line1\nline2");
                AddProbe(probes, "carriage_return", "line1\rline2");
                AddProbe(probes, "tab_message", "col1\tcol2");
                AddProbe(probes, "control_chars", "a\u0001b\u0002c");
                AddProbe(probes, "whitespace_only", "\r\n\t");
                // The 200- and 205-character messages exercise long-message handling; the recorded
                // summary shows what LogAndSummarize keeps of each.
                AddProbe(probes, "exactly_200_chars", new string('x', 200));
                AddProbe(probes, "truncated_205", new string('X', 205));
                AddProbe(probes, "unicode_preserved", "café naïve");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leaferrlogfmt_probes.json");
                File.WriteAllText(outFile, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFERRLOGFMTDEMO: emitted " + probes.Count + " ErrorLogger.LogAndSummarize probes to " + outFile);
                    ed.WriteMessage("\n  Invariants: I1-I14 (count/order/Summary byte-exact/Sanitize byte-exact) + S1 \\nError: prefix / S2 em-dash suffix / S3 em-dash count / S4 length<=201 / S5 null phrase.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFERRLOGFMTDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, string message, bool isNull = false)
        {
            // Drive LogAndSummarize; capture the returned Summary.
            string summary = ErrorLogger.LogAndSummarize(isNull ? null : new Exception(message), "LEAFERRLOGFMTDEMO/" + name);

            // Also capture the bounded message portion (between "\nError: " and " - details").
            string sanitizedMessage = null;
            // For the null probe, or for a summary lacking either marker, sanitizedMessage stays
            // null.
            if (!isNull && summary.StartsWith("\nError: ") && summary.EndsWith(" - details in %TEMP%\\branch-error.log"))
            {
                // The prefix is 8 characters and the suffix 37, so a 49-character summary wrapped
                // around "Oops" gives Substring(8, 4), which is "Oops".
                sanitizedMessage = summary.Substring("\nError: ".Length, summary.Length - "\nError: ".Length - " - details in %TEMP%\\branch-error.log".Length);
            }

            probes.Add(new
            {
                name,
                tag = name,
                isNull,
                inputMessage = isNull ? (string)null : message,
                sanitizedMessage,
                summary, // LogAndSummarize's in-process return value
            });
        }
    }
}
