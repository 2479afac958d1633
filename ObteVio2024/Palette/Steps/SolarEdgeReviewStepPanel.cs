/*
 * Shows a palette step that reads the active AutoCAD drawing and reports counts of panel groups,
 * string polylines and duplicate strings, alongside an import confirmation flag and expected
 * string count held in drawing properties. RefreshCounts runs when the step activates or the
 * button is clicked, and it caches these values in fields while holding the document lock.
 * UpdateLabels and CanAdvance then pass the cached fields through SolarEdgeImportGate.Evaluate, so
 * advancing depends on the last refresh rather than on the live drawing. HasDrawingPrerequisites
 * instead reads the drawing fresh and uses a separate readiness check that also sees the statuses
 * of the other steps.
 */
namespace ObteVio.Palette.Steps;

using System;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Step 3 for SolarEdge PDF drawings.
/// This panel intentionally does NOT perform electrical optimization, stringing,
/// inverter allocation, or other CADOps logic. It only reads the status of
/// objects produced by the SolarEdge PDF import and simplepvplan workflow.
/// </summary>
public class SolarEdgeReviewStepPanel : UserControl, IStepPanel
{
    // Theme aliases — routed through PaletteTheme so any palette change cascades.
    private static readonly Color BrandBlue = PaletteTheme.Primary;
    private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
    private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
    /// <summary>
    /// Maps to the same Primary color as BrandBlue, so the ready state is shown in the primary
    /// color.
    /// </summary>
    private static readonly Color SuccessGreen = PaletteTheme.Primary;
    private static readonly Color WarningOrange = PaletteTheme.Warning;

    /// <summary>
    /// These fields are cached by RefreshCounts and read by CurrentGate and UpdateLabels. Until the
    /// first refresh they hold zero and false, so CanAdvance evaluates an unconfirmed, empty
    /// import.
    /// </summary>
    private int _panelGroupCount;
    private int _panelCount;
    private int _stringCount;
    private int _importedStringCount;
    private int _duplicateStringCount;
    private bool _importConfirmed;

    private Label? _summaryLabel;
    private Label? _panelGroupLabel;
    private Label? _stringLabel;
    private Label? _scopeLabel;
    private Button? _btnRefresh;

    public string StepName => "Review Counts";
    public string StepNumber => "3";
    public UserControl Control => this;
    public StepStatus Status { get; set; }

    /// <summary>
    /// The import is only usable when this panel has explicitly recorded a
    /// confirmed SolarEdge import and the current string count matches that
    /// confirmation. Counting strings alone is not enough because random,
    /// pre-existing, or duplicated string objects could make the palette move
    /// forward without a trustworthy import.
    /// </summary>
    public bool CanAdvance => CurrentGate.IsReady;
    /// <summary>
    /// Drawing prerequisites for Step 3 - confirmed imported SolarEdge strings
    /// must be present in the drawing; progression gating stays on CanAdvance.
    /// See IStepPanel.
    /// </summary>
    public bool HasDrawingPrerequisites() => HasConfirmedImportedStrings();

    /// <summary>
    /// The gate is recomputed on every access rather than stored, so CanAdvance and the label
    /// colors always agree with the current field values.
    /// </summary>
    private SolarEdgeImportGateResult CurrentGate =>
        SolarEdgeImportGate.Evaluate(_importConfirmed, _stringCount, _importedStringCount, _duplicateStringCount);

    public SolarEdgeReviewStepPanel()
    {
        BackColor = PaletteTheme.Surface;
        Dock = DockStyle.Fill;
        BuildLayout();
        // BuildLayout has to run first, because it is what assigns _btnRefresh.
        PaletteTheme.StylePrimary(_btnRefresh);
        PaletteTheme.Apply(this);
    }

