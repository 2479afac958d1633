// Members that only 009's copy of DemoController has, copied from ObteVio2024/LeftOut/Demo/DemoController.cs (010's copy is the one built).
using System;
using ObteVio.Demo.Tracks;

namespace ObteVio.Demo
{
    public partial class DemoController
    {
        /// <summary>
        /// The variant is read from TrackData, which is only filled by StartSolarEdgeDemo within
        /// the same session.
        /// </summary>
        private IDemoTrack CreateSolarEdgeTrack()
        {
            // Check if we have a stored variant
            if (CurrentState!.TrackData.TryGetValue("SolarEdgeVariant", out var variantObj) && variantObj is SolarEdgeVariant variant)
            {
                return new SolarEdgeTrack(variant);
            }
            // Default to panel-level monitoring
            return new SolarEdgeTrack();
        }
    }
}
