using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exceotion is used to indicate that there is incompatible rollback
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<ModelIncompatibleRollbackFault>))]
   public class CentralModelIncompatibleRollbackException : CentralModelException
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public CentralModelIncompatibleRollbackException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public CentralModelIncompatibleRollbackException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public CentralModelIncompatibleRollbackException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected CentralModelIncompatibleRollbackException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }

      /// <summary>
      /// This method is used to get the error discription if the exception is thrown.
      /// </summary>
      /// <returns>The erro message shown to the user.</returns>
      public override String GetErrorDesciption()
      {
         // This text is the same as in CentralModelIncompatibleSTCWithoutSaveException, so callers
         // tell the two apart only by type.
         return "The local model is incompatible with the central model.";
      }
   }
}
