// Types and namespaces that using directives in 010's BranchCmd pieces (and the files named below) name and that no part
// declares. Nothing in those files is used from them, so each is declared here empty and the using
// lines stay valid as written (the same way Namespaces.cs declares empty
// namespaces). IWshRuntimeLibrary and Microsoft.Office are COM interop namespaces (Windows Script
// Host, Office) that BranchCmd.GroupData.cs imports and does not use.

namespace IWshRuntimeLibrary { }
namespace Microsoft.Office { }

/// <summary>Named by `using static AcadUtils;` in BranchCmd.InverterSizing.cs; no member of it is used.</summary>
public static class AcadUtils { }

/// <summary>Named by `using static ACadUtilsCore;` in BranchCmd.InverterSizing.cs; no member of it is used.</summary>
public static class ACadUtilsCore { }

namespace ObteVio
{
    /// <summary>Named by a using alias in BranchCmd.AssignStringsPattern.cs; the alias is not used.</summary>
    public sealed class NumericSelectionOptions { }
}

namespace Test1.Commands
{
    /// <summary>Named by `using static Test1.Commands.CommandsCore;` in BranchCmd.ExplodeBlocks.cs; no member of it is used.</summary>
    public static class CommandsCore { }
}

namespace Test1
{
    /// <summary>Named by `using static Test1.SqlControllerTables;` in BranchCmd.ExplodeBlocks.cs; no member of it is used.</summary>
    public static class SqlControllerTables { }
}

// Types that a using directive names and no part defines, while the files that import them use
// none of their members: InsertSchedulesCmd.cs imports the static members of
// ObteVio.NECAmpacityCalculator and ObteVio.xData, and CombinerAutoCmd.PlacementInputs.cs aliases
// ObteVio.Project_Manager.Project as Leaf_Project. Each is an empty type so those using lines
// stay valid as written; a member the code starts to use is written from its callers.

namespace ObteVio
{
    public static partial class NECAmpacityCalculator { }

    public static partial class xData { }
}

namespace ObteVio.Project_Manager
{
    public partial class Project { }
}

// `using Cable_Sizing; using static Cable_Sizing.Class1;` (009/010) take no member from it.
namespace Cable_Sizing
{
    public static class Class1
    {
    }
}
