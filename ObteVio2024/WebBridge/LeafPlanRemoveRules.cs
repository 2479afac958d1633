namespace ObteVio.WebBridge
{
    /// <summary>Classifier for host-plan REMOVE: only supported model-space entities may be erased.</summary>
    public static class LeafPlanRemoveRules
    {
        /// <summary>
        /// Returns null when removal is allowed. The kind is checked before ownership, so a wrong
        /// kind is reported first.
        /// </summary>
        public static string Check(string entityKind, bool ownedByModelSpace)
        {
            if (entityKind != "LWPOLYLINE" && entityKind != "LINE" && entityKind != "CIRCLE" && entityKind != "ARC")
                return "remove_target_kind";
            if (!ownedByModelSpace)
                return "remove_target_not_model_space";
            return null;
        }
    }
}
