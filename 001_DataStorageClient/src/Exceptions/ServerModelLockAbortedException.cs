/*
 * Exception for an aborted server model lock, derived from ServerModelException, with only the
 * four standard constructors and no fault mapping.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
   public class ServerModelLockAbortedException : ServerModelException
   {
      #region constructor

      public ServerModelLockAbortedException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {
      }

      public ServerModelLockAbortedException()
      {
      }

      public ServerModelLockAbortedException(string message)
         : base(message)
      {
      }

      /// <summary>
      /// Protected serialization constructor that forwards SerializationInfo and StreamingContext
      /// to the base.
      /// </summary>
      protected ServerModelLockAbortedException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
      #endregion
   }
}
