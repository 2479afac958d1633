// Stand-in for AutoCAD's 3D solid entity (AutoCAD is not rebuilt): solid modelling is not
// modelled; a Solid3d carries the common entity properties and, once CreateFrustum has built it,
// the frustum gives its extents (MoreEntities.cs).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Solid3d : Entity
    {
        public Solid3d() { }
    }
}
