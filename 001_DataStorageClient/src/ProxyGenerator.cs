/*
 * Turns an endpoint kind and server names into an opened WCF channel of type T. Proxy first picks
 * a relative service path for the central side and one for the local side, then builds net.tcp
 * addresses from them. Central-only endpoints go straight to the central server, and local-only
 * endpoints (or any endpoint when USELOCALSERVICE is 0) go straight to the local server. The rest
 * address the central server while connecting through the local one as the via URI. Channels come
 * from ClientSideProxyFactory, and a missing central name is looked up through a cached
 * fast-response local proxy.
 */
using System;
using System.ServiceModel;
using DataStorage.Local.ServiceContracts;
using DataStorageUtility;

namespace DataStorageClient
{
	public static class ProxyGenerator<T>
	{
		/// <summary>
		/// Proxy is the base generator of client-side proxies. The invocation order is:
		/// 1. GetProxy() - every client uses this 
		///           2. Proxy()    - not used externally
		///      3. ChannelFactory.GetChannel()
		/// 4. ChannelFactory.CreateChannel()  - this performs the actual gettin of the channel
		/// </summary>
		public static T Proxy(ProxyEndpoint endpoint)
		{
			// The local server comes from ServerInfo on every call; an empty result makes the
			// three-argument overload throw.
			return Proxy(endpoint, ServerInfo.currentLocalServer());
		}

		/// <summary>
		/// used by DataDownload thread
		/// </summary>
		public static T Proxy(ProxyEndpoint endpoint, string localServer)
		{
			// actual centralServer is not needed and would break for streaming data via
			// local
			return Proxy(endpoint, localServer, null);
		}

