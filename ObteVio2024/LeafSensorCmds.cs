/*
 * Reports on the active AutoCAD drawing and session as one-line JSON objects written to the
 * command line, each command's output framed by a NAME_BEGIN and NAME_END marker line.
 * LEAFDUMPSTATE reads the layer table, model space and system variables. LEAFENTITYINSPECT looks
 * up one entity by handle. LEAFCMDPROBE echoes a typed string, LEAFPICKMS lists entities crossing
 * a small box around a world point, and LEAFRIBBONDUMP lists ribbon tabs through reflection. Each
 * command builds plain dictionaries and hands them to EmitJson, which serializes them through
 * AppendJsonValue and EscapeJson, and records a telemetry event whose command_status is Succeeded,
 * Failed or Partial.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CommandMethod = Autodesk.AutoCAD.Runtime.CommandMethodAttribute;

namespace ObteVio
{
    /// <summary>
    /// Holds no state; each command works only on the active document and its editor, and a missing
    /// document makes the command return before writing anything, markers included.
    /// </summary>
    public class LeafSensorCmds
    {
        /// <summary>
        /// Writes six JSON sections in this order: drawing, layers, modelspace_counts, viewport,
        /// osnap and modals. A failure part way leaves the sections already written in place and
        /// adds a plain-text ERROR line rather than a JSON error, followed by the END marker.
        /// </summary>
        [CommandMethod("LEAFDUMPSTATE")]
        public void LeafDumpState()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            ed.WriteMessage("\nLEAFDUMPSTATE_BEGIN");
            // The command scope spans the whole body, so the Succeeded or Failed event is recorded
            // inside it.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFDUMPSTATE"))
            {
                try
                {
                    // The document lock is held across all six sections, so both transactions and
                    // all the system-variable reads happen under this one lock.
                    using (doc.LockDocument())
                    {
                        // The (short) casts unbox the system variable value, so they throw if the
                        // boxed value is of another type, and the outer catch turns that into the
                        // ERROR line. A null Filename is written as an empty string.
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["section"] = "drawing",
                            ["path"] = doc.Database.Filename ?? "",
                            ["dbmod"] = (short)AcApp.GetSystemVariable("DBMOD"),
                        });

                        var layerNames = new List<string>();
                        // Names are read in a read-only transaction, and committing it ends the
                        // read without changing anything.
                        using (var tx = doc.Database.TransactionManager.StartTransaction())
                        {
                            var layerTable = (LayerTable)tx.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                            foreach (ObjectId lid in layerTable)
                            {
                                // The as cast skips any id that opens as something other than a
                                // layer record.
                                var rec = tx.GetObject(lid, OpenMode.ForRead) as LayerTableRecord;
                                if (rec != null) layerNames.Add(rec.Name);
                            }
                            tx.Commit();
                        }
                        // An ordinal sort that ignores case gives a stable order, so "a", "B", "c"
                        // stay in that order where a plain ordinal sort would put "B" first.
                        layerNames.Sort(StringComparer.OrdinalIgnoreCase);
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["section"] = "layers",
                            ["count"] = layerNames.Count,
                            ["names"] = layerNames,
                        });

                        // Counts are keyed by layer name and managed class name joined with a bar.
                        // For example, two lines and a circle on layer 0 give a total of 3 with
                        // 0|Line mapped to 2 and 0|Circle mapped to 1.
                        var typeCounts = new Dictionary<string, int>();
                        int total = 0;
                        using (var tx = doc.Database.TransactionManager.StartTransaction())
                        {
                            var bt = (BlockTable)tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                            // Only the model space record is walked, so entities in paper-space
                            // layouts are not counted.
                            var msRecord = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                            foreach (ObjectId id in msRecord)
                            {
                                // Objects that are not entities are skipped and are not added to
                                // total.
                                var ent = tx.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent == null) continue;
                                total++;
                                string key = ent.Layer + "|" + ent.GetType().Name;
                                typeCounts[key] = typeCounts.TryGetValue(key, out var c) ? c + 1 : 1;
                            }
                            tx.Commit();
                        }
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["section"] = "modelspace_counts",
                            ["total_entities"] = total,
                            ["by_layer_type"] = typeCounts,
                        });

                        // The viewport section catches its own failures, so a bad CTAB or TILEMODE
                        // read gives an error key instead of ending the dump.
                        EmitJson(ed, BuildViewportSection());

                        // The mode flags are true only when the variable equals 1, except dynamic
                        // input, which is true for any non-zero DYNMODE. osmode is written as the
                        // raw bit value.
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["section"] = "osnap",
                            ["osmode"] = (short)AcApp.GetSystemVariable("OSMODE"),
                            ["ortho_on"] = ((short)AcApp.GetSystemVariable("ORTHOMODE")) == 1,
                            ["grid_on"] = ((short)AcApp.GetSystemVariable("GRIDMODE")) == 1,
                            ["polar_on"] = ((short)AcApp.GetSystemVariable("POLARMODE")) == 1,
                            ["dyninput_on"] = ((short)AcApp.GetSystemVariable("DYNMODE")) != 0,
                        });

                        // Counts open WinForms forms shown modally. Any exception while
                        // enumerating is swallowed and leaves the count as tallied so far, so the
                        // modals section is still written.
                        int winFormsModalDepth = 0;
                        try
                        {
                            foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                            {
                                if (form != null && form.Modal) winFormsModalDepth++;
                            }
                        }
                        catch (Exception) { }
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["section"] = "modals",
                            ["winforms_modal_depth"] = winFormsModalDepth,
                        });
                    }
                    // Succeeded is tracked only after all six sections were written without
                    // throwing.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFDUMPSTATE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                    });
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nERROR " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFDUMPSTATE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSensorCmds.LeafDumpState");
                }
            }
            ed.WriteMessage("\nLEAFDUMPSTATE_END");
        }

        /// <summary>
        /// Prompts for a handle, then writes one JSON object. It holds the entity's type, layer,
        /// colour index, extents, xdata application names and extension dictionary keys, or else an
        /// error paired with the handle as typed.
        /// </summary>
        [CommandMethod("LEAFENTITYINSPECT")]
        public void LeafEntityInspect()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // With AllowSpaces false a space ends the input. A cancelled prompt and blank input
            // both become the empty string.
            var optStr = new PromptStringOptions("\nEntity handle (hex): ") { AllowSpaces = false };
            var res = ed.GetString(optStr);
            string typed = (res.Status == PromptStatus.OK) ? (res.StringResult ?? "").Trim() : "";
            // The BEGIN marker comes after the prompt, so the prompt's echo stays outside the
            // block.
            ed.WriteMessage("\nLEAFENTITY_BEGIN");
            // Empty input is reported and tracked as Failed without a command scope, and the block
            // is still closed with the END marker.
            if (String.IsNullOrEmpty(typed))
            {
                EmitJson(ed, new Dictionary<string, object> { ["error"] = "no handle provided" });
                Test1.Telemetry.Telemetry.TrackEvent("LEAFENTITYINSPECT", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed",
                });
                ed.WriteMessage("\nLEAFENTITY_END");
                return;
            }

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFENTITYINSPECT"))
            {
                try
                {
                    using (doc.LockDocument())
                    {
                        using (var tx = doc.Database.TransactionManager.StartTransaction())
                        {
                            // Only a null id from HandleResolver is treated as not found here;
                            // anything it throws falls to the outer catch.
                            ObjectId oid = HandleResolver.GetObjectIdFromHandle(doc.Database, typed);
                            if (oid.IsNull)
                            {
                                EmitJson(ed, new Dictionary<string, object>
                                {
                                    ["handle"] = typed,
                                    ["error"] = "no entity with this handle",
                                });
                            }
                            else
                            {
                                var ent = tx.GetObject(oid, OpenMode.ForRead) as Entity;
                                // A handle can name a non-graphical object such as a dictionary,
                                // which has no layer or extents, so it is reported as an error
                                // instead.
                                if (ent == null)
                                {
                                    EmitJson(ed, new Dictionary<string, object>
                                    {
                                        ["handle"] = typed,
                                        ["error"] = "ObjectId is not an Entity",
                                    });
                                }
                                else
                                {
                                    var info = new Dictionary<string, object>
                                    {
                                        ["handle"] = typed,
                                        ["type"] = ent.GetType().Name,
                                        ["layer"] = ent.Layer,
                                        ["color_index"] = ent.ColorIndex,
                                    };
                                    // GeometricExtents throws for entities whose extents cannot be
                                    // computed. The message is kept under extents_error so the
                                    // other fields still go out.
                                    try
                                    {
                                        var ext = ent.GeometricExtents;
                                        info["extents_min"] = new double[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z };
                                        info["extents_max"] = new double[] { ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z };
                                    }
                                    catch (Exception exExt)
                                    {
                                        info["extents_error"] = exExt.Message;
                                    }

                                    var xappNames = new List<string>();
                                    try
                                    {
                                        // With a null application name, the xdata of every
                                        // registered application comes back in one buffer, and
                                        // each group starts with a 1001 application-name entry.
                                        // Only those entries are kept, so an entity carrying xdata
                                        // for two applications yields two names.
                                        using (ResultBuffer rb = ent.GetXDataForApplication(null))
                                        {
                                            if (rb != null)
                                            {
                                                foreach (TypedValue tv in rb)
                                                {
                                                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                                                    {
                                                        if (tv.Value is string s) xappNames.Add(s);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                    // Failures while reading xdata are swallowed, so the list
                                    // holds whatever names were read before the failure, or none.
                                    info["xdata_apps"] = xappNames;

                                    var xrecKeys = new List<string>();
                                    try
                                    {
                                        // Every entry key of the extension dictionary is listed,
                                        // whatever object it maps to. An entity without a
                                        // dictionary gives an empty list.
                                        if (!ent.ExtensionDictionary.IsNull)
                                        {
                                            var extDict = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                                            if (extDict != null)
                                            {
                                                foreach (DBDictionaryEntry kv in extDict)
                                                {
                                                    xrecKeys.Add(kv.Key);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                    info["xrecord_keys"] = xrecKeys;

                                    EmitJson(ed, info);
                                }
                            }
                            // Commit ends the read-only transaction. On an exception it is
                            // skipped, and disposing the transaction closes it.
                            tx.Commit();
                        }
                    }
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFENTITYINSPECT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                    });
                }
                catch (Exception ex)
                {
                    // The error text leads with the exception's type name, for example
                    // "InvalidOperationException: " followed by the message.
                    EmitJson(ed, new Dictionary<string, object> { ["handle"] = typed, ["error"] = ex.GetType().Name + ": " + ex.Message });
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFENTITYINSPECT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSensorCmds.LeafEntityInspect");
                }
            }
            ed.WriteMessage("\nLEAFENTITY_END");
        }

        /// <summary>
        /// Shows one string prompt and writes its status name, such as OK or Cancel, together with
        /// the typed text, which is filled in only when the status is OK.
        /// </summary>
        [CommandMethod("LEAFCMDPROBE")]
        public void LeafCmdProbe()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            ed.WriteMessage("\nLEAFCMDPROBE_BEGIN");
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCMDPROBE"))
            {
                try
                {
                    // With AllowSpaces true a space becomes part of the answer, so only Enter ends
                    // it.
                    var opt = new PromptStringOptions("\nLEAFCMDPROBE_PROMPT: (this prompt is intentional)")
                    {
                        AllowSpaces = true,
                    };
                    var r = ed.GetString(opt);
                    EmitJson(ed, new Dictionary<string, object>
                    {
                        ["prompt_status"] = r.Status.ToString(),
                        ["result"] = (r.Status == PromptStatus.OK) ? (r.StringResult ?? "") : "",
                    });
                    // Any prompt outcome, including Cancel, is tracked as Succeeded. Failed is
                    // tracked only when an exception is thrown.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCMDPROBE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                    });
                }
                catch (Exception ex)
                {
                    EmitJson(ed, new Dictionary<string, object> { ["error"] = ex.Message });
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCMDPROBE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSensorCmds.LeafCmdProbe");
                }
            }
            ed.WriteMessage("\nLEAFCMDPROBE_END");
        }

        /// <summary>
        /// Asks for a world X and Y, then writes the handles of the entities that cross a small box
        /// around that point.
        /// </summary>
        [CommandMethod("LEAFPICKMS")]
        public void LeafPickModelspace()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // With AllowNone false a bare Enter gives no value. A cancel on either prompt writes
            // cancelled between the markers and is tracked as Partial with reason cancelled.
            var optX = new PromptDoubleOptions("\nWorld X: ") { AllowNone = false };
            var resX = ed.GetDouble(optX);
            if (resX.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nLEAFPICKMS_BEGIN");
                EmitJson(ed, new Dictionary<string, object> { ["cancelled"] = true });
                Test1.Telemetry.Telemetry.TrackEvent("LEAFPICKMS", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled",
                });
                ed.WriteMessage("\nLEAFPICKMS_END");
                return;
            }
            double x = resX.Value;

            var optY = new PromptDoubleOptions("\nWorld Y: ") { AllowNone = false };
            var resY = ed.GetDouble(optY);
            if (resY.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nLEAFPICKMS_BEGIN");
                EmitJson(ed, new Dictionary<string, object> { ["cancelled"] = true });
                Test1.Telemetry.Telemetry.TrackEvent("LEAFPICKMS", new Dictionary<string, string>
                {
                    ["command_status"] = "Partial",
                    ["reason"] = "cancelled",
                });
                ed.WriteMessage("\nLEAFPICKMS_END");
                return;
            }
            double y = resY.Value;
            // The BEGIN marker is written only once both coordinates are in, so the echoes of the
            // two prompts stay outside the block.
            ed.WriteMessage("\nLEAFPICKMS_BEGIN");

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFPICKMS"))
            {
                try
                {
                    // The search box is a 2x2 square in world units around the point. For x=10,
                    // y=5 it runs from (9,4) to (11,6), and Z is ignored as 0. A crossing selection
                    // reads its corners in the current UCS and finds only what the view shows, so
                    // the box's corners are taken into the UCS and the view is zoomed onto the box
                    // for the selection, then put back.
                    Matrix3d toUcs = ed.CurrentUserCoordinateSystem.Inverse();
                    // Inverting the UCS matrix maps world points into the UCS. With the world UCS
                    // it is the identity and the corners stay at (x±1, y±1, 0). The corners run
                    // around the square in order, so the polygon does not cross itself.
                    var box = new Point3dCollection(new[]
                    {
                        new Point3d(x - 1.0, y - 1.0, 0).TransformBy(toUcs), new Point3d(x + 1.0, y - 1.0, 0).TransformBy(toUcs),
                        new Point3d(x + 1.0, y + 1.0, 0).TransformBy(toUcs), new Point3d(x - 1.0, y + 1.0, 0).TransformBy(toUcs),
                    });
                    PromptSelectionResult sel;
                    // Two copies of the current view are read: userView stays unchanged for
                    // restoring, and pickView is moved onto the point.
                    using (ViewTableRecord userView = ed.GetCurrentView())
                    using (ViewTableRecord pickView = ed.GetCurrentView())
                    {
                        // The view's centre is in display coordinates (DCS), not world ones.
                        Matrix3d toDcs = (Matrix3d.Rotation(-pickView.ViewTwist, pickView.ViewDirection, pickView.Target)
                            * Matrix3d.Displacement(pickView.Target - Point3d.Origin)
                            * Matrix3d.PlaneToWorld(pickView.ViewDirection)).Inverse();
                        // For a plan view with no twist and its target at the origin, all three
                        // matrices are the identity, so x=10, y=5 gives a centre of (10, 5).
                        Point3d centre = new Point3d(x, y, 0).TransformBy(toDcs);
                        pickView.CenterPoint = new Point2d(centre.X, centre.Y);
                        // A 4 by 4 view is twice the width of the 2 by 2 box, so the box fills the
                        // middle half of the view.
                        pickView.Width = pickView.Height = 4.0;
                        ed.SetCurrentView(pickView);
                        // The finally puts back the user's view even if the selection throws.
                        try { sel = ed.SelectCrossingPolygon(box); }
                        finally { ed.SetCurrentView(userView); }
                    }
                    // A non-OK status, for example when nothing crosses the box, is written with
                    // an empty hits array and is still tracked as Succeeded.
                    if (sel.Status != PromptStatus.OK)
                    {
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["x"] = x,
                            ["y"] = y,
                            ["status"] = sel.Status.ToString(),
                            ["hits"] = new string[0],
                        });
                    }
                    else
                    {
                        var handles = new List<string>();
                        foreach (ObjectId id in sel.Value.GetObjectIds())
                        {
                            // Handle.ToString gives the handle's hexadecimal text, the same form
                            // the LEAFENTITYINSPECT prompt asks for.
                            handles.Add(id.Handle.ToString());
                        }
                        EmitJson(ed, new Dictionary<string, object>
                        {
                            ["x"] = x,
                            ["y"] = y,
                            ["status"] = "OK",
                            ["hit_count"] = handles.Count,
                            ["hits"] = handles,
                        });
                    }
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFPICKMS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                    });
                }
                catch (Exception ex)
                {
                    EmitJson(ed, new Dictionary<string, object> { ["error"] = ex.Message });
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFPICKMS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSensorCmds.LeafPickModelspace");
                }
            }
            ed.WriteMessage("\nLEAFPICKMS_END");
        }

        /// <summary>
        /// Lists ribbon tabs with their id, title, and active and visible flags. The ribbon types
        /// are reached only through reflection on the loaded AdWindows assembly, so this class has
        /// no compile-time reference to them.
        /// </summary>
        [CommandMethod("LEAFRIBBONDUMP")]
        public void LeafRibbonDump()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            ed.WriteMessage("\nLEAFRIBBONDUMP_BEGIN");
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFRIBBONDUMP"))
            {
                try
                {
                    System.Reflection.Assembly adWindows = null;
                    // Only assemblies already loaded are searched, matched by simple name; nothing
                    // is loaded here.
                    foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name == "AdWindows") { adWindows = asm; break; }
                    }
                    if (adWindows == null)
                    {
                        // A missing assembly is written as an error object but tracked as
                        // Succeeded, and so is a null ribbon, because neither path throws.
                        EmitJson(ed, new Dictionary<string, object> { ["error"] = "AdWindows assembly not loaded; ribbon API unavailable" });
                    }
                    else
                    {
                        var compMgrType = adWindows.GetType("Autodesk.Windows.ComponentManager");
                        // Each lookup is null-conditional, so a missing type or property ends in
                        // the null-ribbon error below instead of throwing.
                        var ribbonProp = compMgrType?.GetProperty("Ribbon", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        var ribbon = ribbonProp?.GetValue(null);
                        if (ribbon == null)
                        {
                            EmitJson(ed, new Dictionary<string, object> { ["error"] = "ComponentManager.Ribbon is null (no ribbon yet?)" });
                        }
                        else
                        {
                            var tabsProp = ribbon.GetType().GetProperty("Tabs");
                            // Tabs is read as a plain IEnumerable so that no ribbon type has to be
                            // named. A missing or non-enumerable Tabs gives zero tabs.
                            var tabs = tabsProp?.GetValue(ribbon) as System.Collections.IEnumerable;
                            var tabList = new List<Dictionary<string, object>>();
                            if (tabs != null)
                            {
                                foreach (var tabObj in tabs)
                                {
                                    if (tabObj == null) continue;
                                    var d = new Dictionary<string, object>();
                                    // GetProp returns null for a missing or throwing property, so
                                    // such fields fall back to "" or false. tabs_count counts only
                                    // the non-null tabs.
                                    d["id"] = GetProp(tabObj, "Id") as string ?? "";
                                    d["title"] = GetProp(tabObj, "Title") as string ?? "";
                                    d["is_active"] = (GetProp(tabObj, "IsActive") as bool?) ?? false;
                                    d["is_visible"] = (GetProp(tabObj, "IsVisible") as bool?) ?? false;
                                    tabList.Add(d);
                                }
                            }
                            EmitJson(ed, new Dictionary<string, object>
                            {
                                ["tabs_count"] = tabList.Count,
                                ["tabs"] = tabList,
                            });
                        }
                    }
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFRIBBONDUMP", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                    });
                }
                catch (Exception ex)
                {
                    EmitJson(ed, new Dictionary<string, object> { ["error"] = ex.GetType().Name + ": " + ex.Message });
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFRIBBONDUMP", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafSensorCmds.LeafRibbonDump");
                }
            }
            ed.WriteMessage("\nLEAFRIBBONDUMP_END");
        }

        /// <summary>
        /// Reports the current layout name from CTAB and whether TILEMODE is 1, which is the model
        /// tab. An exception keeps the keys set before it and adds its message under error.
        /// </summary>
        private static Dictionary<string, object> BuildViewportSection()
        {
            var section = new Dictionary<string, object> { ["section"] = "viewport" };
            try
            {
                section["layout_tab"] = (string)AcApp.GetSystemVariable("CTAB");
                section["tilemode"] = ((short)AcApp.GetSystemVariable("TILEMODE")) == 1;
            }
            catch (Exception ex)
            {
                section["error"] = ex.Message;
            }
            return section;
        }

        /// <summary>
        /// Reads a public property by name through reflection. It returns null for a null object,
        /// for a missing property, and for any exception, whether the lookup throws, as on an
        /// ambiguous match, or the getter does.
        /// </summary>
        private static object GetProp(object obj, string name)
        {
            if (obj == null) return null;
            try
            {
                var p = obj.GetType().GetProperty(name);
                return p == null ? null : p.GetValue(obj);
            }
            catch { return null; }
        }

        /// <summary>
        /// Serializes one dictionary as a JSON object on its own command-line line. Keys are
        /// escaped and values go through AppendJsonValue. A comma comes before every member but the
        /// first, so an empty dictionary gives {}.
        /// </summary>
        private static void EmitJson(Editor ed, Dictionary<string, object> obj)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (var kv in obj)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(EscapeJson(kv.Key)).Append("\":");
                AppendJsonValue(sb, kv.Value);
            }
            sb.Append('}');
            ed.WriteMessage("\n" + sb.ToString());
        }

        /// <summary>
        /// Writes one value as JSON, recursing into dictionaries and sequences. Case order matters:
        /// string implements IEnumerable and must be matched first, and both dictionary cases must
        /// precede IEnumerable or they would come out as arrays of key-value pairs. A
        /// Dictionary&lt;string, int&gt; does not match IDictionary&lt;string, object&gt;, so the
        /// model-space counts use the int case.
        /// </summary>
        private static void AppendJsonValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            switch (v)
            {
                case string s:
                    sb.Append('"').Append(EscapeJson(s)).Append('"');
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case int i:
                    sb.Append(i);
                    break;
                case long l:
                    sb.Append(l);
                    break;
                // The short case covers raw system variable values such as dbmod and osmode.
                case short sh:
                    sb.Append(sh);
                    break;
                // Invariant culture keeps the decimal point a dot in every locale, so 10.5 is
                // never written as 10,5.
                case double d:
                    sb.Append(d.ToString(CultureInfo.InvariantCulture));
                    break;
                case float f:
                    sb.Append(f.ToString(CultureInfo.InvariantCulture));
                    break;
                case IDictionary<string, object> dict:
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (var kv in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append('"').Append(EscapeJson(kv.Key)).Append("\":");
                        AppendJsonValue(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                }
                case IDictionary<string, int> intDict:
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (var kv in intDict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append('"').Append(EscapeJson(kv.Key)).Append("\":").Append(kv.Value);
                    }
                    sb.Append('}');
                    break;
                }
                // Arrays and lists, such as the extents arrays and the tab list, come out as JSON
                // arrays, with each item serialized recursively.
                case System.Collections.IEnumerable enumerable:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (var item in enumerable)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        AppendJsonValue(sb, item);
                    }
                    sb.Append(']');
                    break;
                }
                // Any other type, such as an enum, is written as its ToString text in quotes.
                default:
                    sb.Append('"').Append(EscapeJson(v.ToString())).Append('"');
                    break;
            }
        }

        /// <summary>
        /// Escapes a string for use inside JSON quotes; null and empty both give the empty string.
        /// The buffer starts with four spare characters to leave room for a few escapes.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 4);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
