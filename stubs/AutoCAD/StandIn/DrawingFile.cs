// Stand-in for AutoCAD's drawing files (AutoCAD is not rebuilt, and a DWG reader is out of reach): the
// stand-in keeps a drawing in a plain XML file of its own, written by Database.SaveAs and SAVEAS and read
// back by Database.ReadDwgFile (and so by DocumentCollection.Open). Every object the Database holds that
// is not erased is written with its handle and its own fields, found by reflection; references to other
// objects (ObjectIds and objects) are written as handles, so handles and ObjectIds survive the round trip.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace AcadStandIn
{
    public static partial class DrawingFile
    {
        public const string FirstLine = "<!-- AutoCAD stand-in drawing (not a DWG): the stand-in Database's objects, field by field, with their handles -->";
        private static readonly Assembly StandIn = typeof(DBObject).Assembly;

        public static void Save(Database db, string fileName)
        {
            var saved = new HashSet<DBObject>(db.Objects.Values.Where(o => !o.IsErased));
            var root = new XElement("drawing", WriteFields(new XElement("database"), db, db, saved));
            foreach (var o in db.Objects.Values.Where(saved.Contains).OrderBy(o => o.Handle.Value))
                root.Add(WriteFields(new XElement("object", new XAttribute("handle", o.Handle.ToString()), new XAttribute("type", TypeName(o.GetType()))), o, db, saved));
            File.WriteAllText(fileName, FirstLine + "\n" + root);
        }

        /// <summary>
        /// Reads only files that Save wrote, and a real DWG file fails the first-line check with
        /// InvalidDwgVersion. The database's objects are cleared and replaced, so afterwards it
        /// holds only what the file held.
        /// </summary>
        public static void Load(Database db, string fileName)
        {
            var text = File.ReadAllText(fileName);
            if (!text.StartsWith(FirstLine, StringComparison.Ordinal)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidDwgVersion, "Not a drawing of the AutoCAD stand-in: " + fileName);
            var root = XDocument.Parse(text).Root;
            var objects = root.Elements("object").ToDictionary(e => Convert.ToInt64(e.Attribute("handle").Value, 16),
                e => (DBObject)FormatterServices.GetUninitializedObject(ResolveType(e.Attribute("type").Value)));
            db.Objects.Clear();
            ReadFields(root.Element("database"), db, db, objects);
            foreach (var e in root.Elements("object"))
            {
                var h = Convert.ToInt64(e.Attribute("handle").Value, 16);
                ReadFields(e, objects[h], db, objects);
                db.Objects[h] = objects[h];
            }
        }

        /// <summary>SAVEAS: writes the drawing to the file named and makes it the drawing's file.</summary>
        internal static void SaveAsCommand()
        {
            var doc = Session.Documents.MdiActiveDocument;
            var current = doc.Database.Filename.Length > 0 ? doc.Database.Filename : doc.Name;
            var name = doc.Editor.GetString(new PromptStringOptions("Save drawing as <" + current + ">: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            // Only the file name is asked for; AutoCAD's SAVEAS at the command line asks for the
            // file format first.
            var file = name.StringResult.Trim().Trim('"');
            if (file.Length == 0) file = current;
            doc.Database.SaveAs(file, DwgVersion.Current);
            // Only the file part of the path becomes the name, while AutoCAD's Document.Name is
            // the full path of a saved drawing.
            doc.Name = Path.GetFileName(file);
        }

        /// <summary>The fields the stand-in declares (events and the transaction manager are not drawing data).</summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(MarshalByRefObject) && t != typeof(DisposableWrapper); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(TransactionManager) && !(t == typeof(Database) && f.Name == "Objects")) yield return f;
        }

        private static string FieldName(FieldInfo f) => f.Name.StartsWith("<", StringComparison.Ordinal) ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name;

        private static string TypeName(Type t) => t.Assembly == StandIn || t.Assembly == typeof(object).Assembly ? t.FullName : t.AssemblyQualifiedName;

        private static Type ResolveType(string name) => StandIn.GetType(name) ?? Type.GetType(name, true);

        private static bool IsScalar(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);

        private static XElement WriteFields(XElement e, object value, Database db, HashSet<DBObject> saved)
        {
            foreach (var f in Fields(value.GetType())) e.Add(Write(new XElement("field", new XAttribute("name", FieldName(f))), f.FieldType, f.GetValue(value), db, saved));
            return e;
        }

        private static XElement Write(XElement e, Type declared, object value, Database db, HashSet<DBObject> saved)
        {
            if (value == null || value is Database d && d != db || value is DBObject o && o.Database == db && !saved.Contains(o)) { e.SetAttributeValue("null", "1"); return e; }
            var type = value.GetType();
            if (type != declared) e.SetAttributeValue("type", TypeName(type));
            if (value is Database) e.SetAttributeValue("database", "1");
            else if (value is ObjectId id) { if (id.Target != null && saved.Contains(id.Target)) e.SetAttributeValue("ref", id.Handle.ToString()); }
            else if (value is DBObject r && saved.Contains(r)) e.SetAttributeValue("ref", r.Handle.ToString());
            else if (value is DateTime dt) e.SetAttributeValue("value", dt.ToBinary().ToString(CultureInfo.InvariantCulture));
            else if (value is double x) e.SetAttributeValue("value", x.ToString("R", CultureInfo.InvariantCulture));
            else if (IsScalar(type)) e.SetAttributeValue("value", Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is IDictionary dict)
                foreach (DictionaryEntry kv in dict) e.Add(new XElement("entry", Write(new XElement("key"), typeof(object), kv.Key, db, saved), Write(new XElement("value"), typeof(object), kv.Value, db, saved)));
            else if (value is IList list)
            {
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                // An erased object drops out of the lists that hold it, as it drops out of the file.
                foreach (var item in list) if (!(item is DBObject io && io.Database == db && !saved.Contains(io))) e.Add(Write(new XElement("item"), itemType, item, db, saved));
            }
            else WriteFields(e, value, db, saved);
            return e;
        }

        private static void ReadFields(XElement e, object target, Database db, Dictionary<long, DBObject> objects)
        {
            var children = e.Elements("field").ToList();
            foreach (var f in Fields(target.GetType()))
            {
                var c = children.FirstOrDefault(x => x.Attribute("name").Value == FieldName(f));
                if (c == null) continue;
                children.Remove(c);
                f.SetValue(target, Read(c, f.FieldType, db, objects));
            }
        }

        private static object Read(XElement e, Type declared, Database db, Dictionary<long, DBObject> objects)
        {
            if (e.Attribute("null") != null) return null;
            var type = e.Attribute("type") != null ? ResolveType(e.Attribute("type").Value) : declared;
            var r = e.Attribute("ref")?.Value;
            var target = r == null ? null : objects[Convert.ToInt64(r, 16)];
            if (type == typeof(Database)) return db;
            if (type == typeof(ObjectId)) return target == null ? ObjectId.Null : new ObjectId(target);
            if (target != null) return target;
            var v = e.Attribute("value")?.Value;
            if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(v, CultureInfo.InvariantCulture));
            if (type == typeof(Guid)) return Guid.Parse(v);
            if (type.IsEnum) return Enum.Parse(type, v);
            if (IsScalar(type)) return Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var kv in e.Elements("entry")) dict.Add(Read(kv.Element("key"), typeof(object), db, objects), Read(kv.Element("value"), typeof(object), db, objects));
                return dict;
            }
            if (type.IsArray)
            {
                var items = e.Elements("item").ToList();
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Read(items[i], type.GetElementType(), db, objects), i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                var itemType = type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                foreach (var item in e.Elements("item")) list.Add(Read(item, itemType, db, objects));
                return list;
            }
            var value = type.IsValueType ? Activator.CreateInstance(type) : FormatterServices.GetUninitializedObject(type);
            ReadFields(e, value, db, objects);
            return value;
        }
    }
}
