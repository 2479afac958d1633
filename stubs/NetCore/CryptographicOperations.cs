// Stand-in for .NET Core's System.Security.Cryptography.CryptographicOperations (not in .NET
// Framework 4.8), with only the member the plug-in calls: ZeroMemory, which ZalleTorWebViewControl
// uses to wipe its host secret on dispose. It takes the byte array the caller holds.
using System.Runtime.CompilerServices;

namespace System.Security.Cryptography
{
    public static class CryptographicOperations
    {
        /// <summary>Sets every byte of the buffer to zero. Not inlined or optimised, so the wipe
        /// is not dropped as a dead store.</summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void ZeroMemory(byte[] buffer)
        {
            if (buffer == null) return;
            Array.Clear(buffer, 0, buffer.Length);
        }
    }
}
