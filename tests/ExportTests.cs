/*
 * Tests that export a central model into one local zip file through both client libraries, and
 * that check the download a file export relies on. Each test starts a TestServer and builds a
 * model with Models.Create. It compares the archive's sorted entries with Expected and checks
 * afterwards that the data lock is free again through AssertUnlocked. The refusal test reads the
 * store's CallsServed counter before and after bad calls, to show that argument checks run before
 * any request reaches the server.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Xunit;

namespace Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Turns each archive entry into "name=text" and sorts the result, so the comparison does
        /// not depend on the order of entries in the zip; for example, Stream1.dat holding "content
        /// of Stream1.dat" gives "Stream1.dat=content of Stream1.dat".
        /// </summary>
        private static string[] ZipEntries(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
                return archive.Entries.Select(entry => entry.FullName + "=" + new StreamReader(entry.Open()).ReadToEnd()).OrderBy(e => e).ToArray();
        }

        /// <summary>
        /// The two entries an export of a model created with streams Stream1.dat and Stream2.dat
        /// must yield, already in sorted order to match ZipEntries.
        /// </summary>
        private static readonly string[] Expected = { "Stream1.dat=content of Stream1.dat", "Stream2.dat=content of Stream2.dat" };

        /// <summary>The lock was released: another user sees the data as not in use.</summary>
        private static void AssertUnlocked(TestServer server, ModelIdentity identity, string path)
        {
            // The list call is made with a token for the user "other"; FilesTests shows it returns
            // InUse while another user holds the data lock, so Valid here means the export's lock
            // is gone.
            ArrayList files;
            Assert.Equal(ValidationStatus.Valid, DataStorageClient.DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(Models.Token(server, identity, path, "other"), out files));
        }

        [Fact]
        public void CentralModelBecomesOneLocalFile()
        {
            using (var server = new TestServer())
            {
                var identity = Models.Create(server, "Projects/Tower.rvt", "Stream1.dat", "Stream2.dat");
                // The folder holds the destination file and a pre-created backup folder next to
                // it, which the export is expected to remove.
                string folder = Models.TempFile(null);
                string destination = Path.Combine(folder, "Tower.rvt"), backup = Path.Combine(folder, "Tower_backup");
                Directory.CreateDirectory(backup);

                // A successful export returns true.
                Assert.True(DataStorageClient.DataStorageToolClient.CreateRvtFileFromCentralModel(new ModelLocation(server.Host, "Projects/Tower.rvt"), destination, "ann", "", false, false));

                Assert.Equal(Expected, ZipEntries(destination));
                // The backup folder created before the export no longer exists afterwards.
                Assert.False(Directory.Exists(backup));
                AssertUnlocked(server, identity, "Projects/Tower.rvt");
                // The test removes its own folder, because it created it.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ExportRefusesBadArgumentsBeforeAnyCallAndAnUnavailableLock()
        {
            using (var server = new TestServer())
            {
                var identity = Models.Create(server, "Tower.rvt", "Stream1.dat");
                var location = new ModelLocation(server.Host, "Tower.rvt");
                string existing = Models.TempFile("old"), destination = Models.TempFile(null);
                // Snapshot of the store's request counter, compared again after the two refused
                // calls.
                long calls = server.Server.Store.CallsServed;

                Assert.Throws<DataStorageClient.Exceptions.DestinationPathExistsException>(() =>
                    DataStorageClient.DataStorageToolClient.CreateRvtFileFromCentralModel(location, existing, "ann", "", false, false));
                // The same destination is used again below, so this call must fail on its
                // arguments alone: an empty third argument raises ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => DataStorageClient.DataStorageToolClient.CreateRvtFileFromCentralModel(location, destination, "", "", false, true));
                // An unchanged count shows that neither refusal contacted the server.
                Assert.Equal(calls, server.Server.Store.CallsServed);

                // The data lock record is held by another operation: the server refuses the lock
                // (contention, which is not retried as Busy is) and nothing is downloaded.
                using (new FileStream(Path.Combine(server.Server.Store.FullPath("Tower.rvt"), "datalock.txt"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    Assert.Throws<DataStorageClient.Exceptions.ServerModelLockBusyException>(() =>
                        DataStorageClient.DataStorageToolClient.CreateRvtFileFromCentralModel(location, destination, "ann", "", false, true));
                // A refused lock leaves no partial destination file behind.
                Assert.False(File.Exists(destination));
            }
        }

        [Fact]
        public void OlderClientDownloadsThroughTheAcceleratorOrInFailoverFromTheHost()
        {
            // The accelerator is configured but not started, so every request sent to it goes
            // unanswered.
            using (var server = new TestServer(withAccelerator: true, startAccelerator: false))
            {
                var identity = Models.Create(server, "Tower.rvt", "Stream1.dat");
                var token = new ServiceSessionToken("ann", "pc1", Guid.NewGuid().ToString());
                string source = identity.IdentityGUID + "/Stream1.dat", target = Models.TempFile(null);

                // The accelerator does not answer: the client fails over and fetches from the host.
                Assert.True(CommandServiceClient.DataStorageDataClient.DownloadFile(token, source, target, server.Accelerator, server.Host));
                // The client's static connection state records that this download went through
                // failover.
                Assert.Equal(CommandServiceClient.ServerInfo.ConnectionStateEnum.Failover, CommandServiceClient.ServerInfo.ConnectionState);
                Assert.Equal("content of Stream1.dat", File.ReadAllText(target));

                // A file the model does not have raises a data error, even on the failover route.
                Assert.Throws<CommandServiceClient.Exceptions.ServerDataException>(() =>
                    CommandServiceClient.DataStorageDataClient.DownloadFile(token, identity.IdentityGUID + "/Missing.dat", target, server.Accelerator, server.Host));
            }
        }

        [Fact]
        public void OlderClientMakesOneLocalFileThroughTheAccelerator()
        {
            using (var server = new TestServer(withAccelerator: true))
            {
                var identity = Models.Create(server, "Projects/Tower.rvt", "Stream1.dat", "Stream2.dat");
                string destination = Models.TempFile(null);

                // This client takes the model path as a string, plus the accelerator and host
                // addresses and the user.
                Assert.True(CommandServiceClient.DataStorageToolClient.CreateRvtFileFromCentralModel("Projects/Tower.rvt", destination, server.Accelerator, server.Host, "ann", false, false));

                Assert.Equal(Expected, ZipEntries(destination));
                // With the accelerator running, no failover was recorded for this export.
                Assert.Equal(CommandServiceClient.ServerInfo.ConnectionStateEnum.None, CommandServiceClient.ServerInfo.ConnectionState);
                AssertUnlocked(server, identity, "Projects/Tower.rvt");
            }
        }
    }
}
