using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using DataStorage.Local.ServiceContracts;
using DataStorageClient;
using Xunit;

namespace Tests
{
    public class KeepAliveTests
    {
        private static bool WaitFor(Func<bool> condition, TimeSpan limit)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > limit)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The watchdog pings the node and calls the service 12 s after it starts, then after 4 s,
        /// 8 s...; two failed rounds in a row (4 s apart) abort the watched channel.
        /// </summary>
        [Fact]
        public void WatchedChannelStaysOpenWhileTheServerRunsAndIsAbortedAfterItStops()
        {
            using (var server = new TestServer())
            {
                ILocalService local = ProxyGenerator<ILocalService>.Proxy(ProxyEndpoint.Local, server.Host);
                var channel = (IClientChannel)local;
                long calls = server.Server.Store.CallsServed;
                try
                {
                    using (new ServiceKeepAlive(channel))
                    {
                        Assert.True(WaitFor(() => server.Server.Store.CallsServed > calls, TimeSpan.FromSeconds(20)), "no keep-alive check reached the server");
                        Assert.Equal(CommunicationState.Opened, channel.State);
                        Assert.True(local.IsServiceAlive());

                        server.Server.Dispose();
                        Assert.True(WaitFor(() => channel.State != CommunicationState.Opened, TimeSpan.FromSeconds(15)), "the channel was not aborted");
                        Assert.Equal(CommunicationState.Closed, channel.State);
                    }
                }
                finally
                {
                    // Under Mono, aborting a channel also aborts the channel factory it came from,
                    // which ProxyGenerator keeps for the process: drop it so later channels get a new one.
                    var factories = typeof(ProxyEndpoint).Assembly.GetType("DataStorageClient.ClientSideProxyFactory`1")
                        .MakeGenericType(typeof(ILocalService)).GetField("m_proxyFactories", BindingFlags.NonPublic | BindingFlags.Static);
                    ((IList)factories.GetValue(null)).Clear();
                }
            }
        }
    }
}
