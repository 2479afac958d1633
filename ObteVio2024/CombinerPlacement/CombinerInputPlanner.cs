namespace ObteVio.CombinerPlacement;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Inputs for a "change strings-per-input" plan: how many strings per L2 input we
/// assume, plus the design facts needed to evaluate DC/AC sizing at that target.
/// </summary>
public sealed class CombinerInputPlanRequest
{
    public int TotalStrings { get; set; }
    public int L2Count { get; set; }
    public int DcInputsPerL2 { get; set; }

    /// <summary>Strings-per-input value currently in use; 0 or less falls back to 12.</summary>
    public int CurrentStringsPerInput { get; set; }

    /// <summary>Number of modules in one string.</summary>
    public int ModulesPerString { get; set; }
    public double ModulePmaxW { get; set; }

    /// <summary>Name of the selected L2 inverter.</summary>
    public string? L2InverterName { get; set; }
    public string? ModuleName { get; set; }

    /// <summary>Total AC kW behind the selected L2s.</summary>
    public double TotalL2AcKw { get; set; }

    /// <summary>Preferred DC/AC target used when ranking candidates.</summary>
    public double TargetDcAcRatio { get; set; } = 1.2d;

    /// <summary>Standard combiner SKU sizes available to the selected auto-sizer.</summary>
    public int[]? CombinerInputCatalog { get; set; }

    /// <summary>Optional extra candidates to display/evaluate, such as a project preference.</summary>
    public int[]? CandidateStringsPerInput { get; set; }
}

/// <summary>
/// Sizing preview for an assumed strings-per-input value, so users can see the
/// consequences before they regenerate a combiner plan.
/// </summary>
public sealed class CombinerInputPlan
{
    public int StringsPerInput { get; set; }

    /// <summary>Total PV strings.</summary>
    public int TotalStrings { get; set; }

    public int L2Count { get; set; }
    public int DcInputsPerL2 { get; set; }

    /// <summary>L2Count x DcInputsPerL2.</summary>
    public int AvailableDcInputs { get; set; }

    /// <summary>Ceiling(TotalStrings / StringsPerInput).</summary>
    public int RequiredCombinerCount { get; set; }

    /// <summary>AvailableDcInputs - RequiredCombinerCount. Negative means the topology cannot host the combiners.</summary>
    public int SpareDcInputs { get; set; }

    public double AverageInputsPerL2 { get; set; }

    /// <summary>Ceiling(RequiredCombinerCount / L2Count), useful before the per-L2 bin-packer has run.</summary>
    public int WorstCaseInputsPerL2 { get; set; }

    public double AverageStringsPerCombiner { get; set; }

    /// <summary>Smallest standard combiner SKU that can fit this plan, otherwise the largest available SKU.</summary>
    public int RecommendedCombinerSku { get; set; }

    public bool CatalogFits { get; set; }
    public bool FitsAvailableDcInputs { get; set; }

    // ---- DC/AC estimate ----------------------------------------------------

    public int ModulesPerString { get; set; }
    public double ModulePmaxW { get; set; }

    /// <summary>(ModulesPerString x ModulePmaxW / 1000). 0 when module power is unknown.</summary>
    public double StringDcKw { get; set; }

    /// <summary>StringDcKw x TotalStrings.</summary>
    public double TotalDcKw { get; set; }

    /// <summary>Total L2 AC rating from the request.</summary>
    public double TotalL2AcKw { get; set; }

    /// <summary>TotalL2AcKw / L2Count.</summary>
    public double AverageL2AcKw { get; set; }

    /// <summary>TotalDcKw / TotalL2AcKw for the real imported string count.</summary>
    public double ActualDcAcRatio { get; set; }

    /// <summary>What the DC/AC ratio would be if every available L2 DC input were full at this strings-per-input.</summary>
    public double FullInputDcAcRatio { get; set; }

    public List<string> Warnings { get; set; } = new();
}

/// <summary>One candidate value plus whether it is the suggested target.</summary>
public sealed class CombinerInputPlanOption
{
    public CombinerInputPlan Plan { get; set; } = null!;
    public bool IsCurrent { get; set; }
    public bool IsRecommended { get; set; }

    /// <summary>False when no standard combiner SKU fits the option.</summary>
    public bool IsSelectable { get; set; }
}

/// <summary>
/// Current plan plus recommended plan and a ranked option list for UI controls.
/// </summary>
public sealed class CombinerInputPlanRecommendation
{
    public CombinerInputPlanOption Current { get; set; } = null!;
    public CombinerInputPlanOption Recommended { get; set; } = null!;
    public List<CombinerInputPlanOption> Options { get; set; } = new();
}

/// <summary>
/// Pure helper for evaluating "what if we used N strings per L2 input?" scenarios.
/// It is intentionally UI-agnostic: the caller owns defaults, persistence, and command plumbing.
/// </summary>
public static class CombinerInputPlanner
{
    public const int MinStringsPerInput = 2;

