// The stand-in server's model store: folders and models under a root folder. A model is a folder
// (named by its path, e.g. "Projects/Tower.rvt") holding model.ini (identity, formats, version and
// state as Key=Value lines), its data files under data/ and its data-lock record datalock.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace StandInServer
{
    public class Store
    {
        public const string RecordFileName = "model.ini";
        public const string DataFolderName = "data";
        public const string DataLockFileName = "datalock.txt";

        public string Root { get; private set; }
        public int MaxModelPathLength { get; set; }
        /// <summary>Guards every read-modify-write of the store.</summary>
        public readonly object Sync = new object();
        private long mCallsServed;

        public Store(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            MaxModelPathLength = 200;
        }

        public long CallsServed { get { return Interlocked.Read(ref mCallsServed); } }
        public void CountCall() { Interlocked.Increment(ref mCallsServed); }

        /// <summary>The full path of a path relative to the root ('\' or '/' separators).</summary>
        public string FullPath(string relativePath)
        {
            string relative = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            return relative.Length == 0 ? Root : Path.Combine(Root, relative);
        }

        /// <summary>A model path is valid when relative, not empty, within the length limit, free of bad characters and "..".</summary>
        public bool IsValidModelPath(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath) || modelPath.Length > MaxModelPathLength)
                return false;
            string path = modelPath.Replace('\\', '/');
            if (path.StartsWith("/") || path.Contains(":") || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
                return false;
            return path.Split('/').All(part => part.Length > 0 && part != ".." && part != ".");
        }

        public static bool IsModelFolder(string folder) { return File.Exists(Path.Combine(folder, RecordFileName)); }

        /// <summary>The folder of the model with this identity, or null.</summary>
        public string FindModel(ModelIdentity identity)
        {
            if (ReferenceEquals(identity, null) || identity.IdentityGUID == null)
                return null;
            string wanted = identity.IdentityGUID.GUID.ToString();
            foreach (string record in Directory.GetFiles(Root, RecordFileName, SearchOption.AllDirectories))
            {
                string folder = Path.GetDirectoryName(record);
                if (Read(folder)["Guid"] == wanted)
                    return folder;
            }
            return null;
        }

        /// <summary>The folder of the model, or the typed missing-model fault naming its GUID.</summary>
        public string ModelFolder(ModelIdentity identity)
        {
            string folder = FindModel(identity);
            if (folder == null)
                throw MissingModel(identity);
            return folder;
        }

        public static FaultException<ModelMissingFault> MissingModel(ModelIdentity identity)
        {
            return new FaultException<ModelMissingFault>(new ModelMissingFault(), "Model is missing (" + identity + ")");
        }

        /// <summary>The model's path relative to the root, with '/' separators.</summary>
        public string RelativePath(string modelFolder)
        {
            return modelFolder.Substring(Root.Length).Replace('\\', '/').Trim('/');
        }

        public Dictionary<string, string> Read(string modelFolder)
        {
            return Parse(File.ReadAllLines(Path.Combine(modelFolder, RecordFileName)));
        }

        private static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var record = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    record[line.Substring(0, split)] = line.Substring(split + 1);
            }
            return record;
        }

        public void Write(string modelFolder, Dictionary<string, string> record)
        {
            File.WriteAllLines(Path.Combine(modelFolder, RecordFileName), record.Select(pair => pair.Key + "=" + pair.Value).ToArray());
        }

        /// <summary>
        /// Runs an operation on the model's data-lock record (Key=Value lines in datalock.txt) and stores
        /// what it leaves there. The record file is held open exclusively meanwhile; when another holder
        /// has it open, the typed lock-DB contention fault is raised.
        /// </summary>
        public T OnDataLock<T>(string modelFolder, Func<Dictionary<string, string>, T> operation)
        {
            FileStream file;
            try
            {
                file = new FileStream(Path.Combine(modelFolder, DataLockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == 32) // sharing violation
            {
                throw new FaultException<DataLockContentionFault>(new DataLockContentionFault(), "The data lock record of the model is in use by another operation.");
            }
            using (file)
            {
                var reader = new StreamReader(file);
                var record = Parse(reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                T result = operation(record);
                file.SetLength(0);
                var writer = new StreamWriter(file);
                foreach (var pair in record)
                    writer.WriteLine(pair.Key + "=" + pair.Value);
                writer.Flush();
                return result;
            }
        }

        /// <summary>
        /// Stamps each data file that changed since it was last stamped (by write time or length) with
        /// the version being committed: record key "Stream.name" = "version|write time ticks|length".
        /// </summary>
        public void StampStreams(string modelFolder, Dictionary<string, string> record, int version)
        {
            string data = Path.Combine(modelFolder, DataFolderName);
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string key = "Stream." + file.Substring(data.Length + 1).Replace('\\', '/');
                string signature = File.GetLastWriteTimeUtc(file).Ticks + "|" + new FileInfo(file).Length;
                string stamp;
                if (!record.TryGetValue(key, out stamp) || stamp.Substring(stamp.IndexOf('|') + 1) != signature)
                    record[key] = version + "|" + signature;
            }
        }

        /// <summary>The version a data file was last stamped with at a commit; 0 when never.</summary>
        public static int StreamVersion(Dictionary<string, string> record, string streamName)
        {
            string stamp;
            string key = "Stream." + (streamName ?? string.Empty).Replace('\\', '/').Trim('/');
            return record.TryGetValue(key, out stamp) ? int.Parse(stamp.Split('|')[0]) : 0;
        }

        /// <summary>Creates the model folder and its record (version 0, a new episode); null when the path is taken or invalid.</summary>
        public ModelIdentity CreateModel(string modelPath, ProductReleaseVersion product, DataFormatVersion dataFormat, PermissionsFormatVersion permissionsFormat)
        {
            lock (Sync)
            {
                string folder = FullPath(modelPath);
                if (!IsValidModelPath(modelPath) || Directory.Exists(folder) || File.Exists(folder))
                    return null;
                Directory.CreateDirectory(Path.Combine(folder, DataFolderName));
                var record = new Dictionary<string, string>
                {
                    { "Guid", Guid.NewGuid().ToString() }, { "Product", product.ToString() }, { "DataFormat", dataFormat.ToString() },
                    { "PermissionsFormat", permissionsFormat.ToString() }, { "Version", "0" }, { "Episode", Guid.NewGuid().ToString() },
                    { "Comment", string.Empty }, { "AdminLocked", "False" }, { "ReadOnly", "False" },
                };
                Write(folder, record);
                return IdentityOf(record);
            }
        }

        public static ModelIdentity IdentityOf(Dictionary<string, string> record)
        {
            return new ModelIdentity(new GUIDValue(new Guid(record["Guid"])));
        }
    }
}
