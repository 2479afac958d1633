namespace ObteVio
{
    partial class BranchCommandCenter
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BranchCommandCenter));
            this.tabControl = new System.Windows.Forms.TabControl();
            this.SuspendLayout();

            // 
            // tabControl
            // 
            this.tabControl.Location = new System.Drawing.Point(11, 6);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(779, 430);
            this.tabControl.TabIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);

            // 
            // BranchCommandCenter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.tabControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BranchCommandCenter";
            this.Text = "Branch - Settings";
            this.ResumeLayout(false);
        }
        #endregion

        private System.Windows.Forms.TabControl tabControl;
        private readonly int widthPadding = 10;
        private readonly int heightPadding = 10;
        private System.Windows.Forms.TabPage settingsTab = new System.Windows.Forms.TabPage("Settings");
        private System.Windows.Forms.TabPage optionsTab = new System.Windows.Forms.TabPage("Drawing Options");
        private System.Windows.Forms.TabPage performanceTab = new System.Windows.Forms.TabPage("Performance");
        private bool isClosingWithOkButton = false;
        private bool _guidedMode = false;
        private BranchOptionsPresets _presets = null;
    }
}
