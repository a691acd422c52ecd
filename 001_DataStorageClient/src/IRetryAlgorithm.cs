using System;

namespace DataStorageClient
{
   /// <summary>
   /// This is an interface for the retry algorithm.
   /// </summary>
   public interface IRetryAlgorithm
   {
      /// <summary>
      /// A delegate representing a method to retry.  It will be invoked if retry validation calls for a retry.
      /// </summary>
      /// <param name="argList">The array passed in for the method arguments.</param>
      /// <returns>The return object from the method.</returns>
      object retryMethod(MulticastDelegate del, ref object[] argList);
   }
}
