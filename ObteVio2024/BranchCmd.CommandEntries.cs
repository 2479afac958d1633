using System;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Places one device, or with addAll a full set sized from the unassigned strings. Thin
        /// wrapper that runs InverterAddInternalAsync through the AutoCAD async pump, so the
        /// caller returns once the placement has finished.
        /// </summary>
        public void InverterAdd(bool addAll, bool demo)
        {
            try
            {
                CommandThreadAsyncPump.Run(() => InverterAddInternalAsync(addAll, demo), AutoCadUiPump.Pump, 50);
            }
            catch (Exception ex)
            {
                mWriter?.WriteMessage($"\nCommand failed: {ex.GetType().Name}: {ex.Message}\n");
                try { Telemetry.TrackException(ex, "InverterAdd.SyncWrapper"); } catch { }
            }
        }

        /// <summary>
        /// Assigns the unassigned strings to the placed devices. forceCloudAuto skips the mode
        /// prompt and the pattern path. Thin wrapper that runs AssignStringsCmd through the
        /// AutoCAD async pump.
        /// </summary>
        public void AssignStrings(bool forceCloudAuto)
        {
            try
            {
                CommandThreadAsyncPump.Run(() => AssignStringsCmd(forceCloudAuto), AutoCadUiPump.Pump, 50);
            }
            catch (Exception ex)
            {
                mWriter?.WriteMessage($"\nCommand failed: {ex.GetType().Name}: {ex.Message}\n");
                try { Telemetry.TrackException(ex, "AssignStrings.SyncWrapper"); } catch { }
            }
        }
    }
}
