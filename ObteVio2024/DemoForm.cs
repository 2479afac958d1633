/*
 * A step-by-step demo dialog runs inside AutoCAD, and the saved Settings.Default.DemoFormNumber
 * picks which DemoCmd configuration it shows: the title, two text blocks, button labels and
 * visibility, and the function name each button runs. A click passes that name to buttonClicked.
 * Most cases run an ObteVioCommands operation under a document lock, change the counter, check the
 * result, and then call RefreshForm. RefreshForm closes this instance and opens a new one for the
 * new counter. A failed check makes the counter negative, so error steps use negative keys.
 * DemoCmd.demoActive stays true while a form is open.
 */
using ObteVio.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.ApplicationInsights;
using Test1;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
namespace ObteVio
{
    /// <summary>
    /// Each instance shows exactly one step, and moving to another step always means building a new
    /// instance.
    /// </summary>
    public class DemoForm : BaseForm
    {
        /// <summary>
        /// Taken once from the active document in the constructor; PanelGroupCheck uses mEd and mDb
        /// for its selection and transaction.
        /// </summary>
        protected Document mDoc;
        protected Editor mEd;
        protected Database mDb;
        private IContainer components;
        private Button button2;
        private Button button3;
        private Button button1;
        private Button startOverButton;
        private Label titleLabel;
        private TextBox subtext1TextBox;
        private TextBox subtext2TextBox;
        private LinkLabel reportBugLabel;

