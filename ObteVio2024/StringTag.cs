using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using ObteVio;
using ObteVio.Properties;
using String = ObteVio.PvStrings.String;

namespace ObteVio
{
    /// <summary>
    /// Holds one circuit tag read from the drawing. The inverter number is fixed at construction;
    /// only mString can change afterwards.
    /// </summary>
    public class StringTag
    {
        public ObjectId mTagObjectId { get; }
        public Point2d mLocation { get; }
        public double mRotation { get; }
        public string mText { get; }
        public string mHandle { get; }
        public int mInverter { get; }

        /// <summary>Inverter-type key parsed from the circuit text (default 'A').</summary>
        public char InverterTypeKey { get; }

        /// <summary>String number; a mutable field.</summary>
        public String mString;

        public StringTag(ObjectId id, string handle, Point2d location, double rotation, string txt, String s)
        {
            this.mTagObjectId = id;
            this.mLocation = location;
            this.mRotation = rotation;
            this.mHandle = handle;
            this.mText = txt;
            this.mString = s;
            this.InverterTypeKey = 'A';
            char ik;
            // When tagging information is configured, the default parse returns -1 without parsing
            // and leaves the key at 'A', so the custom parse below runs instead.
            this.mInverter = StringTag.GetInverterNumberFromCircuit(this.mText, out ik);
            this.InverterTypeKey = ik;
            // When the default parse yields nothing, the configured tagging layout is used.
            if (this.mInverter == -1)
            {
                // With no tagging information configured this also returns -1, so mInverter stays
                // -1 when both parses give nothing.
                this.mInverter = StringTag.GetInverterNumberFromCircuitCustom(this.mText);
            }
        }

        /// <summary>Inverter number from circuit text.
        /// Returns -1 on unparseable text.</summary>
        public static int GetInverterNumberFromCircuit(string circuitStr)
        {
            char dummy;
            return StringTag.GetInverterNumberFromCircuit(circuitStr, out dummy);
        }

        /// <summary>Inverter number + the parser's inverter-TYPE key (out). Returns -1
        /// when custom tagging information is configured.</summary>
        public static int GetInverterNumberFromCircuit(string circuitStr, out char typeKey)
        {
            // Set before the early return so callers always get a defined key, even on the -1
            // path.
            typeKey = 'A';
            // The default and custom parsers are mutually exclusive: exactly one of them is active
            // for a given setting.
            bool custom = Settings.Default.TaggingInformation != null;
            if (custom)
            {
                return -1;
            }
            return CircuitTagParser.Parse(circuitStr, out typeKey);
        }

        /// <summary>Inverter number read with the configured tagging information.
        /// Returns -1 when no tagging information is configured.</summary>
        public static int GetInverterNumberFromCircuitCustom(string circuitStr)
        {
            BranchSettings.TaggingInformation ti = Settings.Default.TaggingInformation;
            if (ti == null)
            {
                return -1;
            }
            // The two delimiters and three tag settings are passed straight through from the
            // configured layout.
            return StringTagParser.ParseCustom(circuitStr, ti.Delim1, ti.Delim2,
                ti.FirstTag, ti.SecondTag, ti.ThirdTag);
        }
    }
}
