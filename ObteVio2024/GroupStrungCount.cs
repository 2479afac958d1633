/*
 * Records, for one named group, how many panels exist, how many are strung, and how many unstrung
 * panels lie outside the grid; the three-argument constructor sets that last count to zero.
 */
using System.Linq;
using ObteVio;

namespace ObteVio;

public sealed class GroupStrungCount
{
    public GroupStrungCount(string name, int total, int strung)
        : this(name, total, strung, unstrungOutsideGrid: 0)
    {
    }

    public GroupStrungCount(string name, int total, int strung, int unstrungOutsideGrid)
    {
        // A null, empty or whitespace name falls back to "Panel group".
        Name = string.IsNullOrWhiteSpace(name) ? "Panel group" : name;
        Total = total;
        Strung = strung;
        // Clamped into 0 to total minus strung: total 10, strung 7 and value 5 give 3; if strung
        // exceeds total, the upper bound is negative and the result is 0.
        UnstrungOutsideGrid = System.Math.Max(0, System.Math.Min(unstrungOutsideGrid, total - strung));
    }

    public string Name { get; }
    public int Total { get; }
    public int Strung { get; }
    /// <summary>
    /// Derived on each read and not clamped, so it goes negative when strung exceeds total.
    /// </summary>
    public int Unstrung => Total - Strung;
    public int UnstrungOutsideGrid { get; }
}
