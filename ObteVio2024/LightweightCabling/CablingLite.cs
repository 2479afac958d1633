/*
 * Declares the settings, inputs and outputs of a lightweight cabling run as plain mutable classes
 * with defaults: options, strings with two end points, existing inverters, rack X extents, and
 * result lists for combiners, inverters, paths, warnings and findings. The only logic is the SKU
 * lookup on the options, and no code here fills or reads the other members.
 */
using System.Collections.Generic;
using ObteVio.CombinerPlacement;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// Every property has an initializer except FreeInverters, Inv2Enabled and DirectFeeders, which
    /// start false, so a plain new instance is a complete set of settings.
    /// </summary>
    public sealed class LightweightCablingOptions
    {
        public int FillCap { get; set; } = 16;
        public double Reach { get; set; } = 60;
        public double MaxHomerunFt { get; set; } = 150;
        public double DcAcMax { get; set; } = 1.29;
        public char InvSku { get; set; } = 'C';
        public double FreeDcAc { get; set; } = 1.21;
        public double BandTol { get; set; } = 1.02;
        public int CapPerInverter { get; set; } = 36;
        public double Inv2AcKw { get; set; } = 2520;
        public double Inv2Floor { get; set; } = 0.90;
        public bool RowAwareRouting { get; set; } = true;
        public double RowXTolFt { get; set; } = 4.0;
        public double RowYGapFt { get; set; } = 36.0;
        public double CrossPenaltyFt { get; set; } = 8.0;
        public double RackHalfWidthFt { get; set; } = 8.0;
        public bool FeederTailBias { get; set; } = true;
        public double MvWeight { get; set; } = 2.0;
        public double RoadClearanceFt { get; set; } = 40.0;
        public double LaneBucketFt { get; set; } = 1.0;
        public double MinLaneWidthFt { get; set; } = 25.0;
        public bool FreeInverters { get; set; }
        public bool Inv2Enabled { get; set; }
        public double StringKw { get; set; } = 15.4;
        public bool DirectFeeders { get; set; }

        /// <summary>
        /// Maps InvSku to a kW figure: 'A' gives 5040, 'B' gives 2520, and any other character,
        /// including the default 'C' and a lowercase 'a', gives 3150.
        /// </summary>
        public double SkuAcKw() { switch (InvSku) { case 'A': return 5040.0; case 'B': return 2520.0; default: return 3150.0; } }
        /// <summary>
        /// Each call returns a new instance, so changing one caller's options never alters
        /// another's.
        /// </summary>
        public static LightweightCablingOptions CreateDefault() { return new LightweightCablingOptions(); }
    }

    /// <summary>
    /// StringFormation.FormStrings fills these with sequential Ids from 0, with A and B at the
    /// first and last frame of each string.
    /// </summary>
    public sealed class StringInput { public int Id { get; set; } public XY A { get; set; } public XY B { get; set; } }
    public sealed class InverterInput { public int Number { get; set; } public XY Pos { get; set; } }
    public sealed class RackExtent { public double MinX { get; set; } public double MaxX { get; set; } }

    /// <summary>
    /// RowId starts at -1 and PureSingleRow at true until set, and each instance gets its own empty
    /// StringIds list.
    /// </summary>
    public sealed class PlacedCombinerLite
    {
        public int Number { get; set; }
        public XY Location { get; set; }
        public int N { get; set; }
        public List<int> StringIds { get; set; } = new List<int>();
        public int InverterNumber { get; set; }
        public int Sku { get; set; }
        public int RowId { get; set; } = -1;
        public double XRow { get; set; }
        public int Side { get; set; }
        public bool PureSingleRow { get; set; } = true;
    }

    public sealed class CablingRow { public int Id { get; set; } public double X { get; set; } public XY End0 { get; set; } public XY End1 { get; set; } public List<int> Members { get; set; } = new List<int>(); }
    public sealed class FeederPath { public int CbNumber { get; set; } public int InvNumber { get; set; } public XY[] Points { get; set; } }
    public sealed class HomerunPath { public int StringId { get; set; } public int CbNumber { get; set; } public XY[] Points { get; set; } }

    public sealed class PlacedInverterLite
    {
        public int Number { get; set; }
        public XY Location { get; set; }
        public char Spec { get; set; } = 'A';
        public bool IsNew { get; set; }
        public int FromNumber { get; set; }
        public int StringLoad { get; set; }
    }

    /// <summary>
    /// No property has an initializer, so each one is null unless the caller sets it.
    /// </summary>
    public sealed class LightweightCablingRequest
    {
        public IReadOnlyList<StringInput> Strings { get; set; }
        public IReadOnlyList<InverterInput> ExistingInverters { get; set; }
        public IReadOnlyList<RackExtent> RackExtents { get; set; }
        public XY? Switchgear { get; set; }
        public LightweightCablingOptions Options { get; set; }
    }

    /// <summary>
    /// Every collection starts as its own empty instance, every number at zero and Success at
    /// false, so a result can be filled step by step without null checks.
    /// </summary>
    public sealed class LightweightCablingResult
    {
        public List<PlacedCombinerLite> Combiners { get; set; } = new List<PlacedCombinerLite>();
        public List<PlacedInverterLite> Inverters { get; set; } = new List<PlacedInverterLite>();
        public Dictionary<int, int> L1ToL2Assignments { get; set; } = new Dictionary<int, int>();
        public List<HomerunPath> HomerunPaths { get; set; } = new List<HomerunPath>();
        public int RackingCleared { get; set; }
        public int RackingReclaimed { get; set; }
        public int RackingNet { get; set; }
        public double TotalFeederFt { get; set; }
        public List<double> LaneCentersX { get; set; } = new List<double>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Findings { get; set; } = new List<string>();
        public bool Success { get; set; }
        public Dictionary<int, XY> StringATerminals { get; set; } = new Dictionary<int, XY>();
    }
}
