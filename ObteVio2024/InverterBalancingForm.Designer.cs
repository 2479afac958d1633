using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    partial class InverterBalancingForm
    {
        private System.ComponentModel.IContainer components = null;

        private Panel topPanel;
        private Label statusSummaryLabel;
        private Button autoBalanceButton;
        private Button mCloseButton;
        private SplitContainer mainSplitContainer;
        private ListView inverterListView;
        private ColumnHeader colStatus;
        private ColumnHeader colInv;
        private ColumnHeader colEff;
        private ColumnHeader colWasted;
        private ColumnHeader colStrings;
        private ColumnHeader colDcAc;
        private Panel rightPanel;
        private Label inverterDetailHeader;
        private FlowLayoutPanel mpptFlowPanel;
        private SplitContainer suggestionsHistorySplit;
        private GroupBox suggestionsGroupBox;
        private ListView suggestionsListView;
        private ColumnHeader colSwap;
        private ColumnHeader colImpact;
        private ColumnHeader colHR;
        private ColumnHeader colApply;
        private GroupBox historyGroupBox;
        private ListView historyListView;
        private ColumnHeader colHistStep;
        private ColumnHeader colHistSwap;
        private ColumnHeader colHistEff;
        private ColumnHeader colHistHR;
        private ColumnHeader colHistCumEff;
        private ColumnHeader colHistCumHR;
        private Panel historyButtonPanel;
        private Label cumulativeLabel;
        private Button undoLastButton;
        private Button revertToSelectedButton;
        private Panel manualSwapPanel;
        private Label manualSwapSourceLabel;
        private Label manualSwapTargetLabel;
        private Button manualSwapButton;

        // L2 / Central Inverter tab (removed when the drawing has no central inverters)
        private TabControl mainTabControl;
        private TabPage l1TabPage;
        private TabPage l2TabPage;
        private SplitContainer l2SplitContainer;
        private ListView l2InverterListView;
        private ColumnHeader l2ColStatus;
        private ColumnHeader l2ColInv;
        private ColumnHeader l2ColInputs;
        private ColumnHeader l2ColAssigned;
        private Panel l2DetailPanel;
        private Label l2DetailHeader;
        private ListView l2AssignmentListView;
        private ColumnHeader l2ColL1Num;
        private ColumnHeader l2ColL1Type;
        private ColumnHeader l2ColL1Strings;
        private ColumnHeader l2ColL1Input;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InverterBalancingForm));
            this.topPanel = new System.Windows.Forms.Panel();
            this.statusSummaryLabel = new System.Windows.Forms.Label();
            this.autoBalanceButton = new System.Windows.Forms.Button();
            this.mCloseButton = new System.Windows.Forms.Button();
            this.mainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.inverterListView = new System.Windows.Forms.ListView();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.colInv = new System.Windows.Forms.ColumnHeader();
            this.colEff = new System.Windows.Forms.ColumnHeader();
            this.colWasted = new System.Windows.Forms.ColumnHeader();
            this.colStrings = new System.Windows.Forms.ColumnHeader();
            this.colDcAc = new System.Windows.Forms.ColumnHeader();
            this.rightPanel = new System.Windows.Forms.Panel();
            this.suggestionsHistorySplit = new System.Windows.Forms.SplitContainer();
            this.suggestionsGroupBox = new System.Windows.Forms.GroupBox();
            this.suggestionsListView = new System.Windows.Forms.ListView();
            this.colSwap = new System.Windows.Forms.ColumnHeader();
            this.colImpact = new System.Windows.Forms.ColumnHeader();
            this.colHR = new System.Windows.Forms.ColumnHeader();
            this.colApply = new System.Windows.Forms.ColumnHeader();
            this.historyGroupBox = new System.Windows.Forms.GroupBox();
            this.historyListView = new System.Windows.Forms.ListView();
            this.colHistStep = new System.Windows.Forms.ColumnHeader();
            this.colHistSwap = new System.Windows.Forms.ColumnHeader();
            this.colHistEff = new System.Windows.Forms.ColumnHeader();
            this.colHistHR = new System.Windows.Forms.ColumnHeader();
            this.colHistCumEff = new System.Windows.Forms.ColumnHeader();
            this.colHistCumHR = new System.Windows.Forms.ColumnHeader();
            this.historyButtonPanel = new System.Windows.Forms.Panel();
            this.cumulativeLabel = new System.Windows.Forms.Label();
            this.revertToSelectedButton = new System.Windows.Forms.Button();
            this.undoLastButton = new System.Windows.Forms.Button();
            this.mpptFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.inverterDetailHeader = new System.Windows.Forms.Label();
            this.manualSwapPanel = new System.Windows.Forms.Panel();
            this.manualSwapSourceLabel = new System.Windows.Forms.Label();
            this.manualSwapTargetLabel = new System.Windows.Forms.Label();
            this.manualSwapButton = new System.Windows.Forms.Button();
            this.topPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).BeginInit();
            this.mainSplitContainer.Panel1.SuspendLayout();
            this.mainSplitContainer.Panel2.SuspendLayout();
            this.mainSplitContainer.SuspendLayout();
            this.rightPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.suggestionsHistorySplit)).BeginInit();
            this.suggestionsHistorySplit.Panel1.SuspendLayout();
            this.suggestionsHistorySplit.Panel2.SuspendLayout();
            this.suggestionsHistorySplit.SuspendLayout();
            this.suggestionsGroupBox.SuspendLayout();
            this.historyGroupBox.SuspendLayout();
            this.historyButtonPanel.SuspendLayout();
            this.manualSwapPanel.SuspendLayout();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.l1TabPage = new System.Windows.Forms.TabPage();
            this.l2TabPage = new System.Windows.Forms.TabPage();
            this.l2SplitContainer = new System.Windows.Forms.SplitContainer();
            this.l2InverterListView = new System.Windows.Forms.ListView();
            this.l2ColStatus = new System.Windows.Forms.ColumnHeader();
            this.l2ColInv = new System.Windows.Forms.ColumnHeader();
            this.l2ColInputs = new System.Windows.Forms.ColumnHeader();
            this.l2ColAssigned = new System.Windows.Forms.ColumnHeader();
            this.l2DetailPanel = new System.Windows.Forms.Panel();
            this.l2DetailHeader = new System.Windows.Forms.Label();
            this.l2AssignmentListView = new System.Windows.Forms.ListView();
            this.l2ColL1Num = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Type = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Strings = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Input = new System.Windows.Forms.ColumnHeader();
            this.mainTabControl.SuspendLayout();
            this.l1TabPage.SuspendLayout();
            this.l2TabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.l2SplitContainer)).BeginInit();
            this.l2SplitContainer.Panel1.SuspendLayout();
            this.l2SplitContainer.Panel2.SuspendLayout();
            this.l2SplitContainer.SuspendLayout();
            this.l2DetailPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.topPanel.Controls.Add(this.statusSummaryLabel);
            this.topPanel.Controls.Add(this.autoBalanceButton);
            this.topPanel.Controls.Add(this.mCloseButton);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Name = "topPanel";
            this.topPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.topPanel.Size = new System.Drawing.Size(1084, 35);
            this.topPanel.TabIndex = 0;
            // 
            // statusSummaryLabel
            // 
            this.statusSummaryLabel.AutoSize = true;
            this.statusSummaryLabel.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.statusSummaryLabel.Location = new System.Drawing.Point(8, 8);
            this.statusSummaryLabel.Name = "statusSummaryLabel";
            this.statusSummaryLabel.Size = new System.Drawing.Size(200, 17);
            this.statusSummaryLabel.TabIndex = 0;
            this.statusSummaryLabel.Text = "Loading inverter data...";
            // 
            // autoBalanceButton
            // 
            this.autoBalanceButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.autoBalanceButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.autoBalanceButton.Location = new System.Drawing.Point(859, 4);
            this.autoBalanceButton.Name = "autoBalanceButton";
            this.autoBalanceButton.Size = new System.Drawing.Size(130, 26);
            this.autoBalanceButton.TabIndex = 1;
            this.autoBalanceButton.Text = "Auto-Balance All";
            this.autoBalanceButton.UseVisualStyleBackColor = true;
            this.autoBalanceButton.Click += new System.EventHandler(this.autoBalanceButton_Click);
            // 
            // mCloseButton
            // 
            this.mCloseButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.mCloseButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.mCloseButton.Location = new System.Drawing.Point(1001, 4);
            this.mCloseButton.Name = "mCloseButton";
            this.mCloseButton.Size = new System.Drawing.Size(75, 26);
            this.mCloseButton.TabIndex = 2;
            this.mCloseButton.Text = "Close";
            this.mCloseButton.UseVisualStyleBackColor = true;
            this.mCloseButton.Click += new System.EventHandler(this.mCloseButton_Click);
            // 
            // mainSplitContainer
            // 
            this.mainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.mainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.mainSplitContainer.Name = "mainSplitContainer";
            // 
            // mainSplitContainer.Panel1
            // 
            this.mainSplitContainer.Panel1.Controls.Add(this.inverterListView);
            this.mainSplitContainer.Panel1MinSize = 250;
            // 
            // mainSplitContainer.Panel2
            // 
            this.mainSplitContainer.Panel2.Controls.Add(this.rightPanel);
            this.mainSplitContainer.Size = new System.Drawing.Size(1084, 626);
            this.mainSplitContainer.SplitterDistance = 280;
            this.mainSplitContainer.TabIndex = 1;
            // 
            // inverterListView
            // 
            this.inverterListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colStatus,
            this.colInv,
            this.colEff,
            this.colWasted,
            this.colStrings,
            this.colDcAc});
            this.inverterListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.inverterListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.inverterListView.FullRowSelect = true;
            this.inverterListView.GridLines = true;
            this.inverterListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.inverterListView.HideSelection = false;
            this.inverterListView.Location = new System.Drawing.Point(0, 0);
            this.inverterListView.MultiSelect = false;
            this.inverterListView.Name = "inverterListView";
            this.inverterListView.OwnerDraw = true;
            this.inverterListView.Size = new System.Drawing.Size(280, 626);
            this.inverterListView.TabIndex = 0;
            this.inverterListView.UseCompatibleStateImageBehavior = false;
            this.inverterListView.View = System.Windows.Forms.View.Details;
            this.inverterListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.inverterListView_DrawColumnHeader);
            this.inverterListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.inverterListView_DrawItem);
            this.inverterListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.inverterListView_DrawSubItem);
            this.inverterListView.SelectedIndexChanged += new System.EventHandler(this.inverterListView_SelectedIndexChanged);
            // 
            // colStatus
            // 
            this.colStatus.Text = "";
            this.colStatus.Width = 24;
            // 
            // colInv
            // 
            this.colInv.Text = "Inv";
            this.colInv.Width = 45;
            // 
            // colEff
            // 
            this.colEff.Text = "Eff%";
            this.colEff.Width = 60;
            // 
            // colWasted
            // 
            this.colWasted.Text = "Wasted";
            this.colWasted.Width = 55;
            // 
            // colStrings
            // 
            this.colStrings.Text = "Strings";
            this.colStrings.Width = 50;
            // 
            // colDcAc
            // 
            this.colDcAc.Text = "DC/AC";
            this.colDcAc.Width = 50;
            // 
            // rightPanel
            // 
            this.rightPanel.Controls.Add(this.suggestionsHistorySplit);
            this.rightPanel.Controls.Add(this.mpptFlowPanel);
            this.rightPanel.Controls.Add(this.inverterDetailHeader);
            this.rightPanel.Controls.Add(this.manualSwapPanel);
            this.rightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightPanel.Location = new System.Drawing.Point(0, 0);
            this.rightPanel.Name = "rightPanel";
            this.rightPanel.Size = new System.Drawing.Size(800, 626);
            this.rightPanel.TabIndex = 0;
            // 
            // inverterDetailHeader
            // 
            this.inverterDetailHeader.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.inverterDetailHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.inverterDetailHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.inverterDetailHeader.Location = new System.Drawing.Point(0, 0);
            this.inverterDetailHeader.Name = "inverterDetailHeader";
            this.inverterDetailHeader.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.inverterDetailHeader.Size = new System.Drawing.Size(800, 30);
            this.inverterDetailHeader.TabIndex = 0;
            this.inverterDetailHeader.Text = "Select an inverter from the list";
            this.inverterDetailHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mpptFlowPanel
            // 
            this.mpptFlowPanel.AutoScroll = true;
            this.mpptFlowPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.mpptFlowPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.mpptFlowPanel.Location = new System.Drawing.Point(0, 30);
            this.mpptFlowPanel.Name = "mpptFlowPanel";
            this.mpptFlowPanel.Padding = new System.Windows.Forms.Padding(4);
            this.mpptFlowPanel.Size = new System.Drawing.Size(800, 240);
            this.mpptFlowPanel.TabIndex = 1;
            this.mpptFlowPanel.WrapContents = false;
            // 
            // suggestionsHistorySplit
            // 
            this.suggestionsHistorySplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsHistorySplit.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.suggestionsHistorySplit.Location = new System.Drawing.Point(0, 270);
            this.suggestionsHistorySplit.Name = "suggestionsHistorySplit";
            this.suggestionsHistorySplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // suggestionsHistorySplit.Panel1
            // 
            this.suggestionsHistorySplit.Panel1.Controls.Add(this.suggestionsGroupBox);
            // 
            // suggestionsHistorySplit.Panel2
            // 
            this.suggestionsHistorySplit.Panel2.Controls.Add(this.historyGroupBox);
            this.suggestionsHistorySplit.Panel2MinSize = 100;
            this.suggestionsHistorySplit.Size = new System.Drawing.Size(800, 321);
            this.suggestionsHistorySplit.SplitterDistance = 180;
            this.suggestionsHistorySplit.TabIndex = 2;
            // 
            // suggestionsGroupBox
            // 
            this.suggestionsGroupBox.Controls.Add(this.suggestionsListView);
            this.suggestionsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsGroupBox.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.suggestionsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.suggestionsGroupBox.Name = "suggestionsGroupBox";
            this.suggestionsGroupBox.Padding = new System.Windows.Forms.Padding(4);
            this.suggestionsGroupBox.Size = new System.Drawing.Size(800, 180);
            this.suggestionsGroupBox.TabIndex = 0;
            this.suggestionsGroupBox.TabStop = false;
            this.suggestionsGroupBox.Text = "Suggested Swaps";
            // 
            // suggestionsListView
            // 
            this.suggestionsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colSwap,
            this.colImpact,
            this.colHR,
            this.colApply});
            this.suggestionsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsListView.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Regular);
            this.suggestionsListView.FullRowSelect = true;
            this.suggestionsListView.GridLines = true;
            this.suggestionsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.suggestionsListView.HideSelection = false;
            this.suggestionsListView.Location = new System.Drawing.Point(4, 20);
            this.suggestionsListView.MultiSelect = false;
            this.suggestionsListView.Name = "suggestionsListView";
            this.suggestionsListView.OwnerDraw = true;
            this.suggestionsListView.Size = new System.Drawing.Size(792, 156);
            this.suggestionsListView.TabIndex = 0;
            this.suggestionsListView.UseCompatibleStateImageBehavior = false;
            this.suggestionsListView.View = System.Windows.Forms.View.Details;
            this.suggestionsListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.suggestionsListView_DrawColumnHeader);
            this.suggestionsListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.suggestionsListView_DrawItem);
            this.suggestionsListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.suggestionsListView_DrawSubItem);
            this.suggestionsListView.DoubleClick += new System.EventHandler(this.suggestionsListView_DoubleClick);
            // 
            // colSwap
            // 
            this.colSwap.Text = "Swap";
            this.colSwap.Width = 310;
            // 
            // colImpact
            // 
            this.colImpact.Text = "Balance Impact";
            this.colImpact.Width = 260;
            // 
            // colHR
            // 
            this.colHR.Text = "HR Impact";
            this.colHR.Width = 90;
            // 
            // colApply
            // 
            this.colApply.Text = "Action";
            this.colApply.Width = 70;
            // 
            // historyGroupBox
            // 
            this.historyGroupBox.Controls.Add(this.historyListView);
            this.historyGroupBox.Controls.Add(this.historyButtonPanel);
            this.historyGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.historyGroupBox.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.historyGroupBox.Location = new System.Drawing.Point(0, 0);
            this.historyGroupBox.Name = "historyGroupBox";
            this.historyGroupBox.Padding = new System.Windows.Forms.Padding(4);
            this.historyGroupBox.Size = new System.Drawing.Size(800, 137);
            this.historyGroupBox.TabIndex = 0;
            this.historyGroupBox.TabStop = false;
            this.historyGroupBox.Text = "Swap History";
            // 
            // historyListView
            // 
            this.historyListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHistStep,
            this.colHistSwap,
            this.colHistEff,
            this.colHistHR,
            this.colHistCumEff,
            this.colHistCumHR});
            this.historyListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.historyListView.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Regular);
            this.historyListView.FullRowSelect = true;
            this.historyListView.GridLines = true;
            this.historyListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.historyListView.HideSelection = false;
            this.historyListView.Location = new System.Drawing.Point(4, 20);
            this.historyListView.MultiSelect = false;
            this.historyListView.Name = "historyListView";
            this.historyListView.OwnerDraw = true;
            this.historyListView.Size = new System.Drawing.Size(792, 81);
            this.historyListView.TabIndex = 0;
            this.historyListView.UseCompatibleStateImageBehavior = false;
            this.historyListView.View = System.Windows.Forms.View.Details;
            this.historyListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.historyListView_DrawColumnHeader);
            this.historyListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.historyListView_DrawItem);
            this.historyListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.historyListView_DrawSubItem);
            this.historyListView.SelectedIndexChanged += new System.EventHandler(this.historyListView_SelectedIndexChanged);
            // 
            // colHistStep
            // 
            this.colHistStep.Text = "#";
            this.colHistStep.Width = 30;
            // 
            // colHistSwap
            // 
            this.colHistSwap.Text = "Swap";
            this.colHistSwap.Width = 220;
            // 
            // colHistEff
            // 
            this.colHistEff.Text = "Eff. Gain";
            this.colHistEff.Width = 75;
            // 
            // colHistHR
            // 
            this.colHistHR.Text = "HR Impact";
            this.colHistHR.Width = 75;
            // 
            // colHistCumEff
            // 
            this.colHistCumEff.Text = "Cum. Eff.";
            this.colHistCumEff.Width = 75;
            // 
            // colHistCumHR
            // 
            this.colHistCumHR.Text = "Cum. HR";
            this.colHistCumHR.Width = 75;
            // 
            // historyButtonPanel
            // 
            this.historyButtonPanel.Controls.Add(this.cumulativeLabel);
            this.historyButtonPanel.Controls.Add(this.revertToSelectedButton);
            this.historyButtonPanel.Controls.Add(this.undoLastButton);
            this.historyButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.historyButtonPanel.Location = new System.Drawing.Point(4, 101);
            this.historyButtonPanel.Name = "historyButtonPanel";
            this.historyButtonPanel.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.historyButtonPanel.Size = new System.Drawing.Size(792, 32);
            this.historyButtonPanel.TabIndex = 1;
            // 
            // cumulativeLabel
            // 
            this.cumulativeLabel.AutoSize = true;
            this.cumulativeLabel.Dock = System.Windows.Forms.DockStyle.Left;
            this.cumulativeLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.cumulativeLabel.Location = new System.Drawing.Point(4, 2);
            this.cumulativeLabel.Name = "cumulativeLabel";
            this.cumulativeLabel.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.cumulativeLabel.Size = new System.Drawing.Size(120, 20);
            this.cumulativeLabel.TabIndex = 0;
            this.cumulativeLabel.Text = "No swaps applied";
            // 
            // revertToSelectedButton
            // 
            this.revertToSelectedButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.revertToSelectedButton.Enabled = false;
            this.revertToSelectedButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.revertToSelectedButton.Location = new System.Drawing.Point(697, 3);
            this.revertToSelectedButton.Name = "revertToSelectedButton";
            this.revertToSelectedButton.Size = new System.Drawing.Size(90, 26);
            this.revertToSelectedButton.TabIndex = 2;
            this.revertToSelectedButton.Text = "Revert to Here";
            this.revertToSelectedButton.UseVisualStyleBackColor = true;
            this.revertToSelectedButton.Click += new System.EventHandler(this.revertToSelectedButton_Click);
            // 
            // undoLastButton
            // 
            this.undoLastButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.undoLastButton.Enabled = false;
            this.undoLastButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.undoLastButton.Location = new System.Drawing.Point(604, 3);
            this.undoLastButton.Name = "undoLastButton";
            this.undoLastButton.Size = new System.Drawing.Size(85, 26);
            this.undoLastButton.TabIndex = 1;
            this.undoLastButton.Text = "Undo Last";
            this.undoLastButton.UseVisualStyleBackColor = true;
            this.undoLastButton.Click += new System.EventHandler(this.undoLastButton_Click);
            // 
            // manualSwapPanel
            // 
            this.manualSwapPanel.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.manualSwapPanel.Controls.Add(this.manualSwapSourceLabel);
            this.manualSwapPanel.Controls.Add(this.manualSwapTargetLabel);
            this.manualSwapPanel.Controls.Add(this.manualSwapButton);
            this.manualSwapPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.manualSwapPanel.Location = new System.Drawing.Point(0, 591);
            this.manualSwapPanel.Name = "manualSwapPanel";
            this.manualSwapPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.manualSwapPanel.Size = new System.Drawing.Size(800, 35);
            this.manualSwapPanel.TabIndex = 3;
            // 
            // manualSwapSourceLabel
            // 
            this.manualSwapSourceLabel.AutoSize = true;
            this.manualSwapSourceLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapSourceLabel.Location = new System.Drawing.Point(8, 9);
            this.manualSwapSourceLabel.Name = "manualSwapSourceLabel";
            this.manualSwapSourceLabel.Size = new System.Drawing.Size(180, 15);
            this.manualSwapSourceLabel.TabIndex = 0;
            this.manualSwapSourceLabel.Text = "Select a string from above";
            // 
            // manualSwapTargetLabel
            // 
            this.manualSwapTargetLabel.AutoSize = true;
            this.manualSwapTargetLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapTargetLabel.Location = new System.Drawing.Point(310, 9);
            this.manualSwapTargetLabel.Name = "manualSwapTargetLabel";
            this.manualSwapTargetLabel.Size = new System.Drawing.Size(100, 15);
            this.manualSwapTargetLabel.TabIndex = 1;
            this.manualSwapTargetLabel.Text = "";
            // 
            // manualSwapButton
            // 
            this.manualSwapButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.manualSwapButton.Enabled = false;
            this.manualSwapButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapButton.Location = new System.Drawing.Point(710, 4);
            this.manualSwapButton.Name = "manualSwapButton";
            this.manualSwapButton.Size = new System.Drawing.Size(80, 26);
            this.manualSwapButton.TabIndex = 2;
            this.manualSwapButton.Text = "Swap";
            this.manualSwapButton.UseVisualStyleBackColor = true;
            this.manualSwapButton.Click += new System.EventHandler(this.manualSwapButton_Click);
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.l1TabPage);
            this.mainTabControl.Controls.Add(this.l2TabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.mainTabControl.Location = new System.Drawing.Point(0, 35);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.TabIndex = 10;
            // 
            // l1TabPage
            // 
            this.l1TabPage.Controls.Add(this.mainSplitContainer);
            this.l1TabPage.Location = new System.Drawing.Point(4, 24);
            this.l1TabPage.Name = "l1TabPage";
            this.l1TabPage.Padding = new System.Windows.Forms.Padding(0);
            this.l1TabPage.Size = new System.Drawing.Size(1076, 598);
            this.l1TabPage.TabIndex = 0;
            this.l1TabPage.Text = "String Inverters";
            this.l1TabPage.UseVisualStyleBackColor = true;
            // 
            // l2TabPage
            // 
            this.l2TabPage.Controls.Add(this.l2SplitContainer);
            this.l2TabPage.Location = new System.Drawing.Point(4, 24);
            this.l2TabPage.Name = "l2TabPage";
            this.l2TabPage.Padding = new System.Windows.Forms.Padding(0);
            this.l2TabPage.Size = new System.Drawing.Size(1076, 598);
            this.l2TabPage.TabIndex = 1;
            this.l2TabPage.Text = "Central Inverters";
            this.l2TabPage.UseVisualStyleBackColor = true;
            // 
            // l2SplitContainer
            // 
            this.l2SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2SplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.l2SplitContainer.Location = new System.Drawing.Point(0, 0);
            this.l2SplitContainer.Name = "l2SplitContainer";
            // 
            // l2SplitContainer.Panel1
            // 
            this.l2SplitContainer.Panel1.Controls.Add(this.l2InverterListView);
            this.l2SplitContainer.Panel1MinSize = 250;
            // 
            // l2SplitContainer.Panel2
            // 
            this.l2SplitContainer.Panel2.Controls.Add(this.l2DetailPanel);
            this.l2SplitContainer.Size = new System.Drawing.Size(1076, 598);
            this.l2SplitContainer.SplitterDistance = 280;
            this.l2SplitContainer.TabIndex = 0;
            // 
            // l2InverterListView
            // 
            this.l2InverterListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.l2ColStatus,
            this.l2ColInv,
            this.l2ColInputs,
            this.l2ColAssigned});
            this.l2InverterListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2InverterListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.l2InverterListView.FullRowSelect = true;
            this.l2InverterListView.GridLines = true;
            this.l2InverterListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.l2InverterListView.HideSelection = false;
            this.l2InverterListView.MultiSelect = false;
            this.l2InverterListView.Name = "l2InverterListView";
            this.l2InverterListView.Size = new System.Drawing.Size(280, 598);
            this.l2InverterListView.TabIndex = 0;
            this.l2InverterListView.UseCompatibleStateImageBehavior = false;
            this.l2InverterListView.View = System.Windows.Forms.View.Details;
            this.l2InverterListView.SelectedIndexChanged += new System.EventHandler(this.l2InverterListView_SelectedIndexChanged);
            // 
            // l2ColStatus
            // 
            this.l2ColStatus.Text = "";
            this.l2ColStatus.Width = 24;
            // 
            // l2ColInv
            // 
            this.l2ColInv.Text = "Inv";
            this.l2ColInv.Width = 50;
            // 
            // l2ColInputs
            // 
            this.l2ColInputs.Text = "Inputs";
            this.l2ColInputs.Width = 60;
            // 
            // l2ColAssigned
            // 
            this.l2ColAssigned.Text = "Assigned";
            this.l2ColAssigned.Width = 70;
            // 
            // l2DetailPanel
            // 
            this.l2DetailPanel.Controls.Add(this.l2AssignmentListView);
            this.l2DetailPanel.Controls.Add(this.l2DetailHeader);
            this.l2DetailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2DetailPanel.Location = new System.Drawing.Point(0, 0);
            this.l2DetailPanel.Name = "l2DetailPanel";
            this.l2DetailPanel.Size = new System.Drawing.Size(792, 598);
            this.l2DetailPanel.TabIndex = 0;
            // 
            // l2DetailHeader
            // 
            this.l2DetailHeader.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.l2DetailHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.l2DetailHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.l2DetailHeader.Location = new System.Drawing.Point(0, 0);
            this.l2DetailHeader.Name = "l2DetailHeader";
            this.l2DetailHeader.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.l2DetailHeader.Size = new System.Drawing.Size(792, 30);
            this.l2DetailHeader.TabIndex = 0;
            this.l2DetailHeader.Text = "Select a central inverter from the list";
            this.l2DetailHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // l2AssignmentListView
            // 
            this.l2AssignmentListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.l2ColL1Num,
            this.l2ColL1Type,
            this.l2ColL1Strings,
            this.l2ColL1Input});
            this.l2AssignmentListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2AssignmentListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.l2AssignmentListView.FullRowSelect = true;
            this.l2AssignmentListView.GridLines = true;
            this.l2AssignmentListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.l2AssignmentListView.HideSelection = false;
            this.l2AssignmentListView.Location = new System.Drawing.Point(0, 30);
            this.l2AssignmentListView.Name = "l2AssignmentListView";
            this.l2AssignmentListView.Size = new System.Drawing.Size(792, 568);
            this.l2AssignmentListView.TabIndex = 1;
            this.l2AssignmentListView.UseCompatibleStateImageBehavior = false;
            this.l2AssignmentListView.View = System.Windows.Forms.View.Details;
            // 
            // l2ColL1Num
            // 
            this.l2ColL1Num.Text = "#";
            this.l2ColL1Num.Width = 50;
            // 
            // l2ColL1Type
            // 
            this.l2ColL1Type.Text = "Type";
            this.l2ColL1Type.Width = 120;
            // 
            // l2ColL1Strings
            // 
            this.l2ColL1Strings.Text = "Strings";
            this.l2ColL1Strings.Width = 80;
            // 
            // l2ColL1Input
            // 
            this.l2ColL1Input.Text = "MPPT Input";
            this.l2ColL1Input.Width = 100;
            // 
            // InverterBalancingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1084, 661);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.topPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(900, 500);
            this.Name = "InverterBalancingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Branch Inverter Manager";
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.mainTabControl.ResumeLayout(false);
            this.l1TabPage.ResumeLayout(false);
            this.l2TabPage.ResumeLayout(false);
            this.mainSplitContainer.Panel1.ResumeLayout(false);
            this.mainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).EndInit();
            this.mainSplitContainer.ResumeLayout(false);
            this.rightPanel.ResumeLayout(false);
            this.suggestionsHistorySplit.Panel1.ResumeLayout(false);
            this.suggestionsHistorySplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.suggestionsHistorySplit)).EndInit();
            this.suggestionsHistorySplit.ResumeLayout(false);
            this.suggestionsGroupBox.ResumeLayout(false);
            this.historyGroupBox.ResumeLayout(false);
            this.historyButtonPanel.ResumeLayout(false);
            this.historyButtonPanel.PerformLayout();
            this.manualSwapPanel.ResumeLayout(false);
            this.manualSwapPanel.PerformLayout();
            this.l2SplitContainer.Panel1.ResumeLayout(false);
            this.l2SplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.l2SplitContainer)).EndInit();
            this.l2SplitContainer.ResumeLayout(false);
            this.l2DetailPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
