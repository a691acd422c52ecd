// Stand-in for the server's model-access data contracts: model data resources, data access tokens,
// permissions records and updates, and the messages of read/write sessions and permissions operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess
{
    [DataContract] public class ModelAccessContentionFault { }
    [DataContract] public class ModelDataAccessTokenExpiredFault { }
    [DataContract] public class ModelAccessDeniedFault { }
    [DataContract] public class ModelDataAccessTokenInvalidFault { }

    [DataContract]
    public class ModelDataResourceId
    {
        [DataMember] public string Id { get; set; }
        public ModelDataResourceId(string id) { Id = id; }
        public override bool Equals(object obj) { var other = obj as ModelDataResourceId; return other != null && other.Id == Id; }
        public override int GetHashCode() { return (Id ?? string.Empty).GetHashCode(); }
        public override string ToString() { return Id; }
    }

    [DataContract]
    public class ModelDataResourceInfo
    {
        [DataMember] public ModelDataResourceId ResourceId { get; set; }
        [DataMember] public string FileName { get; set; }
        public ModelDataResourceInfo(ModelDataResourceId resourceId, string fileName) { ResourceId = resourceId; FileName = fileName; }
    }

    [DataContract]
    public class ModelDataResourceMetadata
    {
        [DataMember] public VersionNumber Version { get; set; }
        [DataMember] public long Size { get; set; }
        public ModelDataResourceMetadata(VersionNumber version, long size) { Version = version; Size = size; }
    }

    [DataContract]
    public class ModelDataAccessToken
    {
        [DataMember] public Guid Token { get; set; }
        public ModelDataAccessToken(Guid token) { Token = token; }
    }

    [DataContract]
    public enum ModelDataResourceWriteAction { [EnumMember] Add = 0, [EnumMember] Replace = 1, [EnumMember] Delete = 2 }

    [DataContract]
    public class WorksetPermissionId
    {
        [DataMember] public int Id { get; set; }
        public WorksetPermissionId(int id) { Id = id; }
        public static readonly WorksetPermissionId Invalid = new WorksetPermissionId(-1);
    }

    [DataContract]
    public class ElementPermissionId
    {
        [DataMember] public int Id { get; set; }
        public ElementPermissionId() { }
        public ElementPermissionId(int id) { Id = id; }
    }

    [DataContract]
    public class WorksetPermissionInfo
    {
        [DataMember] public string Owner { get; set; }
    }

    [DataContract]
    public class ElementPermissionInfoExt
    {
        [DataMember] public string Owner { get; set; }
    }

    /// <summary>One permission (a workset's or an element's) with its owner information.</summary>
    [DataContract]
    [KnownType(typeof(WorksetPermissionId)), KnownType(typeof(ElementPermissionId))]
    [KnownType(typeof(WorksetPermissionInfo)), KnownType(typeof(ElementPermissionInfoExt))]
    public class PermissionRecord
    {
        [DataMember] public object PermissionId { get; set; }
        [DataMember] public object PermissionInfo { get; set; }
        public PermissionRecord(object permissionId, object permissionInfo) { PermissionId = permissionId; PermissionInfo = permissionInfo; }
    }

    [DataContract]
    public class PermissionsTransactionId
    {
        [DataMember] public GUIDValue PermssionsIdentity { get; set; }
        [DataMember] public GUIDValue TransactionId { get; set; }
        public PermissionsTransactionId(GUIDValue permissionsIdentity, GUIDValue transactionId) { PermssionsIdentity = permissionsIdentity; TransactionId = transactionId; }
    }

    [DataContract]
    public class RelinquishPermissionsOperationData
    {
        [DataMember] public List<WorksetPermissionId> WorksetsToRelinquish { get; set; }
        [DataMember] public List<ElementPermissionId> ElementsToRelinquish { get; set; }
        [DataMember] public List<ElementPermissionId> ElementsToKeepPermissions { get; set; }
        public int WorksetsToRelinquishCount { get { return WorksetsToRelinquish.Count; } }
        public int ElementsToRelinquishCount { get { return ElementsToRelinquish.Count; } }
        public RelinquishPermissionsOperationData()
        {
            WorksetsToRelinquish = new List<WorksetPermissionId>();
            ElementsToRelinquish = new List<ElementPermissionId>();
            ElementsToKeepPermissions = new List<ElementPermissionId>();
        }
    }

    [DataContract]
    public class CheckoutAndRelinquishWorksetsData
    {
        [DataMember] public List<WorksetPermissionId> WorksetsToCheckout { get; set; }
        [DataMember] public List<WorksetPermissionId> WorksetsToRelinquish { get; set; }
        [DataMember] public List<ElementPermissionId> ElementsToKeepPermissions { get; set; }
        public CheckoutAndRelinquishWorksetsData()
        {
            WorksetsToCheckout = new List<WorksetPermissionId>();
            WorksetsToRelinquish = new List<WorksetPermissionId>();
            ElementsToKeepPermissions = new List<ElementPermissionId>();
        }
    }

    [DataContract]
    public class EditingRequestsData
    {
        [DataMember] public List<ElementPermissionId> ElementsToGrant { get; set; }
        public int ElemCountToGrant { get { return ElementsToGrant.Count; } }
        public EditingRequestsData() { ElementsToGrant = new List<ElementPermissionId>(); }
    }

    /// <summary>
    /// Permissions updates as the server writes them: a count, then (id, owner) pairs of elements; the
    /// same for worksets; then the permissions identity and the transaction id the updates bring the
    /// caller to (GUID strings). An owner "" is a free permission.
    /// </summary>
    public class PermissionsUpdateData
    {
        public Dictionary<int, string> Owners { get; private set; }
        public Dictionary<int, string> WorksetOwners { get; private set; }
        public PermissionsTransactionId TransactionId { get; private set; }
        public PermissionsUpdateData() { Owners = new Dictionary<int, string>(); WorksetOwners = new Dictionary<int, string>(); }
        public void deserialize(BinaryReader reader)
        {
            foreach (Dictionary<int, string> owners in new[] { Owners, WorksetOwners })
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    owners[reader.ReadInt32()] = reader.ReadString();
            }
            TransactionId = new PermissionsTransactionId(new GUIDValue(new Guid(reader.ReadString())), new GUIDValue(new Guid(reader.ReadString())));
        }
    }

    public class PermissionsWorksetsUpdateData : PermissionsUpdateData { }
    public class PermissionsRequestsUpdateData : PermissionsUpdateData { }

    [MessageContract]
    public class ReadDataRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelDataAccessToken DataAccessToken { get; set; }
        [MessageBodyMember] public ModelDataResourceInfo ResourceInfoToRead { get; set; }
    }

    [MessageContract]
    public class ReadDataResponseMessage : IDisposable
    {
        [MessageBodyMember] public Stream Stream { get; set; }
        public void Dispose() { if (Stream != null) Stream.Dispose(); }
    }

    [MessageContract]
    public class WriteDataRequestMessage
    {
        [MessageHeader] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageHeader] public ModelDataAccessToken DataAccessToken { get; set; }
        [MessageHeader] public ModelDataResourceId ResourceIdToWrite { get; set; }
        [MessageHeader] public ModelDataResourceWriteAction ResourceWriteAction { get; set; }
        [MessageHeader] public string ModelDataResourceFileName { get; set; }
        [MessageHeader] public long ContentLength { get; set; }
        [MessageBodyMember] public Stream Stream { get; set; }
    }

    [MessageContract]
    public class AbortWriteDataRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelDataAccessToken DataAccessToken { get; set; }
    }

    [MessageContract]
    public class CommitWriteDataRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelDataAccessToken DataAccessToken { get; set; }
        [MessageBodyMember] public ModelVersion LocalNewModelVersion { get; set; }
        [MessageBodyMember] public string Comment { get; set; }
    }

    [MessageContract]
    public class CommitWriteDataResponseMessage
    {
        [MessageBodyMember] public ModelIdentity ModelIdentity { get; set; }
    }

    [MessageContract]
    public class RelinquishPermissionsRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelVersion LocalModelVersion { get; set; }
        [MessageBodyMember] public PermissionsTransactionId BasePermTransactionId { get; set; }
        [MessageBodyMember] public RelinquishPermissionsOperationData RelinquishPermissionsData { get; set; }
    }

    [MessageContract]
    public class RelinquishPermissionsResponseMessage
    {
        [MessageBodyMember] public Stream PermissionsUpdatesData { get; set; }
    }

    [MessageContract]
    public class CheckoutAndRelinquishWorksetsRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelVersion LocalModelVersion { get; set; }
        [MessageBodyMember] public PermissionsTransactionId BasePermTransactionId { get; set; }
        [MessageBodyMember] public CheckoutAndRelinquishWorksetsData WorksetsData { get; set; }
    }

    [MessageContract]
    public class CheckoutAndRelinquishWorksetsResponseMessage
    {
        [MessageBodyMember] public Stream PermissionsWorksetsUpdateData { get; set; }
    }

    [MessageContract]
    public class GrantDenyRetractEditingRequestsRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public ModelVersion LocalModelVersion { get; set; }
        [MessageBodyMember] public PermissionsTransactionId BasePermTransactionId { get; set; }
        [MessageBodyMember] public EditingRequestsData RequestsData { get; set; }
    }

    [MessageContract]
    public class GrantDenyRetractEditingRequestsResponseMessage
    {
        [MessageBodyMember] public Stream PermissionsRequestsUpdateData { get; set; }
    }
}