        public static T Proxy(ProxyEndpoint endpoint, string localServer, string centralServer)
		{
			// Only the local name is required here; a null or empty central name is resolved
			// later, only where it is needed.
			if (string.IsNullOrEmpty(localServer))
			{
				throw new CommunicationException("Failed to generate service proxy due to missing local server name.");
			}

			string centralRelativeAddress = string.Empty;
			string localRelativeAddress = string.Empty;
			// Every listed endpoint sets both paths; Unknown falls to default and throws.
			switch (endpoint)
			{
				case ProxyEndpoint.StreamingDataViaLocal:
					centralRelativeAddress = "/DataService/DataService.svc/netTcp";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
				case ProxyEndpoint.StreamingDataCentral:
					centralRelativeAddress = localRelativeAddress = "/DataService/DataService.svc/netTcp";
					break;
				case ProxyEndpoint.FastResponseData:
					centralRelativeAddress = "/DataService/DataService.svc/netTcp";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
				case ProxyEndpoint.FastResponseLocal:
					centralRelativeAddress = localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
                case ProxyEndpoint.Local:
                    centralRelativeAddress = localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.Download:
					centralRelativeAddress = "/DataService/Files.svc/download";
                    localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
				case ProxyEndpoint.Files:
					centralRelativeAddress = "/DataService/Files.svc/netTcp";
                    localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
				case ProxyEndpoint.NonStreamingPermissionsViaLocal:
					centralRelativeAddress = "/PermissionsCentralService/PermissionsCentralService.svc/netTcp";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalBuffering";
					break;
				case ProxyEndpoint.StreamingPermissionsViaLocal:
					centralRelativeAddress = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
				case ProxyEndpoint.NonStreamingPermissionsCentral:
					centralRelativeAddress = localRelativeAddress = "/PermissionsCentralService/PermissionsCentralService.svc/netTcp";
					break;
				case ProxyEndpoint.StreamingPermissionsCentral:
					centralRelativeAddress = localRelativeAddress = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
					break;
				case ProxyEndpoint.FastResponsePermissions:
					centralRelativeAddress = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
				case ProxyEndpoint.Upload:
					centralRelativeAddress = "/DataService/Files.svc/upload";
					localRelativeAddress = "/LocalService/LocalService.svc/LocalStreaming";
					break;
				default:
					throw new CommunicationException("Failed to generate service proxy due to unknown endpoint.");
			}

            // validate the cossbinding
			if (string.IsNullOrEmpty(centralRelativeAddress) || string.IsNullOrEmpty(localRelativeAddress))
			{
				throw new CommunicationException("Failed to generate service proxy due to missing IP v4.0 address.");
			}

			// create the proxy
			EndpointAddress address = null;
			T serviceProxy = default(T);

            //  Note: for trials we need to force the local server
            string useLocal = System.Environment.GetEnvironmentVariable("USELOCALSERVICE", EnvironmentVariableTarget.User);

			switch (endpoint)
			{                       

				case ProxyEndpoint.NonStreamingPermissionsCentral:
				case ProxyEndpoint.StreamingPermissionsCentral:
				case ProxyEndpoint.StreamingDataCentral:     
					// Get the central server
					if (string.IsNullOrEmpty(centralServer))
					{
						// The bool result is ignored and only the out name is used. This costs two
						// calls on the local service, IsCentralServer and GetCentralServerName.
						GetCentralServerName(localServer, out centralServer);
					}

					// Host names the utility reports as IPv6 addresses are wrapped in brackets, as
					// URI syntax requires for IPv6 literals.
					if (DataStorageUtils.isPrimaryIPv6Address(centralServer))
                    {
                        address = new EndpointAddress("net.tcp://[" + centralServer + "]" + centralRelativeAddress);
                    }
                    else
                    {
                        address = new EndpointAddress("net.tcp://" + centralServer + centralRelativeAddress);
                    }
					serviceProxy = ClientSideProxyFactory<T>.GetChannel(endpoint, address);
					break;
				default:
					// Because of short-circuit evaluation, USELOCALSERVICE is parsed only for
					// endpoints other than the two local ones and the three central ones. A value
					// that is not an integer makes int.Parse throw FormatException.
					if (endpoint == ProxyEndpoint.Local ||
						endpoint == ProxyEndpoint.FastResponseLocal ||
                        (!string.IsNullOrEmpty(useLocal) && int.Parse(useLocal) == 0))
					{
                        if (DataStorageUtils.isPrimaryIPv6Address(localServer))
                        {
                            // The central path is joined to the local host here. For Local and
                            // FastResponseLocal both paths are the same local streaming path.
                            address = new EndpointAddress("net.tcp://[" + localServer + "]" + centralRelativeAddress);
                        }
                        else
                        {
                            address = new EndpointAddress("net.tcp://" + localServer + centralRelativeAddress);
                        }
						serviceProxy = ClientSideProxyFactory<T>.GetChannel(endpoint, address);
						break;
					}

					// Get the central server
					if (string.IsNullOrEmpty(centralServer))
					{
						GetCentralServerName(localServer, out centralServer);
					}

					// Decide.
					Uri uriForCallback = null;

                    if (DataStorageUtils.isPrimaryIPv6Address(localServer))
                    {
                        uriForCallback = new Uri("net.tcp://[" + localServer + "]" + localRelativeAddress);
                    }
                    else
                    {
                        uriForCallback = new Uri("net.tcp://" + localServer + localRelativeAddress);
                    }
					

					if (DataStorageUtils.isPrimaryIPv6Address(centralServer))
					{
						address = new EndpointAddress("net.tcp://[" + centralServer + "]" + centralRelativeAddress);
					}
					else
					{
						address = new EndpointAddress("net.tcp://" + centralServer + centralRelativeAddress);
					}

					// The via URI is what sets this apart from the direct branches; without it the
					// channel would connect to the central host itself.
					serviceProxy = ClientSideProxyFactory<T>.GetChannel(endpoint, address, uriForCallback);
					break;
				}

			return serviceProxy;
		}

		/// <summary>
		/// get the central server name using the local server
		/// </summary>
		public static bool GetCentralServerName(string localServerName, out string centralServername)
		{
			bool bLocalIsCentral = false;
			// A fast-response proxy maps to FastResponseLocal, which Proxy serves from the
			// local-only branch without asking for a central name, so this lookup does not
			// recurse.
			ILocalService localServiceClient = LocalServiceProxyCollection.GetLocalServiceProxy(localServerName, true);
			bLocalIsCentral = localServiceClient.IsCentralServer();
			centralServername = localServiceClient.GetCentralServerName();
			return bLocalIsCentral;
		}
	}
}
