namespace ObteVio
{
    using System.Windows.Forms;

    // Existing callers that call plain `new FrameParkSettingsForm()` keep working
    // because the other part of this partial class adds a parameterless ctor that constructs a default store.
    public partial class FrameParkSettingsForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblPreset;
        private System.Windows.Forms.ComboBox cmbPreset;
        private System.Windows.Forms.Button btnAddPreset;
        private System.Windows.Forms.Button btnDuplicatePreset;
        private System.Windows.Forms.Button btnDeletePreset;

        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabFrameCreation;
        private System.Windows.Forms.TabPage tabPlacementSetup;
        private System.Windows.Forms.TabPage tabParkSettings;
        private System.Windows.Forms.TabPage tabCustomPiling;

        private System.Windows.Forms.GroupBox grpModule;
        private System.Windows.Forms.Label lblModuleLength;
        private System.Windows.Forms.TextBox txtModuleLength;
        private System.Windows.Forms.Label lblModuleWidth;
        private System.Windows.Forms.TextBox txtModuleWidth;
        private System.Windows.Forms.Label lblModuleThickness;
        private System.Windows.Forms.TextBox txtModuleThickness;
        private System.Windows.Forms.Label lblModulePower;
        private System.Windows.Forms.TextBox txtModulePower;

        private System.Windows.Forms.GroupBox grpFrame;
        private System.Windows.Forms.Label lblFramingType;
        private System.Windows.Forms.ComboBox cmbFramingType;
        private System.Windows.Forms.Label lblOrientation;
        private System.Windows.Forms.ComboBox cmbOrientation;
        private System.Windows.Forms.Label lblRows;
        private System.Windows.Forms.TextBox txtRows;
        private System.Windows.Forms.Label lblColumns;
        private System.Windows.Forms.TextBox txtColumns;
        private System.Windows.Forms.Label lblTilt;
        private System.Windows.Forms.TextBox txtTilt;
        private System.Windows.Forms.Label lblHGap;
        private System.Windows.Forms.TextBox txtHGap;
        private System.Windows.Forms.Label lblVGap;
        private System.Windows.Forms.TextBox txtVGap;
        private System.Windows.Forms.Label lblFramePower;
        private System.Windows.Forms.TextBox txtFramePower;

        private System.Windows.Forms.Label lblPlacementPlaceholder;
        private System.Windows.Forms.Label lblParkPlaceholder;

        // Custom-piling tab: editable horizontal/vertical pole counts + diameter +
        // depth, with a read-only PilesPerFrame derived field.
        private System.Windows.Forms.GroupBox grpPiling;
        private System.Windows.Forms.Label lblPilingHCount;
        private System.Windows.Forms.TextBox txtPilingHCount;
        private System.Windows.Forms.Label lblPilingVCount;
        private System.Windows.Forms.TextBox txtPilingVCount;
        private System.Windows.Forms.Label lblPilingDiameter;
        private System.Windows.Forms.TextBox txtPilingDiameter;
        private System.Windows.Forms.Label lblPilingDepth;
        private System.Windows.Forms.TextBox txtPilingDepth;
        private System.Windows.Forms.Label lblPilingPerFrame;
        private System.Windows.Forms.TextBox txtPilingPerFrame;

        private System.Windows.Forms.Panel pnlPreview;

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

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
            this.lblPreset = new System.Windows.Forms.Label();
            this.cmbPreset = new System.Windows.Forms.ComboBox();
            this.btnAddPreset = new System.Windows.Forms.Button();
            this.btnDuplicatePreset = new System.Windows.Forms.Button();
            this.btnDeletePreset = new System.Windows.Forms.Button();

            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabFrameCreation = new System.Windows.Forms.TabPage();
            this.tabPlacementSetup = new System.Windows.Forms.TabPage();
            this.tabParkSettings = new System.Windows.Forms.TabPage();
            this.tabCustomPiling = new System.Windows.Forms.TabPage();

            this.grpModule = new System.Windows.Forms.GroupBox();
            this.lblModuleLength = new System.Windows.Forms.Label();
            this.txtModuleLength = new System.Windows.Forms.TextBox();
            this.lblModuleWidth = new System.Windows.Forms.Label();
            this.txtModuleWidth = new System.Windows.Forms.TextBox();
            this.lblModuleThickness = new System.Windows.Forms.Label();
            this.txtModuleThickness = new System.Windows.Forms.TextBox();
            this.lblModulePower = new System.Windows.Forms.Label();
            this.txtModulePower = new System.Windows.Forms.TextBox();

