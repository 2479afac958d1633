namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// AddInverter / AddAllInverters / LEAFDEVICESCLOUD entry: runs the placement on the command
        /// thread with the AutoCAD UI pumped between awaits, as the other async Branch commands do.
        /// </summary>
        public void InverterAdd(bool addAll, bool demo)
        {
            CommandThreadAsyncPump.Run(() => InverterAddInternalAsync(addAll, demo), AutoCadUiPump.Pump, 50);
        }

        /// <summary>
        /// AssignStrings / LEAFASSIGNSTRINGSCLOUD entry; forceCloudAuto skips the mode prompt and
        /// always runs the cloud assignment.
        /// </summary>
        public void AssignStrings(bool forceCloudAuto)
        {
            CommandThreadAsyncPump.Run(() => AssignStringsCmd(forceCloudAuto), AutoCadUiPump.Pump, 50);
        }
    }
}
