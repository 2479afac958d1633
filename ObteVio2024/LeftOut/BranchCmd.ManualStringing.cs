/*
 * Runs a manual string solve on a selected panel matrix and draws the result, and also holds
 * helpers for building the matrix, finding panels already in strings and hiding them for a while.
 * SolveManualStringAsync first checks the panel count and works out string sizes and counts, which
 * it stores in mMatrixJsonInput. It then serializes and pads the matrix and passes it to the local
 * solver. Any local failure, empty answer, unreadable answer or unstrung panel hands the solve to
 * SolveWithCloudAPI instead. A complete local answer has its padding stripped, is stored in
 * mMatrixJsonSolved, and is drawn by DrawSolvedString together with mMatrixJsonInput.Modify. The
 * outputs of GetPanelToStringMap, GetAssignedPanelObjectIds and FreezeAssignedPanels feed the next
 * helper in turn, ending in RestorePanelLayers, all within one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using BranchCmdCore = ObteVio.BranchCmd.Core;
using Leaf.Branch.Drawing;
using Leaf.Branch.Placement;
using Leaf.Branch.Commands;
using Leaf.Branch.Models;
using Leaf.Branch.Analysis;
using Leaf.Branch.MultiString;
using Leaf.Branch.CloudSolver;
using Leaf.Branch.Telemetry;
using Leaf.Branch.Backup;
using Leaf.Branch.Utilities;
using Leaf.Hardware.Services;
using Leaf.Branch.BridgeConnections;
using System.IO;
using Leaf.Commands.Core;
namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// The order of steps matters, because the solver receives only the JSON: Sequences and
        /// Modify must be filled in before serialization. The method returns early with a message
        /// box when there are no selected panels, no string length or no usable combination, or
        /// when the user cancels. Every solver failure path hands off to SolveWithCloudAPI with the
        /// same panel count, target length and mode instead of reporting an error. useSingleString
        /// makes the whole selection one string; otherwise the target is
        /// mSettings.NumPanelsInSequence.
        /// </summary>
        private async Task SolveManualStringAsync(bool useSingleString)
        {
            string json = null;

            try
            {
                // RegisterApp is called on mDb before any check, so it runs even on the
                // early-return paths below.
                RegisterApp(mDb);

                // Only panels with Code 1 count as selected; other codes stay in the matrix and
                // still reach the solver inside the serialized JSON.
                int totalPanelsSelected = mMatrixJsonInput.Rows.SelectMany(r => r.Panels).Count(p => p.Code == 1);
                if (totalPanelsSelected == 0)
                {
                    MessageBox.Show("No valid panels found in the matrix.", "Branch - Invalid Input",
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // In single-string mode the target equals the selection, e.g. 42 selected panels
                // give a target of 42, which also makes the remainder checks below come out as
                // zero.
                int targetStringLen = useSingleString
                    ? totalPanelsSelected
                    : mSettings.NumPanelsInSequence;

                // A zero or negative length can only come from the settings path, because
                // totalPanelsSelected is already known to be positive here.
                if (targetStringLen <= 0)
                {
                    MessageBox.Show(
                        "String length (modules per string) is not set. " +
                        "Run Hardware Setup to set it, then solve again.",
                        "Branch - String Length Not Set",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The result is read by position: index 0 holds the smaller and larger string
                // sizes, and index 1 holds the matching string counts.
                var stringCombinations = BranchCmdCore.StringComboCalculator.StringComboFunc(targetStringLen, totalPanelsSelected);

                // Guards the four indexed reads below; a null result, or either inner list with
                // fewer than two items, would otherwise throw out of range.
                if (stringCombinations == null || stringCombinations.Count < 2 ||
                    stringCombinations[0].Count < 2 || stringCombinations[1].Count < 2)
                {
                    MessageBox.Show("Failed to calculate string combinations.", "Branch - Calculation Error",
                                  MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // These four values are unpacked once and reused for the warning text, the
                // Sequences list and the telemetry string_count, which is smallerStringCount plus
                // largerStringCount.
                int smallerStringSize = stringCombinations[0][0];
                int largerStringSize = stringCombinations[0][1];
                int smallerStringCount = stringCombinations[1][0];
                int largerStringCount = stringCombinations[1][1];

                // Check if panel count can't be divided into valid strings at all
                if (smallerStringSize == 0 && smallerStringCount == 0)
                {
                    // Worked example: 42 panels with a target of 10 give a remainder of 2, so the
                    // message suggests removing 2 or adding 8 to reach 40 or 50.
                    int remainder = totalPanelsSelected % targetStringLen;
                    int panelsToRemove = remainder;
                    int panelsNeeded = targetStringLen - remainder;

                    string message =
                        $"Cannot create valid strings from {totalPanelsSelected} panels with target length {targetStringLen}.\n\n" +
                        $"Please add {panelsNeeded} or remove {panelsToRemove} panels to create even strings.";

                    MessageBox.Show(message, "MultiString - Invalid Panel Count",
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    mWriter.WriteMessage("\nMultiString cancelled - invalid panel count.");
                    return;
                }

                // Check if panel count divides evenly into strings (for MultiString mode)
                if (!useSingleString)
                {
                    // Single-string mode skips this check because the target equals the total, so
                    // its remainder is always zero.
                    int remainder = totalPanelsSelected % targetStringLen;

                    if (remainder != 0)
                    {
                        // Panel count doesn't divide evenly, warn the user
                        int panelsToRemove = remainder;
                        int panelsNeeded = targetStringLen - remainder;

                        string stringsMessage;
                        // A zero larger count means only one string size will be built, so the
                        // second clause is left out of the text.
                        if (largerStringCount == 0)
                        {
                            stringsMessage = $"{smallerStringCount} string(s) of {smallerStringSize} panels";
                        }
                        else
                        {
                            stringsMessage = $"{smallerStringCount} string(s) of {smallerStringSize} panels " +
                                           $"and {largerStringCount} string(s) of {largerStringSize} panels";
                        }

                        string message =
                            $"Your selection of {totalPanelsSelected} panels does not divide evenly into strings of {targetStringLen}.\n\n" +
                            $"Recommendation: Remove {panelsToRemove} or add {panelsNeeded} panels.\n\n" +
                            $"If you proceed, the following strings will be created:\n{stringsMessage}";

                        // OK goes ahead with the uneven split from StringComboFunc; only Cancel
                        // stops the command.
                        var result = MessageBox.Show(message, "MultiString - Uneven Panel Count",
                                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

                        if (result == DialogResult.Cancel)
                        {
                            mWriter.WriteMessage("\nMultiString cancelled by user.");
                            return;
                        }
                    }
                }

                // The four values go in this fixed order: smaller size, larger size, smaller
                // count, larger count.
                mMatrixJsonInput.Sequences = new List<int> { smallerStringSize, largerStringSize, smallerStringCount, largerStringCount };
                // mPanelsInSequence and mTotalPanels are set before calculatePlusMinus is called,
                // and Modify is built from mModifyPlus and mModifyMinus only after that call, so
                // keep these steps in this order.
                mPanelsInSequence = targetStringLen;
                mTotalPanels = totalPanelsSelected;
                calculatePlusMinus();
                mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };

                try
                {
                    // Serialization happens before the progress dialog opens, so this fallback
                    // path needs no ProgressHelper.Close.
                    json = Newtonsoft.Json.JsonConvert.SerializeObject(mMatrixJsonInput);
                }
                catch (Exception jsonEx)
                {
                    mWriter.WriteMessage($"\n*** JSON serialization failed: {jsonEx.Message}");
                    mWriter.WriteMessage("\nFalling back to cloud API...");
                    await SolveWithCloudAPI(totalPanelsSelected, targetStringLen, useSingleString);
                    return;
                }

                // The text is parsed again into a JObject so PadMatrixJsonForSolver can edit it in
                // place. The padded text goes to the solver, while json keeps the unpadded form
                // used for telemetry sizes and the diagnostic dump.
                var inputObj = Newtonsoft.Json.Linq.JObject.Parse(json);
                PadMatrixJsonForSolver(inputObj);
                string solverJson = inputObj.ToString();
                string jsonResponse = "";

                mWriter.WriteMessage($"\nAttempting to solve string with {totalPanelsSelected} panels using local solver...");
                ProgressHelper.Show($"Solving string ({totalPanelsSelected} panels)...");

                // Set by either catch below; an empty response that comes without an exception is
                // detected separately after the try.
                bool fallbackToCloud = false;

                // Telemetry: Track solve start
                string drawingNameStart = System.IO.Path.GetFileName(mDb.Filename ?? "Unknown");
                // UTC start time used for duration_ms in both the success and the failure
                // telemetry.
                DateTime solveStartTime = DateTime.UtcNow;

                try
                {
                    // The response is dumped only if the request dump finished, so a debug session
                    // that only partly started is never asked for a response.
                    bool singleStringDebugCaptureStarted = false;
                    // Debug capture applies to single-string mode only. Each capture step swallows
                    // its own errors, so a debugging failure cannot stop the solve.
                    if (useSingleString && SolverDebugHelper.Enabled)
                    {
                        try
                        {
                            SolverDebugHelper.LogMessage = message => mWriter.WriteMessage(message);
                            SolverDebugHelper.StartSession();
                            SolverDebugHelper.DumpRequest("local", "singlestring", solverJson);
                            singleStringDebugCaptureStarted = true;
                        }
                        catch
                        {
                            try { mWriter.WriteMessage("\n[SOLVER DEBUG] SINGLESTRING request capture failed."); }
                            catch { }
                        }
                    }

                    // The timeout is 120000 ms, matching the 120 seconds in the timeout message. A
                    // TimeoutException lands in the first catch and any other exception in the
                    // second.
                    jsonResponse = RunRalreLio(solverJson, 120000);

                    if (singleStringDebugCaptureStarted)
                    {
                        try { SolverDebugHelper.DumpResponse("local", "singlestring", jsonResponse); }
                        catch
                        {
                            try { mWriter.WriteMessage("\n[SOLVER DEBUG] SINGLESTRING response capture failed."); }
                            catch { }
                        }
                    }

                    // Telemetry: Track successful solve
                    TimeSpan solveDuration = DateTime.UtcNow - solveStartTime;
                    // Reached only when RunRalreLio returned without throwing; an empty response
                    // is still logged here as success before the empty check below sends it to the
                    // cloud.
                    Test1.Telemetry.Telemetry.TrackEvent("SolveManualLocal", new Dictionary<string, string>
                    {
                        { "command", useSingleString ? "SingleString" : "MultiString" },  // e.g., 'SingleString' or 'MultiString'
                        { "drawing_name", drawingNameStart },               // e.g., 'Project_Layout.dwg'
                        { "payload_count", "1" },                           // Always 1 for single solve
                        { "panel_count", totalPanelsSelected.ToString() },  // e.g., '42'
                        { "string_count", (smallerStringCount + largerStringCount).ToString() }, // e.g., '3'
                        { "payload_size_bytes", json.Length.ToString() },   // e.g., '1024'
                        { "duration_ms", solveDuration.TotalMilliseconds.ToString("F0") }, // e.g., '1500'
                        { "mode", useSingleString ? "single" : "multi" },   // e.g., 'single' or 'multi'
                        { "solve_status", "success" },                      // Always 'success' in this branch
                        { "installation_type", mSettings.InstallationDesign }, // e.g., 'DualPortrait'
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() } // e.g., '1.1.4.1'
                    });

                    mWriter.WriteMessage("\nLocal solver completed successfully");
                }
                catch (TimeoutException timeoutEx)
                {
                    // Telemetry: Track timeout
                    TimeSpan solveDuration = DateTime.UtcNow - solveStartTime;
                    mWriter.WriteMessage("\n*** Local solver timed out after 120 seconds");

                    // Track as exception for linking
                    string correlationIdTimeout = "BranchCmd.SingleOrMultiString.LocalSolver.Timeout";
                    // Only the panel count and the unpadded JSON length go with the exception; the
                    // fuller breakdown goes in the failure event that follows.
                    var exceptionPropsTimeout = new Dictionary<string, string>
                    {
                        { "panel_count", totalPanelsSelected.ToString() }, // e.g., '42'
                        { "json_length", json.Length.ToString() }          // e.g., '2048'
                    };
                    Test1.Telemetry.Telemetry.TrackException(timeoutEx, correlationIdTimeout, exceptionPropsTimeout);

                    // Track failure event
                    Test1.Telemetry.Telemetry.TrackEvent("SolveManualLocalFailed", new Dictionary<string, string>
                    {
                        { "command", useSingleString ? "SingleString" : "MultiString" },  // e.g., 'SingleString'
                        { "drawing_name", drawingNameStart },               // e.g., 'Project_Layout.dwg'
                        { "panel_count", totalPanelsSelected.ToString() },  // e.g., '42'
                        { "string_count", (smallerStringCount + largerStringCount).ToString() }, // e.g., '3'
                        { "payload_size_bytes", json.Length.ToString() },   // e.g., '1024'
                        { "duration_ms", solveDuration.TotalMilliseconds.ToString("F0") }, // e.g., '5000'
                        { "mode", useSingleString ? "single" : "multi" },   // e.g., 'multi'
                        { "solve_status", "failed" },                       // Always 'failed' in this branch
                        { "error_type", "timeout" },                       // Always 'timeout' here
                        { "installation_type", mSettings.InstallationDesign }, // e.g., 'DualLandscape'
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() } // e.g., '1.1.4.1'
                    });

                    // Timeouts skip the diagnostic dump and the grid check and go straight to the
                    // cloud fallback.
                    fallbackToCloud = true;
                }

                catch (Exception ex)
                {
                    // Telemetry: Track general failure
                    TimeSpan solveDuration = DateTime.UtcNow - solveStartTime;
                    mWriter.WriteMessage($"\n*** Local solver failed: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SingleOrMultiString.LocalSolver");
                    Test1.Telemetry.Telemetry.TrackEvent("SolveManualLocalFailed", new Dictionary<string, string>
                    {
                        { "command", useSingleString ? "SingleString" : "MultiString" },  // e.g., 'SingleString'
                        { "drawing_name", drawingNameStart },               // e.g., 'Project_Layout.dwg'
                        { "panel_count", totalPanelsSelected.ToString() },  // e.g., '42'
                        { "string_count", (smallerStringCount + largerStringCount).ToString() }, // e.g., '3'
                        { "payload_size_bytes", json.Length.ToString() },   // e.g., '1024'
                        { "duration_ms", solveDuration.TotalMilliseconds.ToString("F0") }, // e.g., '1000'
                        { "mode", useSingleString ? "single" : "multi" },   // e.g., 'single'
                        { "solve_status", "failed" },                       // Always 'failed' in this branch
                        { "error_type", ex.GetType().Name },               // e.g., 'NullReferenceException'
                        { "installation_type", mSettings.InstallationDesign }, // e.g., 'DualPortrait'
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() } // e.g., '1.1.4.1'
                    });

                    // Dump failed input JSON to C:\Temp for diagnostics
                    try
                    {
                        // The file name carries local time to the second, so two failures in the
                        // same second share a name and the later write replaces the earlier one;
                        // any IO exception, such as a missing folder, is swallowed.
                        string diagPath = System.IO.Path.Combine(@"C:\Temp",
                            $"failed_solver_input_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                        System.IO.File.WriteAllText(diagPath, json);
                        mWriter.WriteMessage($"\n*** JSON dumped to: {diagPath}");
                    }
                    catch { /* diagnostic only */ }

                    // Grid-split diagnostic: check for checkerboard pattern of valid multi-panel blocks
                    try
                    {
                        int numBlocks;
                        double cellSz;
                        // The C# rules for out parameters mean numBlocks and cellSz are assigned
                        // whenever this returns, so the else branch can read numBlocks even when
                        // no checkerboard was found.
                        if (Leaf.Branch.Utilities.GridSplitHelper.DetectCheckerboardPattern(json, out numBlocks, out cellSz))
                        {
                            double currentTol = mDrawingProperties.Default.AlignmentTolerance;
                            // The recommended tolerance scales the current one by cellSz; e.g. a
                            // tolerance of 0.50 and a cellSz of 3 suggest 1.50.
                            double recommendedTol = currentTol * cellSz;
                            mWriter.WriteMessage(string.Format(
                                "\n*** Panel misalignment detected: {0} disconnected groups found.", numBlocks));
                            mWriter.WriteMessage(string.Format(
                                "\n*** Increase Alignment Tolerance from {0:F2} to {1:F2} in BRANCHOPTIONS and re-select panels.",
                                currentTol, recommendedTol));
                        }
                        else if (numBlocks > 1)
                        {
                            mWriter.WriteMessage(string.Format(
                                "\n*** {0} disconnected panel groups found. Ensure all panels touch orthogonally.", numBlocks));
                        }
                    }
                    catch { /* diagnostic only */ }

                    fallbackToCloud = true;
                }

                if (fallbackToCloud)
                {
                    mWriter.WriteMessage("\nAttempting to solve using cloud API instead...");
                }

                // Three routes reach the cloud here: a timeout, any other solver exception, or a
                // solver that returned null or empty text without throwing. Only the last one
                // prints its own message, because the catches have already printed theirs.
                if (fallbackToCloud || string.IsNullOrEmpty(jsonResponse))
                {
                    if (!fallbackToCloud && string.IsNullOrEmpty(jsonResponse))
                    {
                        mWriter.WriteMessage("\n*** Local solver returned empty result ***");
                        mWriter.WriteMessage("\nAttempting to solve using cloud API instead...");
                    }
                    // The dialog opened before the local solve, so every cloud hand-off from here
                    // on closes it first.
                    ProgressHelper.Close();
                    await SolveWithCloudAPI(totalPanelsSelected, targetStringLen, useSingleString);
                    return;
                }

                try
                {
                    // The padding added by PadMatrixJsonForSolver is removed before deserializing,
                    // so the padded form never reaches mMatrixJsonSolved.
                    var solvedJObj = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                    StripMatrixJsonPadding(solvedJObj);
                    mMatrixJsonSolved = Newtonsoft.Json.JsonConvert
                        .DeserializeObject(solvedJObj.ToString(), typeof(MatrixJson)) as MatrixJson;

                    if (mMatrixJsonSolved == null)
                    {
                        // Thrown so that a null result takes the same logging and cloud fallback
                        // path as a parse error.
                        throw new Exception("Deserialization returned null MatrixJson object");
                    }
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\n*** Failed to parse local solver response: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SingleOrMultiString.ParseLocalSolverResponse");
                    mWriter.WriteMessage("\nAttempting to solve using cloud API instead...");
                    ProgressHelper.Close();
                    await SolveWithCloudAPI(totalPanelsSelected, targetStringLen, useSingleString);
                    return;
                }

                // Solver fallback: if any selected panel is unstrung, cloud API may help.
                bool anyUnstrung = mMatrixJsonSolved.Rows
                    .SelectMany(r => r.Panels)
                    .Any(p => p.Code == 1 && !(p.Seq > 0));

                // A selected panel counts as unstrung when its Seq is not greater than zero, which
                // covers zero, negative and, if Seq is nullable, missing values. A single such
                // panel rejects the whole local answer.
                if (anyUnstrung)
                {
                    // Counted again only for the message, since the Any check above stops at the
                    // first unstrung panel.
                    int unstrungCount = mMatrixJsonSolved.Rows
                        .SelectMany(r => r.Panels)
                        .Count(p => p.Code == 1 && !(p.Seq > 0));
                    mWriter.WriteMessage($"\n*** Local solver returned partial solution ({unstrungCount} unstrung panels)");
                    mWriter.WriteMessage("\nAttempting to solve using cloud API instead...");
                    ProgressHelper.Close();
                    await SolveWithCloudAPI(totalPanelsSelected, targetStringLen, useSingleString);
                    return;
                }

                // Switches the dialog to a determinate bar. DrawSolvedString's DrawProgress
                // callback updates it for each string, and the final update marks 1 of 1 before
                // the dialog is closed.
                ProgressHelper.RestartDeterminate(
                    "Drawing strings into the drawing",
                    1,
                    "Preparing string geometry.");

                // Reached only with a complete local solution in mMatrixJsonSolved.
                // DrawSolvedString catches its own exceptions, so a drawing failure does not reach
                // the outer catch.
                DrawSolvedString(totalPanelsSelected);

                ProgressHelper.UpdateProgress(
                    "Drawing strings complete.",
                    1,
                    1);
                ProgressHelper.Close();
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, including exceptions from the awaited
                // SolveWithCloudAPI calls, and closes the progress dialog because those paths may
                // have left it open.
                mWriter.WriteMessage("\n*** UNEXPECTED EXCEPTION ***");
                mWriter.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "BranchCmd.SolveSingleStringAsync"));
                ProgressHelper.Close();
                System.Windows.Forms.MessageBox.Show(
                    "An unexpected error occurred:\n\n" + ex.Message,
                    "Branch - Unexpected Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a copy with rows and columns swapped: original column c becomes new row c,
        /// listing that column's panels from the first row down, so 2 rows of 3 become 3 rows of 2.
        /// Panel objects are shared, not cloned. Sequences and Modify get new lists, the grid break
        /// row and column lists trade places, and SubGrids and BridgeConnections are assigned as
        /// they are. The width is taken from the first row, so every row needs at least that many
        /// panels. A null source returns null, and a source with no rows gives no rows.
        /// </summary>
        private static MatrixJson TransposeMatrixJson(MatrixJson src)
        {
            if (src == null)
            {
                return null;
            }

            int origRows = src.Rows?.Count ?? 0;
            int origCols = src.Rows?.FirstOrDefault()?.Panels?.Count ?? 0;

            var dest = new MatrixJson
            {
                Dwgname = src.Dwgname,
                Sequences = src.Sequences != null ? new List<int>(src.Sequences) : new List<int>(),
                Modify = src.Modify != null ? new List<int>(src.Modify) : new List<int>(),
                GridBreakRows = src.GridBreakCols != null ? new List<int>(src.GridBreakCols) : null,
                GridBreakCols = src.GridBreakRows != null ? new List<int>(src.GridBreakRows) : null,
                SubGrids = src.SubGrids,
                BridgeConnections = src.BridgeConnections
            };

            for (int colIdx = 0; colIdx < origCols; colIdx++)
            {
                var newRow = new PanelRowJson();
                for (int rowIdx = 0; rowIdx < origRows; rowIdx++)
                {
                    newRow.Panels.Add(src.Rows[rowIdx].Panels[colIdx]);
                }
                dest.Rows.Add(newRow);
            }

            return dest;
        }

        /// <summary>
        /// Places the solved strings from mMatrixJsonSolved in the active drawing; count is used
        /// only in the success message. Placement state is seeded from the previous values that
        /// ReadSolvedMatrix leaves on the StringPlacement, or from drawing defaults, so new strings
        /// carry on the numbering after strings already in the drawing. Every exception is caught
        /// here and shown to the user, so the caller never sees a failure.
        /// </summary>
        private void DrawSolvedString(int count)
        {
            try
            {
                var panelColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);
                var stringPlacement = new StringPlacement(this, panelColor, true, true);

                stringPlacement.ReadSolvedMatrix(mInstallationDesign);

                // Numbering carries on from what ReadSolvedMatrix found: a previous largest string
                // of 7 makes the next string 8, while the inverter number is reused rather than
                // advanced, so new strings keep filling the last inverter.
                stringPlacement.mStringNumber = stringPlacement.mPreviousLargestStringNumber.HasValue
                    ? stringPlacement.mPreviousLargestStringNumber.Value + 1
                    : 1;
                stringPlacement.mInverterNumber = stringPlacement.mPreviousInverterNumber.HasValue
                    ? stringPlacement.mPreviousInverterNumber.Value
                    : 1;
                stringPlacement.mNumStringPerMppt = stringPlacement.mPreviousNumStringPerMppt.HasValue
                    ? stringPlacement.mPreviousNumStringPerMppt.Value
                    : mDrawingProperties.Default.StringPerMppt;

                // A missing or non-positive value falls back to 3 strings per MPPT, so the
                // capacity product below cannot be zero.
                if (stringPlacement.mNumStringPerMppt <= 0) stringPlacement.mNumStringPerMppt = 3;  // safety default

                stringPlacement.mNumMppt = stringPlacement.mPreviousNumMppt.HasValue
                    ? stringPlacement.mPreviousNumMppt.Value
                    : mDrawingProperties.Default.NumMppt;

                // Same fallback for the MPPT count; with both fallbacks in place,
                // mMaxStringsPerInverter is at least 9.
                if (stringPlacement.mNumMppt <= 0) stringPlacement.mNumMppt = 3;     // safety default

                // The terminal number advances past the previous one, just like the string number;
                // with no previous terminal it starts at 1.
                stringPlacement.mTerminalNumber = stringPlacement.mPreviousTerminalNumber.HasValue
                    ? stringPlacement.mPreviousTerminalNumber.Value + 1
                    : 1;

                // Carrying over the previous string count keeps the reused inverter's load in step
                // with mMaxStringsPerInverter; with no record it starts at zero.
                if (stringPlacement.mPreviousNumInverterStrings.HasValue)
                {
                    stringPlacement.mStringsOnInverter = stringPlacement.mPreviousNumInverterStrings.Value;
                }
                else
                {
                    stringPlacement.mStringsOnInverter = 0;
                }

                // Capacity of each inverter; for example, 4 MPPTs with 2 strings each give 8.
                stringPlacement.mMaxStringsPerInverter = stringPlacement.mNumMppt * stringPlacement.mNumStringPerMppt;

                stringPlacement.mColorCtr = stringPlacement.mPreviousColorIndex.HasValue
                    ? stringPlacement.mPreviousColorIndex.Value
                    : 0;

                // Modify is read from the input matrix but Sequences from the solved matrix, so
                // the Sequences in the solver's response are the ones placement uses.
                stringPlacement.mModify = mMatrixJsonInput.Modify;
                stringPlacement.mSequences = mMatrixJsonSolved.Sequences;
                stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
                stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
                stringPlacement.ApplyModuleScale(mModuleScaleDU);
                // Each call shows drawn of total on the determinate bar that was opened before
                // this method runs.
                stringPlacement.DrawProgress = (drawn, total) =>
                    ProgressHelper.UpdateProgress(
                        $"Drawing string {drawn} of {total}.",
                        drawn,
                        total);

                // AutoCAD needs a document lock to write to a drawing outside a plain command
                // context, such as this async flow; the using block releases the lock even when
                // AddStrings throws.
                using (var lockDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    try
                    {
                        // Failures inside AddStrings get a fully logged summary here; the outer
                        // catch covers setup failures, such as resolving the color or reading the
                        // solved matrix.
                        stringPlacement.AddStrings(false);

                        mWriter.WriteMessage($"\n*** String created successfully with {count} panels ***");
                    }
                    catch (Exception ex)
                    {
                        mWriter.WriteMessage($"\n*** Failed to add strings to drawing ***");
                        mWriter.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "BranchCmd.DrawSolvedString.AddStrings"));
                        Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.DrawSolvedString.AddStrings");
                        MessageBox.Show($"Failed to add strings to drawing: {ex.Message}",
                                      "Branch - Drawing Error",
                                      MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\n*** Failed to draw solved string: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.DrawSolvedString");
                MessageBox.Show($"Failed to draw string: {ex.Message}",
                              "Branch - Drawing Error",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// mMinX, mMinY, mMaxX and mMaxY must all hold values, because .Value on an empty nullable
        /// throws InvalidOperationException. Returns false when any panel collides with an occupied
        /// cell, which tells the caller that no string should be solved.
        /// </summary>
        private bool BuildPanelMatrixFromGroup(PanelGroup panelGroup)
        {
            Point2d point1 = new Point2d(panelGroup.mMinX.Value, panelGroup.mMinY.Value);
            Point2d point2 = new Point2d(panelGroup.mMaxX.Value, panelGroup.mMaxY.Value);
            Point2d centerPoint = new Point2d((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);
            // Both axes pass through the centre of the bounding box and reach a full diagonal
            // length out on each side, so every panel centre lies within their span.
            double distanceCenterToMPs = point1.GetDistanceTo(point2);
            Point2d leftCPoint = centerPoint.Polar(mRowAngle + Math.PI, distanceCenterToMPs);
            Point2d rightCPoint = centerPoint.Polar(mRowAngle, distanceCenterToMPs);
            Point2d downCPoint = centerPoint.Polar(mRowAngle - (Math.PI / 2), distanceCenterToMPs);
            Point2d upCPoint = centerPoint.Polar(mRowAngle + (Math.PI / 2), distanceCenterToMPs);
            // line0 runs along mRowAngle and line1 at right angles to it, forming rotated axes
            // that match the row layout.
            LineSegment2d line0 = new LineSegment2d(leftCPoint, rightCPoint);
            LineSegment2d line1 = new LineSegment2d(downCPoint, upCPoint);

            double tolerance = mDrawingProperties.Default.AlignmentTolerance;

            foreach (ObteVio.Panel panel in panelGroup.mPanels)
            {
                // Each panel's unsigned distance to an axis is multiplied by FindSide's result for
                // that axis to give a signed coordinate; the y-axis value is also multiplied by
                // -1, which flips its sign.
                panel.mDistanceToXaxis = line0.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(line0);
                panel.mDistanceToYaxis = line1.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(line1) * -1;
            }

            // The shared dictionaries and array are passed by ref and may be replaced; the result
            // is the number of collisions.
            int collisions = BranchCmdCore.BuildSingleStringMatrix(
                panelGroup.mPanels,
                tolerance,
                ref mXPanelDictionary,
                ref mYPanelDictionary,
                ref mPanelArray);

            // Read after the call, so the counts match the array it produced, and they are updated
            // even when collisions cancel the command.
            mRowCount = mPanelArray.GetLength(0);
            mColumnCount = mPanelArray.GetLength(1);

            if (collisions > 0)
            {
                mWriter.WriteMessage(
                    $"\n{collisions} panel(s) collided with an occupied matrix cell. The selection contains overlapping or duplicate modules. Command cancelled; no string was solved.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps each panel handle listed in the LEAF XData of existing string polylines to its
        /// Cable. Keys are upper-cased so that handle case does not matter, and a handle listed by
        /// two strings stays with the first one GetStrings returned. Cables whose object is not a
        /// Polyline are skipped. tr must be an open transaction on the drawing that holds these
        /// strings.
        /// </summary>
        public Dictionary<string, Cable> GetPanelToStringMap(Transaction tr)
        {
            var map = new Dictionary<string, Cable>();
            var existingStrings = GetStrings(true, null, false);

            foreach (var cable in existingStrings)
            {

                var polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                if (polyline == null) continue;

                var xdata = polyline.GetXDataForApplication("LEAF");
                var cableXData = new CableXData(xdata);

                if (cableXData.mPanelHandles != null)
                {

                    foreach (var handle in cableXData.mPanelHandles)
                    {

                        // The key keeps any suffix after a colon; GetAssignedPanelObjectIds
                        // removes it.
                        var cleanHandle = handle.ToUpper();

                        if (!map.ContainsKey(cleanHandle))
                        {
                            map[cleanHandle] = cable;
                        }
                    }
                }

            }

            return map;
        }

        /// <summary>
        /// Turns the map keys into panel ObjectIds. Text from the first colon onward is dropped,
        /// e.g. "A1:2" becomes "A1"; handles that resolve to ObjectId.Null are skipped; and an id
        /// reached through two keys is added only once.
        /// </summary>
        private List<ObjectId> GetAssignedPanelObjectIds(Transaction tr,
            Dictionary<string, Cable> panelToStringMap)
        {
            var assignedPanelIds = new List<ObjectId>();

            foreach (var panelHandleWithSeq in panelToStringMap.Keys)
            {
                string panelHandle = panelHandleWithSeq;
                if (panelHandleWithSeq.Contains(":"))
                {
                    panelHandle = panelHandleWithSeq.Split(':')[0];
                }

                var panelObjectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panelHandle);
                if (panelObjectId != ObjectId.Null && !assignedPanelIds.Contains(panelObjectId))
                {
                    assignedPanelIds.Add(panelObjectId);
                }
            }

            return assignedPanelIds;
        }

        /// <summary>
        /// Moves the given panels onto the _TEMP_FROZEN_PANELS layer and returns each moved panel's
        /// previous layer, keyed by panel id, for RestorePanelLayers. An empty list returns an
        /// empty map without touching the layer table. The changes last only if tr is committed.
        /// </summary>
        private Dictionary<ObjectId, ObjectId> FreezeAssignedPanels(Transaction tr,
            List<ObjectId> assignedPanelIds)
        {
            var originalLayers = new Dictionary<ObjectId, ObjectId>();
            if (assignedPanelIds.Count == 0)
            {
                return originalLayers;
            }

            // The layer is created frozen, with color index 8, only when it does not exist yet; a
            // layer that already exists is used as found, so its frozen state is not set again.
            LayerTable layerTable = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            ObjectId tempLayerId;
            if (!layerTable.Has("_TEMP_FROZEN_PANELS"))
            {
                layerTable.UpgradeOpen();
                LayerTableRecord tempLayer = new LayerTableRecord { Name = "_TEMP_FROZEN_PANELS", IsFrozen = true, Color = Color.FromColorIndex(ColorMethod.ByAci, 8) };
                tempLayerId = layerTable.Add(tempLayer);
                tr.AddNewlyCreatedDBObject(tempLayer, true);
            }
            else
            {
                tempLayerId = layerTable["_TEMP_FROZEN_PANELS"];
            }
            // Panels that cannot be opened for write, or that are not entities, are skipped
            // silently and not recorded, so RestorePanelLayers never touches them.
            foreach (var panelId in assignedPanelIds)
            {
                try
                {
                    var entity = tr.GetObject(panelId, OpenMode.ForWrite) as Entity;
                    if (entity != null)
                    {
                        originalLayers[panelId] = entity.LayerId;
                        entity.LayerId = tempLayerId;
                    }
                }
                catch
                {
                }
            }
            return originalLayers;
        }

        /// <summary>
        /// Puts each recorded entity back on its original layer, using the map FreezeAssignedPanels
        /// returned. A null or empty map does nothing, and failures on single entities are skipped.
        /// The temporary layer itself is left in place.
        /// </summary>
        private void RestorePanelLayers(Transaction tr, Dictionary<ObjectId, ObjectId> originalLayers)
        {
            if (originalLayers == null || originalLayers.Count == 0)
            {
                return;
            }

            foreach (var kvp in originalLayers)
            {
                try
                {
                    var entity = tr.GetObject(kvp.Key, OpenMode.ForWrite) as Entity;
                    if (entity != null)
                    {
                        entity.LayerId = kvp.Value;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Searches every panel that GetAllPanelsForSearch returns.
        /// </summary>
        public Panel FindPanelNearPoint(Transaction tr, Point2d point, double tolerance)
        {
            return FindPanelNearPoint(tr, point, tolerance, null);
        }

        /// <summary>
        /// Returns the panel whose centre is nearest to point and strictly closer than tolerance,
        /// or null if there is none. Because both comparisons are strict, equal distances keep the
        /// earlier panel. Example: a tolerance of 5 with centres at 6, 4 and 3 picks the one at 3.
        /// Null entries are skipped, and a null list falls back to GetAllPanelsForSearch.
        /// </summary>
        public Panel FindPanelNearPoint(Transaction tr, Point2d point, double tolerance, List<Panel> candidatePanels)
        {
            Panel closestPanel = null;
            double closestDistance = double.MaxValue;

            var panels = candidatePanels ?? GetAllPanelsForSearch(tr);
            foreach (var panel in panels)
            {
                if (panel == null) continue;

                var panelCenter = panel.mCentrePt;
                var distance = panelCenter.GetDistanceTo(point);

                if (distance < tolerance && distance < closestDistance)
                {
                    closestPanel = panel;
                    closestDistance = distance;
                }
            }

            return closestPanel;
        }
    }
}