            this.grpFrame = new System.Windows.Forms.GroupBox();
            this.lblFramingType = new System.Windows.Forms.Label();
            this.cmbFramingType = new System.Windows.Forms.ComboBox();
            this.lblOrientation = new System.Windows.Forms.Label();
            this.cmbOrientation = new System.Windows.Forms.ComboBox();
            this.lblRows = new System.Windows.Forms.Label();
            this.txtRows = new System.Windows.Forms.TextBox();
            this.lblColumns = new System.Windows.Forms.Label();
            this.txtColumns = new System.Windows.Forms.TextBox();
            this.lblTilt = new System.Windows.Forms.Label();
            this.txtTilt = new System.Windows.Forms.TextBox();
            this.lblHGap = new System.Windows.Forms.Label();
            this.txtHGap = new System.Windows.Forms.TextBox();
            this.lblVGap = new System.Windows.Forms.Label();
            this.txtVGap = new System.Windows.Forms.TextBox();
            this.lblFramePower = new System.Windows.Forms.Label();
            this.txtFramePower = new System.Windows.Forms.TextBox();

            this.lblPlacementPlaceholder = new System.Windows.Forms.Label();
            this.lblParkPlaceholder = new System.Windows.Forms.Label();

            this.grpPiling = new System.Windows.Forms.GroupBox();
            this.lblPilingHCount = new System.Windows.Forms.Label();
            this.txtPilingHCount = new System.Windows.Forms.TextBox();
            this.lblPilingVCount = new System.Windows.Forms.Label();
            this.txtPilingVCount = new System.Windows.Forms.TextBox();
            this.lblPilingDiameter = new System.Windows.Forms.Label();
            this.txtPilingDiameter = new System.Windows.Forms.TextBox();
            this.lblPilingDepth = new System.Windows.Forms.Label();
            this.txtPilingDepth = new System.Windows.Forms.TextBox();
            this.lblPilingPerFrame = new System.Windows.Forms.Label();
            this.txtPilingPerFrame = new System.Windows.Forms.TextBox();

            this.pnlPreview = new System.Windows.Forms.Panel();

            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();

            // lblPreset
            this.lblPreset.Text = "Current preset:";
            this.lblPreset.AutoSize = true;
            this.lblPreset.Location = new System.Drawing.Point(12, 15);

            // cmbPreset
            this.cmbPreset.Name = "cmbPreset";
            this.cmbPreset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPreset.Location = new System.Drawing.Point(110, 12);
            this.cmbPreset.Size = new System.Drawing.Size(200, 23);

            this.btnAddPreset.Name = "btnAddPreset";
            this.btnAddPreset.Text = "+";
            this.btnAddPreset.Location = new System.Drawing.Point(316, 11);
            this.btnAddPreset.Size = new System.Drawing.Size(28, 25);

            this.btnDuplicatePreset.Name = "btnDuplicatePreset";
            this.btnDuplicatePreset.Text = "⎘";
            this.btnDuplicatePreset.Location = new System.Drawing.Point(346, 11);
            this.btnDuplicatePreset.Size = new System.Drawing.Size(28, 25);

            this.btnDeletePreset.Name = "btnDeletePreset";
            this.btnDeletePreset.Text = "×";
            this.btnDeletePreset.Location = new System.Drawing.Point(376, 11);
            this.btnDeletePreset.Size = new System.Drawing.Size(28, 25);

            // tabControlMain
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.Location = new System.Drawing.Point(12, 45);
            this.tabControlMain.Size = new System.Drawing.Size(420, 430);
            this.tabControlMain.Controls.Add(this.tabFrameCreation);
            this.tabControlMain.Controls.Add(this.tabPlacementSetup);
            this.tabControlMain.Controls.Add(this.tabParkSettings);
            this.tabControlMain.Controls.Add(this.tabCustomPiling);

