// Example: a program using DataStorageClient against one node. It asks whether the node's service is
// alive and whether the node is a host; on a host it creates a model, lists the model's folder and
// identifies the model by its path, uploads a data file to it and exports the model to one local file,
// printing what the server answered.
//   Example [node]        (node: name[:port], default localhost:18808)
using System;
using System.Collections;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns the process exit code. It gives 1 when the service is not alive or when any step
        /// throws, and 0 when the node is not a host or when every step completes.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only the first argument is read and any further ones are ignored. The node string is
            // passed on unchanged, so its name[:port] form is checked only by the calls that use
            // it.
            string node = args.Length > 0 ? args[0] : "localhost:18808";
            // A single try covers every step, so the first call that throws skips all the steps
            // after it. For example, a failed CreateModel means no listing, upload or export is
            // tried.
            try
            {
                bool alive = DataStorageLocalClient.IsServiceAlive(node);
                Console.WriteLine("Service on " + node + " alive: " + alive);
                if (!alive)
                    return 1;
                bool host = DataStorageDataClient.IsHostNode(node);
                Console.WriteLine(node + " is a host node: " + host);
                // A reachable node that is not a host ends the run as a success, with no model
                // work done.
                if (!host)
                    return 0;

                var token = new ServiceSessionToken(Environment.UserName, Environment.MachineName, Guid.NewGuid().ToString());
                string folder = "Examples";
                // The model name is stamped to the second, so two runs within the same second
                // build the same path.
                string modelPath = folder + "/Model-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rvt";
                ModelIdentity created = DataStorageDataClient.CreateModel(token, node, modelPath,
                    ProductReleaseVersion.Release2014, DataFormatVersion.DataFormatV2014, PermissionsFormatVersion.PermissionsV2014);
                Console.WriteLine("Created " + modelPath + ": " + created);

                ArrayList subFolders, models;
                // The out lists are read only when the call returns true. On false the folder is
                // reported as not found.
                if (DataStorageDataClient.ListSubFoldersAndModels(token, node, folder, out subFolders, out models))
                {
                    Console.WriteLine(folder + " holds " + subFolders.Count + " folder(s) and " + models.Count + " model(s):");
                    foreach (object model in models)
                        Console.WriteLine("  " + model);
                }
                else
                    Console.WriteLine(folder + " was not found.");

                ModelIdentity identified = DataStorageDataClient.IdentifyModel(token, node, modelPath, false);
                // This == is ModelIdentity's overloaded operator, which compares the identity
                // GUIDs rather than references. That lets the separately returned identity match
                // the created one.
                Console.WriteLine("Identified " + modelPath + ": " + identified + (identified == created ? " (the created model)" : " (not the created model)"));

                var modelToken = new ServiceModelSessionToken(created, Environment.UserName, Environment.MachineName, Guid.NewGuid().ToString());
                // The model token is given the node and the path explicitly, because UploadFile
                // receives no node argument of its own.
                modelToken.ModelLocation = new ModelLocation(node, modelPath);
                string dataFile = Path.GetTempFileName();
                File.WriteAllText(dataFile, "model data");
                Console.WriteLine("Uploaded ModelData.dat: " + DataStorageDataClient.UploadFile(modelToken, dataFile, "ModelData.dat"));
                string exported = Path.Combine(Path.GetTempPath(), "Example-export.rvt");
                bool done = DataStorageToolClient.CreateRvtFileFromCentralModel(new ModelLocation(node, modelPath), exported, Environment.UserName, string.Empty, false, true);
                // FileInfo.Length throws FileNotFoundException when the export wrote no file. That
                // exception lands in the catch below, and the run returns 1.
                Console.WriteLine("Exported to one local file " + exported + ": " + done + " (" + new FileInfo(exported).Length + " bytes)");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("The server did not answer as expected: " + e.GetType().Name + " " + e.Message);
                // The inner exceptions are printed all at one indentation level, outermost first.
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                    Console.WriteLine("  " + inner.GetType().Name + ": " + inner.Message);
                return 1;
            }
        }
    }
}
