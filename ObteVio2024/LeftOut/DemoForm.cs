/*
 * Drives a step-by-step guided demo inside AutoCAD, where the step number is persisted in
 * Settings.Default.DemoFormNumber and each step's text, visibility and button actions come from a
 * DemoCmd config keyed by that number. Each button click is routed through buttonClicked by a
 * function-name string, which usually runs a drawing command under a document lock, advances the
 * counter, runs a check that may reroute the counter to a negative error step, then rebuilds the
 * form for the new number. DemoCmd static fields carry shared state between steps, such as
 * demoActive and the values recorded by the checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1;
using ObteVio.Properties;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public partial class DemoForm : BaseForm
    {
        /// <summary>
        /// Captured once at construction from the document active at that moment; PanelGroupCheck
        /// reads through mEd and mDb, while the static command helpers look up the active document
        /// again at call time.
        /// </summary>
        protected Document mDoc;
        protected Editor mEd;
        protected Database mDb;

        // Constructor
        public DemoForm(int demoFormNumber)
        {
            // Used only to fetch the table of step configurations.
            DemoCmd demoCmd = new DemoCmd();

            // Get the active document, etc
            DocumentCollection dm = Application.DocumentManager;
            mDoc = dm.MdiActiveDocument;
            // Without an open drawing there is no editor or database to hold, so construction
            // fails before any control is created.
            if (mDoc == null)
            {
                throw new System.InvalidOperationException("DemoForm requires an active drawing - open a DWG before opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            // Retrieve the configuration for the specified form number
            var formConfigs = demoCmd.GetFormConfigs();
            DemoCmd.DemoFormConfig config;
            // The lookup is keyed by the persisted step number, which can be negative after
            // SendToError.
            formConfigs.TryGetValue(demoFormNumber, out config);

            // Initialize form components
            InitializeComponent();
            
            // Set button text and form labels
            button1.Text = config.Button1Name;
            // Labels, visibility and actions all come from the config, so one form class serves
            // every step.
            button2.Text = config.Button2Name;
            button3.Text = config.Button3Name;
            subtext1TextBox.Text = config.Subtext1Content;
            subtext2TextBox.Text = config.Subtext2Content;
            titleLabel.Text = config.Title;

            // Set button visibility
            button1.Visible = config.Button1Visible;
            // The Reset Demo button and the bug-report link have no visibility setting here and
            // show on every step.
            button2.Visible = config.Button2Visible;
            button3.Visible = config.Button3Visible;
            subtext1TextBox.Visible = config.Subtext1Visible;
            subtext2TextBox.Visible = config.Subtext2Visible;

            // Attach event handlers
            button1.Click += (sender, e) => buttonClicked(config.Button1Function);
            // Each lambda captures this step's config, so a click dispatches the function name
            // stored for that button on this step and not on whichever step is shown later.
            button2.Click += (sender, e) => buttonClicked(config.Button2Function);
            button3.Click += (sender, e) => buttonClicked(config.Button3Function);
            // ResetFunction is configured per step like the other buttons, so the reset button is
            // not hard-wired to ResetToStart.
            startOverButton.Click += (sender, e) => buttonClicked(config.ResetFunction);

            // Set last; RefreshForm closes the old form first, so its FormClosed handler clears
            // the flag before the new form sets it again.
            DemoCmd.demoActive = true;
        }

        /// <summary>
        /// Declared async void so the "Solve" branch can await SolveCheck without blocking the UI
        /// thread; the other branches run synchronously.
        /// </summary>
        private async void buttonClicked(string functionName)
        {
            // The usual order is action, IncrementCounter, check, RefreshForm; the check must
            // follow the increment because SendToError subtracts one to get back to the step that
            // ran.
            switch (functionName)
            {
                case "DecrementCounter":
                    DecrementCounter();
                    RefreshForm();
                    break;
                case "ResetToStart":
                    ResetToStart();
                    RefreshForm();
                    break;
                case "IncrementCounter":
                    IncrementCounter();
                    RefreshForm();
                    break;
                // Advances two steps at once and runs AddPanels without a check on its result.
                case "IncrementCounterTwice":
                    IncrementCounter();
                    IncrementCounter();
                    AddPanels();
                    RefreshForm();
                    break;
                case "OpenPVTools":
                    OpenPVTools();
                    break;
                case "StringSizer":
                    StringSizer();
                    IncrementCounter();
                    StringSizerCheck();
                    RefreshForm();
                    break;
                case "StringOptions":
                    StringOptions();
                    IncrementCounter();
                    RefreshForm();
                    break;
                // The dialog is hidden and disabled while the drawing command runs, then restored
                // before the counter moves.
                case "PanelGroupCreate":
                    HideAndDisable();
                    PanelGroupCreate();
                    ShowAndEnable();
                    IncrementCounter();
                    PanelGroupCheck();
                    RefreshForm();
                    break;
                case "AddPanels":
                    HideAndDisable();
                    // The result holds the panel group name and the panel count, which
                    // AddPanelsCheck records or treats as failure.
                    string[] res = AddPanels();
                    ShowAndEnable();
                    IncrementCounter();
                    AddPanelsCheck(res);
                    RefreshForm();
                    break;
                case "CloseForm":
                    CloseForm();
                    break;
                case "CloseFormRemovePanel":
                    CloseFormRemovePanel();
                    break;
                // The form stays hidden across SolveCheck's polling, which can last up to two
                // minutes, and is shown only once strings appear or the wait times out.
                case "Solve":
                    HideAndDisable();
                    Solve();
                    IncrementCounter();
                    await SolveCheck();
                    ShowAndEnable();
                    RefreshForm();
                    break;
                case "StringingTroubleshoot":
                    StringingTroubleshoot();
                    break;
                case "AddInverter":
                    HideAndDisable();
                    AddInverter();
                    ShowAndEnable();
                    IncrementCounter();
                    AddInverterCheck();
                    RefreshForm();
                    break;
                case "AddAllInverters":
                    HideAndDisable();
                    AddAllInverters();
                    ShowAndEnable();
                    IncrementCounter();
                    AddInverterCheck();
                    RefreshForm();
                    break;
                // No IncrementCounter here, so RefreshForm rebuilds the same step and the user can
                // add inverters repeatedly.
                case "AddInverterLoop":
                    HideAndDisable();
                    AddInverter();
                    ShowAndEnable();
                    AddInverterCheck();
                    RefreshForm();
                    break;
                case "Homerun":
                    HideAndDisable();
                    Homerun();
                    ShowAndEnable();
                    IncrementCounter();
                    HomerunCheck();
                    RefreshForm();
                    break;
                // Cases with no RefreshForm leave the current form and step unchanged.
                case "HomeRunOptions":
                    HomeRunOptions();
                    break;
                case "MoveInverter":
                    HideAndDisable();
                    MoveInverter();
                    ShowAndEnable();
                    IncrementCounter();
                    RefreshForm();
                    break;
                case "InvBalance":
                    InvBalance();
                    IncrementCounter();
                    RefreshForm();
                    break;
                case "CableExport":
                    CableExport();
                    IncrementCounter();
                    CableExportCheck();
                    RefreshForm();
                    break;
                case "CableExportTroubleshoot":
                    CableExportTroubleshoot();
                    RefreshForm();
                    break;
                case "ReturnFromError":
                    ReturnFromError();
                    RefreshForm();
                    break;
                case "ReturnFromTroubleshoot":
                    ReturnFromTroubleshoot();
                    RefreshForm();
                    break;
                case "Troubleshoot":
                    CommandList();
                    RefreshForm();
                    break;
                // The form is closed before the command list runs, and the bug-report dialog opens
                // afterwards.
                case "CommandList":
                    CloseForm();
                    CommandList();
                    BugReport();
                    break;
                // Lets a config give a button no action without reaching the default message.
                case "None":
                    // Do nothing
                    break;
                // Reached for any name not listed, including a misspelled one in a config.
                default:
                    System.Windows.Forms.MessageBox.Show("Invalid function name.");
                    break;
            }

        }

        /// <summary>
        /// Save persists the user settings, so the current step survives closing the form and
        /// restarting the application.
        /// </summary>
        private static void DecrementCounter()
        {
            Settings.Default.DemoFormNumber--;
            Settings.Default.Save();
        }

        /// <summary>
        /// Step 1 is the first step of the demo.
        /// </summary>
        private static void ResetToStart()
        {
            Settings.Default.DemoFormNumber = 1;
            Settings.Default.Save();
        }


        private static void IncrementCounter()
        {
            Settings.Default.DemoFormNumber++;
            Settings.Default.Save();
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the address in the default browser
        /// instead of treating it as an executable.
        /// </summary>
        private static void OpenPVTools()
        {
            Process.Start(new ProcessStartInfo("https://pvtools.lbl.gov/string-length-calculator") { UseShellExecute = true });
        }

        /// <summary>
        /// The form is modeless, so it runs outside a command context and must lock the active
        /// document before the command edits it; disposing the lock releases it.
        /// </summary>
        private static void StringSizer()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.StringSizer();
            dl.Dispose();
        }

        private static void StringOptions()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.BranchOptions();
            dl.Dispose();
        }

        private static void PanelGroupCreate()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.LeafMatrixGenStandard();
            dl.Dispose();
        }

        /// <summary>
        /// demoActive is passed so the branch command can tell it is running inside the demo.
        /// </summary>
        private static string[] AddPanels()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands lsdCmds = new ObteVioCommands();
            BranchCmd branchCmd = new BranchCmd(false);
            string[] res = branchCmd.PanelGroupAddAdditionalPanels(DemoCmd.demoActive);
            dl.Dispose();
            return res;
        }

        /// <summary>
        /// Closing raises FormClosed, which clears DemoCmd.demoActive.
        /// </summary>
        private void CloseForm()
        {
            this.Close();
        }

        /// <summary>
        /// The instructions appear after the form is gone, with no step change.
        /// </summary>
        private void CloseFormRemovePanel()
        {
            this.Close();
            MessageBox.Show("Delete panels, delete their Panel Group, then re-create the Panel Group with the 'PanelGroupCreate' command.");
        }

        /// <summary>
        /// Same document-lock wrapper as the other command helpers; the caller does not wait on the
        /// returned task, and SolveCheck polls for the outcome instead.
        /// </summary>
        private async Task Solve()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.PanelGroupsSolveCmd();
            dl.Dispose();
        }

        private static void StringingTroubleshoot()
        {
            MessageBox.Show("StringingTroubleshoot called!");
        }

        private static void AddInverter()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.InverterAdd();
            dl.Dispose();
        }

        private static void AddAllInverters()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.InverterAddAll();
            dl.Dispose();
        }


        private static void Homerun()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.Homeruns();
            dl.Dispose();
        }

        private static void HomeRunOptions()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.StringHomeRunOptions();
            dl.Dispose();
        }

        private static void MoveInverter()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.InverterMove();
            dl.Dispose();
        }

        private static void InvBalance()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.InverterBalance();
            dl.Dispose();
        }

        private static void CableExport()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.StringExport();
            dl.Dispose();
        }

        private static void CableExportTroubleshoot()
        {
            MessageBox.Show("CableExportTroubleshoot called!");
        }

        /// <summary>
        /// Steps are shown by replacing the form rather than updating it: the old one closes and a
        /// new one is built from the persisted number, whether that number was advanced, reset or
        /// turned negative by SendToError.
        /// </summary>
        private void RefreshForm()
        {
            // Pass the new form number to the constructor
            this.Close();
            DemoForm newForm = new DemoForm(Settings.Default.DemoFormNumber);
            newForm.Show();
        }

        /// <summary>
        /// Counts block references in model space whose names match the anonymous-block pattern,
        /// using that count as evidence that panel groups exist.
        /// </summary>
        private void PanelGroupCheck()
        {
            List<PanelGroupData> panelGroups = new List<PanelGroupData>();
            int count = 0;
            using (Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // Create a filter for panel blocks
                    TypedValue[] filter = new TypedValue[]
                    {
                        new TypedValue((int)DxfCode.Start, "INSERT"),
                        new TypedValue((int)DxfCode.LayoutName, "Model"),
                        new TypedValue((int)DxfCode.BlockName, "`*U*") // The ` makes the * literal, matching anonymous block names
                    };

                    SelectionFilter selFilter = new SelectionFilter(filter);
                    PromptSelectionResult selRes = mEd.SelectAll(selFilter);

                    // If the selection fails or nothing matches, count stays 0 and the step is
                    // sent to error below.
                    if (selRes.Status == PromptStatus.OK)
                    {
                        SelectionSet selSet = selRes.Value;
                        if (selSet != null)
                            {
                            foreach (var id in selSet.GetObjectIds())
                            {
                                // Get the object and check if it IS a block reference
                                Entity ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                                Autodesk.AutoCAD.DatabaseServices.BlockReference blockRef = ent as BlockReference;
                                if (blockRef != null)
                                {
                                    count += 1;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Log any errors that occur during the selection process
                    mEd.WriteMessage($"\nException - reading Panel Groups: {ex.Message}");
                }
            }
            // Any exception is written to the command line and also leaves count at 0, so both
            // failures end in SendToError.
            if (count > 0)
            {
                DemoCmd.numPanelGroups = count;
                return;
            }
            else
            {
                SendToError();
                return;
            }
        }

        /// <summary>
        /// A null or empty global cable dictionary is taken as a failed homerun step.
        /// </summary>
        private void HomerunCheck()
        {
            if (App.gCableDictionary == null || App.gCableDictionary.Count == 0)
            {
                SendToError();
                return;
            }
        }

        /// <summary>
        /// A panel count of zero or less means the string sizing produced no usable value.
        /// </summary>
        private void StringSizerCheck()
        {
            if (Settings.Default.NumPanelsInSequence <= 0)
            {
                SendToError();
                return;
            }
        }

        /// <summary>
        /// The group name and panel count are stored only when both are present, for later steps to
        /// read; otherwise the step goes to error.
        /// </summary>
        private void AddPanelsCheck(string[] res)
        {
            if (res != null && res[0] != null && res[1] != null)
            {
                DemoCmd.panelGroupAddedTo = res[0];
                DemoCmd.numPanelsAdded = res[1];
                return;
            }
            else
            {
                SendToError();
                return;
            }
        }


        /// <summary>
        /// Polls for strings every 10 s and gives up after 120 s: the checks run at elapsed 0,
        /// 10000, …, 110000 ms, twelve in all, and after the last delay elapsed reaches 120000 and
        /// the loop ends.
        /// </summary>
        private async Task SolveCheck()
        {
            AcadCommandBase acb = new AcadCommandBase();
            int elapsed = 0;
            int interval = 10000; // 10 seconds
            int timeout = 120000; // 120 seconds (2 minutes)

            while (elapsed < timeout)
            {
                var allStrings = acb.GetStrings(true, null, false);
                // Recorded on every poll, so on timeout stringsAdded is left at 0.
                DemoCmd.stringsAdded = allStrings.Count;
                if (allStrings.Count > 0)
                {
                    return;
                }
                await Task.Delay(interval);
                elapsed += interval;
            }
            // Timeout occurred
            SendToError();
        }

        private void AddInverterCheck()
        {
            return;
        }

        /// <summary>
        /// A null result from retriveUserInformation marks the cable export step as failed.
        /// </summary>
        private void CableExportCheck()
        {
            CableSizingForm form9 = new CableSizingForm(false);
            if (CableSizingForm.retriveUserInformation() == null)
            {
                SendToError();
                return;
            }
        }

        /// <summary>
        /// Unlike most helpers this is an instance method, yet it takes the same document lock.
        /// </summary>
        private void CommandList()
        {
            DocumentLock dl = Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands commands = new ObteVioCommands();
            commands.CommandList();
            dl.Dispose();
        }

        /// <summary>
        /// Undoes the sign flip of SendToError: -4 becomes 4, returning to the step that failed.
        /// </summary>
        private static void ReturnFromError()
        {
            Settings.Default.DemoFormNumber *= -1;
            Settings.Default.Save();
        }

        /// <summary>
        /// Integer division by -100 undoes Troubleshoot applied to an error step: -400 / -100 gives
        /// 4.
        /// </summary>
        private static void ReturnFromTroubleshoot()
        {
            Settings.Default.DemoFormNumber = Settings.Default.DemoFormNumber / -100;
            Settings.Default.Save();
        }
        /// <summary>
        /// Multiplying by 100 moves to a separate numbering range: step -4 becomes -400.
        /// </summary>
        private static void Troubleshoot()
        {
            Settings.Default.DemoFormNumber *= 100;
            Settings.Default.Save();
        }

        /// <summary>
        /// Example: step 4 runs, IncrementCounter makes 5, the check fails, 5 - 1 gives 4, and
        /// negation gives -4, so the error step is the negative of the step that failed.
        /// </summary>
        private void SendToError()
        {
            Settings.Default.DemoFormNumber -= 1;   // Decrement the form number ...
            Settings.Default.DemoFormNumber *= -1;  // ... and invert.
            Settings.Default.Save();
        }

        /// <summary>
        /// Hidden first, then disabled, so the dialog neither blocks the drawing view nor accepts
        /// clicks while a command runs.
        /// </summary>
        private void HideAndDisable()
        {
            this.Hide();
            this.Enabled = false;
        }

        /// <summary>
        /// Enabled before it is shown so it never appears greyed out.
        /// </summary>
        private void ShowAndEnable()
        {
            this.Enabled = true;
            this.Show();
        }

        private void DemoForm_Load(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Opens the external bug-report form in the default browser.
        /// </summary>
        private void reportBugLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://form.typeform.com/to/FORM_ID") { UseShellExecute = true });
        }
        
        /// <summary>
        /// Clears the flag whenever this form closes, including the closes done by RefreshForm.
        /// </summary>
        private void DemoForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            DemoCmd.demoActive = false;
        }

        /// <summary>
        /// Modal, so buttonClicked does not return until the bug-report dialog is closed.
        /// </summary>
        private void BugReport()
        {
            BugReportForm bugReportForm = new BugReportForm();
            bugReportForm.ShowDialog();
        }

    }
}
