/*
 * States of a stored cable handle, and the circuit kinds a project summary lists.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.ProjectSummaryLive
{
    public enum CableHandleState
    {
        Live,
        Erased,
        NotAnEntity,
    }

    public enum SummaryCircuitKind
    {
        Homerun,
        DcFeeder,
        AcFeeder,
        Cable,
    }
}
