using System;
using System.Linq;
using System.ServiceModel;

using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ErrorCodeModel.Service.DataStorageModel.GeneralIOFailure;


namespace DataStorageClient
{
    /// <summary>
    /// Runs a delegate through DynamicInvoke and retries it on failure; most faults are checked on
    /// the inner exception because DynamicInvoke wraps what the target throws.
    /// </summary>
    public class GeneralRetryAlgo : IRetryAlgorithm
    {
        #region Class Member Variables
        /// <summary>
        /// The RetryCount
        /// </summary>
        private uint m_nRetryCount = 1;
        #endregion 

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nRetryCount">The number of retries</param>
        public GeneralRetryAlgo(uint nRetryCount)
        {
            // The loop allows m_nRetryCount + 1 attempts in all; for example, 2 gives one first
            // try and two retries.
            m_nRetryCount = nRetryCount;
        }

        #region IRetryAlgorithm Members

        /// <summary>
        /// This method will retry the given delegate for the number of 
        /// times as specified in the m_nRetryCount member.
        /// </summary>
        /// <param name="del">This delegate is the method to Invoke</param>
        /// <param name="argList">Array of arguments to be passed to the Invoke method.</param>
        /// <returns>
        /// if the delegate method returns a value this object will contain the result.
        /// </returns>
        public virtual object retryMethod(MulticastDelegate del, ref object[] argList)
        {
            // Refused server operations are reported as skipped before any call is made.
            if (!DataStorageServices.RevitDBService.serverBasedOperationIsAllowed())
            {
                throw new ServerCommandSkippedException();
            }

            object retVal = null;
            int retryCount = 0;
            Exception saveException = null;
            
            while (retryCount <= m_nRetryCount)
            {
                try
                {

                    DateTime d = System.DateTime.Now;
                    DataStorageClientUtils.LogMessage(string.Format("Time: {0}:{1:d3} Calling: {2}", d.ToString("M/d/yyyy HH:mm:ss"), d.Millisecond, del.Method.Name));
                    retVal = del.DynamicInvoke(argList);
                    DateTime rd = System.DateTime.Now;
                    DataStorageClientUtils.LogMessage(string.Format("Time: {0}:{1:d3} Returned from: {2}", rd.ToString("M/d/yyyy HH:mm:ss"), rd.Millisecond, del.Method.Name));
                    break;
                }
                catch (Exception e)
                {
                    // Any failure drops cached proxies, so the next attempt builds fresh
                    // connections.
                    ProxyProvider.Instance.ClearProxyCache();

                    //If it is the first attempt and a communication exception, throw right away
                    
                    if (retryCount == 0)
                    {
                        if (DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e.InnerException))
                        {
                            //In debug, it is hard to diagnose the client message quota exceeded exceptions
                            if (e.InnerException.InnerException is QuotaExceededException)
                            {
                                DataStorageClientUtils.LogMessage(e.InnerException.InnerException);
                                throw e.InnerException.InnerException;
                            }

                            saveException = e.InnerException;
                        }
                        else if(e.InnerException is FaultException<ModelMissingFault> || e.InnerException is ServerModelMissingException)
                        {
                            saveException = e.InnerException;
                            // And also try removing the Old NodeInfo
                            string[] splitStrings = e.InnerException.Message.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                            if (splitStrings.Length == 2)
                            {
                                string[] identityGuidStr = splitStrings[1].Split("GUID".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                ModelIdentity modelIdentity = new ModelIdentity(new GUIDValue(new Guid(identityGuidStr[0])));
                                if (modelIdentity != null)
                                {
                                    NodeInfoManager.Instance.DeleteNodeInfo(modelIdentity);                               
                                }
                            }
                        }
                        else
                        {
                            DataStoragePermissionsClient.outputExceptionMessageToJournal(e.InnerException);
                            throw e.InnerException;
                        }
                    }

                    //Retrying after an exception
                    DataStorageClientUtils.LogMessage("Retry Count: " + retryCount.ToString() + " . Caught exception: ");
                    DataStoragePermissionsClient.outputExceptionMessageToJournal(e.InnerException);

                    //If fault thrown from within local service we should exit right away
                    if (DataStorageExceptionHandlerUtility.IsLocalToCentralCommunicationException(e.InnerException))
                    {
                        throw e.InnerException;
                    }

                    // When the retries run out, the exception saved on the first attempt is
                    // thrown, not the latest one.
                    if (++retryCount > m_nRetryCount)
                    {
                        throw saveException;
                    }

                    continue;
                }
            }
            return retVal;
        }

        #endregion

    }
}
