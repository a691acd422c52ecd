/*
 * Checks that both client libraries reach a running host and accelerator, and that the role
 * queries tell the two nodes apart: only the accelerator reports as accelerator node, and only the
 * host reports as host node.
 */
using Xunit;

namespace Tests
{
    public class LivenessTests
    {
        [Fact]
        public void LocalAndDataClientsSeeTheNodeAndItsRoles()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                Assert.True(DataStorageClient.DataStorageLocalClient.IsServiceAlive(server.Host));
                Assert.True(CommandServiceClient.DataStorageLocalClient.IsServiceAlive(server.Accelerator));
                Assert.True(DataStorageClient.DataStorageLocalClient.IsAcceleratorNode(server.Accelerator));
                Assert.False(DataStorageClient.DataStorageLocalClient.IsAcceleratorNode(server.Host));
                Assert.True(DataStorageClient.DataStorageDataClient.IsHostNode(server.Host));
                Assert.False(DataStorageClient.DataStorageDataClient.IsHostNode(server.Accelerator));
            }
        }
    }
}
