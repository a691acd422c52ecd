/*
 * Translates exceptions from service calls into the client's own exception types, chiefly WCF
 * FaultException<T> faults that carry a typed detail. Most Handle methods share one contract: they
 * return false when the exception is not theirs and throw a translated exception when it is, so a
 * caller can try several in turn. The Is methods only classify and never throw. Several handlers
 * recognize the same fault types, so the order in which a caller tries them decides which client
 * exception surfaces.
 */
using System;
using System.Linq;
using DataStorageClient.Exceptions;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;

namespace DataStorageClient
{
    public static class DataStorageExceptionHandlerUtility
    {
        /// <summary>
        /// Never returns true. A communication-type error, including one already wrapped as
        /// ServerCommunicationException, is thrown again as a new ServerCommunicationException with
        /// an empty message and the original as inner exception; anything else yields false.
        /// </summary>
        public static bool HandleServiceCommunicationException(Exception e)
        {
            if (IsServiceCommunicationException(e) || e is ServerCommunicationException)
                throw new ServerCommunicationException("", e);
            return false;
        }

        /// <summary>
        /// Order matters here: in WCF, FaultException derives from CommunicationException. The
        /// local-to-central check and the FaultException test must therefore come before the
        /// CommunicationException test, otherwise every service fault would count as a
        /// communication failure.
        /// </summary>
        public static bool IsServiceCommunicationException(Exception e)
        {
            if (IsLocalToCentralCommunicationException(e))
            {
                return true;
            }
            else if (e is ProxyGenerationException)
                return true;
            else if (e is FaultException)
                return false;
            else if (e is CommunicationException || e is ObjectDisposedException 
                || e is TimeoutException || e is ServiceActivationException
                || e is UriFormatException)
                return true;
            return false;
        }

