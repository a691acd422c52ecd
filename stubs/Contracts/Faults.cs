// Stand-in for the fault declarations that the real contract assemblies carry on their operations:
// declares on each operation of a contract the typed faults the clients' handlers catch, so the
// stand-in server and the stand-in proxies exchange them as FaultException<T>.
using System;
using System.ServiceModel.Description;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;

namespace Autodesk.Revit.RS.Common.ClientServer.Proxy
{
    public static class Faults
    {
        public static readonly Type[] Declared =
        {
            typeof(ModelFault), typeof(ModelMissingFault), typeof(ModelCorruptedFault), typeof(ModelHasNewVersionFault),
            typeof(ModelIncompatibleOverwrittenFault), typeof(ModelIncompatibleRollbackFault), typeof(ModelIncompatibleSTCWithoutSaveFault),
            typeof(ModelIncompatibleOldVersionFault), typeof(PermissionsKeepOwnershipFailedFault),
            typeof(PermissionSourceNotFoundFault), typeof(PermissionSourceCorruptionFault), typeof(PermissionSourceFault),
            typeof(PermissionsTransactionFault), typeof(PermissionsIsReconstructedFault), typeof(PermissionsIsObsoletedFault),
            typeof(PermissionsIsUpgradedFault), typeof(PermissionsIsRenewedFault), typeof(PermissionsIsInFutureFormatFault),
            typeof(PermissionsIsInOlderFormatFault), typeof(ArgumentFault), typeof(MissingRoleEnvironmentVariableFault),
            typeof(DataContract.System.ServiceFault), typeof(DataContract.System.ServerLowDiskSpaceFault),
            typeof(DataContract.Local.CentralServerCommunicationFault), typeof(DataContract.Authorization.UnauthorizedResourceFault),
            typeof(AdminLockDBFault), typeof(AdminLockDBMissingFault), typeof(AdminLockDBCorruptedFault), typeof(AdminLockDBContentionFault),
            typeof(AdminLockBusyOnModelFault), typeof(DataLockFault), typeof(DataLockMissingFault), typeof(DataLockCorruptedFault),
            typeof(DataLockContentionFault), typeof(DataLockBusyFault), typeof(DataLockAbortedFault), typeof(PermissionLockFault),
            typeof(PermissionLockMissingFault), typeof(PermissionLockCorruptedFault), typeof(PermissionLockContentionFault),
            typeof(PermissionLockBusyFault), typeof(PermissionLockAbortedFault),
            typeof(ModelAccessContentionFault), typeof(ModelDataAccessTokenExpiredFault), typeof(ModelAccessDeniedFault), typeof(ModelDataAccessTokenInvalidFault),
        };

        /// <summary>Adds every declared fault to every operation of the contract that lacks it.</summary>
        public static void Declare(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                foreach (Type detail in Declared)
                {
                    if (operation.Faults.Find(detail.Name) != null)
                        continue;
                    var fault = new FaultDescription(contract.Namespace + contract.Name + "/" + operation.Name + detail.Name);
                    fault.DetailType = detail;
                    fault.Name = detail.Name;
                    fault.Namespace = "http://schemas.datacontract.org/2004/07/" + detail.Namespace;
                    operation.Faults.Add(fault);
                }
            }
        }
    }
}