    private void BuildLayout()
    {
        var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12, 8, 12, 8)
        };

        flow.Controls.Add(new Label
        {
            Text = "REVIEW IMPORTED COUNTS",
            Font = PaletteTheme.SectionHeader,
            ForeColor = TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2)
        });

        _summaryLabel = new Label
        {
            Text = "Checking imported SolarEdge objects...",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        flow.Controls.Add(_summaryLabel);

        _panelGroupLabel = new Label
        {
            Text = "",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Margin = new Padding(0, 0, 0, 4)
        };
        flow.Controls.Add(_panelGroupLabel);

        _stringLabel = new Label
        {
            Text = "",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        flow.Controls.Add(_stringLabel);

        _scopeLabel = new Label
        {
            Text = "This step is a Branch-side count check only. SolarEdge remains responsible for the electrical design, inverter allocation, and optimizer/stringing decisions represented in the PDF.",
            Font = PaletteTheme.Helper,
            ForeColor = TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        flow.Controls.Add(_scopeLabel);

        _btnRefresh = new Button
        {
            Text = "Refresh Counts",
            Size = new Size(130, 28),
            Margin = new Padding(0, 0, 0, 0),
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 4, 10, 4),
            MinimumSize = new Size(0, 28),
            Font = PaletteTheme.Helper,
            ForeColor = BrandBlue,
            BackColor = PaletteTheme.Surface
        };
        _btnRefresh.FlatAppearance.BorderColor = BrandBlue;
        _btnRefresh.Click += (s, e) => RefreshCounts();
        flow.Controls.Add(_btnRefresh);

        // Keeps the auto-sized labels wrapping to the visible width. For example, a client width
        // of 300 minus the 12+12 horizontal padding gives a MaximumSize width of 276. The
        // null-forgiving operators are valid because all four labels are assigned earlier in
        // BuildLayout.
        flow.SizeChanged += (s, e) =>
        {
            int avail = flow.ClientSize.Width - flow.Padding.Horizontal;
            _summaryLabel!.MaximumSize = new Size(avail, 0);
            _panelGroupLabel!.MaximumSize = new Size(avail, 0);
            _stringLabel!.MaximumSize = new Size(avail, 0);
            _scopeLabel!.MaximumSize = new Size(avail, 0);
        };

        scrollPanel.Controls.Add(flow);
        Controls.Add(scrollPanel);
    }

    public void Activate()
    {
        // Counts are read on demand (Refresh button) AND when this step becomes
        // active. Manual refresh is still available for mid-active re-checks.
        RefreshCounts();
    }

    /// <summary>
    /// Nothing is released on deactivation, so the cached counts and the gate result remain until
    /// the next refresh.
    /// </summary>
    public void Deactivate() { }

    private void RefreshCounts()
    {
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, all fields are reset to the unconfirmed, empty state and
            // the labels are redrawn. The method then returns before the controller notification
            // at the end of the method.
            if (doc is null)
            {
                _panelGroupCount = 0;
                _panelCount = 0;
                _stringCount = 0;
                _importedStringCount = 0;
                _duplicateStringCount = 0;
                _importConfirmed = false;
                UpdateLabels();
                return;
            }

            // The lock is held across both the database snapshot and the property reads, so all
            // cached values come from the same locked read.
            using (doc.LockDocument())
            {
                // includeDuplicateStrings also measures duplicate string paths, so the gate below
                // sees duplicates as well as the current string count.
                var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, includeDuplicateStrings: true);
                // The panel counts only feed the labels. The gate receives just the confirmation
                // flag and the three string counts.
                _panelGroupCount = counts.PanelGroupCount;
                _panelCount = counts.PanelGroupPanelCount;
                _stringCount = counts.StringPolylineCount;
                _duplicateStringCount = counts.DuplicateStringPolylineCount;

                // Read the confirmation recorded by the SolarEdge import.
                // This keeps the step tied to a real import action rather than
                // any random object that happens to be on the string layer.
                var props = new DrawingProperties();
                // The confirmation flag and the expected count come from drawing properties, not
                // from scanning objects. The gate can therefore compare what the import recorded
                // against what the snapshot currently finds.
                _importConfirmed = props.Default.SolarEdgePdfImportConfirmed;
                _importedStringCount = props.Default.SolarEdgeImportedStringCount;
            }
        }
        catch
        {
            // Any exception leaves the same state as having no document. Unlike that path, this
            // one falls through to UpdateLabels and the notification.
            _panelGroupCount = 0;
            _panelCount = 0;
            _stringCount = 0;
            _importedStringCount = 0;
            _duplicateStringCount = 0;
            _importConfirmed = false;
        }

        UpdateLabels();

        // Errors from the controller are swallowed so that a refresh started by the button click
        // cannot throw out of the event handler.
        try { PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
    }

    private void UpdateLabels()
    {
        var gate = CurrentGate;

        if (_summaryLabel != null)
        {
            // When the gate is not ready, its own message explains why, shown in the warning
            // color.
            _summaryLabel.Text = gate.IsReady
                ? "Imported SolarEdge objects are present. Compare these counts with the PDF before exporting."
                : gate.Message;
            _summaryLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
        }

        if (_panelGroupLabel != null)
        {
            _panelGroupLabel.Text = $"Panel-group match base: {_panelGroupCount} group(s), {_panelCount} panel(s).";
            // Zero panel groups is flagged in orange, but it has no effect on the gate or on
            // CanAdvance.
            _panelGroupLabel.ForeColor = _panelGroupCount > 0 ? TextSecondary : WarningOrange;
        }

        if (_stringLabel != null)
        {
            // The two specific statuses are matched first. If the gate reports
            // ImportedStringCountChanged with 12 recorded and 10 found, the text reads "expected
            // 12, found 10." Any other status falls through to a message based on the confirmation
            // flag, and its color still follows gate.IsReady.
            _stringLabel.Text = gate.Status switch
            {
                SolarEdgeImportGateStatus.ImportedStringCountChanged =>
                    $"Imported strings changed: expected {_importedStringCount}, found {_stringCount}.",
                SolarEdgeImportGateStatus.DuplicateImportedStrings =>
                    $"Duplicate imported strings found: {_duplicateStringCount} duplicate object(s).",
                _ when _importConfirmed => $"Imported strings available for schedules/tracking: {_stringCount}.",
                _ => $"Unconfirmed strings on string layer: {_stringCount}."
            };
            _stringLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
        }
    }

    /// <summary>
    /// Unlike CanAdvance, this takes a fresh snapshot instead of using cached fields. It also
    /// passes the controller's step statuses, which may be null when there is no controller
    /// instance, to SolarEdgePanelPreviewReadiness.
    /// </summary>
    private bool HasConfirmedImportedStrings()
    {
        // Any failure is written to the editor's command line and treated as not ready, so callers
        // only ever receive a boolean.
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, there are no prerequisites to satisfy.
            if (doc is null) return false;

            using (doc.LockDocument())
            {
                var props = new DrawingProperties();
                var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, includeDuplicateStrings: true);
                return SolarEdgePanelPreviewReadiness.IsReady(
                    PaletteController.Instance?.GetStepStatuses(),
                    props.Default,
                    counts.StringPolylineCount,
                    counts.DuplicateStringPolylineCount);
            }
        }
        catch (Exception ex)
        {
            // The active document is fetched again with a null-conditional call, because the
            // exception may have been thrown before a document was obtained.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
            return false;
        }
    }
}
