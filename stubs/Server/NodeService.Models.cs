// The stand-in server's model service: models operations (folders, identity, versions, formats, the
// admin flags, the data lock and saves), each done on the store. The data lock is kept in the model's
// lock record (Owner = the session token's user name, Form = which lock form took it), which every
// lock operation holds open exclusively.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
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
        public bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string relativeFolderPath, ref ArrayList subFolderList, ref ArrayList modelList)
        {
            Store.CountCall();
            string folder = ExistingFolder(relativeFolderPath);
            if (folder == null)
                return false;
            subFolderList = new ArrayList();
            modelList = new ArrayList();
            foreach (string entry in Directory.GetDirectories(folder).OrderBy(name => name, StringComparer.Ordinal))
            {
                bool isModel = Store.IsModelFolder(entry);
                DateTime written = isModel ? File.GetLastWriteTimeUtc(Path.Combine(entry, Store.RecordFileName)) : Directory.GetLastWriteTimeUtc(entry);
                (isModel ? modelList : subFolderList).Add(Path.GetFileName(entry) + "|" + written.ToFileTimeUtc());
            }
            return true;
        }

        public bool FolderExists(ServiceSessionToken sessionToken, string folderPath) { Store.CountCall(); return ExistingFolder(folderPath) != null; }
        public bool IsValidServerModelPath(ServiceSessionToken sessionToken, string modelPath) { Store.CountCall(); return Store.IsValidModelPath(modelPath); }
        public int GetMaxModelPathLength(ServiceSessionToken sessionToken) { Store.CountCall(); return Store.MaxModelPathLength; }

        /// <summary>A new model; the invalid identity when a folder or model already has the path.</summary>
        public ModelIdentity CreateModel(ServiceSessionToken sessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            Store.CountCall();
            RequireValidModelPath(modelPath);
            return Store.CreateModel(modelPath, productReleaseVersion, dataFormatVersion, permissionsFormatVersion) ?? ModelIdentity.InvalidModelIdentity;
        }

        public ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool bUsedForAccess)
        {
            Store.CountCall();
            RequireValidModelPath(modelPath);
            string folder = Store.FullPath(modelPath);
            lock (Store.Sync)
            {
                if (!Store.IsModelFolder(folder))
                    throw new FaultException<ModelMissingFault>(new ModelMissingFault(), "No model at the given path.");
                return Store.IdentityOf(Store.Read(folder));
            }
        }

        public string LocateModel(ServiceModelSessionToken sessionToken) { return LocateModel(sessionToken, sessionToken.ModelIdentity); }
        public string LocateModel(ServiceSessionToken sessionToken, ModelIdentity modelIdentity) { Store.CountCall(); return Store.RelativePath(Store.ModelFolder(modelIdentity)); }
        public bool ModelExists(ServiceModelSessionToken sessionToken) { Store.CountCall(); return Store.FindModel(sessionToken.ModelIdentity) != null; }
        public bool ModelExists(ServiceSessionToken sessionToken, string modelPath) { Store.CountCall(); return Store.IsValidModelPath(modelPath) && Store.IsModelFolder(Store.FullPath(modelPath)); }

        /// <summary>Stores the new formats; false (nothing stored) when the data format would go back.</summary>
        public bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            Store.CountCall();
            lock (Store.Sync)
            {
                string folder = Store.ModelFolder(sessionToken.ModelIdentity);
                var record = Store.Read(folder);
                if (dataFormatVersion < DataFormatOf(record))
                    return false;
                record["Product"] = productReleaseVersion.ToString();
                record["DataFormat"] = dataFormatVersion.ToString();
                record["PermissionsFormat"] = permissionsFormatVersion.ToString();
                Store.Write(folder, record);
                return true;
            }
        }

        public DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken) { Store.CountCall(); return DataFormatOf(Record(sessionToken.ModelIdentity)); }

        public LatestModelVersionResponseMessage LatestModelVersion(LatestModelVersionRequestMessage request)
        {
            Store.CountCall();
            return new LatestModelVersionResponseMessage { Version = new VersionNumber(VersionOf(Record(request.SessionToken.ModelIdentity))) };
        }

        /// <summary>The model version at whose commit the named data file was last written (0: never committed).</summary>
        public VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string streamName)
        {
            Store.CountCall();
            return new VersionNumber(Store.StreamVersion(Record(sessionToken.ModelIdentity), streamName));
        }

        public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminRequestMessage request) { Store.CountCall(); return AdminLockOf(request.SessionToken); }
        public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request) { Store.CountCall(); return AdminLockOf(request.sessionToken); }

        /// <summary>The current form: SuccessfulFirstTimeLock, AlreadyLockedBySameUser, or Busy when another user holds the lock.</summary>
        public LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            Store.CountCall();
            string folder = Store.ModelFolder(sessionToken.ModelIdentity);
            var record = Record(sessionToken.ModelIdentity);
            creationDate = new EpisodeGuid(new Guid(record["Episode"]));
            return Lock(folder, record, sessionToken, false);
        }

        /// <summary>The older form (LockDataOld): Success, IgnoredAlreadyLocked, or BusyWrite when another user holds the lock.</summary>
        public LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait)
        {
            Store.CountCall();
            return Lock(Store.ModelFolder(sessionToken.ModelIdentity), Record(sessionToken.ModelIdentity), sessionToken, true);
        }

        /// <summary>Releases the caller's lock (SuccessfulUnlock, or Released for a lock the older form took); InvalidLockStatus when the caller holds none.</summary>
        public LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            Store.CountCall();
            return Store.OnDataLock(Store.ModelFolder(sessionToken.ModelIdentity), dataLock =>
            {
                if (!HeldBy(dataLock, sessionToken))
                    return LockStatus.InvalidLockStatus;
                dataLock.Remove("Owner");
                return dataLock["Form"] == "Old" ? LockStatus.Released : LockStatus.SuccessfulUnlock;
            });
        }

        public bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            Store.CountCall();
            return Store.OnDataLock(Store.ModelFolder(sessionToken.ModelIdentity), dataLock => dataLock.ContainsKey("Owner"));
        }

        /// <summary>Checks that the caller may save: the model is not admin-locked, the caller holds its data lock and has the central version.</summary>
        public BeginSaveResponseMessage BeginSave(SaveRequestMessage request)
        {
            Store.CountCall();
            ServiceModelSessionToken token = request.SessionToken;
            string folder = Store.ModelFolder(token.ModelIdentity);
            RefuseIfAdminLocked(Record(token.ModelIdentity));
            return Store.OnDataLock(folder, dataLock =>
            {
                RequireLockOf(dataLock, token);
                int central = VersionOf(Record(token.ModelIdentity));
                if (request.Version.Number < central)
                    throw NewerCentral(central);
                return new BeginSaveResponseMessage { Result = true };
            });
        }

        /// <summary>Stores the new version (it must pass the central one), the comment and the episode; stamps the data files written since.</summary>
        public CommitSaveResponseMessage CommitSave(CommitSaveRequestMessage request)
        {
            Store.CountCall();
            ServiceModelSessionToken token = request.SessionToken;
            string folder = Store.ModelFolder(token.ModelIdentity);
            RefuseIfAdminLocked(Record(token.ModelIdentity));
            return Store.OnDataLock(folder, dataLock =>
            {
                RequireLockOf(dataLock, token);
                lock (Store.Sync)
                {
                    var record = Store.Read(folder);
                    int central = VersionOf(record);
                    if (request.Version.Number <= central)
                        throw NewerCentral(central);
                    Store.StampStreams(folder, record, request.Version.Number);
                    record["Version"] = request.Version.Number.ToString();
                    record["Comment"] = (request.Comment ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
                    bool episodeGiven = request.LatestEpisodeGuid != null && request.LatestEpisodeGuid.GUID != Guid.Empty;
                    record["Episode"] = (episodeGiven ? request.LatestEpisodeGuid.GUID : Guid.NewGuid()).ToString();
                    Store.Write(folder, record);
                    return new CommitSaveResponseMessage { ModelIdentity = Store.IdentityOf(record) };
                }
            });
        }

        private Dictionary<string, string> Record(ModelIdentity identity)
        {
            lock (Store.Sync)
                return Store.Read(Store.ModelFolder(identity));
        }

        private static int VersionOf(Dictionary<string, string> record) { return int.Parse(record["Version"]); }
        private static DataFormatVersion DataFormatOf(Dictionary<string, string> record) { return (DataFormatVersion)Enum.Parse(typeof(DataFormatVersion), record["DataFormat"]); }
        private static bool Flag(Dictionary<string, string> record, string key) { string value; return record.TryGetValue(key, out value) && bool.Parse(value); }

        private IsModelLockedByAdminResponseMessage AdminLockOf(ServiceModelSessionToken token)
        {
            var record = Record(token.ModelIdentity);
            return new IsModelLockedByAdminResponseMessage { bModelLockedByAdmin = Flag(record, "AdminLocked"), bLockedForReadOnly = Flag(record, "ReadOnly") };
        }

        private static void RefuseIfAdminLocked(Dictionary<string, string> record)
        {
            if (Flag(record, "AdminLocked"))
                throw new FaultException<AdminLockBusyOnModelFault>(new AdminLockBusyOnModelFault(), "The model is locked by an administrator.");
        }

        private LockStatus Lock(string folder, Dictionary<string, string> record, ServiceModelSessionToken token, bool olderForm)
        {
            RefuseIfAdminLocked(record);
            return Store.OnDataLock(folder, dataLock =>
            {
                if (!dataLock.ContainsKey("Owner"))
                {
                    dataLock["Owner"] = token.UserName;
                    dataLock["Form"] = olderForm ? "Old" : "Current";
                    return olderForm ? LockStatus.Success : LockStatus.SuccessfulFirstTimeLock;
                }
                if (HeldBy(dataLock, token))
                    return olderForm ? LockStatus.IgnoredAlreadyLocked : LockStatus.AlreadyLockedBySameUser;
                return olderForm ? LockStatus.BusyWrite : LockStatus.Busy;
            });
        }

        private static bool HeldBy(Dictionary<string, string> dataLock, ServiceSessionToken token)
        {
            string owner;
            return dataLock.TryGetValue("Owner", out owner) && string.Equals(owner, token.UserName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A save needs the caller's data lock: another user's lock is busy, no lock at all is a lock error.</summary>
        private static void RequireLockOf(Dictionary<string, string> dataLock, ServiceSessionToken token)
        {
            if (HeldBy(dataLock, token))
                return;
            if (dataLock.ContainsKey("Owner"))
                throw new FaultException<DataLockBusyFault>(new DataLockBusyFault(), "The data lock of the model is held by " + dataLock["Owner"] + ".");
            throw new FaultException<DataLockFault>(new DataLockFault(), "The caller holds no data lock on the model.");
        }

        private static FaultException<ModelHasNewVersionFault> NewerCentral(int central)
        {
            return new FaultException<ModelHasNewVersionFault>(new ModelHasNewVersionFault(), "The central model has version " + central + ".");
        }

        private void RequireValidModelPath(string modelPath)
        {
            if (!Store.IsValidModelPath(modelPath))
                throw new FaultException<ArgumentFault>(new ArgumentFault(), "Invalid model path: " + modelPath);
        }

        /// <summary>The full path of an existing folder that is no model (the root for an empty path), or null; an invalid path is an argument fault.</summary>
        private string ExistingFolder(string folderPath)
        {
            string relative = (folderPath ?? string.Empty).Trim('/', '\\');
            if (relative.Length > 0)
                RequireValidModelPath(relative);
            string folder = Store.FullPath(relative);
            return Directory.Exists(folder) && !Store.IsModelFolder(folder) ? folder : null;
        }
    }
}
