/*
 * Finds the flow in effect for a Rooftop-only command, tells whether that command must refuse to
 * run, and builds the text to print when it does.
 */
using System.Collections.Generic;

namespace ObteVio.Palette {
    /// <remarks>
    /// The guard for the Rooftop-only script commands.
    /// </remarks>
    internal static class RooftopOnlyCommandGuard {
        /// <summary>
        /// The palette's flow wins when the palette is showing it. Otherwise the flow is detected
        /// from the drawing's defaults and layer names, and the detector's out flag is discarded.
        /// </summary>
        internal static FlowType? EffectiveFlow(
            bool paletteShowsFlow,
            FlowType paletteFlow,
            DrawingPropertiesJson defaults,
            IEnumerable<string> layerNames) {
            if (paletteShowsFlow) {
                return paletteFlow;
            }

            bool ignored;
            return PaletteController.DetectFlowForDocumentOpen(defaults, layerNames, out ignored);
        }

        /// <summary>
        /// Only FlowType.SolarEdge is refused. null and every other value are allowed.
        /// </summary>
        internal static bool Refuses(FlowType? flow) {
            return flow == FlowType.SolarEdge;
        }

        /// <summary>
        /// Starts with a newline so the message begins on a new command-line row. command is
        /// inserted as given.
        /// </summary>
        internal static string RefusalMessage(string command) {
            return "\n" + command + " is a Rooftop tool and does not run in the SolarEdge workflow. "
                + "SolarEdge panel groups only match the PDF import, so they were left as they are.";
        }
    }
}
