/*
 * Chooses the guidance text for comparing design profiles from how many profiles exist.
 */
namespace ObteVio;

internal static class ReoptCompareHints
{
    /// <summary>
    /// A count of zero or less asks the user to create profiles. Exactly one names that profile,
    /// trimmed, or "unnamed" when the name is blank. Two or more ask for a pick.
    /// </summary>
    internal static string SelectionHint(int profileCount, string onlyProfileName)
    {
        if (profileCount <= 0)
            return "No design profiles yet. In ReOpt Analysis, click + New under Design Profiles, click Run ReOpt, then click Save. Make two profiles to compare them.";
        if (profileCount == 1)
        {
            var name = string.IsNullOrWhiteSpace(onlyProfileName) ? "unnamed" : onlyProfileName.Trim();
            return $"Only one design profile ({name}). Click + New under Design Profiles in ReOpt Analysis to make a second, click Run ReOpt, then click Save.";
        }
        return "Pick two profiles above to compare their ReOpt results.";
    }
}
