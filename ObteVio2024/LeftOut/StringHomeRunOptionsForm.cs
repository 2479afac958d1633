/*
 * Runs the dialog that picks the homerun layer, the inverter block and the size used when a new
 * inverter block must be created. The constructor binds the form to the active drawing and reads
 * its drawing properties, and Load then fills both combo boxes and the size box from the saved
 * settings. OK checks the layer, the block name and the size in turn, and stops at the first
 * failure. Only when all three pass does it store the settings, create the block if the drawing
 * lacks it, and copy the choices into the drawing properties. Cancel closes without saving
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using ObteVio.Properties;
using Test1;

namespace ObteVio
{
    public partial class StringHomeRunOptionsForm : BaseForm
    {
        /// <summary>
        /// Captured once in the constructor, so every transaction in the dialog runs against the
        /// drawing that was active when the dialog opened.
        /// </summary>
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Rebuilt by ListLayers and ListBlocks on each load; they hold the names before filtering
        /// and feed the combo boxes.
        /// </summary>
        private List<string> mLayerNames;
        private List<string> mBlockNames;
        /// <summary>
        /// Read in the constructor; ListBlocks uses its default inverter block name, and OK writes
        /// the chosen layer and block back into it.
        /// </summary>
        private DrawingProperties mDrawingProperties;

        public StringHomeRunOptionsForm() {
            DocumentCollection acDocMgr = Acad.DocumentManager;
            mDoc = acDocMgr.MdiActiveDocument;
            // Thrown before InitializeComponent, so no controls are built for a form that has no
            // drawing to work on.
            if (mDoc == null) {
                throw new System.InvalidOperationException("StringHomeRunOptionsForm requires an active drawing - open a DWG before opening this dialog.");
            }
            mEd = mDoc.Editor;
            mDb = mDoc.Database;
            mDrawingProperties = new DrawingProperties();
            // Must be read before Load runs, because ListBlocks reads Default.InverterBlock.
            mDrawingProperties.Read();
            InitializeComponent();
        }

        private void StringHomeRunOptionsForm_Load(object sender, EventArgs e) {
            ListLayers();
            ListBlocks();
            // The size is shown in the current distance unit format, the same format
            // StringToDistance parses when OK is pressed.
            mInverterBlockSizeTextBox.Text = Converter.DistanceToString(Settings.Default.InverterBlockSize, DistanceUnitFormat.Current, -1);
            CenterToParent();
        }

        private void ListLayers() {
            mLayerNames = new List<string>();
            string currentLayerName = "0";
            // Read-only work, so nothing is committed.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = mDb.TransactionManager.StartOpenCloseTransaction()) {
                foreach (ObjectId acObjID in (acTrans.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable)) {
                    LayerTableRecord acLayerTblRec = (acTrans.GetObject(acObjID, OpenMode.ForRead) as LayerTableRecord);
                    // Only layers that are both thawed and on are offered, so a current layer that
                    // is off is missing from the list and the selection falls back to the first
                    // entry.
                    if (!acLayerTblRec.IsFrozen && !acLayerTblRec.IsOff) {
                        mLayerNames.Add(acLayerTblRec.Name);
                    }
                }
                currentLayerName = (acTrans.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord).Name;
            }
            mLayerNames.Sort();
            foreach (String layerName in mLayerNames) {
                this.mLayersComboBox.Items.Add(layerName);
            }
            String homeRunLayer = Settings.Default.HomeRunLayer;
            // The selection tries the saved HomeRunLayer, then the current layer, then the first
            // entry. For example, if the saved layer was deleted and the current layer is "0",
            // then "0" is selected.
            int layerNum = this.mLayersComboBox.FindStringExact(homeRunLayer);
            if (layerNum < 0) {
                // changed this to the current layer to make life easier for the users.
                layerNum = this.mLayersComboBox.FindStringExact(currentLayerName);
            }
            if (layerNum < 0) {
                // when even that fails, set the combo box to the first layer in the list, this happens when the layer table has been changed, is unclear when the app.config value for HomeRunLayer is in fact valid, but it is not found in the list of layers
                layerNum = 0;
            }
            // Index 0 is only valid when the list has items; with an empty list nothing is
            // selected.
            if (this.mLayersComboBox.Items.Count > 0) {
                this.mLayersComboBox.SelectedIndex = layerNum;
            } 
        }
        private void ListBlocks() {
            mBlockNames = new List<string>();
            using (Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = mDb.TransactionManager.StartOpenCloseTransaction()) {
                // All block table records are gathered here, including names that begin with "*";
                // those are dropped when the combo box is filled.
                foreach (ObjectId acObjID in acTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable) {
                    BlockTableRecord acBlkTblRec = (acTrans.GetObject(acObjID, OpenMode.ForRead) as BlockTableRecord);
                    mBlockNames.Add(acBlkTblRec.Name);
                }
            }

            // if this is the default block name that we use for branching inverters,
            // then we add the default block name to the list if it is not in the list so it's selected
            // otherwise it doesn't show up in the combobox
            if(!mBlockNames.Contains( mDrawingProperties.Default.InverterBlock )) {
                // The default name is listed even when the drawing has no such block, so it can be
                // chosen and OK will then create it.
                mBlockNames.Add(mDrawingProperties.Default.InverterBlock);
            }

            mBlockNames.Sort();
            foreach (String blkName in mBlockNames) {
                // Names beginning with "*", such as *Model_Space and anonymous blocks, are not
                // offered.
                if (!blkName.StartsWith("*")) {
                    this.mInverterBlocksComboBox.Items.Add(blkName);
                }
            }
            String inverterBlock = Settings.Default.InverterBlock;
            int inverterBlockNum = this.mInverterBlocksComboBox.FindStringExact(inverterBlock);
            if (inverterBlockNum < 0) {
                // not found in the list when our settings defaults are back to the default
                // which usually means the people made changes.
                inverterBlockNum = 0;
            }
            if (this.mInverterBlocksComboBox.Items.Count > 0) {
                this.mInverterBlocksComboBox.SelectedIndex = inverterBlockNum;
            }
        }

        /// <summary>
        /// Each failed check shows a message and returns with the dialog still open and nothing
        /// saved.
        /// </summary>
        private void mOkButton_Click(object sender, EventArgs e) {
            String layerName = this.mLayersComboBox.Text;
            try {
                SymbolUtilityServices.ValidateSymbolName(layerName, false);
                // Any exception from GetLayer is also reported as an invalid layer name.
                AcadCommandBase.GetLayer(mDb, layerName, 7);
            }
            catch {
                MessageBox.Show("Invalid Layer Name", "Leaf Automation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            String blockName = this.mInverterBlocksComboBox.Text;
            try {
                SymbolUtilityServices.ValidateSymbolName(blockName, false);
            }
            catch {
                MessageBox.Show("Invalid Inverter Block Name", "Leaf Automation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // parse the inverter block size and make sure it is positive
            double inverterBlockSize = 24.0;
            try {
                inverterBlockSize = Converter.StringToDistance(this.mInverterBlockSizeTextBox.Text.Trim(), DistanceUnitFormat.Current);
                // Zero or a negative size is thrown into the same catch as a parse error, so "0"
                // shows the invalid size message.
                if (inverterBlockSize <= 0)
                    throw new System.Exception("Invalid");
                // Set in memory only; it reaches disk with Settings.Default.Save below, after the
                // block step.
                Settings.Default.InverterBlockSize = inverterBlockSize;
            }
            catch {
                MessageBox.Show("Invalid Inverter Block Size: \"" + this.mInverterBlockSizeTextBox.Text + "\"", "Leaf Automation", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            Settings.Default.HomeRunLayer = this.mLayersComboBox.Text;
            Settings.Default.InverterBlock = this.mInverterBlocksComboBox.Text;
            using (Autodesk.AutoCAD.DatabaseServices.Transaction acTrans = mDb.TransactionManager.StartTransaction()) {
                BlockTable acBlkTbl = acTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // A block is created only when the drawing lacks it. An existing definition is
                // left as it is, and the entered size is not applied to it.
                if (!acBlkTbl.Has(blockName))
                {
                    AcadCommandBase.CreateInverterBlock(acTrans, this.mDb, this.mInverterBlocksComboBox.Text, inverterBlockSize);
                }
                acTrans.Commit();
            }
            // Settings are saved only after the block transaction commits, so an exception there
            // leaves them unsaved.
            Settings.Default.Save();
            mDrawingProperties.Default.HomeRunLayer = Settings.Default.HomeRunLayer;
            mDrawingProperties.Default.InverterBlock = Settings.Default.InverterBlock;
            // Mirrors the choices into the drawing's own properties, so that the drawing keeps
            // them.
            mDrawingProperties.Save();
            Close();
        }

        private void mCancelButton_Click(object sender, EventArgs e) {
            Close();
        }
    }
}
