/*
 * Plain exception for a destination path that already exists. It derives straight from Exception
 * and has no fault mapping or description override.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class DestinationPathExistsException : Exception
    {
        public DestinationPathExistsException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DestinationPathExistsException()
        {
        }

        public DestinationPathExistsException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor for rebuilding the exception from SerializationInfo.
        /// </summary>
        protected DestinationPathExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
