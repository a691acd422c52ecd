// Stand-in for the files service's message contracts (upload and download of named files with a stream body).
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Social.Services.Files.ServiceContracts
{
    /// <summary>Uploads one file: ScopingId names where it belongs, ApplicationId names the file.</summary>
    [MessageContract]
    public class SynchronousFileUploadMessage : IDisposable
    {
        [MessageHeader] public string ApplicationId { get; set; }
        [MessageHeader] public string ScopingId { get; set; }
        [MessageHeader] public Dictionary<string, object> Attributes { get; set; }
        [MessageHeader] public long ContentLength { get; set; }
        [MessageBodyMember] public Stream Stream { get; set; }
        public void Dispose() { if (Stream != null) Stream.Dispose(); }
    }

    [MessageContract]
    public class SynchronousFileUploadResponseMessage
    {
        [MessageBodyMember] public string FileId { get; set; }
    }
}

namespace Autodesk.Social.Services.Files.ServiceContracts.Client.Internals
{
    /// <summary>An upload made under a model session.</summary>
    [MessageContract]
    public class SynchronousFileUploadRequestMessage : Autodesk.Social.Services.Files.ServiceContracts.SynchronousFileUploadMessage
    {
        [MessageHeader] public ServiceModelSessionToken SessionToken { get; set; }
    }

    /// <summary>Asks for one file of a model episode.</summary>
    [MessageContract]
    public class FileDownloadRequestMessage
    {
        [MessageBodyMember] public ServiceSessionToken SessionToken { get; set; }
        [MessageBodyMember] public EpisodeGuid CreationDate { get; set; }
        [MessageBodyMember] public string FileName { get; set; }
        public FileDownloadRequestMessage() { }
        public FileDownloadRequestMessage(ServiceSessionToken sessionToken, EpisodeGuid creationDate, string fileName)
        {
            SessionToken = sessionToken;
            CreationDate = creationDate;
            FileName = fileName;
        }
    }

    /// <summary>The older download request: the file name carries the session token after a '|'.</summary>
    [MessageContract]
    public class FileDownloadMessage
    {
        [MessageBodyMember] public string FileName { get; set; }
        public FileDownloadMessage() { }
        public FileDownloadMessage(string fileName) { FileName = fileName; }
    }

    [MessageContract]
    public class FileDownloadMessageStream : IDisposable
    {
        [MessageHeader] public string FileName { get; set; }
        [MessageBodyMember] public Stream Stream { get; set; }
        public void Dispose() { if (Stream != null) Stream.Dispose(); }
    }
}
