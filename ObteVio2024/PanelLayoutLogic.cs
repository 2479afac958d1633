/*
 * Builds text signatures of panel matrices and moves solved string sequences from one matrix onto
 * another with the same layout, and reads the number in the field tagged "Inv. #" from a delimited
 * circuit string. TryExtractSolvedMatrix parses a solved response, which is either a bare matrix
 * or a wrapper holding data.final_grid. TryBuildResponseForTarget then clones the target matrix
 * through JSON, lets TryCopySolvedSequences write each panel's Seq and the matrix-level sequence
 * lists into the clone, and serializes the clone. BuildSignature reads the layout fields: panel
 * codes per row, grid breaks, sub-grids and bridges, together with the panels-per-string value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObteVio
{
    public static class StringSolvePatternReuse
    {
        /// <summary>
        /// Example: panelsPerString 10 and a single row with codes 1, 1, 0 give
        /// "ps=10|rows=1|r0=3:1,1,0,". Break, sub-grid and bridge lists that are null or empty add
        /// nothing, so either case yields the same signature.
        /// </summary>
        public static string BuildSignature(MatrixJson? matrix, int panelsPerString)
        {
            if (matrix == null || matrix.Rows == null || matrix.Rows.Count == 0 || panelsPerString <= 0)
                return "";

            var sb = new System.Text.StringBuilder();
            sb.Append("ps=").Append(panelsPerString);
            sb.Append("|rows=").Append(matrix.Rows.Count);

            for (int r = 0; r < matrix.Rows.Count; r++)
            {
                PanelRowJson? row = matrix.Rows[r];
                // A null row or panel list makes the whole result an empty string rather than
                // skipping that row.
                if (row == null || row.Panels == null)
                    return "";

                sb.Append("|r").Append(r).Append('=').Append(row.Panels.Count).Append(':');
                for (int c = 0; c < row.Panels.Count; c++)
                {
                    PanelJson? panel = row.Panels[c];
                    // A null panel writes -999 in its slot, so the codes after it keep their
                    // column positions.
                    sb.Append(panel != null ? panel.Code : -999).Append(',');
                }
            }

            AppendIntList(sb, "gbr", matrix.GridBreakRows);
            AppendIntList(sb, "gbc", matrix.GridBreakCols);
            AppendSubGrids(sb, matrix.SubGrids);
            AppendBridgeConnections(sb, matrix.BridgeConnections);
            return sb.ToString();
        }

        public static bool TryBuildResponseForTarget(string solvedResponseJson, MatrixJson targetMatrix, out string mappedResponseJson)
        {
            mappedResponseJson = null;

            if (!TryExtractSolvedMatrix(solvedResponseJson, out MatrixJson? solvedMatrix))
                return false;

            if (targetMatrix == null)
                return false;

            // The serialize/deserialize round trip yields a separate object, so the caller's
            // targetMatrix is not written to, even when copying fails partway through.
            var cloneJson = JsonConvert.SerializeObject(targetMatrix);
            var cloned = JsonConvert.DeserializeObject<MatrixJson>(cloneJson);
            if (cloned == null)
                return false;

            if (!TryCopySolvedSequences(solvedMatrix, cloned))
                return false;

            mappedResponseJson = JsonConvert.SerializeObject(cloned);
            return true;
        }

        public static bool TryExtractSolvedMatrix(string solvedResponseJson, out MatrixJson? solvedMatrix)
        {
            solvedMatrix = null;
            if (string.IsNullOrWhiteSpace(solvedResponseJson))
                return false;

            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(solvedResponseJson);

                // Direct matrix JSON.
                if (root["Rows"] != null)
                {
                    // Re-serializes the root so the whole object deserializes as a MatrixJson;
                    // success requires a non-null Rows list.
                    solvedMatrix = JsonConvert.DeserializeObject<MatrixJson>(root.ToString());
                    return solvedMatrix?.Rows != null;
                }

                var dataNode = root["data"];
                var finalGrid = dataNode?["final_grid"];
                if (finalGrid == null)
                    return false;

                // Preserve solve metadata that is outside final_grid.
                var seqLengths = dataNode?["best_result"]?["info"]?["sequence_length"];
                // Applies only when final_grid is a JSON object. A deep copy of sequence_length is
                // stored as its Sequences property, replacing any existing one, before
                // deserializing.
                if (seqLengths != null && finalGrid is Newtonsoft.Json.Linq.JObject finalGridObj)
                    finalGridObj["Sequences"] = seqLengths.DeepClone();

                solvedMatrix = JsonConvert.DeserializeObject<MatrixJson>(finalGrid.ToString());
                return solvedMatrix?.Rows != null;
            }
            catch
            {
                // Any parse or conversion error, such as text that is not a JSON object, is
                // reported as false.
                solvedMatrix = null;
                return false;
            }
        }

        public static bool TryCopySolvedSequences(MatrixJson? solvedMatrix, MatrixJson? targetMatrix)
        {
            if (solvedMatrix?.Rows == null || targetMatrix?.Rows == null)
                return false;

            // The shape must match exactly: the same row count, the same panel count per row, no
            // null panels and equal codes at each position. Any difference returns false.
            if (solvedMatrix.Rows.Count != targetMatrix.Rows.Count)
                return false;

            for (int r = 0; r < solvedMatrix.Rows.Count; r++)
            {
                var solvedPanels = solvedMatrix.Rows[r]?.Panels;
                var targetPanels = targetMatrix.Rows[r]?.Panels;
                if (solvedPanels == null || targetPanels == null || solvedPanels.Count != targetPanels.Count)
                    return false;

                for (int c = 0; c < solvedPanels.Count; c++)
                {
                    var solvedPanel = solvedPanels[c];
                    var targetPanel = targetPanels[c];
                    if (solvedPanel == null || targetPanel == null)
                        return false;
                    // A mismatch found in a later row returns false after earlier panels' Seq
                    // values were already overwritten.
                    if (solvedPanel.Code != targetPanel.Code)
                        return false;

                    // Mapping is by identical panel code only; no XY proximity matching.
                    targetPanel.Seq = solvedPanel.Seq;
                }
            }

            // The lists are copied rather than shared, so later edits to one matrix's lists don't
            // reach the other; null stays null.
            targetMatrix.Sequences = CopyList(solvedMatrix.Sequences);
            targetMatrix.Modify = CopyList(solvedMatrix.Modify);
            targetMatrix.SolvedSequenceLengths = CopyList(solvedMatrix.SolvedSequenceLengths);
            targetMatrix.SolvedPanelsPerString = solvedMatrix.SolvedPanelsPerString;
            return true;
        }

        private static List<int>? CopyList(List<int>? source)
        {
            return source == null ? null : new List<int>(source);
        }

        private static void AppendIntList(System.Text.StringBuilder sb, string label, List<int>? values)
        {
            if (values == null || values.Count == 0)
                return;

            sb.Append('|').Append(label).Append('=');
            for (int i = 0; i < values.Count; i++)
                sb.Append(values[i]).Append(',');
        }

        private static void AppendSubGrids(System.Text.StringBuilder sb, List<SubGridInfo>? subGrids)
        {
            if (subGrids == null || subGrids.Count == 0)
                return;

            sb.Append("|sub=");
            foreach (SubGridInfo? subGrid in subGrids)
            {
                // A null sub-grid adds nothing, not even a separator.
                if (subGrid == null)
                    continue;

                sb.Append(subGrid.Id).Append(':')
                  .Append(subGrid.RowStart).Append(',')
                  .Append(subGrid.RowEnd).Append(',')
                  .Append(subGrid.ColStart).Append(',')
                  .Append(subGrid.ColEnd).Append(',')
                  .Append(subGrid.PanelCount).Append('[');

                if (subGrid.Cells != null)
                {
                    foreach (int[]? cell in subGrid.Cells)
                    {
                        // Cells with fewer than two entries are skipped, and only the first two
                        // values of a cell are written.
                        if (cell == null || cell.Length < 2)
                            continue;

                        sb.Append(cell[0]).Append(',').Append(cell[1]).Append(';');
                    }
                }

                sb.Append("];");
            }
        }

        private static void AppendBridgeConnections(System.Text.StringBuilder sb, List<BridgeConnection>? bridges)
        {
            if (bridges == null || bridges.Count == 0)
                return;

            sb.Append("|bridge=");
            foreach (BridgeConnection? bridge in bridges)
            {
                // A null bridge adds nothing to the signature.
                if (bridge == null)
                    continue;

                sb.Append(bridge.FromSubgrid).Append(',')
                 .Append(bridge.FromRow).Append(',')
                 .Append(bridge.FromCol).Append(',')
                 .Append(bridge.ToSubgrid).Append(',')
                 .Append(bridge.ToRow).Append(',')
                 .Append(bridge.ToCol).Append(';');
            }
        }
    }
}
namespace ObteVio
{
    public static class StringTagParser
    {
        /// <summary>
        /// Splits only on the first character of each delimiter, then converts the part at index 0,
        /// 1 or 2 whose tag equals "Inv. #"; if several tags match, the last one wins. Example:
        /// "3-2-5" with both delimiters "-" and secondTag "Inv. #" gives 2.
        /// </summary>
        public static int ParseCustom(
            string circuitStr,
            string delim1,
            string delim2,
            string firstTag,
            string secondTag,
            string thirdTag)
        {
            // Guard against null/empty delimiters or null input
            if (string.IsNullOrEmpty(delim1) ||
                string.IsNullOrEmpty(delim2) ||
                circuitStr == null)
            {
                return -1;
            }

            string[] parts = circuitStr.Split(
                new char[] { delim1[0], delim2[0] });

            int inv = -1;
            // A part that is not an integer, too few parts, or a null tag throws inside the try
            // and becomes -1.
            try
            {
                if (firstTag.Equals("Inv. #")) inv = Convert.ToInt32(parts[0]);
                if (secondTag.Equals("Inv. #")) inv = Convert.ToInt32(parts[1]);
                if (thirdTag.Equals("Inv. #")) inv = Convert.ToInt32(parts[2]);
            }
            catch
            {
                inv = -1;
            }
            return inv;
        }
    }
}