    public static int ClampStringsPerInput(int stringsPerInput)
    {
        // Values of zero or less pass through unchanged, so callers can still detect "unset"; only
        // values of 1 are raised to the minimum.
        if (stringsPerInput <= 0)
            return stringsPerInput;

        return Math.Max(MinStringsPerInput, stringsPerInput);
    }

    public static CombinerInputPlan Compute(CombinerInputPlanRequest request, int stringsPerInput)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Zero would divide by zero in the combiner count, so it is rejected rather than clamped.
        if (stringsPerInput <= 0)
            throw new ArgumentException("stringsPerInput must be > 0", nameof(stringsPerInput));

        // Negative counts are treated as 0 so the derived counts and ratios are never negative.
        int totalStrings = Math.Max(0, request.TotalStrings);
        int l2Count = Math.Max(0, request.L2Count);
        int dcInputsPerL2 = Math.Max(0, request.DcInputsPerL2);
        int availableDcInputs = l2Count * dcInputsPerL2;

        int requiredCombiners = totalStrings <= 0
            ? 0
            : (totalStrings + stringsPerInput - 1) / stringsPerInput;

        int modulesPerString = Math.Max(0, request.ModulesPerString);
        double modulePmaxW = request.ModulePmaxW > 0
            ? request.ModulePmaxW
            : 0.0;
        // String power stays 0 unless both factors are positive; downstream ratios then fall to 0
        // and a warning is added.
        double stringDcKw = modulesPerString > 0 && modulePmaxW > 0
            ? modulesPerString * modulePmaxW / 1000.0
            : 0.0;
        double totalDcKw = totalStrings * stringDcKw;
        double totalL2AcKw = request.TotalL2AcKw > 0
            ? request.TotalL2AcKw
            : 0.0;
        double averageL2AcKw = totalL2AcKw > 0 && l2Count > 0
            ? totalL2AcKw / l2Count
            : 0.0;

        var plan = new CombinerInputPlan
        {
            StringsPerInput = stringsPerInput,
            TotalStrings = totalStrings,
            L2Count = l2Count,
            DcInputsPerL2 = dcInputsPerL2,
            AvailableDcInputs = availableDcInputs,
            RequiredCombinerCount = requiredCombiners,
            SpareDcInputs = availableDcInputs > 0 ? availableDcInputs - requiredCombiners : 0,
            AverageInputsPerL2 = l2Count > 0 ? (double)requiredCombiners / l2Count : 0.0,
            WorstCaseInputsPerL2 = l2Count > 0 ? (requiredCombiners + l2Count - 1) / l2Count : 0,
            AverageStringsPerCombiner = requiredCombiners > 0
                ? (double)totalStrings / requiredCombiners
                : 0.0,
            RecommendedCombinerSku = PickCombinerSku(stringsPerInput, request.CombinerInputCatalog),
            CatalogFits = PickCombinerSku(stringsPerInput, request.CombinerInputCatalog) >= stringsPerInput,
            FitsAvailableDcInputs = availableDcInputs <= 0 || requiredCombiners <= availableDcInputs,
            ModulesPerString = modulesPerString,
            ModulePmaxW = modulePmaxW,
            StringDcKw = stringDcKw,
            TotalDcKw = totalDcKw,
            TotalL2AcKw = totalL2AcKw,
            AverageL2AcKw = averageL2AcKw,
            ActualDcAcRatio = totalL2AcKw > 0 ? totalDcKw / totalL2AcKw : 0.0,
            FullInputDcAcRatio = averageL2AcKw > 0 && dcInputsPerL2 > 0
                ? dcInputsPerL2 * stringsPerInput * stringDcKw / averageL2AcKw
                : 0.0
        };

        if (!plan.FitsAvailableDcInputs)
            plan.Warnings.Add("Needs more L2 DC inputs than the current inverter topology provides.");
        if (!plan.CatalogFits)
            plan.Warnings.Add("No standard combiner SKU has enough input slots for this strings-per-input target.");
        // The DC/AC warnings are informational; they do not affect IsSelectable, which depends
        // only on CatalogFits.
        if (stringDcKw <= 0)
            plan.Warnings.Add("Module power or string length is missing, so DC/AC cannot be calculated.");
        if (totalL2AcKw <= 0)
            plan.Warnings.Add("L2 inverter AC rating is missing, so DC/AC cannot be calculated.");

