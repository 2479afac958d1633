/*
 * Serializable pile station holding axial offset, kind, cross-axis offset and label.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;     

namespace ObteVio
{
    public class PileStation
    {
        /// <summary>Axial distance (m) from the start of the station axis.</summary>
        public double OffsetM { get; set; }

        /// <summary>
        /// Written to JSON as the enum name, not its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PileStationKind Kind { get; set; }

        public double CrossAxisOffsetM { get; set; }

        public string Label { get; set; } = "";

        /// <summary>
        /// A null Label becomes empty in the copy.
        /// </summary>
        public PileStation Clone() => new PileStation
        {
            OffsetM = OffsetM,
            Kind = Kind,
            Label = Label ?? "",
            CrossAxisOffsetM = CrossAxisOffsetM
        };
    }
}
