/*
 * A singleton created on first use keeps a case-insensitive map from host name to resolved
 * IPHostEntry. GetHostDNSName consults the map, resolves through Dns.GetHostEntry on a miss, and
 * stores only successful results, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DataStorageClient
{
    /// <summary>
    /// This class is for caching the host DNS entry to optimize the performance.
    /// </summary>
    public class HostDNSEntryManager
    {
        public static HostDNSEntryManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // creating one. volatile makes the published reference visible to all threads.
                if (sHostDNSEntryManager == null)
                {
                    lock (lockForCreateInstance)
                    {
                        if (sHostDNSEntryManager == null)
                            sHostDNSEntryManager = new HostDNSEntryManager();
                    }
                }

                return sHostDNSEntryManager;
            }
        }
        
        /// <summary>
        /// Return the full DNS host name of the given host. If the host cannot be resolved, return the given name.
        /// </summary>
        public string GetHostDNSName(string hostNameOrAddress)
        {
            if (string.IsNullOrEmpty(hostNameOrAddress))
            {
                return string.Empty;
            }

            // Lowercasing makes "Server01" and "server01" share one cache entry.
            string keyHostName = hostNameOrAddress.ToLower();
            // The lock is held across the DNS call, so concurrent lookups, even of different
            // hosts, wait for one another.
            lock (lockForAccessMap)
            {
                if (m_hostNameToDNSEntryMap.ContainsKey(keyHostName))
                {
                    return m_hostNameToDNSEntryMap[keyHostName].HostName;
                }

                IPHostEntry retValue = null;
                try
                {
                    retValue = Dns.GetHostEntry(keyHostName);
                }
                catch (Exception exp)
                {
                    // Failures are not cached, so the next call for this host tries resolution
                    // again; the returned name keeps the caller's original casing.
                    DataStorageClientUtils.LogMessage(string.Format("Failed to resolve DNS entry of Host {0}: {1}", hostNameOrAddress, exp.Message));
                    //try to return the hostname from the argument
                    return hostNameOrAddress;
                }
                m_hostNameToDNSEntryMap[keyHostName] = retValue;
                return retValue.HostName;
            }
        }

        #region Privates
        private HostDNSEntryManager()
        {
            m_hostNameToDNSEntryMap = new Dictionary<string, IPHostEntry>();
        }
        private Dictionary<string, IPHostEntry> m_hostNameToDNSEntryMap;

        private static volatile HostDNSEntryManager sHostDNSEntryManager = null;
        private static object lockForCreateInstance = new object();
        private static object lockForAccessMap = new object();
        #endregion
    }
}
