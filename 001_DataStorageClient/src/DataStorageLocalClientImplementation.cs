using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Autodesk.Revit.RS.Common.ClientServer.Contract;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.BLP;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using DataStorageClient.Exceptions;

using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.CompoundServiceContracts;
using DataStorageClient.Properties;

namespace DataStorageClient
{
    /// <summary>
    /// Static entry points that ask the local service on a given node about its own state.
    /// </summary>
    public static class DataStorageLocalClientImplementation
    {
        /// <summary>
        /// The fast proxy is disposed by the using block as soon as the single call returns, so no
        /// connection is held afterwards.
        /// </summary>
        public static bool IsServiceAlive(string targetNode)
        {
            bool serviceIsAlive = false;
            using (IClientProxy<ILocalService> clientProxy = ProxyProvider.Instance.GetFastProxy<ILocalService>(targetNode, false))
            {
                ILocalService localProxy = clientProxy.Proxy;

                serviceIsAlive = localProxy.IsServiceAlive();
            }

            return serviceIsAlive;
        }

        /// <summary>
        /// Determine if the provided node is the configured Revit Server accelerator node
        /// by calling the IsAcceleratorNode method in the ILocalService
        /// </summary>
        /// <param name="targetNode">The node necessary for the service proxy creation</param>
        /// <returns>true if the targetnode is the acceleratornode; false if it is not or the method fails</returns>
        public static bool IsAcceleratorNode(string targetNode)
        {
            // This result is overwritten by the service call below, so a failing call surfaces as
            // an exception instead of a false return.
            bool isAcceleratorNode = false;

            // The buffered proxy is taken from the provider and is not disposed here.
            IClientProxy<ILocalService> proxy = ProxyProvider.Instance.GetBufferedProxy<ILocalService>(targetNode);
            ILocalService localProxy = proxy.Proxy;
            isAcceleratorNode = localProxy.IsAcceleratorNode();

            return isAcceleratorNode;
        }
    }

    /// <summary>
    /// Utility class for getting Revit Server information.
    /// </summary>
    public static class ServerInfo
    {
        #region Class fields

        /// <summary>
        /// Profile section read by GetCurrentRevitServerAccelerator as the last fallback for the
        /// accelerator name.
        /// </summary>
        private static string sDataStorageServerSection = "DataStorageServer";
        /// <summary>
        /// Cache for CurrentRevitServerAccelerator; an empty value means either "not read yet" or
        /// "no accelerator", so an empty result is read again on every call.
        /// </summary>
        private static string sCurrentRevitServerAccelerator = string.Empty;

        #endregion
        #region Class properties

