// Stand-in for the server's shared data contracts (model identity, versions, locations, formats and
// the model faults): only the members the two client libraries use, shaped to cross WCF.
using System;
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    [DataContract]
    public class GUIDValue
    {
        [DataMember] public Guid GUID { get; set; }
        public GUIDValue(Guid guid) { GUID = guid; }
        public bool isValid() { return GUID != Guid.Empty; }
        public override string ToString() { return GUID.ToString(); }
    }

    /// <summary>A model's identity; two identities are equal when their GUIDs are.</summary>
    [DataContract]
    public class ModelIdentity
    {
        [DataMember] public GUIDValue IdentityGUID { get; set; }
        public ModelIdentity(GUIDValue guid) { IdentityGUID = guid; }

        public static readonly ModelIdentity InvalidModelIdentity = new ModelIdentity(new GUIDValue(Guid.Empty));
        public static readonly ModelIdentity IdentityForModelsPre2013 = new ModelIdentity(new GUIDValue(new Guid("00000000-0000-0000-0000-000000002013")));

        public bool isValid() { return IdentityGUID != null && IdentityGUID.isValid(); }
        private Guid Key { get { return IdentityGUID == null ? Guid.Empty : IdentityGUID.GUID; } }
        public override bool Equals(object obj) { var other = obj as ModelIdentity; return !ReferenceEquals(other, null) && other.Key == Key; }
        public override int GetHashCode() { return Key.GetHashCode(); }
        public static bool operator ==(ModelIdentity a, ModelIdentity b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ModelIdentity a, ModelIdentity b) { return !(a == b); }
        public override string ToString() { return "GUID" + Key + "GUID"; }
    }

    [DataContract]
    public class EpisodeGuid
    {
        [DataMember] public Guid GUID { get; set; }
        public EpisodeGuid(Guid guid) { GUID = guid; }
        public static readonly EpisodeGuid Invalid = new EpisodeGuid(Guid.Empty);
        public override bool Equals(object obj) { var other = obj as EpisodeGuid; return other != null && other.GUID == GUID; }
        public override int GetHashCode() { return GUID.GetHashCode(); }
        public override string ToString() { return GUID.ToString(); }
    }

    [DataContract]
    public class VersionNumber
    {
        [DataMember] public int Number { get; set; }
        public VersionNumber() { }
        public VersionNumber(int number) { Number = number; }
        public override string ToString() { return Number.ToString(); }
    }

    [DataContract]
    public class ModelHistoryCheckInfo
    {
        [DataMember] public EpisodeGuid EpisodeGuid { get; set; }
        public ModelHistoryCheckInfo(EpisodeGuid episodeGuid) { EpisodeGuid = episodeGuid; }
    }

    [DataContract]
    public class ModelVersion
    {
        [DataMember] public VersionNumber VersionNumber { get; set; }
        [DataMember] public ModelHistoryCheckInfo HistoryCheckInfo { get; set; }
        public ModelVersion(VersionNumber versionNumber, ModelHistoryCheckInfo historyCheckInfo)
        {
            VersionNumber = versionNumber;
            HistoryCheckInfo = historyCheckInfo;
        }
    }

    /// <summary>Where a central model lives: its host node and its path relative to the host's root.</summary>
    [DataContract]
    [KnownType(typeof(ModelPath))]
    public class ModelLocation
    {
        [DataMember] public string CentralServer { get; set; }
        [DataMember] public string RelativePath { get; set; }
        public ModelLocation(string centralServer, string relativePath) { CentralServer = centralServer; RelativePath = relativePath; }
        public override string ToString() { return CentralServer + ":" + RelativePath; }
    }

    /// <summary>The older form of a model location.</summary>
    [DataContract]
    public class ModelPath : ModelLocation
    {
        public ModelPath(string centralServer, string relativePath) : base(centralServer, relativePath) { }
    }

    [DataContract] public enum DataFormatVersion { [EnumMember] UnSet = 0, [EnumMember] Unknown = 1, [EnumMember] DataFormatV2013 = 2, [EnumMember] DataFormatV2014 = 3, [EnumMember] UnknownNewest = 100 }
    [DataContract] public enum ProductReleaseVersion { [EnumMember] Unknown = 0, [EnumMember] Release2013 = 1, [EnumMember] Release2014 = 2 }
    [DataContract] public enum PermissionsFormatVersion { [EnumMember] Unknown = 0, [EnumMember] PermissionsV2013 = 1, [EnumMember] PermissionsV2014 = 2 }

    /// <summary>Validation status of a model's data files.</summary>
    [DataContract]
    public enum ValidationStatus
    {
        [EnumMember] Unknown = 0, [EnumMember] Valid = 1, [EnumMember] InUse = 2, [EnumMember] NotExists = 3, [EnumMember] Corrupt = 4,
        [EnumMember] None = 10, [EnumMember] NotValid = 11, [EnumMember] Success = 12, [EnumMember] SuccessCheckedOut = 13,
        [EnumMember] SuccessOpenedForReadOnly = 14, [EnumMember] MissingModel = 15, [EnumMember] IssueBadData = 16
    }

    [DataContract] public class ModelFault { }
    [DataContract] public class ModelMissingFault { }
    [DataContract] public class ModelCorruptedFault { }
    [DataContract] public class ModelHasNewVersionFault { }
    [DataContract] public class ModelIncompatibleOverwrittenFault { }
    [DataContract] public class ModelIncompatibleRollbackFault { }
    [DataContract] public class ModelIncompatibleSTCWithoutSaveFault { }
    [DataContract] public class ModelIncompatibleOldVersionFault { }
    [DataContract] public class PermissionsKeepOwnershipFailedFault { }
    [DataContract] public class PermissionSourceNotFoundFault { }
    [DataContract] public class PermissionSourceCorruptionFault { }
    [DataContract] public class PermissionSourceFault { }
    [DataContract] public class PermissionsTransactionFault { }
    [DataContract] public class PermissionsIsReconstructedFault { }
    [DataContract] public class PermissionsIsObsoletedFault { }
    [DataContract] public class PermissionsIsUpgradedFault { }
    [DataContract] public class PermissionsIsRenewedFault { }
    [DataContract] public class PermissionsIsInFutureFormatFault { }
    [DataContract] public class PermissionsIsInOlderFormatFault { }
    [DataContract] public class ArgumentFault { }
    [DataContract] public class MissingRoleEnvironmentVariableFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.System
{
    using global::System.Runtime.Serialization;
    [DataContract] public class ServiceFault { }
    [DataContract] public class ServerLowDiskSpaceFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Local
{
    using global::System.Runtime.Serialization;
    /// <summary>Raised by a local service that cannot reach the central server; callers match its type name at the start of the fault message.</summary>
    [DataContract] public class CentralServerCommunicationFault { }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization
{
    using global::System.Runtime.Serialization;
    [DataContract] public class UnauthorizedResourceFault { }
}

// The clients import these namespaces without using a type from them; each holds one marker type so
// that the import resolves.
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Admin { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.BLP { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Authentication { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.TransactionalSafety { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Updates { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.Contract { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract.CompoundServiceContracts { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ErrorCodeModel.Service.DataStorageModel.GeneralIOFailure { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.Proxy.Local.Service { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.Common { public static class NamespaceMarker { } }
namespace Autodesk.Revit.RS.ServerSideUtilities { public static class NamespaceMarker { } }
