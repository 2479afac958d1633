using System;
using System.Collections.Generic;
using System.Globalization;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Performance
{
    /// <summary>One system variable of the baseline: its current value against the target.</summary>
    internal sealed class PerformanceSystemVariableDiff
    {
        public string Name { get; set; }
        public string CurrentValue { get; set; }
        public string TargetValue { get; set; }
        /// <summary>False when AutoCAD would not give the variable's value.</summary>
        public bool IsAvailable { get; set; }
        public bool MatchesTarget { get; set; }
    }

    /// <summary>What applying or restoring the baseline did.</summary>
    internal sealed class PerformanceBaselineResult
    {
        public int ChangedCount { get; set; }
        public int UnavailableCount { get; set; }
    }

    /// <summary>
    /// The reversible system-variable baseline of the performance commands. Apply captures each
    /// target variable's value the first time it changes it, Restore puts the captured values back,
    /// and Diff compares current values with the targets. This build configures no targets: the
    /// commands then report that AutoCAD defaults and the user's settings are kept, and nothing is
    /// changed. (Written for the build: LEAFOPTIMIZESAFE, LEAFPERFRESET, LEAFOPTIMIZE and
    /// LEAFHEALTHCHECK use it and no file defines it.)
    /// </summary>
    internal static class PerformanceBaselineService
    {
        private static readonly Dictionary<string, object> Captured =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new object();

        /// <summary>Variable name to target value; empty means the baseline is turned off.</summary>
        public static IReadOnlyDictionary<string, object> Targets { get; } =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static PerformanceBaselineResult Apply()
        {
            var result = new PerformanceBaselineResult();
            lock (Gate)
            {
                foreach (var target in Targets)
                {
                    try
                    {
                        object current = AcApp.GetSystemVariable(target.Key);
                        if (SameValue(current, target.Value)) continue;
                        if (!Captured.ContainsKey(target.Key)) Captured[target.Key] = current;
                        AcApp.SetSystemVariable(target.Key, target.Value);
                        result.ChangedCount++;
                    }
                    catch
                    {
                        result.UnavailableCount++;
                    }
                }
            }
            return result;
        }

        /// <summary>Puts back every value Apply changed; ChangedCount is how many were restored.</summary>
        public static PerformanceBaselineResult Restore()
        {
            var result = new PerformanceBaselineResult();
            lock (Gate)
            {
                foreach (var captured in Captured)
                {
                    try
                    {
                        AcApp.SetSystemVariable(captured.Key, captured.Value);
                        result.ChangedCount++;
                    }
                    catch
                    {
                        result.UnavailableCount++;
                    }
                }
                Captured.Clear();
            }
            return result;
        }

        public static List<PerformanceSystemVariableDiff> Diff()
        {
            var diffs = new List<PerformanceSystemVariableDiff>();
            foreach (var target in Targets)
            {
                var diff = new PerformanceSystemVariableDiff { Name = target.Key, TargetValue = Text(target.Value) };
                try
                {
                    object current = AcApp.GetSystemVariable(target.Key);
                    diff.IsAvailable = true;
                    diff.CurrentValue = Text(current);
                    diff.MatchesTarget = SameValue(current, target.Value);
                }
                catch
                {
                    diff.IsAvailable = false;
                }
                diffs.Add(diff);
            }
            return diffs;
        }

        private static bool SameValue(object current, object target) =>
            string.Equals(Text(current), Text(target), StringComparison.OrdinalIgnoreCase);

        private static string Text(object value) =>
            value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
