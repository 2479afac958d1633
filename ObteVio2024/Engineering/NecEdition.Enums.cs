namespace ObteVio.Engineering
{
    /// <summary>
    /// NEC edition. The <c>(int)</c> values equal the four-digit edition year.
    /// </summary>
    public enum NecEdition
    {
        /// <summary>No edition specified.</summary>
        Unspecified = 0,

        /// <summary>
        /// The numeric values are the edition years, so casting to int gives the year, for example
        /// 2020.
        /// </summary>
        Nec2017 = 2017,
        Nec2020 = 2020,
        Nec2023 = 2023,
    }

    /// <summary>
    /// Decision on whether a design may continue under a given edition.
    /// </summary>
    public enum NecEditionGateAction
    {
        Proceed = 0,
        Ask = 1,
        Refuse = 2,
    }
}
