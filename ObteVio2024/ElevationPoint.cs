/*
 * Holds one geographic sample: latitude, longitude, elevation in meters, and a flag marking
 * fabricated values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
	public class ElevationPoint
	{
		public double Lat { get; set; }
		public double Lon { get; set; }
		public double ElevationMeters { get; set; }
		public bool IsFabricated { get; set; }
	}
}
