/*
 * LEAFSHADINGSHOWAT previews shadows for a chosen site and UTC moment. It resolves default
 * coordinates from the drawing and prompts for latitude, longitude and the date and time. It then
 * computes the sun's elevation and azimuth and draws shadow tail lines for placed objects using
 * fixed assumed heights. When both a terrain grid and a DSM grid can be read, it also draws tails
 * for DSM cells that stand high enough above the terrain. Counts of both kinds of lines are
 * reported, and a telemetry event records the outcome.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFSHADINGSHOWAT — preview shade/shadow over the placed shading
    /// objects at a specific date/time/location.
    ///
    /// Computes the sun vector for the entered (lat, lon, date, time) and
    /// draws shadow tail lines on a dedicated layer. See
    /// ShadeProjection.DropShadowTails for the algorithm.
    /// </summary>
    public class LeafShadingShowAtCommand
    {
        // Assumed heights from which shadow lines are projected.
        private const double AssumedTreeHeightM    = 6.0;
        /// <summary>
        /// These fixed heights are the values passed to DropShadowTails for the tree, station and
        /// fence kinds in every run.
        /// </summary>
        private const double AssumedStationHeightM = 2.5;
        private const double AssumedFenceHeightM   = 2.0;
        /// <summary>
        /// The cap is in metres; metersPerUnit is passed alongside it so it can be applied in
        /// drawing units.
        /// </summary>
        private const double MaxShadowLengthM      = 200.0;
        private const string LayerShadows = "LEAF-PVCASE-SHADOWS";

        // Terrain shadow ray-march threshold. Cells taller than this above
        // ground contribute to the shadow silhouette; lower features don't.
        private const double DsmShadowMinHeightM = 2.0;

        [CommandMethod("LEAFSHADINGSHOWAT")]
        public void LeafShadingShowAt()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (System.IDisposable telemetryScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSHADINGSHOWAT"))
            using (ObteVio.Performance.PerformanceCommandRunner.Begin(
                "LEAFSHADINGSHOWAT",
                doc))
            {
                try
                {
                    // Resolve the default site location; each prompt below
                    // shows the resolved value as the default.
                    ShadingSiteLocationDefaults.Resolve(
                        doc.Database,
                        out double defaultLat,
                        out double defaultLon,
                        out bool   resolved,
                        out string source);
                    // Shown only when Resolve reports the location as not resolved; source names
                    // where the fallback came from.
                    if (!resolved)
                    {
                        ed.WriteMessage(
                            $"\nLEAFSHADINGSHOWAT: defaulting site location from {source} " +
                            $"({defaultLat:F5}, {defaultLon:F5}).");
                    }

                    // PromptDbl returns NaN on cancel. Latitude and longitude are the only prompts
                    // checked for it before continuing.
                    double lat = PromptDbl(ed, "Latitude (deg N)", defaultLat, allowNeg: true);
                    if (double.IsNaN(lat))
                    {
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                        {
                            ["command_status"] = "Cancelled"
                        });
                        return;
                    }
                    double lon = PromptDbl(ed, "Longitude (deg E)", defaultLon, allowNeg: true);
                    if (double.IsNaN(lon))
                    {
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                        {
                            ["command_status"] = "Cancelled"
                        });
                        return;
                    }
                    // The int cast truncates toward zero, so 6.9 becomes month 6. An impossible
                    // combination such as month 13 makes the DateTime constructor throw, which the
                    // catch below reports as Failed.
                    int year  = (int)PromptDbl(ed, "Year",  2026, allowNeg: false);
                    int month = (int)PromptDbl(ed, "Month", 6,    allowNeg: false);
                    int day   = (int)PromptDbl(ed, "Day",   21,   allowNeg: false);
                    int hour  = (int)PromptDbl(ed, "Hour (UTC)", 18, allowNeg: false);
                    int min   = (int)PromptDbl(ed, "Minute", 0,   allowNeg: false);

                    // The hour is taken as UTC, not local site time, as the Hour prompt states.
                    var when = new DateTime(year, month, day, hour, min, 0, DateTimeKind.Utc);
                    SunPosition sun = SunPositionCalculator.Calculate(lat, lon, when);

                    // Resolve the drawing's meters-per-unit once so the shadow
                    // length cap is applied in drawing units.
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();

                    // If the sun is below the horizon, the tails we draw
                    // aren't real shadows — flag to user.
                    ed.WriteMessage(
                        $"\nLEAFSHADINGSHOWAT: sun @ {when:yyyy-MM-dd HH:mm}Z " +
                        $"lat={lat:F3} lon={lon:F3} → " +
                        $"elev={sun.ElevationDeg:F2}° az={sun.AzimuthDeg:F2}° " +
                        $"({(sun.IsNighttime ? "night" : "day")})");

                    int drawn = ShadeProjection.DropShadowTails(
                        doc.Database,
                        sun.ElevationDeg,
                        sun.AzimuthDeg,
                        AssumedTreeHeightM,
                        AssumedStationHeightM,
                        AssumedFenceHeightM,
                        MaxShadowLengthM,
                        LayerShadows,
                        metersPerUnit);

                    // DSM-cell shadow ray-marching: projects shadow for any
                    // cell ≥ DsmShadowMinHeightM above its underlying terrain.
                    int dsmDrawn = 0;
                    TerrainGridInterpolator? terrain =
                        TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit);
                    TerrainGridInterpolator? dsm =
                        TerrainCommand.TryReadDsmInterpolator(doc.Database, metersPerUnit);
                    // DSM tails need both grids; if either cannot be read, dsmDrawn stays 0.
                    if (terrain != null && dsm != null)
                    {
                        dsmDrawn = ShadeProjection.DropShadowTailsFromDsm(
                            doc.Database, terrain, dsm,
                            sun.ElevationDeg, sun.AzimuthDeg,
                            DsmShadowMinHeightM, MaxShadowLengthM,
                            LayerShadows, metersPerUnit);
                    }

                    ed.WriteMessage(
                        $"\nLEAFSHADINGSHOWAT: drew {drawn} object-tail + {dsmDrawn} " +
                        $"DSM-cell shadow lines on {LayerShadows}.\n");

                Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_object_tails"] = drawn.ToString(),
                    ["count_dsm_tails"] = dsmDrawn.ToString()
                });
            }
                catch (System.Exception ex)
            {
                // Unlike the other commands in this namespace, only the exception message is
                // printed, not its type name.
                ed.WriteMessage("\nLEAFSHADINGSHOWAT error: " + ex.Message + "\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
            }
        }

        /// <summary>
        /// Enter returns dflt, a typed value returns that value, and any other status returns NaN.
        /// The prompt text shows dflt in angle brackets, e.g. "Month &lt;6&gt;: ".
        /// </summary>
        private static double PromptDbl(Editor ed, string label, double dflt, bool allowNeg)
        {
            var opts = new PromptDoubleOptions($"\n{label} <{dflt}>: ")
            {
                AllowNone = true,
                AllowNegative = allowNeg,
                DefaultValue = dflt,
                UseDefaultValue = true
            };
            PromptDoubleResult r = ed.GetDouble(opts);
            if (r.Status == PromptStatus.None) return dflt;
            return r.Status == PromptStatus.OK ? r.Value : double.NaN;
        }
    }
}
