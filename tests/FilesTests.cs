/*
 * Tests per-file data operations against a TestServer: upload, listing, size, download through two
 * paths, and delete. They also check which client exception each download or upload failure
 * becomes, depending on the file kind, the episode passed and whether the model exists. The last
 * test shows that the two client libraries name the same list outcomes differently.
 * DataStorageClient returns Valid, InUse, Corrupt or NotExists, while CommandServiceClient returns
 * SuccessCheckedOut, SuccessOpenedForReadOnly, IssueBadData or MissingModel.
 */
using System;
using System.Collections;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient;
using DataStorageClient.Exceptions;
using Xunit;

namespace Tests
{
    public class FilesTests
    {
        [Fact]
        public void UploadedFileIsListedSizedDownloadedAndDeleted()
        {
            using (var server = new TestServer())
            {
                var identity = Models.Create(server, "Projects/Tower.rvt");
                var token = Models.Token(server, identity, "Projects/Tower.rvt");
                string source = Models.TempFile("twelve bytes"), target = Models.TempFile(null), privateTarget = Models.TempFile(null);

                // The upload target carries a folder path, yet the listing and the size lookup use
                // only "Stream1.dat", so only the last name segment is kept.
                Assert.True(DataStorageDataClient.UploadFile(token, source, "local/copy/Stream1.dat"));
                ArrayList files;
                Assert.Equal(ValidationStatus.Valid, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(token, out files));
                Assert.Equal(new[] { "Stream1.dat" }, files.ToArray());
                // "twelve bytes" is 12 ASCII characters, hence 12 bytes.
                Assert.Equal(12UL, DataStorageDataClient.GetSize(token, "Stream1.dat"));

                // The current episode is read from the model's stored record; with it DownloadFile
                // succeeds, whereas a random episode fails further down as an overwritten model.
                var episode = new EpisodeGuid(new Guid(server.Server.Store.Read(server.Server.Store.FindModel(identity))["Episode"]));
                // The plain download names the file as identity GUID plus "/" plus name, while the
                // private-proxy download takes the bare name and EpisodeGuid.Invalid.
                Assert.True(DataStorageDataClient.DownloadFile(token, identity.IdentityGUID + "/Stream1.dat", target, episode));
                Assert.True(DataStorageDataClient.DownloadFileWithPrivateProxy(token, "Stream1.dat", privateTarget, EpisodeGuid.Invalid));
                Assert.Equal("twelve bytes", File.ReadAllText(target));
                Assert.Equal("twelve bytes", File.ReadAllText(privateTarget));

                // After the delete, the listing is still Valid but empty.
                Assert.True(DataStorageDataClient.DeleteFile(token, "Stream1.dat"));
                Assert.Equal(ValidationStatus.Valid, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(token, out files));
                Assert.Empty(files);
            }
        }

        [Fact]
        public void DownloadErrorsMapByFileKindAndEpisode()
        {
            using (var server = new TestServer())
            {
                var identity = Models.Create(server, "Tower.rvt", "Stream1.dat");
                var token = Models.Token(server, identity, "Tower.rvt");
                string target = Models.TempFile(null);

                // A missing permissions file goes through the permissions handler; the data path
                // reports the same server fault as a data error.
                Assert.Throws<ServerPermissionException>(() => DataStorageDataClient.DownloadFile(token, "ElementPermissions.dat", target, EpisodeGuid.Invalid));
                // The private-proxy route reports the missing permissions file as a data error,
                // not a permission error.
                Assert.Throws<ServerDataException>(() => DataStorageDataClient.DownloadFileWithPrivateProxy(token, "ElementPermissions.dat", target, EpisodeGuid.Invalid));
                // A missing ordinary file with an invalid episode is a data error.
                Assert.Throws<ServerDataException>(() => DataStorageDataClient.DownloadFile(token, "Missing.dat", target, EpisodeGuid.Invalid));
                // An episode other than the model's current one: the model was replaced since.
                Assert.Throws<CentralModelIncompatibleOverwrittenException>(() =>
                    DataStorageDataClient.DownloadFile(token, "Stream1.dat", target, new EpisodeGuid(Guid.NewGuid())));
                // An upload for an identity the server never created raises
                // ServerModelMissingException.
                Assert.Throws<ServerModelMissingException>(() =>
                    DataStorageDataClient.UploadFile(Models.Token(server, new ModelIdentity(new GUIDValue(Guid.NewGuid())), "Tower.rvt"), Models.TempFile("x"), "ElementPermissions.dat"));
            }
        }

        [Fact]
        public void ListStatesAreNamedForEachClient()
        {
            using (var server = new TestServer())
            {
                var identity = Models.Create(server, "Tower.rvt", "Stream1.dat");
                var ann = Models.Token(server, identity, "Tower.rvt");
                var bob = Models.Token(server, identity, "Tower.rvt", "bob");
                // The token for CommandServiceClient is built directly as a
                // ServiceModelSessionToken, with its ModelPath set to the host and model path.
                var bobOlder = new ServiceModelSessionToken(identity, "bob", "pc1", Guid.NewGuid().ToString()) { ModelPath = new ModelPath(server.Host, "Tower.rvt") };
                ArrayList files;
                EpisodeGuid episode;

                // With no lock held, this client reports SuccessCheckedOut where the other client
                // reports Valid.
                Assert.Equal(ValidationStatus.SuccessCheckedOut, CommandServiceClient.DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bobOlder, out files, server.Host));
                Assert.Equal(new[] { "Stream1.dat" }, files.ToArray());

                // Another user's data lock: the data may change while read. The holder may read.
                DataStorageDataClient.LockData(ann, 129u, new ModelVersion(new VersionNumber(0), new ModelHistoryCheckInfo(EpisodeGuid.Invalid)), out episode);
                // The lock holder still gets Valid, while the other user sees InUse and the older
                // client sees SuccessOpenedForReadOnly.
                Assert.Equal(ValidationStatus.Valid, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(ann, out files));
                Assert.Equal(ValidationStatus.InUse, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bob, out files));
                Assert.Equal(ValidationStatus.SuccessOpenedForReadOnly, CommandServiceClient.DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bobOlder, out files, server.Host));
                // The lock is released before the data folder is removed, so the next states come
                // only from the missing data.
                DataStorageDataClient.UnlockData(ann);

                // Deleting the model's data folder makes the listing report Corrupt, or
                // IssueBadData for the older client.
                Directory.Delete(Path.Combine(server.Server.Store.FullPath("Tower.rvt"), "data"), true);
                Assert.Equal(ValidationStatus.Corrupt, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bob, out files));
                Assert.Equal(ValidationStatus.IssueBadData, CommandServiceClient.DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bobOlder, out files, server.Host));

                var missing = new ModelIdentity(new GUIDValue(Guid.NewGuid()));
                Assert.Equal(ValidationStatus.NotExists, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(Models.Token(server, missing, "Gone.rvt"), out files));
                // The same token object is pointed at an unknown identity, which this client
                // reports as MissingModel.
                bobOlder.ModelIdentity = missing;
                Assert.Equal(ValidationStatus.MissingModel, CommandServiceClient.DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(bobOlder, out files, server.Host));
            }
        }
    }
}
