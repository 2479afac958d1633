namespace ObteVio
{
    /// <summary>
    /// Wording for the panel group tool's "no panels found" dead end. On a board whose panels sit
    /// inside rack blocks (Terabase/Gamechange), there is no loose panel block to find, and the
    /// dialog looked like a do-nothing button.
    /// </summary>
    public static class PanelGroupZeroFoundHint {
        /// <summary>
        /// solarEdgeFlow selects the wording that refers to the "Rack blocks" choice in the dialog.
        /// Otherwise the text points to the Settings option.
        /// </summary>
        public static string Text(bool solarEdgeFlow, bool rackBlocksSelected) {
            if (!solarEdgeFlow)
                return "No panels were found, so no panel groups were created. If the panels sit "
                     + "inside rack blocks, turn on Extract Panels from Rack Blocks in Settings and "
                     + "create the groups again.";
            if (rackBlocksSelected)
                return "No panels were found in the rack blocks, so no panel groups were created. "
                     + "Select the rack blocks themselves at the prompt and create the groups again.";
            return "No panels were found, so no panel groups were created. If the panels sit inside "
                 + "rack blocks, choose Rack blocks above and create the groups again.";
        }
    }
}
