using System.Globalization;
using System.Text;

namespace ObteVio.PaletteHarness
{
    /// <summary>
    /// Turns a scenario name into the layer prefix HeadlessLayerProfileHost prepends ("prefix_"):
    /// only ASCII letters, digits, '_' and '-' are kept (spaces, punctuation and non-ASCII
    /// characters are dropped, not replaced). A safe name of up to 16 characters is the prefix as
    /// it is; a longer one keeps its first 14 characters plus the low byte, in two hex digits, of
    /// the 32-bit FNV-1a hash of the original name, so the prefix never passes 16 characters and
    /// two long names that share a start still differ. (Written for the build:
    /// LEAFSCENARIOPREFIXDEMO probes it and no file defines it.)
    /// </summary>
    public static class ScenarioPrefixBuilder
    {
        public const int MaxLength = 16;

        public static string Build(string scenarioName)
        {
            if (string.IsNullOrEmpty(scenarioName)) return "";
            var safe = new StringBuilder(scenarioName.Length);
            foreach (char c in scenarioName)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (ok) safe.Append(c);
            }
            if (safe.Length <= MaxLength) return safe.ToString();

            uint hash = 2166136261u;
            foreach (char c in scenarioName) { hash ^= c; hash *= 16777619u; }
            return safe.ToString(0, MaxLength - 2) + (hash & 0xFF).ToString("x2", CultureInfo.InvariantCulture);
        }
    }
}
