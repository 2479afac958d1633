using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObteVio {
    /// <summary>
    /// Portable module-frame specification used to materialize a larger row/column array.
    /// A preset owns the module dimensions, framing pattern, rotation, and optional gaps.
    /// </summary>
    public class FramePreset {
        public const double DefaultAxisAzimuthDeg = 180.0;
        public const double DefaultRomMinDeg = -60.0;
        public const double DefaultRomMaxDeg = 60.0;
        public const double DefaultHeightAtLowPoseM = 0.8;
        public const double DefaultHeightAtHighPoseM = 1.62;
        public const double DefaultMaxNsSlopePct = 8.5;
        public const double DefaultMaxRowToRowEwSlopePct = 10.0;

        /// <summary>
        /// User-facing preset name.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Name of the inverter type associated with this preset.
        /// </summary>
        public string InverterTypeName { get; set; } = "";

        /// <summary>
        /// AutoCAD color index used for preset preview and generated geometry.
        /// </summary>
        public int ColorIndex { get; set; } = 7;

        /// <summary>
        /// Individual module length in meters.
        /// </summary>
        public double ModuleLengthM { get; set; }

        /// <summary>
        /// Individual module width in meters.
        /// </summary>
        public double ModuleWidthM { get; set; }

        /// <summary>
        /// Module thickness in meters.
        /// </summary>
        public double ModuleThicknessM { get; set; }

        /// <summary>
        /// Nominal module power in watts peak.
        /// </summary>
        public int ModulePowerWp { get; set; }

        /// <summary>
        /// Framing pattern as a single enum value.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FramingType FramingType { get; set; }

        /// <summary>
        /// Module orientation: Landscape or Portrait.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ModuleOrientation Orientation { get; set; }

        /// <summary>
        /// Number of row positions in the expanded frame.
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// Number of column positions in the expanded frame.
        /// </summary>
        public int Columns { get; set; }

        /// <summary>
        /// Nominal tilt angle in degrees.
        /// </summary>
        public double TiltDegrees { get; set; }

        /// <summary>
        /// Tracker axis azimuth in degrees.
        /// </summary>
        public double AxisAzimuthDeg { get; set; } = DefaultAxisAzimuthDeg;

        /// <summary>
        /// Minimum intended tracker pan angle in degrees, relative to the simulation axis.
        /// </summary>
        public double RomMinDeg { get; set; } = DefaultRomMinDeg;

        /// <summary>
        /// Maximum intended tracker pan angle in degrees, relative to the simulation axis.
        /// </summary>
        public double RomMaxDeg { get; set; } = DefaultRomMaxDeg;

        /// <summary>
        /// Drive-column axis height when the tracker is at <see cref="RomMinDeg"/>.
        /// </summary>
        public double HeightAtLowPoseM { get; set; } = DefaultHeightAtLowPoseM;

        /// <summary>
        /// Drive-column axis height when the tracker is at <see cref="RomMaxDeg"/>.
        /// </summary>
        public double HeightAtHighPoseM { get; set; } = DefaultHeightAtHighPoseM;

        /// <summary>
        /// Maximum allowed north-south grade in percent.
        /// </summary>
        public double MaxNsSlopePct { get; set; } = DefaultMaxNsSlopePct;

        /// <summary>
        /// Maximum allowed row-to-row east-west grade in percent.
        /// </summary>
        public double MaxRowToRowEwSlopePct { get; set; } = DefaultMaxRowToRowEwSlopePct;

        /// <summary>
        /// Maximum same-row axial slope requested by the supplier, in percent.
        /// </summary>
        public double MaxAxialSlopePct { get; set; } = DefaultMaxNsSlopePct;

        /// <summary>
        /// Maximum cross-axis slope requested by the supplier, in percent.
        /// </summary>
        public double MaxCrossAxisSlopePct { get; set; } = DefaultMaxRowToRowEwSlopePct;

        /// <summary>
        /// Maximum row-to-row slope angle requested by the supplier, in degrees.
        /// </summary>
        public double MaxRowToRowSlopeDeg { get; set; } = 4.0;

        /// <summary>
        /// Maximum local slope in percent at which a frame is still placed.
        /// </summary>
        public double MaxSlopePercent { get; set; } = 15.0;

        /// <summary>
        /// Gap in meters between adjacent modules across the frame width.
        /// </summary>
        public double HorizontalGapM { get; set; }

        /// <summary>
        /// Gap in meters between adjacent modules along the frame height.
        /// </summary>
        public double VerticalGapM { get; set; }

        /// <summary>
        /// Physical tracker drive pack. Presets without the field receive the default
        /// uniform pack on first access.
        /// </summary>
        private TrackerPack _trackerPack;
        /// <summary>
        /// The pack is created lazily from Rows times Columns at first access, so a pack created
        /// before Rows or Columns change keeps the old count.
        /// </summary>
        public TrackerPack TrackerPack {
            get {
                if (_trackerPack == null) {
                    _trackerPack = TrackerPack.DefaultUniform(TargetModuleCount);
                }
                return _trackerPack;
            }
            set {
                // Assigning null creates a default pack, so the getter never returns null.
                _trackerPack = value ?? TrackerPack.DefaultUniform(TargetModuleCount);
            }
        }

        /// <summary>
        /// Frame nameplate rating in kilowatts peak: rows × columns × wattage / 1000.
        /// </summary>
        [JsonIgnore]
        public double FramePowerKWp {
            get {
                // Integer multiplication happens before the division, so a very large product of
                // Rows, Columns and wattage could overflow int.
                return Rows * Columns * ModulePowerWp / 1000.0;
            }
        }

        /// <summary>
        /// Target number of ZB_Panels blocks to materialize from this preset.
        /// </summary>
        [JsonIgnore]
        public int TargetModuleCount {
            get {
                // Negative counts are clamped to zero, and the product is computed in long and
                // capped at int.MaxValue to avoid overflow.
                long rows = Rows < 0 ? 0L : Rows;
                long columns = Columns < 0 ? 0L : Columns;
                long product = rows * columns;
                return product > int.MaxValue ? int.MaxValue : (int)product;
            }
        }

        /// <summary>
        /// Name of the pile template applied to frames of this preset.
        /// </summary>
        public string PileTemplateName { get; set; } = "Full";

        /// <summary>
        /// Pile-grid parameters for frames of this preset.
        /// </summary>
        public PilingConfig Piling { get; set; } = new PilingConfig();

        public FramePreset() {
        }
    }
}
