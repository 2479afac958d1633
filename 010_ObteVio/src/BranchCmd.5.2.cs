namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
    }
}
