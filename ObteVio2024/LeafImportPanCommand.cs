using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// <c>LEAFIMPORTPAN</c> — parse a vendor <c>.pan</c> file. The command
    /// writes a one-line summary of the parsed identity, electrical, and
    /// thermal fields to the AutoCAD command line.
    ///
    /// <para>
    /// The command is parse-only: the pipeline
    /// (<c>PanFileParser.ParseFile</c> → <c>PVModule</c> → summary print)
    /// runs, but no import-confirm dialog is shown and nothing is written
    /// to the database.
    /// </para>
    ///
    /// <para>
    /// Telemetry surface: <c>BeginCommandScope("LEAFIMPORTPAN")</c> for the
    /// command dispatch event, with <c>command_status</c> tagged
    /// <c>Succeeded</c> / <c>Failed</c> / <c>Cancelled</c>. Parse-time
    /// failures are caught and surfaced as a single error line rather than
    /// crashing the document.
    /// </para>
    /// </summary>
    public class LeafImportPanCommand
    {
        /// <summary>
        /// AutoCAD entry point. Wrapped in the standard LEAF command-scope
        /// and try/catch boilerplate. The actual pipeline lives in
        /// <see cref="ProcessPath"/> so it can be used without
        /// launching the command (and without the AutoCAD editor).
        /// </summary>
        [CommandMethod("LEAFIMPORTPAN")]
        public void LeafImportPanCmd()
        {
            // With no active document there is no editor to prompt or print to, so the command
            // exits before opening a telemetry scope and records nothing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFIMPORTPAN"))
            {
                try
                {
                    // Prompt for the .pan path; the user types or pastes
                    // the file path directly.
                    PromptStringOptions pso = new PromptStringOptions("\n.pan file path: ")
                    {
                        AllowSpaces = true
                    };
                    // AllowSpaces is needed because Windows paths often contain spaces; without it
                    // the space bar would end the prompt early.
                    PromptResult pr = ed.GetString(pso);
                    if (pr.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\nLEAFIMPORTPAN cancelled.");
                        Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "command_status", "Cancelled" }
                        });
                        return;
                    }
                    // Trimming comes before the quote check, so a pasted path with spaces around
                    // its quotes still gets its quotes removed.
                    string rawPath = (pr.StringResult ?? string.Empty).Trim();
                    // Strip surrounding quotes if the user pasted a quoted path.
                    if (rawPath.Length > 1 && rawPath[0] == '"' && rawPath[rawPath.Length - 1] == '"')
                    {
                        // The length guard stops a lone '"' from counting as both the opening and
                        // the closing quote; a path of two quotes becomes empty and fails the next
                        // check.
                        rawPath = rawPath.Substring(1, rawPath.Length - 2);
                    }
                    if (string.IsNullOrWhiteSpace(rawPath))
                    {
                        ed.WriteMessage("\nLEAFIMPORTPAN error: no path supplied.");
                        Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "command_status", "Failed" }
                        });
                        return;
                    }
                    // The existence check is repeated in ProcessPath; this one reports a friendly
                    // message and a Failed event instead of raising an exception.
                    if (!File.Exists(rawPath))
                    {
                        ed.WriteMessage("\nLEAFIMPORTPAN error: file not found: " + rawPath);
                        Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "command_status", "Failed" }
                        });
                        return;
                    }

                    // Parse errors get their own catch so a bad file is reported as Failed without
                    // calling TrackException; only unexpected errors reach the outer catch.
                    PanFileParser.ParseResult result;
                    try
                    {
                        result = ProcessPath(rawPath);
                    }
                    catch (Exception parseEx)
                    {
                        ed.WriteMessage("\nLEAFIMPORTPAN error: " + parseEx.Message);
                        Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "command_status", "Failed" }
                        });
                        return;
                    }

                    // Parse-and-summarise only.
                    ed.WriteMessage("\n" + FormatSummary(result));
                    // Warnings do not make the command fail; the command is still tracked as
                    // Succeeded, with the warning count attached.
                    if (result.Warnings.Count > 0)
                    {
                        foreach (string warning in result.Warnings)
                        {
                            ed.WriteMessage("\n  warning: " + warning);
                        }
                    }
                    ed.WriteMessage("\nLEAFIMPORTPAN: import-confirm dialog + DB write deferred to B2.2.");

                    Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "warning_count", (result.Warnings?.Count ?? 0).ToString() },
                    });
                }
                catch (Exception ex)
                {
                    // The outer catch logs both a Failed status event and the exception itself, so
                    // every path through the command sends exactly one status event.
                    ed?.WriteMessage("\nLEAFIMPORTPAN error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFIMPORTPAN", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    Telemetry.TrackException(ex, "LeafImportPanCommand.LeafImportPanCmd");
                }
            }
        }

        /// <summary>
        /// Pipeline: parse a <c>.pan</c> file and return the
        /// structured <see cref="PanFileParser.ParseResult"/>. Separated
        /// from <see cref="LeafImportPanCmd"/> so the parse path can run
        /// without an AutoCAD editor or a command-line prompt.
        /// </summary>
        /// <param name="path">Absolute path to a <c>.pan</c> file.</param>
        public static PanFileParser.ParseResult ProcessPath(string path)
        {
            // These checks let callers without an editor get clear argument or file errors before
            // the parser runs.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("path is null or empty", nameof(path));
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("PAN file not found", path);
            }
            return PanFileParser.ParseFile(path);
        }

        /// <summary>
        /// Format a parse result as a short single-line summary suitable
        /// for the AutoCAD command-line print path. Includes the
        /// manufacturer + model identity, total Pmax, count of recognised
        /// fields, and count of warnings.
        /// </summary>
        public static string FormatSummary(PanFileParser.ParseResult result)
        {
            if (result == null)
            {
                return "LEAFIMPORTPAN: <null result>";
            }
            PVModule module = result.Module;
            // Both manufacturer and model must be present; if either is blank the line shows "<no
            // identity>" instead of a half-filled name.
            string identity = string.IsNullOrWhiteSpace(module?.Manufacturer) || string.IsNullOrWhiteSpace(module?.Model)
                ? "<no identity>"
                : ($"{module.Manufacturer} {module.Model}");
            // A missing module prints as Pmax=0. The format "0.##" drops trailing zeros, so 405.5
            // prints as "405.5" and 400 prints as "400".
            double pmax = module?.Pmax ?? 0.0;
            int recognised = result.RecognisedTags?.Count ?? 0;
            int warnings = result.Warnings?.Count ?? 0;
            return $"LEAFIMPORTPAN parsed: {identity} | Pmax={pmax:0.##} W | " +
                   $"{recognised} field(s) recognised | {warnings} warning(s)";
        }
    }
}
