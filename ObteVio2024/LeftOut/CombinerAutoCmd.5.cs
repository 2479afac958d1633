namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
    }
}
