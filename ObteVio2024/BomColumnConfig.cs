using System.Collections.Generic;

namespace ObteVio;

/// <summary>
/// The bill of materials columns shown on one tab, and their order.
/// </summary>
public class BomColumnConfig
{
    public string TabName { get; set; }
    public List<string> VisibleColumns { get; set; }
    public List<string> ColumnOrder { get; set; }

    /// <summary>
    /// Starts with an empty tab name and empty lists, so a new instance never holds null
    /// collections.
    /// </summary>
    public BomColumnConfig()
    {
        TabName = "";
        VisibleColumns = new List<string>();
        ColumnOrder = new List<string>();
    }
}
