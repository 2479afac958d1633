using System;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// The civil layer families the plug-in recognises in customer and LEAF drawings: road
    /// centerlines and other road linework, fences, setback lines and the "awareness" layers
    /// (substation, conduit, power, wetland, boundary) that are reported but not built on.
    /// Names match ignoring case, also as xref layers ("Drawing|NAME" or "Drawing$0$NAME").
    /// (Written for the build: the civil steps, LEAFTERRAINDIAG, the homerun router and the CAD
    /// context dump use it and no file defines it.)
    /// </summary>
    public static class CivilLayers
    {
        /// <summary>Road centerlines: LEAFROAD's own layer, then PVcase and vendor civil centerlines.</summary>
        public static readonly string[] RoadCenterlineLayers =
        {
            "LEAF-ROAD",
            "LEAF-PVCASE-ROAD-CENTERLINE",
            "APX-ROAD-CNTR-LINE",
            "C-ROAD-CNTR",
        };

        /// <summary>Road linework that is not a centerline (edges, offsets, cross sections).</summary>
        public static readonly string[] RoadContextLayers =
        {
            "LEAF-ROAD-EDGE",
            "LEAF-ROAD-XSEC",
            "LEAF-PVCASE-ROAD",
            "LEAF-PVCASE-ROAD-OFFSET",
            "APX-ROAD-EDGE-LINE",
            "C-ROAD-EDGE",
        };

        /// <summary>Fence linework: LEAFSHADINGOBJECT's fence layer, then vendor civil fences.</summary>
        public static readonly string[] FenceLayers =
        {
            "LEAF-PVCASE-SHADING-FENCE",
            "LEAF-FENCE",
            "APX-FENC-LINE",
            "C-FENC",
        };

        /// <summary>The three setback discipline layers (see SetbackZones.LayerName).</summary>
        public static readonly string[] SetbackLayers =
        {
            "APX-BNDY-SBCK-LINE-ARRAY",
            "APX-BNDY-SBCK-LINE-FENCE",
            "APX-BNDY-SBCK-LINE-COLLECTION",
        };

        /// <summary>Layers reported for awareness only: substation, conduit, power, wetland, boundary.</summary>
        public static readonly string[] AwarenessLayers =
        {
            "APX-SUBS-LINE",
            "APX-COND-LINE",
            "APX-POWR-LINE",
            "APX-WETL-LINE",
            "APX-BNDY-LINE-PROP",
        };

        /// <summary>Every layer the civil inventory counts, in report order.</summary>
        public static readonly string[] InventoryLayers = Concat(
            RoadCenterlineLayers, RoadContextLayers, FenceLayers, SetbackLayers, AwarenessLayers);

        public static bool IsRoadCenterline(string layer) => MatchesAny(layer, RoadCenterlineLayers);

        /// <summary>Any road layer: centerlines and road-context linework.</summary>
        public static bool IsRoadLayer(string layer) =>
            MatchesAny(layer, RoadCenterlineLayers) || MatchesAny(layer, RoadContextLayers);

        public static bool IsFenceLayer(string layer) => MatchesAny(layer, FenceLayers);

        public static bool IsSetbackLayer(string layer) => MatchesAny(layer, SetbackLayers);

        /// <summary>
        /// True when the layer is one of the names, exactly or as the part after an xref prefix
        /// ("|NAME" or "$0$NAME"); "XLEAF-ROAD" does not match "LEAF-ROAD".
        /// </summary>
        internal static bool MatchesAny(string layer, string[] names)
        {
            if (string.IsNullOrWhiteSpace(layer)) return false;
            foreach (string name in names)
            {
                if (string.Equals(layer, name, StringComparison.OrdinalIgnoreCase)
                    || layer.EndsWith("|" + name, StringComparison.OrdinalIgnoreCase)
                    || layer.EndsWith("$0$" + name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string[] Concat(params string[][] groups)
        {
            int n = 0;
            foreach (var g in groups) n += g.Length;
            var all = new string[n];
            int i = 0;
            foreach (var g in groups) { g.CopyTo(all, i); i += g.Length; }
            return all;
        }
    }
}
