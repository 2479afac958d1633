/*
 * Gathers a bug description, optional attachments and diagnostic text in a dialog, then posts them
 * all as one multipart form to a fixed HTTPS endpoint. The constructor records the active AutoCAD
 * document, and InitializeFormState sets the initial checkbox and label states from that drawing.
 * On Submit, the checkbox choices are copied into fields before SubmitBugReportAsync runs, because
 * the report builders and GetEnvironmentInfo read those fields rather than the controls.
 * SubmitBugReportAsync builds the form parts, calls the attachment helpers and sends the request.
 * UpdateStatus pumps messages between steps so the status label repaints while the work runs on
 * the UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using ObteVio;
using ModernDialogs;
using Test1;
using Test1.TelemetryUtils;

namespace ObteVio
{
    public partial class BugReportForm : BaseForm
    {
        /// <summary>
        /// Captured once in the constructor; null when no document is active, and every
        /// drawing-related helper checks for that before touching Database.
        /// </summary>
        private Document mDoc;
        /// <summary>
        /// Every report is sent here as a single multipart POST; nothing else in the form reads it.
        /// </summary>
        private const string FORMSPREE_ENDPOINT = "https://formspree.io/f/YOUR_FORM_ID";
        /// <summary>
        /// 25 * 1024 * 1024 = 26,214,400 bytes. It is checked when the dialog opens for the drawing
        /// and when the user picks a file, not again at send time.
        /// </summary>
        private const long MAX_FILE_SIZE_BYTES = 25 * 1024 * 1024;

        /// <summary>
        /// These three flags are snapshots of the checkboxes taken in mSubmitButton_Click. They
        /// stay false until the first submit, so GetEnvironmentInfo leaves out account details if
        /// it is called before then.
        /// </summary>
        private bool mIncludeDrawing;
        private bool mIncludeDebugInfo;
        private bool mIncludeContactInfo;
        /// <summary>
        /// Null until the user picks a file, and reset to null by the Clear button.
        /// SubmitBugReportAsync attaches it only if it is non-empty and the file still exists.
        /// </summary>
        private string mScreenshotPath;

        /// <summary>
        /// InitializeComponent must run first because InitializeFormState writes to the controls it
        /// creates.
        /// </summary>
        public BugReportForm()
        {
            InitializeComponent();

            // Whichever document is active when the dialog is built is the one reported on, even
            // if the user switches drawings while it is open.
            DocumentCollection dm = acApp.DocumentManager;
            mDoc = dm.MdiActiveDocument;

            // Setting mContactInfoCheckBox.Checked to true in here raises its CheckedChanged
            // handler. That handler hides the email panel and pre-fills the email box before this
            // method hides the panel again itself.
            InitializeFormState();
        }

        private void BugReportForm_Load(object sender, EventArgs e) { }

        /// <summary>
        /// Sets the drawing checkbox's enabled state and caption from the saved drawing's size,
        /// checks debug info and contact info by default, and pre-fills the email box with the
        /// signed-in address.
        /// </summary>
        private void InitializeFormState()
        {
            bool canAttachDrawing = CanAttachCurrentDrawing();
            mAttachDrawingCheckBox.Enabled = canAttachDrawing;

            // An unsaved or missing drawing has no file to upload, so the option is disabled and
            // its caption explains why.
            if (!canAttachDrawing)
            {
                mAttachDrawingCheckBox.Checked = false;
                mAttachDrawingCheckBox.Text = "Include drawing - needed to diagnose (unavailable - not saved)";
            }
            else
            {
                string drawingPath = GetCurrentDrawingPath();
                if (!string.IsNullOrEmpty(drawingPath) && File.Exists(drawingPath))
                {
                    FileInfo fileInfo = new FileInfo(drawingPath);
                    // The size is shown in megabytes with one decimal. For example, 31,457,280
                    // bytes / 1,048,576 = 30.0, which is over the 25 MB limit, so the caption
                    // reads "too large: 30.0 MB, max 25 MB" and the box is disabled.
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

            // Every branch ends with the drawing unchecked, so the user must opt in to uploading
            // it.
            mAttachDrawingCheckBox.Checked = false;
            mDebugInfoCheckBox.Checked = true;
            mContactInfoCheckBox.Checked = true;

            // The box is filled only when Auth0Service reports a signed-in user with a non-empty
            // email; otherwise it keeps whatever text it already had.
            if (Auth0Service.IsAuthenticated && !string.IsNullOrEmpty(Auth0Service.UserEmail))
            {
                mEmailTextBox.Text = Auth0Service.UserEmail;
            }
            // The email panel starts hidden because contact info is checked by default; it appears
            // only when that box is unchecked or when validation asks for an address.
            mEmailPanel.Visible = false;
        }

        /// <summary>
        /// Opting out of account contact info shows the manual email panel, and opting back in
        /// hides it. Each change also re-copies the signed-in email into the box, replacing
        /// anything the user typed.
        /// </summary>
        private void mContactInfoCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            mEmailPanel.Visible = !mContactInfoCheckBox.Checked;

            if (Auth0Service.IsAuthenticated && !string.IsNullOrEmpty(Auth0Service.UserEmail))
            {
                mEmailTextBox.Text = Auth0Service.UserEmail;
            }
        }

        /// <summary>
        /// Lets the user pick one extra file. Files over the size limit are rejected with a warning
        /// and leave any earlier selection unchanged.
        /// </summary>
        private void mScreenshotButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Select File to Attach";
                // Each filter is a "label|patterns" pair, with patterns separated by semicolons.
                // The first pair is the default and covers every extension that AddFileAttachment
                // maps to a specific MIME type.
                dlg.Filter = "Common Files|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.pdf;*.xlsx;*.xls;*.csv;*.txt;*.doc;*.docx|" +
                            "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.bmp|" +
                            "PDF Files|*.pdf|" +
                            "Excel Files|*.xlsx;*.xls;*.csv|" +
                            "All Files|*.*";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    FileInfo fi = new FileInfo(dlg.FileName);
                    // The size is checked only here, at selection time. If the file grows
                    // afterwards, it is still uploaded as long as it exists.
                    if (fi.Length > MAX_FILE_SIZE_BYTES)
                    {
                        double fileSizeMB = fi.Length / (1024.0 * 1024.0);
                        MessageBox.Show($"File is too large ({fileSizeMB:F1} MB). Maximum size is 25 MB.",
                            "File Too Large", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // A successful pick replaces any previous one. The label shows the name and
                    // size, for example "log.txt (0.3 MB)", turns black, and the Clear button
                    // appears.
                    mScreenshotPath = dlg.FileName;
                    double newFileSizeMB = fi.Length / (1024.0 * 1024.0);
                    mScreenshotLabel.Text = $"{fi.Name} ({newFileSizeMB:F1} MB)";
                    mScreenshotLabel.ForeColor = System.Drawing.Color.Black;
                    mClearScreenshotButton.Visible = true;
                }
            }
        }

        /// <summary>
        /// Puts the label text, gray color and hidden Clear button back the way InitializeComponent
        /// set them, so the next submit sends no extra file.
        /// </summary>
        private void mClearScreenshotButton_Click(object sender, EventArgs e)
        {
            mScreenshotPath = null;
            mScreenshotLabel.Text = "Screenshot, SolarEdge PDF, etc.";
            mScreenshotLabel.ForeColor = System.Drawing.Color.Gray;
            mClearScreenshotButton.Visible = false;
        }

        /// <summary>
        /// Returns true only when there is an active document whose database has a non-empty
        /// filename that exists on disk. SetFormEnabled calls it again when re-enabling the form.
        /// </summary>
        private bool CanAttachCurrentDrawing()
        {
            if (mDoc == null || mDoc.Database == null) return false;
            string filename = mDoc.Database.Filename;
            // A new, never-saved drawing fails this check because its filename is empty or does
            // not point to a file on disk.
            return !string.IsNullOrEmpty(filename) && File.Exists(filename);
        }

        /// <summary>
        /// Returns the database filename without checking that it exists; callers run their own
        /// File.Exists check before reading it.
        /// </summary>
        private string GetCurrentDrawingPath()
        {
            if (mDoc == null || mDoc.Database == null) return null;
            return mDoc.Database.Filename;
        }

        /// <summary>
        /// A short header that is always sent with debug info: plugin version, OS and the drawing's
        /// file name only, not its full path.
        /// </summary>
        private string GetVersionInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Plugin Version: {Properties.Resources.Version}");
            sb.AppendLine($"OS: {Environment.OSVersion}");

            if (mDoc != null && mDoc.Database != null)
            {
                string drawingPath = mDoc.Database.Filename;
                // An empty filename is reported as "Untitled".
                string drawingName = string.IsNullOrEmpty(drawingPath) ? "Untitled" : Path.GetFileName(drawingPath);
                sb.AppendLine($"Drawing: {drawingName}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a sectioned text dump. Each section has its own try/catch, so a failure writes an
        /// error line for that section and the following sections are still collected; the outer
        /// catch covers anything else.
        /// </summary>
        private string GetEnvironmentInfo()
        {
            StringBuilder sb = new StringBuilder();
            
            try
            {
                // AutoCAD Version and Environment
                sb.AppendLine("=== AutoCAD Environment ===");
                // The catch-all keeps a failed version lookup from stopping the rest of the dump.
                try
                {
                    sb.AppendLine($"AutoCAD Version: {acApp.Version}");
                }
                catch
                {
                    sb.AppendLine("AutoCAD Version: Unable to retrieve");
                }

                // Drawing Units and Settings
                if (mDoc != null && mDoc.Database != null)
                {
                    // All five system variables share one try, so if one read throws, the ones
                    // after it are replaced by a single error line.
                    try
                    {
                        object insUnits = acApp.GetSystemVariable("INSUNITS");
                        // Convert.ToInt32 turns the boxed variable value into the integer code
                        // that GetUnitsDescription maps to a name.
                        string unitsDesc = GetUnitsDescription(Convert.ToInt32(insUnits));
                        sb.AppendLine($"Drawing Units (INSUNITS): {insUnits} ({unitsDesc})");
                        
                        object dimScale = acApp.GetSystemVariable("DIMSCALE");
                        sb.AppendLine($"Dimension Scale (DIMSCALE): {dimScale}");
                        
                        object ltScale = acApp.GetSystemVariable("LTSCALE");
                        sb.AppendLine($"Linetype Scale (LTSCALE): {ltScale}");
                        
                        object ctab = acApp.GetSystemVariable("CTAB");
                        sb.AppendLine($"Active Layout (CTAB): {ctab}");
                        
                        object cvport = acApp.GetSystemVariable("CVPORT");
                        sb.AppendLine($"Current Viewport (CVPORT): {cvport}");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"Drawing settings error: {ex.Message}");
                    }
                }

                // Active commands and last prompt
                sb.AppendLine("\n=== Recent Commands ===");
                try
                {
                    object cmdNames = acApp.GetSystemVariable("CMDNAMES");
                    sb.AppendLine($"Active Commands (CMDNAMES): {cmdNames}");
                    
                    // A null prompt becomes an empty string. Anything over 200 characters is cut
                    // to its first 200 plus "...", so a 250-character prompt is logged as 203
                    // characters.
                    string lastPrompt = acApp.GetSystemVariable("LASTPROMPT")?.ToString() ?? "";
                    if (lastPrompt.Length > 200)
                        lastPrompt = lastPrompt.Substring(0, 200) + "...";
                    sb.AppendLine($"Last Prompt: {lastPrompt}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Command history error: {ex.Message}");
                }

                // User Authentication Info
                sb.AppendLine("\n=== User Authentication ===");
                try
                {
                    sb.AppendLine($"Authenticated: {Auth0Service.IsAuthenticated}");
                    // Email, name, id and token expiry are added only if the user kept the
                    // contact-info box checked at submit time; otherwise only the authenticated
                    // flag is written.
                    if (Auth0Service.IsAuthenticated && mIncludeContactInfo)
                    {
                        sb.AppendLine($"User Email: {Auth0Service.UserEmail ?? "N/A"}");
                        sb.AppendLine($"User Name: {Auth0Service.UserName ?? "N/A"}");
                        sb.AppendLine($"User ID: {Auth0Service.UserId ?? "N/A"}");
                        // The "O" format writes the expiry as a round-trip ISO 8601 timestamp.
                        sb.AppendLine($"Token Expiry: {Auth0Service._tokenExpiry:O}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Auth info error: {ex.Message}");
                }

                // System Resources
                sb.AppendLine("\n=== System Resources ===");
                // Managed memory uses GC.GetTotalMemory(false), which reads the heap size without
                // forcing a collection. If the performance counter throws, both memory lines are
                // replaced by the fallback line.
                try
                {
                    // Memory Usage
                    long memoryUsed = GC.GetTotalMemory(false);
                    sb.AppendLine($"Managed Memory: {memoryUsed / (1024.0 * 1024.0):F1} MB");
                    
                    // Get system memory using performance counter
                    using (var pc = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes"))
                    {
                        // The "Available MBytes" counter already reports megabytes, so it is only
                        // formatted with no decimals.
                        float availableMB = pc.NextValue();
                        sb.AppendLine($"Available System Memory: {availableMB:F0} MB");
                    }
                }
                catch
                {
                    sb.AppendLine("Memory info: Unable to retrieve system memory");
                }

                // Screen/Display Info
                try
                {
                    var screen = System.Windows.Forms.Screen.PrimaryScreen;
                    sb.AppendLine($"Primary Screen: {screen.Bounds.Width}x{screen.Bounds.Height}");
                    sb.AppendLine($"Working Area: {screen.WorkingArea.Width}x{screen.WorkingArea.Height}");
                    
                    double dpiScale = (double)screen.Bounds.Width / screen.WorkingArea.Width;
                    sb.AppendLine($"DPI Scale: {dpiScale:F2}");
                    
                    // Check for multiple monitors
                    if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                    {
                        sb.AppendLine($"Total Screens: {System.Windows.Forms.Screen.AllScreens.Length}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Screen info error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error collecting environment info: {ex.Message}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets human-readable description of drawing units
        /// </summary>
        private string GetUnitsDescription(int insUnits)
        {
            // Maps the INSUNITS codes 0 to 20 to names; any other value, including negatives,
            // returns "Unknown".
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
        /// Writes the plugin's saved settings as "name: value" lines in labeled sections. Values
        /// appear through their ToString output.
        /// </summary>
        private string GetUserSettings()
        {
            Properties.Settings settings = Properties.Settings.Default;
            StringBuilder sb = new StringBuilder();

            // A single try covers every section, so a property that throws ends the dump at that
            // point; the lines already written are kept and an error line is added.
            try
            {
                // Core Design Settings
                sb.AppendLine("=== Design Settings ===");
                sb.AppendLine($"InstallationDesign: {settings.InstallationDesign}");
                sb.AppendLine($"ModuleName: {settings.ModuleName}");
                sb.AppendLine($"ModuleSelection: {settings.ModuleSelection}");
                sb.AppendLine($"ModuleLayer: {settings.ModuleLayer}");
                sb.AppendLine($"InverterSelection: {settings.InverterSelection}");
                sb.AppendLine($"InverterBlock: {settings.InverterBlock}");
                sb.AppendLine($"InverterBlockSize: {settings.InverterBlockSize}");

                // Electrical Parameters
                sb.AppendLine("\n=== Electrical Parameters ===");
                sb.AppendLine($"Vmp: {settings.Vmp}");
                sb.AppendLine($"Voc: {settings.Voc}");
                sb.AppendLine($"BVoc: {settings.BVoc}");
                sb.AppendLine($"Imp: {settings.Imp}");
                sb.AppendLine($"Pmp: {settings.Pmp}");
                sb.AppendLine($"MinTemp: {settings.mintemp}");
                sb.AppendLine($"WireSize: {settings.WireSize}");
                sb.AppendLine($"StringLength: {settings.StringLength}");

                // Layer Settings
                sb.AppendLine("\n=== Layer Settings ===");
                sb.AppendLine($"StringLayer: {settings.StringLayer}");
                sb.AppendLine($"HomeRunLayer: {settings.HomeRunLayer}");
                sb.AppendLine($"PanelGroupLayer: {settings.PanelGroupLayer}");

                // Geometry Settings
                sb.AppendLine("\n=== Geometry Settings ===");
                sb.AppendLine($"AlignmentTolerance: {settings.AlignmentTolerance}");
                sb.AppendLine($"BranchMaxOffset: {settings.BranchMaxOffset}");
                sb.AppendLine($"StringWidth: {settings.StringWidth}");
                sb.AppendLine($"TagHeight: {settings.TagHeight}");
                sb.AppendLine($"PanelGroupLabelHeight: {settings.PanelGroupLabelHeight}");
                sb.AppendLine($"PanelGroupOutlineWidth: {settings.PanelGroupOutlineWidth}");

                // Feature Settings
                sb.AppendLine("\n=== Feature Settings ===");
                sb.AppendLine($"ExtractPanelsFromRackBlocks: {settings.ExtractPanelsFromRackBlocks}");
                sb.AppendLine($"UseInverterColor: {settings.UseInverterColor}");
                sb.AppendLine($"UseCombinerBox: {settings.UseCombinerBox}");
                sb.AppendLine($"CombinerBoxSize: {settings.CombinerBoxSize}");
                sb.AppendLine($"CombinerBoxConnections: {settings.CombinerBoxConnections}");
                sb.AppendLine($"CombinerBlock: {settings.CombinerBlock}");
                sb.AppendLine($"TagColor: {settings.TagColor}");
                sb.AppendLine($"LabelPlacement: {settings.LabelPlacement}");
                sb.AppendLine($"CompletedSetup: {settings.CompletedSetup}");

                // Inverter/Optimizer Settings
                sb.AppendLine("\n=== Inverter/Optimizer Settings ===");
                sb.AppendLine($"NumMppt: {settings.NumMppt}");
                sb.AppendLine($"StringsPerMppt: {settings.StringsPerMppt}");
                sb.AppendLine($"OptimizerBlock: {settings.OptimizerBlock}");
                sb.AppendLine($"OptimizerBlockTemplatePath: {settings.OptimizerBlockTemplatePath}");
                sb.AppendLine($"LocalInverterList: {settings.LocalInverterList}");
                sb.AppendLine($"OptimizationFrequency: {settings.OptimizationFrequency}");

                // Panel/Group Counts
                sb.AppendLine("\n=== Panel/Group Counts ===");
                sb.AppendLine($"NumGroups: {settings.NumGroups}");
                sb.AppendLine($"NumPanels: {settings.NumPanels}");
                sb.AppendLine($"NumPanelsInSequence: {settings.NumPanelsInSequence}");

                // Tagging
                sb.AppendLine("\n=== Tagging Information ===");
                // Tagging info has its own try so a failure there writes one fallback line and the
                // UI and demo sections still follow.
                try 
                { 
                    BranchSettings.TaggingInformation taggingInfo = settings.TaggingInformation;
                    sb.AppendLine($"TaggingInformation: {(taggingInfo != null ? taggingInfo.ToString() : "null")}");
                }
                catch { sb.AppendLine("TaggingInformation: Unable to retrieve"); }

                // UI Settings
                sb.AppendLine("\n=== UI/Dialog Settings ===");
                sb.AppendLine($"BranchDialogWidth: {settings.BranchDialogWidth}");
                sb.AppendLine($"HomeRunExportFolder: {settings.HomeRunExportFolder}");
                sb.AppendLine($"HomeRunExportDialogWidth: {settings.HomeRunExportDialogWidth}");
                sb.AppendLine($"HomeRunExportDialogHeight: {settings.HomeRunExportDialogHeight}");

                // Demo State
                sb.AppendLine("\n=== Demo State ===");
                sb.AppendLine($"DemoFormNumber: {settings.DemoFormNumber}");
                sb.AppendLine($"DemoTrack: {settings.DemoTrack}");
                sb.AppendLine($"DemoStepNumber: {settings.DemoStepNumber}");
                sb.AppendLine($"DemoInErrorState: {settings.DemoInErrorState}");
                sb.AppendLine($"DemoInTroubleshootState: {settings.DemoInTroubleshootState}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error reading settings: {ex.Message}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// An async void event handler. Every exception from the send path must be caught here,
        /// because nothing above an async void method can observe it.
        /// </summary>
        private async void mSubmitButton_Click(object sender, EventArgs e)
        {
            // Validation failures return before any state changes, leaving the form fully
            // editable.
            if (!ValidateForm()) return;

            // The drawing is included only if the box is both checked and enabled, so a disabled
            // but checked box, such as an oversized drawing, is skipped.
            mIncludeDrawing = mAttachDrawingCheckBox.Checked && mAttachDrawingCheckBox.Enabled;
            mIncludeDebugInfo = mDebugInfoCheckBox.Checked;
            mIncludeContactInfo = mContactInfoCheckBox.Checked;

            // Controls are disabled while the request runs. The success path closes the dialog,
            // and both failure paths turn them back on.
            SetFormEnabled(false);
            UpdateStatus("Preparing bug report...");

            try
            {
                // False means the server answered with a non-success status. Network failures and
                // the two-minute timeout throw and land in the catch below.
                bool success = await SubmitBugReportAsync();

                if (success)
                {
                    MessageBox.Show("Bug report submitted successfully. Thank you for your feedback!",
                        "Bug Report", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting DialogResult before Close tells the caller the report was sent.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    mStatusLabel.Text = "Submission failed. Please try again.";
                    SetFormEnabled(true);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message so the user can see why the send failed before
                // retrying.
                MessageBox.Show($"Error submitting bug report:\n{ex.Message}\n\nPlease try again or contact support directly.",
                    "Bug Report Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                mStatusLabel.Text = "Submission failed.";
                SetFormEnabled(true);
            }
        }

        /// <summary>
        /// Requires a non-blank description. If contact info is unchecked, it also requires a
        /// well-formed email and reveals the email panel if it is hidden.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(mDescriptionTextBox.Text))
            {
                MessageBox.Show("Please describe the bug.", "Validation Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                mDescriptionTextBox.Focus();
                return false;
            }

            // When contact info is checked, the email box is not validated at all, because the
            // signed-in account is used instead.
            if (!mContactInfoCheckBox.Checked)
            {
                string email = mEmailTextBox.Text.Trim();
                if (string.IsNullOrEmpty(email) || !IsValidEmail(email))
                {
                    mEmailPanel.Visible = true;
                    MessageBox.Show("Since you opted out of sharing your login info, please provide an email address so we can follow up on your bug report.",
                        "Email Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    mEmailTextBox.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// MailAddress throws on malformed input, which is mapped to false.
        /// </summary>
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

        /// <summary>
        /// Builds and posts the multipart form, returning the HTTP success flag. The flags set by
        /// the click handler decide which parts are added, and HTTP errors are shown in a message
        /// box before returning.
        /// </summary>
        private async Task<bool> SubmitBugReportAsync()
        {
            // This sets the protocol for the whole process, not just this client, so other
            // ServicePointManager-based connections in the process are affected too.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            using (var client = new HttpClient())
            {
                // The two-minute timeout leaves time for attachments up to the 25 MB limit; when
                // it expires, HttpClient throws and the click handler's catch shows the error.
                client.Timeout = TimeSpan.FromMinutes(2);
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));

                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(mDescriptionTextBox.Text.Trim()), "description");
                    // "o" formats the UTC time as a round-trip ISO 8601 string.
                    content.Add(new StringContent(DateTime.UtcNow.ToString("o")), "timestamp");

                    string userEmail = mEmailTextBox.Text.Trim();
                    // The email box takes priority: if it holds any text, only that address is
                    // sent as "email" and the account name and id are not added. Because the box
                    // is pre-filled with the signed-in email, the account branch runs only when
                    // the box is empty.
                    if (!string.IsNullOrEmpty(userEmail))
                    {
                        content.Add(new StringContent(userEmail), "email");
                    }
                    else if (mIncludeContactInfo && Auth0Service.IsAuthenticated)
                    {
                        if (!string.IsNullOrEmpty(Auth0Service.UserEmail))
                        {
                            content.Add(new StringContent(Auth0Service.UserEmail), "email");
                        }
                        if (!string.IsNullOrEmpty(Auth0Service.UserName))
                        {
                            content.Add(new StringContent(Auth0Service.UserName), "user_name");
                        }
                        if (!string.IsNullOrEmpty(Auth0Service.UserId))
                        {
                            content.Add(new StringContent(Auth0Service.UserId), "user_id");
                        }
                    }

                    // With debug info on, the context, settings and environment parts are each
                    // built by the helpers above, and UpdateStatus shows the collection step
                    // first.
                    if (mIncludeDebugInfo)
                    {
                        UpdateStatus("Collecting debug information...");
                        content.Add(new StringContent(GetVersionInfo()), "context");
                        content.Add(new StringContent(GetUserSettings()), "settings");
                        content.Add(new StringContent(GetEnvironmentInfo()), "environment");
                    }
                    else
                    {
                        // Without debug info, context still carries the plugin version and
                        // settings records the opt-out; no environment part is sent.
                        content.Add(new StringContent($"Plugin Version: {Properties.Resources.Version}"), "context");
                        content.Add(new StringContent("User opted out of debug info collection"), "settings");
                    }

                    // The drawing is read at send time, so it reflects the last save on disk, not
                    // unsaved edits.
                    if (mIncludeDrawing)
                    {
                        await AddDrawingAttachment(content);
                    }

                    // Existence is re-checked so a file deleted after selection is skipped quietly
                    // instead of raising an error.
                    if (!string.IsNullOrEmpty(mScreenshotPath) && File.Exists(mScreenshotPath))
                    {
                        await AddFileAttachment(content);
                    }

                    UpdateStatus("Sending report...");
                    HttpResponseMessage response = await client.PostAsync(FORMSPREE_ENDPOINT, content);

                    // The body is read even on success, but it is only shown when the status is
                    // not a success code.
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Formspree returned: {response.StatusCode}\n\n{responseBody}", 
                            "Debug Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // Any 2xx status counts as success; redirects and errors return false and
                    // trigger the click handler's retry message.
                    return response.IsSuccessStatusCode;
                }
            }
        }

        /// <summary>
        /// Adds the saved drawing file as the "attachment" part. A read failure shows a warning but
        /// does not throw, so the report is still sent without the drawing.
        /// </summary>
        private async Task AddDrawingAttachment(MultipartFormDataContent content)
        {
            string filePath = GetCurrentDrawingPath();
            // The path is fetched again and checked for existence because the drawing may have
            // been moved or deleted since the dialog opened.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                UpdateStatus("Reading drawing file...");
                try
                {
                    string fileName = Path.GetFileName(filePath);

                    byte[] fileBytes;
                    // FileShare.ReadWrite lets the open succeed even when other handles already
                    // have the file open for reading or writing.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileBytes = new byte[fs.Length];
                        await fs.ReadAsync(fileBytes, 0, fileBytes.Length);
                    }

                    // A zero-length file adds no part at all.
                    if (fileBytes.Length > 0)
                    {
                        string sanitizedFileName = SanitizeFileName(fileName);
                        var fileContent = new ByteArrayContent(fileBytes);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(fileContent, "attachment", sanitizedFileName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not read drawing file:\n{ex.Message}", "File Read Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Adds the user-picked file as the "file_attachment" part with a MIME type chosen from its
        /// extension. Like the drawing helper, it reports read errors in a message box instead of
        /// throwing.
        /// </summary>
        private async Task AddFileAttachment(MultipartFormDataContent content)
        {
            UpdateStatus("Reading attachment...");
            try
            {
                string fileName = Path.GetFileName(mScreenshotPath);

                // Task.Run moves the blocking ReadAllBytes off the UI thread so the dialog stays
                // responsive while a large file loads.
                byte[] fileBytes = await Task.Run(() => File.ReadAllBytes(mScreenshotPath));

                if (fileBytes.Length > 0)
                {
                    string sanitizedFileName = SanitizeFileName(fileName);
                    var fileContent = new ByteArrayContent(fileBytes);

                    // The extension is lower-cased before matching, so ".JPG" maps to image/jpeg,
                    // and anything unlisted falls through to application/octet-stream.
                    string ext = Path.GetExtension(mScreenshotPath).ToLowerInvariant();
                    string mimeType = ext == ".png" ? "image/png" :
                                     ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" :
                                     ext == ".gif" ? "image/gif" :
                                     ext == ".bmp" ? "image/bmp" :
                                     ext == ".pdf" ? "application/pdf" :
                                     ext == ".xlsx" ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" :
                                     ext == ".xls" ? "application/vnd.ms-excel" :
                                     ext == ".csv" ? "text/csv" :
                                     ext == ".txt" ? "text/plain" :
                                     ext == ".doc" ? "application/msword" :
                                     ext == ".docx" ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document" :
                                     "application/octet-stream";

                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                    content.Add(fileContent, "file_attachment", sanitizedFileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not read attached file:\n{ex.Message}", "File Read Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Swaps parentheses, square brackets and spaces for underscores and leaves every other
        /// character as it is. For example, "Site Plan (rev 2).dwg" becomes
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
        /// Turns the form's inputs on or off together. The email label, status label and screenshot
        /// label are not touched.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            mDescriptionTextBox.Enabled = enabled;
            mScreenshotButton.Enabled = enabled;
            mClearScreenshotButton.Enabled = enabled;
            // On re-enable, the drawing box follows CanAttachCurrentDrawing, so it stays off for
            // unsaved drawings. The size limit is not rechecked here.
            mAttachDrawingCheckBox.Enabled = enabled && CanAttachCurrentDrawing();
            mDebugInfoCheckBox.Enabled = enabled;
            mContactInfoCheckBox.Enabled = enabled;
            mEmailTextBox.Enabled = enabled;
            mSubmitButton.Enabled = enabled;
            mCancelButton.Enabled = enabled;
        }

        /// <summary>
        /// Shows the status label and pumps pending messages so the new text paints even while the
        /// caller is still busy on the UI thread.
        /// </summary>
        private void UpdateStatus(string message)
        {
            mStatusLabel.Text = message;
            mStatusLabel.Visible = true;
            try
            {
                // DoEvents can run other queued handlers, including clicks, but the controls are
                // disabled during submit so those clicks have no effect. Any exception from the
                // pump is logged to telemetry and ignored.
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "BugReportForm.UpdateStatus.Pump");
            }
        }

        /// <summary>
        /// Cancel is enabled only while no request is in flight, so closing here never interrupts a
        /// send.
        /// </summary>
        private void mCancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
