// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime.ProgressMeter (AutoCAD is not rebuilt): AutoCAD
// shows it on the status bar; the stand-in writes the message when it starts and counts the steps.
namespace Autodesk.AutoCAD.Runtime
{
    public partial class ProgressMeter : DisposableWrapper
    {
        internal string Message { get; private set; }
        internal int Limit { get; private set; } = 100;
        internal int Position { get; private set; }
        internal bool Running { get; private set; }

        public void Start(string displayString)
        {
            Message = displayString ?? ""; Position = 0; Running = true;
            AcadStandIn.Session.Write("\n" + Message + "\n");
        }
        public void SetLimit(int max) { Limit = max; }
        public void MeterProgress() { if (Running && Position < Limit) Position++; }
        public void Stop() { Running = false; }
        protected override void DeleteUnmanagedObject() => Stop();
    }
}