            // tabFrameCreation
            this.tabFrameCreation.Name = "tabFrameCreation";
            this.tabFrameCreation.Text = "Frame creation";
            this.tabFrameCreation.UseVisualStyleBackColor = true;
            this.tabFrameCreation.Padding = new System.Windows.Forms.Padding(3);

            // tabPlacementSetup
            this.tabPlacementSetup.Name = "tabPlacementSetup";
            this.tabPlacementSetup.Text = "Placement setup";
            this.tabPlacementSetup.UseVisualStyleBackColor = true;

            // tabParkSettings
            this.tabParkSettings.Name = "tabParkSettings";
            this.tabParkSettings.Text = "Park settings";
            this.tabParkSettings.UseVisualStyleBackColor = true;

            // tabCustomPiling
            this.tabCustomPiling.Name = "tabCustomPiling";
            this.tabCustomPiling.Text = "Custom piling";
            this.tabCustomPiling.UseVisualStyleBackColor = true;

            // grpModule
            this.grpModule.Text = "Module";
            this.grpModule.Location = new System.Drawing.Point(10, 10);
            this.grpModule.Size = new System.Drawing.Size(390, 115);

            this.lblModuleLength.Text = "Length (m):";
            this.lblModuleLength.AutoSize = true;
            this.lblModuleLength.Location = new System.Drawing.Point(12, 25);
            this.txtModuleLength.Name = "txtModuleLength";
            this.txtModuleLength.Location = new System.Drawing.Point(110, 22);
            this.txtModuleLength.Size = new System.Drawing.Size(80, 23);

            this.lblModuleWidth.Text = "Width (m):";
            this.lblModuleWidth.AutoSize = true;
            this.lblModuleWidth.Location = new System.Drawing.Point(210, 25);
            this.txtModuleWidth.Name = "txtModuleWidth";
            this.txtModuleWidth.Location = new System.Drawing.Point(300, 22);
            this.txtModuleWidth.Size = new System.Drawing.Size(80, 23);

            this.lblModuleThickness.Text = "Thickness (m):";
            this.lblModuleThickness.AutoSize = true;
            this.lblModuleThickness.Location = new System.Drawing.Point(12, 55);
            this.txtModuleThickness.Name = "txtModuleThickness";
            this.txtModuleThickness.Location = new System.Drawing.Point(110, 52);
            this.txtModuleThickness.Size = new System.Drawing.Size(80, 23);

            this.lblModulePower.Text = "Power (Wp):";
            this.lblModulePower.AutoSize = true;
            this.lblModulePower.Location = new System.Drawing.Point(210, 55);
            this.txtModulePower.Name = "txtModulePower";
            this.txtModulePower.Location = new System.Drawing.Point(300, 52);
            this.txtModulePower.Size = new System.Drawing.Size(80, 23);

            this.grpModule.Controls.Add(this.lblModuleLength);
            this.grpModule.Controls.Add(this.txtModuleLength);
            this.grpModule.Controls.Add(this.lblModuleWidth);
            this.grpModule.Controls.Add(this.txtModuleWidth);
            this.grpModule.Controls.Add(this.lblModuleThickness);
            this.grpModule.Controls.Add(this.txtModuleThickness);
            this.grpModule.Controls.Add(this.lblModulePower);
            this.grpModule.Controls.Add(this.txtModulePower);

            // grpFrame
            this.grpFrame.Text = "Frame";
            this.grpFrame.Location = new System.Drawing.Point(10, 135);
            this.grpFrame.Size = new System.Drawing.Size(390, 255);

            this.lblFramingType.Text = "Framing type:";
            this.lblFramingType.AutoSize = true;
            this.lblFramingType.Location = new System.Drawing.Point(12, 25);
            this.cmbFramingType.Name = "cmbFramingType";
            this.cmbFramingType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFramingType.Location = new System.Drawing.Point(110, 22);
            this.cmbFramingType.Size = new System.Drawing.Size(270, 23);

            this.lblOrientation.Text = "Orientation:";
            this.lblOrientation.AutoSize = true;
            this.lblOrientation.Location = new System.Drawing.Point(12, 55);
            this.cmbOrientation.Name = "cmbOrientation";
            this.cmbOrientation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOrientation.Location = new System.Drawing.Point(110, 52);
            this.cmbOrientation.Size = new System.Drawing.Size(270, 23);

