// The plug-in's application settings (what Visual Studio generates from Settings.settings): one
// typed, user-scoped property per setting the code reads or writes, kept by
// ApplicationSettingsBase in the user's configuration file; Save writes them, Reload and Upgrade
// come from the base class. Defaults follow the values the code itself falls back to (the
// ProjectPreset defaults and the "??" fallbacks of the callers); the rest are the type's empty value.
namespace ObteVio.Properties
{
    [global::System.Configuration.SettingsProvider(typeof(global::System.Configuration.LocalFileSettingsProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the class is first touched. ApplicationSettingsBase.Synchronized wraps
        /// the instance so that reads, writes and Save on this one shared object are serialized.
        /// Every caller that goes through Default sees the same in-memory values until Save
        /// persists them.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// This is the only instance the code hands out. A second new Settings() would load its own
        /// copy of the values, and changes saved through it would not appear here until this
        /// instance calls Reload.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Saves every setting, not only the changed ones: Mono's settings provider writes a
        /// setting still at its default as an empty value, which the next session reads back as "".
        /// </summary>
        public override void Save()
        {
            // Reading a setting loads its stored value, or the parsed default when the file holds
            // none. Writing it back through the indexer marks it as set rather than defaulted, so
            // the provider writes a real value. For example, an untouched AlignmentTolerance reads
            // 36 and is written out as 36. Each assignment also raises SettingChanging and then
            // PropertyChanged, so listeners see one change per setting on every Save.
            foreach (global::System.Configuration.SettingsProperty property in Properties)
                this[property.Name] = this[property.Name];
            // This must run after the loop so the provider sees every property as assigned.
            // base.Save raises SettingsSaving, and a handler can cancel the save there. Otherwise
            // it hands all values to LocalFileSettingsProvider, which writes the user-scoped ones
            // to the user's configuration file.
            base.Save();
        }

        /// <summary>
        /// Every property below follows one pattern. UserScopedSetting lets Save write it per user.
        /// The DefaultSettingValue text is converted to the property's type whenever the file holds
        /// no value; here "36" becomes the double 36.0. The getter returns whatever the indexer
        /// holds.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("36")]
        public double AlignmentTolerance
        {
            // The cast is an unbox, so it needs the stored object to be exactly a boxed double.
            // The typed setter below guarantees that for values written through this property. A
            // value of another numeric type put in through the indexer directly would throw
            // InvalidCastException here.
            get { return ((double)(this["AlignmentTolerance"])); }
            // Assignment goes through the indexer, which raises SettingChanging first; if a
            // handler sets Cancel, the old value stays. The new value lives only in memory until
            // Save writes it.
            set { this["AlignmentTolerance"] = value; }
        }

        /// <summary>
        /// Bool defaults are converted from the text "False" or "True", so a new or reset
        /// configuration reads false here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoFillDebug
        {
            get { return ((bool)(this["AutoFillDebug"])); }
            set { this["AutoFillDebug"] = value; }
        }

        /// <summary>
        /// The key string in the indexer must match the property name exactly. A name the settings
        /// collection does not contain makes the indexer throw SettingsPropertyNotFoundException.
        /// Renaming a property also renames its entry in the configuration file, so values saved
        /// under the old name are no longer read.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double BVoc
        {
            get { return ((double)(this["BVoc"])); }
            set { this["BVoc"] = value; }
        }

        /// <summary>
        /// A user who has never stored this width reads back the int 0 converted from the default
        /// text.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int BranchDialogWidth
        {
            get { return ((int)(this["BranchDialogWidth"])); }
            set { this["BranchDialogWidth"] = value; }
        }

        /// <summary>
        /// "60" is converted to the double 60.0 and is returned until another value is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double BranchMaxOffset
        {
            get { return ((double)(this["BranchMaxOffset"])); }
            set { this["BranchMaxOffset"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BranchVerboseEnabled
        {
            get { return ((bool)(this["BranchVerboseEnabled"])); }
            set { this["BranchVerboseEnabled"] = value; }
        }

        /// <summary>
        /// A string default is returned as written, so a fresh configuration reads "Combiner" here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Combiner")]
        public string CombinerBlock
        {
            get { return ((string)(this["CombinerBlock"])); }
            set { this["CombinerBlock"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CombinerBoxConnections
        {
            get { return ((int)(this["CombinerBoxConnections"])); }
            set { this["CombinerBoxConnections"] = value; }
        }

        /// <summary>
        /// "16" is converted to the int 16. MaxStringsPerCombiner starts from the same number but
        /// is a separate entry, so changing one leaves the other as it was.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public int CombinerBoxSize
        {
            get { return ((int)(this["CombinerBoxSize"])); }
            set { this["CombinerBoxSize"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double CombinerEndOffsetM
        {
            get { return ((double)(this["CombinerEndOffsetM"])); }
            set { this["CombinerEndOffsetM"] = value; }
        }

        /// <summary>
        /// "Auto" is stored as plain text. The property accepts any string, and whatever a caller
        /// stores is kept and returned unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Auto")]
        public string CombinerSidePreference
        {
            get { return ((string)(this["CombinerSidePreference"])); }
            set { this["CombinerSidePreference"] = value; }
        }

        /// <summary>
        /// Declared false, so this reads false until a caller stores true and Save runs.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CompletedSetup
        {
            get { return ((bool)(this["CompletedSetup"])); }
            set { this["CompletedSetup"] = value; }
        }

        /// <summary>
        /// This and the other Demo settings that follow are independent int and bool entries with
        /// zero or false defaults. Save writes each of them even when untouched.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int DemoFormNumber
        {
            get { return ((int)(this["DemoFormNumber"])); }
            set { this["DemoFormNumber"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DemoInErrorState
        {
            get { return ((bool)(this["DemoInErrorState"])); }
            set { this["DemoInErrorState"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DemoInTroubleshootState
        {
            get { return ((bool)(this["DemoInTroubleshootState"])); }
            set { this["DemoInTroubleshootState"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int DemoStepNumber
        {
            get { return ((int)(this["DemoStepNumber"])); }
            set { this["DemoStepNumber"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int DemoTrack
        {
            get { return ((int)(this["DemoTrack"])); }
            set { this["DemoTrack"] = value; }
        }

        /// <summary>
        /// Its default is false, like most of the bool settings in this class.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ExtractPanelsFromRackBlocks
        {
            get { return ((bool)(this["ExtractPanelsFromRackBlocks"])); }
            set { this["ExtractPanelsFromRackBlocks"] = value; }
        }

        /// <summary>
        /// Height and width are two independent ints. Both read 0 until something stores them, so a
        /// caller can tell a stored size apart only when the stored value is not 0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int HomeRunExportDialogHeight
        {
            get { return ((int)(this["HomeRunExportDialogHeight"])); }
            set { this["HomeRunExportDialogHeight"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int HomeRunExportDialogWidth
        {
            get { return ((int)(this["HomeRunExportDialogWidth"])); }
            set { this["HomeRunExportDialogWidth"] = value; }
        }

        /// <summary>
        /// A string entry whose default text is empty. Like every other entry, it is written on
        /// each Save by the loop above.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HomeRunExportFolder
        {
            get { return ((string)(this["HomeRunExportFolder"])); }
            set { this["HomeRunExportFolder"] = value; }
        }

        /// <summary>
        /// Defaults to the text "HomeRun", which is returned unchanged until another string is
        /// stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("HomeRun")]
        public string HomeRunLayer
        {
            get { return ((string)(this["HomeRunLayer"])); }
            set { this["HomeRunLayer"] = value; }
        }

        /// <summary>
        /// A double with default 0.0. It sits beside Pmp, Vmp, Voc, BVoc and mintemp, and each of
        /// these is its own entry with the same default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Imp
        {
            get { return ((double)(this["Imp"])); }
            set { this["Imp"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Roof")]
        public string InstallationDesign
        {
            get { return ((string)(this["InstallationDesign"])); }
            set { this["InstallationDesign"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Inverter")]
        public string InverterBlock
        {
            get { return ((string)(this["InverterBlock"])); }
            set { this["InverterBlock"] = value; }
        }

        /// <summary>
        /// "24" is converted to the double 24.0. This is a double, unlike the int CombinerBoxSize.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("24")]
        public double InverterBlockSize
        {
            get { return ((double)(this["InverterBlockSize"])); }
            set { this["InverterBlockSize"] = value; }
        }

        /// <summary>
        /// A double that reads 0.0 until a value is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double InverterGridPitchM
        {
            get { return ((double)(this["InverterGridPitchM"])); }
            set { this["InverterGridPitchM"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double InverterKeepOutClearanceL
        {
            get { return ((double)(this["InverterKeepOutClearanceL"])); }
            set { this["InverterKeepOutClearanceL"] = value; }
        }

        /// <summary>
        /// InverterSelection and InverterSelectionB are separate entries, so writing one never
        /// changes the other. The same holds for the NumMppt, StringsPerMppt and
        /// LastStringSizerResponse pairs below.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InverterSelection
        {
            get { return ((string)(this["InverterSelection"])); }
            set { this["InverterSelection"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InverterSelectionB
        {
            get { return ((string)(this["InverterSelectionB"])); }
            set { this["InverterSelectionB"] = value; }
        }

        /// <summary>
        /// An int with default 0, independent of UseL2Collectors and of the L2 settings that
        /// follow.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int L1CollectorsPerL2
        {
            get { return ((int)(this["L1CollectorsPerL2"])); }
            set { this["L1CollectorsPerL2"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string L2InverterSelection
        {
            get { return ((string)(this["L2InverterSelection"])); }
            set { this["L2InverterSelection"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int L2NumMppt
        {
            get { return ((int)(this["L2NumMppt"])); }
            set { this["L2NumMppt"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int L2StringsPerMppt
        {
            get { return ((int)(this["L2StringsPerMppt"])); }
            set { this["L2StringsPerMppt"] = value; }
        }

        /// <summary>
        /// Defaults to the text "EndOfSegment". Nothing here checks what string is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EndOfSegment")]
        public string LabelPlacement
        {
            get { return ((string)(this["LabelPlacement"])); }
            set { this["LabelPlacement"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastNecEdition
        {
            get { return ((string)(this["LastNecEdition"])); }
            set { this["LastNecEdition"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastStringSizerResponse
        {
            get { return ((string)(this["LastStringSizerResponse"])); }
            set { this["LastStringSizerResponse"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastStringSizerResponseB
        {
            get { return ((string)(this["LastStringSizerResponseB"])); }
            set { this["LastStringSizerResponseB"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastTotalModuleCount
        {
            get { return ((int)(this["LastTotalModuleCount"])); }
            set { this["LastTotalModuleCount"] = value; }
        }

        /// <summary>
        /// The default text converts to DateTime.MinValue (year 1). Until a time is stored, any
        /// comparison with the current time sees this value as far in the past.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime LastUpdateCheck
        {
            // Unboxes the DateTime that the provider serialized, so it comes back as stored.
            get { return ((global::System.DateTime)(this["LastUpdateCheck"])); }
            set { this["LastUpdateCheck"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LocalInverterList
        {
            get { return ((string)(this["LocalInverterList"])); }
            set { this["LocalInverterList"] = value; }
        }

        /// <summary>
        /// "16" is converted to the int 16, the same starting number as CombinerBoxSize but a
        /// separate entry.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public int MaxStringsPerCombiner
        {
            get { return ((int)(this["MaxStringsPerCombiner"])); }
            set { this["MaxStringsPerCombiner"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModuleLayer
        {
            get { return ((string)(this["ModuleLayer"])); }
            set { this["ModuleLayer"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModuleName
        {
            get { return ((string)(this["ModuleName"])); }
            set { this["ModuleName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModuleSelection
        {
            get { return ((string)(this["ModuleSelection"])); }
            set { this["ModuleSelection"] = value; }
        }

        /// <summary>
        /// NumGroups and NumPanels both read 0 until stored. Nothing here ties either of them to
        /// NumPanelsInSequence.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int NumGroups
        {
            get { return ((int)(this["NumGroups"])); }
            set { this["NumGroups"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int NumMppt
        {
            get { return ((int)(this["NumMppt"])); }
            set { this["NumMppt"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int NumMpptB
        {
            get { return ((int)(this["NumMpptB"])); }
            set { this["NumMpptB"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int NumPanels
        {
            get { return ((int)(this["NumPanels"])); }
            set { this["NumPanels"] = value; }
        }

        /// <summary>
        /// "15" is converted to the int 15.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public int NumPanelsInSequence
        {
            get { return ((int)(this["NumPanelsInSequence"])); }
            set { this["NumPanelsInSequence"] = value; }
        }

        /// <summary>
        /// This is the only long setting. Its default "0" is converted to a long, and the getter's
        /// cast needs a boxed long, so an int stored through the indexer directly would fail to
        /// unbox.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public long OptimizationFrequency
        {
            get { return ((long)(this["OptimizationFrequency"])); }
            set { this["OptimizationFrequency"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OptimizerBlock
        {
            get { return ((string)(this["OptimizerBlock"])); }
            set { this["OptimizerBlock"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OptimizerBlockTemplatePath
        {
            get { return ((string)(this["OptimizerBlockTemplatePath"])); }
            set { this["OptimizerBlockTemplatePath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OptimizerModel
        {
            get { return ((string)(this["OptimizerModel"])); }
            set { this["OptimizerModel"] = value; }
        }

        /// <summary>
        /// "1:1" is kept as text. No parsing happens here, so any splitting of the two numbers is
        /// up to the caller.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1:1")]
        public string OptimizerRatio
        {
            get { return ((string)(this["OptimizerRatio"])); }
            set { this["OptimizerRatio"] = value; }
        }

        /// <summary>
        /// "50" is converted to the double 50.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double PanelGroupLabelHeight
        {
            get { return ((double)(this["PanelGroupLabelHeight"])); }
            set { this["PanelGroupLabelHeight"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Panel Group")]
        public string PanelGroupLayer
        {
            get { return ((string)(this["PanelGroupLayer"])); }
            set { this["PanelGroupLayer"] = value; }
        }

        /// <summary>
        /// "2" is converted to the double 2.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public double PanelGroupOutlineWidth
        {
            get { return ((double)(this["PanelGroupOutlineWidth"])); }
            set { this["PanelGroupOutlineWidth"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PendingVersion
        {
            get { return ((string)(this["PendingVersion"])); }
            set { this["PendingVersion"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Pmp
        {
            get { return ((double)(this["Pmp"])); }
            set { this["Pmp"] = value; }
        }

        /// <summary>
        /// SkippedVersion and PendingVersion are separate string entries with empty default text,
        /// saved like every other setting.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SkippedVersion
        {
            get { return ((string)(this["SkippedVersion"])); }
            set { this["SkippedVersion"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SolarEdgeContinuousNumbering
        {
            get { return ((bool)(this["SolarEdgeContinuousNumbering"])); }
            set { this["SolarEdgeContinuousNumbering"] = value; }
        }

        /// <summary>
        /// This is one of the bool settings declared true, along with UseInverterColor. A fresh
        /// configuration therefore reads true here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SolarEdgeMatchPdfColors
        {
            get { return ((bool)(this["SolarEdgeMatchPdfColors"])); }
            set { this["SolarEdgeMatchPdfColors"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("String")]
        public string StringLayer
        {
            get { return ((string)(this["StringLayer"])); }
            set { this["StringLayer"] = value; }
        }

        /// <summary>
        /// An int with default 0, while StringWidth below is a double with default 3.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int StringLength
        {
            get { return ((int)(this["StringLength"])); }
            set { this["StringLength"] = value; }
        }

        /// <summary>
        /// "3" is converted to the double 3.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public double StringWidth
        {
            get { return ((double)(this["StringWidth"])); }
            set { this["StringWidth"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int StringsPerMppt
        {
            get { return ((int)(this["StringsPerMppt"])); }
            set { this["StringsPerMppt"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int StringsPerMpptB
        {
            get { return ((int)(this["StringsPerMpptB"])); }
            set { this["StringsPerMpptB"] = value; }
        }

        /// <summary>
        /// This and each of the other Suggested settings is an int that starts at 0 and is stored
        /// independently of the others.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedCombinerCount
        {
            get { return ((int)(this["SuggestedCombinerCount"])); }
            set { this["SuggestedCombinerCount"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedInverterCount
        {
            get { return ((int)(this["SuggestedInverterCount"])); }
            set { this["SuggestedInverterCount"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedInverterCountA
        {
            get { return ((int)(this["SuggestedInverterCountA"])); }
            set { this["SuggestedInverterCountA"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedInverterCountB
        {
            get { return ((int)(this["SuggestedInverterCountB"])); }
            set { this["SuggestedInverterCountB"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedStringsForTypeA
        {
            get { return ((int)(this["SuggestedStringsForTypeA"])); }
            set { this["SuggestedStringsForTypeA"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedStringsForTypeB
        {
            get { return ((int)(this["SuggestedStringsForTypeB"])); }
            set { this["SuggestedStringsForTypeB"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedStringsPerCombiner
        {
            get { return ((int)(this["SuggestedStringsPerCombiner"])); }
            set { this["SuggestedStringsPerCombiner"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int SuggestedStringsPerInverter
        {
            get { return ((int)(this["SuggestedStringsPerInverter"])); }
            set { this["SuggestedStringsPerInverter"] = value; }
        }

        /// <summary>
        /// This and SuppressProxyForCustomerDwgsNoticeShown are two separate bools, both false by
        /// default. Setting one leaves the other unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SuppressProxyForCustomerDwgs
        {
            get { return ((bool)(this["SuppressProxyForCustomerDwgs"])); }
            set { this["SuppressProxyForCustomerDwgs"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SuppressProxyForCustomerDwgsNoticeShown
        {
            get { return ((bool)(this["SuppressProxyForCustomerDwgsNoticeShown"])); }
            set { this["SuppressProxyForCustomerDwgsNoticeShown"] = value; }
        }

        /// <summary>
        /// A double with default 0.0, as VisualScaleOverride is.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double SymbolBlockScaleOverride
        {
            get { return ((double)(this["SymbolBlockScaleOverride"])); }
            set { this["SymbolBlockScaleOverride"] = value; }
        }

        /// <summary>
        /// The text "Bylayer" is stored and returned as is. Nothing here converts it to a color.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Bylayer")]
        public string TagColor
        {
            get { return ((string)(this["TagColor"])); }
            set { this["TagColor"] = value; }
        }

        /// <summary>
        /// "5" is converted to the double 5.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public double TagHeight
        {
            get { return ((double)(this["TagHeight"])); }
            set { this["TagHeight"] = value; }
        }

        /// <summary>Tag layout of string circuit labels; null until the user saves one.</summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsSerializeAs(global::System.Configuration.SettingsSerializeAs.Binary)]
        public global::ObteVio.BranchSettings.TaggingInformation TaggingInformation
        {
            // This value is serialized with BinaryFormatter, so its type must be marked
            // serializable. With no DefaultSettingValue there is no default text to convert, and a
            // change to that type's fields can stop an earlier saved value from being read back.
            get { return ((global::ObteVio.BranchSettings.TaggingInformation)(this["TaggingInformation"])); }
            set { this["TaggingInformation"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseCombinerBox
        {
            get { return ((bool)(this["UseCombinerBox"])); }
            set { this["UseCombinerBox"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseDemoV3
        {
            get { return ((bool)(this["UseDemoV3"])); }
            set { this["UseDemoV3"] = value; }
        }

        /// <summary>
        /// Declared true, so a fresh configuration reads true here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseInverterColor
        {
            get { return ((bool)(this["UseInverterColor"])); }
            set { this["UseInverterColor"] = value; }
        }

        /// <summary>
        /// A bool with default false, kept apart from the L2 numeric settings above.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseL2Collectors
        {
            get { return ((bool)(this["UseL2Collectors"])); }
            set { this["UseL2Collectors"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseOptimizers
        {
            get { return ((bool)(this["UseOptimizers"])); }
            set { this["UseOptimizers"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UsePatternPlacement
        {
            get { return ((bool)(this["UsePatternPlacement"])); }
            set { this["UsePatternPlacement"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UsePatternStringAssignment
        {
            get { return ((bool)(this["UsePatternStringAssignment"])); }
            set { this["UsePatternStringAssignment"] = value; }
        }

        /// <summary>
        /// A double that reads 0.0 until a value is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double VisualScaleOverride
        {
            get { return ((double)(this["VisualScaleOverride"])); }
            set { this["VisualScaleOverride"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Vmp
        {
            get { return ((double)(this["Vmp"])); }
            set { this["Vmp"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Voc
        {
            get { return ((double)(this["Voc"])); }
            set { this["Voc"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WireSize
        {
            get { return ((string)(this["WireSize"])); }
            set { this["WireSize"] = value; }
        }

        /// <summary>
        /// WorkspacesPatched and XloadctlRestored are independent bools, both false by default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WorkspacesPatched
        {
            get { return ((bool)(this["WorkspacesPatched"])); }
            set { this["WorkspacesPatched"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool XloadctlRestored
        {
            get { return ((bool)(this["XloadctlRestored"])); }
            set { this["XloadctlRestored"] = value; }
        }

        /// <summary>
        /// The lower-case name is used as it stands, both in the property and in the indexer key.
        /// The two must stay identical for the lookup to find the setting.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double mintemp
        {
            get { return ((double)(this["mintemp"])); }
            set { this["mintemp"] = value; }
        }
    }
}
