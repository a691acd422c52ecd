using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exceotion is used to represent issues with permissions when trying to sync to central
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<PermissionsKeepOwnershipFailedFault>))]
   public class PermissionsKeepOwnershipFailedException : CentralModelException
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public PermissionsKeepOwnershipFailedException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public PermissionsKeepOwnershipFailedException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public PermissionsKeepOwnershipFailedException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected PermissionsKeepOwnershipFailedException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }
   }
}
