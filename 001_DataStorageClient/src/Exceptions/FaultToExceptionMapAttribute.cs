using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This attribute is used to map FaultException to class deriving from CentralModelException. It is put on the exception class
   /// For example: MyException class is the class used to mapped from FaultException<MyFault>. FaultException<MyFault> is MyException's FaultType
   /// </summary>   
   // AllowMultiple lets one exception class carry several attributes, mapping more than one fault type to it.
   [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
   public class FaultToExceptionMapAttribute : Attribute
   {
      /// <summary>
      /// This property is used to get or set the type of faultException which map this Exception.
      /// </summary> 
      public Type FaultType
      {
         // This can be set only by the constructor, so a mapping is fixed once the attribute
         // exists.
         get;
         private set;
      }

      /// <summary>
      /// Construct the attribute used to mapping Fault to Exception
      /// </summary>
      /// <param name="faultType">Type. The faultException type which is mapped to this exception type. The faultType is a Fault type. </param>
      public FaultToExceptionMapAttribute(Type faultType)
      {
         // CentralModelException's map uses this as a dictionary key. The same fault type named on
         // two classes makes the map build throw on the duplicate key.
         FaultType = faultType;
      }
   }
}
