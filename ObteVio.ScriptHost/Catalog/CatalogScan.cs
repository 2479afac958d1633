/*
 * Plain holder for two strings and two counts, settable inside the assembly, with no logic.
 */
namespace ObteVio.ScriptHost.Catalog
{
    internal sealed class CatalogScan
    {
        internal string Level { get; set; }
        internal string Path { get; set; }
        internal int Retained { get; set; }
        internal long Ignored { get; set; }
    }
}
