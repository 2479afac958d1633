using System.Text.RegularExpressions;

namespace ObteVio
{
    /// <summary>
    /// Prompt labels for numeric prompts whose default AutoCAD shows itself: a default written
    /// into the label ("Pitch &lt;6.0&gt;: ") is taken out so it does not show twice. (Written
    /// for the build: TerrainPrompt uses it and no file defines it.)
    /// </summary>
    internal static class NumericPromptLabel
    {
        private static readonly Regex EmbeddedDefault = new Regex(@"\s*<[^<>]*>\s*(?=:?\s*$)", RegexOptions.Compiled);

        /// <summary>"\nRow pitch (m) &lt;6.0&gt;: " becomes "\nRow pitch (m): "; other labels are kept.</summary>
        public static string StripEmbeddedDefault(string label)
        {
            if (string.IsNullOrEmpty(label)) return label ?? "";
            return EmbeddedDefault.Replace(label, "", 1);
        }
    }
}
