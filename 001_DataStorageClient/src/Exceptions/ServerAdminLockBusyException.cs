/*
 * Raised for a busy admin lock, with ExType recording which kind.
 * DataStorageExceptionHandlerUtility sets BusyOnModel when it converts AdminLockBusyOnModelFault.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class ServerAdminLockBusyException : System.Exception
    {
        public enum ExceptionType
        {
            AnyBusy,
            BusyOnModel
        }

        public ServerAdminLockBusyException(string errMsg, ExceptionType eType)
            : base(errMsg)
        {
            ExType = eType;
        }
        public ServerAdminLockBusyException()
        {
        }

        public ServerAdminLockBusyException(string message)
            : base(message)
        {

        }

        public ServerAdminLockBusyException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        protected ServerAdminLockBusyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Only the two-argument constructor assigns it. Every other constructor leaves the default
        /// AnyBusy, the first enum member with value 0.
        /// </summary>
        public ExceptionType ExType
        {
            get;
            set;
        }

    }
}
