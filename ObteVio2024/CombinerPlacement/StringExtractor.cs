/*
 * Groups panels into strings by their L2 number and string number pair, then summarizes each
 * string's geometry. One pass buckets panels across all groups and updates running sums and row
 * and column extremes as each panel arrives. A second pass turns each bucket into a StringSummary:
 * the mean panel center becomes the centroid, and the centers of the lowest- and highest-column
 * panels become the endpoints. Panels with a zero or negative number are left out.
 */
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    public static class StringExtractor
    {
        /// <summary>
        /// The output order is the bucket dictionary's enumeration order, not the input order.
        /// </summary>
        public static IReadOnlyList<StringSummary> Extract(IReadOnlyList<PanelGroupInputXY> panelGroups)
        {
            var list = new List<StringSummary>();
            if (panelGroups == null)
            {
                return list;
            }

            var buckets = new Dictionary<long, BucketState>();
            for (int g = 0; g < panelGroups.Count; g++)
            {
                var group = panelGroups[g];
                if (group?.Panels == null)
                {
                    continue;
                }

                for (int p = 0; p < group.Panels.Count; p++)
                {
                    var panel = group.Panels[p];
                    if (panel == null || panel.L2Number <= 0 || panel.StringNumber <= 0)
                    {
                        continue;
                    }

                    // Packs L2Number into the upper 32 bits and StringNumber into the lower 32;
                    // the uint cast keeps sign extension out of the upper half. Example: 3 and 7
                    // give (3 << 32) | 7.
                    long key = ((long)panel.L2Number << 32) | (uint)panel.StringNumber;
                    if (!buckets.TryGetValue(key, out var bucket))
                    {
                        // GroupId and RowAngleRad come from the first group that supplied a panel
                        // for this string; panels from later groups join the same bucket without
                        // changing them.
                        bucket = new BucketState
                        {
                            L2Number = panel.L2Number,
                            StringNumber = panel.StringNumber,
                            Panels = new List<PanelInputXY>(),
                            MinRow = int.MaxValue,
                            MinCol = int.MaxValue,
                            MaxCol = int.MinValue,
                            GroupId = group.GroupId,
                            RowAngleRad = group.RowAngleRad,
                        };
                        buckets[key] = bucket;
                    }

                    bucket.Panels.Add(panel);
                    bucket.SumX += panel.Center.X;
                    bucket.SumY += panel.Center.Y;
                    // The string's RowIndex is its lowest panel row.
                    if (panel.RowIndex < bucket.MinRow)
                    {
                        bucket.MinRow = panel.RowIndex;
                    }

                    // Strict comparisons keep the first panel seen at the lowest or highest column
                    // as the endpoint when several panels share that column.
                    if (panel.ColIndex < bucket.MinCol)
                    {
                        bucket.MinCol = panel.ColIndex;
                        bucket.MinColCenter = panel.Center;
                    }

                    if (panel.ColIndex > bucket.MaxCol)
                    {
                        bucket.MaxCol = panel.ColIndex;
                        bucket.MaxColCenter = panel.Center;
                    }
                }
            }

            foreach (var kvp in buckets)
            {
                var b = kvp.Value;
                int count = b.Panels.Count;
                if (count == 0)
                {
                    continue;
                }

                // Centroid is the mean of panel centers, e.g. centers (0, 0) and (10, 2) give (5,
                // 1); the bucket's panel list is passed on as Panels.
                list.Add(new StringSummary
                {
                    L2Number = b.L2Number,
                    StringNumber = b.StringNumber,
                    Panels = b.Panels,
                    Centroid = new XY(b.SumX / count, b.SumY / count),
                    RowIndex = b.MinRow == int.MaxValue ? 0 : b.MinRow,
                    ColIndexMin = b.MinCol == int.MaxValue ? 0 : b.MinCol,
                    ColIndexMax = b.MaxCol == int.MinValue ? 0 : b.MaxCol,
                    EndpointA = b.MinColCenter,
                    EndpointB = b.MaxColCenter,
                    RowAngleRad = b.RowAngleRad,
                    GroupId = b.GroupId,
                });
            }

            return list;
        }

        /// <summary>
        /// Accumulates one string while panels are scanned.
        /// </summary>
        private sealed class BucketState
        {
            public int L2Number;
            public int StringNumber;
            public List<PanelInputXY> Panels;
            public double SumX;
            public double SumY;
            public int MinRow;
            public int MinCol;
            public int MaxCol;
            public XY MinColCenter;
            public XY MaxColCenter;
            public string GroupId;
            public double RowAngleRad;
        }
    }
}
