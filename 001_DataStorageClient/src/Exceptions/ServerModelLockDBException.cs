/*
 * Model lock database error carrying an ExType. DataStorageExceptionHandlerUtility maps data-lock
 * and permission-lock faults to Missing, Corrupted or Unknown when throwing it.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{

    public class ServerModelLockDBException : ServerModelException
    {
        public enum ExceptionType
        {
            Unknown,
            Missing,
            Corrupted,
            Contention
        }

        public ServerModelLockDBException(string errMsg, ExceptionType eType)
            : base(errMsg)
        {
            ExType = eType;
        }
        public ServerModelLockDBException()
        {
        }

        public ServerModelLockDBException(string message)
            : base(message)
        {

        }

        public ServerModelLockDBException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        protected ServerModelLockDBException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Only the two-argument constructor sets it. The other constructors leave Unknown, the
        /// enum's zero value, so an exception built without a type reads as Unknown.
        /// </summary>
        public ExceptionType ExType
        {
            get;
            set;
        }

    }
}
