/*
 * Returns the ordered module list for the Ground Mount track, building new instances on each call
 * so that no module state carries over between runs. Of the 20 modules, project setup, inverter
 * placement and central inverter receive DemoTrack.GroundMount; the rest take no track argument.
 */
using System.Collections.Generic;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Tracks
{
    /// <summary>
    /// Ground Mount track — geometry zones with heights.
    /// </summary>
    public static class GroundMountTrackV3
    {
        public static List<IDemoModule> CreateModules()
        {
            // Authentication comes first and the transition module last; moving an entry changes
            // its position in the returned sequence.
            return new List<IDemoModule>
            {
                new AuthenticationModule(),
                new ProjectSetupModule(DemoTrack.GroundMount),
                new PanelGroupsModule(),
                new StringGenerationModule(),
                new StringEditingModule(),
                new InverterPlacementModule(DemoTrack.GroundMount),
                new MpptBalancingModule(),
                new HomerunRoutingModule(),
                new CentralInverterModule(DemoTrack.GroundMount),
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
