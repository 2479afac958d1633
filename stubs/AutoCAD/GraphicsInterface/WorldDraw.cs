// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface drawing context (AutoCAD is not
// rebuilt). There is no screen: what a jig draws is kept as world-space polylines (the model
// transforms pushed at the time applied) with the colour set when each was drawn.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>A polyline to draw: just its points.</summary>
    public partial class Polyline
    {
        public Polyline() { }
        public Point3dCollection Points { get; set; } = new Point3dCollection();
    }

    public partial class SubEntityTraits
    {
        public short Color { get; set; } = 7;
    }

    public partial class WorldDraw
    {
        internal WorldDraw() { Geometry = new WorldGeometry(this); }
        public WorldGeometry Geometry { get; }
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }

    public partial class WorldGeometry
    {
        private readonly WorldDraw owner;
        private readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>();
        internal WorldGeometry(WorldDraw owner) { this.owner = owner; }
        /// <summary>What was drawn: colour index and world points of each polyline.</summary>
        internal List<KeyValuePair<short, Point3d[]>> Drawn { get; } = new List<KeyValuePair<short, Point3d[]>>();

        public bool Polyline(Polyline polylineObj)
        {
            var m = transforms.Count == 0 ? Matrix3d.Identity : transforms.Peek();
            var pts = new List<Point3d>();
            foreach (var p in polylineObj.Points) pts.Add(p.TransformBy(m));
            Drawn.Add(new KeyValuePair<short, Point3d[]>(owner.SubEntityTraits.Color, pts.ToArray()));
            return false;
        }

        /// <summary>Pushed transforms compose: the new one applies after those already pushed.</summary>
        public bool PushModelTransform(Matrix3d matrix)
        {
            transforms.Push(transforms.Count == 0 ? matrix : transforms.Peek() * matrix);
            return true;
        }

        public bool PopModelTransform()
        {
            if (transforms.Count > 0) transforms.Pop();
            return true;
        }
    }
}
