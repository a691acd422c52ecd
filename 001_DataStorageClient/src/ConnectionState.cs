namespace DataStorageClient
{
    /// <summary>
    /// Failover state of the client node; None, the zero value, is the default for a fresh field.
    /// </summary>
    public enum ConnectionState
    {
        // Client node is not being failed over or failed back
        None = 0,

        // Client node is failsover to open model on client cache node
        Failover = 1,

        // Client node is failback to cental node to work on local model
        Failback = 2
    }
}
