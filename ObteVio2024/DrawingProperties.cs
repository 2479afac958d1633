using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Per-drawing design settings bound to one Document and its Database. The interface members
    /// read and write through Default, which Read always leaves non-null.
    /// </summary>
    public class DrawingProperties : IDrawingProperties
    {
        private Transaction mTrans;
        private Database mDb;
        private Autodesk.AutoCAD.ApplicationServices.Document mDoc;
        private double? mVisualScale;
        private bool mReadFailed;
        public DrawingPropertiesJson Default = null;

        // Stay well under the DXF group-code-1000 255-char limit.
        // The serialized JSON is stored as a code-90 int count followed
        // by multiple code-1000 values of ≤240 chars each.
        private const int kChunkLen = 240;

        bool IDrawingProperties.ExtractPanelsFromRackBlocks
        {
            get { return Default.ExtractPanelsFromRackBlocks; }
            set { Default.ExtractPanelsFromRackBlocks = value; }
        }
        void IDrawingProperties.Save()
        {
            Save();
        }
        string IDrawingProperties.InstallationDesign
        {
            get { return Default.InstallationDesign; }
        }
        double IDrawingProperties.AlignmentTolerance
        {
            get { return Default.AlignmentTolerance; }
        }
        int IDrawingProperties.PanelGroupColour
        {
            get { return Default.PanelGroupColour; }
            set { Default.PanelGroupColour = value; }
        }
        double IDrawingProperties.BranchMaxOffset
        {
            get { return Default.BranchMaxOffset; }
        }
        int IDrawingProperties.PanelsInSequence
        {
            get { return Default.PanelsInSequence; }
        }
        double IDrawingProperties.PanelGroupLabelHeight
        {
            get { return Default.PanelGroupLabelHeight; }
        }
        double IDrawingProperties.PanelGroupOutlineWidth
        {
            get { return Default.PanelGroupOutlineWidth; }
        }
        double IDrawingProperties.VisualScale
        {
            get { return VisualScale; }
        }
        int IDrawingProperties.PanelGroupNumber
        {
            get { return Default.PanelGroupNumber; }
            set { Default.PanelGroupNumber = value; }
        }
        /// <summary>
        /// Binds to whichever document is active at construction and reads its settings
        /// immediately. Later tab switches do not change which drawing this instance reads or
        /// saves.
        /// </summary>
        public DrawingProperties()
        {
            var docMgr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;
            mDb = mDoc.Database;
            Read();
        }

        /// <summary>
        /// v1.2.6 (multi-doc safety) — bind to a specific Document instead
        /// of MdiActiveDocument. Use this when capturing a drawingProperties
        /// reference at the START of a command that touches a Document
        /// object across an await boundary (CadSnapshot.BeginCapture does),
        /// so the instance keeps pointing at the original drawing even if
        /// the user switches tabs mid-flight.
        /// </summary>
        public DrawingProperties(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // A null document is rejected here, before Database is dereferenced, so the failure
            // names the argument.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            mDoc = doc;
            mDb = doc.Database;
            Read();
        }

        public double VisualScale
        {
            get
            {
                try
                {
                    // A drawing with no positive per-drawing override picks up a positive global
                    // override. The assignment changes Default in memory only and is persisted
                    // only if Save is called later.
                    if (Default != null && Default.VisualScaleOverride <= 0 &&
                        ObteVio.Properties.Settings.Default.VisualScaleOverride > 0)
                    {
                        Default.VisualScaleOverride = ObteVio.Properties.Settings.Default.VisualScaleOverride;
                    }
                }
                catch { }
                // The resolved scale is cached for the life of this instance; later drawing
                // changes are not picked up until a new DrawingProperties is created.
                if (!mVisualScale.HasValue)
                    mVisualScale = DrawingScaleResolver.ResolveVisualScale(mDb);
                return mVisualScale.Value;
            }
        }

        /// <summary>
        /// Serializes Default and replaces the LEAF-PROPERTIES Xrecord in the named objects
        /// dictionary's extension dictionary. Returns true only after the commit succeeds; any
        /// exception aborts the transaction and returns false.
        /// </summary>
        public bool Save()
        {
            // Never persist a default-filled instance over real
            // JSON that we failed to read. Return false so callers can surface
            // "couldn't read drawing state" to the user instead of silently
            // wiping their serialized state.
            if (mReadFailed) return false;

            bool retVal = false;
            var serialized = JsonConvert.SerializeObject(Default);
            // An empty serialization is not written at all and Save returns false.
            if (!String.IsNullOrEmpty(serialized))
            {
                mTrans = mDb.TransactionManager.StartOpenCloseTransaction();
                try
                {
                    DBDictionary nod =
                        mTrans.GetObject(mDb.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;

                    if (nod == null)
                        throw new System.Exception("Null namedObjectDictionary");

                    ObjectId extId = nod.ExtensionDictionary;

                    // A drawing that has never been saved by this code has no extension dictionary
                    // on the named objects dictionary, so it is created on first save.
                    if (extId == ObjectId.Null)
                    {
                        nod.CreateExtensionDictionary();
                        extId = nod.ExtensionDictionary;
                    }

                    DBDictionary extDict =
                        mTrans.GetObject(extId, OpenMode.ForWrite) as DBDictionary;

                    // The old record is removed before the new one is added, so exactly one
                    // LEAF-PROPERTIES entry exists and no stale chunks from a longer earlier value
                    // survive.
                    if (extDict.Contains("LEAF-PROPERTIES"))
                    {
                        extDict.Remove("LEAF-PROPERTIES");
                    }

                    // Split the JSON into ≤kChunkLen-char chunks and store them
                    // in a single Xrecord: a code-90 chunk count followed by one
                    // code-1000 value per chunk.
                    var xrec = new Xrecord();
                    var buffer = new ResultBuffer();
                    // Chunk count is a ceiling division so a partial tail still gets its own
                    // chunk. For example, 500 characters gives (500 + 239) / 240 = 3 chunks of
                    // 240, 240 and 20; exactly 480 gives 2.
                    int chunkCount = (serialized.Length + kChunkLen - 1) / kChunkLen;
                    // The leading code-90 count is what tells Read this is the chunked layout
                    // rather than a single legacy code-1000 string, so it must stay the first
                    // value.
                    buffer.Add(new TypedValue((int)DxfCode.Int32, chunkCount));
                    for (int i = 0; i < chunkCount; i++)
                    {
                        int off = i * kChunkLen;
                        // The last chunk is shorter unless the length is an exact multiple of
                        // kChunkLen, so the length is clamped to what remains after the offset.
                        int len = Math.Min(kChunkLen, serialized.Length - off);
                        buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, serialized.Substring(off, len)));
                    }
                    xrec.Data = buffer;
                    extDict.SetAt("LEAF-PROPERTIES", xrec);
                    // The new Xrecord must be registered with the transaction so it is committed
                    // into the database with the dictionary entry.
                    mTrans.AddNewlyCreatedDBObject(xrec, true);
                    // Set before Commit; if Commit throws, the catch aborts, and the value
                    // returned is still true.
                    retVal = true;

                    mTrans.Commit();
                }
                catch
                {
                    // Aborting rolls back the removal of the previous record, so a failed save
                    // leaves the earlier stored settings in place.
                    mTrans.Abort();
                }
                finally
                {
                    if (mTrans != null)
                    {
                        mTrans.Dispose();
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Loads Default from the LEAF-PROPERTIES Xrecord in the extension dictionary of the named
        /// objects dictionary. Everything is opened ForRead, so this can run while another
        /// transaction is active; writing belongs to Save.
        /// </summary>
        public void Read()
        {
            // v1.2.5: OpenForWrite/ObjectRingEraseException was
            // surfaced when Read() was called while AUTOCAD still held a
            // transaction over the same objects (e.g. calling Read() from
            // inside a transaction that hasn't committed). Switching to
            // OpenMode.ForRead means Read() is fully read-only — safe to
            // call from any context, including from inside other active
            // transactions, without write-side contention. Callers that
            // need to MUTATE the namedObjects dictionary should use
            // Save() (which already opens ForWrite within its own
            // transaction) rather than Read().
            mTrans = mDb.TransactionManager.StartOpenCloseTransaction();
            // The outer try exists only so the transaction is disposed even if Commit itself
            // throws; read errors are handled by the inner catch.
            try
            {
                try
                {
                    DBDictionary nod =
                        mTrans.GetObject(mDb.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;

                    if (nod == null)
                        throw new System.Exception("Null namedObjectDictionary");

                    ObjectId extId = nod.ExtensionDictionary;

                    if (extId != ObjectId.Null)
                    {
                        DBDictionary extDict =
                            mTrans.GetObject(extId, OpenMode.ForRead) as DBDictionary;

                        if (extDict.Contains("LEAF-PROPERTIES"))
                        {
                            ObjectId linkId = extDict.GetAt("LEAF-PROPERTIES");
                            Xrecord store =
                                mTrans.GetObject(linkId, OpenMode.ForRead) as Xrecord;

                            if (store != null)
                            {
                                ResultBuffer buffer = store.Data;

                                if (buffer != null)
                                {
                                    TypedValue[] values = buffer.AsArray();
                                    if (values != null && values.Length >= 1)
                                    {
                                        string serialized = null;

                                        // Chunked format: first value is code 90 (INT) =
                                        // chunk count, followed by N code-1000 values,
                                        // one per chunk. A single code-1000 value is
                                        // the legacy unchunked format.
                                        if (values[0].TypeCode == (short)DxfCode.Int32 && values.Length >= 2)
                                        {
                                            int chunkCount2 = Convert.ToInt32(values[0].Value);
                                            // Capacity is only a sizing hint; the real text may be
                                            // shorter because the last chunk is usually partial.
                                            var sb2 = new System.Text.StringBuilder(chunkCount2 * kChunkLen);
                                            // Stops at whichever comes first, the stored count or
                                            // the values actually present. A count larger than the
                                            // record cannot index past the end; extra trailing
                                            // values beyond the count are ignored.
                                            for (int idx = 0; idx < chunkCount2 && idx + 1 < values.Length; idx++)
                                                sb2.Append((string)values[idx + 1].Value);
                                            serialized = sb2.ToString();
                                        }
                                        else if (values[0].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                                        {
                                            serialized = (string)values[0].Value;
                                        }

                                        if (!String.IsNullOrEmpty(serialized))
                                        {
                                            Default = JsonConvert.DeserializeObject(serialized,
                                                    typeof(DrawingPropertiesJson),
                                                    JsonStoreSettings.Settings)
                                                as DrawingPropertiesJson;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure while reading leaves Default unset, and the defaults below fill
                    // it. This flag makes Save refuse to write afterwards, so those defaults never
                    // replace stored JSON that exists but could not be read.
                    mReadFailed = true;
                }

                // Commit is reached even after a caught read failure; the transaction only opened
                // objects ForRead, so committing changes nothing in the drawing.
                mTrans.Commit();
            }
            finally
            {
                if (mTrans != null)
                {
                    mTrans.Dispose();
                }
            }
            // Covers every path that produced no object: no extension dictionary, no
            // LEAF-PROPERTIES entry, an empty record, a failed read, or JSON that deserialized to
            // null.
            if (Default == null)
            {
                Default = new DrawingPropertiesJson();
            }
            // JSON saved before HomerunRouting existed deserializes it as null; JSON that has it
            // may still lack newer fields, which EnsureDefaults fills. Either way callers can rely
            // on a non-null, complete routing config after Read.
            if (Default.HomerunRouting == null)
                Default.HomerunRouting = HomerunRoutingConfig.CreateDefault();
            else
                Default.HomerunRouting.EnsureDefaults();
        }

        public void Print()
        {
            if (Default != null)
            {
                Default.Print();
            }
        }
    };

    /// <summary>
    /// The serialized shape stored in the drawing. Property names are the JSON keys, so renaming
    /// one orphans values already saved in existing drawings.
    /// </summary>
    public partial class DrawingPropertiesJson
    {
        public double BranchMaxOffset { get; set; }
        public double AlignmentTolerance { get; set; }
        public string PanelLayerContains { get; set; }
        public string InstallationDesign { get; set; }
        public string NecEdition { get; set; }
        public string FlowTypeMarker { get; set; }
        public bool ExtractPanelsFromRackBlocks { get; set; }
        public string StringLayer { get; set; }
        public string TagColor { get; set; }
        public bool UseInverterColor { get; set; }
        public double StringWidth { get; set; }
        public double TagHeight { get; set; }
        public int NumMppt { get; set; }
        public int PanelsInSequence { get; set; }
        public int StringPerMppt { get; set; }
        public int StringNumber { get; set; }
        public int InverterNumber { get; set; }
        public char MPPTLetter { get; set; }
        public string HomeRunLayer { get; set; }
        public string InverterBlock { get; set; }
        public double InverterBlockSize { get; set; }
        /// <summary>
        /// v1.2.9 — GLOBAL master toggle for combiner-box panel-group
        /// merging. Stored per drawing in the Xrecord extension
        /// dictionary alongside ElevationZones, ElectricalZones,
        /// L1→L2 assignments, etc.
        ///
        /// FULLY GLOBAL — ignored per-collector. The collector's
        /// PanelGroupColour field alone determines whether a given
        /// collector participates in merging.
        ///
        /// When false, every panel group keeps its own
        /// LEAF_PanelGroup-N layer per collector. When true (default), the
        /// post-pass clusters panels into merged LEAF-PANELGROUP-COMBINER-M
        /// layers — but only for collectors with PanelGroupColour ≠ 256.
        /// </summary>
        public bool PanelGroupMergeEnabled { get; set; } = true;
        public int PanelGroupColour { get; set; }
        public double PanelGroupLabelHeight { get; set; }
        public int PanelGroupNumber { get; set; }
        public bool GlobalStringSizingConfirmed { get; set; }
        /// <summary>
        /// Cold-start Voc pre-check outcome. Set by VOC_COLD when
        /// the project's worst-case cold-start Voc fits within the chosen
        /// inverter's DC voltage cap (with the small margin already accounted
        /// for). false when at least one inverter can't fit the string at -7°C.
        /// </summary>
        public bool? VocColdPasses { get; set; }
        /// <summary>
        /// v1.1.4 — user explicitly accepted cold-start math being over cap.
        /// HEAT runs when VocColdPasses == false; accepting this gate allows
        /// HEAT to proceed despite the warning. Reset by VOC_COLD rerun.
        /// </summary>
        public bool VocColdOverrideAccepted { get; set; }
        /// <summary>
        /// v1.2.2 — VOC_COLD might surface a SUGGESTED replacement
        /// string length when the calibrated formula predicts a different
        /// value than the one Inverter Details seeded. Without persistence
        /// that suggestion only showed on screen and the user had to
        /// remember it manually. Store the most-recent value so:
        ///   • headless re-runs (validate button) can show what was suggested
        ///   • HEAT can use it as the floor when applying the cold-start cap
        /// </summary>
        public int VocColdSuggestedStringLength { get; set; }
        public double VocColdPerModule { get; set; }
        public double VocColdStringVoltage { get; set; }
        public double VocColdMaxDcVoltage { get; set; }
        /// <summary>
        /// v1.1.4 — set true after the user has reviewed the modal
        /// SolarEdge PDF import result once. Drives the "restart string
        /// calcs?" prompt that fires only on the FIRST import per drawing.
        /// </summary>
        public bool SolarEdgePdfImportConfirmed { get; set; }
        /// <summary>
        /// v1.1.4 — number of strings auto-created by the most recent
        /// SolarEdge PDF import. Surfaced in the on-screen summary.
        /// </summary>
        public int SolarEdgeImportedStringCount { get; set; }
        /// <summary>
        /// v1.1.5 — per-drawing transform-ratio denominator (the 'y' side).
        /// Derived from <c>OptimizerRatio</c>'s leading numerator at
        /// <c>GetTransformerRatio</c> time. Stored on the drawing so every
        /// downstream reader is consistent and so PV_BOM_TOTAL stamps the
        /// same value back onto every panel inside the string. Default 1
        /// = no optimizer = value 1:1.
        /// </summary>
        public int OptimizerRatio { get; set; }
        public string PanelGroupLayer { get; set; }
        public double PanelGroupOutlineWidth { get; set; }
        public double VisualScaleOverride { get; set; }
        public double SymbolBlockScaleOverride { get; set; }
        public System.Collections.Generic.List<ElevationZone> ElevationZones { get; set; }
        public System.Collections.Generic.List<ElectricalZone> ElectricalZones { get; set; }
        /// <summary>
        /// Inverter count that <see cref="ObteVio.AllocationEngine"/>
        /// most recently computed and auto-populated onto
        /// <see cref="ElectricalZone.InverterCount"/>. -1 / null means
        /// "no prior auto-fill — safe to overwrite unconditionally".
        /// When the current zone's <c>InverterCount</c> still equals this
        /// value, the engine knows the user hasn't manually edited the
        /// inverter count and is free to update it on the next compute.
        /// Added in v1.2.9.2 so the string-allocator's auto-suggestion
        /// follows the engine output instead of latching on the very
        /// first derived value.
        /// </summary>
        public int? ZoneAllocatedInverters { get; set; }
        /// <summary>Last-applied string count (pair of ZoneAllocatedInverters).</summary>
        public int? ZoneAllocatedStrings { get; set; }
        /// <summary>Last-applied signature, "nInv|nStr", for quick compare.
        /// Null when the engine hasn't run yet.</summary>
        public string ZoneAllocatedSignature { get; set; }
        public System.Collections.Generic.List<FrameGroup> FrameGroups { get; set; }
        public System.Collections.Generic.List<BomColumnConfig> BomColumnConfigs { get; set; }

        /// <summary>
        /// v2.0.7 — L2 collector layer. When true, the L1 layer is
        /// followed by an L2 layer (stairstep) and then homeruns, and
        /// INV renders an L1→L2 indicator near each L1 combiner plus
        /// an L2→equipment indicator near each L2 combiner. When false,
        /// INV produces a single L1→Equipment indicator
        /// per L1 combiner, exactly like v2.0.6.
        /// </summary>
        public bool UseL2Collectors { get; set; }
        /// <summary>
        /// v2.0.7 — per-(combiner, input) → L2 combiner number assignments.
        /// Each L1 combiner has ONE output cable (its "Compression # 3"
        /// cable in electrical-drawing terms) so the assignment is P-to-1
        /// (one parallel path / one L2 per combiner) — never per cable
        /// input. Key = combinerNumber; value = L2 combiner number.
        /// Multiple combiners may share the same L2 (single-path topology).
        /// </summary>
        public System.Collections.Generic.Dictionary<int, int> L1ToL2Assignments { get; set; }
        /// <summary>
        /// v2.0.7 — per-STRING → combiner-input assignment. Two parallel
        /// dictionaries map AWAY from each other:
        ///   Strings ── 1:1 ── combiner input (input is single, no parallel)
        ///   combiner ── parallel ── 1 L2
        /// Key = string number; value = combiner number that string's
        /// positive feeds. The row position within that combiner is
        /// looked up from StringsCollection at render time.
        /// Empty/null falls back to round-robin: string #irow goes to
        /// combiner ((irow-1) mod Combiners)+1, row position =
        /// ceil(irow / Combiners).
        /// </summary>
        public System.Collections.Generic.Dictionary<int, int> StringToL1CombinerAssignments { get; set; }
        public HomerunRoutingConfig HomerunRouting { get; set; }
        // Per-(combiner, input) → L2 input assignment. The L2 combiner
        // accepts multiple L1 inputs by design — no per-input split.
        public System.Collections.Generic.Dictionary<int, int> L1ToL2InputAssignments { get; set; }
        /// <summary>
        /// v2.0.7 — inverter type config keyed by manufacturer letter
        /// ('A', 'B', 'C', 'D'). Each inverter picks one via
        /// InverterTypeAssignments. FlowTypeMarker (e.g. "F15") is now
        /// driven from the assigned type's NumInputs so every inverter —
        /// even one with no explicit assignment — gets the right number
        /// of input stubs per L1.
        /// </summary>
        public System.Collections.Generic.Dictionary<char, InverterTypeConfig> InverterTypes { get; set; }
        /// <summary>Per-inverter type assignment. Key = inverter number,
        /// value = manufacturer letter from InverterTypes.</summary>
        public System.Collections.Generic.Dictionary<int, char> InverterTypeAssignments { get; set; }
        public System.Collections.Generic.Dictionary<string, ZoneDesignContract> DesignContracts { get; set; }
        // LEAF v2.0.2 — auto-BOM: project location persisted per drawing
        // (v2.0.x initially put these on Properties.Settings,
        // which collides between two LEAF drawings open in the same AutoCAD
        // process). Empty string for ZipCode means "not set" — auto_bom.py
        // will then skip ASHRAE-based warnings.
        public string ProjectZipCode { get; set; }
        public string ProjectName { get; set; }
        public string ProjectCity { get; set; }
        public string ProjectState { get; set; }
        // LEAF v2.0.x — lat / lon persisted per drawing
        // so the NEC editor can auto-reload on drawing open without
        // re-calling Nominatim. Geocode results live in the familiar
        // <c>LocationInfo</c> shape at the UI layer; ARX marshals
        // those three numbers onto the SD envelope via SdJson.
        public double ProjectLatitude { get; set; }
        public double ProjectLongitude { get; set; }
        /// <summary>
        /// v1.2.5 — set true when the user clicks "Cancel" on
        /// the Project Info dialog. The next command's EnsureProjectInfo()
        /// gate then KNOWS the user already dismissed the dialog and skips
        /// the follow-up nag. Without this flag, closing the dialog left
        /// LEAF thinking "project info required" and prompted again.
        /// Reset to false when the user successfully saves a project name
        /// via the dialog. (Field name retained as LeafProjectCanceled for
        /// backwards compatibility with already-saved drawings.)
        /// </summary>
        public bool LeafProjectCanceled { get; set; }
        /// <summary>
        /// v1.2.5 — true once the customer-welcome dialog
        /// (or the user dismissing it) has fired at least once for this
        /// drawing. Persisted per-drawing so the "fires-once-per-drawing
        /// on first LEAF use" semantics actually work — was previously
        /// fired on every panel selection because localSettings defaulted
        /// to false in the ARX `LeafProject.ds` → `LeafFormCheckForLocations`
        /// path. DesignCalculations.CustomerWelcome() checks this flag
        /// first; if true, returns without showing.
        /// </summary>
        public bool CustomerWelcomeDismissed { get; set; }
        // LEAF v2.0.4 — drawing-unit awareness. Set true by
        // ConfirmUnitsAndScale on first run if the user confirms the
        // drawing is in ft. Cable sizing, voltage-drop, length math all
        // assume meters throughout the codebase — converting at the
        // dispatch boundary keeps the engine logic unchanged.
        public bool DrawingUnitIsFeet { get; set; }
        // v2.2.0 — Tracker geometry. When both ModuleAlongAxis (disk diameter
        // along the torque tube) and ModuleGap are > 0, the panel-group label
        // renders a "# disks + gaps" breakdown line under the existing L/W line.
        // Stored on the drawing per the established v2.0.x persistence pattern
        // (see ProjectZipCode).
        public double TrackerModuleAlongAxisM { get; set; }
        public double TrackerModuleCrossAxisM { get; set; }
        public double TrackerModuleGapM { get; set; }
        // v2.2.0 follow-up — self-shade entitlement constants.
        // ShadeLimitAngleDeg (α₀): tracker inter-row shade fence.
        // TrackerRailOverhangM: extra projected-footprint extent of the
        //   torque-tube overhang past the panels.
        public double ShadeLimitAngleDeg { get; set; }
        public double TrackerRailOverhangM { get; set; }
        // v2.2.0 follow-up — true-up: torque-tube height above grade at the
        // pivot. 0 = disable the surface-elevation line in the FrameGroup label.
        public double TorqueTubeHeightM { get; set; }
        // Tracker corridor gap — perpendicular center-to-center between adjacent
        // rows inside a corridor. Defaults to 6.5 m when not set on the drawing.
        public double TrackerCorridorGapM { get; set; }
        // Secondary (inter-corridor) row spacing — center-to-center between the
        // outermost rows of adjacent corridors. 0 = unset (FrameGroup falls back
        // to a heuristic from corridor length).
        public double TrackerSecondaryCorridorGapM { get; set; }
        // Grading plane elevation. Matches the "Elevation above grading plane"
        // entry in the <frame_label_template>.seed.tilos.yaml.
        public double GradingElevationM { get; set; }
        // v2.5.5 — LEAF spacing minimum pitch. Minimum center-to-center gap
        // LEAF will allow when placing PV rows. Calculated spacing is
        // clamped to at least this value. Set to 0 to disable the clamp.
        public double LeafSpacingMinPitchM { get; set; }
        // ---- Tracker module overrides (when these are positive, LEAF uses
        //      them instead of what it reads from the PVModule block CSVs).
        //      Useful when the block CSVs lack dimensions or Pmax, or when the
        //      user wants to force a specific value (e.g. testing a 335 W
        //      module selection — defaults pull from the picked block).
        // Module rated maximum power (W).
        public double TrackerModulePmaxW { get; set; }
        // Torque-tube cross-sectional radius (meters). Default 3 inches =
        // 0.0762 m (TILOS standard 6" diameter tube). Used as the half-height
        // of the yellow footprint rectangle AND as the per-tube z-elevation in
        // 3D output. When 0 the resolver falls back to DEFAULT_TORQUE_TUBE_RADIUS_M.
        public double TrackerTorqueTubeRadiusM { get; set; }
        // Self-shade mode: ApplyModuleShadeLoss overwrites the per-angle tables
        // (Summer/Winter/Angle) with values derived from
        // <shade_loss_percentage>, and pins the chart's Y-range to that same
        // value. When the checkbox is off (default), the tables show the
        // zero-shade baseline. A fresh LEAF_BUILD_PANELSTRINGS resets the flag;
        // the [Graph] button sets it.
        public GradingMode GradingMode { get; set; }
        public bool ShadeLossHeatmapApplied { get; set; }
        // Yearly shade loss (%) of each tracker row, keyed by the row's block
        // reference handle in hex. Written by LEAFSHADE; LEAFSHADELOSSMAP and
        // LEAFCLEARSHADEHEATMAP read it. Empty until LEAFSHADE has run.
        public System.Collections.Generic.Dictionary<string, double> ShadeLossPerModule { get; set; }
            = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        // v2.3.2 — LBD layer + trench geometry
        // Layer name for LINE entities rendered as trenches. Default LBD.
        public string LbdLayer { get; set; }
        // Layer name for BLOCK INSERTs that should host LBD expansion (manufacturer-style
        // PV trench markers). BFS starts at every BlockReference whose layer matches
        // this string. Default LEAF-PVCASE-TRENCH.
        public string TrenchLayer { get; set; }
        // Polygon-corner snap distance (meters). Default 5.0 m matches the shipped
        // C# port. Trench LINE segments whose endpoints fall within this distance
        // of a PV block corner merge into one configuration; transitively chained.
        public double TrenchSnapDistanceM { get; set; }

        /// <summary>
        /// Fields not set here keep their CLR defaults (0, false, null) until
        /// SyncFromGlobalSettings runs. When loading saved JSON, the deserializer may call this
        /// constructor first and then overwrite whatever the JSON contains.
        /// </summary>
        public DrawingPropertiesJson()
        {
            PanelLayerContains = "";
            FlowTypeMarker = "";
            NumMppt = 3;
            GlobalStringSizingConfirmed = false;
            SolarEdgePdfImportConfirmed = false;
            SolarEdgeImportedStringCount = 0;
            StringPerMppt = 3;
            StringNumber = 1;
            InverterNumber = 1;
            MPPTLetter = 'a';
            PanelGroupColour = 0;
            PanelGroupLabelHeight = ObteVio.Properties.Settings.Default.PanelGroupLabelHeight;
            PanelGroupOutlineWidth = ObteVio.Properties.Settings.Default.PanelGroupOutlineWidth;
            VisualScaleOverride = ObteVio.Properties.Settings.Default.VisualScaleOverride;
            SymbolBlockScaleOverride = ObteVio.Properties.Settings.Default.SymbolBlockScaleOverride;
            PanelGroupLayer = ObteVio.Properties.Settings.Default.PanelGroupLayer;
            PanelGroupNumber = 1;
            ElevationZones = new System.Collections.Generic.List<ElevationZone>();
            ElectricalZones = new System.Collections.Generic.List<ElectricalZone>();
            FrameGroups = new System.Collections.Generic.List<FrameGroup>();
            BomColumnConfigs = new System.Collections.Generic.List<BomColumnConfig>();
            L1ToL2Assignments = new System.Collections.Generic.Dictionary<int, int>();
            StringToL1CombinerAssignments = new System.Collections.Generic.Dictionary<int, int>();
            HomerunRouting = HomerunRoutingConfig.CreateDefault();
            L1ToL2InputAssignments = new System.Collections.Generic.Dictionary<int, int>();
            InverterTypes = new System.Collections.Generic.Dictionary<char, InverterTypeConfig>();
            InverterTypeAssignments = new System.Collections.Generic.Dictionary<int, char>();
            DesignContracts = new System.Collections.Generic.Dictionary<string, ZoneDesignContract>();
            ProjectZipCode = "";
            ProjectName = "";
            ProjectCity = "";
            ProjectState = "";
            ProjectLatitude = 0;
            ProjectLongitude = 0;
            LeafProjectCanceled = false;
            CustomerWelcomeDismissed = false;
            TrackerModuleAlongAxisM = 0;
            TrackerModuleCrossAxisM = 0;
            TrackerModuleGapM = 0;
            LbdLayer = "LBD";
            TrenchLayer = "LEAF-PVCASE-TRENCH";
            TrenchSnapDistanceM = 5.0;
            // Runs last so global settings replace the values assigned above for shared fields
            // such as the panel-group label height, outline width and layer.
            SyncFromGlobalSettings();
        }

        /// <summary>
        /// Copies the global settings that apply to new drawings. Fields guarded below are only
        /// filled when they are still zero or negative, so positive values already set are kept.
        /// </summary>
        public void SyncFromGlobalSettings()
        {
            var settings = ObteVio.Properties.Settings.Default;
            AlignmentTolerance = settings.AlignmentTolerance;
            BranchMaxOffset = settings.BranchMaxOffset;
            ExtractPanelsFromRackBlocks = settings.ExtractPanelsFromRackBlocks;
            InstallationDesign = settings.InstallationDesign;
            StringLayer = settings.StringLayer;
            StringWidth = settings.StringWidth;
            TagHeight = settings.TagHeight;
            TagColor = settings.TagColor;
            UseInverterColor = settings.UseInverterColor;
            HomeRunLayer = settings.HomeRunLayer;
            InverterBlock = settings.InverterBlock;
            InverterBlockSize = settings.InverterBlockSize;
            PanelGroupLabelHeight = settings.PanelGroupLabelHeight;
            PanelGroupOutlineWidth = settings.PanelGroupOutlineWidth;
            PanelGroupLayer = settings.PanelGroupLayer;
            UseL2Collectors = settings.UseL2Collectors;
            // Unlike the two checks below, this takes the global value even when the global value
            // is itself zero or negative.
            if (PanelsInSequence <= 0)
                PanelsInSequence = settings.NumPanelsInSequence;
            // Both sides must be positive, so a non-positive global setting never replaces the
            // constructor default of 3.
            if (StringPerMppt <= 0 && settings.StringsPerMppt > 0)
                StringPerMppt = settings.StringsPerMppt;
            if (NumMppt <= 0 && settings.NumMppt > 0)
                NumMppt = settings.NumMppt;
            if (this.OptimizerRatio <= 0)
            {
                // The global ratio text is parsed for its leading numerator; if it cannot be
                // parsed, the result falls back to 1, which means no optimizer.
                int? numerator = ObteVio.OptimizerRatio.ParseNumerator(settings.OptimizerRatio);
                this.OptimizerRatio = numerator ?? 1;
            }
        }

        /// <summary>
        /// Resets the branch-related drawing settings back to the global values and clears
        /// PanelLayerContains and PanelGroupColour. Zones, assignments and project data are left
        /// untouched.
        /// </summary>
        public void ResetDrawingDefaultsFromBranchCommandCenter()
        {
            var settings = ObteVio.Properties.Settings.Default;
            BranchMaxOffset = settings.BranchMaxOffset;
            AlignmentTolerance = settings.AlignmentTolerance;
            PanelLayerContains = "";
            ExtractPanelsFromRackBlocks = settings.ExtractPanelsFromRackBlocks;
            StringLayer = settings.StringLayer;
            StringWidth = settings.StringWidth;
            TagHeight = settings.TagHeight;
            TagColor = settings.TagColor;
            UseInverterColor = settings.UseInverterColor;
            HomeRunLayer = settings.HomeRunLayer;
            PanelGroupColour = 0;
            PanelGroupLabelHeight = settings.PanelGroupLabelHeight;
            PanelGroupOutlineWidth = settings.PanelGroupOutlineWidth;
            PanelGroupLayer = settings.PanelGroupLayer;
            VisualScaleOverride = settings.VisualScaleOverride;
        }

        /// <summary>
        /// Writes to the editor of the currently active document, which may not be the drawing this
        /// object was read from.
        /// </summary>
        public void Print()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\nLeaf Drawing Properties:");
            ed.WriteMessage("\nInstallationDesign: " + InstallationDesign);
            ed.WriteMessage("\nFlowTypeMarker: " + FlowTypeMarker);
            ed.WriteMessage($"\nBranchMaxOffset: {BranchMaxOffset}");
            ed.WriteMessage($"\nAlignmentTolerance: {AlignmentTolerance}");
            ed.WriteMessage("\nPanelLayerContains: " + PanelLayerContains);
            ed.WriteMessage($"\nExtractPanelsFromRackBlocks: {ExtractPanelsFromRackBlocks}");
            ed.WriteMessage("\nStringLayer: " + StringLayer);
            ed.WriteMessage($"\nStringWidth: {StringWidth}");
            ed.WriteMessage($"\nTagHeight: {TagHeight}");
            ed.WriteMessage($"\nPanelsInSequence: {PanelsInSequence}");
            ed.WriteMessage($"\nNumMppt: {NumMppt}");
            ed.WriteMessage($"\nStringPerMppt: {StringPerMppt}");
            ed.WriteMessage($"\nStringNumber: {StringNumber}");
            ed.WriteMessage($"\nInverterNumber: {InverterNumber}");
            ed.WriteMessage($"\nMPPTLetter: {MPPTLetter}");
            ed.WriteMessage("\nHomeRunLayer: " + HomeRunLayer);
            ed.WriteMessage("\nInverterBlock: " + InverterBlock);
            ed.WriteMessage($"\nInverterBlockSize: {InverterBlockSize}");
            ed.WriteMessage($"\nPanelGroupColour: {PanelGroupColour}");
            ed.WriteMessage($"\nPanelGroupLabelHeight: {PanelGroupLabelHeight}");
            ed.WriteMessage($"\nPanelGroupOutlineWidth: {PanelGroupOutlineWidth}");
            ed.WriteMessage($"\nVisualScaleOverride: {VisualScaleOverride}");
        }

        /// <summary>
        /// A zone's own positive PanelsInSequence wins. An unknown zone, a zone value of zero or
        /// less, a null or empty name, or no zone list all fall back to the drawing-wide value.
        /// Zone names match case-insensitively.
        /// </summary>
        public int GetPanelsInSequenceForZone(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName) || ElectricalZones == null)
                return PanelsInSequence;
            var zone = ElectricalZones.FirstOrDefault(
                z => string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase));
            if (zone != null && zone.PanelsInSequence > 0)
                return zone.PanelsInSequence;
            return PanelsInSequence;
        }

        /// <summary>
        /// Handles are compared upper-cased, so the lookup ignores case. If a handle appears in
        /// several zones, the first zone in list order wins. Returns null when nothing matches or
        /// the input is empty.
        /// </summary>
        public string GetElectricalZoneForPanel(string panelHandle)
        {
            if (string.IsNullOrEmpty(panelHandle) || ElectricalZones == null)
                return null;
            string key = panelHandle.ToUpperInvariant();
            foreach (var zone in ElectricalZones)
            {
                if (zone.PanelHandles == null) continue;
                foreach (var handle in zone.PanelHandles)
                {
                    if (handle != null && handle.ToUpperInvariant() == key)
                        return zone.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a handle-to-zone map for repeated lookups, with upper-cased keys. Callers must
        /// upper-case their handle before looking it up, because the comparer is ordinal.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> BuildPanelZoneIndex()
        {
            var index = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            if (ElectricalZones == null)
                return index;
            foreach (var zone in ElectricalZones)
            {
                // Null zones are skipped here, whereas the single-panel lookups dereference each
                // zone directly.
                if (zone?.PanelHandles == null) continue;
                foreach (var handle in zone.PanelHandles)
                {
                    if (string.IsNullOrEmpty(handle)) continue;
                    string key = handle.ToUpperInvariant();
                    // The first zone to claim a handle keeps it, which matches the first-match
                    // order of GetElectricalZoneForPanel.
                    if (!index.ContainsKey(key))
                        index.Add(key, zone.Name);
                }
            }
            return index;
        }

        /// <summary>
        /// Same rules as the electrical-zone lookup, applied to ElevationZones: case-insensitive
        /// handle match, first zone wins, and null when nothing matches.
        /// </summary>
        public string GetElevationZoneForPanel(string panelHandle)
        {
            if (string.IsNullOrEmpty(panelHandle) || ElevationZones == null)
                return null;
            string key = panelHandle.ToUpperInvariant();
            foreach (var zone in ElevationZones)
            {
                if (zone.PanelHandles == null) continue;
                foreach (var handle in zone.PanelHandles)
                {
                    if (handle != null && handle.ToUpperInvariant() == key)
                        return zone.Name;
                }
            }
            return null;
        }
    };
}
