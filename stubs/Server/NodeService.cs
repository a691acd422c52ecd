// The stand-in server's services of one node: liveness and roles. The model service's other
// operations are in the NodeService.*.cs files beside this one.
using System;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace StandInServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true)]
    public partial class NodeService : Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService,
        Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local.ILocalService,
        DataStorage.Local.ServiceContracts.ILocalService,
        DataStorage.Data.ServiceContracts.IDataService,
        DataStorage.Permissions.ServiceContracts.IPermissionsCentralService
    {
        public Store Store { get; private set; }
        public string Node { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsAccelerator { get; private set; }
        public string Central { get; private set; }

        public NodeService(Store store, string node, bool isHost, bool isAccelerator, string central)
        {
            Store = store;
            Node = node;
            IsHost = isHost;
            IsAccelerator = isAccelerator;
            Central = central;
        }

        public bool IsServiceAlive() { Store.CountCall(); return true; }
        public bool IsServiceAlive(ServiceSessionToken sessionToken) { Store.CountCall(); return true; }
        public bool IsServiceAlive(DataStorageDataContract.ServiceSessionToken sessionToken) { Store.CountCall(); return true; }
        public bool IsHostNode() { Store.CountCall(); return IsHost; }
        public bool IsAcceleratorNode() { Store.CountCall(); return IsAccelerator; }
        public bool IsCentralServer() { Store.CountCall(); return string.Equals(Node, Central, StringComparison.OrdinalIgnoreCase); }
        public string GetCentralServerName() { Store.CountCall(); return Central; }
    }
}
