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
