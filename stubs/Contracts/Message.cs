// Stand-in for the server's request/response message contracts of the model service.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Message
{
    [MessageContract]
    public class LatestModelVersionRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
    }

    [MessageContract]
    public class LatestModelVersionResponseMessage
    {
        [MessageBodyMember] public VersionNumber Version { get; set; }
    }

    [MessageContract]
    public class GetSizeRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public string strFilePath { get; set; }
    }

    [MessageContract]
    public class GetSizeResponseMessage
    {
        [MessageBodyMember] public ulong size { get; set; }
    }

    [MessageContract]
    public class IsModelLockedByAdminRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
    }

    [MessageContract]
    public class SaveRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public VersionNumber Version { get; set; }
        [MessageBodyMember] public bool FirstPassForCreateNewCentral { get; set; }
    }

    [MessageContract]
    public class BeginSaveResponseMessage
    {
        [MessageBodyMember] public bool Result { get; set; }
    }

    [MessageContract]
    public class CommitSaveRequestMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken SessionToken { get; set; }
        [MessageBodyMember] public VersionNumber Version { get; set; }
        [MessageBodyMember] public string Comment { get; set; }
        [MessageBodyMember] public EpisodeGuid LatestEpisodeGuid { get; set; }
        [MessageBodyMember] public EpisodeGuid CreationDate { get; set; }
    }

    [MessageContract]
    public class CommitSaveResponseMessage
    {
        [MessageBodyMember] public ModelIdentity ModelIdentity { get; set; }
    }

    [MessageContract]
    public class ServerStatisticsRequestMessage
    {
        [MessageBodyMember] public bool ForceCollection { get; set; }
        [MessageBodyMember] public bool ClearLog { get; set; }
    }

    /// <summary>Figures the server counted, by name.</summary>
    [MessageContract]
    public class ServerStatisticsResponseMessage
    {
        [MessageBodyMember] public Dictionary<string, long> Statistics { get; set; }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Model
{
    [MessageContract]
    public class IsModelLockedByAdminResponseMessage
    {
        [MessageBodyMember] public bool bModelLockedByAdmin { get; set; }
        [MessageBodyMember] public bool bLockedForReadOnly { get; set; }
    }

    /// <summary>The older form of the admin-lock query.</summary>
    [MessageContract]
    public class IsModelLockedByAdminMessage
    {
        [MessageBodyMember] public ServiceModelSessionToken sessionToken { get; set; }
    }
}
