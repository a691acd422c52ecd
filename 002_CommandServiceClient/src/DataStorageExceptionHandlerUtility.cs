using System;
using System.ServiceModel;

using Autodesk.Revit.RS.Common.ClientServer;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;

using CommandServiceClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Local;

namespace CommandServiceClient
{
    public static class DataStorageExceptionHandlerUtility
    {
        /// <summary>
        /// Checks for exceptions corresponding to communication failures from Accelarator to Central Server
        /// </summary>
        /// <param name="e">exception</param>
        /// <returns>true if the exception corresponds to a communication failure</returns>
        /// <notes>
        /// 1. Revit catches transaction error while calling AcceleratorServer first time (Get Max Path) and switches to local mode
        /// 2. Revit uses hostName as AcceleratorServer name
        /// </notes>
        public static bool IsServiceCommunicationException(Exception e)
        {
            // If there is a FaultException of type CommunicationException, throw a normal CommunicationException
            if (IsLocalToCentralCommunicationException(e))
               return true;

            // ProxyGenerationException occurrs when icon is right-clicked on, when the services are stopped.
            // forces Revit to reestablish the connection to the local/central servers by throwing CommunicationException
            if (e is ProxyGenerationException)
                return true;

            // other faults may be related to session management, and we want those processed locally
            if (e is FaultException)
                return false;

            // These exceptions signal a broken or unusable channel. ObjectDisposedException covers
            // calls made on a proxy that has already been closed or aborted.
            if (e is CommunicationException || e is ObjectDisposedException || e is TimeoutException ||
                e is System.ServiceModel.ServiceActivationException)
                return true;
            else
                return false;
        }



