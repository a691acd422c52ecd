namespace CommandServiceClient
{
   using System;
   using DataStorageClient;

   /// <summary>
   /// Client side class to communicate with the Local CommandService server
   /// </summary>
   public static class DataStorageLocalClient
   {
      #region Common Exception Handler

      /// <summary>
      /// Handle exception 
      /// </summary>
      /// <param name="e">exception</param>
      private static void handleException(Exception e)
      {
         // First rethrow ServerCommandSkippedException if it's tunneled inside another exception
         if (e is CommandServiceClient.Exceptions.ServerCommandSkippedException)
         {
            // This must be thrown before the communication and data fault helpers, so a skipped
            // command is never remapped.
            throw e;
         }
         if (e.InnerException is CommandServiceClient.Exceptions.ServerCommandSkippedException)
            throw e.InnerException;

         // Test if we should rethrow a service connection fault
         if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
            return;

         // Test if we should rethrow a service data fault
         DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
      }

      /// <summary>
      /// RetryObj
      /// </summary>
      private static Retry m_retryObj = null;

      /// <summary>
      /// Retry
      /// </summary>
      private static Retry Retry
      {
         get
         {
            // Created on first use with one retry, which means two attempts in total.
            if(m_retryObj == null)
               m_retryObj = new Retry(new GeneralRetryAlgo(1));
            return m_retryObj;
         }
         set { m_retryObj = value; }
      }
      #endregion Common Exception Handler

      #region Service methods

      /// <summary>
      /// Whether the service is alive
      /// </summary>
      /// <param name="targetNode">name or IP of the target host computer</param>
      /// <returns>whether the service is alive</returns>
      public static bool IsServiceAlive(string targetNode)
      {
         // Stays false when the call times out or the endpoint cannot be found. The local service
         // is then reported as not alive instead of raising an error.
         bool isAlive = false;
         try
         {
            Retry.delBoolSi<string> del = DataStorageLocalClientImplementation.IsServiceAlive;

            isAlive = Retry.RetBoolOneParamI(del, targetNode);
         }
         catch (TimeoutException)
         {
          // Leave isAlive false because we want to catch the exception
         }
         catch (System.ServiceModel.EndpointNotFoundException)
         {
             // Leave isAlive false because we want to catch the exception
         }
         catch (Exception ex)
         {
            // Any other failure goes through the shared fault mapping, which may throw a typed
            // exception.
            handleException(ex);
         }
         return isAlive;
      }

      #endregion
   }
}
