using System;
using System.IO;
using System.Reflection;
using System.Threading;
using DataStorageClient;
using DataStorageUtility.Exceptions;
using Xunit;

namespace Tests
{
    public class AsyncUploadTests
    {
        /// <summary>
        /// A test server whose accelerator is this client's local node, with the upload route option.
        /// The library reads the accelerator once per process: the cached name is dropped here and
        /// again when the test ends (ForgetLocalNode).
        /// </summary>
        private static TestServer ServerWithLocalNode(string directCentral)
        {
            TestServer.ForgetAccelerator();
            var server = new TestServer(withAccelerator: true);
            // The profile is INI text with "\n" between lines: RSACCELERATOR2014 under
            // [DataStorageServer] names the test server's accelerator node, and
            // ClientSideAsyncUploadDirectCentral under [DataStorageClient] takes the theory's "1"
            // or "0".
            server.WriteProfile("[DataStorageServer]\nRSACCELERATOR2014=" + server.Accelerator + "\n[DataStorageClient]\nClientSideAsyncUploadDirectCentral=" + directCentral + "\n");
            Models.Create(server, "Projects/Tower.rvt");
            return server;
        }


        /// <summary>
        /// Polls up to 400 times with 50 ms sleeps, about 20 seconds, and gives false if the helper
        /// never becomes ready; an exception from IsReadyToCommit is not caught here, and
        /// AFailedUploadFailsTheCommit relies on that.
        /// </summary>
        private static bool WaitUntilReady(AsyncFileUploadHelper helper)
        {
            for (int i = 0; i < 400; i++)
            {
                if (helper.IsReadyToCommit())
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        private static DataStorageDataContract.ServiceSessionToken Token()
        {
            // A fresh session id on each call; the user and machine names are fixed.
            return new DataStorageDataContract.ServiceSessionToken("ann", "pc1", Guid.NewGuid().ToString());
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void SavedFilesUploadDirectlyOrThroughTheLocalNode(string directCentral)
        {
            string work = Models.TempFile(null);
            Directory.CreateDirectory(work);
            try
            {
                // The helper is built outside the server's using block, so it is still there for
                // the download and CleanUp checks after the server is disposed.
                var helper = new AsyncFileUploadHelper(work);
                using (var server = ServerWithLocalNode(directCentral))
                {
                    string data = Path.Combine(server.Server.Store.FullPath("Projects/Tower.rvt"), "data");
                    // Mono fills a new channel's serializer caches without a lock, so the first
                    // upload goes alone.
                    File.WriteAllText(Path.Combine(work, "A.dat"), "saved A.dat");
                    // The second argument is the remote name: the model path followed by the file
                    // name.
                    helper.UploadAsyncToCentral(Token(), Path.Combine(work, "A.dat"), "Projects/Tower.rvt/A.dat");
                    Assert.True(WaitUntilReady(helper));
                    // While the store is held, the server cannot take the files: they stay pending.
                    lock (server.Server.Store.Sync)
                    {
                        foreach (string name in new[] { "B.dat", "C.dat" })
                        {
                            File.WriteAllText(Path.Combine(work, name), "saved " + name);
                            helper.UploadAsyncToCentral(Token(), Path.Combine(work, name), "Projects/Tower.rvt/" + name);
                        }
                        string pending;
                        // A second tracker is opened on the same file (work folder plus
                        // sTrackerFileNameSuffix) only to read the pending list.
                        using (var tracker = new AsyncUploadTracker(Path.Combine(work, AsyncUploadTracker.sTrackerFileNameSuffix)))
                            Assert.True(tracker.IsAnyUploadInProgress(out pending));
                        // The pending list is comma-terminated ("B.dat,C.dat,"), so the trailing
                        // comma is trimmed before splitting; the names are expected in the order
                        // they were uploaded.
                        Assert.Equal(new[] { "B.dat", "C.dat" }, pending.TrimEnd(',').Split(','));
                        Assert.False(helper.IsReadyToCommit());
                    }

                    // The lock is released here, so the pending uploads are expected to finish
                    // within the wait.
                    Assert.True(WaitUntilReady(helper));
                    Assert.Equal("saved A.dat", File.ReadAllText(Path.Combine(data, "A.dat")));
                    Assert.Equal("saved C.dat", File.ReadAllText(Path.Combine(data, "C.dat")));
                }

                // The server is gone: a just-saved file is read from its local copy.
                string copy = Path.Combine(work, "copy.dat");
                // Only B.dat is read back, and through DownloadFile rather than the server's data
                // folder.
                Assert.True(helper.DownloadFile(copy, "Projects/Tower.rvt/B.dat"));
                Assert.Equal("saved B.dat", File.ReadAllText(copy));
                // A file that was never uploaded has no local copy, so DownloadFile gives false.
                Assert.False(helper.DownloadFile(Path.Combine(work, "none.dat"), "Projects/Tower.rvt/Other.dat"));

                helper.CleanUp();
                // CleanUp removes the saved files and the tracker file from the work folder.
                Assert.False(File.Exists(Path.Combine(work, "A.dat")));
                Assert.False(File.Exists(Path.Combine(work, AsyncUploadTracker.sTrackerFileNameSuffix)));
            }
            finally
            {
                // Clears the accelerator name again so a later test does not use this disposed
                // server's node.
                TestServer.ForgetAccelerator();
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void AFailedUploadFailsTheCommit()
        {
            string work = Models.TempFile(null);
            Directory.CreateDirectory(work);
            try
            {
                // "0" sets the direct-to-central option off for this test.
                using (var server = ServerWithLocalNode("0"))
                {
                    var helper = new AsyncFileUploadHelper(work);
                    File.WriteAllText(Path.Combine(work, "A.dat"), "saved");
                    helper.UploadAsyncToCentral(Token(), Path.Combine(work, "A.dat"), "Projects/Tower.rvt/A.dat");
                    Assert.True(WaitUntilReady(helper));

                    // No model at that path: the server refuses the file.
                    File.WriteAllText(Path.Combine(work, "B.dat"), "saved");
                    helper.UploadAsyncToCentral(Token(), Path.Combine(work, "B.dat"), "Projects/Gone.rvt/B.dat");
                    // The failure comes out of IsReadyToCommit inside WaitUntilReady, as the typed
                    // exception, and its message names the file.
                    var failure = Assert.Throws<AsynchrousFileUploadException>(() => WaitUntilReady(helper));
                    Assert.Contains("B.dat", failure.Message);
                    // The local copy of the refused file is gone after the failure.
                    Assert.False(File.Exists(Path.Combine(work, "B.dat")));
                    helper.CleanUp();
                }
            }
            finally
            {
                TestServer.ForgetAccelerator();
                Directory.Delete(work, true);
            }
        }
    }
}
