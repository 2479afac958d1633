/*
 * Lets the user choose an optimizer block by name, either by picking a block reference in the
 * current drawing or by importing block definitions from an external DWG file. Both paths put the
 * chosen definition name in SelectedBlockName and close the dialog with DialogResult.OK. Picking
 * hides this dialog and its parent so the editor can take input from the drawing, then shows the
 * parent again. Importing copies the file's named, non-layout block definitions into the current
 * database before the user chooses among them, so every copied definition stays in the drawing
 * whichever one is picked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    public class OptimizerBlockSelectionForm : Form
    {
        private Document mDoc;
        private Database mDb;
        private Editor mEd;
        private Form mParentForm;
        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private Button btnSelectFromDrawing;
        private Button btnImportFromFile;
        private Button btnCancel;
        public string SelectedBlockName { get; private set; }

        /// <summary>
        /// mDb is both the database the picked entity is read from and the target of imported
        /// definitions, and mParentForm is the form hidden and re-shown around drawing selection.
        /// </summary>
        public OptimizerBlockSelectionForm(Document doc, Database db, Editor ed, Form parentForm)
        {
            InitializeComponent();
            mDoc = doc;
            mDb = db;
            mEd = ed;
            mParentForm = parentForm;
        }

        /// <summary>
        /// Hides both forms before prompting, because the editor prompt needs the drawing to have
        /// focus while a modal form is up; any prompt status other than OK, such as the user
        /// pressing Escape, ends as Cancel.
        /// </summary>
        private void btnSelectFromDrawing_Click(object sender, EventArgs e)
        {
            // Hide forms before entering AutoCAD command mode
            this.Hide();
            mParentForm.Hide();

            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a block: ");
                peo.SetRejectMessage("\nMust be a block reference.");
                // The true argument makes the filter exact-match BlockReference, so derived entity
                // classes are rejected with the message above.
                peo.AddAllowedClass(typeof(BlockReference), true);
                
                PromptEntityResult per = mEd.GetEntity(peo);
                
                if (per.Status == PromptStatus.OK)
                {
                    // An open-close transaction is enough here because the objects are only read
                    // and nothing is committed.
                    using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        BlockReference blkRef = tr.GetObject(per.ObjectId, OpenMode.ForRead) as BlockReference;
                        if (blkRef != null)
                        {
                            BlockTableRecord blkDef = tr.GetObject(blkRef.IsDynamicBlock ? blkRef.DynamicBlockTableRecord : blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            // Named from the definition, so for a dynamic block this is the base
                            // dynamic record rather than any anonymous one.
                            SelectedBlockName = blkDef.Name;
                        }
                    }
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    this.DialogResult = DialogResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                // An exception from the prompt or the read is reported and treated as Cancel; the
                // catch does not return, so the parent form is still shown below.
                MessageBox.Show("Error selecting block: " + ex.Message, "Select Block", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.Cancel;
            }

            // Show forms again after AutoCAD command completes
            mParentForm.Show();
            // The parent is re-shown on every path (OK, Cancel or error) before this dialog
            // closes, so it is never left hidden.
            mParentForm.BringToFront();

            this.Close();
        }

        /// <summary>
        /// If the file yields no names, either because it has none or because the import failed and
        /// cleared the list, a message is shown and this dialog stays open for another attempt.
        /// </summary>
        private void btnImportFromFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Select DWG File Containing Block";
                dlg.Filter = "AutoCAD Drawing|*.dwg|All Files|*.*";
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    var blocks = ImportBlocksFromDwgFile(dlg.FileName);
                    
                    if (blocks.Count == 0)
                    {
                        MessageBox.Show("No blocks found in selected file.", "Import Block", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // With exactly one block, it is chosen directly without showing a list.
                    if (blocks.Count == 1)
                    {
                        SelectedBlockName = blocks[0];
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    else
                    {
                        // Show selection form for multiple blocks
                        using (Form selectForm = new Form())
                        {
                            // A list dialog is built in code on each call and disposed by the
                            // using block; the first entry is preselected so OK always has a
                            // selection.
                            selectForm.Text = "Select Block";
                            selectForm.Size = new System.Drawing.Size(300, 350);
                            selectForm.StartPosition = FormStartPosition.CenterParent;
                            selectForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                            selectForm.MaximizeBox = false;
                            selectForm.MinimizeBox = false;

                            Label lbl = new Label
                            {
                                Text = "Select a block from the imported file:",
                                Location = new System.Drawing.Point(10, 10),
                                Size = new System.Drawing.Size(260, 20)
                            };
                            selectForm.Controls.Add(lbl);

                            ListBox lb = new ListBox
                            {
                                Location = new System.Drawing.Point(10, 35),
                                Size = new System.Drawing.Size(260, 220)
                            };
                            foreach (string blockName in blocks)
                            {
                                lb.Items.Add(blockName);
                            }
                            if (lb.Items.Count > 0)
                            {
                                lb.SelectedIndex = 0;
                            }
                            selectForm.Controls.Add(lb);

                            Button btnOk = new Button
                            {
                                Text = "OK",
                                DialogResult = DialogResult.OK,
                                Location = new System.Drawing.Point(110, 270),
                                Size = new System.Drawing.Size(75, 25)
                            };
                            selectForm.Controls.Add(btnOk);

                            Button btnCancel = new Button
                            {
                                Text = "Cancel",
                                DialogResult = DialogResult.Cancel,
                                Location = new System.Drawing.Point(195, 270),
                                Size = new System.Drawing.Size(75, 25)
                            };
                            selectForm.Controls.Add(btnCancel);

                            selectForm.AcceptButton = btnOk;
                            selectForm.CancelButton = btnCancel;

                            // Cancelling the list leaves this dialog open, although the
                            // definitions have already been copied into the drawing.
                            if (selectForm.ShowDialog() == DialogResult.OK && lb.SelectedItem != null)
                            {
                                SelectedBlockName = lb.SelectedItem.ToString();
                                this.DialogResult = DialogResult.OK;
                                this.Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the DWG into a side database created without default objects and not tied to any
        /// document, then clones the qualifying definitions into mDb. It returns their names in
        /// block-table order, or an empty list after showing an error.
        /// </summary>
        private List<string> ImportBlocksFromDwgFile(string dwgPath)
        {
            List<string> blockNames = new List<string>();

            try
            {
                // Open the external DWG file
                using (Database sourceDb = new Database(false, true))
                {
                    // OpenForReadAndAllShare allows reading a file that another session has open;
                    // no password is supplied.
                    sourceDb.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, true, null);

                    // Get block table from source DWG
                    ObjectIdCollection blockIds = new ObjectIdCollection();
                    using (Transaction sourceTr = sourceDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        BlockTable sourceBt = sourceTr.GetObject(sourceDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                        foreach (ObjectId blkId in sourceBt)
                        {
                            BlockTableRecord blkDef = sourceTr.GetObject(blkId, OpenMode.ForRead) as BlockTableRecord;
                            // Skip special blocks and layout blocks
                            if (!blkDef.Name.StartsWith("*") && !blkDef.IsLayout)
                            {
                                // Ids and names are added together so the list returned to the
                                // caller matches exactly the set of definitions cloned.
                                blockIds.Add(blkId);
                                blockNames.Add(blkDef.Name);
                            }
                        }
                    }

                    // Import all block definitions at once
                    if (blockIds.Count > 0)
                    {
                        // The clone runs inside a transaction on the current database and is kept
                        // only by the Commit below.
                        using (Transaction tr = mDb.TransactionManager.StartTransaction())
                        {
                            IdMapping idMap = new IdMapping();
                            // DuplicateRecordCloning.Replace means a same-named definition already
                            // in the current drawing is overwritten by the file's version.
                            sourceDb.WblockCloneObjects(blockIds, mDb.BlockTableId, idMap, DuplicateRecordCloning.Replace, false);
                            tr.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error importing blocks: " + ex.Message, "Import Block", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Clearing the names makes the caller treat a failed import the same as an empty
                // file.
                blockNames.Clear();
            }

            return blockNames;
        }

        /// <summary>
        /// Sets Cancel explicitly before closing, so the caller reads Cancel and no name is chosen.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed-size 300 x 180 dialog with a title, the two selection buttons and a
        /// Cancel button that is also the form's CancelButton, so Escape cancels; scaling uses a 96
        /// DPI baseline.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.btnSelectFromDrawing = new Button();
            this.btnImportFromFile = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new System.Drawing.Point(12, 15);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(223, 15);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Select an optimizer block for placement:";
            // 
            // btnSelectFromDrawing
            // 
            this.btnSelectFromDrawing.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSelectFromDrawing.Location = new System.Drawing.Point(15, 45);
            this.btnSelectFromDrawing.Name = "btnSelectFromDrawing";
            this.btnSelectFromDrawing.Size = new System.Drawing.Size(270, 35);
            this.btnSelectFromDrawing.TabIndex = 1;
            this.btnSelectFromDrawing.Text = "Select from Drawing...";
            this.btnSelectFromDrawing.UseVisualStyleBackColor = true;
            this.btnSelectFromDrawing.Click += new EventHandler(this.btnSelectFromDrawing_Click);
            // 
            // btnImportFromFile
            // 
            this.btnImportFromFile.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnImportFromFile.Location = new System.Drawing.Point(15, 90);
            this.btnImportFromFile.Name = "btnImportFromFile";
            this.btnImportFromFile.Size = new System.Drawing.Size(270, 35);
            this.btnImportFromFile.TabIndex = 2;
            this.btnImportFromFile.Text = "Import from File...";
            this.btnImportFromFile.UseVisualStyleBackColor = true;
            this.btnImportFromFile.Click += new EventHandler(this.btnImportFromFile_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.Location = new System.Drawing.Point(110, 140);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 28);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // OptimizerBlockSelectionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(300, 180);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnImportFromFile);
            this.Controls.Add(this.btnSelectFromDrawing);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptimizerBlockSelectionForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select Optimizer Block";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
