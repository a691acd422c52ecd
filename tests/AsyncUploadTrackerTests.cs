/*
 * Exercises the upload tracker on a random temp file. The test adds two names and removes one,
 * then checks that the pending list gives the remaining name with a trailing comma. It also checks
 * that a logged exception shows in the status after the exception delimiter, and that Delete
 * removes the file.
 */
using System.IO;
using DataStorageClient;
using Xunit;

namespace Tests
{
    public class AsyncUploadTrackerTests
    {
        [Fact]
        public void TrackerListsPendingFilesAndForgetsRemovedOnes()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var tracker = new AsyncUploadTracker(path))
            {
                tracker.AddFileInfo("a.dat");
                tracker.AddFileInfo("b.dat");
                Assert.True(tracker.IsUploadInProgress("a.dat"));
                tracker.RemoveFileInfo("a.dat");
                Assert.False(tracker.IsUploadInProgress("a.dat"));
                string inProgress;
                Assert.True(tracker.IsAnyUploadInProgress(out inProgress));
                // Each pending name is followed by a comma, even the last one.
                Assert.Equal("b.dat,", inProgress);
                tracker.LogException("b.dat");
                Assert.Contains(AsyncUploadTracker.sExceptionDelimiter + "Exception during asycn upload for file: b.dat", tracker.FileUploadStatus());
                tracker.Delete();
                Assert.False(File.Exists(path));
            }
        }
    }
}
