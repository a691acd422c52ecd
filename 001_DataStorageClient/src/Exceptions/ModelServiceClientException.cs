/*
 * ModelIsNotUpToDateException is a CommunicationException subclass whose one constructor passes
 * its message and inner exception straight to the base.
 */
using System;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient.Exceptions
{
    public class ModelIsNotUpToDateException : CommunicationException
    {
        public ModelIsNotUpToDateException(String errMsg, Exception innerException)
            : base(errMsg, innerException) { }
    }
}
