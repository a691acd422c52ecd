using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// The exception is used to catch the ServerModelException exception.
   /// This exception represented that there are some problem on the central model.
   /// Including the central model file missing, central model file corrupted etc.
   /// </summary>
   public class ServerModelException : Exception
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public ServerModelException(string errMsg, Exception innerException):base(errMsg, innerException)
      {
         
      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public ServerModelException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public ServerModelException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected ServerModelException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }
   }
}
