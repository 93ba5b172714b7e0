using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// The program keeps its log, options and Mono's printing state in statics: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VanzariPrint.Tests
{
    static class Ajutor
    {
        public static string DosarNou()
        {
            string d = Path.Combine(Path.GetTempPath(), "vp-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int PortLiber()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }
}
