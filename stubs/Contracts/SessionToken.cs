// Stand-in for the server's session-token data contracts: who calls, from which machine, for which model.
using System;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken
{
    [DataContract]
    [KnownType(typeof(ServiceModelSessionToken))]
    public class ServiceSessionToken
    {
        [DataMember] public string UserName { get; set; }
        [DataMember] public string SSOUserName { get; set; }
        [DataMember] public string ClientMachineName { get; set; }
        [DataMember] public string OperationGUID { get; set; }

        public ServiceSessionToken(string userName, string clientMachineName, string operationGuid)
            : this(userName, string.Empty, clientMachineName, operationGuid) { }

        public ServiceSessionToken(string userName, string ssoUserName, string clientMachineName, string operationGuid)
        {
            UserName = userName;
            SSOUserName = ssoUserName;
            ClientMachineName = clientMachineName;
            OperationGUID = operationGuid;
        }

        public override string ToString()
        {
            return string.Format("{0};{1};{2};{3}", UserName, SSOUserName, ClientMachineName, OperationGUID);
        }
    }

    /// <summary>A session token that also names the model it acts on.</summary>
    [DataContract]
    public class ServiceModelSessionToken : ServiceSessionToken
    {
        [DataMember] public ModelIdentity ModelIdentity { get; set; }
        [DataMember] public ModelLocation ModelLocation { get; set; }

        /// <summary>The older name of <see cref="ModelLocation"/>.</summary>
        public ModelPath ModelPath
        {
            get { return ModelLocation == null ? null : new ModelPath(ModelLocation.CentralServer, ModelLocation.RelativePath); }
            set { ModelLocation = value; }
        }

        public ServiceModelSessionToken(ModelIdentity modelIdentity, string userName, string clientMachineName, string operationGuid)
            : base(userName, clientMachineName, operationGuid) { ModelIdentity = modelIdentity; }

        public ServiceModelSessionToken(ModelIdentity modelIdentity, string userName, string ssoUserName, string clientMachineName, string operationGuid)
            : base(userName, ssoUserName, clientMachineName, operationGuid) { ModelIdentity = modelIdentity; }
    }
}

namespace DataStorageDataContract
{
    /// <summary>Session token of the data and files services.</summary>
    [DataContract]
    public class ServiceSessionToken
    {
        [DataMember] public string UserName { get; set; }
        [DataMember] public string ClientMachineName { get; set; }
        [DataMember] public string OperationGUID { get; set; }

        public ServiceSessionToken(string userName, string clientMachineName, string operationGuid)
        {
            UserName = userName;
            ClientMachineName = clientMachineName;
            OperationGUID = operationGuid;
        }

        public override string ToString() { return string.Format("{0};{1};{2}", UserName, ClientMachineName, OperationGUID); }
    }
}
