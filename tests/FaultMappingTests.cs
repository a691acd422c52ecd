/*
 * Checks how client-side exception factories and DataStorageExceptionHandlerUtility sort server
 * faults. Typed FaultException<T> values, untyped faults and plain .NET exceptions are mapped to
 * the client's own exception types. Each Create or Handle method either throws the mapped
 * exception or returns false when the input is not its kind. The Is methods only report the
 * classification. The permissions client's handleException throws for every input shown. The tests
 * also check that the fault message reaches the thrown exception, and that a wrapped cause is kept
 * as the InnerException.
 */
using System;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;
using DataStorageClient;
using DataStorageClient.Exceptions;
using Xunit;
using H = DataStorageClient.DataStorageExceptionHandlerUtility;

namespace Tests
{
    /// <summary>How 001 turns the server's typed faults into its own exceptions.</summary>
    public class FaultMappingTests
    {
        /// <summary>
        /// Builds a fault whose detail is a default-constructed T, so only the detail type and the
        /// message decide the mapping.
        /// </summary>
        private static FaultException<T> Fault<T>(string message = "from server") where T : new()
        {
            return new FaultException<T>(new T(), message);
        }

        /// <summary>A fault whose message starts with the central-communication fault's type name.</summary>
        private static readonly FaultException CentralUnreachable =
            new FaultException(typeof(CentralServerCommunicationFault).ToString() + ": central did not answer");

        [Fact]
        public void FaultsMapToTheirAttributedExceptions()
        {
            // The fault's message becomes the thrown exception's message.
            var newVersion = Assert.Throws<CentralModelHasNewVersionException>(() => CentralModelException.CreateCentralModelException(Fault<ModelHasNewVersionFault>("newer")));
            Assert.Equal("newer", newVersion.Message);
            Assert.Throws<CentralModelAccessContentionException>(() => CentralModelException.CreateCentralModelException(Fault<ModelAccessContentionFault>()));
            // Record.Exception with IsType checks for the exact type: a corrupted-model fault
            // yields the base CentralModelException itself, not a subclass.
            Assert.IsType<CentralModelException>(Record.Exception(() => CentralModelException.CreateCentralModelException(Fault<ModelCorruptedFault>())));
            // A client-side ServerModelMissingException, not a server fault, is also translated,
            // here into CentralModelMissingException.
            Assert.Throws<CentralModelMissingException>(() => CentralModelException.CreateCentralModelException(new ServerModelMissingException()));
            // A fault outside the central-model family is not claimed: the factory returns false
            // instead of throwing, and the same holds for an unrelated .NET exception.
            Assert.False(CentralModelException.CreateCentralModelException(Fault<ServiceFault>()));
            Assert.False(CentralModelException.CreateCentralModelException(new InvalidOperationException()));

            // A generic ServiceFault yields exactly the base ServiceException.
            Assert.IsType<ServiceException>(Record.Exception(() => ServiceException.CreateServiceOrServiceCommunicationException(Fault<ServiceFault>())));
            var lowDisk = Assert.Throws<ServerLowDiskSpaceException>(() => ServiceException.CreateServiceOrServiceCommunicationException(Fault<ServerLowDiskSpaceFault>("disk full")));
            Assert.Equal("disk full", lowDisk.Message);
            var timeout = new TimeoutException();
            // A timeout is wrapped rather than replaced: the same instance is the inner exception.
            Assert.Same(timeout, Assert.Throws<ServerCommunicationException>(() => ServiceException.CreateServiceOrServiceCommunicationException(timeout)).InnerException);
            // The untyped fault with the central-communication prefix is treated as a
            // communication failure.
            Assert.Throws<ServerCommunicationException>(() => ServiceException.CreateServiceOrServiceCommunicationException(CentralUnreachable));
            // A model fault is not a service fault, so this factory returns false.
            Assert.False(ServiceException.CreateServiceOrServiceCommunicationException(Fault<ModelFault>()));
        }

