// Stand-in for AutoCAD's document extension methods (AutoCAD is not rebuilt): the overloads the test
// host (011) calls, as AutoCAD declares them.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly) => docs.Open(fileName, forReadOnly, null);
    }

    public static partial class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc) => doc.CloseAndDiscard();
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The type codes of the values a LISP call passes to a LispFunction.</summary>
    public enum LispDataType { None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016, ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021 }
}
