/*
 * An AutoCAD command that builds nine small elevation grids, passes each through
 * TerrainMeshBuilder.Build, and writes every resulting face as one CSV row to a temp file. Eight
 * 2x2 grids rise by a height derived from a requested slope percentage, and one 3x3 grid uses a
 * fixed elevation table. Each fixture method builds its mesh and hands it to EmitFaces, and all of
 * them append to one shared StringBuilder after the header. The file is written only after every
 * fixture succeeds; any exception is shown in the editor instead.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio
{
    public class MeshBuildDemoCommand
    {
        /// <summary>
        /// Spans are in degrees and are used as grid steps by the 2x2 fixtures and the 3x3 grid.
        /// </summary>
        private const double BDY_LAT_SPAN = 0.001;
        private const double BDY_LON_SPAN = 0.001;
        /// <summary>
        /// Used only by the diagonal fixture. These hold the same values as the BDY spans, so F8
        /// has the same geometry as the other 2x2 fixtures.
        /// </summary>
        private const double DIAG_LAT_SPAN = 0.001;
        private const double DIAG_LON_SPAN = 0.001;

        [CommandMethod("LEAFMESHBUILDDEMO")]
        public void LeafMeshBuildDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            try
            {
                var sb = new StringBuilder();
                // The invariant culture makes every number use '.' as its decimal separator, so no
                // number value can add an extra comma to a CSV row.
                var inv = CultureInfo.InvariantCulture;
                // The 18 header columns must stay in the same order as the 18 values that
                // EmitFaces joins for each face.
                sb.AppendLine("Fixture,FaceIndex,Rows,Cols,P1_Lat,P1_Lon,P1_Elev,P2_Lat,P2_Lon,P2_Elev,P3_Lat,P3_Lon,P3_Elev,P4_Lat,P4_Lon,P4_Elev,SlopePct,Bucket");

                // ---- Fixtures 1..7: values around each bucket boundary plus values inside each bucket ----

                // F1: 3% -> Green
                EmitTwoByTwo(sb, inv, "F1_GREEN_3PCT", targetSlopePct: 3.0);
                // F2: 4.99% -> just under 5%
                EmitTwoByTwo(sb, inv, "F2_JUST_UNDER_5", targetSlopePct: 4.99);
                // F3: 5.01% -> just over 5%
                EmitTwoByTwo(sb, inv, "F3_JUST_OVER_5", targetSlopePct: 5.01);
                // F4: 10% -> Yellow mid-band
                EmitTwoByTwo(sb, inv, "F4_MID_YELLOW", targetSlopePct: 10.0);
                // F5: 14.99% -> just under 15%
                EmitTwoByTwo(sb, inv, "F5_JUST_UNDER_15", targetSlopePct: 14.99);
                // F6: 15.01% -> just over 15%
                EmitTwoByTwo(sb, inv, "F6_JUST_OVER_15", targetSlopePct: 15.01);
                // F7: 25% -> Red
                EmitTwoByTwo(sb, inv, "F7_GT15_RED_25PCT", targetSlopePct: 25.0);

                // F8: Diagonal-exclusion fixture.
                EmitDiagonalExclude(sb, inv);

                // F9: 3x3 grid — the lattice grows to (Rows-1)*(Cols-1)=4 faces.
                EmitThreeByThree(sb, inv);

                string path = Path.Combine(Path.GetTempPath(), "leafmeshbuild_demo.csv");
                // ASCII fits the labels and digits written here; Encoding.ASCII would turn any
                // non-ASCII character into '?'.
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);

                var fi = new FileInfo(path);
                ed.WriteMessage($"\nLEAFMESHBUILDDEMO -- wrote {fi.Length} bytes " + $"to {path}.");
                // The fixture and face totals are fixed text rather than counts taken from the
                // meshes, so they must be edited if fixtures change.
                ed.WriteMessage($"\n  8 x 2x2 fixtures (Green/Yellow/Red + boundary-bracketing + diagonal-exclude) + 1 x 3x3 grid (4 faces). 12 faces total.");
                ed.WriteMessage($"\n  Invariants: SCHEMA / ROW_COUNT / FIXTURE_FACE_COUNT / SLOPE_REIMPL / BUCKET_CLASSIFY / BOUNDARY_5 / BOUNDARY_15 / DIAGONAL_EXCLUDE / GRID_3X3.");
            }
            catch (Exception e)
            {
                ed.WriteMessage($"\nLEAFMESHBUILDDEMO error: {e.Message}");
            }
        }

        // Build a 2x2 grid at a fixed lat/lon spacing. H is the requested slope applied over the
        // east-west spacing; the corners are planted as NW=0, NE=H, SW=H, SE=2H.
        private static void EmitTwoByTwo(StringBuilder sb, CultureInfo inv, string fixtureLabel, double targetSlopePct)
        {
            // The haversine distance for one longitude step away from the origin; the slope height
            // is scaled by this distance.
            double diagDistM = TerrainMeshBuilder.HaversineMeters(0d, 0d, 0d, BDY_LON_SPAN);
            // For example, a 10% target gives h = 0.1 × D, so the two one-step corners sit at 0.1D
            // and the far corner sits at 0.2D.
            double h         = (targetSlopePct / 100.0) * diagDistM;
            var p1 = new ElevationPoint { Lat = 0.0, Lon = 0.0,           ElevationMeters = 0.0 };
            var p2 = new ElevationPoint { Lat = 0.0, Lon = BDY_LON_SPAN,  ElevationMeters = h };
            var p3 = new ElevationPoint { Lat = BDY_LAT_SPAN, Lon = BDY_LON_SPAN, ElevationMeters = 2 * h };
            var p4 = new ElevationPoint { Lat = BDY_LAT_SPAN, Lon = 0.0,  ElevationMeters = h };
            // The points are listed row by row, with latitude 0 first and longitude increasing
            // inside each row. This is the same order EmitThreeByThree uses, and swapping entries
            // would move elevations to other corners.
            ElevationPoint[] set = { p1, p2, p4, p3 };
            TerrainMesh m = TerrainMeshBuilder.Build(new List<ElevationPoint>(set), 2, 2);
            EmitFaces(sb, inv, fixtureLabel, 2, 2, m);
        }

        // Diagonal-exclusion fixture — same corner layout as the 2x2 fixtures with a 12.5 % slope.
        private static void EmitDiagonalExclude(StringBuilder sb, CultureInfo inv)
        {
            double diagDistM = TerrainMeshBuilder.HaversineMeters(0d, 0d, 0d, DIAG_LON_SPAN);
            // 12.5 lies between the 5% and 15% boundaries that F2–F6 bracket.
            double h         = (12.5 / 100.0) * diagDistM;
            var p1 = new ElevationPoint { Lat = 0.0,           Lon = 0.0,           ElevationMeters = 0.0 };
            var p2 = new ElevationPoint { Lat = 0.0,           Lon = DIAG_LON_SPAN, ElevationMeters = h };
            var p3 = new ElevationPoint { Lat = DIAG_LAT_SPAN, Lon = DIAG_LON_SPAN, ElevationMeters = 2 * h };
            var p4 = new ElevationPoint { Lat = DIAG_LAT_SPAN, Lon = 0.0,           ElevationMeters = h };
            ElevationPoint[] set = { p1, p2, p4, p3 };
            TerrainMesh m = TerrainMeshBuilder.Build(new List<ElevationPoint>(set), 2, 2);
            EmitFaces(sb, inv, "F8_DIAGONAL_EXCLUDE", 2, 2, m);
        }

        // 3x3 grid with elevations rising towards the east, giving a 2-D lattice with positive slope.
        private static void EmitThreeByThree(StringBuilder sb, CultureInfo inv)
        {
            // elev[r, c] gives latitude step r and longitude step c. Every row runs 0 to 20, and
            // only row 2 changes the middle value (12 instead of 2), so faces built from rows 1–2
            // differ from faces built from rows 0–1.
            double[,] elev =
            {
                { 0,  2, 20 },   // row 0
                { 0,  2, 20 },   // row 1
                { 0, 12, 20 },   // row 2
            };

            // The points are appended row by row, so index = r*3 + c. For example, index 5 is r=1,
            // c=2 with elevation 20.
            var points = new List<ElevationPoint>();
            for (int r = 0; r < 3; r++)
            {
                double lat = r * BDY_LAT_SPAN;
                for (int c = 0; c < 3; c++)
                {
                    double lon = c * BDY_LON_SPAN;
                    points.Add(new ElevationPoint { Lat = lat, Lon = lon, ElevationMeters = elev[r, c] });
                }
            }
            // The point count (9) must equal rows × cols.
            TerrainMesh m = TerrainMeshBuilder.Build(points, 3, 3);
            EmitFaces(sb, inv, "F9_3X3_GRID", 3, 3, m);
        }

        /// <summary>
        /// Writes one row per face, in the order mesh.Faces yields them, and faceIdx restarts at 0
        /// for each fixture. The "R" round-trip format lets doubles be read back exactly.
        /// string.Join does no quoting, so labels must not contain commas.
        /// </summary>
        private static void EmitFaces(StringBuilder sb, CultureInfo inv,
            string fixtureLabel, int rows, int cols, TerrainMesh mesh)
        {
            int faceIdx = 0;
            foreach (TerrainFace f in mesh.Faces)
            {
                sb.AppendLine(string.Join(",",
                    fixtureLabel,
                    faceIdx.ToString(inv),
                    rows.ToString(inv),
                    cols.ToString(inv),
                    f.P1.Lat.ToString("R", inv), f.P1.Lon.ToString("R", inv), f.P1.ElevationMeters.ToString("R", inv),
                    f.P2.Lat.ToString("R", inv), f.P2.Lon.ToString("R", inv), f.P2.ElevationMeters.ToString("R", inv),
                    f.P3.Lat.ToString("R", inv), f.P3.Lon.ToString("R", inv), f.P3.ElevationMeters.ToString("R", inv),
                    f.P4.Lat.ToString("R", inv), f.P4.Lon.ToString("R", inv), f.P4.ElevationMeters.ToString("R", inv),
                    f.SlopePercent.ToString("R", inv),
                    f.Bucket.ToString()));
                faceIdx++;
            }
        }
    }
}
