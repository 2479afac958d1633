using System;
using System.IO;
using Xunit;

namespace ObteVio.Tests
{
    public class CancelLoginStartTests
    {
        // LEAFCANCELLOGIN, which LEAFLOGIN's own "login already in progress" message names, runs at the start
        // like the other sign-in commands instead of meeting the Branch gate.
        [Fact]
        public void CancelLogin_RunsAtTheStart()
        {
            var home = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
            try
            {
                string output = Repo.RunHost("LEAFCANCELLOGIN\n", home, "ObteVio.Loader2024.dll");
                Assert.Contains("Login cancelled. You can now run LEAFLOGIN again.", output);
                Assert.DoesNotContain("This is a Branch design command", output);
            }
            finally { try { Directory.Delete(home, true); } catch { } }
        }
    }
}
