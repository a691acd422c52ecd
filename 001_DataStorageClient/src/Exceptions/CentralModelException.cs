using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;

namespace DataStorageClient.Exceptions
{
   /// <summary>
   /// This exceotion is used to represent exceptions on the central model server
   /// </summary>
   [FaultToExceptionMap(typeof(FaultException<ModelFault>))]
   [FaultToExceptionMap(typeof(FaultException<ModelCorruptedFault>))]
   public class CentralModelException : Exception
   {
      /// <summary>
      /// Set only inside the lock, after the map has been filled. Readers check it without locking.
      /// </summary>
      private static Boolean sMapIntialized = false;

      /// <summary>
      /// Create a new exception object.
      /// </summary>
      /// <param name="errMsg">The text of the exception message.</param>
      /// <param name="innerException">The inner exception</param>
      public CentralModelException(string errMsg, Exception innerException)
         : base(errMsg, innerException)
      {

      }

      /// <summary>
      /// This constructor is used for UT only.
      /// </summary>
      public CentralModelException()
      { }

      /// <summary>
      /// Constructor which only take message, To speed up, it do not initialize the innerexception.
      /// </summary>
      public CentralModelException(String message)
         : base(message)
      {

      }

      /// <summary>
      /// This constructor is used when serializing and deserializing of object happen
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      protected CentralModelException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {

      }

      /// <summary>
      /// Maps each fault exception type to the client exception that replaces it. It is filled once
      /// by reflection over this assembly.
      /// </summary>
      static private Dictionary<Type, Type> sMap = new Dictionary<Type, Type>();

      /// <summary>
      /// This method is used to get the error discription of CentralServerException.
      /// If the exception derive from it and wants to have different error message than DocumentSavingFailureMsg,
      /// This operation should be overriden in the inherited class. This method is used instead of the Message propery in the exception.
      /// So even the user choose to use Message property, the right value will be shown.
      /// </summary>
      /// <returns>The erro message shown to the user.</returns>
      public virtual String GetErrorDesciption()
      {
         return "An internal error happened on the central model, please contact the server administrator.";
      }

      /// <summary>
      /// This never returns true. It either throws the mapped exception or returns false. The
      /// caller relies on this when it chains Create calls with &amp;&amp;.
      /// </summary>
      public static bool CreateCentralModelException(Exception ex)
      {
         if (CanTransformToCentralModelException(ex))
         {
            Type exType = sMap[ex.GetType()];
            // The mapped type needs a public constructor that takes a single string. Only
            // ex.Message is carried over, not ex itself.
            throw Activator.CreateInstance(exType, new object[] { ex.Message }) as CentralModelException;
         }
         else if (ex is ServerModelMissingException)
         {
            // A ServerModelMissingException is rethrown as CentralModelMissingException, and the
            // original message is dropped.
            throw new CentralModelMissingException();
         }
         return false;
      }

      private static void InitializeMap()
      {
         lock (sMap)
         {
            // This is checked again under the lock, because several threads can pass the unlocked
            // check at once.
            if (!sMapIntialized)
            {
               foreach (Type exType in FindAllDerivedExceptionTypesAndSelf())
               {
                  Object[] atts = exType.GetCustomAttributes(typeof(FaultToExceptionMapAttribute), false);

                  if (atts != null)
                  {
                     foreach (Attribute ex in atts)
                     {
                        // Add throws on a fault type that is already mapped. The flag is then
                        // never set, so the next call retries the scan.
                        sMap.Add((ex as FaultToExceptionMapAttribute).FaultType, exType);
                     }
                  }
               }
               sMapIntialized = true;
            }
         }
      }

      private static bool CanTransformToCentralModelException(Exception ex)
      {
         if (!sMapIntialized)
         {
            InitializeMap();
         }

         // The match is on the exact runtime type. A subclass of a mapped fault type is not found.
         if (sMap.ContainsKey(ex.GetType()))
         {
            if (sMap[ex.GetType()].IsSubclassOf(typeof(CentralModelException))
               || sMap[ex.GetType()].IsEquivalentTo(typeof(CentralModelException)))
            {
               return true;
            }
         }
         return false;
      }

      private static IEnumerable<Type> FindAllDerivedExceptionTypesAndSelf()
      {
         // Only types in the executing assembly are scanned. Mapped exceptions declared elsewhere
         // are never registered.
         var allTypes = Assembly.GetExecutingAssembly().GetTypes();
         foreach (var t in allTypes)
         {
            if (t.IsSubclassOf(typeof(CentralModelException)))
            {
               yield return t;
            }
         }
         // The base type comes last, so its own two attributes are registered after those of all
         // the subclasses.
         yield return typeof(CentralModelException);
      }
   }
}
