// The stand-in server's model service: files operations.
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
        public SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadRequestMessage request) { throw new NotImplementedException(); }
        public FileDownloadMessageStream DownloadFile(FileDownloadRequestMessage request) { throw new NotImplementedException(); }
        public FileDownloadMessageStream DownloadFile(FileDownloadMessage request) { throw new NotImplementedException(); }
        public bool DeleteFile(ServiceModelSessionToken sessionToken, string fileToDelete) { throw new NotImplementedException(); }
        public GetSizeResponseMessage GetSize(GetSizeRequestMessage request) { throw new NotImplementedException(); }
        public ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles) { modelDataFiles = default(ArrayList); throw new NotImplementedException(); }
        public SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadMessage request) { throw new NotImplementedException(); }
    }
}
