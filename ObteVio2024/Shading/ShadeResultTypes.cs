/*
 * Plain data holders for the shading calculation. SunAngle and PanelSample pair an index with a
 * sun direction or a 3D sample point. ShadeResult collects per-panel and per-angle shade arrays,
 * the list of sun angles used, and several nullable weighted totals and a sky view factor that may
 * be left unset.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.Shading {
    public class SunAngle {
        public int Index { get; set; }
        public double AzimuthDeg { get; set; }
        /// <summary>Elevation angle above the horizon, degrees.</summary>
        public double AltitudeDeg { get; set; }
    }

    public class PanelSample {
        public int Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class ShadeResult {
        public double[,] ShadeByPanelAndAngle { get; set; }
        public double[] ArrayAverageByAngle { get; set; }
        public double[] PanelIrradianceWeightedShade { get; set; }
        public IReadOnlyList<SunAngle> SunAngles { get; set; }
        public double? BeamShadeTmyWeighted { get; set; }
        public double? PoaShadeTmyWeighted { get; set; }
        public double? PoaShadeWithDiffuseTmyWeighted { get; set; }
        public double? SkyViewFactor { get; set; }
        public double[] PanelShadeTmyWeighted { get; set; }
    }
}
