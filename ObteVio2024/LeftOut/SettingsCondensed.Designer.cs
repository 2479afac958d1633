namespace ObteVio
{
    partial class SettingsCondensed
    {
        private System.ComponentModel.IContainer components = null;

        public System.Windows.Forms.GroupBox lastSavedCableGroupBox;
        public System.Windows.Forms.GroupBox hardwareGroupBox;
        public System.Windows.Forms.GroupBox subArrayGroupingGroupBox;
        public System.Windows.Forms.GroupBox stringingGroupBox;
        public System.Windows.Forms.CheckBox hideOutlinesCheckBox;
        public System.Windows.Forms.TextBox maxVdTextBox;
        public System.Windows.Forms.TextBox safetyFactorTextBox;
        public System.Windows.Forms.TextBox tagStyleTextBox;
        public System.Windows.Forms.Label label2;
        public System.Windows.Forms.Label label1;
        public System.Windows.Forms.Label label3;
        public System.Windows.Forms.Label label5;
        public System.Windows.Forms.Label label4;
        public System.Windows.Forms.Label label6;
        public System.Windows.Forms.ComboBox subArrayLayerComboBox;
        public System.Windows.Forms.ComboBox stringLayerComboBox;
        public System.Windows.Forms.Label label9;
        public System.Windows.Forms.Label label8;
        public System.Windows.Forms.TextBox bVocTextBox;
        public System.Windows.Forms.TextBox vpMaxTextBox;
        public System.Windows.Forms.TextBox ipMaxTextBox;
        public System.Windows.Forms.TextBox pMaxTextBox;
        public System.Windows.Forms.TextBox vocTextBox;
        public System.Windows.Forms.Label label15;
        public System.Windows.Forms.Label label14;
        public System.Windows.Forms.Label label13;
        public System.Windows.Forms.Label label12;
        public System.Windows.Forms.Label label11;
        private System.Windows.Forms.ComboBox inverterComboBox;
        public System.Windows.Forms.TextBox numMpptTextBox;
        public System.Windows.Forms.Label numMpptLabel;
        public System.Windows.Forms.TextBox stringPerMpptTextBox;
        public System.Windows.Forms.Label stringPerMpptLabel;
        public System.Windows.Forms.TextBox stringLengthTextBox;
        public System.Windows.Forms.GroupBox stringLengthGroupBox;
        private System.Windows.Forms.RichTextBox cableSummaryTextBox;
        private System.Windows.Forms.RadioButton optimizerRadioButton2;
        private System.Windows.Forms.RadioButton optimizerRadioButton1;
        public System.Windows.Forms.Label panelLayerLabel;
        public System.Windows.Forms.ComboBox panelLayerComboBox;
        public System.Windows.Forms.CheckBox combinerBoxCheckBox;

        // Module Selection
        private System.Windows.Forms.TextBox txtModuleSearch;
        private System.Windows.Forms.ComboBox cboManufacturer;
        private System.Windows.Forms.Label lblResultCount;
        private System.Windows.Forms.ListBox lstModules;

        private System.Windows.Forms.Label panelManufacturer;
        private System.Windows.Forms.Label cbSizeLabel;
        private System.Windows.Forms.ComboBox cbSizeComboBox;
        private System.Windows.Forms.Label cbStringsLabel;
        private System.Windows.Forms.TextBox cbStringsTextBox;
        private System.Windows.Forms.Button addInverterButton;
        private System.Windows.Forms.Button mOkButton;
        private System.Windows.Forms.Button mCancelButton;
        private System.Windows.Forms.RadioButton optimizerRadioButton3;
        private System.Windows.Forms.Button inverterEditButton;

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.lastSavedCableGroupBox = new System.Windows.Forms.GroupBox();
            this.cableSummaryTextBox = new System.Windows.Forms.RichTextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.maxVdTextBox = new System.Windows.Forms.TextBox();
            this.safetyFactorTextBox = new System.Windows.Forms.TextBox();
            this.hardwareGroupBox = new System.Windows.Forms.GroupBox();
            this.inverterEditButton = new System.Windows.Forms.Button();
            this.addInverterButton = new System.Windows.Forms.Button();
            this.cbSizeLabel = new System.Windows.Forms.Label();
            this.cbSizeComboBox = new System.Windows.Forms.ComboBox();
            this.cbStringsLabel = new System.Windows.Forms.Label();
            this.cbStringsTextBox = new System.Windows.Forms.TextBox();
            this.combinerBoxCheckBox = new System.Windows.Forms.CheckBox();
            this.panelManufacturer = new System.Windows.Forms.Label();
            this.lblResultCount = new System.Windows.Forms.Label();
            this.cboManufacturer = new System.Windows.Forms.ComboBox();
            this.txtModuleSearch = new System.Windows.Forms.TextBox();
            this.stringPerMpptTextBox = new System.Windows.Forms.TextBox();
            this.stringPerMpptLabel = new System.Windows.Forms.Label();
            this.numMpptTextBox = new System.Windows.Forms.TextBox();
            this.numMpptLabel = new System.Windows.Forms.Label();
            this.inverterComboBox = new System.Windows.Forms.ComboBox();
            this.vocTextBox = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.bVocTextBox = new System.Windows.Forms.TextBox();
            this.vpMaxTextBox = new System.Windows.Forms.TextBox();
            this.ipMaxTextBox = new System.Windows.Forms.TextBox();
            this.pMaxTextBox = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.lstModules = new System.Windows.Forms.ListBox();
            this.subArrayGroupingGroupBox = new System.Windows.Forms.GroupBox();
            this.panelLayerComboBox = new System.Windows.Forms.ComboBox();
            this.panelLayerLabel = new System.Windows.Forms.Label();
            this.subArrayLayerComboBox = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.hideOutlinesCheckBox = new System.Windows.Forms.CheckBox();
            this.stringingGroupBox = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.stringLayerComboBox = new System.Windows.Forms.ComboBox();
            this.tagStyleTextBox = new System.Windows.Forms.TextBox();
            this.stringLengthTextBox = new System.Windows.Forms.TextBox();
            this.stringLengthGroupBox = new System.Windows.Forms.GroupBox();
            this.optimizerRadioButton3 = new System.Windows.Forms.RadioButton();
            this.optimizerRadioButton2 = new System.Windows.Forms.RadioButton();
            this.optimizerRadioButton1 = new System.Windows.Forms.RadioButton();
            this.mOkButton = new System.Windows.Forms.Button();
            this.mCancelButton = new System.Windows.Forms.Button();
            this.lastSavedCableGroupBox.SuspendLayout();
            this.hardwareGroupBox.SuspendLayout();
            this.subArrayGroupingGroupBox.SuspendLayout();
            this.stringingGroupBox.SuspendLayout();
            this.stringLengthGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // lastSavedCableGroupBox
            // 
            this.lastSavedCableGroupBox.Controls.Add(this.cableSummaryTextBox);
            this.lastSavedCableGroupBox.Controls.Add(this.label3);
            this.lastSavedCableGroupBox.Controls.Add(this.label2);
            this.lastSavedCableGroupBox.Controls.Add(this.label1);
            this.lastSavedCableGroupBox.Controls.Add(this.maxVdTextBox);
            this.lastSavedCableGroupBox.Controls.Add(this.safetyFactorTextBox);
            this.lastSavedCableGroupBox.Location = new System.Drawing.Point(12, 12);
            this.lastSavedCableGroupBox.Name = "lastSavedCableGroupBox";
            this.lastSavedCableGroupBox.Size = new System.Drawing.Size(302, 141);
            this.lastSavedCableGroupBox.TabIndex = 0;
            this.lastSavedCableGroupBox.TabStop = false;
            this.lastSavedCableGroupBox.Text = "Last saved cable";
            // 
            // cableSummaryTextBox
            // 
            this.cableSummaryTextBox.Location = new System.Drawing.Point(23, 42);
            this.cableSummaryTextBox.Name = "cableSummaryTextBox";
            this.cableSummaryTextBox.Size = new System.Drawing.Size(232, 49);
            this.cableSummaryTextBox.TabIndex = 10;
            this.cableSummaryTextBox.Text = "";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(158, 107);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(46, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Max Vd:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(26, 107);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Safety factor:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(25, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(81, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Cable summary:";
            // 
            // maxVdTextBox
            // 
            this.maxVdTextBox.Location = new System.Drawing.Point(210, 104);
            this.maxVdTextBox.Name = "maxVdTextBox";
            this.maxVdTextBox.Size = new System.Drawing.Size(41, 20);
            this.maxVdTextBox.TabIndex = 6;
            // 
            // safetyFactorTextBox
            // 
            this.safetyFactorTextBox.Location = new System.Drawing.Point(102, 104);
            this.safetyFactorTextBox.Name = "safetyFactorTextBox";
            this.safetyFactorTextBox.Size = new System.Drawing.Size(41, 20);
            this.safetyFactorTextBox.TabIndex = 5;
            this.safetyFactorTextBox.TextChanged += new System.EventHandler(this.safetyFactor_TextChanged);
            // 
            // hardwareGroupBox
            // 
            this.hardwareGroupBox.Controls.Add(this.inverterEditButton);
            this.hardwareGroupBox.Controls.Add(this.addInverterButton);
            this.hardwareGroupBox.Controls.Add(this.cbSizeLabel);
            this.hardwareGroupBox.Controls.Add(this.cbSizeComboBox);
            this.hardwareGroupBox.Controls.Add(this.cbStringsLabel);
            this.hardwareGroupBox.Controls.Add(this.cbStringsTextBox);
            this.hardwareGroupBox.Controls.Add(this.combinerBoxCheckBox);
            this.hardwareGroupBox.Controls.Add(this.panelManufacturer);
            this.hardwareGroupBox.Controls.Add(this.lblResultCount);
            this.hardwareGroupBox.Controls.Add(this.cboManufacturer);
            this.hardwareGroupBox.Controls.Add(this.txtModuleSearch);
            this.hardwareGroupBox.Controls.Add(this.stringPerMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.stringPerMpptLabel);
            this.hardwareGroupBox.Controls.Add(this.numMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.numMpptLabel);
            this.hardwareGroupBox.Controls.Add(this.inverterComboBox);
            this.hardwareGroupBox.Controls.Add(this.vocTextBox);
            this.hardwareGroupBox.Controls.Add(this.label15);
            this.hardwareGroupBox.Controls.Add(this.label14);
            this.hardwareGroupBox.Controls.Add(this.label13);
            this.hardwareGroupBox.Controls.Add(this.label12);
            this.hardwareGroupBox.Controls.Add(this.label11);
            this.hardwareGroupBox.Controls.Add(this.bVocTextBox);
            this.hardwareGroupBox.Controls.Add(this.vpMaxTextBox);
            this.hardwareGroupBox.Controls.Add(this.ipMaxTextBox);
            this.hardwareGroupBox.Controls.Add(this.pMaxTextBox);
            this.hardwareGroupBox.Controls.Add(this.label6);
            this.hardwareGroupBox.Controls.Add(this.label5);
            this.hardwareGroupBox.Controls.Add(this.lstModules);
            this.hardwareGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hardwareGroupBox.Location = new System.Drawing.Point(320, 12);
            this.hardwareGroupBox.Name = "hardwareGroupBox";
            this.hardwareGroupBox.Size = new System.Drawing.Size(290, 419);
            this.hardwareGroupBox.TabIndex = 1;
            this.hardwareGroupBox.TabStop = false;
            this.hardwareGroupBox.Text = "Hardware";
            // 
            // inverterEditButton
            // 
            this.inverterEditButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.inverterEditButton.Location = new System.Drawing.Point(231, 320);
            this.inverterEditButton.Name = "inverterEditButton";
            this.inverterEditButton.Size = new System.Drawing.Size(41, 23);
            this.inverterEditButton.TabIndex = 34;
            this.inverterEditButton.Text = "New";
            this.inverterEditButton.UseVisualStyleBackColor = true;
            this.inverterEditButton.Click += new System.EventHandler(this.inverterEditButton_Click);
            // 
            // addInverterButton
            // 
            this.addInverterButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.addInverterButton.Location = new System.Drawing.Point(219, 194);
            this.addInverterButton.Name = "addInverterButton";
            this.addInverterButton.Size = new System.Drawing.Size(41, 27);
            this.addInverterButton.TabIndex = 33;
            this.addInverterButton.Text = "New";
            this.addInverterButton.UseVisualStyleBackColor = true;
            this.addInverterButton.Click += new System.EventHandler(this.addInverterButton_Click);
            // 
            // cbSizeLabel
            // 
            this.cbSizeLabel.AutoSize = true;
            this.cbSizeLabel.Location = new System.Drawing.Point(12, 381);
            this.cbSizeLabel.Name = "cbSizeLabel";
            this.cbSizeLabel.Size = new System.Drawing.Size(48, 13);
            this.cbSizeLabel.TabIndex = 31;
            this.cbSizeLabel.Text = "CB Size:";
            // 
            // cbSizeComboBox
            // 
            this.cbSizeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSizeComboBox.Enabled = false;
            this.cbSizeComboBox.FormattingEnabled = true;
            this.cbSizeComboBox.Items.AddRange(new object[] {
            "4",
            "6",
            "8",
            "12",
            "16",
            "24",
            "32"});
            this.cbSizeComboBox.Location = new System.Drawing.Point(62, 378);
            this.cbSizeComboBox.Name = "cbSizeComboBox";
            this.cbSizeComboBox.Size = new System.Drawing.Size(48, 21);
            this.cbSizeComboBox.TabIndex = 32;
            // 
            // cbStringsLabel
            // 
            this.cbStringsLabel.AutoSize = true;
            this.cbStringsLabel.Location = new System.Drawing.Point(116, 381);
            this.cbStringsLabel.Name = "cbStringsLabel";
            this.cbStringsLabel.Size = new System.Drawing.Size(62, 13);
            this.cbStringsLabel.TabIndex = 33;
            this.cbStringsLabel.Text = "Strings/CB:";
            // 
            // cbStringsTextBox
            // 
            this.cbStringsTextBox.Enabled = false;
            this.cbStringsTextBox.Location = new System.Drawing.Point(180, 378);
            this.cbStringsTextBox.Name = "cbStringsTextBox";
            this.cbStringsTextBox.Size = new System.Drawing.Size(34, 20);
            this.cbStringsTextBox.TabIndex = 34;
            // 
            // combinerBoxCheckBox
            // 
            this.combinerBoxCheckBox.AutoSize = true;
            this.combinerBoxCheckBox.Enabled = false;
            this.combinerBoxCheckBox.Location = new System.Drawing.Point(15, 357);
            this.combinerBoxCheckBox.Name = "combinerBoxCheckBox";
            this.combinerBoxCheckBox.Size = new System.Drawing.Size(124, 17);
            this.combinerBoxCheckBox.TabIndex = 14;
            this.combinerBoxCheckBox.Text = "Use Combiner Boxes";
            this.combinerBoxCheckBox.UseVisualStyleBackColor = true;
            this.combinerBoxCheckBox.CheckedChanged += new System.EventHandler(this.combinerBoxCheckBox_CheckedChanged);
            // 
            // panelManufacturer
            // 
            this.panelManufacturer.AutoSize = true;
            this.panelManufacturer.Location = new System.Drawing.Point(11, 20);
            this.panelManufacturer.Name = "panelManufacturer";
            this.panelManufacturer.Size = new System.Drawing.Size(25, 13);
            this.panelManufacturer.TabIndex = 30;
            this.panelManufacturer.Text = "Mfr.";
            // 
            // lblResultCount
            // 
            this.lblResultCount.AutoSize = true;
            this.lblResultCount.Location = new System.Drawing.Point(50, 177);
            this.lblResultCount.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblResultCount.Name = "lblResultCount";
            this.lblResultCount.Size = new System.Drawing.Size(96, 13);
            this.lblResultCount.TabIndex = 3;
            this.lblResultCount.Text = "Showing 0 out of 0";
            // 
            // cboManufacturer
            // 
            this.cboManufacturer.FormattingEnabled = true;
            this.cboManufacturer.Location = new System.Drawing.Point(53, 17);
            this.cboManufacturer.Margin = new System.Windows.Forms.Padding(2);
            this.cboManufacturer.Name = "cboManufacturer";
            this.cboManufacturer.Size = new System.Drawing.Size(219, 21);
            this.cboManufacturer.TabIndex = 29;
            this.cboManufacturer.SelectedIndexChanged += new System.EventHandler(this.cboManufacturer_SelectedIndexChanged);
            // 
            // txtModuleSearch
            // 
            this.txtModuleSearch.Location = new System.Drawing.Point(53, 42);
            this.txtModuleSearch.Margin = new System.Windows.Forms.Padding(2);
            this.txtModuleSearch.Name = "txtModuleSearch";
            this.txtModuleSearch.Size = new System.Drawing.Size(219, 20);
            this.txtModuleSearch.TabIndex = 28;
            this.txtModuleSearch.TextChanged += new System.EventHandler(this.txtModuleSearch_TextChanged);
            // 
            // stringPerMpptTextBox
            // 
            this.stringPerMpptTextBox.Location = new System.Drawing.Point(184, 321);
            this.stringPerMpptTextBox.Name = "stringPerMpptTextBox";
            this.stringPerMpptTextBox.ReadOnly = true;
            this.stringPerMpptTextBox.Size = new System.Drawing.Size(29, 20);
            this.stringPerMpptTextBox.TabIndex = 27;
            // 
            // stringPerMpptLabel
            // 
            this.stringPerMpptLabel.AutoSize = true;
            this.stringPerMpptLabel.Location = new System.Drawing.Point(101, 324);
            this.stringPerMpptLabel.Name = "stringPerMpptLabel";
            this.stringPerMpptLabel.Size = new System.Drawing.Size(77, 13);
            this.stringPerMpptLabel.TabIndex = 26;
            this.stringPerMpptLabel.Text = "Strings/MPPT:";
            // 
            // numMpptTextBox
            // 
            this.numMpptTextBox.Location = new System.Drawing.Point(70, 320);
            this.numMpptTextBox.Name = "numMpptTextBox";
            this.numMpptTextBox.ReadOnly = true;
            this.numMpptTextBox.Size = new System.Drawing.Size(25, 20);
            this.numMpptTextBox.TabIndex = 25;
            // 
            // numMpptLabel
            // 
            this.numMpptLabel.AutoSize = true;
            this.numMpptLabel.Location = new System.Drawing.Point(15, 324);
            this.numMpptLabel.Name = "numMpptLabel";
            this.numMpptLabel.Size = new System.Drawing.Size(45, 13);
            this.numMpptLabel.TabIndex = 24;
            this.numMpptLabel.Text = "MPPTs:";
            // 
            // inverterComboBox
            // 
            this.inverterComboBox.Enabled = false;
            this.inverterComboBox.FormattingEnabled = true;
            this.inverterComboBox.Location = new System.Drawing.Point(67, 278);
            this.inverterComboBox.Name = "inverterComboBox";
            this.inverterComboBox.Size = new System.Drawing.Size(209, 21);
            this.inverterComboBox.Sorted = true;
            this.inverterComboBox.TabIndex = 23;
            this.inverterComboBox.SelectionChangeCommitted += new System.EventHandler(this.inverterComboBox_SelectionChangeCommitted);
            this.inverterComboBox.TextUpdate += new System.EventHandler(this.inverterComboBox_TextUpdate);
            // 
            // vocTextBox
            // 
            this.vocTextBox.Enabled = false;
            this.vocTextBox.Location = new System.Drawing.Point(219, 232);
            this.vocTextBox.Name = "vocTextBox";
            this.vocTextBox.Size = new System.Drawing.Size(41, 20);
            this.vocTextBox.TabIndex = 21;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(111, 235);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(36, 13);
            this.label15.TabIndex = 20;
            this.label15.Text = "BVoc:";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(190, 235);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(29, 13);
            this.label14.TabIndex = 19;
            this.label14.Text = "Voc:";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(114, 202);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(39, 13);
            this.label13.TabIndex = 18;
            this.label13.Text = "IpMax:";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(19, 203);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(43, 13);
            this.label12.TabIndex = 17;
            this.label12.Text = "VpMax:";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(19, 235);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(37, 13);
            this.label11.TabIndex = 10;
            this.label11.Text = "PMax:";
            // 
            // bVocTextBox
            // 
            this.bVocTextBox.Enabled = false;
            this.bVocTextBox.Location = new System.Drawing.Point(143, 232);
            this.bVocTextBox.Name = "bVocTextBox";
            this.bVocTextBox.Size = new System.Drawing.Size(41, 20);
            this.bVocTextBox.TabIndex = 16;
            // 
            // vpMaxTextBox
            // 
            this.vpMaxTextBox.Enabled = false;
            this.vpMaxTextBox.Location = new System.Drawing.Point(67, 199);
            this.vpMaxTextBox.Name = "vpMaxTextBox";
            this.vpMaxTextBox.Size = new System.Drawing.Size(41, 20);
            this.vpMaxTextBox.TabIndex = 14;
            // 
            // ipMaxTextBox
            // 
            this.ipMaxTextBox.Enabled = false;
            this.ipMaxTextBox.Location = new System.Drawing.Point(159, 199);
            this.ipMaxTextBox.Name = "ipMaxTextBox";
            this.ipMaxTextBox.Size = new System.Drawing.Size(41, 20);
            this.ipMaxTextBox.TabIndex = 13;
            // 
            // pMaxTextBox
            // 
            this.pMaxTextBox.Enabled = false;
            this.pMaxTextBox.Location = new System.Drawing.Point(67, 232);
            this.pMaxTextBox.Name = "pMaxTextBox";
            this.pMaxTextBox.Size = new System.Drawing.Size(41, 20);
            this.pMaxTextBox.TabIndex = 10;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(11, 45);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(37, 13);
            this.label6.TabIndex = 12;
            this.label6.Text = "Panel:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 281);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 11;
            this.label5.Text = "Inverter:";
            // 
            // lstModules
            // 
            this.lstModules.FormattingEnabled = true;
            this.lstModules.Location = new System.Drawing.Point(53, 69);
            this.lstModules.Margin = new System.Windows.Forms.Padding(2);
            this.lstModules.Name = "lstModules";
            this.lstModules.Size = new System.Drawing.Size(219, 108);
            this.lstModules.TabIndex = 15;
            this.lstModules.SelectedIndexChanged += new System.EventHandler(this.lstModules_SelectedIndexChanged);
            // 
            // subArrayGroupingGroupBox
            // 
            this.subArrayGroupingGroupBox.Controls.Add(this.panelLayerComboBox);
            this.subArrayGroupingGroupBox.Controls.Add(this.panelLayerLabel);
            this.subArrayGroupingGroupBox.Controls.Add(this.subArrayLayerComboBox);
            this.subArrayGroupingGroupBox.Controls.Add(this.label4);
            this.subArrayGroupingGroupBox.Controls.Add(this.hideOutlinesCheckBox);
            this.subArrayGroupingGroupBox.Location = new System.Drawing.Point(12, 331);
            this.subArrayGroupingGroupBox.Name = "subArrayGroupingGroupBox";
            this.subArrayGroupingGroupBox.Size = new System.Drawing.Size(302, 100);
            this.subArrayGroupingGroupBox.TabIndex = 1;
            this.subArrayGroupingGroupBox.TabStop = false;
            this.subArrayGroupingGroupBox.Text = "Sub-array grouping";
            // 
            // panelLayerComboBox
            // 
            this.panelLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.panelLayerComboBox.FormattingEnabled = true;
            this.panelLayerComboBox.Location = new System.Drawing.Point(15, 73);
            this.panelLayerComboBox.Name = "panelLayerComboBox";
            this.panelLayerComboBox.Size = new System.Drawing.Size(176, 21);
            this.panelLayerComboBox.TabIndex = 13;
            // 
            // panelLayerLabel
            // 
            this.panelLayerLabel.AutoSize = true;
            this.panelLayerLabel.Location = new System.Drawing.Point(12, 59);
            this.panelLayerLabel.Name = "panelLayerLabel";
            this.panelLayerLabel.Size = new System.Drawing.Size(66, 13);
            this.panelLayerLabel.TabIndex = 12;
            this.panelLayerLabel.Text = "Panel Layer:";
            // 
            // subArrayLayerComboBox
            // 
            this.subArrayLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.subArrayLayerComboBox.FormattingEnabled = true;
            this.subArrayLayerComboBox.Location = new System.Drawing.Point(15, 32);
            this.subArrayLayerComboBox.Name = "subArrayLayerComboBox";
            this.subArrayLayerComboBox.Size = new System.Drawing.Size(176, 21);
            this.subArrayLayerComboBox.TabIndex = 11;
            this.subArrayLayerComboBox.SelectedIndexChanged += new System.EventHandler(this.subArrayLayerComboBox_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 13);
            this.label4.TabIndex = 10;
            this.label4.Text = "To layer:";
            // 
            // hideOutlinesCheckBox
            // 
            this.hideOutlinesCheckBox.AutoSize = true;
            this.hideOutlinesCheckBox.Location = new System.Drawing.Point(201, 73);
            this.hideOutlinesCheckBox.Name = "hideOutlinesCheckBox";
            this.hideOutlinesCheckBox.Size = new System.Drawing.Size(87, 17);
            this.hideOutlinesCheckBox.TabIndex = 1;
            this.hideOutlinesCheckBox.Text = "Hide outlines";
            this.hideOutlinesCheckBox.UseVisualStyleBackColor = true;
            this.hideOutlinesCheckBox.CheckedChanged += new System.EventHandler(this.hideOutlines_CheckedChanged);
            // 
            // stringingGroupBox
            // 
            this.stringingGroupBox.Controls.Add(this.label9);
            this.stringingGroupBox.Controls.Add(this.label8);
            this.stringingGroupBox.Controls.Add(this.stringLayerComboBox);
            this.stringingGroupBox.Controls.Add(this.tagStyleTextBox);
            this.stringingGroupBox.Location = new System.Drawing.Point(12, 251);
            this.stringingGroupBox.Name = "stringingGroupBox";
            this.stringingGroupBox.Size = new System.Drawing.Size(302, 74);
            this.stringingGroupBox.TabIndex = 1;
            this.stringingGroupBox.TabStop = false;
            this.stringingGroupBox.Text = "Stringing";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 47);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(53, 13);
            this.label9.TabIndex = 15;
            this.label9.Text = "Tag style:";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 19);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(48, 13);
            this.label8.TabIndex = 12;
            this.label8.Text = "To layer:";
            // 
            // stringLayerComboBox
            // 
            this.stringLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.stringLayerComboBox.FormattingEnabled = true;
            this.stringLayerComboBox.Location = new System.Drawing.Point(66, 16);
            this.stringLayerComboBox.Name = "stringLayerComboBox";
            this.stringLayerComboBox.Size = new System.Drawing.Size(181, 21);
            this.stringLayerComboBox.TabIndex = 14;
            // 
            // tagStyleTextBox
            // 
            this.tagStyleTextBox.Location = new System.Drawing.Point(66, 44);
            this.tagStyleTextBox.Name = "tagStyleTextBox";
            this.tagStyleTextBox.ReadOnly = true;
            this.tagStyleTextBox.Size = new System.Drawing.Size(181, 20);
            this.tagStyleTextBox.TabIndex = 12;
            // 
            // stringLengthTextBox
            // 
            this.stringLengthTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stringLengthTextBox.Location = new System.Drawing.Point(201, 24);
            this.stringLengthTextBox.Name = "stringLengthTextBox";
            this.stringLengthTextBox.Size = new System.Drawing.Size(74, 44);
            this.stringLengthTextBox.TabIndex = 14;
            this.stringLengthTextBox.Text = "25";
            this.stringLengthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // stringLengthGroupBox
            // 
            this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton3);
            this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton2);
            this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton1);
            this.stringLengthGroupBox.Controls.Add(this.stringLengthTextBox);
            this.stringLengthGroupBox.Location = new System.Drawing.Point(12, 159);
            this.stringLengthGroupBox.Name = "stringLengthGroupBox";
            this.stringLengthGroupBox.Size = new System.Drawing.Size(302, 86);
            this.stringLengthGroupBox.TabIndex = 2;
            this.stringLengthGroupBox.TabStop = false;
            this.stringLengthGroupBox.Text = "String length";
            // 
            // optimizerRadioButton3
            // 
            this.optimizerRadioButton3.AutoSize = true;
            this.optimizerRadioButton3.Location = new System.Drawing.Point(78, 59);
            this.optimizerRadioButton3.Name = "optimizerRadioButton3";
            this.optimizerRadioButton3.Size = new System.Drawing.Size(88, 17);
            this.optimizerRadioButton3.TabIndex = 17;
            this.optimizerRadioButton3.TabStop = true;
            this.optimizerRadioButton3.Text = "No optimizers";
            this.optimizerRadioButton3.UseVisualStyleBackColor = true;
            // 
            // optimizerRadioButton2
            // 
            this.optimizerRadioButton2.AutoSize = true;
            this.optimizerRadioButton2.Location = new System.Drawing.Point(78, 36);
            this.optimizerRadioButton2.Name = "optimizerRadioButton2";
            this.optimizerRadioButton2.Size = new System.Drawing.Size(98, 17);
            this.optimizerRadioButton2.TabIndex = 16;
            this.optimizerRadioButton2.TabStop = true;
            this.optimizerRadioButton2.Text = "2:1 optimization";
            this.optimizerRadioButton2.UseVisualStyleBackColor = true;
            // 
            // optimizerRadioButton1
            // 
            this.optimizerRadioButton1.AutoSize = true;
            this.optimizerRadioButton1.Location = new System.Drawing.Point(78, 13);
            this.optimizerRadioButton1.Name = "optimizerRadioButton1";
            this.optimizerRadioButton1.Size = new System.Drawing.Size(98, 17);
            this.optimizerRadioButton1.TabIndex = 15;
            this.optimizerRadioButton1.TabStop = true;
            this.optimizerRadioButton1.Text = "1:1 optimization";
            this.optimizerRadioButton1.UseVisualStyleBackColor = true;
            // 
            // mOkButton
            // 
            this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mOkButton.Location = new System.Drawing.Point(454, 437);
            this.mOkButton.Name = "mOkButton";
            this.mOkButton.Size = new System.Drawing.Size(75, 23);
            this.mOkButton.TabIndex = 141;
            this.mOkButton.Text = "OK";
            this.mOkButton.UseVisualStyleBackColor = true;
            // 
            // mCancelButton
            // 
            this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancelButton.Location = new System.Drawing.Point(535, 437);
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.Size = new System.Drawing.Size(75, 23);
            this.mCancelButton.TabIndex = 142;
            this.mCancelButton.Text = "Cancel";
            this.mCancelButton.UseVisualStyleBackColor = true;
            // 
            // SettingsCondensed
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(622, 480);
            this.Controls.Add(this.mOkButton);
            this.Controls.Add(this.mCancelButton);
            this.Controls.Add(this.stringLengthGroupBox);
            this.Controls.Add(this.stringingGroupBox);
            this.Controls.Add(this.subArrayGroupingGroupBox);
            this.Controls.Add(this.hardwareGroupBox);
            this.Controls.Add(this.lastSavedCableGroupBox);
            this.MinimumSize = new System.Drawing.Size(638, 519);
            this.Name = "SettingsCondensed";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.SettingsCondensed_Load);
            this.Click += new System.EventHandler(this.SettingsCondensed_Click);
            this.lastSavedCableGroupBox.ResumeLayout(false);
            this.lastSavedCableGroupBox.PerformLayout();
            this.hardwareGroupBox.ResumeLayout(false);
            this.hardwareGroupBox.PerformLayout();
            this.subArrayGroupingGroupBox.ResumeLayout(false);
            this.subArrayGroupingGroupBox.PerformLayout();
            this.stringingGroupBox.ResumeLayout(false);
            this.stringingGroupBox.PerformLayout();
            this.stringLengthGroupBox.ResumeLayout(false);
            this.stringLengthGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
