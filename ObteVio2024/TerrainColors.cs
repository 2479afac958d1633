using Autodesk.AutoCAD.Colors;

namespace ObteVio
{
    // TerrainColors.cs
    //
    // Maps a slope bucket to an AutoCAD true color:
    //   Green  -> green
    //   Yellow -> gold/yellow
    //   anything else (Red) -> red
    internal static class TerrainColors
    {
        /// <summary>
        /// Any bucket other than Green or Yellow, including values added to the enum later, falls
        /// through to red.
        /// </summary>
        internal static Color BucketColor(SlopeBucket bucket)
        {
            switch (bucket)
            {
                case SlopeBucket.Green:
                    return Color.FromRgb(0, 200, 0); // green
                case SlopeBucket.Yellow:
                    return Color.FromRgb(255, 200, 0); // gold/yellow
                default:
                    return Color.FromRgb(220, 0, 0); // red
            }
        }
    }
}
