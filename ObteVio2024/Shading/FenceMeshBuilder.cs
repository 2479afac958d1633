using System;
using System.Collections.Generic;

namespace ObteVio.Shading {
    // One polyline run of fence vertexes selected from layer geometry.
    // Pts are drawing-unit XYZ; where Z is missing, zero or NaN the vertex is
    // draped from the supplied terrain grid (or flat elevation).
    public sealed class FenceRunInput {
        /// <summary>
        /// Entries that are null or have fewer than two values are dropped. A run needs at least
        /// two usable vertexes to produce any segment.
        /// </summary>
        public List<double[]> Pts { get; set; }
        public bool Closed { get; set; }            // true handles a closed polyline like a gate/loop
        public string SourceLayer { get; set; }     // evidence only
    }

    // What the feature engine needs to build a draped fence mesh. Heights come in
    // FEET and are converted to drawing units by the builder.
    public sealed class FenceMeshRequest {
        public List<FenceRunInput> Runs { get; set; }
        public VegetationTerrainGrid Terrain { get; set; }   // pass null to drape from Pt.Z / flat
        public double FlatBaseZ { get; set; }                // used when both Pt.Z and Terrain are unavailable
        // Vertical fence height above the drape floor: 6.561679790026246 ft.
        public double HeightFeet { get; set; } = 6.561679790026246;
        // Fence thickness: 0.32808398950131235 ft (about 4 inches).
        public double HalfWidthFeet { get; set; } = 0.32808398950131235;
        // DRAWING-FILE units expressed in metres per unit (metres 1.0, feet 0.3048,
        // inches 0.0254, millimetres 0.001). This converts both real world-size fence
        // dimensions above from FEET into the drawing's own unit convention -- the one
        // the layer's vertexes already use. Default 0.3048 assumes a drawing in feet.
        public double MetersPerUnit { get; set; } = 0.3048;
    }

    // One meshed vertical fence segment. The coordinates are in drawing units;
    // thickness fields are the requested fence thickness converted into the
    // same units.
    public sealed class FenceSegment {
        public double AX { get; set; }
        public double AY { get; set; }
        public double AZ { get; set; }
        public double BX { get; set; }
        public double BY { get; set; }
        public double BZ { get; set; }
        public double HeightDrawingUnits { get; set; }
        public double HalfWidthDrawingUnits { get; set; }
    }

    public sealed class FenceMeshResult {
        public List<double[]> Faces { get; set; } = new List<double[]>();   // 12 doubles each: bottom A, bottom B, top B, top A
        public List<FenceSegment> FenceSegments { get; set; } = new List<FenceSegment>();
        public int Runs { get; set; }
        public int Segments { get; set; }          // total segments drapable on this pass
        public int MeshFaces { get; set; }         // 2 triangles per segment
        public int SkippedSegments { get; set; }
        public int ClippedSegments { get; set; }
        public double HeightDrawingUnits { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public bool UsedTerrainGrid { get; set; }
    }

    public static class FenceMeshBuilder {
        // Exact international foot-to-metre conversion. Every real world-size fence
        // dimension arrives in FEET (FenceMeshRequest.HeightFeet/HalfWidthFeet) and
        // is converted to drawing units here.
        private const double FeetToMeters = 0.3048;

