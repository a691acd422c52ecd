/*
 * Builds and caches WCF channel factories for the client, one per binding name, and hands out
 * opened channels from them. GetChannel maps an endpoint to a binding name and reuses the first
 * cached factory whose binding carries that name. Otherwise it builds a new factory from
 * GetBinding and adds it to the static list kept for each type argument T. CreateChannel then
 * makes a channel, optionally with a separate via URI, and opens it before returning it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Net.NetworkInformation;
using DataStorageServices;
using DataStorageUtility;

namespace DataStorageClient
{
	internal class ClientSideProxyFactory<T>
	{
		ChannelFactory<T> m_factory;

        // Constructors
        public ClientSideProxyFactory(ProxyEndpoint endpoint)
        {
            // The binding passed here fixes the Name that IsMatchingFactory later compares, so
            // this factory serves every endpoint that GetBindingName maps to that same name.
            Factory = new ChannelFactory<T>(GetBinding(endpoint));

            // Both non-streaming permissions endpoints raise MaxItemsInObjectGraph, to allow large
            // permission graphs: they share one binding name, so whichever comes first makes the
            // factory the other reuses.
            if (endpoint == ProxyEndpoint.NonStreamingPermissionsCentral || endpoint == ProxyEndpoint.NonStreamingPermissionsViaLocal)
            {
                foreach (OperationDescription o in this.Factory.Endpoint.Contract.Operations)
                {
                    var behavior = o.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (null != behavior)
                    {
                        behavior.MaxItemsInObjectGraph = int.MaxValue;
                    }
                }
            }
        }


		/// <summary>
		/// get a new channel from the channel factory
		/// </summary>
		public static T GetChannel(ProxyEndpoint endpoint, EndpointAddress address)
		{
			return GetChannel(endpoint, address, null);
		}

		public static T GetChannel(ProxyEndpoint endpoint, EndpointAddress address, Uri uri)
		{
			string bindingName = GetBindingName(endpoint);
			// Linear search: for example, a request for Upload after one for Files finds the Files
			// factory, since both map to the streaming binding name. Only the address and via
			// differ between the two channels.
			foreach (var clientSideProxyFactory in ProxyFactories)
			{
				if (clientSideProxyFactory.IsMatchingFactory(bindingName))
				{
					return clientSideProxyFactory.CreateChannel(address, uri);
				}
			}
            // No cached factory matched, so the new one is built from this endpoint. Its settings,
            // such as the raised object graph limit, then apply to every later endpoint that
            // shares its binding name.
            ClientSideProxyFactory<T> newFactory = new ClientSideProxyFactory<T>(endpoint);
			ProxyFactories.Add(newFactory);
			return newFactory.CreateChannel(address, uri);
		}


        // Static factory methods
		static List<ClientSideProxyFactory<T>> ProxyFactories
		{
			get { return m_proxyFactories; }
		}

		/// <summary>
		/// This is a static field of a generic class, so there is one list per T, and IDataService
		/// and ILocalService proxies never share factories.
		/// </summary>
		static List<ClientSideProxyFactory<T>> m_proxyFactories = new List<ClientSideProxyFactory<T>>();

		static string GetBindingName(ProxyEndpoint endpoint)
		{
			// Must cover the same endpoints as GetBinding. Unknown, or any value missing here,
			// throws CommunicationException before any factory is built.
			switch (endpoint)
			{
				case ProxyEndpoint.StreamingDataViaLocal:
				case ProxyEndpoint.StreamingDataCentral:
				case ProxyEndpoint.Download:
				case ProxyEndpoint.Files:
				case ProxyEndpoint.StreamingPermissionsViaLocal:
				case ProxyEndpoint.StreamingPermissionsCentral:
				case ProxyEndpoint.Upload:
				case ProxyEndpoint.Local:
					return DataStorageUtils.BindingNameTcpStreaming;

				case ProxyEndpoint.FastResponseData:
				case ProxyEndpoint.FastResponsePermissions:
				case ProxyEndpoint.FastResponseLocal:
					return DataStorageUtils.BindingNameFastResponse;
				case ProxyEndpoint.NonStreamingPermissionsViaLocal:
				case ProxyEndpoint.NonStreamingPermissionsCentral:
					return DataStorageUtils.BindingNameTcpNonStreaming;					
			}

			throw new CommunicationException("Unknown endpoint: " + endpoint.ToString());
		}

		bool IsMatchingFactory(string bindingName)
		{
			return this.Factory.Endpoint.Binding.Name.Equals(bindingName);
		}


        // Instance generator methods
        ChannelFactory<T> Factory
		{
			get { return m_factory; }
			set { m_factory = value; }
		}


		static NetTcpBinding GetBinding(ProxyEndpoint endpoint)
		{
			switch (endpoint)
			{
				case ProxyEndpoint.StreamingDataViaLocal:
				case ProxyEndpoint.StreamingDataCentral:
				case ProxyEndpoint.Download:
				case ProxyEndpoint.Files:
				case ProxyEndpoint.StreamingPermissionsViaLocal:
				case ProxyEndpoint.StreamingPermissionsCentral:
				case ProxyEndpoint.Upload:
				case ProxyEndpoint.Local:
					return DataStorageUtils.GetTcpStreamingBinding();

				case ProxyEndpoint.FastResponseData:
				case ProxyEndpoint.FastResponsePermissions:
				case ProxyEndpoint.FastResponseLocal:
					return DataStorageUtils.GetTcpFastResponseBinding();

				case ProxyEndpoint.NonStreamingPermissionsViaLocal:
				case ProxyEndpoint.NonStreamingPermissionsCentral:
					return DataStorageUtils.GetTcpNonStreamingBinding();
			}

			throw new CommunicationException("Unknown endpoint: " + endpoint.ToString());
		}

		T CreateChannel(EndpointAddress address)
		{
			return CreateChannel(address, null);
		}

		T CreateChannel(EndpointAddress address, Uri uri)
		{
			T channel = default(T);

			// With a via URI the channel connects to that URI at the transport level, while
			// messages stay addressed to address. ProxyGenerator uses this to route calls to the
			// central server through the local one.
			if (uri != null)
			{
				channel = Factory.CreateChannel(address, uri);
			}
			else
			{
				channel = Factory.CreateChannel(address);
			}

			((IClientChannel)channel).Open();
			// The channel is opened before it is returned, so a connection failure surfaces here
			// as an exception from Open rather than on the first service call.
			return channel;
		}
	}
}
