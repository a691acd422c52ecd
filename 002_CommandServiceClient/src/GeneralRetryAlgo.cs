namespace CommandServiceClient
{
   using System;
   using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
   using DataStorageClient;

   /// <summary>
   /// General Retry algorithm
   /// </summary>
   public class GeneralRetryAlgo : DataStorageClient.IRetryAlgorithm
   {
      /// <summary>
      /// retry count
      /// </summary>
      private uint m_nRetryCount = 1;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="nRetryCount">Retry Count</param>
      public GeneralRetryAlgo(uint nRetryCount)
      {
         // This is the number of retries after the first attempt. A value of 1 allows two calls,
         // and 0 allows one.
         m_nRetryCount = nRetryCount;
      }

      /// <summary>
      /// Retry method
      /// </summary>
      /// <param name="del">The delegate to retry on</param>
      /// <param name="argList">argument list</param>
      /// <returns>the object returned by the delegate</returns>
      public virtual object retryMethod(System.MulticastDelegate del, ref object[] argList)
      {
         object retObj = null;
         int retryCount = 0;
         Exception retryException = null;

         // The condition is <=, so the delegate runs at most m_nRetryCount + 1 times.
         while (retryCount <= m_nRetryCount)
         {
            try
            {
               DateTime dt = System.DateTime.Now;
               DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Calling: {2}", dt.ToString("M/d/yyyy HH:mm:ss"), dt.Millisecond, del.Method.ToString()));

               // DynamicInvoke wraps any exception thrown by the target in a
               // TargetInvocationException, which is why the handlers below use ex.InnerException.
               // It also copies ref and out results back into argList.
               retObj = del.DynamicInvoke(argList);

               DateTime dtEnd = System.DateTime.Now;
               DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Returned from: {2}", dtEnd.ToString("M/d/yyyy HH:mm:ss"), dtEnd.Millisecond, del.Method.ToString()));

               // Done. Let's get out.
               break;
            }
            catch (Exception ex)
            {
               // In case of multiple exceptions, store the first service communication exception to throw later
               if (retryCount == 0)
               {
                  // Only the first failure decides whether a retry happens at all. A failure that
                  // is not a communication fault is thrown at once, with no retry.
                  if (DataStorageExceptionHandlerUtility.IsServiceCommunicationException(ex.InnerException))
                  {
                     // The first communication fault is kept and thrown if every attempt fails.
                     // Faults from later attempts are only logged.
                     retryException = ex.InnerException;
                  }
                  else
                  {
                     // Otherwise throw first non-service communication exception; one the
                     // invocation did not wrap is thrown as it is.
                     throw ex.InnerException ?? ex;
                  }

               }

               DataStorageClientUtils.LogMessage("Retry Count: " + retryCount.ToString() + " . Caught exception: ");

               // log exception for debugging
               DataStorageDataClient.outputExceptionMessageToLogFile(ex.InnerException);

               // if it's a LocalToCentralCommunication fault, we just rethrow the exception and no retry at all
               if (DataStorageExceptionHandlerUtility.IsLocalToCentralCommunicationException(ex.InnerException))
               {
                  // A local-to-central communication fault is never retried, even on the first
                  // attempt.
                  throw ex.InnerException;
               }

               // Example with a count of 1. The first failure makes retryCount 1, and since 1 > 1
               // is false the call is tried again. A second failure makes it 2, and the first
               // stored exception is thrown.
               retryCount++;

               // If retry count is hit, throw first exceptionfrom call
               if (retryCount > m_nRetryCount)
               {
                  // Throw first exception from first call
                  throw retryException;
               }
            }
         }
         // This is the value from the first attempt that succeeded.
         return retObj;
      }
   }
}
