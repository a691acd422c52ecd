/*
 * Contract for getting and deleting NodeInfo per ModelIdentity and for setting the current
 * accelerator.
 */
using System;
using ServerNode = Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using JalranixServicesModel = Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;

namespace DataStorageClient
{
    /// <summary>
    /// This is NodeInfoManager interface.
    /// </summary>
    public interface INodeInfoManager
    {
        /// <summary>
        /// Takes the host node from the session token and a bRefresh flag; each implementation
        /// decides what refreshing means.
        /// </summary>
        NodeInfo GetNodeInfo(Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelIdentity modelIdentity, String hostNodeFromSessionToken,
            bool bRefresh);
        void DeleteNodeInfo(Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelIdentity modelIdentity);

        void UpdateCurrentAccelerator(String currentAccelerator);
    }
}
