// Members that only 009's copy of KmlBoundaryExporter has, copied from ObteVio2024/LeftOut/KmlBoundaryExporter.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    public static partial class KmlBoundaryExporter
    {
        private static void AppendTuple(StringBuilder sb, KmlCoordinate c)
        {
            // G17 keeps enough digits to round-trip a double, and invariant culture keeps the
            // comma free to act as the tuple separator.
            sb.Append(c.LonDeg.ToString("G17", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(c.LatDeg.ToString("G17", CultureInfo.InvariantCulture));
            // KML allows omitting altitude (defaults to 0). Only emit when nonzero to keep files tight.
            if (Math.Abs(c.AltitudeM) > 1e-12)
            {
                sb.Append(',');
                sb.Append(c.AltitudeM.ToString("G17", CultureInfo.InvariantCulture));
            }
        }
    }
}
