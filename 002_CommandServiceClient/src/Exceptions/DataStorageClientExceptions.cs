namespace CommandServiceClient.Exceptions
{
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// Server model lock DB exception
   /// </summary>
   public class ServerModelLockDBException : Exception
   {
      # region Exception Type

      /// <summary>
      /// Whether the exception is caused by missing of database or database corruption
      /// </summary>
      public enum ExceptionType
    {
       /// <summary>
       /// unknown
       /// </summary>
       Unknown,

       /// <summary>
       /// missing
       /// </summary>
       Missing,

       /// <summary>
       /// corrupted
       /// </summary>
       Corrupted,

       /// <summary>
       /// expericing lock contention
       /// </summary>
       Contention
    }
    #endregion
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="errMsg">error mesg</param>
    /// <param name="eType">lock db exception type</param>
    public ServerModelLockDBException(string errMsg, ExceptionType eType)
       : base(errMsg)
    {
       // Instances built without an eType keep the enum default, Unknown.
       ExType = eType;
    }

       /// <summary>
       /// Constructor
       /// </summary>
       public ServerModelLockDBException()
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="message">message</param>
       public ServerModelLockDBException(string message)
          : base(message)
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="message">message</param>
       /// <param name="innerException">inner exception</param>
       public ServerModelLockDBException(string message, Exception innerException)
          : base(message, innerException)
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="info">serialization info</param>
       /// <param name="context">streaming context</param>
       protected ServerModelLockDBException(SerializationInfo info, StreamingContext context)
          : base(info, context)
       {
       }

       /// <summary>
       /// Lock-DB fault exception type
       /// </summary>
       public ExceptionType ExType
       { get; set; }
   }

   /// <summary>
   /// Server admin lock busy exception
   /// </summary>
   public class ServerAdminLockBusyException : Exception
   {
      # region Exception Type

      /// <summary>
      /// Whether the admin lock is busy in general or on a specific model
      /// </summary>
      public enum ExceptionType
    {
       /// <summary>
       /// Any Busy
       /// </summary>
       AnyBusy,

       /// <summary>
       /// Busy on model
       /// </summary>
       BusyOnModel,
    }
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="errMsg">error mesg</param>
    /// <param name="eType">exception type</param>
    public ServerAdminLockBusyException(string errMsg, ExceptionType eType)
       : base(errMsg)
    {
       // Instances built without an eType keep the enum default, AnyBusy.
       ExType = eType;
    }

       /// <summary>
       /// Constructor
       /// </summary>
       public ServerAdminLockBusyException()
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="message">message</param>
       public ServerAdminLockBusyException(string message)
          : base(message)
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="message">message</param>
       /// <param name="innerException">inner exception</param>
       public ServerAdminLockBusyException(string message, Exception innerException)
          : base(message, innerException)
       {
       }

       /// <summary>
       /// Constructor
       /// </summary>
       /// <param name="info">serialization info</param>
       /// <param name="context">streaming context</param>
       protected ServerAdminLockBusyException(SerializationInfo info, StreamingContext context)
          : base(info, context)
       {
       }

       /// <summary>
       /// Admin-lock busy fault exception type
       /// </summary>
       public ExceptionType ExType
       { get; set;}
   }
}
