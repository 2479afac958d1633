/*
 * Plain data record for one pile: its index and row index, plan X and Y, terrain elevation and
 * height above grade, with no logic.
 */
namespace ObteVio
{
    public class PileRecord
    {
        public int    PileIndex             { get; set; }
        public int    RowIndex              { get; set; }
        public double X                     { get; set; }
        public double Y                     { get; set; }
        public double TerrainZ              { get; set; }
        public double PileHeightAboveGrade  { get; set; }
    }
}
