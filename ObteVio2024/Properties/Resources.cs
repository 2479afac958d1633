// The plug-in's resources as the code reads them (Properties.Resources). No resource file came with
// the sources, so each value is built from what the code shows it is: Version is the plug-in's
// version (the same assembly version the host bridge reports), Cancel is the progress window's
// cancel button image, drawn here as a plain red cross.
namespace ObteVio.Properties
{
    internal static class Resources
    {
        private static global::System.Drawing.Bitmap cancel;

        /// <summary>The plug-in assembly's version, e.g. "1.2.6.0".</summary>
        internal static string Version
        {
            get { return typeof(Resources).Assembly.GetName().Version?.ToString() ?? "unknown"; }
        }

        /// <summary>A 24 x 24 red cross on a transparent background; one shared instance.</summary>
        internal static global::System.Drawing.Bitmap Cancel
        {
            get
            {
                if (cancel == null)
                {
                    var bmp = new global::System.Drawing.Bitmap(24, 24);
                    using (var g = global::System.Drawing.Graphics.FromImage(bmp))
                    using (var pen = new global::System.Drawing.Pen(global::System.Drawing.Color.Firebrick, 3f))
                    {
                        g.SmoothingMode = global::System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(global::System.Drawing.Color.Transparent);
                        g.DrawLine(pen, 5, 5, 19, 19);
                        g.DrawLine(pen, 19, 5, 5, 19);
                    }
                    cancel = bmp;
                }
                return cancel;
            }
        }
    }
}
