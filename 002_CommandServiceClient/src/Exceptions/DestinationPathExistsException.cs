using System;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Exception thrown when the destination path already exists and may not be overwritten.
    /// </summary>
    public class DestinationPathExistsException : Exception
    {
        /// <summary>
        /// Intializes a new instance of the DestinationPathExistsException class.
        /// </summary>
        public DestinationPathExistsException(string message) : base(message) { }
    }
}
