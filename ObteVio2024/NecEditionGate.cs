using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Engineering;

namespace ObteVio
{
    /// <summary>
    /// Interactive NEC-edition gate: if the active drawing has no per-drawing edition yet,
    /// show the one-time chooser and store the pick. Returns true when the drawing is ready to
    /// size (edition known); false when the user cancels or when headless — the caller must then
    /// stop with nothing sized. A stored edition is never prompted for again.
    /// </summary>
    public static class NecEditionGate
    {
        /// <returns>True when the drawing is ready to size (edition known); false on cancel/headless.</returns>
        public static bool Ensure(Document doc)
        {
            if (doc == null)
                return false; // A null document means there is no drawing to gate.
            try
            {
                var props = new DrawingProperties();
                // When the decision is made without prompting, such as in headless runs, the
                // result is Proceed or Refuse; only the interactive path reaches the dialog.
                NecEditionGateAction action = NecEditionGateDecision.Decide(props.Default?.NecEdition, canShowUi: !App.IsHeadless);

                if (action == NecEditionGateAction.Proceed)
                    return true;

                if (action == NecEditionGateAction.Refuse)
                {
                    doc.Editor.WriteMessage("\nNEC edition not set for this drawing. Set it with -BranchOptions NecEdition.\n");
                    return false;
                }

                // Prompt, pre-highlight the user's last-picked edition (or the 2017 default).
                using (var form = new NecEditionChooserForm(NecEditionGateDecision.Preselect(ObteVio.Properties.Settings.Default.LastNecEdition)))
                {
                    var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                    if (result != System.Windows.Forms.DialogResult.OK)
                    {
                        doc.Editor.WriteMessage("\nNo NEC edition chosen; nothing was sized.\n");
                        return false;
                    }

                    NecEdition chosen = form.Chosen;
                    string storage = NecEditionProfile.ToStorage(chosen);
                    // Writing drawing properties from a modeless context needs the document lock;
                    // the lock is released before the application settings are touched.
                    using (doc.LockDocument())
                    {
                        props.Default.NecEdition = storage;
                        // A failed save returns false before the app-level setting is written, so
                        // a drawing that stores nothing never changes the remembered pick.
                        if (!props.Save())
                        {
                            doc.Editor.WriteMessage("\nCould not save the NEC edition in this drawing; nothing was sized.\n");
                            return false;
                        }
                    }
                    // The application-level last-used pick — written only after the drawing write succeeds.
                    ObteVio.Properties.Settings.Default.LastNecEdition = storage;
                    ObteVio.Properties.Settings.Default.Save();
                    doc.Editor.WriteMessage("\n" + NecEditionGateDecision.ChosenMessage(chosen) + "\n");
                    return true;
                }
            }
            catch
            {
                // Any failure stays safe: nothing sized, and a note if the editor is usable. A failed write
                // leaves no edition stored, so the next run prompts again.
                try { doc.Editor.WriteMessage("\nCould not save the NEC edition in this drawing; nothing was sized.\n"); } catch { }
                return false;
            }
        }
    }
}
