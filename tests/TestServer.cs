using System;
using System.IO;
using System.Threading;
using StandInServer;

namespace Tests
{
    /// <summary>
    /// A stand-in server hosted in the test process on free loopback ports, with its own storage root
    /// and settings folder (node list file and profile), which the library's stand-ins read.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private static int sNextPort = 18800 + (System.Diagnostics.Process.GetCurrentProcess().Id % 500) * 20;

        public string Host { get; private set; }
        public string Accelerator { get; private set; }
        public string Root { get; private set; }
        public Server Server { get; private set; }

        public TestServer(bool withAccelerator = false, bool startAccelerator = true)
        {
            Host = "localhost:" + Interlocked.Increment(ref sNextPort);
            Accelerator = withAccelerator ? "localhost:" + Interlocked.Increment(ref sNextPort) : null;
            Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Server = new Server(Root, new[] { Host }, Accelerator != null && startAccelerator ? new[] { Accelerator } : new string[0]);
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
