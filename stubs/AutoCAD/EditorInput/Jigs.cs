// Stand-in for AutoCAD's jigs (Autodesk.AutoCAD.EditorInput; AutoCAD is not rebuilt). There is no
// cursor to drag: Editor.Drag asks the jig's sampler once, and the prompt inside it (AcquirePoint)
// is answered from the host's script like any other point prompt. The jig then redraws (DrawJig:
// WorldDraw into the stand-in's WorldDraw, which keeps what is drawn; EntityJig: Update) and Drag
// returns the status of that answer.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80, NoNegativeResponseAccepted = 0x4, NullResponseAccepted = 0x8,
        GovernedByUCSDetect = 0x1000
    }

    public abstract partial class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions() : base("") { }
        protected JigPromptOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public partial class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    /// <summary>What the jig's sampler asks with; each acquire reads one script answer.</summary>
    public sealed partial class JigPrompts
    {
        private readonly Editor editor;
        internal JigPrompts(Editor editor) { this.editor = editor; }
        internal PromptResult Last { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var r = editor.AcquireJigPoint(options);
            Last = r;
            return r;
        }
    }

    public abstract partial class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        /// <summary>Shows the jig's current state; false when the jig could not.</summary>
        internal abstract bool Redraw();
    }

    public abstract partial class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        /// <summary>What the last redraw drew.</summary>
        internal GraphicsInterface.WorldDraw LastDraw { get; private set; }
        internal override bool Redraw()
        {
            LastDraw = new GraphicsInterface.WorldDraw();
            return WorldDraw(LastDraw);
        }
    }

    public abstract partial class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity ?? throw new ArgumentNullException(nameof(entity)); }
        protected Entity Entity { get; }
        protected abstract bool Update();
        internal override bool Redraw() => Update();
    }

    public sealed partial class Editor
    {
        /// <summary>
        /// One round of the drag: the sampler takes one answer; unless it cancels, the jig is
        /// redrawn; the answer's status (OK, Keyword, None) is the drag's result.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            var status = jig.Sample(prompts);
            var answer = prompts.Last;
            if (status == SamplerStatus.Cancel || answer == null || answer.Status == PromptStatus.Cancel || answer.Status == PromptStatus.Error)
                return new PromptResult(PromptStatus.Cancel, null);
            jig.Redraw();
            return new PromptResult(answer.Status, answer.StringResult);
        }

        /// <summary>A jig's point prompt: a point, a keyword, or Enter when a null response is accepted.</summary>
        internal PromptPointResult AcquireJigPoint(JigPromptPointOptions o)
        {
            while (true)
            {
                var s = Answer(o.FullMessage, out var st);
                if (st != PromptStatus.OK) return new PromptPointResult(st, null, lastPoint);
                if (s.Length == 0)
                {
                    // The cursor has not moved, so the current point is the last one.
                    if ((o.UserInputControls & UserInputControls.NullResponseAccepted) != 0) return new PromptPointResult(PromptStatus.None, "", lastPoint);
                    AcadStandIn.Session.Write("\nPoint or option keyword required.");
                    continue;
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k.GlobalName, lastPoint);
                if (TryParsePoint(s, out var p)) { lastPoint = p; return new PromptPointResult(PromptStatus.OK, null, p); }
                AcadStandIn.Session.Write("\nPoint or option keyword required.");
            }
        }
    }
}
