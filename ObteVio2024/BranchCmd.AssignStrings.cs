/*
 * Picks how strings are assigned to inverter-type blocks in the open drawing, then runs manual,
 * pattern-based or legacy cloud automatic assignment. AssignStringsCmd refreshes the inverter and
 * L2 collector lists and builds a block label from their counts for prompts. It then locks the
 * document and asks for Auto or Manual unless forceCloudAuto is set, and calls one assignment
 * routine. Any exception is written to the command line and reported to telemetry instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using Test1.Telemetry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using System.Drawing.Drawing2D;
using System.Media;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using System.Windows.Forms;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;
using Stringer;
using ObteVio.Core;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        private async Task AssignStringsCmd(bool forceCloudAuto)
        {
            // Replaced with a fresh instance on every run, so nothing carries over from an earlier
            // assignment.
            mDrawingProperties = new DrawingProperties();
            int defaultStringsPerInverter = GetDefaultStringsPerInverter();
            // Fills the global inverter and L2 collector lists that the counts below read; if the
            // handler is null the call is skipped, and the counts come from whatever the lists
            // already hold, or 0 when they are null.
            App.gDocumentEventHandler?.GetAllInverters(mDoc);
            int inverterCount = App.gInverterList?.Count ?? 0;
            int l2CollectorCount = App.gL2CollectorList?.Count ?? 0;
            string blockTypeLabel;
            if (mSettings.UseL2Collectors)
            {
                // Example: 3 inverters and 2 L2 collectors give "L1/L2 collector"; 0 and 2 give
                // "central inverter"; 3 and 0 give "combiner box" even when UseCombinerBox is off;
                // only with neither present does the UseCombinerBox setting decide.
                blockTypeLabel = ((inverterCount > 0 && l2CollectorCount > 0) ? "L1/L2 collector" : ((l2CollectorCount > 0) ? "central inverter" : ((inverterCount > 0) ? "combiner box" : (mSettings.UseCombinerBox ? "combiner box" : "inverter"))));
            }
            else
            {
                blockTypeLabel = (mSettings.UseCombinerBox ? "combiner box" : "inverter");
            }

            // The lock stays held for the whole selected routine, including the awaited assignment
            // calls.
            using (mDoc.LockDocument())
            {
                try
                {
                    bool useAuto = true;
                    // With forceCloudAuto the prompt is skipped and useAuto stays true, and since
                    // the pattern branch also requires !forceCloudAuto, control always reaches
                    // AssignStringsAuto.
                    if (!forceCloudAuto)
                    {
                        try
                        {
                            ObteVio.AssignModeChoice assignModeChoice = ObteVio.AssignModeDialog.Prompt(blockTypeLabel);
                            if (assignModeChoice == ObteVio.AssignModeChoice.Cancelled)
                            {
                                return;
                            }
                            useAuto = assignModeChoice == ObteVio.AssignModeChoice.Auto;
                        }
                        catch (System.Exception ex)
                        {
                            // A failing dialog does not end the command; the same choice is asked
                            // on the command line instead.
                            mWriter.WriteMessage("\nAssign mode dialog failed (" + ex.Message + "), falling back to command-line prompt.");
                            KeywordPromptOptions keywordPromptOptions = new KeywordPromptOptions
                            {
                                Message = "\nAssign strings to " + blockTypeLabel + "s [Auto/Manual] <Auto>: "
                            };
                            keywordPromptOptions.Keywords.Add("Auto");
                            keywordPromptOptions.Keywords.Add("Manual");
                            keywordPromptOptions.DefaultKeyword = "Auto";
                            keywordPromptOptions.AllowNone = true;
                            KeywordPromptResult keywordPromptResult = mPrompt.GetKeywords(keywordPromptOptions);
                            if (keywordPromptResult.Status == PromptResultStatus.Cancel)
                            {
                                return;
                            }
                            // Pressing Enter without a keyword returns None, which is treated as
                            // Auto to match the default keyword.
                            useAuto = keywordPromptResult.Status == PromptResultStatus.None || (keywordPromptResult.Status == PromptResultStatus.OK && keywordPromptResult.StringResult == "Auto");
                        }
                    }

                    if (!useAuto)
                    {
                        AssignStringsManual(defaultStringsPerInverter, blockTypeLabel);
                    }
                    else if (!forceCloudAuto && ObteVio.Properties.Settings.Default.UsePatternStringAssignment)
                    {
                        // Times only the preparation step; when TryPrepareAssignStringsAuto
                        // returns false, no timing is printed and no assignment runs.
                        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        List<Cable> cables;
                        List<Inverter> inverters;
                        if (TryPrepareAssignStringsAuto(blockTypeLabel, out cables, out inverters))
                        {
                            stopwatch.Stop();
                            mWriter.WriteMessage($"\n[AssignStringsPerf] prep {stopwatch.ElapsedMilliseconds}ms");
                            await AssignStringsPattern(cables, inverters);
                        }
                    }
                    else
                    {
                        if (forceCloudAuto)
                        {
                            mWriter.WriteMessage("\nLEAFASSIGNSTRINGSCLOUD: using legacy cloud string assignment.");
                        }
                        // Reached when Auto is chosen and the pattern setting is off, or whenever
                        // forceCloudAuto is set.
                        await AssignStringsAuto(defaultStringsPerInverter, blockTypeLabel);
                    }
                }
                catch (System.Exception ex2)
                {
                    // Both the dialog-path failures not caught above and failures inside any
                    // assignment routine end here.
                    mWriter.WriteMessage("\nException in AssignStrings: " + ex2.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex2, "BranchCmd.AssignStrings");
                }
            }
        }
    }
}
