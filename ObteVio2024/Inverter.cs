using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using String = ObteVio.PvStrings.String;

namespace ObteVio
{
    /// <summary>
    /// One placed device block: an L1 inverter / combiner box (App.gInverterList) or an L2
    /// collector / central inverter (App.gL2CollectorList). The block carries a NUMBER attribute
    /// ("A3": type letter and number) and LEAF XData laid out as
    /// [app, "L2" or "", type letter, box input count (Int16), placement marker], the same layout
    /// FixedL2InverterMetadata.Write uses.
    /// </summary>
    public class Inverter
    {
        public int mNumber { get; set; }
        public ObjectId mId { get; set; }
        public string mHandle { get; set; }
        public Point2d mInsertPt { get; set; }
        /// <summary>Centre of the block's extents; the insertion point when it has none.</summary>
        public Point2d Centroid { get; set; }

        public bool IsL2 { get; set; }
        public char TypeKey { get; set; } = 'A';
        /// <summary>Inputs of the linked string/combiner box; 0 when none is linked.</summary>
        public int BoxInputCount { get; set; }
        /// <summary>Electrical zone the device serves; null until an assignment sets it.</summary>
        public string ElectricalZoneName { get; set; }

        /// <summary>Assigned string cables, homeruns and feeders, filled by FindConnectedCables.</summary>
        public List<Cable> mStrings { get; set; } = new List<Cable>();
        public List<Cable> mHomeRuns { get; set; } = new List<Cable>();
        public List<Cable> mFeederCables { get; set; } = new List<Cable>();
        public List<StringTag> mStringTags { get; set; } = new List<StringTag>();

        /// <summary>The text the NUMBER attribute shows, e.g. "A3".</summary>
        public string DisplayName => TypeKey.ToString() + mNumber.ToString(CultureInfo.InvariantCulture);

        private InverterTypeConfig mTypeConfig;
        private bool mTypeConfigResolved;

        /// <summary>The drawing's inverter-type configuration for this device's type letter.</summary>
        public InverterTypeConfig TypeConfig
        {
            get
            {
                if (!mTypeConfigResolved)
                {
                    mTypeConfigResolved = true;
                    try
                    {
                        var types = new DrawingProperties().Default?.InverterTypes;
                        if (types != null && types.TryGetValue(TypeKey, out InverterTypeConfig config))
                            mTypeConfig = config;
                    }
                    catch { }
                }
                return mTypeConfig;
            }
            set { mTypeConfig = value; mTypeConfigResolved = true; }
        }

        public static Inverter CreateFromBlockReference(Transaction tr, BlockReference br)
        {
            return CreateFromBlockReference(tr, br, null);
        }

        /// <summary>
        /// Builds the device for a block whose name is one of the configured device blocks, or
        /// whose LEAF XData marks it as an L2 unit (adopted blocks keep their own names). Returns
        /// null for any other block, and for a device block without a numbered NUMBER attribute.
        /// </summary>
        public static Inverter CreateFromBlockReference(Transaction tr, BlockReference br, IEnumerable<string> configuredInverterBlockNames)
        {
            if (tr == null || br == null || br.IsErased) return null;

            TypedValue[] xdata = null;
            using (ResultBuffer rb = br.GetXDataForApplication("LEAF"))
                xdata = rb?.AsArray();
            bool markedL2 = XDataString(xdata, 1) is string flag && string.Equals(flag, "L2", StringComparison.OrdinalIgnoreCase);

            if (!markedL2 && !IsRecognizedInverterBlockName(GetEffectiveBlockName(tr, br), configuredInverterBlockNames))
                return null;

            string numberText = null;
            foreach (ObjectId attId in br.AttributeCollection)
            {
                var att = tr.GetObject(attId, OpenMode.ForRead, false) as AttributeReference;
                if (att != null && string.Equals(att.Tag, "NUMBER", StringComparison.OrdinalIgnoreCase))
                {
                    numberText = att.TextString;
                    break;
                }
            }
            if (!TryParseDeviceNumber(numberText, out int number, out char numberTypeKey))
                return null;

            var inverter = new Inverter
            {
                mNumber = number,
                mId = br.ObjectId,
                mHandle = br.Handle.ToString().ToUpper(),
                mInsertPt = new Point2d(br.Position.X, br.Position.Y),
                IsL2 = markedL2,
                TypeKey = numberTypeKey != '\0' ? numberTypeKey : 'A'
            };
            // The XData type letter wins over the NUMBER prefix, as in the L2 adoption.
            string typeText = XDataString(xdata, 2);
            if (!string.IsNullOrWhiteSpace(typeText))
                inverter.TypeKey = char.ToUpperInvariant(typeText.Trim()[0]);
            if (xdata != null && xdata.Length > 3 && xdata[3].TypeCode == (short)DxfCode.ExtendedDataInteger16)
                inverter.BoxInputCount = Convert.ToInt32(xdata[3].Value, CultureInfo.InvariantCulture);

            inverter.Centroid = inverter.mInsertPt;
            try
            {
                Extents3d ext = br.GeometricExtents;
                inverter.Centroid = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0);
            }
            catch { }
            return inverter;
        }

