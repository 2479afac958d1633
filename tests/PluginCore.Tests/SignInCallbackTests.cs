using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>LEAFLOGIN's loopback callback under Mono, with the code-pages provider App.Initialize registers.</summary>
    public class SignInCallbackTests
    {
        // The callback address is pinned by the code (http://localhost:8080/callback/): wait while
        // another run on this machine holds the port.
        private static void WaitForFreePort()
        {
            for (var until = DateTime.UtcNow.AddMinutes(4); DateTime.UtcNow < until; Thread.Sleep(1000))
            {
                try { var probe = new TcpListener(IPAddress.Loopback, 8080); probe.Start(); probe.Stop(); return; }
                catch (SocketException) { }
            }
        }

        [Fact]
        public async Task Stray_and_forged_callbacks_get_the_codes_answer_and_the_login_waits_on_until_cancelled()
        {
            ExportEncodingRegistration.RegisterCodePages();
            WaitForFreePort();
            using (var progress = new ProgressSession("LEAFLOGIN", "LEAFLOGIN - waiting for OAuth consent", canCancel: true, renderTarget: ProgressRenderTarget.None))
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                var login = Auth0Service.LoginAsync(progress);
                foreach (var query in new[] { "error=access_denied", "code=abc&state=wrong" })
                {
                    HttpResponseMessage answer = null;
                    for (int i = 0; answer == null && i < 50; i++)
                        try { answer = await http.GetAsync("http://localhost:8080/callback/?" + query); }
                        catch (HttpRequestException) { await Task.Delay(200); }   // not listening yet
                    Assert.Equal((HttpStatusCode.BadRequest, "Invalid sign-in callback."), (answer.StatusCode, await answer.Content.ReadAsStringAsync()));
                }
                await Task.Delay(200);   // the answer reaches the client before the loop takes up its wait again
                Assert.False(login.IsCompleted);   // an ignored callback leaves the listener up
                Auth0Service.CancelLogin();   // LEAFCANCELLOGIN
                var result = await login;
                Assert.Equal((false, "Login cancelled"), (result.Success, result.Error));
            }
        }

        [Fact]
        public async Task A_cancelled_login_leaves_no_unobserved_faulted_task_behind()
        {
            WaitForFreePort();
            GC.Collect(); GC.WaitForPendingFinalizers();   // earlier tests' leftovers are not this login's
            Exception unobserved = null;
            EventHandler<UnobservedTaskExceptionEventArgs> record = (s, e) => unobserved = e.Exception;
            TaskScheduler.UnobservedTaskException += record;
            try
            {
                using (var progress = new ProgressSession("LEAFLOGIN", "LEAFLOGIN - waiting for OAuth consent", canCancel: true, renderTarget: ProgressRenderTarget.None))
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var login = Auth0Service.LoginAsync(progress);
                    HttpResponseMessage answer = null;   // a stray callback: the listener is up and waits again
                    for (int i = 0; answer == null && i < 50; i++)
                        try { answer = await http.GetAsync("http://localhost:8080/callback/?code=abc&state=wrong"); }
                        catch (HttpRequestException) { await Task.Delay(200); }
                    progress.RequestCancel();   // the loader's Cancel: the wait ends as at the timeout
                    Assert.Equal("Login cancelled", (await login).Error);
                }
                // Pool threads move on from the closed listener's callback, then its tasks are collected.
                for (int i = 0; i < 10 && unobserved == null; i++)
                {
                    await Task.WhenAll(Enumerable.Range(0, 64).Select(_ => Task.Delay(20)));
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                }
                Assert.Null(unobserved);
            }
            finally { TaskScheduler.UnobservedTaskException -= record; }
        }
    }
}
