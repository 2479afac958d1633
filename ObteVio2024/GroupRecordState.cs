namespace ObteVio
{
    /// <summary>Status of a panel group record's input decode.</summary>
    public enum GroupRecordState
    {
        Usable,
        Excluded,
        Unreadable,
    }
}
