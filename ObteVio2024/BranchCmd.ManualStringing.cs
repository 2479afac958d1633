/*
 * Lets the user pick panels in the drawing, lays them out as a row/column matrix, solves that
 * matrix into one string or several strings of a configured length, and draws the result.
 * AddSingleStringAsync and AddMultiStringAsync share the same steps: select panels while skipping
 * those already in a string, choose the panel definition from the first selection, cache
 * rectangles for virtual panels, and build the matrix, all inside one transaction that is
 * committed before solving starts. SolveManualStringAsync then reads mMatrixJsonInput, sets
 * Sequences and Modify, and runs the local solver. If the solver throws, returns nothing, returns
 * unparsable output or leaves panels unstrung, it hands off to SolveWithCloudAPI. When the local
 * result is usable, DrawSolvedString draws it from mMatrixJsonSolved.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using ObteVio.Communications;
using ObteVio.LayoutGrid;
using ObteVio.Layouts;
using ObteVio.Services;
using ObteVio.Panels;
using ObteVio.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices.Application;
using System.IO;
using Leaf;
using ObteVio.Core.Logging;
using ObteVio.Diagnostics;
using Path = System.IO.Path;
using Color = Autodesk.AutoCAD.Colors.Color;
using Test1.Telemetry;
using ObteVio.Tools;
using System.Threading.Tasks;
using Leaf.Branch.Utilities;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// BranchCmd — creation of single and multiple strings from panel selections.
    /// </summary>
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Creates a single string from user-selected panels.
        /// </summary>
        private async Task AddSingleStringAsync()
        {
            // Selection, definition lookup and matrix building all use this transaction. Each
            // early return disposes it without Commit, which aborts it in AutoCAD. It is committed
            // before the await, so the solver never runs with the transaction still open.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Ensure InstallationDesign is set for SELECTPANELS command
                SetInstallationDesign();

                // Get panel-to-string mapping to block existing string panels
                var panelToStringMap = GetPanelToStringMap(tr);

                // Select panels while blocking string panels
                bool syncColors, removeVirtualPanels;
                // Passing panelToStringMap keeps panels that are already in a string out of the
                // selection. A returned panel's mHandle is either a plain entity handle or a
                // virtual key of the form "handle:suffix", which is why the code below splits on
                // ':'.
                List<Panel> panels = SelectPanels(tr, "\nSelect panels for single string: ", out syncColors, out removeVirtualPanels, panelToStringMap, useLayerFilter: true);
                // An empty selection ends the command here, leaving the transaction uncommitted
                // and nothing sent to the solver.
                if (panels.Count == 0)
                {
                    mWriter.WriteMessage("\nNo panels selected. Command cancelled.");
                    return;
                }

                // Set the panel definition so we can find the width, length and type of panel we are using.
                string firstPanelHandle = panels[0].mHandle;
                // Extract original panel handle if this is a virtual panel key
                if (firstPanelHandle.Contains(":"))
                {
                    // A virtual key such as "2A3F:1" becomes "2A3F", the handle of the block
                    // reference it was cut from. Only this first panel decides mPanelDef, and that
                    // definition is applied to the whole selection.
                    firstPanelHandle = firstPanelHandle.Split(':')[0];
                }
                // The handle is turned back into an ObjectId so ChoosePanelDefinition can open the
                // real entity. A null definition ends the command before any matrix is built.
                Autodesk.AutoCAD.DatabaseServices.ObjectId panelId2 = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, firstPanelHandle);
                mPanelDef = ChoosePanelDefinition(tr, panelId2, mInstallationDesign);
                if (mPanelDef == null)
                {
                    mWriter.WriteMessage("\nFailed to determine panel definition");
                    return;
                }

                // Pre-extract rectangle data for selected panels to enable virtual panel creation
                foreach (Panel panel in panels)
                {
                    // Only virtual keys are handled here. Real panels need no pre-extraction, so
                    // the loop skips them.
                    if (panel.mHandle.Contains(":"))
                    {
                        string[] parts = panel.mHandle.Split(':');
                        Autodesk.AutoCAD.DatabaseServices.ObjectId originalPanelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, parts[0]);
                        if (originalPanelId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                        {
                            // The 'as' cast gives null for an entity that is not a block
                            // reference, and such entities are skipped without error.
                            Autodesk.AutoCAD.DatabaseServices.BlockReference panelRef = tr.GetObject(originalPanelId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                            if (panelRef != null)
                            {
                                // Every virtual panel cut from the same block causes this
                                // extraction again. The ContainsKey check below keeps only the
                                // first rectangle per handle. Keys are stored lower-cased, so
                                // lookups into mRectangleDictionary must lower-case too.
                                var rectangles = ExtractRectanglesFromBlock(tr, panelRef, panelRef.Handle.ToString());
                                foreach (Rectangle rect in rectangles)
                                {
                                    if (!mRectangleDictionary.ContainsKey(rect.mHandle.ToLower()))
                                    {
                                        mRectangleDictionary.TryAdd(rect.mHandle.ToLower(), rect);
                                    }
                                }
                            }
                        }
                    }
                }

                // Build Panel Group and setup position matrix
                PanelGroup panelGroup = new PanelGroup(panels[0].mAngle);
                // SetExtents has to run before BuildPanelMatrixFromGroup, which reads
                // mMinX/mMinY/mMaxX/mMaxY through .Value. mRowAngle is copied to the field because
                // the matrix builder reads the field, not the group.
                panelGroup.mPanels = panels;
                panelGroup.SetExtents();
                mRowAngle = panelGroup.mRowAngle;

                // Assign to mTotalPanels.
                mTotalPanels = panels.Count;

                // A false result means overlapping or duplicate modules. The message has already
                // been written, and the transaction is left uncommitted.
                if (!BuildPanelMatrixFromGroup(panelGroup))
                    return;


                //  Send the json
                WriteJson();

                // In single mode the sequence length is the whole selection, which gives one
                // string. SolveManualStringAsync later recounts the panels from the matrix and
                // replaces both Sequences and Modify.
                mPanelsInSequence = panels.Count;

                // calculatePlusMinus must run after mTotalPanels and mPanelsInSequence are set,
                // since its two results are copied into Modify in the order plus, minus.
                calculatePlusMinus();
                mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };
                mMatrixJsonInput.Sequences = new List<int> { mPanelsInSequence };

                // Committing before the await means the drawing changes from selection are kept
                // even if the solve that follows fails.
                tr.Commit();
            }

            // Solve using the manual string solver
            await SolveManualStringAsync(useSingleString: true);
        }

        /// <summary>
        /// Creates multiple strings from user-selected panels, dividing by NumPanelsInSequence. Thin wrapper
        /// that delegates to the AutoCAD async pump and the async body.
        /// </summary>
        public void AddMultiString()
        {
            try
            {
                // The async body runs through CommandThreadAsyncPump with the AutoCAD UI pump. Any
                // exception that escapes Run is caught here, so the command reports the failure
                // instead of crashing.
                CommandThreadAsyncPump.Run(AddMultiStringAsync, AutoCadUiPump.Pump, 50);
            }
            catch (System.Exception ex)
            {
                mWriter?.WriteMessage($"\nCommand failed: {ex.GetType().Name}: {ex.Message}\n");
                // A telemetry failure is swallowed so it cannot hide the original exception, which
                // has already been written to the command line.
                try { Telemetry.TrackException(ex, "AddMultiString.SyncWrapper"); } catch { }
            }
        }

        /// <summary>
        /// This follows the same path as AddSingleStringAsync but sets no Sequences. The string
        /// length is stored in mPanelsInSequence, and the sequence split comes from the combo
        /// calculator inside SolveManualStringAsync.
        /// </summary>
        private async Task AddMultiStringAsync()
        {
            // Sync module settings from global settings BEFORE reading NumPanelsInSequence
            // This ensures the latest saved string length is used, not stale values
            mDrawingProperties.Default.SyncFromGlobalSettings();

            // Get target strin length from Branch Setup
            int targetStringLen = mSettings.NumPanelsInSequence;

            // Validate NumPanelsInSequence
            if (targetStringLen <= 0)
            {
                // A zero or negative length stops the command before any transaction or selection
                // starts.
                mWriter.WriteMessage("\nNo string length configured. Please set NumPanelsInSequence in settings.");
                return;
            }

            mWriter.WriteMessage($"\nMULTI STRING mode - selection will be divided into {targetStringLen}-panel strings.");

            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Ensure InstallationDesign is set for SELECTPANELS command
                SetInstallationDesign();

                // Get panel-to-string mapping to block existing string panels
                var panelToStringMap = GetPanelToStringMap(tr);

                // Select panels while blocking string panels - Multi String 
                bool syncColors, removeVirtualPanels;
                // Only multi mode asks SelectPanels for string-combo feedback during selection,
                // with the target length shown in the prompt.
                List<Panel> panels = SelectPanels(tr, $"\nSelect panels for {targetStringLen}-panel strings: ", out syncColors, out removeVirtualPanels, panelToStringMap, useLayerFilter: true, showStringComboFeedback: true);

                if (panels.Count == 0)
                {
                    mWriter.WriteMessage("\nNo panels selected. Command cancelled.");
                    return;
                }

                // The selected count is echoed so the user can compare it with the target length
                // before any uneven-count warning appears.
                mWriter.WriteMessage($"\n{panels.Count} panels selected");

                // Set the panel definition so we can find the width, length and type of panel we are using.
                string firstPanelHandle = panels[0].mHandle;
                // Extract original panel handle if this is a virtual panel key
                if (firstPanelHandle.Contains(":"))
                {
                    // This is the same virtual-key reduction as in single mode, so "handle:suffix"
                    // resolves to the original block reference.
                    firstPanelHandle = firstPanelHandle.Split(':')[0];
                }
                Autodesk.AutoCAD.DatabaseServices.ObjectId panelId2 = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, firstPanelHandle);
                // Here too the first panel's definition is used for the whole multi-string
                // selection.
                mPanelDef = ChoosePanelDefinition(tr, panelId2, mInstallationDesign);
                if (mPanelDef == null)
                {
                    mWriter.WriteMessage("\nFailed to determine panel definition");
                    return;
                }

                // Pre-extract rectangle data for selected panels to enable virtual panel creation
                foreach (Panel panel in panels)
                {
                    // Only virtual keys need their parent block's rectangles cached before the
                    // matrix is built.
                    if (panel.mHandle.Contains(":"))
                    {
                        string[] parts = panel.mHandle.Split(':');
                        Autodesk.AutoCAD.DatabaseServices.ObjectId originalPanelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, parts[0]);
                        if (originalPanelId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                        {
                            Autodesk.AutoCAD.DatabaseServices.BlockReference panelRef = tr.GetObject(originalPanelId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                            if (panelRef != null)
                            {
                                // Duplicates across virtual panels of one block are dropped by the
                                // lower-cased ContainsKey check below.
                                var rectangles = ExtractRectanglesFromBlock(tr, panelRef, panelRef.Handle.ToString());
                                foreach (Rectangle rect in rectangles)
                                {
                                    if (!mRectangleDictionary.ContainsKey(rect.mHandle.ToLower()))
                                    {
                                        mRectangleDictionary.TryAdd(rect.mHandle.ToLower(), rect);
                                    }
                                }
                            }
                        }
                    }
                }

                // Build Panel Group and setup position matrix using SINGLE STRING builder
                // SSS + MULTISTRING = use BuildSingleStringMatrix (same as AddSingleString)
                PanelGroup panelGroup = new PanelGroup(panels[0].mAngle);
                // The group's extents must be set before BuildPanelMatrixFromGroup reads them, and
                // the row angle must be copied to mRowAngle first as well.
                panelGroup.mPanels = panels;
                panelGroup.SetExtents();
                mRowAngle = panelGroup.mRowAngle;

                // Assign to mTotalPanels.
                mTotalPanels = panels.Count;

                // A collision aborts the command and leaves the transaction uncommitted.
                if (!BuildPanelMatrixFromGroup(panelGroup))
                    return;

                //  Send the json
                WriteJson();

                // Store the target string length for SolveMultiString to use
                mPanelsInSequence = targetStringLen;

                // Modify is computed here from mPanelsInSequence and mTotalPanels, then computed
                // again in SolveManualStringAsync once the panel count has been taken from the
                // matrix.
                calculatePlusMinus();
                mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };

                // The commit happens before solving, matching the single-string path.
                tr.Commit();
            }

            // Solve using string combo calculator
            await SolveManualStringAsync(useSingleString: false);
        }

        /// <summary>
        /// Manually solves strings when user creates via AddSingleString or AddMultiString commands.
        /// Tries local solver first, falls back to cloud API if local fails.
        /// </summary>
        private async Task SolveManualStringAsync(bool useSingleString)
        {
            string jsonString = null;

            // This outer catch handles anything not caught by an inner handler. It closes the
            // progress dialog and shows a message box, so a failure never leaves the dialog open.
            try
            {
                // Register XData app for tagging new strings
                RegisterApp(mDb);

                // Count panels from input
                int count = mMatrixJsonInput.Rows.SelectMany(r => r.Panels).Count(p => p.Code == 1);

                // Cells whose Code is 1 count as panels. With none, nothing is sent to the local
                // solver or the cloud.
                if (count == 0)
                {
                    MessageBox.Show("No valid panels found in the matrix.",
                        "Branch - Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Determine target string length from Branch Setup
                int targetStringLen = useSingleString ? count : mSettings.NumPanelsInSequence;
                // In single mode the target equals count, which the check above has already made
                // positive. So only multi mode with an unset NumPanelsInSequence can stop here.
                if (targetStringLen <= 0)
                {
                    MessageBox.Show("String length (modules per string) is not set. Run Hardware Setup to set it, then solve again.",
                        "Branch - String Length Not Set", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Use string combo calculator to determine optimal string distribution
                var stringAndStringCountArray = BranchCmdCore.StringComboCalculator.StringComboFunc(targetStringLen, count);

                // The calculator must return at least two lists of at least two values. List 0
                // holds panels per long and short string, and list 1 holds how many long and short
                // strings there are. Any other shape stops the command.
                if (stringAndStringCountArray == null || stringAndStringCountArray.Count < 2 ||
                    stringAndStringCountArray[0].Count < 2 || stringAndStringCountArray[1].Count < 2)
                {
                    MessageBox.Show("Failed to calculate string combinations.",
                        "Branch - Calculation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // These four values are read by position, so their order must match
                // StringComboFunc's output: [0][0] long length, [0][1] short length, [1][0] long
                // count, [1][1] short count.
                int longStringPanelCount = stringAndStringCountArray[0][0];
                int shortStringPanelCount = stringAndStringCountArray[0][1];
                int longStringCount = stringAndStringCountArray[1][0];
                int shortStringCount = stringAndStringCountArray[1][1];

                // Validate panel count creates valid strings
                // If both longStringPanelCount and longStringCount are 0, the panel count doesn't form valid strings
                if (longStringPanelCount == 0 && longStringCount == 0)
                {
                    // With no combination possible, the remainder drives the advice. For example,
                    // 23 panels with target 10 give remainder 3, so the message says to add 7 or
                    // remove 3.
                    int remainder = count % targetStringLen;
                    int panelsToRemove = remainder;
                    int panelsToAdd = targetStringLen - remainder;

                    MessageBox.Show(
                        $"Cannot create valid strings from {count} panels with target length {targetStringLen}.\n\n" +
                        $"Please add {panelsToAdd} or remove {panelsToRemove} panels to create even strings.",
                        "MultiString - Invalid Panel Count",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // The cancel is also written to the command line, and nothing is solved or
                    // drawn.
                    mWriter.WriteMessage($"\nMultiString cancelled - invalid panel count.");
                    return;
                }

                // Check for uneven panel distribution and show recommendation
                if (!useSingleString)
                {
                    // The uneven check only runs in multi mode, because single mode always uses
                    // the full count as the target. For example, 23 panels with target 10 leave
                    // remainder 3, so the recommendation is to remove 3 or add 7.
                    int remainder = count % targetStringLen;
                    if (remainder != 0)
                    {
                        int panelsToRemove = remainder;
                        int panelsToAdd = targetStringLen - remainder;

                        // Calculate resulting strings if they proceed
                        string resultingStrings;
                        // With no short strings the text lists only the long group, which avoids
                        // printing "0 string(s)" for the short group.
                        if (shortStringCount == 0)
                        {
                            resultingStrings = $"{longStringCount} string(s) of {longStringPanelCount} panels";
                        }
                        else
                        {
                            // Both groups are listed when the calculator splits the panels into
                            // long and short strings.
                            resultingStrings = $"{longStringCount} string(s) of {longStringPanelCount} panels and {shortStringCount} string(s) of {shortStringPanelCount} panels";
                        }

                        string message = $"Your selection of {count} panels does not divide evenly into strings of {targetStringLen}.\n\n" +
                                         $"Recommendation: Remove {panelsToRemove} or add {panelsToAdd} panels.\n\n" +
                                         $"If you proceed, the following strings will be created:\n{resultingStrings}";

                        // OK goes on with the calculator's uneven split. Cancel ends the command
                        // before anything is serialized.
                        DialogResult result = MessageBox.Show(
                            message,
                            "MultiString - Uneven Panel Count",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Warning);

                        if (result == DialogResult.Cancel)
                        {
                            mWriter.WriteMessage($"\nMultiString cancelled by user.");
                            return;
                        }
                    }
                }

                // Update Sequences with actual strings count from combo calculator
                mMatrixJsonInput.Sequences = new List<int> { longStringPanelCount, shortStringPanelCount, longStringCount, shortStringCount };
                // Sequences now holds four values (long length, short length, long count, short
                // count), replacing the one-element list from AddSingleStringAsync. The two fields
                // are reset from the recount so calculatePlusMinus sees the values the solver will
                // use.
                mPanelsInSequence = targetStringLen;
                mTotalPanels = count;

                // Recalculate Modify values based on actual matrix dimensions
                calculatePlusMinus();
                // Modify is rebuilt after those fields change, so it matches the Sequences just
                // written.
                mMatrixJsonInput.Modify = new List<int> { mModifyPlus, mModifyMinus };

                // Serialize the input matrix
                try
                {
                    // A serialization failure skips the local solver entirely and goes to the
                    // cloud path with the same mode, target and count.
                    jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(mMatrixJsonInput);
                }
                catch (Exception serEx)
                {
                    mWriter.WriteMessage($"\n*** JSON serialization failed: {serEx.Message}");
                    mWriter.WriteMessage("\nFalling back to cloud API...");
                    await SolveWithCloudAPI(useSingleString, targetStringLen, count);
                    return;
                }

                // Parse to JObject and pad the matrix for the solver.
                JObject matrixObj = JObject.Parse(jsonString);
                // Padding is applied to a JObject copy, so mMatrixJsonInput itself stays unpadded.
                // The padding is taken back off the response by StripMatrixJsonPadding before
                // deserializing. Telemetry reports the unpadded jsonString length, not
                // finalJsonToSend.
                PadMatrixJsonForSolver(matrixObj);
                string finalJsonToSend = matrixObj.ToString();
                string solverResponse = "";                

                mWriter.WriteMessage($"\nAttempting to solve string with {count} panels using local solver...");

                // Show progress dialog
                ProgressHelper.Show($"Solving string ({count} panels)...");

                // Capture common telemetry fields upfront
                bool localSolverFailed = false;
                // An unsaved drawing with a null Filename is reported as "Unknown".
                string drawingName = Path.GetFileName(mDb.Filename ?? "Unknown");
                // The start time is taken before the optional debug dump, so the recorded duration
                // includes any capture time.
                DateTime localStartTime = DateTime.UtcNow;

                try
                {
                    // Run the local solver with a 120 second limit
                    bool local_singleStringDumped = false;
                    
                    // Request and response capture only happen in single mode with debugging
                    // enabled. Every capture error is swallowed so diagnostics can never stop the
                    // solve.
                    if (useSingleString && SolverDebugHelper.Enabled)
                    {
                        try
                        {
                            SolverDebugHelper.LogMessage = message => mWriter.WriteMessage(message);
                            SolverDebugHelper.StartSession();
                            SolverDebugHelper.DumpRequest("local", "singlestring", finalJsonToSend);
                            local_singleStringDumped = true;
                        }
                        catch
                        {
                            try { mWriter.WriteMessage("\n[SOLVER DEBUG] SINGLESTRING request capture failed."); } catch { }
                        }
                    }
                    // RunRalreLio gets the padded JSON and a 120000 ms limit. A TimeoutException
                    // from it is handled apart from other failures so telemetry can label it
                    // "timeout".
                    solverResponse = RunRalreLio(finalJsonToSend, 120000);
                    // The response is only dumped when the request was, so the two captures always
                    // form a pair within one session.
                    if (local_singleStringDumped)
                    {
                        try { SolverDebugHelper.DumpResponse("local", "singlestring", solverResponse); }
                        catch { try { mWriter.WriteMessage("\n[SOLVER DEBUG] SINGLESTRING response capture failed."); } catch { } }
                    }

                    // A success event is sent whenever the solver call returns, even with an empty
                    // response. That case still falls back to the cloud further down.
                    TimeSpan localElapsed = DateTime.UtcNow - localStartTime;

                    // Track local solver success
                    Telemetry.TrackEvent("SolveManualLocal", new Dictionary<string, string>
                    {
                        { "payload_count", "1" },
                        { "panel_count", count.ToString() },
                        { "payload_size_bytes", jsonString.Length.ToString() },
                        { "duration_ms", localElapsed.TotalMilliseconds.ToString("F0") },
                        { "mode", useSingleString ? "single" : "multi" },
                        { "solve_status", "success" },
                        { "command", useSingleString ? "SingleString" : "MultiString" },
                        { "drawing_name", drawingName },
                        { "string_count", (longStringCount + shortStringCount).ToString() },
                        { "installation_type", mSettings.InstallationDesign },
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                    });

                    mWriter.WriteMessage($"\nLocal solver completed successfully");
                }
                catch (TimeoutException timeoutEx)
                {
                    // Timeouts record both an exception and a failure event, then set the flag so
                    // the cloud fallback runs below.
                    TimeSpan localElapsed = DateTime.UtcNow - localStartTime;
                    mWriter.WriteMessage($"\n*** Local solver timed out after 120 seconds");

                    Telemetry.TrackException(timeoutEx, "BranchCmd.SingleOrMultiString.LocalSolver.Timeout", new Dictionary<string, string>
                    {
                        { "panel_count", count.ToString() },
                        { "json_length", jsonString.Length.ToString() }
                    });

                    Telemetry.TrackEvent("SolveManualLocalFailed", new Dictionary<string, string>
                    {
                        { "panel_count", count.ToString() },
                        { "payload_size_bytes", jsonString.Length.ToString() },
                        { "duration_ms", localElapsed.TotalMilliseconds.ToString("F0") },
                        { "mode", useSingleString ? "single" : "multi" },
                        { "solve_status", "failed" },
                        { "error_type", "timeout" },
                        { "command", useSingleString ? "SingleString" : "MultiString" },
                        { "drawing_name", drawingName },
                        { "string_count", (longStringCount + shortStringCount).ToString() },
                        { "installation_type", mSettings.InstallationDesign },
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                    });

                    // Setting the flag instead of returning lets the shared fallback block below
                    // close the progress dialog and call the cloud.
                    localSolverFailed = true;
                }
                catch (Exception localEx)
                {
                    TimeSpan localElapsed = DateTime.UtcNow - localStartTime;
                    // Unlike a timeout, the error type in this failure event is the exception's
                    // type name.
                    mWriter.WriteMessage($"\n*** Local solver failed: {localEx.Message}");
                    Telemetry.TrackException(localEx, "BranchCmd.SingleOrMultiString.LocalSolver");

                    Telemetry.TrackEvent("SolveManualLocalFailed", new Dictionary<string, string>
                    {
                        { "panel_count", count.ToString() },
                        { "payload_size_bytes", jsonString.Length.ToString() },
                        { "duration_ms", localElapsed.TotalMilliseconds.ToString("F0") },
                        { "mode", useSingleString ? "single" : "multi" },
                        { "solve_status", "failed" },
                        { "error_type", localEx.GetType().Name },
                        { "command", useSingleString ? "SingleString" : "MultiString" },
                        { "drawing_name", drawingName },
                        { "string_count", (longStringCount + shortStringCount).ToString() },
                        { "installation_type", mSettings.InstallationDesign },
                        { "plugin_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                    });

                    // Dump the input JSON so the exact problematic payload is preserved for diagnostics
                    try
                    {
                        // The unpadded input is written to C:\Temp with a timestamped name. If the
                        // folder is missing or the write fails, the empty catch ignores it.
                        string dumpPath = Path.Combine("C:\\Temp", $"failed_solver_input_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                        File.WriteAllText(dumpPath, jsonString);
                        mWriter.WriteMessage($"\n*** JSON dumped to: {dumpPath}");
                    }
                    catch { }

                    // Check for panel misalignment (grid-split approach check)
                    try
                    {
                        int disconnectedGroups;
                        double maxPosDiff;
                        // This is a diagnostic only and does not change the solve. The suggested
                        // tolerance is the current one times maxPosDiff, for example 0.50 × 1.8
                        // gives 0.90. Without the pattern but with more than one group, the user
                        // is told the panels must touch orthogonally.
                        if (Leaf.Branch.Utilities.GridSplitHelper.DetectCheckerboardPattern(jsonString, out disconnectedGroups, out maxPosDiff))
                        {
                            double currentTol = mDrawingProperties.Default.AlignmentTolerance;
                            double recommendedTol = currentTol * maxPosDiff;
                            mWriter.WriteMessage($"\n*** Panel misalignment detected: {disconnectedGroups} disconnected groups found.");
                            mWriter.WriteMessage($"\n*** Increase Alignment Tolerance from {currentTol:F2} to {recommendedTol:F2} in BRANCHOPTIONS and re-select panels.");
                        }
                        else if (disconnectedGroups > 1)
                        {
                            mWriter.WriteMessage($"\n*** {disconnectedGroups} disconnected panel groups found. Ensure all panels touch orthogonally.");
                        }
                    }
                    catch { }

                    // The exception is not rethrown, so control reaches the cloud fallback below.
                    localSolverFailed = true;
                }

                if (localSolverFailed)
                {
                    mWriter.WriteMessage($"\nAttempting to solve using cloud API instead...");
                }

                // If local solver failed or returned empty result, fall back to cloud
                if (localSolverFailed || string.IsNullOrEmpty(solverResponse))
                {
                    // An empty response without an exception gets its own message, because the
                    // failure branches above have already written one.
                    if (!localSolverFailed && string.IsNullOrEmpty(solverResponse))
                    {
                        mWriter.WriteMessage($"\n*** Local solver returned empty result ***");
                        mWriter.WriteMessage($"\nAttempting to solve using cloud API instead...");
                    }

                    // Close progress dialog only when actually falling back to cloud
                    ProgressHelper.Close();

                    await SolveWithCloudAPI(useSingleString, targetStringLen, count);
                    return;
                }

                // Parse local solver response
                try
                {
                    // The JSON goes through a JObject so the padding can be stripped before it
                    // becomes a MatrixJson. A null result is thrown on purpose so it uses the same
                    // cloud fallback as a parse error.
                    JObject solvedObj = JObject.Parse(solverResponse);
                    StripMatrixJsonPadding(solvedObj);
                    mMatrixJsonSolved = JsonConvert.DeserializeObject(solvedObj.ToString(), typeof(MatrixJson)) as MatrixJson;

                    if (mMatrixJsonSolved == null)
                    {
                        throw new Exception("Deserialization returned null MatrixJson object");
                    }
                }
                catch (Exception parseEx)
                {
                    mWriter.WriteMessage($"\n*** Failed to parse local solver response: {parseEx.Message}");
                    Telemetry.TrackException(parseEx, "BranchCmd.SingleOrMultiString.ParseLocalSolverResponse");
                    mWriter.WriteMessage($"\nAttempting to solve using cloud API instead...");

                    ProgressHelper.Close();
                    await SolveWithCloudAPI(useSingleString, targetStringLen, count);
                    return;
                }

                // Check that the solution is valid (contains actual string assignments)
                if (mMatrixJsonSolved.Rows.SelectMany(r => r.Panels).Any(p => p.Code == 1 && !(p.Seq > 0)))
                {
                    // Any cell with Code 1 whose Seq does not compare greater than zero counts as
                    // unstrung. Even one such cell sends the whole solve to the cloud and discards
                    // the local result.
                    int unsolvedCount = mMatrixJsonSolved.Rows.SelectMany(r => r.Panels).Count(p => p.Code == 1 && !(p.Seq > 0));
                    mWriter.WriteMessage($"\n*** Local solver returned partial solution ({unsolvedCount} unstrung panels)");
                    mWriter.WriteMessage($"\nAttempting to solve using cloud API instead...");

                    ProgressHelper.Close();
                    await SolveWithCloudAPI(useSingleString, targetStringLen, count);
                    return;
                }

                // Draw the solved string(s), reusing the same progress window
                ProgressHelper.RestartDeterminate("Drawing strings into the drawing", 1, "Preparing string geometry.");
                // The progress window is reused in determinate mode, and DrawSolvedString's
                // DrawProgress callback updates it for each string. DrawSolvedString catches its
                // own errors, so drawing failures do not reach the outer catch.
                DrawSolvedString(count);
                ProgressHelper.UpdateProgress("Drawing strings complete.", 1, 1);
                ProgressHelper.Close();
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\n*** UNEXPECTED EXCEPTION ***");
                // The full exception is logged and summarized on the command line, and the message
                // box shows only the short message.
                mWriter.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "BranchCmd.SolveSingleStringAsync"));
                ProgressHelper.Close();
                MessageBox.Show($"An unexpected error occurred:\n\n{ex.Message}",
                    "Branch - Unexpected Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates a matrix with transposed rows and columns.
        /// </summary>
        private static MatrixJson TransposeMatrixJson(MatrixJson src)
        {
            // A null source gives null. A source with no rows gives an empty matrix that still
            // carries the copied metadata.
            if (src == null) return null;

            int origRowCount = src.Rows?.Count ?? 0;
            // The column count comes from the first row. Every row must have at least that many
            // panels, or the indexer below throws.
            int origColCount = origRowCount > 0 ? (src.Rows[0].Panels?.Count ?? 0) : 0;

            // GridBreakRows and GridBreakCols are swapped to match the new orientation. Sequences
            // and Modify get new lists, while SubGrids and BridgeConnections keep the source
            // references.
            var transposed = new MatrixJson
            {
                Dwgname = src.Dwgname,
                Sequences = src.Sequences != null ? new List<int>(src.Sequences) : new List<int>(),
                Modify = src.Modify != null ? new List<int>(src.Modify) : new List<int>(),
                GridBreakRows = src.GridBreakCols != null ? new List<int>(src.GridBreakCols) : null,
                GridBreakCols = src.GridBreakRows != null ? new List<int>(src.GridBreakRows) : null,
                SubGrids = src.SubGrids,
                BridgeConnections = src.BridgeConnections
            };

            // Original column c becomes new row c, holding cell c of each original row in order. A
            // 2×3 source therefore gives 3 rows of 2 panels. The panel objects are shared, not
            // copied.
            for (int c = 0; c < origColCount; c++)
            {
                var newRow = new PanelRowJson();
                for (int r = 0; r < origRowCount; r++)
                {
                    newRow.Panels.Add(src.Rows[r].Panels[c]);
                }
                transposed.Rows.Add(newRow);
            }

            return transposed;
        }

        /// <summary>
        /// Draws the solved string(s) using StringPlacement.
        /// </summary>
        private void DrawSolvedString(int count)
        {
            try
            {
                // The tag colour comes from the drawing's TagColor setting and is passed to
                // StringPlacement.
                Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);

                // Create StringPlacement with required parameters
                StringPlacement sp = new StringPlacement(this, tagColor, true, true);

               //  Get the strings solved and drop them into the drawing.
               sp.ReadSolvedMatrix(mInstallationDesign);

                // Set remaining required fields
                sp.mStringNumber = sp.mPreviousLargestStringNumber.HasValue ? sp.mPreviousLargestStringNumber.Value + 1 : 1;
                // Numbering continues from the drawing's existing strings. String and terminal
                // numbers go one past the previous values, while the inverter number is reused as
                // it is, so new strings fill the current inverter first.
                sp.mInverterNumber = sp.mPreviousInverterNumber.HasValue ? sp.mPreviousInverterNumber.Value : 1;
                // A previously stored strings-per-MPPT value takes priority over the drawing
                // setting.
                sp.mNumStringPerMppt = sp.mPreviousNumStringPerMppt.HasValue ? sp.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt;
                // Ensure at least 1 string per MPPT to prevent division by zero
                if (sp.mNumStringPerMppt <= 0)
                    sp.mNumStringPerMppt = 3; // Default to 3 strings per MPPT
                // The previous MPPT count likewise overrides the setting, and the guard below
                // keeps it positive.
                sp.mNumMppt = sp.mPreviousNumMppt.HasValue ? sp.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt;
                // Ensure at least 1 MPPT to prevent division by zero
                if (sp.mNumMppt <= 0)
                    sp.mNumMppt = 3; // Default to 3 MPPTs
                // With no previous terminal the numbering starts at 1.
                sp.mTerminalNumber = sp.mPreviousTerminalNumber.HasValue ? sp.mPreviousTerminalNumber.Value + 1 : 1;
                // Use 0 if mPreviousNumInverterStrings is null (start fresh with inverter 1)
                sp.mStringsOnInverter = sp.mPreviousNumInverterStrings.HasValue ? sp.mPreviousNumInverterStrings.Value : 0;
                // The per-inverter capacity is the product of the two guarded values, for example
                // 3 MPPTs × 3 strings per MPPT = 9. Both guards keep it positive.
                sp.mMaxStringsPerInverter = sp.mNumMppt * sp.mNumStringPerMppt;
                // The colour counter carries on from the previous colour index so new strings
                // continue the same sequence.
                sp.mColorCtr = sp.mPreviousColorIndex.HasValue ? sp.mPreviousColorIndex.Value : 0;

                // Apply Modify and Sequences from input/solved matrices
                sp.mModify = mMatrixJsonInput.Modify;
                // Modify comes from the input matrix, while Sequences comes from the solved matrix
                // returned by the solver.
                sp.mSequences = mMatrixJsonSolved.Sequences;

                sp.mStringLayer = mDrawingProperties.Default.StringLayer;
                sp.mStringWidth = mDrawingProperties.Default.StringWidth;
                // The module scale is applied after the layer and width are set.
                sp.ApplyModuleScale(mModuleScaleDU);

                // This callback moves the determinate progress window started by
                // SolveManualStringAsync forward with each string drawn.
                sp.DrawProgress = (drawn, total) =>
                {
                    ProgressHelper.UpdateProgress(
                        $"Drawing string {drawn} of {total}.",
                        drawn,
                        total);
                };

                // The lock starts as null, so the finally block only disposes it when LockDocument
                // succeeded.
                DocumentLock acLckDoc = null!;
                try
                {
                    // AddStrings writes to the drawing while this lock is held, and the finally
                    // block releases the lock even if AddStrings throws.
                    acLckDoc = ApplicationServices.DocumentManager.MdiActiveDocument.LockDocument();
                    // Wrap in try-catch to see the actual exception
                    try
                    {
                        // Errors from AddStrings are handled here with their own telemetry tag.
                        // The outer catch therefore only sees failures in the StringPlacement
                        // setup above.
                        sp.AddStrings(false);
                        mWriter.WriteMessage($"\n*** String created successfully with {count} panels ***");
                    }
                    catch (Exception addEx)
                    {
                        mWriter.WriteMessage($"\n*** Failed to add strings to drawing ***");
                        mWriter.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(addEx, "BranchCmd.DrawSolvedString.AddStrings"));
                        Telemetry.TrackException(addEx, "BranchCmd.DrawSolvedString.AddStrings");

                        // Show error to user
                        MessageBox.Show($"Failed to add strings to drawing: {addEx.Message}",
                            "Branch - Drawing Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // Disposing the lock releases the active document whether drawing succeeded or
                    // not.
                    acLckDoc?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Setup failures, such as reading the solved matrix or resolving the colour, end
                // up here and are reported to the user. The command does not abort.
                mWriter.WriteMessage($"\n*** Failed to draw solved string: {ex.Message}");
                Telemetry.TrackException(ex, "BranchCmd.DrawSolvedString");

                MessageBox.Show($"Failed to draw string: {ex.Message}",
                    "Branch - Drawing Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Two axes are laid through the centre of the group's bounding box, one along mRowAngle
        /// and one perpendicular to it. Each panel's signed distance to both axes is measured, and
        /// these distances place the panel in the matrix. For a box from (0,0) to (6,8), the centre
        /// pt3 is (3,4) and diagDist is 10.
        /// </summary>
        private bool BuildPanelMatrixFromGroup(PanelGroup panelGroup)
        {
            // These .Value reads need SetExtents to have run on the group first.
            Point2d pt1 = new Point2d(panelGroup.mMinX.Value, panelGroup.mMinY.Value); // min x, min y
            Point2d pt2 = new Point2d(panelGroup.mMaxX.Value, panelGroup.mMaxY.Value); // max x, max y
            Point2d pt3 = new Point2d((pt1.X + pt2.X) / 2, (pt1.Y + pt2.Y) / 2);
            double diagDist = pt1.GetDistanceTo(pt2);

            // The axis ends lie diagDist from the centre. Since that is the whole box diagonal,
            // every panel centre falls within the span of both segments.
            Point2d pt4 = pt3.Polar(mRowAngle + Math.PI, diagDist);
            Point2d pt5 = pt3.Polar(mRowAngle, diagDist);
            Point2d pt6 = pt3.Polar(mRowAngle - Math.PI / 2, diagDist);
            Point2d pt7 = pt3.Polar(mRowAngle + Math.PI / 2, diagDist);

            LineSegment2d pt45 = new LineSegment2d(pt4, pt5);
            LineSegment2d pt67 = new LineSegment2d(pt6, pt7);

            // The alignment tolerance comes from the drawing settings and is passed to
            // BuildSingleStringMatrix below.
            double tolerance = mDrawingProperties.Default.AlignmentTolerance;

            // Calculate distances for BuildSingleStringMatrix
            foreach (Panel panel in panelGroup.mPanels)
            {
                // Each distance is multiplied by FindSide's result for that axis so panels on
                // different sides can be told apart. The Y-axis value is also negated.
                panel.mDistanceToXaxis = pt45.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(pt45);
                panel.mDistanceToYaxis = pt67.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(pt67) * -1;
            }

            // Build the panel matrix with the single-string builder.
            int collisionCount = BranchCmdCore.BuildSingleStringMatrix(
                panelGroup.mPanels, tolerance, out mXPanelDictionary, out mYPanelDictionary, out mPanelArray);
            // BuildSingleStringMatrix fills mXPanelDictionary, mYPanelDictionary and mPanelArray
            // through its out parameters. The row count is array dimension 0 and the column count
            // is dimension 1.
            mRowCount = mPanelArray.GetLength(0);
            mColumnCount = mPanelArray.GetLength(1);

            // Any collision, even one, makes the method return false, and the caller then returns
            // without committing.
            if (collisionCount > 0)
            {
                mWriter.WriteMessage($"\n{collisionCount} panel(s) collided with an occupied matrix cell. The selection contains overlapping or duplicate modules. Command cancelled; no string was solved.");
                return false;
            }

            return true;
        }
    }
}
