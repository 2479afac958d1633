using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// AutoCAD-bound layer over the environment-neutral command core. It binds the core's I/O
    /// interfaces to the active document: messages go to its editor, prompts go through its
    /// editor, settings are the application settings and the design state is App's colour
    /// counter. It also holds the drawing-level helpers the command classes share (string and tag
    /// XData, the LEAF application name, equipment blocks and their masks, visual sizes).
    /// The chain is BranchCmd : AcadCommandBase : BranchCmdCore : AcadCommandBaseCore, so every
    /// command class sees the panel-group logic of BranchCmdCore through its base.
    /// </summary>
    public class AcadCommandBase : BranchCmdCore
    {
        /// <summary>XData application name of every string, homerun, feeder and tag record.</summary>
        public const string XDataAppName = "LEAF";

        /// <summary>Colour for entities inside a block that take the colour of the reference.</summary>
        public static readonly Color mByBlockColor = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        // ── Fields ───────────────────────────────────────────────────────────
        protected Document mDoc;
        protected IInteractiveSelector mInteractive;
        /// <summary>Model space opened for write by the caller's current transaction; AddPolyline appends to it.</summary>
        protected BlockTableRecord mModelSpace;
        /// <summary>Module scale in drawing units: the square root of the module's width times its length.</summary>
        protected double mModuleScaleDU;
        /// <summary>Module width and length in drawing units.</summary>
        protected (double Width, double Length) mModuleDimsDU;

        private DrawingProperties mDrawingPropertiesValue;

        /// <summary>
        /// The drawing's design properties. Setting it also rebinds the core's view of them, so
        /// both always read the same instance.
        /// </summary>
        protected DrawingProperties mDrawingProperties
        {
            get { return mDrawingPropertiesValue; }
            set
            {
                mDrawingPropertiesValue = value;
                mDrawingPropsCore = value;
            }
        }

        // ── Constructors ──────────────────────────────────────────────────────

        /// <summary>
        /// Binds to the document that is active now. Later tab switches do not change which
        /// drawing this command works on.
        /// </summary>
        public AcadCommandBase()
            : this(ActiveDocument())
        {
        }

        protected AcadCommandBase(Document doc)
            : base(doc.Database,
                   new EditorMessageWriter(doc.Editor),
                   new EditorUserPrompt(doc.Editor),
                   new PropertiesSettingsAdapter(),
                   new AppDesignStateAdapter(),
                   new DrawingProperties(doc))
        {
            mDoc = doc;
            mDrawingProperties = (DrawingProperties)mDrawingPropsCore;
            mInteractive = new EditorInteractiveSelector(doc.Editor);

            // A drawing whose module size cannot be resolved draws at scale 1.
            mModuleScaleDU = 1.0;
            mModuleDimsDU = (1.0, 1.0);
            try
            {
                mModuleDimsDU = ModuleScaleResolver.ResolveModuleDimensions(mDb);
                mModuleScaleDU = ModuleScaleResolver.ScaleFromDimensions(mModuleDimsDU);
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex, "AcadCommandBase.ResolveModuleScale");
            }
        }

        private static Document ActiveDocument()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("No drawing is open.");
            return doc;
        }

        // =====================================================================
        // Visual sizes
        // =====================================================================

        /// <summary>Size of a drawn element for this drawing's module scale.</summary>
        protected double VisualSize(ModuleVisualElement element)
        {
            return ModuleVisualScale.Size(mModuleScaleDU, element);
        }

        /// <summary>True when the drawing's installation design is Roof.</summary>
        protected bool IsRoofInstallation()
        {
            return string.Equals(mDrawingProperties?.Default?.InstallationDesign, AppConstants.Roof, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scale factor for a reference of an equipment block so that the symbol is as wide as the
        /// element's visual size. A positive drawing symbol-scale override is used as it is. A
        /// block whose width cannot be measured gets the visual size itself as the factor.
        /// </summary>
        protected double EquipmentSymbolScale(Transaction tr, ObjectId blockId, ModuleVisualElement element)
        {
            double overrideScale = mDrawingProperties?.Default?.SymbolBlockScaleOverride ?? 0.0;
            if (overrideScale > 0 && !double.IsInfinity(overrideScale)) return overrideScale;

            double target = VisualSize(element);
            BlockTableRecord btr = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
            Extents3d? extents = btr == null ? null : BlockDefinitionExtents(tr, btr);
            if (extents == null) return target;
            double width = Math.Max(extents.Value.MaxPoint.X - extents.Value.MinPoint.X, extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y);
            return width > 1e-9 ? target / width : target;
        }

        /// <summary>Extents of the entities of a block definition in its own frame, or null when none has extents.</summary>
        private static Extents3d? BlockDefinitionExtents(Transaction tr, BlockTableRecord btr)
        {
            Extents3d? result = null;
            foreach (ObjectId id in btr)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Attribute definitions are text whose size follows the block; masks follow the
                // block too. Neither sets the symbol's width.
                if (ent == null || ent is AttributeDefinition || ent is Wipeout) continue;
                Extents3d e;
                try { e = ent.GeometricExtents; }
                catch { continue; }
                if (result == null) result = e;
                else { Extents3d acc = result.Value; acc.AddExtents(e); result = acc; }
            }
            return result;
        }

        // =====================================================================
        // Drawing helpers
        // =====================================================================

        /// <summary>
        /// Adds a polyline of straight segments to mModelSpace (model space opened for write when
        /// no caller has opened it). Colour 256 is ByLayer. Callers set the width.
        /// </summary>
        protected Polyline AddPolyline(Transaction tr, List<Point2d> pts, ObjectId layId, int col, bool closed = false)
        {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults();
            pl.ColorIndex = col;
            pl.LayerId = layId;
            for (int i = 0; i < pts.Count; i++)
            {
                pl.AddVertexAt(i, pts[i], 0, 0, 0);
            }
            pl.Closed = closed;
            BlockTableRecord space = mModelSpace;
            if (space == null || space.IsErased)
            {
                space = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForWrite) as BlockTableRecord;
            }
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return pl;
        }

        /// <summary>
        /// Module power in watts: the Pmp setting, then the selected module's Pmax, then the
        /// active frame preset, then the given fallback.
        /// </summary>
        protected double ResolveProjectModulePowerWatts(double fallbackWatts)
        {
            try
            {
                double pmp = ObteVio.Properties.Settings.Default.Pmp;
                if (pmp > 0) return pmp;
            }
            catch { /* Falls through to the module catalog. */ }

            try
            {
                string selection = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(selection))
                {
                    var module = DBUtils.GetModuleFromDB(selection);
                    if (module != null && module.Pmax > 0) return module.Pmax;
                }
            }
            catch { /* Falls through to the preset. */ }

            try
            {
                FramePreset preset = new FramePresetStore().GetActive();
                if (preset != null && preset.ModulePowerWp > 0) return preset.ModulePowerWp;
            }
            catch { /* Falls through to the fallback. */ }

            return fallbackWatts;
        }

        /// <summary>
        /// Registers the LEAF application in the drawing, which XData needs before it is written
        /// on any entity. Runs in its own transaction.
        /// </summary>
        public static void RegisterApp(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
                if (!rat.Has(XDataAppName))
                {
                    rat.UpgradeOpen();
                    RegAppTableRecord record = new RegAppTableRecord { Name = XDataAppName };
                    rat.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                tr.Commit();
            }
        }

        /// <summary>Id of the named text style, created with the drawing's defaults when missing.</summary>
        public static ObjectId GetTextStyle(Database db, string styleName)
        {
            ObjectId styleId;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable tst = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                if (tst.Has(styleName))
                {
                    styleId = tst[styleName];
                }
                else
                {
                    tst.UpgradeOpen();
                    TextStyleTableRecord record = new TextStyleTableRecord { Name = styleName };
                    styleId = tst.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                tr.Commit();
            }
            return styleId;
        }

        /// <summary>
        /// Colour from its stored description: ByLayer (also for an empty description), ByBlock,
        /// an ACI number 1-255, an ACI colour name (red, yellow, green, cyan, blue, magenta,
        /// white) or "r,g,b". Anything else gives ByLayer.
        /// </summary>
        public static Color GetColorFromDescription(string description)
        {
            string text = (description ?? "").Trim();
            if (text.Length == 0 || text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
                return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                return Color.FromColorIndex(ColorMethod.ByBlock, 0);

            if (short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out short aci) && aci >= 1 && aci <= 255)
                return Color.FromColorIndex(ColorMethod.ByAci, aci);

            string[] names = { "red", "yellow", "green", "cyan", "blue", "magenta", "white" };
            int nameIndex = Array.FindIndex(names, n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
            if (nameIndex >= 0)
                return Color.FromColorIndex(ColorMethod.ByAci, (short)(nameIndex + 1));

            string[] parts = text.Split(',');
            if (parts.Length == 3 &&
                byte.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b))
                return Color.FromRgb(r, g, b);

            return Color.FromColorIndex(ColorMethod.ByLayer, 256);
        }

        // =====================================================================
        // Equipment blocks
        // =====================================================================

        /// <summary>
        /// Returns the named block definition, building it when the drawing lacks it: a closed
        /// square outline of the given size centred on the origin and a NUMBER attribute in its
        /// middle. Returns ObjectId.Null for a name that is not a valid block name or a size that
        /// is not positive.
        /// </summary>
        public static ObjectId CreateInverterBlock(Transaction tr, Database db, string blockName, double size)
        {
            if (string.IsNullOrWhiteSpace(blockName) || !(size > 0) || double.IsInfinity(size)) return ObjectId.Null;
            try { SymbolUtilityServices.ValidateSymbolName(blockName, false); }
            catch { return ObjectId.Null; }

            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt.Has(blockName)) return bt[blockName];

            BlockTableRecord btr = new BlockTableRecord { Name = blockName, Origin = Point3d.Origin };
            bt.UpgradeOpen();
            ObjectId blockId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            Polyline frame = new Polyline();
            frame.SetDatabaseDefaults(db);
            var corners = ModuleVisualScale.InverterMaskFrame(size);
            // The frame's last corner repeats the first; a closed polyline needs only the four.
            for (int i = 0; i < corners.Count - 1; i++)
            {
                frame.AddVertexAt(i, new Point2d(corners[i].X, corners[i].Y), 0, 0, 0);
            }
            frame.Closed = true;
            frame.ColorIndex = 0;
            btr.AppendEntity(frame);
            tr.AddNewlyCreatedDBObject(frame, true);

            AttributeDefinition number = new AttributeDefinition();
            number.SetDatabaseDefaults(db);
            number.Tag = "NUMBER";
            number.Prompt = "Number";
            number.TextString = "";
            number.Height = ModuleVisualScale.InverterLabelTextHeight(size);
            number.ColorIndex = 0;
            number.HorizontalMode = TextHorizontalMode.TextCenter;
            number.VerticalMode = TextVerticalMode.TextVerticalMid;
            number.Position = Point3d.Origin;
            number.AlignmentPoint = Point3d.Origin;
            btr.AppendEntity(number);
            tr.AddNewlyCreatedDBObject(number, true);

            return blockId;
        }

        /// <summary>
        /// Gives every equipment block definition (inverter and combiner blocks: "INVERTER",
        /// "COMBINER" and the configured names) a wipeout mask the size of its symbol, placed
        /// under the symbol, so homerun and feeder lines do not show through the symbols. Blocks
        /// that already hold a mask are left as they are.
        /// </summary>
        public static void EnsureEquipmentMasks(Database db)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddEquipmentName(names, "INVERTER");
            AddEquipmentName(names, "COMBINER");
            try
            {
                AddEquipmentName(names, ObteVio.Properties.Settings.Default.InverterBlock);
                AddEquipmentName(names, ObteVio.Properties.Settings.Default.CombinerBlock);
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackException(ex, "AcadCommandBase.EnsureEquipmentMasks.Settings");
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                foreach (string name in names)
                {
                    if (!bt.Has(name)) continue;
                    BlockTableRecord btr = tr.GetObject(bt[name], OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsLayout || btr.IsFromExternalReference) continue;

                    bool hasMask = false;
                    foreach (ObjectId id in btr)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is Wipeout) { hasMask = true; break; }
                    }
                    if (hasMask) continue;

                    Extents3d? extents = BlockDefinitionExtents(tr, btr);
                    if (extents == null) continue;
                    double width = Math.Max(extents.Value.MaxPoint.X - extents.Value.MinPoint.X, extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y);
                    if (!(width > 1e-9)) continue;
                    double cx = (extents.Value.MinPoint.X + extents.Value.MaxPoint.X) / 2.0;
                    double cy = (extents.Value.MinPoint.Y + extents.Value.MaxPoint.Y) / 2.0;

                    Point2dCollection frame = new Point2dCollection();
                    foreach (var corner in ModuleVisualScale.InverterMaskFrame(width))
                    {
                        frame.Add(new Point2d(cx + corner.X, cy + corner.Y));
                    }

                    Wipeout mask = new Wipeout();
                    mask.SetDatabaseDefaults(db);
                    mask.SetFrom(frame, Vector3d.ZAxis);
                    btr.UpgradeOpen();
                    ObjectId maskId = btr.AppendEntity(mask);
                    tr.AddNewlyCreatedDBObject(mask, true);

                    // The mask goes under the symbol's own lines and number.
                    DrawOrderTable drawOrder = tr.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                    drawOrder.MoveToBottom(new ObjectIdCollection { maskId });
                }
                tr.Commit();
            }
        }

        private static void AddEquipmentName(HashSet<string> names, string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
        }

        // =====================================================================
        // String, homerun and feeder cables (LEAF XData on polylines)
        // =====================================================================

        /// <summary>
        /// Cable data from an entity's LEAF XData, or null when the XData is not a cable record.
        /// The handle is the entity's own (the polyline's).
        /// </summary>
        protected static CableData GetCableData(string handle, ResultBuffer xdata)
        {
            if (string.IsNullOrEmpty(handle) || xdata == null) return null;
            CableXData x = new CableXData(xdata);
            if (!x.mValid) return null;
            return new CableData(x.mWhich, x.mCircuit ?? "", handle, x.mFromHandle ?? "", x.mToHandle ?? "", x.mCircuitTextHandle ?? "", x.mNumPanels ?? "NA")
            {
                mPanelHandles = x.mPanelHandles ?? new List<string>()
            };
        }

        /// <summary>
        /// Cable for a polyline carrying LEAF cable XData (string, homerun or feeder), or null for
        /// any other polyline. The length is the polyline's length now.
        /// </summary>
        protected static Cable CreateCableFromPolyline(Polyline polyline)
        {
            if (polyline == null) return null;
            string handle = polyline.Handle.ToString();
            CableData data = GetCableData(handle, polyline.GetXDataForApplication(XDataAppName));
            if (data == null) return null;
            return new Cable(polyline.ObjectId, handle, data, polyline.Length);
        }

        /// <summary>
        /// Rebuilds App.gCableDictionary (the cables of the drawing keyed by cable type: String,
        /// Start Homerun, End Homerun, Feeder) and App.gTagDictionary (the strings keyed by their
        /// inverter number) from the polylines in model space.
        /// </summary>
        public static void GetCableAndCircuitDictionaries(Database db, Transaction tr)
        {
            var cables = new Dictionary<string, List<Cable>>();
            var tags = new Dictionary<string, List<Cable>>();

            BlockTableRecord ms = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead) as BlockTableRecord;
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                Cable cable = CreateCableFromPolyline(pl);
                if (cable == null) continue;

                string type = cable.mCableData.mCableType;
                if (!cables.TryGetValue(type, out List<Cable> list))
                {
                    list = new List<Cable>();
                    cables.Add(type, list);
                }
                list.Add(cable);

                if (type == AppConstants.String)
                {
                    string key = cable.mInverterNumber.ToString(CultureInfo.InvariantCulture);
                    if (!tags.TryGetValue(key, out List<Cable> members))
                    {
                        members = new List<Cable>();
                        tags.Add(key, members);
                    }
                    members.Add(cable);
                }
            }

            App.gCableDictionary = cables;
            App.gTagDictionary = tags;
        }

        /// <summary>The valid string-tag XData records of all entities in model space.</summary>
        public static List<TagXData> GetAllTagXData(Database db, Transaction tr)
        {
            var result = new List<TagXData>();
            BlockTableRecord ms = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead) as BlockTableRecord;
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                ResultBuffer rb = obj?.GetXDataForApplication(XDataAppName);
                if (rb == null) continue;
                TagXData tag = new TagXData(rb);
                if (tag.mValid) result.Add(tag);
            }
            return result;
        }

        /// <summary>
        /// The string of the given type whose polyline, start block, end block or circuit text
        /// has this handle, from App.gCableDictionary; null when none matches.
        /// </summary>
        protected static Cable FindCableByHandle(string cableType, string handle)
        {
            if (App.gCableDictionary == null || string.IsNullOrEmpty(handle)) return null;
            if (!App.gCableDictionary.TryGetValue(cableType, out List<Cable> cables) || cables == null) return null;
            string h = handle.ToUpperInvariant();
            return cables.FirstOrDefault(c => c?.mCableData != null &&
                (c.mHandle == h || c.mCableData.mFromHandle == h || c.mCableData.mToHandle == h || c.mCableData.mCircuitTextHandle == h));
        }

        /// <summary>
        /// The strings of the drawing. With includeAllStrings (or demo, which cannot prompt) every
        /// string is taken; otherwise the user selects strings, and the All keyword takes every
        /// string. An inverter number keeps only that inverter's strings and needs no selection.
        /// A cancelled or empty selection gives an empty list.
        /// </summary>
        public List<Cable> GetStrings(bool includeAllStrings = false, int? inverterNumber = null, bool demo = false)
        {
            var result = new List<Cable>();
            IEnumerable<ObjectId> candidates;

            if (includeAllStrings || demo || inverterNumber.HasValue)
            {
                candidates = null;
            }
            else
            {
                var options = new SelectionPromptOptions { MessageForAdding = "\nSelect strings or [All]: " };
                options.Keywords.Add("All");
                var filter = new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") };
                SelectionResult selection = mPrompt.GetSelection(options, filter);
                if (selection.Status == PromptResultStatus.Keyword)
                    candidates = null;
                else if (selection.Status == PromptResultStatus.OK)
                    candidates = selection.ObjectIds;
                else
                    return result;
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                if (candidates == null)
                {
                    BlockTableRecord ms = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead) as BlockTableRecord;
                    candidates = ms.Cast<ObjectId>().ToList();
                }

                foreach (ObjectId id in candidates)
                {
                    if (id.IsNull || id.IsErased) continue;
                    Cable cable = CreateCableFromPolyline(tr.GetObject(id, OpenMode.ForRead) as Polyline);
                    if (cable == null || cable.mCableData.mCableType != AppConstants.String) continue;
                    if (inverterNumber.HasValue && cable.mInverterNumber != inverterNumber.Value) continue;
                    result.Add(cable);
                }
                tr.Commit();
            }
            return result;
        }
    }
}
