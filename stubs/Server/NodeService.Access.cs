// The stand-in server's model service: access operations. A model's data resources live in its folder
// under resources/: index.txt (one line per resource: id, file name, version written, writer, content
// file; tab-separated, escaped) and the content files. A read or write session is kept in memory (shared
// by the nodes of one store) under its data access token, with an expiry renewed on each use; a write
// session keeps its pending writes under resources/pending-<token>/ until commit or abort. Writes are
// exclusive: no session begins while another writes, and no write begins while another reads.
// Permissions (workset and element owners, "" when free) are kept in permissions.ini (Transaction=<guid>,
// W<id>=owner, E<id>=owner lines), with permissions.log naming per transaction the permissions it changed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace StandInServer
{
    public partial class NodeService
    {
        public const string ResourcesFolderName = "resources";
        public const string PermissionsFileName = "permissions.ini";
        private const string IndexFileName = "index.txt";
        private const string PermissionsLogName = "permissions.log";

        /// <summary>How long a data access token stays valid after its last use.</summary>
        public static TimeSpan DataAccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(30);

        private class Resource
        {
            public string Id, FileName, Writer, ContentFile;
            public int Version;
        }

        private class AccessSession
        {
            public Guid Token, Model;
            public string Folder, User;
            public bool Write, Expired;
            public int BaseVersion;
            public DateTime Expires;
            /// <summary>A write session's writes by resource id; a null content file deletes the resource.</summary>
            public readonly Dictionary<string, Resource> Writes = new Dictionary<string, Resource>();
            public string PendingFolder { get { return Path.Combine(Folder, ResourcesFolderName, "pending-" + Token.ToString("N")); } }
        }

        /// <summary>The sessions and counters of one store.</summary>
        private class AccessState
        {
            public readonly Dictionary<Guid, AccessSession> Sessions = new Dictionary<Guid, AccessSession>();
            public long CallsBaseline, DataReads, Commits;
            public Dictionary<string, long> Collected;
        }

        private static readonly ConditionalWeakTable<Store, AccessState> sAccess = new ConditionalWeakTable<Store, AccessState>();
        private AccessState Access { get { return sAccess.GetValue(Store, store => new AccessState()); } }

        public List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist, bool bIncludeMetadata)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                string folder = Store.ModelFolder(sessionToken.ModelIdentity);
                CheckContention(folder, false);
                int local = LocalVersion(localModelVersion);
                List<Resource> changed = ReadIndex(folder).Values.Where(r => r.Version > local).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
                // Changes by others since the caller's version may conflict with the caller's own.
                bPossibleConflictsExist = changed.Any(r => r.Writer != sessionToken.UserName);
                dataAccessToken = new ModelDataAccessToken(Open(folder, sessionToken, false).Token);
                return changed.Select(r => new KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>(
                    new ModelDataResourceInfo(new ModelDataResourceId(r.Id), r.FileName),
                    bIncludeMetadata ? new ModelDataResourceMetadata(new VersionNumber(r.Version), new FileInfo(ContentPath(folder, r)).Length) : null)).ToList();
            }
        }

        public ReadDataResponseMessage ReadData(ReadDataRequestMessage request)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                AccessSession session = Session(request.SessionToken, request.DataAccessToken, false);
                Resource resource;
                if (request.ResourceInfoToRead == null || request.ResourceInfoToRead.ResourceId == null ||
                    !ReadIndex(session.Folder).TryGetValue(request.ResourceInfoToRead.ResourceId.Id, out resource))
                    throw new FaultException<ArgumentFault>(new ArgumentFault(), "The model has no such data resource.");
                Access.DataReads++;
                return new ReadDataResponseMessage { Stream = new MemoryStream(File.ReadAllBytes(ContentPath(session.Folder, resource))) };
            }
        }

        public void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken)
        {
            Store.CountCall();
            lock (Store.Sync)
                Close(Session(sessionToken, dataAccessToken, false));
        }

        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                string folder = Store.ModelFolder(sessionToken.ModelIdentity);
                Dictionary<string, string> record = Store.Read(folder);
                if (Flag(record, "ReadOnly") || Flag(record, "AdminLocked"))
                    throw new FaultException<ModelAccessDeniedFault>(new ModelAccessDeniedFault(), "The model is locked or read-only.");
                if (LocalVersion(localModelVersion) < VersionOf(record))
                    throw new FaultException<ModelHasNewVersionFault>(new ModelHasNewVersionFault(), "The central model has a newer version (" + record["Version"] + ").");
                CheckContention(folder, true);
                AccessSession session = Open(folder, sessionToken, true);
                Directory.CreateDirectory(session.PendingFolder);
                return new ModelDataAccessToken(session.Token);
            }
        }

        public void WriteData(WriteDataRequestMessage request)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                AccessSession session = Session(request.SessionToken, request.DataAccessToken, true);
                if (request.ResourceIdToWrite == null || string.IsNullOrEmpty(request.ResourceIdToWrite.Id))
                    throw new FaultException<ArgumentFault>(new ArgumentFault(), "No data resource id.");
                string id = request.ResourceIdToWrite.Id;
                Resource earlier;
                if (session.Writes.TryGetValue(id, out earlier) && earlier.ContentFile != null)
                    File.Delete(earlier.ContentFile);
                var write = new Resource { Id = id, FileName = request.ModelDataResourceFileName };
                if (request.ResourceWriteAction != ModelDataResourceWriteAction.Delete)
                {
                    write.ContentFile = Path.Combine(session.PendingFolder, Guid.NewGuid().ToString("N") + ".bin");
                    using (var file = File.Create(write.ContentFile))
                        request.Stream.CopyTo(file);
                }
                session.Writes[id] = write;
            }
        }

        public void AbortWriteData(AbortWriteDataRequestMessage request)
        {
            Store.CountCall();
            lock (Store.Sync)
                Close(Session(request.SessionToken, request.DataAccessToken, true));
        }

        public CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                AccessSession session = Session(request.SessionToken, request.DataAccessToken, true);
                Dictionary<string, string> record = Store.Read(session.Folder);
                int version = VersionOf(record);
                if (version != session.BaseVersion)
                    throw new FaultException<ModelHasNewVersionFault>(new ModelHasNewVersionFault(), "The central model changed during the write (" + version + ").");
                version++;
                Dictionary<string, Resource> index = ReadIndex(session.Folder);
                var replaced = new List<string>();
                foreach (Resource write in session.Writes.Values)
                {
                    Resource old;
                    if (index.TryGetValue(write.Id, out old))
                    {
                        replaced.Add(ContentPath(session.Folder, old));
                        index.Remove(write.Id);
                    }
                    if (write.ContentFile == null)
                        continue;
                    string content = Guid.NewGuid().ToString("N") + ".bin";
                    File.Move(write.ContentFile, Path.Combine(session.Folder, ResourcesFolderName, content));
                    index[write.Id] = new Resource { Id = write.Id, FileName = write.FileName, Version = version, Writer = session.User, ContentFile = content };
                }
                WriteIndex(session.Folder, index);
                replaced.ForEach(File.Delete);

                ModelVersion newVersion = request.LocalNewModelVersion;
                EpisodeGuid episode = newVersion != null && newVersion.HistoryCheckInfo != null ? newVersion.HistoryCheckInfo.EpisodeGuid : null;
                record["Version"] = version.ToString();
                record["Comment"] = request.Comment ?? string.Empty;
                record["Episode"] = (episode != null && episode.GUID != Guid.Empty ? episode.GUID : Guid.NewGuid()).ToString();
                Store.Write(session.Folder, record);
                Close(session);
                Access.Commits++;
                return new CommitWriteDataResponseMessage { ModelIdentity = Store.IdentityOf(record) };
            }
        }

        /// <summary>
        /// Figures by name: Models, BytesStored, Resources (counted anew when forced or never counted,
        /// else as last counted), CallsServed, DataReads, Commits (since the last clearing) and
        /// OpenSessions. Clearing resets the counters after reporting them.
        /// </summary>
        public ServerStatisticsResponseMessage GatherServerStatistics(ServerStatisticsRequestMessage request)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                AccessState access = Access;
                if (request.ForceCollection || access.Collected == null)
                {
                    var files = new DirectoryInfo(Store.Root).GetFiles("*", SearchOption.AllDirectories);
                    access.Collected = new Dictionary<string, long>
                    {
                        { "Models", files.Count(f => f.Name == Store.RecordFileName) },
                        { "BytesStored", files.Sum(f => f.Length) },
                        { "Resources", files.Where(f => f.Name == IndexFileName).Sum(f => (long)File.ReadAllLines(f.FullName).Length) },
                    };
                }
                var figures = new Dictionary<string, long>(access.Collected);
                figures["CallsServed"] = Store.CallsServed - access.CallsBaseline;
                figures["DataReads"] = access.DataReads;
                figures["Commits"] = access.Commits;
                figures["OpenSessions"] = access.Sessions.Values.Count(s => !s.Expired && s.Expires > DateTime.UtcNow);
                if (request.ClearLog)
                {
                    access.CallsBaseline = Store.CallsServed;
                    access.DataReads = access.Commits = 0;
                }
                return new ServerStatisticsResponseMessage { Statistics = figures };
            }
        }

        /// <summary>Frees the caller's worksets and elements named (elements to keep stay the caller's).</summary>
        public RelinquishPermissionsResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request)
        {
            RelinquishPermissionsOperationData data = request.RelinquishPermissionsData;
            var keep = new HashSet<int>(data.ElementsToKeepPermissions.Select(e => e.Id));
            return new RelinquishPermissionsResponseMessage
            {
                PermissionsUpdatesData = ChangePermissions(request.SessionToken, request.BasePermTransactionId, (owners, user) =>
                    Free(owners, user, data.WorksetsToRelinquish.Select(w => "W" + w.Id))
                        .Concat(Free(owners, user, data.ElementsToRelinquish.Where(e => !keep.Contains(e.Id)).Select(e => "E" + e.Id))).ToList())
            };
        }

        /// <summary>Gives the caller the free (or already its) worksets to check out and frees its worksets to relinquish.</summary>
        public CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request)
        {
            CheckoutAndRelinquishWorksetsData data = request.WorksetsData;
            return new CheckoutAndRelinquishWorksetsResponseMessage
            {
                PermissionsWorksetsUpdateData = ChangePermissions(request.SessionToken, request.BasePermTransactionId, (owners, user) =>
                {
                    var addressed = data.WorksetsToCheckout.Select(w => "W" + w.Id).ToList();
                    foreach (string key in addressed)
                        if (Owner(owners, key).Length == 0)
                            owners[key] = user;
                    return addressed.Concat(Free(owners, user, data.WorksetsToRelinquish.Select(w => "W" + w.Id))).ToList();
                })
            };
        }

        /// <summary>Grants the caller's elements named to their requesters: they become free to take.</summary>
        public GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request)
        {
            EditingRequestsData data = request.RequestsData;
            return new GrantDenyRetractEditingRequestsResponseMessage
            {
                PermissionsRequestsUpdateData = ChangePermissions(request.SessionToken, request.BasePermTransactionId, (owners, user) =>
                    Free(owners, user, data.ElementsToGrant.Select(e => "E" + e.Id)))
            };
        }

        private static int LocalVersion(ModelVersion localModelVersion)
        {
            return localModelVersion == null || localModelVersion.VersionNumber == null ? -1 : localModelVersion.VersionNumber.Number;
        }

        // ---- sessions (callers hold Store.Sync) ----

        private void CheckContention(string folder, bool write)
        {
            foreach (AccessSession other in Access.Sessions.Values.Where(s => s.Folder == folder && !s.Expired && (s.Write || write)).ToList())
            {
                if (other.Expires <= DateTime.UtcNow)
                    Expire(other);
                else
                    throw new FaultException<ModelAccessContentionFault>(new ModelAccessContentionFault(),
                        "The model is being " + (other.Write ? "written" : "read") + " by another session.");
            }
        }

        private AccessSession Open(string folder, ServiceModelSessionToken sessionToken, bool write)
        {
            var session = new AccessSession
            {
                Token = Guid.NewGuid(), Model = sessionToken.ModelIdentity.IdentityGUID.GUID, Folder = folder, User = sessionToken.UserName,
                Write = write, BaseVersion = int.Parse(Store.Read(folder)["Version"]), Expires = DateTime.UtcNow + DataAccessTokenLifetime,
            };
            Access.Sessions[session.Token] = session;
            return session;
        }

        /// <summary>The live session of the token, renewed; the typed invalid or expired token fault otherwise.</summary>
        private AccessSession Session(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, bool write)
        {
            AccessSession session;
            if (dataAccessToken == null || !Access.Sessions.TryGetValue(dataAccessToken.Token, out session) || session.Write != write ||
                sessionToken == null || sessionToken.ModelIdentity != new ModelIdentity(new GUIDValue(session.Model)))
                throw new FaultException<ModelDataAccessTokenInvalidFault>(new ModelDataAccessTokenInvalidFault(), "The data access token is not valid for this access.");
            if (!session.Expired && session.Expires <= DateTime.UtcNow)
                Expire(session);
            if (session.Expired)
                throw new FaultException<ModelDataAccessTokenExpiredFault>(new ModelDataAccessTokenExpiredFault(), "The data access token has expired.");
            session.Expires = DateTime.UtcNow + DataAccessTokenLifetime;
            return session;
        }

        /// <summary>An expired session stays known (so its token reports expiry) but holds nothing.</summary>
        private static void Expire(AccessSession session)
        {
            session.Expired = true;
            DropWrites(session);
        }

        private void Close(AccessSession session)
        {
            Access.Sessions.Remove(session.Token);
            DropWrites(session);
        }

        private static void DropWrites(AccessSession session)
        {
            session.Writes.Clear();
            if (session.Write && Directory.Exists(session.PendingFolder))
                Directory.Delete(session.PendingFolder, true);
        }

        // ---- resources ----

        private static string ContentPath(string folder, Resource resource)
        {
            return Path.Combine(folder, ResourcesFolderName, resource.ContentFile);
        }

        private static Dictionary<string, Resource> ReadIndex(string folder)
        {
            var index = new Dictionary<string, Resource>();
            string path = Path.Combine(folder, ResourcesFolderName, IndexFileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
                    if (f.Length == 5)
                        index[f[0]] = new Resource { Id = f[0], FileName = f[1], Version = int.Parse(f[2]), Writer = f[3], ContentFile = f[4] };
                }
            }
            return index;
        }

        private static void WriteIndex(string folder, Dictionary<string, Resource> index)
        {
            Directory.CreateDirectory(Path.Combine(folder, ResourcesFolderName));
            File.WriteAllLines(Path.Combine(folder, ResourcesFolderName, IndexFileName), index.Values.Select(r => string.Join("\t",
                new[] { r.Id, r.FileName ?? string.Empty, r.Version.ToString(), r.Writer ?? string.Empty, r.ContentFile }.Select(Uri.EscapeDataString))).ToArray());
        }

        // ---- permissions ----

        private static string Owner(Dictionary<string, string> owners, string key)
        {
            string owner;
            return owners.TryGetValue(key, out owner) ? owner : string.Empty;
        }

        /// <summary>Frees those of the permissions that the user owns; answers the permissions addressed.</summary>
        private static List<string> Free(Dictionary<string, string> owners, string user, IEnumerable<string> keys)
        {
            List<string> addressed = keys.ToList();
            foreach (string key in addressed)
                if (Owner(owners, key) == user)
                    owners[key] = string.Empty;
            return addressed;
        }

        /// <summary>
        /// Applies a change to the model's permissions as a new transaction and answers the updates the
        /// caller lacks: with a base transaction of this model's that the server knows, the permissions
        /// changed since it and those the change addressed; otherwise all permissions. The answer is
        /// written (Unicode) as PermissionsUpdateData.deserialize reads it.
        /// </summary>
        private Stream ChangePermissions(ServiceModelSessionToken sessionToken, PermissionsTransactionId baseId, Func<Dictionary<string, string>, string, List<string>> change)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                string folder = Store.ModelFolder(sessionToken.ModelIdentity);
                Guid model = new Guid(Store.Read(folder)["Guid"]);
                string file = Path.Combine(folder, PermissionsFileName), logFile = Path.Combine(folder, PermissionsLogName);
                var owners = new Dictionary<string, string>();
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file).Where(l => (l.StartsWith("W") || l.StartsWith("E")) && l.Contains("=")))
                        owners[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                var before = new Dictionary<string, string>(owners);

                List<string> addressed = change(owners, sessionToken.UserName);
                List<string> changed = owners.Keys.Where(k => Owner(before, k) != owners[k]).ToList();

                List<string> log = File.Exists(logFile) ? File.ReadAllLines(logFile).ToList() : new List<string>();
                int baseAt = -1;
                if (baseId != null && baseId.PermssionsIdentity != null && baseId.PermssionsIdentity.GUID == model && baseId.TransactionId != null && baseId.TransactionId.isValid())
                    baseAt = log.FindIndex(line => line.Split(' ')[0] == baseId.TransactionId.GUID.ToString());
                IEnumerable<string> updates = baseAt < 0 ? owners.Keys.Concat(addressed)
                    : log.Skip(baseAt + 1).SelectMany(line => line.Split(' ').Skip(1)).Concat(changed).Concat(addressed);

                Guid transaction = Guid.NewGuid();
                log.Add(string.Join(" ", new[] { transaction.ToString() }.Concat(changed)));
                File.WriteAllLines(logFile, log.ToArray());
                File.WriteAllLines(file, new[] { "Transaction=" + transaction }.Concat(owners.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value)).ToArray());

                var keys = new HashSet<string>(updates);
                var stream = new MemoryStream();
                using (var writer = new BinaryWriter(stream, Encoding.Unicode, true))
                {
                    foreach (string kind in new[] { "E", "W" })
                    {
                        List<string> ofKind = keys.Where(k => k.StartsWith(kind)).ToList();
                        writer.Write(ofKind.Count);
                        foreach (string key in ofKind)
                        {
                            writer.Write(int.Parse(key.Substring(1)));
                            writer.Write(Owner(owners, key));
                        }
                    }
                    writer.Write(model.ToString());
                    writer.Write(transaction.ToString());
                }
                stream.Position = 0;
                return stream;
            }
        }
    }
}
