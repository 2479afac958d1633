using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// Self-describing XData record written by LEAFGRADINGPAD under the RegApp name
    /// "LEAF_GRADING_PAD" on the grading-pad polyline: target elevation, embankment slope and
    /// mode, and cut/fill/net volume.
    /// </summary>
    public struct GradingPadXDataFields : IEquatable<GradingPadXDataFields>
    {
        /// <summary>Shape version of the record itself, independent of the RegApp name.</summary>
        public int SchemaVersion;

        /// <summary>Chosen target pad elevation, metres (internal; display conversion is the caller's).</summary>
        public double TargetElevM;

        /// <summary>Chosen embankment ramp ratio H (H per 1 V), 0 = vertical face.</summary>
        public double EmbankmentSlopeH;

        /// <summary>"uniform" (default, one reference toe) or "per_edge", always written explicitly.</summary>
        public string EmbankmentMode;

        /// <summary>Cut volume in m3. 0 when no terrain was present/readable.</summary>
        public double CutM3;

        /// <summary>Fill volume in m3. 0 when no terrain was present/readable.</summary>
        public double FillM3;

        /// <summary>Net volume in m3. 0 when no terrain was present/readable.</summary>
        public double NetM3;

        public bool Equals(GradingPadXDataFields other)
        {
            // The doubles are compared exactly, so values that differ by rounding after an
            // encode/decode round trip count as unequal.
            return SchemaVersion == other.SchemaVersion
                && TargetElevM == other.TargetElevM
                && EmbankmentSlopeH == other.EmbankmentSlopeH
                && EmbankmentMode == other.EmbankmentMode
                && CutM3 == other.CutM3
                && FillM3 == other.FillM3
                && NetM3 == other.NetM3;
        }

        public override bool Equals(object obj) => obj is GradingPadXDataFields other && Equals(other);
        /// <summary>
        /// This hashes the same seven fields that Equals compares, so equal records always hash
        /// alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(SchemaVersion, TargetElevM, EmbankmentSlopeH, EmbankmentMode, CutM3, FillM3, NetM3);
    }

}
