namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>The signed-in seat as a seat provider reports it: active or not, and its tier (null when none).</summary>
    public sealed class SeatState
    {
        public bool Active { get; set; }
        public string Tier { get; set; }
    }
}
