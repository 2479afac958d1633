using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public partial class StringHomeRunCmd
    {
        /// <summary>
        /// The string data payload the cloud placement and assignment calls send:
        /// {"groups":[{"handle":panel group handle,"strings":[{"handle","circuit","inverterNumber",
        /// "panelCount","length","panelHandles","startPoint":{"coordinate":"x,y"},"endPoint":{...}}]}]}.
        /// A string belongs to the panel group holding its first panel; strings of no group share a
        /// group with an empty handle. Null takes every string of the drawing.
        /// </summary>
        public string GetStringData(List<Cable> strings = null)
        {
            strings = strings ?? GetStrings(true);
            var groupOfPanel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (PanelGroupData pg in new BranchCmd(false).GetPanelGroupData(tr) ?? new List<PanelGroupData>())
                {
                    string groupHandle = pg.blockObjectId.IsNull ? pg.handle : pg.blockObjectId.Handle.ToString();
                    foreach (string panel in StrungCoverage.GroupPanelHandles(pg.panelGroupJson))
                        if (!groupOfPanel.ContainsKey(panel)) groupOfPanel[panel] = groupHandle?.ToUpperInvariant() ?? "";
                }

                foreach (Cable cable in strings.Where(c => c != null))
                {
                    List<string> panels = cable.mCableData?.mPanelHandles ?? new List<string>();
                    string groupHandle = panels.Select(p => groupOfPanel.TryGetValue(p ?? "", out string g) ? g : null)
                        .FirstOrDefault(g => g != null) ?? "";
                    if (!groups.TryGetValue(groupHandle, out JArray list))
                    {
                        groups[groupHandle] = list = new JArray();
                        order.Add(groupHandle);
                    }

                    var entry = new JObject
                    {
                        ["handle"] = cable.mHandle,
                        ["circuit"] = cable.mCircuit,
                        ["inverterNumber"] = cable.mInverterNumber,
                        ["panelCount"] = int.TryParse(cable.mCableData?.mNumPanels, out int n) ? n : panels.Count,
                        ["length"] = cable.mLength,
                        ["panelHandles"] = new JArray(panels),
                    };
                    if (!cable.mPolylineObjectId.IsNull && tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) is Polyline pl && pl.NumberOfVertices > 0)
                    {
                        entry["startPoint"] = Endpoint(pl.GetPoint2dAt(0).X, pl.GetPoint2dAt(0).Y);
                        entry["endPoint"] = Endpoint(pl.GetPoint2dAt(pl.NumberOfVertices - 1).X, pl.GetPoint2dAt(pl.NumberOfVertices - 1).Y);
                    }
                    list.Add(entry);
                }
                tr.Commit();
            }

            var root = new JObject { ["groups"] = new JArray(order.Select(h => new JObject { ["handle"] = h, ["strings"] = groups[h] })) };
            return root.ToString(Formatting.None);
        }

        private static JObject Endpoint(double x, double y)
        {
            return new JObject { ["coordinate"] = x.ToString("R", CultureInfo.InvariantCulture) + "," + y.ToString("R", CultureInfo.InvariantCulture) };
        }
    }
}
