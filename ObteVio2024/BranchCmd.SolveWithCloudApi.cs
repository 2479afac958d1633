/*
 * Runs a string-layout solve through the remote solver and draws the result. It fills the sequence
 * and modify lists of the shared mMatrixJsonInput from the combos for the string length, then
 * serializes it, transposed when it has more rows than columns. It sends the payload through
 * SolveAsync, reads the reply's final grid into mMatrixJsonSolved, transposes it back if needed,
 * and calls DrawSolvedString. Progress goes through ProgressHelper, whose token allows cancelling;
 * every failure path closes the progress display, writes to the command line and shows a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ObteVio.BranchCmdCore.StringComboCalculator;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// When no string length is set it warns and returns before any progress display.
        /// useSingleString only changes the command and mode labels sent in telemetry.
        /// </summary>
        private async Task SolveWithCloudAPI(bool useSingleString, int targetStringLen, int count)
        {
            // Stays None until ProgressHelper.Show has run, so an exception thrown before that
            // point is reported as a solver error, not a cancellation.
            var cancellationToken = CancellationToken.None;

            if (targetStringLen <= 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "String length (modules per string) is not set. Run Hardware Setup to set it, then solve again.",
                    "Branch - String Length Not Set",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            try
            {
                ProgressHelper.Show($"Solving string with cloud API ({count} panels)...", canCancel: true);
                cancellationToken = ProgressHelper.CancellationToken;

                // Calculate combos
                List<List<int>> combos = StringComboFunc(targetStringLen, count);

                // Set up the JSON input
                mMatrixJsonInput.Sequences = combos.SelectMany(combo => combo).ToList();
                // Example: targetStringLen 10 and count 23 give plus 7 and minus 3. With count 20,
                // an exact multiple, plus is 10 and minus is 0.
                mModifyPlus = targetStringLen - (count % targetStringLen);
                mModifyMinus = count % targetStringLen;
                mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };

                int solveRows = mMatrixJsonInput.Rows?.Count ?? 0;
                int solveCols = mMatrixJsonInput.Rows?.Count > 0 ? (mMatrixJsonInput.Rows[0].Panels?.Count ?? 0) : 0;
                // With more rows than columns (for example 6 rows of 4 panels, counted from the
                // first row), the transposed matrix is sent and the reply is transposed back. A
                // missing Rows list gives 0 for both, so no transpose happens.
                bool usedTransposedFallback = solveRows > solveCols;
                MatrixJson solveMatrix = usedTransposedFallback
                    ? TransposeMatrixJson(mMatrixJsonInput)
                    : mMatrixJsonInput;

                string json;
                // Handled here instead of by the outer catch so the message can point at the panel
                // data; the method returns before contacting the solver.
                try
                {
                    json = JsonConvert.SerializeObject(solveMatrix);
                }
                catch (Exception jsonEx)
                {
                    mWriter.WriteMessage($"\n*** JSON serialization failed in cloud API path: {jsonEx.Message}");
                    ProgressHelper.Close();
                    System.Windows.Forms.MessageBox.Show(
                        $"Failed to prepare data for cloud API:\n\n{jsonEx.Message}\n\nThis may indicate corrupted panel data. Try reselecting the panels.",
                        "Branch - Serialization Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                mWriter.WriteMessage($"\nSending to cloud API with {count} panel target...");
                ProgressHelper.Update("Sending request to cloud API...");

                var inputJsons = new List<string> { json };

                // A database with no file name is reported to telemetry as Unknown.
                string drawingName = Path.GetFileName(mDb.Filename ?? "Unknown");
                DateTime cloudSolveStart = DateTime.UtcNow;
                // Checked just before and after the awaited call, so a cancel during the request
                // is acted on before telemetry, parsing or drawing.
                cancellationToken.ThrowIfCancellationRequested();
                List<string> result = await SolveAsync(null, inputJsons, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                TimeSpan cloudDuration = DateTime.UtcNow - cloudSolveStart;
                // The sum of the first two values of the second combo, sent as string_count. It
                // needs at least two combos with at least two entries each.
                int totalStringsDrawn = combos[1][0] + combos[1][1];
                // Sent as soon as a reply arrives, before the reply is checked for content.
                Test1.Telemetry.Telemetry.TrackEvent("SolveManualAsync", new Dictionary<string, string>
                {
                    { "command", useSingleString ? "SingleString" : "MultiString" },
                    { "drawing_name", drawingName },
                    { "payload_count", "1" },
                    { "panel_count", count.ToString() },
                    { "string_count", totalStringsDrawn.ToString() },
                    { "payload_size_bytes", json.Length.ToString() },
                    { "duration_ms", cloudDuration.TotalMilliseconds.ToString("F0") },
                    { "mode", useSingleString ? "single" : "multi" },
                    { "solve_status", "success" },
                    { "installation_type", mSettings.InstallationDesign },
                    { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                });
                ProgressHelper.Update("Processing cloud API response...");
                cancellationToken.ThrowIfCancellationRequested();

                // A null or empty list, or an empty first string, counts as no solution. A failure
                // event is sent and the user is told no solution was found.
                if (result == null || result.Count == 0 || string.IsNullOrEmpty(result[0]))
                {
                    mWriter.WriteMessage("\n*** Cloud API failed to return a solution ***");
                    Test1.Telemetry.Telemetry.TrackEvent("SolveManualAsyncFailed", new Dictionary<string, string>
                    {
                        { "command", useSingleString ? "SingleString" : "MultiString" },
                        { "drawing_name", drawingName },
                        { "panel_count", count.ToString() },
                        { "string_count", totalStringsDrawn.ToString() },
                        { "duration_ms", cloudDuration.TotalMilliseconds.ToString("F0") },
                        { "mode", useSingleString ? "single" : "multi" },
                        { "solve_status", "failed" },
                        { "error_type", "empty_response" },
                        { "installation_type", mSettings.InstallationDesign },
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                    });
                    ProgressHelper.Close();
                    System.Windows.Forms.MessageBox.Show(
                        "Both local and cloud solvers failed to find a solution.\n\nThis may occur if:\n- The selected panels cannot form a valid electrical path\n- The panel arrangement is too complex\n- There are gaps or disconnections in the panel layout",
                        "Branch - No Solution Found",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                string outputStr = result[0];
                mWriter.WriteMessage($"\nReceived response from cloud API (length: {outputStr.Length})");
                ProgressHelper.Update("Parsing solution...");
                cancellationToken.ThrowIfCancellationRequested();

                // Parse the output
                try
                {
                    // A parse error, the structure check below and a null result all land in the
                    // catch after this block, which shows a parse error instead of the generic
                    // solver error.
                    JObject jsonObj = JObject.Parse(outputStr);
                    
                    // Validate the response structure
                    if (jsonObj["data"] == null || jsonObj["data"]["final_grid"] == null || jsonObj["data"]["best_result"] == null)
                    {
                        mWriter.WriteMessage("\n*** Cloud API response missing expected data structure ***");
                        throw new Exception("Cloud API response missing expected data structure");
                    }
                    
                    // sequence_length from best_result.info is copied into final_grid as Sequences
                    // before deserializing, so the solved MatrixJson takes its Sequences from that
                    // value.
                    jsonObj["data"]["final_grid"]["Sequences"] = jsonObj["data"]["best_result"]["info"]["sequence_length"];
                    mMatrixJsonSolved = JsonConvert.DeserializeObject(jsonObj["data"]["final_grid"].ToString(), typeof(MatrixJson)) as MatrixJson;
                    
                    if (mMatrixJsonSolved == null)
                    {
                        throw new Exception("Deserialization returned null MatrixJson object");
                    }

                    if (usedTransposedFallback)
                    {
                        mMatrixJsonSolved = TransposeMatrixJson(mMatrixJsonSolved);
                    }
                    
                    mWriter.WriteMessage("\nCloud API solver completed successfully");
                }
                catch (Exception parseException)
                {
                    mWriter.WriteMessage($"\n*** Failed to parse cloud API response: {parseException.Message}");
                    Test1.Telemetry.Telemetry.TrackException(parseException, "BranchCmd.SolveWithCloudAPI.ParseResponse");
                    ProgressHelper.Close();
                    System.Windows.Forms.MessageBox.Show(
                        $"Failed to parse cloud solver response: {parseException.Message}\n\nCheck command line for details.",
                        "Branch - Parse Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // DrawSolvedString works from the mMatrixJsonSolved set above; progress is shown
                // as a one-step bar around it.
                ProgressHelper.RestartDeterminate("Drawing strings into the drawing", 1, "Preparing string geometry.");
                cancellationToken.ThrowIfCancellationRequested();
                DrawSolvedString(count);
                ProgressHelper.UpdateProgress("Drawing strings complete.", 1, 1);
                ProgressHelper.Close();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // The filter treats any exception raised once the token is set as a cancellation,
                // whatever threw it, so no error dialog or telemetry follows.
                ProgressHelper.Close();
                mWriter.WriteMessage("\nCloud string solve canceled. No strings were drawn.");
            }
            catch (Exception e)
            {
                // All other exceptions are logged to the command line, tracked and shown to the
                // user.
                mWriter.WriteMessage($"\n*** Exception in cloud API solver: {e.Message}");
                Test1.Telemetry.Telemetry.TrackException(e, "BranchCmd.SolveWithCloudAPI");
                ProgressHelper.Close();
                System.Windows.Forms.MessageBox.Show(
                    $"Cloud solver failed: {e.Message}",
                    "Branch - Cloud Solver Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
