/*
 * Runs the local-service calls of DataStorageLocalClientImplementation through a shared Retry and
 * passes failures through DataStorageExceptionHandlerUtility. Some expected failures become a
 * plain false result.
 */
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageClient;
using DataStorageClient.Exceptions;
using System.ServiceModel;

namespace DataStorageClient
{
    public static class DataStorageLocalClient
    {
        private static Retry m_retryObj = null;
        /// <summary>
        /// Created on first use and then shared by every call in this class; the setter lets the
        /// instance be replaced.
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if (m_retryObj == null)
                    //Local operation might be retried once, but after a long period of time
                    m_retryObj = new Retry(new GeneralRetryAlgo(1), false);
                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Every path ends in a throw: a skipped command is rethrown as is, communication errors
        /// become ServerCommunicationException, and all others become ServerDataException.
        /// </summary>
        private static void handleException(Exception e)
        {
            if (e is ServerCommandSkippedException)
            {
                throw e;
            }
            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
                return;
            DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
        }

        public static bool IsServiceAlive(string targetNode)
        {
            bool retVal = false;
            try
            {
                retVal = Retry.FuncWith1Params(DataStorageLocalClientImplementation.IsServiceAlive, targetNode);
            }
            catch (System.TimeoutException)
            {
                //Service hang or ending up. Safe to ignore TimeoutException
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                //If no local host for Revit role, fail to create and open endpoint, service is not alive.
            }
            catch (Exception e)
            {
                // Any failure other than the two ignored kinds goes to handleException, which
                // always throws, so this path never returns false.
                handleException(e);
            }

            return retVal;
        }

        public static bool IsAcceleratorNode(string targetNode)
        {
            bool isAccel = false;
            try
            {
                isAccel = Retry.FuncWith1Params(DataStorageLocalClientImplementation.IsAcceleratorNode, targetNode);
            }
            catch (Exception e)
            {
                // A missing role environment variable or a communication error leaves the result
                // false; anything else is rethrown as ServerDataException.
                if (!(DataStorageExceptionHandlerUtility.IsMissingRoleEnvironmentVariableException(e) || DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e)))
                {
                    DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
                }
            }
            return isAccel;
        }
    }
}
