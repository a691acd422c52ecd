using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exception can happen when a local model has a chance to sync to the central model while at the same
   /// time the central model has any version higher than the version the local model is based on. 
   /// In this scenario the user should sync from central first and the try to sync local changes.
   /// </summary>
   [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
   [FaultToExceptionMap(typeof(FaultException<ModelHasNewVersionFault>))]
   public class CentralModelHasNewVersionException : CentralModelException
   {
      /// <summary>
      /// The constructor of the exception.
      /// </summary>
      public CentralModelHasNewVersionException()
         : base()
      {}

      /// <summary>
      /// The constructor of the exception.
      /// </summary>
      /// <param name="message">The message</param>
      public CentralModelHasNewVersionException(string message)
         : base(message)
      {}

      /// <summary>
      /// The constructor of the exception.
      /// </summary>
      /// <param name="errMsg">Error message</param>
      /// <param name="innerException">Inner exception</param>
      public CentralModelHasNewVersionException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {}

      /// <summary>
      /// The constructor of the exception.
      /// </summary>
      /// <param name="info">Serialization Info</param>
      /// <param name="context">Streaming context</param>
      public CentralModelHasNewVersionException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {}
   }
}
