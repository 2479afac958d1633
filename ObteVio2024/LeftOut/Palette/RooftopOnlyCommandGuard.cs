using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio.Palette
{
    /// <summary>
    /// Decides whether a Rooftop-only command is refused in the current
    /// drawing, and supplies the refusal text.
    /// </summary>
    internal static class RooftopOnlyCommandGuard
    {
        /// <summary>
        /// The flow the fence acts on. With the palette showing a flow, that
        /// flow is used; otherwise the flow is detected from the drawing's
        /// defaults and layer names.
        /// </summary>
        internal static FlowType? EffectiveFlow(bool paletteShowsFlow, FlowType paletteFlow,
            DrawingPropertiesJson defaults, IEnumerable<string> layerNames)
        {
            // An explicit palette flow wins; only when none is shown is the flow detected from the
            // drawing.
            if (paletteShowsFlow) return paletteFlow;

            bool inconclusive;
            // The inconclusive result is ignored, so this returns whatever flow the detection
            // produced, which may be null.
            return PaletteController.DetectFlowForDocumentOpen(defaults, layerNames, out inconclusive);
        }

        /// <summary>True when the flow is FlowType.SolarEdge.</summary>
        internal static bool Refuses(FlowType? flow)
        {
            // A null flow counts as not SolarEdge, so the command runs.
            return flow.GetValueOrDefault() == FlowType.SolarEdge;
        }

        /// <summary>
        /// The whole text of a refusal for the given command.
        /// </summary>
        internal static string RefusalMessage(string command)
        {
            // Starts with a newline so the message begins on a fresh command-line row.
            return "\n" + command + " is a Rooftop tool and does not run in the"
                + " SolarEdge workflow. SolarEdge panel groups only match the PDF"
                + " import, so they were left as they are.";
        }
    }
}
