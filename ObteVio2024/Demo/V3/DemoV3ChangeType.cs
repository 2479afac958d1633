/*
 * Kinds of V3 demo change: track, module, step and execution events, errors, hub requests and
 * reset.
 */
namespace ObteVio.Demo.V3
{
    public enum DemoV3ChangeType
    {
        TrackStarted,
        TrackResumed,
        TrackCompleted,
        ModuleStarted,
        ModuleCompleted,
        StepChanged,
        ExecutionStarted,
        ExecutionCompleted,
        ErrorOccurred,
        HubRequested,
        Reset
    }
}
