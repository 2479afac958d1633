/*
 * Dialog for choosing, in the active drawing, the layer for homerun lines, the inverter block, and
 * the size to use if that block has to be created. The constructor captures the active document
 * and reads the per-drawing properties before it builds the controls. The Load handler fills both
 * combo boxes from the drawing's layer and block tables and preselects the values saved in
 * application settings. OK checks each input in turn and stops at the first bad one; it then
 * stores the settings, creates the block if the drawing lacks it, and copies the choices into the
 * drawing properties. Cancel closes without storing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1;

namespace ObteVio
{
    public class StringHomeRunOptionsForm : BaseForm
    {
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        private List<String> mLayerNames;
        private List<String> mBlockNames;
        private DrawingProperties mDrawingProperties;
        private Button mCancelButton;
        private Button mOkButton;
        private Label label1;
        private Label label2;
        private ComboBox mLayersComboBox;
        private ComboBox mInverterBlocksComboBox;
        private Label label3;
        private TextBox mInverterBlockSizeTextBox;

        /// <summary>
        /// Throws when no drawing is open, so the later methods can use mDb without null checks.
        /// </summary>
        public StringHomeRunOptionsForm()
        {
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = dm.MdiActiveDocument;
            if (mDoc == null)
            {
                throw new InvalidOperationException(
                    "StringHomeRunOptionsForm requires an active drawing - " +
                    "open a DWG before opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            mDrawingProperties = new DrawingProperties();
            // The properties are read before the form loads because ListBlocks needs the drawing's
            // default inverter block name.
            mDrawingProperties.Read();

            InitializeComponent();
        }

        private void StringHomeRunOptionsForm_Load(object sender, EventArgs e)
        {
            ListLayers();
            ListBlocks();
            // The size box is filled from the saved setting and shown in the current distance
            // units.
            mInverterBlockSizeTextBox.Text = Converter.DistanceToString(
                Properties.Settings.Default.InverterBlockSize, DistanceUnitFormat.Current, -1);
            CenterToParent();
        }

        /// <summary>
        /// Only layers that are neither frozen nor off are offered. The selection tries the saved
        /// setting first, then the drawing's current layer, then the first item. For example, if
        /// the saved layer is missing and the current layer "0" is listed, "0" is selected.
        /// </summary>
        private void ListLayers()
        {
            mLayerNames = new List<String>();
            string defaultLayer = "0";
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (!ltr.IsFrozen && !ltr.IsOff)
                    {
                        mLayerNames.Add(ltr.Name);
                    }
                }
                LayerTableRecord cLayer = tr.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord;
                // The current layer's name is only the second choice. If that layer is turned off,
                // it is not in the list and the selection falls back to index 0.
                defaultLayer = cLayer.Name;
            }
            mLayerNames.Sort();
            foreach (String layerName in mLayerNames)
            {
                mLayersComboBox.Items.Add(layerName);
            }
            string savedLayer = Properties.Settings.Default.HomeRunLayer;
            int defaultIndex = mLayersComboBox.FindStringExact(savedLayer);
            if (defaultIndex < 0)
            {
                defaultIndex = mLayersComboBox.FindStringExact(defaultLayer);
            }
            if (defaultIndex < 0)
            {
                defaultIndex = 0;
            }
            // This guard is needed because setting SelectedIndex to 0 on an empty combo box
            // throws.
            if (mLayersComboBox.Items.Count > 0)
            {
                mLayersComboBox.SelectedIndex = defaultIndex;
            }
        }

        private void ListBlocks()
        {
            mBlockNames = new List<String>();
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    mBlockNames.Add(btr.Name);
                }
            }
            // The drawing's default inverter block name is added even when no block by that name
            // exists yet. This lets the user pick it and have it created on OK.
            if (!mBlockNames.Contains(mDrawingProperties.Default.InverterBlock))
            {
                mBlockNames.Add(mDrawingProperties.Default.InverterBlock);
            }
            mBlockNames.Sort();
            foreach (String blockName in mBlockNames)
            {
                // Names starting with "*", such as *Model_Space and anonymous blocks, are hidden
                // from the list.
                if (!blockName.StartsWith("*"))
                {
                    mInverterBlocksComboBox.Items.Add(blockName);
                }
            }
            string savedBlock = Properties.Settings.Default.InverterBlock;
            int defaultIndex = mInverterBlocksComboBox.FindStringExact(savedBlock);
            // Unlike layers, there is no second choice here: an unmatched saved block falls
            // straight back to the first item.
            if (defaultIndex < 0)
            {
                defaultIndex = 0;
            }
            if (mInverterBlocksComboBox.Items.Count > 0)
            {
                mInverterBlocksComboBox.SelectedIndex = defaultIndex;
            }
        }

        /// <summary>
        /// Each failed check shows a message and returns, leaving the dialog open and no settings
        /// saved.
        /// </summary>
        private void mOkButton_Click(object sender, EventArgs e)
        {
            string layerName = mLayersComboBox.Text;
            string layerString = "Layer Name";
            try {
                SymbolUtilityServices.ValidateSymbolName(layerName, false);
                // Any exception, from either the name check or GetLayer, is reported as an invalid
                // layer name.
                AcadCommandBase.GetLayer(mDb, layerName, 7);
            }
            catch {
                MessageBox.Show("Invalid " + layerString, "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            string inverterBlockName = mInverterBlocksComboBox.Text;
            string inverterBlockString = "Inverter Block Name";
            try
            {
                // Only the name syntax is checked here; whether the block exists is decided later,
                // inside the transaction.
                SymbolUtilityServices.ValidateSymbolName(inverterBlockName, false);
            }
            catch
            {
                MessageBox.Show("Invalid " + inverterBlockString, "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            double inverterBlock = 24.0;
            string inverterBlockSizeString = "Inverter Block Size";
            try
            {
                inverterBlock = Converter.StringToDistance(mInverterBlockSizeTextBox.Text.Trim(), DistanceUnitFormat.Current);
                // Zero and negative sizes are sent into the catch, so they get the same message as
                // text that cannot be parsed.
                if (inverterBlock <= 0.0)
                    throw new System.Exception("Invalid");
                // The setting changes only in memory here; it is written out by the Save call
                // further down.
                Properties.Settings.Default.InverterBlockSize = inverterBlock;
            }
            catch
            {
                MessageBox.Show ("Invalid " + inverterBlockSizeString + ": \"" + mInverterBlockSizeTextBox.Text + "\"", "QuavaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Properties.Settings.Default.HomeRunLayer = mLayersComboBox.Text;
            Properties.Settings.Default.InverterBlock = mInverterBlocksComboBox.Text;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // A block is created only when the drawing lacks one with that name. An existing
                // block keeps its geometry, and the size entered is not used.
                if (!bt.Has(inverterBlockName))
                {
                    AcadCommandBase.CreateInverterBlock(tr, mDb, inverterBlockName, inverterBlock);
                }
                tr.Commit();
            }
            // Settings are saved only after the commit. If block creation throws, this line is not
            // reached, although the in-memory settings have already been changed.
            Properties.Settings.Default.Save();
            // Copying the choices into the drawing properties makes the per-drawing default follow
            // the last confirmed choice.
            mDrawingProperties.Default.HomeRunLayer = Properties.Settings.Default.HomeRunLayer;
            mDrawingProperties.Default.InverterBlock = Properties.Settings.Default.InverterBlock;
            mDrawingProperties.Save();
            Close();
        }

        private void mCancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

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

        private IContainer components;

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(StringHomeRunOptionsForm));
            mCancelButton = new Button();
            mOkButton = new Button();
            label1 = new Label();
            label2 = new Label();
            mLayersComboBox = new ComboBox();
            mInverterBlocksComboBox = new ComboBox();
            label3 = new Label();
            mInverterBlockSizeTextBox = new TextBox();
            SuspendLayout();
            // 
            // mCancelButton
            // 
            mCancelButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            mCancelButton.Location = new System.Drawing.Point(391, 126);
            mCancelButton.Name = "mCancelButton";
            mCancelButton.Size = new System.Drawing.Size(75, 23);
            mCancelButton.TabIndex = 0;
            mCancelButton.Text = "Cancel";
            mCancelButton.UseVisualStyleBackColor = true;
            mCancelButton.Click += new EventHandler(mCancelButton_Click);
            // 
            // mOkButton
            // 
            mOkButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            mOkButton.Location = new System.Drawing.Point(310, 126);
            mOkButton.Name = "mOkButton";
            mOkButton.Size = new System.Drawing.Size(75, 23);
            mOkButton.TabIndex = 1;
            mOkButton.Text = "OK";
            mOkButton.UseVisualStyleBackColor = true;
            mOkButton.Click += new EventHandler(mOkButton_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(15, 25);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(82, 13);
            label1.TabIndex = 2;
            label1.Text = "Homerun Layer:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(15, 55);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(76, 13);
            label2.TabIndex = 3;
            label2.Text = "Inverter Block:";
            // 
            // mLayersComboBox
            // 
            mLayersComboBox.FormattingEnabled = true;
            mLayersComboBox.Location = new System.Drawing.Point(145, 22);
            mLayersComboBox.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            mLayersComboBox.Name = "mLayersComboBox";
            mLayersComboBox.Size = new System.Drawing.Size(321, 21);
            mLayersComboBox.TabIndex = 115;
            // 
            // mInverterBlocksComboBox
            // 
            mInverterBlocksComboBox.FormattingEnabled = true;
            mInverterBlocksComboBox.Location = new System.Drawing.Point(145, 52);
            mInverterBlocksComboBox.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            mInverterBlocksComboBox.Name = "mInverterBlocksComboBox";
            mInverterBlocksComboBox.Size = new System.Drawing.Size(321, 21);
            mInverterBlocksComboBox.TabIndex = 116;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(15, 86);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(124, 13);
            label3.TabIndex = 117;
            label3.Text = "New Inverter Block Size:";
            // 
            // mInverterBlockSizeTextBox
            // 
            mInverterBlockSizeTextBox.Anchor = (((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right));
            mInverterBlockSizeTextBox.Location = new System.Drawing.Point(145, 83);
            mInverterBlockSizeTextBox.Name = "mInverterBlockSizeTextBox";
            mInverterBlockSizeTextBox.Size = new System.Drawing.Size(321, 20);
            mInverterBlockSizeTextBox.TabIndex = 118;
            // 
            // StringHomeRunOptionsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(478, 161);
            Controls.Add(mInverterBlockSizeTextBox);
            Controls.Add(label3);
            Controls.Add(mInverterBlocksComboBox);
            Controls.Add(mLayersComboBox);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(mOkButton);
            Controls.Add(mCancelButton);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StringHomeRunOptionsForm";
            Text = "Branch - Stringing Options";
            Load += new EventHandler(StringHomeRunOptionsForm_Load);
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion
    }
}