        public static bool IsLocalToCentralCommunicationException(Exception e)
        {
            // Though FaultException<CentralServerCommunicationFault> is thrown
            // from LCS, but CentralServerCommunicationFault is used to encapsulate
            // several errors in CS, which cannot be transfered by TCP.
            // Following condition entering is to identify such error
            if (e is FaultException)
            {
                // An instance is built only to read the fault's full type name. The fault is
                // recognized when the FaultException message begins with that name; a message with
                // any other prefix falls through to false.
                CentralServerCommunicationFault fault = new CentralServerCommunicationFault();
                if (e.Message.StartsWith(fault.GetType().ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throws ServerServiceInsideException wrapping e on every call, so the bool return type
        /// never yields a value.
        /// </summary>
        public static bool HandleServiceInsideException(Exception e)
        {
            throw new ServerServiceInsideException("", e);
        }

        /// <summary>
        /// Also throws on every call, here as ServerDataException; DataStorageLocalClient calls it
        /// last, as its catch-all.
        /// </summary>
        public static bool HandleServiceDataException(Exception e)
        {
            throw new ServerDataException("", e);
        }

        public static bool HandleServicePermissionException(Exception e)
        {
            if (!(e is FaultException))
                return false;
            // Covers ten permission fault types and throws one generic ServerPermissionException
            // with an empty message. HandlePermissionsRelatedException maps six of these same
            // types to more specific subclasses.
            if (e is FaultException<PermissionSourceNotFoundFault> ||
                e is FaultException<PermissionSourceCorruptionFault> ||
                e is FaultException<PermissionSourceFault> ||
                e is FaultException<PermissionsTransactionFault> ||
                e is FaultException<PermissionsIsReconstructedFault> ||
                e is FaultException<PermissionsIsObsoletedFault> ||
                e is FaultException<PermissionsIsUpgradedFault> ||
                e is FaultException<PermissionsIsRenewedFault> ||
                e is FaultException<PermissionsIsInFutureFormatFault> ||
                e is FaultException<PermissionsIsInOlderFormatFault>
                )
                throw new ServerPermissionException("", e);
            return false;
        }

        public static bool HandleAdminLockDBException(Exception e)
        {
            if (!(e is FaultException))
                return false;
            // Each test matches one exact detail type. Generic classes are not covariant, so
            // FaultException<AdminLockDBMissingFault> never satisfies the
            // FaultException<AdminLockDBFault> test even if the detail types are related, and the
            // Unknown branch catches only the plain AdminLockDBFault.
            if (e is FaultException<AdminLockDBMissingFault>)
                throw new ServerAdminLockDBException(e.Message,
                                                   ServerAdminLockDBException.ExceptionType.Missing);
            if (e is FaultException<AdminLockDBCorruptedFault>)
                throw new ServerAdminLockDBException(e.Message,
                                                   ServerAdminLockDBException.ExceptionType.Corrupted);
            if (e is FaultException<AdminLockDBContentionFault>)
                throw new ServerAdminLockDBException(e.Message,
                                                   ServerAdminLockDBException.ExceptionType.Contention);
            if (e is FaultException<AdminLockDBFault>)
                throw new ServerAdminLockDBException(e.Message,
                                                   ServerAdminLockDBException.ExceptionType.Unknown);
            return false;
        }

        /// <summary>
        /// No FaultException pre-check is needed, since the single generic type test already
        /// excludes every other exception.
        /// </summary>
        public static bool HandleAdminLockBusyException(Exception e)
        {
            if (e is FaultException<AdminLockBusyOnModelFault>)
                throw new ServerAdminLockBusyException(e.Message,
                                                   ServerAdminLockBusyException.ExceptionType.BusyOnModel);
            return false;
        }

        /// <summary>
        /// Only classifies: data-lock and permission-lock contention both yield true and nothing is
        /// thrown. HandleModelLockDBException has no contention branch, so this class never
        /// produces ExceptionType.Contention.
        /// </summary>
        public static bool IsModelLockDBContentionException(Exception e)
        {
            if (e is FaultException<DataLockContentionFault> ||
                e is FaultException<PermissionLockContentionFault>)
                return true;
            return false;
        }

        public static bool HandleModelLockDBException(Exception e)
        {
            if (!(e is FaultException))
                return false;
            // Data locks and permission locks are reported alike: each pair of fault types maps to
            // the same ExceptionType, and the fault message is carried over.
            if (e is FaultException<DataLockMissingFault> ||
                e is FaultException<PermissionLockMissingFault>)
                throw new ServerModelLockDBException(e.Message,
                                                   ServerModelLockDBException.ExceptionType.Missing);
            if (e is FaultException<DataLockCorruptedFault> ||
                e is FaultException<PermissionLockCorruptedFault>)
                throw new ServerModelLockDBException(e.Message,
                                                   ServerModelLockDBException.ExceptionType.Corrupted);
            if (e is FaultException<DataLockFault> ||
                e is FaultException<PermissionLockFault>)
                throw new ServerModelLockDBException(e.Message,
                                                   ServerModelLockDBException.ExceptionType.Unknown);
            return false;
        }
        public static bool IsModelLockBusyException(Exception e)
        {
            if (e is FaultException<DataLockBusyFault> ||
                e is FaultException<PermissionLockBusyFault>)
                return true;
            return false;
        }
        /// <summary>
        /// Matches the same two fault types as HandleModelLockAbortedException, which throws
        /// instead of returning true.
        /// </summary>
        public static bool IsModelLockAbortedException(Exception e)
        {
            if (e is FaultException<DataLockAbortedFault> ||
                e is FaultException<PermissionLockAbortedFault>)
                return true;
            return false;

        }
        public static bool IsMissingRoleEnvironmentVariableException(Exception e)
        {
            return e is FaultException<MissingRoleEnvironmentVariableFault>;
        }
        
        /// <summary>
        /// Also accepts an already translated ServerModelMissingException, so applying it twice
        /// gives the same outcome. In both cases a fresh exception with no message or inner
        /// exception is thrown.
        /// </summary>
        internal static bool HandleModelMissingException(Exception e, ServiceModelSessionToken modelSessionToken)
        {
            if (e is FaultException<ModelMissingFault> || e is ServerModelMissingException)
            {
                if (modelSessionToken != null)
                {
                    // Removes the entry NodeInfoManager holds for this model's identity before
                    // throwing. With a null token that step is skipped and only the exception is
                    // thrown.
                    NodeInfoManager.Instance.DeleteNodeInfo(modelSessionToken.ModelIdentity);
                }
                throw new ServerModelMissingException();
            }    
            return false;
        }
        /// <summary>
        /// This handler and the next three share one shape: a single exact fault type maps to a
        /// parameterless client exception, and the fault message is dropped.
        /// </summary>
        internal static bool HandleModelCorruptedException(Exception e)
        {
            if (e is FaultException<ModelCorruptedFault>)
                throw new ServerModelCorruptedException();
            return false;
        }
        internal static bool HandleAuthorizationException(Exception e)
        {
            if (e is FaultException<UnauthorizedResourceFault>)
                throw new UnauthorizedResourceException();
            return false;
        }
        internal static bool HandleServerLowDiskSpaceException(Exception e)
        {
            if (e is FaultException<ServerLowDiskSpaceFault>)
                throw new ServerLowDiskSpaceException();
            return false;
        }
        internal static bool HandleIncompatibleOverwritten(Exception e)
        {
            if (e is FaultException<ModelIncompatibleOverwrittenFault>)
                throw new CentralModelIncompatibleOverwrittenException();
            return false;
        }
        /// <summary>
        /// Passes a fixed message and keeps e as the inner exception, so the original fault detail
        /// stays reachable.
        /// </summary>
        public static bool HandleModelLockAbortedException(Exception e)
        {
            if (e is FaultException<DataLockAbortedFault> ||
                e is FaultException<PermissionLockAbortedFault>)
                throw new ServerModelLockAbortedException("Converted from model lock aborted exception.", e);
            return false;
        }

        /// <summary>
        /// Throws a dedicated ServerPermissionException subclass for each fault, keeping the fault
        /// message and the fault itself as inner exception. The first matching branch wins, and
        /// types outside these six return false.
        /// </summary>
        internal static bool HandlePermissionsRelatedException(Exception e)
        {
            if (!(e is FaultException))
            {
                return false;
            }

            if (e is FaultException<PermissionsIsRenewedFault>)
            {
                throw new ServerPermissionsIsRenewedException(e.Message, e);
            }
            else if (e is FaultException<PermissionsIsObsoletedFault>)
            {
                throw new ServerPermissionsIsObsoletedException(e.Message, e);
            }
            else if (e is FaultException<PermissionsIsUpgradedFault>)
            {
                throw new ServerPermissionsIsUpgradedException(e.Message, e);
            }
            else if (e is FaultException<PermissionsIsReconstructedFault>)
            {
                throw new ServerPermissionsIsReconstructedException(e.Message, e);
            }
            else if (e is FaultException<PermissionsIsInFutureFormatFault>)
            {
                throw new ServerPermissionsIsInFutureFormatException(e.Message, e);
            }
            else if (e is FaultException<PermissionsIsInOlderFormatFault>)
            {
                throw new ServerPermissionsIsInOlderFormatException(e.Message, e);
            }

            return false;
        }
        /// <summary>
        /// Maps the old-version model fault to CentralModelIsOldVersionException, again with no
        /// message or inner exception.
        /// </summary>
        internal static bool HandleModelIncompatibleOldVersionException(Exception e)
        {
            if (e is FaultException<ModelIncompatibleOldVersionFault>)
                throw new CentralModelIsOldVersionException();

            return false;
        }
    }
}