        public static FenceMeshResult Build(FenceMeshRequest req) {
            var result = new FenceMeshResult();
            if (req == null) return result;
            // A non-positive or tiny MetersPerUnit falls back to 1.0, so the division below can
            // never hit zero. The value is metres per drawing unit.
            double metresPerUnit = req.MetersPerUnit > 1e-12 ? req.MetersPerUnit : 1.0;
            // Feet go to metres, then to drawing units. For example, 6.5617 ft × 0.3048 = 2.0 m,
            // which is 6.5617 units in a feet drawing or 2.0 in a metre drawing.
            double heightUnits = req.HeightFeet * FeetToMeters / metresPerUnit;
            double halfWidthUnits = req.HalfWidthFeet * FeetToMeters / metresPerUnit;
            result.HeightDrawingUnits = heightUnits;
            // A zero or negative height stops the build before any run is read. Only this warning
            // is returned.
            if (heightUnits <= 0) { result.Warnings.Add("Fence height must be positive."); return result; }

            // A null terrain gives a flat surface at FlatBaseZ. UsedTerrainGrid is true only when
            // a real grid is in use.
            IShadeTerrain terrain = ShadeTerrain.GridOrFlat(req.Terrain, req.FlatBaseZ);
            result.UsedTerrainGrid = terrain is GridShadeTerrain;

            foreach (var run in req.Runs ?? new List<FenceRunInput>()) {
                var pts = run?.Pts;
                if (pts == null || pts.Count < 2) continue;
                result.Runs++;
                // Resolve Z for every vertex first.
                var resolved = new List<double[]>(pts.Count);
                foreach (var p in pts) {
                    if (p == null || p.Length < 2) continue;
                    // A Z of exactly zero is treated as missing and re-draped, so a vertex that
                    // truly lies at zero elevation takes the terrain value instead.
                    double z = p.Length >= 3 && !double.IsNaN(p[2]) && Math.Abs(p[2]) > 1e-9
                        ? p[2]
                        : (terrain.ZAt(p[0], p[1]) ?? double.NaN);
                    resolved.Add(new double[] { p[0], p[1], z });
                }
                int n = resolved.Count;
                if (n < 2) continue;
                // A closed run adds a segment from the last vertex back to the first. So 4
                // vertexes give 4 segments instead of 3.
                int segCount = run.Closed ? n : n - 1;
                for (int i = 0; i < segCount; i++) {
                    var a = resolved[i];
                    var b = resolved[(i + 1) % n];
                    bool clipped = false;
                    // Only segments with an undrapable end are clipped to the grid's extent and
                    // re-sampled. Segments that already have Z pass through unclipped, even
                    // outside the grid.
                    if (double.IsNaN(a[2]) || double.IsNaN(b[2])) {
                        VegetationTerrainGrid bb = req.Terrain;
                        // Without a grid there is no rectangle to clip to, so the segment is
                        // skipped. A clip that collapses to a point is also skipped.
                        if (!result.UsedTerrainGrid
                            || !SegmentClip.TryClipToRect(a[0], a[1], b[0], b[1],
                                bb.MinX, bb.MinY, bb.MaxX, bb.MaxY,
                                out double ax, out double ay, out double bx, out double by)
                            || (Math.Abs(ax - bx) < 1e-9 && Math.Abs(ay - by) < 1e-9)) {
                            result.SkippedSegments++; continue;
                        }
                        double az = terrain.ZAt(ax, ay) ?? double.NaN;
                        double endZ = terrain.ZAt(bx, by) ?? double.NaN;
                        if (double.IsNaN(az) || double.IsNaN(endZ)) { result.SkippedSegments++; continue; }
                        a = new[] { ax, ay, az };
                        b = new[] { bx, by, endZ };
                        clipped = true;
                    }
                    // A zero-length segment is dropped without being counted as skipped.
                    if (Math.Abs(a[0] - b[0]) < 1e-9 && Math.Abs(a[1] - b[1]) < 1e-9)
                        continue; // degenerate

                    // The four corners of the height-extruded vertical fence wall.
                    result.Faces.Add(new double[] {
                        a[0], a[1], a[2],
                        b[0], b[1], b[2],
                        b[0], b[1], b[2] + heightUnits,
                        a[0], a[1], a[2] + heightUnits
                    });
                    result.FenceSegments.Add(new FenceSegment {
                        AX = a[0], AY = a[1], AZ = a[2],
                        BX = b[0], BY = b[1], BZ = b[2],
                        HeightDrawingUnits = heightUnits,
                        HalfWidthDrawingUnits = halfWidthUnits
                    });
                    result.Segments++;
                    result.MeshFaces++;
                    if (clipped) result.ClippedSegments++;
                }
            }

            // With at least one run but no faces, the warning states that no drapable segment was
            // produced.
            if (result.Runs == 0) result.Warnings.Add("No fence runs supplied.");
            else if (result.MeshFaces == 0)
                result.Warnings.Add("No drapable fence segments (no source Z and no terrain).");

            return result;
        }

        // Flatten the quad faces into the engine's flat triangle array
        // (9 doubles per triangle).
        public static List<double> ToTriangleStream(FenceMeshResult result) {
            var stream = new List<double>();
            if (result?.Faces == null) return stream;
            foreach (var quad in result.Faces) {
                // Each "face" is 12 doubles (4 corners); corners 0,1,2 form
                // triangle 1, corners 0,2,3 form triangle 2.
                stream.Add(quad[0]); stream.Add(quad[1]); stream.Add(quad[2]);
                stream.Add(quad[3]); stream.Add(quad[4]); stream.Add(quad[5]);
                stream.Add(quad[6]); stream.Add(quad[7]); stream.Add(quad[8]);
                stream.Add(quad[0]); stream.Add(quad[1]); stream.Add(quad[2]);
                stream.Add(quad[6]); stream.Add(quad[7]); stream.Add(quad[8]);
                stream.Add(quad[9]); stream.Add(quad[10]); stream.Add(quad[11]);
            }
            return stream;
        }
    }
}
