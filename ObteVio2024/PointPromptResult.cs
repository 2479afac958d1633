/*
 * Immutable outcome of a point prompt; Value is the default Point3d, (0,0,0), when only a status
 * is given, as for cancelled prompts.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public class PointPromptResult
    {
        public PromptResultStatus Status { get; }
        public Point3d Value { get; }

        public PointPromptResult(
            PromptResultStatus status,
            Point3d value = default)
        {
            Status = status;
            Value = value;
        }
    }
}
