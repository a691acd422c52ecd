// The stand-in server's hosting: one service host per node, with every endpoint the clients address.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using DataStorageUtility;

namespace StandInServer
{
    public class Server : IDisposable
    {
        public Store Store { get; private set; }
        public List<string> Nodes { get; private set; }
        private readonly List<ServiceHost> mHosts = new List<ServiceHost>();

        public Server(string root, IList<string> hostNodes, IList<string> acceleratorNodes)
        {
            Store = new Store(root);
            Nodes = new List<string>();
            string central = hostNodes.Count > 0 ? hostNodes[0] : null;
            foreach (string node in hostNodes)
                Open(new NodeService(Store, node, true, false, central));
            foreach (string node in acceleratorNodes)
                Open(new NodeService(Store, node, false, true, central));
        }

        private void Open(NodeService service)
        {
            var host = new ServiceHost(service, new Uri("net.tcp://" + service.Node));
            var binding = DataStorageUtils.GetTcpNonStreamingBinding();
            // Mono accepts a connection with the receive timeout and can miss the wake-up of a
            // connection that arrives as an accept begins: it is then taken when that accept times
            // out. A short timeout bounds the wait; idle sessions stay open.
            binding.ReceiveTimeout = TimeSpan.FromSeconds(2);
            Add(host, typeof(Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService), binding, ProxyProvider.PathOf(typeof(Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService)));
            Add(host, typeof(Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local.ILocalService), binding, ProxyProvider.PathOf(typeof(Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local.ILocalService)));
            // The direct channels: the local service (which also takes calls sent through it with a
            // via address), the data, files and permissions services.
            foreach (string local in new[] { "/LocalService/LocalService.svc/LocalStreaming", "/LocalService/LocalService.svc/LocalBuffering" })
            {
                Add(host, typeof(DataStorage.Local.ServiceContracts.ILocalService), binding, local);
                Add(host, typeof(DataStorage.Data.ServiceContracts.IDataService), binding, local);
                Add(host, typeof(DataStorage.Permissions.ServiceContracts.IPermissionsCentralService), binding, local);
            }
            foreach (string data in new[] { "/DataService/DataService.svc/netTcp", "/DataService/Files.svc/netTcp", "/DataService/Files.svc/download", "/DataService/Files.svc/upload" })
                Add(host, typeof(DataStorage.Data.ServiceContracts.IDataService), binding, data);
            foreach (string permissions in new[] { "/PermissionsCentralService/PermissionsCentralService.svc/netTcp", "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming" })
                Add(host, typeof(DataStorage.Permissions.ServiceContracts.IPermissionsCentralService), binding, permissions);
            // Mono's default throttle takes 10 sessions a node; clients keep cached channels open.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1000, MaxConcurrentCalls = 1000, MaxConcurrentInstances = 1000 });
            host.Open();
            // Mono opens an endpoint's instance context on its first call without a lock, so two
            // first calls at once fail one of them: they are opened here.
            foreach (System.ServiceModel.Dispatcher.ChannelDispatcher dispatcher in host.ChannelDispatchers)
                foreach (var endpoint in dispatcher.Endpoints)
                    endpoint.DispatchRuntime.SingletonInstanceContext.Open();
            mHosts.Add(host);
            Nodes.Add(service.Node);
        }

        private static void Add(ServiceHost host, Type contract, System.ServiceModel.Channels.Binding binding, string path)
        {
            ServiceEndpoint endpoint = host.AddServiceEndpoint(contract, binding, path);
            Faults.Declare(endpoint.Contract);
            endpoint.Behaviors.Add(new MatchByPath());
        }

        /// <summary>
        /// Accepts a message by the path its To header names, whatever node: a call sent through a
        /// local service with a via address is addressed to the central node's path. Mono ignores the
        /// service behavior's AddressFilterMode.Any (and a match-all filter would let every endpoint
        /// of a contract on the port take the message), so each endpoint matches its own path.
        /// </summary>
        private class MatchByPath : IEndpointBehavior
        {
            public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection parameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime runtime) { }
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher dispatcher)
            {
                dispatcher.AddressFilter = new PathFilter(endpoint.Address.Uri.AbsolutePath);
            }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        private class PathFilter : System.ServiceModel.Dispatcher.MessageFilter
        {
            private readonly string mPath;
            public PathFilter(string path) { mPath = path; }
            public override bool Match(System.ServiceModel.Channels.Message message)
            {
                Uri to = message.Headers.To;
                return to != null && string.Equals(to.AbsolutePath, mPath, StringComparison.OrdinalIgnoreCase);
            }
            public override bool Match(System.ServiceModel.Channels.MessageBuffer buffer)
            {
                using (var message = buffer.CreateMessage())
                    return Match(message);
            }
        }

        public void Dispose()
        {
            foreach (var host in mHosts)
            {
                try { host.Close(TimeSpan.FromSeconds(2)); } catch (Exception) { host.Abort(); }
            }
            mHosts.Clear();
        }
    }
}
