/*
 * Feeds ErrorLogger.LogAndSummarize a null exception and ten exceptions with edge-case messages
 * (empty, line breaks, tabs, control characters, whitespace-only, 200 and 205 characters, accented
 * text). It records each returned summary and writes the records as indented JSON to
 * leaferrlogfmt_probes.json under TEMP. Each call is tagged with a context made of the command
 * name plus the probe name, while the record stores only the probe name.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Diagnostics;
using Newtonsoft.Json;

namespace ObteVio
{
    public class ErrLogFmtDemoCommand
    {
        [CommandMethod("LEAFERRLOGFMTDEMO")]
        public void LeafErrLogFmtDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // The message argument is unused for this case; isNull true makes AddProbe pass a
                // null exception and record input_message as null.
                AddProbe(probes, "null_exception", null, true);
                AddProbe(probes, "simple", "Oops");
                AddProbe(probes, "empty_message", "");
                AddProbe(probes, "newline_message", "line1\nline2");
                AddProbe(probes, "carriage_return", "line1\rline2");
                AddProbe(probes, "tab_message", "col1\tcol2");
                AddProbe(probes, "control_chars", "a\x01b\x02c");
                AddProbe(probes, "whitespace_only", "\r\n\t");
                AddProbe(probes, "exactly_200_chars", new string('x', 200));
                AddProbe(probes, "truncated_205", new string('X', 205));
                AddProbe(probes, "unicode_preserved", "café naïve");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leaferrlogfmt_probes.json"
                );
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFERRLOGFMTDEMO: emitted {probes.Count} ErrorLogger.LogAndSummarize probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1-I14 (count/order/Summary byte-exact/Sanitize byte-exact) + S1 \\nError: prefix / S2 em-dash suffix / S3 em-dash count / S4 length<=201 / S5 null phrase.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFERRLOGFMTDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, string message, bool isNull = false)
        {
            string actual;
            if (isNull)
            {
                actual = ErrorLogger.LogAndSummarize(null, $"LEAFERRLOGFMTDEMO/{name}");
            }
            else
            {
                // Each probe wraps the message in a fresh Exception that is never thrown, so it
                // carries no stack trace.
                actual = ErrorLogger.LogAndSummarize(new Exception(message), $"LEAFERRLOGFMTDEMO/{name}");
            }

            string sanitized = null;
            // Only a summary with exactly this prefix and suffix yields expected_sanitized; any
            // other shape, and the null case, leaves it null.
            if (!isNull && actual.StartsWith("\nError: ") && actual.EndsWith(" - details in %TEMP%\\branch-error.log"))
            {
                // Cuts the 8-character prefix and the 37-character suffix; for a summary of
                // "\nError: Oops" plus the suffix, length 49, this is Substring(8, 4), which gives
                // "Oops".
                sanitized = actual.Substring(
                    "\nError: ".Length,
                    actual.Length - "\nError: ".Length - " - details in %TEMP%\\branch-error.log".Length);
            }

            probes.Add(new
            {
                name = name,
                context = name,
                input_null = isNull,
                input_message = isNull ? null : message,
                expected_sanitized = sanitized,
                expected_summary = actual
            });
        }
    }
}
