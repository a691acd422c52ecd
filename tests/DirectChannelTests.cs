using System;
using System.ServiceModel;
using DataStorage.Data.ServiceContracts;
using DataStorage.Local.ServiceContracts;
using DataStorage.Permissions.ServiceContracts;
using DataStorageClient;
using Xunit;

namespace Tests
{
    /// <summary>The direct channels ProxyGenerator builds: to the local service, to central, and to central via local.</summary>
    public class DirectChannelTests
    {
        /// <summary>
        /// Shared by all tests.
        /// </summary>
        private static readonly DataStorageDataContract.ServiceSessionToken Token =
            new DataStorageDataContract.ServiceSessionToken("tester", Environment.MachineName, Guid.NewGuid().ToString());

        /// <summary>
        /// The proxies are channels, so they can be cast to IClientChannel to close them.
        /// </summary>
        private static void Close(object channel)
        {
            ((IClientChannel)channel).Close();
        }

        [Fact]
        public void LocalChannelsReachTheNamedNode()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                // Both endpoint kinds are expected to address the LocalStreaming path on the node
                // that was named.
                foreach (var endpoint in new[] { ProxyEndpoint.Local, ProxyEndpoint.FastResponseLocal })
                {
                    ILocalService local = ProxyGenerator<ILocalService>.Proxy(endpoint, server.Accelerator);
                    Assert.Equal("net.tcp://" + server.Accelerator + "/LocalService/LocalService.svc/LocalStreaming",
                        ((IClientChannel)local).RemoteAddress.Uri.ToString());
                    Assert.True(local.IsServiceAlive());
                    Assert.False(local.IsCentralServer());
                    Close(local);
                }

                string central;
                // Asking the host gives true and its own name.
                Assert.True(ProxyGenerator<ILocalService>.GetCentralServerName(server.Host, out central));
                Assert.Equal(server.Host, central);
                // Asking the accelerator gives false, yet the out value is still filled with the
                // host's name.
                Assert.False(ProxyGenerator<ILocalService>.GetCentralServerName(server.Accelerator, out central));
                Assert.Equal(server.Host, central);
                // Closes and drops the cached local proxies, so a later test does not get channels
                // to this disposed server.
                LocalServiceProxyCollection.DeleteAllProxies();
            }
        }

        [Fact]
        public void CentralChannelsAskTheLocalServiceForTheCentralName()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                // The channel is built from the accelerator's name but addresses the host's data
                // path, so the central name is taken from the accelerator's local service.
                IDataService data = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, server.Accelerator);
                var channel = (IClientChannel)data;
                Assert.Equal("net.tcp://" + server.Host + "/DataService/DataService.svc/netTcp", channel.RemoteAddress.Uri.ToString());
                // Via equals the remote address: the call goes straight to the host.
                Assert.Equal(channel.RemoteAddress.Uri, channel.Via);
                Assert.True(data.IsServiceAlive(Token));
                Close(data);

                IPermissionsCentralService permissions = ProxyGenerator<IPermissionsCentralService>.Proxy(ProxyEndpoint.NonStreamingPermissionsCentral, server.Accelerator);
                // Authority is the node as "name[:port]", so the whole node string is compared.
                Assert.Equal(server.Host, ((IClientChannel)permissions).RemoteAddress.Uri.Authority);
                Assert.True(permissions.IsServiceAlive(Token));
                Close(permissions);
                LocalServiceProxyCollection.DeleteAllProxies();
            }
        }

        [Fact]
        public void ViaLocalChannelsAddressCentralAndTravelThroughTheLocalNode()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                // Here the message is addressed to the host's data path but is sent over the
                // accelerator's LocalStreaming connection, and the call is still expected to
                // succeed.
                IDataService data = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal, server.Accelerator);
                var channel = (IClientChannel)data;
                Assert.Equal("net.tcp://" + server.Host + "/DataService/DataService.svc/netTcp", channel.RemoteAddress.Uri.ToString());
                Assert.Equal("net.tcp://" + server.Accelerator + "/LocalService/LocalService.svc/LocalStreaming", channel.Via.ToString());
                Assert.True(data.IsServiceAlive(Token));
                Close(data);

                // This overload takes both the local and the central node, and Via is expected to
                // point at the local one.
                IPermissionsCentralService permissions = ProxyGenerator<IPermissionsCentralService>.Proxy(ProxyEndpoint.FastResponsePermissions, server.Accelerator, server.Host);
                Assert.Equal(server.Accelerator, ((IClientChannel)permissions).Via.Authority);
                Assert.True(permissions.IsServiceAlive(Token));
                Close(permissions);
                LocalServiceProxyCollection.DeleteAllProxies();
            }
        }

        [Fact]
        public void LocalServiceProxiesAreCachedPerNameAndMode()
        {
            using (var server = new TestServer())
            {
                ILocalService fast = LocalServiceProxyCollection.GetLocalServiceProxy(server.Host, true);
                // The cache matches names without regard to case: the upper-cased name gives the
                // same instance.
                Assert.Same(fast, LocalServiceProxyCollection.GetLocalServiceProxy(server.Host.ToUpperInvariant(), true));
                ILocalService normal = LocalServiceProxyCollection.GetLocalServiceProxy(server.Host, false);
                // The fast-response flag is part of the cache key, so the same name gives a second
                // proxy.
                Assert.NotSame(fast, normal);
                Assert.True(normal.IsServiceAlive());

                LocalServiceProxyCollection.DeleteAllProxies();
                // DeleteAllProxies closes the cached channels, and the next request builds a new
                // one.
                Assert.Equal(CommunicationState.Closed, ((IClientChannel)fast).State);
                Assert.NotSame(fast, LocalServiceProxyCollection.GetLocalServiceProxy(server.Host, true));
                LocalServiceProxyCollection.DeleteAllProxies();
            }
        }

        [Fact]
        public void ANodeThatDoesNotAnswerIsNotAlive()
        {
            string dead;
            // Disposing the server at once leaves a node name with nothing listening.
            using (var server = new TestServer())
                dead = server.Host;
            // DataStorageDataClient and CommandServiceClient.DataStorageDataClient take this other
            // session-token type.
            var token = new Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceSessionToken("tester", Environment.MachineName, Guid.NewGuid().ToString());

            // Each liveness check is expected to return false, not throw, when the node does not
            // answer.
            Assert.False(DataStorageLocalClient.IsServiceAlive(dead));
            Assert.False(DataStorageDataClient.IsServiceAlive(token, dead));
            Assert.False(CommandServiceClient.DataStorageLocalClient.IsServiceAlive(dead));
            Assert.False(CommandServiceClient.DataStorageDataClient.IsServiceAlive(token, dead, dead));
        }
    }
}
