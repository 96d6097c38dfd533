using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ScanService;
using Xunit;

// The console's tests redirect Console, which every part writes to.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PProConnect.Tests
{
    /// <summary>
    /// Starts the service stand-in in-process on a free loopback port, with an empty store of its own.
    /// </summary>
    internal static class StandIn
    {
        public static string Start(out string sStore)
        {
            string sUrl = "http://127.0.0.1:" + FreePort() + "/";
            sStore = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            StubService service = new StubService(sUrl, sStore);
            new Thread(service.Run) { IsBackground = true }.Start();
            return sUrl;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }
    }
}
