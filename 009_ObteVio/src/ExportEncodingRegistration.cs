using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Registers the code-pages encoding provider so exports can use legacy code pages.
    /// </summary>
    public static class ExportEncodingRegistration
    {
        public static void RegisterCodePages()
        {
            // Must run before any export asks for a legacy code-page encoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
