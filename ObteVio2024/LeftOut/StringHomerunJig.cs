/*
 * Previews homerun routing while the user drags a point. Each sample turns the cursor position
 * into UCS coordinates. The redraw then runs a line from each string tag's start and end points,
 * perpendicular to the axis segment, to the axis and on to the inverter location. Sampler stores
 * the drag point and WorldDraw reads it, so the two share that state; WorldDraw draws inside a
 * pushed UCS transform, so all stored points are treated as UCS coordinates.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Collections.Generic;
using System.Linq;

using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    public class StringHomerunJig : DrawJig
    {
        double mRotationAngle;
        Point3d mInverterLocation;
        /// <summary>
        /// The segment that each string end is projected onto before running to the inverter.
        /// </summary>
        public LineSegment2d mAxis;
        LineSegment2d mXAxis;
        LineSegment2d mYAxis;
        string mInverter;
        /// <summary>
        /// Tags whose mString is null are skipped when drawing.
        /// </summary>
        List<StringTag> mStringTags;
        public Point2d mDragPt;

        public HomerunAxis mHomerunAxis = HomerunAxis.NotSet;
        public HomerunAxis mLastHomerunAxis = HomerunAxis.NotSet;


        public StringHomerunJig(Point2d inverterLocation, 
            string inverter, 
            double rotationAngle, 
            LineSegment2d cAxis, 
            LineSegment2d xAxis, 
            LineSegment2d yAxis, 
            List<StringTag> stringTags) {
            
            // Used as the last vertex of every preview polyline.
            this.mInverterLocation = inverterLocation.as3d();
            this.mRotationAngle = rotationAngle;
            this.mXAxis = xAxis;
            this.mYAxis = yAxis;
            this.mStringTags = stringTags;
            this.mInverter = inverter;
            this.mAxis = cAxis;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts) {
            // The prompt names the inverter, and the Axis keyword is appended to the message.
            JigPromptPointOptions options = new JigPromptPointOptions("\nIndicate Homerun Direction Back to Inverter " + this.mInverter + ": ");
            options.UseBasePoint = false;
            options.UserInputControls = UserInputControls.GovernedByUCSDetect | UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted;
            options.Keywords.Add("Axis");
            options.AppendKeywordsToMessage = true;
            PromptPointResult res = prompts.AcquirePoint(options);
            // Only Cancel and Error end the jig; other statuses, such as a keyword or an empty
            // response, fall through and update the drag point.
            if( res.Status == PromptStatus.Cancel || res.Status == PromptStatus.Error) {
                return SamplerStatus.Cancel;
            }
            Point3d new3dPt = res.Value;
            // Converts the acquired point with the inverse UCS, to match the UCS model transform
            // pushed in WorldDraw.
            Point3d newPt = new3dPt.TransformBy(this.UCS.Inverse());
            mDragPt = newPt.as2d();
            // Never returns NoChange, so every sample leads to a redraw.
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw) {
            WorldGeometry geo = draw.Geometry;
            draw.SubEntityTraits.Color = (short)1;
            if( geo != null) {
                // Pushed so that the UCS coordinates below are drawn in place; it must stay paired
                // with the pop after the loop.
                geo.PushModelTransform(this.UCS);
                int side = mDragPt.FindSide(this.mAxis);
                double newAngle = 0;
                // The direction of the axis plus or minus a quarter turn gives a perpendicular.
                // For example, for an axis from (0,0) to (10,0) the angle is 0, so side 1 gives
                // -π/2, and a start point (3,5) then meets the axis at (3,0).
                double prAngle = this.mAxis.StartPoint.GetVectorTo(this.mAxis.EndPoint).Angle;
                if ( side == 1 ) {
                    newAngle = prAngle - (Math.PI / 2);
                }
                else {
                    newAngle = prAngle + (Math.PI / 2);
                }
               
                foreach (var st in this.mStringTags) {
                    if (st.mString != null) {
                        Point2d startPt = st.mString.mStartPt;
                        // The segment reaches App.gBigDistance both ways from the point, so the
                        // axis is found on either side, provided it lies within that distance.
                        Point2d newStartPt1 = startPt.Polar(newAngle, App.gBigDistance);
                        Point2d newStartPt2 = startPt.Polar(newAngle + Math.PI, App.gBigDistance);
                        Point2d[] interPts = new LineSegment2d(newStartPt1, newStartPt2).IntersectWith(this.mAxis);
                        // Nothing is drawn when the perpendicular misses the axis segment, for
                        // example when the point lies beyond the segment's ends.
                        if (interPts != null && interPts.Count() == 1) {
                            // A temporary polyline used only for drawing; it is never added to the
                            // database and is disposed once drawn.
                            using (Polyline l1 = new Polyline()) {
                            l1.Points = new Point3dCollection()
                            {
                                startPt.as3d(),
                                interPts.First().as3d(),
                                this.mInverterLocation
                            };
                            geo.Polyline(l1);
                            }
                        }
                        // The end point is projected in the same way as the start point.
                        Point2d endPt = st.mString.mEndPt;
                        Point2d newEndPt1 = endPt.Polar(newAngle, App.gBigDistance);
                        Point2d newEndPt2 = endPt.Polar(newAngle + Math.PI, App.gBigDistance);
                        interPts = new LineSegment2d(newEndPt1, newEndPt2).IntersectWith(this.mAxis);
                        if (interPts != null && interPts.Count() == 1) {
                            using (Polyline l1 = new Polyline()) {
                            l1.Points = new Point3dCollection()
                            {
                                endPt.as3d(),
                                interPts.First().as3d(),
                                this.mInverterLocation
                            };
                            geo.Polyline(l1);
                            }
                        }
                    }
                }

                geo.PopModelTransform();
            }
            return true;
        }

        Editor Editor
        {
            get
            {
                return Acad.DocumentManager.MdiActiveDocument.Editor;
            }
        }

        /// <summary>
        /// Read fresh from the active document on every access, so a UCS change during the drag is
        /// picked up.
        /// </summary>
        public Matrix3d UCS
        {
            get
            {
                return Acad.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            }
        }
    }
}
