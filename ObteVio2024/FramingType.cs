/*
 * Mounting framing kinds with fixed integer values: fixed tilt, tracker and east-west.
 */
namespace ObteVio
{
    public enum FramingType
    {
        FixedTilt = 0,
        SingleAxisTracker = 1,
        EastWest = 2,
    }
}
