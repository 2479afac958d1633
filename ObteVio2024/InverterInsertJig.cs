/*
 * Drags a block reference interactively so its insertion point follows the cursor. Sampler reads a
 * point from the prompt and records it in mActualPoint. Update, which the jig calls after a sample
 * reports a change, copies that point into mInsPt and onto the block's Position. GetEntity exposes
 * the dragged entity once the drag is done.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public class InverterInsertJig : EntityJig
    {
        public Point3d mInsPt, mActualPoint;
        public PanelDef mPanelSettings;
        string mMessage;
        private BlockReference mBlockRef;
        private double mAngle;
        private bool mIncludeNextKeyword;
        private bool mIncludeFillKeyword;

        /// <summary>
        /// Seeds mInsPt and mAngle from the block reference's existing position and rotation before
        /// any sampling happens.
        /// </summary>
        public InverterInsertJig(string msg, BlockReference br) : base(br)
        {
            mMessage = msg;
            mBlockRef = br;
            mInsPt = mBlockRef.Position;
            mAngle = mBlockRef.Rotation;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {

            JigPromptPointOptions jigOpts = new JigPromptPointOptions();
            jigOpts.UserInputControls =
            (UserInputControls.Accept3dCoordinates |
            UserInputControls.NoNegativeResponseAccepted |
            UserInputControls.NullResponseAccepted);
            if (mIncludeNextKeyword)
            {
                jigOpts.Keywords.Add("Next");
            }
            if (mIncludeFillKeyword)
            {
                jigOpts.Keywords.Add("Fill");
            }
            jigOpts.Keywords.Add("Angle");
            jigOpts.AppendKeywordsToMessage = true;
            jigOpts.Message = mMessage;
            PromptPointResult res = prompts.AcquirePoint(jigOpts);
            // Because NullResponseAccepted is set, pressing Enter with no input arrives as
            // PromptStatus.None, and that is turned into a cancel so the drag ends.
            if (res.Status == PromptStatus.None)
            {
                return SamplerStatus.Cancel;
            }
            // Reporting NoChange when the sampled point is identical lets the jig skip Update and
            // the redraw for a cursor that has not moved.
            if (mActualPoint == res.Value)
            {
                return SamplerStatus.NoChange;
            }
            else
            {
                mActualPoint = res.Value;
                return SamplerStatus.OK;
            }
        }

        protected override bool Update()
        {
            mInsPt = mActualPoint;
            try
            {
                mBlockRef.Position = mInsPt;
            }
            catch (Exception)
            {

                // Returning false tells the jig the entity could not be updated for this sample.
                return false;
            }
            return true;
        }

        public Entity GetEntity()
        {
            return Entity;
        }
    }
}
