/*
 * Two small helpers for grid building. lz filters out the largest island by reference. md builds a
 * blank row of the new width.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lz
        {
            public List<System.ValueTuple<int, int>> largestIsland;

            /// <summary>
            /// Compares by reference, so an island with the same cells as largestIsland but held in
            /// a different list instance is kept.
            /// </summary>
            internal bool dwo(List<System.ValueTuple<int, int>> island)
            {
                return !ReferenceEquals(island, largestIsland);
            }
        }

        private sealed class md
        {
            public JObject emptyPanel;

            public int newColCount;

            /// <summary>
            /// Each column gets its own deep clone of emptyPanel, so a later edit to one cell
            /// leaves the others unchanged; newColCount 0 gives an empty Panels array.
            /// </summary>
            internal JObject dws()
            {
                JObject row = new JObject();
                JArray panels = new JArray();
                for (int col = 0; col < newColCount; col++)
                {
                    panels.Add(emptyPanel.DeepClone());
                }
                row["Panels"] = panels;
                return row;
            }
        }
    }
}
