/*
 * Holds the state shared by the steps of a grid solve: the JSON payload for each piece, per-piece
 * truncation records and accepted-but-unanswered exceptions, string counts, and optional labels.
 * dwc reads a piece's string count. dwd turns a zero-based piece index into a display name.
 */
using System;
using System.Collections.Generic;
using WinForms = System.Windows.Forms;
using System.Net.Http;
using System.Text.Json.Nodes;
using Windows = System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RectangleD = System.Drawing.RectangleF;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lp
        {
            public List<int> stringCounts;

            public IReadOnlyList<string> pieceLabels;

            public List<string> jsonStrings;

            /// <summary>
            /// One slot per piece, holding the removed row indices, original row count, removed
            /// column indices and original column count; dwh fills it during the cloud solve.
            /// </summary>
            public Tuple<List<int>, int, List<int>, int>[] truncationInfo;

            public BranchCmd dwa;

            public CloudSolveAcceptedNoAnswerException[] acceptedNoAnswerPieces;

            public System.Func<int, int> dwb;

            internal int dwc(int idx)
            {
                return stringCounts[idx];
            }

            internal string dwd(int piece)
            {
                // Falls back to a one-based label when there is no label list, the index is past
                // its end, or the label is null; e.g. piece 0 with no labels gives "piece 1".
                return pieceLabels == null || piece >= pieceLabels.Count
                    ? $"piece {piece + 1}"
                    : pieceLabels[piece] ?? $"piece {piece + 1}";
            }
        }
    }
}
