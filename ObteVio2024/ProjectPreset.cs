/*
 * Holds a named bundle of layout, tagging, electrical, cable-sizing and module-rating values that
 * can be copied to and from the application's settings and stored as JSON files.
 * FromCurrentSettings reads Properties.Settings.Default plus the cable-sizing user information
 * into a new preset, and ApplyToSettings writes a preset back to both and then saves the settings.
 * The three built-in presets are built in code on each access. Custom presets live one per file in
 * a per-user folder: Save writes them, Delete removes them and LoadCustomPresets reads them back.
 * GetAllPresets lists the built-ins first, then whatever custom files load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Test1;

namespace ObteVio
{
    /// <summary>
    /// Property initializers act as defaults for any member that a built-in preset or a JSON file
    /// leaves unset. For example, the SolarEdge preset sets no L2 fields, so it gets
    /// UseL2Collectors false and zero counts.
    /// </summary>
    public class ProjectPreset
    {
        /// <summary>
        /// Name is also the file key: Save and Delete both derive the file path from it, and
        /// LoadCustomPresets drops any file whose deserialized Name is null or empty.
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Only Delete checks this flag, and it refuses to remove built-ins. Save writes the flag
        /// to the file, but LoadCustomPresets resets it to false on load.
        /// </summary>
        public bool IsBuiltIn { get; set; }

        // Panel settings
        public string InstallationDesign { get; set; } = "Roof";
        /// <summary>
        /// Stored in the settings under BranchMaxOffset, not under a setting of the same name;
        /// FromCurrentSettings and ApplyToSettings do the mapping.
        /// </summary>
        public double MaxPanelGap { get; set; } = 60;
        public double AlignmentTolerance { get; set; } = 36;
        public bool ExtractPanelsFromRackBlocks { get; set; }

        // Layers
        public string ModuleLayer { get; set; } = "";
        public string PanelGroupLayer { get; set; } = "Panel Group";
        public double PanelGroupLabelHeight { get; set; } = 50;
        public double PanelGroupOutlineWidth { get; set; } = 2;
        public string StringLayer { get; set; } = "String";
        public double StringWidth { get; set; } = 3;

        // Labels & tagging
        public double TagHeight { get; set; } = 5;
        public string LabelPlacement { get; set; } = "EndOfSegment";
        public string TagFirst { get; set; } = "Inv. #";
        public string TagSecond { get; set; } = "String #";
        public string TagThird { get; set; } = "MPPT #";
        public string TagDelim1 { get; set; } = ".";
        public string TagDelim2 { get; set; } = ".";
        public int NumPanelsInSequence { get; set; } = 15;

        // Electrical system
        public int NumMppt { get; set; }
        public int StringsPerMppt { get; set; }
        public bool UseCombinerBox { get; set; }
        public int CombinerBoxSize { get; set; } = 16;
        public int CombinerBoxConnections { get; set; }
        public bool SolarEdgeContinuousNumbering { get; set; }
        public bool SolarEdgeMatchPdfColors { get; set; } = true;
        public string OptimizerBlock { get; set; } = "";

        // Equipment selection
        public string InverterSelection { get; set; } = "";
        public string ModuleSelection { get; set; } = "";

        // SPS (String Sizing)
        public string WireSize { get; set; } = "";
        public string CableMaterial { get; set; } = "";
        public string NecCableType { get; set; } = "";
        public string MaxConductorTemp { get; set; } = "";
        public string ConduitType { get; set; } = "";
        public string CableInstallationMethod { get; set; } = "";
        public string AmbientTemperature { get; set; } = "";
        public string NoGroupedConductors { get; set; } = "";
        public string DistanceAboveRoof { get; set; } = "";
        public string CableTray { get; set; } = "";
        public string VdRunMax { get; set; } = "";
        public string SafetyFactor { get; set; } = "";
        public string DeratingFactor { get; set; } = "";

        // Home Runs / Inverter block
        public string HomeRunLayer { get; set; } = "HomeRun";
        public string InverterBlock { get; set; } = "Inverter";
        public double InverterBlockSize { get; set; } = 24;
        public string TagColor { get; set; } = "Bylayer";
        public bool UseInverterColor { get; set; } = true;

        // Optimizer design
        public bool UseOptimizers { get; set; }
        public string OptimizerRatio { get; set; } = "1:1";

        // L2 Optimizers
        public bool UseL2Collectors { get; set; }
        public int L1CollectorsPerL2 { get; set; }
        public string L2InverterSelection { get; set; } = "";
        public int L2NumMppt { get; set; }
        public int L2StringsPerMppt { get; set; }

        // Module ratings (for preset bundling)
        public double Vmp { get; set; }
        public double Imp { get; set; }
        public double Pmp { get; set; }
        public double Voc { get; set; }
        public double BVoc { get; set; }
        public double MinTemp { get; set; }

        // Section targets
        public int NumPanels { get; set; }

        // Built-in presets
        public static ProjectPreset Rooftop => new()
        {
            Name = "Rooftop",
            IsBuiltIn = true,
            InstallationDesign = "Roof",
            MaxPanelGap = 60,
            AlignmentTolerance = 36,
            ExtractPanelsFromRackBlocks = false,
            ModuleLayer = "",
            PanelGroupLayer = "Panel Group",
            PanelGroupLabelHeight = 50,
            PanelGroupOutlineWidth = 2,
            StringLayer = "String",
            StringWidth = 3,
            TagHeight = 5,
            LabelPlacement = "EndOfSegment",
            TagFirst = "Inv. #",
            TagSecond = "String #",
            TagThird = "MPPT #",
            TagDelim1 = ".",
            TagDelim2 = ".",
            NumPanelsInSequence = 15,
            NumMppt = 0,
            StringsPerMppt = 0,
            UseCombinerBox = false,
            CombinerBoxSize = 16,
            CombinerBoxConnections = 0,
            SolarEdgeContinuousNumbering = false,
            SolarEdgeMatchPdfColors = true,
            OptimizerBlock = "",
            UseL2Collectors = true,
            L1CollectorsPerL2 = 4,
            L2NumMppt = 4,
            L2StringsPerMppt = 1
        };

        /// <summary>
        /// Differs from Rooftop in its Ground installation design, a 72 gap, rack-block extraction,
        /// 20 panels per sequence and a combiner box of size 24 with 24 connections.
        /// </summary>
        public static ProjectPreset GroundMount => new()
        {
            Name = "Ground Mount",
            IsBuiltIn = true,
            InstallationDesign = "Ground",
            MaxPanelGap = 72,
            AlignmentTolerance = 36,
            ExtractPanelsFromRackBlocks = true,
            ModuleLayer = "",
            PanelGroupLayer = "Panel Group",
            PanelGroupLabelHeight = 50,
            PanelGroupOutlineWidth = 2,
            StringLayer = "String",
            StringWidth = 3,
            TagHeight = 5,
            LabelPlacement = "EndOfSegment",
            TagFirst = "Inv. #",
            TagSecond = "String #",
            TagThird = "MPPT #",
            TagDelim1 = ".",
            TagDelim2 = ".",
            NumPanelsInSequence = 20,
            NumMppt = 0,
            StringsPerMppt = 0,
            UseCombinerBox = true,
            CombinerBoxSize = 24,
            CombinerBoxConnections = 24,
            SolarEdgeContinuousNumbering = false,
            SolarEdgeMatchPdfColors = true,
            OptimizerBlock = "",
            UseL2Collectors = true,
            L1CollectorsPerL2 = 4,
            L2NumMppt = 4,
            L2StringsPerMppt = 1
        };

        /// <summary>
        /// Same as Rooftop except that continuous SolarEdge numbering is on and the L2 collector
        /// fields are left at their class defaults.
        /// </summary>
        public static ProjectPreset SolarEdge => new()
        {
            Name = "SolarEdge",
            IsBuiltIn = true,
            InstallationDesign = "Roof",
            MaxPanelGap = 60,
            AlignmentTolerance = 36,
            ExtractPanelsFromRackBlocks = false,
            ModuleLayer = "",
            PanelGroupLayer = "Panel Group",
            PanelGroupLabelHeight = 50,
            PanelGroupOutlineWidth = 2,
            StringLayer = "String",
            StringWidth = 3,
            TagHeight = 5,
            LabelPlacement = "EndOfSegment",
            TagFirst = "Inv. #",
            TagSecond = "String #",
            TagThird = "MPPT #",
            TagDelim1 = ".",
            TagDelim2 = ".",
            NumPanelsInSequence = 15,
            NumMppt = 0,
            StringsPerMppt = 0,
            UseCombinerBox = false,
            CombinerBoxSize = 16,
            CombinerBoxConnections = 0,
            SolarEdgeContinuousNumbering = true,
            SolarEdgeMatchPdfColors = true,
            OptimizerBlock = ""
        };

        /// <summary>
        /// Each access builds a new list of new instances, so editing a returned preset never
        /// changes what the next call returns.
        /// </summary>
        public static List<ProjectPreset> BuiltInPresets => new() { Rooftop, GroundMount, SolarEdge };

        // ---------- Persistence ----------

        private static string GetPresetsFolder()
        {
            // Resolves to the user's local application data folder plus ObteVio\presets. The
            // folder is created on demand so that Save can write and LoadCustomPresets can
            // enumerate without a missing-directory error.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObteVio", "presets");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Replaces every character the platform rejects in file names with an underscore; on
        /// Windows, "East/West" becomes "East_West". Names that sanitize to the same text share one
        /// file, so saving one overwrites the other.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Writes every public property, indented, to the sanitized name plus ".json", overwriting
        /// any existing file of that name. There is no IsBuiltIn check here, so a built-in preset
        /// can be written to disk too.
        /// </summary>
        public void Save()
        {
            string path = Path.Combine(GetPresetsFolder(), SanitizeFileName(Name) + ".json");
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Returns true only when a custom preset's file existed and was removed. Built-ins, and
        /// presets that were never saved, return false without touching disk.
        /// </summary>
        public bool Delete()
        {
            if (IsBuiltIn) return false;
            string path = Path.Combine(GetPresetsFolder(), SanitizeFileName(Name) + ".json");
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads every .json file in the presets folder and skips, without any error, a file that
        /// cannot be read or parsed or that has no Name. If the folder lookup itself fails, the
        /// method returns the list gathered so far, which may be empty.
        /// </summary>
        public static List<ProjectPreset> LoadCustomPresets()
        {
            var presets = new List<ProjectPreset>();
            try
            {
                string folder = GetPresetsFolder();
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        var preset = Newtonsoft.Json.JsonConvert.DeserializeObject<ProjectPreset>(json);
                        if (preset != null && !string.IsNullOrEmpty(preset.Name))
                        {
                            // Forced to false so that no file can mark itself built-in and thereby
                            // become undeletable.
                            preset.IsBuiltIn = false;
                            presets.Add(preset);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return presets;
        }

        /// <summary>
        /// Built-ins come first in fixed order, then custom presets in file enumeration order. A
        /// custom preset with the same name as a built-in is listed as well, not merged with it.
        /// </summary>
        public static List<ProjectPreset> GetAllPresets()
        {
            var all = new List<ProjectPreset>(BuiltInPresets);
            all.AddRange(LoadCustomPresets());
            return all;
        }

        /// <summary>
        /// Creates a preset from the current Settings.Default values.
        /// </summary>
        public static ProjectPreset FromCurrentSettings(string name)
        {
            // Each field is copied from the current settings. String and tagging values that may
            // be null fall back to the same literals as the class defaults; for example, a missing
            // TaggingInformation gives "Inv. #", "String #", "MPPT #" and "." delimiters.
            var s = Properties.Settings.Default;
            var preset = new ProjectPreset
            {
                Name = name,
                IsBuiltIn = false,
                InstallationDesign = s.InstallationDesign,
                MaxPanelGap = s.BranchMaxOffset,
                AlignmentTolerance = s.AlignmentTolerance,
                ExtractPanelsFromRackBlocks = s.ExtractPanelsFromRackBlocks,
                ModuleLayer = s.ModuleLayer,
                PanelGroupLayer = s.PanelGroupLayer,
                PanelGroupLabelHeight = s.PanelGroupLabelHeight,
                PanelGroupOutlineWidth = s.PanelGroupOutlineWidth,
                StringLayer = s.StringLayer,
                StringWidth = s.StringWidth,
                TagHeight = s.TagHeight,
                LabelPlacement = s.LabelPlacement,
                TagFirst = s.TaggingInformation?.FirstTag ?? "Inv. #",
                TagSecond = s.TaggingInformation?.SecondTag ?? "String #",
                TagThird = s.TaggingInformation?.ThirdTag ?? "MPPT #",
                TagDelim1 = s.TaggingInformation?.Delim1 ?? ".",
                TagDelim2 = s.TaggingInformation?.Delim2 ?? ".",
                NumPanelsInSequence = s.NumPanelsInSequence,
                NumMppt = s.NumMppt,
                StringsPerMppt = s.StringsPerMppt,
                UseCombinerBox = s.UseCombinerBox,
                CombinerBoxSize = s.CombinerBoxSize,
                CombinerBoxConnections = s.CombinerBoxConnections,
                SolarEdgeContinuousNumbering = s.SolarEdgeContinuousNumbering,
                SolarEdgeMatchPdfColors = s.SolarEdgeMatchPdfColors,
                OptimizerBlock = s.OptimizerBlock,
                InverterSelection = s.InverterSelection ?? "",
                ModuleSelection = s.ModuleSelection ?? "",
                UseL2Collectors = s.UseL2Collectors,
                L1CollectorsPerL2 = s.L1CollectorsPerL2,
                L2NumMppt = s.L2NumMppt,
                L2StringsPerMppt = s.L2StringsPerMppt,
                Vmp = s.Vmp,
                Imp = s.Imp,
                Pmp = s.Pmp,
                Voc = s.Voc,
                BVoc = s.BVoc,
                MinTemp = s.mintemp,
                WireSize = s.WireSize ?? "",
                HomeRunLayer = s.HomeRunLayer ?? "HomeRun",
                InverterBlock = s.InverterBlock ?? "Inverter",
                InverterBlockSize = s.InverterBlockSize,
                TagColor = s.TagColor ?? "Bylayer",
                UseInverterColor = s.UseInverterColor,
                UseOptimizers = s.UseOptimizers,
                OptimizerRatio = s.OptimizerRatio ?? "1:1",
                L2InverterSelection = s.L2InverterSelection ?? "",
                NumPanels = s.NumPanels
            };

            // Grab SPS cable settings from CableSizingForm static UserInformation
            var ui = CableSizingForm.retriveUserInformation();
            // When no cable-sizing information is returned, the twelve cable fields keep their
            // empty defaults, which later makes ApplyToSettings skip the cable step for this
            // preset.
            if (ui != null)
            {
                preset.CableMaterial = ui.material ?? "";
                preset.NecCableType = ui.necCableType ?? "";
                preset.MaxConductorTemp = ui.maxConductorTemp ?? "";
                preset.ConduitType = ui.conduitType ?? "";
                preset.CableInstallationMethod = ui.installationMethod ?? "";
                preset.AmbientTemperature = ui.ambientTemperature ?? "";
                preset.NoGroupedConductors = ui.noGroupedConductors ?? "";
                preset.DistanceAboveRoof = ui.distanceAboveRoof ?? "";
                preset.CableTray = ui.cableTray ?? "";
                preset.VdRunMax = ui.vdRunMax ?? "";
                preset.SafetyFactor = ui.safetyFactor ?? "";
                preset.DeratingFactor = ui.deratingfactor ?? "";
            }

            return preset;
        }

        /// <summary>
        /// Applies this preset's values to Settings.Default and saves.
        /// </summary>
        public void ApplyToSettings()
        {
            // Copies the preset fields into the settings object in memory; nothing is persisted
            // until the final Save.
            var s = Properties.Settings.Default;
            s.InstallationDesign = InstallationDesign;
            s.BranchMaxOffset = MaxPanelGap;
            s.AlignmentTolerance = AlignmentTolerance;
            s.ExtractPanelsFromRackBlocks = ExtractPanelsFromRackBlocks;
            s.ModuleLayer = ModuleLayer;
            s.PanelGroupLayer = PanelGroupLayer;
            s.PanelGroupLabelHeight = PanelGroupLabelHeight;
            s.PanelGroupOutlineWidth = PanelGroupOutlineWidth;
            s.StringLayer = StringLayer;
            s.StringWidth = StringWidth;
            s.TagHeight = TagHeight;
            s.LabelPlacement = LabelPlacement;
            s.NumPanelsInSequence = NumPanelsInSequence;
            s.NumMppt = NumMppt;
            s.StringsPerMppt = StringsPerMppt;
            s.UseCombinerBox = UseCombinerBox;
            s.CombinerBoxSize = CombinerBoxSize;
            s.CombinerBoxConnections = CombinerBoxConnections;
            s.SolarEdgeContinuousNumbering = SolarEdgeContinuousNumbering;
            s.SolarEdgeMatchPdfColors = SolarEdgeMatchPdfColors;
            s.OptimizerBlock = OptimizerBlock;
            s.InverterSelection = InverterSelection ?? "";
            s.ModuleSelection = ModuleSelection ?? "";
            s.UseL2Collectors = UseL2Collectors;
            s.L1CollectorsPerL2 = L1CollectorsPerL2;
            s.L2NumMppt = L2NumMppt;
            s.L2StringsPerMppt = L2StringsPerMppt;
            // The five tag strings are recombined into a new TaggingInformation object rather than
            // set individually.
            s.TaggingInformation = new BranchSettings.TaggingInformation(
                TagFirst, TagSecond, TagThird, TagDelim1, TagDelim2);
            s.Vmp = Vmp;
            s.Imp = Imp;
            s.Pmp = Pmp;
            s.Voc = Voc;
            s.BVoc = BVoc;
            s.mintemp = MinTemp;
            s.WireSize = WireSize ?? "";
            s.HomeRunLayer = HomeRunLayer ?? "HomeRun";
            s.InverterBlock = InverterBlock ?? "Inverter";
            s.InverterBlockSize = InverterBlockSize;
            s.TagColor = TagColor ?? "Bylayer";
            s.UseInverterColor = UseInverterColor;
            s.UseOptimizers = UseOptimizers;
            s.OptimizerRatio = OptimizerRatio ?? "1:1";
            s.L2InverterSelection = L2InverterSelection ?? "";
            s.NumPanels = NumPanels;

            // Apply SPS cable settings to CableSizingForm static UserInformation
            if (!string.IsNullOrEmpty(CableMaterial))
            {
                // Runs only when CableMaterial is non-empty, so a preset without cable data leaves
                // the current cable-sizing information as it was. The constructor takes eleven
                // values, and the derating factor is set separately on the next line.
                var ui = new CableSizingForm.UserInformation(
                    CableMaterial ?? "", NecCableType ?? "", MaxConductorTemp ?? "",
                    ConduitType ?? "", CableInstallationMethod ?? "",
                    AmbientTemperature ?? "", NoGroupedConductors ?? "",
                    DistanceAboveRoof ?? "", CableTray ?? "", VdRunMax ?? "",
                    SafetyFactor ?? "");
                ui.deratingfactor = DeratingFactor ?? "";
                CableSizingForm.UpdateUserInformation(ui);
            }

            // Persists all settings changes at once. Without this call, the applied values stay
            // only in the in-memory settings for the running session.
            s.Save();
        }

        /// <summary>
        /// Returns Name, so any display that formats the preset as text shows its name.
        /// </summary>
        public override string ToString() => Name;
    }
}
