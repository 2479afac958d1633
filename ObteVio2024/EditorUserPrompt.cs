/*
 * Adapts an AutoCAD Editor to the plug-in's prompt interface. Each Get method copies the caller's
 * option object into the matching editor prompt options, runs the editor prompt, and wraps the
 * editor's status and value in the plug-in's own result type through ToStatus. Selection is the
 * involved case. Keywords are appended to the message unless the caller's text already lists them.
 * A keyword typed mid-selection becomes a Keyword result by throwing a private exception out of
 * the editor's KeywordInput event and catching it around the GetSelection call. The view and
 * screen methods pass straight through to the editor.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    /// <summary>
    /// IUserPrompt that asks through an AutoCAD editor. Each option object is turned into the
    /// editor's prompt options and each editor status into the matching PromptResultStatus.
    /// A bare Enter on a keyword prompt gives None (the default keyword is shown, not taken), so
    /// callers decide what None means.
    /// </summary>
    public sealed class EditorUserPrompt : IUserPrompt
    {
        /// <summary>
        /// The constructor does not check this, so a null editor makes every prompt method throw on
        /// first use.
        /// </summary>
        private readonly Editor mEditor;

        public EditorUserPrompt(Editor editor)
        {
            mEditor = editor;
        }

        /// <summary>
        /// Any editor status outside the six listed becomes Other, so callers always switch over a
        /// closed set of values.
        /// </summary>
        internal static PromptResultStatus ToStatus(PromptStatus status)
        {
            switch (status)
            {
                case PromptStatus.OK: return PromptResultStatus.OK;
                case PromptStatus.Cancel: return PromptResultStatus.Cancel;
                case PromptStatus.None: return PromptResultStatus.None;
                case PromptStatus.Keyword: return PromptResultStatus.Keyword;
                case PromptStatus.Modeless: return PromptResultStatus.Modeless;
                case PromptStatus.Error: return PromptResultStatus.Error;
                default: return PromptResultStatus.Other;
            }
        }

        public EntityPickResult GetEntity(EntityPickOptions options)
        {
            // A null message falls back to a default select-object text. AllowNone lets a bare
            // Enter come back as None instead of prompting again.
            var peo = new PromptEntityOptions(options.Message ?? "\nSelect object: ") { AllowNone = options.AllowNone };
            if (options.AllowedClasses != null && options.AllowedClasses.Count > 0)
            {
                // The editor accepts allowed classes only after a reject message is set.
                peo.SetRejectMessage(string.IsNullOrEmpty(options.RejectMessage) ? "\nInvalid selection." : options.RejectMessage);
                foreach (AllowedEntityClass allowed in options.AllowedClasses)
                    peo.AddAllowedClass(allowed.Type, allowed.ExactMatch);
            }
            PromptEntityResult res = mEditor.GetEntity(peo);
            // The picked point travels with the id. On a non-OK status both are whatever the
            // editor's result held.
            return new EntityPickResult(ToStatus(res.Status), res.ObjectId, res.PickedPoint);
        }

        public SelectionResult GetSelection(SelectionPromptOptions options, TypedValue[] filter)
        {
            var pso = new PromptSelectionOptions
            {
                SingleOnly = options.SingleOnly,
                SinglePickInSpace = options.SinglePickInSpace
            };
            // Caller text is used exactly as given; only null gets the default.
            string message = options.MessageForAdding ?? "\nSelect objects: ";
            string keyword = null;
            if (options.Keywords != null && options.Keywords.Count > 0)
            {
                foreach (string k in options.Keywords) pso.Keywords.Add(k);
                // A message that already contains '[' is taken to carry its own keyword list and
                // is left alone. Otherwise trailing spaces and colons are cut and the display list
                // is appended, so "\nSelect objects: " with All and None becomes "\nSelect objects
                // [All/None]: ".
                if (message.IndexOf('[') < 0)
                    message = message.TrimEnd(' ', ':') + " " + pso.Keywords.GetDisplayString(true) + ": ";
                // A keyword typed at the selection prompt ends the selection; the handler records
                // it and leaves the prompt.
                pso.KeywordInput += (sender, e) =>
                {
                    keyword = e.Input;
                    throw new KeywordEntered();
                };
            }
            pso.MessageForAdding = message;

            PromptSelectionResult res;
            // When the keyword handler's exception leaves GetSelection, it is caught here and
            // reported as Keyword with no ids.
            try
            {
                res = filter != null && filter.Length > 0
                    ? mEditor.GetSelection(pso, new SelectionFilter(filter))
                    : mEditor.GetSelection(pso);
            }
            catch (KeywordEntered)
            {
                return new SelectionResult(PromptResultStatus.Keyword);
            }
            // This is checked as well because the keyword may have been recorded while
            // GetSelection still returned normally. A recorded keyword wins over any status the
            // editor reports.
            if (keyword != null) return new SelectionResult(PromptResultStatus.Keyword);
            // A non-OK status, or OK without a selection set, yields a result with no ids.
            if (res.Status != PromptStatus.OK || res.Value == null) return new SelectionResult(ToStatus(res.Status));
            return new SelectionResult(PromptResultStatus.OK, res.Value.GetObjectIds());
        }

        public SelectionResult SelectAll(TypedValue[] filter)
        {
            // A null or empty filter selects every entity; otherwise only entities matching the
            // filter are returned.
            PromptSelectionResult res = filter != null && filter.Length > 0
                ? mEditor.SelectAll(new SelectionFilter(filter))
                : mEditor.SelectAll();
            // The editor reports an empty drawing as an error; here it is an empty OK.
            if (res.Status == PromptStatus.Error) return new SelectionResult(PromptResultStatus.OK);
            if (res.Status != PromptStatus.OK || res.Value == null) return new SelectionResult(ToStatus(res.Status));
            return new SelectionResult(PromptResultStatus.OK, res.Value.GetObjectIds());
        }

        public KeywordPromptResult GetKeywords(KeywordPromptOptions options)
        {
            var pko = new PromptKeywordOptions(options.Message ?? "")
            {
                AllowNone = options.AllowNone,
                AllowArbitraryInput = options.AllowArbitraryInput
            };
            // Keywords are added in the caller's order; a null list adds none.
            foreach (string k in options.Keywords ?? Enumerable.Empty<string>()) pko.Keywords.Add(k);
            PromptResult res = mEditor.GetKeywords(pko);
            // StringResult holds the chosen keyword, or the typed text when arbitrary input is
            // allowed.
            return new KeywordPromptResult(ToStatus(res.Status), res.StringResult);
        }

        public PointPromptResult GetPoint(PointPromptOptions options)
        {
            var ppo = new PromptPointOptions(options.Message ?? "")
            {
                AllowNone = options.AllowNone,
                UseBasePoint = options.UseBasePoint,
                BasePoint = options.BasePoint
            };
            PromptPointResult res = mEditor.GetPoint(ppo);
            return new PointPromptResult(ToStatus(res.Status), res.Value);
        }

        public IntegerPromptResult GetInteger(IntegerPromptOptions options)
        {
            var pio = new PromptIntegerOptions(options.Message ?? "")
            {
                AllowNone = options.AllowNone,
                AllowZero = options.AllowZero,
                AllowNegative = options.AllowNegative
            };
            // The default value is applied only when the caller supplies one. UseDefaultValue is
            // copied only then, so the flag alone has no effect.
            if (options.DefaultValue.HasValue)
            {
                pio.DefaultValue = options.DefaultValue.Value;
                pio.UseDefaultValue = options.UseDefaultValue;
            }
            // Each limit is set only when given, leaving the editor's own limit otherwise.
            if (options.LowerLimit.HasValue) pio.LowerLimit = options.LowerLimit.Value;
            if (options.UpperLimit.HasValue) pio.UpperLimit = options.UpperLimit.Value;
            PromptIntegerResult res = mEditor.GetInteger(pio);
            return new IntegerPromptResult(ToStatus(res.Status), res.Value);
        }

        public void UpdateScreen() => mEditor.UpdateScreen();

        public void Regen() => mEditor.Regen();

        public ViewTableRecord GetCurrentView() => mEditor.GetCurrentView();

        public void SetCurrentView(ViewTableRecord view) => mEditor.SetCurrentView(view);

        /// <summary>Ends a selection prompt when a keyword is typed.</summary>
        private sealed class KeywordEntered : Exception { }
    }
}
