/*
 * Immutable outcome of an entity pick: the prompt status plus the picked object id and point,
 * which keep their default values when only a status is given.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public class EntityPickResult
    {
        public PromptResultStatus Status { get; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }

        public EntityPickResult(
            PromptResultStatus status,
            ObjectId objectId = default,
            Point3d pickedPoint = default)
        {
            Status = status;
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }
    }
}
