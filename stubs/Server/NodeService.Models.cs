// The stand-in server's model service: models operations.
using System;
using System.Collections;
using System.Collections.Generic;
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
        public bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string relativeFolderPath, ref ArrayList subFolderList, ref ArrayList modelList) { throw new NotImplementedException(); }
        public bool FolderExists(ServiceSessionToken sessionToken, string folderPath) { throw new NotImplementedException(); }
        public bool IsValidServerModelPath(ServiceSessionToken sessionToken, string modelPath) { throw new NotImplementedException(); }
        public int GetMaxModelPathLength(ServiceSessionToken sessionToken) { throw new NotImplementedException(); }
        public ModelIdentity CreateModel(ServiceSessionToken sessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion) { throw new NotImplementedException(); }
        public ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool bUsedForAccess) { throw new NotImplementedException(); }
        public string LocateModel(ServiceModelSessionToken sessionToken) { throw new NotImplementedException(); }
        public string LocateModel(ServiceSessionToken sessionToken, ModelIdentity modelIdentity) { throw new NotImplementedException(); }
        public bool ModelExists(ServiceModelSessionToken sessionToken) { throw new NotImplementedException(); }
        public bool ModelExists(ServiceSessionToken sessionToken, string modelPath) { throw new NotImplementedException(); }
        public bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion) { throw new NotImplementedException(); }
        public DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken) { throw new NotImplementedException(); }
        public LatestModelVersionResponseMessage LatestModelVersion(LatestModelVersionRequestMessage request) { throw new NotImplementedException(); }
        public VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string streamName) { throw new NotImplementedException(); }
        public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminRequestMessage request) { throw new NotImplementedException(); }
        public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request) { throw new NotImplementedException(); }
        public LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait, ModelVersion localModelVersion, out EpisodeGuid creationDate) { creationDate = default(EpisodeGuid); throw new NotImplementedException(); }
        public LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait) { throw new NotImplementedException(); }
        public LockStatus UnlockData(ServiceModelSessionToken sessionToken) { throw new NotImplementedException(); }
        public bool IsDataLocked(ServiceModelSessionToken sessionToken) { throw new NotImplementedException(); }
        public BeginSaveResponseMessage BeginSave(SaveRequestMessage request) { throw new NotImplementedException(); }
        public CommitSaveResponseMessage CommitSave(CommitSaveRequestMessage request) { throw new NotImplementedException(); }
    }
}
