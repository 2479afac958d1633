/*
 * Abstractions over host editor access and stored settings. ISettings carries layer names, design
 * choices, panel, group, combiner, collector, MPPT and inverter counts and flags, plus a Save
 * method. IUserPrompt wraps entity, selection, keyword, point and integer prompts, along with
 * screen update, regen and current view get and set. PromptResultStatus lists prompt outcomes.
 * IPanelSelector picks panel handles given every zone and every handle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace ObteVio
{
    public interface ISettings
    {
        string StringLayer { get; set; }
        string PanelGroupLayer { get; set; }
        string ModuleLayer { get; set; }
        /// <summary>
        /// This is held as text; the InstallationDesign class defines the values Roof and Ground to
        /// compare against.
        /// </summary>
        string InstallationDesign { get; set; }
        string InverterSelection { get; set; }
        int NumPanels { get; set; }
        int NumGroups { get; set; }
        int NumPanelsInSequence { get; set; }
        double BranchMaxOffset { get; set; }
        bool ExtractPanelsFromRackBlocks { get; set; }
        bool UseCombinerBox { get; set; }
        int CombinerBoxConnections { get; set; }
        bool UseL2Collectors { get; set; }
        int L1CollectorsPerL2 { get; set; }
        int NumMppt { get; set; }
        int StringsPerMppt { get; set; }
        int SuggestedInverterCount { get; set; }
        int SuggestedStringsPerInverter { get; set; }
        int SuggestedCombinerCount { get; set; }
        int SuggestedStringsPerCombiner { get; set; }
        bool AutoFillDebug { get; set; }
        bool SolarEdgeMatchPdfColors { get; set; }
        long OptimizationFrequency { get; set; }
        void Save();
    }

    public interface IUserPrompt
    {
        EntityPickResult GetEntity(EntityPickOptions options);
        /// <summary>
        /// The filter uses the DXF group-code TypedValue form that AutoCAD selection filters use.
        /// </summary>
        SelectionResult GetSelection(SelectionPromptOptions options, TypedValue[] filter);
        /// <summary>
        /// SelectAll takes only a filter and no prompt options.
        /// </summary>
        SelectionResult SelectAll(TypedValue[] filter);
        KeywordPromptResult GetKeywords(KeywordPromptOptions options);
        PointPromptResult GetPoint(PointPromptOptions options);
        IntegerPromptResult GetInteger(IntegerPromptOptions options);
        void UpdateScreen();
        void Regen();
        ViewTableRecord GetCurrentView();
        void SetCurrentView(ViewTableRecord view);
    }

    public enum PromptResultStatus
    {
        OK,
        Cancel,
        Error,
        None,
        Keyword,
        Modeless,
        Other,
    }

    public interface IPanelSelector
    {
        string Description { get; }
        /// <summary>
        /// The selector receives every zone and every panel handle, and returns the handles it
        /// picks as strings.
        /// </summary>
        List<string> Select(IReadOnlyList<ElectricalZone> allZones, IReadOnlyList<string> allPanelHandles);
    }
}
