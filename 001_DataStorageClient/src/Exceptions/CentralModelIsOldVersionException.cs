/*
 * Exception for an attempt to overwrite a central model stored in an older version, paired with
 * the matching WCF fault.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using ModelSvr = Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// The fault type is ModelIncompatibleOldVersionFault from the Model data contracts, referenced
   /// through the ModelSvr alias.
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<ModelSvr.ModelIncompatibleOldVersionFault>))]
   public class CentralModelIsOldVersionException : CentralModelException
   {
      #region constructor
      public CentralModelIsOldVersionException()
      {
      }

      public CentralModelIsOldVersionException(string message)
         : base(message)
      {
      }

      public CentralModelIsOldVersionException(string errMsg, Exception innerException)
          : base(errMsg, innerException)
      {
      }

      public CentralModelIsOldVersionException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
      #endregion

      #region Internal method
      /// <summary>
      /// Returns the same constant text for every instance, regardless of constructor arguments.
      /// </summary>
      public override string GetErrorDesciption()
      {
         return "Overwrite old-version model is not supported.";
      }
      #endregion
   }
}
