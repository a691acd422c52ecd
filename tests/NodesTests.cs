using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using Command = CommandServiceClient.ServerInfo;
using Info = DataStorageClient.ServerInfo;

namespace Tests
{
    /// <summary>Which nodes the clients know of: the node list file, the host nodes, the accelerator.</summary>
    public class NodesTests
    {
        /// <summary>A loopback node where nothing listens.</summary>
        private static string DeadNode()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "localhost:" + port;
        }

        /// <summary>
        /// 001 keeps the accelerator in a process-wide cache once it is non-empty (and under Mono
        /// SetCurrentRevitServerAccelerator cannot clear it): empty it around the tests that read it.
        /// </summary>

        [Fact]
        public void HostNodesAreTheListedNodesThatAnswerAsHosts()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                string dead = DeadNode();
                File.WriteAllText(Path.Combine(server.Settings, "nodes.ini"),
                    string.Join(Environment.NewLine, server.Host, server.Accelerator, dead));

                ArrayList nodes;
                Assert.True(Info.RevitServerNodes(out nodes));
                Assert.Equal(new[] { server.Host, server.Accelerator, dead }, nodes.ToArray());

                // The dead node makes the lookup fail, but the hosts found are still returned.
                Assert.False(Info.RevitServerHostNodes(out nodes));
                Assert.Equal(new[] { server.Host }, nodes.ToArray());

                File.Delete(Path.Combine(server.Settings, "nodes.ini"));
                Assert.False(Info.RevitServerNodes(out nodes));
                Assert.Null(nodes);
                Assert.False(Info.RevitServerHostNodes(out nodes));
                Assert.Empty(nodes);
            }
        }

        /// <summary>
        /// With no user or machine variable (Mono stores neither), 001 reads the accelerator from the
        /// profile. The reads that leave it empty come first: a valid name is then kept.
        /// </summary>
        [Fact]
        public void AcceleratorIsReadFromTheProfile()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                TestServer.ForgetAccelerator();
                try
                {
                    Assert.Equal(string.Empty, Info.CurrentRevitServerAccelerator());
                    Assert.Equal(Environment.MachineName, Info.currentLocalServer());
                    foreach (string none in new[] { "None", "NONE", "-", "not a server name!" })
                    {
                        server.WriteProfile("[DataStorageServer]" + Environment.NewLine + "RSACCELERATOR2014=" + none);
                        Assert.Equal(string.Empty, Info.CurrentRevitServerAccelerator());
                    }

                    server.WriteProfile("[DataStorageServer]" + Environment.NewLine + "RSACCELERATOR2014=" + server.Accelerator);
                    DataStorageServices.RevitDBService.ServerUIDisabled = true;
                    Assert.Equal(string.Empty, Info.CurrentRevitServerAccelerator());
                    DataStorageServices.RevitDBService.ServerUIDisabled = false;

                    Assert.Equal(server.Accelerator, Info.CurrentRevitServerAccelerator());
                    Assert.Equal(server.Accelerator, Info.currentLocalServer());
                    server.WriteProfile(string.Empty);
                    Assert.Equal(server.Accelerator, Info.CurrentRevitServerAccelerator());
                }
                finally
                {
                    DataStorageServices.RevitDBService.ServerUIDisabled = false;
                    TestServer.ForgetAccelerator();
                }
            }
        }

        /// <summary>
        /// 002 takes a given accelerator as it is; without one it reads the user, then the machine
        /// variable, and when both are missing (always under Mono) returns empty and fails over.
        /// </summary>
        [Fact]
        public void CommandClientAcceleratorIsTheGivenOneOrNone()
        {
            Command.ConnectionState = Command.ConnectionStateEnum.None;
            Assert.Equal("accel:18809", Command.CurrentRevitServerAccelerator("accel:18809", "host"));
            Assert.Equal(" None ", Command.CurrentRevitServerAccelerator(" None ", "host"));
            Assert.Equal(Command.ConnectionStateEnum.None, Command.ConnectionState);
            Assert.Equal(string.Empty, Command.CurrentRevitServerAccelerator(string.Empty, "host"));
            Assert.Equal(Command.ConnectionStateEnum.Failover, Command.ConnectionState);
            Assert.Equal(string.Empty, Command.CurrentRevitServerAccelerator(null, "host"));
            Command.ConnectionState = Command.ConnectionStateEnum.None;
        }
    }
}