            this.lblRows.Text = "Rows:";
            this.lblRows.AutoSize = true;
            this.lblRows.Location = new System.Drawing.Point(12, 85);
            this.txtRows.Name = "txtRows";
            this.txtRows.Location = new System.Drawing.Point(110, 82);
            this.txtRows.Size = new System.Drawing.Size(80, 23);

            this.lblColumns.Text = "Columns:";
            this.lblColumns.AutoSize = true;
            this.lblColumns.Location = new System.Drawing.Point(210, 85);
            this.txtColumns.Name = "txtColumns";
            this.txtColumns.Location = new System.Drawing.Point(300, 82);
            this.txtColumns.Size = new System.Drawing.Size(80, 23);

            this.lblTilt.Text = "Tilt (°):";
            this.lblTilt.AutoSize = true;
            this.lblTilt.Location = new System.Drawing.Point(12, 115);
            this.txtTilt.Name = "txtTilt";
            this.txtTilt.Location = new System.Drawing.Point(110, 112);
            this.txtTilt.Size = new System.Drawing.Size(80, 23);

            this.lblHGap.Text = "H gap (m):";
            this.lblHGap.AutoSize = true;
            this.lblHGap.Location = new System.Drawing.Point(12, 145);
            this.txtHGap.Name = "txtHGap";
            this.txtHGap.Location = new System.Drawing.Point(110, 142);
            this.txtHGap.Size = new System.Drawing.Size(80, 23);

            this.lblVGap.Text = "V gap (m):";
            this.lblVGap.AutoSize = true;
            this.lblVGap.Location = new System.Drawing.Point(210, 145);
            this.txtVGap.Name = "txtVGap";
            this.txtVGap.Location = new System.Drawing.Point(300, 142);
            this.txtVGap.Size = new System.Drawing.Size(80, 23);

            this.lblFramePower.Text = "Frame power (kWp):";
            this.lblFramePower.AutoSize = true;
            this.lblFramePower.Location = new System.Drawing.Point(12, 185);
            this.txtFramePower.Name = "txtFramePower";
            this.txtFramePower.ReadOnly = true;
            this.txtFramePower.Location = new System.Drawing.Point(140, 182);
            this.txtFramePower.Size = new System.Drawing.Size(100, 23);

            this.grpFrame.Controls.Add(this.lblFramingType);
            this.grpFrame.Controls.Add(this.cmbFramingType);
            this.grpFrame.Controls.Add(this.lblOrientation);
            this.grpFrame.Controls.Add(this.cmbOrientation);
            this.grpFrame.Controls.Add(this.lblRows);
            this.grpFrame.Controls.Add(this.txtRows);
            this.grpFrame.Controls.Add(this.lblColumns);
            this.grpFrame.Controls.Add(this.txtColumns);
            this.grpFrame.Controls.Add(this.lblTilt);
            this.grpFrame.Controls.Add(this.txtTilt);
            this.grpFrame.Controls.Add(this.lblHGap);
            this.grpFrame.Controls.Add(this.txtHGap);
            this.grpFrame.Controls.Add(this.lblVGap);
            this.grpFrame.Controls.Add(this.txtVGap);
            this.grpFrame.Controls.Add(this.lblFramePower);
            this.grpFrame.Controls.Add(this.txtFramePower);

            this.tabFrameCreation.Controls.Add(this.grpModule);
            this.tabFrameCreation.Controls.Add(this.grpFrame);

            // tabPlacementSetup / tabParkSettings placeholders
            this.lblPlacementPlaceholder.Text = "Placement setup - coming in a later slice.";
            this.lblPlacementPlaceholder.AutoSize = true;
            this.lblPlacementPlaceholder.Location = new System.Drawing.Point(20, 20);
            this.tabPlacementSetup.Controls.Add(this.lblPlacementPlaceholder);

            this.lblParkPlaceholder.Text = "Park settings - coming in a later slice.";
            this.lblParkPlaceholder.AutoSize = true;
            this.lblParkPlaceholder.Location = new System.Drawing.Point(20, 20);
            this.tabParkSettings.Controls.Add(this.lblParkPlaceholder);

            // tabCustomPiling - editable horizontal / vertical pole counts + diameter + depth,
            // plus a read-only "Piles per frame" display.
            this.grpPiling.Text = "Piling";
            this.grpPiling.Location = new System.Drawing.Point(10, 10);
            this.grpPiling.Size = new System.Drawing.Size(390, 200);

