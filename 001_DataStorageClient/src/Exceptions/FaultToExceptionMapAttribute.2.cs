using System;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// AllowMultiple lets one exception class carry several attributes, mapping more than one fault
    /// type to it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FaultToExceptionMapAttribute : Attribute
    {
        /// <summary>
        /// The fault type, typically a FaultException&lt;T&gt;, that selects the decorated class.
        /// </summary>
        public Type FaultType { get; private set; }

        public FaultToExceptionMapAttribute(Type faultType)
        {
            this.FaultType = faultType;
        }
    }
}
