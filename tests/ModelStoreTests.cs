/*
 * Tests the data-storage clients Data001 (DataStorageClient) and Data002 (CommandServiceClient)
 * against a TestServer's Store, and holds the Models helpers that other test classes share. Models
 * creates models directly on the store and builds user and model session tokens pointing at the
 * server host. It also edits a model's record as a key/value dictionary and holds the lock record
 * file open to simulate contention. The tests check folder listing, path checks, model creation
 * and lookup, version numbers, admin flags and node lookup through both client APIs. The two APIs
 * report a missing model with different exception types.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient;
using DataStorageClient.Exceptions;
using StandInServer;
using Xunit;
using CS = CommandServiceClient;
using Data001 = DataStorageClient.DataStorageDataClient;
using Data002 = CommandServiceClient.DataStorageDataClient;

namespace Tests
{
    /// <summary>Models, tokens and files the tests share.</summary>
    internal static class Models
    {
        /// <summary>A model made on the store, with the given data files ("content of &lt;name&gt;").</summary>
        public static ModelIdentity Create(TestServer server, string path, params string[] dataFiles)
        {
            // The model goes straight into the store in 2013 formats, bypassing the clients, so
            // the tests start from a known model.
            var identity = server.Server.Store.CreateModel(path, ProductReleaseVersion.Release2013, DataFormatVersion.DataFormatV2013, PermissionsFormatVersion.PermissionsV2013);
            foreach (string file in dataFiles)
                File.WriteAllText(Path.Combine(server.Server.Store.FullPath(path), Store.DataFolderName, file), "content of " + file);
            return identity;
        }

        public static string TempFile(string text)
        {
            // With a null text only a fresh path is returned and no file is created, which suits
            // tests that need a destination file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            if (text != null)
                File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each call makes a new session GUID, so two tokens for the same user are still separate
        /// sessions.
        /// </summary>
        public static ServiceSessionToken User(string user = "alice") { return new ServiceSessionToken(user, "machine", Guid.NewGuid().ToString()); }

        public static ServiceModelSessionToken Token(TestServer server, ModelIdentity identity, string path, string user = "alice")
        {
            var token = new ServiceModelSessionToken(identity, user, "machine", Guid.NewGuid().ToString());
            // The location ties the token to this server's host and the model's path, which the
            // clients use to reach the model without a node lookup.
            token.ModelLocation = new ModelLocation(server.Host, path);
            return token;
        }

        public static void SetRecord(TestServer server, ModelIdentity identity, string key, string value)
        {
            Store store = server.Server.Store;
            // Read, change one key, write back: the other record entries are kept as they were.
            string folder = store.ModelFolder(identity);
            var record = store.Read(folder);
            record[key] = value;
            store.Write(folder, record);
        }

        /// <summary>Holds the model's lock record open, as another lock operation would.</summary>
        public static FileStream HoldLockRecord(TestServer server, ModelIdentity identity)
        {
            string file = Path.Combine(server.Server.Store.ModelFolder(identity), Store.DataLockFileName);
            // FileShare.None makes the open exclusive, so any other open of the lock record fails
            // until the caller disposes the returned stream.
            return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>Holds the model's lock record for a while on another thread; returns once it is held.</summary>
        public static System.Threading.Tasks.Task HoldLockRecordFor(TestServer server, ModelIdentity identity, int milliseconds)
        {
            var held = new System.Threading.ManualResetEventSlim();
            var holder = System.Threading.Tasks.Task.Run(() =>
            {
                using (HoldLockRecord(server, identity))
                {
                    held.Set();
                    System.Threading.Thread.Sleep(milliseconds);
                }
            });
            // Waiting on the event means the caller's next step runs while the file is already
            // held. The returned task finishes once the hold is released.
            held.Wait();
            return holder;
        }

        /// <summary>
        /// Version 0 with an invalid episode stands for a client that holds no local copy yet.
        /// </summary>
        public static readonly ModelVersion NoLocalVersion = new ModelVersion(new VersionNumber(0), new ModelHistoryCheckInfo(EpisodeGuid.Invalid));
    }

    public class ModelStoreTests
    {
        [Fact]
        public void FoldersPathsAndLimits_001()
        {
            using (var server = new TestServer())
            {
                Store store = server.Server.Store;
                Models.Create(server, "Projects/Tower.rvt");
                Directory.CreateDirectory(store.FullPath("Projects/Archive"));
                var user = Models.User();

                ArrayList folders, models;
                // Listing "Projects" returns the Archive folder and the Tower.rvt model as
                // separate lists of "name|..." entries.
                Assert.True(Data001.ListSubFoldersAndModels(user, server.Host, "Projects", out folders, out models));
                Assert.StartsWith("Archive|", (string)Assert.Single(folders));
                // The model entry carries the record file's last write time as a UTC file time,
                // for example "Tower.rvt|" followed by that number.
                long written = File.GetLastWriteTimeUtc(Path.Combine(store.FullPath("Projects/Tower.rvt"), Store.RecordFileName)).ToFileTimeUtc();
                Assert.Equal("Tower.rvt|" + written, Assert.Single(models));
                // On a machine at UTC+2 the entry carries the local clock time, two hours later.
                string zone = Environment.GetEnvironmentVariable("TZ");
                // POSIX zone names invert the sign, so Etc/GMT-2 is UTC+2. ClearCachedData makes
                // TimeZoneInfo reload the local zone from the changed variable.
                Environment.SetEnvironmentVariable("TZ", "Etc/GMT-2");
                TimeZoneInfo.ClearCachedData();
                try
                {
                    Assert.True(Data001.ListSubFoldersAndModels(user, server.Host, "Projects", out folders, out models));
                    // File times and TimeSpan ticks are both 100 ns units, so two hours are added
                    // directly to the written value.
                    Assert.Equal("Tower.rvt|" + (written + TimeSpan.FromHours(2).Ticks), Assert.Single(models));
                }
                finally
                {
                    // The variable is restored, and the cache cleared again, so later tests see
                    // the original local zone.
                    Environment.SetEnvironmentVariable("TZ", zone);
                    TimeZoneInfo.ClearCachedData();
                }
                Assert.False(Data001.ListSubFoldersAndModels(user, server.Host, "Missing", out folders, out models));
                // On failure the model list comes back null, not empty.
                Assert.Null(models);

                Assert.True(Data001.FolderExists(user, server.Host, "Projects/Archive"));
                // A model folder does not count as a folder, and a path climbing above the store
                // root is rejected.
                Assert.False(Data001.FolderExists(user, server.Host, "Projects/Tower.rvt"));
                Assert.False(Data001.FolderExists(user, server.Host, "../outside"));

                Assert.True(Data001.IsValidServerModelPath(user, server.Host, "Projects/New.rvt"));
                Assert.False(Data001.IsValidServerModelPath(user, server.Host, "Projects/../New.rvt"));
                // The limit is read live from the store, so the client sees the value just set.
                store.MaxModelPathLength = 42;
                Assert.Equal(42, Data001.GetMaxModelPathLength(user, server.Host));
            }
        }

        [Fact]
        public void ModelsAreCreatedIdentifiedLocatedAndUpgraded_001()
        {
            using (var server = new TestServer())
            {
                const string path = "Projects/Tower.rvt";
                var user = Models.User();
                Func<string, ModelIdentity> create = at => Data001.CreateModel(user, server.Host, at, ProductReleaseVersion.Release2013, DataFormatVersion.DataFormatV2013, PermissionsFormatVersion.PermissionsV2013);
                ModelIdentity identity = create(path);
                Assert.True(identity.isValid());
                // A second create at a taken path returns the invalid identity instead of
                // throwing.
                Assert.Equal(ModelIdentity.InvalidModelIdentity, create(path));
                // A path leaving the store root is a data error, not a missing model.
                Assert.Throws<ServerDataException>(() => create("../Tower.rvt"));

                Assert.Equal(identity, Data001.IdentifyModel(user, server.Host, path, false));
                Assert.Throws<ServerModelMissingException>(() => Data001.IdentifyModel(user, server.Host, "Projects/Other.rvt", false));

                var token = Models.Token(server, identity, path);
                Assert.Equal(path, Data001.LocateModel(token));
                Assert.Equal(path, Data001.LocateModel(token, server.Host));
                Assert.True(Data001.ModelExists(token));
                Assert.True(Data001.ModelExists(token, server.Host));
                Assert.False(Data001.ModelExists(Models.Token(server, new ModelIdentity(new GUIDValue(Guid.NewGuid())), path), server.Host));
                Assert.True(Data001.ModelExists(user, server.Host, path));
                Assert.False(Data001.ModelExists(user, server.Host, "Projects/Other.rvt"));

                Assert.Equal(DataFormatVersion.DataFormatV2013, Data001.ModelDataFormatVersion(token));
                Assert.True(Data001.UpgradeModel(token, ProductReleaseVersion.Release2014, DataFormatVersion.DataFormatV2014, PermissionsFormatVersion.PermissionsV2014));
                // After the upgrade the format reads as 2014; here the host is passed as a plain
                // "localhost" string.
                Assert.Equal(DataFormatVersion.DataFormatV2014, Data001.ModelDataFormatVersion(token, "localhost"));
                // Going back to older versions is refused with false rather than an exception.
                Assert.False(Data001.UpgradeModel(token, ProductReleaseVersion.Release2013, DataFormatVersion.DataFormatV2013, PermissionsFormatVersion.PermissionsV2013));
            }
        }

        [Fact]
        public void VersionsStreamsAndAdminFlags_001()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                var token = Models.Token(server, identity, "Tower.rvt");
                string data = Path.Combine(server.Server.Store.ModelFolder(identity), Store.DataFolderName);
                Assert.Equal(0, Data001.LatestModelVersion(token).Number);

                EpisodeGuid creation;
                // A client with no local version gets a first-time lock, and creation receives the
                // model's creation episode that CommitSave needs.
                Assert.Equal(LockStatus.SuccessfulFirstTimeLock, Data001.LockData(token, 129u, Models.NoLocalVersion, out creation));
                File.WriteAllText(Path.Combine(data, "Graphics.dat"), "first");
                // Files written into the data folder before a commit are stamped with that
                // commit's version.
                Data001.CommitSave(token, new VersionNumber(1), "one", new EpisodeGuid(Guid.NewGuid()), creation);
                File.WriteAllText(Path.Combine(data, "Elements.dat"), "second");
                Data001.CommitSave(token, new VersionNumber(2), "two", new EpisodeGuid(Guid.NewGuid()), creation);

                Assert.Equal(2, Data001.LatestModelVersion(token).Number);
                // A stream keeps the version of the commit that last wrote it: Graphics.dat stays
                // at 1, while Elements.dat was added at 2.
                Assert.Equal(1, Data001.LatestStreamVersion(token, "Graphics.dat").Number);
                Assert.Equal(2, Data001.LatestStreamVersion(token, "Elements.dat").Number);

                bool readOnly;
                Assert.False(Data001.IsModelLockedByAdmin(token, out readOnly));
                Models.SetRecord(server, identity, "AdminLocked", "True");
                Models.SetRecord(server, identity, "ReadOnly", "True");
                // Both flags come from the model record, so setting the keys is enough to change
                // what the client reports.
                Assert.True(Data001.IsModelLockedByAdmin(token, out readOnly));
                Assert.True(readOnly);
            }
        }

        [Fact]
        public void NodesAreLookedUpOverTheHostListAndDroppedWhenTheModelIsGone_001()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                // The token has no ModelLocation, so the calls below must find the model's node
                // through lookup.
                var token = new ServiceModelSessionToken(identity, "alice", "machine", Guid.NewGuid().ToString());
                Assert.Equal(server.Host, ServerInfo.RevitServerHostNode(identity));
                Assert.Equal(server.Host, ServerInfo.RevitServerAcceleratorNode(token));
                Assert.Equal(DataFormatVersion.DataFormatV2013, Data001.ModelDataFormatVersion(token));

                Directory.Delete(server.Server.Store.ModelFolder(identity), true);
                // Once the folder is gone the first call fails, which drops the cached node for
                // this model.
                Assert.Throws<ServerModelMissingException>(() => Data001.LatestModelVersion(token));
                // The cached node is gone: a new lookup asks every host, and none holds the model.
                Assert.Throws<ServerModelMissingException>(() => NodeInfoManager.Instance.GetNodeInfo(identity, string.Empty, false));
            }
        }

        [Fact]
        public void ModelQueriesAndAMissingModel_002()
        {
            using (var server = new TestServer())
            {
                const string path = "Projects/Tower.rvt";
                ModelIdentity identity = Models.Create(server, path);
                var user = Models.User();
                var token = Models.Token(server, identity, path);

                // Data002 takes the host as its last argument instead of reading it from the token
                // or resolving it.
                Assert.Equal(identity, Data002.IdentifyModel(user, path, false, server.Host));
                Assert.Equal(path, Data002.LocateModel(user, identity, server.Host));
                Assert.True(Data002.ModelExists(token, server.Host));
                Assert.True(Data002.ModelExists(user, path, server.Host));
                Assert.False(Data002.ModelExists(user, "Projects/Other.rvt", server.Host));
                Assert.True(Data002.FolderExists(user, "Projects", server.Host));
                Assert.False(Data002.FolderExists(user, "../outside", server.Host));
                Assert.True(Data002.IsValidServerModelPath(user, path, server.Host));
                Assert.Equal(server.Server.Store.MaxModelPathLength, Data002.GetMaxModelPathLength(user, server.Host));
                Assert.Equal(DataFormatVersion.DataFormatV2013, Data002.ModelDataFormatVersion(token, server.Host));

                var missing = new ModelIdentity(new GUIDValue(Guid.NewGuid()));
                // Data002 reports a missing model with its own CommandServiceClient exception
                // type, not the DataStorageClient one.
                Assert.Throws<CS.Exceptions.ServerModelMissingException>(() => Data002.LocateModel(user, missing, server.Host));
                Assert.Throws<CS.Exceptions.ServerModelMissingException>(() => Data002.IdentifyModel(user, "Projects/Other.rvt", false, server.Host));
            }
        }
    }
}