        /// <summary>
        /// An accelerator-to-central failure arrives as a plain FaultException. It is recognised
        /// only because its message begins with the full type name of
        /// CentralServerCommunicationFault.
        /// </summary>
        public static bool IsLocalToCentralCommunicationException(Exception e)
        {
            // Push this exception as a communication exception.
            if (e is FaultException)
            {
                // An instance is created only to read its type name. The text match depends on the
                // server putting that name at the start of the message.
                CentralServerCommunicationFault comFault = new CentralServerCommunicationFault();
                if (e.Message.StartsWith(comFault.GetType().ToString()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// If the exception in question represents a communication exception between Accelerator and Central,
        /// translate it into a ServerCommunicationException
        /// </summary>
        /// <param name="e"></param>
        public static bool HandleServiceCommunicationException(Exception e)
        {
            // If we encountered a communication error between local and central, this
            // should be viewed as a commmunication exception in Revit code.
            if (IsServiceCommunicationException(e) || e is ServerCommunicationException)
            {
                ServerCommunicationException ex = new ServerCommunicationException("", e);
                throw ex;
            }

            // The method never returns true. It either throws or returns false, which lets callers
            // fall through to other handlers.
            return false;
        }

        /// <summary>
        /// This handler always throws, either ServerModelMissingException or ServerDataException,
        /// each with an empty message.
        /// </summary>
        public static void HandleServiceDataException(Exception e)
        {
            // Map a missing model exception to ModelMissingException, everything else to ServerDataException
            if (IsModelMissingException(e))
            {
                HandleModelMissingException(e);
                return;
            }

            ServerDataException ex = new ServerDataException("", e);
            throw ex;
        }
        #region Admin Lock exceptions

        /// <summary>
        /// Tests if the exception is an admin lock DB exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>true if the exception is one of the FaultExceptions of type AdminLockDB...</returns>
        public static bool IsAdminLockDBException(Exception e)
        {
            // The outer check is redundant with the typed tests, but it keeps non-fault exceptions
            // from reaching them.
            if (e is FaultException)
            {
                if (e is FaultException<AdminLockDBFault> ||
                    e is FaultException<AdminLockDBMissingFault> ||
                    e is FaultException<AdminLockDBCorruptedFault> ||
                    e is FaultException<AdminLockDBContentionFault>)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps an AdminLockDB FaultException to an exception of type ServerAdminLockDBException.
        /// Then throws the exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <exception cref="ServerAdminLockDBException">thrown as per comments above</exception>
        public static void HandleAdminLockDBException(Exception e)
        {
            // The type starts as Unknown, so the generic AdminLockDBFault, or any other input,
            // keeps that value. Only the specific faults refine it.
            ServerAdminLockDBException ex 
                = new ServerAdminLockDBException(e.Message, ServerAdminLockDBException.ExceptionType.Unknown);

            if (e is FaultException<AdminLockDBMissingFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Missing;
            }
            else if (e is FaultException<AdminLockDBCorruptedFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Corrupted;
            }
            else if (e is FaultException<AdminLockDBContentionFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Contention;
            }
            throw ex;
        }

        /// <summary>
        /// Tests if the exception is an admin lock busy exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>Tre if the exception is the FaultException of type AdminLockBusyOnModelFault</returns>
        public static bool IsAdminLockBusyException(Exception e)
        {
            if (e is FaultException<AdminLockBusyOnModelFault>)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an AdminLock FaultException into a ServerAdminLockBusyException.
        /// Then throws the exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <exception cref="ServerAdminLockBusyException">thrown as per the comments above</exception>
        public static void HandleAdminLockBusyException(Exception e)
        {
            // AnyBusy is the default. Only AdminLockBusyOnModelFault narrows it to BusyOnModel.
            ServerAdminLockBusyException ex
                = new ServerAdminLockBusyException(e.Message, ServerAdminLockBusyException.ExceptionType.AnyBusy);

            if (e is FaultException<AdminLockBusyOnModelFault>)
            {
                ex.ExType = ServerAdminLockBusyException.ExceptionType.BusyOnModel;
            }
            throw ex;
        }

        /// <summary>
        /// Tests if the exception is one of the contention Fault exceptions of type DataLock... or PermissionLock...
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>Tre if the exception is one of the FaultException of type Data/PermissionLockContentionFault</returns>
        public static bool IsModelLockDBContentionException(Exception e)
        {
            if (e is FaultException<DataLockContentionFault> ||
                e is FaultException<PermissionLockContentionFault>)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests if the exception is one of the Fault exceptions of type DataLock... or PermissionLock...
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>Tre if the exception is one of the FaultException of type Data/PermissionLock...</returns>
        public static bool IsModelLockDBException(Exception e)
        {
            if (e is FaultException)
            {
                if (e is FaultException<DataLockFault> ||
                    e is FaultException<DataLockMissingFault> ||
                    e is FaultException<DataLockCorruptedFault> ||
                    e is FaultException<PermissionLockFault> ||
                    e is FaultException<PermissionLockMissingFault> ||
                    e is FaultException<PermissionLockCorruptedFault>)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a Fault exception into a corresponding ServerModelLockDBException.  Throws it.
        /// </summary>
        /// <param name="e">the exception_</param>
        /// <exception cref="ServerModelLockDBException">thrown as per the comments above</exception>
        public static void HandleModelLockDBException(Exception e)
        {
            ServerModelLockDBException ex
                = new ServerModelLockDBException(e.Message, ServerModelLockDBException.ExceptionType.Unknown);

            // Data and permission lock faults are merged into one type. The generic DataLockFault
            // and PermissionLockFault stay Unknown.
            if (e is FaultException<DataLockMissingFault> ||
                e is FaultException<PermissionLockMissingFault>)
            {
                ex.ExType = ServerModelLockDBException.ExceptionType.Missing;
            }
            else if (e is FaultException<DataLockCorruptedFault> ||
                     e is FaultException<PermissionLockCorruptedFault>)
            {
                ex.ExType = ServerModelLockDBException.ExceptionType.Corrupted;
            }
            throw ex;
        }

        /// <summary>
        /// Tests if the exception is one of the FaultException's of type DataLockBusy... or PermissionLockBusy...
        /// </summary>
        /// <param name="e">the exception</param>
        /// <returns>true or false as per the comments above</returns>
        public static bool IsModelLockBusyException(Exception e)
        {
            if (e is FaultException<DataLockBusyFault> ||
                e is FaultException<PermissionLockBusyFault>)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region Model Data exceptions

        /// <summary>
        /// Tests if the exception is a FaultException of type ModelMissingFault
        /// </summary>
        /// <param name="e">The exceptoin</param>
        /// <returns>True, if the exception is a ModelMissingFault, otherwise false</returns>
        static internal bool IsModelMissingException(Exception e)
        {
            if (e is FaultException<ModelMissingFault>)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a FaultException of type ModelMissing to a ServerModelMissingException, 
        /// which it then throws
        /// </summary>
        /// <param name="e"></param>
        /// <exception cref="ServerModelMissingException"/>
        static internal void HandleModelMissingException(Exception e)
        {
            // The original fault is not attached as an inner exception, so its message and details
            // are dropped.
            throw new ServerModelMissingException();
        }
        #endregion
    }
}
