using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
	/// <summary>
	/// The exception raised when server is not specified in the identifier or server name is incorrect.
	/// </summary>
	public class ServerNotSpecifiedException : Exception
	{
        /// <summary>
        /// Intializes a new instance of the ServerNotSpecifiedException class.
        /// </summary>
        public ServerNotSpecifiedException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Intializes a new instance of the ServerNotSpecifiedException class.
        /// </summary>
        public ServerNotSpecifiedException()
            : base() { }

        /// <summary>
        /// Intializes a new instance of the ServerNotSpecifiedException class.
        /// </summary>
        public ServerNotSpecifiedException(string message)
            : base(message) { }

        /// <summary>
        /// Intializes a new instance of the ServerNotSpecifiedException class.
        /// </summary>
        protected ServerNotSpecifiedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
