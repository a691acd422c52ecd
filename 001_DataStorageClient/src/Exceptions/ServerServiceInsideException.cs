using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// The exception is used to catch the ServerServiceInside exception.
   /// This exception represented an internal error happening when
   /// server integrator tries to connect to central model through DataStorageService, it usually happens when they are some database error.
   /// So generally this is a non-recoverable error.
   /// </summary>
   public class ServerServiceInsideException : Exception
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public ServerServiceInsideException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public ServerServiceInsideException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public ServerServiceInsideException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected ServerServiceInsideException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
   }
}
