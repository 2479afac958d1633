/*
 * Command-line command that edits the panels-in-sequence value of one electrical zone. It prompts
 * for a zone name, then copies that zone's value into a draft while the document is locked. A
 * keyword loop then lets the user show the draft or type a new string length. On Done or Enter, a
 * value that differs from the original is written back: drawing properties are reloaded under a
 * new lock, the zone is found again, the value is set and the properties are saved. Cancelling a
 * prompt or a failed save ends the command without changes. Exceptions are reported on the command
 * line.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class ZoneOptionsCommand
    {
        [CommandMethod("ObteVio", "-LEAFZONEOPTIONS", CommandFlags.Modal)]
        public void ZoneOptionsCommandLine()
        {
            // The telemetry scope covers the whole command, including early returns.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("-LEAFZONEOPTIONS"))
            {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            try
            {
                var nameResult = editor.GetString(
                    new PromptStringOptions("\nElectrical zone name:") { AllowSpaces = true });
                // A blank or whitespace-only name is treated as a cancel.
                if (nameResult.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(nameResult.StringResult))
                {
                    editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                    return;
                }

                string zoneName = nameResult.StringResult.Trim();
                ElectricalZone draft;
                // The lock is held only while zones are read and is released before the
                // interactive prompts.
                using (document.LockDocument())
                {
                    var zones = new DrawingProperties().Default.ElectricalZones;
                    var existing = ZoneOptionsScript.FindZone(zones, zoneName);
                    // Casting to object makes this a plain reference null check that ignores any
                    // overloaded == on ElectricalZone.
                    if ((object)existing == null)
                    {
                        editor.WriteMessage($"\n-LEAFZONEOPTIONS: zone \"{zoneName}\" not found");
                        return;
                    }

                    // The draft is a separate object, so edits made in the loop leave the stored
                    // zone untouched until Done.
                    draft = new ElectricalZone
                    {
                        Name = existing.Name,
                        PanelsInSequence = existing.PanelsInSequence
                    };
                }

                // Saving depends only on the final value against this one. Going from 4 to 6 and
                // back to 4 saves nothing and reports no change.
                int originalLength = draft.PanelsInSequence;
                while (true)
                {
                    var menu = new PromptKeywordOptions("\nZone option [Show/StringLength/Done] <Done>:");
                    foreach (string keyword in new[] { "Show", "StringLength", "Done" })
                    {
                        menu.Keywords.Add(keyword);
                    }
                    // AllowNone lets a bare Enter return PromptStatus.None, which is handled the
                    // same as Done.
                    menu.AllowNone = true;
                    menu.Keywords.Default = "Done";

                    var choice = editor.GetKeywords(menu);
                    if (choice.Status == PromptStatus.None ||
                        (choice.Status == PromptStatus.OK && choice.StringResult == "Done"))
                    {
                        bool changed = draft.PanelsInSequence != originalLength;
                        if (changed)
                        {
                            // Settings are reloaded instead of reused. If the zone has gone since
                            // it was read, the command reports not found and saves nothing.
                            using (document.LockDocument())
                            {
                                var drawingProperties = new DrawingProperties();
                                var zones = drawingProperties.Default.ElectricalZones;
                                var saved = ZoneOptionsScript.FindZone(zones, zoneName);
                                if ((object)saved == null)
                                {
                                    editor.WriteMessage($"\n-LEAFZONEOPTIONS: zone \"{zoneName}\" not found");
                                    return;
                                }
                                saved.PanelsInSequence = draft.PanelsInSequence;
                                // The modified list is assigned back before Save.
                                drawingProperties.Default.ElectricalZones = zones;
                                if (!drawingProperties.Save())
                                {
                                    editor.WriteMessage(
                                        "\n-LEAFZONEOPTIONS: error the zone settings could not be saved");
                                    return;
                                }
                                // The final message then describes the zone as stored, not the
                                // draft.
                                draft = saved;
                            }
                        }

                        editor.WriteMessage(
                            $"\n-LEAFZONEOPTIONS: {(changed? "saved ":"no change ")}{ZoneOptionsScript.Describe(draft)}");
                        return;
                    }
                    // Escape or any other non-OK status ends the command without saving.
                    if (choice.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                        return;
                    }

                    if (choice.StringResult == "Show")
                    {
                        editor.WriteMessage($"\n{ZoneOptionsScript.Describe(draft)}");
                        continue;
                    }

                    // Only StringLength reaches this point, because Show and Done are handled
                    // above.
                    var lengthResult = editor.GetString(new PromptStringOptions("\nStringLength:")
                    {
                        AllowSpaces = true
                    });
                    if (lengthResult.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                        return;
                    }

                    // A parse failure prints the parser's message and shows the menu again with
                    // the draft unchanged.
                    if (!ZoneOptionsScript.TryParseStringLength(
                            lengthResult.StringResult,
                            out int panelsInSequence,
                            out string error))
                    {
                        editor.WriteMessage($"\n-LEAFZONEOPTIONS: {error}");
                        continue;
                    }

                    // Held only in the draft until Done.
                    draft.PanelsInSequence = panelsInSequence;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is reported by message only. No save is made after it unless the
                // save itself had already finished.
                editor.WriteMessage($"\n-LEAFZONEOPTIONS: error {ex.Message}");
            }
            }
        }
    }
}
