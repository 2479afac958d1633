// Stand-in for AutoCAD's Autodesk.AutoCAD.BoundaryRepresentation namespace (AutoCAD is not
// rebuilt). The B-rep of a region (faces, loops, line edges) is in DatabaseServices/RegionsAndBoundaries.cs.
