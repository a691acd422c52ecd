// Stand-in for the server's service contracts: the model service, the local services, the data,
// permissions and files services. One operation per method the clients call; overloads get distinct
// names. The faults a handler catches are declared on every operation (see Faults.Declare).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model
{
    [ServiceContract]
    public interface IModelService
    {
        [OperationContract] bool IsServiceAlive(ServiceSessionToken sessionToken);
        [OperationContract] bool IsHostNode();
        [OperationContract] bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string relativeFolderPath, ref ArrayList subFolderList, ref ArrayList modelList);
        [OperationContract] bool FolderExists(ServiceSessionToken sessionToken, string folderPath);
        [OperationContract] bool IsValidServerModelPath(ServiceSessionToken sessionToken, string modelPath);
        [OperationContract] int GetMaxModelPathLength(ServiceSessionToken sessionToken);
        [OperationContract] ModelIdentity CreateModel(ServiceSessionToken sessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion);
        [OperationContract] ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool bUsedForAccess);
        [OperationContract(Name = "LocateModel")] string LocateModel(ServiceModelSessionToken sessionToken);
        [OperationContract(Name = "LocateModelByIdentity")] string LocateModel(ServiceSessionToken sessionToken, ModelIdentity modelIdentity);
        [OperationContract(Name = "ModelExists")] bool ModelExists(ServiceModelSessionToken sessionToken);
        [OperationContract(Name = "ModelExistsAtPath")] bool ModelExists(ServiceSessionToken sessionToken, string modelPath);
        [OperationContract] bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion);
        [OperationContract] DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken);
        [OperationContract] LatestModelVersionResponseMessage LatestModelVersion(LatestModelVersionRequestMessage request);
        [OperationContract] VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string streamName);
        [OperationContract(Name = "IsModelLockedByAdmin")] IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminRequestMessage request);
        [OperationContract(Name = "IsModelLockedByAdminOld")] IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request);
        [OperationContract(Name = "LockData")] LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait, ModelVersion localModelVersion, out EpisodeGuid creationDate);
        [OperationContract(Name = "LockDataOld")] LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bWait);
        [OperationContract] LockStatus UnlockData(ServiceModelSessionToken sessionToken);
        [OperationContract] bool IsDataLocked(ServiceModelSessionToken sessionToken);
        [OperationContract] BeginSaveResponseMessage BeginSave(SaveRequestMessage request);
        [OperationContract] CommitSaveResponseMessage CommitSave(CommitSaveRequestMessage request);
        [OperationContract] SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadRequestMessage request);
        [OperationContract(Name = "DownloadFile")] FileDownloadMessageStream DownloadFile(FileDownloadRequestMessage request);
        [OperationContract(Name = "DownloadFileOld")] FileDownloadMessageStream DownloadFile(FileDownloadMessage request);
        [OperationContract] bool DeleteFile(ServiceModelSessionToken sessionToken, string fileToDelete);
        [OperationContract] GetSizeResponseMessage GetSize(GetSizeRequestMessage request);
        [OperationContract] ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles);
        [OperationContract] List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist, bool bIncludeMetadata);
        [OperationContract] ReadDataResponseMessage ReadData(ReadDataRequestMessage request);
        [OperationContract] void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken);
        [OperationContract] ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion);
        [OperationContract] void WriteData(WriteDataRequestMessage request);
        [OperationContract] void AbortWriteData(AbortWriteDataRequestMessage request);
        [OperationContract] CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request);
        [OperationContract] ServerStatisticsResponseMessage GatherServerStatistics(ServerStatisticsRequestMessage request);
        [OperationContract] RelinquishPermissionsResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request);
        [OperationContract] CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request);
        [OperationContract] GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request);
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local
{
    /// <summary>The local service of a node, as the model clients see it.</summary>
    [ServiceContract]
    public interface ILocalService
    {
        [OperationContract] bool IsServiceAlive();
        [OperationContract] bool IsAcceleratorNode();
        [OperationContract] bool IsCentralServer();
        [OperationContract] string GetCentralServerName();
    }
}

namespace DataStorage.Local.ServiceContracts
{
    /// <summary>The local service of a node, as the direct channels see it.</summary>
    [ServiceContract(Name = "DataStorageLocalService")]
    public interface ILocalService
    {
        [OperationContract] bool IsServiceAlive();
        [OperationContract] bool IsCentralServer();
        [OperationContract] string GetCentralServerName();
    }
}

namespace DataStorage.Data.ServiceContracts
{
    [ServiceContract]
    public interface IDataService
    {
        [OperationContract] bool IsServiceAlive(DataStorageDataContract.ServiceSessionToken sessionToken);
        [OperationContract] SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadMessage request);
    }
}

namespace DataStorage.Permissions.ServiceContracts
{
    [ServiceContract]
    public interface IPermissionsCentralService
    {
        [OperationContract] bool IsServiceAlive(DataStorageDataContract.ServiceSessionToken sessionToken);
    }
}
