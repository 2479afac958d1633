/*
 * Reads and writes cable and inverter-tag data stored as "LEAF" extended entity data on drawing
 * objects, and turns stored user settings into cable-sizing defaults or a refusal. CableXData and
 * TagXData each have a constructor that parses a ResultBuffer in a fixed slot order and a builder
 * that writes the same order back, so a read must follow the layout the builder wrote. Cable holds
 * a polyline with its circuit and derives an inverter number from the circuit text.
 * CableSizingStoredDefaults reads material and derating through a delegate and returns a
 * StoredDefaultsResult. The last four classes hold old and new string data and counts for moving
 * string assignments onto new strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    //Class of Cables
    public class Cable
    {
        /// <summary>
        /// Circuit, length, polyline id and handle are fixed at construction; only the inverter
        /// number, cable data, centroid and distance can change afterwards.
        /// </summary>
        public string mCircuit { get; }
        public int mInverterNumber { get; set; }
        public double mLength { get; }
        public ObjectId mPolylineObjectId { get; }
        public string mHandle { get; }
        //Object to store the current cable's data
        public CableData mCableData { get; set; }
        //Centroid of string is the cable to be assigned
        public Point2d Centroid { get; set; }
        //Distance between the cable and the inverter
        public double mDistanceToInvertor { get; set; }


        /// <summary>
        /// Both cableData and handle must be non-null, since the body reads cableData.mCircuit and
        /// calls ToUpper on handle with no checks.
        /// </summary>
        public Cable(ObjectId polylineId, string handle, CableData cableData, double length)
        {
            mPolylineObjectId = polylineId;
            // Stored in upper case, so any comparison against this handle must either use upper
            // case or ignore case.
            mHandle = handle.ToUpper();
            mCableData = cableData;
            mCircuit = cableData.mCircuit;
            // The standard parser signals a circuit it cannot read with -1, which switches to the
            // custom parser below.
            mInverterNumber = StringTag.GetInverterNumberFromCircuit(mCableData.mCircuit);
            mLength = length;
            // Fallback to users naming inverter convention
            if (mInverterNumber == -1)
            {
                // Runs only after a -1 result; whatever the custom parser returns is kept, even if
                // that is also -1.
                mInverterNumber = StringTag.GetInverterNumberFromCircuitCustom(mCableData.mCircuit);
            }
        }

    }

    //Xdata for Cables. Used for LEAF XDATA identification
    public class CableXData
    {
        //Circuit name
        public string mWhich;
        /// <summary>
        /// Taken from the third slot (index 2) of the buffer and written back there by both
        /// builders.
        /// </summary>
        public string mCircuit;

        //Reference cable locations
        public string mFromHandle;
        /// <summary>
        /// The from and to handles occupy slots 3 and 4 and are written as DXF handle values, not
        /// as strings.
        /// </summary>
        public string mToHandle;

        //Circuit Text Handle
        public string mCircuitTextHandle;

        // Number of panels
        public string mNumPanels;

        // Panel handles assigned to a string polyline
        public List<string> mPanelHandles;

        // Cable sizing material/size stored on the polyline
        public string mWireGauge;
        /// <summary>
        /// Run length, written as a real value right after the gauge; it stays zero when never set
        /// or when the stored value cannot be converted.
        /// </summary>
        public double mLengthFt;

        //Is xdata valid and is a cable
        public bool mValid;

        //Default Cable Constructor
        public CableXData(string which, string circuit, string fromHandle, string toHandle, string circuitTextHandle)
        {
            // Starts with panel count "NA", no panel handles and empty sizing, and is marked valid
            // without any checks on the arguments.
            mWhich = which;
            mCircuit = circuit;
            mFromHandle = fromHandle;
            mToHandle = toHandle;
            mCircuitTextHandle = circuitTextHandle;
            mNumPanels = "NA";
            mPanelHandles = new List<string>();
            mWireGauge = "";
            mLengthFt = 0.0;
            mValid = true;
        }

        //Cable Constructor with Number of Panels
        public CableXData(string which, string circuit, string fromHandle, string toHandle, string circuitTextHandle, string numPanels)
        {
            // Same as the first constructor, except that the panel count comes from the caller.
            mWhich = which;
            mCircuit = circuit;
            mFromHandle = fromHandle;
            mToHandle = toHandle;
            mCircuitTextHandle = circuitTextHandle;
            mNumPanels = numPanels;
            mPanelHandles = new List<string>();
            mWireGauge = "";
            mLengthFt = 0.0;
            mValid = true;
        }

        //Cable Constructor with panel handles
        public CableXData(string which, string circuit, string fromHandle, string toHandle, string circuitTextHandle, string numPanels, List<string> panelHandles)
        {
            mWhich = which;
            mCircuit = circuit;
            mFromHandle = fromHandle;
            mToHandle = toHandle;
            mCircuitTextHandle = circuitTextHandle;
            mNumPanels = numPanels;
            // A null list becomes an empty one, so mPanelHandles is never null here; a non-null
            // list is kept by reference, so later changes the caller makes to it show up here.
            mPanelHandles = panelHandles ?? new List<string>();
            mWireGauge = "";
            mLengthFt = 0.0;
            mValid = true;
        }

        //Constructor to build this object from Xdata
        public CableXData(ResultBuffer rb)
        {
            // Set before any checks so that a rejected buffer still leaves an empty list and zero
            // sizing; mValid stays false in that case.
            mPanelHandles = new List<string>();
            mWireGauge = "";
            mLengthFt = 0.0;
            //Build Cable Object
            if (rb != null)
            {
                // Expected layout: 0 app name, 1 kind, 2 circuit, 3 from handle, 4 to handle, then
                // optional 5 text handle, 6 panel count, panel-handle strings from 7, then gauge
                // and length.
                TypedValue[] values = rb.AsArray();

                //Check for correct Cable Xdata
                if (values.Length >= 5 &&
                    values[0].TypeCode == (short)DxfCode.ExtendedDataRegAppName &&
                    values[1].TypeCode == (short)DxfCode.ExtendedDataAsciiString &&
                    values[2].TypeCode == (short)DxfCode.ExtendedDataAsciiString &&
                    values[3].TypeCode == (short)DxfCode.ExtendedDataHandle &&
                    values[4].TypeCode == (short)DxfCode.ExtendedDataHandle)
                {
                    // Kind is read before it is checked; if it is not one of the four cable kinds,
                    // only mWhich is set and the object stays invalid.
                    mWhich = values[1].Value.ToString();
                    //Check if its a cable
                    if (mWhich == AppConstants.String || mWhich == AppConstants.HomeRunStart || mWhich == AppConstants.HomeRunEnd || mWhich == AppConstants.Feeder)
                    {
                        mCircuit = values[2].Value.ToString();

                        mFromHandle = values[3].Value.ToString();
                        mToHandle = values[4].Value.ToString();
                        // Defaults for the optional slots, kept when the buffer ends early or a
                        // slot has the wrong type code.
                        mCircuitTextHandle = "";
                        mNumPanels = "NA";

                        if (values.Length >= 6 && values[5].TypeCode == (short)DxfCode.ExtendedDataHandle)
                        {
                            mCircuitTextHandle = values[5].Value.ToString();
                        }

                        if (values.Length >= 7 && values[6].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                        {
                            mNumPanels = values[6].Value.ToString();
                        }

                        // Sizing data starts at slot 8 when slot 7 is absent or not a string;
                        // otherwise the index the decoder reports replaces this value.
                        int panelStart = 8;
                        if (values.Length >= 8 && values[7].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                        {
                            string panelHandlesCsv = ReadPanelHandlesCsv(values, 7, out panelStart);

                            // "NA" is the marker written for no handles, so both "NA" and an empty
                            // result leave the list empty; for example "1A2,1A3" becomes two
                            // entries.
                            if (!string.IsNullOrEmpty(panelHandlesCsv) && panelHandlesCsv != "NA")
                            {
                                mPanelHandles = panelHandlesCsv.Split(',').ToList();
                            }
                        }

                        // Sizing data (wire gauge + length)
                        if (values.Length > panelStart && values[panelStart].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                        {
                            // With the layout from BuildResultBuffer, slot 7 holds "NA"; if the
                            // decoder reports 8, the gauge comes from slot 8 and the length from
                            // 9. A gauge written as "NA" reads back as "NA", not as empty.
                            mWireGauge = values[panelStart].Value?.ToString() ?? "";
                        }
                        if (values.Length > panelStart + 1)
                        {
                            // The length slot is accepted whatever its type code; any conversion
                            // failure gives zero and does not reject the cable.
                            try { mLengthFt = Convert.ToDouble(values[panelStart + 1].Value); } catch { mLengthFt = 0.0; }
                        }

                        // Validity depends only on the first five slots and the kind; the optional
                        // slots never make a cable invalid.
                        mValid = true;
                    }
                }
            }
        }

        //Function to build XDATA from Cable Object
        public ResultBuffer BuildResultBuffer()
        {
            ResultBuffer rb = new ResultBuffer();

            // Slots 6 and 7 are written as "NA" whatever the panel count and handles hold, so a
            // buffer built here reads back with panel count "NA" and no panel handles.
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataRegAppName, "LEAF"));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mWhich));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mCircuit));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mFromHandle));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mToHandle));
            // Written with the handle type code, which is the only type the reader accepts for
            // slot 5.
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mCircuitTextHandle));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, "NA")); 
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, "NA"));
            AppendSizingData(rb);

            return rb;
        }

        // XDATA including panel count (used for string polylines)
        public ResultBuffer BuildResultBufferPanels()
        {
            ResultBuffer rb = new ResultBuffer();

            // The first six slots match BuildResultBuffer; only the panel count and the
            // panel-handle slots differ.
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataRegAppName, "LEAF"));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mWhich));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mCircuit));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mFromHandle));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mToHandle));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataHandle, mCircuitTextHandle));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mNumPanels));
            // A null or empty list is written as "NA", the same marker the reader treats as no
            // handles.
            string panelHandlesCsv = (mPanelHandles != null && mPanelHandles.Count > 0)
                ? string.Join(",", mPanelHandles)
                : "NA";

            // Handles go before the sizing data, so the reader looks for gauge and length at the
            // index the decoder returns after the handle slots.
            AppendPanelHandlesCsv(rb, panelHandlesCsv);
            AppendSizingData(rb);

            return rb;
        }

        //Store the cable's sizing result (material/size + run length)
        public void SetSizing(string wireGauge, double lengthFt)
        {
            // A null gauge is stored as empty, which AppendSizingData then writes as "NA".
            mWireGauge = wireGauge ?? "";
            mLengthFt = lengthFt;
        }

        private void AppendSizingData(ResultBuffer rb)
        {
            // A blank or whitespace gauge is written as "NA" so the slot always holds a string.
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, string.IsNullOrWhiteSpace(mWireGauge) ? "NA" : mWireGauge));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataReal, mLengthFt));
        }

        private static void AppendPanelHandlesCsv(ResultBuffer rb, string panelHandlesCsv)
        {
            // The encoder can return more than one string for one CSV; each is added as its own
            // string slot, in the order it is returned.
            foreach (string value in XDataStringChunker.EncodePanelHandlesCsv(panelHandlesCsv))
            {
                rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, value));
            }
        }

        private static string ReadPanelHandlesCsv(TypedValue[] values, int panelIndex, out int nextIndex)
        {
            // Set first so that the caller gets the slot after panelIndex even on the early return
            // below.
            nextIndex = panelIndex + 1;

            if (values == null || panelIndex < 0 || panelIndex >= values.Length)
            {
                return "";
            }

            // Builds a list the same length as values, with null for every non-string slot, so an
            // index into the list matches the same index in the buffer.
            List<string> strings = new List<string>(values.Length);
            for (int index = 0; index < values.Length; index++)
            {
                strings.Add(values[index].TypeCode == (short)DxfCode.ExtendedDataAsciiString
                    ? values[index].Value?.ToString() ?? ""
                    : null);
            }

            return XDataStringChunker.DecodePanelHandlesCsv(
                strings,
                panelIndex,
                out nextIndex);
        }
    }

    //Xdata for Inverter tags required to calculate the circuit. Used for LEAF XDATA identification
    public class TagXData
    {
        /// <summary>
        /// Every int field here is written as a 16-bit value, so each must stay within -32768 to
        /// 32767 to read back unchanged.
        /// </summary>
        public int mNumMppt;
        public int mNumStringPerMppt;
        public int mStringNumber;
        public int mInverterNumber;
        /// <summary>
        /// Starts as empty so that a rejected buffer still leaves a non-null letter.
        /// </summary>
        public string mMpptLetter = "";
        public int mStringsOnInverter;
        public int mTerminalNumber;
        public int mColorCtr;

        //Is xdata valid
        public bool mValid;

        //Default Constructor for tag xdata
        public TagXData(int numMppt, int numStringPerMppt, int stringNumber, int inverterNumber, string mpptLetter, int stringsOnInverter, int terminalNumber, int colorCtr)
        {
            // Marked valid without checking any argument.
            mNumMppt = numMppt;
            mNumStringPerMppt = numStringPerMppt;
            mStringNumber = stringNumber;
            mInverterNumber = inverterNumber;
            mMpptLetter = mpptLetter;
            mStringsOnInverter = stringsOnInverter;
            mTerminalNumber = terminalNumber;
            mColorCtr = colorCtr;
            mValid = true;
        }

        //Constructor to build this object from Xdata
        public TagXData(ResultBuffer rb)
        {
            //Build String Tag Object
            if (rb != null)
            {
                // All nine slots must have these exact types (app name, four ints, a string, three
                // ints) or every field keeps its default and mValid stays false.
                TypedValue[] values = rb.AsArray();

                //Check for correct Tag Xdata
                if (values.Length >= 9 &&
                    values[0].TypeCode == (short)DxfCode.ExtendedDataRegAppName &&
                    values[1].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[2].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[3].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[4].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[5].TypeCode == (short)DxfCode.ExtendedDataAsciiString &&
                    values[6].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[7].TypeCode == (short)DxfCode.ExtendedDataInteger16 &&
                    values[8].TypeCode == (short)DxfCode.ExtendedDataInteger16)
                {

                    // Each stored short is widened to int; the slot order here must match
                    // BuildResultBuffer.
                    mNumMppt = Convert.ToInt32(values[1].Value);
                    mNumStringPerMppt = Convert.ToInt32(values[2].Value);
                    mStringNumber = Convert.ToInt32(values[3].Value);
                    mInverterNumber = Convert.ToInt32(values[4].Value);
                    mMpptLetter = values[5].Value.ToString();
                    mStringsOnInverter = Convert.ToInt32(values[6].Value);
                    mTerminalNumber = Convert.ToInt32(values[7].Value);
                    mColorCtr = Convert.ToInt32(values[8].Value);

                    mValid = true;
                }
            }
        }

        //Function to build XDATA from Tag Object
        public ResultBuffer BuildResultBuffer()
        {
            ResultBuffer rb = new ResultBuffer();

            rb.Add(new TypedValue((short)DxfCode.ExtendedDataRegAppName, "LEAF"));
            // These casts truncate to 16 bits; the write order mirrors the reader's slot checks.
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mNumMppt));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mNumStringPerMppt));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mStringNumber));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mInverterNumber));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataAsciiString, mMpptLetter));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mStringsOnInverter));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mTerminalNumber));
            rb.Add(new TypedValue((short)DxfCode.ExtendedDataInteger16, (Int16)mColorCtr));

            return rb;
        }

    }

    // Resolves the project cable-sizing defaults from the stored material/derating. An empty
    // value keeps the built-in default; a non-empty value that is not one of the accepted
    // settings is a refusal, so sizing is skipped with a reason.
    internal sealed class StoredDefaultsResult
    {
        /// <summary>
        /// Null whenever Refusal is set, so a caller must check Refusal before using the defaults.
        /// </summary>
        public CableSizing.ProjectCableSizingDefaults Defaults;
        /// <summary>
        /// Null means sizing may go ahead; it can hold both the material reason and the derating
        /// reason, joined by a space.
        /// </summary>
        public string Refusal;
        /// <summary>
        /// "default" when the stored text is empty after trimming, otherwise "stored"; it is set
        /// even when the stored value is refused.
        /// </summary>
        public string MaterialSource;
        public string DeratingSource;
    }

    internal static class CableSizingStoredDefaults
    {
        // Sizing is refused when the Isc is unknown, the defaults are missing or they carry a refusal.
        internal static bool SizingRefused(string iscSource, StoredDefaultsResult storedDefaults)
        {
            // For example, a known Isc with defaults built from "Copper" and "0.8" is not refused,
            // but any Isc source of "unknown" is refused, whatever the defaults hold.
            return iscSource == "unknown" || storedDefaults == null || storedDefaults.Refusal != null;
        }

        // Works on already-read stored values.
        internal static StoredDefaultsResult FromStored(string storedMaterial, string storedDerating)
        {
            // Null and whitespace-only values both become empty, which means "keep the built-in
            // value".
            string material = (storedMaterial ?? string.Empty).Trim();
            string derating = (storedDerating ?? string.Empty).Trim();

            // Starts from the built-in defaults; only values that pass the checks below overwrite
            // them.
            CableSizing.ProjectCableSizingDefaults defaults =
                CableSizing.ProjectCableSizingDefaults.CreateDefault();

            var result = new StoredDefaultsResult
            {
                MaterialSource = material.Length == 0 ? "default" : "stored",
                DeratingSource = derating.Length == 0 ? "default" : "stored"
            };

            if (material.Length > 0)
            {
                // Matching ignores case and accepts both spellings of aluminium, so "copper" and
                // "ALUMINUM" both pass.
                if (string.Equals(material, "Copper", StringComparison.OrdinalIgnoreCase))
                {
                    defaults.ConductorMaterial = NecConductorMaterial.Copper;
                }
                else if (string.Equals(material, "Aluminium", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(material, "Aluminum", StringComparison.OrdinalIgnoreCase))
                {
                    defaults.ConductorMaterial = NecConductorMaterial.Aluminum;
                }
                else
                {
                    // The derating check below still runs, so one result can report both bad
                    // fields.
                    result.Refusal = "Cable sizing: the stored conductor material \"" + OneLine(material)
                        + "\" is not Copper or Aluminium, so no cable was sized. Set it in the Cable Sizing dialog.";
                }
            }

            if (derating.Length > 0)
            {
                double parsed;
                // Tries the invariant culture first, then the current one; "0,8" fails the first
                // parse and passes the second only where the comma is the decimal separator.
                // Values such as "1.5", "0" or "NaN" are refused.
                bool parsedOk =
                    (double.TryParse(derating, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed)
                     || double.TryParse(derating, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.CurrentCulture, out parsed))
                    && !double.IsNaN(parsed) && !double.IsInfinity(parsed) && parsed > 0.0 && parsed <= 1.0;

                if (parsedOk)
                {
                    // Accepted factors lie in (0, 1].
                    defaults.DeratingFactor = parsed;
                }
                else
                {
                    // Combined with any material refusal above, so a bad field must not drop the material reason.
                    string deratingReason = "Cable sizing: the stored derating factor \"" + OneLine(derating)
                        + "\" is not a number above 0 and at most 1, so no cable was sized. Set it in the Cable Sizing dialog.";
                    // For example, material "Brass" and derating "2" give the material sentence, a
                    // space, then the derating sentence.
                    result.Refusal = result.Refusal == null
                        ? deratingReason
                        : result.Refusal + " " + deratingReason;
                }
            }

            // Any refusal drops the whole defaults object, so a good material is not applied when
            // the derating is bad.
            result.Defaults = result.Refusal == null ? defaults : null;
            return result;
        }

        // Reads the stored user information. A failed read degrades to the built-in defaults rather than aborting.
        internal static StoredDefaultsResult Create()
        {
            // Passes the form's reader as the delegate, so the overload below can also run with
            // any other reader.
            return Create(Test1.CableSizingForm.retriveUserInformation);
        }

        internal static StoredDefaultsResult Create(Func<Test1.CableSizingForm.UserInformation> readStored)
        {
            // One failed read degrades to the built-in defaults without aborting.
            string storedMaterial = null;
            string storedDerating = null;
            try
            {
                // A null delegate or a null result leaves both values null, which FromStored turns
                // into the built-in defaults.
                var info = readStored != null ? readStored() : null;
                storedMaterial = info?.material;
                storedDerating = info?.deratingfactor;
            }
            catch
            {
                // Any exception from the reader is swallowed and treated as nothing stored, not as
                // a refusal.
                storedMaterial = null;
                storedDerating = null;
            }

            return FromStored(storedMaterial, storedDerating);
        }

        private static string OneLine(string text)
        {
            // Always called with trimmed, non-null text; replacing CR and LF keeps a refusal
            // message on one line.
            return text.Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    public class StringSnapshot
    {
        /// <summary>
        /// PanelHandles starts as an empty list; the other properties keep their type defaults
        /// until set.
        /// </summary>
        public string PolylineHandle { get; set; }
        public string Circuit { get; set; }
        public int InverterNumber { get; set; }
        /// <summary>
        /// A single character, while the xdata tag stores the letter as a string.
        /// </summary>
        public char MpptLetter { get; set; }
        public int ColorIndex { get; set; }
        public int PanelCount { get; set; }
        public List<string> PanelHandles { get; set; }

        public StringSnapshot()
        {
            PanelHandles = new List<string>();
        }
    }

    public class NewStringInfo
    {
        /// <summary>
        /// Panel handles start empty; PanelCount is set on its own and is not derived from the
        /// list.
        /// </summary>
        public int SeqId { get; set; }
        public List<string> PanelHandles { get; set; }
        public int PanelCount { get; set; }

        public NewStringInfo()
        {
            PanelHandles = new List<string>();
        }
    }
    
    public class TransferredStringInfo
    {
        public NewStringInfo NewString { get; set; }
        public StringSnapshot MatchedOldString { get; set; }
        /// <summary>
        /// A new string counts as unassigned exactly when no old string was matched to it.
        /// </summary>
        public bool Unassigned { get { return MatchedOldString == null; } }
        /// <summary>
        /// Without a match, the inverter number is 0, the MPPT letter 'a' and the color index 0;
        /// with one, each value comes from the matched snapshot.
        /// </summary>
        public int InverterNumber { get { return MatchedOldString != null ? MatchedOldString.InverterNumber : 0; } }
        public char MpptLetter { get { return MatchedOldString != null ? MatchedOldString.MpptLetter : 'a'; } }
        public int ColorIndex { get { return MatchedOldString != null ? MatchedOldString.ColorIndex : 0; } }
    }

    public class CableTransferSummary
    {
        /// <summary>
        /// Plain counters set by the caller; nothing here checks that mapped and unassigned add up
        /// to the new-string total.
        /// </summary>
        public int TotalOldStrings { get; set; }
        public int TotalNewStrings { get; set; }
        public int MappedStrings { get; set; }
        public int UnassignedStrings { get; set; }
        public int HomerunsCleared { get; set; }
    }
}