        /// <summary>The device block names in use: the drawing's inverter block and the
        /// inverter / combiner blocks of the settings.</summary>
        public static IReadOnlyList<string> GetConfiguredInverterBlockNames()
        {
            var names = new List<string>();
            void Add(string name)
            {
                if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase))
                    names.Add(name.Trim());
            }
            try { Add(new DrawingProperties().Default?.InverterBlock); } catch { }
            try { Add(ObteVio.Properties.Settings.Default.InverterBlock); } catch { }
            try { Add(ObteVio.Properties.Settings.Default.CombinerBlock); } catch { }
            return names;
        }

        /// <summary>True when the name is one of the configured device blocks (trimmed, any case).
        /// Null names look the configured names up.</summary>
        internal static bool IsRecognizedInverterBlockName(string blockName, IEnumerable<string> configuredInverterBlockNames)
        {
            if (string.IsNullOrWhiteSpace(blockName)) return false;
            IEnumerable<string> names = configuredInverterBlockNames ?? GetConfiguredInverterBlockNames();
            string trimmed = blockName.Trim();
            return names.Any(n => n != null && string.Equals(n.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Writes the device XData. The caller registers the LEAF application first.</summary>
        public static void WriteInverterXData(Transaction tr, BlockReference br, bool isL2, char typeKey, int boxInputCount, string placementMarker)
        {
            if (br == null) return;
            if (!br.IsWriteEnabled) br.UpgradeOpen();
            br.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, isL2 ? "L2" : ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, (typeKey == '\0' ? 'A' : char.ToUpperInvariant(typeKey)).ToString()),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)Math.Max(0, Math.Min(short.MaxValue, boxInputCount))),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, placementMarker ?? ""));
        }

        /// <summary>Rewrites only the box input count of the device XData, keeping the L2 flag,
        /// type letter and marker (written fresh from the NUMBER attribute when the block has none).</summary>
        public static void UpdateBoxInputCount(Transaction tr, BlockReference br, int boxInputCount)
        {
            if (br == null) return;
            Inverter current = CreateFromBlockReference(tr, br, new[] { GetEffectiveBlockName(tr, br) });
            TypedValue[] xdata;
            using (ResultBuffer rb = br.GetXDataForApplication("LEAF"))
                xdata = rb?.AsArray();
            string marker = XDataString(xdata, 4);
            WriteInverterXData(tr, br, current?.IsL2 ?? false, current?.TypeKey ?? 'A', boxInputCount, marker);
        }

        /// <summary>
        /// Links the device to the drawing's cables: string cables whose circuit names this
        /// device's number, homeruns ending at this block, and feeders at either end. The cable
        /// dictionaries are rebuilt first unless the caller has just done so.
        /// </summary>
        public void FindConnectedCables(Database db, Transaction tr, bool refreshCableDictionaries = true)
        {
            if (refreshCableDictionaries)
                AcadCommandBase.GetCableAndCircuitDictionaries(db, tr);

            mStrings = new List<Cable>();
            mHomeRuns = new List<Cable>();
            mStringTags = new List<StringTag>();
            Dictionary<string, List<Cable>> cables = App.gCableDictionary;
            if (cables == null) return;

            // Strings belong to the L1 device with their number; an L2 unit holds strings itself
            // only when no L1 device has that number (strings wired straight to the L2).
            bool takesStrings = !IsL2 || !(App.gInverterList?.Any(i => i != null && !i.IsL2 && i.mNumber == mNumber) ?? false);
            if (takesStrings && cables.TryGetValue(AppConstants.String, out List<Cable> strings) && strings != null)
                mStrings.AddRange(strings.Where(c => c != null && c.mInverterNumber == mNumber));

            foreach (string kind in new[] { AppConstants.HomeRunStart, AppConstants.HomeRunEnd })
            {
                if (cables.TryGetValue(kind, out List<Cable> homeruns) && homeruns != null)
                    mHomeRuns.AddRange(homeruns.Where(c => c?.mCableData != null && c.mCableData.mToHandle == mHandle));
            }
            FindConnectedFeederCables(db, tr);

            foreach (Cable cable in mStrings)
            {
                string tagHandle = cable.mCableData?.mCircuitTextHandle;
                if (string.IsNullOrEmpty(tagHandle)) continue;
                try
                {
                    ObjectId tagId = AcadCommandBaseCore.GetObjectIdFromHandle(db, tagHandle);
                    if (tagId.IsNull || tagId.IsErased) continue;
                    if (tr.GetObject(tagId, OpenMode.ForRead, false) is MText tag)
                    {
                        var stringTag = new StringTag(tagId, tag.Handle.ToString().ToUpper(), new Point2d(tag.Location.X, tag.Location.Y),
                            tag.Rotation, tag.Text, String.FromCable(tr, cable));
                        if (stringTag.mInverter > 0) mStringTags.Add(stringTag);
                    }
                }
                catch { }
            }
        }

        /// <summary>Feeders (L1 to L2) that start or end at this block, from the cable dictionary.</summary>
        public void FindConnectedFeederCables(Database db, Transaction tr)
        {
            mFeederCables = new List<Cable>();
            if (App.gCableDictionary == null)
                AcadCommandBase.GetCableAndCircuitDictionaries(db, tr);
            if (App.gCableDictionary != null && App.gCableDictionary.TryGetValue(AppConstants.Feeder, out List<Cable> feeders) && feeders != null)
                mFeederCables.AddRange(feeders.Where(c => c?.mCableData != null
                    && (c.mCableData.mToHandle == mHandle || c.mCableData.mFromHandle == mHandle)));
        }

        /// <summary>
        /// The line through the device along which its strings run: the rotation of its string
        /// tags (the block's rotation when it has none), reaching App.gBigDistance either side.
        /// </summary>
        public LineSegment2d GetInverterStringAxis(Transaction tr)
        {
            Point2d origin = mInsertPt;
            double angle = 0.0;
            if (mStringTags != null && mStringTags.Count > 0)
            {
                angle = mStringTags[0].mRotation;
            }
            else if (tr != null && !mId.IsNull && tr.GetObject(mId, OpenMode.ForRead, false) is BlockReference br)
            {
                angle = br.Rotation;
                origin = new Point2d(br.Position.X, br.Position.Y);
            }
            Vector2d dir = new Vector2d(Math.Cos(angle), Math.Sin(angle)) * App.gBigDistance;
            return new LineSegment2d(origin - dir, origin + dir);
        }

        private static string GetEffectiveBlockName(Transaction tr, BlockReference br)
        {
            ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            return (tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord)?.Name ?? br.Name;
        }

        private static string XDataString(TypedValue[] values, int index)
        {
            if (values == null || index >= values.Length || values[index].TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                return null;
            return values[index].Value?.ToString();
        }

        /// <summary>"A3" gives type 'A' and number 3; text without digits is no number.</summary>
        private static bool TryParseDeviceNumber(string text, out int number, out char typeKey)
        {
            number = 0;
            typeKey = '\0';
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            if (char.IsLetter(t[0])) typeKey = char.ToUpperInvariant(t[0]);
            string digits = new string(t.Where(char.IsDigit).ToArray());
            return digits.Length > 0 && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }
    }
}
