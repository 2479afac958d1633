using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.PvStrings
{
    /// <summary>
    /// One drawn PV string as the homerun commands see it: its cable, its colour index and the two
    /// ends of its polyline, where the start and end homeruns attach. The name hides System.String,
    /// so files reach it through a using alias (StringTag, StringHomeRunCmd).
    /// </summary>
    public class String
    {
        public Cable mCable { get; }
        public int mColor { get; }
        public Point2d mStartPt { get; }
        public Point2d mEndPt { get; }

        public String(Cable cable, int color, Point2d startPt, Point2d endPt)
        {
            mCable = cable;
            mColor = color;
            mStartPt = startPt;
            mEndPt = endPt;
        }

        /// <summary>Reads the string's polyline; null when the cable has no open polyline.</summary>
        public static String FromCable(Transaction tr, Cable cable)
        {
            if (tr == null || cable == null || cable.mPolylineObjectId.IsNull || cable.mPolylineObjectId.IsErased)
                return null;
            if (!(tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) is Polyline ply) || ply.NumberOfVertices < 1)
                return null;
            return new String(cable, ply.ColorIndex, ply.GetPoint2dAt(0), ply.GetPoint2dAt(ply.NumberOfVertices - 1));
        }
    }
}

namespace ObteVio
{
    using String = ObteVio.PvStrings.String;

    public partial class StringHomeRunCmd
    {
        private String CreateStringFromCable(Transaction tr, Cable cable) => String.FromCable(tr, cable);
    }

    /// <summary>
    /// String tags that share one rotation and one inverter number; the homeruns of a group run
    /// along one axis to one inverter block, drawn in the group's colour index.
    /// </summary>
    public class StringGroup
    {
        public double mRotation { get; }
        public int mInverterNumber { get; }
        /// <summary>The inverter block the group's homeruns go to; null until one is placed.</summary>
        public Inverter mInverter { get; set; }
        public int mColor { get; }

        public StringGroup(double rotation, int inverterNumber, Inverter inverter, int color)
        {
            mRotation = rotation;
            mInverterNumber = inverterNumber;
            mInverter = inverter;
            mColor = color;
        }
    }
}
