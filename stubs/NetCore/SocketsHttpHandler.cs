// Stand-in for .NET Core's System.Net.Http.SocketsHttpHandler (not in .NET Framework 4.8), with only
// the members the script host calls; requests go through the framework's HttpClientHandler.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public sealed class SocketsHttpHandler : HttpMessageHandler
    {
        private readonly HttpClientHandler inner = new HttpClientHandler();
        private readonly HttpMessageInvoker invoker;

        public SocketsHttpHandler() { invoker = new HttpMessageInvoker(inner, false); }

        public bool AllowAutoRedirect
        {
            get => inner.AllowAutoRedirect;
            set => inner.AllowAutoRedirect = value;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => invoker.SendAsync(request, cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing) { invoker.Dispose(); inner.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
