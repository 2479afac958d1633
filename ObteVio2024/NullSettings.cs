/*
 * Implements ISettings with plain auto-properties, so each read returns the last value assigned or
 * its initializer default, and every new instance starts from those defaults again.
 */
namespace ObteVio
{
	 // ISettings stand-in that keeps its values in memory only; Save does nothing.
	 public sealed class NullSettings : ISettings
	 {
		 /// <summary>
		 /// The three layer names start as fixed non-null defaults, so callers can read a name
		 /// without setting it first.
		 /// </summary>
		 public string StringLayer { get; set; } = "PANEL-STRING";
		 public string PanelGroupLayer { get; set; } = "PANEL-GROUP";
		 public string ModuleLayer { get; set; } = "PANEL";

		 /// <summary>
		 /// Numeric and boolean properties without an initializer start at 0 or false.
		 /// </summary>
		 public int NumPanels { get; set; }

		 public int NumGroups { get; set; }

		 public bool ExtractPanelsFromRackBlocks { get; set; }

		 public bool UseCombinerBox { get; set; }

		 public int CombinerBoxConnections { get; set; }

		 public bool UseL2Collectors { get; set; }

		 public int L1CollectorsPerL2 { get; set; }

		 public int NumMppt { get; set; }

		 public string InstallationDesign { get; set; } = "Roof";

		 public string InverterSelection { get; set; } = "";

		 public int NumPanelsInSequence { get; set; } = 12;

		 public double BranchMaxOffset { get; set; } = 1.0;

		 public int StringsPerMppt { get; set; }

		 public int SuggestedInverterCount { get; set; }

		 public int SuggestedStringsPerInverter { get; set; }

		 public int SuggestedCombinerCount { get; set; }

		 public int SuggestedStringsPerCombiner { get; set; }

		 public bool AutoFillDebug { get; set; }

		 public bool SolarEdgeMatchPdfColors { get; set; }

		 public long OptimizationFrequency { get; set; }

		 public void Save()
		 {
		 }
	 }
}
