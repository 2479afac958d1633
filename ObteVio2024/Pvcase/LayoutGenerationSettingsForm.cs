using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFLAYOUTSETTINGS' dialog: edits a copy of the layout-generation settings; OK saves the
    /// copy (LayoutGenerationSettingsStore) and puts it in Result, Cancel changes nothing.
    /// (Written for the build: LEAFLAYOUTSETTINGS uses it and no file defines it.)
    /// </summary>
    public sealed class LayoutGenerationSettingsForm : Form
    {
        private readonly LayoutGenerationSettings _working;
        private readonly TextBox _restrictionLayer = new TextBox { Width = 180 };
        private readonly TextBox _terrainLayer = new TextBox { Width = 180 };
        private readonly ComboBox _distance = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly ComboBox _slope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly ComboBox _surface = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly CheckBox _optimized = new CheckBox { Text = "Optimized frames", AutoSize = true };
        private readonly CheckBox _topographic = new CheckBox { Text = "Topographic layout (follow terrain)", AutoSize = true };

        public LayoutGenerationSettings Result { get; private set; }

        public LayoutGenerationSettingsForm(LayoutGenerationSettings settings)
        {
            _working = (settings ?? new LayoutGenerationSettings()).Clone();
            Text = "Layout generation settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Fill(_distance, typeof(DistanceUnit), _working.Distance);
            Fill(_slope, typeof(SlopeUnit), _working.Slope);
            Fill(_surface, typeof(GradingSurface), _working.ActiveGradingSurface);
            _restrictionLayer.Text = _working.RestrictionZoneLayer ?? "";
            _terrainLayer.Text = _working.TerrainLayer ?? "";
            _optimized.Checked = _working.OptimizedFrames;
            _topographic.Checked = _working.TopographicLayout;

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            AddRow(table, "Distance unit", _distance);
            AddRow(table, "Slope unit", _slope);
            AddRow(table, "Restriction zone layer", _restrictionLayer);
            AddRow(table, "Terrain layer", _terrainLayer);
            AddRow(table, "Grading surface", _surface);
            table.Controls.Add(new Label());
            table.Controls.Add(_optimized);
            table.Controls.Add(new Label());
            table.Controls.Add(_topographic);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok.Click += (s, e) => Accept();
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            table.Controls.Add(new Label());
            table.Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(table);
        }

        private void Accept()
        {
            _working.Distance = (DistanceUnit)_distance.SelectedItem;
            _working.Slope = (SlopeUnit)_slope.SelectedItem;
            _working.ActiveGradingSurface = (GradingSurface)_surface.SelectedItem;
            _working.RestrictionZoneLayer = _restrictionLayer.Text.Trim();
            _working.TerrainLayer = _terrainLayer.Text.Trim();
            _working.OptimizedFrames = _optimized.Checked;
            _working.TopographicLayout = _topographic.Checked;
            LayoutGenerationSettingsStore.Save(_working);
            Result = _working;
        }

        private static void Fill(ComboBox box, Type enumType, object current)
        {
            foreach (object v in Enum.GetValues(enumType)) box.Items.Add(v);
            box.SelectedItem = current;
            if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
        }

        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }
    }
}
