using System;

namespace ObteVio.CableSizing
{
    /// <summary>
    /// Conduit type. It decides the internal area used for fill.
    /// </summary>
    public enum NecConduitType
    {
        /// <summary>EMT — Electrical Metallic Tubing.</summary>
        EMT,
        /// <summary>PVC Schedule 40 rigid nonmetallic conduit.</summary>
        PvcSch40,
        /// <summary>PVC Schedule 80 rigid nonmetallic conduit.</summary>
        PvcSch80,
        /// <summary>RMC — Rigid Metal Conduit.</summary>
        RMC,
        /// <summary>LFNC-B — Liquidtight Flexible NonMetallic Conduit, Type B.</summary>
        LFNC_B,
    }

    /// <summary>
    /// Conductor insulation type. It decides the ampacity column used.
    /// </summary>
    public enum NecInsulationType
    {
        /// <summary>THWN-2 — typical building wire in conduit/raceway.</summary>
        THWN2,
        /// <summary>XHHW-2 — cross-linked polyethylene.</summary>
        XHHW2,
        /// <summary>USE-2 — direct-burial service-entrance cable.</summary>
        USE2,
        /// <summary>Bare conductor.</summary>
        Bare,
    }
}
