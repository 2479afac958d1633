/*
 * Scores how ragged the filled region of a grid JSON is, and combines that score with the
 * filled-panel count to decide whether to carve. The score is the number of edges between a filled
 * panel (Code 1) and an in-bounds blank panel (Code 0), divided by the number of filled panels.
 * ShouldUseCarving parses the JSON once through each of the other two methods and compares the
 * score with the shared static CarvingThreshold, so that field must be set first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// 梯形复杂度计算器
    /// 用于判断是否应该使用凿子处理
    /// 
    /// 公式：复杂度 = 悬空面积 / 总填充面积
    /// 其中：
    /// - 填充面积 = 已填充的单元格数量
    /// - 悬空面积 = 已填充单元格与相邻空白单元格之间的邻接边数量（简化计算）
    /// 
    /// 矩形通常是 0（所有单元格都填满），梯形/三角形较高分。
    /// 当复杂度超过阈值时，应该使用"凿下法"而不是常规的"存储法"
    /// </summary>
    public static class ShapeComplexityCalculator
    {
        /// <summary>
        /// The field is 0 until assigned, and since the score is never negative, every grid then
        /// qualifies unless the large-grid rule in ShouldUseCarving rejects it. Because it is
        /// static, one value applies to all callers.
        /// </summary>
        public static double CarvingThreshold;
        /// <summary>
        /// 计算梯形复杂度
        /// </summary>
        /// <param name="json">梯形数据 JSON</param>
        /// <returns>复杂度值 (值越高越适合用凿子)</returns>
        public static double CalculateComplexity(string json)
        {
            try
            {
                // 解析 JSON 并获取行列数据
                var root = JObject.Parse(json);
                var rows = root["Rows"] as JArray;

                if (rows == null || rows.Count == 0)
                {
                    return 0;
                }

                int rowCount = rows.Count;
                int colCount = 0;

                // 计算有多少列
                foreach (var row in rows)
                {
                    var panels = row["Panels"] as JArray;
                    if (panels != null && panels.Count > colCount)
                    {
                        colCount = panels.Count;
                    }
                }

                if (colCount == 0)
                {
                    return 0;
                }

                // 创建一个二维数组来记录每个单元格的代码
                int[,] grid = new int[rowCount, colCount];
                int filledCells = 0;

                // 填充网格
                for (int i = 0; i < rowCount; i++)
                {
                    // Rows without Panels, and positions past a short row's end, stay 0 in the
                    // array and so count as blank neighbours.
                    var panels = rows[i]["Panels"] as JArray;
                    if (panels != null)
                    {
                        for (int j = 0; j < colCount; j++)
                        {
                            int code = 0;
                            if (j < panels.Count)
                            {
                                var codeStr = panels[j]["Code"]?.ToString() ?? "0";
                                int.TryParse(codeStr, out code);
                            }

                            bool isFilled = code == 1;
                            // The raw code is stored rather than a flag, so a code other than 0 or
                            // 1 is neither filled nor counted as a blank neighbour.
                            grid[i, j] = code;

                            if (isFilled)
                            {
                                filledCells++;
                            }
                        }
                    }
                }

                if (filledCells == 0)
                {
                    return 0;
                }

                // 计算悬空面积（已填充单元格旁边的空白邻格）
                int suspendedArea = 0;

                // 定义四个方向：上、下、左、右
                int[][] directions =
                {
                    new[] { 0, 1 },  // 右
                    new[] { 0, -1 }, // 左
                    new[] { 1, 0 },  // 下
                    new[] { -1, 0 }  // 上
                };

                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        if (grid[i, j] == 1) // 如果单元格已填充
                        {
                            // 检查是否有悬空的邻接空白单元格
                            foreach (var dir in directions)
                            {
                                // Edges that face outside the grid are not counted, so the grid
                                // border never adds to the score. A full 2×2 block of filled
                                // panels scores 0.
                                int ni = i + dir[0];
                                int nj = j + dir[1];

                                // 边界内且是空白
                                if (ni >= 0 && ni < rowCount && nj >= 0 && nj < colCount)
                                {
                                    if (grid[ni, nj] == 0)
                                    {
                                        suspendedArea++;
                                    }
                                }
                            }
                        }
                    }
                }


                // For example, one row with codes [1,1,0] has two filled panels and one
                // filled-to-blank edge, which gives 1/2 = 0.5. A parse error anywhere returns 0.
                return (double)suspendedArea / filledCells;
            }
            catch
            {
                // 解析失败，返回 0
                return 0;
            }
        }

        /// <summary>
        /// 统计已填充的方块数量
        /// </summary>
        public static int CountPanels(string json)
        {
            try
            {
                var root = JObject.Parse(json);
                var rows = root["Rows"] as JArray;

                if (rows == null || rows.Count == 0)
                {
                    return 0;
                }

                int panels = 0;

                foreach (var row in rows)
                {
                    var panelsArray = row["Panels"] as JArray;
                    if (panelsArray != null)
                    {
                        foreach (var p in panelsArray)
                        {
                            // Codes are parsed the same way as in CalculateComplexity, so a
                            // missing or non-integer code counts as not filled.
                            var codeStr = p["Code"]?.ToString() ?? "0";
                            int code = 0;
                            int.TryParse(codeStr, out code);
                            if (code == 1)
                            {
                                panels++;
                            }
                        }
                    }
                }

                return panels;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 判断是否应该使用凿子算法
        /// </summary>
        /// <param name="json">梯形 JSON</param>
        /// <param name="complexity">计算出的复杂度</param>
        /// <returns>是否应该使用凿子</returns>
        public static bool ShouldUseCarving(string json, out double complexity)
        {
            complexity = CalculateComplexity(json);
            var panels = CountPanels(json);
            // A grid with more than 140 filled panels and a score under 0.35 never carves,
            // whatever the threshold; for example, 200 panels at 0.3 returns false even with a
            // threshold of 0.2. In every other case the score alone decides, and a score equal to
            // the threshold counts as yes.
            if(panels > 140 && complexity < 0.35)
                return false;
            return complexity >= CarvingThreshold;
        }
    }
}
