namespace ObteVio
{
    partial class BranchSettings
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BranchSettings));
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label12 = new System.Windows.Forms.Label();
            this.mPaneGroupLineWidthTextBox = new System.Windows.Forms.TextBox();
            this.mPanelGroupNameHeightTextBox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.mPanelGroupLayersComboBox = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.ExampleTagLabel = new System.Windows.Forms.Label();
            this.labelTypeLabel = new System.Windows.Forms.Label();
            this.labelTypeEndOfSegmentRadioButton = new System.Windows.Forms.RadioButton();
            this.labelTypeAlongSegmentRadioButton = new System.Windows.Forms.RadioButton();
            this.stringTagDelim2_textBox = new System.Windows.Forms.TextBox();
            this.stringTagDelim1_textBox = new System.Windows.Forms.TextBox();
            this.stringTag3_comboBox = new System.Windows.Forms.ComboBox();
            this.stringTag2_comboBox = new System.Windows.Forms.ComboBox();
            this.stringTag1_comboBox = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.mLayersComboBox = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.mTextHeightTextBox = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.mStringWidthTextBox = new System.Windows.Forms.TextBox();
            this.useOptimizersCheckBox = new System.Windows.Forms.CheckBox();
            this.cboOptimizerRatio = new System.Windows.Forms.ComboBox();
            this.lblOptimizerModel = new System.Windows.Forms.Label();
            this.lblOptimizerBlock = new System.Windows.Forms.Label();
            this.cboOptimizerBlock = new System.Windows.Forms.ComboBox();
            this.btnSelectBlock = new System.Windows.Forms.Button();
            this.btnStringSizer = new System.Windows.Forms.Button();
            this.hwSeparator1 = new System.Windows.Forms.Panel();
            this.hwSeparator2 = new System.Windows.Forms.Panel();
            this.advancedToggleLink = new System.Windows.Forms.LinkLabel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cboPanelLayer = new System.Windows.Forms.ComboBox();
            this.panelLayerLabel = new System.Windows.Forms.Label();
            this.mRackPolylineExtractCheckBox = new System.Windows.Forms.CheckBox();
            this.mAlignmentToleranceTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.mRoofRadioButton = new System.Windows.Forms.RadioButton();
            this.mMaxOffsetTextBox = new System.Windows.Forms.TextBox();
            this.mGroundRadioButton = new System.Windows.Forms.RadioButton();
            this.mOkButton = new System.Windows.Forms.Button();
            this.mCancelButton = new System.Windows.Forms.Button();
            this.hardwareGroupBox = new System.Windows.Forms.GroupBox();
            this.inverterLabel = new System.Windows.Forms.Label();
            this.cboInverter = new System.Windows.Forms.ComboBox();
            this.btnViewInverter = new System.Windows.Forms.Button();
            this.btnAddInverter = new System.Windows.Forms.Button();
            this.moduleLabel = new System.Windows.Forms.Label();
            this.cboModule = new System.Windows.Forms.ComboBox();
            this.btnEditModule = new System.Windows.Forms.Button();
            this.btnAddModule = new System.Windows.Forms.Button();
            this.specSummaryLabel = new System.Windows.Forms.Label();
            this.solarEdgeMatchColorsCheckBox = new System.Windows.Forms.CheckBox();
            this.solarEdgeContinuousCheckBox = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this.stringLengthTextBox = new System.Windows.Forms.TextBox();
            this.cbSizeLabel = new System.Windows.Forms.Label();
            this.cbSizeComboBox = new System.Windows.Forms.ComboBox();
            this.cbStringsLabel = new System.Windows.Forms.Label();
            this.cbStringsTextBox = new System.Windows.Forms.TextBox();
            this.combinerBoxCheckBox = new System.Windows.Forms.CheckBox();
            this.useL2CheckBox = new System.Windows.Forms.CheckBox();
            this.l1PerL2TextBox = new System.Windows.Forms.TextBox();
            this.l1PerL2Label = new System.Windows.Forms.Label();
            this.l2InverterLabel = new System.Windows.Forms.Label();
            this.cboL2Inverter = new System.Windows.Forms.ComboBox();
            this.btnViewL2Inverter = new System.Windows.Forms.Button();
            this.l2NumMpptLabel = new System.Windows.Forms.Label();
            this.l2NumMpptTextBox = new System.Windows.Forms.TextBox();
            this.l2StringsPerMpptLabel = new System.Windows.Forms.Label();
            this.l2StringsPerMpptTextBox = new System.Windows.Forms.TextBox();
            this.stringPerMpptTextBox = new System.Windows.Forms.TextBox();
            this.stringPerMpptLabel = new System.Windows.Forms.Label();
            this.numMpptTextBox = new System.Windows.Forms.TextBox();
            this.numMpptLabel = new System.Windows.Forms.Label();
            this.presetPanel = new System.Windows.Forms.Panel();
            this.presetLabel = new System.Windows.Forms.Label();
            this.presetComboBox = new System.Windows.Forms.ComboBox();
            this.presetSaveButton = new System.Windows.Forms.Button();
            this.presetDeleteButton = new System.Windows.Forms.Button();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.hardwareGroupBox.SuspendLayout();
            this.presetPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label12);
            this.groupBox3.Controls.Add(this.mPaneGroupLineWidthTextBox);
            this.groupBox3.Controls.Add(this.mPanelGroupNameHeightTextBox);
            this.groupBox3.Controls.Add(this.label11);
            this.groupBox3.Controls.Add(this.mPanelGroupLayersComboBox);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Location = new System.Drawing.Point(469, 262);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(416, 106);
            this.groupBox3.TabIndex = 1;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Panel Groups";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(15, 83);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(61, 13);
            this.label12.TabIndex = 157;
            this.label12.Text = "Line Width:";
            // 
            // mPaneGroupLineWidthTextBox
            // 
            this.mPaneGroupLineWidthTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.mPaneGroupLineWidthTextBox.Location = new System.Drawing.Point(141, 80);
            this.mPaneGroupLineWidthTextBox.Name = "mPaneGroupLineWidthTextBox";
            this.mPaneGroupLineWidthTextBox.Size = new System.Drawing.Size(239, 20);
            this.mPaneGroupLineWidthTextBox.TabIndex = 9;
            this.mPaneGroupLineWidthTextBox.Enter += new System.EventHandler(this.mPaneGroupLineWidthTextBox_Enter);
            // 
            // mPanelGroupNameHeightTextBox
            // 
            this.mPanelGroupNameHeightTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.mPanelGroupNameHeightTextBox.Location = new System.Drawing.Point(141, 50);
            this.mPanelGroupNameHeightTextBox.Name = "mPanelGroupNameHeightTextBox";
            this.mPanelGroupNameHeightTextBox.Size = new System.Drawing.Size(239, 20);
            this.mPanelGroupNameHeightTextBox.TabIndex = 8;
            this.mPanelGroupNameHeightTextBox.Enter += new System.EventHandler(this.mPanelGroupNameHeightTextBox_Enter);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(15, 53);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(72, 13);
            this.label11.TabIndex = 155;
            this.label11.Text = "Name Height:";
            // 
            // mPanelGroupLayersComboBox
            // 
            this.mPanelGroupLayersComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.mPanelGroupLayersComboBox.FormattingEnabled = true;
            this.mPanelGroupLayersComboBox.Location = new System.Drawing.Point(141, 20);
            this.mPanelGroupLayersComboBox.Name = "mPanelGroupLayersComboBox";
            this.mPanelGroupLayersComboBox.Size = new System.Drawing.Size(239, 21);
            this.mPanelGroupLayersComboBox.TabIndex = 7;
            this.mPanelGroupLayersComboBox.Enter += new System.EventHandler(this.mPanelGroupLayersComboBox_Enter);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 23);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(36, 13);
            this.label5.TabIndex = 155;
            this.label5.Text = "Layer:";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.ExampleTagLabel);
            this.groupBox2.Controls.Add(this.labelTypeLabel);
            this.groupBox2.Controls.Add(this.labelTypeEndOfSegmentRadioButton);
            this.groupBox2.Controls.Add(this.labelTypeAlongSegmentRadioButton);
            this.groupBox2.Controls.Add(this.stringTagDelim2_textBox);
            this.groupBox2.Controls.Add(this.stringTagDelim1_textBox);
            this.groupBox2.Controls.Add(this.stringTag3_comboBox);
            this.groupBox2.Controls.Add(this.stringTag2_comboBox);
            this.groupBox2.Controls.Add(this.stringTag1_comboBox);
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Controls.Add(this.mLayersComboBox);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.mTextHeightTextBox);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.mStringWidthTextBox);
            this.groupBox2.Location = new System.Drawing.Point(12, 468);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(873, 110);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Strings";
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // ExampleTagLabel
            // 
            this.ExampleTagLabel.AutoSize = true;
            this.ExampleTagLabel.Location = new System.Drawing.Point(460, 57);
            this.ExampleTagLabel.Name = "ExampleTagLabel";
            this.ExampleTagLabel.Size = new System.Drawing.Size(72, 13);
            this.ExampleTagLabel.TabIndex = 164;
            this.ExampleTagLabel.Text = "Example Tag:";
            // 
            // labelTypeLabel
            // 
            this.labelTypeLabel.AutoSize = true;
            this.labelTypeLabel.Location = new System.Drawing.Point(460, 87);
            this.labelTypeLabel.Name = "labelTypeLabel";
            this.labelTypeLabel.Size = new System.Drawing.Size(63, 13);
            this.labelTypeLabel.TabIndex = 175;
            this.labelTypeLabel.Text = "Label Type:";
            // 
            // labelTypeEndOfSegmentRadioButton
            // 
            this.labelTypeEndOfSegmentRadioButton.AutoSize = true;
            this.labelTypeEndOfSegmentRadioButton.Checked = true;
            this.labelTypeEndOfSegmentRadioButton.Location = new System.Drawing.Point(555, 85);
            this.labelTypeEndOfSegmentRadioButton.Name = "labelTypeEndOfSegmentRadioButton";
            this.labelTypeEndOfSegmentRadioButton.Size = new System.Drawing.Size(101, 17);
            this.labelTypeEndOfSegmentRadioButton.TabIndex = 176;
            this.labelTypeEndOfSegmentRadioButton.TabStop = true;
            this.labelTypeEndOfSegmentRadioButton.Text = "End of Segment";
            this.labelTypeEndOfSegmentRadioButton.UseVisualStyleBackColor = true;
            // 
            // labelTypeAlongSegmentRadioButton
            // 
            this.labelTypeAlongSegmentRadioButton.AutoSize = true;
            this.labelTypeAlongSegmentRadioButton.Location = new System.Drawing.Point(680, 85);
            this.labelTypeAlongSegmentRadioButton.Name = "labelTypeAlongSegmentRadioButton";
            this.labelTypeAlongSegmentRadioButton.Size = new System.Drawing.Size(97, 17);
            this.labelTypeAlongSegmentRadioButton.TabIndex = 177;
            this.labelTypeAlongSegmentRadioButton.Text = "Along Segment";
            this.labelTypeAlongSegmentRadioButton.UseVisualStyleBackColor = true;
            // 
            // stringTagDelim2_textBox
            // 
            this.stringTagDelim2_textBox.Location = new System.Drawing.Point(736, 24);
            this.stringTagDelim2_textBox.Name = "stringTagDelim2_textBox";
            this.stringTagDelim2_textBox.Size = new System.Drawing.Size(31, 20);
            this.stringTagDelim2_textBox.TabIndex = 163;
            this.stringTagDelim2_textBox.TextChanged += new System.EventHandler(this.stringTagDelim2_textBox_TextChanged);
            // 
            // stringTagDelim1_textBox
            // 
            this.stringTagDelim1_textBox.Location = new System.Drawing.Point(607, 24);
            this.stringTagDelim1_textBox.Name = "stringTagDelim1_textBox";
            this.stringTagDelim1_textBox.Size = new System.Drawing.Size(31, 20);
            this.stringTagDelim1_textBox.TabIndex = 162;
            this.stringTagDelim1_textBox.TextChanged += new System.EventHandler(this.stringTagDelim1_textBox_TextChanged);
            // 
            // stringTag3_comboBox
            // 
            this.stringTag3_comboBox.FormattingEnabled = true;
            this.stringTag3_comboBox.Location = new System.Drawing.Point(778, 24);
            this.stringTag3_comboBox.Name = "stringTag3_comboBox";
            this.stringTag3_comboBox.Size = new System.Drawing.Size(78, 21);
            this.stringTag3_comboBox.TabIndex = 161;
            this.stringTag3_comboBox.SelectedIndexChanged += new System.EventHandler(this.stringTag3_comboBox_SelectedIndexChanged);
            // 
            // stringTag2_comboBox
            // 
            this.stringTag2_comboBox.FormattingEnabled = true;
            this.stringTag2_comboBox.Location = new System.Drawing.Point(650, 24);
            this.stringTag2_comboBox.Name = "stringTag2_comboBox";
            this.stringTag2_comboBox.Size = new System.Drawing.Size(73, 21);
            this.stringTag2_comboBox.TabIndex = 160;
            this.stringTag2_comboBox.SelectedIndexChanged += new System.EventHandler(this.stringTag2_comboBox_SelectedIndexChanged);
            // 
            // stringTag1_comboBox
            // 
            this.stringTag1_comboBox.FormattingEnabled = true;
            this.stringTag1_comboBox.Location = new System.Drawing.Point(523, 24);
            this.stringTag1_comboBox.Name = "stringTag1_comboBox";
            this.stringTag1_comboBox.Size = new System.Drawing.Size(73, 21);
            this.stringTag1_comboBox.TabIndex = 159;
            this.stringTag1_comboBox.SelectedIndexChanged += new System.EventHandler(this.stringTag1_comboBox_SelectedIndexChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(460, 27);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(58, 13);
            this.label9.TabIndex = 158;
            this.label9.Text = "Tag Order:";
            // 
            // mLayersComboBox
            // 
            this.mLayersComboBox.FormattingEnabled = true;
            this.mLayersComboBox.Location = new System.Drawing.Point(85, 22);
            this.mLayersComboBox.Name = "mLayersComboBox";
            this.mLayersComboBox.Size = new System.Drawing.Size(340, 21);
            this.mLayersComboBox.TabIndex = 10;
            this.mLayersComboBox.Enter += new System.EventHandler(this.mLayersComboBox_Enter);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(15, 25);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(36, 13);
            this.label4.TabIndex = 138;
            this.label4.Text = "Layer:";
            // 
            // mTextHeightTextBox
            // 
            this.mTextHeightTextBox.Location = new System.Drawing.Point(85, 82);
            this.mTextHeightTextBox.Name = "mTextHeightTextBox";
            this.mTextHeightTextBox.Size = new System.Drawing.Size(340, 20);
            this.mTextHeightTextBox.TabIndex = 12;
            this.mTextHeightTextBox.Enter += new System.EventHandler(this.mTextHeightTextBox_Enter);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(15, 85);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(63, 13);
            this.label7.TabIndex = 142;
            this.label7.Text = "Tag Height:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(15, 55);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(61, 13);
            this.label6.TabIndex = 140;
            this.label6.Text = "Line Width:";
            // 
            // mStringWidthTextBox
            // 
            this.mStringWidthTextBox.Location = new System.Drawing.Point(85, 52);
            this.mStringWidthTextBox.Name = "mStringWidthTextBox";
            this.mStringWidthTextBox.Size = new System.Drawing.Size(340, 20);
            this.mStringWidthTextBox.TabIndex = 11;
            this.mStringWidthTextBox.Enter += new System.EventHandler(this.mStringWidthTextBox_Enter);
            // 
            // useOptimizersCheckBox
            // 
            this.useOptimizersCheckBox.AutoSize = true;
            this.useOptimizersCheckBox.Location = new System.Drawing.Point(15, 178);
            this.useOptimizersCheckBox.Name = "useOptimizersCheckBox";
            this.useOptimizersCheckBox.Size = new System.Drawing.Size(100, 17);
            this.useOptimizersCheckBox.TabIndex = 220;
            this.useOptimizersCheckBox.Text = "Use Optimizers";
            this.useOptimizersCheckBox.UseVisualStyleBackColor = true;
            this.useOptimizersCheckBox.CheckedChanged += new System.EventHandler(this.useOptimizersCheckBox_CheckedChanged);
            // 
            // cboOptimizerRatio
            // 
            this.cboOptimizerRatio.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboOptimizerRatio.FormattingEnabled = true;
            this.cboOptimizerRatio.Items.AddRange(new object[] {
            "1:1",
            "2:1"});
            this.cboOptimizerRatio.Location = new System.Drawing.Point(145, 178);
            this.cboOptimizerRatio.Name = "cboOptimizerRatio";
            this.cboOptimizerRatio.Size = new System.Drawing.Size(50, 21);
            this.cboOptimizerRatio.TabIndex = 221;
            this.cboOptimizerRatio.Visible = false;
            // 
            // lblOptimizerModel
            // 
            this.lblOptimizerModel.AutoSize = true;
            this.lblOptimizerModel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Italic);
            this.lblOptimizerModel.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
            this.lblOptimizerModel.Location = new System.Drawing.Point(200, 182);
            this.lblOptimizerModel.Name = "lblOptimizerModel";
            this.lblOptimizerModel.Size = new System.Drawing.Size(200, 13);
            this.lblOptimizerModel.TabIndex = 222;
            this.lblOptimizerModel.Text = "";
            this.lblOptimizerModel.Visible = false;
            // 
            // lblOptimizerBlock
            // 
            this.lblOptimizerBlock.AutoSize = true;
            this.lblOptimizerBlock.Location = new System.Drawing.Point(15, 217);
            this.lblOptimizerBlock.Name = "lblOptimizerBlock";
            this.lblOptimizerBlock.Size = new System.Drawing.Size(83, 13);
            this.lblOptimizerBlock.TabIndex = 175;
            this.lblOptimizerBlock.Text = "Optimizer Block:";
            this.lblOptimizerBlock.Visible = false;
            // 
            // cboOptimizerBlock
            // 
            this.cboOptimizerBlock.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cboOptimizerBlock.FormattingEnabled = true;
            this.cboOptimizerBlock.Location = new System.Drawing.Point(107, 214);
            this.cboOptimizerBlock.Name = "cboOptimizerBlock";
            this.cboOptimizerBlock.Size = new System.Drawing.Size(228, 21);
            this.cboOptimizerBlock.TabIndex = 176;
            this.cboOptimizerBlock.Visible = false;
            // 
            // btnSelectBlock
            // 
            this.btnSelectBlock.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectBlock.Location = new System.Drawing.Point(341, 213);
            this.btnSelectBlock.Visible = false;
            this.btnSelectBlock.Name = "btnSelectBlock";
            this.btnSelectBlock.Size = new System.Drawing.Size(94, 23);
            this.btnSelectBlock.TabIndex = 177;
            this.btnSelectBlock.Text = "Select Block...";
            this.btnSelectBlock.UseVisualStyleBackColor = true;
            this.btnSelectBlock.Click += new System.EventHandler(this.btnSelectBlock_Click);
            // 
            // advancedToggleLink
            // 
            this.advancedToggleLink.AutoSize = true;
            this.advancedToggleLink.Location = new System.Drawing.Point(15, 112);
            this.advancedToggleLink.Name = "advancedToggleLink";
            this.advancedToggleLink.Size = new System.Drawing.Size(68, 13);
            this.advancedToggleLink.TabIndex = 190;
            this.advancedToggleLink.TabStop = true;
            this.advancedToggleLink.Text = "▸ Advanced";
            this.advancedToggleLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.advancedToggleLink_LinkClicked);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cboPanelLayer);
            this.groupBox1.Controls.Add(this.panelLayerLabel);
            this.groupBox1.Controls.Add(this.mRackPolylineExtractCheckBox);
            this.groupBox1.Controls.Add(this.advancedToggleLink);
            this.groupBox1.Controls.Add(this.mAlignmentToleranceTextBox);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.mRoofRadioButton);
            this.groupBox1.Controls.Add(this.mMaxOffsetTextBox);
            this.groupBox1.Controls.Add(this.mGroundRadioButton);
            this.groupBox1.Location = new System.Drawing.Point(469, 50);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(416, 206);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Panels";
            // 
            // cboPanelLayer
            // 
            this.cboPanelLayer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cboPanelLayer.FormattingEnabled = true;
            this.cboPanelLayer.Location = new System.Drawing.Point(141, 52);
            this.cboPanelLayer.Name = "cboPanelLayer";
            this.cboPanelLayer.Size = new System.Drawing.Size(239, 21);
            this.cboPanelLayer.TabIndex = 164;
            // 
            // panelLayerLabel
            // 
            this.panelLayerLabel.AutoSize = true;
            this.panelLayerLabel.Location = new System.Drawing.Point(15, 55);
            this.panelLayerLabel.Name = "panelLayerLabel";
            this.panelLayerLabel.Size = new System.Drawing.Size(36, 13);
            this.panelLayerLabel.TabIndex = 165;
            this.panelLayerLabel.Text = "Layer:";
            // 
            // mRackPolylineExtractCheckBox
            // 
            this.mRackPolylineExtractCheckBox.AutoSize = true;
            this.mRackPolylineExtractCheckBox.Location = new System.Drawing.Point(15, 82);
            this.mRackPolylineExtractCheckBox.Name = "mRackPolylineExtractCheckBox";
            this.mRackPolylineExtractCheckBox.Size = new System.Drawing.Size(181, 17);
            this.mRackPolylineExtractCheckBox.TabIndex = 6;
            this.mRackPolylineExtractCheckBox.Text = "Extract Panels from Rack Blocks";
            this.mRackPolylineExtractCheckBox.UseVisualStyleBackColor = true;
            // 
            // mAlignmentToleranceTextBox
            // 
            this.mAlignmentToleranceTextBox.Location = new System.Drawing.Point(141, 172);
            this.mAlignmentToleranceTextBox.Name = "mAlignmentToleranceTextBox";
            this.mAlignmentToleranceTextBox.Size = new System.Drawing.Size(239, 20);
            this.mAlignmentToleranceTextBox.TabIndex = 4;
            this.mAlignmentToleranceTextBox.Enter += new System.EventHandler(this.mAlignmentToleranceTextBox_Enter);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Installation Design:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 175);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(107, 13);
            this.label2.TabIndex = 129;
            this.label2.Text = "Alignment Tolerance:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 145);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(83, 13);
            this.label3.TabIndex = 125;
            this.label3.Text = "Max Panel Gap:";
            // 
            // mRoofRadioButton
            // 
            this.mRoofRadioButton.AutoSize = true;
            this.mRoofRadioButton.Location = new System.Drawing.Point(266, 25);
            this.mRoofRadioButton.Name = "mRoofRadioButton";
            this.mRoofRadioButton.Size = new System.Drawing.Size(110, 17);
            this.mRoofRadioButton.TabIndex = 3;
            this.mRoofRadioButton.TabStop = true;
            this.mRoofRadioButton.Text = "Roof (Landscape)";
            this.mRoofRadioButton.UseVisualStyleBackColor = true;
            // 
            // mMaxOffsetTextBox
            // 
            this.mMaxOffsetTextBox.Location = new System.Drawing.Point(141, 142);
            this.mMaxOffsetTextBox.Name = "mMaxOffsetTextBox";
            this.mMaxOffsetTextBox.Size = new System.Drawing.Size(239, 20);
            this.mMaxOffsetTextBox.TabIndex = 3;
            this.mMaxOffsetTextBox.Enter += new System.EventHandler(this.mMaxOffsetTextBox_Enter);
            // 
            // mGroundRadioButton
            // 
            this.mGroundRadioButton.AutoSize = true;
            this.mGroundRadioButton.Location = new System.Drawing.Point(129, 25);
            this.mGroundRadioButton.Name = "mGroundRadioButton";
            this.mGroundRadioButton.Size = new System.Drawing.Size(102, 17);
            this.mGroundRadioButton.TabIndex = 2;
            this.mGroundRadioButton.TabStop = true;
            this.mGroundRadioButton.Text = "Ground (Portrait)";
            this.mGroundRadioButton.UseVisualStyleBackColor = true;
            // 
            // mOkButton
            // 
            this.mOkButton.Location = new System.Drawing.Point(714, 584);
            this.mOkButton.Name = "mOkButton";
            this.mOkButton.Size = new System.Drawing.Size(75, 23);
            this.mOkButton.TabIndex = 2;
            this.mOkButton.Text = "OK";
            this.mOkButton.UseVisualStyleBackColor = true;
            this.mOkButton.Click += new System.EventHandler(this.mOkButton_Click);
            // 
            // mCancelButton
            // 
            this.mCancelButton.Location = new System.Drawing.Point(795, 584);
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.Size = new System.Drawing.Size(75, 23);
            this.mCancelButton.TabIndex = 140;
            this.mCancelButton.Text = "Cancel";
            this.mCancelButton.UseVisualStyleBackColor = true;
            this.mCancelButton.Click += new System.EventHandler(this.mCancelButton_Click);
            // 
            // hwSeparator1
            // 
            this.hwSeparator1.BackColor = System.Drawing.Color.FromArgb(210, 210, 215);
            this.hwSeparator1.Location = new System.Drawing.Point(15, 126);
            this.hwSeparator1.Name = "hwSeparator1";
            this.hwSeparator1.Size = new System.Drawing.Size(420, 1);
            this.hwSeparator1.TabIndex = 240;
            // 
            // hwSeparator2
            // 
            this.hwSeparator2.BackColor = System.Drawing.Color.FromArgb(210, 210, 215);
            this.hwSeparator2.Location = new System.Drawing.Point(15, 346);
            this.hwSeparator2.Name = "hwSeparator2";
            this.hwSeparator2.Size = new System.Drawing.Size(420, 1);
            this.hwSeparator2.TabIndex = 241;
            // 
            // hardwareGroupBox
            // 
            this.hardwareGroupBox.Controls.Add(this.hwSeparator1);
            this.hardwareGroupBox.Controls.Add(this.hwSeparator2);
            this.hardwareGroupBox.Controls.Add(this.inverterLabel);
            this.hardwareGroupBox.Controls.Add(this.cboInverter);
            this.hardwareGroupBox.Controls.Add(this.btnViewInverter);
            this.hardwareGroupBox.Controls.Add(this.btnAddInverter);
            this.hardwareGroupBox.Controls.Add(this.moduleLabel);
            this.hardwareGroupBox.Controls.Add(this.cboModule);
            this.hardwareGroupBox.Controls.Add(this.btnEditModule);
            this.hardwareGroupBox.Controls.Add(this.btnAddModule);
            this.hardwareGroupBox.Controls.Add(this.specSummaryLabel);
            this.hardwareGroupBox.Controls.Add(this.btnStringSizer);
            this.hardwareGroupBox.Controls.Add(this.solarEdgeMatchColorsCheckBox);
            this.hardwareGroupBox.Controls.Add(this.solarEdgeContinuousCheckBox);
            this.hardwareGroupBox.Controls.Add(this.lblOptimizerModel);
            this.hardwareGroupBox.Controls.Add(this.lblOptimizerBlock);
            this.hardwareGroupBox.Controls.Add(this.label10);
            this.hardwareGroupBox.Controls.Add(this.stringLengthTextBox);
            this.hardwareGroupBox.Controls.Add(this.cboOptimizerBlock);
            this.hardwareGroupBox.Controls.Add(this.btnSelectBlock);
            this.hardwareGroupBox.Controls.Add(this.cbSizeLabel);
            this.hardwareGroupBox.Controls.Add(this.cbSizeComboBox);
            this.hardwareGroupBox.Controls.Add(this.cbStringsLabel);
            this.hardwareGroupBox.Controls.Add(this.cbStringsTextBox);
            this.hardwareGroupBox.Controls.Add(this.combinerBoxCheckBox);
            this.hardwareGroupBox.Controls.Add(this.useOptimizersCheckBox);
            this.hardwareGroupBox.Controls.Add(this.cboOptimizerRatio);
            this.hardwareGroupBox.Controls.Add(this.useL2CheckBox);
            this.hardwareGroupBox.Controls.Add(this.l1PerL2TextBox);
            this.hardwareGroupBox.Controls.Add(this.l1PerL2Label);
            this.hardwareGroupBox.Controls.Add(this.l2InverterLabel);
            this.hardwareGroupBox.Controls.Add(this.cboL2Inverter);
            this.hardwareGroupBox.Controls.Add(this.btnViewL2Inverter);
            this.hardwareGroupBox.Controls.Add(this.l2NumMpptLabel);
            this.hardwareGroupBox.Controls.Add(this.l2NumMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.l2StringsPerMpptLabel);
            this.hardwareGroupBox.Controls.Add(this.l2StringsPerMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.stringPerMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.stringPerMpptLabel);
            this.hardwareGroupBox.Controls.Add(this.numMpptTextBox);
            this.hardwareGroupBox.Controls.Add(this.numMpptLabel);
            this.hardwareGroupBox.Location = new System.Drawing.Point(12, 50);
            this.hardwareGroupBox.Name = "hardwareGroupBox";
            this.hardwareGroupBox.Size = new System.Drawing.Size(449, 414);
            this.hardwareGroupBox.TabIndex = 167;
            this.hardwareGroupBox.TabStop = false;
            this.hardwareGroupBox.Text = "Hardware";
            // 
            // inverterLabel
            // 
            this.inverterLabel.AutoSize = true;
            this.inverterLabel.Location = new System.Drawing.Point(15, 25);
            this.inverterLabel.Name = "inverterLabel";
            this.inverterLabel.Size = new System.Drawing.Size(46, 13);
            this.inverterLabel.TabIndex = 200;
            this.inverterLabel.Text = "Inverter:";
            // 
            // cboInverter
            // 
            this.cboInverter.FormattingEnabled = true;
            this.cboInverter.Location = new System.Drawing.Point(107, 22);
            this.cboInverter.Name = "cboInverter";
            this.cboInverter.Size = new System.Drawing.Size(228, 21);
            this.cboInverter.TabIndex = 201;
            this.cboInverter.SelectedIndexChanged += new System.EventHandler(this.cboInverter_SelectedIndexChanged);
            this.cboInverter.Leave += new System.EventHandler(this.cboInverter_Leave);
            // 
            // btnViewInverter
            // 
            this.btnViewInverter.Enabled = false;
            this.btnViewInverter.Location = new System.Drawing.Point(341, 21);
            this.btnViewInverter.Name = "btnViewInverter";
            this.btnViewInverter.Size = new System.Drawing.Size(50, 23);
            this.btnViewInverter.TabIndex = 202;
            this.btnViewInverter.Text = "Edit...";
            this.btnViewInverter.UseVisualStyleBackColor = true;
            this.btnViewInverter.Click += new System.EventHandler(this.btnViewInverter_Click);
            // 
            // btnAddInverter
            // 
            this.btnAddInverter.Location = new System.Drawing.Point(393, 21);
            this.btnAddInverter.Name = "btnAddInverter";
            this.btnAddInverter.Size = new System.Drawing.Size(42, 23);
            this.btnAddInverter.TabIndex = 203;
            this.btnAddInverter.Text = "Add...";
            this.btnAddInverter.UseVisualStyleBackColor = true;
            this.btnAddInverter.Click += new System.EventHandler(this.btnAddInverter_Click);
            // 
            // moduleLabel
            // 
            this.moduleLabel.AutoSize = true;
            this.moduleLabel.Location = new System.Drawing.Point(15, 61);
            this.moduleLabel.Name = "moduleLabel";
            this.moduleLabel.Size = new System.Drawing.Size(45, 13);
            this.moduleLabel.TabIndex = 204;
            this.moduleLabel.Text = "Module:";
            // 
            // cboModule
            // 
            this.cboModule.FormattingEnabled = true;
            this.cboModule.Location = new System.Drawing.Point(107, 58);
            this.cboModule.Name = "cboModule";
            this.cboModule.Size = new System.Drawing.Size(228, 21);
            this.cboModule.TabIndex = 205;
            this.cboModule.SelectedIndexChanged += new System.EventHandler(this.cboModule_SelectedIndexChanged);
            this.cboModule.Leave += new System.EventHandler(this.cboModule_Leave);
            // 
            // btnEditModule
            // 
            this.btnEditModule.Enabled = false;
            this.btnEditModule.Location = new System.Drawing.Point(341, 57);
            this.btnEditModule.Name = "btnEditModule";
            this.btnEditModule.Size = new System.Drawing.Size(50, 23);
            this.btnEditModule.TabIndex = 207;
            this.btnEditModule.Text = "Edit...";
            this.btnEditModule.UseVisualStyleBackColor = true;
            this.btnEditModule.Click += new System.EventHandler(this.btnEditModule_Click);
            // 
            // btnAddModule
            // 
            this.btnAddModule.Location = new System.Drawing.Point(393, 57);
            this.btnAddModule.Name = "btnAddModule";
            this.btnAddModule.Size = new System.Drawing.Size(42, 23);
            this.btnAddModule.TabIndex = 208;
            this.btnAddModule.Text = "Add...";
            this.btnAddModule.UseVisualStyleBackColor = true;
            this.btnAddModule.Click += new System.EventHandler(this.btnAddModule_Click);
            // 
            // specSummaryLabel
            // 
            this.specSummaryLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Italic);
            this.specSummaryLabel.ForeColor = System.Drawing.Color.Gray;
            this.specSummaryLabel.Location = new System.Drawing.Point(107, 82);
            this.specSummaryLabel.Name = "specSummaryLabel";
            this.specSummaryLabel.Size = new System.Drawing.Size(328, 16);
            this.specSummaryLabel.TabIndex = 206;
            // 
            // solarEdgeMatchColorsCheckBox
            // 
            this.solarEdgeMatchColorsCheckBox.AutoSize = true;
            this.solarEdgeMatchColorsCheckBox.Location = new System.Drawing.Point(15, 388);
            this.solarEdgeMatchColorsCheckBox.Name = "solarEdgeMatchColorsCheckBox";
            this.solarEdgeMatchColorsCheckBox.Size = new System.Drawing.Size(194, 17);
            this.solarEdgeMatchColorsCheckBox.TabIndex = 179;
            this.solarEdgeMatchColorsCheckBox.Text = "SolarEdge: Match PDF string colors";
            this.solarEdgeMatchColorsCheckBox.UseVisualStyleBackColor = true;
            // 
            // solarEdgeContinuousCheckBox
            // 
            this.solarEdgeContinuousCheckBox.AutoSize = true;
            this.solarEdgeContinuousCheckBox.Location = new System.Drawing.Point(15, 362);
            this.solarEdgeContinuousCheckBox.Name = "solarEdgeContinuousCheckBox";
            this.solarEdgeContinuousCheckBox.Size = new System.Drawing.Size(240, 17);
            this.solarEdgeContinuousCheckBox.TabIndex = 178;
            this.solarEdgeContinuousCheckBox.Text = "SolarEdge: Continuous string numbering (1-N)";
            this.solarEdgeContinuousCheckBox.UseVisualStyleBackColor = true;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(228, 104);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(73, 13);
            this.label10.TabIndex = 34;
            this.label10.Text = "String Length:";
            // 
            // stringLengthTextBox
            // 
            this.stringLengthTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stringLengthTextBox.Location = new System.Drawing.Point(310, 104);
            this.stringLengthTextBox.Name = "stringLengthTextBox";
            this.stringLengthTextBox.Size = new System.Drawing.Size(48, 26);
            this.stringLengthTextBox.TabIndex = 33;
            this.stringLengthTextBox.Text = "25";
            this.stringLengthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btnStringSizer
            // 
            this.btnStringSizer.Location = new System.Drawing.Point(362, 104);
            this.btnStringSizer.Name = "btnStringSizer";
            this.btnStringSizer.Size = new System.Drawing.Size(74, 23);
            this.btnStringSizer.TabIndex = 230;
            this.btnStringSizer.Text = "Recalculate";
            this.btnStringSizer.UseVisualStyleBackColor = true;
            this.btnStringSizer.Click += new System.EventHandler(this.btnStringSizer_Click);
            // 
            // cbSizeLabel
            // 
            this.cbSizeLabel.AutoSize = true;
            this.cbSizeLabel.Location = new System.Drawing.Point(145, 145);
            this.cbSizeLabel.Name = "cbSizeLabel";
            this.cbSizeLabel.Size = new System.Drawing.Size(48, 13);
            this.cbSizeLabel.TabIndex = 31;
            this.cbSizeLabel.Text = "CB Size:";
            this.cbSizeLabel.Visible = false;
            // 
            // cbSizeComboBox
            // 
            this.cbSizeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSizeComboBox.FormattingEnabled = true;
            this.cbSizeComboBox.Items.AddRange(new object[] {
            "4",
            "6",
            "8",
            "12",
            "16",
            "24",
            "32"});
            this.cbSizeComboBox.Location = new System.Drawing.Point(196, 142);
            this.cbSizeComboBox.Name = "cbSizeComboBox";
            this.cbSizeComboBox.Size = new System.Drawing.Size(48, 21);
            this.cbSizeComboBox.TabIndex = 32;
            this.cbSizeComboBox.Visible = false;
            this.cbSizeComboBox.SelectedIndexChanged += new System.EventHandler(this.cbSizeComboBox_SelectedIndexChanged);
            // 
            // cbStringsLabel
            // 
            this.cbStringsLabel.AutoSize = true;
            this.cbStringsLabel.Location = new System.Drawing.Point(250, 145);
            this.cbStringsLabel.Name = "cbStringsLabel";
            this.cbStringsLabel.Size = new System.Drawing.Size(62, 13);
            this.cbStringsLabel.TabIndex = 33;
            this.cbStringsLabel.Text = "Strings/CB:";
            this.cbStringsLabel.Visible = false;
            // 
            // cbStringsTextBox
            // 
            this.cbStringsTextBox.Location = new System.Drawing.Point(316, 142);
            this.cbStringsTextBox.Name = "cbStringsTextBox";
            this.cbStringsTextBox.Size = new System.Drawing.Size(34, 20);
            this.cbStringsTextBox.TabIndex = 34;
            this.cbStringsTextBox.Visible = false;
            this.cbStringsTextBox.Leave += new System.EventHandler(this.cbStringsTextBox_Leave);
            // 
            // combinerBoxCheckBox
            // 
            this.combinerBoxCheckBox.AutoSize = true;
            this.combinerBoxCheckBox.Location = new System.Drawing.Point(15, 142);
            this.combinerBoxCheckBox.Name = "combinerBoxCheckBox";
            this.combinerBoxCheckBox.Size = new System.Drawing.Size(124, 17);
            this.combinerBoxCheckBox.TabIndex = 14;
            this.combinerBoxCheckBox.Text = "Use Combiner Boxes";
            this.combinerBoxCheckBox.UseVisualStyleBackColor = true;
            this.combinerBoxCheckBox.CheckedChanged += new System.EventHandler(this.combinerBoxCheckBox_CheckedChanged);
            // 
            // useL2CheckBox
            // 
            this.useL2CheckBox.AutoSize = true;
            this.useL2CheckBox.Location = new System.Drawing.Point(15, 250);
            this.useL2CheckBox.Name = "useL2CheckBox";
            this.useL2CheckBox.Size = new System.Drawing.Size(160, 17);
            this.useL2CheckBox.TabIndex = 35;
            this.useL2CheckBox.Text = "Use Central Inverters";
            this.useL2CheckBox.UseVisualStyleBackColor = true;
            this.useL2CheckBox.CheckedChanged += new System.EventHandler(this.useL2CheckBox_CheckedChanged);
            // 
            // l1PerL2Label
            // 
            this.l1PerL2Label.Location = new System.Drawing.Point(185, 253);
            this.l1PerL2Label.Name = "l1PerL2Label";
            this.l1PerL2Label.Size = new System.Drawing.Size(97, 13);
            this.l1PerL2Label.TabIndex = 36;
            this.l1PerL2Label.Text = "CB's per Inverter:";
            this.l1PerL2Label.Visible = false;
            // 
            // l1PerL2TextBox
            // 
            this.l1PerL2TextBox.Location = new System.Drawing.Point(288, 250);
            this.l1PerL2TextBox.Name = "l1PerL2TextBox";
            this.l1PerL2TextBox.Size = new System.Drawing.Size(34, 20);
            this.l1PerL2TextBox.TabIndex = 37;
            this.l1PerL2TextBox.Visible = false;
            // 
            // l2InverterLabel
            // 
            this.l2InverterLabel.AutoSize = true;
            this.l2InverterLabel.Location = new System.Drawing.Point(15, 289);
            this.l2InverterLabel.Name = "l2InverterLabel";
            this.l2InverterLabel.Size = new System.Drawing.Size(90, 13);
            this.l2InverterLabel.TabIndex = 214;
            this.l2InverterLabel.Text = "Central Inverter:";
            this.l2InverterLabel.Visible = false;
            // 
            // cboL2Inverter
            // 
            this.cboL2Inverter.FormattingEnabled = true;
            this.cboL2Inverter.Location = new System.Drawing.Point(107, 286);
            this.cboL2Inverter.Name = "cboL2Inverter";
            this.cboL2Inverter.Size = new System.Drawing.Size(228, 21);
            this.cboL2Inverter.TabIndex = 215;
            this.cboL2Inverter.Visible = false;
            this.cboL2Inverter.SelectedIndexChanged += new System.EventHandler(this.cboL2Inverter_SelectedIndexChanged);
            this.cboL2Inverter.Leave += new System.EventHandler(this.cboL2Inverter_Leave);
            // 
            // btnViewL2Inverter
            // 
            this.btnViewL2Inverter.Enabled = false;
            this.btnViewL2Inverter.Location = new System.Drawing.Point(341, 285);
            this.btnViewL2Inverter.Name = "btnViewL2Inverter";
            this.btnViewL2Inverter.Size = new System.Drawing.Size(50, 23);
            this.btnViewL2Inverter.TabIndex = 216;
            this.btnViewL2Inverter.Text = "Edit...";
            this.btnViewL2Inverter.UseVisualStyleBackColor = true;
            this.btnViewL2Inverter.Visible = false;
            this.btnViewL2Inverter.Click += new System.EventHandler(this.btnViewL2Inverter_Click);
            // 
            // l2NumMpptLabel
            // 
            this.l2NumMpptLabel.AutoSize = true;
            this.l2NumMpptLabel.Location = new System.Drawing.Point(15, 325);
            this.l2NumMpptLabel.Name = "l2NumMpptLabel";
            this.l2NumMpptLabel.Size = new System.Drawing.Size(79, 13);
            this.l2NumMpptLabel.TabIndex = 210;
            this.l2NumMpptLabel.Text = "Central MPPTs:";
            this.l2NumMpptLabel.Visible = false;
            // 
            // l2NumMpptTextBox
            // 
            this.l2NumMpptTextBox.Location = new System.Drawing.Point(107, 322);
            this.l2NumMpptTextBox.Name = "l2NumMpptTextBox";
            this.l2NumMpptTextBox.Size = new System.Drawing.Size(25, 20);
            this.l2NumMpptTextBox.TabIndex = 211;
            this.l2NumMpptTextBox.Visible = false;
            // 
            // l2StringsPerMpptLabel
            // 
            this.l2StringsPerMpptLabel.AutoSize = true;
            this.l2StringsPerMpptLabel.Location = new System.Drawing.Point(145, 325);
            this.l2StringsPerMpptLabel.Name = "l2StringsPerMpptLabel";
            this.l2StringsPerMpptLabel.Size = new System.Drawing.Size(87, 13);
            this.l2StringsPerMpptLabel.TabIndex = 212;
            this.l2StringsPerMpptLabel.Text = "Inputs per MPPT:";
            this.l2StringsPerMpptLabel.Visible = false;
            // 
            // l2StringsPerMpptTextBox
            // 
            this.l2StringsPerMpptTextBox.Location = new System.Drawing.Point(244, 322);
            this.l2StringsPerMpptTextBox.Name = "l2StringsPerMpptTextBox";
            this.l2StringsPerMpptTextBox.Size = new System.Drawing.Size(25, 20);
            this.l2StringsPerMpptTextBox.TabIndex = 213;
            this.l2StringsPerMpptTextBox.Visible = false;
            // 
            // stringPerMpptTextBox
            // 
            this.stringPerMpptTextBox.Location = new System.Drawing.Point(187, 104);
            this.stringPerMpptTextBox.Name = "stringPerMpptTextBox";
            this.stringPerMpptTextBox.ReadOnly = true;
            this.stringPerMpptTextBox.Size = new System.Drawing.Size(29, 20);
            this.stringPerMpptTextBox.TabIndex = 27;
            // 
            // stringPerMpptLabel
            // 
            this.stringPerMpptLabel.AutoSize = true;
            this.stringPerMpptLabel.Location = new System.Drawing.Point(104, 107);
            this.stringPerMpptLabel.Name = "stringPerMpptLabel";
            this.stringPerMpptLabel.Size = new System.Drawing.Size(77, 13);
            this.stringPerMpptLabel.TabIndex = 26;
            this.stringPerMpptLabel.Text = "Strings/MPPT:";
            // 
            // numMpptTextBox
            // 
            this.numMpptTextBox.Location = new System.Drawing.Point(63, 104);
            this.numMpptTextBox.Name = "numMpptTextBox";
            this.numMpptTextBox.ReadOnly = true;
            this.numMpptTextBox.Size = new System.Drawing.Size(25, 20);
            this.numMpptTextBox.TabIndex = 25;
            // 
            // numMpptLabel
            // 
            this.numMpptLabel.AutoSize = true;
            this.numMpptLabel.Location = new System.Drawing.Point(15, 107);
            this.numMpptLabel.Name = "numMpptLabel";
            this.numMpptLabel.Size = new System.Drawing.Size(45, 13);
            this.numMpptLabel.TabIndex = 24;
            this.numMpptLabel.Text = "MPPTs:";
            // 
            // presetPanel
            // 
            this.presetPanel.BackColor = System.Drawing.Color.FromArgb(240, 240, 245);
            this.presetPanel.Controls.Add(this.presetLabel);
            this.presetPanel.Controls.Add(this.presetComboBox);
            this.presetPanel.Controls.Add(this.presetSaveButton);
            this.presetPanel.Controls.Add(this.presetDeleteButton);
            this.presetPanel.Location = new System.Drawing.Point(12, 6);
            this.presetPanel.Name = "presetPanel";
            this.presetPanel.Size = new System.Drawing.Size(861, 32);
            this.presetPanel.TabIndex = 180;
            // 
            // presetLabel
            // 
            this.presetLabel.AutoSize = true;
            this.presetLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.presetLabel.Location = new System.Drawing.Point(6, 8);
            this.presetLabel.Name = "presetLabel";
            this.presetLabel.Size = new System.Drawing.Size(91, 13);
            this.presetLabel.TabIndex = 0;
            this.presetLabel.Text = "Project Preset:";
            // 
            // presetComboBox
            // 
            this.presetComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.presetComboBox.Location = new System.Drawing.Point(97, 5);
            this.presetComboBox.Name = "presetComboBox";
            this.presetComboBox.Size = new System.Drawing.Size(200, 21);
            this.presetComboBox.TabIndex = 1;
            this.presetComboBox.SelectedIndexChanged += new System.EventHandler(this.presetComboBox_SelectedIndexChanged);
            // 
            // presetSaveButton
            // 
            this.presetSaveButton.Location = new System.Drawing.Point(310, 4);
            this.presetSaveButton.Name = "presetSaveButton";
            this.presetSaveButton.Size = new System.Drawing.Size(90, 23);
            this.presetSaveButton.TabIndex = 2;
            this.presetSaveButton.Text = "Save As...";
            this.presetSaveButton.UseVisualStyleBackColor = true;
            this.presetSaveButton.Click += new System.EventHandler(this.presetSaveButton_Click);
            // 
            // presetDeleteButton
            // 
            this.presetDeleteButton.Enabled = false;
            this.presetDeleteButton.Location = new System.Drawing.Point(408, 4);
            this.presetDeleteButton.Name = "presetDeleteButton";
            this.presetDeleteButton.Size = new System.Drawing.Size(70, 23);
            this.presetDeleteButton.TabIndex = 3;
            this.presetDeleteButton.Text = "Delete";
            this.presetDeleteButton.UseVisualStyleBackColor = true;
            this.presetDeleteButton.Click += new System.EventHandler(this.presetDeleteButton_Click);
            // 
            // BranchSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(885, 611);
            this.Controls.Add(this.presetPanel);
            this.Controls.Add(this.hardwareGroupBox);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.mOkButton);
            this.Controls.Add(this.mCancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(901, 0);
            this.Name = "BranchSettings";
            this.Text = "Branch - Options";
            this.Load += new System.EventHandler(this.BranchSettings_Load);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.hardwareGroupBox.ResumeLayout(false);
            this.hardwareGroupBox.PerformLayout();
            this.presetPanel.ResumeLayout(false);
            this.presetPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TextBox mMaxOffsetTextBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button mOkButton;
        private System.Windows.Forms.Button mCancelButton;
        private System.Windows.Forms.RadioButton mGroundRadioButton;
        private System.Windows.Forms.RadioButton mRoofRadioButton;
        private System.Windows.Forms.TextBox mAlignmentToleranceTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ComboBox mLayersComboBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox mTextHeightTextBox;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox mStringWidthTextBox;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox mPanelGroupNameHeightTextBox;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.ComboBox mPanelGroupLayersComboBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox mPaneGroupLineWidthTextBox;
        private System.Windows.Forms.CheckBox mRackPolylineExtractCheckBox;
        private System.Windows.Forms.ComboBox stringTag3_comboBox;
        private System.Windows.Forms.ComboBox stringTag2_comboBox;
        private System.Windows.Forms.ComboBox stringTag1_comboBox;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox stringTagDelim2_textBox;
        private System.Windows.Forms.TextBox stringTagDelim1_textBox;
        private System.Windows.Forms.Label ExampleTagLabel;
        private System.Windows.Forms.ComboBox cboPanelLayer;
        private System.Windows.Forms.Label panelLayerLabel;
        public System.Windows.Forms.GroupBox hardwareGroupBox;
        private System.Windows.Forms.Label cbSizeLabel;
        private System.Windows.Forms.ComboBox cbSizeComboBox;
        private System.Windows.Forms.Label cbStringsLabel;
        private System.Windows.Forms.TextBox cbStringsTextBox;
        public System.Windows.Forms.CheckBox combinerBoxCheckBox;
        public System.Windows.Forms.TextBox stringPerMpptTextBox;
        public System.Windows.Forms.Label stringPerMpptLabel;
        public System.Windows.Forms.TextBox numMpptTextBox;
        public System.Windows.Forms.Label numMpptLabel;
        public System.Windows.Forms.Label label10;
        public System.Windows.Forms.TextBox stringLengthTextBox;
        private System.Windows.Forms.CheckBox useOptimizersCheckBox;
        private System.Windows.Forms.ComboBox cboOptimizerRatio;
        private System.Windows.Forms.Label lblOptimizerModel;
        private System.Windows.Forms.Label lblOptimizerBlock;
        private System.Windows.Forms.ComboBox cboOptimizerBlock;
        private System.Windows.Forms.Button btnSelectBlock;
        private System.Windows.Forms.Button btnStringSizer;
        private System.Windows.Forms.Panel hwSeparator1;
        private System.Windows.Forms.Panel hwSeparator2;
        private System.Windows.Forms.Label labelTypeLabel;
        private System.Windows.Forms.RadioButton labelTypeEndOfSegmentRadioButton;
        private System.Windows.Forms.RadioButton labelTypeAlongSegmentRadioButton;
        private System.Windows.Forms.CheckBox solarEdgeContinuousCheckBox;
        private System.Windows.Forms.CheckBox solarEdgeMatchColorsCheckBox;
        private System.Windows.Forms.Panel presetPanel;
        private System.Windows.Forms.Label presetLabel;
        private System.Windows.Forms.ComboBox presetComboBox;
        private System.Windows.Forms.Button presetSaveButton;
        private System.Windows.Forms.Button presetDeleteButton;
        private System.Windows.Forms.LinkLabel advancedToggleLink;
        private System.Windows.Forms.Label inverterLabel;
        private System.Windows.Forms.ComboBox cboInverter;
        private System.Windows.Forms.Button btnViewInverter;
        private System.Windows.Forms.Button btnAddInverter;
        private System.Windows.Forms.Label moduleLabel;
        private System.Windows.Forms.ComboBox cboModule;
        private System.Windows.Forms.Button btnEditModule;
        private System.Windows.Forms.Button btnAddModule;
        private System.Windows.Forms.Label specSummaryLabel;
        private System.Windows.Forms.CheckBox useL2CheckBox;
        private System.Windows.Forms.TextBox l1PerL2TextBox;
        private System.Windows.Forms.Label l1PerL2Label;
        private System.Windows.Forms.Label l2InverterLabel;
        private System.Windows.Forms.ComboBox cboL2Inverter;
        private System.Windows.Forms.Button btnViewL2Inverter;
        private System.Windows.Forms.Label l2NumMpptLabel;
        private System.Windows.Forms.TextBox l2NumMpptTextBox;
        private System.Windows.Forms.Label l2StringsPerMpptLabel;
        private System.Windows.Forms.TextBox l2StringsPerMpptTextBox;
    }
}
