/*
 * Places two endpoint points per string, evenly spaced on a 60-unit circle around the centroid of
 * each group. Centroids are matched case-insensitively by group block handle, after entries with
 * null keys or NaN/infinite coordinates are dropped. A group without a centroid is added to the
 * out list and uses the mean of all valid centroids instead. If no valid centroid exists, missing
 * groups are still reported but no points are produced.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.PaletteHarness
{
    public static class HarnessEndpointPlanner
    {
        public static List<XY> PlanStringEndpoints(
            SolveIntent intent,
            IReadOnlyDictionary<string, XY> centroidsByGroupHandle,
            out List<string> groupsWithoutCentroid)
        {
            var result = new List<XY>();
            groupsWithoutCentroid = new List<string>();

            if (intent == null || intent.Groups == null || intent.Groups.Count == 0)
                return result;

            // Keys differing only by case collapse into one entry, and the later entry wins.
            var normalized = new Dictionary<string, XY>(StringComparer.OrdinalIgnoreCase);
            if (centroidsByGroupHandle != null)
            {
                foreach (var kv in centroidsByGroupHandle)
                {
                    XY p = kv.Value;
                    if (kv.Key == null) continue;
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X) ||
                        double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                        continue;
                    normalized[kv.Key] = p;
                }
            }

            double cx = 0.0, cy = 0.0;
            // The mean is built by dividing each term by the count. With no entries the loop never
            // runs, so the fallback stays (0, 0).
            foreach (var p in normalized.Values) { cx += p.X / normalized.Count; cy += p.Y / normalized.Count; }
            var fallback = new XY(cx, cy);

            foreach (var g in intent.Groups)
            {
                if (g == null) continue;

                XY anchor;
                if (g.GroupBlockHandle == null || !normalized.TryGetValue(g.GroupBlockHandle, out anchor))
                {
                    // The handle can be null here, so the out list may contain null.
                    groupsWithoutCentroid.Add(g.GroupBlockHandle);
                    anchor = fallback;
                }

                // This check comes after the missing-handle report, so every missing group is
                // listed even when no points are emitted.
                if (normalized.Count == 0) continue;

                int strings = g.TotalStringsInGroup;
                for (int i = 0; i < strings; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        // String i takes slots 2i and 2i+1 out of 2×strings slots around a full
                        // turn; for example, 2 strings give 0°, 90°, 180° and 270°.
                        double angle = ((2 * i + j) / (2.0 * strings)) * Math.PI * 2.0;
                        result.Add(new XY(
                            anchor.X + 60.0 * Math.Cos(angle),
                            anchor.Y + 60.0 * Math.Sin(angle)));
                    }
                }
            }

            return result;
        }
    }
}
