/*
 * Pile placement by grid or axis stations, the local axis stations run along, and the kinds of
 * station.
 */
namespace ObteVio
{
    public enum PilePlacementMode
    {
        Grid = 0,
        AxisStations = 1,
    }

    public enum PileStationAxis
    {
        LocalX = 0,
        LocalY = 1,
    }

    public enum PileStationKind
    {
        Bearing = 0,
        Drive = 1,
        Joint = 2,
        End = 3,
    }
}
