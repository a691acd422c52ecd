using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// The exception is used to catch the ServerCommandSkipped exception.
   /// Thrown by retryMethod when server operations are not allowed, before any call is made.
   /// </summary>
   public class ServerCommandSkippedException : CommunicationException
   {
      /// <summary>
      /// Constructor of ServerCommandSkippedException
      /// </summary>
      public ServerCommandSkippedException()
      {
      }

      /// <summary>
      /// Constructor of ServerCommandSkippedException
      /// </summary>
      /// <param name="message">The message of the exception</param>
      public ServerCommandSkippedException(string message) : base(message)
      {
      }

      /// <summary>
      /// Constructor of ServerCommandSkippedException
      /// </summary>
      /// <param name="message">The message of the exception</param>
      /// <param name="innerException">The inner exception</param>
      public ServerCommandSkippedException(string message, Exception innerException) : base(message, innerException)
      {
      }

      /// <summary>
      /// Constructor of ServerCommandSkippedException
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected ServerCommandSkippedException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
      }
   }
}
