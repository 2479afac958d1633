/*
 * Turns a grid of solar panels, read from matrix JSON, into drawn string circuits in the AutoCAD
 * document that is active when the object is built. ReadMatrix or ReadSolvedMatrix fills a
 * row-by-column panel array and an index keyed by sequence number. AddStrings (its own
 * transaction) or AddStringsToSession (the caller's transaction) then walks the sequence numbers
 * in order and cuts them into strings using the lengths in mSequences. Each string becomes a wide
 * polyline through the panel centres, with end-marker blocks, an MText tag, optional optimizer
 * blocks at panel corners, and XData linking these entities by handle. The shared mTrans field is
 * reassigned by every method that starts a transaction, so helpers that read it only work inside
 * the current read or draw pass. The draw passes record the entities they create in
 * mAddedObjectIdList, and the next pass erases them first, so a redraw replaces the earlier
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.IO;
using System.Windows.Forms;
using Test1.DrawingCommands.DataContext;
using ObteVio.Properties;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// The document, database, editor and panel definition are captured once in the constructor and
    /// never refreshed. All later calls therefore act on that document's database, even after
    /// another document becomes active.
    /// </summary>
    public class StringPlacement
    {
        /// <summary>
        /// Current transaction shared by the helpers. CreateStartBlock, CreateEndBlock,
        /// DeleteAddedEntities, ReadMatrix, ReadSolvedMatrix and AddStringsCore each overwrite it
        /// with a transaction of their own, and AddStringsToSession sets it to the session's.
        /// TryResolvePanelRef, GetBlockHalfSize and CreateOptimizerBlocks use whichever transaction
        /// was assigned last.
        /// </summary>
        Transaction mTrans;
        Database mDb;
        Editor mEd;
        Document mDoc;
        public PanelDef mPanelDef;
        BlockTableRecord mModelSpaceBlockTableRecord = null;
        /// <summary>
        /// Row-by-column grid filled by the matrix readers. A cell whose record threw while being
        /// read stays null.
        /// </summary>
        Panel[,] mPanelArray;
        /// <summary>
        /// Maps each nonzero sequence number to its panel. The drawing pass walks this index, not
        /// mPanelArray. When two records share a sequence number, the panel read first keeps the
        /// slot.
        /// </summary>
        Dictionary<int, Panel> mSequenceDictionary;
        public string mFilename;
        BranchCmd mMatrixGen;
        /// <summary>
        /// Stays null until SetPanelDefinitionCache is called, and is passed as is to
        /// PanelEnumerator when tracker handles are resolved.
        /// </summary>
        private Panels.PanelEnumerator.PanelDefinitionCache mPanelDefinitionCache;
        /// <summary>
        /// Length of the string currently being collected. It is set again from the front of
        /// mSequences each time a string is closed.
        /// </summary>
        int mNumPanelsInSequence;
        public Extents3d mPanelArrayExtents;
        /// <summary>
        /// Handle of the most recently appended string polyline. CreateOptimizerBlocks writes it
        /// into each optimizer's XData, so optimizers must be created after the polyline they
        /// belong to.
        /// </summary>
        string mLastStringHandle = "";
        public string mStringLayer = "0";
        public bool mLoaded;
        /// <summary>
        /// Optional per-string progress callback (completed, estimatedTotal).
        /// </summary>
        public Action<int, int> DrawProgress { get; set; }
        /// <summary>
        /// When true, AddStringsCore skips registering the application. Within this class only
        /// EnsureSharedResources sets it.
        /// </summary>
        public bool mPreInitRegAppDone = false;
        /// <summary>
        /// When true and PDF override mode is off, a string gets its polyline plus two invisible
        /// points at its ends, with no end blocks and no tag text.
        /// </summary>
        public bool mDrawSkeletonOnly = false;
        /// <summary>
        /// Makes stored JSON coordinates win. TryApplyStoredPanelGeometry then skips the tracker
        /// lookup, and ReadSolvedMatrix tries the stored position before opening any drawing
        /// entity.
        /// </summary>
        public bool mPreferStoredPanelGeometry = false;
        /// <summary>
        /// Optimizer positions are still computed when this is set; only the insertion of the
        /// blocks is skipped.
        /// </summary>
        public bool mSkipOptimizerBlocks = false;
        public bool isOptimized = false;
        /// <summary>
        /// Set once any string polyline has been appended. No method here clears it.
        /// </summary>
        public bool mStringsWerePlaced = false;
        /// <summary>
        /// Number of circuit polylines appended while drawing strings.
        /// </summary>
        public int mStringPolylinesAppended = 0;
        /// <summary>
        /// String lengths in drawing order. DrawAllSequencesCore normalises this list and removes
        /// entries from the front as strings close, so after a pass it holds only the lengths that
        /// were not used.
        /// </summary>
        public List<int> mSequences = new List<int>();
        public List<int> mModify = new List<int>();
        public bool ReportFailuresToCaller { get; set; }
        public string LastPlacementFailure { get; private set; }
        public List<ObjectId> mAddedObjectIdList = new List<ObjectId>();
        /// <summary>
        /// Cache keyed by tracker handle (ignoring case), then by sub-index, giving a PanelRef. A
        /// lookup that fails is stored as an empty map so it is not retried. The cache is never
        /// cleared, so it reflects the tracker blocks as they were at first lookup.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, Panels.PanelRef>> mPanelRefCache =
            new Dictionary<string, Dictionary<int, Panels.PanelRef>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays set once found or created. The end block's name and geometry are fixed from the
        /// size fields when it is first built, so later size changes do not reach it while this id
        /// is set.
        /// </summary>
        public ObjectId mStringStartBlockDefId = ObjectId.Null;
        public ObjectId mStringEndBlockDefId = ObjectId.Null; //arrow
        /// <summary>
        /// Width of the string polyline. It is also the stroke width of the end rectangle and,
        /// multiplied by 4, the scale of the start dot.
        /// </summary>
        public double mStringWidth = 2;
        /// <summary>
        /// The defaults keep the same 3.125 width-to-height ratio that the constructor and
        /// ApplyModuleScale use. The height also sets the tag text height, which is half of it.
        /// </summary>
        public double mEndBlockWidth = 50;
        public double mEndBlockHeight = 16;
        /// <summary>
        /// Used in three ways: as the optimizer block scale, as the side of the fallback square
        /// drawn when no optimizer block exists, and as the multiplier for the block's measured
        /// half size.
        /// </summary>
        double mOptimizerBlockScaleDU = 0.2;
        public int mNumMppt;
        public int mNumStringPerMppt;
        /// <summary>
        /// mStringNumber through mTerminalNumber are the counters that tag generation writes and
        /// CreateStringResbuf stores in each tag's XData.
        /// </summary>
        public int mMaxStringsPerInverter;
        public int mStringNumber = 1;
        public int mLastInverterNumber = -1;
        public int mStringsOnInverter = 0;
        public int mInverterNumber = 1;
        public char mMpptLetter = 'a';
        string mTag = "";
        public int mTerminalNumber = 1;
        /// <summary>
        /// Last value written into tag XData. RemoveCircuitInfo sets it to 7, true-colour inverters
        /// set it to 0, and ACI inverters set it to their palette position.
        /// </summary>
        public int mColorCtr = 1;
        Autodesk.AutoCAD.Colors.Color [] mColorArr;
        Autodesk.AutoCAD.Colors.Color mTagColor;
        //pre init values
        public ObjectId mPreInitLayerId = ObjectId.Null;
        public ObjectId mPreInitTextStyleId = ObjectId.Null;
        public int? mPreviousLargestStringNumber = null;
        public int? mPreviousNumMppt = null;
        public int? mPreviousNumStringPerMppt = null;
        public int? mPreviousInverterNumber = null;
        public int? mPreviousMpptLetter = null;
        public int? mPreviousNumInverterStrings = null; //number of strings in previous inverter
        public int? mPreviousTerminalNumber = null;
        public int? mPreviousColorIndex = null;
        // PDF override values for auto-generated string labels
        private List<Test1.DrawingCommands.DataContext.PdfStringInfo> mPdfStringInfoList = new List<Test1.DrawingCommands.DataContext.PdfStringInfo>();
        /// <summary>
        /// Maps an inverter to its total number of strings. It feeds the C/L/R position letters; an
        /// inverter missing here gets a total of 0, which turns position letters off for it.
        /// </summary>
        private Dictionary<int, int> mInverterStringCounts = new Dictionary<int, int>();
        private Dictionary<int, int> mInverterColors = new Dictionary<int, int>(); // inverterNumber -> colorIndex (legacy 1-62)
        private Dictionary<int, Color> mInverterTrueColors = new Dictionary<int, Color>(); // inverterNumber -> Color (850+ support)
        /// <summary>
        /// Off means every drawn string is tagged "-" with its circuit counters cleared; on means
        /// the labels come from the PDF string data.
        /// </summary>
        private bool mPdfOverrideMode = false;
        private int mPdfStringInputNumber = 0;
        private int mPdfInverterNumber = 0;
        private int mPdfContinuousNumber = 0;
        private bool mUseContinuousNumbering = false;
        private bool mUsePositionLetters = false;
        private int mTotalStringsOnInverter = 0;
        /// <summary>
        /// Index of the next PdfStringInfo that AdvancePdfStringInfo will consume. Both draw paths
        /// reset it to 0 at the start.
        /// </summary>
        private int mPdfStringInfoIndex = 0;

        /// <summary>
        /// Derives the tag height as 40 percent of the panel's shorter side, then reads the input
        /// matrix unless readInitialMatrix is false. Example: a 1.0 by 1.7 panel gives targetHeight
        /// 0.4, so mEndBlockHeight is 0.4 and mEndBlockWidth is 1.25. A panel without a positive
        /// size falls back to the stored TagHeight setting, and a result of zero or less keeps the
        /// 50 by 16 defaults.
        /// </summary>
        public StringPlacement(BranchCmd matrixGen, Autodesk.AutoCAD.Colors.Color tagColor, bool readInitialMatrix = true, bool persistAutoTagHeight = true)
        {
            DocumentCollection docCollection = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = docCollection.MdiActiveDocument;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;
            mMatrixGen = matrixGen;
            mColorArr = buildColorArray();
            // Sets the colour counter to 0, replacing the field's initial value of 1.
            mColorCtr = 0;
            mTagColor = tagColor;
            mPanelDef = matrixGen.mPanelDef;
            double targetHeight = 0.0;
            if (mPanelDef != null && mPanelDef.mWidth > 0 && mPanelDef.mHeight > 0)
            {
                double minDimension = Math.Min(mPanelDef.mWidth, mPanelDef.mHeight);
                targetHeight = 0.40 * minDimension;
                // Persist the auto-derived height back into the settings store so the UI and cached values stay in sync
                try
                {
                    if (persistAutoTagHeight)
                    {
                        ObteVio.Properties.Settings.Default.TagHeight = targetHeight;
                        ObteVio.Properties.Settings.Default.Save();
                        var wpfProps = new DrawingProperties();
                        wpfProps.Default.TagHeight = targetHeight;
                        wpfProps.Save();
                    }
                }
                catch
                {
                }
            }
            else
            {
                targetHeight = Settings.Default.TagHeight;
            }
            if (targetHeight > 0)
            {
                mEndBlockHeight = targetHeight; // This will be used to compute end block width and text height
                mEndBlockWidth = targetHeight * 3.125; // This is the width
            }
            if (readInitialMatrix)
                ReadMatrix(matrixGen.mInstallationDesign);
        }

        public bool IsPdfOverrideMode
        {
            get { return mPdfOverrideMode; }
        }

        internal void SetPanelDefinitionCache(Panels.PanelEnumerator.PanelDefinitionCache cache)
        {
            mPanelDefinitionCache = cache;
        }

        /// <summary>
        /// Replaces the constructor's sizes with ModuleVisualScale values for the normalised scale.
        /// For the blocks, this only takes effect if it runs before the end block definition is
        /// first found or created, because the definition id is cached from then on.
        /// </summary>
        public void ApplyModuleScale(double moduleScaleDU)
        {
            moduleScaleDU = ModuleScaleResolver.NormalizeScale(moduleScaleDU);
            mStringWidth = ModuleVisualScale.Size(moduleScaleDU, ModuleVisualElement.StringPolylineWidth);
            mEndBlockHeight = ModuleVisualScale.Size(moduleScaleDU, ModuleVisualElement.StringTagText);
            mEndBlockWidth = mEndBlockHeight * 3.125;
            mOptimizerBlockScaleDU = ModuleVisualScale.Size(moduleScaleDU, ModuleVisualElement.OptimizerBlock);
        }

        /// <summary>
        /// Accepts only non-blank text made entirely of hexadecimal digits, which is the form of a
        /// database handle. "1A2F" passes; an id containing a dash or a space fails, and the matrix
        /// readers then treat it as a stored or tracker reference.
        /// </summary>
        static bool LooksLikeAcadHandle(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle))
                return false;
            foreach (var ch in handle)
            {
                var isHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!isHex)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Positions a panel without opening a drawing entity, and only for records whose Code is
        /// 1. Unless stored geometry is preferred, an id that PanelRef parses into a tracker handle
        /// and sub-index takes the world position of that panel in the tracker block. Otherwise the
        /// stored X and Y are used, and a record at (0,0) within 1e-9 counts as having no position
        /// and is rejected. On success the panel also gets the record's angle, an upper-case handle
        /// and mHasEntity set to true, which makes it eligible for drawing.
        /// </summary>
        bool TryApplyStoredPanelGeometry(Panel panel, PanelJson panelJson)
        {
            if (panel == null || panelJson == null)
                return false;

            if (panelJson.Code != 1)
                return false;

            if (!mPreferStoredPanelGeometry &&
                Panels.PanelRef.TryParsePanelId(panelJson.Id, out var trackerHandle, out var subIndex) &&
                TryResolvePanelRef(trackerHandle, subIndex, out var resolvedPanelRef))
            {
                panel.mCentrePt = resolvedPanelRef.WorldPosition.as2d();
                panel.mAngle = panelJson.Angle.AngleRationalise();
                panel.mHandle = Panels.PanelRef.FormatPanelId(trackerHandle, subIndex);
                panel.mPanelDef = mPanelDef;
                panel.mHasEntity = true;
                return true;
            }

            if (Math.Abs(panelJson.X) < 1e-9 && Math.Abs(panelJson.Y) < 1e-9)
                return false;

            panel.mCentrePt = new Point2d(panelJson.X, panelJson.Y);
            panel.mAngle = panelJson.Angle.AngleRationalise();
            panel.mHandle = string.IsNullOrWhiteSpace(panelJson.Id) ? "" : panelJson.Id.ToUpperInvariant();
            panel.mPanelDef = mPanelDef;
            panel.mHasEntity = true;
            return true;
        }

        /// <summary>
        /// The first lookup for a tracker handle enumerates every panel of that block reference
        /// into a map by sub-index and caches it, so later lookups on the same tracker are
        /// dictionary hits. It needs mTrans to be open. It returns false for a blank handle, a
        /// negative sub-index, a handle that finds nothing, an object that is not a block
        /// reference, or a sub-index that is not in the block.
        /// </summary>
        bool TryResolvePanelRef(string trackerHandle, int subIndex, out Panels.PanelRef panelRef)
        {
            panelRef = default;

            if (string.IsNullOrWhiteSpace(trackerHandle) || subIndex < 0)
                return false;

            if (mDb == null || mTrans == null)
                return false;

            if (!mPanelRefCache.TryGetValue(trackerHandle, out var resolved))
            {
                resolved = new Dictionary<int, Panels.PanelRef>();
                try
                {
                    var id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, trackerHandle);
                    if (id != ObjectId.Null)
                    {
                        var br = mTrans.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        if (br != null && Panels.PanelEnumerator.TryEnumeratePanels(
                                br,
                                mTrans,
                                mPanelDefinitionCache,
                                out var enumerated))
                        {
                            foreach (var panelRefValue in enumerated.Panels)
                            {
                                // If a sub-index appears twice, the first panel enumerated keeps
                                // it.
                                if (!resolved.ContainsKey(panelRefValue.SubIndex))
                                    resolved.Add(panelRefValue.SubIndex, panelRefValue);
                            }
                        }
                    }
                }
                catch
                {
                    // After any failure during enumeration the map is emptied and still cached, so
                    // this tracker resolves nothing for the rest of the instance's life.
                    resolved.Clear();
                }

                mPanelRefCache[trackerHandle] = resolved;
            }

            return resolved.TryGetValue(subIndex, out panelRef);
        }

        /// <summary>
        /// Rebuilds mPanelArray, mSequenceDictionary and mPanelArrayExtents from mMatrixJsonInput.
        /// It also empties mAddedObjectIdList, so the next draw pass will not erase entities drawn
        /// before this read. The grid width comes from the first row; a row of any other length
        /// throws, which stops reading at that row but keeps the rows already filled. A failure
        /// inside one cell is reported and leaves that cell null.
        /// </summary>
        public void ReadMatrix(string installationDesign)
        {
            try
            {
                mSequenceDictionary = new Dictionary<int, Panel>();
                mAddedObjectIdList = new List<ObjectId>();
                if (mMatrixGen.mMatrixJsonInput != null && mMatrixGen.mMatrixJsonInput.Rows.Count > 0)
                {
                    // The transaction is stored in mTrans so the tracker lookup in
                    // TryApplyStoredPanelGeometry can use it during the loop. The loop only reads
                    // entities, and the transaction is disposed without a commit.
                    mTrans = mDb.TransactionManager.StartTransaction();
                    using (mTrans)
                    {
                        mPanelArrayExtents = new Extents3d();
                        try
                        {
                            var rowCount = mMatrixGen.mMatrixJsonInput.Rows.Count;
                            var colCount = mMatrixGen.mMatrixJsonInput.Rows.First().Panels.Count();
                            mPanelArray = new Panel[rowCount, colCount];
                            for (int i = 0; i < rowCount; i++)
                            {
                                var panelListRecord = mMatrixGen.mMatrixJsonInput.Rows[i].Panels;
                                if (panelListRecord.Count != colCount)
                                    throw new Exception("Panel count mismatch");
                                for (int j = 0; j < colCount; j++)
                                {
                                    try
                                    {
                                        var panel = new Panel(mPanelDef);
                                        var panelRecord = panelListRecord[j];
                                        var panelHandle = panelRecord.Id;

                                        panel.mCode = panelRecord.Code;
                                        panel.mSeq = panelRecord.Seq;
                                        panel.mRowIndex = i;
                                        panel.mColIndex = j;
                                        panel.mInverterId = panelRecord.InverterId;
                                        panel.mStringInputNumber = panelRecord.StringInputNumber;
                                        // For panels that come from an array, the rectangle is
                                        // looked up by the raw record id, and these panels add
                                        // nothing to mPanelArrayExtents.
                                        if (mPanelDef != null && mPanelDef.mIsFromArray)
                                        {
                                            if (mMatrixGen.mRectangleDictionary.ContainsKey(panelHandle))
                                            {
                                                var rectangle = mMatrixGen.mRectangleDictionary[panelHandle];
                                                panel.SetRectangle(rectangle, installationDesign);
                                            }
                                        }
                                        else if (!string.IsNullOrEmpty(panelHandle))
                                        {
                                            var panelHandleTrimmed = panelHandle.Trim();
                                            if (LooksLikeAcadHandle(panelHandleTrimmed))
                                            {
                                                // The object is opened three times with different
                                                // casts, so one handle can be a block reference, a
                                                // lightweight polyline, or a 3D polyline converted
                                                // to 2D. A block reference takes precedence when the
                                                // handle is one.
                                                ObjectId objectId = HandleResolver.GetObjectIdFromHandle(mDb, panelHandleTrimmed);
                                                if (objectId != ObjectId.Null)
                                                {
                                                    var brDirect = mTrans.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                                    var polyDirect = mTrans.GetObject(objectId, OpenMode.ForRead) as Polyline;
                                                    Polyline3d poly3dDirect = mTrans.GetObject(objectId, OpenMode.ForRead) as Polyline3d;
                                                    if (poly3dDirect != null)
                                                        polyDirect = AcadCommandBaseCore.ConvertPolyline3dTo2d(mTrans, poly3dDirect);

                                                    if (brDirect != null)
                                                    {
                                                        panel.SetBlockReference(brDirect, mPanelDef);
                                                        // Only panels backed by drawing entities grow the
                                                        // extents; panels placed from stored geometry do
                                                        // not.
                                                        mPanelArrayExtents.AddExtents(brDirect.GeometricExtents);
                                                    }
                                                    else if (polyDirect != null)
                                                    {
                                                        PanelDef polyDef = AcadCommandBaseCore.PanelPolylineDefinition(mTrans, polyDirect, installationDesign);
                                                        if (polyDef != null)
                                                        {
                                                            panel.SetByPolyline(polyDirect, polyDef, installationDesign);
                                                            mPanelArrayExtents.AddExtents(polyDirect.GeometricExtents);
                                                        }
                                                    }
                                                }
                                                // When a valid-looking handle resolves to nothing
                                                // usable, stored or tracker geometry is tried as a
                                                // fallback.
                                                if (!panel.mHasEntity)
                                                    TryApplyStoredPanelGeometry(panel, panelRecord);
                                            }
                                            else
                                            {
                                                TryApplyStoredPanelGeometry(panel, panelRecord);
                                            }
                                        }
                                        mPanelArray[i, j] = panel;
                                        // A panel with sequence 0 stays in the grid but is never
                                        // drawn.
                                        if (panel.mSeq != 0)
                                        {
                                            if (!mSequenceDictionary.ContainsKey(panel.mSeq))
                                                mSequenceDictionary.Add(panel.mSeq, panel);
                                            else
                                                mEd.WriteMessage($"\nDuplicate SEQ: {panel.mSeq}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        mEd.WriteMessage($"\nException: " + ex.Message);
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            mEd.WriteMessage($"\nException reading json: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                
                mEd.WriteMessage($"\nException in Initialize: " + ex.Message);
            }
        }

        /// <summary>
        /// Same grid and index build as ReadMatrix, but from mMatrixJsonSolved, with an optional
        /// stored-geometry shortcut and with array rectangles looked up by the lower-cased trimmed
        /// id. It returns true when at least one sequenced panel was indexed, which can also happen
        /// when a later row failed.
        /// </summary>
        public bool ReadSolvedMatrix(string installationDesign)
        {
            try
            {
                var drawingPath = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGPREFIX");
                mSequenceDictionary = new Dictionary<int, Panel>();
                mAddedObjectIdList = new List<ObjectId>();
                if (mMatrixGen.mMatrixJsonSolved != null && mMatrixGen.mMatrixJsonSolved.Rows.Count > 0)
                {
                    mTrans = mDb.TransactionManager.StartTransaction();
                    using (mTrans)
                    {
                        mPanelArrayExtents = new Extents3d();
                        try
                        {
                            var rowCount = mMatrixGen.mMatrixJsonSolved.Rows.Count;
                            var colCount = mMatrixGen.mMatrixJsonSolved.Rows.First().Panels.Count();
                            mPanelArray = new Panel[rowCount, colCount];
                            for (int i = 0; i < rowCount; i++)
                            {
                                var panelListRecord = mMatrixGen.mMatrixJsonSolved.Rows[i].Panels;
                                if (panelListRecord.Count != colCount)
                                   throw new Exception("Panel count mismatch");
                                for (int j = 0; j < colCount; j++)
                                {
                                    try
                                    {

                                        var panel = new Panel(mPanelDef);
                                        var panelRecord = panelListRecord[j];
                                        var panelHandle = panelRecord.Id;

                                        panel.mCode = panelRecord.Code;
                                        panel.mSeq = panelRecord.Seq;
                                        panel.mRowIndex = i;
                                        panel.mColIndex = j;
                                        panel.mInverterId = panelRecord.InverterId;
                                        panel.mStringInputNumber = panelRecord.StringInputNumber;
                                        // When stored geometry is preferred and applies, no
                                        // drawing entity is opened. On this path a duplicate
                                        // sequence number is dropped without a message.
                                        if (mPreferStoredPanelGeometry && TryApplyStoredPanelGeometry(panel, panelRecord))
                                        {
                                            mPanelArray[i, j] = panel;
                                            if (panel.mSeq != 0 && !mSequenceDictionary.ContainsKey(panel.mSeq))
                                                mSequenceDictionary.Add(panel.mSeq, panel);
                                            continue;
                                        }
                                        if (!string.IsNullOrEmpty(panelHandle))
                                        {
                                            var panelHandleTrimmed = panelHandle.Trim();
                                            if(mMatrixGen.mPanelDef != null && mMatrixGen.mPanelDef.mIsFromArray)
                                            {
                                                // In this reader the rectangle dictionary is
                                                // searched with the lower-cased id.
                                                string panelHandleTrimmedLower = panelHandleTrimmed.ToLower();
                                                if (mMatrixGen.mRectangleDictionary.ContainsKey(panelHandleTrimmedLower))
                                                {
                                                    var rectangle = mMatrixGen.mRectangleDictionary[panelHandleTrimmedLower];
                                                    panel.SetRectangle(rectangle, installationDesign);
                                                }

                                            }
                                            else if (LooksLikeAcadHandle(panelHandleTrimmed))
                                            {
                                                ObjectId objectId = HandleResolver.GetObjectIdFromHandle(mDb, panelHandleTrimmed);
                                                if (objectId != ObjectId.Null)
                                                {
                                                    var br = mTrans.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                                    var poly = mTrans.GetObject(objectId, OpenMode.ForRead) as Polyline; ;
                                                    Polyline3d poly3d = mTrans.GetObject(objectId, OpenMode.ForRead) as Polyline3d;
                                                    if (poly3d != null)
                                                        poly = AcadCommandBaseCore.ConvertPolyline3dTo2d(mTrans, poly3d);
                                                    if (br != null)
                                                    {
                                                        panel.SetBlockReference(br, mPanelDef);
                                                        mPanelArrayExtents.AddExtents(br.GeometricExtents);
                                                    }
                                                    else
                                                    {
                                                        if (poly != null)
                                                        {
                                                            PanelDef panelDef = AcadCommandBaseCore.PanelPolylineDefinition(mTrans, poly, installationDesign);
                                                            if (panelDef != null)
                                                            {
                                                                panel.SetByPolyline(poly, panelDef, installationDesign);
                                                                mPanelArrayExtents.AddExtents(poly.GeometricExtents);
                                                            }
                                                        }
                                                    }
                                                }
                                                if (!panel.mHasEntity)
                                                    TryApplyStoredPanelGeometry(panel, panelRecord);
                                            }
                                            else
                                            {
                                                TryApplyStoredPanelGeometry(panel, panelRecord);
                                            }
                                        }
                                        mPanelArray[i, j] = panel;
                                        if(panel.mSeq != 0)
                                        {
                                            if (!mSequenceDictionary.ContainsKey(panel.mSeq))
                                                mSequenceDictionary.Add(panel.mSeq, panel);
                                            else
                                                mEd.WriteMessage($"\nDuplicate SEQ: {panel.mSeq}");
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        mEd.WriteMessage($"\nException: " + ex.Message);
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            mEd.WriteMessage($"\nException reading json: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                mEd.WriteMessage($"\nException in ReadJson: " + ex.Message);
            }
            return mSequenceDictionary.Count > 0;
        }

        /// <summary>
        /// Draws all strings after ReadMatrix has loaded panels.
        /// When skipRegen is true, the final regen is left to the caller.
        /// </summary>
        public void AddStrings(bool skipRegen = false)
        {
            LastPlacementFailure = null;
            try
            {
                // The inner pass always runs with skipRegen true, so it never regenerates the view
                // itself. Whether a regen follows is left to BulkScope, which receives !skipRegen.
                using (DrawingPerformanceOptimizer.BulkScope(mDoc, !skipRegen))
                {
                    AddStringsCore(skipRegen: true);
                }
            }
            catch (System.Exception ex) when (ReportFailuresToCaller)
            {
                // Because of the exception filter, an exception reaches the caller unless
                // ReportFailuresToCaller is set; when it is set, only the message is kept here.
                LastPlacementFailure = ex.Message;
            }
        }

        /// <summary>
        /// Order matters here. The block definitions are created and the previous pass's entities
        /// erased first, each in its own committed transaction that reassigns mTrans, and only then
        /// is the drawing transaction opened and placed in mTrans for the helpers. If drawing
        /// throws and ReportFailuresToCaller is set, the method returns before Commit, so disposal
        /// discards everything drawn in this pass. Otherwise a warning box is shown and whatever
        /// was drawn before the failure is committed.
        /// </summary>
        private void AddStringsCore(bool skipRegen = false)
        {
            LastPlacementFailure = null;
            if (mStringStartBlockDefId.IsNull)
            {
                mStringStartBlockDefId = CreateStartBlock();
            }
            if (mStringEndBlockDefId.IsNull)
            {
                mStringEndBlockDefId = CreateEndBlock();
            }
            if (mAddedObjectIdList != null && mAddedObjectIdList.Count > 0)
            {
                DeleteAddedEntities();
            }
            mAddedObjectIdList = new List<ObjectId>(); // Re-initialize after deletion so new entities can be added
            // Reset PDF string info index for fresh string generation
            mPdfStringInfoIndex = 0;
            mTrans = mDb.TransactionManager.StartTransaction();
            using (mTrans)
            {
                try
                {
                    var bt = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Model space is opened for write and kept in a field, because
                    // CreateStringAsPolyline and CreateOptimizerBlocks append to it.
                    mModelSpaceBlockTableRecord = mTrans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    // Values prepared by EnsureSharedResources are used when set; otherwise the
                    // layer is looked up or added with colour 7 and the Standard text style is
                    // looked up.
                    var layerId = !mPreInitLayerId.IsNull ? mPreInitLayerId : AcadCommandBase.GetLayer(mDb, mStringLayer, 7);
                    var textStyleId = !mPreInitTextStyleId.IsNull ? mPreInitTextStyleId : AcadCommandBase.GetTextStyle(mDb, "Standard");
                    if (!mPreInitRegAppDone)
                        AcadCommandBase.RegisterApp(mDb);
                    DrawAllSequencesCore(layerId, textStyleId);
                }
                catch (System.Exception ex)
                {
                    if (ReportFailuresToCaller)
                    {
                        LastPlacementFailure = ex.Message;
                        return;
                    }
                    System.Windows.Forms.MessageBox.Show($"Exception in StringPlacement: {ex.Message}", "String Designer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                mTrans.Commit();
            }
            if (!skipRegen)
            {
                mEd.Regen();
            }
        }

        /// <summary>
        /// Batch path: draws strings using caller-owned document, layers, and shared block
        /// definitions from <paramref name="session"/>. The session owns the transaction and model space.
        /// </summary>
        public void AddStringsToSession(BatchStringingSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            // Reuse pre-created StringStart block definition
            if (session.StartBlockId.IsNull)
            {
                // The first instance that draws into a session finds or creates each definition
                // and publishes it on the session. Later instances adopt the session's ids, so all
                // strings in the session share one definition of each block.
                if (mStringStartBlockDefId.IsNull)
                    mStringStartBlockDefId = CreateStartBlock();
                session.StartBlockId = mStringStartBlockDefId;
            }
            else
            {
                mStringStartBlockDefId = session.StartBlockId;
            }

            // Reuse pre-created StringEnd block definition
            if (session.EndBlockId.IsNull)
            {
                if (mStringEndBlockDefId.IsNull)
                    mStringEndBlockDefId = CreateEndBlock();
                session.EndBlockId = mStringEndBlockDefId;
            }
            else
            {
                mStringEndBlockDefId = session.EndBlockId;
            }

            if (mAddedObjectIdList != null && mAddedObjectIdList.Count > 0)
            {
                DeleteAddedEntities();
            }
            mAddedObjectIdList = new List<ObjectId>();
            mPdfStringInfoIndex = 0;

            // No transaction is started or committed here. The entities go into the session's
            // transaction and model space, and they persist only if the session commits.
            mTrans = session.Trans;
            mModelSpaceBlockTableRecord = session.ModelSpace;

            try
            {
                var layerId = session.GetOrAddLayer(mStringLayer, 7);
                var textStyleId = session.StandardTextStyleId;

                DrawAllSequencesCore(layerId, textStyleId);
            }
            catch (Exception ex)
            {
                // The failure is logged and sent to telemetry but not rethrown, so the caller gets
                // no exception.
                mEd.WriteMessage($"\nException in StringPlacement.AddStringsToSession: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "StringPlacement.AddStringsToSession");
            }
        }

        /// <summary>
        /// Walks sequence numbers from 1 up to the highest key, collecting drawable panels until
        /// the current string length is reached, then draws that string and its optimizers and
        /// moves on to the next length. A missing number is passed over without ending the string,
        /// so a string can bridge a gap. A number whose panel has no entity is reported and also
        /// skipped. Panels left over at the end form a shorter final string, which gets no
        /// optimizer blocks. Each string takes its inverter id and input number from its first
        /// panel.
        /// </summary>
        private void DrawAllSequencesCore(ObjectId layerId, ObjectId textStyleId)
        {
            List<Point2d> ptList = new List<Point2d>();
            List<string> panelHandleList = new List<string>();
            List<int> sequenceList = new List<int>();
            List<Point2d> optimizerList = new List<Point2d>();
            List<Panel> panelList = new List<Panel>();
            int counter = 1;
            // Get the highest sequence number in the dictionary (max possible panel count)
            int maxPanel = 0;
            foreach (var kvp in mSequenceDictionary)
            {
                if (kvp.Key > maxPanel)
                    maxPanel = kvp.Key;
            }
            int panelCount = mSequenceDictionary.Count;
            var mSequencesBefore = mSequences;
            // The message prints the first four entries of the original list.
            if (StringSequenceLengths.IsAmbiguous(mSequencesBefore, panelCount))
            {
                mEd.WriteMessage($"\n[StringPlacement] Sequence record [{mSequencesBefore[0]}, {mSequencesBefore[1]}, {mSequencesBefore[2]}, {mSequencesBefore[3]}] fits {panelCount} panels both ways; read as literal lengths.");
            }
            // Normalize may reinterpret the recorded list for this panel count. Its result
            // replaces mSequences and is consumed from the front below.
            mSequences = StringSequenceLengths.Normalize(mSequences, panelCount, out bool wasFlattened);
            if (wasFlattened)
            {
                mEd.WriteMessage($"\n[StringPlacement] Read sequence record [{mSequencesBefore[0]}, {mSequencesBefore[1]}, {mSequencesBefore[2]}, {mSequencesBefore[3]}] as {mSequences.Count} string(s) for {panelCount} panels.");
            }

            // An empty list, or a first entry of 0, falls back to strings of 6 panels.
            mNumPanelsInSequence = mSequences.FirstOrDefault();
            if (mNumPanelsInSequence == 0)
                mNumPanelsInSequence = 6;

            // The total is estimated before drawing. The callback is first called with (0, total),
            // then once after each string is drawn.
            int estimatedDrawnStrings = EstimateDrawnStringCount(maxPanel);
            int completedDrawnStrings = 0;
            DrawProgress?.Invoke(0, estimatedDrawnStrings);

            // Track MPPT context for current string
            int currentStringInverterId = -1;
            int currentStringInputNumber = 0;

            // Iterate through all sequence numbers from 1 to maxPanel
            for (int seqNum = 1; seqNum <= maxPanel; seqNum++)
            {
                if (mSequenceDictionary.ContainsKey(seqNum))
                {
                    Panel panel = mSequenceDictionary[seqNum];
                    if (panel != null && panel.mHasEntity)
                    {
                        ptList.Add(panel.mCentrePt);
                        panelHandleList.Add(panel.mHandle.ToUpper());
                        sequenceList.Add(panel.mSeq);
                        panelList.Add(panel);

                        // Capture MPPT context from first panel in string
                        if (ptList.Count == 1)
                        {
                            currentStringInverterId = panel.mInverterId;
                            currentStringInputNumber = panel.mStringInputNumber;

                        }

                        if (ptList.Count == mNumPanelsInSequence)
                        {
                            // A frequency of 0 or less draws no optimizers. A frequency of 1
                            // places one per panel, 2 places one per pair, and any larger n places
                            // one on every nth panel.
                            var optMethod = ObteVio.Properties.Settings.Default.OptimizationFrequency;
                            if (optMethod > 0)
                            {
                                // Get optimizer block size for offset calculation
                                var optimizerBlockName = ObteVio.Properties.Settings.Default.OptimizerBlock;
                                ObjectId optBlockDefId = ObjectId.Null;
                                // Half the larger side of the optimizer block's extents, then
                                // multiplied by the scale. Example: extents of 10 by 6 give 5, and
                                // at scale 0.2 that becomes 1.0.
                                double blockHalfSize = 0.0;
                                if (!string.IsNullOrEmpty(optimizerBlockName))
                                {
                                    var blockTable = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                                    if (DocumentResourceCache.TryGetLiveRecord(mTrans, blockTable, optimizerBlockName, out optBlockDefId))
                                    {
                                        // Calculate block size from geometry extents
                                        blockHalfSize = GetBlockHalfSize(optBlockDefId);
                                    }
                                }
                                // Apply scale factor
                                if (blockHalfSize > 0)
                                    blockHalfSize *= mOptimizerBlockScaleDU;
                                // When there is no block or its extents are empty, the estimate is
                                // half the scale, which is 0.1 at the default scale.
                                if (blockHalfSize <= 0)
                                    blockHalfSize = mOptimizerBlockScaleDU / 2.0; // Default estimate
                                
                                // The list is replaced for each full string. With a frequency of 0
                                // it stays as the empty list created at the start, so
                                // CreateOptimizerBlocks inserts nothing.
                                optimizerList = new List<Point2d>();
                                
                                // One optimizer per panel
                                if (optMethod == 1)
                                {
                                    // The direction of travel comes from the first two panel
                                    // centres; a string of one panel counts as going right.
                                    bool goingRight = panelList.Count >= 2 ? 
                                        panelList[1].mCentrePt.X > panelList[0].mCentrePt.X : true;
                                    
                                    // Each panel's optimizer position is passed to the next call,
                                    // so turns can stay on the same side as the previous
                                    // optimizer.
                                    Point2d? previousOptimizerPos = null;
                                    for (int i = 0; i < panelList.Count; i++)
                                    {
                                        Point2d? prevPanelCenter = i > 0 ? panelList[i - 1].mCentrePt : null;
                                        Point2d? nextPanelCenter = i < panelList.Count - 1 ? panelList[i + 1].mCentrePt : null;
                                        
                                        Point2d optimizerPos = GetOptimalOptimizerCorner(
                                            panelList[i], 
                                            prevPanelCenter, 
                                            nextPanelCenter,
                                            previousOptimizerPos,
                                            blockHalfSize,
                                            goingRight);
                                        
                                        optimizerList.Add(optimizerPos);
                                        previousOptimizerPos = optimizerPos;
                                    }
                                }
                                // One optimizer for every 2 panels
                                else if (optMethod == 2)
                                {
                                    Point2d? previousOptimizerPos = null;
                                    // Steps in pairs, (0,1), (2,3) and so on. With an odd count,
                                    // the last panel forms a pair with itself.
                                    for (int i = 0; i < panelList.Count; i += 2)
                                    {
                                        Point2d optimizerPos = GetOptimal2to1OptimizerPlacement(panelList, i, blockHalfSize, previousOptimizerPos);
                                        optimizerList.Add(optimizerPos);
                                        previousOptimizerPos = optimizerPos;
                                    }
                                }
                                // One optimizer every optMethod panels (consistent corners)
                                else
                                {
                                    bool goingRight = panelList.Count >= 2 ? 
                                        panelList[1].mCentrePt.X > panelList[0].mCentrePt.X : true;
                                    
                                    // Example: a frequency of 3 on an 8-panel string places
                                    // optimizers on panels 0, 3 and 6.
                                    for (int i = 0; i < panelList.Count; i += (int)optMethod)
                                    {
                                        var corners = GetPanelCorners(panelList[i]);
                                        var chosenCorner = GetConsistentCorner(corners, goingRight);
                                        
                                        // Offset outward toward panel center
                                        var vectorToCenter = panelList[i].mCentrePt - chosenCorner;
                                        Point2d optimizerPos = chosenCorner;
                                        if (vectorToCenter.Length > 0.001)
                                        {
                                            // Moves the block inward along the corner-to-centre
                                            // direction by halfSize times √2. On a square panel
                                            // this direction is diagonal, so a block of half size
                                            // 0.1 moves 0.1 on each axis and its corner meets the
                                            // panel corner.
                                            var offsetVector = vectorToCenter.GetNormal() * (blockHalfSize * Math.Sqrt(2));
                                            optimizerPos = chosenCorner + offsetVector;
                                        }
                                        optimizerList.Add(optimizerPos);
                                    }
                                }
                            }
                            // The polyline is drawn before the optimizers so that
                            // mLastStringHandle, which they record, refers to this string.
                            CreateStringAsPolyline(counter++, ptList, panelHandleList, layerId, textStyleId, currentStringInverterId, currentStringInputNumber);
                            completedDrawnStrings++;
                            DrawProgress?.Invoke(completedDrawnStrings, estimatedDrawnStrings);
                            if (!mSkipOptimizerBlocks)
                                CreateOptimizerBlocks(optimizerList, layerId);
                            ptList = new List<Point2d>();
                            panelHandleList = new List<string>();
                            sequenceList = new List<int>();
                            panelList = new List<Panel>();
                            currentStringInverterId = -1;
                            currentStringInputNumber = 0;

                            // Advance to next string length for mixed string lengths
                            if (mSequences.Count > 0)
                            {
                                // Consumes the length just used. If the next entry is 0 or the
                                // list is empty, the current length stays. Example: [4,3] draws 4,
                                // then 3, then keeps 3 for all later strings.
                                mSequences.RemoveAt(0);
                                int nextSeqLength = mSequences.FirstOrDefault();
                                if (nextSeqLength != 0)
                                {
                                    mNumPanelsInSequence = nextSeqLength;
                                }
                            }
                        }
                    }
                    else
                    {
                        mEd.WriteMessage($"\nNo panel found for Seq: {seqNum}");
                    }
                }
                // If panel doesn't exist for this sequence, skip it (it represents an open section)
            }
            // Leftover panels become a final, shorter string.
            if (ptList.Count > 0)
            {
                CreateStringAsPolyline(counter++, ptList, panelHandleList, layerId, textStyleId, currentStringInverterId, currentStringInputNumber);
                completedDrawnStrings++;
                DrawProgress?.Invoke(completedDrawnStrings, estimatedDrawnStrings);
            }
        }

        /// <summary>
        /// Replays the drawing loop's length logic without drawing, to size the progress total.
        /// Example: lengths [3,2] with panels at sequences 1 to 6 close strings after 3 and after 2
        /// more panels; the last panel then starts a partial string, giving 3 in total.
        /// </summary>
        int EstimateDrawnStringCount(int lastSequence)
        {
            int maxStringLength = mNumPanelsInSequence > 0 ? mNumPanelsInSequence : 6;
            var lengths = new Queue<int>((mSequences ?? new List<int>()).Where(length => length > 0));
            int currentStringLength = lengths.Count > 0 ? lengths.Dequeue() : maxStringLength;
            if (currentStringLength <= 0)
                currentStringLength = maxStringLength;

            int currentCount = 0;
            int drawnStrings = 0;
            for (int seqNum = 1; seqNum <= lastSequence; seqNum++)
            {
                // Skips exactly the same numbers as the drawing loop: missing ones, null panels
                // and panels without an entity.
                if (!mSequenceDictionary.TryGetValue(seqNum, out var panel) || panel == null || !panel.mHasEntity)
                    continue;

                currentCount++;
                if (currentCount == currentStringLength)
                {
                    drawnStrings++;
                    currentCount = 0;
                    if (lengths.Count > 0)
                    {
                        int next = lengths.Dequeue();
                        if (next > 0)
                            currentStringLength = next;
                    }
                }
            }

            if (currentCount > 0)
                drawnStrings++;

            // The result is at least 1, so the progress total is never zero.
            return Math.Max(1, drawnStrings);
        }

        /// <summary>
        /// Values written into the XData of untagged strings: tag "-", all numbers 0, letter 'x'
        /// and colour counter 7.
        /// </summary>
        void RemoveCircuitInfo()
        {
            mTag = "-";
            mStringNumber = 0;
            mInverterNumber = 0;
            mMpptLetter = 'x';
            mTerminalNumber = 0;
            mColorCtr = 7;
        }

        /// <summary>
        /// Set whether PDF override mode should be enabled for label generation.
        /// </summary>
        public void SetPdfOverrideMode(bool enabled)
        {
            mPdfOverrideMode = enabled;
        }

        /// <summary>
        /// Set the string input number for PDF override mode.
        /// </summary>
        public void SetPdfStringInputNumber(int inputNum)
        {
            mPdfStringInputNumber = inputNum;
        }

        /// <summary>
        /// Set the inverter number for PDF override mode.
        /// </summary>
        public void SetPdfInverterNumber(int invNum)
        {
            mPdfInverterNumber = invNum;
        }

        /// <summary>
        /// Set whether to use position letters (C/L/R) instead of lowercase letters.
        /// </summary>
        public void SetUsePositionLetters(bool usePosition)
        {
            mUsePositionLetters = usePosition;
        }

        /// <summary>
        /// A null argument clears the map. These ACI indexes are used only in PDF override mode and
        /// are consulted after true colours.
        /// </summary>
        public void SetInverterColors(Dictionary<int, int> colors)
        {
            mInverterColors = colors ?? new Dictionary<int, int>();
        }

        /// <summary>
        /// A null argument clears the map. In override mode a true colour for an inverter takes
        /// precedence over its ACI index.
        /// </summary>
        public void SetInverterTrueColors(Dictionary<int, Color> trueColors)
        {
            mInverterTrueColors = trueColors ?? new Dictionary<int, Color>();
        }

        /// <summary>
        /// Set the total strings on inverter for PDF override mode.
        /// </summary>
        public void SetTotalStringsOnInverter(int total)
        {
            mTotalStringsOnInverter = total;
        }

        /// <summary>
        /// Set the list of PDF string info for per-string inverter/input assignment.
        /// </summary>
        public void SetPdfStringInfoList(List<Test1.DrawingCommands.DataContext.PdfStringInfo> stringInfos, Dictionary<int, int> inverterCounts, bool usePositionLetters)
        {
            // The continuous-numbering setting is read at this moment; a later change to the
            // setting has no effect until this method is called again.
            mPdfStringInfoList = stringInfos ?? new List<Test1.DrawingCommands.DataContext.PdfStringInfo>();
            mPdfStringInfoIndex = 0;
            mInverterStringCounts = inverterCounts ?? new Dictionary<int, int>();
            mUsePositionLetters = usePositionLetters;
            mUseContinuousNumbering = ObteVio.Properties.Settings.Default.SolarEdgeContinuousNumbering;
        }

        /// <summary>
        /// Advance to the next string info and update the override values.
        /// </summary>
        private void AdvancePdfStringInfo()
        {
            // Consumes entries strictly in order, one for each string drawn without its own
            // inverter id. Once the list is used up, the previous override values are kept, so
            // later strings repeat the last entry's label.
            if (mPdfOverrideMode && mPdfStringInfoList.Count > 0 && mPdfStringInfoIndex < mPdfStringInfoList.Count)
            {
                var info = mPdfStringInfoList[mPdfStringInfoIndex];
                mPdfInverterNumber = info.InverterId;
                mPdfStringInputNumber = info.StringInputNumber;
                mPdfContinuousNumber = info.ContinuousNumber;
                // Look up total strings for this inverter
                if (mInverterStringCounts.TryGetValue(info.InverterId, out int total))
                {
                    mTotalStringsOnInverter = total;
                }
                else
                {
                    // A total of 0 turns off position letters for this string in
                    // GenerateTagLabelFromPdf.
                    mTotalStringsOnInverter = 0;
                }
                mPdfStringInfoIndex++;
            }
        }

        /// <summary>
        /// Find the PDF string info that contains the specified panel sequence number.
        /// </summary>
        private Test1.DrawingCommands.DataContext.PdfStringInfo FindPdfStringInfoForSeq(int panelSeq)
        {
            // Linear search; the first entry whose PanelSeqs contains the sequence wins.
            if (mPdfStringInfoList == null || mPdfStringInfoList.Count == 0)
                return null;

            foreach (var info in mPdfStringInfoList)
            {
                if (info.PanelSeqs != null && info.PanelSeqs.Contains(panelSeq))
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Set PDF string info from a panel sequence number (used when panels are sorted).
        /// </summary>
        private void SetPdfStringInfoFromSeq(int panelSeq)
        {
            // Unlike AdvancePdfStringInfo, this does not move the list index, and when nothing
            // matches it leaves the override values unchanged.
            var info = FindPdfStringInfoForSeq(panelSeq);
            if (info != null)
            {
                mPdfInverterNumber = info.InverterId;
                mPdfStringInputNumber = info.StringInputNumber;
                mPdfContinuousNumber = info.ContinuousNumber;
                if (mInverterStringCounts.TryGetValue(info.InverterId, out int total))
                {
                    mTotalStringsOnInverter = total;
                }
                else
                {
                    mTotalStringsOnInverter = 0;
                }
            }
        }

        /// <summary>
        /// Determine position letter for a string based on its position on the inverter.
        /// For N strings per inverter: divide into 3 equal parts.
        /// C = first third (inputs 1 to n/3)
        /// L = middle third (inputs n/3+1 to 2n/3)
        /// R = last third (inputs 2n/3+1 to n)
        /// Special case: when N < 3, use C for first, L for second, R for third.
        /// </summary>
        private char GetPositionLetter(int stringInputNumber, int totalStringsOnInverter)
        {
            // With fewer than 3 strings, input 1 is C, input 2 is L, and any other input is R.
            if (totalStringsOnInverter < 3)
            {
                if (stringInputNumber == 1) return 'C';
                if (stringInputNumber == 2) return 'L';
                return 'R';
            }

            // Example for 7 strings: base size 2 and remainder 1 give chunks of 3 and 2, so inputs
            // 1–3 are C, 4–5 are L and 6–7 are R.
            int baseSize = totalStringsOnInverter / 3;
            int remainder = totalStringsOnInverter % 3;

            // Distribute remainder: first chunk gets extra one if remainder >= 1, 
            // second chunk gets extra one if remainder >= 2
            int chunk1Size = baseSize + (remainder > 0 ? 1 : 0);
            int chunk2Size = baseSize + (remainder > 1 ? 1 : 0);

            if (stringInputNumber <= chunk1Size)
                return 'C';
            if (stringInputNumber <= chunk1Size + chunk2Size)
                return 'L';
            return 'R';
        }

        /// <summary>
        /// Generate tag label using PDF-specific override values.
        /// Falls back to GenerateNextTagLabel when mPdfOverrideMode is false.
        /// </summary>
        public string GenerateTagLabelFromPdf()
        {
            if (!mPdfOverrideMode)
                return GenerateNextTagLabel(mStringsOnInverter);

            // These writes make the XData built later by CreateStringResbuf carry the same
            // inverter and input numbers as the tag.
            mInverterNumber = mPdfInverterNumber;
            mStringNumber = mPdfStringInputNumber;

            // Continuous numbering override: emits "+{seq}" (no inverter suffix)
            if (mUseContinuousNumbering && mPdfContinuousNumber > 0)
                return $"+{mPdfContinuousNumber}";

            // Example: inverter 2, input 5 and 7 strings on the inverter give "+5/2L". On the
            // continuous-numbering path above, the letter is left unchanged from the previous
            // string.
            if (mUsePositionLetters && mTotalStringsOnInverter > 0)
            {
                // Use C/L/R position-based logic for SolarEdge string inverters
                mMpptLetter = GetPositionLetter(mPdfStringInputNumber, mTotalStringsOnInverter);
            }
            else
            {
                // Use lowercase a/b/c logic for regular string inverters
                mMpptLetter = 'a';
            }

            return $"+{mStringNumber}/{mInverterNumber}{mMpptLetter}";
        }

        /// <summary>
        /// Uses its own committed transaction and skips ids already erased. An exception ends the
        /// loop, but Commit still runs, so erasures made before the failure remain.
        /// </summary>
        private void DeleteAddedEntities()
        {
            mTrans = mDb.TransactionManager.StartTransaction();
            using (mTrans)
            {
                try
                {
                    foreach (var id in mAddedObjectIdList)
                    {
                        if (id.IsErased)
                            continue;
                        var dbObj = mTrans.GetObject(id, OpenMode.ForWrite);
                        if (dbObj != null)
                        {
                            dbObj.Erase();
                        }
                    }
                }
                catch
                {
                }
                mTrans.Commit();
            }
        }

        /// <summary>
        /// Maps a string's position on its inverter to an MPPT letter and a terminal number within
        /// that MPPT. Example with 2 strings per MPPT: position 5 lands in the third band, giving
        /// ctr 4, letter 'c' and terminal 1. A position above mMaxStringsPerInverter moves to the
        /// next inverter and colour, resets the inverter's string count to 1 and returns letter
        /// 'a'. A position beyond seven bands keeps 'a', and its terminal number is the position
        /// itself.
        /// </summary>
        public string GenerateNextTagLabel(int stringOnInverterNum)
        {
            mMpptLetter = 'a'; 
            if (stringOnInverterNum > mMaxStringsPerInverter)
            {
                mColorCtr++;
                mInverterNumber++;
                mStringsOnInverter = 1;
                mMpptLetter = 'a';
                mTerminalNumber = 1;
            }
            else
            {
                int ctr = 0;
                if (stringOnInverterNum <= mNumStringPerMppt)
                {
                    ctr = 0;
                    mMpptLetter = 'a';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 2)
                {
                    ctr = mNumStringPerMppt;
                    mMpptLetter = 'b';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 3)
                {
                    ctr = mNumStringPerMppt * 2;
                    mMpptLetter = 'c';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 4)
                {
                    ctr = mNumStringPerMppt * 3;
                    mMpptLetter = 'd';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 5)
                {
                    ctr = mNumStringPerMppt * 4;
                    mMpptLetter = 'e';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 6)
                {
                    ctr = mNumStringPerMppt * 5;
                    mMpptLetter = 'f';
                }
                else if (stringOnInverterNum <= mNumStringPerMppt * 7)
                {
                    ctr = mNumStringPerMppt * 6;
                    mMpptLetter = 'g';
                }
                mTerminalNumber = stringOnInverterNum - ctr;

            }
            return string.Format("+{0}/{1}{2}", mStringNumber, mInverterNumber, mMpptLetter);
        }


        /// <summary>
        /// Draws one string: a polyline through the panel centres in sequence order, the end
        /// markers and tag for the chosen label placement, and XData on the polyline naming the
        /// related entities and panel handles. With fewer than two points it draws nothing and
        /// leaves the counters untouched. The draw passes record every entity created here so the
        /// next pass erases it.
        /// </summary>
        private void CreateStringAsPolyline(int index, List<Point2d> pts, List<string> panelHandles, ObjectId layerId,
            ObjectId textStyleId, int inverterId = -1, int stringInputNumber = 0)
        {
            // Guard: Need at least 2 points to create a polyline
            if (pts.Count < 2)
            {
                mEd.WriteMessage($"\n[StringPlacement] Skipping CreateStringAsPolyline: pts.Count = {pts.Count} (< 2).");
                return;
            }

            // Counts strings on the current inverter. GenerateNextTagLabel reads this count and
            // CreateStringResbuf stores it.
            mStringsOnInverter++;

            // Generate tag label based on mode (PDF override vs standard sequential)
            if (mPdfOverrideMode)
            {
                // Inverter and string input numbers are resolved per-sequence before this call
                if (inverterId > 0)
                {
                    // An inverter id carried by the string's first panel takes precedence;
                    // otherwise the next PDF string entry is consumed.
                    mPdfInverterNumber = inverterId;
                    mPdfStringInputNumber = stringInputNumber;
                    if (mInverterStringCounts.TryGetValue(inverterId, out int total))
                        mTotalStringsOnInverter = total;
                    else
                        mTotalStringsOnInverter = 0;
                }
                else
                {
                    AdvancePdfStringInfo();
                }
                mTag = GenerateTagLabelFromPdf();
            }
            else
            {
                // Outside override mode, every string is tagged "-" and its circuit counters are
                // cleared.
                mTag = "-";
                RemoveCircuitInfo();
            }

            // Use custom inverter color if available, otherwise use default color
            int colorIndex = 254;
            Autodesk.AutoCAD.Colors.Color trueColorOverride = null;

            if (mPdfOverrideMode && mInverterTrueColors.TryGetValue(mPdfInverterNumber, out Color trueColor))
            {
                trueColorOverride = trueColor;
                if (mInverterColors.TryGetValue(mPdfInverterNumber, out int trueCi))
                    colorIndex = trueCi;
                mColorCtr = 0;
            }
            else if (mPdfOverrideMode && mInverterColors.TryGetValue(mPdfInverterNumber, out int customColor))
            {
                colorIndex = customColor;
                mColorCtr = ModuleVisualScale.StringColorPosition(customColor);
                if (mColorCtr < 0)
                    mColorCtr = 0;
            }

            var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            pl.SetDatabaseDefaults();
            if (trueColorOverride != null)
                pl.Color = trueColorOverride;
            else
                pl.ColorIndex = colorIndex;
            pl.LayerId = layerId;

            int ctr = 0;
            foreach (var pt in pts)
            {
                // Every vertex has bulge 0 and the same start and end width, so the string is a
                // straight, constant-width path.
                pl.AddVertexAt(ctr++, pt, 0, mStringWidth, mStringWidth);
            }
            pl.Closed = false;

            if (pl != null)
            {
                mModelSpaceBlockTableRecord.AppendEntity(pl);
                mTrans.AddNewlyCreatedDBObject(pl, true);
                mLastStringHandle = pl.Handle.ToString();
                mAddedObjectIdList.Add(pl.Id);
                mStringsWerePlaced = true;
                mStringPolylinesAppended++;

            }

            // In skeleton mode, two invisible points at the last and first vertices take the place
            // of the end blocks, and the XData references their handles.
            if (mDrawSkeletonOnly && !mPdfOverrideMode)
            {
                var p1 = new DBPoint(pts.Last().as3d());
                p1.SetDatabaseDefaults();
                p1.LayerId = layerId;
                p1.Visible = false; // Set to true to make it visible
                mModelSpaceBlockTableRecord.AppendEntity(p1);
                mTrans.AddNewlyCreatedDBObject(p1, true);
                mAddedObjectIdList.Add(p1.Id);

                var p2 = new DBPoint(pts.First().as3d());
                p2.SetDatabaseDefaults();
                p2.LayerId = layerId;
                p2.Visible = false; // Set to true to make it visible
                mModelSpaceBlockTableRecord.AppendEntity(p2);
                mTrans.AddNewlyCreatedDBObject(p2, true);
                mAddedObjectIdList.Add(p2.Id);

                CableXData cData = new CableXData(AppConstants.String, mTag, p1.Handle.ToString(), p2.Handle.ToString(), pl.Handle.ToString(), pts.Count.ToString(), panelHandles);
                if (cData.mValid)
                    pl.XData = cData.BuildResultBufferPanels();
                mStringNumber++;
            }
            else //draw end blocks
            {

                //string start
                var bor = new BlockReference(pts.Last().as3d(), mStringStartBlockDefId);
                // The StringStart dot is placed on the last point and scaled to 4 times the string
                // width. At the default width of 2 the scale is 8, so its unit circle of radius
                // 0.5 is drawn with a diameter of 8.
                bor.SetDatabaseDefaults();
                bor.ScaleFactors = new Scale3d(mStringWidth * 4, mStringWidth * 4, mStringWidth * 4);
                if (trueColorOverride != null)
                    bor.Color = trueColorOverride;
                else
                    bor.ColorIndex = colorIndex;
                bor.LayerId = layerId;
                mModelSpaceBlockTableRecord.AppendEntity(bor);
                mTrans.AddNewlyCreatedDBObject(bor, true);
                var startBlockHandle = bor.Handle.ToString();
                mAddedObjectIdList.Add(bor.Id);
                // string end
                // Get the row angle (in radians)
                double rowAngle = ReadableRowAngle(mMatrixGen.mRowAngle);

                // Check if using AlongSegment label placement
                bool useAlongSegment = Settings.Default.LabelPlacement == "AlongSegment";

                // Handle the endpoint and label based on label placement option
                string endBlockHandle;
                string mTagTextHandle;

                // Only the exact setting value "AlongSegment" selects this layout; any other value
                // gives the off-end layout.
                if (useAlongSegment)
                {
                    // create on start
                    var borStart = new BlockReference(pts.First().as3d(), mStringStartBlockDefId);
                    // A second StringStart dot is placed on the first point, and its handle is
                    // stored in the XData in the end-block position.
                    borStart.SetDatabaseDefaults();
                    borStart.ScaleFactors = new Scale3d(mStringWidth * 4, mStringWidth * 4, mStringWidth * 4);
                    if (trueColorOverride != null)
                        borStart.Color = trueColorOverride;
                    else
                        borStart.ColorIndex = colorIndex;
                    borStart.LayerId = layerId;
                    mModelSpaceBlockTableRecord.AppendEntity(borStart);
                    mTrans.AddNewlyCreatedDBObject(borStart, true);
                    mAddedObjectIdList.Add(borStart.Id);
                    // String end creation
                    endBlockHandle = borStart.Handle.ToString();

                    // Label at segment midpoint, rotated along the segment
                    double totalDistance = 0;
                    // Finds the point halfway along the polyline. Example: (0,0) to (4,0) to (4,3)
                    // has length 7 and half-length 3.5, which falls in the first segment at
                    // fraction 0.875, giving (3.5,0) at angle 0.
                    for (int i = 0; i < pts.Count - 1; i++)
                        totalDistance += pts[i].GetDistanceTo(pts[i + 1]);

                    double halfDistance = totalDistance / 2;
                    double accDistance = 0;
                    Point2d midPt = pts[0];
                    double segAngle = rowAngle;

                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        double segDist = pts[i].GetDistanceTo(pts[i + 1]);
                        if (accDistance + segDist >= halfDistance)
                        {
                            double frac = (halfDistance - accDistance) / segDist;
                            midPt = new Point2d(
                                pts[i].X + (pts[i + 1].X - pts[i].X) * frac,
                                pts[i].Y + (pts[i + 1].Y - pts[i].Y) * frac);
                            // A segment pointing left, at angle π, becomes 2π, which draws the
                            // same as 0 and keeps the text upright.
                            segAngle = Math.Atan2(pts[i + 1].Y - pts[i].Y, pts[i + 1].X - pts[i].X);
                            // Keep text readable — flip if pointing down
                            if (segAngle > Math.PI / 2 || segAngle < -Math.PI / 2)
                                segAngle += Math.PI;
                            break;
                        }
                        accDistance += segDist;
                    }

                    var mTextAlongSeg = new MText();
                    mTextAlongSeg.SetDatabaseDefaults();
                    mTextAlongSeg.LayerId = layerId;
                    mTextAlongSeg.Color = mTagColor;
                    if (!textStyleId.IsNull)
                        mTextAlongSeg.TextStyleId = textStyleId;
                    // Inline MText codes fix the font and character spacing of the tag regardless
                    // of the text style's font.
                    string tagTextAlongSeg = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + mTag + "}";
                    mTextAlongSeg.Contents = tagTextAlongSeg;
                    mTextAlongSeg.Attachment = AttachmentPoint.MiddleCenter;
                    mTextAlongSeg.Location = new Point3d(midPt.X, midPt.Y, 0);
                    mTextAlongSeg.Rotation = segAngle;
                    // The text height is half the end block height; a block height of 0.4 gives
                    // text 0.2 high.
                    mTextAlongSeg.TextHeight = mEndBlockHeight * 0.5;
                    mTextAlongSeg.BackgroundFill = true;
                    mTextAlongSeg.UseBackgroundColor = true;
                    // The XData is built before mStringNumber is incremented, so it records the
                    // number that appears in this tag.
                    mTextAlongSeg.XData = CreateStringResbuf();
                    mStringNumber++;
                    mModelSpaceBlockTableRecord.AppendEntity(mTextAlongSeg);
                    mTrans.AddNewlyCreatedDBObject(mTextAlongSeg, true);
                    mAddedObjectIdList.Add(mTextAlongSeg.Id);
                    mTagTextHandle = mTextAlongSeg.Handle.ToString();
                }
                else // OffEnd - original behavior
                {
                    // Create end block at first point
                    var borStart = new BlockReference(pts.First().as3d(), mStringEndBlockDefId);
                    // The end rectangle sits on the first point, unscaled because its definition
                    // is already built in drawing units, and rotated by the raw row angle. The tag
                    // is centred on the same point, rotated to the readable angle.
                    borStart.SetDatabaseDefaults();
                    borStart.ScaleFactors = new Scale3d(1, 1, 1);
                    if (trueColorOverride != null)
                        borStart.Color = trueColorOverride;
                    else
                        borStart.ColorIndex = colorIndex;
                    borStart.LayerId = layerId;
                    borStart.Rotation = mMatrixGen.mRowAngle;
                    mModelSpaceBlockTableRecord.AppendEntity(borStart);
                    mTrans.AddNewlyCreatedDBObject(borStart, true);
                    endBlockHandle = borStart.Handle.ToString();
                    mAddedObjectIdList.Add(borStart.Id);
                    // String end creation
                    // Create tag text at first point
                    var mText = new MText();
                    mText.SetDatabaseDefaults();
                    mText.LayerId = layerId;
                    mText.Color = mTagColor;
                    if (!textStyleId.IsNull)
                        mText.TextStyleId = textStyleId;
                    string tagText = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + mTag + "}";
                    mText.Contents = tagText;
                    mText.Attachment = AttachmentPoint.MiddleCenter;
                    mText.Location = pts.First().as3d();
                    mText.Rotation = rowAngle;
                    mText.TextHeight = mEndBlockHeight * 0.5;
                    mText.BackgroundFill = true;
                    mText.UseBackgroundColor = true;
                    mText.XData = CreateStringResbuf();
                    mStringNumber++;
                    mModelSpaceBlockTableRecord.AppendEntity(mText);
                    mTrans.AddNewlyCreatedDBObject(mText, true);
                    mTagTextHandle = mText.Handle.ToString();
                    mAddedObjectIdList.Add(mText.Id);
                }

                if (pl != null)
                {
                    // The polyline's XData ties together the start-block handle, the end-block
                    // handle, the tag handle, the panel count and the panel handles. It is written
                    // only when CableXData reports the record as valid.
                    var cData = new CableXData(AppConstants.String, mTag, startBlockHandle, endBlockHandle, mTagTextHandle, pts.Count.ToString(), panelHandles);
                    if (cData.mValid)
                        pl.XData = cData.BuildResultBufferPanels();
                }
            }

        }

        /// <summary>
        /// Builds the panel rectangle around the origin, rotates it by the panel angle (less π for
        /// Ground designs) and moves it to the centre. Example: a 2 by 1 panel at (10,5) with angle
        /// 0 in a non-Ground design gives (9,4.5), (11,4.5), (11,5.5), (9,5.5). With no panel
        /// definition, all four corners are the centre.
        /// </summary>
        Point2d[] GetPanelCorners(Panel panel)
        {
            Point2d[] corners = new Point2d[4];
            var panelDef = panel.mPanelDef ?? mPanelDef;
            if (panelDef == null)
            {
                // Fallback if no panel definition
                for (int i = 0; i < 4; i++)
                    corners[i] = panel.mCentrePt;
                return corners;
            }
            // The design defaults to "Ground" when there is no matrix generator, which also
            // triggers the π rotation below.
            string installationDesign = mMatrixGen?.mInstallationDesign ?? "Ground";
            double W = panelDef.ColumnDimension(installationDesign);
            double H = panelDef.RowDimension(installationDesign);
            double halfWidth = W / 2;
            double halfHeight = H / 2;
            Point2d topLeft = new Point2d(-halfWidth, -halfHeight);
            Point2d topRight = new Point2d(halfWidth, -halfHeight);
            Point2d bottomRight = new Point2d(halfWidth, halfHeight);
            Point2d bottomLeft = new Point2d(-halfWidth, halfHeight);
            double panelAngle = panel.mAngle;
            // Ground panels need 180° rotation
            if (installationDesign == "Ground")
                panelAngle -= Math.PI;
            var rot = Matrix2d.Rotation(panelAngle, Point2d.Origin);
            var translate = panel.mCentrePt - Point2d.Origin;
            corners[0] = topLeft.TransformBy(rot) + translate;
            corners[1] = topRight.TransformBy(rot) + translate;
            corners[2] = bottomRight.TransformBy(rot) + translate;
            corners[3] = bottomLeft.TransformBy(rot) + translate;
            return corners;
        }

        /// <summary>
        /// Determines the optimal corner on a panel to place an optimizer block.
        /// Priority: 
        /// 1. For direction changes, prioritize consistency with previous panel's optimizer
        /// 2. Otherwise, choose the upper corner facing the direction of travel
        /// </summary>
        Point2d GetOptimalOptimizerCorner(Panel panel, Point2d? previousPoint, Point2d? nextPoint, 
            Point2d? previousOptimizerPos, double halfSize, bool goingRight)
        {
            var corners = GetPanelCorners(panel);
            var panelCenter = panel.mCentrePt;
            Point2d chosenCorner;
            
            // Determine if this is a direction change
            bool isDirectionChange = false;
            bool firstPanel = (previousPoint == null);
            bool lastPanel = (nextPoint == null);
            
            if (previousPoint != null && nextPoint != null)
            {
                Vector2d prevToCurrent = panelCenter - previousPoint.Value;
                Vector2d currentToNext = nextPoint.Value - panelCenter;
                
                // Check if direction changed significantly (e.g., going down then up)
                isDirectionChange = IsDirectionChange(prevToCurrent, currentToNext);
            }
            
            // At a turn, or at either end of the string when an earlier optimizer exists, the
            // corner nearest that optimizer is chosen, so consecutive optimizers stay on the same
            // side. Otherwise the upper corner facing the direction of travel is used.
            if (isDirectionChange && previousOptimizerPos != null)
            {
                // For direction changes, find the corner closest to the previous optimizer
                var closestToPrevious = GetClosestCorner(corners, previousOptimizerPos.Value);
                chosenCorner = closestToPrevious;
            }
            else if (firstPanel && previousOptimizerPos != null)
            {
                // For the first panel, try to match the last optimizer position
                chosenCorner = GetClosestCorner(corners, previousOptimizerPos.Value);
            }
            else if (lastPanel && previousOptimizerPos != null)
            {
                // For the last panel, try to match the last optimizer position for symmetry
                chosenCorner = GetClosestCorner(corners, previousOptimizerPos.Value);
            }
            else
            {
                // Standard case: choose the upper corner facing the direction of travel
                chosenCorner = GetConsistentCorner(corners, goingRight);
            }
            
            // Calculate offset direction - move toward panel center
            Vector2d vectorToCenter = panelCenter - chosenCorner;
            Point2d optimizerPos = chosenCorner;
            
            // Corners within 0.001 of the centre, as in the no-definition fallback, get no offset.
            if (vectorToCenter.Length > 0.001)
            {
                // Move the optimizer block from the corner toward the panel center
                // Offset by diagonal amount: since block spans from -half to +half diagonally,
                // corner-to-center direction gives half size, diagonal needs *sqrt(2)
                Vector2d normalized = vectorToCenter.GetNormal();
                Vector2d offsetVector = normalized * (halfSize * Math.Sqrt(2));
                optimizerPos = chosenCorner + offsetVector;
            }
            
            return optimizerPos;
        }

        /// <summary>
        /// Reports a turn when the cosine between the incoming and outgoing unit directions is
        /// below 0.9, which is a bend of more than about 25.8 degrees. A straight run gives 1 and a
        /// right angle gives 0. A near-zero step reports no turn.
        /// </summary>
        bool IsDirectionChange(Vector2d inDir, Vector2d outDir)
        {
            // Normalize and check if direction has changed significantly
            if (inDir.Length < 0.001 || outDir.Length < 0.001)
                return false;
                
            Vector2d inNormalized = inDir.GetNormal();
            Vector2d outNormalized = outDir.GetNormal();
            
            // Compare the dot product of the unit directions against a threshold
            double dotProduct = inNormalized.DotProduct(outNormalized);
            return dotProduct < 0.9; // Allow small variations but detect real direction changes
        }

        /// <summary>
        /// Keeps the two corners with the highest Y, then takes the right one when travelling right
        /// and the left one otherwise. On an unrotated panel this is the top-right or top-left
        /// corner.
        /// </summary>
        Point2d GetConsistentCorner(Point2d[] corners, bool goingRight)
        {
            // Pick top two corners (by Y descending), then the one facing the direction
            var sortedByY = corners.OrderByDescending(c => c.Y).ToList();
            var topTwo = sortedByY.Take(2).ToList();
            
            if (goingRight)
            {
                // Choose the rightmost of the top two
                return topTwo.OrderByDescending(c => c.X).First();
            }
            else
            {
                // Choose the leftmost of the top two
                return topTwo.OrderBy(c => c.X).First();
            }
        }

        /// <summary>
        /// When two corners are equally close, the one earlier in corner order wins.
        /// </summary>
        Point2d GetClosestCorner(Point2d[] corners, Point2d target)
        {
            return corners.OrderBy(c => c.GetDistanceTo(target)).First();
        }

        /// <summary>
        /// Same selection as GetConsistentCorner, with the side passed in explicitly.
        /// </summary>
        Point2d GetUpperCorner(Point2d[] corners, bool right)
        {
            var sortedByY = corners.OrderByDescending(c => c.Y).ToList();
            var topTwo = sortedByY.Take(2).ToList();
            if (!right)
                return topTwo.OrderBy(c => c.X).First();
            else
                return topTwo.OrderByDescending(c => c.X).First();
        }

        /// <summary>
        /// For 2:1 optimizer configurations (one optimizer for 2 panels), place optimizer at the best
        /// upper corner of the pair, offset toward the owning panel's center.
        /// </summary>
        Point2d GetOptimal2to1OptimizerPlacement(List<Panel> panelList, int pairStartIndex, double halfSize, Point2d? previousOptimizerPos)
        {
            Panel panel1 = panelList[pairStartIndex];
            // A pair that starts at the last panel uses that panel twice, so all four candidates
            // come from it.
            Panel panel2 = (pairStartIndex + 1 < panelList.Count) ? panelList[pairStartIndex + 1] : panel1;

            // Get all corners for both panels
            var corners1 = GetPanelCorners(panel1);
            var corners2 = GetPanelCorners(panel2);

            // Get upper corners of both panels
            Point2d p1UpperLeft = GetUpperCorner(corners1, right: false);
            Point2d p1UpperRight = GetUpperCorner(corners1, right: true);
            Point2d p2UpperLeft = GetUpperCorner(corners2, right: false);
            Point2d p2UpperRight = GetUpperCorner(corners2, right: true);

            // Collect all candidate corners with their parent panels
            var candidates = new List<(Point2d corner, Panel parent)>
            {
                (p1UpperLeft, panel1),
                (p1UpperRight, panel1),
                (p2UpperLeft, panel2),
                (p2UpperRight, panel2)
            };

            (Point2d corner, Panel parent) chosenCandidate;

            // Check if panels are stacked (same X, different Y)
            bool panelsAreAdjacent = (Math.Abs(panel1.mCentrePt.X - panel2.mCentrePt.X) < 0.001) && 
                                     (Math.Abs(panel1.mCentrePt.Y - panel2.mCentrePt.Y) > 0.001);

            // Panels count as stacked only when their centres share X within 0.001 and differ in
            // Y. A stacked pair first prefers the corner nearest the previous optimizer, then the
            // corner nearest the next pair's first panel, then the corner nearest the pair's
            // midpoint.
            if (panelsAreAdjacent)
            {
                if (previousOptimizerPos != null)
                {
                    // Find closest corner to previous position
                    double minDist = double.MaxValue;
                    chosenCandidate = (p1UpperLeft, panel1);
                    foreach (var candidate in candidates)
                    {
                        double distToPrev = candidate.corner.GetDistanceTo(previousOptimizerPos.Value);
                        
                        if (distToPrev < minDist)
                        {
                            minDist = distToPrev;
                            chosenCandidate = candidate;
                        }
                    }
                }
                else if (pairStartIndex + 2 < panelList.Count)
                {
                    // For first pair: try to match next panel's position in the next pair
                    var nextPanelCenter = panelList[pairStartIndex + 2].mCentrePt;
                    double minDist = double.MaxValue;
                    chosenCandidate = (p1UpperLeft, panel1);
                    foreach (var candidate in candidates)
                    {
                        double distToNext = candidate.corner.GetDistanceTo(nextPanelCenter);
                        
                        if (distToNext < minDist)
                        {
                            minDist = distToNext;
                            chosenCandidate = candidate;
                        }
                    }
                }
                else
                {
                    // Last pair: choose corner closest to the midpoint between both panel centers
                    Point2d midpoint = new Point2d(
                        (panel1.mCentrePt.X + panel2.mCentrePt.X) / 2,
                        (panel1.mCentrePt.Y + panel2.mCentrePt.Y) / 2);
                    double minDist = double.MaxValue;
                    chosenCandidate = (p1UpperLeft, panel1);
                    foreach (var candidate in candidates)
                    {
                        double distToMidpoint = candidate.corner.GetDistanceTo(midpoint);
                        if (distToMidpoint < minDist)
                        {
                            minDist = distToMidpoint;
                            chosenCandidate = candidate;
                        }
                    }
                }
            }
            else
            {
                // Otherwise: find midpoint between panels and choose corner closest to it
                Point2d midpoint = new Point2d(
                    (panel1.mCentrePt.X + panel2.mCentrePt.X) / 2,
                    (panel1.mCentrePt.Y + panel2.mCentrePt.Y) / 2);

                double minDist = double.MaxValue;
                // Corners equally near the midpoint resolve to the first candidate in list order,
                // that is panel 1's upper left.
                chosenCandidate = (p1UpperLeft, panel1);
                foreach (var candidate in candidates)
                {
                    double distToMidpoint = candidate.corner.GetDistanceTo(midpoint);
                    if (distToMidpoint < minDist)
                    {
                        minDist = distToMidpoint;
                        chosenCandidate = candidate;
                    }
                }
            }

            Point2d chosenCorner = chosenCandidate.corner;

            // Calculate offset direction - move toward chosen panel center
            Vector2d vectorToCenter = chosenCandidate.parent.mCentrePt - chosenCorner;
            Point2d optimizerPos = chosenCorner;

            if (vectorToCenter.Length > 0.001)
            {
                // Move the optimizer block from the corner toward the parent panel center
                Vector2d normalized = vectorToCenter.GetNormal();
                Vector2d offsetVector = normalized * (halfSize * Math.Sqrt(2));
                optimizerPos = chosenCorner + offsetVector;
            }

            return optimizerPos;
        }

        /// <summary>
        /// Calculate the half-size of a block from its geometry extents.
        /// </summary>
        double GetBlockHalfSize(ObjectId blockDefId)
        {
            if (blockDefId == ObjectId.Null)
                return 0.0;
            
            try
            {
                var blockDef = mTrans.GetObject(blockDefId, OpenMode.ForRead) as BlockTableRecord;
                if (blockDef == null)
                    return 0.0;
                
                Extents3d? extents = null;
                
                // Calculate combined extents of all entities in the block
                foreach (ObjectId entityId in blockDef)
                {
                    // Extents are merged entity by entity; an entity whose extents throw is
                    // skipped without affecting the rest.
                    var entity = mTrans.GetObject(entityId, OpenMode.ForRead) as Entity;
                    if (entity != null)
                    {
                        try
                        {
                            if (extents == null)
                                extents = entity.GeometricExtents;
                            else
                            {
                                // Combine extents
                                var newExtents = new Extents3d(
                                    new Point3d(
                                        Math.Min(extents.Value.MinPoint.X, entity.GeometricExtents.MinPoint.X),
                                        Math.Min(extents.Value.MinPoint.Y, entity.GeometricExtents.MinPoint.Y),
                                        Math.Min(extents.Value.MinPoint.Z, entity.GeometricExtents.MinPoint.Z)),
                                    new Point3d(
                                        Math.Max(extents.Value.MaxPoint.X, entity.GeometricExtents.MaxPoint.X),
                                        Math.Max(extents.Value.MaxPoint.Y, entity.GeometricExtents.MaxPoint.Y),
                                        Math.Max(extents.Value.MaxPoint.Z, entity.GeometricExtents.MaxPoint.Z))
                                );
                                extents = newExtents;
                            }
                        }
                        catch
                        {
                            // Skip entities that don't have geometric extents
                        }
                    }
                }
                
                // Calculate half-size from extents
                if (extents != null)
                {
                    double dx = extents.Value.MaxPoint.X - extents.Value.MinPoint.X;
                    double dy = extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y;
                    // Half of the larger side: extents of 10 by 6 return 5. An empty block or any
                    // failure returns 0, which the caller replaces with a default.
                    return Math.Max(dx, dy) / 2.0;
                }
            }
            catch
            {
            }
            
            return 0.0;
        }

        /// <summary>
        /// Creates optimizer blocks at the specified positions and applies XData tags.
        /// Each optimizer is tagged with "OPTIMIZER_OF" and the handle of its string.
        /// </summary>
        void CreateOptimizerBlocks(List<Point2d> optimizerList, ObjectId layerId)
        {
            var optimizerBlockName = ObteVio.Properties.Settings.Default.OptimizerBlock;
            ObjectId blockDefId = ObjectId.Null;
            // Optimizers go on an "Optimizers" layer (colour 7), which is looked up or added,
            // separate from the string layer.
            var optLayerId = AcadCommandBase.GetLayer(mDb, "Optimizers", 7);
            
            if (!string.IsNullOrEmpty(optimizerBlockName))
            {
                var blockTable = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // If the named block is not in the drawing, it is cloned from the template file.
                // If that fails too, squares are drawn instead.
                if (!DocumentResourceCache.TryGetLiveRecord(mTrans, blockTable, optimizerBlockName, out blockDefId))
                {
                    // If block definition not found, try to import from template
                    blockDefId = ImportOptimizerBlockFromTemplate(optimizerBlockName);
                }
            }
            
            // The application name must be registered before XData under that name can be
            // attached, so it is added when missing.
            var rat = (RegAppTable)mTrans.GetObject(mDb.RegAppTableId, OpenMode.ForRead);
            if (!rat.Has("LEAF"))
            {
                rat.UpgradeOpen();
                var ratr = new RegAppTableRecord();
                ratr.Name = "LEAF";
                rat.Add(ratr);
                mTrans.AddNewlyCreatedDBObject(ratr, true);
            }
            
            foreach (var optPos in optimizerList)
            {
                if (blockDefId != ObjectId.Null)
                {
                    // Create block reference at optimizer position
                    var bor = new BlockReference(new Point3d(optPos.X, optPos.Y, 0), blockDefId);
                    bor.LayerId = optLayerId;
                    bor.ScaleFactors = new Scale3d(mOptimizerBlockScaleDU, mOptimizerBlockScaleDU, mOptimizerBlockScaleDU);
                    mModelSpaceBlockTableRecord.AppendEntity(bor);
                    mTrans.AddNewlyCreatedDBObject(bor, true);
                    
                    // Add XData to identify this optimizer's string
                    using (var rb = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "OPTIMIZER_OF"),
                        new TypedValue((int)DxfCode.ExtendedDataHandle, mLastStringHandle)
                    ))
                    {
                        bor.XData = rb;
                    }
                    
                    mAddedObjectIdList.Add(bor.Id);
                }
                else
                {
                    // Fallback: create polyline square if block not available
                    double halfSize = mOptimizerBlockScaleDU / 2.0;
                    // The fallback square has a side equal to the optimizer scale, 0.2 by default,
                    // centred on the optimizer position.
                    var pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(optPos.X - halfSize, optPos.Y - halfSize), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(optPos.X + halfSize, optPos.Y - halfSize), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(optPos.X + halfSize, optPos.Y + halfSize), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(optPos.X - halfSize, optPos.Y + halfSize), 0, 0, 0);
                    pl.Closed = true;
                    pl.LayerId = optLayerId;
                    pl.ColorIndex = 256; // By layer
                    
                    mModelSpaceBlockTableRecord.AppendEntity(pl);
                    mTrans.AddNewlyCreatedDBObject(pl, true);
                    
                    // Add XData to identify this optimizer's string
                    using (var rb = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "OPTIMIZER_OF"),
                        new TypedValue((int)DxfCode.ExtendedDataHandle, mLastStringHandle)
                    ))
                    {
                        pl.XData = rb;
                    }
                    
                    mAddedObjectIdList.Add(pl.Id);
                }
            }
        }

        /// <summary>
        /// Imports an optimizer block definition from the template file if it's not already in the drawing.
        /// </summary>
        ObjectId ImportOptimizerBlockFromTemplate(string blockName)
        {
            try
            {
                // Check for template file
                string templatePath = ObteVio.Properties.Settings.Default.OptimizerBlockTemplatePath;
                // Without a configured path, a fixed template file in the user's roaming
                // application-data folder is tried.
                if (string.IsNullOrEmpty(templatePath))
                {
                    string appData = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Branch", "OptimizerBlockTemplate.dwg");
                    templatePath = appData;
                }
                
                if (!System.IO.File.Exists(templatePath))
                {
                    return ObjectId.Null;
                }
                
                // Open template drawing in read mode
                using (var templateDb = new Database(false, true))
                {
                    // The template is opened read-only with sharing allowed, into a database that
                    // is disposed after use.
                    templateDb.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, null);
                    
                    // Find the block definition in template
                    ObjectIdCollection blocksToClone = new ObjectIdCollection();
                    using (var templateTrans = templateDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        var templateBt = templateTrans.GetObject(templateDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        if (templateBt.Has(blockName))
                        {
                            blocksToClone.Add(templateBt[blockName]);
                        }
                    }
                    
                    // Clone blocks to current drawing
                    if (blocksToClone.Count > 0)
                    {
                        IdMapping idMapping = new IdMapping();
                        // With DuplicateRecordCloning.Ignore, a definition of the same name
                        // already in the drawing is kept rather than replaced.
                        templateDb.WblockCloneObjects(blocksToClone, mDb.BlockTableId, idMapping,
                            DuplicateRecordCloning.Ignore, false);
                        
                        // Get the cloned block definition
                        var blockTable = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        if (DocumentResourceCache.TryGetLiveRecord(mTrans, blockTable, blockName, out var cloned))
                        {
                            return cloned;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - block import is optional
            }
            
            return ObjectId.Null;
        }

        /// <summary>
        /// Positional record read back by index: application name, MPPT count, strings per MPPT,
        /// string number, inverter number, MPPT letter, strings on the inverter, terminal number,
        /// colour counter. Each number is cast to a 16-bit value, so anything above 32767 wraps.
        /// </summary>
        public ResultBuffer CreateStringResbuf()
        {

            ResultBuffer rb = new ResultBuffer();
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mNumMppt));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mNumStringPerMppt));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mStringNumber));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mInverterNumber));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, mMpptLetter.ToString()));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mStringsOnInverter));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mTerminalNumber));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)mColorCtr));
            return rb;
        }

        /// <summary>
        /// Creates the start block, end block and tag text for an existing string polyline.
        /// Returns the three handles.
        /// </summary>
        public bool TryCreateStringAnnotations(
            Transaction tr,
            Polyline polyline,
            string formattedTagText,
            int endpointColorIndex,
            out string startBlockHandle,
            out string endBlockHandle,
            out string tagTextHandle)
        {
            startBlockHandle = "";
            endBlockHandle = "";
            tagTextHandle = "";
            if (tr == null || polyline == null || polyline.NumberOfVertices < 2)
                return false;

            // Works entirely in the caller's transaction and reuses definitions by name before
            // creating new ones. The tag text uses colour 7 and carries no XData, and the entities
            // made here are not added to mAddedObjectIdList.
            if (mStringStartBlockDefId.IsNull)
                mStringStartBlockDefId = GetBlockDefinitionId(tr, "StringStart");
            if (mStringStartBlockDefId.IsNull)
                mStringStartBlockDefId = CreateStartBlock(tr);

            if (mStringEndBlockDefId.IsNull)
            {
                // This name has to match the one CreateEndBlock builds, so a definition of the
                // same size is found rather than duplicated.
                string endBlockName = $"StringEnd_{mEndBlockWidth}X{mEndBlockHeight}_{mStringWidth}";
                mStringEndBlockDefId = GetBlockDefinitionId(tr, endBlockName);
            }
            if (mStringEndBlockDefId.IsNull)
                mStringEndBlockDefId = CreateEndBlock(tr);

            var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            var layerId = polyline.LayerId;
            var textStyleId = mPreInitTextStyleId;
            if (textStyleId.IsNull)
                textStyleId = GetTextStyleId(tr, "Standard");

            var startPt = polyline.GetPoint2dAt(0);
            // Same layout as the off-end mode: the dot goes on the last vertex, and the rectangle
            // and tag on the first.
            var startBor = new BlockReference(polyline.GetPoint2dAt(polyline.NumberOfVertices - 1).as3d(), mStringStartBlockDefId);
            startBor.SetDatabaseDefaults();
            startBor.ScaleFactors = new Scale3d(mStringWidth * 4, mStringWidth * 4, mStringWidth * 4);
            startBor.ColorIndex = endpointColorIndex;
            startBor.LayerId = layerId;
            modelSpace.AppendEntity(startBor);
            tr.AddNewlyCreatedDBObject(startBor, true);
            startBlockHandle = startBor.Handle.ToString();

            var endBor = new BlockReference(startPt.as3d(), mStringEndBlockDefId);
            endBor.SetDatabaseDefaults();
            endBor.ScaleFactors = new Scale3d(1, 1, 1);
            endBor.ColorIndex = endpointColorIndex;
            endBor.LayerId = layerId;
            endBor.Rotation = mMatrixGen?.mRowAngle ?? 0;
            modelSpace.AppendEntity(endBor);
            tr.AddNewlyCreatedDBObject(endBor, true);
            endBlockHandle = endBor.Handle.ToString();

            double rowAngle = ReadableRowAngle(mMatrixGen?.mRowAngle ?? 0);

            var mText = new MText();
            mText.SetDatabaseDefaults();
            mText.LayerId = layerId;
            mText.ColorIndex = 7;
            if (!textStyleId.IsNull)
                mText.TextStyleId = textStyleId;
            mText.Contents = formattedTagText ?? "";
            mText.Attachment = AttachmentPoint.MiddleCenter;
            mText.Location = startPt.as3d();
            mText.Rotation = rowAngle;
            mText.TextHeight = mEndBlockHeight * 0.5;
            mText.BackgroundFill = true;
            mText.UseBackgroundColor = true;
            modelSpace.AppendEntity(mText);
            tr.AddNewlyCreatedDBObject(mText, true);
            tagTextHandle = mText.Handle.ToString();
            return true;
        }

        ObjectId GetBlockDefinitionId(Transaction tr, string blockName)
        {
            if (tr == null || string.IsNullOrWhiteSpace(blockName))
                return ObjectId.Null;

            var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            // Returns ObjectId.Null when no live record of that name exists.
            return DocumentResourceCache.TryGetLiveRecord(tr, bt, blockName, out var blockDefId)
                ? blockDefId
                : ObjectId.Null;
        }

        ObjectId GetTextStyleId(Transaction tr, string styleName)
        {
            if (tr == null || string.IsNullOrWhiteSpace(styleName))
                return ObjectId.Null;

            var textStyles = tr.GetObject(mDb.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            return DocumentResourceCache.TryGetLiveRecord(tr, textStyles, styleName, out var textStyleId)
                ? textStyleId
                : ObjectId.Null;
        }

        /// <summary>
        /// Builds the "StringStart" definition in the caller's transaction: a circle of radius 0.5
        /// filled with a solid hatch, both ByBlock so each reference's colour shows. An existing
        /// live record is returned unchanged. The hatch is appended before it is made associative
        /// and given its loop, because association needs both objects in the database.
        /// </summary>
        ObjectId CreateStartBlock(Transaction tr)
        {
            if (tr == null)
                return ObjectId.Null;

            string startBlockName = "StringStart";
            var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null)
                return ObjectId.Null;
            if (DocumentResourceCache.TryGetLiveRecord(tr, bt, startBlockName, out var existingId))
                return existingId;

            bt.UpgradeOpen();
            var rDef = new BlockTableRecord();
            rDef.Name = startBlockName;
            var startBlockDefId = bt.Add(rDef);
            tr.AddNewlyCreatedDBObject(rDef, true);

            var c = new Circle(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), 0.5);
            c.Color = AcadCommandBase.mByBlockColor;
            rDef.AppendEntity(c);
            tr.AddNewlyCreatedDBObject(c, true);
            var idCol = new ObjectIdCollection();
            idCol.Add(c.Id);
            var hat = new Hatch();
            hat.Normal = new Vector3d(0, 0, 1);
            hat.Color = AcadCommandBase.mByBlockColor;
            hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            rDef.AppendEntity(hat);
            tr.AddNewlyCreatedDBObject(hat, true);
            hat.Associative = true;
            hat.AppendLoop(HatchLoopTypes.Default, idCol);
            return startBlockDefId;
        }

        /// <summary>
        /// The name encodes width, height and stroke; with the defaults it reads StringEnd_50X16_2,
        /// so each size combination gets its own definition. The rectangle is centred on the origin
        /// and drawn with stroke width mStringWidth.
        /// </summary>
        ObjectId CreateEndBlock(Transaction tr)
        {
            if (tr == null)
                return ObjectId.Null;

            string endBlockName = $"StringEnd_{mEndBlockWidth}X{mEndBlockHeight}_{mStringWidth}";
            var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null)
                return ObjectId.Null;
            if (DocumentResourceCache.TryGetLiveRecord(tr, bt, endBlockName, out var existingId))
                return existingId;

            bt.UpgradeOpen();
            var rDef = new BlockTableRecord();
            rDef.Name = endBlockName;
            var endBlockDefId = bt.Add(rDef);
            tr.AddNewlyCreatedDBObject(rDef, true);

            // Create rectangle shape around origin (0,0)
            var l = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            l.SetDatabaseDefaults();
            l.Color = AcadCommandBase.mByBlockColor;
            int ctr = 0;
            l.AddVertexAt(ctr++, new Point2d(-mEndBlockWidth / 2.0, -mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
            l.AddVertexAt(ctr++, new Point2d(-mEndBlockWidth / 2.0, mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
            l.AddVertexAt(ctr++, new Point2d(mEndBlockWidth / 2.0, mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
            l.AddVertexAt(ctr++, new Point2d(mEndBlockWidth / 2.0, -mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
            l.Closed = true;
            rDef.AppendEntity(l);
            tr.AddNewlyCreatedDBObject(l, true);
            return endBlockDefId;
        }
        
        /// <summary>
        /// Prepares the block definitions, layer, text style and application registration ahead of
        /// time, each in short transactions. AddStringsCore then reuses them instead of creating
        /// them inside its drawing pass.
        /// </summary>
        public void EnsureSharedResources()
        {
            if (mStringStartBlockDefId.IsNull)
                mStringStartBlockDefId = CreateStartBlock();
            if (mStringEndBlockDefId.IsNull)
                mStringEndBlockDefId = CreateEndBlock();
            if (mPreInitLayerId.IsNull)
                mPreInitLayerId = AcadCommandBase.GetLayer(mDb, mStringLayer, 7);
            if (mPreInitTextStyleId.IsNull)
                mPreInitTextStyleId = AcadCommandBase.GetTextStyle(mDb, "Standard");
            if (!mPreInitRegAppDone)
            {
                AcadCommandBase.RegisterApp(mDb);
                mPreInitRegAppDone = true;
            }
        }

        /// <summary>
        /// Same definition as the overload that takes a transaction, but built in its own committed
        /// transaction, which replaces mTrans.
        /// </summary>
        protected ObjectId CreateStartBlock()
        {
            string startBlockName = "StringStart";
            ObjectId startBlockDefId = ObjectId.Null;
            mTrans = mDb.TransactionManager.StartTransaction();
            using (mTrans)
            {
                var bt = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (!DocumentResourceCache.TryGetLiveRecord(mTrans, bt, startBlockName, out startBlockDefId))
                {
                    bt.UpgradeOpen();
                    var rDef = new BlockTableRecord();
                    rDef.Name = startBlockName;
                    startBlockDefId = bt.Add(rDef);
                    mTrans.AddNewlyCreatedDBObject(rDef, true);
                    Circle c = new Circle(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), 0.5);
                    c.Color = AcadCommandBase.mByBlockColor;
                    rDef.AppendEntity(c);
                    mTrans.AddNewlyCreatedDBObject(c, true);
                    ObjectIdCollection idCol = new ObjectIdCollection();
                    idCol.Add(c.Id);
                    Hatch hat = new Hatch();
                    hat.Normal = new Vector3d(0, 0, 1);
                    hat.Color = AcadCommandBase.mByBlockColor;
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    rDef.AppendEntity(hat);
                    mTrans.AddNewlyCreatedDBObject(hat, true);
                    hat.Associative = true;
                    hat.AppendLoop(HatchLoopTypes.Default, idCol);
                }
                mTrans.Commit();
            }
            return startBlockDefId;
        }

        /// <summary>
        /// Builds or finds the sized end rectangle in its own committed transaction, which replaces
        /// mTrans. The size fields are read at call time.
        /// </summary>
        protected ObjectId CreateEndBlock()
        {
            string endBlockName = $"StringEnd_{mEndBlockWidth}X{mEndBlockHeight}_{mStringWidth}";
            ObjectId endBlockId = ObjectId.Null;
            mTrans = mDb.TransactionManager.StartTransaction();
            using (mTrans)
            {
                var bt = mTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (!DocumentResourceCache.TryGetLiveRecord(mTrans, bt, endBlockName, out endBlockId))
                {
                    bt.UpgradeOpen();
                    var rDef = new BlockTableRecord();
                    rDef.Name = endBlockName;
                    endBlockId = bt.Add(rDef);
                    mTrans.AddNewlyCreatedDBObject(rDef, true);
                    // Create rectangle shape around origin (0,0)
                    var l = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                    l.SetDatabaseDefaults();
                    l.Color = AcadCommandBase.mByBlockColor;
                    int ctr = 0;
                    l.AddVertexAt(ctr++, new Point2d(-mEndBlockWidth / 2.0, -mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
                    l.AddVertexAt(ctr++, new Point2d(-mEndBlockWidth / 2.0, mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
                    l.AddVertexAt(ctr++, new Point2d(mEndBlockWidth / 2.0, mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
                    l.AddVertexAt(ctr++, new Point2d(mEndBlockWidth / 2.0, -mEndBlockHeight / 2.0), 0, mStringWidth, mStringWidth);
                    l.Closed = true;
                    if (l != null)
                    {
                        rDef.AppendEntity(l);
                        mTrans.AddNewlyCreatedDBObject(l, true);
                    }
                }
                mTrans.Commit();
            }
            return endBlockId;
        }

        /// <summary>
        /// Converts the default palette of ACI numbers into Color objects.
        /// </summary>
        protected static Autodesk.AutoCAD.Colors.Color[] buildColorArray()
        {
            var defaultColorFamily = ModuleVisualScale.DefaultStringColorFamily();

            return Array.ConvertAll(defaultColorFamily, value =>
                Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    (short)value));
        }

        /// <summary>
        /// Folds a row angle so the tag never reads upside down. For example, 3π/4 becomes −π/4,
        /// and an angle near 2π becomes 0.
        /// </summary>
        private static double ReadableRowAngle(double rowAngle)
        {
            // Angles within 0.001 of a full turn become 0. Angles above 3π/2 have a full turn
            // subtracted, so 5π/3 becomes −π/3. Negative angles and angles up to π/2 are returned
            // unchanged.
            if (rowAngle.vClose(2 * Math.PI, 0.001))
                return 0; // Normalize to 0 radians if the angle is effectively a full turn
            if (rowAngle > 3 * Math.PI / 2)
                return rowAngle - 2 * Math.PI;
            if (rowAngle > Math.PI / 2)
                return rowAngle - Math.PI;
            return rowAngle;
        }
    }
}
