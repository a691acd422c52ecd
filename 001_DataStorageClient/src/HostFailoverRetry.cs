/*
 * Temporarily replaces a Retry object's algorithm with a HostFailoverRetryAlgo for the life of a
 * using block, then puts the saved algorithm back on Dispose. With a null Retry nothing is swapped
 * and Dispose does nothing.
 */
namespace DataStorageClient
{
    using System;

    internal class HostFailoverRetry : IDisposable
    {
        private Retry mRetryObj;
        private IRetryAlgorithm mOriginalRetryAlgo;

        public HostFailoverRetry(Retry retry, HostFailoverRetryAlgo hostFailoverRetryAlgo)
        {
            if (retry != null)
            {
                mRetryObj = retry;
                // Saved before the swap so Dispose can restore exactly this algorithm.
                mOriginalRetryAlgo = retry.RetryAlgorithm;
                retry.RetryAlgorithm = hostFailoverRetryAlgo;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mRetryObj != null)
                {
                    mRetryObj.RetryAlgorithm = mOriginalRetryAlgo;
                }
            }
        }
    }
}
