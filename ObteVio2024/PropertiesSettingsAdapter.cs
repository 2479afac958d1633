/*
 * Exposes part of the application settings through the ISettings interface by forwarding every
 * property get and set straight to Properties.Settings.Default. The adapter keeps no state of its
 * own, so a value set here is visible at once to any other code that reads the same settings
 * object, including ProjectPreset. Changes persist only when Save is called. Besides fields that
 * presets also carry, it exposes NumGroups, the four Suggested counts, AutoFillDebug and
 * OptimizationFrequency.
 */
using ObteVio.Core.Abstractions;

namespace ObteVio
{
    /// <summary>
    /// Has no fields, so any number of instances all read and write the same underlying settings.
    /// </summary>
    public sealed class PropertiesSettingsAdapter : ISettings
    {
        public string StringLayer { get => Properties.Settings.Default.StringLayer; set => Properties.Settings.Default.StringLayer = value; }
        public string PanelGroupLayer { get => Properties.Settings.Default.PanelGroupLayer; set => Properties.Settings.Default.PanelGroupLayer = value; }
        public string ModuleLayer { get => Properties.Settings.Default.ModuleLayer; set => Properties.Settings.Default.ModuleLayer = value; }
        public string InstallationDesign { get => Properties.Settings.Default.InstallationDesign; set => Properties.Settings.Default.InstallationDesign = value; }
        public string InverterSelection { get => Properties.Settings.Default.InverterSelection; set => Properties.Settings.Default.InverterSelection = value; }
        /// <summary>
        /// NumPanels is also written by ProjectPreset.ApplyToSettings, so applying a preset
        /// overwrites any value set here.
        /// </summary>
        public int NumPanels { get => Properties.Settings.Default.NumPanels; set => Properties.Settings.Default.NumPanels = value; }
        public int NumGroups { get => Properties.Settings.Default.NumGroups; set => Properties.Settings.Default.NumGroups = value; }
        public int NumPanelsInSequence { get => Properties.Settings.Default.NumPanelsInSequence; set => Properties.Settings.Default.NumPanelsInSequence = value; }
        /// <summary>
        /// This is the setting that presets expose as MaxPanelGap.
        /// </summary>
        public double BranchMaxOffset { get => Properties.Settings.Default.BranchMaxOffset; set => Properties.Settings.Default.BranchMaxOffset = value; }
        public bool ExtractPanelsFromRackBlocks { get => Properties.Settings.Default.ExtractPanelsFromRackBlocks; set => Properties.Settings.Default.ExtractPanelsFromRackBlocks = value; }
        public bool UseCombinerBox { get => Properties.Settings.Default.UseCombinerBox; set => Properties.Settings.Default.UseCombinerBox = value; }
        public int CombinerBoxConnections { get => Properties.Settings.Default.CombinerBoxConnections; set => Properties.Settings.Default.CombinerBoxConnections = value; }
        public bool UseL2Collectors { get => Properties.Settings.Default.UseL2Collectors; set => Properties.Settings.Default.UseL2Collectors = value; }
        public int L1CollectorsPerL2 { get => Properties.Settings.Default.L1CollectorsPerL2; set => Properties.Settings.Default.L1CollectorsPerL2 = value; }
        public int NumMppt { get => Properties.Settings.Default.NumMppt; set => Properties.Settings.Default.NumMppt = value; }
        public int StringsPerMppt { get => Properties.Settings.Default.StringsPerMppt; set => Properties.Settings.Default.StringsPerMppt = value; }
        /// <summary>
        /// The four Suggested values belong to no preset, so applying a preset leaves them as they
        /// were.
        /// </summary>
        public int SuggestedInverterCount { get => Properties.Settings.Default.SuggestedInverterCount; set => Properties.Settings.Default.SuggestedInverterCount = value; }
        public int SuggestedStringsPerInverter { get => Properties.Settings.Default.SuggestedStringsPerInverter; set => Properties.Settings.Default.SuggestedStringsPerInverter = value; }
        public int SuggestedCombinerCount { get => Properties.Settings.Default.SuggestedCombinerCount; set => Properties.Settings.Default.SuggestedCombinerCount = value; }
        public int SuggestedStringsPerCombiner { get => Properties.Settings.Default.SuggestedStringsPerCombiner; set => Properties.Settings.Default.SuggestedStringsPerCombiner = value; }
        public bool AutoFillDebug { get => Properties.Settings.Default.AutoFillDebug; set => Properties.Settings.Default.AutoFillDebug = value; }
        public bool SolarEdgeMatchPdfColors { get => Properties.Settings.Default.SolarEdgeMatchPdfColors; set => Properties.Settings.Default.SolarEdgeMatchPdfColors = value; }
        public long OptimizationFrequency { get => Properties.Settings.Default.OptimizationFrequency; set => Properties.Settings.Default.OptimizationFrequency = value; }

        /// <summary>
        /// Saves all pending changes in Properties.Settings.Default, including those made outside
        /// this adapter, not only the ones set through it.
        /// </summary>
        public void Save() => Properties.Settings.Default.Save();
    }
}
