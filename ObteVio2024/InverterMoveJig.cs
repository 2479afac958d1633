/*
 * Lets the user drag an inverter's position while previewing its homerun wiring and the live cable
 * length. Sampler stores each cursor point in mDragPt. WorldDraw then draws a marker square there
 * and calls BuildPolylineDictionary, which lays an axis through the point, routes each string's
 * start and end at right angles onto that axis and then along it to the point, and sums the
 * lengths. The total, in feet, updates the length form's labels along with a running minimum and
 * maximum. After the drag, CopyPolylineDictionary hands out a copy of the last routes keyed by
 * string tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Colors;

namespace ObteVio
{
    /// <summary>
    /// Custom Jig for placing Inverters
    /// </summary>

    public class InverterMoveJig : DrawJig
    {
        /// <summary>
        /// Candidate axis directions in radians; mAxisToggle picks the one BuildPolylineDictionary
        /// uses.
        /// </summary>
        private double[] mRotationAngles;
        private Point3d mInverterLocation;
        private int mInverter;
        public HomerunAxis mHomerunAxis = HomerunAxis.NotSet;
        public HomerunAxis mLastHomerunAxis= HomerunAxis.NotSet;
        public LineSegment2d mAxis;
        private List<StringTag> mStringTags;
        public Point2d mDragPt;
        public int mAxisToggle;
        /// <summary>
        /// Rebuilt from scratch on every redraw; each tag maps to two entries, the route from its
        /// string's start point and then from its end point, and an entry is null when no route was
        /// found.
        /// </summary>
        public Dictionary<StringTag, List<Polyline>> mPolylineDictionary;
        private HomeRunLengthForm mLengthForm;
        Editor Editor { get => Application.DocumentManager.MdiActiveDocument.Editor; }
        public Matrix3d UCS => Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;

        /// <summary>
        /// The drag point starts at the inverter's current location, so the first preview is drawn
        /// there.
        /// </summary>
        public InverterMoveJig(Point2d inverterLocation, int inverter, double[] rotationAngles, int axisToggle, List<StringTag> stringTags, HomeRunLengthForm lengthForm)
        {
            mInverterLocation = inverterLocation.as3d();
            mRotationAngles = rotationAngles;
            mStringTags = stringTags;
            mInverter = inverter;
            mAxisToggle = axisToggle;
            mPolylineDictionary = new Dictionary<StringTag, List<Polyline>>();
            mLengthForm = lengthForm;
            mDragPt = inverterLocation;
        }

        

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {

            JigPromptPointOptions jigOpts = new JigPromptPointOptions($"\nIndicate Inverter {mInverter} Position: ");

            jigOpts.UseBasePoint = false;

            jigOpts.UserInputControls = (UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByUCSDetect);
            jigOpts.Keywords.Add("Axis");
            jigOpts.AppendKeywordsToMessage = true;

            PromptPointResult res = prompts.AcquirePoint(jigOpts);


            // Only Cancel or Error stop the drag; every other status is handled as a new drag
            // point.
            if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.Error)
            {
                return SamplerStatus.Cancel;
            }
            else
            {
                mDragPt = res.Value.as2d();
                // OK is returned even when the point has not moved, so the preview and the length
                // form are refreshed on every sample.
                return SamplerStatus.OK;
            }
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            WorldGeometry wGeo = draw.Geometry;

            // Color index 1 draws the preview in red.
            draw.SubEntityTraits.Color = 1;
            
            if (wGeo != null)
            {
                // Corners 12 units either side of the drag point give a 24-unit square marker
                // centred on it.
                Point3d p1 = mDragPt.AddXY(-12, -12).as3d();
                Point3d p2 = mDragPt.AddXY(-12, 12).as3d();
                Point3d p3 = mDragPt.AddXY(12, 12).as3d();
                Point3d p4 = mDragPt.AddXY(12, -12).as3d();

                Polyline p = new Polyline() { Points = new Point3dCollection() { p1, p2, p3, p4, p1 } };
                wGeo.Polyline(p);

                

                double pathLength = BuildPolylineDictionary(wGeo);

                try
                {
                    // Lengths are divided by 12, so drawing units are treated as inches; for
                    // example, 360 units shows as 30.0 ft.
                    double pathLengthFt = pathLength / 12;
                    mLengthForm.mLengthLabel.Text = $"Total Homerun Length: {pathLengthFt:0.0} ft";

                    // The minimum and maximum are stored on the form and are not reset here, so
                    // they accumulate across redraws instead of reflecting only the current
                    // sample.
                    if (!mLengthForm.mMinimum.HasValue || pathLengthFt<mLengthForm.mMinimum.Value)
                    {
                        mLengthForm.mMinimumLabel.Text = $"Minimum: {pathLengthFt:0.0} ft";
                        mLengthForm.mMinimum = pathLengthFt;
                    }
                    if (!mLengthForm.mMaximum.HasValue || pathLengthFt > mLengthForm.mMaximum.Value)
                    {
                        mLengthForm.mMaximumLabel.Text = $"Maximum: {pathLengthFt:0.0} ft";
                        mLengthForm.mMaximum = pathLengthFt;
                    }



                }
                catch (Exception)
                {
                    // A failure while updating the form is swallowed, so the preview itself still
                    // counts as drawn.
                    return true;
                }

                
            }

            return true;
        }

        /// <summary>
        /// Returns an independent copy made of new tag objects with the same identifying values and
        /// new polylines with new point collections. The mString reference is shared. The jig's own
        /// dictionary is replaced on every redraw.
        /// </summary>
        public Dictionary<StringTag, List<Polyline>> CopyPolylineDictionary()
        {
            Dictionary<StringTag, List<Polyline>> newDict = new Dictionary<StringTag, List<Polyline>>();
            foreach (KeyValuePair<StringTag, List<Polyline>> kvp in mPolylineDictionary)
            {
                List<Polyline> originalPolylines = kvp.Value;
                List<Polyline> newPolylines = new List<Polyline>();
                StringTag st = kvp.Key;
                StringTag newStringTag = new StringTag(st.mTagObjectId, st.mHandle, new Point2d(st.mLocation.X, st.mLocation.Y), st.mRotation, st.mText, st.mString);
                
                
                foreach (Polyline ply in originalPolylines)
                {
                    Polyline newPolyline = new Polyline();
                    Point3dCollection pts = new Point3dCollection();

                    foreach (Point3d pt in ply.Points)
                    {
                        Point3d newPt = new Point3d(pt.X, pt.Y, pt.Z);
                        pts.Add(newPt);
                    }
                    newPolyline.Points = pts;
                    newPolylines.Add(newPolyline);
                }

                newDict.Add(newStringTag, newPolylines);
            }
            return newDict;
        }

        /// <summary>
        /// Recomputes the axis and every route for the current drag point and returns their summed
        /// length. Each route is drawn when geo is not null, and passing null computes routes and
        /// length without drawing.
        /// </summary>
        public double BuildPolylineDictionary(WorldGeometry geo)
        {
            double result = 0;
            mPolylineDictionary = new Dictionary<StringTag, List<Polyline>>();
            
            double axisAngle = mRotationAngles[mAxisToggle];
            // The inverter is placed at the drag point, so each route's last leg runs along the
            // axis to it.
            mInverterLocation = mDragPt.as3d();
            

            // The axis runs through the drag point at the selected angle and is extended by
            // App.gBigDistance, so perpendicular lines from distant strings can still meet it.
            mAxis = new LineSegment2d(mDragPt, mDragPt.Polar(axisAngle, 100));
            mAxis = mAxis.Extend(App.gBigDistance);
            int axisSide = mDragPt.FindSide(mAxis);
            // perpAngle is the axis direction turned 90 degrees: clockwise when FindSide returns
            // 1, counterclockwise otherwise. The cross line below extends both ways, so it is
            // perpendicular to the axis in either case.
            double perpAngle = 0;
            double axisVectorAngle = mAxis.StartPoint.GetVectorTo(mAxis.EndPoint).Angle;
            if (axisSide==1)
            {
                perpAngle = axisVectorAngle - Math.PI / 2;
            }
            else
            {
                perpAngle = axisVectorAngle + Math.PI / 2;
            }

            

            foreach (StringTag st in mStringTags)
            {
                // Tags without a string get no dictionary entry and add nothing to the length.
                if (st.mString == null)
                {
                    continue;
                }
                
                String stringHandle = st.mHandle.ToUpper();
                Point2d stringPoint = st.mString.mStartPt;
                // A long line through the string's start point, perpendicular to the axis, finds
                // its foot on the axis. For example, an axis at angle 0 through (0,0) and a start
                // at (120,240) give a foot at (120,0), with legs of 240 and 120 that add 360 to
                // the result.
                Point2d start = stringPoint.Polar(perpAngle, App.gBigDistance);
                Point2d end = stringPoint.Polar(perpAngle + Math.PI, App.gBigDistance);

                Point2d[] ipts = new LineSegment2d(start, end).IntersectWith(mAxis);
                Polyline pl = null;
                // Only a single intersection yields a route; otherwise pl stays null and null is
                // still recorded for this end.
                if (ipts != null && ipts.Count() == 1)
                {
                    pl = new Polyline();

                    pl.Points = new Point3dCollection() { stringPoint.as3d(), ipts.First().as3d(), mInverterLocation };
                    if (geo != null)
                    {
                        geo.Polyline(pl);
                    }
                    result += stringPoint.GetDistanceTo(ipts.First());
                    result += ipts.First().GetDistanceTo(mInverterLocation.as2d());
                }
                
                
                // Tags that are equal as keys share one list, so a repeated tag appends further
                // entries instead of throwing on Add.
                if (!mPolylineDictionary.ContainsKey(st))
                {
                    mPolylineDictionary.Add(st, new List<Polyline>() { pl });
                    
                }
                else
                {
                    mPolylineDictionary[st].Add(pl);
                    
                }

                // Resetting pl keeps the start route from being recorded again if the end point
                // finds no intersection.
                pl = null;
                // The string's end point goes through the same projection, adding a second route
                // and its length.
                stringPoint = st.mString.mEndPt;
                start = stringPoint.Polar(perpAngle, App.gBigDistance);
                end = stringPoint.Polar(perpAngle + Math.PI, App.gBigDistance);

                ipts = new LineSegment2d(start, end).IntersectWith(mAxis);
                if (ipts != null && ipts.Count() == 1)
                {
                    pl = new Polyline();

                    pl.Points = new Point3dCollection() { stringPoint.as3d(), ipts.First().as3d(), mInverterLocation };
                    if (geo != null)
                    {
                        geo.Polyline(pl);
                    }
                    result += stringPoint.GetDistanceTo(ipts.First());
                    result += ipts.First().GetDistanceTo(mInverterLocation.as2d());
                }

                if (!mPolylineDictionary.ContainsKey(st))
                {
                    mPolylineDictionary.Add(st, new List<Polyline>() { pl });
                    
                }
                else
                {
                    mPolylineDictionary[st].Add(pl);
                    
                }
            }
            return result;
        }
    }
}
