/*
 * Lets the user edit the drawing's PV areas in a grid and write them back to the database on OK.
 * The constructor loads the stored areas as copies, and each grid row's Tag points at one of those
 * copies. Before any action changes the list, CommitGrid copies the typed cell values back into
 * the tagged objects, and RefreshGrid then rebuilds every row from Areas. Actions that need input
 * in the drawing hide the form while the editor prompts, then show it again and refresh. Cancel
 * closes without calling PvAreaStore.Save, so the stored areas stay as they were.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio.Pvcase
{
    public sealed class PvAreaManagerForm : Form
    {
        /// <summary>
        /// The database that areas are loaded from, saved to and checked against when a boundary is
        /// picked.
        /// </summary>
        private readonly Database _db;
        private readonly DataGridView _grid;
        /// <summary>
        /// Items for the preset combo column, compared case-insensitively. It grows whenever an
        /// area refers to a name that is not yet in the list.
        /// </summary>
        private readonly List<string> _presetNames;

        /// <summary>
        /// The working copies being edited. CommitGrid replaces this list with a new one in grid
        /// row order.
        /// </summary>
        public List<PvArea> Areas { get; private set; }

        public PvAreaManagerForm(Database db)
        {
            _db = db ?? throw new ArgumentNullException("db");
            // Each area is cloned, so edits only reach the database through PvAreaStore.Save in
            // SaveAndClose.
            Areas = PvAreaStore.Load(_db).Select(CloneArea).ToList();
            // Preset names must exist before BuildGrid, which fills the combo column from them.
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
            // Users cannot add or delete rows, so every row comes from Areas through RefreshGrid
            // and carries a PvArea Tag.
            var grid = new DataGridView
            {
                Name = "gridPvAreas",
                Location = new Point(12, 12),
                Size = new Size(680, 245),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window
            };

            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "Name", FillWeight = 28 });

            var presetColumn = new DataGridViewComboBoxColumn
            {
                Name = "colPreset",
                HeaderText = "Preset",
                FillWeight = 28,
                FlatStyle = FlatStyle.Flat
            };
            foreach (var name in _presetNames)
            {
                presetColumn.Items.Add(name);
            }
            grid.Columns.Add(presetColumn);

            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPitch", HeaderText = "Pitch", FillWeight = 14 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSubAreaId", HeaderText = "Sub-Area ID", FillWeight = 30 });
            // Shows the boundary handle only. It changes through Pick Boundary, and CommitGrid
            // never reads it back.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colBoundary",
                HeaderText = "Boundary",
                FillWeight = 18,
                ReadOnly = true
            });
            return grid;
        }

        private void BuildButtons()
        {
            // Placed relative to the client size at build time. The bottom anchor keeps it above
            // the OK and Cancel buttons when the form is resized.
            var actionPanel = new FlowLayoutPanel
            {
                Location = new Point(12, ClientSize.Height - 108),
                Size = new Size(680, 62),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                WrapContents = true
            };
            Controls.Add(actionPanel);

            AddActionButton(actionPanel, "Add Area", AddArea);
            AddActionButton(actionPanel, "Pick Boundary on Canvas", PickBoundary);
            AddActionButton(actionPanel, "Remove", RemoveArea);
            AddActionButton(actionPanel, "Bind to Preset", BindToActivePreset);
            AddActionButton(actionPanel, "Set Pitch", SetPitch);
            AddActionButton(actionPanel, "Edit Sub-Area Id", EditSubAreaId);

            var ok = new Button
            {
                Text = "OK",
                Size = new Size(92, 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(ClientSize.Width - 208, ClientSize.Height - 42)
            };
            // OK goes through SaveAndClose so the grid is committed and saved before the dialog
            // closes. Cancel only sets DialogResult, which closes the form without saving.
            ok.Click += (s, e) => SaveAndClose();
            Controls.Add(ok);

            var cancel = new Button
            {
                Text = "Cancel",
                Size = new Size(92, 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(ClientSize.Width - 108, ClientSize.Height - 42),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(cancel);

            CancelButton = cancel;
            AcceptButton = ok;
        }

        private static void AddActionButton(FlowLayoutPanel panel, string text, Action action)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 28,
                Margin = new Padding(0, 0, 8, 8)
            };
            // Each button calls the method captured for it, with no arguments.
            button.Click += (s, e) => action();
            panel.Controls.Add(button);
        }

        private void RefreshGrid()
        {
            // Resets the combo items before any rows are added, so each preset value written into
            // a row is already one of the column's items.
            EnsurePresetColumnItems();
            _grid.Rows.Clear();
            foreach (var area in Areas)
            {
                // A blank preset shows as the first known name, or "Default" if there is none. For
                // example, with names ["Fixed", "Tracker"] a null preset shows "Fixed", and
                // CommitGrid later writes "Fixed" into the area.
                var preset = string.IsNullOrWhiteSpace(area.FramePresetName)
                    ? (_presetNames.FirstOrDefault() ?? "Default")
                    : area.FramePresetName!;
                // A name that only this area uses is added to the list and the combo items, unless
                // it matches an existing name ignoring case.
                if (!_presetNames.Contains(preset, StringComparer.OrdinalIgnoreCase))
                {
                    _presetNames.Add(preset);
                    EnsurePresetColumnItems();
                }

                // Pitch shows "0" for zero or negative values, and otherwise up to three decimals
                // in invariant format: 1.23456 shows as "1.235".
                int rowIndex = _grid.Rows.Add(
                    area.Name ?? "",
                    preset,
                    area.PitchOverrideM > 0 ? area.PitchOverrideM.ToString("0.###", CultureInfo.InvariantCulture) : "0",
                    area.SubAreaId ?? "",
                    BoundaryHandle(area.BoundaryId));
                // The Tag links the row to the same PvArea instance, so CommitGrid and CurrentArea
                // both work on the object held in Areas.
                _grid.Rows[rowIndex].Tag = area;
            }
        }

        private void EnsurePresetColumnItems()
        {
            if (!(_grid.Columns["colPreset"] is DataGridViewComboBoxColumn presetColumn))
            {
                return;
            }
            presetColumn.Items.Clear();
            foreach (var name in _presetNames)
            {
                presetColumn.Items.Add(name);
            }
        }

        private void CommitGrid()
        {
            // Pushes any cell still being edited into its Value before the cells are read.
            _grid.EndEdit();
            var updated = new List<PvArea>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Rows without a PvArea Tag are dropped from the rebuilt list.
                if (row.Tag is not PvArea area)
                {
                    continue;
                }
                area.Name = Convert.ToString(row.Cells["colName"].Value);
                area.FramePresetName = Convert.ToString(row.Cells["colPreset"].Value);
                area.SubAreaId = Convert.ToString(row.Cells["colSubAreaId"].Value);
                // Text that does not parse gives 0, and negative numbers are clamped to 0.
                area.PitchOverrideM = ParseDouble(Convert.ToString(row.Cells["colPitch"].Value));
                updated.Add(area);
            }
            Areas = updated;
        }

        private void AddArea()
        {
            // Commit first, because RefreshGrid clears the rows and would otherwise lose any edits
            // typed in the grid.
            CommitGrid();
            // The default name uses the count after the add: with three areas the new one is "Area
            // 4".
            Areas.Add(new PvArea
            {
                Name = "Area " + (Areas.Count + 1).ToString(CultureInfo.InvariantCulture),
                FramePresetName = ActivePresetName()
            });
            RefreshGrid();
            if (_grid.Rows.Count > 0)
            {
                _grid.Rows[_grid.Rows.Count - 1].Selected = true;
            }
        }

        private void RemoveArea()
        {
            var area = CurrentArea();
            if (area == null)
            {
                return;
            }
            CommitGrid();
            // Removes by reference. This works because the object from the row Tag is the same
            // instance that CommitGrid placed in Areas.
            Areas.Remove(area);
            RefreshGrid();
        }

        private void BindToActivePreset()
        {
            var area = CurrentArea();
            if (area == null)
            {
                return;
            }
            // Overwrites the area's preset with the store's active preset, or "Default" if none
            // can be read.
            area.FramePresetName = ActivePresetName();
            if (!string.IsNullOrWhiteSpace(area.FramePresetName) && !_presetNames.Contains(area.FramePresetName!, StringComparer.OrdinalIgnoreCase))
            {
                _presetNames.Add(area.FramePresetName!);
            }
            RefreshGrid();
        }

        private void PickBoundary()
        {
            var area = CurrentArea();
            if (area == null)
            {
                return;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // The form is hidden so the user can pick in the drawing. The finally block brings it
            // back and refreshes even if the prompt is cancelled or throws.
            Hide();
            try
            {
                var options = new PromptEntityOptions("\nSelect PV area boundary polyline: ");
                options.SetRejectMessage("\nPlease select a closed LWPolyline.");
                // Only Polyline entities can be picked. Whether the polyline is closed is decided
                // by TryGetBoundaryBounds.
                options.AddAllowedClass(typeof(Polyline), false);
                var selected = doc.Editor.GetEntity(options);
                if (selected.Status != PromptStatus.OK)
                {
                    return;
                }

                // The boundary id and cached bounds change only when the check succeeds. Otherwise
                // the previous boundary stays.
                if (!PvAreaStore.TryGetBoundaryBounds(_db, selected.ObjectId, out var bounds))
                {
                    doc.Editor.WriteMessage("\nLEAFAREAS: selected polyline is not a closed boundary.");
                    return;
                }
                area.BoundaryId = selected.ObjectId;
                area.CachedBounds = bounds;
            }
            finally
            {
                Show();
                Activate();
                RefreshGrid();
            }
        }

        private void SetPitch()
        {
            var area = CurrentArea();
            if (area == null)
            {
                return;
            }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Hide();
            try
            {
                // The current pitch is shown as the default, clamped to at least 0 to match
                // AllowNegative. Only an OK result changes the value.
                var options = new PromptDoubleOptions($"\nPitch override in metres (0 = preset default) <{area.PitchOverrideM:0.###}>: ")
                {
                    AllowNegative = false,
                    AllowZero = true,
                    AllowNone = true,
                    DefaultValue = Math.Max(0, area.PitchOverrideM)
                };
                var result = doc.Editor.GetDouble(options);
                if (result.Status == PromptStatus.OK)
                {
                    area.PitchOverrideM = result.Value;
                }
            }
            finally
            {
                Show();
                Activate();
                RefreshGrid();
            }
        }

        private void EditSubAreaId()
        {
            var area = CurrentArea();
            if (area == null)
            {
                return;
            }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Hide();
            try
            {
                // Spaces are allowed in the id. Only an OK result replaces it, and an empty string
                // is accepted.
                var options = new PromptStringOptions($"\nSub-Area ID <{area.SubAreaId}>: ")
                {
                    AllowSpaces = true,
                    DefaultValue = area.SubAreaId ?? ""
                };
                var result = doc.Editor.GetString(options);
                if (result.Status == PromptStatus.OK)
                {
                    area.SubAreaId = result.StringResult;
                }
            }
            finally
            {
                Show();
                Activate();
                RefreshGrid();
            }
        }

        private void SaveAndClose()
        {
            // Commit first so text still typed in the grid is included in what is saved.
            CommitGrid();
            PvAreaStore.Save(_db, Areas);
            DialogResult = DialogResult.OK;
            Close();
        }

        private PvArea CurrentArea()
        {
            // Callers stop when this returns null.
            if (_grid.CurrentRow == null)
            {
                return null;
            }
            // Commits before handing the area to a caller, so grid edits are on the object before
            // the caller changes it and refreshes.
            CommitGrid();
            return _grid.CurrentRow.Tag as PvArea;
        }

        /// <summary>
        /// Copies ExclusionZoneIds into a new list, using an empty list when the source list is
        /// null.
        /// </summary>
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

        private static List<string> LoadPresetNames(IEnumerable<PvArea> areas)
        {
            var names = new List<string>();
            try
            {
                // Any failure reading presets from the store is ignored. Names from the areas and
                // the "Default" fallback still fill the list.
                names.AddRange(new FramePresetStore().List().Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
            }
            catch
            {
            }

            foreach (var name in areas.Select(a => a.FramePresetName))
            {
                if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name!, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name!);
                }
            }

            // The list always ends up with at least one name, so the combo column is never empty.
            if (names.Count == 0)
            {
                names.Add("Default");
            }
            return names;
        }

        private static string ActivePresetName()
        {
            try
            {
                // Falls back to "Default" when there is no active preset or reading it throws.
                return new FramePresetStore().GetActive()?.Name ?? "Default";
            }
            catch
            {
                return "Default";
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. "2,5" fails under the
        /// invariant culture but can parse as 2.5 under a comma-decimal culture. Null or
        /// unparseable text gives 0, and negative values are clamped to 0.
        /// </summary>
        private static double ParseDouble(string raw)
        {
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return Math.Max(0, value);
            }
            return double.TryParse(raw, out value) ? Math.Max(0, value) : 0;
        }

        /// <summary>
        /// Returns the upper-case handle text, or an empty string for a null or invalid id or when
        /// reading the handle throws.
        /// </summary>
        private static string BoundaryHandle(ObjectId id)
        {
            if (id == ObjectId.Null || !id.IsValid)
            {
                return "";
            }
            try
            {
                return id.Handle.ToString().ToUpperInvariant();
            }
            catch
            {
                return "";
            }
        }
    }
}
