using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exception is used to represent to indicate that it is a syc to central without save. It is
   /// different than the CentralModelIncompatibleRollbackException. 
   /// The latter is used to represent that there is incompatible roll back
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<ModelIncompatibleSTCWithoutSaveFault>))]
   public class CentralModelIncompatibleSTCWithoutSaveException : CentralModelException
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public CentralModelIncompatibleSTCWithoutSaveException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public CentralModelIncompatibleSTCWithoutSaveException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public CentralModelIncompatibleSTCWithoutSaveException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected CentralModelIncompatibleSTCWithoutSaveException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }

      /// <summary>
      /// This method is used to get the error discription if the exception is thrown.
      /// </summary>
      /// <returns>The erro message shown to the user.</returns>
      public override String GetErrorDesciption()
      {
         // This returns the same text as the rollback variant. The type is the only thing that
         // separates them for callers.
         return "The local model is incompatible with the central model.";
      }
   }
}
