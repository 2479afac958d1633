/*
 * Settings for a keyword prompt: the message, a default keyword, a keyword list that starts empty,
 * and flags for empty and arbitrary input.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System.Collections.Generic;

    public class KeywordPromptOptions
    {
        public string Message { get; set; }
        public string DefaultKeyword { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
}
