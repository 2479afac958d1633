// Stand-in for the maps proxy: `mono maps-proxy.exe <terrain.xml> <lat> <lon> [port]` serves the LandXML
// surface, its local origin placed at lat, lon, on 127.0.0.1 (a free port unless one is given) until it is
// stopped, after printing its base address for LEAF_MAPS_PROXY_BASE_URL.
using System;
using System.Globalization;
using System.Threading;

namespace MapsProxy
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3 && args.Length != 4) { Console.Error.WriteLine("usage: maps-proxy <terrain.xml> <lat> <lon> [port]"); return 2; }
            var inv = CultureInfo.InvariantCulture;
            using (var server = MapsServer.Start(args[0], double.Parse(args[1], inv), double.Parse(args[2], inv), args.Length == 4 ? int.Parse(args[3], inv) : 0))
            {
                Console.WriteLine("maps-proxy " + server.BaseUri.ToString().TrimEnd('/'));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
