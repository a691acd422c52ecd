using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    ///  Exception that indicates that permissionfile is upgraded by server.
    /// </summary>
    public class ServerPermissionsIsUpgradedException : ServerPermissionException
    {
        /// <summary>
        /// Raised when the server has upgraded the permission file; derives from
        /// ServerPermissionException so existing permission handlers still catch it.
        /// </summary>
        public ServerPermissionsIsUpgradedException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsUpgradedException()  // Standard constructor
        {
        }

        public ServerPermissionsIsUpgradedException(string message)  // Standard constructor
            : base(message)
        {
        }

        /// <summary>
        ///  Standard Exception constructor for serialization support.
        ///  This .ctor must be implemented and accessible for all derived 
        ///  Exceptions that implement ISerializable.
        /// </summary>
        /// <remarks
        ///  On serialization (vital for remoting ), the type of exception is
        ///  preserved.  This .ctor guarantees that an exception retains it's
        ///  full state across the wire.
        /// </remarks>
        protected ServerPermissionsIsUpgradedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
    }

    /// <summary>
    ///  Exception that indicates that permissionfile is renewed by server.
    /// </summary>
    public class ServerPermissionsIsRenewedException : ServerPermissionException
    {
        /// <summary>
        /// Raised when the server has renewed the permission file; it is a
        /// ServerPermissionException, so general permission handlers catch it as well.
        /// </summary>
        public ServerPermissionsIsRenewedException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsRenewedException()  // Standard constructor
        {
        }

        public ServerPermissionsIsRenewedException(string message)  // Standard constructor
            : base(message)
        {
        }

        /// <summary>
        ///  Standard Exception constructor for serialization support.
        ///  This .ctor must be implemented and accessible for all derived 
        ///  Exceptions that implement ISerializable.
        /// </summary>
        /// <remarks
        ///  On serialization (vital for remoting ), the type of exception is
        ///  preserved.  This .ctor guarantees that an exception retains it's
        ///  full state across the wire.
        /// </remarks>
        protected ServerPermissionsIsRenewedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
    }

    /// <summary>
    ///  Exception that indicates that permissionfile is in a future format. 
    /// </summary>
    public class ServerPermissionsIsInFutureFormatException : ServerPermissionException
    {
        /// <summary>
        /// Raised when the permission file is in a future format; it is a
        /// ServerPermissionException, so general permission handlers catch it as well.
        /// </summary>
        public ServerPermissionsIsInFutureFormatException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsInFutureFormatException()  // Standard constructor
        {
        }

        public ServerPermissionsIsInFutureFormatException(string message)  // Standard constructor
            : base(message)
        {
        }

        /// <summary>
        ///  Standard Exception constructor for serialization support.
        ///  This .ctor must be implemented and accessible for all derived 
        ///  Exceptions that implement ISerializable.
        /// </summary>
        /// <remarks
        ///  On serialization (vital for remoting ), the type of exception is
        ///  preserved.  This .ctor guarantees that an exception retains it's
        ///  full state across the wire.
        /// </remarks>
        protected ServerPermissionsIsInFutureFormatException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    ///  Exception that indicates a server data error. 
    /// </summary>
    public class ServerDataException : System.Exception
    {
        /// <summary>
        /// Base for server data errors; it derives straight from System.Exception, so a catch for
        /// ServiceException does not catch it.
        /// </summary>
        public ServerDataException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerDataException()  // Standard constructor
        {
        }

        public ServerDataException(string message)  // Standard constructor
            : base(message)
        {
        }

        /// <summary>
        ///  Standard Exception constructor for serialization support.
        ///  This .ctor must be implemented and accessible for all derived 
        ///  Exceptions that implement ISerializable.
        /// </summary>
        /// <remarks
        ///  On serialization (vital for remoting ), the type of exception is
        ///  preserved.  This .ctor guarantees that an exception retains it's
        ///  full state across the wire.
        /// </remarks>
        protected ServerDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

}
