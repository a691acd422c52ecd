namespace CommandServiceClient
{
   using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
   using DataStorageClient;

   /// <summary>
   /// Host failover retry algorithm that fails over this client's own connection state, which is
   /// what decides how its calls are routed.
   /// </summary>
   public class HostFailoverRetryAlgo : DataStorageClient.HostFailoverRetryAlgo
   {
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="modelIdentity">model identity, null when failover does not depend on a model</param>
      public HostFailoverRetryAlgo(ModelIdentity modelIdentity)
         : base(modelIdentity)
      {
      }

      /// <summary>
      /// True when this client's calls already go straight to the host node.
      /// </summary>
      protected override bool IsFailedOver
      {
         get { return ServerInfo.ConnectionState == ServerInfo.ConnectionStateEnum.Failover; }
      }

      /// <summary>
      /// Routes this client's later calls straight to the host node.
      /// </summary>
      protected override void failover()
      {
         DataStorageClientUtils.LogMessage("HostFailoverRetryAlgo: CommandServiceClient failing over to the host node.");
         ServerInfo.ConnectionState = ServerInfo.ConnectionStateEnum.Failover;
      }

      /// <summary>
      /// Runs the call through the base failover retry; a call refused before it is made reaches this
      /// client's handlers as its own ServerCommandSkippedException.
      /// </summary>
      public override object retryMethod(System.MulticastDelegate del, ref object[] argList)
      {
         try
         {
            return base.retryMethod(del, ref argList);
         }
         catch (DataStorageClient.Exceptions.ServerCommandSkippedException e)
         {
            throw new CommandServiceClient.Exceptions.ServerCommandSkippedException(e.Message, e);
         }
      }
   }
}
