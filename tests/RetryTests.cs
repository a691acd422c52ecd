using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageClient;
using DataStorageClient.Exceptions;
using DataStorageServices;
using StandInServer;
using Xunit;
using CS = CommandServiceClient;
using Data001 = DataStorageClient.DataStorageDataClient;
using Data002 = CommandServiceClient.DataStorageDataClient;

namespace Tests
{
    public class RetryTests
    {
        [Fact]
        public async Task CommunicationFailureIsRetriedOnceAndTheFirstFailureIsThrown()
        {
            // Port 0 lets the system pick a free loopback port, which the node string then names.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string node = "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            string root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Server server = null;
            // The first connection is dropped once a server listens on the port; that server takes the retry.
            var dropper = Task.Run(() =>
            {
                TcpClient first = listener.AcceptTcpClient();
                // The listener is stopped before the Server is built so that the Server can listen
                // on the same port.
                listener.Stop();
                server = new Server(root, new[] { node }, new string[0]);
                first.Close();
            });
            try
            {
                // The client is expected to catch the failed first attempt, retry once against the
                // new server, and still throw the first failure.
                var e = Assert.Throws<ServerCommunicationException>(() => Data001.IdentifyModel(Models.User(), node, "Tower.rvt", false));
                await dropper;
                // The dropped connection is thrown, not the retry's missing-model fault.
                Assert.IsAssignableFrom<CommunicationException>(e.InnerException);
                Assert.IsNotType<FaultException<ModelMissingFault>>(e.InnerException);
                // Exactly one served call shows the retry ran once and no further attempt
                // followed.
                Assert.Equal(1, server.Store.CallsServed);
            }
            finally
            {
                // The task is awaited again so that server is assigned before Dispose, even when
                // an assertion has failed.
                await dropper;
                server.Dispose();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void RefusedServerOperationsAreSkippedWithoutACall()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                long calls = server.Server.Store.CallsServed;
                // This is a static flag, so the finally block must reset it or later tests would
                // also be skipped.
                RevitDBService.ServerBasedOperationAllowed = false;
                try
                {
                    Assert.Throws<ServerCommandSkippedException>(() => Data001.ModelExists(Models.User(), server.Host, "Tower.rvt"));
                    Assert.Throws<ServerCommandSkippedException>(() => Data001.UnlockData(Models.Token(server, identity, "Tower.rvt")));
                    // The command service client throws its own exception type for the same
                    // refusal.
                    Assert.Throws<CS.Exceptions.ServerCommandSkippedException>(() => Data002.IsServiceAlive(Models.User(), server.Host, server.Host));
                }
                finally
                {
                    RevitDBService.ServerBasedOperationAllowed = true;
                }
                // An unchanged count proves none of the three calls reached the server.
                Assert.Equal(calls, server.Server.Store.CallsServed);
            }
        }

        [Fact]
        public void HostFailoverMovesRoutingOffADeadAccelerator()
        {
            using (var server = new TestServer(withAccelerator: true, startAccelerator: false))
            {
                // The profile names an accelerator that never started, and clearing the cache
                // makes the client read this entry.
                server.WriteProfile("[DataStorageServer]\nRSACCELERATOR2014=" + server.Accelerator + "\n");
                TestServer.ForgetAccelerator();
                try
                {
                    ModelIdentity identity = Models.Create(server, "Tower.rvt");
                    var token = Models.Token(server, identity, "Tower.rvt");
                    Assert.Equal(server.Accelerator, ServerInfo.RevitServerAcceleratorNode(token));
                    EpisodeGuid creation;
                    Data001.LockData(token, 129u, Models.NoLocalVersion, out creation);

                    // BeginSave still succeeds, which means it moved to the host once the
                    // accelerator could not be reached.
                    Assert.True(Data001.BeginSave(token, new VersionNumber(0), false));
                    Assert.Equal(ConnectionState.Failover, NodeInfoManager.Instance.ConnectionState);
                    Assert.Equal(server.Host, ServerInfo.RevitServerAcceleratorNode(token));

                    // The command service client asked for the accelerator also answers through
                    // the host and records Failover on its own.
                    Assert.True(Data002.IsServiceAlive(Models.User(), server.Accelerator, server.Host));
                    Assert.Equal(CS.ServerInfo.ConnectionStateEnum.Failover, CS.ServerInfo.ConnectionState);
                }
                finally
                {
                    // Clearing the cache again keeps the dead accelerator out of later tests.
                    TestServer.ForgetAccelerator();
                }
            }
        }

        [Fact]
        public async Task PatientRetryWaitsOutLockContention()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                var token = Models.Token(server, identity, "Tower.rvt");
                EpisodeGuid creation;
                Data001.LockData(token, 129u, Models.NoLocalVersion, out creation);

                // The record is held for 1500 ms, so the unlock must keep retrying. The 1000 ms
                // floor below leaves slack for timing.
                var holder = Models.HoldLockRecordFor(server, identity, 1500);
                var watch = Stopwatch.StartNew();
                Assert.Equal(LockStatus.SuccessfulUnlock, Data001.UnlockData(token));
                Assert.True(watch.ElapsedMilliseconds >= 1000);
                // Awaiting the holder lets it finish before the server is disposed.
                await holder;
            }
        }
    }
}
