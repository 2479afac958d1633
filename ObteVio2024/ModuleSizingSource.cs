/*
 * Chooses where module sizing data comes from, preferring the CEC list, then the library, then the
 * legacy library, and reports Missing when none has the module. MissingMessage supplies the
 * user-facing text.
 */
namespace ObteVio;

public static class ModuleSizingSource
{
    public static ModuleSizingSourceKind Resolve(bool inCecList, bool inLibrary, bool inLegacyLibrary)
    {
        if (inCecList)
        {
            return ModuleSizingSourceKind.Cec;
        }

        if (inLibrary)
        {
            return ModuleSizingSourceKind.Library;
        }

        return inLegacyLibrary ? ModuleSizingSourceKind.LegacyLibrary : ModuleSizingSourceKind.Missing;
    }

    public static string MissingMessage(string moduleName)
        => $"Module '{moduleName}' is not in the CEC list or in the module library, so String Sizer cannot compute its string length. Add it to the module library or choose another module.";
}