        /// <summary>
        /// Get a list of Revit ServerNodes. 
        /// </summary>
        /// <returns>return true upon success; otherwise, return false</returns> 
        public static bool RevitServerNodes(out ArrayList nodes)
        {
            nodes = null;

            // The install directory is only passed to the ini reader while a journal is playing;
            // otherwise null goes through to NodeInfoIniFileHandler.
            string installDirMayBeNull = null;
            if (DataStorageServices.JournalService.isJournalPlaying())
            {
                installDirMayBeNull = DataStorageServices.AutoNameService.getInstalledDirectory();
            }

            try
            {
                using (NodeInfoIniFileHandler fHandler = new NodeInfoIniFileHandler(installDirMayBeNull))
                {
                    nodes = fHandler.Nodes();
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure reading the ini file is logged and turned into a false return with
                // nodes set to null, so callers must check the result before using nodes.
                DataStorageClientUtils.LogMessage("An exception occurred when attempting to get Revit Server nodes from ini file.");
                DataStorageClientUtils.LogMessage(e);
                nodes = null;
                return false;
            }
        }

        /// <summary>
        /// Get a list of servernodes that contain the HostNode file.
        /// </summary>
        public static bool RevitServerHostNodes(out ArrayList nodes)
        {
            // Nodes is never null on return, even when lookup fails, so callers can always
            // enumerate it.
            nodes = new ArrayList();
            bool lookupSuccessful = true;

            ArrayList serverNodes;
            if (RevitServerNodes(out serverNodes))
            {
                // A node that cannot be reached sets the result to false but does not stop the
                // loop, so the list can be partial while the method returns false.
                foreach (string rsn in serverNodes)
                {
                    try
                    {
                        if (DataStorageDataClient.IsHostNode(rsn))
                        {
                            nodes.Add(rsn);
                        }
                    }
                    catch (ServerCommunicationException)
                    {
                        //Continue to the next node even if we fail to reach one
                        lookupSuccessful = false;
                    }
                }
            }
            else
            {
                lookupSuccessful = false;
            }

            return lookupSuccessful;
        }

        /// <summary>
        /// Returns an empty string for a null or invalid identity, or when no NodeInfo is found; it
        /// uses the cached NodeInfo when one exists.
        /// </summary>
        public static string RevitServerHostNode(ModelIdentity modelIdentity)
        {
            if (object.ReferenceEquals(modelIdentity, null) || !modelIdentity.isValid())
                return string.Empty;

            // Passing an empty host node makes FindNodeInfo search every configured host node when
            // the model is not cached.
            NodeInfo nodeInfo = NodeInfoManager.Instance.GetNodeInfo(modelIdentity, string.Empty, false);

            if (null != nodeInfo)
                return nodeInfo.HostNode;

            return string.Empty;
        }

        /// <summary>
        /// Determine the host node from which to access the active model referred to by the given sessionToken.
        /// </summary>
        /// <param name="sessionToken">The sessionToken for which to determine the host node.</param>
        /// <returns>The host node where the active model referred to by sessionToken resides, or string.Empty
        /// if it cannot be reliably determined.</returns>
        /// <remarks>
        /// This method is preferrable than other implementation related to RevitServerHostNode and
        /// RevitServerEffectiveServerNode because it only refreshes the host node when absolutely needed.
        /// </remarks>
        public static string RevitServerHostNode(ServiceModelSessionToken sessionToken, bool lookup = false)
        {
            string hostNodeFromSessionToken = string.Empty;
            if (null == sessionToken)
                return hostNodeFromSessionToken;

            // CentralServer from the token is used first and is only replaced by a lookup when it
            // is blank or the caller asks for one.
            if (null != sessionToken.ModelLocation)
                hostNodeFromSessionToken = sessionToken.ModelLocation.CentralServer;

            // The sessionToken is not reliable, so look it up unless otherwise specified.
            if (string.IsNullOrWhiteSpace(hostNodeFromSessionToken) || lookup)
            {
                hostNodeFromSessionToken = RevitServerHostNode(sessionToken.ModelIdentity);
            }

            return hostNodeFromSessionToken;
        }

        /// <summary>
        /// Determine the effective Revit Server node to access the active model referred to by the given sessionToken.
        /// If the environment variable is configured, this is the effective node, unless the accelerated node
        /// fails or is busy. If the current configured node is None (blank), or
        /// the accelerator node is not initialized, return the designated Host node.
        /// </summary>
        /// <param name="sessionToken">The sessionToken for which to determine the node to access.</param>
        /// <returns>The targetNode where the active model referred to by sessionToken resides, or string.Empty
        /// if it cannot be reliably determined.</returns>
        /// <remarks>
        /// This method is preferrable than other implementation related to RevitServerHostNode and
        /// RevitServerEffectiveServerNode because it only refreshes the host node when absolutely needed.
        /// </remarks>
        public static string RevitServerAcceleratorNode(ServiceModelSessionToken sessionToken, bool lookup = false)
        {
            // A token without a valid model identity cannot be cached or looked up, so it yields
            // an empty string.
            if (null == sessionToken ||
                object.ReferenceEquals(sessionToken.ModelIdentity, null) ||
                !sessionToken.ModelIdentity.isValid())
                return string.Empty;

            string hostNodeFromSessionToken = string.Empty;
            if (null != sessionToken.ModelLocation)
            {
                hostNodeFromSessionToken = sessionToken.ModelLocation.CentralServer;
            }

            // The token's CentralServer is only used when the identity is not cached yet; it saves
            // the search over all host nodes.
            NodeInfo nodeInfo = NodeInfoManager.Instance.GetNodeInfo(sessionToken.ModelIdentity, hostNodeFromSessionToken, false);

            if (null != nodeInfo)
            {
                // In the Failover state the accelerator is bypassed even if one is configured.
                if (NodeInfoManager.Instance.ConnectionState == ConnectionState.Failover)
                    return nodeInfo.HostNode;

                if (string.IsNullOrEmpty(nodeInfo.AcceleratorNode))
                    return nodeInfo.HostNode;

                return nodeInfo.AcceleratorNode;
            }

            return string.Empty;
        }


        /// <summary>
        /// Gets the current Revit Server Accelerator
        ///
        /// By default, the RSACCELERATOR2014 environment variable is read from the user environment variables.
        /// In case RSACCELERATOR2014 is not defined in user environment variables, then it is read from the system
        /// environment variables.
        /// If still not defined, the value is read from 'ProfileString' of
        /// 'DataStorageServer'
        /// </summary>
        /// <returns>The current Revit Server Accelerator Node. If nothing 
        /// could be found, the empty string will be returned.</returns> 
        private static string GetCurrentRevitServerAccelerator()
        {
            // With the server UI disabled, no accelerator is ever used, whatever the environment
            // or profile says.
            if (DataStorageServices.RevitDBService.revitServerUIDisabled())
            {
                //same as ServerInfo.CurrentRevitServerAccelerator() == string.Empty
                return string.Empty;
            }

            // This check is always true here because the value was just set to empty.
            String rsAccelerator = string.Empty;
            if (string.IsNullOrEmpty(rsAccelerator))
            {
                //get from user environment region first
                try
                {
                    // Lookup order is user environment, then machine environment, then the
                    // DataStorageServer profile; the first non-empty value wins.
                    rsAccelerator = Environment.GetEnvironmentVariable("RSACCELERATOR2014", EnvironmentVariableTarget.User);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get RSACCELERATOR2014 user environment variable.");
                    DataStoragePermissionsClient.outputExceptionMessageToJournal(e);
                    return string.Empty;
                }

                if (string.IsNullOrEmpty(rsAccelerator))
                {
                    //if RSACCELERATOR2014 is not present in user environment region,
                    //then try to get it from system environment region
                    try
                    {
                        rsAccelerator = Environment.GetEnvironmentVariable("RSACCELERATOR2014", EnvironmentVariableTarget.Machine);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get RSACCELERATOR2014 system environment variable.");
                        DataStoragePermissionsClient.outputExceptionMessageToJournal(e);
                        return string.Empty;
                    }
                }

                if (string.IsNullOrEmpty(rsAccelerator))
                {
                    rsAccelerator = DataStorageServices.OptionsService.getProfileString(sDataStorageServerSection, "RSACCELERATOR2014");
                }
            }

            return rsAccelerator;
        }

        /// <summary>
        /// Get the current configured revit server accelerator. This method lazily caches the method call result or the current configured 
        /// RSAccelerator when first invoked. If the cached value needs to be updated, use SetCurrentRevitServerAccelerator to change it
        /// on the fly.
        /// </summary>
        public static string CurrentRevitServerAccelerator()
        {
            // Only an empty cache triggers a read, so after "None" or an invalid name the sources
            // are consulted again on the next call.
            if (string.IsNullOrEmpty(sCurrentRevitServerAccelerator))
            {
                sCurrentRevitServerAccelerator = GetCurrentRevitServerAccelerator();
                // GetEnvironmentVariable and the profile read can give null; null is returned as
                // empty without being trimmed.
                if (null == sCurrentRevitServerAccelerator)
                {
                    return string.Empty;
                }

                sCurrentRevitServerAccelerator = sCurrentRevitServerAccelerator.Trim();

                // "None" is matched both in the localized resource text and in invariant English,
                // so either spelling means no accelerator.
                if (sCurrentRevitServerAccelerator.Equals(Resources.STR_NONE, StringComparison.CurrentCultureIgnoreCase) ||
                    sCurrentRevitServerAccelerator.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    sCurrentRevitServerAccelerator = string.Empty;
                }
                else if (!SharedUtils.isWellFormedServerName(sCurrentRevitServerAccelerator))
                {
                    sCurrentRevitServerAccelerator = string.Empty;
                }
            }

            return sCurrentRevitServerAccelerator;
        }

        /// <summary>
        /// The node the local service runs on: the configured accelerator, or this machine when
        /// none is configured.
        /// </summary>
        public static string currentLocalServer()
        {
            string accelerator = CurrentRevitServerAccelerator();
            return string.IsNullOrEmpty(accelerator) ? Environment.MachineName : accelerator;
        }

        /// <summary>
        /// Set the Revit Server Accelerator
        ///
        /// The RSACCELERATOR2014 environment variables is set in the user environment variables.
        /// </summary>
        /// <param name="sessionToken">The session token of requesting command .</param>
        public static bool SetCurrentRevitServerAccelerator(ServiceSessionToken sessionToken, string newRSAccelerator)
        {
            // An empty argument is stored as the localized "None" text, which
            // CurrentRevitServerAccelerator later reads back as no accelerator.
            if (string.IsNullOrEmpty(newRSAccelerator))
            {
                newRSAccelerator = Resources.STR_NONE;
            }

            bool result = false;

            try
            {
                Environment.SetEnvironmentVariable("RSACCELERATOR2014", newRSAccelerator, EnvironmentVariableTarget.User);
                // Success means the user variable reads back equal to what was written.
                result = Environment.GetEnvironmentVariable("RSACCELERATOR2014", EnvironmentVariableTarget.User) == newRSAccelerator;
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("ServerInfo.SetCurrentRevitServerAccelerator failed to set RSACCELERATOR2014 user environment variable.");
                DataStoragePermissionsClient.outputExceptionMessageToJournal(e);
                return false;
            }

            if (result)
            {
                // The cache keeps an empty string instead of the "None" text, matching what
                // CurrentRevitServerAccelerator produces.
                if (newRSAccelerator != Resources.STR_NONE)
                {
                    sCurrentRevitServerAccelerator = newRSAccelerator;
                }
                else
                {
                    sCurrentRevitServerAccelerator = string.Empty;
                }

                // Every cached NodeInfo gets the new accelerator, and the connection state is
                // reset so a Failover state no longer forces use of the host node.
                NodeInfoManager.Instance.UpdateCurrentAccelerator(sCurrentRevitServerAccelerator);
                NodeInfoManager.Instance.ConnectionState = ConnectionState.None;
            }
            
            return result;
        }
        #endregion

        /// <summary>
        /// Handle exceptions using the DataStorageExceptionHandlerUtility
        /// Returns ServerCommandSkippedException when appropriate.
        /// </summary>
        private static void handleException(Exception e)
        {
            // A skipped command is rethrown unchanged; a communication exception the handler
            // accepts is swallowed; anything else goes to the data exception handler.
            if (e is ServerCommandSkippedException)
                throw e;

            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
                return;

            DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
        }
    }

  
    /// <summary>
    /// Process-wide cache of host and accelerator nodes per model identity, together with the
    /// connection state; one reader-writer lock guards both.
    /// </summary>
    public class NodeInfoManager : INodeInfoManager, IDisposable
    {
        private static volatile NodeInfoManager nodeInfoManager;
        private ConnectionState connectionState;

