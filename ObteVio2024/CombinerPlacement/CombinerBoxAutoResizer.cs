using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    /// <summary>One box layout: the SKU, how many boxes it takes and how full they are.</summary>
    public sealed class ResizeOption
    {
        public int SizePerBox { get; set; }
        public int BoxCount { get; set; }
        public double LastBoxFillPct { get; set; }
        public double MinFillPct { get; set; }
        public int LastBoxStrings { get; set; }
    }

    /// <summary>The current layout next to the recommended one.</summary>
    public sealed class ResizeRecommendation
    {
        public ResizeOption Current { get; set; }
        public ResizeOption Recommended { get; set; }
        public bool NoActionNeeded { get; set; }
        public bool IsFixedCount { get; set; }
        public List<SkuOption> AllOptions { get; set; } = new List<SkuOption>();
    }

    /// <summary>One candidate combiner-box SKU with its fit + worst-case fill
    /// against the L2's actual worst placed load.</summary>
    public sealed class SkuOption
    {
        public int SizePerBox { get; set; }
        /// <summary>Worst-case strings hitting ANY single box under the requested count.</summary>
        public int WorstCaseStrings { get; set; }
        public double WorstFillPct { get; set; }
        /// <summary>True when the SKU holds the worst-case load with positive capacity.</summary>
        public bool IsValid { get; set; }
        public bool IsRecommended { get; set; }
        public bool IsCurrent { get; set; }
    }

    /// <summary>
    /// One box of a mixed-size L2: the SKU it should be built at and its fit.
    /// SizePerBox == 0 means the box's own load exceeds every catalog SKU and the
    /// placement split is too coarse; the plan's AllValid is false in that case.
    /// </summary>
    public sealed class PerBoxAssignment
    {
        public int BoxIndex { get; set; }
        public int StringLoad { get; set; }
        public int SizePerBox { get; set; }
        public double FillPct { get; set; }
        public bool IsValid { get; set; }
        /// <summary>True when this box gets downsized/varied relative to the L2's max SKU.</summary>
        public bool IsSmallerThanUniform { get; set; }
    }

    /// <summary>
    /// Per-box sizing plan for one L2: uniforming every box at the max load
    /// wastes headroom. Sizing each box to ITS OWN load gives identical-size
    /// boxes where loads are equal, and smaller boxes where loads run lighter.
    /// </summary>
    public sealed class PerBoxSizingPlan
    {
        /// <summary>Per-box assignment, in box-index order. Empty when nothing to size.</summary>
        public List<PerBoxAssignment> Assignments { get; set; } = new List<PerBoxAssignment>();

        /// <summary>The SKU a UNIFORM build (all boxes at worst load) would use;
        /// 0 when the worst load needs more positions than any catalog SKU.</summary>
        public int UniformSizePerBox { get; set; }

        /// <summary>True when every box's own load fits cleanly in some catalog SKU.</summary>
        public bool AllValid { get; set; }

        /// <summary>Number of DISTINCT SKUs used across all boxes (1 = uniform).</summary>
        public int DistinctSkuCount { get; set; }

        /// <summary>How many boxes ended up at a SKU smaller than
        /// <see cref="UniformSizePerBox"/> (the per-box savings).</summary>
        public int BoxesDownsizedVsUniform { get; set; }

        /// <summary>Number of input positions saved by per-box downsizing vs the
        /// uniform plan (UniformSize*Count - sum(per-box sizes)).</summary>
        public int InputPositionsSavedVsUniform { get; set; }
    }

    public static class CombinerBoxAutoResizer
    {
        /// <summary>
        /// Recommend a per-box plan from the L2's actual per-box loads. Every
        /// box gets the smallest catalog SKU that still holds its own load.
        /// When the boxes' loads are uneven this produces distinct SKUs across
        /// the grid; when they're balanced the plan stays uniform.
        /// </summary>
        public static PerBoxSizingPlan RecommendPerBox(
            IList<int> perBoxLoads,
            int[] catalog = null)
        {
            // Starts valid and is cleared by any box whose load exceeds the largest SKU.
            var plan = new PerBoxSizingPlan { AllValid = true };
            int n = perBoxLoads == null ? 0 : perBoxLoads.Count;
            // Null or empty input returns a plan with no assignments and all counts at 0.
            if (n == 0) { plan.UniformSizePerBox = 0; plan.DistinctSkuCount = 0; return plan; }

            // The catalog is deduplicated, stripped of non-positive sizes and sorted ascending,
            // which SmallestFit relies on to return the smallest fit.
            int[] cat = SortedPositiveCatalog(catalog);
            int uniformCap = cat.Length > 0 ? cat[cat.Length - 1] : 0;
            plan.Assignments = new List<PerBoxAssignment>(n);

            int maxLoad = 0;
            for (int i = 0; i < n; i++)
            {
                // Negative loads are clamped to 0 here and again in the next loop so that both
                // passes agree.
                int l = perBoxLoads[i]; if (l < 0) l = 0;
                if (l > maxLoad) maxLoad = l;
            }
            // With the default catalog, loads {10, 20, 5} give max 20, so the uniform SKU is 20
            // and the per-box SKUs are 12, 20, 8.
            plan.UniformSizePerBox = SmallestFit(cat, maxLoad);

            var distinctSkus = new List<int>(cat.Length);
            for (int i = 0; i < n; i++)
            {
                int load = perBoxLoads[i];
                if (load < 0) load = 0;
                int sku = SmallestFit(cat, load);
                bool valid = sku > 0;
                var a = new PerBoxAssignment
                {
                    BoxIndex = i,
                    StringLoad = load,
                    SizePerBox = sku,
                    FillPct = sku > 0 ? 100.0 * load / sku : 0.0,
                    IsValid = valid,
                    IsSmallerThanUniform = valid && plan.UniformSizePerBox > 0 && sku < plan.UniformSizePerBox
                };
                if (!valid) { plan.AllValid = false; }
                else
                {
                    if (!distinctSkus.Contains(sku)) distinctSkus.Add(sku);
                    if (a.IsSmallerThanUniform)
                    {
                        plan.BoxesDownsizedVsUniform++;
                        // For that example, 2 boxes are downsized and (20-12)+(20-8) = 20
                        // positions are saved.
                        plan.InputPositionsSavedVsUniform += plan.UniformSizePerBox - sku;
                    }
                }
                plan.Assignments.Add(a);
            }
            // The savings are reported only when every box fits. A partial plan reports 0 rather
            // than a misleading figure.
            if (!plan.AllValid || plan.UniformSizePerBox <= 0 || uniformCap <= 0)
            {
                plan.BoxesDownsizedVsUniform = 0;
                plan.InputPositionsSavedVsUniform = 0;
            }
            // Only valid boxes add to this count. A box with SKU 0 is never counted as a distinct
            // size.
            plan.DistinctSkuCount = distinctSkus.Count;
            return plan;
        }

        private static int SmallestFit(int[] ascendingCatalog, int load)
        {
            for (int k = 0; k < ascendingCatalog.Length; k++)
                if (ascendingCatalog[k] >= load)
                    return ascendingCatalog[k];
            // 0 means no SKU holds the load. Callers treat 0 as invalid.
            return 0;
        }

        private static int[] SortedPositiveCatalog(int[] catalog)
        {
            int[] source = catalog ?? DefaultCatalog;
            var list = new List<int>(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] > 0 && !list.Contains(source[i]))
                    list.Add(source[i]);
            }
            list.Sort();
            return list.ToArray();
        }

        /// <summary>Standard box sizes, in strings per box.</summary>
        public static readonly int[] DefaultCatalog = { 8, 12, 16, 20, 24, 28, 32 };

        public static ResizeOption ComputeLayout(int totalStrings, int sizePerBox)
        {
            if (sizePerBox <= 0)
                throw new ArgumentException("sizePerBox must be > 0", nameof(sizePerBox));
            if (totalStrings <= 0)
            {
                return new ResizeOption
                {
                    SizePerBox = sizePerBox,
                    BoxCount = 0,
                    LastBoxFillPct = 0,
                    MinFillPct = 0,
                    LastBoxStrings = 0
                };
            }
            // Ceiling division. For 50 strings at 16 per box: 4 boxes, remainder 2, last box 2
            // strings, fill 12.5%.
            int count = (totalStrings + sizePerBox - 1) / sizePerBox;
            int remainder = totalStrings % sizePerBox;
            int lastBoxStrings = remainder == 0 ? sizePerBox : remainder;
            double lastFill = 100.0 * lastBoxStrings / sizePerBox;
            // Every box but the last is full, so the last box is the least filled and MinFillPct
            // equals LastBoxFillPct.
            double minFill = (count == 1) ? lastFill : Math.Min(100.0, lastFill);
            return new ResizeOption
            {
                SizePerBox = sizePerBox,
                BoxCount = count,
                LastBoxFillPct = lastFill,
                MinFillPct = minFill,
                LastBoxStrings = lastBoxStrings
            };
        }

        /// <summary>
        /// Layout for a fixed box count with the strings spread evenly: the
        /// heaviest box holds ceil(totalStrings / N), the lightest floor.
        /// </summary>
        public static ResizeOption ComputeFixedCountLayout(int totalStrings, int fixedBoxCount, int sizePerBox)
        {
            if (sizePerBox <= 0)
                throw new ArgumentException("sizePerBox must be > 0", nameof(sizePerBox));
            if (fixedBoxCount <= 0)
                throw new ArgumentException("fixedBoxCount must be > 0", nameof(fixedBoxCount));
            if (totalStrings <= 0)
            {
                return new ResizeOption
                {
                    SizePerBox = sizePerBox,
                    BoxCount = fixedBoxCount,
                    LastBoxStrings = 0,
                    LastBoxFillPct = 0,
                    MinFillPct = 0
                };
            }
            int baseLoad = totalStrings / fixedBoxCount;
            // Even split. For 50 strings over 4 boxes: base 12, heaviest 13, lightest 12.
            // LastBoxStrings carries the heaviest load, not the load of a literal last box.
            int heaviest = totalStrings % fixedBoxCount > 0 ? baseLoad + 1 : baseLoad;
            // When there are fewer strings than boxes, base is 0. Lightest then reports the
            // heaviest load instead of the empty boxes.
            int lightest = baseLoad > 0 ? baseLoad : heaviest;
            return new ResizeOption
            {
                SizePerBox = sizePerBox,
                BoxCount = fixedBoxCount,
                LastBoxStrings = heaviest,
                LastBoxFillPct = 100.0 * heaviest / sizePerBox,
                MinFillPct = 100.0 * lightest / sizePerBox
            };
        }

        /// <summary>
        /// Recommend a box size for the case where the box count is fixed. We
        /// keep the count and pick the first catalog SKU that still fits the
        /// worst per-box load, and report fill against each SKU in `AllOptions`.
        /// </summary>
        public static ResizeRecommendation RecommendForFixedCount(
            int totalStrings,
            int fixedBoxCount,
            int originalSize,
            int[] catalog = null)
        {
            if (fixedBoxCount <= 0)
                throw new ArgumentException("fixedBoxCount must be > 0", nameof(fixedBoxCount));
            if (originalSize <= 0)
                throw new ArgumentException("originalSize must be > 0", nameof(originalSize));

            var rec = new ResizeRecommendation
            {
                Current = ComputeFixedCountLayout(totalStrings, fixedBoxCount, originalSize),
                IsFixedCount = true,
                AllOptions = new List<SkuOption>()
            };

            if (totalStrings <= 0)
            {
                rec.NoActionNeeded = true;
                return rec;
            }

            // Worst-case per-box load when fixed-count is split even-ish: the first
            // (totalStrings % N) boxes hold base+1, the rest hold base, so the
            // heaviest is ceil(totalStrings / N).
            int worst = (totalStrings + fixedBoxCount - 1) / fixedBoxCount;

            // Unlike RecommendPerBox, this catalog is neither sorted nor deduplicated. The first
            // valid SKU in catalog order wins, which is the smallest only when the catalog is
            // ascending.
            int[] cat = catalog ?? DefaultCatalog;
            int bestSku = -1;
            for (int i = 0; i < cat.Length; i++)
            {
                int s = cat[i];
                if (s <= 0) continue;
                bool isValid = s >= worst;
                if (isValid && bestSku < 0) bestSku = s;
                rec.AllOptions.Add(new SkuOption
                {
                    SizePerBox = s,
                    WorstCaseStrings = worst,
                    WorstFillPct = 100.0 * worst / s,
                    IsValid = isValid,
                    IsCurrent = (s == originalSize)
                });
            }
            // When no SKU holds the worst load, Recommended stays null and NoActionNeeded stays
            // false.
            if (bestSku > 0)
            {
                for (int i = 0; i < rec.AllOptions.Count; i++)
                {
                    if (rec.AllOptions[i].SizePerBox == bestSku) { rec.AllOptions[i].IsRecommended = true; break; }
                }
                rec.Recommended = ComputeFixedCountLayout(totalStrings, fixedBoxCount, bestSku);
            }

            // NoActionNeeded: the SKU we'd pick equals the current size.
            if (bestSku > 0 && bestSku == originalSize) rec.NoActionNeeded = true;
            return rec;
        }

        public static ResizeRecommendation Recommend(
            int totalStrings,
            int originalSize,
            double minFillPct = 50.0,
            int[] catalog = null)
        {
            if (originalSize <= 0)
                throw new ArgumentException("originalSize must be > 0", nameof(originalSize));

            var rec = new ResizeRecommendation { Current = ComputeLayout(totalStrings, originalSize) };

            if (totalStrings <= 0)
            {
                rec.NoActionNeeded = true;
                return rec;
            }
            // The gate is the last box's fill. For 50 strings at 16 per box, the fill is 12.5%,
            // which is below the default 50% and triggers a search.
            if (rec.Current.LastBoxFillPct >= minFillPct)
            {
                rec.NoActionNeeded = true;
                return rec;
            }

            int[] cat = catalog ?? DefaultCatalog;
            ResizeOption best = null;
            // Track the option that maximizes MinFillPct even if it doesn't clear
            // the gate, so the operator still sees an improvement when no SKU
            // reaches the threshold.
            ResizeOption bestImprovement = null;

            for (int i = 0; i < cat.Length; i++)
            {
                int s = cat[i];
                // The current size is skipped, so it can never be returned as the recommendation.
                if (s <= 0 || s == originalSize) continue;
                var opt = ComputeLayout(totalStrings, s);
                if (bestImprovement == null || opt.MinFillPct > bestImprovement.MinFillPct)
                    bestImprovement = opt;
                if (opt.LastBoxFillPct < minFillPct) continue;
                if (best == null)
                {
                    best = opt;
                    continue;
                }
                // Among SKUs that clear the floor, fewer boxes wins, and on a tie the larger SKU
                // wins. For 50 strings: 28 gives 2 boxes with a last-box fill of 22/28 ≈ 79%,
                // which beats 24 (3 boxes).
                bool better =
                    opt.BoxCount < best.BoxCount ||
                    (opt.BoxCount == best.BoxCount && opt.SizePerBox > best.SizePerBox);
                if (better) best = opt;
            }
            if (best == null)
            {
                // No SKU clears the floor. Surface the best-fill improvement only
                // when it still beats the current option on MinFillPct.
                if (bestImprovement != null && bestImprovement.MinFillPct > rec.Current.MinFillPct)
                    rec.Recommended = bestImprovement;
                else
                    rec.Recommended = null;
            }
            else
            {
                rec.Recommended = best;
            }
            return rec;
        }
    }

}