            this.lblPilingHCount.Text = "Horizontal poles / frame:";
            this.lblPilingHCount.AutoSize = true;
            this.lblPilingHCount.Location = new System.Drawing.Point(12, 25);
            this.txtPilingHCount.Name = "txtPilingHCount";
            this.txtPilingHCount.Location = new System.Drawing.Point(175, 22);
            this.txtPilingHCount.Size = new System.Drawing.Size(80, 23);

            this.lblPilingVCount.Text = "Vertical poles / group:";
            this.lblPilingVCount.AutoSize = true;
            this.lblPilingVCount.Location = new System.Drawing.Point(12, 55);
            this.txtPilingVCount.Name = "txtPilingVCount";
            this.txtPilingVCount.Location = new System.Drawing.Point(175, 52);
            this.txtPilingVCount.Size = new System.Drawing.Size(80, 23);

            this.lblPilingDiameter.Text = "Pile diameter (m):";
            this.lblPilingDiameter.AutoSize = true;
            this.lblPilingDiameter.Location = new System.Drawing.Point(12, 85);
            this.txtPilingDiameter.Name = "txtPilingDiameter";
            this.txtPilingDiameter.Location = new System.Drawing.Point(175, 82);
            this.txtPilingDiameter.Size = new System.Drawing.Size(80, 23);

            this.lblPilingDepth.Text = "Pile depth (m):";
            this.lblPilingDepth.AutoSize = true;
            this.lblPilingDepth.Location = new System.Drawing.Point(12, 115);
            this.txtPilingDepth.Name = "txtPilingDepth";
            this.txtPilingDepth.Location = new System.Drawing.Point(175, 112);
            this.txtPilingDepth.Size = new System.Drawing.Size(80, 23);

            this.lblPilingPerFrame.Text = "Piles / frame:";
            this.lblPilingPerFrame.AutoSize = true;
            this.lblPilingPerFrame.Location = new System.Drawing.Point(12, 155);
            this.txtPilingPerFrame.Name = "txtPilingPerFrame";
            this.txtPilingPerFrame.ReadOnly = true;
            this.txtPilingPerFrame.Location = new System.Drawing.Point(175, 152);
            this.txtPilingPerFrame.Size = new System.Drawing.Size(80, 23);

            this.grpPiling.Controls.Add(this.lblPilingHCount);
            this.grpPiling.Controls.Add(this.txtPilingHCount);
            this.grpPiling.Controls.Add(this.lblPilingVCount);
            this.grpPiling.Controls.Add(this.txtPilingVCount);
            this.grpPiling.Controls.Add(this.lblPilingDiameter);
            this.grpPiling.Controls.Add(this.txtPilingDiameter);
            this.grpPiling.Controls.Add(this.lblPilingDepth);
            this.grpPiling.Controls.Add(this.txtPilingDepth);
            this.grpPiling.Controls.Add(this.lblPilingPerFrame);
            this.grpPiling.Controls.Add(this.txtPilingPerFrame);

            this.tabCustomPiling.Controls.Add(this.grpPiling);

            // pnlPreview
            this.pnlPreview.Name = "pnlPreview";
            this.pnlPreview.Location = new System.Drawing.Point(445, 45);
            this.pnlPreview.Size = new System.Drawing.Size(270, 430);
            this.pnlPreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlPreview.BackColor = System.Drawing.Color.White;

            // OK / Cancel
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";
            this.btnOK.Location = new System.Drawing.Point(545, 485);
            this.btnOK.Size = new System.Drawing.Size(80, 28);
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;

            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Location = new System.Drawing.Point(635, 485);
            this.btnCancel.Size = new System.Drawing.Size(80, 28);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // Form
            this.Name = "FrameParkSettingsForm";
            this.Text = "Frame & park settings";
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(730, 525);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;

            this.Controls.Add(this.lblPreset);
            this.Controls.Add(this.cmbPreset);
            this.Controls.Add(this.btnAddPreset);
            this.Controls.Add(this.btnDuplicatePreset);
            this.Controls.Add(this.btnDeletePreset);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.pnlPreview);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
        }
    }
}