        private ReaderWriterLockSlim nodeInfoStateLock = new ReaderWriterLockSlim();
        private Dictionary<ModelIdentity, NodeInfo> nodeInfoCache = new Dictionary<ModelIdentity, NodeInfo>();
        private static object lockObj = new object();

        private NodeInfoManager()
        { }

        /// <summary>
        /// Gets the instance of the singleton NodeInfoManager using the double-check locking
        /// method for improved thread-safety and performance.
        /// </summary>
        public static NodeInfoManager Instance
        {
            get
            {
                // The volatile field makes the first unlocked check read a fully built instance;
                // the second check inside the lock stops two threads both creating one.
                if (null == nodeInfoManager)
                {
                    lock (lockObj)
                    {
                        if (null == nodeInfoManager)
                        {
                            nodeInfoManager = new NodeInfoManager();
                        } 
                    }
                }
                return nodeInfoManager;
            }
        }

        /// <summary>
        /// Since the host node is not known for the a non-imported model in local mode,
        /// this method sets the connection state needed when a model is renamed 
        /// if CachedServerData file is present
        /// </summary>
        public void setConnectionToFailback()
        {
            // Writing only on change avoids taking the write lock and logging when the state is
            // already Failback.
            if (this.ConnectionState != ConnectionState.Failback)
                this.ConnectionState = ConnectionState.Failback;
        }

