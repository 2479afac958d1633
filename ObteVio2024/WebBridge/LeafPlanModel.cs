/*
 * Enums for bridged mutation plans: the outcome of verifying a plan, and the operation kinds a
 * plan may contain, numbered 0 to 22 from Add through ClearModel.
 */
namespace ObteVio.WebBridge
{
    public enum BridgeVerificationStatus
    {
        Accepted = 0,
        Duplicate = 1,
        Rejected = 2,
    }

    public enum LeafPlanOpKind
    {
        /// <summary>
        /// Values are explicit, so changing a number changes what a stored integer means.
        /// </summary>
        Add = 0,
        AddOpen = 1,
        AddLine = 2,
        Remove = 3,
        Transform = 4,
        AddCircle = 5,
        AddArc = 6,
        Relayer = 7,
        SetPoints = 8,
        SetCircle = 9,
        SetArc = 10,
        AddInsert = 11,
        AddDimLinear = 12,
        AddDimAligned = 13,
        AddMLeader = 14,
        SetColor = 15,
        SetLinetype = 16,
        SetLineweight = 17,
        AddGroup = 18,
        RemoveGroup = 19,
        AddBlockDef = 20,
        BlockChild = 21,
        ClearModel = 22,
    }
}
