/*
 * Exercises the model service client end to end against a TestServer. It covers write sessions
 * (BeginWriteData, WriteData, then CommitWriteData or AbortWriteData), read sessions
 * (BeginReadData lists changed resources, ReadData copies each to a file, EndReadData closes),
 * permissions updates, server statistics and the exceptions that faults become. The private
 * helpers V, Write, Commit and Read wrap these call sequences. Each test builds a model with
 * Models.Create, commits a first version through one session token, then checks what later
 * sessions see. Local files are staged under the server's Settings folder. Two tests change
 * process-wide state and restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient;
using DataStorageClient.Exceptions;
using DataStorageServices;
using StandInServer;
using Xunit;

namespace Tests
{
    public class ModelAccessTests
    {
        /// <summary>
        /// Model path relative to the store root, shared by every test in this class.
        /// </summary>
        private const string Path1 = "Projects/Tower.rvt";

        [Fact]
        public void ReadSessionWritesChangedResourcesToFiles()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                var client = new ModelServiceClient();
                // Bob commits version 1 holding resources a and b, starting from local version 0.
                Commit(server, client, Models.Token(server, id, Path1, "bob"), 0, "first", "a", "alpha", "b", "beta");

                bool conflicts;
                // Alice's local version is 0, so both resources changed since then come back, each
                // tagged with the version that last wrote it.
                Assert.Equal("a=1:alpha,b=1:beta", Read(server, client, Models.Token(server, id, Path1, "alice"), 0, out conflicts));
                Assert.True(conflicts); // bob's changes since alice's version
                // From version 1 nothing has changed, so Read joins an empty list into "".
                Assert.Equal("", Read(server, client, Models.Token(server, id, Path1, "alice"), 1, out conflicts));
                Assert.False(conflicts);
                // Only the conflict flag matters here; the resource list is discarded.
                Read(server, client, Models.Token(server, id, Path1, "bob"), 0, out conflicts);
                Assert.False(conflicts); // only his own changes
            }
        }

        [Fact]
        public void CommittedWriteAddsAndDeletesAsTheNewVersion()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                var client = new ModelServiceClient();
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice");
                Commit(server, client, alice, 0, "first", "a", "alpha", "b", "beta");

                // A fresh episode lets the test check that the commit stores exactly this value in
                // the model record.
                var episode = new EpisodeGuid(Guid.NewGuid());
                // The write session starts from version 1, which is the latest, so BeginWriteData
                // does not throw the new-version fault.
                ModelDataAccessToken access = client.BeginWriteData(alice, V(1));
                Write(server, client, alice, access, "c", "gamma");
                // Null content makes Write send a Delete action for "a" instead of uploading a
                // file.
                Write(server, client, alice, access, "a", null);
                // The committed version number, 2, and the episode become the model's new version;
                // the call returns the model identity.
                Assert.Equal(id, client.CommitWriteData(alice, access, new ModelVersion(new VersionNumber(2), new ModelHistoryCheckInfo(episode)), "second"));

                // The model record is read straight from the store as a key/value dictionary to
                // see what the commit persisted.
                Dictionary<string, string> record = server.Server.Store.Read(server.Server.Store.FullPath(Path1));
                Assert.Equal(new[] { "2", "second", episode.ToString() }, new[] { record["Version"], record["Comment"], record["Episode"] });
                bool conflicts;
                // Only "c" changed after version 1. The deleted "a" is not listed, so deletions do
                // not show up as resources.
                Assert.Equal("c=2:gamma", Read(server, client, alice, 1, out conflicts));
                // From version 0, "a" is gone, "b" keeps version 1 and "c" has version 2.
                Assert.Equal("b=1:beta,c=2:gamma", Read(server, client, alice, 0, out conflicts));
            }
        }

        [Fact]
        public void AbortedWriteLeavesTheModelAsItWas()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                var client = new ModelServiceClient();
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice");
                Commit(server, client, alice, 0, "first", "a", "alpha");

                ModelDataAccessToken access = client.BeginWriteData(alice, V(1));
                Write(server, client, alice, access, "a", "changed");
                Write(server, client, alice, access, "b", "beta");
                // Aborting discards both the change to "a" and the new "b"; the record below still
                // says version 1.
                client.AbortWriteData(alice, access);

                Assert.Equal("1", server.Server.Store.Read(server.Server.Store.FullPath(Path1))["Version"]);
                bool conflicts;
                Assert.Equal("a=1:alpha", Read(server, client, alice, 0, out conflicts));
                // A second write session can start and abort, which shows the abort released the
                // write hold on the model.
                client.AbortWriteData(alice, client.BeginWriteData(alice, V(1))); // the model is free for writing again
            }
        }

        [Fact]
        public void PermissionsOperationsChangeOwnersOverBufferedAndStreamedProxies()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                // Seeds the model's permissions file so that elements 7 and 8 start out owned by
                // alice.
                File.WriteAllText(Path.Combine(server.Server.Store.FullPath(Path1), NodeService.PermissionsFileName), "E7=alice\nE8=alice\n");
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice"), bob = Models.Token(server, id, Path1, "bob");
                var client = new ModelServiceClient();
                var log = new StringWriter();
                var listener = new TextWriterTraceListener(log);
                // Flushes the captured trace, then clears it, so each call reports only what the
                // previous client operation logged. Any operation that did not trace "Using
                // streamed proxy" counts as buffered.
                Func<string> proxy = () => { listener.Flush(); string text = log.ToString(); log.GetStringBuilder().Clear(); return text.Contains("Using streamed proxy") ? "streamed" : "buffered"; };
                // Trace.Listeners is process-wide, so the listener is removed in the finally block
                // to stop it collecting output from other tests.
                Trace.Listeners.Add(listener);
                try
                {
                    // No valid local permissions: streamed, and the whole table comes back.
                    var noCache = new PermissionsTransactionId(id.IdentityGUID, new GUIDValue(Guid.Empty));
                    // An empty GUID in the transaction id marks no usable local base. The reply is
                    // therefore the full table: both checked-out worksets and both seeded
                    // elements.
                    PermissionsWorksetsUpdateData u1 = client.CheckoutAndRelinquishWorksets(alice, V(0), noCache, Worksets(new[] { 1, 2 }));
                    Assert.Equal(new[] { "streamed", "1=alice,2=alice", "7=alice,8=alice" }, new[] { proxy(), Show(u1.WorksetOwners), Show(u1.Owners) });

                    // A small change over a valid base: buffered, and only the changes since the base.
                    var relinquish = new RelinquishPermissionsOperationData();
                    relinquish.WorksetsToRelinquish.Add(new WorksetPermissionId(1));
                    relinquish.ElementsToRelinquish.AddRange(new[] { new ElementPermissionId(7), new ElementPermissionId(8) });
                    // Element 8 is relinquished but also kept, so only 7 loses its owner and 8
                    // stays absent from the changes.
                    relinquish.ElementsToKeepPermissions.Add(new ElementPermissionId(8));
                    // u1's transaction id serves as the base, so only changes since then return.
                    // Workset 1 and element 7 show an empty owner.
                    PermissionsUpdateData u2 = client.RelinquishPermissions(alice, V(0), u1.TransactionId, relinquish);
                    Assert.Equal(new[] { "buffered", "1=", "7=" }, new[] { proxy(), Show(u2.WorksetOwners), Show(u2.Owners) });

                    // Bob checks out worksets 1 and 2. Only the freed workset 1 becomes his, while
                    // 2 stays alice's, and no element owners changed.
                    PermissionsWorksetsUpdateData u3 = client.CheckoutAndRelinquishWorksets(bob, V(0), u2.TransactionId, Worksets(new[] { 1, 2 }));
                    Assert.Equal(new[] { "buffered", "1=bob,2=alice", "" }, new[] { proxy(), Show(u3.WorksetOwners), Show(u3.Owners) });

                    var grant = new EditingRequestsData();
                    grant.ElementsToGrant.Add(new ElementPermissionId(8));
                    // The base is u2's id, not u3's, so the reply also carries bob's checkout of
                    // workset 1 made since u2. Granting element 8 leaves it with an empty owner.
                    PermissionsRequestsUpdateData u4 = client.GrantDenyRetractEditingRequests(alice, V(0), u2.TransactionId, grant);
                    Assert.Equal(new[] { "buffered", "1=bob", "8=" }, new[] { proxy(), Show(u4.WorksetOwners), Show(u4.Owners) });

                    // An estimate above safeBufferSize: streamed although the base is valid.
                    var many = new RelinquishPermissionsOperationData();
                    many.WorksetsToRelinquish.Add(new WorksetPermissionId(2));
                    // Ten thousand element ids make the server's size estimate exceed its buffer
                    // limit, which forces the streamed proxy.
                    many.ElementsToRelinquish.AddRange(Enumerable.Range(1, 10000).Select(e => new ElementPermissionId(e)));
                    PermissionsUpdateData u5 = client.RelinquishPermissions(alice, V(0), u4.TransactionId, many);
                    Assert.Equal(new[] { "streamed", "2=" }, new[] { proxy(), Show(u5.WorksetOwners) });
                    // All ten thousand relinquished elements come back unowned, whether or not
                    // they had an owner before.
                    Assert.Equal(10000, u5.Owners.Count(pair => pair.Value == ""));
                }
                finally
                {
                    Trace.Listeners.Remove(listener);
                }
            }
        }

        [Fact]
        public void StatisticsReportCountedFiguresCachedUnlessForcedAndClearedOnRequest()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                var client = new ModelServiceClient();
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice");
                // Both flags true yields freshly counted figures: one model with no resources yet.
                // As the later assertions show, the call counters reset after this report.
                Dictionary<string, long> before = client.GatherServerStatistics(alice, true, true).Statistics;
                Assert.Equal(new long[] { 1, 0 }, new[] { before["Models"], before["Resources"] });

                Commit(server, client, alice, 0, "first", "a", "alpha"); // three calls
                // With both flags false, counted figures such as BytesStored and Resources are the
                // cached ones from the forced call. CallsServed is 4: the three Commit calls plus
                // this one.
                Dictionary<string, long> cached = client.GatherServerStatistics(alice, false, false).Statistics;
                Assert.Equal(new[] { before["BytesStored"], 0, 4, 1 }, new[] { cached["BytesStored"], cached["Resources"], cached["CallsServed"], cached["Commits"] });

                // Forcing recounts stored data, so the committed resource and its bytes appear.
                // CallsServed is 5 because this call counts too.
                Dictionary<string, long> forced = client.GatherServerStatistics(alice, true, true).Statistics;
                Assert.True(forced["BytesStored"] > before["BytesStored"]);
                Assert.Equal(new long[] { 1, 5 }, new[] { forced["Resources"], forced["CallsServed"] });
                // The previous call cleared the counters, so only this call is counted and no
                // commits remain.
                Dictionary<string, long> cleared = client.GatherServerStatistics(alice, false, false).Statistics;
                Assert.Equal(new long[] { 1, 0 }, new[] { cleared["CallsServed"], cleared["Commits"] });
            }
        }

        [Fact]
        public void FaultsReachTheCallerAsCentralModelExceptions()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                var client = new ModelServiceClient();
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice"), bob = Models.Token(server, id, Path1, "bob");
                Commit(server, client, alice, 0, "first", "a", "alpha");
                ModelDataAccessToken access;
                bool conflicts;

                // Version 1 is already committed, so a write starting from local version 0 is
                // refused as out of date.
                Assert.Throws<CentralModelHasNewVersionException>(() => client.BeginWriteData(alice, V(0)));
                // A token that no session issued is reported as invalid rather than expired.
                Assert.Throws<CentralModelDataAccessTokenInvalidException>(() => client.EndReadData(alice, new ModelDataAccessToken(Guid.NewGuid())));
                var missing = Models.Token(server, new ModelIdentity(new GUIDValue(Guid.NewGuid())), Path1, "alice");
                // The token names a random model identity that the store does not hold.
                Assert.Throws<CentralModelMissingException>(() => client.BeginReadData(missing, V(0), out access, out conflicts));

                // Both settings are static and shared across tests, so their values are saved here
                // and restored in finally.
                TimeSpan lifetime = NodeService.DataAccessTokenLifetime, patience = PatientModelAccessService.MaxWait;
                try
                {
                    // A write cannot begin while another session reads; patience runs out.
                    client.BeginReadData(alice, V(0), out access, out conflicts);
                    // Shortening the wait keeps the contention test at about one second instead of
                    // the default wait.
                    PatientModelAccessService.MaxWait = TimeSpan.FromSeconds(1);
                    Assert.Throws<CentralModelAccessContentionException>(() => client.BeginWriteData(bob, V(1)));
                    client.EndReadData(alice, access);

                    // The lifetime applies to tokens issued after this point, so the read begun
                    // next gets a 200 ms token.
                    NodeService.DataAccessTokenLifetime = TimeSpan.FromMilliseconds(200);
                    var resources = client.BeginReadData(alice, V(0), out access, out conflicts);
                    // Sleeping 300 ms outlasts the 200 ms lifetime, so the next ReadData on this
                    // token is refused as expired.
                    Thread.Sleep(300);
                    Assert.Throws<CentralModelDataAccessTokenExpiredException>(() => client.ReadData(alice, access, resources[0].Key, Path.Combine(server.Settings, "a.read")));
                }
                finally
                {
                    NodeService.DataAccessTokenLifetime = lifetime;
                    PatientModelAccessService.MaxWait = patience;
                }

                string folder = server.Server.Store.FullPath(Path1);
                Dictionary<string, string> record = server.Server.Store.Read(folder);
                // Marking the model read-only in its record makes the next write attempt fail with
                // access denied, even from the latest version.
                record["ReadOnly"] = "True";
                server.Server.Store.Write(folder, record);
                Assert.Throws<CentralModelAccessDeniedException>(() => client.BeginWriteData(alice, V(1)));
            }
        }

        [Fact]
        public void ContentionIsWaitedOutWhileTheCentralLockedCallbackIsTold()
        {
            using (var server = new TestServer())
            {
                ModelIdentity id = Models.Create(server, Path1);
                ServiceModelSessionToken alice = Models.Token(server, id, Path1, "alice"), bob = Models.Token(server, id, Path1, "bob");
                var writer = new ModelServiceClient();
                // Bob holds a write session, so alice's read has to wait for it.
                ModelDataAccessToken writing = writer.BeginWriteData(bob, V(0));
                var told = new List<string>();
                // The callback receives the node, model path and operation that found the model
                // locked.
                var reader = new ModelServiceClient(new CentralLockedCallBackWrapper((node, model, access) =>
                {
                    told.Add(node + "|" + model + "|" + access);
                    // Ending the write from inside the callback frees the model, so the waiting
                    // BeginReadData can go on and return.
                    writer.AbortWriteData(bob, writing); // the other session ends while the reader waits
                }));

                ModelDataAccessToken reading;
                bool conflicts;
                reader.BeginReadData(alice, V(0), out reading, out conflicts);
                // The callback ran exactly once, naming the server host, the model path and
                // BeginReadData.
                Assert.Equal(new[] { server.Host + "|" + Path1 + "|BeginReadData" }, told);
                reader.EndReadData(alice, reading);
            }
        }

        /// <summary>
        /// Builds a local version with the given number and an invalid episode, which the tests use
        /// wherever a history check is not under test.
        /// </summary>
        private static ModelVersion V(int number)
        {
            return new ModelVersion(new VersionNumber(number), new ModelHistoryCheckInfo(EpisodeGuid.Invalid));
        }

        /// <summary>Writes a resource (null content deletes it) from a local file.</summary>
        private static void Write(TestServer server, ModelServiceClient client, ServiceModelSessionToken token, ModelDataAccessToken access, string id, string content)
        {
            // The local file is named after the resource id, so writing the same id twice in one
            // session overwrites the staged file.
            string file = Path.Combine(server.Settings, id + ".local");
            if (content != null)
                File.WriteAllText(file, content);
            // On delete the path is still passed but no file is written. The resource is stored
            // under the name id plus ".dat".
            client.WriteData(token, access, new ModelDataResourceId(id), content == null ? ModelDataResourceWriteAction.Delete : ModelDataResourceWriteAction.Add, file, id + ".dat");
        }

        /// <summary>Commits a write session adding resources given as id, content pairs.</summary>
        private static void Commit(TestServer server, ModelServiceClient client, ServiceModelSessionToken token, int version, string comment, params string[] idsAndContents)
        {
            // The given version is the caller's local version. The commit then records version +
            // 1, so the first commit from 0 creates version 1.
            ModelDataAccessToken access = client.BeginWriteData(token, V(version));
            for (int i = 0; i < idsAndContents.Length; i += 2)
                Write(server, client, token, access, idsAndContents[i], idsAndContents[i + 1]);
            // Ids and contents are read in pairs; an odd-length array would index past the end on
            // the last id.
            client.CommitWriteData(token, access, V(version + 1), comment);
        }

        /// <summary>Reads the resources changed since the local version into files: "id=version:content" lines.</summary>
        private static string Read(TestServer server, ModelServiceClient client, ServiceModelSessionToken token, int version, out bool conflicts)
        {
            ModelDataAccessToken access;
            var read = new List<string>();
            // BeginReadData returns only the resources changed since the given version. It also
            // sets the access token and the conflict flag.
            foreach (var resource in client.BeginReadData(token, V(version), out access, out conflicts))
            {
                // Each resource is written to the "read" subfolder under its reported file name.
                string file = Path.Combine(server.Settings, "read", resource.Key.FileName);
                client.ReadData(token, access, resource.Key, file);
                // The copied file must be exactly the size the server listed for that resource.
                Assert.Equal(resource.Value.Size, new FileInfo(file).Length);
                read.Add(resource.Key.ResourceId + "=" + resource.Value.Version + ":" + File.ReadAllText(file));
            }
            client.EndReadData(token, access);
            // An empty result joins to "", which the tests compare against directly.
            return string.Join(",", read);
        }

        /// <summary>
        /// Builds a request that checks out the given worksets and relinquishes none.
        /// </summary>
        private static CheckoutAndRelinquishWorksetsData Worksets(int[] checkout)
        {
            var data = new CheckoutAndRelinquishWorksetsData();
            data.WorksetsToCheckout.AddRange(checkout.Select(w => new WorksetPermissionId(w)));
            return data;
        }

        private static string Show(Dictionary<int, string> owners)
        {
            // Sorts by id so the string does not depend on dictionary order. An empty owner shows
            // as "id=", which means unowned in the assertions.
            return string.Join(",", owners.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}
