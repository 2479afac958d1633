// Stand-in for the tool registry server: `mono tool-registry.exe <folder>` serves the folder on
// 127.0.0.1 until standard input closes, after printing its base URI and its test key.
using System;

namespace ToolRegistry
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: tool-registry <folder>"); return 2; }
            using (var server = RegistryServer.Start(args[0]))
            {
                Console.WriteLine("registry " + server.BaseUri);
                Console.WriteLine("key " + server.KeyId + " " + server.PublicKeyHex);
                while (Console.In.ReadLine() != null) { }
            }
            return 0;
        }
    }
}
