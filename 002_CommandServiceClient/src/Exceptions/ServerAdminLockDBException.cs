using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
   
    ///<summary>
    /// Represents errors associated with the Admin Lock Database.
    ///</summary>
    public class ServerAdminLockDBException : Exception
    {

        #region exception types

        /// <summary>AdminLockDB exception type</summary>
        public enum ExceptionType
        {
            /// <summary>unknown</summary>
            Unknown = 0, 

            /// <summary> The database file is missing</summary>
            Missing = 1, 

            /// <summary> The database is corrupted so reinstall.</summary>
            Corrupted = 2, 

            /// <summary>contention</summary>
            Contention = 3
        }


        #endregion

        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errMsg"> error message </param>
        /// <param name="eType">type</param>
        public ServerAdminLockDBException(string errMsg, ExceptionType eType) : base(errMsg) { ExType = eType;}

    

        ///<summary>
        ///Default Constructor
        ///</summary>
        public ServerAdminLockDBException()
        {
        }

        ///<summary>
        /// Constructor that takes in a message
        ///</summary>
        ///<param name="message"></param>
        public ServerAdminLockDBException(string message)
            : base(message)
        {
        }

        ///<summary>
        /// Constructor takes in message and innerexception.
        ///</summary>
        ///<param name="message"></param>
        ///<param name="innerException"></param>
        public ServerAdminLockDBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        ///<summary>
        ///Protected constructor.
        ///</summary>
        ///<param name="info"></param>
        ///<param name="context"></param>
        protected ServerAdminLockDBException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }


        /// <summary>
        /// Exception type
        /// </summary>
        public ExceptionType ExType { get; set; }
    }
}
