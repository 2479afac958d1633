namespace ObteVio
{
    partial class InverterDataForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InverterDataForm));
            this.inverterModelTextBox = new System.Windows.Forms.TextBox();
            this.label28 = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.vRangeMaxFlag = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.vRangeMaxTextBox = new System.Windows.Forms.TextBox();
            this.vRangeMinFlag = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.dcInputsFlag = new System.Windows.Forms.Panel();
            this.numMpptFlag = new System.Windows.Forms.Panel();
            this.vStartFlag = new System.Windows.Forms.Panel();
            this.dcInputTextBox = new System.Windows.Forms.TextBox();
            this.label56 = new System.Windows.Forms.Label();
            this.numMpptTextBox = new System.Windows.Forms.TextBox();
            this.label54 = new System.Windows.Forms.Label();
            this.label47 = new System.Windows.Forms.Label();
            this.vRangeMinTextBox = new System.Windows.Forms.TextBox();
            this.label49 = new System.Windows.Forms.Label();
            this.vStartTextBox = new System.Windows.Forms.TextBox();
            this.label48 = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.vNomComboBox = new System.Windows.Forms.ComboBox();
            this.vNomFlag = new System.Windows.Forms.Panel();
            this.iMaxFlag = new System.Windows.Forms.Panel();
            this.pNomFlag = new System.Windows.Forms.Panel();
            this.iMaxTextBox = new System.Windows.Forms.TextBox();
            this.I_max = new System.Windows.Forms.Label();
            this.label42 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.pNomTextBox = new System.Windows.Forms.TextBox();
            this.label34 = new System.Windows.Forms.Label();
            this.label40 = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.vMaxFlag = new System.Windows.Forms.Panel();
            this.pMaxFlag = new System.Windows.Forms.Panel();
            this.label20 = new System.Windows.Forms.Label();
            this.vMaxTextBox = new System.Windows.Forms.TextBox();
            this.label36 = new System.Windows.Forms.Label();
            this.pMaxTextBox = new System.Windows.Forms.TextBox();
            this.label35 = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.inverterManuFacturerTextBox = new System.Windows.Forms.TextBox();
            this.label37 = new System.Windows.Forms.Label();
            this.confirmButton = new System.Windows.Forms.Button();
            this.d_confirm = new System.Windows.Forms.Label();
            this.inverterSeriesTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox7.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // inverterModelTextBox
            // 
            this.inverterModelTextBox.Location = new System.Drawing.Point(91, 61);
            this.inverterModelTextBox.Name = "inverterModelTextBox";
            this.inverterModelTextBox.ReadOnly = true;
            this.inverterModelTextBox.Size = new System.Drawing.Size(194, 20);
            this.inverterModelTextBox.TabIndex = 2;
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(17, 61);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(39, 13);
            this.label28.TabIndex = 55;
            this.label28.Text = "Model:";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.vRangeMaxFlag);
            this.groupBox7.Controls.Add(this.label3);
            this.groupBox7.Controls.Add(this.label2);
            this.groupBox7.Controls.Add(this.vRangeMaxTextBox);
            this.groupBox7.Controls.Add(this.vRangeMinFlag);
            this.groupBox7.Controls.Add(this.label1);
            this.groupBox7.Controls.Add(this.dcInputsFlag);
            this.groupBox7.Controls.Add(this.numMpptFlag);
            this.groupBox7.Controls.Add(this.vStartFlag);
            this.groupBox7.Controls.Add(this.dcInputTextBox);
            this.groupBox7.Controls.Add(this.label56);
            this.groupBox7.Controls.Add(this.numMpptTextBox);
            this.groupBox7.Controls.Add(this.label54);
            this.groupBox7.Controls.Add(this.label47);
            this.groupBox7.Controls.Add(this.vRangeMinTextBox);
            this.groupBox7.Controls.Add(this.label49);
            this.groupBox7.Controls.Add(this.vStartTextBox);
            this.groupBox7.Controls.Add(this.label48);
            this.groupBox7.Location = new System.Drawing.Point(20, 83);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(122, 198);
            this.groupBox7.TabIndex = 54;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "MPPT";
            // 
            // vRangeMaxFlag
            // 
            this.vRangeMaxFlag.BackColor = System.Drawing.Color.Red;
            this.vRangeMaxFlag.Location = new System.Drawing.Point(93, 43);
            this.vRangeMaxFlag.Margin = new System.Windows.Forms.Padding(2);
            this.vRangeMaxFlag.Name = "vRangeMaxFlag";
            this.vRangeMaxFlag.Size = new System.Drawing.Size(4, 20);
            this.vRangeMaxFlag.TabIndex = 168;
            this.vRangeMaxFlag.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(52, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(10, 13);
            this.label3.TabIndex = 167;
            this.label3.Text = "-";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(96, 46);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(14, 13);
            this.label2.TabIndex = 170;
            this.label2.Text = "V";
            // 
            // vRangeMaxTextBox
            // 
            this.vRangeMaxTextBox.Location = new System.Drawing.Point(66, 43);
            this.vRangeMaxTextBox.Name = "vRangeMaxTextBox";
            this.vRangeMaxTextBox.Size = new System.Drawing.Size(28, 20);
            this.vRangeMaxTextBox.TabIndex = 5;
            this.vRangeMaxTextBox.TextChanged += new System.EventHandler(this.vRangeMaxTextBox_TextChanged);
            // 
            // vRangeMinFlag
            // 
            this.vRangeMinFlag.BackColor = System.Drawing.Color.Red;
            this.vRangeMinFlag.Location = new System.Drawing.Point(34, 43);
            this.vRangeMinFlag.Margin = new System.Windows.Forms.Padding(2);
            this.vRangeMinFlag.Name = "vRangeMinFlag";
            this.vRangeMinFlag.Size = new System.Drawing.Size(4, 20);
            this.vRangeMinFlag.TabIndex = 167;
            this.vRangeMinFlag.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(38, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(14, 13);
            this.label1.TabIndex = 168;
            this.label1.Text = "V";
            // 
            // dcInputsFlag
            // 
            this.dcInputsFlag.BackColor = System.Drawing.Color.Red;
            this.dcInputsFlag.Location = new System.Drawing.Point(106, 120);
            this.dcInputsFlag.Margin = new System.Windows.Forms.Padding(2);
            this.dcInputsFlag.Name = "dcInputsFlag";
            this.dcInputsFlag.Size = new System.Drawing.Size(4, 20);
            this.dcInputsFlag.TabIndex = 166;
            // 
            // numMpptFlag
            // 
            this.numMpptFlag.BackColor = System.Drawing.Color.Red;
            this.numMpptFlag.Location = new System.Drawing.Point(95, 96);
            this.numMpptFlag.Margin = new System.Windows.Forms.Padding(2);
            this.numMpptFlag.Name = "numMpptFlag";
            this.numMpptFlag.Size = new System.Drawing.Size(4, 20);
            this.numMpptFlag.TabIndex = 167;
            // 
            // vStartFlag
            // 
            this.vStartFlag.BackColor = System.Drawing.Color.Red;
            this.vStartFlag.Location = new System.Drawing.Point(95, 71);
            this.vStartFlag.Margin = new System.Windows.Forms.Padding(2);
            this.vStartFlag.Name = "vStartFlag";
            this.vStartFlag.Size = new System.Drawing.Size(4, 20);
            this.vStartFlag.TabIndex = 166;
            this.vStartFlag.Visible = false;
            // 
            // dcInputTextBox
            // 
            this.dcInputTextBox.Location = new System.Drawing.Point(84, 120);
            this.dcInputTextBox.Name = "dcInputTextBox";
            this.dcInputTextBox.Size = new System.Drawing.Size(22, 20);
            this.dcInputTextBox.TabIndex = 8;
            this.dcInputTextBox.TextChanged += new System.EventHandler(this.dcInputTextBox_TextChanged);
            // 
            // label56
            // 
            this.label56.AutoSize = true;
            this.label56.Location = new System.Drawing.Point(6, 123);
            this.label56.Name = "label56";
            this.label56.Size = new System.Drawing.Size(72, 13);
            this.label56.TabIndex = 51;
            this.label56.Text = "String/MPPT:";
            // 
            // numMpptTextBox
            // 
            this.numMpptTextBox.Location = new System.Drawing.Point(74, 96);
            this.numMpptTextBox.Name = "numMpptTextBox";
            this.numMpptTextBox.Size = new System.Drawing.Size(22, 20);
            this.numMpptTextBox.TabIndex = 7;
            this.numMpptTextBox.TextChanged += new System.EventHandler(this.numMpptTextBox_TextChanged);
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Location = new System.Drawing.Point(7, 99);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(61, 13);
            this.label54.TabIndex = 48;
            this.label54.Text = "Num_mppt:";
            // 
            // label47
            // 
            this.label47.AutoSize = true;
            this.label47.Location = new System.Drawing.Point(15, 21);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(96, 13);
            this.label47.TabIndex = 36;
            this.label47.Text = "Operating V_range";
            // 
            // vRangeMinTextBox
            // 
            this.vRangeMinTextBox.Location = new System.Drawing.Point(7, 43);
            this.vRangeMinTextBox.Name = "vRangeMinTextBox";
            this.vRangeMinTextBox.Size = new System.Drawing.Size(28, 20);
            this.vRangeMinTextBox.TabIndex = 4;
            this.vRangeMinTextBox.TextChanged += new System.EventHandler(this.vRangeMinTextBox_TextChanged);
            // 
            // label49
            // 
            this.label49.AutoSize = true;
            this.label49.Location = new System.Drawing.Point(103, 74);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(14, 13);
            this.label49.TabIndex = 23;
            this.label49.Text = "V";
            // 
            // vStartTextBox
            // 
            this.vStartTextBox.Location = new System.Drawing.Point(62, 71);
            this.vStartTextBox.Name = "vStartTextBox";
            this.vStartTextBox.Size = new System.Drawing.Size(35, 20);
            this.vStartTextBox.TabIndex = 6;
            this.vStartTextBox.TextChanged += new System.EventHandler(this.vStartTextBox_TextChanged);
            // 
            // label48
            // 
            this.label48.AutoSize = true;
            this.label48.Location = new System.Drawing.Point(6, 74);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(43, 13);
            this.label48.TabIndex = 21;
            this.label48.Text = "V_start:";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label4);
            this.groupBox5.Controls.Add(this.vNomComboBox);
            this.groupBox5.Controls.Add(this.vNomFlag);
            this.groupBox5.Controls.Add(this.iMaxFlag);
            this.groupBox5.Controls.Add(this.pNomFlag);
            this.groupBox5.Controls.Add(this.iMaxTextBox);
            this.groupBox5.Controls.Add(this.I_max);
            this.groupBox5.Controls.Add(this.label42);
            this.groupBox5.Controls.Add(this.label25);
            this.groupBox5.Controls.Add(this.pNomTextBox);
            this.groupBox5.Controls.Add(this.label34);
            this.groupBox5.Controls.Add(this.label40);
            this.groupBox5.Location = new System.Drawing.Point(156, 159);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(129, 97);
            this.groupBox5.TabIndex = 31;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Output (AC)";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(81, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(24, 13);
            this.label4.TabIndex = 167;
            this.label4.Text = "kW";
            // 
            // vNomComboBox
            // 
            this.vNomComboBox.AllowDrop = true;
            this.vNomComboBox.FormattingEnabled = true;
            this.vNomComboBox.Location = new System.Drawing.Point(42, 43);
            this.vNomComboBox.Name = "vNomComboBox";
            this.vNomComboBox.Size = new System.Drawing.Size(56, 21);
            this.vNomComboBox.Sorted = true;
            this.vNomComboBox.TabIndex = 12;
            this.vNomComboBox.TextChanged += new System.EventHandler(this.vNomComboBox_TextChanged);
            // 
            // vNomFlag
            // 
            this.vNomFlag.BackColor = System.Drawing.Color.Red;
            this.vNomFlag.Location = new System.Drawing.Point(98, 43);
            this.vNomFlag.Margin = new System.Windows.Forms.Padding(2);
            this.vNomFlag.Name = "vNomFlag";
            this.vNomFlag.Size = new System.Drawing.Size(4, 20);
            this.vNomFlag.TabIndex = 166;
            this.vNomFlag.Visible = false;
            // 
            // iMaxFlag
            // 
            this.iMaxFlag.BackColor = System.Drawing.Color.Red;
            this.iMaxFlag.Location = new System.Drawing.Point(75, 67);
            this.iMaxFlag.Margin = new System.Windows.Forms.Padding(2);
            this.iMaxFlag.Name = "iMaxFlag";
            this.iMaxFlag.Size = new System.Drawing.Size(4, 20);
            this.iMaxFlag.TabIndex = 166;
            this.iMaxFlag.Visible = false;
            // 
            // pNomFlag
            // 
            this.pNomFlag.BackColor = System.Drawing.Color.Red;
            this.pNomFlag.Location = new System.Drawing.Point(75, 19);
            this.pNomFlag.Margin = new System.Windows.Forms.Padding(2);
            this.pNomFlag.Name = "pNomFlag";
            this.pNomFlag.Size = new System.Drawing.Size(4, 20);
            this.pNomFlag.TabIndex = 166;
            this.pNomFlag.Visible = false;
            // 
            // iMaxTextBox
            // 
            this.iMaxTextBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.iMaxTextBox.Location = new System.Drawing.Point(42, 67);
            this.iMaxTextBox.Name = "iMaxTextBox";
            this.iMaxTextBox.Size = new System.Drawing.Size(35, 20);
            this.iMaxTextBox.TabIndex = 13;
            this.iMaxTextBox.TextChanged += new System.EventHandler(this.iMaxTextBox_TextChanged);
            // 
            // I_max
            // 
            this.I_max.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.I_max.AutoSize = true;
            this.I_max.Location = new System.Drawing.Point(1, 70);
            this.I_max.Name = "I_max";
            this.I_max.Size = new System.Drawing.Size(38, 13);
            this.I_max.TabIndex = 21;
            this.I_max.Text = "I_max:";
            // 
            // label42
            // 
            this.label42.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label42.AutoSize = true;
            this.label42.Location = new System.Drawing.Point(84, 70);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(14, 13);
            this.label42.TabIndex = 23;
            this.label42.Text = "A";
            // 
            // label25
            // 
            this.label25.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(1, 21);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(43, 13);
            this.label25.TabIndex = 2;
            this.label25.Text = "P_nom:";
            // 
            // pNomTextBox
            // 
            this.pNomTextBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.pNomTextBox.Location = new System.Drawing.Point(42, 19);
            this.pNomTextBox.Name = "pNomTextBox";
            this.pNomTextBox.Size = new System.Drawing.Size(35, 20);
            this.pNomTextBox.TabIndex = 11;
            this.pNomTextBox.TextChanged += new System.EventHandler(this.pNomTextBox_TextChanged);
            // 
            // label34
            // 
            this.label34.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(1, 44);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(43, 13);
            this.label34.TabIndex = 4;
            this.label34.Text = "V_nom:";
            // 
            // label40
            // 
            this.label40.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label40.AutoSize = true;
            this.label40.Location = new System.Drawing.Point(104, 46);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(14, 13);
            this.label40.TabIndex = 20;
            this.label40.Text = "V";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.vMaxFlag);
            this.groupBox4.Controls.Add(this.pMaxFlag);
            this.groupBox4.Controls.Add(this.label20);
            this.groupBox4.Controls.Add(this.vMaxTextBox);
            this.groupBox4.Controls.Add(this.label36);
            this.groupBox4.Controls.Add(this.pMaxTextBox);
            this.groupBox4.Controls.Add(this.label35);
            this.groupBox4.Controls.Add(this.label27);
            this.groupBox4.Location = new System.Drawing.Point(156, 83);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(129, 70);
            this.groupBox4.TabIndex = 30;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Input (DC)";
            // 
            // vMaxFlag
            // 
            this.vMaxFlag.BackColor = System.Drawing.Color.Red;
            this.vMaxFlag.Location = new System.Drawing.Point(98, 45);
            this.vMaxFlag.Margin = new System.Windows.Forms.Padding(2);
            this.vMaxFlag.Name = "vMaxFlag";
            this.vMaxFlag.Size = new System.Drawing.Size(4, 20);
            this.vMaxFlag.TabIndex = 166;
            // 
            // pMaxFlag
            // 
            this.pMaxFlag.BackColor = System.Drawing.Color.Red;
            this.pMaxFlag.Location = new System.Drawing.Point(95, 20);
            this.pMaxFlag.Margin = new System.Windows.Forms.Padding(2);
            this.pMaxFlag.Name = "pMaxFlag";
            this.pMaxFlag.Size = new System.Drawing.Size(4, 20);
            this.pMaxFlag.TabIndex = 166;
            this.pMaxFlag.Visible = false;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(102, 22);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(24, 13);
            this.label20.TabIndex = 28;
            this.label20.Text = "kW";
            // 
            // vMaxTextBox
            // 
            this.vMaxTextBox.Location = new System.Drawing.Point(48, 48);
            this.vMaxTextBox.Name = "vMaxTextBox";
            this.vMaxTextBox.Size = new System.Drawing.Size(53, 20);
            this.vMaxTextBox.TabIndex = 10;
            this.vMaxTextBox.TextChanged += new System.EventHandler(this.vMaxTextBox_TextChanged);
            // 
            // label36
            // 
            this.label36.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(7, 20);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(42, 13);
            this.label36.TabIndex = 2;
            this.label36.Text = "P_max:";
            // 
            // pMaxTextBox
            // 
            this.pMaxTextBox.Location = new System.Drawing.Point(48, 21);
            this.pMaxTextBox.Name = "pMaxTextBox";
            this.pMaxTextBox.Size = new System.Drawing.Size(50, 20);
            this.pMaxTextBox.TabIndex = 9;
            this.pMaxTextBox.TextChanged += new System.EventHandler(this.pMaxTextBox_TextChanged);
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Location = new System.Drawing.Point(7, 48);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(42, 13);
            this.label35.TabIndex = 4;
            this.label35.Text = "V_max:";
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(104, 48);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(14, 13);
            this.label27.TabIndex = 20;
            this.label27.Text = "V";
            // 
            // inverterManuFacturerTextBox
            // 
            this.inverterManuFacturerTextBox.Location = new System.Drawing.Point(91, 11);
            this.inverterManuFacturerTextBox.Name = "inverterManuFacturerTextBox";
            this.inverterManuFacturerTextBox.ReadOnly = true;
            this.inverterManuFacturerTextBox.Size = new System.Drawing.Size(194, 20);
            this.inverterManuFacturerTextBox.TabIndex = 1;
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(17, 15);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(73, 13);
            this.label37.TabIndex = 0;
            this.label37.Text = "Manufacturer:";
            // 
            // confirmButton
            // 
            this.confirmButton.Location = new System.Drawing.Point(210, 262);
            this.confirmButton.Name = "confirmButton";
            this.confirmButton.Size = new System.Drawing.Size(75, 23);
            this.confirmButton.TabIndex = 30;
            this.confirmButton.Text = "Confirm";
            this.confirmButton.UseVisualStyleBackColor = true;
            this.confirmButton.Click += new System.EventHandler(this.confirmButton_Click);
            // 
            // d_confirm
            // 
            this.d_confirm.AutoSize = true;
            this.d_confirm.ForeColor = System.Drawing.Color.Red;
            this.d_confirm.Location = new System.Drawing.Point(123, 268);
            this.d_confirm.Name = "d_confirm";
            this.d_confirm.Size = new System.Drawing.Size(82, 13);
            this.d_confirm.TabIndex = 57;
            this.d_confirm.Text = "Press confirm ->";
            this.d_confirm.Visible = false;
            // 
            // inverterSeriesTextBox
            // 
            this.inverterSeriesTextBox.Location = new System.Drawing.Point(91, 35);
            this.inverterSeriesTextBox.Name = "inverterSeriesTextBox";
            this.inverterSeriesTextBox.ReadOnly = true;
            this.inverterSeriesTextBox.Size = new System.Drawing.Size(194, 20);
            this.inverterSeriesTextBox.TabIndex = 3;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(17, 35);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(39, 13);
            this.label5.TabIndex = 58;
            this.label5.Text = "Series:";
            // 
            // InverterDataForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(302, 296);
            this.Controls.Add(this.inverterSeriesTextBox);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.d_confirm);
            this.Controls.Add(this.groupBox7);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.inverterModelTextBox);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.label28);
            this.Controls.Add(this.confirmButton);
            this.Controls.Add(this.label37);
            this.Controls.Add(this.inverterManuFacturerTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "InverterDataForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Branch - Missing Inverter Specs";
            this.Load += new System.EventHandler(this.InverterDataForm_Load);
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox inverterModelTextBox;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.TextBox dcInputTextBox;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.TextBox numMpptTextBox;
        private System.Windows.Forms.Label label54;
        private System.Windows.Forms.Label label47;
        private System.Windows.Forms.Label label49;
        private System.Windows.Forms.TextBox vStartTextBox;
        private System.Windows.Forms.Label label48;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.TextBox iMaxTextBox;
        private System.Windows.Forms.Label I_max;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.TextBox pNomTextBox;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label label40;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TextBox vMaxTextBox;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.TextBox pMaxTextBox;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.TextBox inverterManuFacturerTextBox;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Button confirmButton;
        private System.Windows.Forms.Panel dcInputsFlag;
        private System.Windows.Forms.Panel numMpptFlag;
        private System.Windows.Forms.Panel vStartFlag;
        private System.Windows.Forms.Panel iMaxFlag;
        private System.Windows.Forms.Panel vNomFlag;
        private System.Windows.Forms.Panel pNomFlag;
        private System.Windows.Forms.Panel vMaxFlag;
        private System.Windows.Forms.Panel pMaxFlag;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel vRangeMinFlag;
        private System.Windows.Forms.ComboBox vNomComboBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox vRangeMaxTextBox;
        private System.Windows.Forms.TextBox vRangeMinTextBox;
        private System.Windows.Forms.Panel vRangeMaxFlag;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label d_confirm;
        private System.Windows.Forms.TextBox inverterSeriesTextBox;
        private System.Windows.Forms.Label label5;
    }
}