        /// <summary>
        /// Primitive method for getting the current connection state
        /// </summary>
        public ConnectionState ConnectionState
        { 
            get
            {
                try
                {
                    this.nodeInfoStateLock.EnterReadLock();
                    return this.connectionState;
                }
                finally
                {
                    // The IsReadLockHeld check keeps the finally block from exiting a lock that
                    // EnterReadLock never took because it threw.
                    if (this.nodeInfoStateLock.IsReadLockHeld)
                        this.nodeInfoStateLock.ExitReadLock();
                }
            }

            set
            {
                try
                {
                    this.nodeInfoStateLock.EnterWriteLock();
                    this.connectionState = value;
                    DataStorageClientUtils.LogMessage("Setting NodeInfo context to connection state: [" + Enum.GetName(typeof(ConnectionState), value) + "]");
                }
                finally
                {
                    if (this.nodeInfoStateLock.IsWriteLockHeld)
                        this.nodeInfoStateLock.ExitWriteLock();
                }
            } 
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The lock is set to null after disposal, so any later property or cache access on
                // this instance throws.
                if (nodeInfoStateLock != null)
                {
                    nodeInfoStateLock.Dispose();
                    nodeInfoStateLock = null;
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This methods returns the NodeInfo for the given ModelIdentity. If the NodeInfo is not already
        /// present in the internal cache, it is found by seeing if the specified model can be found on
        /// any of the Revit Server HostNodes configured. If it is found, a new NodeInfo representing
        /// the new ModelIdentity is created and cached internally. Depending on the configured accelerator node, 
        /// either the accelerator node or the HostNode is set as the AcceleratorNode
        /// in the new NodeInfo. If the accelerator is not set, the session tokens HostNode string is used 
        /// when looking up the new NodeInfo, otherwise existing NodeInfo is returned. If bRefresh is set to true, 
        /// then it attempts to update and return the new NodeInfo for the given ModelIdentity.
        /// </summary>
        /// <param name="modelIdentity">The ModelIdentity to get the NodeInfo for</param>
        /// <param name="hostNodeFromSessionToken">The HostNode from the session token when available</param> 
        /// <param name="bRefresh">If true, a refresh of the NodeInfo for the given ModelIdentity is attempted.</param> 
        /// <returns>The NodeInfo for the specified model identity, or a new, refreshed NodeInfo</returns>
        public NodeInfo GetNodeInfo(ModelIdentity modelIdentity, string hostNodeFromSessionToken, bool bRefresh)
        {
            if (modelIdentity == null)
                return null;
                       
            // A refresh always drops the cached entry and searches again, even when the entry was
            // current.
            if (bRefresh)
            {
                DeleteNodeInfo(modelIdentity);
            }
            else
            {
                //Should catch the exception such that we get to the findNodeInfo.
                try
                {
                    return LookupCachedNodeInfo(modelIdentity);
                }
                catch (ServerCommunicationException)
                { }
            }

            // FindNodeInfo throws when no host node is found, so a failed search is never cached.
            NodeInfo nodeInfo = FindNodeInfo(modelIdentity, hostNodeFromSessionToken);
            // Another thread may have cached the same identity between the lookup and this add,
            // because the read and the write use separate lock sections; the newer entry wins.
            AddNodeInfo(modelIdentity, nodeInfo);
            return nodeInfo;
        }


        /// <summary>
        /// Retrieve the NodeInfo from the cache using the provided ModelIdentity.
        /// </summary>
        /// <param name="modelIdentity">ModelIdentity to create key for retrieval in the ConnectionInfo cache dictionary</param>
        /// <returns>ConnectionInfo for the ModelIdentity</returns>
        /// <exception cref="ServerCommunicationException">Thrown when NodeInfo cannot be found in the cache given the ModelIdentity</exception>
        private NodeInfo LookupCachedNodeInfo(ModelIdentity modelIdentity)
        {
            NodeInfo nodeInfo;
            try
            {
                this.nodeInfoStateLock.EnterReadLock();

                // The caller relies on this exception type to tell a miss from a hit.
                if (!nodeInfoCache.TryGetValue(modelIdentity, out nodeInfo))
                {
                    throw new ServerCommunicationException("Could not get NodeInfo for GUID: " + modelIdentity.IdentityGUID.GUID.ToString());
                }
            }
            finally
            {
                if (this.nodeInfoStateLock.IsReadLockHeld)
                    this.nodeInfoStateLock.ExitReadLock();
            }

            return nodeInfo;

        }

        /// <summary>
        /// Adds a new ConnectionInfo for the given ModelIdentity
        /// </summary>
        /// <param name="modelIdentity">ModelIdentity to create key for addition in the ConnectionInfo cache dictionary</param>
        /// <param name="nodeInfo">New ConnectionInfo to cache</param>
        private void AddNodeInfo(ModelIdentity modelIdentity, NodeInfo nodeInfo)
        {

            try
            {
                this.nodeInfoStateLock.EnterWriteLock();
                nodeInfoCache[modelIdentity] = nodeInfo;
               
            }
            finally
            {
                if (this.nodeInfoStateLock.IsWriteLockHeld)
                    this.nodeInfoStateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes a ConnectionInfo for the given ModelIdentity
        /// </summary>
        /// <param name="modelIdentity">ModelIdentity to create key for deletion in the ConnectionInfo cache dictionary</param>
        public void DeleteNodeInfo(ModelIdentity modelIdentity)
        {
            try
            {
                this.nodeInfoStateLock.EnterWriteLock();
                nodeInfoCache.Remove(modelIdentity);
            }
            finally
            {
                if (this.nodeInfoStateLock.IsWriteLockHeld)
                    this.nodeInfoStateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Updates existing ConnectionInfo with given accelerator node for all the ModelIdentity in the ConnectionInfo cache dictionary
        /// </summary>
        /// <param name="currentAccelerator">New accelerator to update ConnectionInfo with</param>
        public void UpdateCurrentAccelerator(string currentAccelerator)
        {
            try
            {
                this.nodeInfoStateLock.EnterWriteLock();
                foreach (KeyValuePair<ModelIdentity, NodeInfo> nodeInfo in nodeInfoCache)
                {
                    // The NodeInfo objects are changed in place, so a reference a caller already
                    // holds sees the new accelerator too.
                    nodeInfo.Value.AcceleratorNode = currentAccelerator;
                }  
            }
            finally
            {
                if (this.nodeInfoStateLock.IsWriteLockHeld)
                    this.nodeInfoStateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// This method creates a NodeInfo by finding the host node with which the provided
        /// ModelIdentity using the RSA exists on and the Profile-configured AcceleratorNode, if available. 
        /// If the AcceleratorNode is not available in Profile, the identified host node for the 
        /// ModelIdentity is set as AcceleratorNode in the NodeInfo.
        /// </summary>
        /// <param name="modelIdentity">The ModelIdentity to get the NodeInfo for</param>
        /// <param name="hostNodeFromSessionToken">The HostNode from the session token when available</param> 
        /// <returns>The NodeInfo for the specified model identity, with the host node and Profile-configured AcceleratorNode</returns>
        private NodeInfo FindNodeInfo(ModelIdentity modelIdentity, string hostNodeFromSessionToken)
        {
            // The accelerator is stored even when empty; ServerInfo.RevitServerAcceleratorNode
            // then falls back to the host node.
            string accelNode = RevitServerAcceleratorNode();

            string hostNode = hostNodeFromSessionToken;

            bool rsModelCommunicationSuccess = true;

            // A host node from the session token is trusted as given and is not checked for the
            // model.
            if (string.IsNullOrWhiteSpace(hostNode))
            {
                rsModelCommunicationSuccess = RevitServerHostNode(modelIdentity, out hostNode);

                if (string.IsNullOrEmpty(hostNode))
                {
                    // All configured host nodes were reached and none holds the model, so the
                    // model is reported missing rather than unreachable.
                    if (rsModelCommunicationSuccess)
                        throw new ServerModelMissingException();

                    throw new ServerCommunicationException("Could not get NodeInfo for GUID: " + modelIdentity.IdentityGUID.GUID.ToString());
                } 
            }

            return new NodeInfo(accelNode, hostNode);

        }

        /// <summary>
        /// Gets the HostNode onto which the given ModelIdentity is saved
        /// </summary>
        /// <param name="modelIdentity">The ModelIdentity to get the HostNode for</param>
        /// <param name="hostNode">Host Node to which the ServiceModelSessionToken is bound</param>
        /// <returns>True if ServerInfo.RevitServerHostNodes returns hostnodes; otherwise False</returns>
        /// <returns>HostNode bound to the ServiceModelSessionToken assigned to the ModelIdentity</returns>
        private bool RevitServerHostNode(ModelIdentity modelIdentity, out string hostNode) 
        {
            hostNode = string.Empty;
            
            ArrayList nodes;
            bool retValue = ServerInfo.RevitServerHostNodes(out nodes);

            // The loop stops at the first node that reports the model; the order comes from the
            // ini file.
            foreach (string node in nodes)
            {
                // A throwaway session token with placeholder path and client names, built only to
                // ask each node whether the model exists.
                string shortModelPath = "NodeInfoManager";
                string clientMachineName = "NodeInfoManager";

                ServiceModelSessionToken sessionToken = new ServiceModelSessionToken(modelIdentity, shortModelPath,
                                                  clientMachineName, Environment.MachineName, Guid.NewGuid().ToString());
              
                if (DataStorageDataClient.ModelExists(sessionToken, node))
                {
                    hostNode = node;
                    break;
                }
            }

            // The return value reports whether every node was reached, not whether the model was
            // found; an empty hostNode shows it was not found.
            return retValue;
        }

        /// <summary>
        /// Returns ServerInfo.CurrentRevitServerAccelerator as the accelerator node.
        /// </summary>
        /// <returns>ServerInfo.CurrentRevitServerAccelerator, which is empty when no accelerator is configured</returns>
        private string RevitServerAcceleratorNode()
        {
            string accelNode = ServerInfo.CurrentRevitServerAccelerator();

            return accelNode;
        }

    }


    /// <summary>
    /// NodeInfo class that captures Host Node and Accelerator Node
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// Both properties are writable because UpdateCurrentAccelerator changes AcceleratorNode on
        /// cached instances.
        /// </summary>
        public string AcceleratorNode { set; get; }
        public string HostNode { set; get; }

        public NodeInfo(string acceleratorNode, string hostNode)
        {
            AcceleratorNode = acceleratorNode;
            HostNode = hostNode;
        }
    }
}
