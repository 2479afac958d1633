/*
 * Exact text values for the installation design setting, such as ISettings.InstallationDesign.
 */
namespace ObteVio
{
    public static class InstallationDesign
    {
        public const string Roof = "Roof";
        public const string Ground = "Ground";
    }
}
