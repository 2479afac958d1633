/*
 * Removes rows and columns that hold no filled panel (a panel whose Code parses to 1) from a grid
 * JSON whose top-level Rows array holds objects with a Panels array, and later pads a response
 * grid back to its original shape. Each Truncate method returns the kept original indices through
 * an out list. The matching Restore method needs that list plus the original count, which the
 * caller must record itself, to put blank panels back at the dropped positions. Restore reads the
 * grid from data.final_grid.Rows, not from the top-level Rows. The combined methods handle rows
 * then columns on the way out, and columns then rows on the way back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// 空行截断辅助类 (方案 A)
    /// 在发送请求前删除矩阵底部的空行，在收到响应后恢复
    /// 这样可以大幅减少计算空间，因为软链排样的时间复杂度是 O(M×N)
    /// </summary>
    public static class RowTruncationHelper
    {
        /// <summary>
        /// 截断 JSON 矩阵中的空行（全部是空白方块的行）
        /// </summary>
        /// <param name="json">原始 JSON</param>
        /// <param name="keptRowIndices">保留的行索引（用于恢复）</param>
        /// <returns>截断后的 JSON</returns>
        public static string TruncateEmptyRows(string json, out List<int> keptRowIndices)
        {
            // A row with no filled panel is dropped wherever it sits, not only at the bottom. The
            // out list records each surviving row's original index in ascending order; for
            // example, codes [[0,0],[1,0],[0,0]] keep only row 1, giving [1].
            keptRowIndices = new List<int>();
            
            try
            {
                var root = JObject.Parse(json);
                var rows = root["Rows"] as JArray;
                // A missing or empty Rows array returns the input with an empty index list, which
                // RestoreEmptyRows treats as nothing to restore.
                if (rows == null || rows.Count == 0)
                {
                    return json;
                }

                var originalRowCount = rows.Count;
                var truncatedRows = new JArray();
                
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    var panels = row["Panels"] as JArray;
                    
                    // 检查这一行是否有任何实心方块（Code == 1）
                    bool hasFilledCell = false;
                    if (panels != null)
                    {
                        foreach (var panel in panels)
                        {
                            // A missing Code counts as 0, and a value that is not an integer
                            // leaves code at 0 because TryParse sets its out value to 0 on
                            // failure. Any code other than 1 counts as blank.
                            var codeStr = panel["Code"]?.ToString() ?? "0";
                            int code = 0;
                            int.TryParse(codeStr, out code);

                            if (code == 1) // 实心方块
                            {
                                hasFilledCell = true;
                                break;
                            }
                        }
                    }
                    
                    // 只保留有实心方块的行
                    if (hasFilledCell)
                    {
                        keptRowIndices.Add(i);
                        truncatedRows.Add(row.DeepClone());
                    }
                }

                // 如果所有行都有实心方块，不需要截断
                if (truncatedRows.Count == originalRowCount)
                {
                    // When nothing was dropped, the list becomes every index from 0 to n-1 and the
                    // input text is returned as it came, so the list length equals the original
                    // count and RestoreEmptyRows does no work.
                    keptRowIndices = Enumerable.Range(0, originalRowCount).ToList();
                    return json;
                }

                // If every row was blank, Rows becomes an empty array and the index list stays
                // empty, so a later restore leaves the response untouched instead of rebuilding
                // blank rows.
                root["Rows"] = truncatedRows;
                return root.ToString();
            }
            catch
            {
                // 解析失败，返回原始 JSON
                keptRowIndices = new List<int>();
                // The list is cleared because an exception can be thrown inside the loop after
                // some indices were already added; an empty list turns the later restore into a
                // pass-through.
                return json;
            }
        }

        /// <summary>
        /// 恢复被截断的空行
        /// </summary>
        /// <param name="responseJson">服务器响应 JSON</param>
        /// <param name="keptRowIndices">保留的行索引</param>
        /// <param name="originalRowCount">原始行数</param>
        /// <returns>恢复后的 JSON</returns>
        public static string RestoreEmptyRows(string responseJson, List<int> keptRowIndices, int originalRowCount)
        {
            // originalRowCount must be the request's row count before truncation. An empty index
            // list, or one as long as that count, means no row was dropped, so the response passes
            // through.
            if (keptRowIndices == null || keptRowIndices.Count == 0)
            {
                return responseJson;
            }

            // 如果保留的行数等于原始行数，不需要恢复
            if (keptRowIndices.Count == originalRowCount)
            {
                return responseJson;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var data = root["data"];
                if (data == null) return responseJson;

                var finalGrid = data["final_grid"];
                if (finalGrid == null) return responseJson;

                // Only data.final_grid.Rows is rewritten, and the rest of the response stays as
                // returned. If any level of that path is missing, the response is returned
                // unchanged.
                var rows = finalGrid["Rows"] as JArray;
                if (rows == null) return responseJson;

                // 获取每行的列数
                int numCols = 0;
                // Padding rows take their width from the first returned row. An empty response
                // grid, or a first row without Panels, therefore gives blank rows with zero
                // panels.
                if (rows.Count > 0)
                {
                    var firstPanels = rows[0]["Panels"] as JArray;
                    if (firstPanels != null)
                    {
                        numCols = firstPanels.Count;
                    }
                }

                // 创建完整的行数组
                var restoredRows = new JArray();
                int truncatedIdx = 0;
                
                // A cursor walks the sorted kept list while i walks the original positions: a
                // position equal to the next kept index takes the next returned row, and every
                // other position gets a blank row. With kept [1] and originalRowCount 3, positions
                // 0 and 2 become blank and position 1 takes returned row 0. Returned rows beyond
                // the kept count are discarded.
                for (int i = 0; i < originalRowCount; i++)
                {
                    // 检查这一行是否在保留列表中
                    if (truncatedIdx < keptRowIndices.Count && keptRowIndices[truncatedIdx] == i)
                    {
                        // 这一行被保留，使用返回的行
                        if (truncatedIdx < rows.Count)
                        {
                            restoredRows.Add(rows[truncatedIdx].DeepClone());
                        }
                        else
                        {
                            // 创建空行
                            restoredRows.Add(CreateEmptyRow(numCols));
                        }
                        truncatedIdx++;
                    }
                    else
                    {
                        // 这一行被截断了，创建空行
                        restoredRows.Add(CreateEmptyRow(numCols));
                    }
                }

                finalGrid["Rows"] = restoredRows;
                return root.ToString();
            }
            catch
            {
                // 恢复失败，返回原始响应
                return responseJson;
            }
        }

        /// <summary>
        /// 创建空行
        /// </summary>
        private static JObject CreateEmptyRow(int numCols)
        {
            var emptyRow = new JObject();
            var emptyPanels = new JArray();
            for (int j = 0; j < numCols; j++)
            {
                emptyPanels.Add(new JObject
                {
                    ["Code"] = 0,
                    ["Id"] = "",
                    ["Seq"] = 0
                });
            }
            emptyRow["Panels"] = emptyPanels;
            return emptyRow;
        }

        /// <summary>
        /// 截断 JSON 矩阵中的空列（全部是空白方块的列）
        /// </summary>
        /// <param name="json">原始 JSON</param>
        /// <param name="keptColIndices">保留的列索引（用于恢复）</param>
        /// <returns>截断后的 JSON</returns>
        public static string TruncateEmptyColumns(string json, out List<int> keptColIndices)
        {
            // A column survives if at least one row has a Code 1 panel at that position, and blank
            // columns are dropped wherever they sit. Rows shorter than the widest one are padded
            // with blank panels, so every output row has the same width.
            keptColIndices = new List<int>();
            
            try
            {
                var root = JObject.Parse(json);
                var rows = root["Rows"] as JArray;
                if (rows == null || rows.Count == 0)
                {
                    return json;
                }

                // 获取列数（使用各行中最多的 PANEL 数量）
                int numCols = 0;
                // The width is taken from the longest Panels array, so ragged rows are measured
                // against the widest row.
                foreach (var row in rows)
                {
                    var panels = row["Panels"] as JArray;
                    if (panels != null && panels.Count > numCols)
                    {
                        numCols = panels.Count;
                    }
                }

                if (numCols == 0)
                {
                    return json;
                }

                // 检查每一列是否有任何实心方块
                var hasFilledCell = new HashSet<int>();
                foreach (var row in rows)
                {
                    var panels = row["Panels"] as JArray;
                    if (panels != null)
                    {
                        for (int col = 0; col < panels.Count; col++)
                        {
                            var codeStr = panels[col]["Code"]?.ToString() ?? "0";
                            int code = 0;
                            int.TryParse(codeStr, out code);

                            if (code == 1) // 实心方块
                            {
                                hasFilledCell.Add(col);
                            }
                        }
                    }
                }

                // 如果所有列都有实心方块，不需要截断
                if (hasFilledCell.Count == numCols)
                {
                    // When every column holds a filled panel, the list becomes every index from 0
                    // to width-1 and the input text is returned unchanged.
                    keptColIndices = Enumerable.Range(0, numCols).ToList();
                    return json;
                }

                // 获取保留的列索引并按顺序排序
                keptColIndices = hasFilledCell.OrderBy(c => c).ToList();

                // 创建截断后的矩阵
                var truncatedRows = new JArray();
                // The HashSet has no order, so the kept list was sorted ascending, and
                // RestoreEmptyColumns relies on that order. For codes [[0,1,0,1]] the width is 4,
                // the kept list is [1,3], and each output row carries two panels.
                foreach (var row in rows)
                {
                    var panels = row["Panels"] as JArray;
                    var truncatedPanels = new JArray();

                    foreach (int col in keptColIndices)
                    {
                        if (panels != null && col < panels.Count)
                        {
                            truncatedPanels.Add(panels[col].DeepClone());
                        }
                        else
                        {
                            // 如果这一列不存在（某些行可能列数较少），添加空方块
                            truncatedPanels.Add(new JObject
                            {
                                ["Code"] = 0,
                                ["Id"] = "",
                                ["Seq"] = 0
                            });
                        }
                    }

                    // Each row is rebuilt holding only Panels, so any other property on an input
                    // row does not reach the output.
                    var truncatedRow = new JObject();
                    truncatedRow["Panels"] = truncatedPanels;
                    truncatedRows.Add(truncatedRow);
                }

                root["Rows"] = truncatedRows;
                return root.ToString();
            }
            catch
            {
                // 解析失败，返回原始 JSON
                keptColIndices = new List<int>();
                return json;
            }
        }

        /// <summary>
        /// 恢复被截断的空列
        /// </summary>
        /// <param name="responseJson">服务器响应 JSON</param>
        /// <param name="keptColIndices">保留的列索引</param>
        /// <param name="originalColCount">原始列数</param>
        /// <returns>恢复后的 JSON</returns>
        public static string RestoreEmptyColumns(string responseJson, List<int> keptColIndices, int originalColCount)
        {
            // originalColCount must be the width that TruncateEmptyColumns measured. When called
            // through RestoreEmptyRowsAndColumns, that is the width of the grid after row
            // truncation.
            if (keptColIndices == null || keptColIndices.Count == 0)
            {
                return responseJson;
            }

            // 如果保留的列数等于原始列数，不需要恢复
            if (keptColIndices.Count == originalColCount)
            {
                return responseJson;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var data = root["data"];
                if (data == null) return responseJson;

                var finalGrid = data["final_grid"];
                if (finalGrid == null) return responseJson;

                var rows = finalGrid["Rows"] as JArray;
                if (rows == null) return responseJson;

                var restoredRows = new JArray();

                foreach (var row in rows)
                {
                    var panels = row["Panels"] as JArray;
                    var restoredPanels = new JArray();
                    
                    // The cursor restarts for every row because each returned row is matched
                    // against the same kept column list. With kept [1,3] and originalColCount 4, a
                    // returned row [a,b] becomes [blank,a,blank,b]. Returned panels past the kept
                    // count are dropped, and missing ones become blank panels.
                    int truncatedIdx = 0;
                    for (int originalCol = 0; originalCol < originalColCount; originalCol++)
                    {
                        // 检查这一列是否在保留列表中
                        if (truncatedIdx < keptColIndices.Count && keptColIndices[truncatedIdx] == originalCol)
                        {
                            // 这一列被保留，使用返回的列
                            if (panels != null && truncatedIdx < panels.Count)
                            {
                                restoredPanels.Add(panels[truncatedIdx].DeepClone());
                            }
                            else
                            {
                                // 创建空方块
                                restoredPanels.Add(CreateEmptyPanel());
                            }
                            truncatedIdx++;
                        }
                        else
                        {
                            // 这一列被截断了，创建空方块
                            restoredPanels.Add(CreateEmptyPanel());
                        }
                    }

                    var restoredRow = new JObject();
                    restoredRow["Panels"] = restoredPanels;
                    restoredRows.Add(restoredRow);
                }

                finalGrid["Rows"] = restoredRows;
                return root.ToString();
            }
            catch
            {
                // 恢复失败，返回原始响应
                return responseJson;
            }
        }

        /// <summary>
        /// 创建空方块
        /// </summary>
        private static JObject CreateEmptyPanel()
        {
            return new JObject
            {
                ["Code"] = 0,
                ["Id"] = "",
                ["Seq"] = 0
            };
        }

        /// <summary>
        /// 截断矩阵中的空行和空列
        /// </summary>
        /// <param name="json">原始 JSON</param>
        /// <param name="keptRowIndices">保留的行索引</param>
        /// <param name="keptColIndices">保留的列索引</param>
        /// <returns>截断后的 JSON</returns>
        public static string TruncateEmptyRowsAndColumns(string json, out List<int> keptRowIndices, out List<int> keptColIndices)
        {
            // Columns are measured on the row-truncated text, so the kept column indices refer to
            // that reduced grid and not to the input.
            var retJson = TruncateEmptyRows(json, out keptRowIndices);
            retJson = TruncateEmptyColumns(retJson, out keptColIndices);
            return retJson;
        }

        /// <summary>
        /// 恢复被截断的行和列
        /// </summary>
        /// <param name="responseJson">服务器响应 JSON</param>
        /// <param name="keptRowIndices">保留的行索引</param>
        /// <param name="originalRowCount">原始行数</param>
        /// <param name="keptColIndices">保留的列索引</param>
        /// <param name="originalColCount">原始列数</param>
        /// <returns>恢复后的 JSON</returns>
        public static string RestoreEmptyRowsAndColumns(string responseJson, List<int> keptRowIndices, int originalRowCount,
            List<int> keptColIndices, int originalColCount)
        {
            // The steps run in reverse of truncation: columns are widened while the grid still
            // holds only the kept rows, then blank rows are inserted. Those rows take their width
            // from the first restored row, which is originalColCount whenever any rows came back.
            var retJson = RestoreEmptyColumns(responseJson, keptColIndices, originalColCount);
            retJson = RestoreEmptyRows(retJson, keptRowIndices, originalRowCount);
            return retJson;
        }
    }
}
