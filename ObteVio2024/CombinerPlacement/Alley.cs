/*
 * Holds one alley as a world-space segment with its kind, width, row angle and group ids; MidWorld
 * and Length are recomputed from the two endpoints on each read, so they follow any change to
 * StartWorld or EndWorld.
 */
namespace ObteVio.CombinerPlacement
{
    public sealed class Alley
    {
        public AlleyKind Kind { get; set; }

        public XY StartWorld { get; set; }
        public XY EndWorld { get; set; }
        public double Width { get; set; }
        public double RowAngleRad { get; set; }

        public string GroupId { get; set; }
        public string GroupIdA { get; set; }
        public string GroupIdB { get; set; }

        public XY MidWorld
        {
            get
            {
                return new XY((StartWorld.X + EndWorld.X) * 0.5,
                              (StartWorld.Y + EndWorld.Y) * 0.5);
            }
        }

        public double Length
        {
            get { return StartWorld.DistanceTo(EndWorld); }
        }
    }
}