        [Fact]
        public void LockFaultsAreClassified()
        {
            // Each admin-lock-database fault type sets its own ExType; the base AdminLockDBFault
            // falls to Unknown and keeps its message.
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Missing, Assert.Throws<ServerAdminLockDBException>(() => H.HandleAdminLockDBException(Fault<AdminLockDBMissingFault>())).ExType);
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Corrupted, Assert.Throws<ServerAdminLockDBException>(() => H.HandleAdminLockDBException(Fault<AdminLockDBCorruptedFault>())).ExType);
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Contention, Assert.Throws<ServerAdminLockDBException>(() => H.HandleAdminLockDBException(Fault<AdminLockDBContentionFault>())).ExType);
            var unknown = Assert.Throws<ServerAdminLockDBException>(() => H.HandleAdminLockDBException(Fault<AdminLockDBFault>("admin lock")));
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Unknown, unknown.ExType);
            Assert.Equal("admin lock", unknown.Message);
            // A timeout is not an admin-lock fault, so the handler returns false.
            Assert.False(H.HandleAdminLockDBException(new TimeoutException()));
            Assert.Throws<ServerAdminLockBusyException>(() => H.HandleAdminLockBusyException(Fault<AdminLockBusyOnModelFault>()));

            // Permission-lock and data-lock faults both map to ServerModelLockDBException: a
            // missing permission lock gives Missing, a corrupted data lock gives Corrupted, and
            // the base data-lock fault gives Unknown.
            Assert.Equal(ServerModelLockDBException.ExceptionType.Missing, Assert.Throws<ServerModelLockDBException>(() => H.HandleModelLockDBException(Fault<PermissionLockMissingFault>())).ExType);
            Assert.Equal(ServerModelLockDBException.ExceptionType.Corrupted, Assert.Throws<ServerModelLockDBException>(() => H.HandleModelLockDBException(Fault<DataLockCorruptedFault>())).ExType);
            Assert.Equal(ServerModelLockDBException.ExceptionType.Unknown, Assert.Throws<ServerModelLockDBException>(() => H.HandleModelLockDBException(Fault<DataLockFault>())).ExType);
            // Contention is only reported, never thrown.
            Assert.False(H.HandleModelLockDBException(Fault<DataLockContentionFault>()));
            // The predicates accept both the permission-lock and the data-lock forms, as these
            // lines mix the two kinds.
            Assert.True(H.IsModelLockDBContentionException(Fault<PermissionLockContentionFault>()));
            Assert.True(H.IsModelLockBusyException(Fault<DataLockBusyFault>()));
            Assert.True(H.IsModelLockAbortedException(Fault<PermissionLockAbortedFault>()));
            Assert.Throws<ServerModelLockAbortedException>(() => H.HandleModelLockAbortedException(Fault<DataLockAbortedFault>()));
        }

        [Fact]
        public void CommunicationAndPermissionFaultsReachTheirHandlers()
        {
            // The untyped central-unreachable fault counts both as local-to-central and as service
            // communication trouble.
            Assert.True(H.IsLocalToCentralCommunicationException(CentralUnreachable));
            Assert.True(H.IsServiceCommunicationException(CentralUnreachable));
            // A typed ServiceFault is not a communication problem, while a WCF
            // EndpointNotFoundException is.
            Assert.False(H.IsServiceCommunicationException(Fault<ServiceFault>()));
            Assert.True(H.IsServiceCommunicationException(new EndpointNotFoundException()));
            // The handler throws for communication faults and returns false for a model fault.
            Assert.Throws<ServerCommunicationException>(() => H.HandleServiceCommunicationException(CentralUnreachable));
            Assert.False(H.HandleServiceCommunicationException(Fault<ModelFault>()));

            // The permission-state faults get their own exceptions; source faults the general one.
            Action<Exception> handle = e => DataStoragePermissionsClient.handleException(e, null);
            // handleException is called with null as its second argument; the fault's message
            // carries over to the thrown exception.
            var renewed = Assert.Throws<ServerPermissionsIsRenewedException>(() => handle(Fault<PermissionsIsRenewedFault>("renewed")));
            Assert.Equal("renewed", renewed.Message);
            Assert.Throws<ServerPermissionsIsInOlderFormatException>(() => handle(Fault<PermissionsIsInOlderFormatFault>()));
            Assert.IsType<ServerPermissionException>(Record.Exception(() => handle(Fault<PermissionSourceCorruptionFault>())));
            // A model-missing fault maps to ServerModelMissingException, and a timeout maps to a
            // communication exception.
            Assert.Throws<ServerModelMissingException>(() => handle(Fault<ModelMissingFault>()));
            Assert.Throws<ServerCommunicationException>(() => handle(new TimeoutException()));
            var skipped = new ServerCommandSkippedException();
            // A ServerCommandSkippedException passes through as the very same instance.
            Assert.Same(skipped, Record.Exception(() => handle(skipped)));
            // A fault with no specific mapping, such as ArgumentFault, ends as exactly
            // ServerDataException.
            Assert.IsType<ServerDataException>(Record.Exception(() => handle(Fault<ArgumentFault>())));
        }
    }
}
