/*
 * Registers the LEAFSURVEY command, which classifies selected 3DFACE entities by slope and
 * recolours them. It asks for a metres-per-drawing-unit scale, then reads each face's four corners
 * in a read transaction. Those vertex arrays go to SurveyFaceAnalyzer.Analyze, and a second
 * transaction sets each face's colour from its bucket and counts the buckets. Results are matched
 * to faces by index, which holds because Analyze returns one SurveyFace per input array in the
 * same order. Everything runs inside a telemetry scope, with a success or failure event at the
 * end.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Surveys terrain mesh entities: measures slope of each face and changes
    /// its colour based on risk level (green/yellow/red).
    /// </summary>
    public class SurveyCommand
    {
        /// <summary>
        /// Selects 3D face entities (terrain mesh) and analyses their slopes,
        /// colouring each face green (&lt;5%), yellow (5–15%), or red (&gt;15%).
        /// Command: LEAFSURVEY
        /// </summary>
        [CommandMethod("LEAFSURVEY")]
        public void LeafSurveyCommand()
        {
            // No null check here, so running with no active document throws before the telemetry
            // scope opens.
            Document doc    = Application.DocumentManager.MdiActiveDocument;
            Database db     = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

            // The using block disposes the scope on every exit, including the early returns.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSURVEY"))
            {
                try
                {
                    // ── 0. Determine drawing units ────────────────────────────
                    double metersPerUnit;
                    // On cancel the command returns without a TrackEvent call; only the scope is
                    // closed.
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(
                            ed, out metersPerUnit, false))
                    {
                        return; // user cancelled
                    }

                    // ── 1. Select 3D Faces ────────────────────────────────────
                    var filter = new SelectionFilter(new[]
                    {
                        new TypedValue((int)DxfCode.Start, "3DFACE")
                    });

                    // Objects on locked layers are rejected at selection, before any face is
                    // opened for write.
                    var psOpt = new PromptSelectionOptions
                    {
                        MessageForAdding  = "\nSelect 3D face entities to analyse (survey terrain): ",
                        RejectObjectsOnLockedLayers = true,
                    };

                    // The filter admits only entities whose DXF start code is 3DFACE.
                    var psr = ed.GetSelection(psOpt, filter);
                    if (psr.Status != PromptStatus.OK) return;

                    ed.WriteMessage($"\nAnalysing {psr.Value.Count} faces…");

                    // ── 2. Read face geometry ─────────────────────────────────
                    // (objectId, surveyVertices). Face vertices are read once and then
                    // the same list drives analysis, recolouring and report fields.
                    var faceVertexRecords = new List<(ObjectId, SurveyVertex[])>();

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject so in psr.Value)
                        {
                            // The as-cast gives null for anything that is not a Face, and that
                            // entry is skipped.
                            var face = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Face;
                            if (face == null) continue;

                            // Four corners are always read. A triangle's fourth corner coincides
                            // with its third, so the edge between them has zero run and a slope of
                            // 0 in Analyze.
                            var sv = new[]
                            {
                                ToSurveyVertex(face.GetVertexAt(0)),
                                ToSurveyVertex(face.GetVertexAt(1)),
                                ToSurveyVertex(face.GetVertexAt(2)),
                                ToSurveyVertex(face.GetVertexAt(3)),
                            };

                            faceVertexRecords.Add((so.ObjectId, sv));
                        }
                        // Commits the read-only transaction; no objects were changed.
                        tr.Commit();
                    }

                    // Reached only if no selected object cast to Face.
                    if (faceVertexRecords.Count == 0)
                    {
                        ed.WriteMessage("\nNo valid 3D Face entities found in selection.");
                        return;
                    }

                    // ── 3. Analyse ────────────────────────────────────────────
                    // One analyzer pass + one bucket lookup per face.
                    var faceVertexArrays = new List<SurveyVertex[]>(faceVertexRecords.Count);
                    foreach ((ObjectId _, SurveyVertex[] v) in faceVertexRecords)
                        faceVertexArrays.Add(v);
                    // Analyze throws if metersPerUnit is not positive; the catch reports that.
                    // Example: an edge from (0,0,0) to (10,0,1) has run 10 and rise 1, so its
                    // slope is 10%. A scale applied to both cancels out.
                    var faceResults = SurveyFaceAnalyzer.Analyze(faceVertexArrays, metersPerUnit);

                    // ── 4. Colour faces ───────────────────────────────────────
                    int green = 0, yellow = 0, red = 0;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        for (int i = 0; i < faceVertexRecords.Count; i++)
                        {
                            var id = faceVertexRecords[i].Item1;
                            // Only a face whose opening gives null is skipped uncoloured and left
                            // out of the bucket counts, yet it is still counted in the summary
                            // total.
                            var face = tr.GetObject(id, OpenMode.ForWrite) as Face;
                            if (face == null) continue;

                            var result = faceResults[i];
                            face.Color = BucketColor(result.Bucket);

                            // Any bucket other than Green or Yellow is counted as red.
                            switch (result.Bucket)
                            {
                                case SlopeBucket.Green:  green++;  break;
                                case SlopeBucket.Yellow: yellow++; break;
                                default:                 red++;    break;
                            }
                        }
                        // The colour changes take effect only here; an exception before this point
                        // disposes the transaction without committing it.
                        tr.Commit();
                    }

                    // ── 5. Summary ────────────────────────────────────────────
                    ed.WriteMessage(
                        $"\nLEAFSURVEY complete - {faceVertexRecords.Count} faces coloured: " +
                        $"{green} green (≤5%), {yellow} yellow (5-15%), {red} red (>15%).");
                    // Sent only on success; count_faces is the number of faces read, not the
                    // number recoloured.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSURVEY",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Succeeded",
                            ["count_faces"]    = faceVertexRecords.Count.ToString(),
                        });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFSURVEY error: " + ex.Message);
                    // The failure event carries no face count.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSURVEY",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Failed",
                        });
                }
            }
        }

        /// <summary>
        /// Keeps raw drawing-unit coordinates; the conversion to metres happens inside Analyze
        /// through metersPerUnit.
        /// </summary>
        private static SurveyVertex ToSurveyVertex(Point3d pt)
            => new SurveyVertex { X = pt.X, Y = pt.Y, Z = pt.Z };

        private static Autodesk.AutoCAD.Colors.Color BucketColor(SlopeBucket bucket)
            => TerrainColors.BucketColor(bucket);
    }
}
