using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ObteVio
{
    /// <summary>
    /// Previews a red path from each string's start and end points to the axis, then on to the
    /// inverter, while the user drags to choose the homerun direction.
    /// </summary>
    public class StringHomerunJig : DrawJig
    {
        private double mRotationAngle;
        private Point3d mInverterLocation;
        private LineSegment2d mXAxis;
        private LineSegment2d mYAxis;
        private String mInverter;
        public Point2d mDragPt;    // point to drag to side of X and Y axis line
        public LineSegment2d mAxis;
        public HomerunAxis mHomerunAxis = HomerunAxis.NotSet;
        public HomerunAxis mLastHomerunAxis = HomerunAxis.NotSet;
        private List<StringTag> mStringTags;

        /// <summary>
        /// Shows the StringHomerun Rays
        /// </summary>
        /// <param name="inverterLocation">Inverter Location</param>
        /// <param name="inverter">Inverter Name</param>
        /// <param name="rotationAngle">Inverter Block Rotation</param>
        /// <param name="cAxis">StringHomerun Rotation Axis</param>
        /// <param name="xAxis">X Axis</param>
        /// <param name="yAxis">Y Axis</param>
        /// <param name="stringTags">The list of Strings that get homeruns</param>
        public StringHomerunJig(
            Point2d inverterLocation,
            String inverter,
            double rotationAngle,
            LineSegment2d cAxis,
            LineSegment2d xAxis,
            LineSegment2d yAxis,
            List<StringTag> stringTags)
        {
            // Stored in 3D because it is the last vertex of every preview polyline.
            mInverterLocation = inverterLocation.as3d();
            mRotationAngle = rotationAngle;
            mXAxis = xAxis;
            mYAxis = yAxis;
            mStringTags = stringTags;
            mInverter = inverter;
            mAxis = cAxis;
        }

        /// <summary>
        /// This function does user input
        /// </summary>
        /// <param name="prompts">User Input Prompting</param>
        /// <returns>Cancel if the prompt was cancelled or failed, otherwise OK</returns>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jigOpts = new JigPromptPointOptions("\nIndicate Homerun Direction Back to Inverter " + mInverter + ": ");
            jigOpts.UseBasePoint = false;
            jigOpts.UserInputControls = (
                 UserInputControls.GovernedByUCSDetect
               | UserInputControls.Accept3dCoordinates
               | UserInputControls.NullResponseAccepted);
            jigOpts.Keywords.Add("Axis");
            jigOpts.AppendKeywordsToMessage = true;
            var result = prompts.AcquirePoint(jigOpts);
            // Only Cancel and Error end the drag; every other status, keywords included, keeps
            // sampling.
            if (result.Status == PromptStatus.Cancel || result.Status == PromptStatus.Error)
            {
                return SamplerStatus.Cancel;
            }

            // "Transform" the point to the "native" UCS
            // since all our items have been generated in OCS
            Point3d currentPt = result.Value;
            // This transform and the PushModelTransform(UCS) in WorldDraw are a pair: mDragPt and
            // the drawn paths share one frame, so changing one means changing the other.
            Point3d transformedPt = currentPt.TransformBy(UCS.Inverse());
            mDragPt = transformedPt.as2d();
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            WorldGeometry g = draw.Geometry;
            draw.SubEntityTraits.Color = 1;    // red

            // If drawing in AutoCAD, that
            // pointer is only defined in some cases...
            if (g != null)
            {
                // We were called by Editor.Drag
                g.PushModelTransform(UCS);      // "Transforms" it from the OCS to the "native" UCS

                // draw from each string origin and string end to the axis, then on to the inverter
                int side = mDragPt.FindSide(mAxis);
                double homerunDirection = 0.0;
                double axisOffsetAngle = mAxis.StartPoint.GetVectorTo(mAxis.EndPoint).Angle;
                if (side == 1)
                    homerunDirection = axisOffsetAngle - Math.PI / 2;
                else
                    homerunDirection = axisOffsetAngle + Math.PI / 2;

                // Tags without an mString are skipped and draw nothing.
                foreach (StringTag stringTag in mStringTags)
                {
                    if (stringTag.mString != null)
                    {
                        Point2d pt = stringTag.mString.mStartPt;
                        // The segment is extended App.gBigDistance in both directions from the
                        // string point so that it reaches the axis.
                        Point2d ptb = pt.Polar(homerunDirection, App.gBigDistance);
                        Point2d ptc = pt.Polar(homerunDirection + Math.PI, App.gBigDistance);
                        LineSegment2d lineSeg = new LineSegment2d(ptb, ptc);
                        Point2d[] pts = lineSeg.IntersectWith(mAxis);

                        // A path is drawn only when the segment meets the axis at exactly one
                        // point. A segment that is parallel to the axis, or too short to reach it,
                        // draws nothing for that end.
                        if (pts != null && pts.Count() == 1)
                        {
                        Polyline poly1 = new Polyline();
                        poly1.Points = new Point3dCollection(new[] { pt.as3d(), pts.First().as3d(), mInverterLocation });
                        g.Polyline(poly1);
                        }
                        // The end point gets the same treatment as the start point, so each string
                        // can show up to two paths.
                        pt = stringTag.mString.mEndPt;
                        ptb = pt.Polar(homerunDirection, App.gBigDistance);
                        ptc = pt.Polar(homerunDirection + Math.PI, App.gBigDistance);
                        lineSeg = new LineSegment2d(ptb, ptc);
                        pts = lineSeg.IntersectWith(mAxis);

                        if (pts != null && pts.Count() == 1)
                        {
                            Polyline poly2 = new Polyline();
                        poly2.Points = new Point3dCollection(new[] { pt.as3d(), pts.First().as3d(), mInverterLocation });
                        g.Polyline(poly2);
                        }
                    }
                }
                // Must match the PushModelTransform above; otherwise the UCS transform stays on
                // the geometry stack.
                g.PopModelTransform();
            }

            return true;
        }

        // a few helper properties
        private Editor Editor
        {
            get { return Application.DocumentManager.MdiActiveDocument.Editor; }
        }
        /// <summary>
        /// Read from the active document on every call, so a document must be open while the jig
        /// runs.
        /// </summary>
        public Matrix3d UCS
        {
            get { return Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem; }
        }
    }
}