        return plan;
    }

    public static CombinerInputPlanRecommendation Recommend(CombinerInputPlanRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        // The fallback of 12 is also what IsCurrent compares against, so a missing current value
        // marks the 12 option as current.
        int current = request.CurrentStringsPerInput > 0
            ? request.CurrentStringsPerInput
            : 12;
        List<CombinerInputPlanOption> options = BuildCandidateStringsPerInput(request, current)
            .Select(v => new CombinerInputPlanOption
            {
                Plan = Compute(request, v),
                IsCurrent = v == current
            })
            .ToList();

        foreach (var option in options)
            option.IsSelectable = option.Plan.CatalogFits;

        var recommendedOption = PickRecommendedOption(options, request.TargetDcAcRatio);
        if (recommendedOption == null)
        {
            // Reached only when no option is selectable, because any selectable option would have
            // been picked above; this yields the first option, the smallest candidate.
            recommendedOption = options.FirstOrDefault(o => o.IsSelectable)
                ?? options.FirstOrDefault();
        }
        if (recommendedOption != null)
            recommendedOption.IsRecommended = true;

        // Non-null in practice because the current value is always added to the candidate set;
        // Recommended is null only when there are no options at all.
        var currentOption = options.FirstOrDefault(o => o.IsCurrent);
        return new CombinerInputPlanRecommendation
        {
            Current = currentOption!,
            Recommended = recommendedOption!,
            Options = options
        };
    }

    private static CombinerInputPlanOption? PickRecommendedOption(
        List<CombinerInputPlanOption> options,
        double targetDcAcRatio)
    {
        var feasibleOptions = options
            .Where(o => o.IsSelectable)
            .ToList();
        // Returning null lets the caller fall back to the first option even when no option is
        // selectable.
        if (feasibleOptions.Count == 0)
            return null;

        double target = targetDcAcRatio > 0 ? targetDcAcRatio : 1.2;
        return feasibleOptions
            .OrderBy(o => o.Plan.FullInputDcAcRatio > 0
                ? Math.Abs(o.Plan.FullInputDcAcRatio - target)
                : double.MaxValue)
            .ThenBy(o => o.Plan.StringsPerInput)
            .First();
    }

    private static List<int> BuildCandidateStringsPerInput(
        CombinerInputPlanRequest request,
        int current)
    {
        // SortedSet removes duplicates and keeps candidates ascending, which sets the option order
        // and the fallback order.
        var set = new SortedSet<int>();

        if (request.CandidateStringsPerInput != null)
        {
            foreach (int v in request.CandidateStringsPerInput)
            {
                if (v > 0) set.Add(v);
            }
        }

        // A fixed range of 8 to 16 plus larger steps is always offered, so the list is never empty
        // even when the estimate is 0.
        for (int v = 8; v <= 16; v++)
            set.Add(v);
        foreach (int v in new[] { 18, 20, 24, 28, 32 })
            set.Add(v);
        if (current > 0) set.Add(current);

        int estimate = EstimateStringsPerInputForTargetRatio(request);
        if (estimate > 0)
        {
            // Adds estimate +/- 2 around the target, with the lower end held at 1 or more; e.g. an
            // estimate of 11 adds 9 through 13.
            for (int v = Math.Max(1, estimate - 2); v <= estimate + 2; v++)
                set.Add(v);
        }

        // The filter keeps only positive values; every value added above is already positive.
        return set.Where(v => v > 0).ToList();
    }

    private static int EstimateStringsPerInputForTargetRatio(CombinerInputPlanRequest request)
    {
        int l2Count = Math.Max(0, request.L2Count);
        int dcInputsPerL2 = Math.Max(0, request.DcInputsPerL2);
        int modulesPerString = Math.Max(0, request.ModulesPerString);
        double modulePmaxW = request.ModulePmaxW > 0 ? request.ModulePmaxW : 0.0;
        double totalL2AcKw = request.TotalL2AcKw > 0 ? request.TotalL2AcKw : 0.0;
        double target = request.TargetDcAcRatio > 0 ? request.TargetDcAcRatio : 1.2;

        if (l2Count <= 0 || dcInputsPerL2 <= 0 || modulesPerString <= 0
            || modulePmaxW <= 0 || totalL2AcKw <= 0)
        {
            return 0;
        }

        // targetStringsPerInput = targetRatio * L2_AC / (inputs * stringDc).
        double l2AcKw = totalL2AcKw / l2Count;
        double stringDcKw = modulesPerString * modulePmaxW / 1000.0;
        if (l2AcKw <= 0 || stringDcKw <= 0)
            return 0;

        // Inverts the full-input ratio formula, e.g. 1.2 x 600 kW / (6 inputs x 11.0 kW) = 10.9,
        // which rounds to 11.
        double raw = target * l2AcKw / (dcInputsPerL2 * stringDcKw);
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0)
            return 0;

        // Rounding can give 0 for raw values below 0.5, so the result is held at 1 or more.
        return Math.Max(1, (int)Math.Round(raw, MidpointRounding.AwayFromZero));
    }

    private static int PickCombinerSku(int stringsPerInput, int[]? catalog)
    {
        // A null catalog falls back to the auto-resizer's default list; an empty catalog is used
        // as given, so both lookups below yield 0.
        var sizes = catalog ?? CombinerBoxAutoResizer.DefaultCatalog;
        int fitting = sizes
            .Where(v => v > 0 && v >= stringsPerInput)
            .OrderBy(v => v)
            .FirstOrDefault();
        // When no size reaches stringsPerInput, the largest size is returned instead, so the
        // result can be smaller than stringsPerInput; callers detect this by comparing against
        // stringsPerInput.
        if (fitting > 0)
            return fitting;

        return sizes
            .Where(v => v > 0)
            .OrderByDescending(v => v)
            .FirstOrDefault();
    }
}
