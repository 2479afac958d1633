/*
 * Settings for a selection prompt: the message for adding objects, a keyword list that starts
 * empty, and two single-selection flags.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System.Collections.Generic;

    public class SelectionPromptOptions
    {
        public string MessageForAdding { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
    }
}
