namespace ObteVio
{
    partial class ZoneHeightForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.ListView zoneListView;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colOffset;
        private System.Windows.Forms.ColumnHeader colColor;
        private System.Windows.Forms.ColumnHeader colStrings;
        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripButton btnAddZone;
        private System.Windows.Forms.ToolStripButton btnDeleteZone;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnAssignStrings;
        private System.Windows.Forms.ToolStripButton btnUnassignStrings;
        private System.Windows.Forms.Panel detailPanel;
        private System.Windows.Forms.GroupBox grpZoneDetail;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lblOffset;
        private System.Windows.Forms.NumericUpDown nudOffset;
        private System.Windows.Forms.Label lblUnits;
        private System.Windows.Forms.Button btnPickColor;
        private System.Windows.Forms.Panel pnlColorPreview;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.GroupBox grpAssignedStrings;
        private System.Windows.Forms.ListBox lstStrings;
        private System.Windows.Forms.Label lblDisclaimer;
        private System.Windows.Forms.Button btnClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.zoneListView = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colOffset = new System.Windows.Forms.ColumnHeader();
            this.colColor = new System.Windows.Forms.ColumnHeader();
            this.colStrings = new System.Windows.Forms.ColumnHeader();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.btnAddZone = new System.Windows.Forms.ToolStripButton();
            this.btnDeleteZone = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAssignStrings = new System.Windows.Forms.ToolStripButton();
            this.btnUnassignStrings = new System.Windows.Forms.ToolStripButton();
            this.detailPanel = new System.Windows.Forms.Panel();
            this.lblDisclaimer = new System.Windows.Forms.Label();
            this.grpZoneDetail = new System.Windows.Forms.GroupBox();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblOffset = new System.Windows.Forms.Label();
            this.nudOffset = new System.Windows.Forms.NumericUpDown();
            this.lblUnits = new System.Windows.Forms.Label();
            this.btnPickColor = new System.Windows.Forms.Button();
            this.pnlColorPreview = new System.Windows.Forms.Panel();
            this.btnApply = new System.Windows.Forms.Button();
            this.grpAssignedStrings = new System.Windows.Forms.GroupBox();
            this.lstStrings = new System.Windows.Forms.ListBox();
            this.btnClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.detailPanel.SuspendLayout();
            this.grpZoneDetail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudOffset)).BeginInit();
            this.grpAssignedStrings.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.splitContainer.Location = new System.Drawing.Point(12, 12);
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.zoneListView);
            this.splitContainer.Panel1.Controls.Add(this.toolStrip);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.detailPanel);
            this.splitContainer.Size = new System.Drawing.Size(660, 420);
            this.splitContainer.SplitterDistance = 320;
            this.splitContainer.TabIndex = 0;
            // 
            // zoneListView
            // 
            this.zoneListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colOffset,
            this.colColor,
            this.colStrings});
            this.zoneListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.zoneListView.FullRowSelect = true;
            this.zoneListView.GridLines = true;
            this.zoneListView.HideSelection = false;
            this.zoneListView.MultiSelect = false;
            this.zoneListView.Name = "zoneListView";
            this.zoneListView.Size = new System.Drawing.Size(320, 395);
            this.zoneListView.TabIndex = 0;
            this.zoneListView.UseCompatibleStateImageBehavior = false;
            this.zoneListView.View = System.Windows.Forms.View.Details;
            this.zoneListView.SelectedIndexChanged += new System.EventHandler(this.zoneListView_SelectedIndexChanged);
            // 
            // colName
            // 
            this.colName.Text = "Zone Name";
            this.colName.Width = 120;
            // 
            // colOffset
            // 
            this.colOffset.Text = "Offset";
            this.colOffset.Width = 65;
            // 
            // colColor
            // 
            this.colColor.Text = "Color";
            this.colColor.Width = 50;
            // 
            // colStrings
            // 
            this.colStrings.Text = "Strings";
            this.colStrings.Width = 55;
            // 
            // toolStrip
            // 
            this.toolStrip.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnAddZone,
            this.btnDeleteZone,
            this.toolStripSeparator1,
            this.btnAssignStrings,
            this.btnUnassignStrings});
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.Size = new System.Drawing.Size(320, 25);
            this.toolStrip.TabIndex = 1;
            // 
            // btnAddZone
            // 
            this.btnAddZone.Name = "btnAddZone";
            this.btnAddZone.Size = new System.Drawing.Size(33, 22);
            this.btnAddZone.Text = "Add";
            this.btnAddZone.ToolTipText = "Create a new elevation zone";
            this.btnAddZone.Click += new System.EventHandler(this.btnAddZone_Click);
            // 
            // btnDeleteZone
            // 
            this.btnDeleteZone.Name = "btnDeleteZone";
            this.btnDeleteZone.Size = new System.Drawing.Size(44, 22);
            this.btnDeleteZone.Text = "Delete";
            this.btnDeleteZone.ToolTipText = "Delete the selected zone";
            this.btnDeleteZone.Click += new System.EventHandler(this.btnDeleteZone_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // btnAssignStrings
            // 
            this.btnAssignStrings.Name = "btnAssignStrings";
            this.btnAssignStrings.Size = new System.Drawing.Size(79, 22);
            this.btnAssignStrings.Text = "Assign Strings";
            this.btnAssignStrings.ToolTipText = "Select strings in the drawing to assign to this zone";
            this.btnAssignStrings.Click += new System.EventHandler(this.btnAssignStrings_Click);
            // 
            // btnUnassignStrings
            // 
            this.btnUnassignStrings.Name = "btnUnassignStrings";
            this.btnUnassignStrings.Size = new System.Drawing.Size(57, 22);
            this.btnUnassignStrings.Text = "Unassign";
            this.btnUnassignStrings.ToolTipText = "Remove selected strings from this zone";
            this.btnUnassignStrings.Click += new System.EventHandler(this.btnUnassignStrings_Click);
            // 
            // detailPanel
            // 
            this.detailPanel.Controls.Add(this.grpAssignedStrings);
            this.detailPanel.Controls.Add(this.grpZoneDetail);
            this.detailPanel.Controls.Add(this.lblDisclaimer);
            this.detailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.detailPanel.Name = "detailPanel";
            this.detailPanel.Size = new System.Drawing.Size(336, 420);
            this.detailPanel.TabIndex = 0;
            // 
            // grpZoneDetail
            // 
            this.grpZoneDetail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpZoneDetail.Controls.Add(this.lblName);
            this.grpZoneDetail.Controls.Add(this.txtName);
            this.grpZoneDetail.Controls.Add(this.lblOffset);
            this.grpZoneDetail.Controls.Add(this.nudOffset);
            this.grpZoneDetail.Controls.Add(this.lblUnits);
            this.grpZoneDetail.Controls.Add(this.btnPickColor);
            this.grpZoneDetail.Controls.Add(this.pnlColorPreview);
            this.grpZoneDetail.Controls.Add(this.btnApply);
            this.grpZoneDetail.Location = new System.Drawing.Point(6, 3);
            this.grpZoneDetail.Name = "grpZoneDetail";
            this.grpZoneDetail.Size = new System.Drawing.Size(324, 130);
            this.grpZoneDetail.TabIndex = 0;
            this.grpZoneDetail.TabStop = false;
            this.grpZoneDetail.Text = "Zone Details";
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(10, 25);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(38, 13);
            this.lblName.Text = "Name:";
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(60, 22);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(250, 20);
            this.txtName.TabIndex = 1;
            // 
            // lblOffset
            // 
            this.lblOffset.AutoSize = true;
            this.lblOffset.Location = new System.Drawing.Point(10, 55);
            this.lblOffset.Name = "lblOffset";
            this.lblOffset.Size = new System.Drawing.Size(38, 13);
            this.lblOffset.Text = "Offset:";
            // 
            // nudOffset
            // 
            this.nudOffset.DecimalPlaces = 2;
            this.nudOffset.Location = new System.Drawing.Point(60, 53);
            this.nudOffset.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.nudOffset.Name = "nudOffset";
            this.nudOffset.Size = new System.Drawing.Size(100, 20);
            this.nudOffset.TabIndex = 2;
            // 
            // lblUnits
            // 
            this.lblUnits.AutoSize = true;
            this.lblUnits.Location = new System.Drawing.Point(166, 55);
            this.lblUnits.Name = "lblUnits";
            this.lblUnits.Size = new System.Drawing.Size(29, 13);
            this.lblUnits.Text = "units";
            // 
            // btnPickColor
            // 
            this.btnPickColor.Location = new System.Drawing.Point(60, 83);
            this.btnPickColor.Name = "btnPickColor";
            this.btnPickColor.Size = new System.Drawing.Size(75, 23);
            this.btnPickColor.TabIndex = 3;
            this.btnPickColor.Text = "Pick Color";
            this.btnPickColor.Click += new System.EventHandler(this.btnPickColor_Click);
            // 
            // pnlColorPreview
            // 
            this.pnlColorPreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlColorPreview.Location = new System.Drawing.Point(145, 83);
            this.pnlColorPreview.Name = "pnlColorPreview";
            this.pnlColorPreview.Size = new System.Drawing.Size(40, 23);
            this.pnlColorPreview.TabIndex = 4;
            // 
            // btnApply
            // 
            this.btnApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnApply.Location = new System.Drawing.Point(235, 83);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 5;
            this.btnApply.Text = "Apply";
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // grpAssignedStrings
            // 
            this.grpAssignedStrings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpAssignedStrings.Controls.Add(this.lstStrings);
            this.grpAssignedStrings.Location = new System.Drawing.Point(6, 139);
            this.grpAssignedStrings.Name = "grpAssignedStrings";
            this.grpAssignedStrings.Size = new System.Drawing.Size(324, 230);
            this.grpAssignedStrings.TabIndex = 1;
            this.grpAssignedStrings.TabStop = false;
            this.grpAssignedStrings.Text = "Assigned Strings";
            // 
            // lstStrings
            // 
            this.lstStrings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstStrings.FormattingEnabled = true;
            this.lstStrings.Name = "lstStrings";
            this.lstStrings.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lstStrings.Size = new System.Drawing.Size(318, 211);
            this.lstStrings.TabIndex = 0;
            // 
            // lblDisclaimer
            // 
            this.lblDisclaimer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDisclaimer.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(120)))), ((int)(((byte)(120)))), ((int)(((byte)(120)))));
            this.lblDisclaimer.Location = new System.Drawing.Point(6, 375);
            this.lblDisclaimer.Name = "lblDisclaimer";
            this.lblDisclaimer.Size = new System.Drawing.Size(324, 40);
            this.lblDisclaimer.TabIndex = 2;
            this.lblDisclaimer.Text = "Note: Elevation offsets are applied to each home run (+/-) independently.";
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(597, 440);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 25);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // ZoneHeightForm
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(684, 475);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.btnClose);
            this.MinimumSize = new System.Drawing.Size(600, 400);
            this.Name = "ZoneHeightForm";
            this.Text = "Elevation Zones - Zone Height Manager";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ZoneHeightForm_FormClosing);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.detailPanel.ResumeLayout(false);
            this.grpZoneDetail.ResumeLayout(false);
            this.grpZoneDetail.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudOffset)).EndInit();
            this.grpAssignedStrings.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
