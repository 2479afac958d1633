namespace ObteVio
{
    /// <summary>
    /// Where the module data used for NEC 690 wire/conduit sizing comes from.
    /// </summary>
    public enum ModuleSizingSourceKind
    {
        /// <summary>Bundled CEC listed PV module data.</summary>
        Cec,

        /// <summary>PAN or OND file selected in the panel library.</summary>
        Library,

        /// <summary>The older free-form module ID field.</summary>
        LegacyLibrary,

        /// <summary>Nothing chosen, or the chosen module has no usable data.</summary>
        Missing,
    }
}
