/*
 * The LEAFSHADING command opens a modal dialog that takes a site latitude and longitude from the
 * active drawing, or falls back to 40, -105, and pairs it with a UTC date and time. From these it
 * shows the sun elevation, azimuth and whether it is day or night. The constructor's order
 * matters: BuildUi creates the controls, LoadFields fills them, and Recalculate reads them back to
 * compute the sun position and count shading entities in model space. Show shading passes the
 * displayed elevation and azimuth text, with fixed object heights, to ShadeProjection, which draws
 * tails on one output layer. Clear shading wipes that layer, and the preset buttons replace the
 * time with sunrise, solar noon or sunset and then recalculate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Aldalin;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Aldalin;

/// <summary>
/// LEAFSHADING: interactive shading-analysis editor. Loads site lat/lon and the current UTC
/// time, computes sun elevation+azimuth, shows counts of shading objects in the drawing,
/// and can draw or clear shadow tails.
/// </summary>
public class LeafShadingCommand
{
    [CommandMethod("LEAFSHADING")]
    public void LeafShading()
    {
        // The Succeeded event is sent once the dialog closes by any route. An exception thrown out
        // of the dialog skips it but still ends the telemetry scope.
        using (Telemetry.BeginCommandScope("LEAFSHADING"))
        {
            using (var dlg = new LeafShadingForm())
            {
                // Blocks until the form closes; the using block disposes the form and all controls
                // added to it.
                Application.ShowModalDialog(dlg);
            }
            Telemetry.TrackEvent("LEAFSHADING", new Dictionary<string, string>
            {
                ["command_status"] = "Succeeded"
            });
        }
    }
}

public sealed class LeafShadingForm : Form
{
    /// <summary>
    /// Selects which of the three solar times ApplySolarPreset copies into the time picker.
    /// </summary>
    private enum SolarPreset { Sunrise, Noon, Sunset }

    // Assumed 3D object heights used when projecting shadows.
    private const double AssumedTreeHeightM = 6.0;
    /// <summary>
    /// Heights are in meters, like the shadow cap below; ShowShading sends them with the drawing's
    /// meters-per-unit so the projection can convert them.
    /// </summary>
    private const double AssumedStationHeightM = 2.5;
    private const double AssumedFenceHeightM = 2.0;

    // Cap on shadow length so a low-angle sun won't produce city-block shadows.
    private const double MaxShadowLengthM = 200.0;

    /// <summary>
    /// Suffixes are appended to form exact layer names, for example the tree layer
    /// "LEAF-ALDALIN-SHADING-TREE"; fences are matched by CivilLayers instead.
    /// </summary>
    private const string LayerObjectPrefix = "LEAF-ALDALIN-SHADING-";
    // Shadow output layer; "Clear shading" wipes just this layer.
    private const string LayerShadows = "LEAF-ALDALIN-SHADOWS";

    /// <summary>
    /// These fields start as null! and are assigned in BuildUi, which the constructor runs before
    /// anything reads them.
    /// </summary>
    private TextBox _txtLat = null!;
    private TextBox _txtLon = null!;
    private DateTimePicker _dpDate = null!;
    private DateTimePicker _dpTime = null!;
    private TextBox _txtElevation = null!;
    private TextBox _txtAzimuth = null!;
    private TextBox _txtDayNight = null!;
    private TextBox _txtTrees = null!;
    private TextBox _txtStations = null!;
    private TextBox _txtFences = null!;
    private TextBox _txtVegetation = null!;
    private Button _btnRecalc = null!;
    private Button _btnShow = null!;
    private Button _btnClear = null!;
    private Button _btnClose = null!;
    private Label _lblLocationWarning = null!;

    public LeafShadingForm()
    {
        // LoadFields writes into controls that only exist after BuildUi, and Recalculate parses
        // the text that LoadFields wrote.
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
        ClientSize = new Size(440, 450);

        // Acts as a vertical cursor: each group box is placed at y, and y then moves down by that
        // box's height plus a small gap.
        int y = 10;

        var pnlLocation = new GroupBox
        {
            Text = "Site location",
            Left = 10, Top = y, Width = 415, Height = 92
        };
        _txtLat = AddRow(pnlLocation, "Latitude (°N)", 0, 0, readOnly: false);
        _txtLon = AddRow(pnlLocation, "Longitude (°E)", 0, 1, readOnly: false);
        // Stays hidden until LoadFields learns that the default location is in use.
        _lblLocationWarning = new Label
        {
            Text = "⚠ Using placeholder location - set Lat/Lon in Project Setup for accurate shadows.",
            Left = 10, Top = 60, Width = 395, Height = 22,
            ForeColor = Color.FromArgb(200, 80, 0),
            AutoEllipsis = true,
            Visible = false
        };
        pnlLocation.Controls.Add(_lblLocationWarning);
        Controls.Add(pnlLocation);
        y += pnlLocation.Height + 6;

        var pnlTime = new GroupBox { Text = "Date / time (UTC)", Left = 10, Top = y, Width = 415, Height = 96 };
        pnlTime.Controls.Add(new Label { Text = "Date", Left = 10, Top = 30, Width = 40 });
        _dpDate = new DateTimePicker { Left = 55, Top = 27, Width = 130, Format = DateTimePickerFormat.Short };
        pnlTime.Controls.Add(_dpDate);
        pnlTime.Controls.Add(new Label { Text = "Time", Left = 215, Top = 30, Width = 40 });
        // Only the hour, minute and second of this picker are used; the calendar day always comes
        // from _dpDate.
        _dpTime = new DateTimePicker
        {
            Left = 260, Top = 27, Width = 130,
            Format = DateTimePickerFormat.Time,
            ShowUpDown = true
        };
        pnlTime.Controls.Add(_dpTime);

        var solarRow = 60;
        var btnSunrise = new Button { Text = "Sunrise", Left = 10, Top = solarRow, Width = 85, Height = 26 };
        btnSunrise.Click += (_, _) => ApplySolarPreset(SolarPreset.Sunrise);
        pnlTime.Controls.Add(btnSunrise);
        var btnNoon = new Button { Text = "Solar noon", Left = 100, Top = solarRow, Width = 85, Height = 26 };
        btnNoon.Click += (_, _) => ApplySolarPreset(SolarPreset.Noon);
        pnlTime.Controls.Add(btnNoon);
        var btnSunset = new Button { Text = "Sunset", Left = 190, Top = solarRow, Width = 85, Height = 26 };
        btnSunset.Click += (_, _) => ApplySolarPreset(SolarPreset.Sunset);
        pnlTime.Controls.Add(btnSunset);

        Controls.Add(pnlTime);
        y += pnlTime.Height + 6;

        var pnlSun = new GroupBox { Text = "Sun position", Left = 10, Top = y, Width = 415, Height = 105 };
        _txtElevation = AddRow(pnlSun, "Elevation (°)", 0, 0, readOnly: true);
        _txtAzimuth = AddRow(pnlSun, "Azimuth (°)", 1, 0, readOnly: true);
        _txtDayNight = AddRow(pnlSun, "Day / night", 0, 1, readOnly: true);
        Controls.Add(pnlSun);
        y += pnlSun.Height + 6;

        var pnlObj = new GroupBox { Text = "Objects (from drawing)", Left = 10, Top = y, Width = 415, Height = 132 };
        _txtTrees = AddRow(pnlObj, "Trees", 0, 0, readOnly: true);
        _txtStations = AddRow(pnlObj, "Stations", 1, 0, readOnly: true);
        _txtFences = AddRow(pnlObj, "Fences", 0, 1, readOnly: true);
        _txtVegetation = AddRow(pnlObj, "Vegetation", 1, 1, readOnly: true);
        Controls.Add(pnlObj);
        y += pnlObj.Height + 8;

        _btnRecalc = new Button { Text = "Recalculate", Left = 12, Top = y, Width = 90 };
        _btnRecalc.Click += (_, _) => Recalculate();
        Controls.Add(_btnRecalc);
        _btnShow = new Button { Text = "Show shading", Left = 110, Top = y, Width = 110, BackColor = Color.Gold };
        _btnShow.Click += (_, _) => ShowShading();
        Controls.Add(_btnShow);
        _btnClear = new Button { Text = "Clear shading", Left = 230, Top = y, Width = 100 };
        _btnClear.Click += (_, _) => ClearShading();
        Controls.Add(_btnClear);
        _btnClose = new Button
        {
            Text = "Close", DialogResult = DialogResult.Cancel, Left = 345, Top = y, Width = 80
        };
        Controls.Add(_btnClose);
        CancelButton = _btnClose;
    }

    /// <summary>
    /// Falls back to the placeholder location if there is no active document or if resolving
    /// throws. Exceptions are swallowed so the dialog still opens.
    /// </summary>
    private void LoadFields()
    {
        // Placeholder location is used when no source supplies one.
        double lat = 40;
        double lon = -105;
        bool usingDefaults = true;
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is not null)
            {
                using (doc.LockDocument())
                {
                    ShadingSiteLocationDefaults.Resolve(doc.Database, out lat, out lon, out usingDefaults, out _);
                }
            }
        }
        catch
        {
            // keep placeholders
        }

        _txtLat.Text = lat.ToString(CultureInfo.InvariantCulture);
        _txtLon.Text = lon.ToString(CultureInfo.InvariantCulture);
        if (_lblLocationWarning is not null)
            _lblLocationWarning.Visible = usingDefaults;

        var now = DateTime.UtcNow;
        _dpDate.Value = now.Date;
        // The time picker carries a fixed dummy date and drops seconds, so 14:37:52 UTC shows as
        // 14:37.
        _dpTime.Value = new DateTime(2000, 1, 1, now.Hour, now.Minute, 0);
    }

    private void Recalculate()
    {
        // The fallbacks match the placeholder location, so text that fails to parse, such as
        // "abc", silently gives 40 or -105.
        double lat = ParseD(_txtLat.Text, 40);
        double lon = ParseD(_txtLon.Text, -105);
        var d = _dpDate.Value.Date;
        var t = _dpTime.Value;
        // Joins the day from the date picker with the clock time from the time picker and marks
        // the result UTC. For example, 2024-06-21 and 12:30:00 become 2024-06-21 12:30:00 UTC.
        var local = new DateTime(d.Year, d.Month, d.Day, t.Hour, t.Minute, t.Second, DateTimeKind.Utc);
        var sp = SunPositionCalculator.Calculate(lat, lon, local);

        // ShowShading parses these boxes back, so shadows use the values of the last Recalculate,
        // rounded to at most two decimals.
        _txtElevation.Text = sp.ElevationDeg.ToString("0.##", CultureInfo.InvariantCulture);
        _txtAzimuth.Text = sp.AzimuthDeg.ToString("0.##", CultureInfo.InvariantCulture);
        _txtDayNight.Text = sp.IsNighttime ? "Night" : "Day";

        // Counts are read from the drawing on every Recalculate, so edits made while the dialog is
        // open appear after pressing Recalculate.
        CountObjects(out int trees, out int stations, out int fences, out int vegetation);
        _txtTrees.Text = trees.ToString(CultureInfo.InvariantCulture);
        _txtStations.Text = stations.ToString(CultureInfo.InvariantCulture);
        _txtFences.Text = fences.ToString(CultureInfo.InvariantCulture);
        _txtVegetation.Text = vegetation.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// All outputs are zeroed first, so a missing document yields four zeros.
    /// </summary>
    private static void CountObjects(out int trees, out int stations, out int fences, out int vegetation)
    {
        trees = stations = fences = vegetation = 0;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Local counters are needed because C# lambdas cannot capture out parameters; they are
            // copied to the outputs after the walk.
            int treeCount = 0, stationCount = 0, fenceCount = 0, vegetationCount = 0;
            // Walk every model-space entity (top level + block-nested), so shading
            // objects drawn inside a block aren't silently missed from the counts.
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) =>
            {
                if (ent == null) return;
                string lyr = ent.Layer ?? "";
                // Stations and vegetation accept any of the three polyline kinds, while trees must
                // be circles.
                bool isPoly = ent is Polyline || ent is Polyline2d || ent is Polyline3d;
                if (lyr == LayerObjectPrefix + "TREE" && ent is Circle) treeCount++;
                if (lyr == LayerObjectPrefix + "STATION" && isPoly) stationCount++;
                // Fences count when they sit on a fence layer and are linear civil entities.
                if (CivilLayers.IsFenceLayer(lyr)
                    && CivilDrawingTraversal.IsLinearCivilEntity(ent)) { fenceCount++; }
                if (lyr == LayerObjectPrefix + "VEGETATION" && isPoly) vegetationCount++;
            });
            // The walk only reads, and committing simply ends the transaction cleanly.
            tr.Commit();
            trees = treeCount; stations = stationCount;
            fences = fenceCount; vegetation = vegetationCount;
        }
    }

    /// <summary>
    /// Errors are written to the AutoCAD command line rather than shown in the dialog.
    /// </summary>
    private void ShowShading()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        try
        {
            // Converts between the meter constants and drawing units for the active drawing.
            double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
            // Elevation or azimuth text that fails to parse becomes 0. The returned value is the
            // number of tails drawn, which is reported below.
            int count = ShadeProjection.DropShadowTails(
                doc.Database,
                ParseD(_txtElevation.Text, 0),
                ParseD(_txtAzimuth.Text, 0),
                AssumedTreeHeightM,
                AssumedStationHeightM,
                AssumedFenceHeightM,
                MaxShadowLengthM,
                LayerShadows,
                metersPerUnit);
            ed.WriteMessage($"\nLEAFSHADING: drew {count} shadow tails on {LayerShadows}.");
        }
        catch (System.Exception ex) { ed.WriteMessage("\nLEAFSHADING show error: " + ex.Message); }
    }

    private void ClearShading()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        try
        {
            // Only the shadow output layer is wiped; the source object layers are left untouched.
            int removed = ShadeProjection.WipeLayer(doc.Database, LayerShadows);
            ed.WriteMessage($"\nLEAFSHADING: cleared {removed} entities from {LayerShadows}.");
        }
        catch (System.Exception ex) { ed.WriteMessage("\nLEAFSHADING clear error: " + ex.Message); }
    }

    /// <summary>
    /// Lays out a two-column grid with columns at x = 10 and x = 215 and rows 32 pixels apart. For
    /// example, row 1 and column 1 puts the label at (215, 63) and the box at (315, 60). Read-only
    /// boxes get the control background color.
    /// </summary>
    private static TextBox AddRow(GroupBox parent, string label, int row, int col, bool readOnly)
    {
        int x = col == 0 ? 10 : 215;
        int y = 28 + row * 32;
        parent.Controls.Add(new Label { Text = label, Left = x, Top = y + 3, Width = 100 });
        var tb = new TextBox { Left = x + 100, Top = y, Width = 95, ReadOnly = readOnly,
            BackColor = readOnly ? SystemColors.Control : SystemColors.Window };
        parent.Controls.Add(tb);
        return tb;
    }

    /// <summary>
    /// Invariant culture means "40.5" parses on any locale. "40,5" fails because thousands
    /// separators aren't allowed, so it returns the default.
    /// </summary>
    private static double ParseD(string s, double dflt)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : dflt;

    /// <summary>
    /// Uses the latitude and longitude text and the picked date, not the last recalculated values.
    /// </summary>
    private void ApplySolarPreset(SolarPreset preset)
    {
        double lat = ParseD(_txtLat.Text, 40);
        double lon = ParseD(_txtLon.Text, -105);
        var date = _dpDate.Value.Date;
        var (sunriseUtc, noonUtc, sunsetUtc) = SunPositionCalculator.GetSolarTimesUtc(lat, lon, date);
        DateTime? pick = preset switch
        {
            SolarPreset.Sunrise => sunriseUtc,
            SolarPreset.Noon => noonUtc,
            SolarPreset.Sunset => sunsetUtc,
            _ => null,
        };
        // A null time for the chosen event, or an unlisted preset, shows a message and leaves the
        // time picker unchanged.
        if (pick == null)
        {
            MessageBox.Show(this,
                $"No {preset} at this latitude on {date:yyyy-MM-dd} - polar day or polar night. "
                + "Pick a different date or change the latitude.",
                "Shading analysis", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var u = pick.Value;
        // Unlike LoadFields, this keeps seconds. Only the time of day is copied; the date picker
        // keeps its date.
        _dpTime.Value = new DateTime(2000, 1, 1, u.Hour, u.Minute, u.Second);
        Recalculate();
    }
}
