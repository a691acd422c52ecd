/*
 * NodeIsNotHostException is placed in the System.ServiceModel namespace as a
 * CommunicationException subclass. Its four constructors, including the protected serialization
 * one, only forward to the base.
 */
using System;

namespace System.ServiceModel
{
    public class NodeIsNotHostException : CommunicationException
    {
        public NodeIsNotHostException(String errMsg, Exception innerException) : base(errMsg, innerException) { }
        public NodeIsNotHostException() { }
        public NodeIsNotHostException(string message) : base(message) { }
        protected NodeIsNotHostException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
