using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Tracks
{
    /// <summary>
    /// Ground Mount V3 track definition — the full 20-module walkthrough.
    /// Uses the shared drawing on its own dedicated tab ("Demo — Ground Mount").
    /// </summary>
    public static class GroundMountTrackV3
    {
        /// <summary>
        /// The list order is the step order the learner walks through, and the trailing numbered
        /// comments track that position. Inserting or removing a module shifts every later number,
        /// so renumber the comments to match.
        /// </summary>
        public static System.Collections.Generic.List<IDemoModule> CreateModules()
        {
            // A new list and new module instances are built on every call. Callers can therefore
            // keep per-run state in the modules without it leaking into another run of the same
            // track.
            return new System.Collections.Generic.List<IDemoModule>
            {
                new AuthenticationModule(),     //  1. Sign in — prerequisite for everything
                new ProjectSetupModule(DemoTrack.GroundMount),  //  2. Ground mount orientation + row direction
                new PanelGroupsModule(),        //  3. MANDATORY: Panel type + orientation selection
                new StringGenerationModule(),   //  4. MANDATORY: New unified workflow (wizard → preview → create)
                new StringEditingModule(),      //  5. Optional: Continuation, LCR edit, min/max, view panels
                new InverterPlacementModule(DemoTrack.GroundMount), //  6. Optimizer-output strings → inverter stations
                new MpptBalancingModule(),      //  7. Optional: Balance strings across MPPT trackers
                new HomerunRoutingModule(),     //  8. Ground mount HR routing via combiner boxes
                new CentralInverterModule(DemoTrack.GroundMount),   //  9. Fixed-tilt with central inverters
                new CableExportModule(),        // 10. HR panel assignments + conductor summary + BOQ
                new HardwareManagementModule(), // 11. Analytics workflow for equipment
                new StringSizingModule(),       // 12. Custom wire method per string (NEC 310.12, NEC 240.4)
                new OptimizerSizingModule(),    // 13. Run Calculation preview → create conductors
                new CableSizingConceptsModule(), /* 14. Per-string wire concepts: ampacity, derating, fuse, VD walkthrough */
                new SettingsReferenceModule(),  // 15. Settings and references for cable sizing
                new ProjectPresetsModule(),     // 16. Save and load project configurations
                new DesignProfilesModule(),     // 17. Copy designs between drawings and tracks
                new ZoneHeightsModule(),        // 18. Optional: Property height zones
                new ReOptIntegrationModule(),   // 19. Optional: REopt cost integration
                new TransitionModule()          // 20. Move to Your Drawing
            };
        }
    }

    /// <summary>
    /// Rooftop V3 track.
    /// Uses the shared drawing on its own dedicated tab ("Demo — Rooftop").
    /// </summary>
    public static class RooftopTrackV3
    {
        /// <summary>
        /// This track mirrors the ground-mount sequence module for module. Only the DemoTrack
        /// argument passed to the track-aware modules differs, which lets them switch to rooftop
        /// wording and behaviour.
        /// </summary>
        public static System.Collections.Generic.List<IDemoModule> CreateModules()
        {
            return new System.Collections.Generic.List<IDemoModule>
            {
                new AuthenticationModule(),     //  1. Sign in — prerequisite for everything
                new ProjectSetupModule(DemoTrack.Rooftop),      //  2. Roofplane setback configuration
                new PanelGroupsModule(),        //  3. MANDATORY: Panel type + orientation selection
                new StringGenerationModule(),   //  4. MANDATORY: New unified workflow
                new StringEditingModule(),      //  5. Optional: Continuation, LCR edit, min/max, view panels
                new InverterPlacementModule(DemoTrack.Rooftop), //  6. Optimizer-output strings → inverter stations
                new MpptBalancingModule(),      //  7. Optional: Balance strings across MPPT trackers
                new HomerunRoutingModule(),     //  8. Rooftop HR routing via roofplane labels
                new CentralInverterModule(DemoTrack.Rooftop),       //  9. Roofplane-based central inverter
                new CableExportModule(),        // 10. HR panel assignments + conductor summary + BOQ
                new HardwareManagementModule(), // 11. Analytics workflow for equipment
                new StringSizingModule(),       // 12. Custom wire method per string (NEC 310.12, NEC 240.4)
                new OptimizerSizingModule(),    // 13. Run Calculation preview → create conductors
                new CableSizingConceptsModule(), /* 14. Per-string wire concepts: ampacity, derating, fuse, VD walkthrough */
                new SettingsReferenceModule(),  // 15. Settings and references for cable sizing
                new ProjectPresetsModule(),     // 16. Save and load project configurations
                new DesignProfilesModule(),     // 17. Copy designs between drawings and tracks
                new ZoneHeightsModule(),        // 18. Optional: Property height zones
                new ReOptIntegrationModule(),   // 19. Optional: REopt cost integration
                new TransitionModule()          // 20. Move to Your Drawing
            };
        }
    }

    /// <summary>
    /// SolarEdge V3 track.
    /// SE440 panels, S500 HD-Wave optimizer, SE3000H-US inverters.
    /// </summary>
    public static class SolarEdgeTrackV3
    {
        /// <summary>
        /// This is a shorter, 15-step sequence. It has no string generation, string editing, MPPT
        /// balancing, central inverter or zone height steps. Code that indexes modules by position
        /// must not assume the other tracks' numbering here.
        /// </summary>
        public static System.Collections.Generic.List<IDemoModule> CreateModules()
        {
            // The inverter step comes fourth here, directly after panel groups, because no string
            // generation or editing modules come before it on this track.
            return new System.Collections.Generic.List<IDemoModule>
            {
                new AuthenticationModule(),         //  1. Sign in — prerequisite for everything
                new ProjectSetupModule(DemoTrack.SolarEdge), //  2. SolarEdge preset (3000W, 15.5A) + optimizer setup
                new PanelGroupsModule(),            //  3. MANDATORY: SE440 + HD-Wave S500
                new InverterPlacementModule(DemoTrack.SolarEdge),   //  4. SE3000H-US inverter placement
                new HomerunRoutingModule(),         //  5. SolarEdge polyline HR routing
                new CableExportModule(),            //  6. HR panel assignments + conductor summary + BOQ
                new HardwareManagementModule(),     //  7. Analytics workflow for equipment
                new StringSizingModule(),           //  8. SolarEdge NEC 690.8 + 310.15 sizing
                new OptimizerSizingModule(),        //  9. Run Calculation preview → create conductors
                new CableSizingConceptsModule(), /* 10. Per-string wire concepts: ampacity, derating, fuse, VD walkthrough */
                new SettingsReferenceModule(),      // 11. Settings and references for cable sizing
                new ProjectPresetsModule(),         // 12. Save and load project configurations
                new DesignProfilesModule(),         // 13. Copy designs between drawings and tracks
                new ReOptIntegrationModule(),       // 14. Optional: REopt cost integration
                new TransitionModule()              // 15. Move to Your Drawing (no MPPT balancing)
            };
        }
    }
}
