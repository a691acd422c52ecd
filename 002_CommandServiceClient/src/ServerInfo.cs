using System;
using System.ServiceModel;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using DataStorageClient;

namespace CommandServiceClient
{
    /// <summary>
    /// Server Information such as Static server(s), Transactive server(s), and Connection States.
    /// </summary>
    public static class ServerInfo
    {

        /// <summary>
        /// Specifies the connectivity state of the module
        /// </summary>
        public enum ConnectionStateEnum
        {
            None = 0,
            Failover = 1,
            Failback = 2
        }
        private const string Environment_Accelerator_Variable_Name_STR = "RSACCELERATOR2013";

        private static string sCurrentRevitServerAccelerator = string.Empty;
        private static ConnectionStateEnum connectionState = ConnectionStateEnum.None;

        /// <summary>
        /// A single lock guards connectionState; sCurrentRevitServerAccelerator is written outside
        /// it.
        /// </summary>
        private static ReaderWriterLockSlim infoStateLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Property to set and read the connection state
        /// </summary>
        public static ConnectionStateEnum ConnectionState
        {
            get
            {
                try
                {
                    infoStateLock.EnterReadLock();
                    return connectionState;
                }
                finally
                {
                    // Exiting only when the lock is held keeps the finally block from throwing if
                    // entering the lock failed.
                    if (infoStateLock.IsReadLockHeld)
                    {
                        infoStateLock.ExitReadLock();
                    }
                }
            }
            set
            {
                try
                {
                    infoStateLock.EnterWriteLock();

                    connectionState = value;
                    // Logging happens inside the write lock, so readers wait until the message is
                    // written.
                    DataStorageClientUtils.LogMessage("Setting NodeInfo context to connection state: [" +
                                                                      Enum.GetName(typeof (ConnectionStateEnum), value) + "]");


                }
                finally
                {
                    // Same guard as the getter, so a failed EnterWriteLock does not lead to a
                    // second exception from ExitWriteLock.
                    if (infoStateLock.IsWriteLockHeld)
                    {
                        infoStateLock.ExitWriteLock();
                    }
                }
            }
        }


        /// <summary>
        /// getCurrentRevitServerAccelerator - retrieves the user newest version of the RSSVR accelerator in the format:
        ///                                    "http://host:port/subscriberName/DocumentRepositoryRsServer/Service".
        ///                                    First checks the current user variable. If the variable is not found, checks the
        ///                                    machine variable. If this variable is not found, then null is returned.
        /// </summary>
        /// <returns>the current version of the server accelerator</returns>
        private static string GetCurrentRevitServerAccelerator()
        {
            string value = string.Empty;
            // This test is always true because value was just set to empty, so both lookups always
            // run.
            if (String.IsNullOrEmpty(value))
            {
                try
                {
                    //first try to get the accelerator from the user environment
                    value = Environment.GetEnvironmentVariable(Environment_Accelerator_Variable_Name_STR,
                                                               EnvironmentVariableTarget.User);
                }
                catch(Exception ex)
                {
                    DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get " +
                            Environment_Accelerator_Variable_Name_STR + " user environment variable.");
                    DataStorageDataClient.outputExceptionMessageToLogFile(ex);
                    // A failed user lookup returns empty at once and never tries the machine
                    // variable.
                    return String.Empty;
                }

                // The machine variable is read only when the user variable is null or empty, so a
                // user setting always wins.
                if (String.IsNullOrEmpty(value))
                {
                    try
                    {
                        //then get from the machine environment if nothing in the user environment
                        value = Environment.GetEnvironmentVariable(Environment_Accelerator_Variable_Name_STR,
                                                               EnvironmentVariableTarget.Machine);
                    }
                    catch (Exception ex)
                    {
                        DataStorageClientUtils.LogMessage("ServerInfo.GetCurrentRevitServerAccelerator failed to get " +
                                Environment_Accelerator_Variable_Name_STR + " system environment variable.");
                        DataStorageDataClient.outputExceptionMessageToLogFile(ex);
                        // Failures give empty rather than null, so the caller sees an empty value
                        // instead of the null case.
                        return String.Empty;
                    }
                }
            }
            
            return value;

        }

        /// <summary>
        /// CurrentRevitServerAccelerator - retrieves server accelerator or attempts
        ///                                 to read it from the variable checks for it from RSSVR
        /// </summary>
        /// <returns>RSSVR string in the format "http://host:port/subscriberName/DocumentRepositoryRsServer/Service" or an empty string if no
        ///          accelerator variable exists.
        ///          Sets the ConnectionState on the NodeInfo to Failover if there is no mode to process and it is not already
        ///          of that state.
        ///          (this allows the StaticServer acceleration property to remain uninitialized thus allowing the model path
        ///           to be the path to the DBServer).</returns>    

        public static string CurrentRevitServerAccelerator(string accelerator, string host)
        {
            // A non-empty caller value is taken as given, so it skips trimming, the "none" check,
            // the format check and the Failover switch below.
            sCurrentRevitServerAccelerator = accelerator;
            if (String.IsNullOrEmpty(sCurrentRevitServerAccelerator))
            {
                sCurrentRevitServerAccelerator = GetCurrentRevitServerAccelerator();
                // GetEnvironmentVariable returns null when the variable is set in neither the user
                // nor the machine environment; that is no accelerator, so it switches to Failover
                // below like an empty value.
                if(sCurrentRevitServerAccelerator==null)
                {
                    sCurrentRevitServerAccelerator = String.Empty;
                }
                
                // Trimming comes first so a value like " none " or a padded URL still matches the
                // checks below.
                sCurrentRevitServerAccelerator = sCurrentRevitServerAccelerator.Trim();
                
            
                // The localized resource is compared under the current culture and the English
                // word under the invariant culture, so either spelling turns acceleration off.
                if((sCurrentRevitServerAccelerator.Equals(Properties.Resources.STR_NONE,System.StringComparison.CurrentCultureIgnoreCase)) //locale checking
                        || (sCurrentRevitServerAccelerator.Equals("None",System.StringComparison.InvariantCultureIgnoreCase))) //this is for where the string is NONE in the languages other than English.
                {
                    // if "none", then go straight to default host & port.
                    sCurrentRevitServerAccelerator = string.Empty;
                }
                else if (!SharedUtils.isWellFormedServerName(sCurrentRevitServerAccelerator))
                {
                    // if server accelerator name is not in the format that is expected, then fall back to default
                    sCurrentRevitServerAccelerator = string.Empty;
                }
                
                // if we have no server accelerator value then
                //              1) this indicates that the server is in 'shut-down mode'
                //              2) we need to switch the connection state to 'Failover' to avoid contacting the server directly
                //              3) alternatively the server mode may still be in 'FailOver' mode
                // nb) this control is here to deal with the initialization case.

                if (String.IsNullOrEmpty(sCurrentRevitServerAccelerator))
                {
                    // Setting the property takes the write lock and logs the new state on every
                    // call that lands here, even when the state is already Failover.
                    ConnectionState = ConnectionStateEnum.Failover;
                }
            }

            return sCurrentRevitServerAccelerator;
        }
    }
}
