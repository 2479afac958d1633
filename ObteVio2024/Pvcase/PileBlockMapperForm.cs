/*
 * Provides a WinForms dialog for mapping racking or tracker block sources in an AutoCAD drawing to
 * pile station templates. The constructor reads the stored mapping document, scans the drawing for
 * sources, builds the controls and fills the source list. Choosing a source loads its template
 * into the axis, margin, pile size and station editors. Every edit repaints a schematic preview
 * from the current grid rows. Saving writes the mapping back into the drawing and into the
 * template store, then updates that source's in-memory status. All lengths are in metres,
 * converted from drawing units through a meters-per-unit factor read once when the form is built.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Pvcase
{
    public sealed class PileBlockMapperForm : Form
    {
        /// <summary>
        /// Drawing that the mapping document is read from and written back to on each save.
        /// </summary>
        private readonly Database _db;
        /// <summary>
        /// Mapping document read once in the constructor; each save upserts into it and writes the
        /// whole document back.
        /// </summary>
        private readonly PileBlockMappingDocument _document;
        /// <summary>
        /// Detected sources in scan order; grid rows keep a reference to these objects in their
        /// Tag, so status changes made on save show up in both places.
        /// </summary>
        private readonly List<PileBlockSourceSummary> _sources;
        /// <summary>
        /// Drawing units to metres factor used by SourceLength; falls back to 1.0 when the active
        /// value can't be read.
        /// </summary>
        private readonly double _metersPerUnit;
        private DataGridView _gridSources;
        private DataGridView _gridStations;
        private Panel _preview;
        private ComboBox _cmbAxis;
        private CheckBox _chkReverse;
        private NumericUpDown _numPileCount;
        private TextBox _txtStartMargin;
        private TextBox _txtEndMargin;
        private TextBox _txtDiameter;
        private TextBox _txtReveal;
        private TextBox _txtEmbedment;
        private TextBox _txtMinLength;
        private TextBox _txtMaxLength;
        private Label _lblDetails;
        /// <summary>
        /// Source whose template is in the editors; null until a row with a Tag is selected, and
        /// most actions do nothing while it is null.
        /// </summary>
        private PileBlockSourceSummary _selectedSource;

        public int SourceCount
        {
            get { return _sources?.Count ?? 0; }
        }

        /// <summary>
        /// A source that has both a mapping and PVcase piling data counts here and in
        /// PvcaseSourceCount.
        /// </summary>
        public int MappedSourceCount
        {
            get { return _sources?.Count(s => s.HasMapping) ?? 0; }
        }

        public int PvcaseSourceCount
        {
            get { return _sources?.Count(s => s.HasPvcasePiling) ?? 0; }
        }

        /// <summary>
        /// Counts only sources with neither a saved mapping nor PVcase piling data.
        /// </summary>
        public int UnmappedSourceCount
        {
            get { return _sources?.Count(s => !s.HasMapping && !s.HasPvcasePiling) ?? 0; }
        }

        public PileBlockMapperForm(Database db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            try
            {
                // Any failure reading the active unit scale leaves lengths treated as metres.
                _metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
            }
            catch
            {
                _metersPerUnit = 1.0;
            }

            // The form opens and closes a progress window only when none is already active, so a
            // caller's progress window is not closed from here.
            bool ownsProgress = !ProgressHelper.IsActive;
            try
            {
                if (ownsProgress)
                    ProgressHelper.ShowDeterminate("LEAFPILEBLOCKMAP", "Scanning racking block sources", 1, false);
                // The document is read before detection because DetectSources takes it to decide
                // each source's mapping status.
                _document = PileBlockMappingStore.Read(db);
                _sources = PileBlockMappingStore.DetectSources(db, _document, ReportSourceScanProgress).ToList();
                ReportSourceScanProgress("Building pile mapper window...", 1, 1);
                // BuildUi must run before LoadSources, which writes into the grids and label it
                // creates.
                BuildUi();
                LoadSources();
                ReportSourceScanProgress("Pile mapper ready.", 1, 1);
            }
            finally
            {
                if (ownsProgress)
                    ProgressHelper.Close();
            }
        }

        /// <summary>
        /// Progress callback passed to DetectSources and reused by save. A blank detail becomes
        /// "Scanning..." and negative counts are clamped to 0. Pumping WinForms and AutoCAD
        /// messages keeps the UI responsive during long scans, and any exception is swallowed so a
        /// progress failure never stops the scan or save.
        /// </summary>
        private static void ReportSourceScanProgress(string detail, int current, int total)
        {
            try
            {
                ProgressHelper.UpdateProgress(
                    string.IsNullOrWhiteSpace(detail) ? "Scanning..." : detail,
                    Math.Max(0, current),
                    Math.Max(0, total));
                Application.DoEvents();
                AutoCadUiPump.Pump();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds every control with fixed pixel positions: the source list on the left, the
        /// preview and details in the middle, template settings in a right-hand column, and the
        /// station grid with action buttons below.
        /// </summary>
        private void BuildUi()
        {
            Text = "Racking Block Pile Mapper";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 620);

            _gridSources = new DataGridView
            {
                Location = new Point(12, 12),
                Size = new Size(335, 520),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _gridSources.Columns.Add("Name", "Source");
            _gridSources.Columns.Add("Kind", "Kind");
            _gridSources.Columns.Add("Count", "Count");
            _gridSources.Columns.Add("Status", "Status");
            // Selection changes reload the editors from the selected source.
            _gridSources.SelectionChanged += (s, e) => SelectCurrentSource();
            Controls.Add(_gridSources);

            _preview = new Panel
            {
                Location = new Point(360, 12),
                Size = new Size(360, 245),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _preview.Paint += PreviewPaint;
            Controls.Add(_preview);

            _lblDetails = new Label
            {
                Location = new Point(360, 270),
                Size = new Size(360, 58),
                AutoSize = false,
                ForeColor = Color.FromArgb(70, 70, 70)
            };
            Controls.Add(_lblDetails);

            // Settings labels sit at x 740 and their inputs at x 855, one row per 30 to 42 pixels.
            int right = 740;
            int y = 16;
            Controls.Add(Label("Axis:", right, y));
            _cmbAxis = new ComboBox { Location = new Point(right + 115, y - 3), Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbAxis.Items.AddRange(new object[] { "Local X", "Local Y" });
            _cmbAxis.SelectedIndex = 0;
            // Axis, reverse and station edits only repaint the preview; nothing is saved until a
            // save button is pressed.
            _cmbAxis.SelectedIndexChanged += (s, e) => _preview.Invalidate();
            Controls.Add(_cmbAxis);

            y += 34;
            _chkReverse = new CheckBox { Text = "Reverse start", Location = new Point(right + 115, y - 2), Width = 140 };
            _chkReverse.CheckedChanged += (s, e) => _preview.Invalidate();
            Controls.Add(_chkReverse);

            y += 34;
            Controls.Add(Label("Pile count:", right, y));
            _numPileCount = new NumericUpDown
            {
                Location = new Point(right + 115, y - 3),
                Width = 70,
                Minimum = 1,
                Maximum = 200,
                Value = 4
            };
            Controls.Add(_numPileCount);

            y += 34;
            Controls.Add(Label("Start margin (m):", right, y));
            _txtStartMargin = Box(right + 115, y - 3, "0");
            Controls.Add(_txtStartMargin);

            y += 34;
            Controls.Add(Label("End margin (m):", right, y));
            _txtEndMargin = Box(right + 115, y - 3, "0");
            Controls.Add(_txtEndMargin);

            y += 34;
            var btnEven = new Button { Text = "Evenly distribute", Location = new Point(right + 115, y - 4), Width = 135, Height = 27 };
            btnEven.Click += (s, e) => ApplyEvenDistribution();
            Controls.Add(btnEven);

            y += 42;
            Controls.Add(Label("Diameter (m):", right, y));
            _txtDiameter = Box(right + 115, y - 3, "");
            Controls.Add(_txtDiameter);

            y += 30;
            Controls.Add(Label("Reveal (m):", right, y));
            _txtReveal = Box(right + 115, y - 3, "");
            Controls.Add(_txtReveal);

            y += 30;
            Controls.Add(Label("Embedment (m):", right, y));
            _txtEmbedment = Box(right + 115, y - 3, "");
            Controls.Add(_txtEmbedment);

            y += 30;
            Controls.Add(Label("Min length (m):", right, y));
            _txtMinLength = Box(right + 115, y - 3, "");
            Controls.Add(_txtMinLength);

            y += 30;
            Controls.Add(Label("Max length (m):", right, y));
            _txtMaxLength = Box(right + 115, y - 3, "");
            Controls.Add(_txtMaxLength);

            // User-added rows leave a trailing placeholder row in Rows, which ReadStations skips.
            _gridStations = new DataGridView
            {
                Location = new Point(360, 340),
                Size = new Size(600, 155),
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _gridStations.Columns.Add("OffsetM", "Offset m");
            var kindCol = new DataGridViewComboBoxColumn
            {
                Name = "Kind",
                HeaderText = "Kind",
                FlatStyle = FlatStyle.Flat
            };
            // Kind choices are the enum names, which ReadStations parses back case-insensitively.
            kindCol.Items.AddRange(Enum.GetNames(typeof(PileStationKind)));
            _gridStations.Columns.Add(kindCol);
            _gridStations.Columns.Add("Label", "Label");
            _gridStations.Columns.Add("CrossAxisOffsetM", "Cross m");
            _gridStations.CellValueChanged += (s, e) => _preview.Invalidate();
            _gridStations.RowsRemoved += (s, e) => _preview.Invalidate();
            Controls.Add(_gridStations);

            var btnInfer = new Button { Text = "Infer from PVcase", Location = new Point(360, 510), Width = 130, Height = 30 };
            btnInfer.Click += (s, e) => InferFromPvcase();
            Controls.Add(btnInfer);

            var btnSave = new Button { Text = "Save mapping", Location = new Point(500, 510), Width = 120, Height = 30 };
            btnSave.Click += (s, e) => SaveCurrentMapping();
            Controls.Add(btnSave);

            var btnApplyAll = new Button { Text = "Apply to all matching", Location = new Point(630, 510), Width = 145, Height = 30 };
            btnApplyAll.Click += (s, e) => SaveCurrentMapping();
            Controls.Add(btnApplyAll);

            // Closing returns DialogResult.OK whether or not anything was saved.
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(850, 565), Width = 90, Height = 30 };
            Controls.Add(btnClose);

            // Pressing Enter saves the current mapping.
            AcceptButton = btnSave;
            CancelButton = btnClose;
        }

        /// <summary>
        /// Adds one row per detected source with the summary object in its Tag. SelectCurrentSource
        /// reads that Tag, so a row whose Tag is not yet set is skipped by its null check.
        /// </summary>
        private void LoadSources()
        {
            _gridSources.Rows.Clear();
            foreach (var source in _sources)
            {
                int row = _gridSources.Rows.Add(
                    source.DisplayName,
                    source.SourceKind,
                    source.InstanceCount.ToString(CultureInfo.InvariantCulture),
                    source.StatusText);
                _gridSources.Rows[row].Tag = source;
            }

            if (_gridSources.Rows.Count > 0)
                _gridSources.Rows[0].Selected = true;
            else
                _lblDetails.Text = "No racking/tracker block sources were detected.";
        }

        /// <summary>
        /// Chooses the template to show by priority: the saved mapping, then the PVcase template,
        /// then a default of four evenly spaced piles.
        /// </summary>
        private void SelectCurrentSource()
        {
            if (_gridSources.SelectedRows.Count == 0)
                return;
            _selectedSource = _gridSources.SelectedRows[0].Tag as PileBlockSourceSummary;
            if (_selectedSource == null)
                return;

            var template = _selectedSource.MappingTemplate?.Clone()
                ?? _selectedSource.PvcaseTemplate?.Clone()
                ?? DefaultTemplateForSource(_selectedSource);
            LoadTemplate(template);
            _lblDetails.Text = $"{_selectedSource.DisplayName}\r\n{_selectedSource.SourceKind}, " +
                $"{_selectedSource.InstanceCount} instance(s), {_selectedSource.TemplateSource}";
            _preview.Invalidate();
        }

        /// <summary>
        /// Default template: four piles over the source's Local X length with zero margins and no
        /// reverse. A null source gets the name "Mapped" and a length of 10 m.
        /// </summary>
        private PileTemplate DefaultTemplateForSource(PileBlockSourceSummary source)
        {
            double length = SourceLength(source, PileStationAxis.LocalX);
            return PileBlockMappingStore.BuildEvenStationTemplate(
                source?.BlockName ?? "Mapped", length, 4, 0, 0, PileStationAxis.LocalX, false);
        }

        /// <summary>
        /// Fills every editor from a template; a null template is replaced with a new empty one.
        /// </summary>
        private void LoadTemplate(PileTemplate template)
        {
            template = template ?? new PileTemplate();
            // The axis combo is set before stations are converted, so
            // SourceLength(_selectedSource) below measures along the template's own axis.
            _cmbAxis.SelectedIndex = template.StationAxis == PileStationAxis.LocalY ? 1 : 0;
            _chkReverse.Checked = template.ReverseStationStart;
            _txtDiameter.Text = FormatMaybe(template.PileDiameterM);
            _txtReveal.Text = FormatMaybe(template.PileRevealM);
            _txtEmbedment.Text = FormatMaybe(template.PileEmbedmentM);
            _txtMinLength.Text = FormatMaybe(template.MinPileLengthM);
            _txtMaxLength.Text = FormatMaybe(template.MaxPileLengthM);

            _gridStations.Rows.Clear();
            // Grid-mode templates are turned into axis stations spread over the source length so
            // both kinds edit the same way.
            var stations = template.PlacementMode == PilePlacementMode.AxisStations
                ? template.Stations
                : ConvertGridTemplateToStations(template, SourceLength(_selectedSource));
            stations = stations ?? new List<PileStation>();
            foreach (var station in stations.OrderBy(s => s.OffsetM))
            {
                int row = _gridStations.Rows.Add(
                    Format(station.OffsetM),
                    station.Kind.ToString(),
                    station.Label ?? "",
                    station.CrossAxisOffsetM != 0 ? Format(station.CrossAxisOffsetM) : "");
                _gridStations.Rows[row].Tag = station;
            }
            // Pile count follows the station count, clamped to the control's 1 to 200 range: 0
            // stations gives 1 and 250 gives 200.
            _numPileCount.Value = Math.Max(_numPileCount.Minimum, Math.Min(_numPileCount.Maximum, Math.Max(1, stations.Count)));
        }

        /// <summary>
        /// Builds an axis-station template from the editors; blank or unparsable boxes become 0.
        /// </summary>
        private PileTemplate ReadTemplateFromUi()
        {
            var template = new PileTemplate
            {
                Name = SafeTemplateName(_selectedSource),
                PlacementMode = PilePlacementMode.AxisStations,
                StationAxis = _cmbAxis.SelectedIndex == 1 ? PileStationAxis.LocalY : PileStationAxis.LocalX,
                ReverseStationStart = _chkReverse.Checked,
                PileDiameterM = ReadDouble(_txtDiameter.Text),
                PileRevealM = ReadDouble(_txtReveal.Text),
                PileEmbedmentM = ReadDouble(_txtEmbedment.Text),
                MinPileLengthM = ReadDouble(_txtMinLength.Text),
                MaxPileLengthM = ReadDouble(_txtMaxLength.Text),
                HorizontalPoleCount = Math.Max(1, _gridStations.Rows.Count - 1),
                VerticalPoleCount = 1,
                Stations = ReadStations()
            };
            // With no stations entered, the whole template is replaced by the default one, so
            // values typed in the size boxes are not carried over in that case.
            if (template.Stations.Count == 0)
                template = DefaultTemplateForSource(_selectedSource);
            // The final horizontal pole count always matches the station list actually returned.
            template.HorizontalPoleCount = Math.Max(1, template.Stations.Count);
            return template;
        }

        /// <summary>
        /// Reads grid rows into stations sorted by offset. Offsets below zero are clamped to 0, and
        /// a blank offset reads as 0.
        /// </summary>
        private List<PileStation> ReadStations()
        {
            var stations = new List<PileStation>();
            foreach (DataGridViewRow row in _gridStations.Rows)
            {
                if (row.IsNewRow)
                    continue;
                double offset = ReadDouble(row.Cells["OffsetM"].Value?.ToString());
                // An empty or unknown kind falls back to Bearing, so a blank combo cell never
                // blocks a save.
                if (!Enum.TryParse(row.Cells["Kind"].Value?.ToString(), true, out PileStationKind kind))
                    kind = PileStationKind.Bearing;
                stations.Add(new PileStation
                {
                    OffsetM = Math.Max(0, offset),
                    Kind = kind,
                    Label = row.Cells["Label"].Value?.ToString() ?? "",
                    CrossAxisOffsetM = ReadDouble(row.Cells["CrossAxisOffsetM"].Value?.ToString())
                });
            }
            return stations.OrderBy(s => s.OffsetM).ToList();
        }

        /// <summary>
        /// Regenerates stations from pile count, margins, axis and reverse over the selected
        /// source's length along the chosen axis, replacing any stations in the grid.
        /// </summary>
        private void ApplyEvenDistribution()
        {
            if (_selectedSource == null)
                return;
            var template = PileBlockMappingStore.BuildEvenStationTemplate(
                SafeTemplateName(_selectedSource),
                SourceLength(_selectedSource),
                (int)_numPileCount.Value,
                ReadDouble(_txtStartMargin.Text),
                ReadDouble(_txtEndMargin.Text),
                _cmbAxis.SelectedIndex == 1 ? PileStationAxis.LocalY : PileStationAxis.LocalX,
                _chkReverse.Checked);
            // The typed pile sizes are set on the built template so LoadTemplate refills those
            // boxes with the same values.
            template.PileDiameterM = ReadDouble(_txtDiameter.Text);
            template.PileRevealM = ReadDouble(_txtReveal.Text);
            template.PileEmbedmentM = ReadDouble(_txtEmbedment.Text);
            template.MinPileLengthM = ReadDouble(_txtMinLength.Text);
            template.MaxPileLengthM = ReadDouble(_txtMaxLength.Text);
            // LoadTemplate also resets the pile count box to the number of stations built.
            LoadTemplate(template);
            _preview.Invalidate();
        }

        /// <summary>
        /// Converts the source's PVcase grid template into Local X stations. The converted template
        /// has no reverse, so the axis and reverse controls reset to Local X and unchecked.
        /// </summary>
        private void InferFromPvcase()
        {
            if (_selectedSource?.PvcaseTemplate == null)
            {
                MessageBox.Show("This source does not have PVCasePiling XData.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            LoadTemplate(ConvertGridTemplateToStationTemplate(
                _selectedSource.PvcaseTemplate,
                SourceLength(_selectedSource, PileStationAxis.LocalX)));
            _preview.Invalidate();
        }

        /// <summary>
        /// Saves the editors as a user-override mapping keyed by the selected source's signature,
        /// with three progress steps.
        /// </summary>
        private void SaveCurrentMapping()
        {
            if (_selectedSource == null)
                return;
            bool ownsProgress = !ProgressHelper.IsActive;
            try
            {
                if (ownsProgress)
                    ProgressHelper.ShowDeterminate("LEAFPILEBLOCKMAP", "Saving pile mapping", 3, false);
                ReportSourceScanProgress("Preparing pile mapping...", 0, 3);

                var template = ReadTemplateFromUi();
                var mapping = new PileBlockMapping
                {
                    Signature = _selectedSource.Signature,
                    DisplayName = _selectedSource.DisplayName,
                    SourceKind = _selectedSource.SourceKind,
                    BlockName = _selectedSource.BlockName,
                    Layer = _selectedSource.Layer,
                    UserOverride = true,
                    Template = template
                };
                ReportSourceScanProgress("Writing pile mapping to drawing...", 1, 3);
                // The document is updated in memory first and then written to the drawing as a
                // whole.
                _document.Upsert(mapping);
                PileBlockMappingStore.Write(_db, _document);
                ReportSourceScanProgress("Saving pile template...", 2, 3);
                // A second copy of the template also goes to the template store.
                new PileTemplateStore().Save(template.Clone());
                ReportSourceScanProgress("Refreshing pile mapper status...", 3, 3);
                // The in-memory summary and its grid row are only marked mapped after every write
                // succeeds; an exception skips straight to the error message.
                _selectedSource.HasMapping = true;
                _selectedSource.MappingTemplate = template.Clone();
                _selectedSource.TemplateSource = "Saved mapping";
                if (_gridSources.SelectedRows.Count > 0)
                    _gridSources.SelectedRows[0].Cells["Status"].Value = "mapped";
                MessageBox.Show("Pile mapping saved for all matching sources.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save pile mapping: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (ownsProgress)
                    ProgressHelper.Close();
            }
        }

        /// <summary>
        /// Draws the block as a rectangle inset 40 px across and 38 px down, with a line for the
        /// chosen axis and a dot per station placed by its share of the source length.
        /// </summary>
        private void PreviewPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            if (_selectedSource == null)
                return;

            var rect = new RectangleF(40, 38, _preview.Width - 80, _preview.Height - 76);
            using (var pen = new Pen(Color.FromArgb(80, 100, 120), 2))
                e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);

            bool localY = _cmbAxis.SelectedIndex == 1;
            using (var axisPen = new Pen(Color.FromArgb(0, 120, 180), 2))
            {
                if (localY)
                    e.Graphics.DrawLine(axisPen, rect.Left + rect.Width / 2, rect.Top, rect.Left + rect.Width / 2, rect.Bottom);
                else
                    e.Graphics.DrawLine(axisPen, rect.Left, rect.Top + rect.Height / 2, rect.Right, rect.Top + rect.Height / 2);
            }

            var stations = ReadStations();
            // The length floor avoids dividing by zero when positioning dots.
            double length = Math.Max(1e-9, SourceLength(_selectedSource));
            foreach (var station in stations)
            {
                // Offsets are mapped to 0..1 along the axis. On a 360 px wide panel the rectangle
                // is 280 px wide, so an offset of 2.5 m on a 10 m block gives t 0.25 and x = 40 +
                // 70 = 110.
                double t = Math.Max(0, Math.Min(1, station.OffsetM / length));
                if (_chkReverse.Checked)
                    t = 1.0 - t;
                float x = localY ? rect.Left + rect.Width / 2 : rect.Left + (float)(rect.Width * t);
                // On Local Y, t runs from the bottom edge upward.
                float y = localY ? rect.Bottom - (float)(rect.Height * t) : rect.Top + rect.Height / 2;
                using (var brush = new SolidBrush(StationColor(station.Kind)))
                    e.Graphics.FillEllipse(brush, x - 5, y - 5, 10, 10);
            }
        }

        /// <summary>
        /// Bearing and any other unlisted kind draw in blue.
        /// </summary>
        private static Color StationColor(PileStationKind kind)
        {
            switch (kind)
            {
                case PileStationKind.Drive: return Color.Firebrick;
                case PileStationKind.End: return Color.DarkOrange;
                case PileStationKind.Joint: return Color.DarkGreen;
                default: return Color.RoyalBlue;
            }
        }

        /// <summary>
        /// Copies a PVcase grid template and rewrites it as Local X axis stations, keeping its name
        /// unless blank, when it becomes "PVcase inferred".
        /// </summary>
        private static PileTemplate ConvertGridTemplateToStationTemplate(PileTemplate source, double lengthM)
        {
            var template = source?.Clone() ?? new PileTemplate();
            template.Name = string.IsNullOrWhiteSpace(template.Name) ? "PVcase inferred" : template.Name;
            template.PlacementMode = PilePlacementMode.AxisStations;
            template.StationAxis = PileStationAxis.LocalX;
            template.ReverseStationStart = false;
            template.Stations = ConvertGridTemplateToStations(source, lengthM);
            template.HorizontalPoleCount = Math.Max(1, template.Stations.Count);
            template.VerticalPoleCount = 1;
            return template;
        }

        /// <summary>
        /// With no source the pole count defaults to 2. If there are exactly count + 1 distances,
        /// each station sits at the running total of the first i + 1 gaps, scaled so all positive
        /// gaps together span the length. Example: count 2, gaps 1, 3, 1, length 10: the sum is 5,
        /// so stations fall at 2 and 8.
        /// </summary>
        private static List<PileStation> ConvertGridTemplateToStations(PileTemplate source, double lengthM)
        {
            int count = Math.Max(1, source?.HorizontalPoleCount ?? 2);
            var result = new List<PileStation>(count);
            var distances = source?.HorizontalDistancesM;
            if (distances != null && distances.Count == count + 1)
            {
                // Negative gaps are left out of the sum and treated as 0 in the running total; if
                // no gap is positive, every station sits at 0.
                double sum = distances.Where(d => d > 0).Sum();
                double cursor = 0;
                for (int i = 0; i < count; i++)
                {
                    cursor += Math.Max(0, distances[i]);
                    result.Add(new PileStation
                    {
                        OffsetM = sum > 0 ? lengthM * cursor / sum : 0,
                        Kind = PileStationKind.Bearing,
                        Label = (i + 1).ToString(CultureInfo.InvariantCulture)
                    });
                }
                return result;
            }
            // Otherwise piles are centred in equal slots: count 4 over 10 m gives 1.25, 3.75, 6.25
            // and 8.75.
            for (int i = 0; i < count; i++)
            {
                result.Add(new PileStation
                {
                    OffsetM = lengthM * (i + 0.5) / count,
                    Kind = PileStationKind.Bearing,
                    Label = (i + 1).ToString(CultureInfo.InvariantCulture)
                });
            }
            return result;
        }

        private static Label Label(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), Width = 112, AutoSize = false };
        }

        private static TextBox Box(int x, int y, string text)
        {
            return new TextBox { Location = new Point(x, y), Width = 85, Text = text };
        }

        /// <summary>
        /// Name falls back from block name to display name to "Mapped". Any character that is
        /// invalid in a file name becomes '_', so "A/B" becomes "A_B".
        /// </summary>
        private static string SafeTemplateName(PileBlockSourceSummary source)
        {
            string name = source?.BlockName;
            if (string.IsNullOrWhiteSpace(name))
                name = source?.DisplayName;
            if (string.IsNullOrWhiteSpace(name))
                name = "Mapped";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        private double SourceLength(PileBlockSourceSummary source)
        {
            return SourceLength(source, SelectedAxis());
        }

        /// <summary>
        /// Returns the source extent in metres along an axis, or 10 for no source. A zero extent on
        /// the chosen axis falls back to the larger of width and height. The result is at least
        /// 0.001, so 5000 units at 0.001 m per unit gives 5.
        /// </summary>
        private double SourceLength(PileBlockSourceSummary source, PileStationAxis axis)
        {
            if (source == null)
                return 10;
            double metersPerUnit = _metersPerUnit > 1e-12 ? _metersPerUnit : 1.0;
            double units = axis == PileStationAxis.LocalY ? source.LocalHeight : source.LocalWidth;
            if (units <= 1e-9)
                units = Math.Max(source.LocalWidth, source.LocalHeight);
            return Math.Max(0.001, units * metersPerUnit);
        }

        private PileStationAxis SelectedAxis()
        {
            // The null check gives Local X if called before BuildUi has created the combo.
            return _cmbAxis != null && _cmbAxis.SelectedIndex == 1 ? PileStationAxis.LocalY : PileStationAxis.LocalX;
        }

        private static string Format(double value)
        {
            // Up to three decimals with a dot separator, for example 1.23456 shows as "1.235".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatMaybe(double value)
        {
            // Zero or negative values show blank, and ReadDouble turns blank back into 0.
            return value > 0 ? Format(value) : "";
        }

        /// <summary>
        /// Tries the invariant culture first, then the current one, so "1,5" parses as 1.5 where
        /// the current culture uses a comma decimal separator. Failures, NaN and infinities all
        /// read as 0.
        /// </summary>
        private static double ReadDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
            return 0;
        }
    }
}
