using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;
using Autodesk.Revit.RS.Common.ClientServer.Helper;


namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// Maps the generic service fault to this base type; subclasses declare their own fault types
    /// so the mapping picks the most specific exception.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<ServiceFault>))]
    public class ServiceException : Exception
    {
        public ServiceException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {

        }

        public ServiceException()
        {
        }

        public ServiceException(string message) : base(message) { }

        protected ServiceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The error description that can be shown to user
        /// </summary>
        /// <returns></returns>
        public virtual string GetErrorDesciption()
        {
            return "An internal error happened on the server, please contact the server administrator.";
        }

        /// <summary>
        /// Call this capture to capture a fault exception thrown by the service contract
        /// </summary>
        /// <param name="ex"></param>
        /// <returns>True if the exception is able to transform to a serviceException sub class</returns>
        public static bool CreateServiceOrServiceCommunicationException(Exception ex)
        {
            if (CanTransformToServiceException(ex))
            {
                Type exceptionType = sMap[ex.GetType()];
                // Every mapped type needs a public constructor taking one string, because it is
                // created by reflection with the fault message only; the original fault is not
                // kept as inner exception.
                object o = Activator.CreateInstance(exceptionType, ex.Message);
                ServiceException throwToCaller = o as ServiceException;
                // The method throws instead of returning true, so callers see the typed exception
                // in place of the fault; it returns false only for exceptions it cannot classify.
                throw throwToCaller;
            }
            else if (IsServiceCommunicationException(ex) || ex is ServerCommunicationException)
            {
                // Communication failures, including an already wrapped one, are wrapped again with
                // an empty message and the original as inner exception.
                throw new ServerCommunicationException("", ex);
            }
            else
                return false;

        }

        /// <summary>
        /// Initialize the static exception map, only required to run once
        /// </summary>
        private static void InitializeMap()
        {
            // The flag is checked again inside the lock so that two threads racing past the outer
            // check fill the map only once; a second fill would throw on duplicate keys.
            lock (sMap)
            {
                if (!sMapIntialized)
                {
                    foreach (Type exceptionType in FindAllDerivedExceptionTypesAndSelf())
                    {
                        object[] att = exceptionType.GetCustomAttributes(typeof(FaultToExceptionMapAttribute), false);
                        // GetCustomAttributes returns an empty array rather than null when no
                        // attribute is present, so types without the attribute add nothing.
                        if (att != null)
                        {
                            foreach (Attribute a in att)
                            {
                                // Two exception types naming the same fault type make Add throw,
                                // leaving the map partly filled and the flag unset.
                                sMap.Add((a as FaultToExceptionMapAttribute).FaultType, exceptionType);
                            }
                        }
                    }
                    sMapIntialized = true;
                }
            }
        }

        /// <summary>
        ///  Does the map contain a entry mapped from the faultException to a serviceException
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private static bool CanTransformToServiceException(Exception ex)
        {
            //If the exceptionMap is not initialized, initialize it with the default map
            if (!sMapIntialized)
            {
                InitializeMap();
            }
            //Check the service exception Map to see if the current exception type is defined within a attribute of a sub-class of serviceException
            if (sMap.ContainsKey(ex.GetType()))
            {
                // Accepts only targets that are this type or derive from it, so the cast after
                // CreateInstance cannot yield null.
                if (sMap[ex.GetType()].IsSubclassOf(typeof(ServiceException))
                    || sMap[ex.GetType()].IsEquivalentTo(typeof(ServiceException)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if an exception is a communication exception which indicates that the communication with server has went wrong
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static bool IsServiceCommunicationException(Exception e)
        {
            // This test runs before the FaultException check below, because a
            // central-communication fault is itself a FaultException and would otherwise be
            // reported as a service fault.
            if (IsLocalToCentralCommunicationException(e))
            {
                return true;
            }

            // Order matters: FaultException derives from CommunicationException, so it must be
            // excluded before the CommunicationException test.
            if (e is Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions.ProxyGenerationException)
                return true;
            else if (e is FaultException)
                return false;
            else if (e is CommunicationException || e is ObjectDisposedException || e is TimeoutException ||
                e is ServiceActivationException || e is UriFormatException)
            {
                return true;
            }
            else
                return false;
        }


        private static bool IsLocalToCentralCommunicationException(Exception e)
        {
            if (e is FaultException)
            {
                Autodesk.Revit.RS.Common.ClientServer.DataContract.Local.CentralServerCommunicationFault fault = new Autodesk.Revit.RS.Common.ClientServer.DataContract.Local.CentralServerCommunicationFault();
                // The fault is recognised only by its message starting with the full type name of
                // the fault contract, so a change to that type name or message format breaks the
                // match.
                if (e.Message.StartsWith(fault.GetType().ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Find all assembly derived service exceptions
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<Type> FindAllDerivedExceptionTypesAndSelf()
        {
            // Only types in this assembly are scanned; exception types defined elsewhere never
            // enter the map.
            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (t.IsSubclassOf(typeof(ServiceException)))
                {
                    yield return t;
                }
            }
            // The base type is returned last; since duplicate fault types throw, ordering only
            // affects which type triggers that error.
            yield return typeof(ServiceException); // self last
        }

        /// <summary>
        /// Has the constructor be initialized once
        /// </summary>
        static bool sMapIntialized = false;
        /// <summary>
        /// The dictionary containing the fault exception type to service exception type mapping.
        /// </summary>
        static Dictionary<Type, Type> sMap = new Dictionary<Type, Type>();

    }
}
