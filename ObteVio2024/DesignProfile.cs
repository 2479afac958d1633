/*
 * A named design profile holds a prefix, project preset settings, its creation time and snapshots
 * of drawing state and ReOpt results, and is serialized with Newtonsoft.Json. ProfileScopedLayers
 * lists the layer names tied to a profile and is left out of the JSON.
 */
using System;
using Newtonsoft.Json;

namespace ObteVio
{
    public class DesignProfile
    {
        public string Name { get; set; }

        public string Prefix { get; set; }

        public ProjectPreset Settings { get; set; }

        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// Serialized drawing state for this profile.
        /// </summary>
        public DrawingStateSnapshot DrawingState { get; set; }

        /// <summary>
        /// Last ReOpt results for this profile.
        /// </summary>
        public ReOptSnapshot ReOptResults { get; set; }

        [JsonIgnore]
        public static readonly string[] ProfileScopedLayers = new string[]
        {
            "String",
            "Panel Group",
            "Feeder",
            "HOMERUN-TRUNK",
            "HOMERUN-BRANCH",
            "Optimizers",
            "LEAF-ZONEHEIGHT",
            "Inverter",
            "Inverters"
        };

        /// <summary>
        /// For example, Prefix "A" and Name "Roof" give "[A] Roof".
        /// </summary>
        public override string ToString() => $"[{Prefix}] {Name}";
    }
}
