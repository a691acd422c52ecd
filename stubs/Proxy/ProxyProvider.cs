// Stand-in for the proxy library: opens WCF net.tcp channels to a node's services. Mono's net.tcp
// serves streamed transfer for one request per connection only, so every variant uses the buffered
// binding; "streamed" and "fast" differ only in timeouts, and the "secured" variants are the unsecured
// ones. A node name may carry a port.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using DataStorageUtility;

namespace Autodesk.Revit.RS.Common.ClientServer.Proxy
{
    public interface IClientProxy<T> : IDisposable
    {
        T Proxy { get; }
    }

    public class ProxyProvider
    {
        public static readonly ProxyProvider Instance = new ProxyProvider();

        /// <summary>Path of a contract's endpoint on a node, e.g. /ModelService/ModelService.svc.</summary>
        public static string PathOf(Type contract)
        {
            string name = contract.Name.StartsWith("I") ? contract.Name.Substring(1) : contract.Name;
            return "/" + name + "/" + name + ".svc/Client";
        }

        public static Uri UriOf(string node, Type contract)
        {
            return new Uri("net.tcp://" + node + PathOf(contract));
        }

        private readonly Dictionary<string, object> mCache = new Dictionary<string, object>();
        private readonly object mLock = new object();

        public IClientProxy<T> GetBufferedProxy<T>(string node, bool useCache = true) { return Get<T>(node, null, useCache, TimeSpan.FromMinutes(1)); }
        public IClientProxy<T> GetStreamedProxy<T>(string node, bool useCache = true) { return Get<T>(node, null, useCache, TimeSpan.FromMinutes(10)); }
        public IClientProxy<T> GetFastProxy<T>(string node, bool useCache = true) { return Get<T>(node, null, useCache, TimeSpan.FromSeconds(10)); }
        public IClientProxy<T> GetSecuredBufferedProxy<T>(string node, bool useCache = true) { return GetBufferedProxy<T>(node, useCache); }
        public IClientProxy<T> GetSecuredStreamedProxy<T>(string node, bool useCache = true) { return GetStreamedProxy<T>(node, useCache); }

        /// <summary>A channel addressed to the target node's service and sent through the via node.</summary>
        public IClientProxy<T> GetRoutedProxy<TVia, T>(string viaNode, string targetNode, bool useCache = true)
        {
            return Get<T>(targetNode, viaNode, useCache, TimeSpan.FromMinutes(10));
        }

        public IClientProxy<T> GetSecuredRoutedProxy<TVia, T>(string viaNode, string targetNode, bool useCache = true)
        {
            return GetRoutedProxy<TVia, T>(viaNode, targetNode, useCache);
        }

        /// <summary>Drops (and closes) every cached proxy.</summary>
        public void ClearProxyCache()
        {
            List<object> cached;
            lock (mLock)
            {
                cached = new List<object>(mCache.Values);
                mCache.Clear();
            }
            foreach (ICloseable proxy in cached)
                proxy.Close();
        }

        private IClientProxy<T> Get<T>(string node, string viaNode, bool useCache, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(node))
                throw new Helper.Exceptions.ProxyGenerationException("No node to connect to.");
            string key = typeof(T).FullName + "|" + node + "|" + viaNode + "|" + timeout;
            lock (mLock)
            {
                object cached;
                if (useCache && mCache.TryGetValue(key, out cached))
                {
                    var proxy = (ClientProxy<T>)cached;
                    if (proxy.IsUsable)
                        return proxy;
                    mCache.Remove(key);
                }
                var created = new ClientProxy<T>(node, viaNode, timeout, useCache);
                if (useCache)
                    mCache[key] = created;
                return created;
            }
        }

        private interface ICloseable { void Close(); }

        private class ClientProxy<T> : IClientProxy<T>, ICloseable
        {
            private readonly ChannelFactory<T> mFactory;
            private readonly T mChannel;
            private readonly bool mShared;

            public ClientProxy(string node, string viaNode, TimeSpan timeout, bool shared)
            {
                mShared = shared;
                var binding = DataStorageUtils.GetTcpNonStreamingBinding();
                binding.SendTimeout = binding.ReceiveTimeout = binding.OpenTimeout = timeout;
                mFactory = new ChannelFactory<T>(binding);
                Faults.Declare(mFactory.Endpoint.Contract);
                var address = new EndpointAddress(UriOf(node, typeof(T)));
                // Mono's net.tcp connects here and lets a refused connection out as a bare SocketException; WCF
                // reports a node nobody listens on as EndpointNotFoundException, the communication failure the
                // clients expect.
                try
                {
                    mChannel = viaNode == null ? mFactory.CreateChannel(address) : mFactory.CreateChannel(address, UriOf(viaNode, typeof(T)));
                    // A shared channel is opened here, under the cache lock: Mono's channel refuses a second open
                    // while one is under way, as when several callers' first calls open it at once.
                    if (shared)
                        ((ICommunicationObject)mChannel).Open();
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    mFactory.Abort();
                    throw new EndpointNotFoundException("No endpoint listens at " + (viaNode ?? node) + ".", e);
                }
            }

            public T Proxy { get { return mChannel; } }

            public bool IsUsable
            {
                get { return ((ICommunicationObject)mChannel).State == CommunicationState.Opened; }
            }

            /// <summary>A shared proxy stays open for the next caller; an unshared one is closed.</summary>
            public void Dispose()
            {
                if (!mShared)
                    Close();
            }

            public void Close()
            {
                var channel = (IClientChannel)mChannel;
                DataStorageUtils.CloseProxy(ref channel);
                try { mFactory.Close(); } catch (Exception) { mFactory.Abort(); }
            }
        }
    }
}
