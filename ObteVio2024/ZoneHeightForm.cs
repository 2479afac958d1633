/*
 * Dialog for editing the active drawing's elevation zones. Each zone has a name, an offset, an
 * AutoCAD color index (ACI) and a list of handles of string polylines. The zone list is loaded
 * from DrawingProperties, edited in place through the list view, and written back by SaveAndClose.
 * While the dialog is open, each zone that has strings gets a colored rectangle and label in model
 * space. Every edit follows the same path: change mZones, rebuild the list with RefreshZoneList,
 * then erase and redraw the boundaries with RedrawAllBoundaries. mBoundaryIds is shared between
 * drawing and erasing so only the preview entities are removed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LeafTelemetry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;

namespace  ObteVio
{
    public class ZoneHeightForm : Test1.BaseForm
    {
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        private DrawingProperties mDrawingProperties;
        /// <summary>
        /// When ElevationZones is non-null, this is that same list object, so every add, delete or
        /// edit changes it directly. SaveAndClose assigns it back to the properties before saving.
        /// </summary>
        private List<ElevationZone> mZones;
        /// <summary>
        /// Holds the rectangle and label drawn for each zone, so two ids per zone that has at least
        /// one resolvable string. EraseAllBoundaries clears it after erasing.
        /// </summary>
        private List<ObjectId> mBoundaryIds = new List<ObjectId>();
        /// <summary>
        /// Counts every zone added in this session and is never reset on delete, so colors keep
        /// advancing through ZoneColors.
        /// </summary>
        private int mNextColorIndex = 0;
        private const string BoundaryLayerName = "LEAF-ZONEHEIGHT";
        /// <summary>
        /// Both the Close button and FormClosing call SaveAndClose. Clicking Close also closes the
        /// form through its DialogResult, which raises FormClosing a second time. This flag makes
        /// that second call return at once.
        /// </summary>
        private bool mSaved = false;

        // Designer fields
        private System.ComponentModel.IContainer? components;
        private SplitContainer splitContainer;
        private ListView zoneListView;
        private ColumnHeader colName;
        private ColumnHeader colOffset;
        private ColumnHeader colColor;
        private ColumnHeader colStrings;
        private ToolStrip toolStrip;
        private ToolStripButton btnAddZone;
        private ToolStripButton btnDeleteZone;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnAssignStrings;
        private ToolStripButton btnUnassignStrings;
        private Panel detailPanel;
        private GroupBox grpZoneDetail;
        private Label lblName;
        private TextBox txtName;
        private Label lblOffset;
        private NumericUpDown nudOffset;
        private Label lblUnits;
        private Button btnPickColor;
        private Panel pnlColorPreview;
        private Button btnApply;
        private GroupBox grpAssignedStrings;
        private ListBox lstStrings;
        private Label lblDisclaimer;
        private Button btnClose;

        /// <summary>
        /// Colors handed out to new zones, in this order. Every value here has its own entry in
        /// AciToColor.
        /// </summary>
        private static readonly int[] ZoneColors = { 1, 3, 5, 4, 6, 2, 30, 210, 140, 200 };

        public ZoneHeightForm()
        {
            mDoc = Application.DocumentManager.MdiActiveDocument;
            if (mDoc is null)
                throw new InvalidOperationException("ZoneHeightForm requires an active drawing - open a DWG before opening this dialog.");
            mEd = mDoc.Editor;
            mDb = mDoc.Database;
            mDrawingProperties = new DrawingProperties();

            // Must run before the lines below, which read lblUnits and fill zoneListView.
            InitializeComponent();

            // A missing list becomes a new empty list that reaches the drawing only when
            // SaveAndClose stores it.
            mZones = mDrawingProperties.Default.ElevationZones ?? new List<ElevationZone>();
            lblUnits.Text = GetDrawingUnitsLabel();

            RefreshZoneList();
            // Preview boundaries exist only while the dialog is open; SaveAndClose erases them.
            DrawAllBoundaries();
        }

        /// <summary>
        /// Rebuilds every row from mZones, which drops the current selection. UpdateDetailPanel
        /// then sees no selection and clears the panel, so handlers that want to keep a zone
        /// selected must select it again afterwards.
        /// </summary>
        private void RefreshZoneList()
        {
            zoneListView.Items.Clear();
            foreach (var zone in mZones)
            {
                var item = new ListViewItem(zone.Name);
                item.SubItems.Add(zone.Offset.ToString("F2"));
                // The Color column is left blank; the zone's color is shown by the row tint set
                // below.
                item.SubItems.Add("");
                item.SubItems.Add(zone.StringHandles.Count.ToString());
                item.Tag = zone;

                // Tint the row background to match zone color
                Color zoneColor = AciToColor(zone.ColorIndex);
                item.UseItemStyleForSubItems = true;
                // Uses alpha 40 over the zone's color. For example, ACI 1 (red) gives ARGB(40,
                // 255, 0, 0).
                item.BackColor = Color.FromArgb(40, zoneColor.R, zoneColor.G, zoneColor.B);

                zoneListView.Items.Add(item);
            }
            UpdateDetailPanel();
        }

        private void zoneListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateDetailPanel();
        }

        private void UpdateDetailPanel()
        {
            var zone = GetSelectedZone();
            bool hasSelection = zone != null;

            grpZoneDetail.Enabled = hasSelection;
            grpAssignedStrings.Enabled = hasSelection;
            btnDeleteZone.Enabled = hasSelection;
            btnAssignStrings.Enabled = hasSelection;
            btnUnassignStrings.Enabled = hasSelection;

            if (zone != null)
            {
                txtName.Text = zone.Name;
                // NumericUpDown accepts only values between its Minimum (default 0) and the
                // Maximum of 10000 set in InitializeComponent. A stored offset outside that range
                // makes this assignment throw.
                nudOffset.Value = (decimal)zone.Offset;
                pnlColorPreview.BackColor = AciToColor(zone.ColorIndex);

                lstStrings.Items.Clear();
                foreach (var handle in zone.StringHandles)
                {
                    string label = GetStringLabel(handle);
                    // The item keeps the raw handle for btnUnassignStrings_Click while the list
                    // box shows the label through ToString.
                    lstStrings.Items.Add(new StringHandleItem(handle, label));
                }
            }
            else
            {
                txtName.Text = "";
                nudOffset.Value = 0;
                pnlColorPreview.BackColor = SystemColors.Control;
                lstStrings.Items.Clear();
            }
        }

        private ElevationZone? GetSelectedZone()
        {
            if (zoneListView.SelectedItems.Count == 0)
                return null;
            // Tag holds the ElevationZone object itself, so changes made through it are changes to
            // the entries in mZones.
            return zoneListView.SelectedItems[0].Tag as ElevationZone;
        }

        // ---------------------------------------------------------------
        // Button handlers
        // ---------------------------------------------------------------

        private void btnAddZone_Click(object sender, EventArgs e)
        {
            // The counter is taken modulo the palette length. The fourth zone added gets index 3,
            // which is ACI 4; the eleventh wraps back to index 0, which is ACI 1.
            int colorIndex = ZoneColors[mNextColorIndex % ZoneColors.Length];
            mNextColorIndex++;
            // The default name comes from the current count: with two zones, the new one is "Zone
            // 3". A new zone starts with offset 0.
            var zone = new ElevationZone($"Zone {mZones.Count + 1}", 0, colorIndex);
            mZones.Add(zone);
            RefreshZoneList();
            // Rows follow mZones order, so the new zone is the last row. Selecting it raises
            // SelectedIndexChanged, which fills the detail panel.
            zoneListView.Items[zoneListView.Items.Count - 1].Selected = true;
            txtName.Focus();
            txtName.SelectAll();
        }

        private void btnDeleteZone_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            var result = MessageBox.Show(
                $"Delete zone \"{zone.Name}\" and unassign its {zone.StringHandles.Count} string(s)?",
                "Delete Zone", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            // The zone's handles go with it, which is the "unassign" the prompt refers to.
            mZones.Remove(zone);
            RefreshZoneList();
            RedrawAllBoundaries();
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            string newName = txtName.Text.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show("Zone name cannot be empty.", "Validation",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Check for duplicate names (excluding current zone)
            if (mZones.Any(z => z != zone && z.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"A zone named \"{newName}\" already exists.", "Duplicate Name",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            zone.Name = newName;
            zone.Offset = (double)nudOffset.Value;
            RefreshZoneList();
            RedrawAllBoundaries();
        }

        private void btnPickColor_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            using (var cd = new ColorDialog())
            {
                cd.Color = AciToColor(zone.ColorIndex);
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    // ColorToAci snaps the picked color to the nearest of its known colors. The
                    // preview is rebuilt from that ACI, so it shows the snapped color rather than
                    // the exact pick.
                    zone.ColorIndex = ColorToAci(cd.Color);
                    pnlColorPreview.BackColor = AciToColor(zone.ColorIndex);
                    RefreshZoneList();
                    RedrawAllBoundaries();
                }
            }
        }

        private void btnAssignStrings_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            // Step the modal dialog aside so user can interact with the drawing
            EditorUserInteraction interaction = mEd.StartUserInteraction(this);
            try
            {
                using (mDoc.LockDocument())
                {
                    var selOpts = new PromptSelectionOptions();
                    selOpts.MessageForAdding = $"\nSelect strings to assign to zone \"{zone.Name}\":";

                    // Filter to LWPOLYLINE entities, optionally filtered to the configured StringLayer
                    string filterLayer = mDrawingProperties.Default.StringLayer;
                    TypedValue[] filterList;
                    if (!string.IsNullOrEmpty(filterLayer))
                    {
                        filterList = new TypedValue[] {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                            new TypedValue((int)DxfCode.LayerName, $"*{filterLayer}*")
                        };
                    }
                    else
                    {
                        filterList = new TypedValue[] {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                        };
                    }
                    var filter = new SelectionFilter(filterList);

                    var psr = mEd.GetSelection(selOpts, filter);
                    // On cancel or an empty selection this returns early, but the finally block
                    // still refreshes the list and redraws.
                    if (psr.Status != PromptStatus.OK || psr.Value == null)
                        return;

                    using (var tr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId objectId in psr.Value.GetObjectIds())
                        {
                            var ent = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            // Handles are stored as uppercase hex text. GetObjectIdFromHandle
                            // parses them back as hex numbers.
                            string handle = ent.Handle.ToString().ToUpper();

                            // Verify this is actually a string (has LEAF X-Data with mWhich==String)
                            var xData = ent.GetXDataForApplication("LEAF");
                            if (xData == null) continue;
                            var cableXData = new CableXData(xData);
                            if (!cableXData.mValid || cableXData.mWhich != AppConstants.String)
                                continue;

                            // Remove from any other zone first (a string can only be in one zone)
                            foreach (var otherZone in mZones)
                                otherZone.StringHandles.Remove(handle);

                            if (!zone.StringHandles.Contains(handle))
                                zone.StringHandles.Add(handle);
                        }
                        tr.Commit();
                    }
                }
            }
            finally
            {
                // The refresh below clears the selection, so the loop after it selects the edited
                // zone again by object identity.
                interaction.Dispose();
                RefreshZoneList();
                RedrawAllBoundaries();
                // Reselect the zone we were working on
                for (int i = 0; i < zoneListView.Items.Count; i++)
                {
                    if (zoneListView.Items[i].Tag == zone)
                    {
                        zoneListView.Items[i].Selected = true;
                        break;
                    }
                }
            }
        }

        private void btnUnassignStrings_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            // The cast holds because UpdateDetailPanel adds only StringHandleItem entries to
            // lstStrings.
            var selected = lstStrings.SelectedItems.Cast<StringHandleItem>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select strings in the list to unassign.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            foreach (var item in selected)
                zone.StringHandles.Remove(item.Handle);

            RefreshZoneList();
            RedrawAllBoundaries();
            // Reselect the zone
            for (int i = 0; i < zoneListView.Items.Count; i++)
            {
                if (zoneListView.Items[i].Tag == zone)
                {
                    zoneListView.Items[i].Selected = true;
                    break;
                }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            SaveAndClose();
        }

        private void ZoneHeightForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveAndClose();
        }

        private void SaveAndClose()
        {
            // Set before any work is done, so a failure in Save still prevents a second attempt
            // from the closing event.
            if (mSaved) return;
            mSaved = true;

            // Save XData to DWG and erase boundaries in one locked operation
            using (mDoc.LockDocument())
            {  
                // The document is locked for both the save and the erase. EraseAllBoundaries takes
                // no lock of its own, so it relies on this one.
                mDrawingProperties.Default.ElevationZones = mZones;
                mDrawingProperties.Save();
                EraseAllBoundaries();
            }

        }

        // ---------------------------------------------------------------
        // Drawing boundaries
        // ---------------------------------------------------------------

        private void DrawAllBoundaries()
        {
            // Each call appends new entities without removing old ones. Callers either start with
            // an empty mBoundaryIds (the constructor) or erase first (RedrawAllBoundaries).
            using (mDoc.LockDocument())
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    // ResolveLayerName may map the fixed layer name to another name. EnsureLayer
                    // then creates whatever name it returns if that layer is absent.
                    string boundaryLayer = DesignProfileManager.ResolveLayerName(mDb, BoundaryLayerName);
                    EnsureLayer(tr, boundaryLayer);

                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    foreach (var zone in mZones)
                    {
                        // A zone with no strings gets neither a rectangle nor a label.
                        if (zone.StringHandles.Count == 0) continue;

                        // Compute bounding box of all strings in this zone
                        var allPoints = new List<Point3d>();
                        foreach (string handleStr in zone.StringHandles)
                        {
                            ObjectId id = GetObjectIdFromHandle(tr, handleStr);
                            // Handles whose entities are gone are skipped. If none resolve, the
                            // zone has fewer than two points and is skipped below.
                            if (id.IsNull || id.IsErased) continue;
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            // The min and max corners of every string's extents are pooled, so the
                            // rectangle spans all of the zone's strings.
                            Extents3d ext = ent.GeometricExtents;
                            allPoints.Add(ext.MinPoint);
                            allPoints.Add(ext.MaxPoint);
                        }

                        if (allPoints.Count < 2) continue;

                        double minX = allPoints.Min(p => p.X);
                        double minY = allPoints.Min(p => p.Y);
                        double maxX = allPoints.Max(p => p.X);
                        double maxY = allPoints.Max(p => p.Y);

                        // Add 3% padding
                        double padding = Math.Max(maxX - minX, maxY - minY) * 0.03;
                        if (padding < 1.0) padding = 1.0;

                        // The four corners run counterclockwise from the lower left, and the
                        // polyline is then closed.
                        var rect = new Polyline(4);
                        rect.AddVertexAt(0, new Point2d(minX - padding, minY - padding), 0, 0, 0);
                        rect.AddVertexAt(1, new Point2d(maxX + padding, minY - padding), 0, 0, 0);
                        rect.AddVertexAt(2, new Point2d(maxX + padding, maxY + padding), 0, 0, 0);
                        rect.AddVertexAt(3, new Point2d(minX - padding, maxY + padding), 0, 0, 0);
                        rect.Closed = true;
                        rect.Layer = boundaryLayer;
                        rect.ColorIndex = zone.ColorIndex;
                        rect.LineWeight = LineWeight.LineWeight050;

                        ms.AppendEntity(rect);
                        tr.AddNewlyCreatedDBObject(rect, true);
                        mBoundaryIds.Add(rect.ObjectId);

                        // Add text label
                        string labelText = $"{zone.Name} (+{zone.Offset:F1})";
                        var label = new DBText();
                        // The label sits above the rectangle's top-left corner and is 1.5 times
                        // the padding tall. With padding 6, it starts at maxY + 9 and is 9 units
                        // high.
                        label.Position = new Point3d(minX - padding, maxY + padding + padding * 0.5, 0);
                        label.TextString = labelText;
                        label.Height = padding * 1.5;
                        label.Layer = boundaryLayer;
                        label.ColorIndex = zone.ColorIndex;

                        ms.AppendEntity(label);
                        tr.AddNewlyCreatedDBObject(label, true);
                        mBoundaryIds.Add(label.ObjectId);
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Called only while the document is locked, either by RedrawAllBoundaries or SaveAndClose.
        /// Ids the user has already erased in the drawing are skipped.
        /// </summary>
        private void EraseAllBoundaries()
        {
            if (mBoundaryIds.Count == 0) return;
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (var oid in mBoundaryIds)
                {
                    if (oid.IsNull || oid.IsErased) continue;
                    var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                    if (ent != null)
                        ent.Erase();
                }
                tr.Commit();
            }
            // Cleared so the next DrawAllBoundaries starts a fresh list.
            mBoundaryIds.Clear();
        }

        /// <summary>
        /// The lock is released before DrawAllBoundaries, which takes its own lock.
        /// </summary>
        private void RedrawAllBoundaries()
        {
            using (mDoc.LockDocument())
            {
                EraseAllBoundaries();
            }
            DrawAllBoundaries();
        }

        // ---------------------------------------------------------------
        // Layer helpers
        // ---------------------------------------------------------------

        private void EnsureLayer(Transaction tr, string layerName)
        {
            var lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            // A missing layer is created with default properties only; an existing layer is left
            // as it is.
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var ltr = new LayerTableRecord();
                ltr.Name = layerName;
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        // ---------------------------------------------------------------
        // Handle / entity helpers
        // ---------------------------------------------------------------

        private ObjectId GetObjectIdFromHandle(Transaction tr, string handleStr)
        {
            try
            {
                // Text that is not valid hex makes Parse throw. The empty catch turns that, like
                // an unknown handle, into ObjectId.Null.
                var handle = new Handle(long.Parse(handleStr, System.Globalization.NumberStyles.HexNumber));
                if (mDb.TryGetObjectId(handle, out var id))
                    return id;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Produces "circuit [handle]" when the entity has valid LEAF xdata, "[handle]" otherwise,
        /// and "[handle] (missing)" when the handle no longer resolves. Each call opens its own
        /// transaction.
        /// </summary>
        private string GetStringLabel(string handle)
        {
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    ObjectId id = GetObjectIdFromHandle(tr, handle);
                    if (id.IsNull) return $"[{handle}] (missing)";
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) return $"[{handle}] (missing)";

                    var xData = ent.GetXDataForApplication("LEAF");
                    if (xData != null)
                    {
                        var cableXData = new CableXData(xData);
                        if (cableXData.mValid)
                            return $"{cableXData.mCircuit} [{handle}]";
                    }
                    tr.Commit();
                    return $"[{handle}]";
                }
            }
            catch { return $"[{handle}]"; }
        }

        private string GetDrawingUnitsLabel()
        {
            try
            {
                // These cases follow AutoCAD's UnitsValue numbering for inches, feet, millimeters,
                // centimeters and meters. Any other value gets the generic label.
                switch ((int)mDb.Insunits)
                {
                    case 1: return "in";
                    case 2: return "ft";
                    case 4: return "mm";
                    case 5: return "cm";
                    case 6: return "m";
                    default: return "units";
                }
            }
            catch { return "units"; }
        }

        // ---------------------------------------------------------------
        // Color helpers
        // ---------------------------------------------------------------

        internal static Color AciToColor(int aci)
        {
            // Only eleven ACI values are mapped to screen colors; every other index, including any
            // stored in a zone, shows as gray.
            switch (aci)
            {
                case 1: return Color.Red;
                case 2: return Color.Yellow;
                case 3: return Color.Lime;
                case 4: return Color.Cyan;
                case 5: return Color.Blue;
                case 6: return Color.Magenta;
                case 7: return Color.White;
                case 30: return Color.Orange;
                case 140: return Color.FromArgb(0, 127, 127);
                case 200: return Color.FromArgb(127, 0, 127);
                case 210: return Color.FromArgb(127, 127, 0);
                default: return Color.Gray;
            }
        }

        /// <summary>
        /// Finds the nearest known color by squared RGB distance; on a tie the earlier entry wins.
        /// A pick of (250, 10, 10) is 225 away from red and becomes ACI 1. Gray (128, 128, 128) is
        /// 16386 away from 140, 200 and 210 alike, so it becomes 140.
        /// </summary>
        internal static int ColorToAci(Color color)
        {
            int[] commonColors = { 1, 2, 3, 4, 5, 6, 7, 30, 140, 200, 210 };
            int bestMatch = 1;
            double bestDist = double.MaxValue;
            foreach (int aci in commonColors)
            {
                Color c = AciToColor(aci);
                double dist = Math.Pow(c.R - color.R, 2) + Math.Pow(c.G - color.G, 2) + Math.Pow(c.B - color.B, 2);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestMatch = aci;
                }
            }
            return bestMatch;
        }

        // ---------------------------------------------------------------
        // Designer-generated code (InitializeComponent)
        // ---------------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and connects each button, the list selection and FormClosing to the
        /// handlers above. The Close button carries DialogResult.OK and is also the form's
        /// AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            splitContainer = new SplitContainer();
            zoneListView = new ListView();
            colName = new ColumnHeader();
            colOffset = new ColumnHeader();
            colColor = new ColumnHeader();
            colStrings = new ColumnHeader();
            toolStrip = new ToolStrip();
            btnAddZone = new ToolStripButton();
            btnDeleteZone = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            btnAssignStrings = new ToolStripButton();
            btnUnassignStrings = new ToolStripButton();
            detailPanel = new Panel();
            lblDisclaimer = new Label();
            grpZoneDetail = new GroupBox();
            lblName = new Label();
            txtName = new TextBox();
            lblOffset = new Label();
            nudOffset = new NumericUpDown();
            lblUnits = new Label();
            btnPickColor = new Button();
            pnlColorPreview = new Panel();
            btnApply = new Button();
            grpAssignedStrings = new GroupBox();
            lstStrings = new ListBox();
            btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)splitContainer).BeginInit();
            splitContainer.Panel1.SuspendLayout();
            splitContainer.Panel2.SuspendLayout();
            splitContainer.SuspendLayout();
            detailPanel.SuspendLayout();
            grpZoneDetail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nudOffset).BeginInit();
            grpAssignedStrings.SuspendLayout();
            SuspendLayout();
            // 
            // splitContainer
            // 
            splitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            splitContainer.Location = new Point(12, 12);
            splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            splitContainer.Panel1.Controls.Add(zoneListView);
            splitContainer.Panel1.Controls.Add(toolStrip);
            // 
            // splitContainer.Panel2
            // 
            splitContainer.Panel2.Controls.Add(detailPanel);
            splitContainer.Size = new Size(660, 420);
            splitContainer.SplitterDistance = 320;
            splitContainer.TabIndex = 0;
            // 
            // zoneListView
            // 
            zoneListView.Columns.AddRange(new ColumnHeader[] { colName, colOffset, colColor, colStrings });
            zoneListView.Dock = DockStyle.Fill;
            zoneListView.FullRowSelect = true;
            zoneListView.GridLines = true;
            zoneListView.HideSelection = false;
            zoneListView.MultiSelect = false;
            zoneListView.Name = "zoneListView";
            zoneListView.Size = new Size(320, 395);
            zoneListView.TabIndex = 0;
            zoneListView.UseCompatibleStateImageBehavior = false;
            zoneListView.View = System.Windows.Forms.View.Details;
            zoneListView.SelectedIndexChanged += zoneListView_SelectedIndexChanged;
            // 
            // colName
            // 
            colName.Text = "Zone Name";
            colName.Width = 120;
            // 
            // colOffset
            // 
            colOffset.Text = "Offset";
            colOffset.Width = 65;
            // 
            // colColor
            // 
            colColor.Text = "Color";
            colColor.Width = 50;
            // 
            // colStrings
            // 
            colStrings.Text = "Strings";
            colStrings.Width = 55;
            // 
            // toolStrip
            // 
            toolStrip.Dock = DockStyle.Bottom;
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Items.AddRange(new ToolStripItem[] { btnAddZone, btnDeleteZone, toolStripSeparator1, btnAssignStrings, btnUnassignStrings });
            toolStrip.Name = "toolStrip";
            toolStrip.Size = new Size(320, 25);
            toolStrip.TabIndex = 1;
            // 
            // btnAddZone
            // 
            btnAddZone.Name = "btnAddZone";
            btnAddZone.Size = new Size(33, 22);
            btnAddZone.Text = "Add";
            btnAddZone.ToolTipText = "Create a new elevation zone";
            btnAddZone.Click += btnAddZone_Click;
            // 
            // btnDeleteZone
            // 
            btnDeleteZone.Name = "btnDeleteZone";
            btnDeleteZone.Size = new Size(44, 22);
            btnDeleteZone.Text = "Delete";
            btnDeleteZone.ToolTipText = "Delete the selected zone";
            btnDeleteZone.Click += btnDeleteZone_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // btnAssignStrings
            // 
            btnAssignStrings.Name = "btnAssignStrings";
            btnAssignStrings.Size = new Size(79, 22);
            btnAssignStrings.Text = "Assign Strings";
            btnAssignStrings.ToolTipText = "Select strings in the drawing to assign to this zone";
            btnAssignStrings.Click += btnAssignStrings_Click;
            // 
            // btnUnassignStrings
            // 
            btnUnassignStrings.Name = "btnUnassignStrings";
            btnUnassignStrings.Size = new Size(57, 22);
            btnUnassignStrings.Text = "Unassign";
            btnUnassignStrings.ToolTipText = "Remove selected strings from this zone";
            btnUnassignStrings.Click += btnUnassignStrings_Click;
            // 
            // detailPanel
            // 
            detailPanel.Controls.Add(grpAssignedStrings);
            detailPanel.Controls.Add(grpZoneDetail);
            detailPanel.Controls.Add(lblDisclaimer);
            detailPanel.Dock = DockStyle.Fill;
            detailPanel.Name = "detailPanel";
            detailPanel.Size = new Size(336, 420);
            detailPanel.TabIndex = 0;
            // 
            // grpZoneDetail
            // 
            grpZoneDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpZoneDetail.Controls.Add(lblName);
            grpZoneDetail.Controls.Add(txtName);
            grpZoneDetail.Controls.Add(lblOffset);
            grpZoneDetail.Controls.Add(nudOffset);
            grpZoneDetail.Controls.Add(lblUnits);
            grpZoneDetail.Controls.Add(btnPickColor);
            grpZoneDetail.Controls.Add(pnlColorPreview);
            grpZoneDetail.Controls.Add(btnApply);
            grpZoneDetail.Location = new Point(6, 3);
            grpZoneDetail.Name = "grpZoneDetail";
            grpZoneDetail.Size = new Size(324, 130);
            grpZoneDetail.TabIndex = 0;
            grpZoneDetail.TabStop = false;
            grpZoneDetail.Text = "Zone Details";
            // 
            // lblName
            // 
            lblName.AutoSize = true;
            lblName.Location = new Point(10, 25);
            lblName.Name = "lblName";
            lblName.Size = new Size(38, 13);
            lblName.Text = "Name:";
            // 
            // txtName
            // 
            txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtName.Location = new Point(60, 22);
            txtName.Name = "txtName";
            txtName.Size = new Size(250, 20);
            txtName.TabIndex = 1;
            // 
            // lblOffset
            // 
            lblOffset.AutoSize = true;
            lblOffset.Location = new Point(10, 55);
            lblOffset.Name = "lblOffset";
            lblOffset.Size = new Size(38, 13);
            lblOffset.Text = "Offset:";
            // 
            // nudOffset
            // 
            nudOffset.DecimalPlaces = 2;
            nudOffset.Location = new Point(60, 53);
            nudOffset.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            nudOffset.Name = "nudOffset";
            nudOffset.Size = new Size(100, 20);
            nudOffset.TabIndex = 2;
            // 
            // lblUnits
            // 
            lblUnits.AutoSize = true;
            lblUnits.Location = new Point(166, 55);
            lblUnits.Name = "lblUnits";
            lblUnits.Size = new Size(29, 13);
            lblUnits.Text = "units";
            // 
            // btnPickColor
            // 
            btnPickColor.Location = new Point(60, 83);
            btnPickColor.Name = "btnPickColor";
            btnPickColor.Size = new Size(75, 23);
            btnPickColor.TabIndex = 3;
            btnPickColor.Text = "Pick Color";
            btnPickColor.Click += btnPickColor_Click;
            // 
            // pnlColorPreview
            // 
            pnlColorPreview.BorderStyle = BorderStyle.FixedSingle;
            pnlColorPreview.Location = new Point(145, 83);
            pnlColorPreview.Name = "pnlColorPreview";
            pnlColorPreview.Size = new Size(40, 23);
            pnlColorPreview.TabIndex = 4;
            // 
            // btnApply
            // 
            btnApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnApply.Location = new Point(235, 83);
            btnApply.Name = "btnApply";
            btnApply.Size = new Size(75, 23);
            btnApply.TabIndex = 5;
            btnApply.Text = "Apply";
            btnApply.Click += btnApply_Click;
            // 
            // grpAssignedStrings
            // 
            grpAssignedStrings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grpAssignedStrings.Controls.Add(lstStrings);
            grpAssignedStrings.Location = new Point(6, 139);
            grpAssignedStrings.Name = "grpAssignedStrings";
            grpAssignedStrings.Size = new Size(324, 230);
            grpAssignedStrings.TabIndex = 1;
            grpAssignedStrings.TabStop = false;
            grpAssignedStrings.Text = "Assigned Strings";
            // 
            // lstStrings
            // 
            lstStrings.Dock = DockStyle.Fill;
            lstStrings.FormattingEnabled = true;
            lstStrings.Name = "lstStrings";
            lstStrings.SelectionMode = SelectionMode.MultiExtended;
            lstStrings.Size = new Size(318, 211);
            lstStrings.TabIndex = 0;
            // 
            // lblDisclaimer
            // 
            lblDisclaimer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblDisclaimer.ForeColor = Color.FromArgb(120, 120, 120);
            lblDisclaimer.Location = new Point(6, 375);
            lblDisclaimer.Name = "lblDisclaimer";
            lblDisclaimer.Size = new Size(324, 40);
            lblDisclaimer.TabIndex = 2;
            lblDisclaimer.Text = "Note: Elevation offsets are applied to each home run (+/-) independently.";
            // 
            // btnClose
            // 
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.OK;
            btnClose.Location = new Point(597, 440);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(75, 25);
            btnClose.TabIndex = 1;
            btnClose.Text = "Close";
            btnClose.Click += btnClose_Click;
            // 
            // ZoneHeightForm
            // 
            AcceptButton = btnClose;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(684, 475);
            Controls.Add(splitContainer);
            Controls.Add(btnClose);
            MinimumSize = new Size(600, 400);
            Name = "ZoneHeightForm";
            Text = "Elevation Zones - Zone Height Manager";
            FormClosing += ZoneHeightForm_FormClosing;
            ((System.ComponentModel.ISupportInitialize)splitContainer).EndInit();
            splitContainer.Panel1.ResumeLayout(false);
            splitContainer.Panel1.PerformLayout();
            splitContainer.Panel2.ResumeLayout(false);
            splitContainer.ResumeLayout(false);
            detailPanel.ResumeLayout(false);
            grpZoneDetail.ResumeLayout(false);
            grpZoneDetail.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)nudOffset).EndInit();
            grpAssignedStrings.ResumeLayout(false);
            ResumeLayout(false);

        }

        // Helper class for list display
        private class StringHandleItem
        {
            private string mLabel;
            public string Handle { get; }
            public StringHandleItem(string handle, string label)
            {
                Handle = handle;
                mLabel = label;
            }
            /// <summary>
            /// The list box calls ToString to display each item, so it shows the label while Handle
            /// stays available for removal.
            /// </summary>
            public override string ToString() => mLabel;
        }
    }
}
