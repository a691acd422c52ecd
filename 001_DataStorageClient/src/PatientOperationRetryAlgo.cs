/*
 * Runs a server delegate through
 * DataStorageServices.PatientModelAccessService.invokePatientModelAccess and hands this object to
 * it as the IAccessSurrogate. retryMethod stores the delegate and its arguments, prepares an
 * operation GUID and a model location, and calls the service. It then rethrows the last stored
 * exception or returns the stored value. doAccess does the actual run, either through a wrapped
 * inner PatientOperationRetryAlgo or through a base retry algorithm. Subclasses choose which
 * outcomes still need another attempt by overriding shouldRetryForException and
 * shouldRetryForReturnedValue, which IsDone and Succeeded read.
 */
using System;
using Autodesk.Revit.RS.ServerSideUtilities;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Admin;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using DataStorageServices;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{
    /// <summary>
    /// Abstract, though it declares no abstract members; subclasses such as
    /// ModelLockDBContentionRetryAlgo only override the retry predicates.
    /// </summary>
    internal abstract class PatientOperationRetryAlgo : IRetryAlgorithm, IAccessSurrogate
    {
        public PatientOperationRetryAlgo(ServiceModelSessionToken sessionToken, string accessDescription)
            : this(sessionToken, accessDescription, null, null)
        {
        }

        /// <summary>
        /// Set only by the wrapping constructor; when it is non-null, doAccess runs through this
        /// inner algorithm and ignores mBaseRetryAlgo.
        /// </summary>
        private IAccessSurrogate mInnerAccessSurrogate = null;
        public PatientOperationRetryAlgo(ServiceModelSessionToken sessionToken, string accessDescription, IRetryAlgorithm baseRetryAlgo, CentralLockedCallBackWrapper centralLockedCallBackWrapper)
        {
            mBaseRetryAlgo = baseRetryAlgo;
            SessionToken = sessionToken;
            AccessDescription = accessDescription;
            mCentralLockedCallBackWrapper = centralLockedCallBackWrapper;
        }

        /// <summary>
        /// Copies the token and description from the inner algorithm but not its callback, so this
        /// outer object passes a null callback to the access service.
        /// </summary>
        public PatientOperationRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo)
        {
            mInnerAccessSurrogate = innerPatientOperationRetryAlgo;
            mBaseRetryAlgo = null;
            SessionToken = innerPatientOperationRetryAlgo.SessionToken;
            AccessDescription = innerPatientOperationRetryAlgo.AccessDescription;
        }

        /// <summary>
        /// Default: an exception counts as final, so IsDone is true after any failure unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual bool shouldRetryForException(Exception e)
        {
            return false;
        }

        protected virtual bool shouldRetryForReturnedValue(Object oReturn)
        {
            return false;
        }

        public ServiceModelSessionToken SessionToken { get; set; }  //it is the session token to access the outer model
        public string AccessDescription { get; set; }

        IRetryAlgorithm mBaseRetryAlgo;
        System.MulticastDelegate mDelegateMethod;
        object[] mArguments;
        /// <summary>
        /// mReturnedValue, mLastException and mIsReturned hold the outcome of the latest doAccess
        /// and are reset at its start.
        /// </summary>
        object mReturnedValue = null;
        Exception mLastException = null;
        bool mIsReturned = false;
        bool mIsCancelled = false;
        //This is used to call back for Central server lock/unlock operation
        CentralLockedCallBackWrapper mCentralLockedCallBackWrapper;

        /// <summary>
        /// The array reference is stored, so changes the delegate makes to its out or ref slots
        /// stay in mArguments.
        /// </summary>
        private void setMethodAndArguments(System.MulticastDelegate delMethod, ref object[] argList)
        {
            mDelegateMethod = delMethod;
            mArguments = argList;
        }

        /**
         * This function would throw the exception saved in mLastException object if it is not null, otherwise, mReturnedValue object would be returned.
         */
        private object getReturnedValue()
        {
            // An exception stored by the latest doAccess takes priority over any value.
            if (mLastException != null)
            {
                throw mLastException;
            }

            return mReturnedValue;
        }

        public virtual object retryMethod(System.MulticastDelegate del, ref object[] argList)
        {
            // Checked before any state changes, so a skipped command leaves the previous delegate
            // and outcome in place.
            if (!RevitDBService.serverBasedOperationIsAllowed())
            {
                throw new ServerCommandSkippedException();
            }
            setMethodAndArguments(del, ref argList);
            //The SessionToken can be null in some cases
            ServiceSessionToken userInfoToken = SessionToken;
            ModelLocation modelLocation;
            // With no token, a placeholder identity with "Unknown" user and machine names is built
            // just for logging. The location is empty, so the service receives empty central
            // server and relative path strings.
            if (userInfoToken == null)
            {
                String userName = "Unknown";
                String machineName = "Unknown";
                userInfoToken = new ServiceSessionToken(userName, machineName, Environment.MachineName, Guid.NewGuid().ToString());
                modelLocation = new ModelLocation(String.Empty, String.Empty);
            }
            else
            { //In these cases, new operation GUID is generated within PatientOperationRetryAlgo
                // Writes a fresh GUID into the caller's token object itself. Anyone else holding
                // that same token sees the new OperationGUID.
                userInfoToken.OperationGUID = Guid.NewGuid().ToString();
                modelLocation = SessionToken.ModelLocation;
            }
            String msg = String.Format("Operation - PatientOperationRetryAlgo.retryMethod : SessionToken: User's Name {0}, User's Machine Name {1}, Operation GUID {2}",
                userInfoToken.UserName, userInfoToken.ClientMachineName, userInfoToken.OperationGUID);
            DataStorageClientUtils.LogMessage(msg);
            //Center server locking and locally file locking are working together for operations in PatientOperationRetryAlgo

            mIsCancelled = false;
            DataStorageServices.PatientModelAccessService.invokePatientModelAccess(this,
                modelLocation.CentralServer,
                modelLocation.RelativePath,
                AccessDescription,
                mCentralLockedCallBackWrapper);
            if (mIsCancelled == true && IsDone == true)
            {
                DataStorageClientUtils.LogMessage("Unexpected situation when canceling patient operation");
            }

            // Throws the last failure from doAccess or returns its value, whatever the service
            // decided about retries.
            return getReturnedValue();
        }

        public void doAccess()
        {
            mIsReturned = false;
            mReturnedValue = null;
            mLastException = null;
            try
            {
                if (mInnerAccessSurrogate != null)
                {
                    // The cast cannot fail, because the field is only ever assigned a
                    // PatientOperationRetryAlgo. The inner object stores its own failure, and
                    // getReturnedValue rethrows it here, so the catch below records it as this
                    // object's failure too.
                    PatientOperationRetryAlgo tInnerAccessSurrogate = mInnerAccessSurrogate as PatientOperationRetryAlgo;
                    tInnerAccessSurrogate.setMethodAndArguments(mDelegateMethod, ref mArguments);
                    tInnerAccessSurrogate.doAccess();
                    mReturnedValue = tInnerAccessSurrogate.getReturnedValue();
                }
                else
                {
                    IRetryAlgorithm oExecuteRetryAlgo = mBaseRetryAlgo;
                    if (oExecuteRetryAlgo == null)
                    {
                        // Used when no base algorithm was given, as with the two-argument
                        // constructor.
                        oExecuteRetryAlgo = new GeneralRetryAlgo(1);
                    }
                    mReturnedValue = oExecuteRetryAlgo.retryMethod(mDelegateMethod, ref mArguments);
                }
                mIsReturned = true;
            }
            catch (Exception e)
            {
                // Every failure, including one rethrown from an inner algorithm, clears the global
                // proxy cache before being stored.
                ProxyProvider.Instance.ClearProxyCache();//clear proxy
                mLastException = e;
                mIsReturned = false;
            }
        }

        public bool IsDone
        {
            get
            {
                // Example with ModelLockDBContentionRetryAlgo and no inner algorithm: a contention
                // exception gives mIsReturned false and shouldRetryForException true, so IsDone is
                // false. Any other exception gives IsDone true. A normal return is done unless
                // shouldRetryForReturnedValue says otherwise.
                return
                    ((mInnerAccessSurrogate == null) || (mInnerAccessSurrogate.IsDone)) &&
                    (
                    ((mIsReturned == false) && (!shouldRetryForException(mLastException)))
                    || ((mIsReturned == true) && (!shouldRetryForReturnedValue(mReturnedValue)))
                    );
            }
        }

        public bool Succeeded
        {
            get
            {
                // Needs a real return. A failure that IsDone accepts as final gives IsDone true
                // but Succeeded false.
                return
                    ((mInnerAccessSurrogate == null) || (mInnerAccessSurrogate.Succeeded)) &&
                    ((mIsReturned == true) && (!shouldRetryForReturnedValue(mReturnedValue)))
                    ;
            }
        }

        /// <summary>
        /// Only sets the flag; it does not stop doAccess or change the value or exception
        /// retryMethod gives back.
        /// </summary>
        public void cancel()
        {
            mIsCancelled = true;
        }
    }
}
