/*
 * Holds groups of strings for serialising. Each group has a handle and a name, each string has a
 * handle and two endpoints, and each endpoint stores its handle with its coordinate as two-decimal
 * text.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LeafStringData
{
    public class StringData
    {
        public List<Group> groups { get; set; }

        public StringData()
        {
            this.groups = new List<Group>();
        }
    }

    public class Group
    {
        public string handle { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Within this namespace, String resolves to the class below rather than System.String, so
        /// this list holds segment objects, not text.
        /// </summary>
        public List<String> strings { get; set; }

        public Group(string handle, string name)
        {
            this.handle = handle;
            this.strings = new List<String>();
            this.name = name;
        }
    }

    public class String
    {
        public string handle { get; set; }
        /// <summary>
        /// Neither endpoint is set by the constructor, so both stay null until assigned.
        /// </summary>
        public Point startPoint { get; set; }
        public Point endPoint { get; set; }
        public String(string handle)
        {
            this.handle = handle;
        }
    }

    public class Point
    {
        public string handle { get; set; }
        public string coordinate { get; set; }
        public Point(string handle, Point2d pt)
        {
            this.handle = handle;
            // ToString is given the invariant culture, so a comma decimal separator cannot make the
            // text ambiguous with the "," separator; e.g. (12.345, 7) gives "12.35,7.00" under
            // invariant culture.
            this.coordinate = pt.X.ToString("0.00", CultureInfo.InvariantCulture) + "," + pt.Y.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
