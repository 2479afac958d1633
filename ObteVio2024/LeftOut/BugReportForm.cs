/*
 * Collects a bug report inside AutoCAD through a modal WinForms dialog and posts it as a multipart
 * form to a web form endpoint. The constructor captures the active document, and
 * InitializeFormState decides whether that drawing's saved file can be attached and how large it
 * is. On submit, the checkbox choices are copied into fields and the controls are locked.
 * SubmitBugReportAsync then builds the body from the description, a typed or signed-in email,
 * optional debug text from three collectors, and optional drawing and user-file attachments.
 * UpdateStatus reports each stage; success closes the dialog with OK, and failure re-enables the
 * form for another try.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Dialog built on Test1.BaseForm. Its designer layout lives in the Designer Code region at the
    /// end of the class.
    /// </summary>
    public class BugReportForm : Test1.BaseForm
    {
        /// <summary>
        /// Captured once in the constructor. Every later drawing check, path lookup and attachment
        /// uses this document, even if another document becomes active while the dialog is open.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document mDoc;
        private const string FORMSPREE_ENDPOINT = "https://formspree.io/f/YOUR_FORM_ID";
        /// <summary>
        /// One limit is shared by the drawing and the user-picked file: 25 * 1024 * 1024 =
        /// 26,214,400 bytes. Both checks use &gt;, so a file of exactly this size is still
        /// accepted.
        /// </summary>
        private const long MAX_FILE_SIZE_BYTES = 25 * 1024 * 1024; // 25MB

        /// <summary>
        /// These three flags are a snapshot taken by mSubmitButton_Click before any async work
        /// starts. SubmitBugReportAsync and GetEnvironmentInfo read them instead of the live
        /// checkboxes, which are disabled during submission.
        /// </summary>
        private bool mIncludeDrawing;
        private bool mIncludeDebugInfo;
        private bool mIncludeContactInfo;
        /// <summary>
        /// Full path of the user-chosen file, or null when none is selected or it was cleared. Only
        /// mScreenshotButton_Click sets it and only mClearScreenshotButton_Click resets it.
        /// </summary>
        private string mScreenshotPath;

        public BugReportForm()
        {
            // Must run first, because InitializeFormState reads and writes the controls this
            // creates.
            InitializeComponent();

            var docMgr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // MdiActiveDocument can be null when no drawing is open. Every helper below checks for
            // null before using mDoc.
            this.mDoc = docMgr.MdiActiveDocument;

            // Runs after mDoc is set, because the drawing checkbox state depends on that
            // document's file.
            InitializeFormState();
        }

        private void BugReportForm_Load(object sender, EventArgs e)
        {
        }

        private void InitializeFormState()
        {
            // False when there is no document or database, or when the drawing has never been
            // saved to an existing file.
            bool canAttachDrawing = CanAttachCurrentDrawing();

            mAttachDrawingCheckBox.Enabled = canAttachDrawing;

            if (!canAttachDrawing)
            {
                mAttachDrawingCheckBox.Checked = false;
                mAttachDrawingCheckBox.Text = "Include drawing - needed to diagnose (unavailable - not saved)";
            }
            else
            {
                // The drawing is attachable here, so its size decides the label. A 30 MB file is
                // 31,457,280 bytes, which exceeds the limit, so the box is disabled with "too
                // large: 30.0 MB". A 3.5 MB file keeps the box enabled and shows "3.5 MB".
                string drawingPath = GetCurrentDrawingPath();
                if (!string.IsNullOrEmpty(drawingPath) && System.IO.File.Exists(drawingPath))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(drawingPath);
                    double fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);

                    if (fileInfo.Length > MAX_FILE_SIZE_BYTES)
                    {
                        mAttachDrawingCheckBox.Enabled = false;
                        mAttachDrawingCheckBox.Text = $"Include drawing - needed to diagnose (too large: {fileSizeMB:F1} MB, max 25 MB)";
                    }
                    else
                    {
                        mAttachDrawingCheckBox.Text = $"Include drawing - needed to diagnose ({fileSizeMB:F1} MB, only used for debugging)";
                    }
                }
            }

            // The drawing box always starts unchecked, so the user has to opt in. Debug info and
            // contact sharing start checked.
            mAttachDrawingCheckBox.Checked = false;
            mDebugInfoCheckBox.Checked = true;
            // The designer leaves this box unchecked, so checking it here raises CheckedChanged.
            // That handler hides the email panel and prefills the email before the lines below
            // run.
            mContactInfoCheckBox.Checked = true;

            // Prefill email from auth if available
            if (Auth0Service.IsAuthenticated && !string.IsNullOrEmpty(Auth0Service.UserEmail))
            {
                mEmailTextBox.Text = Auth0Service.UserEmail;
            }

            // Initially hide email panel since contact info is checked
            mEmailPanel.Visible = false;
        }

        /// <summary>
        /// The email panel is shown only when account sharing is turned off, because ValidateForm
        /// then requires a typed address.
        /// </summary>
        private void mContactInfoCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            mEmailPanel.Visible = !mContactInfoCheckBox.Checked;

            // Prefill email from auth if available
            if (Auth0Service.IsAuthenticated && !string.IsNullOrEmpty(Auth0Service.UserEmail))
            {
                mEmailTextBox.Text = Auth0Service.UserEmail;
            }
        }

        /// <summary>
        /// Lets the user pick one extra file. The size is checked before the path is stored, so a
        /// rejected file leaves any earlier selection in place.
        /// </summary>
        private void mScreenshotButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Select File to Attach";
                dialog.Filter = "Common Files|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.pdf;*.xlsx;*.xls;*.csv;*.txt;*.doc;*.docx|" +
                              "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.bmp|" +
                              "PDF Files|*.pdf|" +
                              "Excel Files|*.xlsx;*.xls;*.csv|" +
                              "All Files|*.*";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(dialog.FileName);

                    // Same limit as the drawing. For example, a 40 MB PDF is refused with "40.0
                    // MB" and returns without changing mScreenshotPath.
                    if (fileInfo.Length > MAX_FILE_SIZE_BYTES)
                    {
                        double fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);
                        MessageBox.Show(
                            $"File is too large ({fileSizeMB:F1} MB). Maximum size is 25 MB.",
                            "File Too Large",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Only the path is kept here. The bytes are read at submit time by
                    // AddFileAttachment, so later edits to the file are included.
                    mScreenshotPath = dialog.FileName;
                    double fileSizeInMB = fileInfo.Length / (1024.0 * 1024.0);
                    mScreenshotLabel.Text = $"{fileInfo.Name} ({fileSizeInMB:F1} MB)";
                    mScreenshotLabel.ForeColor = Color.Black;
                    mClearScreenshotButton.Visible = true;
                }
            }
        }

        /// <summary>
        /// Restores the label text, grey colour and hidden Clear button that the designer sets at
        /// startup.
        /// </summary>
        private void mClearScreenshotButton_Click(object sender, EventArgs e)
        {
            mScreenshotPath = null;
            mScreenshotLabel.Text = "Screenshot, SolarEdge PDF, etc.";
            mScreenshotLabel.ForeColor = Color.Gray;
            mClearScreenshotButton.Visible = false;
        }

        /// <summary>
        /// Requires a non-empty Filename that exists on disk. An unsaved drawing fails either
        /// because the name is empty or because it does not point to an existing file.
        /// </summary>
        private bool CanAttachCurrentDrawing()
        {
            if (this.mDoc == null || this.mDoc.Database == null)
            {
                return false;
            }

            string drawingPath = this.mDoc.Database.Filename;

            return !string.IsNullOrEmpty(drawingPath) && System.IO.File.Exists(drawingPath);
        }

        /// <summary>
        /// Returns Filename without checking that the file exists. Callers do their own File.Exists
        /// check.
        /// </summary>
        private string GetCurrentDrawingPath()
        {
            if (this.mDoc == null || this.mDoc.Database == null)
            {
                return null;
            }
            return this.mDoc.Database.Filename;
        }

        /// <summary>
        /// Short header for the "context" field: plugin version, OS, and the drawing's file name
        /// only, or "Untitled" when Filename is empty.
        /// </summary>
        private string GetVersionInfo()
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine($"Plugin Version: {ObteVio.Properties.Resources.Version}");
            info.AppendLine($"OS: {Environment.OSVersion}");

            if (this.mDoc != null && this.mDoc.Database != null)
            {
                string drawingPath = this.mDoc.Database.Filename;
                string drawingName = string.IsNullOrEmpty(drawingPath) ? "Untitled" : System.IO.Path.GetFileName(drawingPath);
                info.AppendLine($"Drawing: {drawingName}");
            }

            return info.ToString();
        }

        /// <summary>
        /// Builds the "environment" text in sections. Each probe has its own try/catch, so a
        /// failing probe adds an error line and the later sections still run. The outer catch only
        /// covers the header lines between them.
        /// </summary>
        private string GetEnvironmentInfo()
        {
            StringBuilder info = new StringBuilder();

            try
            {
                info.AppendLine("=== AutoCAD Environment ===");

                // AutoCAD Version
                try
                {
                    info.AppendLine($"AutoCAD Version: {Autodesk.AutoCAD.ApplicationServices.Core.Application.Version}");
                }
                catch
                {
                    info.AppendLine("AutoCAD Version: Unable to retrieve");
                }

                // Drawing settings are read only when mDoc has a database. Otherwise the section
                // is skipped without a heading line.
                if (this.mDoc != null && this.mDoc.Database != null)
                {
                    try
                    {
                        // Drawing Units
                        object insUnitsVal = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS");
                        // INSUNITS comes back boxed and is converted to int for the lookup. A
                        // value that cannot convert throws into the catch below, which also drops
                        // the remaining settings in this block.
                        string units = GetUnitsDescription(Convert.ToInt32(insUnitsVal));
                        info.AppendLine($"Drawing Units (INSUNITS): {insUnitsVal} ({units})");

                        // Scale Settings
                        object dimScale = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DIMSCALE");
                        info.AppendLine($"Dimension Scale (DIMSCALE): {dimScale}");

                        object ltScale = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LTSCALE");
                        info.AppendLine($"Linetype Scale (LTSCALE): {ltScale}");

                        // Layout and Viewport
                        object ctab = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CTAB");
                        info.AppendLine($"Active Layout (CTAB): {ctab}");

                        object cvport = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT");
                        info.AppendLine($"Current Viewport (CVPORT): {cvport}");
                    }
                    catch (Exception ex)
                    {
                        info.AppendLine($"Drawing settings error: {ex.Message}");
                    }
                }

                // Recent Commands (if available)
                info.AppendLine("\n=== Recent Commands ===");
                try
                {
                    object cmdNames = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES");
                    info.AppendLine($"Active Commands (CMDNAMES): {cmdNames}");

                    // LASTPROMPT may come back null, which becomes an empty string. Longer text is
                    // cut to 200 characters plus "...", so a 350-character prompt becomes 203
                    // characters.
                    string lastCmd = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LASTPROMPT")?.ToString() ?? "";
                    if (lastCmd.Length > 200)
                    {
                        lastCmd = lastCmd.Substring(0, 200) + "...";
                    }
                    info.AppendLine($"Last Prompt: {lastCmd}");
                }
                catch (Exception ex)
                {
                    info.AppendLine($"Command history error: {ex.Message}");
                }

                // Auth status - wrap in its own try-catch
                info.AppendLine("\n=== User Authentication ===");
                try
                {
                    info.AppendLine($"Authenticated: {Auth0Service.IsAuthenticated}");
                    // Account details are written only when the user kept contact sharing on. This
                    // depends on mIncludeContactInfo being set by the submit handler before this
                    // method runs.
                    if (Auth0Service.IsAuthenticated && mIncludeContactInfo)
                    {
                        info.AppendLine($"User Email: {Auth0Service.UserEmail ?? "N/A"}");
                        info.AppendLine($"User Name: {Auth0Service.UserName ?? "N/A"}");
                        info.AppendLine($"User ID: {Auth0Service.UserId ?? "N/A"}");
                        info.AppendLine($"Token Expiry: {Auth0Service._tokenExpiry:o}");
                    }
                }
                catch (Exception ex)
                {
                    info.AppendLine($"Auth info error: {ex.Message}");
                }

                // System Info - wrap in its own try-catch
                info.AppendLine("\n=== System Resources ===");
                try
                {
                    // Passing false returns the current managed heap estimate without forcing a
                    // garbage collection first.
                    long totalMemory = GC.GetTotalMemory(false);
                    info.AppendLine($"Managed Memory: {totalMemory / (1024 * 1024):F1} MB");

                    // Try to get available memory
                    using (var pc = new PerformanceCounter("Memory", "Available MBytes"))
                    {
                        float availableMB = pc.NextValue();
                        info.AppendLine($"Available System Memory: {availableMB:F0} MB");
                    }
                }
                catch
                {
                    info.AppendLine($"Memory info: Unable to retrieve system memory");
                }

                // Screen/Display Info - wrap in its own try-catch
                try
                {
                    var screen = Screen.PrimaryScreen;
                    info.AppendLine($"Primary Screen: {screen.Bounds.Width}x{screen.Bounds.Height}");
                    info.AppendLine($"Working Area: {screen.WorkingArea.Width}x{screen.WorkingArea.Height}");
                    // Divides full bounds width by working-area width. With a 1920-pixel-wide
                    // screen and a bottom taskbar, both widths are 1920, giving 1.00.
                    info.AppendLine($"DPI Scale: {(screen.Bounds.Width / (double)screen.WorkingArea.Width):F2}");

                    // The screen count is written only when there is more than one monitor.
                    if (Screen.AllScreens.Length > 1)
                    {
                        info.AppendLine($"Total Screens: {Screen.AllScreens.Length}");
                    }
                }
                catch (Exception ex)
                {
                    info.AppendLine($"Screen info error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                info.AppendLine($"Error collecting environment info: {ex.Message}");
            }

            return info.ToString();
        }

        /// <summary>
        /// Maps the INSUNITS integer to a readable name. For example, 4 gives "Millimeters";
        /// anything outside 0 to 20 gives "Unknown".
        /// </summary>
        private string GetUnitsDescription(int insUnits)
        {
            // AutoCAD INSUNITS values
            switch (insUnits)
            {
                case 0: return "Unitless";
                case 1: return "Inches";
                case 2: return "Feet";
                case 3: return "Miles";
                case 4: return "Millimeters";
                case 5: return "Centimeters";
                case 6: return "Meters";
                case 7: return "Kilometers";
                case 8: return "Microinches";
                case 9: return "Mils";
                case 10: return "Yards";
                case 11: return "Angstroms";
                case 12: return "Nanometers";
                case 13: return "Microns";
                case 14: return "Decimeters";
                case 15: return "Decameters";
                case 16: return "Hectometers";
                case 17: return "Gigameters";
                case 18: return "Astronomical Units";
                case 19: return "Light Years";
                case 20: return "Parsecs";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Dumps the plugin's saved settings as labelled sections for the "settings" field. A
        /// single outer try wraps them, so an exception on one property stops every later section
        /// and appends one error line. TaggingInformation has its own try, so its failure alone
        /// does not stop the sections after it.
        /// </summary>
        private string GetUserSettings()
        {
            var defaults = ObteVio.Properties.Settings.Default;
            StringBuilder info = new StringBuilder();

            try
            {
                // Core Design Settings
                info.AppendLine("=== Design Settings ===");
                info.AppendLine($"InstallationDesign: {defaults.InstallationDesign}");
                info.AppendLine($"ModuleName: {defaults.ModuleName}");
                info.AppendLine($"ModuleSelection: {defaults.ModuleSelection}");
                info.AppendLine($"ModuleLayer: {defaults.ModuleLayer}");
                info.AppendLine($"InverterSelection: {defaults.InverterSelection}");
                info.AppendLine($"InverterBlock: {defaults.InverterBlock}");
                info.AppendLine($"InverterBlockSize: {defaults.InverterBlockSize}");

                // Electrical Specifications
                info.AppendLine("\n=== Electrical Parameters ===");
                info.AppendLine($"Vmp: {defaults.Vmp}");
                info.AppendLine($"Voc: {defaults.Voc}");
                info.AppendLine($"BVoc: {defaults.BVoc}");
                info.AppendLine($"Imp: {defaults.Imp}");
                info.AppendLine($"Pmp: {defaults.Pmp}");
                info.AppendLine($"MinTemp: {defaults.mintemp}");
                info.AppendLine($"WireSize: {defaults.WireSize}");
                info.AppendLine($"StringLength: {defaults.StringLength}");

                // Layer Settings
                info.AppendLine("\n=== Layer Settings ===");
                info.AppendLine($"StringLayer: {defaults.StringLayer}");
                info.AppendLine($"HomeRunLayer: {defaults.HomeRunLayer}");
                info.AppendLine($"PanelGroupLayer: {defaults.PanelGroupLayer}");

                // Geometry & Rendering
                info.AppendLine("\n=== Geometry Settings ===");
                info.AppendLine($"AlignmentTolerance: {defaults.AlignmentTolerance}");
                info.AppendLine($"BranchMaxOffset: {defaults.BranchMaxOffset}");
                info.AppendLine($"StringWidth: {defaults.StringWidth}");
                info.AppendLine($"TagHeight: {defaults.TagHeight}");
                info.AppendLine($"PanelGroupLabelHeight: {defaults.PanelGroupLabelHeight}");
                info.AppendLine($"PanelGroupOutlineWidth: {defaults.PanelGroupOutlineWidth}");

                // Design Features
                info.AppendLine("\n=== Feature Settings ===");
                info.AppendLine($"ExtractPanelsFromRackBlocks: {defaults.ExtractPanelsFromRackBlocks}");
                info.AppendLine($"UseInverterColor: {defaults.UseInverterColor}");
                info.AppendLine($"UseCombinerBox: {defaults.UseCombinerBox}");
                info.AppendLine($"CombinerBoxSize: {defaults.CombinerBoxSize}");
                info.AppendLine($"CombinerBoxConnections: {defaults.CombinerBoxConnections}");
                info.AppendLine($"CombinerBlock: {defaults.CombinerBlock}");
                info.AppendLine($"TagColor: {defaults.TagColor}");
                info.AppendLine($"LabelPlacement: {defaults.LabelPlacement}");
                info.AppendLine($"CompletedSetup: {defaults.CompletedSetup}");

                // Optimizer/Inverter Settings
                info.AppendLine("\n=== Inverter/Optimizer Settings ===");
                info.AppendLine($"NumMppt: {defaults.NumMppt}");
                info.AppendLine($"StringsPerMppt: {defaults.StringsPerMppt}");
                info.AppendLine($"OptimizerBlock: {defaults.OptimizerBlock}");
                info.AppendLine($"OptimizerBlockTemplatePath: {defaults.OptimizerBlockTemplatePath}");
                info.AppendLine($"LocalInverterList: {defaults.LocalInverterList}");
                info.AppendLine($"OptimizationFrequency: {defaults.OptimizationFrequency}");

                // Design Parameters  
                info.AppendLine("\n=== Panel/Group Counts ===");
                info.AppendLine($"NumGroups: {defaults.NumGroups}");
                info.AppendLine($"NumPanels: {defaults.NumPanels}");
                info.AppendLine($"NumPanelsInSequence: {defaults.NumPanelsInSequence}");

                // Complex Settings (show that they exist)
                info.AppendLine("\n=== Tagging Information ===");
                try
                {
                    // Prints only the object's ToString result, or "null".
                    var taggingInfo = defaults.TaggingInformation;
                    info.AppendLine($"TaggingInformation: {(taggingInfo != null ? taggingInfo.ToString() : "null")}");
                }
                catch
                {
                    info.AppendLine($"TaggingInformation: Unable to retrieve");
                }

                // UI Settings
                info.AppendLine("\n=== UI/Dialog Settings ===");
                info.AppendLine($"BranchDialogWidth: {defaults.BranchDialogWidth}");
                info.AppendLine($"HomeRunExportFolder: {defaults.HomeRunExportFolder}");
                info.AppendLine($"HomeRunExportDialogWidth: {defaults.HomeRunExportDialogWidth}");
                info.AppendLine($"HomeRunExportDialogHeight: {defaults.HomeRunExportDialogHeight}");

                // Demo/Training State
                info.AppendLine("\n=== Demo State ===");
                info.AppendLine($"DemoFormNumber: {defaults.DemoFormNumber}");
                info.AppendLine($"DemoTrack: {defaults.DemoTrack}");
                info.AppendLine($"DemoStepNumber: {defaults.DemoStepNumber}");
                info.AppendLine($"DemoInErrorState: {defaults.DemoInErrorState}");
                info.AppendLine($"DemoInTroubleshootState: {defaults.DemoInTroubleshootState}");
            }
            catch (Exception ex)
            {
                info.AppendLine($"Error reading settings: {ex.Message}");
            }

            return info.ToString();
        }

        /// <summary>
        /// An async void event handler, so every exception from the submission path has to be
        /// caught here or it would escape the UI event.
        /// </summary>
        private async void mSubmitButton_Click(object sender, EventArgs e)
        {
            if (!ValidateForm())
            {
                return;
            }

            // The flags must be read before SetFormEnabled(false), which disables the drawing
            // checkbox. Requiring Enabled keeps an unsaved or oversized drawing out even if its
            // box is checked.
            mIncludeDrawing = mAttachDrawingCheckBox.Checked && mAttachDrawingCheckBox.Enabled;
            mIncludeDebugInfo = mDebugInfoCheckBox.Checked;
            mIncludeContactInfo = mContactInfoCheckBox.Checked;

            // Locks all inputs, including Cancel, for the whole upload, so the dialog cannot be
            // closed or changed mid-request.
            SetFormEnabled(false);

            // Update status to show we're processing
            UpdateStatus("Preparing bug report...");

            try
            {
                // Submit directly to Formspree
                bool success = await SubmitBugReportAsync();

                if (success)
                {
                    MessageBox.Show(
                        "Bug report submitted successfully. Thank you for your feedback!",
                        "Bug Report",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    // Setting DialogResult lets a caller using ShowDialog see the success. Close
                    // then ends the dialog.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    // Reached when the server returns a non-success status. SubmitBugReportAsync
                    // has already shown the status and response body, so only the label changes
                    // and the form is unlocked for a retry.
                    mStatusLabel.Text = "Submission failed. Please try again.";
                    SetFormEnabled(true);
                }
            }
            catch (Exception ex)
            {
                // Covers network errors and timeouts thrown by the request. Attachment read errors
                // are caught and shown inside the attachment helpers instead.
                MessageBox.Show(
                    $"Error submitting bug report:\n{ex.Message}\n\nPlease try again or contact support directly.",
                    "Bug Report Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                mStatusLabel.Text = "Submission failed.";
                SetFormEnabled(true);
            }
        }

        /// <summary>
        /// Two rules: the description must contain non-whitespace text, and when account sharing is
        /// off, a syntactically valid email is required. On failure the relevant control gets focus
        /// and the email panel is forced visible.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(mDescriptionTextBox.Text))
            {
                MessageBox.Show(
                    "Please describe the bug.",
                    "Validation Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                mDescriptionTextBox.Focus();
                return false;
            }

            if (!mContactInfoCheckBox.Checked)
            {
                string email = mEmailTextBox.Text.Trim();
                if (string.IsNullOrEmpty(email) || !IsValidEmail(email))
                {
                    mEmailPanel.Visible = true;
                    MessageBox.Show(
                        "Since you opted out of sharing your login info, please provide an email address so we can follow up on your bug report.",
                        "Email Required",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    mEmailTextBox.Focus();
                    return false;
                }
            }

            return true;
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> SubmitBugReportAsync()
        {
            // Sets the protocol for the whole process through ServicePointManager, not just for
            // this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // A new client per submission, disposed at the end. The two-minute timeout has to
            // cover uploading attachments of up to 25 MB each.
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(2);
                // Asks for a JSON reply so the response body shown on failure is readable text.
                client.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using (var content = new System.Net.Http.MultipartFormDataContent())
                {
                    // Add bug report fields
                    content.Add(new System.Net.Http.StringContent(mDescriptionTextBox.Text.Trim()), "description");
                    // UTC round-trip ("o") format, such as 2024-01-02T03:04:05.0000000Z, so the
                    // time is unambiguous across time zones.
                    content.Add(new System.Net.Http.StringContent(DateTime.UtcNow.ToString("o")), "timestamp");

                    // Email: always include the email field if user typed one
                    string emailFromField = mEmailTextBox.Text.Trim();
                    if (!string.IsNullOrEmpty(emailFromField))
                    {
                        content.Add(new System.Net.Http.StringContent(emailFromField), "email");
                    }
                    else if (mIncludeContactInfo && Auth0Service.IsAuthenticated)
                    {
                        // Fallback: use Auth0 email if no manual input and sharing is enabled
                        if (!string.IsNullOrEmpty(Auth0Service.UserEmail))
                        {
                            content.Add(new System.Net.Http.StringContent(Auth0Service.UserEmail), "email");
                        }
                        if (!string.IsNullOrEmpty(Auth0Service.UserName))
                        {
                            content.Add(new System.Net.Http.StringContent(Auth0Service.UserName), "user_name");
                        }
                        if (!string.IsNullOrEmpty(Auth0Service.UserId))
                        {
                            content.Add(new System.Net.Http.StringContent(Auth0Service.UserId), "user_id");
                        }
                    }

                    // Add debug info in the 'context' field if checkbox is checked
                    if (mIncludeDebugInfo)
                    {
                        UpdateStatus("Collecting debug information...");
                        content.Add(new System.Net.Http.StringContent(GetVersionInfo()), "context");
                        content.Add(new System.Net.Http.StringContent(GetUserSettings()), "settings");
                        content.Add(new System.Net.Http.StringContent(GetEnvironmentInfo()), "environment");
                    }
                    else
                    {
                        // Still describe the plugin version even without full debug info
                        content.Add(new System.Net.Http.StringContent(
                            "Plugin Version: " + ObteVio.Properties.Resources.Version
                        ), "context");
                        content.Add(new System.Net.Http.StringContent("User opted out of debug info collection"), "settings");
                    }

                    // Add drawing file if requested
                    if (mIncludeDrawing)
                    {
                        // The drawing goes into the body before the user file. A read failure
                        // shows a warning and submission continues without the drawing.
                        await AddDrawingAttachment(content);
                    }

                    // Add user attached file if selected
                    if (!string.IsNullOrEmpty(mScreenshotPath) && System.IO.File.Exists(mScreenshotPath))
                    {
                        await AddFileAttachment(content);
                    }

                    // Submit to Formspree
                    UpdateStatus("Sending report...");
                    var response = await client.PostAsync(FORMSPREE_ENDPOINT, content);

                    // Show debug message with response code on failure
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Formspree returned: {response.StatusCode}\n\n{responseBody}", "Debug Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    return response.IsSuccessStatusCode;
                }
            }
        }

        /// <summary>
        /// Re-fetches the path and skips quietly if the file is gone. The size is not checked again
        /// here; that limit is applied only when the form opens.
        /// </summary>
        private async Task AddDrawingAttachment(System.Net.Http.MultipartFormDataContent content)
        {
            string drawingPath = GetCurrentDrawingPath();

            if (!string.IsNullOrEmpty(drawingPath) && System.IO.File.Exists(drawingPath))
            {
                UpdateStatus("Reading drawing file...");

                try
                {
                    string fileName = System.IO.Path.GetFileName(drawingPath);
                    byte[] fileBytes;

                    // FileShare.ReadWrite lets the file open even when another handle has it open
                    // for writing. The whole file is read into memory in one buffer.
                    using (var fs = new System.IO.FileStream(drawingPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        fileBytes = new byte[fs.Length];
                        await fs.ReadAsync(fileBytes, 0, fileBytes.Length);
                    }

                    // An empty file adds no part to the body.
                    if (fileBytes.Length > 0)
                    {
                        string safeFileName = SanitizeFileName(fileName);
                        var fileContent = new System.Net.Http.ByteArrayContent(fileBytes);
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        // The drawing is sent under the field "attachment". The user file uses
                        // "file_attachment", so both can be present in one request.
                        content.Add(fileContent, "attachment", safeFileName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Could not read drawing file:\n{ex.Message}",
                        "File Read Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Reads the user file on a thread-pool thread through Task.Run, so the dialog is not
        /// blocked during the read. Errors are shown as a warning and the report is still sent.
        /// </summary>
        private async Task AddFileAttachment(System.Net.Http.MultipartFormDataContent content)
        {
            UpdateStatus("Reading attachment...");

            try
            {
                string fileName = System.IO.Path.GetFileName(mScreenshotPath);

                byte[] fileBytes = await Task.Run(() => System.IO.File.ReadAllBytes(mScreenshotPath));

                if (fileBytes.Length > 0)
                {
                    string safeFileName = SanitizeFileName(fileName);
                    var fileContent = new System.Net.Http.ByteArrayContent(fileBytes);

                    // Determine content type based on file extension
                    string extension = System.IO.Path.GetExtension(mScreenshotPath).ToLowerInvariant();
                    // The content type is chosen from the lower-cased extension. "Report.PDF"
                    // becomes ".pdf" and gets application/pdf; an unlisted or missing extension
                    // falls back to application/octet-stream.
                    string contentType = extension switch
                    {
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        ".bmp" => "image/bmp",
                        ".pdf" => "application/pdf",
                        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                        ".xls" => "application/vnd.ms-excel",
                        ".csv" => "text/csv",
                        ".txt" => "text/plain",
                        ".doc" => "application/msword",
                        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                        _ => "application/octet-stream"
                    };

                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                    content.Add(fileContent, "file_attachment", safeFileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not read attached file:\n{ex.Message}",
                    "File Read Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces parentheses, square brackets and spaces with underscores and leaves other
        /// characters as they are. For example, "Site Plan (rev 2).dwg" becomes
        /// "Site_Plan__rev_2_.dwg".
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            return fileName
                .Replace("(", "_")
                .Replace(")", "_")
                .Replace(" ", "_")
                .Replace("[", "_")
                .Replace("]", "_");
        }

        /// <summary>
        /// Sets every input and both buttons at once. When re-enabling, the drawing box is enabled
        /// only if CanAttachCurrentDrawing still passes, so an unsaved drawing stays unavailable.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            mDescriptionTextBox.Enabled = enabled;
            mScreenshotButton.Enabled = enabled;
            mClearScreenshotButton.Enabled = enabled;
            mAttachDrawingCheckBox.Enabled = enabled && CanAttachCurrentDrawing();
            mDebugInfoCheckBox.Enabled = enabled;
            mContactInfoCheckBox.Enabled = enabled;
            mEmailTextBox.Enabled = enabled;
            mSubmitButton.Enabled = enabled;
            mCancelButton.Enabled = enabled;
        }

        /// <summary>
        /// Shows the status label, which starts hidden, and pumps pending window messages so the
        /// new text paints between the awaited steps of the submission.
        /// </summary>
        private void UpdateStatus(string message)
        {
            mStatusLabel.Text = message;
            mStatusLabel.Visible = true;

            // Force immediate UI update
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception ex)
            {
                // Don't fail form submission over a cosmetic pump, but record
                // it so a chronically failing pump is visible in telemetry.
                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "BugReportForm.UpdateStatus.Pump");
            }
        }

        /// <summary>
        /// Returns Cancel to a ShowDialog caller. Nothing is sent.
        /// </summary>
        private void mCancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Disposes the designer's component container, if one was created, before the base form
        /// cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer Code

        /// <summary>
        /// Left null by InitializeComponent, so Dispose skips it.
        /// </summary>
        private IContainer components = null;
        private Label mDescriptionLabel;
        private TextBox mDescriptionTextBox;
        private Button mScreenshotButton;
        private Label mScreenshotLabel;
        private Button mClearScreenshotButton;
        private CheckBox mAttachDrawingCheckBox;
        private CheckBox mDebugInfoCheckBox;
        private CheckBox mContactInfoCheckBox;
        private System.Windows.Forms.Panel mEmailPanel;
        private System.Windows.Forms.Label mEmailLabel;
        private System.Windows.Forms.TextBox mEmailTextBox;
        private Label mStatusLabel;
        private Button mSubmitButton;
        private Button mCancelButton;

        /// <summary>
        /// Creates every control, sets positions and tab order, and wires the Click, CheckedChanged
        /// and Load handlers. The status label, email panel and Clear button start hidden;
        /// InitializeFormState and the event handlers later change their visibility.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new ComponentResourceManager(typeof(BugReportForm));
            mDescriptionLabel = new Label();
            mDescriptionTextBox = new TextBox();
            mAttachDrawingCheckBox = new CheckBox();
            mSubmitButton = new Button();
            mCancelButton = new Button();
            mStatusLabel = new Label();
            mDebugInfoCheckBox = new CheckBox();
            mContactInfoCheckBox = new CheckBox();
            mEmailPanel = new Panel();
            mEmailLabel = new Label();
            mEmailTextBox = new TextBox();
            mScreenshotButton = new Button();
            mScreenshotLabel = new Label();
            mClearScreenshotButton = new Button();
            mEmailPanel.SuspendLayout();
            SuspendLayout();
            //
            // mDescriptionLabel
            //
            mDescriptionLabel.AutoSize = true;
            mDescriptionLabel.Location = new Point(12, 15);
            mDescriptionLabel.Name = "mDescriptionLabel";
            mDescriptionLabel.Size = new Size(163, 13);
            mDescriptionLabel.TabIndex = 0;
            mDescriptionLabel.Text = "Please describe the bug in detail:";
            //
            // mDescriptionTextBox
            //
            mDescriptionTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mDescriptionTextBox.Location = new Point(12, 31);
            mDescriptionTextBox.Multiline = true;
            mDescriptionTextBox.Name = "mDescriptionTextBox";
            mDescriptionTextBox.ScrollBars = ScrollBars.Vertical;
            mDescriptionTextBox.Size = new Size(460, 120);
            mDescriptionTextBox.TabIndex = 1;
            //
            // mAttachDrawingCheckBox
            //
            mAttachDrawingCheckBox.AutoSize = true;
            mAttachDrawingCheckBox.Location = new Point(12, 195);
            mAttachDrawingCheckBox.Name = "mAttachDrawingCheckBox";
            mAttachDrawingCheckBox.Size = new Size(326, 17);
            mAttachDrawingCheckBox.TabIndex = 5;
            mAttachDrawingCheckBox.Text = "Include drawing - needed to diagnose (only used for debugging)";
            mAttachDrawingCheckBox.UseVisualStyleBackColor = true;
            //
            // mSubmitButton
            //
            mSubmitButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mSubmitButton.Location = new Point(316, 365);
            mSubmitButton.Name = "mSubmitButton";
            mSubmitButton.Size = new Size(75, 23);
            mSubmitButton.TabIndex = 10;
            mSubmitButton.Text = "Submit";
            mSubmitButton.UseVisualStyleBackColor = true;
            mSubmitButton.Click += mSubmitButton_Click;
            //
            // mCancelButton
            //
            mCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mCancelButton.Location = new Point(397, 365);
            mCancelButton.Name = "mCancelButton";
            mCancelButton.Size = new Size(75, 23);
            mCancelButton.TabIndex = 11;
            mCancelButton.Text = "Cancel";
            mCancelButton.UseVisualStyleBackColor = true;
            mCancelButton.Click += mCancelButton_Click;
            //
            // mStatusLabel
            //
            mStatusLabel.AutoSize = true;
            mStatusLabel.ForeColor = Color.Blue;
            mStatusLabel.Location = new Point(12, 345);
            mStatusLabel.Name = "mStatusLabel";
            mStatusLabel.Size = new Size(0, 13);
            mStatusLabel.TabIndex = 9;
            mStatusLabel.Visible = false;
            //
            // mDebugInfoCheckBox
            //
            mDebugInfoCheckBox.Location = new Point(12, 220);
            mDebugInfoCheckBox.Name = "mDebugInfoCheckBox";
            mDebugInfoCheckBox.Size = new Size(460, 30);
            mDebugInfoCheckBox.TabIndex = 6;
            mDebugInfoCheckBox.Text = "Include debug info - needed to diagnose (only used for debugging)";
            mDebugInfoCheckBox.UseVisualStyleBackColor = true;
            //
            // mContactInfoCheckBox
            //
            mContactInfoCheckBox.Location = new Point(12, 250);
            mContactInfoCheckBox.Name = "mContactInfoCheckBox";
            mContactInfoCheckBox.Size = new Size(460, 30);
            mContactInfoCheckBox.TabIndex = 7;
            mContactInfoCheckBox.Text = "Include my account email so you can follow up with results";
            mContactInfoCheckBox.UseVisualStyleBackColor = true;
            mContactInfoCheckBox.CheckedChanged += mContactInfoCheckBox_CheckedChanged;
            //
            // mEmailPanel
            //
            mEmailPanel.Controls.Add(mEmailLabel);
            mEmailPanel.Controls.Add(mEmailTextBox);
            mEmailPanel.Location = new Point(12, 285);
            mEmailPanel.Name = "mEmailPanel";
            mEmailPanel.Size = new Size(460, 50);
            mEmailPanel.TabIndex = 8;
            mEmailPanel.Visible = false;
            //
            // mEmailLabel
            //
            mEmailLabel.AutoSize = true;
            mEmailLabel.Location = new Point(0, 5);
            mEmailLabel.Name = "mEmailLabel";
            mEmailLabel.Size = new Size(284, 13);
            mEmailLabel.TabIndex = 0;
            mEmailLabel.Text = "Email (required for follow-up since debug info not included):";
            //
            // mEmailTextBox
            //
            mEmailTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mEmailTextBox.Location = new Point(0, 24);
            mEmailTextBox.Name = "mEmailTextBox";
            mEmailTextBox.Size = new Size(460, 20);
            mEmailTextBox.TabIndex = 1;
            //
            // mScreenshotButton
            //
            mScreenshotButton.Location = new Point(12, 160);
            mScreenshotButton.Name = "mScreenshotButton";
            mScreenshotButton.Size = new Size(120, 23);
            mScreenshotButton.TabIndex = 2;
            mScreenshotButton.Text = "Attach File...";
            mScreenshotButton.UseVisualStyleBackColor = true;
            mScreenshotButton.Click += mScreenshotButton_Click;
            //
            // mScreenshotLabel
            //
            mScreenshotLabel.ForeColor = Color.Gray;
            mScreenshotLabel.Location = new Point(138, 165);
            mScreenshotLabel.Name = "mScreenshotLabel";
            mScreenshotLabel.Size = new Size(260, 13);
            mScreenshotLabel.TabIndex = 3;
            mScreenshotLabel.Text = "Screenshot, SolarEdge PDF, etc.";
            //
            // mClearScreenshotButton
            //
            mClearScreenshotButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mClearScreenshotButton.Location = new Point(410, 160);
            mClearScreenshotButton.Name = "mClearScreenshotButton";
            mClearScreenshotButton.Size = new Size(62, 23);
            mClearScreenshotButton.TabIndex = 4;
            mClearScreenshotButton.Text = "Clear";
            mClearScreenshotButton.UseVisualStyleBackColor = true;
            mClearScreenshotButton.Visible = false;
            mClearScreenshotButton.Click += mClearScreenshotButton_Click;
            //
            // BugReportForm
            //
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new Size(484, 400);
            Controls.Add(mDescriptionLabel);
            Controls.Add(mDescriptionTextBox);
            Controls.Add(mScreenshotButton);
            Controls.Add(mScreenshotLabel);
            Controls.Add(mClearScreenshotButton);
            Controls.Add(mAttachDrawingCheckBox);
            Controls.Add(mDebugInfoCheckBox);
            Controls.Add(mContactInfoCheckBox);
            Controls.Add(mEmailPanel);
            Controls.Add(mStatusLabel);
            Controls.Add(mSubmitButton);
            Controls.Add(mCancelButton);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "BugReportForm";
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Branch - Bug Report";
            Load += BugReportForm_Load;
            mEmailPanel.ResumeLayout(false);
            mEmailPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
