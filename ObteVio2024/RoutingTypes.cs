/*
 * Enums shared by cable routing and NEC sizing: conductor and conduit materials, cost profiles,
 * routing graph node and edge kinds, installation method, phase and load type, plus bend radius
 * standards in the Routing namespace.
 */
namespace ObteVio
{
    public enum NecConductorMaterial
    {
        /// <summary>
        /// This is separate from NecConduitMaterial: Aluminum is 1 here but also 1 there beside PVC
        /// and Steel, so the two enums must not be cast into each other.
        /// </summary>
        Copper,
        Aluminum,
    }

    public enum RoutingCostProfile
    {
        MinimizeWire,
        BalancedRooftop,
        MaximizeTraySharing,
    }

    public enum RoutingNodeType
    {
        StringEndpoint,
        Inverter,
        Junction,
    }

    public enum EdgeType
    {
        CableTray,
        UnderPanelHarness,
    }

    public enum NecInstallation
    {
        Raceway,
        CableTray,
        DirectBuried,
        FreeAir,
    }

    public enum NecPhase
    {
        DC,
        SinglePhaseAC,
        ThreePhaseAC,
    }

    public enum NecLoadType
    {
        Feeder,
        Motor,
    }

    public enum NecConduitMaterial
    {
        PVC,
        Aluminum,
        Steel,
    }
}

namespace ObteVio.Routing
{
    public enum BendRadiusStandard
    {
        Nec300_34_PowerLowVoltage,
        Nec300_34_ShieldedMediumVoltage,
        Nec392_CableTray,
    }
}
