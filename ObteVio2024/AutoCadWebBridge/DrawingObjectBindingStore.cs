/*
 * Stores and looks up links between a platform object id and a set of AutoCAD entity handles
 * inside the drawing database, one Xrecord per object under a dedicated named-objects
 * sub-dictionary. Bind writes a record tagged with a drawing version id. Resolve and
 * ResolveSingleObjectId skip any record whose version differs from the one
 * DrawingPlatformBindingStore.Read returns, so after a version change the old object links read as
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.WebBridge;
namespace ObteVio.AutoCadWebBridge;
public static class DrawingObjectBindingStore{
 public const string DictionaryName="LEAF_PLATFORM_OBJECT_BINDINGS_V1";
 public static void Bind(Database database,Guid drawingVersionId,string objectId,IEnumerable<string> objectHandles){
  if(database==null)throw new ArgumentNullException(nameof(database));
  // Handles are round-tripped through HostSelectionPayload, so what gets stored is whatever
  // TryRead yields. A rejected handle set, an empty id or an id over 200 characters throws before
  // any transaction starts.
  if(!HostSelectionPayload.TryRead(HostSelectionPayload.Create(objectHandles),out var handles)||string.IsNullOrEmpty(objectId)||objectId.Length>200)throw new ArgumentException("valid object identity and handles are required");
  // Creates the sub-dictionary and the record on first use; otherwise it overwrites the record's
  // whole data, so rebinding replaces the previous handles and version. The layout is objectId,
  // version id, then one group-code-1 string per handle.
  using(var x=database.TransactionManager.StartTransaction()){var named=(DBDictionary)x.GetObject(database.NamedObjectsDictionaryId,OpenMode.ForWrite);DBDictionary d;if(named.Contains(DictionaryName))d=(DBDictionary)x.GetObject(named.GetAt(DictionaryName),OpenMode.ForWrite);else{d=new DBDictionary();named.SetAt(DictionaryName,d);x.AddNewlyCreatedDBObject(d,true);}var key=Key(objectId);Xrecord r;if(d.Contains(key))r=(Xrecord)x.GetObject(d.GetAt(key),OpenMode.ForWrite);else{r=new Xrecord();d.SetAt(key,r);x.AddNewlyCreatedDBObject(r,true);}var values=new List<TypedValue>{new TypedValue(1,objectId),new TypedValue(1,drawingVersionId.ToString())};values.AddRange(handles.Select(handle=>new TypedValue(1,handle)));r.Data=new ResultBuffer(values.ToArray());x.Commit();}
 }
 /// <summary>
 /// Read-only lookup. Returns null if there is no current drawing binding, no record, fewer than
 /// three values, a first value that differs ordinally from objectId, or a stale version; otherwise
 /// it returns the handles after another HostSelectionPayload pass.
 /// </summary>
 public static string[] Resolve(Database database,string objectId){var binding=DrawingPlatformBindingStore.Read(database);if(binding==null||string.IsNullOrEmpty(objectId))return null;using(var x=database.TransactionManager.StartOpenCloseTransaction()){var named=(DBDictionary)x.GetObject(database.NamedObjectsDictionaryId,OpenMode.ForRead);if(!named.Contains(DictionaryName))return null;var d=(DBDictionary)x.GetObject(named.GetAt(DictionaryName),OpenMode.ForRead);var key=Key(objectId);if(!d.Contains(key))return null;var data=((Xrecord)x.GetObject(d.GetAt(key),OpenMode.ForRead)).Data?.AsArray();Guid version;if(data==null||data.Length<3||!string.Equals(data[0].Value as string,objectId,StringComparison.Ordinal)||!Guid.TryParse(data[1].Value as string,out version)||version!=binding.DrawingVersionId)return null;return HostSelectionPayload.TryRead(HostSelectionPayload.Create(data.Skip(2).Select(value=>value.Value as string).ToArray()),out var handles)?handles:null;}}
 /// <summary>
 /// Taking 1001 detects an oversize selection without enumerating the rest. A record of the bound
 /// version matches if any stored handle equals a selected one, ignoring case.
 /// </summary>
 public static string ResolveSingleObjectId(Database database,IEnumerable<string> selectedHandles){var selected=(selectedHandles??Enumerable.Empty<string>()).Take(1001).ToArray();if(selected.Length==0||selected.Length>1000)return null;var binding=DrawingPlatformBindingStore.Read(database);if(binding==null)return null;if(!HostSelectionPayload.TryRead(HostSelectionPayload.Create(selected),out var normalized))return null;var selectedSet=new HashSet<string>(normalized,StringComparer.OrdinalIgnoreCase);var matches=new List<string>();using(var x=database.TransactionManager.StartOpenCloseTransaction()){var named=(DBDictionary)x.GetObject(database.NamedObjectsDictionaryId,OpenMode.ForRead);if(!named.Contains(DictionaryName))return null;var d=(DBDictionary)x.GetObject(named.GetAt(DictionaryName),OpenMode.ForRead);foreach(DBDictionaryEntry e in d){var data=((Xrecord)x.GetObject(e.Value,OpenMode.ForRead)).Data?.AsArray();Guid version;if(data==null||data.Length<3||!Guid.TryParse(data[1].Value as string,out version)||version!=binding.DrawingVersionId)continue;var handles=data.Skip(2).Select(value=>value.Value as string);if(handles.Any(selectedSet.Contains))matches.Add(data[0].Value as string);}}
 // Zero matches and several matches both give null, so only an unambiguous selection maps to an
 // id.
 return matches.Count==1?matches[0]:null;}
 /// <summary>
 /// Gives a fixed-length key whatever characters objectId holds: 32 hash bytes become 64 hex digits
 /// once the dashes are removed, and the prefix makes 66 characters.
 /// </summary>
 private static string Key(string objectId){using(var sha=System.Security.Cryptography.SHA256.Create()){byte[] hash=sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(objectId));return "O_"+BitConverter.ToString(hash).Replace("-",string.Empty);}}
}
