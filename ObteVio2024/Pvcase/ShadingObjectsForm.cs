using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// The parameters of one LEAFSHADINGOBJECT placement. Sizes are in drawing units except the
    /// vegetation height, which is in metres (the command converts it).
    /// </summary>
    public sealed class ShadingObjectParams
    {
        public ShadingObjectKind Kind { get; set; } = ShadingObjectKind.Tree;

        public double TreeTotalHeight { get; set; } = 10.0;
        public double TreeTrunkHeight { get; set; } = 2.0;
        public double TreeTopDiameter { get; set; } = 6.0;
        public double TreeRestrictionOffset { get; set; } = 2.0;

        public double StationLength { get; set; } = 4.0;
        public double StationWidth { get; set; } = 2.0;
        public double StationHeight { get; set; } = 3.0;
        public double StationRestrictionOffset { get; set; } = 1.0;

        public double FenceHeight { get; set; } = 2.0;
        public double FenceWidth { get; set; } = 0.2;

        public double VegetationHeight { get; set; } = 10.0;

        public ShadingObjectParams Clone() => (ShadingObjectParams)MemberwiseClone();
    }

    /// <summary>
    /// LEAFSHADINGOBJECT's dialog: pick the object kind and enter its sizes; only the fields of
    /// the chosen kind are editable. OK puts a new <see cref="ShadingObjectParams"/> in Result;
    /// the seed passed in is never changed. (Written for the build: LEAFSHADINGOBJECT uses it and
    /// no file defines it.)
    /// </summary>
    public sealed class ShadingObjectsForm : Form
    {
        private readonly ComboBox _kind;
        private readonly Dictionary<string, NumericUpDown> _fields = new Dictionary<string, NumericUpDown>();
        private readonly Dictionary<string, ShadingObjectKind> _fieldKind = new Dictionary<string, ShadingObjectKind>();

        public ShadingObjectParams Result { get; private set; }

        public ShadingObjectsForm(ShadingObjectParams seed)
        {
            seed = seed ?? new ShadingObjectParams();
            Text = "Shading object";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            foreach (ShadingObjectKind k in Enum.GetValues(typeof(ShadingObjectKind))) _kind.Items.Add(k);
            _kind.SelectedItem = seed.Kind;
            _kind.SelectedIndexChanged += (s, e) => UpdateEnabled();
            table.Controls.Add(new Label { Text = "Object", AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(_kind);

            AddField(table, ShadingObjectKind.Tree, "Tree total height", seed.TreeTotalHeight);
            AddField(table, ShadingObjectKind.Tree, "Tree trunk height", seed.TreeTrunkHeight);
            AddField(table, ShadingObjectKind.Tree, "Tree top diameter", seed.TreeTopDiameter);
            AddField(table, ShadingObjectKind.Tree, "Tree restriction offset", seed.TreeRestrictionOffset);
            AddField(table, ShadingObjectKind.Station, "Station length", seed.StationLength);
            AddField(table, ShadingObjectKind.Station, "Station width", seed.StationWidth);
            AddField(table, ShadingObjectKind.Station, "Station height", seed.StationHeight);
            AddField(table, ShadingObjectKind.Station, "Station restriction offset", seed.StationRestrictionOffset);
            AddField(table, ShadingObjectKind.Fence, "Fence height", seed.FenceHeight);
            AddField(table, ShadingObjectKind.Fence, "Fence width", seed.FenceWidth);
            AddField(table, ShadingObjectKind.Vegetation, "Vegetation height (m)", seed.VegetationHeight);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok.Click += (s, e) => Result = Collect();
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            table.Controls.Add(new Label());
            table.Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(table);
            UpdateEnabled();
        }

        private void AddField(TableLayoutPanel table, ShadingObjectKind kind, string label, double value)
        {
            var box = new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = 0,
                Maximum = 100000,
                Increment = 0.5M,
                Width = 140,
                Value = (decimal)Math.Max(0.0, Math.Min(100000.0, value)),
            };
            _fields[label] = box;
            _fieldKind[label] = kind;
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(box);
        }

        private void UpdateEnabled()
        {
            var kind = _kind.SelectedItem is ShadingObjectKind k ? k : ShadingObjectKind.Tree;
            foreach (var f in _fields) f.Value.Enabled = _fieldKind[f.Key] == kind;
        }

        private double Get(string label) => (double)_fields[label].Value;

        private ShadingObjectParams Collect() => new ShadingObjectParams
        {
            Kind = _kind.SelectedItem is ShadingObjectKind k ? k : ShadingObjectKind.Tree,
            TreeTotalHeight = Get("Tree total height"),
            TreeTrunkHeight = Get("Tree trunk height"),
            TreeTopDiameter = Get("Tree top diameter"),
            TreeRestrictionOffset = Get("Tree restriction offset"),
            StationLength = Get("Station length"),
            StationWidth = Get("Station width"),
            StationHeight = Get("Station height"),
            StationRestrictionOffset = Get("Station restriction offset"),
            FenceHeight = Get("Fence height"),
            FenceWidth = Get("Fence width"),
            VegetationHeight = Get("Vegetation height (m)"),
        };
    }
}
