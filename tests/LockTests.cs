/*
 * Tests the data lock and saves through two client aliases: Data001 returns detailed LockStatus
 * values and Data002 returns the older set. Models.HoldLockRecord keeps the lock record
 * unavailable, so lock calls report the model as busy instead of another user's lock.
 * Models.SetRecord changes fields in the model's stored record. Setting AdminLocked makes lock and
 * save calls throw an admin-lock exception instead of returning a status. The save test shortens
 * the static PatientModelAccessService.MaxWait and restores it in a finally block, so the change
 * does not reach other tests.
 */
using System;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageClient;
using DataStorageClient.Exceptions;
using DataStorageServices;
using Xunit;
using CS = CommandServiceClient;
using Data001 = DataStorageClient.DataStorageDataClient;
using Data002 = CommandServiceClient.DataStorageDataClient;

namespace Tests
{
    public class LockTests
    {
        [Fact]
        public void DataLockBelongsToTheSessionUser_001()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                var alice = Models.Token(server, identity, "Tower.rvt", "alice");
                var bob = Models.Token(server, identity, "Tower.rvt", "bob");
                EpisodeGuid creation;

                // The first lock hands back, through its out argument, the episode stored in the
                // model record.
                Assert.Equal(LockStatus.SuccessfulFirstTimeLock, Data001.LockData(alice, 129u, Models.NoLocalVersion, out creation));
                Assert.Equal(server.Server.Store.Read(server.Server.Store.ModelFolder(identity))["Episode"], creation.ToString());
                // Locking again as the same user, here with the host passed explicitly, returns
                // AlreadyLockedBySameUser rather than an error.
                Assert.Equal(LockStatus.AlreadyLockedBySameUser, Data001.LockData(alice, 129u, Models.NoLocalVersion, out creation, server.Host));
                // Another user gets Busy, and IsDataLocked then reports true for that user.
                Assert.Equal(LockStatus.Busy, Data001.LockData(bob, 129u, Models.NoLocalVersion, out creation));
                Assert.True(Data001.IsDataLocked(bob));
                // While the lock record is held, the refusal is ModelLockBusy, not Busy.
                using (Models.HoldLockRecord(server, identity))
                    Assert.Equal(LockStatus.ModelLockBusy, Data001.LockData(bob, 129u, Models.NoLocalVersion, out creation));

                Assert.Equal(LockStatus.SuccessfulUnlock, Data001.UnlockData(alice));
                Assert.False(Data001.IsDataLocked(alice));
                // Once alice has unlocked, bob gets a first-time lock of his own.
                Assert.Equal(LockStatus.SuccessfulFirstTimeLock, Data001.LockData(bob, 129u, Models.NoLocalVersion, out creation));
                Assert.Equal(LockStatus.SuccessfulUnlock, Data001.UnlockData(bob, server.Host));

                Models.SetRecord(server, identity, "AdminLocked", "True");
                // With AdminLocked set, LockData throws instead of returning a status.
                Assert.Throws<ServerAdminLockBusyException>(() => Data001.LockData(alice, 129u, Models.NoLocalVersion, out creation));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task SavesNeedTheCallersLockAndTheCentralVersion_001()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                var alice = Models.Token(server, identity, "Tower.rvt", "alice");
                var bob = Models.Token(server, identity, "Tower.rvt", "bob");
                EpisodeGuid creation;

                // BeginSave without holding the data lock is refused as a data error.
                Assert.Throws<ServerDataException>(() => Data001.BeginSave(alice, new VersionNumber(0), false));
                Data001.LockData(alice, 129u, Models.NoLocalVersion, out creation);
                Assert.True(Data001.BeginSave(alice, new VersionNumber(0), false));
                var episode = new EpisodeGuid(Guid.NewGuid());
                // CommitSave returns the model identity and writes the version, comment and
                // episode into the record.
                Assert.Equal(identity, Data001.CommitSave(alice, new VersionNumber(1), "first", episode, creation));
                var record = server.Server.Store.Read(server.Server.Store.ModelFolder(identity));
                Assert.Equal(new[] { "1", "first", episode.ToString() }, new[] { record["Version"], record["Comment"], record["Episode"] });
                // After version 1 is committed, starting a save from version 0 fails, with the
                // new-version fault kept as the inner exception.
                var stale = Assert.Throws<ServerDataException>(() => Data001.BeginSave(alice, new VersionNumber(0), false));
                Assert.IsType<FaultException<ModelHasNewVersionFault>>(stale.InnerException);

