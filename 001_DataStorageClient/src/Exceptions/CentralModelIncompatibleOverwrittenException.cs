using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exceotion is used to indicate that the central model is overwritten by other user
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<ModelIncompatibleOverwrittenFault>))]
   public class CentralModelIncompatibleOverwrittenException : CentralModelException
   {
      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public CentralModelIncompatibleOverwrittenException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public CentralModelIncompatibleOverwrittenException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public CentralModelIncompatibleOverwrittenException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected CentralModelIncompatibleOverwrittenException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }

      /// <summary>
      /// This method is used to get the error discription if the exception is thrown.
      /// </summary>
      /// <returns>The erro message shown to the user.</returns>
      public override String GetErrorDesciption()
      {
         // This override replaces the base message. Callers are meant to show GetErrorDesciption
         // rather than Message.
         return "Central model is overwritten by other user.";
      }
   }
}
