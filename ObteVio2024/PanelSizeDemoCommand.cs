/*
 * Creates a fresh PanelDef for each height and width pair, sets mHeight and mWidth, calls SetSize,
 * and records both its return value and mSize read afterwards, so the JSON shows whether the two
 * agree. All cases are serialized once as an indented array to a temp file. Any exception skips
 * the file write and the remaining cases, and reports only its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    // LEAFPANELSIZEDEMO — runs PanelDef.SetSize on a set of height/width pairs
    // and dumps a JSON array of {name, inputCase, mHeight, mWidth, returnValue,
    // substrings} entries to %TEMP%\leafpanelsize_probes.json, where
    // returnValue is what SetSize returned and substrings is mSize afterwards.
    //
    // No drawing is read or modified; output goes to the editor only.
    // =========================================================================
    public class PanelSizeDemoCommand
    {
        [CommandMethod("LEAFPANELSIZEDEMO")]
        public void LeafPanelSizeDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Application.DocumentManager.MdiActiveDocument;
            // MdiActiveDocument can be null when no drawing is open; ed is then null, and editor
            // output is skipped while the file is still written.
            Editor ed = doc?.Editor;
            try
            {
                List<object> probes = new List<object>();

                AddProbe(probes, "zero", 0.0, 0.0);
                AddProbe(probes, "unit", 1.0, 1.0);
                AddProbe(probes, "portrait_tall", 2.0, 1.0);
                AddProbe(probes, "landscape_wide", 1.0, 2.0);
                AddProbe(probes, "fractional", 1.5, 2.5);
                // The round_up and round_down labels only name the case; the entry holds whatever
                // text SetSize produces for 1.76 and 1.23.
                AddProbe(probes, "round_up", 1.76, 1.0);
                AddProbe(probes, "round_down", 1.23, 1.0);
                AddProbe(probes, "large", 1000.0, 500.0);
                AddProbe(probes, "tiny", 0.1, 0.2);
                AddProbe(probes, "three_digit", 123.4, 56.7);
                AddProbe(probes, "rectangular", 3.5, 7.0);

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If the TEMP variable is unset, Path.Combine throws ArgumentNullException, which
                // the catch below reports, and no file is written.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafpanelsize_probes.json");
                File.WriteAllText(path, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPANELSIZEDEMO: emitted " +
                        probes.Count + " PanelDef.SetSize probes to " + path);
                    ed.WriteMessage(
                        "\n  Invariants: I1 count / I2 zero / I3 unit / I4 portrait / " +
                        "I5 landscape / I6 fractional / I7 round_up / I8 round_down / " +
                        "I9 large / I10 tiny / I11 three_digit / I12 rectangular / " +
                        "I13 self-consistency (return == mSize) / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPANELSIZEDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name,
            double mHeight, double mWidth)
        {
            // A new PanelDef for each probe keeps state from one case out of the next.
            ObteVio.PanelDef pd = new ObteVio.PanelDef();
            pd.mHeight = mHeight;
            pd.mWidth = mWidth;
            string returnValue = pd.SetSize();
            // mSize is read after SetSize returns, so it reflects any change the call made to the
            // instance.
            string substrings = pd.mSize;
            // The anonymous type's property names become the JSON keys; inputCase repeats name.
            probes.Add(new {
                name,
                inputCase = name,
                mHeight,
                mWidth,
                returnValue,
                substrings
            });
        }
    }
}
