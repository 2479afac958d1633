using System.Collections.Generic;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Tracks
{
    /// <summary>
    /// SolarEdge track — no string generation, string editing, MPPT balancing,
    /// central inverter or zone heights modules.
    /// </summary>
    public static class SolarEdgeTrackV3
    {
        /// <summary>
        /// Builds a fresh list per call. It leaves out the string generation, string editing, MPPT
        /// balancing, central inverter and zone heights modules that the other two tracks include.
        /// </summary>
        public static List<IDemoModule> CreateModules()
        {
            // Order matches the other tracks with those modules removed, so the modules that
            // remain are taught in the same relative order.
            return new List<IDemoModule>
            {
                new AuthenticationModule(),
                new ProjectSetupModule(DemoTrack.SolarEdge),
                new PanelGroupsModule(),
                // No string generation module for SolarEdge
                new InverterPlacementModule(DemoTrack.SolarEdge),
                // No MPPT balancing for SolarEdge
                new HomerunRoutingModule(),
                // No central inverter for SolarEdge
                new CableExportModule(),
                new HardwareManagementModule(),
                new StringSizingModule(),
                new OptimizerSizingModule(),
                new CableSizingConceptsModule(),
                new SettingsReferenceModule(),
                new ProjectPresetsModule(),
                new DesignProfilesModule(),
                // No zone heights for SolarEdge
                new ReOptIntegrationModule(),
                new TransitionModule(),
            };
        }
    }
}
