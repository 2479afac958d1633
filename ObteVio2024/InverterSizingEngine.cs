using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
	// Pure inverter-count sizing: no AutoCAD types, so the count logic is independent of any
	// drawing and testable on its own.
	public class InverterSizingRecommendation
	{
		public InverterSpec Inverter { get; set; }
		public int InverterCount { get; set; }
		public bool Computed { get; set; }
		public string NotComputedReason { get; set; }
		public double TotalDcKw { get; set; }
		public int TotalModules { get; set; }
		public int TotalStrings { get; set; }
		public int TrackerCount { get; set; }
		public int ByPowerCount { get; set; }
		public int ByStringCount { get; set; }
		public bool HasMixedStringLengths { get; set; }

		/// <summary>
		/// Rounded up, so 10 strings on 3 inverters gives 4.
		/// </summary>
		public int AverageStringsPerInverter
		{
			 get
			 {
				  if (InverterCount <= 0)
						return 0;

				  // Rounded up, so 10 strings on 3 inverters gives 4.
				  return (int)Math.Ceiling((double)TotalStrings / InverterCount);
			 }
		}

		// Actual DC/AC ratio the recommended inverter count achieves; 0 until a count is computed
		// and the inverter records its usable AC output.
		public double ActualDcAcRatio
		{
			 get
			 {
				  // A zero RatedAcKva would divide by zero, so it gives 0 instead.
				  if (InverterCount <= 0 || Inverter == null || Inverter.RatedAcKva <= 0)
						return 0;

				  // For example, 120 kW DC on 2 inverters of 50 kVA gives 1.2.
				  return TotalDcKw / (InverterCount * Inverter.RatedAcKva);
			 }
		}
	}

	public static class InverterSizingEngine
	{
		 // The inverter count implied by all modules and strings.
		 public static int RecommendInverterCount(
			  IReadOnlyList<PanelGroupDcCapacity> groups,
			  InverterSpec inverter)
		 {
			  return Recommend(groups, inverter).InverterCount;
		 }

		 // Full recommendation wrapper: spec-limit binding inputs and the derived count.
		 // Pure; uncomputable cases surface via NotComputedReason instead of a guess.
		 public static InverterSizingRecommendation Recommend(
			  IReadOnlyList<PanelGroupDcCapacity> groups,
			  InverterSpec inverter)
		 {
			  if (groups == null)
					throw new ArgumentNullException(nameof(groups));
			  if (inverter == null)
					throw new ArgumentNullException(nameof(inverter));

			  // Null groups count as zero, not as an error.
			  double totalDcKw = groups.Sum(g => g != null ? g.TotalDcKw : 0);
			  int totalStrings = groups.Sum(g => g != null ? g.StringCount : 0);

			  var recommendation = new InverterSizingRecommendation
			  {
					Inverter = inverter,
					TotalDcKw = IsFinite(totalDcKw) ? totalDcKw : 0,
					TotalModules = groups.Sum(g => g != null ? g.ModuleSlots : 0),
					TotalStrings = totalStrings,
					TrackerCount = groups.Count(g => g != null && g.ModuleSlots > 0),
					HasMixedStringLengths =
						 groups.Where(g => g != null && g.ModulesPerString > 0)
							  .Select(g => g.ModulesPerString)
							  .Distinct()
							  .Skip(1)
							  .Any()
			  };

			  // The totals above are still filled in, so diagnostics can show them even when no
			  // count is computed.
			  if (!IsFinite(totalDcKw) || totalDcKw < 0)
			  {
					recommendation.NotComputedReason =
						 "TotalDcKw must be finite and not negative to compute an inverter count.";
					return recommendation;
			  }
			  if (!IsFinite(inverter.MaxDcKw))
			  {
					recommendation.NotComputedReason =
						 "Inverter MaxDcKw must be finite to compute an inverter count.";
					return recommendation;
			  }
			  if (!IsFinite(inverter.RatedAcKva))
			  {
					recommendation.NotComputedReason =
						 "Inverter RatedAcKva must be finite to compute an inverter count.";
					return recommendation;
			  }
			  if (inverter.MaxDcKw <= 0 && inverter.MaxStringsPerInverter <= 0)
			  {
					// No binding limit set on the spec: with no demand either, 0 inverters is a valid
					// answer rather than a missing input; with demand on the drawing it is uncomputable.
					if (totalDcKw > 0 || totalStrings > 0)
					{
						 recommendation.NotComputedReason =
							  "The inverter has no DC power limit (MaxDcKw) and no string limit (MaxStringsPerInverter), " +
							  "so a count cannot be computed.";
						 return recommendation;
					}
			  }

			  // A limit of zero or below means that limit is unset and does not bind.
			  double byPowerD = inverter.MaxDcKw > 0 ? Math.Ceiling(totalDcKw / inverter.MaxDcKw) : 0;
			  double byStringD = inverter.MaxStringsPerInverter > 0
					? Math.Ceiling((double)totalStrings / inverter.MaxStringsPerInverter) : 0;
			  // The count is capped before the cast to int, which could otherwise overflow.
			  if (!IsFinite(byPowerD) || !IsFinite(byStringD) || byPowerD > 100000 || byStringD > 100000)
			  {
					recommendation.NotComputedReason =
						 "The count from TotalDcKw / MaxDcKw or TotalStrings / MaxStringsPerInverter " +
						 "exceeds the 100000 inverter sanity bound.";
					return recommendation;
			  }

			  recommendation.ByPowerCount = (int)byPowerD;
			  recommendation.ByStringCount = (int)byStringD;
			  // The tighter limit wins. For example, 120 kW on 50 kW units gives 3, and 10 strings
			  // on 4-string units gives 3, so 3 inverters.
			  recommendation.InverterCount = Math.Max(0, Math.Max(recommendation.ByPowerCount, recommendation.ByStringCount));
			  recommendation.Computed = true;
			  return recommendation;
		 }

		 private static bool IsFinite(double value)
			  => !double.IsNaN(value) && !double.IsInfinity(value);
	}
}
