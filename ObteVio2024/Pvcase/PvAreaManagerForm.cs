/*
 * A dialog for editing the PV areas stored with one drawing database: each area has a name, a
 * frame preset, a pitch override, a sub-area id and a boundary polyline picked in the drawing. The
 * constructor loads the areas through PvAreaStore and clones them. Each area is shown on one grid
 * row, with the PvArea object kept in the row's Tag. Before changing anything, the actions copy
 * the typed cell values back into those objects with CommitGrid, either directly or through
 * CurrentArea. They then change the list or prompt in the AutoCAD editor, and finally rebuild
 * every row with RefreshGrid. Only the OK path (SaveAndClose) writes the list back through
 * PvAreaStore.Save; Cancel never does.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Newtonsoft.Json;

namespace ObteVio.Pvcase
{
    public sealed class PvAreaManagerForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The drawing the areas are loaded from in the constructor and saved to by SaveAndClose.
        /// </summary>
        private readonly Database _db;
        private readonly DataGridView _grid;
        /// <summary>
        /// The items of the Preset combo column. The list only grows: RefreshGrid and
        /// BindToActivePreset add any preset name an area uses that is not yet listed, compared
        /// case-insensitively.
        /// </summary>
        private readonly List<string> _presetNames;
        /// <summary>
        /// CommitGrid replaces this with a new list in grid row order. Callers should read it after
        /// the dialog closes, when it holds the committed and saved state.
        /// </summary>
        public List<PvArea> Areas { get; private set; }

        public PvAreaManagerForm(Database db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // The form edits these copies, so edits made before Cancel do not reach the loaded
            // objects. CloneArea also gives each copy its own ExclusionZoneIds list.
            Areas = PvAreaStore.Load(_db).Select(CloneArea).ToList();
            // This has to run before BuildGrid, because BuildGrid fills the combo column from
            // _presetNames.
            _presetNames = LoadPresetNames(Areas);

            Text = "Project Areas";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 420);
            MinimumSize = new Size(680, 380);
            FormBorderStyle = FormBorderStyle.Sizable;

            _grid = BuildGrid();
            Controls.Add(_grid);
            BuildButtons();
            RefreshGrid();
        }

        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                Name = "gridPvAreas",
                Location = new Point(12, 12),
                Size = new Size(680, 245),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.SystemColors.Window
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "Name", FillWeight = 28f });
            var presetColumn = new DataGridViewComboBoxColumn
            {
                Name = "colPreset",
                HeaderText = "Preset",
                FillWeight = 28f,
                FlatStyle = FlatStyle.Flat
            };
            foreach (string preset in _presetNames) presetColumn.Items.Add(preset);
            grid.Columns.Add(presetColumn);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPitch", HeaderText = "Pitch", FillWeight = 14f });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSubAreaId", HeaderText = "Sub-Area ID", FillWeight = 30f });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colBoundary", HeaderText = "Boundary", FillWeight = 18f, ReadOnly = true });
            return grid;
        }

        private void BuildButtons()
        {
            // The toolbar sits 108 px above the client bottom and is anchored to the bottom, so it
            // moves down as the form grows while the grid stretches above it.
            int y = ClientSize.Height - 108;
            var toolbar = new FlowLayoutPanel
            {
                Location = new Point(12, y),
                Size = new Size(680, 62),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };
            Controls.Add(toolbar);

            AddActionButton(toolbar, "Add Area", AddArea);
            AddActionButton(toolbar, "Pick Boundary on Canvas", PickBoundary);
            AddActionButton(toolbar, "Remove", RemoveArea);
            AddActionButton(toolbar, "Bind to Preset", BindToActivePreset);
            AddActionButton(toolbar, "Set Pitch", SetPitch);
            AddActionButton(toolbar, "Edit Sub-Area Id", EditSubAreaId);

            // OK and Cancel sit 208 px and 108 px from the right edge. Their spacing of 100 px
            // leaves an 8 px gap between the two 92 px buttons.
            var ok = new Button { Text = "OK", Size = new Size(92, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(ClientSize.Width - 208, ClientSize.Height - 42) };
            ok.Click += (s, e) => SaveAndClose();
            Controls.Add(ok);
            // Cancel only sets DialogResult.Cancel, so it closes the dialog without calling Save.
            var cancel = new Button { Text = "Cancel", Size = new Size(92, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(ClientSize.Width - 108, ClientSize.Height - 42), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            CancelButton = cancel;
            // Pressing Enter runs SaveAndClose through the OK button.
            AcceptButton = ok;
        }

        private static void AddActionButton(FlowLayoutPanel panel, string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 28, Margin = new Padding(0, 0, 8, 8) };
            b.Click += (s, e) => action();
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Rebuilds all rows from Areas. Any uncommitted cell edits are discarded, which is why
        /// callers run CommitGrid first.
        /// </summary>
        private void RefreshGrid()
        {
            EnsurePresetColumnItems();
            _grid.Rows.Clear();
            foreach (PvArea area in Areas)
            {
                // An area with a blank preset is shown with the first listed preset, or "Default".
                // The next CommitGrid stores that shown value into FramePresetName.
                string preset = !string.IsNullOrWhiteSpace(area.FramePresetName)
                    ? area.FramePresetName
                    : _presetNames.FirstOrDefault() ?? "Default";
                // A combo cell whose value is not among the column's Items makes the grid raise
                // DataError, so unknown names are added to the item list before the row is added.
                if (!_presetNames.Contains(preset, StringComparer.OrdinalIgnoreCase))
                {
                    _presetNames.Add(preset);
                    EnsurePresetColumnItems();
                }

                int row = _grid.Rows.Add(
                    area.Name ?? "",
                    preset,
                    area.PitchOverrideM > 0.0 ? area.PitchOverrideM.ToString("0.###", CultureInfo.InvariantCulture) : "0",
                    area.SubAreaId ?? "",
                    BoundaryHandle(area.BoundaryId));
                // The Tag is what CommitGrid and CurrentArea use to map a row back to its PvArea
                // object.
                _grid.Rows[row].Tag = area;
            }
        }

        private void EnsurePresetColumnItems()
        {
            var presetColumn = _grid.Columns["colPreset"] as DataGridViewComboBoxColumn;
            if (presetColumn == null) return;
            presetColumn.Items.Clear();
            foreach (string preset in _presetNames)
                presetColumn.Items.Add(preset);
        }

        /// <summary>
        /// EndEdit first pushes the value of a cell still being typed into the cell, so it is not
        /// lost. Rows without a PvArea Tag are dropped from the new list.
        /// </summary>
        private void CommitGrid()
        {
            _grid.EndEdit();
            var next = new List<PvArea>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var area = row.Tag as PvArea;
                if (area == null) continue;
                area.Name = Convert.ToString(row.Cells["colName"].Value);
                area.FramePresetName = Convert.ToString(row.Cells["colPreset"].Value);
                area.SubAreaId = Convert.ToString(row.Cells["colSubAreaId"].Value);
                // Blank, unparseable or negative pitch text becomes 0.
                area.PitchOverrideM = ParseDouble(Convert.ToString(row.Cells["colPitch"].Value));
                next.Add(area);
            }
            Areas = next;
        }

        private void AddArea()
        {
            CommitGrid();
            // The default name numbers from the list size: with two areas the new one is "Area 3".
            // The preset comes from the store's active preset.
            Areas.Add(new PvArea { Name = "Area " + (Areas.Count + 1).ToString(CultureInfo.InvariantCulture), FramePresetName = ActivePresetName() });
            RefreshGrid();
            // Selects the new area, which the rebuild places in the last row.
            if (_grid.Rows.Count > 0) _grid.Rows[_grid.Rows.Count - 1].Selected = true;
        }

        private void RemoveArea()
        {
            // CurrentArea has already committed the grid. The second CommitGrid only rebuilds
            // Areas, and the area is then removed from it by reference.
            PvArea area = CurrentArea();
            if (area == null) return;
            CommitGrid();
            Areas.Remove(area);
            RefreshGrid();
        }

        private void BindToActivePreset()
        {
            PvArea area = CurrentArea();
            if (area == null) return;
            area.FramePresetName = ActivePresetName();
            if (!string.IsNullOrWhiteSpace(area.FramePresetName) && !_presetNames.Contains(area.FramePresetName, StringComparer.OrdinalIgnoreCase))
                _presetNames.Add(area.FramePresetName);
            RefreshGrid();
        }

        private void PickBoundary()
        {
            PvArea area = CurrentArea();
            if (area == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Hides the modal form so the user can pick in the drawing. Disposing the interaction
            // in finally restores the form even when the prompt is cancelled or throws.
            EditorUserInteraction interaction = doc.Editor.StartUserInteraction(this);
            try
            {
                var options = new PromptEntityOptions("\nSelect PV area boundary polyline: ");
                options.SetRejectMessage("\nPlease select a closed LWPolyline.");
                // Restricts the pick to Polyline entities; any other pick gets the reject message
                // and is asked again.
                options.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult selected = doc.Editor.GetEntity(options);
                if (selected.Status != PromptStatus.OK) return;
                Aabb2d bounds;
                // On failure the area keeps its previous boundary and bounds, and only a message
                // is written.
                if (!PvAreaStore.TryGetBoundaryBounds(_db, selected.ObjectId, out bounds))
                {
                    doc.Editor.WriteMessage("\nLEAFAREAS: selected polyline is not a closed boundary.");
                    return;
                }
                area.BoundaryId = selected.ObjectId;
                // The bounds returned by the store are cached on the area together with the id.
                area.CachedBounds = bounds;
            }
            finally
            {
                interaction.Dispose();
                // Activate brings the form back to the front. RefreshGrid then shows the new
                // boundary handle.
                Activate();
                RefreshGrid();
            }
        }

        private void SetPitch()
        {
            PvArea area = CurrentArea();
            if (area == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            EditorUserInteraction interaction = doc.Editor.StartUserInteraction(this);
            try
            {
                var options = new PromptDoubleOptions($"\nPitch override in metres (0 = preset default) <{area.PitchOverrideM:0.###}>: ")
                {
                    AllowNegative = false,
                    AllowZero = true,
                    AllowNone = true,
                    DefaultValue = Math.Max(0.0, area.PitchOverrideM)
                };
                PromptDoubleResult value = doc.Editor.GetDouble(options);
                if (value.Status == PromptStatus.OK)
                    area.PitchOverrideM = value.Value;
            }
            finally
            {
                interaction.Dispose();
                Activate();
                RefreshGrid();
            }
        }

        private void EditSubAreaId()
        {
            PvArea area = CurrentArea();
            if (area == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            EditorUserInteraction interaction = doc.Editor.StartUserInteraction(this);
            try
            {
                var options = new PromptStringOptions("\nSub-Area ID <" + area.SubAreaId + ">: ")
                {
                    AllowSpaces = true,
                    DefaultValue = area.SubAreaId ?? "",
                    UseDefaultValue = true
                };
                PromptResult value = doc.Editor.GetString(options);
                if (value.Status == PromptStatus.OK)
                    area.SubAreaId = value.StringResult;
            }
            finally
            {
                interaction.Dispose();
                Activate();
                RefreshGrid();
            }
        }

        private void SaveAndClose()
        {
            CommitGrid();
            PvAreaStore.Save(_db, Areas);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// This returns null when no row is current, and in that case no commit happens. It commits
        /// before reading the Tag, so the caller's later RefreshGrid keeps the user's typed edits.
        /// </summary>
        private PvArea CurrentArea()
        {
            if (_grid.CurrentRow == null) return null;
            CommitGrid();
            return _grid.CurrentRow.Tag as PvArea;
        }

        private static PvArea CloneArea(PvArea area)
        {
            return new PvArea
            {
                Name = area.Name,
                SubAreaId = area.SubAreaId,
                BoundaryId = area.BoundaryId,
                FramePresetName = area.FramePresetName,
                PitchOverrideM = area.PitchOverrideM,
                CachedBounds = area.CachedBounds,
                ExclusionZoneIds = new List<ObjectId>(area.ExclusionZoneIds ?? new List<ObjectId>())
            };
        }

        /// <summary>
        /// Store names come first; if the store throws, its names are skipped. Then each area's
        /// preset is added when not already listed, compared case-insensitively. For example, store
        /// ["A"] with areas using "a" and "B" gives ["A","B"]. An empty result becomes ["Default"].
        /// </summary>
        private static List<string> LoadPresetNames(IEnumerable<PvArea> areas)
        {
            var names = new List<string>();
            try
            {
                names.AddRange(new FramePresetStore().List().Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
            }
            catch { }
            foreach (string name in areas.Select(a => a.FramePresetName))
            {
                if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            }
            if (names.Count == 0) names.Add("Default");
            return names;
        }

        private static string ActivePresetName()
        {
            // Both a null active preset and any exception from the store fall back to "Default".
            try { return new FramePresetStore().GetActive()?.Name ?? "Default"; }
            catch { return "Default"; }
        }

        private static double ParseDouble(string raw)
        {
            double value;
            // The invariant culture is tried first, so "2.5" works in any culture. The current
            // culture is tried next, so "2,5" works where comma is the decimal mark. Negatives are
            // clamped, so "-1" gives 0, and text that parses in neither culture gives 0.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return Math.Max(0.0, value);
            if (double.TryParse(raw, out value)) return Math.Max(0.0, value);
            return 0.0;
        }

        private static string BoundaryHandle(ObjectId id)
        {
            // A null or invalid id shows as an empty Boundary cell, and so does an exception
            // thrown while reading the handle.
            if (id == ObjectId.Null || !id.IsValid) return "";
            try { return id.Handle.ToString().ToUpperInvariant(); }
            catch { return ""; }
        }
    }
}
