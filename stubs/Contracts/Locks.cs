// Stand-in for the server's lock data contracts: lock statuses and the lock faults.
using System.Runtime.Serialization;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks
{
    /// <summary>Result of a data lock call; both clients' names for the outcomes are kept.</summary>
    [DataContract]
    public enum LockStatus
    {
        [EnumMember] InvalidLockStatus = 0,
        [EnumMember] SuccessfulFirstTimeLock = 1,
        [EnumMember] AlreadyLockedBySameUser = 2,
        [EnumMember] Busy = 3,
        [EnumMember] ModelLockBusy = 4,
        [EnumMember] SuccessfulUnlock = 5,
        [EnumMember] Success = 11,
        [EnumMember] IgnoredAlreadyLocked = 12,
        [EnumMember] BusyWrite = 13,
        [EnumMember] ModelBusy = 14,
        [EnumMember] Released = 15,
    }

    [DataContract] public class AdminLockDBFault { }
    [DataContract] public class AdminLockDBMissingFault { }
    [DataContract] public class AdminLockDBCorruptedFault { }
    [DataContract] public class AdminLockDBContentionFault { }
    [DataContract] public class AdminLockBusyOnModelFault { }
    [DataContract] public class DataLockFault { }
    [DataContract] public class DataLockMissingFault { }
    [DataContract] public class DataLockCorruptedFault { }
    [DataContract] public class DataLockContentionFault { }
    [DataContract] public class DataLockBusyFault { }
    [DataContract] public class DataLockAbortedFault { }
    [DataContract] public class PermissionLockFault { }
    [DataContract] public class PermissionLockMissingFault { }
    [DataContract] public class PermissionLockCorruptedFault { }
    [DataContract] public class PermissionLockContentionFault { }
    [DataContract] public class PermissionLockBusyFault { }
    [DataContract] public class PermissionLockAbortedFault { }
}
