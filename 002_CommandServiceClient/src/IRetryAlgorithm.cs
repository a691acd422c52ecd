using System;

namespace CommandServiceClient
{
    /// <summary>
    /// Provides an interface that retryable proxy classes can implement to marshal
    /// the various configuration details necessary for proxy reconnect & retry.
    /// </summary>
    public interface IRetryAlgorithm
    {
        /// <summary>
        /// Called by a retryable proxy class that is handling a faulted exception
        /// to perform the retry work
        /// </summary>
        /// <param name="del"></param>
        /// <param name="argList"></param>
        /// <returns></returns>
        object retryMethod(MulticastDelegate del, ref object[] argList);
    }
}
