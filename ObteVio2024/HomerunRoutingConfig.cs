using System;

namespace ObteVio
{
    /// <summary>
    /// Per-drawing settings of the DC homerun router (stored in DrawingPropertiesJson.HomerunRouting):
    /// the layer the routed homeruns go on, from how many strings the full civil-aware router is
    /// used, the corridor cost multipliers (below 1 makes a corridor cheaper than open ground),
    /// bend radius and fence buffer in drawing units, and the DC wire gauge by run length.
    /// </summary>
    public class HomerunRoutingConfig
    {
        public const string DefaultDcHomerunLayer = "LEAF-DC-HOMERUN";
        public const int DefaultFullRoutingStringThreshold = 100;
        public const double DefaultTrayCostMultiplier = 0.55;
        public const double DefaultTrenchCostMultiplier = 0.7;
        public const double DefaultOpenGroundCostMultiplier = 1.0;
        public const double DefaultMinBendRadiusDrawingUnits = 24.0;
        public const double DefaultFenceBufferDrawingUnits = 60.0;
        public const double DefaultDcGaugeLengthLimitFt = 400.0;
        public const string DefaultShortRunDcGauge = "3 AWG";
        public const string DefaultLongRunDcGauge = "1/0 AWG";

        public string DcHomerunLayer { get; set; }
        public int FullRoutingStringThreshold { get; set; }
        public double TrayCostMultiplier { get; set; }
        public double TrenchCostMultiplier { get; set; }
        public double OpenGroundCostMultiplier { get; set; }
        public double MinBendRadiusDrawingUnits { get; set; }
        public double FenceBufferDrawingUnits { get; set; }
        /// <summary>Runs up to this length (ft) take ShortRunDcGauge, longer ones LongRunDcGauge.</summary>
        public double DcGaugeLengthLimitFt { get; set; }
        public string ShortRunDcGauge { get; set; }
        public string LongRunDcGauge { get; set; }

        public static HomerunRoutingConfig CreateDefault()
        {
            var config = new HomerunRoutingConfig();
            config.EnsureDefaults();
            return config;
        }

        /// <summary>Fills every value that is missing or out of range (from JSON saved before it
        /// existed) with its default; valid values stay.</summary>
        public void EnsureDefaults()
        {
            if (string.IsNullOrWhiteSpace(DcHomerunLayer)) DcHomerunLayer = DefaultDcHomerunLayer;
            if (FullRoutingStringThreshold <= 0) FullRoutingStringThreshold = DefaultFullRoutingStringThreshold;
            if (!Positive(TrayCostMultiplier)) TrayCostMultiplier = DefaultTrayCostMultiplier;
            if (!Positive(TrenchCostMultiplier)) TrenchCostMultiplier = DefaultTrenchCostMultiplier;
            if (!Positive(OpenGroundCostMultiplier)) OpenGroundCostMultiplier = DefaultOpenGroundCostMultiplier;
            if (!Positive(MinBendRadiusDrawingUnits)) MinBendRadiusDrawingUnits = DefaultMinBendRadiusDrawingUnits;
            if (!Positive(FenceBufferDrawingUnits)) FenceBufferDrawingUnits = DefaultFenceBufferDrawingUnits;
            if (!Positive(DcGaugeLengthLimitFt)) DcGaugeLengthLimitFt = DefaultDcGaugeLengthLimitFt;
            if (string.IsNullOrWhiteSpace(ShortRunDcGauge)) ShortRunDcGauge = DefaultShortRunDcGauge;
            if (string.IsNullOrWhiteSpace(LongRunDcGauge)) LongRunDcGauge = DefaultLongRunDcGauge;
        }

        /// <summary>The DC homerun gauge for a run of this length in feet.</summary>
        public string SelectDcGauge(double lengthFt)
        {
            EnsureDefaults();
            return lengthFt <= DcGaugeLengthLimitFt ? ShortRunDcGauge : LongRunDcGauge;
        }

        private static bool Positive(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
