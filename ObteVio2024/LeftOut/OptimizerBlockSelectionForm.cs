/*
 * Lets the user choose a block definition name, either by picking a block reference in the active
 * drawing or by reading a DWG file and copying its named blocks into the current database. The
 * choice is exposed through SelectedBlockName together with a DialogResult of OK. Picking from the
 * drawing hides this dialog and its owner so the editor prompt can be reached, then shows the
 * owner again. Importing runs ImportBlocksFromDwgFile first; when more than one name comes back,
 * it builds a temporary list dialog to narrow the choice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Dialog to select an optimizer block - from drawing or import from file.
    /// </summary>
    public class OptimizerBlockSelectionForm : Form
    {
        /// <summary>
        /// Set only by the pick and import paths; on cancel it keeps its earlier value, which is
        /// null for a new form.
        /// </summary>
        public string SelectedBlockName { get; private set; }
        private Document mDoc;
        private Database mDb;
        private Editor mEd;
        /// <summary>
        /// Owning dialog that is hidden during the on-screen pick, then shown and raised afterward.
        /// </summary>
        private Form mParentForm;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Button btnSelectFromDrawing;
        private System.Windows.Forms.Button btnImportFromFile;
        private System.Windows.Forms.Button btnCancel;

        public OptimizerBlockSelectionForm(Document doc, Database db, Editor ed, Form parentForm)
        {
            InitializeComponent();
            mDoc = doc;
            mDb = db;
            mEd = ed;
            mParentForm = parentForm;
        }

        /// <summary>
        /// Prompts for one entity limited to block references and reads the name of the definition
        /// it points to. Whatever the outcome, the owner is shown again and this dialog closes.
        /// </summary>
        private void btnSelectFromDrawing_Click(object sender, EventArgs e)
        {
            this.Hide();
            mParentForm.Hide();

            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a block: ");
                peo.SetRejectMessage("\nMust be a block reference.");
                // The true argument makes the filter an exact match, so classes derived from
                // BlockReference are rejected with the message above.
                peo.AddAllowedClass(typeof(BlockReference), true);

                PromptEntityResult per = mEd.GetEntity(peo);

                if (per.Status == PromptStatus.OK)
                {
                    // An open-close transaction is enough for read-only access; it is disposed
                    // without Commit because nothing is modified.
                    using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        BlockReference br = tr.GetObject(per.ObjectId, OpenMode.ForRead) as BlockReference;
                        if (br != null)
                        {
                            // The reference's BlockTableRecord property is the id of its
                            // definition, and that definition's Name becomes the result.
                            BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            SelectedBlockName = btr.Name;
                        }
                    }
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    // Escape or any other non-OK prompt status ends the dialog as cancelled
                    // instead of prompting again.
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error selecting block: {ex.Message}", "Select Block", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Cancel;
            }

            // Runs after both the success path and the catch block, so the owner never stays
            // hidden.
            mParentForm.Show();
            mParentForm.BringToFront();
            Close();
        }

        /// <summary>
        /// Asks for a DWG path and imports its named blocks. No names leaves this dialog open, one
        /// name is taken directly, and several open a temporary list. Cancelling that list also
        /// leaves this dialog open, though the blocks were already copied into the current
        /// database.
        /// </summary>
        private void btnImportFromFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select DWG File Containing Block";
                ofd.Filter = "AutoCAD Drawing|*.dwg|All Files|*.*";
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // An import failure shows its own error and returns an empty list, so it also
                    // falls into the no-blocks branch below.
                    List<string> blockNames = ImportBlocksFromDwgFile(ofd.FileName);

                    if (blockNames.Count == 0)
                    {
                        MessageBox.Show("No blocks found in selected file.", "Import Block", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    else if (blockNames.Count == 1)
                    {
                        SelectedBlockName = blockNames[0];
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    else
                    {
                        // Create a selection dialog for multiple blocks
                        using (System.Windows.Forms.Form selectionForm = new System.Windows.Forms.Form())
                        {
                            selectionForm.Text = "Select Block";
                            selectionForm.Size = new System.Drawing.Size(300, 350);
                            selectionForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                            selectionForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                            selectionForm.MaximizeBox = false;
                            selectionForm.MinimizeBox = false;

                            System.Windows.Forms.Label lblSelect = new System.Windows.Forms.Label()
                            {
                                Text = "Select a block from the imported file:",
                                Location = new System.Drawing.Point(10, 10),
                                Size = new System.Drawing.Size(260, 20)
                            };
                            selectionForm.Controls.Add(lblSelect);

                            System.Windows.Forms.ListBox lstBlocks = new System.Windows.Forms.ListBox()
                            {
                                Location = new System.Drawing.Point(10, 35),
                                Size = new System.Drawing.Size(260, 220)
                            };
                            foreach (string name in blockNames)
                            {
                                lstBlocks.Items.Add(name);
                            }
                            // blockNames has at least two entries here, so the first is
                            // preselected and OK works without a click.
                            if (lstBlocks.Items.Count > 0) lstBlocks.SelectedIndex = 0;
                            selectionForm.Controls.Add(lstBlocks);

                            System.Windows.Forms.Button btnOK = new System.Windows.Forms.Button()
                            {
                                Text = "OK",
                                DialogResult = System.Windows.Forms.DialogResult.OK,
                                Location = new System.Drawing.Point(110, 270),
                                Size = new System.Drawing.Size(75, 25)
                            };
                            selectionForm.Controls.Add(btnOK);

                            System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button()
                            {
                                Text = "Cancel",
                                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                                Location = new System.Drawing.Point(195, 270),
                                Size = new System.Drawing.Size(75, 25)
                            };
                            selectionForm.Controls.Add(btnCancel);

                            selectionForm.AcceptButton = btnOK;
                            selectionForm.CancelButton = btnCancel;

                            // The OK button's DialogResult closes the temporary form; its list box
                            // stays readable until the using block disposes it.
                            if (selectionForm.ShowDialog() == System.Windows.Forms.DialogResult.OK && lstBlocks.SelectedItem != null)
                            {
                                SelectedBlockName = lstBlocks.SelectedItem.ToString();
                                DialogResult = DialogResult.OK;
                                Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the DWG into a side database and collects each block definition whose name doesn't
        /// start with an asterisk and that isn't a layout. It copies those definitions into mDb and
        /// returns their names in block table order. Any exception shows a message and yields an
        /// empty list.
        /// </summary>
        private List<string> ImportBlocksFromDwgFile(string dwgPath)
        {
            List<string> blockNames = new List<string>();

            try
            {
                // false skips building a default drawing because ReadDwgFile fills the database;
                // true keeps it unattached to any open document.
                using (Database sourceDb = new Database(false, true))
                {
                    // The share mode lets the file be read while another process has it open; true
                    // allows code page conversion, and null supplies no password.
                    sourceDb.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, true, null);

                    // Get all block names from source database
                    ObjectIdCollection blockIds = new ObjectIdCollection();
                    using (Transaction tr = sourceDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        BlockTable bt = tr.GetObject(sourceDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        foreach (ObjectId btrId in bt)
                        {
                            BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                            // Model space, paper space and anonymous definitions have names
                            // starting with an asterisk; the layout check drops layout records
                            // under any name.
                            if (btr != null && !btr.Name.StartsWith("*") && !btr.IsLayout)
                            {
                                blockIds.Add(btrId);
                                blockNames.Add(btr.Name);
                            }
                        }
                    }

                    // Import blocks to current database
                    if (blockIds.Count > 0)
                    {
                        using (Transaction tr = mDb.TransactionManager.StartTransaction())
                        {
                            IdMapping mapping = new IdMapping();
                            // Replace overwrites any definition of the same name already in mDb;
                            // the final false translates references immediately rather than
                            // deferring.
                            sourceDb.WblockCloneObjects(blockIds, mDb.BlockTableId, mapping, DuplicateRecordCloning.Replace, false);
                            tr.Commit();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error importing blocks: {ex.Message}", "Import Block", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Discards names gathered before the failure, so the caller never receives a
                // partial list.
                blockNames.Clear();
            }

            return blockNames;
        }

        /// <summary>
        /// The designer also makes this button the form's CancelButton, so Escape runs this handler
        /// too.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed 300 by 180 dialog with a title, the two choice buttons stacked at y 45
        /// and 90, and Cancel centred below them.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.btnSelectFromDrawing = new System.Windows.Forms.Button();
            this.btnImportFromFile = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblTitle.Location = new System.Drawing.Point(12, 15);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(223, 15);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Select an optimizer block for placement:";
            // 
            // btnSelectFromDrawing
            // 
            this.btnSelectFromDrawing.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.btnSelectFromDrawing.Location = new System.Drawing.Point(15, 45);
            this.btnSelectFromDrawing.Name = "btnSelectFromDrawing";
            this.btnSelectFromDrawing.Size = new System.Drawing.Size(270, 35);
            this.btnSelectFromDrawing.TabIndex = 1;
            this.btnSelectFromDrawing.Text = "Select from Drawing...";
            this.btnSelectFromDrawing.UseVisualStyleBackColor = true;
            this.btnSelectFromDrawing.Click += new System.EventHandler(this.btnSelectFromDrawing_Click);
            // 
            // btnImportFromFile
            // 
            this.btnImportFromFile.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.btnImportFromFile.Location = new System.Drawing.Point(15, 90);
            this.btnImportFromFile.Name = "btnImportFromFile";
            this.btnImportFromFile.Size = new System.Drawing.Size(270, 35);
            this.btnImportFromFile.TabIndex = 2;
            this.btnImportFromFile.Text = "Import from File...";
            this.btnImportFromFile.UseVisualStyleBackColor = true;
            this.btnImportFromFile.Click += new System.EventHandler(this.btnImportFromFile_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.btnCancel.Location = new System.Drawing.Point(110, 140);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 28);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // OptimizerBlockSelectionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(300, 180);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnImportFromFile);
            this.Controls.Add(this.btnSelectFromDrawing);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptimizerBlockSelectionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Optimizer Block";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
