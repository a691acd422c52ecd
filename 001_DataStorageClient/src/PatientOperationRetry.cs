/*
 * Swaps a Retry's algorithm for a patient one for the lifetime of the object and restores the
 * saved algorithm on Dispose, as in a using block. With a null retry, both steps do nothing.
 */
using System;

namespace DataStorageClient 
{
    internal class PatientOperationRetry : IDisposable
    {
        public PatientOperationRetry(Retry retry, PatientOperationRetryAlgo patientRetryAlgo)
        {
            if (retry == null)
                return;

            mRetryObj = retry;
            mOriginalRetryAlgo = retry.RetryAlgorithm;
            retry.RetryAlgorithm = patientRetryAlgo;            
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nested instances must be disposed in reverse order, because each restores what it saw at
        /// construction. Disposing the outer instance before the inner one leaves the outer's
        /// patient algorithm in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if ( disposing && 
                mRetryObj != null)
            {
                mRetryObj.RetryAlgorithm = mOriginalRetryAlgo;
            }
        }

        private Retry mRetryObj;
        private IRetryAlgorithm mOriginalRetryAlgo;
    }
}
