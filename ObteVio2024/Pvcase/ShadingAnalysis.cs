/*
 * Provides the LEAFSHADING command, which opens a modal dialog for sun-position and shadow work in
 * the active drawing. The form fills lat/lon from the drawing or placeholder defaults, sets the
 * pickers to the current UTC date and minute, then computes sun elevation, azimuth and day/night
 * and counts shading objects in model space. The sunrise, noon and sunset buttons only rewrite the
 * time picker and recalculate. Show shading passes the displayed elevation and azimuth plus fixed
 * heights to the shadow projector, and Clear shading wipes the shadow layer. Both report to the
 * command line and catch their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Pvcase;

public class LeafShadingCommand
{
    [CommandMethod("LEAFSHADING")]
    public void LeafShading()
    {
        // The telemetry scope wraps the whole dialog session. The "Succeeded" event is sent once
        // the dialog closes normally, whichever buttons were used inside it.
        using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSHADING"))
        {
        using (var dlg = new LeafShadingForm())
        {
            // ShowModalDialog blocks until the form closes, so the using block disposes the form
            // only afterwards.
            Application.ShowModalDialog(dlg);
        }
        Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADING", new Dictionary<string, string> { ["command_status"] = "Succeeded" });
        }
    }
}

/// <summary>
/// Shadow-analysis tool. Opens a dialog showing the sun position (azimuth/elevation) for
/// the site lat/lon and a chosen UTC datetime. Provides a "Show shading" button that draws shadow
/// tails on layer <c>LEAF-PVCASE-SHADOWS</c> behind each tree / station / fence,
/// using <see cref="ObteVio.Pvcase.ShadeProjection"/>.
///
/// Sun position is computed via <see cref="ObteVio.SunPositionCalculator"/>.
/// </summary>
public sealed class LeafShadingForm : Form
{
    /// <summary>
    /// Editable site coordinates. They are read through ParseD, so unparsable text falls back to
    /// the placeholder location without any message.
    /// </summary>
    private TextBox _txtLat;
    private TextBox _txtLon;
    private DateTimePicker _dpDate;
    private DateTimePicker _dpTime;
    /// <summary>
    /// Read-only outputs written by Recalculate. ShowShading parses elevation and azimuth back out
    /// of these boxes instead of recomputing them.
    /// </summary>
    private TextBox _txtElevation;
    private TextBox _txtAzimuth;
    private TextBox _txtDayNight;
    /// <summary>
    /// Read-only counts, refilled by CountObjects on every recalculation.
    /// </summary>
    private TextBox _txtTrees;
    private TextBox _txtStations;
    private TextBox _txtFences;
    private TextBox _txtVegetation;
    private Button _btnRecalc;
    private Button _btnShow;
    private Button _btnClear;
    private Button _btnClose;
    /// <summary>
    /// Visible only when the resolved location is the placeholder.
    /// </summary>
    private Label _lblLocationWarning;

    /// <summary>
    /// Fixed object heights in metres. They are passed to DropShadowTails together with the
    /// drawing's metres-per-unit factor and the maximum shadow length.
    /// </summary>
    private const double AssumedTreeHeightM = 6.0;
    private const double AssumedStationHeightM = 2.5;
    private const double AssumedFenceHeightM = 2.0;
    private const double MaxShadowLengthM = 200.0;
    // Per-object layers (LEAF-PVCASE-SHADING-{TREE|STATION|FENCE}) carry geometry; the project-wide
    // LEAF-PVCASE-SHADOWS layer holds shadow tails drawn by the user via "Show shading".
    private const string LayerObjectPrefix = "LEAF-PVCASE-SHADING-";
    /// <summary>
    /// The same layer name is used for drawing and for wiping, so both buttons act on one layer.
    /// </summary>
    private const string LayerShadows = "LEAF-PVCASE-SHADOWS";

    /// <summary>
    /// Order matters: the controls must exist before LoadFields writes to them, and Recalculate
    /// reads the values LoadFields has just set.
    /// </summary>
    public LeafShadingForm()
    {
        BuildUi();
        LoadFields();
        Recalculate();
    }

    private void BuildUi()
    {
        Text = "Shading analysis";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(440, 450);

        // y accumulates each group's height plus a gap, so the groups stack; for example, the time
        // group starts at 10 + 92 + 6 = 108.
        int y = 10;
        var siteGroup = new GroupBox { Text = "Site location", Left = 10, Top = y, Width = 415, Height = 92 };
        _txtLat = AddRow(siteGroup, "Latitude (°N)", 0, 0, false);
        _txtLon = AddRow(siteGroup, "Longitude (°E)", 0, 1, false);
        // Sits inside the site group below the single row of Lat/Lon boxes, which AddRow places at
        // top 28.
        _lblLocationWarning = new Label
        {
            Text = "⚠ Using placeholder location - set Lat/Lon in Project Setup for accurate shadows.",
            Left = 10,
            Top = 60,
            Width = 395,
            Height = 22,
            ForeColor = System.Drawing.Color.FromArgb(200, 80, 0),
            AutoEllipsis = true,
            Visible = false,
        };
        siteGroup.Controls.Add(_lblLocationWarning);
        Controls.Add(siteGroup);
        y += siteGroup.Height + 6;

        var timeGroup = new GroupBox { Text = "Date / time (UTC)", Left = 10, Top = y, Width = 415, Height = 96 };
        timeGroup.Controls.Add(new Label { Text = "Date", Left = 10, Top = 30, Width = 40 });
        _dpDate = new DateTimePicker { Left = 55, Top = 27, Width = 130, Format = DateTimePickerFormat.Short };
        timeGroup.Controls.Add(_dpDate);
        timeGroup.Controls.Add(new Label { Text = "Time", Left = 215, Top = 30, Width = 40 });
        _dpTime = new DateTimePicker { Left = 260, Top = 27, Width = 130, Format = DateTimePickerFormat.Time, ShowUpDown = true };
        timeGroup.Controls.Add(_dpTime);

        // Quick-jump buttons: drop the picker straight to the chosen moment in UTC. Avoids
        // the "is the sun up at this site at noon?" guessing game.
        var btnSunrise = new Button { Text = "Sunrise", Left = 10, Top = 60, Width = 85, Height = 26 };
        // Each preset button shares ApplySolarPreset and differs only in the enum value it passes.
        btnSunrise.Click += (_, _) => ApplySolarPreset(SolarPreset.Sunrise);
        timeGroup.Controls.Add(btnSunrise);
        var btnNoon = new Button { Text = "Solar noon", Left = 100, Top = 60, Width = 85, Height = 26 };
        btnNoon.Click += (_, _) => ApplySolarPreset(SolarPreset.Noon);
        timeGroup.Controls.Add(btnNoon);
        var btnSunset = new Button { Text = "Sunset", Left = 190, Top = 60, Width = 85, Height = 26 };
        btnSunset.Click += (_, _) => ApplySolarPreset(SolarPreset.Sunset);
        timeGroup.Controls.Add(btnSunset);

        Controls.Add(timeGroup);
        y += timeGroup.Height + 6;

        var sunGroup = new GroupBox { Text = "Sun position", Left = 10, Top = y, Width = 415, Height = 105 };
        _txtElevation = AddRow(sunGroup, "Elevation (°)", 0, 0, true);
        _txtAzimuth = AddRow(sunGroup, "Azimuth (°)", 1, 0, true);
        _txtDayNight = AddRow(sunGroup, "Day / night", 0, 1, true);
        Controls.Add(sunGroup);
        y += sunGroup.Height + 6;

        var objectsGroup = new GroupBox { Text = "Objects (from drawing)", Left = 10, Top = y, Width = 415, Height = 132 };
        _txtTrees = AddRow(objectsGroup, "Trees", 0, 0, true);
        _txtStations = AddRow(objectsGroup, "Stations", 1, 0, true);
        _txtFences = AddRow(objectsGroup, "Fences", 0, 1, true);
        _txtVegetation = AddRow(objectsGroup, "Vegetation", 1, 1, true);
        Controls.Add(objectsGroup);
        y += objectsGroup.Height + 8;

        _btnRecalc = new Button { Text = "Recalculate", Left = 12, Top = y, Width = 90 };
        _btnRecalc.Click += (_, _) => Recalculate();
        Controls.Add(_btnRecalc);
        _btnShow = new Button { Text = "Show shading", Left = 110, Top = y, Width = 110, BackColor = System.Drawing.Color.Gold };
        _btnShow.Click += (_, _) => ShowShading();
        Controls.Add(_btnShow);
        _btnClear = new Button { Text = "Clear shading", Left = 230, Top = y, Width = 100 };
        _btnClear.Click += (_, _) => ClearShading();
        Controls.Add(_btnClear);
        // Close carries DialogResult.Cancel and is the form's CancelButton, so clicking it or
        // pressing Esc ends the modal dialog without a handler.
        _btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Left = 345, Top = y, Width = 80 };
        Controls.Add(_btnClose);
        CancelButton = _btnClose;
    }

    private void LoadFields()
    {
        // Resolve site lat/lon; surface a UI warning if only the placeholder location is available.
        double lat = ShadingSiteLocationDefaults.PlaceholderLat;
        double lon = ShadingSiteLocationDefaults.PlaceholderLon;
        // Starts true so the warning shows unless Resolve reports a real location.
        bool isPlaceholder = true;
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, the placeholder values set above are kept; exceptions from
            // resolution are swallowed by the catch.
            if (doc != null)
            {
                using (doc.LockDocument())
                {
                    ShadingSiteLocationDefaults.Resolve(doc.Database, out lat, out lon, out isPlaceholder, out _);
                }
            }
        }
        catch
        {
            // Editor not ready - keep the placeholder defaults.
        }
        // Invariant culture keeps the decimal point a dot, so ParseD reads the values back
        // regardless of the Windows locale.
        _txtLat.Text = lat.ToString(CultureInfo.InvariantCulture);
        _txtLon.Text = lon.ToString(CultureInfo.InvariantCulture);
        if (_lblLocationWarning != null)
            _lblLocationWarning.Visible = isPlaceholder;

        var now = DateTime.UtcNow;
        _dpDate.Value = now.Date;
        // Only the time part of this picker is ever read, so a fixed dummy date carries it;
        // seconds are zeroed.
        _dpTime.Value = new DateTime(2000, 1, 1, now.Hour, now.Minute, 0);
    }

    private void Recalculate()
    {
        double lat = ParseD(_txtLat.Text, ShadingSiteLocationDefaults.PlaceholderLat);
        double lon = ParseD(_txtLon.Text, ShadingSiteLocationDefaults.PlaceholderLon);
        var d = _dpDate.Value.Date;
        var t = _dpTime.Value;
        // Merges the date from one picker with the time from the other and tags the result as UTC,
        // matching the "Date / time (UTC)" group.
        var dt = new DateTime(d.Year, d.Month, d.Day, t.Hour, t.Minute, t.Second, DateTimeKind.Utc);
        var sun = ObteVio.SunPositionCalculator.Calculate(lat, lon, dt);
        // "0.##" shows at most two decimals and drops trailing zeros, so 45.678 displays as 45.68
        // and 30 as 30.
        _txtElevation.Text = sun.ElevationDeg.ToString("0.##", CultureInfo.InvariantCulture);
        _txtAzimuth.Text = sun.AzimuthDeg.ToString("0.##", CultureInfo.InvariantCulture);
        _txtDayNight.Text = sun.IsNighttime ? "Night" : "Day";

        // Each recalculation walks all of model space under a document lock, so its cost grows
        // with drawing size.
        CountObjects(out int trees, out int stations, out int fences, out int vegetation);
        _txtTrees.Text = trees.ToString(CultureInfo.InvariantCulture);
        _txtStations.Text = stations.ToString(CultureInfo.InvariantCulture);
        _txtFences.Text = fences.ToString(CultureInfo.InvariantCulture);
        _txtVegetation.Text = vegetation.ToString(CultureInfo.InvariantCulture);
    }

    private static void CountObjects(out int trees, out int stations, out int fences, out int vegetation)
    {
        // The out parameters are zeroed first so the early return on a missing document still
        // assigns them. A lambda cannot capture out parameters, hence the local counters that are
        // copied out at the end.
        trees = stations = fences = vegetation = 0;
        int treeCount = 0;
        int stationCount = 0;
        int fenceCount = 0;
        int vegetationCount = 0;
        var doc = Application.DocumentManager.MdiActiveDocument; if (doc is null) { return; }
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) =>
            {
                if (ent is null) { return; }
                // A null layer becomes an empty string, so IsFenceLayer always receives a non-null
                // value.
                var layer = ent.Layer ?? "";
                // Stations and vegetation accept any of the three polyline types, while trees
                // count only circles on the tree layer.
                bool isPolyline = ent is Polyline || ent is Polyline2d || ent is Polyline3d;
                if (layer == "LEAF-PVCASE-SHADING-TREE" && ent is Circle)
                    treeCount++;
                if (layer == "LEAF-PVCASE-SHADING-STATION" && isPolyline)
                    stationCount++;
                // Fences are matched by a layer predicate and a linear-entity test rather than by
                // one exact layer name.
                if (ObteVio.Pvcase.CivilLayers.IsFenceLayer(layer) &&
                    CivilDrawingTraversal.IsLinearCivilEntity(ent))
                    fenceCount++;
                if (layer == "LEAF-PVCASE-SHADING-VEGETATION" && isPolyline)
                    vegetationCount++;
            });
            tr.Commit();
        }
        trees = treeCount;
        stations = stationCount;
        fences = fenceCount;
        vegetation = vegetationCount;
    }

    private void ShowShading()
    {
        // With no active document the button does nothing and writes no message.
        var doc = Application.DocumentManager.MdiActiveDocument; if (doc is null) { return; }
        var editor = doc.Editor;
        try
        {
            double metersPerUnit = ObteVio.Pvcase.TrackerSlopeDrawing.ActiveMetersPerUnit();
            // Elevation and azimuth come from the displayed text, not the pickers. Changing the
            // date or time without Recalculate or a preset therefore draws shadows for the sun
            // position shown earlier, and unparsable text gives 0.0.
            int drawn = ObteVio.Pvcase.ShadeProjection.DropShadowTails(doc.Database,
                ParseD(_txtElevation.Text, 0.0),
                ParseD(_txtAzimuth.Text, 0.0),
                AssumedTreeHeightM,
                AssumedStationHeightM,
                AssumedFenceHeightM,
                MaxShadowLengthM,
                LayerShadows,
                metersPerUnit);
            editor.WriteMessage($"\nLEAFSHADING: drew {drawn} shadow tails on {LayerShadows}.");
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage($"\nLEAFSHADING show error: {ex.Message}");
        }
    }

    private void ClearShading()
    {
        var doc = Application.DocumentManager.MdiActiveDocument; if (doc is null) { return; }
        var editor = doc.Editor;
        try
        {
            // Only LayerShadows is passed, so this call names none of the per-object shading
            // layers.
            int removed = ObteVio.Pvcase.ShadeProjection.WipeLayer(doc.Database, LayerShadows);
            editor.WriteMessage($"\nLEAFSHADING: cleared {removed} entities from {LayerShadows}.");
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage($"\nLEAFSHADING clear error: {ex.Message}");
        }
    }

    private static TextBox AddRow(GroupBox parent, string label, int row, int col, bool readOnly)
    {
        // Two columns at x 10 and 215, with rows 32 px apart; for example, row 1, column 1 puts
        // the label at (215, 63) and the box at (315, 60).
        int left = col == 0 ? 10 : 215;
        int top = 28 + row * 32;
        parent.Controls.Add(new Label { Text = label, Left = left, Top = top + 3, Width = 100 });
        // Read-only boxes take the control background so they look distinct from the editable
        // Lat/Lon fields.
        var tb = new TextBox { Left = left + 100, Top = top, Width = 95, ReadOnly = readOnly, BackColor = readOnly ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.Window };
        parent.Controls.Add(tb);
        return tb;
    }

    /// <summary>
    /// Float style with the invariant culture accepts "1e2" as 100 but rejects "51,5", which
    /// returns the default.
    /// </summary>
    private static double ParseD(string s, double dflt) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : dflt;

    /// <summary>
    /// Solar preset selector for the three quick-jump buttons. Each maps to a UTC date
    /// + time read off the table returned by
    /// <see cref="ObteVio.SunPositionCalculator.GetSolarTimesUtc"/>.
    /// </summary>
    private enum SolarPreset { Sunrise, Noon, Sunset }

    private void ApplySolarPreset(SolarPreset preset)
    {
        double lat = ParseD(_txtLat.Text, ShadingSiteLocationDefaults.PlaceholderLat);
        double lon = ParseD(_txtLon.Text, ShadingSiteLocationDefaults.PlaceholderLon);
        DateTime day = _dpDate.Value.Date;
        // Solar times for the picked date at the parsed location. Any of the three can be null
        // when that event does not happen that day.
        var (sunrise, noon, sunset) =
            ObteVio.SunPositionCalculator.GetSolarTimesUtc(lat, lon, day);
        DateTime? result = preset switch
        {
            SolarPreset.Sunrise => sunrise,
            SolarPreset.Noon => noon,
            SolarPreset.Sunset => sunset,
            _ => null
        };
        // When the event is missing, an information box appears and the time picker and sun
        // readout are left unchanged.
        if (!result.HasValue)
        {
            System.Windows.Forms.MessageBox.Show(this,
                $"No {preset} at this latitude on {day:yyyy-MM-dd} - polar day or polar night. " +
                $"Pick a different date or change the latitude.",
                "Shading analysis",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        DateTime r = result.Value;
        // The DateTimePicker only binds the time component; the date stays where the user
        // left it so they can stack "tonight's sunset" + "next morning's sunrise" workflows.
        _dpTime.Value = new DateTime(2000, 1, 1, r.Hour, r.Minute, r.Second);
        // Refreshes the sun readout and counts so they match the preset time just applied.
        Recalculate();
    }
}
