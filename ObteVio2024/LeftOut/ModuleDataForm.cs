/*
 * Dialog that edits a PVModule's name and electrical ratings in text boxes and saves it through
 * DBUtils. The constructor builds the controls. When adding, it unlocks the name boxes and wires
 * their change handlers; when editing, it fills the boxes from the module. It then runs
 * UpdateFlags once, so the red markers and the Confirm button match the starting text. Confirm
 * writes every box back into the module object held by the dialog, saves it, and closes with OK
 * only if the save did not throw.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Add/edit dialog for one PVModule. Maker and model can be typed only when adding; editing
    /// changes just the ratings.
    /// </summary>
    public class ModuleDataForm : Test1.BaseForm
    {
        /// <summary>
        /// The caller's object, or a new one, which Confirm changes in place, so the caller sees
        /// the edits through its own reference.
        /// </summary>
        private PVModule _module;
        private bool _isNew;

        public ModuleDataForm(PVModule module, bool isNew)
        {
            // A null module becomes a new empty one, so saving still has an object to fill.
            _module = module ?? new PVModule();
            _isNew = isNew;
            // Must run before any control is touched below, since the text boxes are created here.
            InitializeComponent();

            if (isNew)
            {
                // The designer creates both name boxes read-only, so adding mode has to unlock
                // them.
                txtManufacturer.ReadOnly = false;
                txtModel.ReadOnly = false;
                // Wired only when adding, because the name fields count toward enabling Confirm
                // only then.
                txtManufacturer.TextChanged += (s, e) => UpdateFlags();
                txtModel.TextChanged += (s, e) => UpdateFlags();
                this.Text = "Branch - Add Module";
            }
            else
            {
                // Only the editing path shows the module's current values; in adding mode the
                // boxes start empty even if a filled module was passed.
                txtManufacturer.Text = _module.Manufacturer ?? "";
                txtModel.Text = _module.Model ?? "";
                this.Text = "Branch - Edit Module";
                // Zero or negative ratings leave the box blank rather than showing "0"; BVoc is
                // shown whenever nonzero, since it can be negative.
                if (_module.Pmax > 0) txtPmax.Text = _module.Pmax.ToString("F0");
                if (_module.Voc > 0) txtVoc.Text = _module.Voc.ToString("F2");
                if (_module.VpMax > 0) txtVpMax.Text = _module.VpMax.ToString("F2");
                if (_module.IpMax > 0) txtIpMax.Text = _module.IpMax.ToString("F2");
                if (_module.BVoc != 0) txtBVoc.Text = _module.BVoc.ToString("F4");
            }

            // Without this call the flags would keep their designer red and Confirm its default
            // enabled state until the first keystroke.
            UpdateFlags();
        }

        /// <summary>
        /// Only Pmax and Voc are checked: Pmax must be a number above 0, Voc any number, including
        /// 0 or negative. Vmp, Imp and BVoc are not checked.
        /// </summary>
        private void UpdateFlags()
        {
            // Parsing follows the current culture. For example, "0" parses but fails pm > 0, and
            // "abc" fails to parse, so either turns the Pmax flag red.
            bool pmaxOk = double.TryParse(txtPmax.Text, out double pm) && pm > 0;
            bool vocOk = double.TryParse(txtVoc.Text, out double voc);
            flagPmax.BackColor = pmaxOk ? Color.Transparent : Color.Red;
            flagVoc.BackColor = vocOk ? Color.Transparent : Color.Red;

            // When editing, the name fields are read-only and not checked.
            bool idOk = !_isNew || (txtManufacturer.Text.Trim().Length > 0 &&
                                     txtModel.Text.Trim().Length > 0);

            // Pmax and Voc text changes call this, and so do maker and model changes when adding.
            btnConfirm.Enabled = pmaxOk && vocOk && idOk;
        }

        private void txtPmax_TextChanged(object sender, EventArgs e) { UpdateFlags(); }
        private void txtVoc_TextChanged(object sender, EventArgs e) { UpdateFlags(); }

        private void btnConfirm_Click(object sender, EventArgs e)
        {
            // Names are trimmed before saving, matching the trimmed check in UpdateFlags.
            _module.Manufacturer = txtManufacturer.Text.Trim();
            _module.Model = txtModel.Text.Trim();
            // Built every time from the trimmed parts, e.g. "Acme" and "X400" give "Acme X400".
            _module.FullModuleName = _module.Manufacturer + " " + _module.Model;

            // Unparsable optional fields are stored as 0, the value that leaves them blank when
            // the dialog is reopened for editing.
            double.TryParse(txtPmax.Text, out double pmax);
            // TryParse sets the out value to 0 whenever parsing fails.
            double.TryParse(txtVoc.Text, out double voc);
            double.TryParse(txtVpMax.Text, out double vpMax);
            double.TryParse(txtIpMax.Text, out double ipMax);
            double.TryParse(txtBVoc.Text, out double bVoc);

            _module.Pmax = pmax;
            _module.Voc = voc;
            _module.VpMax = vpMax;
            _module.IpMax = ipMax;
            _module.BVoc = bVoc;

            try
            {
                DBUtils.AddOrUpdateModule(_module);
                // The cache is cleared only after a successful save; on failure the dialog stays
                // open with what was entered.
                HardwareListCache.InvalidateModules();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save module: " + ex.Message, "Northwind Engineering", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The caller reads OK here to know the save went through; Cancel reports
            // DialogResult.Cancel instead.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
        /// Sets the initial layout, with red flags and read-only name boxes; the constructor then
        /// overrides the title and, in adding mode, the read-only state.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModuleDataForm));
            this.lblManufacturer = new System.Windows.Forms.Label();
            this.txtManufacturer = new System.Windows.Forms.TextBox();
            this.lblModel = new System.Windows.Forms.Label();
            this.txtModel = new System.Windows.Forms.TextBox();
            this.grpElectrical = new System.Windows.Forms.GroupBox();
            this.lblPmax = new System.Windows.Forms.Label();
            this.txtPmax = new System.Windows.Forms.TextBox();
            this.lblPmaxUnit = new System.Windows.Forms.Label();
            this.lblVoc = new System.Windows.Forms.Label();
            this.txtVoc = new System.Windows.Forms.TextBox();
            this.lblVocUnit = new System.Windows.Forms.Label();
            this.lblVpMax = new System.Windows.Forms.Label();
            this.txtVpMax = new System.Windows.Forms.TextBox();
            this.lblVpMaxUnit = new System.Windows.Forms.Label();
            this.lblIpMax = new System.Windows.Forms.Label();
            this.txtIpMax = new System.Windows.Forms.TextBox();
            this.lblIpMaxUnit = new System.Windows.Forms.Label();
            this.lblBVoc = new System.Windows.Forms.Label();
            this.txtBVoc = new System.Windows.Forms.TextBox();
            this.lblBVocUnit = new System.Windows.Forms.Label();
            this.flagPmax = new System.Windows.Forms.Panel();
            this.flagVoc = new System.Windows.Forms.Panel();
            this.btnConfirm = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grpElectrical.SuspendLayout();
            this.SuspendLayout();

            this.lblManufacturer.AutoSize = true;
            this.lblManufacturer.Location = new System.Drawing.Point(15, 18);
            this.lblManufacturer.Name = "lblManufacturer";
            this.lblManufacturer.Size = new System.Drawing.Size(76, 13);
            this.lblManufacturer.Text = "Manufacturer:";

            this.txtManufacturer.Location = new System.Drawing.Point(97, 15);
            this.txtManufacturer.Name = "txtManufacturer";
            this.txtManufacturer.Size = new System.Drawing.Size(200, 20);
            this.txtManufacturer.TabIndex = 1;
            this.txtManufacturer.ReadOnly = true;

            this.lblModel.AutoSize = true;
            this.lblModel.Location = new System.Drawing.Point(15, 44);
            this.lblModel.Name = "lblModel";
            this.lblModel.Size = new System.Drawing.Size(39, 13);
            this.lblModel.Text = "Model:";

            this.txtModel.Location = new System.Drawing.Point(97, 41);
            this.txtModel.Name = "txtModel";
            this.txtModel.Size = new System.Drawing.Size(200, 20);
            this.txtModel.TabIndex = 2;
            this.txtModel.ReadOnly = true;

            this.grpElectrical.Controls.Add(this.lblPmax);
            this.grpElectrical.Controls.Add(this.txtPmax);
            this.grpElectrical.Controls.Add(this.lblPmaxUnit);
            this.grpElectrical.Controls.Add(this.flagPmax);
            this.grpElectrical.Controls.Add(this.lblVoc);
            this.grpElectrical.Controls.Add(this.txtVoc);
            this.grpElectrical.Controls.Add(this.lblVocUnit);
            this.grpElectrical.Controls.Add(this.flagVoc);
            this.grpElectrical.Controls.Add(this.lblVpMax);
            this.grpElectrical.Controls.Add(this.txtVpMax);
            this.grpElectrical.Controls.Add(this.lblVpMaxUnit);
            this.grpElectrical.Controls.Add(this.lblIpMax);
            this.grpElectrical.Controls.Add(this.txtIpMax);
            this.grpElectrical.Controls.Add(this.lblIpMaxUnit);
            this.grpElectrical.Controls.Add(this.lblBVoc);
            this.grpElectrical.Controls.Add(this.txtBVoc);
            this.grpElectrical.Controls.Add(this.lblBVocUnit);
            this.grpElectrical.Location = new System.Drawing.Point(15, 70);
            this.grpElectrical.Name = "grpElectrical";
            this.grpElectrical.Size = new System.Drawing.Size(282, 165);
            this.grpElectrical.TabIndex = 3;
            this.grpElectrical.TabStop = false;
            this.grpElectrical.Text = "Electrical Specifications";

            this.lblPmax.AutoSize = true;
            this.lblPmax.Location = new System.Drawing.Point(10, 25);
            this.lblPmax.Name = "lblPmax";
            this.lblPmax.Size = new System.Drawing.Size(62, 13);
            this.lblPmax.Text = "Pmax (STC):";

            this.txtPmax.Location = new System.Drawing.Point(100, 22);
            this.txtPmax.Name = "txtPmax";
            this.txtPmax.Size = new System.Drawing.Size(80, 20);
            this.txtPmax.TabIndex = 4;
            this.txtPmax.TextChanged += new System.EventHandler(this.txtPmax_TextChanged);

            this.lblPmaxUnit.AutoSize = true;
            this.lblPmaxUnit.Location = new System.Drawing.Point(185, 25);
            this.lblPmaxUnit.Name = "lblPmaxUnit";
            this.lblPmaxUnit.Size = new System.Drawing.Size(18, 13);
            this.lblPmaxUnit.Text = "W";

            this.flagPmax.BackColor = System.Drawing.Color.Red;
            this.flagPmax.Location = new System.Drawing.Point(205, 22);
            this.flagPmax.Size = new System.Drawing.Size(4, 20);

            this.lblVoc.AutoSize = true;
            this.lblVoc.Location = new System.Drawing.Point(10, 53);
            this.lblVoc.Name = "lblVoc";
            this.lblVoc.Size = new System.Drawing.Size(28, 13);
            this.lblVoc.Text = "Voc:";

            this.txtVoc.Location = new System.Drawing.Point(100, 50);
            this.txtVoc.Name = "txtVoc";
            this.txtVoc.Size = new System.Drawing.Size(80, 20);
            this.txtVoc.TabIndex = 5;
            this.txtVoc.TextChanged += new System.EventHandler(this.txtVoc_TextChanged);

            this.lblVocUnit.AutoSize = true;
            this.lblVocUnit.Location = new System.Drawing.Point(185, 53);
            this.lblVocUnit.Name = "lblVocUnit";
            this.lblVocUnit.Size = new System.Drawing.Size(14, 13);
            this.lblVocUnit.Text = "V";

            this.flagVoc.BackColor = System.Drawing.Color.Red;
            this.flagVoc.Location = new System.Drawing.Point(205, 50);
            this.flagVoc.Size = new System.Drawing.Size(4, 20);

            this.lblVpMax.AutoSize = true;
            this.lblVpMax.Location = new System.Drawing.Point(10, 81);
            this.lblVpMax.Name = "lblVpMax";
            this.lblVpMax.Size = new System.Drawing.Size(52, 13);
            this.lblVpMax.Text = "Vmp:";

            this.txtVpMax.Location = new System.Drawing.Point(100, 78);
            this.txtVpMax.Name = "txtVpMax";
            this.txtVpMax.Size = new System.Drawing.Size(80, 20);
            this.txtVpMax.TabIndex = 6;

            this.lblVpMaxUnit.AutoSize = true;
            this.lblVpMaxUnit.Location = new System.Drawing.Point(185, 81);
            this.lblVpMaxUnit.Name = "lblVpMaxUnit";
            this.lblVpMaxUnit.Size = new System.Drawing.Size(14, 13);
            this.lblVpMaxUnit.Text = "V";

            this.lblIpMax.AutoSize = true;
            this.lblIpMax.Location = new System.Drawing.Point(10, 109);
            this.lblIpMax.Name = "lblIpMax";
            this.lblIpMax.Size = new System.Drawing.Size(52, 13);
            this.lblIpMax.Text = "Imp:";

            this.txtIpMax.Location = new System.Drawing.Point(100, 106);
            this.txtIpMax.Name = "txtIpMax";
            this.txtIpMax.Size = new System.Drawing.Size(80, 20);
            this.txtIpMax.TabIndex = 7;

            this.lblIpMaxUnit.AutoSize = true;
            this.lblIpMaxUnit.Location = new System.Drawing.Point(185, 109);
            this.lblIpMaxUnit.Name = "lblIpMaxUnit";
            this.lblIpMaxUnit.Size = new System.Drawing.Size(14, 13);
            this.lblIpMaxUnit.Text = "A";

            this.lblBVoc.AutoSize = true;
            this.lblBVoc.Location = new System.Drawing.Point(10, 137);
            this.lblBVoc.Name = "lblBVoc";
            this.lblBVoc.Size = new System.Drawing.Size(82, 13);
            this.lblBVoc.Text = "Temp Coeff Voc:";

            this.txtBVoc.Location = new System.Drawing.Point(100, 134);
            this.txtBVoc.Name = "txtBVoc";
            this.txtBVoc.Size = new System.Drawing.Size(80, 20);
            this.txtBVoc.TabIndex = 8;

            this.lblBVocUnit.AutoSize = true;
            this.lblBVocUnit.Location = new System.Drawing.Point(185, 137);
            this.lblBVocUnit.Name = "lblBVocUnit";
            this.lblBVocUnit.Size = new System.Drawing.Size(32, 13);
            this.lblBVocUnit.Text = "%/°C";

            this.btnConfirm.Location = new System.Drawing.Point(137, 245);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.Size = new System.Drawing.Size(80, 25);
            this.btnConfirm.TabIndex = 9;
            this.btnConfirm.Text = "Confirm";
            this.btnConfirm.UseVisualStyleBackColor = true;
            this.btnConfirm.Click += new System.EventHandler(this.btnConfirm_Click);

            this.btnCancel.Location = new System.Drawing.Point(223, 245);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 25);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(312, 280);
            this.Controls.Add(this.lblManufacturer);
            this.Controls.Add(this.txtManufacturer);
            this.Controls.Add(this.lblModel);
            this.Controls.Add(this.txtModel);
            this.Controls.Add(this.grpElectrical);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModuleDataForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Branch - Module Data";
            this.grpElectrical.ResumeLayout(false);
            this.grpElectrical.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label lblManufacturer;
        private TextBox txtManufacturer;
        private Label lblModel;
        private TextBox txtModel;
        private GroupBox grpElectrical;
        private Label lblPmax;
        private TextBox txtPmax;
        private Label lblPmaxUnit;
        private Label lblVoc;
        private TextBox txtVoc;
        private Label lblVocUnit;
        private Label lblVpMax;
        private TextBox txtVpMax;
        private Label lblVpMaxUnit;
        private Label lblIpMax;
        private TextBox txtIpMax;
        private Label lblIpMaxUnit;
        private Label lblBVoc;
        private TextBox txtBVoc;
        private Label lblBVocUnit;
        /// <summary>
        /// Thin 4-pixel strips placed beside the Pmax and Voc boxes, whose color UpdateFlags
        /// switches between red and transparent.
        /// </summary>
        private Panel flagPmax;
        private Panel flagVoc;
        private Button btnConfirm;
        private Button btnCancel;

        #endregion
    }
}
