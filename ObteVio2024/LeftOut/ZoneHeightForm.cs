/*
 * Lets the user manage elevation zones for the active AutoCAD drawing: create, rename, set an
 * offset, recolor, delete, and assign string polylines to zones by entity handle. The constructor
 * loads the zones from the drawing properties, fills the list view, and draws a padded colored
 * rectangle with a text label around each zone's strings in model space. Each edit changes the
 * in-memory zone list, rebuilds the list view (which also rebuilds the detail panel), then erases
 * and redraws every boundary entity, whose ids are kept in mBoundaryIds. On close the zones are
 * written back and the temporary graphics erased, guarded by mSaved so this happens once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Test1;

namespace ObteVio
{
    public partial class ZoneHeightForm : BaseForm
    {
        /// <summary>
        /// The active document's database, editor and document, captured once at construction;
        /// every later drawing access and document lock goes through these.
        /// </summary>
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Persistence source and sink: Default.ElevationZones is read in the constructor and
        /// replaced with mZones in SaveAndClose.
        /// </summary>
        private DrawingProperties mDrawingProperties;
        /// <summary>
        /// Working list of zones; list view items carry the same instances in Tag, so edits to the
        /// selected zone change this list directly.
        /// </summary>
        private List<ElevationZone> mZones;
        /// <summary>
        /// Ids of the rectangles and labels drawn by DrawAllBoundaries; they are erased and the
        /// list cleared before each redraw and on close.
        /// </summary>
        private List<ObjectId> mBoundaryIds = new List<ObjectId>();
        /// <summary>
        /// Cycles through ZoneColors and is never reset, so the 11th zone added gets ZoneColors[10
        /// % 10], index 1 again.
        /// </summary>
        private int mNextColorIndex;

        // AutoCAD Standard Palette Indices for Zones (1: Red, 2: Yellow, 3: Green, 4: Cyan, 5: Blue, 6: Magenta, 30: Orange, 140: Teal/DarkCyan, 200: DarkMagenta, 210: DarkYellow)
        private static readonly int[] ZoneColors = new int[] { 1, 3, 5, 4, 6, 2, 30, 210, 140, 200 };
        
        /// <summary>
        /// Base name only; DesignProfileManager.ResolveLayerName turns it into the layer that is
        /// actually created and used.
        /// </summary>
        private const string BoundaryLayerName = "LEAF-ZONEHEIGHT";

        /// <summary>
        /// Set on the first SaveAndClose call so the later call from FormClosing does nothing.
        /// </summary>
        private bool mSaved = false;

        /// <summary>
        /// Throws before InitializeComponent when no drawing is open, so no controls are built;
        /// zones are loaded after InitializeComponent because RefreshZoneList and UpdateDetailPanel
        /// touch the controls.
        /// </summary>
        public ZoneHeightForm()
        {
            mDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (mDoc == null)
                throw new InvalidOperationException("ZoneHeightForm requires an active drawing - open a DWG before opening this dialog.");

            mEd = mDoc.Editor;
            mDb = mDoc.Database;
            mDrawingProperties = new DrawingProperties();

            InitializeComponent();

            // Load zones
            mZones = mDrawingProperties.Default.ElevationZones ?? new List<ElevationZone>();

            // Setup units display
            lblUnits.Text = GetDrawingUnitsLabel();

            // Refresh list and draw boundaries
            RefreshZoneList();
            // Boundaries drawn here are recorded in mBoundaryIds so SaveAndClose can erase them.
            DrawAllBoundaries();
        }

        #region Zone List Management

        /// <summary>
        /// Rebuilds every item from mZones, which drops the selection, so the closing
        /// UpdateDetailPanel call disables the detail controls; callers that need a zone selected
        /// reselect it afterwards.
        /// </summary>
        private void RefreshZoneList()
        {
            zoneListView.Items.Clear();
            foreach (var zone in mZones)
            {
                var item = new ListViewItem(zone.Name);
                item.SubItems.Add(zone.Offset.ToString("F2"));
                // The Color column stays blank; the zone color is shown by tinting the whole row.
                item.SubItems.Add("");
                item.SubItems.Add(zone.StringHandles.Count.ToString());
                item.Tag = zone;

                var c = AciToColor(zone.ColorIndex);
                item.UseItemStyleForSubItems = true;
                // Alpha 40 of 255 gives a light tint; for ACI 1 this is ARGB(40, 255, 0, 0).
                item.BackColor = Color.FromArgb(40, c.R, c.G, c.B);

                zoneListView.Items.Add(item);
            }

            UpdateDetailPanel();
        }

        private void zoneListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateDetailPanel();
        }

        /// <summary>
        /// Enables the detail, string and toolbar controls only when a zone is selected, then loads
        /// its name, offset, color and strings, or clears them otherwise.
        /// </summary>
        private void UpdateDetailPanel()
        {
            var zone = GetSelectedZone();
            bool hasSelection = (zone != null);

            grpZoneDetail.Enabled = hasSelection;
            grpAssignedStrings.Enabled = hasSelection;
            btnDeleteZone.Enabled = hasSelection;
            btnAssignStrings.Enabled = hasSelection;
            btnUnassignStrings.Enabled = hasSelection;

            if (hasSelection)
            {
                txtName.Text = zone.Name;
                // The offset must lie inside nudOffset's range (designer Maximum 10000, default
                // Minimum 0), because NumericUpDown.Value throws outside Minimum and Maximum.
                nudOffset.Value = (decimal)zone.Offset;
                pnlColorPreview.BackColor = AciToColor(zone.ColorIndex);

                lstStrings.Items.Clear();
                foreach (var handle in zone.StringHandles)
                {
                    // Each handle opens its own transaction in GetStringLabel to build the display
                    // text.
                    string label = GetStringLabel(handle);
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

        /// <summary>
        /// MultiSelect is off, so at most one item is selected; the Tag holds the ElevationZone
        /// instance shown in that row.
        /// </summary>
        private ElevationZone GetSelectedZone()
        {
            if (zoneListView.SelectedItems.Count == 0) return null;
            return zoneListView.SelectedItems[0].Tag as ElevationZone;
        }

        #endregion

        #region Button Handlers

        private void btnAddZone_Click(object sender, EventArgs e)
        {
            // Takes the next palette color in order, wrapping after ZoneColors.Length zones.
            int colorIndex = ZoneColors[mNextColorIndex % ZoneColors.Length];
            mNextColorIndex++;

            // Default name comes from the current zone count, so with two zones the new one is
            // "Zone 3"; offset starts at 0.
            var newZone = new ElevationZone($"Zone {mZones.Count + 1}", 0.0, colorIndex);
            mZones.Add(newZone);
            RefreshZoneList();

            // Select the new item
            zoneListView.Items[zoneListView.Items.Count - 1].Selected = true;
            // Selecting the new row fires SelectedIndexChanged, which fills the name box before it
            // is focused and selected for immediate renaming.
            txtName.Focus();
            txtName.SelectAll();
        }

        private void btnDeleteZone_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            if (MessageBox.Show(
                    $"Delete zone \"{zone.Name}\" and unassign its {zone.StringHandles.Count} string(s)?",
                    "Delete Zone",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The zone's string handles go with it, so those strings become unassigned; the redraw
            // removes its rectangle.
            mZones.Remove(zone);
            RefreshZoneList();
            RedrawAllBoundaries();
        }

        /// <summary>
        /// Validates the trimmed name, then writes name and offset to the selected zone; color is
        /// changed only through btnPickColor_Click.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            string newName = txtName.Text.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show("Zone name cannot be empty.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Check duplicate names
            if (mZones.Any(z => z != zone && z.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"A zone named \"{newName}\" already exists.", "Duplicate Name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            zone.Name = newName;
            zone.Offset = (double)nudOffset.Value;

            RefreshZoneList();
            RedrawAllBoundaries();
        }

        /// <summary>
        /// The picked RGB color is snapped to the nearest allowed ACI index, so the preview shows
        /// the palette color, not the exact pick; for example (200, 30, 30) becomes ACI 1, red.
        /// </summary>
        private void btnPickColor_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            using (var dlg = new ColorDialog())
            {
                dlg.Color = AciToColor(zone.ColorIndex);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    zone.ColorIndex = ColorToAci(dlg.Color);
                    pnlColorPreview.BackColor = AciToColor(zone.ColorIndex);
                    RefreshZoneList();
                    RedrawAllBoundaries();
                }
            }
        }

        /// <summary>
        /// Hides the dialog so the user can select in the drawing, then adds each qualifying
        /// polyline's handle to the selected zone; the finally block restores the dialog and
        /// reselects the zone even if selection is cancelled or throws.
        /// </summary>
        private void btnAssignStrings_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            // Hide the dialog temporarily so we can make selections in AutoCAD
            this.Hide();
            try
            {
                using (mDoc.LockDocument())
                {
                    // MessageForAdding starts with a newline so the prompt appears on its own
                    // command-line row.
                    var opts = new PromptSelectionOptions();
                    opts.MessageForAdding = $"\nSelect strings to assign to zone \"{zone.Name}\":";

                    string stringLayer = mDrawingProperties.Default.StringLayer;
                    TypedValue[] filterList;
                    if (!string.IsNullOrEmpty(stringLayer))
                    {
                        // The layer filter is a wildcard, so a StringLayer of "STR" also matches a
                        // layer such as "PV-STR-1".
                        filterList = new TypedValue[]
                        {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                            new TypedValue((int)DxfCode.LayerName, "*" + stringLayer + "*")
                        };
                    }
                    else
                    {
                        filterList = new TypedValue[]
                        {
                            new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                        };
                    }

                    var filter = new SelectionFilter(filterList);
                    var selRes = mEd.GetSelection(opts, filter);

                    // Cancelled or empty selections leave the zones unchanged.
                    if (selRes.Status == PromptStatus.OK && selRes.Value != null)
                    {
                        using (var tr = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in selRes.Value.GetObjectIds())
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent == null) continue;

                                // Handles are stored as upper-case hex, the form
                                // GetObjectIdFromHandle parses with NumberStyles.HexNumber.
                                string handle = ent.Handle.ToString().ToUpper();
                                var rb = ent.GetXDataForApplication("LEAF");
                                if (rb == null) continue;

                                var cableXData = new CableXData(rb);
                                // Only entities whose LEAF xdata parses as valid and marks a
                                // string are kept; other polylines in the selection are skipped.
                                if (!cableXData.mValid || cableXData.mWhich != AppConstants.String) continue;

                                // Same string cannot be assigned to more than one zone -> remove from all other zones first!
                                foreach (var z in mZones)
                                {
                                    // Removing from every zone, including the target, then adding
                                    // keeps each handle in at most one zone and never twice in the
                                    // same zone.
                                    z.StringHandles.Remove(handle);
                                }

                                if (!zone.StringHandles.Contains(handle))
                                {
                                    zone.StringHandles.Add(handle);
                                }
                            }
                            // Nothing is written to the database here; the transaction was used
                            // only to open entities for reading.
                            tr.Commit();
                        }
                    }
                }
            }
            finally
            {
                this.Show();
                // RefreshZoneList clears the selection, so the loop below finds the zone's row by
                // reference and reselects it to reload the detail panel.
                RefreshZoneList();
                RedrawAllBoundaries();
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

        /// <summary>
        /// Removes the handles selected in lstStrings from the zone, redraws, and reselects the
        /// zone because the refresh cleared the selection.
        /// </summary>
        private void btnUnassignStrings_Click(object sender, EventArgs e)
        {
            var zone = GetSelectedZone();
            if (zone == null) return;

            // The cast holds because UpdateDetailPanel fills lstStrings only with StringHandleItem
            // objects.
            var toRemove = lstStrings.SelectedItems.Cast<StringHandleItem>().ToList();
            if (toRemove.Count == 0)
            {
                MessageBox.Show("Select strings in the list to unassign.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            foreach (var item in toRemove)
            {
                zone.StringHandles.Remove(item.Handle);
            }

            RefreshZoneList();
            RedrawAllBoundaries();
            for (int i = 0; i < zoneListView.Items.Count; i++)
            {
                if (zoneListView.Items[i].Tag == zone)
                {
                    zoneListView.Items[i].Selected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// btnClose also has DialogResult OK, so the click closes the form and FormClosing calls
        /// SaveAndClose again; the mSaved flag makes that call a no-op.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            SaveAndClose();
        }

        private void ZoneHeightForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveAndClose();
        }

        /// <summary>
        /// Sets the flag before any work, stores the working list reference on the properties,
        /// saves, and erases the temporary boundaries while holding the document lock.
        /// </summary>
        private void SaveAndClose()
        {
            if (mSaved) return;
            mSaved = true;

            using (mDoc.LockDocument())
            {
                mDrawingProperties.Default.ElevationZones = mZones;
                mDrawingProperties.Save();

                // Clean up temporary graphics
                EraseAllBoundaries();
            }
        }

        #endregion

        #region Canvas Rendering

        /// <summary>
        /// For each zone with strings, collects the extents corners of every resolvable handle,
        /// draws a closed padded rectangle on the boundary layer in the zone color, and puts a
        /// label above its top-left corner; handles that no longer resolve are skipped, and a zone
        /// with none left draws nothing.
        /// </summary>
        private void DrawAllBoundaries()
        {
            using (mDoc.LockDocument())
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    // The layer is resolved and created inside the same transaction that appends
                    // the entities placed on it.
                    string layerToUse = DesignProfileManager.ResolveLayerName(mDb, BoundaryLayerName);
                    EnsureLayer(tr, layerToUse);

                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    foreach (var zone in mZones)
                    {
                        if (zone.StringHandles.Count == 0) continue;

                        List<Point3d> allPoints = new List<Point3d>();
                        foreach (var handle in zone.StringHandles)
                        {
                            var id = GetObjectIdFromHandle(tr, handle);
                            if (!id.IsNull)
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent != null)
                                {
                                    var ext = ent.GeometricExtents;
                                    allPoints.Add(ext.MinPoint);
                                    allPoints.Add(ext.MaxPoint);
                                }
                            }
                        }

                        if (allPoints.Count >= 2)
                        {
                            double minX = allPoints.Min(p => p.X);
                            double minY = allPoints.Min(p => p.Y);
                            double maxX = allPoints.Max(p => p.X);
                            double maxY = allPoints.Max(p => p.Y);

                            // Padding is 3% of the larger side, at least 1 drawing unit; extents
                            // from (0,0) to (200,50) give pad 6 and a rectangle from (-6,-6) to
                            // (206,56).
                            double pad = Math.Max(maxX - minX, maxY - minY) * 0.03; 
                            if (pad < 1.0) pad = 1.0;

                            // Draw Bounding Rectangle
                            var pline = new Polyline(4);
                            pline.AddVertexAt(0, new Point2d(minX - pad, minY - pad), 0, 0, 0);
                            pline.AddVertexAt(1, new Point2d(maxX + pad, minY - pad), 0, 0, 0);
                            pline.AddVertexAt(2, new Point2d(maxX + pad, maxY + pad), 0, 0, 0);
                            pline.AddVertexAt(3, new Point2d(minX - pad, maxY + pad), 0, 0, 0);
                            pline.Closed = true;
                            pline.Layer = layerToUse;
                            pline.ColorIndex = zone.ColorIndex;
                            pline.LineWeight = LineWeight.LineWeight050;

                            btr.AppendEntity(pline);
                            tr.AddNewlyCreatedDBObject(pline, true);
                            mBoundaryIds.Add(pline.ObjectId);

                            // Draw Text Label near the top-left corner
                            string label = string.Format("{0} (+{1:F1})", zone.Name, zone.Offset);
                            // With pad 6 the text sits at (-6, 59), half a pad above the
                            // rectangle, with height 9; an offset of 2.5 on "Zone 1" reads "Zone 1
                            // (+2.5)".
                            var txt = new DBText();
                            txt.Position = new Point3d(minX - pad, maxY + pad + (pad * 0.5), 0);
                            txt.TextString = label;
                            txt.Height = pad * 1.5;
                            txt.Layer = layerToUse;
                            txt.ColorIndex = zone.ColorIndex;

                            btr.AppendEntity(txt);
                            tr.AddNewlyCreatedDBObject(txt, true);
                            mBoundaryIds.Add(txt.ObjectId);
                        }
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Callers must hold the document lock, as SaveAndClose and RedrawAllBoundaries do; ids
        /// already erased are skipped, and the list is cleared so a later erase does nothing until
        /// new boundaries are drawn.
        /// </summary>
        private void EraseAllBoundaries()
        {
            if (mBoundaryIds.Count == 0) return;

            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (var id in mBoundaryIds)
                {
                    if (!id.IsNull && !id.IsErased)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent != null) ent.Erase();
                    }
                }
                tr.Commit();
            }
            mBoundaryIds.Clear();
        }

        /// <summary>
        /// Erases under its own lock before DrawAllBoundaries, which takes its own lock, so the two
        /// never overlap.
        /// </summary>
        private void RedrawAllBoundaries()
        {
            using (mDoc.LockDocument())
            {
                EraseAllBoundaries();
            }
            DrawAllBoundaries();
        }

        /// <summary>
        /// Opens the layer table for write only when the layer is missing, and adds a layer with
        /// default properties; the caller's transaction must be committed for the layer to persist.
        /// </summary>
        private void EnsureLayer(Transaction tr, string layerName)
        {
            var lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (!lt.Has(layerName))
            {
                lt.UpgradeOpen();
                var layer = new LayerTableRecord();
                layer.Name = layerName;
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
        }

        /// <summary>
        /// Parses the stored hex handle and asks the database for its id; a parse failure or an
        /// unknown handle both return ObjectId.Null.
        /// </summary>
        private ObjectId GetObjectIdFromHandle(Transaction tr, string handleStr)
        {
            try
            {
                long val = long.Parse(handleStr, NumberStyles.HexNumber);
                var handle = new Handle(val);
                if (mDb.TryGetObjectId(handle, out ObjectId id))
                {
                    return id;
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        #endregion

        #region Utility Helpers

        /// <summary>
        /// Builds the list text: circuit name plus handle when the LEAF xdata is valid, "(missing)"
        /// when the handle no longer resolves, and the bare handle otherwise or on any exception.
        /// </summary>
        private string GetStringLabel(string handle)
        {
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var id = GetObjectIdFromHandle(tr, handle);
                    if (id.IsNull) return $"[{handle}] (missing)";
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) return $"[{handle}] (missing)";
                    var rb = ent.GetXDataForApplication("LEAF");
                    if (rb != null)
                    {
                        var cx = new CableXData(rb);
                        if (cx.mValid) return $"{cx.mCircuit} [{handle}]";
                    }
                    tr.Commit();
                    return $"[{handle}]";
                }
            }
            catch
            {
                return $"[{handle}]";
            }
        }

        /// <summary>
        /// Maps the drawing's INSUNITS values for inches, feet, millimeters, centimeters and meters
        /// to short labels, and falls back to "units" for every other value.
        /// </summary>
        private string GetDrawingUnitsLabel()
        {
            try
            {
                int insunits = (int)mDb.Insunits;
                switch (insunits)
                {
                    case 1: return "in";
                    case 2: return "ft";
                    case 4: return "mm";
                    case 5: return "cm";
                    case 6: return "m";
                    default: return "units";
                }
            }
            catch
            {
                return "units";
            }
        }

        /// <summary>
        /// Approximate screen colors for the ACI indices used by zones; ACI 3 maps to Lime
        /// (0,255,0) rather than the darker .NET Green, and any other index becomes Gray.
        /// </summary>
        internal static Color AciToColor(int aci)
        {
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
                case 140: return Color.FromArgb(0, 127, 127); // Teal/DarkCyan
                case 200: return Color.FromArgb(127, 0, 127); // Dark Magenta
                case 210: return Color.FromArgb(127, 127, 0); // Dark Yellow
                default: return Color.Gray;
            }
        }

        /// <summary>
        /// Returns the allowed index whose color is closest by squared RGB distance; because the
        /// comparison is strict, ties keep the earlier index in the list.
        /// </summary>
        internal static int ColorToAci(Color color)
        {
            // Includes 7 (white), which ZoneColors never assigns but a user can pick.
            int[] allowed = new int[] { 1, 2, 3, 4, 5, 6, 7, 30, 140, 200, 210 };
            int best = 1;
            double minDistance = double.MaxValue;

            foreach (int aci in allowed)
            {
                Color c = AciToColor(aci);
                double dist = Math.Pow(c.R - color.R, 2) + Math.Pow(c.G - color.G, 2) + Math.Pow(c.B - color.B, 2);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    best = aci;
                }
            }
            return best;
        }

        #endregion

        /// <summary>
        /// The ListBox displays ToString, so the user sees the label while the handle stays
        /// available for unassigning.
        /// </summary>
        private class StringHandleItem
        {
            public string Handle { get; }
            private string mLabel;

            public StringHandleItem(string handle, string label)
            {
                Handle = handle;
                mLabel = label;
            }

            public override string ToString()
            {
                return mLabel;
            }
        }
    }
}
