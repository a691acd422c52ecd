using System;
using System.IO;
using System.Threading;
using StandInServer;
using Xunit;

// The libraries keep process-wide state (node cache, accelerator, retry objects): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A stand-in server hosted in the test process on free loopback ports, with its own storage root
    /// and settings folder (node list file nodes.ini naming the host, and profile.ini), which the library's
    /// stand-ins read through DATASTORAGE_SETTINGS.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private static int sNextPort = 18800 + (System.Diagnostics.Process.GetCurrentProcess().Id % 500) * 20;

        public string Host { get; private set; }
        public string Accelerator { get; private set; }
        public string Root { get; private set; }
        public string Settings { get; private set; }
        public Server Server { get; private set; }

        public TestServer(bool withAccelerator = false, bool startAccelerator = true)
        {
            Host = "localhost:" + Interlocked.Increment(ref sNextPort);
            Accelerator = withAccelerator ? "localhost:" + Interlocked.Increment(ref sNextPort) : null;
            Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Settings = Root + "-settings";
            Directory.CreateDirectory(Settings);
            File.WriteAllText(Path.Combine(Settings, "nodes.ini"), Host + Environment.NewLine);
            WriteProfile(string.Empty);
            Environment.SetEnvironmentVariable("DATASTORAGE_SETTINGS", Settings);
            Server = new Server(Root, new[] { Host }, Accelerator != null && startAccelerator ? new[] { Accelerator } : new string[0]);
        }

        /// <summary>
        /// Clears the accelerator part 001 caches for the process once read: under Mono its setter cannot
        /// store the user-scope variable, so the cache cannot be reset through the library.
        /// </summary>
        public static void ForgetAccelerator()
        {
            typeof(DataStorageClient.ServerInfo).GetField("sCurrentRevitServerAccelerator", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, string.Empty);
        }

        public void WriteProfile(string text)
        {
            File.WriteAllText(Path.Combine(Settings, "profile.ini"), text);
        }

        public void Dispose()
        {
            Server.Dispose();
            ForgetAccelerator();
            DataStorageClient.NodeInfoManager.Instance.ConnectionState = DataStorageClient.ConnectionState.None;
            CommandServiceClient.ServerInfo.ConnectionState = CommandServiceClient.ServerInfo.ConnectionStateEnum.None;
            Autodesk.Revit.RS.Common.ClientServer.Proxy.ProxyProvider.Instance.ClearProxyCache();
            try { Directory.Delete(Root, true); Directory.Delete(Settings, true); } catch (IOException) { }
        }
    }
}
