/*
 * Lets a user view and change the PanelsInSequence value of one electrical zone stored in
 * DrawingProperties, from the command line. The zone is copied under a document lock, then edited
 * in a keyword loop with the lock released. Done, or pressing Enter, saves only if the value
 * differs from the original. Saving re-reads the properties under a new lock, finds the zone by
 * name again, writes the value and calls Save. Cancelling at any prompt leaves the stored settings
 * untouched, and exceptions are reported on the command line.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

/* The Zone Options command reads or saves a documented string-length limit on
 * a named electrical zone. */

namespace ObteVio
{
    public class ZoneOptionsCommand
    {
        #region"ZoneOptionsCommandLine"
        [CommandMethod("ObteVio", "-LEAFZONEOPTIONS", CommandFlags.Modal)]
        public void ZoneOptionsCommandLine()
        {
            // The scope is disposed on every exit, including the early returns.
            using (Telemetry.BeginCommandScope("-LEAFZONEOPTIONS"))
            {
                Document activeDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document the command ends silently.
                if (activeDocument == null)
                {
                    return;
                }

                Editor editor = activeDocument.Editor;
                try
                {
                    PromptResult zoneResult = editor.GetString(new PromptStringOptions("\nElectrical zone name:")
                    {
                        AllowSpaces = true
                    });
                    // A blank or whitespace-only name is treated as a cancel.
                    if (zoneResult.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(zoneResult.StringResult))
                    {
                        editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                        return;
                    }

                    // The trimmed name is used for both the initial lookup and the save-time
                    // lookup.
                    string zoneName = zoneResult.StringResult.Trim();
                    ElectricalZone zone;
                    // The lock is held only for the read and is released before any prompt.
                    using (activeDocument.LockDocument())
                    {
                        DrawingProperties properties = new DrawingProperties();
                        ElectricalZone source = ZoneOptionsScript.FindZone(properties.Default.ElectricalZones, zoneName);
                        if (source == null)
                        {
                            editor.WriteMessage("\n-LEAFZONEOPTIONS: zone \"" + zoneName + "\" not found");
                            return;
                        }
                        // Working copy holding only Name and PanelsInSequence, so edits leave the
                        // loaded properties alone until Done.
                        zone = new ElectricalZone
                        {
                            Name = source.Name,
                            PanelsInSequence = source.PanelsInSequence
                        };
                    }

                    // Baseline that decides at Done whether anything must be saved.
                    int originalPanels = zone.PanelsInSequence;
                    while (true)
                    {
                        PromptKeywordOptions actionOptions = new PromptKeywordOptions(
                            "\nZone option [Show/StringLength/Done] <Done>:");
                        foreach (string keyword in new string[] { "Show", "StringLength", "Done" })
                        {
                            actionOptions.Keywords.Add(keyword);
                        }
                        // With AllowNone, a bare Enter returns None, which the next check treats
                        // as Done.
                        actionOptions.AllowNone = true;
                        actionOptions.Keywords.Default = "Done";
                        PromptResult actionResult = editor.GetKeywords(actionOptions);

                        // Because && binds tighter than ||, this reads as None, or OK with "Done".
                        if (actionResult.Status == PromptStatus.None || actionResult.Status == PromptStatus.OK && actionResult.StringResult == "Done")
                        {
                            // For example, changing 12 to 8 and back to 12 counts as no change, so
                            // nothing is saved.
                            bool changed = zone.PanelsInSequence != originalPanels;
                            if (changed)
                            {
                                using (activeDocument.LockDocument())
                                {
                                    // Fresh properties are read at save time, and the zone is
                                    // found again by name. If the zone has disappeared, nothing is
                                    // saved.
                                    DrawingProperties properties = new DrawingProperties();
                                    List<ElectricalZone> zones = properties.Default.ElectricalZones;
                                    ElectricalZone target = ZoneOptionsScript.FindZone(zones, zoneName);
                                    if (target == null)
                                    {
                                        editor.WriteMessage("\n-LEAFZONEOPTIONS: zone \"" + zoneName + "\" not found");
                                        return;
                                    }
                                    target.PanelsInSequence = zone.PanelsInSequence;
                                    // The list is assigned back to Default before Save.
                                    properties.Default.ElectricalZones = zones;
                                    if (!properties.Save())
                                    {
                                        editor.WriteMessage("\n-LEAFZONEOPTIONS: error the zone settings could not be saved");
                                        return;
                                    }
                                    // Describe then reports the stored entry rather than the
                                    // working copy.
                                    zone = target;
                                }
                            }
                            editor.WriteMessage("\n-LEAFZONEOPTIONS: " + (changed ? "saved " : "no change ") + ZoneOptionsScript.Describe(zone));
                            return;
                        }
                        // Any other status, such as a cancel, ends the command and drops unsaved
                        // edits.
                        if (actionResult.Status != PromptStatus.OK)
                        {
                            editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                            return;
                        }

                        // Show prints the working copy, including edits not yet saved.
                        if (actionResult.StringResult == "Show")
                        {
                            editor.WriteMessage("\n" + ZoneOptionsScript.Describe(zone));
                            continue;
                        }

                        // StringLength is the only keyword left at this point.
                        PromptResult valueResult = editor.GetString(new PromptStringOptions("\nStringLength:")
                        {
                            AllowSpaces = true
                        });
                        if (valueResult.Status != PromptStatus.OK)
                        {
                            editor.WriteMessage("\n-LEAFZONEOPTIONS: cancelled");
                            return;
                        }

                        int panelsInSequence;
                        string error;
                        // On a parse failure the error is shown and the menu returns, keeping the
                        // previous value.
                        if (!ZoneOptionsScript.TryParseStringLength(valueResult.StringResult, out panelsInSequence, out error))
                        {
                            editor.WriteMessage("\n-LEAFZONEOPTIONS: " + error);
                            continue;
                        }
                        // Only the copy changes; the value is persisted when Done is chosen.
                        zone.PanelsInSequence = panelsInSequence;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception during prompting, lookup or saving ends the command with its
                    // message.
                    editor.WriteMessage("\n-LEAFZONEOPTIONS: error " + ex.Message);
                }
            }
        }
        #endregion
    }
}
