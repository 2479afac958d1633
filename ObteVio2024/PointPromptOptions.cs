/*
 * Settings for a point prompt: the message, an empty-input flag, and a base point that
 * UseBasePoint switches on.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.Geometry;

    public class PointPromptOptions
    {
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }
}
