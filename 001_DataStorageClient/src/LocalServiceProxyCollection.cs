/*
 * Keeps one proxy to a local service for each pair of server name and response mode. The proxy is
 * created through ProxyGenerator on the first request, and the same object is returned afterwards
 * until DeleteAllProxies closes and drops all of them.
 */
using System;
using System.Collections.Generic;
using DataStorage.Local.ServiceContracts;
using System.ServiceModel;
using DataStorageDataContract;
using DataStorageUtility;

namespace DataStorageClient
{
	public static class LocalServiceProxyCollection
	{
		/// <summary>
		/// get connect to the local service. manage connection pool.
		/// </summary>
		public static ILocalService GetLocalServiceProxy(string localServerName, bool bFastResponse)
		{
			// see if the proxy to the local service exists - get it if it does
			foreach (var localServiceProxyRecord in sLocalServiceProxies)
			{
				// Names match ignoring case, but the fast flag must be equal. Asking for "SrvA"
				// fast after "srva" fast returns the cached proxy, while asking for "SrvA"
				// non-fast creates a second record.
				if (localServiceProxyRecord.localServerName.Equals(localServerName, StringComparison.CurrentCultureIgnoreCase)
					&& localServiceProxyRecord.fastResponse == bFastResponse)
				{
					return localServiceProxyRecord.serviceClient;
				}
			}

			// get new local service proxy
			var newRecord = new LocalServiceProxyRecord(localServerName, bFastResponse,
				ProxyGenerator<ILocalService>.Proxy(
                    bFastResponse ? ProxyEndpoint.FastResponseLocal : ProxyEndpoint.Local,
                    localServerName));
			sLocalServiceProxies.Add(newRecord);
			return newRecord.serviceClient;
		}

        public static void DeleteAllProxies()
        {
            foreach (var localServiceProxyRecord in sLocalServiceProxies)
            {
                var baseProxy = (IClientChannel)localServiceProxyRecord.serviceClient;
                DataStorageUtils.CloseProxy(ref baseProxy);
                // CloseProxy takes the channel by reference, so whatever it leaves there is
                // written back to the record before the list is cleared.
                localServiceProxyRecord.serviceClient = (ILocalService)baseProxy;
            }
            sLocalServiceProxies.Clear();
        }

		private static List<LocalServiceProxyRecord> sLocalServiceProxies = new List<LocalServiceProxyRecord>();

        // store all required info about local service proxy record
		class LocalServiceProxyRecord
		{
			public string localServerName;
			public bool fastResponse;
			public ILocalService serviceClient;

			public LocalServiceProxyRecord(string strLocalServerName, bool bFastResponse, ILocalService client)
			{
				localServerName = strLocalServerName;
				fastResponse = bFastResponse;
				serviceClient = client;
			}
		}
	}
}
