/*
 * Returns the Rooftop module list: the same 20 modules in the same order as Ground Mount, with
 * DemoTrack.Rooftop passed to project setup, inverter placement and central inverter. Each call
 * creates new instances.
 */
using System.Collections.Generic;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Tracks
{
    /// <summary>
    /// Rooftop track — same module flow as Ground Mount.
    /// </summary>
    public static class RooftopTrackV3
    {
        public static List<IDemoModule> CreateModules()
        {
            // This list is built independently of the other tracks, so adding or reordering a
            // module here affects only Rooftop.
            return new List<IDemoModule>
            {
                new AuthenticationModule(),
                new ProjectSetupModule(DemoTrack.Rooftop),
                new PanelGroupsModule(),
                new StringGenerationModule(),
                new StringEditingModule(),
                new InverterPlacementModule(DemoTrack.Rooftop),
                new MpptBalancingModule(),
                new HomerunRoutingModule(),
                new CentralInverterModule(DemoTrack.Rooftop),
                new CableExportModule(),
                new HardwareManagementModule(),
                new StringSizingModule(),
                new OptimizerSizingModule(),
                new CableSizingConceptsModule(),
                new SettingsReferenceModule(),
                new ProjectPresetsModule(),
                new DesignProfilesModule(),
                new ZoneHeightsModule(),
                new ReOptIntegrationModule(),
                new TransitionModule(),
            };
        }
    }
}
