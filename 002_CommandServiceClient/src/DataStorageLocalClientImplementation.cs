using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using CommandServiceClient.Exceptions;

namespace CommandServiceClient
{
    /// <summary>
    /// Local API: For single machine use with no Graph Resources
    /// </summary>
    public static class DataStorageLocalClientImplementation
    {

        /// <summary>
        /// Determine if the local service is alive on the target host
        /// </summary>
        /// <param name="targetNode"></param>
        /// <returns></returns>
        public static bool IsServiceAlive(string targetNode)
        {
            bool bRetVal = false;
            // The proxy is disposed when the block ends, even if IsServiceAlive throws; any such
            // exception reaches the caller instead of yielding false.
            using (IClientProxy<ILocalService> proxy = ProxyProvider.Instance.GetFastProxy<ILocalService>(targetNode))
            {
                ILocalService client = proxy.Proxy;
                // The result comes from the remote call alone; false is returned only when the
                // service itself reports false.
                bRetVal = client.IsServiceAlive();
            }
            return bRetVal;
        }
    }
}
