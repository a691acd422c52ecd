// The stand-in server's model service: files operations. A model's files are the files under its
// data/ folder. A file is named either "<model guid>/<file>" (either separator) or, under a model
// session, by its plain name in that model's data folder.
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
        /// <summary>Files whose name starts so hold a model's element permissions.</summary>
        private const string PermissionsFilePrefix = "ElementPermissions";

        /// <summary>Uploads a file of the model named by ScopingId (its GUID) under the name ApplicationId.</summary>
        public SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadRequestMessage request)
        {
            Store.CountCall();
            Guid guid;
            if (!Guid.TryParse(request.ScopingId, out guid))
                throw Argument("Upload scope is not a model GUID: " + request.ScopingId);
            var identity = new ModelIdentity(new GUIDValue(guid));
            string name = CheckedRelativeName(request.ApplicationId);
            string folder = Store.ModelFolder(identity);
            StoreUpload(folder, name, request.Stream);
            return new SynchronousFileUploadResponseMessage { FileId = guid + "/" + name };
        }

        /// <summary>
        /// Uploads a file of the model at the path ScopingId (relative to the root); ApplicationId is
        /// "file name|session token". Sent to the central node directly or through a local node.
        /// </summary>
        public SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadMessage request)
        {
            Store.CountCall();
            string[] parts = (request.ApplicationId ?? string.Empty).Split(new[] { '|' }, 2);
            if (parts.Length < 2 || parts[1].Length == 0)
                throw Argument("Upload names no session: " + request.ApplicationId);
            string name = CheckedRelativeName(parts[0]);
            string folder = Store.IsValidModelPath(request.ScopingId) ? Store.FullPath(request.ScopingId) : null;
            if (folder == null || !Store.IsModelFolder(folder))
                throw new FaultException<ModelMissingFault>(new ModelMissingFault(), "No model at " + request.ScopingId);
            StoreUpload(folder, name, request.Stream);
            lock (Store.Sync)
                return new SynchronousFileUploadResponseMessage { FileId = Store.IdentityOf(Store.Read(folder)).IdentityGUID + "/" + name };
        }

        /// <summary>
        /// Downloads a model file of the episode the caller was given (by LockData); when the model's
        /// episode has changed since, the files are no longer that episode's. No episode: any.
        /// </summary>
        public FileDownloadMessageStream DownloadFile(FileDownloadRequestMessage request)
        {
            Store.CountCall();
            string folder;
            string path = ModelFilePath(request.SessionToken as ServiceModelSessionToken, request.FileName, out folder);
            var episode = request.CreationDate;
            lock (Store.Sync)
            {
                if (episode != null && episode.GUID != Guid.Empty && episode.GUID.ToString() != Store.Read(folder)["Episode"])
                    throw new FaultException<ModelIncompatibleOverwrittenFault>(new ModelIncompatibleOverwrittenFault(),
                        "The model is no longer at episode " + episode);
                return Download(path, request.FileName);
            }
        }

        /// <summary>The older download request: "&lt;model guid&gt;/&lt;file&gt;|session token".</summary>
        public FileDownloadMessageStream DownloadFile(FileDownloadMessage request)
        {
            Store.CountCall();
            string[] parts = (request.FileName ?? string.Empty).Split(new[] { '|' }, 2);
            if (parts.Length < 2 || parts[1].Length == 0)
                throw Argument("Download names no session: " + request.FileName);
            string folder;
            string path = ModelFilePath(null, parts[0], out folder);
            lock (Store.Sync)
                return Download(path, parts[0]);
        }

        /// <summary>Deletes a model file; false when there was none.</summary>
        public bool DeleteFile(ServiceModelSessionToken sessionToken, string fileToDelete)
        {
            Store.CountCall();
            string folder;
            string path = ModelFilePath(sessionToken, fileToDelete, out folder);
            lock (Store.Sync)
            {
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
        }

        public GetSizeResponseMessage GetSize(GetSizeRequestMessage request)
        {
            Store.CountCall();
            string folder;
            string path = ModelFilePath(request.SessionToken, request.strFilePath, out folder);
            lock (Store.Sync)
            {
                if (!File.Exists(path))
                    throw MissingFile(request.strFilePath);
                return new GetSizeResponseMessage { size = (ulong)new FileInfo(path).Length };
            }
        }

        /// <summary>
        /// The model's data file names (relative to data/, '/' separated) and its state: valid, in use
        /// (another user holds its data lock), not existing, or corrupt (its data folder is gone). A
        /// session whose location is the older ModelPath form gets the older names of these states.
        /// </summary>
        public ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            Store.CountCall();
            modelDataFiles = new ArrayList();
            bool older = sessionToken != null && sessionToken.ModelLocation is ModelPath;
            lock (Store.Sync)
            {
                string folder = sessionToken == null ? null : Store.FindModel(sessionToken.ModelIdentity);
                if (folder == null)
                    return older ? ValidationStatus.MissingModel : ValidationStatus.NotExists;
                string data = Path.Combine(folder, Store.DataFolderName);
                if (!Directory.Exists(data))
                    return older ? ValidationStatus.IssueBadData : ValidationStatus.Corrupt;
                if (IsDataLockedByAnother(folder, sessionToken))
                    return older ? ValidationStatus.SuccessOpenedForReadOnly : ValidationStatus.InUse;
                foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    modelDataFiles.Add(file.Substring(data.Length + 1).Replace('\\', '/'));
                return older ? ValidationStatus.SuccessCheckedOut : ValidationStatus.Valid;
            }
        }

        /// <summary>
        /// True when another user holds the model's data lock, or its lock record is being changed right
        /// now: the model's data may change while read.
        /// </summary>
        private bool IsDataLockedByAnother(string modelFolder, ServiceSessionToken sessionToken)
        {
            try
            {
                return Store.OnDataLock(modelFolder, dataLock => dataLock.ContainsKey("Owner") && !HeldBy(dataLock, sessionToken));
            }
            catch (FaultException<DataLockContentionFault>)
            {
                return true;
            }
        }

        /// <summary>
        /// The full path of a model file: "&lt;model guid&gt;/&lt;file&gt;" names its model, a plain name is a
        /// file of the session's model. Throws the missing-model fault for an unknown model.
        /// </summary>
        private string ModelFilePath(ServiceModelSessionToken sessionToken, string fileName, out string modelFolder)
        {
            string name = (fileName ?? string.Empty).Replace('\\', '/');
            int split = name.IndexOf('/');
            Guid guid;
            ModelIdentity identity;
            if (split > 0 && Guid.TryParse(name.Substring(0, split), out guid))
            {
                identity = new ModelIdentity(new GUIDValue(guid));
                name = name.Substring(split + 1);
            }
            else if (sessionToken != null && !ReferenceEquals(sessionToken.ModelIdentity, null))
                identity = sessionToken.ModelIdentity;
            else
                throw Argument("File name names no model: " + fileName);
            name = CheckedRelativeName(name);
            modelFolder = Store.ModelFolder(identity);
            return Path.Combine(modelFolder, Store.DataFolderName, name);
        }

        /// <summary>A relative file name within a data folder; an argument fault for an empty, rooted or escaping one.</summary>
        private static string CheckedRelativeName(string name)
        {
            string relative = (name ?? string.Empty).Replace('\\', '/');
            string[] parts = relative.Split('/');
            if (relative.Length == 0 || relative.Contains(":") || parts.Any(part => part.Length == 0 || part == "." || part == ".."))
                throw Argument("Not a model file name: " + name);
            return string.Join("/", parts);
        }

        /// <summary>Writes the stream to a temporary file, then puts it in place of the data file.</summary>
        private void StoreUpload(string modelFolder, string name, Stream content)
        {
            if (content == null)
                throw Argument("Upload has no content: " + name);
            string temporary = Path.Combine(modelFolder, "upload-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var file = File.Create(temporary))
                    content.CopyTo(file);
                string target = Path.Combine(modelFolder, Store.DataFolderName, name);
                lock (Store.Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                        File.Delete(target);
                    File.Move(temporary, target);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        private static FileDownloadMessageStream Download(string path, string fileName)
        {
            if (!File.Exists(path))
                throw MissingFile(fileName);
            return new FileDownloadMessageStream { FileName = fileName, Stream = new MemoryStream(File.ReadAllBytes(path)) };
        }

        /// <summary>A missing element permissions file is a missing permissions source; any other a plain fault.</summary>
        private static FaultException MissingFile(string fileName)
        {
            string message = "No such model file: " + fileName;
            if (Path.GetFileName((fileName ?? string.Empty).Replace('\\', '/')).StartsWith(PermissionsFilePrefix, StringComparison.OrdinalIgnoreCase))
                return new FaultException<PermissionSourceNotFoundFault>(new PermissionSourceNotFoundFault(), message);
            return new FaultException(message);
        }

        private static FaultException<ArgumentFault> Argument(string message)
        {
            return new FaultException<ArgumentFault>(new ArgumentFault(), message);
        }
    }
}