                TimeSpan maxWait = PatientModelAccessService.MaxWait;
                // A 1 s limit lets the busy and contention refusals below arrive quickly.
                PatientModelAccessService.MaxWait = TimeSpan.FromSeconds(1);
                try
                {
                    Data001.UnlockData(alice);
                    Data001.LockData(bob, 129u, Models.NoLocalVersion, out creation);
                    // alice no longer holds the lock, so her commit meets bob's lock and fails
                    // with a data-lock-busy fault.
                    var busy = Assert.Throws<ServerModelLockBusyException>(() => Data001.CommitSave(alice, new VersionNumber(2), "busy", episode, creation));
                    Assert.IsType<FaultException<DataLockBusyFault>>(busy.InnerException);
                    using (Models.HoldLockRecord(server, identity))
                    {
                        // bob holds the lock but the record itself is held, so the contention
                        // fault surfaces under the same exception type.
                        var contention = Assert.Throws<ServerModelLockBusyException>(() => Data001.CommitSave(bob, new VersionNumber(2), "contention", episode, creation));
                        Assert.IsType<FaultException<DataLockContentionFault>>(contention.InnerException);
                    }
                }
                finally
                {
                    PatientModelAccessService.MaxWait = maxWait;
                }

                Models.SetRecord(server, identity, "AdminLocked", "True");
                // The admin-locked refusal leaves the stored version at "1".
                Assert.Throws<ServerAdminLockBusyException>(() => Data001.CommitSave(bob, new VersionNumber(2), "admin", episode, creation));
                Assert.Equal("1", server.Server.Store.Read(server.Server.Store.ModelFolder(identity))["Version"]);

                // Contention that clears while the save waits patiently: the save goes through.
                Models.SetRecord(server, identity, "AdminLocked", "False");
                // The record is held for 1500 ms while the commit runs with MaxWait back at its
                // saved value, not the 1 s used above.
                var holder = Models.HoldLockRecordFor(server, identity, 1500);
                Assert.Equal(identity, Data001.CommitSave(bob, new VersionNumber(2), "patient", episode, creation));
                // Awaiting the holder lets the hold finish before the server is disposed.
                await holder;
            }
        }

        [Fact]
        public void OlderFormLocksAndAdminFlags_002()
        {
            using (var server = new TestServer())
            {
                ModelIdentity identity = Models.Create(server, "Tower.rvt");
                var alice = Models.Token(server, identity, "Tower.rvt", "alice");
                var bob = Models.Token(server, identity, "Tower.rvt", "bob");

                // The older client reports Success, then IgnoredAlreadyLocked for the same user,
                // then BusyWrite for another user.
                Assert.Equal(LockStatus.Success, Data002.LockData(alice, 0u, server.Host));
                Assert.Equal(LockStatus.IgnoredAlreadyLocked, Data002.LockData(alice, 0u, server.Host));
                Assert.Equal(LockStatus.BusyWrite, Data002.LockData(bob, 0u, server.Host));
                Assert.True(Data002.IsDataLocked(bob, server.Host));
                using (Models.HoldLockRecord(server, identity))
                {
                    // While the record is held, the lock attempt reports ModelBusy and
                    // IsDataLocked reports false, even though alice still holds the lock.
                    Assert.Equal(LockStatus.ModelBusy, Data002.LockData(bob, 0u, server.Host));
                    Assert.False(Data002.IsDataLocked(bob, server.Host));
                }
                // The older client's unlock status is Released.
                Assert.Equal(LockStatus.Released, Data002.UnlockData(alice, server.Host));
                Assert.False(Data002.IsDataLocked(alice, server.Host));

                bool readOnly;
                Assert.False(Data002.IsModelLockedByAdmin(alice, server.Host, out readOnly));
                Models.SetRecord(server, identity, "AdminLocked", "True");
                Models.SetRecord(server, identity, "ReadOnly", "True");
                // Both record flags come back: the result is true, and the read-only flag is set
                // through the out argument.
                Assert.True(Data002.IsModelLockedByAdmin(alice, server.Host, out readOnly));
                Assert.True(readOnly);
                // The older client throws its own namespace's ServerAdminLockBusyException.
                Assert.Throws<CS.Exceptions.ServerAdminLockBusyException>(() => Data002.LockData(alice, 0u, server.Host));
            }
        }
    }
}
