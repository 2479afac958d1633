/*
 * Pairs an L2Number with its string number and sequence position.
 */
namespace ObteVio
{
    public class PanelStringAssignment
    {
        public int L2Number { get; set; }
        public int StringNumber { get; set; }
        public int Seq { get; set; }
    }
}
