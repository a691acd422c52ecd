namespace CommandServiceClient.Exceptions
{
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// Command skipped server-side exception
   /// </summary>
   public class ServerCommandSkippedException : Exception
   {
      /// <summary>
      /// Constructor
      /// </summary>
      public ServerCommandSkippedException()
      {
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="message">message</param>
      public ServerCommandSkippedException(string message)
         : base(message)
      {
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="message">message</param>
      /// <param name="innerException">inner exception</param>
      public ServerCommandSkippedException(string message, Exception innerException)
         : base(message, innerException)
      {
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="info">serialization info</param>
      /// <param name="context">streaming context</param>
      protected ServerCommandSkippedException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
   }
}
