/*
 * Builds the wizard step panels that drive zone and panel-group setup by sending AutoCAD commands
 * to the active drawing, plus two wrappers that show an existing step under another name or
 * number. Each button records its command name and queues that command on the active document.
 * While a step is active it listens to that document's command end, cancel and fail events. When
 * one of its own commands stops, it re-reads the drawing properties, which rebuilds its lists and
 * status and recomputes CanAdvance. Activate must come before these refreshes happen, and
 * Deactivate detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Shared frame of the Zones and Panel Groups steps: a top-down list of buttons that send
    /// commands to the active drawing, a status label, and a refresh of the step when one of its
    /// commands ends, is cancelled or fails.
    /// </summary>
    public abstract class CommandStepPanel : UserControl
    {
        protected readonly FlowLayoutPanel Flow;
        protected readonly Label StatusLabel;
        /// <summary>
        /// Command names added by AddCommandButton, matched without regard to case, so
        /// "StringSizer" matches a reported "STRINGSIZER"; a repeated name is stored once.
        /// </summary>
        private readonly HashSet<string> _commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The one document whose command events are attached, or null when none are.
        /// </summary>
        private Document _subscribed;

        protected CommandStepPanel(string description)
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 8, 12, 8)
            };
            Flow.Controls.Add(new Label
            {
                Text = description, Font = PaletteTheme.Helper, ForeColor = PaletteTheme.TextSecondary,
                AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 6)
            });
            // The status label is created here but only placed by AddStatus, so a subclass can put
            // it below its own buttons.
            StatusLabel = new Label { Font = PaletteTheme.Helper, ForeColor = PaletteTheme.TextSecondary, AutoSize = true, MaximumSize = new Size(400, 0) };
            root.Controls.Add(Flow);
            Controls.Add(root);
        }

        public UserControl Control => this;
        public StepStatus Status { get; set; }
        public bool HasDrawingPrerequisites() => true;

        protected Label AddHeader(string text)
        {
            var label = new Label { Text = text, Font = PaletteTheme.SectionHeader, ForeColor = PaletteTheme.TextPrimary, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };
            Flow.Controls.Add(label);
            return label;
        }

        /// <summary>A button that sends <paramref name="command"/>; <paramref name="beforeSend"/> runs first and may cancel by returning false.</summary>
        protected Button AddCommandButton(string text, string command, string help, Func<bool> beforeSend = null)
        {
            _commands.Add(command);
            var button = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(190, 28), FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Body,
                ForeColor = PaletteTheme.Primary, BackColor = PaletteTheme.Surface, Margin = new Padding(0, 0, 0, 6)
            };
            button.FlatAppearance.BorderColor = PaletteTheme.Primary;
            // beforeSend runs on every click, and a false result skips the send entirely, so the
            // check can stop the command before anything is queued.
            button.Click += (s, e) => { if (beforeSend == null || beforeSend()) SendCommand(command); };
            PaletteHelpText.Set(button, help);
            Flow.Controls.Add(button);
            return button;
        }

        protected void AddStatus() => Flow.Controls.Add(StatusLabel);

        protected static void SendCommand(string command)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // A failure to focus the main window is ignored so the command is still sent.
            try { Application.MainWindow?.Focus(); } catch { }
            // The two escapes cancel any active command so the name is not read as its input.
            doc.SendStringToExecute("\x1B\x1B" + command + "\n", true, false, false);
        }

        public void Activate()
        {
            // Attaching to the document that is active now and then refreshing at once means the
            // step shows current data without waiting for a command to finish.
            Subscribe(Application.DocumentManager.MdiActiveDocument);
            RefreshFromDrawingProperties();
        }

        /// <summary>
        /// Passing null only detaches, so nothing refreshes while another step is shown.
        /// </summary>
        public void Deactivate() => Subscribe(null);

        /// <summary>Re-reads the drawing and updates the step's lists, status and CanAdvance.</summary>
        public abstract void RefreshFromDrawingProperties();

        private void Subscribe(Document doc)
        {
            // Repeated Activate calls on the same document return here, so the handlers are never
            // attached twice.
            if (_subscribed == doc) return;
            // Handlers come off the old document before the new one is stored, so switching
            // drawings never leaves both attached.
            if (_subscribed != null)
            {
                _subscribed.CommandEnded -= OnCommandDone;
                _subscribed.CommandCancelled -= OnCommandDone;
                _subscribed.CommandFailed -= OnCommandDone;
            }
            _subscribed = doc;
            if (doc == null) return;
            doc.CommandEnded += OnCommandDone;
            doc.CommandCancelled += OnCommandDone;
            doc.CommandFailed += OnCommandDone;
        }

        private void OnCommandDone(object sender, CommandEventArgs e)
        {
            // A null command name is looked up as an empty string. Any command this step did not
            // add returns here, so other commands do not trigger a refresh.
            if (!_commands.Contains(e.GlobalCommandName ?? "")) return;
            // With a window handle, the refresh is posted to run after the event returns, and any
            // exception in it is dropped. Without a handle, BeginInvoke cannot be used, so the
            // refresh runs inline and its exceptions reach the caller.
            if (IsHandleCreated) BeginInvoke(new Action(() => { try { RefreshFromDrawingProperties(); } catch { } }));
            else RefreshFromDrawingProperties();
        }

        /// <summary>Number of handles (hex text) that name no live object in the drawing.</summary>
        protected static int CountMissingHandles(Database db, IEnumerable<string> handles)
        {
            int missing = 0;
            // A null handle list counts as empty and gives 0.
            foreach (string handle in handles ?? Enumerable.Empty<string>())
            {
                try
                {
                    // Each handle is read as hex text, so "1A3" becomes 419. Text that fails to
                    // parse, a null entry, or a lookup that throws all count the handle as
                    // missing.
                    long value = long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    ObjectId id = db.GetObjectId(false, new Handle(value), 0);
                    if (id.IsNull || id.IsErased) missing++;
                }
                catch { missing++; }
            }
            return missing;
        }
    }

    /// <summary>
    /// Step 1 of the Rooftop flow: the drawing's string length and its electrical and height zones.
    /// The zone commands (LEAFADDZONE, LEAFZONEASSIGNPANELS, ZoneHeight, LEAFZONEASSIGNPANELHEIGHT,
    /// LEAFZONEASSIGNSTRINGS) read the zone picked here through the two pending names. Next is
    /// allowed when PaletteZoneAdvanceGate passes.
    /// </summary>
    public class ZonesStepPanel : CommandStepPanel, IStepPanel
    {
        /// <summary>Electrical zone the next LEAFZONEASSIGNPANELS run assigns panels to.</summary>
        public static string PendingElectricalZoneName { get; set; }
        /// <summary>Height zone the next LEAFZONEASSIGNPANELHEIGHT / LEAFZONEASSIGNSTRINGS run assigns to.</summary>
        public static string PendingElevationZoneName { get; set; }

        /// <summary>
        /// Shows one row per electrical zone. Each row's Tag holds its ZoneItem, which gives the
        /// zone name used for the pending name.
        /// </summary>
        private readonly ListView _elecZoneList;
        private readonly ListBox _heightList;
        /// <summary>
        /// Null until a refresh with an open drawing, so CanAdvance stays false before the first
        /// refresh and after the drawing closes.
        /// </summary>
        private PaletteZoneAdvanceGateResult _gate;

        public string StepName => "Zones";
        public string StepNumber => "1";
        public bool CanAdvance => _gate != null && _gate.IsReady;

        public ZonesStepPanel()
            : base("Confirm the string length for the drawing, or split it into electrical zones (each with its own inverter and string length) and height zones.")
        {
            AddCommandButton("Run StringSizer", "StringSizer", "Size the strings for the drawing; the result becomes its confirmed string length.");
            AddHeader("Electrical zones");
            _elecZoneList = new ListView { View = System.Windows.Forms.View.List, MultiSelect = false, HideSelection = false, Width = 260, Height = 80, Font = PaletteTheme.Body, Margin = new Padding(0, 0, 0, 6) };
            // Picking a zone sets the pending name at once, and the assign button's check reads it
            // again just before sending.
            _elecZoneList.SelectedIndexChanged += ElecZoneList_SelectedIndexChanged;
            Flow.Controls.Add(_elecZoneList);
            AddCommandButton("Add electrical zone", "LEAFADDZONE", "Create a named electrical zone.");
            AddCommandButton("Assign panels to zone", "LEAFZONEASSIGNPANELS", "Assign the selected panels to the zone picked in the list.",
                () => { PendingElectricalZoneName = SelectedElectricalName(); return true; });
            AddHeader("Height zones");
            _heightList = new ListBox { Width = 260, Height = 80, Font = PaletteTheme.Body, Margin = new Padding(0, 0, 0, 6) };
            Flow.Controls.Add(_heightList);
            AddCommandButton("Edit height zones", "ZoneHeight", "Create, rename and set the offset of height zones.");
            AddCommandButton("Assign panels to height zone", "LEAFZONEASSIGNPANELHEIGHT", "Assign the selected panels to the height zone picked in the list.",
                () => PickHeightZone());
            AddCommandButton("Assign strings to height zone", "LEAFZONEASSIGNSTRINGS", "Assign the selected strings to the height zone picked in the list.",
                () => PickHeightZone());
            AddStatus();
            PaletteTheme.Apply(this);
        }

        private bool PickHeightZone()
        {
            // The pending name is static, so it is shared by every instance and survives until the
            // next pick.
            PendingElevationZoneName = SelectedName(_heightList);
            // Both null and an empty name block the send.
            if (!string.IsNullOrEmpty(PendingElevationZoneName)) return true;
            StatusLabel.Text = "Pick a height zone in the list first.";
            StatusLabel.ForeColor = PaletteTheme.Warning;
            return false;
        }

        /// <summary>
        /// An item that is not a ZoneItem, or no selection at all, gives null.
        /// </summary>
        private static string SelectedName(ListBox list) => (list.SelectedItem as ZoneItem)?.Name;

        private string SelectedElectricalName() => _elecZoneList.SelectedItems.Count == 0 ? null : (_elecZoneList.SelectedItems[0].Tag as ZoneItem)?.Name;

        /// <summary>The zone picked in the list is the one the next panel assignment uses.</summary>
        private void ElecZoneList_SelectedIndexChanged(object sender, EventArgs e) => PendingElectricalZoneName = SelectedElectricalName();

        public override void RefreshFromDrawingProperties()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The early return leaves the status colour as it was and empties neither list.
            if (doc == null) { _gate = null; StatusLabel.Text = "Open a drawing to set up zones."; return; }
            // The palette reads the drawing outside any command, so the document is locked for the
            // reads.
            using (doc.LockDocument())
            {
                DrawingPropertiesJson d = new DrawingProperties(doc).Default;
                // Missing properties or a null zone list fall back to empty lists, so the fills
                // and the gate still run.
                List<ElectricalZone> electrical = d?.ElectricalZones ?? new List<ElectricalZone>();
                List<ElevationZone> heights = d?.ElevationZones ?? new List<ElevationZone>();
                // A zone "A" with 12 panel handles and PanelsInSequence 10 shows "A - 12 panels,
                // 10 per string"; a value of 0 or less shows "not sized".
                Fill(_elecZoneList, electrical.Select(z => new ZoneItem(z?.Name,
                    $"{z?.Name} - {z?.PanelHandles?.Count ?? 0} panels, {(z?.PanelsInSequence > 0 ? z.PanelsInSequence + " per string" : "not sized")}")));
                // The "0.###" format keeps at most three decimals, so an offset of 2.12345 shows
                // as "2.123" and 1.5 shows as "1.5".
                Fill(_heightList, heights.Select(z => new ZoneItem(z?.Name,
                    $"{z?.Name} - offset {z?.Offset.ToString("0.###", CultureInfo.InvariantCulture)}, {z?.PanelHandles?.Count ?? 0} panels")));
                // Handles from all zones are pooled per kind before counting, and zones with a
                // null handle list are skipped. The result is one missing count for electrical
                // zones and one for height zones.
                _gate = PaletteZoneAdvanceGate.Evaluate(electrical, heights, d?.PanelsInSequence ?? 0, d?.GlobalStringSizingConfirmed ?? false,
                    CountMissingHandles(doc.Database, electrical.Where(z => z?.PanelHandles != null).SelectMany(z => z.PanelHandles)),
                    CountMissingHandles(doc.Database, heights.Where(z => z?.PanelHandles != null).SelectMany(z => z.PanelHandles)));
            }
            // The status is written after the lock is released, from the gate's own message.
            StatusLabel.Text = _gate.Message;
            StatusLabel.ForeColor = _gate.IsReady ? PaletteTheme.Primary : PaletteTheme.Warning;
        }

        private static void Fill(ListBox list, IEnumerable<ZoneItem> items)
        {
            // The selected name is captured before clearing, so a refresh keeps the pick when that
            // zone still exists.
            string selected = SelectedName(list);
            list.BeginUpdate();
            list.Items.Clear();
            foreach (ZoneItem item in items) list.Items.Add(item);
            list.EndUpdate();
            foreach (ZoneItem item in list.Items)
                if (string.Equals(item.Name, selected, StringComparison.OrdinalIgnoreCase)) { list.SelectedItem = item; break; }
        }

        private void Fill(ListView list, IEnumerable<ZoneItem> items)
        {
            // The name is read from the ListView before Clear wipes the selection.
            string selected = SelectedElectricalName();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (ZoneItem item in items)
                list.Items.Add(new ListViewItem(item.Text) { Tag = item, Selected = string.Equals(item.Name, selected, StringComparison.OrdinalIgnoreCase) });
            list.EndUpdate();
        }

        private sealed class ZoneItem
        {
            public ZoneItem(string name, string text) { Name = name; Text = text; }
            public string Name { get; }
            public string Text { get; }
            /// <summary>
            /// ListBox shows an item's ToString, so the row displays Text while Name stays
            /// available for matching.
            /// </summary>
            public override string ToString() => Text;
        }
    }

    /// <summary>
    /// Step 2 of the Rooftop flow (step 1 of the SolarEdge flow): create and edit panel groups. Next
    /// is allowed once the drawing holds a panel group and PanelGroupStringLengthGate passes.
    /// </summary>
    public class PanelGroupsStepPanel : CommandStepPanel, IStepPanel
    {
        /// <summary>
        /// Set only by RefreshFromDrawingProperties, so it keeps the last result until the next
        /// refresh.
        /// </summary>
        private bool _canAdvance;

        public string StepName => "Panel Groups";
        public string StepNumber => "2";
        public bool CanAdvance => _canAdvance;

        public PanelGroupsStepPanel()
            : base("Group the panels that are strung together. Each group is solved on its own.")
        {
            AddCommandButton("Create panel groups", "PanelGroupCreate", "Select panels and create panel groups from them.");
            AddCommandButton("Create by zone", "PanelGroupCreateZoneAware", "Create panel groups that follow the electrical zones.");
            AddCommandButton("Add panels", "AddPanel", "Add panels to an existing panel group.");
            AddCommandButton("Remove panels", "RemovePanel", "Remove panels from a panel group.");
            AddCommandButton("Auto-fill groups", "AutoFill", "Fill panel groups so their panel counts make even strings.");
            AddCommandButton("Delete all panel groups", "PanelGroupDeleteAll", "Delete every panel group in the drawing.");
            AddStatus();
            PaletteTheme.Apply(this);
        }

        public override void RefreshFromDrawingProperties()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { _canAdvance = false; StatusLabel.Text = "Open a drawing to create panel groups."; return; }
            PaletteDrawingCounts.DrawingCountSnapshot counts;
            DrawingPropertiesJson d;
            using (doc.LockDocument())
            {
                counts = PaletteDrawingCounts.ReadSnapshot(doc.Database);
                d = new DrawingProperties(doc).Default;
            }
            // The gate is told whether any electrical zone exists, together with the drawing's
            // string length, its confirmed flag and the NumPanelsInSequence user setting.
            PanelGroupStringLengthGateResult gate = PanelGroupStringLengthGate.Evaluate(counts.PanelGroupCount,
                (d?.ElectricalZones?.Count ?? 0) > 0, d?.PanelsInSequence ?? 0, d?.GlobalStringSizingConfirmed ?? false,
                ObteVio.Properties.Settings.Default.NumPanelsInSequence);
            // Both conditions are needed. A passing gate still blocks Next when the drawing has no
            // panel groups.
            _canAdvance = counts.PanelGroupCount > 0 && gate.IsReady;
            // An empty drawing gets its own message first. After that, a passing gate shows the
            // counts and a failing gate shows its own message.
            StatusLabel.Text = counts.PanelGroupCount == 0
                ? "No panel groups yet. Create panel groups to continue."
                : gate.IsReady ? $"{counts.PanelGroupCount} panel group(s), {counts.PanelGroupPanelCount} panel(s)." : gate.Message;
            StatusLabel.ForeColor = _canAdvance ? PaletteTheme.Primary : PaletteTheme.Warning;
        }
    }

    /// <summary>A step shown under another name (the GM flow prefixes the Rooftop steps' names); everything else is the inner step's.</summary>
    public class StepNameOverridePanel : IStepPanel
    {
        private readonly IStepPanel _inner;
        private readonly string _name;

        public StepNameOverridePanel(IStepPanel inner, string stepName)
        {
            // A null inner step throws here, so every forwarded member can rely on it being set.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // The name is stored as given, with no null check.
            _name = stepName;
        }

        public string StepName => _name;
        public string StepNumber => _inner.StepNumber;
        /// <summary>
        /// The same control instance is returned, so the wrapper and the inner step are hosted as
        /// one control.
        /// </summary>
        public UserControl Control => _inner.Control;
        /// <summary>
        /// Status is stored only on the inner step, so a status set through the wrapper is seen by
        /// the inner step too.
        /// </summary>
        public StepStatus Status { get => _inner.Status; set => _inner.Status = value; }
        public bool CanAdvance => _inner.CanAdvance;
        public bool HasDrawingPrerequisites() => _inner.HasDrawingPrerequisites();
        public void Activate() => _inner.Activate();
        public void Deactivate() => _inner.Deactivate();
    }

    /// <summary>A step shown under another step number (the SolarEdge flow starts with the panel groups step as "1").</summary>
    public class StepNumberOverridePanel : IStepPanel
    {
        private readonly IStepPanel _inner;
        private readonly string _number;

        public StepNumberOverridePanel(IStepPanel inner, string stepNumber)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // Only the number is replaced; every other member, including Activate and Deactivate,
            // goes straight to the inner step.
            _number = stepNumber;
        }

        public string StepName => _inner.StepName;
        public string StepNumber => _number;
        public UserControl Control => _inner.Control;
        public StepStatus Status { get => _inner.Status; set => _inner.Status = value; }
        public bool CanAdvance => _inner.CanAdvance;
        public bool HasDrawingPrerequisites() => _inner.HasDrawingPrerequisites();
        public void Activate() => _inner.Activate();
        public void Deactivate() => _inner.Deactivate();
    }
}
