using System;
using Newtonsoft.Json;

namespace ObteVio {
    /// <summary>
    /// Pile-grid parameters used by the pile editor.
    /// </summary>
    public class PilingConfig {
        public int HorizontalPolesPerFrame { get; set; } = 4;
        public int VerticalPolesPerGroup   { get; set; } = 2;
        public double PileDiameterM        { get; set; } = 0.15;  // meters
        public double PileRevealM          { get; set; } = 0.50;  // meters above grade
        public double PileEmbedmentM       { get; set; } = 1.50;  // meters below grade
        public double MinPileLengthM       { get; set; } = 1.0;   // meters - solver lower bound
        public double MaxPileLengthM       { get; set; } = 6.0;   // meters - solver upper bound
        /// <summary>
        /// The depth is derived from reveal plus embedment rather than stored; for example 0.5 +
        /// 1.5 = 2.0 m.
        /// </summary>
        public double PileDepthM {
            get => PileRevealM + PileEmbedmentM;
            // Setting the depth changes only the embedment, clamped at zero, so a depth below the
            // reveal reads back as the reveal alone.
            set => PileEmbedmentM = Math.Max(0.0, value - PileRevealM);
        }

        /// <summary>
        /// Derived from the two pole counts, so it is not serialized; for example 4 × 2 = 8 piles.
        /// </summary>
        [JsonIgnore]
        public int PilesPerFrame => HorizontalPolesPerFrame * VerticalPolesPerGroup;
    }
}
