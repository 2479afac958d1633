/*
 * Lets the user assign measured pile stations to each detected racking or tracker block source in
 * an AutoCAD drawing and store them as mappings in that drawing. The constructor reads the stored
 * mapping document, scans sources with progress reporting, then builds the window and fills the
 * source grid. Selecting a source loads its saved mapping, its PVcase-derived template or an
 * evenly spaced default into the editing controls, and the preview panel repaints from the
 * stations grid. Saving reads the controls back into a template, upserts it into the shared
 * mapping document, writes that document to the drawing, stores a copy through PileTemplateStore
 * and updates the in-memory summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Pvcase
{
    public sealed class PileBlockMapperForm : Form
    {
        private readonly Database _db;
        private readonly PileBlockMappingDocument _document;
        /// <summary>
        /// Summaries from the constructor scan; each grid row's Tag points at one of these objects.
        /// </summary>
        private readonly List<PileBlockSourceSummary> _sources;
        /// <summary>
        /// Drawing-unit to metre factor used by SourceLength; stays 1.0 if the lookup throws.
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
        /// Source whose template is in the editing controls; null until a row is selected, and
        /// every action returns early while it is null.
        /// </summary>
        private PileBlockSourceSummary _selectedSource;

        public int SourceCount => _sources?.Count ?? 0;
        public int MappedSourceCount => _sources?.Count(s => s.HasMapping) ?? 0;
        public int PvcaseSourceCount => _sources?.Count(s => s.HasPvcasePiling) ?? 0;
        /// <summary>
        /// Counts only sources with neither a saved mapping nor PVcase piling data, so the three
        /// counters can overlap.
        /// </summary>
        public int UnmappedSourceCount => _sources?.Count(s => !s.HasMapping && !s.HasPvcasePiling) ?? 0;

        public PileBlockMapperForm(Database db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            try
            {
                // Any failure here, not just a specific exception type, leaves the scale at one
                // metre per unit.
                _metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
            }
            catch
            {
                _metersPerUnit = 1.0;
            }
            // Only opens and later closes the progress window when no caller already has one, so
            // an outer progress session is left open for its owner.
            bool ownsProgress = !ProgressHelper.IsActive;
            try
            {
                if (ownsProgress)
                    ProgressHelper.ShowDeterminate("LEAFPILEBLOCKMAP", "Scanning racking block sources", 1, false);

                // The mapping document is read first because DetectSources takes it in to judge
                // each source; the UI is built before LoadSources because that fills _gridSources.
                _document = PileBlockMappingStore.Read(db);
                _sources = PileBlockMappingStore.DetectSources(db, _document, ReportSourceScanProgress).ToList();
                ReportSourceScanProgress("Building pile mapper window...", 1, 1);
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
        /// Clamps negative counts to zero and pumps both WinForms and AutoCAD messages so the
        /// progress display repaints during long scans; any exception is swallowed so reporting
        /// can't abort the scan or save.
        /// </summary>
        private static void ReportSourceScanProgress(string detail, int current, int total)
        {
            try
            {
                ProgressHelper.UpdateProgress(string.IsNullOrWhiteSpace(detail) ? "Scanning..." : detail, Math.Max(0, current), Math.Max(0, total));
                Application.DoEvents();
                AutoCadUiPump.Pump();
            }
            catch { }
        }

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
            // Every selection change reloads the editing controls from the newly chosen source,
            // discarding unsaved edits.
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

            int x = 740, y = 16;
            Controls.Add(Label("Axis:", x, y));
            _cmbAxis = new ComboBox
            {
                Location = new Point(x + 115, y - 3),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbAxis.Items.AddRange(new object[] { "Local X", "Local Y" });
            _cmbAxis.SelectedIndex = 0;
            // Axis and reverse changes only repaint; the stations grid keeps its offsets, so the
            // preview reinterprets the same numbers along the other side.
            _cmbAxis.SelectedIndexChanged += (s, e) => _preview.Invalidate();
            Controls.Add(_cmbAxis);

            y += 34;
            _chkReverse = new CheckBox
            {
                Text = "Reverse start",
                Location = new Point(x + 115, y - 2),
                Width = 140
            };
            _chkReverse.CheckedChanged += (s, e) => _preview.Invalidate();
            Controls.Add(_chkReverse);

            y += 34;
            Controls.Add(Label("Pile count:", x, y));
            _numPileCount = new NumericUpDown
            {
                Location = new Point(x + 115, y - 3),
                Width = 70,
                Minimum = 1,
                Maximum = 200,
                Value = 4
            };
            Controls.Add(_numPileCount);

            y += 34;
            Controls.Add(Label("Start margin (m):", x, y));
            // Start and end margins are only read by ApplyEvenDistribution and are never loaded
            // from or saved into a template.
            _txtStartMargin = Box(x + 115, y - 3, "0");
            Controls.Add(_txtStartMargin);

            y += 34;
            Controls.Add(Label("End margin (m):", x, y));
            _txtEndMargin = Box(x + 115, y - 3, "0");
            Controls.Add(_txtEndMargin);

            y += 34;
            var btnEven = new Button
            {
                Text = "Evenly distribute",
                Location = new Point(x + 115, y - 4),
                Width = 135,
                Height = 27
            };
            btnEven.Click += (s, e) => ApplyEvenDistribution();
            Controls.Add(btnEven);

            y += 42;
            Controls.Add(Label("Diameter (m):", x, y));
            // Dimension boxes start empty; empty text reads back as 0 and FormatMaybe shows zero
            // or negative values as empty, so "unset" survives a load/save round trip.
            _txtDiameter = Box(x + 115, y - 3, "");
            Controls.Add(_txtDiameter);

            y += 30;
            Controls.Add(Label("Reveal (m):", x, y));
            _txtReveal = Box(x + 115, y - 3, "");
            Controls.Add(_txtReveal);

            y += 30;
            Controls.Add(Label("Embedment (m):", x, y));
            _txtEmbedment = Box(x + 115, y - 3, "");
            Controls.Add(_txtEmbedment);

            y += 30;
            Controls.Add(Label("Min length (m):", x, y));
            _txtMinLength = Box(x + 115, y - 3, "");
            Controls.Add(_txtMinLength);

            y += 30;
            Controls.Add(Label("Max length (m):", x, y));
            _txtMaxLength = Box(x + 115, y - 3, "");
            Controls.Add(_txtMaxLength);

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
            var colKind = new DataGridViewComboBoxColumn
            {
                Name = "Kind",
                HeaderText = "Kind",
                FlatStyle = FlatStyle.Flat
            };
            // Kind choices are the enum names, which ReadStations parses back case-insensitively.
            colKind.Items.AddRange(Enum.GetNames(typeof(PileStationKind)));
            _gridStations.Columns.Add(colKind);
            _gridStations.Columns.Add("Label", "Label");
            _gridStations.Columns.Add("CrossAxisOffsetM", "Cross m");
            // Any cell edit or row removal repaints the preview, which rereads all stations from
            // the grid.
            _gridStations.CellValueChanged += (s, e) => _preview.Invalidate();
            _gridStations.RowsRemoved += (s, e) => _preview.Invalidate();
            Controls.Add(_gridStations);

            var btnInfer = new Button
            {
                Text = "Infer from PVcase",
                Location = new Point(360, 510),
                Width = 130,
                Height = 30
            };
            btnInfer.Click += (s, e) => InferFromPvcase();
            Controls.Add(btnInfer);

            var btnSave = new Button
            {
                Text = "Save mapping",
                Location = new Point(500, 510),
                Width = 120,
                Height = 30
            };
            btnSave.Click += (s, e) => SaveCurrentMapping();
            Controls.Add(btnSave);

            var btnApplyAll = new Button
            {
                Text = "Apply to all matching",
                Location = new Point(630, 510),
                Width = 145,
                Height = 30
            };
            // Bound to the same handler as Save mapping.
            btnApplyAll.Click += (s, e) => SaveCurrentMapping();
            Controls.Add(btnApplyAll);

            var btnClose = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                Location = new Point(850, 565),
                Width = 90,
                Height = 30
            };
            Controls.Add(btnClose);
            // Enter triggers Save mapping and Escape closes with the OK result.
            AcceptButton = btnSave;
            CancelButton = btnClose;
        }

        private void LoadSources()
        {
            _gridSources.Rows.Clear();
            foreach (PileBlockSourceSummary source in _sources)
            {
                int idx = _gridSources.Rows.Add(
                    source.DisplayName,
                    source.SourceKind,
                    source.InstanceCount.ToString(CultureInfo.InvariantCulture),
                    source.StatusText);
                // The summary is kept on the row so SelectCurrentSource can recover it from the
                // selection.
                _gridSources.Rows[idx].Tag = source;
            }

            // Marks the first row selected; with no rows, the details label explains that nothing
            // was detected.
            if (_gridSources.Rows.Count > 0)
                _gridSources.Rows[0].Selected = true;
            else
                _lblDetails.Text = "No racking/tracker block sources were detected.";
        }

        private void SelectCurrentSource()
        {
            if (_gridSources.SelectedRows.Count == 0)
                return;
            _selectedSource = _gridSources.SelectedRows[0].Tag as PileBlockSourceSummary;
            if (_selectedSource == null)
                return;

            // Precedence is saved mapping, then PVcase template, then an evenly spaced default of
            // four stations along local X.
            PileTemplate template = _selectedSource.MappingTemplate?.Clone()
                                  ?? _selectedSource.PvcaseTemplate?.Clone()
                                  ?? DefaultTemplateForSource(_selectedSource);
            LoadTemplate(template);
            _lblDetails.Text =
                _selectedSource.DisplayName + Environment.NewLine +
                $"{_selectedSource.SourceKind}, {_selectedSource.InstanceCount} instance(s), " +
                _selectedSource.TemplateSource;
            _preview.Invalidate();
        }

        /// <summary>
        /// Uses the local X length regardless of the axis combo, with zero margins and no reversal.
        /// </summary>
        private PileTemplate DefaultTemplateForSource(PileBlockSourceSummary source)
        {
            double length = SourceLength(source, PileStationAxis.LocalX);
            return PileBlockMappingStore.BuildEvenStationTemplate(
                source?.BlockName ?? "Mapped",
                length,
                4,
                0.0,
                0.0,
                PileStationAxis.LocalX,
                false);
        }

        private void LoadTemplate(PileTemplate template)
        {
            template = template ?? new PileTemplate();
            // Any axis other than LocalY maps to the first combo entry, Local X.
            _cmbAxis.SelectedIndex = template.StationAxis == PileStationAxis.LocalY ? 1 : 0;
            _chkReverse.Checked = template.ReverseStationStart;
            _txtDiameter.Text = FormatMaybe(template.PileDiameterM);
            _txtReveal.Text = FormatMaybe(template.PileRevealM);
            _txtEmbedment.Text = FormatMaybe(template.PileEmbedmentM);
            _txtMinLength.Text = FormatMaybe(template.MinPileLengthM);
            _txtMaxLength.Text = FormatMaybe(template.MaxPileLengthM);

            _gridStations.Rows.Clear();
            // Templates not in measured-station mode are shown as stations derived from their grid
            // data and the current source length along the selected axis.
            List<PileStation> stations = template.PlacementMode == PilePlacementMode.MeasuredStations
                ? template.Stations ?? new List<PileStation>()
                : ConvertGridTemplateToStations(template, SourceLength(_selectedSource));
            foreach (PileStation s in stations.OrderBy(s => s.OffsetM))
            {
                int idx = _gridStations.Rows.Add(
                    Format(s.OffsetM),
                    s.Kind.ToString(),
                    s.Label ?? "",
                    FormatMaybe(s.CrossAxisOffsetM));
                _gridStations.Rows[idx].Tag = s;
            }
            // Pile count follows the number of loaded stations, clamped to the control range 1 to
            // 200; an empty list shows 1.
            _numPileCount.Value = Math.Max(_numPileCount.Minimum, Math.Min(_numPileCount.Maximum, Math.Max(1, stations.Count)));
        }

        private PileTemplate ReadTemplateFromUi()
        {
            // Always produces a measured-stations template; the grid is the sole source of station
            // positions.
            PileTemplate template = new PileTemplate
            {
                Name = SafeTemplateName(_selectedSource),
                PlacementMode = PilePlacementMode.MeasuredStations,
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
            // With no station rows the whole template is replaced by the default even template, so
            // the typed axis, reverse flag and pile dimensions are not carried into that case.
            if (template.Stations.Count == 0)
                template = DefaultTemplateForSource(_selectedSource);
            // Pole count is set from the final station list so it matches whatever template is
            // returned.
            template.HorizontalPoleCount = Math.Max(1, template.Stations.Count);
            return template;
        }

        private List<PileStation> ReadStations()
        {
            List<PileStation> stations = new List<PileStation>();
            foreach (DataGridViewRow row in _gridStations.Rows)
            {
                // Skips the empty placeholder row that AllowUserToAddRows adds at the bottom.
                if (row.IsNewRow)
                    continue;
                // Unparsable or empty offsets read as 0 and negative ones are clamped to 0, so
                // such rows collect at the start after sorting.
                double offset = ReadDouble(row.Cells["OffsetM"].Value?.ToString());
                // An empty or unknown kind falls back to Support.
                if (!Enum.TryParse(row.Cells["Kind"].Value?.ToString(), true, out PileStationKind kind))
                    kind = PileStationKind.Support;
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

        private void ApplyEvenDistribution()
        {
            if (_selectedSource == null)
                return;
            // Generation uses the current axis, reverse flag, pile count and margins, all read
            // from the controls at click time.
            PileTemplate template = PileBlockMappingStore.BuildEvenStationTemplate(
                SafeTemplateName(_selectedSource),
                SourceLength(_selectedSource),
                (int)_numPileCount.Value,
                ReadDouble(_txtStartMargin.Text),
                ReadDouble(_txtEndMargin.Text),
                _cmbAxis.SelectedIndex == 1 ? PileStationAxis.LocalY : PileStationAxis.LocalX,
                _chkReverse.Checked);
            // The typed dimensions are copied onto the generated template so LoadTemplate puts
            // them back into the boxes it is about to overwrite.
            template.PileDiameterM = ReadDouble(_txtDiameter.Text);
            template.PileRevealM = ReadDouble(_txtReveal.Text);
            template.PileEmbedmentM = ReadDouble(_txtEmbedment.Text);
            template.MinPileLengthM = ReadDouble(_txtMinLength.Text);
            template.MaxPileLengthM = ReadDouble(_txtMaxLength.Text);
            LoadTemplate(template);
            _preview.Invalidate();
        }

        private void InferFromPvcase()
        {
            // Only sources with PVcase piling data have a template to infer from; the others get a
            // message and the controls are left unchanged.
            if (_selectedSource?.PvcaseTemplate == null)
            {
                MessageBox.Show(
                    "This source does not have PVCasePiling XData.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Length is taken along local X because the converted template is forced onto the
            // LocalX axis.
            LoadTemplate(ConvertGridTemplateToStationTemplate(_selectedSource.PvcaseTemplate, SourceLength(_selectedSource, PileStationAxis.LocalX)));
            _preview.Invalidate();
        }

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
                // The template is read before anything is written, so a failure while reading the
                // UI leaves the drawing and store untouched.
                PileTemplate template = ReadTemplateFromUi();
                PileBlockMapping mapping = new PileBlockMapping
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
                // The in-memory document is updated first and then the whole document is written
                // to the drawing database.
                _document.Upsert(mapping);
                PileBlockMappingStore.Write(_db, _document);
                ReportSourceScanProgress("Saving pile template...", 2, 3);
                new PileTemplateStore().Save(template.Clone());

                ReportSourceScanProgress("Refreshing pile mapper status...", 3, 3);
                // Refreshing the summary means reselecting this source later loads the saved
                // template rather than the PVcase or default one.
                _selectedSource.HasMapping = true;
                _selectedSource.MappingTemplate = template.Clone();
                _selectedSource.TemplateSource = "Saved mapping";
                if (_gridSources.SelectedRows.Count > 0)
                    _gridSources.SelectedRows[0].Cells["Status"].Value = "mapped";

                MessageBox.Show(
                    "Pile mapping saved for all matching sources.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not save pile mapping: " + ex.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                if (ownsProgress)
                    ProgressHelper.Close();
            }
        }

        private void PreviewPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            if (_selectedSource == null)
                return;
            // Leaves a 40 px horizontal and 38 px vertical margin inside the panel around the
            // block outline.
            RectangleF rect = new RectangleF(40, 38, _preview.Width - 80, _preview.Height - 76);
            using (Pen border = new Pen(Color.FromArgb(80, 100, 120), 2f))
                e.Graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);

            bool useY = _cmbAxis.SelectedIndex == 1;
            using (Pen axisPen = new Pen(Color.FromArgb(0, 120, 180), 2f))
            {
                if (useY)
                    e.Graphics.DrawLine(axisPen, rect.Left + rect.Width / 2f, rect.Top, rect.Left + rect.Width / 2f, rect.Bottom);
                else
                    e.Graphics.DrawLine(axisPen, rect.Left, rect.Top + rect.Height / 2f, rect.Right, rect.Top + rect.Height / 2f);
            }

            List<PileStation> stations = ReadStations();
            // The floor avoids division by zero; SourceLength already returns at least 0.001.
            double length = Math.Max(1e-9, SourceLength(_selectedSource));
            foreach (PileStation s in stations)
            {
                // Offset is normalised to 0..1 of the source length and clamped, so stations
                // beyond the length are drawn on the edge; for example offset 3 on a 12 m source
                // gives t = 0.25.
                double t = Math.Max(0.0, Math.Min(1.0, s.OffsetM / length));
                if (_chkReverse.Checked)
                    t = 1.0 - t;
                float x = useY ? rect.Left + rect.Width / 2f : rect.Left + (float)(rect.Width * t);
                // Along X, t runs left to right; along Y, it runs bottom to top, so t = 0.25 sits
                // a quarter of the way up.
                float y = useY ? rect.Bottom - (float)(rect.Height * t) : rect.Top + rect.Height / 2f;
                using (SolidBrush brush = new SolidBrush(StationColor(s.Kind)))
                    e.Graphics.FillEllipse(brush, x - 5, y - 5, 10, 10);
            }
        }

        /// <summary>
        /// Kinds without their own case share the Support colour.
        /// </summary>
        private static Color StationColor(PileStationKind kind)
        {
            switch (kind)
            {
                case PileStationKind.Support: return Color.RoyalBlue;
                case PileStationKind.MajorSupport: return Color.Firebrick;
                case PileStationKind.EndWall: return Color.DarkOrange;
                case PileStationKind.Intermediate: return Color.DarkGreen;
                default: return Color.RoyalBlue;
            }
        }

        /// <summary>
        /// Keeps the source's pile dimensions, fills in a name if missing, and forces measured
        /// stations on local X without reversal.
        /// </summary>
        private static PileTemplate ConvertGridTemplateToStationTemplate(PileTemplate source, double lengthM)
        {
            PileTemplate result = source?.Clone() ?? new PileTemplate();
            result.Name = string.IsNullOrWhiteSpace(result.Name) ? "PVcase inferred" : result.Name;
            result.PlacementMode = PilePlacementMode.MeasuredStations;
            result.StationAxis = PileStationAxis.LocalX;
            result.ReverseStationStart = false;
            result.Stations = ConvertGridTemplateToStations(source, lengthM);
            result.HorizontalPoleCount = Math.Max(1, result.Stations.Count);
            result.VerticalPoleCount = 1;
            return result;
        }

        /// <summary>
        /// With count + 1 spacing parts, stations sit at cumulative part sums scaled to the length:
        /// count 2, parts [1, 4, 1], length 12 gives total 6 and offsets 2 and 10. Otherwise
        /// stations are centred in equal cells: count 4, length 12 gives 1.5, 4.5, 7.5 and 10.5.
        /// </summary>
        private static List<PileStation> ConvertGridTemplateToStations(PileTemplate source, double lengthM)
        {
            // A null source means two stations; a non-positive pole count still yields one
            // station.
            int count = Math.Max(1, source?.HorizontalPoleCount ?? 2);
            List<PileStation> stations = new List<PileStation>(count);
            List<double> parts = source?.HorizontalDistancesM;
            if (parts != null && parts.Count == count + 1)
            {
                // The total includes the last part, which is never added to acc, so the trailing
                // gap stays after the last station; negative parts count as zero.
                double total = parts.Where(d => d > 0.0).Sum();
                double acc = 0.0;
                for (int i = 0; i < count; i++)
                {
                    acc += Math.Max(0.0, parts[i]);
                    stations.Add(new PileStation
                    {
                        OffsetM = total > 0.0 ? lengthM * acc / total : 0.0,
                        Kind = PileStationKind.Support,
                        Label = (i + 1).ToString(CultureInfo.InvariantCulture)
                    });
                }
                return stations;
            }
            for (int i = 0; i < count; i++)
            {
                stations.Add(new PileStation
                {
                    OffsetM = lengthM * (i + 0.5) / count,
                    Kind = PileStationKind.Support,
                    Label = (i + 1).ToString(CultureInfo.InvariantCulture)
                });
            }
            return stations;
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
        /// Falls back from block name to display name to "Mapped", then replaces characters invalid
        /// in file names with underscores, so "A/B" becomes "A_B".
        /// </summary>
        private static string SafeTemplateName(PileBlockSourceSummary source)
        {
            string raw = source?.BlockName;
            if (string.IsNullOrWhiteSpace(raw))
                raw = source?.DisplayName;
            if (string.IsNullOrWhiteSpace(raw))
                raw = "Mapped";
            foreach (char ch in Path.GetInvalidFileNameChars())
                raw = raw.Replace(ch, '_');
            return raw.Trim();
        }

        /// <summary>
        /// Measures along whichever axis the combo currently selects.
        /// </summary>
        private double SourceLength(PileBlockSourceSummary source)
        {
            return SourceLength(source, SelectedAxis());
        }

        /// <summary>
        /// Returns 10 m with no source; otherwise converts the chosen local dimension to metres,
        /// e.g. a width of 2000 units at 0.001 m per unit gives 2.0 m.
        /// </summary>
        private double SourceLength(PileBlockSourceSummary source, PileStationAxis axis)
        {
            if (source == null)
                return 10.0;
            double scale = _metersPerUnit > 1e-12 ? _metersPerUnit : 1.0;
            double rawLength = axis == PileStationAxis.LocalY
                ? source.LocalHeight
                : source.LocalWidth;
            // A zero-length chosen side falls back to the longer of the two sides.
            if (rawLength <= 1e-9)
                rawLength = Math.Max(source.LocalWidth, source.LocalHeight);
            // Never returns less than 1 mm, which keeps later divisions by the length finite.
            return Math.Max(0.001, rawLength * scale);
        }

        private PileStationAxis SelectedAxis()
        {
            // Guards against the combo not existing yet, since SourceLength can be reached before
            // BuildUi creates it.
            return _cmbAxis != null && _cmbAxis.SelectedIndex == 1
                ? PileStationAxis.LocalY
                : PileStationAxis.LocalX;
        }

        private static string Format(double value)
        {
            // Up to three decimals with a dot separator, so 1.23456 shows as "1.235" and 2.0 as
            // "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatMaybe(double value)
        {
            return value > 0.0 ? Format(value) : "";
        }

        /// <summary>
        /// Tries the invariant culture first and then the current one, so "1,5" reads as 1.5 where
        /// the comma is the decimal separator; blank, unparsable, NaN and infinite input all give
        /// 0.
        /// </summary>
        private static double ReadDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0.0;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return double.IsNaN(d) || double.IsInfinity(d) ? 0.0 : d;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                return double.IsNaN(d) || double.IsInfinity(d) ? 0.0 : d;
            return 0.0;
        }
    }
}
