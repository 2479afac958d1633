/*
 * Receiver that writes a title block evidence root from a JSON payload; its single method returns
 * nothing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    public interface ITitleBlockEvidenceTarget
    {
        void WriteEvidenceRoot(JObject payload);
    }
}
