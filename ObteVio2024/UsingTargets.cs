// Types and namespaces that using directives in 010's BranchCmd pieces name and that no part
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
