/*
 * Watches a WCF client channel in the background and aborts it once its servers or its service
 * stop answering. The constructor sorts the proxy into data, permission or local service and
 * records the local host from Via and the central host from RemoteAddress. It then queues a
 * thread-pool loop. Each round, the loop ICMP-pings the hosts, then opens a fresh short-lived
 * proxy to call IsServiceAlive. The wait grows after a success and resets after a failure. Dispose
 * signals the loop through one event and blocks on another until the loop reports that it has
 * exited.
 */
using System;
using System.Threading;
using System.Net.NetworkInformation;
using System.ServiceModel;
using DataStorage.Data.ServiceContracts;
using DataStorage.Local.ServiceContracts;
using DataStorage.Permissions.ServiceContracts;
using DataStorageDataContract;
using DataStorageServices;
using DataStorageUtility;

namespace DataStorageClient
{
    public class ServiceKeepAlive : IDisposable
    {
        enum ServiceType
        {
            DataService,
            PermissionService,
            LocalService
        }

        /// <summary>
        /// Timings in milliseconds: the first check comes 12 s after construction, later waits
        /// double from 4 s up to 32 s, and each ping may take 4 s. A retry count of 1 means two
        /// failed rounds in a row abort the proxy.
        /// </summary>
        private const int mDelayTime = 12000;
        private const int mBaseIntervalTime = 4000;
        private const int mMaxIntervalTime = 32000;
        private const int mPingServerTimeout = 4000;
        private const int mRetryCount = 1;

        /// <summary>
        /// The monitored channel is never called here, only aborted after repeated failures.
        /// </summary>
        private IClientChannel mProxy;
        private ServiceType mServiceType;
        private ServiceSessionToken mSessionToken;
        private string mLocalServerHostName;
        private string mCentralServerHostName;
        private string mLocalServerName;
        private string mCentralServerName;
        /// <summary>
        /// Set by Dispose to end the loop's wait early; the exit event below is set by the loop
        /// when it finishes.
        /// </summary>
        private AutoResetEvent mStopServicePingThreadEvent = new AutoResetEvent(false);
        private AutoResetEvent mServicePingThreadExitEvent = new AutoResetEvent(false);

