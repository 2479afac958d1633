/*
 * Fixed names that drawing data is keyed by: dictionary keys, layer names, and registered
 * application names for extended data. These strings are what lookups compare against, so changing
 * one means entries saved under the old name are no longer found.
 */
namespace ObteVio.Constants
{
    public static class DictionaryKeys
    {
        public const string LeafPanelGroup = "LEAF-PANELGROUP";
        public const string LeafTopo = "LEAFTOPO";
        public const string LeafProperties = "LEAF-PROPERTIES";
    }

    public static class LayerNames
    {
        public const string LeafTrackers = "LEAF-TRACKERS";
        /// <summary>
        /// Every shading layer below begins with this prefix, so a prefix test also matches the
        /// restriction, tree, station, fence and vegetation layers and their mesh variants.
        /// </summary>
        public const string LeafPvcaseShadingPrefix = "LEAF-PVCASE-SHADING-";
        public const string LeafPvcaseShadingRestriction = "LEAF-PVCASE-SHADING-RESTRICTION";
        public const string LeafPvcaseShadingTree = "LEAF-PVCASE-SHADING-TREE";
        public const string LeafPvcaseShadingStation = "LEAF-PVCASE-SHADING-STATION";
        public const string LeafPvcaseShadingFence = "LEAF-PVCASE-SHADING-FENCE";
        public const string LeafPvcaseShadingFenceMesh = "LEAF-PVCASE-SHADING-FENCE-MESH";
        public const string LeafPvcaseShadingVegetation = "LEAF-PVCASE-SHADING-VEGETATION";
        public const string LeafPvcaseShadingVegetationMesh = "LEAF-PVCASE-SHADING-VEGETATION-MESH";
        public const string LeafGrade = "LEAF-GRADE";
        public const string LeafRoad = "LEAF-ROAD";
        public const string LeafTubes = "LEAF-TUBES";
        public const string LeafPiling = "LEAF-PILING";
    }

    public static class RegAppNames
    {
        public const string Leaf = "LEAF";
        public const string LeafTrench = "LEAF_TRENCH";
        public const string LeafShadingVegetation = "LEAF_SHADING_VEGETATION";
    }
}
