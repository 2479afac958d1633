// Members that only 009's copy of App has, copied from ObteVio2024/LeftOut/App.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Reflection;
using System.Runtime.InteropServices;
using Test1.Telemetry;
using System.Data.SQLite;
using System.Net;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml;
using ObteVio.AutoCadWebBridge;
using ObteVio.Pvcase;
using Newtonsoft.Json;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using System.Text;

namespace ObteVio
{
    public partial class App
    {
        /// <summary>
        /// Wraps a name in double quotes so it can stand as an identifier in SQL text. A quote
        /// inside the name is doubled, which is how SQL escapes a quote within a quoted identifier.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Null is treated as empty and gives just the two quotes. For example, a"b becomes
            // "a""b" and col becomes "col".
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