        public ServiceKeepAlive(IClientChannel proxy)
        {
            if (proxy == null)
            {
                throw new ArgumentNullException("proxy");
            }

            mProxy = proxy;

            if (proxy is IDataService)
            {
                mServiceType = ServiceType.DataService;
            }
            else if (proxy is IPermissionsCentralService)
            {
                mServiceType = ServiceType.PermissionService;
            }
            else if (proxy is ILocalService)
            {
                mServiceType = ServiceType.LocalService;
            }
            else
            {
                throw new ArgumentException("Unknown proxy type!");
            }

            // One token with a random GUID is created per instance and reused for every
            // IsServiceAlive call.
            mSessionToken = new ServiceSessionToken("ServiceKeepAlive", Environment.MachineName, Guid.NewGuid().ToString());
            mLocalServerHostName = proxy.Via.Host;
            mCentralServerHostName = proxy.RemoteAddress.Uri.Host;
            mLocalServerName = proxy.Via.Authority;
            mCentralServerName = proxy.RemoteAddress.Uri.Authority;


            // When the channel has no separate via address, the central URI is also stored as the
            // local server. For data and permission services, the local values are replaced by the
            // machine's current local server. An IPv6 address is bracketed so Uri can parse it and
            // Host/Authority come out correctly.
            if (mServiceType != ServiceType.LocalService && proxy.Via == proxy.RemoteAddress.Uri)
            {
                string currentLocalHostName = ServerInfo.currentLocalServer();
                Uri local = null;
                if (DataStorageUtils.isPrimaryIPv6Address(currentLocalHostName))
                {
                    local = new Uri("net.tcp://[" + currentLocalHostName + "]");
                }
                else
                {
                    local = new Uri("net.tcp://" + currentLocalHostName);
                }

                mLocalServerHostName = local.Host;
                mLocalServerName = local.Authority;
            }

            // Monitoring starts as soon as construction ends; no separate start call exists.
            ThreadPool.QueueUserWorkItem(new WaitCallback(pingServiceThreadCallback));
        }
        
        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                mStopServicePingThreadEvent.Set();
                // The exit event is set on every loop exit, including after an abort. Because it
                // is an AutoResetEvent, it stays signalled, so this wait returns at once if the
                // loop already ended. The handles are closed only after the loop has stopped using
                // them.
                mServicePingThreadExitEvent.WaitOne();
                mStopServicePingThreadEvent.Close();
                mServicePingThreadExitEvent.Close();
            }
        }

        #endregion

        private void pingServiceThreadCallback(object state)
        {
            try
            {
                int intervalTime = mDelayTime;
                int nextIntervalTime = mBaseIntervalTime;
                int errorCount = 0;

                // WaitOne returns true only when Dispose signals stop; a timeout starts another
                // check round.
                while (!mStopServicePingThreadEvent.WaitOne(intervalTime))
                {
                    // Short-circuit evaluation means the service call is skipped when a host ping
                    // fails. After successes the waits run 12000, 4000, 8000, 16000, 32000, then
                    // stay at 32000 because intervalTime is no longer below the cap.
                    if (pingServers() && pingServices())
                    {
                        errorCount = 0;
                        if (intervalTime < mMaxIntervalTime)
                        {
                            intervalTime = nextIntervalTime;
                            nextIntervalTime *= 2;
                        }
                        else
                        {
                            intervalTime = mMaxIntervalTime;
                        }
                    }
                    else
                    {
                        // A failure resets the backoff to 4 s; a later success clears errorCount,
                        // so only consecutive failures lead to an abort.
                        intervalTime = nextIntervalTime = mBaseIntervalTime;
                        errorCount++;
                        if (errorCount > mRetryCount)
                        {
                            abortProxy();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends monitoring without aborting the proxy, but the
                // exit event is still set below.
                JournalService.outputComment("ServiceKeepAlive.pingServiceThreadCallback: " + ex.Message);
            }

            mServicePingThreadExitEvent.Set();
        }

        /// <summary>
        /// Each check builds a new proxy on the fast-response endpoint instead of using the
        /// monitored one. The proxy is assigned before the call so the finally block can close it
        /// even when the call throws. Both a false reply and an exception count as the service
        /// being down.
        /// </summary>
        private bool pingServices()
        {
            IClientChannel proxy = null;

            try
            {
                bool retVal = false;

                switch (mServiceType)
                {
                    case ServiceType.DataService:
                        {
                            var proxyWrapper = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.FastResponseData, mLocalServerName, mCentralServerName);
                            proxy = (IClientChannel)proxyWrapper;
                            retVal = proxyWrapper.IsServiceAlive(mSessionToken);
                            break;
                        }
                    case ServiceType.PermissionService:
                        {
                            var proxyWrapper = ProxyGenerator<IPermissionsCentralService>.Proxy(ProxyEndpoint.FastResponsePermissions, mLocalServerName, mCentralServerName);
                            proxy = (IClientChannel)proxyWrapper;
                            retVal = proxyWrapper.IsServiceAlive(mSessionToken);
                            break;
                        }
                    case ServiceType.LocalService:
                        {
                            var proxyWrapper = ProxyGenerator<ILocalService>.Proxy(ProxyEndpoint.FastResponseLocal, mLocalServerName);
                            proxy = (IClientChannel)proxyWrapper;
                            retVal = proxyWrapper.IsServiceAlive();
                            break;
                        }
                    default:
                        {
                            return false;
                        }
                }

                if (!retVal)
                {
                    JournalService.outputComment("ServiceKeepAlive.pingService: Service is down" + mServiceType.ToString());
                }

                return retVal;
            }
            catch (Exception ex)
            {
                JournalService.outputComment("ServiceKeepAlive.pingService: Service is down " + ex.Message);
                return false;
            }
            finally
            {
                DataStorageUtils.CloseProxy( ref proxy);
            }
        }

        /// <summary>
        /// Pings the local host first, using one Ping object for both sends. The central host is
        /// pinged only when its name differs from the local host name, compared case-insensitively.
        /// Any non-Success status or exception returns false.
        /// </summary>
        private bool pingServers()
        {
            Ping pinger = null;
            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(mLocalServerHostName, mPingServerTimeout);
                if (reply.Status != IPStatus.Success)
                {
                    JournalService.outputComment(string.Format("ServiceKeepAlive: {0} is down. Status: {1}.", mLocalServerName, reply.Status.ToString()));
                    return false;
                }

                if (string.Compare(mCentralServerHostName, mLocalServerHostName, true) == 0)
                {
                    return true;
                }

                reply = pinger.Send(mCentralServerHostName, mPingServerTimeout);
                if (reply.Status != IPStatus.Success)
                {
                    JournalService.outputComment(string.Format("ServiceKeepAlive: {0} is down. Status: {1}.", mCentralServerHostName, reply.Status.ToString()));
                    return false;
                }
            }
            catch (Exception ex)
            {
                JournalService.outputComment("ServiceKeepAlive: an exception was thrown when pinging server, " + ex.Message);
                return false;
            }
            finally
            {
                if (pinger != null)
                    pinger.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Passes the field by reference so the helper acts on the monitored channel itself; this
        /// is the only place that channel is touched after construction.
        /// </summary>
        private void abortProxy()
        {
            DataStorageUtils.AbortProxy(ref mProxy);
        }
    }
}
