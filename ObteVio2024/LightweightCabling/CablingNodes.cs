using ObteVio.CombinerPlacement;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// A combiner as the feeder assignment sees it: its number, plan position and weight (the
    /// strings it carries). (Written for the build: used by CablingSolver, CablingSolverTrace and
    /// LightweightCablingEngine and defined nowhere.)
    /// </summary>
    public sealed class CbNode
    {
        public int Num { get; set; }
        public XY Pos { get; set; }
        public int Weight { get; set; }
    }

    /// <summary>
    /// An inverter (feeder destination) as the feeder assignment sees it: its number and plan
    /// position. (Written for the build, as <see cref="CbNode"/>.)
    /// </summary>
    public sealed class InvNode
    {
        public int Num { get; set; }
        public XY Pos { get; set; }
    }
}
