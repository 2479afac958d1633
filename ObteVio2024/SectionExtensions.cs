/*
 * Builds a section's display label by joining its group names with "+", or its group handles when
 * it has no names.
 */
using System.Linq;

namespace ObteVio
{
    internal static class SectionExtensions
    {
        public static string Name(this SectionResolver.Section section, AutoFillSimulator.SimPlan plan)
        {
            if (section.GroupNames != null && section.GroupNames.Count > 0) return string.Join("+", section.GroupNames);
            return string.Join("+", section.GroupHandles);
        }
    }
}
