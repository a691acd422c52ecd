namespace DataStorageClient
{
	/// <summary>
	/// All the different proxy endpoints
	/// </summary>
	public enum ProxyEndpoint
	{
        /// <summary>
        /// Not handled by the switches in ProxyGenerator or ClientSideProxyFactory; passing it
        /// throws CommunicationException.
        /// </summary>
        Unknown = -1,

		/// <summary>
		/// Browser->Local->Central - locks files
		/// </summary>
		StreamingDataViaLocal = 0,

		/// <summary>
		/// Browser->Central - no file locking
		/// </summary>
		StreamingDataCentral = 1,

		/// <summary>
		/// Download->Central - http service
		/// </summary>
		Download = 2,

		/// <summary>
		/// Browser->Local->Central - no work space, no file locks, direct to central - fastResponse hack
		/// </summary>
		FastResponseData = 3,

		/// <summary>
		/// Browser->Local->Central - fastresponse version for permissions, no file locks, methods are group A ClientPermissions
		/// </summary>
		FastResponsePermissions = 4,

		/// <summary>
		/// Browser->Local - no work space, no file locks, direct to Local - fastResponse hack
		///This endpoint is the local-only corollary to FastResponseData, used to simplify
		///client interactions.
		/// </summary>
		FastResponseLocal = 5,

		/// <summary>
		/// Files.svc streaming proxy, for gaining access to streams directly.
		/// Actually connects via Local.
		/// </summary>
		Files = 6,

		/// <summary>
		/// Browser->Local->Central - places the RequestPublish request onto the local work space then replies to the browser - methods are group B ClientPermissions
		/// </summary>
		NonStreamingPermissionsViaLocal = 7,

		/// <summary>
		/// Browser->Central - no local work space, no file locks, direct to central - methods are group B ClientPermissions
		/// </summary>
		NonStreamingPermissionsCentral = 8,

		/// <summary>
		/// Browser->Local->Central - no work space, no file locks - methods are group A ClientPermissions
		/// </summary>
		StreamingPermissionsViaLocal = 9,

		/// <summary>
		/// Browser->Central - no local work space, no file locks, direct to central - methods are group A ClientPermissions
		/// </summary>
		StreamingPermissionsCentral = 10,

		/// <summary>
		/// Browser->Local->Central Upload - no work space, no file locks, handles large streams
		/// </summary>
		Upload = 11,

        /// <summary>
        /// Browser->Local - no central access
        /// </summary>
        Local = 12,
	}
}
