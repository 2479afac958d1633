/*
 * Answers IUserPrompt calls with no user interaction: GetEntity, GetSelection, GetKeywords,
 * GetPoint and GetInteger all return Cancel, the screen and view calls do nothing, and
 * GetCurrentView returns null. SelectAll does real work only when Db is set. It lists the block
 * references in model space, optionally filtered by the first block-name entry in the DXF filter,
 * which is matched as an AutoCAD wildcard pattern.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public sealed class NullUserPrompt : IUserPrompt
    {
        /// <summary>
        /// A single shared instance whose Db can be set, so assigning Db affects every caller that
        /// uses Instance.
        /// </summary>
        public static readonly NullUserPrompt Instance = new NullUserPrompt();

        public Database Db { get; set; }

        public EntityPickResult GetEntity(EntityPickOptions options)
        {
            return new EntityPickResult(PromptResultStatus.Cancel);
        }

        public SelectionResult GetSelection(SelectionPromptOptions options, TypedValue[] filter)
        {
            return new SelectionResult(PromptResultStatus.Cancel);
        }

        public SelectionResult SelectAll(TypedValue[] filter)
        {
            // Without a database there is nothing to scan, so the call reports Cancel.
            if (Db == null)
                return new SelectionResult(PromptResultStatus.Cancel);

            // Extract block name from DXF filter if present
            string blockName = null;
            // Only the first BlockName entry is used; all other filter entries, such as layer or
            // entity type, are ignored.
            if (filter != null)
            {
                foreach (var tv in filter)
                {
                    if (tv.TypeCode == (short)DxfCode.BlockName && tv.Value is string s)
                    {
                        blockName = s;
                        break;
                    }
                }
            }

            var results = new System.Collections.Generic.List<ObjectId>();

            // The transaction only reads: it opens each model-space object and commits with no
            // changes.
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(Db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var msBtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in msBtr)
                {
                    // Entities that are not block references are skipped.
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;

                    if (blockName != null && !MatchesAcadPattern(br.Name, blockName))
                        continue;

                    results.Add(id);
                }

                tr.Commit();
            }

            return new SelectionResult(PromptResultStatus.OK, results.ToArray());
        }

        /// <summary>
        /// Converts an AutoCAD block name pattern (with * and ? wildcards,
        /// optional backtick escape) to a .NET Regex and tests against name.
        /// </summary>
        private static bool MatchesAcadPattern(string name, string pattern)
        {
            // A null or empty pattern matches every name. For example, "PANEL*" becomes ^PANEL.*$
            // and matches "panel_A" ignoring case. A backtick is stripped only at the start, and
            // every character other than * and ?, commas included, matches literally.
            if (string.IsNullOrEmpty(pattern))
                return true;

            // Strip leading backtick (AutoCAD escape char)
            if (pattern.StartsWith("`"))
                pattern = pattern.Substring(1);

            // Build regex: escape everything except * and ?
            string regexPattern = "^" +
                Regex.Escape(pattern)
                     .Replace("\\*", ".*")
                     .Replace("\\?", ".") +
                "$";

            return Regex.IsMatch(
                name ?? "",
                regexPattern,
                RegexOptions.IgnoreCase);
        }

        public KeywordPromptResult GetKeywords(KeywordPromptOptions options)
        {
            return new KeywordPromptResult(PromptResultStatus.Cancel);
        }

        public PointPromptResult GetPoint(PointPromptOptions options)
        {
            return new PointPromptResult(PromptResultStatus.Cancel);
        }

        public IntegerPromptResult GetInteger(IntegerPromptOptions options)
        {
            return new IntegerPromptResult(PromptResultStatus.Cancel);
        }

        public void UpdateScreen()
        {
        }

        public void Regen()
        {
        }

        public ViewTableRecord GetCurrentView()
        {
            return null;
        }

        public void SetCurrentView(ViewTableRecord view)
        {
        }
    }
}
