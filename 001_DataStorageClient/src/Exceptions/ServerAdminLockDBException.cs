using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// The exception is used to catch the exception related to the Revit model, including the missing, corrupted, busy or 
   /// the server is down.
   /// </summary>
   public class ServerAdminLockDBException : Exception
   {
      /// <summary>
      /// Unknown is the first member and therefore has the value 0. Every constructor except the
      /// typed one leaves ExType at Unknown.
      /// </summary>
      public enum ExceptionType
      {
         Unknown,
         Missing,
         Corrupted,
         Contention
      }

      /// <summary>
      /// The setter is public, so callers may reclassify the exception after it has been built.
      /// </summary>
      public ServerAdminLockDBException.ExceptionType ExType
      {
         get;
         set;
      }

      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="eType">Represents which type of the exception this object represents. If this exception is not created with 
      /// a type, the eType will be ServerAdminLockDBException.ExceptionType.Unknown </param>
      public ServerAdminLockDBException(string errMsg, ServerAdminLockDBException.ExceptionType eType)
         : base(errMsg)
      {
         // This value is not written by the serialization constructor. A deserialized instance
         // reports Unknown.
         ExType = eType;
      }

      /// <summary>
      /// Constructor of ServerAdminLockDBException
      /// </summary>
      public ServerAdminLockDBException()
      { }

      /// <summary>
      /// Constructor of ServerAdminLockDBException
      /// </summary>
      /// <param name="message">The message of the exception</param>
      public ServerAdminLockDBException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// Constructor of ServerAdminLockDBException
      /// </summary>
      /// <param name="message">The message of the exception</param>
      /// <param name="innerException">The inner exception</param>
      public ServerAdminLockDBException(String message, Exception innerException)
         : base(message, innerException)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected ServerAdminLockDBException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }
   }
}
