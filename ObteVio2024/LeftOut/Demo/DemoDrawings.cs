using System.IO;
using System.Reflection;

namespace ObteVio.Demo
{
    /// <summary>
    /// Information about available demo drawings/datasets.
    /// </summary>
    public static class DemoDrawings
    {
        /// <summary>
        /// Gets information about the demo drawing for a specific track.
        /// </summary>
        public static DemoDrawingInfo GetDrawingForTrack(DemoTrack track)
        {
            // Only the three tracks listed map to a drawing; DemoTrack.None or any other value
            // returns null, so callers must handle null. SolarEdge always yields the 1:1 drawing
            // here, whatever variant the user chose.
            switch (track)
            {
                case DemoTrack.Rooftop:
                    return Rooftop;
                case DemoTrack.GroundMount:
                    return GroundMount;
                case DemoTrack.SolarEdge:
                    return SolarEdge;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves the full path of a demo drawing, checking the known drawing folders
        /// relative to the add-in assembly.
        /// </summary>
        public static string ResolveDemoDrawingPath(string fileName)
        {
            // Paths are built from the add-in assembly's own folder, not the working directory, so
            // the lookup does not depend on how AutoCAD was started.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] candidates =
            {
                Path.Combine(assemblyDir, "..", "..", "res", "drawings", fileName),
                Path.Combine(assemblyDir, "Drawings", fileName),
                Path.Combine(assemblyDir, "..", "Drawings", fileName)
            };

            // Candidates are tried in order and the first existing file wins, so a drawing under
            // res/drawings shadows one of the same name in a Drawings folder.
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    // GetFullPath collapses the ".." segments, so callers get a normalized
                    // absolute path.
                    return Path.GetFullPath(candidate);
                }
            }

            // When no candidate exists this still returns the first candidate path, unnormalized
            // and not guaranteed to exist; callers must check File.Exists before opening it.
            return Path.Combine(assemblyDir, "..", "..", "res", "drawings", fileName);
        }
        
        /// <summary>
        /// Gets the rooftop demo drawing info.
        /// </summary>
        public static readonly DemoDrawingInfo Rooftop = new DemoDrawingInfo
        {
            FileName = "rooftop_demo.dwg",
            DisplayName = "Branch Demo - Rooftop",
            IsBuiltIn = true,
            Description = "Pre-configured rooftop solar panel layout with landscape-oriented panels",
            ExpectedPanelCount = 0,
            ExpectedGroupCount = 0
        };
        
        /// <summary>
        /// Gets the ground mount demo drawing info.
        /// </summary>
        public static readonly DemoDrawingInfo GroundMount = new DemoDrawingInfo
        {
            FileName = "groundmount_demo.dwg",
            DisplayName = "Branch Demo - Ground Mount",
            IsBuiltIn = true,
            Description = "Portrait-oriented panel layout for ground-mount systems with racking blocks",
            ExpectedPanelCount = 0,
            ExpectedGroupCount = 0
        };
        
        /// <summary>
        /// Gets the SolarEdge 1:1 demo drawing info.
        /// </summary>
        public static readonly DemoDrawingInfo SolarEdge1to1 = new DemoDrawingInfo
        {
            FileName = "solaredge_1to1_demo.dwg",
            DisplayName = "Branch Demo - SolarEdge 1:1",
            IsBuiltIn = true,
            Description = "SolarEdge design with 1:1 DC/AC ratio",
            RequiresAdditionalFile = true,
            AdditionalFileType = "PDF"
        };
        
        /// <summary>
        /// Gets the SolarEdge 2:1 demo drawing info.
        /// </summary>
        public static readonly DemoDrawingInfo SolarEdge2to1 = new DemoDrawingInfo
        {
            FileName = "solaredge_2to1_demo.dwg",
            DisplayName = "Branch Demo - SolarEdge 2:1",
            IsBuiltIn = true,
            Description = "SolarEdge design with 2:1 DC/AC ratio",
            RequiresAdditionalFile = true,
            AdditionalFileType = "PDF"
        };
        
        /// <summary>
        /// Default SolarEdge demo drawing (1:1).
        /// </summary>
        public static readonly DemoDrawingInfo SolarEdge = SolarEdge1to1;
    }
}
