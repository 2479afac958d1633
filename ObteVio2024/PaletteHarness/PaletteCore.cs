/*
 * Enums for the palette harness: step 3 cliff handling, homerun and panel group modes, handoff and
 * note severities, the kinds of recorded form events, and each step's run status.
 */
namespace ObteVio.PaletteHarness
{
    public enum Step3CliffMode { Auto, CliffExpected, StrictTarget }

    public enum HomerunMode { Hub, Direct }

    public enum PanelGroupMode { Balanced, NoJumpers }

    public enum HandoffSeverity
    {
        OK,
        Warning,
        Critical,
    }

    public enum FormEventKind
    {
        Opened,
        Sees,
        Types,
        Picks,
        Clicks,
        Waits,
        Reads,
        Note,
        Closed,
    }

    public enum NoteSeverity
    {
        Info,
        Concern,
        Warning,
        Critical,
    }

    public enum StepStatus
    {
        Ran,
        Stub,
        Skipped,
        Failed,
    }
}