        public DemoForm(int demoFormNumber)
        {

            // Only used to fetch the step table, which maps step numbers to their display and
            // button configuration.
            DemoCmd d = new DemoCmd();
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager;
            mDoc = dm.MdiActiveDocument;
            if (mDoc == null)
            {
                throw new System.InvalidOperationException(
                    "DemoForm requires an active drawing - open a DWG before " +
                    "opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;
            DemoCmd.DemoFormConfig config;
            Dictionary<int, DemoCmd.DemoFormConfig> configs = d.GetFormConfigs();
            // The result of TryGetValue is not checked, so when the number has no entry, config
            // stays at its type's default value.
            configs.TryGetValue(demoFormNumber, out config);
            // The controls only exist after this call, so every assignment from config must come
            // after it.
            InitializeComponent();
            button1.Text = config.Button1Name;
            button2.Text = config.Button2Name;
            button3.Text = config.Button3Name;
            subtext1TextBox.Text = config.Subtext1Content;
            subtext2TextBox.Text = config.Subtext2Content;
            titleLabel.Text = config.Title;
            button1.Visible = config.Button1Visible;
            button2.Visible = config.Button2Visible;
            button3.Visible = config.Button3Visible;
            subtext1TextBox.Visible = config.Subtext1Visible;
            subtext2TextBox.Visible = config.Subtext2Visible;

            // Each lambda captures this form's config, so a click always sends the function name
            // of the step this instance was built for.
            button1.Click += (sender, e) => buttonClicked(config.Button1Function);
            button2.Click += (sender, e) => buttonClicked(config.Button2Function);
            button3.Click += (sender, e) => buttonClicked(config.Button3Function);
            startOverButton.Click += (sender, e) => buttonClicked(config.ResetFunction);

            // Set last, after all setup has succeeded; DemoForm_FormClosed clears it again.
            DemoCmd.demoActive = true;
        }

        /// <summary>
        /// async void because it is an event-handler target; only the "Solve" case awaits. Strings
        /// not listed reach the default case and show a message, while "None" does nothing.
        /// </summary>
        private async void buttonClicked(string functionName)
        {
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
                // Moves two steps at once, for example from 5 to 7, and also runs AddPanels, whose
                // returned array is not checked here.
                case "IncrementCounterTwice":
                    IncrementCounter();
                    IncrementCounter();
                    AddPanels();
                    RefreshForm();
                    break;
                case "OpenPVTools":
                    OpenPVTools();
                    break;
                // The counter goes up before the check, so a failed check (see SendToError) points
                // back at the step that ran the command.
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
                case "PanelGroupCreate":
                    // The dialog is hidden and disabled while the drawing command runs, and is
                    // shown again before the counter changes and the result is checked.
                    HideAndDisable();
                    PanelGroupCreate();
                    ShowAndEnable();
                    IncrementCounter();
                    PanelGroupCheck();
                    RefreshForm();
                    break;
                case "AddPanels":
                    HideAndDisable();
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
                case "Solve":
                    HideAndDisable();
                    // Solve contains no await, so its body runs to completion before the counter
                    // changes and polling starts.
                    Solve();
                    IncrementCounter();
                    // ShowAndEnable comes after the await, so the form stays hidden for the whole
                    // polling period of up to two minutes.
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
                // add another inverter from it.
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
                // Runs the options command without refreshing, so the current form stays open on
                // the same step.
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
                // Runs the command list and then rebuilds the form for the unchanged counter.
                case "Troubleshoot":
                    CommandList();
                    RefreshForm();
                    break;
                // Closes this form before listing commands, then opens the bug report dialog
                // modally.
                case "CommandList":
                    CloseForm();
                    CommandList();
                    BugReport();
                    break;
                case "None":
                    break;
                default:
                    MessageBox.Show("Invalid function name.");
                    break;
            }
        }
        private void DecrementCounter()
        {
            // Each change to the counter is saved at once, so the current step persists in user
            // settings.
            Settings.Default.DemoFormNumber -= 1;
            Settings.Default.Save();
        }
        private void ResetToStart()
        {
            Settings.Default.DemoFormNumber = 1;
            Settings.Default.Save();
        }
        private void IncrementCounter()
        {
            Settings.Default.DemoFormNumber += 1;
            Settings.Default.Save();
        }
        private void OpenPVTools()
        {
            // UseShellExecute opens the address in the default browser; without it, Process.Start
            // would try to run the address as a program.
            ProcessStartInfo psi = new ProcessStartInfo("https://pvtools.lbl.gov/string-length-calculator");
            psi.UseShellExecute = true;
            Process.Start(psi);

        }
        private void StringSizer()
        {
            // The dialog is modeless, so the active document must be locked before a command
            // changes it; the lock is released by Dispose once the command returns.
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.StringSizer();
            loc.Dispose();
        }
        private void StringOptions()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.BranchOptions();

            loc.Dispose();
        }
        private void PanelGroupCreate()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.LeafMatrixGenStandard();
            loc.Dispose();
        }
        private string[] AddPanels()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            BranchCmd b = new BranchCmd(debug: false);
            // Index 0 holds the panel group the panels were added to and index 1 the number added;
            // AddPanelsCheck reads both.
            string[] res = b.PanelGroupAddAdditionalPanels(DemoCmd.demoActive);
            loc.Dispose();
            return res;
        }
        private void CloseForm()
        {
            Close();
        }
        private void CloseFormRemovePanel()
        {
            // The form closes first; the message box then tells the user the manual steps to take
            // in the drawing.
            Close();
            MessageBox.Show("Delete panels, delete their Panel Group, then re-create the Panel Group with the 'PanelGroupCreate' command.");

        }
        private async Task Solve()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();

            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.PanelGroupsSolveCmd();

            loc.Dispose();
        }
        private void StringingTroubleshoot()
        {
            MessageBox.Show("StringingTroubleshoot called!");
        }
        private void AddInverter()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.InverterAdd();
            loc.Dispose();
        }
        private void AddAllInverters()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.InverterAddAll();
            loc.Dispose();
        }
        private void Homerun()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.Homeruns();
            loc.Dispose();
        }
        private void HomeRunOptions()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.StringHomeRunOptions();
            loc.Dispose();
        }
        private void MoveInverter()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.InverterMove();
            loc.Dispose();
        }
        private void InvBalance()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.InverterBalance();

            loc.Dispose();
        }
        private void CableExport()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.StringExport();
            loc.Dispose();
        }
        private void CableExportTroubleshoot()
        {
            MessageBox.Show("CableExportTroubleshoot called!");
        }
        private void RefreshForm()
        {
            // The close must come before the new form is built. FormClosed clears
            // DemoCmd.demoActive, and the new constructor then sets it to true again; in the
            // reverse order the flag would end up false.
            Close();
            var demoForm = new DemoForm(Settings.Default.DemoFormNumber);
            demoForm.Show();
        }
        /// <summary>
        /// Counts the block references that mark panel groups and stores the count for later steps;
        /// when none are found it sends the demo to the error step.
        /// </summary>
        private void PanelGroupCheck()
        {

            var panels = new List<PanelGroupData>();
            int count = 0;
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // The backquote escapes the first asterisk in the wildcard, so this matches
                    // inserts in model space whose block name starts with a literal "*U", meaning
                    // anonymous blocks.
                    var filter = new SelectionFilter(new[]
                {
                        new TypedValue((int)DxfCode.Start, "INSERT"),
                        new TypedValue((int)DxfCode.LayoutName, "Model"),
                        new TypedValue((int)DxfCode.BlockName, "`*U*")
                    });

                    var result = mEd.SelectAll(filter);
                    // SelectAll reports a non-OK status when nothing matches, and count then stays
                    // 0.
                    if (result.Status == PromptStatus.OK)
                    {
                        var selSet = result.Value;
                        if (selSet != null)
                        {
                            foreach (var objId in selSet.GetObjectIds())
                            {
                                if (tr.GetObject(objId, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockReference)
                                {
                                    count++;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception is only written to the command line, so count keeps whatever
                    // value it had reached.
                    mEd.WriteMessage("\nException - reading Panel Groups: " + ex.Message);
                }
            }

            if (count > 0)
            {
                DemoCmd.numPanelGroups = count;
            }
            else
            {
                SendToError();
            }
        }
        private void HomerunCheck()
        {
            // A null or empty cable dictionary means no home runs were made.
            if (App.gCableDictionary == null || App.gCableDictionary.Count == 0)
            {
                SendToError();
            }
        }
        private void StringSizerCheck()
        {
            if (Settings.Default.NumPanelsInSequence <= 0)
            {
                SendToError();
            }
        }
        private void AddPanelsCheck(string[] res)
        {
            // Both entries must be present; otherwise the demo goes to the error step.
            if (res != null && res[0] != null && res[1] != null)
            {
                DemoCmd.panelGroupAddedTo = res[0];
                DemoCmd.numPanelsAdded = res[1];
            }
            else
            {
                SendToError();
            }
        }
        private async Task SolveCheck()
        {
            int interval = 10000; // 10 seconds
            int timeout = 120000;
            var cmdBase = new AcadCommandBase();
            // Checks at 0, 10, 20 … 110 seconds, 12 checks in all, with a 10-second wait after
            // each miss. The error is set only after the last wait, about 120 seconds in.
            for (int elapsed = 0; elapsed < timeout; elapsed += interval)
            {
                // Any string found counts as success, and the count is kept for later steps.
                DemoCmd.stringsAdded = cmdBase.GetStrings(includeAllStrings: true, inverterNumber: null, demo: false).Count;
                if (DemoCmd.stringsAdded > 0)
                {
                    return;
                }
                await Task.Delay(interval);
            }
            SendToError();
        }
        private void AddInverterCheck()
        {
        }
        private void CableExportCheck()
        {
            CableSizingForm cableSizingForm = new CableSizingForm(false);
            // A null result from the cable sizing data sends the demo to the error step.
            var res = CableSizingForm.retriveUserInformation();
            if (res == null)
            {
                SendToError();

            }
        }
        private void CommandList()
        {
            DocumentLock loc = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.LockDocument();
            ObteVioCommands mycommands = new ObteVioCommands();
            mycommands.CommandList();
            loc.Dispose();
        }
        private void ReturnFromError()
        {
            // Turns an error step back into its positive step, for example -4 becomes 4.
            Settings.Default.DemoFormNumber *= -1;
            Settings.Default.Save();
        }
        private void ReturnFromTroubleshoot()
        {
            // Integer division by -100 undoes a troubleshoot step that was entered from an error
            // step, for example -400 / -100 = 4.
            Settings.Default.DemoFormNumber = Settings.Default.DemoFormNumber / -100;
            Settings.Default.Save();
        }
        private void Troubleshoot()
        {
            // For example, 4 becomes 400, or the error step -4 becomes -400.
            Settings.Default.DemoFormNumber *= 100;
            Settings.Default.Save();
        }

        /// <summary>
        /// The two steps together give the negative of the previous step. For example, a command
        /// started at step 4 moves the counter to 5, and a failed check then sets -(5 - 1) = -4;
        /// ReturnFromError later restores 4.
        /// </summary>
        private void SendToError()
        {
            Settings.Default.DemoFormNumber -= 1;
            Settings.Default.DemoFormNumber *= -1;
            Settings.Default.Save();
        }
        private void HideAndDisable()
        {
            // Disabling the form as well as hiding it keeps clicks from reaching its buttons while
            // a command runs.
            Hide();
            Enabled = false;
        }
        private void ShowAndEnable()
        {
            Enabled = true;
            Show();
        }

        private void DemoForm_Load(object sender, EventArgs e)
        {

        }

        private void reportBugLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the bug report web form in the default browser, the same way as OpenPVTools.
            ProcessStartInfo psi = new ProcessStartInfo("https://form.typeform.com/to/FORM_ID");
            psi.UseShellExecute = true;
            Process.Start(psi);

        }

        private void DemoForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs for every close, including the close that RefreshForm does before it builds the
            // next step.
            DemoCmd.demoActive = false;
        }
        private void BugReport()
        {
            var form = new BugReportForm { };
            // ShowDialog blocks until the user closes the bug report form.
            form.ShowDialog();
        }

        /// <summary>
        /// Frees the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: Back at the bottom left, Options and Next at the bottom right, Reset
        /// Demo and the bug link at the top right. The constructor overwrites the default texts set
        /// here. This method also wires the LinkClicked, FormClosed and Load handlers.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DemoForm));
            button2 = new Button();
            button3 = new Button();
            button1 = new Button();
            startOverButton = new Button();
            titleLabel = new Label();
            subtext1TextBox = new TextBox();
            subtext2TextBox = new TextBox();
            reportBugLabel = new LinkLabel();
            SuspendLayout();
            // button2
            button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button2.AutoSize = true;
            button2.Location = new System.Drawing.Point(342, 183);
            button2.Margin = new Padding(2, 2, 200, 2);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(73, 24);
            button2.TabIndex = 0;
            button2.Text = "Options";
            button2.UseVisualStyleBackColor = true;
            // button3
            button3.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button3.AutoSize = true;
            button3.Location = new System.Drawing.Point(450, 183);
            button3.Margin = new Padding(100);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(58, 24);
            button3.TabIndex = 1;
            button3.Text = "Next";
            button3.UseVisualStyleBackColor = true;
            // button1
            button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            button1.Location = new System.Drawing.Point(23, 183);
            button1.Margin = new Padding(100);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(53, 24);
            button1.TabIndex = 2;
            button1.Text = "Back";
            button1.UseVisualStyleBackColor = true;
            // startOverButton
            startOverButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            startOverButton.Location = new System.Drawing.Point(424, 10);
            startOverButton.Margin = new Padding(100);
            startOverButton.Name = "startOverButton";
            startOverButton.Size = new System.Drawing.Size(85, 24);
            startOverButton.TabIndex = 3;
            startOverButton.Text = "Reset Demo";
            startOverButton.UseVisualStyleBackColor = true;
            // titleLabel
            titleLabel.AutoSize = true;
            titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            titleLabel.Location = new System.Drawing.Point(20, 12);
            titleLabel.Margin = new Padding(100);
            titleLabel.Name = "titleLabel";
            titleLabel.Size = new System.Drawing.Size(52, 18);
            titleLabel.TabIndex = 4;
            titleLabel.Text = "label1";
            // subtext1TextBox
            subtext1TextBox.BorderStyle = BorderStyle.None;
            subtext1TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            subtext1TextBox.Location = new System.Drawing.Point(23, 39);
            subtext1TextBox.Margin = new Padding(100);
            subtext1TextBox.Multiline = true;
            subtext1TextBox.Name = "subtext1TextBox";
            subtext1TextBox.ReadOnly = true;
            subtext1TextBox.Size = new System.Drawing.Size(391, 69);
            subtext1TextBox.TabIndex = 5;
            subtext1TextBox.Text = "Subtext 1";
            // subtext2TextBox
            subtext2TextBox.BorderStyle = BorderStyle.None;
            subtext2TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            subtext2TextBox.Location = new System.Drawing.Point(23, 115);
            subtext2TextBox.Margin = new Padding(20);
            subtext2TextBox.Multiline = true;
            subtext2TextBox.Name = "subtext2TextBox";
            subtext2TextBox.ReadOnly = true;
            subtext2TextBox.Size = new System.Drawing.Size(452, 44);
            subtext2TextBox.TabIndex = 6;
            subtext2TextBox.Text = "Subtext 2";
            // reportBugLabel
            reportBugLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            reportBugLabel.AutoSize = true;
            reportBugLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            reportBugLabel.Location = new System.Drawing.Point(441, 39);
            reportBugLabel.Margin = new Padding(100);
            reportBugLabel.Name = "reportBugLabel";
            reportBugLabel.Size = new System.Drawing.Size(69, 15);
            reportBugLabel.TabIndex = 7;
            reportBugLabel.TabStop = true;
            reportBugLabel.Text = "Bug Report";
            reportBugLabel.LinkClicked += reportBugLabel_LinkClicked;
            // DemoForm
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            ClientSize = new System.Drawing.Size(519, 219);
            Controls.Add(reportBugLabel);
            Controls.Add(subtext2TextBox);
            Controls.Add(subtext1TextBox);
            Controls.Add(titleLabel);
            Controls.Add(startOverButton);
            Controls.Add(button1);
            Controls.Add(button3);
            Controls.Add(button2);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(2);
            Name = "DemoForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Branch - DemoForm";
            FormClosed += DemoForm_FormClosed;
            Load += DemoForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
