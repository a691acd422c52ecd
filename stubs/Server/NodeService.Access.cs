// The stand-in server's model service: access operations.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace StandInServer
{
    public partial class NodeService
    {
        public List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist, bool bIncludeMetadata) { dataAccessToken = default(ModelDataAccessToken); bPossibleConflictsExist = default(bool); throw new NotImplementedException(); }
        public ReadDataResponseMessage ReadData(ReadDataRequestMessage request) { throw new NotImplementedException(); }
        public void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken) { throw new NotImplementedException(); }
        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion) { throw new NotImplementedException(); }
        public void WriteData(WriteDataRequestMessage request) { throw new NotImplementedException(); }
        public void AbortWriteData(AbortWriteDataRequestMessage request) { throw new NotImplementedException(); }
        public CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request) { throw new NotImplementedException(); }
        public ServerStatisticsResponseMessage GatherServerStatistics(ServerStatisticsRequestMessage request) { throw new NotImplementedException(); }
        public RelinquishPermissionsResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request) { throw new NotImplementedException(); }
        public CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request) { throw new NotImplementedException(); }
        public GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request) { throw new NotImplementedException(); }
    }
}
