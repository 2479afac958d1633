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
            Encoding.RegisterProvider(new CodePagesButSystemDefault());
        }

        /// <summary>
        /// The package's provider, but the system default (code page 0) is left to the runtime: the
        /// package asks kernel32 for it, which Mono lacks, and Mono's HttpListener asks for it.
        /// </summary>
        private sealed class CodePagesButSystemDefault : EncodingProvider
        {
            public override Encoding GetEncoding(int codepage) =>
                codepage == 0 ? null : CodePagesEncodingProvider.Instance.GetEncoding(codepage);

            public override Encoding GetEncoding(string name) => CodePagesEncodingProvider.Instance.GetEncoding(name);
        }
    }
}
