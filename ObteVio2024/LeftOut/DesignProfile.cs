using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace ObteVio
{
    /// <summary>
    /// A named design profile: the project preset (Settings) together with the
    /// drawing's <see cref="DrawingStateSnapshot"/> (naming counters +
    /// zone/voltage assignments) and the last ReOpt results.
    /// </summary>
    public class DesignProfile
    {
        /// <summary>
        /// Name and Prefix together form the display text, for example "[A] Roof East".
        /// </summary>
        public string Name { get; set; }
        public string Prefix { get; set; }
        public ProjectPreset Settings { get; set; }
        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// Per-design counters + zone/voltage assignments.
        /// </summary>
        public DrawingStateSnapshot DrawingState { get; set; }

        /// <summary>
        /// Last ReOpt results for this design.
        /// </summary>
        public ReOptSnapshot ReOptResults { get; set; }

        public override string ToString()
        {
            return "[" + Prefix + "] " + Name;
        }

        /// <summary>
        /// Layers whose contents belong to ONE design.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static readonly string[] ProfileScopedLayers = new[]
        {
            "String", "Panel Group", "Feeder", "HOMERUN-TRUNK", "HOMERUN-BRANCH",
            "Optimizers", "LEAF-ZONEHEIGHT", "Inverter", "Inverters",
        };
    }
}
