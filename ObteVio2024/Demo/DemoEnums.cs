/*
 * Enumerations of demo state-change kinds and demo tracks; None, being zero, is DemoTrack's
 * default value.
 */
namespace ObteVio.Demo
{
    public enum DemoStateChangeType
    {
        TrackStarted,
        Resumed,
        StepChanged,
        ErrorOccurred,
        TroubleshootEntered,
        Reset,
        Completed
    }

    public enum DemoTrack
    {
        None,
        Rooftop,
        GroundMount,
        SolarEdge
    }
}
