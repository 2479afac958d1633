/*
 * Holds a fixed catalog of demo drawing descriptors as shared static instances. It maps a demo
 * track to one of those descriptors. It also turns a drawing file name into a path by probing
 * three folders relative to the executing assembly's directory.
 */
using System.IO;
using System.Reflection;

namespace ObteVio.Demo
{
    public static class DemoDrawings
    {
        // Built-in demo drawings (distributed with add-in, no change needed)

        public static readonly DemoDrawingInfo Rooftop = new DemoDrawingInfo
        {
            FileName = "rooftop_demo.dwg",
            DisplayName = "Branch Demo - Rooftop",
            IsBuiltIn = true,
            Description = "Pre-configured rooftop solar panel layout with landscape-oriented panels",
            ExpectedPanelCount = 0,
            ExpectedGroupCount = 0
        };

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
        /// Unlike the first two entries, this one flags that a PDF is needed alongside the drawing
        /// and leaves the expected counts unset.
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

        // Backward compat alias
        public static readonly DemoDrawingInfo SolarEdge = SolarEdge1to1;

        /// <summary>
        /// Differs from the 1:1 entry only in file name, display name and ratio; GetDrawingForTrack
        /// never returns it.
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
        /// Returns the shared static instance itself, so any change a caller makes to it is seen
        /// everywhere.
        /// </summary>
        public static DemoDrawingInfo GetDrawingForTrack(DemoTrack track)
        {
            switch (track)
            {
                // Any track value without a case here yields null, so callers must check the
                // result.
                case DemoTrack.Rooftop:
                    return Rooftop;
                case DemoTrack.GroundMount:
                    return GroundMount;
                // Goes through the alias, so this track always gets the 1:1 entry.
                case DemoTrack.SolarEdge:
                    return SolarEdge;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the full path to a demo drawing file.
        /// Searches in order:
        /// 1. res/drawings two levels up from add-in assembly location
        /// 2. Drawings subfolder next to add-in assembly
        /// 3. Drawings subfolder one level up from assembly
        /// </summary>
        public static string ResolveDemoDrawingPath(string fileName)
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            // The first existing candidate wins. For example, with the assembly in C:\A\B\bin, the
            // first candidate resolves to C:\A\res\drawings\<fileName>.
            string[] searchPaths =
            {
                Path.Combine(assemblyDir, "..", "..", "res", "drawings", fileName),
                Path.Combine(assemblyDir, "Drawings", fileName),
                Path.Combine(assemblyDir, "..", "Drawings", fileName)
            };
            
            foreach (string path in searchPaths)
            {
                if (File.Exists(path))
                {
                    // GetFullPath collapses the ".." segments here, but the fallback below returns
                    // the uncollapsed first candidate.
                    return Path.GetFullPath(path);
                }
            }
            
            // Return first candidate even if missing (caller can handle validation)
            return Path.Combine(assemblyDir, "..", "..", "res", "drawings", fileName);
        }
    }
}
