namespace ObteVio
{
    public partial class BranchCmd
    {
    }
}
